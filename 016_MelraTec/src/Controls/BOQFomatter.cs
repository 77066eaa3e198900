/*
 * Lets a WebView2 page drive a cleanup of bill-of-quantities codes on the active Excel or WPS
 * sheet. Page messages either load and save a style and column choice in application settings, or
 * run the formatting. Formatting runs through the Excel STA dispatcher when one exists. It reads
 * the visible cells of the selected column and expands relative codes that start with a dash into
 * full codes, using the last full code above them. Results are written as text into a column
 * chosen by the style, with an undo snapshot begun before any sheet change and committed after the
 * write.
 */
using Miravik.Common;
using Miravik.Controls;
using MelraTec.Common;
using Miravik.Mix;
using Miravik.Mix.Common;
using Miravik.Mix.Controls;
using MelraTec.Properties;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Application = Microsoft.Office.Interop.Excel.Application;
using DataTable = System.Data.DataTable;

namespace MelraTec.Controls
{
    public static class BOQFomatter
    {
        /// <summary>
        /// Only a logging threshold: a selection with more rows than this is still processed row by
        /// row, and a note is written to the log.
        /// </summary>
        private const long MaxFormatCells = 200000L;
        /// <summary>
        /// Takes the leading code of a cell: an optional dash, then letter or digit groups joined
        /// by single dashes. It is anchored at the start, so trailing text after the code is
        /// dropped.
        /// </summary>
        private static readonly Regex CodeTokenRegex = new Regex("^-?[0-9A-Za-z]+(?:-[0-9A-Za-z]+)*", RegexOptions.Compiled);
        /// <summary>
        /// A segment made only of ASCII letters, such as "A" or "bc"; such a segment marks the
        /// lettered sub-level inside a code.
        /// </summary>
        private static readonly Regex LetterPartRegex = new Regex("^[A-Za-z]+$", RegexOptions.Compiled);

        #region Form Handling
        /// <summary>
        /// 弹出清单编号整理窗体（WebView2 HTML/JS UI）。
        /// 保存/读取配置 + Excel 整理，前端所有操作走 chrome.webview.postMessage。
        /// </summary>
        public static WebViewUserControl ShowForm()
        {
            WebViewUserControl form = CreateForm();
            RegisterMessageHandlers(form);
            return form;
        }

        private static WebViewUserControl CreateForm()
        {
            // The page is loaded from a CostHtml folder under the application base directory, so
            // the HTML has to be deployed there.
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CostHtml", "BOQFomatter.html");
            return new WebViewUserControl(path) { Text = "清单整理 - 易造价" };
        }

        private static void RegisterMessageHandlers(WebViewUserControl form)
        {
            // Every page request goes through HandleWebMessage. For LoadConfig and FormatBoq the
            // result is also pushed as a separate ConfigLoaded or FormatBoqResponse message, and
            // in every case it is returned as the reply to the request.
            form.RegisterHandler(async (action, payload, id) =>
            {
                JToken resultToken = await HandleWebMessage(action, payload);
                if (action == "LoadConfig")
                {
                    form.SendSafeMessage("ConfigLoaded", resultToken);
                }
                else if (action == "FormatBoq")
                {
                    form.SendSafeMessage("FormatBoqResponse", resultToken);
                }
                return resultToken;
            });
        }

        /// <summary>
        /// Action names are matched exactly. Any other name throws, and that exception leaves this
        /// method for the registered handler.
        /// </summary>
        private static async Task<JToken> HandleWebMessage(string action, JToken payload)
        {
            switch (action)
            {
                case "LoadConfig":
                    return HandleLoadConfig();
                case "SaveConfig":
                    return HandleSaveConfig(payload as JObject);
                case "FormatBoq":
                    return await HandleFormatBoq(payload as JObject);
                default:
                    throw new Exception("未知操作: " + action);
            }
        }

