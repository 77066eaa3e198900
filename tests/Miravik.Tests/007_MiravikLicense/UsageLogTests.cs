/*
 * Checks the footprint log and the business telemetry queue while nobody is signed in. The
 * footprint file user.jsonl holds one DES-encrypted JSON LogEntry per line, which Queued decrypts
 * and parses. The first test appends a line and checks its fields. It then sees both uploads
 * return false and the queue keep every line, and the AuthStandIn server keeps nothing. The second
 * test records an operation for user 0 and checks that no queue folder appears for that user.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Miravik.License;
using Miravik.Model;
using Newtonsoft.Json;
using Xunit;

namespace Miravik.Tests.MiravikLicense
{
    [Collection("MiravikLicense")]
    public class UsageLogTests
    {
        private static readonly string Footprints = Path.Combine(
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources\\data\\User"), "user.jsonl");
        private static readonly string EventQueue = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Miravik", "BusinessTelemetry", "v1");

        private readonly AuthStandIn _server;

        public UsageLogTests(AuthStandIn server) => _server = server;

        /// <summary>
        /// Blank lines are skipped, and every other line is decrypted and parsed in file order, so
        /// Last() gives the newest entry.
        /// </summary>
        private static LogEntry[] Queued() =>
            File.ReadAllLines(Footprints).Where(l => l.Length > 0)
                .Select(l => JsonConvert.DeserializeObject<LogEntry>(DESEncryptor.Decrypt(l))).ToArray();

        [Fact]
        public async Task UsageLog_IsQueuedEncrypted_AndStaysQueuedWhileNobodyIsSignedIn()
        {
            // The queued lines are put back afterwards, so that no run reads this test's record.
            string[] before = File.Exists(Footprints) ? File.ReadAllLines(Footprints) : null;
            try
            {
                FileUploadLog.AddFormData("userid=7&username=tester&function=【表格】一键美化");
                string line = File.ReadAllLines(Footprints).Last();
                // The user name from the form data must not appear in clear in the stored line.
                Assert.DoesNotContain("tester", line);
                LogEntry queued = Queued().Last();
                Assert.Equal(7, queued.UserId);
                Assert.Equal("【表格】一键美化", queued.Function);
                // count is taken before the upload attempts, so the later comparison shows that no
                // line was removed.
                int count = Queued().Length;

                // Nobody can be signed in (the centre refuses), so the operation is not recorded, the
                // upload finds no current user, and the queue keeps every line for later.
                FileUploadLog.AddCurrentUserOperation("表格*一键美化");
                Assert.False(await FileUploadLog.SendAllLogsAsync());
                Assert.False(await BusinessTelemetry.SendPendingAsync());
                Assert.Equal(count, Queued().Length);
                Assert.Empty(_server.Kept("footprint_log_offline"));
                Assert.Empty(_server.Kept("usage_events"));
            }
            finally
            {
                // A null snapshot means the file did not exist before the test, so it is deleted;
                // otherwise its old lines are written back.
                if (before == null) File.Delete(Footprints); else File.WriteAllLines(Footprints, before);
            }
        }

        [Fact]
        public void BusinessUsageEvent_WithoutASignedInUser_IsNotQueued()
        {
            FeatureContext context = FeatureContext.Capture("table", "btnBeautify", "一键美化");
            Assert.Equal(0, context.UserId);
            // FeatureId joins the area and control names with a slash, as in table/btnBeautify; a
            // control name with its own slash is refused with ArgumentException below.
            Assert.Equal("table/btnBeautify", context.FeatureId);
            var operation = new BusinessOperation(context);
            using (operation.Enter())
            {
                Assert.Same(operation, BusinessOperation.Current);
                operation.Record("succeeded", 3);
            }
            Assert.Null(BusinessOperation.Current);
            // The queue folder for user 0 is never created, so the recorded operation queued
            // nothing.
            Assert.False(Directory.Exists(Path.Combine(EventQueue, "0")));
            Assert.Throws<ArgumentException>(() => FeatureContext.Capture("table", "btn/Beautify", "x"));
        }
    }
}
