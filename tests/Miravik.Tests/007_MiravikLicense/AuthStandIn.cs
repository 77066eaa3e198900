using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Miravik.Common;
using Xunit;

namespace Miravik.Tests.MiravikLicense
{
    /// <summary>
    /// Sign-in/licence tests share one refusing server stand-in (stubs/Servers/server.py) and the
    /// machine's one credential store, so they never run at the same time.
    /// </summary>
    [CollectionDefinition("MiravikLicense", DisableParallelization = true)]
    public class MiravikLicenseCollection : ICollectionFixture<AuthStandIn>
    {
    }

    /// <summary>
    /// Starts stubs/Servers/server.py on a free loopback port and points the code at it the way a
    /// user does: MIRAVIK_BROWSER_AUTH_BASE_URL and MIRAVIK_ALLOW_INSECURE_ACCOUNT_TEST=1.
    /// </summary>
    public sealed class AuthStandIn : IDisposable
    {
        private readonly Process _server;
        private readonly List<string> _requests = new List<string>();

        public string BaseUrl { get; }
        public string DataFolder { get; }

        public AuthStandIn()
        {
            string script = FindServerScript();
            DataFolder = Path.Combine(Path.GetTempPath(), "miravik-auth-standin-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataFolder);
            int port = FreePort();
            BaseUrl = "http://127.0.0.1:" + port + "/app";

            _server = new Process
            {
                StartInfo = new ProcessStartInfo("python3", "\"" + script + "\" --port " + port + " --data \"" + DataFolder + "\"")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                }
            };
            var listening = new ManualResetEventSlim();
            _server.OutputDataReceived += (s, e) => { if (e.Data != null && e.Data.StartsWith("listening")) listening.Set(); };
            _server.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (_requests) _requests.Add(e.Data); };
            _server.Start();
            _server.BeginOutputReadLine();
            _server.BeginErrorReadLine();
            if (!listening.Wait(TimeSpan.FromSeconds(20)))
                throw new InvalidOperationException("server stand-in did not start: " + string.Join("\n", Requests()));

            Environment.SetEnvironmentVariable("MIRAVIK_BROWSER_AUTH_BASE_URL", BaseUrl);
            Environment.SetEnvironmentVariable("MIRAVIK_ALLOW_INSECURE_ACCOUNT_TEST", "1");
            // Domain is read from the variable once, when MiravikInfo is first used; another test
            // may have used it before this fixture, so it is set to what the variable gives.
            MiravikInfo.Domain = BrowserIdentityPolicy.GetConfiguredPlatformBaseUrl("https://www.costsoft.example/app");
        }

        /// <summary>The request lines the stand-in has logged so far.</summary>
        public string[] Requests()
        {
            lock (_requests) return _requests.ToArray();
        }

        /// <summary>Whether the stand-in logged a matching request after the first <paramref name="skip"/>
        /// lines; the log reaches the test a moment after the answer, so this waits up to 5 s.</summary>
        public bool Saw(Func<string, bool> match, int skip = 0)
        {
            for (var clock = Stopwatch.StartNew(); clock.Elapsed < TimeSpan.FromSeconds(5); Thread.Sleep(50))
                if (Requests().Skip(skip).Any(match)) return true;
            return false;
        }

        public string[] Kept(string name)
        {
            string path = Path.Combine(DataFolder, "received", name + ".jsonl");
            return File.Exists(path) ? File.ReadAllLines(path) : new string[0];
        }

        public void Dispose()
        {
            try { if (!_server.HasExited) _server.Kill(); } catch (InvalidOperationException) { }
            _server.Dispose();
            try { Directory.Delete(DataFolder, true); } catch (IOException) { }
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static string FindServerScript()
        {
            for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
            {
                string candidate = Path.Combine(dir.FullName, "stubs", "Servers", "server.py");
                if (File.Exists(candidate)) return candidate;
            }
            throw new FileNotFoundException("stubs/Servers/server.py not found above the test folder.");
        }
    }
}
