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
        [InlineData(StorageKey.word, "公文排版")]
        [InlineData(StorageKey.Standard, "易造价查询")]
        [InlineData(StorageKey.Excel, "PPT美化")]
        [InlineData(StorageKey.Cost, "ybzhy")]
        public void FeatureGate_RefusesEveryFeatureCode(StorageKey product, string code)
        {
            Lic.productKey = product;

            Assert.False(UserSession.IsLoggedIn);
            Assert.False(UserSession.HasPermission(code));
            Assert.False(UserSession.HasLifetimePermission(code));
            Assert.Equal(AuthorityPrepareResult.NotLoggedIn, Lic.PrepareAuthorityForPermissionCheck());
            Assert.False(Lic.TryUseCachedPermissionWhenAuthorityUnavailable(code));
            Assert.NotEqual(MissingPermissionRefreshResult.Granted, Lic.TryRefreshMissingPermissionOnce(code, "Test/NoPermission"));
            Assert.False(UserSession.HasRole(UserRole.Administrator));
            Assert.False(UserSession.IsDataMaintainer);
        }

        [Fact]
        public async Task LicenceServer_GrantsNothing()
        {
            Assert.False(await AuthApi.CheckPermissionAsync("any-token", "一键美化", StorageKey.Miravik));

            MiravikAuthority authority = await AuthApi.GetAndStorePermissionsAsync("any-token", "cost");
            Assert.Equal("ZCYH", authority.GroupCode);
            Assert.Empty(authority.Authoritys);
            Assert.Null(await AuthApi.RefreshAsync("any-refresh-token"));
            Assert.True(_server.Saw(r => r.Contains("action=getpermissions&product=cost")));
        }

        [Fact]
        public void HostEnumNames_MapToTheirMeaning()
        {
            // Allow names stand only for Granted; the retry names for PendingOrFailed.
            Assert.Equal(MissingPermissionRefreshResult.Granted, MissingPermissionRefreshResult.Recovered);
            Assert.Equal(MissingPermissionRefreshResult.Granted, MissingPermissionRefreshResult.RefreshedHasPermission);
            Assert.All(new[] { MissingPermissionRefreshResult.Failed, MissingPermissionRefreshResult.StillMissing,
                               MissingPermissionRefreshResult.PreviousRefreshInProgress, MissingPermissionRefreshResult.SyncFailed },
                r => Assert.Equal(MissingPermissionRefreshResult.PendingOrFailed, r));
            Assert.Equal(AuthorityPrepareResult.Ready, AuthorityPrepareResult.Success);
            // Host product keys keep their own names, which name their authority rows.
            Assert.Equal("miravik", StorageKey.Miravik.ToString().ToLower());
            Assert.Equal(StorageKey.Word.ToString().ToLower(), StorageKey.word.ToString().ToLower());
            Assert.Equal(new[] { 0, 1, 2, 4 }, new[] { UserRole.None, UserRole.DataMaintainer, UserRole.Agent, UserRole.Administrator }.Select(r => (int)r));
            Assert.False(new UserInfo { UserRole = UserRole.DataMaintainer | UserRole.Agent }.HasRole(UserRole.Administrator));
        }
    }
}
