// Stand-in for the release's python/python.exe: under Mono a managed .exe
// runs without a run bit, so this one hands its arguments on to the
// machine's python3, its output passed through, and returns its exit code.
using System.Diagnostics;
using System.Linq;

namespace Python
{
    static class Program
    {
        static int Main(string[] args)
        {
            // Mono splits the arguments as a shell would
            string line = string.Join(" ", args.Select(a => "\"" + a.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""));
            // Starts python3 instead of running the script itself, unlike python.exe.
            using (var p = Process.Start(new ProcessStartInfo("python3", line) { UseShellExecute = false }))
            {
                p.WaitForExit();
                return p.ExitCode;
            }
        }
    }
}
