using Miravik.Common;
using Miravik.Mix;
using Miravik.Mix.Common;
using Miravik.Mix.Controls;
using Miravik.Excel.Properties;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Miravik.Excel.Component
{
    using Excel = Microsoft.Office.Interop.Excel;

    public static partial class AutoOutlineHelper
    {
        /// <summary>
        /// 生成分组树
        /// </summary>
        private static object BuildOutlineTree(RangeSelectionInfo rangeInfo, AutoOutlineConfig config)
        {
            if (rangeInfo == null)
                return new { success = false, message = "请先选择有效范围" };

            var app = GetExcelApp();
            Excel.Range range = null;
            try
            {
                range = ResolveRange(app, rangeInfo);
                if (range == null)
                    return new { success = false, message = "无法定位操作范围" };
                var rangeError = ValidateOutlineRange(range);
                if (!string.IsNullOrEmpty(rangeError))
                    return new { success = false, message = rangeError };
                string sheetAccessMessage;
                if (!CanModifyWorksheet(range.Worksheet, out sheetAccessMessage))
                    return new { success = false, message = sheetAccessMessage };

                var rows = ReadRows(range, config);
                var buildResult = AutoOutlineRuleEngine.BuildTree(rows, config);
                return new
                {
                    success = buildResult.Success,
                    message = buildResult.Message,
                    nodes = buildResult.Nodes,
                    stats = new
                    {
                        rowCount = buildResult.RowCount,
                        headerRowCount = buildResult.HeaderRowCount,
                        detailRowCount = buildResult.DetailRowCount,
                        lowConfidenceCount = buildResult.LowConfidenceCount
                    },
                    needLargeRangeConfirm = rows.Count > LargeRangeConfirmThreshold
                };
            }
            finally
            {
                ReleaseComObject(range);
            }
        }

        /// <summary>
        /// 按树生成分组
        /// </summary>
        private static ApplyOutlineResult ApplyOutlineTree(RangeSelectionInfo rangeInfo, JToken payload)
        {
            if (rangeInfo == null)
                return ApplyOutlineResult.Fail("请先选择有效范围");

            var treeToken = payload["tree"];
            if (treeToken == null)
                return ApplyOutlineResult.Fail("分组树为空");

            var nodes = treeToken.ToObject<List<AutoOutlineTreeNode>>() ?? new List<AutoOutlineTreeNode>();
            var config = ParseConfig(payload);
            var validation = AutoOutlineRuleEngine.ValidateTree(nodes, config.MaxTreeDepth);
            if (!validation.Success)
                return ApplyOutlineResult.Fail(validation.Message);

            var app = GetExcelApp();
            var range = ResolveRange(app, rangeInfo);
            if (range == null)
                return ApplyOutlineResult.Fail("无法定位操作范围");
            var rangeError = ValidateOutlineRange(range);
            if (!string.IsNullOrEmpty(rangeError))
            {
                ReleaseComObject(range);
                return ApplyOutlineResult.Fail(rangeError);
            }

            Worksheet worksheet = range.Worksheet;
            string accessMessage;
            if (!CanModifyWorksheet(worksheet, out accessMessage))
            {
                ReleaseComObject(range);
                return ApplyOutlineResult.Fail(accessMessage);
            }

            var snapshot = CaptureExcelState(app);
            string undoToken = null;
            try
            {
                undoToken = BeginOutlineUndo(range, worksheet);
                SetExcelBatchState(app, "自动分组");
                if (worksheet != null)
                    SetSummaryRowAbove(worksheet);
                if (string.Equals(config.ApplyMode, "rebuild", StringComparison.OrdinalIgnoreCase))
                    ClearOutline(range);

                int groupCount = 0;
                foreach (var node in Flatten(nodes).OrderByDescending(n => n.Level).ThenBy(n => n.RowStart))
                {
                    if (node.IsManualDetail)
                        continue;
                    int detailFirstRow = node.RowStart + 1;
                    int detailLastRow = node.RowEnd;
                    if (detailLastRow >= detailFirstRow)
                    {
                        Excel.Range detailRange = null;
                        try
                        {
                            detailRange = worksheet.Range[detailFirstRow + ":" + detailLastRow];
                            detailRange.Rows.Group();
                        }
                        finally
                        {
                            ReleaseComObject(detailRange);
                        }
                        groupCount++;
                    }
                }

                if (config.ApplyShading)
                    ApplyOutlineLevelColors(range, nodes);

                UnDoManager.Commit(undoToken, "撤销 自动分组 操作");
                undoToken = null;
                return ApplyOutlineResult.Ok(string.Format("自动分组完成，共生成 {0} 个分组", groupCount), groupCount);
            }
            catch (Exception ex)
            {
                if (!string.IsNullOrEmpty(undoToken))
                    UnDoManager.Commit(undoToken, "撤销 未完成的自动分组 操作");
                LogHelper.Error("按树生成分组失败：" + ex.Message, ex);
                return ApplyOutlineResult.Fail("按树生成分组失败：" + ex.Message);
            }
            finally
            {
                RestoreExcelState(app, snapshot);
                ReleaseComObject(range);
            }
        }

        /// <summary>
        /// 清除当前范围分组
        /// </summary>
        private static ApplyOutlineResult ClearOutlineGroups(RangeSelectionInfo rangeInfo, AutoOutlineConfig config)
        {
            if (rangeInfo == null)
                return ApplyOutlineResult.Fail("请先选择有效范围");

            var app = GetExcelApp();
            var range = ResolveRange(app, rangeInfo);
            if (range == null)
                return ApplyOutlineResult.Fail("无法定位操作范围");
            var rangeError = ValidateOutlineRange(range);
            if (!string.IsNullOrEmpty(rangeError))
            {
                ReleaseComObject(range);
                return ApplyOutlineResult.Fail(rangeError);
            }

            Worksheet worksheet = range.Worksheet;
            string accessMessage;
            if (!CanModifyWorksheet(worksheet, out accessMessage))
            {
                ReleaseComObject(range);
                return ApplyOutlineResult.Fail(accessMessage);
            }

            var snapshot = CaptureExcelState(app);
            string undoToken = null;
            try
            {
                undoToken = BeginOutlineUndo(range, worksheet);
                SetExcelBatchState(app, "清除自动分组");
                ClearOutline(range);
                if (config != null && config.ClearShadingOnClear)
                    WithInterior(range, interior => interior.ColorIndex = XlColorIndex.xlColorIndexNone);
                UnDoManager.Commit(undoToken, "撤销 清除自动分组 操作");
                undoToken = null;
                return ApplyOutlineResult.Ok("", 0);
            }
            catch (Exception ex)
            {
                if (!string.IsNullOrEmpty(undoToken))
                    UnDoManager.Commit(undoToken, "撤销 未完成的清除自动分组 操作");
                LogHelper.Error("清除自动分组失败：" + ex.Message, ex);
                return ApplyOutlineResult.Fail("清除分组失败：" + ex.Message);
            }
            finally
            {
                RestoreExcelState(app, snapshot);
                ReleaseComObject(range);
            }
        }

        private static string BeginOutlineUndo(Excel.Range range, Excel.Worksheet worksheet)
        {
            if (range == null || worksheet == null)
                throw new InvalidOperationException("无法定位自动分组撤销范围");

            var token = UnDoManager.Begin("IxmeZo");
            UnDoManager.token = token;
            try
            {
                if (!UnDoManager.TrySnapshotWorksheetOutlineSettings(token, worksheet))
                    throw new InvalidOperationException("无法备份工作表概要设置");

                UnDoManager.SnapshotRange(token, worksheet.Name, range, UnDoOperationType.ModifyValue, null, false, false, false, false, false, true, false, false, true, false, true, false, false, false);

                string reason;
                if (!UnDoManager.CanRestoreExactly(token, out reason))
                    throw new InvalidOperationException("无法创建完整的自动分组撤销快照：" + reason);
                return token;
            }
            catch
            {
                UnDoManager.Abort(token);
                throw;
            }
        }

        private static void ApplyOutlineLevelColors(Excel.Range range, IEnumerable<AutoOutlineTreeNode> nodes)
        {
            if (range == null || nodes == null)
                return;
            Excel.Worksheet worksheet = range.Worksheet;
            if (worksheet == null)
                return;
            int firstColumn = range.Column;
            int lastColumn = firstColumn + range.Columns.Count - 1;
            int[] colors = LoadOutlineLevelColors();
            foreach (var node in Flatten(nodes))
            {
                if (node == null || node.IsManualDetail || node.RowStart <= 0)
                    continue;
                int color = colors[Math.Min(colors.Length - 1, Math.Max(0, node.Level - 1))];
                Excel.Range rowRange = null;
                try
                {
                    rowRange = CreateWorksheetRange(worksheet, node.RowStart, firstColumn, node.RowStart, lastColumn);
                    WithInterior(rowRange, interior => interior.Color = color);
                }
                finally
                {
                    ReleaseComObject(rowRange);
                }
            }
        }

        private static int[] LoadOutlineLevelColors()
        {
            return new[]
            {
                ReadOutlineColor("Level1Color", "226,239,218"),
                ReadOutlineColor("Level2Color", "221,235,247"),
                ReadOutlineColor("Level3Color", "255,242,204"),
                ReadOutlineColor("Level4Color", "242,220,219"),
                ReadOutlineColor("Level5Color", "234,229,244"),
                ReadOutlineColor("Level6Color", "217,234,211"),
                ReadOutlineColor("Level7Color", "252,228,214"),
                ReadOutlineColor("Level8Color", "226,239,218")
            };
        }

        private static int ReadOutlineColor(string key, string defaultRgb)
        {
            var raw = IniFunction.getString("AutoOutlineStyle", key, defaultRgb, ResolveIniFileName());
            var parts = (string.IsNullOrWhiteSpace(raw) ? defaultRgb : raw).Split(',');
            int r = ParseColorPart(parts, 0);
            int g = ParseColorPart(parts, 1);
            int b = ParseColorPart(parts, 2);
            return System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.FromArgb(r, g, b));
        }

        private static int ParseColorPart(string[] parts, int index)
        {
            if (parts == null || index < 0 || index >= parts.Length)
                return 255;
            int value;
            if (!int.TryParse(parts[index], out value))
                return 255;
            return Math.Max(0, Math.Min(255, value));
        }

        private static Excel.Range CreateWorksheetRange(Excel.Worksheet worksheet, int startRow, int startColumn, int endRow, int endColumn)
        {
            if (worksheet == null)
                return null;
            return worksheet.Range[BuildCellAddress(startRow, startColumn) + ":" + BuildCellAddress(endRow, endColumn)];
        }

        private static string BuildCellAddress(int row, int column)
        {
            return BuildColumnAddress(column) + row;
        }

        private static string BuildColumnAddress(int column)
        {
            if (column <= 0)
                throw new ArgumentOutOfRangeException("column");
            string result = string.Empty;
            while (column > 0)
            {
                column--;
                result = (char)('A' + (column % 26)) + result;
                column /= 26;
            }
            return result;
        }

        private static string ResolveIniFileName()
        {
            if (string.IsNullOrWhiteSpace(IniFunction.FileName))
                IniFunction.FileName = System.IO.Path.Combine(MiravikInfo.CurrentPath, "AppConfig.ini");
            return IniFunction.FileName;
        }

        private static List<AutoOutlineRowData> ReadRows(Excel.Range range, AutoOutlineConfig config)
        {
            var rows = new List<AutoOutlineRowData>();
            object values = range.Value2;
            Excel.Range rangeRows = null;
            Excel.Range rangeColumns = null;
            rangeRows = range.Rows;
            rangeColumns = range.Columns;
            int rowCount = ToIntDimension(
                GetDimensionCount(rangeRows, "读取区域行数", 0),
                "读取区域行数");
            int colCount = ToIntDimension(
                GetDimensionCount(rangeColumns, "读取区域列数", 0),
                "读取区域列数");
            int startRow = range.Row;
            int maxTextColumns = Math.Min(colCount, 8);
            bool skipHiddenRows = config != null && config.SkipHiddenRows;
            Excel.Worksheet worksheet = null;
            if (skipHiddenRows)
                worksheet = range.Worksheet;
            for (int r = 1; r <= rowCount; r++)
            {
                bool isHidden = false;
                if (skipHiddenRows)
                {
                    Excel.Range hiddenRow = worksheet == null
                        ? null
                        : GetWorksheetRow(worksheet, startRow + r - 1);
                    try
                    {
                        isHidden = hiddenRow == null || ReadComBool(hiddenRow.Hidden, true);
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Info("AutoOutline read row hidden state failed, skip this row: " + ex.Message);
                        isHidden = true;
                    }
                }
                var cells = new List<string>();
                for (int c = 1; c <= maxTextColumns; c++)
                {
                    object value = GetCellValue(values, r, c, rowCount, colCount);
                    cells.Add(Convert.ToString(value));
                }
                rows.Add(new AutoOutlineRowData
                {
                    RowIndex = startRow + r - 1,
                    SerialText = cells.Count > 0 ? cells[0] : string.Empty,
                    CodeText = cells.Count > 1 ? cells[1] : string.Empty,
                    ContentText = cells.Count > 2 ? cells[2] : string.Empty,
                    CellTexts = cells,
                    IsHidden = isHidden
                });
            }
            return rows;
        }

        private static object GetCellValue(object values, int row, int column, int rowCount, int colCount)
        {
            if (column > colCount)
                return null;
            var arr = values as object[,];
            if (arr != null)
                return arr[row, column];
            if (rowCount == 1 && column == 1)
                return values;
            return null;
        }

        private static void ClearOutline(Excel.Range range)
        {
            for (int i = 0; i < 8; i++)
            {
                try
                {
                    range.EntireRow.Ungroup();
                }
                catch (Exception ex)
                {
                    LogHelper.Info("AutoOutline ungroup iteration stopped: " + ex.Message);
                    break;
                }
            }
        }

        private static IEnumerable<AutoOutlineTreeNode> Flatten(IEnumerable<AutoOutlineTreeNode> nodes)
        {
            foreach (var node in nodes ?? Enumerable.Empty<AutoOutlineTreeNode>())
            {
                yield return node;
                foreach (var child in Flatten(node.Children))
                    yield return child;
            }
        }
    }
}
