/*
 * Records feature usage events and uploads them in batches. A BusinessOperation is bound to a
 * FeatureContext and made ambient per async flow by Enter. Record turns each distinct outcome into
 * a BusinessUsageEvent and passes it to BusinessTelemetry.Enqueue. Enqueue writes the event as a
 * DPAPI-encrypted file in a per-user folder under local application data and starts
 * SendPendingAsync in the background at most once a minute. SendPendingAsync reads validated
 * batches of up to 100 files, posts them to the collect endpoint, and deletes the files only after
 * the server's counts match the batch.
 */
namespace Miravik.License;

using Miravik.Common;
using Miravik.Model;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

/// <summary>同一结果只记录一次；打开操作在同一用户和功能下复用父操作。</summary>
public sealed class BusinessOperation
{
    /// <summary>
    /// Holds the ambient operation for each async flow. Enter sets it and its scope restores the
    /// previous value, so nested scopes must be disposed innermost first.
    /// </summary>
    private static readonly AsyncLocal<BusinessOperation> Active = new();
    private readonly FeatureContext _context;
    private readonly string _action;
    /// <summary>
    /// Holds the outcomes this instance has already recorded. It is locked because Record may run
    /// on several threads, and a repeated outcome is dropped.
    /// </summary>
    private readonly HashSet<string> _recorded = new(StringComparer.Ordinal);
    /// <summary>
    /// Construction timestamp that terminal outcomes measure their duration from.
    /// </summary>
    private readonly long _started = Stopwatch.GetTimestamp();
    public static BusinessOperation Current => Active.Value;
    public Guid OperationId { get; }
    public DateTimeOffset OccurredAt { get; }
    public string FeatureId => _context?.FeatureId;
    public int UserId => _context?.UserId ?? 0;
    public bool IsExplicitInteraction { get; }

    public BusinessOperation(FeatureContext context, string action = "invoke", bool explicitInteraction = false)
    {
        _context = context; _action = action;
        // Explicit interaction is kept only for actions other than "open" and "invoke". Passing
        // true with either of those still yields false.
        IsExplicitInteraction = explicitInteraction && action != "open" && action != "invoke";
        var parent = Current;
        // An "open" inside an active operation for the same user and feature shares the parent's
        // OperationId, so both events group under one operation. Every other case gets a fresh id.
        OperationId = action == "open" && parent != null && parent.UserId == (context?.UserId ?? 0)
            && parent.FeatureId == context?.FeatureId ? parent.OperationId : Guid.NewGuid();
        OccurredAt = DateTimeOffset.UtcNow;
    }

    public void Record(string outcome, int? itemCount = null)
    {
        // A context without a logged-in user (id 0 or less) records nothing, and the outcome is
        // not marked as recorded.
        if (_context == null || _context.UserId <= 0) return;
        lock (_recorded) if (!_recorded.Add(outcome)) return;
        var value = new BusinessUsageEvent
        {
            EventId = Guid.NewGuid(), OperationId = OperationId,
            FeatureId = _context.FeatureId, Product = _context.Product, Channel = "plugin", Host = _context.Host,
            Action = _action, Outcome = outcome, Version = MiravikInfo.Version
        };
        // "attempted" and "opened" are stamped with the construction time and carry no duration.
        // Other outcomes use the current time and the elapsed milliseconds; for example, with a
        // Frequency of 10,000,000 and 25,000,000 elapsed ticks, DurationMs is 2500.
        value.OccurredAt = outcome == "attempted" || outcome == "opened" ? OccurredAt : DateTimeOffset.UtcNow;
        value.DurationMs = outcome == "attempted" || outcome == "opened" ? null :
            (long)((Stopwatch.GetTimestamp() - _started) * 1000.0 / Stopwatch.Frequency);
        value.ItemCount = itemCount;
        BusinessTelemetry.Enqueue(_context.UserId, value);
    }

    public IDisposable Enter()
    {
        var previous = Active.Value;
        // Also enters the operation's own feature context, so FeatureContext.Current matches while
        // the scope is open, and the restore undoes both.
        var featureScope = _context?.Enter();
        Active.Value = this;
        return new OperationScope(() => { Active.Value = previous; featureScope?.Dispose(); });
    }

    /// <summary>把耗时请求绑定到其创建时的功能操作和功能上下文。</summary>
    public static Func<T> CaptureFactory<T>(Func<T> create)
    {
        // Both ambient values are read when the factory is built, not when the returned delegate
        // runs.
        var operation = Current;
        var feature = FeatureContext.Current;
        return () =>
        {
            // Re-enters the captured operation and feature around create, so work run later or on
            // another thread is attributed to them. Either value may be null and is then skipped.
            using (operation?.Enter())
            using (feature?.Enter())
                return create();
        };
    }

