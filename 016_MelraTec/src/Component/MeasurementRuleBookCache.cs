/*
 * Keeps a per-service local cache of measurement rule books: a JSON catalog of book versions plus
 * one verified folder per downloaded book version. The constructor loads the catalog from disk or
 * from bundled seeds. RefreshAsync replaces it with the transport's list. EnsureAvailableAsync
 * fetches a book's manifest, database and assets into a staging folder, checks every size and
 * SHA-256 hash, then moves the folder into place. Lookups try the versioned cache folder, then the
 * bundled root, then the legacy root. Shared state is guarded by _gate, and a static semaphore
 * runs downloads one at a time across all instances.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MelraTec.Component
{
    /// <summary>
    /// Network failures that OfflineFailure accepts fall back to local data instead of surfacing.
    /// Every other failure propagates to the caller.
    /// </summary>
    internal sealed class MeasurementRuleBookCache
    {
        /// <summary>
        /// Upper bound (64 MiB) on a whole book package; ValidateCatalog rejects rows whose bytes
        /// exceed it or fall below 512.
        /// </summary>
        private const long MaximumPackageBytes = 64L * 1024L * 1024L;
        /// <summary>
        /// Per-asset limit (8 MiB), checked in ValidateAssets before anything is downloaded.
        /// </summary>
        private const long MaximumAssetBytes = 8L * 1024L * 1024L;
        /// <summary>
        /// Size cap (16 MiB) for any JSON this class reads or writes, including the serialized
        /// catalog array.
        /// </summary>
        private const int MaximumCatalogBytes = 16 * 1024 * 1024;
        /// <summary>
        /// Static, so two cache instances still never stage downloads concurrently; only
        /// EnsureAvailableAsync waits on it.
        /// </summary>
        private static readonly SemaphoreSlim TransferGate = new SemaphoreSlim(1, 1);
        private readonly string _serviceUrl;
        /// <summary>
        /// services/&lt;first 32 hex chars of SHA-256 of the service URL&gt; under the cache root,
        /// so catalogs and books from different services never share folders.
        /// </summary>
        private readonly string _root;
        private readonly string _bundledRoot;
        private readonly string _catalogPath;
        /// <summary>
        /// The unhashed cache root itself, searched as &lt;root&gt;/&lt;bookId&gt;/&lt;version
        /// folders&gt; when no exact versioned folder is found.
        /// </summary>
        private readonly string _legacyRoot;
        private readonly IMeasurementRuleBookTransport _transport;
        /// <summary>
        /// Callback that throws when a book folder is unusable; ValidFolder turns the exception
        /// types it lists into a false result.
        /// </summary>
        private readonly Action<string> _validateFolder;
        /// <summary>
        /// Each call returns a check action that is invoked at checkpoints before and after every
        /// await; whatever it throws aborts the operation unless OfflineFailure accepts it.
        /// </summary>
        private readonly Func<Action> _captureIdentity;
        private readonly object _gate = new object();
        /// <summary>
        /// Last folder resolved per bookId; AvailableFolder re-validates an entry before trusting
        /// it.
        /// </summary>
        private readonly Dictionary<string, string> _opened = new Dictionary<string, string>(StringComparer.Ordinal);
        private JArray _books;
        /// <summary>
        /// Set when the on-disk catalog could not be read; ListBooks throws while it is true, and a
        /// successful refresh clears it.
        /// </summary>
        private bool _invalidCatalog;

        /// <summary>
        /// Null when the last catalog refresh or download succeeded, otherwise a user-facing note
        /// about offline fallback.
        /// </summary>
        internal string StatusMessage { get; private set; }
        /// <summary>
        /// True only after the most recent RefreshAsync stored a catalog from the transport.
        /// </summary>
        internal bool CatalogOnline { get; private set; }

        /// <summary>
        /// ReadCatalog runs last because it depends on _catalogPath, _serviceUrl and _bundledRoot
        /// already being set.
        /// </summary>
        internal MeasurementRuleBookCache(string bundledRoot, string cacheRoot, string serviceUrl,
            IMeasurementRuleBookTransport transport, Action<string> validateFolder,
            Func<Action> captureIdentity)
        {
            _bundledRoot = Path.GetFullPath(bundledRoot);
            _serviceUrl = serviceUrl;
            _legacyRoot = Path.GetFullPath(cacheRoot);
            string serviceHash = TextHash(serviceUrl, 32);
            _root = Path.Combine(Path.GetFullPath(cacheRoot), "services", serviceHash);
            _catalogPath = Path.Combine(_root, "catalog-v1.json");
            _transport = transport ?? throw new ArgumentNullException("transport");
            _validateFolder = validateFolder ?? throw new ArgumentNullException("validateFolder");
            _captureIdentity = captureIdentity ?? throw new ArgumentNullException("captureIdentity");
            _books = ReadCatalog();
        }

        /// <summary>
        /// Returns a deep clone so callers can edit the result without touching the cached catalog.
        /// </summary>
        internal JArray ListBooks()
        {
            lock (_gate)
            {
                if (_invalidCatalog)
                    throw new InvalidDataException("计量规则书目缓存损坏，请联网刷新规范目录。");
                // A null catalog is treated as empty rather than as corrupt.
                return (JArray)(_books ?? new JArray()).DeepClone();
            }
        }

        /// <summary>
        /// Resets CatalogOnline first, so any failed refresh leaves it false even when local data
        /// is still shown.
        /// </summary>
        internal async Task RefreshAsync(CancellationToken token)
        {
            CatalogOnline = false;
            Action ensure = _captureIdentity();
            ensure();
            try
            {
                // The transport result must be a JArray; anything else becomes null and
                // ValidateCatalog rejects it.
                JArray catalog = ValidateCatalog(await _transport.BooksAsync(token).ConfigureAwait(false) as JArray);
                token.ThrowIfCancellationRequested();
                ensure();
                lock (_gate)
                {
                    // The file is written before the in-memory swap, so a write failure leaves
                    // both the file and _books on the previous catalog.
                    WriteJson(_catalogPath, new JObject { ["serviceUrl"] = _serviceUrl, ["books"] = catalog });
                    _books = catalog;
                    _invalidCatalog = false;
                    StatusMessage = null;
                    CatalogOnline = true;
                }
            }
            catch (Exception error) when (!token.IsCancellationRequested && OfflineFailure(error))
            {
                ensure();
                // Called only for its side effect: it throws if the local catalog is corrupt, so
                // the offline path never hides a broken cache.
                ListBooks();
                StatusMessage = "暂时无法连接资料服务，显示本地书目；已下载的规范可继续阅读。";
                Miravik.Common.LogHelper.Warning("计量规则书目暂不可刷新：" + error.GetType().Name);
            }
        }

        /// <summary>
        /// Offline lookup that never downloads; it throws when no validated local copy exists.
        /// </summary>
        internal string AvailableFolder(string bookId)
        {
            if (!SafeSegment(bookId)) throw new ArgumentException("规范版本标识无效。");
            lock (_gate)
            {
                string folder;
                // Cached entries are re-validated with no catalog row, so only the manifest
                // bookId, the folder callback and the asset hashes are checked.
                if (_opened.TryGetValue(bookId, out folder) && ValidFolder(folder, bookId, null)) return folder;
            }
            // Book goes through ListBooks and therefore throws if the catalog is marked corrupt.
            JObject row = Book(bookId);
            string exact = ExactFolder(bookId, row);
            if (exact != null) return exact;
            throw new InvalidOperationException("这本规范尚未下载，请联网打开该书；下载完成后可离线阅读。");
        }

        /// <summary>
        /// Downloads the catalog's version of a book unless a matching verified copy already
        /// exists. Progress runs 0–98 while downloading, 99 while validating and 100 when done.
        /// </summary>
        internal async Task EnsureAvailableAsync(string bookId, Action<int, string> progress, CancellationToken token)
        {
            if (!SafeSegment(bookId)) throw new ArgumentException("规范版本标识无效。");
            Action ensure = _captureIdentity();
            ensure();
            // Waiting happens after the first identity check, so a stale identity fails without
            // queuing behind another download.
            await TransferGate.WaitAsync(token).ConfigureAwait(false);
            string staged = null;
            try
            {
                ensure();
                JObject row = Book(bookId);
                // A usable local copy is reused before the catalog-row null check, so bundled or
                // legacy books open even if the catalog lacks them.
                string exact = ExactFolder(bookId, row);
                if (exact != null)
                {
                    SetOpened(bookId, exact);
                    progress?.Invoke(100, "已使用校验通过的本地规范。");
                    return;
                }
                if (row == null) throw new InvalidOperationException("本地书目中没有这本规范，请联网刷新规范目录。");

                string revision = row.Value<string>("revision");
                progress?.Invoke(0, "正在读取规范清单…");
                JObject manifest = await _transport.ManifestAsync(bookId, revision, token).ConfigureAwait(false) as JObject;
                // The manifest must match the catalog row's id, revision, size and hash, which
                // ties the downloaded database to the row the user picked.
                ValidateManifest(manifest, row);
                ensure();
                JArray assets = await _transport.AssetsAsync(bookId, revision, token).ConfigureAwait(false) as JArray;
                ValidateAssets(assets, manifest);
                token.ThrowIfCancellationRequested();
                ensure();

                string bookParent = BookParent(bookId);
                // Checked before creating the folder so no staging directory is ever created
                // through a link.
                AssertNoReparse(bookParent);
                Directory.CreateDirectory(bookParent);
                // Staging names start with '.', which PreviousFolder and LegacyFolder skip, so a
                // half-written folder is never offered as a fallback.
                staged = Path.Combine(bookParent, ".staging-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(staged);
                // Example: a 10,000,000-byte database plus assets of 1,500,000 and 500,000 bytes
                // gives total 12,000,000. The manifest bytes equal the row's bytes, which must be
                // at least 512, so total is never zero.
                long total = manifest.Value<long>("bytes") + assets.Sum(a => a.Value<long>("bytes"));
                long completed = 0;
                string db = manifest.Value<string>("db");
                // The database is fetched first with a null assetId; its size and hash come from
                // the manifest.
                await DownloadFileAsync(bookId, revision, null, staged, db,
                    manifest.Value<long>("bytes"), manifest.Value<string>("sha256"),
                    completed, total, progress, token).ConfigureAwait(false);
                completed += manifest.Value<long>("bytes");
                foreach (JObject asset in assets)
                {
                    ensure();
                    await DownloadFileAsync(bookId, revision, asset.Value<string>("assetId"), staged,
                        asset.Value<string>("relativePath"), asset.Value<long>("bytes"),
                        asset.Value<string>("sha256"), completed, total, progress, token).ConfigureAwait(false);
                    completed += asset.Value<long>("bytes");
                }
                // Both files are written into the staged folder so ValidFolder can later re-verify
                // the book from disk alone.
                WriteJson(Path.Combine(staged, "book.json"), manifest);
                WriteJson(Path.Combine(staged, "download-assets.json"), new JObject { ["assets"] = assets });
                progress?.Invoke(99, "正在校验规范数据库和图片…");
                // The folder callback and the asset hash pass both run on the staged copy before
                // it is moved anywhere visible.
                _validateFolder(staged);
                ValidateAssetFiles(staged, assets);
                token.ThrowIfCancellationRequested();
                ensure();

                // The version folder name is derived from revision and package hash, so a new
                // revision never overwrites an older verified copy.
                string finalFolder = VersionFolder(bookId, row);
                lock (_gate)
                {
                    if (Directory.Exists(finalFolder))
                    {
                        // If another download already produced a valid folder, that folder is kept
                        // and the finally block deletes this staging copy.
                        if (ValidFolder(finalFolder, bookId, row)) { SetOpened(bookId, finalFolder); return; }
                        // A bad existing folder is renamed aside rather than deleted; the
                        // ".invalid-" marker keeps PreviousFolder from choosing it.
                        Directory.Move(finalFolder, finalFolder + ".invalid-" + Guid.NewGuid().ToString("N"));
                    }
                    Directory.Move(staged, finalFolder);
                    // Cleared so the finally block does not delete the folder that now holds the
                    // book.
                    staged = null;
                    SetOpened(bookId, finalFolder);
                    StatusMessage = null;
                }
                progress?.Invoke(100, "规范已下载，可离线阅读。");
            }
            catch (Exception error) when (!token.IsCancellationRequested && OfflineFailure(error))
            {
                ensure();
                // The fallback accepts any verified version of the book, not just the catalog's
                // revision.
                string previous = PreviousFolder(bookId);
                if (previous == null) throw new InvalidOperationException("无法连接资料服务，且这本规范尚未下载。请联网后重新打开该书。", error);
                SetOpened(bookId, previous);
                StatusMessage = "资料服务暂不可用，正在阅读校验通过的本地版本。";
                progress?.Invoke(100, StatusMessage);
            }
            finally
            {
                // Staging is removed on every failure path; a linked staging path is left in
                // place, because the reparse check throws and that exception is swallowed.
                if (staged != null)
                {
                    try { AssertNoReparse(staged); if (Directory.Exists(staged)) Directory.Delete(staged, true); }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
                // Released in finally so a failed or cancelled download never blocks later ones.
                TransferGate.Release();
            }
        }

        /// <summary>
        /// Downloads one file into the staging folder through the transport, then re-verifies its
        /// size and hash itself.
        /// </summary>
        private async Task DownloadFileAsync(string bookId, string revision, string assetId, string staged,
            string relative, long bytes, string hash, long completed, long total,
            Action<int, string> progress, CancellationToken token)
        {
            string path = SafeFile(staged, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Example: completed 0, bytes 10,000,000, percent 50, total 12,000,000 → 5,000,000 ×
            // 98 / 12,000,000 = 40 after integer division. The cap at 98 keeps 99 and 100 for the
            // later steps.
            await _transport.DownloadAsync(bookId, revision, assetId, path, bytes, hash,
                percent => progress?.Invoke((int)Math.Min(98, ((completed + bytes * percent / 100) * 98) / total), "正在下载本书资料…"),
                token).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            // Verified even though the transport also receives the size and hash, so a file that
            // does not match never reaches validation.
            VerifyFile(path, bytes, hash);
        }

        private void SetOpened(string id, string folder) { lock (_gate) _opened[id] = folder; }
        /// <summary>
        /// Uses ListBooks, so it returns a cloned row and throws on a corrupt catalog; a missing id
        /// gives null.
        /// </summary>
        private JObject Book(string id) { return ListBooks().OfType<JObject>().FirstOrDefault(b => b.Value<string>("bookId") == id); }
        /// <summary>
        /// Folder name is the first 32 hex chars of SHA-256 over revision, a newline and the
        /// lowercased package hash.
        /// </summary>
        private string VersionFolder(string id, JObject row) { return Path.Combine(BookParent(id), TextHash(row.Value<string>("revision") + "\n" + row.Value<string>("sha256").ToLowerInvariant(), 32)); }
        /// <summary>
        /// Per-book parent is the first 16 hex chars of SHA-256 of the bookId, under
        /// &lt;root&gt;/books.
        /// </summary>
        private string BookParent(string id) { return Path.Combine(_root, "books", TextHash(id, 16)); }

        /// <summary>
        /// Tries the versioned cache folder, then &lt;bundledRoot&gt;/&lt;id&gt;, then the legacy
        /// root; with a row every candidate must also match it. Returns null when none is valid.
        /// </summary>
        private string ExactFolder(string id, JObject row)
        {
            if (row != null)
            {
                string cached = VersionFolder(id, row);
                if (ValidFolder(cached, id, row)) return cached;
            }
            string bundled = Path.Combine(_bundledRoot, id);
            if (ValidFolder(bundled, id, row)) return bundled;
            return LegacyFolder(id, row);
        }

        /// <summary>
        /// Looks for any verified copy of the book without a catalog row. Newest by last write time
        /// wins, and staging or invalidated folders are skipped.
        /// </summary>
        private string PreviousFolder(string id)
        {
            string parent = BookParent(id);
            AssertNoReparse(parent);
            if (Directory.Exists(parent))
                foreach (string folder in Directory.GetDirectories(parent).OrderByDescending(Directory.GetLastWriteTimeUtc))
                    if (!Path.GetFileName(folder).StartsWith(".", StringComparison.Ordinal) && Path.GetFileName(folder).IndexOf(".invalid-", StringComparison.Ordinal) < 0 && ValidFolder(folder, id, null)) return folder;
            string bundled = Path.Combine(_bundledRoot, id);
            if (ValidFolder(bundled, id, null)) return bundled;
            return LegacyFolder(id, null);
        }

        /// <summary>
        /// Newest subfolder first; dot-prefixed folders are skipped and null means nothing usable.
        /// </summary>
        private string LegacyFolder(string id, JObject row)
        {
            string folder = Path.Combine(_legacyRoot, id);
            AssertNoReparse(folder);
            if (!Directory.Exists(folder)) return null;
            foreach (string candidate in Directory.GetDirectories(folder).OrderByDescending(Directory.GetLastWriteTimeUtc))
                if (!Path.GetFileName(candidate).StartsWith(".", StringComparison.Ordinal))
                {
                    if (ValidFolder(candidate, id, row)) return candidate;
                }
            return null;
        }

        /// <summary>
        /// Returns false instead of throwing for the exception types listed in the filter; any
        /// other exception still propagates.
        /// </summary>
        private bool ValidFolder(string folder, string id, JObject row)
        {
            try
            {
                AssertNoReparse(folder);
                string manifestPath = Path.Combine(folder, "book.json");
                if (!File.Exists(manifestPath)) return false;
                JObject manifest = ReadJson(manifestPath);
                if (manifest.Value<string>("bookId") != id)
                    return false;
                // With a row, the folder's manifest must also match that catalog entry; without
                // one, any version of the book passes.
                if (row != null)
                    ValidateManifest(manifest, row);
                _validateFolder(folder);
                string assetsPath = Path.Combine(folder, "download-assets.json");
                // Asset hashes are checked only when the asset list file exists, so folders
                // without one pass on the manifest and callback alone.
                if (File.Exists(assetsPath)) ValidateAssetFiles(folder, ReadJson(assetsPath)["assets"] as JArray);
                return true;
            }
            catch (Exception error) when (error is IOException || error is InvalidDataException || error is UnauthorizedAccessException || error is JsonException || error is FormatException || error is ArgumentException || error is InvalidCastException || error is OverflowException) { return false; }
        }

        /// <summary>
        /// Tries the saved catalog, then bundled-books.json, then each bundled subfolder's
        /// book.json as a catalog row. The first source that exists is used even if it turns out
        /// invalid.
        /// </summary>
        private JArray ReadCatalog()
        {
            try
            {
                if (File.Exists(_catalogPath))
                {
                    AssertNoReparse(_catalogPath);
                    JObject document = ReadJson(_catalogPath);
                    // A catalog saved for another service URL (compared case-insensitively) counts
                    // as corrupt rather than being reused.
                    if (!string.Equals(document.Value<string>("serviceUrl"), _serviceUrl, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("规范书目服务来源不一致。");
                    return ValidateCatalog(document["books"] as JArray);
                }
                string seed = Path.Combine(_bundledRoot, "bundled-books.json");
                if (File.Exists(seed)) return ValidateCatalog(ReadJson(seed)["books"] as JArray);
                JArray books = new JArray();
                if (Directory.Exists(_bundledRoot))
                    foreach (string folder in Directory.GetDirectories(_bundledRoot))
                        if (File.Exists(Path.Combine(folder, "book.json"))) books.Add(ReadJson(Path.Combine(folder, "book.json")));
                return ValidateCatalog(books);
            }
            catch (Exception error) when (error is IOException || error is InvalidDataException || error is UnauthorizedAccessException || error is JsonException || error is FormatException || error is InvalidCastException || error is OverflowException)
            {
                // The catalog is marked corrupt but still returned empty, so construction succeeds
                // and only ListBooks throws afterwards.
                _invalidCatalog = true;
                Miravik.Common.LogHelper.Warning("计量规则书目缓存无效：" + error.GetType().Name);
                return new JArray();
            }
        }

        /// <summary>
        /// Rejects the whole list on any bad or duplicate row rather than skipping it. Accepts at
        /// most 2000 rows and 16 MiB of serialized JSON.
        /// </summary>
        internal static JArray ValidateCatalog(JArray books)
        {
            if (books == null || books.Count > 2000
                || Encoding.UTF8.GetByteCount(books.ToString(Formatting.None)) > MaximumCatalogBytes)
                throw new InvalidDataException("规范书目格式或大小无效。");
            HashSet<string> ids = new HashSet<string>(StringComparer.Ordinal);
            JArray normalized = new JArray();
            foreach (JToken token in books)
            {
                JObject row = token as JObject;
                // A missing schemaVersion counts as 1. Title, region and category must be
                // non-blank, and bookIds are unique by ordinal comparison.
                if (row == null || !SafeSegment(row.Value<string>("bookId")) || !SafeSegment(row.Value<string>("revision")) || !ids.Add(row.Value<string>("bookId")) || !Hash(row.Value<string>("sha256")) || row.Value<long?>("bytes") == null || row.Value<long>("bytes") < 512 || row.Value<long>("bytes") > MaximumPackageBytes || (row.Value<int?>("schemaVersion") ?? 1) != 1 || string.IsNullOrWhiteSpace(row.Value<string>("title")) || string.IsNullOrWhiteSpace(row.Value<string>("region")) || string.IsNullOrWhiteSpace(row.Value<string>("category")))
                    throw new InvalidDataException("规范书目包含无效或重复的版本记录。");
                // Example: {title:"A", displayTitle:"B"} becomes title "B" with sourceTitle "A".
                // An existing sourceTitle is kept, so a re-read of a saved catalog is unchanged.
                JObject normalizedRow = (JObject)row.DeepClone();
                normalizedRow["schemaVersion"] = 1;
                normalizedRow["sourceTitle"] = row["sourceTitle"]?.DeepClone() ?? row["title"].DeepClone();
                normalizedRow["title"] = row["displayTitle"]?.DeepClone() ?? row["title"].DeepClone();
                normalized.Add(normalizedRow);
            }
            return normalized;
        }

        /// <summary>
        /// Unlike the catalog, the manifest must state schemaVersion 1 explicitly and have
        /// encrypted set to true. Its db must be a single safe name ending in .xpl.
        /// </summary>
        private static void ValidateManifest(JObject manifest, JObject row)
        {
            if (manifest == null || manifest.Value<string>("bookId") != row.Value<string>("bookId")
                || manifest.Value<string>("revision") != row.Value<string>("revision")
                || manifest.Value<int?>("schemaVersion") != 1
                || manifest.Value<bool?>("encrypted") != true
                || !SafeSegment(manifest.Value<string>("db")) || !manifest.Value<string>("db").EndsWith(".xpl", StringComparison.OrdinalIgnoreCase)
                || manifest.Value<long?>("bytes") != row.Value<long?>("bytes")
                || !string.Equals(manifest.Value<string>("sha256"), row.Value<string>("sha256"), StringComparison.OrdinalIgnoreCase)
                || string.IsNullOrWhiteSpace(manifest.Value<string>("region")) || string.IsNullOrWhiteSpace(manifest.Value<string>("category")))
                throw new InvalidDataException("规范清单与所选书目版本不一致。");
        }

        /// <summary>
        /// Checks the asset list against the manifest before any download. Asset ids are unique and
        /// limited to 180 safe characters, and the combined size stays within 128 MiB.
        /// </summary>
        private static void ValidateAssets(JArray assets, JObject manifest)
        {
            if (assets == null || assets.Count > 2000) throw new InvalidDataException("规范图片清单无效。");
            HashSet<string> ids = new HashSet<string>(StringComparer.Ordinal);
            // Seeded with the reserved file names, so no asset path can collide with book.json,
            // download-assets.json or the database. Paths compare case-insensitively with
            // backslashes as slashes.
            HashSet<string> paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "book.json", "download-assets.json", manifest.Value<string>("db") };
            long total = 0;
            foreach (JObject asset in assets)
            {
                string assetId = asset.Value<string>("assetId");
                string relative = asset.Value<string>("relativePath");
                long bytes = asset.Value<long?>("bytes") ?? 0;
                if (string.IsNullOrWhiteSpace(assetId) || assetId.Length > 180 || assetId.Any(c => !char.IsLetterOrDigit(c) && c != '-' && c != '_' && c != '.' && c != ':') || !ids.Add(assetId) || !SafeRelative(relative) || !paths.Add(relative.Replace('\\', '/')) || !Hash(asset.Value<string>("sha256")) || bytes < 1 || bytes > MaximumAssetBytes || new[] { "image/png", "image/jpeg", "image/webp" }.Contains(asset.Value<string>("mime")) == false) throw new InvalidDataException("规范图片清单包含无效的图片或路径。");
                total += bytes;
                if (total > 128L * 1024L * 1024L) throw new InvalidDataException("单本规范的图片超过大小限制。");
            }
            // A declared cover or thumbnail must be one of the paths in that set, which also
            // includes the reserved names.
            foreach (string key in new[] { "cover", "coverThumbnail" })
            {
                string value = manifest.Value<string>(key);
                if (!string.IsNullOrWhiteSpace(value) && !paths.Contains(value.Replace('\\', '/'))) throw new InvalidDataException("规范图片清单缺少清单声明的封面。");
            }
        }

        /// <summary>
        /// Reads nothing but the files named in the list; a null list counts as invalid data.
        /// </summary>
        private static void ValidateAssetFiles(string folder, JArray assets)
        {
            if (assets == null) throw new InvalidDataException("规范缓存缺少图片清单。");
            foreach (JObject asset in assets)
                VerifyFile(SafeFile(folder, asset.Value<string>("relativePath")), asset.Value<long>("bytes"), asset.Value<string>("sha256"));
        }

        /// <summary>
        /// Length is compared before hashing, so a wrong-size file fails without being read. Hex
        /// digests compare case-insensitively.
        /// </summary>
        private static void VerifyFile(string path, long bytes, string expected)
        {
            AssertNoReparse(path);
            if (!File.Exists(path) || new FileInfo(path).Length != bytes) throw new InvalidDataException("规范文件缺失或大小不一致。");
            using (FileStream stream = File.OpenRead(path))
            using (SHA256 sha = SHA256.Create())
                if (!string.Equals(Hex(sha.ComputeHash(stream)), expected, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("规范文件校验失败。");
        }

        /// <summary>
        /// char.IsLetterOrDigit also accepts non-ASCII letters and digits; "." and ".." are
        /// rejected outright.
        /// </summary>
        private static bool SafeSegment(string value, int maximum = 96)
        { return !string.IsNullOrWhiteSpace(value) && value.Length <= maximum && value != "." && value != ".." && value.All(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == '.'); }
        /// <summary>
        /// Exactly 64 hex digits in either case, the length of a SHA-256 hex digest.
        /// </summary>
        private static bool Hash(string value) { return value != null && value.Length == 64 && value.All(Uri.IsHexDigit); }
        private static string Hex(byte[] value) { return BitConverter.ToString(value).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// Truncated lowercase hex prefix of SHA-256; length must be at most 64.
        /// </summary>
        private static string TextHash(string value, int length) { using (SHA256 sha = SHA256.Create()) return Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(value))).Substring(0, length); }
        /// <summary>
        /// Every segment must pass SafeSegment, so empty segments such as in "a//b", and any "..",
        /// are rejected.
        /// </summary>
        private static bool SafeRelative(string value) { return !string.IsNullOrWhiteSpace(value) && value.Length <= 240 && !Path.IsPathRooted(value) && value.IndexOfAny(new[] { ':', '%', '\0' }) < 0 && value.Replace('\\', '/').Split('/').All(part => SafeSegment(part)); }
        private static string SafeFile(string root, string relative)
        {
            if (!SafeRelative(relative)) throw new InvalidDataException("规范文件相对路径无效。");
            // The prefix ends with a separator, so a sibling such as "staging2" cannot pass as
            // inside "staging".
            string prefix = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string path = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
            if (!path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("规范文件路径越界。");
            AssertNoReparse(path);
            return path;
        }
        /// <summary>
        /// Walks from the path up to the drive root, checking every existing component; components
        /// that do not exist yet are skipped.
        /// </summary>
        private static void AssertNoReparse(string path)
        {
            string cursor = Path.GetFullPath(path);
            while (!string.IsNullOrEmpty(cursor)) { if ((File.Exists(cursor)||Directory.Exists(cursor)) && (File.GetAttributes(cursor)&FileAttributes.ReparsePoint)!=0) throw new InvalidDataException("规范缓存不支持重解析路径。"); cursor=Path.GetDirectoryName(cursor); }
        }
        /// <summary>
        /// Size is checked before reading, so an oversized file is never loaded into memory.
        /// </summary>
        private static JObject ReadJson(string path) { AssertNoReparse(path); if(new FileInfo(path).Length>MaximumCatalogBytes)throw new InvalidDataException("规范清单超过大小限制。");return JObject.Parse(File.ReadAllText(path,Encoding.UTF8)); }
        private static void WriteJson(string path, JObject value)
        {
            AssertNoReparse(path);
            string text = value.ToString(Formatting.None);
            if (Encoding.UTF8.GetByteCount(text) > MaximumCatalogBytes) throw new InvalidDataException("规范目录超过大小限制。");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The temporary file sits in the same directory, so the replace or move keeps the
            // target either fully old or fully new.
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            // Written as UTF-8 without a byte order mark; the finally block removes the temporary
            // file if the swap did not consume it.
            try { File.WriteAllText(temporary, text, new UTF8Encoding(false)); if (File.Exists(path)) File.Replace(temporary, path, null, true); else File.Move(temporary, path); }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
        /// <summary>
        /// A QuotaApiException counts as offline only for 404 or 5xx, so a status such as 403
        /// propagates. Callers filter out their own token cancellation first, so a
        /// TaskCanceledException here is not from their token.
        /// </summary>
        private static bool OfflineFailure(Exception error) { QuotaApiException api = error as QuotaApiException; if (api != null) return api.StatusCode == HttpStatusCode.NotFound || (int)api.StatusCode >= 500; return error is HttpRequestException || error is TaskCanceledException; }
    }
}
