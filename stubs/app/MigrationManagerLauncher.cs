// Stand-in for the migration manager's Windows program file, SyreTo.DatabaseMigrationManager.exe
// (a .NET apphost for Windows, which cannot start here). The installer starts that name; this
// launcher runs the real migration manager beside it (SyreTo.DatabaseMigrationManager.dll, built
// from 003) with `dotnet`, passing the arguments, and exits with its exit code. Built with mcs by
// stubs/make-feed.sh and shipped as App/SyreTo.DatabaseMigrationManager.exe in the test package.
using System.Diagnostics;
using System.IO;
using System.Linq;

static class MigrationManagerLauncher
{
    static int Main(string[] args)
    {
        var dll = Path.Combine(Path.GetDirectoryName(typeof(MigrationManagerLauncher).Assembly.Location), "SyreTo.DatabaseMigrationManager.dll");
        var arguments = string.Join(" ", new[] { dll }.Concat(args).Select(a => "\"" + a + "\""));
        using (var process = Process.Start(new ProcessStartInfo("dotnet", arguments) { UseShellExecute = false }))
        {
            process.WaitForExit();
            return process.ExitCode;
        }
    }
}
