/*
 * Sets up a marshaller that prints status to stdout, checks that the requests file named by the
 * first argument exists, and serves a new MemoryFormatter from that file. It serves read-only when
 * the second argument is -r, and the serve result becomes the exit code.
 */
using System.IO;
using Microsoft.Win32.SafeHandles;

// Serves a MemoryFormatter the requests in the file named first, read-only when -r follows.
public static class Program
{
	public static int Main(string[] args)
	{
		PfmMarshaller marshaller;
		SafeFileHandle stdout;
		int error = PfmStatic.MarshallerFactory(out marshaller);
		if (error != 0 || (error = PfmStatic.Win32_GetStdoutHandle(out stdout)) != 0)
		{
			return error;
		}
		marshaller.SetStatus(stdout);
		marshaller.Print("memoryvolume: serving " + args[0] + "\n");
		if (!File.Exists(args[0]))
		{
			return marshaller.ConvertSystemError(2);
		}
		MemoryFormatter formatter = new MemoryFormatter(marshaller);
		SafeFileHandle requests = File.OpenHandle(args[0]);
		return args.Length > 1 && args[1] == "-r" ? marshaller.ServeReadOnly(formatter, 0, "memoryvolume", requests, stdout) : marshaller.Serve(formatter, 0, "memoryvolume", requests, stdout);
	}
}
