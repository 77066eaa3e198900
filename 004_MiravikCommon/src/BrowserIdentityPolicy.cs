/*
 * Checks and builds the addresses used by a browser sign-in flow: a configured base address,
 * business pages under it, the login link, and a handoff address that carries a ticket fragment.
 * TryGetBaseUri is the gate for every base address. It rejects user info, query, fragment, percent
 * escapes, backslashes, control characters and doubled slashes, and it allows plain HTTP only when
 * the test switch is on and the host is local. Its result always ends in one slash, so the
 * relative resolutions in the later methods append below the base path. Origin checks compare
 * scheme, IDN host and port.
 */
using System;
using System.Net;
using System.Text.RegularExpressions;

namespace Miravik.Common
{
    /// <summary>浏览器身份与应用包装的共享安全策略。</summary>
    public static class BrowserIdentityPolicy
    {
        public const string DefaultAccountCenterUrl = "https://www.miravik.com/app";
        /// <summary>
        /// The whole fragment must be exactly ticket= followed by 32 to 256 letters, digits,
        /// underscores or hyphens. \A and \z anchor it, so a trailing newline or any extra
        /// parameter fails.
        /// </summary>
        private static readonly Regex TicketFragment = new Regex(@"\Aticket=[A-Za-z0-9_-]{32,256}\z",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// The variable is read again on every access, and only the exact value 1 enables the
        /// switch.
        /// </summary>
        public static bool AllowLocalHttpTest => string.Equals(
            Environment.GetEnvironmentVariable("MIRAVIK_ALLOW_INSECURE_ACCOUNT_TEST"), "1", StringComparison.Ordinal);

        public static bool IsAccountCenterConfigured => true;

        /// <summary>
        /// An unset variable falls back to legacyDefault. A set but invalid value yields an empty
        /// string, so a bad value never silently becomes the default. A valid value comes back
        /// without its trailing slash.
        /// </summary>
        public static string GetConfiguredPlatformBaseUrl(string legacyDefault)
        {
            var configured = Environment.GetEnvironmentVariable("MIRAVIK_BROWSER_AUTH_BASE_URL");
            if (configured == null) return legacyDefault;
            return TryGetBaseUri(configured, AllowLocalHttpTest, out var uri) ? uri.AbsoluteUri.TrimEnd('/') : string.Empty;
        }

        public static bool TryGetBaseUri(string raw, bool allowLocalHttpTest, out Uri uri)
        {
            uri = null;
            // Percent signs are refused before parsing, so no encoded slash, dot or control
            // character can reach the path checks below.
            if (string.IsNullOrWhiteSpace(raw) || raw.IndexOf('\\') >= 0 || raw.IndexOf('%') >= 0 ||
                HasControlCharacter(raw) || !Uri.TryCreate(raw.Trim(), UriKind.Absolute, out uri)) return false;
            if (!string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) ||
                !string.IsNullOrEmpty(uri.Fragment) || uri.AbsolutePath.IndexOf('%') >= 0 || uri.AbsolutePath.IndexOf("//", StringComparison.Ordinal) >= 0)
            { uri = null; return false; }
            // HTTPS always passes. HTTP passes only when allowLocalHttpTest is true and
            // IsLocalAddress accepts the host.
            if (uri.Scheme != Uri.UriSchemeHttps && !(uri.Scheme == Uri.UriSchemeHttp && allowLocalHttpTest && IsLocalAddress(uri)))
            { uri = null; return false; }
            // Keeps only scheme, authority and path and forces one trailing slash, so /app and
            // /app/ both become /app/. Without the slash, resolving a relative name would replace
            // the last segment instead of appending to it.
            uri = new Uri(uri.GetLeftPart(UriPartial.Path).TrimEnd('/') + "/");
            return true;
        }

        public static bool SameApplication(Uri expected, Uri actual)
        {
            // Paths are compared ignoring case and trailing slashes, so /App/ matches /app.
            return SameOrigin(expected, actual) && string.Equals(expected.AbsolutePath.TrimEnd('/'),
                actual.AbsolutePath.TrimEnd('/'), StringComparison.OrdinalIgnoreCase);
        }

