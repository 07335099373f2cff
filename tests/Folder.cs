using System.IO;
using System.Reflection;
using Xunit;

// The tests share the launcher's folder, the test output folder, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DukeAdvanceLauncher.Tests
{
    static class Folder
    {
        private static readonly string[] Made =
        {
            "duke_online.ini", "duke_pc.ini", "version.txt", GameFiles.RomName, GameFiles.BiosName, GameFiles.GameExe
        };

        public static string PathOf(string name) { return Path.Combine(GameFiles.Dir, name); }

        // Removes what a test may have left in the launcher's folder.
        public static void Clean()
        {
            foreach (string name in Made) File.Delete(PathOf(name));
        }

        public static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }
    }
}
