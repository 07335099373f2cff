/*
 * Checks that GameFiles refuses wrong inputs with readable messages and leaves nothing installed.
 * The ROM is checked by hash, both as a bare file and inside a zip, and an archive without a .gba
 * and an unreadable path each get their own message. A BIOS is checked by size first, then by
 * hash. Loose files that don't match are not adopted from the game folder. Each test starts and
 * ends with Folder.Clean.
 */
using System;
using System.IO;
using System.IO.Compression;
using Xunit;

namespace DukeAdvanceLauncher.Tests
{
    public class GameFilesTests : IDisposable
    {
        public GameFilesTests() { Folder.Clean(); }
        public void Dispose() { Folder.Clean(); }

        /// <summary>
        /// Writes under the system temp folder, outside the game folder, so Folder.Clean does not
        /// remove these files and a later run overwrites them.
        /// </summary>
        private static string Temp(string name, byte[] data)
        {
            string path = Path.Combine(Path.GetTempPath(), name);
            File.WriteAllBytes(path, data);
            return path;
        }

        [Fact]
        public void AWrongRomIsRefusedWithItsReason()
        {
            byte[] data = new byte[1024];
            string gba = Temp("wrong.gba", data);
            // The message names the hash of the bytes picked, so the test computes it with
            // GameFiles.Sha1 instead of spelling it out.
            Assert.Equal("That is not the cartridge this build needs: Duke Nukem Advance (Europe), 8 MiB, SHA-1 "
                + GameFiles.RomSha1 + ". The file you picked has SHA-1 " + GameFiles.Sha1(data) + ".", GameFiles.InstallRom(gba));

            string zipped = Path.Combine(Path.GetTempPath(), "wrong.zip");
            // ZipFile.Open in Create mode throws when the file already exists, so any earlier
            // archive is deleted first.
            File.Delete(zipped);
            using (ZipArchive zip = ZipFile.Open(zipped, ZipArchiveMode.Create))
                zip.CreateEntryFromFile(gba, "roms/wrong.gba");
            Assert.Contains(GameFiles.Sha1(data), GameFiles.InstallRom(zipped));

            File.Delete(zipped);
            using (ZipArchive zip = ZipFile.Open(zipped, ZipArchiveMode.Create))
                zip.CreateEntry("readme.txt");
            Assert.Equal("There is no .gba file in that archive.", GameFiles.InstallRom(zipped));

            // A path that does not exist yields the read-failure message rather than an exception.
            Assert.StartsWith("Could not read the file: ", GameFiles.InstallRom(Path.Combine(Path.GetTempPath(), "missing.gba")));
            Assert.False(File.Exists(GameFiles.RomPath));
        }

        [Fact]
        public void ABiosIsCheckedBySizeBeforeHash()
        {
            // 100 bytes fail the 16384-byte size check, so no hash is mentioned.
            Assert.Equal("A GBA BIOS dump is exactly 16384 bytes; that file has 100.",
                GameFiles.InstallBios(Temp("short.bin", new byte[100])));
            // A file of exactly BiosSize bytes passes the size check and fails on the hash.
            Assert.Equal("That BIOS dump is not the one the game expects (SHA-1 " + GameFiles.BiosSha1 + ").",
                GameFiles.InstallBios(Temp("wrong.bin", new byte[GameFiles.BiosSize])));
            Assert.False(File.Exists(GameFiles.BiosPath));
        }

        [Fact]
        public void WrongLooseFilesAreNotAdopted()
        {
            File.WriteAllBytes(Folder.PathOf("loose.gba"), new byte[1024]);
            File.WriteAllBytes(Folder.PathOf("loose.bin"), new byte[GameFiles.BiosSize]);
            try
            {
                GameFiles.AdoptLooseFiles();
                Assert.False(File.Exists(GameFiles.RomPath));
                Assert.False(File.Exists(GameFiles.BiosPath));
            }
            finally
            {
                File.Delete(Folder.PathOf("loose.gba"));
                File.Delete(Folder.PathOf("loose.bin"));
            }
        }
    }
}
