/*
 * Implements the PowerPoint ribbon for the add-in. Office asks GetCustomUI for the ribbon XML
 * embedded in the assembly, then calls the public callbacks named in that XML for labels, images,
 * visibility and clicks. Ribbon_Load sets shared product state and prewarms images, then starts
 * silent login, a token-change subscription and an update check on background threads; each of
 * these sends its ribbon refresh back through the static uiContext. Most feature buttons go
 * through HandleButtonClick, which runs the Ctrl help shortcut, the login and licence gate in
 * isLogin and IsLicence, usage logging, the feature itself and then the history-menu refresh. The
 * cached user, the avatar bitmap and the stored IRibbonUI are shared by all callbacks, and reload
 * has to run after a login change so Office re-queries the affected controls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using WK.Libraries.HotkeyListenerNS;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using Miravik.Common;
using Miravik.Mix;
using Miravik.Mix.Common;
using Miravik.Mix.Components;
using Miravik.Mix.Controls;
using Miravik.PowerPoint.Common;
using Miravik.PowerPoint.Controls;
using Miravik.Model;
using Miravik.License;
using Application = Microsoft.Office.Interop.PowerPoint.Application;
namespace BraneRen
{
    /// <summary>
    /// Exposed to COM because Office loads the ribbon through IRibbonExtensibility and matches each
    /// callback named in the ribbon XML against this object's public methods by name. Renaming one
    /// of those methods, or making it non-public, disconnects the matching ribbon control.
    /// </summary>
    [ComVisible(true)]
    public class RibbonUI : IRibbonExtensibility
    {
        /// <summary>
        /// PowerPoint application captured in Ribbon_Load. It is null until then, so callbacks that
        /// use it, such as btnDefaultAnime_Click, depend on Ribbon_Load having run first.
        /// </summary>
        private Application pptApp;
        /// <summary>
        /// Static listener shared by every instance. LoadHotkey adds ocrHotkey to it, and
        /// ClearHotkey removes every hotkey registered on it.
        /// </summary>
        internal static HotkeyListener hotkeyListener = new HotkeyListener();
        internal static Hotkey ocrHotkey = new Hotkey("Control+Shift+O");
        
        #region 更新 实例数据
        /// <summary>
        /// IRibbonUI handed over by Office in Ribbon_Load. reload calls it directly and therefore
        /// needs Ribbon_Load to have run, while the background paths use the null-conditional form
        /// and skip the refresh if it is still unset.
        /// </summary>
        private IRibbonUI ribbon;
        /// <summary>
        /// 易程序 用户对象
        /// </summary>
        private UserInfo _userInfo;

        /// <summary>
        /// Reads UserSession.CurrentUser lazily whenever the backing field is null. reload and
        /// UpdateUserInfo write the field directly, and the background login paths go through the
        /// setter.
        /// </summary>
        public UserInfo userInfo { get { if (_userInfo == null) { _userInfo = UserSession.CurrentUser; }; return _userInfo; } set { _userInfo = value; } }
        
        /// <summary>
        /// Device identifier from UUIDHelper.GetUUID, set in Ribbon_Load and passed on to the
        /// login, password-reset and discount dialogs.
        /// </summary>
        private static string Mac;
        private static DateTime startTime;
        /// <summary>
        /// Thirty seconds. LoadDataAsync waits this long before calling SyncHelper.SyncHelp, which
        /// keeps that network call out of the startup window.
        /// </summary>
        private const int StartupBackgroundNetworkDelayMilliseconds = 30000;
        /// <summary>
        /// Handle returned by TokenChangedNotifier.Start. DisposeTokenSyncSubscription disposes it
        /// and clears the field.
        /// </summary>
        private IDisposable _tokenSyncSubscription;
        /// <summary>
        /// Cached avatar bitmap owned by this class. BeginLoadUserImage disposes the previous
        /// bitmap when it stores a new one.
        /// </summary>
        private Bitmap Wx_headimg;
        /// <summary>
        /// Load guard used only with Interlocked: 0 means idle and 1 means a background avatar
        /// download is running.
        /// </summary>
        private int _userImageLoading = 0;
        /// <summary>
        /// URL that the cached Wx_headimg was downloaded from. GetUserImage compares it, ignoring
        /// case, with the current user's URL to decide whether the cache still applies.
        /// </summary>
        private string _userImageUrl;
        /// <summary>
        /// Created by the static initialiser, so Post runs delegates on the thread that first
        /// touched this type. Background tasks use it to call IRibbonUI on that thread instead of
        /// on a pool thread.
        /// </summary>
        private static readonly SynchronizationContext uiContext = new WindowsFormsSynchronizationContext();
        #endregion

        /// <summary>
        /// Returns a constant false, so the early return at the top of isLogin is not taken.
        /// </summary>
        private static bool IsDebugPermissionBypass()
        {
            return false;
        }

        #region 加载自定义UI
        public RibbonUI() { }
        /// <summary>
        /// 加载自定义UI
        /// </summary>
        /// <param name="ribbonID"></param>
        /// <returns></returns>
        public string GetCustomUI(string ribbonID) => GetResourceText("BraneRen.UI.xml");

        /// <summary>
        /// 当客户端询问 Ribbon 用户界面 (UI) 是否已加载并且准备好使用时调用。
        /// </summary>
        /// <param name="ribbonUI">返回初始化的 Ribbon 对象。您可以在回调中使用该对象进行回调操作，例如使主要的 Ribbon 按钮失效。</param>
        public async void  Ribbon_Load(IRibbonUI ribbonUI)
        {
            // All synchronous startup work sits inside this try. The Task.Run blocks catch and log
            // their own exceptions, because an exception in a discarded task would never reach the
            // catch below.
            try
            {
                // Product name, licence key and slogan are shared static settings, and they are
                // assigned before any of the background work below starts.
                MiravikInfo.ProductName = "大眼夹PPT助手";
                License.productKey = StorageKey.Excel;
                MiravikInfo.Slogan = "Office/WPS AI办公助手";
                ReflectionFunction.SetProvider(new PptRFunctionTypeProvider());
                MiravikInfo.MiravikInfoHost = new SlideMiravikInfoHost();
                Assembly assembly = Assembly.GetExecutingAssembly();
                MiravikInfo.Version = assembly.GetName().Version.ToString();
                // Embedded images are registered under the given resource prefix. The ribbon XML
                // is scanned first so the icons it names are loaded before Office asks for them.
                // Then all embedded images are warmed with the argument 3000, and the history
                // images last.
                ResourceImages.Instance.Initialize(assembly, "BraneRen.Resources.image.");
                ResourceImages.Instance.PrewarmFromRibbonXml(GetResourceText("BraneRen.UI.xml"));
                ResourceImages.Instance.PrewarmAllEmbeddedImages(3000);
                HistoryRecordHandler.PrewarmHistoryImages(null);

                #region 统一事件处理
                pptApp = Globals.ThisAddIn.Application;
                MiravikInfo.CurrentPath = System.AppDomain.CurrentDomain.BaseDirectory;
                // A pending self-update is applied in the base directory before the INI paths are
                // set and before later startup steps read files from that directory.
                UpdaterSelfUpdateHelper.ApplyPendingUpdate(MiravikInfo.CurrentPath);
                // AppConfig.ini holds the settings that ShouldPromptSoftwareUpdate reads and
                // writes. The .default.ini path is given to IniFunction as recoverFileName.
                IniFunction.FileName = MiravikInfo.CurrentPath + "\\AppConfig.ini";
                IniFunction.recoverFileName = MiravikInfo.CurrentPath + "\\AppConfig.default.ini";

                // Stored before any background task starts. Those tasks invalidate the ribbon
                // through ribbon?., so they would quietly skip the refresh if this field were
                // still null.
                ribbon = ribbonUI;

                // 注意：PptHandler在真正使用EredgeInfo.IsOnline之前要先初始化。
                PptHandler.Initialize(Globals.ThisAddIn.Application);
                PptStaHandler.Initialize(pptApp);

                Mac = UUIDHelper.GetUUID();
                // Silent login runs on a pool thread. ConfigureAwait(true) has no context to
                // return to there, so the continuation stays on the pool and the ribbon refresh is
                // sent through uiContext.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        var silentLoginSucceeded = await License.LoginSilentAsync(MiravikInfo.Version, StorageKey.Excel).ConfigureAwait(true);
                        if (UserSession.IsLoggedIn)
                        {
                            // When a session exists but the silent login call reported failure,
                            // local authority is ensured separately before the cached user is
                            // refreshed.
                            if (!silentLoginSucceeded)
                            {
                                await License.TryEnsureLocalAuthorityAsync(StorageKey.Excel, "RibbonLoad").ConfigureAwait(true);
                            }
                            userInfo = UserSession.CurrentUser;
                            // Invalidate makes Office re-query every callback, so labels, the
                            // avatar and login-dependent visibility pick up the new session.
                            // Exceptions from the call are swallowed.
                            uiContext.Post(_ => { try { ribbon?.Invalidate(); } catch { } }, null);
                        }
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Info("Ribbon_Load 静默登录后台异常：" + ex.Message);
                    }
                });
                // Starts the logo load and the delayed help sync on a pool thread and returns at
                // once.
                LoadDataAsync();
                // Runs whenever the stored token for this key changes. The callback first reloads
                // the token and user from storage, then decides how much to refresh.
                _tokenSyncSubscription = TokenChangedNotifier.Start(StorageKey.Excel, () =>
                {
                    License.productKey = StorageKey.Excel;
                    UserSession.ReLoadToken();
                    userInfo = UserSession.CurrentUser;
                    // Logged out: only the ribbon is refreshed, and no authority work is started.
                    if (!UserSession.IsLoggedIn)
                    {
                        uiContext.Post(_ => { try { ribbon?.Invalidate(); } catch { } }, null);
                        return;
                    }

                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            // License.productKey is static and is also assigned in Ribbon_Load and
                            // IsLicence. It is set again before and after the await so it still
                            // holds this add-in's key afterwards.
                            License.productKey = StorageKey.Excel;
                            var ensured = await License.TryEnsureLocalAuthorityAsync(StorageKey.Excel, "TokenChanged").ConfigureAwait(false);
                            License.productKey = StorageKey.Excel;
                            if (ensured)
                            {
                                if (AiDiagnostics.IsTestMode())
                                    LogHelper.Info("[UserAuthDiag][Ppt] point=TokenChangedEnsure outcome=Ready " + UserSession.GetPermissionDiagnostics(null));
                            }
                            else
                                LogHelper.Warn("[UserAuth][Ppt] TokenChanged 权限补齐失败");
                            // The success path and the exception path both refresh userInfo and
                            // the ribbon, so the UI reflects the new token even when the authority
                            // step failed.
                            userInfo = UserSession.CurrentUser;
                            uiContext.Post(_ => { try { ribbon?.Invalidate(); } catch { } }, null);
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Warn("[UserAuthDiag][Ppt] point=TokenChangedEnsure outcome=Exception error=" + ex.Message);
                            // Same refresh as the success path, after logging the exception
                            // message.
                            userInfo = UserSession.CurrentUser;
                            uiContext.Post(_ => { try { ribbon?.Invalidate(); } catch { } }, null);
                        }
                    });
                });

                // The update check reads and writes AppConfig.ini on a pool thread. UpdateSoft is
                // called only when Plugin("4") returns a non-null value and
                // ShouldPromptSoftwareUpdate returns true.
                _ = Task.Run(() =>
                {
                    try
                    {
                        if (LocaleConfigurationFile.Plugin("4") != null && ShouldPromptSoftwareUpdate())
                            WebPageHelper.UpdateSoft("易演示", true);
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Info("Ribbon_Load 检查更新后台异常：" + ex.Message);
                    }
                });
                #endregion
            }
            catch (Exception ex)
            {
                // A synchronous startup failure shows a generic error and logs the message and
                // stack trace. The steps after the failing one do not run.
                InfoBox.ShowInfo("出现错误，请重试或联系技术人员处理！");
                LogHelper.Info("操作：类  方法名");
                LogHelper.Info("异常：" + ex.Message);
                LogHelper.Info(ex.StackTrace.ToString());
            }
        }
        #endregion

        /// <summary>
        /// Decides from the SoftwareUpdate section of AppConfig.ini whether to show the update
        /// prompt. A missing Automatic_Update is written as True; a value that is False or not a
        /// boolean returns false. A missing LocalDateTime_Update is written with the current time
        /// and returns true. Errors are logged and give false.
        /// </summary>
        private static bool ShouldPromptSoftwareUpdate()
        {
            try
            {
                var automaticUpdate = IniFunction.getString("SoftwareUpdate", "Automatic_Update", null, IniFunction.FileName);
                if (string.IsNullOrWhiteSpace(automaticUpdate))
                {
                    IniFunction.writeString("SoftwareUpdate", "Automatic_Update", "True", IniFunction.FileName);
                    automaticUpdate = "True";
                }
                if (!bool.TryParse(automaticUpdate, out var enabled) || !enabled)
                    return false;

                var lastChecked = IniFunction.getString("SoftwareUpdate", "LocalDateTime_Update", null, IniFunction.FileName);
                if (string.IsNullOrWhiteSpace(lastChecked))
                {
                    IniFunction.writeString("SoftwareUpdate", "LocalDateTime_Update", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), IniFunction.FileName);
                    return true;
                }
                // Otherwise the result is true when the stored value cannot be parsed or its date
                // is before today. A timestamp from an earlier day gives true, one written today
                // gives false, and unparseable text gives true. This method writes the timestamp
                // only when it was empty.
                return !DateTime.TryParse(lastChecked, out var checkedDate) || checkedDate.Date < DateTime.Today;
            }
            catch (Exception ex)
            {
                LogHelper.Info("读取软件更新提醒配置失败：" + ex.Message);
                return false;
            }
        }

        #region 登录｜个人信息
        /// <summary>
        /// 获取用户头像
        /// </summary>
        /// <param name="control"></param>
        /// <returns></returns>
        public System.Drawing.Bitmap GetUserImage(IRibbonControl control)
        {
            // Logged out, or a user without an avatar URL, falls through to the embedded image for
            // the control id.
            if (UserSession.IsLoggedIn)
            {
                // Prefers the live session user and copies it into userInfo, so the other
                // callbacks see the same object.
                var user = UserSession.CurrentUser ?? userInfo;
                userInfo = user;
                string imageUrl = user?.Wx_headimgurl;
                if (!string.IsNullOrEmpty(imageUrl))
                {
                    // The cached bitmap is reused only when it exists and came from the same URL,
                    // ignoring case. Otherwise a download starts and this call returns the
                    // embedded image; the avatar appears after BeginLoadUserImage posts its
                    // invalidation.
                    if (Wx_headimg != null && string.Equals(_userImageUrl, imageUrl, StringComparison.OrdinalIgnoreCase))
                        return Wx_headimg;
                    BeginLoadUserImage(imageUrl, control.Id);
                }
            }
            return ResourceImages.Instance.GetImage(control.Id);
        }

        /// <summary>
        /// 头像下载放到后台线程，下载完成后再回 UI 刷新 Ribbon。
        /// 避免官网头像偶发慢、UserSession 进程内缓存等待时卡住 PowerPoint 主线程。
        /// </summary>
        private void BeginLoadUserImage(string imageUrl, string controlId)
        {
            // Only one download runs at a time. CompareExchange moves the flag from 0 to 1, and a
            // caller that finds it already at 1 returns without queuing its URL. The next
            // GetUserImage call after the flag clears tries again.
            if (Interlocked.CompareExchange(ref _userImageLoading, 1, 0) != 0)
                return;

            _ = Task.Run(() =>
            {
                try
                {
                    // The download runs on the pool thread. A null result leaves the cached bitmap
                    // and URL unchanged, and the finally block still clears the flag.
                    var img = ImageHelper.LoadImageFromUrl(imageUrl);
                    if (img == null)
                        return;

                    // The new bitmap and its URL are stored first, and the previous bitmap is
                    // disposed afterwards.
                    var oldImage = Wx_headimg;
                    Wx_headimg = img;
                    _userImageUrl = imageUrl;
                    try { oldImage?.Dispose(); } catch { /* 避免替换头像时把旧 Bitmap 仍在使用的情况显示成失败 */ }
                    // Invalidates the requesting control and userSplit on the UI thread, so Office
                    // calls GetUserImage again and now receives the cached bitmap.
                    uiContext.Post(_ =>
                    {
                        try
                        {
                            ribbon?.InvalidateControl(controlId);
                            ribbon?.InvalidateControl("userSplit");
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

        /// <summary>
        /// 用户名
        /// </summary>
        /// <param name="control"></param>
        public string users_Label(IRibbonControl control)
        {
            // Empty label when logged out or when there is no user object; otherwise the prefix
            // followed by the account name.
            return UserSession.IsLoggedIn && userInfo != null ? "用户名：" + (userInfo != null ? userInfo.Account : "未知用户") : "" ;
        }

        public void btnRegister_Click(IRibbonControl control)
        {
            // needLogin is false, so registration opens without any login or licence check; the
            // Ctrl help shortcut and the history entry still apply.
            HandleButtonClick(control, () =>
            {
                ShowLoginRigster(false, "register");
            }, false);
        }
        /// <summary>
        /// 登录/注册
        /// </summary>
        /// <param name="control"></param>
        public void btnLogin_Click(IRibbonControl control)
        {
            // needLogin is false because this button is itself the login entry point.
            HandleButtonClick(control, () =>
            {
                if (UserSession.IsLoggedIn)
                {
                    // Logged in: the avatar is downloaded synchronously if nothing is cached, then
                    // the member page opens with UpdateUserInfo as its callback to refresh the
                    // cached user.
                    if (Wx_headimg == null)
                    {
                        Wx_headimg = ImageHelper.LoadImageFromUrl(userInfo.Wx_headimgurl);
                    }
                    WebPageHelper.ShowMember(UpdateUserInfo);
                }
                else
                {
                    // Logged out: the login dialog starts with reload as its callback, and reload
                    // also runs right away, so the ribbon shows the session state at that moment.
                    ShowLoginRigster();
                    reload();
                }

                if (userInfo != null)
                {
                    // Exception reports are tagged with the current user's id whenever a user
                    // object is present.
                    ExceptionHandler.UserId = userInfo.Id.ToString();
                }
            }, false);
        }
        /// <summary>
        /// 个人中心
        /// </summary>
        /// <param name="control"></param>
        /// <returns></returns>
        public string personal_Center(IRibbonControl control)
        {
            // Label for the personal-centre control: the account name when logged in, a
            // placeholder when the session has no user object, and the login text when logged out.
            return UserSession.IsLoggedIn ? (userInfo == null ? "未知用户" : userInfo.Account) : "登录";
        }
        /// <summary>
        /// 用户信息
        /// </summary>
        /// <param name="control"></param>
        public void UserInfoMsg_Click(IRibbonControl control)
        {
            // With a shared account the user page opens in the web view and HandleButtonClick is
            // skipped. On this path there is no login check, usage log or history entry.
            if (DesktopAccountBridge.UseSharedAccount)
            {
                WebPageHelper.ShowBusinessWebAsync("user/index.html");
                return;
            }

            // Otherwise the default needLogin applies, so isLogin and its licence check run before
            // the dialog. The avatar is fetched synchronously when none is cached and is passed to
            // the dialog.
            HandleButtonClick(control, () =>
            {
                if (Wx_headimg == null)
                {
                    Wx_headimg = ImageHelper.LoadImageFromUrl(userInfo.Wx_headimgurl);
                }
                UserInfoMsg userInfoMsg = new Miravik.Mix.UserInfoMsg(Wx_headimg);
                userInfoMsg.ShowDialog();
            });
        }

        /// <summary>
        /// 修改密码
        /// </summary>
        /// <param name="control"></param>
        public void btnChangePwd_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                // reload is passed as the completion callback, so the ribbon updates after the
                // password flow.
                UserAuthService.ShowPasswordResetAsync(Mac, reload, MiravikInfo.Version);
            });
        }
        /// <summary>
        /// 切换账户
        /// </summary>
        /// <param name="control"></param>
        public void btnSwitchAccount_Click(IRibbonControl control)
        {
            // The lambda is async, so it becomes an async void Action. HandleButtonClick returns
            // at the first await and records history then, and exceptions thrown after that await
            // do not reach its catch blocks.
            HandleButtonClick(control, async () =>
            {
                // The prompt text depends first on whether the shared desktop account is in use,
                // then on whether the session is native.
                var promptText = DesktopAccountBridge.UseSharedAccount
                    ? "切换账号将同步退出本机易造价、大眼夹、计时器和启动器。普通浏览器保持独立登录。是否继续？"
                    : UserSession.IsNativeSession ? "您确定要退出本机插件并切换账户吗？插件内网页也会退出。" : "您确定要退出并切换账户吗？";
                if (System.Windows.Forms.MessageBox.Show(promptText, MiravikInfo.ProductName, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    // Token refresh is stopped before the device logout starts.
                    License.StopTokenRefreshMonitor();
                    var logoutOk = await UserSession.LogoutDeviceAsync();
                    // A logout that is not confirmed only shows a warning; reload and the login
                    // dialog still follow.
                    if (!logoutOk)
                    {
                        System.Windows.Forms.MessageBox.Show("退出尚未完全确认，请检查本机账号组件和网络后重试。", MiravikInfo.ProductName);
                    }
                    // 先刷新 ribbon（避免 Token 仍被当作“已登录”导致不再弹出/无动作）
                    reload();

                    // 将弹窗挪到后台投递到 UI 线程
                    _ = Task.Run(async () =>
                    {
                        // After a 200 ms delay on a pool thread, the dialog is posted to the UI
                        // thread, so it opens after this handler and the reload above have
                        // returned. selectAccount is true here.
                        await Task.Delay(200);
                        uiContext.Post(_ =>
                        {
                            ShowLoginRigster(true, null);
                        }, null);
                    });
                }
            }, false);
        }
        /// <summary>
        /// 弹出登录/注册窗口
        /// </summary>
        /// <param name="selectAccount">切换账户时先展示提示页，用户点确认后再选账号</param>
        private void ShowLoginRigster(bool selectAccount = false, string accountScreen = null)
        {
            // Every login entry point goes through here. reload is the completion callback, and
            // StorageKey.Excel is the storage key this add-in uses throughout.
            UserAuthService.ShowLoginAsync(Mac, reload, MiravikInfo.Version, selectAccount, accountScreen, StorageKey.Excel);
        }

        /// <summary>
        /// 先登录->正式版用户->权限判断->功能运行
        /// </summary>
        /// <param name="TagName"></param>
        /// <returns></returns>
        public bool isLogin(string TagName)
        {
            // Gate used by HandleButtonClick. It returns true for the bypass, for the literal
            // tags, and for a logged-in user who passes IsLicence. A logged-out user gets a
            // message and the login dialog.
            if (IsDebugPermissionBypass())
                return true;
            // Tags "0" to "7" return true before the session is consulted, so buttons with these
            // tags work even when logged out.
            if (TagName == "0" || TagName == "1" || TagName == "2" || TagName == "3" || TagName == "4" || TagName == "5" || TagName == "6" || TagName == "7")
                return true;
            bool isLoginFlag = false;
            try
            {
                if (UserSession.IsLoggedIn)
                {
                    if (!string.IsNullOrEmpty(TagName))
                    {
                        // Only the part before the first '*' names the licensed module; for
                        // example, a tag of Name*2 checks Name. A logged-in user with an empty tag
                        // passes without a licence check.
                        string[] nameAndType = TagName.Split('*');
                        string tagName = nameAndType[0];

                        isLoginFlag = IsLicence(tagName);//权限判断
                    }
                    else
                    {
                        isLoginFlag = true;
                    }

                }
                else
                {
                    isLoginFlag = false;
                    System.Windows.Forms.MessageBox.Show("登录后即可畅享此功能", MiravikInfo.ProductName);
                    ShowLoginRigster();
                }
            }
            catch (Exception ex)
            {
                // An exception is logged with ErrorCode isLogin, and the method returns the flag
                // as it stood, which is false unless IsLicence had already returned.
                ExceptionHandler.LogException(new ErrorInfo() { ErrorCode = "isLogin", Message = ex.Message, StackTrace = ex.StackTrace.ToString(), Module = "判断用户是否登录" });
            }
            return isLoginFlag;
        }

        /// <summary>
        /// 仅登录
        /// </summary>
        /// <param name="TagName"></param>
        /// <returns></returns>
        public bool isLoginOnly(string TagName)
        {
            // Session-only gate with no tag or licence check. A logged-out user sees the same
            // message and login dialog as in isLogin.
            bool isLoginFlag = false;
            if (UserSession.IsLoggedIn)
            {
                isLoginFlag = true;

            }
            else
            {
                isLoginFlag = false;
                System.Windows.Forms.MessageBox.Show("登录后即可畅享此功能", MiravikInfo.ProductName);
                ShowLoginRigster();
            }
            return isLoginFlag;
        }

        /// <summary>
        /// 判断是否有权限（会员等级）
        /// </summary>
        /// <param name="strModel">模块权限名称</param>
        /// <returns></returns>
        public bool IsLicence(string strModel)
        {
            // The shared licence key is set first, so the License calls below run with this
            // add-in's key.
            License.productKey = StorageKey.Excel;
            MessageBoxButtons messageButton = MessageBoxButtons.OKCancel;
            bool noNeedAuthority = false;
            string message = null;
            bool isPowerUser = false;

            // Experience mode decides on its own. The result is isPowerUser, and a user who is not
            // a power user also sees the message returned by IsExperience.
            if (UserSession.IsExperience(out isPowerUser, out message))
            {
                if (!isPowerUser)
                {
                    LogHelper.Info(message);
                    System.Windows.Forms.MessageBox.Show(message, "温馨提示", MessageBoxButtons.OK);
                }

                return isPowerUser;
            }

            // When authority data is not ready, a cached permission for this module can still
            // grant access. If a retry message was shown instead, the check fails. In any other
            // case the normal checks below run with whatever authority is loaded.
            var prepareResult = License.PrepareAuthorityForPermissionCheck("IsLicence");
            if (prepareResult != AuthorityPrepareResult.Ready)
            {
                if (License.TryUseCachedPermissionWhenAuthorityUnavailable(strModel, "Ppt/PrepareAuthority"))
                    return true;

                if (License.TryShowAuthoritySyncRetryMessage(prepareResult, "IsLicence"))
                    return false;
            }

            // A lifetime permission grants access whatever the expiry says.
            if (UserSession.HasLifetimePermission(strModel))
            {
                return true;
            }

            // Module present: with a group code the expiry is checked. Without one, access comes
            // only from a cost-authority inherited permission; otherwise the result stays false
            // with no dialog.
            if (UserSession.HasPermission(strModel))
            {
                if (UserSession.CurrentAuthority != null && !string.IsNullOrEmpty(UserSession.CurrentAuthority.GroupCode))
                {
                    // Expired locally: the authority is refreshed once. If the refresh fails, the
                    // cached permission or a syncing message decides. If it succeeds but there is
                    // still no lifetime permission and the expiry is still past, renewal is
                    // offered. Otherwise access is granted.
                    if (UserSession.CurrentAuthority.ExpireTime < DateTime.Now)
                    {
                        var authorityRefreshed = License.RefreshAuthorityIfLocalExpireTimePast("ExpireCheck");
                        if (!authorityRefreshed)
                        {
                            if (License.TryUseCachedPermissionWhenAuthorityUnavailable(strModel, "Ppt/ExpireRefresh"))
                            {
                                noNeedAuthority = true;
                            }
                            else
                            {
                                System.Windows.Forms.MessageBox.Show("正在同步会员权限，请稍后重试。", "温馨提示", MessageBoxButtons.OK);
                                return false;
                            }
                        }
                        else if (!UserSession.HasLifetimePermission(strModel) && UserSession.CurrentAuthority.ExpireTime < DateTime.Now)
                        {
                            // OK opens the payment page with UpdateUserInfo as its callback. The
                            // click still returns false, so the feature runs only on a later click
                            // after renewal.
                            DialogResult dr = System.Windows.Forms.MessageBox.Show("会员权限已过期，是否续费？", "", messageButton);
                            if (dr == DialogResult.OK)
                            {
                                WebPageHelper.ShowMemberPayment(UpdateUserInfo);
                            }
                            noNeedAuthority = false;
                        }
                        else
                        {
                            noNeedAuthority = true;
                        }
                    }
                    else
                    {
                        noNeedAuthority = true;
                    }
                }
                else if (UserSession.HasCostAuthorityInheritedPermission(strModel))
                {
                    noNeedAuthority = true;
                }

            }
            else
            {
                // Module missing: one targeted refresh is tried. Recovered grants access,
                // StillMissing asks the user to retry, and any other result goes through
                // TryRefreshBeforeNoPermissionDialog before the upgrade dialog. Except for
                // Recovered, this path returns false.
                noNeedAuthority = false;
                var refreshResult = License.TryRefreshMissingPermissionOnce(strModel, "Ppt/NoPermission");
                if (refreshResult == MissingPermissionRefreshResult.Recovered)
                {
                    return true;
                }
                if (refreshResult == MissingPermissionRefreshResult.StillMissing)
                {
                    System.Windows.Forms.MessageBox.Show("正在同步会员权限，请稍后重试。", "温馨提示", MessageBoxButtons.OK);
                    return false;
                }

                if (!License.TryRefreshBeforeNoPermissionDialog("NoPermission"))
                {
                    System.Windows.Forms.MessageBox.Show("正在同步会员权限，请稍后重试。", "温馨提示", MessageBoxButtons.OK);
                    return false;
                }

                AuthorityDiagnostics.LogNoPermissionDialog("Ppt", strModel);
                // The dialog names the current group from CurrentAuthority. OK opens payment, and
                // either answer returns false.
                DialogResult dr = System.Windows.Forms.MessageBox.Show($"当前账户等级为：【{UserSession.CurrentAuthority.GroupName}】,该级别账户无此功能权限！是否开通权限？", "", messageButton);
                if (dr == DialogResult.OK)
                {
                    WebPageHelper.ShowMemberPayment(UpdateUserInfo);
                }
            }
            return noNeedAuthority;
        }

        /// <summary>
        /// 退出帐户
        /// </summary>
        public async void ExitAccount()
        {
            // Only a native session asks for confirmation first; other sessions log out at once.
            if (UserSession.IsNativeSession)
            {
                var message = DesktopAccountBridge.UseSharedAccount
                    ? "退出本机易造价、大眼夹、计时器和启动器？普通浏览器和其他设备保持登录。"
                    : "退出本机插件？插件内网页也会退出，其他设备保持登录。";
                if (System.Windows.Forms.MessageBox.Show(message, MiravikInfo.ProductName, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return;
            }
            // reload runs whether or not the logout was confirmed, so the ribbon shows the session
            // state afterwards.
            var logoutOk = await UserSession.LogoutDeviceAsync();
            if (!logoutOk)
            {
                System.Windows.Forms.MessageBox.Show("退出尚未完全确认，请检查本机账号组件和网络后重试。", MiravikInfo.ProductName);
            }
            reload();
        }

        /// <summary>
        /// 刷新
        /// </summary>
        public void reload()
        {
            // Writes the backing field directly instead of using the lazy getter, so a logout
            // clears the cached user.
            if (UserSession.IsLoggedIn)
            {
                _userInfo = UserSession.CurrentUser;
            }
            else
            {
                _userInfo = null;
            }

            // 刷新界面的 UI 状态
            ribbon.InvalidateControl("btnUser");
            // Each InvalidateControl makes Office call that control's label, image and visibility
            // callbacks again.
            ribbon.InvalidateControl("btnLogin");
            ribbon.InvalidateControl("btnRegister");
            ribbon.InvalidateControl("btnMember");
            ribbon.InvalidateControl("btnChangePwd");
            ribbon.InvalidateControl("btnSwitchAccount");
            ribbon.InvalidateControl("userSplit");
        }
        #endregion

        #region 升级会员
        /// <summary>
        /// 会员中心
        /// </summary>
        /// <param name="control"></param>
        public void btnMember_Click(IRibbonControl control)
        {
            // isLoginOnly checks only the session, so any logged-in user reaches the member page.
            // No licence check, usage log or history entry happens here.
            if (isLoginOnly(control.Tag))
            {
                WebPageHelper.ShowMember(UpdateUserInfo);
            }

        }
        #endregion

        #region 升级会员
        /// <summary>
        /// 软件更新按钮可见性
        /// </summary>
        /// <param name="control"></param>
        public bool SoftwareUpdate_Visible(IRibbonControl control)
        {
            // Visibility follows the static SoftwareUpdatesEnabled flag. Office reads it again
            // only when this control or the whole ribbon is invalidated.
            return MiravikInfo.SoftwareUpdatesEnabled;
        }

        /// <summary>
        /// 软件更新
        /// </summary>
        /// <param name="control"></param>
        public void btnUpdate_Click(IRibbonControl control)
        {
            WebPageHelper.UpdateSoft();
        }

        /// <summary>
        /// 关于作者
        /// </summary>
        /// <param name="control"></param>
        public void btnAboutAuthor_Click(IRibbonControl control)
        {
            WebPageHelper.AboutAuthor();
        }

        /// <summary>
        /// 访问官网
        /// </summary>
        /// <param name="control"></param>
        public void btnWeb_Click(IRibbonControl control)
        {
            WebPageHelper.ShowMiravikWeb();
        }

        /// <summary>
        /// 反馈建议
        /// </summary>
        /// <param name="control"></param>
        public void btnFeedback_Click(IRibbonControl control)
        {
            // A new modeless form is created on every click.
            Miravik.Mix.Controls.FeedbackForm frm = new Miravik.Mix.Controls.FeedbackForm();
            frm.Show();
        }

        /// <summary>
        /// 升级会员
        /// </summary>
        /// <param name="control"></param>
        public void btnUpgradeMember_Click(IRibbonControl control)
        {
            // needLogin is false, which skips isLogin's licence check. isLoginOnly inside still
            // requires a session, and reload refreshes the ribbon once the payment call returns.
            HandleButtonClick(control, () =>
            {
                if (!isLoginOnly(control.Tag))
                {
                    return;
                }
                WebPageHelper.ShowMemberPayment(UpdateUserInfo);
                reload();
            }, false);
        }

        /// <summary>
        /// 优惠活动
        /// </summary>
        /// <param name="control"></param>
        public void btnDiscountEvents_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                if (!isLoginOnly(control.Tag))
                {
                    return;
                }

                // The discount dialog is modal, so reload runs only after it closes.
                DiscountEvents discontFrm = new Miravik.Mix.DiscountEvents(Mac);
                discontFrm.ShowDialog();

                reload();
            }, false);
        }

        /// <summary>
        /// 求甚解学苑
        /// </summary>
        /// <param name="control"></param>
        public void btnCostSchool_Click(IRibbonControl control)
        {
            WebPageHelper.ShowHelpPage("求甚解学苑", "https://school.example/doc?singleDoc# 《求甚解学苑》");
        }

        /// <summary>
        /// 选项卡-升级会员
        /// </summary>
        /// <param name="control"></param>
        public void UpgradeMember_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                if (!isLoginOnly(control.Tag))
                {
                    return;
                }
                WebPageHelper.ShowMemberPayment(UpdateUserInfo);
                reload();
            }, false);
        }

        /// <summary>
        /// 选项卡-优惠活动
        /// </summary>
        /// <param name="control"></param>
        public void DiscountEvents_Click(IRibbonControl control)
        {
            // Requires a session, then only refreshes the ribbon; no dialog opens on this path.
            HandleButtonClick(control, () =>
            {
                if (!isLoginOnly(control.Tag))
                {
                    return;
                }
                reload();
            }, false);
        }

        /// <summary>
        /// 选项卡-求甚解学苑
        /// </summary>
        /// <param name="control"></param>
        public void CostSchool_Click(IRibbonControl control)
        {
            WebPageHelper.ShowCostSchool();
        }

        /// <summary>
        /// 直播帮助
        /// </summary>
        /// <param name="control"></param>
        public void btnLiveHelp_Click(IRibbonControl control)
        {
            // Opens a task pane a tenth of the window width, passing a factory that builds the web
            // view on the local page resolved by GetLocalUrl.
            WindowTask.Show("易演示客服", () => new WebViewUserControl(MiravikInfo.GetLocalUrl("PublishHtml\\LiveHelp.html")), TaskPaneSizeType.TenthWidth);
        }
        #endregion



        #region 文本处理
        /// <summary>
        /// 默认表格样式
        /// </summary>
        public void btnDefaultTableStyle_Click(IRibbonControl control)
        {

            // Like most feature buttons below, this uses HandleButtonClick with needLogin true.
            // The control's Tag decides the licence check, and the control Id goes into history
            // once the action returns without throwing.
            HandleButtonClick(control, () =>
            {
                Miravik.PowerPoint.Controls.RFunction.SetDefaultTableStyle();
            });
        }

        /// <summary>
        /// 渐变遮罩
        /// </summary>
        public void btnGradientOverlay_Click(IRibbonControl control)
        {

            HandleButtonClick(control, () =>
            {
                Miravik.PowerPoint.Controls.RFunction.ShowGradientOverlay();
            });
        }

        /// <summary>
        /// AI助手
        /// </summary>
        public void btnAIAssistant_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                Miravik.Mix.AI.MiravikWorkflow.ShowOfficeWorkflowPanel();
            });
        }

        public void btnTextStyleLibrary_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                Miravik.PowerPoint.Controls.RFunction.ShowFontUnifyForm();
            });
        }

        public void btnSlideTemplate_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                Miravik.PowerPoint.Controls.RFunction.ShowSlideTemplate();
            });
        }

        public void btnChartBuilder_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                Miravik.PowerPoint.Controls.RFunction.ShowChartBuilder();
            });
        }
        #endregion

        #region VBA代码库
        /// <summary>
        /// 收集文本
        /// </summary>
        /// <param name="control"></param>
        public void btnCollectText_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                Miravik.PowerPoint.Controls.RFunction.ShowBooksForm();
            });
        }

        /// <summary>
        /// VBA代码
        /// </summary>
        public void btnVBACode_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                Miravik.PowerPoint.Controls.RFunction.ShowVBALib();
            });
        }

        public void btnUnprotectVbaProject_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                Miravik.PowerPoint.Controls.RFunction.UnprotectVbaProject();
            });
        }
        #endregion

        #region 图片转表格
        /// <summary>
        /// 图片转表格
        /// </summary>
        /// <param name="control"></param>
        public void btnLibrary_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                // The library window receives a callback that opens the login dialog.
                Miravik.Mix.Library.Show(() => ShowLoginRigster());
            });
        }

        public void btnOCR_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                // PerformOCR catches its own exceptions, so a failure shows that method's message
                // box, is not recorded as a failed operation, and still leads to a history entry.
                PerformOCR();
            });
        }

        private void PerformOCR()
        {
            // Reads the clipboard through the OCR component as HTML. A non-empty result is
            // inserted as a table; an empty one does nothing.
            try
            {
                // 调用 OCR 类进行识别
                string recognizedHtml = Miravik.PowerPoint.Component.OCR.RecognitionClipboard();

                // 如果成功识别并得到文本
                if (!string.IsNullOrEmpty(recognizedHtml))
                {
                    // 调用插入表格的方法
                    InsertHtmlTableToPPT(recognizedHtml);
                }
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show($"发生错误: {ex.Message}", "错误",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        /// <summary>
        /// One parsed td element: its text with tags removed, plus its row and column spans, which
        /// ParseCell sets to 1 when the attribute is absent.
        /// </summary>
        public class CellData
        {
            public string Value { get; set; }
            public int RowSpan { get; set; }
            public int ColSpan { get; set; }
        }

        /// <summary>
        /// 解析HTML表格并插入到PPT中
        /// </summary>
        /// <param name="html">包含表格的HTML字符串</param>
        private void InsertHtmlTableToPPT(string html)
        {
            // The table goes onto the slide shown in the active window's view; the cast requires
            // that view to be showing a slide.
            Slide slide = (Slide)Globals.ThisAddIn.Application.ActiveWindow.View.Slide;

            // 解析HTML中的表格数据
            var tableData = ParseHtmlTable(html);

            // 计算表格行列数
            int rows = tableData.GetLength(0);
            // The table size comes from the parsed grid: one row per tr element, and as many
            // columns as the widest row's colspan total.
            int cols = tableData.GetLength(1);

            // 在PPT中创建表格
            Shape tableShape = slide.Shapes.AddTable(
                rows, cols,
                -1, -1, -1, -1); // 使用默认位置和大小

            Table table = tableShape.Table;

            // 记录已被合并进其他单元格的位置
            bool[,] cellMerged = new bool[rows, cols]; // false未合并，true已合并

            // Walks the grid row by row. Null positions, which are covered by a span or left
            // unfilled by the parser, are skipped, as are positions already merged during this
            // pass.
            for (int i = 0; i < rows; i++)
            {
                for (int j = 0; j < cols; j++)
                {
                    // 如果这个单元格已经被合并过，则跳过
                    if (cellMerged[i, j])
                        continue;

                    var cellData = tableData[i, j];
                    if (cellData == null)
                        continue;

                    // 获取当前要操作的单元格
                    Cell cell = table.Cell(i + 1, j + 1);

                    // 设置内容
                    cell.Shape.TextFrame.TextRange.Text = cellData.Value;

                    // 处理单元格合并
                    for (int r = 0; r < cellData.RowSpan; r++)
                    {
                        for (int c = 0; c < cellData.ColSpan; c++)
                        {
                            // Every other cell in the span rectangle, clipped to the table, is
                            // merged into the anchor cell. For a 2 by 2 span anchored at
                            // zero-based (1,1), table cells (2,3), (3,2) and (3,3) merge into
                            // (2,2), since Table.Cell is one-based.
                            if (r > 0 || c > 0) // 跳过第一个单元格
                            {
                                if (i + r < rows && j + c < cols) // 确保索引不越界
                                {
                                    // 标记这些单元格已被包含在主单元格中
                                    cellMerged[i + r, j + c] = true;

                                    // 实际执行合并
                                    table.Cell(i + r + 1, j + c + 1).Merge(cell);
                                }
                            }
                        }
                    }
                }
            }

            // 设置表格样式
            SetTableStyles(table);
        }

        /// <summary>
        /// 解析HTML中的表格数据
        /// </summary>
        /// <param name="html">包含表格的HTML字符串</param>
        /// <returns>表格数据的二维数组</returns>
        private CellData[,] ParseHtmlTable(string html)
        {
            // Splitting on </tr> gives one piece per row plus any trailing text. Pieces without a
            // literal <tr> are skipped, so a row tag that carries attributes is not recognised.
            var rows = html.Split(new[] { "</tr>" }, StringSplitOptions.RemoveEmptyEntries);
            var tableStructure = new List<List<CellData>>();

            // 解析每一行
            foreach (var row in rows)
            {
                var trIndex = row.IndexOf("<tr>");
                if (trIndex == -1)
                    continue;

                // 解析行中的单元格
                var cellContent = row.Substring(trIndex + 4).Trim();
                // The text after <tr> is split on </td>. After the Trim, the piece following the
                // last cell is empty and is removed by RemoveEmptyEntries.
                var cells = cellContent.Split(new[] { "</td>" }, StringSplitOptions.RemoveEmptyEntries);

                var rowData = new List<CellData>();

                foreach (var cell in cells)
                {
                    if (string.IsNullOrEmpty(cell))
                        continue;

                    var cellData = ParseCell(cell);
                    rowData.Add(cellData);
                }

                // A row with no cells is still added and counts toward the row total.
                tableStructure.Add(rowData);
            }

            // 初始化表格数组
            int maxRows = tableStructure.Count;
            // The column count is the largest sum of colspans in any one row. Positions that a row
            // loses to a rowspan from above are not added to that sum.
            int maxCols = 0;

            // 计算最大列数
            foreach (var row in tableStructure)
            {
                int rowCols = 0;
                foreach (var cell in row)
                {
                    rowCols += cell.ColSpan;
                }
                maxCols = Math.Max(maxCols, rowCols);
            }

            // result holds each cell only at its anchor position. occupied marks every in-bounds
            // position covered by an earlier anchor's span.
            CellData[,] result = new CellData[maxRows, maxCols];
            bool[,] occupied = new bool[maxRows, maxCols];

            // 填充表格
            for (int i = 0; i < maxRows; i++)
            {
                // Example: row one holds X with rowspan 2 followed by Y, and row two holds Z. That
                // gives 2 rows and 2 columns. X lands at (0,0) and marks (0,0) and (1,0); Y lands
                // at (0,1). In row two column 0 is occupied, so Z moves to (1,1), and (1,0) stays
                // null for the inserter to skip.
                int colIndex = 0;
                foreach (var cell in tableStructure[i])
                {
                    // 找到未被占用的列位置
                    while (colIndex < maxCols && occupied[i, colIndex])
                        colIndex++;

                    // A cell that finds no free column left in its row is dropped.
                    if (colIndex >= maxCols)
                        continue;

                    // 填充单元格及其合并区域
                    result[i, colIndex] = cell;

                    // 标记已占用的区域
                    for (int r = 0; r < cell.RowSpan; r++)
                    {
                        for (int c = 0; c < cell.ColSpan; c++)
                        {
                            if (i + r < maxRows && colIndex + c < maxCols)
                            {
                                occupied[i + r, colIndex + c] = true;
                            }
                        }
                    }

                    // Moves past this cell's own colspan. Rowspan reservations from earlier rows
                    // are handled by the while loop above.
                    colIndex += cell.ColSpan;
                }
            }

            return result;
        }

        /// <summary>
        /// 解析HTML单元格
        /// </summary>
        /// <param name="cellHtml">单元格HTML内容</param>
        /// <returns>单元格数据对象</returns>
        private CellData ParseCell(string cellHtml)
        {
            // 提取单元格内容文本
            string content = System.Text.RegularExpressions.Regex.Replace(cellHtml, "<td[^>]*>", "").Trim();
            // The opening td tag is stripped first, then every remaining tag, leaving the cell
            // text; for example, <td colspan="2"><b>Total</b> gives Total with colspan 2.
            content = System.Text.RegularExpressions.Regex.Replace(content, "<[^>]*>", "");

            // 默认rowspan和colspan为1
            int rowSpan = 1;
            int colSpan = 1;

            // 查找rowspan属性
            var rowSpanMatch = System.Text.RegularExpressions.Regex.Match(cellHtml, "rowspan=\"(\\d+)\"");
            // Only digits inside double quotes are recognised; any other form leaves the span at
            // 1.
            if (rowSpanMatch.Success)
            {
                rowSpan = int.Parse(rowSpanMatch.Groups[1].Value);
            }

            // 查找colspan属性
            var colSpanMatch = System.Text.RegularExpressions.Regex.Match(cellHtml, "colspan=\"(\\d+)\"");
            if (colSpanMatch.Success)
            {
                colSpan = int.Parse(colSpanMatch.Groups[1].Value);
            }

            return new CellData
            {
                Value = content,
                RowSpan = rowSpan,
                ColSpan = colSpan
            };
        }

        /// <summary>
        /// 设置表格样式
        /// </summary>
        /// <param name="table">PPT表格对象</param>
        private void SetTableStyles(Table table)
        {
            // 设置完整的单元格边框（上、下、左、右边框）
            for (int i = 1; i <= table.Rows.Count; i++)
            {
                // Visits every grid position, including cells absorbed by a merge, and makes all
                // four borders visible.
                for (int j = 1; j <= table.Columns.Count; j++)
                {
                    Cell cell = table.Cell(i, j);

                    // 设置四个边框
                    cell.Borders[PpBorderType.ppBorderTop].Visible = MsoTriState.msoTrue;
                    cell.Borders[PpBorderType.ppBorderBottom].Visible = MsoTriState.msoTrue;
                    cell.Borders[PpBorderType.ppBorderLeft].Visible = MsoTriState.msoTrue;
                    cell.Borders[PpBorderType.ppBorderRight].Visible = MsoTriState.msoTrue;
                }
            }
        }
        #endregion

        #region OCR AUTOMATIC
        /// <summary>
        /// 图片转表格
        /// </summary>
        /// <param name="control"></param>
        public void btnOCRPdf_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                Miravik.PowerPoint.Controls.RFunction.ShowOCRPdf();
            });
        }
        #endregion

        #region 历史记录选项卡支持（PowerPoint专用）

        /// <summary>
        /// 获取历史记录项标签
        /// </summary>
        public string GetHistoryItemLabel(IRibbonControl control)
        {
            // The history menu callbacks all forward to HistoryRecordHandler with the same empty
            // string argument; the click callbacks also pass this ribbon instance.
            return HistoryRecordHandler.GetHistoryItemLabel(control, "");
        }

        /// <summary>
        /// 获取历史记录项可见性
        /// </summary>
        public bool GetHistoryItemVisible(IRibbonControl control)
        {
            return HistoryRecordHandler.GetHistoryItemVisible(control, "");
        }

        /// <summary>
        /// 获取历史记录项图标
        /// </summary>
        public Bitmap GetHistoryItemImage(IRibbonControl control)
        {
            return HistoryRecordHandler.GetHistoryItemImage(control, "");
        }

        /// <summary>
        /// 处理历史记录项点击事件
        /// </summary>
        public void OnHistoryItemClick(IRibbonControl control)
        {
            HistoryRecordHandler.ExecuteHistoryItem(control, this, "");
        }
        public void OnHistoryRecordLatestClick(IRibbonControl control)
        {
            HistoryRecordHandler.ExecuteLatestHistoryItem(control, this, "");
        }

        private void AddToHistoryAndRefreshMenu(string controlId)
        {
            try
            {
                // Records the control id and clears that id's cached history. It then invalidates
                // the split button, the main button, the menu and the eight item slots
                // historyItem0 to historyItem7, so Office rebuilds the menu.
                var historyHandler = new HistoryRecordHandler(controlId);
                historyHandler.AddToHistory();
                HistoryRecordHandler.ClearHistoryCache(controlId);

                ribbon?.InvalidateControl("splitHistoryRecord");
                ribbon?.InvalidateControl("btnHistoryMain");
                ribbon?.InvalidateControl("mnuHistoryRecord");
                for (int i = 0; i < 8; i++)
                {
                    ribbon?.InvalidateControl($"historyItem{i}");
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged, so a history problem does not turn a successful
                // feature run into an error.
                LogHelper.Error($"添加历史记录失败: {controlId}", ex);
            }
        }
        #endregion

        #region 快速一键收集内容
        /// <summary>
        /// 快速一键收集内容
        /// </summary>
        /// <param name="control"></param>
        public void btnFastCollection_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                Miravik.PowerPoint.Controls.RFunction.GetFastCollection();
            });
        }
        #endregion

        #region 每页幻灯片导出
        /// <summary>
        /// 每页幻灯片导出
        /// </summary>
        /// <param name="control"></param>
        public void btnExportSlides_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                Miravik.PowerPoint.Controls.RFunction.ShowExportSlides();
            });
        }
        #endregion

        #region 幻灯片合并
        /// <summary>
        /// 幻灯片合并
        /// </summary>
        /// <param name="control"></param>
        public void btnMergeSlides_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => 
            {
                Miravik.PowerPoint.Controls.RFunction.ShowMergeSlides();
            });
        }
        #endregion

        #region 批量管理
        /// <summary>
        /// 批量管理
        /// </summary>
        /// <param name="control"></param>
        public void btnElementManage_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => 
            {
                Miravik.PowerPoint.Controls.RFunction.ShowElementManage();
            });
        }
        #endregion

        #region 一键删除无用版式
        /// <summary>
        /// 一键删除无用版式
        /// </summary>
        /// <param name="control"></param>
        public void btnCleanUnusedMasters_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => { Miravik.PowerPoint.Controls.RFunction.CleanUnusedMasters(); });
        }
        #endregion

        #region 文本拆分
        /// <summary>
        /// 文本拆分
        /// </summary>
        /// <param name="control"></param>
        public void btnSplitOrMergeText_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => { Miravik.PowerPoint.Controls.RFunction.ShowSplitOrMergeText(); });
        }

        #endregion

        #region 一键修改颜色信息
        /// <summary>
        /// 一键修改颜色信息
        /// </summary>
        /// <param name="control"></param>
        public void btnSwitchFontColors_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                Miravik.PowerPoint.Controls.RFunction.ShowFontColor();
            });
        }
        #endregion

        #region 复制文本
        /// <summary>
        /// 复制文本
        /// </summary>
        /// <param name="control"></param>
        public void btnCopyText_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => {
                // The copy-text pane opens at a quarter of the window width.
                WindowTask.Show("复制文本", () => Miravik.PowerPoint.Component.PowerPointWebPageHelper.ShowCopyText(), TaskPaneSizeType.QuarterWidth);
            });
        }
        #endregion

        #region 批量替换文本
        /// <summary>
        /// 批量替换文本
        /// </summary>
        /// <param name="control"></param>
        public void btnBatchTextReplace_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                Miravik.PowerPoint.Component.PowerPointWebPageHelper.ShowBatchTextReplace();
            });
        }
        #endregion

        /// <summary>
        /// 注销 Token 变更订阅
        /// </summary>
        public void DisposeTokenSyncSubscription()
        {
            // Disposes the token subscription. The field is cleared in finally, so a repeated call
            // finds null and does nothing, and a dispose error is only logged.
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

        #region 随机数据
        /// <summary>
        /// 随机数据
        /// </summary>
        /// <param name="control"></param>
        public void btnRandomContent_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                WindowTask.Show("随机数据", () => Miravik.PowerPoint.Component.RandomContentTaskPane.Create(), TaskPaneSizeType.QuarterWidth);
            });
        }
        #endregion

        #region 恢复默认文本
        /// <summary>
        /// 恢复默认文本
        /// </summary>
        /// <param name="control"></param>
        public void btnDefaultText_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                Miravik.PowerPoint.Controls.RFunction.SetDefaultText();
            });
        }
        #endregion

        #region 标点调整
        /// <summary>
        /// 标点调整
        /// </summary>
        /// <param name="control"></param>
        public void btnTextAdjust_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                Miravik.PowerPoint.Controls.RFunction.ShowTextAdjust();
            });
        }
        #endregion

        #region 特殊符号
        /// <summary>
        /// 特殊符号
        /// </summary>
        /// <param name="control"></param>
        public void btnSpecialSymbols_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                Miravik.PowerPoint.Controls.RFunction.ShowMiravikSymbols();
            });
        }
        #endregion

        #region 一键标点规范
        /// <summary>
        /// 一键标点规范
        /// </summary>
        /// <param name="control"></param>
        public void btnStandardPunctuation_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                Miravik.PowerPoint.Controls.RFunction.StandardPunctuation();
            });
        }
        #endregion

        #region 绘图工具
        /// <summary>
        /// 绘图工具
        /// </summary>
        /// <param name="control"></param>
        public void btnInsertShape_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                Miravik.PowerPoint.Controls.RFunction.ShowInsertShape();
            });
        }
        #endregion

        #region 对齐方式
        /// <summary>
        /// 对齐方式
        /// </summary>
        /// <param name="control"></param>
        public void btnAlignmentMethod_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                Miravik.PowerPoint.Controls.RFunction.ShowAlignmentMethod();
            });
        }
        #endregion

        #region 经纬度
        /// <summary>
        /// 顶点工具
        /// </summary>
        /// <param name="control"></param>
        public void btnVertexTools_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                Miravik.PowerPoint.Controls.RFunction.ShowVertexTools();
            });
        }
        #endregion

        #region 特殊选择
        /// <summary>
        /// 特殊选择
        /// </summary>
        /// <param name="control"></param>
        public void btnSpecialSelect_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                Miravik.PowerPoint.Controls.RFunction.ShowSpecialSelect();
            });
        }
        #endregion

        #region 批量导出图片
        /// <summary>
        /// 批量导出图片
        /// </summary>
        /// <param name="control"></param>
        public void btnExportPictures_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                Miravik.PowerPoint.Controls.RFunction.ShowExportPictures();
            });
        }
        #endregion

        #region 幻灯片导出图片
        /// <summary>
        /// 幻灯片导出图片
        /// </summary>
        /// <param name="control"></param>
        public void btnExportImage_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                Miravik.PowerPoint.Controls.RFunction.ShowExportImage();
            });
        }
        #endregion

        #region PDF导出设置
        /// <summary>
        /// PDF导出设置
        /// </summary>
        /// <param name="control"></param>
        public void btnExportPdf_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                Miravik.PowerPoint.Controls.RFunction.ShowExportPdf();
            });
        }
        #endregion

        #region 图片通用处理
        /// <summary>
        /// 图片通用处理
        /// </summary>
        public void btnPicturesSFX_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                Miravik.PowerPoint.Controls.RFunction.ShowPicturesSFX();
            });
        }
        #endregion

        #region 图片填充形状
        /// <summary>
        /// 图片填充形状
        /// </summary>
        /// <param name="control"></param>
        public void btnPictureFillShape_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                Miravik.PowerPoint.Component.PowerPointWebPageHelper.PictureFillShape();
            });
        }
        #endregion

        #region 图片填充图片
        /// <summary>
        /// 图片填充图片
        /// </summary>
        /// <param name="control"></param>
        public void btnPictureFillPicture_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                Miravik.PowerPoint.Component.PowerPointWebPageHelper.PictureFillPicture();
            });
        }
        #endregion

        #region 图片混合
        /// <summary>
        /// 图片混合
        /// </summary>
        /// <param name="control"></param>
        public void btnPictureMix_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                Miravik.PowerPoint.Controls.RFunction.ShowPictureMix();
            });
        }
        #endregion

        #region 图片翻转
        /// <summary>
        /// 图片翻转
        /// </summary>
        /// <param name="control"></param>
        public void btnTurnPictures_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                Miravik.PowerPoint.Controls.RFunction.ShowTurnPictures();
            });
        }
        #endregion

        #region 图片裁剪
        /// <summary>
        /// 图片裁剪
        /// </summary>
        /// <param name="control"></param>
        public void btnImageCrop_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                Miravik.PowerPoint.Controls.RFunction.ShowImageCrop();
            });
        }
        #endregion

        #region 图片辅助
        /// <summary>
        /// 图片辅助
        /// </summary>
        /// <param name="control"></param>
        public void btnPictureAssist_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => 
            {
                Miravik.PowerPoint.Controls.RFunction.ShowPictureAssist();
            });
        }
        #endregion
         
        #region GIF处理
        /// <summary>
        /// GIF处理
        /// </summary>
        /// <param name="control"></param>
        public void btnGIFProcessing_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => 
            {
                Miravik.PowerPoint.Controls.RFunction.ShowGIFProcessing();
            });
        }
        #endregion

        #region 外文读写
        /// <summary>
        /// 外文读写
        /// </summary>
        /// <param name="control"></param>
        public void btnRotationRelated_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                Miravik.PowerPoint.Controls.RFunction.ShowRotationRelated();
            });
        }
        #endregion

        #region 内容粘贴
        /// <summary>
        /// 内容粘贴
        /// </summary>
        /// <param name="control"></param>
        public void btnContentPaste_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                Miravik.PowerPoint.Controls.RFunction.ShowContentPaste();
            });
        }
        #endregion

        #region 按元素尺寸打印
        /// <summary>
        /// 按元素尺寸打印
        /// </summary>
        /// <param name="control"></param>
        public void btnAccordingToSize_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                Miravik.PowerPoint.Controls.RFunction.ShowAccordingToSize();
            });
        }
        #endregion

        #region 超级篇幅复制
        /// <summary>
        /// 超级篇幅复制
        /// </summary>
        /// <param name="control"></param>
        public void btnDiverseCopy_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                Miravik.PowerPoint.Controls.RFunction.ShowDiverseCopy();
            });
        }

        #endregion

        #region 批量删除
        /// <summary>
        /// 批量删除
        /// </summary>
        /// <param name="control"></param>
        public void btnDeleteBatches_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                Miravik.PowerPoint.Controls.RFunction.ShowDeleteBatches();
            });
        }

        #endregion

        #region 备注手抄
        /// <summary>
        /// 备注手抄
        /// </summary>
        /// <param name="control"></param>
        public void btnRemarksHand_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                Miravik.PowerPoint.Controls.RFunction.ShowRemarksHand();
            });
        }
        #endregion

        #region 3D复制
        /// <summary>
        /// 3D复制
        /// </summary>
        /// <param name="control"></param>
        public void btn3DCopy_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                Miravik.PowerPoint.Controls.RFunction.Show3DCopy();
            });
        }
        #endregion

        #region 3D刷
        /// <summary>
        /// 3D刷
        /// </summary>
        /// <param name="control"></param>
        public void btn3DBrush_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                Miravik.PowerPoint.Controls.RFunction.Show3DBrush();
            });
        }
        #endregion

        #region 3D帮助
        /// <summary>
        /// 3D帮助
        /// </summary>
        /// <param name="control"></param>
        public void btn3DHelp_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                Miravik.PowerPoint.Controls.RFunction.Show3DHelp();
            });
        }
        #endregion

        #region 文字朗读
        /// <summary>
        /// 文字朗读
        /// </summary>
        /// <param name="control"></param>
        public void btnReadTexts_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                Miravik.PowerPoint.Controls.RFunction.ShowReadTexts();
            });
        }
        #endregion

        #region 录音
        /// <summary>
        /// 录音
        /// </summary>
        /// <param name="control"></param>
        public void btnAudioRecorder_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                Miravik.PowerPoint.Controls.RFunction.ShowAudioRecorder();
            });
        }
        #endregion

        #region 音频裁剪
        /// <summary>
        /// 音频裁剪
        /// </summary>
        /// <param name="control"></param>
        public void btnAudioSplit_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                Miravik.PowerPoint.Controls.RFunction.ShowAudioSplit();
            });
        }
        #endregion

        #region 格式转换
        /// <summary>
        /// 格式转换
        /// </summary>
        /// <param name="control"></param>
        public void btnAudioConvert_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                Miravik.PowerPoint.Controls.RFunction.ShowAudioConvert();
            });
        }
        #endregion

        #region 配色模板
        /// <summary>
        /// 配色模板
        /// </summary>
        /// <param name="control"></param>
        public void btnMatchColors_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                Miravik.PowerPoint.Controls.RFunction.ShowMatchColors();
            });
        }
        #endregion

        #region 颜色取样器
        /// <summary>
        /// 颜色取样器
        /// </summary>
        /// <param name="control"></param>
        public void btnColorAperture_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                Miravik.PowerPoint.Controls.RFunction.ShowColorAperture();
            });
        }
        #endregion

        #region 颜色转移器
        /// <summary>
        /// 颜色转移器
        /// </summary>
        /// <param name="control"></param>
        public void btnColorTransfer_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                Miravik.PowerPoint.Controls.RFunction.ShowColorTransfer();
            });
        }
        #endregion

        #region 默认动画
        /// <summary>
        /// 默认动画
        /// </summary>
        /// <param name="control"></param>
        public void btnDefaultAnime_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                try
                {
                    // Works on the first selected shape and the first slide of the selection. It
                    // adds a wipe from the left, triggered on click, to that slide's main
                    // sequence.
                    var pptPre = pptApp.ActivePresentation;
                    var pptPreSlides = pptApp.ActiveWindow.Selection.SlideRange;
                    var sldShapes = pptApp.ActiveWindow.Selection.ShapeRange;

                    // With no selected shape a warning is shown. Exceptions raised inside this
                    // block are shown in an error box here instead of reaching HandleButtonClick's
                    // catch.
                    if (sldShapes.Count > 0)
                    {
                        var currShape = sldShapes[1];
                        var effect_out = pptPreSlides[1].TimeLine.MainSequence.AddEffect(currShape, MsoAnimEffect.msoAnimEffectWipe, MsoAnimateByLevel.msoAnimateLevelNone, MsoAnimTriggerType.msoAnimTriggerOnPageClick);
                        effect_out.EffectParameters.Direction = MsoAnimDirection.msoAnimDirectionLeft;
                        InfoBox.ShowInfo("默认动画已设置");
                    }
                    else
                    {
                        InfoBox.ShowWarning("请先选择一个对象");
                    }
                }
                catch (Exception ex)
                {
                    InfoBox.ShowError("发生错误: " + ex.Message);
                }
            });
        }
        #endregion

        #region 设计模板
        /// <summary>
        /// 设计模板
        /// </summary>
        /// <param name="control"></param>
        public void btnDesignTemplate_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => { Miravik.PowerPoint.Controls.RFunction.ShowDesignTemplate(); });
        }
        #endregion

        #region 打印版本
        /// <summary>
        /// 打印版本
        /// </summary>
        /// <param name="control"></param>
        public void btnChangPrint_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                // The print version is built only when an active presentation exists.
                var presentation = Globals.ThisAddIn.Application.ActivePresentation;
                if (presentation != null)
                {
                    var versionChanger = new BraneRen.Component.PrintVersion();
                    versionChanger.ChangeToPrintVersion(presentation);
                }
            });
        }
        #endregion

        #region 线段拆分
        /// <summary>
        /// 线段拆分
        /// </summary>
        /// <param name="control"></param>
        public void btnSplitLines_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                Miravik.PowerPoint.Controls.RFunction.ShowSplitLines();
            });
        }
        #endregion

        #region 倒计时
        /// <summary>
        /// 倒计时
        /// </summary>
        /// <param name="control"></param>
        public void btnHourglass_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {                
                // The countdown program is looked up in the add-in's base directory. When the file
                // is missing, a message is shown and logged and nothing starts.
                var basePath = AppDomain.CurrentDomain.BaseDirectory;//获取当前执行目录
                var path = Path.Combine(basePath, "易睿捷倒计时.exe");//拼接文件的路径
                if (!File.Exists(path))
                {
                    InfoBox.ShowInfo("未找到易睿捷倒计时程序，请确认已完整安装。");
                    LogHelper.Info("易睿捷倒计时不存在: " + path);
                    return;
                }
                // Started through the shell with the base directory as working directory; the
                // handler does not wait for the process.
                Process.Start(new ProcessStartInfo
                {
                    FileName = path,
                    WorkingDirectory = basePath,
                    UseShellExecute = true
                });                
            });
        }
        #endregion

        #region 动画预设
        /// <summary>
        /// 动画预设
        /// </summary>
        /// <param name="control"></param>
        public void btnMotionPresets_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => 
            {
                Miravik.PowerPoint.Controls.RFunction.ShowMotionPresets();
            });
        }
        #endregion

        #region 单个动画
        /// <summary>
        /// 单个动画
        /// </summary>
        /// <param name="control"></param>
        public void btnSingleMotion_Click(IRibbonControl control)
        {
            // Calls the same ShowMotionPresets as btnMotionPresets_Click. Only the control id and
            // tag differ, and with them the licence check and the history entry.
            HandleButtonClick(control, () => { Miravik.PowerPoint.Controls.RFunction.ShowMotionPresets(); });      
        }
        #endregion

        #region 组合动画
        /// <summary>
        /// 组合动画
        /// </summary>
        /// <param name="control"></param>
        public void btnCombineMotion_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                Miravik.PowerPoint.Controls.RFunction.ShowCombineMotion();
            });
        }
        #endregion

        #region 整体动画
        /// <summary>
        /// 整体动画
        /// </summary>
        /// <param name="control"></param>
        public void btnOverallMotion_Click(IRibbonControl control)
        {
            // Skips HandleButtonClick. If the feedback shortcut handles the click, it stops there;
            // otherwise it only shows a notice.
            if (FeatureInteraction.TryShowFeedbackShortcut(FeatureInteraction.Capture(control.Id, control.Tag, "ppt")))
            {
                return;
            }
            InfoBox.ShowInfo("正在紧急开发中...");
        }
        #endregion

        #region 高级保存
        /// <summary>
        /// 保存与关闭
        /// </summary>
        /// <param name="control"></param>
        public void btnSaveAndClose_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                // Opens through TriggerAdvancedQuery with a title and a factory for the
                // save-and-close view.
                WindowTask.TriggerAdvancedQuery("保存与关闭", () => Miravik.PowerPoint.Component.PowerPointWebPageHelper.ShowSaveAndClose());
            });
        }
        #endregion

        #region PDF去密码
        /// <summary>
        /// PDF去密码
        /// </summary>
        /// <param name="control"></param>
        public void btnPdfSecurity_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                WindowTask.TriggerAdvancedQuery("PDF去密码", () => PdfSecurityTaskPaneFactory.Create());
            });
        }
        #endregion

        #region 系统设置
        /// <summary>
        /// 系统设置
        /// </summary>
        /// <param name="control"></param>
        public void btnSetup_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                AppSettingsDialog.ShowPowerPoint(ribbon);
            });
        }
        #endregion

        #region 表格美化
        /// <summary>
        /// 表格美化
        /// </summary>
        /// <param name="control"></param>
        public void btnTableBeautification_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                Miravik.PowerPoint.Controls.RFunction.ShowBeautification();
            });
        }
        #endregion

        #region 美化设置
        /// <summary>
        /// 美化设置
        /// </summary>
        /// <param name="control"></param>
        public void btnBeautifulTableSettings_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                // needLogin is false, so the settings open without a session or licence check.
                Miravik.PowerPoint.Controls.RFunction.ShowBeautifulTableSettings();
            }, needLogin: false);
        }
        #endregion

        #region 帮助文档
        /// <summary>
        /// 帮助文档
        /// </summary>
        /// <param name="control"></param>
        public void btnHelpDocument_Click(IRibbonControl control)
        {
            Miravik.Mix.Common.PublicHelperLink.ShowPublicHelperLinkForm();
        }
        #endregion

        #region 公共方法
        /// <summary>
        /// 显示 UI
        /// </summary>
        /// <param name="resourceName"></param>
        /// <returns></returns>
        private static string GetResourceText(string resourceName)
        {
            // Returns the full text of the first manifest resource whose name matches, ignoring
            // case, or null when none matches. GetCustomUI passes that result straight to Office.
            Assembly assembly = Assembly.GetExecutingAssembly();
            string[] resourceNames = assembly.GetManifestResourceNames();
            for (int i = 0; i < resourceNames.Length; ++i)
            {
                if (string.Compare(resourceName, resourceNames[i], StringComparison.OrdinalIgnoreCase) == 0)
                {
                    using (StreamReader resourceReader = new StreamReader(assembly.GetManifestResourceStream(resourceNames[i])))
                    {
                        if (resourceReader != null)
                            return resourceReader.ReadToEnd();
                    }
                }
            }
            return null;
        }

        //图片转表格 快捷键
        private void LoadHotkey()
        {
            // Registers the shared ocrHotkey on the static listener and reports a failed
            // registration in a message. The handler is subscribed whether or not registration
            // succeeded.
            string errText = string.Empty;

            if (!hotkeyListener.Add(ocrHotkey)) { errText += "图片转表格(Control+Shift+O)注册失败！"; }

            if (!string.IsNullOrEmpty(errText))
            {
                InfoBox.ShowInfo("快捷键：" + errText);
            }

            hotkeyListener.HotkeyPressed += HotkeyListener_HotkeyPressed;
        }
        /// <summary>
        /// 清理快捷键
        /// </summary>
        public void ClearHotkey()
        {
            // Removes every hotkey from the shared static listener, not only ocrHotkey.
            hotkeyListener.RemoveAll();
        }


        private void HotkeyListener_HotkeyPressed(object sender, HotkeyEventArgs e)
        {
        }
        #endregion

        #region 版式设计模式回调---------------------- LAYOUT VIEW HELPER METHODS
        /// <summary>
        /// 设定选项卡是否可见
        /// </summary>
        /// <param name="control"></param>
        /// <returns></returns>
        public bool Excel_Visible(IRibbonControl control)
        {
            // Tab visibility follows Local.IsRunningInOfficePpt at the moment Office evaluates the
            // ribbon.
            return Miravik.PowerPoint.Local.IsRunningInOfficePpt();
        }
        #endregion

        #region 选项卡动态显示/隐藏
        /// <summary>
        /// 检查用户是否已登录
        /// </summary>
        public bool LoginVisible()
        {
            // An exception from the session check counts as logged out.
            try
            {
                if (UserSession.IsLoggedIn)
                    return true;
            }
            catch
            {
                // ignore
            }
            return false;
        }

        /// <summary>
        /// 会员按钮可见性
        /// </summary>
        public bool Login_Visible(IRibbonControl control)
        {
            // Login_Visible and Discount_Visible show their controls only for a logged-in session,
            // and NotLogin_Visible does the reverse. Their values change only after reload or
            // another invalidation.
            return LoginVisible();
        }

        /// <summary>
        /// 未登录按钮可见性
        /// </summary>
        public bool NotLogin_Visible(IRibbonControl control)
        {
            return !LoginVisible();
        }

        /// <summary>
        /// 活动按钮可见性
        /// </summary>
        public bool Discount_Visible(IRibbonControl control)
        {
            return LoginVisible();
        }
        #endregion

        #region 切换
        /// <summary>
        /// 记录用户操作信息
        /// </summary>
        public void LogUserOperationAsync(string tagName)
        {
            // Calls AddCurrentUserOperation synchronously and returns nothing that can be awaited.
            FileUploadLog.AddCurrentUserOperation(tagName);
        }
        #endregion

        #region 工具方法
        /// <summary>
        /// 更新用户信息（支持回调）
        /// </summary>
        public void UpdateUserInfo()
        {
            // Callback passed to the member and payment pages. It refreshes only the cached user,
            // not the ribbon.
            _userInfo = UserSession.CurrentUser;
        }

        /// <summary>
        /// 按钮点击处理
        /// </summary>
        private void HandleButtonClick(IRibbonControl control, Action action, bool needLogin = true)
        {
            // Shared path for feature buttons. The feature context is captured first. Holding Ctrl
            // shows help inside that context and returns before any login check. Otherwise, when
            // needLogin is set, isLogin checks the tag and a refused click is recorded as blocked.
            // An allowed click is recorded, logged, run inside the operation scope and then added
            // to history.
            FeatureContext context = FeatureInteraction.Capture(control.Id, control.Tag, "ppt");
            BusinessOperation operation = new BusinessOperation(context);
            try
            {
                if (HelpManager.IsCtrlKeyPressed())
                {
                    // context may be null, and a using statement over a null resource is valid C#;
                    // it simply skips disposal.
                    using (context?.Enter())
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
                // History is added only when the action returned without throwing.
                AddToHistoryAndRefreshMenu(control.Id);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is recorded as cancelled without a message box; any other exception
                // is recorded as failed, logged and shown.
                operation.Record("cancelled");
            }
            catch (Exception ex)
            {
                operation.Record("failed");
                LogHelper.LogError($"执行功能 {control.Id} 时发生错误: {ex.Message}");
                System.Windows.Forms.MessageBox.Show("执行功能时发生错误：" + ex.Message, "错误",
                               System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// 加载数据（异步）
        /// </summary>
        private void LoadDataAsync()
        {
            // Both steps run on one pool thread in separate try blocks, so a failed logo load does
            // not stop the help sync, which first waits StartupBackgroundNetworkDelayMilliseconds.
            _ = Task.Run(async () =>
            {
                try
                {
                    MiravikInfo.logo = new Icon(MiravikInfo.CurrentPath + "Resources\\powerpoint-logo.ico");
                }
                catch
                {
                    LogHelper.Error("易演示 产品logo 加载图标失败！");
                }
                try
                {
                    await Task.Delay(StartupBackgroundNetworkDelayMilliseconds).ConfigureAwait(false);
                    SyncHelper.SyncHelp(StorageKey.Excel);
                }
                catch (Exception ex)
                {
                    LogHelper.Info("LoadDataAsync-SyncHelp 异常：" + ex.Message + "--" + ex.StackTrace.ToString());
                }
            });
        }
        #endregion

        public Bitmap GetImage(IRibbonControl control)
        {
            // Default image callback: returns the embedded image whose name matches the control
            // id.
            return ResourceImages.Instance.GetImage(control.Id);
        }

        // 鼠标悬停显示帮助
        public string GetScreenTip(IRibbonControl control)
        {
            // Returns the same screen tip for every control wired to this callback, describing the
            // Ctrl and Ctrl+Shift shortcuts.
            return "Ctrl：帮助；Ctrl+Shift：反馈                                                                         ";
        }
    }
}
