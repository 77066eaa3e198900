/*
 * Calls 公路定额 against a quota file placed in the data folder of the license collection's
 * AuthStandIn fixture.
 */
using System;
using System.IO;
using Miravik.Tests.MiravikLicense;
using Xunit;
using Udf = ClipWiseUDF.ClipWiseUDF;

namespace Miravik.Tests.UdfJobs
{
    /// <summary>ClipWiseUDF job 9 (公路定额) against the server stand-in's quota data.</summary>
    [Collection("MiravikLicense")]
    public class UdfServerTests
    {
        /// <summary>
        /// xUnit makes a new instance per test, so this copy runs before each test, with overwrite
        /// on so repeats do not throw; the repository root is four levels above the output folder.
        /// </summary>
        public UdfServerTests(AuthStandIn server)
        {
            string root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));
            Directory.CreateDirectory(Path.Combine(server.DataFolder, "business"));
            File.Copy(Path.Combine(root, "stubs", "Servers", "data", "business", "highway_quota.json"),
                Path.Combine(server.DataFolder, "business", "highway_quota.json"), true);
        }

        [Fact]
        public void Job9_HighwayQuota_AnswersFromTheQuotaData()
        {
            // A known code returns its value, and an unknown code returns an empty string, not an
            // error.
            Assert.Equal("基础混凝土", Udf.公路定额("4-3-1-1", 0, ""));
            Assert.Equal("10.2", Udf.公路定额("40301001", 3, "1503033"));
            Assert.Equal("", Udf.公路定额("9-9-9-9", 0, ""));
        }
    }
}
