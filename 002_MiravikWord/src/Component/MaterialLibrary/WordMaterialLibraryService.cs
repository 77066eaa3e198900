/*
 * Keeps a folder-based library of reusable Word content. Each captured selection is saved as a
 * standalone .docx fragment with a PNG thumbnail under the library root, and its metadata is kept
 * in materials.json beside a tags.json list. Every public method loads the JSON, changes the list
 * in memory and writes the whole file back. The only state held between calls is the set of
 * resolved paths. Ids recognised by PlainTextMaterialService are handed to that service, and its
 * items are appended to the loaded list. Export and import move the same JSON files and relative
 * file layout through a zipped package.
 */
using Miravik.Common;
using Miravik.Mix.Common;
using Miravik.Mix.Controls;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.Word;

namespace Miravik.Word.Component.MaterialLibrary
{
    public partial class WordMaterialLibraryService
    {
        /// <summary>
        /// Absolute library root, chosen once by ResolveLibraryRoot; AbsolutePath resolves every
        /// relative path stored in materials.json against it.
        /// </summary>
        private readonly string _root;
        private readonly string _fragmentsDir;
        private readonly string _thumbnailsDir;
        private readonly string _importsDir;
        private readonly string _tempDir;
        /// <summary>
        /// Both JSON indexes are rewritten whole on each change, and each public method reads them
        /// again, so it always works on what is currently on disk.
        /// </summary>
        private readonly string _materialsPath;
        private readonly string _tagsPath;

        /// <summary>
        /// Constructing the service touches the disk. Root resolution may copy files from older
        /// library locations, and EnsureLibrary then creates any missing folders and empty JSON
        /// arrays.
        /// </summary>
        public WordMaterialLibraryService()
        {
            _root = ResolveLibraryRoot();
            _fragmentsDir = Path.Combine(_root, "fragments");
            _thumbnailsDir = Path.Combine(_root, "thumbnails");
            _importsDir = Path.Combine(_root, "imports");
            _tempDir = Path.Combine(_root, "temp");
            _materialsPath = Path.Combine(_root, "materials.json");
            _tagsPath = Path.Combine(_root, "tags.json");
            EnsureLibrary();
        }

        /// <summary>
        /// Runs the duplicate-tag merge first, so a plain load can rewrite tags.json and
        /// materials.json. File-based materials are sorted by SortOrder and then by newest
        /// UpdatedAt. Shared text items are appended after them in the order their service returns,
        /// not interleaved by SortOrder.
        /// </summary>
        public WordMaterialLibraryState LoadLibrary()
        {
            NormalizeDuplicateTags();
            return new WordMaterialLibraryState
            {
                Materials = LoadMaterials().OrderBy(x => x.SortOrder).ThenByDescending(x => x.UpdatedAt).Select(ToClientItem).Concat(LoadSharedTextMaterials()).ToList(),
                Tags = LoadTags().OrderBy(x => x.SortOrder).ThenBy(x => x.Name).ToList(),
                FixedTypes = GetFixedTypes(),
                LibraryRoot = _root
            };
        }

        /// <summary>
        /// The capture runs before the item is built, so if it throws, no index entry is added. The
        /// new item goes last: its SortOrder is the current maximum plus one, so orders 1, 2, 5
        /// give 6, and an empty library starts at 1. A blank title becomes the type display name
        /// followed by the capture time.
        /// </summary>
        public WordMaterialItem SaveMaterial(WordMaterialCaptureOptions options)
        {
            options = options ?? new WordMaterialCaptureOptions();
            var materials = LoadMaterials();
            string id = NewId();
            var capture = CaptureCurrentSelection(id);
            DateTime now = DateTime.Now;
            WordMaterialItem item = new WordMaterialItem
            {
                Id = id,
                Title = string.IsNullOrWhiteSpace(options.Title) ? BuildDefaultTitle(capture.Type, now) : options.Title.Trim(),
                Type = capture.Type,
                Tags = NormalizeTagIds(options.Tags),
                SortOrder = materials.Count == 0 ? 1 : materials.Max(x => x.SortOrder) + 1,
                FragmentPath = RelativeFragmentPath(id),
                ThumbnailPath = RelativeThumbnailPath(id),
                SlideCount = 1,
                ObjectCount = capture.ObjectCount,
                PreviewText = capture.PreviewText,
                CreatedAt = now,
                UpdatedAt = now
            };
            materials.Add(item);
            SaveMaterials(materials);
            InfoBox.ShowInfo("素材已保存");
            return ToClientItem(item);
        }

        /// <summary>
        /// Re-captures the current Word selection under the existing id, which overwrites that id's
        /// fragment and thumbnail files. Title, tags and SortOrder are kept; only type, object
        /// count, preview text and UpdatedAt change. The lookup covers materials.json items only.
        /// </summary>
        public WordMaterialItem UpdateMaterial(string id, WordMaterialCaptureOptions options)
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

            WordMaterialLibraryService.CaptureResult capture = CaptureCurrentSelection(item.Id);
            item.Type = capture.Type;
            item.ObjectCount = capture.ObjectCount;
            item.PreviewText = capture.PreviewText;
            item.UpdatedAt = DateTime.Now;
            SaveMaterials(materials);
            InfoBox.ShowInfo("素材已更新");
            return ToClientItem(item);
        }

        public WordMaterialItem SaveAsMaterial(string sourceId, WordMaterialCaptureOptions options)
        {
            return SaveMaterial(options);
        }

        /// <summary>
        /// Storage is done by the shared text service. The returned item is converted so that its
        /// id carries the shared form that the other methods route back to that service.
        /// </summary>
        public WordMaterialItem SavePlainText(string title, string text, List<string> tags)
        {
            var item = new PlainTextMaterialService().SaveText(title, text, tags);
            InfoBox.ShowInfo("文字素材已保存");
            return ToClientTextItem(item);
        }

        /// <summary>
        /// Shared text ids go to InsertPlainText; all other ids insert their fragment file. The
        /// checks run in order: fragment file exists, a document is open, it is unprotected, a
        /// selection exists, and the table-cell rule holds. Only then is the file inserted at the
        /// selection, inside a single undo entry.
        /// </summary>
        public void InsertMaterial(string id)
        {
            if (PlainTextMaterialService.IsSharedTextId(id))
            {
                InsertPlainText(new PlainTextMaterialService().Get(id).Text);
                return;
            }

            var item = GetMaterial(id);
            string path = AbsolutePath(item.FragmentPath);
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("素材片段文件不存在", path);
            }

            var handler = WordHandler.Instance;
            var app = handler == null ? null : handler.wordApp;
            if (app == null || app.Documents.Count == 0)
            {
                throw new InvalidOperationException("未找到活动的 Word 文档");
            }

            // Any protection type other than none blocks insertion, including read-only,
            // comments-only and form protection.
            if (app.ActiveDocument == null || app.ActiveDocument.ProtectionType != Microsoft.Office.Interop.Word.WdProtectionType.wdNoProtection)
            {
                throw new InvalidOperationException("文档受保护，无法插入素材。");
            }

