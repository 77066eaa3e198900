/*
 * Runs a task-pane calculator that reads the current Word selection, pulls arithmetic expressions
 * out of mixed prose, evaluates each one through a hidden Excel worksheet and writes the results
 * back into the document. The web page talks to the handler registered in the pane factory. A
 * selection check returns the selected text. A calculation request runs on a background task: it
 * reads the selection on Word's STA thread, rewrites each found expression into an Excel formula,
 * computes it on Excel's STA thread, formats it and inserts it next to its source. Static fields
 * hold the four user settings and the reused Excel workbook and sheet, so every pane instance
 * shares them. The pane's close callback disposes the workbook, and the next calculation creates
 * it again.
 */
using System.Windows.Forms;
using Miravik.Mix;
using Miravik.Common;
using System.IO;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;
using Miravik.Mix.Controls;
using Miravik.Model;
using System.Text;
using Miravik.Mix.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using Miravik.Word.Common;

namespace Miravik.Word.Component
{
    using Word = Microsoft.Office.Interop.Word;
    using Excel = Microsoft.Office.Interop.Excel;

    /// <summary>
    /// Everything here is static, so settings and the Excel workbook survive between pane openings
    /// within the same process; only the nested result and helper types carry per-call data.
    /// </summary>
    public class ExpressionEvaluator
    {
        // 保存配置的变量
        private static int _decimalPlaces = 2;
        /// <summary>
        /// Together with _decimalPlaces these four fields mirror the persisted setting string
        /// "decimalPlaces;isPercentage;insertMode;insertPosition"; they start with the same values
        /// as the fallback string in LoadConfigFromSettings.
        /// </summary>
        private static bool _isPercentage = false;
        /// <summary>
        /// Compared against the literal "answer" and "replace" in ExecuteCalculationAsync; any
        /// value other than "answer" takes the bracketed "（expression=result）" path.
        /// </summary>
        private static string _insertMode = "replace";
        /// <summary>
        /// Compared against "before"; any other value, including "after", places results after the
        /// expression.
        /// </summary>
        private static string _insertPosition = "after";

        // Excel 复用（计算公式与 Excel 完全一致）
        private static Excel.Workbook _calcWorkbook;
        /// <summary>
        /// Worksheet whose cell A1 is overwritten for every evaluation; null until the first
        /// initialization and null again after the pane's close callback, which makes
        /// CalculateExpression create a new one.
        /// </summary>
        private static Excel.Worksheet _calcSheet;

        /// <summary>
        /// ReplaceOperators applies these longest key first, so the two-character 乘以 and 除以 are
        /// consumed before 乘 and 除 would leave a stray 以 behind. The root sign becomes the name
        /// sqrt and the superscripts become Excel powers, so "3²" turns into "3^2". The ordinal
        /// comparer keeps "X" and "x" as separate keys, both mapped to "*".
        /// </summary>
        private static readonly Dictionary<string, string> OperatorMap = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            {"加", "+"},
            {"减", "-"},
            {"乘", "*"},
            {"除", "/"},
            {"乘以", "*"},
            {"除以", "/"},
            {"＋", "+"},
            {"－", "-"},
            {"÷", "/"},
            {"X", "*"},
            {"x", "*"},
            {"×", "*"},
            {"√", "sqrt"},
            {"²", "^2"},
            {"³", "^3"}
        };

