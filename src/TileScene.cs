using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

namespace DukeAdvanceLauncher
{
    // The title scene: a tiled floor and ceiling running to a horizon, moving towards the viewer.
    sealed class TileScene : Control
    {
        private const int Rows = 24;      // depth of the farthest row drawn, in tiles
        private const int Columns = 14;   // tile edges on each side of the centre line

        private readonly float _scale;
        private readonly Timer _timer = new Timer { Interval = 40 };
        // How far the viewer has moved into the nearest row, 0..1.
        private float _travel;

        public Action<Graphics> PaintOver;
        public Image Logo;

        public TileScene(float scale)
        {
            _scale = scale;
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Black;
            using (Stream png = typeof(TileScene).Assembly.GetManifestResourceStream("DukeAdvanceLauncher.logo.png"))
                Logo = new Bitmap(png);
            _timer.Tick += (s, e) =>
            {
                _travel = (_travel + 0.04f) % 1;
                Invalidate();
            };
        }

        public void Start() { _timer.Start(); }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _timer.Dispose();
            base.Dispose(disposing);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            if (Width == 0 || Height == 0) return;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The vanishing point sits right of the card, so the tiles run away beside it.
            float cx = Width * 0.66f;
            float horizon = Height * 0.5f;
            // A row at depth z lies near / z from the horizon, so depth 1 is the window's edge.
            float near = Height * 0.5f;
            float tile = 90 * _scale;

            RectangleF band = new RectangleF(0, horizon - 60 * _scale, Width, 120 * _scale);
            using (LinearGradientBrush glow = new LinearGradientBrush(band, Color.Black, Color.Black, LinearGradientMode.Vertical))
            {
                glow.InterpolationColors = new ColorBlend
                {
                    Colors = new[] { Color.Black, Color.FromArgb(70, 40, 4), Color.Black },
                    Positions = new[] { 0f, 0.5f, 1f }
                };
                g.FillRectangle(glow, band);
            }

            for (int k = 0; k < Rows; k++)
            {
                float z = k + 1 - _travel;
                float dy = near / z;
                using (Pen pen = new Pen(Fade(z), _scale))
                {
                    g.DrawLine(pen, 0, horizon + dy, Width, horizon + dy);
                    g.DrawLine(pen, 0, horizon - dy, Width, horizon - dy);
                }
            }
            using (Pen pen = new Pen(Fade(Rows / 3f), _scale))
                for (int i = -Columns; i <= Columns; i++)
                {
                    // From the farthest row to a point past the window's edge.
                    float x = i * tile;
                    g.DrawLine(pen, cx + x / Rows, horizon + near / Rows, cx + x * 4, horizon + near * 4);
                    g.DrawLine(pen, cx + x / Rows, horizon - near / Rows, cx + x * 4, horizon - near * 4);
                }

            if (PaintOver != null) PaintOver(g);
        }

        // The accent, dimmer with depth.
        private static Color Fade(float z)
        {
            return Color.FromArgb((int)(230 * Math.Max(0, 1 - z / Rows)), LauncherForm.Accent);
        }
    }
}
