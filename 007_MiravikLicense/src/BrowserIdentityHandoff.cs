/*
 * Turns the desktop app's signed-in session into a one-time browser link. It picks an auth base
 * address, gets a current access token, and posts the target page to the server's handoff
 * endpoint. If the server's answer checks out, it returns the handoff URL. The public entry points
 * work out the target and the auth base. PrepareAsync then takes either the shared desktop-account
 * path (PrepareDesktopAsync) or the locally stored session path. Any rejected response, malformed
 * payload or caught error ends in Fallback, and each call builds its own HttpClient and rereads
 * account state.
 */
using Miravik.Common;
using Miravik.DesktopAccount;

using Miravik.Model;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using System;
using System.Net;

using System.Net.Http;

using System.Text;

using System.Threading.Tasks;



namespace Miravik.License;



/// <summary>



/// 将本地软件的有效 OIDC 会话交给服务端换取一次性浏览器签名 Cookie。



/// 任何失败都回退到普通官网/统一登录页，不向登录页追加长期 Token。



/// </summary>



public static class BrowserIdentityHandoff



{



    /// <summary>
    /// Throws only when the website address fails the base-URI policy. If the auth base is missing
    /// or mismatched, the site opens directly without a handoff. Because requireLogin is false, any
    /// failure lands on the site itself rather than on a login page.
    /// </summary>
    public static async Task<BrowserIdentityLaunch> PrepareWebsiteAsync()



    {



        if (!BrowserIdentityPolicy.TryGetBaseUri(



            MiravikInfo.WebsiteUrl,



            BrowserIdentityPolicy.AllowLocalHttpTest,



            out Uri websiteUri))



        {



            throw new InvalidOperationException("公开官网地址无效，生产入口必须使用 HTTPS。");



        }



        if (!TryGetAuthBase(out Uri authBase))



        {



            return Direct(websiteUri, false);



        }



        return await PrepareAsync(authBase, websiteUri, false).ConfigureAwait(false);



    }



    /// <summary>
    /// Convenience overload for the non-embedded case.
    /// </summary>
    public static Task<BrowserIdentityLaunch> PrepareBusinessPageAsync(string relativePath)



    {



        return PrepareBusinessPageAsync(relativePath, false);



    }



    public static async Task<BrowserIdentityLaunch> PrepareBusinessPageAsync(



        string relativePath,



        bool embedded)



    {



        // Business pages need the auth service, so a missing auth base is an error here rather
        // than a direct link as in PrepareWebsiteAsync.
        if (!TryGetAuthBase(out Uri authBase))



        {



            throw new InvalidOperationException(



                "统一网页登录服务未配置。请使用已配置的 HTTPS 业务入口，或先配置本地测试环境。");



        }



        Uri target = BrowserIdentityPolicy.GetBusinessPageUri(authBase, relativePath);



        if (embedded)



        {



            // Setting Query replaces any query string the business page URI already had, so the
            // result carries exactly embed=1. The embedded flag is also sent separately in the
            // handoff request body.
            target = new UriBuilder(target) { Query = "embed=1" }.Uri;



        }



        return await PrepareAsync(authBase, target, true, embedded).ConfigureAwait(false);



    }



    /// <summary>
    /// Succeeds only when both BrowserAuthBaseUrl and Domain pass the base-URI policy and
    /// SameApplication judges them to match. On failure authBase stays null, so callers must check
    /// the return value before using it.
    /// </summary>
    public static bool TryGetAuthBase(out Uri authBase)



    {



        authBase = null;



        if (!BrowserIdentityPolicy.TryGetBaseUri(



                MiravikInfo.BrowserAuthBaseUrl,



                BrowserIdentityPolicy.AllowLocalHttpTest,



                out Uri configuredAuth) ||



            !BrowserIdentityPolicy.TryGetBaseUri(



                MiravikInfo.Domain,



                BrowserIdentityPolicy.AllowLocalHttpTest,



                out Uri thumbprintAuth) ||



            !BrowserIdentityPolicy.SameApplication(configuredAuth, thumbprintAuth))



        {



            return false;



        }



        authBase = configuredAuth;



        return true;



    }



    /// <summary>
    /// requireLogin decides what every fallback returns: the login page for the target when true,
    /// or the plain target when false.
    /// </summary>
    private static async Task<BrowserIdentityLaunch> PrepareAsync(



        Uri authBase,



        Uri target,



        bool requireLogin,



        bool embedded = false)



