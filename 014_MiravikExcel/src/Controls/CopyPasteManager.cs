/*
 * Adds extra processing to Excel's ordinary copy and paste while a web-based task pane is open. A
 * 100 ms clipboard timer and the SheetSelectionChange handler watch Excel's copy mode. When a copy
 * appears, they snapshot the copied range into static fields: values, formula text, column widths
 * and row heights. When the selection moves during copy mode, an undo snapshot of the future paste
 * target is taken. A SheetChange that looks like a paste passes plain coordinates across a short
 * delay to the Excel thread. There ApplyEnhancedPaste rewrites values or formulas, sizes columns
 * and rows, and strips format groups according to the CopySettings chosen in the pane, which are
 * loaded from and saved to the user settings as JSON. All state is static and shared, and pane
 * disposal resets it through UnregisterExcelEvents and ClearSourceRangeState.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Office.Interop.Excel;
using Miravik.Excel.RangeEngine;
using Miravik.Common;
using Miravik.Mix.Controls;
using Miravik.Mix;
using Miravik.Mix.Common;
using Miravik.Model;
using Point = System.Drawing.Point;
using Size = System.Drawing.Size;
using Rectangle = System.Drawing.Rectangle;
using Range = Microsoft.Office.Interop.Excel.Range;
using Application = Microsoft.Office.Interop.Excel.Application;
using Workbook = Microsoft.Office.Interop.Excel.Workbook;
using Worksheet = Microsoft.Office.Interop.Excel.Worksheet;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Globalization;

namespace Miravik.Excel.Controls
{
    /// <summary>
    /// 增强复制粘贴功能
    /// </summary>
    partial class CopyPasteManager
    {
        /// <summary>
        /// Gate checked first by the timer tick and the Excel event handlers. It becomes true when
        /// the pane control is created and false first thing in UnregisterExcelEvents, so late
        /// ticks and events return at once after the pane is gone.
        /// </summary>
        private static bool _isTaskPaneOpen = false;
        private static WebViewUserControl _currentForm = null;
        /// <summary>
        /// Settings used by the paste follow-up. HandleLoadConfig and HandleUpdateSettings replace
        /// the whole object rather than editing its properties.
        /// </summary>
        private static CopySettings _currentSettings = new CopySettings();

        // Excel事件注册状态跟踪
        private static bool _eventsRegistered = false;

        // 剪贴板监控
        private static bool _lastClipboardHasData = false;
        /// <summary>
        /// WinForms timer that polls copy mode every 100 ms. It is created once in
        /// StartClipboardMonitoring and disposed in StopClipboardMonitoring, so null means
        /// monitoring is off.
        /// </summary>
        private static Timer _clipboardTimer = null;
        /// <summary>
        /// State seen on the previous tick. Together with _lastClipboardHasData and
        /// _lastClipboardSignature, it makes the tick record a source only on an edge: copy mode
        /// just turned on, data just appeared, or the clipboard text changed.
        /// </summary>
        private static bool _lastCutCopyModeIsCopy = false;
        private static string _lastClipboardSignature = string.Empty;
        /// <summary>
        /// Workbook|sheet|address key of the last recorded source, compared in
        /// RecordCopySourceFromCurrentSelection so repeated ticks do not snapshot the same range
        /// again.
        /// </summary>
        private static string _lastRecordedCopyAddress = string.Empty;

        // 选择变化跟踪
        private static Range _lastSelection = null;
        private static DateTime _lastClipboardChangeTime = DateTime.MinValue;

        // 源区域信息
        private static Range _sourceRange = null;
        private static Worksheet _sourceWorksheet = null;
        /// <summary>
        /// One entry per source column and per source row, index 0 being the first. Their counts
        /// also size the paste target in GetEffectiveTargetRange.
        /// </summary>
        private static List<double> _sourceColumnWidths = new List<double>();
        private static List<double> _sourceRowHeights = new List<double>();
        /// <summary>
        /// Value2 and Formula snapshots taken at copy time: a 1-based object[,] for several cells,
        /// or a single value for one cell. OnSheetChange compares _sourceValues by reference to
        /// notice a newer copy made during its delay.
        /// </summary>
        private static object _sourceValues = null;
        private static object _sourceFormulas = null;
        /// <summary>
        /// Guard checked by every consumer of the source fields; the lists and snapshots only
        /// describe _sourceRange while this is true.
        /// </summary>
        private static bool _hasSourceInfo = false;

        /// <summary>
        /// The exact delegate instances attached to Excel, kept so UnregisterExcelEvents can detach
        /// the same instances.
        /// </summary>
        private static AppEvents_SheetSelectionChangeEventHandler _selectionChangeHandler;
        private static AppEvents_SheetChangeEventHandler _sheetChangeHandler;
        /// <summary>
        /// Limits the non-contiguous warning box to one per run of multi-area copies. It is reset
        /// after a contiguous source is recorded and on cleanup.
        /// </summary>
        private static bool _hasWarnedNonContiguousSource = false;
        /// <summary>
        /// Token of the undo snapshot taken by PreparePendingPasteUndo, with the workbook name,
        /// sheet name and inclusive 1-based bounds it covers. TakePendingPasteUndo hands the token
        /// on only if the real paste lies inside these bounds.
        /// </summary>
        private static string _pendingPasteUndoToken = null;
        private static string _pendingPasteWorkbookName = null;
        private static string _pendingPasteSheetName = null;
        private static int _pendingPasteStartRow = 0;
        private static int _pendingPasteStartColumn = 0;
        private static int _pendingPasteEndRow = 0;
        private static int _pendingPasteEndColumn = 0;
        /// <summary>
        /// Cell cap passed to ExcelCommon.UsedVisibleRange whenever a selection is normalized.
        /// RecordSourceRangeInfoInternal only logs when a source exceeds it and still records that
        /// source.
        /// </summary>
        private const long MAX_SOURCE_SNAPSHOT_CELLS = 200000L;
        /// <summary>
        /// Row and column spans above which source recording writes a log notice; they never stop
        /// recording.
        /// </summary>
        private const int MAX_SOURCE_SNAPSHOT_ROWS = 10000;
        private const int MAX_SOURCE_SNAPSHOT_COLUMNS = 1000;
        /// <summary>
        /// Threshold used only for the log message in IsRangeTooLarge; processing continues past
        /// it.
        /// </summary>
        private const long MAX_TARGET_OPERATION_CELLS = 200000L;

        /// <summary>
        /// Plain coordinates of the paste target, captured before OnSheetChange awaits, so no Range
        /// object from the event crosses the delay. ResolvePasteTargetRange turns them back into a
        /// range on the Excel thread.
        /// </summary>
        private sealed class PasteTargetContext
        {
            public string WorkbookName { get; set; }
            public string SheetName { get; set; }
            public int StartRow { get; set; }
            public int StartColumn { get; set; }
            public int EndRow { get; set; }
            public int EndColumn { get; set; }
        }

        /// <summary>
        /// Suspends screen updating, events and automatic calculation for a using block, then
        /// restores the values read at construction. Each property is read and set on its own, and
        /// failures are only logged, so a property whose read failed is still switched but not
        /// restored. Turning EnableEvents off keeps the follow-up writes from raising SheetChange
        /// and re-entering OnSheetChange.
        /// </summary>
        private sealed class ExcelStateScope : IDisposable
        {
            private readonly Application _app;
            private readonly bool _screenUpdating;
            private readonly bool _enableEvents;
            private readonly XlCalculation _calculation;
            private readonly bool _hasScreenUpdating;
            private readonly bool _hasEnableEvents;
            private readonly bool _hasCalculation;

            public ExcelStateScope(Application app)
            {
                // A null application throws before any property is read or changed.
                _app = app ?? throw new ArgumentNullException(nameof(app));
                try
                {
                    _screenUpdating = app.ScreenUpdating;
                    _hasScreenUpdating = true;
                }
                catch (Exception ex)
                {
                    LogHelper.Info("增强复制粘贴读取 ScreenUpdating 失败，跳过该状态恢复: " + ex.Message);
                }
                try
                {
                    _enableEvents = app.EnableEvents;
                    _hasEnableEvents = true;
                }
                catch (Exception ex)
                {
                    LogHelper.Info("增强复制粘贴读取 EnableEvents 失败，跳过该状态恢复: " + ex.Message);
                }
                try
                {
                    _calculation = app.Calculation;
                    _hasCalculation = true;
                }
                catch (Exception ex)
                {
                    LogHelper.Info("增强复制粘贴读取 Calculation 失败，跳过该状态恢复: " + ex.Message);
                }

                // The three changes come after all three reads, so the saved values are those in
                // effect before this scope.
                TrySetApplicationState("ScreenUpdating", () => app.ScreenUpdating = false);
                TrySetApplicationState("EnableEvents", () => app.EnableEvents = false);
                TrySetApplicationState("Calculation", () => app.Calculation = XlCalculation.xlCalculationManual);
            }

            /// <summary>
            /// Restores in reverse order of setting: calculation first, then events, and screen
            /// updating last; only properties whose read succeeded are restored.
            /// </summary>
            public void Dispose()
            {
                if (_hasCalculation)
                {
                    TrySetApplicationState("Calculation", () => _app.Calculation = _calculation);
                }
                if (_hasEnableEvents)
                {
                    TrySetApplicationState("EnableEvents", () => _app.EnableEvents = _enableEvents);
                }
                if (_hasScreenUpdating)
                {
                    TrySetApplicationState("ScreenUpdating", () => _app.ScreenUpdating = _screenUpdating);
                }
            }

            /// <summary>
            /// Runs one setter and logs any exception instead of throwing, so one refused property
            /// does not stop the others from being set or restored.
            /// </summary>
            private static void TrySetApplicationState(string stateName, Action setter)
            {
                try
                {
                    setter?.Invoke();
                }
                catch (Exception ex)
                {
                    LogHelper.Info($"增强复制粘贴设置 {stateName} 失败，继续执行: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Options the pane sends as camelCase JSON. After NormalizeSettings, ColumnWidthMode and
        /// RowHeightMode are AutoMatch, Force or None, and FormulaHandling is RelativeReference,
        /// AbsoluteReference or ValuesOnly. The five flags choose which format groups
        /// ApplyFormatOptions keeps after a paste.
        /// </summary>
        public class CopySettings
        {
            [JsonProperty("columnWidthMode")]
            public string ColumnWidthMode { get; set; } = "AutoMatch";

            [JsonProperty("rowHeightMode")]
            public string RowHeightMode { get; set; } = "AutoMatch";

            [JsonProperty("formulaHandling")]
            public string FormulaHandling { get; set; } = "RelativeReference";

            [JsonProperty("copyCellFormat")]
            public bool CopyCellFormat { get; set; } = true;

            [JsonProperty("copyNumberFormat")]
            public bool CopyNumberFormat { get; set; } = true;

            [JsonProperty("copyFontStyle")]
            public bool CopyFontStyle { get; set; } = true;

            [JsonProperty("copyBorderStyle")]
            public bool CopyBorderStyle { get; set; } = true;

            [JsonProperty("copyFillColor")]
            public bool CopyFillColor { get; set; } = true;
        }

        /// <summary>
        /// Replaces the remembered pre-copy selection. OnSheetSelectionChange calls it only outside
        /// copy mode, so during copy mode the value stays on the range that was selected when
        /// copying began.
        /// </summary>
        private static void SetLastSelection(Range selection)
        {
            _lastSelection = selection;
        }

        /// <summary>
        /// 获取复制粘贴管理器
        /// </summary>
        /// <returns>Windows窗体</returns>
        internal static UserControl GetCopyPasteManager()
        {
            try
            {
                // 获取HTML文件路径
                string htmlPath = new Uri(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ExcelHtml", "CopyPasteManager.html")).AbsoluteUri;

                // 创建并显示WebView窗体
                WebViewUserControl form = new WebViewUserControl(htmlPath);
                _currentForm = form;
                
                // 设置窗体关闭时标记为false
                form.Disposed += (sender, args) => 
                {
                    // Disposing the pane control detaches the Excel handlers, stops the timer,
                    // clears all copy and pending-undo state, and drops the control reference.
                    HandleTaskPaneDisposed();
                };
                
                // 设置窗体显示时标记为true
                _isTaskPaneOpen = true;
                
                // 任务窗格显示后自动注册Excel事件
                RegisterExcelEvents();

                // 注册消息处理程序
                form.RegisterHandler(async (action, payload, id) =>
                {
                    try
                    {
                        // Every page message goes through HandleWebMessage. Any exception,
                        // including an unknown action, is both pushed to the page as ErrorResponse
                        // and returned as a failure result.
                        return await HandleWebMessage(action, payload, id, form);
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error($"处理Web消息失败: {ex.Message}", ex);
                        form.SendSafeMessage("ErrorResponse", new { success = false, message = ex.Message});
                        return JToken.FromObject(new { success = false, message = ex.Message });
                    }
                });

                return form;
            }
            catch (Exception ex)
            {
                InfoBox.ShowError("创建增强复制粘贴功能工具失败：" + ex.Message);
                // On any setup failure the user sees an error box and the caller gets null instead
                // of a control.
                return null;
            }
        }
        /// <summary>
        /// 移除Excel事件注册
        /// </summary>
        private static void UnregisterExcelEvents()
        {
            try
            {
                // Cleared first so a timer tick or event handler that runs during teardown exits
                // at its first check.
                _isTaskPaneOpen = false;

                var app = GetExcelApp();
                // When nothing was registered or Excel cannot be reached, there are no handlers to
                // detach. The timer and copy state are still cleaned up, so a closed pane leaves
                // no stale source or open pending undo token.
                if (!_eventsRegistered || app == null)
                {
                    StopClipboardMonitoring();
                    ClearSourceRangeState();
                    _eventsRegistered = false;
                    return;
                }

                if (_selectionChangeHandler != null)
                {
                    app.SheetSelectionChange -= _selectionChangeHandler;
                    _selectionChangeHandler = null;
                }

                if (_sheetChangeHandler != null)
                {
                    app.SheetChange -= _sheetChangeHandler;
                    _sheetChangeHandler = null;
                }

                StopClipboardMonitoring();
                ClearSourceRangeState();
                _eventsRegistered = false;
                LogHelper.Info("增强复制粘贴功能：Excel事件已移除");
            }
            catch (Exception ex)
            {
                LogHelper.Error("移除Excel事件失败: " + ex.Message, ex);
            }
        }

        private static void HandleTaskPaneDisposed()
        {
            try
            {
                UnregisterExcelEvents();
                _currentForm = null;
            }
            catch (Exception ex)
            {
                LogHelper.Error("增强复制粘贴功能清理失败: " + ex.Message, ex);
            }
        }

        private static void ClearSourceRangeState()
        {
            // The pending pre-paste token is aborted before the source is dropped, so an open
            // token does not outlive the bounds that validate it.
            AbortPendingPasteUndo();
            // The field is nulled before the old COM reference is released, so _sourceRange does
            // not point at a released object.
            var oldSourceRange = _sourceRange;
            _sourceRange = null;
            _sourceWorksheet = null;
            _sourceColumnWidths.Clear();
            _sourceRowHeights.Clear();
            _sourceValues = null;
            _sourceFormulas = null;
            _hasSourceInfo = false;
            if (oldSourceRange != null) ReleaseComObjectSafely(oldSourceRange);
            SetLastSelection(null);
            _lastClipboardHasData = false;
            _lastCutCopyModeIsCopy = false;
            _lastClipboardSignature = string.Empty;
            _lastRecordedCopyAddress = string.Empty;
            _lastClipboardChangeTime = DateTime.MinValue;
            _hasWarnedNonContiguousSource = false;
        }

        /// <summary>
        /// Takes ownership of the given range and releases the previous one. The new range is
        /// released later by this method or by ClearSourceRangeState, so callers must not release
        /// it themselves.
        /// </summary>
        private static void SetSourceRangeState(Range sourceRange, Worksheet sourceWorksheet)
        {
            if (_sourceRange != null) ReleaseComObjectSafely(_sourceRange);
            _sourceRange = sourceRange;
            _sourceWorksheet = sourceWorksheet;
        }

        /// <summary>
        /// 启动剪贴板监控
        /// </summary>
        private static void StartClipboardMonitoring()
        {
            try
            {
                // A second call keeps the single existing timer.
                if (_clipboardTimer != null)
                {
                    return; // 已经启动
                }

                _clipboardTimer = new Timer();
                _clipboardTimer.Interval = 100; // 每100毫秒检查一次
                // A WinForms timer raises Tick on the message loop of the thread that created it,
                // and the handler calls Clipboard and the Excel object model from that thread.
                _clipboardTimer.Tick += ClipboardTimer_Tick;
                _clipboardTimer.Start();
                LogHelper.Info("剪贴板监控已启动");
            }
            catch (Exception ex)
            {
                LogHelper.Error("启动剪贴板监控失败: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// 停止剪贴板监控
        /// </summary>
        private static void StopClipboardMonitoring()
        {
            try
            {
                // Calling this when no timer exists does nothing.
                if (_clipboardTimer != null)
                {
                    _clipboardTimer.Stop();
                    _clipboardTimer.Dispose();
                    _clipboardTimer = null;
                    LogHelper.Info("剪贴板监控已停止");
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("停止剪贴板监控失败: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// 剪贴板定时器事件处理
        /// </summary>
        private static void ClipboardTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                if (!_isTaskPaneOpen)
                {
                    return;
                }

                var app = GetExcelApp();
                if (app == null) return;

                // 检查是否是复制操作（只有复制操作才记录源区域信息）
                bool isCopyMode = IsExcelCopyMode(app);
                // Outside copy mode, including cut mode, the edge state is cleared, so the next
                // switch into copy mode counts as a new copy.
                if (!isCopyMode)
                {
                    // 不是复制操作，跳过
                    _lastCutCopyModeIsCopy = false;
                    _lastClipboardHasData = false;
                    return;
                }

                // CSV or text on the clipboard counts as data; the signature is only computed when
                // one of them is present.
                bool hasClipboardData = Clipboard.ContainsData(DataFormats.GetFormat(DataFormats.CommaSeparatedValue).Name)
                                    || Clipboard.ContainsText();
                var clipboardSignature = hasClipboardData ? GetClipboardSignature() : string.Empty;

                // 检查是否是新的复制操作
                if (!_lastCutCopyModeIsCopy
                    || !_lastClipboardHasData
                    || !string.Equals(_lastClipboardSignature, clipboardSignature, StringComparison.Ordinal))
                {
                    _lastClipboardChangeTime = DateTime.Now;
                    _lastClipboardSignature = clipboardSignature;
                    RecordCopySourceFromCurrentSelection("剪贴板监控检测到新的复制操作");
                }

                // These are updated only after recording. If recording throws,
                // _lastCutCopyModeIsCopy keeps its old value, so the next tick treats the copy as
                // new and tries again.
                _lastClipboardHasData = hasClipboardData;
                _lastCutCopyModeIsCopy = true;
            }
            catch (Exception ex)
            {
                LogHelper.Info("增强复制粘贴剪贴板监控失败，按无新复制处理: " + ex.Message);
            }
        }

        /// <summary>
        /// Application.CutCopyMode is false when nothing is marked, or an XlCutCopyMode number
        /// while a marquee shows (xlCopy = 1, xlCut = 2). A bool is returned as it is, and a number
        /// counts only when it equals 1. Anything else is compared as text with "1" or the name
        /// xlCopy. A failed read counts as not copying.
        /// </summary>
        private static bool IsExcelCopyMode(Application app)
        {
            try
            {
                if (app == null) return false;
                var cutCopyMode = app.CutCopyMode;
                if (cutCopyMode == null) return false;
                if (cutCopyMode is bool value) return value;
                try
                {
                    return Convert.ToInt32(cutCopyMode, CultureInfo.InvariantCulture) == 1;
                }
                catch
                {
                    var text = Convert.ToString(cutCopyMode, CultureInfo.InvariantCulture);
                    return string.Equals(text, ((int)XlCutCopyMode.xlCopy).ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal)
                        || string.Equals(text, XlCutCopyMode.xlCopy.ToString(), StringComparison.OrdinalIgnoreCase);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info("增强复制粘贴读取 Excel 复制状态失败，按非复制状态处理: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Builds a fingerprint from the text length plus hashes of the first and last 256
        /// characters, preferring CSV over plain text. A 1,000-character copy hashes characters
        /// 0–255 and 744–999 and gives "1000:h1:h2". Text of 256 characters or fewer hashes only
        /// the head, and the tail part hashes an empty string. Texts with equal length, head and
        /// tail compare equal even if their middles differ; empty text or a failure gives an empty
        /// signature.
        /// </summary>
        private static string GetClipboardSignature()
        {
            try
            {
                string clipboardText = string.Empty;
                if (Clipboard.ContainsText(TextDataFormat.CommaSeparatedValue))
                {
                    clipboardText = Clipboard.GetText(TextDataFormat.CommaSeparatedValue);
                }
                else if (Clipboard.ContainsText())
                {
                    clipboardText = Clipboard.GetText();
                }

                if (string.IsNullOrEmpty(clipboardText)) return string.Empty;
                int previewLength = Math.Min(256, clipboardText.Length);
                string head = clipboardText.Substring(0, previewLength);
                string tail = clipboardText.Length > 256
                    ? clipboardText.Substring(clipboardText.Length - previewLength, previewLength)
                    : string.Empty;
                return $"{clipboardText.Length}:{head.GetHashCode()}:{tail.GetHashCode()}";
            }
            catch (Exception ex)
            {
                LogHelper.Info("增强复制粘贴读取剪贴板签名失败，按空剪贴板签名处理: " + ex.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// Prefers _lastSelection over the current selection, because selection changes made in
        /// copy mode do not update _lastSelection, which therefore still holds the range selected
        /// before copying. The range key is compared with the last recorded one to skip duplicates.
        /// In finally, only the normalized current selection may be released, and only when its key
        /// differs from the raw selection, _lastSelection and the new _sourceRange.
        /// </summary>
        private static void RecordCopySourceFromCurrentSelection(string reason)
        {
            var app = GetExcelApp();
            if (app == null) return;

            Range currentSelection = null;
            Range normalizedSelection = null;
            Range rangeToRecord = null;
            try
            {
                currentSelection = app.Selection as Range;
                normalizedSelection = NormalizeSelectionRange(currentSelection);
                rangeToRecord = _lastSelection ?? normalizedSelection;
                if (rangeToRecord == null) return;

                string rangeKey = BuildRangeKey(rangeToRecord);
                if (string.Equals(rangeKey, _lastRecordedCopyAddress, StringComparison.Ordinal))
                {
                    return;
                }

                LogHelper.Info($"{reason}，更新源区域：{rangeToRecord.get_Address(Type.Missing, Type.Missing, XlReferenceStyle.xlA1)}");
                RecordSourceRangeInfoFromRange(rangeToRecord);
                _lastRecordedCopyAddress = rangeKey;
            }
            finally
            {
                ReleaseDistinctRange(normalizedSelection, currentSelection, _lastSelection, _sourceRange);
            }
        }

        /// <summary>
        /// 记录源区域信息
        /// </summary>
        private static void RecordSourceRangeInfo()
        {
            // Records the current selection directly, without the _lastSelection preference or the
            // duplicate-key check of RecordCopySourceFromCurrentSelection; any failure clears
            // _hasSourceInfo.
            Range selection = null;
            Range normalized = null;
            try
            {
                if (!_isTaskPaneOpen) return;

                var app = GetExcelApp();
                if (app == null) return;

                // 获取当前选择
                selection = app.Selection as Range;
                normalized = NormalizeSelectionRange(selection);
                if (normalized == null) return;

                RecordSourceRangeInfoFromRange(normalized);
            }
            catch (Exception ex)
            {
                LogHelper.Error("记录源区域信息失败: " + ex.Message, ex);
                _hasSourceInfo = false;
            }
            finally
            {
                ReleaseDistinctRange(normalized, selection, _sourceRange, _lastSelection);
            }
        }

        /// <summary>
        /// 记录源区域信息（从指定区域）
        /// </summary>
        private static void RecordSourceRangeInfoFromRange(Range sourceRange)
        {
            try
            {
                if (sourceRange == null) return;
                // Snapshots are taken only on the Excel dispatcher thread. From any other thread
                // the call throws, is logged, and leaves _hasSourceInfo false, which also discards
                // the previous source for pasting.
                if (!ExcelStaDispatcher.Instance.IsOnDispatcherThread)
                {
                    throw new InvalidOperationException("复制源信息只能在 Excel 主线程采集。");
                }
                RecordSourceRangeInfoInternal(sourceRange);
            }
            catch (Exception ex)
            {
                LogHelper.Error($"记录源区域信息失败: {ex.Message}", ex);
                _hasSourceInfo = false;
            }
        }

        /// <summary>
        /// True for a multi-area range such as A1:B2,D4; a null range gives false.
        /// </summary>
        private static bool HasMultipleAreas(Range range)
        {
            Areas areas = null;
            areas = range?.Areas;
            return areas != null && areas.Count > 1;
        }

        /// <summary>
        /// Top-left cell of the first area, which anchors the paste target even when the selection
        /// has several areas.
        /// </summary>
        private static Range GetTopLeftCell(Range range)
        {
            Areas areas = null;
            if (range == null) return null;
            areas = range.Areas;
            Range firstArea = areas?[1];
            return firstArea?.Cells?[1, 1] as Range;
        }

        private static int GetRangeRowCount(Range range)
        {
            return GetRangeDimensionCount(range?.Rows, "行");
        }

        private static int GetRangeColumnCount(Range range)
        {
            return GetRangeDimensionCount(range?.Columns, "列");
        }

        /// <summary>
        /// Counts rows or columns through ExcelRangeMetrics with 0 as fallback. Zero, a negative
        /// count, or one above int.MaxValue is logged and returned as 0, which callers treat as an
        /// unusable range.
        /// </summary>
        private static int GetRangeDimensionCount(Range dimensionRange, string dimensionName)
        {
            if (dimensionRange == null) return 0;
            var count = ExcelRangeMetrics.GetDimensionCount(dimensionRange, dimensionName, 0L);
            if (count <= 0 || count > int.MaxValue)
            {
                LogHelper.Info($"增强复制粘贴统计区域{dimensionName}数超出可处理范围，按不可用区域处理: {count}");
                return 0;
            }
            return (int)count;
        }

        private static long GetRangeCount(Range range, string rangeName)
        {
            if (range == null) return 0;
            return GetRangeCountWithFallback(range, rangeName + "数", 0L);
        }

        /// <summary>
        /// Total cell count as a long; any exception yields the given fallback.
        /// </summary>
        private static long GetRangeCountWithFallback(Range range, string rangeName, long fallback)
        {
            if (range == null) return fallback;
            try
            {
                return ExcelRangeMetrics.GetCellCount(range);
            }
            catch (Exception ex)
            {
                LogHelper.Info("CopyPasteManager.GetRangeCountWithFallback 读取选区大小失败，按保护值处理: " + ex.Message);
                return fallback;
            }
        }

        /// <summary>
        /// Unknown sizes count as huge: a null range, a non-positive count or a failed count all
        /// give long.MaxValue, so size checks lean toward "large".
        /// </summary>
        private static long GetRangeCellCountForLimit(Range range, string rangeName)
        {
            if (range == null) return long.MaxValue;
            try
            {
                var count = GetRangeCountWithFallback(range, rangeName + "大小", long.MaxValue);
                return count > 0 ? count : long.MaxValue;
            }
            catch (Exception ex)
            {
                LogHelper.Info("增强复制粘贴统计" + rangeName + "大小失败，按超大区域处理: " + ex.Message);
                return long.MaxValue;
            }
        }

        /// <summary>
        /// Whole worksheet column or row at a 1-based absolute index, used when widths and heights
        /// are read or set for entire columns and rows.
        /// </summary>
        private static Range GetWorksheetColumn(Worksheet worksheet, int columnIndex)
        {
            return (worksheet?.Columns)?[columnIndex, Type.Missing] as Range;
        }

        private static Range GetWorksheetRow(Worksheet worksheet, int rowIndex)
        {
            return (worksheet?.Rows)?[rowIndex, Type.Missing] as Range;
        }

        /// <summary>
        /// Column or row relative to the range and 1-based, so index 1 is the range's first column
        /// or row wherever it sits on the sheet.
        /// </summary>
        private static Range GetRangeColumn(Range range, int columnIndex)
        {
            return (range?.Columns)?[columnIndex, Type.Missing] as Range;
        }

        private static Range GetRangeRow(Range range, int rowIndex)
        {
            return (range?.Rows)?[rowIndex, Type.Missing] as Range;
        }

        private static Range GetRangeCell(Range range, int rowIndex, int columnIndex)
        {
            // Cell at (row, column) relative to the range, both 1-based.
            return (range?.Cells)?[rowIndex, columnIndex] as Range;
        }

        private static void RecordSourceRangeInfoInternal(Range sourceRange)
        {
            // Once SetSourceRangeState runs, the normalized range belongs to _sourceRange, and
            // transferred stops finally from releasing it. An early return or failure before that
            // point releases it here.
            Range normalized = null;
            bool transferred = false;
            try
            {
                normalized = NormalizeSelectionRange(sourceRange);
                sourceRange = normalized;
                if (sourceRange == null) return;
                // Multi-area copies are not recorded. The warning box appears once until a
                // contiguous source is recorded, and _hasSourceInfo is cleared so the previous
                // source is no longer used for pastes.
                if (HasMultipleAreas(sourceRange))
                {
                    LogHelper.Info($"源区域不是连续区域，跳过记录：{sourceRange.get_Address(Type.Missing, Type.Missing, XlReferenceStyle.xlA1)}");
                    if (!_hasWarnedNonContiguousSource)
                    {
                        _hasWarnedNonContiguousSource = true;
                        InfoBox.ShowWarning("加强粘贴表格只支持连续单元格区域，请重新选择连续区域后再复制。");
                    }
                    _hasSourceInfo = false;
                    return;
                }

                _hasWarnedNonContiguousSource = false;

                // These size checks only log; large sources are still recorded in full, one column
                // and one row at a time.
                var cellCount = GetRangeCellCountForLimit(sourceRange, "源区域");
                if (cellCount > MAX_SOURCE_SNAPSHOT_CELLS)
                {
                    LogHelper.Info($"源区域较大（{cellCount} 个单元格），将继续记录增强粘贴源区域信息，可能耗时较长：{sourceRange.get_Address(Type.Missing, Type.Missing, XlReferenceStyle.xlA1)}");
                }

                int rowCount = GetRangeRowCount(sourceRange);
                int colCount = GetRangeColumnCount(sourceRange);
                if (rowCount > MAX_SOURCE_SNAPSHOT_ROWS || colCount > MAX_SOURCE_SNAPSHOT_COLUMNS)
                {
                    LogHelper.Info($"源区域跨度较大（{rowCount} 行 x {colCount} 列），将继续逐行逐列记录增强粘贴信息：{sourceRange.get_Address(Type.Missing, Type.Missing, XlReferenceStyle.xlA1)}");
                }

                // From here the old source is released and replaced. An exception later in this
                // method leaves the new range in the field but with _hasSourceInfo false.
                SetSourceRangeState(sourceRange, sourceRange.Worksheet);
                transferred = true;
                _sourceColumnWidths.Clear();
                _sourceRowHeights.Clear();

                // One read each over the whole range: scalars for a single cell, otherwise 1-based
                // 2-D arrays read by GetSnapshotValue and ApplySourceValuesToTarget.
                _sourceValues = sourceRange.Value2;
                _sourceFormulas = sourceRange.Formula;

                // Each width comes from the whole worksheet column at the absolute index, for
                // example columns 3, 4 and 5 for a source at C5:E6. If that read fails, the
                // range's own i-th column is tried, and if that also fails 8.43 is stored. Every
                // column adds exactly one entry.
                for (int i = 0; i < colCount; i++)
                {
                    try
                    {
                        int colIndex = _sourceRange.Column + i;
                        double colWidth = GetWorksheetColumn(_sourceRange.Worksheet, colIndex).ColumnWidth;
                        _sourceColumnWidths.Add(colWidth);
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error($"记录第{i + 1}列列宽失败: {ex.Message}", ex);
                        try
                        {
                            double fallbackColWidth = GetRangeColumn(_sourceRange, i + 1).ColumnWidth;
                            _sourceColumnWidths.Add(fallbackColWidth);
                        }
                        catch (Exception fallbackEx)
                        {
                            LogHelper.Info($"增强复制粘贴读取源区域列宽失败，使用默认列宽。列序号: {i + 1}, 错误: {fallbackEx.Message}");
                            _sourceColumnWidths.Add(8.43);
                        }
                    }
                }

                // Row heights use the same three-step order, with 15.0 as the last resort, adding
                // one entry per source row.
                for (int i = 0; i < rowCount; i++)
                {
                    try
                    {
                        int rowIndex = _sourceRange.Row + i;
                        double rowHeight = GetWorksheetRow(_sourceRange.Worksheet, rowIndex).RowHeight;
                        _sourceRowHeights.Add(rowHeight);
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error($"记录第{i + 1}行行高失败: {ex.Message}", ex);
                        try
                        {
                            double fallbackRowHeight = GetRangeRow(_sourceRange, i + 1).RowHeight;
                            _sourceRowHeights.Add(fallbackRowHeight);
                        }
                        catch (Exception fallbackEx)
                        {
                            LogHelper.Info($"增强复制粘贴读取源区域行高失败，使用默认行高。行序号: {i + 1}, 错误: {fallbackEx.Message}");
                            _sourceRowHeights.Add(15.0);
                        }
                    }
                }

                // The stored key is what RecordCopySourceFromCurrentSelection compares against to
                // skip re-recording the same range.
                _hasSourceInfo = true;
                _lastRecordedCopyAddress = BuildRangeKey(_sourceRange);
                LogHelper.Info($"已记录源区域信息：{_sourceRange.get_Address(Type.Missing, Type.Missing, XlReferenceStyle.xlA1)}，列数：{_sourceColumnWidths.Count}，行数：{_sourceRowHeights.Count}");
                if (_sourceColumnWidths.Count > 0)
                {
                    LogHelper.Info($"源区域列宽：{string.Join(", ", _sourceColumnWidths)}");
                }
                if (_sourceRowHeights.Count > 0)
                {
                    LogHelper.Info($"源区域行高：{string.Join(", ", _sourceRowHeights)}");
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"记录源区域信息失败: {ex.Message}", ex);
                _hasSourceInfo = false;
            }
            finally
            {
                if (!transferred && normalized != null)
                {
                    ReleaseComObjectSafely(normalized);
                }
            }
        }

        /// <summary>
        /// The key has the form full path|sheet|address, for example "&lt;full
        /// path&gt;|Sheet1|$A$1:$B$3". If reading the workbook or sheet fails, the A1 address alone
        /// is used, and an empty string when even that fails.
        /// </summary>
        private static string BuildRangeKey(Range range)
        {
            try
            {
                if (range == null) return string.Empty;

                var worksheet = range.Worksheet;
                var workbook = worksheet?.Parent as Workbook;
                var workbookPath = workbook?.FullName ?? string.Empty;
                var sheetName = worksheet?.Name ?? string.Empty;
                return $"{workbookPath}|{sheetName}|{GetSafeRangeAddress(range)}";
            }
            catch (Exception ex)
            {
                LogHelper.Info($"增强复制粘贴构建区域标识失败，尝试仅使用地址: {ex.Message}");
                try
                {
                    return range?.get_Address(Type.Missing, Type.Missing, XlReferenceStyle.xlA1) ?? string.Empty;
                }
                catch (Exception innerEx)
                {
                    LogHelper.Info($"增强复制粘贴读取区域地址失败，返回空标识: {innerEx.Message}");
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Returns the A1 address. Failing that, it builds a single-cell absolute address from the
        /// range's first row and column (row 5, column 3 gives "$C$5"), and otherwise returns the
        /// fallback.
        /// </summary>
        private static string GetSafeRangeAddress(Range range, string fallback = "")
        {
            if (range == null)
            {
                return fallback ?? string.Empty;
            }

            try
            {
                var address = range.get_Address(Type.Missing, Type.Missing, XlReferenceStyle.xlA1);
                if (address != null)
                {
                    return Convert.ToString(address);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info($"增强复制粘贴获取区域地址失败，使用行列兜底: {ex.Message}");
            }

            try
            {
                return "$" + BuildColumnAddress(range.Column) + "$" + range.Row;
            }
            catch
            {
                return fallback ?? string.Empty;
            }
        }

        /// <summary>
        /// Every selection passes through ExcelCommon.UsedVisibleRange with the source cell cap
        /// before use. An exception there yields null, which callers treat as no usable range.
        /// </summary>
        private static Range NormalizeSelectionRange(Range range)
        {
            try
            {
                return ExcelCommon.UsedVisibleRange(range, MAX_SOURCE_SNAPSHOT_CELLS);
            }
            catch (Exception ex)
            {
                LogHelper.Info($"增强复制粘贴收缩选区到已用可见区域失败，按无有效来源处理: {ex.Message}");
                return null;
            }
        }

        private static void OnSheetSelectionChange(object Sh, Range Target)
        {
            // In copy mode a selection change is taken as choosing the paste destination. The
            // source is backfilled from _lastSelection if the timer has not recorded one yet, and
            // an undo snapshot of the new selection is prepared. Outside copy mode the normalized
            // selection is remembered as the candidate source for the next copy.
            try
            {
                if (!_isTaskPaneOpen) return;

                var app = GetExcelApp();
                bool isCopyMode = IsExcelCopyMode(app);

                // 复制模式下选择变化：补记复制源，并为粘贴目标准备撤销快照
                if (isCopyMode)
                {
                    if (!_hasSourceInfo && _lastSelection != null)
                    {
                        try
                        {
                            RecordSourceRangeInfoFromRange(_lastSelection);
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Info($"增强复制粘贴记录复制源区域失败: {ex.Message}");
                        }
                    }
                    PreparePendingPasteUndo(Target);
                }
                else
                {
                    SetLastSelection(NormalizeSelectionRange(Target));
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("处理选择变化事件失败: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// 在选择变化时记录并校验真实粘贴目标的撤销快照。
        /// </summary>
        private static void PreparePendingPasteUndo(Range target)
        {
            Range normalized = null;
            Range normalizedTarget = null;
            string token = null;
            try
            {
                // The earlier pending snapshot is aborted first, so this path keeps at most one
                // pre-paste token open.
                AbortPendingPasteUndo();
                normalized = NormalizeSelectionRange(target);
                if (normalized == null)
                {
                    LogHelper.Info("增强复制粘贴未能收缩粘贴目标选区，跳过附加快照以保留 Excel 原生粘贴。");
                    return;
                }

                // The snapshot covers the region the enhancement will write: anchored at the
                // selection's top-left and sized to the source by GetEffectiveTargetRange, not the
                // raw selection.
                normalizedTarget = GetEffectiveTargetRange(normalized);
                // A null effective range, from a target past the sheet edge or a failure, means no
                // snapshot is taken, and the later paste is left as Excel produced it.
                if (normalizedTarget == null || IsRangeTooLarge(normalizedTarget, MAX_TARGET_OPERATION_CELLS))
                {
                    return;
                }

                // Every exit below either stores this token in the pending fields or aborts it.
                token = UnDoManager.Begin("IxmeZo");
                Worksheet targetWorksheet = normalizedTarget.Worksheet;
                if (targetWorksheet == null)
                {
                    UnDoManager.Abort(token);
                    token = null;
                    LogHelper.Info("增强复制粘贴无法获取目标工作表，本次仅保留 Excel 原生粘贴和撤销");
                    return;
                }

                UnDoManager.SnapshotRange(token, targetWorksheet.Name, normalizedTarget, UnDoOperationType.Write, null,
                    false, true, true, true, true, false, false, false, false, true, true, false, false, false);
                // A snapshot that cannot be restored exactly is dropped, leaving Excel's own paste
                // and undo untouched.
                if (!UnDoManager.CanRestoreExactly(token))
                {
                    UnDoManager.Abort(token);
                    token = null;
                    LogHelper.Info("增强复制粘贴目标状态无法完整快照，本次仅保留 Excel 原生粘贴和撤销");
                    return;
                }

                _pendingPasteUndoToken = token;
                GetRangeWorkbookAndSheetName(normalizedTarget, out var workbookName, out var sheetName);
                _pendingPasteWorkbookName = workbookName;
                _pendingPasteSheetName = sheetName;
                // Bounds are stored as inclusive 1-based coordinates. A 3-row by 2-column target
                // at C10 stores rows 10–12 and columns 3–4.
                _pendingPasteStartRow = normalizedTarget.Row;
                _pendingPasteStartColumn = normalizedTarget.Column;
                _pendingPasteEndRow = normalizedTarget.Row + GetRangeRowCount(normalizedTarget) - 1;
                _pendingPasteEndColumn = normalizedTarget.Column + GetRangeColumnCount(normalizedTarget) - 1;
                // Clearing the local copy marks the hand-over, so the catch block cannot abort a
                // token that now belongs to the pending fields.
                token = null;
            }
            catch (Exception ex)
            {
                // The local token is aborted only if it never reached the pending fields;
                // AbortPendingPasteUndo then clears whatever is pending.
                if (!string.IsNullOrEmpty(token) && string.IsNullOrEmpty(_pendingPasteUndoToken))
                {
                    UnDoManager.Abort(token);
                }
                AbortPendingPasteUndo();
                LogHelper.Error("增强复制粘贴记录粘贴前目标状态失败: " + ex.Message, ex);
            }
            finally
            {
                // The effective range is released unless its key matches the normalized range or
                // the event's target. The normalized range is released unless it matches the
                // target. The Target passed in by Excel is never the range released here.
                ReleaseDistinctRange(normalizedTarget, normalized, target);
                ReleaseDistinctRange(normalized, target);
            }
        }

        /// <summary>
        /// 取出并校验供 SheetChange 使用的粘贴前快照，防止异步旧快照污染后续粘贴。
        /// </summary>
        private static string TakePendingPasteUndo(Range actualTarget)
        {
            // With no pending token or no target, null is returned and any pending state is kept.
            if (string.IsNullOrEmpty(_pendingPasteUndoToken) || actualTarget == null) return null;
            Range normalizedActualTarget = null;
            try
            {
                // The real target is resized exactly as in PreparePendingPasteUndo, then must lie
                // inside the stored bounds on the same workbook and sheet, with names compared
                // ignoring case. With stored B5:D7, a paste anchored at B5 resolves to B5:D7 and
                // hands the token over. One anchored at C5 resolves to C5:E7, whose end column 5
                // exceeds 4, so the token is aborted.
                normalizedActualTarget = GetEffectiveTargetRange(actualTarget) ?? actualTarget;
                GetRangeWorkbookAndSheetName(normalizedActualTarget, out var actualWorkbook, out var actualSheet);
                int actualEndRow = normalizedActualTarget.Row + GetRangeRowCount(normalizedActualTarget) - 1;
                int actualEndColumn = normalizedActualTarget.Column + GetRangeColumnCount(normalizedActualTarget) - 1;
                bool contained = string.Equals(actualWorkbook, _pendingPasteWorkbookName, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(actualSheet, _pendingPasteSheetName, StringComparison.OrdinalIgnoreCase)
                    && normalizedActualTarget.Row >= _pendingPasteStartRow
                    && normalizedActualTarget.Column >= _pendingPasteStartColumn
                    && actualEndRow <= _pendingPasteEndRow
                    && actualEndColumn <= _pendingPasteEndColumn;
                if (!contained)
                {
                    LogHelper.Info("增强复制粘贴的实际目标超出粘贴前快照，放弃该撤销快照");
                    AbortPendingPasteUndo();
                    return null;
                }

                // On success the fields are cleared without aborting, so the caller now owns the
                // token and must commit or abort it.
                var token = _pendingPasteUndoToken;
                ClearPendingPasteUndoFields();
                return token;
            }
            catch (Exception ex)
            {
                LogHelper.Error("增强复制粘贴校验粘贴前快照失败: " + ex.Message, ex);
                AbortPendingPasteUndo();
                return null;
            }
            finally
            {
                ReleaseDistinctRange(normalizedActualTarget, actualTarget);
            }
        }

        /// <summary>
        /// Workbook name (not full path) and sheet name, as empty strings when unavailable. These
        /// are the identifiers stored for pending snapshots and paste contexts; exceptions from the
        /// reads reach the caller.
        /// </summary>
        private static void GetRangeWorkbookAndSheetName(Range range, out string workbookName, out string sheetName)
        {
            workbookName = string.Empty;
            sheetName = string.Empty;
            Worksheet worksheet = null;
            Workbook workbook = null;
            worksheet = range?.Worksheet;
            workbook = worksheet?.Parent as Workbook;
            workbookName = workbook?.Name ?? string.Empty;
            sheetName = worksheet?.Name ?? string.Empty;
        }

        /// <summary>
        /// Releases a range's COM reference unless its workbook|sheet|address key matches one of
        /// the owners, which are ranges still held by a field or the caller. Matching is by key,
        /// not object identity, so a separate object for the same address is also kept.
        /// </summary>
        private static void ReleaseDistinctRange(Range range, params Range[] owners)
        {
            if (range == null) return;
            if (owners != null)
            {
                foreach (var owner in owners)
                {
                    if (IsSameRangeAddress(range, owner)) return;
                }
            }
            ReleaseComObjectSafely(range);
        }

        /// <summary>
        /// Equal only when both keys are non-blank and match ignoring case. A null side or a
        /// failure counts as different, which lets ReleaseDistinctRange go ahead and release.
        /// </summary>
        private static bool IsSameRangeAddress(Range left, Range right)
        {
            if (left == null || right == null) return false;
            try
            {
                string leftKey = BuildRangeKey(left);
                string rightKey = BuildRangeKey(right);
                return !string.IsNullOrWhiteSpace(leftKey)
                    && string.Equals(leftKey, rightKey, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                LogHelper.Info("增强复制粘贴比较区域地址失败，按不同区域处理: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The fields are cleared before Abort runs, so the pending state is gone even if Abort
        /// throws.
        /// </summary>
        private static void AbortPendingPasteUndo()
        {
            var token = _pendingPasteUndoToken;
            ClearPendingPasteUndoFields();
            if (!string.IsNullOrEmpty(token))
            {
                UnDoManager.Abort(token);
            }
        }

        private static void ClearPendingPasteUndoFields()
        {
            _pendingPasteUndoToken = null;
            _pendingPasteWorkbookName = null;
            _pendingPasteSheetName = null;
            _pendingPasteStartRow = 0;
            _pendingPasteStartColumn = 0;
            _pendingPasteEndRow = 0;
            _pendingPasteEndColumn = 0;
        }

        /// <summary>
        /// 工作表变化事件处理
        /// </summary>
        private static async void OnSheetChange(object Sh, Range Target)
        {
            try
            {
                // 如果功能已关闭或设置为空，不处理
                if (!_isTaskPaneOpen || _currentSettings == null) return;
                if (Target == null) return;

                // 检测是否为粘贴操作：通过检查目标区域的大小是否与源区域匹配
                bool isPasteOperation = false;
                // Paste detection is a size test: equal row and column counts with the recorded
                // source count as a paste. When sizes differ, the change still counts if the
                // clipboard holds CSV or text.
                if (_hasSourceInfo && _sourceRange != null)
                {
                    int targetRows = GetRangeRowCount(Target);
                    int targetCols = GetRangeColumnCount(Target);
                    int sourceRows = GetRangeRowCount(_sourceRange);
                    int sourceCols = GetRangeColumnCount(_sourceRange);

                    // 如果目标区域与源区域大小完全匹配，很可能是粘贴操作
                    if (targetRows == sourceRows && targetCols == sourceCols)
                    {
                        isPasteOperation = true;
                        LogHelper.Info($"检测到粘贴操作：目标区域 {Target.get_Address(Type.Missing, Type.Missing, XlReferenceStyle.xlA1)} 与源区域 {_sourceRange.get_Address(Type.Missing, Type.Missing, XlReferenceStyle.xlA1)} 大小匹配（{targetRows}行 x {targetCols}列）");
                    }
                    else
                    {
                        // 如果大小不匹配，但剪贴板有数据，仍然认为是粘贴操作（可能源区域已过期）
                        // 这种情况下，我们仍然尝试应用规则
                        try
                        {
                            if (Clipboard.ContainsData(DataFormats.GetFormat(DataFormats.CommaSeparatedValue).Name)
                                || Clipboard.ContainsText())
                            {
                                isPasteOperation = true;
                                LogHelper.Info($"检测到可能的粘贴操作：目标区域 {Target.get_Address(Type.Missing, Type.Missing, XlReferenceStyle.xlA1)} ({targetRows}行 x {targetCols}列) 与源区域 {_sourceRange.get_Address(Type.Missing, Type.Missing, XlReferenceStyle.xlA1)} ({sourceRows}行 x {sourceCols}列) 大小不匹配，但剪贴板有数据，仍尝试应用");
                            }
                            else
                            {
                                LogHelper.Info($"目标区域大小不匹配且剪贴板无数据：目标={Target.get_Address(Type.Missing, Type.Missing, XlReferenceStyle.xlA1)} ({targetRows}行 x {targetCols}列), 源区域={_sourceRange.get_Address(Type.Missing, Type.Missing, XlReferenceStyle.xlA1)} ({sourceRows}行 x {sourceCols}列)");
                            }
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Info("增强复制粘贴读取剪贴板状态失败，跳过本次大小不匹配粘贴判断: " + ex.Message);
                        }
                    }
                }
                else
                {
                    // 如果没有源区域信息，但剪贴板有数据，尝试从当前选择获取源区域信息
                    try
                    {
                        // Without a recorded source, clipboard text is enough to proceed, and the
                        // source is backfilled from _lastSelection here. If that fails,
                        // _hasSourceInfo stays false and the check inside InvokeAsync aborts the
                        // enhancement.
                        if (Clipboard.ContainsData(DataFormats.GetFormat(DataFormats.CommaSeparatedValue).Name) ||
                            Clipboard.ContainsText())
                        {
                            isPasteOperation = true;
                            LogHelper.Info("检测到可能的粘贴操作（无源区域信息，但剪贴板有数据）");
                            
                            // 尝试从上一次选择获取源区域信息
                            if (!_hasSourceInfo && _lastSelection != null)
                            {
                                try
                                {
                                    LogHelper.Info($"尝试从上一次选择获取源区域信息：{_lastSelection.get_Address(Type.Missing, Type.Missing, XlReferenceStyle.xlA1)}");
                                    RecordSourceRangeInfoFromRange(_lastSelection);
                                }
                                catch (Exception ex)
                                {
                                    LogHelper.Error("从上一次选择获取源区域信息失败: " + ex.Message, ex);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Info("增强复制粘贴读取剪贴板状态失败，跳过本次无源区域粘贴判断: " + ex.Message);
                    }
                }

                if (!isPasteOperation)
                {
                    LogHelper.Info($"跳过非粘贴操作：目标区域={Target?.get_Address(Type.Missing, Type.Missing, XlReferenceStyle.xlA1)}");
                    return;
                }

                // The coordinates and the pending token are taken while the event's Target is
                // still valid; after the await only this context and the token are used.
                var pasteTarget = CapturePasteTargetContext(Target);
                var prePasteUndoToken = TakePendingPasteUndo(Target);
                ExcelStaDispatcher dispatcher;
                try
                {
                    // If the dispatcher cannot be obtained, the token is aborted and Excel's own
                    // paste and undo stay as the result.
                    dispatcher = ExcelStaDispatcher.Instance;
                }
                catch (Exception ex)
                {
                    UnDoManager.Abort(prePasteUndoToken);
                    LogHelper.Info($"增强复制粘贴主线程调度器不可用，保留原生粘贴和撤销：{ex.Message}");
                    return;
                }
                // The current source range and value snapshot are remembered by reference, so the
                // follow-up can tell whether a newer copy replaced them during the delay.
                var sourceAtPaste = _sourceRange;
                var sourceValuesAtPaste = _sourceValues;
                // The follow-up starts about 500 ms after the change event. ConfigureAwait(false)
                // lets it resume on a pool thread, so all Excel access afterwards goes back
                // through dispatcher.InvokeAsync.
                await Task.Delay(500).ConfigureAwait(false);
                await dispatcher.InvokeAsync(() =>
                {
                    Range actualTarget = null;
                    bool stateOwned = false;
                    try
                    {
                        // The token is aborted when the pane has closed, the source was cleared,
                        // or a newer copy replaced _sourceRange or _sourceValues. The enhancement
                        // therefore only uses the source that was current when the paste happened.
                        if (!_isTaskPaneOpen || !_hasSourceInfo || !ReferenceEquals(sourceAtPaste, _sourceRange) || !ReferenceEquals(sourceValuesAtPaste, _sourceValues))
                        {
                            UnDoManager.Abort(prePasteUndoToken);
                            return;
                        }

                        var app = dispatcher.GetApplication();
                        actualTarget = app == null ? null : ResolvePasteTargetRange(app, pasteTarget);
                        if (actualTarget == null)
                        {
                            UnDoManager.Abort(prePasteUndoToken);
                            LogHelper.Info("增强复制粘贴无法重新定位粘贴目标，保留原生粘贴和撤销。");
                            return;
                        }
                        // Without a pre-paste snapshot nothing more is done, so Excel's paste and
                        // its own undo remain as they are.
                        if (string.IsNullOrEmpty(prePasteUndoToken)) return;
                        // Events, screen updating and recalculation are suspended only around the
                        // enhancement. stateOwned marks that writes may have started, so a failure
                        // commits the snapshot as an unfinished operation instead of discarding
                        // it.
                        using (new ExcelStateScope(app))
                        {
                            stateOwned = true;
                            ApplyEnhancedPaste(actualTarget, prePasteUndoToken);
                        }
                    }
                    catch (Exception ex)
                    {
                        if (stateOwned) CommitPrePasteUndo(prePasteUndoToken, "撤销 未完成的增强复制粘贴 操作");
                        else UnDoManager.Abort(prePasteUndoToken);
                        LogHelper.Error("应用增强粘贴逻辑失败: " + ex.Message, ex);
                    }
                    finally
                    {
                        // The resolved target has no other holder and is released with no owners
                        // to check.
                        ReleaseDistinctRange(actualTarget);
                    }
                }).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                LogHelper.Error($"处理工作表变化事件失败: {ex}", ex);
            }
        }

        /// <summary>
        /// 捕获异步粘贴开始前的 A1 目标坐标，避免事件对象进入异步边界。
        /// </summary>
        private static PasteTargetContext CapturePasteTargetContext(Range target)
        {
            // The captured rectangle is the effective target (Target's top-left sized to the
            // source), or Target itself when that is null, so it matches what
            // PreparePendingPasteUndo snapshotted. Zero rows or columns, or any failure, give
            // null; ResolvePasteTargetRange then returns null and the token is aborted.
            Range normalizedTarget = null;
            try
            {
                if (target == null) return null;
                normalizedTarget = GetEffectiveTargetRange(target) ?? target;
                GetRangeWorkbookAndSheetName(normalizedTarget, out var workbookName, out var sheetName);
                int rowCount = GetRangeRowCount(normalizedTarget);
                int columnCount = GetRangeColumnCount(normalizedTarget);
                if (rowCount <= 0 || columnCount <= 0) return null;
                return new PasteTargetContext
                {
                    WorkbookName = workbookName,
                    SheetName = sheetName,
                    StartRow = normalizedTarget.Row,
                    StartColumn = normalizedTarget.Column,
                    EndRow = normalizedTarget.Row + rowCount - 1,
                    EndColumn = normalizedTarget.Column + columnCount - 1
                };
            }
            catch (Exception ex)
            {
                LogHelper.Info("增强复制粘贴捕获粘贴目标位置失败: " + ex.Message);
                return null;
            }
            finally
            {
                ReleaseDistinctRange(normalizedTarget, target);
            }
        }

        /// <summary>
        /// Looks the workbook and sheet up again by name on the Excel thread and rebuilds the
        /// rectangle from an A1 address; rows 10–12 and columns 3–4 become "C10:D12". A missing
        /// workbook or sheet, or any exception, gives null.
        /// </summary>
        private static Range ResolvePasteTargetRange(Application app, PasteTargetContext context)
        {
            if (app == null || context == null) return null;
            Workbook workbook = null;
            Worksheet targetWorksheet = null;
            try
            {
                workbook = FindWorkbookByName(app, context.WorkbookName);
                targetWorksheet = FindWorksheetByName(workbook, context.SheetName);
                if (targetWorksheet == null) return null;
                string address = $"{BuildCellAddress(context.StartRow, context.StartColumn)}:{BuildCellAddress(context.EndRow, context.EndColumn)}";
                return targetWorksheet.Range[address];
            }
            catch (Exception ex)
            {
                LogHelper.Info($"增强复制粘贴重新定位粘贴目标失败: {ex.Message}");
                return null;
            }
        }

        private static string BuildCellAddress(int row, int column)
        {
            return BuildColumnAddress(column) + row.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Converts a 1-based column number to letters in bijective base 26. 28 gives "AB": 27 % 26
        /// = 1 is B, 27 / 26 = 1, then 0 % 26 = 0 is A. 26 gives "Z", and zero or negative numbers
        /// throw.
        /// </summary>
        private static string BuildColumnAddress(int column)
        {
            if (column <= 0) throw new ArgumentOutOfRangeException(nameof(column));
            var text = string.Empty;
            while (column > 0)
            {
                column--;
                text = ((char)('A' + column % 26)) + text;
                column /= 26;
            }
            return text;
        }

        /// <summary>
        /// Checks the active workbook first, then walks Workbooks from index 1 to Count. Names
        /// match ignoring case, a failing entry is skipped, and no match gives null.
        /// </summary>
        private static Workbook FindWorkbookByName(Application app, string workbookName)
        {
            if (app == null || string.IsNullOrEmpty(workbookName)) return null;
            try
            {
                var workbook = app.ActiveWorkbook;
                if (workbook != null && string.Equals(workbook.Name, workbookName, StringComparison.OrdinalIgnoreCase))
                {
                    return workbook;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info("增强复制粘贴读取活动工作簿失败，尝试遍历工作簿: " + ex.Message);
            }

            Workbooks workbooks = null;
            try
            {
                workbooks = app.Workbooks;
                int count = workbooks?.Count ?? 0;
                for (int i = 1; i <= count; i++)
                {
                    Workbook workbook = null;
                    try
                    {
                        workbook = workbooks[i];
                        if (workbook != null && string.Equals(workbook.Name, workbookName, StringComparison.OrdinalIgnoreCase))
                        {
                            return workbook;
                        }
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Info($"增强复制粘贴遍历第 {i} 个工作簿失败: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info("增强复制粘贴遍历工作簿失败: " + ex.Message);
            }
            return null;
        }

        private static Worksheet FindWorksheetByName(Workbook workbook, string sheetName)
        {
            if (workbook == null || string.IsNullOrEmpty(sheetName)) return null;
            try
            {
                // Indexing Worksheets by a name that does not exist throws, which is reported here
                // as null.
                return workbook.Worksheets[sheetName] as Worksheet;
            }
            catch (Exception ex)
            {
                LogHelper.Info("增强复制粘贴按名称定位工作表失败: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// 应用增强粘贴逻辑
        /// </summary>
        private static void ApplyEnhancedPaste(Range targetRange, string prePasteUndoToken = null)
        {
            // The caller's range is kept so finally does not release it; targetRange itself is
            // reassigned to the effective range below.
            var originalTarget = targetRange;
            Range normalizedRange = null;
            Range effectiveRange = null;
            bool originalRestoreEnabled = false;
            try
            {
                // Every early return before originalRestoreEnabled is set aborts the token, except
                // when there is no token. The pre-paste snapshot is therefore either committed by
                // this method or discarded.
                if (targetRange == null || _currentSettings == null)
                {
                    UnDoManager.Abort(prePasteUndoToken);
                    return;
                }

                var app = GetExcelApp();
                if (app == null)
                {
                    UnDoManager.Abort(prePasteUndoToken);
                    return;
                }

                normalizedRange = NormalizeSelectionRange(targetRange);
                if (normalizedRange == null)
                {
                    LogHelper.Info("增强复制粘贴未能收缩粘贴目标选区，跳过附加处理以保留 Excel 原生粘贴。");
                    UnDoManager.Abort(prePasteUndoToken);
                    return;
                }

                effectiveRange = GetEffectiveTargetRange(normalizedRange);
                if (effectiveRange == null)
                {
                    UnDoManager.Abort(prePasteUndoToken);
                    return;
                }
                targetRange = effectiveRange;

                if (IsRangeTooLarge(targetRange, MAX_TARGET_OPERATION_CELLS))
                {
                    LogHelper.Info($"增强粘贴目标区域过大，跳过增强处理：{targetRange.get_Address(Type.Missing, Type.Missing, XlReferenceStyle.xlA1)}");
                    InfoBox.ShowWarning("粘贴目标区域较大，已跳过增强粘贴的附加格式处理。");
                    UnDoManager.Abort(prePasteUndoToken);
                    return;
                }

                if (string.IsNullOrEmpty(prePasteUndoToken))
                {
                    LogHelper.Info("增强复制粘贴没有取得粘贴前快照，本次跳过附加处理以保留 Excel 原生撤销");
                    return;
                }
                // The snapshot is checked again after the delay. If it can no longer be restored
                // exactly, the token is aborted and the target is left unchanged.
                if (!UnDoManager.CanRestoreExactly(prePasteUndoToken, out var restoreError))
                {
                    UnDoManager.Abort(prePasteUndoToken);
                    LogHelper.Info($"增强复制粘贴快照失效，保留原生粘贴和撤销：{restoreError}");
                    return;
                }
                // From here writes may happen, so failures commit the snapshot instead of aborting
                // it. RelativeReference leaves Excel's pasted formulas alone, ValuesOnly writes
                // the copy-time values, and AbsoluteReference copies formula text verbatim from
                // the source.
                originalRestoreEnabled = true;

                // 根据设置应用逻辑
                if (_currentSettings.FormulaHandling == "ValuesOnly")
                {
                    // 只粘贴值时，按源区域快照值写入目标区域
                    ApplySourceValuesToTarget(targetRange);
                }
                else if (_currentSettings.FormulaHandling == "AbsoluteReference")
                {
                    ApplyAbsoluteFormulaText(targetRange);
                }

                // 调整列宽和行高
                ApplyColumnWidthAndHeight(targetRange);

                // 设置格式选项
                ApplyFormatOptions(targetRange);

                // 刷新Excel界面以确保所有格式设置立即生效（不影响剪贴板）
                try
                {
                    // Screen updating is switched on and pending window messages are pumped so new
                    // widths and formats are drawn. When called from OnSheetChange, the
                    // surrounding ExcelStateScope restores the saved ScreenUpdating value
                    // afterwards.
                    app.ScreenUpdating = true;
                    // 强制窗口重绘
                    System.Windows.Forms.Application.DoEvents();
                    // 短暂延迟确保渲染完成
                    System.Threading.Thread.Sleep(50);
                    // 激活工作簿窗口以确保界面刷新，但不激活ActiveSheet
                    try
                    {
                        if (app.ActiveWindow != null)
                        {
                            app.ActiveWindow.Activate();
                        }
                    }
                    catch (Exception ex) { LogHelper.Error("增强粘贴刷新窗口激活失败: " + ex.Message, ex); }
                }
                catch (Exception ex)
                {
                    LogHelper.Error($"刷新Excel界面失败: {ex.Message}", ex);
                }
                // The snapshot taken before Excel's paste is committed only after formula
                // handling, sizing and format steps have all run.
                UnDoManager.Commit(prePasteUndoToken, "撤销 增强复制粘贴 操作");
            }
            catch (Exception ex)
            {
                // A failure after writes began commits the snapshot under a description marking
                // the operation unfinished; a failure before that aborts it.
                if (originalRestoreEnabled)
                {
                    CommitPrePasteUndo(prePasteUndoToken, "撤销 未完成的增强复制粘贴 操作");
                }
                else
                {
                    UnDoManager.Abort(prePasteUndoToken);
                }
                LogHelper.Error($"应用增强粘贴逻辑失败: {ex.Message}", ex);
            }
            finally
            {
                // effectiveRange is released unless its key matches normalizedRange or the
                // caller's range. normalizedRange is released unless it matches the caller's
                // range, and the caller's range is left to OnSheetChange.
                ReleaseDistinctRange(effectiveRange, normalizedRange, originalTarget);
                ReleaseDistinctRange(normalizedRange, originalTarget);
            }
        }

        /// <summary>
        /// Commits only a non-empty token; the failure paths use it so partial work is recorded
        /// under the given description.
        /// </summary>
        private static void CommitPrePasteUndo(string token, string description)
        {
            if (!string.IsNullOrEmpty(token))
            {
                UnDoManager.Commit(token, description);
            }
        }

        /// <summary>
        /// Returns true only for a null range. For any other range it logs when the cell count
        /// exceeds maxCells, with an unknown count taken as long.MaxValue, and returns false, so
        /// callers continue.
        /// </summary>
        private static bool IsRangeTooLarge(Range range, long maxCells)
        {
            if (range == null) return true;
            long rangeCount = GetRangeCellCountForLimit(range, "目标区域");

            if (rangeCount > maxCells)
            {
                LogHelper.Info($"增强复制粘贴目标区域包含 {rangeCount:N0} 个单元格，超过提示阈值 {maxCells:N0}，将继续按顺序处理。");
            }
            return false;
        }

        /// <summary>
        /// Snapshots the target under the shared UnDoManager.token rather than a per-paste token;
        /// failures are logged only.
        /// </summary>
        private static void CaptureTargetSnapshot(Range targetRange)
        {
            Worksheet worksheet = null;
            try
            {
                if (targetRange == null) return;
                worksheet = targetRange.Worksheet;
                if (worksheet == null)
                {
                    LogHelper.Info("增强复制粘贴无法获取目标工作表，已跳过目标区域撤销快照");
                    return;
                }

                UnDoManager.SnapshotRange(UnDoManager.token, worksheet.Name, targetRange, UnDoOperationType.Write, null,
                    false, true, true, true, true, true, false, false, false, true, true, false, false, false);
            }
            catch (Exception ex)
            {
                LogHelper.Error("增强复制粘贴记录目标区域撤销快照失败: " + ex.Message, ex);
            }
        }

        private static Range GetEffectiveTargetRange(Range targetRange)
        {
            // Builds the rectangle the enhancement works on. It is anchored at the top-left cell
            // of the target's first area and sized to the source, using the recorded height and
            // width counts first and the source range's own counts otherwise. A 3-row by 2-column
            // source pasted at C10 gives C10:D12, whatever size the selection had. With no source
            // info, unusable counts or no top-left cell, the target is returned unchanged; past
            // the last sheet row or column, or on any exception, null is returned.
            Range topLeft = null;
            Worksheet worksheet = null;
            Range rows = null;
            Range columns = null;
            try
            {
                if (targetRange == null) return null;

                if (!_hasSourceInfo || _sourceRange == null)
                {
                    return targetRange;
                }

                int rowCount = _sourceRowHeights.Count > 0 ? _sourceRowHeights.Count : GetRangeRowCount(_sourceRange);
                int colCount = _sourceColumnWidths.Count > 0 ? _sourceColumnWidths.Count : GetRangeColumnCount(_sourceRange);
                if (rowCount <= 0 || colCount <= 0) return targetRange;

                topLeft = GetTopLeftCell(targetRange);
                if (topLeft == null) return targetRange;

                worksheet = topLeft.Worksheet;
                rows = worksheet.Rows;
                columns = worksheet.Columns;
                long worksheetRows = ExcelRangeMetrics.GetDimensionCount(rows, "行数", 0L);
                long worksheetColumns = ExcelRangeMetrics.GetDimensionCount(columns, "列数", 0L);
                long rightMost = (long)topLeft.Column + colCount - 1;
                long bottomMost = (long)topLeft.Row + rowCount - 1;
                if (bottomMost > worksheetRows
                    || rightMost > worksheetColumns)
                {
                    LogHelper.Info($"增强粘贴目标区域超出工作表边界，已跳过增强处理。需要 {rowCount} 行 x {colCount} 列");
                    return null;
                }

                var address = $"{BuildCellAddress(topLeft.Row, topLeft.Column)}:{BuildCellAddress((int)bottomMost, (int)rightMost)}";
                return worksheet.Range[address];
            }
            catch (Exception ex)
            {
                LogHelper.Error($"计算增强粘贴目标区域失败，已跳过增强处理: {ex.Message}", ex);
                return null;
            }
        }

        /// <summary>
        /// 应用列宽和行高
        /// </summary>
        private static void ApplyColumnWidthAndHeight(Range targetRange)
        {
            try
            {
                if (targetRange == null || _currentSettings == null) return;
                // Both lists must be non-empty; a source with widths but no heights skips all
                // sizing.
                if (!_hasSourceInfo || _sourceColumnWidths.Count == 0 || _sourceRowHeights.Count == 0)
                {
                    LogHelper.Info($"没有源区域信息，跳过列宽行高处理。_hasSourceInfo={_hasSourceInfo}, 列宽数量={_sourceColumnWidths.Count}, 行高数量={_sourceRowHeights.Count}");
                    return;
                }

                LogHelper.Info($"开始应用列宽行高设置：列宽模式={_currentSettings.ColumnWidthMode}, 行高模式={_currentSettings.RowHeightMode}, 目标区域={targetRange.get_Address(Type.Missing, Type.Missing, XlReferenceStyle.xlA1)}, 源区域列数={_sourceColumnWidths.Count}, 源区域行数={_sourceRowHeights.Count}");

                // 在应用行高列宽之前，重新从源区域读取最新的源区域行高和列宽信息
                if (_hasSourceInfo && _sourceRange != null && _sourceWorksheet != null)
                {
                    try
                    {
                        LogHelper.Info($"重新从源区域读取最新的行高和列宽：源区域={_sourceRange.get_Address(Type.Missing, Type.Missing, XlReferenceStyle.xlA1)}");

                        // 保存旧的列宽和行高以防读取失败
                        var oldColumnWidths = new List<double>(_sourceColumnWidths);
                        var oldRowHeights = new List<double>(_sourceRowHeights);

                        // 重新读取列宽
                        int colCount = GetRangeColumnCount(_sourceRange);
                        int rowCount = GetRangeRowCount(_sourceRange);

                        _sourceColumnWidths.Clear();
                        _sourceRowHeights.Clear();

                        for (int i = 0; i < colCount; i++)
                        {
                            try
                            {
                                int colIndex = _sourceRange.Column + i;
                                double colWidth = GetWorksheetColumn(_sourceWorksheet, colIndex).ColumnWidth;
                                _sourceColumnWidths.Add(colWidth);
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Error($"重新读取第{i + 1}列列宽失败: {ex.Message}", ex);
                                // 如果读取失败，使用旧的列宽
                                if (i < oldColumnWidths.Count)
                                {
                                    _sourceColumnWidths.Add(oldColumnWidths[i]);
                                }
                                else
                                {
                                    _sourceColumnWidths.Add(8.43);
                                }
                            }
                        }

                        // 重新读取行高
                        for (int i = 0; i < rowCount; i++)
                        {
                            try
                            {
                                int rowIndex = _sourceRange.Row + i;
                                double rowHeight = GetWorksheetRow(_sourceWorksheet, rowIndex).RowHeight;
                                _sourceRowHeights.Add(rowHeight);
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Error($"重新读取第{i + 1}行行高失败: {ex.Message}", ex);
                                // 如果读取失败，使用旧的行高
                                if (i < oldRowHeights.Count)
                                {
                                    _sourceRowHeights.Add(oldRowHeights[i]);
                                }
                                else
                                {
                                    _sourceRowHeights.Add(15.0);
                                }
                            }
                        }

                        LogHelper.Info($"重新读取完成：源区域列宽={string.Join(", ", _sourceColumnWidths)}，源区域行高={string.Join(", ", _sourceRowHeights)}");
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error($"重新读取源区域信息失败: {ex.Message}", ex);
                        // 如果重新读取失败，继续使用已记录的列宽和行高
                    }
                }

                // 应用列宽
                if (_currentSettings.ColumnWidthMode == "Force")
                {
                    // 强制设置列宽
                    int colCount = Math.Min(GetRangeColumnCount(targetRange), _sourceColumnWidths.Count);
                    // Force sets the whole worksheet column at each target position to the source
                    // width, for min(target columns, source widths) columns. With a 2-column
                    // source and a 5-column target, only the first 2 columns change.
                    for (int i = 0; i < colCount; i++)
                    {
                        try
                        {
                            // 在Excel COM接口中，列索引是1-based的
                            int colIndex = targetRange.Column + i;
                            Range targetColumn = GetWorksheetColumn(targetRange.Worksheet, colIndex);
                            double sourceWidth = _sourceColumnWidths[i];
                            targetColumn.ColumnWidth = sourceWidth;
                            double actualWidth = targetColumn.ColumnWidth;
                            LogHelper.Info($"强制设置列宽：第{i + 1}列（列索引={colIndex}），源宽度={sourceWidth}, 实际宽度={actualWidth}");
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error($"设置第{i + 1}列宽度失败: {ex.Message}", ex);
                        }
                    }
                    LogHelper.Info($"强制设置列宽完成：应用了 {colCount} 列的宽度");

                    // 等待一段时间确保列宽设置生效，然后再次验证
                    System.Threading.Thread.Sleep(100);

                    // 再次验证列宽是否设置正确
                    try
                    {
                        // After a 100 ms pause each column is read back and set once more if it
                        // differs from the source width by 0.01 or more. Only the range-relative
                        // column object is released in this loop.
                        for (int i = 0; i < colCount; i++)
                        {
                            Range col = null;
                            Range cell = null;
                            try
                            {
                                // 在Excel COM接口中，列索引是1-based的
                                int colIndex = targetRange.Column + i;
                                col = GetWorksheetColumn(targetRange.Worksheet, colIndex);
                                double actualWidth = col.ColumnWidth;
                                cell = GetRangeColumn(targetRange, i + 1);
                                double targetWidth = cell.ColumnWidth;
                                double expectedWidth = _sourceColumnWidths[i];
                                bool widthMatch = Math.Abs(Convert.ToDouble(actualWidth) - expectedWidth) < 0.01;
                                LogHelper.Info($"验证列宽：第{i + 1}列（列索引={colIndex}），整个列列宽={actualWidth}，目标区域列宽={targetWidth}，源宽度={expectedWidth}，是否匹配={widthMatch}");

                                if (!widthMatch)
                                {
                                    LogHelper.Info($"列宽不匹配，重新设置：期望={expectedWidth}, 实际={actualWidth}");
                                    col.ColumnWidth = expectedWidth;
                                    System.Threading.Thread.Sleep(50);
                                    double fixedWidth = col.ColumnWidth;
                                    LogHelper.Info($"重新设置后，列宽={fixedWidth}");
                                }
                            }
                            finally
                            {
                                if (cell != null && Marshal.IsComObject(cell))
                                {
                                    ReleaseComObjectSafely(cell);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error($"验证列宽失败: {ex.Message}", ex);
                    }
                }
                else if (_currentSettings.ColumnWidthMode == "AutoMatch")
                {
                    // 只修改宽度为默认值（8.43）的列
                    int colCount = Math.Min(GetRangeColumnCount(targetRange), _sourceColumnWidths.Count);
                    int modifiedCount = 0;
                    // AutoMatch touches only columns still at 8.43 within 0.01: a target column at
                    // 8.43 takes the source width, while one at 20 is left alone. "None" matches
                    // neither branch, so widths stay as they are.
                    for (int i = 0; i < colCount; i++)
                    {
                        Range targetColumn = null;
                        try
                        {
                            // 在Excel COM接口中，列索引是1-based的
                            int colIndex = targetRange.Column + i;
                            targetColumn = GetWorksheetColumn(targetRange.Worksheet, colIndex);
                            double sourceWidth = _sourceColumnWidths[i];
                            double currentWidth = Convert.ToDouble(targetColumn.ColumnWidth);
                            // Excel默认列宽是8.43
                            if (Math.Abs(currentWidth - 8.43) < 0.01)
                            {
                                targetColumn.ColumnWidth = sourceWidth;
                                double actualWidth = targetColumn.ColumnWidth;
                                modifiedCount++;
                                LogHelper.Info($"自动匹配列宽：第{i + 1}列（列索引={colIndex}），目标宽度={currentWidth}（默认值），应用源宽度={sourceWidth}，实际宽度={actualWidth}");
                            }
                            else
                            {
                                LogHelper.Info($"自动匹配列宽：第{i + 1}列，目标宽度={currentWidth}（非默认值），跳过");
                            }
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error($"自动匹配第{i + 1}列宽度失败: {ex.Message}", ex);
                        }
                    }
                    LogHelper.Info($"自动匹配列宽完成：应用了 {modifiedCount} 列的宽度");
                }

                // 应用行高
                if (_currentSettings.RowHeightMode == "Force")
                {
                    // 强制设置行高
                    int rowCount = Math.Min(GetRangeRowCount(targetRange), _sourceRowHeights.Count);
                    // Rows follow the same rules as columns: Force sets and then verifies whole
                    // worksheet rows, AutoMatch changes only rows at 15.0 within 0.01, and None
                    // leaves heights alone.
                    for (int i = 0; i < rowCount; i++)
                    {
                        try
                        {
                            // 在Excel COM接口中，行索引是1-based的
                            int rowIndex = targetRange.Row + i;
                            Range targetRow = GetWorksheetRow(targetRange.Worksheet, rowIndex);
                            double sourceHeight = _sourceRowHeights[i];
                            targetRow.RowHeight = sourceHeight;
                            double actualHeight = targetRow.RowHeight;
                            LogHelper.Info($"强制设置行高：第{i + 1}行（行索引={rowIndex}），源高度={sourceHeight}, 实际高度={actualHeight}");
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error($"设置第{i + 1}行高度失败: {ex.Message}", ex);
                        }
                    }
                    LogHelper.Info($"强制设置行高完成：应用了 {rowCount} 行的高度");

                    // 等待一段时间确保行高设置生效，然后再次验证
                    System.Threading.Thread.Sleep(100);

                    // 再次验证行高是否设置正确
                    try
                    {
                        // After 100 ms each row is read back and set again if it differs from the
                        // source height by 0.01 or more; an exception ends the whole verification
                        // pass.
                        for (int i = 0; i < rowCount; i++)
                        {
                            Range row = null;
                            // 在Excel COM接口中，行索引是1-based的
                            int rowIndex = targetRange.Row + i;
                            row = GetWorksheetRow(targetRange.Worksheet, rowIndex);
                            double actualHeight = row.RowHeight;
                            double targetHeight = GetRangeRow(targetRange, i + 1).RowHeight;
                            double expectedHeight = _sourceRowHeights[i];
                            bool heightMatch = Math.Abs(Convert.ToDouble(actualHeight) - expectedHeight) < 0.01;
                            LogHelper.Info($"验证行高：第{i + 1}行（行索引={rowIndex}），整个行行高={actualHeight}，目标区域行高={targetHeight}，源高度={expectedHeight}，是否匹配={heightMatch}");

                            if (!heightMatch)
                            {
                                LogHelper.Info($"行高不匹配，重新设置：期望={expectedHeight}, 实际={actualHeight}");
                                row.RowHeight = expectedHeight;
                                System.Threading.Thread.Sleep(50);
                                double fixedHeight = row.RowHeight;
                                LogHelper.Info($"重新设置后，行高={fixedHeight}");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error($"验证行高失败: {ex.Message}", ex);
                    }
                }
                else if (_currentSettings.RowHeightMode == "AutoMatch")
                {
                    // 只修改高度为默认值（15）的行
                    int rowCount = Math.Min(GetRangeRowCount(targetRange), _sourceRowHeights.Count);
                    int modifiedCount = 0;
                    // A row at 15 takes the source height, and any other height is kept.
                    for (int i = 0; i < rowCount; i++)
                    {
                        Range targetRow = null;
                        try
                        {
                            // 在Excel COM接口中，行索引是1-based的
                            int rowIndex = targetRange.Row + i;
                            targetRow = GetWorksheetRow(targetRange.Worksheet, rowIndex);
                            double sourceHeight = _sourceRowHeights[i];
                            double currentHeight = Convert.ToDouble(targetRow.RowHeight);
                            // Excel默认行高是15
                            if (Math.Abs(currentHeight - 15.0) < 0.01)
                            {
                                targetRow.RowHeight = sourceHeight;
                                double actualHeight = targetRow.RowHeight;
                                modifiedCount++;
                                LogHelper.Info($"自动匹配行高：第{i + 1}行（行索引={rowIndex}），目标高度={currentHeight}（默认值），应用源高度={sourceHeight}，实际高度={actualHeight}");
                            }
                            else
                            {
                                LogHelper.Info($"自动匹配行高：第{i + 1}行，目标高度={currentHeight}（非默认值），跳过");
                            }
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error($"自动匹配第{i + 1}行高度失败: {ex.Message}", ex);
                        }
                    }
                    LogHelper.Info($"自动匹配行高完成：应用了 {modifiedCount} 行的高度");
                }

            }
            catch (Exception ex)
            {
                LogHelper.Error($"应用列宽行高设置失败: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Copies the source's formula text into the target unchanged, so references are not
        /// shifted by the distance between source and target. Cells whose source entry is not a
        /// formula keep what Excel pasted.
        /// </summary>
        private static void ApplyAbsoluteFormulaText(Range targetRange)
        {
            try
            {
                if (targetRange == null || !_hasSourceInfo || _sourceRange == null || _sourceFormulas == null) return;
                // The block is limited to min(target, source) rows and columns, starting at the
                // target's first cell.
                int rowCount = Math.Min(GetRangeRowCount(targetRange), GetRangeRowCount(_sourceRange));
                int colCount = Math.Min(GetRangeColumnCount(targetRange), GetRangeColumnCount(_sourceRange));
                if (rowCount <= 0 || colCount <= 0) return;

                Range firstCell = null;
                Range targetBlock = null;
                try
                {
                    firstCell = GetRangeCell(targetRange, 1, 1);
                    if (firstCell == null) return;
                    targetBlock = firstCell.get_Resize(rowCount, colCount);
                    if (targetBlock == null) return;

                    // The target's current formulas are read first so the single Formula
                    // write-back for the whole block keeps non-formula cells as they were.
                    var existingFormulas = new RangeReader(targetRange.Worksheet).ReadFormulas(targetBlock);
                    bool changed = false;
                    for (int row = 1; row <= rowCount; row++)
                    {
                        for (int col = 1; col <= colCount; col++)
                        {
                            // The source snapshot is indexed 1-based as Excel returns it, while
                            // the target array is indexed from 0, hence row - 1 and col - 1. A
                            // one-cell source snapshot is a plain string reached only at (1, 1).
                            var formula = GetSnapshotValue(_sourceFormulas, row, col) as string;
                            if (formula != null && formula.StartsWith("="))
                            {
                                existingFormulas[row - 1, col - 1] = formula;
                                changed = true;
                            }
                        }
                    }
                    // Nothing is written when no source cell held a formula.
                    if (changed) targetBlock.Formula = existingFormulas;
                }
                finally
                {
                    ReleaseComObjectSafely(targetBlock);
                }
                LogHelper.Info("已按绝对引用方式保持源区域公式文本");
            }
            catch (Exception ex)
            {
                LogHelper.Error($"应用绝对引用公式失败: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Writes the copy-time Value2 snapshot over the whole target in one assignment. The target
        /// was sized to the source by GetEffectiveTargetRange, and formulas Excel pasted are
        /// replaced by the values they had when copied.
        /// </summary>
        private static void ApplySourceValuesToTarget(Range targetRange)
        {
            try
            {
                if (targetRange == null || !_hasSourceInfo || _sourceValues == null) return;
                targetRange.Value2 = _sourceValues;
                LogHelper.Info("已按源区域快照值写入目标区域");
            }
            catch (Exception ex)
            {
                LogHelper.Error("写入源区域快照值失败: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Reads a 1-based cell from a Value2 or Formula snapshot. A non-array snapshot is a single
        /// cell and is returned only for (1, 1); any other position gives null.
        /// </summary>
        private static object GetSnapshotValue(object snapshot, int row, int col)
        {
            if (snapshot is object[,] values)
            {
                return values[row, col];
            }

            return row == 1 && col == 1 ? snapshot : null;
        }

        /// <summary>
        /// 应用格式选项
        /// </summary>
        private static void ApplyFormatOptions(Range targetRange)
        {
            try
            {
                // Format groups are removed after Excel has pasted them. With all five options
                // off, ClearFormats removes every format; with all on, the paste is left
                // untouched. A mix resets only the groups that are off to fixed values: General
                // number format; Calibri 11 without bold, italic or underline, in automatic
                // colour; no borders; no fill.
                if (targetRange == null || _currentSettings == null) return;

                // 如果所有格式选项都关闭，清除所有格式
                if (!_currentSettings.CopyCellFormat &&
                    !_currentSettings.CopyNumberFormat &&
                    !_currentSettings.CopyFontStyle &&
                    !_currentSettings.CopyBorderStyle &&
                    !_currentSettings.CopyFillColor)
                {
                    targetRange.ClearFormats();
                    LogHelper.Info("已清除全部单元格格式");
                    return;
                }

                // 如果所有格式选项都开启，不做处理
                if (_currentSettings.CopyCellFormat &&
                    _currentSettings.CopyNumberFormat &&
                    _currentSettings.CopyFontStyle &&
                    _currentSettings.CopyBorderStyle &&
                    _currentSettings.CopyFillColor)
                {
                    return;
                }

                // 部分格式选项关闭，清除相应格式
                if (!_currentSettings.CopyCellFormat)
                {
                    // Cell format here means alignment, wrapping, orientation, indent,
                    // shrink-to-fit and reading order, reset by ClearCellLayoutFormat without
                    // touching the other groups.
                    ClearCellLayoutFormat(targetRange);
                    LogHelper.Info("已清除单元格布局格式");
                }

                if (!_currentSettings.CopyNumberFormat)
                {
                    targetRange.NumberFormat = "General";
                    LogHelper.Info("已清除数字格式");
                }

                if (!_currentSettings.CopyFontStyle)
                {
                    targetRange.Font.Name = "Calibri";
                    targetRange.Font.Size = 11;
                    targetRange.Font.Bold = false;
                    targetRange.Font.Italic = false;
                    targetRange.Font.Underline = XlUnderlineStyle.xlUnderlineStyleNone;
                    targetRange.Font.ColorIndex = XlColorIndex.xlColorIndexAutomatic;
                    LogHelper.Info("已清除字体样式");
                }

                if (!_currentSettings.CopyBorderStyle)
                {
                    targetRange.Borders.LineStyle = XlLineStyle.xlLineStyleNone;
                    LogHelper.Info("已清除边框样式");
                }

                if (!_currentSettings.CopyFillColor)
                {
                    targetRange.Interior.ColorIndex = XlColorIndex.xlColorIndexNone;
                    LogHelper.Info("已清除填充颜色");
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"应用格式选项失败: {ex.Message}", ex);
            }
        }

        private static void ClearCellLayoutFormat(Range targetRange)
        {
            try
            {
                if (targetRange == null) return;
                // The properties are reset in sequence; an exception stops the remaining resets
                // and is only logged.
                targetRange.HorizontalAlignment = XlHAlign.xlHAlignGeneral;
                targetRange.VerticalAlignment = XlVAlign.xlVAlignBottom;
                targetRange.WrapText = false;
                targetRange.Orientation = 0;
                targetRange.AddIndent = false;
                targetRange.IndentLevel = 0;
                targetRange.ShrinkToFit = false;
                targetRange.ReadingOrder = (int)XlReadingOrder.xlContext;
            }
            catch (Exception ex)
            {
                LogHelper.Error("清除单元格布局格式失败: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// 获取Excel应用程序实例
        /// </summary>
        private static Application GetExcelApp()
        {
            // Prefers the application object from ExcelStaHandler and uses ExcelHandler's instance
            // only when the former is absent. Null means neither exists or the lookup threw, and
            // callers here treat it as no Excel.
            try
            {
                // 优先使用STA线程封送对象,避免跨线程调用COM组件
                if (ExcelStaHandler.Instance != null)
                {
                    return ExcelStaHandler.Instance.GetApplication();
                }
                else if (ExcelHandler.Instance != null)
                {
                    return ExcelHandler.Instance.xlApp;
                }
                return null;
            }
            catch (Exception ex)
            {
                LogHelper.Error("获取Excel应用程序失败: " + ex.Message, ex);
                return null;
            }
        }

        /// <summary>
        /// 处理Web消息
        /// </summary>
        private static async Task<JToken> HandleWebMessage(string action, JToken payload, string id, WebViewUserControl form)
        {
            // Routes the two page actions; any other action throws, and the handler in
            // GetCopyPasteManager turns that into an ErrorResponse.
            switch (action)
            {
                case "LoadConfig":
                    return await HandleLoadConfig(payload, form);
                case "UpdateSettings":
                    return await HandleUpdateSettings(payload, form);
                default:
                    throw new Exception($"未知操作: {action}");
            }
        }
        /// <summary>
        /// 加载配置
        /// </summary>
        private static async Task<JToken> HandleLoadConfig(JToken payload, WebViewUserControl form)
        {
            // Reads the saved JSON string from user settings and normalizes it. A missing string,
            // invalid JSON or any other failure falls back to defaults. Every path reports success
            // = true and pushes the same object as a ConfigLoaded message before returning it.
            try
            {
                // 从用户配置加载
                string configJson = Miravik.Excel.Properties.Settings.Default.CopyPasteManagerConfig ?? "";

                if (!string.IsNullOrEmpty(configJson))
                {
                    try
                    {
                        _currentSettings = NormalizeSettings(JToken.Parse(configJson));
                        object configObj = _currentSettings;
                        var response = new { success = true , config = configObj , message = "配置加载成功" };
                        form.SendSafeMessage("ConfigLoaded", response);
                        return JToken.FromObject(response);
                    }
                    catch (Exception ex)
                    {
                        // JSON解析失败,使用默认配置
                        LogHelper.Error("JSON配置解析失败: " + ex.Message, ex);
                        // The page receives one default instance and _currentSettings gets
                        // another, so later changes to one do not appear in the other.
                        object configObj = GetDefaultSettings();
                        _currentSettings = GetDefaultSettings();
                        var response = new { success = true , config = configObj , message = "配置加载成功" };
                        form.SendSafeMessage("ConfigLoaded", response);
                        return JToken.FromObject(response);
                    }
                }
                else
                {
                    // 使用默认配置
                    object configObj = GetDefaultSettings();
                    _currentSettings = GetDefaultSettings();
                    var response = new { success = true , config = configObj , message = "配置加载成功" };
                    form.SendSafeMessage("ConfigLoaded", response);
                    return JToken.FromObject(response);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("加载配置失败: " + ex.Message, ex);
                // 发生错误时使用默认配置
                var errorResponse = new { success = true, config = GetDefaultSettings(), message = "配置加载失败，使用默认配置" };
                form.SendSafeMessage("ConfigLoaded", errorResponse);
                return JToken.FromObject(errorResponse);
            }
        }

        /// <summary>
        /// 获取默认设置
        /// </summary>
        private static CopySettings GetDefaultSettings()
        {
            // Same values as the CopySettings property initializers, returned as a new object on
            // each call.
            return new CopySettings
            {
                ColumnWidthMode = "AutoMatch",
                RowHeightMode = "AutoMatch",
                FormulaHandling = "RelativeReference",
                CopyCellFormat = true,
                CopyNumberFormat = true,
                CopyFontStyle = true,
                CopyBorderStyle = true,
                CopyFillColor = true
            };
        }

        /// <summary>
        /// ToObject fills what it can; then each field is read again accepting camelCase or
        /// PascalCase keys, and mode strings outside their allowed sets fall back to defaults. For
        /// example, {"ColumnWidthMode":"Force","rowHeightMode":"Auto"} gives ColumnWidthMode Force
        /// from the PascalCase key and RowHeightMode AutoMatch, because Auto is not allowed.
        /// ToObject errors are not caught here and reach the caller.
        /// </summary>
        private static CopySettings NormalizeSettings(JToken payload)
        {
            var defaults = GetDefaultSettings();
            if (payload == null) return defaults;

            var normalized = payload.ToObject<CopySettings>() ?? defaults;
            normalized.ColumnWidthMode = ReadString(payload, "columnWidthMode", "ColumnWidthMode", normalized.ColumnWidthMode ?? defaults.ColumnWidthMode);
            normalized.RowHeightMode = ReadString(payload, "rowHeightMode", "RowHeightMode", normalized.RowHeightMode ?? defaults.RowHeightMode);
            normalized.FormulaHandling = ReadString(payload, "formulaHandling", "FormulaHandling", normalized.FormulaHandling ?? defaults.FormulaHandling);
            normalized.CopyCellFormat = ReadBool(payload, "copyCellFormat", "CopyCellFormat", normalized.CopyCellFormat);
            normalized.CopyNumberFormat = ReadBool(payload, "copyNumberFormat", "CopyNumberFormat", normalized.CopyNumberFormat);
            normalized.CopyFontStyle = ReadBool(payload, "copyFontStyle", "CopyFontStyle", normalized.CopyFontStyle);
            normalized.CopyBorderStyle = ReadBool(payload, "copyBorderStyle", "CopyBorderStyle", normalized.CopyBorderStyle);
            normalized.CopyFillColor = ReadBool(payload, "copyFillColor", "CopyFillColor", normalized.CopyFillColor);

            if (normalized.ColumnWidthMode != "AutoMatch"
                && normalized.ColumnWidthMode != "Force"
                && normalized.ColumnWidthMode != "None")
            {
                normalized.ColumnWidthMode = defaults.ColumnWidthMode;
            }
            if (normalized.RowHeightMode != "AutoMatch"
                && normalized.RowHeightMode != "Force"
                && normalized.RowHeightMode != "None")
            {
                normalized.RowHeightMode = defaults.RowHeightMode;
            }
            if (normalized.FormulaHandling != "RelativeReference"
                && normalized.FormulaHandling != "AbsoluteReference"
                && normalized.FormulaHandling != "ValuesOnly")
            {
                normalized.FormulaHandling = defaults.FormulaHandling;
            }

            return normalized;
        }

        /// <summary>
        /// The camelCase key wins over the PascalCase one. A JSON null yields an empty string
        /// rather than the default, and NormalizeSettings then resets an empty mode to its default.
        /// </summary>
        private static string ReadString(JToken payload, string camelName, string pascalName, string defaultValue)
        {
            return payload[camelName]?.ToString() ?? payload[pascalName]?.ToString() ?? defaultValue;
        }

        /// <summary>
        /// Accepts true or false in any letter case, or an integer where any non-zero value is
        /// true. "1" or 5 gives true, "0" gives false, and "yes", JSON null or a missing key gives
        /// defaultValue.
        /// </summary>
        private static bool ReadBool(JToken payload, string camelName, string pascalName, bool defaultValue)
        {
            var token = payload[camelName] ?? payload[pascalName];
            if (token == null || token.Type == JTokenType.Null) return defaultValue;

            try
            {
                var text = Convert.ToString(token, CultureInfo.InvariantCulture);
                if (bool.TryParse(text, out var parsed)) return parsed;
                if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number)) return number != 0;
            }
            catch (Exception ex)
            {
                LogHelper.Info($"复制粘贴读取布尔设置失败，使用默认值。设置项: {camelName}/{pascalName}, 默认值: {defaultValue}, 错误: {ex.Message}");
            }
            return defaultValue;
        }


        /// <summary>
        /// 更新设置
        /// </summary>
        private static async Task<JToken> HandleUpdateSettings(JToken payload, WebViewUserControl form)
        {
            // A null payload changes nothing and still reports success. Otherwise the normalized
            // settings, not the raw payload, become current and are saved.
            try
            {
                if (payload != null)
                {
                    _currentSettings = NormalizeSettings(payload);
                    SaveUserSettingsAsJson(JToken.FromObject(_currentSettings));
                }

                var response = new { success = true , message = "设置更新成功" };
                form.SendSafeMessage("SettingsUpdated", response);
                return JToken.FromObject(response);
            }
            catch (Exception ex)
            {
                LogHelper.Error("更新设置失败: " + ex.Message, ex);
                var errorResponse = new { success = false, message = ex.Message };
                form.SendSafeMessage("SettingsUpdated", errorResponse);
                return JToken.FromObject(errorResponse);
            }
        }

        /// <summary>
        /// 保存用户设置为JSON格式
        /// </summary>
        private static void SaveUserSettingsAsJson(JToken configData)
        {
            // Stores compact JSON in the user settings and saves them. Failures are only logged,
            // so HandleUpdateSettings still reports success when nothing was written.
            try
            {
                string jsonText = configData?.ToString(Formatting.None) ?? "";
                Miravik.Excel.Properties.Settings.Default.CopyPasteManagerConfig = jsonText;
                Miravik.Excel.Properties.Settings.Default.Save();
                LogHelper.Info("增强复制粘贴功能设置保存成功");
            }
            catch (Exception ex)
            {
                LogHelper.Error("保存增强复制粘贴功能设置失败: " + ex.Message, ex);
            }
        }


        /// <summary>
        /// 释放COM对象
        /// </summary>
        private static void ReleaseComObjectSafely(object comObject)
        {
            // Releases one reference on a runtime-callable wrapper and ignores non-COM objects and
            // any exception. Once the wrapper's count reaches zero, no holder can use it, which is
            // why shared ranges go through ReleaseDistinctRange first.
            if (comObject != null)
            {
                try
                {
                    if (Marshal.IsComObject(comObject))
                    {
                        Marshal.ReleaseComObject(comObject);
                    }
                }
                catch { }
            }
        }
    }
}
