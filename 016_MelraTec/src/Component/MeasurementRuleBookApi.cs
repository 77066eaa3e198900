/*
 * Defines the data for one selected entry from the rule catalog, the result of a table export, and
 * a per-user cache of how rule books are shown. MeasurementRuleBookPresentation reads a JSON
 * snapshot at construction from a local file named by a SHA-256 hash of the service base URL.
 * RefreshAsync replaces the snapshot from the service and writes it back through a temporary file.
 * Apply, EnsureVisible and CoverAsync use the snapshot to hide, recategorize, reorder and decorate
 * books. A static lock serializes file access across instances. A failed read marks the instance
 * invalid, and the reading methods then throw until a refresh succeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Miravik.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JObject = Newtonsoft.Json.Linq.JObject;
using JArray = Newtonsoft.Json.Linq.JArray;

namespace MelraTec.Component
{
    /// <summary>
    /// 从计量规则目录选中的一条内容。
    /// </summary>
    public sealed class MeasurementRuleBookSelection
    {
        /// <summary>造价书编号属于哪一册。</summary>
        public string BookId { get; set; }

        /// <summary>被选中的父项章节编号；没有父项的表内行为空。</summary>
        public string NodeId { get; set; }

        /// <summary>被选中的表格行、孤立正文或独立图片编号。</summary>
        public string Id { get; set; }

        /// <summary>被选中内容的种类。</summary>
        public string Kind { get; set; }

        /// <summary>编号或章节编号。</summary>
        public string Code { get; set; }

        /// <summary>父规则名称、表格名称或图片名称。</summary>
        public string Title { get; set; }

        /// <summary>表格右侧备注或孤立正文备注。</summary>
        public string Body { get; set; }

        /// <summary>工程量单位。</summary>
        public string Unit { get; set; }

        /// <summary>计量规则。</summary>
        public string Measurement { get; set; }

        /// <summary>工作内容。</summary>
        public string WorkContent { get; set; }

        /// <summary>导出表头使用的表格名称。</summary>
        public string TableTitle { get; set; }

        /// <summary>表头列名，顺序与服务返回一致。</summary>
        public List<string> TableColumns { get; set; }

        /// <summary>表格行按列顺序拆分后的单元格。</summary>
        public List<string> TableCells { get; set; }

        /// <summary>图片资料引用。</summary>
        public string ImagePath { get; set; }

        internal IReadOnlyList<MeasurementRuleBookHeading> HeadingPath { get; set; }
        internal bool IsStructuralRow { get; set; }
        internal string TableId { get; set; }
        internal string NodeCode { get; set; }
        internal IReadOnlyList<MeasurementRuleBookParentRow> ParentRuleRows { get; set; }
        internal int ContentOrder { get; set; }
        internal int RowOrder { get; set; }
    }

    internal sealed class MeasurementRuleBookHeading
    {
        internal string NodeId { get; set; }
        internal string Code { get; set; }
        internal string Title { get; set; }
    }

    internal sealed class MeasurementRuleBookParentRow
    {
        internal string RowId { get; set; }
        internal string TableId { get; set; }
        internal string Code { get; set; }
        internal string Title { get; set; }
        internal int SortOrder { get; set; }
    }

    /// <summary>计量规则表格导出的结果。</summary>
    public sealed class MeasurementRuleBookExportResult
    {
        /// <summary>导出是否完整完成。</summary>
        public bool Success { get; set; }

        /// <summary>失败或提示原因。</summary>
        public string Message { get; set; }

        /// <summary>实际写入的数据行数。</summary>
        public int Count { get; set; }

        /// <summary>写入数据的 Sheet 名称。</summary>
        public string SheetName { get; set; }
    }

    /// <summary>按本机用户缓存管理计量规则目录的展示顺序和可寻图片。</summary>
    internal sealed class MeasurementRuleBookPresentation
    {
        /// <summary>
        /// Static, so every instance in the process shares it and a Read cannot interleave with a
        /// Save to the same file.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// A 16 MiB ceiling checked three times: on the file length in Read, on the serialized
        /// content in Save, and on the snapshot in Validate.
        /// </summary>
        private const int MaximumBytes = 16 * 1024 * 1024;
        /// <summary>
        /// Captured once, so RefreshAsync can detect that the endpoint changed while its request
        /// was running.
        /// </summary>
        private readonly string _serviceUrl;
        private readonly string _path;
        /// <summary>
        /// Null when there is no file, the file belongs to another service URL, or reading failed;
        /// Rows then yields nothing, so every book passes through unchanged.
        /// </summary>
        private JObject _snapshot;
        /// <summary>
        /// Set only by the failure path of Read and cleared only by a successful RefreshAsync.
        /// </summary>
        private bool _cacheInvalid;

        internal MeasurementRuleBookPresentation()
        {
            _serviceUrl = QuotaApiEndpoint.BaseUrl;
            string urlHash;
            using (var sha256 = System.Security.Cryptography.SHA256.Create())
            {
                // Gives lowercase hex of 64 characters, so each service URL gets its own file and
                // the file name carries no characters from the raw URL.
                urlHash = BitConverter.ToString(
                        sha256.ComputeHash(Encoding.UTF8.GetBytes(_serviceUrl)))
                    .Replace("-", "")
                    .ToLowerInvariant();
            }
            _path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Miravik", "MeasurementRuleBooks", "presentation-" + urlHash + ".json");
            _snapshot = Read();
        }

        internal async Task RefreshAsync(
            System.Threading.CancellationToken cancellationToken = default(
                System.Threading.CancellationToken))
        {
            try
            {
                // A response that is not a JSON object becomes null here, and Validate then
                // rejects it.
                var presentation = await new QuotaApiClient()
                    .PresentationAsync("rule", cancellationToken)
                    .ConfigureAwait(false) as JObject;
                // Stops a request that was cancelled after the await from replacing the snapshot.
                cancellationToken.ThrowIfCancellationRequested();
                Validate(presentation);
                // If the base URL changed mid-request, the response would be stored under the old
                // URL's file, so it is rejected and the exception propagates.
                if (!string.Equals(_serviceUrl, QuotaApiEndpoint.BaseUrl, StringComparison.OrdinalIgnoreCase))
                    throw new UnauthorizedAccessException("资料服务已切换，请重新打开计量规则。");
                // Deep-cloned, so later changes to the returned object do not alter the cached
                // snapshot.
                _snapshot = (JObject)presentation.DeepClone();
                _cacheInvalid = false;
                // Save logs and swallows its own IO failures, so the in-memory snapshot stays
                // updated even if the disk write fails.
                Save();
            }
            catch (Exception exception) when (!cancellationToken.IsCancellationRequested
                                              && OfflineFailure(exception))
            {
                // Only offline-style failures land here. Validation errors (InvalidDataException
                // is not an IOException), the URL-switch exception and real cancellation all
                // propagate.
                LogHelper.Warning("计量规则展示设置暂不可刷新，沿用本地记录：" + exception.GetType().Name);
            }
        }

        internal void EnsureVisible(string bookId)
        {
            EnsureCacheReadable();
            var book = Item(bookId);
            // Checks the item's own hidden flag and the category named by the item metadata. An
            // unknown bookId gives null metadata; since Validate forbids blank category ids, it
            // then matches nothing and passes.
            if (book?.Value<bool?>("hidden") == true
                || Rows("categories").Any(row => row.Value<string>("id") == book?.Value<string>("categoryId")
                                                 && row.Value<bool?>("hidden") == true))
                throw new ArgumentException("该计量规则已隐藏，请返回目录选择其他规范。");
        }

        internal JArray Apply(JArray books)
        {
            EnsureCacheReadable();
            var list = new JArray();
            // Non-object entries in the input are silently dropped.
            foreach (var item in books.OfType<JObject>())
            {
                var bookId = item.Value<string>("bookId");
                var metadata = Item(bookId);
                if (metadata?.Value<bool?>("hidden") == true) continue;
                var book = (JObject)item.DeepClone();
                var overrideCategory = metadata?.Value<string>("categoryId");
                if (!string.IsNullOrWhiteSpace(overrideCategory))
                {
                    // Keeps the first original category. If sourceCategoryId is already present,
                    // it is kept, so applying the overrides again does not overwrite the source
                    // with the override.
                    book["sourceCategoryId"] = book["sourceCategoryId"]?.DeepClone()
                        ?? book["category"]?.DeepClone();
                    book["category"] = overrideCategory;
                    book["categoryId"] = overrideCategory;
                }
                if (metadata?["sortOrder"]?.Type == JTokenType.Integer) book["sortOrder"] = metadata["sortOrder"].DeepClone();
                var image = metadata?.Value<string>("imageDataUrl");
                if (!string.IsNullOrWhiteSpace(image))
                {
                    book["coverDataUrl"] = image;
                    book["coverManaged"] = true;
                }
                // Looks up the category after any override, so hiding, ordering and images follow
                // the overridden category.
                var categoryMetadata = Rows("categories")
                    .FirstOrDefault(row => row.Value<string>("id") == book.Value<string>("category"));
                if (categoryMetadata?.Value<bool?>("hidden") == true) continue;
                if (categoryMetadata?["sortOrder"]?.Type == JTokenType.Integer)
                    book["categorySortOrder"] = categoryMetadata["sortOrder"].DeepClone();
                if (!string.IsNullOrWhiteSpace(categoryMetadata?.Value<string>("imageDataUrl")))
                    book["categoryImageDataUrl"] = categoryMetadata["imageDataUrl"].DeepClone();
                list.Add(book);
            }
            // Orders first by the explicit category sort order, then by the fixed category rank,
            // then by the book's sort order; missing values sort last as int.MaxValue. Example: a
            // 市政 book (rank 2) with no orders sorts after a 公路 book (rank 0). Ties keep input
            // order because OrderBy is stable.
            return new JArray(list.OfType<JObject>()
                .OrderBy(book => book.Value<int?>("categorySortOrder") ?? int.MaxValue)
                .ThenBy(book => CategoryRank(book.Value<string>("category")))
                .ThenBy(book => book.Value<int?>("sortOrder") ?? int.MaxValue));
        }

        /// <summary>
        /// Gives the position in a fixed list, or int.MaxValue for anything else. Validate also
        /// uses it to reject an item categoryId outside that list.
        /// </summary>
        private static int CategoryRank(string category)
        {
            var index = Array.IndexOf(new[] { "公路", "房建", "市政", "水利", "水运", "铁路", "其他" }, category);
            return index >= 0 ? index : int.MaxValue;
        }

        internal async Task<JObject> CoverAsync(string bookId)
        {
            // Throws for hidden books before any request is made.
            EnsureVisible(bookId);
            var image = Item(bookId)?.Value<string>("imageDataUrl");
            // The service is asked only when the snapshot says a managed image exists.
            if (string.IsNullOrWhiteSpace(image)) return null;
            try
            {
                return await new QuotaApiClient().PresentationImageAsync("rule", "item", bookId)
                    .ConfigureAwait(false) as JObject;
            }
            catch (Exception exception) when (OfflineFailure(exception))
            {
                // When offline, falls back to the data URL stored in the snapshot, wrapped in the
                // same dataUrl shape.
                return new JObject { ["dataUrl"] = image };
            }
        }

        /// <summary>
        /// First match by id; Validate guarantees ids are unique within items for any snapshot it
        /// accepted.
        /// </summary>
        private JObject Item(string id) => Rows("items").FirstOrDefault(row => row.Value<string>("id") == id);
        private void EnsureCacheReadable()
        {
            if (_cacheInvalid)
                throw new System.IO.InvalidDataException("计量规则目录记录损坏，请联网重新打开目录后再试。");
        }
        /// <summary>
        /// A missing field or one that is not an array yields an empty sequence instead of
        /// throwing.
        /// </summary>
        private IEnumerable<JObject> Rows(string field) =>
            (_snapshot?[field] as JArray ?? new JArray()).OfType<JObject>();

        private JObject Read()
        {
            lock (Gate)
            {
                try
                {
                    // A missing file is a normal first run: it returns null without setting the
                    // invalid flag.
                    if (!System.IO.File.Exists(_path)) return null;
                    var info = new System.IO.FileInfo(_path);
                    // An empty or oversized file is treated as damaged, not ignored.
                    if (info.Length < 1 || info.Length > MaximumBytes)
                        throw new System.IO.InvalidDataException("展示缓存大小无效。");
                    var document = JObject.Parse(System.IO.File.ReadAllText(_path, Encoding.UTF8));
                    if (document["serviceUrl"]?.Type != JTokenType.String
                        || string.IsNullOrWhiteSpace(document.Value<string>("serviceUrl")))
                        throw new System.IO.InvalidDataException("展示缓存缺少服务来源。");
                    // A file recorded for a different service URL is ignored rather than flagged
                    // as damaged.
                    if (!string.Equals(document.Value<string>("serviceUrl"), _serviceUrl,
                        StringComparison.OrdinalIgnoreCase)) return null;
                    var snapshot = document["snapshot"] as JObject;
                    Validate(snapshot);
                    return snapshot;
                }
                catch (Exception exception) when (exception is System.IO.IOException
                                                  || exception is UnauthorizedAccessException
                                                  || exception is JsonException
                                                  || exception is System.IO.InvalidDataException
                                                  || exception is FormatException
                                                  || exception is OverflowException
                                                  || exception is InvalidCastException)
                {
                    // Makes EnsureVisible, Apply and CoverAsync throw until RefreshAsync stores a
                    // fresh snapshot.
                    _cacheInvalid = true;
                    LogHelper.Warning("读取计量规则展示缓存失败：" + exception.GetType().Name);
                    return null;
                }
            }
        }

        private void Save()
        {
            lock (Gate)
            {
                string temporaryPath = null;
                try
                {
                    // Stores the service URL beside the snapshot, so Read can reject a file that
                    // belongs to another endpoint.
                    var content = new JObject { ["serviceUrl"] = _serviceUrl, ["snapshot"] = _snapshot }
                        .ToString(Formatting.None);
                    if (Encoding.UTF8.GetByteCount(content) > MaximumBytes)
                        throw new System.IO.InvalidDataException("展示缓存超过大小限制。");
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_path));
                    // A unique name in the same directory avoids collisions between writers and
                    // keeps the later Replace or Move on one volume.
                    temporaryPath = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                    System.IO.File.WriteAllText(temporaryPath, content, new UTF8Encoding(false));
                    // File.Replace needs an existing destination, so Move handles the first write.
                    // No backup is kept, and metadata errors are ignored.
                    if (System.IO.File.Exists(_path))
                        System.IO.File.Replace(temporaryPath, _path, null, true);
                    else System.IO.File.Move(temporaryPath, _path);
                    // Cleared, so the finally block does not delete the file that now is the
                    // cache.
                    temporaryPath = null;
                }
                catch (Exception exception) when (exception is System.IO.IOException
                                                  || exception is UnauthorizedAccessException
                                                  || exception is System.IO.InvalidDataException)
                {
                    LogHelper.Warning("保存计量规则展示缓存失败：" + exception.GetType().Name);
                }
                finally
                {
                    // Removes a leftover temporary file after a failure. Delete errors are ignored
                    // so they cannot hide the original outcome.
                    if (temporaryPath != null)
                        try { System.IO.File.Delete(temporaryPath); }
                        catch (System.IO.IOException) { }
                        catch (UnauthorizedAccessException) { }
                }
            }
        }

        internal static void Validate(JObject snapshot)
        {
            // Requires schemaVersion 1 and array-valued categories and items fields; anything
            // else, including null, throws.
            if (snapshot?.Value<int?>("schemaVersion") != 1
                || !(snapshot["categories"] is JArray) || !(snapshot["items"] is JArray))
                throw new System.IO.InvalidDataException("计量规则展示设置格式无效。");
            if (Encoding.UTF8.GetByteCount(snapshot.ToString(Formatting.None)) > MaximumBytes)
                throw new System.IO.InvalidDataException("计量规则展示设置超过大小限制。");
            foreach (var field in new[] { "categories", "items" })
            {
                // Ids must be unique per field under ordinal comparison; the same id may appear in
                // both categories and items.
                var identifiers = new HashSet<string>(StringComparer.Ordinal);
                foreach (var item in (JArray)snapshot[field])
                {
                    var row = item as JObject;
                    var id = row?.Value<string>("id");
                    var image = row?.Value<string>("imageDataUrl");
                    // Each row must be an object whose id is non-blank, at most 100 characters,
                    // free of control characters and unique. sortOrder may be absent, null or an
                    // integer. hidden must be boolean when present. A non-null categoryId is
                    // allowed only on items, and only as a string from the fixed category list. An
                    // image must be at most 524288 characters and a base64 data URL of png, jpeg,
                    // gif or webp; for example, data:image/svg+xml;base64,... is rejected.
                    if (string.IsNullOrWhiteSpace(id) || id.Length > 100
                        || id.Any(char.IsControl) || !identifiers.Add(id)
                        || row["sortOrder"] != null && row["sortOrder"].Type != JTokenType.Null
                           && row["sortOrder"].Type != JTokenType.Integer
                        || row["hidden"] != null && row["hidden"].Type != JTokenType.Boolean
                        || row["categoryId"] != null && (row["categoryId"].Type != JTokenType.Null
                            && (field != "items" || row["categoryId"].Type != JTokenType.String
                                || CategoryRank(row.Value<string>("categoryId")) == int.MaxValue))
                        || (!string.IsNullOrWhiteSpace(image) && (image.Length > 524288
                            || !new[] { "png", "jpeg", "gif", "webp" }.Any(mime =>
                                image.StartsWith("data:image/" + mime + ";base64,", StringComparison.Ordinal)))))
                        throw new System.IO.InvalidDataException("计量规则展示设置条目无效。");
                }
            }
        }

        /// <summary>
        /// Counts as offline: a service 404 or 5xx status, transport failures,
        /// TaskCanceledException (such as a timeout when the caller did not cancel) and IO errors.
        /// For example, a 403 is not offline, so it propagates to the caller.
        /// </summary>
        private static bool OfflineFailure(Exception error)
        {
            if (error is QuotaApiException api)
                return api.StatusCode == System.Net.HttpStatusCode.NotFound
                       || (int)api.StatusCode >= 500;
            return error is System.Net.Http.HttpRequestException
                   || error is TaskCanceledException || error is System.IO.IOException;
        }
    }
}
