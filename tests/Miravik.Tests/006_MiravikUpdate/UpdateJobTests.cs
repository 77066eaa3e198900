/*
 * Runs the updater's jobs end to end, either by starting the real Main through reflection
 * (RunMain) or by opening SoftwareUpdatePage on its own message loop (WindowDriver). Each test
 * instance starts a local HTTPS server from UpdateStandIn, whose BaseUrl replaces
 * MiravikInfo.Domain, and publishes the packages that test needs. The constructor deletes
 * version.json beside the test binaries, so the installed product and version come from the other
 * sources unless a test writes its own. Dispose restores Domain and CurrentPath, deletes
 * version.json again and stops the server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Miravik.Common;
using Miravik.Update.Update.SoftwareUpdatePage;
using Xunit;
using UpdateInfo = Miravik.Update.Common.MiravikInfo;

namespace Miravik.Tests.MiravikUpdate
{
    /// <summary>
    /// The updater's jobs (shared/jobs/programs.md 1–5), each started as the user starts it, against
    /// the update server stand-in. They share the updater's static state and HKCU, so they run in
    /// the registry collection.
    /// </summary>
    [Collection("Registry")]
    public class UpdateJobTests : IDisposable
    {
        /// <summary>
        /// Program is internal, so it is fetched by name; passing true makes a missing type fail
        /// the class at once instead of returning null.
        /// </summary>
        private static readonly Type Program = typeof(SoftwareUpdatePage).Assembly.GetType("Miravik.Update.Program", true);
        private static readonly string Base = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Each test instance gets its own server process on a free port, stopped in Dispose.
        /// </summary>
        private readonly UpdateStandIn _server = new UpdateStandIn();
        /// <summary>
        /// The original values are read in field initializers, which run before the constructor
        /// overwrites Domain, so Dispose can put them back.
        /// </summary>
        private readonly string _domain = UpdateInfo.Domain;
        private readonly string _currentPath = UpdateInfo.CurrentPath;

        public UpdateJobTests()
        {
            UpdateInfo.Domain = _server.BaseUrl;
            // A version.json left by another test would decide the product key and version (see
            // ResolveInstalledProductKey_VersionJsonWins).
            File.Delete(Path.Combine(Base, "version.json"));
        }

        public void Dispose()
        {
            UpdateInfo.Domain = _domain;
            UpdateInfo.CurrentPath = _currentPath;
            File.Delete(Path.Combine(Base, "version.json"));
            _server.Dispose();
        }

        /// <summary>Starts Miravik.Update.exe's Main with the arguments; true when it ended by itself.</summary>
        private static bool RunMain(params string[] args)
        {
            // Main is a non-public static method, hence the binding flags; its single parameter is
            // the string array, so args is wrapped in an object array.
            var main = Program.GetMethod("Main", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            // Main runs on a pool thread so the test can stop waiting for it after a timeout.
            Task run = Task.Factory.StartNew(() => main.Invoke(null, new object[] { args }));
            // If Main is still running after 30 seconds, a window is open: every open form is
            // closed through BeginInvoke on its own thread, and the caller gets false.
            bool ended = run.Wait(30000);
            if (!ended)
                foreach (Form open in Application.OpenForms.Cast<Form>().ToList())
                    open.BeginInvoke(new Action(open.Close));
            return ended;
        }

        [Fact]
        public void Job1_SecondStartForSameFolderAndUser_EndsAtOnce()
        {
            Type policy = typeof(SoftwareUpdatePage).Assembly.GetType("Miravik.Update.UpdateInstancePolicy", true);
            // The name is built from the same inputs the updater uses, this folder and the current
            // Windows user, so the first thread holds exactly the mutex Main will ask for.
            string name = (string)policy.GetMethod("MutexName", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
                .Invoke(null, new object[] { Base, WindowsIdentity.GetCurrent().Name });
            var sentinel = new UpdateConfiguration();
            // Assert.Same later checks that Main left this exact object in the static field.
            SoftwareUpdatePage._config = sentinel;
            using (var held = new ManualResetEventSlim())
            using (var release = new ManualResetEventSlim())
            {
                // A first updater for this folder and user holds the mutex.
                var first = new Thread(() =>
                {
                    // A Mutex belongs to the thread that acquired it and must be released on that
                    // thread, so acquiring, holding and releasing all happen inside this thread,
                    // while Main runs on another.
                    using (var mutex = new Mutex(false, name))
                    {
                        mutex.WaitOne();
                        held.Set();
                        release.Wait();
                        mutex.ReleaseMutex();
                    }
                });
                first.Start();
                // Without this wait, Main could start before the mutex is held and take it itself.
                held.Wait();
                try
                {
                    // True means Main returned within 30 seconds.
                    Assert.True(RunMain("易造价"));
                    // No window was made: the check never ran.
                    Assert.Same(sentinel, SoftwareUpdatePage._config);
                }
                finally
                {
                    // Releasing in finally lets the holder thread end even when an assertion
                    // fails; otherwise Join would block forever.
                    release.Set();
                    first.Join();
                }
            }
        }

        [Fact]
        public void Job2_UpdateCheck_ShowsNewerVersionAndNotes()
        {
            // The published version is higher than any installed one, so the check reports an
            // update.
            _server.Publish("MelraTec", "99.1.0.0", new Dictionary<string, string> { { "a.txt", "a" } }, "1. 新增：测试功能");
            string title = null, message = null, notes = null;
            bool updateButton = false;

            // The controls are private fields, read by name through WindowDriver.Field; onShown
            // closes the form itself, so closeAfterBoxes keeps its default of 0.
            WindowDriver.Run(() => new SoftwareUpdatePage("易造价"), form =>
            {
                title = form.Text;
                message = WindowDriver.Field<Label>(form, "label3").Text;
                notes = WindowDriver.Field<TextBox>(form, "textBox1").Text;
                updateButton = WindowDriver.Field<Button>(form, "uiButton2").Visible;
                form.Close();
            });

            Assert.StartsWith("易造价V", title);
            Assert.Equal("发现易造价版本更新，请更新至99.1.0.0版本，体验最新改进。", message);
            Assert.Equal("1. 新增：测试功能", notes);
            Assert.True(updateButton);
        }

        [Fact]
        public void Job2_ServerDown_ShowsCheckErrorWithoutButtons()
        {
            // The server is killed before the page is made, so the check cannot reach it.
            _server.Stop();
            string message = null, notes = null;
            bool buttons = true;

            WindowDriver.Run(() => new SoftwareUpdatePage("大眼夹"), form =>
            {
                message = WindowDriver.Field<Label>(form, "label3").Text;
                notes = WindowDriver.Field<TextBox>(form, "textBox1").Text;
                // Neither button may be visible, so the flag starts true and must end false.
                buttons = WindowDriver.Field<Button>(form, "uiButton1").Visible || WindowDriver.Field<Button>(form, "uiButton2").Visible;
                form.Close();
            });

            Assert.Equal("无法安全检查更新，请检查更新服务配置。", message);
            Assert.StartsWith("更新检查失败：", notes);
            Assert.False(buttons);
        }

        [Fact]
        public void Job3_Silent_SameVersion_EndsWithoutWindow()
        {
            _server.Publish("MelraTec", "99.1.0.0", new Dictionary<string, string> { { "a.txt", "a" } }, "");
            // The manifest names the same key and version that were just published, so there is
            // nothing newer.
            File.WriteAllText(Path.Combine(Base, "version.json"), "{\"productKey\":\"MelraTec\",\"suiteVersion\":\"99.1.0.0\"}");

            Assert.True(RunMain("易造价", "--silentWhenNoUpdate"));
            // After the silent run no config is left in the static field and no check error is
            // recorded.
            Assert.Null(SoftwareUpdatePage._config);
            Assert.Null(LocaleConfigurationFile.UpdateCheckError);
        }

        [Fact]
        public void Job4_UpdateNow_DownloadsVerifiesAndExtractsOverInstallFolder()
        {
            // The package's single file sits under MiravikUpdateTest, so extracting over the
            // install folder (Base) creates Base/MiravikUpdateTest/说明.txt.
            _server.Publish("MelraTec", "99.2.0.0", new Dictionary<string, string> { { "MiravikUpdateTest/说明.txt", "版本 99.2" } }, "");
            string extracted = Path.Combine(Base, "MiravikUpdateTest");
            string obsolete = Path.Combine(Base, "ExcelHtml", "ExcelComment.html");
            string marker = Path.Combine(Base, "Settings", "obsolete-html-20260707.done");
            string helperLog = Path.Combine(Base, "EAxllAddin.log");
            // Records whether ExcelHtml already had entries, so finally deletes the folder only
            // when this test created it.
            bool htmlFolder = Directory.Exists(Path.GetDirectoryName(obsolete)) && Directory.EnumerateFileSystemEntries(Path.GetDirectoryName(obsolete)).Any();
            Directory.CreateDirectory(Path.GetDirectoryName(obsolete));
            File.WriteAllText(obsolete, "old");
            // Without the marker, the obsolete-page cleanup runs during the update (see
            // ObsoleteHtmlCleanup_DeletesListedPagesOnce).
            File.Delete(marker);
            File.Delete(helperLog);
            TestRegistry.Clear();
            // A stale add-in entry that the update is expected to remove.
            TestRegistry.Set(TestRegistry.Options("16.0"), "OPEN", "/R \"C:\\Old\\MiravikUnDo.xla\"");
            string zip = null;
            try
            {
                List<string> boxes = WindowDriver.Run(() => new SoftwareUpdatePage("易造价"), form =>
                {
                    // The download path is the temp folder's MiravikUpdate subfolder plus the
                    // page's private downloadId and ".zip"; it is read before the click.
                    zip = Path.Combine(Path.GetTempPath(), "MiravikUpdate", WindowDriver.Field<string>(form, "downloadId") + ".zip");
                    // WindowDriver answers the confirmation box and the completion box with
                    // Yes/OK.
                    WindowDriver.Field<Button>(form, "uiButton2").PerformClick();
                });

                Assert.Equal(2, boxes.Count);
                Assert.EndsWith("是否现在更新？", boxes[0]);
                Assert.StartsWith("更新完毕", boxes[1]);
                Assert.Equal("版本 99.2", File.ReadAllText(Path.Combine(extracted, "说明.txt")));
                // The downloaded package is gone after extraction.
                Assert.False(File.Exists(zip));
                Assert.False(File.Exists(obsolete));
                Assert.True(File.Exists(marker));
                Assert.Null(TestRegistry.Get(TestRegistry.Options("16.0"), "OPEN"));
                // EAxllAddin.exe (015) lies in this folder and was run.
                Assert.True(File.Exists(helperLog));
            }
            finally
            {
                if (Directory.Exists(extracted))
                    Directory.Delete(extracted, true);
                File.Delete(marker);
                // Settings is removed only when the marker was its last entry.
                if (!Directory.EnumerateFileSystemEntries(Path.GetDirectoryName(marker)).Any())
                    Directory.Delete(Path.GetDirectoryName(marker));
                if (!htmlFolder)
                    Directory.Delete(Path.GetDirectoryName(obsolete), true);
                TestRegistry.Clear();
            }
        }

        [Fact]
        public void Job4_PackageMissing_StopsBeforeDownload_ButtonsBack()
        {
            // Publish returns the package path, so the test can delete the package after the check
            // has found it.
            string zip = _server.Publish("MelraTec", "99.3.0.0", new Dictionary<string, string> { { "MiravikUpdateTest/x.txt", "x" } }, "");
            bool buttons = false;

            List<string> boxes = WindowDriver.Run(() => new SoftwareUpdatePage("易造价"), form =>
            {
                // Visibility is read while the window closes, after both boxes were answered, to
                // show both buttons came back.
                form.FormClosing += (s, e) => buttons = WindowDriver.Field<Button>(form, "uiButton1").Visible && WindowDriver.Field<Button>(form, "uiButton2").Visible;
                // The package disappears after the check.
                File.Delete(zip);
                WindowDriver.Field<Button>(form, "uiButton2").PerformClick();
            }, closeAfterBoxes: 2);

            Assert.Equal(2, boxes.Count);
            Assert.Contains("更新未执行", boxes[1]);
            Assert.True(buttons);
            // Nothing was extracted.
            Assert.False(Directory.Exists(Path.Combine(Base, "MiravikUpdateTest")));
        }

        [Fact]
        public void Job5_RemindLater_WritesSnoozeToAppConfigIni()
        {
            _server.Publish("MelraTec", "99.1.0.0", new Dictionary<string, string> { { "a.txt", "a" } }, "");
            // A unique install folder keeps the written AppConfig.ini out of Base and away from
            // other tests.
            string folder = Path.Combine(Path.GetTempPath(), "miravik-update-install-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            UpdateInfo.CurrentPath = folder + Path.DirectorySeparatorChar;
            try
            {
                bool closed = false;
                WindowDriver.Run(() => new SoftwareUpdatePage("易造价"), form =>
                {
                    form.FormClosed += (s, e) => closed = true;
                    // uiButton1 opens the remind menu; item 1 is then clicked directly.
                    WindowDriver.Field<Button>(form, "uiButton1").PerformClick();
                    WindowDriver.Field<ContextMenuStrip>(form, "remindMenu").Items[1].PerformClick(); // 30天内不提示
                });

                Assert.True(closed);
                string ini = Path.Combine(folder, "AppConfig.ini");
                Assert.True(File.Exists(ini));
                Assert.Equal("True", IniFunction.getString("SoftwareUpdate", "Automatic_Update", "", ini));
                // The snooze is today's date at 00:00:00 plus 30 days, written as yyyy-MM-dd
                // HH:mm:ss.
                Assert.Equal(DateTime.Today.AddDays(30).ToString("yyyy-MM-dd HH:mm:ss"),
                    IniFunction.getString("SoftwareUpdate", "LocalDateTime_Update", "", ini));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
