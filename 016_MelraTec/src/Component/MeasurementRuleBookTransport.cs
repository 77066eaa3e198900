/*
 * Implements the rule-book transport by passing each call to one QuotaApiClient, which lists
 * books, fetches a revision's manifest and assets, and downloads an asset to a path; tasks are
 * returned as the client produces them.
 */
using Miravik.Mix;
using Newtonsoft.Json.Linq;
using System;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace MelraTec.Component {
    internal sealed class MeasurementRuleBookTransport : IMeasurementRuleBookTransport {
        readonly QuotaApiClient _api = new QuotaApiClient();

        public Task<JToken> BooksAsync(CancellationToken token) => _api.RuleBooksAsync(token);

        public Task<JToken> ManifestAsync(string bookId, string revision, CancellationToken token) => _api.RuleBookManifestAsync(bookId, revision, token);

        public Task<JToken> AssetsAsync(string bookId, string revision, CancellationToken token) => _api.RuleBookAssetsAsync(bookId, revision, token);

        /// <summary>
        /// Size, hash, progress and cancellation are not checked here; they pass unchanged to the
        /// client.
        /// </summary>
        public Task DownloadAsync(string bookId, string revision, string assetId, string destination, long bytes, string hash, Action<int> progress, CancellationToken token) {
            return _api.DownloadRuleBookAsync(bookId, revision, assetId, destination, bytes, hash, progress, token);
        }
    }
}
