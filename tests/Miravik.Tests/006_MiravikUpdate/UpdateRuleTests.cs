/*
 * Unit tests for the rules under the updater's jobs: building package URIs below an HTTPS base,
 * parsing and checking SHA-256 files, mapping product names to keys, the single-instance policy,
 * and the one-time removal of obsolete HTML pages. UpdateInstancePolicy is internal, so its
 * methods are reached by name through Call. No test here starts the server or a window, and the
 * class is in no collection.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using Miravik.Update.Common;
using Miravik.Update.Update.SoftwareUpdatePage;
using Xunit;

namespace Miravik.Tests.MiravikUpdate
{
    /// <summary>The rules the updater's jobs rest on: package addresses, hashes, instance policy, clean-up.</summary>
    public class UpdateRuleTests
    {
        /// <summary>
        /// Used only to build URIs; none of these tests connect to it.
        /// </summary>
        private const string BaseUrl = "https://127.0.0.1:9443/app";

        [Theory]
        [InlineData("MelraTec/1.2.0.0/pkg", "https://127.0.0.1:9443/app/MelraTec/1.2.0.0/pkg.zip")]
        public void GetPackageUri_ResolvesBelowTheBase(string updateFiles, string expected)
        {
            // With or without a trailing slash on the base, the relative path lands below /app/
            // with ".zip" appended.
            Assert.Equal(expected, SecureUpdateClient.GetPackageUri(BaseUrl + "/", updateFiles).AbsoluteUri);
            Assert.Equal(expected, SecureUpdateClient.GetPackageUri(BaseUrl, updateFiles).AbsoluteUri);
        }

        [Theory]
        [InlineData("")]
        [InlineData("/abs/pkg")]
        [InlineData("c:pkg")]
        [InlineData("a/../pkg")]
        [InlineData("a/\tpkg")]
        public void GetPackageUri_RejectsPathsOutsideTheService(string updateFiles)
        {
            // Empty, rooted, drive-relative, parent-segment and control-character paths each throw
            // InvalidDataException.
            Assert.Throws<InvalidDataException>(() => SecureUpdateClient.GetPackageUri(BaseUrl, updateFiles));
        }

        [Theory]
        [InlineData("http://127.0.0.1:9443/app")]
        [InlineData("https://user:pw@127.0.0.1/app")]
        [InlineData("https://127.0.0.1\\app")]
        [InlineData("https://127.0.0.1/app\n")]
        [InlineData(null)]
        public void ApplicationUri_AcceptsOnlyPlainHttps(string baseUrl)
        {
            // Base URLs that are not plain https (wrong scheme, user info, backslash, trailing
            // newline, null) throw InvalidOperationException, a different type from the bad-path
            // case.
            Assert.Throws<InvalidOperationException>(() => SecureUpdateClient.GetPackageUri(baseUrl, "pkg"));
        }

        [Fact]
        public void ParseSha256_TakesOneHashWithOptionalName()
        {
            // 64 hex digits mixing cases; the same string comes back, so ParseSha256 keeps the
            // case.
            string hash = new string('a', 32) + new string('F', 32);
            Assert.Equal(hash, SecureUpdateClient.ParseSha256(hash));
            // Surrounding whitespace and a trailing file name are accepted, as in "hash  name"
            // lines.
            Assert.Equal(hash, SecureUpdateClient.ParseSha256("  " + hash + "  pkg.zip\n"));
        }

        [Theory]
        [InlineData(null)]
        [InlineData("abc")]
        public void ParseSha256_RejectsMissingOrShortHash(string text)
        {
            Assert.Throws<InvalidDataException>(() => SecureUpdateClient.ParseSha256(text));
        }

        [Fact]
        public void ParseSha256_RejectsChainsAndOverlongText()
        {
            string hash = new string('0', 64);
            // Two hash lines, 65 hex digits and a 500-character name are each rejected.
            Assert.Throws<InvalidDataException>(() => SecureUpdateClient.ParseSha256(hash + "  a.zip\n" + hash + "  b.zip"));
            Assert.Throws<InvalidDataException>(() => SecureUpdateClient.ParseSha256(hash + "1"));
            Assert.Throws<InvalidDataException>(() => SecureUpdateClient.ParseSha256(hash + " " + new string('n', 500)));
        }

        [Fact]
        public void VerifyPackage_ComparesTheFileBytes()
        {
            string path = Path.GetTempFileName();
            try
            {
                File.WriteAllText(path, "package bytes");
                string hash;
                using (var sha = SHA256.Create())
                    hash = BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(path))).Replace("-", "").ToLowerInvariant();

                // A matching hash returns without throwing.
                SecureUpdateClient.VerifyPackage(path, hash + "  pkg.zip\n");
                // The two messages tell a hash mismatch apart from a missing or unreadable check
                // file.
                var mismatch = Assert.Throws<InvalidDataException>(() => SecureUpdateClient.VerifyPackage(path, new string('0', 64)));
                Assert.StartsWith("更新包完整性校验失败", mismatch.Message);
                var invalid = Assert.Throws<InvalidDataException>(() => SecureUpdateClient.VerifyPackage(path, "not a hash"));
                Assert.Contains("SHA-256 校验文件缺失或无效", invalid.Message);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Theory]
        [InlineData(" COST ", "MelraTec")]
        [InlineData("大眼夹Excel助手", "ClipWise")]
        [InlineData("易演示", "")]
        [InlineData(null, "")]
        public void NormalizeProductKey_MapsNamesOntoTwoKeys(string name, string expected)
        {
            // The name is trimmed and matched regardless of case (" COST " maps to a key); unknown
            // names and null give an empty string.
            Assert.Equal(expected, LocaleConfigurationFile.NormalizeProductKey(name));
        }

        private static readonly Type Policy = typeof(SoftwareUpdatePage).Assembly.GetType("Miravik.Update.UpdateInstancePolicy", true);

        private static object Call(string name, params object[] args)
        {
            // Invokes a non-public static method by name; anything it throws arrives wrapped in a
            // TargetInvocationException.
            return Policy.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
        }

        [Fact]
        public void InstancePolicy_CostAddInWins()
        {
            // When the second argument is true, the Excel helper's name gives way to "易造价"; when
            // it is false, the name is kept.
            Assert.Equal("易造价", Call("PreferredProduct", "大眼夹Excel助手", true));
            Assert.Equal("大眼夹Excel助手", Call("PreferredProduct", "大眼夹Excel助手", false));
        }

        [Fact]
        public void InstancePolicy_MutexName_OnePerFolderAndUser()
        {
            string folder = Path.Combine(Path.GetTempPath(), "MiravikFolder");
            // The name is "Local\" plus a 64-digit uppercase hex value; a trailing separator or a
            // different case in the folder gives the same name, while another user or folder gives
            // a different one.
            string name = (string)Call("MutexName", folder, "user1");

            Assert.Matches(@"^Local\\Miravik\.OfficeUpdate\.[0-9A-F]{64}$", name);
            Assert.Equal(name, Call("MutexName", folder + Path.DirectorySeparatorChar, "user1"));
            Assert.Equal(name, Call("MutexName", folder.ToUpperInvariant(), "user1"));
            Assert.NotEqual(name, Call("MutexName", folder, "user2"));
            Assert.NotEqual(name, Call("MutexName", folder + "2", "user1"));
        }

        [Fact]
        public void InstancePolicy_TryAcquire_FailsWhileAnotherHolds()
        {
            string name = "Local\\Miravik.OfficeUpdate.Test" + Guid.NewGuid().ToString("N");
            var first = (Mutex)Call("TryAcquire", name);
            Assert.NotNull(first);
            object second = null;
            // The second attempt runs on another thread because a Mutex can be acquired again by
            // the thread that already owns it.
            var other = new Thread(() => second = Call("TryAcquire", name));
            other.Start();
            other.Join();
            Assert.Null(second);

            // Released on the owning thread, then disposed, before a new thread tries again.
            first.ReleaseMutex();
            first.Dispose();
            var again = new Thread(() =>
            {
                var mutex = (Mutex)Call("TryAcquire", name);
                second = mutex;
                // Releasing and disposing on the acquiring thread keeps the mutex from being left
                // abandoned when the thread ends.
                mutex?.ReleaseMutex();
                mutex?.Dispose();
            });
            again.Start();
            again.Join();
            Assert.NotNull(second);
        }

        [Fact]
        public void ObsoleteHtmlCleanup_DeletesListedPagesOnce()
        {
            string root = Path.Combine(Path.GetTempPath(), "miravik-obsolete-" + Guid.NewGuid().ToString("N"));
            string html = Path.Combine(root, "ExcelHtml");
            Directory.CreateDirectory(html);
            try
            {
                File.WriteAllText(Path.Combine(html, "ExcelSettings.html"), "old");
                File.WriteAllText(Path.Combine(html, "AiChatExcel copy.html"), "old");
                File.WriteAllText(Path.Combine(html, "AiChatExcel.html"), "current");
                // A read-only page is still deleted.
                File.SetAttributes(Path.Combine(html, "ExcelSettings.html"), FileAttributes.ReadOnly);

                // The root is given with a trailing separator here and without one in the second
                // call; both forms are accepted.
                ObsoleteHtmlCleanupHelper.Cleanup(root + Path.DirectorySeparatorChar);

                Assert.False(File.Exists(Path.Combine(html, "ExcelSettings.html")));
                Assert.False(File.Exists(Path.Combine(html, "AiChatExcel copy.html")));
                Assert.True(File.Exists(Path.Combine(html, "AiChatExcel.html")));
                // The first run writes a marker under root/Settings, and a later run with the
                // marker present deletes nothing.
                Assert.True(File.Exists(Path.Combine(root, "Settings", "obsolete-html-20260707.done")));

                // With the marker there, a page that comes back stays.
                File.WriteAllText(Path.Combine(html, "ExcelComment.html"), "back");
                ObsoleteHtmlCleanupHelper.Cleanup(root);
                Assert.True(File.Exists(Path.Combine(html, "ExcelComment.html")));
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }

        [Fact]
        public void ObsoleteHtmlCleanup_MissingRoot_WritesNothing()
        {
            string root = Path.Combine(Path.GetTempPath(), "miravik-obsolete-" + Guid.NewGuid().ToString("N"));
            // Neither a missing root nor a blank one makes the cleanup create anything.
            ObsoleteHtmlCleanupHelper.Cleanup(root);
            ObsoleteHtmlCleanupHelper.Cleanup("  ");
            Assert.False(Directory.Exists(root));
        }
    }
}
