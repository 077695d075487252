/*
 * Runs the whole Installer against the archives stubs/release.sh builds once. The archives are
 * copied into a downloads folder with "dev" .ok markers so Obtain skips the network. Each test
 * records progress, log lines and licence prompts through the Installer callbacks, and the accept
 * field decides the licence answer. Prepared and Edit rewrite scripts inside the copied package to
 * force failures, detection or a slow build. The tests read /proc and run bash, so they need a
 * Linux host.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace HarmonyRecompSetup.Tests
{
    // Runs that read the environment: none in parallel with one that sets it.
    [Collection("environment")]
    public class InstallTests
    {
        // the archives of stubs/release.sh, made once
        static readonly Lazy<string> StandIns = new Lazy<string>(() =>
        {
            // Lazy runs the script once per test process, on first use. Its default mode caches a
            // failure too, so a non-zero exit fails every test that touches it.
            string dir = StartTests.TempDir();
            using (var p = Process.Start(new ProcessStartInfo("bash", $"\"{Path.Combine(Root, "stubs", "release.sh")}\" \"{dir}\"") { UseShellExecute = false }))
            {
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
            }
            return dir;
        });

        static string Root
        {
            get
            {
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                while (!File.Exists(Path.Combine(dir, "stubs", "release.sh"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
                return dir;
            }
        }

        /// <summary>
        /// xUnit makes a new instance for every test, so each test gets its own game file and empty
        /// recording lists.
        /// </summary>
        readonly string game = StartTests.MakePackage(Path.Combine(StartTests.TempDir(), "game.bin"), size: 64 * 1024);
        /// <summary>
        /// Locked while filled because progress and log lines arrive on tool output threads.
        /// </summary>
        readonly List<(double Fraction, string Status)> progress = new List<(double, string)>();
        readonly List<string> log = new List<string>();
        readonly List<string> licences = new List<string>();
        /// <summary>
        /// The answer the licence callback gives; a test sets it before calling Run.
        /// </summary>
        bool accept = true;

        // An install folder whose downloads hold the stand-in archives, as an
        // earlier download leaves them; change alters the package.
        static string Prepared(Action<ZipArchive> change = null)
        {
            string install = StartTests.TempDir();
            string downloads = Path.Combine(install, ".setup", "downloads");
            Directory.CreateDirectory(downloads);
            foreach (string asset in new[] { Installer.PackageAsset, Installer.ToolchainAsset })
            {
                File.Copy(Path.Combine(StandIns.Value, asset), Path.Combine(downloads, asset));
                // Obtain treats the "dev" marker as current only while Installer.ReleaseTag is
                // "dev". Only this copy of the package is edited by change; the shared archives
                // stay as built.
                File.WriteAllText(Path.Combine(downloads, asset + ".ok"), "dev");
            }
            if (change != null)
                using (var zip = ZipFile.Open(Path.Combine(downloads, Installer.PackageAsset), ZipArchiveMode.Update)) change(zip);
            return install;
        }

        static void Edit(ZipArchive zip, string script, Func<string, string> change)
        {
            // Reads the script, deletes its entry and adds a new one under the same path, so the
            // text from change replaces the old one completely.
            ZipArchiveEntry entry = zip.GetEntry("src/scripts/" + script);
            string text;
            using (var reader = new StreamReader(entry.Open())) text = reader.ReadToEnd();
            entry.Delete();
            using (var writer = new StreamWriter(zip.CreateEntry("src/scripts/" + script).Open())) writer.Write(change(text));
        }

        Installer Setup(string install, string dlc = null, bool keep = false, CancellationToken cancel = default(CancellationToken))
        {
            var options = new SetupOptions { GameFile = game, InstallDir = install, DlcDir = dlc, KeepBuildFiles = keep };
            // The licence callback records each URL and answers with accept.
            return new Installer(options, (f, s) => { lock (progress) progress.Add((f, s)); }, line => { lock (log) log.Add(line); },
                                 url => { licences.Add(url); return accept; }, cancel);
        }

        [Fact]
        public void RunInstallsAndASecondRunAsksNoLicence()
        {
            string install = Prepared();
            Installer installer = Setup(install, StartTests.TempDir());
            installer.Run();

            Assert.True(File.Exists(Path.Combine(install, "harmonyrecomp.exe")));
            // Exactly one prompt, because no installed components are detected here and the
            // portable download runs.
            Assert.Equal(new[] { "https://visualstudio.microsoft.com/license-terms/" }, licences);
            Assert.Contains(progress, p => p.Status == "Compiling the game (16 of 16 files)");
            var fractions = progress.Where(p => p.Fraction >= 0).Select(p => p.Fraction).ToList();
            // Fractions that are not negative must never decrease; status-only entries below 0 are
            // left out.
            Assert.Equal(fractions.OrderBy(f => f), fractions);
            Assert.Equal((1.0, "Done"), progress.Last());
            Assert.Contains("holds no file", Assert.Single(installer.Warnings));
            Assert.Contains("Setup finished: " + Path.Combine(install, "harmonyrecomp.exe"), File.ReadAllText(Path.Combine(install, "setup.log")));
            string setupDir = Path.Combine(install, ".setup");
            // After cleanup only downloads and msvc remain under .setup, with no loose files.
            Assert.Equal(new[] { "downloads", "msvc" }, Directory.GetDirectories(setupDir).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Empty(Directory.GetFiles(setupDir));

            licences.Clear();
            // A second run in the same folder finds msvc/env.json, so no licence is asked.
            Setup(install).Run();
            Assert.Empty(licences);
        }

        [Fact]
        public void KeepBuildFilesKeepsTheToolsUnpackedOnce()
        {
            string install = Prepared();
            Setup(install, keep: true).Run();
            Assert.True(Directory.Exists(Path.Combine(install, ".setup", "package")));
            Assert.True(Directory.Exists(Path.Combine(install, ".setup", "toolchain")));

            log.Clear();
            Setup(install, keep: true).Run();
            // The .unpacked markers still match the archives' size and time, so Unzip returns
            // early and never logs "Unpacking ".
            Assert.DoesNotContain(log, line => line.StartsWith("Unpacking "));
        }

        [Fact]
        public void DecliningTheLicenceCancels()
        {
            accept = false;
            string install = Prepared();
            Assert.Throws<SetupCancelled>(() => Setup(install).Run());
            // Declining throws before the portable download, so env.json never appears.
            Assert.False(File.Exists(Path.Combine(install, ".setup", "msvc", "env.json")));
        }

        [Fact]
        public void InstalledVisualStudioIsUsedUnlessPortableIsForced()
        {
            // Makes --detect succeed by replacing the which lookup in the script with True.
            Action<ZipArchive> detected = zip => Edit(zip, "portable_msvc.py", text => text.Replace("shutil.which(\"cl\")", "True"));
            Setup(Prepared(detected)).Run();
            Assert.Empty(licences);
            // RunTool logs each command line after "> ", so the flag's absence can be checked in
            // the log.
            Assert.DoesNotContain(log, line => line.Contains("--app-local-runtime"));

            // Set for the whole process and cleared again in finally.
            Environment.SetEnvironmentVariable("HARMONYRECOMP_PORTABLE_MSVC", "1");
            try
            {
                string install = Prepared(detected);
                Setup(install).Run();
                Assert.Single(licences);
                Assert.True(File.Exists(Path.Combine(install, ".setup", "msvc", "env.json")));
            }
            finally { Environment.SetEnvironmentVariable("HARMONYRECOMP_PORTABLE_MSVC", null); }
        }

        void AssertFails(string message, string install)
        {
            // Assert.Throws matches the exact type, so only a plain Exception passes, not
            // SetupCancelled.
            Assert.StartsWith(message, Assert.Throws<Exception>(() => Setup(install).Run()).Message);
        }

        [Fact]
        public void ErrorsSayWhatWentWrong()
        {
            AssertFails("The release package is incomplete", Prepared(zip => zip.GetEntry("src/scripts/build.py").Delete()));
            // A build.py that exits with 3 must show that code in the message.
            AssertFails("Building the game failed (exit code 3).", Prepared(zip => Edit(zip, "build.py", _ => "import sys\nsys.exit(3)\n")));
            // An empty build.py exits with 0 without producing the exe.
            AssertFails("The build finished, but harmonyrecomp.exe is missing.", Prepared(zip => Edit(zip, "build.py", _ => "")));

            string install = Prepared();
            Directory.CreateDirectory(Path.Combine(install, ".setup", "msvc"));
            // env.json has INCLUDE but no LIB. Because it already exists, the licence and the
            // download are skipped and ReadEnvJson is reached directly.
            File.WriteAllText(Path.Combine(install, ".setup", "msvc", "env.json"), "{\"INCLUDE\": \"include\"}");
            AssertFails("Microsoft C++ components are incomplete", install);
        }

        [Fact]
        public void DownloadsFromTheReleaseServer()
        {
            // files below root at their path, a little at a time; 404 for the rest
            string root = StartTests.TempDir();
            // Port 0 lets the system pick a free port; the probe is stopped so HttpListener can
            // take it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string server = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
            probe.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add(server + "/");
            listener.Start();
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context = listener.GetContext();
                    string file = Path.Combine(root, context.Request.Url.AbsolutePath.TrimStart('/'));
                    if (!File.Exists(file)) context.Response.StatusCode = 404;
                    else
                    {
                        byte[] bytes = File.ReadAllBytes(file);
                        context.Response.ContentLength64 = bytes.Length;
                        // Half the body, a flush and a 300 ms pause make the transfer last longer
                        // than Download's 200 ms throttle, so at least one progress report is
                        // made.
                        context.Response.OutputStream.Write(bytes, 0, bytes.Length / 2);
                        context.Response.OutputStream.Flush();
                        Thread.Sleep(300);
                        context.Response.OutputStream.Write(bytes, bytes.Length / 2, bytes.Length - bytes.Length / 2);
                    }
                    context.Response.Close();
                }
            });
            Environment.SetEnvironmentVariable("HARMONYRECOMP_RELEASE_SERVER", server);
            try
            {
                // Nothing is served yet, so three 404 attempts, with about six seconds of waiting,
                // end in the wrapped message.
                Assert.StartsWith("Download of harmonyrecomp-package.zip failed: ", Assert.Throws<Exception>(() => Setup(StartTests.TempDir()).Run()).Message);

                // The same path Obtain builds its URL from:
                // RepoSlug/releases/download/ReleaseTag/asset.
                string release = Path.Combine(root, Installer.RepoSlug, "releases", "download", Installer.ReleaseTag);
                Directory.CreateDirectory(release);
                foreach (string asset in new[] { Installer.PackageAsset, Installer.ToolchainAsset })
                    File.Copy(Path.Combine(StandIns.Value, asset), Path.Combine(release, asset));
                string install = StartTests.TempDir();
                Setup(install).Run();
                Assert.True(File.Exists(Path.Combine(install, "harmonyrecomp.exe")));
                Assert.Contains(progress, p => p.Status.StartsWith("Downloading harmonyrecomp-toolchain.zip"));
                // Each fresh download must leave an .ok marker holding the current tag.
                foreach (string asset in new[] { Installer.PackageAsset, Installer.ToolchainAsset })
                    Assert.Equal(Installer.ReleaseTag, File.ReadAllText(Path.Combine(install, ".setup", "downloads", asset + ".ok")));
            }
            finally
            {
                Environment.SetEnvironmentVariable("HARMONYRECOMP_RELEASE_SERVER", null);
                listener.Stop();
            }
        }

        /// <summary>
        /// A pid counts as alive while its stat file exists and its state is not Z; the state
        /// follows the ") " that closes the command name.
        /// </summary>
        static bool Alive(string pid)
        {
            try { return !File.ReadAllText($"/proc/{pid}/stat").Contains(") Z "); }
            catch (IOException) { return false; }
        }

        [Fact]
        public void CancelEndsTheBuilderAndItsProcesses()
        {
            // a slow builder that tells its own and its python.exe's process IDs
            Action<ZipArchive> slow = zip => Edit(zip, "build.py", _ =>
                "import os, sys, time\nopen(sys.argv[sys.argv.index('--install-to') + 1] + '/pids', 'w').write(f'{os.getppid()} {os.getpid()}')\ntime.sleep(60)\n");
            // Puts the stubs folder ahead of the inherited PATH, ':'-separated as on Linux, for
            // the processes started in this test.
            string path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Root, "stubs") + ":" + path);
            try
            {
                // the token's checkpoint, then Installer.Cancel() alone
                foreach (bool byToken in new[] { true, false })
                {
                    string install = Prepared(slow);
                    var cancel = new CancellationTokenSource();
                    Installer installer = Setup(install, cancel: cancel.Token);
                    Task run = Task.Run(() => installer.Run());
                    string pids = Path.Combine(install, "pids");
                    // Waits up to ten seconds for the pids file, the sign that build.py is
                    // running.
                    for (int i = 0; i < 100 && !File.Exists(pids); i++) Thread.Sleep(100);
                    if (byToken) cancel.Cancel();
                    else installer.Cancel();
                    // Run throws inside Task.Run, so Wait wraps the exception in an
                    // AggregateException.
                    Exception e = Assert.Throws<AggregateException>(() => run.Wait(10000)).InnerException;
                    // The token path ends in SetupCancelled from RunTool's poll. Installer.Cancel
                    // alone only kills the tree, so Run reports the failed build.
                    Assert.StartsWith(byToken ? "Setup was cancelled." : "Building the game failed", e.Message);
                    // a killed process takes a moment to go
                    for (int i = 0; i < 20 && File.ReadAllText(pids).Split(' ').Any(Alive); i++) Thread.Sleep(100);
                    // Both the parent process and the python child must be gone, which shows the
                    // whole tree was killed.
                    Assert.DoesNotContain(File.ReadAllText(pids).Split(' '), Alive);
                }
            }
            finally { Environment.SetEnvironmentVariable("PATH", path); }
        }
    }
}