        private static JToken HandleLoadConfig()
        {
            try
            {
                BOQFormatConfigDto config = LoadConfigInternal();
                // Only Style and Column are sent back, wrapped as an ok flag plus a config object.
                return JToken.FromObject(new { ok = true, config = new { style = config.Style, column = config.Column } });
            }
            catch (Exception ex)
            {
                // A failure here is not reported to the page as an error: the page gets ok=true
                // with the defaults, style 1 and an empty column.
                LogHelper.Info("清单编号整理加载配置失败: " + ex.Message);
                return JToken.FromObject(new { ok = true, config = new { style = 1, column = "" } });
            }
        }

        private static BOQFormatConfigDto LoadConfigInternal()
        {
            // Blank settings text, unparsable JSON and a JSON null all end in a new DTO with Style
            // 1 and an empty Column.
            string configText = Properties.Settings.Default.BOQFormatConfig ?? "";
            if (!string.IsNullOrWhiteSpace(configText))
            {
                try
                {
                    var config = JsonConvert.DeserializeObject<BOQFormatConfigDto>(configText);
                    if (config != null)
                        return config;
                }
                catch (Exception ex)
                {
                    LogHelper.Info("清单编号整理配置解析失败，使用默认值: " + ex.Message);
                }
            }
            return new BOQFormatConfigDto();
        }

        private static JToken HandleSaveConfig(JObject payload)
        {
            try
            {
                // Missing fields, or a null payload, are saved as style 1 and an empty column. A
                // style value that cannot convert to int throws and comes back as ok=false with
                // the exception message.
                var config = new BOQFormatConfigDto
                {
                    Style = payload?["style"]?.ToObject<int?>() ?? 1,
                    Column = payload?["column"]?.ToString() ?? ""
                };

                // Settings hold the DTO as one JSON string, the same form LoadConfigInternal
                // parses.
                Properties.Settings.Default.BOQFormatConfig = JsonConvert.SerializeObject(config);
                Properties.Settings.Default.Save();
                return JToken.FromObject(new { ok = true });
            }
            catch (Exception ex)
            {
                LogHelper.Info("清单编号整理保存配置失败: " + ex.Message);
                return JToken.FromObject(new { ok = false, msg = ex.Message });
            }
        }

        private static async Task<JToken> HandleFormatBoq(JObject payload)
        {
            // Same defaults as SaveConfig. The column letters are trimmed here and only used when
            // the style falls through to the default branch of the style switch.
            int style = payload?["style"]?.ToObject<int?>() ?? 1;
            string column = payload?["column"]?.ToString()?.Trim() ?? "";
            // FormatBoqOnSta catches its own exceptions, so failures inside the formatting arrive
            // as a FormatResult rather than as a faulted task.
            FormatResult result = await RunOnExcelStaAsync(() => FormatBoqOnSta(style, column)).ConfigureAwait(false);
            // Success shows an info box and failure a warning box; a failure with an empty message
            // shows nothing. The page gets ok and msg either way.
            if (result.Success)
                InfoBox.ShowInfo(result.Message);
            else if (!string.IsNullOrEmpty(result.Message))
                InfoBox.ShowWarning(result.Message);
            return JToken.FromObject(new { ok = result.Success, msg = result.Message });
        }
        #endregion

