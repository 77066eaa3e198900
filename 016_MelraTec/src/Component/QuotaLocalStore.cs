/*
 * Keeps a local folder of quota catalog databases, one encrypted SQLite file per catalog plus an
 * optional previous release, and answers browse, search and detail queries against the current
 * one. Files arrive from the bundled seed folder (SeedBundledCatalogs), a downloaded zip (Install)
 * or the kept previous release (Rollback). Each is staged under a unique name, checked, and only
 * then swapped in by InstallCurrent. Reads go through ReadInstalled, which picks the first
 * acceptable file among the current and legacy names and converts any unencrypted one to encrypted
 * form on first sight. Passed checks are remembered by file size and timestamp, in memory and in a
 * JSON stamp file, and all file work runs under one static lock shared by every instance.
 */
using Miravik.Common;
using Miravik.License;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace MelraTec.Component
{
    /// <summary>
    /// Callers receive Json.NET objects whose property names are the SQL column aliases; each query
    /// method opens and disposes its own read-only connection.
    /// </summary>
    internal sealed class QuotaLocalStore
    {
        /// <summary>
        /// Folder holding every catalog file, staging file and the stamp file; set once in the
        /// constructor.
        /// </summary>
        private readonly string _root;
        /// <summary>
        /// In-memory verification stamps keyed by the path string as passed (case-insensitive),
        /// holding the last-write UTC time and length seen when the file last passed verification;
        /// a change to either forces a fresh check in EnsureVerified.
        /// </summary>
        private readonly Dictionary<string,Tuple<DateTime,long>> _verifiedFiles=new Dictionary<string,Tuple<DateTime,long>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Default root is a fixed folder under the user's local application data.
        /// </summary>
        internal QuotaLocalStore():this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Miravik","QuotaCatalog")){}
        /// <summary>
        /// Rejects a null root and creates the folder, which does nothing when it already exists.
        /// </summary>
        internal QuotaLocalStore(string root){_root=root??throw new ArgumentNullException(nameof(root));Directory.CreateDirectory(_root);}
        /// <summary>
        /// Returns a fresh unique .zip path inside the root for a download to be written to before
        /// Install; the file itself is not created here.
        /// </summary>
        internal string CreateDownloadPath(){return Path.Combine(_root,"download-"+Guid.NewGuid().ToString("N")+".zip");}
        /// <summary>
        /// Installs or upgrades catalogs shipped with the application and returns true only if
        /// every listed entry was either skipped or installed without error. Each entry runs in its
        /// own try, so one bad entry is logged, turns the result false and does not stop the rest;
        /// a manifest that fails to parse or has the wrong shape makes the whole call return false.
        /// </summary>
        internal bool SeedBundledCatalogs()
        {
            string seedDirectory=Path.Combine(MiravikInfo.CurrentPath,"Resources","data","QuotaCatalog");
            string seedPath=Path.Combine(seedDirectory,"bundled-catalogs.json");
            // No seed manifest means nothing is bundled, so this counts as success rather than
            // failure.
            if(!File.Exists(seedPath))return true;
            try
            {
                JObject root=JObject.Parse(File.ReadAllText(seedPath,Encoding.UTF8));
                // Only schemaVersion 1 with a catalogs array is accepted; anything else aborts
                // every entry through the outer catch.
                if(root.Value<int?>("schemaVersion")!=1 ||!(root["catalogs"] is JArray catalogs))throw new InvalidDataException("预置定额清单结构版本不匹配。");
                bool allIntegrated=true;var catalogIds=new HashSet<Guid>();
                foreach(JToken record in catalogs)try
                {
                    if(!(record is JObject entry))throw new InvalidDataException("预置定额清单包含无效条目。");
                    // The first occurrence of a catalog id is processed and a later duplicate
                    // throws for that entry alone; retired catalogs are skipped before any file is
                    // touched.
                    Guid catalogId=RequiredGuid(entry,"catalogId"); if(!catalogIds.Add(catalogId))throw new InvalidDataException("预置定额清单包含重复定额库。");if(QuotaRetiredCatalogs.Contains(catalogId))continue;
                    Guid versionId=RequiredGuid(entry,"versionId");
                    string fileName=entry.Value<string>("fileName");
                    string catalogText=catalogId.ToString("D");
                    // The file name must be exactly the catalog id in D format plus .xpl or
                    // .sqlite (any case), which ties the file to its entry and means sourcePath
                    // always names a file directly in the seed folder.
                    if(!string.Equals(fileName,catalogText+".xpl",StringComparison.OrdinalIgnoreCase)&&!string.Equals(fileName,catalogText+".sqlite",StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("预置定额文件名与库标识不一致。");
                    string sourcePath=Path.Combine(seedDirectory,fileName);
                    // The decision and the install run under FileGate, so no other read or install
                    // can change this catalog's files between the revision check and the swap.
                    lock(FileGate){
                        JObject installed=ReadInstalled(catalogId);
                        // An installed release with the same versionId, or a bundled revision that
                        // is not higher, leaves the catalog untouched.
                        if(installed!=null && !IsNewerBundledRevision(entry,installed)){continue;}
                        if(installed!=null)
                        {
                            // Even when the bundled copy is newer than the current release, it is
                            // skipped if the kept previous release already has an equal or higher
                            // revision, e.g. current 1.2, previous 1.5, bundled 1.4 leaves
                            // everything as is.
                            JObject actual=ReadInstalled(catalogId,true);
                            if(actual!=null && CompareRevision(actual.Value<string>("revision"),entry.Value<string>("revision"))>=0)continue;
                        }
                        // Size and SHA-256 must both match the manifest before copying; a missing
                        // bytes value never equals the length, and a missing or malformed sha256
                        // never matches in SameHash, so either throws.
                        if(!File.Exists(sourcePath)||new FileInfo(sourcePath).Length!=entry.Value<long?>("bytes")||!SameHash(HashFile(sourcePath),entry.Value<string>("sha256")))throw new InvalidDataException("预置定额文件缺失或校验失败："+fileName);
                        // Staging inside the root keeps InstallCurrent's replace or move within
                        // one folder.
                        string staged=Path.Combine(_root,"seed-"+Guid.NewGuid().ToString("N")+".xpl");
                        // InstallCurrent consumes the staged file on success, so the finally below
                        // only deletes it after a failure.
                        try
                        {
                            File.Copy(sourcePath,staged);
                            // Hashing again after the copy catches a copy that differs from the
                            // verified source.
                            if(!SameHash(HashFile(staged),entry.Value<string>("sha256")))throw new InvalidDataException("预置定额复制后校验失败："+fileName);
                            // Bundled files are expected to be encrypted already, so they are
                            // opened with the password and no EncryptPlainSqlite step runs.
                            VerifySqlite(staged,catalogId,versionId,encrypted:true);
                            InstallCurrent(staged,catalogId,versionId);
                        }
                        finally{if(File.Exists(staged))File.Delete(staged);}
                    }
                }
                catch(Exception ex){allIntegrated=false;LogHelper.Error("预置定额库安装失败",ex);}
                return allIntegrated;
            }
            catch(Exception ex){LogHelper.Error("预置定额库安装失败",ex);return false;}
        }
        /// <summary>
        /// Returns false when both version ids parse and are equal, whatever the revisions say;
        /// otherwise it compares revisions, so differing ids with equal revisions also give false.
        /// </summary>
        private static bool IsNewerBundledRevision(JObject bundled,JObject installed)
        {
            if(Guid.TryParse(installed.Value<string>("versionId"),out Guid installedVersion)&&Guid.TryParse(bundled.Value<string>("versionId"),out Guid bundledVersion)&&installedVersion==bundledVersion)return false;
            return CompareRevision(bundled.Value<string>("revision"),installed.Value<string>("revision"))>0;
        }
        /// <summary>
        /// Uses System.Version ordering when both strings parse, so "1.10" ranks above "1.9";
        /// otherwise falls back to case-insensitive ordinal text with null as empty, where
        /// single-number revisions such as "2" and "10" fail Version parsing and "10" sorts before
        /// "2".
        /// </summary>
        private static int CompareRevision(string first,string second)
        {
            if(Version.TryParse(first,out Version firstVersion)&&Version.TryParse(second,out Version secondVersion))return firstVersion.CompareTo(secondVersion);
            return StringComparer.OrdinalIgnoreCase.Compare(first??string.Empty,second??string.Empty);
        }
        /// <summary>
        /// Returns the package metadata of the current release, or with previous=true of the kept
        /// older release, adding path and hasLocal=true; null when the catalog is retired or no
        /// candidate passes. Candidates come from ReadPathsFor in priority order and the first
        /// acceptable one wins. Each goes through EnsureVerified, which may rewrite an unencrypted
        /// file into encrypted form; an error on one candidate is logged and the next is tried.
        /// </summary>
        internal JObject ReadInstalled(Guid catalogId,bool previous=false)
        {
            if(QuotaRetiredCatalogs.Contains(catalogId))return null;
            lock(FileGate){
            // In previous mode the current release's versionId is read first (a recursive call;
            // the lock is re-entrant) so a file holding that same release is not reported as the
            // previous one.
            string currentVersionId=previous?ReadInstalled(catalogId)?.Value<string>("versionId"):null;
            foreach(string path in ReadPathsFor(catalogId,previous))
            {
                if(!File.Exists(path))continue;
                try
                {
                    EnsureVerified(path,catalogId);
                    using(SQLiteConnection db=Open(path,readOnly:true)){
                        JObject meta=One(db,@"SELECT m.catalogId,m.versionId,m.revision,m.schemaVersion,m.catalogCode,c.Name,c.Industry,c.Year,c.Region
FROM package_meta m JOIN Catalog c ON c.CatalogId=m.catalogId LIMIT 1");
                        // A file whose metadata row or Catalog join is missing, whose catalog id
                        // differs, or whose schema is outside 1..2 is passed over without error.
                        if(meta==null||!GuidMatches(meta["catalogId"],catalogId)||!SupportsFullSchema(meta.Value<int?>("schemaVersion")))continue;
                        // For example, if the current .xpl and the legacy .sqlite hold the same
                        // versionId, the legacy file is not offered as a rollback target.
                        if(previous&&string.Equals(meta.Value<string>("versionId"),currentVersionId,StringComparison.OrdinalIgnoreCase))continue;
                        meta["path"]=path;meta["hasLocal"]=true;return meta;
                    }
                }
                catch(Exception ex){LogHelper.Warning("本地定额包无法读取："+path+"，"+ex.Message);}
            }
            return null;
            }
        }
        /// <summary>
        /// Lists the current release of every catalog that has a current or legacy file in the
        /// root, one row per catalog id.
        /// </summary>
        internal IList<JObject> ReadAllInstalled(){
            var result=new List<JObject>();
            lock(FileGate){
            var seen=new HashSet<Guid>(); foreach(string path in Directory.GetFiles(_root,"*.xpl",SearchOption.TopDirectoryOnly).Concat(Directory.GetFiles(_root,"*.sqlite",SearchOption.TopDirectoryOnly)))
            {
                string stem=Path.GetFileNameWithoutExtension(path);
                // Stems must parse as a GUID, so .previous files (stem ends in ".previous") and
                // staging files are ignored; seen keeps a catalog with both .xpl and .sqlite from
                // being listed twice, and ReadInstalled decides which of the two is read.
                if(!Guid.TryParse(stem,out Guid id)||QuotaRetiredCatalogs.Contains(id)||!seen.Add(id))continue;
                JObject row=ReadInstalled(id);
                if(row!=null)result.Add(row);
            }
            return result;
            }
        }
        /// <summary>
        /// Lists the previous release of each catalog. The scan also covers plain .xpl files
        /// because a catalog's previous release can be its legacy .sqlite beside a current .xpl,
        /// with no .previous file at all.
        /// </summary>
        internal IList<JObject> ReadAllPrevious(){
            var result=new List<JObject>();
            lock(FileGate){
            var seen=new HashSet<Guid>(); foreach(string path in Directory.GetFiles(_root,"*.previous.xpl",SearchOption.TopDirectoryOnly).Concat(Directory.GetFiles(_root,"*.previous.sqlite",SearchOption.TopDirectoryOnly)).Concat(Directory.GetFiles(_root,"*.xpl",SearchOption.TopDirectoryOnly)))
            {
                string fileName=Path.GetFileName(path);
                // The .previous suffixes are tested before plain .xpl because "*.xpl" also matches
                // "x.previous.xpl"; stripping the longer suffix leaves just the GUID text.
                string suffix=fileName.EndsWith(".previous.xpl",StringComparison.OrdinalIgnoreCase)?".previous.xpl":fileName.EndsWith(".previous.sqlite",StringComparison.OrdinalIgnoreCase)?".previous.sqlite":".xpl";
                string stem=fileName.Substring(0,fileName.Length-suffix.Length);
                if(!Guid.TryParse(stem,out Guid id)||QuotaRetiredCatalogs.Contains(id)||!seen.Add(id))continue;
                JObject row=ReadInstalled(id,previous:true);
                if(row!=null)result.Add(row);
            }
            return result;
            }
        }
        /// <summary>
        /// Returns every chapter of the current release as a flat list ordered by SortOrder then
        /// Code, leaving parentChapterId for the caller to build the tree; hasItems is 1 only when
        /// a group directly under that chapter holds an item of the chapter's own version, so items
        /// under child chapters do not count.
        /// </summary>
        internal JArray Chapters(Guid catalogId){
            lock(FileGate)
            using(SQLiteConnection db=OpenCurrent(catalogId)){
                return Many(db,@"SELECT h.ChapterId AS chapterId,h.ParentChapterId AS parentChapterId,h.Code AS code,h.Name AS title,
h.SortOrder AS sortOrder,h.VersionId AS releaseId,
CASE WHEN EXISTS (SELECT 1 FROM ItemGroup g JOIN QuotaItem q ON q.GroupId=g.GroupId WHERE g.ChapterId=h.ChapterId AND q.VersionId=h.VersionId) THEN 1 ELSE 0 END AS hasItems
FROM Chapter h ORDER BY h.SortOrder,h.Code");
            }
        }
        /// <summary>
        /// Pages through items whose group sits directly in the given chapter, with chapter, group
        /// and item sharing one version. pageIndex is 1-based: page 3 of size 20 skips 40 rows, and
        /// hasMore is true when 3*20=60 is below the total; the product is widened to long so it
        /// cannot overflow.
        /// </summary>
        internal JObject ChapterItems(Guid catalogId,Guid chapterId,int pageIndex,int pageSize){
            lock(FileGate)
            using(SQLiteConnection db=OpenCurrent(catalogId)){
                // The same scope text feeds both the count and the page query, so totalCount and
                // the rows describe the same set.
                string scope="g.ChapterId=@chapter AND g.VersionId=q.VersionId AND h.VersionId=q.VersionId";
                int total=Convert.ToInt32(Scalar(db,"SELECT COUNT(1) FROM QuotaItem q JOIN ItemGroup g ON g.GroupId=q.GroupId JOIN Chapter h ON h.ChapterId=g.ChapterId WHERE "+scope,
                    new SQLiteParameter("@chapter",chapterId.ToString("D"))));
                // Ordering ends with ItemId under BINARY collation so rows with equal codes keep a
                // fixed order and pages neither overlap nor skip rows; checked makes an
                // overflowing offset throw OverflowException instead of wrapping to a wrong page.
                JArray rows=Many(db,@"SELECT q.ItemId AS itemId,q.VersionId AS releaseId,v.CatalogId AS catalogId,g.GroupId AS groupId,
h.ChapterId AS chapterId,h.Name AS chapterName,q.Code AS code,q.Name AS name,q.UnitRaw AS unitRaw,q.BasePrice AS basePrice,q.VerificationStatus AS verificationStatus
FROM QuotaItem q JOIN ItemGroup g ON g.GroupId=q.GroupId JOIN Chapter h ON h.ChapterId=g.ChapterId JOIN CatalogVersion v ON v.VersionId=q.VersionId
WHERE "+scope+@" ORDER BY g.SortOrder,q.SortOrder,q.Code COLLATE BINARY,q.ItemId COLLATE BINARY LIMIT @take OFFSET @skip",
                    new SQLiteParameter("@chapter",chapterId.ToString("D")),new SQLiteParameter("@take",pageSize),new SQLiteParameter("@skip",checked((pageIndex-1)*pageSize)));
                return new JObject{["items"]=rows,["totalCount"]=total,["pageIndex"]=pageIndex,["pageSize"]=pageSize,["hasMore"]=(long)pageIndex*pageSize<total};
            }
        }
        /// <summary>
        /// Converts a 1-based page to a row offset, e.g. page 2 of size 50 becomes offset 50,
        /// throwing on overflow.
        /// </summary>
        internal JObject Search(Guid catalogId,JObject query,int pageIndex,int pageSize){return SearchOffset(catalogId,query,checked((pageIndex-1)*pageSize),pageSize);}

        /// <summary>
        /// Runs a filtered search over the current release from a row offset and returns the page
        /// with totalCount; pageIndex is derived back by integer division, so offset 45 with size
        /// 20 reports page 3, and no hasMore flag is returned.
        /// </summary>
        internal JObject SearchOffset(Guid catalogId,JObject query,int offset,int pageSize){
            lock(FileGate)
            using(SQLiteConnection db=OpenCurrent(catalogId)){
                var parameters=new List<SQLiteParameter>();
                // Only schema 2 packages have ItemComposition, so only they let resource filters
                // also match consumptions of child items.
                bool hasItemComposition=ReadSchemaVersion(db)>=2;string where=SearchWhere(query,parameters,hasItemComposition);
                int total=Convert.ToInt32(Scalar(db,"SELECT COUNT(1) FROM QuotaItem q JOIN ItemGroup g ON g.GroupId=q.GroupId JOIN Chapter h ON h.ChapterId=g.ChapterId WHERE "+where,
                    parameters));
                // The filter is built a second time into its own list; placeholder names depend
                // only on the query, so the text equals where and only fresh parameter objects are
                // produced for the page command.
                var pageParameters=new List<SQLiteParameter>();SearchWhere(query,pageParameters,hasItemComposition);
                pageParameters.Add(new SQLiteParameter("@take",pageSize));pageParameters.Add(new SQLiteParameter("@skip",offset));
                // Ordered by code and then ItemId under BINARY collation so paging is stable.
                JArray rows=Many(db,@"SELECT q.ItemId AS itemId,q.VersionId AS releaseId,v.CatalogId AS catalogId,c.Name AS catalogName,q.GroupId AS groupId,
h.ChapterId AS chapterId,h.Name AS chapterName,q.Code AS code,q.Name AS name,q.UnitRaw AS unitRaw,q.BasePrice AS basePrice,q.VerificationStatus AS verificationStatus
FROM QuotaItem q JOIN CatalogVersion v ON v.VersionId=q.VersionId JOIN Catalog c ON c.CatalogId=v.CatalogId JOIN ItemGroup g ON g.GroupId=q.GroupId JOIN Chapter h ON h.ChapterId=g.ChapterId WHERE "+where+
" ORDER BY q.Code COLLATE BINARY,q.ItemId COLLATE BINARY LIMIT @take OFFSET @skip",pageParameters);
                return new JObject{["items"]=rows,["totalCount"]=total,["pageIndex"]=offset/pageSize+1,["pageSize"]=pageSize};
            }
        }
        /// <summary>
        /// Returns one item with everything a detail view needs, or null when no item matches that
        /// id and version; all queries share one connection and the same item and version
        /// parameters.
        /// </summary>
        internal JObject Detail(Guid catalogId,Guid itemId,Guid releaseId){
            lock(FileGate)
            using(SQLiteConnection db=OpenCurrent(catalogId)){
                var idArgs=new[]{new SQLiteParameter("@item",itemId.ToString()),new SQLiteParameter("@version",releaseId.ToString())};
                bool hasItemComposition=ReadSchemaVersion(db)>=2;
                // Schema 1 packages lack WorkContent, so a NULL column keeps the result shape the
                // same.
                string workContentExpression=hasItemComposition?"q.WorkContent":"NULL";
                var item=One(db,@"SELECT q.ItemId AS itemId,q.VersionId AS releaseId,v.CatalogId AS catalogId,c.Name AS catalogName,q.GroupId AS groupId,
g.ChapterId AS chapterId,h.Name AS chapterName,q.Code AS code,q.Name AS name,q.UnitRaw AS unitRaw,q.UnitFactor AS unitFactor,q.BasePrice AS basePrice,
q.VerificationStatus AS verificationStatus,q.SourceKey AS sourceKey,q.Notes AS notes,"+workContentExpression+@" AS workContentText,s.OriginalText AS sourceText
FROM QuotaItem q JOIN CatalogVersion v ON v.VersionId=q.VersionId JOIN Catalog c ON c.CatalogId=v.CatalogId JOIN ItemGroup g ON g.GroupId=q.GroupId
JOIN Chapter h ON h.ChapterId=g.ChapterId LEFT JOIN SourceRecord s ON s.SourceId=q.SourceId WHERE q.ItemId=@item AND q.VersionId=@version",idArgs);
                if(item==null)return null;
                var group=One(db,"SELECT GroupId AS groupId,Code AS code,Name AS name,UnitRaw AS unitRaw FROM ItemGroup WHERE GroupId=@group",new SQLiteParameter("@group",item.Value<string>("groupId")));
                // Walks from the item's chapter up through its parents, with depth capped at 30 so
                // a cycle or very deep tree yields at most 31 rows; each level picks up its
                // ChapterRaw source text by code, and sorting by depth descending puts the root
                // first.
                var chapters=Many(db,@"WITH RECURSIVE chain(ChapterId,ParentChapterId,VersionId,Code,Name,depth) AS (
SELECT ChapterId,ParentChapterId,VersionId,Code,Name,0 FROM Chapter WHERE ChapterId=@chapter
UNION ALL SELECT h.ChapterId,h.ParentChapterId,h.VersionId,h.Code,h.Name,chain.depth+1 FROM Chapter h JOIN chain ON h.ChapterId=chain.ParentChapterId WHERE chain.depth<30)
SELECT chain.ChapterId AS chapterId,chain.Code AS code,chain.Name AS name,chain.depth AS depth,s.OriginalText AS sourceText
FROM chain LEFT JOIN SourceRecord s ON s.VersionId=chain.VersionId AND s.SourceType='ChapterRaw' AND s.SourceKey=chain.Code ORDER BY chain.depth DESC",
                    new SQLiteParameter("@chapter",item.Value<string>("chapterId")));
                var codes=Many(db,@"SELECT d.ConsumptionId AS consumptionId,d.ResourceId AS resourceId,COALESCE(r.Code,d.MissingResourceCode) AS resourceCode,
COALESCE(r.Name,d.MissingResourceName) AS resourceName,r.ResourceType AS resourceType,d.UnitRaw AS unitRaw,d.Quantity AS quantity,d.UnitFactor AS unitFactor,
d.VerificationStatus AS verificationStatus,d.SourceKey AS sourceKey FROM Consumption d LEFT JOIN Resource r ON r.ResourceId=d.ResourceId
WHERE d.ItemId=@item AND d.VersionId=@version ORDER BY d.SortOrder",idArgs);
                // With schema 2 the resource breakdown also covers resources consumed by the
                // item's child items.
                string consumptionScope=hasItemComposition
                    ?"(d.ItemId=@item OR d.ItemId IN (SELECT ic.ChildItemId FROM ItemComposition ic WHERE ic.ParentItemId=@item AND ic.VersionId=@version))":"d.ItemId=@item";
                // owner_resources collapses repeated uses of a resource per owning item to one
                // row, keeping the smallest SortOrder for ordering; the version's resource
                // compositions are joined on, and the item's own resources are listed before those
                // of its children.
                var compositions=Many(db,@"WITH owner_resources AS (
SELECT d.ItemId AS ownerItemId,d.ResourceId AS parentResourceId,MIN(d.SortOrder) AS resourceSortOrder
FROM Consumption d WHERE d.VersionId=@version AND d.ResourceId IS NOT NULL AND "+consumptionScope+@" GROUP BY d.ItemId,d.ResourceId)
SELECT o.ownerItemId AS ownerItemId,p.ResourceId AS parentResourceId,p.Code AS parentResourceCode,p.Name AS parentResourceName,
rc.ChildResourceId AS childResourceId,COALESCE(child.Code,rc.ChildCode) AS childCode,child.Name AS childName,rc.UnitRaw AS unitRaw,rc.Quantity AS quantity,
rc.VerificationStatus AS verificationStatus FROM owner_resources o
JOIN ResourceComposition rc ON rc.ParentResourceId=o.parentResourceId AND rc.VersionId=@version JOIN Resource p ON p.ResourceId=o.parentResourceId
LEFT JOIN Resource child ON child.ResourceId=rc.ChildResourceId
ORDER BY CASE WHEN o.ownerItemId=@item THEN 0 ELSE 1 END,o.ownerItemId,o.resourceSortOrder,p.Code,COALESCE(child.Code,rc.ChildCode),rc.CompositionId",idArgs);
                // Prices cover resources consumed directly by this item in the requested version,
                // ordered by price period name.
                var prices=Many(db,@"SELECT p.PricePeriodId AS pricePeriodId,t.Name AS pricePeriodName,p.ResourceId AS resourceId,p.Price AS price,p.Currency AS currency,
p.VerificationStatus AS verificationStatus,s.OriginalText AS sourceText FROM ResourcePrice p JOIN PricePeriod t ON t.PricePeriodId=p.PricePeriodId
LEFT JOIN SourceRecord s ON s.SourceId=p.SourceId WHERE p.VersionId=@version AND p.ResourceId IN (SELECT ResourceId FROM Consumption WHERE ItemId=@item AND ResourceId IS NOT NULL)
ORDER BY t.Name",idArgs);
                // Stays an empty array for schema 1, so itemComponents is always present in the
                // result.
                var components=new JArray();
                if(hasItemComposition)
                {
                    components=Many(db,@"SELECT ic.CompositionId AS compositionId,ic.ChildItemId AS childItemId,child.Code AS code,child.Name AS name,child.UnitRaw AS unitRaw,
ic.Factor AS factor,ic.VerificationStatus AS verificationStatus,ic.SourceKey AS sourceKey,ic.SortOrder AS sortOrder,child.WorkContent AS workContentText,child.Notes AS notes
FROM ItemComposition ic JOIN QuotaItem child ON child.ItemId=ic.ChildItemId AND child.VersionId=ic.VersionId
WHERE ic.ParentItemId=@item AND ic.VersionId=@version ORDER BY ic.SortOrder,ic.CompositionId",idArgs);
                    // Each child item gets its own consumption list from a separate query, so the
                    // query count grows with the number of children.
                    foreach(var component in components.OfType<JObject>())
                        component["consumptions"]=Many(db,@"SELECT d.ConsumptionId AS consumptionId,d.ResourceId AS resourceId,COALESCE(r.Code,d.MissingResourceCode) AS resourceCode,
COALESCE(r.Name,d.MissingResourceName) AS resourceName,r.ResourceType AS resourceType,d.UnitRaw AS unitRaw,d.Quantity AS quantity,d.UnitFactor AS unitFactor,
d.VerificationStatus AS verificationStatus,d.SourceKey AS sourceKey FROM Consumption d LEFT JOIN Resource r ON r.ResourceId=d.ResourceId
WHERE d.ItemId=@child AND d.VersionId=@version ORDER BY d.SortOrder",new SQLiteParameter("@child",component.Value<string>("childItemId")),new SQLiteParameter("@version",releaseId.ToString()));
                }
                // chapterNotes holds the chapter chain from root down, and consumptions the item's
                // direct consumption rows.
                return new JObject{["item"]=item,["group"]=group,["chapterNotes"]=chapters,["consumptions"]=codes,
                    ["resourceCompositions"]=compositions,["prices"]=prices,["itemComponents"]=components};
            }
        }
        /// <summary>
        /// Pages through items of one group in one version; page numbering is 1-based and the
        /// offset is computed as in ChapterItems, with no hasMore flag.
        /// </summary>
        internal JObject GroupItems(Guid catalogId,Guid groupId,Guid releaseId,int pageIndex,int pageSize){
            lock(FileGate)
            using(SQLiteConnection db=OpenCurrent(catalogId)){
            var args=new[]{new SQLiteParameter("@group",groupId.ToString()),new SQLiteParameter("@version",releaseId.ToString())};
            int total=Convert.ToInt32(Scalar(db,"SELECT COUNT(1) FROM QuotaItem WHERE GroupId=@group AND VersionId=@version",args));
            var rows=Many(db,@"SELECT q.ItemId AS itemId,q.VersionId AS releaseId,v.CatalogId AS catalogId,c.Name AS catalogName,q.GroupId AS groupId,g.ChapterId AS chapterId,
h.Name AS chapterName,q.Code AS code,q.Name AS name,q.UnitRaw AS unitRaw,q.BasePrice AS basePrice,q.VerificationStatus AS verificationStatus
FROM QuotaItem q JOIN CatalogVersion v ON v.VersionId=q.VersionId JOIN Catalog c ON c.CatalogId=v.CatalogId
JOIN ItemGroup g ON g.GroupId=q.GroupId JOIN Chapter h ON h.ChapterId=g.ChapterId WHERE q.GroupId=@group AND q.VersionId=@version
ORDER BY q.SortOrder,q.Code COLLATE BINARY,q.ItemId COLLATE BINARY LIMIT @take OFFSET @skip",
                new SQLiteParameter("@group",groupId.ToString()),new SQLiteParameter("@version",releaseId.ToString()),new SQLiteParameter("@take",pageSize),new SQLiteParameter("@skip",checked((pageIndex-1)*pageSize)));
                return new JObject{["items"]=rows,["totalCount"]=total,["pageIndex"]=pageIndex,["pageSize"]=pageSize};
            }
        }
        /// <summary>
        /// Installs a downloaded release zip for the catalog described by the release metadata,
        /// throwing on any mismatch; the catalog's installed files change only after every check
        /// passes, and the staged file is removed on failure.
        /// </summary>
        internal void Install(string zipPath,JObject catalog){
            Guid catalogId=RequiredGuid(catalog,"catalogId");
            if(QuotaRetiredCatalogs.Contains(catalogId))throw new InvalidOperationException("该定额库已停用。");
            Guid versionId=RequiredGuid(catalog,"releaseId");
            string expectedHash=catalog.Value<string>("packageSha256");
            long expectedBytes=catalog.Value<long?>("packageBytes")??0;
            int schemaVersion=catalog.Value<int?>("schemaVersion")??0;
            // The metadata must name a schema in 1..2, a positive byte count and a 64-digit hex
            // hash; absent values become 0 or null and fail here.
            if(!SupportsFullSchema(schemaVersion)||expectedBytes<=0||!IsSha256(expectedHash))throw new InvalidDataException("发布包元数据不完整或结构版本不受支持。");
            // The whole zip must match the published size and hash before any entry is read.
            if(new FileInfo(zipPath).Length!=expectedBytes||!SameHash(HashFile(zipPath),expectedHash))throw new InvalidDataException("下载文件大小或 SHA-256 与发布信息不符。");
            string staged=Path.Combine(_root,"stage-"+Guid.NewGuid().ToString("N")+".xpl");
            try{
                using(ZipArchive zip=ZipFile.OpenRead(zipPath)){
                    // Exactly two entries are allowed, quota.sqlite and manifest.json, so any
                    // extra entry rejects the package.
                    if(zip.Entries.Count!=2||zip.GetEntry("quota.sqlite")==null||zip.GetEntry("manifest.json")==null)throw new InvalidDataException("定额包文件结构不正确。");
                    var manifestEntry=zip.GetEntry("manifest.json");
                    // Entry sizes come from the zip headers; the manifest is capped at 1 MiB
                    // before being read into memory.
                    if(manifestEntry.Length>1024*1024)throw new InvalidDataException("定额包清单过大。");
                    JObject manifest;
                    using(var reader=new StreamReader(manifestEntry.Open()))manifest=JObject.Parse(reader.ReadToEnd());
                    // The manifest must repeat the release's catalog id, version id and schema
                    // number.
                    if(!GuidMatches(manifest["catalogId"],catalogId)||!GuidMatches(manifest["versionId"],versionId)||manifest.Value<int?>("schemaVersion")!=schemaVersion)
                        throw new InvalidDataException("定额包清单与发布版本不一致。");
                    var dataEntry=zip.GetEntry("quota.sqlite");
                    // The declared data size must lie between 1 byte and 2147483648 bytes (2 GiB).
                    if(dataEntry.Length<=0||dataEntry.Length>2147483648L)throw new InvalidDataException("定额数据文件大小不合理。");
                    // CreateNew fails rather than overwriting if the staging name already exists.
                    using(var input=dataEntry.Open())using(var output=new FileStream(staged,FileMode.CreateNew,FileAccess.Write,FileShare.None))input.CopyTo(output);
                    // The extracted file must then match the size and hash stated in the manifest.
                    if(new FileInfo(staged).Length!=manifest.Value<long?>("sqliteBytes")||!SameHash(HashFile(staged),manifest.Value<string>("sqliteSha256")))
                        throw new InvalidDataException("SQLite 数据文件大小或 SHA-256 校验失败。");
                }
                // The plain database is checked, encrypted in place with the stored password,
                // checked again through an encrypted connection, then swapped in as current.
                VerifySqlite(staged,catalogId,versionId,encrypted:false);EncryptPlainSqlite(staged);VerifySqlite(staged,catalogId,versionId);InstallCurrent(staged,catalogId,versionId);
            }finally{if(File.Exists(staged))File.Delete(staged);}
        }
        /// <summary>
        /// Makes the kept previous release current again and returns whether a current release
        /// existed before the swap; a missing previous release throws FileNotFoundException. The
        /// previous file is copied to a staging name rather than moved, so it stays in place if
        /// anything fails, and when the old current was valid InstallCurrent keeps it in the
        /// .previous.xpl slot.
        /// </summary>
        internal bool Rollback(Guid catalogId){
            if(QuotaRetiredCatalogs.Contains(catalogId))throw new InvalidOperationException("该定额库已停用。");
            lock(FileGate){
            JObject previous=ReadInstalled(catalogId,true);
            if(previous==null)throw new FileNotFoundException("没有可回退的定额版本。");
            string previousPath=previous.Value<string>("path");
            bool hasCurrent=ReadInstalled(catalogId)!=null;
            string staged=Path.Combine(_root,"rollback-"+Guid.NewGuid().ToString("N")+".xpl");
            try{
                File.Copy(previousPath,staged);
                // Only the catalog id is checked here; the version id passed on comes from the
                // previous file's own metadata.
                VerifySqlite(staged,catalogId);
                InstallCurrent(staged,catalogId,RequiredGuid(previous,"versionId"));
                return hasCurrent;
            }finally{if(File.Exists(staged))File.Delete(staged);}
            }
        }
        /// <summary>
        /// Swaps a verified staged file into the catalog's current .xpl slot and refreshes
        /// verification stamps. A valid existing current file becomes the .previous.xpl backup in
        /// the same File.Replace, while an existing but invalid current is overwritten without a
        /// backup; the staged file is consumed.
        /// </summary>
        private void InstallCurrent(string staged,Guid catalogId,Guid versionId){
            lock(FileGate){
                string current=PathFor(catalogId,false);string previous=PathFor(catalogId,true);
                string legacyCurrent=LegacyPathFor(catalogId,false);
                bool previousIsCurrent=File.Exists(current);
                bool hasPrevious=previousIsCurrent&&IsValidSqlite(current,catalogId);
                // With no valid current .xpl but a valid legacy .sqlite holding a different
                // release, the legacy file is copied into the .previous.xpl slot after the swap so
                // the new install can still be rolled back.
                bool copyOldReleasePrevious=!hasPrevious&&File.Exists(legacyCurrent)&&IsValidSqlite(legacyCurrent,catalogId)&&ReadPackageVersionId(legacyCurrent)!=versionId;
                // File.Replace moves staged over current and, when a backup name is given, keeps
                // the replaced file under it; with no current file a plain move is enough.
                if(File.Exists(current))File.Replace(staged,current,hasPrevious?previous:null,true);else File.Move(staged,current);
                // Both paths now hold different content, so their old in-memory stamps are dropped
                // before new ones are written.
                _verifiedFiles.Remove(current);_verifiedFiles.Remove(previous);
                // The current file is stamped with the known version; the previous file's version
                // is read from the file itself.
                MarkVerified(current,catalogId,versionId);if(hasPrevious&&File.Exists(previous))MarkVerified(previous,catalogId);
                if(copyOldReleasePrevious){
                    string stagedPrevious=Path.Combine(_root,"previous-"+Guid.NewGuid().ToString("N")+".xpl");
                    // A failure in this block is only logged: the new release is already current
                    // and the legacy .sqlite still serves as the previous release through
                    // ReadPathsFor.
                    try{
                        File.Copy(legacyCurrent,stagedPrevious);
                        // IsValidSqlite above already converted the legacy file to encrypted form,
                        // so the copy is checked with the password.
                        VerifySqlite(stagedPrevious,catalogId,encrypted:true);
                        if(File.Exists(previous))File.Replace(stagedPrevious,previous,null,true);else File.Move(stagedPrevious,previous);
                        _verifiedFiles.Remove(previous);MarkVerified(previous,catalogId);
                    }
                    catch(Exception ex){LogHelper.Warning("新版定额已安装；旧版副本创建失败，仍可从旧格式库回退："+ex.Message);}
                    finally{try{if(File.Exists(stagedPrevious))File.Delete(stagedPrevious);}catch(IOException ex){LogHelper.Warning("清理定额暂存文件失败："+ex.Message);}}
                }
            }
        }
        /// <summary>
        /// Turns EnsureVerified into a yes/no answer, logging why a file was rejected; a file that
        /// fails is not kept as a previous release.
        /// </summary>
        private bool IsValidSqlite(string path,Guid catalogId){
            try{EnsureVerified(path,catalogId);return true;}catch(Exception ex){LogHelper.Warning("定额包无效，不作为上一版保留："+path+"，"+ex.Message);return false;}
        }
        /// <summary>
        /// Throws InvalidDataException unless the database passes SQLite's integrity check, its
        /// first package_meta row names the expected catalog (and version, when given), its schema
        /// is in 1..2, and all fifteen listed tables exist. encrypted=false opens without a
        /// password, used for freshly extracted or plain files.
        /// </summary>
        private void VerifySqlite(string path,Guid catalogId,Guid? versionId=null,bool encrypted=true){
            using(SQLiteConnection db=Open(path,readOnly:true,encrypted:encrypted)){
                string integrity=Convert.ToString(Scalar(db,"PRAGMA integrity_check"));
                if(!string.Equals(integrity,"ok",StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("SQLite 完整性校验失败："+integrity);
                JObject meta=One(db,"SELECT catalogId,versionId,schemaVersion FROM package_meta LIMIT 1");
                int schemaVersion=meta==null?0:(meta.Value<int?>("schemaVersion")??0);
                if(meta==null||!GuidMatches(meta["catalogId"],catalogId)||(versionId.HasValue&&!GuidMatches(meta["versionId"],versionId.Value))||!SupportsFullSchema(schemaVersion))
                    throw new InvalidDataException("SQLite 包标识或结构版本不匹配。");
                foreach(string table in new[]{"Catalog","CatalogVersion","Chapter","ItemGroup","QuotaItem","ResourceCategory","Resource","Consumption","ResourceComposition","ResourceAlias","PricePeriod","ResourcePrice","SourceRecord","ImportBatch","PublishPackage"})
                    if(Convert.ToInt32(Scalar(db,"SELECT COUNT(1) FROM sqlite_master WHERE type='table' AND name=@name",new SQLiteParameter("@name",table)))!=1)throw new InvalidDataException("SQLite 缺少数据表："+table);
                // Schema 2 additionally needs the ItemComposition table and the
                // QuotaItem.WorkContent column that Search and Detail use for that schema.
                if(schemaVersion>=2){
                    if(Convert.ToInt32(Scalar(db,"SELECT COUNT(1) FROM sqlite_master WHERE type='table' AND name='ItemComposition'"))!=1||!HasColumn(db,"QuotaItem","WorkContent"))
                        throw new InvalidDataException("SQLite 结构版本 2 缺少子目组成或工作内容字段。");
                }
            }
        }
        /// <summary>
        /// Makes sure a catalog file has been verified, trying the cheapest evidence first: the
        /// in-memory stamp, then the persisted stamp file, then a full VerifySqlite. A file still
        /// carrying the plain SQLite header is converted first, then fully verified and stamped.
        /// Throws when verification fails.
        /// </summary>
        private void EnsureVerified(string path,Guid catalogId){
            var fileInfo=new FileInfo(path);
            // A stamp matches only when both the last-write time and the length are unchanged.
            if(_verifiedFiles.TryGetValue(path,out var stamp)&&stamp.Item1==fileInfo.LastWriteTimeUtc&&stamp.Item2==fileInfo.Length)return;
            if(IsPlainSqlite(path)){
                VerifySqlite(path,catalogId,encrypted:false);
                string staged=Path.Combine(_root,"migrate-"+Guid.NewGuid().ToString("N")+".sqlite");
                try
                {
                    // Encryption works on a copy so the original stays intact if it fails;
                    // File.Replace then puts the checked encrypted copy under the original name.
                    File.Copy(path,staged);EncryptPlainSqlite(staged);VerifySqlite(staged,catalogId);File.Replace(staged,path,null,true);
                }
                finally{if(File.Exists(staged))File.Delete(staged);}
                fileInfo.Refresh();
            }
            else if(HasPersistentVerification(path,catalogId,fileInfo))
            {
                _verifiedFiles[path]=new Tuple<DateTime,long>(fileInfo.LastWriteTimeUtc,fileInfo.Length);
                return;
            }
            // Reached after a conversion or when no stamp matched; a successful check is stamped
            // both in memory and on disk.
            VerifySqlite(path,catalogId);MarkVerified(path,catalogId);
        }
        /// <summary>
        /// Looks up a persisted stamp for this full path and catalog id and accepts it only if its
        /// schema is in 1..2, its length and last-write ticks equal the file's current values, and
        /// its versionId parses. Any error reading the stamp file gives false, so the caller falls
        /// back to a full check.
        /// </summary>
        private bool HasPersistentVerification(string path,Guid catalogId,FileInfo file){
            try{
                var cache=ReadVerificationCache();
                var entry=(cache?["files"] as JArray)?.OfType<JObject>().FirstOrDefault(x=>string.Equals(x.Value<string>("path"),Path.GetFullPath(path),StringComparison.OrdinalIgnoreCase)&&
                    string.Equals(x.Value<string>("catalogId"),catalogId.ToString("D"),StringComparison.OrdinalIgnoreCase));
                return entry!=null&&
                    SupportsFullSchema(entry.Value<int?>("schemaVersion"))&&
                    entry.Value<long?>("length")==file.Length&&
                    entry.Value<long?>("lastWriteUtcTicks")==file.LastWriteTimeUtc.Ticks&&
                    Guid.TryParse(entry.Value<string>("versionId"),out _);
            }catch(Exception ex){LogHelper.Warning("定额校验缓存不可用，改为完整核验："+ex.Message);return false;}
        }
        /// <summary>
        /// Returns the parsed stamp file, or null when it is missing, empty, larger than 256 KiB or
        /// not formatVersion 1; malformed JSON throws, which each caller catches.
        /// </summary>
        private JObject ReadVerificationCache(){
            string cachePath=Path.Combine(_root,"verification-stamps.json");
            if(!File.Exists(cachePath))return null;
            var info=new FileInfo(cachePath);
            if(info.Length<=0||info.Length>256*1024)return null;
            var cache=JObject.Parse(File.ReadAllText(cachePath,Encoding.UTF8));
            return cache.Value<int?>("formatVersion")==1?cache:null;
        }
        /// <summary>
        /// Records that a file passed verification, in memory and in the stamp file. Files that are
        /// missing, whose versionId cannot be read, or whose schema is outside 1..2 are not
        /// stamped. Every failure is logged and swallowed, so stamping never makes an install or
        /// read fail.
        /// </summary>
        private void MarkVerified(string path,Guid catalogId,Guid? versionId=null){
            try{
                var file=new FileInfo(path);if(!file.Exists)return;
                Guid expectedVersion=versionId??ReadPackageVersionId(path);if(expectedVersion==Guid.Empty)return;
                int schemaVersion=ReadPackageSchemaVersion(path);
                if(!SupportsFullSchema(schemaVersion))return;
                _verifiedFiles[path]=new Tuple<DateTime,long>(file.LastWriteTimeUtc,file.Length);
                string cachePath=Path.Combine(_root,"verification-stamps.json");
                // An unreadable stamp file is treated as empty, so the rewrite keeps only this one
                // entry; the same happens once the file exceeds 256 KiB, since
                // ReadVerificationCache then returns null.
                JObject root;try{root=ReadVerificationCache();}catch(Exception ex){LogHelper.Warning("定额校验缓存损坏，将重建："+ex.Message);root=null;}
                JArray files=root?["files"] as JArray??new JArray();
                string fullPath=Path.GetFullPath(path);
                // Any older entry for the same full path is removed whatever catalog it named, so
                // each path has at most one stamp.
                foreach(var old in files.OfType<JObject>().Where(x=>string.Equals(x.Value<string>("path"),fullPath,StringComparison.OrdinalIgnoreCase)).ToList())old.Remove();
                files.Add(new JObject{["path"]=fullPath,["catalogId"]=catalogId.ToString("D"),["versionId"]=expectedVersion.ToString("D"),
                    ["schemaVersion"]=schemaVersion,["length"]=file.Length,["lastWriteUtcTicks"]=file.LastWriteTimeUtc.Ticks});
                // The new content goes to a temporary file first and is then swapped in, so the
                // stamp file is only replaced by a fully written one; UTF-8 is written without a
                // byte order mark.
                string temp=Path.Combine(_root,"verification-stamps-"+Guid.NewGuid().ToString("N")+".tmp");
                try{File.WriteAllText(temp,new JObject{["formatVersion"]=1,["files"]=files}.ToString(Formatting.None),new UTF8Encoding(false));
                    if(File.Exists(cachePath))File.Replace(temp,cachePath,null,true);else File.Move(temp,cachePath);
                }finally{if(File.Exists(temp))File.Delete(temp);}
            }catch(Exception ex){LogHelper.Warning("保存定额校验记录失败："+ex.Message);}
        }
        /// <summary>
        /// Opens the encrypted package read-only and returns its versionId, or Guid.Empty when the
        /// value is missing or not a GUID.
        /// </summary>
        private static Guid ReadPackageVersionId(string path){using(SQLiteConnection db=Open(path,readOnly:true)){
            Guid id; return Guid.TryParse(Convert.ToString(Scalar(db,"SELECT versionId FROM package_meta LIMIT 1")),out id)?id:Guid.Empty;}}
        /// <summary>
        /// Returns the package's schema number; Convert.ToInt32 turns a missing row (null) into 0,
        /// which SupportsFullSchema rejects.
        /// </summary>
        private static int ReadPackageSchemaVersion(string path){using(SQLiteConnection db=Open(path,readOnly:true)){
            return Convert.ToInt32(Scalar(db,"SELECT schemaVersion FROM package_meta LIMIT 1"));}}
        /// <summary>
        /// Accepts schema numbers 1 through 2; a null value compares false and is rejected.
        /// </summary>
        private static bool SupportsFullSchema(int? schemaVersion){return schemaVersion>=QuotaLocalStore.SupportedSchemaVersion&&schemaVersion<=QuotaLocalStore.LatestFullSchemaVersion;}
        /// <summary>
        /// Compares the first 16 bytes with the standard header of an unencrypted SQLite 3 file; a
        /// file shorter than 16 bytes counts as not plain.
        /// </summary>
        private static bool IsPlainSqlite(string path){var header=new byte[16];using(FileStream stream=File.OpenRead(path)){if(stream.Read(header,0,header.Length)!=header.Length)return false;}return Encoding.ASCII.GetString(header)=="SQLite format 3\0";}
        /// <summary>
        /// Fetches the database password from secure storage; a missing or empty value throws
        /// before any connection is attempted.
        /// </summary>
        private static string DatabasePassword(){string password=SecureStorageSQLite.GetDatabasePassword();if(string.IsNullOrEmpty(password))throw new InvalidOperationException("定额库加密设置缺失。");return password;}
        /// <summary>
        /// Opens the plain file read-write and sets a password through ChangePassword, which
        /// encrypts the database in place.
        /// </summary>
        private static void EncryptPlainSqlite(string path){var builder=new SQLiteConnectionStringBuilder{DataSource=path,FailIfMissing=true};using(var db=new SQLiteConnection(builder.ConnectionString)){db.Open();db.ChangePassword(DatabasePassword());}}
        /// <summary>
        /// Resolves the current release through ReadInstalled, which may verify or convert the
        /// file, and opens the path it found read-only; the caller owns and disposes the
        /// connection. A retired or missing catalog throws.
        /// </summary>
        private SQLiteConnection OpenCurrent(Guid catalogId){if(QuotaRetiredCatalogs.Contains(catalogId))throw new InvalidOperationException("该定额库已停用。");var installed=ReadInstalled(catalogId);if(installed==null)throw new FileNotFoundException("该定额库尚未下载或本地文件无法读取。",PathFor(catalogId,false));return Open(installed.Value<string>("path"),true);}
        /// <summary>
        /// FailIfMissing stops SQLite from creating an empty database when the path does not exist;
        /// encrypted connections get the stored password.
        /// </summary>
        private static SQLiteConnection Open(string path,bool readOnly,bool encrypted=true){var b=new SQLiteConnectionStringBuilder{DataSource=path,ReadOnly=readOnly,FailIfMissing=true};if(encrypted)b.Password=DatabasePassword();var c=new SQLiteConnection(b.ConnectionString);c.Open();return c;}
        /// <summary>
        /// Current files are named "&lt;catalog id&gt;.xpl" and previous ones "&lt;catalog
        /// id&gt;.previous.xpl".
        /// </summary>
        private string PathFor(Guid catalogId,bool previous){return Path.Combine(_root,catalogId.ToString("D")+(previous?".previous":"")+".xpl");}
        /// <summary>
        /// Same names with the .sqlite extension of the legacy layout.
        /// </summary>
        private string LegacyPathFor(Guid catalogId,bool previous){return Path.Combine(_root,catalogId.ToString("D")+(previous?".previous":"")+".sqlite");}
        /// <summary>
        /// Yields candidate files lazily in priority order. Current: the .xpl, then the legacy
        /// .sqlite. Previous: the .previous.xpl, then the legacy .sqlite only when a valid current
        /// .xpl exists (so it holds an older release, not the current one), then the legacy
        /// .previous.sqlite; that validity check runs only if enumeration gets that far.
        /// </summary>
        private IEnumerable<string> ReadPathsFor(Guid catalogId,bool previous){
            string current=PathFor(catalogId,false);
            if(!previous){yield return current;yield return LegacyPathFor(catalogId,false);yield break;}
            yield return PathFor(catalogId,true);
            if(File.Exists(current)&&IsValidSqlite(current,catalogId))yield return LegacyPathFor(catalogId,false);
            yield return LegacyPathFor(catalogId,true);
        }

        /// <summary>
        /// Reads the schema number on an already open connection, used to switch queries between
        /// schema 1 and 2.
        /// </summary>
        private static int ReadSchemaVersion(SQLiteConnection db)
        {
            return Convert.ToInt32(Scalar(db,"SELECT schemaVersion FROM package_meta LIMIT 1"));
        }

        private static bool HasColumn(SQLiteConnection db,string table,string column)
        {
            using(var command=new SQLiteCommand("PRAGMA table_info("+table+")",db))
            using(var reader=command.ExecuteReader())
            {
                int nameIndex=reader.GetOrdinal("name");
                while(reader.Read())
                    if(string.Equals(reader.GetString(nameIndex),column,StringComparison.OrdinalIgnoreCase))return true;
            }
            return false;
        }

        /// <summary>
        /// Builds the WHERE text for SearchOffset and appends the matching parameters. The "1=1"
        /// seed keeps the text valid when no filter is given; each supplied filter adds one clause
        /// and all clauses are ANDed.
        /// </summary>
        private static string SearchWhere(JObject q,List<SQLiteParameter> parameters,bool hasItemCompositions)
        {
            var clauses=new List<string>{"1=1"};
            // A chapter filter covers the chapter and all its descendants through a recursive
            // query, unlike ChapterItems, which looks at direct groups only.
            if(Has(q,"chapterId")){clauses.Add("h.ChapterId IN (WITH RECURSIVE descendants(ChapterId) AS (SELECT ChapterId FROM Chapter WHERE ChapterId=@chapter UNION ALL SELECT h2.ChapterId FROM Chapter h2 JOIN descendants d ON h2.ParentChapterId=d.ChapterId) SELECT ChapterId FROM descendants)");parameters.Add(new SQLiteParameter("@chapter",q.Value<string>("chapterId")));}
            // keyword matches item code, item name or, unless includeResourceMatches is explicitly
            // false, any consumed resource code or name; an absent flag keeps resource matching
            // on.
            AddSearchExpression(clauses,parameters,q,"keyword",placeholder=>"("
                +"q.Code LIKE "+placeholder+" ESCAPE '\\' OR q.Name LIKE "+placeholder+" ESCAPE '\\' OR "
                +(q?.Value<bool?>("includeResourceMatches")==false?"1=0":ResourceExists(placeholder,true,true,hasItemCompositions))+")");
            AddSearchExpression(clauses,parameters,q,"code",placeholder=>"q.Code LIKE "+placeholder+" ESCAPE '\\'");
            AddSearchExpression(clauses,parameters,q,"name",placeholder=>"q.Name LIKE "+placeholder+" ESCAPE '\\'");
            AddSearchExpression(clauses,parameters,q,"resourceCode",placeholder=>ResourceExists(placeholder,true,false,hasItemCompositions));
            AddSearchExpression(clauses,parameters,q,"resourceName",placeholder=>ResourceExists(placeholder,false,true,hasItemCompositions));
            return string.Join(" AND ",clauses);
        }

        /// <summary>
        /// Builds an EXISTS test for a consumption of the item whose resource code and/or name
        /// matches the pattern, falling back to the Missing* columns when a consumption has no
        /// linked resource row; with item compositions it also accepts matches in consumptions of
        /// the item's child items.
        /// </summary>
        private static string ResourceExists(string parameter,bool matchCode,bool matchName,bool hasItemCompositions)
        {
            var fields=new List<string>();
            if(matchCode)fields.Add("COALESCE(r.Code,x.MissingResourceCode) LIKE "+parameter+" ESCAPE '\\'");
            if(matchName)fields.Add("COALESCE(r.Name,x.MissingResourceName) LIKE "+parameter+" ESCAPE '\\'");
            string predicate="("+string.Join(" OR ",fields)+")";
            string direct="EXISTS (SELECT 1 FROM Consumption x LEFT JOIN Resource r ON r.ResourceId=x.ResourceId WHERE x.VersionId=q.VersionId AND x.ItemId=q.ItemId AND "+predicate+")";
            if(!hasItemCompositions)return direct;
            string component="EXISTS (SELECT 1 FROM ItemComposition ic JOIN Consumption x ON x.ItemId=ic.ChildItemId AND x.VersionId=ic.VersionId LEFT JOIN Resource r ON r.ResourceId=x.ResourceId WHERE ic.ParentItemId=q.ItemId AND ic.VersionId=q.VersionId AND "+predicate+")";
            return "("+direct+" OR "+component+")";
        }

        private static void AddSearchExpression(List<string> clauses,List<SQLiteParameter> parameters,JObject query,string field,Func<string,string> termPredicate) {
            if(!Has(query,field))return;
            var alternatives=new List<string>();
            foreach(string alternative in query.Value<string>(field).Split('|'))
            {
                // Empty alternatives are skipped without taking a number, so "|c" gives c the name
                // @keyword0_0, and a value of only "|" adds no clause at all.
                var terms=alternative.Split((char[])null,StringSplitOptions.RemoveEmptyEntries);if(terms.Length==0)continue;
                var predicates=new List<string>();
                foreach(string term in terms) {
                    // Names combine field, alternative index and term index, so no two terms share
                    // a parameter name and repeated calls give identical text.
                    string placeholder="@"+field+alternatives.Count.ToString(NumberFormatInfo.InvariantInfo)+"_"+predicates.Count.ToString(NumberFormatInfo.InvariantInfo);
                    predicates.Add(termPredicate(placeholder));
                    parameters.Add(new SQLiteParameter(placeholder,"%"+EscapeLike(term)+"%"));
                }
                alternatives.Add("("+string.Join(" AND ",predicates)+")");
            }
            if(alternatives.Count>0)clauses.Add("("+string.Join(" OR ",alternatives)+")");
        }
        /// <summary>
        /// True when the property exists with non-blank text; a null query object gives false.
        /// </summary>
        private static bool Has(JObject obj,string name){ return !string.IsNullOrWhiteSpace(obj?[name]?.ToString()); }
        /// <summary>
        /// Backslash is escaped first so the escapes added for % and _ are not doubled; "50%_off"
        /// becomes "50\%\_off", matched literally under ESCAPE '\'.
        /// </summary>
        private static string EscapeLike(string value){ return value.Replace("\\","\\\\").Replace("%","\\%").Replace("_","\\_"); }
        /// <summary>
        /// False for a null token or for text that is not a GUID.
        /// </summary>
        private static bool GuidMatches(JToken token,Guid expected){Guid parsed;return Guid.TryParse(token?.ToString(),out parsed)&&parsed==expected;}
        /// <summary>
        /// Throws ArgumentException naming the key when the value is absent or not a GUID.
        /// </summary>
        private static Guid RequiredGuid(JObject obj,string key){Guid id;if(!Guid.TryParse(obj?[key]?.ToString(),out id))throw new ArgumentException("无效的 "+key);return id;}
        /// <summary>
        /// Exactly 64 hexadecimal digits, in either case.
        /// </summary>
        private static bool IsSha256(string value){return value!=null&&value.Length==64&&value.All(Uri.IsHexDigit);}
        /// <summary>
        /// The expected value must itself look like a SHA-256 hex string, so a null or malformed
        /// expectation never matches.
        /// </summary>
        private static bool SameHash(string actual,string expected){return IsSha256(expected)&&string.Equals(actual,expected,StringComparison.OrdinalIgnoreCase);}
        /// <summary>
        /// Lower-case hex digest without separators, the form SameHash compares case-insensitively.
        /// </summary>
        private static string HashFile(string path){using(var sha=SHA256.Create())using(var stream=File.OpenRead(path))return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","").ToLowerInvariant();}
        private static object Scalar(SQLiteConnection db,string sql,params SQLiteParameter[] args){return Scalar(db,sql,(IEnumerable<SQLiteParameter>)args);}
        /// <summary>
        /// Adds any parameters to a fresh command and returns the first column of the first row, or
        /// null when there is no row.
        /// </summary>
        private static object Scalar(SQLiteConnection db,string sql,IEnumerable<SQLiteParameter> args){using(var cmd=new SQLiteCommand(sql,db)){if(args!=null)cmd.Parameters.AddRange(args.ToArray());return cmd.ExecuteScalar();}}
        private static JObject One(SQLiteConnection db,string sql,params SQLiteParameter[] args){return One(db,sql,(IEnumerable<SQLiteParameter>)args);}
        /// <summary>
        /// Returns the first row as an object, or null when the query yields none.
        /// </summary>
        private static JObject One(SQLiteConnection db,string sql,IEnumerable<SQLiteParameter> args){using(var cmd=new SQLiteCommand(sql,db)){if(args!=null)cmd.Parameters.AddRange(args.ToArray());using(var r=cmd.ExecuteReader())return r.Read()?Row(r):null;}}
        private static JArray Many(SQLiteConnection db,string sql,params SQLiteParameter[] args){return Many(db,sql,(IEnumerable<SQLiteParameter>)args);}
        /// <summary>
        /// Reads every row into an array, which is empty when there are none.
        /// </summary>
        private static JArray Many(SQLiteConnection db,string sql,IEnumerable<SQLiteParameter> args){var a=new JArray();using(var cmd=new SQLiteCommand(sql,db)){if(args!=null)cmd.Parameters.AddRange(args.ToArray());using(var r=cmd.ExecuteReader())while(r.Read())a.Add(Row(r));}return a;}
        /// <summary>
        /// Keys are the column names or aliases, and database NULLs become JSON null.
        /// </summary>
        private static JObject Row(System.Data.IDataRecord r){var o=new JObject();for(int i=0;i<r.FieldCount;i++)o[r.GetName(i)]=r.IsDBNull(i)?JValue.CreateNull():JToken.FromObject(r.GetValue(i));return o;}
        /// <summary>
        /// Static, so every instance in the process shares one lock; Monitor locks are re-entrant,
        /// which lets locked methods call each other.
        /// </summary>
        private static readonly object FileGate=new object();
        /// <summary>
        /// Lowest package schema accepted.
        /// </summary>
        internal const int SupportedSchemaVersion=1;
        /// <summary>
        /// Highest package schema accepted; schema 2 adds item compositions and work content.
        /// </summary>
        private const int LatestFullSchemaVersion=2;
        private const int VerificationCacheFormatVersion=1;
    }
}
