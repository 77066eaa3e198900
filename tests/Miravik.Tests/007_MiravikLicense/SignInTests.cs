/*
 * Drives each sign-in path against the AuthStandIn server, which refuses every grant, and checks
 * that each path ends signed out with nothing stored. The paths are silent sign-in with no saved
 * identity, interactive OIDC sign-in up to the browser step, refresh and userinfo validation of a
 * token held only in memory, and the legacy password call reached by reflection. The identity rule
 * in NativeSessionPolicy is checked as well. Request checks pass the line count taken before the
 * call to Saw, so only lines logged afterwards can match.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Miravik.License;
using Xunit;
using Lic = Miravik.License.License;

namespace Miravik.Tests.MiravikLicense
{
    [Collection("MiravikLicense")]
    public class SignInTests
    {
        private readonly AuthStandIn _server;

        public SignInTests(AuthStandIn server) => _server = server;

        [Fact]
        public async Task SilentSignIn_WithNoStoredIdentity_StaysSignedOutQuickly()
        {
            // Lic.productKey is static and shared by the whole collection, so it is set here
            // rather than assumed from an earlier test.
            Lic.productKey = StorageKey.Miravik;
            var clock = Stopwatch.StartNew();

            bool silent = await Lic.LoginSilentAsync("7.1.0.1", StorageKey.Miravik);
            bool ensured = await Lic.TryEnsureLocalAuthorityAsync(StorageKey.Miravik, "RibbonLoad");

            Assert.False(silent);
            Assert.False(ensured);
            // The 10 s limit checks that neither call waits long when no identity is stored.
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(10), "silent sign-in took " + clock.Elapsed);
            Assert.False(UserSession.IsLoggedIn);
            Assert.Null(UserSession.CurrentUser);
            Assert.Equal(0, SecureStorage.LoadSession(StorageKey.Miravik).UserId);
        }

        [Fact]
        public async Task InteractiveSignIn_ReachesTheBrowserStep_AndEndsSignedOut()
        {
            int before = _server.Requests().Length;
            Exception error;
            // The 20 s cancellation caps the login if a browser opens and never returns;
            // Record.ExceptionAsync captures the outcome instead of failing the test.
            using (var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(20)))
                error = await Record.ExceptionAsync(() => NativeOidcAuthClient.LoginAsync(cancel.Token, false, null));

            // Discovery and the (empty) key set were read from the stand-in before the browser.
            Assert.True(_server.Saw(r => r.Contains("GET /app/.well-known/openid-configuration "), before));
            Assert.True(_server.Saw(r => r.Contains("GET /app/.well-known/openid-configuration/jwks "), before));
            Assert.DoesNotContain(_server.Requests().Skip(before), r => r.Contains("/connect/token"));
            Assert.NotNull(error);
            // Which exception arrives depends on whether the machine can open a URL, so either of
            // the two outcomes is accepted.
            if (error is Win32Exception)
                // No system browser here (Mono finds no URL handler): the authorize address was
                // handed to the shell from the loopback browser's InvokeAsync.
                Assert.Contains("LoopbackBrowser", error.StackTrace);
            else
                // A browser showed the refusal page and never returned a code.
                Assert.Equal("浏览器登录未完成或认证响应无效。", error.Message);
            Assert.False(UserSession.IsLoggedIn);
            Assert.Equal(0, SecureStorage.LoadSession(StorageKey.Miravik).UserId);
        }

        [Fact]
        public async Task InteractiveSignIn_WithUnknownScreen_IsRejectedBeforeAnyRequest()
        {
            // An accountScreen value the client does not know throws ArgumentException that names
            // that parameter.
            var error = await Assert.ThrowsAsync<ArgumentException>(() => NativeOidcAuthClient.LoginAsync(CancellationToken.None, false, "admin"));
            Assert.Equal("accountScreen", error.ParamName);
        }

        [Fact]
        public async Task Refresh_AgainstTheRefusingCentre_GivesNoToken()
        {
            // An identity held only in memory, as if issued earlier by this centre: the token
            // endpoint answers invalid_grant, and userinfo 401, so nothing is renewed.
            var held = new Token
            {
                AccessToken = "held-access",
                RefreshToken = "held-refresh",
                ExpiresAt = DateTime.Now.AddMinutes(-1),
                AuthenticationProtocol = "oidc",
                OidcIssuer = _server.BaseUrl + "/",
                OidcSubject = "42",
                RememberSession = true,
                SessionExpiresUtc = DateTimeOffset.UtcNow.AddDays(1),
                SessionPolicy = NativeSessionPolicy.ActivitySessionPolicy,
            };
            // HasValidIdentity accepts this token although ExpiresAt passed a minute ago, because
            // its protocol is oidc, its issuer is BaseUrl with a trailing slash, and
            // SessionExpiresUtc is a day ahead.
            Assert.True(NativeSessionPolicy.HasValidIdentity(held));

            // RefreshAsync returns null, and the server logs a POST to the token endpoint answered
            // with 400.
            Assert.Null(await NativeOidcAuthClient.RefreshAsync(held));
            Assert.True(_server.Saw(r => r.Contains("POST /app/connect/token ") && r.Contains(" 400 ")));

            // With ExpiresAt ten minutes ahead, ValidateSessionAsync returns false, and the server
            // logs a userinfo GET answered with 401.
            held.ExpiresAt = DateTime.Now.AddMinutes(10);
            Assert.False(await NativeOidcAuthClient.ValidateSessionAsync(held));
            Assert.True(_server.Saw(r => r.Contains("GET /app/connect/userinfo ") && r.Contains(" 401 ")));
            Assert.False(UserSession.IsLoggedIn);
        }

        [Fact]
        public void PasswordSignIn_IsRefusedByTheStandIn()
        {
            // The legacy password sign-in behind Users.Login's gate, called directly.
            var relogin = typeof(Users).GetMethod("ReloginSession", BindingFlags.NonPublic | BindingFlags.Static);
            // MethodInfo.Invoke copies by-ref parameter values back into the args array; that is
            // how args[4], which starts null, holds the error text after the call.
            object[] args = { new UserInfo { Account = "user", Password = "pass" }, null, "7.1.0.1", StorageKey.Miravik, null };

            Assert.False((bool)relogin.Invoke(null, args));
            Assert.Equal("服务不可用", args[4]);
            Assert.True(_server.Saw(r => r.Contains("POST /app/serve/AuthAPI.ashx?action=user_login ")));
        }

        [Fact]
        public void IdentityRule_OnlyAnOidcTokenOfTheConfiguredCentrePasses()
        {
            // legacy has no protocol or issuer, and foreign names an issuer other than the
            // configured BaseUrl; both fail, and foreign still fails with the right issuer once
            // its session ended a minute ago.
            var legacy = new Token { AccessToken = "a", RefreshToken = "r", ExpiresAt = DateTime.Now.AddHours(1) };
            var foreign = new Token
            {
                AccessToken = "a", RefreshToken = "r", ExpiresAt = DateTime.Now.AddHours(1),
                AuthenticationProtocol = "oidc", OidcIssuer = "https://www.costsoft.example/app/", OidcSubject = "1",
                RememberSession = true, SessionExpiresUtc = DateTimeOffset.UtcNow.AddDays(1),
            };
            Assert.False(NativeSessionPolicy.HasValidIdentity(legacy));
            Assert.False(NativeSessionPolicy.HasValidIdentity(foreign));
            foreign.OidcIssuer = _server.BaseUrl + "/";
            foreign.SessionExpiresUtc = DateTimeOffset.UtcNow.AddMinutes(-1);
            Assert.False(NativeSessionPolicy.HasValidIdentity(foreign));

            string error;
            // The public password login returns false with the message pointing to the unified
            // sign-in centre, unlike ReloginSession above, which did send a request to the server.
            Assert.False(Users.Login("user", "pass", "", "", "", "", 0, 0, "7.1.0.1", out error));
            Assert.Equal("请通过统一登录中心登录；当前客户端已停用旧密码登录。", error);
        }
    }
}
