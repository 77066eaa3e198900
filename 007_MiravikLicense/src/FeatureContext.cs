/*
 * Holds a validated feature identity, product, host and user for attributing usage, and makes one
 * ambient per async flow through AsyncLocal. Capture builds one for the signed-in user and current
 * host, and Enter sets it as Current with a scope that restores the previous value. ForCurrentUser
 * rebuilds it with the same feature and the signed-in user read again.
 */
namespace Miravik.License;

using System;
using System.Linq;
using System.Threading;

/// <summary>有效使用归因所需的最小功能标识。</summary>
public sealed class FeatureContext
{
    private static readonly AsyncLocal<FeatureContext> Active = new();

    public static FeatureContext Current => Active.Value;

    public string Product { get; private set; }
    public string FeatureId { get; private set; }
    public string FeatureName { get; private set; }
    public string Host { get; private set; }
    public int UserId { get; private set; }

    public FeatureContext(string product, string controlId, string featureName, int userId, string host)
    {
        // The product is lowercased and "excel" becomes "table". Only cost, table, word and ppt
        // are accepted, and anything else throws.
        product = (product ?? "").ToLowerInvariant();
        if (product == "excel") product = "table";
        if (product != "cost" && product != "table" && product != "word" && product != "ppt")
            throw new ArgumentException("未知产品。", nameof(product));
        // A control id may hold only letters, digits, '_' and '-', so a FeatureId of the form
        // "product/controlId" contains exactly one '/'. ForCurrentUser relies on this when it
        // splits at the first '/'.
        if (string.IsNullOrWhiteSpace(controlId) || controlId.Any(c => !char.IsLetterOrDigit(c) && c != '_' && c != '-'))
            throw new ArgumentException("无效功能编号。", nameof(controlId));
        Product = product;
        FeatureId = product + "/" + controlId;
        FeatureName = featureName ?? controlId;
        UserId = userId;
        Host = host ?? "";
    }

    public static string CurrentProduct =>
        License.productKey == StorageKey.Excel ? "table" :
        License.productKey == StorageKey.Word ? "word" :
        License.productKey == StorageKey.Ppt ? "ppt" : "cost";

    /// <summary>
    /// The user id is 0 when nobody is logged in. The host is "wps" under WPS; otherwise it comes
    /// from the product as passed in, so "excel" and "table" both give "excel".
    /// </summary>
    public static FeatureContext Capture(string product, string controlId, string name) =>
        new(product, controlId, name, UserSession.CurrentUser?.Id ?? 0,
            Miravik.Common.MiravikInfo.IsWps() ? "wps" : product == "word" ? "word" : product == "ppt" ? "powerpoint" : "excel");

    public IDisposable Enter()
    {
        var previous = Active.Value;
        Active.Value = this;
        return new Scope(() => Active.Value = previous);
    }

    /// <summary>保留启动时功能身份，但重新读取当前已登录用户。</summary>
    public FeatureContext ForCurrentUser() =>
        new(Product, FeatureId.Substring(FeatureId.IndexOf('/') + 1), FeatureName,
            UserSession.CurrentUser?.Id ?? 0, Host);

    private sealed class Scope : IDisposable
    {
        private Action _restore;
        public Scope(Action restore) => _restore = restore;
        /// <summary>
        /// Exchange clears the action before invoking it, so restoring happens at most once.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _restore, null)?.Invoke();
    }
}
