/*
 * Tests the marshaller and MemoryFormatter through files in the output folder. Input writes text
 * to a new file and opens it. Serve runs a request script against a new formatter and returns each
 * reply line along with that formatter, so a test can inspect it.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using Microsoft.Win32.SafeHandles;
using Xunit;

public class PfmTests
{
	// The tests' files, in their output folder.
	private static int files;
	private static SafeFileHandle Input(string text)
	{
		string path = "file" + files++;
		File.WriteAllText(path, text);
		return File.OpenHandle(path);
	}
	private static PfmMarshaller Marshaller()
	{
		PfmMarshaller marshaller;
		Assert.Equal(0, PfmStatic.MarshallerFactory(out marshaller));
		return marshaller;
	}
	private static string[] Serve(string requests, bool readOnly, out MemoryFormatter formatter)
	{
		string path = "file" + files++;
		PfmMarshaller marshaller = Marshaller();
		formatter = new MemoryFormatter(marshaller);
		using (SafeFileHandle write = File.OpenHandle(path, FileMode.Create, FileAccess.Write))
		{
			Assert.Equal(0, readOnly ? marshaller.ServeReadOnly(formatter, 0, "", Input(requests), write) : marshaller.Serve(formatter, 0, "", Input(requests), write));
		}
		return File.ReadAllLines(path);
	}
	[Fact]
	public void StdoutHandleIsACopy()
	{
		SafeFileHandle handle;
		Assert.Equal(0, PfmStatic.Win32_GetStdoutHandle(out handle));
		// The handle must differ from 1, and after a byte is written and the stream disposed, a
		// second call must still succeed.
		Assert.NotEqual(1, (int)handle.DangerousGetHandle());
		FileStream stream = new FileStream(handle, FileAccess.Write);
		stream.WriteByte(10);
		stream.Dispose();
		Assert.Equal(0, PfmStatic.Win32_GetStdoutHandle(out handle));
	}
	[Fact]
	public void StatusAndPassword()
	{
		string path = "file" + files++;
		SecureString password;
		using (PfmMarshaller marshaller = Marshaller())
		{
			marshaller.SetStatus(File.OpenHandle(path, FileMode.Create, FileAccess.Write));
			marshaller.Print("ready\n");
			// Only the first line is taken as the password; an empty line fails and leaves the
			// password null.
			Assert.Equal(0, marshaller.GetPassword(Input("secret\nnext\n"), "Password: ", out password));
			Assert.True(password.IsReadOnly());
			Assert.Equal("secret", Marshal.PtrToStringUni(Marshal.SecureStringToGlobalAllocUnicode(password), password.Length));
			Assert.NotEqual(0, marshaller.GetPassword(Input("\n"), "", out password));
			Assert.Null(password);
			marshaller.Dispose();
		}
		// The status file receives both the printed text and the password prompt.
		Assert.Equal("ready\nPassword: ", File.ReadAllText(path));
	}
	[Fact]
	public void ErrorsAndIdentify()
	{
		PfmMarshaller marshaller = Marshaller();
		Assert.Equal(0, marshaller.ConvertSystemError(0));
		Assert.NotEqual(0, marshaller.ConvertSystemError(2));
		Assert.NotEqual(0, marshaller.ConvertSystemError(17));
		Assert.NotEqual(marshaller.ConvertSystemError(2), marshaller.ConvertSystemError(17));
		// Identify succeeds when the data begins with the formatter name and fails when the data
		// holds only part of it.
		Assert.Equal(0, marshaller.Identify(Encoding.UTF8.GetBytes("memory 1"), "memory"));
		Assert.NotEqual(0, marshaller.Identify(Encoding.UTF8.GetBytes("mem"), "memory"));
	}
	[Fact]
	public void ServeAnswersEachRequest()
	{
		MemoryFormatter formatter;
		// The script creates file a and writes "hi" to it, reads from offset 1, opens and lists
		// the folder, moves a to b and deletes readme.txt, which leaves only b.
		Assert.Equal(new[] { "open 0 1 1 1 0 a", "write 0 2", "read 0 i", "open 0 2 0 2 0 ", "list 0 a readme.txt", "move 0 1 b", "delete 0" }, Serve("open 1 /a\nwrite 1 0 hi\nread 1 1 9\nopen 0 /\nlist 2 1\nmove 1 1 a /b\ndelete 0 1 readme.txt\n", false, out formatter));
		Assert.Equal("b", string.Join(" ", formatter.files.Keys));
		Assert.Equal("hi", Encoding.UTF8.GetString(formatter.files["b"].ToArray()));
	}
	[Fact]
	public void ServeReadOnlyReadsAndRefusesWrites()
	{
		string[] replies = Serve("open 0 /readme.txt\nread 1 0 6\nlist 1 1\nwrite 1 0 x\n", true, out _);
		Assert.Equal(new[] { "open 0 1 0 1 19 readme.txt", "read 0 Served", "list 0 readme.txt" }, replies[..3]);
		// The refused write still gets a reply, and that reply starts with a nonzero code.
		Assert.Matches("^write [1-9]", replies[3]);
	}
}
