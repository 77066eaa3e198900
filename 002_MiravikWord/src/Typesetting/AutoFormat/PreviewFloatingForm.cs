/*
 * Shows a borderless, topmost window that displays one image file scaled to fit at a given screen
 * point, and hides it either at once or after a short delay. ShowPreview loads the image only when
 * the path differs from the last one shown, then replaces and disposes the previous image.
 * ScheduleHide restarts a 600 ms timer whose tick calls HidePreview. ShowPreview stops that timer
 * first, so asking for the preview again cancels a pending hide.
 */
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Miravik.Word.Typesetting.AutoFormat
{
    /// <summary>图片型排版项预览浮层。</summary>
    internal sealed class PreviewFloatingForm : Form
    {
        private readonly PictureBox _pictureBox;
        private readonly Timer _autoHideTimer;
        /// <summary>
        /// Path of the image now in the picture box, used to skip reloading when the same file is
        /// shown again; it is set only after a load succeeds.
        /// </summary>
        private string _currentImagePath;

        internal PreviewFloatingForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.White;
            Size = new Size(424, 600);

            _pictureBox = new PictureBox {
                Dock = DockStyle.Fill,
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.White
            };
            Controls.Add(_pictureBox);

            // Draws a 2-pixel grey frame inset from the edges so the whole stroke stays within the
            // borderless form.
            Paint += (s, e) => {
                using (var pen = new Pen(Color.FromArgb(180, 180, 180), 2f))
                    e.Graphics.DrawRectangle(pen, 1, 1, Width - 3, Height - 3);
            };

            _autoHideTimer = new Timer { Interval = 600 };
            // The timer stops itself in the tick, so each ScheduleHide call gives at most one
            // hide.
            _autoHideTimer.Tick += (s, e) => { _autoHideTimer.Stop(); HidePreview(); };
        }

        internal void ShowPreview(string imageAbsPath, Point screenLocation)
        {
            // A pending hide is cancelled before the path is checked, so a missing or empty path
            // leaves the form in its current state with the timer stopped.
            _autoHideTimer.Stop();
            if (string.IsNullOrEmpty(imageAbsPath) || !File.Exists(imageAbsPath))
                return;

            if (_currentImagePath != imageAbsPath)
            {
                try
                {
                    // The new image is loaded before the old one is disposed, so a load failure
                    // keeps the previous image and path; the catch then returns without moving or
                    // showing the form.
                    var img = Image.FromFile(imageAbsPath);
                    if (_pictureBox.Image != null)
                        _pictureBox.Image.Dispose();
                    _pictureBox.Image = img;
                    _currentImagePath = imageAbsPath;
                }
                catch
                {
                    return;
                }
            }

            Location = screenLocation;
            if (!Visible)
                Show();
        }

        internal void HidePreview()
        {
            _autoHideTimer.Stop();
            if (Visible)
                Hide();
        }

        internal void ScheduleHide()
        {
            _autoHideTimer.Stop();
            _autoHideTimer.Start();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _autoHideTimer?.Dispose();
                _pictureBox?.Image?.Dispose();
                _pictureBox?.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
