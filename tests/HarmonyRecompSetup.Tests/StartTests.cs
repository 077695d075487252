/*
 * Tests of the setup tool's checks, run on synthetic package files in a fresh temporary folder.
 * MakePackage builds a zero-filled file with chosen header fields, and each test feeds it to
 * Installer.CheckGameFile or to Program.Main. The tests then assert which message is returned for
 * each wrong file, or that no message is returned. They also check that a refused start leaves no
 * install folder behind.
 */
using System;
using System.IO;
using Xunit;

namespace HarmonyRecompSetup.Tests
{
    public class StartTests
    {
        // A package header: magic, content type at 0x344, title ID at 0x360.
        internal static string MakePackage(string path, string magic = "LIVE", uint contentType = Installer.ArcadeContentType, uint titleId = Installer.TitleId, int size = 4096)
        {
            var bytes = new byte[size];
            for (int i = 0; i < 4; i++)
            {
                bytes[i] = (byte)magic[i];
                // The fields are big-endian: shifting by 24, 16, 8 and then 0 writes 0x4D5307E6 as
                // 4D 53 07 E6.
                bytes[0x344 + i] = (byte)(contentType >> (24 - 8 * i));
                bytes[0x360 + i] = (byte)(titleId >> (24 - 8 * i));
            }
            File.WriteAllBytes(path, bytes);
            return path;
        }

        internal static string TempDir()
        {
            // The "N" format gives 32 hex digits without hyphens, so each call gets its own
            // folder.
            string dir = Path.Combine(Path.GetTempPath(), "hrsetup-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        [Fact]
        public void CheckGameFileTellsEachWrongFile()
        {
            string dir = TempDir();
            Assert.Null(Installer.CheckGameFile(MakePackage(Path.Combine(dir, "live"))));
            Assert.Null(Installer.CheckGameFile(MakePackage(Path.Combine(dir, "pirs"), "PIRS")));
            // Even at 1000 bytes both header fields fit, since 0x363 is 867, so the refusal rests
            // on size alone.
            Assert.Equal("The file is too small.", Installer.CheckGameFile(MakePackage(Path.Combine(dir, "small"), size: 1000)));
            Assert.StartsWith("This is not an Xbox 360 package", Installer.CheckGameFile(MakePackage(Path.Combine(dir, "con"), "CON ")));
            Assert.Equal("This package belongs to another game (title ID 4D5307E6).", Installer.CheckGameFile(MakePackage(Path.Combine(dir, "other"), titleId: 0x4D5307E6)));
            Assert.StartsWith("This is a package of the game, but not the game itself", Installer.CheckGameFile(MakePackage(Path.Combine(dir, "dlc"), contentType: 0x00000002)));
            // This path is never written, so the read fails.
            Assert.StartsWith("The file cannot be read: ", Installer.CheckGameFile(Path.Combine(dir, "missing")));
        }

        [Fact]
        public void DefaultJobsStaysWithinTheProcessors()
        {
            int jobs = Installer.DefaultJobs();
            Assert.InRange(jobs, 1, Environment.ProcessorCount);
        }

        [Fact]
        public void StartRefusesAFileThatIsNoGamePackage()
        {
            string dir = TempDir();
            string notGame = Path.Combine(dir, "notgame.bin");
            File.WriteAllBytes(notGame, new byte[4096]);
            string installTo = Path.Combine(dir, "install");
            Assert.NotEqual(0, Program.Main(new[] { "--game", notGame, "--install-to", installTo }));
            // A missing folder shows the check refused the file before any install work started.
            Assert.False(Directory.Exists(installTo));
        }
    }
}