        #region Formatting
        /// <summary>
        /// Does the whole sheet operation in one pass: resolve the application, sheet and
        /// selection; clip the selection to the used range; read and rebuild the codes; pick or
        /// insert the output column; snapshot for undo; then write. Early exits return Fail with a
        /// user message. Every exit after a column has been inserted commits the undo token first.
        /// </summary>
        private static FormatResult FormatBoqOnSta(int style, string inputColumn)
        {
            Application excelApp = null;
            bool fromRot = false;
            Range selectedRange = null;
            Range firstDataCell = null;
            Range writeTarget = null;
            Worksheet worksheet = null;
            Range originalSelection = null;
            string undoToken = null;

            try
            {
                // fromRot is filled by GetApplication and handed unchanged to ReleaseApplication
                // in the finally block, which runs on every path, early returns included.
                excelApp = ExcelApplicationResolver.GetApplication(out fromRot);
                if (excelApp == null)
                    return FormatResult.Fail("未找到当前Excel/WPS应用。");

                originalSelection = excelApp.Selection as Range;
                LogHelper.Info($"清单编号整理：开始执行，style={style}，selection={SafeAddress(originalSelection)}");
                if (originalSelection == null)
                    return FormatResult.Fail("请先选择需要整理的清单编号区域。");

                Workbook activeWorkbook = excelApp.ActiveWorkbook as Workbook;
                worksheet = activeWorkbook?.ActiveSheet as Worksheet;
                if (worksheet == null)
                    return FormatResult.Fail("未找到当前工作表。");

                var selectedDims = GetRangeDimensions(originalSelection);
                int rawSelectionRows = selectedDims.rowCount;
                if (rawSelectionRows <= 0)
                    return FormatResult.Fail("请先选择需要整理的清单编号区域。");
                // A wider selection is still accepted; only its leftmost column,
                // originalSelection.Column, is read and used.
                if (selectedDims.colCount != 1)
                    LogHelper.Info($"清单编号整理：选区列宽为 {selectedDims.colCount}（非 1，WPS 下常见于列顶部有跨列合并单元格），按最左列 {SafeAddress(originalSelection)} 处理。");

                int selectionColumn = originalSelection.Column;
                Range usedRange = worksheet.UsedRange;
                var used = GetRangeDimensions(usedRange);
                int usedFirstRow = usedRange.Row;
                int usedLastRow = usedFirstRow + used.rowCount - 1;
                // Clipping to the used range keeps a whole-column selection from walking the full
                // sheet. Selecting A1:A1048576 with data in rows 3 to 120 reads only rows 3 to
                // 120. A selection wholly outside the used range gives top greater than bottom and
                // fails.
                int formatTopRow = Math.Max(originalSelection.Row, usedFirstRow);
                int formatBottomRow = Math.Min(originalSelection.Row + rawSelectionRows - 1, usedLastRow);
                if (formatTopRow > formatBottomRow)
                    return FormatResult.Fail("请先选择需要整理的清单编号区域。");

                long requestedCellCount = (long)formatBottomRow - formatTopRow + 1L;
                if (requestedCellCount > MaxFormatCells)
                    LogHelper.Info($"清单编号整理选区包含 {requestedCellCount:N0} 行，超过提示阈值 {MaxFormatCells:N0}，将继续逐行处理。");

                selectedRange = CreateWorksheetRange(worksheet, formatTopRow, selectionColumn, formatBottomRow, selectionColumn);
                int dataStartRow;
                // dataStartRow receives the first visible row, and results are written starting
                // from that row, one row per value read.
                var sourceValues = ReadColumnValues(worksheet, selectionColumn, formatTopRow, formatBottomRow, out dataStartRow);
                if (sourceValues.Count <= 0)
                {
                    LogHelper.Info($"清单编号整理未执行：可用单元格数量为 0，selection={SafeAddress(originalSelection)}, range={SafeAddress(selectedRange)}");
                    return FormatResult.Fail("未能识别到有效的清单编号单元格，请重新选择需要整理的区域。");
                }
                var outputArray = BuildFormattedNumbers(sourceValues);

                firstDataCell = worksheet.Cells[dataStartRow, selectionColumn] as Range;
                if (firstDataCell == null)
                    return FormatResult.Fail("未找到选区起始单元格。");

                int targetColumn = 1;
                string modeName;
                // Style picks the output column. Style 1 inserts a column at the source, so the
                // source moves right and the result sits left of it. Style 2 inserts right of the
                // source. Style 3 writes into the existing left neighbour, inserting as in style 1
                // only when the source is column A. Style 4 overwrites the right neighbour. Any
                // other value uses the letters sent from the page.
                switch (style)
                {
                    case 1:
                        {
                            int insertAtColumn = firstDataCell.Column;
                            string objectName;
                            // The structure snapshot is begun before InsertColumn so the insert
                            // itself is covered. A null token means exact restore is not possible,
                            // and nothing on the sheet has been changed yet.
                            undoToken = BeginInsertColumnUndo(worksheet, insertAtColumn, out objectName);
                            if (undoToken == null)
                                return FormatResult.Fail(objectName);
                            InsertColumn(worksheet, insertAtColumn, XlDirection.xlToLeft, XlInsertFormatOrigin.xlFormatFromLeftOrAbove);
                            targetColumn = insertAtColumn;
                            modeName = "Style1-左侧新增列";
                            break;
                        }
                    case 2:
                        {
                            string objectName;
                            undoToken = BeginInsertColumnUndo(worksheet, firstDataCell.Column + 1, out objectName);
                            if (undoToken == null)
                                return FormatResult.Fail(objectName);
                            InsertColumn(worksheet, firstDataCell.Column + 1, XlDirection.xlToRight, XlInsertFormatOrigin.xlFormatFromRightOrBelow);
                            targetColumn = firstDataCell.Column + 1;
                            modeName = "Style2-右侧新增列";
                            break;
                        }
                    case 3:
                        if (selectionColumn == 1)
                        {
                            string objectName;
                            int insertAtColumn = firstDataCell.Column;
                            undoToken = BeginInsertColumnUndo(worksheet, insertAtColumn, out objectName);
                            if (undoToken == null)
                                return FormatResult.Fail(objectName);
                            InsertColumn(worksheet, insertAtColumn, XlDirection.xlToLeft, XlInsertFormatOrigin.xlFormatFromLeftOrAbove);
                            targetColumn = insertAtColumn;
                        }
                        else
                        {
                            // With no insert, undoToken stays null, and a range snapshot of the
                            // output cells is taken further down instead.
                            targetColumn = firstDataCell.Column - 1;
                        }
                        modeName = "Style3-左侧";
                        break;
                    case 4:
                        targetColumn = firstDataCell.Column + 1;
                        modeName = "Style4-右侧";
                        break;
                    default:
                        {
                            // Zero is the only value rejected here; the check against the sheet
                            // width happens later in CanWriteResult.
                            int customColumn = ExcelDataRender.System26ToNumber(inputColumn);
                            if (customColumn == 0)
                                return FormatResult.Fail("输入的列名不合法");
                            targetColumn = customColumn;
                            modeName = $"Style5-指定字母列({inputColumn})";
                            break;
                        }
                }

                LogHelper.Info($"清单编号整理：模式={modeName}，firstCell={SafeAddress(firstDataCell)}，目标列={targetColumn}，结果行数={outputArray.GetLength(0)}");
                int writeStartRow = firstDataCell.Row;
                // Checked after any insert. On failure, the token already begun for the insert is
                // committed under the unfinished-operation label before returning.
                if (!CanWriteResult(worksheet, writeStartRow, targetColumn, outputArray.GetLength(0)))
                {
                    if (!string.IsNullOrEmpty(undoToken))
                    {
                        UnDoManager.Commit(undoToken, "撤销 未完成的清单编号整理 操作");
                        undoToken = null;
                    }
                    return FormatResult.Fail("输出区域超出工作表范围，请调整选择区域或输出列。");
                }
                writeTarget = CreateWorksheetRange(worksheet, writeStartRow, targetColumn, writeStartRow + outputArray.GetLength(0) - 1, targetColumn);

                // Only styles that inserted nothing reach this branch with no token. The snapshot
                // covers exactly the cells about to be written, and the operation is cancelled
                // before any write if CanRestoreExactly reports that they cannot be restored
                // exactly.
                if (string.IsNullOrEmpty(undoToken))
                {
                    undoToken = UnDoManager.Begin("MelraTec");
                    UnDoManager.token = undoToken;
                    UnDoManager.SnapshotRange(undoToken, worksheet.Name, writeTarget, UnDoOperationType.SetActiveCell, null,
                        false, true, true, true, true, true, false, false, false, true, true, false, false, false);
                    string undoSupportReason;
                    if (!UnDoManager.CanRestoreExactly(undoToken, out undoSupportReason))
                    {
                        UnDoManager.Abort(undoToken);
                        undoToken = null;
                        return FormatResult.Fail("无法建立完整撤销快照，操作已取消：" + undoSupportReason);
                    }
                }

                LogHelper.Info($"清单编号整理：写入 outputRange={SafeAddress(writeTarget)}");
                // 编号按文本写入，否则 "020101" 这样的一段编号会被表格转成数字 20101。
                writeTarget.NumberFormat = "@";
                // Value2 receives the whole n-by-1 array in one call rather than cell by cell.
                writeTarget.Value2 = outputArray;
                UnDoManager.Commit(undoToken, "撤销 清单编号整理 操作");
                // Clearing the token after Commit keeps the catch block from committing it a
                // second time.
                undoToken = null;
                return FormatResult.Ok($"已整理 {outputArray.GetLength(0)} 条清单编号。");
            }
            catch (Exception ex)
            {
                // If the failure came after a snapshot was begun, the token is committed under the
                // unfinished-operation label instead of being left open.
                if (!string.IsNullOrEmpty(undoToken))
                    UnDoManager.Commit(undoToken, "撤销 未完成的清单编号整理 操作");
                LogHelper.Error($"清单编号整理执行失败: {ex.Message}", ex);
                return FormatResult.Fail(ex.Message);
            }
            finally
            {
                ExcelApplicationResolver.ReleaseApplication(excelApp, fromRot);
            }
        }

