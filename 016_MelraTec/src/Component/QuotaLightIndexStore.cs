/*
 * Keeps read-only, password-protected SQLite copies of quota catalogs and answers chapter, group
 * and search queries against them. A catalog can come from a bundled folder described by a JSON
 * manifest, which SeedBundledIndexes loads into memory, or from a gzip JSON download that Install
 * checks, converts to SQLite, encrypts and swaps into the local root. ReadInstalled chooses the
 * newest revision among the local files and the bundled entry, and OpenCurrent uses that choice to
 * open a connection for every query method. Verified files are cached by path, last write time and
 * length so repeated reads skip the full check. All file and cache access runs under one static
 * lock.
 */
using Miravik.Common;
using Miravik.License;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace MelraTec.Component
{
    /// <summary>定额目录轻量检索库。</summary>
    internal sealed class QuotaLightIndexStore
    {
        /// <summary>
        /// Schema version required in manifests, downloaded documents, package_meta rows and the
        /// SQLite user_version; any other value is rejected.
        /// </summary>
        internal const int SupportedSchemaVersion = 1;
        /// <summary>
        /// Upper bound on the downloaded gzip file, 32 × 1024 × 1024 = 33,554,432 bytes, checked
        /// before hashing or decompressing.
        /// </summary>
        private const long MaxCompressedBytes = 32L * 1024 * 1024;
        /// <summary>
        /// Upper bound on the decompressed JSON, 64 MiB, enforced chunk by chunk in ReadGzipJson,
        /// so an oversized stream fails before it is fully buffered.
        /// </summary>
        private const long MaxJsonBytes = 64L * 1024 * 1024;
        /// <summary>
        /// Limits on the chapter and item array lengths in a downloaded document, checked in
        /// ValidateDocument before any rows are written.
        /// </summary>
        private const int MaxChapters = 200000;
        private const int MaxItems = 1000000;
        /// <summary>
        /// Writable folder holding installed catalog files, download temporaries and staging files.
        /// </summary>
        private readonly string _root;
        /// <summary>
        /// Read-only folder of bundled catalog files and their manifest, resolved under the
        /// application's install path.
        /// </summary>
        private readonly string _bundleRoot;

        /// <summary>
        /// Uses a per-user folder under local application data as the root.
        /// </summary>
        internal QuotaLightIndexStore()
            : this(System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Miravik", "QuotaCatalog", "Indexes"))
        {
        }
        /// <summary>
        /// Manifest entries keyed by catalog id, filled by SeedBundledIndexes; retired catalogs and
        /// entries that fail validation are left out.
        /// </summary>
        private readonly Dictionary<Guid, JObject> _bundled = new Dictionary<Guid, JObject>();
        /// <summary>
        /// Bundled catalogs whose file failed verification in OpenCurrent; BundledMeta hides them
        /// so later lookups fall back to local files.
        /// </summary>
        private readonly HashSet<Guid> _invalidBundled = new HashSet<Guid>();
        /// <summary>
        /// Verification cache mapping a file path to the last write time and length it had when it
        /// passed; a change to either forces a fresh check. Paths compare case-insensitively.
        /// </summary>
        private readonly Dictionary<string, Tuple<DateTime, long>> _verifiedFiles =
            new Dictionary<string, Tuple<DateTime, long>>(StringComparer.OrdinalIgnoreCase);
        internal QuotaLightIndexStore(string root)
        {
            // A null root fails at once; the folder is created here so later GetFiles and staging
            // writes can assume it exists.
            _root = root ?? throw new ArgumentNullException(nameof(root));
            _bundleRoot = System.IO.Path.Combine(MiravikInfo.CurrentPath, "Resources", "data", "QuotaCatalog", "Indexes");
            Directory.CreateDirectory(_root);
        }

        /// <summary>
        /// Rebuilds the bundled catalog table from the manifest and reports whether everything in
        /// it was usable. A missing manifest counts as success and leaves the tables unchanged. A
        /// bad manifest returns false with both tables cleared. A bad entry is logged and skipped
        /// while the other entries still load, but the method then returns false.
        /// </summary>
        internal bool SeedBundledIndexes()
        {
            var manifestPath = System.IO.Path.Combine(_bundleRoot, "bundled-indexes.json");
            if (!File.Exists(manifestPath)) return true;
            lock (FileGate)
            {
                // Both tables are cleared under the lock so a reseed cannot mix old and new
                // entries.
                _bundled.Clear();
                _invalidBundled.Clear();
                try
                {
                    var manifest = JObject.Parse(File.ReadAllText(manifestPath, Encoding.UTF8));
                    var entries = manifest["catalogs"] as JArray;
                    // The header must declare schema 1, and catalogCount must equal the array
                    // length. For example, catalogCount 3 with two entries rejects the whole
                    // manifest.
                    if (manifest.Value<int?>("schemaVersion") != 1 || entries == null ||
                        manifest.Value<int?>("catalogCount") != entries.Count)
                        throw new InvalidDataException("预置定额目录清单结构或数量不匹配。");
                    // valid is cleared by any failing entry; chapters and items total the
                    // per-entry counts so they can be checked against the manifest totals
                    // afterwards.
                    var valid = true;
                    long chapters = 0, items = 0;
                    var ids = new HashSet<Guid>();
                    foreach (var token in entries)
                    {
                        try
                        {
                            var entry = token as JObject;
                            if (entry == null) throw new InvalidDataException("预置定额目录条目无效。");
                            // Both ids must parse as GUIDs; the catalog id also names the expected
                            // file, for example "<id>.index.xpl".
                            var id = Guid.Parse(RequiredGuid(entry, "catalogId"));
                            RequiredGuid(entry, "versionId");
                            var expectedName = id.ToString("D") + ".index.xpl";
                            // The entry must name exactly its expected file, use schema 1, carry a
                            // revision and name, have positive bytes and a 64-character hex
                            // SHA-256, and use a catalog id not already seen in this manifest.
                            if (!string.Equals(entry.Value<string>("fileName"), expectedName, StringComparison.OrdinalIgnoreCase) ||
                                entry.Value<int?>("schemaVersion") != 1 ||
                                string.IsNullOrWhiteSpace(entry.Value<string>("revision")) ||
                                string.IsNullOrWhiteSpace(entry.Value<string>("name")) ||
                                entry.Value<int?>("chapterCount") < 0 ||
                                entry.Value<int?>("itemCount") < 0 ||
                                entry.Value<long?>("bytes") <= 0 ||
                                !IsSha256(entry.Value<string>("sha256")) ||
                                !ids.Add(id))
                                throw new InvalidDataException("预置定额目录条目的标识、数量或哈希无效。");
                            // Counts are totalled before the retired check, so retired entries
                            // still count toward the manifest totals even though they are not
                            // loaded.
                            chapters += entry.Value<int>("chapterCount");
                            items += entry.Value<int>("itemCount");
                            if (QuotaRetiredCatalogs.Contains(id)) continue;
                            var path = System.IO.Path.Combine(_bundleRoot, expectedName);
                            // Only the existence and size of the bundled file are checked here;
                            // its hash and SQLite contents are checked later, on first open, by
                            // EnsureBundledVerified.
                            if (!File.Exists(path) || new FileInfo(path).Length != entry.Value<long>("bytes"))
                                throw new InvalidDataException("预置定额目录文件缺失或大小不符：" + expectedName);
                            _bundled.Add(id, entry);
                        }
                        catch (Exception ex) { valid = false; LogHelper.Error("预置定额目录不可用", ex); }
                    }
                    // The totals are compared only while every entry is still valid. With entries
                    // of 10 and 5 chapters, a manifest chapterCount of 16 turns the result false.
                    if (valid && manifest.Value<long?>("chapterCount") != chapters ||
                        valid && manifest.Value<long?>("itemCount") != items) valid = false;
                    return valid;
                }
                catch (Exception ex) { LogHelper.Error("预置定额目录清单不可用", ex); return false; }
            }
        }

        /// <summary>
        /// Returns a unique temporary .gz name inside the root, in the same folder where Install
        /// stages and replaces files.
        /// </summary>
        internal string CreateDownloadPath()
        {
            return System.IO.Path.Combine(_root, "index-download-" + Guid.NewGuid().ToString("N") + ".gz");
        }

        /// <summary>
        /// Returns the metadata of the newest usable copy of a catalog, or null when the catalog is
        /// retired or no copy exists. Local candidates that fail verification or belong to another
        /// catalog are logged or skipped. The lock is re-entrant, so callers that already hold it,
        /// such as ReadAllInstalled and OpenCurrent, can call this.
        /// </summary>
        internal JObject ReadInstalled(Guid catalogId)
        {
            if (QuotaRetiredCatalogs.Contains(catalogId)) return null;
            lock (FileGate)
            {
                // Null when the catalog is not bundled or was marked invalid, so only local files
                // compete.
                var bundled = BundledMeta(catalogId);
                JObject best = null;
                foreach (var path in LocalPaths(catalogId))
                {
                    if (!File.Exists(path)) continue;
                    try
                    {
                        // Runs the full verification only when the file changed since its last
                        // pass; a failure drops this candidate and keeps scanning.
                        EnsureVerified(path, catalogId);
                        using (var db = Open(path))
                        {
                            // Column aliases give local rows the same key names BundledMeta builds
                            // (Name, Industry, Year, Region), so both sources look alike to
                            // callers.
                            var meta = One(db, "SELECT catalogId,versionId,revision,schemaVersion,catalogName AS Name,industry AS Industry,year AS Year,region AS Region,chapterCount,itemCount FROM package_meta LIMIT 1");
                            if (meta == null || !MatchesGuid(meta["catalogId"], catalogId)) continue;
                            meta["hasIndex"] = true;
                            meta["storageSource"] = "local";
                            meta["storagePath"] = path;
                            // When both the current and the older-suffix file are valid, the
                            // higher revision wins; on a tie the first path seen is kept.
                            if (best == null || IsNewer(meta, best)) best = meta;
                        }
                    }
                    catch (Exception ex) { LogHelper.Warning("本地定额目录无法读取：" + path + "，" + ex.Message); }
                }
                // The bundled copy wins only when it is strictly newer. For example, a local
                // revision "2.0" and a bundled "2.0" give the local copy.
                if (bundled != null && (best == null || IsNewer(bundled, best))) return bundled;
                return best;
            }
        }

        /// <summary>
        /// Lists metadata for every catalog known from the bundled table or from file names in the
        /// root. Each id is resolved through ReadInstalled, so each catalog appears at most once,
        /// as its newest copy.
        /// </summary>
        internal IList<JObject> ReadAllInstalled()
        {
            var installed = new List<JObject>();
            lock (FileGate)
            {
                var ids = new HashSet<Guid>(_bundled.Keys);
                // Both file suffixes are scanned so catalogs stored under the older
                // ".index.sqlite" name are still listed.
                foreach (var path in Directory.GetFiles(_root, "*.index.xpl", SearchOption.TopDirectoryOnly)
                    .Concat(Directory.GetFiles(_root, "*.index.sqlite", SearchOption.TopDirectoryOnly)))
                {
                    var name = System.IO.Path.GetFileName(path);
                    var suffix = name.EndsWith(".index.xpl", StringComparison.OrdinalIgnoreCase) ? ".index.xpl" : ".index.sqlite";
                    Guid id;
                    // Only names whose part before the suffix is a bare GUID count. A backup such
                    // as "<id>.previous.index.xpl" leaves "<id>.previous", which does not parse,
                    // so backups are never listed.
                    if (Guid.TryParse(name.Substring(0, name.Length - suffix.Length), out id) &&
                        !QuotaRetiredCatalogs.Contains(id)) ids.Add(id);
                }
                foreach (var id in ids)
                {
                    var meta = ReadInstalled(id);
                    if (meta != null) installed.Add(meta);
                }
            }
            return installed;
        }

        /// <summary>
        /// Returns every chapter row of the current copy in display order; ties on sortOrder fall
        /// back to binary code order and then to chapterId, so the order is stable.
        /// </summary>
        internal JArray Chapters(Guid catalogId)
        {
            // The lock is held for the whole query, so Install cannot replace the file while it is
            // open.
            lock (FileGate)
            using (var db = OpenCurrent(catalogId)) return Many(db,
                @"SELECT chapterId,parentChapterId,code,name AS title,sortOrder,versionId AS releaseId,hasItems FROM Chapter ORDER BY sortOrder,code COLLATE BINARY,chapterId");
        }

        /// <summary>
        /// Returns one page of a chapter's direct items, with pageIndex starting at 1.
        /// </summary>
        internal JObject ChapterItems(Guid catalogId, Guid chapterId, int pageIndex, int pageSize)
        {
            lock (FileGate)
            using (var db = OpenCurrent(catalogId))
            {
                // The total counts only the given chapter, not its descendants; the page query
                // below uses the same filter.
                var total = Convert.ToInt32(Scalar(db, "SELECT COUNT(1) FROM QuotaItem WHERE chapterId=@chapter", new[] { new SQLiteParameter("@chapter", chapterId.ToString("D")) }));
                var items = Many(db, "SELECT q.itemId,q.versionId AS releaseId,m.catalogId,q.groupId,q.chapterId,h.name AS chapterName,q.code,q.name,q.unitRaw,NULL AS basePrice FROM QuotaItem q JOIN Chapter h ON h.chapterId=q.chapterId CROSS JOIN package_meta m WHERE q.chapterId=@chapter ORDER BY q.sortOrder,q.code COLLATE BINARY,q.itemId LIMIT @take OFFSET @skip",
                    new SQLiteParameter("@chapter", chapterId.ToString("D")), new SQLiteParameter("@take", pageSize), new SQLiteParameter("@skip", checked((pageIndex - 1) * pageSize)));
                // hasMore is worked out in long arithmetic. With page 2, size 50 and total 120:
                // 100 < 120, so it is true.
                return new JObject { ["items"] = items, ["totalCount"] = total, ["pageIndex"] = pageIndex, ["pageSize"] = pageSize, ["hasMore"] = (long)pageIndex * pageSize < total };
            }
        }

        /// <summary>
        /// Searches items by an offset rather than a page number, reporting pageIndex as offset /
        /// pageSize + 1; offset 100 with size 50 gives page 3.
        /// </summary>
        internal JObject SearchOffset(Guid catalogId, JObject query, int offset, int pageSize)
        {
            // 资源条件必须由在线专项检索返回资源匹配的组合集合。
            if (Has(query, "resourceCode") || Has(query, "resourceName"))
                return new JObject { ["items"] = new JArray(), ["totalCount"] = 0, ["pageIndex"] = offset / pageSize + 1, ["pageSize"] = pageSize };
            // Builds the where clause once for the count and then again into a new parameter list
            // for the page query, so each command gets its own parameter objects with matching
            // names.
            lock (FileGate)
            using (var db = OpenCurrent(catalogId))
            {
                var args = new List<SQLiteParameter>();
                string where = SearchWhere(query, args);
                var total = Convert.ToInt32(Scalar(db, "SELECT COUNT(1) FROM QuotaItem q JOIN Chapter h ON h.chapterId=q.chapterId WHERE " + where, args));
                var pageArgs = new List<SQLiteParameter>();
                SearchWhere(query, pageArgs);
                pageArgs.Add(new SQLiteParameter("@take", pageSize));
                pageArgs.Add(new SQLiteParameter("@skip", offset));
                var items = Many(db, "SELECT q.itemId,q.versionId AS releaseId,m.catalogId,m.catalogName AS catalogName,q.groupId,q.chapterId,h.name AS chapterName,q.code,q.name,q.unitRaw,NULL AS basePrice FROM QuotaItem q JOIN Chapter h ON h.chapterId=q.chapterId CROSS JOIN package_meta m WHERE " + where + " ORDER BY q.code COLLATE BINARY,q.itemId LIMIT @take OFFSET @skip", pageArgs);
                return new JObject { ["items"] = items, ["totalCount"] = total, ["pageIndex"] = offset / pageSize + 1, ["pageSize"] = pageSize };
            }
        }

        /// <summary>
        /// Returns one page of the items in a group that belong to a given release version; items
        /// of the same group under another version are excluded.
        /// </summary>
        internal JObject GroupItems(Guid catalogId, Guid groupId, Guid releaseId, int pageIndex, int pageSize)
        {
            lock (FileGate)
            using (var db = OpenCurrent(catalogId))
            {
                var g = new SQLiteParameter("@group", groupId.ToString("D"));
                var v = new SQLiteParameter("@version", releaseId.ToString("D"));
                var total = Convert.ToInt32(Scalar(db, "SELECT COUNT(1) FROM QuotaItem WHERE groupId=@group AND versionId=@version", g, v));
                var items = Many(db, "SELECT q.itemId,q.versionId AS releaseId,m.catalogId,m.catalogName AS catalogName,q.groupId,q.chapterId,h.name AS chapterName,q.code,q.name,q.unitRaw,NULL AS basePrice FROM QuotaItem q JOIN Chapter h ON h.chapterId=q.chapterId CROSS JOIN package_meta m WHERE q.groupId=@group AND q.versionId=@version ORDER BY q.sortOrder,q.code COLLATE BINARY,q.itemId LIMIT @take OFFSET @skip", new SQLiteParameter("@group", groupId.ToString("D")), new SQLiteParameter("@version", releaseId.ToString("D")), new SQLiteParameter("@take", pageSize), new SQLiteParameter("@skip", checked((pageIndex - 1) * pageSize)));
                return new JObject { ["items"] = items, ["totalCount"] = total, ["pageIndex"] = pageIndex, ["pageSize"] = pageSize };
            }
        }

        /// <summary>
        /// Installs a downloaded catalog. It checks the size and hash of the compressed file,
        /// parses and validates the JSON, writes a plain SQLite file, verifies it, encrypts it,
        /// verifies it again, and only then swaps it in. Any failure before the swap leaves the
        /// installed file untouched.
        /// </summary>
        internal void Install(string gzipPath, Guid catalogId, Guid releaseId, string compressedSha256)
        {
            if (QuotaRetiredCatalogs.Contains(catalogId)) throw new InvalidOperationException("该定额库已停用。");
            if (!File.Exists(gzipPath)) throw new FileNotFoundException("定额目录下载文件不存在。", gzipPath);
            // An empty file, one over 32 MiB, or one whose SHA-256 differs from the expected hex
            // string is rejected before decompression.
            var compressedLength = new FileInfo(gzipPath).Length;
            if (compressedLength <= 0 || compressedLength > MaxCompressedBytes ||
                !SameHash(HashFile(gzipPath), compressedSha256))
                throw new InvalidDataException("定额目录压缩文件校验失败。");
            var data = ReadGzipJson(gzipPath);
            ValidateDocument(data, catalogId, releaseId);
            // The staging file sits in the root, on the same volume as the target, which
            // File.Replace and File.Move need.
            var staged = System.IO.Path.Combine(_root, "index-stage-" + Guid.NewGuid().ToString("N") + ".xpl");
            try
            {
                // The plain file is verified before encryption so that bad content is caught
                // before the password is applied.
                WritePlainSqlite(staged, data, compressedSha256);
                VerifySqlite(staged, catalogId, releaseId, false);
                EncryptPlainSqlite(staged);
                // The second check opens with the password, proving the encrypted file can be read
                // the way OpenCurrent will read it.
                VerifySqlite(staged, catalogId, releaseId);
                // Only the swap takes the lock, so readers are blocked for the file operation
                // alone, not for the import.
                lock (FileGate)
                {
                    var current = PathFor(catalogId);
                    var previous = System.IO.Path.Combine(_root, catalogId.ToString("D") + ".previous.index.xpl");
                    var hasPrevious = false;
                    if (File.Exists(current))
                    {
                        // The old file is kept as the ".previous" backup only if it still
                        // verifies; a damaged old file is overwritten with no backup.
                        try { EnsureVerified(current, catalogId); hasPrevious = true; }
                        catch (Exception ex) { LogHelper.Warning("旧定额目录损坏，新版安装时不将其保留为上一版：" + current + "，" + ex.Message); }
                    }
                    // File.Replace swaps atomically and moves the old file to the backup name when
                    // one is given; ignoreMetadataErrors is true. When there is no current file, a
                    // plain move is enough.
                    if (File.Exists(current)) File.Replace(staged, current, hasPrevious ? previous : null, true);
                    else File.Move(staged, current);
                    // Both cache entries are dropped so the next read verifies the new file and
                    // the backup again instead of trusting stale times and lengths.
                    _verifiedFiles.Remove(current);
                    _verifiedFiles.Remove(previous);
                }
            }
            finally { if (File.Exists(staged)) File.Delete(staged); }
        }

        /// <summary>
        /// Decompresses the gzip file into memory and parses it as one JSON object.
        /// </summary>
        private static JObject ReadGzipJson(string path)
        {
            using (var input = File.OpenRead(path))
            using (var gzip = new GZipStream(input, CompressionMode.Decompress))
            using (var output = new MemoryStream())
            {
                var buffer = new byte[64 * 1024];
                int read;
                while ((read = gzip.Read(buffer, 0, buffer.Length)) != 0)
                {
                    // The limit is checked before each write, so the buffer never exceeds
                    // MaxJsonBytes. For example, with 64 MiB − 10 bytes held, a 64 KiB chunk
                    // throws.
                    if (output.Length + read > MaxJsonBytes) throw new InvalidDataException("定额目录解压后超过大小限制。");
                    output.Write(buffer, 0, read);
                }
                // The decoder is set to throw on invalid UTF-8 instead of substituting characters,
                // and no byte-order mark is emitted.
                var text = new UTF8Encoding(false, true).GetString(output.ToArray());
                try { return JObject.Parse(text); }
                catch (Exception ex) when (ex is JsonException || ex is ArgumentException)
                {
                    throw new InvalidDataException("定额目录 JSON 无效。", ex);
                }
            }
        }

        /// <summary>
        /// Checks a parsed download before any row is written: the ids must match the request, the
        /// counts must match the arrays, chapter ids must be unique, and every parent chain must
        /// reach a root without a cycle. Each item must have a unique id, a group id, a known
        /// chapter and a name.
        /// </summary>
        private static void ValidateDocument(JObject data, Guid catalogId, Guid releaseId)
        {
            if (data.Value<int?>("schemaVersion") != SupportedSchemaVersion ||
                !MatchesGuid(data["catalogId"], catalogId) ||
                !MatchesGuid(data["releaseId"], releaseId) ||
                string.IsNullOrWhiteSpace(data.Value<string>("catalogName")) ||
                string.IsNullOrWhiteSpace(data.Value<string>("revision")))
                throw new InvalidDataException("定额目录标识或结构版本不匹配。");
            var chapters = data["chapters"] as JArray;
            var items = data["items"] as JArray;
            if (chapters == null || items == null || chapters.Count > MaxChapters || items.Count > MaxItems ||
                data.Value<int?>("chapterCount") != chapters.Count || data.Value<int?>("itemCount") != items.Count)
                throw new InvalidDataException("定额目录数量与清单不符。");
            // Sets compare case-insensitively, although RequiredGuid already normalizes ids to
            // lowercase "D" form.
            var chapterIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var parents = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var token in chapters)
            {
                var chapter = token as JObject ?? throw new InvalidDataException("定额目录包含无效章节。");
                var id = RequiredGuid(chapter, "chapterId");
                if (!chapterIds.Add(id)) throw new InvalidDataException("定额目录包含重复章节标识。");
                var parent = OptionalGuid(chapter, "parentChapterId");
                // The parent value is null for root chapters; that null is what ends the walk
                // below.
                parents[id] = parent;
                if (!MatchesGuid(chapter["releaseId"], releaseId) || string.IsNullOrWhiteSpace(chapter.Value<string>("name")))
                    throw new InvalidDataException("定额目录章节信息不完整。");
            }
            // Walks each chapter up to its root. For A → B → root: A, then B, then root, whose
            // stored parent is null, so the loop exits. For A → B → A, A is seen twice and the
            // cycle is rejected. A parent id that is not a chapter fails TryGetValue and throws.
            foreach (var pair in parents)
            {
                var current = pair.Key; var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                while (current != null)
                {
                    if (!seen.Add(current)) throw new InvalidDataException("定额目录章节结构存在循环。");
                    if (!parents.TryGetValue(current, out current)) throw new InvalidDataException("定额目录章节缺少上级节点。");
                }
            }
            var itemIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var token in items)
            {
                var item = token as JObject ?? throw new InvalidDataException("定额目录包含无效子目。");
                var id = RequiredGuid(item, "itemId"); RequiredGuid(item, "groupId");
                var chapter = RequiredGuid(item, "chapterId");
                // An item's chapter must be one of this document's chapter ids, so every item row
                // joins to a chapter row later.
                if (!itemIds.Add(id) || !chapterIds.Contains(chapter) || string.IsNullOrWhiteSpace(item.Value<string>("name")))
                    throw new InvalidDataException("定额目录子目重复、缺少章节或名称。");
            }
        }

        /// <summary>
        /// Creates the unencrypted staging database with three tables and their indexes, then
        /// imports the metadata, chapters and items in one transaction. If anything throws, the
        /// transaction rolls back and Install's cleanup deletes the file.
        /// </summary>
        private static void WritePlainSqlite(string path, JObject data, string compressedSha256)
        {
            // 先生成明文临时库，以便批量导入；密钥强制转换成功后才从文件路径替换目标。
            using (var db = new SQLiteConnection(new SQLiteConnectionStringBuilder { DataSource = path, FailIfMissing = false }.ConnectionString))
            {
                db.Open();
                // The DELETE journal mode means only the database file remains after the commit,
                // without a write-ahead log beside it.
                Execute(db, "PRAGMA journal_mode=DELETE");
                Execute(db, "CREATE TABLE package_meta(catalogId TEXT NOT NULL PRIMARY KEY,versionId TEXT NOT NULL,revision TEXT NOT NULL,schemaVersion INTEGER NOT NULL,catalogName TEXT NOT NULL,industry TEXT,year INTEGER,region TEXT,chapterCount INTEGER NOT NULL,itemCount INTEGER NOT NULL,compressedSha256 TEXT NOT NULL)");
                Execute(db, "CREATE TABLE Chapter(chapterId TEXT NOT NULL PRIMARY KEY,parentChapterId TEXT,code TEXT,name TEXT NOT NULL,sortOrder INTEGER NOT NULL,versionId TEXT NOT NULL,hasItems INTEGER NOT NULL)");
                Execute(db, "CREATE TABLE QuotaItem(itemId TEXT NOT NULL PRIMARY KEY,groupId TEXT NOT NULL,chapterId TEXT NOT NULL,code TEXT,name TEXT NOT NULL,unitRaw TEXT,sortOrder INTEGER NOT NULL,versionId TEXT NOT NULL)");
                Execute(db, "CREATE INDEX ix_chapter_parent ON Chapter(parentChapterId,sortOrder,code)");
                Execute(db, "CREATE INDEX ix_item_chapter ON QuotaItem(chapterId,sortOrder,code)");
                Execute(db, "CREATE INDEX ix_item_group ON QuotaItem(groupId,sortOrder,code)");
                // user_version records the schema version inside the file itself, in addition to
                // the package_meta column.
                Execute(db, "PRAGMA user_version=" + SupportedSchemaVersion);
                using (var tx = db.BeginTransaction())
                {
                    using (var cmd = new SQLiteCommand("INSERT INTO package_meta(catalogId,versionId,revision,schemaVersion,catalogName,industry,year,region,chapterCount,itemCount,compressedSha256) VALUES(@catalog,@version,@revision,@schema,@name,@industry,@year,@region,@chapters,@items,@hash)", db, tx))
                    {
                        cmd.Parameters.AddWithValue("@catalog", data.Value<string>("catalogId"));
                        cmd.Parameters.AddWithValue("@version", data.Value<string>("releaseId"));
                        cmd.Parameters.AddWithValue("@revision", data.Value<string>("revision"));
                        cmd.Parameters.AddWithValue("@schema", SupportedSchemaVersion);
                        cmd.Parameters.AddWithValue("@name", data.Value<string>("catalogName"));
                        cmd.Parameters.AddWithValue("@industry", (object)data.Value<string>("industry") ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@year", data.Value<int?>("year") ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@region", (object)data.Value<string>("region") ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@chapters", data.Value<int>("chapterCount"));
                        cmd.Parameters.AddWithValue("@items", data.Value<int>("itemCount"));
                        cmd.Parameters.AddWithValue("@hash", compressedSha256);
                        cmd.ExecuteNonQuery();
                    }
                    using (var cmd = new SQLiteCommand("INSERT INTO Chapter(chapterId,parentChapterId,code,name,sortOrder,versionId,hasItems) VALUES(@id,@parent,@code,@name,@sort,@version,@items)", db, tx))
                    {
                        // Every row gets the document's releaseId as its versionId, whatever
                        // release fields the chapter carries; ValidateDocument already required
                        // them to match.
                        foreach (var chapter in ((JArray)data["chapters"]).OfType<JObject>())
                        {
                            cmd.Parameters.Clear();
                            cmd.Parameters.AddWithValue("@id", RequiredGuid(chapter, "chapterId"));
                            cmd.Parameters.AddWithValue("@parent", (object)OptionalGuid(chapter, "parentChapterId") ?? DBNull.Value);
                            cmd.Parameters.AddWithValue("@code", (object)chapter.Value<string>("code") ?? DBNull.Value);
                            cmd.Parameters.AddWithValue("@name", chapter.Value<string>("name"));
                            // A missing sortOrder becomes 0, and hasItems is 1 only for an
                            // explicit JSON true.
                            cmd.Parameters.AddWithValue("@sort", chapter.Value<int?>("sortOrder") ?? 0);
                            cmd.Parameters.AddWithValue("@version", data.Value<string>("releaseId"));
                            cmd.Parameters.AddWithValue("@items", chapter.Value<bool?>("hasItems") == true ? 1 : 0);
                            cmd.ExecuteNonQuery();
                        }
                    }
                    using (var cmd = new SQLiteCommand("INSERT INTO QuotaItem(itemId,groupId,chapterId,code,name,unitRaw,sortOrder,versionId) VALUES(@id,@group,@chapter,@code,@name,@unit,@sort,@version)", db, tx))
                    {
                        foreach (var item in ((JArray)data["items"]).OfType<JObject>())
                        {
                            cmd.Parameters.Clear();
                            cmd.Parameters.AddWithValue("@id", RequiredGuid(item, "itemId"));
                            cmd.Parameters.AddWithValue("@group", RequiredGuid(item, "groupId"));
                            cmd.Parameters.AddWithValue("@chapter", RequiredGuid(item, "chapterId"));
                            cmd.Parameters.AddWithValue("@code", (object)item.Value<string>("code") ?? DBNull.Value);
                            cmd.Parameters.AddWithValue("@name", item.Value<string>("name"));
                            cmd.Parameters.AddWithValue("@unit", (object)item.Value<string>("unitRaw") ?? DBNull.Value);
                            cmd.Parameters.AddWithValue("@sort", item.Value<int?>("sortOrder") ?? 0);
                            cmd.Parameters.AddWithValue("@version", data.Value<string>("releaseId"));
                            cmd.ExecuteNonQuery();
                        }
                    }
                    // A single commit makes the whole import visible at once; an exception before
                    // this point rolls the transaction back when it is disposed.
                    tx.Commit();
                }
            }
        }

        /// <summary>
        /// Runs VerifySqlite on the encrypted file unless the cache shows this path already passed
        /// with the same last write time and length. A failure throws and leaves the cache
        /// unchanged.
        /// </summary>
        private void EnsureVerified(string path, Guid catalogId)
        {
            var info = new FileInfo(path);
            Tuple<DateTime, long> verified;
            if (_verifiedFiles.TryGetValue(path, out verified) &&
                verified.Item1 == info.LastWriteTimeUtc && verified.Item2 == info.Length) return;
            VerifySqlite(path, catalogId);
            _verifiedFiles[path] = Tuple.Create(info.LastWriteTimeUtc, info.Length);
        }

        /// <summary>
        /// Opens the file read-only, with or without the password, and requires SQLite's
        /// integrity_check to return "ok". The package_meta row must match the catalog, the
        /// optional version and the schema, and its chapter and item counts must equal the actual
        /// row counts.
        /// </summary>
        private static void VerifySqlite(string path, Guid catalogId, Guid? versionId = null, bool encrypted = true)
        {
            // 安装前未加密，安装后已加密；两种状态都必须通过同一完整校验。
            using (var db = Open(path, encrypted))
            {
                if (!string.Equals(Convert.ToString(Scalar(db, "PRAGMA integrity_check")), "ok", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("定额目录 SQLite 完整性校验失败。");
                var meta = One(db, "SELECT catalogId,versionId,schemaVersion,chapterCount,itemCount FROM package_meta LIMIT 1");
                if (meta == null || !MatchesGuid(meta["catalogId"], catalogId) ||
                    (versionId.HasValue && !MatchesGuid(meta["versionId"], versionId.Value)) ||
                    meta.Value<int?>("schemaVersion") != SupportedSchemaVersion ||
                    meta.Value<int?>("chapterCount") != Convert.ToInt32(Scalar(db, "SELECT COUNT(1) FROM Chapter")) ||
                    meta.Value<int?>("itemCount") != Convert.ToInt32(Scalar(db, "SELECT COUNT(1) FROM QuotaItem")))
                    throw new InvalidDataException("定额目录 SQLite 标识、结构或数量不匹配。");
            }
        }

        /// <summary>
        /// Resolves which file to query for a catalog and returns an open, verified read-only
        /// connection; the caller disposes it. When the bundled copy is chosen but fails
        /// verification, it is marked invalid and a verified local copy is used instead if one
        /// exists; otherwise the original error is rethrown.
        /// </summary>
        private SQLiteConnection OpenCurrent(Guid catalogId)
        {
            if (QuotaRetiredCatalogs.Contains(catalogId)) throw new InvalidOperationException("该定额库已停用。");
            var meta = ReadInstalled(catalogId);
            var bundled = string.Equals(meta?.Value<string>("storageSource"), "bundle", StringComparison.Ordinal);
            JObject bundledMeta = null;
            if (bundled) _bundled.TryGetValue(catalogId, out bundledMeta);
            // A bundled path is built from the manifest's fileName, and a local path comes from
            // storagePath. With no metadata the path is null, File.Exists returns false, and the
            // method reports the catalog as not downloaded.
            var path = bundled && bundledMeta != null ? System.IO.Path.Combine(_bundleRoot, bundledMeta.Value<string>("fileName")) : meta?.Value<string>("storagePath");
            if (!File.Exists(path)) throw new FileNotFoundException("该定额库目录尚未下载。", path);
            if (bundled)
            {
                try { EnsureBundledVerified(path, catalogId, bundledMeta); }
                catch (Exception ex)
                {
                    _invalidBundled.Add(catalogId);
                    LogHelper.Warning("预置定额目录损坏，尝试使用已有本地目录：" + path + "，" + ex.Message);
                    // Since the catalog is now in _invalidBundled, this second lookup can only
                    // return a local copy.
                    var local = ReadInstalled(catalogId);
                    if (local == null || !string.Equals(local.Value<string>("storageSource"), "local", StringComparison.Ordinal)) throw;
                    path = local.Value<string>("storagePath");
                    EnsureVerified(path, catalogId);
                }
            }
            else EnsureVerified(path, catalogId);
            return Open(path);
        }

        /// <summary>
        /// Every query connection is read-only and refuses to create a missing file; encrypted is
        /// false only for the staging check before encryption.
        /// </summary>
        private static SQLiteConnection Open(string path, bool encrypted = true)
        {
            var builder = new SQLiteConnectionStringBuilder { DataSource = path, ReadOnly = true, FailIfMissing = true };
            if (encrypted) builder.Password = DatabasePassword();
            var db = new SQLiteConnection(builder.ConnectionString);
            db.Open(); return db;
        }
        /// <summary>
        /// Applies the database password to the plain staging file in place through ChangePassword,
        /// so the same path then needs the password to open.
        /// </summary>
        private static void EncryptPlainSqlite(string path)
        {
            var builder = new SQLiteConnectionStringBuilder { DataSource = path, FailIfMissing = true };
            using (var db = new SQLiteConnection(builder.ConnectionString))
            {
                db.Open();
                db.ChangePassword(DatabasePassword());
            }
        }
        /// <summary>
        /// An empty password throws, so files are never encrypted or opened with an empty key.
        /// </summary>
        private static string DatabasePassword()
        {
            var password = SecureStorageSQLite.GetDatabasePassword();
            if (string.IsNullOrEmpty(password)) throw new InvalidOperationException("定额目录加密设置缺失。");
            return password;
        }
        /// <summary>
        /// Builds metadata for a bundled catalog with the same key names ReadInstalled gives local
        /// rows, marked with storageSource "bundle" and no storagePath. It returns null for
        /// catalogs not bundled or already marked invalid.
        /// </summary>
        private JObject BundledMeta(Guid id)
        {
            JObject entry;
            if (_invalidBundled.Contains(id) || !_bundled.TryGetValue(id, out entry)) return null;
            return new JObject
            {
                ["catalogId"] = entry.Value<string>("catalogId"), ["versionId"] = entry.Value<string>("versionId"),
                ["revision"] = entry.Value<string>("revision"), ["schemaVersion"] = entry.Value<int>("schemaVersion"),
                ["catalogCode"] = entry.Value<string>("catalogCode"), ["Name"] = entry.Value<string>("name"),
                ["Industry"] = entry.Value<string>("industry"), ["Year"] = entry["year"]?.DeepClone() ?? JValue.CreateNull(),
                ["Region"] = entry.Value<string>("region"), ["chapterCount"] = entry.Value<int>("chapterCount"),
                ["itemCount"] = entry.Value<int>("itemCount"), ["hasIndex"] = true, ["storageSource"] = "bundle"
            };
        }
        /// <summary>
        /// Compares revisions as System.Version when both parse, so "1.10" is newer than "1.9".
        /// Otherwise it falls back to a case-insensitive ordinal string comparison, under which
        /// "1.10" sorts before "1.9".
        /// </summary>
        private static bool IsNewer(JObject first, JObject second)
        {
            Version firstVersion, secondVersion;
            if (Version.TryParse(first.Value<string>("revision"), out firstVersion) &&
                Version.TryParse(second.Value<string>("revision"), out secondVersion))
                return firstVersion.CompareTo(secondVersion) > 0;
            return string.Compare(first.Value<string>("revision"), second.Value<string>("revision"), StringComparison.OrdinalIgnoreCase) > 0;
        }

        /// <summary>
        /// Checks a bundled file against its manifest entry: exact size, SHA-256 over the whole
        /// file, then the SQLite checks including the entry's versionId. On success the time and
        /// length are cached so later opens skip the hashing.
        /// </summary>
        private void EnsureBundledVerified(string path, Guid catalogId, JObject entry)
        {
            var info = new FileInfo(path);
            Tuple<DateTime, long> verified;
            if (_verifiedFiles.TryGetValue(path, out verified) && verified.Item1 == info.LastWriteTimeUtc && verified.Item2 == info.Length) return;
            if (info.Length != entry.Value<long>("bytes") || !SameHash(HashFile(path), entry.Value<string>("sha256")))
                throw new InvalidDataException("预置定额目录文件校验失败：" + info.Name);
            VerifySqlite(path, catalogId, Guid.Parse(entry.Value<string>("versionId")));
            _verifiedFiles[path] = Tuple.Create(info.LastWriteTimeUtc, info.Length);
        }

        /// <summary>
        /// Yields the current file name first and then the older ".index.sqlite" name;
        /// ReadInstalled considers both.
        /// </summary>
        private IEnumerable<string> LocalPaths(Guid id) { yield return PathFor(id); yield return LegacyPathFor(id); }
        private string PathFor(Guid id) { return System.IO.Path.Combine(_root, id.ToString("D") + ".index.xpl"); }
        private string LegacyPathFor(Guid id) { return System.IO.Path.Combine(_root, id.ToString("D") + ".index.sqlite"); }
        private static bool IsSha256(string value)
        {
            // Accepts exactly 64 hex characters in either case.
            return value != null && value.Length == 64 && value.All(Uri.IsHexDigit);
        }
        private static void Execute(SQLiteConnection db, string sql) { using (var cmd = new SQLiteCommand(sql, db)) cmd.ExecuteNonQuery(); }
        private static object Scalar(SQLiteConnection db, string sql, params SQLiteParameter[] args)
        { using (var cmd = new SQLiteCommand(sql, db)) { cmd.Parameters.AddRange(args); return cmd.ExecuteScalar(); } }
        private static object Scalar(SQLiteConnection db, string sql, IEnumerable<SQLiteParameter> args)
        { using (var cmd = new SQLiteCommand(sql, db)) { cmd.Parameters.AddRange(args.ToArray()); return cmd.ExecuteScalar(); } }
        private static JObject One(SQLiteConnection db, string sql)
        { using (var cmd = new SQLiteCommand(sql, db)) using (var r = cmd.ExecuteReader()) return r.Read() ? Row(r) : null; }
        private static JArray Many(SQLiteConnection db, string sql, params SQLiteParameter[] args)
        { return Many(db, sql, (IEnumerable<SQLiteParameter>)args); }
        private static JArray Many(SQLiteConnection db, string sql, IEnumerable<SQLiteParameter> args)
        { var array = new JArray(); using (var cmd = new SQLiteCommand(sql, db)) { cmd.Parameters.AddRange(args.ToArray()); using (var reader = cmd.ExecuteReader()) while (reader.Read()) array.Add(Row(reader)); } return array; }
        private static JObject Row(System.Data.IDataRecord record)
        { var row = new JObject(); for (var i = 0; i < record.FieldCount; i++) row[record.GetName(i)] = record.IsDBNull(i) ? JValue.CreateNull() : JToken.FromObject(record.GetValue(i)); return row; }
        private static string RequiredGuid(JObject row, string name)
        { Guid value; if (!Guid.TryParse(row?[name]?.ToString(), out value)) throw new InvalidDataException("定额目录缺少有效的 " + name + "。"); return value.ToString("D"); }
        private static string OptionalGuid(JObject row, string name)
        { var text = row?[name]?.ToString(); if (string.IsNullOrWhiteSpace(text)) return null; Guid value; if (!Guid.TryParse(text, out value)) throw new InvalidDataException("定额目录的 " + name + " 无效。"); return value.ToString("D"); }
        private static bool MatchesGuid(JToken token, Guid expected) { Guid value; return Guid.TryParse(token?.ToString(), out value) && value == expected; }
        private static bool Has(JObject row, string name) { return !string.IsNullOrWhiteSpace(row?[name]?.ToString()); }
        /// <summary>
        /// The expected value must itself be a 64-character hex string; otherwise the comparison
        /// fails even when actual matches.
        /// </summary>
        private static bool SameHash(string actual, string expected) { return expected != null && expected.Length == 64 && expected.All(Uri.IsHexDigit) && string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// Produces lowercase hex with no separators, the same form IsSha256 and SameHash accept.
        /// </summary>
        private static string HashFile(string path) { using (var sha = SHA256.Create()) using (var stream = File.OpenRead(path)) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// Builds the where clause text from the query fields and adds the matching parameters to
        /// args. "1=1" keeps the text valid when no filter applies.
        /// </summary>
        private static string SearchWhere(JObject query, List<SQLiteParameter> args)
        {
            var clauses = new List<string> { "1=1" };
            // A chapter filter matches the chapter and all of its descendants, found by a
            // recursive query following parentChapterId.
            if (Has(query, "chapterId")) { clauses.Add("h.chapterId IN (WITH RECURSIVE descendants(chapterId) AS (SELECT chapterId FROM Chapter WHERE chapterId=@chapter UNION ALL SELECT h2.chapterId FROM Chapter h2 JOIN descendants d ON h2.parentChapterId=d.chapterId) SELECT chapterId FROM descendants)"); args.Add(new SQLiteParameter("@chapter", query.Value<string>("chapterId"))); }
            AddTerms(clauses, args, query, "keyword", p => "(q.code LIKE " + p + " ESCAPE '\\' OR q.name LIKE " + p + " ESCAPE '\\')");
            AddTerms(clauses, args, query, "code", p => "q.code LIKE " + p + " ESCAPE '\\'");
            AddTerms(clauses, args, query, "name", p => "q.name LIKE " + p + " ESCAPE '\\'");
            return string.Join(" AND ", clauses);
        }
        private static void AddTerms(List<string> clauses, List<SQLiteParameter> args, JObject query, string field, Func<string, string> predicate)
        {
            if (!Has(query, field)) return;
            var groups = new List<string>();
            // 管道表示“或”，空白表示同一主数据项内的同时出现；它们组合成布尔检索树。
            foreach (var orPart in query.Value<string>(field).Split('|'))
            {
                // Splitting on a null separator array splits on any whitespace.
                var andParts = orPart.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (andParts.Length == 0) continue;
                var terms = new List<string>();
                foreach (var item in andParts)
                {
                    // 关键字检索主数据项的编码和名称；其它检索主数据项自身字段。
                    var name = "@" + field + groups.Count + "_" + terms.Count;
                    terms.Add(predicate(name));
                    // Backslash is escaped first, then % and _, to match ESCAPE '\'. For example,
                    // "5%_" becomes "%5\%\_%", a literal substring match.
                    args.Add(new SQLiteParameter(name, "%" + item.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%"));
                }
                groups.Add("(" + string.Join(" AND ", terms) + ")");
            }
            // Nothing is added when every part was blank, so a field holding only pipes or spaces
            // filters nothing.
            if (groups.Count != 0) clauses.Add("(" + string.Join(" OR ", groups) + ")");
        }
        /// <summary>
        /// Static, so the lock is shared by every instance even though the caches are per instance.
        /// </summary>
        private static readonly object FileGate = new object();
    }
}
