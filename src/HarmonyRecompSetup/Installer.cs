/*
 * Runs a one-shot install. Run gets two release archives: one lying beside the setup, one from an
 * earlier download whose .ok marker matches, or one fetched over HTTP in up to three attempts. It
 * unpacks them behind size-and-timestamp markers, finds or downloads the C++ build components, and
 * runs the bundled build.py. The builder's ##stage, [n/total] and ##download lines become one 0..1
 * progress value. Every external tool goes through RunTool, which logs both output streams and
 * records the live process so Cancel on another thread can kill its tree. Report throws
 * SetupCancelled at checkpoints on Run's thread, while Notify, called from output threads,
 * swallows errors; the log writer is shared with those threads under its own lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.VisualBasic.Devices;

namespace HarmonyRecompSetup
{
    // =========================================================================
    // Installer backend: the builder program (scripts/build.py) does the real
    // work. This class fetches the release archives, prepares the tools, runs
    // the build with live percentages, installs shortcuts and keeps a log.
    // =========================================================================
    public sealed class SetupCancelled : Exception
    {
        /// <summary>
        /// Thrown at every token checkpoint and when the licence is declined; Program prints this
        /// fixed message whenever its token was set, whatever exception actually came out of Run.
        /// </summary>
        public SetupCancelled() : base("Setup was cancelled.") { }
    }

    // fraction: 0..1 of the whole setup, below 0 when only the status changes
    public delegate void ProgressHandler(double fraction, string status);

    // Shows the licence of Microsoft's C++ build components: does the user accept it?
    public delegate bool LicenseHandler(string licenseUrl);

    /// <summary>
    /// One instance holds per-run state (current stage, live process, open log) that Run shares
    /// with the tool output threads, so each Run needs the instance to itself.
    /// </summary>
    public sealed class Installer
    {
        // The intake: the game's install package and the build tools, both
        // from this very release. The user never has to open github.com.
        public const string PackageAsset = "harmonyrecomp-package.zip";
        /// <summary>
        /// Each name is the file name in the release URL, in the downloads folder and beside the
        /// setup; only the package is checked for a release.txt tag, and a toolchain beside the
        /// setup is accepted as it is.
        /// </summary>
        public const string ToolchainAsset = "harmonyrecomp-toolchain.zip";
        public const uint TitleId = 0x58410A7A;           // full game
        public const uint ArcadeContentType = 0x000D0000; // the full game (not a DLC)

        // Progress weights: download 0-20%, unpack 20-25, MSVC tools 25-35,
        // extract 35-40, codegen 40-50, native compile 50-95 (the log's
        // [n/total] lines), install from 95, shortcuts 98-100.
        private const double WDownload = 0.20, WUnpack = 0.05, WMsvc = 0.10, WExtract = 0.05;
        /// <summary>
        /// Run and BuildLine add these in order, so each stage starts at the sum of those before
        /// it: the build starts at 0.20+0.05+0.10 = 0.35 and compiling at 0.35+0.05+0.10 = 0.50.
        /// Changing one weight shifts every later stage, and the test that fractions never decrease
        /// relies on them staying below the fixed 0.98 of the shortcuts.
        /// </summary>
        private const double WCodegen = 0.10, WCompile = 0.45, WInstall = 0.05;

        readonly SetupOptions options;
        readonly ProgressHandler progress;
        readonly Action<string> log;
        readonly LicenseHandler askLicense;
        readonly System.Threading.CancellationToken cancel;
        /// <summary>
        /// Opened by Run and set back to null at its end; Log reads it from output threads, so
        /// writes and the final Dispose both lock on the writer object itself.
        /// </summary>
        StreamWriter logFile;
        readonly object runningLock = new object();
        /// <summary>
        /// The tool process RunTool is waiting on, or null; guarded by runningLock because Cancel
        /// reads it from another thread.
        /// </summary>
        Process running;
        string currentStage = "";
        /// <summary>
        /// Written by BuildLine on an output thread as ##stage lines arrive; stageStart is the
        /// overall fraction where the current stage begins, the base for compile-line percentages.
        /// </summary>
        double stageStart;
        /// <summary>
        /// Filled from ##warning lines under a lock on the list itself; callers read it after Run
        /// returns.
        /// </summary>
        public readonly List<string> Warnings = new List<string>();

        public Installer(SetupOptions options, ProgressHandler progress, Action<string> log,
                         LicenseHandler askLicense, System.Threading.CancellationToken cancel)
        {
            this.options = options;
            this.progress = progress;
            this.log = log;
            this.askLicense = askLicense;
            this.cancel = cancel;
        }

        // ------------------------------------------------------------------
        public static string ReleaseTag { get { return Metadata("ReleaseTag") ?? "dev"; } }
        public static string RepoSlug { get { return Metadata("RepoSlug") ?? "example-user/HarmonyRecomp"; } }

        /// <summary>
        /// The first AssemblyMetadata attribute with this key wins; null when there is none.
        /// </summary>
        static string Metadata(string key)
        {
            foreach (AssemblyMetadataAttribute attr in Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyMetadataAttribute), false))
                if (attr.Key == key) return attr.Value;
            return null;
        }

        /// <summary>
        /// Everything under .setup is scratch for the build; at the end Run deletes all of it
        /// except downloads and msvc, unless KeepBuildFiles is set.
        /// </summary>
        string SetupDir { get { return Path.Combine(options.InstallDir, ".setup"); } }
        string ExePath { get { return Path.Combine(options.InstallDir, "harmonyrecomp.exe"); } }

        /// <summary>Is this the right file? We look at the package header.</summary>
        public static string CheckGameFile(string path)
        {
            try
            {
                // Exactly 1024 bytes are read, and a shorter file is rejected first, so the header
                // fields read below (the last byte used is at 0x363) always lie inside the buffer.
                var head = new byte[1024];
                using (var stream = File.OpenRead(path))
                    if (stream.Read(head, 0, head.Length) != head.Length) return "The file is too small.";
                // LIVE or PIRS
                string magic = Encoding.ASCII.GetString(head, 0, 4);
                if (magic != "LIVE" && magic != "PIRS")
                    return "This is not an Xbox 360 package (it should start with LIVE).";
                // Both header fields are stored big-endian, hence ReadBe32 rather than
                // BitConverter.
                uint contentType = ReadBe32(head, 0x344);
                uint titleId = ReadBe32(head, 0x360);
                // The title is checked before the content type, so a package of another game gets
                // this message even when its type differs as well.
                if (titleId != TitleId)
                    return $"This package belongs to another game (title ID {titleId:X8}).";
                if (contentType != ArcadeContentType)
                    return "This is a package of the game, but not the game itself (maybe a DLC). Use the file from the folder 58410A7A\\000D0000.";
                // null means the file is fit; every problem, including a read error caught below,
                // comes back as text and never as an exception.
                return null;
            }
            catch (Exception e) { return "The file cannot be read: " + e.Message; }
        }

        /// <summary>
        /// Assembles four bytes high byte first: 12 34 56 78 at o gives 0x12345678. The final cast
        /// to uint keeps values whose top bit is set positive. There is no bounds check; the caller
        /// keeps o+3 inside b.
        /// </summary>
        static uint ReadBe32(byte[] b, int o) { return (uint)((b[o] << 24) | (b[o + 1] << 16) | (b[o + 2] << 8) | b[o + 3]); }

        /// <summary>How many compile processes may run in parallel
        /// without exhausting the machine's memory.</summary>
        public static int DefaultJobs()
        {
            int cpu = Math.Max(1, Environment.ProcessorCount);
            // Dividing by 1073741824 (2^30) gives the memory in GiB.
            double gb = new ComputerInfo().TotalPhysicalMemory / 1073741824.0;
            int byMem = Math.Max(1, (int)(gb / 2.0));   // about 2 GB per compile job
            // The smaller of the two limits wins, and never below 1: 12 cores with 16 GiB give
            // min(12, 8) = 8 jobs, and 8 cores with 3 GiB give min(8, 1) = 1.
            return Math.Max(1, Math.Min(cpu, byMem));
        }

        /// <summary>
        /// The steps run strictly in order, and any failure throws out of Run once the log is
        /// closed. Nothing is rolled back, so a rerun picks up the downloads, the unpacked folders
        /// and the msvc copy through their markers.
        /// </summary>
        public void Run()
        {
            Directory.CreateDirectory(options.InstallDir);
            // Overwrites any earlier setup.log and writes UTF-8 without a byte-order mark.
            logFile = new StreamWriter(Path.Combine(options.InstallDir, "setup.log"), false, new UTF8Encoding(false));
            try
            {
                // Every line reaches the disk at once, so a killed or crashed setup leaves the log
                // complete up to its last line.
                logFile.AutoFlush = true;
                Log($"HarmonyRecomp Setup {ReleaseTag} ({RepoSlug})");
                Log($"Install folder: {options.InstallDir}");
                Log($"Game file: {options.GameFile}");
                if (!string.IsNullOrEmpty(options.DlcDir)) Log($"DLC folder: {options.DlcDir}");

                Directory.CreateDirectory(SetupDir);
                string downloads = Path.Combine(SetupDir, "downloads");
                Directory.CreateDirectory(downloads);

                // (1) the release archives
                string package = Obtain(PackageAsset, downloads, 0, 0.08);
                // The package takes 0 to 0.08 of the bar and the toolchain 0.08 to 0.20, together
                // WDownload.
                string toolchain = Obtain(ToolchainAsset, downloads, 0.08, 0.12);

                // (2) unpack the build tools
                double frac = WDownload;
                string packageDir = Path.Combine(SetupDir, "package");
                string toolchainDir = Path.Combine(SetupDir, "toolchain");
                // Report is also a cancellation checkpoint, so a cancel during the downloads stops
                // here at the latest.
                Report(frac, "Unpacking the build tools");
                Unzip(package, packageDir);
                // A fixed step inside WUnpack's 0.05, so the bar moves between the two unpacks.
                Report(frac + 0.015, "Unpacking the build tools");
                Unzip(toolchain, toolchainDir);
                frac += WUnpack;

                string python = Path.Combine(packageDir, "python", "python.exe");
                string src = Path.Combine(packageDir, "src");
                string sdkDir = Path.Combine(packageDir, "sdk");
                // Checks what the later steps rely on: the bundled interpreter, build.py and the
                // sdk folder. The message names the first one missing.
                foreach (string needed in new[] { python, Path.Combine(src, "scripts", "build.py"), sdkDir })
                    if (!File.Exists(needed) && !Directory.Exists(needed))
                        throw new Exception($"The release package is incomplete ({needed} missing).");

                var env = new Dictionary<string, string>();
                // The bundled tool folders go ahead of the inherited PATH, so these copies are
                // found before any installed ones.
                var pathParts = new List<string> {
                    Path.Combine(toolchainDir, "llvm", "bin"),
                    Path.Combine(toolchainDir, "cmake", "bin"),
                    Path.Combine(toolchainDir, "ninja"),
                    Path.Combine(packageDir, "python"),
                };
                pathParts.Add(Environment.GetEnvironmentVariable("PATH") ?? "");
                // Joined with ';', the Windows PATH separator.
                env["PATH"] = string.Join(";", pathParts);
                // So the log goes out byte for byte, with no UTF-8 characters
                // silently replaced on a non-UTF-8 Windows console.
                env["PYTHONUNBUFFERED"] = "1";
                env["PYTHONUTF8"] = "1";

                // (3) Microsoft C++ components: an installed Visual Studio is
                // used, otherwise a portable copy is downloaded, with the full
                // progress bar.
                Report(frac, "Checking for the Microsoft C++ build components");
                // Exit code 0 of --detect counts as found. The variable is checked second, so
                // detection still runs and is logged even when the portable copy is forced.
                bool hasMsvc = RunTool(python, new[] { Path.Combine(src, "scripts", "portable_msvc.py"), "--detect" }, src, env, null) == 0
                               // HARMONYRECOMP_PORTABLE_MSVC=1 means: build with the bundled portable copies even if Visual Studio is installed
                               && Environment.GetEnvironmentVariable("HARMONYRECOMP_PORTABLE_MSVC") != "1";
                // The portable copy lives in .setup/msvc, which cleanup keeps. Its env.json serves
                // as the marker: when it exists, the licence is not asked and nothing is
                // downloaded again, which the test's second run relies on.
                if (!hasMsvc)
                {
                    string msvcDir = Path.Combine(SetupDir, "msvc");
                    string envJson = Path.Combine(msvcDir, "env.json");
                    if (!File.Exists(envJson))
                    {
                        // the license, shown in the wizard before the download
                        string url = CaptureTool(python, new[] { Path.Combine(src, "scripts", "portable_msvc.py"), "--license" }, src, env).Trim();
                        // Declining throws before anything is downloaded, so env.json stays absent
                        // and the next run asks again.
                        if (!askLicense(url)) throw new SetupCancelled();
                        // Copied into a local because the lambda runs later on an output thread,
                        // while frac goes on changing in Run.
                        double mStart = frac;
                        int rc = RunTool(python, new[] { Path.Combine(src, "scripts", "portable_msvc.py"), "--accept-license", msvcDir }, src, env,
                                         line => DownloadLine(line, mStart, WMsvc, "Downloading Microsoft C++ build components"));
                        if (rc != 0) throw new Exception("Downloading the Microsoft C++ build components failed (see the log).");
                    }
                    // ReadEnvJson has already thrown if INCLUDE or LIB is missing, so both lookups
                    // below succeed.
                    var msvcEnv = ReadEnvJson(envJson);
                    env["INCLUDE"] = msvcEnv["INCLUDE"];
                    env["LIB"] = msvcEnv["LIB"];
                }
                // Added whether or not anything was downloaded, so the build always starts at
                // 0.35.
                frac += WMsvc;

                // (4) the build itself
                var args = new List<string> {
                    Path.Combine(src, "scripts", "build.py"),
                    "--game", options.GameFile, "--sdk-dir", sdkDir, "--install-to", options.InstallDir,
                    "--jobs", DefaultJobs().ToString(),
                };
                if (!string.IsNullOrEmpty(options.DlcDir)) { args.Add("--dlc-dir"); args.Add(options.DlcDir); }
                // Passed only when the portable copy is used; the installed-components test checks
                // that the logged command line never has it.
                if (!hasMsvc) args.Add("--app-local-runtime");

                // Pinned for the same reason as mStart; BuildLine derives every stage start from
                // it.
                double bStart = frac;
                int code = RunTool(python, args.ToArray(), src, env, line => BuildLine(line, bStart));
                // Installer.Cancel without the token kills the builder's tree, and that also ends
                // here, as a failure with the killed process's exit code.
                if (code != 0) throw new Exception($"Building the game failed (exit code {code}). The log has the details.");

                // (5) belt and braces: is the executable really there?
                if (!File.Exists(ExePath)) throw new Exception("The build finished, but harmonyrecomp.exe is missing.");

                // (6) shortcuts
                Report(0.98, "Creating shortcuts");
                // A shortcut that cannot be made is only logged; it never fails the setup.
                if (options.DesktopShortcut) CreateShortcut(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
                if (options.StartMenuShortcut) CreateShortcut(Environment.GetFolderPath(Environment.SpecialFolder.Programs));

                // (7) housekeeping: the recovery progress can go
                if (!options.KeepBuildFiles)
                {
                    Report(0.99, "Removing the build files");
                    // keep the downloads and the C++ components: they are reusable
                    foreach (string d in Directory.GetDirectories(SetupDir))
                    {
                        // Only the top level of .setup is filtered: package, toolchain and any
                        // other folder go, while downloads and msvc stay with everything inside
                        // them.
                        string name = Path.GetFileName(d);
                        if (name == "downloads" || name == "msvc") continue;
                        TryDelete(d);
                    }
                    // Loose files directly in .setup only; the .ok markers sit one level down in
                    // downloads and stay.
                    foreach (string f in Directory.GetFiles(SetupDir)) TryDeleteFile(f);
                }

                Report(1.0, "Done");
                Log("Setup finished: " + ExePath);
            }
            // closed and let go under its lock: a stopped tool may still be writing
            finally { if (logFile != null) lock (logFile) { logFile.Dispose(); logFile = null; } }
        }

        // ------------------------------------------------------------------
        // What the builder program tells us: stage changes and compile lines.
        void BuildLine(string line, double start)
        {
            // Runs on an output-reading thread for every line of the builder. Lines starting with
            // ## are consumed here; other lines can only move the progress.
            if (line.StartsWith("##warning "))
            {
                // Substring(10) drops the "##warning " prefix. The list is locked because the
                // stdout and stderr handlers can run at the same time.
                lock (Warnings) Warnings.Add(line.Substring(10).Trim());
                return;
            }
            if (line.StartsWith("##stage "))
            {
                // An unknown stage name still becomes currentStage, so neither branch below fires
                // for the lines after it and stageStart keeps its last value.
                currentStage = line.Substring(8).Trim();
                switch (currentStage)
                {
                    // With start 0.35 the stages begin at 0.35, 0.40, 0.50 and 0.95.
                    case "extract": stageStart = start; Notify(stageStart, "Extracting the game files"); break;
                    case "codegen": stageStart = start + WExtract; Notify(stageStart, "Translating the game code (codegen)"); break;
                    case "compile": stageStart = start + WExtract + WCodegen; Notify(stageStart, "Compiling the game"); break;
                    case "install": stageStart = start + WExtract + WCodegen + WCompile; Notify(stageStart, "Installing"); break;
                }
                return;
            }
            if (currentStage == "compile")
            {
                // Only a [done/total] prefix at the very start of the line counts.
                var m = Regex.Match(line, @"^\[(\d+)/(\d+)\]");
                if (m.Success)
                {
                    double done = double.Parse(m.Groups[1].Value), total = double.Parse(m.Groups[2].Value);
                    // With stageStart 0.50, the line [8/16] gives 0.50 + 0.45*8/16 = 0.725 and
                    // [16/16] gives 0.95. A total of 0 is skipped rather than divided by.
                    if (total > 0) Notify(stageStart + WCompile * done / total, $"Compiling the game ({m.Groups[1].Value} of {m.Groups[2].Value} files)");
                }
            }
            else if (currentStage == "codegen")
            {
                // "  [codegen] phase gen-pass-08: idle" -> just tell the phase
                var m = Regex.Match(line, @"phase\s+(\S+): (\w+)");
                // Codegen lines carry no count, so only the status text changes.
                if (m.Success) Notify(-1, "Translating the game code: " + m.Groups[1].Value + " (" + m.Groups[2].Value + ")");
            }
        }

        /// <summary>
        /// Reads the portable-download script's output: a line "##download NAME DONE TOTAL" moves
        /// the bar, and any other line is handed to Log.
        /// </summary>
        void DownloadLine(string line, double start, double weight, string status)
        {
            var m = Regex.Match(line, @"^##download (\S+) (\d+) (\d+)$");
            if (!m.Success) { Log(line); return; }
            double done = double.Parse(m.Groups[2].Value), total = double.Parse(m.Groups[3].Value);
            // Only 90% of the weight is used: with start 0.25, weight 0.10 and 50 of 100 done, the
            // bar shows 0.25 + 0.10*0.9*0.5 = 0.295. The rest is reached when Run adds WMsvc after
            // the script exits.
            Notify(start + weight * 0.9 * (total > 0 ? done / total : 0),
                   status + " (" + m.Groups[1].Value + ")");
        }

        // ------------------------------------------------------------------
        // The release an archive belongs to (its release.txt entry).
        static string ZipReleaseTag(string zip)
        {
            // Any failure to open or read the archive gives null, which Obtain logs as "unknown".
            // Such a file is then ignored unless this is a dev setup.
            try
            {
                using (var z = ZipFile.OpenRead(zip))
                {
                    ZipArchiveEntry e = z.GetEntry("release.txt");
                    if (e == null) return null;
                    using (var s = new StreamReader(e.Open())) return s.ReadToEnd().Trim();
                }
            }
            catch (Exception) { return null; }
        }

        /// <summary>The release archive: a "harmonyrecomp-*.zip" next to the
        /// setup, or downloaded earlier into downloads with its .ok marker.
        /// Otherwise downloaded from this same release (with retries).</summary>
        string Obtain(string asset, string downloads, double start, double weight)
        {
            // BaseDirectory is the folder of the running setup executable, so an archive placed
            // there wins over any download.
            string beside = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, asset);
            if (File.Exists(beside))
            {
                string tag = asset == PackageAsset ? ZipReleaseTag(beside) : ReleaseTag;
                // A dev setup takes whatever lies beside it; a release setup takes only a package
                // whose release.txt equals its own tag.
                if (tag == ReleaseTag || ReleaseTag == "dev")
                {
                    Log("Using " + beside);
                    return beside;
                }
                Log($"Ignoring {beside} (it belongs to release {tag ?? "unknown"}, this setup is {ReleaseTag})");
            }
            string target = Path.Combine(downloads, asset);
            // HARMONYRECOMP_RELEASE_SERVER=http://127.0.0.1:8000 means: download from that server in place of github.com
            string url = $"{Environment.GetEnvironmentVariable("HARMONYRECOMP_RELEASE_SERVER") ?? "https://github.com"}/{RepoSlug}/releases/download/{ReleaseTag}/{asset}";
            // An earlier download is reused only when its .ok marker holds this exact tag; a
            // marker from another release makes the file download again over the old one.
            if (File.Exists(target) && File.Exists(target + ".ok") && File.ReadAllText(target + ".ok").Trim() == ReleaseTag)
            {
                Log("Already downloaded: " + asset);
                return target;
            }
            Log("Downloading " + url);
            // At most three attempts, three seconds apart; the third failure is wrapped with the
            // asset name. Cancellation passes straight through without a retry.
            for (int attempt = 1; ; attempt++)
            {
                // The .ok marker is written only after Download has renamed the complete file, so
                // a crash in between leaves a file without a marker, which is downloaded again.
                try { Download(url, target, start, weight, asset); File.WriteAllText(target + ".ok", ReleaseTag); return target; }
                catch (SetupCancelled) { throw; }
                catch (Exception e)
                {
                    if (attempt >= 3) throw new Exception("Download of " + asset + " failed: " + e.Message);
                    Log("Download failed (" + e.Message + "), retrying");
                    System.Threading.Thread.Sleep(3000);
                }
            }
        }

        /// <summary>
        /// Streams the body into target.part, reporting start + weight * fraction as it goes, and
        /// moves the part file onto target only after the last byte.
        /// </summary>
        void Download(string url, string target, double start, double weight, string label)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.UserAgent = "HarmonyRecomp-Setup";
            req.AllowAutoRedirect = true;
            // Both values are in milliseconds: Timeout covers getting the response,
            // ReadWriteTimeout each read from the body.
            req.Timeout = 60000;
            req.ReadWriteTimeout = 120000;
            using (var resp = (HttpWebResponse)req.GetResponse())
            using (var input = resp.GetResponseStream())
            {
                // stream first, rename after: an interrupted download must not
                // be mistaken for a complete file
                using (var output = File.Create(target + ".part"))
                {
                    // ContentLength is -1 when the server sends no length; the fraction then stays
                    // 0 and the size shows as "?".
                    long total = resp.ContentLength, done = 0;
                    // A 1 MiB buffer; the token is checked once per read.
                    var buffer = new byte[1 << 20];
                    int n;
                    var throttle = Stopwatch.StartNew();
                    while ((n = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        if (cancel.IsCancellationRequested) throw new SetupCancelled();
                        output.Write(buffer, 0, n);
                        done += n;
                        // Reports at most about five times a second, and a body read in under 200
                        // ms gives no report at all.
                        if (throttle.ElapsedMilliseconds > 200)
                        {
                            throttle.Restart();
                            double f = total > 0 ? (double)done / total : 0;
                            // Shifting by 20 gives whole MiB, rounded down; Report here is also a
                            // cancellation checkpoint.
                            Report(start + weight * f, $"Downloading {label} ({done >> 20} of {(total > 0 ? (total >> 20).ToString() : "?")} MB)");
                        }
                    }
                }
            }
            // File.Move does not overwrite, so an older copy of target is removed first.
            if (File.Exists(target)) File.Delete(target);
            File.Move(target + ".part", target);
        }

        void Unzip(string zip, string dir)
        {
            if (cancel.IsCancellationRequested) throw new SetupCancelled();
            // A marker holds the size+timestamp of the archive that produced
            // the directory: an update in place must not reuse the old unpack.
            string marker = Path.Combine(dir, ".unpacked");
            // File length and write time in ticks, for example "2048:500": a changed or replaced
            // archive gives a different mark and forces a fresh unpack.
            string mark = new FileInfo(zip).Length + ":" + File.GetLastWriteTimeUtc(zip).Ticks;
            if (File.Exists(marker) && File.ReadAllText(marker) == mark) return;
            // The old folder goes first because ExtractToDirectory throws when a file already
            // exists.
            TryDelete(dir);
            Log("Unpacking " + Path.GetFileName(zip));
            ZipFile.ExtractToDirectory(zip, dir);
            // Written last, so an unpack interrupted before this point leaves no marker and is
            // redone from scratch.
            File.WriteAllText(marker, mark);
        }

        static Dictionary<string, string> ReadEnvJson(string path)
        {
            var result = new Dictionary<string, string>();
            // Not a full JSON parser: it picks every "key": "string" pair anywhere in the file,
            // with keys of word characters only. Non-string values are skipped, and a later
            // duplicate key wins. Regex.Unescape turns escapes such as \\ and \" back into single
            // characters.
            foreach (Match m in Regex.Matches(File.ReadAllText(path), "\"(\\w+)\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\""))
                result[m.Groups[1].Value] = Regex.Unescape(m.Groups[2].Value);
            if (!result.ContainsKey("INCLUDE") || !result.ContainsKey("LIB"))
                throw new Exception("Microsoft C++ components are incomplete; delete " + Path.GetDirectoryName(path) + " and run setup again.");
            return result;
        }

        // ------------------------------------------------------------------
        // Running a tool, streaming both output streams into the log (and
        // onto the progress display when onLine is given).
        int RunTool(string exe, string[] args, string cwd, Dictionary<string, string> env, Action<string> onLine)
        {
            // Standard input is redirected and closed at once, so no tool can
            // wait for a keypress.
            var psi = new ProcessStartInfo(exe, JoinArgs(args))
            { WorkingDirectory = cwd, UseShellExecute = false, CreateNoWindow = true,
              RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true,
              StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 };
            // Each entry overrides the inherited value of the same name; the rest of this
            // process's environment is passed on unchanged.
            foreach (var kv in env) psi.EnvironmentVariables[kv.Key] = kv.Value;
            Log("> " + Path.GetFileName(exe) + " " + psi.Arguments);
            using (var p = new Process { StartInfo = psi })
            {
                // One handler serves both streams, so stdout and stderr lines reach the log and
                // onLine in arrival order. A null Data marks the end of a stream and is dropped.
                DataReceivedEventHandler handler = (s, e) => { if (e.Data != null) { Log(e.Data); if (onLine != null) onLine(e.Data); } };
                p.OutputDataReceived += handler;
                p.ErrorDataReceived += handler;
                p.Start();
                p.StandardInput.Close();
                // Published only after Start, so Cancel never meets a process that has not
                // started.
                lock (runningLock) running = p;
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                // Polls every 250 ms so a set token is noticed while a tool runs; the whole tree
                // is killed before throwing.
                while (!p.WaitForExit(250))
                    if (cancel.IsCancellationRequested) { KillTree(p); throw new SetupCancelled(); }
                p.WaitForExit(); // ensure the output handlers have drained
                lock (runningLock) running = null;
                return p.ExitCode;
            }
        }

        /// <summary>
        /// Collects the lines of both streams (they are still logged); Run trims the result to get
        /// the licence URL.
        /// </summary>
        string CaptureTool(string exe, string[] args, string cwd, Dictionary<string, string> env)
        {
            var output = new StringBuilder();
            if (RunTool(exe, args, cwd, env, line => output.AppendLine(line)) != 0) throw new Exception("Could not reach Microsoft's download server (see the log).");
            return output.ToString();
        }

        /// <summary>
        /// taskkill with /T /F forcibly ends the process and all its children. It waits up to ten
        /// seconds, and any failure is ignored.
        /// </summary>
        static void KillTree(Process p)
        {
            try { using (var killer = Process.Start(new ProcessStartInfo("taskkill", $"/T /F /PID {p.Id}") { CreateNoWindow = true, UseShellExecute = false })) killer.WaitForExit(10000); }
            catch { }
        }

        /// <summary>
        /// Each argument is quoted on its own and the results are joined with single spaces.
        /// </summary>
        static string JoinArgs(IEnumerable<string> args) { return string.Join(" ", args.Select(Quote).ToArray()); }

        /// <summary>Standard Windows command-line escaping (CommandLineToArgvW rules).</summary>
        static string Quote(string arg)
        {
            // Arguments without spaces, tabs or quotes pass unchanged; an empty argument still
            // becomes "".
            if (arg.Length > 0 && arg.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) return arg;
            var b = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in arg)
            {
                if (c == '\\') { backslashes++; continue; }
                // Backslashes right before a quote are doubled, plus one more to escape the quote
                // itself: a\"b becomes "a\\\"b". Elsewhere they stay as they are.
                if (c == '"') b.Append('\\', backslashes * 2 + 1);
                else b.Append('\\', backslashes);
                backslashes = 0;
                b.Append(c);
            }
            // Trailing backslashes are doubled so they do not escape the closing quote: C:\my dir\
            // becomes "C:\my dir\\".
            b.Append('\\', backslashes * 2);
            b.Append('"');
            return b.ToString();
        }

        void CreateShortcut(string folder)
        {
            try
            {
                // Late-bound COM through dynamic. A missing ProgID or any COM error lands in the
                // catch below and is only logged.
                dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
                dynamic link = shell.CreateShortcut(Path.Combine(folder, "Castlevania Harmony of Despair (HarmonyRecomp).lnk"));
                link.TargetPath = ExePath;
                link.WorkingDirectory = options.InstallDir;
                link.Description = "Castlevania: Harmony of Despair (HarmonyRecomp)";
                // ",0" picks the first icon inside the exe.
                link.IconLocation = ExePath + ",0";
                link.Save();
            }
            catch (Exception e) { Log("Could not create a shortcut in " + folder + ": " + e.Message); }
        }

        static void TryDeleteFile(string file) { try { File.Delete(file); } catch { } }

        /// <summary>
        /// Up to three tries, a second apart, for errors such as files still in use. After that the
        /// folder may remain, and nothing is thrown.
        /// </summary>
        static void TryDelete(string dir)
        {
            for (int i = 0; i < 3 && Directory.Exists(dir); i++)
                try { Directory.Delete(dir, true); } catch { System.Threading.Thread.Sleep(1000); }
        }

        // ------------------------------------------------------------------
        // Progress/cancel plumbing

        void Report(double fraction, string status)
        {
            if (cancel.IsCancellationRequested) throw new SetupCancelled();   // only checkpoints, ...
            progress(fraction, status);                                        // ... never cleanup paths
        }

        /// <summary>
        /// Never checks the token; on output threads cancellation is left to RunTool's wait loop on
        /// Run's thread.
        /// </summary>
        void Notify(double fraction, string status)
        {
            // UI updates from tool output threads must not abort them
            try { progress(fraction, status); } catch { }
        }

        /// <summary>
        /// Reads the field once, then checks again under the writer's lock. A line arriving while
        /// Run disposes the log is therefore left out of the file instead of reaching a closed
        /// writer. The log callback always gets the line.
        /// </summary>
        void Log(string line)
        {
            StreamWriter file = logFile;
            if (file != null) lock (file) if (file == logFile) file.WriteLine(line);
            log(line);
        }

        /// <summary>
        /// Meant for another thread. It kills only the current tool's tree and does not set the
        /// token, so Run then fails with that tool's exit code instead of SetupCancelled.
        /// </summary>
        public void Cancel()
        {
            lock (runningLock) if (running != null && !running.HasExited) KillTree(running);
        }
    }
}
