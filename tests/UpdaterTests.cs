/*
 * Runs Updater against a ReleaseServer on 127.0.0.1. Each test gets a fresh releases folder under
 * the temp path with a GUID in its name, a port of its own, and a duke_online.ini whose updates
 * key points at that server. The server serves the zip with the latest write time, so Publish sets
 * that time explicitly. The tests cover the check, a failed check, an install, replacing the
 * launcher and the version comparison.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using ReleaseServerStub;
using Xunit;

namespace DukeAdvanceLauncher.Tests
{
    // Against the release-server stand-in on this machine.
    public class UpdaterTests : IDisposable
    {
        private readonly string _releases = Path.Combine(Path.GetTempPath(), "duke-releases-" + Guid.NewGuid().ToString("N"));
        private readonly int _port;
        private readonly ReleaseServer _server;

        public UpdaterTests()
        {
            Folder.Clean();
            Directory.CreateDirectory(_releases);
            // Port 0 makes the system choose a free port; the listener is stopped at once so that
            // ReleaseServer can bind to it.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            _port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            _server = new ReleaseServer(_port, _releases);
            // Written after Folder.Clean, so the ini remains for the whole test.
            File.WriteAllText(Folder.PathOf("duke_online.ini"), "updates=http://127.0.0.1:" + _port + "/latest.json\n");
        }

        public void Dispose()
        {
            _server.Dispose();
            Directory.Delete(_releases, true);
            Folder.Clean();
        }

        // Publishes an archive holding the given files, each holding its own name.
        private void Publish(string tag, DateTime time, params string[] files)
        {
            string path = Path.Combine(_releases, tag + ".zip");
            // Each entry holds its own name as text, so file contents show which entry was
            // extracted.
            using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
                foreach (string name in files)
                    using (StreamWriter writer = new StreamWriter(zip.CreateEntry(name).Open()))
                        writer.Write(name);
            // Set after the archive is closed, since closing it writes the file again.
            File.SetLastWriteTimeUtc(path, time);
        }

        private sealed class Recorder : IProgress<double>
        {
            public readonly List<double> Values = new List<double>();
            public void Report(double value) { Values.Add(value); }
        }

        [Fact]
        public async Task CheckFindsTheNewestPublishedBuild()
        {
            // An empty folder gives 404, which LatestAsync turns into null.
            Assert.Null(await Updater.LatestAsync());

            Publish("v1.2", DateTime.UtcNow, "a.txt");
            // Written after v1.2 but dated a day earlier, so v1.2 stays the newest.
            Publish("v1.1", DateTime.UtcNow.AddDays(-1), "a.txt");
            Updater.Release latest = await Updater.LatestAsync();
            Assert.Equal("v1.2", latest.Tag);
            Assert.Equal("http://127.0.0.1:" + _port + "/v1.2.zip", latest.Zip);
        }

        [Fact]
        public async Task ACheckThatFailsThrows()
        {
            // With the server closed, the connection fails and the check throws instead of
            // returning null.
            _server.Dispose();
            await Assert.ThrowsAsync<HttpRequestException>(() => Updater.LatestAsync());
        }

        [Fact]
        public async Task UpdateInstallsTheArchiveAndRecordsTheTag()
        {
            Publish("v2.0", DateTime.UtcNow, "data/maps/e1l1.map", GameFiles.GameExe);
            Recorder progress = new Recorder();
            try
            {
                // Neither entry is the launcher, so no restart is asked for.
                Assert.False(await Updater.ApplyAsync(await Updater.LatestAsync(), progress));
                Assert.Equal("data/maps/e1l1.map", File.ReadAllText(Folder.PathOf("data/maps/e1l1.map")));
                Assert.Equal(GameFiles.GameExe, File.ReadAllText(Folder.PathOf(GameFiles.GameExe)));
                Assert.Equal("v2.0", Updater.LocalVersion);
                // The server sends a Content-Length, so the last report is exactly 1.
                Assert.Equal(1, progress.Values[progress.Values.Count - 1]);
            }
            finally { Directory.Delete(Folder.PathOf("data"), true); }
        }

        [Fact]
        public async Task AnArchiveHoldingTheLauncherMovesTheRunningOneAsideAndAsksForARestart()
        {
            string launcher = Folder.PathOf("DukeAdvanceLauncher.exe");
            // The launcher is overwritten by the update, so it is backed up and restored in the
            // finally.
            File.Copy(launcher, launcher + ".keep", true);
            // A stale .old must be deleted before the running launcher can be moved onto that
            // name.
            File.WriteAllText(launcher + ".old", "an earlier one");
            Publish("v3.0", DateTime.UtcNow, "DukeAdvanceLauncher.exe");
            try
            {
                Assert.True(await Updater.ApplyAsync(await Updater.LatestAsync(), new Recorder()));
                Assert.Equal("DukeAdvanceLauncher.exe", File.ReadAllText(launcher));
                // The .old now holds the bytes of the launcher that was in place before.
                Assert.Equal(File.ReadAllBytes(launcher + ".keep"), File.ReadAllBytes(launcher + ".old"));
            }
            finally
            {
                File.Copy(launcher + ".keep", launcher, true);
                File.Delete(launcher + ".keep");
                File.Delete(launcher + ".old");
            }
        }

        [Fact]
        public void IsNewerComparesVersionsWhereTheyParse()
        {
            // "v1.10" beats a recorded " v1.9\n" but not "1.11". Against "nightly" it counts as
            // newer, and a "nightly" release counts as not newer.
            Updater.Release release = new Updater.Release { Tag = "v1.10" };
            Assert.True(Updater.IsNewer(release));
            File.WriteAllText(Folder.PathOf("version.txt"), " v1.9\n");
            Assert.True(Updater.IsNewer(release));
            File.WriteAllText(Folder.PathOf("version.txt"), "1.11");
            Assert.False(Updater.IsNewer(release));
            File.WriteAllText(Folder.PathOf("version.txt"), "nightly");
            Assert.True(Updater.IsNewer(release));
            Assert.False(Updater.IsNewer(new Updater.Release { Tag = "nightly" }));
        }
    }
}
