/*
 * Ribbon callbacks for the spreadsheet add-in under Excel or WPS. The host gets the layout XML
 * from GetCustomUI and then calls Ribbon_Load, which sets product info, INI defaults, host
 * helpers, silent login and several background jobs. Most button handlers go through
 * HandleButtonClick: it offers Ctrl-help, gates the action on isLogin (login plus the IsLicence
 * permission rules), runs the action and records it in the history menu. Label, image and
 * visibility callbacks read UserSession and the cached userInfo. Background work posts ribbon
 * invalidations through the shared uiContext so the host queries those callbacks again.
 * DisposeTokenSyncSubscription undoes the subscriptions that Ribbon_Load makes.
 */
using IxmeZo.Properties;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Miravik.License;
using Miravik.Common;
using Miravik.Controls;
using Miravik.Controls.Menu;
using Miravik.Excel;
using Miravik.Excel.Component;
using Miravik.Excel.Common;
using Miravik.Excel.Controls;
using Miravik.Mix;
using Miravik.Mix.Common;
using Miravik.Mix.Components;
using System.Drawing;
using Miravik.Controls.OCR;
using Miravik.Controls.Table;
using Miravik.Model;

namespace IxmeZo
{
    [ComVisible(true)]
    public partial class RibbonUI : IRibbonExtensibility // 选项卡界面类
    {
        /// <summary>
        /// Resource prefix for ribbon images; the image cache, the history images and each
        /// per-control image lookup in this class all receive it, so they resolve names under the
        /// same embedded folder.
        /// </summary>
        private const string RibbonImageResourcePrefix = "IxmeZo.Resources.image.";
        /// <summary>
        /// Wait of 30000 ms, that is 30 seconds, that LoadDataAsync applies before its network
        /// sync, so the sync starts half a minute after loading begins.
        /// </summary>
        private const int StartupBackgroundNetworkDelayMilliseconds = 30000;
        private static bool IsDebugPermissionBypass()
        {
            return false;
        }

        /// <summary>
        /// Host ribbon handle, null until Ribbon_Load stores it; the invalidate helpers use
        /// null-conditional calls, so invalidations requested before then do nothing.
        /// </summary>
        public IRibbonUI ribbon;
        public static int vbaModuleIndex = 1;
        UserInfo _userInfo = null;
        /// <summary>
        /// The getter loads UserSession.CurrentUser lazily when the cache is null; if the session
        /// has no user either, the cache stays null and the session is asked again on the next
        /// read.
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
            set
            {
                _userInfo = value;
            }
        }

        public JObject helpLinks;

        public RibbonUI() // 构造函数
        {

        }


        /// <summary>
        /// Host callback that returns the layout XML; ribbonID is ignored, so every ribbon id gets
        /// the same layout, and GetResourceText's null comes back when the resource is not found.
        /// </summary>
        public string GetCustomUI(string ribbonID)
        {
            return GetResourceText("IxmeZo.UI.xml"); // 加载Ribbon选项卡的xml布局文件
        }

        /// <summary>
        /// Device identifier from UUIDHelper, set in Ribbon_Load and passed to the login,
        /// password-reset and discount dialogs.
        /// </summary>
        private static string Mac;
        private static DateTime startTime;
        /// <summary>
        /// Shared by every background continuation here; Post queues the delegate to the thread
        /// this WindowsFormsSynchronizationContext was created on, so ribbon invalidations and
        /// dialogs started from pool threads run there.
        /// </summary>
        private static readonly SynchronizationContext uiContext = new WindowsFormsSynchronizationContext();
        /// <summary>
        /// Last update-check day as a yyyy-MM-dd string, loaded by ReadConfigFile; it stays null
        /// when the INI value is absent or unparsable, which makes the check in Ribbon_Load run.
        /// </summary>
        private string CheckUpdateDate = null;
        /// <summary>
        /// Handle returned by TokenChangedNotifier.Start; disposing it in
        /// DisposeTokenSyncSubscription stops the token-change callback.
        /// </summary>
        private IDisposable _tokenSyncSubscription;
        /// <summary>
        /// Guards the RefreshMenuEvent subscription so repeated Ribbon_Load calls attach
        /// RefreshMenu once; DisposeTokenSyncSubscription clears it when it detaches the handler.
        /// </summary>
        private bool _refreshMenuSubscribed = false;

        /// <summary>
        /// Invalidates the whole ribbon so the host calls the label, image and visibility callbacks
        /// again; it does nothing while ribbon is null. Pool threads reach it through
        /// PostInvalidateRibbonForPerf, which moves the call onto the uiContext thread.
        /// </summary>
        private void InvalidateRibbonForPerf(string trigger)
        {
            RibbonUI ribbonUI = this;
            ribbonUI?.ribbon?.Invalidate();
        }

        /// <summary>
        /// Queues a full invalidation on the uiContext thread and returns at once; an exception
        /// inside the posted call is logged with the trigger name and does not reach the caller.
        /// </summary>
        private void PostInvalidateRibbonForPerf(string trigger)
        {
            uiContext.Post(_ =>
            {
                try
                {
                    InvalidateRibbonForPerf(trigger);
                }
                catch (Exception ex)
                {
                    LogHelper.Warn("[Ribbon] Invalidate trigger=" + trigger + " 异常：" + ex.Message);
                }
            }, null);
        }

        /// <summary>
        /// Invalidates one control by id, so the host queries only that control's callbacks again;
        /// it does nothing before Ribbon_Load sets ribbon.
        /// </summary>
        private void InvalidateControlForPerf(string controlId, string trigger)
        {
            RibbonUI ribbonUI = this;
            ribbonUI?.ribbon?.InvalidateControl(controlId);
        }

        private const string CALCULATION_FORMULA_MENU_TAG = "IxmeZo.CalculationFormula";

        private CommandBarButton comButton;
        /// <summary>
        /// 更新用户信息
        /// </summary>
        public void UpdateUserInfo()
        {
            // Takes the session user without touching the ribbon; the member and payment pages
            // receive this method as their callback.
            _userInfo = UserSession.CurrentUser;
        }