        /// <summary>
        /// Walks the column one cell at a time so hidden rows are skipped; a row whose hidden state
        /// cannot be read counts as visible. If every row is hidden, the list is empty and
        /// firstDataRow stays at topRow.
        /// </summary>
        private static List<string> ReadColumnValues(Worksheet worksheet, int column, int topRow, int bottomRow, out int firstDataRow)
        {
            var values = new List<string>();
            firstDataRow = topRow;
            bool firstFound = false;

            for (int rowIndex = topRow; rowIndex <= bottomRow; rowIndex++)
            {
                Range rowCell = worksheet.Cells[rowIndex, column] as Range;
                if (rowCell == null)
                    continue;

                bool isHidden = false;
                try
                {
                    isHidden = Convert.ToBoolean(rowCell.EntireRow.Hidden); // WPS EntireRow.Hidden 是 object，显式 bool 转换避免隐式转换失败
                }
                catch (Exception ex)
                {
                    LogHelper.Info($"清单编号整理读取第 {rowIndex} 行隐藏状态失败，按可见处理: {ex.Message}");
                }

                if (isHidden)
                    continue;

                if (!firstFound)
                {
                    firstDataRow = rowIndex;
                    firstFound = true;
                }

                // Empty cells give empty strings, which BuildFormattedNumbers later writes back as
                // blanks.
                values.Add(Convert.ToString(rowCell.Value2) ?? string.Empty);
            }

            return values;
        }

