/*
 * Shows a TileScene docked in a 320×200 window and renders it to bitmaps. The tests check that the
 * PaintOver callback draws over the scene, that Logo is 800 pixels wide, and that the picture
 * changes once Start runs.
 */
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace DukeAdvanceLauncher.Tests
{
    public class TileSceneTests
    {
        /// <summary>
        /// DrawToBitmap runs the control's own painting, so the result includes what PaintOver
        /// draws.
        /// </summary>
        private static Bitmap Paint(TileScene scene)
        {
            Bitmap picture = new Bitmap(scene.Width, scene.Height);
            scene.DrawToBitmap(picture, new Rectangle(Point.Empty, scene.Size));
            return picture;
        }

        [Fact]
        public void ThePictureEndsWithPaintOverAndMovesOnOnceStarted()
        {
            using (Form window = new Form { ClientSize = new Size(320, 200) })
            using (TileScene scene = new TileScene(1) { Dock = DockStyle.Fill })
            {
                window.Controls.Add(scene);
                int over = 0;
                scene.PaintOver = g => { over++; g.FillRectangle(Brushes.Red, 0, 0, 4, 4); };
                window.Show();
                Assert.Equal(800, scene.Logo.Width);

                Bitmap before = Paint(scene);
                // The red square at the corner survives only if PaintOver draws after the scene.
                Assert.Equal(Color.Red.ToArgb(), before.GetPixel(1, 1).ToArgb());
                Assert.True(over > 0);

                scene.Start();
                // DoEvents lets the form's pending ticks and repaints run; 10 passes of 40 ms give
                // about 400 ms.
                for (int i = 0; i < 10; i++)
                {
                    Application.DoEvents();
                    Thread.Sleep(40);
                }
                Bitmap after = Paint(scene);
                bool moved = false;
                // Only the middle column, x = 160, is compared, stopping at the first pixel that
                // differs.
                for (int y = 0; y < after.Height && !moved; y++)
                    moved = after.GetPixel(160, y) != before.GetPixel(160, y);
                Assert.True(moved);
            }
        }
    }
}