    {



        // In shared-account mode the token comes from the desktop account bridge instead of local
        // secure storage.
        if (DesktopAccountBridge.UseSharedAccount)



        {



            StorageKey sharedLicenseKey = License.CurrentProductKey;



            // The identity is captured before the token is fetched so the token can be matched
            // against it. PrepareDesktopAsync compares it with a fresh synchronization after the
            // server replies.
            DesktopIdentity beforeOuterLogin =



                DesktopAccountBridge.Synchronize(sharedLicenseKey);



            if (!beforeOuterLogin.IsAvailable || !beforeOuterLogin.IsLoggedIn)



            {



                return Fallback(authBase, target, requireLogin);



            }



            DesktopAccountResult sharedToken = await DesktopAccountBridge



                .OnlineTokenAsync(sharedLicenseKey).ConfigureAwait(false);



            // A token that failed, or that belongs to a different account than the synchronized
            // identity, is not used for the handoff.
            if (!sharedToken.Success || !beforeOuterLogin.SameAccount(sharedToken.Identity))



            {



                return Fallback(authBase, target, requireLogin);



            }



            return await PrepareDesktopAsync(



                authBase,



                target,



                requireLogin,



                embedded,



                beforeOuterLogin,



                sharedToken.AccessToken).ConfigureAwait(false);



        }



        StorageKey licenseKey = License.CurrentProductKey;



        StoredSession session = SecureStorage.LoadSession(licenseKey);



        Token token = session.Token;



        // A session without a valid identity or with a user id of zero or less has nothing to hand
        // off.
        if (!NativeSessionPolicy.HasValidIdentity(token) || session.UserId <= 0)



        {



            return Fallback(authBase, target, requireLogin);



        }



        try



        {



            if (token.IsExpired)



            {



                // Only an already expired token is refreshed up front; otherwise the stored token
                // is sent as is.
                token = await TokenRefreshCoordinator.RefreshMembershipTokenAsync(



                    licenseKey,



                    session.UserId,



                    token).ConfigureAwait(false);



            }



            // Re-checked because a refresh may return an invalid or still expired token.
            if (!NativeSessionPolicy.HasValidIdentity(token) || token.IsExpired)



            {



                return Fallback(authBase, target, requireLogin);



            }



            // 先刷新再检查 activity：本地清理任务会按 activity 删除 Token，



            // 这里提前暂停后才不会刚刷出来就被本地服务直接作废。
            token = await NativeOidcAuthClient.RecordActivityAsync(



                token, licenseKey, session.UserId).ConfigureAwait(false);



            // At most two requests are made. A 401 on the first attempt triggers a forced refresh
            // (the trailing true argument) and one retry. A 401 on the second attempt, or a
            // refresh that returns null, falls through to the 401/403 fallback below.
            for (int attempt = 0; attempt < 2; attempt++)



            {



                // Redirects are not followed, so a redirect status counts as non-success, and
                // cookies are not kept by this client. A response body over 16 KiB throws
                // HttpRequestException, which is caught below.
                using (HttpClientHandler handler = new HttpClientHandler



                {



                    AllowAutoRedirect = false,



                    UseCookies = false



                })



                using (HttpClient client = new HttpClient(handler)



                {



                    Timeout = TimeSpan.FromSeconds(10),



                    MaxResponseContentBufferSize = 16 * 1024



                })



                using (HttpRequestMessage request = new HttpRequestMessage(



                    HttpMethod.Post,



                    new Uri(authBase, "api/account/handoff")))



                {



                    // The token sent here is the one compared with storage after a successful
                    // response.
                    request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(



                        "Bearer",



                        token.AccessToken);



                    request.Content = new StringContent(



                        new JObject



                        {



                            ["returnUrl"] = target.AbsoluteUri,



                            ["embedded"] = embedded



                        }.ToString(),



                        Encoding.UTF8,



                        "application/json");



                    using (HttpResponseMessage response = await client



                        .SendAsync(request).ConfigureAwait(false))



                    {



                        if (response.StatusCode == HttpStatusCode.Unauthorized && attempt == 0)



                        {



                            Token refreshed = await TokenRefreshCoordinator



                                .RefreshMembershipTokenAsync(licenseKey, session.UserId, token, true)



                                .ConfigureAwait(false);



                            if (refreshed != null)



                            {



                                token = refreshed;



                                continue;



                            }



                        }



                        if (response.StatusCode == HttpStatusCode.Unauthorized ||



                            response.StatusCode == HttpStatusCode.Forbidden)



                        {



                            return Fallback(authBase, target, requireLogin);



                        }



                        if (!response.IsSuccessStatusCode)



                        {



                            // Only the numeric status is logged, for example HTTP=503.
                            LogHelper.Warn("[BrowserIdentity] 交接接口不可用，HTTP=" +



                                           ((int)response.StatusCode));



                            return Fallback(authBase, target, requireLogin);



                        }



                        // A body that is not a JSON object throws a JsonException subtype, which
                        // the catch below turns into a fallback.
                        JObject envelope = JObject.Parse(await response.Content



                            .ReadAsStringAsync().ConfigureAwait(false));



                        JObject data = envelope["data"] as JObject;



                        JToken expires = data?["expiresIn"];



                        // Each field is type-checked before it is read. For example, success given
                        // as the string "true", or expiresIn given as 300.0, fails here. The URL
                        // and its lifetime are then judged by TryValidateHandoffUri against
                        // authBase.
                        if (envelope["success"]?.Type != JTokenType.Boolean ||



                            !envelope.Value<bool>("success") || expires == null ||



                            expires.Type != JTokenType.Integer ||



                            data["handoffUrl"]?.Type != JTokenType.String ||



                            !BrowserIdentityPolicy.TryValidateHandoffUri(



                                authBase,



                                data.Value<string>("handoffUrl"),



                                expires.Value<int>(),



                                out Uri handoffUri))



                        {



                            return Fallback(authBase, target, requireLogin);



                        }



                        // The handoff is used only if storage still holds the same access token
                        // that was sent, compared ordinally. If the stored token changed during
                        // the request, the result falls back.
                        Token storedToken = SecureStorage.Load<Token>(StorageKey.Token);



                        if (storedToken == null ||



                            !string.Equals(



                                storedToken.AccessToken,



                                token.AccessToken,



                                StringComparison.Ordinal))



                        {



                            return Fallback(authBase, target, requireLogin);



                        }



                        return new BrowserIdentityLaunch



                        {



                            Address = handoffUri,



                            UsesHandoff = true



                        };



                    }



                }



            }



            return Fallback(authBase, target, requireLogin);



        }



        catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException || ex is JsonException ||



                                   ex is FormatException || ex is OverflowException)



