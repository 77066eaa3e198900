/*
 * Sizes a dialog to 61.8% of the primary screen's width and height and centers it; on a 1920×1080
 * screen that gives 1186×667.
 */
using System.Drawing;
using System.Windows.Forms;


namespace Miravik.Controls.Utility
{
    public class MiravikDialogForm : Form
    {
        public MiravikDialogForm()
        {
            Rectangle sb = Screen.PrimaryScreen.Bounds;
            int dw = (int)(sb.Width * 0.618);
            int dh = (int)(sb.Height * 0.618);
            this.Size = new System.Drawing.Size(dw, dh);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Location = new System.Drawing.Point((sb.Width - dw) / 2, (sb.Height - dh) / 2);
        }
    }
}
