// Stand-in for the SyreTo front end (001, a WinUI 3 app that cannot be built or run here).
// It does the one thing the installer relies on: started with --installer-pipe <name>, it
// connects to that pipe and writes the launch acknowledgement byte 0xAC. Built with mcs by
// stubs/make-feed.sh and shipped as App/SyreTo.exe in the test package.
using System;
using System.IO.Pipes;

static class Program
{
    static int Main(string[] args)
    {
        int i = Array.IndexOf(args, "--installer-pipe");
        if (i < 0 || i + 1 >= args.Length)
        {
            Console.WriteLine("SyreTo stand-in: started without --installer-pipe.");
            return 0;
        }
        using (var pipe = new NamedPipeClientStream(".", args[i + 1], PipeDirection.Out))
        {
            pipe.Connect(10000);
            pipe.WriteByte(0xAC);
            pipe.Flush();
        }
        Console.WriteLine("SyreTo stand-in: launch acknowledged on " + args[i + 1]);
        return 0;
    }
}
