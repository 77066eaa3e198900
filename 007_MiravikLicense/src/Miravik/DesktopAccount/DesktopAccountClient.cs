/*
 * Talks to a per-user local account host over a named pipe with newline-terminated JSON, and
 * offers status, login, cancel, logout, token and browser handoff calls. Every call goes through
 * Invoke, which uses either an injected transport or Exchange, validates the reply strictly, and
 * turns any exchange, parse or validation failure into an "unavailable" result instead of
 * throwing. A background listener thread calls Read, waits on a named change event, and raises
 * Changed only when a summary of the identity differs from the last one. The token and handoff
 * calls read the identity before and after the host call and reject the result if the account
 * moved in between. The pipe, event and mutex names all end with the current user's SID.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Miravik.DesktopAccount
{
    /// <summary>
    /// Identity snapshot from the host. The seven DataMember properties come from the wire, and the
    /// first three must be present. Status, Message and IsAvailable are set by Invoke only after
    /// the reply passes Validate.
    /// </summary>
    [DataContract]
    public sealed class DesktopIdentity
    {
        [DataMember(Name="isLoggedIn",IsRequired=true)] public bool IsLoggedIn { get; internal set; }
        [DataMember(Name="generation",IsRequired=true)] public long Generation { get; internal set; }
        [DataMember(Name="userId",IsRequired=true)] public int UserId { get; internal set; }
        [DataMember(Name="account")] public string Account { get; internal set; }
        [DataMember(Name="displayName")] public string DisplayName { get; internal set; }
        [DataMember(Name="groupId")] public string GroupId { get; internal set; }
        [DataMember(Name="deviceId")] public string DeviceId { get; internal set; }
        public string Status { get; internal set; }
        public string Message { get; internal set; }
        public bool IsAvailable { get; internal set; }
        /// <summary>
        /// Both sides must be logged in and agree on user, generation, group and device. Account
        /// and DisplayName are ignored, so a rename alone still matches. A logged-out identity
        /// never matches anything, not even itself.
        /// </summary>
        public bool SameAccount(DesktopIdentity other)
        {
            return other != null && IsLoggedIn && other.IsLoggedIn &&
                   UserId == other.UserId && Generation == other.Generation &&
                   GroupId == other.GroupId && DeviceId == other.DeviceId;
        }
    }

    public sealed class DesktopAccountResult
    {
        public string Status { get; internal set; }
        public string Message { get; internal set; }
        public DesktopIdentity Identity { get; internal set; }
        public string AccessToken { get; internal set; }
        public DateTimeOffset? ExpiresUtc { get; internal set; }
        public string Url { get; internal set; }
        /// <summary>
        /// Only the exact ordinal "ok" counts as success, so "busy", "transient", "invalid",
        /// "cancelled" and "unavailable" are all failures.
        /// </summary>
        public bool Success { get { return string.Equals(Status, "ok", StringComparison.Ordinal); } }
    }

    public sealed class DesktopAccountClient : IDisposable
    {
        /// <summary>
        /// 256 KiB cap applied to both the serialized request and the accumulated reply. Going over
        /// it throws SerializationException, which Invoke reports as unavailable.
        /// </summary>
        private const int MaximumBytes = 262144;
        /// <summary>
        /// No BOM, and invalid bytes throw. ParseReply relies on the throwing decoder to reject
        /// malformed UTF-8.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        private readonly string product;
        private readonly string pipeName;
        private readonly string eventName;
        private readonly string updateMutexName;
        private readonly string marker;
        /// <summary>
        /// When set, the pipe, the update-mutex check, host startup and the marker file are all
        /// bypassed.
        /// </summary>
        private readonly Func<string, string, Reply> transport;
        private readonly Thread listener;
        private readonly ManualResetEvent stopped = new ManualResetEvent(false);
        private readonly object stateLock = new object();
        /// <summary>
        /// Guarded by stateLock. It is set after the first reply that passes Validate and, together
        /// with the marker file, drives UseSharedAccount.
        /// </summary>
        private bool protocolSeen;
        private bool disposed;
        /// <summary>
        /// Last host launch time, guarded by stateLock, used to throttle StartHost to one launch
        /// per 3 seconds.
        /// </summary>
        private DateTime lastStartUtc;
        /// <summary>
        /// Raised on the listener thread, and any exception a handler throws is swallowed.
        /// </summary>
        public event Action<DesktopIdentity> Changed;

        public bool UseSharedAccount
        {
            // True once this instance has had a valid reply, or once any earlier run has left the
            // marker file.
            get { lock (stateLock) { return protocolSeen || MarkerExists(); } }
        }

        public DesktopAccountClient(string product) : this(product, null, true) { }

        internal DesktopAccountClient(string product, Func<string, string, Reply> transport, bool listen)
        {
            // Only the four listed product identifiers are accepted, and the value is sent in
            // every request.
            if (product != "cost" && product != "clipwise" && product != "timer" && product != "launcher")
                throw new ArgumentException("桌面产品标识无效。", "product");
            this.product = product;
            // Scoping every name by SID keeps one user's host, event and update mutex apart from
            // another's.
            var sid = WindowsIdentity.GetCurrent().User.Value;
            pipeName = "Miravik.Account.v1." + sid;
            eventName = "Local\\Miravik.Account.Changed.v1." + sid;
            updateMutexName = "Local\\Miravik.AccountHost.Update.v1." + sid;
            // No marker path with an injected transport, so MarkerExists and MarkProtocol never
            // touch disk in that case.
            marker = transport == null ? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Miravik", "SharedAccount", "client-v1.enabled") : null;
            this.transport = transport;
            if (listen)
            {
                // The listener starts inside the constructor and its first Read raises Changed at
                // once, so a handler subscribed after construction can miss that first
                // notification.
                listener = new Thread(Listen) { IsBackground = true, Name = "Miravik shared account" };
                listener.Start();
            }
        }

        /// <summary>
        /// Status query with a 2-second read/write timeout.
        /// </summary>
        public DesktopIdentity Read() { return Invoke("status", null, 2000).Identity; }
        public DesktopIdentity BeginLogin(string mode = "login")
        {
            // The mode is sent as payload.mode on the login request.
            if (mode != "login" && mode != "register" && mode != "reset" && mode != "select_account")
                throw new ArgumentException("登录操作类型无效。", "mode");
            return Invoke("login", mode, 2000).Identity;
        }
        public DesktopIdentity CancelLogin() { return Invoke("cancel", null, 2000).Identity; }
        public DesktopIdentity Logout() { return Invoke("logout", null, 2000).Identity; }

        public Task<DesktopAccountResult> GetAccessTokenAsync()
        {
            // Runs on the thread pool and blocks there on up to three status calls plus one token
            // call with a 45-second timeout.
            return Task.Run(delegate
            {
                var before = Read();
                if (!before.IsLoggedIn) return Unavailable("当前本机账号未就绪。", before);
                var result = Invoke("token", null, 45000);
                if (result.Success)
                {
                    // A token counts as usable only if it is non-empty and has an expiry later
                    // than now.
                    var validToken = !string.IsNullOrEmpty(result.AccessToken) &&
                                      result.ExpiresUtc.HasValue &&
                                      result.ExpiresUtc.Value > DateTimeOffset.UtcNow;
                    // The identity in the token reply and a fresh Read must both match the
                    // pre-call identity. Any failure returns unavailable carrying the latest
                    // identity, while a non-ok token reply is passed through unchanged.
                    if (before.SameAccount(result.Identity) && before.SameAccount(Read()) && validToken)
                        return result;
                    return Unavailable("联网期间账号已变化或凭据尚未就绪。", Read());
                }
                return result;
            });
        }

        public Task<DesktopAccountResult> OpenAccountPageAsync(string target)
        {
            // Only these two relative pages may be requested, and the value is sent as
            // payload.target.
            if (target != "user/index.html" && target != "apps/member/index.html")
                throw new ArgumentException("账号页面不在允许范围。", "target");
            return Task.Run(delegate
            {
                var before = Read();
                if (!before.IsLoggedIn) return Unavailable("请先登录本机账号。", before);
                var result = Invoke("handoff", target, 45000);
                if (!result.Success) return result;
                Uri uri;
                // Same before/after identity check as the token call, plus strict validation of
                // the returned URL before anything is opened.
                if (!before.SameAccount(result.Identity) || !before.SameAccount(Read()) ||
                    !ValidHandoff(result.Url, out uri))
                    return Unavailable("账号已变化或网页交接未通过校验。", Read());
                // Opens the URL through the shell's default handler. A launch failure still
                // reports the identity from the handoff reply.
                try { Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); }
                catch { return Unavailable("无法打开默认浏览器。", result.Identity); }
                return result;
            });
        }

        internal static bool ValidHandoff(string value, out Uri uri)
        {
            // Accepts only an https URL on one fixed host, on the default port, with no user info,
            // an exact path, no query, and a fragment that starts with "#ticket=". The fragment
            // length includes the '#' and must be 17–512, so the ticket is 9–504 characters. For
            // example, "#ticket=abc" (11 characters) is rejected.
            if (!Uri.TryCreate(value, UriKind.Absolute, out uri) ||
                uri.Scheme != Uri.UriSchemeHttps ||
                uri.IdnHost != "www.desktop-portal.example" ||
                !uri.IsDefaultPort || !string.IsNullOrEmpty(uri.UserInfo) ||
                uri.AbsolutePath != "/app/account/handoff.html" ||
                !string.IsNullOrEmpty(uri.Query) ||
                !uri.Fragment.StartsWith("#ticket=", StringComparison.Ordinal) ||
                uri.Fragment.Length <= 16 || uri.Fragment.Length > 512)
                return false;
            var ticket = uri.Fragment.Substring(8);
            // The ticket may contain only ASCII letters, digits, '-' and '_'.
            for (var i = 0; i < ticket.Length; i++)
            {
                var c = ticket[i];
                if ((c < 'a' || c > 'z') && (c < 'A' || c > 'Z') && (c < '0' || c > '9') &&
                    c != '-' && c != '_')
                    return false;
            }
            return true;
        }

        private DesktopAccountResult Invoke(string method, string argument, int timeout)
        {
            // After Dispose, every call short-circuits without touching the pipe.
            if (disposed) return Unavailable("账号客户端已关闭。", null);
            // While the update mutex exists, no connection is attempted. Both the result and its
            // fresh identity are marked "transient" so callers can retry.
            if (transport == null && UpdateInProgress(updateMutexName))
            {
                var transient = Unavailable("账号组件正在更新，请稍后重试。", null);
                transient.Status = "transient";
                transient.Identity.Status = "transient";
                return transient;
            }
            try
            {
                var reply = transport != null ?
                    transport(method, argument) :
                    Exchange(method, argument, timeout);
                // Validate throws on any bad field, and the catch below turns that into a generic
                // unavailable result.
                Validate(reply);
                DesktopIdentity identity = reply.Identity;
                // The deserialized identity is changed in place and shared by the returned result.
                identity.IsAvailable = true;
                identity.Status = reply.Status;
                identity.Message = reply.Message ?? string.Empty;
                lock (stateLock) { protocolSeen = true; }
                // Only writes the marker file if it is not there yet.
                MarkProtocol();
                DateTimeOffset parsed;
                DateTimeOffset? expires = null;
                if (!string.IsNullOrEmpty(reply.ExpiresUtc))
                {
                    // An expiry without an offset is taken as UTC and normalized to UTC. An
                    // unparsable expiry throws, which discards the whole reply.
                    if (!DateTimeOffset.TryParse(reply.ExpiresUtc, CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out parsed))
                        throw new SerializationException();
                    expires = parsed;
                }
                return new DesktopAccountResult { Status = reply.Status, Message = identity.Message,
                                                  Identity = identity, AccessToken = reply.AccessToken,
                                                  ExpiresUtc = expires, Url = reply.Url };
            }
            catch
            {
                return Unavailable("本机账号组件暂不可用，请稍后重试。", null);
            }
        }

        /// <summary>
        /// A supplied identity is reused unchanged, so the result can say "unavailable" while
        /// identity.Status still holds an earlier "ok".
        /// </summary>
        private static DesktopAccountResult Unavailable(string message, DesktopIdentity identity)
        {
            var result = new DesktopAccountResult { Status = "unavailable", Message = message };
            result.Identity = identity ?? new DesktopIdentity { Status = "unavailable", Message = message };
            return result;
        }

        private Reply Exchange(string method, string argument, int timeout)
        {
            // At Identification level the host can learn who the client is but cannot act as the
            // client.
            using (var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous, TokenImpersonationLevel.Identification))
            {
                // A short 120 ms first attempt. On timeout the host is launched if possible and
                // the connect is retried for up to 2 seconds, and a second timeout propagates to
                // Invoke.
                try { pipe.Connect(120); }
                catch (TimeoutException)
                {
                    StartHost();
                    pipe.Connect(2000);
                }
                var request = new Request { Version = 1, Method = method, Product = product, Pid = Process.GetCurrentProcess().Id,
                                            Payload = new Payload { Mode = method == "login" ? argument : null, Target = method == "handoff" ? argument : null } };
                byte[] payload;
                using (var stream = new MemoryStream())
                {
                    new DataContractJsonSerializer(typeof(Request)).WriteObject(stream, request);
                    // Byte 10 ('\n') ends the request frame, and the host's reply is framed the
                    // same way.
                    stream.WriteByte(10);
                    payload = stream.ToArray();
                }
                if (payload.Length > MaximumBytes) throw new SerializationException();
                // The timeout covers the write and the whole read loop, not the connect.
                using (var cts = new System.Threading.CancellationTokenSource(timeout))
                {
                    pipe.WriteAsync(payload, 0, payload.Length, cts.Token).GetAwaiter().GetResult();
                    using (var memory = new MemoryStream())
                    {
                        var buffer = new byte[1024];
                        var complete = false;
                        while (!complete)
                        {
                            var read = pipe.ReadAsync(buffer, 0, buffer.Length, cts.Token).GetAwaiter().GetResult();
                            if (read == 0) throw new EndOfStreamException();
                            // Only the first newline in a chunk counts. If it falls before the
                            // last byte read, the extra bytes are rejected. For example, a 20-byte
                            // read with the newline at index 19 completes (19 + 1 == 20), while a
                            // newline at index 10 fails. With no newline, reading goes on until
                            // the size cap, end of stream or the timeout.
                            var separator = Array.IndexOf(buffer, (byte)10, 0, read);
                            var count = separator < 0 ? read : separator;
                            // The cap is checked before writing, so the buffer never grows past
                            // MaximumBytes.
                            if (memory.Length + count > MaximumBytes) throw new SerializationException();
                            memory.Write(buffer, 0, count);
                            complete = separator >= 0;
                            if (complete && separator + 1 != read) throw new SerializationException();
                        }
                        return ParseReply(memory.ToArray());
                    }
                }
            }
        }

        internal static Reply ParseReply(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0 || bytes.Length > MaximumBytes) throw new SerializationException();
            // The decoded string is discarded. The call exists only so the throwing decoder
            // rejects malformed UTF-8 before JSON parsing.
            Utf8.GetString(bytes);
            using (var stream = new MemoryStream(bytes))
                return (Reply)new DataContractJsonSerializer(typeof(Reply),
                    new DataContractJsonSerializerSettings { MaxItemsInObjectGraph = 64 }).ReadObject(stream);
        }

        private static void Validate(Reply reply)
        {
            // The host may return only these five statuses. "unavailable" comes only from the
            // client itself.
            if (reply == null || reply.Version != 1 || reply.Identity == null ||
                (reply.Status != "ok" && reply.Status != "busy" && reply.Status != "transient" &&
                 reply.Status != "invalid" && reply.Status != "cancelled"))
                throw new SerializationException();
            DesktopIdentity identity = reply.Identity;
            // Generation and user must be non-negative, and a logged-in identity also needs
            // non-zero generation and user and non-empty group and device. All strings have length
            // caps and must contain no control characters.
            if (identity.Generation < 0 || identity.UserId < 0 || !Text(identity.Account, 160) ||
                !Text(identity.DisplayName, 160) || !Text(identity.GroupId, 256) ||
                !Text(identity.DeviceId, 256) || !Text(reply.Message, 2048) ||
                (identity.IsLoggedIn && (identity.Generation == 0 || identity.UserId == 0 ||
                 string.IsNullOrEmpty(identity.GroupId) || string.IsNullOrEmpty(identity.DeviceId))) ||
                !Text(reply.AccessToken, 32768) || !Text(reply.Url, 2048))
                throw new SerializationException();
        }

        private static bool Text(string value, int maximum)
        {
            // Null is allowed, and any control character, including tab and newline, rejects the
            // value.
            if (value == null) return true;
            if (value.Length > maximum) return false;
            foreach (var c in value) if (char.IsControl(c)) return false;
            return true;
        }

        private bool MarkerExists()
        {
            // Any file-system error counts as the marker being absent.
            try { return marker != null && File.Exists(marker); }
            catch { return false; }
        }

        private void MarkProtocol()
        {
            if (marker == null || MarkerExists()) return;
            // Writes "v1" without a BOM. Failures are ignored, so the marker is best-effort and is
            // tried again on the next successful call.
            try { Directory.CreateDirectory(Path.GetDirectoryName(marker)); File.WriteAllText(marker, "v1", Utf8); }
            catch { }
        }

        private void StartHost()
        {
            // No launch while the host is being updated.
            if (UpdateInProgress(updateMutexName)) return;
            lock (stateLock)
            {
                // Holding stateLock makes concurrent callers share one launch per 3-second window.
                if (DateTime.UtcNow - lastStartUtc < TimeSpan.FromSeconds(3)) return;
                lastStartUtc = DateTime.UtcNow;
                var installed = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Programs", "Miravik", "AccountHost", "Miravik.AccountHost.exe");
                var adjacent = Path.Combine(Path.GetDirectoryName(typeof(DesktopAccountClient).Assembly.Location),
                    "AccountHost", "Miravik.AccountHost.exe");
                // Prefers the per-user install under LocalApplicationData and falls back to an
                // AccountHost folder beside this assembly. If neither exists, nothing is started.
                var path = File.Exists(installed) ? installed : adjacent;
                if (!File.Exists(path)) return;
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden });
            }
        }

        internal static bool UpdateInProgress(string name)
        {
            try
            {
                // The mutex is only opened, never acquired, so its mere existence signals an
                // update. Access denied also means it exists and counts as in progress.
                using (var mutex = Mutex.OpenExisting(name, MutexRights.Synchronize)) return true;
            }
            catch (WaitHandleCannotBeOpenedException) { return false; }
            catch (UnauthorizedAccessException) { return true; }
        }

        private void Listen()
        {
            string last = null;
            while (!stopped.WaitOne(0))
            {
                // Read can itself launch the host through Exchange when the pipe is not there.
                var identity = Read();
                if (stopped.WaitOne(0)) break;
                // DeviceId, Account and DisplayName are left out, so changes only to those never
                // raise Changed. The first pass always raises it because last starts as null.
                var value = identity.IsLoggedIn + ":" + identity.UserId + ":" +
                            identity.Generation + ":" + identity.GroupId + ":" +
                            identity.Status + ":" + identity.Message;
                if (value != last)
                {
                    last = value;
                    try { if (Changed != null) Changed(identity); } catch { }
                }
                try
                {
                    using (var changed = EventWaitHandle.OpenExisting(eventName, EventWaitHandleRights.Synchronize))
                    {
                        // Index 0 means stop was signalled. A signal from the host or the 5-second
                        // timeout both lead to another Read.
                        if (WaitHandle.WaitAny(new WaitHandle[] { stopped, changed }, 5000) == 0) break;
                        // Waits another 150 ms after a change signal before re-reading, while
                        // still honouring stop.
                        if (stopped.WaitOne(150)) break;
                    }
                }
                catch (WaitHandleCannotBeOpenedException)
                {
                    // The event does not exist yet, for example when no host is running, so the
                    // loop falls back to polling every 5 seconds.
                    if (stopped.WaitOne(5000)) break;
                }
                catch (UnauthorizedAccessException)
                {
                    if (stopped.WaitOne(5000)) break;
                }
            }
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            stopped.Set();
            // Waits up to 3 seconds for the listener, but skips the join when Dispose runs on the
            // listener itself, for example from a Changed handler, which would otherwise wait on
            // its own thread.
            if (listener != null && !ReferenceEquals(Thread.CurrentThread, listener)) listener.Join(3000);
        }

        [DataContract]
        private sealed class Request
        {
            [DataMember(Name="version")] public int Version;
            [DataMember(Name="method")] public string Method;
            [DataMember(Name="product")] public string Product;
            [DataMember(Name="pid")] public int Pid;
            [DataMember(Name="payload")] public Payload Payload;
        }

        [DataContract]
        private sealed class Payload
        {
            [DataMember(Name="mode",EmitDefaultValue=false)] public string Mode;
            [DataMember(Name="target",EmitDefaultValue=false)] public string Target;
        }

        [DataContract]
        internal sealed class Reply
        {
            [DataMember(Name="version",IsRequired=true)] public int Version { get; set; }
            [DataMember(Name="status",IsRequired=true)] public string Status { get; set; }
            [DataMember(Name="identity",IsRequired=true)] public DesktopIdentity Identity { get; set; }
            [DataMember(Name="message")] public string Message { get; set; }
            [DataMember(Name="accessToken")] public string AccessToken { get; set; }
            [DataMember(Name="expiresUtc")] public string ExpiresUtc { get; set; }
            [DataMember(Name="url")] public string Url { get; set; }
        }
    }
}
