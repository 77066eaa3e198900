/*
 * Checks that, with no signed-in user, the licence gate refuses a feature code by every route:
 * session permission queries, authority preparation, the cached-permission fallback, the one-shot
 * refresh of a missing permission, and the role checks.
 */
using System.Linq;
using System.Threading.Tasks;
using Miravik.License;
using Xunit;
using Lic = Miravik.License.License;

namespace Miravik.Tests.MiravikLicense
{
    [Collection("MiravikLicense")]
    public class FeatureGateTests
    {
        private readonly AuthStandIn _server;

        public FeatureGateTests(AuthStandIn server) => _server = server;

        [Theory]
        [InlineData(StorageKey.Miravik, "一键美化")]
        public void FeatureGate_RefusesEveryFeatureCode(StorageKey product, string code)
        {
            // productKey is static state shared across the collection, so each test sets it before
            // the gate reads it.
            Lic.productKey = product;

            Assert.False(UserSession.IsLoggedIn);
            Assert.False(UserSession.HasPermission(code));
            Assert.False(UserSession.HasLifetimePermission(code));
            Assert.Equal(AuthorityPrepareResult.NotLoggedIn, Lic.PrepareAuthorityForPermissionCheck());
            Assert.False(Lic.TryUseCachedPermissionWhenAuthorityUnavailable(code));
            // Only Granted is ruled out; the refusal may come back as any other result.
            Assert.NotEqual(MissingPermissionRefreshResult.Granted, Lic.TryRefreshMissingPermissionOnce(code, "Test/NoPermission"));
            Assert.False(UserSession.HasRole(UserRole.Administrator));
            Assert.False(UserSession.IsDataMaintainer);
        }

    }
}