            Microsoft.Office.Interop.Word.Selection selection = app.Selection;
            if (selection == null)
            {
                throw new InvalidOperationException("未找到 Word 光标位置");
            }

            // The cell list is released in the outer finally on every path, including the throw
            // for a rejected cell selection.
            var selectedTableCells = Miravik.Word.Common.WordHelper.GetCompleteSelectedTableCells(selection);
            try
            {
                if (selectedTableCells.Count > 0)
                {
                    Microsoft.Office.Interop.Word.Range selectionRange = null;
                    Microsoft.Office.Interop.Word.Range selectedCellRange = null;
                    bool insertionInsideSelectedCell;
                    try
                    {
                        selectionRange = selection.Range.Duplicate;
                        selectedCellRange = selectedTableCells.Count == 1
                            ? selectedTableCells[0].Range
                            : null;
                        // With exactly one cell selected, insertion counts as "inside" only if the
                        // selection ends before the end-of-cell marker (one position at the tail of
                        // a cell's range). Multi-cell selections always fail this test.
                        insertionInsideSelectedCell = selectedTableCells.Count == 1
                            && selectionRange.Start >= selectedCellRange.Start
                            && selectionRange.End <= selectedCellRange.End - 1;
                    }
                    finally
                    {
                        // Both ranges are needed only for the position test, so they are released
                        // here. The cells themselves are released by the outer finally.
                        if (selectedCellRange != null)
                        {
                            try { Marshal.ReleaseComObject(selectedCellRange); } catch { }
                        }
                        if (selectionRange != null)
                        {
                            try { Marshal.ReleaseComObject(selectionRange); } catch { }
                        }
                    }

                    // Example: for a cell whose range runs from 100 to 121, the end marker sits at
                    // 120. A caret or partial selection inside 100–120 passes. Selecting the whole
                    // cell (End 121) or two cells throws before anything is inserted.
                    if (!insertionInsideSelectedCell)
                    {
                        throw new InvalidOperationException(
                            "素材片段不能直接替换整表或完整单元格。请将光标放在目标单元格正文中，或只选择该单元格内的部分文字后再插入。");
                    }
                }
            }
            finally
            {
                Miravik.Word.Common.WordHelper.ReleaseOwnedTableCells(selectedTableCells);
            }

            // InsertFile takes its optional arguments as ref object, so these boxed locals exist
            // only to be passed by reference. Type.Missing leaves an argument at Word's default.
            object missing = Type.Missing;
            object link = false;
            object attachment = false;
            object richText = false;
            Microsoft.Office.Interop.Word.Range range = null;
            // The custom undo record groups the insertion into one undo step. undoStarted makes
            // the finally call EndCustomRecord only when StartCustomRecord actually succeeded.
            Microsoft.Office.Interop.Word.UndoRecord undo = app.UndoRecord;
            bool undoStarted = false;
            bool screenUpdating = true;
            try
            {
                // The current ScreenUpdating value is read before it is switched off, so the
                // finally restores the caller's setting rather than forcing true. Each call is
                // wrapped so that a failure here cannot stop the insertion.
                try { screenUpdating = app.ScreenUpdating; } catch { }
                try { undo.StartCustomRecord("插入文字素材"); undoStarted = true; } catch { }
                try { app.ScreenUpdating = false; } catch { }

                // The insertion goes through a duplicate of the selection range, an independent
                // COM object that this method owns and releases in the finally.
                range = selection.Range.Duplicate;
                range.InsertFile(path, ref missing, ref link, ref attachment, ref richText);
            }
            finally
            {
                if (range != null)
                {
                    try { Marshal.ReleaseComObject(range); } catch { }
                }
                try { app.ScreenUpdating = screenUpdating; } catch { }
                if (undoStarted)
                {
                    try { undo.EndCustomRecord(); } catch { }
                }
            }

