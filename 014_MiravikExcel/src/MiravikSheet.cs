/*
 * Entry points for calculation sheets plus several list utilities. A worksheet counts as a
 * calculation sheet when four sheet-scoped names resolve to a positive formula column, result
 * column, code column and title row, and GetOrRefreshMeta rebuilds that structure from the names
 * on every call. Creation, recalculation, preview and formula application check the active sheet,
 * then hand the work to CalculationSheetPart and CalculationSheetRuntime. The utilities either
 * write sheet or file names down from the active cell as text in one undoable step, or rename
 * files from a two-column selection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Miravik.Common;
using Miravik.Excel.Component;
using Miravik.Mix.Common;
using Miravik.Mix.Component;
using Miravik.Mix.Controls;
using ExcelApp = Microsoft.Office.Interop.Excel.Application;
using ExcelRange = Microsoft.Office.Interop.Excel.Range;
using ExcelSheet = Microsoft.Office.Interop.Excel.Worksheet;
using ExcelWorkbook = Microsoft.Office.Interop.Excel.Workbook;

namespace Miravik.Excel
{
    /// <summary>
    /// 计算表格入口：创建、识别（按表级名称 ColumnCalculationFormula / ColumnResult / ColumnCodeName /
    /// RowNumberTitle）、录入公式与重新计算，以及提取表名/文件名、批量重命名。
    /// </summary>
    public class MiravikSheet
    {
        /// <summary>
        /// 计算表结构：标题行与三列（计算式、结果、代号）的位置，NamesHash 为这些名称定义的拼接，
        /// 结构变化时随之变化。
        /// </summary>
        public sealed class MiravikMeta
        {
            public bool IsCalcSheet;
            /// <summary>
            /// These are sheet column and row numbers; the sheet only counts as a calculation sheet
            /// when all four are above 0.
            /// </summary>
            public int CalcCol;
            public int ResultCol;
            public int CodeCol;
            public int TitleRow;
            /// <summary>
            /// Holds the RefersTo texts of the four names joined by |. It stays null when any name
            /// is missing and changes whenever one of the definitions changes.
            /// </summary>
            public string NamesHash;
        }

        /// <summary>
        /// Caps the file count in ExtractFileName; sheet-name extraction has no cap.
        /// </summary>
        private const int MAX_LIST_ROWS = 50000;

        private static ExcelApp App
        {
            // Null when ExcelHandler has no instance, which is why callers access it through ?.
            get { return ExcelHandler.Instance?.xlApp; }
        }

        /// <summary>
        /// 启动计算表格运行时（订阅变更事件，自动回算），返回的对象释放时注销。
        /// </summary>
        public static IDisposable StartCalculationRuntime(ExcelApp app)
        {
            return CalculationSheetRuntime.Start(app);
        }

        /// <summary>
        /// 在当前选中单元格处创建计算表格。
        /// </summary>
        public void CreateAndBeautifySheet(string controlId)
        {
            ExcelApp app = App;
            // ActiveSheet is cast with as, so a chart sheet gives null and is refused just like a
            // missing selection.
            ExcelSheet sheet = app?.ActiveSheet as ExcelSheet;
            ExcelRange start = app?.ActiveCell;
            if (sheet == null || start == null)
            {
                InfoBox.ShowWarning("请先选择一个单元格作为计算表格起点。");
                return;
            }
            try
            {
                // The sheet is passed by ref, so the following runtime calls act on whatever sheet
                // creation leaves in it. Only ArgumentException and InvalidOperationException
                // become warnings; other exceptions propagate.
                CalculationSheetPart.CreateAndBeautifySheet(ref sheet, controlId, start);
            }
            catch (ArgumentException ex)
            {
                InfoBox.ShowWarning(ex.Message);
                return;
            }
            catch (InvalidOperationException ex)
            {
                InfoBox.ShowWarning(ex.Message);
                return;
            }
            // Reached only when creation did not throw.
            CalculationSheetRuntime.Invalidate(sheet);
            CalculationSheetRuntime.EnsureBound(sheet);
        }

        /// <summary>
        /// 检查并重新计算当前计算表。
        /// </summary>
        public static void RecalculateSheetSheet()
        {
            ExcelSheet sheet = App?.ActiveSheet as ExcelSheet;
            // The names are read again here, so a sheet whose names were deleted is refused.
            if (sheet == null || !IsCalculationSheet(sheet))
            {
                InfoBox.ShowWarning("当前工作表不是计算表格，请先创建计算表格。");
                return;
            }
            CalculationSheetRuntime.Recalculate(sheet);
        }

        public static bool IsCalculationSheet(ExcelSheet sheet)
        {
            MiravikMeta meta = GetOrRefreshMeta(sheet, false);
            return meta != null && meta.IsCalcSheet;
        }

        /// <summary>
        /// 从工作表级名称读出计算表结构；任一名称缺失即不是计算表。refresh 为 true 时总是重新读取。
        /// </summary>
        public static MiravikMeta GetOrRefreshMeta(ExcelSheet sheet, bool refresh)
        {
            if (sheet == null) return null;
            // A new meta starts with IsCalcSheet false, so a sheet missing any name returns a
            // non-null meta that is not a calculation sheet.
            MiravikMeta meta = new MiravikMeta();
            string calc = ReadName(sheet, "ColumnCalculationFormula");
            string result = ReadName(sheet, "ColumnResult");
            string code = ReadName(sheet, "ColumnCodeName");
            string title = ReadName(sheet, "RowNumberTitle");
            if (calc == null || result == null || code == null || title == null) return meta;
            // Each RefersTo text is turned into a number by CalculationSheetPart, and a result of
            // 0 or less on any of them leaves IsCalcSheet false.
            meta.CalcCol = CalculationSheetPart.GetColumnNumberFromFormula(sheet, calc);
            meta.ResultCol = CalculationSheetPart.GetColumnNumberFromFormula(sheet, result);
            meta.CodeCol = CalculationSheetPart.GetColumnNumberFromFormula(sheet, code);
            meta.TitleRow = CalculationSheetPart.GetRowNumberFromFormula(sheet, title);
            meta.NamesHash = string.Join("|", calc, result, code, title);
            meta.IsCalcSheet = meta.CalcCol > 0 && meta.ResultCol > 0 && meta.CodeCol > 0 && meta.TitleRow > 0;
            return meta;
        }

        /// <summary>
        /// Scans the sheet's 1-based Names collection and returns the RefersTo text of the first
        /// name whose part after the last ! matches, ignoring case, so Sheet1!ColumnResult matches
        /// ColumnResult. It returns null when nothing matches or a COM call fails, which makes the
        /// sheet count as not a calculation sheet.
        /// </summary>
        private static string ReadName(ExcelSheet sheet, string name)
        {
            try
            {
                var names = sheet.Names;
                for (int i = 1; i <= names.Count; i++)
                {
                    var item = names.Item(i, Type.Missing, Type.Missing);
                    string full = item.Name ?? "";
                    // 表级名称列为 "Sheet1!ColumnResult"，只比较 ! 之后的部分。
                    int bang = full.LastIndexOf('!');
                    if (string.Equals(bang >= 0 ? full.Substring(bang + 1) : full, name, StringComparison.OrdinalIgnoreCase))
                        return Convert.ToString(item.RefersTo, CultureInfo.InvariantCulture);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Warning("读取计算表名称失败: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// This method and the three after BindSheetChangeEvent only forward to
        /// CalculationSheetRuntime with the given sheet.
        /// </summary>
        public static string GetCalculationStatus(ExcelSheet sheet)
        {
            return CalculationSheetRuntime.GetStatus(sheet);
        }

        /// <summary>
        /// Invalidate comes before EnsureBound, the same order CreateAndBeautifySheet uses after
        /// creating a sheet.
        /// </summary>
        public static void BindSheetChangeEvent(ExcelSheet sheet)
        {
            CalculationSheetRuntime.Invalidate(sheet);
            CalculationSheetRuntime.EnsureBound(sheet);
        }

        public static CalculationFormulaResult PreviewFormula(ExcelSheet sheet, ExcelRange cell, string text)
        {
            return CalculationSheetRuntime.Preview(sheet, cell, text);
        }

        public static Dictionary<string, string> GetFormulaCodes(ExcelSheet sheet)
        {
            return CalculationSheetRuntime.Codes(sheet);
        }

        public static CalculationFormulaBatch ApplyFormulaToCell(ExcelSheet sheet, ExcelRange cell, string text)
        {
            return CalculationSheetRuntime.ApplyFormula(sheet, cell, text);
        }

        /// <summary>
        /// 把当前工作簿的全部工作表名从活动单元格起向下写入。
        /// </summary>
        public static void ExtractSheetName()
        {
            ExcelApp app = App;
            ExcelWorkbook workbook = app?.ActiveWorkbook;
            if (workbook == null || app.ActiveCell == null)
            {
                InfoBox.ShowWarning("请先打开工作簿并选择起始单元格。");
                return;
            }
            List<string> names = new List<string>();
            // The Worksheets collection leaves out chart sheets; names are collected by index
            // through the 1-based collection.
            for (int i = 1; i <= workbook.Worksheets.Count; i++)
                names.Add(((ExcelSheet)workbook.Worksheets[i]).Name);
            WriteDown(app, names, "撤销 提取工作表名");
            InfoBox.ShowInfo("已提取 " + names.Count + " 个工作表名");
        }

        /// <summary>
        /// 选择文件夹，把其中的文件名从活动单元格起向下写入。
        /// </summary>
        public static void ExtractFileName()
        {
            ExcelApp app = App;
            if (app?.ActiveCell == null)
            {
                InfoBox.ShowWarning("请先选择起始单元格。");
                return;
            }
            string folder = PickFolder("选择要提取文件名的文件夹");
            if (folder == null) return;
            // Only files directly in the folder are listed, without their path and sorted by the
            // current culture; subfolders are ignored.
            List<string> files = Directory.GetFiles(folder).Select(Path.GetFileName)
                .OrderBy(n => n, StringComparer.CurrentCulture).ToList();
            if (files.Count == 0)
            {
                InfoBox.ShowWarning("该文件夹中没有文件。");
                return;
            }
            // Counts above MAX_LIST_ROWS are refused before anything is written.
            if (files.Count > MAX_LIST_ROWS)
            {
                InfoBox.ShowWarning("文件数量超过" + MAX_LIST_ROWS + "，请选择较小的文件夹。");
                return;
            }
            WriteDown(app, files, "撤销 提取文件名");
            InfoBox.ShowInfo("已提取 " + files.Count + " 个文件名");
        }

        /// <summary>
        /// 选区为两列：第一列原文件名，第二列新文件名。不是完整路径的名称按所选文件夹解析。
        /// </summary>
        public static void FileRename()
        {
            ExcelApp app = App;
            ExcelRange selection = app?.Selection as ExcelRange;
            // The selection must be exactly one area of exactly two columns, with any number of
            // rows.
            if (selection == null || selection.Areas.Count != 1 || selection.Columns.Count != 2)
            {
                InfoBox.ShowWarning("请选择两列区域：第一列为原文件名，第二列为新文件名。");
                return;
            }
            object raw = selection.Value2;
            // Value2 of a multi-cell range is a 2D array, and its bounds are taken from the array
            // rather than assumed to be 1.
            object[,] values = raw as object[,];
            if (values == null)
            {
                InfoBox.ShowWarning("请选择两列区域：第一列为原文件名，第二列为新文件名。");
                return;
            }
            int r0 = values.GetLowerBound(0), c0 = values.GetLowerBound(1);
            List<KeyValuePair<string, string>> pairs = new List<KeyValuePair<string, string>>();
            for (int r = r0; r <= values.GetUpperBound(0); r++)
            {
                string from = Convert.ToString(values[r, c0])?.Trim();
                string to = Convert.ToString(values[r, c0 + 1])?.Trim();
                // A row is used only when both cells are non-blank after trimming; numbers become
                // text using the current culture.
                if (!string.IsNullOrEmpty(from) && !string.IsNullOrEmpty(to)) pairs.Add(new KeyValuePair<string, string>(from, to));
            }
            if (pairs.Count == 0)
            {
                InfoBox.ShowWarning("选区中没有可重命名的文件。");
                return;
            }
            string folder = null;
            // The folder is asked for only when some original name is not a full path, and
            // cancelling the dialog renames nothing.
            if (pairs.Any(p => !Path.IsPathRooted(p.Key)))
            {
                folder = PickFolder("选择文件所在的文件夹");
                if (folder == null) return;
            }
            int renamed = 0;
            List<string> failed = new List<string>();
            foreach (var pair in pairs)
            {
                string source = Path.IsPathRooted(pair.Key) ? pair.Key : Path.Combine(folder, pair.Key);
                // The new name is placed in the source file's own folder. Example: C:\a\x.txt with
                // the new name y.txt becomes C:\a\y.txt.
                string target = Path.Combine(Path.GetDirectoryName(source) ?? "", pair.Value);
                try
                {
                    // Each pair is checked and moved on its own, so one failure does not stop the
                    // rest; an existing target is skipped rather than overwritten.
                    if (!File.Exists(source)) { failed.Add(pair.Key + "（不存在）"); continue; }
                    if (File.Exists(target)) { failed.Add(pair.Value + "（已存在）"); continue; }
                    File.Move(source, target);
                    renamed++;
                }
                catch (Exception ex)
                {
                    failed.Add(pair.Key + "（" + ex.Message + "）");
                }
            }
            string message = "已重命名 " + renamed + " 个文件";
            // At most the first five failures are named, while the count covers all of them.
            if (failed.Count > 0) InfoBox.ShowWarning(message + "，失败 " + failed.Count + " 个：" + string.Join("、", failed.Take(5)));
            else InfoBox.ShowInfo(message);
        }

        /// <summary>
        /// Writes the items into one column from the active cell downward as a single block, inside
        /// an undo transaction.
        /// </summary>
        private static void WriteDown(ExcelApp app, List<string> items, string undoText)
        {
            ExcelRange start = app.ActiveCell;
            ExcelSheet sheet = start.Worksheet;
            if (sheet.ProtectContents)
            {
                InfoBox.ShowWarning("工作表已保护，无法写入。");
                return;
            }
            // The target spans exactly items.Count rows, starting at the active cell.
            ExcelRange target = sheet.Range[start, sheet.Cells[start.Row + items.Count - 1, start.Column]];
            object[,] values = new object[items.Count, 1];
            for (int i = 0; i < items.Count; i++) values[i, 0] = items[i];
            // The snapshot is taken before the write so the old values can be restored. Clearing
            // token after Commit means the finally block aborts only when something before it
            // threw.
            string token = UnDoManager.Begin("IxmeZo");
            try
            {
                UnDoManager.SnapshotRangeLite(token, sheet.Name, target, UnDoOperationType.Value, null, false, false);
                // Text format is set before the values, so names such as 001 or 1-2 stay as
                // written instead of turning into numbers or dates.
                target.NumberFormat = "@";
                target.Value2 = values;
                UnDoManager.Commit(token, undoText);
                token = null;
            }
            finally
            {
                if (token != null) UnDoManager.Abort(token);
            }
        }

        /// <summary>
        /// Returns null when the dialog is cancelled, and callers stop on null.
        /// </summary>
        private static string PickFolder(string description)
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.Description = description;
                return dialog.ShowDialog() == DialogResult.OK ? dialog.SelectedPath : null;
            }
        }
    }
}