        /// <summary>
        /// Chinese names for sine, cosine and tangent mapped to the Excel function names;
        /// AddFunctionParentheses later adds the parentheses when a bare number follows, so "正弦30"
        /// ends as "sin(30)".
        /// </summary>
        private static readonly Dictionary<string, string> FunctionMap = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            {"正弦", "sin"},
            {"余弦", "cos"},
            {"正切", "tan"}
        };

        /// <summary>
        /// Matches a run of Chinese numeral characters in both the ordinary and the financial forms
        /// that is not directly preceded by 千, 百 or 十 and not directly followed by one of the
        /// listed unit characters; each match is handed to RMBHelper for conversion in
        /// ReplaceChineseNumbers.
        /// </summary>
        private static readonly Regex ChineseNumberPattern = new Regex(
            @"(?<![千百十])[零壹贰叁肆伍陆柒捌玖拾佰仟万亿兆一二三四五六七八九十百千]+(?![米克分]|升|秒|天|点|度)",
            RegexOptions.Compiled);

        /// <summary>
        /// Group 1 captures the number with an optional fraction and group 3 the degree sign or 度,
        /// so "30°" yields "30" and "1.5度" yields "1.5".
        /// </summary>
        private static readonly Regex DegreePattern = new Regex(
            @"(\d+(\.\d+)?)([°度])",
            RegexOptions.Compiled);

        /// <summary>
        /// One entry per selected table cell: DocumentStart is the cell range's start in the
        /// document, TextStart is the offset where the cell's text begins inside the '\n'-joined
        /// selection text, and Text is the cell text without its end markers.
        /// MapTableExpressionRanges uses the pair of offsets to turn text positions into document
        /// positions.
        /// </summary>
        private sealed class TableCellSelection
        {
            public int DocumentStart { get; set; }
            public int TextStart { get; set; }
            public string Text { get; set; }
        }

        /// <summary>
        /// Absolute document start and end of one expression found in table text, produced by
        /// MapTableExpressionRanges and used as the insertion anchors.
        /// </summary>
        private sealed class DocumentExpressionRange
        {
            public int DocumentStart { get; set; }
            public int DocumentEnd { get; set; }
        }

        /// <summary>
        /// Opens the pane docked on the right at the small size, passing the factory below as the
        /// way to build its content.
        /// </summary>
        public static void Show()
        {
            WindowTask.Show(
                "表达式计算器",
                () => ExpressionEvaluatorUserControl(),
                TaskPaneSizeType.sizeSmall,
                Microsoft.Office.Core.MsoCTPDockPosition.msoCTPDockPositionRight
            );
        }

        /// <summary>
        /// Builds the web view from ExpressionEvaluator.html in the WordHtml folder under
        /// MiravikInfo.CurrentPath, then wires the message handler, loads saved settings, starts
        /// warming up Excel, queues the initial state for when the page is ready and registers
        /// cleanup for closing. Settings must load before the ready action runs, because that
        /// action sends the static values to the page.
        /// </summary>
        private static System.Windows.Forms.UserControl ExpressionEvaluatorUserControl()
        {
            string htmlPath = Path.Combine(MiravikInfo.CurrentPath, "WordHtml", "ExpressionEvaluator.html");
            var form = new WebViewUserControl(htmlPath);

            // Every path returns null; replies reach the page only through SendSafeMessage, under
            // the action name with "Response" appended.
            form.RegisterHandler(async (action, payload, id) =>
            {
                try
                {
                    switch (action)
                    {
                        case "CheckSelection":
                            var selectionResult = await CheckSelection();
                            form.SendSafeMessage("CheckSelectionResponse", selectionResult.ToObject<object>());
                            return null;

                        case "ExecuteCalculation":
                            // The request returns at once and the result arrives later as
                            // "ExecuteCalculationResponse". The discarded task is not awaited;
                            // ExecuteCalculationAsync wraps its whole body in try/catch and
                            // reports failures itself.
                            _ = Task.Run(async () =>
                            {
                                await ExecuteCalculationAsync(form, payload);
                            });
                            return null;

                        default:
                            LogHelper.Warning($"未知操作: {action}");
                            // Throwing here routes unknown actions into the catch below, which
                            // answers the page with success false under the name
                            // "{action}Response".
                            throw new Exception($"未知操作: {action}");
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Error($"处理操作 {action} 时发生错误: {ex.Message}");
                    // The reply name is built from the action, so a failed "CheckSelection"
                    // answers as "CheckSelectionResponse", the name the page already listens for.
                    form.SendSafeMessage($"{action}Response", new
                    {
                        success = false,
                        message = ComInteropErrorHelper.ToFriendlyMessage(ex)
                    });
                    return null;
                }
            });

            LoadConfigFromSettings();

            // Excel is started hidden only when no ExcelStaHandler instance exists yet. The
            // one-sheet workbook is then added on Excel's STA thread; the null checks reuse any
            // workbook or sheet already present. Failures are only logged, since
            // CalculateExpression repeats the same initialization when the sheet is still null.
            var excelInitTask = Task.Run(() =>
            {
                try
                {
                    if (ExcelStaHandler.Instance == null)
                    {
                        var excelApp = new Excel.ApplicationClass { Visible = false };
                        ExcelStaHandler.Initialize(excelApp);
                    }

                    ExcelStaHandler.Instance.InvokeOnSTA(() =>
                    {
                        var calcApp = ExcelStaHandler.Instance.GetApplication();
                        if (_calcWorkbook == null)
                        {
                            _calcWorkbook = calcApp.Workbooks.Add(Excel.XlWBATemplate.xlWBATWorksheet);
                        }
                        if (_calcSheet == null)
                        {
                            _calcSheet = (Excel.Worksheet)_calcWorkbook.Sheets[1];
                        }
                    });
                }
                catch (Exception ex)
                {
                    LogHelper.Error($"初始化Excel计算对象失败: {ex.Message}", ex);
                }
            });

            form.AddOnReadyActionAsync(async (web) =>
            {
                try
                {
                    // WhenAny finishes with whichever task completes first, so a slow Excel start
                    // holds the page back at most five seconds while initialization keeps running;
                    // it also does not rethrow a fault from the init task.
                    await Task.WhenAny(excelInitTask, Task.Delay(5000));
                }
                catch (Exception ex)
                {
                    LogHelper.Error($"等待Excel对象初始化失败: {ex.Message}", ex);
                }

                // Both branches of the selectedText check send the same two messages, the
                // selection state and then the current settings as "ConfigLoaded".
                var selectionResult = await CheckSelection();
                if (selectionResult != null && selectionResult.Value<bool>("success"))
                {
                    var selectedText = selectionResult["selectedText"]?.ToString() ?? string.Empty;
                    if (!string.IsNullOrEmpty(selectedText))
                    {
                        // 有选中文本，发送选中文本
                        form.SendSafeMessage("CheckSelectionResponse", selectionResult.ToObject<object>());
                        // 发送配置
                        form.SendSafeMessage("ConfigLoaded", new
                        {
                            success = true,
                            config = new
                            {
                                decimalPlaces = _decimalPlaces,
                                isPercentage = _isPercentage,
                                insertMode = _insertMode,
                                insertPosition = _insertPosition
                            }
                        });
                    }
                    else
                    {
                        // 没有选中文本，发送选中文本信息
                        form.SendSafeMessage("CheckSelectionResponse", selectionResult.ToObject<object>());
                        // 发送配置
                        form.SendSafeMessage("ConfigLoaded", new
                        {
                            success = true,
                            config = new
                            {
                                decimalPlaces = _decimalPlaces,
                                isPercentage = _isPercentage,
                                insertMode = _insertMode,
                                insertPosition = _insertPosition
                            }
                        });
                    }
                }
                else
                {
                    // 检查失败，发送错误信息
                    if (selectionResult != null)
                    {
                        // The selection state is forwarded only when the check produced a result,
                        // but "ConfigLoaded" is sent in every case so the page always receives the
                        // settings.
                        form.SendSafeMessage("CheckSelectionResponse", selectionResult.ToObject<object>());
                    }
                    // 发送配置
                    form.SendSafeMessage("ConfigLoaded", new
                    {
                        success = true,
                        config = new
                        {
                            decimalPlaces = _decimalPlaces,
                            isPercentage = _isPercentage,
                            insertMode = _insertMode,
                            insertPosition = _insertPosition
                        }
                    });
                }
            });

            // Runs when the pane closes: media in the page is stopped, then on Excel's STA thread
            // the statics are cleared before the workbook is closed without saving and the COM
            // references are released. Clearing first means a later calculation sees null and
            // builds a fresh workbook. Each step has its own try so one failure does not skip the
            // rest, and the Excel application itself is not quit here.
            form.SetOnClosingCallback((webview) =>
            {
                WebViewJsToolkit.StopAllMediaAsync(webview);
                if (_calcWorkbook != null)
                {
                    try
                    {
                        ExcelStaHandler.Instance.InvokeOnSTA(() =>
                        {
                            Excel.Worksheet sheet = _calcSheet;
                            Excel.Workbook workbook = _calcWorkbook;
                            _calcWorkbook = null;
                            _calcSheet = null;
                            try { workbook.Close(false, Type.Missing, Type.Missing); } catch { }
                            try { if (sheet != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(sheet); } catch { }
                            try { if (workbook != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(workbook); } catch { }
                        });
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error($"关闭Excel计算Workbook失败: {ex.Message}", ex);
                    }
                }
            });

            return form;
        }

        private static void LoadConfigFromSettings()
        {
            try
            {
                // A null setting falls back to the default string, which gives 2 decimal places,
                // no percentage, "replace" and "after".
                string savedConfig = Properties.Settings.Default.ExpressionEvaluator ?? "2;false;replace;after";
                
                // Fields are positional. Each one overwrites its static only when its part exists
                // and parses or is non-blank, so "4;maybe" sets 4 decimal places and leaves the
                // other three unchanged. bool.TryParse accepts any casing of true and false.
                string[] parts = savedConfig.Split(';');
                
                if (parts.Length >= 1 && int.TryParse(parts[0].Trim(), out int decimalPlaces))
                {
                    _decimalPlaces = decimalPlaces;
                }
                
                if (parts.Length >= 2 && bool.TryParse(parts[1].Trim(), out bool isPercentage))
                {
                    _isPercentage = isPercentage;
                }
                
                if (parts.Length >= 3 && !string.IsNullOrWhiteSpace(parts[2].Trim()))
                {
                    _insertMode = parts[2].Trim();
                }
                
                if (parts.Length >= 4 && !string.IsNullOrWhiteSpace(parts[3].Trim()))
                {
                    _insertPosition = parts[3].Trim();
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"加载配置失败: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Copies the request's settings into the statics and persists them only when at least one
        /// value differs, so repeated calculations with unchanged settings do not rewrite the user
        /// settings.
        /// </summary>
        private static void UpdateConfigIfChanged(int decimalPlaces, bool isPercentage, string insertMode, string insertPosition)
        {
            bool configChanged = false;
            
            if (_decimalPlaces != decimalPlaces)
            {
                _decimalPlaces = decimalPlaces;
                configChanged = true;
            }
            
            if (_isPercentage != isPercentage)
            {
                _isPercentage = isPercentage;
                configChanged = true;
            }
            
            if (_insertMode != insertMode)
            {
                _insertMode = insertMode;
                configChanged = true;
            }
            
            if (_insertPosition != insertPosition)
            {
                _insertPosition = insertPosition;
                configChanged = true;
            }
            
            if (configChanged)
            {
                try
                {
                    // Saved in the same positional form LoadConfigFromSettings reads, with the
                    // bool lowercased: 3, true, "answer", "before" becomes "3;true;answer;before".
                    string configValue = $"{_decimalPlaces};{_isPercentage.ToString().ToLower()};{_insertMode};{_insertPosition}";
                    Miravik.Word.Properties.Settings.Default.ExpressionEvaluator = configValue;
                    Miravik.Word.Properties.Settings.Default.Save();
                    LogHelper.Info($"更新配置: {configValue}");
                }
                catch (Exception ex)
                {
                    LogHelper.Error($"保存配置失败: {ex.Message}", ex);
                }
            }
        }

        /// <summary>
        /// Runs on Word's STA thread and returns a JToken with success, hasText and selectedText,
        /// or success false with a message when no document is open. A selection of complete table
        /// cells is joined cell by cell with '\n'; otherwise the selection text is trimmed. Without
        /// a real selection the result is success true, hasText false and an empty text.
        /// </summary>
        private static async Task<JToken> CheckSelection()
        {
            return await WordStaHandler.Instance.InvokeOnSTAAsync(() =>
                {
                    var app = WordStaHandler.Instance.GetApplication();
                    if (app == null || app.ActiveDocument == null)
                    {
                        return JToken.FromObject(new
                        {
                            success = false,
                            message = "Word 应用程序或文档未初始化"
                        });
                    }

                    var selection = app.Selection;
                    string selectedText = string.Empty;
                    bool hasText = false;
                    
                    if (WordOperators.HasRealSelection(selection))
                    {
                        // The cell list is released in the finally below even when reading a
                        // cell's text throws, and each cell's range is released right after its
                        // text is read.
                        var tableCells = WordHelper.GetCompleteSelectedTableCells(selection);
                        try
                        {
                            if (tableCells.Count > 0)
                            {
                                var combined = new StringBuilder();
                                foreach (Word.Cell cell in tableCells)
                                {
                                    Word.Range cellRange = null;
                                    if (combined.Length > 0)
                                    {
                                        combined.Append('\n');
                                    }

                                    try
                                    {
                                        cellRange = cell.Range;
                                        // Word ends each cell's text with a paragraph mark and the
                                        // end-of-cell character '\x07'; trimming them keeps the
                                        // markers out of the joined text.
                                        combined.Append((cellRange.Text ?? string.Empty).TrimEnd('\r', '\x07', '\n'));
                                    }
                                    finally
                                    {
                                        try { if (cellRange != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(cellRange); } catch { }
                                    }
                                }

                                selectedText = combined.ToString().Trim();
                            }
                            else
                            {
                                selectedText = (selection.Text ?? string.Empty).Trim();
                            }
                        }
                        finally
                        {
                            WordHelper.ReleaseOwnedTableCells(tableCells);
                        }

                        hasText = !string.IsNullOrEmpty(selectedText);
                    }
                    
                    return JToken.FromObject(new
                    {
                        success = true,
                        hasText = hasText,
                        selectedText = selectedText
                    });
                });
        }

        /// <summary>
        /// Implements the whole calculation. It reads and checks the selection on Word's STA
        /// thread, handles a leading '=', persists the settings, and extracts and rewrites the
        /// expressions. It then maps table positions, evaluates each expression through Excel,
        /// formats the results, builds the texts to insert and inserts them inside one undo record.
        /// Every failure shows an InfoBox, sends "ExecuteCalculationResponse" with success false
        /// and returns. The locals written inside the STA lambdas are read only after the awaited
        /// calls complete.
        /// </summary>
        private static async Task ExecuteCalculationAsync(WebViewUserControl form, JObject payload)
        {
            try
            {
                // -1 means no real selection existed when the text was read. The value is captured
                // here, before any later selection changes, and becomes the base for offset-based
                // insertion positions.
                int selectionStartInDoc = -1;
                int selectionEndInDoc = -1;
                var selectedTableCells = new List<TableCellSelection>();

                var textOnlyResult = await WordStaHandler.Instance.InvokeOnSTAAsync(() =>
                {
                    var app = WordStaHandler.Instance.GetApplication();
                    if (app == null || app.ActiveDocument == null)
                    {
                        return null;
                    }

                    var selection = app.Selection;
                    if (WordOperators.HasRealSelection(selection))
                    {
                        // Selections containing fields or hyperlinks are refused before any text
                        // is read, and the refusal travels back as the STA result so the common
                        // failure path below reports it.
                        Word.Range rangeRiskCheck = null;
                        try
                        {
                            rangeRiskCheck = selection.Range.Duplicate;
                            if (WordHelper.RangeContainsFieldsOrHyperlinks(rangeRiskCheck))
                            {
                                LogHelper.Warn("[ExpressionEvaluator] 选区包含字段或超链接，无法安全插入计算结果。");
                                return JToken.FromObject(new
                                {
                                    success = false,
                                    message = "选区包含字段或超链接，无法安全插入计算结果。"
                                });
                            }
                        }
                        finally
                        {
                            try { if (rangeRiskCheck != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(rangeRiskCheck); } catch { }
                        }

                        // Recorded before the leading-'=' handling further down may move the
                        // selection, so these stay the bounds of the text that was actually read.
                        selectionStartInDoc = selection.Start;
                        selectionEndInDoc = selection.End;
                        string rawText;
                        var cells = WordHelper.GetCompleteSelectedTableCells(selection);
                        try
                        {
                            if (cells.Count > 0)
                            {
                                var combined = new StringBuilder();
                                foreach (Word.Cell cell in cells)
                                {
                                    Word.Range cellRange = null;
                                    try
                                    {
                                        cellRange = cell.Range;
                                        string cellText = (cellRange.Text ?? string.Empty).TrimEnd('\r', '\x07', '\n');
                                        if (combined.Length > 0)
                                        {
                                            combined.Append('\n');
                                        }

                                        // TextStart is taken after the '\n' separator but before
                                        // this cell's text is appended, so it is where the cell
                                        // text begins: for cells "1+2" and "3*4" the offsets are 0
                                        // and 4.
                                        selectedTableCells.Add(new TableCellSelection
                                        {
                                            DocumentStart = cellRange.Start,
                                            TextStart = combined.Length,
                                            Text = cellText
                                        });

                                        combined.Append(cellText);
                                    }
                                    finally
                                    {
                                        try { if (cellRange != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(cellRange); } catch { }
                                    }
                                }

                                rawText = combined.ToString();
                            }
                            else
                            {
                                rawText = selection.Text ?? string.Empty;
                            }
                        }
                        finally
                        {
                            WordHelper.ReleaseOwnedTableCells(cells);
                        }

                        // Table text is left untrimmed because trimming would shift the offsets
                        // recorded in TextStart; plain selections are trimmed.
                        string selectionText = selectedTableCells.Count > 0 ? rawText : rawText.Trim();
                        LogHelper.Info($"[ExpressionEvaluator] 读取选区：start={selectionStartInDoc}，end={selectionEndInDoc}，cells={selectedTableCells.Count}，text={FormatExpressionLogText(rawText)}");
                        return JToken.FromObject(new
                        {
                            success = true,
                            hasText = true,
                            selectedText = selectionText
                        });
                    }

                    return JToken.FromObject(new
                    {
                        success = true,
                        hasText = false,
                        selectedText = string.Empty
                    });
                });

                // A null result means no document was open; otherwise the STA result's message is
                // used, with a generic text when none is present.
                if (textOnlyResult == null || !textOnlyResult.Value<bool>("success"))
                {
                    string errorMsg = textOnlyResult != null ? textOnlyResult["message"]?.ToString() : null;
                    if (errorMsg == null)
                    {
                        errorMsg = "无法获取Word选中内容";
                    }
                    InfoBox.ShowError(errorMsg);
                    form.SendSafeMessage("ExecuteCalculationResponse", new
                    {
                        success = false,
                        message = errorMsg
                    });
                    return;
                }

                string selectedText = textOnlyResult["selectedText"]?.ToString() ?? string.Empty;
                // Whitespace-only text is rejected as well, so a missing selection also ends here,
                // since it yields an empty selectedText.
                if (string.IsNullOrWhiteSpace(selectedText))
                {
                    InfoBox.ShowError("请先选中要计算的表达式");
                    form.SendSafeMessage("ExecuteCalculationResponse", new
                    {
                        success = false,
                        message = "请先选中要计算的表达式"
                    });
                    return;
                }

                string originalSelectedText = selectedText;
                int equalsPosition = -1;
                int originalSelectionStart = -1;
                int originalSelectionEnd = -1;
                int originalTrailingCharCount = 0;

                // Missing payload values fall back to the same defaults as the saved setting
                // string.
                int decimalPlaces = payload["decimalPlaces"]?.Value<int>() ?? 2;
                bool isPercentage = payload["isPercentage"]?.Value<bool>() ?? false;
                string insertMode = payload["insertMode"]?.ToString() ?? "replace";
                string insertPosition = payload["insertPosition"]?.ToString() ?? "after";

                // Only an '=' at index 0 triggers one of the branches below. An '=' elsewhere
                // stays in the text, and because '=' is not an expression character it only
                // separates expressions in SplitExpressions, so "3+4=" yields the expression
                // "3+4".
                int equalsIndex = selectedText.IndexOf('=');
                if (equalsIndex >= 0)
                {
                    // Answer mode with the result placed before: "=3+4" leaves "3+4" to evaluate,
                    // and a second '=' is rejected as malformed. The Word selection start moves
                    // one character right, past the '=', only when something remains after it;
                    // equalsPosition keeps the document position of the '='.
                    if (insertMode == "answer" && insertPosition == "before" && equalsIndex == 0)
                    {
                        string afterEquals = selectedText.Substring(equalsIndex + 1);
                        if (afterEquals.IndexOf('=') >= 0)
                        {
                            InfoBox.ShowError("表达式格式有误，请检查选中的内容！");
                            form.SendSafeMessage("ExecuteCalculationResponse", new
                            {
                                success = false,
                                message = "表达式格式有误，请检查选中的内容！"
                            });
                            return;
                        }
                        selectedText = afterEquals;
                        await WordStaHandler.Instance.InvokeOnSTAAsync(() =>
                        {
                            var app = WordStaHandler.Instance.GetApplication();
                            if (app == null || app.ActiveDocument == null)
                            {
                                return false;
                            }
                            var selection = app.Selection;
                            if (WordOperators.HasRealSelection(selection))
                            {
                                equalsPosition = selection.Start;
                                int newStart = selection.Start + 1;
                                if (newStart < selection.End)
                                {
                                    selection.SetRange(newStart, selection.End);
                                    return true;
                                }
                            }
                            return false;
                        });
                    }
                    else if (insertMode == "replace" && insertPosition == "before" && equalsIndex == 0)
                    {
                        // Replace mode placed before strips the leading '=' the same way, but
                        // before moving the selection it also cuts trailing line breaks, and tabs
                        // that precede them, off the selection's end.
                        string afterEquals = selectedText.Substring(equalsIndex + 1);
                        if (afterEquals.IndexOf('=') >= 0)
                        {
                            InfoBox.ShowError("表达式格式有误，请检查选中的内容！");
                            form.SendSafeMessage("ExecuteCalculationResponse", new
                            {
                                success = false,
                                message = "表达式格式有误，请检查选中的内容！"
                            });
                            return;
                        }
                        selectedText = afterEquals;
                        await WordStaHandler.Instance.InvokeOnSTAAsync(() =>
                        {
                            var app = WordStaHandler.Instance.GetApplication();
                            if (app == null || app.ActiveDocument == null)
                            {
                                return false;
                            }
                            var doc = app.ActiveDocument;
                            var selection = app.Selection;
                            if (WordOperators.HasRealSelection(selection))
                            {
                                originalSelectionStart = selection.Start;
                                int originalEnd = selection.End;
                                int trailingCharCount = 0;
                                if (originalEnd > originalSelectionStart)
                                {
                                    int trailingLineBreakCount = 0;
                                    int trailingTabCount = 0;
                                    string selectedRangeText;
                                    try
                                    {
                                        selectedRangeText = doc.Range(originalSelectionStart, originalEnd).Text ?? string.Empty;
                                    }
                                    catch
                                    {
                                        selectedRangeText = string.Empty;
                                    }

                                    // Scans backwards from the selection end. For "=3+4\r" with
                                    // start 100 and end 105, position 104 holds '\r' and is
                                    // counted, then position 103 holds '4' and stops the scan; one
                                    // trailing character is cut, originalSelectionEnd becomes 104,
                                    // and the selection is set to 101–104, covering "3+4".
                                    for (int pos = originalEnd - 1; pos >= originalSelectionStart; pos--)
                                    {
                                        int relativeIndex = pos - originalSelectionStart;
                                        // Stops the scan when the range text is shorter than the
                                        // span, as when reading Range.Text failed and an empty
                                        // string stands in.
                                        if (relativeIndex < 0 || relativeIndex >= selectedRangeText.Length)
                                        {
                                            break;
                                        }

                                        char currentChar = selectedRangeText[relativeIndex];
                                        if (currentChar == '\r')
                                        {
                                            trailingLineBreakCount++;
                                            continue;
                                        }

                                        if (currentChar == '\n' || currentChar == '\v')
                                        {
                                            trailingLineBreakCount++;
                                            continue;
                                        }

                                        // A tab counts only after a line break has already been
                                        // seen, so in "3+4\t\r" both trailing characters are cut,
                                        // while in "3+4\t" the tab stops the scan and stays
                                        // selected.
                                        if (currentChar == '\t' && trailingLineBreakCount > 0)
                                        {
                                            trailingTabCount++;
                                            continue;
                                        }

                                        break;
                                    }

                                    trailingCharCount = trailingLineBreakCount + trailingTabCount;
                                }
                                originalSelectionEnd = originalEnd - trailingCharCount;
                                originalTrailingCharCount = trailingCharCount;
                                int newStart = selection.Start + 1;
                                if (newStart < originalSelectionEnd)
                                {
                                    selection.SetRange(newStart, originalSelectionEnd);
                                    return true;
                                }
                            }
                            return false;
                        });
                    }
                    else if (equalsIndex == 0 && insertPosition == "after")
                    {
                        // With a leading '=' and the result placed after, a remainder that reads
                        // as a plain number, with or without a '%' sign, is taken as an existing
                        // result. For example "= 12.5%" tests "12.5" and is refused.
                        string afterEquals = selectedText.Substring(equalsIndex + 1).TrimStart();
                        
                        if (!string.IsNullOrWhiteSpace(afterEquals))
                        {
                            string testValue = afterEquals.TrimEnd('%').Trim();
                            if (Regex.IsMatch(testValue, @"^-?\d+(\.\d+)?([eE][+-]?\d+)?$") || 
                                double.TryParse(testValue, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out _))
                            {
                                InfoBox.ShowWarning("选中区域已包含计算结果，为避免扰乱原有内容，请重新选择表达式部分进行计算");
                                form.SendSafeMessage("ExecuteCalculationResponse", new
                                {
                                    success = false,
                                    message = "选中区域已包含计算结果，请重新选择表达式部分进行计算"
                                });
                                return;
                            }
                        }
                        
                        // Otherwise the selection shrinks to its first equalsIndex+1 characters;
                        // with equalsIndex 0 that is the single '=' character, and selectedText is
                        // cut to match only when the STA call reports success.
                        if (await WordStaHandler.Instance.InvokeOnSTAAsync(() =>
                        {
                            var app = WordStaHandler.Instance.GetApplication();
                            if (app == null || app.ActiveDocument == null)
                            {
                                return false;
                            }
                            var selection = app.Selection;
                            if (WordOperators.HasRealSelection(selection))
                            {
                                string selectedPart = selectedText.Substring(0, equalsIndex + 1);
                                int newEnd = selection.Start + selectedPart.Length;
                                if (newEnd <= selection.End)
                                {
                                    selection.SetRange(selection.Start, newEnd);
                                    return true;
                                }
                            }
                            return false;
                        }))
                        {
                            selectedText = selectedText.Substring(0, equalsIndex + 1);
                        }
                    }
                }

                // The settings are persisted before any evaluation, so they are saved even when
                // the calculation later fails.
                UpdateConfigIfChanged(decimalPlaces, isPercentage, insertMode, insertPosition);

                // DecimalType "custom" makes FormatDecimalNumber always apply a fixed-point format
                // with DecimalPlaces digits.
                var settings = new CalculationSettings
                {
                    DecimalType = "custom",
                    DecimalPlaces = decimalPlaces,
                    IsPercentage = isPercentage,
                    InsertMode = insertMode,
                    InsertPosition = insertPosition
                };

                // The end-of-cell marker and the vertical tab become '\n' one for one, so
                // SplitExpressions treats them as line ends while every text offset stays the
                // same.
                string expressionTextForProcess = selectedText
                    .Replace('\x07', '\n')
                    .Replace('\x0B', '\n');
                var processResult = ProcessExpression(expressionTextForProcess);
                LogHelper.Info($"[ExpressionEvaluator] 识别完成：count={processResult.PureExpressions.Count}，expressions={string.Join(" | ", processResult.PureExpressions)}");
                // Yields an empty list for plain selections, because no table cells were recorded.
                var tableExpressionRanges = MapTableExpressionRanges(processResult, selectedTableCells);

                // Text with no digit-bearing expression, such as "=" alone or plain prose, ends
                // here.
                if (processResult.PureExpressions.Count == 0)
                {
                    InfoBox.ShowError("未能识别到有效的表达式");
                    form.SendSafeMessage("ExecuteCalculationResponse", new
                    {
                        success = false,
                        message = "未能识别到有效的表达式",
                        originalText = selectedText,
                        processedText = "表达式预处理"
                    });
                    return;
                }

                // In a table, every expression must lie inside one cell. MapTableExpressionRanges
                // returns an empty list when any expression does not, and the count mismatch stops
                // the run here.
                if (selectedTableCells.Count > 0 && tableExpressionRanges.Count != processResult.ExpressionStartIndices.Count)
                {
                    LogHelper.Warn("[ExpressionEvaluator] 表格中的表达式跨越了单元格或包含了不支持的内容，请逐个单元格计算。");
                    InfoBox.ShowWarning("表格中的表达式跨越了单元格或包含了不支持的内容，请逐个单元格计算。");
                    form.SendSafeMessage("ExecuteCalculationResponse", new
                    {
                        success = false,
                        message = "表格中的表达式跨越了单元格或包含了不支持的内容，请逐个单元格计算。",
                        originalText = selectedText,
                        processedText = "表格表达式定位"
                    });
                    return;
                }

                // Evaluation stops at the first failing expression, and nothing has been written
                // to the document yet. The error payload carries the processed expressions up to
                // and including the failing one, and a stage such as "计算表达式 2/3".
                var evaluationResults = new List<string>();
                for (int i = 0; i < processResult.PureExpressions.Count; i++)
                {
                    var expr = processResult.PureExpressions[i];
                    try
                    {
                        string result = CalculateExpression(expr);
                        evaluationResults.Add(result);
                    }
                    catch (Exception ex)
                    {
                        string errorMsg = $"计算表达式 '{processResult.OriginalExpressions[i]}' 时出错: {ex.Message}";
                        InfoBox.ShowError(errorMsg);
                        form.SendSafeMessage("ExecuteCalculationResponse", new
                        {
                            success = false,
                            message = errorMsg,
                            originalText = selectedText,
                            processedText = string.Join(" ; ", processResult.PureExpressions.Take(i + 1)),
                            stage = $"计算表达式 {i + 1}/{processResult.PureExpressions.Count}",
                            failedOriginalExpression = processResult.OriginalExpressions[i],
                            failedProcessedExpression = expr
                        });
                        return;
                    }
                }

                // Formatting runs after all evaluations, so a later evaluation failure never
                // leaves half-formatted output behind.
                var formattedResults = FormatCalculationResults(evaluationResults, settings);

                var resultTexts = new List<string>();
                // Answer mode produces only the result with an equals sign, "=7.00" after or
                // "7.00=" before. Every other mode repeats the original expression inside
                // full-width brackets, "（3+4=7.00）", and that text is also inserted next to the
                // expression rather than over it.
                if (settings.InsertMode == "answer")
                {
                    for (int i = 0; i < formattedResults.Count; i++)
                    {
                        string formattedResult = formattedResults[i];
                        
                        if (settings.InsertPosition == "before")
                        {
                            resultTexts.Add($"{formattedResult}=");
                        }
                        else
                        {
                            resultTexts.Add($"={formattedResult}");
                        }
                    }
                }
                else
                {
                    for (int i = 0; i < formattedResults.Count; i++)
                    {
                        if (i < processResult.OriginalExpressions.Count)
                        {
                            string originalExpr = processResult.OriginalExpressions[i];
                            string formattedResult = formattedResults[i];
                            resultTexts.Add($"（{originalExpr}={formattedResult}）");
                        }
                    }
                }

                if (resultTexts.Count == 0)
                {
                    InfoBox.ShowWarning("未得到可插入的计算结果。");
                    form.SendSafeMessage("ExecuteCalculationResponse", new
                    {
                        success = false,
                        message = "未得到可插入的计算结果。"
                    });
                    return;
                }

                // All document changes happen on Word's STA thread. A protected document is
                // refused before the undo record or screen-updating changes begin.
                await WordStaHandler.Instance.InvokeOnSTAAsync(() =>
                {
                    try
                    {
                        var app = WordStaHandler.Instance.GetApplication();
                        if (app == null || app.ActiveDocument == null)
                        {
                            InfoBox.ShowError("Word 应用程序或文档未初始化");
                            form.SendSafeMessage("ExecuteCalculationResponse", new
                            {
                                success = false,
                                message = "Word 应用程序或文档未初始化"
                            });
                            return;
                        }

                        var doc = app.ActiveDocument;
                        var selection = app.Selection;

                        if (doc.ProtectionType != Word.WdProtectionType.wdNoProtection)
                        {
                            InfoBox.ShowWarning("文档受保护，无法插入计算结果。");
                            form.SendSafeMessage("ExecuteCalculationResponse", new
                            {
                                success = false,
                                message = "文档受保护，无法插入计算结果。"
                            });
                            return;
                        }

                        // The custom undo record groups every insertion into one undo step. Screen
                        // updating is switched off and later restored to its earlier value. Each
                        // of these COM calls may fail without stopping the insertion, and
                        // undoStarted records whether the record has to be ended.
                        bool undoStarted = false;
                        bool originalScreenUpdating = true;
                        try
                        {
                            try { originalScreenUpdating = app.ScreenUpdating; } catch { }
                            try
                            {
                                app.UndoRecord.StartCustomRecord("表达式计算插入");
                                undoStarted = true;
                            }
                            catch
                            {
                            }

                            try { app.ScreenUpdating = false; } catch { }

                            // Offset-based insertion applies when a selection position was
                            // recorded or table ranges exist.
                            if (selectionStartInDoc >= 0 || tableExpressionRanges.Count > 0)
                            {
                                int count = processResult.ExpressionStartIndices.Count;
                                
                                if (count > 0)
                                {
                                    // Runs from the last expression to the first: inserting text
                                    // at a later position does not move earlier positions, so the
                                    // offsets taken from the unmodified text stay valid for the
                                    // remaining expressions. With expressions at 0–3 and 5–8,
                                    // inserting after 8 first leaves 0–3 untouched.
                                    for (int i = count - 1; i >= 0; i--)
                                    {
                                        if (i < resultTexts.Count)
                                        {
                                            // Table ranges are used when they cover every
                                            // expression; otherwise the position is the selection
                                            // start plus the text offset, so selection start 200
                                            // and offsets 5–8 give the range 205–208.
                                            int insertExprStart = tableExpressionRanges.Count == processResult.ExpressionStartIndices.Count
                                                ? tableExpressionRanges[i].DocumentStart
                                                : selectionStartInDoc + processResult.ExpressionStartIndices[i];
                                            int insertExprEnd = tableExpressionRanges.Count == processResult.ExpressionEndIndices.Count
                                                ? tableExpressionRanges[i].DocumentEnd
                                                : selectionStartInDoc + processResult.ExpressionEndIndices[i];
                                            string resultText = resultTexts[i];
                                            Word.Range expressionRange = null;
                                            try
                                            {
                                                expressionRange = doc.Range(insertExprStart, insertExprEnd);
                                                string expectedExpressionText = i < processResult.OriginalExpressions.Count
                                                    ? processResult.OriginalExpressions[i]
                                                    : string.Empty;
                                                // The document text at the computed range must equal
                                                // the original expression exactly, using an ordinal
                                                // comparison. If the text changed during evaluation,
                                                // or the offsets do not line up, this throws and the
                                                // catch below reports it. Results already inserted
                                                // for later expressions stay inside the same undo
                                                // record.
                                                if (!string.Equals(expressionRange.Text, expectedExpressionText, StringComparison.Ordinal))
                                                {
                                                    throw new InvalidOperationException("计算期间选区内容已变化，请重新选择并计算。");
                                                }
                                            }
                                            finally
                                            {
                                                try { if (expressionRange != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(expressionRange); } catch { }
                                            }

                                            // Collapsed ranges at the expression's start or end
                                            // add the result without touching the expression text
                                            // itself.
                                            if (settings.InsertPosition == "before")
                                            {
                                                Word.Range insertRange = doc.Range(insertExprStart, insertExprStart);
                                                try
                                                {
                                                    insertRange.InsertBefore(resultText);
                                                }
                                                finally
                                                {
                                                    try { System.Runtime.InteropServices.Marshal.ReleaseComObject(insertRange); } catch { }
                                                }
                                            }
                                            else
                                            {
                                                Word.Range insertRange = doc.Range(insertExprEnd, insertExprEnd);
                                                try
                                                {
                                                    insertRange.InsertAfter(resultText);
                                                }
                                                finally
                                                {
                                                    try { System.Runtime.InteropServices.Marshal.ReleaseComObject(insertRange); } catch { }
                                                }
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // Without located expressions, answer mode collapses the
                                    // selection to one edge and adds the first result. Other modes
                                    // hand a duplicate of the selection range to
                                    // TryReplaceRangeText, and a false result aborts with the
                                    // message below.
                                    if (WordOperators.HasRealSelection(selection))
                                    {
                                        if (settings.InsertMode == "answer")
                                        {
                                            if (settings.InsertPosition == "before")
                                            {
                                                selection.Collapse(Word.WdCollapseDirection.wdCollapseStart);
                                                selection.InsertBefore(resultTexts[0]);
                                            }
                                            else
                                            {
                                                selection.Collapse(Word.WdCollapseDirection.wdCollapseEnd);
                                                selection.InsertAfter(resultTexts[0]);
                                            }
                                        }
                                        else
                                        {
                                            if (resultTexts.Count > 0)
                                            {
                                                string replacementText = resultTexts[0];
                                                Word.Range selectedRange = null;
                                                try
                                                {
                                                    selectedRange = selection.Range.Duplicate;
                                                    if (!WordHelper.TryReplaceRangeText(selectedRange, replacementText))
                                                    {
                                                        throw new InvalidOperationException("选区包含表格结构、字段或超链接，无法安全写入计算结果。");
                                                    }
                                                }
                                                finally
                                                {
                                                    try { if (selectedRange != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(selectedRange); } catch { }
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        if (resultTexts.Count > 0)
                                        {
                                            selection.InsertAfter(resultTexts[0]);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // Same handling as the branch above, used when neither a selection
                                // position nor table ranges were recorded.
                                if (WordOperators.HasRealSelection(selection))
                                {
                                    if (settings.InsertMode == "answer")
                                    {
                                        if (settings.InsertPosition == "before")
                                        {
                                            selection.Collapse(Word.WdCollapseDirection.wdCollapseStart);
                                            selection.InsertBefore(resultTexts[0]);
                                        }
                                        else
                                        {
                                            selection.Collapse(Word.WdCollapseDirection.wdCollapseEnd);
                                            selection.InsertAfter(resultTexts[0]);
                                        }
                                    }
                                    else
                                    {
                                        if (resultTexts.Count > 0)
                                        {
                                            string replacementText = resultTexts[0];
                                            Word.Range selectedRange = null;
                                            try
                                            {
                                                selectedRange = selection.Range.Duplicate;
                                                if (!WordHelper.TryReplaceRangeText(selectedRange, replacementText))
                                                {
                                                    throw new InvalidOperationException("选区包含表格结构、字段或超链接，无法安全写入计算结果。");
                                                }
                                            }
                                            finally
                                            {
                                                try { if (selectedRange != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(selectedRange); } catch { }
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    if (resultTexts.Count > 0)
                                    {
                                        selection.InsertAfter(resultTexts[0]);
                                    }
                                }
                            }

                            // Success is reported three ways: in Word's status bar, in an info box
                            // and to the page.
                            string successMessage = "计算完成，结果已插入文档";
                            app.StatusBar = successMessage;
                            InfoBox.ShowInfo(successMessage);
                            form.SendSafeMessage("ExecuteCalculationResponse", new
                            {
                                success = true,
                                message = successMessage
                            });
                        }
                        catch (Exception ex)
                        {
                            // Failures during insertion, including the changed-content check, are
                            // turned into a readable message by ComInteropErrorHelper; the finally
                            // below still restores screen updating and closes the undo record.
                            LogHelper.Error($"执行计算插入失败: {ex.Message}", ex);
                            string friendlyMessage = ComInteropErrorHelper.ToFriendlyMessage(ex);
                            InfoBox.ShowError(friendlyMessage);
                            form.SendSafeMessage("ExecuteCalculationResponse", new
                            {
                                success = false,
                                message = friendlyMessage
                            });
                        }
                        finally
                        {
                            // Screen updating is restored whatever happened; the undo record is
                            // ended only if it was started.
                            try { app.ScreenUpdating = originalScreenUpdating; } catch { }
                            if (undoStarted)
                            {
                                try { app.UndoRecord.EndCustomRecord(); } catch { }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Covers failures inside the STA lambda before the undo record began, such
                        // as reading ProtectionType.
                        LogHelper.Error($"执行计算失败: {ex.Message}", ex);
                        string friendlyMessage = ComInteropErrorHelper.ToFriendlyMessage(ex);
                        InfoBox.ShowError(friendlyMessage);
                        form.SendSafeMessage("ExecuteCalculationResponse", new
                        {
                            success = false,
                            message = friendlyMessage
                        });
                    }
                });
            }
            catch (Exception ex)
            {
                // Outermost catch for everything else, including faults raised by the STA calls
                // themselves and by the processing steps between them.
                LogHelper.Error($"执行计算失败: {ex.Message}", ex);
                string friendlyMessage = ComInteropErrorHelper.ToFriendlyMessage(ex);
                InfoBox.ShowError(friendlyMessage);
                form.SendSafeMessage("ExecuteCalculationResponse", new
                {
                    success = false,
                    message = friendlyMessage
                });
            }
        }

        /// <summary>
        /// Makes control characters visible in log lines, so "1+2\r" logs as "1+2&lt;CR&gt;" and a
        /// cell marker as "&lt;CELL&gt;". Text longer than 300 characters is cut to 300 with "..."
        /// appended, and null logs as empty.
        /// </summary>
        private static string FormatExpressionLogText(string text)
        {
            string normalized = (text ?? string.Empty)
                .Replace("\r", "<CR>")
                .Replace("\n", "<LF>")
                .Replace("\x07", "<CELL>")
                .Replace("\x0B", "<VT>");
            return normalized.Length > 300 ? normalized.Substring(0, 300) + "..." : normalized;
        }

        /// <summary>
        /// Maps each expression's text offsets to document positions through the cell that contains
        /// them. With cell "3*4" at TextStart 4 and DocumentStart 110, an expression at 4–7 maps to
        /// 110–113. Mapping is all or nothing: one miss returns an empty list, which
        /// ExecuteCalculationAsync treats as a count mismatch. No cells also gives an empty list.
        /// </summary>
        private static List<DocumentExpressionRange> MapTableExpressionRanges(ProcessResult processResult, List<TableCellSelection> tableCells)
        {
            var ranges = new List<DocumentExpressionRange>();
            if (tableCells.Count == 0)
            {
                return ranges;
            }

            for (int i = 0; i < processResult.ExpressionStartIndices.Count; i++)
            {
                int start = processResult.ExpressionStartIndices[i];
                int end = processResult.ExpressionEndIndices[i];
                // The first cell whose text span holds both ends wins; an expression running
                // across the '\n' between two cells fits no single cell.
                TableCellSelection owner = tableCells.FirstOrDefault(item =>
                    start >= item.TextStart && end <= item.TextStart + item.Text.Length);
                if (owner == null)
                {
                    LogHelper.Warn($"[ExpressionEvaluator] 表格表达式位置映射失败：start={start}，end={end}");
                    return new List<DocumentExpressionRange>();
                }

                ranges.Add(new DocumentExpressionRange
                {
                    DocumentStart = owner.DocumentStart + (start - owner.TextStart),
                    DocumentEnd = owner.DocumentStart + (end - owner.TextStart)
                });
            }

            return ranges;
        }

        /// <summary>
        /// Lists indexed in parallel by expression: the Excel-ready text, the text as it appeared,
        /// the text before and after it, and its start and end offsets. Separators has one entry
        /// fewer and holds the input text between consecutive expressions; FinalText joins the
        /// rewritten expressions with those separators.
        /// </summary>
        public class ProcessResult
        {
            public List<string> PureExpressions { get; set; } = new List<string>();
            public List<string> OriginalExpressions { get; set; } = new List<string>();
            public List<string> Separators { get; set; } = new List<string>();
            public string FinalText { get; set; }
            public List<string> PrefixTexts { get; set; } = new List<string>();
            public List<string> SuffixTexts { get; set; } = new List<string>();
            public string OriginalFullText { get; set; }
            public List<int> ExpressionStartIndices { get; set; } = new List<int>();
            public List<int> ExpressionEndIndices { get; set; } = new List<int>();
        }

        /// <summary>
        /// Splits the input into expressions with SplitExpressions, then rewrites each one on its
        /// own through ProcessSingleExpression. Null or empty input gives a result with empty lists
        /// and an empty FinalText.
        /// </summary>
        public static ProcessResult ProcessExpression(string expression)
        {
            // The early result keeps OriginalFullText as passed, which may be null.
            if (string.IsNullOrEmpty(expression))
            {
                return new ProcessResult
                {
                    PureExpressions = new List<string>(),
                    OriginalExpressions = new List<string>(),
                    FinalText = string.Empty,
                    PrefixTexts = new List<string>(),
                    SuffixTexts = new List<string>(),
                    OriginalFullText = expression,
                    ExpressionStartIndices = new List<int>(),
                    ExpressionEndIndices = new List<int>()
                };
            }
            
            var groups = SplitExpressions(expression);
            var pureExpressions = new List<string>();
            var originalExpressions = new List<string>();
            var separators = new List<string>();
            var prefixTexts = new List<string>();
            var suffixTexts = new List<string>();
            var startIndices = new List<int>();
            var endIndices = new List<int>();

            for (int i = 0; i < groups.Count; i++)
            {
                var group = groups[i];
                originalExpressions.Add(group.Expression);
                prefixTexts.Add(group.PrefixText);
                suffixTexts.Add(group.SuffixText);
                startIndices.Add(group.StartIndex);
                endIndices.Add(group.EndIndex);
                
                var processed = ProcessSingleExpression(group.Expression);
                pureExpressions.Add(processed);
                
                // Separators come from the input between one group's end and the next group's
                // start. For "1+2, 3*4" the groups sit at 0–3 and 5–8 and the separator is ", ".
                if (i < groups.Count - 1)
                {
                    int currentEnd = group.EndIndex;
                    int nextStart = groups[i + 1].StartIndex;
                    separators.Add(expression.Substring(currentEnd, nextStart - currentEnd));
                }
            }
            
            var finalText = new StringBuilder();
            for (int i = 0; i < pureExpressions.Count; i++)
            {
                finalText.Append(pureExpressions[i]);
                
                if (i < separators.Count)
                {
                    finalText.Append(separators[i]);
                }
            }

            return new ProcessResult
            {
                PureExpressions = pureExpressions,
                OriginalExpressions = originalExpressions,
                Separators = separators,
                FinalText = finalText.ToString(),
                PrefixTexts = prefixTexts,
                SuffixTexts = suffixTexts,
                OriginalFullText = expression,
                ExpressionStartIndices = startIndices,
                ExpressionEndIndices = endIndices
            };
        }

        /// <summary>
        /// One expression found in a line. StartIndex is inclusive, EndIndex exclusive, and both
        /// count from the start of the whole normalized input, not of the line.
        /// </summary>
        private class ExpressionGroup
        {
            public string Expression { get; set; }
            public string PrefixText { get; set; } = string.Empty;
            public string SuffixText { get; set; } = string.Empty;
            public int StartIndex { get; set; }
            public int EndIndex { get; set; }
        }

        /// <summary>
        /// Scans each line for maximal runs of expression characters. Whitespace stays inside a run
        /// only when both neighbours are expression characters, and a run becomes a group only if
        /// it contains a digit. For "面积12×3米" the run "12×3" gives a group at 2–4 with prefix "面积"
        /// and suffix "米", because the Chinese characters end the run.
        /// </summary>
        private static List<ExpressionGroup> SplitExpressions(string input)
        {
            var groups = new List<ExpressionGroup>();

            // Lone '\r' becomes '\n' one for one, so Split('\n') sees Word paragraph marks as line
            // ends; a "\r\n" pair becomes a single character.
            input = input.Replace("\r\n", "\n").Replace("\r", "\n");

            var lines = input.Split('\n');
            int lineStartPos = 0;

            foreach (var line in lines)
            {
                if (string.IsNullOrWhiteSpace(line))
                {
                    // Blank lines produce no groups but still advance lineStartPos by their length
                    // plus the '\n' that Split removed.
                    lineStartPos += line.Length + 1;
                    continue;
                }

                var currentExpression = new StringBuilder();
                int currentStartIndex = -1;
                int lastExpressionEndIndex = 0;
                bool hasCurrentExpression = false;

                for (int i = 0; i < line.Length; i++)
                {
                    char c = line[i];
                    bool isExpressionChar = IsExpressionChar(c) || "+-*/".Contains(c);

                    if (char.IsWhiteSpace(c))
                    {
                        if (hasCurrentExpression)
                        {
                            bool prevCharIsExpression = i > 0 && (IsExpressionChar(line[i - 1]) || "+-*/".Contains(line[i - 1]));
                            bool nextCharIsExpression = i < line.Length - 1 && (IsExpressionChar(line[i + 1]) || "+-*/".Contains(line[i + 1]));

                            // "3 + 4" stays one run because each space sits between expression
                            // characters. With two spaces, "3  + 4", the first space has a space
                            // as its next character, so the run "3" closes there.
                            if (prevCharIsExpression && nextCharIsExpression)
                            {
                                currentExpression.Append(c);
                            }
                            else
                            {
                                // Runs without a digit, such as "(" or a bare "sin", are dropped
                                // without a group and leave the prefix tracking unchanged.
                                if (currentExpression.Length > 0 && currentExpression.ToString().Any(char.IsDigit))
                                {
                                    string expr = currentExpression.ToString().Trim();
                                    // The prefix starts where the previous group's suffix ended,
                                    // so text between two groups goes to the earlier group's
                                    // suffix first.
                                    string prefixText = line.Substring(lastExpressionEndIndex, currentStartIndex - lastExpressionEndIndex);
                                    
                                    int textStart = i;
                                    int textEnd = i;
                                    // The suffix extends from the current position to the next
                                    // expression character or the line end.
                                    for (int j = i; j < line.Length; j++)
                                    {
                                        if (IsExpressionChar(line[j]) || "+-*/".Contains(line[j]))
                                            break;
                                        textEnd = j + 1;
                                    }
                                    string suffixText = line.Substring(textStart, textEnd - textStart);
                                    
                                    groups.Add(new ExpressionGroup
                                    {
                                        Expression = expr,
                                        StartIndex = lineStartPos + currentStartIndex,
                                        EndIndex = lineStartPos + i,
                                        PrefixText = prefixText,
                                        SuffixText = suffixText
                                    });

                                    // Moving the marker to the suffix end makes the next group's
                                    // prefix start after this suffix.
                                    lastExpressionEndIndex = textEnd;
                                }

                                hasCurrentExpression = false;
                                currentExpression.Clear();
                            }
                        }
                    }
                    else if (isExpressionChar)
                    {
                        if (!hasCurrentExpression)
                        {
                            hasCurrentExpression = true;
                            currentStartIndex = i;
                            currentExpression.Clear();
                        }
                        currentExpression.Append(c);
                    }
                    else
                    {
                        if (hasCurrentExpression)
                        {
                            if (currentExpression.Length > 0 && currentExpression.ToString().Any(char.IsDigit))
                            {
                                string expr = currentExpression.ToString().Trim();
                                string prefixText = line.Substring(lastExpressionEndIndex, currentStartIndex - lastExpressionEndIndex);
                                
                                int textStart = i;
                                int textEnd = i;
                                for (int j = i; j < line.Length; j++)
                                {
                                    if (IsExpressionChar(line[j]) || "+-*/".Contains(line[j]))
                                        break;
                                    textEnd = j + 1;
                                }
                                string suffixText = line.Substring(textStart, textEnd - textStart);
                                
                                groups.Add(new ExpressionGroup
                                {
                                    Expression = expr,
                                    StartIndex = lineStartPos + currentStartIndex,
                                    EndIndex = lineStartPos + i,
                                    PrefixText = prefixText,
                                    SuffixText = suffixText
                                });

                                // Same bookkeeping as in the whitespace branch: the next prefix
                                // starts after this suffix.
                                lastExpressionEndIndex = textEnd;
                            }
                            hasCurrentExpression = false;
                            currentExpression.Clear();
                        }
                    }
                }

                // A run that reaches the end of the line closes with EndIndex at the line end and
                // an empty suffix.
                if (hasCurrentExpression && currentExpression.Length > 0 && currentExpression.ToString().Any(char.IsDigit))
                {
                    string expr = currentExpression.ToString().Trim();
                    string prefixText = line.Substring(lastExpressionEndIndex, currentStartIndex - lastExpressionEndIndex);
                    
                    string suffixText = line.Substring(line.Length);
                    
                    groups.Add(new ExpressionGroup
                    {
                        Expression = expr,
                        StartIndex = lineStartPos + currentStartIndex,
                        EndIndex = lineStartPos + line.Length,
                        PrefixText = prefixText,
                        SuffixText = suffixText
                    });
                }

                lineStartPos += line.Length + 1;
            }

            // Drops groups whose trimmed expression is blank.
            groups = groups.Where(g => !string.IsNullOrWhiteSpace(g.Expression)).ToList();
            
            return groups;
        }

        /// <summary>
        /// Expression characters are digits (char.IsDigit also accepts other Unicode decimal
        /// digits), the listed ASCII and full-width operators and brackets, '.', '°', superscripts
        /// two and three, π, and letters below U+4E00. That letter rule admits Latin and Greek
        /// names such as "sin", while CJK ideographs at or above U+4E00 return false and end a run.
        /// </summary>
        private static bool IsExpressionChar(char c)
        {
            if (char.IsDigit(c))
                return true;

            if ("+-*/×%^÷√/!()（）[]【】{}".Contains(c))
                return true;

            if (c == '.')
                return true;

            if (c == '°')
                return true;

            if (char.IsLetter(c) && c < 0x4E00)
                return true;

            if ("²³πΠ".Contains(c))
                return true;

            return false;
        }

        /// <summary>
        /// The order matters. Brackets are normalized before percentages and degrees so their
        /// parenthesis checks see '('. Chinese numerals are converted before RemoveChineseUnits
        /// would delete them. Function names are translated before AddFunctionParentheses looks for
        /// them. For example, "正弦30°" becomes "sin30°", then "sin(30*(PI()/180))".
        /// </summary>
        private static string ProcessSingleExpression(string expression)
        {
            if (string.IsNullOrEmpty(expression))
                return string.Empty;

            expression = CleanWhitespace(expression);
            expression = NormalizeBrackets(expression);
            expression = ReplaceOperators(expression);
            expression = ProcessPercentage(expression);
            expression = ReplaceConstants(expression);
            expression = ReplaceChineseNumbers(expression);
            expression = ReplaceFunctionNames(expression);
            expression = ConvertDegreesToRadians(expression);
            expression = AddFunctionParentheses(expression);
            expression = RemoveChineseUnits(expression);

            return expression;
        }

        /// <summary>
        /// Removes all whitespace, including the spaces SplitExpressions kept inside a run, so "3 +
        /// 4" becomes "3+4".
        /// </summary>
        private static string CleanWhitespace(string expression)
        {
            return Regex.Replace(expression, @"\s+", "");
        }

        /// <summary>
        /// Every bracket kind becomes a round parenthesis, the only grouping brackets an Excel
        /// formula accepts.
        /// </summary>
        private static string NormalizeBrackets(string expression)
        {
            expression = expression.Replace("【", "(")
                                 .Replace("】", ")")
                                 .Replace("{", "(")
                                 .Replace("}", ")")
                                 .Replace("[", "(")
                                 .Replace("]", ")")
                                 .Replace("（", "(")
                                 .Replace("）", ")");

            return expression;
        }

        private static string ReplaceOperators(string expression)
        {
            var sb = new StringBuilder(expression);
            
            // StringBuilder.Replace swaps every occurrence of a key. Sorting by key length puts
            // two-character keys before their one-character prefixes.
            foreach (var operatorPair in OperatorMap.OrderByDescending(x => x.Key.Length))
            {
                sb.Replace(operatorPair.Key, operatorPair.Value);
            }
            
            return sb.ToString();
        }

        /// <summary>
        /// Turns π into Excel's pi() and adds a multiplication when a digit or ')' precedes it:
        /// "2π" becomes "2*pi()", ")π" becomes ")*pi()" and a lone "π" becomes "pi()".
        /// </summary>
        private static string ReplaceConstants(string expression)
        {
            expression = Regex.Replace(expression, @"([\d\)])?[πΠ]", match =>
            {
                string prefix = match.Groups[1].Value;
                return prefix + (string.IsNullOrEmpty(prefix) ? "pi()" : "*pi()");
            });

            return expression;
        }

        /// <summary>
        /// Each matched numeral run is replaced by its value as digits. When conversion throws, the
        /// run stays as it is, and RemoveChineseUnits later strips it, since the numeral characters
        /// lie in the U+4E00–U+9FA5 range.
        /// </summary>
        private static string ReplaceChineseNumbers(string expression)
        {
            return ChineseNumberPattern.Replace(expression, match =>
            {
                try
                {
                    long value = RMBHelper.ConvertChineseNumberToLong(match.Value);
                    return value.ToString();
                }
                catch
                {
                    return match.Value;
                }
            });
        }

        private static string ReplaceFunctionNames(string expression)
        {
            foreach (var functionPair in FunctionMap)
            {
                // The keys are used as regex patterns; being plain Chinese words, they match
                // literally.
                expression = Regex.Replace(expression, functionPair.Key, functionPair.Value);
            }

            return expression;
        }

        /// <summary>
        /// Rewrites "N°" as N*(PI()/180) so Excel's trigonometric functions receive radians. Extra
        /// parentheses are added unless the match already sits between '(' and ')': "sin30°"
        /// becomes "sin(30*(PI()/180))", while "(45°)" becomes "(45*(PI()/180))" with no double
        /// wrapping.
        /// </summary>
        private static string ConvertDegreesToRadians(string expression)
        {
            string originalExpression = expression;
            return DegreePattern.Replace(expression, match =>
            {
                string number = match.Groups[1].Value;
                int startIndex = match.Index;
                int endIndex = match.Index + match.Length;

                // Match positions refer to the unmodified string, so the neighbour checks read
                // originalExpression rather than partly replaced text.
                bool prevCharIsParen = startIndex > 0 && originalExpression[startIndex - 1] == '(';
                bool nextCharIsParen = endIndex < originalExpression.Length && originalExpression[endIndex] == ')';

                string result = number + "*(PI()/180)";
                if (!(prevCharIsParen && nextCharIsParen))
                {
                    result = "(" + result + ")";
                }

                return result;
            });
        }

        /// <summary>
        /// Wraps an unsigned number that follows a function name directly: "sqrt9" becomes
        /// "sqrt(9)", while "sin(" is skipped by the lookahead. The \b needs a non-word character
        /// or the string start before the name, so in "2sqrt9" the name is not matched.
        /// </summary>
        private static string AddFunctionParentheses(string expression)
        {
            return Regex.Replace(expression, @"\b(sin|cos|tan|log|ln|sqrt)(?!\()([0-9]+(\.[0-9]+)?)", m =>
            {
                string func = m.Groups[1].Value;
                string num = m.Groups[2].Value;
                return $"{func}({num})";
            });
        }

        /// <summary>
        /// Rewrites "N%" as N/100, adding parentheses unless the match already sits between '(' and
        /// ')': "200*15%" becomes "200*(15/100)" and "(15%)" becomes "(15/100)".
        /// </summary>
        private static string ProcessPercentage(string expression)
        {
            string originalExpression = expression;
            return Regex.Replace(expression, @"([-+]?\d+(?:\.\d+)?)%", match =>
            {
                string number = match.Groups[1].Value;
                int startIndex = match.Index;
                int endIndex = match.Index + match.Length;

                bool prevCharIsParen = startIndex > 0 && originalExpression[startIndex - 1] == '(';
                bool nextCharIsParen = endIndex < originalExpression.Length && originalExpression[endIndex] == ')';

                string result = number + "/100";
                if (!(prevCharIsParen && nextCharIsParen))
                {
                    result = "(" + result + ")";
                }

                return result;
            });
        }

        /// <summary>
        /// Strips every character left in the U+4E00–U+9FA5 range, such as units or words like 元
        /// and 米.
        /// </summary>
        private static string RemoveChineseUnits(string expression)
        {
            return Regex.Replace(expression, @"[\u4E00-\u9FA5]", "");
        }

        /// <summary>
        /// Evaluates one formula in cell A1 of the shared worksheet and returns Value2 as text, or
        /// an empty string when it is null. Excel is created lazily with the same steps as the
        /// pane's warm-up. An exception on the STA thread is captured and rethrown on the calling
        /// thread with the expression in its message.
        /// </summary>
        private static string CalculateExpression(string expression)
        {
            if (ExcelStaHandler.Instance == null)
            {
                var excelApp = new Excel.ApplicationClass { Visible = false };
                ExcelStaHandler.Initialize(excelApp);
            }

            // Covers the case where the warm-up failed, had not finished, or the pane's close
            // callback had cleared the workbook.
            if (_calcSheet == null)
            {
                ExcelStaHandler.Instance.InvokeOnSTA(() =>
                {
                    var calcApp = ExcelStaHandler.Instance.GetApplication();
                    if (_calcWorkbook == null)
                    {
                        _calcWorkbook = calcApp.Workbooks.Add(Excel.XlWBATemplate.xlWBATWorksheet);
                    }
                    if (_calcSheet == null)
                    {
                        _calcSheet = (Excel.Worksheet)_calcWorkbook.Sheets[1];
                    }
                });
            }

            string result = null;
            Exception exception = null;
            // The event is set in the finally on the STA thread, so the WaitOne below always
            // resumes, and result and exception are read only after the STA work has finished.
            var waitHandle = new System.Threading.AutoResetEvent(false);
            ExcelStaHandler.Instance.InvokeOnSTA(() =>
            {
                Excel.Range cell = null;
                try
                {
                    // A missing leading "=" is added so Excel treats the text as a formula: "3+4"
                    // becomes "=3+4", and reading Value2 then gives the computed value.
                    string formula = expression.StartsWith("=") ? expression : "=" + expression;
                    cell = _calcSheet.Cells[1, 1] as Excel.Range;
                    if (cell == null)
                    {
                        throw new InvalidOperationException("无法获取表达式计算单元格。");
                    }

                    cell.Formula = formula;
                    object value = cell.Value2;
                    result = value == null ? string.Empty : value.ToString();
                }
                catch (Exception ex)
                {
                    exception = new Exception($"计算表达式 '{expression}' 时出错: {ex.Message}", ex);
                }
                finally
                {
                    try { if (cell != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(cell); } catch { }
                    waitHandle.Set();
                }
            });
            try
            {
                waitHandle.WaitOne();
            }
            finally
            {
                waitHandle.Dispose();
            }

            // Errors are rethrown here rather than inside the STA delegate so the caller's catch
            // in ExecuteCalculationAsync can report which expression failed.
            if (exception != null)
                throw exception;

            return result;
        }

        /// <summary>
        /// Per-call copy of the request's settings; ExecuteCalculationAsync always sets DecimalType
        /// to "custom".
        /// </summary>
        private class CalculationSettings
        {
            public string DecimalType { get; set; }
            public int DecimalPlaces { get; set; }
            public bool IsPercentage { get; set; }
            public string InsertMode { get; set; }
            public string InsertPosition { get; set; }
        }

        /// <summary>
        /// Formats each raw Excel result in order. With percentage on and 2 places, "0.5" becomes
        /// "50", then "50.00", then "50.00%". Text that does not parse as a double passes through
        /// unchanged, apart from the '%' added when percentage is on.
        /// </summary>
        private static List<string> FormatCalculationResults(List<string> results, CalculationSettings settings)
        {
            var formattedResults = new List<string>();

            foreach (var result in results)
            {
                string formattedResult = result;

                // The multiplication by 100 comes before rounding, so the decimal places apply to
                // the percentage figure.
                if (settings.IsPercentage)
                {
                    formattedResult = ConvertToPercentage(formattedResult);
                }

                formattedResult = FormatDecimalNumber(
                    formattedResult, 
                    settings.DecimalType, 
                    settings.DecimalPlaces
                );

                if (settings.IsPercentage)
                {
                    formattedResult += "%";
                }

                formattedResults.Add(formattedResult);
            }

            return formattedResults;
        }

        /// <summary>
        /// Parses and prints with the current culture. Non-numeric text, or decimalType "none",
        /// returns the input unchanged; otherwise "F{n}" rounds to n places, so 3.14159 with 2
        /// places gives "3.14" and with 0 places gives "3".
        /// </summary>
        private static string FormatDecimalNumber(string number, string decimalType, int decimalPlaces)
        {
            if (!double.TryParse(number, out double doubleValue))
                return number;

            if (decimalType == "none")
            {
                return number;
            }
            else
            {
                string format = string.Format("F{0}", decimalPlaces);
                return doubleValue.ToString(format);
            }
        }

        /// <summary>
        /// Multiplies a numeric result by 100 and prints it with the default format; non-numeric
        /// text is returned unchanged.
        /// </summary>
        private static string ConvertToPercentage(string number)
        {
            if (!double.TryParse(number, out double doubleValue))
                return number;

            doubleValue = doubleValue * 100;

            return doubleValue.ToString();
        }

        /// <summary>
        /// Reassembles the full text expression by expression as prefix, result text, suffix and
        /// separator. Answer mode gives the bare result when skipEqualsForAnswer is set, otherwise
        /// "7=3+4" before or "3+4=7" after. Other modes put a bare number's result in its place,
        /// and otherwise join result and expression with "=" on the chosen side.
        /// </summary>
        private static string GenerateFinalText(ProcessResult processResult, List<string> formattedResults, 
            CalculationSettings settings, string originalSelectedText, 
            bool hasLeadingEquals = false, bool skipEqualsForAnswer = false)
        {
            var sb = new StringBuilder();
            
            for (int i = 0; i < processResult.PureExpressions.Count; i++)
            {
                string prefixText = i < processResult.PrefixTexts.Count ? processResult.PrefixTexts[i] : string.Empty;
                string suffixText = i < processResult.SuffixTexts.Count ? processResult.SuffixTexts[i] : string.Empty;
                string formattedResult = formattedResults[i];
                string originalExpr = i < processResult.OriginalExpressions.Count ? processResult.OriginalExpressions[i] : string.Empty;
                
                sb.Append(prefixText);
                
                string resultText;
                
                if (settings.InsertMode == "answer")
                {
                    if (skipEqualsForAnswer)
                    {
                        resultText = formattedResult;
                    }
                    else if (settings.InsertPosition == "before")
                    {
                        resultText = formattedResult + "=" + originalExpr;
                    }
                    else
                    {
                        resultText = originalExpr + "=" + formattedResult;
                    }
                }
                else
                {
                    // An expression that is only a number, such as "12" or "(4)", gives just the
                    // formatted result, without repeating the number.
                    if (IsOnlyNumber(processResult.PureExpressions[i]))
                    {
                        resultText = formattedResult;
                    }
                    else if (hasLeadingEquals && settings.InsertPosition == "before")
                    {
                        resultText = InsertBefore(originalExpr, formattedResult);
                    }
                    else
                    {
                        resultText = settings.InsertPosition == "before" 
                            ? InsertBefore(originalExpr, formattedResult) 
                            : InsertAfter(originalExpr, formattedResult);
                    }
                }
                
                sb.Append(resultText);
                sb.Append(suffixText);
                
                if (i < processResult.Separators.Count)
                {
                    sb.Append(processResult.Separators[i]);
                }
            }
            
            return sb.ToString();
        }
        
        /// <summary>
        /// Accepts an optionally negative integer or decimal, alone or inside one pair of
        /// parentheses: "-3.5" and "(4)" pass, "3+4" does not; blank input returns false.
        /// </summary>
        private static bool IsOnlyNumber(string expression)
        {
            if (string.IsNullOrWhiteSpace(expression))
                return false;
            
            expression = expression.Trim();
            
            if (Regex.IsMatch(expression, @"^-?\d+(\.\d+)?$"))
            {
                return true;
            }
            
            if (Regex.IsMatch(expression, @"^\(-?\d+(\.\d+)?\)$"))
            {
                return true;
            }
            
            return false;
        }

        /// <summary>
        /// Places the result first, so "3+4" and "7" give "7=3+4".
        /// </summary>
        private static string InsertBefore(string expression, string result)
        {
            return $"{result}={expression}";
        }

        /// <summary>
        /// Places the expression first, so "3+4" and "7" give "3+4=7".
        /// </summary>
        private static string InsertAfter(string expression, string result)
        {
            return $"{expression}={result}";
        }
    }
}