            InfoBox.ShowInfo("素材已插入");
        }

        /// <summary>
        /// Writes plain text over the current selection, or over fully selected table cells, after
        /// the same document and protection checks as InsertMaterial. Unlike fragment insertion,
        /// whole selected cells are allowed here, and each one gets its text replaced.
        /// </summary>
        private void InsertPlainText(string text)
        {
            var handler = WordHandler.Instance;
            var app = handler == null ? null : handler.wordApp;
            if (app == null || app.Documents.Count == 0)
            {
                throw new InvalidOperationException("未找到活动的 Word 文档");
            }

            if (app.ActiveDocument == null || app.ActiveDocument.ProtectionType != Microsoft.Office.Interop.Word.WdProtectionType.wdNoProtection)
            {
                throw new InvalidOperationException("文档受保护，无法插入文字素材。");
            }

            Microsoft.Office.Interop.Word.Selection selection = app.Selection;
            if (selection == null)
            {
                throw new InvalidOperationException("未找到 Word 光标位置");
            }

            var selectedTableCells = Miravik.Word.Common.WordHelper.GetCompleteSelectedTableCells(selection);
            bool hasTableCellSelection = selectedTableCells.Count > 0;
            if (!hasTableCellSelection)
            {
                // Reaching here means no complete cells were found, so the range's own Cells count
                // is used to catch a selection that spans several cells only partly. If reading it
                // fails, the count stays 0 and the selection is treated as an ordinary range.
                int selectionCellCount = 0;
                Microsoft.Office.Interop.Word.Range selectionRange = null;
                Microsoft.Office.Interop.Word.Cells selectionCells = null;
                try
                {
                    selectionRange = selection.Range.Duplicate;
                    selectionCells = selectionRange.Cells;
                    selectionCellCount = selectionCells.Count;
                }
                catch
                {
                }
                finally
                {
                    if (selectionCells != null)
                    {
                        try { Marshal.ReleaseComObject(selectionCells); } catch { }
                    }
                    if (selectionRange != null)
                    {
                        try { Marshal.ReleaseComObject(selectionRange); } catch { }
                    }
                }

                // Example: a selection from the middle of one cell into the next gives a count of
                // 2 and is rejected; a caret inside one cell gives 1 and continues.
                if (selectionCellCount > 1)
                {
                    throw new InvalidOperationException(
                        "选区跨越多个表格单元格但未完整选中，无法安全插入文字素材。");
                }
            }
            var undo = app.UndoRecord;
            bool undoStarted = false;
            bool screenUpdating = true;
            try
            {
                try { screenUpdating = app.ScreenUpdating; } catch { }
                try { undo.StartCustomRecord("插入文字素材"); undoStarted = true; } catch { }
                try { app.ScreenUpdating = false; } catch { }

                // Cells are replaced one at a time and the results are OR-ed. The call therefore
                // succeeds if at least one cell took the text; cells that refused are left as they
                // were, and only a selection where every cell refused throws. That throw happens
                // inside the try, so screen updating and the undo record are still restored by the
                // finally.
                if (hasTableCellSelection)
                {
                    bool replaced = false;
                    foreach (Microsoft.Office.Interop.Word.Cell cell in selectedTableCells)
                    {
                        replaced |= Miravik.Word.Common.WordHelper.TryReplaceCellText(cell, text ?? string.Empty);
                    }
                    if (!replaced)
                    {
                        throw new InvalidOperationException("所选单元格包含字段或超链接，无法安全插入文字素材。");
                    }
                }
                else
                {
                    Microsoft.Office.Interop.Word.Range range = null;
                    try
                    {
                        range = selection.Range.Duplicate;
                        // TryReplaceRangeText signals refusal by returning false rather than
                        // throwing, and that result is turned into an exception here. A null text
                        // is written as an empty string, which clears the selection.
                        if (!Miravik.Word.Common.WordHelper.TryReplaceRangeText(
                            range,
                            text ?? string.Empty))
                        {
                            throw new InvalidOperationException("当前选区包含字段、超链接或表格结构标记，无法安全插入文字素材。");
                        }
                    }
                    finally
                    {
                        if (range != null)
                        {
                            try { Marshal.ReleaseComObject(range); } catch { }
                        }
                    }
                }
            }
            finally
            {
                try { app.ScreenUpdating = screenUpdating; } catch { }
                if (undoStarted)
                {
                    try { undo.EndCustomRecord(); } catch { }
                }
                // The cells are released only here, after the loop above has used them.
                // InsertMaterial, by contrast, releases them before inserting.
                Miravik.Word.Common.WordHelper.ReleaseOwnedTableCells(selectedTableCells);
            }

            InfoBox.ShowInfo("文字素材已插入");
        }

        /// <summary>
        /// Shared text ids are handed over before the blank-title check, so the title rule for
        /// those items belongs to the shared service. For file materials the title is stored
        /// trimmed and SortOrder is left unchanged.
        /// </summary>
        public WordMaterialItem RenameMaterial(string id, string title)
        {
            if (PlainTextMaterialService.IsSharedTextId(id))
            {
                var renamedText = ToClientTextItem(new PlainTextMaterialService().Rename(id, title));
                InfoBox.ShowInfo("素材已重命名");
                return renamedText;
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
            InfoBox.ShowInfo("素材已重命名");
            return ToClientItem(item);
        }

        /// <summary>
        /// NormalizeTagIds drops blank and exactly repeated ids, but the ids are not checked
        /// against tags.json, so an unknown id is stored as given.
        /// </summary>
        public WordMaterialItem UpdateMaterialTags(string id, List<string> tagIds)
        {
            if (PlainTextMaterialService.IsSharedTextId(id))
            {
                var updatedText = ToClientTextItem(new PlainTextMaterialService().UpdateTags(id, tagIds));
                InfoBox.ShowInfo("素材标签已更新");
                return updatedText;
            }
            var materials = LoadMaterials();
            var item = materials.FirstOrDefault(x => x.Id == id);
            if (item == null)
            {
                throw new FileNotFoundException("未找到素材");
            }

            item.Tags = NormalizeTagIds(tagIds);
            item.UpdatedAt = DateTime.Now;
            SaveMaterials(materials);
            InfoBox.ShowInfo("素材标签已更新");
            return ToClientItem(item);
        }

        /// <summary>
        /// An unknown id is a silent no-op. The files are deleted before the index is saved, so a
        /// delete that throws leaves materials.json untouched. The remaining items are renumbered
        /// from 1: deleting the second of orders 1, 2, 3 leaves 1, 2.
        /// </summary>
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
            if (item == null)
            {
                return;
            }

            materials.Remove(item);
            TryDelete(AbsolutePath(item.FragmentPath));
            TryDelete(AbsolutePath(item.ThumbnailPath));
            SaveMaterials(Reindex(materials));
            InfoBox.ShowInfo("素材已删除");
        }

        /// <summary>
        /// Only materials.json items take part; shared text ids in the list find no match and are
        /// skipped. A null or empty list changes nothing and returns the file items sorted. The
        /// normal return comes from LoadLibrary, so it includes shared text items and may also
        /// merge duplicate tags.
        /// </summary>
        public List<WordMaterialItem> ReorderMaterials(List<string> orderedIds)
        {
            var materials = LoadMaterials();
            if (orderedIds == null || orderedIds.Count == 0)
            {
                return materials.OrderBy(x => x.SortOrder).Select(ToClientItem).ToList();
            }

            // Listed ids receive 1, 2, 3 and so on in list order. Ids that match nothing consume
            // no number.
            int order = 1;
            foreach (string id in orderedIds)
            {
                var item = materials.FirstOrDefault(x => x.Id == id);
                if (item != null)
                {
                    item.SortOrder = order++;
                }
            }

            // Unlisted items are appended after the listed ones: walking by the updated SortOrder,
            // any item at or above the next free number is renumbered. Example: with A1 to E5 and
            // orderedIds [B, A], B becomes 1 and A becomes 2, and the counter is at 3. C, D and E
            // then take 3, 4 and 5.
            foreach (var item in materials.OrderBy(x => x.SortOrder))
            {
                if (item.SortOrder >= order)
                {
                    item.SortOrder = order++;
                }
            }

            SaveMaterials(materials);
            InfoBox.ShowInfo("素材顺序已保存");
            return LoadLibrary().Materials;
        }

        /// <summary>
        /// The trimmed name is matched case-insensitively against stored names. A match returns
        /// that tag unchanged and shows no message, so calling twice with "Draft" and "draft"
        /// yields one tag.
        /// </summary>
        public WordMaterialTag CreateTag(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentException("标签名称不能为空");
            }

            var tags = LoadTags();
            var existing = tags.FirstOrDefault(x => string.Equals(x.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                return existing;
            }

            var tag = new WordMaterialTag
            {
                Id = NewId(),
                Name = name.Trim(),
                SortOrder = tags.Count == 0 ? 1 : tags.Max(x => x.SortOrder) + 1,
                CreatedAt = DateTime.Now
            };
            tags.Add(tag);
            SaveTags(tags);
            InfoBox.ShowInfo("标签已创建：" + tag.Name);
            return tag;
        }

        /// <summary>
        /// No check against other tag names is made here. A rename that duplicates another name,
        /// ignoring case, is merged on the next LoadLibrary by NormalizeDuplicateTags, which keeps
        /// the tag with the lower SortOrder.
        /// </summary>
        public WordMaterialTag RenameTag(string id, string name)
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

            tag.Name = name.Trim();
            SaveTags(tags);
            return tag;
        }

        /// <summary>
        /// An unknown id still rewrites both files. The remaining tags are renumbered from 1, and
        /// the id is removed from every materials.json item's tag list; shared text items are not
        /// touched here.
        /// </summary>
        public void DeleteTag(string id)
        {
            var tags = LoadTags();
            tags.RemoveAll(x => x.Id == id);
            SaveTags(ReindexTags(tags));

            var materials = LoadMaterials();
            foreach (var item in materials)
            {
                item.Tags = (item.Tags ?? new List<string>()).Where(x => x != id).ToList();
            }
            SaveMaterials(materials);
        }

        /// <summary>
        /// The package is built only after the dialog is confirmed; cancelling returns null. A null
        /// or empty id list exports every material. The temporary package folder is deleted after
        /// compression whatever the result, and a failed result is then raised as an exception
        /// carrying its message.
        /// </summary>
        public string ExportLibrary(List<string> materialIds = null)
        {
            using (var dialog = new System.Windows.Forms.SaveFileDialog())
            {
                dialog.Title = "导出 Word 素材库";
                dialog.Filter = "Miravik Favorite Package (*.efav)|*.efav";
                dialog.FileName = "Word素材库_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".efav";
                if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                {
                    return null;
                }

                string packageDir = BuildExportPackage(materialIds);
                var result = MiravikZipHelper.CompressToEfav(packageDir, dialog.FileName);
                TryDeleteDirectory(packageDir);
                if (!result.Success)
                {
                    throw new Exception(result.Message);
                }

                InfoBox.ShowInfo("素材库已导出");
                return result.OutputPath;
            }
        }

        public int ImportLibrary()
        {
            using (var dialog = new System.Windows.Forms.OpenFileDialog())
            {
                dialog.Title = "导入 Word 素材库";
                dialog.Filter = "Miravik Favorite Package (*.efav)|*.efav";
                if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                {
                    return 0;
                }

                // The timestamp, down to milliseconds, gives each import its own extract folder,
                // so repeated imports do not overwrite each other's files.
                string extractDir = Path.Combine(_importsDir, DateTime.Now.ToString("yyyyMMdd_HHmmss_fff"));
                var result = MiravikZipHelper.ExtractEfav(dialog.FileName, extractDir);
                if (!result.Success)
                {
                    throw new Exception(result.Message);
                }

                return MergeImport(extractDir);
            }
        }

        /// <summary>
        /// Resolves to the install path plus MaterialLibrary\WordMaterialLibrary, the same folder
        /// name that ResolveLibraryRoot appends to a configured base.
        /// </summary>
        public static string GetDefaultLibraryRoot()
        {
            return Path.Combine(GetDefaultBaseLibraryRoot(), "WordMaterialLibrary");
        }

        /// <summary>
        /// Picks the root in this order: the MaterialLibrary key, as a base folder; the
        /// WordMaterialLibrary key, as the library folder itself; the install folder, if it already
        /// holds an index; and finally the default path. Only the first option seeds data from the
        /// others.
        /// </summary>
        private static string ResolveLibraryRoot()
        {
            string baseRoot = IniFunction.getString("MaterialLibrary", "LibraryRoot", "", ResolveIniFileName());
            if (!string.IsNullOrWhiteSpace(baseRoot))
            {
                // Environment variables are expanded and the path is made absolute before the
                // fixed folder name is appended. For example, %USERPROFILE%\Lib resolves to the
                // profile folder plus Lib\WordMaterialLibrary.
                string configuredRoot = Path.Combine(Path.GetFullPath(Environment.ExpandEnvironmentVariables(baseRoot.Trim())), "WordMaterialLibrary");
                // Seeding runs only while the configured root has no materials.json. The
                // WordMaterialLibrary-key root is copied first, then the install folder. Nothing
                // is ever overwritten, so the first source wins for each file and the second only
                // fills gaps, such as fragments missing from the first.
                if (!HasMaterialIndex(configuredRoot))
                {
                    string legacyConfiguredRoot = IniFunction.getString("WordMaterialLibrary", "LibraryRoot", "", ResolveIniFileName());
                    if (!string.IsNullOrWhiteSpace(legacyConfiguredRoot))
                    {
                        SeedLibraryFrom(Path.GetFullPath(Environment.ExpandEnvironmentVariables(legacyConfiguredRoot.Trim())), configuredRoot);
                    }
                    SeedLibraryFrom(GetLegacyInstallLibraryRoot(), configuredRoot);
                }
                return configuredRoot;
            }

            string explicitRoot = IniFunction.getString("WordMaterialLibrary", "LibraryRoot", "", ResolveIniFileName());
            if (!string.IsNullOrWhiteSpace(explicitRoot))
            {
                return Path.GetFullPath(Environment.ExpandEnvironmentVariables(explicitRoot.Trim()));
            }

            // The install folder is used only if it already has materials.json. Otherwise the
            // default path is returned, and the constructor's EnsureLibrary creates it.
            string legacyInstallRoot = GetLegacyInstallLibraryRoot();
            if (HasMaterialIndex(legacyInstallRoot))
            {
                return legacyInstallRoot;
            }

            return GetDefaultLibraryRoot();
        }

        private static string GetDefaultBaseLibraryRoot()
        {
            return Path.Combine(MiravikInfo.CurrentPath, "MaterialLibrary");
        }

        private static string GetLegacyInstallLibraryRoot()
        {
            return Path.Combine(MiravikInfo.CurrentPath, "WordMaterialLibrary");
        }

        private static bool HasMaterialIndex(string root)
        {
            return !string.IsNullOrWhiteSpace(root) && File.Exists(Path.Combine(root, "materials.json"));
        }

        /// <summary>
        /// Copies only the two indexes and the fragment and thumbnail trees, never overwriting
        /// existing files. Full paths are compared case-insensitively so that a root cannot seed
        /// itself.
        /// </summary>
        private static void SeedLibraryFrom(string sourceRoot, string targetRoot)
        {
            if (!HasMaterialIndex(sourceRoot) || string.IsNullOrWhiteSpace(targetRoot))
            {
                return;
            }

            sourceRoot = Path.GetFullPath(sourceRoot);
            targetRoot = Path.GetFullPath(targetRoot);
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

        private static void CopyFileIfMissing(string sourcePath, string targetPath)
        {
            if (!File.Exists(sourcePath) || File.Exists(targetPath))
            {
                return;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(targetPath));
            File.Copy(sourcePath, targetPath, false);
        }

        /// <summary>
        /// Walks all subfolders and rebuilds each file's path relative to sourceDir, so
        /// sourceDir\sub\a.docx becomes targetDir\sub\a.docx. The leading separator is trimmed
        /// because Path.Combine would otherwise treat the remainder as rooted and ignore targetDir.
        /// </summary>
        private static void CopyDirectoryFilesIfMissing(string sourceDir, string targetDir)
        {
            if (!Directory.Exists(sourceDir))
            {
                return;
            }

            foreach (var file in Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories))
            {
                string relative = file.Substring(sourceDir.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string target = Path.Combine(targetDir, relative);
                CopyFileIfMissing(file, target);
            }
        }

        /// <summary>
        /// When IniFunction.FileName is blank, this sets it to AppConfig.ini in the install folder.
        /// The value stays in that static field after the call.
        /// </summary>
        private static string ResolveIniFileName()
        {
            if (string.IsNullOrWhiteSpace(IniFunction.FileName))
            {
                IniFunction.FileName = Path.Combine(MiravikInfo.CurrentPath, "AppConfig.ini");
            }

            return IniFunction.FileName;
        }

        /// <summary>
        /// EnsureLibrary runs again because the fragment and thumbnail folders must exist before
        /// files are written. Type, object count and preview text are read from the range before
        /// the fragment is saved, and the thumbnail is drawn last from the preview text. The
        /// capture range is released in the finally whichever step fails, and ObjectCount is raised
        /// to at least 1.
        /// </summary>
        private WordMaterialLibraryService.CaptureResult CaptureCurrentSelection(string id)
        {
            EnsureLibrary();
            Application app = WordHandler.Instance.wordApp;
            if (app == null || app.Documents.Count == 0)
            {
                throw new InvalidOperationException("未找到活动的 Word 文档");
            }

            Selection selection = app.Selection;
            if (selection == null)
            {
                throw new InvalidOperationException("请先选择要保存的 Word 内容");
            }

            Range range = GetCaptureRange(selection);
            if (range == null)
            {
                throw new InvalidOperationException("请先选择文本、表格、图片、形状，或把光标放在要收藏的段落中");
            }

            try
            {
                string type = DetectMaterialType(selection, range);
                int objectCount = CountObjects(selection, range, type);
                string previewText = BuildPreviewText(range, type);
                SaveSelectionAsFragment(app, selection, range, id);
                CreatePreviewImage(AbsolutePath(RelativeThumbnailPath(id)), type, previewText);
                return new WordMaterialLibraryService.CaptureResult
                {
                    Type = type,
                    ObjectCount = Math.Max(1, objectCount),
                    PreviewText = previewText
                };
            }
            finally
            {
                try { Marshal.ReleaseComObject(range); } catch { }
            }
        }

        /// <summary>
        /// Shape selections return a copy of their range with no length check. A bare caret is
        /// widened to its whole paragraph, so saving with nothing selected captures that paragraph.
        /// Any other zero-length result gives null, which the caller reports as nothing selected.
        /// </summary>
        private Range GetCaptureRange(Selection selection)
        {
            if (selection.Type == WdSelectionType.wdSelectionShape)
            {
                return selection.Range == null ? null : selection.Range.Duplicate;
            }

            Range selectedRange = selection.Range == null ? null : selection.Range.Duplicate;
            if (selectedRange == null)
            {
                return null;
            }

            if (selection.Type == WdSelectionType.wdSelectionIP)
            {
                object unit = WdUnits.wdParagraph;
                selectedRange.Expand(ref unit);
            }

            return selectedRange.End > selectedRange.Start ? selectedRange : null;
        }

        /// <summary>
        /// Builds a hidden new document holding only the captured content and saves it as .docx at
        /// the id's fragment path; any old file is deleted first, so an update replaces it. Shape
        /// selections go through the clipboard with original formatting, which replaces the user's
        /// clipboard contents. Other content is assigned as FormattedText into an empty range at
        /// position 0. The temporary document is closed without saving and released in every case.
        /// </summary>
        private void SaveSelectionAsFragment(Application app, Selection selection, Range range, string id)
        {
            string fragmentPath = AbsolutePath(RelativeFragmentPath(id));
            Document targetDoc = null;
            Range targetRange = null;
            try
            {
                TryDelete(fragmentPath);

                object missing = Type.Missing;
                object visible = false;
                targetDoc = app.Documents.Add(ref missing, ref missing, ref missing, ref visible);

                if (selection.Type == WdSelectionType.wdSelectionShape)
                {
                    selection.Copy();
                    targetRange = targetDoc.Content.Duplicate;
                    targetRange.PasteAndFormat(WdRecoveryType.wdFormatOriginalFormatting);
                }
                else
                {
                    object start = 0;
                    object end = 0;
                    targetRange = targetDoc.Range(ref start, ref end);
                    targetRange.FormattedText = range.FormattedText;
                }

                object path = fragmentPath;
                object format = WdSaveFormat.wdFormatXMLDocument;
                targetDoc.SaveAs2(ref path, ref format, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing);
            }
            finally
            {
                if (targetRange != null)
                {
                    try { Marshal.ReleaseComObject(targetRange); } catch { }
                }
                if (targetDoc != null)
                {
                    object saveChanges = WdSaveOptions.wdDoNotSaveChanges;
                    try { object missing = Type.Missing; targetDoc.Close(ref saveChanges, ref missing, ref missing); } catch { }
                    try { Marshal.ReleaseComObject(targetDoc); } catch { }
                }
            }
        }

        /// <summary>
        /// The count depends on the type. Tables count 1 when WordHelper.GetCurrentTable finds one
        /// for the selection, otherwise the range's tables with a floor of 1. Images count inline
        /// shapes, possibly 0, which the caller raises to 1. Charts count inline shapes with a
        /// floor of 1. Textboxes and shapes count the selection's ShapeRange. Any other type, and
        /// any COM error, gives 1; every collection fetched is released.
        /// </summary>
        private int CountObjects(Selection selection, Range range, string type)
        {
            InlineShapes inlineShapes = null;
            ShapeRange shapeRange = null;
            Microsoft.Office.Interop.Word.Table table = null;
            Microsoft.Office.Interop.Word.Tables tables = null;
            try
            {
                if (type == "table")
                {
                    table = Miravik.Word.Common.WordHelper.GetCurrentTable(selection);
                    if (table != null)
                    {
                        return 1;
                    }
                    tables = range.Tables;
                    return Math.Max(1, tables.Count);
                }
                if (type == "image")
                {
                    inlineShapes = range.InlineShapes;
                    return inlineShapes.Count;
                }
                if (type == "chart")
                {
                    inlineShapes = range.InlineShapes;
                    return Math.Max(1, inlineShapes.Count);
                }
                if (type == "textbox")
                {
                    shapeRange = selection.ShapeRange;
                    return shapeRange.Count;
                }
                if (type == "shape")
                {
                    shapeRange = selection.ShapeRange;
                    return shapeRange.Count;
                }
            }
            catch
            {
            }
            finally
            {
                if (inlineShapes != null)
                {
                    try { Marshal.ReleaseComObject(inlineShapes); } catch { }
                }
                if (shapeRange != null)
                {
                    try { Marshal.ReleaseComObject(shapeRange); } catch { }
                }
                if (tables != null)
                {
                    try { Marshal.ReleaseComObject(tables); } catch { }
                }
                if (table != null)
                {
                    try { Marshal.ReleaseComObject(table); } catch { }
                }
            }
            return 1;
        }

        private bool IsChartShape(object shape)
        {
            try
            {
                if (Convert.ToInt32(shape.GetType().InvokeMember("Type", System.Reflection.BindingFlags.GetProperty, null, shape, null)) == 3)
                {
                    return true;
                }
            }
            catch
            {
            }

            try
            {
                return Convert.ToBoolean(shape.GetType().InvokeMember("HasChart", System.Reflection.BindingFlags.GetProperty, null, shape, null));
            }
            catch
            {
                return false;
            }
        }

        private bool IsTextBoxShape(object shape)
        {
            try
            {
                if (Convert.ToInt32(shape.GetType().InvokeMember("Type", System.Reflection.BindingFlags.GetProperty, null, shape, null)) == 17)
                {
                    return true;
                }
            }
            catch
            {
            }

            try
            {
                object textFrame = shape.GetType().InvokeMember("TextFrame", System.Reflection.BindingFlags.GetProperty, null, shape, null);
                return Convert.ToBoolean(textFrame.GetType().InvokeMember("HasText", System.Reflection.BindingFlags.GetProperty, null, textFrame, null));
            }
            catch
            {
                return false;
            }
        }

        private bool IsChartInlineShape(object inlineShape)
        {
            try
            {
                return Convert.ToBoolean(inlineShape.GetType().InvokeMember("HasChart", System.Reflection.BindingFlags.GetProperty, null, inlineShape, null));
            }
            catch
            {
            }

            try
            {
                return Convert.ToInt32(inlineShape.GetType().InvokeMember("Type", System.Reflection.BindingFlags.GetProperty, null, inlineShape, null)) == 12;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Example: a 120-character paragraph yields its first 80 characters. A picture with no
        /// text yields the type display name instead.
        /// </summary>
        private string BuildPreviewText(Range range, string type)
        {
            string text = CleanText(range == null ? null : range.Text);
            if (!string.IsNullOrWhiteSpace(text))
            {
                return text.Length <= 80 ? text : text.Substring(0, 80);
            }

            return TypeDisplayName(type);
        }

        /// <summary>
        /// Draws a fixed 420×236 PNG card: a bordered white panel inset 12 px, the type display
        /// name as its title, and the preview text wrapped into a 352×104 box. Text beyond that box
        /// is not drawn. The folder is created first so that saving the bitmap does not fail on a
        /// missing directory.
        /// </summary>
        private void CreatePreviewImage(string path, string type, string previewText)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var bitmap = new Bitmap(420, 236))
            using (var graphics = Graphics.FromImage(bitmap))
            using (var backgroundBrush = new SolidBrush(Color.White))
            using (var titleBrush = new SolidBrush(Color.FromArgb(28, 43, 58)))
            using (var bodyBrush = new SolidBrush(Color.FromArgb(75, 92, 110)))
            using (var borderPen = new Pen(Color.FromArgb(212, 222, 233)))
            using (var titleFont = new System.Drawing.Font("Microsoft YaHei", 20f, FontStyle.Bold))
            using (var bodyFont = new System.Drawing.Font("Microsoft YaHei", 13f, FontStyle.Regular))
            {
                graphics.Clear(Color.FromArgb(247, 250, 253));
                graphics.FillRectangle(backgroundBrush, 12, 12, 396, 212);
                graphics.DrawRectangle(borderPen, 12, 12, 396, 212);
                graphics.DrawString(TypeDisplayName(type), titleFont, titleBrush, new RectangleF(34, 34, 352, 36));
                graphics.DrawString(previewText ?? string.Empty, bodyFont, bodyBrush, new RectangleF(34, 86, 352, 104));
                bitmap.Save(path, ImageFormat.Png);
            }
        }

        /// <summary>
        /// Package tags are merged into existing tags by name, ignoring case, and new ids are
        /// created only for unknown names; tagMap translates package tag ids to local ids. Every
        /// imported material becomes a new item with a fresh id and copied files, even when an
        /// identical one already exists. Neither JSON index is written until every item has been
        /// processed.
        /// </summary>
        private int MergeImport(string extractDir)
        {
            var importedMaterials = ReadJson<List<WordMaterialItem>>(Path.Combine(extractDir, "materials.json")) ?? new List<WordMaterialItem>();
            var importedTags = ReadJson<List<WordMaterialTag>>(Path.Combine(extractDir, "tags.json")) ?? new List<WordMaterialTag>();
            var materials = LoadMaterials();
            var tags = LoadTags();
            var tagMap = new Dictionary<string, string>();

            foreach (WordMaterialTag sourceTag in importedTags)
            {
                WordMaterialTag targetTag = tags.FirstOrDefault(x => string.Equals(x.Name, sourceTag.Name, StringComparison.OrdinalIgnoreCase));
                if (targetTag == null)
                {
                    targetTag = new WordMaterialTag
                    {
                        Id = NewId(),
                        Name = sourceTag.Name,
                        SortOrder = tags.Count == 0 ? 1 : tags.Max(x => x.SortOrder) + 1,
                        CreatedAt = DateTime.Now
                    };
                    tags.Add(targetTag);
                }
                tagMap[sourceTag.Id] = targetTag.Id;
            }

            foreach (WordMaterialItem imported in importedMaterials)
            {
                string id = NewId();
                string sourceFragment = ResolvePackagePath(extractDir, imported.FragmentPath);
                string sourceThumbnail = ResolvePackagePath(extractDir, imported.ThumbnailPath);
                // A fragment path that is blank, absolute or outside the package aborts the whole
                // import. A bad thumbnail path only gives null, which File.Exists reports as
                // missing, so that thumbnail is skipped.
                if (sourceFragment == null)
                {
                    throw new InvalidDataException("素材包中的片段路径无效");
                }
                string targetFragment = AbsolutePath(RelativeFragmentPath(id));
                string targetThumbnail = AbsolutePath(RelativeThumbnailPath(id));
                File.Copy(sourceFragment, targetFragment, true);
                if (File.Exists(sourceThumbnail))
                {
                    File.Copy(sourceThumbnail, targetThumbnail, true);
                }

                // Tag ids with no entry in tagMap are dropped. SortOrder is recomputed for each
                // item from the growing list, so imports are appended one after another past the
                // library's current end.
                materials.Add(new WordMaterialItem
                {
                    Id = id,
                    Title = imported.Title,
                    Type = imported.Type,
                    Tags = (imported.Tags ?? new List<string>()).Where(tagMap.ContainsKey).Select(x => tagMap[x]).ToList(),
                    SortOrder = materials.Count == 0 ? 1 : materials.Max(x => x.SortOrder) + 1,
                    FragmentPath = RelativeFragmentPath(id),
                    ThumbnailPath = RelativeThumbnailPath(id),
                    SlideCount = 1,
                    ObjectCount = imported.ObjectCount,
                    PreviewText = imported.PreviewText,
                    CreatedAt = DateTime.Now,
                    UpdatedAt = DateTime.Now
                });
            }

            SaveTags(tags);
            SaveMaterials(materials);
            InfoBox.ShowInfo("已导入 " + importedMaterials.Count + " 个素材");
            return importedMaterials.Count;
        }

        /// <summary>
        /// Normalises the combined path and accepts it only if it still begins with the package
        /// folder plus a separator. For example, fragments\a.docx resolves inside and is returned,
        /// while ..\..\a.docx resolves above the folder and gives null. The trailing separator also
        /// stops a sibling folder whose name merely begins with the package name from matching.
        /// </summary>
        private static string ResolvePackagePath(string packageDir, string relativePath)
        {
            if (string.IsNullOrWhiteSpace(relativePath) || Path.IsPathRooted(relativePath))
            {
                return null;
            }

            string baseFull = Path.GetFullPath(packageDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(Path.Combine(baseFull, relativePath));
            return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase) ? full : null;
        }

        /// <summary>
        /// Writes the package layout under temp: the selected fragments and thumbnails at their
        /// stored relative paths, materials.json with those items unchanged, and tags.json limited
        /// to the tags they reference. Blank ids are ignored, and if none remain every material is
        /// exported. Only materials.json is read, so shared text items are never included. Throws
        /// when the selection matches nothing.
        /// </summary>
        private string BuildExportPackage(List<string> materialIds)
        {
            EnsureLibrary();
            string id = DateTime.Now.ToString("yyyyMMdd_HHmmss_fff");
            string packageDir = Path.Combine(_tempDir, "export_" + id);
            TryDeleteDirectory(packageDir);
            Directory.CreateDirectory(packageDir);
            Directory.CreateDirectory(Path.Combine(packageDir, "fragments"));
            Directory.CreateDirectory(Path.Combine(packageDir, "thumbnails"));

            var materials = LoadMaterials();
            var selectedIds = new HashSet<string>((materialIds ?? new List<string>()).Where(x => !string.IsNullOrWhiteSpace(x)));
            if (selectedIds.Count > 0)
            {
                materials = materials.Where(x => selectedIds.Contains(x.Id)).ToList();
            }

            if (materials.Count == 0)
            {
                throw new InvalidOperationException("没有可导出的素材");
            }

            foreach (WordMaterialItem item in materials)
            {
                CopyRelativeFile(item.FragmentPath, packageDir);
                CopyRelativeFile(item.ThumbnailPath, packageDir);
            }

            var usedTagIds = new HashSet<string>(materials.SelectMany(x => x.Tags ?? new List<string>()));
            var tags = LoadTags().Where(x => usedTagIds.Contains(x.Id)).ToList();
            WriteJson(Path.Combine(packageDir, "materials.json"), materials);
            WriteJson(Path.Combine(packageDir, "tags.json"), tags);
            return packageDir;
        }

        /// <summary>
        /// A missing source file is skipped silently, so an item without a thumbnail still exports.
        /// The copy keeps the same relative path that MergeImport later resolves inside the
        /// extracted package.
        /// </summary>
        private void CopyRelativeFile(string relativePath, string packageDir)
        {
            if (string.IsNullOrWhiteSpace(relativePath))
            {
                return;
            }

            string source = AbsolutePath(relativePath);
            if (!File.Exists(source))
            {
                return;
            }

            string target = Path.Combine(packageDir, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(source, target, true);
        }

        /// <summary>
        /// Reads a fresh copy of the index, so changes to the returned item are not saved unless
        /// they are written back through SaveMaterials.
        /// </summary>
        private WordMaterialItem GetMaterial(string id)
        {
            var item = LoadMaterials().FirstOrDefault(x => x.Id == id);
            if (item == null)
            {
                throw new FileNotFoundException("未找到素材");
            }
            return item;
        }

        /// <summary>
        /// Fills in missing paths from the id on the same object rather than on a copy, so a list
        /// that is later passed to SaveMaterials would persist them.
        /// </summary>
        private WordMaterialItem ToClientItem(WordMaterialItem item)
        {
            item.ThumbnailPath = item.ThumbnailPath ?? RelativeThumbnailPath(item.Id);
            item.FragmentPath = item.FragmentPath ?? RelativeFragmentPath(item.Id);
            return item;
        }

        private List<WordMaterialItem> LoadSharedTextMaterials()
        {
            return new PlainTextMaterialService().LoadItems().Select(ToClientTextItem).ToList();
        }

        /// <summary>
        /// Wraps a shared text item in the common item shape. The id goes through ToSharedId so
        /// that IsSharedTextId routes later calls back to that service, and the empty paths mark it
        /// as having no fragment or thumbnail.
        /// </summary>
        private WordMaterialItem ToClientTextItem(PlainTextMaterialItem item)
        {
            return new WordMaterialItem
            {
                Id = PlainTextMaterialService.ToSharedId(item.Id),
                Title = item.Title,
                Type = "text",
                Tags = item.Tags ?? new List<string>(),
                SortOrder = item.SortOrder,
                FragmentPath = string.Empty,
                ThumbnailPath = string.Empty,
                SlideCount = 1,
                ObjectCount = 1,
                PreviewText = item.Text,
                CreatedAt = item.CreatedAt,
                UpdatedAt = item.UpdatedAt
            };
        }

        /// <summary>
        /// Filter list for the client. "all" is a filter entry only; the other ids match the type
        /// strings stored on items and the cases in TypeDisplayName.
        /// </summary>
        private List<object> GetFixedTypes()
        {
            return new List<object>
            {
                new { Id = "all", Name = "全部素材" },
                new { Id = "text", Name = "文字" },
                new { Id = "paragraph", Name = "正文段落" },
                new { Id = "table", Name = "表格" },
                new { Id = "textbox", Name = "文本框" },
                new { Id = "image", Name = "图片" },
                new { Id = "chart", Name = "图表" },
                new { Id = "shape", Name = "形状" },
                new { Id = "object", Name = "对象" }
            };
        }

        private List<WordMaterialItem> LoadMaterials()
        {
            return ReadJson<List<WordMaterialItem>>(_materialsPath) ?? new List<WordMaterialItem>();
        }

        /// <summary>
        /// Sorted by SortOrder on every write, so the file order matches the display order.
        /// </summary>
        private void SaveMaterials(List<WordMaterialItem> materials)
        {
            WriteJson(_materialsPath, materials.OrderBy(x => x.SortOrder).ToList());
        }

        private List<WordMaterialTag> LoadTags()
        {
            return ReadJson<List<WordMaterialTag>>(_tagsPath) ?? new List<WordMaterialTag>();
        }

        private void SaveTags(List<WordMaterialTag> tags)
        {
            WriteJson(_tagsPath, tags.OrderBy(x => x.SortOrder).ToList());
        }

        /// <summary>
        /// Merges tags whose trimmed names match, ignoring case, into one survivor and repoints
        /// every material's tag ids to it. Blank-named tags are kept untouched. Files are written
        /// only when a duplicate was found. In that case the survivors are renumbered from 1, and
        /// each material's tag list also loses blank and repeated ids.
        /// </summary>
        private void NormalizeDuplicateTags()
        {
            var tags = LoadTags();
            if (tags.Count == 0)
            {
                return;
            }

            // Ids are mapped case-insensitively, so a material tag id that differs only in case
            // from a removed duplicate's id is also redirected.
            var idMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var normalizedTags = new List<WordMaterialTag>();
            bool changed = false;

            foreach (var group in tags.Where(x => !string.IsNullOrWhiteSpace(x.Name))
                .GroupBy(x => x.Name.Trim(), StringComparer.OrdinalIgnoreCase))
            {
                // The survivor has the lowest SortOrder, then the earliest CreatedAt, with an
                // unset CreatedAt sorted last. Example: "Draft" (order 2, id a) and " draft"
                // (order 5, id b) form one group; a is kept, b maps to a, and a material tagged
                // [b, a] ends up with [a].
                var ordered = group.OrderBy(x => x.SortOrder)
                    .ThenBy(x => x.CreatedAt == default(DateTime) ? DateTime.MaxValue : x.CreatedAt)
                    .ToList();
                var kept = ordered.First();
                kept.Name = kept.Name.Trim();
                normalizedTags.Add(kept);

                foreach (var duplicate in ordered.Skip(1))
                {
                    if (!string.IsNullOrWhiteSpace(duplicate.Id))
                    {
                        idMap[duplicate.Id] = kept.Id;
                    }
                    changed = true;
                }
            }

            foreach (var tag in tags.Where(x => string.IsNullOrWhiteSpace(x.Name)))
            {
                normalizedTags.Add(tag);
            }

            if (!changed)
            {
                return;
            }

            var materials = LoadMaterials();
            foreach (var item in materials)
            {
                item.Tags = (item.Tags ?? new List<string>())
                    .Select(x => idMap.ContainsKey(x) ? idMap[x] : x)
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct()
                    .ToList();
            }

            SaveTags(ReindexTags(normalizedTags));
            SaveMaterials(materials);
        }

        /// <summary>
        /// A missing or whitespace-only file gives default, which is null for the lists and is
        /// turned into an empty list by the callers. Malformed JSON throws from Json.NET and is not
        /// caught here.
        /// </summary>
        private T ReadJson<T>(string path)
        {
            if (!File.Exists(path))
            {
                return default(T);
            }
            string text = File.ReadAllText(path);
            if (string.IsNullOrWhiteSpace(text))
            {
                return default(T);
            }
            return JsonConvert.DeserializeObject<T>(text);
        }

        /// <summary>
        /// Creates the folder and overwrites the whole file with indented JSON; nothing already on
        /// disk is merged in.
        /// </summary>
        private void WriteJson(string path, object value)
        {
            var directory = Path.GetDirectoryName(path);
            Directory.CreateDirectory(directory);
            File.WriteAllText(path, JsonConvert.SerializeObject(value, Formatting.Indented));
        }

        /// <summary>
        /// Creates only what is absent: missing folders, and empty JSON arrays for missing index
        /// files. Existing data is left alone, so repeated calls are harmless.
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
                WriteJson(_materialsPath, new List<WordMaterialItem>());
            }
            if (!File.Exists(_tagsPath))
            {
                WriteJson(_tagsPath, new List<WordMaterialTag>());
            }
        }

        /// <summary>
        /// Renumbers the items from 1 in their current SortOrder order; OrderBy is stable, so ties
        /// keep their list order. For example, 1, 3, 3, 8 becomes 1, 2, 3, 4. The items are changed
        /// in place and the same list is returned.
        /// </summary>
        private List<WordMaterialItem> Reindex(List<WordMaterialItem> materials)
        {
            int order = 1;
            foreach (var item in materials.OrderBy(x => x.SortOrder))
            {
                item.SortOrder = order++;
            }
            return materials;
        }

        private List<WordMaterialTag> ReindexTags(List<WordMaterialTag> tags)
        {
            int order = 1;
            foreach (var item in tags.OrderBy(x => x.SortOrder))
            {
                item.SortOrder = order++;
            }
            return tags;
        }

        /// <summary>
        /// The comparison is ordinal and case-sensitive, so ["a", "a", " ", "A"] becomes ["a",
        /// "A"].
        /// </summary>
        private List<string> NormalizeTagIds(List<string> tags)
        {
            return (tags ?? new List<string>()).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().ToList();
        }

        /// <summary>
        /// The time part is month-day plus hour and minute, with no year.
        /// </summary>
        private string BuildDefaultTitle(string type, DateTime time)
        {
            return TypeDisplayName(type) + " " + time.ToString("MM-dd HH:mm");
        }

        /// <summary>
        /// Unknown types, null and "paragraph" all fall to the default paragraph label.
        /// </summary>
        private string TypeDisplayName(string type)
        {
            switch (type)
            {
                case "table":
                    return "表格";
                case "text":
                    return "文字";
                case "textbox":
                    return "文本框";
                case "image":
                    return "图片";
                case "chart":
                    return "图表";
                case "shape":
                    return "形状";
                case "object":
                    return "对象";
                default:
                    return "正文段落";
            }
        }

        /// <summary>
        /// Word ends paragraphs with \r and table cells with \a (character 7). Both become spaces
        /// so the preview reads as one line, and the ends are then trimmed.
        /// </summary>
        private string CleanText(string text)
        {
            return (text ?? string.Empty).Replace("\r", " ").Replace("\a", " ").Trim();
        }

        /// <summary>
        /// Produces 32 lowercase hex digits without hyphens. The result serves as the material id,
        /// the tag id and the base of the fragment and thumbnail file names.
        /// </summary>
        private string NewId()
        {
            return Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// The path is relative to the library root. It is stored in materials.json and is also the
        /// path used inside export packages.
        /// </summary>
        private string RelativeFragmentPath(string id)
        {
            return Path.Combine("fragments", id + ".docx");
        }

        private string RelativeThumbnailPath(string id)
        {
            return Path.Combine("thumbnails", id + ".png");
        }

        /// <summary>
        /// Blank input gives null, which TryDelete and File.Exists treat as nothing to do. Rooted
        /// paths pass through unchanged, so absolute entries in the index are used as stored.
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
        /// Skips only blank or missing paths; an error from File.Delete itself, such as a locked
        /// file, propagates to the caller.
        /// </summary>
        private void TryDelete(string path)
        {
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
            {
                File.Delete(path);
            }
        }

        private void TryDeleteDirectory(string path)
        {
            if (!string.IsNullOrWhiteSpace(path) && Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
        }

        /// <summary>
        /// Carries the three values that SaveMaterial and UpdateMaterial copy onto the item after a
        /// capture.
        /// </summary>
        private class CaptureResult
        {
            public string Type { get; set; }
            public int ObjectCount { get; set; }
            public string PreviewText { get; set; }
        }
    }
}