        {



            // The listed types cover network failures, the timeout, malformed JSON and bad
            // numbers; any other exception reaches the caller. Only the exception's type name is
            // logged.
            LogHelper.Warn("[BrowserIdentity] 交接未完成：" + ex.GetType().Name);



            return Fallback(authBase, target, requireLogin);



        }



    }



    /// <summary>
    /// Example: with requireLogin true, the caller gets the login URI that GetLoginUri builds from
    /// authBase and the target. With requireLogin false, it gets the target unchanged.
    /// </summary>
    private static BrowserIdentityLaunch Fallback(Uri authBase, Uri target, bool requireLogin)



    {



        return Direct(requireLogin ? BrowserIdentityPolicy.GetLoginUri(authBase, target) : target, requireLogin);



    }



    /// <summary>
    /// UsesHandoff keeps its default here; only a successful handoff sets it.
    /// </summary>
    private static BrowserIdentityLaunch Direct(Uri uri, bool requiresLogin)



    {



        return new BrowserIdentityLaunch



        {



            Address = uri,



            RequiresLogin = requiresLogin



        };



    }



    /// <summary>
    /// Shared-account version of the request in PrepareAsync. It makes a single attempt with a
    /// 15-second timeout and does not refresh on 401. Any non-success status, including 401 and
    /// 403, falls back.
    /// </summary>
    private static async Task<BrowserIdentityLaunch> PrepareDesktopAsync(



        Uri authBase,



        Uri target,



        bool requireLogin,



        bool embedded,



        DesktopIdentity identity,



        string accessToken)



    {



        using (HttpClient client = new HttpClient(new HttpClientHandler



        {



            AllowAutoRedirect = false,



            UseCookies = false



        })



        {



            Timeout = TimeSpan.FromSeconds(15),



            MaxResponseContentBufferSize = 16 * 1024



        })



        using (HttpRequestMessage request = new HttpRequestMessage(



            HttpMethod.Post,



            new Uri(authBase, "api/account/handoff")))



        {



            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(



                "Bearer", accessToken);



            request.Content = new StringContent(



                new JObject



                {



                    ["returnUrl"] = target.AbsoluteUri,



                    ["embedded"] = embedded



                }.ToString(), Encoding.UTF8, "application/json");



            try



            {



                using (HttpResponseMessage response = await client.SendAsync(request)



                    .ConfigureAwait(false))



                {



                    if (!response.IsSuccessStatusCode)



                    {



                        return Fallback(authBase, target, requireLogin);



                    }



                    JObject root = JObject.Parse(await response.Content.ReadAsStringAsync()



                        .ConfigureAwait(false));



                    JObject data = root["data"] as JObject;



                    // success must be exactly true, so a missing or null value fails. After the
                    // handoff URL is validated, the account is synchronized again, so a sign-out
                    // or account switch during the request discards the link.
                    if (root.Value<bool?>("success") != true ||



                        data?["expiresIn"]?.Type != JTokenType.Integer ||



                        !BrowserIdentityPolicy.TryValidateHandoffUri(



                            authBase,



                            data.Value<string>("handoffUrl"),



                            data.Value<int>("expiresIn"),



                            out Uri handoffUri) ||



                        !identity.SameAccount(DesktopAccountBridge.Synchronize(License.CurrentProductKey)))



                    {



                        return Fallback(authBase, target, requireLogin);



                    }



                    return new BrowserIdentityLaunch



                    {



                        Address = handoffUri,



                        UsesHandoff = true



                    };



                }



            }



            catch (Exception ex) when (ex is HttpRequestException ||



                                       ex is TaskCanceledException ||



                                       ex is JsonException)



            {



                // Only network, timeout and JSON failures become a fallback here, and nothing is
                // logged. Other exceptions, such as a bad expiresIn value, reach the caller.
                return Fallback(authBase, target, requireLogin);



            }



        }



    }



}
