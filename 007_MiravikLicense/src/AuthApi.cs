/*
 * Calls one account-server handler to refresh sessions, check a single function permission and
 * fetch a product's permission set, all through one shared HttpClient. Refresh first checks the
 * session against the configured account center, then hands OIDC sessions to NativeOidcAuthClient
 * and posts the refresh token as JSON for the rest. Permission calls send the access token as a
 * Bearer header. The permission check throws on any HTTP or format failure. The two permission
 * fetchers send the same request and differ only in failure handling: one throws with the response
 * body, the other logs a shortened body and returns null.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Miravik.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Miravik.License
{
    /// <summary>
    /// Static client for the account server's unified auth handler. All calls share one HttpClient
    /// and one base address built from MiravikInfo.Domain.
    /// </summary>
    public static class AuthApi
    {
        // HttpClient 是线程安全的，整个应用共享一个实例可避免 socket 耗尽
        private static readonly HttpClient Http = new HttpClient();

        /// <summary>
        /// Rebuilt on every access, with trailing slashes trimmed, so a domain ending in '/' still
        /// joins the handler path with a single slash.
        /// </summary>
        private static string BaseUrl => MiravikInfo.Domain.TrimEnd('/')
            + "/serve/UnifiedAuthHandler.ashx";

        /// <param name="previous">包含 RefreshToken、授权协议等状态的本机会话</param>
        public static Task<Token> RefreshAsync(Token previous)
        {
            // A missing session or blank refresh token ends with a completed null task and sends
            // no request.
            if (previous == null || string.IsNullOrWhiteSpace(previous.RefreshToken))
                return Task.FromResult<Token>(null);

            // When an account center is configured, a session belonging to another center is
            // refused rather than refreshed.
            if (BrowserIdentityPolicy.IsAccountCenterConfigured
                && !NativeSessionPolicy.IsCurrentCenter(previous))
                return Task.FromResult<Token>(null);

            // Protocol names are compared case-sensitively, so only the exact value "oidc" takes
            // the OIDC path; every other session goes to the string overload, which checks the
            // stored session again.
            if (!string.Equals(previous.AuthenticationProtocol, "oidc",
                StringComparison.Ordinal))
                return RefreshAsync(previous.RefreshToken);

            return NativeOidcAuthClient.RefreshAsync(previous);
        }

        public static async Task<Token> RefreshAsync(string refreshToken)
        {
            // Without the stored session, a previously selected center must
            // not be used even if caller-supplied token text matches.
            Token current = SecureStorage.Load<Token>(StorageKey.Token);
            // With an account center configured, the caller's token text is not enough: the stored
            // session must belong to the current center and hold exactly the same refresh token.
            if (BrowserIdentityPolicy.IsAccountCenterConfigured
                && (!NativeSessionPolicy.IsCurrentCenter(current)
                    || !string.Equals(current.RefreshToken, refreshToken,
                        StringComparison.Ordinal)))
                return null;

            // A stored OIDC session whose refresh token matches is refreshed by the OIDC client
            // instead of the handler's refresh action.
            if (current != null
                && string.Equals(current.AuthenticationProtocol, "oidc",
                    StringComparison.Ordinal)
                && string.Equals(current.RefreshToken, refreshToken, StringComparison.Ordinal))
                return await NativeOidcAuthClient.RefreshAsync(current)
                    .ConfigureAwait(false);

            var body = new StringContent(
                JsonConvert.SerializeObject(new { refresh_token = refreshToken }),
                Encoding.UTF8, "application/json");

            var url = BaseUrl + "?action=refresh";
            // Only a non-success status is turned into null; exceptions from the request itself
            // reach the caller.
            var resp = await Http.PostAsync(url, body);
            if (!resp.IsSuccessStatusCode)
            {
                LogHelper.Warn($"[AuthApi] RefreshAsync HTTP失败: {(int)resp.StatusCode}");
                return null;
            }

            var json = await resp.Content.ReadAsStringAsync();
            Token token = null;
            try
            {
                token = JsonConvert.DeserializeObject<Token>(json);
            }
            catch (Exception ex)
            {
                LogHelper.Warn("[AuthApi] RefreshAsync 响应格式无效: " + ex.GetType().Name);
                return null;
            }

            // An expiry parsed as UTC is shifted to local time; Local or Unspecified values are
            // left as parsed.
            if (token != null && token.ExpiresAt.Kind == DateTimeKind.Utc)
                token.ExpiresAt = token.ExpiresAt.ToLocalTime();

            return token;
        }

        public static Task<bool> CheckPermissionAsync(string accessToken, string functionCode)
        {
            return CheckPermissionAsync(accessToken, functionCode, License.CurrentProductKey);
        }

        public static async Task<bool> CheckPermissionAsync(string accessToken, string functionCode, StorageKey productKey)
        {
            // The product parameter is the enum member name in lower case.
            var productCode = productKey.ToString().ToLower();
            // A null function code is sent as an empty func value.
            var func = Uri.EscapeDataString(functionCode ?? String.Empty);
            var product = Uri.EscapeDataString(productCode);
            var req = new HttpRequestMessage(HttpMethod.Get,
                BaseUrl + "?action=checkpermission&func=" + func + "&product=" + product + "&strictPermission=1");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

            var resp = await Http.SendAsync(req);
            // The body is read before the status check so the exception message can include it.
            var json = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
            {
                throw new Exception(String.Format(
                    "CheckPermission failed: {0} {1}", (int)resp.StatusCode, json));
            }

            JObject root;
            try
            {
                root = JObject.Parse(json);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("CheckPermission 响应不是有效 JSON。", ex);
            }

            var hasPermission = root["hasPermission"];
            // A missing field or a non-boolean value, such as the string "true", is an error
            // rather than a false result.
            if (hasPermission == null || hasPermission.Type != JTokenType.Boolean)
                throw new InvalidOperationException("CheckPermission 响应缺少 hasPermission 布尔字段。");

            return hasPermission.Value<bool>();
        }

        /// <summary>
        /// 拉取权限，失败时抛出包含响应内容的异常（旧接口兼容）。
        /// </summary>
        public static async Task<MiravikAuthority> GetAndStorePermissionsAsyncWithError(
            string accessToken, string productCode)
        {
            var base_ = BaseUrl;
            var url = base_ + "?action=getpermissions&product=" + productCode + "&strictExpire=1";
            var req1 = new HttpRequestMessage(HttpMethod.Get, url);
            req1.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

            var resp = await Http.SendAsync(req1);
            var json = await resp.Content.ReadAsStringAsync();
            // The raw response body becomes the exception message.
            if (!resp.IsSuccessStatusCode)
                throw new Exception(json);

            // Malformed JSON throws from here; a body of "null" returns a null authority.
            var liceInfo = JsonConvert.DeserializeObject<MiravikAuthority>(json);
            AuthorityDiagnostics.LogAfterApiDeserialize(productCode, json, liceInfo);
            return liceInfo;
        }

        public static async Task<MiravikAuthority> GetAndStorePermissionsAsync(string accessToken, string productCode)
        {
            var base_ = BaseUrl;
            var url = base_ + "?action=getpermissions&product=" + productCode + "&strictExpire=1";
            var req1 = new HttpRequestMessage(HttpMethod.Get, url);
            req1.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

            var resp = await Http.SendAsync(req1);
            var json = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
            {
                // Only the first 300 characters of the body are logged, for example 300 of a
                // 1000-character error page.
                string preview = string.IsNullOrEmpty(json) ? "(empty)"
                    : (json.Length <= 300 ? json : json.Substring(0, 300));
                LogHelper.Warn($"[AuthApi] GetAndStorePermissionsAsync 失败 product={productCode} HTTP={(int)resp.StatusCode} body={preview}");
                return null;
            }

            var liceInfo = JsonConvert.DeserializeObject<MiravikAuthority>(json);
            AuthorityDiagnostics.LogAfterApiDeserialize(productCode, json, liceInfo);
            // The success summary is logged only in test mode, where a count of -1 means the
            // authority or its list was null.
            if (AiDiagnostics.IsTestMode())
                LogHelper.Debug($"[AuthApi] GetAndStorePermissionsAsync success product={productCode} GroupCode={liceInfo?.GroupCode ?? "(null)"} GroupName={liceInfo?.GroupName ?? "(null)"} Authoritys.Count={liceInfo?.Authoritys?.Count ?? -1}");
            return liceInfo;
        }

        public class Credentials
        {
            public string Username { get; set; }
            public string Password { get; set; }
        }
    }
}
