/*
 * Bridges a managed formatter to a native marshaller exported by "pfmnative", and calls back into
 * managed code from it. PfmStatic.MarshallerFactory wraps the native marshaller in ShimMarshaller,
 * which calls native entry points through its function table. ShimMarshaller.Serve hands native
 * code a two-word adapter: a pointer to a callback table that NativeMethods builds once, plus a
 * GCHandle to the managed PfmFormatterOps or PfmReadOnlyFormatterOps. Each callback uses the
 * adapter to recover the managed object, converts strings and buffers, and forwards the call. The
 * adapter and its handle last only until the native serve call returns.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security;
using Microsoft.Win32.SafeHandles;
using Microsoft.VisualC;

public class PfmStatic
{
	/// <summary>
	/// Returns a duplicated, owned copy of the standard handle, so disposing the SafeFileHandle
	/// closes the copy and leaves the process's own handle open.
	/// </summary>
	public static unsafe Int32 Win32_GetStdoutHandle(out SafeFileHandle outHandle)
	{
		return NativeMethods.ESafeDuplicateHandle(NativeMethods.GetStdHandle(unchecked((UInt32)(-11L))), out outHandle);
	}
	public static unsafe int MarshallerFactory(out PfmMarshaller marshaller)
	{
		PfmNative.PfmMarshaller* pointer = null;
		// The native factory writes the marshaller pointer into the local variable; a nonzero
		// result is returned as an error with a null marshaller.
		int error = NativeMethods.PfmMarshallerFactory(&pointer);
		// ShimMarshaller takes ownership and nulls the local pointer, so only the wrapper ever
		// releases it.
		marshaller = error == 0 ? new ShimMarshaller(&pointer) : null;
		return error;
	}
}

internal static unsafe class NativeMethods
{
	// Characters in each name buffer that the native side passes.
	internal const int nameMax = 256;
	/// <summary>
	/// Index 0 is the full-formatter table and index 1 the read-only one; ShimMarshaller.Serve
	/// picks one with slot - 6, so slot 6 uses the full table and slot 7 the read-only one. Full()
	/// also tells the adapters apart by comparing against index 0.
	/// </summary>
	internal static readonly IntPtr*[] tables = { Table(typeof(PfmFormatterOps), ""), Table(typeof(PfmReadOnlyFormatterOps), "ReadOnly") };
	[DllImport("kernel32")]
	internal static extern IntPtr GetStdHandle(UInt32 stdHandle);
	[DllImport("kernel32")]
	private static extern IntPtr GetCurrentProcess();
	[DllImport("kernel32", SetLastError = true)]
	private static extern bool DuplicateHandle(IntPtr sourceProcess, IntPtr sourceHandle, IntPtr targetProcess, out IntPtr targetHandle, UInt32 desiredAccess, bool inheritHandle, UInt32 options);
	[DllImport("pfmnative")]
	internal static extern int PfmMarshallerFactory(PfmNative.PfmMarshaller** marshaller);
	/// <summary>
	/// Duplicates the handle within the current process, non-inheritable and with the same access,
	/// and returns 0 or the Win32 error code.
	/// </summary>
	internal static int ESafeDuplicateHandle(IntPtr handle, out SafeFileHandle outHandle)
	{
		IntPtr process = GetCurrentProcess();
		IntPtr copy;
		// 2 is DUPLICATE_SAME_ACCESS.
		bool duplicated = DuplicateHandle(process, handle, process, out copy, 0, false, 2);
		// ownsHandle is true, so the SafeFileHandle closes the duplicate when disposed; on failure
		// the out handle is null.
		outHandle = duplicated ? new SafeFileHandle(copy, true) : null;
		return duplicated ? 0 : Marshal.GetLastWin32Error();
	}
	// Each member, in order, gets the function below of its name, the prefixed one first, or null.
	private static IntPtr* Table(Type ops, string prefix)
	{
		MethodInfo[] members = ops.GetMethods();
		// GetMethods returns members in no guaranteed order, so sorting by metadata token makes
		// slot i follow the order the interface's methods are defined in; reordering or inserting
		// interface members shifts every later native slot.
		Array.Sort(members, (a, b) => a.MetadataToken.CompareTo(b.MetadataToken));
		// This table is never freed here; it is held in the static tables array and must stay
		// valid while any adapter can point at it.
		IntPtr* table = (IntPtr*)NativeMemory.Alloc((nuint)members.Length, (nuint)sizeof(IntPtr));
		BindingFlags flags = BindingFlags.Static | BindingFlags.NonPublic;
		for (int i = 0; i < members.Length; i++)
		{
			// Example for the read-only table: Open resolves to ReadOnlyOpen, Close has no
			// ReadOnlyClose and falls back to Close, and Capacity matches neither name and gets
			// IntPtr.Zero.
			table[i] = (typeof(NativeMethods).GetMethod(prefix + members[i].Name, flags) ?? typeof(NativeMethods).GetMethod(members[i].Name, flags))?.MethodHandle.GetFunctionPointer() ?? IntPtr.Zero;
		}
		return table;
	}
	// The adapter's fields are its table and a handle to the formatter; null when serving read-only.
	private static PfmFormatterOps Full(IntPtr* ops)
	{
		// ops[0] is the table pointer written by Serve; only the full table yields the full
		// interface, so the shared callbacks can use ?. and ?? to fall back to ReadOnly.
		return ops[0] == (IntPtr)tables[0] ? (PfmFormatterOps)GCHandle.FromIntPtr(ops[1]).Target : null;
	}
	private static PfmReadOnlyFormatterOps ReadOnly(IntPtr* ops)
	{
		// Casts without checking, so this is only right for an adapter whose handle targets a
		// read-only formatter, or when Full returned null.
		return (PfmReadOnlyFormatterOps)GCHandle.FromIntPtr(ops[1]).Target;
	}
	/// <summary>
	/// PfmNamePart is 32 bytes, so parts + i steps 32 bytes per entry; its first pointer-sized word
	/// is read as a null-terminated string, and a count of 0 gives an empty array.
	/// </summary>
	private static string[] Names(PfmNative.PfmNamePart* parts, Int32 count)
	{
		string[] names = new string[count];
		for (int i = 0; i < count; i++)
		{
			names[i] = new string(*(char**)(parts + i));
		}
		return names;
	}
	/// <summary>
	/// Writes name into the native buffer as a null-terminated string and passes the error through
	/// unchanged. The buffer is assumed to hold nameMax chars. A 300-char name keeps 255 chars and
	/// puts the terminator at index 255; a null name has length 0 and leaves only the terminator.
	/// </summary>
	private static int CopyName(int error, string name, char* buffer)
	{
		int length = Math.Min((name ?? "").Length, nameMax - 1);
		name.AsSpan(0, length).CopyTo(new Span<char>(buffer, nameMax));
		buffer[length] = '\0';
		return error;
	}
	/// <summary>
	/// The native side passes pointers to existed, openAttribs and parentFileId, and these pointers
	/// become ref arguments, so the formatter writes straight into native memory.
	/// </summary>
	[UnmanagedCallersOnly]
	static int Open(IntPtr* ops, PfmNative.PfmNamePart* parts, Int32 count, Int32 createFileType, Int32 createFileFlags, Int64 writeTime, Int64 newCreateOpenId, Int32 existingAccessLevel, Int64 newExistingOpenId, bool* existed, PfmOpenAttribs* openAttribs, Int64* parentFileId, char* endName)
	{
		string name = null;
		// C# evaluates arguments left to right, so name is read only after Open has set it through
		// ref.
		return CopyName(Full(ops).Open(Names(parts, count), createFileType, createFileFlags, writeTime, newCreateOpenId, existingAccessLevel, newExistingOpenId, ref *existed, ref *openAttribs, ref *parentFileId, ref name), name, endName);
	}
	[UnmanagedCallersOnly]
	static int ReadOnlyOpen(IntPtr* ops, PfmNative.PfmNamePart* parts, Int32 count, Int32 accessLevel, Int64 newOpenId, PfmOpenAttribs* openAttribs, char* endName)
	{
		string name = null;
		return CopyName(ReadOnly(ops).Open(Names(parts, count), accessLevel, newOpenId, ref *openAttribs, ref name), name, endName);
	}
	[UnmanagedCallersOnly]
	static int Move(IntPtr* ops, Int64 sourceOpenId, Int64 sourceParentFileId, char* sourceEndName, PfmNative.PfmNamePart* parts, Int32 count, byte deleteSource, Int64 writeTime, Int64 newExistingOpenId, bool* existed, PfmOpenAttribs* openAttribs, Int64* parentFileId, char* endName)
	{
		string name = null;
		// deleteSource arrives as a byte and any nonzero value means true; sourceEndName is copied
		// into a managed string before the call.
		return CopyName(Full(ops).Move(sourceOpenId, sourceParentFileId, new string(sourceEndName), Names(parts, count), deleteSource != 0, writeTime, newExistingOpenId, ref *existed, ref *openAttribs, ref *parentFileId, ref name), name, endName);
	}
	[UnmanagedCallersOnly]
	static int Delete(IntPtr* ops, Int64 openId, Int64 parentFileId, char* endName, Int64 writeTime)
	{
		return Full(ops).Delete(openId, parentFileId, new string(endName), writeTime);
	}
	[UnmanagedCallersOnly]
	static int Write(IntPtr* ops, Int64 openId, Int64 fileOffset, byte* data, Int32 size, Int32* actualSize)
	{
		// The native bytes are copied into a new array before the formatter sees them, and size is
		// passed both as the array length and as the requested size.
		return Full(ops).Write(openId, fileOffset, new Span<byte>(data, size).ToArray(), size, ref *actualSize);
	}
	// These serve both tables.
	[UnmanagedCallersOnly]
	static int Close(IntPtr* ops, Int64 openId, Int64 openSequence)
	{
		// Close, List, ListEnd and Read appear in both interfaces, and Table finds them without a
		// prefix; Full returns null for a read-only adapter, so the call falls through to
		// ReadOnly.
		return Full(ops)?.Close(openId, openSequence) ?? ReadOnly(ops).Close(openId, openSequence);
	}
	[UnmanagedCallersOnly]
	static int List(IntPtr* ops, Int64 openId, Int64 listId, PfmNative.PfmMarshallerListResult* listResult)
	{
		// The wrapper's pointer is cleared when the callback returns, so a list result kept by the
		// formatter cannot reach the native object afterwards.
		using (ShimMarshallerListResult result = new ShimMarshallerListResult(listResult))
		{
			return Full(ops)?.List(openId, listId, result) ?? ReadOnly(ops).List(openId, listId, result);
		}
	}
	[UnmanagedCallersOnly]
	static int ListEnd(IntPtr* ops, Int64 openId, Int64 listId)
	{
		return Full(ops)?.ListEnd(openId, listId) ?? ReadOnly(ops).ListEnd(openId, listId);
	}
	[UnmanagedCallersOnly]
	static int Read(IntPtr* ops, Int64 openId, Int64 fileOffset, byte* data, Int32 size, Int32* actualSize)
	{
		byte[] buffer = new byte[size];
		// The formatter fills a managed array of the requested size and may replace it through
		// ref; the count it reports decides how much is copied back.
		int error = Full(ops)?.Read(openId, fileOffset, ref buffer, size, ref *actualSize) ?? ReadOnly(ops).Read(openId, fileOffset, ref buffer, size, ref *actualSize);
		// Exactly *actualSize bytes go into the native buffer, whatever the returned error.
		Marshal.Copy(buffer, 0, (IntPtr)data, *actualSize);
		return error;
	}
}

public interface PfmApi : IDisposable
{
	int MountCreate(string mountFileName, Int32 mountFlags, Int32 visibleProcessId, [MarshalAs(UnmanagedType.U2)] char driveLetter, string ownerId, SafeFileHandle toFormatterWrite, SafeFileHandle fromFormatterRead, SafeFileHandle toAuthWrite, SafeFileHandle fromAuthRead, out PfmMount mount);
	int MountOpen(string mountFileName, out PfmMount mount);
	int MountIterate(Int64 startChangeInstance, out Int64 nextChangeInstance, out PfmIterator iterator);
	int MountOpenId(Int32 mountId, out PfmMount mount);
	int Monitor(out PfmMonitor monitor);
	int Alerter(string ownerId, out PfmAlerter alerter);
	int LockFile(string fileName, Int32 lockFlags, out PfmFileLock fileLock);
}
public interface PfmIterator : IDisposable
{
	int Next(ref Int64 changeInstance);
}
public interface PfmMarshaller : IDisposable
{
	void SetTrace(string traceChannelName);

	void SetStatus(SafeFileHandle write);
	int ConvertSystemError(Int32 systemError);
	int Identify(byte[] mountFileData, string formatterName);
	int GetPassword(SafeFileHandle read, string prompt, out SecureString password);
	int Serve(PfmFormatterOps formatterOps, Int32 volumeFlags, string formatterName, SafeFileHandle toFormatterRead, SafeFileHandle fromFormatterWrite);
	int ServeReadOnly(PfmReadOnlyFormatterOps formatterOps, Int32 volumeFlags, string formatterName, SafeFileHandle toFormatterRead, SafeFileHandle fromFormatterWrite);
	void Print(string data);
}
public interface PfmMount : IDisposable
{
	int Refresh();
	int Unmount(Int32 unmountFlags);
	int GetMountId();
	int GetMountFlags();
	int GetStatusFlags();
	int GetVolumeFlags();
	Int64 GetChangeInstance();
	Int32 GetVisibleSessionId();
	Int32 GetVisibleProcessId();
	string GetFileName();
	string GetUncName();
	string GetOwnerId();
	string GetOwnerName();
	string GetFormatterName();
	int Flush();
	int Hide();
	int Control(Int32 controlCode, byte[] input, Int32 inputSize, ref byte[] output, Int32 maxOutputSize, ref Int32 outputSize);
	int WaitReady(Int32 timeoutMsecs);
	[return: MarshalAs(UnmanagedType.U2)]
	char GetDriveLetter();
}
/// <summary>
/// Sequential layout: three fields take 20 bytes, 4 bytes of padding align PfmAttribs to 8, and
/// PfmAttribs adds 56, giving the 80 bytes of the native PfmNative.PfmOpenAttribs that Open and
/// Move write through.
/// </summary>
public struct PfmOpenAttribs
{
	public Int64 openId;
	public Int64 openSequence;
	public Int32 accessLevel;
	public PfmAttribs attribs;
}
/// <summary>
/// Two Int32 and six Int64 fields make 56 bytes, matching the native PfmNative.PfmAttribs size; Add
/// passes this struct by pointer.
/// </summary>
public struct PfmAttribs
{
	public Int32 fileType;
	public Int32 fileFlags;
	public Int64 fileId;
	public Int64 fileSize;
	public Int64 createTime;
	public Int64 accessTime;
	public Int64 writeTime;
	public Int64 changeTime;
}
/// <summary>
/// 16 bytes of Guid plus 8, 4, 4 and 8 make 40, matching the native PfmNative.PfmMediaInfo size.
/// </summary>
public struct PfmMediaInfo
{
	public Guid mediaUuid;
	public Int64 mediaId64;
	public Int32 mediaId32;
	public Int32 mediaFlags;
	public Int64 createTime;
}
/// <summary>
/// NativeMethods builds its read-only callback table from these methods in definition order, so the
/// order here sets the native slot of each callback.
/// </summary>
public interface PfmReadOnlyFormatterOps
{
	int Open(string[] nameParts, Int32 accessLevel, Int64 newOpenId, ref PfmOpenAttribs openAttribs, ref string endName);
	int Close(Int64 openId, Int64 openSequence);
	int List(Int64 openId, Int64 listId, PfmMarshallerListResult listResult);
	int ListEnd(Int64 openId, Int64 listId);
	int Read(Int64 openId, Int64 fileOffset, ref byte[] data, Int32 requestedSize, ref Int32 outActualSize);
	int Capacity(ref Int64 totalCapacity);
	int FlushMedia(ref bool mediaClean);
	int Control(Int64 openId, Int32 accessLevel, Int32 controlCode, byte[] input, ref byte[] output, ref Int32 outputSize);
	int MediaInfo(Int64 openId, ref PfmMediaInfo mediaInfo, ref string mediaLabel);
}
/// <summary>
/// The full callback table takes its slots from this definition order; members with no
/// NativeMethods callback of the same name get a zero slot.
/// </summary>
public interface PfmFormatterOps
{
	int Open(string[] nameParts, Int32 createFileType, Int32 createFileFlags, Int64 writeTime, Int64 newCreateOpenId, Int32 existingAccessLevel, Int64 newExistingOpenId, ref bool existed, ref PfmOpenAttribs openAttribs, ref Int64 parentFileId, ref string endName);
	int Replace(Int64 targetOpenId, Int64 targetParentFileId, string targetEndName, Int32 createFileFlags, Int64 writeTime, Int64 newCreateOpenId, ref PfmOpenAttribs openAttribs);
	int Move(Int64 sourceOpenId, Int64 sourceParentFileId, string sourceEndName, string[] targetNameParts, [MarshalAs(UnmanagedType.U1)]
	bool deleteSource, Int64 writeTime, Int64 newExistingOpenId, ref bool existed, ref PfmOpenAttribs openAttribs, ref Int64 parentFileId, ref string endName);
	int MoveReplace(Int64 sourceOpenId, Int64 sourceParentFileId, string sourceEndName, Int64 targetOpenId, Int64 targetParentFileId, string targetEndName, [MarshalAs(UnmanagedType.U1)]
	bool deleteSource, Int64 writeTime);
	int Delete(Int64 openId, Int64 parentFileId, string endName, Int64 writeTime);
	int Close(Int64 openId, Int64 openSequence);
	int FlushFile(Int64 openId, Int32 fileFlags, Int64 createTime, Int64 accessTime, Int64 writeTime, Int64 changeTime);
	int List(Int64 openId, Int64 listId, PfmMarshallerListResult listResult);
	int ListEnd(Int64 openId, Int64 listId);
	int Read(Int64 openId, Int64 fileOffset, ref byte[] data, Int32 requestedSize, ref Int32 outActualSize);
	int Write(Int64 openId, Int64 fileOffset, byte[] data, Int32 requestedSize, ref Int32 outActualSize);
	int SetSize(Int64 openId, Int64 fileSize);
	int Capacity(ref Int64 totalCapacity, ref Int64 availableCapacity);
	int FlushMedia(ref bool mediaClean);
	int Control(Int64 openId, Int32 accessLevel, Int32 controlCode, byte[] input, ref byte[] output, ref Int32 outputSize);
	int MediaInfo(Int64 openId, ref PfmMediaInfo mediaInfo, ref string mediaLabel);
}
/// <summary>
/// The native list object behind this has function slot 0 for Add and slot 1 for NoMore.
/// </summary>
public interface PfmMarshallerListResult
{
	[return: MarshalAs(UnmanagedType.U1)]
	bool Add(ref PfmAttribs attribs, string endName, out bool needMore);
	void NoMore();
}
public interface PfmMonitor : IDisposable
{
	int Wait(Int64 nextChangeInstance, Int32 timeoutMsecs);
	void Cancel();
}
public interface PfmAlerter : IDisposable
{
}
public interface PfmFileLock : IDisposable
{
}

internal unsafe partial class ShimMarshaller : PfmMarshaller
{
	/// <summary>
	/// The first word of the native object points to its function table; the pointer is null after
	/// release.
	/// </summary>
	public unsafe PfmNative.PfmMarshaller* marshaller;
	public SafeFileHandle statusWrite;

	/// <summary>
	/// Takes ownership from the caller's pointer and nulls it there, so the caller cannot release
	/// it as well.
	/// </summary>
	public ShimMarshaller(PfmNative.PfmMarshaller** inMarshaller)
	{
		marshaller = *inMarshaller;
		*inMarshaller = null;
	}
	~ShimMarshaller()
	{
		Dispose(false);
	}
	// The native table: release, then the PfmMarshaller members.
	private IntPtr Function(int slot)
	{
		// Slots match the interface order below: 1 SetTrace, 2 SetStatus, 3 ConvertSystemError, 4
		// Identify, 5 GetPassword, 6 Serve, 7 ServeReadOnly, 8 Print.
		return (*(IntPtr**)marshaller)[slot];
	}
	public void SetTrace(string traceChannelName)
	{
		fixed (char* name = traceChannelName)
		{
			((delegate* unmanaged<void*, char*, void>)Function(1))(marshaller, name);
		}
	}
	public void SetStatus(SafeFileHandle write)
	{
		// Only the raw handle value goes to native code, so holding the SafeFileHandle here keeps
		// it reachable and unclosed by finalization while the marshaller may still use it.
		statusWrite = write;
		((delegate* unmanaged<void*, IntPtr, void>)Function(2))(marshaller, write.DangerousGetHandle());
	}
	public int ConvertSystemError(Int32 systemError)
	{
		return ((delegate* unmanaged<void*, Int32, int>)Function(3))(marshaller, systemError);
	}
	public int Identify(byte[] mountFileData, string formatterName)
	{
		fixed (byte* data = mountFileData)
		fixed (char* name = formatterName)
		{
			return ((delegate* unmanaged<void*, byte*, Int32, char*, int>)Function(4))(marshaller, data, mountFileData.Length, name);
		}
	}
	public int GetPassword(SafeFileHandle read, string prompt, out SecureString password)
	{
		// The native call writes a null-terminated password into this 256-char stack buffer.
		char* buffer = stackalloc char[NativeMethods.nameMax];
		int error;
		fixed (char* text = prompt)
		{
			error = ((delegate* unmanaged<void*, IntPtr, char*, char*, int>)Function(5))(marshaller, read.DangerousGetHandle(), text, buffer);
		}
		// The length runs up to the first null; on error no SecureString is made and the out value
		// is null.
		password = error == 0 ? new SecureString(buffer, MemoryMarshal.CreateReadOnlySpanFromNullTerminated(buffer).Length) : null;
		password?.MakeReadOnly();
		return error;
	}
	public int Serve(PfmFormatterOps formatterOps, Int32 volumeFlags, string formatterName, SafeFileHandle toFormatterRead, SafeFileHandle fromFormatterWrite)
	{
		ShimFormatterOps ops;
		// The 16-byte stack struct gives room for the adapter's two pointer words, the table and
		// the handle, which Serve fills in.
		return Serve(6, (IntPtr*)&ops, formatterOps, volumeFlags, formatterName, toFormatterRead, fromFormatterWrite);
	}
	public int ServeReadOnly(PfmReadOnlyFormatterOps formatterOps, Int32 volumeFlags, string formatterName, SafeFileHandle toFormatterRead, SafeFileHandle fromFormatterWrite)
	{
		ShimReadOnlyFormatterOps ops;
		return Serve(7, (IntPtr*)&ops, formatterOps, volumeFlags, formatterName, toFormatterRead, fromFormatterWrite);
	}
	private int Serve(int slot, IntPtr* ops, object formatterOps, Int32 volumeFlags, string formatterName, SafeFileHandle toFormatterRead, SafeFileHandle fromFormatterWrite)
	{
		// The GCHandle keeps the formatter alive and lets callbacks recover it from ops[1].
		GCHandle handle = GCHandle.Alloc(formatterOps);
		int error;
		ops[0] = (IntPtr)NativeMethods.tables[slot - 6];
		ops[1] = GCHandle.ToIntPtr(handle);
		fixed (char* name = formatterName)
		{
			error = ((delegate* unmanaged<void*, IntPtr*, Int32, char*, IntPtr, IntPtr, int>)Function(slot))(marshaller, ops, volumeFlags, name, toFormatterRead.DangerousGetHandle(), fromFormatterWrite.DangerousGetHandle());
		}
		// The handle is freed and the stack adapter goes out of scope when the native call
		// returns, so callbacks are valid only during that call.
		handle.Free();
		return error;
	}
	public void Print(string data)
	{
		fixed (char* text = data)
		{
			((delegate* unmanaged<void*, char*, void>)Function(8))(marshaller, text);
		}
	}
	private void ReleaseUnmanaged()
	{
		// Calls the native release at slot 0 once; nulling the pointer makes a second Dispose or
		// the finalizer a no-op.
		if (marshaller != null)
		{
			((delegate* unmanaged<void*, void>)Function(0))(marshaller);
			marshaller = null;
		}
	}
	private void ReleaseManaged()
	{
		ReleaseUnmanaged();
		statusWrite = null;
	}

	#region IDisposable Support
	protected virtual void Dispose([MarshalAs(UnmanagedType.U1)]
	bool disposing)
	{
		// Dispose drops the status handle reference as well; the finalizer touches only the native
		// pointer, since other managed objects may already be finalized.
		if (disposing)
		{
			ReleaseManaged();
		}
		else
		{
			ReleaseUnmanaged();
		}
	}

	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}
	#endregion IDisposable Support
}
internal partial class ShimMarshallerListResult : PfmMarshallerListResult, IDisposable
{
	/// <summary>
	/// The native list result belongs to the List callback that created this wrapper, which
	/// disposes it on return.
	/// </summary>
	public unsafe PfmNative.PfmMarshallerListResult* listResult;
	public unsafe ShimMarshallerListResult(PfmNative.PfmMarshallerListResult *inListResult)
	{
		listResult = inListResult;
	}
	public unsafe bool Add(ref PfmAttribs attribs, string endName, out bool needMore)
	{
		// needMore has to be assigned before it can be pinned; the native Add then writes its real
		// value.
		needMore = false;
		fixed (PfmAttribs* attribsPointer = &attribs)
		fixed (char* name = endName)
		fixed (bool* more = &needMore)
		{
			// The native function table's slot 0 is Add, which takes the attribs, name and
			// needMore by pointer and returns a byte where nonzero means true.
			return ((delegate* unmanaged<void*, PfmAttribs*, char*, bool*, byte>)(*(IntPtr**)listResult)[0])(listResult, attribsPointer, name, more) != 0;
		}
	}
	public unsafe void NoMore()
	{
		((delegate* unmanaged<void*, void>)(*(IntPtr**)listResult)[1])(listResult);
	}
	private void ReleaseUnmanaged()
	{
	}

	private unsafe void ReleaseManaged()
	{
		listResult = null;
	}

	#region IDisposable Support
	protected virtual unsafe void Dispose([MarshalAs(UnmanagedType.U1)]
	bool disposing)
	{
		if (disposing)
		{
			// No finalizer is declared, so only an explicit Dispose clears the pointer, and
			// nothing native is released here.
			listResult = null;
		}
	}
	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}
	#endregion IDisposable Support
}

/// <summary>
/// Each NativeBlock reserves the byte count in its Size attribute, for example 39 here; its one
/// private field only sets alignment.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 39)]
[UnsafeValueType]
[NativeCppClass]
[MiscellaneousBits(65)]
[DebugInfoInPDB]
internal struct NativeBlock39
{
	private long data;
}
[StructLayout(LayoutKind.Sequential, Size = 47)]
[UnsafeValueType]
[DebugInfoInPDB]
[NativeCppClass]
[MiscellaneousBits(65)]
internal struct NativeBlock47
{
	private long data;
}
[StructLayout(LayoutKind.Sequential, Size = 48)]
[UnsafeValueType]
[MiscellaneousBits(65)]
[DebugInfoInPDB]
[NativeCppClass]
internal struct NativeBlock48
{
	private long data;
}
[StructLayout(LayoutKind.Sequential, Size = 56)]
[UnsafeValueType]
[DebugInfoInPDB]
[NativeCppClass]
[MiscellaneousBits(65)]
internal struct NativeBlock56
{
	private long data;
}
[StructLayout(LayoutKind.Sequential, Size = 20)]
[MiscellaneousBits(65)]
[DebugInfoInPDB]
[NativeCppClass]
internal struct NativeBlock20
{
	private int data;
}
[StructLayout(LayoutKind.Sequential, Size = 12)]
[NativeCppClass]
[MiscellaneousBits(65)]
[DebugInfoInPDB]
internal struct NativeBlock12
{
	private int data;
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
[MiscellaneousBits(65)]
[DebugInfoInPDB]
internal struct NativeBlock8
{
	private long data;
}
/// <summary>
/// A 16-byte native block; the managed interface PfmFormatterOps is a separate type and only this
/// one is laid out for native use.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
[MiscellaneousBits(65)]
[DebugInfoInPDB]
internal struct ShimFormatterOps
{
	private long data;
}
/// <summary>
/// Same 16-byte, two-word shape as ShimFormatterOps; ServeReadOnly fills it with the read-only
/// table pointer and the formatter's handle.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 16)]
[MiscellaneousBits(65)]
[NativeCppClass]
[DebugInfoInPDB]
internal struct ShimReadOnlyFormatterOps
{
	private long data;
}

namespace PfmNative
{
	/// <summary>
	/// These native types are handled only through pointers; each Size fixes the pointer stride and
	/// must match the native object.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 8)]
	[NativeCppClass]
	[MiscellaneousBits(65)]
	[DebugInfoInPDB]
	internal struct PfmAlerter
	{
		private long data;
	}
	[StructLayout(LayoutKind.Sequential, Size = 8)]
	[NativeCppClass]
	[DebugInfoInPDB]
	[MiscellaneousBits(65)]
	internal struct PfmApi
	{
		private long data;
	}
	/// <summary>
	/// 56 bytes, the same as the managed PfmAttribs.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 56)]
	[MiscellaneousBits(65)]
	[DebugInfoInPDB]
	[NativeCppClass]
	[UnsafeValueType]
	internal struct PfmAttribs
	{
		private long data;
	}
	[StructLayout(LayoutKind.Sequential, Size = 8)]
	[MiscellaneousBits(65)]
	[NativeCppClass]
	[DebugInfoInPDB]
	internal struct PfmFileLock
	{
		private long data;
	}
	[StructLayout(LayoutKind.Sequential, Size = 8)]
	[MiscellaneousBits(65)]
	[DebugInfoInPDB]
	[NativeCppClass]
	internal struct PfmFormatterOps
	{
		private long data;
	}
	[StructLayout(LayoutKind.Sequential, Size = 8)]
	[DebugInfoInPDB]
	[MiscellaneousBits(65)]
	[NativeCppClass]
	internal struct PfmIterator
	{
		private long data;
	}
	[StructLayout(LayoutKind.Sequential, Size = 8)]
	[DebugInfoInPDB]
	[NativeCppClass]
	[MiscellaneousBits(65)]
	internal struct PfmMarshaller
	{
		private long data;
	}
	[StructLayout(LayoutKind.Sequential, Size = 8)]
	[MiscellaneousBits(65)]
	[DebugInfoInPDB]
	[NativeCppClass]
	internal struct PfmMarshallerListResult
	{
		private long data;
	}
	/// <summary>
	/// 40 bytes, the same as the managed PfmMediaInfo.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 40)]
	[DebugInfoInPDB]
	[UnsafeValueType]
	[MiscellaneousBits(65)]
	[NativeCppClass]
	internal struct PfmMediaInfo
	{
		private long data;
	}
	[StructLayout(LayoutKind.Sequential, Size = 8)]
	[MiscellaneousBits(65)]
	[NativeCppClass]
	[DebugInfoInPDB]
	internal struct PfmMonitor
	{
		private long data;
	}
	[StructLayout(LayoutKind.Sequential, Size = 8)]
	[NativeCppClass]
	[DebugInfoInPDB]
	[MiscellaneousBits(65)]
	internal struct PfmMount
	{
		private long data;
	}
	[StructLayout(LayoutKind.Sequential, Size = 88)]
	[NativeCppClass]
	[DebugInfoInPDB]
	[UnsafeValueType]
	[MiscellaneousBits(65)]
	internal struct PfmMountCreateParams
	{
		private long data;
	}
	/// <summary>
	/// 32 bytes per name part; Names reads only the first pointer-sized word as the name's
	/// characters.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 32)]
	[MiscellaneousBits(65)]
	[NativeCppClass]
	[DebugInfoInPDB]
	internal struct PfmNamePart
	{
		private long data;
	}
	/// <summary>
	/// 80 bytes, the same as the managed PfmOpenAttribs that the callbacks write through.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 80)]
	[DebugInfoInPDB]
	[UnsafeValueType]
	[NativeCppClass]
	[MiscellaneousBits(65)]
	internal struct PfmOpenAttribs
	{
		private long data;
	}
	[StructLayout(LayoutKind.Sequential, Size = 8)]
	[DebugInfoInPDB]
	[MiscellaneousBits(65)]
	[NativeCppClass]
	internal struct PfmReadOnlyFormatterOps
	{
		private long data;
	}
	[StructLayout(LayoutKind.Sequential, Size = 48)]
	[NativeCppClass]
	[DebugInfoInPDB]
	[MiscellaneousBits(65)]
	internal struct PtFactory1_Ref_
	{
		private long data;
	}
}
