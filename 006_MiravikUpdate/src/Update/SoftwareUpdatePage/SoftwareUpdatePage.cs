/*
 * Shows a fixed-size dialog that reports whether a newer package is available for the installed
 * product. If one is, it downloads the package, checks it against a published SHA-256 value,
 * closes the matching Office or WPS processes and unzips the package over the install folder. The
 * constructor resolves the product key and stores the update record in the static _config;
 * Form1_Load fills the labels from it, and a null _config means there is nothing to install. The
 * update button runs BtnDown_Click, DownFile and the two WebClient callbacks in that order, ending
 * in OnDownloadCompletedSuccessfully. The remind button instead writes a next-prompt date to the
 * INI file and closes the window.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.AccessControl;
using System.Windows.Forms;
using Sunny.UI;

namespace Miravik.Update.Update.SoftwareUpdatePage
{
    public class SoftwareUpdatePage : Form
    {
        /// <summary>
        /// Palette shared by ConfigureButton, the section borders and the labels; the primary blue
        /// fills the main button and becomes the hover and border color of the secondary one.
        /// </summary>
        private static readonly Color PrimaryColor = Color.FromArgb(64, 158, 255);
        private static readonly Color PrimaryHoverColor = Color.FromArgb(51, 126, 204);
        private static readonly Color PrimaryTextColor = Color.FromArgb(48, 49, 51);
        private static readonly Color RegularTextColor = Color.FromArgb(96, 98, 102);
        private static readonly Color SecondaryTextColor = Color.FromArgb(144, 147, 153);
        private static readonly Color BorderColor = Color.FromArgb(228, 231, 237);
        private static readonly Color LightBorderColor = Color.FromArgb(235, 238, 245);
        private static readonly Color ExtraLightColor = Color.FromArgb(242, 246, 252);

        /// <summary>
        /// Strips a "bin\Debug\" segment and maps a "\pack" folder to "\EvvoTec", so a
        /// base directory of "D:\src\pack\bin\Debug\" becomes "D:\src\EvvoTec\". Every
        /// install path in this window is derived from this value.
        /// </summary>
        public static readonly string CurrentPath = AppDomain.CurrentDomain.BaseDirectory.Replace("bin\\Debug\\", "").Replace("\\pack", "\\EvvoTec");
        /// <summary>
        /// Set only in OnDownloadCompletedSuccessfully to the parent of InstallRoot; it is the
        /// folder opened in Explorer when the package FileType is "1". Being static, it is shared
        /// by every instance.
        /// </summary>
        private static string newPath = string.Empty;
        /// <summary>
        /// Holds "V" plus the local version name; Form1_Load appends it to the window title.
        /// </summary>
        private string Version;
        /// <summary>
        /// Zip path used while verifying and unzipping; it equals what UpdateZipPath returns for
        /// this window.
        /// </summary>
        private static string path = string.Empty;
        /// <summary>
        /// A new GUID in "N" format (32 hex digits, no hyphens), fixed for the window's lifetime so
        /// every UpdateZipPath call in this instance names the same zip file.
        /// </summary>
        private readonly string downloadId;
        /// <summary>
        /// Filled by DownFile from the .sha256 file before the zip download starts, then passed to
        /// VerifyPackage once the download completes.
        /// </summary>
        private string expectedPackageHash;

        #region  判断配置信息是否有更新
        /// <summary>
        /// True when the configuration lookup recorded an error text; Form1_Load uses it to tell
        /// "check failed" apart from "already up to date" when _config is null.
        /// </summary>
        public bool HasUpdateCheckError => !string.IsNullOrEmpty(LocaleConfigurationFile.UpdateCheckError);

        /// <summary>
        /// Static update record, overwritten by each constructed window; null means no update is
        /// offered, and HasUpdate, Form1_Load and both button handlers read it.
        /// </summary>
        public static Miravik.Common.UpdateConfiguration _config;

        public bool HasUpdate => _config != null;
        #endregion

        /// <summary>
        /// 初始化窗体并读取产品的版本与更新配置。
        /// </summary>
        /// <param name="name">从 handler 传入的产品显示名。</param>
        public SoftwareUpdatePage(string name = "易造价")
        {
            // The id is created first so that UpdateZipPath already names a stable file before
            // anything else runs.
            downloadId = Guid.NewGuid().ToString("N");
            // Must run before InitializeModernLayout, which restyles and reparents the controls
            // created here.
            InitializeComponent();
            InitializeModernLayout();
            // Every lookup below is keyed by this resolved product key rather than by the display
            // name passed in.
            string productKey = LocaleConfigurationFile.ResolveInstalledProductKey(name);
            Version = "V" + LocaleConfigurationFile.LocalVersionName(productKey);
            Common.MiravikInfo.ProductKey = productKey;
            Common.MiravikInfo.ProductName = LocaleConfigurationFile.ProductKeyToDisplayName(productKey);
            // SnoozeUpdatePrompt later writes its keys to this INI file, so the path must be set
            // before the window is shown.
            Miravik.Common.IniFunction.FileName = Common.MiravikInfo.CurrentPath + "\\AppConfig.ini";
            _config = LocaleConfigurationFile.PluginByProductKey(productKey);
            // Clears the placeholder text set in InitializeComponent; progress text appears only
            // once a download reports progress.
            lblMessage.Text = string.Empty;
        }

        /// <summary>
        /// 延用设计器中按产品拆分的控件，并套用 Element Plus 形状的浅色界面规范。
        /// </summary>
        private void InitializeModernLayout()
        {
            // Paired with ResumeLayout(false) at the end so docking is computed once, after all
            // panels and controls are in place.
            SuspendLayout();

            var baseFont = new Font("Microsoft YaHei UI", 9F, FontStyle.Regular, GraphicsUnit.Point, 134);
            var titleFont = new Font("Microsoft YaHei UI", 11F, FontStyle.Bold, GraphicsUnit.Point, 134);
            var sectionTitleFont = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold, GraphicsUnit.Point, 134);

            // With scaling off, the pixel positions and sizes below are used exactly as written,
            // independent of the form font.
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new Size(620, 440);
            BackColor = Color.White;
            ForeColor = PrimaryTextColor;
            Font = baseFont;
            Padding = new Padding(0);

            var headerPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 58,
                BackColor = Color.White
            };
            // The header draws its own one-pixel divider along its bottom edge on every repaint.
            headerPanel.Paint += (sender, args) => DrawBottomBorder(args.Graphics, headerPanel.ClientRectangle);

            var contentPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                Padding = new Padding(20, 18, 20, 10)
            };

            var footerPanel = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 64,
                BackColor = Color.White
            };
            footerPanel.Paint += (sender, args) => DrawTopBorder(args.Graphics, footerPanel.ClientRectangle);

            // Clears the designer placements before the same controls are reattached to the new
            // panels. Docking is laid out from the last-added control backwards, so adding the
            // Fill panel first lets the footer and header claim their edges before it takes the
            // remaining space.
            Controls.Clear();
            Controls.Add(contentPanel);
            Controls.Add(footerPanel);
            Controls.Add(headerPanel);

            // This title is replaced with the product name in Form1_Load.
            label2.AutoSize = false;
            label2.Location = new Point(20, 10);
            label2.Size = new Size(360, 22);
            label2.Font = titleFont;
            label2.ForeColor = PrimaryTextColor;
            label2.BackColor = Color.White;
            label2.Text = "软件更新";

            label3.AutoSize = false;
            label3.Location = new Point(20, 32);
            label3.Size = new Size(560, 20);
            label3.Font = baseFont;
            label3.ForeColor = RegularTextColor;
            label3.BackColor = Color.White;

            headerPanel.Controls.Add(label2);
            headerPanel.Controls.Add(label3);

            // The release-notes box spans y 18 to 216; the progress section starts at y 228,
            // leaving a 12-pixel gap between the two.
            var releaseNoteSection = CreateSectionPanel(new Point(20, 18), new Size(580, 198));
            label1.AutoSize = false;
            label1.Location = new Point(16, 13);
            label1.Size = new Size(220, 22);
            label1.Font = sectionTitleFont;
            label1.ForeColor = PrimaryTextColor;
            label1.BackColor = Color.White;
            label1.Text = "发布说明";

            // The width of 548 is the section width of 580 minus 16 pixels of margin on each side;
            // the other inner controls use the same width.
            textBox1.Location = new Point(16, 42);
            textBox1.Size = new Size(548, 138);
            textBox1.Font = baseFont;
            textBox1.ForeColor = PrimaryTextColor;
            textBox1.BackColor = Color.White;
            textBox1.BorderStyle = BorderStyle.None;
            textBox1.ScrollBars = ScrollBars.Vertical;
            textBox1.ReadOnly = true;
            textBox1.TabStop = false;

            releaseNoteSection.Controls.Add(label1);
            releaseNoteSection.Controls.Add(textBox1);
            contentPanel.Controls.Add(releaseNoteSection);

            var progressSection = CreateSectionPanel(new Point(20, 228), new Size(580, 68));
            label4.AutoSize = false;
            label4.Location = new Point(16, 14);
            label4.Size = new Size(548, 18);
            label4.Font = baseFont;
            label4.ForeColor = RegularTextColor;
            label4.BackColor = Color.White;
            label4.AutoEllipsis = true;

            progressBar1.Location = new Point(16, 42);
            progressBar1.Size = new Size(548, 10);
            // Stays hidden until DownFile has fetched the hash and is about to start the zip
            // download.
            progressBar1.Visible = false;

            lblMessage.AutoSize = false;
            lblMessage.Location = new Point(16, 52);
            lblMessage.Size = new Size(548, 16);
            lblMessage.Font = baseFont;
            lblMessage.ForeColor = SecondaryTextColor;
            lblMessage.BackColor = Color.White;

            progressSection.Controls.Add(label4);
            progressSection.Controls.Add(progressBar1);
            progressSection.Controls.Add(lblMessage);
            contentPanel.Controls.Add(progressSection);

            ConfigureButton(uiButton1, primary: false);
            uiButton1.Location = new Point(310, 16);
            uiButton1.Size = new Size(130, 32);
            uiButton1.Text = "稍后提醒我";
            // The snooze menu is built here; uiButton1_Click rebuilds it if it is still null.
            InitializeRemindMenu();

            ConfigureButton(uiButton2, primary: true);
            uiButton2.Location = new Point(456, 16);
            // The text comes from the designer ("立即更新"); the download error path later changes it
            // to a retry caption.
            uiButton2.Size = new Size(144, 32);

            footerPanel.Controls.Add(uiButton1);
            footerPanel.Controls.Add(uiButton2);

            ResumeLayout(false);
        }

        /// <summary>
        /// Creates a white panel with a one-pixel gray border. The border is drawn on Paint, and
        /// the panel invalidates itself on Resize so the whole outline is redrawn at the new size.
        /// </summary>
        private static Panel CreateSectionPanel(Point location, Size size)
        {
            var panel = new Panel
            {
                Location = location,
                Size = size,
                BackColor = Color.White,
                BorderStyle = BorderStyle.None
            };
            panel.Paint += (sender, args) =>
            {
                var borderRect = panel.ClientRectangle;
                // DrawRectangle with a one-pixel pen covers the right and bottom edge pixels too,
                // so shrinking by one keeps them inside; a 580x198 panel draws its outline from 0
                // to 579 and 0 to 197.
                borderRect.Width -= 1;
                borderRect.Height -= 1;
                using (var pen = new Pen(BorderColor))
                {
                    args.Graphics.DrawRectangle(pen, borderRect);
                }
            };
            panel.Resize += (sender, args) => panel.Invalidate();

            return panel;
        }

        /// <summary>
        /// Builds the three snooze choices of 7, 30 and 90 days. Each choice calls
        /// SnoozeUpdatePrompt with its own number of days.
        /// </summary>
        private void InitializeRemindMenu()
        {
            remindMenu = new ContextMenuStrip
            {
                Font = Font,
                ShowImageMargin = false
            };
            remindMenu.Items.Add(CreateRemindMenuItem("7天内不提示", 7));
            remindMenu.Items.Add(CreateRemindMenuItem("30天内不提示", 30));
            remindMenu.Items.Add(CreateRemindMenuItem("90天内不提示", 90));
        }

        private ToolStripMenuItem CreateRemindMenuItem(string text, int days)
        {
            // The lambda captures days separately for each item, so each menu entry snoozes for
            // its own period.
            return new ToolStripMenuItem(text, null, (sender, args) => SnoozeUpdatePrompt(days));
        }

        /// <summary>
        /// A primary button is filled blue with white text and darkens on hover and press.
        /// Otherwise the button is white with a gray border, and its border and text turn blue on
        /// hover.
        /// </summary>
        private static void ConfigureButton(UIButton button, bool primary)
        {
            button.Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Regular, GraphicsUnit.Point, 134);
            button.Radius = 4;
            button.Style = UIStyle.Custom;
            button.Cursor = Cursors.Hand;
            button.FillColor = primary ? PrimaryColor : Color.White;
            button.FillColor2 = primary ? PrimaryColor : Color.White;
            button.FillHoverColor = primary ? PrimaryHoverColor : ExtraLightColor;
            button.FillPressColor = primary ? PrimaryHoverColor : LightBorderColor;
            button.RectColor = primary ? PrimaryColor : BorderColor;
            button.RectHoverColor = primary ? PrimaryHoverColor : PrimaryColor;
            button.RectPressColor = primary ? PrimaryHoverColor : PrimaryColor;
            button.ForeColor = primary ? Color.White : PrimaryTextColor;
            button.ForeHoverColor = primary ? Color.White : PrimaryColor;
            button.ForePressColor = primary ? Color.White : PrimaryColor;
        }

        private static void DrawBottomBorder(Graphics graphics, Rectangle bounds)
        {
            using (var pen = new Pen(LightBorderColor))
            {
                // Rectangle.Bottom is one past the last row, so for the 58-pixel header the line
                // is drawn at y 57.
                graphics.DrawLine(pen, bounds.Left, bounds.Bottom - 1, bounds.Right, bounds.Bottom - 1);
            }
        }

        private static void DrawTopBorder(Graphics graphics, Rectangle bounds)
        {
            using (var pen = new Pen(LightBorderColor))
            {
                graphics.DrawLine(pen, bounds.Left, bounds.Top, bounds.Right, bounds.Top);
            }
        }

        /// <summary>
        /// 易造价安装目录经标准化后不包含末尾路径分隔符。
        /// </summary>
        private static string InstallRoot
        {
            get
            {
                // DirectoryInfo.FullName normalizes CurrentPath to an absolute path before the
                // trailing separators are trimmed.
                var directory = new DirectoryInfo(CurrentPath).FullName;
                // Trailing separators are trimmed so that Path.GetDirectoryName returns the
                // parent. For example, "C:\A\EvvoTec\" becomes "C:\A\EvvoTec",
                // and its parent is "C:\A".
                return directory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
        }

        /// <summary>
        /// 下载包保存在系统临时目录，避免写入旧版的当前执行目录。
        /// </summary>
        private string UpdateZipPath
        {
            get
            {
                // The folder lives under the user's temp directory; CreateDirectory does nothing
                // if it already exists, so each read of this property can call it.
                var updateDirectory = Path.Combine(Path.GetTempPath(), "MiravikUpdate");
                Directory.CreateDirectory(updateDirectory);
                // With the fixed downloadId this yields, for example, "%TEMP%\MiravikUpdate\<32
                // hex digits>.zip", the same path every time within one window.
                return Path.Combine(updateDirectory, $"{downloadId}.zip");
            }
        }

        /// <summary>
        /// 窗体加载时，进行页面赋值处理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Form1_Load(object sender, EventArgs e)
        {
            // Shows the raw CurrentPath, which may still end with a separator, unlike InstallRoot.
            label4.Text = "安装路径：" + CurrentPath;
            string vr = Version;
            this.Text = Common.MiravikInfo.ProductName + vr;
            label2.Text = Common.MiravikInfo.ProductName + " 更新";

            // With no update record both buttons are hidden, so closing the window is the only
            // action left; the text box shows either the stored error text or a fixed up-to-date
            // message.
            if (_config == null)
            {
                label3.Text = HasUpdateCheckError ? "无法安全检查更新，请检查更新服务配置。" : "当前版本已是最新版本，无需处理。";
                textBox1.Text = HasUpdateCheckError ? LocaleConfigurationFile.UpdateCheckError : "当前版本已是最新版本。";
                uiButton1.Visible = false;
                uiButton2.Visible = false;
                progressBar1.Visible = false;
            }
            else
            {
                label3.Text = $"发现{Common.MiravikInfo.ProductName}版本更新，请更新至{_config.Version}版本，体验最新改进。";
                progressBar1.Visible = false;
                // Appends to the text box, which holds no text at this point, so only the release
                // notes appear.
                textBox1.Text += _config.UpdateDescription; //展示更新的信息
            }
            // Runs after the text is set, since the scroll-bar choice depends on the measured text
            // height.
            CheckScrollVisibility();
            Control.CheckForIllegalCrossThreadCalls = false;
        }
        

        /// <summary>
        /// 点击版本更新，进行数据下载更新
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BtnDown_Click(object sender, EventArgs e)
        {
            // An update record without a version is treated the same as no update.
            if (_config != null && !string.IsNullOrEmpty(_config.Version))
            {
                string updates;
                try
                {
                    // The package URI is built before the user is asked to confirm; if building it
                    // throws, the message is shown and nothing is downloaded.
                    updates = Common.SecureUpdateClient.GetPackageUri(
                        Common.MiravikInfo.Domain,
                        _config.UpdateFiles).AbsoluteUri;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, Common.MiravikInfo.ProductName);
                    return;
                }

                // The confirmation warns that Office and WPS will be closed; answering No leaves
                // the window unchanged.
                if (MessageBox.Show("更新包通过安全校验后会关闭当前的 Office 与 WPS，请先保存文件。\n是否现在更新？",
                    "确认更新", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    // If the install folder is missing, the only trace is a console line, and the
                    // buttons stay visible.
                    if (!Directory.Exists(InstallRoot))
                    {
                        Console.WriteLine($"指定的目录: {InstallRoot} 不存在!");
                        return;
                    }

                    // Both buttons are hidden so a second download cannot start; every failure
                    // path shows them again.
                    uiButton1.Visible = false;
                    uiButton2.Visible = false;
                    DownFile(updates, UpdateZipPath);
                }
            }
            else
            {
                MessageBox.Show("当前的版本已是最新版本", Common.MiravikInfo.ProductName);
                return;
            }
        }

        /// <summary>
        /// 为 Users 组授予指定文件的完全控制权限
        /// </summary>
        /// <param name="filePath"></param>
        public static void SetFullControlForAllUsers(string filePath)
        {
            // Reads the file's current ACL, adds an Allow FullControl rule for the "Users" group
            // and writes the ACL back, keeping any existing rules.
            FileInfo fileInfo = new FileInfo(filePath);

            // 获取当前文件的访问控制列表（ACL）
            FileSecurity fileSecurity = fileInfo.GetAccessControl();

            // 授予所有用户完全控制权限
            fileSecurity.AddAccessRule(new FileSystemAccessRule("Users", FileSystemRights.FullControl, AccessControlType.Allow));

            // 将更新后的ACL应用到文件
            fileInfo.SetAccessControl(fileSecurity);
        }

        /// <summary>
        /// 下载升级包
        /// </summary>
        /// <param name="url"></param>
        /// <param name="fileName"></param>
        private async void DownFile(string url, string fileName)
        {
            // Declared outside the try so the catch block can dispose a client that was created
            // before the failure.
            Common.SecureUpdateClient client = null;
            try
            {
                // Removes a leftover file at the same temp path so the new download starts from
                // nothing.
                if (File.Exists(fileName))
                {
                    File.Delete(fileName);
                }

                client = new Common.SecureUpdateClient(Common.MiravikInfo.Domain);
                // The hash is fetched first from the package URL plus ".sha256" (for example
                // "…/pkg.zip" becomes "…/pkg.zip.sha256"); if fetching or parsing throws, the zip
                // itself is never requested.
                expectedPackageHash = Common.SecureUpdateClient.ParseSha256(
                    await client.DownloadStringTaskAsync(new Uri(url + ".sha256")));
                progressBar1.Visible = true;
                // The handlers are attached before DownloadFileAsync starts so that no progress or
                // completion event is missed.
                client.DownloadFileCompleted += Client_DownloadFileCompleted;
                client.DownloadProgressChanged += Client_DownloadProgressChanged;
                // Returns at once; the outcome arrives in Client_DownloadFileCompleted, which also
                // disposes the client. The catch below only sees errors raised before or while the
                // download starts.
                client.DownloadFileAsync(new Uri(url), fileName);
            }
            catch (Exception ex)
            {
                // Disposes the client, removes any partial file and shows the buttons again so the
                // user can retry or snooze.
                client?.Dispose();
                DeleteDownload();
                uiButton1.Visible = true;
                uiButton2.Visible = true;

                Miravik.Common.LogHelper.Info(ex.Message);
                Miravik.Common.LogHelper.Info(ex.StackTrace);

                MessageBox.Show(ex.Message + "\n更新未执行，请检查 HTTPS 更新服务及同名 .zip.sha256 文件，或到官网（https://www.vendor-site.example/channels/310.html）下载安装包。", Common.MiravikInfo.ProductName);
                return;
            }
        }

        /// <summary>
        /// 下载进程
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Client_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // ProgressBar throws if Value leaves the Minimum to Maximum range, so the percentage
            // is clamped to 0 through 100 before it is assigned.
            progressBar1.Minimum = 0;
            progressBar1.Maximum = 100;
            progressBar1.Value = Math.Max(0, Math.Min(100, e.ProgressPercentage));
            lblMessage.Text = "正在检查和合并更新..." + e.ProgressPercentage.ToString() + "%";
        }

        /// <summary>
        /// 下载完成后
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Client_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            (sender as WebClient)?.Dispose();

            // A cancelled download resets the button caption, removes the partial file and shows
            // the buttons again.
            if (e.Cancelled)
            {
                lblMessage.Text = "下载已取消。";
                uiButton2.Text = "立即更新";
                DeleteDownload();
                uiButton1.Visible = true;
                uiButton2.Visible = true;
                MessageBox.Show("下载已取消。");
                return;
            }
            // On a network or server error the button caption changes to a retry caption and the
            // partial file is removed; the error is only logged, with no message box.
            if (e.Error != null)
            {
                lblMessage.Text = "下载失败，请检查网络或稍后重试。";
                uiButton2.Text = "重新更新";
                uiButton1.Visible = true;
                uiButton2.Visible = true;
                DeleteDownload();
                Miravik.Common.LogHelper.Info("下载失败: " + e.Error.Message);
                return;
            }
            Miravik.Common.LogHelper.Info("下载完成，开始解压...");
            // Only a download that was neither cancelled nor failed reaches verification and
            // installation.
            OnDownloadCompletedSuccessfully();
        }


        /// <summary>
        /// 文件下载完成后进行操作
        /// </summary>
        private void OnDownloadCompletedSuccessfully()
        {
            try
            {
                // For an InstallRoot of "C:\A\EvvoTec" this gives "C:\A".
                newPath = Path.GetDirectoryName(InstallRoot); //获取对应文件的路径
                path = UpdateZipPath;

                // The hash check runs before any process is closed or file is overwritten, so a
                // mismatch throws into the catch with the install folder untouched.
                Common.SecureUpdateClient.VerifyPackage(path, expectedPackageHash);

                // The matching Office and WPS processes are closed first so that unzipping can
                // overwrite files they may hold open.
                KillRelatedProcesses(Common.MiravikInfo.ProductName);

                // Extracts the package straight into InstallRoot, over the existing files.
                Miravik.Common.ZipHelper.UnZip(path, InstallRoot, "", true); //执行解压压缩操作
                File.Delete(path);
                Common.ObsoleteHtmlCleanupHelper.Cleanup(InstallRoot);
                Miravik.Mix.Common.StaleXlaRegistryCleanupHelper.Cleanup();
                // The registration helper runs only after extraction, so it is the newly unzipped
                // copy that runs.
                RunXllAddinRegistration();
                // FileType "1" means the package must be installed by hand, so Explorer opens the
                // parent folder; any other value is treated as already installed in place.
                if (_config.FileType == "1")
                {
                    DialogResult dialogResult = MessageBox.Show("下载完毕，即将打开对应文件夹，请自行运行对应安装包");

                    Process.Start("explorer.exe", newPath);

                    if (dialogResult == DialogResult.OK)
                        Close();
                }
                else
                {
                    DialogResult dialogResult = MessageBox.Show("更新完毕，请重新打开使用对应的office" + "软件或者是WPS来查看效果", Common.MiravikInfo.ProductName);
                    if (dialogResult == DialogResult.OK)
                        Close();
                }

            }
            catch (Exception ex)
            {
                // The buttons are shown again so the user can retry the update or snooze it.
                lblMessage.Text = "更新失败，请联系管理员";
                uiButton1.Visible = true;
                uiButton2.Visible = true;
                MessageBox.Show(ex.Message + "\n更新已停止，请到官网（https://www.vendor-site.example/channels/310.html）下载安装包。", Common.MiravikInfo.ProductName);
            }
            finally
            {
                // 确保临时zip文件被删除（无论成功或失败）
                DeleteDownload();
            }
        }

        /// <summary>
        /// 删除临时下载文件
        /// </summary>
        private void DeleteDownload()
        {
            // Errors are logged and swallowed, so this can run inside catch and finally blocks
            // without raising a new exception.
            try
            {
                if (File.Exists(UpdateZipPath))
                {
                    File.Delete(UpdateZipPath);
                }
            }
            catch (Exception ex)
            {
                Miravik.Common.LogHelper.Info("清理更新下载文件失败：" + ex.Message);
            }
        }

        /// <summary>
        /// 覆盖解压后由易造价自有进程注册函数和批注开关。
        /// </summary>
        private static void RunXllAddinRegistration()
        {
            try
            {
                // Looks for the helper next to the unzipped files; a missing helper is logged and
                // skipped, and the update still counts as done.
                string helperPath = Path.Combine(InstallRoot, "EAxllAddin.exe");
                if (!File.Exists(helperPath))
                {
                    Miravik.Common.LogHelper.Info("EAxllAddin.exe not found: " + helperPath);
                    return;
                }

                // The helper runs directly, without the shell and without a console window, in the
                // install folder.
                var psi = new ProcessStartInfo
                {
                    FileName = helperPath,
                    WorkingDirectory = InstallRoot,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using (var process = Process.Start(psi))
                {
                    if (process != null)
                    {
                        // Waits at most 10000 ms; on timeout it only logs, and the helper keeps
                        // running after this method returns.
                        if (process.WaitForExit(10000))
                        {
                            Miravik.Common.LogHelper.Info("EAxllAddin.exe finished, exitCode=" + process.ExitCode);
                        }
                        else
                        {
                            Miravik.Common.LogHelper.Info("EAxllAddin.exe still running after timeout.");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Miravik.Common.LogHelper.Info("Run EAxllAddin.exe failed: " + ex.Message);
            }
        }

        /// <summary>
        /// 处理"稍后提醒"按钮：弹出菜单，选择后在对应天数内不再提示更新。
        /// </summary>
        private void uiButton1_Click(object sender, EventArgs e)
        {
            // With no update to postpone, the button simply closes the window.
            if (_config == null || string.IsNullOrEmpty(_config.Version))
            {
                Close();
                return;
            }

            if (remindMenu == null)
            {
                InitializeRemindMenu();
            }

            // A negative Y offset equal to the menu's preferred height places the menu's bottom
            // edge on the button's top edge, so it opens above the button.
            remindMenu.Show(uiButton1, new Point(0, -remindMenu.PreferredSize.Height));
        }

        private void SnoozeUpdatePrompt(int days)
        {
            // Zero or negative days write nothing; the menu only ever passes 7, 30 or 90.
            if (days <= 0)
            {
                return;
            }

            Miravik.Common.IniFunction.writeString("SoftwareUpdate", "Automatic_Update", "True", Miravik.Common.IniFunction.FileName);

            // DateTime.Today is midnight, so a 7-day snooze chosen at any hour is stored as that
            // date plus 7 days at "00:00:00".
            var nextPrompt = DateTime.Today.AddDays(days);
            Miravik.Common.IniFunction.writeString("SoftwareUpdate", "LocalDateTime_Update",
                nextPrompt.ToString("yyyy-MM-dd HH:mm:ss"), Miravik.Common.IniFunction.FileName);
            Miravik.Common.LogHelper.Info($"Update prompt snoozed for {days} days, nextPrompt={nextPrompt:yyyy-MM-dd HH:mm:ss}");

            // The window closes only after both INI keys have been written and logged.
            Close();
        }

        /// <summary>
        /// 检层是否需要滚动条
        /// </summary>
        private void CheckScrollVisibility()
        {
            // Measures the text in the box's own font and shows the vertical scroll bar only when
            // the measured height exceeds the box height.
            using (Graphics g = textBox1.CreateGraphics())
            {
                SizeF textSize = g.MeasureString(textBox1.Text, textBox1.Font);
                if (textSize.Height <= textBox1.Height)
                {
                    textBox1.ScrollBars = ScrollBars.None; // 不需要垂直滚动条
                }
                else
                {
                    textBox1.ScrollBars = ScrollBars.Vertical; // 显示垂直滚动条
                }
            }
        }

        /// <summary>
        /// 用户安装或更新插件前必须先关闭 Office 或 WPS。
        /// </summary>
        /// <param name="productName">目标产品显示名。</param>
        public static void KillRelatedProcesses(string productName)
        {
            string[] processNames;
            // The checks run in order and the first match wins, so a name containing both "演示" and
            // "文档" gets the presentation list; a name matching none closes all six process names,
            // and "wps" is in every list.
            if (productName.Contains("演示"))
            {
                processNames = new[] { "POWERPNT", "wpp", "wps" };  // PowerPoint + WPS演示
            }
            else if (productName.Contains("文档"))
            {
                processNames = new[] { "WINWORD", "wps" };          // Word + WPS文字
            }
            else if (productName.Contains("表格"))
            {
                processNames = new[] { "EXCEL", "et", "wps" };      // Excel + WPS表格
            }
            else
            {
                processNames = new[] { "POWERPNT", "wpp", "WINWORD", "wps", "EXCEL", "et" }; // 全部关闭
            }
            foreach (var name in processNames)
            {
                // GetProcessesByName expects the name without ".exe", which is how every entry
                // above is written.
                var procs = Process.GetProcessesByName(name);
                foreach (var p in procs)
                {
                    try
                    {
                        p.Kill();
                        // Each process gets up to 10 seconds to exit; a failure such as access
                        // denied or an already exited process is logged, and the loop moves on.
                        p.WaitForExit(10000);
                    }
                    catch (Exception ex)
                    {
                        Miravik.Common.LogHelper.Info(
                            $"Close process skipped: {name} (PID:{p.Id}), reason: {ex.Message}");
                    }
                }
            }
        }

        // 获取占用文件的进程信息（需配合 Handle.exe 工具）
        public static string GetFileLockingProcesses(string filePath)
        {
            // 假设已将 Handle.exe 放在程序目录
            string toolPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "handle.exe");
            // When the tool is missing, a message string is returned in place of output rather
            // than an exception being thrown.
            if (!File.Exists(toolPath))
                return "未找到 handle.exe 工具，无法检测占用进程。";

            // The path is wrapped in quotes so a path with spaces reaches the tool as one
            // argument.
            ProcessStartInfo psi = new ProcessStartInfo
            {
                FileName = toolPath,
                Arguments = $"\"{filePath}\"",
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using (Process process = Process.Start(psi))
            {
                // All output is read before WaitForExit, so the child cannot block on a full
                // output pipe while this thread waits for it to exit.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }
        /// <summary>
        /// Opens the file for read-write with FileShare.None; any IOException counts as locked. A
        /// missing file also returns true, because FileNotFoundException derives from IOException,
        /// while other exception types propagate to the caller.
        /// </summary>
        public static bool FileIsLocked(string filePath)
        {
            try
            {
                using (FileStream fs = File.Open(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    fs.Close();
                    return false;
                }
            }
            catch (IOException)
            {
                return true;
            }
        }


        /// <summary>
        /// 清理此窗口使用的所有资源。
        /// </summary>
        /// <param name="disposing">如果应释放托管资源，为 true；否则为 false。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows 窗体设计器生成的代码

        /// <summary>
        /// 设计器支持所需的方法 - 不要
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(SoftwareUpdatePage));
            this.lblMessage = new Label();
            this.progressBar1 = new ProgressBar();
            this.uiButton1 = new UIButton();
            this.uiButton2 = new UIButton();
            this.textBox1 = new TextBox();
            this.label1 = new Label();
            this.label2 = new Label();
            this.label3 = new Label();
            this.label4 = new Label();
            SuspendLayout();
            // 
            // lblMessage
            // 
            this.lblMessage.AutoSize = true;
            this.lblMessage.BackColor = System.Drawing.SystemColors.Control;
            this.lblMessage.ForeColor = System.Drawing.SystemColors.ControlDarkDark;
            this.lblMessage.Location = new System.Drawing.Point(35, 303);
            this.lblMessage.Name = "lblMessage";
            this.lblMessage.Size = new System.Drawing.Size(65, 12);
            this.lblMessage.TabIndex = 7;
            this.lblMessage.Text = "更新进度条";
            // 
            // progressBar1
            // 
            this.progressBar1.BackColor = System.Drawing.SystemColors.Window;
            this.progressBar1.Location = new System.Drawing.Point(37, 246);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(474, 20);
            this.progressBar1.TabIndex = 5;
            // 
            // uiButton1
            // 
            this.uiButton1.Cursor = System.Windows.Forms.Cursors.Hand;
            this.uiButton1.FillColor = System.Drawing.SystemColors.MenuBar;
            this.uiButton1.FillColor2 = System.Drawing.SystemColors.MenuBar;
            this.uiButton1.Font = new System.Drawing.Font("微软雅黑", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.uiButton1.ForeColor = System.Drawing.SystemColors.WindowFrame;
            this.uiButton1.Location = new System.Drawing.Point(35, 325);
            this.uiButton1.MinimumSize = new System.Drawing.Size(1, 1);
            this.uiButton1.Name = "uiButton1";
            this.uiButton1.Radius = 8;
            this.uiButton1.RectColor = System.Drawing.SystemColors.ControlDark;
            this.uiButton1.Size = new System.Drawing.Size(181, 25);
            this.uiButton1.Style = UIStyle.Custom;
            this.uiButton1.TabIndex = 11;
            this.uiButton1.Text = "稍后提醒我";
            this.uiButton1.TipsFont = new System.Drawing.Font("微软雅黑", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.uiButton1.ZoomScaleRect = new System.Drawing.Rectangle(0, 0, 0, 0);
            this.uiButton1.Click += new System.EventHandler(uiButton1_Click);
            // 
            // uiButton2
            // 
            this.uiButton2.Cursor = System.Windows.Forms.Cursors.Hand;
            this.uiButton2.FillColor = System.Drawing.SystemColors.MenuBar;
            this.uiButton2.FillColor2 = System.Drawing.SystemColors.MenuBar;
            this.uiButton2.Font = new System.Drawing.Font("微软雅黑", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.uiButton2.ForeColor = System.Drawing.SystemColors.WindowFrame;
            this.uiButton2.Location = new System.Drawing.Point(354, 325);
            this.uiButton2.MinimumSize = new System.Drawing.Size(1, 1);
            this.uiButton2.Name = "uiButton2";
            this.uiButton2.Radius = 8;
            this.uiButton2.RectColor = System.Drawing.SystemColors.ControlDark;
            this.uiButton2.Size = new System.Drawing.Size(157, 25);
            this.uiButton2.Style = UIStyle.Custom;
            this.uiButton2.TabIndex = 12;
            this.uiButton2.Text = "立即更新";
            this.uiButton2.TipsFont = new System.Drawing.Font("微软雅黑", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.uiButton2.ZoomScaleRect = new System.Drawing.Rectangle(0, 0, 0, 0);
            this.uiButton2.Click += new System.EventHandler(BtnDown_Click);
            // 
            // textBox1
            // 
            this.textBox1.AcceptsReturn = true;
            this.textBox1.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.textBox1.Cursor = System.Windows.Forms.Cursors.Arrow;
            this.textBox1.HideSelection = false;
            this.textBox1.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.textBox1.Location = new System.Drawing.Point(38, 85);
            this.textBox1.Multiline = true;
            this.textBox1.Name = "textBox1";
            this.textBox1.ReadOnly = true;
            this.textBox1.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.textBox1.ShortcutsEnabled = false;
            this.textBox1.Size = new System.Drawing.Size(473, 155);
            this.textBox1.TabIndex = 13;
            this.textBox1.TabStop = false;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("宋体", 9F, System.Drawing.FontStyle.Bold);
            this.label1.Location = new System.Drawing.Point(35, 65);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(57, 12);
            this.label1.TabIndex = 14;
            this.label1.Text = "发布说明";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold);
            this.label2.Location = new System.Drawing.Point(35, 9);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(102, 13);
            this.label2.TabIndex = 15;
            this.label2.Text = " 已推出新版本！";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Font = new System.Drawing.Font("微软雅黑", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.label3.Location = new System.Drawing.Point(62, 34);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(176, 17);
            this.label3.TabIndex = 16;
            this.label3.Text = "发现易造价版本更新，请更新至";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Font = new System.Drawing.Font("宋体", 9F);
            this.label4.ForeColor = System.Drawing.SystemColors.ControlDarkDark;
            this.label4.Location = new System.Drawing.Point(35, 279);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(65, 12);
            this.label4.TabIndex = 17;
            this.label4.Text = "安装路径：";
            // 
            // SoftwareUpdatePage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoValidate = System.Windows.Forms.AutoValidate.EnablePreventFocusChange;
            this.BackColor = System.Drawing.SystemColors.Control;
            this.ClientSize = new System.Drawing.Size(546, 367);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.textBox1);
            this.Controls.Add(this.uiButton2);
            this.Controls.Add(this.uiButton1);
            this.Controls.Add(this.lblMessage);
            this.Controls.Add(this.progressBar1);
            this.ForeColor = System.Drawing.SystemColors.ControlText;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SoftwareUpdatePage";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "易造价  更新";
            this.Load += new EventHandler(Form1_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        #region 控件对象定义
        private IContainer components;

        /// <summary>
        /// Created by InitializeRemindMenu rather than the designer, so it is not part of
        /// components.
        /// </summary>
        private ContextMenuStrip remindMenu;

        /// <summary>
        /// 下滑滚动
        /// </summary>
        private TextBox textBox1;

        /// <summary>
        /// 进度显示
        /// </summary>
        private Label lblMessage;

        /// <summary>
        /// 更新过程中，实时进度更新
        /// </summary>
        private ProgressBar progressBar1;

        /// <summary>
        /// 稍后提醒按钮
        /// </summary>
        private UIButton uiButton1;

        /// <summary>
        /// 更新按钮
        /// </summary>
        private UIButton uiButton2;

        /// <summary>
        /// 显示版本更新发布说明
        /// </summary>
        private Label label1;

        /// <summary>
        /// 已推出新版本显示为加粗
        /// </summary>
        private Label label2;

        /// <summary>
        /// 更新文档信息显示
        /// </summary>
        private Label label3;

        /// <summary>
        /// 安装路径
        /// </summary>
        private Label label4;
        #endregion
    }
}
