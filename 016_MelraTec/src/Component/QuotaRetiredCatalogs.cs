/*
 * Keeps quota catalog rows and their presentation settings in a JSON cache under local application
 * data, falls back to a bundled metadata file, and removes catalogs named in an installed
 * retired-catalog manifest. Read uses the cache only when its format version and service URL match
 * the current ones; otherwise it reads the bundled file. Save writes a temp file and then swaps it
 * in. Rows pass through QuotaRetiredCatalogs.Exclude on every read and save, and presentation
 * objects through ValidatePresentation. A static lock serializes reads and saves for all
 * instances.
 */
using Miravik.Common;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace MelraTec.Component
{
    internal sealed class QuotaCatalogMetadataCache
    {
        /// <summary>
        /// Written as formatVersion; a cache with any other value is ignored and the bundled file
        /// is read instead.
        /// </summary>
        private const int CacheFormatVersion = 1;
        /// <summary>
        /// The 4 MiB limit covers the cache file, the bundled file and the serialized text before a
        /// save.
        /// </summary>
        private const long MaxCacheBytes = 4 * 1024 * 1024;
        /// <summary>
        /// Static, so separate instances, which all point at the same path, still take turns.
        /// </summary>
        private static readonly object Gate = new object();
        private readonly string _path;

        internal QuotaCatalogMetadataCache()
        {
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Miravik", "QuotaCatalog");
            _path = Path.Combine(root, "catalog-index.json");
        }

        /// <summary>
        /// Presentation starts as an empty object, so a cache without "presentation" returns an
        /// empty JObject. That differs from the schema-1 default ReadBundled builds.
        /// </summary>
        internal JArray Read(out JObject presentation)
        {
            presentation = new JObject();
            lock (Gate)
            {
                if (!File.Exists(_path)) return ReadBundled(out presentation);
                try
                {
                    var info = new FileInfo(_path);
                    // An empty or oversized cache does not fall back; it ends in the wrapped
                    // exception below.
                    if (info.Length <= 0 || info.Length > MaxCacheBytes) throw new InvalidDataException("定额目录缓存大小无效。");
                    var response = JObject.Parse(File.ReadAllText(_path, Encoding.UTF8));
                    // The service URL is compared case-insensitively, so a cache written for
                    // another endpoint is ignored.
                    if (response.Value<int?>("formatVersion") != CacheFormatVersion ||
                        !string.Equals(response.Value<string>("serviceUrl"), ServiceUrl(), StringComparison.OrdinalIgnoreCase) ||
                        !(response["catalogs"] is JArray rows))
                        return ReadBundled(out presentation);
                    if (response["presentation"] is JObject cachedPresentation)
                    {
                        ValidatePresentation(cachedPresentation);
                        presentation = (JObject)cachedPresentation.DeepClone();
                    }
                    // Filtering again on read covers retired ids added to the manifest after the
                    // cache was saved.
                    return QuotaRetiredCatalogs.Exclude(rows);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is Newtonsoft.Json.JsonException || ex is InvalidDataException)
                {
                    LogHelper.Warning("读取定额目录缓存失败：" + ex.Message);
                    // Only the listed exception types are rewrapped, with the original kept as the
                    // inner exception; others propagate unchanged.
                    throw new InvalidDataException("定额目录缓存不可用，请联网刷新或检查本地缓存。", ex);
                }
            }
        }

        private static JArray ReadBundled(out JObject presentation)
        {
            // This valid, empty schema-1 object is what callers get when the bundled file is
            // missing or has no presentation.
            presentation = new JObject { ["schemaVersion"] = 1, ["categories"] = new JArray(), ["items"] = new JArray() };
            var path = Path.Combine(MiravikInfo.CurrentPath, "Resources", "data", "QuotaCatalogMetadata.json");
            // A missing bundled file means no catalogs, not an error.
            if (!File.Exists(path)) return new JArray();
            var info = new FileInfo(path);
            if (info.Length <= 0 || info.Length > MaxCacheBytes) throw new InvalidDataException("初始定额书目大小无效。");
            JObject response;
            try { response = JObject.Parse(File.ReadAllText(path, Encoding.UTF8)); }
            catch (Newtonsoft.Json.JsonException ex) { throw new InvalidDataException("初始定额书目格式无效。", ex); }
            if (response.Value<int?>("schemaVersion") != 1 || !(response["catalogs"] is JArray rows)) throw new InvalidDataException("初始定额书目格式无效。");
            var identities = new HashSet<Guid>();
            foreach (var row in rows.OfType<JObject>())
            {
                // Each row needs a non-empty, unique catalogId GUID, a non-empty releaseId GUID
                // and a non-blank name.
                if (!Guid.TryParse(row.Value<string>("catalogId"), out var catalogId) || catalogId == Guid.Empty || !identities.Add(catalogId) ||
                    !Guid.TryParse(row.Value<string>("releaseId"), out var releaseId) || releaseId == Guid.Empty || string.IsNullOrWhiteSpace(row.Value<string>("name")))
                    throw new InvalidDataException("初始定额书目包含无效或重复条目。");
            }
            // OfType skips tokens that are not objects, so this count check catches them. For
            // example, three rows where one is a bare number give two identities, and the check
            // throws.
            if (rows.Count != identities.Count) throw new InvalidDataException("初始定额书目包含无效条目。");
            if (response["presentation"] is JObject bundledPresentation)
            {
                ValidatePresentation(bundledPresentation);
                presentation = (JObject)bundledPresentation.DeepClone();
            }
            return QuotaRetiredCatalogs.Exclude(rows);
        }

        internal void Save(JArray rows, JObject presentation)
        {
            if (rows == null) throw new ArgumentNullException(nameof(rows));
            // Runs before the try, so an invalid or null presentation throws InvalidDataException
            // directly, unwrapped, and nothing touches the disk.
            ValidatePresentation(presentation);
            lock (Gate)
            {
                string temp = null;
                try
                {
                    var directory = Path.GetDirectoryName(_path);
                    Directory.CreateDirectory(directory);
                    var response = new JObject
                    {
                        ["formatVersion"] = CacheFormatVersion,
                        ["serviceUrl"] = ServiceUrl(),
                        ["checkedAtUtc"] = DateTime.UtcNow.ToString("O"),
                        ["catalogs"] = QuotaRetiredCatalogs.Exclude(rows),
                        ["presentation"] = (JObject)presentation.DeepClone()
                    }.ToString(Newtonsoft.Json.Formatting.None);
                    // Size is counted in UTF-8 bytes of the compact text, the same limit Read
                    // applies to the file.
                    if (Encoding.UTF8.GetByteCount(response) > MaxCacheBytes) throw new InvalidDataException("定额目录缓存超过大小限制。");
                    // The unique name in the target directory keeps the later Replace or Move
                    // within one folder.
                    temp = Path.Combine(directory, "catalog-index-" + Guid.NewGuid().ToString("N") + ".tmp");
                    File.WriteAllText(temp, response, new UTF8Encoding(false));
                    // Replace keeps no backup and ignores metadata errors; the first save moves
                    // the file into place.
                    if (File.Exists(_path)) File.Replace(temp, _path, null, true);
                    else File.Move(temp, _path);
                    // Cleared after success so the finally block does not delete the file that was
                    // moved.
                    temp = null;
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is InvalidDataException)
                {
                    LogHelper.Warning("保存定额目录缓存失败：" + ex.Message);
                    throw new InvalidDataException("定额展示设置无法缓存，已保留上次同步状态。", ex);
                }
                finally { if (temp != null && File.Exists(temp)) { try { File.Delete(temp); } catch (IOException) { } } }
            }
        }

        /// <summary>
        /// Requires schemaVersion 1 and "categories" and "items" arrays. In both arrays, ids must
        /// be unique ignoring case. A category id must be one of the twelve listed names, matched
        /// case-sensitively. An item id must be a non-empty GUID.
        /// </summary>
        internal static void ValidatePresentation(JObject value)
        {
            if (value == null || value.Value<int?>("schemaVersion") != 1 || !(value["categories"] is JArray categories) || !(value["items"] is JArray items))
                throw new InvalidDataException("定额展示设置格式无效。");
            var validCategories = new[] { "water", "hydropower", "highway", "building", "municipal", "waterway", "landscape", "railway", "power", "petroleum", "airport", "other" };
            foreach (var rows in new[] { categories, items })
            {
                var identities = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var token in rows)
                {
                    // Hidden must be absent or a boolean, and sortOrder absent, null or an
                    // integer. A non-null categoryId is allowed only on items, as a listed name.
                    // For example, {"id":"water","categoryId":"water"} in categories fails.
                    if (!(token is JObject row) || !identities.Add(row.Value<string>("id")) ||
                        !((rows == items ? Guid.TryParse(row.Value<string>("id"), out var itemId) && itemId != Guid.Empty : validCategories.Contains(row.Value<string>("id"))) &&
                        (row["hidden"] == null || row["hidden"].Type == JTokenType.Boolean) &&
                        (row["sortOrder"] == null || row["sortOrder"].Type == JTokenType.Null || row["sortOrder"].Type == JTokenType.Integer) &&
                        (row["categoryId"] == null || row["categoryId"].Type == JTokenType.Null || (rows == items && row["categoryId"].Type == JTokenType.String && validCategories.Contains(row.Value<string>("categoryId"))))))
                        throw new InvalidDataException("定额展示设置包含无效的分类、定额标识或隐藏状态。");
                }
            }
        }

        private static string ServiceUrl()
        {
            // This value ties a cache file to the endpoint it was saved for.
            return QuotaApiEndpoint.BaseUrl;
        }
    }

    internal static class QuotaRetiredCatalogs
    {
        private const int SchemaVersion = 1;
        private const long MaxManifestBytes = 64 * 1024;
        /// <summary>
        /// Load runs once across threads. If it throws, Lazy keeps the exception and rethrows it on
        /// every later access.
        /// </summary>
        private static readonly Lazy<HashSet<Guid>> CatalogIds = new Lazy<HashSet<Guid>>(Load, true);

        internal static void EnsureLoaded()
        {
            // Forces the manifest to load at a chosen point; the lookup result is discarded.
            _ = CatalogIds.Value.Contains(Guid.Empty);
        }

        internal static bool Contains(Guid catalogId)
        {
            return CatalogIds.Value.Contains(catalogId);
        }

        /// <summary>
        /// Returns new deep clones and drops only objects whose catalogId parses to a retired GUID.
        /// Non-objects and unparsable ids are kept, and null gives an empty array. For example,
        /// [retired A, B, "x"] gives [B, "x"].
        /// </summary>
        internal static JArray Exclude(JArray rows)
        {
            var result = new JArray();
            if (rows == null) return result;
            foreach (var row in rows)
            {
                var parsedRow = row as JObject;
                if (parsedRow == null || !Guid.TryParse(parsedRow.Value<string>("catalogId"), out var catalogId) || !Contains(catalogId))
                    result.Add(row.DeepClone());
            }
            return result;
        }

        private static HashSet<Guid> Load()
        {
            var path = Path.Combine(MiravikInfo.CurrentPath, "Resources", "data", "QuotaCatalog", "retired-catalogs.json");
            // A missing manifest means no catalog is retired.
            if (!File.Exists(path))
                return new HashSet<Guid>();
            try
            {
                var info = new FileInfo(path);
                if (info.Length <= 0 || info.Length > MaxManifestBytes)
                    throw new InvalidDataException("退役定额库清单大小无效。");
                var manifest = JObject.Parse(File.ReadAllText(path, Encoding.UTF8));
                // The manifest must have exactly two properties, so any extra field rejects it.
                if (manifest.Properties().Count() != 2 ||
                    manifest.Value<int?>("schemaVersion") != SchemaVersion ||
                    !(manifest["catalogIds"] is JArray rows))
                    throw new InvalidDataException("退役定额库清单结构版本或字段无效。");
                var result = new HashSet<Guid>();
                foreach (var row in rows)
                {
                    // Each id must be a string equal, ignoring case, to its GUID in hyphenated "D"
                    // form; a braced or unhyphenated form fails even though TryParse accepts it.
                    // Empty and duplicate GUIDs are rejected too.
                    if (row.Type != JTokenType.String || !Guid.TryParse(row.Value<string>(), out var catalogId) || catalogId == Guid.Empty ||
                        !string.Equals(row.Value<string>(), catalogId.ToString("D"), StringComparison.OrdinalIgnoreCase) || !result.Add(catalogId))
                        throw new InvalidDataException("退役定额库清单包含无效或重复的库标识。");
                }
                LogHelper.Info("已加载退役定额库清单：" + result.Count + " 个库。");
                return result;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException ||
                                         ex is Newtonsoft.Json.JsonException || ex is InvalidDataException || ex is ArgumentException)
            {
                // Failures are logged with the exception and rethrown as a single
                // InvalidDataException, which Lazy then keeps.
                LogHelper.Error("退役定额库清单不可用", ex);
                throw new InvalidDataException("退役定额库清单不可用，请检查易造价安装文件。", ex);
            }
        }
    }
}