    private sealed class OperationScope : IDisposable
    {
        private Action _restore;
        public OperationScope(Action restore) => _restore = restore;
        /// <summary>
        /// Exchange clears the action before invoking it, so a second Dispose does nothing.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _restore, null)?.Invoke();
    }
}

public static class BusinessTelemetry
{
    /// <summary>
    /// A feature id must start with a letter or digit and is at most 160 characters. A token is at
    /// most 48 characters and may not contain '/'.
    /// </summary>
    private static readonly Regex FeaturePattern = new(@"\A[A-Za-z0-9][A-Za-z0-9._:/-]{0,159}\z", RegexOptions.CultureInvariant);
    private static readonly Regex TokenPattern = new(@"\A[A-Za-z0-9][A-Za-z0-9._:-]{0,47}\z", RegexOptions.CultureInvariant);
    private static readonly HashSet<string> Outcomes = new(StringComparer.Ordinal)
    { "opened", "attempted", "succeeded", "failed", "cancelled", "blocked" };
    /// <summary>
    /// The gate has a single permit. SendPendingAsync takes it without waiting, so an overlapping
    /// upload returns false instead of queueing.
    /// </summary>
    private static readonly SemaphoreSlim UploadGate = new(1, 1);
    /// <summary>
    /// UTC ticks before which no new background upload starts.
    /// </summary>
    private static long _nextUploadTicks = 0;
    private static readonly string QueueRoot = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Miravik", "BusinessTelemetry", "v1");

    public static void Record(FeatureContext context, string action, string outcome) =>
        new BusinessOperation(context, action).Record(outcome);

    internal static void Enqueue(int userId, BusinessUsageEvent value)
    {
        try
        {
            SaveEvent(QueueRoot, userId, value);
            long now = DateTime.UtcNow.Ticks;
            long next = Interlocked.Read(ref _nextUploadTicks);
            // Only the caller whose compare-exchange moves the deadline one minute (600,000,000
            // ticks) ahead starts an upload, so concurrent enqueues within that minute start at
            // most one. The event is saved first, so it stays queued even when no upload starts.
            if (now >= next && Interlocked.CompareExchange(ref _nextUploadTicks, now + TimeSpan.FromMinutes(1).Ticks, next) == next)
                Task.Run(() => SendPendingAsync());
        }
        catch (Exception ex)
        {
            // Any failure, including the ArgumentException from SaveEvent, is logged by exception
            // type only and is not rethrown.
            LogHelper.Warn("保存功能使用记录失败：" + ex.GetType().Name);
        }
    }

