/*
 * Scans a chosen folder tree and writes it to Excel as a clickable, indented index on a dedicated
 * sheet. GetAllPaths and CollectPaths build a depth-first list of folders and files, capped at
 * MaxIndexPaths. TryExtractFileIndexV2 then turns each path into a level, an icon tag and a name.
 * It writes these and the modification times in bulk arrays, adds one hyperlink per name cell,
 * styles the header and groups the rows using CalculateFoldRanges. Every Range it creates is
 * released through ReleaseComObject. Screen updating and alerts are switched off during the write
 * and restored afterwards.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Miravik.Common;
using Excel = Microsoft.Office.Interop.Excel;

namespace Miravik.Controls
{
    /// <summary>
    /// 链接目录工具类
    /// 主要功能：文件夹索引扫描、图标提取、Excel格式化、超链接创建
    /// </summary>
    public class LinkIndex
    {
        /// <summary>
        /// 最大允许的索引项数量（文件+目录总数）
        /// </summary>
        private const int MaxIndexPaths = 10000;
        
        /// <summary>
        /// 递归获取指定路径下的所有文件和文件夹路径
        /// </summary>
        /// <param name="path">起始文件夹路径</param>
        /// <param name="truncated">输出参数：是否因达到最大限制而被截断</param>
        /// <returns>收集到的路径列表</returns>
        private static List<string> GetAllPaths(string path, out bool truncated)
        {
            // The same list and flag are threaded through every recursive call, so the whole walk
            // shares a single limit.
            List<string> allPaths = new List<string>();
            truncated = false;
            CollectPaths(path, allPaths, ref truncated);
            return allPaths;
        }
        
        /// <summary>
        /// 递归收集路径（核心遍历逻辑）
        /// </summary>
        /// <param name="path">当前处理的路径（文件或文件夹）</param>
        /// <param name="allPaths">累积路径列表</param>
        /// <param name="truncated">截断标记（引用传递）</param>
        private static void CollectPaths(string path, List<string> allPaths, ref bool truncated)
        {
            // 如果已达到最大限制或之前已截断，立即标记并返回
            if (truncated || allPaths.Count >= MaxIndexPaths)
            {
                // Truncation is also flagged when the list is exactly full and the walk only tries
                // to enter another folder, so hitting 10000 with more entries still pending always
                // ends as truncated.
                truncated = true;
                return;
            }
            
            // An exception here stops only this folder; paths already added, including this
            // folder, stay in the list and the caller's loop moves on to the next sibling.
            try
            {
                // 仅处理文件夹，跳过不存在的路径
                if (Directory.Exists(path))
                {
                    // 添加当前文件夹路径
                    AddPath(allPaths, path, ref truncated);
                    // The folder is recorded before anything inside it, which gives every child a
                    // row below its parent.
                    if (truncated)
                    {
                        return;
                    }
                    
                    // 递归处理所有子文件夹
                    foreach (var subDir in Directory.GetDirectories(path))
                    {
                        // All subfolders are walked before this folder's own files, so for D:\a
                        // holding sub\x.txt and y.txt the order is D:\a, D:\a\sub, D:\a\sub\x.txt,
                        // D:\a\y.txt.
                        CollectPaths(subDir, allPaths, ref truncated);
                        if (truncated)
                        {
                            return;  // 子目录已截断，直接返回
                        }
                    }
                    
                    // 添加当前文件夹下的所有文件
                    foreach (var file in Directory.GetFiles(path))
                    {
                        AddPath(allPaths, file, ref truncated);
                        if (truncated)
                        {
                            return;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged; the caller sees no error and no flag, so a folder that
                // cannot be read simply contributes fewer rows.
                LogHelper.Info($"目录索引遍历路径失败，已跳过 path={path}: {ex.Message}");
                return;  // 异常路径直接跳过，继续处理其他文件
            }
        }
        
        /// <summary>
        /// 添加路径到列表（带容量检查）
        /// </summary>
        /// <param name="allPaths">目标集合</param>
        /// <param name="path">要添加的路径</param>
        /// <param name="truncated">截断标记（超出限制时设为true）</param>
        private static void AddPath(List<string> allPaths, string path, ref bool truncated)
        {
            // Refuses the add once the list holds MaxIndexPaths entries and flags truncation, so
            // the list never grows past the cap.
            if (allPaths.Count >= MaxIndexPaths)
            {
                truncated = true;
                return;
            }
            allPaths.Add(path);
        }
        
        /// <summary>
        /// 设置Excel工作表样式（隐藏网格线、清除边框、左对齐等）
        /// 
        /// 此函数只处理 targetRange 指定的范围，而非整个 UsedRange（1048576行）
        /// </summary>
        /// <param name="worksheet">目标工作表</param>
        /// <param name="targetRange">要设置的范围。如果为 null 则使用 UsedRange</param>
        public static void StyleSet(Microsoft.Office.Interop.Excel.Worksheet worksheet, Microsoft.Office.Interop.Excel.Range targetRange = null)
        {
            if (worksheet == null) return;

            // 隐藏Excel网格线
            Microsoft.Office.Interop.Excel.Window window = Miravik.Common.ExcelHandler.Instance?.xlApp?.ActiveWindow;
            if (window != null)
            {
                window.DisplayGridlines = false;
            }

            // 使用传入的 targetRange 或回退到 UsedRange
            Microsoft.Office.Interop.Excel.Range blockRange = targetRange ?? worksheet.UsedRange;

            // 禁用自动换行
            blockRange.WrapText = false;

            // 清除指定范围的外边框和内部边框
            Microsoft.Office.Interop.Excel.Borders borders = blockRange.Borders;
            // Both edge and inside borders are cleared, so a single-cell range (which has no
            // inside borders) is also covered by the edge entries.
            Microsoft.Office.Interop.Excel.XlBordersIndex[] borderIndexes = {
                Microsoft.Office.Interop.Excel.XlBordersIndex.xlEdgeLeft,          // 左边框
                Microsoft.Office.Interop.Excel.XlBordersIndex.xlEdgeTop,           // 上边框
                Microsoft.Office.Interop.Excel.XlBordersIndex.xlEdgeBottom,        // 下边框
                Microsoft.Office.Interop.Excel.XlBordersIndex.xlEdgeRight,         // 右边框
                Microsoft.Office.Interop.Excel.XlBordersIndex.xlInsideVertical,    // 内部竖线
                Microsoft.Office.Interop.Excel.XlBordersIndex.xlInsideHorizontal   // 内部横线
            };
            foreach (Microsoft.Office.Interop.Excel.XlBordersIndex index in borderIndexes)
            {
                // Setting LineStyle to none removes each border on the whole block in one COM call
                // per side.
                borders[index].LineStyle = Microsoft.Office.Interop.Excel.XlLineStyle.xlLineStyleNone;
            }

            // 单元格内容水平左对齐
            blockRange.HorizontalAlignment = Microsoft.Office.Interop.Excel.XlHAlign.xlHAlignLeft;
        }
        
        /// <summary>
        /// 根据列号获取Excel列字母（如1=A, 26=Z, 27=AA, 703=AAA）
        /// </summary>
        /// <param name="columnNumber">列号（从1开始）</param>
        /// <returns>列字母字符串（如"B", "AA"）</returns>
        private static string GetColumnName(int columnNumber)
        {
            // Bijective base-26: 28 gives remainder 1 ('B'), then (28-1)/26 = 1 gives remainder 0
            // ('A'), result "AB"; zero or negative input returns an empty string.
            string columnName = string.Empty;
            
            while (columnNumber > 0)
            {
                int remainder = (columnNumber - 1) % 26;  // 转换为0-25范围
                columnName = (char)('A' + remainder) + columnName;  // 逆向拼接（高位在前）
                columnNumber = (columnNumber - 1) / 26;   // 处理更高位（如AA=27/26=1 -> A）
            }

            return columnName;
        }
        
        /// <summary>
        /// 获取或创建指定名称的工作表
        /// </summary>
        /// <param name="SheetName">工作表名称</param>
        /// <param name="isAdd">如果不存在是否自动创建</param>
        /// <returns>匹配的工作表对象，未找到则返回null</returns>
        public static Microsoft.Office.Interop.Excel.Worksheet RunSheet(string SheetName, bool isAdd)
        {
            // Works on the shared Excel instance's active workbook; returns null when no
            // application or workbook is available.
            Microsoft.Office.Interop.Excel.Application app = Miravik.Common.ExcelHandler.Instance?.xlApp;
            if (app == null) return null;
            Microsoft.Office.Interop.Excel.Workbook activeWorkbook = app.ActiveWorkbook;
            if (activeWorkbook == null) return null;

            Microsoft.Office.Interop.Excel.Sheets sheets = activeWorkbook.Sheets;
            Microsoft.Office.Interop.Excel.Worksheet worksheet = null;
            
            // 遍历所有工作表，查找指定名称的工作表
            int sheetCount = sheets.Count;
            for (int i = 1; i <= sheetCount; i++)
            {
                Microsoft.Office.Interop.Excel.Worksheet sheet = sheets[i] as Microsoft.Office.Interop.Excel.Worksheet;
                // Names match without regard to case, so an existing sheet spelled with other
                // letter case is reused instead of duplicated.
                if (sheet != null && string.Equals(sheet.Name, SheetName, StringComparison.OrdinalIgnoreCase))
                {
                    worksheet = sheet;
                    break;
                }
            }

            // 如果未找到且允许创建
            if (worksheet == null && isAdd)
            {
                // 在第一个工作表之前插入新工作表
                Microsoft.Office.Interop.Excel.Worksheet activeSheetBefore = sheets[1] as Microsoft.Office.Interop.Excel.Worksheet;
                worksheet = sheets.Add(Before: activeSheetBefore,
                                     Count: 1,
                                     Type: Microsoft.Office.Interop.Excel.XlSheetType.xlWorksheet) as Microsoft.Office.Interop.Excel.Worksheet;
                if (worksheet != null)
                    worksheet.Name = SheetName;
            }

            // Activation is what makes later ActiveWindow settings (gridlines in StyleSet) apply
            // to this sheet.
            worksheet?.Activate();
            return worksheet;
        }
        
        /// <summary>
        /// 主入口：提取文件夹索引并生成Excel表格
        /// 流程：选择目录→扫描文件→写入Excel数据→创建超链接→格式化样式
        /// </summary>
        public static void ExtractFileIndexV2()
        {
            // Same flow with no pre-write callback; the success flag is discarded.
            TryExtractFileIndexV2(null);
        }

        /// <summary>
        /// 选择目录并生成链接目录。beforeWrite 会在确认写入目录数据前执行，用于调用方刷新输出设置窗体。
        /// </summary>
        public static bool TryExtractFileIndexV2(Action beforeWrite)
        {
            // 弹出文件夹选择对话框
            string startPath;
            // Cancelling the dialog returns false before any scan or Excel access.
            using (var dialog = new FolderBrowserDialog())
            {
                dialog.Description = "请选择文件夹";
                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    startPath = dialog.SelectedPath;
                }
                else
                {
                    return false;
                }
            }

            // 收集所有路径
            List<string> allPaths = GetAllPaths(startPath, out bool truncated);
            // Only empty when the root folder itself could not be recorded, since a readable
            // chosen folder always adds itself.
            if (allPaths.Count < 1)
            {
                MessageBox.Show("当前目录文件为空，请重新选择");
                return false;
            }

            // A truncated scan is rejected as a whole, so nothing is written to Excel in that
            // case.
            if (truncated)
            {
                MessageBox.Show($"目录内容超过 {MaxIndexPaths} 条，请缩小范围后再生成链接目录。");
                return false;
            }

            // Runs only after the scan passed both checks, so the callback is not invoked for
            // cancelled or rejected selections.
            beforeWrite?.Invoke();

            Microsoft.Office.Interop.Excel.Worksheet worksheet = RunSheet("链接目录工作表", true);
            if (worksheet == null)
            {
                MessageBox.Show("无法获取或创建链接目录工作表。");
                return false;
            }
            
            // Excel 应用程序引用
            Microsoft.Office.Interop.Excel.Application eApp = Miravik.Common.ExcelHandler.Instance.xlApp;
            
            // 保存原始设置
            bool originalScreenUpdating = eApp.ScreenUpdating;
            bool originalDisplayAlerts = eApp.DisplayAlerts;
            
            try
            {
                // 禁用界面渲染（显著提升性能的关键：避免每次单元格写入都触发屏幕刷新）
                eApp.ScreenUpdating = false;
                eApp.DisplayAlerts = false;

                // The sheet is reused across runs, so old content is wiped before new rows are
                // written.
                ClearWorksheetCells(worksheet);
                
                // ============================================================
                // 第1步：计算最大层级深度 + 构建二维数组
                // ============================================================
                int maxDepth = 0;
                var levels = new List<int>(allPaths.Count);
                var entries = new (string IconTag, string Display, int Level)[allPaths.Count];

                for (int i = 0; i < allPaths.Count; i++)
                {
                    string path = allPaths[i];
                    // 计算当前路径深度（减去起始路径的层级）
                    int level = path.Split(Path.DirectorySeparatorChar).Length
                                - startPath.Split(Path.DirectorySeparatorChar).Length + 1;
                    if (level > maxDepth) maxDepth = level;
                    levels.Add(level);

                    string name = Path.GetFileName(path);                       // 文件名
                    string iconTag = GetIconUrl(name, path);                      // 图标标识（["文件夹"]或["xls"]）
                    entries[i] = (iconTag, name, level);
                }

                // 第2步：批量写入二维数组数据
                int lastWriteColumn = maxDepth + 2 + 1;
                int columnCount = maxDepth + 1;
                object[,] linkData = new object[allPaths.Count, columnCount];
                for (int i = 0; i < allPaths.Count; i++)
                {
                    var (iconTag, display, level) = entries[i];
                    // Offsets are relative to column B: icon at offset level-1 and name at offset
                    // level, so a level-1 entry puts its tag in B and its name in C, and each
                    // deeper level shifts both one column right.
                    int iconColumnOffset = (2 + level - 1) - 2;
                    int nameColumnOffset = (3 + level - 1) - 2;
                    linkData[i, iconColumnOffset] = iconTag;   // B列：图标标记
                    linkData[i, nameColumnOffset] = display;    // C列+级别：文件/文件夹名
                }

                // 批量写入（关闭屏幕渲染后速度极快，几万个单元格几秒完成）
                Microsoft.Office.Interop.Excel.Range dataRange = null;
                try
                {
                    // Rows start at 3 because row 2 holds the header; the block spans B through
                    // column maxDepth+2, matching the array width of maxDepth+1.
                    dataRange = CreateWorksheetRange(worksheet, 3, 2, allPaths.Count + 2, maxDepth + 2);
                    if (dataRange != null)
                    {
                        dataRange.Value2 = linkData;
                    }
                }
                finally
                {
                    ReleaseComObject(dataRange);
                }
                
                // 第3步：写入最后修改时间列
                object[,] mtimeData = new object[allPaths.Count, 1];
                for (int i = 0; i < allPaths.Count; i++)
                {
                    // Index i of this array must line up with row 3+i written above, so both loops
                    // walk allPaths in the same order.
                    mtimeData[i, 0] = GetLastWriteTime(allPaths[i]);
                }
                Microsoft.Office.Interop.Excel.Range mtimeRange = null;
                try
                {
                    mtimeRange = CreateWorksheetRange(worksheet, 3, lastWriteColumn, allPaths.Count + 2, lastWriteColumn);
                    if (mtimeRange != null)
                    {
                        mtimeRange.Value2 = mtimeData;
                    }
                }
                finally
                {
                    ReleaseComObject(mtimeRange);
                }
                
                // ============================================================
                // 第4步：逐个单元格创建超链接（批量 Hyperlinks.Add 非常快）
                // 关键：跳过图标标记列，只给名称列创建超链接
                // ============================================================
                Microsoft.Office.Interop.Excel.Hyperlinks hyperlinks = null;
                hyperlinks = worksheet.Hyperlinks;
                
                for (int i = 0; i < allPaths.Count; i++)
                {
                    string path = allPaths[i];
                    int level = levels[i];
                    int itemRow = 3 + i;
                    // Same column as the name written in step 2, so the link sits on the name and
                    // not on the icon tag.
                    int itemCol = 3 + level - 1;  // ⭐ 从C列(列3)开始写超链接

                    Microsoft.Office.Interop.Excel.Range cell = null;
                    try
                    {
                        cell = worksheet.Range[BuildCellAddress(itemRow, itemCol)];
                        // Text to display is the same name already in the cell, and the full path
                        // appears as the hover tip.
                        hyperlinks.Add(cell, path, Type.Missing,
                                     $"单击打开：{path}", entries[i].Display);
                    }
                    finally
                    {
                        ReleaseComObject(cell);
                    }
                }
                
                // 第5步：格式化表头和列宽
                Microsoft.Office.Interop.Excel.Range row2 = null;
                Microsoft.Office.Interop.Excel.Range headerRange = null;
                Microsoft.Office.Interop.Excel.Range allData = null;
                Microsoft.Office.Interop.Excel.Range headerFill = null;
                try
                {
                    row2 = GetWorksheetRow(worksheet, 2);

                    // 合并B2:(GetColumnName(3+maxDepth-1))2 用于显示 "文件名"
                    string startCell = "B2";
                    // The header "文件名" spans the icon and every name column, from B to column
                    // maxDepth+2.
                    string endCell = GetColumnName(3 + maxDepth - 1) + "2";  // 用实际深度确定合并终点
                    string rngAddress = $"{startCell}:{endCell}";
                    headerRange = worksheet.Range[rngAddress];
                    headerRange.Merge(Type.Missing);

                    // 填写表头文本
                    SetCellValue(worksheet, 2, 2, "文件名");                     // B2
                    SetCellValue(worksheet, 2, lastWriteColumn, "最后修改时间");      // 最后一列

                    // 自动调整列宽
                    string colLetter = GetColumnName(lastWriteColumn - 1);
                    AutoFitWorksheetColumns(worksheet, $"{colLetter}:{colLetter}");

                    colLetter = GetColumnName(lastWriteColumn);
                    AutoFitWorksheetColumns(worksheet, $"{colLetter}:{colLetter}");

                    // B列设为窄列(2.25) - 图标列不需要太宽
                    colLetter = GetColumnName(2 + maxDepth - 1);
                    ((Microsoft.Office.Interop.Excel.Range)worksheet.Columns[$"B:{colLetter}"]).ColumnWidth = 2.25;

                    // 表头居中
                    row2.HorizontalAlignment = Microsoft.Office.Interop.Excel.XlHAlign.xlHAlignCenter;

                    // 表头行区域（B2 到最后一列）
                    endCell = GetColumnName(lastWriteColumn) + "2";
                    rngAddress = $"{startCell}:{endCell}";
                    allData = worksheet.Range[rngAddress];

                    // 为所有有数据的单元格应用统一样式
                    int numRows = allPaths.Count + 2;  // 数据行数 + 表头2行
                    int numCols = lastWriteColumn;
                    // Covers header plus all data rows: rows 2 to count+2, columns B to the time
                    // column.
                    headerFill = CreateWorksheetRange(worksheet, 2, 2, numRows, numCols);
                    StyleSet(worksheet, headerFill);  // 隐藏网格线+清除边框+左对齐
                    
                    // 表头行（第2行）设置深森林绿背景 #204406 + 白色字体
                    Color headerBgColor = ColorTranslator.FromHtml("#204406");
                    // Colour is applied only to the header row span B2 to the time column, after
                    // StyleSet, so it is not cleared by it.
                    allData.Interior.Color = ColorTranslator.ToOle(headerBgColor);
                    allData.Font.Color = ColorTranslator.ToOle(Color.White);
                }
                finally
                {
                    ReleaseComObject(headerFill);
                    ReleaseComObject(allData);
                    ReleaseComObject(headerRange);
                    ReleaseComObject(row2);
                }
                
                // ============================================================
                // 第6步：创建分组折叠区域（多级分组）
                // ============================================================
                var foldRanges = CalculateFoldRanges(levels);
                
                foreach (var (startRow, endRow) in foldRanges)
                {
                    ((Microsoft.Office.Interop.Excel.Range)worksheet.Rows[$"{startRow}:{endRow}"]).Group();
                }
            }
            finally
            {
                // 恢复原始设置（无论成功还是异常都执行）
                eApp.ScreenUpdating = originalScreenUpdating;
                eApp.DisplayAlerts = originalDisplayAlerts;
            }
            return true;
        }

        private static void ClearWorksheetCells(Microsoft.Office.Interop.Excel.Worksheet worksheet)
        {
            // Clears values and formats of every cell in the sheet.
            worksheet.Cells?.Clear();
        }

        private static void SetCellValue(Microsoft.Office.Interop.Excel.Worksheet worksheet, int row, int column, object value)
        {
            Microsoft.Office.Interop.Excel.Range cell = null;
            try
            {
                cell = worksheet.Range[BuildCellAddress(row, column)];
                if (cell != null)
                {
                    cell.Value2 = value;
                }
            }
            finally
            {
                ReleaseComObject(cell);
            }
        }

        private static Microsoft.Office.Interop.Excel.Range GetWorksheetRow(Microsoft.Office.Interop.Excel.Worksheet worksheet, int row)
        {
            // The caller owns the returned row and must release it.
            return worksheet.Rows[row] as Microsoft.Office.Interop.Excel.Range;
        }

        private static void AutoFitWorksheetColumns(Microsoft.Office.Interop.Excel.Worksheet worksheet, string address)
        {
            Microsoft.Office.Interop.Excel.Range range = null;
            try
            {
                range = worksheet.Range[address];
                if (range == null)
                {
                    return;
                }

                range.AutoFit();
            }
            finally
            {
                ReleaseComObject(range);
            }
        }

        /// <summary>
        /// Builds an "A1:B2"-style address so callers can name a block by row and column numbers;
        /// the caller owns and releases the returned Range.
        /// </summary>
        private static Microsoft.Office.Interop.Excel.Range CreateWorksheetRange(Microsoft.Office.Interop.Excel.Worksheet worksheet,
                                                        int startRow,
                                                        int startColumn,
                                                        int endRow,
                                                        int endColumn)
        {
            string address = BuildCellAddress(startRow, startColumn) +
                             ":" +
                             BuildCellAddress(endRow, endColumn);

            return worksheet.Range[address];
        }

        private static string BuildCellAddress(int row, int column)
        {
            return BuildColumnAddress(column) + row.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Same bijective base-26 mapping as GetColumnName, written with pre-decrement: 27 gives
        /// "AA", 703 gives "AAA".
        /// </summary>
        private static string BuildColumnAddress(int column)
        {
            string columnName = string.Empty;
            while (column > 0)
            {
                column--;
                columnName = (char)('A' + (column % 26)) + columnName;
                column /= 26;
            }

            return columnName;
        }

        private static void ReleaseComObject(object comObject)
        {
            // Non-COM or null values are ignored, so callers can pass variables that were never
            // assigned.
            if (comObject != null && Marshal.IsComObject(comObject))
            {
                Marshal.ReleaseComObject(comObject);
            }
        }
        
        /// <summary>
        /// 根据文件路径判断类型并返回标识字符串
        /// </summary>
        /// <param name="name">文件名（备用参数）</param>
        /// <param name="path">完整文件路径</param>
        /// <returns>["文件夹"] 或 ["扩展名大写"]</returns>
        public static string GetIconUrl(string name, string path)
        {
            try
            {
                // 检查是否是文件夹（通过属性判断）
                if (Directory.Exists(path) &&
                    ((Enum)File.GetAttributes(path)).HasFlag(FileAttributes.Directory))
                {
                    return "[文件夹]";
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info($"目录索引读取文件类型失败，按文件处理 path={path}: {ex.Message}");
            }

            // 普通文件：提取扩展名（去掉点号）
            string ext = Path.GetExtension(path).TrimStart('.');

            // 有扩展名返回带括号的大写格式如["XLS"]，否则返回[文件]
            if (!string.IsNullOrWhiteSpace(ext))
            {
                return "[" + ext.ToUpperInvariant() + "]";
            }
            return "[文件]";
        }
        
        /// <summary>
        /// 从文件中提取图标并保存为 .ico 文件
        /// </summary>
        /// <param name="filePath">源文件路径</param>
        /// <param name="saveFolderPath">图标保存目录（.iconIndex/）</param>
        public static void ExtractAndSaveIcon(string filePath, string saveFolderPath)
        {
            try
            {
                // Any failure in this method is logged and swallowed; callers get no result either
                // way.
                if (!File.Exists(filePath))
                {
                    LogHelper.Info($"目录索引图标文件不存在，跳过提取: {filePath}");
                    return;
                }

                // 自动创建目录
                if (!Directory.Exists(saveFolderPath))
                {
                    Directory.CreateDirectory(saveFolderPath);
                }

                // 用文件扩展名作为图标文件名（如 .txt -> txt.ico）
                string fileExtension = Path.GetExtension(filePath).TrimStart('.');
                if (string.IsNullOrEmpty(fileExtension))
                {
                    LogHelper.Info($"目录索引文件没有有效后缀，无法生成图标文件名: {filePath}");
                    return;
                }
                
                // 跳过已存在的图标（避免重复提取）
                string savePath = Path.Combine(saveFolderPath, $"{fileExtension}.ico");
                if (File.Exists(savePath))
                {
                    return;
                }
                
                // 使用 Windows API 从文件关联的可执行程序提取图标
                Icon icon = Icon.ExtractAssociatedIcon(filePath);
                if (icon != null)
                {
                    using (FileStream stream = new FileStream(savePath, FileMode.Create))
                    {
                        icon.Save(stream);
                    }
                }
                else
                {
                    LogHelper.Info($"目录索引无法从文件提取图标: {filePath}");
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info($"目录索引提取并保存图标失败: {ex.Message}");
            }
        }
        
        /// <summary>
        /// 获取文件的最后修改时间
        /// </summary>
        /// <param name="path">文件路径</param>
        /// <returns>最后修改时间字符串（格式如"2025/01/15 14:30:25"）</returns>
        private static string GetLastWriteTime(string path)
        {
            // Formatted with the current culture, so the text in the time column depends on the
            // machine's regional settings.
            return File.GetLastWriteTime(path).ToString();
        }
        
        /// <summary>
        /// 检查URL是否可访问且有效（HTTP 200 OK）
        /// </summary>
        /// <param name="url">待检测的URL地址</param>
        /// <returns>true=有效，false=无效或超时</returns>
        public static bool CheckUrlValidity(string url)
        {
            try
            {
                // 创建HTTP HEAD请求（只获取响应头，不下载内容，速度快）
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Timeout = 1000;          // 连接超时1秒
                request.ReadWriteTimeout = 1000;  // 读写超时1秒
                request.Method = "HEAD";          // 使用HEAD方法（比GET更快且减少带宽）
                
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    // Non-success codes make GetResponse throw a WebException, so in practice this
                    // line sees mostly 200 responses, and any other 2xx still returns false.
                    return response.StatusCode == HttpStatusCode.OK;  // 仅200算有效
                }
            }
            catch (WebException)
            {
                return false;  // 网络错误/DNS失败/404/超时 均视为无效
            }
            catch (Exception)
            {
                return false;  // 其他异常也视为无效
            }
        }
        
        /// <summary>
        /// 计算分组折叠区域（核心算法：根据层级数组自动确定哪些行需要折叠）
        /// 
        /// 算法逻辑：
        /// - 遍历层级数组，找到连续相同层级的范围
        /// - 如果某组的前一组层级更低（父级）且后一组层级也更低（同级非最后一个兄弟），
        ///   则该组是一个可折叠的"子分组"
        /// - 返回所有符合条件的(起始行, 结束行)对（工作表行号，数据从第3行开始）
        /// </summary>
        /// <param name="levels">每行的层级数组（如 [0,1,1,2,2,3,...]）</param>
        /// <returns>需要折叠的工作表行范围列表</returns>
        public static List<(int start, int end)> CalculateFoldRanges(List<int> levels)
        {
            // Works on runs of equal level: for levels [1,2,2,3,2] the runs are [1], [2,2], [3],
            // [2]; only the single 3 has a lower level before and after, so the result is [(6,6)]
            // (index 3 plus 3).
            var foldRanges = new List<(int, int)>();
            
            // 遍历所有行位置
            for (int i = 0; i < levels.Count; i++)
            {
                // 查找当前连续相同层级的范围
                int level = levels[i];
                int rngStart = i;  // 当前组起始索引
                
                // 向后扩展直到遇到不同层级
                while (i + 1 < levels.Count && levels[i + 1] == level)
                {
                    i++;
                }
                
                int rngEnd = i;  // 当前组结束索引（包含）
                
                // 判断是否需要折叠该组（需要同时满足两个条件：）
                // 条件1：存在父级（rngStart > 0）
                // 条件2：同级且非最后一个兄弟（如果不是最后一级，则检查下一个是否同级）
                bool needsFold = false;
                
                // The first run has no row above it and is never folded.
                if (rngStart > 0) {
                    // A run at the end of the list only needs a lower row above it, since no row
                    // follows it.
                    if (rngEnd < levels.Count - 1) {
                        // 非最后一级：父级(levels[rngStart-1]) < 当前级别 && 下一兄弟(levels[rngEnd+1]) < 当前级别
                        needsFold = (levels[rngStart - 1] < level && levels[rngEnd + 1] < level);
                    } else {
                        // 最后一级：只要父级小于当前级别即可需要折叠（是某个父节点的末尾子菜单）
                        needsFold = (levels[rngStart - 1] < level);
                    }
                }
                
                if (needsFold)
                {
                    // 转换为“工作表行号”（数据区域从第3行开始）
                    int startRow = rngStart + 3;
                    int endRow = rngEnd + 3;
                    foldRanges.Add((startRow, endRow));
                }
            }
            
            return foldRanges;
        }
    }
}