        /// <summary>
        /// A null range gives (0, 0). Counts go through GetWorksheetDimensionCount with its
        /// fallbacks and are clamped to int by SafeDimensionToInt.
        /// </summary>
        private static (int rowCount, int colCount) GetRangeDimensions(Range range)
        {
            Range rowRange = null;
            Range colRange = null;

            rowRange = range != null ? range.Rows : null;
            colRange = range != null ? range.Columns : null;

            return (
                rowRange == null ? 0 : SafeDimensionToInt(GetWorksheetDimensionCount(rowRange, "区域行")),
                colRange == null ? 0 : SafeDimensionToInt(GetWorksheetDimensionCount(colRange, "区域列"))
            );
        }

        /// <summary>
        /// Clamps a count into int range: 0 or below becomes 0, and anything above int.MaxValue
        /// becomes int.MaxValue. A failed count, which arrives as 0, therefore reads as an empty
        /// range.
        /// </summary>
        private static int SafeDimensionToInt(long value)
        {
            if (value <= 0L)
                return 0;
            if (value > int.MaxValue)
                return int.MaxValue;
            return Convert.ToInt32(value);
        }

        private static Range CreateWorksheetRange(Worksheet worksheet, int startRow, int startColumn, int endRow, int endColumn)
        {
            // Builds an A1 address with invariant digits; for example, rows 3 to 120 of column 28
            // give "AB3:AB120".
            string address = GetColumnLetters(startColumn)
                           + startRow.ToString(CultureInfo.InvariantCulture)
                           + ":"
                           + GetColumnLetters(endColumn)
                           + endRow.ToString(CultureInfo.InvariantCulture);
            return worksheet.get_Range(address, Type.Missing);
        }

