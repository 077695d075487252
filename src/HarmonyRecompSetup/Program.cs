/*
 * Parses the arguments into SetupOptions and rejects an unfit game file, then runs Installer on
 * this thread while Ctrl+C both sets the token and kills the running tool. The exit code is 0 when
 * installed, 1 for a bad game file or a failed setup, and 2 for a usage error.
 */
using System;
using System.IO;
using System.Threading;

namespace HarmonyRecompSetup
{
    // The start: fills SetupOptions from the command line and runs the
    // Installer, with progress, log and licence question on the console.
    public static class Program
    {
        const string Usage = "Usage: HarmonyRecompSetup.exe --game FILE --install-to DIR [--dlc-dir DIR] [--keep-build-files] [--desktop-shortcut] [--start-menu-shortcut]";

        public static int Main(string[] args)
        {
            // paths made absolute: the builder runs in another folder
            var options = new SetupOptions();
            for (int i = 0; i < args.Length; i++)
            {
                bool hasValue = i + 1 < args.Length;
                switch (args[i])
                {
                    // An option that takes a value matches only when another argument follows;
                    // otherwise it falls to default and prints the usage. The next argument is
                    // taken even if it starts with --.
                    case "--game" when hasValue: options.GameFile = Path.GetFullPath(args[++i]); break;
                    case "--install-to" when hasValue: options.InstallDir = Path.GetFullPath(args[++i]); break;
                    case "--dlc-dir" when hasValue: options.DlcDir = Path.GetFullPath(args[++i]); break;
                    case "--keep-build-files": options.KeepBuildFiles = true; break;
                    case "--desktop-shortcut": options.DesktopShortcut = true; break;
                    case "--start-menu-shortcut": options.StartMenuShortcut = true; break;
                    default: Console.Error.WriteLine(Usage); return 2;
                }
            }
            if (options.GameFile == null || options.InstallDir == null) { Console.Error.WriteLine(Usage); return 2; }

            // Checked before the install folder or the log exist, so a wrong file leaves nothing
            // behind.
            string problem = Installer.CheckGameFile(options.GameFile);
            if (problem != null) { Console.Error.WriteLine(problem); return 1; }

            var cancel = new CancellationTokenSource();
            var installer = new Installer(options, ShowProgress, Console.WriteLine, AskLicense, cancel.Token);
            // e.Cancel = true keeps the process alive so Run can unwind, close the log and return
            // 1. The token stops Run at its next checkpoint, and installer.Cancel ends a running
            // tool at once.
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; cancel.Cancel(); installer.Cancel(); };
            try
            {
                installer.Run();
            }
            catch (Exception e)
            {
                // whatever a tool said when it was stopped
                Console.Error.WriteLine(cancel.IsCancellationRequested ? new SetupCancelled().Message : e.Message);
                Console.Error.WriteLine($"The log: {Path.Combine(options.InstallDir, "setup.log")}");
                return 1;
            }
            foreach (string warning in installer.Warnings) Console.WriteLine($"Warning: {warning}");
            Console.WriteLine($"Installed: {Path.Combine(options.InstallDir, "harmonyrecomp.exe")}");
            return 0;
        }

        static void ShowProgress(double fraction, string status)
        {
            // A negative fraction prints the status alone; otherwise the percentage is rounded and
            // right-aligned in three places: 0.5 gives "[ 50%]" and 1.0 gives "[100%]".
            Console.WriteLine(fraction < 0 ? status : $"[{fraction * 100,3:0}%] {status}");
        }

        static bool AskLicense(string licenseUrl)
        {
            Console.WriteLine($"The Microsoft C++ build components come under this licence: {licenseUrl}");
            Console.Write("Do you accept it? [y/N] ");
            string answer = (Console.ReadLine() ?? "").Trim().ToLowerInvariant();
            // Anything but y or yes, end of input included, declines.
            return answer == "y" || answer == "yes";
        }
    }
}
