/*
 * Lets the user pick one color from the screen. The whole virtual screen is captured to a bitmap
 * and shown in a borderless topmost window covering it, and a magnifier with the hex value follows
 * the mouse. ShowColorPickerSafe makes sure the window runs on an STA thread, Pick captures the
 * screen and shows the window modally, and PickerForm reports the clicked pixel through
 * PickedColor. Every failure or cancel ends as null.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Windows.Forms;
using Miravik.Common;

namespace Miravik.Mix.Controls
{
    /// <summary>
    /// 屏幕取色：截下整个屏幕铺满显示，鼠标处显示放大镜和颜色值，单击取色，Esc 或右键取消。
    /// </summary>
    public static class ScreenColorPicker
    {
        /// <summary>
        /// 取一个屏幕颜色；取消或失败时返回 null。不在 STA 线程上调用时在新的 STA 线程上显示取色窗口。
        /// </summary>
        /// <param name="magnifierSize">放大镜边长（像素）</param>
        /// <param name="zoom">放大倍数</param>
        public static Color? ShowColorPickerSafe(int magnifierSize = 120, int zoom = 3)
        {
            try
            {
                // A WinForms dialog needs an STA thread; when the caller is already on one, the
                // picker runs directly.
                if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
                {
                    return Pick(magnifierSize, zoom);
                }
                Color? picked = null;
                Exception error = null;
                // Otherwise a new STA thread shows the picker while the caller blocks on Join
                // until it ends. The picked color and any exception come back through captured
                // locals.
                var thread = new Thread(() =>
                {
                    try { picked = Pick(magnifierSize, zoom); }
                    catch (Exception ex) { error = ex; }
                });
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                thread.Join();
                // The thread's exception is rethrown here so it reaches the shared
                // log-and-return-null path below.
                if (error != null) throw error;
                return picked;
            }
            catch (Exception ex)
            {
                LogHelper.Error("屏幕取色失败: " + ex.Message, ex);
                return null;
            }
        }

        /// <summary>颜色转为 #RRGGBB。</summary>
        public static string ColorToHex(Color color)
        {
            // Alpha is dropped; for example, R 255, G 128, B 0 gives #FF8000.
            return $"#{color.R:X2}{color.G:X2}{color.B:X2}";
        }

        private static Color? Pick(int magnifierSize, int zoom)
        {
            // VirtualScreen spans all monitors and may start at negative coordinates. Copying from
            // its origin to bitmap point 0,0 makes bitmap pixel (x, y) match client point (x, y),
            // because the borderless form is placed on the same bounds.
            Rectangle bounds = SystemInformation.VirtualScreen;
            using (var screen = new Bitmap(bounds.Width, bounds.Height))
            {
                using (Graphics g = Graphics.FromImage(screen))
                {
                    g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
                }
                // Magnifier size is raised to at least 20 and zoom to at least 1, so the division
                // in OnPaint has a non-zero divisor.
                using (var form = new PickerForm(screen, bounds, Math.Max(20, magnifierSize), Math.Max(1, zoom)))
                {
                    return form.ShowDialog() == DialogResult.OK ? form.PickedColor : (Color?)null;
                }
            }
        }

        private sealed class PickerForm : Form
        {
            private readonly Bitmap screen;
            private readonly int magnifierSize;
            private readonly int zoom;
            /// <summary>
            /// Last mouse position in client coordinates. It starts at 0,0, so the magnifier shows
            /// at the top-left until the mouse first moves.
            /// </summary>
            private Point cursor;

            public Color? PickedColor { get; private set; }

            public PickerForm(Bitmap screen, Rectangle bounds, int magnifierSize, int zoom)
            {
                this.screen = screen;
                this.magnifierSize = magnifierSize;
                this.zoom = zoom;
                FormBorderStyle = FormBorderStyle.None;
                StartPosition = FormStartPosition.Manual;
                Bounds = bounds;
                TopMost = true;
                ShowInTaskbar = false;
                // KeyPreview lets Escape reach OnKeyDown whichever control has focus.
                KeyPreview = true;
                Cursor = Cursors.Cross;
                DoubleBuffered = true;
                BackgroundImage = screen;
                BackgroundImageLayout = ImageLayout.None;
            }

            protected override void OnMouseMove(MouseEventArgs e)
            {
                base.OnMouseMove(e);
                cursor = e.Location;
                Invalidate();
            }

            protected override void OnMouseClick(MouseEventArgs e)
            {
                base.OnMouseClick(e);
                // Setting DialogResult closes the modal form. Only a left click inside the
                // captured image picks a color; a right or middle click, or a point outside,
                // cancels.
                if (e.Button == MouseButtons.Left && e.X >= 0 && e.Y >= 0 && e.X < screen.Width && e.Y < screen.Height)
                {
                    PickedColor = screen.GetPixel(e.X, e.Y);
                    DialogResult = DialogResult.OK;
                }
                else
                {
                    DialogResult = DialogResult.Cancel;
                }
            }

            protected override void OnKeyDown(KeyEventArgs e)
            {
                base.OnKeyDown(e);
                if (e.KeyCode == Keys.Escape) DialogResult = DialogResult.Cancel;
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                if (cursor.X < 0 || cursor.Y < 0 || cursor.X >= screen.Width || cursor.Y >= screen.Height) return;

                // 放大镜放在鼠标右下方，靠近屏幕边缘时换到另一侧
                int left = cursor.X + 16, top = cursor.Y + 16;
                // Near an edge the magnifier flips to the other side. For example, with width
                // 1920, size 120 and cursor x 1850, left 1866 plus 120 exceeds 1920, so left
                // becomes 1850 − 16 − 120 = 1714. The vertical check adds 20 for the hex label
                // under the magnifier.
                if (left + magnifierSize > Width) left = cursor.X - 16 - magnifierSize;
                if (top + magnifierSize + 20 > Height) top = cursor.Y - 16 - magnifierSize - 20;
                var target = new Rectangle(left, top, magnifierSize, magnifierSize);
                // The source square is magnifierSize / zoom pixels, centered on the cursor. For
                // example, 120 / 3 = 40, copied from (x − 20, y − 20) and scaled up 3 times. Any
                // part that falls outside the bitmap leaves the black fill visible.
                int sourceSize = Math.Max(1, magnifierSize / zoom);
                var source = new Rectangle(cursor.X - sourceSize / 2, cursor.Y - sourceSize / 2, sourceSize, sourceSize);

                // Nearest-neighbor keeps each screen pixel a sharp block, and the half-pixel
                // offset keeps the blocks aligned with the source grid.
                e.Graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
                e.Graphics.PixelOffsetMode = PixelOffsetMode.Half;
                e.Graphics.FillRectangle(Brushes.Black, target);
                e.Graphics.DrawImage(screen, target, source, GraphicsUnit.Pixel);
                e.Graphics.DrawRectangle(Pens.Black, target);
                int center = magnifierSize / 2;
                // A zoom-sized red square at the magnifier center marks the sampled pixel; for
                // example, size 120 and zoom 3 draw a 3×3 box at offset 59,59.
                e.Graphics.DrawRectangle(Pens.Red, left + center - zoom / 2, top + center - zoom / 2, zoom, zoom);

                // The label shows the exact pixel under the cursor, the same value a left click
                // would pick.
                Color color = screen.GetPixel(cursor.X, cursor.Y);
                var label = new Rectangle(left, top + magnifierSize, magnifierSize, 20);
                e.Graphics.FillRectangle(Brushes.White, label);
                e.Graphics.DrawRectangle(Pens.Black, label);
                e.Graphics.DrawString(ColorToHex(color), Font, Brushes.Black, label.X + 4, label.Y + 3);
            }
        }
    }
}