        public static bool SameOrigin(Uri expected, Uri actual)
        {
            // A null on either side gives false. IdnHost compares the ASCII form of the host, and
            // Port is the effective port, so an explicit default port equals an omitted one.
            return expected != null && actual != null && string.Equals(expected.Scheme, actual.Scheme, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(expected.IdnHost, actual.IdnHost, StringComparison.OrdinalIgnoreCase) && expected.Port == actual.Port;
        }

        public static Uri GetBusinessPageUri(Uri baseUri, string relativePath)
        {
            // The string checks refuse anything that would make the path rooted, absolute,
            // queried, escaped or over 512 characters. The segment loop then refuses dot segments,
            // and the check after resolution refuses any result that still lands outside baseUri.
            if (baseUri == null || string.IsNullOrWhiteSpace(relativePath) || relativePath.Length > 512 || relativePath.StartsWith("/", StringComparison.Ordinal) ||
                relativePath.IndexOf(':') >= 0 || relativePath.IndexOf('\\') >= 0 || relativePath.IndexOf('?') >= 0 ||
                relativePath.IndexOf('#') >= 0 || relativePath.IndexOf('%') >= 0 || HasControlCharacter(relativePath))
                throw new ArgumentException("业务页面地址必须是本应用下的相对路径。", nameof(relativePath));
            foreach (var segment in relativePath.Split('/')) if (segment == "." || segment == "..")
                throw new ArgumentException("业务页面地址不能包含路径跳转。", nameof(relativePath));
            var uri = new Uri(baseUri, relativePath);
            if (!SameOrigin(baseUri, uri) || !baseUri.IsBaseOf(uri))
                throw new ArgumentException("业务页面不属于当前登录应用。", nameof(relativePath));
            return uri;
        }

        public static Uri GetLoginUri(Uri baseUri, Uri returnUri)
        {
            // EscapeDataString encodes the whole return address, so its own ?, & and # characters
            // stay inside the returnUrl value.
            return new Uri(new Uri(baseUri, "account/login.html").AbsoluteUri + "?returnUrl=" + Uri.EscapeDataString(returnUri.AbsoluteUri));
        }

        public static bool TryValidateHandoffUri(Uri authBase, string raw, int expiresIn, out Uri handoffUri)
        {
            handoffUri = null;
            // expiresIn must be 1 to 60 inclusive, and raw must be 1 to 2048 characters long. On
            // every false return handoffUri is null.
            if (authBase == null || expiresIn < 1 || expiresIn > 60 || string.IsNullOrEmpty(raw) || raw.Length > 2048 ||
                raw.IndexOf('\\') >= 0 || HasControlCharacter(raw) || !Uri.TryCreate(raw, UriKind.Absolute, out handoffUri)) return false;
            var expectedPath = new Uri(authBase, "account/handoff.html");
            if (!SameOrigin(expectedPath, handoffUri) || !string.IsNullOrEmpty(handoffUri.UserInfo) ||
                !string.Equals(expectedPath.AbsolutePath, handoffUri.AbsolutePath, StringComparison.OrdinalIgnoreCase) ||
                !string.IsNullOrEmpty(handoffUri.Query) || !TicketFragment.IsMatch(handoffUri.Fragment.TrimStart('#')))
            { handoffUri = null; return false; }
            return true;
        }

        public static bool IsAccountPage(Uri authBase, string raw)
        {
            // Only the login and handoff pages under authBase count. The path is matched
            // case-insensitively, and any query or fragment is ignored. A null authBase or an
            // unparsable raw gives false.
            if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri) || !SameOrigin(authBase, uri) || !string.IsNullOrEmpty(uri.UserInfo))
                return false;
            return string.Equals(uri.AbsolutePath, new Uri(authBase, "account/login.html").AbsolutePath, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(uri.AbsolutePath, new Uri(authBase, "account/handoff.html").AbsolutePath, StringComparison.OrdinalIgnoreCase);
        }

        public static string GetSafeDiagnosticUrl(string raw)
        {
            if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri)) return "(invalid url)";
            // File URIs yield their local path, and schemes other than HTTP or HTTPS yield a
            // placeholder.
            if (uri.IsFile) return uri.LocalPath;
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return "(unsupported scheme)";
            // Drops user name, password, query and fragment but keeps host, port and path.
            return new UriBuilder(uri) { UserName = string.Empty, Password = string.Empty, Query = string.Empty, Fragment = string.Empty }.Uri.AbsoluteUri;
        }

        private static bool HasControlCharacter(string value)
        {
            foreach (var character in value) if (char.IsControl(character)) return true;
            return false;
        }

        private static bool IsLocalAddress(Uri uri)
        {
            if (uri.IsLoopback) return true;
            if (!IPAddress.TryParse(uri.DnsSafeHost, out var address)) return false;
            var b = address.GetAddressBytes();
            // Besides loopback names, only literal IPv4 addresses in 10.x.x.x, 172.16–31.x.x and
            // 192.168.x.x pass. Other host names and non-loopback IPv6 addresses fail.
            return b.Length == 4 && (b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168));
        }
    }
}
