/*
 * Prepares the launcher's folder and starts the game from it. GameFiles accepts a cartridge dump
 * and a BIOS dump only when their SHA-1 matches, and copies them next to the launcher. IniFile
 * reads and rewrites two settings files line by line. LauncherForm shows whether each file is in
 * place, edits name, server and display settings, and on Play runs the file pickers for anything
 * missing before it starts the game and closes. Check, ApplyUpdate and Play share the _busy flag,
 * so an update check or install blocks the other two actions until it finishes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DukeAdvanceLauncher
{
    static class GameFiles
    {
        public const string RomName = "DukeNukemAdvance.gba";      // the cartridge dump the game loads
        public const string BiosName = "gba_bios.bin";             // a real GBA BIOS dump
        public const string GameExe = "DukeAdvanceRecomp.exe";
        public const string LauncherExe = "DukeAdvanceLauncher.exe";

        // What the loader accepts: exactly one cartridge, by content rather
        // than by name.
        public const string RomSha1 = "f01522ee46f5aa821adbba0a97b1a745ff9059f5";
        public const string BiosSha1 = "300c20df6731a33952ded8c436f7f186d25d3492";
        /// <summary>
        /// 0x4000 is 16384 bytes. InstallBios rejects any other length before hashing, and
        /// AdoptLooseFiles only tries .bin files of exactly this size.
        /// </summary>
        public const int BiosSize = 0x4000;

        /// <summary>
        /// Used when the ini file has no server entry, and when the server box is empty on save.
        /// </summary>
        public const string DefaultServer = "server.briroria.com:27893";

        /// <summary>
        /// BaseDirectory is the application's own folder, not the working directory, so files are
        /// found next to the launcher however it was started.
        /// </summary>
        public static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
        public static string RomPath { get { return Path.Combine(Dir, RomName); } }
        public static string BiosPath { get { return Path.Combine(Dir, BiosName); } }

        /// <summary>
        /// Returns 40 lowercase hex digits, two per hash byte (0x0A becomes "0a"), in the same form
        /// as the constants, so a plain == comparison is enough.
        /// </summary>
        public static string Sha1(byte[] data)
        {
            using (SHA1 sha = SHA1.Create())
                return string.Concat(sha.ComputeHash(data).Select(b => b.ToString("x2")));
        }

        public static bool RomReady() { return FileMatches(RomPath, RomSha1); }
        public static bool BiosReady() { return FileMatches(BiosPath, BiosSha1); }

        /// <summary>
        /// Reads the whole file into memory. Any I/O error, such as a locked or denied file, counts
        /// as no match instead of throwing.
        /// </summary>
        private static bool FileMatches(string path, string sha1)
        {
            try { return File.Exists(path) && Sha1(File.ReadAllBytes(path)) == sha1; }
            catch { return false; }
        }

        /// <summary>Copies a .gba or a .zip holding one into place. Null on
        /// success, otherwise the reason to show.</summary>
        public static string InstallRom(string source)
        {
            byte[] data;
            // ReadRom throws on I/O or archive errors, which become a message here. It returns
            // null only when a zip holds no .gba entry.
            try { data = ReadRom(source); }
            catch (Exception e) { return "Could not read the file: " + e.Message; }
            if (data == null)
                return "There is no .gba file in that archive.";
            // The hash is checked before anything is written, so a wrong file never replaces the
            // cartridge already at RomPath.
            if (Sha1(data) != RomSha1)
                return "That is not the cartridge this build needs: Duke Nukem Advance (Europe), 8 MiB, "
                     + "SHA-1 " + RomSha1 + ". The file you picked has SHA-1 " + Sha1(data) + ".";
            try { File.WriteAllBytes(RomPath, data); }
            catch (Exception e) { return "Could not save the file: " + e.Message; }
            return null;
        }

        /// <summary>
        /// Chooses by extension alone: anything not ending in .zip is read whole. For an archive,
        /// only the first .gba entry is tried, even if a later one would match the hash.
        /// </summary>
        private static byte[] ReadRom(string source)
        {
            if (!source.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                return File.ReadAllBytes(source);
            using (ZipArchive zip = ZipFile.OpenRead(source))
            {
                // Name is the entry's file name without its folder, so a .gba inside a subfolder
                // of the archive is found too.
                ZipArchiveEntry entry = zip.Entries.FirstOrDefault(e =>
                    e.Name.EndsWith(".gba", StringComparison.OrdinalIgnoreCase));
                if (entry == null) return null;
                using (Stream input = entry.Open())
                using (MemoryStream output = new MemoryStream())
                {
                    input.CopyTo(output);
                    return output.ToArray();
                }
            }
        }

        /// <summary>
        /// Same contract as InstallRom: null on success, otherwise a message, but with no archive
        /// support. The size check comes first, which gives a clearer message and skips hashing.
        /// </summary>
        public static string InstallBios(string source)
        {
            byte[] data;
            try { data = File.ReadAllBytes(source); }
            catch (Exception e) { return "Could not read the file: " + e.Message; }
            if (data.Length != BiosSize)
                return "A GBA BIOS dump is exactly " + BiosSize + " bytes; that file has " + data.Length + ".";
            if (Sha1(data) != BiosSha1)
                return "That BIOS dump is not the one the game expects (SHA-1 " + BiosSha1 + ").";
            try { File.WriteAllBytes(BiosPath, data); }
            catch (Exception e) { return "Could not save the file: " + e.Message; }
            return null;
        }

        /// <summary>A cartridge or BIOS left loose next to the launcher is
        /// adopted automatically.</summary>
        public static void AdoptLooseFiles()
        {
            // Errors are swallowed, so a failed scan leaves the files as they were and the caller
            // carries on.
            try
            {
                // RomPath itself is skipped, so a wrong file already in place is not retried.
                // Files over 32 MiB (33554432 bytes) are skipped before being read. The loop stops
                // at the first file that installs.
                if (!RomReady())
                    foreach (string f in Directory.GetFiles(Dir, "*.gba"))
                        if (!f.Equals(RomPath, StringComparison.OrdinalIgnoreCase)
                            && new FileInfo(f).Length <= 32 * 1024 * 1024
                            && InstallRom(f) == null) break;
                // A candidate must be exactly BiosSize bytes. InstallBios still checks the hash
                // before copying it.
                if (!BiosReady())
                    foreach (string f in Directory.GetFiles(Dir, "*.bin"))
                        if (!f.Equals(BiosPath, StringComparison.OrdinalIgnoreCase)
                            && new FileInfo(f).Length == BiosSize && InstallBios(f) == null) break;
            }
            catch { }
        }
    }

    // INI that keeps whatever keys are already in the file.
    sealed class IniFile
    {
        /// <summary>
        /// Holds every line of the file, including sections and comments. Save writes them back
        /// unchanged except lines replaced or added by Set.
        /// </summary>
        private readonly string _path;
        private readonly List<string> _lines = new List<string>();

        public IniFile(string name)
        {
            _path = Path.Combine(GameFiles.Dir, name);
            // A missing or unreadable file gives an empty list, and Save later creates the file
            // from whatever was Set.
            try { if (File.Exists(_path)) _lines.AddRange(File.ReadAllLines(_path)); }
            catch { }
        }

        /// <summary>
        /// Returns the first line whose text before its first '=' trims to key. The compare is
        /// case-sensitive and ignores sections, so a key in any section matches. eq &gt; 0 skips
        /// lines without '=' and lines that start with it. Example: "  name = Duke" gives the key
        /// "name".
        /// </summary>
        private int Find(string key)
        {
            for (int i = 0; i < _lines.Count; i++)
            {
                int eq = _lines[i].IndexOf('=');
                if (eq > 0 && _lines[i].Substring(0, eq).Trim() == key) return i;
            }
            return -1;
        }

        public string Get(string key, string fallback)
        {
            int i = Find(key);
            if (i < 0) return fallback;
            // The value is everything after the first '=', trimmed, so "server=a=b" gives "a=b".
            // An empty value returns the fallback, just like a missing key.
            string v = _lines[i].Substring(_lines[i].IndexOf('=') + 1).Trim();
            return v.Length > 0 ? v : fallback;
        }

        public int GetInt(string key, int fallback)
        {
            int v;
            // A missing key, an empty value or non-numeric text all fail TryParse and return the
            // fallback.
            return int.TryParse(Get(key, ""), out v) ? v : fallback;
        }

        public void Set(string key, string value)
        {
            int i = Find(key);
            // A new key is appended at the very end of the file. A replaced line loses any spacing
            // around '=' it had.
            if (i < 0) _lines.Add(key + "=" + value);
            else _lines[i] = key + "=" + value;
        }

        public void Save()
        {
            // UTF8Encoding(false) writes without a byte-order mark. A failed write is ignored, so
            // the settings are simply not kept.
            try { File.WriteAllLines(_path, _lines, new UTF8Encoding(false)); }
            catch { }
        }
    }

    // Sizes are given at 96 DPI and scaled by hand with P().
    sealed class LauncherForm : Form
    {
        internal static readonly Color Accent = Color.FromArgb(255, 186, 22);
        private static readonly Color Card = Color.FromArgb(16, 16, 20);
        private static readonly Color Field = Color.FromArgb(34, 34, 40);
        private static readonly Color Ink = Color.FromArgb(236, 234, 226);
        private static readonly Color Dim = Color.FromArgb(160, 160, 152);
        private static readonly Color Good = Color.FromArgb(120, 210, 110);
        private static readonly Color Bad = Color.FromArgb(240, 110, 90);

        /// <summary>
        /// Screen DPI divided by 96; P() multiplies every layout number by it.
        /// </summary>
        private readonly float _scale;
        /// <summary>
        /// _online holds name and server; _pc holds fullscreen and mouse_aim.
        /// </summary>
        private readonly IniFile _online = new IniFile("duke_online.ini");
        private readonly IniFile _pc = new IniFile("duke_pc.ini");
        private readonly TileScene _scene;
        private readonly Panel _card;
        private readonly Panel _updateBox;
        private readonly Label _romState;
        private readonly Label _biosState;
        private readonly Label _versionLabel;
        private readonly Label _updateState;
        private readonly TextBox _name;
        private readonly TextBox _server;
        private readonly ComboBox _screen;
        private readonly CheckBox _mouseAim;
        private readonly Button _play;
        private readonly Button _check;
        private readonly Button _update;
        private readonly ProgressBar _progress;
        /// <summary>
        /// Set by Check and used by ApplyUpdate. Null means there is nothing to install.
        /// </summary>
        private Updater.Release _latest;
        /// <summary>
        /// True while Check or ApplyUpdate is running. Play, Check and ApplyUpdate each return at
        /// once while it is set.
        /// </summary>
        private bool _busy;

        /// <summary>
        /// Rounds to the nearest pixel. At 120 DPI (_scale = 1.25), P(28) = 35.
        /// </summary>
        private int P(int v) { return (int)Math.Round(v * _scale); }

        /// <summary>
        /// Builds every control at fixed 96-DPI coordinates passed through P. The card and update
        /// box are children of the full-window scene, so they sit on top of it.
        /// </summary>
        public LauncherForm()
        {
            // This is the scale factor for P(). At 144 DPI _scale is 1.5, so P(400) = 600.
            // AutoScaleMode.None keeps WinForms from scaling a second time.
            using (Graphics g = CreateGraphics()) _scale = g.DpiX / 96f;
            AutoScaleMode = AutoScaleMode.None;
            Text = "D3D:Advance Online";
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            // 960x620 at 96 DPI becomes 1200x775 at 120 DPI.
            ClientSize = new Size(P(960), P(620));
            BackColor = Color.Black;
            Font = new Font("Segoe UI", 9.75f);
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            // 3D title behind, card on the left.
            _scene = new TileScene(_scale) { Dock = DockStyle.Fill };
            _scene.PaintOver = PaintOver;
            Controls.Add(_scene);

            // The 188-pixel top leaves the band above the card that PaintOver centres the logo in.
            _card = new Panel { BackColor = Card, Location = new Point(P(28), P(188)), Size = new Size(P(400), P(410)) };
            _card.Paint += (s, e) =>
            {
                using (SolidBrush bar = new SolidBrush(Accent))
                    e.Graphics.FillRectangle(bar, 0, 0, _card.Width, P(3));
            };
            _scene.Controls.Add(_card);

            // Game files.
            Header(_card, "GAME FILES", 16);
            Caption(_card, "Cartridge ROM", 44);
            _romState = Caption(_card, "", 44, 128, 150);
            // x 300 plus width 82 ends at 382, the same right edge as the text boxes (128 + 254)
            // and PLAY (18 + 364).
            AddButton(_card, "Choose...", new Rectangle(300, 39, 82, 28), (s, e) => PickRom());
            Caption(_card, "GBA BIOS", 78);
            _biosState = Caption(_card, "", 78, 128, 150);
            AddButton(_card, "Choose...", new Rectangle(300, 73, 82, 28), (s, e) => PickBios());

            // Online.
            Header(_card, "ONLINE", 120);
            Caption(_card, "Your name", 148);
            // The name is limited to 15 characters and the server to 120.
            _name = AddText(_card, 144, 15);
            _name.Text = _online.Get("name", "Duke");
            Caption(_card, "Room server", 182);
            _server = AddText(_card, 178, 120);
            _server.Text = _online.Get("server", GameFiles.DefaultServer);

            // Display and controls.
            Header(_card, "DISPLAY", 224);
            Caption(_card, "Screen", 252);
            _screen = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                FlatStyle = FlatStyle.Flat,
                BackColor = Field,
                ForeColor = Ink,
                Location = new Point(P(128), P(248)),
                Width = P(254)
            };
            _screen.Items.AddRange(new object[] { "Window", "Borderless fullscreen", "Exclusive fullscreen" });
            // Clamps the stored value to 0..2 so a bad ini value cannot select a missing item: 7
            // gives 2, -3 gives 0, and a missing value gives 1.
            _screen.SelectedIndex = Math.Max(0, Math.Min(2, _pc.GetInt("fullscreen", 1)));
            _card.Controls.Add(_screen);
            // Any non-zero stored value means on; a missing value defaults to 1.
            _mouseAim = new CheckBox
            {
                Text = "Mouse aim",
                Checked = _pc.GetInt("mouse_aim", 1) != 0,
                ForeColor = Ink,
                BackColor = Card,
                FlatStyle = FlatStyle.Flat,
                Location = new Point(P(18), P(282)),
                AutoSize = true
            };
            _card.Controls.Add(_mouseAim);
            Label hint = Caption(_card, "Turn and look up and down with the mouse, move with WASD. Everything else is under Esc in the game.", 308, 18, 364);
            hint.ForeColor = Dim;
            hint.Font = new Font("Segoe UI", 8.5f);
            hint.Height = P(36);

            _play = AddButton(_card, "PLAY", new Rectangle(18, 350, 364, 46), (s, e) => Play());
            _play.BackColor = Accent;
            _play.ForeColor = Color.Black;
            _play.Font = new Font("Segoe UI", 14f, FontStyle.Bold);
            _play.FlatAppearance.BorderColor = Accent;

            // Updater, over the scene's bottom right.
            _updateBox = new Panel { BackColor = Card, Size = new Size(P(340), P(116)) };
            // Placed from ClientSize, which is already set. At 96 DPI it lands at x = 960 - 340 -
            // 28 = 592 and y = 620 - 116 - 22 = 482.
            _updateBox.Location = new Point(ClientSize.Width - _updateBox.Width - P(28), ClientSize.Height - _updateBox.Height - P(22));
            _updateBox.Paint += (s, e) =>
            {
                using (SolidBrush bar = new SolidBrush(Accent))
                    e.Graphics.FillRectangle(bar, 0, 0, _updateBox.Width, P(3));
            };
            _scene.Controls.Add(_updateBox);
            string local = Updater.LocalVersion;
            // A null LocalVersion is shown as "own build".
            _versionLabel = Caption(_updateBox, local != null ? "Version " + local : "Version: own build", 14, 16, 310);
            _versionLabel.Font = new Font("Segoe UI Semibold", 10f);
            _updateState = Caption(_updateBox, "", 38, 16, 310);
            _updateState.ForeColor = Dim;
            _updateState.Height = P(36);
            // Sits in the same place as _updateState; ApplyUpdate shows one and hides the other.
            // Maximum 1000 gives steps of a tenth of a percent.
            _progress = new ProgressBar
            {
                Location = new Point(P(16), P(44)),
                Size = new Size(P(308), P(16)),
                Visible = false,
                Maximum = 1000
            };
            _updateBox.Controls.Add(_progress);
            _check = AddButton(_updateBox, "Check for updates", new Rectangle(16, 76, 150, 28), async (s, e) => await Check(true));
            _update = AddButton(_updateBox, "Update", new Rectangle(174, 76, 150, 28), async (s, e) => await ApplyUpdate());
            // Only Check turns this on, and only when it finds a newer release.
            _update.Enabled = false;

            RefreshFiles();
            // The scene starts and the silent check runs only once the window is visible.
            // userAsked false hides the error text if the check fails.
            Shown += async (s, e) => { _scene.Start(); await Check(false); };
            // Closing by any path, including after Play or a restarting update, writes the
            // settings.
            FormClosing += (s, e) => SaveSettings();
        }

        private Label Header(Control parent, string text, int y)
        {
            Label l = Caption(parent, text, y);
            l.ForeColor = Accent;
            l.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            return l;
        }

        /// <summary>
        /// Position and width are in 96-DPI units. BackColor is copied from the parent so the label
        /// blends into the card.
        /// </summary>
        private Label Caption(Control parent, string text, int y, int x = 18, int w = 110)
        {
            Label l = new Label
            {
                Text = text,
                Location = new Point(P(x), P(y)),
                Size = new Size(P(w), P(22)),
                ForeColor = Ink,
                BackColor = parent.BackColor
            };
            parent.Controls.Add(l);
            return l;
        }

        private TextBox AddText(Control parent, int y, int max)
        {
            TextBox t = new TextBox
            {
                Location = new Point(P(128), P(y)),
                Width = P(254),
                MaxLength = max,
                BackColor = Field,
                ForeColor = Ink,
                BorderStyle = BorderStyle.FixedSingle
            };
            parent.Controls.Add(t);
            return t;
        }

        /// <summary>
        /// Each part of the rectangle is in 96-DPI units and is scaled separately through P.
        /// </summary>
        private Button AddButton(Control parent, string text, Rectangle at, EventHandler click)
        {
            Button b = new Button
            {
                Text = text,
                Location = new Point(P(at.X), P(at.Y)),
                Size = new Size(P(at.Width), P(at.Height)),
                FlatStyle = FlatStyle.Flat,
                BackColor = Field,
                ForeColor = Ink,
                UseVisualStyleBackColor = false
            };
            b.FlatAppearance.BorderColor = Color.FromArgb(80, 80, 86);
            b.Click += click;
            parent.Controls.Add(b);
            return b;
        }

        // The logo, as wide as the card and centred in the space above it.
        private void PaintOver(Graphics g)
        {
            // No logo means nothing is drawn.
            if (_scene.Logo == null) return;
            int width = _card.Width;
            int height = width * _scene.Logo.Height / _scene.Logo.Width;
            // Height keeps the logo's aspect ratio, and the logo is centred in the band above the
            // card. At 96 DPI an 800x200 logo becomes 400x100 at y = (188 - 100) / 2 = 44.
            g.DrawImage(_scene.Logo, new Rectangle(_card.Left, (_card.Top - height) / 2, width, height));
        }

        /// <summary>
        /// Re-hashes both files on every call, so the labels always reflect what is on disk now.
        /// </summary>
        private void RefreshFiles()
        {
            bool rom = GameFiles.RomReady();
            bool bios = GameFiles.BiosReady();
            _romState.Text = rom ? "Ready" : "Not chosen yet";
            _romState.ForeColor = rom ? Good : Bad;
            _biosState.Text = bios ? "Ready" : "Not chosen yet";
            _biosState.ForeColor = bios ? Good : Bad;
        }

        // True once a file is in place, so the caller can start the game.
        private bool PickRom()
        {
            using (OpenFileDialog dlg = new OpenFileDialog
            {
                Title = "Choose your Duke Nukem Advance (Europe) cartridge dump",
                Filter = "GBA ROM (*.gba;*.zip)|*.gba;*.zip|All files (*.*)|*.*"
            })
            {
                // Cancelling returns false without a message, which also stops Play.
                if (dlg.ShowDialog(this) != DialogResult.OK) return false;
                string error = GameFiles.InstallRom(dlg.FileName);
                // Runs before the error is shown, so the status labels are correct even when the
                // install failed.
                RefreshFiles();
                if (error != null)
                {
                    MessageBox.Show(this, error, "Cartridge ROM", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Same flow as PickRom, for the BIOS dump.
        /// </summary>
        private bool PickBios()
        {
            using (OpenFileDialog dlg = new OpenFileDialog
            {
                Title = "Choose your GBA BIOS dump (gba_bios.bin)",
                Filter = "GBA BIOS (*.bin)|*.bin|All files (*.*)|*.*"
            })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return false;
                string error = GameFiles.InstallBios(dlg.FileName);
                RefreshFiles();
                if (error != null)
                {
                    MessageBox.Show(this, error, "GBA BIOS", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
                return true;
            }
        }

        private void SaveSettings()
        {
            // Keeps printable ASCII 32..126 only, so "Düke" becomes "Dke". A name left empty is
            // saved as "Player".
            string name = new string(_name.Text.Where(c => c >= 32 && c < 127).ToArray()).Trim();
            _online.Set("name", name.Length > 0 ? name : "Player");
            string server = _server.Text.Trim();
            _online.Set("server", server.Length > 0 ? server : GameFiles.DefaultServer);
            _online.Save();

            // Stores the index 0..2, which the constructor clamps back into range when reading.
            _pc.Set("fullscreen", _screen.SelectedIndex.ToString());
            _pc.Set("mouse_aim", _mouseAim.Checked ? "1" : "0");
            _pc.Save();
        }

        // True if the game in this folder is running; a process that cannot
        // be inspected counts as ours.
        private static bool GameRunning()
        {
            // GetFullPath normalises the path so it compares equal to MainModule.FileName.
            string game = Path.GetFullPath(Path.Combine(GameFiles.Dir, GameFiles.GameExe));
            // Matches by process name first, then by full path, so a same-named game running from
            // another folder is ignored.
            foreach (Process p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(GameFiles.GameExe)))
            {
                // Disposes each Process returned by GetProcessesByName.
                using (p)
                {
                    try
                    {
                        if (string.Equals(p.MainModule.FileName, game, StringComparison.OrdinalIgnoreCase)) return true;
                    }
                    catch { return true; }   // denied access, so assume ours
                }
            }
            return false;
        }

        private void Play()
        {
            // Checks run in order: cartridge, BIOS, then the game executable. Cancelling or
            // failing either picker stops the launch.
            if (_busy) return;
            if (!GameFiles.RomReady() && !PickRom()) return;
            if (!GameFiles.BiosReady() && !PickBios()) return;
            string exe = Path.Combine(GameFiles.Dir, GameFiles.GameExe);
            if (!File.Exists(exe))
            {
                MessageBox.Show(this, "The game is missing from this folder (" + GameFiles.GameExe + "). Press Update to download it.",
                    "Duke Nukem Advance", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Saving first means the ini files hold the current choices before the game starts.
            SaveSettings();
            try
            {
                // The working directory is set to Dir so relative paths resolve there. The form
                // closes only if Start succeeded; otherwise the error is shown and the form stays
                // open.
                Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = GameFiles.Dir, UseShellExecute = false });
                Close();
            }
            catch (Exception e)
            {
                MessageBox.Show(this, "Could not start the game: " + e.Message, "Duke Nukem Advance",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Overwrites _latest on every run. userAsked controls whether the exception text is shown.
        /// </summary>
        private async Task Check(bool userAsked)
        {
            if (_busy) return;
            _busy = true;
            _check.Enabled = false;
            _updateState.Text = "Checking for updates...";
            try
            {
                _latest = await Updater.LatestAsync();
                // A null release means nothing has been published yet.
                if (_latest == null)
                    _updateState.Text = "No builds have been published yet.";
                else if (Updater.IsNewer(_latest))
                {
                    // With no local version the wording is "Latest build" rather than "Update
                    // available".
                    _updateState.Text = (Updater.LocalVersion == null ? "Latest build: " : "Update available: ") + _latest.Tag;
                    _updateState.ForeColor = Accent;
                    _update.Enabled = true;
                    _update.Text = "Update to " + _latest.Tag;
                    _update.BackColor = Accent;
                    _update.ForeColor = Color.Black;
                }
                else
                {
                    _updateState.Text = "Up to date.";
                    _updateState.ForeColor = Dim;
                }
            }
            catch (Exception e)
            {
                _updateState.Text = "Could not check for updates" + (userAsked ? ": " + e.Message : ".");
                _updateState.ForeColor = Dim;
            }
            finally { _busy = false; _check.Enabled = true; }
        }

        private async Task ApplyUpdate()
        {
            // The running-game check comes before _busy is set, so declining leaves every button
            // as it was.
            if (_busy || _latest == null) return;
            if (GameRunning())
            {
                MessageBox.Show(this, "Close the game first, then press Update again.", "Update",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            _busy = true;
            // Play, Check and Update are all disabled until the finally block.
            _update.Enabled = _play.Enabled = _check.Enabled = false;
            _updateState.Visible = false;
            _progress.Visible = true;
            _progress.Value = 0;
            try
            {
                // The Progress was created on the UI thread, so its callback updates the bar
                // there. Values are clamped to 0..1 and scaled: 0.4 becomes 400 of 1000.
                Progress<double> bar = new Progress<double>(v =>
                    _progress.Value = (int)(Math.Max(0, Math.Min(1, v)) * _progress.Maximum));
                // When the result asks for a restart, the launcher starts itself again from Dir
                // and closes this window.
                bool restart = await Updater.ApplyAsync(_latest, bar);
                SaveSettings();
                if (restart)
                {
                    Process.Start(new ProcessStartInfo(Path.Combine(GameFiles.Dir, GameFiles.LauncherExe))
                        { WorkingDirectory = GameFiles.Dir, UseShellExecute = false });
                    Close();
                }
                else
                {
                    _progress.Visible = false;
                    _updateState.Visible = true;
                    // Falls back to the release tag when LocalVersion is still null.
                    _versionLabel.Text = "Version " + (Updater.LocalVersion ?? _latest.Tag);
                    _updateState.Text = "Updated to " + _latest.Tag + ".";
                    _updateState.ForeColor = Good;
                    _update.Text = "Update";
                    _update.BackColor = Field;
                    _update.ForeColor = Ink;
                }
            }
            catch (Exception e)
            {
                _progress.Visible = false;
                _updateState.Visible = true;
                _updateState.Text = "Update failed: " + e.Message;
                _updateState.ForeColor = Bad;
                // Only on failure is Update re-enabled, so the same release can be retried. The
                // finally block re-enables Play and Check in every case.
                _update.Enabled = true;
            }
            finally { _busy = false; _play.Enabled = _check.Enabled = true; }
        }
    }
}
