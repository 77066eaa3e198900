/*
 * Connects the add-in's Office ribbon to its features: it supplies the ribbon XML, button images,
 * tooltips and history-menu callbacks, and routes button clicks through one shared handler.
 * HandleButtonClick gives Ctrl+click to help, checks login and permission, records the operation
 * outcome, runs the action, and on success adds the control to the history menu and refreshes that
 * menu. Ribbon refreshes are posted to the UI context and target single controls where possible;
 * whole-ribbon invalidation is used only for RefreshMenu. LoadDataAsync warms up user, screen and
 * specification data in the background. ReadConfigFile and OnSheetActivate seed default INI
 * settings and decide whether to run a daily update check.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Office = Microsoft.Office.Core;
using System.Windows.Forms;
using System.Diagnostics.Eventing.Reader;

using Newtonsoft.Json.Linq;
using Miravik.Common;
using Miravik.Mix;
using Miravik.Mix.Common;
using Miravik.Controls;
using Miravik.Mix.Controls;
using EvvoTec.Component;
using Miravik.Excel;
using Miravik.Controls.Menu;
using Miravik.License;

namespace EvvoTec
{
    [System.Runtime.InteropServices.ComVisible(true)]
    public partial class RibbonUI : Office.IRibbonExtensibility
    {
        /// <summary>
        /// Manifest resource prefix for ribbon images; GetImage and GetHistoryItemImage both use
        /// it, so history entries show the same icon as the original button.
        /// </summary>
        private const string RibbonImageResourcePrefix = "EvvoTec.Resources.image.";
        /// <summary>
        /// 30 000 ms, so the help sync in LoadDataAsync starts about 30 seconds after the
        /// background load begins.
        /// </summary>
        private const int StartupBackgroundNetworkDelayMilliseconds = 30000;
        private const long MaxLegacyReportFormatterCells = 200000;
        private const long MaxLegacyReportFormatterRows = 5000;
        private const long MaxLegacyReportFormatterColumns = 1000;
        private const long MaxReportCleanupCells = 500000;
        private const long MaxReportCleanupRows = 5000;
        /// <summary>
        /// Target of every Invalidate call; the null-conditional calls below do nothing until this
        /// is assigned.
        /// </summary>
        public Office.IRibbonUI ribbon;

        private UserInfo _userInfo;

        public JObject helpLinks;
        static string Mac;
        private static Boolean UseWebPage = false;
        private static DateTime startTime;
        private string CheckUpdateDate;
        private IDisposable _tokenSyncSubscription;
        private bool _specificationMenuSubscribed;
        private bool _refreshMenuSubscribed;
        private static bool IsDebugPermissionBypass()
        {
            return false;
        }
        /// <summary>
        /// Loaded lazily from UserSession on first read and cached after that; while CurrentUser is
        /// null the field stays null and each read queries the session again.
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
        private Form _smartQuantityForm;
        private const string CALCULATION_FORMULA_MENU_TAG = "MelraTec.CalculationFormula";
        private Office.CommandBarButton comButton;
        private CostTableFomatterComponent tabFomOldComponent;
        private Bitmap Wx_headimg;
        private int _userImageLoading;
        private string _userImageUrl;

        #region IRibbonExtensibility 成员


        /// <summary>
        /// Reads the embedded ribbon XML and swaps the placeholder comment for generated rule-book
        /// version buttons; if the resource is not found, null is returned as is.
        /// </summary>
        public string GetCustomUI(string ribbonID)
        {
            string xml = GetResourceText("EvvoTec.UI.xml");
            if (!string.IsNullOrEmpty(xml))
            {
                xml = xml.Replace("<!-- MeasurementRuleBookVersionButtons -->", BuildMeasurementRuleBookVersionButtons());
            }
            return xml;
        }

        /// <summary>
        /// Refreshes the whole ribbon; does nothing when the ribbon reference has not been set yet.
        /// </summary>
        private void InvalidateRibbonForPerf(string trigger)
        {
            ribbon?.Invalidate();
        }

        /// <summary>
        /// Posts the invalidation to the captured UI context rather than calling the ribbon from
        /// the current thread, and logs failures instead of rethrowing them into the posted
        /// callback.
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
                    LogHelper.Warn($"[Ribbon] Invalidate trigger={trigger} 异常：{ex.Message}");
                }
            }, null);
        }

        private void InvalidateControlForPerf(string controlId, string trigger)
        {
            ribbon?.InvalidateControl(controlId);
        }

        /// <summary>
        /// Handler for Specification.MenuDataChanged. Only the six dynamic specification menus are
        /// invalidated, not the whole ribbon. Each control has its own try, so one failure does not
        /// stop the rest.
        /// </summary>
        private void OnSpecificationMenuDataChanged()
        {
            uiContext.Post(_ =>
            {
                string[] controls = { "dynamicMenuGL", "dynamicMenuSL", "dynamicMenuFJ", "dynamicMenuTJ", "dynamicMenuSZ", "dynamicMenuRecent" };
                foreach (string controlId in controls)
                {
                    try
                    {
                        InvalidateControlForPerf(controlId, "SpecificationMenuDataChanged");
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Warn($"[Ribbon] 刷新电子规范菜单 {controlId} 失败：{ex.Message}");
                    }
                }
            }, null);
        }

        // v7.1 PERF：电子规范菜单读取 UserSession；用户变化时只重载菜单数据，不 Invalidate 整个 Ribbon。
        private void RefreshSpecificationUserIfChanged()
        {
            // A missing user maps to id 0, so logging out counts as a user change.
            int currentUserId = UserSession.CurrentUser?.Id ?? 0;
            // Exchange stores the new id and returns the old one atomically. For example, going
            // from 0 to 42 triggers a reload; a second call with 42 returns 42 and does nothing.
            if (Interlocked.Exchange(ref _specificationUserId, currentUserId) != currentUserId)
            {
                Specification.Instance.NotifyUserChanged();
            }
        }

        /// <summary>
        /// Returns the same tip for every control, explaining the Ctrl (help) and Ctrl+Shift
        /// (feedback) click modifiers.
        /// </summary>
        public string GetScreenTip(Office.IRibbonControl control)
        {
            return "Ctrl：帮助；Ctrl+Shift：反馈                                                                         ";
        }

        /// <summary>
        /// Fire-and-forget background start-up work. Each step has its own try/catch, so a failure
        /// is logged and the next step still runs. The steps run in order: logo, user, screen
        /// factor, a 30-second wait, help sync, specification config, cloud upload, log upload, and
        /// finally the exception-handler environment.
        /// </summary>
        private void LoadDataAsync()
        {
            Task.Run(async () => {
                try
                {
                    MiravikInfo.logo = new Icon(MiravikInfo.CurrentPath + @"Resources\cost-logo.ico");
                }
                catch
                {
                    LogHelper.Error("易造价 产品logo 加载图标失败！");
                }
                try
                {
                    // Keeps the existing cached user when the session has none.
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
                    // 推后启动期网络工作。
                    await Task.Delay(StartupBackgroundNetworkDelayMilliseconds).ConfigureAwait(false);
                    // The delay shares this try with the sync, so the sync runs only after the
                    // full wait; any exception from either one skips the sync and moves on to
                    // LoadConfig.
                    SyncHelper.SyncHelp(StorageKey.Cost);
                }
                catch (Exception ex)
                {
                    LogHelper.Info("LoadDataAsync-SyncHelp 异常：" + ex.Message + "--" + ex.StackTrace.ToString());
                }
                try
                {
                    Specification.Instance.LoadConfig();
                }
                catch (Exception ex)
                {
                    LogHelper.Info("LoadDataAsync-LoadConfig 异常：" + ex.Message + "--" + ex.StackTrace.ToString());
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
                    // ConfigureAwait(false) lets the remaining steps continue on a thread-pool
                    // thread instead of returning to the UI context.
                    await Miravik.License.FileUploadLog.SendAllLogsAsync().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    LogHelper.Info("LoadDataAsync-SendAllLogsAsync 异常：" + ex.Message + "--" + ex.StackTrace.ToString());
                }
                try
                {
                    string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();

                    // UserId is set only when a user is known; the environment and plugin version
                    // are filled in regardless.
                    if (userInfo != null)
                    {
                        ExceptionHandler.UserId = userInfo.Id.ToString();
                    }
                    ExceptionHandler.environment = new EnvironmentInfo();
                    ExceptionHandler.environment.PluginVersion = version;
                }
                catch (Exception ex)
                {
                    LogHelper.Info("LoadDataAsync-ExceptionHandler.environment 异常：" + ex.Message + "--" + ex.StackTrace.ToString());
                }
            });
        }


        /// <summary>
        /// Common wrapper for ribbon button actions. Ctrl+click shows help and returns before any
        /// login check or recording. Otherwise the outcome is recorded as blocked, attempted,
        /// cancelled or failed. Because an exception skips the history step, the control is added
        /// to history only when the action completes.
        /// </summary>
        private void HandleButtonClick(Office.IRibbonControl control, Action action, bool needLogin = true, string permissionTag = null, bool deferScreenUpdating = false)
        {
            FeatureContext featureContext = Miravik.Mix.Common.FeatureInteraction.Capture(control.Id, control.Tag, "cost");
            var businessOperation = new BusinessOperation(featureContext, "invoke", false);

            try
            {
                // 检查是否按下Ctrl键，显示帮助
                if (HelpManager.IsCtrlKeyPressed())
                {
                    // The help lookup runs inside the feature context so it is attributed to this
                    // control, but no business outcome is recorded on this path.
                    using (featureContext?.Enter())
                    {
                        HelpManager.ShowCtrlHelp(control.Id, "", control.Tag);
                    }
                    return;
                }

                // 需要登录时，先检查权限
                if (needLogin)
                {
                    // An explicit permissionTag takes precedence; otherwise the control's own Tag
                    // is checked. A failed check ends the click after recording "blocked".
                    if (!isLogin(permissionTag ?? control.Tag))
                    {
                        businessOperation.Record("blocked", null);
                        return;
                    }
                }

                businessOperation.Record("attempted", null);
                Miravik.License.FileUploadLog.AddCurrentUserOperation(control.Tag);

                // 执行实际功能
                using (businessOperation.Enter())
                {
                    // The action runs inside the operation scope, and deferScreenUpdating is
                    // passed on to RunWithScreenUpdating.
                    RunWithScreenUpdating(action, deferScreenUpdating);
                }

                // 功能执行成功后，添加到历史记录并更新菜单
                AddToHistoryAndRefreshMenu(control.Id);
            }
            catch (OperationCanceledException)
            {
                businessOperation.Record("cancelled", null);
                // 用户主动取消：静默返回，
                // 不写错误日志、不弹“执行功能时发生错误”。
            }
            catch (Exception ex)
            {
                businessOperation.Record("failed", null);
                LogHelper.LogError($"执行功能 {control.Id} 时发生错误: {ex.Message}");
                MessageBox.Show($"执行功能时发生错误：{ex.Message}", "错误",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// 只触发 Ctrl 帮助，不登录、不推历史、不刷新菜单。
        /// </summary>
        private void ShowHelp(Office.IRibbonControl control)
        {
            try
            {
                // Without Ctrl held this does nothing: there is no login check, no action and no
                // history entry.
                if (HelpManager.IsCtrlKeyPressed())
                {
                    HelpManager.ShowCtrlHelp(control.Id, "", control.Tag);
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"执行功能 {control.Id} 时发生错误: {ex.Message}");
                MessageBox.Show($"执行功能时发生错误：{ex.Message}", "错误",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// v7.1 测设费 2002：统一到 HandleButtonClick。
        /// </summary>
        private void HandleSurveyDesignFee2002ButtonClick(Office.IRibbonControl control, Action action)
        {
            // Ctrl+click opens the survey-design-fee help instead of the generic help. Other
            // clicks go to HandleButtonClick, which handles its own errors, so this catch mostly
            // covers the Ctrl check and OpenHelp.
            try
            {
                if (HelpManager.IsCtrlKeyPressed())
                {
                    MelraTec.Component.SurveyDesignFeeCalculation.OpenHelp(control.Id, control.Tag);
                    return;
                }

                HandleButtonClick(control, action);
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"执行功能 {control.Id} 时发生错误: {ex.Message}");
                MessageBox.Show($"执行功能时发生错误：{ex.Message}", "错误",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Detaches the ribbon from every event source it uses. The flags make repeat calls
        /// harmless: a second call finds both flags false and a null subscription, and does
        /// nothing.
        /// </summary>
        public void DisposeTokenSyncSubscription()
        {
            if (_refreshMenuSubscribed)
            {
                Miravik.Controls.ExcelInterface.GetInstance().RefreshMenuEvent -= RefreshMenu;
                _refreshMenuSubscribed = false;
            }

            if (_specificationMenuSubscribed)
            {
                Specification.Instance.MenuDataChanged -= OnSpecificationMenuDataChanged;
                _specificationMenuSubscribed = false;
            }

            try
            {
                // The finally clears the field even when Dispose throws, so a later call does not
                // try again.
                _tokenSyncSubscription?.Dispose();
            }
            catch (Exception ex)
            {
                LogHelper.Warn($"RibbonUI 注销 Token 同步订阅失败：{ex.Message}");
            }
            finally
            {
                _tokenSyncSubscription = null;
            }
        }
        #region 历史记录相关方法 - 使用封装后的 HistoryRecordHandler

        /// <summary>
        /// 获取历史记录项标签
        /// </summary>
        public string GetHistoryItemLabel(Office.IRibbonControl control)
        {
            return HistoryRecordHandler.GetHistoryItemLabel(control, "");
        }

        /// <summary>
        /// 获取历史记录项可见性
        /// </summary>
        public bool GetHistoryItemVisible(Office.IRibbonControl control)
        {
            return HistoryRecordHandler.GetHistoryItemVisible(control, "");
        }

        /// <summary>
        /// 获取历史记录项图片
        /// </summary>
        public Bitmap GetHistoryItemImage(Office.IRibbonControl control)
        {
            // Passes the same image prefix GetImage uses, so the history entry shows the button's
            // own icon.
            return HistoryRecordHandler.GetHistoryItemImage(control, "", RibbonImageResourcePrefix);
        }

        /// <summary>
        /// 历史记录项点击事件
        /// </summary>
        public void OnHistoryItemClick(Office.IRibbonControl control)
        {
            // Hands this instance to the handler so the selected history entry can be run against
            // this ribbon.
            HistoryRecordHandler.ExecuteHistoryItem(control, this, "");
        }

        public void OnHistoryRecordLatestClick(Office.IRibbonControl control)
        {
            HistoryRecordHandler.ExecuteLatestHistoryItem(control, this, "");
        }

        /// <summary>
        /// 添加功能到历史记录并刷新菜单
        /// </summary>
        private void AddToHistoryAndRefreshMenu(string controlId)
        {
            // Runs only after a successful action; any failure here is logged and never reaches
            // the user.
            try
            {
                // 创建历史记录处理器并添加历史记录
                var historyHandler = new HistoryRecordHandler(controlId);
                historyHandler.AddToHistory();

                // Clears the cached entry for this control before invalidation so that the menu
                // callbacks read the updated history.
                HistoryRecordHandler.ClearHistoryCache(controlId);


                //主要按钮只更新最顶层一个。
                InvalidateControlForPerf("splitHistoryRecord", "HistoryRecordRefresh");
                //刷新历史记录按钮
                InvalidateControlForPerf("btnHistoryMain", "HistoryRecordRefresh");
                // Only the split button, the main history button, the menu and history items 0 to
                // 7 are invalidated here; items from index 8 up are not refreshed by this method.
                InvalidateControlForPerf("mnuHistoryRecord", "HistoryRecordRefresh");
                //根据情况目前只刷新前8个子菜单
                for (int i = 0; i < 8; i++)
                {
                    InvalidateControlForPerf($"historyItem{i}", "HistoryRecordRefresh");
                }
            }
            catch (Exception ex)
            {
                // 避免因为历史记录功能失败而影响主要功能
                LogHelper.Error($"添加历史记录失败: {controlId}", ex);
            }
        }

        #endregion

        /// <summary>
        /// 读取配置文件下的配置
        /// </summary>
        public void ReadConfigFile()
        {
            // Seeds default INI values only when a section's marker key is empty. Each group is
            // guarded by one key, for example chkShowZero for the ChkSetUp group, so if that key
            // exists the other keys in the group are not written even when they are missing.
            if (IniFunction.getString("ChkSetUp", "chkShowZero", null, IniFunction.FileName) == "")
            {
                IniFunction.writeString("ChkSetUp", "chkShowZero", "True", IniFunction.FileName);
                IniFunction.writeString("ChkSetUp", "chkAutoReCalculation", "True", IniFunction.FileName);
                IniFunction.writeString("ChkSetUp", "chkSingleColorPrint", "false", IniFunction.FileName);
                IniFunction.writeString("ChkSetUp", "chkEnterRightMove", "false", IniFunction.FileName);//回车光标右移
                IniFunction.writeString("ChkSetUp", "chkCurrentPrecision", "false", IniFunction.FileName);//按当前显示的精度,如保留2位小数，计算时用两位小数来计算
            }

            // Default colour theme "green" when no style is stored.
            if (IniFunction.getString("ExcelStyle", "Style", null, IniFunction.FileName) == "")
            {
                IniFunction.writeString("ExcelStyle", "Style", "green", IniFunction.FileName);
            }

            if (IniFunction.getString("ExcelStyle", "Style", null, IniFunction.FileName) == "")
            {
                IniFunction.writeString("ExcelStyle", "Style", "green", IniFunction.FileName);
            }

            if (IniFunction.getString("TableBeautiful", "Style", null, IniFunction.FileName) == "")
            {
                IniFunction.writeString("TableBeautiful", "TableTitleInteriorColor", "13998939", IniFunction.FileName);
                IniFunction.writeString("TableBeautiful", "TableTitleBordersColor", "12632256", IniFunction.FileName);
                IniFunction.writeString("TableBeautiful", "TableTitleFontColor", "16777215", IniFunction.FileName);
                IniFunction.writeString("TableBeautiful", "RangeInteriorColor", "16777215", IniFunction.FileName);
                IniFunction.writeString("TableBeautiful", "RangeBordersColor", "16760576", IniFunction.FileName);
                IniFunction.writeString("TableBeautiful", "RangeFontColor", "0", IniFunction.FileName);
            }

            // 默认千分位和零值显示为“0.00”和“否”
            if (IniFunction.getString("ThousandSeparator", "ZeroShow", null, IniFunction.FileName) == "")
            {
                IniFunction.writeString("ThousandSeparator", "ZeroShow", "0", IniFunction.FileName);    //0表示不显示，1表示显示
                IniFunction.writeString("ThousandSeparator", "ShowDecimal", "0", IniFunction.FileName); //0表示不显示，1表示显示
            }

            // 默认最近使用的选项卡为“开始”
            if (IniFunction.getString("Settings", "LastUsedTab", null, IniFunction.FileName) == "")
            {
                IniFunction.writeString("Settings", "LastUsedTab", "Node1", IniFunction.FileName);
            }

            // 加载上次检查更新的日期
            string lastCheckDate = IniFunction.getString("Settings", "CostCheckUpdateDate", null, IniFunction.FileName);
            // Normalises the saved date to yyyy-MM-dd. An empty or unparsable value leaves
            // CheckUpdateDate unchanged, which is null unless it was set earlier.
            if (!string.IsNullOrEmpty(lastCheckDate) && DateTime.TryParse(lastCheckDate, out DateTime savedDate))
            {
                CheckUpdateDate = savedDate.ToString("yyyy-MM-dd");
            }

            // 默认计算式配色
            if (IniFunction.getString("CalculationSheetStyle", "FontColor", null, IniFunction.FileName) == "")
            {
                // Colours are stored as "R,G,B" strings, for example white text on a dark green
                // background.
                IniFunction.writeString("CalculationSheetStyle", "FontColor", "255,255,255", IniFunction.FileName);   //前景色
                IniFunction.writeString("CalculationSheetStyle", "BackgroundColor", "0,102,64", IniFunction.FileName);//背景色
                IniFunction.writeString("CalculationSheetStyle", "CommentColor", "0,0,255", IniFunction.FileName);  //注释颜色
                IniFunction.writeString("CalculationSheetStyle", "CodeColor", "255,0,0", IniFunction.FileName);     //代码颜色
            }

            if (IniFunction.getString("HighLightCells", "Style", null, IniFunction.FileName) == "")
            {
                IniFunction.writeString("HighLightCells", "Style", "HVbar", IniFunction.FileName);
                IniFunction.writeString("HighLightCells", "Color", "0,128,0", IniFunction.FileName);
            }

            if (IniFunction.getString("CalculationSheet", "Column1", null, IniFunction.FileName) == "")
            {
                // Each column default is a comma-separated record: header, width, alignment, and
                // two further optional fields, which only some columns fill in (Column6, for
                // example, has "结果" and a description).
                IniFunction.writeString("CalculationSheet", "Column1", "序号,6,居中,,", IniFunction.FileName);
                IniFunction.writeString("CalculationSheet", "Column2", "工程名称,15,居中,,", IniFunction.FileName);
                IniFunction.writeString("CalculationSheet", "Column3", "特征描述,15,居中,,", IniFunction.FileName);
                IniFunction.writeString("CalculationSheet", "Column4", "单位,10,居中,,", IniFunction.FileName);
                IniFunction.writeString("CalculationSheet", "Column5", "计算公式,30,左,计算式,", IniFunction.FileName);
                IniFunction.writeString("CalculationSheet", "Column6", "计算结果,10,右,结果,计算结果的描述", IniFunction.FileName);
                IniFunction.writeString("CalculationSheet", "Column7", "代号,8,居中,代号,", IniFunction.FileName);
                IniFunction.writeString("CalculationSheet", "Column8", "备注,10,左,,", IniFunction.FileName);
            }

            // 智能序号样式默认值
            if (IniFunction.getString("SmartTextNumbering", "Style", null, IniFunction.FileName) == "")
            {
                // Default numbering style for smart text numbering, used only when none is
                // configured.
                IniFunction.writeString("SmartTextNumbering", "Style", "① ② ③", IniFunction.FileName);
            }
        }
        /// <summary>
        /// Looks up a manifest resource by case-insensitive name and returns the text of the first
        /// match; if no resource name matches, it returns null.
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
        /// Handler for ExcelInterface.RefreshMenuEvent; queues a full ribbon invalidation on the UI
        /// context.
        /// </summary>
        public void RefreshMenu()
        {
            PostInvalidateRibbonForPerf("RefreshMenu");
        }

        /// <summary>
        /// 定义按钮图片
        /// </summary>
        /// <param name="control"></param>
        /// <returns></returns>
        public Bitmap GetImage(Office.IRibbonControl control)
        {
            // Times the image lookup so that slow lookups can be logged in the finally block.
            var swImage = Stopwatch.StartNew();
            // btnBidPricing shares the construction-calculator icon; every other id starts as its
            // own resource name.
            string resourceId = control.Id == "btnBidPricing" ? "btnConstructionCalculator" : control.Id;
            try
            {
                // Matching uses a substring, so ids such as "ESbtnStar_3" map to the shared
                // "btnStars" image. The star check is tested first, so an id containing both
                // patterns gets the star icon.
                if (control.Id.IndexOf("ESbtnStar_") >= 0)
                {
                    resourceId = "btnStars";
                }
                else if (control.Id.IndexOf("TopbtnTopUp_") >= 0)
                {
                    resourceId = "btnTopUp";
                }
                return ResourceImages.Instance.GetImageForPrefix(resourceId, RibbonImageResourcePrefix, ".png");
            }
            finally
            {
                swImage.Stop();
                // Logs only when the lookup took 500 ms or more and test mode is on; because this
                // is in finally, the time is checked even if the lookup throws.
                if (swImage.ElapsedMilliseconds >= 500 && AiDiagnostics.IsTestMode())
                {
                    LogHelper.Warn($"[Ribbon] GetImage slow control={control.Id} resource={resourceId} elapsed={swImage.ElapsedMilliseconds}ms");
                }
            }
        }

        /// <summary>
        /// Seeds Automatic_Update to "True" when it is missing, then checks for updates at most
        /// once per calendar day while automatic updates are on.
        /// </summary>
        private void OnSheetActivate()
        {
            // 检查是否需要自动更新
            if (IniFunction.getString("SoftwareUpdate", "Automatic_Update", null, IniFunction.FileName) == "")
            {
                IniFunction.writeString("SoftwareUpdate", "Automatic_Update", "True", IniFunction.FileName);
            }

            // The stored value has to parse as a bool ("True" or "False", case-insensitive); any
            // other text makes bool.Parse throw.
            if (bool.Parse(IniFunction.getString("SoftwareUpdate", "Automatic_Update", null, IniFunction.FileName)))
            {
                if (IniFunction.getString("SoftwareUpdate", "LocalDateTime_Update", null, IniFunction.FileName) == "")
                {
                    // 初始化为昨天，确保首次调用时会执行更新检查
                    IniFunction.writeString("SoftwareUpdate", "LocalDateTime_Update", DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd HH:mm:ss"), IniFunction.FileName);
                }

                // On first run the timestamp was just set to yesterday at 00:00, so its Date is
                // earlier than Today and the update branch runs.
                DateTime lastUpdateTime = DateTime.Parse(IniFunction.getString("SoftwareUpdate", "LocalDateTime_Update", null, IniFunction.FileName));

                if (lastUpdateTime.Date < DateTime.Today)
                {
                    // The update call is made only when the plugin entry "1" is found in the
                    // locale configuration.
                    if (LocaleConfigurationFile.Plugin("1") != null)
                        WebPageHelper.UpdateSoft("易造价", true);
                }
            }
        }

        /// <summary>
        /// WPS 没有 Excel 原生 Ctrl+Z 入口，此按钮把快照撤销接进插件 Ribbon。
        /// Excel 会隐藏该按钮，并继续使用 Excel 原生 Ctrl+Z。
        /// </summary>
        public void btnWpsUndoLastOperation_Click(Office.IRibbonControl control)
        {
            // Passes needLogin false, so no login is required. The WPS check sits inside the
            // action, so Ctrl+click help still works in Excel, and clicks in Excel get a warning
            // rather than an undo.
            HandleButtonClick(control, () =>
            {
                if (!MiravikInfo.IsWps())
                {
                    InfoBox.ShowWarning("此撤销入口仅用于 WPS；Excel 请使用 Ctrl+Z。");
                    return;
                }

                UnDoManager.UnDo("MelraTec", Globals.ThisAddIn.Application);
            }, false);
        }
        /// <summary>
        /// The button is visible only when not running in Excel; if that check throws, the button
        /// is hidden.
        /// </summary>
        public bool WpsUndoVisible(Office.IRibbonControl control)
        {
            try
            {
                return !Miravik.Controls.Local.IsRunningInExcel();
            }
            catch (Exception ex)
            {
                LogHelper.Info("判断易造价 WPS 撤销入口可见性失败: " + ex.Message);
                return false;
            }
        }
        #endregion
    }
}
