using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Miravik.Common;

namespace Miravik.Tests.MiravikUpdate
{
    /// <summary>
    /// The update server stand-in (stubs/Servers/server.py --tls) on a free loopback port, serving
    /// a temporary packages folder. Its certificate must be trusted by Mono: the setup step
    /// stubs/Servers/make-cert.sh does that (it is run here when no certificate exists yet).
    /// </summary>
    internal sealed class UpdateStandIn : IDisposable
    {
        private readonly Process _server;

        public string BaseUrl { get; }
        public string Packages { get; }

        public UpdateStandIn()
        {
            string servers = FindServers();
            if (!File.Exists(Path.Combine(servers, "cert", "server.crt")))
                Process.Start("bash", "\"" + Path.Combine(servers, "make-cert.sh") + "\"").WaitForExit();
            Packages = Path.Combine(Path.GetTempPath(), "miravik-update-packages-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Packages);
            int port = FreePort();
            BaseUrl = "https://127.0.0.1:" + port + "/app";
            _server = Process.Start(new ProcessStartInfo("python3",
                "\"" + Path.Combine(servers, "server.py") + "\" --tls --port " + port + " --packages \"" + Packages + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            _server.ErrorDataReceived += (s, e) => { };
            _server.BeginErrorReadLine();
            // The server prints one line once it listens.
            string line = _server.StandardOutput.ReadLine();
            if (line == null || !line.StartsWith("listening"))
                throw new InvalidOperationException("update server did not start: " + line);
        }

        /// <summary>Publishes a package: a zip of the given files (relative path → text) and its notes.</summary>
        public string Publish(string productKey, string version, IDictionary<string, string> files, string notes)
        {
            string folder = Path.Combine(Packages, productKey, version);
            string content = Path.Combine(Packages, "content-" + Guid.NewGuid().ToString("N"));
            foreach (var file in files)
            {
                string path = Path.Combine(content, file.Key);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, file.Value);
            }
            string zip = Path.Combine(folder, productKey + "-" + version + ".zip");
            ZipHelper.Compress(content, zip);
            Directory.Delete(content, true);
            File.WriteAllText(Path.Combine(folder, "notes.txt"), notes);
            return zip;
        }

        public void Stop()
        {
            if (!_server.HasExited)
            {
                _server.Kill();
                _server.WaitForExit(5000);
            }
        }

        public void Dispose()
        {
            Stop();
            Directory.Delete(Packages, true);
        }

        private static string FindServers()
        {
            for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
            {
                string servers = Path.Combine(dir.FullName, "stubs", "Servers");
                if (File.Exists(Path.Combine(servers, "server.py")))
                    return servers;
            }
            throw new FileNotFoundException("stubs/Servers/server.py not found above " + AppDomain.CurrentDomain.BaseDirectory);
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    /// <summary>
    /// Runs a window on its own STA thread with a message loop, as a user's start would, and
    /// answers every message box it opens with its Yes/OK button, as the user would, keeping each
    /// box's text.
    /// </summary>
    internal static class WindowDriver
    {
        /// <param name="closeAfterBoxes">closes the window once that many boxes were answered (0: the window closes itself)</param>
        public static List<string> Run(Func<Form> create, Action<Form> onShown, int closeAfterBoxes = 0, int timeoutMs = 60000)
        {
            var boxes = new List<string>();
            Exception error = null;
            var thread = new Thread(() =>
            {
                try
                {
                    // No context from the test runner: the first window installs WinForms' own, as in a program.
                    SynchronizationContext.SetSynchronizationContext(null);
                    // Mono's WinForms context posts through one control for the whole process, made on the
                    // first window thread; a program has one such thread, a test run has many. Point it at
                    // this thread while the window runs, so awaits in the window resume here.
                    FieldInfo marshal = typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.NonPublic | BindingFlags.Static);
                    object previous = marshal?.GetValue(null);
                    var here = new Control();
                    here.CreateControl();
                    _ = here.Handle;
                    marshal?.SetValue(null, here);
                    Form form = create();
                    var timer = new System.Windows.Forms.Timer { Interval = 200 };
                    var deadline = DateTime.Now.AddMilliseconds(timeoutMs);
                    bool boxOpen = false;
                    timer.Tick += (s, e) =>
                    {
                        bool wasOpen = boxOpen;
                        boxOpen = false;
                        foreach (Form open in Application.OpenForms.Cast<Form>().ToList())
                        {
                            // Only this thread's message boxes: other tests may have windows open.
                            if (open == form || open.GetType().Name != "MessageBoxForm" || !open.Visible || open.InvokeRequired)
                                continue;
                            boxOpen = true;
                            FieldInfo text = open.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                            boxes.Add((string)text?.GetValue(open) ?? open.Text);
                            // Mono's box lists its buttons in order (Yes, No / OK), and they may carry no DialogResult.
                            List<Button> buttons = open.Controls.OfType<Button>().ToList();
                            Button answer = buttons.FirstOrDefault(b => b.DialogResult == DialogResult.Yes || b.DialogResult == DialogResult.OK)
                                ?? buttons.FirstOrDefault();
                            answer?.PerformClick();
                        }
                        // The window is closed from the main loop, once the last box's own loop has ended.
                        if (!boxOpen && !wasOpen && closeAfterBoxes > 0 && boxes.Count >= closeAfterBoxes && form.Visible)
                            form.Close();
                        if (DateTime.Now > deadline)
                        {
                            timer.Stop();
                            error = new TimeoutException("window still open; message boxes: " + string.Join(" | ", boxes));
                            Application.ExitThread();
                        }
                    };
                    form.Shown += (s, e) => form.BeginInvoke(new Action(() => onShown(form)));
                    timer.Start();
                    Application.Run(form);
                    timer.Dispose();
                    marshal?.SetValue(null, previous);
                    here.Dispose();
                }
                catch (Exception ex)
                {
                    error = ex;
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (error != null)
                throw new Exception("window run failed", error);
            return boxes;
        }

        public static T Field<T>(object target, string name)
        {
            return (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).GetValue(target);
        }
    }
}
