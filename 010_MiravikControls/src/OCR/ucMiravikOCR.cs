/*
 * Shows an image in a panel, set either by a caller through PasteImage or from the clipboard by
 * the button click handler; both paths scale it to fit with Zoom layout.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Miravik.Common;
using Sunny.UI;

namespace Miravik.Controls.OCR
{
    public partial class ucMiravikOCR: UserControl
    {
        public ucMiravikOCR()
        {
            InitializeComponent();
        }

        public void PasteImage(Bitmap image)
        {       
            // Unlike the clipboard path, this leaves the panel's hint text as it is.
            uiPnlImage.BackgroundImage = image;
            uiPnlImage.BackgroundImageLayout = ImageLayout.Zoom;
        }        

        private void uiPnlImage_Click(object sender, EventArgs e)
        {

        }

        private void uiBtnFill_Click(object sender, EventArgs e)
        {
            
        }

        private void uiBtnCopy_Click(object sender, EventArgs e)
        {

        }

        private void uiBtnClear_Click(object sender, EventArgs e)
        {
            // With no image on the clipboard, the previous background image stays, the hint text
            // is restored and an error box is shown.
            if (Clipboard.ContainsImage())
            {
                Image image = Clipboard.GetImage();
                uiPnlImage.BackgroundImage = image;
                // Clearing the hint text stops it from showing on top of the pasted image.
                uiPnlImage.Text = "";
                uiPnlImage.BackgroundImageLayout = ImageLayout.Zoom;
            }
            else
            {
                uiPnlImage.Text = "粘贴 ( Ctrl + V )，或 双击浏览本地文件";
                MessageBox.Show("剪贴板中没有图片", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
