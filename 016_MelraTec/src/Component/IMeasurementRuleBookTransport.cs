/*
 * Declares the transport for measurement rule books: listing books, fetching one revision's
 * manifest and asset list as JSON, and downloading an asset to a file.
 */
using Newtonsoft.Json.Linq;
using System;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Miravik.Controls;
using Miravik.Common;

namespace MelraTec.Component
{
    interface IMeasurementRuleBookTransport
    {
        Task<JToken> BooksAsync(CancellationToken token);
        Task<JToken> ManifestAsync(string bookId, string revision, CancellationToken token);
        Task<JToken> AssetsAsync(string bookId, string revision, CancellationToken token);
        /// <summary>
        /// Takes the expected byte count and hash together with the destination path, and reports
        /// progress through an int callback.
        /// </summary>
        Task DownloadAsync(string bookId, string revision, string assetId, string destination, long bytes, string hash, Action<int> progress, CancellationToken token);
    }
}
