/*
 * Signs a desktop user in through the system browser with an OIDC authorization-code flow, then
 * keeps that sign-in current by refreshing, re-checking and extending it, and ends it on the
 * server. LoginAsync opens a loopback listener and launches the browser. OidcClient exchanges the
 * code, and SignedIdentityTokenValidator checks the ID token's signature, audience and nonce.
 * GetUserAsync then reads the account profile, and LoadSessionInfoAsync reads the session expiry,
 * remember flag and policy from userinfo into the Token. RefreshCoreAsync, ValidateSessionAsync,
 * RecordActivityAsync and the logout paths reuse the stored Token and the same strict userinfo
 * reader. A confirmed revocation clears the matching identity through UserSession, while network
 * trouble leaves the existing sign-in in place.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Duende.IdentityModel.Client;
using Duende.IdentityModel.OidcClient;
using Duende.IdentityModel.OidcClient.Browser;
using Duende.IdentityModel.OidcClient.Results;
using Miravik.Common;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Miravik.License
{
    /// <summary>
    /// 原生应用 OIDC Code + PKCE 客户端：认证中心负责账户，插件只接收令牌。
    /// </summary>
    public static class NativeOidcAuthClient
    {
        /// <summary>
        /// 账户所有者产品中已登记的专用 OIDC 应用；不使用共享的工作台 Client Id。
        /// </summary>
        private const string ClientId = "miravik-desktop";
        /// <summary>
        /// offline_access is what makes the token endpoint return a refresh token; LoginAsync
        /// rejects any result that lacks one, because RefreshCoreAsync depends on it.
        /// </summary>
        private const string Scope = "openid profile offline_access";
        /// <summary>
        /// This and PasswordResetScreen are the only non-empty values LoginAsync accepts as
        /// accountScreen. CreateLoginRequest forwards the value as the front-channel "screen"
        /// parameter.
        /// </summary>
        public const string RegistrationScreen = "register";
        public const string PasswordResetScreen = "reset";

        /// <summary>
        /// Ordinary sign-in with no account screen. It delegates to the three-argument overload, so
        /// all validation and timeouts live there.
        /// </summary>
        public static Task<NativeOidcAuthentication> LoginAsync(
            CancellationToken cancellationToken = default,
            bool selectAccount = false)
        {
            return LoginAsync(cancellationToken, selectAccount, null);
        }

        /// <summary>
        /// Runs the full browser sign-in and returns the token together with the verified profile.
        /// It throws ArgumentException for an unknown screen and InvalidOperationException when
        /// configuration, the authorization result or the profile is unusable. Cancellation comes
        /// from the caller or from the five-minute cap.
        /// </summary>
        public static async Task<NativeOidcAuthentication> LoginAsync(
            CancellationToken cancellationToken,
            bool selectAccount,
            string accountScreen)
        {
            // A null or empty screen means a plain sign-in. Any other value is rejected here,
            // before a listener is bound or a browser is opened.
            if (!string.IsNullOrEmpty(accountScreen)
                && accountScreen != RegistrationScreen
                && accountScreen != PasswordResetScreen)
            {
                throw new ArgumentException("账户页面类型无效。", nameof(accountScreen));
            }
            // Without a base address there is no authority to discover, so the flow cannot start
            // at all.
            if (!BrowserIdentityHandoff.TryGetAuthBase(out Uri authBase))
            {
                throw new InvalidOperationException("系统浏览器登录中心未配置。");
            }

            // The constructor binds the loopback port immediately, so RedirectUri already exists
            // when the options are built on the next lines. Disposing the browser stops both
            // listeners even when the login throws.
            using (var browser = new LoopbackBrowser(authBase))
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                // The five-minute cap covers the whole sequence: browser wait, code exchange and
                // both profile calls. It is linked to the caller's token, so either source
                // cancels.
                timeout.CancelAfter(TimeSpan.FromMinutes(5));
                // One nonce value goes both into the authorize request through CreateLoginRequest
                // and into the validator through CreateOptions. An ID token that does not echo it
                // is therefore rejected.
                string nonce = CreateNonce();
                var client = new OidcClient(CreateOptions(authBase, browser.RedirectUri, browser, nonce));
                LoginRequest request = CreateLoginRequest(nonce, selectAccount, accountScreen);
                LoginResult result = await client
                    .LoginAsync(request, timeout.Token)
                    .ConfigureAwait(false);
                // A missing refresh token counts as failure even when the library reports success,
                // because the session could never be renewed later.
                if (result.IsError
                    || string.IsNullOrWhiteSpace(result.AccessToken)
                    || string.IsNullOrWhiteSpace(result.RefreshToken))
                {
                    throw new InvalidOperationException("浏览器登录未完成或认证响应无效。");
                }

                // result.User is the principal built by SignedIdentityTokenValidator, which
                // already required exactly one non-blank sub. This check stops the flow if that
                // principal is absent.
                string subject = result.User?.FindFirst("sub")?.Value;
                if (string.IsNullOrWhiteSpace(subject))
                {
                    throw new InvalidOperationException("认证响应缺少用户标识。");
                }

                // CreateToken throws when the access token is already expired, so a stale response
                // never reaches the profile call.
                Token token = CreateToken(authBase, result.AccessToken, result.RefreshToken, result.AccessTokenExpiration);
                // GetUserAsync requires the profile id to match subject. Through
                // LoadSessionInfoAsync it also fills the token's session fields before the
                // UserInfo is returned.
                UserInfo user = await GetUserAsync(authBase, token, subject, timeout.Token).ConfigureAwait(false);
                return new NativeOidcAuthentication { Token = token, User = user };
            }
        }

        /// <summary>
        /// Public refresh entry point. It uses the stricter identity precondition and returns null
        /// rather than throwing for every exception type RefreshCoreAsync handles.
        /// </summary>
        public static Task<Token> RefreshAsync(Token previous)
        {
            return RefreshCoreAsync(previous, logoutOnly: false);
        }

        /// <summary>
        /// Returns a new Token, or null when nothing was confirmed. logoutOnly swaps the
        /// HasValidIdentity precondition for HasValidCredential so LogoutRemoteAsync can renew an
        /// expired token. The stored identity is invalidated in three cases: on absolute session
        /// expiry, on a token-endpoint invalid_grant, and on a revocation signalled by
        /// LoadSessionInfoAsync.
        /// </summary>
        private static async Task<Token> RefreshCoreAsync(Token previous, bool logoutOnly)
        {
            if (!NativeSessionPolicy.IsCurrentCenter(previous))
            {
                return null;
            }
            // Once the absolute session limit has passed, a refresh could not extend it anyway, so
            // the matching stored identity is dropped instead of attempting one.
            if (NativeSessionPolicy.IsAbsoluteSessionExpired(previous))
            {
                UserSession.InvalidateMatchingNativeIdentity(previous);
                return null;
            }
            // Any of these failing ends the refresh quietly with null and leaves stored state
            // untouched.
            if ((logoutOnly ? !NativeSessionPolicy.HasValidCredential(previous) : !NativeSessionPolicy.HasValidIdentity(previous))
                || string.IsNullOrWhiteSpace(previous.RefreshToken)
                || !BrowserIdentityHandoff.TryGetAuthBase(out Uri authBase))
            {
                return null;
            }

            try
            {
                // A single 30-second budget covers discovery, the token request and the userinfo
                // re-check that follows.
                using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
                {
                    // The handler's callback writes these captured locals only for POSTs to the
                    // token endpoint. Afterwards they show whether a failure came from the token
                    // response and whether its body said invalid_grant.
                    HttpStatusCode? tokenStatus = null;
                    bool invalidGrantConfirmed = false;
                    // The refresh grant never uses the browser, so the redirect URI is only a
                    // placeholder. Passing no nonce makes the validator skip the nonce check for
                    // any ID token returned here.
                    var options = CreateOptions(authBase, "http://localhost/callback/", null);
                    // This replaces the factory set in CreateOptions, so every backchannel request
                    // goes through RefreshResponseHandler. That handler refuses endpoints outside
                    // authBase and reports token-endpoint statuses.
                    options.HttpClientFactory = _ => new HttpClient(
                        new RefreshResponseHandler(authBase, (status, invalidGrant) =>
                        {
                            tokenStatus = status;
                            invalidGrantConfirmed = invalidGrant;
                        }))
                    {
                        Timeout = TimeSpan.FromSeconds(20),
                        MaxResponseContentBufferSize = 256 * 1024
                    };
                    var client = new OidcClient(options);
                    RefreshTokenResult result = await client
                        .RefreshTokenAsync(previous.RefreshToken, cancellationToken: timeout.Token)
                        .ConfigureAwait(false);
                    if (result.IsError || string.IsNullOrWhiteSpace(result.AccessToken))
                    {
                        // Only a 400 or 401 whose JSON body was exactly an invalid_grant error
                        // clears the identity. A 400 with another error code, a 503, or a timeout
                        // returns null and keeps the stored sign-in.
                        if (tokenStatus.GetValueOrDefault() == HttpStatusCode.BadRequest
                            || tokenStatus.GetValueOrDefault() == HttpStatusCode.Unauthorized)
                        {
                            if (invalidGrantConfirmed)
                            {
                                UserSession.InvalidateMatchingNativeIdentity(previous);
                            }
                        }
                        return null;
                    }
                    // The same check runs again after the network round trip, so a result is
                    // dropped if the check no longer passes.
                    if (!NativeSessionPolicy.IsCurrentCenter(previous))
                    {
                        return null;
                    }

                    // If the server does not rotate the refresh token, the previous one is carried
                    // forward so the new Token can still be refreshed later.
                    Token token = CreateToken(
                        authBase,
                        result.AccessToken,
                        string.IsNullOrWhiteSpace(result.RefreshToken) ? previous.RefreshToken : result.RefreshToken,
                        result.AccessTokenExpiration);
                    try
                    {
                        // Passing previous makes LoadSessionInfoAsync refuse any change of
                        // subject, remember flag or policy. It also refuses a longer expiry unless
                        // the policy is activity-v1, throwing InvalidOperationException, which the
                        // outer catch turns into null.
                        await LoadSessionInfoAsync(authBase, token, previous.OidcSubject, previous, timeout.Token)
                            .ConfigureAwait(false);
                    }
                    catch (Exception ex) when (ex is HttpRequestException || ex is OperationCanceledException)
                    {
                        // When userinfo is unreachable, the rotated credentials are kept but the
                        // session metadata is copied from previous. For example, if the new access
                        // token runs 60 minutes but the session ends in 10, ExpiresAt is pulled
                        // back to the session end.
                        token.OidcSubject = previous.OidcSubject;
                        token.SessionExpiresUtc = previous.SessionExpiresUtc;
                        token.RememberSession = previous.RememberSession;
                        token.SessionPolicy = previous.SessionPolicy;
                        if (new DateTimeOffset(token.ExpiresAt) > previous.SessionExpiresUtc.Value)
                        {
                            token.ExpiresAt = previous.SessionExpiresUtc.Value.LocalDateTime;
                        }
                        LogHelper.Warn("[NativeOidc] 刷新成功，会话复核暂不可用；保存旋转凭据并保留原期限：" + ex.GetType().Name);
                    }
                    catch (JsonException ex)
                    {
                        // When the userinfo body is malformed, only the new refresh token is kept.
                        // The access token and its expiry revert to the previous values, because
                        // the new one could not be tied to a confirmed session.
                        token.AccessToken = previous.AccessToken;
                        token.ExpiresAt = previous.ExpiresAt;
                        token.OidcSubject = previous.OidcSubject;
                        token.SessionExpiresUtc = previous.SessionExpiresUtc;
                        token.RememberSession = previous.RememberSession;
                        token.SessionPolicy = previous.SessionPolicy;
                        LogHelper.Warn("[NativeOidc] 身份响应格式损坏，仅接续刷新票据并保留原访问凭据：" + ex.GetType().Name);
                    }
                    // Checked a third time after the userinfo await, for the same reason as the
                    // earlier re-check.
                    return NativeSessionPolicy.IsCurrentCenter(previous) ? token : null;
                }
            }
            catch (SessionRevokedException)
            {
                // LoadSessionInfoAsync raises SessionRevokedException for a 401 on a still-fresh
                // token or for a session expiry in the past. Both mean the server has ended the
                // session.
                UserSession.InvalidateMatchingNativeIdentity(previous);
                return null;
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is OperationCanceledException
                || ex is InvalidOperationException || ex is JsonException)
            {
                // This catch sees InvalidOperationException from CreateToken, from the policy
                // checks in LoadSessionInfoAsync and from the handler's origin check.
                // SessionRevokedException also derives from it but is caught above first, so these
                // cases never invalidate anything.
                LogHelper.Warn("[NativeOidc] 刷新未确认，保留原身份：" + ex.GetType().Name);
                return null;
            }
        }

        /// <summary>
        /// Online session check. It returns true when userinfo confirms the session, and also when
        /// the center is unreachable but the local identity is still valid. If the server reports a
        /// different expiry, the stored token is replaced and reloaded.
        /// </summary>
        public static async Task<bool> ValidateSessionAsync(Token token)
        {
            if (!NativeSessionPolicy.HasValidIdentity(token) || token.IsExpired
                || !BrowserIdentityHandoff.TryGetAuthBase(out Uri authBase))
            {
                return false;
            }

            try
            {
                using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20)))
                {
                    // The check works on a copy, so userinfo values land on checkedToken and the
                    // caller's token stays as it was until the save succeeds.
                    Token checkedToken = CreateToken(
                        authBase,
                        token.AccessToken,
                        token.RefreshToken,
                        new DateTimeOffset(token.ExpiresAt));
                    await LoadSessionInfoAsync(authBase, checkedToken, token.OidcSubject, token, timeout.Token)
                        .ConfigureAwait(false);
                    // Checked again after the userinfo await, for the same reason as in
                    // RefreshCoreAsync.
                    if (!NativeSessionPolicy.IsCurrentCenter(token))
                    {
                        return false;
                    }
                    // A differing expiry can be earlier, or later only under activity-v1, because
                    // LoadSessionInfoAsync rejects any other extension. Either way the new value
                    // is persisted.
                    if (checkedToken.SessionExpiresUtc != token.SessionExpiresUtc)
                    {
                        // If persisting fails, false is returned so the caller does not rely on an
                        // expiry that was never saved.
                        if (!SecureStorage.TrySaveNativeToken(checkedToken, token, out _))
                        {
                            return false;
                        }
                        UserSession.ReLoadToken();
                    }
                    return true;
                }
            }
            catch (SessionRevokedException)
            {
                UserSession.InvalidateMatchingNativeIdentity(token);
                return false;
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is OperationCanceledException)
            {
                LogHelper.Warn("[NativeOidc] 在线检查暂不可用，保留原期限：" + ex.GetType().Name);
                // Network trouble falls back to the local policy, so a short outage does not sign
                // the user out before the recorded expiry.
                return NativeSessionPolicy.HasValidIdentity(token);
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is JsonException)
            {
                // A response that is malformed or breaks the session rules fails the check without
                // clearing the stored identity.
                LogHelper.Warn("[NativeOidc] 会话响应未通过校验：" + ex.GetType().Name);
                return false;
            }
        }

        /// <summary>
        /// Builds the front-channel extras for the authorize request. The nonce here must equal the
        /// value handed to SignedIdentityTokenValidator.
        /// </summary>
        private static LoginRequest CreateLoginRequest(string nonce, bool selectAccount, string accountScreen)
        {
            var parameters = new Parameters();
            parameters.Add("nonce", nonce, ParameterReplaceBehavior.None);
            // Requests the activity-based session policy. Whether the center granted it is read
            // back later from the miravik_session_policy userinfo claim.
            parameters.Add("miravik_session_policy", "activity-v1", ParameterReplaceBehavior.None);
            if (selectAccount)
            {
                // select_account asks the center to show account selection, for example to switch
                // users, instead of silently reusing an existing browser session.
                parameters.Add("prompt", "select_account", ParameterReplaceBehavior.None);
            }
            if (!string.IsNullOrEmpty(accountScreen))
            {
                parameters.Add("screen", accountScreen, ParameterReplaceBehavior.None);
            }
            // BrowserTimeout is in seconds: five minutes gives 300, the same limit as the linked
            // token in LoginAsync.
            return new LoginRequest
            {
                BrowserTimeout = (int)TimeSpan.FromMinutes(5).TotalSeconds,
                FrontChannelExtraParameters = parameters
            };
        }

        /// <summary>
        /// Reports foreground activity so an activity-v1 session can be extended, then asks
        /// TokenRefreshCoordinator for a fresh product token. Every rejection returns previous
        /// unchanged, so callers can always keep using the result.
        /// </summary>
        internal static async Task<Token> RecordActivityAsync(Token previous, StorageKey product, int userId)
        {
            // Tokens under any other policy, or a null token, are returned as they are, because
            // only activity-v1 sessions may be extended.
            if (previous?.SessionPolicy != "activity-v1")
            {
                return previous;
            }
            if (!NativeSessionPolicy.HasValidIdentity(previous) || previous.IsExpired
                || !BrowserIdentityHandoff.TryGetAuthBase(out Uri authBase))
            {
                return previous;
            }
            try
            {
                using (var client = new HttpClient(new HttpClientHandler
                {
                    AllowAutoRedirect = false,
                    UseCookies = false
                }) { Timeout = TimeSpan.FromSeconds(10), MaxResponseContentBufferSize = 16 * 1024 })
                using (var request = new HttpRequestMessage(
                    HttpMethod.Post,
                    new Uri(authBase, "api/account/session/activity")))
                {
                    request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
                        "Bearer",
                        previous.AccessToken);
                    request.Content = new StringContent("{}", Encoding.UTF8, "application/json");
                    using (HttpResponseMessage response = await client.SendAsync(request).ConfigureAwait(false))
                    {
                        // The outcome is ignored unless the server confirms it with a 2xx status
                        // and a well-formed body, checked below.
                        if (!response.IsSuccessStatusCode)
                        {
                            return previous;
                        }
                        var body = JObject.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                        var data = body["data"] as JObject;
                        // The new expiry must be in the future, no more than 30 days plus one
                        // minute away, and strictly later than the current one. For example, with
                        // two days left, a reply of 29 days passes, while 31 days or the same
                        // instant is ignored. The parsed value only gates the next step.
                        if (body.Value<bool?>("success") != true
                            || data?.Value<string>("sessionPolicy") != "activity-v1"
                            || !DateTimeOffset.TryParse(
                                data["expiresUtc"]?.ToString(),
                                CultureInfo.InvariantCulture,
                                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                                out DateTimeOffset expires)
                            || expires <= DateTimeOffset.UtcNow
                            || expires > DateTimeOffset.UtcNow.AddDays(30).AddMinutes(1)
                            || expires <= previous.SessionExpiresUtc)
                        {
                            return previous;
                        }
                    }
                }

                // 活跃续期成功后，要求账户中心为当前产品重新颁发其自己的访问凭据。
                Token refreshed = await TokenRefreshCoordinator.RefreshMembershipTokenAsync(
                    product,
                    userId,
                    previous,
                    true).ConfigureAwait(false);
                // A null result from the coordinator leaves the current token in use.
                return refreshed ?? previous;
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is OperationCanceledException
                || ex is JsonException || ex is FormatException)
            {
                // Other exception types, such as InvalidOperationException, are not caught here
                // and reach the caller.
                LogHelper.Warn("[NativeOidc] 前台活跃续期暂不可用，保留当前登录：" + ex.GetType().Name);
                return previous;
            }
        }

        /// <summary>
        /// Asks the center to end every session of this account.
        /// </summary>
        public static Task<bool> LogoutAllAsync(Token previous)
        {
            return LogoutRemoteAsync(previous, "api/account/logout-all");
        }

        /// <summary>
        /// Asks the center to end only the current session.
        /// </summary>
        public static Task<bool> LogoutSessionAsync(Token previous)
        {
            return LogoutRemoteAsync(previous, "api/account/logout-session");
        }

        /// <summary>
        /// Returns true only when the center answers 2xx with a JSON boolean success of true. The
        /// token must be an oidc token whose issuer belongs to the same application as the
        /// configured base. Every exception is logged and becomes false.
        /// </summary>
        private static async Task<bool> LogoutRemoteAsync(Token previous, string relativeEndpoint)
        {
            if (previous == null
                || !string.Equals(previous.AuthenticationProtocol, "oidc", StringComparison.Ordinal)
                || !BrowserIdentityHandoff.TryGetAuthBase(out Uri authBase)
                || !BrowserIdentityPolicy.TryGetBaseUri(
                    previous.OidcIssuer,
                    BrowserIdentityPolicy.AllowLocalHttpTest,
                    out Uri issuer)
                || !BrowserIdentityPolicy.SameApplication(authBase, issuer))
            {
                return false;
            }
            try
            {
                // An expired token is renewed with logoutOnly, which accepts a valid credential
                // instead of a valid identity. The renewed token is used only for this call and is
                // not saved here.
                Token current = previous.IsExpired
                    ? await RefreshCoreAsync(previous, logoutOnly: true).ConfigureAwait(false)
                    : previous;
                if (current == null || string.IsNullOrEmpty(current.AccessToken))
                {
                    return false;
                }
                using (var http = new HttpClient(new HttpClientHandler
                {
                    AllowAutoRedirect = false,
                    UseCookies = false
                })
                { Timeout = TimeSpan.FromSeconds(10), MaxResponseContentBufferSize = 16 * 1024 })
                using (var request = new HttpRequestMessage(
                    HttpMethod.Post,
                    new Uri(authBase, relativeEndpoint)))
                {
                    request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
                        "Bearer",
                        current.AccessToken);
                    request.Content = new StringContent("{}", Encoding.UTF8, "application/json");
                    using (HttpResponseMessage response = await http.SendAsync(request).ConfigureAwait(false))
                    {
                        if (!response.IsSuccessStatusCode)
                        {
                            return false;
                        }
                        var body = JObject.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                        // success must be a real JSON boolean; a string "true" or a missing field
                        // both yield false.
                        return body["success"]?.Type == JTokenType.Boolean
                            && body.Value<bool>("success");
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Warn("[NativeOidc] 服务端登出未确认：" + ex.GetType().Name);
                return false;
            }
        }

        /// <summary>
        /// Produces a base64url nonce without padding. Thirty-two random bytes encode to 44 base64
        /// characters ending in one '=', so the result is 43 characters.
        /// </summary>
        private static string CreateNonce()
        {
            var bytes = new byte[32];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                random.GetBytes(bytes);
            }
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>
        /// Shared OidcClient settings for login and refresh. The custom validator replaces the
        /// library's ID-token check, and a null nonce disables only its nonce comparison.
        /// LoadProfile is off because profile and session data come from GetUserAsync and
        /// LoadSessionInfoAsync. Discovery demands HTTPS only when the authority itself is HTTPS,
        /// so a plain-http local authority can still be discovered.
        /// </summary>
        private static OidcClientOptions CreateOptions(
            Uri authBase,
            string redirectUri,
            IBrowser browser,
            string nonce = null)
        {
            return new OidcClientOptions
            {
                Authority = authBase.AbsoluteUri,
                ClientId = ClientId,
                Scope = Scope,
                RedirectUri = redirectUri,
                Browser = browser,
                LoadProfile = false,
                BackchannelTimeout = TimeSpan.FromSeconds(20),
                LoggerFactory = NullLoggerFactory.Instance,
                IdentityTokenValidator = new SignedIdentityTokenValidator(nonce),
                HttpClientFactory = _ => new HttpClient(new HttpClientHandler
                {
                    AllowAutoRedirect = false,
                    UseCookies = false
                })
                {
                    // Redirects and cookies are off on every backchannel client, and response
                    // bodies are capped at 256 KiB.
                    Timeout = TimeSpan.FromSeconds(20),
                    MaxResponseContentBufferSize = 256 * 1024
                },
                Policy =
                {
                    RequireIdentityTokenSignature = true,
                    ValidateTokenIssuerName = true,
                    Discovery = { RequireHttps = authBase.Scheme == Uri.UriSchemeHttps }
                }
            };
        }

        /// <summary>
        /// Wraps raw token strings as an oidc Token, storing the expiry as local time and the
        /// issuer as the absolute base URI. It throws for an expiry at or before now, and callers
        /// rely on that.
        /// </summary>
        private static Token CreateToken(Uri issuer, string accessToken, string refreshToken, DateTimeOffset expiresAt)
        {
            if (expiresAt <= DateTimeOffset.UtcNow)
            {
                throw new InvalidOperationException("认证服务返回了已过期的令牌。");
            }
            return new Token
            {
                AccessToken = accessToken,
                RefreshToken = refreshToken,
                ExpiresAt = expiresAt.LocalDateTime,
                AuthenticationProtocol = "oidc",
                OidcIssuer = issuer.AbsoluteUri
            };
        }

        /// <summary>
        /// Reads connect/userinfo and copies the session claims onto token, or throws to classify
        /// the failure. A 401 close to expiry or a 4xx becomes InvalidOperationException, and a
        /// revoked session becomes SessionRevokedException. A 5xx, 408 or 429 becomes
        /// HttpRequestException, which callers treat as temporary. With previous set, it also
        /// enforces that refresh and validation cannot alter the session.
        /// </summary>
        private static async Task LoadSessionInfoAsync(
            Uri center,
            Token token,
            string subject,
            Token previous,
            CancellationToken ct)
        {
            using (var http = new HttpClient(new HttpClientHandler
            {
                AllowAutoRedirect = false,
                UseCookies = false
            })
            { Timeout = TimeSpan.FromSeconds(20), MaxResponseContentBufferSize = 16 * 1024 })
            using (var request = new HttpRequestMessage(HttpMethod.Get, new Uri(center, "connect/userinfo")))
            {
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
                    "Bearer",
                    token.AccessToken);
                using (HttpResponseMessage response = await http.SendAsync(request, ct).ConfigureAwait(false))
                {
                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        // A 401 on a token with 30 seconds or less left is read as an ordinary
                        // expiry, not a revocation. For example, a token with 20 seconds left gets
                        // "refresh", while one with 10 minutes left is treated as revoked.
                        if (token.ExpiresAt <= DateTime.Now.AddSeconds(30))
                        {
                            throw new InvalidOperationException("访问令牌已临近到期，请刷新。");
                        }
                        throw new SessionRevokedException();
                    }
                    if (!response.IsSuccessStatusCode)
                    {
                        if ((int)response.StatusCode >= 500 || response.StatusCode == HttpStatusCode.RequestTimeout
                            || response.StatusCode == (HttpStatusCode)429)
                        {
                            throw new HttpRequestException("认证中心暂不可用。");
                        }
                        throw new InvalidOperationException("会话信息未确认。");
                    }
                    string content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // The streaming pre-pass rejects duplicate keys at every depth, a non-object
                    // root and trailing content, before the body is loaded as a JObject.
                    ValidateSessionInfoFields(content);
                    // DateParseHandling.None keeps the expiry as a raw string. Otherwise Json.NET
                    // would turn it into a Date token and the String type check below would fail.
                    using (var reader = new JsonTextReader(new StringReader(content))
                    { DateParseHandling = DateParseHandling.None })
                    {
                        JObject info = JObject.Load(reader, new JsonLoadSettings
                        {
                            DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error
                        });
                        // After Load the reader sits on the root's end, so any further token means
                        // extra content after the object.
                        if (reader.Read())
                        {
                            throw new InvalidOperationException("会话响应包含多余内容。");
                        }
                        JToken expirationToken = info["miravik_session_expires_utc"];
                        JToken rememberToken = info["miravik_remember"];
                        string serializedExpiration = expirationToken?.Type == JTokenType.String
                            ? expirationToken.Value<string>()
                            : null;
                        JToken subjectToken = info["sub"];
                        // The expiry must be a string in exactly this layout: seven fractional
                        // digits and a literal Z. A value without fractions or with a numeric
                        // offset fails. The subject must match exactly and the remember flag must
                        // be a real boolean, and the expiry may lie at most 30 days plus one
                        // minute ahead.
                        if ((subjectToken?.Type == JTokenType.String)
                            && string.Equals(info.Value<string>("sub"), subject, StringComparison.Ordinal)
                            && rememberToken?.Type == JTokenType.Boolean
                            && serializedExpiration != null
                            && serializedExpiration.EndsWith("Z", StringComparison.Ordinal)
                            && DateTimeOffset.TryParseExact(
                                serializedExpiration,
                                "yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'",
                                CultureInfo.InvariantCulture,
                                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                                out DateTimeOffset expiration)
                            && expiration <= DateTimeOffset.UtcNow.AddDays(30).AddMinutes(1))
                        {
                            // A well-formed expiry that has already passed means the server
                            // considers the session over, which is a revocation rather than a
                            // format error.
                            if (expiration <= DateTimeOffset.UtcNow)
                            {
                                throw new SessionRevokedException();
                            }
                            bool remember = rememberToken.Value<bool>();
                            JToken policyToken = info["miravik_session_policy"];
                            // Any policy value other than activity-v1, or one that is not a
                            // string, is recorded as null.
                            string sessionPolicy = policyToken?.Type == JTokenType.String
                                && info.Value<string>("miravik_session_policy") == "activity-v1"
                                    ? "activity-v1"
                                    : null;
                            // Login passes a null previous, so these rules apply only to refresh
                            // and validation. The policy, remember flag and subject must stay the
                            // same, and the expiry may shrink or stay equal. It may grow only
                            // under activity-v1. For example, three days left growing to five
                            // under a null policy throws.
                            if (previous != null
                                && (!previous.SessionExpiresUtc.HasValue
                                    || !string.Equals(previous.SessionPolicy, sessionPolicy, StringComparison.Ordinal)
                                    || (expiration > previous.SessionExpiresUtc.Value
                                        && sessionPolicy != "activity-v1")
                                    || previous.RememberSession != remember
                                    || !string.Equals(previous.OidcSubject, subject, StringComparison.Ordinal)))
                            {
                                throw new InvalidOperationException("刷新不能改变身份、记住选择或延长原始会话期限。");
                            }
                            token.OidcSubject = subject;
                            token.SessionExpiresUtc = expiration;
                            token.RememberSession = remember;
                            token.SessionPolicy = sessionPolicy;
                            // The access token never outlives the session. A token that runs past
                            // the session expiry is cut back to it.
                            if (new DateTimeOffset(token.ExpiresAt) > expiration)
                            {
                                token.ExpiresAt = expiration.LocalDateTime;
                            }
                            return;
                        }
                        // Reached when any single condition above fails, so every shape error
                        // shares this message.
                        throw new InvalidOperationException("会话标识、UTC期限或记住选择无效。");
                    }
                }
            }
        }

        /// <summary>
        /// Walks the JSON as a token stream, keeping one set of property names per open object on a
        /// stack. It rejects a root that is not an object, a repeated name inside any object, and
        /// any token after the root closes. Comments before the root are skipped.
        /// SupportMultipleContent lets the reader continue past the first value so trailing content
        /// reaches the complete check.
        /// </summary>
        private static void ValidateSessionInfoFields(string content)
        {
            var containers = new Stack<HashSet<string>>();
            bool rootStarted = false;
            bool complete = false;
            using (var reader = new JsonTextReader(new StringReader(content))
            { SupportMultipleContent = true, DateParseHandling = DateParseHandling.None })
            {
                while (reader.Read())
                {
                    if (complete)
                    {
                        throw new InvalidOperationException("会话响应包含多余内容。");
                    }
                    if (!rootStarted)
                    {
                        if (reader.TokenType == JsonToken.Comment)
                        {
                            continue;
                        }
                        if (reader.TokenType != JsonToken.StartObject)
                        {
                            throw new InvalidOperationException("会话响应必须是 JSON 对象。");
                        }
                        rootStarted = true;
                    }
                    if (reader.TokenType == JsonToken.StartObject)
                    {
                        // Nested objects get their own set, so the same name in two different
                        // objects is allowed and only repeats within one object fail.
                        containers.Push(new HashSet<string>(StringComparer.Ordinal));
                        continue;
                    }
                    if (reader.TokenType == JsonToken.PropertyName
                        && !containers.Peek().Add((string)reader.Value))
                    {
                        throw new InvalidOperationException("会话响应包含重复字段。");
                    }
                    if (reader.TokenType == JsonToken.EndObject)
                    {
                        containers.Pop();
                        // Depth 0 at an EndObject means the root itself has closed. Anything read
                        // after that trips the check at the top of the loop.
                        if (reader.Depth == 0)
                        {
                            complete = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads api/account/me and builds the UserInfo. Keys are accepted in PascalCase or
        /// camelCase. The profile id must print as exactly the sub value: for example, sub "42"
        /// with Id 42 passes, while sub "042" fails. ParentId must be a JSON integer of zero or
        /// more, and Account must not be blank.
        /// </summary>
        private static async Task<UserInfo> GetUserAsync(Uri authBase, Token token, string subject, CancellationToken ct)
        {
            // 已完成 OIDC 身份校验；这里只以受保护的鉴权方资料创建工作台账户。
            using (var http = new HttpClient(new HttpClientHandler
            {
                AllowAutoRedirect = false,
                UseCookies = false
            })
            { Timeout = TimeSpan.FromSeconds(20), MaxResponseContentBufferSize = 64 * 1024 })
            using (var request = new HttpRequestMessage(HttpMethod.Get, new Uri(authBase, "api/account/me")))
            {
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
                    "Bearer",
                    token.AccessToken);
                using (HttpResponseMessage response = await http.SendAsync(request, ct).ConfigureAwait(false))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new InvalidOperationException("无法验证已登录的用户信息。");
                    }
                    var root = JObject.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                    var data = root["data"] as JObject;
                    // nativeUserInfo is preferred, and user is used only when it is absent.
                    JObject profile = (data?["nativeUserInfo"] as JObject) ?? (data?["user"] as JObject);
                    if (root["success"]?.Type != JTokenType.Boolean
                        || !root.Value<bool>("success") || profile == null)
                    {
                        throw new InvalidOperationException("用户信息响应无效。");
                    }

                    // A missing id becomes 0, which the check below rejects.
                    int id = profile.Value<int?>("Id") ?? profile.Value<int?>("id") ?? 0;
                    JToken parentToken = profile["ParentId"] ?? profile["parentId"];
                    string account = profile.Value<string>("Account") ?? profile.Value<string>("account");
                    if (id <= 0 || !string.Equals(subject, id.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal)
                        || parentToken?.Type != JTokenType.Integer || parentToken.Value<int>() < 0
                        || string.IsNullOrWhiteSpace(account))
                    {
                        throw new InvalidOperationException("用户身份或账户关系验证失败。");
                    }
                    // Session fields are loaded only after the profile passes, so the returned
                    // UserInfo carries a token whose expiry is already capped to the session.
                    await LoadSessionInfoAsync(authBase, token, subject, previous: null, ct)
                        .ConfigureAwait(false);
                    // The returned record has auto-login on, remembered password off and an empty
                    // password, so later sign-ins go through UnifiedAuthToken.
                    return new UserInfo
                    {
                        Id = id,
                        Account = account,
                        UserName = profile.Value<string>("UserName")
                            ?? profile.Value<string>("displayName")
                            ?? account,
                        ParentId = parentToken.Value<int>(),
                        UserRole = (UserRole)(profile.Value<int?>("UserRole") ?? profile.Value<int?>("userRole") ?? 0),
                        ExperienceTime = (profile["ExperienceTime"] ?? profile["experienceTime"])?.ToObject<DateTime?>(),
                        Email = profile.Value<string>("Email") ?? profile.Value<string>("email"),
                        Wx_headimgurl = profile.Value<string>("Wx_headimgurl") ?? profile.Value<string>("avatar"),
                        IsAutoLogin = 1,
                        IsRememberPwd = 0,
                        Password = string.Empty,
                        UnifiedAuthToken = token
                    };
                }
            }
        }

        /// <summary>
        /// A distinct subtype lets callers catch a confirmed revocation before the generic
        /// InvalidOperationException handlers. Because it derives from that type, any caller
        /// without the specific catch still sees an ordinary failure.
        /// </summary>
        private sealed class SessionRevokedException : InvalidOperationException
        {
            public SessionRevokedException()
            {
            }
        }

        /// <summary>
        /// Message handler used only during refresh. It refuses any request outside the center and
        /// inspects each token-endpoint reply for invalid_grant, reporting the result through the
        /// callback given by RefreshCoreAsync.
        /// </summary>
        private sealed class RefreshResponseHandler : DelegatingHandler
        {
            private readonly Uri _center;
            private readonly Action<HttpStatusCode, bool> _record;

            public RefreshResponseHandler(Uri center, Action<HttpStatusCode, bool> record)
                : base(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
            {
                _center = center;
                _record = record;
            }

            protected override async Task<HttpResponseMessage> SendAsync(
                HttpRequestMessage request,
                CancellationToken ct)
            {
                // Same origin alone would allow any path on that host; IsBaseOf also requires the
                // path to lie under the center's base.
                if (!BrowserIdentityPolicy.SameOrigin(_center, request.RequestUri)
                    || !_center.IsBaseOf(request.RequestUri))
                {
                    throw new InvalidOperationException("认证端点不属于当前中心。");
                }
                HttpResponseMessage response = await base.SendAsync(request, ct).ConfigureAwait(false);
                // Only the POST to connect/token is inspected and reported. Discovery and key
                // requests pass through untouched.
                if (request.Method == HttpMethod.Post
                    && request.RequestUri == new Uri(_center, "connect/token"))
                {
                    bool revoked = false;
                    if (response.StatusCode == HttpStatusCode.BadRequest
                        || response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        if (string.Equals(
                            response.Content?.Headers.ContentType?.MediaType,
                            "application/json",
                            StringComparison.OrdinalIgnoreCase))
                        {
                            try
                            {
                                // The finally block always gives the response fresh buffered
                                // content, with "{}" used when reading failed or exceeded the
                                // limit. That way OidcClient can still read an error body after
                                // this handler has consumed the original.
                                HttpContent original = response.Content;
                                byte[] bytes = null;
                                try
                                {
                                    bytes = await ReadBoundedErrorAsync(original, ct).ConfigureAwait(false);
                                }
                                finally
                                {
                                    response.Content = new ByteArrayContent(bytes ?? Encoding.UTF8.GetBytes("{}"));
                                    response.Content.Headers.ContentType = original.Headers.ContentType;
                                    original.Dispose();
                                }
                                if (bytes != null)
                                {
                                    // The strict UTF-8 decoder throws on invalid bytes, and the
                                    // catch below turns that into "not revoked".
                                    using (var reader = new JsonTextReader(
                                        new StringReader(new UTF8Encoding(false, true).GetString(bytes))))
                                    {
                                        JObject error = JObject.Load(reader, new JsonLoadSettings
                                        {
                                            DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error
                                        });
                                        JToken errorToken = error["error"];
                                        // Revocation needs a string error equal to invalid_grant
                                        // and nothing after the object, so a JSON body with extra
                                        // content counts as an ordinary failure.
                                        revoked = errorToken?.Type == JTokenType.String
                                            && string.Equals(
                                                error.Value<string>("error"),
                                                "invalid_grant",
                                                StringComparison.Ordinal)
                                            && !reader.Read();
                                    }
                                }
                            }
                            catch (Exception ex)
                                when (ex is JsonException || ex is HttpRequestException
                                    || ex is IOException || ex is DecoderFallbackException)
                            {
                            }
                        }
                    }
                    // This fires for every token-endpoint reply, including successes, so the
                    // locals in RefreshCoreAsync always describe the latest attempt.
                    _record(response.StatusCode, revoked);
                }
                return response;
            }

            /// <summary>
            /// Reads at most 16 KiB plus one byte and returns null if the body is longer. For
            /// example, a 16,384-byte body is returned whole, while 16,385 bytes gives null. Each
            /// read asks for no more than the bytes left up to that limit.
            /// </summary>
            private static async Task<byte[]> ReadBoundedErrorAsync(HttpContent content, CancellationToken ct)
            {
                using (Stream stream = await content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var output = new MemoryStream())
                {
                    var buffer = new byte[4096];
                    while (true)
                    {
                        int read = await stream.ReadAsync(
                            buffer,
                            0,
                            Math.Min(buffer.Length, 16 * 1024 + 1 - (int)output.Length),
                            ct).ConfigureAwait(false);
                        if (read == 0)
                        {
                            return output.ToArray();
                        }
                        output.Write(buffer, 0, read);
                        if (output.Length > 16 * 1024L)
                        {
                            return null;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Validates the ID token locally against the discovery key set and the expected issuer and
        /// audience. Any validation failure is reported as an error result rather than an
        /// exception.
        /// </summary>
        private sealed class SignedIdentityTokenValidator : IIdentityTokenValidator
        {
            private readonly string _expectedNonce;

            public SignedIdentityTokenValidator(string expectedNonce)
            {
                _expectedNonce = expectedNonce;
            }

            public Task<IdentityTokenValidationResult> ValidateAsync(
                string identityToken,
                OidcClientOptions options,
                CancellationToken cancellationToken = default)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    // With no published key set the token is rejected, instead of being accepted
                    // without a signature check.
                    if (options.ProviderInformation?.KeySet?.Keys == null)
                    {
                        return Task.FromResult(new IdentityTokenValidationResult
                        {
                            Error = "missing_signing_keys"
                        });
                    }
                    // 只参照公开签名钥并做本地身份校验，不能由远端关闭 JWT 签名校验。
                    var signingKeys = new List<SecurityKey>();
                    foreach (Duende.IdentityModel.Jwk.JsonWebKey key in options.ProviderInformation.KeySet.Keys)
                    {
                        // Only RSA and EC keys marked for signing, or with no use given, are
                        // accepted. Any other key type is skipped.
                        if ((string.IsNullOrEmpty(key.Use) || string.Equals(key.Use, "sig", StringComparison.Ordinal))
                            && (string.Equals(key.Kty, "RSA", StringComparison.Ordinal)
                                || string.Equals(key.Kty, "EC", StringComparison.Ordinal)))
                        {
                            signingKeys.Add(new Microsoft.IdentityModel.Tokens.JsonWebKey
                            {
                                Kty = key.Kty,
                                Kid = key.Kid,
                                Use = key.Use,
                                Alg = key.Alg,
                                N = key.N,
                                E = key.E,
                                Crv = key.Crv,
                                X = key.X,
                                Y = key.Y
                            });
                        }
                    }
                    // With MapInboundClaims off, claims keep their JWT names, so FindAll("sub")
                    // and FindAll("nonce") below match.
                    var handler = new JwtSecurityTokenHandler { MapInboundClaims = false };
                    // Tokens must be signed with one of the listed RSA, RSA-PSS or ECDSA
                    // algorithms. They must carry an expiry, and up to 60 seconds of clock
                    // difference is tolerated.
                    ClaimsPrincipal principal = handler.ValidateToken(identityToken, new TokenValidationParameters
                    {
                        RequireSignedTokens = true,
                        ValidateIssuerSigningKey = true,
                        IssuerSigningKeys = signingKeys,
                        ValidateIssuer = true,
                        ValidIssuer = options.ProviderInformation.IssuerName,
                        ValidateAudience = true,
                        ValidAudience = options.ClientId,
                        ValidateLifetime = true,
                        RequireExpirationTime = true,
                        ClockSkew = TimeSpan.FromSeconds(60),
                        ValidAlgorithms = new[]
                        { SecurityAlgorithms.RsaSha256, SecurityAlgorithms.RsaSha384,
                          SecurityAlgorithms.RsaSha512, SecurityAlgorithms.RsaSsaPssSha256,
                          SecurityAlgorithms.RsaSsaPssSha384, SecurityAlgorithms.RsaSsaPssSha512,
                          SecurityAlgorithms.EcdsaSha256, SecurityAlgorithms.EcdsaSha384,
                          SecurityAlgorithms.EcdsaSha512 }
                    }, out SecurityToken validated);
                    // The claim counts must be exact: one non-blank sub, at most one azp equal to
                    // the client id, and an azp whenever there are several audiences. When a nonce
                    // was expected, there must be exactly one matching nonce claim.
                    Claim[] subjectClaims = principal.FindAll("sub").ToArray();
                    Claim[] nonceClaims = principal.FindAll("nonce").ToArray();
                    Claim[] authorizedPartyClaims = principal.FindAll("azp").ToArray();
                    string[] audiences = ((JwtSecurityToken)validated).Audiences.ToArray();
                    // OIDC Core 要求多受众 ID 令牌在存在时必须声明 azp。
                    if (subjectClaims.Length != 1
                        || string.IsNullOrWhiteSpace(subjectClaims[0].Value)
                        || authorizedPartyClaims.Length > 1
                        || (authorizedPartyClaims.Length == 1
                            && !string.Equals(
                                authorizedPartyClaims[0].Value,
                                options.ClientId,
                                StringComparison.Ordinal))
                        || (audiences.Length > 1 && authorizedPartyClaims.Length != 1)
                        || (_expectedNonce != null && (nonceClaims.Length != 1
                        || !string.Equals(nonceClaims[0].Value, _expectedNonce, StringComparison.Ordinal))))
                    {
                        return Task.FromResult(new IdentityTokenValidationResult
                        {
                            Error = "invalid_identity_claims"
                        });
                    }
                    // The accepted principal becomes result.User in LoginAsync, where its sub is
                    // read.
                    return Task.FromResult(new IdentityTokenValidationResult
                    {
                        User = principal,
                        SignatureAlgorithm = ((JwtSecurityToken)validated).Header.Alg
                    });
                }
                catch (Exception)
                {
                    // Every exception from token parsing or validation, such as a bad signature,
                    // wrong audience or expired lifetime, ends up here as a plain error result.
                    return Task.FromResult(new IdentityTokenValidationResult
                    {
                        Error = "invalid_identity_token"
                    });
                }
            }
        }

        /// <summary>
        /// Stands in for the browser with a small loopback HTTP receiver. It listens on IPv4
        /// loopback at an OS-chosen port, and on IPv6 loopback at the same port when possible. It
        /// launches the system browser and waits for one valid callback request.
        /// </summary>
        private sealed class LoopbackBrowser : IBrowser, IDisposable
        {
            private readonly Uri _authBase;
            private readonly TcpListener _ipv4;
            private readonly TcpListener _ipv6;
            public string RedirectUri { get; }

            public LoopbackBrowser(Uri authBase)
            {
                _authBase = authBase;
                // Port 0 lets the operating system pick a free port, which is then written into
                // RedirectUri.
                _ipv4 = new TcpListener(IPAddress.Loopback, 0);
                _ipv4.Start();
                int port = ((IPEndPoint)_ipv4.LocalEndpoint).Port;
                RedirectUri = "http://localhost:" + port.ToString(CultureInfo.InvariantCulture) + "/callback/";
                // If the IPv6 listener cannot bind the same port, the browser works over IPv4
                // alone.
                if (Socket.OSSupportsIPv6)
                {
                    try
                    {
                        _ipv6 = new TcpListener(IPAddress.IPv6Loopback, port);
                        _ipv6.Start();
                    }
                    catch (SocketException)
                    {
                        _ipv6?.Stop();
                        _ipv6 = null;
                    }
                }
            }

            public async Task<BrowserResult> InvokeAsync(
                BrowserOptions options,
                CancellationToken cancellationToken = default)
            {
                // The start URL must be absolute, same origin as the center, without user info or
                // fragment, and aimed at connect/authorize. The end URL must equal this listener's
                // RedirectUri. Anything else is refused before a browser is launched.
                if (!Uri.TryCreate(options.StartUrl, UriKind.Absolute, out Uri authorize)
                    || !BrowserIdentityPolicy.SameOrigin(_authBase, authorize)
                    || !string.IsNullOrEmpty(authorize.UserInfo)
                    || !string.IsNullOrEmpty(authorize.Fragment)
                    || !string.Equals(authorize.AbsolutePath, new Uri(_authBase, "connect/authorize").AbsolutePath, StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(options.EndUrl, RedirectUri, StringComparison.Ordinal))
                {
                    return new BrowserResult
                    {
                        ResultType = BrowserResultType.UnknownError,
                        Error = "invalid_browser_endpoint"
                    };
                }
                // UseShellExecute hands the URL to the system's default handler, which opens the
                // default browser.
                Process.Start(new ProcessStartInfo { FileName = options.StartUrl, UseShellExecute = true });
                // Cancellation stops both listeners, which faults the pending accept. The catch
                // below turns that into a Timeout result.
                using (cancellationToken.Register(Dispose))
                {
                    Task<TcpClient> ipv4 = _ipv4.AcceptTcpClientAsync();
                    Task<TcpClient> ipv6 = _ipv6?.AcceptTcpClientAsync();
                    // Stray connections, such as browser probes, each use up one of 16 attempts.
                    // After 16 connections without a valid callback the result is
                    // invalid_callback.
                    for (int attempt = 0; attempt < 16; attempt++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        Task<TcpClient> accepted = ipv6 == null
                            ? ipv4
                            : await Task.WhenAny(ipv4, ipv6).ConfigureAwait(false);
                        TcpClient client;
                        try
                        {
                            client = await accepted.ConfigureAwait(false);
                        }
                        catch (Exception) when (cancellationToken.IsCancellationRequested)
                        {
                            return new BrowserResult { ResultType = BrowserResultType.Timeout };
                        }
                        // Only the listener that produced this connection is re-armed, and the
                        // other pending accept stays in place.
                        if (ReferenceEquals(accepted, ipv4))
                        {
                            ipv4 = _ipv4.AcceptTcpClientAsync();
                        }
                        else
                        {
                            ipv6 = _ipv6.AcceptTcpClientAsync();
                        }
                        using (client)
                        {
                            Uri callback = await ReadCallbackAsync(client, new Uri(RedirectUri), cancellationToken).ConfigureAwait(false);
                            if (callback != null)
                            {
                                return new BrowserResult
                                {
                                    ResultType = BrowserResultType.Success,
                                    Response = callback.AbsoluteUri
                                };
                            }
                        }
                    }
                }
                return new BrowserResult
                {
                    ResultType = BrowserResultType.UnknownError,
                    Error = "invalid_callback"
                };
            }

            /// <summary>
            /// Reads one HTTP request from the connection, answers it, and returns the callback URI
            /// only for a well-formed GET to /callback/ with a query. Every other request gets a
            /// 400 and null.
            /// </summary>
            private async Task<Uri> ReadCallbackAsync(TcpClient client, Uri expected, CancellationToken cancellationToken)
            {
                // Connections from anything other than a loopback address are dropped without a
                // reply.
                if (!(client.Client.RemoteEndPoint is IPEndPoint remote) || !IPAddress.IsLoopback(remote.Address))
                {
                    return null;
                }
                using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                using (timeout.Token.Register(client.Close))
                {
                    // Each connection gets five seconds. When the time runs out the client is
                    // closed, the pending read fails, and the catch returns null.
                    timeout.CancelAfter(TimeSpan.FromSeconds(5));
                    var buffer = new byte[8192];
                    int used = 0;
                    NetworkStream stream = client.GetStream();
                    string request = null;
                    try
                    {
                        // The request headers must end within 8,192 bytes. A request that fills
                        // the buffer without the blank line is refused below.
                        while (used < buffer.Length)
                        {
                            int read = await stream.ReadAsync(buffer, used, buffer.Length - used, timeout.Token).ConfigureAwait(false);
                            if (read == 0)
                            {
                                return null;
                            }
                            used += read;
                            request = Encoding.ASCII.GetString(buffer, 0, used);
                            if (request.IndexOf("\r\n\r\n", StringComparison.Ordinal) >= 0)
                            {
                                break;
                            }
                        }
                        if (request == null || request.IndexOf("\r\n\r\n", StringComparison.Ordinal) < 0)
                        {
                            return null; // 畸形或过长的请求不能进入交换。
                        }
                        string[] lines = request.Split(new[] { "\r\n" }, StringSplitOptions.None);
                        string[] requestLine = lines[0].Split(' ');
                        // OIDC 回调 URI 是逐字比较的克隆令牌；保留原始请求目标，避免标准化损坏 query 中的授权码。
                        Uri actual = requestLine.Length == 3 && requestLine[0] == "GET"
                            && requestLine[1].StartsWith("/callback/?", StringComparison.Ordinal)
                            && requestLine[1].IndexOf('\\') < 0 && requestLine[1].IndexOf('#') < 0
                            && Uri.TryCreate(expected.GetLeftPart(UriPartial.Authority) + requestLine[1], UriKind.Absolute, out _)
                            ? new Uri(expected.GetLeftPart(UriPartial.Authority) + requestLine[1])
                            : null;
                        // Exactly one Host header is allowed, and it must name this listener's
                        // localhost:port.
                        string[] hosts = lines.Where(line => line.StartsWith("Host:", StringComparison.OrdinalIgnoreCase)).ToArray();
                        bool valid = requestLine.Length == 3 && requestLine[0] == "GET"
                            && hosts.Length == 1
                            && string.Equals(hosts[0].Substring(5).Trim(), expected.Authority, StringComparison.OrdinalIgnoreCase)
                            && IsValidCallback(expected, actual); // 只响应完整回环回调，其他探测均拒绝。
                        string body = valid
                            ? CreateCallbackPage()
                            : "此地址不接受该请求。";
                        byte[] content = Encoding.UTF8.GetBytes(body);
                        // The response states an exact Content-Length and closes the connection,
                        // so the browser does not wait for more data. no-store and no-referrer
                        // keep the query string out of caches and referrers.
                        string header = "HTTP/1.1 " + (valid ? "200 OK" : "400 Bad Request")
                            + "\r\nContent-Type: " + (valid ? "text/html" : "text/plain")
                            + "; charset=utf-8\r\nCache-Control: no-store\r\nReferrer-Policy: no-referrer\r\n"
                            + "Connection: close\r\nContent-Length: "
                            + content.Length.ToString(CultureInfo.InvariantCulture) + "\r\n\r\n";
                        byte[] headers = Encoding.ASCII.GetBytes(header);
                        await stream.WriteAsync(headers, 0, headers.Length, timeout.Token).ConfigureAwait(false);
                        await stream.WriteAsync(content, 0, content.Length, timeout.Token).ConfigureAwait(false);
                        // The 200 page is written before returning, so the browser shows
                        // confirmation even though the code exchange happens afterwards.
                        return valid ? actual : null;
                    }
                    catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is OperationCanceledException)
                    {
                        return null;
                    }
                }
            }

            /// <summary>
            /// The return link is HTML-encoded because it is placed inside an href attribute.
            /// </summary>
            private string CreateCallbackPage()
            {
                string business = WebUtility.HtmlEncode(BrowserIdentityPolicy.GetBusinessPageUri(_authBase, "user/index.html").AbsoluteUri);
                return "<!doctype html><html lang=\"zh-CN\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\"><title>登录响应已收到</title>" +
                    "<style>" +
                    "body{margin:0;padding:40px 20px;background:#f5f7fa;color:#253047;font:16px/1.7 'Microsoft YaHei',sans-serif}" +
                    "main{max-width:520px;margin:8vh auto;padding:32px;background:#fff;border:1px solid #e2e8f0;border-radius:12px}" +
                    "h1{margin:0 0 16px;font-size:24px}" +
                    "p{margin:0 0 16px}" +
                    ".note{color:#5b6575;font-size:14px}" +
                    "a{display:inline-block;margin-top:8px;padding:10px 20px;border-radius:6px;background:#2563eb;color:#fff;text-decoration:none}" +
                    "a:hover{background:#1d4ed8}" +
                    "a:focus-visible{outline:3px solid #93c5fd;outline-offset:3px}" +
                    "</style></head><body><main>" +
                    "<h1>登录响应已收到</h1>" +
                    "<p>登录响应已收到，可以关闭此页并返回插件。</p>" +
                    "<p class=\"note\">请以插件内的登录结果为准。</p>" +
                    "<a href=\"" + business + "\" rel=\"noreferrer\">返回网页工作台</a>" +
                    "</main></body></html>";
            }

            /// <summary>
            /// Rechecks the rebuilt URI: http scheme, host localhost, the listener's port, path
            /// exactly /callback/, a non-empty query, and no user info or fragment.
            /// </summary>
            private static bool IsValidCallback(Uri expected, Uri actual)
            {
                return actual != null
                    && actual.Scheme == Uri.UriSchemeHttp
                    && actual.Host == "localhost"
                    && string.IsNullOrEmpty(actual.UserInfo)
                    && actual.Port == expected.Port
                    && actual.AbsolutePath == "/callback/"
                    && !string.IsNullOrEmpty(actual.Query)
                    && string.IsNullOrEmpty(actual.Fragment);
            }

            /// <summary>
            /// Can run twice, once from the cancellation registration and once from the using
            /// block. Socket errors during stop are ignored so disposal never throws them.
            /// </summary>
            public void Dispose()
            {
                try { _ipv4.Stop(); } catch (SocketException) { }
                try { _ipv6?.Stop(); } catch (SocketException) { }
            }
        }
    }
}
