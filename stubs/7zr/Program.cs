// Stand-in for 7-Zip's 7zr.exe, a Windows binary that cannot run here: passes its arguments
// unchanged to Debian's 7zr (package p7zip-full) and returns its exit code.
using System;
using System.Diagnostics;
using System.Linq;

internal static class Program {
    static int Main(string[] args) {
        // Each argument is quoted again, so that Mono splits the command line back into the same ones.
        string line = string.Join(" ", args.Select(a => "\"" + a.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""));
        using (Process process = Process.Start(new ProcessStartInfo("7zr", line) { UseShellExecute = false })) {
            process.WaitForExit();
            return process.ExitCode;
        }
    }
}
