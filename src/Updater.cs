/*
 * Finds the newest published build in a JSON feed, decides whether it is newer than the installed
 * one, and installs its archive over the game folder. LatestAsync fetches and parses the feed,
 * IsNewer compares its tag with LocalVersion, and ApplyAsync downloads and extracts the archive.
 * The version.txt in GameFiles.Dir is the state these share: LocalVersion reads it and ApplyAsync
 * writes it. ApplyAsync writes it as its last step, so an install that throws partway leaves the
 * old tag in place.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;

namespace DukeAdvanceLauncher
{
    // Published builds, from the release feed on the room server's host.
    static class Updater
    {
        // The key "updates" in duke_online.ini points the launcher at another feed.
        public const string FeedAddress = "http://server.briroria.com/updates/latest.json";

        /// <summary>
        /// Only members marked DataMember are read, under the JSON names "tag" and "zip"; other
        /// keys in the feed are ignored.
        /// </summary>
        [DataContract]
        public sealed class Release
        {
            /// <summary>
            /// The release's version tag, which may start with 'v'. IsNewer compares it and
            /// ApplyAsync writes it to version.txt.
            /// </summary>
            [DataMember(Name = "tag")] public string Tag;
            // Absolute address of the release archive.
            [DataMember(Name = "zip")] public string Zip;
        }

        /// <summary>
        /// Recomputed on every access, so it always follows GameFiles.Dir.
        /// </summary>
        private static string VersionPath { get { return Path.Combine(GameFiles.Dir, "version.txt"); } }

        // Null for an own build, which has no version.txt.
        public static string LocalVersion
        {
            get
            {
                // Trim drops surrounding whitespace and newlines, so " v1.9\n" reads as "v1.9"; an
                // empty or blank file counts the same as a missing one.
                string v = File.Exists(VersionPath) ? File.ReadAllText(VersionPath).Trim() : "";
                return v.Length > 0 ? v : null;
            }
        }

        // Null when nothing is published; any other failure throws.
        public static async Task<Release> LatestAsync()
        {
            // The tests set this key to a server on 127.0.0.1.
            string feed = new IniFile("duke_online.ini").Get("updates", FeedAddress);
            using (HttpClient http = new HttpClient())
            using (HttpResponseMessage response = await http.GetAsync(feed))
            {
                // Checked before EnsureSuccessStatusCode, which would otherwise throw for a 404. A
                // refused connection or any other error status throws HttpRequestException.
                if (response.StatusCode == HttpStatusCode.NotFound) return null;
                response.EnsureSuccessStatusCode();
                using (Stream body = await response.Content.ReadAsStreamAsync())
                    return (Release)new DataContractJsonSerializer(typeof(Release)).ReadObject(body);
            }
        }

        /// <summary>
        /// Tags are compared as versions when both parse and as plain strings otherwise. For
        /// example, "v1.10" against "v1.9" gives 1.10 &gt; 1.9, which is true, where an ordinal
        /// string order would rank "1.10" first. Against "nightly" any different tag counts as
        /// newer. Version.TryParse needs at least two parts, so a tag like "v2" always takes the
        /// string path.
        /// </summary>
        public static bool IsNewer(Release release)
        {
            string local = LocalVersion;
            // Without a recorded version, every release is offered.
            if (local == null) return true;
            Version latest, installed;
            if (Version.TryParse(release.Tag.TrimStart('v'), out latest) && Version.TryParse(local.TrimStart('v'), out installed))
                return latest > installed;
            return release.Tag != local;
        }

        /// <summary>Installs the release into the launcher's folder. True when the launcher itself
        /// was replaced, so the caller must start the new one.</summary>
        public static async Task<bool> ApplyAsync(Release release, IProgress<double> progress)
        {
            // GetTempFileName already creates the empty file; the finally deletes it whether the
            // download, the extraction or the write fails.
            string archive = Path.GetTempFileName();
            try
            {
                using (HttpClient http = new HttpClient())
                using (HttpResponseMessage response = await http.GetAsync(release.Zip, HttpCompletionOption.ResponseHeadersRead))
                {
                    response.EnsureSuccessStatusCode();
                    // When the server sends no Content-Length, total stays 0 and no progress is
                    // reported at all.
                    long total = response.Content.Headers.ContentLength ?? 0;
                    using (Stream input = await response.Content.ReadAsStreamAsync())
                    using (FileStream output = File.Create(archive))
                    {
                        byte[] buffer = new byte[81920];
                        long done = 0;
                        int n;
                        while ((n = await input.ReadAsync(buffer, 0, buffer.Length)) > 0)
                        {
                            output.Write(buffer, 0, n);
                            done += n;
                            // done reaches total after the last read, so the final report is
                            // exactly 1; a 200000-byte archive read in full 81920-byte chunks
                            // reports 0.4096, 0.8192 and 1.
                            if (total > 0) progress.Report((double)done / total);
                        }
                    }
                }

                bool restart;
                using (ZipArchive zip = ZipFile.OpenRead(archive))
                {
                    // Matches only an entry at the archive's root, ignoring case; a "bin/" copy of
                    // the launcher does not ask for a restart.
                    restart = zip.Entries.Any(e => e.FullName.Equals(GameFiles.LauncherExe, StringComparison.OrdinalIgnoreCase));
                    if (restart)
                    {
                        // A running exe can be renamed but not overwritten.
                        string running = Path.Combine(GameFiles.Dir, GameFiles.LauncherExe);
                        // File.Move throws when the destination exists, so a leftover .old from an
                        // earlier update is removed first.
                        File.Delete(running + ".old");
                        if (File.Exists(running)) File.Move(running, running + ".old");
                    }
                    foreach (ZipArchiveEntry entry in zip.Entries)
                    {
                        // FullName uses '/' separators, which Path.Combine keeps as they are.
                        string target = Path.Combine(GameFiles.Dir, entry.FullName);
                        // An entry whose name ends in '/' is a folder.
                        if (entry.Name.Length == 0)
                        {
                            Directory.CreateDirectory(target);
                            continue;
                        }
                        // Archives need not hold separate folder entries, so each file's parent
                        // folder is created here; passing true to ExtractToFile overwrites
                        // existing files.
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        entry.ExtractToFile(target, true);
                    }
                }
                File.WriteAllText(VersionPath, release.Tag);
                // When this is true, the file at the launcher's name is now the new one.
                return restart;
            }
            finally { File.Delete(archive); }
        }
    }
}
