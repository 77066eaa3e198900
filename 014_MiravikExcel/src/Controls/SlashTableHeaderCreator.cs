/*
 * Builds a slash (diagonal) table header in a single Excel cell, driven by messages from an HTML
 * panel hosted in a WebViewUserControl. The panel sends "Apply" or "Clear" with a JSON payload.
 * Each handler is moved onto the Excel STA dispatcher thread, checks the selection, opens an undo
 * session that snapshots the cell and the worksheet's shapes, then either writes padded title text
 * and draws line shapes, or deletes the shapes over the cell and clears it. Every handler path
 * both pushes a "SlashTableHeaderCreatorResponse" message to the panel and returns the same result
 * as a JToken.
 */
using Miravik.Common;
using Miravik.Mix.Common;
using Miravik.Mix;
using Miravik.Mix.Controls;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Miravik.Excel.Controls
{
    using Excel = global::Microsoft.Office.Interop.Excel;

    /// <summary>
    /// SheetName数据模型
    /// 包含工作表名称和索引信息
    /// </summary>
    public class SheetNameDto
    {
        /// <summary>
        /// 构造函数
        /// 初始化名称和索引属性
        /// </summary>
        /// <param name="name">工作表名称</param>
        /// <param name="index">工作表索引</param>
        public SheetNameDto(string name, int index)
        {
            Name = name;
            Index = index;
        }

        /// <summary>
        /// 工作表名称
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 工作表索引
        /// </summary>
        public int Index { get; set; }
    }

    /// <summary>
    /// Static helpers and message handlers behind the slash-header panel; the class holds no state,
    /// and all Excel work goes through the undo session opened per request.
    /// </summary>
    internal class SlashTableHeaderCreator
    {
        /// <summary>
        /// Returns the range's A1 address with "$" removed, so "$B$3" becomes "B3", ready to be
        /// joined into "B3:D5". If Excel's address call throws or yields null, it rebuilds the
        /// address from Row and Column. If that also throws, it returns the fallback, with null
        /// treated as empty.
        /// </summary>
        private static string GetSafeRangeAddress(Excel.Range range, string fallback = "")
        {
            if (range == null)
            {
                // A null fallback is turned into an empty string, so callers can test the result
                // with IsNullOrWhiteSpace.
                return fallback ?? string.Empty;
            }

            try
            {
                object address = range.get_Address(
                    System.Type.Missing,
                    System.Type.Missing,
                    Excel.XlReferenceStyle.xlA1,
                    System.Type.Missing,
                    System.Type.Missing);
                if (address != null)
                {
                    return Convert.ToString(address).Replace("$", string.Empty);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info("斜线表头获取区域地址失败，使用行列兜底: " + ex.Message);
            }

            try
            {
                // Only reached when get_Address threw or returned null.
                return BuildCellAddress(range.Row, range.Column);
            }
            catch
            {
                return fallback ?? string.Empty;
            }
        }

        /// <summary>
        /// Joins column letters and the 1-based row number written with invariant digits, e.g. row
        /// 3, column 2 gives "B3".
        /// </summary>
        private static string BuildCellAddress(int row, int column)
        {
            return BuildColumnAddress(column) + row.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Turns a 1-based column number into bijective base-26 letters. Zero or negative input
        /// returns an empty string.
        /// </summary>
        private static string BuildColumnAddress(int column)
        {
            var text = string.Empty;
            while (column > 0)
            {
                // The decrement makes 1 map to 'A' and 26 map to 'Z' with no zero digit. Trace for
                // 28: 27 gives 'B', and 27/26 = 1; then 0 gives 'A', so the result is "AB".
                column--;
                text = ((char)('A' + (column % 26))).ToString() + text;
                column /= 26;
            }

            return text;
        }

        /// <summary>
        /// Reads an integer option from the payload and clamps it to [minValue, maxValue]. A
        /// missing, null or unparsable token, or any exception, gives defaultValue, which is then
        /// clamped too. For example "12" gives 12, and "abc" gives the default.
        /// </summary>
        private static int ReadInt(JToken payload, string name, int defaultValue, int minValue, int maxValue)
        {
            var value = defaultValue;

            try
            {
                var token = payload != null ? payload[name] : null;
                if (token != null && token.Type != JTokenType.Null)
                {
                    if (!int.TryParse(Convert.ToString(token, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
                    {
                        // int.TryParse writes 0 into value on failure, so the default has to be
                        // restored here.
                        value = defaultValue;
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info($"斜线表头读取参数失败，使用默认值。参数: {name}, 默认值: {defaultValue}, 错误: {ex.Message}");
                value = defaultValue;
            }

            if (value < minValue)
            {
                return minValue;
            }

            if (value > maxValue)
            {
                return maxValue;
            }

            return value;
        }

        /// <summary>
        /// Unlike ReadInt, this tells "absent" apart from "bad". A missing or null option returns
        /// true with the default, while an unparsable value or an exception returns false.
        /// ValidateData uses the false result to reject the payload.
        /// </summary>
        private static bool TryReadInt(JToken payload, string name, int defaultValue, out int value)
        {
            value = defaultValue;

            try
            {
                var token = payload != null ? payload[name] : null;
                if (token == null || token.Type == JTokenType.Null)
                {
                    return true;
                }

                // On parse failure, value comes back as 0, not the default, so callers must check
                // the return value first.
                return int.TryParse(Convert.ToString(token, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
            }
            catch (Exception ex)
            {
                LogHelper.Info("SlashTableHeaderCreator read int option failed. option=" + name + ", error=" + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Turns the cell's ColumnWidth into a space count used to shift the first title lines, as
        /// round(width / 9.5 + extra). For example, width 22 with extra 2.3 gives 2.316 + 2.3,
        /// which rounds to 5. Width 32 with extra 0 gives 3.37, which rounds to 3. Results at or
        /// below 0 become 0, and huge values are capped at int.MaxValue before the cast.
        /// </summary>
        private static int CalculatePositionOffset(Excel.Range selection, double extra)
        {
            try
            {
                var result = Math.Round((Convert.ToDouble(selection.ColumnWidth, CultureInfo.InvariantCulture) / 9.5) + extra, 0);
                if (result <= 0)
                {
                    return 0;
                }

                if (result >= int.MaxValue)
                {
                    return int.MaxValue;
                }

                return (int)result;
            }
            catch (Exception ex)
            {
                LogHelper.Info("斜线表头计算标题位置失败，使用默认偏移。错误: " + ex.Message);
                // If ColumnWidth cannot be read, it falls back to the rounded extra alone, so 2.3
                // gives 2 and 0 gives 0.
                return extra > 0 ? (int)Math.Round(extra, 0) : 0;
            }
        }

        /// <summary>
        /// Draws one solid straight line on the cell's worksheet. Coordinates are in points, as
        /// Excel's Shapes.AddLine expects. The shape and line-format COM wrappers are released in
        /// finally, even if styling fails.
        /// </summary>
        private static void AddLine(Excel.Range selection, double beginX, double beginY, double endX, double endY)
        {
            Excel.Shape shape = null;
            LineFormat line = null;
            try
            {
                // A worksheet that cannot be cast to _Worksheet yields no Shapes, which is
                // reported as an error rather than skipped.
                Excel.Shapes worksheetShapes = (selection.Worksheet as Excel._Worksheet)?.Shapes;
                if (worksheetShapes == null)
                {
                    throw new InvalidOperationException("无法获取斜线表头目标工作表的形状集合。");
                }

                shape = worksheetShapes.AddLine((float)beginX, (float)beginY, (float)endX, (float)endY);
                line = shape.Line;
                line.DashStyle = MsoLineDashStyle.msoLineSolid;
            }
            finally
            {
                ReleaseComObjectSafely(line);
                ReleaseComObjectSafely(shape);
            }
        }

        /// <summary>
        /// Returns the top-left cell when the selection is exactly one cell, otherwise null. A
        /// non-range selection, such as a selected shape, fails the cast and also gives null, so
        /// callers need only one null check.
        /// </summary>
        private static Excel.Range GetSingleSelectedCell(Excel.Application xlApp)
        {
            var selection = (xlApp?.Selection as Excel.Range);
            if (selection == null)
            {
                return null;
            }

            try
            {
                // GetRangeCellCount returns long.MaxValue when the size can't be read, so such a
                // selection also fails this test.
                if (GetRangeCellCount(selection) != 1)
                {
                    return null;
                }

                return selection.Cells[1, 1] as Excel.Range;
            }
            catch (Exception ex)
            {
                LogHelper.Info("斜线表头读取当前选区失败，按无效选区处理: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Records the target cell's current format state under the undo token. It does nothing for
        /// a null range or an empty token, and throws if the worksheet can't be resolved, which
        /// aborts the caller's operation through its catch.
        /// </summary>
        private static void SnapshotTargetRange(string undoToken, Excel.Range range)
        {
            if (range == null || string.IsNullOrEmpty(undoToken))
            {
                return;
            }

            Excel.Worksheet worksheet = null;
            worksheet = range.Worksheet;
            if (worksheet == null)
            {
                throw new InvalidOperationException("无法获取斜线表头目标单元格所在工作表。");
            }

            UnDoManager.SnapshotRange(undoToken, worksheet.Name, range, UnDoOperationType.Format);
        }

        /// <summary>
        /// Cell count of a range, or long.MaxValue for null or on error, so that a failure always
        /// reads as "too many cells" and never as a single cell.
        /// </summary>
        private static long GetRangeCellCount(Excel.Range range)
        {
            if (range == null)
            {
                return long.MaxValue;
            }

            try
            {
                return ExcelRangeMetrics.GetCellCount(range);
            }
            catch (Exception ex)
            {
                LogHelper.Info("SlashTableHeaderCreator.GetRangeCellCount 读取选区大小失败，按保护值处理: " + ex.Message);
                return long.MaxValue;
            }
        }

        /// <summary>
        /// Creates the panel control that loads ExcelHtml/SlashTableHeaderCreator.html from the
        /// add-in base directory as a file URI, and registers one async handler for every message
        /// from the page.
        /// </summary>
        internal static UserControl GetSlashTableHeaderCreator()
        {
            var htmlPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ExcelHtml", "SlashTableHeaderCreator.html");
            var uri = new Uri(htmlPath).AbsoluteUri;

            var form = new WebViewUserControl(uri);

            form.RegisterHandler(async (action, payload, id) =>
            {
                try
                {
                    // Any exception escaping a handler is logged and turned into a (false,
                    // message) result. It is sent to the page and also returned, so the page gets
                    // a reply on both channels.
                    return await HandleWebMessage(action, payload, id, form);
                }
                catch (Exception ex)
                {
                    LogHelper.Error("斜线表头操作失败: " + ex.Message, ex);
                    form.SendSafeMessage("SlashTableHeaderCreatorResponse", new z<bool, string>(false, ex.Message));
                    return JToken.FromObject(new z<bool, string>(false, ex.Message));
                }
            });

            return form;
        }

        /// <summary>
        /// Routes by action name. Only "Apply" and "Clear" are known; anything else throws, and the
        /// wrapper in GetSlashTableHeaderCreator reports it.
        /// </summary>
        private static async Task<JToken> HandleWebMessage(string action, JToken payload, string id, WebViewUserControl form)
        {
            switch (action)
            {
                case "Apply":
                    return await HandleApply(payload, form);
                case "Clear":
                    return await HandleClear(payload, form);
                default:
                    throw new Exception("未知操作: " + action);
            }
        }

        /// <summary>
        /// Moves the Apply work onto the Excel STA thread, because all Excel COM calls in the
        /// handler must run there.
        /// </summary>
        private static Task<JToken> HandleApply(JToken payload, WebViewUserControl form)
        {
            return RunOnExcelStaAsync(() =>
            {
                return HandleApplyOnSta(payload, form);
            });
        }

        /// <summary>
        /// Apply runs in this order: validate the payload, require a single selected cell, open an
        /// undo session, snapshot the cell and the sheet's shapes, and refuse to go on if the undo
        /// manager says the state can't be restored exactly. After that it draws the chosen style
        /// and commits. Each early exit aborts the session first, so no empty undo step is left
        /// behind.
        /// </summary>
        private static JToken HandleApplyOnSta(JToken payload, WebViewUserControl form)
        {
            string undoToken = null;
            Excel.Range selection = null;
            Excel.Worksheet worksheet = null;
            try
            {
                Excel.Application xlApp = ExcelHandler.Instance.xlApp;
                
                // Validation comes before the undo session opens, so a bad payload leaves no undo
                // state to clean up.
                if (!ValidateData(payload))
                {
                    InfoBox.ShowError("数据验证失败，请检查输入参数");
                    var invalidResult = new z<bool, string>(false, "数据验证失败");
                    form.SendSafeMessage("SlashTableHeaderCreatorResponse", invalidResult);
                    return JToken.FromObject(invalidResult);
                }

                selection = GetSingleSelectedCell(xlApp);
                if (selection == null)
                {
                    InfoBox.ShowWarning("只能选择一个单元格");
                    var singleCellResult = new z<bool, string>(false, "只能选择一个单元格");
                    form.SendSafeMessage("SlashTableHeaderCreatorResponse", singleCellResult);
                    return JToken.FromObject(singleCellResult);
                }

                undoToken = UnDoManager.Begin("IxmeZo");
                SnapshotTargetRange(undoToken, selection);
                worksheet = selection.Worksheet as Excel.Worksheet;
                // Shapes are snapshotted as well as the cell, because styles 1 and 2 add line
                // shapes to the worksheet, not just cell formatting.
                UnDoManager.SnapshotWorksheetShapes(undoToken, worksheet);
                string undoConstraint;
                if (!UnDoManager.CanRestoreExactly(undoToken, out undoConstraint))
                {
                    UnDoManager.Abort(undoToken);
                    undoToken = null;
                    InfoBox.ShowError("当前工作表状态无法完整撤销，已取消斜线表头创建。" + undoConstraint);
                    var notRevocableResult = new z<bool, string>(false, "当前工作表状态无法完整撤销");
                    form.SendSafeMessage("SlashTableHeaderCreatorResponse", notRevocableResult);
                    return JToken.FromObject(notRevocableResult);
                }

                // ValidateData has already limited style to 0..2 and lineHeight to 9 or 12, so the
                // full-int clamp range here has no effect.
                int style = ReadInt(payload, "style", 0, int.MinValue, int.MaxValue);
                int lineHeight = ReadInt(payload, "lineHeight", 9, int.MinValue, int.MaxValue);
                string title1 = payload["title1"]?.ToString() ?? "";
                string title2 = payload["title2"]?.ToString() ?? "";
                string title3 = payload["title3"]?.ToString() ?? "";

                switch (style)
                {
                    case 0:
                        CreateStyle0TableHeader(xlApp, selection, lineHeight, title1, title2);
                        break;
                    case 1:
                        CreateStyle1TableHeader(xlApp, selection, lineHeight, title1, title2, title3);
                        break;
                    case 2:
                        CreateStyle2TableHeader(xlApp, selection, lineHeight, title1, title2, title3);
                        break;
                    default:
                        // Aborted rather than committed because nothing was changed yet. This
                        // branch is only reached if validation and this switch disagree.
                        UnDoManager.Abort(undoToken);
                        undoToken = null;
                        InfoBox.ShowError("不支持的样式类型");
                        var unsupportedStyleResult = new z<bool, string>(false, "不支持的样式类型");
                        form.SendSafeMessage("SlashTableHeaderCreatorResponse", unsupportedStyleResult);
                        return JToken.FromObject(unsupportedStyleResult);
                }

                UnDoManager.Commit(undoToken, "撤销 斜线表头创建 操作");
                // Cleared so the catch block below does not commit the same session a second time.
                undoToken = null;
                LogHelper.Info($"成功创建样式{style + 1}的斜线表头");
                InfoBox.ShowInfo($"斜线表头创建成功！样式：{style + 1}");

                var successResult = new z<bool, string>(true, "斜线表头创建成功");
                form.SendSafeMessage("SlashTableHeaderCreatorResponse", successResult);
                return JToken.FromObject(successResult);
            }
            catch (Exception ex)
            {
                // On failure after Begin, the session is still committed under an "unfinished"
                // label. Any partial formatting or shapes already applied are then recorded as one
                // undoable step.
                if (!string.IsNullOrEmpty(undoToken))
                {
                    UnDoManager.Commit(undoToken, "撤销 未完成的斜线表头创建 操作");
                }
                LogHelper.Error("创建斜线表头时发生错误: " + ex.Message, ex);
                InfoBox.ShowError("创建斜线表头失败：" + ex.Message);

                var errorResult = new z<bool, string>(false, ex.Message);
                form.SendSafeMessage("SlashTableHeaderCreatorResponse", errorResult);
                return JToken.FromObject(errorResult);
            }
        }

        private static Task<JToken> HandleClear(JToken payload, WebViewUserControl form)
        {
            return RunOnExcelStaAsync(() =>
            {
                return HandleClearOnSta(payload, form);
            });
        }

        /// <summary>
        /// Clear follows the same undo steps as Apply. It then deletes every shape on the active
        /// sheet whose covered cell block overlaps the selected cell, clears the cell's contents
        /// and formats, and autofits its row.
        /// </summary>
        private static JToken HandleClearOnSta(JToken payload, WebViewUserControl form)
        {
            string undoToken = null;
            Excel.Range selection = null;
            Excel.Worksheet worksheet = null;
            try
            {
                Excel.Application xlApp = ExcelHandler.Instance.xlApp;

                selection = GetSingleSelectedCell(xlApp);
                if (selection == null)
                {
                    InfoBox.ShowWarning("只能选择一个单元格");
                    var singleCellResult = new z<bool, string>(false, "只能选择一个单元格");
                    form.SendSafeMessage("SlashTableHeaderCreatorResponse", singleCellResult);
                    return JToken.FromObject(singleCellResult);
                }

                undoToken = UnDoManager.Begin("IxmeZo");
                SnapshotTargetRange(undoToken, selection);
                worksheet = selection.Worksheet as Excel.Worksheet;
                UnDoManager.SnapshotWorksheetShapes(undoToken, worksheet);
                string undoConstraint;
                if (!UnDoManager.CanRestoreExactly(undoToken, out undoConstraint))
                {
                    UnDoManager.Abort(undoToken);
                    undoToken = null;
                    InfoBox.ShowError("当前工作表状态无法完整撤销，已取消斜线表头清除。" + undoConstraint);
                    var notRevocableResult = new z<bool, string>(false, "当前工作表状态无法完整撤销");
                    form.SendSafeMessage("SlashTableHeaderCreatorResponse", notRevocableResult);
                    return JToken.FromObject(notRevocableResult);
                }

                // Matching shapes are collected first and deleted after the loop. Deleting inside
                // the 1-based index loop would shift later indexes and skip shapes.
                var shapesToDelete = new List<Excel.Shape>();
                Excel.Worksheet activeWorksheet = null;
                Excel.Shapes worksheetShapes = null;
                try
                {
                    activeWorksheet = xlApp.ActiveSheet as Excel.Worksheet;
                    worksheetShapes = activeWorksheet?.Shapes;
                    // A sheet with no Shapes collection counts as zero shapes, so the loop is
                    // skipped and only the cell is cleared.
                    var shapeCount = worksheetShapes?.Count ?? 0;
                    for (var i = 1; i <= shapeCount; i++)
                    {
                        Excel.Shape shape = null;
                        Excel.Range topLeftCell = null;
                        Excel.Range bottomRightCell = null;
                        Excel.Range shapeInfo = null;
                        Excel.Range intersection = null;
                        var keep = false;
                        try
                        {
                            shape = worksheetShapes.Item(i);
                            topLeftCell = shape.TopLeftCell;
                            bottomRightCell = shape.BottomRightCell;
                            var topLeftAddress = GetSafeRangeAddress(topLeftCell);
                            var bottomRightAddress = GetSafeRangeAddress(bottomRightCell);
                            if (string.IsNullOrWhiteSpace(topLeftAddress) || string.IsNullOrWhiteSpace(bottomRightAddress))
                            {
                                // Shapes whose anchor cells can't be resolved are left alone;
                                // continue still runs the finally block, which releases them.
                                continue;
                            }

                            // Builds the block of cells the shape spans, such as "B3:D5", from its
                            // top-left and bottom-right anchor cells.
                            shapeInfo = activeWorksheet.get_Range(topLeftAddress + ":" + bottomRightAddress);
                            // Excel's Intersect returns null when the two ranges don't overlap, so
                            // any overlap at all marks the shape for deletion.
                            intersection = xlApp.Intersect(shapeInfo, selection);
                            if (intersection != null)
                            {
                                shapesToDelete.Add(shape);
                                // Kept shapes skip release here because the list still needs them
                                // for Delete. They are released in the outer finally instead.
                                keep = true;
                            }
                        }
                        finally
                        {
                            ReleaseComObjectSafely(intersection);
                            ReleaseComObjectSafely(shapeInfo);
                            if (shape != null && !keep)
                            {
                                ReleaseComObjectSafely(shape);
                            }
                        }
                    }

                    foreach (var shape in shapesToDelete)
                    {
                        try
                        {
                            shape.Delete();
                        }
                        catch (Exception ex)
                        {
                            // A failed delete is logged and the loop moves on, so one stubborn
                            // shape doesn't stop the rest or the cell clearing.
                            LogHelper.Error("删除斜线表头形状失败: " + ex.Message, ex);
                        }
                    }
                }
                finally
                {
                    foreach (var shape in shapesToDelete)
                    {
                        ReleaseComObjectSafely(shape);
                    }
                }

                // Clear removes both the header text and its formatting. AutoFit then lets the row
                // height set by Apply shrink back to fit the cleared row.
                selection.Clear();
                selection.EntireRow.AutoFit();

                UnDoManager.Commit(undoToken, "撤销 斜线表头清除 操作");
                undoToken = null;
                LogHelper.Info("成功清除斜线表头");
                InfoBox.ShowInfo("斜线表头清除成功！");

                var successResult = new z<bool, string>(true, "斜线表头清除成功");
                form.SendSafeMessage("SlashTableHeaderCreatorResponse", successResult);
                return JToken.FromObject(successResult);
            }
            catch (Exception ex)
            {
                if (!string.IsNullOrEmpty(undoToken))
                {
                    UnDoManager.Commit(undoToken, "撤销 未完成的斜线表头清除 操作");
                }
                LogHelper.Error("清除斜线表头时发生错误: " + ex.Message, ex);
                InfoBox.ShowError("清除斜线表头失败：" + ex.Message);

                var errorResult = new z<bool, string>(false, ex.Message);
                form.SendSafeMessage("SlashTableHeaderCreatorResponse", errorResult);
                return JToken.FromObject(errorResult);
            }
        }

        /// <summary>
        /// Accepts the payload only when title1 and title2 are non-empty, style parses to 0, 1 or 2
        /// (default 0), and lineHeight parses to 9 or 12 (default 9). Styles 1 and 2 also need a
        /// non-empty title3. For example, style 1 with lineHeight 12 and no title3 is rejected. Any
        /// exception counts as invalid.
        /// </summary>
        private static bool ValidateData(JToken payload)
        {
            try
            {
                if (payload == null)
                {
                    return false;
                }

                var title1 = payload["title1"]?.ToString();
                var title2 = payload["title2"]?.ToString();
                if (string.IsNullOrEmpty(title1) || string.IsNullOrEmpty(title2))
                {
                    return false;
                }

                int style;
                if (!TryReadInt(payload, "style", 0, out style))
                {
                    return false;
                }

                if (style < 0 || style > 2)
                {
                    return false;
                }

                int lineHeight;
                if (!TryReadInt(payload, "lineHeight", 9, out lineHeight))
                {
                    return false;
                }
                switch (lineHeight)
                {
                    case 9:
                    case 12:
                        if (style > 0)
                        {
                            var title3 = payload["title3"]?.ToString();
                            if (string.IsNullOrEmpty(title3))
                            {
                                return false;
                            }
                        }
                        break;
                    default:
                        return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Info("斜线表头参数校验失败: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Runs the Excel work on the STA dispatcher. If the caller is already on that thread, it
        /// runs inline and wraps the result in a completed task; otherwise it is queued with
        /// InvokeAsync.
        /// </summary>
        private static Task<JToken> RunOnExcelStaAsync(Func<JToken> action)
        {
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }


            var dispatcher = ExcelStaDispatcher.Instance;
            if (dispatcher.IsOnDispatcherThread)
            {
                return Task.FromResult(action());
            }

            return dispatcher.InvokeAsync(action);
        }

        /// <summary>
        /// Style 0 uses two titles split by the cell's built-in diagonal-down border, from top-left
        /// to bottom-right. title1 is indented on the first line toward the upper-right, and title2
        /// sits at the left of the second line. Font size and row height follow lineHeight, and a
        /// title1 longer than 4 characters gets a wider column.
        /// </summary>
        private static void CreateStyle0TableHeader(Excel.Application xlApp, Excel.Range selection, int lineHeight, string title1, string title2)
        {
            selection.WrapText = true;
            selection.HorizontalAlignment = XlHAlign.xlHAlignLeft;
            selection.VerticalAlignment = XlVAlign.xlVAlignTop;
            selection.Borders[XlBordersIndex.xlDiagonalDown].LineStyle = XlLineStyle.xlContinuous;
            selection.Borders.LineStyle = XlLineStyle.xlContinuous;

            if (title1.Length <= 4)
            {
                if (lineHeight == 12)
                {
                    selection.Font.Size = 12;
                    selection.RowHeight = 36.75;
                    selection.ColumnWidth = 14;
                }
                else if (lineHeight == 9)
                {
                    selection.Font.Size = 9;
                    selection.RowHeight = 24;
                    selection.ColumnWidth = 10;
                }
            }
            else
            {
                if (lineHeight == 12)
                {
                    selection.Font.Size = 12;
                    selection.RowHeight = 36.75;
                    selection.ColumnWidth = 18;
                }
                else if (lineHeight == 9)
                {
                    selection.Font.Size = 9;
                    selection.RowHeight = 24;
                    selection.ColumnWidth = 12;
                }
            }

            if (title1.Length <= 2 || title1.Length == 5)
            {
                // " ".PadLeft(n) yields max(n, 1) spaces, so PadLeft(0) still leaves one leading
                // space. A title1 of length 2 gets 12 spaces; length 3 or 4 gets 10; length 5 gets
                // 12; length 6 or more gets 10.
                selection.Value = " ".PadLeft(12) + title1 + "\r\n" + " ".PadLeft(0) + title2;
            }
            else
            {
                selection.Value = " ".PadLeft(10) + title1 + "\r\n" + " ".PadLeft(0) + title2;
            }
        }

        /// <summary>
        /// Style 1 uses three titles: title1 at the top right, title2 in the middle, and title3 at
        /// the bottom left. It sets the column width first, so the position offset is computed from
        /// the new width, then writes the padded text and draws two line shapes that meet at the
        /// bottom-right corner.
        /// </summary>
        private static void CreateStyle1TableHeader(Excel.Application xlApp, Excel.Range selection, int lineHeight, string title1, string title2, string title3)
        {
            if (lineHeight == 12)
            {
                selection.ColumnWidth = 32;
            }
            else if (lineHeight == 9)
            {
                selection.ColumnWidth = 22;
            }

            int count = CalculatePositionOffset(selection, lineHeight == 12 ? 0 : 2.3);

            selection.WrapText = true;
            selection.HorizontalAlignment = XlHAlign.xlHAlignLeft;
            selection.VerticalAlignment = XlVAlign.xlVAlignCenter;
            selection.Borders.LineStyle = XlLineStyle.xlContinuous;

            if (lineHeight == 12)
            {
                selection.Font.Size = 12;
                selection.RowHeight = 42;
                // With lineHeight 12, width 32 gives count 3, so title1 is preceded by 41 spaces
                // and title2 by 3/2 + 18 = 19 spaces, using integer division.
                selection.Value = " ".PadLeft(count + 38) + title1 + "\r\n" + " ".PadLeft(count / 2 + 18) + title2 + "\r\n" + title3;
            }
            else if (lineHeight == 9)
            {
                selection.Font.Size = 9;
                selection.RowHeight = 36;
                // With lineHeight 9, width 22 gives count 5, so title1 is preceded by 38 spaces
                // and title2 by 5/5 + 18 = 19 spaces.
                selection.Value = " ".PadLeft(count + 33) + title1 + "\r\n" + " ".PadLeft(count / 5 + 18) + title2 + "\r\n" + title3;
            }

            // The lines are drawn after RowHeight and ColumnWidth are set, so Left, Top, Width and
            // Height reflect the final cell size. This one runs from the middle of the left edge
            // to the bottom-right corner.
            AddLine(selection, selection.Left, selection.Top + selection.Height / 2.0, selection.Left + selection.Width, selection.Top + selection.Height);
            // The second line runs from the top edge, 5 points left of centre, to the same
            // bottom-right corner.
            AddLine(selection, selection.Left + selection.Width / 2.0 - 5, selection.Top, selection.Left + selection.Width, selection.Top + selection.Height);
        }

        /// <summary>
        /// Style 2 also uses three titles, but its lines fan out from the top-left corner: one to
        /// the middle of the right edge, one to the middle of the bottom edge. The text is padded
        /// with fixed space counts for each lineHeight.
        /// </summary>
        private static void CreateStyle2TableHeader(Excel.Application xlApp, Excel.Range selection, int lineHeight, string title1, string title2, string title3)
        {
            if (lineHeight == 12)
            {
                selection.ColumnWidth = 27;
            }
            else if (lineHeight == 9)
            {
                selection.ColumnWidth = 22.5;
            }

            int count = CalculatePositionOffset(selection, lineHeight == 12 ? 0 : 2.3);

            selection.WrapText = true;
            selection.HorizontalAlignment = XlHAlign.xlHAlignLeft;
            selection.VerticalAlignment = XlVAlign.xlVAlignCenter;
            selection.Borders.LineStyle = XlLineStyle.xlContinuous;

            if (lineHeight == 12)
            {
                selection.Font.Size = 12;
                selection.RowHeight = 42;
                selection.Value = " ".PadLeft(34) + title1 + "\r\n" + " ".PadLeft(19) + title2 + "\r\n" + title3;
            }
            else
            {
                selection.Font.Size = 9;
                selection.RowHeight = 36;
                // This branch covers every lineHeight other than 12; validation only lets 9 reach
                // it.
                selection.Value = " ".PadLeft(40) + title1 + "\r\n" + " ".PadLeft(21) + title2 + "\r\n" + title3;
            }

            // The 1-point offsets here and on the next line keep the two lines slightly apart near
            // the shared top-left corner.
            AddLine(selection, selection.Left, selection.Top + 1, selection.Left + selection.Width, selection.Top + selection.Height / 2.0 + 1);
            AddLine(selection, selection.Left - 1, selection.Top, selection.Left + selection.Width / 2.0 - 1, selection.Top + selection.Height);
        }

        /// <summary>
        /// Releases a runtime-callable wrapper if the object is a COM object. Null and non-COM
        /// objects are ignored, and any error from the release is swallowed, so calls from finally
        /// blocks never throw.
        /// </summary>
        private static void ReleaseComObjectSafely(object comObject)
        {
            if (comObject == null)
            {
                return;
            }

            try
            {
                if (Marshal.IsComObject(comObject))
                {
                    Marshal.ReleaseComObject(comObject);
                }
            }
            catch
            {
            }
        }
    }
}