        /// <summary>
        /// Bijective base-26 conversion: subtracting 1 before each digit makes 26 map to "Z". Trace
        /// for 28: 27 % 26 = 1 gives "B" and 27 / 26 = 1; then 0 % 26 gives "A", so the result is
        /// "AB". Zero or negative input returns an empty string.
        /// </summary>
        private static string GetColumnLetters(int column)
        {
            string result = string.Empty;
            while (column > 0)
            {
                column -= 1;
                result = ((char)('A' + (column % 26))).ToString() + result;
                column /= 26;
            }
            return result;
        }

        /// <summary>
        /// Produces one output row per input value, in the same order. Three pieces of context
        /// carry down the list: the chapter, its numeric suffix and the current lettered base. Full
        /// codes reset them, and relative codes read them.
        /// </summary>
        private static object[,] BuildFormattedNumbers(List<string> sourceValues)
        {
            var outputArray = new object[sourceValues.Count, 1];
            string chapterCode = string.Empty;
            string itemSuffix = string.Empty;
            string currentLetterBase = string.Empty;

            for (int i = 0; i < sourceValues.Count; i++)
            {
                string fullCode = ExtractCodeToken(sourceValues[i]);
                // Cells with no code token become empty strings and leave the context unchanged.
                if (string.IsNullOrEmpty(fullCode))
                {
                    outputArray[i, 0] = string.Empty;
                    continue;
                }

                // Only a lettered relative code moves the letter base, so a following "-1"
                // attaches under the new letter. With chapter "010101", suffix "-2" and base
                // "010101-2-A": "-B" completes to "010101-2-B" and the base becomes "010101-2-B".
                // A later "-1" then gives "010101-2-B-1".
                if (fullCode.StartsWith("-"))
                {
                    string completedCode = CompleteRelativeCode(fullCode, chapterCode, itemSuffix, currentLetterBase);
                    outputArray[i, 0] = completedCode;
                    if (IsLetterRelativeCode(fullCode) && !string.IsNullOrEmpty(completedCode))
                        currentLetterBase = ExtractLetterBase(completedCode);
                }
                else
                {
                    outputArray[i, 0] = fullCode;
                    UpdateContext(fullCode, ref chapterCode, ref itemSuffix, ref currentLetterBase);
                }
            }

            return outputArray;
        }

        private static string ExtractCodeToken(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            // Full-width, en-dash, em-dash and small hyphen variants are folded to ASCII '-'
            // first, so the regex and the later Split('-') see a single separator.
            string normalized = value.Trim()
                .Replace('－', '-')
                .Replace('–', '-')
                .Replace('—', '-')
                .Replace('﹣', '-');

            // The anchored match keeps only the leading code: "010101001 excavation" gives
            // "010101001". Text that begins with anything other than a letter, digit or dash gives
            // an empty string.
            Match match = CodeTokenRegex.Match(normalized);
            if (!match.Success)
                return string.Empty;

            return match.Value;
        }

        /// <summary>
        /// Trace for "010101-2-A-3": the chapter is "010101". "2" is numeric, so the suffix is
        /// "-2". "A" is letters, so the base becomes "010101-2-A" and the scan stops, ignoring
        /// "-3". A single-segment code sets the chapter and clears the base but leaves itemSuffix
        /// as it was.
        /// </summary>
        private static void UpdateContext(string fullCode, ref string chapterCode, ref string itemSuffix, ref string currentLetterBase)
        {
            string[] parts = fullCode.Split('-');
            if (parts.Length == 0)
                return;

            chapterCode = parts[0];
            currentLetterBase = string.Empty;
            if (parts.Length == 1)
                return;

            var numericParts = new List<string>();
            for (int i = 1; i < parts.Length; i++)
            {
                if (IsLetterPart(parts[i]))
                {
                    currentLetterBase = string.Join("-", parts, 0, i + 1);
                    break;
                }

                numericParts.Add(parts[i]);
            }

            itemSuffix = numericParts.Count == 0 ? string.Empty : "-" + string.Join("-", numericParts.ToArray());
        }

