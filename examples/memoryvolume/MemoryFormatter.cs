/*
 * Keeps a one-folder volume in memory and answers the marshaller's file requests against it. Files
 * live in a map from name to stream, and open ids live in a second map from id to name. Open and
 * Move record an id through Opened, Read and Write look it up through OpenFile, and Close drops
 * it. The folder itself is the empty name, which is never a key of the file map. Unsupported
 * requests return the failed code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

// A formatter over a tiny in-memory volume: one folder of files. The folder, named "", has file id 1.
public class MemoryFormatter : PfmFormatterOps, PfmReadOnlyFormatterOps
{
	/// <summary>
	/// Sorted by name, so List reports files in key order; the tests also read this map directly.
	/// </summary>
	public readonly SortedDictionary<string, MemoryStream> files = new();
	/// <summary>
	/// Maps each open id to the name it was opened under or moved to; an entry can outlive its file
	/// after Delete.
	/// </summary>
	private readonly Dictionary<Int64, string> opens = new();
	/// <summary>
	/// Error codes are converted once from system numbers, so every request returns the
	/// marshaller's own values.
	/// </summary>
	private readonly int notFound, failed;
	public MemoryFormatter(PfmMarshaller marshaller)
	{
		notFound = marshaller.ConvertSystemError(2);
		failed = marshaller.ConvertSystemError(-1);
		files["readme.txt"] = new MemoryStream(Encoding.UTF8.GetBytes("Served from memory."));
	}
	// File type 1 is a file, 2 the folder.
	private int Opened(Int64 openId, string name, ref PfmOpenAttribs openAttribs, ref string endName)
	{
		// Records the id and reports the name back as the end name; for the folder the size is 0
		// and the file map is not read, since "" has no entry there.
		opens[openId] = endName = name;
		openAttribs.openId = openId;
		openAttribs.attribs.fileType = name == "" ? 2 : 1;
		openAttribs.attribs.fileSize = name == "" ? 0 : files[name].Length;
		return 0;
	}
	private MemoryStream OpenFile(Int64 openId, Int64 fileOffset)
	{
		string name;
		MemoryStream file = null;
		// Yields null both for an unknown id and for an id whose name has no file, such as the
		// folder or a deleted file; otherwise it positions the shared stream at the offset, so
		// every id open on one name moves the same Position.
		if (opens.TryGetValue(openId, out name) && files.TryGetValue(name, out file))
		{
			file.Position = fileOffset;
		}
		return file;
	}
	public int Open(string[] nameParts, Int32 createFileType, Int32 createFileFlags, Int64 writeTime, Int64 newCreateOpenId, Int32 existingAccessLevel, Int64 newExistingOpenId, ref bool existed, ref PfmOpenAttribs openAttribs, ref Int64 parentFileId, ref string endName)
	{
		// Joining the parts and then rejecting more than one part keeps every name flat: for ["a"]
		// the name is "a", while any deeper path gives notFound.
		string name = string.Concat(nameParts);
		existed = name == "" || files.ContainsKey(name);
		// Only createFileType 1 may create, so a missing name opened without create, or a folder
		// create, gives notFound; creating "a" stores an empty stream, uses newCreateOpenId and
		// reports parent 1, the folder.
		if (nameParts.Length > 1 || !existed && createFileType != 1)
		{
			return notFound;
		}
		if (!existed)
		{
			files[name] = new MemoryStream();
		}
		parentFileId = name == "" ? 0 : 1;
		return Opened(existed ? newExistingOpenId : newCreateOpenId, name, ref openAttribs, ref endName);
	}
	public int Open(string[] nameParts, Int32 accessLevel, Int64 newOpenId, ref PfmOpenAttribs openAttribs, ref string endName)
	{
		bool existed = false;
		Int64 parentFileId = 0;
		// Passes createFileType 0, so this overload never creates a file and a missing name gives
		// notFound.
		return Open(nameParts, 0, 0, 0, newOpenId, accessLevel, newOpenId, ref existed, ref openAttribs, ref parentFileId, ref endName);
	}
	public int Replace(Int64 targetOpenId, Int64 targetParentFileId, string targetEndName, Int32 createFileFlags, Int64 writeTime, Int64 newCreateOpenId, ref PfmOpenAttribs openAttribs)
	{
		return failed;
	}
	// Like rename(2), a move replaces a file at the target.
	public int Move(Int64 sourceOpenId, Int64 sourceParentFileId, string sourceEndName, string[] targetNameParts, bool deleteSource, Int64 writeTime, Int64 newExistingOpenId, ref bool existed, ref PfmOpenAttribs openAttribs, ref Int64 parentFileId, ref string endName)
	{
		MemoryStream data;
		// Looks the source up by its end name, and the indexer overwrites any file already at the
		// target; the source id is then re-recorded under the new name.
		if (targetNameParts.Length != 1 || !files.Remove(sourceEndName, out data))
		{
			return notFound;
		}
		files[targetNameParts[0]] = data;
		return Opened(sourceOpenId, targetNameParts[0], ref openAttribs, ref endName);
	}
	public int MoveReplace(Int64 sourceOpenId, Int64 sourceParentFileId, string sourceEndName, Int64 targetOpenId, Int64 targetParentFileId, string targetEndName, bool deleteSource, Int64 writeTime)
	{
		return failed;
	}
	public int Delete(Int64 openId, Int64 parentFileId, string endName, Int64 writeTime)
	{
		// Ids still open on the name stay in the open map, so later reads or writes through them
		// get notFound.
		return files.Remove(endName) ? 0 : notFound;
	}
	public int Close(Int64 openId, Int64 openSequence)
	{
		return opens.Remove(openId) ? 0 : notFound;
	}
	public int FlushFile(Int64 openId, Int32 fileFlags, Int64 createTime, Int64 accessTime, Int64 writeTime, Int64 changeTime)
	{
		return 0;
	}
	public int List(Int64 openId, Int64 listId, PfmMarshallerListResult listResult)
	{
		// Lists every file in one pass whatever the id, ignoring needMore, and then ends the
		// listing; the folder itself is not listed.
		foreach (KeyValuePair<string, MemoryStream> file in files)
		{
			PfmAttribs attribs = new PfmAttribs { fileType = 1, fileSize = file.Value.Length };
			bool needMore;
			listResult.Add(ref attribs, file.Key, out needMore);
		}
		listResult.NoMore();
		return 0;
	}
	public int ListEnd(Int64 openId, Int64 listId)
	{
		return 0;
	}
	public int Read(Int64 openId, Int64 fileOffset, ref byte[] data, Int32 requestedSize, ref Int32 outActualSize)
	{
		MemoryStream file = OpenFile(openId, fileOffset);
		if (file == null)
		{
			return notFound;
		}
		// MemoryStream.Read returns fewer bytes near the end and 0 past it: readme.txt holds 19
		// bytes, so offset 0 with size 6 gives "Served", and offset 20 gives 0 bytes.
		outActualSize = file.Read(data, 0, requestedSize);
		return 0;
	}
	public int Write(Int64 openId, Int64 fileOffset, byte[] data, Int32 requestedSize, ref Int32 outActualSize)
	{
		MemoryStream file = OpenFile(openId, fileOffset);
		if (file == null)
		{
			return notFound;
		}
		// Writing past the end grows the stream, and the whole request is reported as written.
		file.Write(data, 0, requestedSize);
		outActualSize = requestedSize;
		return 0;
	}
	public int SetSize(Int64 openId, Int64 fileSize)
	{
		return failed;
	}
	public int Capacity(ref Int64 totalCapacity, ref Int64 availableCapacity)
	{
		return failed;
	}
	public int Capacity(ref Int64 totalCapacity)
	{
		return failed;
	}
	public int FlushMedia(ref bool mediaClean)
	{
		mediaClean = true;
		return 0;
	}
	public int Control(Int64 openId, Int32 accessLevel, Int32 controlCode, byte[] input, ref byte[] output, ref Int32 outputSize)
	{
		return failed;
	}
	public int MediaInfo(Int64 openId, ref PfmMediaInfo mediaInfo, ref string mediaLabel)
	{
		return failed;
	}
}
