/*
 * Reads rule-book packages (a book.json manifest, a SQLite database and image files) from a
 * bundled folder or a download cache, and turns them into JSON for outline, content, search, asset
 * and selection requests. Reads go through EnsurePackage, which checks the id and visibility,
 * replays the captured service identity and loads the manifest from the folder the cache reports.
 * Each call opens the database read-only and closes it. A 401 or 403 from a remote call is stored
 * in _serverAuthRejected, and later reads rethrow it until an online catalog refresh clears it.
 * Selection resolution walks the outline in document order and caps results at 20 items.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Miravik.Common;
using Miravik.License;
using Newtonsoft.Json.Linq;

namespace MelraTec.Component
{
    /// <summary>Reads managed reference-book packages.</summary>
    internal sealed class MeasurementRuleBookRepository
    {
        /// <summary>
        /// Cap on the distinct candidates AddCandidate accepts in one resolution. The next distinct
        /// candidate makes ResolveSelectionsCore report ExceedsLimit, and ResolveSelections turns
        /// that into an ArgumentException carrying InsertLimitMessage.
        /// </summary>
        internal const int MaximumInsertItems = 20;
        internal const string InsertLimitMessage = "本次选择超过 20 项，请减少选中内容后再插入。";
        /// <summary>
        /// Upper bound on the raw token count of one selection request. It is checked before the
        /// database is opened, and a larger request is rejected outright rather than trimmed.
        /// </summary>
        private const int MaximumSelectionTokens = 2_048;
        /// <summary>
        /// 8 × 1024 × 1024 = 8,388,608 bytes. AssetPath rejects any larger asset file before it
        /// hashes the file.
        /// </summary>
        private const int MaximumAssetBytes = 8 * 1024 * 1024;
        /// <summary>
        /// Serializes ValidateCachedFolder across all repository instances. In the shown code,
        /// ValidateDatabase is reached only from there, so VerifiedFiles is only read and written
        /// under this lock.
        /// </summary>
        private static readonly object PackageGate = new object();
        /// <summary>
        /// Keyed by full database path, ignoring case, and holding the hash, length and last-write
        /// time UTC of a database that passed the full check. ValidateDatabase skips rehashing only
        /// while all three still match.
        /// </summary>
        private static readonly Dictionary<string, Tuple<string, long, DateTime>> VerifiedFiles = new Dictionary<string, Tuple<string, long, DateTime>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Manifests and databases that declare a higher version are rejected. A manifest with no
        /// schemaVersion is treated as this version.
        /// </summary>
        private const int SupportedSchemaVersion = 1;
        private readonly string _bundledRoot;
        private readonly string _cacheRoot;
        private readonly MeasurementRuleBookPresentation _presentation;
        private readonly MeasurementRuleBookCache _downloads;
        private readonly string _serviceUrl;
        /// <summary>
        /// Identity check returned by QuotaApiClient.CaptureRuleBookIdentity. PrepareBookAsync sets
        /// it after a successful download, or EnsureReadIdentity captures it lazily on the first
        /// read. It is invoked before every package read.
        /// </summary>
        private Action _readIdentity;
        /// <summary>
        /// Last 401/403 error seen from the service. While it is set, EnsureReadIdentity and
        /// PrepareBookAsync rethrow it. Only RefreshCatalogAsync clears it.
        /// </summary>
        private QuotaApiException _serverAuthRejected;

        internal MeasurementRuleBookRepository()
        {
            _bundledRoot = Path.Combine(MiravikInfo.CurrentPath, "Resources", "data", "MeasurementRuleBooks");
            // If the bundled folder is missing, a sibling Business path reached through ".." is
            // tried. When neither exists, _bundledRoot keeps the first path, and lookups under it
            // simply find no files.
            if (!Directory.Exists(_bundledRoot))
            {
                string candidate = Path.GetFullPath(Path.Combine(MiravikInfo.CurrentPath, "..", "Business", "MelraTec", "Resources", "data", "MeasurementRuleBooks"));
                if (Directory.Exists(candidate))
                {
                    _bundledRoot = candidate;
                }
            }
            _cacheRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Miravik", "MeasurementRuleBooks");
            _presentation = new MeasurementRuleBookPresentation();
            // The endpoint is captured once here. Both the closure below and EnsureReadIdentity
            // compare later values against it.
            string service = QuotaApiEndpoint.BaseUrl;
            _serviceUrl = service;
            // The cache receives ValidateCachedFolder as its folder validator, plus a factory.
            // Each time the factory is called, it captures a fresh identity and returns a check.
            // That check first throws UnauthorizedAccessException if QuotaApiEndpoint.BaseUrl has
            // changed since construction (case-insensitive comparison), and then invokes the
            // captured identity.
            _downloads = new MeasurementRuleBookCache(
                _bundledRoot,
                _cacheRoot,
                service,
                new MeasurementRuleBookTransport(),
                ValidateCachedFolder,
                delegate {
                    Action identity = QuotaApiClient.CaptureRuleBookIdentity();
                    return delegate {
                        if (!string.Equals(service, QuotaApiEndpoint.BaseUrl, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new UnauthorizedAccessException("资料服务已切换，请重新打开计量规则。");
                        }
                        identity();
                    };
                });
        }

        internal Task RefreshPresentationAsync()
        {
            return _presentation.RefreshAsync();
        }

        /// <summary>
        /// The identity and endpoint are checked before the presentation call. A 401/403 is
        /// recorded so that later reads fail fast, and the bare throw rethrows the original
        /// exception.
        /// </summary>
        internal async Task<JObject> GetManagedCoverAsync(string bookId)
        {
            EnsureReadIdentity();
            try
            {
                return await _presentation.CoverAsync(bookId).ConfigureAwait(false);
            }
            catch (QuotaApiException error) when (IsAuthFailure(error))
            {
                _serverAuthRejected = error;
                throw;
            }
        }

        internal string DownloadStatus { get { return _downloads.StatusMessage; } }

        /// <summary>
        /// The download catalog is refreshed before the presentation, with a cancellation check
        /// between the two steps. A stored rejection is cleared only when the cache reports
        /// CatalogOnline, so an offline refresh leaves an earlier 401/403 in place.
        /// </summary>
        internal async Task RefreshCatalogAsync(CancellationToken token = default(CancellationToken))
        {
            try
            {
                await _downloads.RefreshAsync(token).ConfigureAwait(false);
                token.ThrowIfCancellationRequested();
                await _presentation.RefreshAsync(token).ConfigureAwait(false);
                if (_downloads.CatalogOnline)
                {
                    _serverAuthRejected = null;
                }
            }
            catch (QuotaApiException error) when (IsAuthFailure(error))
            {
                _serverAuthRejected = error;
                throw;
            }
        }

        /// <summary>
        /// The identity is captured before the download starts, and a stored rejection stops the
        /// call before any transfer. The captured identity is invoked and kept as _readIdentity
        /// only after EnsureAvailableAsync succeeds. A failed download therefore leaves the
        /// previous _readIdentity untouched.
        /// </summary>
        internal async Task PrepareBookAsync(string bookId, Action<int, string> progress, CancellationToken token)
        {
            Action identity = QuotaApiClient.CaptureRuleBookIdentity();
            if (_serverAuthRejected != null)
            {
                throw _serverAuthRejected;
            }
            try
            {
                await _downloads.EnsureAvailableAsync(bookId, progress, token).ConfigureAwait(false);
            }
            catch (QuotaApiException error) when (IsAuthFailure(error))
            {
                _serverAuthRejected = error;
                throw;
            }
            identity();
            _readIdentity = identity;
        }

        /// <summary>
        /// Only 401 and 403 count as auth failures. Other status codes propagate without being
        /// stored in _serverAuthRejected.
        /// </summary>
        private static bool IsAuthFailure(QuotaApiException error)
        {
            return error.StatusCode == HttpStatusCode.Unauthorized || error.StatusCode == HttpStatusCode.Forbidden;
        }

        /// <summary>
        /// The checks run in this order: stored rejection, then endpoint change, then lazy capture
        /// of the identity, then invocation. A changed endpoint therefore fails even when an
        /// identity was captured earlier.
        /// </summary>
        private void EnsureReadIdentity()
        {
            if (_serverAuthRejected != null)
            {
                throw _serverAuthRejected;
            }
            if (!string.Equals(_serviceUrl, QuotaApiEndpoint.BaseUrl, StringComparison.OrdinalIgnoreCase))
            {
                throw new UnauthorizedAccessException("资料服务已切换，请重新打开计量规则。");
            }
            if (_readIdentity == null)
            {
                _readIdentity = QuotaApiClient.CaptureRuleBookIdentity();
            }
            _readIdentity();
        }

        /// <summary>
        /// Runs under PackageGate. It reads the manifest, fully validates the database (hash,
        /// schema, tables, Book row), and passes every Asset row through AssetPath so that each
        /// file's existence, size and hash are checked. SQLite errors are wrapped as
        /// InvalidDataException, while file and manifest errors propagate as thrown.
        /// </summary>
        private static void ValidateCachedFolder(string folder)
        {
            lock (PackageGate)
            {
                try
                {
                    Package package = ReadManifest(folder);
                    ValidateDatabase(package);
                    using (SQLiteConnection db = Open(package.DatabasePath))
                    {
                        foreach (JObject assetRef in Many(db, "SELECT relative_path AS relativePath,bytes,sha256 FROM Asset"))
                        {
                            AssetPath(package, assetRef.Value<string>("relativePath"), assetRef.Value<long?>("bytes"), assetRef.Value<string>("sha256"));
                        }
                    }
                }
                catch (SQLiteException error)
                {
                    throw new InvalidDataException("规范数据库无法读取，请重新下载。", error);
                }
            }
        }

        /// <summary>
        /// Takes the cache's catalog entries and adds the region prefix to each title. Without
        /// covers, coverDataUrl is stripped. With covers, a missing cover is filled from the
        /// bundled package's thumbnail, but only when that package's revision and hash equal the
        /// catalog entry's. Entries are sorted by year descending, then title in the current
        /// culture, then bookId ordinally, before presentation rules are applied.
        /// </summary>
        internal JArray ListBooks(bool includeCover = true)
        {
            JArray books = _downloads.ListBooks();
            foreach (JObject book in books.OfType<JObject>())
            {
                book["title"] = DisplayTitle(book.Value<string>("title"), book.Value<string>("region"));
                if (!includeCover)
                {
                    book.Remove("coverDataUrl");
                    continue;
                }
                string localFolder = Path.Combine(_bundledRoot, book.Value<string>("bookId"));
                if (File.Exists(Path.Combine(localFolder, "book.json")))
                {
                    try
                    {
                        Package localPackage = ReadManifest(localFolder);
                        if (book.Value<string>("revision") == localPackage.Revision && SameHash(book.Value<string>("sha256"), localPackage.Sha256))
                        {
                            book["coverDataUrl"] = book["coverDataUrl"] ?? TryCoverDataUrl(localPackage, true);
                        }
                    }
                    catch (Exception error)
                    {
                        // A local cover failure is logged by exception type only and leaves the
                        // entry without a local cover. It does not fail the whole listing.
                        LogHelper.Warning("计量规则本地封面暂不可用：" + error.GetType().Name);
                    }
                }
            }
            return _presentation.Apply(new JArray(books.OfType<JObject>()
                .OrderByDescending(CatalogYear)
                .ThenBy(x => x.Value<string>("title"), StringComparer.CurrentCulture)
                .ThenBy(x => x.Value<string>("bookId"), StringComparer.Ordinal)));
        }

        /// <summary>
        /// Returns the first four-digit year starting with 19 or 20 that is not part of a longer
        /// digit run, searched in edition, then sourceTitle (or title), then bookId. For example,
        /// "GB50500-2013" yields 2013, because the "50" inside "50500" sits among digits. With no
        /// match the result is 0, which sorts last under descending order.
        /// </summary>
        private static int CatalogYear(JObject book)
        {
            string[] values =
            {
                book.Value<string>("edition"),
                book.Value<string>("sourceTitle") ?? book.Value<string>("title"),
                book.Value<string>("bookId")
            };
            foreach (string value in values)
            {
                Match match = Regex.Match(value ?? "", @"(?:^|[^0-9])((?:19|20)[0-9]{2})(?![0-9])");
                if (match.Success)
                {
                    return int.Parse(match.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
                }
            }
            return 0;
        }

        /// <summary>
        /// Builds the book header from the database plus manifest fields, then annotates every
        /// outline node with selectable counts for its whole subtree. A node counts non-table
        /// blocks that are images or have non-blank text, minus hidden lead paragraphs, plus rows
        /// passing SelectableRowPredicate. Rows in rule tables are also counted separately as rule
        /// rows.
        /// </summary>
        internal JObject GetOutline(string bookId)
        {
            Package package = EnsurePackage(bookId);
            using (SQLiteConnection db = Open(package.DatabasePath))
            {
                JObject book = One(db, "SELECT book_id AS bookId,title,edition,revision,source_sha256 AS sourceSha256,cover_asset_id AS coverAssetId FROM Book LIMIT 1");
                if (book == null)
                {
                    throw new InvalidDataException("规范包缺少书籍信息。");
                }
                book["sourceTitle"] = book.Value<string>("title");
                book["region"] = package.Manifest.Value<string>("region");
                book["category"] = package.Manifest.Value<string>("category");
                book["title"] = DisplayTitle(book.Value<string>("title"), book.Value<string>("region"));
                book["coverage"] = package.Manifest["coverage"]?.DeepClone();
                book["coverDataUrl"] = TryCoverDataUrl(package, false);
                // The presentation layer works on arrays, so the single header is wrapped.
                // Single() requires exactly one object to come back.
                book = (JObject)_presentation.Apply(new JArray(book)).Single();
                JArray nodes = Many(db, "SELECT node_id AS nodeId,parent_id AS parentId,kind,code,title,sort_order AS sortOrder,has_children AS hasChildren FROM OutlineNode ORDER BY sort_order,node_id");
                Dictionary<string, HashSet<string>> hiddenBlocks = GetRedundantRuleBlocks(db);
                Dictionary<string, int> blockCounts = Many(db, "SELECT node_id AS nodeId,COUNT(*) AS itemCount FROM ContentBlock WHERE kind<>'table' AND (kind='image' OR LENGTH(TRIM(COALESCE(body,'')))>0) GROUP BY node_id")
                    .ToDictionary(x => x.Value<string>("nodeId"), x => x.Value<int>("itemCount"), StringComparer.Ordinal);
                Dictionary<string, JToken> rowCounts = Many(db, "SELECT t.node_id AS nodeId,COUNT(*) AS itemCount,SUM(CASE WHEN (LOWER(COALESCE(t.kind,'')) IN ('rule','measurementrule','measurement_rule') OR t.kind='计量规则') THEN 1 ELSE 0 END) AS ruleCount FROM BookTableRow r JOIN BookTable t ON t.table_id=r.table_id WHERE " + SelectableRowPredicate(package.BookId) + " GROUP BY t.node_id")
                    .ToDictionary(x => x.Value<string>("nodeId"), x => (JToken)x, StringComparer.Ordinal);
                // Children are grouped by parent id, and root nodes (null parentId) are filed
                // under the empty string.
                Dictionary<string, List<string>> children = nodes
                    .GroupBy(x => x.Value<string>("parentId") ?? string.Empty)
                    .ToDictionary(group => group.Key, group => group.Select(x => x.Value<string>("nodeId")).ToList(), StringComparer.Ordinal);
                Dictionary<string, Tuple<int, int>> totals = new Dictionary<string, Tuple<int, int>>(StringComparer.Ordinal);
                HashSet<string> visiting = new HashSet<string>(StringComparer.Ordinal);
                Func<string, Tuple<int, int>> countSubtree = null;
                // Memoized post-order sum. Example: a node with 3 counted blocks, 1 of them
                // hidden, 4 selectable rule-table rows and one child totalling (2, 1) gets
                // selectionCount 3 − 1 + 4 + 2 = 8 and ruleSelectionCount 4 + 1 = 5.
                countSubtree = delegate(string id) {
                    Tuple<int, int> cached;
                    if (totals.TryGetValue(id, out cached)) return cached;
                    // An id that is still in visiting when it is reached again means the parent
                    // links form a cycle. Without this check the recursion would never end.
                    if (!visiting.Add(id)) throw new InvalidDataException("规范目录存在循环引用，无法统计选入项。");
                    int contentCount = blockCounts.TryGetValue(id, out int blockCount) ? blockCount : 0;
                    if (hiddenBlocks.TryGetValue(id, out HashSet<string> hidden)) contentCount -= hidden.Count;
                    int ruleCount = 0;
                    // The checked additions throw OverflowException instead of wrapping into wrong
                    // totals.
                    if (rowCounts.TryGetValue(id, out JToken count)) { contentCount = checked(contentCount + count.Value<int>("itemCount")); ruleCount = count.Value<int>("ruleCount"); }
                    if (children.TryGetValue(id, out List<string> childIds))
                    {
                        foreach (string childId in childIds)
                        {
                            Tuple<int, int> child = countSubtree(childId);
                            contentCount = checked(contentCount + child.Item1);
                            ruleCount = checked(ruleCount + child.Item2);
                        }
                    }
                    visiting.Remove(id);
                    return totals[id] = Tuple.Create(contentCount, ruleCount);
                };
                foreach (JObject node in nodes)
                {
                    string id = node.Value<string>("nodeId");
                    Tuple<int, int> count = countSubtree(id);
                    node["selectionCount"] = count.Item1;
                    node["ruleSelectionCount"] = count.Item2;
                    // A node is marked selectable only when its subtree holds at least one
                    // countable item, so empty chapters cannot be ticked.
                    node["selectable"] = count.Item1 > 0;
                }
                return new JObject { ["book"] = book, ["nodes"] = nodes };
            }
        }

        /// <summary>
        /// Returns one outline node with its blocks in sort order and its tables. Image blocks that
        /// have a refId get asset metadata only. The image bytes come separately through GetAsset.
        /// Blank or unknown node ids are rejected before and after the package is opened.
        /// </summary>
        internal JObject GetContent(string bookId, string nodeId)
        {
            if (string.IsNullOrWhiteSpace(nodeId))
            {
                throw new ArgumentException("请选择目录中的具体章节或条款。");
            }
            Package package = EnsurePackage(bookId);
            using (SQLiteConnection db = Open(package.DatabasePath))
            {
                JObject node = One(db, "SELECT node_id AS nodeId,parent_id AS parentId,kind,code,title,sort_order AS sortOrder,has_children AS hasChildren FROM OutlineNode WHERE node_id=@node LIMIT 1", Param("@node", nodeId));
                if (node == null)
                {
                    throw new ArgumentException("所选目录项不存在，可能已随规范更新。");
                }
                JArray blocks = Many(db, "SELECT block_id AS blockId,node_id AS nodeId,sort_order AS sortOrder,kind,code,title,body,ref_id AS refId FROM ContentBlock WHERE node_id=@node ORDER BY sort_order,block_id", Param("@node", nodeId));
                foreach (JObject block in blocks)
                {
                    if (string.Equals(block.Value<string>("kind"), "image", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(block.Value<string>("refId")))
                    {
                        block["asset"] = One(db, "SELECT asset_id AS assetId,kind,mime,width,height,caption FROM Asset WHERE asset_id=@id LIMIT 1", Param("@id", block.Value<string>("refId")));
                    }
                }
                JArray tables = ReadTables(db, bookId, nodeId);
                return new JObject { ["node"] = node, ["blocks"] = blocks, ["tables"] = tables };
            }
        }

        /// <summary>
        /// A blank keyword returns no items, and a keyword longer than 80 characters throws. Offset
        /// is clamped to at least 0, and offsets of 10,000 or more return an empty page. Limit is
        /// clamped to 1–50, and one extra row is fetched to detect more pages. For example, with
        /// limit 20 the query asks for 21 rows, and a 21st row sets hasMore and is dropped.
        /// </summary>
        internal JObject Search(string bookId, string keyword, int offset, int limit)
        {
            string query = (keyword ?? string.Empty).Trim();
            if (query.Length == 0)
            {
                return new JObject { ["items"] = new JArray(), ["hasMore"] = false };
            }
            if (query.Length > 80)
            {
                throw new ArgumentException("检索词最多 80 个字符。");
            }
            offset = Math.Max(0, offset);
            if (offset >= 10_000)
            {
                return new JObject { ["items"] = new JArray(), ["hasMore"] = false, ["offset"] = offset };
            }
            limit = Math.Max(1, Math.Min(limit, 50));
            Package package = EnsurePackage(bookId);
            using (SQLiteConnection db = Open(package.DatabasePath))
            {
                List<SQLiteParameter> parameters = new List<SQLiteParameter>();
                string predicate = BuildSearchPredicate(query, parameters);
                // @exact and @prefix use the whole trimmed query, including any '|' or spaces.
                // They only influence ranking: exact code first, then code prefix, then title
                // prefix, then the rest, with rowid as the tie-breaker.
                parameters.AddRange(new[] { Param("@exact", query), Param("@prefix", EscapeLike(query) + "%"), Param("@limit", limit + 1), Param("@offset", offset) });
                // The row columns are joined only for rule_row and table_row documents.
                // rowHasChildren is true when another row in the same table has a code that starts
                // with this code plus "-".
                JArray rows = Many(db, "SELECT d.content_id AS contentId,d.content_kind AS kind,d.node_id AS nodeId,d.code,d.title,d.search_text AS searchText,r.unit AS rowUnit,r.measurement AS rowMeasurement,r.work_content AS rowWorkContent,r.code AS rowCode,r.name AS rowName,r.table_id AS rowTableId,EXISTS(SELECT 1 FROM BookTableRow child WHERE child.table_id=r.table_id AND SUBSTR(child.code,1,LENGTH(r.code)+1)=r.code||'-') AS rowHasChildren FROM SearchDocument d LEFT JOIN BookTableRow r ON d.content_kind IN ('rule_row','table_row') AND r.row_id=d.content_id WHERE " + predicate + " ORDER BY CASE WHEN d.code=@exact THEN 0 WHEN d.code LIKE @prefix ESCAPE '\\' THEN 1 WHEN d.title LIKE @prefix ESCAPE '\\' THEN 2 ELSE 3 END, d.rowid LIMIT @limit OFFSET @offset",
                    parameters.ToArray());
                bool hasMore = rows.Count() > limit;
                if (hasMore)
                {
                    rows.RemoveAt(rows.Count() - 1);
                }
                foreach (JObject row in rows)
                {
                    string kind = row.Value<string>("kind");
                    // Uses the same selectability rules as ReadTables and the outline counts. For
                    // non-row documents the row fields are null, so selectable is false.
                    bool selectable = IsSelectableRule(bookId, row.Value<string>("rowUnit"), row.Value<string>("rowMeasurement"), row.Value<string>("rowWorkContent"))
                        || IsStructuralRule(bookId, row.Value<string>("rowCode"), row.Value<string>("rowName"), row.Value<string>("rowUnit"), row.Value<string>("rowMeasurement"), row.Value<string>("rowWorkContent"), row.Value<int?>("rowHasChildren") == 1);
                    // A rule row gets "ruleRow" only when it is selectable. Table rows always get
                    // "tableRow", paragraphs and notes get "text", and every other kind gets null.
                    row["selectKind"] = kind == "rule_row" && selectable ? "ruleRow" : kind == "table_row" ? "tableRow" : (kind == "paragraph" || kind == "note") ? "text" : null;
                    row["snippet"] = Snippet(row.Value<string>("searchText"), query);
                    // The helper columns are needed only to compute selectKind and the snippet, so
                    // they are removed from the response.
                    row.Remove("searchText");
                    row.Remove("rowUnit");
                    row.Remove("rowMeasurement");
                    row.Remove("rowWorkContent");
                    row.Remove("rowCode");
                    row.Remove("rowName");
                    row.Remove("rowTableId");
                    row.Remove("rowHasChildren");
                }
                return new JObject { ["items"] = rows, ["hasMore"] = hasMore, ["offset"] = offset };
            }
        }

        /// <summary>
        /// '|' separates OR groups and whitespace separates AND terms inside a group. Each term
        /// becomes one %…% parameter, matched against code, title and search text. For example,
        /// "soil dig|fill" yields ((t0 AND t1) OR (t2)). Parameter names come from the list's
        /// current count, so they stay unique. A query with no terms, such as "|", yields "1=0" and
        /// matches nothing.
        /// </summary>
        private static string BuildSearchPredicate(string query, List<SQLiteParameter> parameters)
        {
            List<string> groups = new List<string>();
            foreach (string rawGroup in query.Split('|'))
            {
                List<string> terms = new List<string>();
                foreach (string rawTerm in rawGroup.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
                {
                    string name = "@term" + parameters.Count.ToString(CultureInfo.InvariantCulture);
                    parameters.Add(Param(name, "%" + EscapeLike(rawTerm) + "%"));
                    terms.Add("(d.code LIKE " + name + " ESCAPE '\\' OR d.title LIKE " + name + " ESCAPE '\\' OR d.search_text LIKE " + name + " ESCAPE '\\')");
                }
                if (terms.Count > 0)
                {
                    groups.Add("(" + string.Join(" AND ", terms) + ")");
                }
            }
            return groups.Count == 0 ? "1=0" : "(" + string.Join(" OR ", groups) + ")";
        }

        internal JObject GetAsset(string bookId, string assetId)
        {
            if (string.IsNullOrWhiteSpace(assetId))
            {
                throw new ArgumentException("未指定图片。");
            }
            Package package = EnsurePackage(bookId);
            using (SQLiteConnection db = Open(package.DatabasePath))
            {
                return GetAssetCore(package, db, assetId);
            }
        }

        /// <summary>
        /// Throws the insert-limit message when the cap is hit. Otherwise it returns the ordered
        /// items.
        /// </summary>
        internal IReadOnlyList<MeasurementRuleBookSelection> ResolveSelections(string bookId, JToken tokens)
        {
            SelectionResolution result = ResolveSelectionsCore(bookId, tokens);
            if (result.ExceedsLimit)
            {
                throw new ArgumentException(InsertLimitMessage);
            }
            return result.Items;
        }

        /// <summary>
        /// Returns the resolution unchanged, so the caller can inspect ExceedsLimit itself. When
        /// the cap was hit, Items is null.
        /// </summary>
        internal SelectionResolution ResolveSelectionsForInsert(string bookId, JToken tokens)
        {
            return ResolveSelectionsCore(bookId, tokens);
        }

        /// <summary>
        /// Works in three phases. First it validates the tokens and records overrides per subtree,
        /// legacy node or leaf. Then it walks the outline in document order and expands those
        /// overrides into at most 20 (kind, id) candidates. Finally it re-resolves every candidate,
        /// attaches parent rule rows and heading paths, and sorts the items by node order, content
        /// order, row order and id.
        /// </summary>
        private SelectionResolution ResolveSelectionsCore(string bookId, JToken tokens)
        {
            if (!(tokens is JArray selected) || selected.Count < 1)
            {
                throw new ArgumentException("每次只能选入 1 至 20 项内容，请逐项选择所需条款或规则行。");
            }
            if (selected.Count > MaximumSelectionTokens)
            {
                throw new ArgumentException("目录勾选修改过多，请清空后重新选择较小范围。");
            }
            Package package = EnsurePackage(bookId);
            List<Tuple<string, string>> candidates = new List<Tuple<string, string>>(MaximumInsertItems);
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            using (SQLiteConnection db = Open(package.DatabasePath))
            {
                Dictionary<string, HashSet<string>> hiddenBlocks = GetRedundantRuleBlocks(db);
                JArray nodeRows = Many(db, "SELECT node_id AS nodeId,parent_id AS parentId,code,title,sort_order AS sortOrder FROM OutlineNode");
                Dictionary<string, int> nodeOrder = BuildNodeOrder(nodeRows);
                Dictionary<string, JObject> outlineById = nodeRows.ToDictionary(x => x.Value<string>("nodeId"), x => (JObject)x, StringComparer.Ordinal);
                Dictionary<string, List<string>> children = nodeRows
                    .GroupBy(x => x.Value<string>("parentId") ?? string.Empty)
                    .ToDictionary(group => group.Key, group => group.OrderBy(x => nodeOrder[x.Value<string>("nodeId")])
                        .Select(x => x.Value<string>("nodeId")).ToList(), StringComparer.Ordinal);
                Dictionary<string, bool> subtreeOverrides = new Dictionary<string, bool>(StringComparer.Ordinal);
                HashSet<string> legacyNodes = new HashSet<string>(StringComparer.Ordinal);
                Dictionary<string, LeafSelectionOverride> leafOverrides = new Dictionary<string, LeafSelectionOverride>(StringComparer.Ordinal);
                foreach (JToken token in selected)
                {
                    // A string token supplies only an id, and its kind stays null, so it fails the
                    // check below. Object tokens use "id", falling back to "contentId".
                    string id = token.Type != JTokenType.String ? (token["id"]?.ToString() ?? token["contentId"]?.ToString()) : token.ToString();
                    string kind = token.Type == JTokenType.Object ? token["kind"]?.ToString() : null;
                    if (string.IsNullOrWhiteSpace(id) || id.Length > 128 || string.IsNullOrWhiteSpace(kind))
                    {
                        throw new ArgumentException("选中内容的标识无效，请重新逐项选择。");
                    }
                    JToken selectedState = token.Type == JTokenType.Object ? token["selected"] : null;
                    if (selectedState != null && selectedState.Type != JTokenType.Boolean)
                    {
                        throw new ArgumentException("目录勾选状态无效，请刷新规范后重试。");
                    }
                    // A missing "selected" means true. Non-boolean values were rejected above.
                    bool isSelected = selectedState?.Value<bool>() ?? true;
                    if (kind == "subtree")
                    {
                        if (!nodeOrder.ContainsKey(id))
                        {
                            throw new ArgumentException("选中目录项不存在，请刷新规范后重试。");
                        }
                        // Tokens are applied in array order, so a later token for the same node or
                        // leaf replaces an earlier one.
                        subtreeOverrides[id] = isSelected;
                    }
                    else if (kind == "node")
                    {
                        // A legacy "node" token is accepted only for a leaf outline node without
                        // tables. Deselecting it removes it from legacyNodes.
                        ValidateLegacyTextNode(db, id);
                        if (isSelected)
                        {
                            legacyNodes.Add(id);
                        }
                        else
                        {
                            legacyNodes.Remove(id);
                        }
                    }
                    else
                    {
                        // SelectionLeafKey throws for unknown kinds before any lookup. It maps row
                        // kinds to "row:" and block kinds to "block:", so "ruleRow" and "row" for
                        // the same id share one override.
                        string key = SelectionLeafKey(kind, id);
                        MeasurementRuleBookSelection selection = ResolveOne(db, package, kind, id);
                        if (selection == null || !nodeOrder.ContainsKey(selection.NodeId))
                        {
                            throw new ArgumentException("选中内容不存在或不能插入，请刷新规范后重试。");
                        }
                        if (hiddenBlocks.TryGetValue(selection.NodeId, out HashSet<string> hiddenForNode) && hiddenForNode.Contains(selection.Id))
                        {
                            throw new ArgumentException("选中内容是规范页面隐藏的重复引言，请刷新规范后重新选择。");
                        }
                        leafOverrides[key] = new LeafSelectionOverride { NodeId = selection.NodeId, Selected = isSelected };
                    }
                }

                // Subtree roots that were explicitly ticked. BuildHeadingPath starts headings at
                // the topmost of these.
                HashSet<string> explicitlySelectedSubtreeRoots = new HashSet<string>(subtreeOverrides.Where(entry => entry.Value).Select(entry => entry.Key), StringComparer.Ordinal);
                Dictionary<string, Dictionary<string, bool>> leavesByNode = leafOverrides
                    .GroupBy(entry => entry.Value.NodeId, StringComparer.Ordinal)
                    .ToDictionary(group => group.Key, group => group.ToDictionary(entry => entry.Key, entry => entry.Value.Selected), StringComparer.Ordinal);
                HashSet<string> nodesWithNegativeOverride = new HashSet<string>(StringComparer.Ordinal);
                Func<string, bool?, bool> appendSubtree = null;
                // Passes the nearest ancestor's subtree override down the tree, and a node's own
                // override replaces it. A ticked subtree selects all of its blocks and rows. A
                // legacy node selects blocks only. Otherwise, only leaf overrides apply. Returning
                // false means the cap was reached, and it stops the whole walk.
                appendSubtree = delegate(string nodeId, bool? inheritedOverride) {
                    bool? effective = inheritedOverride;
                    if (subtreeOverrides.TryGetValue(nodeId, out bool subtreeSelected)) effective = subtreeSelected;
                    bool includeSubtree = effective == true;
                    // Nodes under an explicit deselect are recorded. Parent rule rows are later
                    // dropped from these nodes unless those rows were ticked individually.
                    if (effective == false) nodesWithNegativeOverride.Add(nodeId);
                    leavesByNode.TryGetValue(nodeId, out Dictionary<string, bool> directLeaves);
                    bool hasSelectedLeaf = directLeaves != null && directLeaves.Values.Any(value => value);

                    bool includeRows = includeSubtree || legacyNodes.Contains(nodeId) || hasSelectedLeaf;
                    bool includeContent = includeSubtree || hasSelectedLeaf;
                    if ((includeRows || includeContent) && !AppendDirectCandidates(db, package.BookId, nodeId, includeSubtree || legacyNodes.Contains(nodeId), includeSubtree, directLeaves, candidates, seen, hiddenBlocks)) return false;
                    if (children.TryGetValue(nodeId, out List<string> childIds))
                    {
                        foreach (string childId in childIds)
                        {
                            if (!appendSubtree(childId, effective)) return false;
                        }
                    }
                    return true;
                };
                if (children.TryGetValue(string.Empty, out List<string> roots))
                {
                    foreach (string root in roots)
                    {
                        if (!appendSubtree(root, null)) return new SelectionResolution { ExceedsLimit = true };
                    }
                }

                // Reaching here means the cap was not hit. An empty list means only deselections
                // or empty nodes were chosen.
                if (candidates.Count == 0)
                {
                    throw new ArgumentException("所选目录项没有可插入内容，请展开目录后选择具体条款或规则行。");
                }
                List<MeasurementRuleBookSelection> result = new List<MeasurementRuleBookSelection>(candidates.Count);
                foreach (Tuple<string, string> candidate in candidates)
                {
                    // Candidates carry the generic kinds "block" and "row", so ResolveOne here
                    // re-derives the concrete kind. It also re-applies the not-null and
                    // hidden-lead checks to items that came from whole-subtree expansion.
                    MeasurementRuleBookSelection selection = ResolveOne(db, package, candidate.Item1, candidate.Item2);
                    if (selection == null)
                    {
                        throw new ArgumentException("选中内容不存在或不能插入，请刷新规范后重试。");
                    }
                    if (hiddenBlocks.TryGetValue(selection.NodeId, out HashSet<string> hiddenForNode) && hiddenForNode.Contains(selection.Id))
                    {
                        throw new ArgumentException("选中内容是规范页面隐藏的重复引言，请刷新规范后重新选择。");
                    }
                    result.Add(selection);
                }
                if (result.Any(x => !nodeOrder.ContainsKey(x.NodeId)))
                {
                    throw new InvalidDataException("规范内容缺少目录归属，无法确定原文顺序。");
                }
                // For each rule row, a parent rule row with an individual override is kept only if
                // that override is true. A parent without one is kept unless the item's node sits
                // under a subtree deselect.
                AttachParentRuleRows(db, package.BookId, result);
                foreach (MeasurementRuleBookSelection item in result.Where(x => x.Kind == "ruleRow"))
                {
                    item.ParentRuleRows = (item.ParentRuleRows ?? Array.Empty<MeasurementRuleBookParentRow>())
                        .Where(parent => !leafOverrides.TryGetValue("row:" + parent.RowId, out LeafSelectionOverride leafOverride)
                            ? !nodesWithNegativeOverride.Contains(item.NodeId)
                            : leafOverride.Selected)
                        .ToArray();
                }
                // For each node, if its first item in content order is a rule row whose parent
                // heading row (or the row itself, when structural) has the node's code and
                // whitespace-insensitive title, the node is marked. BuildHeadingPath then skips
                // that node's heading.
                HashSet<string> replacedNodeHeadings = new HashSet<string>(StringComparer.Ordinal);
                foreach (IGrouping<string, MeasurementRuleBookSelection> nodeGroup in result.GroupBy(x => x.NodeId, StringComparer.Ordinal))
                {
                    MeasurementRuleBookSelection first = nodeGroup.OrderBy(x => x.ContentOrder).ThenBy(x => x.RowOrder).ThenBy(x => x.Id, StringComparer.Ordinal).First();
                    if (first.Kind != "ruleRow") continue;
                    string nodeCode = outlineById[first.NodeId].Value<string>("code") ?? string.Empty;
                    string nodeTitle = outlineById[first.NodeId].Value<string>("title") ?? string.Empty;
                    MeasurementRuleBookParentRow sourceHeadingRow = first.ParentRuleRows?.FirstOrDefault(parent => string.Equals(parent.Code, nodeCode, StringComparison.Ordinal)
                        && string.Equals(CompactHeading(parent.Title), CompactHeading(nodeTitle), StringComparison.Ordinal));
                    if (sourceHeadingRow != null || (first.IsStructuralRow
                        && string.Equals(first.Code, nodeCode, StringComparison.Ordinal)
                        && string.Equals(CompactHeading(first.Title), CompactHeading(nodeTitle), StringComparison.Ordinal)))
                    {
                        replacedNodeHeadings.Add(first.NodeId);
                    }
                }
                foreach (MeasurementRuleBookSelection item in result)
                {
                    item.NodeCode = outlineById[item.NodeId].Value<string>("code");
                    item.HeadingPath = BuildHeadingPath(item.NodeId, outlineById, explicitlySelectedSubtreeRoots, replacedNodeHeadings);
                }
                return new SelectionResolution
                {
                    Items = result.OrderBy(x => nodeOrder[x.NodeId]).ThenBy(x => x.ContentOrder).ThenBy(x => x.RowOrder)
                        .ThenBy(x => x.Id, StringComparer.Ordinal).ToList()
                };
            }
        }

        /// <summary>
        /// Resolves one item through the same path, including the cap and hidden-lead checks. [0]
        /// is the first item in document order. An empty result throws earlier, so index 0 always
        /// exists here.
        /// </summary>
        internal MeasurementRuleBookSelection ResolveSingle(string bookId, string kind, string id)
        {
            JArray tokens = new JArray(new JObject { ["kind"] = kind, ["id"] = id });
            return ResolveSelections(bookId, tokens)[0];
        }

        /// <summary>
        /// A node qualifies as a legacy text node only if it exists, has has_children equal to 0
        /// and owns no BookTable. Anything else throws.
        /// </summary>
        private static void ValidateLegacyTextNode(SQLiteConnection db, string nodeId)
        {
            JObject node = One(db, "SELECT has_children AS hasChildren FROM OutlineNode WHERE node_id=@id LIMIT 1", Param("@id", nodeId));
            if (node == null || node.Value<int>("hasChildren") != 0
                || Convert.ToInt32(Scalar(db, "SELECT COUNT(*) FROM BookTable WHERE node_id=@id", Param("@id", nodeId)), CultureInfo.InvariantCulture) != 0)
            {
                throw new ArgumentException("当前页面的旧版选入格式不支持父级章节，请刷新规范页面后重新勾选。");
            }
        }

        /// <summary>
        /// A repeat of an already-added key returns true without using up a slot. A new key is
        /// refused once 20 candidates exist, and seen is updated only when the candidate is
        /// actually added.
        /// </summary>
        private static bool AddCandidate(List<Tuple<string, string>> candidates, HashSet<string> seen, string kind, string id)
        {
            string key = SelectionLeafKey(kind, id);
            if (seen.Contains(key)) return true;
            if (candidates.Count >= MaximumInsertItems) return false;
            seen.Add(key);
            candidates.Add(Tuple.Create(kind, id));
            return true;
        }

        private static string SelectionLeafKey(string kind, string id)
        {
            if (kind == "ruleRow" || kind == "tableRow" || kind == "row") return "row:" + id;
            if (kind == "text" || kind == "image" || kind == "block") return "block:" + id;
            throw new ArgumentException("选中内容的类型无效，请刷新规范后重试。");
        }

        /// <summary>
        /// Adds one node's own items, never its children's. Blocks use the same filter as the
        /// outline count and skip hidden lead paragraphs. Rows use SelectableRowPredicate, ordered
        /// by table rowid, then sort order, then id. An item's leaf override wins over the
        /// node-level default (selectBlocks or selectRows).
        /// </summary>
        private static bool AppendDirectCandidates(SQLiteConnection db, string bookId, string nodeId, bool selectBlocks, bool selectRows,
            Dictionary<string, bool> leafOverrides, List<Tuple<string, string>> candidates, HashSet<string> seen, Dictionary<string, HashSet<string>> hiddenBlocks)
        {
            hiddenBlocks.TryGetValue(nodeId, out HashSet<string> hidden);
            // The block query runs only when blocks are wanted in bulk or some block leaf of this
            // node is overridden. It then respects individual deselections inside a ticked
            // subtree.
            if (selectBlocks || leafOverrides?.Keys.Any(key => key.StartsWith("block:", StringComparison.Ordinal)) == true)
            {
                using (SQLiteCommand command = new SQLiteCommand("SELECT block_id FROM ContentBlock WHERE node_id=@node AND kind<>'table' AND (kind='image' OR LENGTH(TRIM(COALESCE(body,'')))>0) ORDER BY sort_order,block_id", db))
                {
                    command.Parameters.Add(Param("@node", nodeId));
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            string id = reader.GetString(0);
                            if (hidden != null && hidden.Contains(id)) continue;
                            string key = "block:" + id;
                            bool selected = leafOverrides != null && leafOverrides.TryGetValue(key, out bool leafSelected) ? leafSelected : selectBlocks;
                            if (selected && !AddCandidate(candidates, seen, "block", id)) return false;
                        }
                    }
                }
            }
            // Rows are read when the whole subtree is selected or when any row leaf of this node
            // carries an override.
            bool wantsRowSelectionMetadata = selectRows || (leafOverrides?.Keys.Any(key => key.StartsWith("row:", StringComparison.Ordinal)) == true);
            if (!wantsRowSelectionMetadata) return true;
            using (SQLiteCommand command = new SQLiteCommand("SELECT r.row_id FROM BookTableRow r JOIN BookTable t ON t.table_id=r.table_id WHERE t.node_id=@node AND " + SelectableRowPredicate(bookId) + " ORDER BY t.rowid,r.sort_order,r.row_id", db))
            {
                command.Parameters.Add(Param("@node", nodeId));
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string id = reader.GetString(0);
                        string key = "row:" + id;
                        bool selected = leafOverrides != null && leafOverrides.TryGetValue(key, out bool leafSelected) ? leafSelected : selectRows;
                        if (selected && !AddCandidate(candidates, seen, "row", id)) return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Assigns pre-order indexes, starting from the roots (empty parent key), with siblings
        /// sorted by sortOrder and then nodeId. For example, root A with children A1 and A2,
        /// followed by root B, gives A=0, A1=1, A2=2, B=3. Nodes that are unreachable from a root,
        /// caught in a cycle or duplicated leave the count short and throw.
        /// </summary>
        private static Dictionary<string, int> BuildNodeOrder(JArray nodes)
        {
            var children = nodes.GroupBy(x => x.Value<string>("parentId") ?? string.Empty)
                .ToDictionary(group => group.Key, group => group.OrderBy(x => x.Value<int>("sortOrder")).ThenBy(x => x.Value<string>("nodeId"), StringComparer.Ordinal).ToList(), StringComparer.Ordinal);
            Dictionary<string, int> order = new Dictionary<string, int>(StringComparer.Ordinal);
            int next = 0;
            Action<string> visit = null;
            visit = delegate(string parent) {
                if (!children.TryGetValue(parent, out List<JToken> childRows)) return;
                foreach (JToken child in childRows)
                {
                    string childId = child.Value<string>("nodeId");
                    if (order.ContainsKey(childId)) continue;
                    order[childId] = next++;
                    visit(childId);
                }
            };
            visit(string.Empty);
            if (order.Count != nodes.Count) throw new InvalidDataException("规范目录层级不完整，无法确定原文顺序。");
            return order;
        }

        /// <summary>
        /// Walks parent links up to the root and reverses them. It starts at the topmost ancestor
        /// (or the node itself) that was explicitly ticked as a subtree; otherwise only the node's
        /// own heading is used. For example, Chapter 1 &gt; 1.2 &gt; 1.2.3 with 1.2 ticked gives
        /// [1.2, 1.2.3]. Replaced headings, empty headings and titles equal to the previous heading
        /// (ignoring whitespace) are skipped.
        /// </summary>
        private static IReadOnlyList<MeasurementRuleBookHeading> BuildHeadingPath(string nodeId, Dictionary<string, JObject> outlineById, HashSet<string> selectedSubtreeRoots, HashSet<string> replacedNodeHeadings)
        {
            List<JObject> actualPath = new List<JObject>();
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            string current = nodeId;
            while (!string.IsNullOrEmpty(current))
            {
                // A revisited id or a missing parent means the chain is broken or circular, so it
                // throws instead of looping forever.
                if (!seen.Add(current) || !outlineById.TryGetValue(current, out JObject node))
                {
                    throw new InvalidDataException("规范目录层级不完整，无法生成选入标题。");
                }
                actualPath.Add(node);
                current = node.Value<string>("parentId");
            }
            actualPath.Reverse();
            int start = actualPath.FindIndex(node => selectedSubtreeRoots.Contains(node.Value<string>("nodeId")));
            if (start < 0) start = actualPath.Count - 1;
            List<MeasurementRuleBookHeading> headings = new List<MeasurementRuleBookHeading>();
            for (int index = start; index < actualPath.Count; index++)
            {
                JObject node = actualPath[index];
                string code = (node.Value<string>("code") ?? string.Empty).Trim();
                string title = (node.Value<string>("title") ?? string.Empty).Trim();
                if (replacedNodeHeadings.Contains(node.Value<string>("nodeId"))) continue;
                if (code.Length == 0 && title.Length == 0) continue;
                if (headings.Count > 0 && title.Length > 0 && string.Equals(CompactHeading(headings[headings.Count - 1].Title), CompactHeading(title), StringComparison.Ordinal)) continue;
                headings.Add(new MeasurementRuleBookHeading { NodeId = node.Value<string>("nodeId"), Code = code, Title = title });
            }
            return headings;
        }

        /// <summary>
        /// Resets every rule row's parents to empty, then loads each table's rows once per call and
        /// indexes its structural rows by code, where the first row with a code wins. Parent codes
        /// are the prefixes before each dash: code "1-2-3" checks "1" and "1-2". A parent is kept
        /// only when its sort order is earlier than the item's row order. Items with a blank table
        /// id or code keep the empty list.
        /// </summary>
        private static void AttachParentRuleRows(SQLiteConnection db, string bookId, List<MeasurementRuleBookSelection> items)
        {
            foreach (MeasurementRuleBookSelection item in items.Where(x => x.Kind == "ruleRow")) item.ParentRuleRows = Array.Empty<MeasurementRuleBookParentRow>();
            Dictionary<string, Dictionary<string, MeasurementRuleBookParentRow>> rowsByTable = new Dictionary<string, Dictionary<string, MeasurementRuleBookParentRow>>(StringComparer.Ordinal);
            foreach (MeasurementRuleBookSelection item in items.Where(x => x.Kind == "ruleRow"))
            {
                if (string.IsNullOrWhiteSpace(item.TableId) || string.IsNullOrWhiteSpace(item.Code)) continue;
                if (!rowsByTable.TryGetValue(item.TableId, out Dictionary<string, MeasurementRuleBookParentRow> byCode))
                {
                    JArray rows = Many(db, "SELECT row_id AS rowId,table_id AS tableId,sort_order AS sortOrder,code,name,unit,measurement,work_content AS workContent FROM BookTableRow WHERE table_id=@table ORDER BY sort_order,row_id", Param("@table", item.TableId));
                    List<string> codes = rows.Select(row => row.Value<string>("code") ?? string.Empty).ToList();
                    byCode = new Dictionary<string, MeasurementRuleBookParentRow>(StringComparer.Ordinal);
                    foreach (JToken row in rows)
                    {
                        string rowCode = row.Value<string>("code") ?? string.Empty;
                        bool hasChildren = codes.Any(child => child.StartsWith(rowCode + "-", StringComparison.Ordinal));
                        if (IsStructuralRule(bookId, rowCode, row.Value<string>("name"), row.Value<string>("unit"), row.Value<string>("measurement"), row.Value<string>("workContent"), hasChildren) && !byCode.ContainsKey(rowCode))
                        {
                            byCode.Add(rowCode, new MeasurementRuleBookParentRow
                            {
                                RowId = row.Value<string>("rowId"),
                                TableId = item.TableId,
                                Code = rowCode,
                                Title = row.Value<string>("name"),
                                SortOrder = row.Value<int>("sortOrder")
                            });
                        }
                    }
                    rowsByTable.Add(item.TableId, byCode);
                }
                List<MeasurementRuleBookParentRow> parents = new List<MeasurementRuleBookParentRow>();
                for (int dash = item.Code.IndexOf('-'); dash >= 0; dash = item.Code.IndexOf('-', dash + 1))
                {
                    string parentCode = item.Code.Substring(0, dash);
                    if (byCode.TryGetValue(parentCode, out MeasurementRuleBookParentRow parent) && parent.SortOrder < item.RowOrder) parents.Add(parent);
                }
                item.ParentRuleRows = parents;
            }
        }

        /// <summary>
        /// Row kinds read the row and its table. contentOrder is the sort order of the table's own
        /// ContentBlock in the node, or 1,000,000 when there is none, so such rows sort after all
        /// blocks. "ruleRow" requires a rule table and "tableRow" a non-rule table. "row" accepts
        /// either, and the returned Kind follows the table. A mismatch returns null.
        /// </summary>
        private MeasurementRuleBookSelection ResolveOne(SQLiteConnection db, Package package, string kind, string id)
        {
            if (kind == "ruleRow" || kind == "tableRow" || kind == "row")
            {
                JObject row = One(db, "SELECT r.row_id AS rowId,r.table_id AS tableId,r.cells_json AS cellsJson,r.code,r.name,r.unit,r.measurement,r.work_content AS workContent,r.sort_order AS rowOrder,t.title AS tableTitle,t.kind AS tableKind,t.columns_json AS columnsJson,t.node_id AS nodeId,COALESCE((SELECT MIN(b.sort_order) FROM ContentBlock b WHERE b.node_id=t.node_id AND b.ref_id=t.table_id AND b.kind='table'),1000000) AS contentOrder FROM BookTableRow r JOIN BookTable t ON t.table_id=r.table_id WHERE r.row_id=@id LIMIT 1", Param("@id", id));
                if (row == null) return null;
                bool isRule = IsRuleTable(row.Value<string>("tableKind"));
                if ((kind == "ruleRow" && !isRule) || (kind == "tableRow" && isRule)) return null;
                // A structural rule row has only a code and name, and it has children in the same
                // table. Such a row passes even though it has no unit or rules.
                bool structuralRule = isRule && IsPotentialStructuralRule(package.BookId, row.Value<string>("code"), row.Value<string>("name"), row.Value<string>("unit"), row.Value<string>("measurement"), row.Value<string>("workContent"))
                    && HasStructuralChildren(db, row.Value<string>("tableId"), row.Value<string>("code"));
                // Rule rows that are neither structural nor selectable throw this specific message
                // instead of returning null.
                if (isRule && !structuralRule && !IsSelectableRule(package.BookId, row.Value<string>("unit"), row.Value<string>("measurement"), row.Value<string>("workContent")))
                {
                    throw new ArgumentException("此行缺少可直接使用的计量单位或具体规则，请选择已完整整理的清单行。");
                }
                return new MeasurementRuleBookSelection
                {
                    BookId = package.BookId,
                    NodeId = row.Value<string>("nodeId"),
                    Id = id,
                    TableId = row.Value<string>("tableId"),
                    IsStructuralRow = structuralRule,
                    Kind = isRule ? "ruleRow" : "tableRow",
                    Code = row.Value<string>("code"),
                    Title = row.Value<string>("name"),
                    Unit = row.Value<string>("unit"),
                    Measurement = row.Value<string>("measurement"),
                    WorkContent = row.Value<string>("workContent"),
                    TableTitle = row.Value<string>("tableTitle"),
                    TableColumns = StringList(row.Value<string>("columnsJson")),
                    TableCells = StringList(row.Value<string>("cellsJson")),
                    ContentOrder = row.Value<int>("contentOrder"),
                    RowOrder = row.Value<int>("rowOrder")
                };
            }
            // Block kinds: "block" accepts text or image, while "text" and "image" must match the
            // block. Table blocks and text blocks with a blank body yield null.
            if (kind != "text" && kind != "image" && kind != "block") return null;
            JObject block = One(db, "SELECT block_id AS blockId,node_id AS nodeId,sort_order AS contentOrder,kind,code,title,body,ref_id AS refId FROM ContentBlock WHERE block_id=@id LIMIT 1", Param("@id", id));
            if (block == null || string.Equals(block.Value<string>("kind"), "table", StringComparison.OrdinalIgnoreCase)) return null;
            bool image = string.Equals(block.Value<string>("kind"), "image", StringComparison.OrdinalIgnoreCase);
            if ((kind == "image" && !image) || (kind == "text" && image)) return null;
            if (!image && string.IsNullOrWhiteSpace(block.Value<string>("body"))) return null;
            MeasurementRuleBookSelection selection = new MeasurementRuleBookSelection
            {
                BookId = package.BookId,
                NodeId = block.Value<string>("nodeId"),
                Id = id,
                Kind = image ? "image" : "text",
                Code = block.Value<string>("code"),
                Title = block.Value<string>("title"),
                Body = block.Value<string>("body"),
                ContentOrder = block.Value<int>("contentOrder")
            };
            // An image's file must have an Asset row and pass AssetPath's path, size and hash
            // checks. ImagePath is then set to the resulting full path.
            if (image)
            {
                JObject asset = One(db, "SELECT relative_path AS relativePath,bytes,sha256 FROM Asset WHERE asset_id=@id LIMIT 1", Param("@id", block.Value<string>("refId")));
                if (asset == null) throw new InvalidDataException("正文图片文件缺失。");
                selection.ImagePath = AssetPath(package, asset.Value<string>("relativePath"), asset.Value<long?>("bytes"), asset.Value<string>("sha256"));
            }
            return selection;
        }

        /// <summary>
        /// The first three names compare case-insensitively and the last one exactly. The SQL in
        /// GetOutline and SelectableRowPredicate mirrors this with LOWER(...) and an exact
        /// comparison.
        /// </summary>
        private static bool IsRuleTable(string kind)
        {
            return string.Equals(kind, "rule", StringComparison.OrdinalIgnoreCase)
                || string.Equals(kind, "measurementRule", StringComparison.OrdinalIgnoreCase)
                || string.Equals(kind, "measurement_rule", StringComparison.OrdinalIgnoreCase)
                || kind == "计量规则";
        }

        /// <summary>
        /// Finds section nodes that own a rule table whose title begins with "表", optional spaces
        /// and then the section's code (compared case-insensitively), for example "表 A.1.2" in
        /// section A.1.2. In those nodes, uncoded non-blank paragraphs are hidden when, ignoring
        /// whitespace, they equal code + title, the title alone, "正文", or the fixed sentence built
        /// from the code, with a trailing full stop ignored.
        /// </summary>
        private static Dictionary<string, HashSet<string>> GetRedundantRuleBlocks(SQLiteConnection db)
        {
            Dictionary<string, JToken> sections = Many(db, "SELECT node_id AS nodeId,code,title FROM OutlineNode WHERE kind='section'")
                .ToDictionary(x => x.Value<string>("nodeId"), x => x, StringComparer.Ordinal);
            HashSet<string> eligibleNodeIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (JToken table in Many(db, "SELECT node_id AS nodeId,title,kind FROM BookTable"))
            {
                string nodeId = table.Value<string>("nodeId");
                if (!IsRuleTable(table.Value<string>("kind")) || !sections.TryGetValue(nodeId, out JToken section)) continue;
                Match rawHeading = Regex.Match(table.Value<string>("title") ?? string.Empty, @"^表\s*([A-Za-z]?\d+(?:\.\d+)*)");
                if (rawHeading.Success
                    && string.Equals(rawHeading.Groups[1].Value, (section.Value<string>("code") ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    eligibleNodeIds.Add(nodeId);
                }
            }

            Dictionary<string, HashSet<string>> hidden = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            // With no eligible sections, the paragraph scan is skipped and an empty map is
            // returned.
            if (eligibleNodeIds.Count == 0) return hidden;
            foreach (JToken block in Many(db, "SELECT block_id AS blockId,node_id AS nodeId,code,body FROM ContentBlock WHERE kind='paragraph' AND LENGTH(TRIM(COALESCE(body,'')))>0"))
            {
                string nodeId = block.Value<string>("nodeId");
                if (!eligibleNodeIds.Contains(nodeId) || !string.IsNullOrWhiteSpace(block.Value<string>("code"))) continue;
                JToken section = sections[nodeId];
                string code = section.Value<string>("code") ?? string.Empty;
                string title = section.Value<string>("title") ?? string.Empty;
                string text = CompactHeading(block.Value<string>("body"));
                string normalized = Regex.Replace(text, @"[。．.]$", string.Empty);
                bool isVerbatimLead =
                    text == CompactHeading(code + title) ||
                    text == CompactHeading(title) ||
                    text == "正文" ||
                    normalized == "本节工程量清单项目分项计量规则应按表" + code.Trim() + "的规定执行";
                if (!isVerbatimLead) continue;
                if (!hidden.TryGetValue(nodeId, out HashSet<string> ids)) hidden[nodeId] = ids = new HashSet<string>(StringComparer.Ordinal);
                ids.Add(block.Value<string>("blockId"));
            }
            return hidden;
        }

        /// <summary>
        /// Removes every whitespace character, and a null input becomes "". For example, "4.1
        /// Earth works" becomes "4.1Earthworks". This lets headings match regardless of spacing.
        /// </summary>
        private static string CompactHeading(string value)
        {
            return new string((value ?? string.Empty).Where(ch => !char.IsWhiteSpace(ch)).ToArray());
        }

        /// <summary>
        /// Builds the SQL form of the row-selectability rule. Rows of non-rule tables always pass.
        /// Rule rows pass with a unit (only a unit, for bookId "water-2007"), a measurement or work
        /// content, or when they are structural: code and name present, the other three blank, and
        /// some row in the same table coded "code-…". bookId only chooses between constant
        /// fragments and is never placed in the SQL.
        /// </summary>
        private static string SelectableRowPredicate(string bookId)
        {
            const string hasUnit = "LENGTH(TRIM(COALESCE(r.unit,'')))>0";
            const string hasMeasurement = "LENGTH(TRIM(COALESCE(r.measurement,'')))>0";
            const string hasWorkContent = "LENGTH(TRIM(COALESCE(r.work_content,'')))>0";
            string ruleRow = string.Equals(bookId, "water-2007", StringComparison.Ordinal)
                ? hasUnit
                : "(" + hasUnit + " OR " + hasMeasurement + " OR " + hasWorkContent + ")";
            string structuralPredicate = " OR (LENGTH(TRIM(COALESCE(r.code,'')))>0 AND LENGTH(TRIM(COALESCE(r.name,'')))>0 AND LENGTH(TRIM(COALESCE(r.unit,'')))=0 AND LENGTH(TRIM(COALESCE(r.measurement,'')))=0 AND LENGTH(TRIM(COALESCE(r.work_content,'')))=0 AND EXISTS(SELECT 1 FROM BookTableRow child WHERE child.table_id=r.table_id AND SUBSTR(child.code,1,LENGTH(r.code)+1)=r.code||'-'))";
            return "(NOT (LOWER(COALESCE(t.kind,'')) IN ('rule','measurementrule','measurement_rule') OR t.kind='计量规则') OR " + ruleRow + structuralPredicate + ")";
        }

        /// <summary>
        /// True when a row has a code and a name but a blank unit, measurement and work content.
        /// </summary>
        private static bool IsPotentialStructuralRule(string bookId, string code, string name, string unit, string measurement, string workContent)
        {
            return !string.IsNullOrWhiteSpace(code) && !string.IsNullOrWhiteSpace(name)
                && string.IsNullOrWhiteSpace(unit) && string.IsNullOrWhiteSpace(measurement)
                && string.IsNullOrWhiteSpace(workContent);
        }

        private static bool IsStructuralRule(string bookId, string code, string name, string unit, string measurement, string workContent, bool hasChildren)
        {
            return hasChildren && IsPotentialStructuralRule(bookId, code, name, unit, measurement, workContent);
        }

        /// <summary>
        /// The trailing dash makes "1-2-1" a child of "1-2" but not "1-20". Blank table ids or
        /// codes return false without a query.
        /// </summary>
        private static bool HasStructuralChildren(SQLiteConnection db, string tableId, string code)
        {
            if (string.IsNullOrWhiteSpace(tableId) || string.IsNullOrWhiteSpace(code)) return false;
            return Convert.ToInt32(Scalar(db, "SELECT EXISTS(SELECT 1 FROM BookTableRow WHERE table_id=@table AND SUBSTR(code,1,LENGTH(@prefix))=@prefix)",
                Param("@table", tableId), Param("@prefix", code + "-")), CultureInfo.InvariantCulture) != 0;
        }

        /// <summary>
        /// Book "water-2007" requires a unit. Every other book accepts any one of unit, measurement
        /// or work content.
        /// </summary>
        private static bool IsSelectableRule(string bookId, string unit, string measurement, string workContent)
        {
            if (string.Equals(bookId, "water-2007", StringComparison.Ordinal)) return !string.IsNullOrWhiteSpace(unit);
            return !string.IsNullOrWhiteSpace(unit) || !string.IsNullOrWhiteSpace(measurement) || !string.IsNullOrWhiteSpace(workContent);
        }

        /// <summary>
        /// Returns the node's tables in rowid order, with columns parsed. Rows come in sort order
        /// with their cells parsed, kind set from the table, and selectable computed by the same
        /// rules used for search and selection. Children are found in memory from this table's row
        /// codes, so there is one query per table.
        /// </summary>
        private static JArray ReadTables(SQLiteConnection db, string bookId, string nodeId)
        {
            JArray tables = Many(db, "SELECT table_id AS tableId,node_id AS nodeId,title,kind,columns_json AS columnsJson FROM BookTable WHERE node_id=@node ORDER BY rowid", Param("@node", nodeId));
            foreach (JObject table in tables)
            {
                table["columns"] = ParseJsonArray(table.Value<string>("columnsJson"));
                table.Remove("columnsJson");
                JArray rows = Many(db, "SELECT row_id AS rowId,table_id AS tableId,sort_order AS sortOrder,cells_json AS cellsJson,code,name,unit,measurement,work_content AS workContent FROM BookTableRow WHERE table_id=@table ORDER BY sort_order,row_id", Param("@table", table.Value<string>("tableId")));
                List<string> rowCodes = rows.Select(row => row.Value<string>("code") ?? string.Empty).ToList();
                foreach (JObject row in rows)
                {
                    row["cells"] = ParseJsonArray(row.Value<string>("cellsJson"));
                    row["kind"] = IsRuleTable(table.Value<string>("kind")) ? "ruleRow" : "tableRow";
                    bool hasChildren = IsPotentialStructuralRule(bookId, row.Value<string>("code"), row.Value<string>("name"), row.Value<string>("unit"), row.Value<string>("measurement"), row.Value<string>("workContent"))
                        && rowCodes.Any(code => code.StartsWith(row.Value<string>("code") + "-", StringComparison.Ordinal));
                    row["selectable"] = !IsRuleTable(table.Value<string>("kind"))
                        || IsSelectableRule(bookId, row.Value<string>("unit"), row.Value<string>("measurement"), row.Value<string>("workContent"))
                        || IsStructuralRule(bookId, row.Value<string>("code"), row.Value<string>("name"), row.Value<string>("unit"), row.Value<string>("measurement"), row.Value<string>("workContent"), hasChildren);
                    row.Remove("cellsJson");
                }
                table["rows"] = rows;
            }
            return tables;
        }

        /// <summary>
        /// A blank input becomes an empty array. Malformed JSON is rethrown as InvalidDataException
        /// with the parser error as its inner exception.
        /// </summary>
        private static JArray ParseJsonArray(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return new JArray();
            try { return JArray.Parse(json); }
            catch (Exception error) { throw new InvalidDataException("规范表格数据格式不正确。", error); }
        }

        /// <summary>
        /// Turns each element into text. Objects use "text", then "label", then their JSON. A JSON
        /// null becomes "", and everything else uses ToString.
        /// </summary>
        private static List<string> StringList(string json)
        {
            return ParseJsonArray(json).Select(x =>
                x.Type == JTokenType.Object ? x["text"]?.ToString() ?? x["label"]?.ToString() ?? x.ToString()
                : x.Type == JTokenType.Null ? string.Empty
                : x.ToString()).ToList();
        }

        /// <summary>
        /// Collapses whitespace runs into single spaces and returns up to 110 characters, starting
        /// 35 before the first case-insensitive match of the whole query, or at 0 when there is no
        /// match. Ellipses mark cut ends. For example, a match at 100 in a 300-character text gives
        /// characters 65–174 with "…" on both sides.
        /// </summary>
        private static string Snippet(string text, string query)
        {
            if (string.IsNullOrWhiteSpace(text)) return string.Empty;
            string compact = string.Join(" ", text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
            int index = compact.IndexOf(query, StringComparison.OrdinalIgnoreCase);
            int start = Math.Max(0, index < 0 ? 0 : index - 35);
            int length = Math.Min(110, compact.Length - start);
            return (start > 0 ? "…" : string.Empty) + compact.Substring(start, length) + (start + length < compact.Length ? "…" : string.Empty);
        }

        /// <summary>
        /// The backslash is escaped first, so the escapes added for % and _ are not doubled. The
        /// queries declare ESCAPE '\'. For example, "50%_a" becomes "50\%\_a".
        /// </summary>
        private static string EscapeLike(string input)
        {
            return input.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");
        }

        /// <summary>
        /// Requires an Asset row, a verified file (path, size, hash) and a png, jpeg or webp MIME
        /// type. It returns the metadata plus a base64 data URL, with the file path and hash
        /// removed.
        /// </summary>
        private static JObject GetAssetCore(Package package, SQLiteConnection db, string assetId)
        {
            JObject asset = One(db, "SELECT asset_id AS assetId,kind,relative_path AS relativePath,mime,width,height,bytes,sha256,caption FROM Asset WHERE asset_id=@id LIMIT 1", Param("@id", assetId));
            if (asset == null)
            {
                throw new ArgumentException("图片不存在，可能已随规范更新。");
            }
            string full = AssetPath(package, asset.Value<string>("relativePath"), asset.Value<long?>("bytes"), asset.Value<string>("sha256"));
            string mime = asset.Value<string>("mime");
            if (mime != "image/png" && mime != "image/jpeg" && mime != "image/webp")
            {
                throw new InvalidDataException("不支持的规范图片格式。");
            }
            asset["dataUrl"] = "data:" + mime + ";base64," + Convert.ToBase64String(File.ReadAllBytes(full));
            asset.Remove("relativePath");
            asset.Remove("sha256");
            return asset;
        }

        /// <summary>
        /// Rejects blank or rooted paths, then resolves the path and requires it to lie under the
        /// package folder. The trailing separator stops a sibling such as "book2" from matching
        /// folder "book". For example, "../x.png" throws. The file must not go through a reparse
        /// point, must be at most 8 MiB and must match the expected size and hash, each when given.
        /// </summary>
        private static string AssetPath(Package package, string relative, long? expectedBytes, string expectedHash)
        {
            if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative))
            {
                throw new InvalidDataException("规范图片路径无效。");
            }
            string full = Path.GetFullPath(Path.Combine(package.Folder, relative));
            string root = Path.GetFullPath(package.Folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("规范图片路径超出发布包。");
            }
            AssertNoReparse(full);
            FileInfo file = new FileInfo(full);
            if (!file.Exists || file.Length > MaximumAssetBytes || (expectedBytes.HasValue && file.Length != expectedBytes.Value))
            {
                throw new InvalidDataException("规范图片缺失或大小不匹配。");
            }
            if (!string.IsNullOrWhiteSpace(expectedHash) && !SameHash(HashFile(full), expectedHash))
            {
                throw new InvalidDataException("规范图片校验失败。");
            }
            return full;
        }

        /// <summary>
        /// A thumbnail request prefers coverThumbnail and falls back to cover. The MIME type comes
        /// from the extension: .jpg or .jpeg gives jpeg, and anything else gives png. No size or
        /// hash is expected here, and any failure yields null instead of an exception.
        /// </summary>
        private static string TryCoverDataUrl(Package package, bool thumbnail)
        {
            try
            {
                string relative = thumbnail ? package.Manifest.Value<string>("coverThumbnail") : null;
                if (string.IsNullOrWhiteSpace(relative)) relative = package.Manifest.Value<string>("cover");
                if (string.IsNullOrWhiteSpace(relative)) return null;
                string path = AssetPath(package, relative, null, null);
                string mime = Path.GetExtension(path).Equals(".jpg", StringComparison.OrdinalIgnoreCase) ||
                              Path.GetExtension(path).Equals(".jpeg", StringComparison.OrdinalIgnoreCase)
                    ? "image/jpeg" : "image/png";
                return "data:" + mime + ";base64," + Convert.ToBase64String(File.ReadAllBytes(path));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Checks the id format first, then visibility, then the read identity, and only then
        /// touches the file system. It returns the manifest from whichever folder the cache reports
        /// as available.
        /// </summary>
        private Package EnsurePackage(string bookId)
        {
            if (!IsSafeSegment(bookId))
            {
                throw new ArgumentException("规范版本标识无效。");
            }
            _presentation.EnsureVisible(bookId);
            EnsureReadIdentity();
            return ReadManifest(_downloads.AvailableFolder(bookId));
        }

        private static void CopyDirectory(string source, string target)
        {
            Directory.CreateDirectory(target);
            foreach (string file in Directory.GetFiles(source))
            {
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)));
            }
            foreach (string directory in Directory.GetDirectories(source))
            {
                CopyDirectory(directory, Path.Combine(target, Path.GetFileName(directory)));
            }
        }

        /// <summary>
        /// Prefixes the region with " · " unless the title already starts with it. For example,
        /// region "East" and title "Rules 2013" give "East · Rules 2013". Blank titles are returned
        /// unchanged.
        /// </summary>
        private static string DisplayTitle(string title, string region)
        {
            if (string.IsNullOrWhiteSpace(title)) return title;
            if (string.IsNullOrWhiteSpace(region) || title.StartsWith(region, StringComparison.Ordinal)) return title;
            return region + " · " + title;
        }

        /// <summary>
        /// Requires bookId and the database name to be safe single path segments, the name to end
        /// in ".xpl", sha256 to be 64 hex digits, and revision, region and category to be
        /// non-blank. Invalid JSON propagates from JObject.Parse.
        /// </summary>
        private static Package ReadManifest(string folder)
        {
            string manifest = Path.Combine(folder, "book.json");
            if (!File.Exists(manifest))
            {
                throw new FileNotFoundException("未找到规范包说明文件。", manifest);
            }
            JObject info = JObject.Parse(File.ReadAllText(manifest, Encoding.UTF8));
            string bookId = info.Value<string>("bookId");
            string revision = info.Value<string>("revision");
            string dbName = info.Value<string>("db");
            string sha = info.Value<string>("sha256");
            if ((info.Value<int?>("schemaVersion") ?? SupportedSchemaVersion) > SupportedSchemaVersion ||
                !IsSafeSegment(bookId) || string.IsNullOrWhiteSpace(revision) ||
                !IsSafeSegment(dbName) || !dbName.EndsWith(".xpl", StringComparison.OrdinalIgnoreCase) ||
                !IsSha256(sha) || string.IsNullOrWhiteSpace(info.Value<string>("region")) ||
                string.IsNullOrWhiteSpace(info.Value<string>("category")))
            {
                throw new InvalidDataException("规范包说明文件不完整或文件名不合法。");
            }
            return new Package
            {
                BookId = bookId,
                Title = info.Value<string>("title"),
                Edition = info.Value<string>("edition"),
                Revision = revision,
                Sha256 = sha,
                Folder = folder,
                DatabasePath = Path.Combine(folder, dbName),
                Manifest = info
            };
        }

        private static string SafeVersion(string revision)
        {
            return new string(revision.Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '.').Take(40).ToArray());
        }

        /// <summary>
        /// Allows only letters, digits, '_', '-' and '.', up to 96 characters, excluding "." and
        /// "..". Such a value has no directory separator and cannot leave its parent folder when
        /// combined. char.IsLetterOrDigit also admits non-ASCII letters.
        /// </summary>
        private static bool IsSafeSegment(string value)
        {
            return !string.IsNullOrWhiteSpace(value) && value.Length <= 96 && value != "." && value != ".." &&
                   value.All(c => char.IsLetterOrDigit(c) || c == '_' || c == '-' || c == '.');
        }

        /// <summary>
        /// The file must exist, be at least 512 bytes and equal the manifest's "bytes"; a missing
        /// "bytes" value never matches. The full check covers the hash, user_version, the seven
        /// required tables or views, and a Book row whose id and revision equal the manifest's. The
        /// result is cached only after every step passes.
        /// </summary>
        private static void ValidateDatabase(Package package)
        {
            AssertNoReparse(package.DatabasePath);
            FileInfo database = new FileInfo(package.DatabasePath);
            if (!database.Exists || database.Length < 512 || package.Manifest.Value<long?>("bytes") != database.Length)
            {
                throw new InvalidDataException("规范数据库文件缺失或大小不匹配。");
            }
            Tuple<string, long, DateTime> verified;
            if (!VerifiedFiles.TryGetValue(database.FullName, out verified) || !SameHash(verified.Item1, package.Sha256) ||
                verified.Item2 != database.Length || verified.Item3 != database.LastWriteTimeUtc)
            {
                if (!SameHash(HashFile(database.FullName), package.Sha256))
                    throw new InvalidDataException("规范数据库哈希校验失败。");
                using (SQLiteConnection db = Open(database.FullName))
                {
                    int version = Convert.ToInt32(Scalar(db, "PRAGMA user_version"), CultureInfo.InvariantCulture);
                    if (version > SupportedSchemaVersion) throw new InvalidDataException("规范数据库结构版本高于当前程序。");
                    foreach (string table in new[] { "Book", "OutlineNode", "ContentBlock", "BookTable", "BookTableRow", "Asset", "SearchDocument" })
                    {
                        if (Scalar(db, "SELECT name FROM sqlite_master WHERE name=@name AND type IN ('table','view') LIMIT 1", Param("@name", table)) == null)
                            throw new InvalidDataException("规范数据库缺少数据表：" + table);
                    }
                    JObject book = One(db, "SELECT book_id AS bookId,revision FROM Book LIMIT 1");
                    if (book == null || book.Value<string>("bookId") != package.BookId || book.Value<string>("revision") != package.Revision)
                        throw new InvalidDataException("规范数据库与版本清单不一致。");
                }
                VerifiedFiles[database.FullName] = Tuple.Create(package.Sha256, database.Length, database.LastWriteTimeUtc);
            }
        }

        /// <summary>
        /// The first 16 bytes are compared with the standard SQLite header. Any other header is
        /// opened with the stored database password, and a blank password throws. Connections are
        /// read-only and never create a missing file. The caller owns the returned open connection.
        /// </summary>
        private static SQLiteConnection Open(string path)
        {
            SQLiteConnectionStringBuilder builder = new SQLiteConnectionStringBuilder
            {
                DataSource = path,
                ReadOnly = true,
                FailIfMissing = true
            };
            byte[] header = new byte[16];
            using (FileStream stream = File.OpenRead(path))
            {
                stream.Read(header, 0, header.Length);
            }
            bool plaintext = Encoding.ASCII.GetString(header) == "SQLite format 3\0";
            if (!plaintext)
            {
                string password = SecureStorageSQLite.GetDatabasePassword();
                if (string.IsNullOrWhiteSpace(password))
                {
                    throw new InvalidDataException("规范数据库需要加密密钥，但本机尚未配置。");
                }
                builder.Password = password;
            }
            SQLiteConnection connection = new SQLiteConnection(builder.ConnectionString);
            connection.Open();
            return connection;
        }

        /// <summary>
        /// Exactly 64 hexadecimal digits, in either case.
        /// </summary>
        private static bool IsSha256(string hash)
        {
            return hash != null && hash.Length == 64 && hash.All(Uri.IsHexDigit);
        }

        /// <summary>
        /// Checks the path and each ancestor up to the volume root, and throws on the first
        /// existing one marked as a reparse point. Components that do not exist are skipped.
        /// </summary>
        private static void AssertNoReparse(string path)
        {
            string current = Path.GetFullPath(path);
            while (!string.IsNullOrEmpty(current))
            {
                if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                {
                    throw new InvalidDataException("规范文件不支持重解析路径。");
                }
                current = Path.GetDirectoryName(current);
            }
        }

        /// <summary>
        /// The expected value must itself be a valid SHA-256 string, so a blank or malformed
        /// expectation never matches. Case is ignored.
        /// </summary>
        private static bool SameHash(string actual, string expected)
        {
            return IsSha256(expected) && string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Produces lowercase hex without dashes, the same form IsSha256 accepts.
        /// </summary>
        private static string HashFile(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(path))
            {
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// A null value is sent as DBNull, so SQL NULL comparisons apply.
        /// </summary>
        private static SQLiteParameter Param(string name, object value)
        {
            return new SQLiteParameter(name, value ?? DBNull.Value);
        }

        /// <summary>
        /// Returns null when the query yields no row. The sqlite_master check relies on this to
        /// detect a missing table.
        /// </summary>
        private static object Scalar(SQLiteConnection db, string sql, params SQLiteParameter[] args)
        {
            using (SQLiteCommand command = new SQLiteCommand(sql, db))
            {
                command.Parameters.AddRange(args);
                return command.ExecuteScalar();
            }
        }

        /// <summary>
        /// Returns only the first row, or null when there is none.
        /// </summary>
        private static JObject One(SQLiteConnection db, string sql, params SQLiteParameter[] args)
        {
            using (SQLiteCommand command = new SQLiteCommand(sql, db))
            {
                command.Parameters.AddRange(args);
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    return reader.Read() ? Row(reader) : null;
                }
            }
        }

        private static JArray Many(SQLiteConnection db, string sql, params SQLiteParameter[] args)
        {
            JArray rows = new JArray();
            using (SQLiteCommand command = new SQLiteCommand(sql, db))
            {
                command.Parameters.AddRange(args);
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        rows.Add(Row(reader));
                    }
                }
            }
            return rows;
        }

        /// <summary>
        /// Column names, or their SQL aliases, become JSON property names, which is why the queries
        /// alias columns to camelCase. DBNull becomes a JSON null.
        /// </summary>
        private static JObject Row(IDataRecord record)
        {
            JObject row = new JObject();
            for (int index = 0; index < record.FieldCount; index++)
            {
                row[record.GetName(index)] = record.IsDBNull(index) ? JValue.CreateNull() : JToken.FromObject(record.GetValue(index));
            }
            return row;
        }

        /// <summary>
        /// Either Items is set, or ExceedsLimit is true and Items stays null.
        /// </summary>
        internal sealed class SelectionResolution
        {
            internal IReadOnlyList<MeasurementRuleBookSelection> Items { get; set; }
            internal bool ExceedsLimit { get; set; }
        }

        /// <summary>
        /// The latest tick state of one row or block leaf, together with the node it belongs to,
        /// used to group overrides per node.
        /// </summary>
        private sealed class LeafSelectionOverride
        {
            internal string NodeId { get; set; }
            internal bool Selected { get; set; }
        }

        /// <summary>
        /// Manifest data for one book. Folder is the folder that was read, and DatabasePath is
        /// Folder combined with the manifest's "db" name.
        /// </summary>
        private sealed class Package
        {
            internal string BookId;
            internal string Title;
            internal string Edition;
            internal string Revision;
            internal string Sha256;
            internal string Folder;
            internal string DatabasePath;
            internal JObject Manifest;
        }
    }
}
