/*
 * Resolves the base address for quota lookups and defines the error raised when the upstream
 * service fails. Configure checks a caller-supplied HTTP(S) address and stores it. BaseUrl prefers
 * the account-center address when one is configured, then the stored address, then
 * MiravikInfo.Domain.
 */
using System;
using Miravik.Common;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;

namespace MelraTec.Component
{
    /// <summary>
    /// 定额查询固定连接 Ere.Api。该地址由系统公共配置 MiravikInfo 统一给出，
    /// 避免测试/正式切换依赖单机成本配置文件或工作簿名称。
    /// </summary>
    public static class QuotaApiEndpoint
    {
        /// <summary>
        /// Stays null until Configure succeeds; it is read and written through Volatile so other
        /// threads see the latest value.
        /// </summary>
        private static string _configuredServiceUrl;

        /// <summary>登录中心部署按环境设置的成本服务基础地址。</summary>
        public static void Configure(string serviceUrl)
        {
            string value = (serviceUrl ?? String.Empty).Trim().TrimEnd('/');
            Uri parsed;
            bool valid = Uri.TryCreate(value, UriKind.Absolute, out parsed)
                && (parsed.Scheme == Uri.UriSchemeHttp || parsed.Scheme == Uri.UriSchemeHttps)
                && value.IndexOf('\\') < 0
                && value.IndexOf('%') < 0
                && !value.Any(Char.IsControl)
                && parsed.UserInfo.Length == 0
                && parsed.AbsolutePath.IndexOf("//", StringComparison.Ordinal) < 0
                && parsed.Query.Length == 0 && parsed.Fragment.Length == 0;
            if (!valid)
                throw new ArgumentException("定额服务地址必须是有效的 HTTP(S) 应用地址。", "serviceUrl");
            Volatile.Write(
                ref _configuredServiceUrl,
                parsed.GetLeftPart(UriPartial.Path).TrimEnd('/'));
        }

        internal static string BaseUrl
        {
            get
            {
                // When the account center is set, it overrides any address passed to Configure.
                if (BrowserIdentityPolicy.IsAccountCenterConfigured)
                {
                    Uri accountCenter;
                    if (!BrowserIdentityPolicy.TryGetBaseUri(
                            MiravikInfo.BrowserAuthBaseUrl,
                            BrowserIdentityPolicy.AllowLocalHttpTest,
                            out accountCenter))
                    {
                        // An invalid account-center address throws instead of falling back to
                        // another source.
                        throw new InvalidOperationException("统一登录中心地址无效，定额查询已停止。");
                    }
                    return accountCenter.AbsoluteUri.TrimEnd('/');
                }
                string configured = Volatile.Read(ref _configuredServiceUrl);
                // If Configure never succeeded, the trimmed domain is used, and the result can be
                // empty.
                return configured ?? (MiravikInfo.Domain ?? String.Empty).Trim().TrimEnd('/');
            }
        }
    }

    /// <summary>
    /// 上游不可用时的内部失败信号。用户面文案只在上层组件选择；
    /// 这些类型和 HTTP 细节不用于直接展示。
    /// </summary>
    internal sealed class QuotaApiException : Exception
    {
        /// <summary>
        /// The status code is kept so upper layers can choose the message shown to users.
        /// </summary>
        internal QuotaApiException(string message, System.Net.HttpStatusCode statusCode)
            : base(message) { StatusCode = statusCode; }

        internal System.Net.HttpStatusCode StatusCode { get; private set; }
    }
}
