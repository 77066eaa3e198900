/*
 * Connects UI control callbacks to a HighLightCellsRC instance that draws highlights in Excel, and
 * stores its settings in an INI file. HighLightCellsLaunch(true) must run first: it creates the
 * instance, loads settings from the file, hooks the before-close action and launches it, and most
 * other callbacks dereference that instance. The style, colour, transparency and thickness
 * handlers each change Settings, apply them, record the clicked control id as the current choice
 * of its group, and ask InvalidateCtrl to redraw controls. The static last-checked ids are shared
 * by all instances, and the static label callback reads them to add an arrow to the current
 * choice.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;
using System.Drawing;

namespace HighLightActiveCellsRC
{
    public class HLRCUiCallBack
    {
        /// <summary>
        /// Current choice for control ids that start with 色 (the colour handlers). Empty means
        /// nothing is marked yet.
        /// </summary>
        private static string lastCheckedBoxId1 = String.Empty;

        /// <summary>
        /// Current choice for ids that start with 板.
        /// </summary>
        private static string lastCheckedBoxId2 = String.Empty;
        /// <summary>
        /// Current choice for ids that start with 样.
        /// </summary>
        private static string lastCheckedBoxId3 = String.Empty;

        /// <summary>
        /// Current choice for ids whose first character matches none of the three groups.
        /// </summary>
        private static string lastCheckedBoxId = String.Empty;
        private Excel.Application __ExcelApp;

        /// <summary>
        /// Optional redraw callback taking a control id. Every call is guarded by a null check, so
        /// leaving it unset only skips redraws.
        /// </summary>
        public InvalidateControlMethod InvalidateCtrl;

        /// <summary>
        /// Created lazily by whichever method needs it first. It stays null if LoadSettingsFromFile
        /// finds no file.
        /// </summary>
        internal IniFile configFile;

        /// <summary>
        /// Null until HighLightCellsLaunch(true) runs.
        /// </summary>
        public HighLightCellsRC HighLightCellsNew;

        public HLRCUiCallBack(Excel.Application XLAPP)
        {
            this.__ExcelApp = XLAPP;
        }

        /// <summary>
        /// Does nothing if the settings file is missing, so Settings keep their defaults. For each
        /// other key, an empty value leaves that setting unchanged. The value read for 自动开启二次 is
        /// discarded.
        /// </summary>
        internal void LoadSettingsFromFile()
        {
            if (!System.IO.File.Exists(ThisAddinInfos.avf))
            {
                return;
            }
            configFile = new IniFile(ThisAddinInfos.avf, "ECR印光工场");
            var _showStyle = configFile.bcp("绘制样式");
            var _showColor = configFile.bcp("绘制颜色");
            var _showthickness = configFile.bcp("绘制线条粗细");
            var _showTransparency = configFile.bcp("绘制透明度");
            var _ModeQuick = configFile.bcp("绘制模式");
            var _autoStart = configFile.bcp("自动开启");
            configFile.bcp("自动开启二次");
            if (_showStyle.Length > 0)
            {
                // Text that matches none of these cases leaves Styles unchanged.
                switch (_showStyle)
                {
                    case "上":
                        this.HighLightCellsNew.Settings.Styles = HLStyles.HVline;
                        break;
                    case "上 下":
                        this.HighLightCellsNew.Settings.Styles = HLStyles.HVbar;
                        break;
                    case "全十字线":
                        this.HighLightCellsNew.Settings.Styles = HLStyles.Hline;
                        break;
                    case "左":
                        this.HighLightCellsNew.Settings.Styles = HLStyles.HVOutLine;
                        break;
                    case "左 右":
                        this.HighLightCellsNew.Settings.Styles = HLStyles.Vbar;
                        break;
                    case "下":
                        this.HighLightCellsNew.Settings.Styles = HLStyles.Hbar;
                        break;
                    case "无Style":
                        this.HighLightCellsNew.Settings.Styles = HLStyles.Vline;
                        break;
                }
            }
            if (_showColor.Length > 0)
            {
                // Expects decimal "R,G,B", as SaveSettingsToFile writes it; for example
                // "95,192,208" gives Color.FromArgb(95, 192, 208). Fewer than three parts or
                // non-numeric text throws, and nothing here catches it.
                var _numberls = _showColor.Split(',');
                HighLightCellsNew.Settings.Colors = System.Drawing.Color.FromArgb(Convert.ToInt32(_numberls[0]), Convert.ToInt32(_numberls[1]), Convert.ToInt32(_numberls[2]));
            }

            if (_showTransparency.Length > 0)
            {
                HighLightCellsNew.Settings.Transparency = Convert.ToInt32(_showTransparency);
            }

            if (_showthickness.Length > 0)
            {
                HighLightCellsNew.Settings.Thickness = Convert.ToInt32(_showthickness);
            }

            if (_ModeQuick.Length > 0)
            {
                // The comparison ignores case, so the "True" written by bool.ToString matches. Any
                // other non-empty text sets false.
                if (_ModeQuick.ToLower().Equals("true"))
                {
                    HighLightCellsNew.Settings.IsQuickMode = true;
                }
                else
                {
                    HighLightCellsNew.Settings.IsQuickMode = false;
                }
            }

            // There is no length check here, so an empty value also sets AutoStartNextTime to
            // false.
            if (_autoStart.ToLower().Equals("true"))
            {
                HighLightCellsNew.Settings.AutoStartNextTime = true;
            }
            else
            {
                HighLightCellsNew.Settings.AutoStartNextTime = false;
            }
        }

        /// <summary>
        /// Writes every current setting in the formats LoadSettingsFromFile parses: colour as
        /// "R,G,B" and booleans as "True"/"False". Each key is first passed to alt and then written
        /// with alr.
        /// </summary>
        internal void SaveSettingsToFile()
        {
            ThisAddinInfos.LoadconfigFileToLocal();
            if (configFile is null)
            {
                configFile = new IniFile(ThisAddinInfos.avf, "ECR印光工场");
            }

            configFile.alt("ECR印光工场", "绘制样式");
            configFile.alt("ECR印光工场", "绘制颜色");
            configFile.alt("ECR印光工场", "绘制透明度");
            configFile.alt("ECR印光工场", "绘制线条粗细");
            configFile.alt("ECR印光工场", "绘制模式");
            configFile.alt("ECR印光工场", "自动开启");
            configFile.alt("ECR印光工场", "自动开启二次");

            // Any exception during the writes is swallowed, so a failed save is silent.
            try
            {
                configFile.alr("绘制样式", HighLightCellsNew.Settings.Styles.ToString());
                configFile.alr("绘制颜色", HighLightCellsNew.Settings.Colors.R.ToString() + "," + HighLightCellsNew.Settings.Colors.G.ToString() + "," + HighLightCellsNew.Settings.Colors.B.ToString());
                configFile.alr("绘制透明度", HighLightCellsNew.Settings.Transparency.ToString());
                configFile.alr("绘制线条粗细", HighLightCellsNew.Settings.Thickness.ToString());
                configFile.alr("绘制模式", HighLightCellsNew.Settings.IsQuickMode.ToString());
                configFile.alr("自动开启", HighLightCellsNew.Settings.AutoStartNextTime.ToString());
                configFile.alr("自动开启二次", HighLightCellsNew.Settings.OpenedStatusBeforeCloseWbk.ToString());
                NativeMethods.gg(IntPtr.Zero, "INTLDATE", "sShortDate", 64, 0, 1800);
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Pressing builds a fresh HighLightCellsRC each time, replacing any earlier instance. It
        /// loads settings before Launch so drawing starts with the file's values. Delegate.Combine
        /// appends the close handler and keeps any handlers already on BeforeCloseAction.
        /// Unpressing records 自动开启二次 as "false" and calls Exit, which needs an instance from an
        /// earlier press.
        /// </summary>
        public void HighLightCellsLaunch(bool pressed)
        {
            if (pressed)
            {
                try
                {
                    HighLightCellsNew = new HighLightCellsRC(__ExcelApp);
                    LoadSettingsFromFile();
                    HighLightCellsNew.BeforeCloseAction = (Action<bool>)Delegate.Combine(HighLightCellsNew.BeforeCloseAction, new Action<bool>(SaveCloseChangedToConfigFile));
                    HighLightCellsNew.Launch();
                    HighLightCellsNew.Settings.OpenedStatusBeforeCloseWbk = true;
                }
                catch (Exception ex)
                {
                    // The rethrow keeps only ex.ToString() as the message of a new Exception, so
                    // callers cannot catch the original exception type.
                    throw new Exception(ex.ToString());
                }
            }
            else
            {
                if (configFile is null)
                {
                    configFile = new IniFile(ThisAddinInfos.avf, "ECR印光工场");
                }

                configFile.alt("ECR印光工场", "自动开启二次");
                configFile.alr("自动开启二次", "false");
                HighLightCellsNew.Exit();
            }

            // These three controls depend on Start and IsLineMode, so they are redrawn after
            // either branch.
            if (this.InvalidateCtrl != null)
            {
                this.InvalidateCtrl("ECRGetStyle");
                this.InvalidateCtrl("ECRGetCorlor");
                this.InvalidateCtrl("ECRGetSpinner");
            }
        }

        /// <summary>
        /// Called through BeforeCloseAction. The current Start state is written only when
        /// openchanged is true, but alt runs either way.
        /// </summary>
        private void SaveCloseChangedToConfigFile(bool openchanged)
        {
            if (configFile is null)
            {
                configFile = new IniFile(ThisAddinInfos.avf, "ECR印光工场");
            }

            configFile.alt("ECR印光工场", "自动开启二次");
            if (openchanged)
            {
                bool _start = HighLightCellsNew.Start;
                configFile.alr("自动开启二次", _start.ToString());
            }
        }

        /// <summary>
        /// Updates the setting and writes it at once as lowercase "true"/"false", without going
        /// through SaveSettingsToFile.
        /// </summary>
        public void HighLightCellAutoStartNextTimechecked(bool bcheckd)
        {
            if (this.configFile is null)
            {
                this.configFile = new IniFile(ThisAddinInfos.avf, "ECR印光工场");
            }

            this.configFile.alt("ECR印光工场", "自动开启");
            HighLightCellsNew.Settings.AutoStartNextTime = bcheckd;
            if (bcheckd)
            {
                this.configFile.alr("自动开启", "true");
            }
            else
            {
                this.configFile.alr("自动开启", "false");
            }
        }

        /// <summary>
        /// "ECRReferesh" calls ReCoverSettings, then applies the settings only if highlighting is
        /// running and the user answers Yes. "ECRQuickLBL" toggles quick mode only while running,
        /// and does nothing otherwise. Any other id saves all settings. All exceptions are
        /// swallowed.
        /// </summary>
        public void HighlightCellsettingsOperate(string controlId)
        {
            try
            {
                if (controlId == "ECRReferesh")
                {
                    HighLightCellsNew.ReCoverSettings();
                    if (HighLightCellsNew.Start && MessageBox.Show("配置即刻生效", string.Empty, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == DialogResult.Yes)
                    {
                        HighLightCellsNew.ApplyNewSettings();
                    }
                    return;
                }

                if (controlId == "ECRQuickLBL")
                {
                    if (HighLightCellsNew.Start)
                    {
                        HighLightCellsNew.Settings.IsQuickMode = !HighLightCellsNew.Settings.IsQuickMode;
                        HighLightCellsNew.ApplyNewSettings();
                        string text = controlId;
                        HighLightCellsSaveChangedToConfigFile(text);
                        return;
                    }
                }
                else
                {
                    this.SaveSettingsToFile();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The controlId argument is ignored. Returns a prompt while no instance exists, otherwise
        /// one of two descriptions chosen by IsQuickMode.
        /// </summary>
        public string HighLightCellsQuickModeLbl(string controlId)
        {
            string text = (this.HighLightCellsNew == null) ? "打开印光..." : string.Empty;
            if (string.IsNullOrEmpty(text))
            {
                text = (this.HighLightCellsNew.Settings.IsQuickMode ? "当前状态：自动把选中部分保存为【指导框内容】\n\n按下【设定主题】样式还会显示在指导框\n\n保存并关闭指导框可取消当前选中保存的内容" : "当前状态：点击按钮打开【设定主题】编辑指导框");
            }
            return text;
        }

        /// <summary>
        /// False before the first launch as well as when highlighting is stopped.
        /// </summary>
        public bool HighLightPressed()
        {
            return this.HighLightCellsNew != null && this.HighLightCellsNew.Start;
        }

        /// <summary>
        /// Writes nothing to the file. It makes controlId the current choice of the group picked by
        /// its first character and redraws both the old and the new control, so the arrow moves.
        /// For example, with 色绿朝青 current, passing 色红娇黄 redraws both and stores 色红娇黄 in
        /// lastCheckedBoxId1. An empty controlId throws at Substring.
        /// </summary>
        private void HighLightCellsSaveChangedToConfigFile(string controlId)
        {
            string text = string.Empty;
            string text2 = controlId.Substring(0, 1);
            if (text2 == "样")
            {
                if (lastCheckedBoxId3.Length > 0)
                {
                    text = lastCheckedBoxId3;
                    if (this.InvalidateCtrl != null)
                    {
                        this.InvalidateCtrl(text);
                    }
                }
                lastCheckedBoxId3 = controlId;
                if (this.InvalidateCtrl != null)
                {
                    this.InvalidateCtrl(controlId);
                }
            }
            else if (text2 == "色")
            {
                if (lastCheckedBoxId1.Length > 0)
                {
                    text = lastCheckedBoxId1;
                    if (this.InvalidateCtrl != null)
                    {
                        this.InvalidateCtrl(text);
                    }
                }
                lastCheckedBoxId1 = controlId;
                if (this.InvalidateCtrl != null)
                {
                    this.InvalidateCtrl(controlId);
                }
            }
            else if (text2 == "板")
            {
                if (lastCheckedBoxId2.Length > 0)
                {
                    text = lastCheckedBoxId2;
                    if (this.InvalidateCtrl != null)
                    {
                        this.InvalidateCtrl(text);
                    }
                }
                lastCheckedBoxId2 = controlId;
                if (this.InvalidateCtrl != null)
                {
                    this.InvalidateCtrl(controlId);
                }
            }
            else
            {
                if (lastCheckedBoxId.Length > 0)
                {
                    text = lastCheckedBoxId;
                    if (this.InvalidateCtrl != null)
                    {
                        this.InvalidateCtrl(text);
                    }
                }
                lastCheckedBoxId = controlId;
                if (this.InvalidateCtrl != null)
                {
                    this.InvalidateCtrl(controlId);
                }
            }
        }

        /// <summary>
        /// Builds a control's label from its id and the shared last-checked fields. Ids in the 色
        /// and 板 groups drop their first five characters, and 样 ids drop eight. The current choice
        /// gets "↑", and a few ids return fixed text. An id shorter than the cut throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static string HighLightCellsCtrlLbl(string controlId)
        {
            string text = controlId;
            string text2 = text.Substring(0, 1);
            if (text2 == "色")
            {
                if (text == lastCheckedBoxId1)
                {
                    return text.Substring(5, text.Length - 5) + "↑";
                }
                if (text == "色橙素黄")
                {
                    return "色 1:清淡绿";
                }
                if (text == "色客户选色")
                {
                    return "色 2:娇艳红";
                }
                return text.Substring(5, text.Length - 5);
            }

            if (text2 == "板")
            {
                if (text == lastCheckedBoxId2)
                {
                    return text.Substring(5, text.Length - 5) + "↑";
                }
                if (text == "板线细2号")
                {
                    return "板 线细";
                }
                if (text == "透明度自输入")
                {
                    return "板 线细";
                }
                // Every other 板 id shows the remainder plus "号".
                return text.Substring(5, text.Length - 5) + "号";
            }

            if (text2 == "样")
            {
                if (text == lastCheckedBoxId3)
                {
                    return text.Substring(8, text.Length - 8) + "↑\u3000";
                }
                if (text == "样上下左右")
                {
                    return "上下左右";
                }
                if (text == "线细自输入")
                {
                    return "线细自输入";
                }
                return text.Substring(8, text.Length - 8) + "号";
            }

            // Ids outside the three groups keep their full text, and the current one gets an
            // arrow.
            if (text == lastCheckedBoxId)
            {
                return text + "↑";
            }
            if (text == "板线细1号")
            {
                return "指导主题";
            }
            return text;
        }

        /// <summary>
        /// While highlighting is stopped, every control is enabled. While running, the spinner is
        /// enabled only in line mode and every other control only outside line mode. Throws if no
        /// instance has been launched.
        /// </summary>
        public bool HighLightButtonEnabled(string controlId)
        {
            if (!this.HighLightCellsNew.Start)
            {
                return true;
            }
            if (controlId == "ECRGetSpinner")
            {
                return this.HighLightCellsNew.Settings.IsLineMode;
            }
            return !this.HighLightCellsNew.Settings.IsLineMode;
        }

        /// <summary>
        /// Clicks are ignored while highlighting is stopped. An id not listed falls back to HVbar.
        /// Settings are applied before the id is recorded and the dependent controls are redrawn.
        /// </summary>
        public void GetHighlightStyle(string controlId)
        {
            if (!this.HighLightCellsNew.Start)
            {
                return;
            }

            switch (controlId)
            {
                case "板线细1号":
                    this.HighLightCellsNew.Settings.Styles = HLStyles.HVbar;
                    break;
                case "色绿朝青":
                    this.HighLightCellsNew.Settings.Styles = HLStyles.Hbar;
                    break;
                case "样左右":
                    this.HighLightCellsNew.Settings.Styles = HLStyles.Vbar;
                    break;
                case "样上左右下":
                    this.HighLightCellsNew.Settings.Styles = HLStyles.HVline;
                    break;
                case "样上下":
                    this.HighLightCellsNew.Settings.Styles = HLStyles.Hline;
                    break;
                case "样左右线":
                    this.HighLightCellsNew.Settings.Styles = HLStyles.Vline;
                    break;
                case "样上左右下框":
                    this.HighLightCellsNew.Settings.Styles = HLStyles.HVOutLine;
                    break;
                default:
                    this.HighLightCellsNew.Settings.Styles = HLStyles.HVbar;
                    break;
            }

            this.HighLightCellsNew.ApplyNewSettings();
            this.HighLightCellsSaveChangedToConfigFile(controlId);
            if (this.InvalidateCtrl != null)
            {
                this.InvalidateCtrl("ECRGetStyle");
                this.InvalidateCtrl("ECRGetCorlor");
                this.InvalidateCtrl("ECRGetSpinner");
            }
        }

        public void GetHighlightColor(string controlId)
        {
            if (!this.HighLightCellsNew.Start)
            {
                return;
            }
            // Preset ids map to fixed RGB values. 色客户选色 opens a ColorDialog. An unknown id, or a
            // cancelled dialog, keeps the current colour but still applies the settings and
            // records the id.
            if (!(controlId == "色绿朝青"))
            {
                if (controlId == "色红娇黄")
                {
                    this.HighLightCellsNew.Settings.Colors = System.Drawing.Color.FromArgb(226, 5, 4);
                }
                else if (controlId == "色紫明蓝")
                {
                    this.HighLightCellsNew.Settings.Colors = System.Drawing.Color.FromArgb(144, 144, 0);
                }
                else if (controlId == "色黄典灰")
                {
                    this.HighLightCellsNew.Settings.Colors = System.Drawing.Color.FromArgb(104, 164, 144);
                }
                else if (controlId == "色橙素黄")
                {
                    this.HighLightCellsNew.Settings.Colors = System.Drawing.Color.FromArgb(240, 189, 107);
                }
                else if (controlId == "色客户选色")
                {
                    ColorDialog colorDialog = new ColorDialog();
                    if (colorDialog.ShowDialog() == DialogResult.OK)
                    {
                        Color randomColor = colorDialog.Color;
                        this.HighLightCellsNew.Settings.Colors = randomColor;
                    }
                }
            }
            else
            {
                this.HighLightCellsNew.Settings.Colors = System.Drawing.Color.FromArgb(95, 192, 208);
            }

            this.HighLightCellsNew.ApplyNewSettings();
            this.HighLightCellsSaveChangedToConfigFile(controlId);
            if (this.InvalidateCtrl != null)
            {
                this.InvalidateCtrl("ECRGetStyle");
                this.InvalidateCtrl("ECRGetCorlor");
                this.InvalidateCtrl("ECRGetSpinner");
            }
        }

        /// <summary>
        /// A preset id carries its percentage after the first five characters, so a five-character
        /// prefix followed by "40" sets 40. A non-numeric tail throws, and nothing here catches it.
        /// </summary>
        public void GetHighlightTrans(string controlId)
        {
            if (!this.HighLightCellsNew.Start)
            {
                return;
            }

            if (controlId != "透明度自输入")
            {
                int transparency = Convert.ToInt32(controlId.Substring(5, controlId.Length - 5));
                this.HighLightCellsNew.Settings.Transparency = transparency;
            }
            else
            {
                // Cancelling the first prompt changes nothing, though the settings are still
                // applied and the id recorded. A valid answer is 0 to 100. Out-of-range or
                // non-numeric input asks again, and cancelling that prompt sets 40.
                string text = string.Empty;
                if (InputDialog.ame(false, string.Empty, "请输入透明度数值（0-100）", ref text) == DialogResult.OK)
                {
                    bool flag = false;
                    do
                    {
                        try
                        {
                            int num = Convert.ToInt32(text);
                            if (num < 0 || num > 100)
                            {
                                flag = true;
                                if (InputDialog.ame(false, string.Empty, "您输入的数值无效，请重新输入", ref text) == DialogResult.Cancel)
                                {
                                    this.HighLightCellsNew.Settings.Transparency = 40;
                                    break;
                                }
                                // In a do-while, continue jumps to the while check, where flag is
                                // still true, so the new text is parsed. For example, "150" asks
                                // again, and then "30" passes, clears flag and is stored.
                                continue;
                            }
                            flag = false;
                        }
                        catch (Exception)
                        {
                            flag = true;
                            if (InputDialog.ame(false, string.Empty, "您输入的数值无效，请重新输入", ref text) == DialogResult.Cancel)
                            {
                                this.HighLightCellsNew.Settings.Transparency = 40;
                                break;
                            }
                        }
                    }
                    while (flag);
                    // Skipped when a cancel left flag true, so the fallback of 40 is kept.
                    if (!flag)
                    {
                        this.HighLightCellsNew.Settings.Transparency = Convert.ToInt32(text);
                    }
                }
            }

            this.HighLightCellsNew.ApplyNewSettings();
            this.HighLightCellsSaveChangedToConfigFile(controlId);
            if (this.InvalidateCtrl != null)
            {
                this.InvalidateCtrl("ECRGetStyle");
                this.InvalidateCtrl("ECRGetCorlor");
                this.InvalidateCtrl("ECRGetSpinner");
            }
        }

        public void GetHighlightLineThin(string controlId)
        {
            if (!this.HighLightCellsNew.Start)
            {
                return;
            }

            if (controlId != "线细自输入")
            {
                // A preset id carries the thickness after its first eight characters.
                int thickness = Convert.ToInt32(controlId.ToString().Substring(8, controlId.ToString().Length - 8));
                this.HighLightCellsNew.Settings.Thickness = thickness;
            }
            else
            {
                string text = string.Empty;
                // Accepts any integer that is neither 0 nor above 6. Other input asks again, and
                // cancelling a re-prompt sets 2. The loop works the same way as the transparency
                // loop.
                if (InputDialog.ame(false, string.Empty, "请输入线条粗细(小于6)", ref text) == DialogResult.OK)
                {
                    bool flag = false;
                    do
                    {
                        try
                        {
                            int num = Convert.ToInt32(text);
                            if (num > 6 || num == 0)
                            {
                                flag = true;
                                if (InputDialog.ame(false, string.Empty, "您输入的数值无效，请重新输入", ref text) == DialogResult.Cancel)
                                {
                                    this.HighLightCellsNew.Settings.Thickness = 2;
                                    break;
                                }
                                continue;
                            }
                            flag = false;
                        }
                        catch (Exception)
                        {
                            flag = true;
                            if (InputDialog.ame(false, string.Empty, "您输入的数值无效，请重新输入", ref text) == DialogResult.Cancel)
                            {
                                this.HighLightCellsNew.Settings.Thickness = 2;
                                break;
                            }
                        }
                    }
                    while (flag);
                    if (!flag)
                    {
                        this.HighLightCellsNew.Settings.Thickness = Convert.ToInt32(text);
                    }
                }
            }

            this.HighLightCellsNew.ApplyNewSettings();
            this.HighLightCellsSaveChangedToConfigFile(controlId);
            if (this.InvalidateCtrl != null)
            {
                this.InvalidateCtrl("ECRGetStyle");
                this.InvalidateCtrl("ECRGetCorlor");
                this.InvalidateCtrl("ECRGetSpinner");
            }
        }
    }
}
