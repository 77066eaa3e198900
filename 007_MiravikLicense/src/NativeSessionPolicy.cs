/*
 * Decides whether a stored token counts as a valid login and when its expiry may change.
 * Shared-account tokens are delegated to DesktopAccountBridge, and while shared use is active
 * every other token is rejected. OIDC tokens must come from the active account center and hold a
 * live session; other tokens pass only when no account center is configured.
 */
using System;

namespace Miravik.License
{
    /// <summary>双会话产品共享的登录策略</summary>
    public static class NativeSessionPolicy
    {
        public const string ActivitySessionPolicy = "activity-v1";

        /// <summary>
        /// Expiry may change only between tokens with the same session policy. The new session end
        /// must be no later than the old one, unless the policy is activity-v1, which also allows
        /// an extension.
        /// </summary>
        internal static bool AllowsExpiryChange(Token previous, Token next)
        {
            if (previous != null && next != null
                    && string.Equals(previous.SessionPolicy, next.SessionPolicy, StringComparison.Ordinal))
                return (next.SessionExpiresUtc.HasValue && previous.SessionExpiresUtc.HasValue
                        && next.SessionExpiresUtc.Value <= previous.SessionExpiresUtc.Value)
                    || next.SessionPolicy == ActivitySessionPolicy;

            return false;
        }

        public static bool IsNative(Token token) =>
            string.Equals(token?.AuthenticationProtocol, "oidc", StringComparison.Ordinal);

        public static bool IsCurrentCenter(Token token)
        {
            return IsNative(token)
                && BrowserIdentityHandoff.TryGetAuthBase(out var activeBase)
                && Miravik.Common.BrowserIdentityPolicy.TryGetBaseUri(
                    token.OidcIssuer, Miravik.Common.BrowserIdentityPolicy.AllowLocalHttpTest,
                    out var issuerBase)
                && Miravik.Common.BrowserIdentityPolicy.SameApplication(activeBase, issuerBase);
        }

        public static bool HasValidIdentity(Token token) => HasValidCredential(token);

        /// <summary>
        /// Checks run in order: a shared token must match the live identity, shared mode then
        /// rejects every other token, and a missing access token fails. An expired native token
        /// still passes if it has a refresh token and its absolute session end is in the future.
        /// </summary>
        internal static bool HasValidCredential(Token token)
        {
            if (DesktopAccountBridge.IsShared(token))
                return DesktopAccountBridge.Matches(token);
            if (DesktopAccountBridge.UseSharedAccount)
                return false;
            if (token == null || string.IsNullOrWhiteSpace(token.AccessToken))
                return false;
            if (!IsNative(token))
                return !Miravik.Common.BrowserIdentityPolicy.IsAccountCenterConfigured;
            return IsCurrentCenter(token)
                && !string.IsNullOrWhiteSpace(token.OidcSubject)
                && token.RememberSession.HasValue
                && token.SessionExpiresUtc.HasValue
                && token.SessionExpiresUtc.Value > DateTimeOffset.UtcNow
                && (!token.IsExpired || !string.IsNullOrWhiteSpace(token.RefreshToken));
        }

        /// <summary>
        /// Only native tokens can report absolute expiry; a native token without SessionExpiresUtc
        /// is not expired here.
        /// </summary>
        public static bool IsAbsoluteSessionExpired(Token token) =>
            IsNative(token)
                ? token.SessionExpiresUtc.HasValue && token.SessionExpiresUtc.Value <= DateTimeOffset.UtcNow
                : false;

        /// <summary>
        /// Replacement is allowed when the user asked to select an account or there is no valid
        /// identity. Otherwise both tokens must be native and share a subject equal to the current
        /// user's id, so an interactive login cannot switch to another account.
        /// </summary>
        public static bool AllowsInteractiveReplacement(
            Token before, UserInfo beforeUser, Token next, bool selectAccount)
        {
            if (selectAccount || !HasValidIdentity(before)) return true;
            return beforeUser != null && IsNative(before) && IsNative(next)
                && string.Equals(
                    before.OidcSubject,
                    beforeUser.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    StringComparison.Ordinal)
                && string.Equals(before.OidcSubject, next.OidcSubject, StringComparison.Ordinal);
        }
    }
}
