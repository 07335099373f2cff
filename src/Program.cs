using System;
using System.Windows.Forms;

namespace DukeAdvanceLauncher
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            // Before the form reads the file states, so an adopted file shows as ready.
            GameFiles.AdoptLooseFiles();
            Application.Run(new LauncherForm());
        }
    }
}
