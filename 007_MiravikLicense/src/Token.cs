/*
 * Session model holding access and refresh tokens, their absolute expiry and related session
 * metadata. Only the first three members have camelCase JSON names; the rest use their property
 * names. IsExpired compares DateTime.Now with ExpiresAt without regard to DateTime.Kind, so
 * ExpiresAt must hold local time. An unset ExpiresAt (DateTime.MinValue) always reads as expired.
 */
using System;
using Newtonsoft.Json;

namespace Miravik.License
{
    /// <summary>
    /// Token存储模型
    /// </summary>
    public class Token
    {
        /// <summary>
        /// 访问令牌
        /// </summary>
        [JsonProperty("accessToken")]
        public string AccessToken { get; set; }

        /// <summary>
        /// 刷新令牌
        /// </summary>
        [JsonProperty("refreshToken")]
        public string RefreshToken { get; set; }

        /// <summary>
        /// 过期时间（绝对时间）
        /// </summary>
        [JsonProperty("expiresAt")]
        public DateTime ExpiresAt { get; set; }

        /// <summary>
        /// 认证协议。
        /// </summary>
        public string AuthenticationProtocol { get; set; }

        /// <summary>
        /// OIDC Issuer。
        /// </summary>
        public string OidcIssuer { get; set; }

        /// <summary>
        /// OIDC Subject。
        /// </summary>
        public string OidcSubject { get; set; }

        /// <summary>
        /// This is separate from ExpiresAt and stays null when not set, unlike the non-nullable
        /// members.
        /// </summary>
        public DateTimeOffset? SessionExpiresUtc { get; set; }

        public bool? RememberSession { get; set; }

        public string SessionPolicy { get; set; }

        public string DesktopGroupId { get; set; }

        public string DesktopDeviceId { get; set; }

        /// <summary>
        /// When the JSON omits this or the two flags below, they load as 0 and false.
        /// </summary>
        public long DesktopGeneration { get; set; }

        public bool DesktopIsLoggedIn { get; set; }

        public bool DesktopProfileReady { get; set; }

        /// <summary>
        /// 是否已过期
        /// </summary>
        public bool IsExpired => DateTime.Now >= ExpiresAt;
    }
}
