/*
 * Carries the token and user profile produced by native OIDC sign-in; both setters are internal,
 * so only this assembly can fill them.
 */
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using Duende.IdentityModel;
using Duende.IdentityModel.OidcClient;
using Duende.IdentityModel.OidcClient.Browser;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Miravik.Common;
using Miravik.Model;

namespace Miravik.License
{
    public sealed class NativeOidcAuthentication
    {
        public Token Token { get; internal set; }
        public UserInfo User { get; internal set; }
    }
}
