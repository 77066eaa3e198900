/*
 * Serves as the Word add-in's ribbon: it hands the host the embedded ribbon XML, screen tips and
 * images, and exposes one public callback per button. Most button callbacks wrap their work in
 * HandleButtonClick. That wrapper shows Ctrl help, checks login and permission through isLogin and
 * IsLicence, records the outcome, runs the action and refreshes the history menu. Ribbon_Load must
 * run first: it sets shared product info, the INI paths, the Word handlers and the stored ribbon,
 * then starts background work for silent login, token-change sync and the daily update prompt.
 * Background results reach the UI through uiContext.Post, and the cached user, avatar bitmap and
 * loading flag are the state shared between callbacks.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Word = Microsoft.Office.Interop.Word;
using Microsoft.Office.Core;
using System.IO;
using Application = Microsoft.Office.Interop.Word.Application;
using System.Threading.Tasks;
using System.Collections.Generic;
using Miravik.Mix;
using System.Runtime.InteropServices;
using Newtonsoft.Json.Linq;
using Miravik.Mix.Common;
using Miravik.Common;
using Miravik.Model;
using Miravik.Word.Common;
using Miravik.Word.Component;
using Miravik.Word.Controls;
using Miravik.Word.Components;
using WK.Libraries.HotkeyListenerNS;
using Document = Microsoft.Office.Interop.Word.Document;
using Miravik.Mix.Components;
using Miravik.Mix.Controls;
using Miravik.License;
using System.Linq;
using System.Threading;

namespace PrireVex
{
    /// <summary>
    /// Office resolves the callback names in the ribbon XML to these public methods through COM
    /// late binding, which is why the class is COM-visible and every callback keeps the public
    /// (IRibbonControl) or (IRibbonControl) → bool/string/Bitmap shape.
    /// </summary>
    [ComVisible(true)]
    public class RibbonUI : IRibbonExtensibility
    {
        /// <summary>
        /// Created when the type is first initialized, so it is bound to the thread doing that
        /// initialization; every background task posts its ribbon Invalidate calls through it so
        /// those calls run there instead of on a thread-pool thread.
        /// </summary>
        private static readonly SynchronizationContext uiContext = new WindowsFormsSynchronizationContext();

        /// <summary>
        /// Static and internal, so a single listener and one Ctrl+Shift+O hotkey definition exist
        /// per process no matter how many RibbonUI instances are created.
        /// </summary>
        internal static HotkeyListener hotkeyListener = new HotkeyListener();
        internal static Hotkey ocrHotkey = new Hotkey("Control+Shift+O");
        private Application Application;
        private IRibbonUI ribbon;
        /// <summary>
        /// Backing cache for userInfo; reload, UpdateUserInfo and the token callbacks overwrite it
        /// directly, while the property getter only fills it when it is still null.
        /// </summary>
        private UserInfo _userInfo = null;
        /// <summary>
        /// Lazy accessor: the first read after the cache is null copies UserSession.CurrentUser,
        /// and later reads return that copy even if the session changes, so code that needs fresh
        /// data must assign it. If CurrentUser is itself null the getter retries on every read.
        /// </summary>
        public UserInfo userInfo
        {
            get
            {
                if (_userInfo == null)
                {
                    _userInfo = UserSession.CurrentUser;
                }
                return _userInfo;
            }
            set { _userInfo = value; }
        }
        /// <summary>
        /// Device identifier read once in Ribbon_Load and passed to the login, password-reset and
        /// discount dialogs; it stays null if any of those run before Ribbon_Load.
        /// </summary>
        private static string Mac;
        private static DateTime startTime;
        /// <summary>
        /// 30,000 ms, so help sync starts 30 seconds after LoadDataAsync begins its background
        /// task.
        /// </summary>
        private const int StartupBackgroundNetworkDelayMilliseconds = 30_000;
        /// <summary>
        /// Returned by TokenChangedNotifier.Start in Ribbon_Load; DisposeTokenSyncSubscription
        /// disposes it and clears it.
        /// </summary>
        private IDisposable _tokenSyncSubscription;
        /// <summary>
        /// Avatar cache: the bitmap and the URL it came from are compared in GetUserImage so a
        /// changed URL triggers a new download.
        /// </summary>
        private Bitmap Wx_headimg;
        /// <summary>
        /// 0 means idle and 1 means a download is running; only Interlocked operations in
        /// BeginLoadUserImage change it, so at most one avatar download runs at a time.
        /// </summary>
        private int _userImageLoading;
        private string _userImageUrl;

        /// <summary>
        /// Always returns false, so isLogin always falls through to the tag, login and permission
        /// checks.
        /// </summary>
        private static bool IsDebugPermissionBypass()
        {
            return false;
        }

        #region IRibbonExtensibility 成员

        public RibbonUI()
        {

        }

        /// <summary>
        /// Ignores ribbonID and returns the same embedded XML for every ribbon the host asks about;
        /// the result is null when no manifest resource matches the name.
        /// </summary>
        public string GetCustomUI(string ribbonID)
        {
            return GetResourceText("PrireVex.UI.xml");
        }

        /// <summary>
        /// Pads every tip to the width of the default hint text. With the default's length L, a tag
        /// "X*Sort rows" yields "Sort rows" (text after the last '*'), then length becomes L minus
        /// 9 and PadRight(9 + (L − 9)) gives width L. A tip longer than L makes length negative,
        /// and PadRight with a smaller width returns the text unchanged. An empty tag returns the
        /// default hint.
        /// </summary>
        public string GetScreenTip(IRibbonControl control)
        {
            string result = "Ctrl：帮助；Ctrl+Shift：反馈                                                                         ";
            int length = result.Length;
            if (!string.IsNullOrEmpty(control.Tag))
            {
                // IndexOf > 0 means a tag whose first '*' is at index 0 is shown whole, star
                // included; only a '*' after the first character triggers the split.
                if (control.Tag.IndexOf('*') > 0)
                {
                    result = control.Tag.Substring(control.Tag.LastIndexOf('*') + 1);
                }
                else
                {
                    result = control.Tag;
                }

                length -= result.Length;
                result = result.PadRight(result.Length + length);  // 右对齐填充
            }
            return result;
        }

        /// <summary>
        /// Has no await of its own, so despite being async void it runs to the end synchronously
        /// and any exception is caught below; all slow work is fire-and-forget Task.Run. The order
        /// matters: product key and version are set before the license calls, CurrentPath before
        /// the update and INI paths, and Application and ribbon are stored before any background
        /// task can invalidate the ribbon.
        /// </summary>
        public async void Ribbon_Load(IRibbonUI ribbonUI)
        {
            {
                try
                {
                    //初始化信息，Set relevant variables.
                    MiravikInfo.ProductName = "大眼夹Word助手";
                    // Shared static read by the license calls below and by IsLicence; it is set
                    // again in several later places so those calls always see the Word key.
                    Miravik.License.License.productKey = StorageKey.word;
                    MiravikInfo.Slogan = "Office/WPS AI办公助手";
                    //初始化内置方法
                    ReflectionFunction.SetProvider(new Miravik.Word.Controls.WordRFunctionTypeProvider());
                    //初始化信息 - 版本
                    MiravikInfo.MiravikInfoHost = new WordMiravikInfoHost();
                    // The assembly version becomes the version string sent with silent login,
                    // login and password reset.
                    Assembly assembly = Assembly.GetExecutingAssembly();
                    MiravikInfo.Version = assembly.GetName().Version.ToString();
                    //加载头部工具
                    WebPageHelper.HelpSiteLoginReload = delegate () { reload(); };
                    //1.开启提前加载 Ribbon XML 中引用的图片资源词
                    ResourceImages.Instance.Initialize(assembly, "PrireVex.Resources.image.");
                    // Reads the ribbon XML a second time so the images it references are loaded
                    // before the host's first GetImage calls.
                    ResourceImages.Instance.PrewarmFromRibbonXml(GetResourceText("PrireVex.UI.xml"));
                    ResourceImages.Instance.PrewarmAllEmbeddedImages(3000); // 3秒后启动全部加载
                    //2.提前加载图片资源
                    HistoryRecordHandler.PrewarmHistoryImages();
                    //设置基组路径
                    MiravikInfo.CurrentPath = AppDomain.CurrentDomain.BaseDirectory;
                    // Runs after CurrentPath is set because the pending update is applied relative
                    // to that base directory.
                    UpdaterSelfUpdateHelper.ApplyPendingUpdate(MiravikInfo.CurrentPath);
                    // ShouldPromptSoftwareUpdate reads and writes this file, so these paths must
                    // be set before the update-check task below starts.
                    IniFunction.FileName = MiravikInfo.CurrentPath + "\\AppConfig.ini";
                    IniFunction.recoverFileName = MiravikInfo.CurrentPath + "\\AppConfig.default.ini";
                    // Stored before the Word handlers are initialized, and the ribbon reference is
                    // stored before any background task can call Invalidate on it.
                    this.Application = Globals.ThisAddIn.Application;
                    this.ribbon = ribbonUI;
                    WordHandler.Initialize(this.Application);
                    WordStaHandler.Initialize(this.Application);
                    WordStaHandler.Instance.SetRibbonUI(ribbonUI);
                    WordStaDispatcher.Initialize(Globals.ThisAddIn.Application);

                    // The device id and start time are static, so a second Ribbon_Load call
                    // overwrites them.
                    Mac = UUIDHelper.GetUUID();
                    startTime = DateTime.Now;
                    // Silent login runs off the UI thread. LoginSilentAsync reports whether the
                    // session came from cache; only a non-cached login also has local authority
                    // fetched. After a successful login the cached user is refreshed and a full
                    // Invalidate is posted so every login-dependent label, image and visibility
                    // callback is queried again.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            var loggedByCache = await Miravik.License.License.LoginSilentAsync(MiravikInfo.Version, StorageKey.word);
                            if (UserSession.IsLoggedIn)
                            {
                                if (!loggedByCache)
                                    await Miravik.License.License.TryEnsureLocalAuthorityAsync(StorageKey.word, "RibbonLoad");
                                this.userInfo = UserSession.CurrentUser;
                                uiContext.Post(_ =>
                                {
                                    // Invalidate failures are swallowed so a ribbon that is not
                                    // ready does not surface an error from this background path.
                                    try { this.ribbon?.Invalidate(); } catch { }
                                }, null);
                            }
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Info("Ribbon_Load 静默登录后台异常：" + ex.Message);
                        }
                    });
                    // Starts icon loading and the delayed help sync; it returns at once.
                    LoadDataAsync();
                    // Called when the stored token for the Word key changes: the token is reloaded
                    // and the cached user replaced first. A logged-out result only needs a redraw;
                    // a logged-in result first ensures local authority on a background task and
                    // then redraws. The redraw happens both on success and on exception, so the
                    // ribbon never keeps showing the old account.
                    _tokenSyncSubscription = TokenChangedNotifier.Start(StorageKey.word, () =>
                    {
                        Miravik.License.License.productKey = StorageKey.word;
                        UserSession.ReLoadToken();
                        this.userInfo = UserSession.CurrentUser;

                        if (!UserSession.IsLoggedIn)
                        {
                            uiContext.Post(_ =>
                            {
                                try { this.ribbon?.Invalidate(); } catch { }
                            }, null);
                            return;
                        }

                        _ = Task.Run(async () =>
                        {
                            try
                            {
                                Miravik.License.License.productKey = StorageKey.word;
                                // productKey is set before and again after the await, so code
                                // running after the await sees the Word key.
                                var authorityReady = await Miravik.License.License.TryEnsureLocalAuthorityAsync(StorageKey.word, "TokenChanged")
                                    .ConfigureAwait(false);
                                Miravik.License.License.productKey = StorageKey.word;
                                if (authorityReady)
                                {
                                    if (AiDiagnostics.IsTestMode())
                                        LogHelper.Info("[UserAuthDiag][Word] point=TokenChangedEnsure outcome=Ready " + UserSession.GetPermissionDiagnostics());
                                }
                                else
                                    LogHelper.Warn("[UserAuth][Word] TokenChanged 权限补齐失败");

                                this.userInfo = UserSession.CurrentUser;
                                uiContext.Post(_ =>
                                {
                                    try { this.ribbon?.Invalidate(); } catch { }
                                }, null);
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Warn("[UserAuthDiag][Word] point=TokenChangedEnsure outcome=Exception error=" + ex.Message);
                                this.userInfo = UserSession.CurrentUser;
                                uiContext.Post(_ =>
                                {
                                    try { this.ribbon?.Invalidate(); } catch { }
                                }, null);
                            }
                        });
                    });
                    //检查当前产品是否有更新
                    _ = Task.Run(() =>
                    {
                        try
                        {
                            // The prompt is only considered when Plugin("3") returns an entry;
                            // otherwise no INI read happens at all.
                            if (LocaleConfigurationFile.Plugin("3") != null)
                            {
                                // At most one prompt per calendar day, decided from the INI values
                                // by ShouldPromptSoftwareUpdate.
                                if (ShouldPromptSoftwareUpdate())
                                {
                                    WebPageHelper.UpdateSoft(MiravikInfo.ProductName, true);
                                }
                            }

                        }
                        catch (Exception ex)
                        {
                            LogHelper.Info("Ribbon_Load 检查更新后台异常：" + ex.Message);
                        }
                    });
                }
                catch (Exception ex)
                {
                    // Any failure in the synchronous setup above stops the remaining steps and is
                    // only logged, so later callbacks may run with partly initialized state.
                    Miravik.Word.Common.ExceptionHandler.LogException(new ErrorInfo
                    {
                        ErrorCode = "Ribbon_Load",
                        Message = ex.Message,
                        StackTrace = ex.StackTrace.ToString(),
                        Module = "易造价 加载"
                    });
                }
            }
        }

        /// <summary>
        /// Rules: a missing Automatic_Update is written as "True" and treated as enabled; a value
        /// that does not parse as bool, or is false, returns false. A missing LocalDateTime_Update
        /// is written with the current time and returns true, and an unparsable one returns true.
        /// Otherwise the result is true only when the stored date is before today, e.g. yesterday
        /// 23:59 gives true and today 00:01 gives false. This method writes the timestamp only when
        /// it is missing, and any exception returns false.
        /// </summary>
        private static bool ShouldPromptSoftwareUpdate()
        {
            try
            {
                string autoUpdateValue = IniFunction.getString("SoftwareUpdate", "Automatic_Update", null, IniFunction.FileName);
                if (string.IsNullOrWhiteSpace(autoUpdateValue))
                {
                    IniFunction.writeString("SoftwareUpdate", "Automatic_Update", "True", IniFunction.FileName);
                    autoUpdateValue = "True";
                }

                if (!bool.TryParse(autoUpdateValue, out bool autoUpdate) || !autoUpdate)
                    return false;

                string lastPromptValue = IniFunction.getString("SoftwareUpdate", "LocalDateTime_Update", null, IniFunction.FileName);
                if (string.IsNullOrWhiteSpace(lastPromptValue))
                {
                    IniFunction.writeString("SoftwareUpdate", "LocalDateTime_Update", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), IniFunction.FileName);
                    return true;
                }

                if (!DateTime.TryParse(lastPromptValue, out DateTime lastPromptTime))
                    return true;

                return lastPromptTime.Date < DateTime.Today;
            }
            catch (Exception ex)
            {
                LogHelper.Info("读取软件更新提醒配置失败：" + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Runs on the thread pool: the icon is loaded first and a failure is only logged, then the
        /// task waits out the startup delay and starts SyncHelp without awaiting it. The method
        /// returns before either step finishes.
        /// </summary>
        private void LoadDataAsync()
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    // The path is plain string concatenation, so CurrentPath must end with a
                    // directory separator for this to point inside the base directory.
                    MiravikInfo.logo = new Icon(MiravikInfo.CurrentPath+ "Resources\\word-logo.ico");
                }
                catch
                {
                    LogHelper.Error("易文档 产品logo 加载图标失败！");
                }
                try
                {
                    await Task.Delay(StartupBackgroundNetworkDelayMilliseconds).ConfigureAwait(false); // 避开 Word 启动瞬间的网络和文件 IO 峰值
                    // The SyncHelp task is discarded, so the catch below only sees exceptions
                    // thrown before SyncHelp returns its task.
                    _ =Miravik.Mix.Common.SyncHelper.SyncHelp(StorageKey.word);
                }
                catch (Exception ex)
                {
                    LogHelper.Info("LoadDataAsync-SyncHelp 异常：" + ex.Message + "--" + ex.StackTrace.ToString());
                }
            });
        }



        /// <summary>
        /// The control id is the key into the image cache prepared in Ribbon_Load.
        /// </summary>
        public Bitmap GetImage(IRibbonControl control)
        {
            return ResourceImages.Instance.GetImage(control.Id);
        }

        // 提取统一的执行和错误处理方法
        private void HandleButtonClick(IRibbonControl control, Action action, bool needLogin = true)
        {
            // Flow: if Ctrl is held, only help is shown, with no login check, record or history.
            // Otherwise a failed login or permission check records "blocked". A pass records
            // "attempted", logs the operation, runs the action inside the operation scope and adds
            // the control to history. Cancellation records "cancelled" silently, and other
            // exceptions record "failed" and show a message box. Because the action is a plain
            // Action, an async lambda returns at its first await; later exceptions bypass these
            // catches, and history is added at that point.
            FeatureContext featureContext = FeatureInteraction.Capture(control.Id, control.Tag, "word");
            BusinessOperation operation = new BusinessOperation(featureContext);
            try
            {
                if (HelpManager.IsCtrlKeyPressed())
                {
                    // featureContext is null-tested here while operation.Enter below is not, so
                    // only the help path tolerates a null capture.
                    using (featureContext?.Enter())
                    {
                        HelpManager.ShowCtrlHelp(control.Id, "", control.Tag);
                    }
                    return;
                }
                if (needLogin && !isLogin(control.Tag))
                {
                    operation.Record("blocked");
                    return;
                }

                operation.Record("attempted");
                FileUploadLog.AddCurrentUserOperation(control.Tag);
                using (operation.Enter())
                {
                    action?.Invoke();
                }
                // Reached only when the action returned without throwing; actions that catch and
                // report their own errors still count as completed here.
                AddToHistoryAndRefreshMenu(control.Id);
            }
            catch (OperationCanceledException)
            {
                operation.Record("cancelled");
            }
            catch (Exception ex)
            {
                operation.Record("failed");
                LogHelper.LogError($"执行功能 {control.Id} 时发生错误: {ex.Message}");
                MessageBox.Show("执行功能时发生错误：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        public string GetHistoryItemLabel(IRibbonControl control)
        {
            return HistoryRecordHandler.GetHistoryItemLabel(control);
        }

        public bool GetHistoryItemVisible(IRibbonControl control)
        {
            return HistoryRecordHandler.GetHistoryItemVisible(control);
        }

        public Bitmap GetHistoryItemImage(IRibbonControl control)
        {
            return HistoryRecordHandler.GetHistoryItemImage(control);
        }

        public void OnHistoryItemClick(IRibbonControl control)
        {
            // this is passed so the history handler can call back into this instance's click
            // methods.
            HistoryRecordHandler.ExecuteHistoryItem(control, this);
        }

        public void OnHistoryRecordLatestClick(IRibbonControl control)
        {
            HistoryRecordHandler.ExecuteLatestHistoryItem(control, this);
        }

        /// <summary>
        /// After the entry is stored, the cached history for the id is cleared first so the
        /// following InvalidateControl calls make the host fetch fresh labels, images and
        /// visibility. Errors are logged only, so a history failure never turns a successful action
        /// into a reported failure.
        /// </summary>
        private void AddToHistoryAndRefreshMenu(string controlId)
        {
            try
            {
                HistoryRecordHandler historyHandler = new HistoryRecordHandler(controlId);
                historyHandler.AddToHistory();

                // 清除缓存并刷新 Ribbon 界面
                HistoryRecordHandler.ClearHistoryCache(controlId);
                ribbon?.InvalidateControl("splitHistoryRecord");
                ribbon?.InvalidateControl("btnHistoryMain");
                ribbon?.InvalidateControl("mnuHistoryRecord");

                // Refreshes the fixed slots historyItem0 to historyItem7; an item id outside that
                // range would not be redrawn here.
                for (int i = 0; i < 8; i++)
                {
                    ribbon?.InvalidateControl($"historyItem{i}");
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"添加历史记录失败: {controlId}", ex);
            }
        }

        #region 文件处理

        /// <summary>
        /// 批量导出TXT副本
        /// </summary>
        /// <param name="control"></param>
        public void btnOrganizeTxtFiles_Click(IRibbonControl control)
        {
            // Writes the document's plain text next to nothing else: the user picks a folder, and
            // cancelling stops quietly. The file name is made unique by counting up, e.g.
            // "Report.docx" gives "Report(txt改).txt", then "Report(txt改)(1).txt", "(2)" and so on
            // while each exists. An empty base name falls back to a default word.
            HandleButtonClick(control, () =>
            {
                Application app = Globals.ThisAddIn.Application;
                Document activeDoc = app?.ActiveDocument;
                if (activeDoc == null)
                {
                    System.Windows.Forms.MessageBox.Show("未检测到活动 Word 文档。", "提示", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                    return;
                }

                // 使用文件夹对话框让用户选择保存位置
                System.Windows.Forms.FolderBrowserDialog folderDlg =
                    new System.Windows.Forms.FolderBrowserDialog();
                folderDlg.Description = "请选择 TXT 副本的保存文件夹";
                string txtPath = "";
                if (folderDlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    txtPath = folderDlg.SelectedPath;
                else
                    return;

                string baseName = System.IO.Path.GetFileNameWithoutExtension(activeDoc.Name);
                if (string.IsNullOrWhiteSpace(baseName)) baseName = "文档";

                string candidate = System.IO.Path.Combine(txtPath, baseName + "(txt改).txt");
                int index = 1;
                while (System.IO.File.Exists(candidate))
                {
                    candidate = System.IO.Path.Combine(txtPath, baseName + "(txt改)(" + index + ").txt");
                    index++;
                }

                string documentText = activeDoc.Content == null ? string.Empty : activeDoc.Content.Text;
                // Encoding.UTF8 writes a byte-order mark, and a null text is written as an empty
                // file.
                System.IO.File.WriteAllText(candidate, documentText ?? string.Empty, System.Text.Encoding.UTF8);
                System.Windows.Forms.MessageBox.Show($"TXT 副本已导出到 {candidate}");
            });
        }

        #endregion

        #region 表格工具

        public void btnTableCal_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                // The pane content is passed as a factory lambda, so the calculator control is
                // only built when WindowTask creates the pane.
                WindowTask.Show("表格运算", () => WordWebPageHelper.TableCalculator(), model: TaskPaneSizeType.Medium);
            });
        }

        public void btnTableNumberToNegativeConverter_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                RFunction.ConvertNumbersToNegative();
            });
        }

        public void btnTableNumberToPositiveConverter_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                RFunction.ConvertNumbersToPositive();
            });
        }
        public void btnNumberToPercentage_Click(IRibbonControl control)//批量数值转百分比
        {
            HandleButtonClick(control, () =>
            {
                RFunction.ShowPercentageConverter();
            });
        }

        public void btnTableNumberToThousand_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                RFunction.ConvertNumbersToThousand();
            });
        }

        public void btnTableThousandToNumber_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                RFunction.ConvertThousandToNumber();
            });
        }

        public void btnTextNumberToThousand_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                RFunction.SetSelectedTextThousandsSeparator();
            });
        }

        public void btnTextThousandToNumber_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                RFunction.RemoveSelectedTextThousandsSeparator();
            });
        }

        public void btnConvertNumbersToWanUnit_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                RFunction.ShowConvertNumbersToWanUnit();
            });
        }

        public void btnSelectAllTables_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                TableTools.SelectAllTables(Globals.ThisAddIn.Application?.ActiveDocument);
            });
        }

        public void btnRoundTableNumbers_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                // Input passes three gates before rounding: cancel or blank input returns
                // silently, text that is not an integer (e.g. "2.5") shows a warning, and integers
                // outside -15..15 (e.g. "-16") are refused. A valid value such as "2" or "-3" goes
                // to RoundSelectedTableNumbers, and a confirmation appears only when it reports at
                // least one processed cell.
                var app = Globals.ThisAddIn.Application;
                using (var inputForm = new InputForm("请输入保留的小数位数（如：2、0、-3）：", "设置小数位", ""))
                {
                    if (inputForm.ShowDialog() != DialogResult.OK)
                        return;

                    if (string.IsNullOrWhiteSpace(inputForm.UserInput))
                        return;

                    int decimalPlaces;

                    if (!int.TryParse(inputForm.UserInput, out decimalPlaces))
                    {
                        System.Windows.Forms.MessageBox.Show("请输入一个整数数字（可为负数）",
                            "输入错误",
                            System.Windows.Forms.MessageBoxButtons.OK,
                            System.Windows.Forms.MessageBoxIcon.Warning);
                        return;
                    }

                    //根据需求，设置合理范围（可选）
                    if (decimalPlaces < -15 || decimalPlaces > 15)
                    {
                        System.Windows.Forms.MessageBox.Show("小数位数仅支持 -15 到 15。",
                            "输入错误",
                            System.Windows.Forms.MessageBoxButtons.OK,
                            System.Windows.Forms.MessageBoxIcon.Warning);
                        return;
                    }

                    int processed = TableTools.RoundSelectedTableNumbers(decimalPlaces);
                    if (processed > 0)
                    {
                        InfoBox.ShowInfoBox(string.Format("已处理 {0} 个数值单元格。", processed), "blue", 2000);
                    }
                }
            });
        }

        public void btnExportEachTable_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                RFunction.ShowTableExport();
            });
        }

        public void btnTableNumber_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                RFunction.ShowTableNumbering();
            });
        }

        public void btnTableStyleOne_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                TableTools.ApplyTableStyleOne();
            });

        }

        public void btnThinLineTableStyle_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                TableTools.ApplyThinLineTableStyle();
            });

        }

        public void btnThreeLineTable_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                RFunction.ShowThreeLineTableControl();
            });
        }
        #endregion

        #region 格式清理
        /// <summary>
        /// These cleaners receive ActiveDocument directly; any COM error from it or from the
        /// cleaner reaches HandleButtonClick, which records "failed" and shows the message.
        /// </summary>
        public void btnRemoveHeaderUnderline_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                Cleaner.RemoveHeaderBottomBorder(Globals.ThisAddIn.Application.ActiveDocument);
            });
        }
        public void btnRemoveAllFooters_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                Cleaner.RemoveAllFooters(Globals.ThisAddIn.Application.ActiveDocument);
            });
        }

        public void btnRemoveAllHeaders_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                Cleaner.RemoveAllHeaders(Globals.ThisAddIn.Application.ActiveDocument);
            });
        }

        public void btnDeleteHeaderBottomBorder_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                RFunction.RemoveHeaderBottomBorder();
            });
        }

        /// <summary>
        /// needLogin: true matches the default, so this and the other explicit true calls behave
        /// like the calls that omit it.
        /// </summary>
        public void btnRemoveWatermarks_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                Cleaner.RemoveWatermarks(Globals.ThisAddIn.Application.ActiveDocument);
            }, needLogin: true);
        }
        public void btnRemoveLeadingSpaces_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                Cleaner.RemoveLeadingSpaces(Globals.ThisAddIn.Application.ActiveDocument);
            });
        }

        public void btnRemoveInnerSpaces_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                Cleaner.RemoveInnerSpaces(Globals.ThisAddIn.Application.ActiveDocument);
            });
        }

        public void btnClearTextFormatting_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                var app = Globals.ThisAddIn.Application;
                var doc = app.ActiveDocument;
                var selection = app.Selection;
                Cleaner.ClearTextFormatting_Click(doc, selection);
            });
        }

        public void btnRemoveMarkdownMarkers_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                Cleaner.RemoveMarkdownMarkers(Globals.ThisAddIn.Application.ActiveDocument);
            }, needLogin: true);
        }

        public void btnRemoveBlankPageAfterTable_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                Miravik.Word.Component.Cleaner.RemoveBlankPageAfterTable(Globals.ThisAddIn.Application.ActiveDocument);
            });
        }

        /// <summary>
        /// 清理分页符
        /// </summary>
        /// <param name="control"></param>
        public void btnRemovePageBreaks_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                Miravik.Word.Component.Cleaner.RemovePageBreaks(Globals.ThisAddIn.Application.ActiveDocument);
            });
        }

        /// <summary>
        /// 清理分节符
        /// </summary>
        /// <param name="control"></param>
        public void btnRemoveSectionBreaks_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                Miravik.Word.Component.Cleaner.RemoveSectionBreaks(Globals.ThisAddIn.Application.ActiveDocument);
            });
        }

        /// <summary>
        /// md2HTML
        /// </summary>
        /// <param name="control"></param>
        public void btnMarkdownConverter_Click(IRibbonControl control)
        {
            // needLogin: false skips both the login and the permission check, so this converter
            // works for signed-out users.
            HandleButtonClick(control, () =>
            {
                MarkdownConverter.ImportMarkdownAsHtml(Globals.ThisAddIn.Application.ActiveDocument);
            }, needLogin: false);
        }

        #endregion

        #region 排版

        public void btnAddSpaceCnEns_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                RFunction.AddSpaceCnEn(false);
            });

        }

        /// <summary>
        /// 删除空白段落
        /// </summary>
        /// <param name="control"></param>
        public void btnRemoveEmptyParas_Click(IRibbonControl control)
        {
            // This handler and btnRemoveEmptyParagraphs_Click call the same method; they differ
            // only in control id, so each gets its own history entry and recorded operation.
            HandleButtonClick(control, () =>
            {
                RFunction.RemoveEmptyParas(false);
            });

        }

        public void btnRemoveEmptyParagraphs_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                RFunction.RemoveEmptyParas(false);
            });

        }

        public void btnFormatDelWhitespace_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                RFunction.DelWhitespace(false);
            });

        }

        /// <summary>
        /// 删除半角空格
        /// </summary>
        /// <param name="control"></param>
        public void btnRemoveHalfWidthSpaces_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                RFunction.RemoveHalfWidthSpaces(false);
            }, needLogin: true);
        }

        /// <summary>
        /// 删除超链接
        /// </summary>
        /// <param name="control"></param>
        public void btnRemoveHyperlinks_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                RFunction.RemoveHyperlinks(false);
            });
        }

        public void btnReplacePunctuation_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                RFunction.ConvertPunctuationEnToCn(false);
            });

        }

        public void btnReplaceChinesePunctuation_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                RFunction.ConvertPunctuationCnToEn(false);
            });

        }

        public void btnReplaceSoftReturns_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                WordEdit.ReplaceSoftReturns(Globals.ThisAddIn.Application.ActiveDocument);
            });
        }

        public void btnAlignChineseNames_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                ChineseNameAligner.AlignTwoCharacterNamesToThreeCharacters(Globals.ThisAddIn.Application.ActiveDocument);
            });
        }

        public void btnReplaceNumberBrackets_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                WordEdit.ReplaceNumberBrackets(Globals.ThisAddIn.Application.ActiveDocument);
            });
        }

        public void btnStandardPunctuation_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                RFunction.StandardPunctuation();
            });
        }

        public void btnConvertSimplifiedToTraditional_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                RFunction.ConvertSimplifiedToTraditional();
            });
        }

        public void btnConvertTraditionalToSimplified_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                RFunction.ConvertTraditionalToSimplified();
            });
        }

        public void btnUnprotectVbaProject_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                RFunction.UnprotectVbaProject();
            });
        }

        public void btnVBACode_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                WindowTask.Show("代码库", () => WordWebPageHelper.VBAUserControl(), model: TaskPaneSizeType.Full);
            });
        }


        /// <summary>
        /// 首行缩进2字符
        /// </summary>
        /// <param name="control"></param>
        public void btnFirstLineIndent_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                var app = Globals.ThisAddIn.Application;
                var doc = app?.ActiveDocument;
                var selection = app?.Selection;
                // doc and selection may be null here when Application is null; WordEdit receives
                // them as they are.
                WordEdit.FirstLineIndent2Chars(doc, selection);
            });
        }

        public void btnAbsoluteCenter_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                RFunction.AbsoluteCenter();
            });
        }

        public void btnStaticNumbering_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.ShowStaticNumbering());
        }

        public void btnSetOutlineLevels_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.ShowSetOutlineLevels());
        }


        /// <summary>
        /// The parameters are pattern then input, the reverse of Regex.IsMatch's argument order,
        /// and the regex is rebuilt on every call.
        /// </summary>
        private static bool TestRegExp(string pattern, string input)
        {
            return System.Text.RegularExpressions.Regex.IsMatch(input, pattern);
        }

        /// <summary>
        /// True when the selection covers whole paragraphs: it must start at or before the first
        /// paragraph's start and end at or after the last paragraph's end minus one, so the final
        /// paragraph mark may be left out. For a single paragraph spanning 100–150, a selection
        /// 100–149 qualifies and 101–149 does not. A missing or empty selection, an empty paragraph
        /// list or any COM error returns false.
        /// </summary>
        private static bool IsCompleteParagraphSelection(Word.Selection selection)
        {
            if (selection == null || !Miravik.Word.Common.WordOperators.HasRealSelection(selection))
            {
                return false;
            }

            Word.Paragraphs paragraphs = null;
            Word.Paragraph firstParagraph = null;
            Word.Paragraph lastParagraph = null;
            Word.Range selectionRange = null;
            Word.Range firstParagraphRange = null;
            Word.Range lastParagraphRange = null;

            try
            {
                selectionRange = selection.Range;
                paragraphs = selectionRange.Paragraphs;
                if (paragraphs == null || paragraphs.Count == 0)
                {
                    return false;
                }

                // Word collections are 1-based, so [1] and [Count] are the first and last
                // paragraphs.
                firstParagraph = paragraphs[1];
                lastParagraph = paragraphs[paragraphs.Count];
                firstParagraphRange = firstParagraph.Range;
                lastParagraphRange = lastParagraph.Range;

                return selection.Start <= firstParagraphRange.Start
                    && selection.End >= lastParagraphRange.End - 1;
            }
            catch
            {
                return false;
            }
            finally
            {
                // Each COM reference is released in its own try so one failing release cannot skip
                // the rest; the order is the reverse of acquisition.
                try { if (lastParagraphRange != null) Marshal.ReleaseComObject(lastParagraphRange); } catch { }
                try { if (firstParagraphRange != null) Marshal.ReleaseComObject(firstParagraphRange); } catch { }
                try { if (lastParagraph != null) Marshal.ReleaseComObject(lastParagraph); } catch { }
                try { if (firstParagraph != null) Marshal.ReleaseComObject(firstParagraph); } catch { }
                try { if (paragraphs != null) Marshal.ReleaseComObject(paragraphs); } catch { }
                try { if (selectionRange != null) Marshal.ReleaseComObject(selectionRange); } catch { }
            }
        }

        public void btnSegmentBySequenceNumber_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.ShowSegmentBySequenceNumber());
        }

        public void btnSequenceRenumbering_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.ShowSequenceRenumbering());
        }

        #endregion

        #region Debug 地址菜单
        /// <summary>
        /// Lacks the IRibbonControl parameter of a ribbon callback and does not go through
        /// HandleButtonClick: there is no login or permission check, no recording and no history,
        /// and it calls TableTools directly instead of RFunction.
        /// </summary>
        public void btnTableNumberToNegativeConverter_Click()
        {
            var app = Globals.ThisAddIn.Application;
            if (app == null || app.ActiveDocument == null)
            {
                MessageBox.Show("未检测到活动 Word 文档。");
                return;
            }

            try
            {
                TableTools.ConvertNumbersToNegative();
            }
            catch (Exception ex)
            {
                LogHelper.Error("表格正数转负数失败", ex);
                System.Windows.Forms.MessageBox.Show("正数转负数失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Runs without HandleButtonClick, so it needs no login and leaves no record or history
        /// entry.
        /// </summary>
        public void Test_Click(IRibbonControl control)
        {
            //生成DEMO
            WordWebPageHelper.ShowDemoForm();
        }


        #endregion

        #region 图片处理

        public void btnImageResize_Click(IRibbonControl control)
        {
        }

        public void btnImage2File_Click(IRibbonControl control)
        {
        }

        public void btnLongImage2Page_Click(IRibbonControl control)
        { }


        #endregion

        #region 辅助方法
        /// <summary>
        /// Finds the manifest resource by an ordinal, case-insensitive name match and reads the
        /// first match to the end as text, using StreamReader's default UTF-8 decoding with BOM
        /// detection. It returns null when no name matches.
        /// </summary>
        private static string GetResourceText(string resourceName)
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            string[] resourceNames = asm.GetManifestResourceNames();
            for (int i = 0; i < resourceNames.Length; ++i)
            {
                if (string.Compare(resourceName, resourceNames[i], StringComparison.OrdinalIgnoreCase) == 0)
                {
                    using (StreamReader resourceReader = new StreamReader(asm.GetManifestResourceStream(resourceNames[i])))
                    {
                        if (resourceReader != null)
                        {
                            return resourceReader.ReadToEnd();
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Both catches are empty, so a failed status bar write never interrupts the caller and
        /// leaves no log.
        /// </summary>
        private void ShowStatusBarMessage(string message)
        {
            try
            {
                Globals.ThisAddIn.Application.StatusBar = message;
            }
            catch (System.Runtime.InteropServices.COMException)
            {
            }
            catch (Exception)
            {
            }
        }
        #endregion

        #region 公式计算
        public void btnExpressionCalculator_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                RFunction.ShowExpressionEvaluator();
            });
        }
        #endregion

        #region 大小写转换
        public void btnRMBConverter_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                RFunction.ShowRMBConverter();
            });
        }

        public void btnDateToUppercase_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                RFunction.ShowDateUppercaseConverter();
            });
        }
        #endregion

        #region 脱敏处理
        public void btnCopyText_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                // Like the other panes here, the title string identifies the pane to WindowTask
                // and the lambda defers building its control.
                WindowTask.Show("复制文本", () => WordWebPageHelper.CopyText(), model: TaskPaneSizeType.XXXLarge);
            });
        }

        public void btnBatchTextReplace_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                WordWebPageHelper.ShowBatchTextReplace();
            });
        }

        /// <summary>
        /// 保存后关闭，适合保存一次关一次的文件处理节奏。
        /// </summary>
        public void btnSaveAndClose_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                RFunction.ShowSaveAndClose();
            }, needLogin: true);
        }

        /// <summary>
        /// 打开 PDF 去密码窗格，优先处理 ww.pdf 这类同时有 owner 权限密码和 user 打开密码的文件。
        /// </summary>
        public void btnPdfSecurity_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                WindowTask.Show("PDF去密码", () => PdfSecurityTaskPaneFactory.Create(), model: TaskPaneSizeType.XXXLarge);
            }, needLogin: true);
        }

        /// <summary>
        /// 注销 RibbonUI 持有的主机侧 Token 同步订阅。
        /// </summary>
        public void DisposeTokenSyncSubscription()
        {
            // Can be called repeatedly: the field is cleared in finally even when Dispose throws,
            // so a second call finds null and does nothing.
            try
            {
                _tokenSyncSubscription?.Dispose();
            }
            catch (Exception ex)
            {
                LogHelper.Warn("RibbonUI 注销 Token 同步订阅失败：" + ex.Message);
            }
            finally
            {
                _tokenSyncSubscription = null;
            }
        }

        public void btnRandomContent_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                WindowTask.Show("随机数据", () => RandomContentTaskPane.Create(), model: TaskPaneSizeType.XXXLarge);
            });
        }

        public void btnTextTranslator_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                // The default target language is taken from the selected text only when there is a
                // real selection that is not a whole-table-cell selection. Otherwise it comes from
                // the whole document, even though hasValidSelection may still be true for a cell
                // selection and is passed to the pane as such.
                var app = Globals.ThisAddIn.Application;
                if (app == null || app.ActiveDocument == null)
                {
                    InfoBox.ShowWarning("未检测到活动 Word 文档。");
                    return;
                }

                var selection = app.Selection;
                bool hasValidSelection = Miravik.Word.Common.WordOperators.HasRealSelection(selection);
                bool hasTableCellSelection = hasValidSelection && Miravik.Word.Common.WordHelper.HasCompleteTableCellSelection(selection);
                Microsoft.Office.Interop.Word.Range selectionRange = null;
                string defaultTargetLanguage;
                try
                {
                    if (hasValidSelection && !hasTableCellSelection)
                    {
                        selectionRange = selection.Range;
                        defaultTargetLanguage = Miravik.Word.Components.TextTranslator.DetermineDefaultTargetLanguage(selectionRange.Text);
                    }
                    else
                    {
                        defaultTargetLanguage = Miravik.Word.Components.TextTranslator.DetermineDefaultTargetLanguage(app.ActiveDocument);
                    }
                }
                finally
                {
                    // Only the Range this method fetched is released; the Selection object itself
                    // is left alone.
                    if (selectionRange != null)
                    {
                        try { System.Runtime.InteropServices.Marshal.ReleaseComObject(selectionRange); }
                        catch { }
                    }
                }

                WindowTask.Show("文本翻译", () => TextTranslatorTaskPaneHelper.ShowTextTranslatorTaskPane(hasValidSelection, defaultTargetLanguage), model: TaskPaneSizeType.XXXLarge);
            });
        }

        public void btnOCR_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                PerformOCR();
            });
        }

        /// <summary>
        /// 执行OCR操作：识别剪贴板中的图片并插入Word文档
        /// </summary>
        private void PerformOCR()
        {
            // A null or empty recognition result ends silently. Every "<table" opening tag gets
            // border attributes, e.g. "<table>" becomes "<table border=\"1\" style=\"...\">", so
            // Word renders visible cell borders when the HTML is imported.
            string recognitionResult = OCR.RecognitionClipboard();
            if (!string.IsNullOrEmpty(recognitionResult))
            {
                recognitionResult = recognitionResult.Replace("<table", "<table border=\"1\" style=\"border-collapse: collapse; border: 1px solid #000;\"");
                InsertHTMLToCurrentDocument(recognitionResult);
            }
        }
        /// <summary>
        /// Inserts HTML by writing it to a temp .html file and calling InsertFile at the
        /// caretbefore the selection start, after refusing a missing document or selection, a
        /// protected document or a position inside a table. The work is wrapped in one custom undo
        /// record with screen updating turned off, and the previous screen-updating state and
        /// selection offsets are restored afterwards. Every error, including its own refusals, is
        /// shown in a message box and not rethrown, so HandleButtonClick still treats the click as
        /// completed.
        /// </summary>
        private void InsertHTMLToCurrentDocument(string html)
        {
            Application app = null;
            string tempHtmlPath = null;

            try
            {
                app = Globals.ThisAddIn.Application;
                var activeDoc = app?.ActiveDocument;
                var selection = app?.Selection;
                if (activeDoc == null || selection == null)
                {
                    throw new InvalidOperationException("未检测到活动 Word 文档或插入位置。");
                }

                if (activeDoc.ProtectionType != Word.WdProtectionType.wdNoProtection)
                {
                    throw new InvalidOperationException("文档受保护，无法插入 OCR 识别结果。");
                }

                // The offsets are captured before anything is inserted and reapplied as plain
                // numbers in the finally block.
                int selectionStart = selection.Start;
                int selectionEnd = selection.End;
                // Duplicate gives an independent range, so collapsing and moving it does not move
                // the user's selection.
                Word.Range insertRange = selection.Range.Duplicate;
                try
                {
                    if (WordHelper.IsRangeInTable(insertRange))
                    {
                        throw new InvalidOperationException("图片转表格会插入新的表格，暂不支持在现有表格单元格内执行。请将光标移到普通正文后重试。");
                    }

                    insertRange.Collapse(Word.WdCollapseDirection.wdCollapseStart);
                    // These flags track what was actually started, so the finally block only ends
                    // an undo record that began and restores the real earlier ScreenUpdating
                    // value.
                    bool undoRecording = false;
                    bool oldScreenUpdating = true;
                    try
                    {
                        try { oldScreenUpdating = app.ScreenUpdating; } catch { }
                        try
                        {
                            // A custom undo record lets one Undo remove both the inserted
                            // paragraph mark and the imported HTML.
                            app.UndoRecord.StartCustomRecord("OCR 插入识别结果");
                            undoRecording = true;
                        }
                        catch { }
                        try { app.ScreenUpdating = false; } catch { }
                        // Inserts a paragraph mark at the start and then collapses the range back
                        // to the original start, so the file lands before that mark. With the
                        // caret at 120, the mark goes to 120, the range resets to 120–120, and
                        // after InsertFile the mark follows the imported content and keeps it
                        // apart from the old text.
                        insertRange.InsertBefore("\r");
                        insertRange.SetRange(selectionStart, selectionStart);

                        // A GUID in "N" format gives 32 hex digits, so concurrent inserts never
                        // share a temp file name.
                        tempHtmlPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".html");
                        File.WriteAllText(tempHtmlPath, html, System.Text.Encoding.UTF8);
                        insertRange.InsertFile(tempHtmlPath);
                    }
                    finally
                    {
                        try { app.ScreenUpdating = oldScreenUpdating; } catch { }
                        if (undoRecording)
                        {
                            try { app.UndoRecord.EndCustomRecord(); } catch { }
                        }
                        try { app.Selection.SetRange(selectionStart, selectionEnd); } catch { }
                    }
                }
                finally
                {
                    try { Marshal.ReleaseComObject(insertRange); } catch { }
                }
            }
            catch (COMException ex)
            {
                MessageBox.Show("Word 操作发生错误: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception ex)
            {
                MessageBox.Show("发生未知错误: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Runs on every path, including failures, so the temp file is removed whenever it
                // was created.
                if (!string.IsNullOrEmpty(tempHtmlPath) && File.Exists(tempHtmlPath))
                {
                    File.Delete(tempHtmlPath);
                }
            }
        }

        public void btnOCRPdf_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                OCRPdf.Show(WindowSizeHelper.GetBaseWindowSize(WindowSizeType.XLarge));
            });
        }

        public void btnSpecialSymbols_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                RFunction.ShowMiravikSymbols();
            });
        }
        #endregion

        #region 大眼夹Word设置

        public void btnPrireVexSettings_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                // The dialog gets load and save delegates, so reading and persisting the
                // highlighter settings stay in NumberHighlighter.
                AppSettingsDialog.ShowWord(
                    () => NumberHighlighter.LoadSettings(),
                    settings => NumberHighlighter.SaveSettings(settings));
            });
        }

        #endregion

        #region 导出
        /// <summary>
        /// 广播主题变更通知到所有打开的任务窗格
        /// </summary>
        private void BroadcastThemeChangeNotification()
        {
            // Sends a "ThemeChanged" message carrying the current UTC ticks to every pane whose
            // control is a WebViewUserControl and skips the rest. The pane list is copied first so
            // the loop is not affected if panes open or close while it sends.
            try
            {
                LogHelper.WriteLog("开始广播主题变更通知...");

                // 发送主题变更通知到所有任务窗格
                object themeData = new
                {
                    timestamp = DateTime.UtcNow.Ticks
                };

                var tasksSnapshot = WindowTask.tasks.ToList();
                foreach (var taskDto in tasksSnapshot)
                {
                    if (taskDto.Task.Control is WebViewUserControl webViewControl)
                    {
                        try
                        {
                            // The returned task is discarded, so the inner catch only sees
                            // exceptions thrown before SendSafeMessage returns.
                            _ = webViewControl.SendSafeMessage("ThemeChanged", themeData);
                            LogHelper.WriteLog($"已向窗格 '{taskDto.Name}' 发送主题变更通知");
                        }
                        catch (Exception ex)
                        {
                            LogHelper.LogError($"向窗格 '{taskDto.Name}' 发送主题变更通知失败: {ex.Message}");
                        }
                    }
                }
                LogHelper.WriteLog("主题变更广播完成");
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"广播主题变更时发生全局错误: {ex.Message}");
            }
        }

        #endregion

        public void btnDesensitizationHandler_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                WindowTask.Show("脱敏处理器",() => DesensitizationTaskPaneHelper.ShowDesensitizationTaskPane(),model:TaskPaneSizeType.XXXLarge);
            });
        }

        public void btnAutoFormatHandler_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                // LoadParams must run before _presetTemplates is read. Missing presets become an
                // empty list, and the anonymous object is handed to the pane as its initial data.
                // Failures are shown here and not rethrown, so HandleButtonClick still records the
                // click as completed.
                try
                {
                    // 加载文档处理模型
                    AutoFormatHandler.LoadParams();

                    List<string> defaultGroups = AutoFormatHandler._presetTemplates?.Keys?.ToList() ?? new List<string>();
                    List<string> customGroups = AutoFormatHandler.GetCustomTemplates().Keys.ToList();

                    var styleGroupsData = new
                    {
                        useDefaultGroups = true,
                        defaultGroups = defaultGroups,
                        customGroups = customGroups
                    };

                    WindowTask.Show("自动排版设置", () => CustomStyleManagerTaskPaneHelper.ShowCustomStyleManagerTaskPane(styleGroupsData),TaskPaneSizeType.XXXLarge);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"加载样式组数据失败: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            });
        }

        public void btnAutoFormat_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                RFunction.ApplyAutoFormatWithUserSettings();
            });
        }

        public void btnAutoFormatSettings_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                RFunction.ShowAutoFormatSettings();
            });
        }

        public void btnTemplateDetail_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                RFunction.ShowAutoFormatTemplateDetail();
            });
        }

        public void btnCleanTrailingBlankPages_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                RFunction.CleanTrailingBlankPagesInDocument();
            });
        }

        public void btnDetectDocumentTitle_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                RFunction.DetectDocumentTitleInDocument();
            });
        }

        public void btnDetectHeadingStructure_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                RFunction.DetectHeadingStructureInDocument();
            });
        }

        public void btnFormatSignature_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                RFunction.FormatSignatureInDocument();
            });
        }

        public void btnFormatSigningBlockColumns_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                RFunction.FormatSigningBlockColumnsInDocument();
            });
        }

        public void btnFormatAllTables_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                RFunction.FormatAllTablesInDocument();
            });
        }

        public void btnManualFormat_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                // One callback serves several buttons, chosen by control id; an id not listed does
                // nothing but is still recorded as attempted and added to history.
                switch (control.Id)
                {
                    case "btnFormatTitle": RFunction.ApplyTitleStyle(); break;
                    case "btnFormatSubtitle": RFunction.ApplySubtitleStyle(); break;
                    case "btnFormatHeading1": RFunction.ApplyHeading1Style(); break;
                    case "btnFormatHeading2": RFunction.ApplyHeading2Style(); break;
                    case "btnFormatHeading3": RFunction.ApplyHeading3Style(); break;
                    case "btnFormatHeading4": RFunction.ApplyHeading4Style(); break;
                    case "btnFormatHeading5": RFunction.ApplyHeading5Style(); break;
                    case "btnFormatHeading6": RFunction.ApplyHeading6Style(); break;
                    case "btnFormatHeading7": RFunction.ApplyHeading7Style(); break;
                    case "btnFormatNormal": RFunction.ApplyNormalStyle(); break;
                }
            });
        }

        public void btnStyleTuningHelper_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                WindowTask.Show("层级样式调整", () => StyleTuningHelper.ShowStyleTuningPane(),model:TaskPaneSizeType.Medium);
            }, needLogin: true);
        }

        public void btnExportStyleGroup_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                var app = Globals.ThisAddIn.Application;
                var doc = app?.ActiveDocument;

                if (doc == null)
                {
                    InfoBox.ShowInfoBox("未检测到活动 Word 文档。", "yellow");
                    return;
                }

                // 提取样式组配置
                try
                {
                    // The extracted group serves only as a check: a null result or an exception
                    // shows a red notice and stops before the pane opens.
                    var styleGroup = ExportStyleGroup.ExtractStyleGroupFromDocument(doc);
                    if (styleGroup == null)
                    {
                        InfoBox.ShowInfoBox("提取样式组失败，请检查文档内容。", "red", 3000);
                        return;
                    }
                }
                catch (Exception ex)
                {
                    InfoBox.ShowInfoBox("提取样式组失败：" + ex.Message, "red", 3000);
                    return;
                }

                // 创建任务窗格
                var taskPane = ExportStyleGroupTaskPaneHelper.ShowExportStyleGroupTaskPane();
                taskPane?.Show();
            });
        }

        public void btnCollectText_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                CollectText.ShowMaterialLibraryDialog();
            });
        }

        public void btnPaperMaster_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                Miravik.Word.Component.QuestionBank.QuestionBankTaskPane.ShowPaperMasterDialog();
            });
        }

        public void btnExportPdf_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                RFunction.ShowExportPdf();
            });
        }

        public void btnExportImage_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                RFunction.ShowExportImage();
            });
        }

        public void btnLibrary_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                // Library receives a callback so it can open the login window on this instance
                // when it needs a signed-in user.
                Miravik.Mix.Library.Show(new Action(() =>
                {
                    this.ShowLoginRigster();
                }) );
            });
        }

        public void btnOneClickBeautification_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                RFunction.ShowBeautification();
            });
        }

        public void btnBeautifulTableSettings_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                RFunction.ShowBeautifulTableSettings();
            }, needLogin: false);
        }
        #endregion

        #region 个人中心


        /// <summary>
        /// When signed in with an avatar URL, the cached bitmap is returned if it came from the
        /// same URL, compared case-insensitively. Otherwise a background download starts and the
        /// default resource image is returned for now. When the download finishes it invalidates
        /// this control, the host asks again, and the cached bitmap is then returned.
        /// </summary>
        public Bitmap GetUserImage(IRibbonControl control)
        {
            if (UserSession.IsLoggedIn)
            {
                // Falls back to the existing cache when the session's user is null, so a temporary
                // null does not clear the account shown.
                userInfo = UserSession.CurrentUser ?? userInfo;
                string imageUrl = userInfo?.Wx_headimgurl;
                if (!string.IsNullOrEmpty(imageUrl))
                {
                    if (Wx_headimg != null &&
                        string.Equals(_userImageUrl, imageUrl, StringComparison.OrdinalIgnoreCase))
                    {
                        return Wx_headimg;
                    }

                    BeginLoadUserImage(imageUrl, control.Id);
                }
            }
            return ResourceImages.Instance.GetImage(control.Id);
        }

        /// <summary>
        /// CompareExchange turns the flag from 0 to 1 only when idle; a call while a download runs
        /// returns at once, and its URL is not queued. A null download keeps the old cache. On
        /// success the new bitmap and URL replace the old ones before the old bitmap is disposed,
        /// and the redraw of this control and "userSplit" is posted to the UI thread. The flag
        /// returns to 0 in finally on every path.
        /// </summary>
        private void BeginLoadUserImage(string imageUrl, string controlId)
        {
            if (Interlocked.CompareExchange(ref _userImageLoading, 1, 0) != 0)
                return;

            _ = Task.Run(() =>
            {
                try
                {
                    var image = ImageHelper.LoadImageFromUrl(imageUrl);
                    if (image == null)
                        return;

                    var previousImage = Wx_headimg;
                    Wx_headimg = image;
                    _userImageUrl = imageUrl;

                    try { previousImage?.Dispose(); } catch { }
                    uiContext.Post(_ =>
                    {
                        try
                        {
                            this.ribbon?.InvalidateControl(controlId);
                            this.ribbon?.InvalidateControl("userSplit");
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Warn("[Ribbon] UserImageLoaded Invalidate 异常：" + ex.Message);
                        }
                    }, null);
                }
                catch (Exception ex)
                {
                    LogHelper.Warn("[Ribbon] 用户头像后台加载失败：" + ex.Message);
                }
                finally
                {
                    Interlocked.Exchange(ref _userImageLoading, 0);
                }
            });
        }

        //标签名称
        public string users_Label(IRibbonControl control)
        {
            // Reading userInfo here can itself fill the cache from the session, so the null test
            // checks the getter's result.
            if (UserSession.IsLoggedIn && userInfo != null)
            {
                return "用户名：" + userInfo.Account;
            }
            return "";
        }
        //注册
        public void btnRegister_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                this.ShowLoginRigster(screen: "register");
            }, needLogin: false);
        }

        //点击登录
        public void btnLogin_Click(IRibbonControl control)
        {
            // Signed in: a missing avatar is downloaded synchronously on this thread, then the
            // member page opens with UpdateUserInfo as its callback. Signed out: the login window
            // opens and reload runs right away, and reload is also given to the login flow as its
            // callback. needLogin is false so this works while signed out.
            HandleButtonClick(control, () =>
            {
                if (UserSession.IsLoggedIn)
                {
                    if (Wx_headimg == null)
                    {
                        Wx_headimg = Miravik.Common.ImageHelper.LoadImageFromUrl(userInfo.Wx_headimgurl);
                    }
                    WebPageHelper.ShowMember(UpdateUserInfo);
                }
                else
                {
                    ShowLoginRigster();
                    reload();
                }
                if (userInfo != null)
                {
                    // Tags later error reports with the user id whenever a user is cached,
                    // whichever branch ran.
                    Miravik.Word.Common.ExceptionHandler.UserId = userInfo.Id.ToString();
                }
            }, needLogin: false);
        }

        //标签名称
        public string personal_Center(IRibbonControl control)
        {
            // Drives the account button label; the getter fills userInfo lazily before Account is
            // read.
            if (UserSession.IsLoggedIn)
            {
                return userInfo.Account;
            }
            return "登录";
        }

        public void UserInfoMsg_Click(IRibbonControl control)
        {
            // In shared-account mode the user page opens directly and HandleButtonClick is
            // skipped, so there is no login check, record or history.
            if (DesktopAccountBridge.UseSharedAccount)
            {
                WebPageHelper.ShowBusinessWebAsync("user/index.html");
                return;
            }
            HandleButtonClick(control, () =>
            {
                if (Wx_headimg == null)
                {
                    Wx_headimg = ImageHelper.LoadImageFromUrl(userInfo.Wx_headimgurl);
                }
                var userInfoDialog = new UserInfoMsg(Wx_headimg);
                userInfoDialog.ShowDialog();

            });
        }

        public void btnChangePwd_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                UserAuthService.ShowPasswordResetAsync(Mac, reload, MiravikInfo.Version);

            });
        }

        public void btnSwitchAccount_Click(IRibbonControl control)
        {
            // The async lambda becomes async void under HandleButtonClick's Action, so the wrapper
            // returns at the first await and adds history then. The prompt text depends on
            // shared-account mode first, then native session. After Yes, the token refresh monitor
            // stops before logout, and reload runs even when logout is unconfirmed. The login
            // window opens 200 ms later on the UI thread with account selection enabled.
            HandleButtonClick(control, async () =>
            {
                if (MessageBox.Show(
                        DesktopAccountBridge.UseSharedAccount
                            ? "切换账号将同步退出本机易造价、大眼夹、计时器和启动器。普通浏览器保持独立登录。是否继续？"
                            : UserSession.IsNativeSession
                                ? "您确定要退出本机插件并切换账户吗？插件内网页也会退出。"
                                : "您确定要退出并切换账户吗？",
                        MiravikInfo.ProductName, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {   //关闭校验授权频率
                    Miravik.License.License.StopTokenRefreshMonitor();
                    if (!await UserSession.LogoutDeviceAsync())
                    {
                        MessageBox.Show("退出尚未完全确认，请检查本机账号组件和网络后重试。", MiravikInfo.ProductName);
                    }
                    reload();
                    //200毫秒后显示登录窗体
                    _ = Task.Run(async () =>
                    {
                        await Task.Delay(200);
                        uiContext.Post(_ =>
                        {
                            this.ShowLoginRigster(true);
                        }, null);
                    });
                }
            }, false);
        }
        /// <summary>
        /// reload is passed as the completion callback, so a finished login refreshes the cached
        /// user and the user controls.
        /// </summary>
        private void ShowLoginRigster(bool selectAccount = false, string screen = null)
        {
            UserAuthService.ShowLoginAsync(Mac, reload, MiravikInfo.Version, selectAccount, screen, StorageKey.word);
        }

        /// <summary>
        /// Tags "0" through "7" pass with no login at all. Otherwise a signed-out user gets a
        /// message and the login window, and the method returns false. A signed-in user with an
        /// empty tag passes, and any other tag is split on '*' with only the first part checked,
        /// e.g. "Table*Sort rows" checks "Table" through IsLicence. An exception is logged and
        /// returns false.
        /// </summary>
        public bool isLogin(string TagName)
        {
            if (IsDebugPermissionBypass()) return true;
            if (TagName == "0" || TagName == "1" || TagName == "2" || TagName == "3" || TagName == "4" || TagName == "5" || TagName == "6" || TagName == "7")
            {
                return true;
            }
            var isLogin = false;
            try
            {
                if (UserSession.IsLoggedIn)
                {
                    if (!string.IsNullOrEmpty(TagName))
                    {
                        // The text after the first '*' is split out but plays no part in the
                        // decision.
                        string[] spiltName = TagName.Split('*');
                        string strModel = spiltName[0];
                        string strModelMsg = string.Empty;
                        if (spiltName.Length > 1)
                        {
                            strModelMsg = spiltName[1];
                        }
                        if (IsLicence(strModel))
                        {
                            isLogin = true;
                        }
                    }
                    else
                    {
                        isLogin = true;
                    }
                }
                else
                {
                    isLogin = false;
                    MessageBox.Show("登录后即可畅享此功能", MiravikInfo.ProductName);
                    ShowLoginRigster();
                }
            }
            catch (Exception ex)
            {
                Miravik.Word.Common.ExceptionHandler.LogException(new ErrorInfo { ErrorCode = "isLogin", Message = ex.Message, StackTrace = ex.StackTrace.ToString(), Module = "判断用户是否登录" });
            }
            return isLogin;
        }
        /// <summary>
        /// Checks only that a session exists, not feature permission; a signed-out user gets the
        /// same message and login window as isLogin.
        /// </summary>
        public bool isLoginOnly(string TagName)
        {
            var isLogin = false;

            if (UserSession.IsLoggedIn)
            {

                if (!string.IsNullOrEmpty(TagName))
                {
                    string[] spiltName = TagName.Split('*');
                    string strModel = spiltName[0];
                    string strModelMsg = string.Empty;
                    if (spiltName.Length > 1)
                    {
                        strModelMsg = spiltName[1];
                    }
                }
                isLogin = true;
            }
            else
            {
                isLogin = false;
                MessageBox.Show("登录后即可畅享此功能", MiravikInfo.ProductName);
                this.ShowLoginRigster();
            }

            return isLogin;
        }
        /// <summary>
        /// 是否存在权限
        /// </summary>
        /// <param name="strModel"></param>
        /// <returns></returns>
        public bool IsLicence(string strModel)
        {
            // Order of checks: experience mode decides alone, showing its message when it refuses.
            // If authority preparation fails, a cached permission grants and a shown retry message
            // refuses; otherwise the checks continue. A lifetime permission grants. A held
            // permission with a group code grants unless expired; an expired one is refreshed and
            // then either granted, refused with a sync notice, or offered renewal. A held
            // permission without a group code grants only through inherited cost authority. A
            // missing permission gets one refresh attempt, then a sync notice or the upgrade
            // offer, and returns false.
            Miravik.License.License.productKey = StorageKey.word;
            MessageBoxButtons buttons = MessageBoxButtons.OKCancel;

            var valid = false;
            string message;
            bool isOk;
            if (UserSession.IsExperience(out isOk, out message))
            {
                if (!isOk)
                {
                    LogHelper.Info(message);
                    MessageBox.Show(message, "温馨提示", MessageBoxButtons.OK);
                }
                return isOk;
            }

            AuthorityPrepareResult permissionSyncStatus = Miravik.License.License.PrepareAuthorityForPermissionCheck("IsLicence");
            if (permissionSyncStatus != AuthorityPrepareResult.Success)
            {
                if (Miravik.License.License.TryUseCachedPermissionWhenAuthorityUnavailable(strModel, "Word/PrepareAuthority"))
                    return true;
                if (Miravik.License.License.TryShowAuthoritySyncRetryMessage(permissionSyncStatus, "IsLicence"))
                    return false;
            }

            // Checked before expiry, so a lifetime permission is never refused by an old
            // ExpireTime.
            if (UserSession.HasLifetimePermission(strModel))
                return true;

            if (UserSession.HasPermission(strModel))
            {
                if (UserSession.CurrentAuthority != null &&
                    !string.IsNullOrEmpty(UserSession.CurrentAuthority.GroupCode))
                {
                    if (UserSession.CurrentAuthority.ExpireTime < DateTime.Now)
                    {
                        // A refresh failure falls back to cached permission; without that, the
                        // user is told to retry and false is returned.
                        if (!Miravik.License.License.RefreshAuthorityIfLocalExpireTimePast("ExpireCheck"))
                        {
                            if (Miravik.License.License.TryUseCachedPermissionWhenAuthorityUnavailable(strModel, "Word/ExpireRefresh"))
                                valid = true;
                            else
                            {
                                MessageBox.Show("正在同步会员权限，请稍后重试。", "温馨提示", MessageBoxButtons.OK);
                                return false;
                            }
                        }
                        else
                        {
                        // 服务端续费后，本地 ExpireTime 可能已被覆盖为新时间。
                        // 若本地时间仍已过期，再做一次兜底刷新，避免服务端已授权但本地过渡期未更新。
                        if (!UserSession.HasLifetimePermission(strModel) && UserSession.CurrentAuthority.ExpireTime < DateTime.Now)
                        {
                            if (MessageBox.Show("会员权限已过期，是否续费？", "", buttons) == DialogResult.OK)
                            {
                                WebPageHelper.ShowMemberPayment(UpdateUserInfo);
                            }
                            valid = false;
                        }
                        else
                        {
                            valid = true;
                        }
                        }
                    }
                    else
                    {
                        valid = true;
                    }
                }
                else
                {
                    if (UserSession.HasCostAuthorityInheritedPermission(strModel))
                        valid = true;
                }
            }
            else
            {
                valid = false;
                // Granted returns at once and SyncFailed refuses with a sync notice; any other
                // result falls through to the second refresh and then the upgrade prompt.
                MissingPermissionRefreshResult repairResult =
                    Miravik.License.License.TryRefreshMissingPermissionOnce(strModel, "Word/NoPermission");
                if (repairResult == MissingPermissionRefreshResult.Granted)
                    return true;
                if (repairResult == MissingPermissionRefreshResult.SyncFailed)
                {
                    MessageBox.Show("正在同步会员权限，请稍后重试。", "温馨提示", MessageBoxButtons.OK);
                    return false;
                }
                if (!Miravik.License.License.TryRefreshBeforeNoPermissionDialog("NoPermission"))
                {
                    MessageBox.Show("正在同步会员权限，请稍后重试。", "温馨提示", MessageBoxButtons.OK);
                    return false;
                }

                AuthorityDiagnostics.LogNoPermissionDialog("Word", strModel);
                // Choosing OK only opens payment; valid stays false, so this click does not run
                // the feature even if payment completes.
                if (MessageBox.Show("当前账户等级为：【" + UserSession.CurrentAuthority.GroupName + "】,该级别账户无此功能权限！是否开通权限？", "", buttons) == DialogResult.OK)
                {
                    WebPageHelper.ShowMemberPayment(UpdateUserInfo);
                }
            }

            return valid;
        }

        /// <summary>
        /// Only a native session asks for confirmation; other sessions log out without a prompt. An
        /// unconfirmed logout shows a notice but reload still runs, so the ribbon follows whatever
        /// state the session now reports.
        /// </summary>
        async public void ExitAccount()
        {
            if (UserSession.IsNativeSession)
            {
                if (MessageBox.Show(
                        DesktopAccountBridge.UseSharedAccount
                            ? "退出本机易造价、大眼夹、计时器和启动器？普通浏览器和其他设备保持登录。"
                            : "退出本机插件？插件内网页也会退出，其他设备保持登录。",
                        MiravikInfo.ProductName,
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return;
            }
            if (!await UserSession.LogoutDeviceAsync())
            {
                MessageBox.Show("退出尚未完全确认，请检查本机账号组件和网络后重试。", MiravikInfo.ProductName);
            }
            reload();
        }

        /// <summary>
        /// Resets the cache from the session and redraws the seven account-related controls. It is
        /// also handed to login and password dialogs as their callback. ribbon is used without a
        /// null test, so it requires Ribbon_Load to have stored the ribbon.
        /// </summary>
        public void reload()
        {
            if (UserSession.IsLoggedIn)
            {
                _userInfo = UserSession.CurrentUser;
            }
            else
            {
                _userInfo = null;
            }

            ribbon.InvalidateControl("btnUser");
            ribbon.InvalidateControl("btnLogin");
            ribbon.InvalidateControl("btnRegister");
            ribbon.InvalidateControl("btnMember");
            ribbon.InvalidateControl("btnChangePwd");
            ribbon.InvalidateControl("btnSwitchAccount");
            ribbon.InvalidateControl("userSplit");

        }

        public void btnMember_Click(IRibbonControl control)
        {
            // Bypasses HandleButtonClick, so opening the member page needs a session but no
            // feature permission and leaves no record or history.
            if (isLoginOnly(control.Tag))
            {
                WebPageHelper.ShowMember(UpdateUserInfo);
            }
        }


        public bool SoftwareUpdate_Visible(IRibbonControl control)
        {
            return MiravikInfo.SoftwareUpdatesEnabled;
        }
        public void btnUpdate_Click(IRibbonControl control)//更新软件
        {
            WebPageHelper.UpdateSoft();
        }

        public void btnAboutAuthor_Click(IRibbonControl control)//关于作者
        {
            WebPageHelper.AboutAuthor();
        }

        public void btnWeb_Click(IRibbonControl control)
        {
            WebPageHelper.ShowMiravikWeb();
        }

        public void btnFeedback_Click(IRibbonControl control)
        {
            var feedbackForm = new FeedbackForm();
            feedbackForm.Show();
        }


        public void btnUpgradeMember_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                // needLogin is false so HandleButtonClick skips IsLicence, and isLoginOnly then
                // requires just a session; reload runs as soon as ShowMemberPayment returns.
                if (isLoginOnly(control.Tag))
                {
                    WebPageHelper.ShowMemberPayment(UpdateUserInfo);
                    reload();
                }
            }, needLogin: false);
        }

        public void btnDiscountEvents_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                if (isLoginOnly(control.Tag))
                {
                    // ShowDialog is modal, so reload runs only after the discount dialog closes.
                    var discountEvents = new DiscountEvents(Mac);
                    discountEvents.ShowDialog();
                    reload();
                }

            }, needLogin: false);
        }

        public void btnCostSchool_Click(IRibbonControl control)
        {
            WebPageHelper.ShowCostSchool();
        }

        public void btnLiveHelp_Click(IRibbonControl control)//客服
        {
            // Called without HandleButtonClick; the support page is a local HTML file resolved by
            // GetLocalUrl.
            WindowTask.Show(
                MiravikInfo.ProductName + "客服",
                () => new WebViewUserControl(MiravikInfo.GetLocalUrl("PublishHtml\\LiveHelp.html")),
                model: TaskPaneSizeType.Small);
        }
        /// <summary>
        /// 智能助手面板
        /// </summary>
        public void btnAIAssistant_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                Miravik.Mix.AI.MiravikWorkflow.ShowOfficeWorkflowPanel();
            });
        }

        #endregion

        #region Document
        public void btnFastCollection_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                RFunction.GetFastCollection();
            });

        }

        public void btnChineseIndent_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                RFunction.ApplyDefaultParagraphIndent();
            });

        }

        public void btnIndentSetting_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                RFunction.ShowIndentSetting();
            });

        }

        public void btnParagraphAlignLeft_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                RFunction.ApplySelectedParagraphNoIndent();
            });

        }

        public void btnConvertParaPageBreakBefore_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                RFunction.ConvertParaPageBreakBefore();
            });
        }

        public void btnToggleEmphasisMark_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                RFunction.ToggleEmphasisMark();
            });

        }

        public void btnToggleHiddenText_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                RFunction.ToggleHiddenText();
            });

        }
        #endregion

        #region 公文范式DocumentofficialFormat

        /// <summary>
        /// 公文范式页面设置按钮回调
        /// </summary>
        /// <param name="control"></param>
        public void btnOfficialPageSetup_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                RFunction.ShowOfficialPageSetup();
            });
        }

        public void OfficialFormatOnAction(IRibbonControl control)
        {
            // One callback shared by all the listed buttons, chosen by control id; an unlisted id
            // does nothing but is still recorded and added to history.
            HandleButtonClick(control, () =>
            {
                switch (control.Id)
                {
                    case "btnInsertHorizontalPage": RFunction.InsertHorizontalPage(); break;
                    case "btnInsertBindingLine": RFunction.InsertBindingLine(); break;
                    case "btnQuickSetHeiTiSize3": RFunction.QuickSetHeiTiSize3(); break;
                    case "btnQuickSetKaiTiSize3": RFunction.QuickSetKaiTiSize3(); break;
                    case "btnQuickSetFangSongSize4": RFunction.QuickSetFangSongSize4(); break;
                    case "btnSetBodyTextStyle": RFunction.SetBodyTextStyle(); break;
                    case "btnInsertSingleIssuer": RFunction.InsertSingleIssuer(); break;
                    case "btnInsertJointIssuer": RFunction.InsertJointIssuer(); break;
                    case "btnInsertSeparatorLine": RFunction.InsertSeparatorLine(); break;
                    case "btnInsertLetterLineTop": RFunction.InsertLetterLineTop(); break;
                    case "btnInsertLetterLineBottom": RFunction.InsertLetterLineBottom(); break;
                    case "btnInsertDate": RFunction.InsertDate(); break;
                    case "btnInsertSingleLineEditionMark": RFunction.InsertSingleLineEditionMark(); break;
                    case "btnInsertDoubleLineEditionMark": RFunction.InsertDoubleLineEditionMark(); break;
                    case "btnInsertPageNumberCenter": RFunction.InsertPageNumberCenter(); break;
                    case "btnInsertPageNumberRight": RFunction.InsertPageNumberRight(); break;
                    case "btnInsertPageNumberOutside": RFunction.InsertPageNumberOutside(); break;
                    case "btnInsertPageNumberAtCursor": RFunction.InsertPageNumberAtCursor(); break;
                    case "btnReflowLines": RFunction.ReflowLines(); break;
                    case "btnConvertLineBreaksToParagraphs": RFunction.ConvertLineBreaksToParagraphs(); break;
                    case "btnHighlightNumbers": RFunction.HighlightNumbers(); break;
                    case "btnReplaceBracketsSquareToRound": RFunction.ReplaceBracketsSquareToRound(); break;
                    case "btnReplaceBracketsDoubleSquareToRound": RFunction.ReplaceBracketsDoubleSquareToRound(); break;
                    case "btnConvertNumberToCircledNumber": RFunction.ConvertNumberToCircledNumber(); break;
                    case "btnRemoveShapes": RFunction.RemoveShapes(); break;
                    case "btnConvertFrameToText": RFunction.ConvertFrameToText(); break;
                    case "btnSelectAllNonInlineShapes": RFunction.SelectAllNonInlineShapes(); break;
                    case "btnSelectAllFloatingPictures": RFunction.SelectAllFloatingPictures(); break;
                    case "btnSelectAllFloatingShapes": RFunction.SelectAllFloatingShapes(); break;
                    case "btnSelectCurrentPage": RFunction.SelectCurrentPage(); break;
                    case "btnSelectObjects": RFunction.SelectObjects(); break;
                    case "btnConvertAllInlineShapes": RFunction.ConvertAllInlineShapesToFloatAboveText(); break;
                    case "btnConvertAllInlineShapesToSquareWrap": RFunction.ConvertAllInlineShapesToSquareWrap(); break;
                    case "btnConvertAllInlineShapesToTopBottomWrap": RFunction.ConvertAllInlineShapesToTopBottomWrap(); break;
                    case "btnBringShapesAboveText": RFunction.BringShapesAboveText(); break;
                    case "btnSetSeal": RFunction.SetSeal(); break;
                    case "btnConnectSeal": RFunction.ConnectSeal(); break;
                    case "btnInsertSeal": RFunction.InsertSeal(); break;
                    case "btnExportAsPdf": RFunction.ExportAsPdf(); break;
                    case "btnExportAsPng": RFunction.ExportAsPng(); break;
                    case "btnExportAsDoc": RFunction.ExportAsDoc(); break;
                    case "btnExportAsJpg": RFunction.ExportAsJpg(); break;
                    case "btnExportCurrentPageAsImage": RFunction.ExportCurrentPageAsImage(); break;
                    case "btnSetDocumentPassword": RFunction.SetDocumentPassword(); break;
                    case "btnClearDocumentOpenPassword": RFunction.ClearDocumentOpenPassword(); break;
                    case "btnClearDocumentModifyPassword": RFunction.ClearDocumentModifyPassword(); break;
                }
            });
        }
        public void btnConvertNumberingToText_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                RFunction.ConvertNumberingToText();
            });
        }

        public void btnConvertTextToNumbering_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                RFunction.ConvertTextToNumbering();
            });
        }

        public void btnShowFontConversion_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                RFunction.ShowFontConversion();
            });
        }

        public void btnCreateOfficialStyles_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                RFunction.CreateOfficialStyles();
            });
        }

        public void btnRebuildOfficialStyles_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                RFunction.RebuildOfficialStyles();
            });
        }

        public void btnTitleStyle_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                RFunction.ShowTitleStyleSelector();
            });
        }


        // 保护文档
        public void btnProtectDoc_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                RFunction.RestrictEditing();
            });
        }

        #endregion

        #region Help
        /// <summary>
        /// 在 WPS 中隐藏
        /// </summary>
        /// <param name="control"></param>
        /// <returns></returns>
        public bool GetVisibleForWps(IRibbonControl control)
        {
            // Returns false when IsWps reports true, which hides the bound controls in that host.
            return !MiravikInfo.IsWps();
        }

        public void btnRunScript_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                RFunction.RunScript();
            });
        }

        public void btnCleanCode_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                RFunction.CleanCode();
            });

        }
        #endregion

        #region Document文档阅读器
        //<!--文档阅读器-->
        public void btnReadTexts_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                RFunction.ShowReadTexts();
            });
        }

        #endregion


        #region 函数参数
        public void btnHelpDocument_Click(IRibbonControl control)
        {
            RFunction.ShowHelpDocument();
        }

        #endregion 函数参数

        public bool Excel_Visible(IRibbonControl control)
        {
            // Returns IsRunningInOfficeWord, despite the name, so the bound controls show only
            // when running in Office Word.
            return Miravik.Word.Local.IsRunningInOfficeWord();
        }


        #region 插件版

        /// <summary>
        /// Any exception from the session check returns false, so login-only controls are hidden
        /// rather than the callback failing.
        /// </summary>
        public bool LoginVisible()
        {
            try
            {
                if (UserSession.IsLoggedIn)
                {
                    return true;
                }
            }
            catch
            {
            }
            return false;
        }

        public bool Login_Visible(IRibbonControl control)
        {
            return LoginVisible();
        }

        /// <summary>
        /// Exactly the opposite of Login_Visible, so signed-in and signed-out controls never show
        /// together.
        /// </summary>
        public bool NotLogin_Visible(IRibbonControl control)
        {
            return !LoginVisible();
        }

        public bool Discount_Visible(IRibbonControl control)
        {
            return LoginVisible();
        }

        #endregion
        /// <summary>
        /// Despite the name, this is a synchronous call that returns whatever
        /// AddCurrentUserOperation does before it.
        /// </summary>
        public void LogUserOperationAsync(string tagName)
        {
            FileUploadLog.AddCurrentUserOperation(tagName);
        }

        /// <summary>
        /// Passed as the callback to member and payment pages so the cache picks up account
        /// changes; it does not redraw the ribbon.
        /// </summary>
        public void UpdateUserInfo()
        {
            _userInfo = UserSession.CurrentUser;
        }

        /// <summary>
        /// Same steps as the silent-login task in Ribbon_Load: cached logins skip the authority
        /// fetch, and a signed-in result refreshes the cache and posts a full redraw. Exceptions
        /// are logged at info level.
        /// </summary>
        private async Task LoadData()
        {
            try
            {
                bool loggedByCache = await Miravik.License.License.LoginSilentAsync(MiravikInfo.Version, StorageKey.word);
                if (UserSession.IsLoggedIn)
                {
                    if (!loggedByCache)
                        await Miravik.License.License.TryEnsureLocalAuthorityAsync(StorageKey.word, "RibbonLoad");
                    userInfo = UserSession.CurrentUser;
                    uiContext.Post(_ =>
                    {
                        try
                        {
                            this.ribbon?.Invalidate();
                        }
                        catch
                        {
                        }
                    }, null);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info("Ribbon_Load 静默登录后台异常：" + ex.Message);
            }
        }

        /// <summary>
        /// Same steps as the token-changed callback in Ribbon_Load: reload the token and the cache,
        /// redraw at once when signed out, otherwise ensure authority in the background. The redraw
        /// happens after both success and exception.
        /// </summary>
        private void ReloadTokenAndInvalidateAsync()
        {
            Miravik.License.License.productKey = StorageKey.word;
            UserSession.ReLoadToken();
            userInfo = UserSession.CurrentUser;

            if (!UserSession.IsLoggedIn)
            {
                uiContext.Post(_ =>
                {
                    try
                    {
                        this.ribbon?.Invalidate();
                    }
                    catch
                    {
                    }
                }, null);
                return;
            }

            _ = Task.Run(async () =>
            {
                try
                {
                    Miravik.License.License.productKey = StorageKey.word;
                    var authorityReady = await Miravik.License.License.TryEnsureLocalAuthorityAsync(StorageKey.word, "TokenChanged")
                        .ConfigureAwait(false);
                    Miravik.License.License.productKey = StorageKey.word;
                    if (authorityReady)
                    {
                        if (Miravik.Common.AiDiagnostics.IsTestMode())
                            LogHelper.Info("[UserAuthDiag][Word] point=TokenChangedEnsure outcome=Ready " + UserSession.GetPermissionDiagnostics());
                    }
                    else
                        LogHelper.Warn("[UserAuth][Word] TokenChanged 权限补齐失败");

                    userInfo = UserSession.CurrentUser;
                    uiContext.Post(_ =>
                    {
                        try
                        {
                            this.ribbon?.Invalidate();
                        }
                        catch
                        {
                        }
                    }, null);
                }
                catch (Exception ex)
                {
                    LogHelper.Warn("[UserAuthDiag][Word] point=TokenChangedEnsure outcome=Exception error=" + ex.Message);
                    userInfo = UserSession.CurrentUser;
                    uiContext.Post(_ =>
                    {
                        try
                        {
                            this.ribbon?.Invalidate();
                        }
                        catch
                        {
                        }
                    }, null);
                }
            });
        }
    }


}