    internal static void SaveEvent(string root, int userId, BusinessUsageEvent value)
    {
        if (userId <= 0 || value == null || value.EventId == Guid.Empty) throw new ArgumentException("无效行为记录。");
        var d = Path.Combine(root, userId.ToString(System.Globalization.CultureInfo.InvariantCulture));
        Directory.CreateDirectory(d);
        string f = Path.Combine(d, value.EventId.ToString("N") + ".event");
        // The file is named after the EventId, so saving the same event twice leaves the first
        // file untouched.
        if (File.Exists(f)) return;
        // Data goes first to a uniquely named ".pending" file, which the "*.event" search in
        // ReadBatch does not match. It is then moved into place, so readers never see a
        // half-written event.
        string temp = f + "." + Guid.NewGuid().ToString("N") + ".pending";
        try
        {
            // Encrypted with DPAPI for the current Windows user, so only that account can decrypt
            // it.
            var p = ProtectedData.Protect(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value)), null, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(temp, p);
            try { File.Move(temp, f); }
            catch (IOException) when (File.Exists(f)) { return; }
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    internal static List<KeyValuePair<string, BusinessUsageEvent>> ReadBatch(string root, int userId)
    {
        var result = new List<KeyValuePair<string, BusinessUsageEvent>>();
        var now = DateTimeOffset.UtcNow;
        var d = Path.Combine(root, userId.ToString(System.Globalization.CultureInfo.InvariantCulture));
        if (!Directory.Exists(d)) return result;
        // Files are taken in ordinal path order. Only events that pass HasValidEnvelope count
        // toward the limit, and reading stops at 100.
        foreach (var p in Directory.EnumerateFiles(d, "*.event").OrderBy(p => p, StringComparer.Ordinal))
        {
            // Unreadable, undecryptable or malformed files are logged and kept. Any other
            // exception type propagates to the caller.
            try
            {
                var e = JsonConvert.DeserializeObject<BusinessUsageEvent>(Encoding.UTF8.GetString(
                    ProtectedData.Unprotect(File.ReadAllBytes(p), null, DataProtectionScope.CurrentUser)));
                // An event that fails validation is skipped, but its file is not deleted and stays
                // on disk.
                if (!HasValidEnvelope(e, now)) continue;
                result.Add(new KeyValuePair<string, BusinessUsageEvent>(p, e));
                if (result.Count == 100) break;
            }
            catch (Exception ex) when (ex is IOException || ex is CryptographicException || ex is JsonException)
            { LogHelper.Warn("无法读取功能使用记录，原文件保留：" + ex.GetType().Name); }
        }
        return result;
    }

    private static bool HasValidEnvelope(BusinessUsageEvent value, DateTimeOffset now)
    {
        // The ids must be non-empty, and the feature, product, channel and host must all match
        // their patterns. Otherwise the whole event is rejected.
        if (value == null || value.EventId == Guid.Empty || value.OperationId == Guid.Empty
            || string.IsNullOrEmpty(value.FeatureId) || !FeaturePattern.IsMatch(value.FeatureId)
            || !ValidToken(value.Product) || !ValidToken(value.Channel) || !ValidToken(value.Host)) return false;
        string action = value.Action, outcome = value.Outcome;
        // A blank Outcome whose Action is itself an outcome name is checked as that outcome, with
        // action "open" for "opened" and "execute" otherwise. Only these local copies change; the
        // event does not.
        if (string.IsNullOrWhiteSpace(outcome) && Outcomes.Contains((action ?? "").ToLowerInvariant()))
        {
            outcome = action.ToLowerInvariant();
            action = outcome == "opened" ? "open" : "execute";
        }
        // A nullable comparison is false when the value is null, so a missing DurationMs or
        // ItemCount passes. Present values must lie in 0 to 86,400,000 ms and 0 to 1,000,000
        // items. OccurredAt must fall between the fixed lower bound and five minutes after now.
        return ValidToken(action) && Outcomes.Contains((outcome ?? "").Trim().ToLowerInvariant())
            && value.OccurredAt >= new DateTimeOffset(2020, 1, 1, 0, 0, 0, TimeSpan.Zero)
            && value.OccurredAt <= now.AddMinutes(5)
            && !(value.DurationMs < 0) && !(value.DurationMs > 86400000)
            && !(value.ItemCount < 0) && !(value.ItemCount > 1000000)
            && (value.Version ?? "").Length <= 64
            && (value.Version ?? "").IndexOfAny(new[] { '\r', '\n', '\0' }) < 0;
    }

    /// <summary>
    /// Null is treated as empty and surrounding whitespace is ignored, so a padded token still
    /// passes.
    /// </summary>
    private static bool ValidToken(string value) => TokenPattern.IsMatch((value ?? "").Trim());

    public static async Task<bool> SendPendingAsync()
    {
        if (!await UploadGate.WaitAsync(0).ConfigureAwait(false)) return false;
        try
        {
            // Only the current user's queue is sent. With nobody logged in, nothing is uploaded.
            int userId = UserSession.CurrentUser?.Id ?? 0; if (userId <= 0) return false;
            // Sends at most ten batches per call. It returns true when the queue empties or after
            // the tenth batch.
            for (int loops = 0; loops < 10; loops++)
            {
            var pending = ReadBatch(QueueRoot, userId);
            if (pending.Count == 0) return true;
            using (var request = BusinessApiRequest.Create(HttpMethod.Post,
                MiravikInfo.Domain.TrimEnd('/') + "/Api/UserEngagement/Collect", userId))
            {
                using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(20) })
                {
                request.Content = new StringContent(JsonConvert.SerializeObject(
                    new { events = pending.Select(p => p.Value).ToArray() }),
                    Encoding.UTF8, "application/json");
                using (var response = await client.SendAsync(request).ConfigureAwait(false))
                {
                if (!response.IsSuccessStatusCode) return false;
                var result = Newtonsoft.Json.Linq.JObject.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                // A batch counts as delivered only when success is true and accepted plus
                // duplicates equals the batch size, for example 97 accepted and 3 duplicates for
                // 100 events. Otherwise the files stay for a later attempt.
                if (result.Value<bool?>("success") != true || result.Value<int?>("accepted").GetValueOrDefault()
                    + result.Value<int?>("duplicates").GetValueOrDefault() != pending.Count) return false;
                }
                }
            }
            // Files are deleted only after a confirmed response, so a failed send resends the same
            // EventIds next time.
            foreach (var item in pending) File.Delete(item.Key);
            }
            return true;
        }
        catch (Exception ex)
        {
            // Any exception ends the run with false and keeps all unsent files. The gate is
            // released in finally.
            LogHelper.Warn("同步功能使用记录失败，原记录保留：" + ex.GetType().Name);
            return false;
        }
        finally { UploadGate.Release(); }
    }
}
