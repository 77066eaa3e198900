/*
 * Runs an interactive sign-in. ShowLoginAsync opens a small SignInForm and then takes one of two
 * paths: DesktopAccountBridge when the product uses the shared account, or LoginNativeAsync, which
 * logs in through NativeOidcAuthClient and then saves, activates and announces the new identity.
 * Both paths end in one error string, where null means success. On success the form closes and
 * onDone runs; otherwise the reason appears in the form or, if there is no form, in a warning box.
 * The form and the login share one CancellationTokenSource, so closing the form before a result
 * cancels the native login.
 */
using Miravik.Common;
using Miravik.License;
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Miravik.Mix.Components
{
    /// <summary>
    /// 登录窗口：在系统浏览器中完成统一登录中心的登录（注册、找回密码为同一流程的其他页面），
    /// 登录中心返回身份后保存为本机登录状态并回调 onDone；未返回身份时不保存任何内容，在窗口中显示原因。
    /// 使用共享账号（本机账号助手）时由 DesktopAccountBridge 完成登录。
    /// </summary>
    public static class UserAuthService
    {
        /// <summary>
        /// 打开登录窗口。selectAccount：切换账号；screen："register" 注册、"reset" 重设密码，其他为登录；
        /// product：登录状态所属的产品。mac、version 为本机标识与版本，统一登录流程不使用它们。
        /// </summary>
        public static async Task ShowLoginAsync(string mac, Action onDone, string version, bool selectAccount, string screen, StorageKey product)
        {
            // Only the registration and password-reset screens are passed on. Any other value,
            // null included, means a plain login, so an unknown screen string never reaches the
            // login client.
            string accountScreen = screen == NativeOidcAuthClient.RegistrationScreen || screen == NativeOidcAuthClient.PasswordResetScreen ? screen : null;
            // Title priority is registration, then password reset, then account switch when
            // selectAccount is set, else plain login. The same title also fills the form's caption
            // and message.
            string title = accountScreen == NativeOidcAuthClient.RegistrationScreen ? "注册"
                : accountScreen == NativeOidcAuthClient.PasswordResetScreen ? "设置密码"
                : selectAccount ? "切换账号" : "登录";
            // The source lives only for this call, but a form showing an error can stay open
            // longer, which is why SignInForm guards its Cancel call.
            using (var cancel = new CancellationTokenSource())
            {
                SignInForm form = null;
                // A window that cannot be shown does not stop the login; it still runs, and any
                // error falls back to InfoBox below.
                try
                {
                    form = new SignInForm(title, cancel);
                    form.Show();
                }
                catch (Exception ex)
                {
                    LogHelper.Warn("[UserAuthService] 登录窗口无法显示: " + ex.Message);
                    form = null;
                }
                string error;
                try
                {
                    // A false result from DesktopAccountBridge becomes a retry hint. Only the
                    // native branch receives the cancellation token, so closing the form cancels
                    // only that branch.
                    error = DesktopAccountBridge.UseSharedAccountFor(product)
                        ? (await DesktopAccountBridge.LoginAsync(selectAccount, accountScreen, product) ? null : "登录未完成，请在账号助手中重试。")
                        : await LoginNativeAsync(selectAccount, accountScreen, product, cancel.Token);
                }
                catch (OperationCanceledException)
                {
                    // This is reached when closing the form cancels the token during the native
                    // login. It is reported as a cancel message and not logged as a failure.
                    error = "登录已取消。";
                }
                catch (Exception ex)
                {
                    // Any other exception is logged with its type name and shown to the user with
                    // its message.
                    LogHelper.Warn("[UserAuthService] 登录失败: " + ex.GetType().Name + " " + ex.Message);
                    error = "登录失败：" + ex.Message;
                }
                // Null is the only success signal from either branch.
                if (error == null)
                {
                    // The form is closed before onDone runs. Because _finished is still false,
                    // this close also calls Cancel on the source after the login has already
                    // completed.
                    if (form != null && !form.IsDisposed) form.Close();
                    onDone?.Invoke();
                    return;
                }
                // On failure the form switches to error mode and stays open until the user closes
                // it. Without a usable form, the reason goes to a warning box.
                if (form != null && !form.IsDisposed) form.ShowError(error);
                else Miravik.Mix.Controls.InfoBox.ShowWarning(error);
            }
        }

        /// <summary>打开设置（重设）密码页面，完成后回调 onDone（可为 null）。</summary>
        public static Task ShowPasswordResetAsync(string mac, Action onDone, string version)
        {
            // This is the same flow as a login, with the reset screen and no account switch, bound
            // to the license's product key.
            return ShowLoginAsync(mac, onDone, version, false, NativeOidcAuthClient.PasswordResetScreen, License.License.productKey);
        }

        /// <summary>浏览器登录；成功时保存并启用身份，返回 null，否则返回原因。</summary>
        private static async Task<string> LoginNativeAsync(bool selectAccount, string accountScreen, StorageKey product, CancellationToken cancel)
        {
            Token before;
            UserInfo beforeUser;
            // The stored identity is read first so it can be compared with the new login and
            // passed to the replace step. The return value is not checked, so a missing identity
            // leaves the out values as TryLoadIdentity sets them.
            SecureStorage.TryLoadIdentity(product, out before, out beforeUser, out _);
            NativeOidcAuthentication identity = await NativeOidcAuthClient.LoginAsync(cancel, selectAccount, accountScreen);
            // Both a token and a user are required. A null result or a partial identity stops
            // here, and nothing is stored.
            if (identity?.Token == null || identity.User == null) return "登录中心没有返回登录身份。";
            // NativeSessionPolicy uses the old identity, the new identity and selectAccount to
            // decide whether this login may replace the current one. A refusal points the user to
            // the switch-account flow.
            if (!NativeSessionPolicy.AllowsInteractiveReplacement(before, beforeUser, identity.Token, selectAccount))
                return "登录的账号与当前账号不同，请使用“切换账号”。";
            string error;
            // The steps run in order: storage, activation, license reload, then the change
            // notification. Each failing step returns its own reason and skips the rest, so the
            // notification is raised only after all earlier steps succeeded.
            if (!SecureStorage.TryReplaceNativeIdentity(identity.User, identity.Token, before, out error))
                return error ?? "登录身份无效，未保存。";
            if (!UserSession.ActivateInteractiveNativeIdentity(identity.Token, product))
                return "登录状态未能生效，请重新登录。";
            License.License.ReloadLoginSession(product);
            TokenChangedNotifier.NotifyTokenChanged();
            return null;
        }

        /// <summary>登录进行中的提示窗口；失败时显示原因。</summary>
        private sealed class SignInForm : Form
        {
            private readonly Label _message;
            private readonly Button _button;
            private readonly CancellationTokenSource _cancel;
            /// <summary>
            /// ShowError sets this flag. Once it is true, closing the window no longer cancels the
            /// login token.
            /// </summary>
            private bool _finished;

            internal SignInForm(string title, CancellationTokenSource cancel)
            {
                _cancel = cancel;
                // The caption gets the product name as a prefix when one is set; for example,
                // product name X and title 登录 give "X - 登录".
                Text = (string.IsNullOrEmpty(MiravikInfo.ProductName) ? "" : MiravikInfo.ProductName + " - ") + title;
                FormBorderStyle = FormBorderStyle.FixedDialog;
                MaximizeBox = false;
                MinimizeBox = false;
                StartPosition = FormStartPosition.CenterScreen;
                ClientSize = new Size(380, 140);
                _message = new Label
                {
                    Text = "已在浏览器中打开登录页面，请在浏览器中完成" + title + "。",
                    Location = new Point(20, 20),
                    Size = new Size(340, 60)
                };
                _button = new Button { Text = "取消", Location = new Point(280, 95), Size = new Size(80, 28) };
                // Both Cancel and the later Close button only close the window; OnFormClosed
                // decides whether that also cancels the login.
                _button.Click += (sender, e) => Close();
                Controls.Add(_message);
                Controls.Add(_button);
            }

            /// <summary>
            /// Switches to error mode: shows the reason, relabels the button and brings the window
            /// forward. The flag is set first so that the later close leaves the token alone.
            /// </summary>
            internal void ShowError(string error)
            {
                _finished = true;
                _message.Text = error;
                _button.Text = "关闭";
                Activate();
            }

            protected override void OnFormClosed(FormClosedEventArgs e)
            {
                if (!_finished)
                {
                    // Closing before a result cancels the shared source. The source may already be
                    // disposed after ShowLoginAsync leaves its using block, and that exception is
                    // ignored.
                    try { _cancel.Cancel(); } catch (ObjectDisposedException) { }
                }
                base.OnFormClosed(e);
            }
        }
    }
}