        /// <summary>
        /// With no chapter yet, the token is returned as typed, so "-1" stays "-1". A lettered
        /// token always hangs off chapter plus suffix. A numeric token hangs off the current letter
        /// base when there is one, and otherwise off chapter plus suffix: "010101" + "-2" + "-3"
        /// gives "010101-2-3".
        /// </summary>
        private static string CompleteRelativeCode(string token, string chapterCode, string itemSuffix, string currentLetterBase)
        {
            if (string.IsNullOrEmpty(chapterCode))
                return token;

            if (IsLetterRelativeCode(token))
                return chapterCode + itemSuffix + token;

            if (!string.IsNullOrEmpty(currentLetterBase))
                return currentLetterBase + token;

            return chapterCode + itemSuffix + token;
        }

        /// <summary>
        /// Checks the first segment after the leading dashes: "-A-1" checks "A" and counts as
        /// lettered, while "-1" checks "1" and does not.
        /// </summary>
        private static bool IsLetterRelativeCode(string token)
        {
            string withoutLeadingDash = token.TrimStart('-');
            int dashIndex = withoutLeadingDash.IndexOf("-");
            return IsLetterPart(dashIndex >= 0 ? withoutLeadingDash.Substring(0, dashIndex) : withoutLeadingDash);
        }

        private static bool IsLetterPart(string value)
        {
            return !string.IsNullOrEmpty(value) && LetterPartRegex.IsMatch(value);
        }

        /// <summary>
        /// Cuts a completed code after its first all-letter segment, so "010101-2-B-1" gives
        /// "010101-2-B". With no such segment, the whole code is returned.
        /// </summary>
        private static string ExtractLetterBase(string completedCode)
        {
            string[] parts = completedCode.Split('-');
            for (int i = 0; i < parts.Length; i++)
            {
                if (IsLetterPart(parts[i]))
                    return string.Join("-", parts, 0, i + 1);
            }

            return completedCode;
        }

        /// <summary>
        /// Sheet limits come from counting the Rows and Columns collections. If both counting
        /// methods fail, the limits are 0 and the write is refused. The arithmetic is done in long
        /// so that start plus count cannot overflow.
        /// </summary>
        private static bool CanWriteResult(Worksheet worksheet, int startRow, int column, int rowCount)
        {
            Range rows = null;
            Range columns = null;

            rows = worksheet.Rows;
            columns = worksheet.Columns;

            long worksheetRows = GetWorksheetDimensionCount(rows, "行");
            long worksheetColumns = GetWorksheetDimensionCount(columns, "列");
            long lastWriteRow = (long)startRow + (long)rowCount - 1L;
            return startRow >= 1
                && column >= 1
                && rowCount > 0
                && column <= worksheetColumns
                && lastWriteRow <= worksheetRows;
        }

        /// <summary>
        /// Tries ExcelWorksheetDimension.GetCount first, then the plain Count property as the WPS
        /// fallback. It returns 0 when both throw, which callers read as nothing writable.
        /// </summary>
        private static long GetWorksheetDimensionCount(Range dimensionRange, string dimensionName)
        {
            if (dimensionRange == null)
                return 0L;

            try
            {
                return ExcelWorksheetDimension.GetCount(dimensionRange, dimensionName);
            }
            catch (Exception ex)
            {
                LogHelper.Info("清单编号整理统计工作表" + dimensionName + "数 CountLarge失败，尝试WPS兼容Count: " + ex.Message);
            }

            try
            {
                return Convert.ToInt64(dimensionRange.Count);
            }
            catch (Exception ex)
            {
                LogHelper.Info("清单编号整理统计工作表" + dimensionName + "数失败，按不可写区域处理: " + ex.Message);
                return 0L;
            }
        }

