/*
 * Manages a folder-based library of PowerPoint material taken from the running PowerPoint
 * instance. Each material is a .pptx fragment, a PNG thumbnail and optional per-slide background
 * PNGs under a library root, indexed by materials.json, with tags kept in tags.json. Every public
 * operation rereads the JSON files, changes the lists and writes them back whole, so no state is
 * cached between calls. Capture copies the selection into a windowless temporary presentation and
 * saves it as the fragment; insertion opens the fragment and copies its slides or shapes into the
 * active presentation. Ids recognised by PlainTextMaterialService are handed to that service, and
 * export and import move materials through an .efav package.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Miravik.Common;
using Miravik.Mix.Common;
using Miravik.Mix.Controls;
using Miravik.PowerPoint.Common;
using Microsoft.Office.Interop.PowerPoint;
using Newtonsoft.Json;
using Application = Microsoft.Office.Interop.PowerPoint.Application;
using MsoTriState = Microsoft.Office.Core.MsoTriState;
using MsoZOrderCmd = Microsoft.Office.Core.MsoZOrderCmd;
using PPSaveAs = Microsoft.Office.Interop.PowerPoint.PpSaveAsFileType;
using PPSelection = Microsoft.Office.Interop.PowerPoint.PpSelectionType;
using PPWindow = Microsoft.Office.Interop.PowerPoint.PpWindowState;
using PPLayout = Microsoft.Office.Interop.PowerPoint.PpSlideLayout;

namespace Miravik.PowerPoint.Component.MaterialLibrary
{
    /// <summary>
    /// Each instance fixes its library root when constructed; create a new instance to pick up a
    /// changed ini setting.
    /// </summary>
    public class PptMaterialLibraryService
    {
        /// <summary>
        /// Paths derived once from the root; relative paths stored in the JSON index are resolved
        /// against _root by AbsolutePath.
        /// </summary>
        private readonly string _root;
        private readonly string _fragmentsDir;
        private readonly string _thumbnailsDir;
        private readonly string _importsDir;
        private readonly string _tempDir;
        private readonly string _materialsPath;
        private readonly string _tagsPath;

        public PptMaterialLibraryService()
        {
            // Resolving the root may copy an existing library into a newly configured location, so
            // construction can already write to disk before EnsureLibrary runs.
            _root = ResolveLibraryRoot();
            _fragmentsDir = Path.Combine(_root, "fragments");
            _thumbnailsDir = Path.Combine(_root, "thumbnails");
            _importsDir = Path.Combine(_root, "imports");
            _tempDir = Path.Combine(_root, "temp");
            _materialsPath = Path.Combine(_root, "materials.json");
            _tagsPath = Path.Combine(_root, "tags.json");
            // Creating the folders and empty index files here lets later reads assume
            // materials.json and tags.json exist.
            EnsureLibrary();
        }

        public PptMaterialLibraryState LoadLibrary()
        {
            // Runs first because it may rewrite both index files, merging tags whose names differ
            // only by case or surrounding spaces; the lists loaded below then see the merged ids.
            NormalizeDuplicateTags();
            // Library items sort by SortOrder, and ties put the most recently updated first.
            var materials = LoadMaterials()
                .OrderBy(x => x.SortOrder)
                .ThenByDescending(x => x.UpdatedAt)
                .Select(ToClientItem)
                .ToList();
            // Shared text materials are appended after all library items in the order their
            // service returns them, not interleaved by SortOrder.
            materials.AddRange(LoadSharedTextMaterials());
            return new PptMaterialLibraryState
            {
                Materials = materials,
                Tags = LoadTags().OrderBy(x => x.SortOrder).ThenBy(x => x.Name).ToList(),
                FixedTypes = GetFixedTypes(),
                LibraryRoot = _root
            };
        }

        public PptMaterialItem SaveMaterial(PptMaterialCaptureOptions options)
        {
            // A null options object behaves like an empty one: no page range, default title and no
            // tags.
            options = options ?? new PptMaterialCaptureOptions();
            var materials = LoadMaterials();
            var id = NewId();
            // Capture runs before the item joins the list, so when it throws, materials.json is
            // not rewritten.
            var result = CaptureCurrentSelection(id, options.PageRange);
            var now = DateTime.Now;
            // New items go after every existing one: SortOrder is the current maximum plus one,
            // e.g. orders 1, 2, 7 give 8. A blank title falls back to a type prefix plus the time.
            var item = new PptMaterialItem
            {
                Id = id,
                Title = string.IsNullOrWhiteSpace(options.Title) ? BuildDefaultTitle(result.Type, now) : options.Title.Trim(),
                Type = result.Type,
                Tags = NormalizeTagIds(options.Tags),
                SortOrder = materials.Count == 0 ? 1 : materials.Max(x => x.SortOrder) + 1,
                FragmentPath = RelativeFragmentPath(id),
                ThumbnailPath = RelativeThumbnailPath(id),
                BackgroundPaths = result.BackgroundPaths,
                SlideCount = result.SlideCount,
                ObjectCount = result.ObjectCount,
                SourceWidth = result.SourceWidth,
                SourceHeight = result.SourceHeight,
                CreatedAt = now,
                UpdatedAt = now
            };
            materials.Add(item);
            SaveMaterials(materials);
            InfoBox.ShowInfo("素材已保存");
            return ToClientItem(item);
        }

        public PptMaterialItem UpdateMaterial(string id, PptMaterialCaptureOptions options)
        {
            if (string.IsNullOrWhiteSpace(id))
            {
                throw new ArgumentException("未选择要更新的素材");
            }
            var materials = LoadMaterials();
            var item = materials.FirstOrDefault(x => x.Id == id);
            if (item == null)
            {
                throw new FileNotFoundException("未找到要更新的素材");
            }
            // Reusing the existing id makes capture write to the same fragment and thumbnail
            // paths, replacing those files in place; title, tags and SortOrder stay as they were.
            var result = CaptureCurrentSelection(item.Id, options?.PageRange);
            item.Type = result.Type;
            item.SlideCount = result.SlideCount;
            item.ObjectCount = result.ObjectCount;
            item.SourceWidth = result.SourceWidth;
            item.SourceHeight = result.SourceHeight;
            // A shape capture returns an empty list here, so a slide material recaptured as
            // objects no longer lists background images.
            item.BackgroundPaths = result.BackgroundPaths;
            item.UpdatedAt = DateTime.Now;
            SaveMaterials(materials);
            InfoBox.ShowInfo("素材已更新");
            return ToClientItem(item);
        }

        public PptMaterialItem SaveAsMaterial(string sourceId, PptMaterialCaptureOptions options)
        {
            return SaveMaterial(options);
        }

        /// <summary>
        /// Text materials are stored by PlainTextMaterialService, not in materials.json; the result
        /// is converted so the client sees it like any other material.
        /// </summary>
        public PptMaterialItem SavePlainText(string title, string text, List<string> tags)
        {
            var item = new PlainTextMaterialService().SaveText(title, text, tags);
            InfoBox.ShowInfo("文字素材已保存");
            return ToClientTextItem(item);
        }

        public void InsertMaterial(string id)
        {
            // Shared text ids never reach the materials.json lookup; their text is inserted as a
            // new textbox on the current slide.
            if (PlainTextMaterialService.IsSharedTextId(id))
            {
                var textItem = new PlainTextMaterialService().Get(id);
                InsertPlainText(textItem.Text);
                return;
            }
            // GetMaterial throws FileNotFoundException for an unknown id, and a missing fragment
            // file is reported with the same exception type.
            var item = GetMaterial(id);
            var fragmentPath = AbsolutePath(item.FragmentPath);
            if (!File.Exists(fragmentPath))
            {
                throw new FileNotFoundException("素材片段文件不存在", fragmentPath);
            }
            // Only the exact type "slide" takes the slide route; every other type (image, chart,
            // textbox, shape, object) is pasted as shapes onto the current slide.
            if (item.Type == "slide")
            {
                InsertSlideMaterial(item, fragmentPath);
            }
            else
            {
                InsertObjectMaterial(item, fragmentPath);
            }
            InfoBox.ShowInfo("素材已插入");
        }

        public PptMaterialItem RenameMaterial(string id, string title)
        {
            // Text materials are renamed by their own service before the blank-name check below,
            // so that service decides how a blank title is handled.
            if (PlainTextMaterialService.IsSharedTextId(id))
            {
                return ToClientTextItem(new PlainTextMaterialService().Rename(id, title));
            }
            if (string.IsNullOrWhiteSpace(title))
            {
                throw new ArgumentException("名称不能为空");
            }
            var materials = LoadMaterials();
            var item = materials.FirstOrDefault(x => x.Id == id);
            if (item == null)
            {
                throw new FileNotFoundException("未找到素材");
            }
            item.Title = title.Trim();
            item.UpdatedAt = DateTime.Now;
            SaveMaterials(materials);
            return ToClientItem(item);
        }

        public PptMaterialItem UpdateMaterialTags(string id, List<string> tagIds)
        {
            if (PlainTextMaterialService.IsSharedTextId(id))
            {
                return ToClientTextItem(new PlainTextMaterialService().UpdateTags(id, tagIds));
            }
            var materials = LoadMaterials();
            var item = materials.FirstOrDefault(x => x.Id == id);
            if (item == null)
            {
                throw new FileNotFoundException("未找到素材");
            }
            // Blank ids and repeats are dropped; the ids are not checked against tags.json.
            item.Tags = NormalizeTagIds(tagIds);
            item.UpdatedAt = DateTime.Now;
            SaveMaterials(materials);
            return ToClientItem(item);
        }

        public void DeleteMaterial(string id)
        {
            if (PlainTextMaterialService.IsSharedTextId(id))
            {
                new PlainTextMaterialService().Delete(id);
                InfoBox.ShowInfo("文字素材已删除");
                return;
            }
            var materials = LoadMaterials();
            var item = materials.FirstOrDefault(x => x.Id == id);
            // An unknown id is ignored rather than reported.
            if (item == null)
            {
                return;
            }
            materials.Remove(item);
            // Files are removed before the index is saved. TryDelete skips blank or missing paths,
            // but File.Delete can still throw, for example when a file is in use.
            TryDelete(AbsolutePath(item.FragmentPath));
            TryDelete(AbsolutePath(item.ThumbnailPath));
            foreach (var path in item.BackgroundPaths ?? new List<string>())
            {
                TryDelete(AbsolutePath(path));
            }
            // Reindex closes the gap left by the removed item, e.g. orders 1, 2, 4 become 1, 2, 3.
            SaveMaterials(Reindex(materials));
            InfoBox.ShowInfo("素材已删除");
        }

        public List<PptMaterialItem> ReorderMaterials(List<string> orderedIds)
        {
            var materials = LoadMaterials();
            // With no ids given, nothing is renumbered or written and the current library is
            // returned.
            if (orderedIds == null || orderedIds.Count == 0)
            {
                return LoadLibrary().Materials;
            }
            // Listed ids receive 1, 2, 3 … in list order; ids not found in the index are skipped
            // without using up a number.
            var sort = 1;
            foreach (var id in orderedIds)
            {
                var item = materials.FirstOrDefault(x => x.Id == id);
                if (item != null)
                {
                    item.SortOrder = sort++;
                }
            }
            // Items whose order is at or above the next free number are renumbered after the
            // listed ones, keeping their previous relative order. For example, with A=5, B=6, C=7
            // and orderedIds [C], C becomes 1, then A becomes 2 and B becomes 3.
            foreach (var item in materials.OrderBy(x => x.SortOrder))
            {
                if (item.SortOrder >= sort)
                {
                    item.SortOrder = sort++;
                }
            }
            SaveMaterials(materials);
            // The list is reread through LoadLibrary, so it includes text materials and any tag
            // merging.
            return LoadLibrary().Materials;
        }

        public PptMaterialTag CreateTag(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentException("标签名称不能为空");
            }
            var tags = LoadTags();
            // Names match case-insensitively against the trimmed input, so creating "Red" when
            // "red" exists returns the existing tag and writes nothing.
            var existing = tags.FirstOrDefault(x => string.Equals(x.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                return existing;
            }
            // A new tag goes last, with SortOrder one above the current maximum, or 1 for the
            // first tag.
            var tag = new PptMaterialTag
            {
                Id = NewId(),
                Name = name.Trim(),
                SortOrder = tags.Count == 0 ? 1 : tags.Max(x => x.SortOrder) + 1,
                CreatedAt = DateTime.Now
            };
            tags.Add(tag);
            SaveTags(tags);
            return tag;
        }

        public PptMaterialTag RenameTag(string id, string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentException("标签名称不能为空");
            }
            var tags = LoadTags();
            var tag = tags.FirstOrDefault(x => x.Id == id);
            if (tag == null)
            {
                throw new FileNotFoundException("未找到标签");
            }
            // No uniqueness check is made here. If the new name equals another tag's name ignoring
            // case, NormalizeDuplicateTags merges the two the next time LoadLibrary runs.
            tag.Name = name.Trim();
            SaveTags(tags);
            return tag;
        }

        public void DeleteTag(string id)
        {
            var tags = LoadTags();
            // An unknown id removes nothing, but the remaining tags are still renumbered 1..n and
            // saved.
            tags.RemoveAll(x => x.Id == id);
            SaveTags(ReindexTags(tags));
            var materials = LoadMaterials();
            // The deleted id is stripped from every material in materials.json, so no item keeps a
            // reference to it.
            foreach (var item in materials)
            {
                item.Tags = (item.Tags ?? new List<string>()).Where(x => x != id).ToList();
            }
            SaveMaterials(materials);
        }

        public string ExportLibrary(List<string> materialIds = null)
        {
            // Cancelling the dialog returns null before any staging folder is created.
            using (var save = new SaveFileDialog())
            {
                save.Title = "导出 PPT 素材库";
                save.Filter = "Miravik Favorite Package (*.efav)|*.efav";
                save.FileName = "PPT素材库_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".efav";
                if (save.ShowDialog() != DialogResult.OK)
                {
                    return null;
                }
                // The staging folder under temp is removed right after compression and before the
                // result is checked, so it is gone whether compression succeeded or failed.
                var stagingDir = BuildExportPackage(materialIds);
                var result = MiravikZipHelper.CompressToEfav(stagingDir, save.FileName);
                TryDeleteDirectory(stagingDir);
                if (!result.Success)
                {
                    throw new Exception(result.Message);
                }
                InfoBox.ShowInfo("素材库已导出");
                // Returns the path reported by the zip helper, not the dialog's file name.
                return result.OutputPath;
            }
        }

        public static string GetDefaultLibraryRoot()
        {
            return Path.Combine(GetDefaultBaseLibraryRoot(), "PPTMaterialLibrary");
        }

        /// <summary>
        /// Resolves the root in this order: the MaterialLibrary/LibraryRoot ini value with
        /// PPTMaterialLibrary appended; the PptMaterialLibrary/LibraryRoot value used as it is; the
        /// install-folder library if it has materials.json; the LocalApplicationData library if it
        /// has one; and finally the default under the install folder.
        /// </summary>
        public static string GetConfiguredLibraryRoot()
        {
            var configuredRoot = IniFunction.getString("MaterialLibrary", "LibraryRoot", "", ResolveIniFileName());
            if (!string.IsNullOrWhiteSpace(configuredRoot))
            {
                // Environment variables in the configured value are expanded and the result made
                // absolute before PPTMaterialLibrary is appended.
                var baseRoot = Path.GetFullPath(Environment.ExpandEnvironmentVariables(configuredRoot.Trim()));
                var libraryRoot = Path.Combine(baseRoot, "PPTMaterialLibrary");
                // Seeding runs only while the new location has no materials.json. Because copying
                // never overwrites, the first source that supplies a file wins: the configured
                // base folder itself, then the install-folder library, then the local one.
                if (!HasMaterialIndex(libraryRoot))
                {
                    SeedLibraryFrom(baseRoot, libraryRoot);
                    SeedLibraryFrom(GetLegacyInstallLibraryRoot(), libraryRoot);
                    SeedLibraryFrom(GetLegacyLocalLibraryRoot(), libraryRoot);
                }
                return libraryRoot;
            }
            var legacyConfiguredRoot = IniFunction.getString("PptMaterialLibrary", "LibraryRoot", "", ResolveIniFileName());
            if (!string.IsNullOrWhiteSpace(legacyConfiguredRoot))
            {
                // Unlike the newer key, this value names the library folder directly, and nothing
                // is seeded into it.
                return Path.GetFullPath(Environment.ExpandEnvironmentVariables(legacyConfiguredRoot.Trim()));
            }
            var legacyInstallRoot = GetLegacyInstallLibraryRoot();
            if (HasMaterialIndex(legacyInstallRoot))
            {
                return legacyInstallRoot;
            }
            var legacyLocalRoot = GetLegacyLocalLibraryRoot();
            if (HasMaterialIndex(legacyLocalRoot))
            {
                return legacyLocalRoot;
            }
            return GetDefaultLibraryRoot();
        }

        private static string GetDefaultBaseLibraryRoot()
        {
            return Path.Combine(MiravikInfo.CurrentPath, "MaterialLibrary");
        }

        private static string GetLegacyInstallLibraryRoot()
        {
            return Path.Combine(MiravikInfo.CurrentPath, "PowerPointMaterialLibrary");
        }

        private static string GetLegacyLocalLibraryRoot()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Miravik", "PowerPointMaterialLibrary");
        }

        /// <summary>
        /// A folder counts as a library only when materials.json exists in it; blank roots are
        /// rejected before Path.Combine is reached.
        /// </summary>
        private static bool HasMaterialIndex(string root)
        {
            return !string.IsNullOrWhiteSpace(root) && File.Exists(Path.Combine(root, "materials.json"));
        }

        private static void SeedLibraryFrom(string sourceRoot, string targetRoot)
        {
            if (!HasMaterialIndex(sourceRoot) || string.IsNullOrWhiteSpace(targetRoot))
            {
                return;
            }
            sourceRoot = Path.GetFullPath(sourceRoot);
            targetRoot = Path.GetFullPath(targetRoot);
            // Comparing full paths case-insensitively stops a library from being seeded from
            // itself.
            if (string.Equals(sourceRoot, targetRoot, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            Directory.CreateDirectory(targetRoot);
            CopyFileIfMissing(Path.Combine(sourceRoot, "materials.json"), Path.Combine(targetRoot, "materials.json"));
            CopyFileIfMissing(Path.Combine(sourceRoot, "tags.json"), Path.Combine(targetRoot, "tags.json"));
            CopyDirectoryFilesIfMissing(Path.Combine(sourceRoot, "fragments"), Path.Combine(targetRoot, "fragments"));
            CopyDirectoryFilesIfMissing(Path.Combine(sourceRoot, "thumbnails"), Path.Combine(targetRoot, "thumbnails"));
        }

        /// <summary>
        /// Existing targets are never replaced, which keeps a library's own files when several
        /// sources are seeded into it.
        /// </summary>
        private static void CopyFileIfMissing(string sourcePath, string targetPath)
        {
            if (!File.Exists(sourcePath) || File.Exists(targetPath))
            {
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(targetPath));
            File.Copy(sourcePath, targetPath, false);
        }

        private static void CopyDirectoryFilesIfMissing(string sourceDir, string targetDir)
        {
            if (!Directory.Exists(sourceDir))
            {
                return;
            }
            foreach (var sourcePath in Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories))
            {
                // The relative part is cut off by length, e.g. sourceDir C:\lib\fragments and file
                // C:\lib\fragments\a\b.pptx give a\b.pptx once the leading separator is trimmed.
                var relativePath = sourcePath.Substring(sourceDir.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var targetPath = Path.Combine(targetDir, relativePath);
                CopyFileIfMissing(sourcePath, targetPath);
            }
        }

        /// <summary>
        /// Sets the shared IniFunction.FileName when it is blank, so later ini reads elsewhere also
        /// use AppConfig.ini in the install folder.
        /// </summary>
        private static string ResolveIniFileName()
        {
            if (string.IsNullOrWhiteSpace(IniFunction.FileName))
            {
                IniFunction.FileName = Path.Combine(MiravikInfo.CurrentPath, "AppConfig.ini");
            }
            return IniFunction.FileName;
        }

        private static string ResolveLibraryRoot()
        {
            return GetConfiguredLibraryRoot();
        }

        private string BuildExportPackage(List<string> materialIds)
        {
            EnsureLibrary();
            // Millisecond precision keeps two exports in the same second apart; a leftover folder
            // of the same name is deleted first.
            var packageName = DateTime.Now.ToString("yyyyMMdd_HHmmss_fff");
            var packageDir = Path.Combine(_tempDir, "export_" + packageName);
            TryDeleteDirectory(packageDir);
            Directory.CreateDirectory(packageDir);
            Directory.CreateDirectory(Path.Combine(packageDir, "fragments"));
            Directory.CreateDirectory(Path.Combine(packageDir, "thumbnails"));
            var materials = LoadMaterials();
            // Blank ids are ignored, and an empty or null selection exports every material.
            var selectedIds = new HashSet<string>((materialIds ?? new List<string>()).Where(x => !string.IsNullOrWhiteSpace(x)));
            if (selectedIds.Count > 0)
            {
                materials = materials.Where(x => selectedIds.Contains(x.Id)).ToList();
            }
            if (materials.Count == 0)
            {
                throw new InvalidOperationException("没有可导出的素材");
            }
            foreach (var item in materials)
            {
                // Files keep their library-relative paths inside the package, so the exported
                // materials.json still points at them relative to the package root.
                // CopyRelativeFile skips missing files without error.
                CopyRelativeFile(item.FragmentPath, packageDir);
                CopyRelativeFile(item.ThumbnailPath, packageDir);
                foreach (var path in item.BackgroundPaths ?? new List<string>())
                {
                    CopyRelativeFile(path, packageDir);
                }
            }
            // Only tags referenced by the exported materials are written into the package.
            var usedTagIds = new HashSet<string>(materials.SelectMany(x => x.Tags ?? new List<string>()));
            var tags = LoadTags().Where(x => usedTagIds.Contains(x.Id)).ToList();
            WriteJson(Path.Combine(packageDir, "materials.json"), materials);
            WriteJson(Path.Combine(packageDir, "tags.json"), tags);
            return packageDir;
        }

        private void CopyRelativeFile(string relativePath, string packageDir)
        {
            if (string.IsNullOrWhiteSpace(relativePath))
            {
                return;
            }
            var source = AbsolutePath(relativePath);
            if (!File.Exists(source))
            {
                return;
            }
            var target = Path.Combine(packageDir, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(source, target, true);
        }

        /// <summary>
        /// Each background is renamed to the new id and numbered by its position in the imported
        /// list plus one, e.g. the third entry becomes backgrounds/&lt;id&gt;_3.png. Blank entries,
        /// entries outside the package and missing files are skipped without renumbering the rest.
        /// </summary>
        private List<string> CopyImportedBackgrounds(string extractDir, PptMaterialItem source, string id)
        {
            var result = new List<string>();
            var backgroundPaths = source.BackgroundPaths ?? new List<string>();
            for (var i = 0; i < backgroundPaths.Count; i++)
            {
                var relativePath = backgroundPaths[i];
                if (string.IsNullOrWhiteSpace(relativePath))
                {
                    continue;
                }
                var sourcePath = ResolvePackagePath(extractDir, relativePath);
                if (sourcePath == null || !File.Exists(sourcePath))
                {
                    continue;
                }
                var targetRelative = RelativeBackgroundPath(id, i + 1);
                var targetPath = AbsolutePath(targetRelative);
                Directory.CreateDirectory(Path.GetDirectoryName(targetPath));
                File.Copy(sourcePath, targetPath, true);
                result.Add(targetRelative);
            }
            return result;
        }

        /// <summary>
        /// Resolves relativePath under extractDir and returns null when the result lands outside
        /// it, e.g. "..\x.pptx" or a rooted path. The trailing separator on baseDir stops a sibling
        /// folder such as extract2 from passing the prefix test for extract.
        /// </summary>
        private static string ResolvePackagePath(string extractDir, string relativePath)
        {
            if (string.IsNullOrWhiteSpace(relativePath))
            {
                return null;
            }
            var baseDir = Path.GetFullPath(extractDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(Path.Combine(baseDir, relativePath));
            return fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase) ? fullPath : null;
        }

        public int ImportLibrary()
        {
            using (var open = new OpenFileDialog())
            {
                open.Title = "导入 PPT 素材库";
                open.Filter = "Miravik Favorite Package (*.efav)|*.efav";
                if (open.ShowDialog() != DialogResult.OK)
                {
                    return 0;
                }
                // Each import extracts into its own timestamped folder under imports; the folder
                // is left in place after merging.
                var extractDir = Path.Combine(_importsDir, DateTime.Now.ToString("yyyyMMdd_HHmmss_fff"));
                var result = MiravikZipHelper.ExtractEfav(open.FileName, extractDir);
                if (!result.Success)
                {
                    throw new Exception(result.Message);
                }
                return MergeImport(extractDir);
            }
        }

        private CaptureResult CaptureCurrentSelection(string id, string pageRange)
        {
            EnsureLibrary();
            var app = PptHandler.Instance.pptApp;
            if (app == null || app.ActivePresentation == null || app.ActiveWindow == null)
            {
                throw new InvalidOperationException("未找到活动的 PowerPoint 演示文稿");
            }
            var source = app.ActivePresentation;
            // A non-empty page range wins over any selection. Its parse errors are not caught here
            // and reach the caller.
            var explicitIndices = ParsePageRange(pageRange, app);
            if (explicitIndices.Count > 0)
            {
                return CaptureSlides(app, source, explicitIndices, id);
            }
            var selection = app.ActiveWindow.Selection;
            // A slide selection, for example in the thumbnail pane, comes next. Errors while
            // reading the selection are swallowed so capture falls through to the shape and
            // current-slide checks.
            try
            {
                if (selection != null && selection.Type == PPSelection.ppSelectionSlides)
                {
                    var result = new List<int>();
                    for (var i = 1; i <= selection.SlideRange.Count; i++)
                    {
                        result.Add(selection.SlideRange[i].SlideIndex);
                    }
                    if (result.Count > 0)
                    {
                        return CaptureSlides(app, source, result, id);
                    }
                }
            }
            catch
            {
            }
            try
            {
                // A shape selection is captured as objects on a single slide.
                if (PowerPointSelectionGuard.TryGetShapeRange(selection, out var range))
                {
                    return CaptureShapes(app, source, range, id);
                }
            }
            catch
            {
            }
            // With nothing usable selected, the slide in the active view is captured; a view
            // without a slide gives null and an error.
            var currentSlide = app.ActiveWindow.View.Slide as Slide;
            if (currentSlide == null)
            {
                throw new InvalidOperationException("请先选择页面或对象");
            }
            return CaptureSlides(app, source, new List<int> { currentSlide.SlideIndex }, id);
        }

        /// <summary>
        /// Captures whole slides by saving a copy of the full presentation, opening it without a
        /// window, deleting every slide not listed, and then writing backgrounds, fragment and
        /// thumbnail from what is left.
        /// </summary>
        private CaptureResult CaptureSlides(Application app, Presentation source, List<int> slideIndices, string id)
        {
            var fragmentPath = AbsolutePath(RelativeFragmentPath(id));
            var thumbnailPath = AbsolutePath(RelativeThumbnailPath(id));
            var tempSourcePath = Path.Combine(_tempDir, id + "_source_copy.pptx");
            Presentation temp = null;
            try
            {
                Directory.CreateDirectory(_tempDir);
                TryDelete(tempSourcePath);
                TryDelete(fragmentPath);
                // Working on a saved copy leaves the user's presentation untouched. The copy is
                // opened writable and windowless because slides are deleted from it and it is
                // saved again under the fragment path.
                source.SaveCopyAs(tempSourcePath);
                temp = app.Presentations.Open(tempSourcePath, MsoTriState.msoFalse, MsoTriState.msoFalse, MsoTriState.msoFalse);
                // Backgrounds are exported after trimming, so their numbers follow the kept slides
                // in order: keeping slides 2 and 5 produces backgrounds _1 and _2.
                KeepOnlySelectedSlides(temp, slideIndices);
                var backgrounds = ExportSlideBackgroundImages(temp, id);
                // After SaveAs the open presentation refers to the fragment file; finally closes
                // it and then removes the source copy.
                SaveFragment(temp, fragmentPath);
                ExportThumbnail(temp, thumbnailPath);
                // The reported size comes from the source presentation, whose page setup the
                // trimmed copy shares.
                return new CaptureResult
                {
                    Type = "slide",
                    SlideCount = temp.Slides.Count,
                    ObjectCount = 0,
                    BackgroundPaths = backgrounds,
                    SourceWidth = source.PageSetup.SlideWidth,
                    SourceHeight = source.PageSetup.SlideHeight
                };
            }
            finally
            {
                CloseCom(temp);
                TryDelete(tempSourcePath);
            }
        }

        private CaptureResult CaptureShapes(Application app, Presentation source, ShapeRange range, string id)
        {
            var fragmentPath = AbsolutePath(RelativeFragmentPath(id));
            var thumbnailPath = AbsolutePath(RelativeThumbnailPath(id));
            Presentation temp = null;
            try
            {
                // A new windowless presentation with the source's slide size keeps pasted shapes
                // at their positions and records the size that insertion later scales from.
                temp = app.Presentations.Add(MsoTriState.msoFalse);
                temp.PageSetup.SlideWidth = source.PageSetup.SlideWidth;
                temp.PageSetup.SlideHeight = source.PageSetup.SlideHeight;
                var slide = temp.Slides.Add(1, PPLayout.ppLayoutBlank);
                // Copy and paste go through the system clipboard, replacing whatever it held.
                range.Copy();
                slide.Shapes.Paste();
                SaveFragment(temp, fragmentPath);
                ExportThumbnail(temp, thumbnailPath);
                // ObjectCount is the number of selected shapes, and no background images are
                // produced for objects.
                return new CaptureResult
                {
                    Type = DetectMaterialType(range),
                    SlideCount = 1,
                    ObjectCount = range.Count,
                    BackgroundPaths = new List<string>(),
                    SourceWidth = source.PageSetup.SlideWidth,
                    SourceHeight = source.PageSetup.SlideHeight
                };
            }
            finally
            {
                CloseCom(temp);
            }
        }

        private void InsertSlideMaterial(PptMaterialItem item, string fragmentPath)
        {
            var app = PptHandler.Instance.pptApp;
            var pres = app.ActivePresentation;
            // New slides go after the slide in view, or after the last slide when no slide is in
            // view.
            var insertAfter = GetCurrentSlideIndex(app);
            // Items stored without backgrounds get them generated now from the fragment, and the
            // index is updated before insertion.
            EnsureSlideBackgroundPaths(app, item, fragmentPath);
            try
            {
                // InsertFromFile with slides 1 to -1 takes every slide of the fragment and returns
                // the number inserted.
                var insertedCount = pres.Slides.InsertFromFile(fragmentPath, insertAfter, 1, -1);
                ApplyCapturedBackgrounds(pres, insertAfter, insertedCount, item);
                // A zero count is turned into an exception so the catch block runs the
                // copy-and-paste route; any exception from InsertFromFile lands there as well.
                if (insertedCount <= 0)
                {
                    throw new InvalidOperationException("页面素材插入失败");
                }
            }
            catch
            {
                InsertSlideMaterialByCopyPaste(app, pres, insertAfter, fragmentPath);
                // The fallback returns no count, so the stored SlideCount decides how many
                // inserted slides get backgrounds.
                ApplyCapturedBackgrounds(pres, insertAfter, item.SlideCount, item);
            }
        }

        private void EnsureSlideBackgroundPaths(Application app, PptMaterialItem item, string fragmentPath)
        {
            if (item == null || item.Type != "slide")
            {
                return;
            }
            if (item.BackgroundPaths != null && item.BackgroundPaths.Count > 0)
            {
                return;
            }
            Presentation temp = null;
            try
            {
                // The fragment is opened read-only and windowless; the slides duplicated during
                // export are deleted again, and the fragment is never saved.
                temp = app.Presentations.Open(fragmentPath, MsoTriState.msoTrue, MsoTriState.msoFalse, MsoTriState.msoFalse);
                var backgrounds = ExportSlideBackgroundImages(temp, item.Id);
                // When no image could be produced the item stays as it was, so the next insertion
                // tries again.
                if (backgrounds.Count == 0)
                {
                    return;
                }
                item.BackgroundPaths = backgrounds;
                // The index is reread before saving so that only this item's BackgroundPaths
                // changes on disk; any error in this method is ignored and insertion continues
                // without backgrounds.
                var materials = LoadMaterials();
                var stored = materials.FirstOrDefault(x => x.Id == item.Id);
                if (stored != null)
                {
                    stored.BackgroundPaths = backgrounds;
                    SaveMaterials(materials);
                }
            }
            catch
            {
            }
            finally
            {
                CloseCom(temp);
            }
        }

        private void InsertSlideMaterialByCopyPaste(Application app, Presentation pres, int insertAfter, string fragmentPath)
        {
            Presentation fragment = null;
            try
            {
                fragment = app.Presentations.Open(fragmentPath, MsoTriState.msoTrue, MsoTriState.msoFalse, MsoTriState.msoFalse);
                for (var i = 1; i <= fragment.Slides.Count; i++)
                {
                    var sourceSlide = fragment.Slides[i];
                    sourceSlide.Copy();
                    // Pasting at insertAfter + i places fragment slide i right after the one
                    // before it, e.g. insertAfter 3 gives positions 4, 5, 6.
                    var inserted = pres.Slides.Paste(insertAfter + i);
                    if (inserted != null && inserted.Count > 0)
                    {
                        // Pasted slides take the target's formatting, so the source design, colour
                        // scheme and background settings are copied over afterwards.
                        ApplySlideSourceFormat(sourceSlide, inserted[1]);
                    }
                }
            }
            finally
            {
                CloseCom(fragment);
            }
        }

        private void InsertObjectMaterial(PptMaterialItem item, string fragmentPath)
        {
            var app = PptHandler.Instance.pptApp;
            var pres = app.ActivePresentation;
            var currentSlide = app.ActiveWindow.View.Slide as Slide;
            if (currentSlide == null)
            {
                throw new InvalidOperationException("请先切换到要插入素材的页面");
            }
            Presentation fragment = null;
            try
            {
                fragment = app.Presentations.Open(fragmentPath, MsoTriState.msoTrue, MsoTriState.msoFalse, MsoTriState.msoFalse);
                var sourceSlide = fragment.Slides[1];
                if (sourceSlide.Shapes.Count == 0)
                {
                    throw new InvalidOperationException("该素材没有可插入对象");
                }
                // All shapes of the fragment's first slide are copied at once through the
                // clipboard, keeping their stacking and relative positions.
                sourceSlide.Shapes.Range().Copy();
                var shapes = currentSlide.Shapes.Paste();
                // Positions and sizes are then scaled from the captured slide size to this
                // presentation's size.
                ScalePastedShapes(shapes, item.SourceWidth, item.SourceHeight, pres.PageSetup.SlideWidth, pres.PageSetup.SlideHeight);
            }
            finally
            {
                CloseCom(fragment);
            }
        }

        private void InsertPlainText(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                throw new ArgumentException("文字内容不能为空");
            }
            var app = PptHandler.Instance.pptApp;
            if (app == null || app.ActivePresentation == null || app.ActiveWindow == null)
            {
                throw new InvalidOperationException("未找到活动的 PowerPoint 演示文稿");
            }
            var currentSlide = app.ActiveWindow.View.Slide as Slide;
            if (currentSlide == null)
            {
                throw new InvalidOperationException("请先切换到要插入文字素材的页面");
            }
            // The textbox uses a fixed position and size in points: left 80, top 80, 480 wide, 80
            // high.
            var shape = currentSlide.Shapes.AddTextbox(Microsoft.Office.Core.MsoTextOrientation.msoTextOrientationHorizontal, 80, 80, 480, 80);
            shape.TextFrame.TextRange.Text = text;
            InfoBox.ShowInfo("文字素材已插入");
        }

        private int MergeImport(string extractDir)
        {
            var imported = ReadJson<List<PptMaterialItem>>(Path.Combine(extractDir, "materials.json")) ?? new List<PptMaterialItem>();
            var importedTags = ReadJson<List<PptMaterialTag>>(Path.Combine(extractDir, "tags.json")) ?? new List<PptMaterialTag>();
            var materials = LoadMaterials();
            var tags = LoadTags();
            // tagMap translates each package tag id to the library tag with the same name ignoring
            // case, and a tag is created when none matches.
            var tagMap = new Dictionary<string, string>();
            foreach (var sourceTag in importedTags)
            {
                var existing = tags.FirstOrDefault(x => string.Equals(x.Name, sourceTag.Name, StringComparison.OrdinalIgnoreCase));
                if (existing == null)
                {
                    existing = new PptMaterialTag
                    {
                        Id = NewId(),
                        Name = sourceTag.Name,
                        SortOrder = tags.Count == 0 ? 1 : tags.Max(x => x.SortOrder) + 1,
                        CreatedAt = DateTime.Now
                    };
                    tags.Add(existing);
                }
                tagMap[sourceTag.Id] = existing.Id;
            }
            foreach (var item in imported)
            {
                // Every imported item gets a new id, so importing the same package twice adds a
                // second copy instead of replacing the first.
                var id = NewId();
                var fragmentSource = ResolvePackagePath(extractDir, item.FragmentPath);
                var thumbSource = ResolvePackagePath(extractDir, item.ThumbnailPath);
                var fragmentTarget = AbsolutePath(RelativeFragmentPath(id));
                var thumbTarget = AbsolutePath(RelativeThumbnailPath(id));
                // A fragment path that is blank or outside the package stops the import with
                // FileNotFoundException.
                if (fragmentSource == null)
                {
                    throw new FileNotFoundException("素材片段文件不存在", item.FragmentPath);
                }
                // File.Copy also throws when the resolved fragment does not exist, which stops the
                // import too.
                File.Copy(fragmentSource, fragmentTarget, true);
                if (thumbSource != null && File.Exists(thumbSource))
                {
                    File.Copy(thumbSource, thumbTarget, true);
                }
                var importedBackgrounds = CopyImportedBackgrounds(extractDir, item, id);
                // Tags without a mapping are dropped, and each item is appended after those
                // already in the list, including items added earlier in this loop.
                materials.Add(new PptMaterialItem
                {
                    Id = id,
                    Title = item.Title,
                    Type = item.Type,
                    Tags = (item.Tags ?? new List<string>()).Where(tagMap.ContainsKey).Select(x => tagMap[x]).ToList(),
                    SortOrder = materials.Count == 0 ? 1 : materials.Max(x => x.SortOrder) + 1,
                    FragmentPath = RelativeFragmentPath(id),
                    ThumbnailPath = RelativeThumbnailPath(id),
                    BackgroundPaths = importedBackgrounds,
                    SlideCount = item.SlideCount,
                    ObjectCount = item.ObjectCount,
                    SourceWidth = item.SourceWidth,
                    SourceHeight = item.SourceHeight,
                    CreatedAt = DateTime.Now,
                    UpdatedAt = DateTime.Now
                });
            }
            // Both index files are written only after every item has been copied, tags first.
            SaveTags(tags);
            SaveMaterials(materials);
            InfoBox.ShowInfo("已导入 " + imported.Count + " 个素材");
            return imported.Count;
        }

        /// <summary>
        /// Accepts "当前页" or "current" for the slide in view; otherwise it takes numbers and ranges
        /// separated by ASCII or full-width commas and semicolons. Ranges may be reversed: "5-3,1"
        /// gives 1, 3, 4, 5. Parts that do not parse are skipped, but a parsed number outside 1 to
        /// the slide count throws ArgumentOutOfRangeException.
        /// </summary>
        private List<int> ParsePageRange(string text, Application app)
        {
            var result = new List<int>();
            if (string.IsNullOrWhiteSpace(text))
            {
                return result;
            }
            text = text.Trim();
            var current = GetCurrentSlideIndex(app);
            if (string.Equals(text, "当前页", StringComparison.OrdinalIgnoreCase)
                || string.Equals(text, "current", StringComparison.OrdinalIgnoreCase))
            {
                return new List<int> { current };
            }
            var count = app.ActivePresentation.Slides.Count;
            var parts = text.Split(new[] { ',', '，', ';', '；' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var part in parts)
            {
                var trimmed = part.Trim();
                // Anything with a hyphen is treated as a range; "-3" splits into an empty start,
                // fails to parse and is skipped.
                if (trimmed.Contains("-"))
                {
                    var range = trimmed.Split('-');
                    if (range.Length == 2 && int.TryParse(range[0], out var start) && int.TryParse(range[1], out var end))
                    {
                        if (start > end)
                        {
                            var temp = start;
                            start = end;
                            end = temp;
                        }
                        for (var i = start; i <= end; i++)
                        {
                            AddValidIndex(result, i, count);
                        }
                    }
                    continue;
                }
                if (int.TryParse(trimmed, out var index))
                {
                    AddValidIndex(result, index, count);
                }
            }
            // Throws when nothing parsed, e.g. for "abc" or ",;".
            if (result.Count == 0)
            {
                throw new ArgumentException("页码范围无效，请输入“当前页”或类似 1,3-5 的页码");
            }
            // Duplicates from overlapping parts are removed and the result sorted: "3,1-3" gives
            // 1, 2, 3.
            return result.Distinct().OrderBy(x => x).ToList();
        }

        private void AddValidIndex(List<int> list, int index, int slideCount)
        {
            if (index < 1 || index > slideCount)
            {
                throw new ArgumentOutOfRangeException("index", "页码 " + index + " 超出范围");
            }
            list.Add(index);
        }

        private int GetCurrentSlideIndex(Application app)
        {
            try
            {
                var currentSlide = app.ActiveWindow.View.Slide as Slide;
                if (currentSlide != null)
                {
                    return currentSlide.SlideIndex;
                }
            }
            catch
            {
            }
            // Without a slide in view, the last slide's index is used, so insertion goes to the
            // end.
            return app.ActivePresentation.Slides.Count;
        }

        /// <summary>
        /// Slides whose export fails add no entry, so the list can be shorter than the slide count.
        /// </summary>
        private List<string> ExportSlideBackgroundImages(Presentation presentation, string id)
        {
            var result = new List<string>();
            if (presentation == null || presentation.Slides.Count == 0)
            {
                return result;
            }
            var slideCount = presentation.Slides.Count;
            for (var slideIndex = 1; slideIndex <= slideCount; slideIndex++)
            {
                var relative = RelativeBackgroundPath(id, slideIndex);
                var target = AbsolutePath(relative);
                if (TryExportSlideBackgroundImage(presentation.Slides[slideIndex], target))
                {
                    result.Add(relative);
                }
            }
            return result;
        }

        /// <summary>
        /// Renders a background by duplicating the slide, deleting every shape on the duplicate,
        /// exporting what remains as PNG and deleting the duplicate again; any failure returns
        /// false.
        /// </summary>
        private bool TryExportSlideBackgroundImage(Slide sourceSlide, string outputPath)
        {
            SlideRange duplicated = null;
            Slide backgroundSlide = null;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(outputPath));
                TryDelete(outputPath);
                duplicated = sourceSlide.Duplicate();
                if (duplicated == null || duplicated.Count == 0)
                {
                    return false;
                }
                backgroundSlide = duplicated[1];
                // Deleting from the last index down keeps the remaining indices valid; a shape
                // that refuses deletion stays and appears in the image.
                for (var i = backgroundSlide.Shapes.Count; i >= 1; i--)
                {
                    try
                    {
                        backgroundSlide.Shapes[i].Delete();
                    }
                    catch
                    {
                    }
                }
                var sourcePresentation = sourceSlide.Parent as Presentation;
                // Export size is the slide size in points used as pixels, with a floor of 320 by
                // 180, e.g. a 720 by 405 slide exports at 720 by 405 and a 200 by 100 slide at 320
                // by 180. Without a parent presentation, 960 by 540 is used.
                var width = sourcePresentation == null ? 960 : Math.Max(320, (int)sourcePresentation.PageSetup.SlideWidth);
                var height = sourcePresentation == null ? 540 : Math.Max(180, (int)sourcePresentation.PageSetup.SlideHeight);
                backgroundSlide.Export(outputPath, "PNG", width, height);
                return File.Exists(outputPath);
            }
            catch
            {
                return false;
            }
            finally
            {
                try
                {
                    // The duplicate is removed even when export fails, so the presentation ends
                    // with its original slides.
                    if (backgroundSlide != null)
                    {
                        backgroundSlide.Delete();
                    }
                }
                catch
                {
                }
            }
        }

        private void KeepOnlySelectedSlides(Presentation presentation, List<int> slideIndices)
        {
            var keep = new HashSet<int>(slideIndices ?? new List<int>());
            // Deleting from the end keeps lower numbers pointing at their original slides: keeping
            // {2, 4} of 5 deletes 5, 3 and 1.
            for (var i = presentation.Slides.Count; i >= 1; i--)
            {
                if (!keep.Contains(i))
                {
                    presentation.Slides[i].Delete();
                }
            }
        }

        /// <summary>
        /// Each property is copied in its own try so that one refusal doesn't skip the rest. The
        /// fill is copied only when the source slide has its own background rather than the
        /// master's.
        /// </summary>
        private void ApplySlideSourceFormat(Slide sourceSlide, Slide targetSlide)
        {
            try
            {
                targetSlide.Design = sourceSlide.Design;
            }
            catch
            {
            }
            try
            {
                targetSlide.ColorScheme = sourceSlide.ColorScheme;
            }
            catch
            {
            }
            try
            {
                targetSlide.DisplayMasterShapes = sourceSlide.DisplayMasterShapes;
            }
            catch
            {
            }
            try
            {
                targetSlide.FollowMasterBackground = sourceSlide.FollowMasterBackground;
            }
            catch
            {
            }
            try
            {
                if (sourceSlide.FollowMasterBackground == MsoTriState.msoFalse)
                {
                    CopyBackgroundFill(sourceSlide.Background.Fill, targetSlide.Background.Fill);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Handles solid, gradient, textured and patterned fills; a gradient is rebuilt as a
        /// one-colour gradient with the source style, variant and degree, and then both colours are
        /// set. Any other fill type leaves the target fill as it was.
        /// </summary>
        private void CopyBackgroundFill(FillFormat sourceFill, FillFormat targetFill)
        {
            if (sourceFill == null || targetFill == null)
            {
                return;
            }
            try
            {
                if (sourceFill.Type == Microsoft.Office.Core.MsoFillType.msoFillSolid)
                {
                    targetFill.Solid();
                    targetFill.ForeColor.RGB = sourceFill.ForeColor.RGB;
                    targetFill.Transparency = sourceFill.Transparency;
                    return;
                }
                if (sourceFill.Type == Microsoft.Office.Core.MsoFillType.msoFillGradient)
                {
                    targetFill.OneColorGradient(sourceFill.GradientStyle, sourceFill.GradientVariant, sourceFill.GradientDegree);
                    targetFill.ForeColor.RGB = sourceFill.ForeColor.RGB;
                    targetFill.BackColor.RGB = sourceFill.BackColor.RGB;
                    targetFill.Transparency = sourceFill.Transparency;
                    return;
                }
                if (sourceFill.Type == Microsoft.Office.Core.MsoFillType.msoFillTextured)
                {
                    targetFill.PresetTextured(sourceFill.PresetTexture);
                    return;
                }
                if (sourceFill.Type == Microsoft.Office.Core.MsoFillType.msoFillPatterned)
                {
                    targetFill.Patterned(sourceFill.Pattern);
                    targetFill.ForeColor.RGB = sourceFill.ForeColor.RGB;
                    targetFill.BackColor.RGB = sourceFill.BackColor.RGB;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Pairs the i-th inserted slide, at position insertAfter + i + 1, with the i-th stored
        /// background, e.g. insertAfter 3 and two slides give slides 4 and 5 the first and second
        /// images. Slides or images beyond the shorter list, missing files and positions out of
        /// range are skipped.
        /// </summary>
        private void ApplyCapturedBackgrounds(Presentation presentation, int insertAfter, int insertedCount, PptMaterialItem item)
        {
            var backgrounds = item?.BackgroundPaths ?? new List<string>();
            if (presentation == null || insertedCount <= 0 || backgrounds.Count == 0)
            {
                return;
            }
            for (var i = 0; i < insertedCount; i++)
            {
                if (i >= backgrounds.Count)
                {
                    break;
                }
                var imagePath = AbsolutePath(backgrounds[i]);
                if (!File.Exists(imagePath))
                {
                    continue;
                }
                var slideIndex = insertAfter + i + 1;
                if (slideIndex < 1 || slideIndex > presentation.Slides.Count)
                {
                    continue;
                }
                ApplyBackgroundImage(presentation.Slides[slideIndex], imagePath, presentation);
            }
        }

        /// <summary>
        /// Adds the image as an embedded full-slide picture at the origin and sends it behind every
        /// other shape; failures are ignored.
        /// </summary>
        private void ApplyBackgroundImage(Slide slide, string imagePath, Presentation presentation)
        {
            try
            {
                var picture = slide.Shapes.AddPicture(
                    imagePath,
                    MsoTriState.msoFalse,
                    MsoTriState.msoTrue,
                    0,
                    0,
                    presentation.PageSetup.SlideWidth,
                    presentation.PageSetup.SlideHeight);
                picture.ZOrder(MsoZOrderCmd.msoSendToBack);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The old file is deleted first so SaveAs writes a fresh .pptx, with TrueType fonts not
        /// embedded.
        /// </summary>
        private void SaveFragment(Presentation presentation, string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            TryDelete(path);
            presentation.SaveAs(path, PPSaveAs.ppSaveAsOpenXMLPresentation, MsoTriState.msoFalse);
        }

        /// <summary>
        /// Only the first slide is rendered, with the same 320 by 180 floor as background images;
        /// an empty presentation ends with no thumbnail, because the old one was already deleted.
        /// </summary>
        private void ExportThumbnail(Presentation presentation, string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            TryDelete(path);
            if (presentation.Slides.Count == 0)
            {
                return;
            }
            var width = Math.Max(320, (int)presentation.PageSetup.SlideWidth);
            var height = Math.Max(180, (int)presentation.PageSetup.SlideHeight);
            presentation.Slides[1].Export(path, "PNG", width, height);
        }

        /// <summary>
        /// More than one shape is always "object". For one shape the checks run in order: picture,
        /// chart, text box, any shape with a text frame, otherwise "shape"; an error while
        /// inspecting gives "object".
        /// </summary>
        private string DetectMaterialType(ShapeRange range)
        {
            if (range.Count > 1)
            {
                return "object";
            }
            var shape = range[1];
            try
            {
                if (shape.Type == Microsoft.Office.Core.MsoShapeType.msoPicture || shape.Type == Microsoft.Office.Core.MsoShapeType.msoLinkedPicture)
                {
                    return "image";
                }
                if (IsChartShape(shape))
                {
                    return "chart";
                }
                if (shape.Type == Microsoft.Office.Core.MsoShapeType.msoTextBox)
                {
                    return "textbox";
                }
                if (shape.HasTextFrame == MsoTriState.msoTrue)
                {
                    return "textbox";
                }
                return "shape";
            }
            catch
            {
                return "object";
            }
        }

        /// <summary>
        /// Multiplies position and size by target/source on each axis. For example, captured on 960
        /// by 540 and inserted into 720 by 540 gives 0.75 and 1, so a shape at Left 400, Width 200
        /// becomes Left 300, Width 150. Source sizes of zero or below, and ratios within 0.001 of
        /// 1, leave the shapes untouched.
        /// </summary>
        private void ScalePastedShapes(ShapeRange shapes, float sourceWidth, float sourceHeight, float targetWidth, float targetHeight)
        {
            if (shapes == null || sourceWidth <= 0 || sourceHeight <= 0)
            {
                return;
            }
            var scaleX = targetWidth / sourceWidth;
            var scaleY = targetHeight / sourceHeight;
            if (Math.Abs(scaleX - 1) < 0.001f && Math.Abs(scaleY - 1) < 0.001f)
            {
                return;
            }
            for (var i = 1; i <= shapes.Count; i++)
            {
                var shape = shapes[i];
                shape.Left = shape.Left * scaleX;
                shape.Top = shape.Top * scaleY;
                shape.Width = shape.Width * scaleX;
                shape.Height = shape.Height * scaleY;
            }
        }

        /// <summary>
        /// Late-bound through dynamic: the numeric Type is compared with a fixed code first, then
        /// HasChart is read; an error in either step counts as not a chart.
        /// </summary>
        private bool IsChartShape(object shape)
        {
            dynamic dynamicShape = shape;
            try
            {
                if (Convert.ToInt32(dynamicShape.Type) == 3)
                {
                    return true;
                }
            }
            catch
            {
            }
            try
            {
                return Convert.ToBoolean(dynamicShape.HasChart);
            }
            catch
            {
                return false;
            }
        }

        private PptMaterialItem GetMaterial(string id)
        {
            var item = LoadMaterials().FirstOrDefault(x => x.Id == id);
            if (item == null)
            {
                throw new FileNotFoundException("未找到素材");
            }
            return item;
        }

        /// <summary>
        /// Fills missing paths from the id so the client never sees null; the item is changed in
        /// place and returned.
        /// </summary>
        private PptMaterialItem ToClientItem(PptMaterialItem item)
        {
            item.ThumbnailPath = item.ThumbnailPath ?? RelativeThumbnailPath(item.Id);
            item.FragmentPath = item.FragmentPath ?? RelativeFragmentPath(item.Id);
            item.BackgroundPaths = item.BackgroundPaths ?? new List<string>();
            return item;
        }

        private List<PptMaterialItem> LoadSharedTextMaterials()
        {
            return new PlainTextMaterialService().LoadItems().Select(ToClientTextItem).ToList();
        }

        /// <summary>
        /// Text materials have no fragment or thumbnail, so both are empty strings and the sizes
        /// are zero. The id goes through ToSharedId so that IsSharedTextId routes later calls back
        /// to PlainTextMaterialService.
        /// </summary>
        private PptMaterialItem ToClientTextItem(PlainTextMaterialItem item)
        {
            return new PptMaterialItem
            {
                Id = PlainTextMaterialService.ToSharedId(item.Id),
                Title = item.Title,
                Type = "text",
                Tags = item.Tags ?? new List<string>(),
                SortOrder = item.SortOrder,
                FragmentPath = string.Empty,
                ThumbnailPath = string.Empty,
                BackgroundPaths = new List<string>(),
                SlideCount = 1,
                ObjectCount = 1,
                SourceWidth = 0,
                SourceHeight = 0,
                CreatedAt = item.CreatedAt,
                UpdatedAt = item.UpdatedAt
            };
        }

        /// <summary>
        /// Filter entries for the client: "all" plus every Type string this service produces,
        /// including "text" from shared text materials.
        /// </summary>
        private List<object> GetFixedTypes()
        {
            return new List<object>
            {
                new { value = "all", label = "全部素材" },
                new { value = "slide", label = "页面" },
                new { value = "text", label = "文字" },
                new { value = "textbox", label = "文本框" },
                new { value = "image", label = "图片" },
                new { value = "chart", label = "图表" },
                new { value = "shape", label = "形状图形" },
                new { value = "object", label = "对象" }
            };
        }

        /// <summary>
        /// A missing or blank index yields an empty list, while malformed JSON throws from
        /// Json.NET.
        /// </summary>
        private List<PptMaterialItem> LoadMaterials()
        {
            return ReadJson<List<PptMaterialItem>>(_materialsPath) ?? new List<PptMaterialItem>();
        }

        /// <summary>
        /// Writes the whole list sorted by SortOrder, without reordering the caller's list.
        /// </summary>
        private void SaveMaterials(List<PptMaterialItem> materials)
        {
            WriteJson(_materialsPath, materials.OrderBy(x => x.SortOrder).ToList());
        }

        private List<PptMaterialTag> LoadTags()
        {
            return ReadJson<List<PptMaterialTag>>(_tagsPath) ?? new List<PptMaterialTag>();
        }

        private void SaveTags(List<PptMaterialTag> tags)
        {
            WriteJson(_tagsPath, tags.OrderBy(x => x.SortOrder).ToList());
        }

        /// <summary>
        /// Merges tags whose trimmed names match ignoring case. The tag kept is the one with the
        /// lowest SortOrder, then the earliest CreatedAt, with an unset date counting as latest.
        /// Material tag lists are remapped to the kept ids, keeping first-seen order and dropping
        /// repeats: tags "Red" (order 2, id a) and " red" (order 5, id b) leave only a, and [b, a]
        /// becomes [a]. Nothing is written when there are no duplicates.
        /// </summary>
        private void NormalizeDuplicateTags()
        {
            var tags = LoadTags();
            if (tags.Count == 0)
            {
                return;
            }
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var normalized = new List<PptMaterialTag>();
            var changed = false;
            foreach (var group in tags.Where(x => !string.IsNullOrWhiteSpace(x.Name))
                .GroupBy(x => x.Name.Trim(), StringComparer.OrdinalIgnoreCase))
            {
                var ordered = group.OrderBy(x => x.SortOrder).ThenBy(x => x.CreatedAt == default(DateTime) ? DateTime.MaxValue : x.CreatedAt).ToList();
                var canonical = ordered.First();
                canonical.Name = canonical.Name.Trim();
                normalized.Add(canonical);
                foreach (var duplicate in ordered.Skip(1))
                {
                    if (!string.IsNullOrWhiteSpace(duplicate.Id))
                    {
                        map[duplicate.Id] = canonical.Id;
                    }
                    changed = true;
                }
            }
            // Tags with blank names are never grouped and are kept after the named ones.
            normalized.AddRange(tags.Where(x => string.IsNullOrWhiteSpace(x.Name)));
            if (!changed)
            {
                return;
            }
            var materials = LoadMaterials();
            foreach (var item in materials)
            {
                var addedIds = new List<string>();
                foreach (var oldId in item.Tags ?? new List<string>())
                {
                    var newId = map.TryGetValue(oldId, out var mapped) ? mapped : oldId;
                    if (!string.IsNullOrWhiteSpace(newId) && !addedIds.Contains(newId))
                    {
                        addedIds.Add(newId);
                    }
                }
                item.Tags = addedIds;
            }
            SaveTags(ReindexTags(normalized));
            SaveMaterials(materials);
        }

        /// <summary>
        /// Returns default for a missing file or for whitespace-only content, so callers coalesce
        /// to an empty value.
        /// </summary>
        private T ReadJson<T>(string path)
        {
            if (!File.Exists(path))
            {
                return default(T);
            }
            var json = File.ReadAllText(path);
            if (string.IsNullOrWhiteSpace(json))
            {
                return default(T);
            }
            return JsonConvert.DeserializeObject<T>(json);
        }

        /// <summary>
        /// Creates the parent folder and replaces the whole file with indented JSON.
        /// </summary>
        private void WriteJson(string path, object value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonConvert.SerializeObject(value, Formatting.Indented));
        }

        /// <summary>
        /// Repeated calls do no harm: existing folders are left alone and index files are written
        /// only when missing. The backgrounds folder is created on demand by the code that writes
        /// into it.
        /// </summary>
        private void EnsureLibrary()
        {
            Directory.CreateDirectory(_root);
            Directory.CreateDirectory(_fragmentsDir);
            Directory.CreateDirectory(_thumbnailsDir);
            Directory.CreateDirectory(_importsDir);
            Directory.CreateDirectory(_tempDir);
            if (!File.Exists(_materialsPath))
            {
                WriteJson(_materialsPath, new List<PptMaterialItem>());
            }
            if (!File.Exists(_tagsPath))
            {
                WriteJson(_tagsPath, new List<PptMaterialTag>());
            }
        }

        /// <summary>
        /// Renumbers 1..n in SortOrder order, with ties kept in list order because OrderBy is
        /// stable, and returns the same list.
        /// </summary>
        private List<PptMaterialItem> Reindex(List<PptMaterialItem> materials)
        {
            var sort = 1;
            foreach (var item in materials.OrderBy(x => x.SortOrder))
            {
                item.SortOrder = sort++;
            }
            return materials;
        }

        private List<PptMaterialTag> ReindexTags(List<PptMaterialTag> tags)
        {
            var sort = 1;
            foreach (var item in tags.OrderBy(x => x.SortOrder))
            {
                item.SortOrder = sort++;
            }
            return tags;
        }

        /// <summary>
        /// Drops blank ids and repeats; a null list gives an empty one.
        /// </summary>
        private List<string> NormalizeTagIds(List<string> tags)
        {
            return (tags ?? new List<string>()).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().ToList();
        }

        /// <summary>
        /// Only "slide" gets the page prefix, and every object type shares the object prefix. The
        /// time part is month-day hour:minute, without the year.
        /// </summary>
        private string BuildDefaultTitle(string type, DateTime time)
        {
            return (type == "slide" ? "页面素材" : "对象素材") + " " + time.ToString("MM-dd HH:mm");
        }

        /// <summary>
        /// 32 hex digits without hyphens ("N" format), used for material and tag ids and therefore
        /// in file names.
        /// </summary>
        private string NewId()
        {
            return Guid.NewGuid().ToString("N");
        }

        private string RelativeFragmentPath(string id)
        {
            return Path.Combine("fragments", id + ".pptx");
        }

        private string RelativeThumbnailPath(string id)
        {
            return Path.Combine("thumbnails", id + ".png");
        }

        /// <summary>
        /// The index is 1-based; capture and import both number from 1.
        /// </summary>
        private string RelativeBackgroundPath(string id, int index)
        {
            return Path.Combine("backgrounds", id + "_" + index + ".png");
        }

        /// <summary>
        /// A blank path gives null, rooted paths pass through unchanged, and anything else is taken
        /// relative to the library root.
        /// </summary>
        private string AbsolutePath(string relativePath)
        {
            if (string.IsNullOrWhiteSpace(relativePath))
            {
                return null;
            }
            if (!Path.IsPathRooted(relativePath))
            {
                return Path.Combine(_root, relativePath);
            }
            return relativePath;
        }

        /// <summary>
        /// Skips blank or missing paths; other failures of File.Delete, such as a file in use,
        /// still throw.
        /// </summary>
        private void TryDelete(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return;
            }
            File.Delete(path);
        }

        private void TryDeleteDirectory(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
            {
                return;
            }
            Directory.Delete(path, true);
        }

        /// <summary>
        /// Closes a presentation and then releases its runtime-callable wrapper. Both steps swallow
        /// errors, so cleanup in finally blocks never throws; objects that are not presentations
        /// are only released.
        /// </summary>
        private void CloseCom(object comObject)
        {
            if (comObject == null)
            {
                return;
            }
            try
            {
                if (comObject is Presentation presentation)
                {
                    presentation.Close();
                }
            }
            catch
            {
            }
            try
            {
                System.Runtime.InteropServices.Marshal.ReleaseComObject(comObject);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Values the two capture routes return for SaveMaterial and UpdateMaterial to copy onto
        /// the stored item.
        /// </summary>
        private class CaptureResult
        {
            public string Type { get; set; }
            public int SlideCount { get; set; }
            public int ObjectCount { get; set; }
            public List<string> BackgroundPaths { get; set; }
            public float SourceWidth { get; set; }
            public float SourceHeight { get; set; }
        }
    }
}
