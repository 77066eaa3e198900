/*
 * Shows the default table style in a settings control. On load it fills the font list with
 * installed font families, then reads the "DefaultTable" section of the INI file through
 * IniFunction and shows the font name, font size and five colors, each color on its own swatch
 * panel. The five "choose color" buttons share one click handler, which finds the matching swatch
 * panel by name and recolors it from a color dialog.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Miravik.Common;

namespace Miravik.PowerPoint.Controls
{
    public partial class Setting_defaultTable : UserControl
    {
        public Setting_defaultTable()
        {
            InitializeComponent();
            Load += Setting_defaultTable_Load; // 绑定Load事件到UserControl
            // 将按钮的Click事件绑定到同一个处理方法
            buttonFontColor.Click += ButtonSetColor_Click;
            buttonHeaderBgColor.Click += ButtonSetColor_Click;
            buttonHeaderFontColor.Click += ButtonSetColor_Click;
            buttonGridLineColor.Click += ButtonSetColor_Click;
            buttonCellBgColor.Click += ButtonSetColor_Click;
        }

        private void Setting_defaultTable_Load(object sender, EventArgs e)
        {
            // The font list must be filled first, because the selection that follows can only pick
            // a name already in the list.
            FillFontComboBox(); // 填充字体名称下拉列表
            ApplyDefaultSettings(); // 应用默认设置到UI
        }

        private void FillFontComboBox()
        {
            var fonts = new System.Drawing.Text.InstalledFontCollection();
            foreach (var fontFamily in fonts.Families)
            {
                comboBoxFonts.Items.Add(fontFamily.Name);
            }
        }

        private void ApplyDefaultSettings()
        {
            string fontName = IniFunction.getString("DefaultTable", "FontName", "Calibri", IniFunction.FileName);
            string fontSize = IniFunction.getString("DefaultTable", "FontSize", "11", IniFunction.FileName);

            comboBoxFonts.SelectedItem = fontName; // 应用字体名称设置
            // Non-numeric text fails TryParse and leaves the designer's value of 20 in place.
            if (decimal.TryParse(fontSize, out decimal size))
            {
                numericUpDownFontSize.Value = size; // 应用字体大小设置
            }

            // 读取并应用颜色设置到Panel
            ApplyColorToPanel("FontColor", panelFontColor);
            ApplyColorToPanel("HeaderBgColor", panelHeaderBgColor);
            ApplyColorToPanel("HeaderFontColor", panelHeaderFontColor);
            ApplyColorToPanel("GridLineColor", panelGridLineColor);
            ApplyColorToPanel("CellBgColor", panelCellBgColor);
        }
        // 从INI文件中读取颜色，并应用到指定的panel
        private void ApplyColorToPanel(string settingName, Panel panel)
        {
            // A missing key falls back to the text "0,0,0", which goes through the same parser as
            // a stored value.
            string colorString = IniFunction.getString("DefaultTable", settingName, "0,0,0", IniFunction.FileName);
            Color color = ColorHelper.ParseColorFromString(colorString);
            panel.BackColor = color;
        }
        // 按钮点击统一事件处理器
        private void ButtonSetColor_Click(object sender, EventArgs e)
        {
            if (sender is Button clickedButton)
            {
                // Substring(6) removes "button", so "buttonHeaderBgColor" becomes
                // "panelHeaderBgColor". Find searches recursively because the panels sit inside
                // the group boxes.
                string panelName = "panel" + clickedButton.Name.Substring(6); // 按钮的名字和对应的Panel名字规则一致，去掉"button"前缀
                if (this.Controls.Find(panelName, true).FirstOrDefault() is Panel panel)
                {
                    if (colorDialog.ShowDialog() == DialogResult.OK)
                    {
                        panel.BackColor = colorDialog.Color;
                        // Only red, green and blue are written, in the same comma layout as the
                        // "0,0,0" default; alpha is dropped.
                        string colorString = $"{colorDialog.Color.R},{colorDialog.Color.G},{colorDialog.Color.B}";
                    }
                }
            }
        }
    }
}
