/*
 * Keeps a disk library of reusable Excel content: each material is a one-sheet .xlsx fragment plus
 * a PNG thumbnail, indexed in materials.json, with tag records in tags.json, all under a root
 * resolved once at construction. Saving copies the current selection into a temporary workbook and
 * records its metadata; inserting opens the fragment and pastes it at the active cell inside an
 * UnDoManager record that is begun, snapshotted, then committed or aborted. Plain-text materials
 * are delegated to PlainTextMaterialService and merged into the listing under shared ids. Export
 * and import move materials between libraries as .efav packages holding the same folder layout and
 * JSON files.
 */
using Miravik.Common;
using Miravik.Mix.Common;
using Miravik.Mix.Controls;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ExcelApp = Microsoft.Office.Interop.Excel;
using Office = Microsoft.Office.Core;

namespace Miravik.Excel.Component.MaterialLibrary
{
    /// <summary>
    /// Every public operation re-reads the JSON index from disk, changes the in-memory list and
    /// writes the whole list back, so no material state is cached between calls.
    /// </summary>
    public class ExcelMaterialLibraryService
    {
        /// <summary>
        /// Cell count above which saving a selection asks the user to confirm before continuing.
        /// </summary>
        private const long MAX_CAPTURE_RANGE_CELLS = 50000;
        /// <summary>
        /// Cell count above which inserting a fragment asks the user to confirm, since the undo
        /// snapshot covers the whole paste area.
        /// </summary>
        private const long MAX_INSERT_RANGE_CELLS = 200000;
        /// <summary>
        /// Row count that triggers the same large-range confirmation on both save and insert,
        /// whatever the cell count is.
        /// </summary>
        private const long MAX_MATERIAL_RANGE_ROWS = 20000;
        /// <summary>
        /// Column count that triggers the large-range confirmation; BuildPreviewText also uses it
        /// as the number of cells it walks.
        /// </summary>
        private const long MAX_MATERIAL_RANGE_COLUMNS = 1000;
        /// <summary>
        /// Caps both the cells read for preview text and the rows whose heights CopyRowHeights
        /// copies.
        /// </summary>
        private const int MAX_PREVIEW_SCAN_CELLS = 1000;

        /// <summary>
        /// Absolute library root; every relative FragmentPath and ThumbnailPath is resolved against
        /// it by AbsolutePath.
        /// </summary>
        private readonly string _root;
        private readonly string _fragmentsDir;
        private readonly string _thumbnailsDir;
        private readonly string _importsDir;
        /// <summary>
        /// Holds export package folders while they are zipped; ImportLibrary extracts into
        /// _importsDir instead.
        /// </summary>
        private readonly string _tempDir;
        private readonly string _materialsPath;
        private readonly string _tagsPath;

        public ExcelMaterialLibraryService()
        {
            // The root must be resolved before the sub-paths are combined, and EnsureLibrary runs
            // last so the folders and empty index files exist before any other method reads them.
            _root = ResolveLibraryRoot();
            _fragmentsDir = Path.Combine(_root, "fragments");
            _thumbnailsDir = Path.Combine(_root, "thumbnails");
            _importsDir = Path.Combine(_root, "imports");
            _tempDir = Path.Combine(_root, "temp");
            _materialsPath = Path.Combine(_root, "materials.json");
            _tagsPath = Path.Combine(_root, "tags.json");
            EnsureLibrary();
        }

        public ExcelMaterialLibraryState LoadLibrary()
        {
            // Merges same-name tags first, so the tag list and the material tag ids returned below
            // already point at the surviving tag.
            NormalizeDuplicateTags();
            // Library materials are sorted by SortOrder, with ties going to the newest UpdatedAt;
            // shared text materials are appended after them in the order their service returns.
            return new ExcelMaterialLibraryState
            {
                Materials = LoadMaterials()
                    .OrderBy(x => x.SortOrder)
                    .ThenByDescending(x => x.UpdatedAt)
                    .Select(ToClientItem)
                    .Concat(LoadSharedTextMaterials())
                    .ToList(),
                Tags = LoadTags().OrderBy(x => x.SortOrder).ThenBy(x => x.Name).ToList(),
                FixedTypes = GetFixedTypes(),
                LibraryRoot = _root
            };
        }

        public ExcelMaterialItem SavePlainText(string title, string text, List<string> tags)
        {
            // The text is stored by the shared text service, not in materials.json; the returned
            // item carries a shared id so later rename, tag and delete calls route back to that
            // service.
            var item = new PlainTextMaterialService().SaveText(title, text, tags);
            InfoBox.ShowInfo("文字素材已保存");
            return ToClientTextItem(item);
        }

        public ExcelMaterialItem SaveMaterial(ExcelMaterialCaptureOptions options)
        {
            options = options ?? new ExcelMaterialCaptureOptions();
            var materials = LoadMaterials();
            // The id is created before capture because the fragment and thumbnail file names are
            // derived from it.
            var id = NewId();
            // Capture writes the fragment and thumbnail to disk; if it throws, nothing is added to
            // the index.
            var capture = CaptureCurrentSelection(id);
            var now = DateTime.Now;
            var item = new ExcelMaterialItem
            {
                Id = id,
                Title = string.IsNullOrWhiteSpace(options.Title)
                    ? BuildDefaultTitle(capture.Type, now)
                    : options.Title.Trim(),
                Type = capture.Type,
                Tags = NormalizeTagIds(options.Tags),
                SortOrder = materials.Count == 0 ? 1 : materials.Max(x => x.SortOrder) + 1,
                FragmentPath = RelativeFragmentPath(id),
                ThumbnailPath = RelativeThumbnailPath(id),
                SlideCount = 1,
                ObjectCount = capture.ObjectCount,
                RowCount = capture.RowCount,
                ColumnCount = capture.ColumnCount,
                PreviewText = capture.PreviewText,
                CreatedAt = now,
                UpdatedAt = now
            };

            materials.Add(item);
            SaveMaterials(materials);
            InfoBox.ShowInfo("素材已保存");
            return ToClientItem(item);
        }

        public ExcelMaterialItem UpdateMaterial(string id, ExcelMaterialCaptureOptions options)
        {
            // Ids are GUIDs without dashes, so a blank id cannot match any material.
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

            // Reuses the existing id, so the capture overwrites the same fragment and thumbnail
            // files; title, tags, SortOrder and CreatedAt are left unchanged.
            var capture = CaptureCurrentSelection(item.Id);
            item.Type = capture.Type;
            item.ObjectCount = capture.ObjectCount;
            item.RowCount = capture.RowCount;
            item.ColumnCount = capture.ColumnCount;
            item.PreviewText = capture.PreviewText;
            item.UpdatedAt = DateTime.Now;

            SaveMaterials(materials);
            InfoBox.ShowInfo("素材已更新");
            return ToClientItem(item);
        }

        /// <summary>
        /// Builds a new material from the current selection exactly as SaveMaterial does, with a
        /// fresh id; sourceId takes no part in the result.
        /// </summary>
        public ExcelMaterialItem SaveAsMaterial(string sourceId, ExcelMaterialCaptureOptions options)
        {
            return SaveMaterial(options);
        }