        #region 顶部菜单显示
        //用于给Excel基础按钮能读取到
        public string GetScreenTip(IRibbonControl control)
        {
            // The tip text tells the user that Ctrl opens help, which matches the IsCtrlKeyPressed
            // branch in HandleButtonClick; the control is not read, so each control using this
            // callback shows the same text followed by a run of spaces.
            return "Ctrl：帮助；Ctrl+Shift：反馈" + "                                                                         ";
        }
        /// <summary>
        /// Host callback after the layout loads. The order matters: product info and the image
        /// cache first, then the INI paths so ReadConfigFile writes the right file, then the ribbon
        /// handle and host helpers, then background login, deferred loading, the token watcher and
        /// the daily update check. An exception in the synchronous part is logged and the steps
        /// after it are skipped; each background task catches and logs its own errors.
        /// </summary>
        public async void Ribbon_Load(IRibbonUI ribbonUI)
        {
            try
            {
                MiravikInfo.ProductName = "大眼夹Excel助手";
                Miravik.License.License.productKey = StorageKey.Miravik;
                MiravikInfo.Slogan = "Office/WPS AI办公助手";
                ReflectionFunction.SetProvider(new ExcelRFunctionTypeProvider());
                MiravikInfo.MiravikInfoHost = new ExcelMiravikInfoHost();
                var assembly = Assembly.GetExecutingAssembly();
                MiravikInfo.Version = assembly.GetName().Version.ToString();
                // The cache is initialised with the prefix, then pre-warmed from the same layout
                // XML that GetCustomUI returns.
                Miravik.Mix.Common.ResourceImages.Instance.Initialize(assembly, RibbonImageResourcePrefix);
                Miravik.Mix.Common.ResourceImages.Instance.PrewarmFromRibbonXml(RibbonUI.GetResourceText("IxmeZo.UI.xml"));
                Miravik.Mix.Common.HistoryRecordHandler.PrewarmHistoryImages(RibbonImageResourcePrefix);
                // BaseDirectory is the add-in folder; the INI paths below and the logo path in
                // LoadDataAsync are built from it.
                MiravikInfo.CurrentPath = AppDomain.CurrentDomain.BaseDirectory;
                Miravik.Mix.Common.StaleXlaRegistryCleanupHelper.Cleanup();
                // Any pending updater self-update in the add-in folder is applied before the
                // configuration is read.
                Miravik.Mix.Common.UpdaterSelfUpdateHelper.ApplyPendingUpdate(MiravikInfo.CurrentPath);
                // Both INI paths must be set before ReadConfigFile, which reads and writes
                // IniFunction.FileName.
                IniFunction.FileName = MiravikInfo.CurrentPath + "\\AppConfig.ini";
                IniFunction.recoverFileName = MiravikInfo.CurrentPath + "\\AppConfig.default.ini";

                // Fills absent INI defaults and loads CheckUpdateDate, which the update-check task
                // below compares with today.
                ReadConfigFile();

                // Stored only after the configuration is read; invalidations requested before this
                // line do nothing.
                ribbon = ribbonUI;
                // Without the flag a second Ribbon_Load would attach RefreshMenu twice, and each
                // RefreshMenuEvent would then post two full invalidations.
                if (!_refreshMenuSubscribed)
                {
                    ExcelInterface.GetInstance().RefreshMenuEvent += RefreshMenu;
                    _refreshMenuSubscribed = true;
                }
                // Set before the background work starts; ShowLoginRigster, the password reset and
                // the discount dialog all pass it along.
                Mac = UUIDHelper.GetUUID();
                // The host helpers and the undo bridge all receive the same Application object
                // from the add-in.
                ExcelHandler.Initialize(Globals.ThisAddIn.Application);
                Miravik.Mix.Common.UnDoManager.PrepareNativeUndoBridge(Globals.ThisAddIn.Application);
                ExcelStaHandler.Initialize(Globals.ThisAddIn.Application);
                startTime = DateTime.Now;
                // Takes the session user now; the background task below reads it again after the
                // silent login.
                userInfo = UserSession.CurrentUser;

                // Silent login runs on a pool thread so the ribbon is not held up. If the session
                // ends up logged in while LoginSilentAsync returned false,
                // TryEnsureLocalAuthorityAsync is awaited first; in either logged-in case the user
                // is re-read and the ribbon refreshed. A logged-out result changes nothing.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        bool silentLoggedIn = await Miravik.License.License.LoginSilentAsync(MiravikInfo.Version, StorageKey.Miravik);
                        if (UserSession.IsLoggedIn)
                        {
                            if (!silentLoggedIn)
                            {
                                await Miravik.License.License.TryEnsureLocalAuthorityAsync(StorageKey.Miravik, "RibbonLoad");
                            }
                            userInfo = UserSession.CurrentUser;
                            // Posted instead of called because this code runs on a pool thread.
                            PostInvalidateRibbonForPerf("RibbonLoadAuthorityReady");
                        }
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Info("Ribbon_Load 静默登录后台异常：" + ex.Message);
                    }
                });

                // Starts the deferred background loading and returns at once.
                LoadDataAsync();

                // Runs when TokenChangedNotifier reports a token change for this product key. The
                // token and user are reloaded; when the session is now logged out the ribbon is
                // refreshed so login-dependent controls switch state, and nothing else happens.
                _tokenSyncSubscription = TokenChangedNotifier.Start(StorageKey.Miravik, () =>
                {
                    Miravik.License.License.productKey = StorageKey.Miravik;
                    Miravik.License.UserSession.ReLoadToken();
                    userInfo = Miravik.License.UserSession.CurrentUser;
                    if (!Miravik.License.UserSession.IsLoggedIn)
                    {
                        PostInvalidateRibbonForPerf("TokenChangedLogout");
                        return;
                    }

                    // Logged in: authority is ensured on a pool thread. Whether it succeeds, fails
                    // or throws, the user is re-read and the ribbon refreshed, so the controls
                    // match the final session state.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            // productKey is a shared static, so it is written before and again
                            // after the await; the code that follows sees this product's key even
                            // if it changed while waiting.
                            Miravik.License.License.productKey = StorageKey.Miravik;
                            bool ok = await Miravik.License.License.TryEnsureLocalAuthorityAsync(StorageKey.Miravik, "TokenChanged").ConfigureAwait(false);
                            Miravik.License.License.productKey = StorageKey.Miravik;
                            if (ok)
                            {
                                if (Miravik.Common.AiDiagnostics.IsTestMode())
                                {
                                    Miravik.Common.LogHelper.Info("[UserAuthDiag][Excel] point=TokenChangedEnsure outcome=Ready " + Miravik.License.UserSession.GetPermissionDiagnostics());
                                }
                            }
                            else
                            {
                                LogHelper.Warn("[UserAuth][Excel] TokenChanged 权限补齐失败");
                            }
                            userInfo = UserSession.CurrentUser;
                            PostInvalidateRibbonForPerf("TokenChangedAuthorityReady");
                        }
                        catch (Exception ex)
                        {
                            Miravik.Common.LogHelper.Warn("[UserAuthDiag][Excel] point=TokenChangedEnsure outcome=Exception error=" + ex.Message);
                            userInfo = UserSession.CurrentUser;
                            PostInvalidateRibbonForPerf("TokenChangedAuthorityException");
                        }
                    });
                });

                // Daily update check on a pool thread, skipped when Plugin("2") returns null. It
                // runs when CheckUpdateDate is empty or not today's yyyy-MM-dd string: today's
                // date is written to the INI and OnSheetActivate is posted to the uiContext
                // thread. The field itself is not changed, so a later load on the same day reads
                // the new INI value and skips.
                _ = Task.Run(() =>
                {
                    try
                    {
                        if (Miravik.License.LocaleConfigurationFile.Plugin("2") == null)
                            return;
                        if (string.IsNullOrEmpty(CheckUpdateDate) || CheckUpdateDate != DateTime.Now.ToString("yyyy-MM-dd"))
                        {
                            IniFunction.writeString("Settings", "CheckUpdateDate", DateTime.Now.ToString("yyyy-MM-dd"), IniFunction.FileName);

                            uiContext.Post(_ =>
                            {
                                try
                                {
                                    OnSheetActivate();
                                }
                                catch (Exception ex)
                                {
                                    LogHelper.Info("OnSheetActivate 异常：" + ex.Message);
                                }
                            }, null);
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
                // Errors in the synchronous setup are reported through ExceptionHandler; setup
                // steps after the failing one do not run.
                ExceptionHandler.LogException(new ErrorInfo() { ErrorCode = "Ribbon_Load", Message = ex.Message, StackTrace = ex.StackTrace.ToString(), Module = "易造价 加载" });
            }
        }

        /// <summary>
        /// Shared wrapper for ribbon actions. With Ctrl held, help for the control opens and
        /// nothing else runs. Otherwise, when needLogin is true, isLogin(control.Tag) must pass or
        /// the call is recorded as blocked. The action runs inside the operation scope and, only if
        /// it returns normally, the control id goes into history. OperationCanceledException is
        /// recorded as cancelled without a message; other exceptions are recorded as failed, logged
        /// and shown in a message box.
        /// </summary>
        private void HandleButtonClick(IRibbonControl control, System.Action action, bool needLogin = true)
        {
            // The same captured interaction feeds the help scope and the operation record, so both
            // report the same control id and tag.
            var captured = Miravik.Mix.Common.FeatureInteraction.Capture(control.Id, control.Tag, "table");
            var op = new BusinessOperation(captured, "invoke");
            try
            {
                if (HelpManager.IsCtrlKeyPressed())
                {
                    using (captured?.Enter())
                    {
                        HelpManager.ShowCtrlHelp(control.Id, "", control.Tag);
                    }
                    return;
                }
                // needLogin=false skips isLogin entirely; several handlers then call isLoginOnly
                // inside their action to require a login without a permission check.
                if (needLogin && !isLogin(control.Tag))
                {
                    op.Record("blocked");
                    return;
                }
                op.Record("attempted");
                // The operation is logged with the tag before the action runs, so it is logged
                // even when the action later throws.
                FileUploadLog.AddCurrentUserOperation(control.Tag);
                using (op.Enter())
                {
                    // For an async lambda passed as an Action, Invoke returns at the first await;
                    // history is then added before the work ends, and later exceptions do not
                    // reach the catch blocks below.
                    action?.Invoke();
                }
                // Reached only when the action returned normally; cancelled and failed actions are
                // not added to history.
                AddToHistoryAndRefreshMenu(control.Id);
            }
            catch (OperationCanceledException)
            {
                op.Record("cancelled");
            }
            catch (Exception ex)
            {
                op.Record("failed");
                LogHelper.LogError($"执行功能 {control.Id} 时发生错误: {ex.Message}");
                MessageBox.Show($"执行功能时发生错误：{ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// 读取配置文件
        /// </summary>
        public void ReadConfigFile()
        {
            //--Excel--//
            if (IniFunction.getString("ChkSetUp", "chkShowZero", null, IniFunction.FileName) == "")//零值显示
            {
                // Defaults are written group by group. Each block tests one key and, when it reads
                // as an empty string, writes the whole group; when that key exists the other keys
                // of the group are left as they are, even if they are absent.
                IniFunction.writeString("ChkSetUp", "chkShowZero", "True", IniFunction.FileName);
                IniFunction.writeString("ChkSetUp", "chkAutoReCalculation", "True", IniFunction.FileName);
                IniFunction.writeString("ChkSetUp", "chkSingleColorPrint", "false", IniFunction.FileName);
                IniFunction.writeString("ChkSetUp", "chkEnterRightMove", "false", IniFunction.FileName);
                IniFunction.writeString("ChkSetUp", "chkCurrentPrecision", "false", IniFunction.FileName);
            }
            if (IniFunction.getString("ExcelStyle", "Style", null, IniFunction.FileName) == "")//主色调
            {
                IniFunction.writeString("ExcelStyle", "Style", "green", IniFunction.FileName);
            }
            if (IniFunction.getString("ExcelStyle", "Style", null, IniFunction.FileName) == "")//主色调
            {
                IniFunction.writeString("ExcelStyle", "Style", "green", IniFunction.FileName);
            }
            if (IniFunction.getString("TableBeautiful", "Style", null, IniFunction.FileName) == "")//表格美化颜色
            {
                IniFunction.writeString("TableBeautiful", "TableTitleInteriorColor", "13998939", IniFunction.FileName);
                IniFunction.writeString("TableBeautiful", "TableTitleBordersColor", "12632256", IniFunction.FileName);
                IniFunction.writeString("TableBeautiful", "TableTitleFontColor", "16777215", IniFunction.FileName);
                IniFunction.writeString("TableBeautiful", "RangeInteriorColor", "16777215", IniFunction.FileName);
                IniFunction.writeString("TableBeautiful", "RangeBordersColor", "16760576", IniFunction.FileName);
                IniFunction.writeString("TableBeautiful", "RangeFontColor", "0", IniFunction.FileName);
            }
            if (IniFunction.getString("ThousandSeparator", "ZeroShow", null, IniFunction.FileName) == "")//千分符
            {
                IniFunction.writeString("ThousandSeparator", "ZeroShow", "0", IniFunction.FileName);
                IniFunction.writeString("ThousandSeparator", "ShowDecimal", "0", IniFunction.FileName);
            }
            if (IniFunction.getString("Settings", "LastUsedTab", null, IniFunction.FileName) == "")//最后使用的选项卡
            {
                IniFunction.writeString("Settings", "LastUsedTab", "Node1", IniFunction.FileName);
            }
            //检查更新时间
            string checkUpdateDate = IniFunction.getString("Settings", "CheckUpdateDate", null, IniFunction.FileName);
            // Only a parseable value is kept, cut to its date part as yyyy-MM-dd; a stored value
            // with a time still compares equal to today's string in Ribbon_Load. Anything else
            // leaves CheckUpdateDate null, so that check runs.
            if (!string.IsNullOrEmpty(checkUpdateDate))
            {
                //只返回日期部分
                if (DateTime.TryParse(checkUpdateDate, out DateTime selectedDate))
                {
                    CheckUpdateDate = selectedDate.ToString("yyyy-MM-dd");
                }
            }
            if (IniFunction.getString("CalculationSheetStyle", "FontColor", null, IniFunction.FileName) == "")//计算表格颜色
            {
                IniFunction.writeString("CalculationSheetStyle", "FontColor", "255,255,255", IniFunction.FileName);
                IniFunction.writeString("CalculationSheetStyle", "BackgroundColor", "0,102,64", IniFunction.FileName);
                IniFunction.writeString("CalculationSheetStyle", "CommentColor", "0,0,255", IniFunction.FileName);
                IniFunction.writeString("CalculationSheetStyle", "CodeColor", "255,0,0", IniFunction.FileName);
            }
            if (IniFunction.getString("HighLightCells", "Style", null, IniFunction.FileName) == "")//正文突出对应行列的格子的颜色
            {
                IniFunction.writeString("HighLightCells", "Style", "HVbar", IniFunction.FileName);
                IniFunction.writeString("HighLightCells", "Color", "0,128,0", IniFunction.FileName);
            }
            if (IniFunction.getString("CalculationSheet", "Column1", null, IniFunction.FileName) == "")//计算表格 列名
            {
                // One key per column, Column1 to Column8 in order; each value holds five
                // comma-separated fields, and several leave the last ones empty, as in Column1.
                IniFunction.writeString("CalculationSheet", "Column1", "序号,6,居中,,", IniFunction.FileName);
                IniFunction.writeString("CalculationSheet", "Column2", "工程名称,15,居中,,", IniFunction.FileName);
                IniFunction.writeString("CalculationSheet", "Column3", "特征描述,15,居中,,", IniFunction.FileName);
                IniFunction.writeString("CalculationSheet", "Column4", "单位,10,居中,,", IniFunction.FileName);
                IniFunction.writeString("CalculationSheet", "Column5", "计算公式,30,左,计算式,", IniFunction.FileName);
                IniFunction.writeString("CalculationSheet", "Column6", "计算结果,10,右,结果,计算结果的描述", IniFunction.FileName);
                IniFunction.writeString("CalculationSheet", "Column7", "代号,8,居中,代号,", IniFunction.FileName);
                IniFunction.writeString("CalculationSheet", "Column8", "备注,10,左,,", IniFunction.FileName);
            }
            if (IniFunction.getString("SmartTextNumbering", "Style", null, IniFunction.FileName) == "")//智能文本编号时，序号的展示
            {
                IniFunction.writeString("SmartTextNumbering", "Style", "① ② ③", IniFunction.FileName);
            }
        }
        /// <summary>
        /// Scans every manifest resource name and compares it to resourceName ignoring case, so the
        /// lookup does not depend on the case of the file name; the first match is read to the end
        /// and returned. The StreamReader also disposes the resource stream. When no name matches
        /// the result is null.
        /// </summary>
        private static string GetResourceText(string resourceName)
        {
            var asm = Assembly.GetExecutingAssembly();
            var resourceNames = asm.GetManifestResourceNames();
            for (var i = 0; i < resourceNames.Length; ++i)
            {
                if (string.Compare(resourceName, resourceNames[i], StringComparison.OrdinalIgnoreCase) == 0)
                {
                    using (var resourceReader = new StreamReader(asm.GetManifestResourceStream(resourceNames[i])))
                    {
                        return resourceReader.ReadToEnd();
                    }
                }
            }
            return null;
        }
        #endregion
        #region UI的界面

        /// <summary>
        /// 异步加载数据
        /// </summary>
        private void LoadDataAsync()
        {
            // 使用 Task.Run 异步加载数据
            Task.Run(async () =>
            {
                // Fire-and-forget startup work on a pool thread. Each step has its own try/catch,
                // so a failure is only logged and the later steps still run. Order: logo and user,
                // screen factor, then the 30-second wait, help sync, cloud upload, log sending and
                // finally the exception-handler environment.
                try
                {
                    try
                    {
                        // The path is CurrentPath plus a relative part, so it depends on the
                        // add-in folder; if the icon cannot be loaded an error is logged and logo
                        // is left unchanged.
                        MiravikInfo.logo = new System.Drawing.Icon(MiravikInfo.CurrentPath + "Resources\\excel-logo.ico");
                    }
                    catch
                    {
                        LogHelper.Error("大眼夹Excel助手 产品logo 加载图标失败！");
                    }

                    // Falls back to the cached user when the session has none now, so a user
                    // already loaded is not cleared here.
                    userInfo = UserSession.CurrentUser ?? userInfo;
                }
                catch (Exception ex)
                {
                    LogHelper.Info("LoadDataAsync-userInfo 异常：" + ex.Message + "--" + ex.StackTrace.ToString());
                }

                try
                {
                    Miravik.Controls.Local.InitalScreenFactor();
                }
                catch (Exception ex)
                {
                    LogHelper.Info("LoadDataAsync-InitalScreenFactor 异常：" + ex.Message + "--" + ex.StackTrace.ToString());
                }

                try
                {
                    // ConfigureAwait(false) lets the rest continue on any pool thread; none of the
                    // later steps invalidate the ribbon.
                    await Task.Delay(StartupBackgroundNetworkDelayMilliseconds).ConfigureAwait(false);
                    SyncHelper.SyncHelp(Miravik.License.StorageKey.Miravik);
                }
                catch (Exception ex)
                {
                    LogHelper.Info("LoadDataAsync-SyncHelp 异常：" + ex.Message + "--" + ex.StackTrace.ToString());
                }
                try
                {
                    Specification.Instance.UploadCloudData();
                }
                catch (Exception ex)
                {
                    LogHelper.Info("LoadDataAsync-UploadCloudData 异常：" + ex.Message + "--" + ex.StackTrace.ToString());
                }
                try
                {
                    await FileUploadLog.SendAllLogsAsync().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    LogHelper.Info("LoadDataAsync-SendAllLogsAsync 异常：" + ex.Message + "--" + ex.StackTrace.ToString());
                }
                try
                {
                    var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                    // UserId is set only when a user is known; a new environment object carrying
                    // the assembly version replaces the old one on each run.
                    if (userInfo != null) Miravik.Controls.ExceptionHandler.UserId = userInfo.Id.ToString();
                    Miravik.Controls.ExceptionHandler.environment = new EnvironmentInfo();
                    Miravik.Controls.ExceptionHandler.environment.PluginVersion = version.ToString();
                }
                catch (Exception ex)
                {
                    LogHelper.Info("LoadDataAsync-ExceptionHandler.environment 异常：" + ex.Message + "--" + ex.StackTrace.ToString());
                }
            });
        }


        /// <summary>
        /// 刷新菜单
        /// </summary>
        public void RefreshMenu()
        {
            // Handler for ExcelInterface.RefreshMenuEvent; it posts rather than invalidates
            // directly, so it can be called from any thread that raises the event.
            PostInvalidateRibbonForPerf("RefreshMenu");
        }

        /// <summary>
        /// Image callback: the bitmap comes from the shared cache by control id under
        /// RibbonImageResourcePrefix with a .png extension. The stopwatch reports only lookups
        /// taking 500 ms or more, and only in test mode; the finally block also runs when the
        /// lookup throws.
        /// </summary>
        public Bitmap GetImage(IRibbonControl control)
        {
            var stopwatch = Stopwatch.StartNew();
            try
            {
                return Miravik.Mix.Common.ResourceImages.Instance.GetImageForPrefix(control.Id, RibbonImageResourcePrefix, ".png");
            }
            finally
            {
                stopwatch.Stop();
                if (stopwatch.ElapsedMilliseconds >= 500 && AiDiagnostics.IsTestMode())
                {
                    LogHelper.Warn($"[Ribbon] GetImage slow control={control.Id} resource={control.Id} elapsed={stopwatch.ElapsedMilliseconds}ms");
                }
            }
        }

        /// <summary>
        /// Automatic update check, posted to the uiContext thread from Ribbon_Load.
        /// Automatic_Update defaults to True when absent, and nothing happens when it is false. An
        /// absent LocalDateTime_Update is seeded with yesterday at midnight, so the first run finds
        /// a day before today and calls UpdateSoft when Plugin("2") is non-null.
        /// </summary>
        private void OnSheetActivate()
        {
            if (IniFunction.getString("SoftwareUpdate", "Automatic_Update", null, IniFunction.FileName) == "")
            {
                IniFunction.writeString("SoftwareUpdate", "Automatic_Update", "True", IniFunction.FileName);
            }
            // bool.Parse accepts only true or false in any letter case; any other stored value
            // throws, and the posted lambda in Ribbon_Load catches and logs it.
            if (bool.Parse(IniFunction.getString("SoftwareUpdate", "Automatic_Update", null, IniFunction.FileName)))
            {
                if (IniFunction.getString("SoftwareUpdate", "LocalDateTime_Update", null, IniFunction.FileName) == "")
                {
                    IniFunction.writeString("SoftwareUpdate", "LocalDateTime_Update", DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd HH:mm:ss"), IniFunction.FileName);
                }
                // DateTime.Parse throws on a malformed value. Only the Date part is compared: any
                // stored time on an earlier day starts the update, any time today does not.
                DateTime LocalDateTime = DateTime.Parse(IniFunction.getString("SoftwareUpdate", "LocalDateTime_Update", null, IniFunction.FileName));
                if (LocalDateTime.Date < DateTime.Today)
                {
                    if (LocaleConfigurationFile.Plugin("2") != null)
                    {
                        WebPageHelper.UpdateSoft("大眼夹Excel助手", true);
                    }
                }
            }

        }
        /// <summary>
        /// Builds the formula-entry pane with a getter and a setter for its layout JSON; the setter
        /// stores the JSON in the user settings and saves them immediately, so the layout persists
        /// across sessions.
        /// </summary>
        private EnterFormulaForm CreateCalculationFormulaPane()
        {
            return new EnterFormulaForm(ribbon, "Excel", new Func<string>(() => IxmeZo.Properties.Settings.Default.CalculationFormulaPaneConfig), new Action<string>(delegate (string json)
            {
                IxmeZo.Properties.Settings.Default.CalculationFormulaPaneConfig = json;
                IxmeZo.Properties.Settings.Default.Save();
            }));
        }

        /// <summary>
        /// 计算表格
        /// </summary>
        /// <param name="control"></param>
        public void btnCalculationSheet_Click(IRibbonControl control)
        {
            // No login needed. The inner catch reports sheet creation errors through
            // ExceptionHandler, so HandleButtonClick sees a normal return and still adds the click
            // to history.
            HandleButtonClick(control, () =>
            {
                //可能会有用户创建空白表格、又打开模版的情况
                AddRightMenu();
                try
                {
                    new MiravikSheet().CreateAndBeautifySheet(control.Id);
                }
                catch (Exception ex)
                {
                    ExceptionHandler.LogException(new ErrorInfo() { ErrorCode = "MiravikSheet", Message = ex.Message, StackTrace = ex.StackTrace.ToString(), Module = "计算表格" });
                }
            }, false);
        }
        public void btnRecalculateSheet_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => Miravik.Excel.Controls.RFunction.ShowRecalculateSheet(), true);
        }
        /// <summary>
        /// 录入公式
        /// </summary>
        /// <param name="control"></param>
        public void btnAddBmButtonOn_Click(IRibbonControl control)
        {
            // Hands WindowTask a factory that builds a new formula pane; errors are logged, not
            // shown, and no login is required.
            HandleButtonClick(control, () =>
            {
                try
                {
                    Miravik.Mix.Common.WindowTask.TriggerAdvancedQuery("录入公式", () => this.CreateCalculationFormulaPane(), TaskPaneSizeType.Large);
                }
                catch (Exception ex)
                {
                    ExceptionHandler.LogException(new ErrorInfo() { ErrorCode = "EnterFormulaForm", Message = ex.Message, StackTrace = ex.StackTrace.ToString(), Module = "录入公式" });
                }
            }, false);
        }

        /// <summary>
        /// Command bar click handler that opens the same pane as btnAddBmButtonOn_Click but without
        /// HandleButtonClick, so there is no Ctrl-help, login check, history entry or error
        /// handling; cancelDefault is left unchanged.
        /// </summary>
        private void AddBmButtonOnClick(CommandBarButton ctrl, ref bool cancelDefault)
        {
            Miravik.Mix.Common.WindowTask.TriggerAdvancedQuery("录入公式", () => this.CreateCalculationFormulaPane(), TaskPaneSizeType.Large);
        }
        /// <summary>
        /// 图片转表格
        /// </summary>
        /// <param name="control"></param>

        MiravikOCR miravikOCR;
        /// <summary>
        /// Requires a login through isLoginOnly but no permission. The tag's part after the first
        /// '*' picks the action: 图片转表格 recognises the clipboard image at once, while the other
        /// three names map to page 0, 1 or 2 of one shared OCR window. For example a tag ending in
        /// *识别记录 opens page 1. A tag without '*' or with an unknown name does nothing yet still
        /// goes into history.
        /// </summary>
        public void btnOCR_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                if (!isLoginOnly(control.Tag)) { return; }
                string[] strCodes = control.Tag.ToString().Split(new[] { '*' });
                if (strCodes.Length > 1)
                {
                    int pageIndex = -1;

                    switch (strCodes[1])
                    {
                        case "图片转表格":
                            //读取剪辑板图片
                            OCRHelper.RecognitionClipboard(userInfo.Id);

                            break;
                        case "图片转表格页面":
                            pageIndex = 0;
                            break;
                        case "识别记录":
                            pageIndex = 1;
                            break;
                        case "充值购买":
                            pageIndex = 2;
                            break;
                    }
                    if (pageIndex > -1)
                    {
                        try
                        {
                            // The window is reused while alive: an existing one is brought to the
                            // front, activated and switched to the requested page; a disposed one
                            // is replaced by a new instance opened on that page.
                            if (miravikOCR == null || miravikOCR.IsDisposed)
                            {
                                miravikOCR = new MiravikOCR(pageIndex);
                                miravikOCR.Show();
                            }
                            else
                            {
                                miravikOCR.BringToFront();
                                miravikOCR.Activate();
                                miravikOCR.LoadActivePage(pageIndex);
                            }
                        }
                        catch (Exception ex)
                        {
                            ExceptionHandler.LogException(new ErrorInfo() { ErrorCode = $"BtnOCR{pageIndex}", Message = ex.Message, StackTrace = ex.StackTrace.ToString(), Module = "图片转表格" });
                        }
                    }
                }
            }, false);
        }
        public void btnOCRPdf_Click(IRibbonControl control)
        {
            // Login only, no permission check; the PDF window opens at the medium base size.
            HandleButtonClick(control, () =>
            {
                if (!isLoginOnly(control.Tag)) { return; }

                OCRPdf.Show(Miravik.Mix.Common.WindowSizeHelper.GetBaseWindowSize(Miravik.Model.WindowSizeType.Medium));
            }, false);
        }
        #region 格式美化

        /// <summary>
        /// 一键美化
        /// </summary>
        /// <param name="control"></param>
        public void btnOneStepBeautify_Click(IRibbonControl control)
        {
            // DoBeautify runs its own isLogin check with a fixed tag, so from this button the
            // login and permission checks run twice.
            HandleButtonClick(control, () => DoBeautify(), true);
        }
        internal void DoBeautify()
        {
            // isLogin passes the text before '*' of this fixed tag to IsLicence, so the permission
            // is checked for 一键美化 whatever control called it.
            if (!isLogin("一键美化*一键美化"))
            {
                return;
            }

            var tableBeautiful = new TableBeautiful();
            tableBeautiful.OneStepBeautiful(true);
        }

        public void btnYiJianMeiHuaceshi_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.ShowYiJianMeiHuaV2(), true);
        }

        /// <summary>
        /// WPS 顶部一级入口：撤销上一次大眼夹操作。
        /// </summary>
        public void btnWpsUndoLastOperation_Click(IRibbonControl control)
        {
            // Acts only under WPS; in Excel it shows a warning and returns normally, so the click
            // is still added to history. The undo request is keyed by "IxmeZo" and uses the host
            // Application.
            HandleButtonClick(control, () =>
            {
                if (!MiravikInfo.IsWps())
                {
                    Miravik.Mix.Controls.InfoBox.ShowWarning("此撤销入口仅用于 WPS；Excel 请使用 Ctrl+Z。");
                    return;
                }

                Miravik.Mix.Common.UnDoManager.UnDo("IxmeZo", Globals.ThisAddIn.Application);
            }, false);
        }

        /// <summary>
        /// WPS 顶部入口只在 WPS 中显示，Excel 使用原生 Ctrl+Z。
        /// </summary>
        public bool WpsUndoVisible(IRibbonControl control)
        {
            // Visible whenever the host is not Excel; if the check throws, the button is hidden.
            try
            {
                return !Local.IsRunningInExcel();
            }
            catch (Exception ex)
            {
                LogHelper.Info("判断 WPS 撤销入口可见性失败: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// 表格美化设置
        /// </summary>
        /// <param name="control"></param>
        public void btnBeautifulTableSettings_Click(IRibbonControl control)
        {
            // This one and btnStyleClear_Click run without a login or permission check.
            HandleButtonClick(control, () => RFunction.ShowBeautifulTableSettings(), false);
        }

        /// <summary>
        /// 清除表格样式
        /// </summary>
        /// <param name="control"></param>
        public void btnStyleClear_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.TableStyleClear(), false);
        }

        /// <summary>
        /// 文本素材库
        /// </summary>
        /// <param name="control"></param>
        public void btnCollectText_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => CollectText.ShowMaterialLibraryDialog(), true);
        }

        /// <summary>
        /// 快速收集
        /// </summary>
        /// <param name="control"></param>
        public void btnFastCollection_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.GetFastCollection(), true);
        }

        /// <summary>
        /// 导出PDF
        /// </summary>
        /// <param name="control"></param>
        public void btnExportPdf_Click(IRibbonControl control)
        {
            // needLogin keeps its default of true.
            HandleButtonClick(control, () => RFunction.ShowExportPdf());
        }

        public void btnExportImage_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.ShowExportImage(), true);
        }

        /// <summary>
        /// 自定义函数
        /// </summary>
        /// <param name="control"></param>
        public void btnUDFShow_Click(IRibbonControl control)
        {
            // HandleButtonClick is called with needLogin at its default of true; failures opening
            // the dialog are shown here, so the click still reaches history.
            HandleButtonClick(control, () =>
            {
                try
                {
                    // The main button opens the function list without a selection. Sub-menu items
                    // pass the text after '*' in their tag as the function name, and an empty
                    // name falls back to the list.
                    if (control.Id == "btnUDFShow")
                    {
                        //主菜单，默认打开，没有函数名传入
                        RFunction.UDFShow(null);
                    }
                    else
                    {
                        //更多子菜单，包含具体函数名
                        string clickedName = control.Tag?.Substring(control.Tag.IndexOf('*') + 1);
                        // IndexOf returns -1 when the tag has no '*', so Substring(0) yields the
                        // whole tag, e.g. a tag 自定义函数 is passed as the name. A tag ending in '*'
                        // yields an empty string and falls back to the list, and a null tag yields
                        // null.
                        if (!string.IsNullOrEmpty(clickedName))
                        {
                            RFunction.UDFShow(clickedName);
                        }
                        else
                        {
                            RFunction.UDFShow(null);
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("打开自定义函数界面失败：" + ex.Message, "错误");
                }
            });
        }


        //------ 获取附属菜单（含统一Tag提示信息） ------//
        public string GetUDFMore(IRibbonControl control)
        {
            // Dynamic-menu callback that must return menu XML. The control id dmUDFMore_MelraTec
            // passes a different product id than every other control, which selects whose function
            // list RFunction builds. An empty or whitespace result becomes a menu with one
            // disabled placeholder button, and an exception becomes a disabled button whose label
            // carries the escaped error text.
            try
            {
                // Only the control dmUDFMore_MelraTec lists the cost product's functions. Every
                // other control lists this product's functions.
                var productId = control?.Id == "dmUDFMore_MelraTec" ? "易造价" : "大眼夹Excel助手";
                string items = RFunction.GetUdfMore(productId); // 原有XML拼接结果
                if (string.IsNullOrWhiteSpace(items))
                {
                    return "<menu xmlns='http://schemas.microsoft.com/office/2009/07/customui'>\r\n" +
                           "                       <button id='btn_udf_empty' label='（暂无更多）'\r\n" +
                           "                               enabled='false' tag='自定义函数'\r\n" +
                           "                               onAction='btnUDFShow_Click'\r\n" +
                           "                               supertip='展示该自定义函数的用法、参数、帮助文件与快速使用等信息'/>\r\n" +
                           "                     </menu>";
                }
                return items;
            }
            catch (Exception ex)
            {
                // 最兜底：也附带提示内容
                return $"<menu xmlns='http://schemas.microsoft.com/office/2009/07/customui'><button id='btn_udf_error' label='{XmlEsc("加载失败：" + ex.Message)}' enabled='false' tag='自定义函数' onAction='btnUDFShow_Click' supertip='{XmlEsc("展示该自定义函数的用法、参数、帮助文件与快速使用等信息")}'/></menu>";
            }
        }

        // 简单XML转义，避免菜单内容破坏Ribbon XML
        private static string XmlEsc(string s)
        {
            // SecurityElement.Escape turns <, >, &, quote and apostrophe into entities, e.g. a
            // message a<b becomes a&lt;b, so the text cannot break the single-quoted attributes;
            // null becomes an empty string.
            return System.Security.SecurityElement.Escape(s ?? string.Empty);
        }

        /// <summary>
        /// 插入复选框
        /// </summary>
        /// <param name="control"></param>
        public void btnInsertCheckBox_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.InsertCheckBox(), true);
        }

        /// <summary>
        /// 插入单选框
        /// </summary>
        /// <param name="control"></param>
        public void btnInsertRadioButton_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.InsertRadioButton(), true);
        }

        public void btnInsertObject1_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.InsertObject1(), true);
        }
        public void btnInsertObject2_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.InsertObject2(), true);
        }
        public void btnAIAssistant_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => Miravik.Mix.AI.MiravikWorkflow.ShowOfficeWorkflowPanel(), true);
        }

        /// <summary>
        /// 删除复选框
        /// </summary>
        /// <param name="control"></param>
        public void btnDeleteCheckBox_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.DeleteCheckBox(), true);
        }

        /// <summary>
        /// 删除单选框
        /// </summary>
        /// <param name="control"></param>
        public void btnDeleteRadioButton_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.DeleteRadioButton(), true);
        }

        /// <summary>
        /// 清理选定区域零值
        /// </summary>
        /// <param name="control"></param>
        public void btnClearZero_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.CleanRangeZeroValue(), true);
        }
        /// <summary>
        /// 删除所有无渲染值
        /// </summary>
        /// <param name="control"></param>
        public void btnRemoveFormat_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.ClearFormat(), true);
        }

        /// <summary>
        /// 清除空格和非数值格式
        /// </summary>
        /// <param name="control"></param>
        public void btnClearNonNumeric_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.ClearNonNumeric(), true);
        }
        /// <summary>
        /// 清除错误值
        /// </summary>
        /// <param name="control"></param>
        public void btnClearWrongValue_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.ClearWrongValue(), true);
        }

        /// <summary>
        /// 全局测试
        /// </summary>
        /// <param name="control"></param>
        public void btnTest_Click(IRibbonControl control)
        {
            // Called directly without HandleButtonClick: no Ctrl-help, no login check, no history
            // entry, and exceptions are not caught here.
            RFunction.RunAllModulesTest();
        }
        /// <summary>
        /// 清除连续空白行
        /// </summary>
        /// <param name="control"></param>
        public void btnClearBlankRowInRange_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.ClearBlankRowInRange(), true);
        }

        /// <summary>
        /// 清除空白键与空格
        /// </summary>
        /// <param name="control"></param>
        public void btnClearAltEnter_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.ClearAltEnter(), true);
        }

        /// <summary>
        /// 删除旧式批注
        /// </summary>
        /// <param name="control"></param>
        public void btnDeleteLegacyComments_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.DeleteLegacyComments(), true);
        }

        /// <summary>
        /// 取消选定区域的超链接
        /// </summary>
        /// <param name="control"></param>
        public void btnRemoveHyperlinks_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.RemoveHyperlinksInSelection(), true);
        }

        /// <summary>
        /// 注释工具
        /// </summary>
        /// <param name="control"></param>
        public void btnCommentTool_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.CommentToolShow(), true);
        }

        /// <summary>
        /// 选择性粘贴
        /// </summary>
        /// <param name="control"></param>
        public void btnCopyPaste_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.CopyPasteValues(), true);
        }
        /// <summary>
        /// 数字提取
        /// </summary>
        /// <param name="control"></param>
        public void btnCharacterExtraction_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.GetCharacterExtraction(), true);
        }

        /// <summary>
        /// 特殊符号
        /// </summary>
        /// <param name="control"></param>
        public void btnSpecialSymbols_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.ShowMiravikSymbols(), true);
        }
        /// <summary>
        /// 计算器
        /// </summary>
        /// <param name="control"></param>
        public void btnCalculator_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.NumberCalculator(), true);
        }

        /// <summary>
        /// 数值处理器
        /// </summary>
        /// <param name="control"></param>
        public void btnNumericRounder_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.ShowNumericRounder(), true);
        }

        /// <summary>
        /// 自动求和
        /// </summary>
        /// <param name="control"></param>
        public void btnSelectionSum_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.SelectionSum(), true);
        }

        /// <summary>
        /// 区域排序
        /// </summary>
        /// <param name="control"></param>
        public void btnRangeSort_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.RangeSort(), true);
        }

        /// <summary>
        /// 数据排序
        /// </summary>
        /// <param name="control"></param>
        public void btnDataSort_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.DataSort(), true);
        }

        /// <summary>
        /// 自动分级显示
        /// </summary>
        /// <param name="control"></param>
        public void btnAutoOutline_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.AutoOutline(), true);
        }

        /// <summary>
        /// 行列转置
        /// </summary>
        /// <param name="control"></param>
        public void btnRowColunmChange_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.RowColunmChange(), true);
        }

        /// <summary>
        /// 公式转数值
        /// </summary>
        /// <param name="control"></param>
        public void btnFormulaToNumeric_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.FormulaToNumeric(), true);
        }

        /// <summary>
        /// 公式转数值文本
        /// </summary>
        /// <param name="control"></param>
        public void btnFormulaToNumericText_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.FormulaToNumericText(), true);
        }

        /// <summary>
        /// 文本转数值
        /// </summary>
        /// <param name="control"></param>
        public void btnTextToNumber_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.TextToNumber(), true);
        }

        /// <summary>
        /// 数值转文本
        /// </summary>
        /// <param name="control"></param>
        public void btnNumberToText_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.NumberToText(), true);
        }

        /// <summary>
        /// 清除公式链接
        /// </summary>
        /// <param name="control"></param>
        public void btnBantchCancelLink_Click(IRibbonControl control)
        {
            // No login needed for this one.
            HandleButtonClick(control, () => RFunction.ShowGlobalRangeSelector(), false);
        }

        /// <summary>
        /// 万元显示
        /// </summary>
        /// <param name="control"></param>
        public void btnFormulaWan_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.FormatAsWan(), true);
        }

        /// <summary>
        /// 千分位分隔
        /// </summary>
        /// <param name="control"></param>
        public void btnThousandSeparator_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.FormatThousandSeparator(), true);
        }

        /// <summary>
        /// 公式设置零值/隐藏
        /// </summary>
        /// <param name="control"></param>
        public void btnFormulaHidden_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.HideFormulaContent(), true);
        }

        /// <summary>
        /// m2 上标
        /// </summary>
        /// <param name="control"></param>
        public void btnM2M3_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.FormatM2M3Superscript(), true);
        }

        /// <summary>
        /// 智能文本编号
        /// </summary>
        /// <param name="control"></param>
        public void btnSmartTextNumbering_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.SmartTextNumbering(), true);
        }

        /// <summary>
        /// 表头加斜线
        /// </summary>
        /// <param name="control"></param>
        public void btnSlashHeader_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.ShowSlashHeader(), true);
        }

        /// <summary>
        /// 调整行高
        /// </summary>
        /// <param name="control"></param>
        public void btnFormulaRowheight_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.ShowRowHeightAdjustment(), true);
        }

        /// <summary>
        /// 复制列宽
        /// </summary>
        /// <param name="control"></param>
        public void btnCopyColumnWidth_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.ShowCopyColumnWidth(), true);
        }

        /// <summary>
        /// 复制行高
        /// </summary>
        /// <param name="control"></param>
        public void btnCopyRowHeight_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.ShowCopyRowHeight(), true);
        }

        /// <summary>
        /// 蛇形表格转二维表格
        /// </summary>
        /// <param name="control"></param>
        public void btnMoveSheetDataToB2_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.MoveCurrentSheetDataToB2(), true);
        }

        /// <summary>
        /// 批量重复行
        /// </summary>
        /// <param name="control"></param>
        public void btnBatch_Click(IRibbonControl control)
        {
            // Shared by two buttons; the control id picks the dialog, and any other id does
            // nothing but is still added to history.
            HandleButtonClick(control, () =>
            {
                switch (control.Id)
                {
                    case "btnBantchAddRow":
                        RFunction.ShowBantchAddRow();
                        break;
                    case "btnBantchAddData":
                        RFunction.ShowBatchAddData();
                        break;
                }
            }, true);
        }

        /// <summary>
        /// 删除重复行
        /// </summary>
        /// <param name="control"></param>
        public void btnDeleteRow_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.GetDeleteRow(), true);
        }

        /// <summary>
        /// 上下移动选行
        /// </summary>
        /// <param name="control">控件</param>
        /// <param name="selectedId">选中项ID</param>
        /// <param name="selectedIndex">选中项下标</param>
        public void galleryMoveWholeLine_Click(IRibbonControl control, string selectedId, int selectedIndex)
        {
            // Gallery callback: only the selected id MoveLineUp moves rows up; any other id,
            // including null, moves them down.
            HandleButtonClick(control, () => RFunction.MoveWholeLine(selectedId == "MoveLineUp" ? "up" : "down"), true);
        }

        /// <summary>
        /// 转置粘贴
        /// </summary>
        /// <param name="control"></param>
        public void btnTransition_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.TransposeRange(), true);
        }

        /// <summary>
        /// 增删行列
        /// </summary>
        /// <param name="control"></param>
        public void btnExcelInsert_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.InsertRowsColumns(), true);
        }
        #endregion

        #region 核心合并
        /// <summary>
        /// 合并相同数据
        /// </summary>
        /// <param name="control"></param>
        public void btnMergeRangePlus_Click(IRibbonControl control)
        {
            // Two control ids select a named merge mode; every other control passes null to
            // MergePlus.
            HandleButtonClick(control, () =>
            {
                var controlId = control.Id;
                string mergeMode = null;

                if (controlId == "btnCopyChooseData")
                {
                    mergeMode = "condition-merge";
                }
                else if (controlId == "btnConbinByRowDataAdd")
                {
                    mergeMode = "operation-merge";
                }

                RFunction.MergePlus(mergeMode);
            }, true);
        }

        /// <summary>
        /// 一般合并
        /// </summary>
        /// <param name="control"></param>
        public void btnUnmerge_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.UnmergePlus(), true);
        }

        /// <summary>
        /// 取消合并
        /// </summary>
        /// <param name="control"></param>
        public void btnConbineUnmerge_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.ConbineUnmerge(), true);
        }

        /// <summary>
        /// 按值合并
        /// </summary>
        /// <param name="control"></param>
        public void btnMergeSame_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.MergeSame(), true);
        }

        /// <summary>
        /// 垮行合并
        /// </summary>
        /// <param name="control"></param>
        public void btnMerge_Click(IRibbonControl control)
        {
            // The control id is passed through, so each button sharing this handler reaches
            // MergeFrom the same RFunction entry with its own id.
            HandleButtonClick(control, () => RFunction.Merge(control.Id), true);
        }
        #endregion

        #region 工作表
        /// <summary>
        /// 表格管理
        /// </summary>
        /// <param name="control"></param>
        public void btnSheetManager_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.ShowSheetManager(), true);
        }

        /// <summary>
        /// 注销 Token 同步订阅
        /// </summary>
        public void DisposeTokenSyncSubscription()
        {
            // Teardown counterpart of Ribbon_Load: detaches RefreshMenu if it is attached, then
            // disposes the token watcher.
            if (_refreshMenuSubscribed)
            {
                ExcelInterface.GetInstance().RefreshMenuEvent -= RefreshMenu;
                _refreshMenuSubscribed = false;
            }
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
                // Cleared in finally even when Dispose throws, so a second call does nothing;
                // after this a new Ribbon_Load can subscribe again.
                _tokenSyncSubscription = null;
            }
        }

        /// <summary>
        /// 工作表导航
        /// </summary>
        /// <param name="control"></param>
        public void btnWorksheetNavigator_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.ShowNavigationPane(), true);
        }

        /// <summary>
        /// 提取工作表名
        /// </summary>
        /// <param name="control"></param>
        public void btnExtractSheetName(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.ExtractSheetNames(), true);
        }

        /// <summary>
        /// 删除密码
        /// </summary>
        /// <param name="control"></param>
        public void btnDeletePassword_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.ShowDelExcelPassword(), true);
        }

        /// <summary>
        /// 数据固化
        /// </summary>
        /// <param name="control"></param>
        public void btnSolidifyWorksheet_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.ShowSolidifyWorksheet(), true);
        }
        #endregion

        #region 文件工具
        /// <summary>
        /// 提取文件名称
        /// </summary>
        /// <param name="control"></param>
        public void btnExtractFileName(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.ExtractFileNames(), true);
        }

        /// <summary>
        /// 重命名文件名
        /// </summary>
        /// <param name="control"></param>
        public void btnFileRename(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.RenameFiles(), true);
        }

        /// <summary>
        ///  提取文件目录
        /// </summary>
        /// <param name="control"></param>
        public void btnExtractFileIndex(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.CreateFileIndex(), true);
        }

        /// <summary>
        /// 保存文件、保存并关闭、清楚目录
        /// </summary>
        /// <param name="control"></param>
        public void btnSave_Click(IRibbonControl control)
        {
            // The control id maps to an operation name; an unmatched id passes an empty string.
            HandleButtonClick(control, () =>
            {
                string fortype = "";
                switch (control.Id)
                {
                    case "btnSaveAndClose":
                        fortype = "SaveAndClose";
                        break;
                    case "btnNotSaveAndClose":
                        fortype = "NotSaveAndClose";
                        break;
                    case "btnBatchSave":
                        fortype = "BatchSave";
                        break;
                    case "btnCleanFileList":
                        fortype = "CleanFileList";
                        break;
                }
                RFunction.FileSaveOperation(fortype);
            }, true);
        }
        #endregion

        /// <summary>
        /// Separate entry that always passes SaveAndClose, the same value btnSave_Click uses for
        /// the btnSaveAndClose id.
        /// </summary>
        public void btnSaveAndClose_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.FileSaveOperation("SaveAndClose"), true);
        }

        /// <summary>
        /// PDF去密码
        /// </summary>
        /// <param name="control"></param>
        public void btnPdfSecurity_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => Miravik.Mix.Common.WindowTask.TriggerAdvancedQuery("PDF去密码", () => Miravik.Mix.Common.PdfSecurityTaskPaneFactory.Create(), TaskPaneSizeType.Large), true);
        }
        #region VBA代码管理
        /// <summary>
        /// 展示VBA代码菜单
        /// </summary>
        /// <param name="control"></param>
        public string GetVBAContent(IRibbonControl control)
        {
            return MenuHelper.GetVBAMenu();
        }
        /// <summary>
        /// Imports the VBA file named by the clicked control's tag; no login is required.
        /// </summary>
        public void BtnVBA_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => { new Miravik.Controls.VBAHelper(Globals.ThisAddIn.Application).ImportVBAFile(control.Tag); }, false);
        }
        public void btnVBACode_Click(IRibbonControl control)
        {
            // The user control is built before the pane request and the factory returns that same
            // instance; when the helper returns null no pane opens, though the click still goes
            // into history. btnVBACode1_Click works the same with a different source.
            HandleButtonClick(control, () =>
            {
                UserControl control1 = ExcelWebPageHelper.VBAUserControl();
                if (control1 != null)
                {
                    Miravik.Mix.Common.WindowTask.TriggerAdvancedQuery("VBA代码库", () => control1, TaskPaneSizeType.ExtraLarge);
                }
            });

        }

        public void btnVBACode1_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                UserControl control1 = Miravik.Mix.Components.VbaText.GetVbaText(StorageKey.Miravik);
                if (control1 != null)
                {
                    Miravik.Mix.Common.WindowTask.TriggerAdvancedQuery("VBA代码库", () => control1, TaskPaneSizeType.ExtraLarge);
                }
            });

        }

        #endregion

        #region 历史记录

        /// <summary>
        /// 获取历史记录标签
        /// </summary>

        public string GetHistoryItemLabel(IRibbonControl control)
        {
            return Miravik.Mix.Common.HistoryRecordHandler.GetHistoryItemLabel(control);
        }


        /// <summary>
        /// 获取历史记录可见性
        /// </summary>

        public bool GetHistoryItemVisible(IRibbonControl control)
        {
            return Miravik.Mix.Common.HistoryRecordHandler.GetHistoryItemVisible(control);
        }
        public Bitmap GetHistoryItemImage(IRibbonControl control) => Miravik.Mix.Common.HistoryRecordHandler.GetHistoryItemImage(control, "", RibbonImageResourcePrefix);

        /// <summary>
        /// 历史记录项点击事件
        /// </summary>
        public void OnHistoryItemClick(IRibbonControl control)
        {
            // Passes this instance along with the control so the history handler can run the
            // recorded entry.
            Miravik.Mix.Common.HistoryRecordHandler.ExecuteHistoryItem(control, this);
        }

        /// <summary>
        /// 历史记录一键重复最新功能
        /// </summary>
        public void OnHistoryRecordLatestClick(IRibbonControl control)
        {
            Miravik.Mix.Common.HistoryRecordHandler.ExecuteLatestHistoryItem(control, this);
        }
        /// <summary>
        /// 添加历史记录并刷新菜单
        /// </summary>
        /// <param name="controlId">控件ID</param>
        private void AddToHistoryAndRefreshMenu(string controlId)
        {
            // Records the control in history and clears its cached history data, then invalidates
            // the split button, its main button, the menu and the item slots so the host reads
            // them again. The ids must match the ribbon layout. Failures are only logged, so a
            // history error never reaches the action that was clicked.
            try
            {
                var historyHandler = new Miravik.Mix.Common.HistoryRecordHandler(controlId);
                historyHandler.AddToHistory();

                // 清除缓存并立即刷新整个历史记录菜单
                Miravik.Mix.Common.HistoryRecordHandler.ClearHistoryCache(controlId);

                InvalidateControlForPerf("splitHistoryRecord", "HistoryRecordRefresh");
                InvalidateControlForPerf("btnHistoryMain", "HistoryRecordRefresh");
                InvalidateControlForPerf("mnuHistoryRecord", "HistoryRecordRefresh");
                // Eight slots: i runs from 0 to 7, giving historyItem0 through historyItem7.
                for (int i = 0; i < 8; i++)
                {
                    InvalidateControlForPerf($"historyItem{i}", "HistoryRecordRefresh");
                }
            }

            catch (Exception ex)
            {
                LogHelper.Error($"添加历史记录失败: {controlId}", ex);
            }
        }
        #endregion

        #region 自动填数据
        /// <summary>
        /// 自动填写数据
        /// </summary>
        /// <param name="control"></param>
        public void btnRandomData_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.MainRandomData(), true);
        }
        public void btnRandomNumericValue_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.ShowRandomNumericValue(), true);
        }
        public void btnRandomDataName_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.GenerateRandomData("name"), true);
        }
        public void btnRandomDataPhone_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.GenerateRandomData("phone"), true);
        }
        public void btnRandomDataID_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.GenerateRandomData("id"), true);
        }
        public void btnRandomDataNameMale_Click(IRibbonControl control)
        {
            // The name generator gets 1 from the male-name button and 2 from the female-name
            // button; the plain name button passes no second argument.
            HandleButtonClick(control, () => RFunction.GenerateRandomData("name", 1), true);
        }
        public void btnRandomDataNameFemale_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.GenerateRandomData("name", 2), true);
        }
        public void btnRandomDataProvince_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.GenerateRandomData("province"), true);
        }
        public void btnRandomDataEducation_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.GenerateRandomData("education"), true);
        }

        public void btnPrint_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                string fortype = "";
                switch (control.Id)
                {
                    case "btnDefaultPrintFrame":
                        fortype = "DefaultPrintFrame";
                        break;
                    case "btnPrintCurrentPage":
                        fortype = "PrintCurrentPage";
                        break;
                    case "btnManualTwosidedPrint":
                        fortype = "ManualTwosidedPrint";
                        break;
                    // btnWestTableSetup maps to SetThinBorder; ids not listed send an empty string
                    // to PrintOperation.
                    case "btnWestTableSetup":
                        fortype = "SetThinBorder";
                        break;
                }
                RFunction.PrintOperation(fortype);
            }, true);
        }
        #endregion

        #region 筛选工作组
        public void btnScreening_Click(IRibbonControl control)
        {
            // Ids not in the switch do nothing, yet the click is still added to history.
            HandleButtonClick(control, () =>
            {
                switch (control.Id)
                {
                    case "btnScreeningIndentity":
                        RFunction.ShowValueScreeninger();
                        break;
                    case "btnHighlightRepeatValues":
                        RFunction.HighlightRepeatValues();
                        break;
                    case "btnCleanDataMarking":
                        RFunction.ClearDataMarking();
                        break;
                    default:
                        break;
                }
            }, true);
        }

        /// <summary>
        /// 重/空值查看
        /// </summary>
        /// <param name="control"></param>
        public void btnScreeningIndentity_Click(IRibbonControl control)
        {
            // Same dialog as the btnScreeningIndentity id in btnScreening_Click, reached through
            // its own handler.
            HandleButtonClick(control, () => RFunction.ShowValueScreeninger(), true);
        }
        #endregion

        #region 文本编辑

        public void btnTextEditor_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.TextEditor(), true);
        }

        public void btnCopyText_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => Miravik.Mix.Common.WindowTask.TriggerAdvancedQuery("复制文本", () => ExcelWebPageHelper.ShowCopyText(), TaskPaneSizeType.Large), true);
        }
        public void btnTextEditorCase_Click(IRibbonControl control)
        {
            // The text editor entries pass a mode string and keep the default needLogin of true.
            HandleButtonClick(control, () => RFunction.TextEditor("caseConversion"));
        }

        public void btnTextEditorAngle_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.TextEditor("angleConversion"));
        }

        public void btnTextEditorInsert_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.TextEditor("insertFunction"));
        }
        public void btnTextEditorCut_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.TextEditor("cutFunction"));
        }

        public void btnTextEditorDelete_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.TextEditor("deleteFunction"));
        }
        public void btnTextEditorCalc_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.TextEditor("calculateFunction"));
        }

        public void btnTextEditorSymbol_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.TextEditor("symbolConversion"));
        }

        public void btnStandardPunctuation_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.StandardPunctuation());

        }

        public void btnTextEditorCapsLock_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.TextEditor("capsLock"));
        }
        #endregion
        #region 按序号拆分
        /// <summary>
        /// 开启拆分
        /// </summary>
        /// <param name="control"></param>
        public void btnAutoSpliteBySerial_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.AutoSplitBySerial(), true);
        }

        /// <summary>
        /// 关闭拆分
        /// </summary>
        /// <param name="control"></param>
        public void btnCloseSpliteBySerial_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.CloseSplitBySerial(), true);
        }
        #endregion
        #region 映像批注
        /// <summary>
        /// 图片批注
        /// </summary>
        /// <param name="control"></param>
        public void btnImageAnnotations_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.InsertImageAsComment(), true);
        }
        #endregion

        #region 实用工具集
        public void btnLibrary_Click(IRibbonControl control)
        {
            // ShowLoginRigster is handed to Library.Show as a callback.
            HandleButtonClick(control, () => Library.Show(() => ShowLoginRigster()), true);
        }
        public Bitmap GetUserImage(IRibbonControl control)
        {
                    // When logged in with an avatar URL, a cached bitmap from the same URL,
                    // compared ignoring case, is returned at once. Otherwise a background load
                    // starts and the default image below is returned meanwhile; once the load
                    // finishes the control is invalidated, the host calls back, and the cached
                    // bitmap is returned.
                    if (UserSession.IsLoggedIn)
                    {
                        // Also refreshes the cached user from the session, keeping the old one if
                        // the session has none.
                        var user = UserSession.CurrentUser ?? userInfo;
                        userInfo = user;
                        var imageUrl = user?.Wx_headimgurl;
                        if (!string.IsNullOrEmpty(imageUrl))
                        {
                            if (Wx_headimg != null && string.Equals(_userImageUrl, imageUrl, StringComparison.OrdinalIgnoreCase))
                            {
                                return Wx_headimg;
                            }
                            BeginLoadUserImage(imageUrl, control.Id);
                        }
                    }
            return ResourceImages.Instance.GetImageForPrefix(control.Id, RibbonImageResourcePrefix, ".png");
        }

        /// <summary>
        /// 批量字词替换
        /// </summary>
        /// <param name="control"></param>
        public void btnBatchTextReplace_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => ExcelWebPageHelper.ShowBatchTextReplace(), true);
        }

        /// <summary>
        /// Cached avatar, replaced by BeginLoadUserImage, which disposes the old bitmap;
        /// btnLogin_Click and UserInfoMsg_Click may also fill it synchronously.
        /// </summary>
        private Bitmap Wx_headimg;
        /// <summary>
        /// 0 while idle and 1 while a download runs; switched with Interlocked so only one download
        /// is in flight.
        /// </summary>
        private int _userImageLoading;
        /// <summary>
        /// URL the cached avatar came from; GetUserImage compares it with the user's current URL.
        /// </summary>
        private string _userImageUrl;

        /// <summary>
        /// Starts at most one background download; a call made while one runs returns at once and
        /// its URL is dropped. On success the bitmap and URL are stored, the old bitmap disposed
        /// and two controls invalidated on the uiContext thread. A null image leaves the cache
        /// alone.
        /// </summary>
        private void BeginLoadUserImage(string imageUrl, string controlId)
        {
            // Atomically sets the flag from 0 to 1; any other prior value means a load is already
            // running.
            if (Interlocked.CompareExchange(ref _userImageLoading, 1, 0) != 0)
            {
                return;
            }

            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    var image = ImageHelper.LoadImageFromUrl(imageUrl);
                    if (image == null)
                    {
                        return;
                    }

                    var old = Wx_headimg;
                    Wx_headimg = image;
                    _userImageUrl = imageUrl;
                    try { old?.Dispose(); } catch (Exception ex) { LogHelper.Warn("[Ribbon] dispose old user image failed: " + ex.Message); }

                    uiContext.Post(_ =>
                    {
                        try
                        {
                            InvalidateControlForPerf(controlId, "UserImageLoaded");
                            InvalidateControlForPerf("exceluserSplit", "UserImageLoaded");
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
                    // Reset in finally on every path, including a null image or an exception, so
                    // later calls can start a new load.
                    Interlocked.Exchange(ref _userImageLoading, 0);
                }
            });
        }
        public string users_Label(IRibbonControl control)
        {
            // Empty label unless logged in with a cached user.
            if (UserSession.IsLoggedIn && userInfo != null)
            {
                return $"用户名：{userInfo.Account}";
            }
            return "";
        }
        public void btnRegister_Click(IRibbonControl control)
        {
            // No login needed; the login dialog opens on the register screen.
            HandleButtonClick(control, () => ShowLoginRigster(screenId: "register"), false);
        }

        public void btnLogin_Click(IRibbonControl control)
        {
            // Logged in: the avatar is loaded if absent and the member page opens with
            // UpdateUserInfo as its callback. Logged out: the login dialog opens and reload runs
            // right after it is started.
            HandleButtonClick(control, () =>
            {
                if (UserSession.IsLoggedIn)
                {
                    // Loaded synchronously on the calling thread without setting _userImageUrl, so
                    // GetUserImage does not treat this bitmap as matching and starts a background
                    // load.
                    if (Wx_headimg == null)
                        Wx_headimg = ImageHelper.LoadImageFromUrl(userInfo.Wx_headimgurl);
                    WebPageHelper.ShowMember(UpdateUserInfo);
                }
                else
                {
                    ShowLoginRigster();
                    reload();
                }
                // Runs in both branches, so the error reporter gets the user id whenever a user is
                // cached.
                if (userInfo != null) Miravik.Controls.ExceptionHandler.UserId = userInfo.Id.ToString();
            }, false);
        }

        private void ShowLoginRigster(bool selectAccount = false, string screenId = null)
        {
            // Opens the login dialog with Mac, the version and the product key; reload is the
            // callback, and selectAccount and screenId such as register shape the dialog.
            Miravik.Mix.Components.UserAuthService.ShowLoginAsync(Mac, () =>
            {
                reload();
            }, MiravikInfo.Version, selectAccount, screenId, StorageKey.Miravik);
        }

        public string personal_Center(IRibbonControl control)
        {
            // Label callback: the account name when logged in with a known user, otherwise 登录; it
            // also refreshes the cached user.
            if (UserSession.IsLoggedIn)
            {
                var user = UserSession.CurrentUser ?? userInfo;
                userInfo = user;
                if (user != null)
                {
                    return user.Account;
                }
            }
            return "登录";
        }

        public void UserInfoMsg_Click(IRibbonControl control)
        {
            // Not wrapped by HandleButtonClick. In shared-account mode only the web user page
            // opens; otherwise a logged-in user sees a modal dialog with the avatar, which is
            // loaded first if none is cached.
            if (Miravik.License.DesktopAccountBridge.UseSharedAccount)
            {
                WebPageHelper.ShowBusinessWebAsync("user/index.html");
                return;
            }

            if (UserSession.IsLoggedIn)
            {
                if (Wx_headimg == null)
                    Wx_headimg = ImageHelper.LoadImageFromUrl(userInfo.Wx_headimgurl); ;
                var UserInfoMsg = new UserInfoMsg(Wx_headimg);
                UserInfoMsg.ShowDialog();
            }
            else
            {
                MessageBox.Show("请先登录");
            }
        }

        public void btnChangePwd_Click(IRibbonControl control)
        {
            // needLogin keeps its default of true, so isLogin must pass first; reload is the
            // completion callback of the reset dialog.
            HandleButtonClick(control, () =>
            {
                UserAuthService.ShowPasswordResetAsync(Mac, () =>
                {
                    reload();
                }, MiravikInfo.Version);
            });
        }

        public void btnSwitchAccount_Click(IRibbonControl control)
        {
            // The confirmation text depends on shared-account and native-session mode. The lambda
            // is async, so HandleButtonClick returns and records history at the first await, and
            // errors after it are not caught there.
            HandleButtonClick(control, async () =>
            {
                if (System.Windows.Forms.MessageBox.Show(
                        Miravik.License.DesktopAccountBridge.UseSharedAccount
                            ? "切换账号将同步退出本机易造价、大眼夹、计时器和启动器。普通浏览器保持独立登录。是否继续？"
                            : Miravik.License.UserSession.IsNativeSession
                            ? "您确定要退出本机插件并切换账户吗？插件内网页也会退出。"
                            : "您确定要退出并切换账户吗？",
                        MiravikInfo.ProductName,
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    // Token refresh monitoring stops before the device logout is awaited.
                    Miravik.License.License.StopTokenRefreshMonitor();
                    var logoutConfirmed = await Miravik.License.UserSession.LogoutDeviceAsync();
                    if (!logoutConfirmed)
                    {
                        System.Windows.Forms.MessageBox.Show("退出尚未完全确认，请检查本机账号组件和网络后重试。", MiravikInfo.ProductName);
                    }
                    // reload runs even when the logout was not confirmed, so the ribbon shows the
                    // session's actual state.
                    reload();
                    // After a 200 ms pause on a pool thread, the login dialog is posted to the
                    // uiContext thread with selectAccount set to true.
                    System.Threading.Tasks.Task.Run(async () =>
                    {
                        await System.Threading.Tasks.Task.Delay(200);
                        uiContext.Post(_ =>
                        {
                            ShowLoginRigster(true);
                        }, null);
                    });
                }
            }, false);
        }

        /// <summary>
        /// Login and permission gate used by HandleButtonClick. Tags 0 to 7 pass at once. When
        /// logged in, an empty tag passes and otherwise IsLicence decides from the tag's model
        /// part. When logged out, a prompt appears, the login dialog opens and the result is false.
        /// </summary>
        public bool isLogin(string TagName)
        {
            bool bResult = false;
            if (IsDebugPermissionBypass())
            {
                return true;
            }
            // These eight single-digit tags return true before the session is read, so their
            // controls never require a login.
            if (TagName == "0" || TagName == "1" || TagName == "2" || TagName == "3" || TagName == "4" || TagName == "5" || TagName == "6" || TagName == "7")
            {
                return true;
            }

            try
            {
                if (UserSession.IsLoggedIn)
                {
                    if (!string.IsNullOrEmpty(TagName))
                    {
                        // Only the text before the first '*' is used for the permission: a tag A*B
                        // checks model A, and a tag without '*' checks the whole tag.
                        string[] strCodes = TagName.Split(new[] { '*' });
                        string strModel = strCodes[0];
                        string strFun = string.Empty;
                        if (strCodes.Length > 1)
                        {
                            strFun = strCodes[1];
                        }

                        if (IsLicence(strModel))
                        {
                            bResult = true;
                        }
                    }
                    else
                    {
                        bResult = true;
                    }
                }
                else
                {
                    bResult = false;
                    MessageBox.Show("登录后即可畅享此功能", MiravikInfo.ProductName);
                    ShowLoginRigster();
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and bResult stays false, so a failed check blocks the
                // action.
                ExceptionHandler.LogException(new ErrorInfo() { ErrorCode = "isLogin", Message = ex.Message, StackTrace = ex.StackTrace.ToString(), Module = "判断用户是否登录" });
            }
            return bResult;
        }
        public bool isLoginOnly(string TagName)
        {
            // Login-only gate: the tag is split but does not change the result, so any logged-in
            // session returns true. When logged out it shows the prompt, opens the login dialog
            // and returns false.
            bool bResult = false;
            if (UserSession.IsLoggedIn)
            {
                if (!string.IsNullOrEmpty(TagName))
                {
                    string[] strCodes = TagName.Split(new[] { '*' });
                    string strFun = string.Empty;
                    if (strCodes.Length > 1)
                    {
                        strFun = strCodes[1];
                    }


                    bResult = true;

                }
                else
                {
                    bResult = true;
                }
            }
            else
            {
                bResult = false;
                MessageBox.Show("登录后即可畅享此功能", MiravikInfo.ProductName);
                ShowLoginRigster();
            }
            return bResult;
        }
        /// <summary>
        /// Permission check for one model name, called from isLogin. It writes the product key,
        /// then returns early for experience sessions, for authority that is not ready, and for
        /// lifetime permission. Timed permission is then checked by group code and expiry, and a
        /// model without permission gets up to two refreshes before the upgrade prompt.
        /// </summary>
        public bool IsLicence(string strModel)
        {
            Miravik.License.License.productKey = StorageKey.Miravik;
            MessageBoxButtons messButton = MessageBoxButtons.OKCancel;
            bool bResult = false;
            string expireDescription;
            bool expired;

            // For an experience session the out flag expired becomes the result and the checks
            // below are skipped; expireDescription is logged and shown only when that flag is
            // false.
            if (UserSession.IsExperience(out expired, out expireDescription))
            {
                if (!expired)
                {
                    Miravik.Common.LogHelper.Info(expireDescription);
                    MessageBox.Show($"{expireDescription}", "温馨提示", MessageBoxButtons.OK);
                }
                return expired;
            }
            // Authority not Ready: a cached permission for the model returns true; otherwise, if a
            // retry message is shown the result is false, and if neither applies the checks go on
            // with the current authority.
            var authorityResult = Miravik.License.License.PrepareAuthorityForPermissionCheck("IsLicence");
            if (authorityResult != AuthorityPrepareResult.Ready)
            {
                if (Miravik.License.License.TryUseCachedPermissionWhenAuthorityUnavailable(strModel, "Excel/PrepareAuthority"))
                {
                    return true;
                }
                if (Miravik.License.License.TryShowAuthoritySyncRetryMessage(authorityResult, "IsLicence"))
                {
                    return false;
                }
            }

            // Lifetime permission returns true before any expiry check.
            if (UserSession.HasLifetimePermission(strModel))
            {
                return true;
            }
            else
            {
                if (UserSession.HasPermission(strModel))
                {
                    if (IsDebugPermissionBypass()) return true;
                    // With a group code, only FFYH, ZYYH and TYYH get the expiry check; any other
                    // code passes. Without a group code, HasCostAuthorityInheritedPermission
                    // decides, and no message is shown when it is false.
                    if (UserSession.CurrentAuthority != null && !string.IsNullOrEmpty(UserSession.CurrentAuthority.GroupCode))
                    {
                        if (UserSession.CurrentAuthority.GroupCode == "FFYH" || UserSession.CurrentAuthority.GroupCode == "ZYYH" || UserSession.CurrentAuthority.GroupCode == "TYYH")
                        {
                            // Local expiry time has passed: the authority is refreshed once. If
                            // the refresh fails, a cached permission passes, otherwise the sync
                            // message is shown and the result is false. If it succeeds but the
                            // model is still not lifetime and still expired, the renewal prompt
                            // appears and OK opens the payment page; otherwise the call passes.
                            if (UserSession.CurrentAuthority.ExpireTime < DateTime.Now)
                            {
                                if (!Miravik.License.License.RefreshAuthorityIfLocalExpireTimePast("ExpireCheck"))
                                {
                                    if (Miravik.License.License.TryUseCachedPermissionWhenAuthorityUnavailable(strModel, "Excel/ExpireRefresh"))
                                    {
                                        bResult = true;
                                    }
                                    else
                                    {
                                        MessageBox.Show("正在同步会员权限，请稍后重试。", "温馨提示", MessageBoxButtons.OK);
                                        return false;
                                    }
                                }
                                else if (!UserSession.HasLifetimePermission(strModel) && UserSession.CurrentAuthority.ExpireTime < DateTime.Now)
                                {
                                    var dr = MessageBox.Show("会员权限已过期，是否续费？", "", messButton);
                                    if (dr == DialogResult.OK)
                                        WebPageHelper.ShowMemberPayment(UpdateUserInfo);
                                    bResult = false;
                                }
                                else
                                {
                                    bResult = true;
                                }
                            }
                            else
                            {
                                bResult = true;
                            }
                        }
                        else
                        {
                            bResult = true;
                        }
                    }
                    else if (UserSession.HasCostAuthorityInheritedPermission(strModel))
                    {
                        bResult = true;
                    }
                }
                else
                {
                    bResult = false;
                    // No permission: one targeted refresh comes first. Granted returns true and
                    // Failed shows the sync message; any other result goes on to a refresh before
                    // the dialog, which also shows the sync message and returns false when it
                    // fails.
                    var refreshResult = Miravik.License.License.TryRefreshMissingPermissionOnce(strModel, "Excel/NoPermission");
                    if (refreshResult == MissingPermissionRefreshResult.Granted)
                    {
                        return true;
                    }
                    if (refreshResult == MissingPermissionRefreshResult.Failed)
                    {
                        MessageBox.Show("正在同步会员权限，请稍后重试。", "温馨提示", MessageBoxButtons.OK);
                        return false;
                    }
                    if (!Miravik.License.License.TryRefreshBeforeNoPermissionDialog("NoPermission"))
                    {
                        MessageBox.Show("正在同步会员权限，请稍后重试。", "温馨提示", MessageBoxButtons.OK);
                        return false;
                    }
                    // Reached only after both refreshes; diagnostics are logged and the account
                    // group name is shown with an offer to open the payment page. The result stays
                    // false whatever the user picks.
                    AuthorityDiagnostics.LogNoPermissionDialog("Excel", strModel);
                    Miravik.Common.LogHelper.Warn("[IsLicence][Excel] 功能无权限 function=" + (strModel ?? "(null)") + " GroupName=" + (UserSession.CurrentAuthority?.GroupName ?? "(null)") + "；" + UserSession.GetPermissionDiagnostics(strModel));
                    var dr = MessageBox.Show($"当前账户等级为：【{UserSession.CurrentAuthority.GroupName}】,该级别账户无此功能权限！是否开通权限？", "", messButton);
                    if (dr == DialogResult.OK)
                        WebPageHelper.ShowMemberPayment(UpdateUserInfo);
                }
            }

            return bResult;
        }

        public async void ExitAccount()
        {
            // Only native sessions ask for confirmation; other sessions log out without a prompt.
            if (Miravik.License.UserSession.IsNativeSession)
            {
                var dialogResult = MessageBox.Show(
                    Miravik.License.DesktopAccountBridge.UseSharedAccount
                        ? "退出本机易造价、大眼夹、计时器和启动器？普通浏览器和其他设备保持登录。"
                        : "退出本机插件？插件内网页也会退出，其他设备保持登录。",
                    MiravikInfo.ProductName,
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question);
                if (dialogResult != DialogResult.Yes)
                {
                    return;
                }
            }
            // A logout that is not confirmed shows a message; reload runs in both cases.
            var logoutConfirmed = await Miravik.License.UserSession.LogoutDeviceAsync();
            if (!logoutConfirmed)
            {
                MessageBox.Show("退出尚未完全确认，请检查本机账号组件和网络后重试。", MiravikInfo.ProductName);
            }
            reload();
        }

        public void reload()
        {
            // Syncs the cached user with the session, or clears it when logged out, then
            // invalidates the seven account-related controls so their labels, images and
            // visibility are read again.
            if (UserSession.IsLoggedIn)
            {
                _userInfo = UserSession.CurrentUser;
            }
            else
            {
                _userInfo = null;
            }
            // Reload the ribbon. 
            InvalidateControlForPerf("btnUser", "LoginReload");
            InvalidateControlForPerf("btnLogin", "LoginReload");
            InvalidateControlForPerf("btnRegister", "LoginReload");
            InvalidateControlForPerf("btnMember", "LoginReload");
            InvalidateControlForPerf("btnChangePwd", "LoginReload");
            InvalidateControlForPerf("btnSwitchAccount", "LoginReload");
            InvalidateControlForPerf("exceluserSplit", "LoginReload");


            //WPS场景下头像更新失效兜底
            if (MiravikInfo.IsWps())
            {
                // Under WPS a one-shot 200 ms WinForms timer invalidates the user button and split
                // again; the tick handler stops and disposes the timer before doing so, so it
                // fires once, and any error is ignored.
                var timer = new System.Windows.Forms.Timer();
                timer.Interval = 200; // 延迟200ms
                timer.Tick += (s, ev) =>
                {
                    timer.Stop();
                    timer.Dispose();

                    // WPS补刷
                    try
                    {
                        InvalidateControlForPerf("btnUser", "LoginReloadWpsDelay");
                        InvalidateControlForPerf("exceluserSplit", "LoginReloadWpsDelay");
                    }
                    catch { }
                };
                timer.Start();
            }
        }

        public void btnMember_Click(IRibbonControl control)
        {
            // Not wrapped by HandleButtonClick: login only, no history entry.
            if (isLoginOnly(control.Tag))
            {
                WebPageHelper.ShowMember(UpdateUserInfo);
            }
        }
        /// <summary>
        /// 插件升级
        /// </summary>
        /// <param name="control"></param>
        public bool SoftwareUpdate_Visible(IRibbonControl control)
        {
            return MiravikInfo.SoftwareUpdatesEnabled;
        }

        public void btnUpdate_Click(IRibbonControl control)
        {
            // Manual update called without arguments, unlike the call in OnSheetActivate.
            WebPageHelper.UpdateSoft();
        }

        #endregion
        #region 关于
        /// <summary>
        /// 关于作者
        /// </summary>
        /// <param name="control"></param>
        public void btnAboutAuthor_Click(IRibbonControl control)
        {
            // Handlers in this region call their targets directly, without login checks or history
            // entries.
            RFunction.ShowAboutAuthor();
        }

        public void btnWeb_Click(IRibbonControl control)
        {
            WebPageHelper.ShowMiravikWeb();
        }

        public void btnFeedback_Click(IRibbonControl control)
        {
            Miravik.Mix.Controls.FeedbackForm feedbackForm = new Miravik.Mix.Controls.FeedbackForm();
            feedbackForm.Show();
        }

        public void btnUpgradeMember_Click(IRibbonControl control)
        {
            if (UserSession.IsLoggedIn)
            {
                // reload runs as soon as ShowMemberPayment returns; UpdateUserInfo is also handed
                // to the page as its callback.
                WebPageHelper.ShowMemberPayment(UpdateUserInfo);
                reload();
            }
            else
            {
                MessageBox.Show("请先登录", MiravikInfo.ProductName);
                ShowLoginRigster();
            }
        }

        public void btnDiscountEvents_Click(IRibbonControl control)
        {
            if (UserSession.IsLoggedIn)
            {
                // ShowDialog is modal, so reload runs after the dialog closes.
                var DiscountEvents = new DiscountEvents(Mac);
                DiscountEvents.ShowDialog();
                reload();
            }
            else
            {
                MessageBox.Show("请先登录", MiravikInfo.ProductName);
                ShowLoginRigster();
            }
        }

        public void btnCostSchool_Click(IRibbonControl control)
        {
            RFunction.ShowCostSchool();
        }
        #endregion
        #region 系统-Excel专属自定义设置
        /// <summary>
        /// 系统设置
        /// </summary>
        /// <param name="control"></param>
        public void SettingsPanel_Click(IRibbonControl control)
        {
            // Picks the settings node: a tag containing VBA路径设置 gives Node6, the id
            // btnCalculationSheetSetting gives Node4 and overrides it, and btnExcelSettings opens
            // the Excel settings and returns. Any other control opens the dialog with an empty
            // node.
            HandleButtonClick(control, () =>
            {
                string nodeEL = "";
                string tag = control.Tag;
                if (!string.IsNullOrEmpty(tag) && tag.Contains("VBA路径设置")) nodeEL = "Node6";
                if (control.Id == "btnCalculationSheetSetting")
                    nodeEL = "Node4";
                else if (control.Id == "btnExcelSettings")
                {
                    RFunction.GetExcelSettings();
                    return;
                }
                AppSettingsDialog.ShowExcel(ribbon, nodeEL);
            }, true);
        }
        #endregion

        #region DISPLAY
        public void btnLiveHelp_Click(IRibbonControl control)
        {
            RFunction.ShowLiveHelp();
        }
        public void btnHelpDocument_Click(IRibbonControl control)
        {
            RFunction.ShowHelpDocument();
        }
        /// <summary>
        /// 显示电子规范菜单判定
        /// </summary>
        /// <param name="control"></param>
        /// <returns></returns>
        public bool GetSpecificationVisible(IRibbonControl control)
        {
            try
            {
                // Visibility decided per control id; an exception hides the control.
                return Specification.Instance.GetSpecificationVisible(control.Id);
            }
            catch (Exception ex)
            {
                LogHelper.Error("显示隐藏 异常：电子规范 " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// 判断控件展示
        /// </summary>
        /// <param name="control"></param>
        /// <returns></returns>
        public bool Excel_Visible(IRibbonControl control)
        {
            // True only inside Excel, the opposite of WpsUndoVisible, but with no exception
            // fallback here.
            return Miravik.Controls.Local.IsRunningInExcel();
        }

        /// <summary>
        /// 根据登录状态控制菜单可见性
        /// </summary>
        public bool LoginVisible()
        {
            // An exception counts as logged out, so Login_Visible hides and NotLogin_Visible shows
            // its controls in that case.
            try
            {
                return UserSession.IsLoggedIn;
            }
            catch (Exception ex)
            {
                LogHelper.Warn("[Ribbon] LoginVisible failed: " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// 已登录可见
        /// </summary>
        public bool Login_Visible(IRibbonControl control)
        {
            return LoginVisible();
        }

        /// <summary>
        /// 未登录可见
        /// </summary>
        public bool NotLogin_Visible(IRibbonControl control)
        {
            return !LoginVisible();
        }
        /// <summary>
        /// 判断控件展示
        /// </summary>
        /// <param name="control"></param>
        /// <returns></returns>
        public bool ManageHome_Visible(IRibbonControl control)
        {
            try
            {
                // Shown only for a logged-in session whose group code is CJGLY; a null authority
                // or any error hides it.
                if (UserSession.IsLoggedIn)
                {
                    if (UserSession.CurrentAuthority?.GroupCode == "CJGLY")
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Warn("[Ribbon] DataAdmin_Visible failed: " + ex.Message);
            }

            return false;
        }

        public bool Discount_Visible(IRibbonControl control)
        {
            // Same rule as Login_Visible.
            return LoginVisible();
        }
        /// <summary>
        /// 记录用户操作
        /// </summary>
        public void LogUserOperationAsync(string tagName)
        {
            // Runs synchronously and logs the tag the same way HandleButtonClick does before an
            // action.
            FileUploadLog.AddCurrentUserOperation(tagName);
        }

        /// <summary>
        /// 二维码生成
        /// </summary>
        /// <param name="control"></param>
        public void btnQRCodeGen_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => QRCodeExcelHelper.ShowQRCodeInsertDialogAndGenerate(), true);
        }

        public void btnGuide_Click(IRibbonControl control)
        {
            // Opens the same navigation pane as btnWorksheetNavigator_Click, but directly, so
            // there is no login check and no history entry.
            RFunction.ShowNavigationPane();
        }
        /// <summary>
        /// 解除VBA工程保护
        /// </summary>
        /// <param name="control"></param>
        public void btnUnprotectVbaProject_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.UnprotectVbaProject(), true);
        }

        public void btnNumberTextGenerate_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.GetNumberTextGenerate(), true);
        }

        public void btnRowSpacedColors_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.ShowRowSpacedColors(), true);
        }
        public void btnColSpacedColors_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.ShowColSpacedColors(), true);
        }
        public void btnRowSumCount_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.ShowRowSumCount(), true);
        }
        public void btnColSumCount_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.ShowColSumCount(), true);
        }
        public void btnMergeTablePlus_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.MergeTablePlus(), true);
        }

        /// <summary>
        /// Each rounding variant below maps to one RFunction method and requires isLogin to pass.
        /// </summary>
        public void btnRounding_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.Rounding(), true);
        }

        public void btnProcessCeil_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.ProcessCeil(), true);
        }
        public void btnProcessFloor_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.ProcessFloor(), true);
        }
        public void btnProcessBankersRounding_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.ProcessBankersRounding(), true);
        }
        public void btnProcessTruncate_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.ProcessTruncate(), true);
        }
        public void btnProcessDecimal_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.ProcessDecimal(), true);
        }

        public void btnAddSubMultDivision_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.AddSubMultDivision(), true);
        }
        public void btnTextExtractOrFilter_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.TextExtractOrFilter(), true);
        }

        public void btnFocusSameValue_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => RFunction.FocusSameValue(), true);
        }
        #endregion
        #endregion
    }
}
