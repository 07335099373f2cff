/*
 * Exercises LauncherForm by reaching its private controls, fields and methods through reflection.
 * The tests load defaults and saved settings, save them on close while keeping unrelated lines,
 * check that Play stops when the ROM picker is cancelled, and check that an update is refused
 * while the game runs from the folder. Each test starts and ends with Folder.Clean, so ini files
 * written by one test do not reach the next.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Xunit;

namespace DukeAdvanceLauncher.Tests
{
    // The form needs a display: the README runs the tests under xvfb-run.
    public class LauncherFormTests : IDisposable
    {
        public LauncherFormTests() { Folder.Clean(); }
        public void Dispose() { Folder.Clean(); }

        [Fact]
        public void StartLoadsFileStatesAndSettings()
        {
            using (LauncherForm form = new LauncherForm())
            {
                // With no ini files, the form shows defaults: both files unchosen, the name
                // "Duke", GameFiles.DefaultServer, screen index 1 and mouse aim on.
                Assert.Equal("Not chosen yet", Folder.Field<Label>(form, "_romState").Text);
                Assert.Equal("Not chosen yet", Folder.Field<Label>(form, "_biosState").Text);
                Assert.Equal("Duke", Folder.Field<TextBox>(form, "_name").Text);
                Assert.Equal(GameFiles.DefaultServer, Folder.Field<TextBox>(form, "_server").Text);
                Assert.Equal(1, Folder.Field<ComboBox>(form, "_screen").SelectedIndex);
                Assert.True(Folder.Field<CheckBox>(form, "_mouseAim").Checked);
            }

            File.WriteAllText(Folder.PathOf("duke_online.ini"), "name=Zed\nserver=rooms.example:1\n");
            File.WriteAllText(Folder.PathOf("duke_pc.ini"), "fullscreen=5\nmouse_aim=0\n");
            using (LauncherForm form = new LauncherForm())
            {
                Assert.Equal("Zed", Folder.Field<TextBox>(form, "_name").Text);
                Assert.Equal("rooms.example:1", Folder.Field<TextBox>(form, "_server").Text);
                // A stored fullscreen=5 ends up as index 2, and mouse_aim=0 clears the box.
                Assert.Equal(2, Folder.Field<ComboBox>(form, "_screen").SelectedIndex);
                Assert.False(Folder.Field<CheckBox>(form, "_mouseAim").Checked);
            }
        }

        [Fact]
        public void ClosingSavesSettingsAndKeepsOtherLines()
        {
            // The check at start goes to a closed port on this machine.
            File.WriteAllText(Folder.PathOf("duke_online.ini"), "[online]\nupdates=http://127.0.0.1:9/latest.json\nname=Old\n");
            File.WriteAllText(Folder.PathOf("duke_pc.ini"), "; display\nvsync=1\n");
            LauncherForm form = new LauncherForm();
            // Showing the form makes Close raise its closing handling, which saves the settings;
            // the startup update check goes to port 9 and fails without reaching any network.
            form.Show();
            // Saved as "Dkem": the outer spaces are trimmed, and both the tab and the non-ASCII
            // letter are dropped.
            Folder.Field<TextBox>(form, "_name").Text = " D\u00fck\tem ";
            // A blank server is saved as GameFiles.DefaultServer.
            Folder.Field<TextBox>(form, "_server").Text = "  ";
            Folder.Field<ComboBox>(form, "_screen").SelectedIndex = 0;
            Folder.Field<CheckBox>(form, "_mouseAim").Checked = false;
            form.Close();

            // Existing lines keep their order: the section header and the updates key stay, and
            // name=Old is rewritten in place. Keys that were absent, such as server, fullscreen
            // and mouse_aim, are appended at the end.
            Assert.Equal(new[] { "[online]", "updates=http://127.0.0.1:9/latest.json", "name=Dkem", "server=" + GameFiles.DefaultServer },
                File.ReadAllLines(Folder.PathOf("duke_online.ini")));
            Assert.Equal(new[] { "; display", "vsync=1", "fullscreen=0", "mouse_aim=0" }, File.ReadAllLines(Folder.PathOf("duke_pc.ini")));

            form = new LauncherForm();
            form.Show();
            // Nothing is left after filtering, so the name falls back to "Player".
            Folder.Field<TextBox>(form, "_name").Text = "\u00e9\t";
            form.Close();
            Assert.Contains("name=Player", File.ReadAllLines(Folder.PathOf("duke_online.ini")));
        }

        // Runs a private method of the form, closing each dialog that it opens; gives their titles.
        private static List<string> RunClosingDialogs(LauncherForm form, string method)
        {
            List<string> opened = new List<string>();
            // A Windows Forms timer ticks on the UI thread. It still fires while Invoke below
            // blocks inside a modal dialog, because that dialog pumps messages.
            using (Timer cancel = new Timer { Interval = 200 })
            {
                cancel.Tick += (s, e) =>
                {
                    // OpenForms changes as forms close, so it is copied before the loop.
                    foreach (Form open in new List<Form>(Application.OpenForms.Cast<Form>()))
                        if (open != form)
                        {
                            opened.Add(open.Text);
                            open.Close();
                        }
                };
                cancel.Start();
                // An exception thrown by the method reaches the test wrapped in
                // TargetInvocationException.
                typeof(LauncherForm).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, null);
            }
            return opened;
        }

        [Fact]
        public void PlayWithoutARomOpensThePickerAndStopsWhenItIsCancelled()
        {
            using (LauncherForm form = new LauncherForm())
                Assert.Equal(new[] { "Choose your Duke Nukem Advance (Europe) cartridge dump" }, RunClosingDialogs(form, "Play"));
        }

        /// <summary>
        /// CallerFilePath fills in the path of this source file, from which game.c under the stubs
        /// folder is found.
        /// </summary>
        private static string ThisFile([CallerFilePath] string path = "") { return path; }

        [Fact]
        public void UpdateWaitsWhileTheGameRunsFromTheFolder()
        {
            string game = Folder.PathOf(GameFiles.GameExe);
            // Needs gcc on the PATH; it builds a program under GameFiles.GameExe's name inside the
            // game folder.
            Process gcc = Process.Start("gcc", "-o \"" + game + "\" \"" + Path.Combine(Path.GetDirectoryName(ThisFile()), "..", "stubs", "game.c") + "\"");
            gcc.WaitForExit();
            Assert.Equal(0, gcc.ExitCode);
            using (Process running = Process.Start(new ProcessStartInfo(game) { UseShellExecute = false, RedirectStandardOutput = true }))
            using (LauncherForm form = new LauncherForm())
            {
                try
                {
                    // Sets the private _latest directly so that ApplyUpdate has a release without
                    // checking a feed.
                    typeof(LauncherForm).GetField("_latest", BindingFlags.NonPublic | BindingFlags.Instance)
                        .SetValue(form, new Updater.Release { Tag = "v9.0", Zip = "http://127.0.0.1:9/v9.0.zip" });
                    // One dialog titled "Update" opens, and version.txt is never written, so
                    // LocalVersion stays null.
                    Assert.Equal(new[] { "Update" }, RunClosingDialogs(form, "ApplyUpdate"));
                    Assert.Null(Updater.LocalVersion);
                }
                finally
                {
                    // Stops the program even when an assertion fails, so it does not outlive the
                    // test.
                    running.Kill();
                    running.WaitForExit();
                }
            }
        }
    }
}