        // COM 对象（Range/Worksheet）不重写 ToString()，直接调用会输出类型名而不是 Address，
        // 必须通过 get_Address 取得真实地址。
        private static string SafeAddress(Range range)
        {
            if (range == null) return "(null)";
            try
            {
                return range.get_Address(Type.Missing, Type.Missing, XlReferenceStyle.xlA1, Type.Missing, Type.Missing);
            }
            catch (Exception ex)
            {
                return "(读取Address失败: " + ex.Message + ")";
            }
        }

        /// <summary>
        /// Inserts a whole column at the given index, passing the direction and format-origin
        /// arguments through to Range.Insert. A missing column object throws, and FormatBoqOnSta's
        /// catch turns that into a failure message.
        /// </summary>
        private static void InsertColumn(
            Worksheet worksheet,
            int column,
            XlDirection direction,
            XlInsertFormatOrigin formatOrigin)
        {
            Range targetColumn = GetWorksheetColumn(worksheet, column);
            if (targetColumn == null)
                throw new InvalidOperationException("未找到需要插入的列。");

            targetColumn.Insert(direction, formatOrigin);
        }

        private static Range GetWorksheetColumn(Worksheet worksheet, int column)
        {
            return worksheet.Columns[column, Type.Missing] as Range;
        }

        /// <summary>
        /// 插入列整列撤销需要完整逆操作。该函数失败时返回 null。
        /// </summary>
        private static string BeginInsertColumnUndo(Worksheet worksheet, int column, out string failReason)
        {
            failReason = null;
            // The snapshot covers the structure of one column at the given index and must be taken
            // before the insert. When CanRestoreExactly refuses, the token is aborted and the
            // caller gets null plus the reason.
            string token = UnDoManager.Begin("MelraTec");
            UnDoManager.token = token;
            UnDoManager.SnapshotStructure(token, worksheet.Name, false, column, 1, true);
            string undoSupportReason;
            if (UnDoManager.CanRestoreExactly(token, out undoSupportReason))
                return token;

            UnDoManager.Abort(token);
            failReason = "无法建立完整撤销快照，操作已取消：" + undoSupportReason;
            return null;
        }

        /// <summary>
        /// Runs the operation on the Excel dispatcher thread: directly and synchronously when
        /// already on it, and through InvokeAsync otherwise. If obtaining the dispatcher instance
        /// throws InvalidOperationException, the operation runs on the calling thread instead.
        /// </summary>
        private static Task<T> RunOnExcelStaAsync<T>(Func<T> operation)
        {
            if (operation == null)
                throw new ArgumentNullException(nameof(operation));

            try
            {
                ExcelStaDispatcher dispatcher = ExcelStaDispatcher.Instance; // 可能抛 InvalidOperationException
                if (dispatcher.IsOnDispatcherThread)
                    return Task.FromResult(operation());

                return dispatcher.InvokeAsync(operation);
            }
            catch (InvalidOperationException ex)
            {
                LogHelper.Warning("ExcelStaDispatcher 未初始化，清单编号整理回退到当前线程: " + ex.Message);
                return Task.FromResult(operation());
            }
        }
        #endregion

        #region Inner class
        // 窗体持久化配置结构（序列化到 Settings.Default.BOQFormatConfig）
        private class BOQFormatConfigDto
        {
            /// <summary>
            /// These defaults match the ones used for missing page fields: style 1 and an empty
            /// column.
            /// </summary>
            public int Style { get; set; } = 1;
            public string Column { get; set; } = "";
        }

        /// <summary>
        /// Carries the outcome back from the dispatcher thread. Message is shown to the user on
        /// success and, when not empty, on failure.
        /// </summary>
        private class FormatResult
        {
            public bool Success;
            public string Message;

            public static FormatResult Fail(string message)
            {
                return new FormatResult { Success = false, Message = message };
            }

            public static FormatResult Ok(string message)
            {
                return new FormatResult { Success = true, Message = message };
            }
        }
        #endregion
    }
}