        public void InsertMaterial(string id)
        {
            // Shared text ids never reach the fragment path: their text is written into the active
            // cell by InsertPlainText.
            if (PlainTextMaterialService.IsSharedTextId(id))
            {
                InsertPlainText(new PlainTextMaterialService().Get(id).Text);
                return;
            }

            var item = GetMaterial(id);
            var fragmentPath = AbsolutePath(item.FragmentPath);
            if (!File.Exists(fragmentPath))
            {
                throw new FileNotFoundException("素材片段文件不存在", fragmentPath);
            }

            // Excel is reached through the ExcelHandler singleton; with no instance or no open
            // workbook there is nothing to paste into.
            var app = ExcelHandler.Instance?.xlApp;
            if (app == null || app.Workbooks.Count == 0)
            {
                throw new InvalidOperationException("未找到活动的 Excel 工作簿");
            }

            var target = app.ActiveCell;
            if (target == null)
            {
                throw new InvalidOperationException("请先选择要插入素材的起始单元格");
            }

            var targetSheet = target.Worksheet;
            // The worksheet's Parent is cast to a workbook; if either is unavailable the insert
            // stops before any state is changed.
            var targetWorkbook = targetSheet?.Parent as ExcelApp.Workbook;
            if (targetSheet == null || targetWorkbook == null)
            {
                throw new InvalidOperationException("Target workbook or worksheet is not available.");
            }

            Workbook source = null;
            Worksheet sourceSheet = null;
            Range sourceRange = null;
            Range pasteTopLeft = null;
            Range targetRows = null;
            Range targetColumns = null;
            // Tracks whether this call opened the fragment, so cleanup closes or hides only a
            // workbook it opened itself and leaves one the user already had open.
            var fragmentOpenedByThisInsert = false;
            // Records whether this call cleared the Saved flag of a never-saved workbook, so the
            // finally block can put it back when nothing was written.
            var targetDirtyChangedByThisInsert = false;
            // Set just before the first paste; after that point a failure commits the partial undo
            // record rather than aborting it, because the sheet may already have changed.
            var writeStarted = false;
            string unDoRecord = null;
            // The caller's DisplayAlerts setting is captured here and restored in the finally
            // block on every exit path.
            var displayAlerts = app.DisplayAlerts;

            try
            {
                targetDirtyChangedByThisInsert = MarkUnsavedTargetWorkbookDirty(targetWorkbook);
                // Opening another workbook can change the active window, so the target workbook,
                // sheet and cell are re-selected around each step that may move focus.
                ReactivateTarget(targetWorkbook, targetSheet, target);

                app.DisplayAlerts = false;
                // A fragment already open in this Excel instance is reused, matched by full path
                // without regard to case, instead of being opened a second time.
                source = FindOpenWorkbookByPath(app, fragmentPath);
                if (source == null)
                {
                    // Opens the fragment read-only, with link updates off and without adding it to
                    // the recent-file list.
                    source = app.Workbooks.Open(
                        fragmentPath,
                        0,
                        true,
                        Type.Missing,
                        Type.Missing,
                        Type.Missing,
                        Type.Missing,
                        Type.Missing,
                        Type.Missing,
                        Type.Missing,
                        Type.Missing,
                        Type.Missing,
                        false,
                        Type.Missing,
                        Type.Missing);
                    fragmentOpenedByThisInsert = true;
                }
                // Only the first worksheet of a fragment is read, and its UsedRange is what gets
                // pasted.
                sourceSheet = source.Worksheets[1] as Worksheet;
                sourceRange = sourceSheet?.UsedRange;
                if (sourceRange == null)
                {
                    throw new InvalidOperationException("该素材没有可插入的单元格区域");
                }

                // From here until Commit or Abort, the record must be closed on every path; the
                // catch and finally blocks below take care of that.
                unDoRecord = UnDoManager.Begin("IxmeZo");

                // Chart, textbox and generic object materials are pasted as shapes, so only the
                // sheet's shapes are snapshotted instead of a cell range.
                if (IsObjectMaterial(item.Type))
                {
                    UnDoManager.SnapshotWorksheetShapes(unDoRecord, targetSheet);
                    string snapshotReason;
                    // If the snapshot cannot restore the sheet exactly, the record is aborted and
                    // cleared before throwing, so the catch block does not commit it.
                    if (!UnDoManager.CanRestoreExactly(unDoRecord, out snapshotReason))
                    {
                        UnDoManager.Abort(unDoRecord);
                        unDoRecord = null;
                        throw new InvalidOperationException("无法创建完整的素材插入撤销快照，已取消插入。" + snapshotReason);
                    }

                    InsertObjectMaterial(app, sourceSheet, target, ref writeStarted);
                }
                else
                {
                    var sourceCellCount = GetRangeCellCount(sourceRange);
                    var sourceRowCount = GetRangeRowCount(sourceRange);
                    var sourceColumnCount = GetRangeColumnCount(sourceRange);
                    // Rejects a fragment whose used range reports zero or failed counts before any
                    // snapshot is made.
                    if (!IsMaterialRangeWithinLimits(sourceCellCount, sourceRowCount, sourceColumnCount, MAX_INSERT_RANGE_CELLS))
                    {
                        throw new InvalidOperationException("素材区域无效，无法插入。");
                    }

                    // Asks for confirmation only for large areas, with No as the default button;
                    // declining returns early, and the finally block aborts the open undo record.
                    if (IsMaterialRangeLarge(sourceCellCount, sourceRowCount, sourceColumnCount, MAX_INSERT_RANGE_CELLS) &&
                        MessageBox.Show($"素材区域较大（{sourceCellCount} 个单元格，{sourceRowCount} 行，{sourceColumnCount} 列），插入及撤销可能耗时较长，是否继续？", "提示", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                    {
                        return;
                    }

                    // Computes the bottom-right corner of the paste area: a 10-row by 4-column
                    // fragment pasted at C5 (row 5, column 3) ends at row 14, column 6, giving
                    // C5:F14.
                    var targetLastRow = target.Row + sourceRowCount - 1;
                    var targetLastColumn = target.Column + sourceColumnCount - 1;
                    targetRows = targetSheet.Rows;
                    targetColumns = targetSheet.Columns;
                    var worksheetRowCount = GetWorksheetDimensionCount(targetRows, "目标工作表行");
                    var worksheetColumnCount = GetWorksheetDimensionCount(targetColumns, "目标工作表列");
                    // A dimension count that fails reads as 0, so this check also stops the insert
                    // when the sheet size cannot be read.
                    if (targetLastRow > worksheetRowCount || targetLastColumn > worksheetColumnCount)
                    {
                        throw new InvalidOperationException("素材插入区域超出工作表边界，请选择更靠左上方的起始单元格。");
                    }

                    pasteTopLeft = targetSheet.get_Range(BuildCellAddress(target.Row, target.Column) + ":" + BuildCellAddress((int)targetLastRow, (int)targetLastColumn));
                    // Snapshots exactly the cells the paste will cover, so undo restores that
                    // block and not the whole sheet.
                    UnDoManager.SnapshotRange(unDoRecord, targetSheet.Name, pasteTopLeft, UnDoOperationType.Change, null, false, true, true, true, true, true, false, false, false, true, true, false, false, false);
                    string snapshotReason;
                    if (!UnDoManager.CanRestoreExactly(unDoRecord, out snapshotReason))
                    {
                        UnDoManager.Abort(unDoRecord);
                        unDoRecord = null;
                        throw new InvalidOperationException("无法创建完整的素材插入撤销快照，已取消插入。" + snapshotReason);
                    }

                    // Focus may have moved during snapshotting, and PasteSpecial acts on the
                    // selected cell of the active sheet, so the target is re-selected before
                    // copying.
                    ReactivateTarget(targetWorkbook, targetSheet, target);
                    sourceRange.Copy();
                    // Marked before the paste so that a paste that fails partway still commits an
                    // undo record for whatever was written.
                    writeStarted = true;
                    // The first paste brings values, formulas and formats; the second adds column
                    // widths, which a full paste does not carry.
                    target.PasteSpecial(ExcelApp.XlPasteType.xlPasteAll, ExcelApp.XlPasteSpecialOperation.xlPasteSpecialOperationNone);
                    target.PasteSpecial(ExcelApp.XlPasteType.xlPasteColumnWidths, ExcelApp.XlPasteSpecialOperation.xlPasteSpecialOperationNone);
                    // Row heights are copied one row at a time because PasteSpecial has no
                    // row-height option.
                    CopyRowHeights(sourceRange, target);
                }

                // Clears the copy marquee before committing, and focus is restored so the user
                // ends up at the insertion cell.
                app.CutCopyMode = 0;
                ReactivateTarget(targetWorkbook, targetSheet, target);
                UnDoManager.Commit(unDoRecord, "撤销 插入素材 操作");
                unDoRecord = null;
                InfoBox.ShowInfo("素材已插入");
            }
            catch
            {
                // Any failure with an open record lands here: after a write the partial change
                // stays undoable, and before a write the record is discarded.
                if (!string.IsNullOrEmpty(unDoRecord))
                {
                    if (writeStarted)
                    {
                        UnDoManager.Commit(unDoRecord, "撤销 未完成的插入素材 操作");
                    }
                    else
                    {
                        UnDoManager.Abort(unDoRecord);
                    }
                    unDoRecord = null;
                }
                throw;
            }
            finally
            {
                // Reached with an open record only on the early return after the user declines the
                // size prompt; any other open record has already been handled.
                if (!string.IsNullOrEmpty(unDoRecord) && !writeStarted)
                {
                    UnDoManager.Abort(unDoRecord);
                }
                // Clearing copy mode is retried even on success, and a failure here is only logged
                // so it cannot hide the original exception.
                try
                {
                    app.CutCopyMode = 0;
                }
                catch (Exception ex)
                {
                    LogHelper.Error("清理素材插入剪贴板状态失败: " + ex.Message, ex);
                }
                ReleaseCom(pasteTopLeft);
                // Closes or hides the fragment only when this call opened it, and restores focus
                // to the target afterwards.
                CloseOwnedFragmentWorkbook(app, source, fragmentPath, targetWorkbook, targetSheet, target, fragmentOpenedByThisInsert);
                if (fragmentOpenedByThisInsert)
                {
                    ReleaseCom(source);
                }
                // When nothing was pasted, a new workbook that this call marked as modified is set
                // back to saved so Excel does not prompt to save it on close.
                if (!writeStarted && targetDirtyChangedByThisInsert)
                {
                    RestoreTargetWorkbookCleanState(targetWorkbook);
                }
                RestoreDisplayAlerts(app, displayAlerts, "素材插入");
            }
        }

        public ExcelMaterialItem RenameMaterial(string id, string title)
        {
            // Shared text renames are passed on before the blank-title check, so that service
            // applies its own rules to the title.
            if (PlainTextMaterialService.IsSharedTextId(id))
            {
                return ToClientTextItem(new PlainTextMaterialService().Rename(id, title));
            }
            if (string.IsNullOrWhiteSpace(title))
            {
                throw new ArgumentException("名称不能为空");
            }
            // The stored title is trimmed; the match on id is exact and case-sensitive.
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

        public ExcelMaterialItem UpdateMaterialTags(string id, List<string> tagIds)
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
            // Tag ids are stored without blanks or duplicates, and they are not checked against
            // tags.json.
            item.Tags = NormalizeTagIds(tagIds);
            item.UpdatedAt = DateTime.Now;
            SaveMaterials(materials);
            return ToClientItem(item);
        }

        public void DeleteMaterial(string id)
        {
            if (PlainTextMaterialService.IsSharedTextId(id))
            {
                // Shared text items are deleted by their own service; everything below applies
                // only to materials listed in materials.json.
                new PlainTextMaterialService().Delete(id);
                InfoBox.ShowInfo("文字素材已删除");
                return;
            }
            var materials = LoadMaterials();
            var item = materials.FirstOrDefault(x => x.Id == id);
            if (item == null)
            {
                // An unknown id is ignored silently, with no message and no change to the files.
                return;
            }
            materials.Remove(item);
            // The fragment and thumbnail are removed before the index is saved; an error from
            // File.Delete propagates and leaves the index unchanged.
            TryDelete(AbsolutePath(item.FragmentPath));
            TryDelete(AbsolutePath(item.ThumbnailPath));
            // Closes the gap in SortOrder, so orders 1, 2, 4 left after a deletion become 1, 2, 3.
            SaveMaterials(Reindex(materials));
            InfoBox.ShowInfo("素材已删除");
        }

        public List<ExcelMaterialItem> ReorderMaterials(List<string> orderedIds)
        {
            var materials = LoadMaterials();
            // A null or empty list changes nothing and returns only the library materials, without
            // the shared text items.
            if (orderedIds == null || orderedIds.Count == 0)
            {
                return materials.OrderBy(x => x.SortOrder).Select(ToClientItem).ToList();
            }

            // Listed ids take 1, 2, 3… in list order, and ids that are not found are skipped. With
            // a(1), b(2), c(3) and the list [b, a], b becomes 1 and a becomes 2.
            var sortOrder = 1;
            foreach (var id in orderedIds)
            {
                var item = materials.FirstOrDefault(x => x.Id == id);
                if (item != null)
                {
                    item.SortOrder = sortOrder++;
                }
            }
            // Unlisted materials whose order is at or above the next free number are renumbered
            // after the listed ones in their previous order; in the example c keeps 3.
            foreach (var item in materials.OrderBy(x => x.SortOrder))
            {
                if (item.SortOrder >= sortOrder)
                {
                    item.SortOrder = sortOrder++;
                }
            }
            SaveMaterials(materials);
            // Returns the full sorted listing through LoadLibrary, which also normalizes tags and
            // appends the shared text items.
            return LoadLibrary().Materials;
        }

        public ExcelMaterialTag CreateTag(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentException("标签名称不能为空");
            }
            var tags = LoadTags();
            // Matching ignores case and trims only the new name, so creating "Red" when "red"
            // exists returns the existing tag and adds nothing.
            var existing = tags.FirstOrDefault(x => string.Equals(x.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                return existing;
            }
            var tag = new ExcelMaterialTag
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

        public ExcelMaterialTag RenameTag(string id, string name)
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
            // No duplicate check is made on rename; two tags that end up with the same name are
            // merged the next time LoadLibrary runs.
            tag.Name = name.Trim();
            SaveTags(tags);
            return tag;
        }

        public void DeleteTag(string id)
        {
            var tags = LoadTags();
            // A missing id removes nothing, but both files are still rewritten, with tag orders
            // renumbered from 1.
            tags.RemoveAll(x => x.Id == id);
            SaveTags(ReindexTags(tags));

            var materials = LoadMaterials();
            foreach (var item in materials)
            {
                // Strips the deleted id from every material; a null tag list becomes an empty one.
                item.Tags = (item.Tags ?? new List<string>()).Where(x => x != id).ToList();
            }
            SaveMaterials(materials);
        }

        public string ExportLibrary(List<string> materialIds = null)
        {
            using (var dialog = new SaveFileDialog())
            {
                dialog.Title = "导出 Excel 素材库";
                dialog.Filter = "Miravik Favorite Package (*.efav)|*.efav";
                // The suggested file name carries a second-resolution timestamp.
                dialog.FileName = "Excel素材库_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".efav";
                if (dialog.ShowDialog() != DialogResult.OK)
                {
                    return null;
                }

                // The package folder is built under temp and deleted after compression whether or
                // not compression succeeded; a failure message is then raised as an exception.
                var packageDir = BuildExportPackage(materialIds);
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
            using (var dialog = new OpenFileDialog())
            {
                dialog.Title = "导入 Excel 素材库";
                dialog.Filter = "Miravik Favorite Package (*.efav)|*.efav";
                if (dialog.ShowDialog() != DialogResult.OK)
                {
                    return 0;
                }

                // Each import extracts into its own folder, named with millisecond precision,
                // under imports; the folder is not deleted after merging.
                var extractDir = Path.Combine(_importsDir, DateTime.Now.ToString("yyyyMMdd_HHmmss_fff"));
                var result = MiravikZipHelper.ExtractEfav(dialog.FileName, extractDir);
                if (!result.Success)
                {
                    throw new Exception(result.Message);
                }
                return MergeImport(extractDir);
            }
        }

        /// <summary>
        /// Default location is the MaterialLibrary folder under the application's current path,
        /// with an ExcelMaterialLibrary subfolder.
        /// </summary>
        public static string GetDefaultLibraryRoot()
        {
            return Path.Combine(GetDefaultBaseLibraryRoot(), "ExcelMaterialLibrary");
        }

        /// <summary>
        /// Writes fragments/&lt;id&gt;.xlsx and thumbnails/&lt;id&gt;.png for the current selection
        /// and returns the metadata stored on the material. Cell ranges are pasted with widths and
        /// row heights; any other selection is copied through COM and pasted as an object.
        /// </summary>
        private CaptureResult CaptureCurrentSelection(string id)
        {
            // Re-creates the library folders in case they were removed while the add-in was
            // running.
            EnsureLibrary();
            var app = ExcelHandler.Instance?.xlApp;
            if (app == null || app.Workbooks.Count == 0)
            {
                throw new InvalidOperationException("未找到活动的 Excel 工作簿");
            }

            object selectionObject = null;
            Range sourceRange = null;
            // True only when the range was produced by ResolveRangeSelectionForCapture rather than
            // taken from the selection, and only then is it released in the finally block.
            var ownsSourceRange = false;
            var fragmentPath = AbsolutePath(RelativeFragmentPath(id));
            var thumbnailPath = AbsolutePath(RelativeThumbnailPath(id));
            Workbook temp = null;
            Worksheet tempSheet = null;
            Range tempRange = null;
            var displayAlerts = app.DisplayAlerts;

            try
            {
                selectionObject = app.Selection;
                sourceRange = ResolveRangeSelectionForCapture(selectionObject, out ownsSourceRange);
                // A range result of null with a non-null selection means an object such as a chart
                // or shape is selected, and that object path continues below.
                if (sourceRange == null && selectionObject == null)
                {
                    throw new InvalidOperationException("请先选择要保存的单元格区域、文字、对象或图表");
                }

                // The old fragment is removed first so that SaveAs to the same path does not hit
                // an existing file on update.
                TryDelete(fragmentPath);
                app.DisplayAlerts = false;
                // A new single-sheet workbook receives the copy at A1, so the saved fragment's
                // UsedRange starts at the top-left corner.
                temp = app.Workbooks.Add(ExcelApp.XlWBATemplate.xlWBATWorksheet);
                tempSheet = temp.Worksheets[1] as Worksheet;
                tempRange = tempSheet.get_Range("A1");
                if (sourceRange != null)
                {
                    sourceRange.Copy();
                    tempRange.PasteSpecial(ExcelApp.XlPasteType.xlPasteAll, ExcelApp.XlPasteSpecialOperation.xlPasteSpecialOperationNone);
                    tempRange.PasteSpecial(ExcelApp.XlPasteType.xlPasteColumnWidths, ExcelApp.XlPasteSpecialOperation.xlPasteSpecialOperationNone);
                    CopyRowHeights(sourceRange, tempRange);
                }
                else
                {
                    CopySelectedObject(selectionObject);
                    tempSheet.Paste(tempRange);
                }
                app.CutCopyMode = 0;
                Directory.CreateDirectory(Path.GetDirectoryName(fragmentPath));
                // Saved as .xlsx without changing access mode; DisplayAlerts is off, so Excel does
                // not ask questions during the save.
                temp.SaveAs(fragmentPath, FileFormat: ExcelApp.XlFileFormat.xlOpenXMLWorkbook, AccessMode: ExcelApp.XlSaveAsAccessMode.xlNoChange);

                var previewText = sourceRange != null ? BuildPreviewText(sourceRange) : BuildObjectPreviewText(selectionObject);
                var materialType = DetectMaterialType(sourceRange, selectionObject);
                var rows = sourceRange != null ? ToBoundedInt(GetRangeRowCount(sourceRange)) : 1;
                var columns = sourceRange != null ? ToBoundedInt(GetRangeColumnCount(sourceRange)) : 1;
                // For ranges the object count is the cell count, at least 1; for objects it is the
                // selection's Count property.
                var objectCount = sourceRange != null ? Math.Max(1, ToBoundedInt(GetRangeCellCount(sourceRange))) : CountObjectSelection(selectionObject);
                // The thumbnail is first taken as a screen bitmap of the range through the
                // clipboard; object selections and failed captures fall back to a drawn card.
                if (!TryCreateRangePreviewImage(sourceRange, thumbnailPath))
                {
                    CreatePreviewImage(thumbnailPath, materialType, previewText, rows, columns);
                }

                return new CaptureResult
                {
                    Type = materialType,
                    ObjectCount = objectCount,
                    RowCount = rows,
                    ColumnCount = columns,
                    PreviewText = previewText
                };
            }
            finally
            {
                // Cleanup order: clear copy mode, close the temporary workbook without saving,
                // release its COM wrappers, release an owned range, then restore alerts.
                try
                {
                    app.CutCopyMode = 0;
                }
                catch (Exception ex)
                {
                    LogHelper.Error("清理素材保存剪贴板状态失败: " + ex.Message, ex);
                }
                CloseWorkbook(temp, "关闭素材保存临时工作簿");
                ReleaseCom(tempRange);
                ReleaseCom(tempSheet);
                ReleaseCom(temp);
                if (ownsSourceRange)
                {
                    ReleaseCom(sourceRange);
                }
                RestoreDisplayAlerts(app, displayAlerts, "素材保存");
            }
        }

        private static void CloseWorkbook(Workbook workbook, string context)
        {
            if (workbook == null)
            {
                return;
            }

            try
            {
                // Closes without saving; a failure is logged under the caller's context and not
                // rethrown, so cleanup can go on.
                workbook.Close(false);
            }
            catch (Exception ex)
            {
                LogHelper.Error(context + "失败: " + ex.Message, ex);
            }
        }

        private static void RestoreDisplayAlerts(ExcelApp.Application app, bool displayAlerts, string context)
        {
            try
            {
                if (app == null)
                {
                    return;
                }
                app.DisplayAlerts = displayAlerts;
            }
            catch (Exception ex)
            {
                LogHelper.Error("恢复" + context + " Excel 警告状态失败: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Turns the raw selection into the range to save, or returns null for non-range
        /// selections. A whole-row or whole-column selection is reduced to its used visible cells,
        /// and ownsSelection tells the caller whether it must release the returned range.
        /// </summary>
        private Range ResolveRangeSelectionForCapture(object selectionObject, out bool ownsSelection)
        {
            ownsSelection = false;
            Range sourceRange = selectionObject as Range;
            if (sourceRange == null)
            {
                return null;
            }

            // Ranges made of several areas are refused before any reduction is done.
            if (HasMultipleAreas(sourceRange))
            {
                throw new InvalidOperationException("素材收藏暂不支持不连续选区，请选择一个连续区域后再保存");
            }

            Range captureRange = null;
            var ownsCaptureRange = false;
            if (IsFullRowOrColumnSelection(sourceRange))
            {
                // Selecting entire rows or columns would otherwise capture the full sheet width or
                // height; the used visible part keeps only the cells that hold content and are not
                // hidden.
                captureRange = ExcelCommon.UsedVisibleRange(sourceRange, 0);
                ownsCaptureRange = true;
            }
            else
            {
                captureRange = sourceRange;
            }

            if (captureRange == null)
            {
                throw new InvalidOperationException("当前选区没有可保存的已用可见单元格");
            }

            // Reducing to visible cells can split a filtered range into several areas, so the
            // check is repeated on the result.
            if (HasMultipleAreas(captureRange))
            {
                // Each early throw releases a range this method created, since the caller never
                // receives it.
                if (ownsCaptureRange)
                {
                    ReleaseCom(captureRange);
                }
                throw new InvalidOperationException("筛选后的可见区域不连续，素材收藏暂不支持保存不连续区域");
            }

            var cellCount = GetRangeCellCount(captureRange);
            var rowCount = GetRangeRowCount(captureRange);
            var columnCount = GetRangeColumnCount(captureRange);
            if (!IsMaterialRangeWithinLimits(cellCount, rowCount, columnCount, MAX_CAPTURE_RANGE_CELLS))
            {
                if (ownsCaptureRange)
                {
                    ReleaseCom(captureRange);
                }
                throw new InvalidOperationException("素材区域无效，无法保存。");
            }
            // Declining the large-range prompt throws OperationCanceledException, which propagates
            // out of SaveMaterial or UpdateMaterial before anything is written.
            if (IsMaterialRangeLarge(cellCount, rowCount, columnCount, MAX_CAPTURE_RANGE_CELLS) && MessageBox.Show($"素材区域较大（{cellCount} 个单元格，{rowCount} 行，{columnCount} 列），保存可能耗时较长，是否继续？", "提示", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
                if (ownsCaptureRange)
                {
                    ReleaseCom(captureRange);
                }
                throw new OperationCanceledException("用户取消保存大素材区域。");
            }

            ownsSelection = ownsCaptureRange;
            return captureRange;
        }

        private static bool IsMaterialRangeWithinLimits(long cellCount, long rowCount, long columnCount, long maxCells)
        {
            // Accepts only positive cell, row and column counts, so ranges whose counts failed or
            // are zero are rejected; size is judged separately by IsMaterialRangeLarge.
            return cellCount > 0 && rowCount > 0 && columnCount > 0;
        }

        private static bool IsMaterialRangeLarge(long cellCount, long rowCount, long columnCount, long warningCells)
        {
            // Any one dimension over its limit is enough. For example 100 rows by 1,200 columns is
            // 120,000 cells: over 50,000 for a save, under 200,000 for an insert, but it still
            // warns on both because 1,200 columns exceeds 1,000.
            return cellCount > warningCells || rowCount > MAX_MATERIAL_RANGE_ROWS || columnCount > MAX_MATERIAL_RANGE_COLUMNS;
        }

        private bool HasMultipleAreas(Range range)
        {
            Areas areas = null;
            areas = range?.Areas;
            return areas != null && areas.Count > 1;
        }

        /// <summary>
        /// Counts as a full-row or full-column selection when the range spans every row or every
        /// column of its worksheet.
        /// </summary>
        private bool IsFullRowOrColumnSelection(Range range)
        {
            Worksheet ws = null;
            Range rows = null;
            Range columns = null;
            try
            {
                ws = range.Worksheet;
                if (ws == null)
                {
                    return false;
                }

                var rowCount = GetRangeRowCount(range);
                var columnCount = GetRangeColumnCount(range);
                rows = ws.Rows;
                columns = ws.Columns;
                var worksheetRows = GetWorksheetDimensionCount(rows, "工作表行");
                var worksheetColumns = GetWorksheetDimensionCount(columns, "工作表列");
                // When the sheet size cannot be read, the range is treated as an ordinary
                // selection.
                if (worksheetRows <= 0 || worksheetColumns <= 0)
                {
                    return false;
                }

                return rowCount >= worksheetRows || columnCount >= worksheetColumns;
            }
            catch (Exception ex)
            {
                LogHelper.Info("素材库判断整行/整列选区失败，按普通选区处理: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Copies source row heights to matching rows starting at the target's row, up to the first
        /// 1,000 rows and never past the sheet's last row.
        /// </summary>
        private void CopyRowHeights(Range source, Range targetTopLeft)
        {
            if (source == null || targetTopLeft == null)
            {
                return;
            }

            Worksheet ws = null;
            Range rows = null;
            var rowCount = Math.Min(ToBoundedInt(GetRangeRowCount(source)), MAX_PREVIEW_SCAN_CELLS);
            ws = targetTopLeft.Worksheet;
            if (ws == null)
            {
                return;
            }
            rows = ws.Rows;
            if (rows != null)
            {
                // Rows left below the target: on a sheet with 100 rows and a target at row 95 this
                // is 6, so at most 6 heights are copied.
                var remainingRows = GetWorksheetDimensionCount(rows, "目标工作表行") - targetTopLeft.Row + 1;
                rowCount = Math.Min(rowCount, ToBoundedInt(remainingRows));
            }
            for (int i = 1; i <= rowCount; i++)
            {
                Range sourceRow = null;
                Range targetRow = null;
                // A row that fails is logged and skipped, so one bad row does not stop the rest
                // from being copied.
                try
                {
                    sourceRow = GetRangeRow(source, i);
                    targetRow = rows[targetTopLeft.Row + i - 1] as Range;
                    targetRow.RowHeight = sourceRow.RowHeight;
                }
                catch (Exception ex)
                {
                    LogHelper.Error("复制素材行高失败: " + ex.Message, ex);
                }
                finally
                {
                    ReleaseCom(targetRow);
                    ReleaseCom(sourceRow);
                }
            }
        }

        /// <summary>
        /// Writes shared text into the active cell as a single value, inside its own undo record.
        /// </summary>
        private void InsertPlainText(string text)
        {
            var app = ExcelHandler.Instance?.xlApp;
            if (app == null || app.Workbooks.Count == 0)
            {
                throw new InvalidOperationException("未找到活动的 Excel 工作簿");
            }

            var target = app.ActiveCell;
            if (target == null)
            {
                throw new InvalidOperationException("请先选择要插入文字素材的单元格");
            }

            // The record is opened before the sheet is resolved, so each failure path below must
            // abort it or commit it.
            var record = UnDoManager.Begin("IxmeZo");
            Worksheet targetSheet = null;
            try
            {
                targetSheet = target.Worksheet;
                if (targetSheet == null)
                {
                    UnDoManager.Abort(record);
                    record = null;
                    throw new InvalidOperationException("无法获取当前工作表，请重新选择单元格后重试。");
                }

                // Only the single target cell is snapshotted, with the lighter snapshot call.
                UnDoManager.SnapshotRangeLite(record, targetSheet.Name, target, UnDoOperationType.Change, null, false, false);
                string snapshotReason;
                if (!UnDoManager.CanRestoreExactly(record, out snapshotReason))
                {
                    UnDoManager.Abort(record);
                    record = null;
                    throw new InvalidOperationException("无法创建完整的文字素材撤销快照，已取消插入。" + snapshotReason);
                }

                // A null text writes an empty string, which clears the cell.
                target.Value2 = text ?? string.Empty;
                UnDoManager.Commit(record, "撤销 插入文字素材 操作");
            }
            catch
            {
                // Paths that already aborted set record to null; any other failure commits what
                // was recorded so a partial write can still be undone.
                if (!string.IsNullOrEmpty(record))
                {
                    UnDoManager.Commit(record, "撤销 未完成的插入文字素材 操作");
                }
                throw;
            }
            InfoBox.ShowInfo("文字素材已插入");
        }

        /// <summary>
        /// Copies whatever COM object is selected by late-bound call, turning any failure into a
        /// message listing the kinds of object that can be saved.
        /// </summary>
        private void CopySelectedObject(object selectionObject)
        {
            try
            {
                InvokeComMethod(selectionObject, "Copy");
            }
            catch (Exception ex)
            {
                LogHelper.Info("素材库复制选中对象失败: " + ex.Message);
                throw new InvalidOperationException("当前选中的对象不能复制为素材，请选择单元格区域、文本框、图片、形状或图表", ex);
            }
        }

        /// <summary>
        /// Pastes a fragment's objects at the target cell. Charts are tried first and all chart
        /// objects on the sheet are copied together; if there are none, every shape on the sheet is
        /// selected and copied. Failures before the paste are logged so the next kind can be tried,
        /// and failures after it are rethrown.
        /// </summary>
        private void InsertObjectMaterial(ExcelApp.Application sourceApp, Worksheet sheet, Range target, ref bool writeStarted)
        {
            if (sheet == null || target == null)
            {
                throw new InvalidOperationException("该素材没有可插入对象");
            }

            object chartObjects = null;

            try
            {
                chartObjects = sheet.ChartObjects();
                object chartCount = GetComProperty(chartObjects, "Count");
                // A Count that cannot be read is treated as 0, which moves on to the shape
                // attempt.
                if (ReadComCount(chartCount, "图表对象数量", 0) > 0)
                {
                    InvokeComMethod(chartObjects, "Copy");
                    writeStarted = true;
                    target.Worksheet.Paste(target);
                    return;
                }
            }
            catch (Exception ex)
            {
                // Once the paste has started the sheet may have changed, so the error must reach
                // InsertMaterial's catch to commit the partial undo record.
                if (writeStarted)
                {
                    throw;
                }
                LogHelper.Error("插入图表素材失败: " + ex.Message, ex);
            }
            finally
            {
                ReleaseCom(chartObjects);
            }

            try
            {
                if (sheet.Shapes.Count > 0)
                {
                    object shapeSelection = null;
                    // SelectAll runs in the fragment's application, so reading Selection
                    // afterwards gives the shape range that was just selected.
                    sheet.Shapes.SelectAll();
                    shapeSelection = sourceApp.Selection;
                    CopySelectedObject(shapeSelection);

                    writeStarted = true;
                    target.Worksheet.Paste(target);
                    return;
                }
            }
            catch (Exception ex)
            {
                if (writeStarted)
                {
                    throw;
                }
                LogHelper.Error("插入形状素材失败: " + ex.Message, ex);
            }

            // Reached when the fragment has neither charts nor shapes, or both attempts failed
            // before pasting.
            throw new InvalidOperationException("该素材没有可插入对象");
        }

        private Workbook FindOpenWorkbookByPath(ExcelApp.Application app, string workbookPath)
        {
            if (app == null)
            {
                return null;
            }

            // Paths are compared as full paths ignoring case, so the same file reached by
            // different spellings or relative forms still matches.
            var expectedPath = NormalizeWorkbookPath(workbookPath);
            if (string.IsNullOrWhiteSpace(expectedPath))
            {
                return null;
            }

            try
            {
                // Workbooks are indexed from 1; an error while scanning is logged and treated as
                // not open, which leads to a fresh Open.
                for (int i = 1; i <= app.Workbooks.Count; i++)
                {
                    var workbook = app.Workbooks[i];
                    if (string.Equals(NormalizeWorkbookPath(GetWorkbookFullName(workbook)), expectedPath, StringComparison.OrdinalIgnoreCase))
                    {
                        return workbook;
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info("查找已打开素材片段工作簿失败，按未打开处理: " + ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Only a workbook that has never been saved (no Path) and is currently marked Saved is
        /// flipped to unsaved; it returns true only when it made that change.
        /// </summary>
        private bool MarkUnsavedTargetWorkbookDirty(Workbook workbook)
        {
            if (workbook == null)
            {
                return false;
            }

            try
            {
                if (!string.IsNullOrWhiteSpace(workbook.Path) || !workbook.Saved)
                {
                    return false;
                }

                workbook.Saved = false;
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Info("素材库标记未保存工作簿为已修改失败，保留原保存状态: " + ex.Message);
            }

            return false;
        }

        private void RestoreTargetWorkbookCleanState(Workbook workbook)
        {
            if (workbook == null)
            {
                return;
            }

            try
            {
                // Only workbooks without a path are reset, matching the only case
                // MarkUnsavedTargetWorkbookDirty changes.
                if (string.IsNullOrWhiteSpace(workbook.Path))
                {
                    workbook.Saved = true;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info("恢复素材插入目标工作簿保存状态失败: " + ex.Message);
            }
        }

        private void CloseOwnedFragmentWorkbook(ExcelApp.Application app, Workbook fragmentWorkbook, string fragmentPath, Workbook targetWorkbook, Worksheet targetSheet, Range target, bool fragmentOpenedByThisInsert)
        {
            if (!fragmentOpenedByThisInsert || fragmentWorkbook == null)
            {
                return;
            }

            ReactivateTarget(targetWorkbook, targetSheet, target);

            // Closing is skipped, and the window hidden instead, when the workbook's path does not
            // match the fragment, when it is the target workbook itself, or when it is the only
            // workbook open.
            if (!IsExpectedFragmentWorkbook(fragmentWorkbook, fragmentPath) || IsSameWorkbook(fragmentWorkbook, targetWorkbook) || GetWorkbookCount(app) <= 1)
            {
                HideFragmentWorkbook(fragmentWorkbook);
                return;
            }

            try
            {
                // Marked saved before Close so the read-only fragment closes without a prompt.
                fragmentWorkbook.Saved = true;
                fragmentWorkbook.Close(false);
            }
            catch (Exception ex)
            {
                LogHelper.Info("关闭素材片段工作簿失败，改为隐藏处理: " + ex.Message);
                HideFragmentWorkbook(fragmentWorkbook);
            }
            finally
            {
                ReactivateTarget(targetWorkbook, targetSheet, target);
            }
        }

        private bool IsExpectedFragmentWorkbook(Workbook workbook, string fragmentPath)
        {
            var fullName = NormalizeWorkbookPath(GetWorkbookFullName(workbook));
            var expectedPath = NormalizeWorkbookPath(fragmentPath);
            // A workbook whose name cannot be read never matches the fragment path.
            return !string.IsNullOrWhiteSpace(fullName) && string.Equals(fullName, expectedPath, StringComparison.OrdinalIgnoreCase);
        }

        private bool IsSameWorkbook(Workbook left, Workbook right)
        {
            if (left == null || right == null)
            {
                return false;
            }

            var leftPath = NormalizeWorkbookPath(GetWorkbookFullName(left));
            var rightPath = NormalizeWorkbookPath(GetWorkbookFullName(right));
            // Two workbooks count as the same only when both full names can be read and agree
            // ignoring case; an unreadable name never matches.
            if (!string.IsNullOrWhiteSpace(leftPath) && !string.IsNullOrWhiteSpace(rightPath))
            {
                return string.Equals(leftPath, rightPath, StringComparison.OrdinalIgnoreCase);
            }

            return false;
        }

        private int GetWorkbookCount(ExcelApp.Application app)
        {
            try
            {
                // Null app or collection, or a failing COM call, all count as 0, which makes the
                // caller hide the fragment instead of closing it.
                return app?.Workbooks?.Count ?? 0;
            }
            catch (Exception ex)
            {
                LogHelper.Info("素材库读取工作簿数量失败，按 0 处理: " + ex.Message);
                return 0;
            }
        }

        private void HideFragmentWorkbook(Workbook workbook)
        {
            if (workbook == null)
            {
                return;
            }

            try
            {
                workbook.Saved = true;
                // Hides the first window and marks the workbook saved, so it stays loaded but out
                // of sight without a save prompt.
                workbook.Windows[1].Visible = false;
            }
            catch (Exception ex)
            {
                LogHelper.Info("隐藏素材片段工作簿失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Each of the three steps is tried on its own, so a failure to activate the workbook does
        /// not prevent activating the sheet or selecting the cell.
        /// </summary>
        private void ReactivateTarget(Workbook workbook, Worksheet sheet, Range target)
        {
            try
            {
                workbook?.Activate();
            }
            catch (Exception ex)
            {
                LogHelper.Info("重新激活素材目标工作簿失败: " + ex.Message);
            }

            try
            {
                sheet?.Activate();
            }
            catch (Exception ex)
            {
                LogHelper.Info("重新激活素材目标工作表失败: " + ex.Message);
            }

            try
            {
                target?.Select();
            }
            catch (Exception ex)
            {
                LogHelper.Info("重新选择素材插入目标单元格失败: " + ex.Message);
            }
        }

        private string GetWorkbookFullName(Workbook workbook)
        {
            try
            {
                return workbook?.FullName;
            }
            catch (Exception ex)
            {
                LogHelper.Info("素材库读取工作簿路径失败，按空路径处理: " + ex.Message);
                return string.Empty;
            }
        }

        private string NormalizeWorkbookPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return string.Empty;
            }

            try
            {
                // Returns the absolute form; a path that GetFullPath rejects is compared trimmed
                // as it is.
                return Path.GetFullPath(path);
            }
            catch (Exception ex)
            {
                LogHelper.Info("素材库规范化路径失败，使用原始路径比较: " + ex.Message);
                return path.Trim();
            }
        }

        private void ReleaseCom(object comObject)
        {
            if (comObject == null)
            {
                return;
            }

            try
            {
                // Only runtime-callable wrappers are released; null and non-COM values are
                // ignored, and release errors are logged.
                if (System.Runtime.InteropServices.Marshal.IsComObject(comObject))
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(comObject);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info("释放素材库 COM 对象失败: " + ex.Message);
            }

        }

        private Range GetWorksheetCell(Worksheet worksheet, int row, int column)
        {
            if (worksheet == null || row <= 0 || column <= 0)
            {
                return null;
            }

            return worksheet.get_Range(BuildCellAddress(row, column));
        }

        /// <summary>
        /// Builds an A1-style address with an invariant-culture row number, so row 5 at column 3
        /// gives "C5".
        /// </summary>
        private static string BuildCellAddress(int row, int column)
        {
            return BuildColumnAddress(column) + row.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        private static string BuildColumnAddress(int column)
        {
            if (column <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(column));
            }

            var address = string.Empty;
            // Bijective base 26: 28 becomes 27 after the decrement, giving 'B' and then 1; 1
            // becomes 0, giving 'A', so the result is "AB". 26 gives "Z", and column 0 or below
            // throws.
            while (column > 0)
            {
                column--;
                address = ((char)('A' + column % 26)) + address;
                column /= 26;
            }

            return address;
        }

        private Range GetRangeRow(Range range, int row)
        {
            // The row index is 1-based and relative to the range, not the sheet.
            return range.Rows[row] as Range;
        }

        private bool IsObjectMaterial(string type)
        {
            // Types "object", "chart" and "textbox" are inserted as shapes; every other type is
            // pasted as cells.
            return type == "object" || type == "chart" || type == "textbox";
        }

        /// <summary>
        /// Non-range selections are "chart", then "textbox", else "object"; ranges are "table" when
        /// they start inside a list object, "text" for a single non-formula cell with visible text,
        /// else "range".
        /// </summary>
        private string DetectMaterialType(Range range, object selectionObject)
        {
            if (range == null)
            {
                if (IsChartSelection(selectionObject))
                {
                    return "chart";
                }
                if (IsTextBoxSelection(selectionObject))
                {
                    return "textbox";
                }
                return "object";
            }

            try
            {
                // A failed ListObject read is logged and the range is judged as an ordinary one.
                if (range.ListObject != null)
                {
                    return "table";
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info("素材库检测表格区域失败，继续按普通区域判断: " + ex.Message);
            }

            if (IsTextRange(range))
            {
                return "text";
            }

            return "range";
        }

        private bool IsTextRange(Range range)
        {
            try
            {
                // Only a single cell can be a text material; multi-cell ranges stay "range".
                if (range == null || GetRangeCellCount(range) != 1)
                {
                    return false;
                }

                // An unreadable HasFormula defaults to true, so when in doubt the cell is not
                // treated as text.
                if (ReadComBool(range.HasFormula, true))
                {
                    return false;
                }

                // Reads the displayed Text rather than the raw value, so a formatted number such
                // as "1,200" also counts as text.
                var text = Convert.ToString(range.Text);
                return !string.IsNullOrWhiteSpace(text);
            }
            catch (Exception ex)
            {
                LogHelper.Info("素材库判断单元格文本素材失败，按普通区域处理: " + ex.Message);
                return false;
            }
        }

        private bool IsChartSelection(object selectionObject)
        {
            if (selectionObject == null)
            {
                return false;
            }

            // Tried first without COM: any selection whose runtime type name contains "Chart"
            // counts, and otherwise a non-null Chart property is required.
            var typeName = selectionObject.GetType().Name;
            if (!string.IsNullOrWhiteSpace(typeName) && typeName.IndexOf("Chart", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            try
            {
                return GetComProperty(selectionObject, "Chart") != null;
            }
            catch (Exception ex)
            {
                LogHelper.Info("素材库检测图表选区失败，按非图表处理: " + ex.Message);
                return false;
            }
        }

        private bool IsTextBoxSelection(object selectionObject)
        {
            if (selectionObject == null)
            {
                return false;
            }

            try
            {
                object shapeRange = null;
                object firstShape = null;
                try
                {
                    // A ShapeRange with exactly one shape decides the result from that shape; any
                    // other count falls through to testing the selection itself.
                    shapeRange = GetComProperty(selectionObject, "ShapeRange");
                    object count = GetComProperty(shapeRange, "Count");
                    if (ReadComCount(count, "选中形状数量", 0) == 1)
                    {
                        // Item is 1-based in the Office shape collection.
                        firstShape = InvokeComMethod(shapeRange, "Item", 1);
                        return IsTextBoxShape(firstShape);
                    }
                }
                finally
                {
                    ReleaseCom(firstShape);
                    ReleaseCom(shapeRange);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info("素材库检测选中对象 ShapeRange 失败，继续按单对象判断: " + ex.Message);
            }

            try
            {
                return IsTextBoxShape(selectionObject);
            }
            catch (Exception ex)
            {
                LogHelper.Info("素材库检测文本框选区失败，按非文本框处理: " + ex.Message);
                return false;
            }
        }

        private bool IsTextBoxShape(object shape)
        {
            try
            {
                // A shape of type msoTextBox is accepted at once; otherwise any shape whose
                // TextFrame reports text is also treated as a textbox.
                if (Convert.ToInt32(GetComProperty(shape, "Type")) == (int)Office.MsoShapeType.msoTextBox)
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info("素材库检测文本框 Shape 类型失败，继续按 TextFrame 判断: " + ex.Message);
            }

            object textFrame = null;
            try
            {
                textFrame = GetComProperty(shape, "TextFrame");
                var hasText = GetComProperty(textFrame, "HasText");
                return ReadComBool(hasText, false);
            }
            catch (Exception ex)
            {
                LogHelper.Info("素材库检测文本框内容失败，按无文本处理: " + ex.Message);
                return false;
            }
            finally
            {
                ReleaseCom(textFrame);
            }
        }

        private string BuildObjectPreviewText(object selectionObject)
        {
            if (IsChartSelection(selectionObject))
            {
                return "图表";
            }
            if (IsTextBoxSelection(selectionObject))
            {
                return "文本框";
            }
            return "对象";
        }

        private int CountObjectSelection(object selectionObject)
        {
            try
            {
                object countObject = GetComProperty(selectionObject, "Count");
                // An unreadable count becomes 1, and any count is clamped to at least 1 and at
                // most int.MaxValue.
                return Math.Max(1, ToBoundedInt(ReadComCount(countObject, "对象选区数量", 1)));
            }
            catch (Exception ex)
            {
                LogHelper.Info("素材库统计对象选区数量失败，按 1 个对象处理: " + ex.Message);
                return 1;
            }
        }

        /// <summary>
        /// Collects up to 8 non-blank trimmed cell texts joined with " / ", falls back to "N 行 x M
        /// 列", and truncates the result to 80 characters.
        /// </summary>
        private string BuildPreviewText(Range range)
        {
            var values = new List<string>();
            var previewText = string.Empty;
            try
            {
                var scanned = 0;
                Range allCells = null;
                allCells = range.Cells;
                var cellCount = GetRangeCellCount(allCells);
                // At most 1,000 cells are walked, also when the count failed and came back as
                // long.MaxValue.
                var scanCount = cellCount == long.MaxValue ? MAX_MATERIAL_RANGE_COLUMNS : Math.Min(cellCount, MAX_MATERIAL_RANGE_COLUMNS);
                for (long i = 1; i <= scanCount; i++)
                {
                    Range cell = null;
                    // Cells are indexed linearly from 1 across the range in row order.
                    cell = allCells[i] as Range;
                    if (cell == null)
                    {
                        continue;
                    }

                    scanned++;
                    var value = Convert.ToString(cell.Text);
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        values.Add(value.Trim());
                    }
                    // Stops after 8 values or after the scan limit, so a large sparse range does
                    // not read every cell.
                    if (values.Count >= 8 || scanned >= MAX_PREVIEW_SCAN_CELLS)
                    {
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("生成素材预览文本失败: " + ex.Message, ex);
            }

            previewText = string.Join(" / ", values);

            if (string.IsNullOrWhiteSpace(previewText))
            {
                // Used when every scanned cell is blank; a 3 by 4 empty range gives "3 行 x 4 列".
                previewText = GetRangeRowCount(range) + " 行 x " + GetRangeColumnCount(range) + " 列";
            }

            return previewText.Length <= 80 ? previewText : previewText.Substring(0, 80);
        }

        /// <summary>
        /// Returns 0 for null and long.MaxValue when the count cannot be known, so callers see
        /// either a real count or a value that triggers the large-range prompt.
        /// </summary>
        private long GetRangeCellCount(Range range)
        {
            if (range == null)
            {
                return 0;
            }

            try
            {
                return ReadRangeCountWithFallback(range);
            }
            catch (Exception ex)
            {
                LogHelper.Error("素材库统计选区单元格数量失败，尝试回退: " + ex.Message, ex);

                // Fallback multiplies rows by columns; a failed dimension, read as long.MaxValue,
                // or an overflowing product also gives long.MaxValue.
                var rowCount = GetRangeRowCount(range);
                var columnCount = GetRangeColumnCount(range);
                if (rowCount == long.MaxValue || columnCount == long.MaxValue)
                {
                    return long.MaxValue;
                }

                try
                {
                    return checked(rowCount * columnCount);
                }
                catch (OverflowException ofEx)
                {
                    LogHelper.Error("素材库统计选区单元格数量溢出: " + ofEx.Message, ofEx);
                    return long.MaxValue;
                }
            }
        }

        private long GetRangeRowCount(Range range)
        {
            if (range == null)
            {
                return 0;
            }

            try
            {
                return ExcelRangeMetrics.GetDimensionCount(range.Rows, "行数");
            }
            catch (Exception ex)
            {
                LogHelper.Error("素材库统计选区行数失败: " + ex.Message, ex);
                // long.MaxValue marks an unknown count, so limit checks treat the range as
                // oversized and not as empty.
                return long.MaxValue;
            }
        }

        private long GetRangeColumnCount(Range range)
        {
            if (range == null)
            {
                return 0;
            }

            try
            {
                return ExcelRangeMetrics.GetDimensionCount(range.Columns, "列数");
            }
            catch (Exception ex)
            {
                LogHelper.Error("素材库统计选区列数失败: " + ex.Message, ex);
                return long.MaxValue;
            }
        }

        private long GetWorksheetDimensionCount(Range dimensionRange, string dimensionName)
        {
            if (dimensionRange == null)
            {
                return 0;
            }

            try
            {
                return ExcelWorksheetDimension.GetCount(dimensionRange, dimensionName);
            }
            catch (Exception ex)
            {
                LogHelper.Error("素材库统计" + dimensionName + "数失败，按不可用区域处理: " + ex.Message, ex);
                // Here failure returns 0 instead, which callers treat as an unusable sheet:
                // boundary checks fail and full-row detection is skipped.
                return 0;
            }
        }

        /// <summary>
        /// Clamps to 0..int.MaxValue, so negative values become 0 and long.MaxValue becomes
        /// int.MaxValue.
        /// </summary>
        private int ToBoundedInt(long value)
        {
            if (value <= 0)
            {
                return 0;
            }

            return value > int.MaxValue ? int.MaxValue : Convert.ToInt32(value);
        }

        private long ReadRangeCountWithFallback(Range range)
        {
            if (range == null)
            {
                return 0;
            }

            return ExcelRangeMetrics.GetCellCount(range);
        }

        private object GetComProperty(object target, string propertyName)
        {
            if (target == null || string.IsNullOrWhiteSpace(propertyName))
            {
                return null;
            }

            // Late-bound property read by name, used for objects whose interop type is not known
            // at compile time.
            return target.GetType().InvokeMember(propertyName, System.Reflection.BindingFlags.GetProperty, null, target, null);
        }

        private object InvokeComMethod(object target, string methodName, params object[] args)
        {
            if (target == null || string.IsNullOrWhiteSpace(methodName))
            {
                return null;
            }

            // Late-bound method call by name; a null target or blank name returns null instead of
            // throwing.
            return target.GetType().InvokeMember(methodName, System.Reflection.BindingFlags.InvokeMethod, null, target, args);
        }

        private long ReadComCount(object value, string context, long defaultValue)
        {
            if (value == null)
            {
                return defaultValue;
            }

            try
            {
                // Converts any numeric COM variant with invariant culture; null or an
                // unconvertible value gives the default.
                return Convert.ToInt64(value, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
                LogHelper.Info($"素材库读取{context}失败，使用默认值 {defaultValue}: {ex.Message}");
                return defaultValue;
            }
        }

        private bool ReadComBool(object value, bool defaultValue)
        {
            if (value == null)
            {
                return defaultValue;
            }

            // Accepts a real bool, then "True"/"False" text, then an integer where any non-zero
            // value is true, so the Office value -1 reads as true.
            if (value is bool)
            {
                return (bool)value;
            }

            try
            {
                var text = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
                bool parsedBool;
                if (bool.TryParse(text, out parsedBool))
                {
                    return parsedBool;
                }

                int parsedInt;
                if (int.TryParse(text, out parsedInt))
                {
                    return parsedInt != 0;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info($"素材库读取布尔COM属性失败，使用默认值 {defaultValue}: {ex.Message}");
            }

            return defaultValue;
        }

        private bool TryCreateRangePreviewImage(Range range, string path)
        {
            if (range == null || string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Places a screen-appearance bitmap of the range on the clipboard, which replaces
                // the clipboard's previous contents.
                range.CopyPicture(ExcelApp.XlPictureAppearance.xlScreen, ExcelApp.XlCopyPictureFormat.xlBitmap);
                var image = Clipboard.GetImage();
                if (image == null)
                {
                    return false;
                }

                using (image)
                {
                    image.Save(path, ImageFormat.Png);
                }
                // Success also requires the file to exist afterwards; any failure is logged as a
                // warning and leads to the drawn fallback.
                return File.Exists(path);
            }
            catch (Exception ex)
            {
                LogHelper.Warn("Excel 素材缩略图截图失败，使用示意图兜底：" + ex.Message);
                return false;
            }
        }

        private void CreatePreviewImage(string path, string type, string previewText, int rows, int columns)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Draws a 420 by 236 card: title bar with the type name, a dimension line, the preview
            // text, and a decorative grid at the bottom.
            using (var bmp = new Bitmap(420, 236))
            using (var g = Graphics.FromImage(bmp))
            using (var bg = new SolidBrush(Color.White))
            using (var accent = new SolidBrush(Color.FromArgb(28, 43, 58)))
            using (var muted = new SolidBrush(Color.FromArgb(75, 92, 110)))
            using (var green = new SolidBrush(Color.FromArgb(33, 115, 70)))
            using (var border = new Pen(Color.FromArgb(212, 222, 233)))
            using (var gridPen = new Pen(Color.FromArgb(222, 232, 242)))
            using (var titleFont = new System.Drawing.Font("Microsoft YaHei", 20, FontStyle.Bold))
            using (var bodyFont = new System.Drawing.Font("Microsoft YaHei", 13, FontStyle.Regular))
            using (var smallFont = new System.Drawing.Font("Microsoft YaHei", 11, FontStyle.Regular))
            {
                g.Clear(Color.FromArgb(247, 250, 253));
                g.FillRectangle(bg, 12, 12, 396, 212);
                g.DrawRectangle(border, 12, 12, 396, 212);
                g.FillRectangle(green, 34, 34, 8, 34);
                // The text is drawn into fixed rectangles, so long preview text is clipped to the
                // box instead of overflowing the card.
                g.DrawString(TypeDisplayName(type), titleFont, accent, new RectangleF(54, 31, 320, 38));
                g.DrawString(rows + " 行 x " + columns + " 列", smallFont, muted, new RectangleF(54, 70, 320, 24));
                g.DrawString(previewText ?? string.Empty, bodyFont, muted, new RectangleF(34, 106, 352, 58));
                for (var row = 0; row < 4; row++)
                {
                    g.DrawLine(gridPen, 34, 178 + row * 10, 386, 178 + row * 10);
                }
                for (var col = 0; col < 6; col++)
                {
                    g.DrawLine(gridPen, 34 + col * 58, 178, 34 + col * 58, 208);
                }
                bmp.Save(path, ImageFormat.Png);
            }
        }

        private int MergeImport(string extractDir)
        {
            // A missing or blank index file in the package imports nothing instead of failing.
            var importMaterials = ReadJson<List<ExcelMaterialItem>>(Path.Combine(extractDir, "materials.json")) ?? new List<ExcelMaterialItem>();
            var importTags = ReadJson<List<ExcelMaterialTag>>(Path.Combine(extractDir, "tags.json")) ?? new List<ExcelMaterialTag>();
            var materials = LoadMaterials();
            var tags = LoadTags();
            var tagMap = new Dictionary<string, string>();

            foreach (var sourceTag in importTags)
            {
                // Package tags are matched to local tags by name ignoring case; new names are
                // appended after the current highest SortOrder.
                var existing = tags.FirstOrDefault(x => string.Equals(x.Name, sourceTag.Name, StringComparison.OrdinalIgnoreCase));
                if (existing == null)
                {
                    existing = new ExcelMaterialTag
                    {
                        Id = NewId(),
                        Name = sourceTag.Name,
                        SortOrder = tags.Count == 0 ? 1 : tags.Max(x => x.SortOrder) + 1,
                        CreatedAt = DateTime.Now
                    };
                    tags.Add(existing);
                }
                // Maps each package tag id to the local id, so materials keep their tags under
                // local ids.
                tagMap[sourceTag.Id] = existing.Id;
            }

            foreach (var material in importMaterials)
            {
                // Every imported material gets a fresh id, so importing the same package twice
                // adds a second copy instead of replacing the first.
                var id = NewId();
                // Package paths are resolved inside the extract folder; a rooted path or one that
                // climbs out of it resolves to null.
                var fragment = ResolvePackageFilePath(extractDir, material.FragmentPath);
                var thumbnail = ResolvePackageFilePath(extractDir, material.ThumbnailPath);
                if (fragment == null)
                {
                    // An invalid fragment path throws before either index file is written.
                    throw new InvalidOperationException("素材包中的片段路径无效");
                }
                File.Copy(fragment, AbsolutePath(RelativeFragmentPath(id)), true);
                if (thumbnail != null && File.Exists(thumbnail))
                {
                    // The thumbnail is optional and copied only when it exists.
                    File.Copy(thumbnail, AbsolutePath(RelativeThumbnailPath(id)), true);
                }
                materials.Add(new ExcelMaterialItem
                {
                    Id = id,
                    Title = material.Title,
                    Type = material.Type,
                    Tags = (material.Tags ?? new List<string>()).Where(tagMap.ContainsKey).Select(x => tagMap[x]).ToList(),
                    SortOrder = materials.Count == 0 ? 1 : materials.Max(x => x.SortOrder) + 1,
                    FragmentPath = RelativeFragmentPath(id),
                    ThumbnailPath = RelativeThumbnailPath(id),
                    SlideCount = 1,
                    ObjectCount = material.ObjectCount,
                    RowCount = material.RowCount,
                    ColumnCount = material.ColumnCount,
                    PreviewText = material.PreviewText,
                    CreatedAt = DateTime.Now,
                    UpdatedAt = DateTime.Now
                });
            }

            SaveTags(tags);
            SaveMaterials(materials);
            InfoBox.ShowInfo("已导入 " + importMaterials.Count + " 个素材");
            return importMaterials.Count;
        }

        private static string ResolvePackageFilePath(string packageDir, string relativePath)
        {
            // Rejects blank and rooted paths outright, then requires the combined full path to
            // begin with the package folder plus a separator. "fragments\\a.xlsx" passes;
            // "..\\a.xlsx" resolves outside and returns null.
            if (string.IsNullOrWhiteSpace(relativePath) || Path.IsPathRooted(relativePath))
            {
                return null;
            }
            var basePath = Path.GetFullPath(packageDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(Path.Combine(basePath, relativePath));
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase) ? fullPath : null;
        }

        private string BuildExportPackage(List<string> materialIds)
        {
            EnsureLibrary();
            var packageDir = Path.Combine(_tempDir, "export_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff"));
            TryDeleteDirectory(packageDir);
            Directory.CreateDirectory(packageDir);
            Directory.CreateDirectory(Path.Combine(packageDir, "fragments"));
            Directory.CreateDirectory(Path.Combine(packageDir, "thumbnails"));

            var materials = LoadMaterials();
            // Blank ids are ignored; a null or empty selection exports every material.
            var selectedIds = new HashSet<string>((materialIds ?? new List<string>()).Where(x => !string.IsNullOrWhiteSpace(x)));
            if (selectedIds.Count > 0)
            {
                materials = materials.Where(x => selectedIds.Contains(x.Id)).ToList();
            }
            if (materials.Count == 0)
            {
                throw new InvalidOperationException("没有可导出的素材");
            }
            foreach (var material in materials)
            {
                // Files are copied under the same relative paths, and missing files are skipped
                // without error.
                CopyRelativeFile(material.FragmentPath, packageDir);
                CopyRelativeFile(material.ThumbnailPath, packageDir);
            }

            // Only tags used by the exported materials go into the package.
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
            // The relative path is kept inside the package, so the package mirrors the library's
            // folder layout.
            var target = Path.Combine(packageDir, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(source, target, true);
        }

        /// <summary>
        /// Root order: a MaterialLibrary section path gets an ExcelMaterialLibrary subfolder and is
        /// seeded from the install-folder library if it has no index; otherwise an
        /// ExcelMaterialLibrary section path is used as written; otherwise the install-folder
        /// library is used if it has an index; otherwise the default root.
        /// </summary>
        private static string ResolveLibraryRoot()
        {
            var configuredRoot = IniFunction.getString("MaterialLibrary", "LibraryRoot", "", ResolveIniFileName());
            if (!string.IsNullOrWhiteSpace(configuredRoot))
            {
                // Environment variables are expanded before the path is made absolute, so a value
                // such as "%APPDATA%\\x" resolves for the current user.
                var normalizedRoot = Path.GetFullPath(Environment.ExpandEnvironmentVariables(configuredRoot.Trim()));
                var materialRoot = Path.Combine(normalizedRoot, "ExcelMaterialLibrary");
                if (!HasMaterialIndex(materialRoot))
                {
                    SeedLibraryFrom(GetLegacyInstallLibraryRoot(), materialRoot);
                }
                return materialRoot;
            }

            var legacyRoot = IniFunction.getString("ExcelMaterialLibrary", "LibraryRoot", "", ResolveIniFileName());
            if (!string.IsNullOrWhiteSpace(legacyRoot))
            {
                return Path.GetFullPath(Environment.ExpandEnvironmentVariables(legacyRoot.Trim()));
            }

            var defaultRoot = GetDefaultLibraryRoot();
            var installRoot = GetLegacyInstallLibraryRoot();
            if (HasMaterialIndex(installRoot))
            {
                return installRoot;
            }
            return defaultRoot;
        }

        private static string GetDefaultBaseLibraryRoot()
        {
            return Path.Combine(MiravikInfo.CurrentPath, "MaterialLibrary");
        }

        private static string GetLegacyInstallLibraryRoot()
        {
            return Path.Combine(MiravikInfo.CurrentPath, "ExcelMaterialLibrary");
        }

        private static bool HasMaterialIndex(string root)
        {
            return !string.IsNullOrWhiteSpace(root)
                && File.Exists(Path.Combine(root, "materials.json"));
        }

        /// <summary>
        /// Copies the index files and all fragment and thumbnail files that are missing from the
        /// target; existing target files are never overwritten, and a source equal to the target is
        /// skipped.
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

        private static void CopyDirectoryFilesIfMissing(string sourceDir, string targetDir)
        {
            if (!Directory.Exists(sourceDir))
            {
                return;
            }

            foreach (var sourcePath in Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories))
            {
                // Keeps the subfolder structure, so sourceDir\\a\\b.png becomes
                // targetDir\\a\\b.png.
                var relativePath = sourcePath.Substring(sourceDir.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var targetPath = Path.Combine(targetDir, relativePath);
                CopyFileIfMissing(sourcePath, targetPath);
            }
        }

        private static string ResolveIniFileName()
        {
            // Sets the shared IniFunction.FileName when it is blank, which affects later
            // IniFunction reads elsewhere in the process.
            if (string.IsNullOrWhiteSpace(IniFunction.FileName))
            {
                IniFunction.FileName = Path.Combine(MiravikInfo.CurrentPath, "AppConfig.ini");
            }
            return IniFunction.FileName;
        }

        private ExcelMaterialItem GetMaterial(string id)
        {
            var item = LoadMaterials().FirstOrDefault(x => x.Id == id);
            if (item == null)
            {
                throw new FileNotFoundException("未找到素材");
            }
            return item;
        }

        /// <summary>
        /// Fills null paths with the id-derived defaults, changing the item in place; empty strings
        /// are kept.
        /// </summary>
        private ExcelMaterialItem ToClientItem(ExcelMaterialItem item)
        {
            item.ThumbnailPath = item.ThumbnailPath ?? RelativeThumbnailPath(item.Id);
            item.FragmentPath = item.FragmentPath ?? RelativeFragmentPath(item.Id);
            return item;
        }

        private List<object> GetFixedTypes()
        {
            return new List<object>
            {
                new { Key = "all", Value = "全部素材" },
                new { Key = "range", Value = "单元格区域" },
                new { Key = "table", Value = "超级表格" },
                new { Key = "text", Value = "文字" },
                new { Key = "textbox", Value = "文本框" },
                new { Key = "object", Value = "对象" },
                new { Key = "chart", Value = "图表" }
            };
        }

        private List<ExcelMaterialItem> LoadSharedTextMaterials()
        {
            return new PlainTextMaterialService().LoadItems()
                .Select(ToClientTextItem)
                .ToList();
        }

        private ExcelMaterialItem ToClientTextItem(PlainTextMaterialItem item)
        {
            return new ExcelMaterialItem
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
                RowCount = 1,
                ColumnCount = 1,
                PreviewText = item.Text,
                CreatedAt = item.CreatedAt,
                UpdatedAt = item.UpdatedAt
            };
        }

        private List<ExcelMaterialItem> LoadMaterials()
        {
            return ReadJson<List<ExcelMaterialItem>>(_materialsPath) ?? new List<ExcelMaterialItem>();
        }

        private void SaveMaterials(List<ExcelMaterialItem> materials)
        {
            // The index is always written sorted by SortOrder, so the file order follows the
            // display order.
            WriteJson(_materialsPath, materials.OrderBy(x => x.SortOrder).ToList());
        }

        private List<ExcelMaterialTag> LoadTags()
        {
            return ReadJson<List<ExcelMaterialTag>>(_tagsPath) ?? new List<ExcelMaterialTag>();
        }

        private void SaveTags(List<ExcelMaterialTag> tags)
        {
            WriteJson(_tagsPath, tags.OrderBy(x => x.SortOrder).ToList());
        }

        /// <summary>
        /// Merges tags whose trimmed names are equal ignoring case, keeps one per name, points
        /// every material at the kept tag, and writes both files only when a duplicate was found.
        /// </summary>
        private void NormalizeDuplicateTags()
        {
            var tags = LoadTags();
            if (tags.Count == 0)
            {
                return;
            }

            var idMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var normalizedTags = new List<ExcelMaterialTag>();
            var changed = false;

            foreach (var group in tags.Where(x => !string.IsNullOrWhiteSpace(x.Name)).GroupBy(x => x.Name.Trim(), StringComparer.OrdinalIgnoreCase))
            {
                // The kept tag is the one with the lowest SortOrder, then the earliest CreatedAt;
                // an unset date sorts last. With "Red"(2) and " red"(1) the second is kept and
                // trimmed to "red".
                var ordered = group.OrderBy(x => x.SortOrder).ThenBy(x => x.CreatedAt == default ? DateTime.MaxValue : x.CreatedAt).ToList();
                var canonical = ordered.First();
                canonical.Name = canonical.Name.Trim();
                normalizedTags.Add(canonical);

                foreach (var duplicate in ordered.Skip(1))
                {
                    if (!string.IsNullOrWhiteSpace(duplicate.Id))
                    {
                        idMap[duplicate.Id] = canonical.Id;
                    }
                    changed = true;
                }
            }

            // Tags with blank names are kept without merging and are placed after the named tags.
            foreach (var blankTag in tags.Where(x => string.IsNullOrWhiteSpace(x.Name)))
            {
                normalizedTags.Add(blankTag);
            }

            if (!changed)
            {
                return;
            }

            var materials = LoadMaterials();
            foreach (var material in materials)
            {
                // Remaps duplicate ids and removes blanks and repeats, so a material tagged with
                // both merged ids ends up with one.
                material.Tags = (material.Tags ?? new List<string>())
                    .Select(x => idMap.ContainsKey(x) ? idMap[x] : x)
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct()
                    .ToList();
            }

            SaveTags(ReindexTags(normalizedTags));
            SaveMaterials(materials);
        }

        /// <summary>
        /// Returns default for a missing or blank file; malformed JSON throws from the
        /// deserializer.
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

        private void WriteJson(string path, object value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Writes indented JSON, replacing the whole file.
            File.WriteAllText(path, JsonConvert.SerializeObject(value, Formatting.Indented));
        }

        private void EnsureLibrary()
        {
            Directory.CreateDirectory(_root);
            Directory.CreateDirectory(_fragmentsDir);
            Directory.CreateDirectory(_thumbnailsDir);
            Directory.CreateDirectory(_importsDir);
            Directory.CreateDirectory(_tempDir);
            // Empty index files are created only when missing, so an existing library is never
            // reset.
            if (!File.Exists(_materialsPath))
            {
                WriteJson(_materialsPath, new List<ExcelMaterialItem>());
            }
            if (!File.Exists(_tagsPath))
            {
                WriteJson(_tagsPath, new List<ExcelMaterialTag>());
            }
        }

        /// <summary>
        /// Renumbers from 1 in current SortOrder, changing the items in place and returning the
        /// same list.
        /// </summary>
        private List<ExcelMaterialItem> Reindex(List<ExcelMaterialItem> materials)
        {
            var i = 1;
            foreach (var item in materials.OrderBy(x => x.SortOrder))
            {
                item.SortOrder = i++;
            }
            return materials;
        }

        private List<ExcelMaterialTag> ReindexTags(List<ExcelMaterialTag> tags)
        {
            var i = 1;
            foreach (var item in tags.OrderBy(x => x.SortOrder))
            {
                item.SortOrder = i++;
            }
            return tags;
        }

        private List<string> NormalizeTagIds(List<string> tags)
        {
            // Drops blank ids and exact duplicates while keeping first-seen order; comparison is
            // case-sensitive.
            return (tags ?? new List<string>()).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().ToList();
        }

        private string BuildDefaultTitle(string type, DateTime time)
        {
            return TypeDisplayName(type) + " " + time.ToString("MM-dd HH:mm");
        }

        private string TypeDisplayName(string type)
        {
            // Unknown or null types, "range" included, display as a cell range.
            switch (type)
            {
                case "table":
                    return "超级表格";
                case "text":
                    return "文字";
                case "textbox":
                    return "文本框";
                case "object":
                    return "对象";
                case "chart":
                    return "图表";
                default:
                    return "单元格区域";
            }
        }

        private string NewId()
        {
            // 32 hex digits with no dashes, used both as the index key and as the fragment and
            // thumbnail file name.
            return Guid.NewGuid().ToString("N");
        }

        private string RelativeFragmentPath(string id)
        {
            return Path.Combine("fragments", id + ".xlsx");
        }

        private string RelativeThumbnailPath(string id)
        {
            return Path.Combine("thumbnails", id + ".png");
        }

        /// <summary>
        /// Relative paths are joined to the library root, rooted paths are used as stored, and
        /// blank input gives null.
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

        private void TryDelete(string path)
        {
            // Checks existence only; an error from File.Delete, such as a locked file, propagates
            // to the caller.
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
            {
                File.Delete(path);
            }
        }

        private void TryDeleteDirectory(string path)
        {
            if (!string.IsNullOrWhiteSpace(path) && Directory.Exists(path))
            {
                // Deletes recursively, with the same existence-only check.
                Directory.Delete(path, true);
            }
        }

        /// <summary>
        /// Values measured during capture that SaveMaterial and UpdateMaterial copy onto the stored
        /// item.
        /// </summary>
        private class CaptureResult
        {
            public string Type { get; set; }

            public int ObjectCount { get; set; }

            public int RowCount { get; set; }

            public int ColumnCount { get; set; }

            public string PreviewText { get; set; }
        }
    }
}
