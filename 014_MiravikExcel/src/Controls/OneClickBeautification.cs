/*
 * Drives a one-click table styling panel hosted in a web view. Page messages are routed by action
 * name to handlers that list styles, apply a style or a row/column size preset to the current
 * Excel selection, extract a style from the selection for upload or local saving, and manage
 * personal styles and favorites. Handlers that touch the workbook run on the Excel STA thread,
 * validate the selection through NormalizeSelectedRange and wrap changes in an UnDoManager
 * snapshot-then-commit transaction. Styling splits the selection into header and data parts with
 * DetectTableHeader, then ApplyStyleToRange paints borders, header, data cells and the total row.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Miravik.Common;
using Miravik.Excel.Component;
using Miravik.Excel.RangeEngine;
using Miravik.License;
using Miravik.Mix;
using Miravik.Mix.Common;
using Miravik.Mix.Controls;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Miravik.Excel.Controls
{
    using Excel = Microsoft.Office.Interop.Excel;

    /// <summary>
    /// 一键美化工具
    /// </summary>
    internal class OneClickBeautification
    {
        /// <summary>
        /// 获取当前 Excel 应用程序对象（必须在 STA 线程中调用）；失败返回 null。
        /// </summary>
        private static Excel.Application GetExcelApp()
        {
            // Returns null at once when the current thread is not STA, because the Excel COM
            // objects are reached only from that apartment; every caller treats null as "Excel not
            // initialized" and either throws or returns early.
            try
            {
                if (System.Threading.Thread.CurrentThread.GetApartmentState() != System.Threading.ApartmentState.STA)
                {
                    LogHelper.Error("Excel COM对象必须在STA线程中访问");
                    return null;
                }

                // ExcelStaHandler is preferred when its instance exists; otherwise
                // ExcelHandler.xlApp is used, and a missing ExcelHandler instance yields null
                // through the null-conditional access.
                if (ExcelStaHandler.Instance != null)
                {
                    return ExcelStaHandler.Instance.GetApplication();
                }

                // 后备方案：尝试通过ExcelHandler获取应用程序
                return ExcelHandler.Instance?.xlApp;
            }
            catch (InvalidOperationException ex) when (ex.Message.Contains("ExcelHandler未初始化"))
            {
                // The filtered catch matches only an InvalidOperationException whose message
                // carries the not-initialized text; that case and every other failure are logged
                // and turned into null rather than rethrown.
                LogHelper.Error("ExcelHandler未初始化，请确保插件已正确加载", ex);
                return null;
            }
            catch (Exception ex)
            {
                LogHelper.Error("获取Excel应用程序失败: " + ex.Message, ex);
                return null;
            }
        }

        /// <summary>
        /// Exposes GetExcelApp unchanged, so the same STA requirement and null-on-failure contract
        /// hold for outside callers.
        /// </summary>
        internal static Excel.Application TryGetExcelAppForAdapt()
        {
            return GetExcelApp();
        }

        /// <summary>当前会话上次应用的表格样式。</summary>
        internal static JToken GetLastAppliedBeautifulTableStyleConfig()
        {
            // Returns the copy cached by HandleApplyStyle, or null when no style has been applied
            // in this process; nothing is read back from disk here.
            return _lastAppliedBeautifulTableStyleConfig;
        }

        internal static JToken GetBuiltInDefaultBeautifulTableStyleConfig()
        {
            // Parsed on the first call and cached in a static field; every later call returns the
            // same JObject instance, so a caller that edits the returned token changes the default
            // seen by all later callers, including RunConfiguredBeautify.
            if (_builtInDefaultBeautifulTableStyle == null)
            {
                _builtInDefaultBeautifulTableStyle = JObject.Parse(
@"{""headerEnabled"":true,""hasTotalRow"":false,""outerBorderEnabled"":true,""outerBorderStyle"":""solid"",""outerBorderColor"":""#374151"",""bgColor"":""#FFFFFF"",""headerFillColor"":""#F3F4F6"",""headerFontColor"":""#111827"",""dataFillColor"":""#FFFFFF"",""dataFontColor"":""#111827"",""zebraStripeEnabled"":true,""zebraStripeColor"":""#F9FAFB"",""zebraColumnEnabled"":false,""innerBordersEnabled"":true,""innerBordersStyle"":""solid"",""innerBordersColor"":""#E5E7EB"",""innerBordersHorizontal"":true,""innerBordersVertical"":true,""firstColumnEnabled"":false,""lastColumnEnabled"":false}");
            }

            return _builtInDefaultBeautifulTableStyle;
        }

        /// <summary>
        /// 从 BeautifulTable 样式 JToken 读取表头开关。
        /// </summary>
        internal static bool GetStyleHeaderEnabledFromWebConfig(JToken styleConfig)
        {
            // A null token, a missing key or a value that cannot convert to bool all read as false
            // through GetBoolValue.
            return GetBoolValue(styleConfig, "headerEnabled");
        }

        /// <summary>
        /// Limits enforced by NormalizeSelectedRange: styling, extraction and row/column sizing
        /// accept at most 200000 cells, and a selection made of more than 1000 areas is refused as
        /// fragmented before any cell count is read.
        /// </summary>
        private const long MAX_BEAUTIFY_CELLS = 200000L;
        private const long MAX_LAYOUT_CELLS = 200000L;
        private const int MAX_BEAUTIFY_AREAS = 1000;
        /// <summary>
        /// Set by GetOneClickBeautification to the newest panel it builds; creating another panel
        /// overwrites the reference.
        /// </summary>
        private static WebViewUserControl _currentForm = null;
        /// <summary>上次成功应用到本机的 <c>styleConfig</c>。</summary>
        private static JToken _lastAppliedBeautifulTableStyleConfig;
        /// <summary>
        /// Backing field for GetBuiltInDefaultBeautifulTableStyleConfig; stays null until that
        /// method parses the default JSON once.
        /// </summary>
        private static JToken _builtInDefaultBeautifulTableStyle;

        /// <summary>
        /// 使用网页表格的渲染选项，而不是硬编码表头逻辑
        /// </summary>
        internal static void ApplyWebStyleFull(
            Excel.Range range,
            JToken styleConfig,
            TableBeautifyHeaderPartition partition)
        {
            // The partition object is shared with ApplyStyleToRange, which may rewrite it in place
            // (folding header rows into the data range when the style turns headers off), so the
            // caller should not rely on its fields afterwards.
            ApplyStyleToRange(range, styleConfig, partition);
        }

        // 创建可交互的窗体
        internal static UserControl GetOneClickBeautification()
        {
            try
            {
                // The page is loaded from the PublishHtml folder beneath the application base
                // directory and handed to the web view as a file URI via AbsoluteUri.
                string htmlPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PublishHtml", "OneClickBeautification.html");
                Uri htmlUri = new Uri(htmlPath);

                var winForm = new WebViewUserControl(htmlUri.AbsoluteUri);
                _currentForm = winForm;

                // Every page request goes through HandleWebMessage. Any exception that escapes,
                // including an unknown action, is logged, posted to the page under the
                // ApplyStyleResponse message name whatever the action was, and also returned as a
                // failed JToken, so the awaiting side always receives a result object rather than
                // a faulted task.
                winForm.RegisterHandler(async (action, payload, id) =>
                {
                    try
                    {
                        return await HandleWebMessage(action, payload, id, winForm);
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error("一键美化操作失败: " + ex.Message, ex);
                        winForm.SendSafeMessage("ApplyStyleResponse", new { success = false, message = ex.Message });
                        return JToken.FromObject(new { success = false, message = ex.Message });
                    }
                });

                return winForm;
            }
            catch (Exception ex)
            {
                // Construction failures are logged and shown to the user in an error box; the
                // caller receives null instead of a control and must check for it.
                LogHelper.Error("创建一键美化工具失败: " + ex.Message, ex);
                InfoBox.ShowError("创建一键美化工具失败：" + ex.Message);
                return null;
            }
        }


        /// <summary>
        /// 处理Web消息
        /// </summary>
        private static async Task<JToken> HandleWebMessage(string action, JToken payload, string id, WebViewUserControl form)
        {
            // Actions that read the selection or write the workbook are marshalled through
            // RunOnExcelStaAsync; style listing, local style storage and favorites run on the
            // calling thread and touch no Excel objects. An unknown action throws, and the handler
            // registered in GetOneClickBeautification turns that into a failure reply.
            switch (action)
            {
                case "LoadStyles":
                    return await HandleLoadStyles(payload, form);
                
                case "ApplyStyle":
                    return await RunOnExcelStaAsync(() => HandleApplyStyle(payload, form));
                
                case "ApplyLayout":
                    return await RunOnExcelStaAsync(() => HandleApplyLayout(payload, form));
                
                case "ImportStyle":
                    return await RunOnExcelStaAsync(() => HandleImportStyle(payload, form));
                
                case "SaveLocalStyle":
                    return await RunOnExcelStaAsync(() => HandleSaveLocalStyle(payload, form));
                
                case "LoadLocalStyles":
                    return await HandleLoadLocalStyles(payload, form);
                
                case "DeleteLocalStyle":
                    return await HandleDeleteLocalStyle(payload, form);
                
                case "LoadFavorites":
                    return await HandleLoadFavorites(payload, form);
                
                case "ToggleFavorite":
                    return await HandleToggleFavorite(payload, form);
                
                default:
                    throw new Exception("未知操作: " + action);
            }
        }

        /// <summary>
        /// 加载样式列表
        /// </summary>
        private static async Task<JToken> HandleLoadStyles(JToken payload, WebViewUserControl form)
        {
            try
            {
                // Missing fields fall back to page 1, a page size of 999 and code type "excel";
                // Ids, AppliesTo and Keyword stay null when absent, and isEnabled stays null so no
                // enabled filter value is supplied.
                var request = new BeautificationTableApiHandler.LoadStylesRequest
                {
                    PageIndex = payload?["pageIndex"]?.ToObject<int>() ?? 1,
                    PageSize = payload?["pageSize"]?.ToObject<int>() ?? 999,
                    Ids = payload?["ids"]?.ToString(),
                    AppliesTo = payload?["appliesTo"]?.ToString(),
                    Keyword = payload?["keyword"]?.ToString(),
                    IsEnabled = payload?["isEnabled"]?.ToObject<bool?>(),
                    CodeType = payload?["codeType"]?.ToString() ?? "excel"
                };

                // The session token is captured before the request and the same check is repeated
                // after the awaited call, so a logout or user switch that happens while the list
                // loads is caught. Either failed check throws UnauthorizedAccessException, which
                // the catch below converts into a failed StylesLoaded reply.
                var product = License.License.productKey;
                var expectedUserId = UserSession.CurrentUser?.Id ?? 0;
                var initialToken = SecureStorage.LoadSession(product).Token;
                if (!BeautificationTableApiHandler.IsCurrentStyleSession(product, expectedUserId, initialToken))
                    throw new UnauthorizedAccessException("当前登录不可用，请重新登录后重试。");

                // The API call runs on a thread-pool thread through Task.Run, so the calling
                // thread is free while it waits; the user id captured above is passed in rather
                // than read again later.
                var result = await Task.Run(() => BeautificationTableApiHandler.LoadStyles(request,
                    product,
                    expectedUserId));
                if (!BeautificationTableApiHandler.IsCurrentStyleSession(product, expectedUserId, initialToken))
                    throw new UnauthorizedAccessException("登录状态已改变，请重新加载样式。");

                // The reply echoes the page's requestId so the page can match it to its request,
                // carries isDataMaintainer in both the success and the failure shape, and is both
                // posted as StylesLoaded and returned to the caller.
                var response = new
                {
                    success = result.Success,
                    data = (object)result.Data,
                    message = result.Message,
                    requestId = payload?["requestId"],
                    isDataMaintainer = UserSession.IsDataMaintainer
                };

                form.SendSafeMessage("StylesLoaded", response);
                return JToken.FromObject(response);
            }
            catch (Exception ex)
            {
                LogHelper.Error("加载样式列表失败: " + ex.Message, ex);
                var errorResponse = new
                {
                    success = false,
                    message = ex.Message,
                    requestId = payload?["requestId"],
                    data = (object)null,
                    isDataMaintainer = UserSession.IsDataMaintainer
                };
                form.SendSafeMessage("StylesLoaded", errorResponse);
                return JToken.FromObject(errorResponse);
            }
        }

        /// <summary>
        /// 处理布局调整
        /// </summary>
        private static async Task<JToken> HandleApplyLayout(JToken payload, WebViewUserControl form)
        {
            // undoTransactionId is non-null only while a transaction is open. transactionStarted
            // records that the sizing writes have been reached, which decides in the catch whether
            // the transaction is committed as an incomplete change or aborted.
            string undoTransactionId = null;
            var transactionStarted = false;
            Excel.Range owner = null;
            Excel.Range usableRange = null;
            try
            {
                LogHelper.Info("=== ApplyLayout 开始处理 ===");

                var xlApp = GetExcelApp();
                if (xlApp == null)
                    throw new Exception("Excel应用程序未初始化");

                string layoutType = payload?["layoutType"]?.ToString();
                if (string.IsNullOrWhiteSpace(layoutType))
                    throw new Exception("布局类型不能为空");

                using (new ExcelAppContext(xlApp))
                {
                    // NormalizeSelectedRange throws for fragmented, non-contiguous or oversized
                    // selections and returns null only when nothing usable is selected, which
                    // becomes the "select a region first" error here.
                    usableRange = NormalizeSelectedRange(xlApp, MAX_LAYOUT_CELLS, "行列尺寸调整");
                    if (usableRange == null)
                        throw new Exception("请先选择要调整的区域");

                    // The snapshot is taken before any change. If UnDoManager reports that it
                    // cannot restore the range exactly, the transaction is aborted and the id
                    // cleared so the catch does not touch it again, and the operation is refused
                    // without altering any sizes.
                    undoTransactionId = UnDoManager.Begin("IxmeZo");
                    UnDoManager.SnapshotRange(
                        undoTransactionId, usableRange.Worksheet.Name, usableRange, UnDoOperationType.Format);
                    if (!UnDoManager.CanRestoreExactly(undoTransactionId, out var undoCoverageError))
                    {
                        UnDoManager.Abort(undoTransactionId);
                        undoTransactionId = null;
                        throw new InvalidOperationException(
                            "无法创建完整的行列尺寸撤销快照：" + undoCoverageError);
                    }

                    double width;
                    double height;
                    // Presets map to fixed pairs: compact 8.38 wide and 21.5 high, medium 17.13
                    // and 27.5, loose 31.88 and 32.5. Width is Excel ColumnWidth (character
                    // units), height is RowHeight (points). Matching is case-insensitive through
                    // ToLower; any other value throws before anything is changed, leading to an
                    // abort in the catch.
                    switch (layoutType.ToLower())
                    {
                        case "compact":
                            width = 8.38d; height = 21.5d;
                            break;
                        case "medium":
                            width = 17.13d; height = 27.5d;
                            break;
                        case "loose":
                            width = 31.88d; height = 32.5d;
                            break;
                        default:
                            throw new Exception("未知布局类型");
                    }

                    // Set just before the writes, so that if either property assignment throws,
                    // the catch commits the partial change as an undoable step rather than
                    // discarding the snapshot.
                    transactionStarted = true;
                    // Assigning ColumnWidth on Columns and RowHeight on Rows sets one value on
                    // every column and every row of the selection; for a B2:D5 selection and the
                    // medium preset, columns B–D all become 17.13 wide and rows 2–5 all 27.5 high.
                    owner = usableRange.Columns;
                    var ownedRows = usableRange.Rows;
                    owner.ColumnWidth = width;
                    ownedRows.RowHeight = height;
                    // The id is cleared right after commit so the catch cannot commit the same
                    // transaction a second time if the info box or the reply below throws.
                    UnDoManager.Commit(undoTransactionId, "撤销 行列尺寸调整");
                    undoTransactionId = null;
                    InfoBox.ShowInfo("行列尺寸已调整");
                }

                var res = new { success = true, message = "布局调整成功" };
                form.SendSafeMessage("ApplyLayoutResponse", res);
                return JToken.FromObject(res);
            }
            catch (Exception ex)
            {
                // On failure with an open transaction: once the writes have begun, the snapshot is
                // committed under an "incomplete" label so the user can still undo the partial
                // change; before that, the transaction is aborted. Either way the page gets a
                // failed ApplyLayoutResponse rather than an exception.
                if (!string.IsNullOrEmpty(undoTransactionId))
                {
                    if (transactionStarted)
                        UnDoManager.Commit(undoTransactionId, "撤销 未完成的行列尺寸调整");
                    else
                        UnDoManager.Abort(undoTransactionId);
                }
                LogHelper.Error("布局调整失败: " + ex.Message, ex);
                var res = new { success = false, message = ex.Message };
                form.SendSafeMessage("ApplyLayoutResponse", res);
                return JToken.FromObject(res);
            }
        }

        /// <summary>
        /// 处理样式应用
        /// </summary>
        private static async Task<JToken> HandleApplyStyle(JToken payload, WebViewUserControl form)
        {
            string undoTransactionId = null;
            Excel.Range usableRange = null;
            try
            {
                LogHelper.Info("=== ApplyStyle 开始处理 ===");

                var xlApp = GetExcelApp();
                if (xlApp == null)
                    throw new Exception("Excel应用程序未初始化");

                // payload is indexed without a null check, so a null payload throws here and is
                // reported through the catch as a failed ApplyStyleResponse, like a missing
                // styleConfig.
                JToken styleConfig = payload["styleConfig"];
                if (styleConfig == null)
                    throw new Exception("样式配置不能为空");

                try
                {
                    // Round-tripping through a compact JSON string gives the cache its own token,
                    // independent of the incoming payload object; a failure here is only logged
                    // and does not stop the styling.
                    _lastAppliedBeautifulTableStyleConfig = JToken.Parse(
                        styleConfig.ToString(Newtonsoft.Json.Formatting.None));
                }
                catch (Exception ex)
                {
                    LogHelper.Info("缓存上次表格样式失败: " + ex.Message);
                }

                try
                {
                    // The style is also persisted through
                    // Miravik.Common.BeautifulTableSettingsStore, where RunConfiguredBeautify
                    // loads it from. This happens before the selection is checked, so the style is
                    // stored even if styling then fails, and a storage error is only logged as a
                    // warning.
                    Miravik.Common.BeautifulTableSettingsStore.SaveStyleOnly(styleConfig);
                }
                catch (Exception ex)
                {
                    LogHelper.Warn("持久化一键美化样式到本地失败: " + ex.Message);
                }

                using (new ExcelAppContext(xlApp))
                {
                    usableRange = NormalizeSelectedRange(xlApp, MAX_BEAUTIFY_CELLS, "一键美化");
                    if (usableRange == null)
                        throw new Exception("请先选择要美化的表格区域");

                    // Same snapshot rule as the layout handler: an inexact snapshot aborts the
                    // transaction and refuses the operation before a single cell is styled.
                    undoTransactionId = UnDoManager.Begin("IxmeZo");
                    UnDoManager.SnapshotRange(
                        undoTransactionId, usableRange.Worksheet.Name, usableRange, UnDoOperationType.Format);
                    if (!UnDoManager.CanRestoreExactly(undoTransactionId, out var undoCoverageError))
                    {
                        UnDoManager.Abort(undoTransactionId);
                        undoTransactionId = null;
                        throw new InvalidOperationException(
                            "无法创建完整的一键美化撤销快照：" + undoCoverageError);
                    }

                    // The style's headerEnabled flag steers detection: when true, the first
                    // content row is always taken as the header; when false, DetectTableHeader
                    // decides from the cell fill colors.
                    bool headerEnabled = GetBoolValue(styleConfig, "headerEnabled");
                    var headerInfo = DetectTableHeader(usableRange, headerEnabled);
                    ApplyStyleToRange(usableRange, styleConfig, headerInfo);
                    UnDoManager.Commit(undoTransactionId, "撤销 一键美化 操作");
                    undoTransactionId = null;
                    InfoBox.ShowInfo("表格美化完成！");
                }

                var res = new { success = true, message = "样式应用成功" };
                form.SendSafeMessage("ApplyStyleResponse", res);
                return JToken.FromObject(res);
            }
            catch (Exception ex)
            {
                // Any open transaction is committed under the "incomplete" label here, whether the
                // failure came from header detection or from painting, so whatever was changed can
                // still be undone.
                if (!string.IsNullOrEmpty(undoTransactionId))
                    UnDoManager.Commit(undoTransactionId, "撤销 未完成的一键美化 操作");
                LogHelper.Error("应用样式失败: " + ex.Message, ex);
                var res = new { success = false, message = ex.Message };
                form.SendSafeMessage("ApplyStyleResponse", res);
                return JToken.FromObject(res);
            }
        }

        /// <summary>
        /// 识别表头 - 只检测选择区域，不使用 UsedRange 扩展，确保可以美化任何复合表格/小表格
        /// </summary>
        internal static TableBeautifyHeaderPartition DetectTableHeader(Excel.Range selRange, bool styleHeaderEnabled)
        {
            // Works only inside the selection: finds the first non-empty row and the first and
            // last non-empty columns, skips full-width merged banner rows and sparse title rows,
            // then grows the header down and sideways over merged cells in its first row. The
            // result carries header and data row spans plus the column span; any exception
            // switches to the catch path, where the whole selection becomes data with no header.
            try
            {
                LogHelper.Info($"DetectTableHeader 开始，选择范围: {selRange?.Address[Excel.XlReferenceStyle.xlA1]}，样式表头启用: {styleHeaderEnabled}");

                var xlApp = GetExcelApp();
                if (xlApp == null)
                {
                    LogHelper.Error("DetectTableHeader: Excel应用程序未初始化");
                    throw new Exception("Excel应用程序未初始化");
                }
                // All cell reads below go through the active sheet, so the selection is expected
                // to lie on it.
                var ws = (Excel.Worksheet)xlApp.ActiveSheet;

                if (ws == null)
                {
                    LogHelper.Error("DetectTableHeader: 无法获取工作表");
                    throw new Exception("无法获取工作表");
                }

                // 使用 FindFirstNonEmptyRow 找到表头行（首个非空行）
                LogHelper.Info("DetectTableHeader: 调用 IniOneStepExcelTableBeautify.FindFirstNonEmptyRow");
                // A null from any of the three finders (no non-empty row or column inside the
                // selection) throws, which sends the method to the whole-selection fallback in the
                // catch.
                var firstNonEmptyRow = IniOneStepExcelTableBeautify.FindFirstNonEmptyRow(selRange);
                LogHelper.Info($"DetectTableHeader: FindFirstNonEmptyRow 结果: {firstNonEmptyRow?.Address[Excel.XlReferenceStyle.xlA1] ?? "null"}");

                if (firstNonEmptyRow == null)
                {
                    LogHelper.Error($"DetectTableHeader: 无法找到表头行");
                    throw new Exception("无法找到表头行");
                }

                // 使用 FindFirstNonEmptyColumn 找到列范围的首尾
                var firstNonEmptyColumn = IniOneStepExcelTableBeautify.FindFirstNonEmptyColumn(selRange);
                var lastColumn = IniOneStepExcelTableBeautify.FindLastNonEmptyColumn(selRange);

                if (firstNonEmptyColumn == null || lastColumn == null)
                {
                    LogHelper.Error($"DetectTableHeader: 无法找到有效列范围");
                    throw new Exception("无法找到有效列范围");
                }

                var headerRow = firstNonEmptyRow.Row;
                var startColumn = firstNonEmptyColumn.Column;
                var endColumn = lastColumn.Column;

                int headerStartRow = headerRow;
                int headerEndRow = headerRow; // 默认只有一行表头
                // selectionLastRow bounds every downward search; a 10-row selection starting at
                // row 3 ends at row 12.
                int selectionLastRow = selRange.Row + selRange.Rows.Count - 1;

                // Banner skipping runs only while the table has more than one column and rows
                // remain: a row whose first cell is merged across the whole column span is a title
                // banner, and the search restarts below the merge. For example a merge over A1:F2
                // with columns A–F moves the header search to row 3.
                while (endColumn > startColumn && headerStartRow < selectionLastRow)
                {
                    Excel.Range headerProbeCell = null;
                    bool isBannerRand = false;
                    int bannerRowEnd = headerStartRow;
                    try
                    {
                        headerProbeCell = CreateWorksheetCell(ws, headerStartRow, startColumn);
                        if (headerProbeCell != null && (bool)headerProbeCell.MergeCells)
                        {
                            var mergeArea = headerProbeCell.MergeArea;
                            int mergeStartCol = mergeArea.Column;
                            int mergeEndCol = mergeArea.Column + mergeArea.Columns.Count - 1;
                            if (mergeStartCol <= startColumn && mergeEndCol >= endColumn)
                            {
                                isBannerRand = true;
                                bannerRowEnd = mergeArea.Row + mergeArea.Rows.Count - 1;
                            }
                        }
                    }
                    finally
                    {
                        SafeReleaseComObject(headerProbeCell);
                    }

                    // The loop stops at the first non-banner row, or when a banner reaches the
                    // last selected row; in that case the banner row itself stays the header
                    // candidate so the result is never past the selection.
                    if (!isBannerRand || bannerRowEnd >= selectionLastRow)
                    {
                        break;
                    }

                    LogHelper.Info($"DetectTableHeader: 第 {headerStartRow}-{bannerRowEnd} 行为整行合并标题横幅，跳过后继续向下寻找表头");
                    headerStartRow = bannerRowEnd + 1;
                    headerEndRow = headerStartRow;
                }

                // After banners, a sparse title area may remain; FindDenseFieldHeaderRow moves the
                // header down only if one of the next rows (up to three below) is densely filled,
                // and the header is then reset to that single row.
                int denseHeaderRow = FindDenseFieldHeaderRow(ws, headerStartRow, selectionLastRow, startColumn, endColumn);
                if (denseHeaderRow > headerStartRow)
                {
                    LogHelper.Info($"DetectTableHeader: 跳过 {headerStartRow}-{denseHeaderRow - 1} 行稀疏标题区，字段表头定位到第 {denseHeaderRow} 行");
                    headerStartRow = denseHeaderRow;
                    headerEndRow = headerStartRow;
                }

                Excel.Range headerRangeCandidate = null;
                bool hasMergeInHeaderRow = false;
                // Each merged cell in the header row widens the column span and stretches
                // headerEndRow to the bottom of a multi-row merge; a merge over B3:C4 makes the
                // header rows 3–4. startColumn and endColumn are also the loop bounds, and the
                // condition is re-read each pass, so widening endColumn makes the loop visit the
                // added columns too.
                for (int c = startColumn; c <= endColumn; c++)
                {
                    Excel.Range cell = null;
                    Excel.Range mergeRange = null;
                    Excel.Range mergeRows = null;
                    Excel.Range mergeColumns = null;
                    cell = CreateWorksheetCell(ws, headerStartRow, c);
                    if (cell != null && (bool)cell.MergeCells)
                    {
                        hasMergeInHeaderRow = true;
                        mergeRange = cell.MergeArea;
                        mergeRows = mergeRange.Rows;
                        mergeColumns = mergeRange.Columns;
                        if (mergeRows.Count > 1)
                        {
                            headerEndRow = Math.Max(headerEndRow, mergeRange.Row + mergeRows.Count - 1);
                        }

                        startColumn = Math.Min(startColumn, mergeRange.Column);
                        endColumn = Math.Max(endColumn, mergeRange.Column + mergeColumns.Count - 1);
                    }
                }

                // The header candidate is built only after the widening above, so it covers every
                // merged block touched by the header's first row.
                headerRangeCandidate = CreateWorksheetRange(ws, headerStartRow, startColumn, headerEndRow, endColumn);

                LogHelper.Info($"DetectTableHeader: 结构表头按首行及首行合并单元格确定，行 {headerStartRow}-{headerEndRow}，首行含合并={hasMergeInHeaderRow}");

                bool hasHeader;
                // With the style's header switch on, the structural header is accepted without any
                // color check; ExtractStyleFromRange depends on this by always passing true.
                if (styleHeaderEnabled)
                {
                    hasHeader = true;
                    LogHelper.Info($"DetectTableHeader: 样式启用表头，首行固定为表头，首行含合并={hasMergeInHeaderRow}");
                }
                else
                {
                    // With the switch off, the rows count as a separate header only if every
                    // header cell shares one fill and the first data cell below, in the first
                    // column, has a different fill. A grey header over white data qualifies; an
                    // all-white header over white data does not. The scan stops at the first
                    // mismatching cell.
                    hasHeader = false;
                    if (headerRangeCandidate != null)
                    {
                        string firstHeaderColor = null;
                        bool allSameColor = true;
                        for (int hdrRow = headerStartRow; hdrRow <= headerEndRow; hdrRow++)
                        {
                            for (int hdrCol = startColumn; hdrCol <= endColumn; hdrCol++)
                            {
                                Excel.Range hdrCell = null;
                                try
                                {
                                    hdrCell = CreateWorksheetCell(ws, hdrRow, hdrCol);
                                    if (hdrCell != null)
                                    {
                                        string hdrColorHex = BeautificationTableApiHandler.FromOleColor(hdrCell.Interior.Color, true);
                                        if (firstHeaderColor == null)
                                        {
                                            firstHeaderColor = hdrColorHex;
                                        }
                                        else if (firstHeaderColor != hdrColorHex)
                                        {
                                            allSameColor = false;
                                            break;
                                        }
                                    }
                                }
                                finally
                                {
                                    SafeReleaseComObject(hdrCell);
                                }
                            }
                            if (!allSameColor) break;
                        }

                        hasHeader = allSameColor && firstHeaderColor != null;
                        if (hasHeader)
                        {
                            // The data comparison is skipped when the header already reaches the
                            // last selected row, leaving hasHeader true with no data rows.
                            int dataStartRowCheck = headerEndRow + 1;
                            if (dataStartRowCheck <= selRange.Row + selRange.Rows.Count - 1)
                            {
                                Excel.Range dataCell = null;
                                try
                                {
                                    dataCell = CreateWorksheetCell(ws, dataStartRowCheck, startColumn);
                                    if (dataCell != null)
                                    {
                                        string dataColorHex = BeautificationTableApiHandler.FromOleColor(dataCell.Interior.Color, true);
                                        if (firstHeaderColor == dataColorHex)
                                        {
                                            hasHeader = false;
                                            LogHelper.Info("DetectTableHeader: 表头与首行数据底色相同，启发式判定为无单独表头");
                                        }
                                    }
                                }
                                finally
                                {
                                    SafeReleaseComObject(dataCell);
                                }
                            }
                        }
                        if (!hasHeader)
                        {
                            LogHelper.Info("DetectTableHeader: 启发式判定无单独表头（色差或填色不一致）");
                        }
                    }
                }

                // With a header, data starts right under it; without one, the header rows become
                // data. Data always ends at the selection's last row, even when content stops
                // earlier, so blank trailing rows are styled as data.
                int dataStartRow = hasHeader ? headerEndRow + 1 : headerStartRow; // 如果有表头，数据从表头后开始；如果没有表头，数据从首行开始
                int dataEndRow = selRange.Row + selRange.Rows.Count - 1; // 数据只到选择区域的最后一行

                // When the header fills the whole selection no data range is created, and
                // DataStartRow ends up greater than DataEndRow, which ApplyStyleToRange tests to
                // recognise a header-only table.
                Excel.Range dataRange = null;
                // 如果数据开始行超过选择范围，说明选择的区域只有表头，没有数据
                if (dataStartRow <= dataEndRow && dataStartRow <= selRange.Row + selRange.Rows.Count - 1)
                {
                    dataRange = CreateWorksheetRange(ws, dataStartRow, startColumn, dataEndRow, endColumn);
                    LogHelper.Info($"DetectTableHeader: 数据区域 {dataRange.Address[Excel.XlReferenceStyle.xlA1]}，行 {dataStartRow}-{dataEndRow}");
                }
                else
                {
                    LogHelper.Info($"DetectTableHeader: 无有效数据行 dataStart={dataStartRow}, dataEnd={dataEndRow}, 选区 {selRange.Address[Excel.XlReferenceStyle.xlA1]}");
                }

                // Without a header the candidate range is released here, and HeaderStartRow and
                // HeaderEndRow are reported as 0, the value later code reads as "no header".
                var headerRange = hasHeader ? headerRangeCandidate : null;
                if (!hasHeader)
                {
                    SafeReleaseComObject(headerRangeCandidate);
                }
                var headerStartRowOut = hasHeader ? headerStartRow : 0;
                var headerEndRowOut = hasHeader ? headerEndRow : 0;

                return new TableBeautifyHeaderPartition
                {
                    HeaderRange = headerRange,
                    DataRange = dataRange,
                    HeaderStartRow = headerStartRowOut,
                    HeaderEndRow = headerEndRowOut,
                    DataStartRow = dataStartRow,
                    DataEndRow = dataEndRow,
                    StartColumn = startColumn,
                    EndColumn = endColumn
                };
            }
            catch (Exception ex)
            {
                // Fallback when detection fails: the whole selection becomes the data range with
                // no header, using the selection's own row and column span; only a missing
                // application or sheet still throws from here.
                LogHelper.Error($"识别表头失败: {ex.Message}", ex);

                var xlApp = GetExcelApp();
                if (xlApp == null)
                {
                    throw new Exception("Excel应用程序未初始化");
                }
                var ws = (Excel.Worksheet)xlApp.ActiveSheet;
                if (ws == null)
                {
                    throw new Exception("无法获取工作表");
                }

                int startRow = selRange.Row;
                int endRow = selRange.Row + selRange.Rows.Count - 1;
                int startColumn = selRange.Column;
                int endColumn = selRange.Column + selRange.Columns.Count - 1;

                Excel.Range dataRange = null;
                if (startRow <= endRow)
                {
                    dataRange = CreateWorksheetRange(ws, startRow, startColumn, endRow, endColumn);
                }

                return new TableBeautifyHeaderPartition
                {
                    HeaderRange = null,
                    DataRange = dataRange,
                    HeaderStartRow = 0,
                    HeaderEndRow = 0,
                    DataStartRow = startRow,
                    DataEndRow = endRow,
                    StartColumn = startColumn,
                    EndColumn = endColumn
                };
            }
        }

        /// <summary>
        /// Probes at most four rows from candidateRow (fewer near the end of the selection) for one
        /// where at least half the columns, never fewer than two, hold non-blank values, and
        /// returns the first such row, else candidateRow. Seven columns need max(2, 4) = 4 filled
        /// cells; three columns need 2. A one-column span still needs 2 and therefore always
        /// returns candidateRow.
        /// </summary>
        private static int FindDenseFieldHeaderRow(Excel.Worksheet worksheet, int candidateRow, int selectionLastRow, int startColumn, int endColumn)
        {
            if (worksheet == null || endColumn < startColumn)
            {
                return candidateRow;
            }

            int columnCount = endColumn - startColumn + 1;
            // (columnCount + 1) / 2 rounds half up in integer division: 5 columns need 3 filled
            // cells, 6 columns also need 3.
            int requiredFilledCells = Math.Max(2, (columnCount + 1) / 2);
            int lastProbeRow = Math.Min(selectionLastRow, candidateRow + 3);
            for (int row = candidateRow; row <= lastProbeRow; row++)
            {
                int filledCells = 0;
                for (int col = startColumn; col <= endColumn; col++)
                {
                    Excel.Range cell = null;
                    try
                    {
                        cell = CreateWorksheetCell(worksheet, row, col);
                        var value = cell != null ? cell.Value2 : null;
                        if (value != null && !string.IsNullOrWhiteSpace(Convert.ToString(value)))
                        {
                            filledCells++;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A cell that cannot be read is logged and not counted, so that row may
                        // fall short of the threshold but the scan carries on.
                        LogHelper.Info($"DetectTableHeader: 读取第 {row} 行字段密度失败，已跳过该单元格: {ex.Message}");
                    }
                }

                if (filledCells >= requiredFilledCells)
                {
                    return row;
                }
            }

            return candidateRow;
        }

        /// <summary>
        /// 将样式配置应用到选区（外边框、表头、数据区、汇总行及列格式/自适应）
        /// </summary>
        private static void ApplyStyleToRange(Excel.Range range, JToken styleConfig, TableBeautifyHeaderPartition headerInfo)
        {
            // Steps run in a fixed order: header/data folding, outer border, header, data (or a
            // plain background), total row, then column formats and auto-fit, so later steps paint
            // over earlier ones where they overlap, such as total-row colors over data striping.
            // ScreenUpdating and DisplayAlerts are switched off for the run and restored in
            // finally even on failure; errors are logged and rethrown to the caller's undo
            // handling.
            try
            {
                var xlApp = GetExcelApp();
                if (xlApp == null)
                {
                    // Without an application this returns silently, leaving both the sheet and the
                    // partition unchanged.
                    return;
                }

                var sh = (Excel.Worksheet)xlApp.ActiveSheet;
                bool screenUpdating = xlApp.ScreenUpdating;
                bool displayAlerts = xlApp.DisplayAlerts;
                xlApp.ScreenUpdating = false;
                xlApp.DisplayAlerts = false;
                try
                {
                    LogHelper.Info("ApplyStyleToRange 选区: " + range.Address[Type.Missing, Type.Missing, Excel.XlReferenceStyle.xlA1]
                        + "，表头: " + (headerInfo.HeaderRange?.Address[Type.Missing, Type.Missing, Excel.XlReferenceStyle.xlA1] ?? "null")
                        + "，数据: " + (headerInfo.DataRange?.Address[Type.Missing, Type.Missing, Excel.XlReferenceStyle.xlA1] ?? "null"));

                    bool headerEnabled = GetBoolValue(styleConfig, "headerEnabled");
                    // When the style turns headers off but a header was detected, the header rows
                    // are folded into the data range so they receive data colors; header 2–2 with
                    // data 3–10 becomes data 2–10. The partition object is changed in place and
                    // its old ranges released, so afterwards it no longer describes a header.
                    if (!headerEnabled && headerInfo.HeaderRange != null)
                    {
                        int mergedStartRow = headerInfo.HeaderStartRow;
                        // mergedEndRow is used only when there is no data range; it prefers
                        // DataEndRow, then HeaderEndRow, then the selection's last row.
                        int mergedEndRow = headerInfo.DataEndRow > 0
                            ? headerInfo.DataEndRow
                            : headerInfo.HeaderEndRow > 0 ? headerInfo.HeaderEndRow : range.Row + range.Rows.Count - 1;
                        if (headerInfo.DataRange == null)
                        {
                            headerInfo.DataRange = CreateWorksheetRange(sh, mergedStartRow, headerInfo.StartColumn, mergedEndRow, headerInfo.EndColumn);
                            headerInfo.DataStartRow = mergedStartRow;
                            headerInfo.DataEndRow = mergedEndRow;
                            LogHelper.Info("表头未启用，将表头行包含到数据区域: " + headerInfo.DataRange.Address[Type.Missing, Type.Missing, Excel.XlReferenceStyle.xlA1]);
                        }
                        else
                        {
                            int dataStart = Math.Min(headerInfo.HeaderStartRow, headerInfo.DataStartRow);
                            int dataEnd = Math.Max(headerInfo.HeaderEndRow, headerInfo.DataEndRow);
                            var oldDataRange = headerInfo.DataRange;
                            headerInfo.DataRange = CreateWorksheetRange(sh, dataStart, headerInfo.StartColumn, dataEnd, headerInfo.EndColumn);
                            SafeReleaseComObject(oldDataRange);
                            headerInfo.DataStartRow = dataStart;
                            headerInfo.DataEndRow = dataEnd;
                            LogHelper.Info("表头未启用，合并表头和数据区域: " + headerInfo.DataRange.Address[Type.Missing, Type.Missing, Excel.XlReferenceStyle.xlA1]);
                        }

                        SafeReleaseComObject(headerInfo.HeaderRange);
                        headerInfo.HeaderRange = null;
                        headerInfo.HeaderStartRow = 0;
                        headerInfo.HeaderEndRow = 0;
                    }

                    // The outer border frames the whole selection, not just the detected table;
                    // with the border off, only the four outside edges are cleared and inner lines
                    // stay as they were.
                    if (GetBoolValue(styleConfig, "outerBorderEnabled"))
                    {
                        string outerBorderStyle = GetStringValue(styleConfig, "outerBorderStyle", "solid");
                        string outerBorderColor = GetStringValue(styleConfig, "outerBorderColor", "#000000");
                        LogHelper.Info("应用外边框，样式: " + outerBorderStyle + ", 颜色: " + outerBorderColor);
                        ApplyBorderStyle(range, outerBorderStyle, outerBorderColor, true);
                    }
                    else
                    {
                        LogHelper.Info("外边框未启用，清除外边框");
                        ClearOuterBorders(range);
                    }

                    // The header is painted only when it survived the folding above and the style
                    // enables it.
                    if (headerInfo.HeaderRange != null && headerEnabled)
                    {
                        LogHelper.Info("应用表头样式: " + headerInfo.HeaderRange.Address[Type.Missing, Type.Missing, Excel.XlReferenceStyle.xlA1]);
                        ApplyHeaderStyle(headerInfo.HeaderRange, styleConfig);
                    }
                    else
                    {
                        LogHelper.Info($"跳过表头样式 HeaderRange={headerInfo.HeaderRange != null}, headerEnabled={headerEnabled}");
                    }

                    // With no data rows the selection gets only the plain bgColor fill, except
                    // when a header is all there is, so the header fill just applied is not
                    // painted over.
                    if (headerInfo.DataRange != null && headerInfo.DataRange.Rows.Count > 0)
                    {
                        LogHelper.Info($"应用数据区域: {headerInfo.DataRange.Address[Type.Missing, Type.Missing, Excel.XlReferenceStyle.xlA1]}, 行 {headerInfo.DataStartRow}-{headerInfo.DataEndRow}");
                        ApplyDataStyle(headerInfo.DataRange, styleConfig, headerInfo, range);
                    }
                    else
                    {
                        LogHelper.Info("无数据区域 DataRange=" + (headerInfo.DataRange?.Address[Type.Missing, Type.Missing, Excel.XlReferenceStyle.xlA1] ?? "null"));
                        bool headerOnly = headerEnabled && headerInfo.HeaderRange != null &&
                                          (headerInfo.DataRange == null || headerInfo.DataEndRow < headerInfo.DataStartRow);
                        if (!headerOnly)
                        {
                            ApplyBasicStyle(range, styleConfig);
                        }
                        else
                        {
                            LogHelper.Info("仅表头行无数据，跳过整区 ApplyBasicStyle");
                        }
                    }

                    // The total row is styled after the data, so its fill, font and bold win over
                    // striping and column colors; its row comes from ComputeStyleTotalRowIndex.
                    if (GetBoolValue(styleConfig, "hasTotalRow"))
                    {
                        LogHelper.Info("应用汇总行样式");
                        ApplyTotalRowStyle(range, styleConfig, headerInfo);
                    }

                    // The format and auto-fit step catches its own errors, so a failure there
                    // neither rethrows nor reverses the styling already applied.
                    TryApplyBeautifulTableSmartFormatsAndAutoFit(range, styleConfig, headerInfo, sh);
                }
                finally
                {
                    RestoreExcelState(xlApp, screenUpdating, displayAlerts, "一键美化样式应用");
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("应用样式到范围失败: " + ex.Message, ex);
                throw;
            }
        }

        private static void RestoreExcelState(Excel.Application app, bool screenUpdating, bool displayAlerts, string context)
        {
            // Errors are logged rather than thrown because this runs inside a finally block, where
            // a new exception would replace the one already propagating.
            try
            {
                if (app == null)
                {
                    return;
                }

                app.ScreenUpdating = screenUpdating;
                app.DisplayAlerts = displayAlerts;
            }
            catch (Exception ex)
            {
                LogHelper.Error("恢复" + context + " Excel 状态失败: " + ex.Message, ex);
            }
        }

        private static void TryApplyBeautifulTableSmartFormatsAndAutoFit(
            Excel.Range range,
            JToken styleConfig,
            TableBeautifyHeaderPartition hi,
            Excel.Worksheet sh)
        {
            try
            {
                // A partition without a valid column span skips this step, for instance
                // StartColumn 0 or EndColumn before StartColumn.
                if (hi == null || hi.StartColumn <= 0 || hi.EndColumn < hi.StartColumn)
                {
                    return;
                }

                BeautifulTableConfig config;
                try
                {
                    // Column rules come from Miravik.Excel.Component.BeautifulTableSettingsStore,
                    // a different store from the Miravik.Common one that holds the style; an
                    // unreadable or null result falls back to BeautifulTableConfig.CreateDefault.
                    config = Miravik.Excel.Component.BeautifulTableSettingsStore.LoadMerged();
                }
                catch (Exception ex)
                {
                    LogHelper.Info("BeautifulTable 配置读取失败，使用默认: " + ex.Message);
                    config = BeautifulTableConfig.CreateDefault();
                }

                if (config == null)
                {
                    config = BeautifulTableConfig.CreateDefault();
                }

                bool headerEnabled = GetBoolValue(styleConfig, "headerEnabled");
                int lastRow = range.Row + range.Rows.Count - 1;
                if (lastRow < range.Row)
                {
                    return;
                }

                // The whole selection's row span is passed together with the partition's header
                // rows, data start and column span, so the rules cover the total row and any
                // trailing rows as well as the data.
                IniOneStepExcelTableBeautify.ApplyBeautifulTableColumnRulesAndAutoFit(
                    sh, config, range.Row, lastRow, headerEnabled,
                    hi.HeaderStartRow, hi.HeaderEndRow, hi.DataStartRow, hi.StartColumn, hi.EndColumn);
            }
            catch (Exception ex)
            {
                LogHelper.Error("BeautifulTable 列格式/自适应 附加步骤失败: " + ex.Message, ex);
            }
        }

        private static void ApplyBasicStyle(Excel.Range range, JToken styleConfig)
        {
            // A present but empty bgColor skips the fill entirely; a missing key means white, and
            // an unparsable color falls back to white inside ToOleColor.
            string bgColor = GetStringValue(styleConfig, "bgColor", "#FFFFFF");
            if (!string.IsNullOrEmpty(bgColor))
            {
                range.Interior.Color = ToOleColor(bgColor, "#FFFFFF");
            }
        }

        private static void ApplyHeaderStyle(Excel.Range headerRange, JToken styleConfig)
        {
            // Fill and font color are set on the whole header range, including every cell of
            // multi-row merges; other font properties such as bold are left as they were.
            string headerFillColor = GetStringValue(styleConfig, "headerFillColor", "#F3F4F6");
            if (!string.IsNullOrEmpty(headerFillColor))
            {
                headerRange.Interior.Color = ToOleColor(headerFillColor, "#F3F4F6");
            }

            string headerFontColor = GetStringValue(styleConfig, "headerFontColor", "#000000");
            if (!string.IsNullOrEmpty(headerFontColor))
            {
                headerRange.Font.Color = ToOleColor(headerFontColor, "#000000");
            }
        }

        private static bool TryReadRectValue2Matrix(Excel.Range rect, out object[,] matrix, out int lb0, out int lb1)
        {
            // Value2 of a multi-cell range comes back as a two-dimensional array whose lower
            // bounds are read rather than assumed, since arrays from Excel are normally 1-based. A
            // single cell returns a scalar, which is wrapped into a 1×1 zero-based array. Callers
            // index as m[lb0 + r, lb1 + c]; false tells them to fall back to per-cell access.
            matrix = null;
            lb0 = lb1 = 0;
            try
            {
                object raw = rect.Value2;
                if (raw is object[,] m2)
                {
                    matrix = m2;
                    lb0 = m2.GetLowerBound(0);
                    lb1 = m2.GetLowerBound(1);
                    return m2.GetLength(0) > 0 && m2.GetLength(1) > 0;
                }

                if (rect.Rows.Count == 1 && rect.Columns.Count == 1)
                {
                    matrix = new object[1, 1];
                    matrix[0, 0] = raw;
                    lb0 = lb1 = 0;
                    return true;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info("一键美化读取选区 Value2 矩阵失败，回退为非矩阵读取: " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Writes one row's fill colors with few COM calls by painting each run of equal adjacent
        /// values as one range. With colStart 3 and oleRow {A, A, B, B, B, A} there are three
        /// writes: columns 3–4 get A, 5–7 get B, 8 gets A. Only the first nCols entries are read.
        /// </summary>
        private static void ApplyRowInteriorOleSegments(Excel.Worksheet sh, int row, int colStart, int nCols, int[] oleRow)
        {
            int p = 0;
            while (p < nCols)
            {
                int v = oleRow[p];
                int segStart = p;
                // The inner loop always advances p at least once, because oleRow[p] equals v on
                // entry, so each outer pass consumes exactly one run.
                while (p < nCols && oleRow[p] == v)
                    p++;
                int c1 = colStart + segStart;
                int c2 = colStart + p - 1;
                if (c1 > c2)
                    continue;
                Excel.Range seg = null;
                try
                {
                    seg = CreateWorksheetRange(sh, row, c1, row, c2);
                    seg.Interior.Color = v;
                }
                finally
                {
                    SafeReleaseComObject(seg);
                }
            }
        }

        /// <summary>
        /// Same run grouping as ApplyRowInteriorOleSegments, with the values written to Font.Color
        /// instead of Interior.Color.
        /// </summary>
        private static void ApplyRowFontOleSegments(Excel.Worksheet sh, int row, int colStart, int nCols, int[] oleRow)
        {
            int p = 0;
            while (p < nCols)
            {
                int v = oleRow[p];
                int segStart = p;
                while (p < nCols && oleRow[p] == v)
                    p++;
                int c1 = colStart + segStart;
                int c2 = colStart + p - 1;
                if (c1 > c2)
                    continue;
                Excel.Range seg = null;
                try
                {
                    seg = CreateWorksheetRange(sh, row, c1, row, c2);
                    seg.Font.Color = v;
                }
                finally
                {
                    SafeReleaseComObject(seg);
                }
            }
        }

        /// <summary>
        /// Numbers from Value2 normally arrive as double; anything else is parsed as text with
        /// NumberStyles.Any in the invariant culture, so "-3.5" and "(12)" (parentheses read as
        /// negative) count as negative, while "abc", empty text and null do not.
        /// </summary>
        private static bool CellValueIsNegativeNumber(object cellVal)
        {
            if (cellVal == null)
                return false;
            if (cellVal is double od)
                return od < 0;
            if (cellVal is int oi)
                return oi < 0;
            if (cellVal is decimal oc)
                return oc < 0m;
            return double.TryParse(
                       cellVal.ToString(),
                       System.Globalization.NumberStyles.Any,
                       System.Globalization.CultureInfo.InvariantCulture,
                       out var od2)
                   && od2 < 0;
        }

        /// <summary>汇总行紧跟数据区最后一行；若数据占满选区则与末行重合。</summary>
        private static int ComputeStyleTotalRowIndex(Excel.Range selection, TableBeautifyHeaderPartition headerInfo)
        {
            // Worked cases for a selection covering rows 2–11: DataEndRow 9 gives row 10,
            // DataEndRow 11 gives row 11, DataEndRow 13 gives row 11.
            int selectionLastRow = selection.Row + selection.Rows.Count - 1;
            if (headerInfo.DataEndRow + 1 <= selectionLastRow)
            {
                return headerInfo.DataEndRow + 1;
            }

            if (headerInfo.DataEndRow <= selectionLastRow)
            {
                return headerInfo.DataEndRow;
            }

            return selectionLastRow;
        }

        private static Excel.Range ResolveInnerBordersTargetRange(
            Excel.Worksheet sh,
            TableBeautifyHeaderPartition hi,
            JToken styleConfig,
            Excel.Range dataRange,
            Excel.Range selectionWhole)
        {
            // Builds the block that receives inner borders: it starts at the header when headers
            // are on and data lies below them, so the grid runs through the header, and it
            // stretches down to the total row when hasTotalRow is set. Header row 2, data 3–9 and
            // a selection ending at 11 with a total row give rows 2–10.
            int cs = hi.StartColumn;
            int ce = hi.EndColumn;
            int dRow = hi.DataStartRow;
            int dEnd = hi.DataEndRow;

            if (GetBoolValue(styleConfig, "headerEnabled") &&
                hi.HeaderRange != null &&
                hi.HeaderStartRow > 0 &&
                hi.DataStartRow > hi.HeaderEndRow)
            {
                dRow = hi.HeaderStartRow;
            }

            // The total row only extends the block downward; a total row above the block's start
            // is ignored.
            if (selectionWhole != null && GetBoolValue(styleConfig, "hasTotalRow"))
            {
                int tr = ComputeStyleTotalRowIndex(selectionWhole, hi);
                if (tr >= dRow)
                {
                    dEnd = Math.Max(dEnd, tr);
                }
            }

            // If the computed span is empty the original data range is returned rather than a new
            // one.
            if (dEnd < dRow)
            {
                return dataRange;
            }

            return CreateWorksheetRange(sh, dRow, cs, dEnd, ce);
        }

        /// <summary>清除表头底边与首行数据顶边的分隔线。</summary>
        private static void ClearHeaderDataBoundaryEdgeBorders(TableBeautifyHeaderPartition hi)
        {
            // Nothing is cleared unless a header exists and data starts below it. The two edges
            // are cleared in separate try blocks, so a failure on the header's bottom edge still
            // lets the data's top edge be cleared.
            if (hi?.HeaderRange == null || hi.DataStartRow <= hi.HeaderEndRow)
                return;
            try
            {
                hi.HeaderRange.Borders[XlBordersIndex.xlEdgeBottom].LineStyle = XlLineStyle.xlLineStyleNone;
            }
            catch (Exception ex)
            {
                LogHelper.Info("一键美化清除表头底边框失败，继续处理首行数据顶边框: " + ex.Message);
            }
            try
            {
                var ws = hi.HeaderRange.Worksheet;
                Excel.Range dataTopSingle = null;
                try
                {
                    // The data top edge is cleared on a one-row range across the partition's
                    // columns, so only the first data row's top line is touched.
                    dataTopSingle = CreateWorksheetRange(
                        ws,
                        hi.DataStartRow,
                        hi.StartColumn,
                        hi.DataStartRow,
                        hi.EndColumn);
                    dataTopSingle.Borders[XlBordersIndex.xlEdgeTop]
                        .LineStyle = XlLineStyle.xlLineStyleNone;
                }
                finally
                {
                    SafeReleaseComObject(dataTopSingle);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info("一键美化清除首行数据顶边框失败，保留原边框继续: " + ex.Message);
            }
        }

        /// <summary>
        /// 数据区着色：先读 <see cref="Excel.Range.Value2"/> 矩阵，按行合并相同颜色的连续段写入，避免逐格访问。
        /// OLE <see langword="int"/> = Red + Green×256 + Blue×256²，与 <see cref="System.Drawing.ColorTranslator.ToOle"/> 一致。
        /// </summary>
        private static void ApplyDataStyle(Excel.Range dataRange, JToken styleConfig, TableBeautifyHeaderPartition headerInfo, Excel.Range selectionWhole)
        {
            // Inner borders are resolved and drawn before any colors, over a target that may
            // include the header and total row; the color pass afterwards covers only the
            // partition's data rows and columns.
            var xlApp = GetExcelApp();
            if (xlApp == null)
            {
                return;
            }

            var sh = (Excel.Worksheet)xlApp.ActiveSheet;

            // Missing keys fall back to fixed defaults. innerBordersStyle defaults to "none", so a
            // style without that key has its inner lines cleared even when innerBordersEnabled is
            // set.
            string dataFillColor = GetStringValue(styleConfig, "dataFillColor", "#FFFFFF");
            string dataFontColor = GetStringValue(styleConfig, "dataFontColor", "#000000");
            bool zebraStripeEnabled = GetBoolValue(styleConfig, "zebraStripeEnabled");
            string zebraStripeColor = GetStringValue(styleConfig, "zebraStripeColor", "#F0F0F0");
            bool zebraColumnEnabled = GetBoolValue(styleConfig, "zebraColumnEnabled");
            string zebraColumnColor = GetStringValue(styleConfig, "zebraColumnColor", "#F0F0F0");
            bool firstColumnEnabled = GetBoolValue(styleConfig, "firstColumnEnabled");
            string firstColumnFillColor = GetStringValue(styleConfig, "firstColumnFillColor", "#F9FAFB");
            string firstColumnFontColor = GetStringValue(styleConfig, "firstColumnFontColor", "#000000");
            bool firstColumnBold = GetBoolValue(styleConfig, "firstColumnBold");
            bool lastColumnEnabled = GetBoolValue(styleConfig, "lastColumnEnabled");
            string lastColumnFillColor = GetStringValue(styleConfig, "lastColumnFillColor", "#FFF5F5");
            string lastColumnFontColor = GetStringValue(styleConfig, "lastColumnFontColor", "#000000");
            string negativeFontColor = GetStringValue(styleConfig, "negativeFontColor", "#DC2626");

            bool innerBordersEnabled = GetBoolValue(styleConfig, "innerBordersEnabled");
            string innerBordersStyle = GetStringValue(styleConfig, "innerBordersStyle", "none");
            string innerBordersColor = GetStringValue(styleConfig, "innerBordersColor", "#000000");
            bool innerBordersHorizontal = GetBoolValue(styleConfig, "innerBordersHorizontal");
            bool innerBordersVertical = GetBoolValue(styleConfig, "innerBordersVertical");
            var innerBordersTarget = ResolveInnerBordersTargetRange(sh, headerInfo, styleConfig, dataRange, selectionWhole);

            // The header/data boundary lines are cleared only when the border target starts above
            // the data, i.e. includes the header; when horizontal inner lines are enabled, the
            // grid drawn next then supplies the line between them.
            if (GetBoolValue(styleConfig, "headerEnabled") && headerInfo.HeaderRange != null &&
                headerInfo.HeaderStartRow > 0 && innerBordersTarget.Row < headerInfo.DataStartRow)
            {
                ClearHeaderDataBoundaryEdgeBorders(headerInfo);
            }

            // A disabled flag or the style "none" clears inside horizontal and vertical lines
            // across the whole target, header part included.
            if (innerBordersEnabled && innerBordersStyle != "none")
            {
                ApplyInnerBordersToRange(innerBordersTarget, innerBordersStyle, innerBordersColor, innerBordersHorizontal, innerBordersVertical);
            }
            else
            {
                ClearInnerBorders(innerBordersTarget);
            }

            int dRow = headerInfo.DataStartRow;
            int dEnd = headerInfo.DataEndRow;
            int cs = headerInfo.StartColumn;
            int ce = headerInfo.EndColumn;

            // Row and column counts come from the partition, not from dataRange; a zero or
            // negative span returns before any color work.
            int nRows = dEnd - dRow + 1;
            int nCols = ce - cs + 1;
            if (nRows <= 0 || nCols <= 0)
            {
                return;
            }

            // Every configured color is converted to an OLE int once, outside the loops, so the
            // per-cell logic only compares and stores integers.
            int defBg = ToOleColor(dataFillColor, "#FFFFFF");
            int defFont = ToOleColor(dataFontColor, "#000000");
            int zStripe = ToOleColor(zebraStripeColor, "#F0F0F0");
            int zCol = ToOleColor(zebraColumnColor, "#F0F0F0");
            int fcBg = ToOleColor(firstColumnFillColor, "#F9FAFB");
            int fcFont = ToOleColor(firstColumnFontColor, "#000000");
            int lcBg = ToOleColor(lastColumnFillColor, "#FFF5F5");
            int lcFont = ToOleColor(lastColumnFontColor, "#000000");
            int negFont = ToOleColor(negativeFontColor, "#DC2626");

            // In the matrix path the values come from dataRange while rows and columns are counted
            // from the partition; the two describe the same block when the partition built
            // dataRange.
            if (TryReadRectValue2Matrix(dataRange, out var m2, out var lb0, out var lb1))
            {
                var oleBgRow = new int[nCols];
                var oleFontRow = new int[nCols];
                int r, c;

                for (r = 0; r < nRows; r++)
                {
                    int sheetRow = dRow + r;
                    // Striping counts from the first data row: r is 1, 3, 5… for the second,
                    // fourth and sixth data rows, so with DataStartRow 5 rows 6, 8 and 10 get the
                    // stripe. Columns use the same offset rule from StartColumn.
                    bool zr = (r % 2) == 1;
                    for (c = 0; c < nCols; c++)
                    {
                        bool zc = (c % 2) == 1;
                        bool firstC = c == 0;
                        bool lastC = c == nCols - 1;

                        // Fill priority: first column, then last column (not for a single-column
                        // table, where it is also the first), then row stripe, then column stripe,
                        // then the data fill. With first column and row stripes on, the first cell
                        // of a striped row keeps the first-column fill.
                        int bg = defBg;
                        if (firstC && firstColumnEnabled)
                        {
                            bg = fcBg;
                        }
                        else if (lastC && lastColumnEnabled && !firstC)
                        {
                            bg = lcBg;
                        }
                        else if (zebraStripeEnabled && zr)
                        {
                            bg = zStripe;
                        }
                        else if (zebraColumnEnabled && zc)
                        {
                            bg = zCol;
                        }
                        oleBgRow[c] = bg;

                        // Font priority: first-column or last-column color, then a negative number
                        // overrides both with negativeFontColor.
                        int font = defFont;
                        if (firstC && firstColumnEnabled)
                        {
                            font = fcFont;
                        }
                        else if (lastC && lastColumnEnabled)
                        {
                            font = lcFont;
                        }

                        // The matrix is indexed from its own lower bounds, so the 1×1 zero-based
                        // wrapper and Excel's 1-based arrays are read the same way.
                        if (CellValueIsNegativeNumber(m2[lb0 + r, lb1 + c]))
                        {
                            font = negFont;
                        }
                        oleFontRow[c] = font;
                    }

                    // Each row costs one fill write and one font write per run of equal colors
                    // instead of two writes per cell; a 20-column row with only first-column
                    // styling needs two fill writes.
                    ApplyRowInteriorOleSegments(sh, sheetRow, cs, nCols, oleBgRow);
                    ApplyRowFontOleSegments(sh, sheetRow, cs, nCols, oleFontRow);
                }

                // Bold is set once on the whole first data column after the color pass; it is only
                // ever switched on, never off.
                if (firstColumnEnabled && firstColumnBold)
                {
                    Excel.Range firstCol = null;
                    try
                    {
                        firstCol = CreateWorksheetRange(sh, dRow, cs, dEnd, cs);
                        firstCol.Font.Bold = true;
                    }
                    finally
                    {
                        SafeReleaseComObject(firstCol);
                    }
                }

                return;
            }

            // ----- 读不到 Value2 矩阵时逐格处理 -----
            for (int row = dRow; row <= dEnd; row++)
            {
                // The fallback applies the same priorities per cell using hex strings, converting
                // each through ToOleColor with the data fill or data font as fallback, at the cost
                // of several COM calls per cell.
                bool isOddRow = (row - dRow) % 2 == 1;

                for (int col = cs; col <= ce; col++)
                {
                    bool isOddCol = (col - cs) % 2 == 1;
                    bool isFirstCol = col == cs;
                    bool isLastCol = col == ce;

                    Excel.Range cell = null;
                    try
                    {
                        cell = CreateWorksheetCell(sh, row, col);
                        if (cell == null)
                            continue;

                        string rowBgColor = dataFillColor;
                        if (isFirstCol && firstColumnEnabled)
                        {
                            rowBgColor = firstColumnFillColor;
                        }
                        else if (isLastCol && lastColumnEnabled && !isFirstCol)
                        {
                            rowBgColor = lastColumnFillColor;
                        }
                        else if (zebraStripeEnabled && isOddRow)
                        {
                            rowBgColor = zebraStripeColor;
                        }
                        else if (zebraColumnEnabled && isOddCol)
                        {
                            rowBgColor = zebraColumnColor;
                        }

                        if (!string.IsNullOrEmpty(rowBgColor))
                        {
                            // An empty configured color skips the assignment, leaving the cell's
                            // existing fill.
                            cell.Interior.Color = ToOleColor(rowBgColor, dataFillColor);
                        }

                        string fontColor = dataFontColor;
                        if (isFirstCol && firstColumnEnabled)
                        {
                            fontColor = firstColumnFontColor;
                        }
                        else if (isLastCol && lastColumnEnabled)
                        {
                            fontColor = lastColumnFontColor;
                        }

                        object cellVal = cell.Value2;
                        if (cellVal != null && CellValueIsNegativeNumber(cellVal))
                        {
                            fontColor = negativeFontColor;
                        }

                        if (!string.IsNullOrEmpty(fontColor))
                        {
                            cell.Font.Color = ToOleColor(fontColor, dataFontColor);
                        }

                        if (isFirstCol && firstColumnEnabled && firstColumnBold)
                        {
                            cell.Font.Bold = true;
                        }
                    }
                    finally
                    {
                        SafeReleaseComObject(cell);
                    }
                }
            }
        }

        /// <summary>
        /// 总计行着色
        /// </summary>
        private static void ApplyTotalRowStyle(Excel.Range range, JToken styleConfig, TableBeautifyHeaderPartition headerInfo)
        {
            var xlApp = GetExcelApp();
            if (xlApp == null)
            {
                return;
            }
            var sh = (Excel.Worksheet)xlApp.ActiveSheet;

            // startRow is not used for the position; the total row comes solely from
            // ComputeStyleTotalRowIndex.
            int startRow = range.Row;
            int endRow = range.Row + range.Rows.Count - 1;

            // The two log branches only report which fallback ComputeStyleTotalRowIndex used; the
            // chosen row is styled either way.
            int totalRow = ComputeStyleTotalRowIndex(range, headerInfo);
            if (totalRow == headerInfo.DataEndRow && headerInfo.DataEndRow + 1 > endRow)
            {
                LogHelper.Info($"汇总行放在数据区域最后一行（第{totalRow}行），因为超出选择范围");
            }
            else if (totalRow == endRow && headerInfo.DataEndRow > endRow)
            {
                LogHelper.Info($"汇总行放在选择范围最后一行（第{totalRow}行），因为数据区域超出选择范围");
            }

            // The total row spans the partition's columns, gets its fill and font color and is
            // always bold; the first- and last-column settings are then applied to its end cells
            // so they line up with the columns above.
            Excel.Range totalRange = null;
            try
            {
                totalRange = CreateWorksheetRange(sh, totalRow, headerInfo.StartColumn, totalRow, headerInfo.EndColumn);

                string totalRowFillColor = GetStringValue(styleConfig, "totalRowFillColor", "#F0F9FF");
                if (!string.IsNullOrEmpty(totalRowFillColor))
                {
                    totalRange.Interior.Color = ToOleColor(totalRowFillColor, "#F0F9FF");
                }

                string totalRowFontColor = GetStringValue(styleConfig, "totalRowFontColor", "#000000");
                if (!string.IsNullOrEmpty(totalRowFontColor))
                {
                    totalRange.Font.Color = ToOleColor(totalRowFontColor, "#000000");
                }

                totalRange.Font.Bold = true;
            }
            finally
            {
                SafeReleaseComObject(totalRange);
            }

            // Only fill and font color are repeated on the end cells; bold already covers the
            // whole row.
            bool firstColumnEnabled = GetBoolValue(styleConfig, "firstColumnEnabled");
            bool lastColumnEnabled = GetBoolValue(styleConfig, "lastColumnEnabled");
            if (firstColumnEnabled)
            {
                string firstColumnFillColor = GetStringValue(styleConfig, "firstColumnFillColor", "#F9FAFB");
                string firstColumnFontColor = GetStringValue(styleConfig, "firstColumnFontColor", "#000000");

                Excel.Range totalFirstCell = null;
                try
                {
                    totalFirstCell = CreateWorksheetCell(sh, totalRow, headerInfo.StartColumn);
                    if (totalFirstCell != null)
                    {
                        totalFirstCell.Interior.Color = ToOleColor(firstColumnFillColor, "#F9FAFB");
                        totalFirstCell.Font.Color = ToOleColor(firstColumnFontColor, "#000000");
                    }
                }
                finally
                {
                    SafeReleaseComObject(totalFirstCell);
                }
            }

            if (lastColumnEnabled)
            {
                string lastColumnFillColor = GetStringValue(styleConfig, "lastColumnFillColor", "#FFF5F5");
                string lastColumnFontColor = GetStringValue(styleConfig, "lastColumnFontColor", "#000000");

                Excel.Range totalLastCell = null;
                try
                {
                    totalLastCell = CreateWorksheetCell(sh, totalRow, headerInfo.EndColumn);
                    if (totalLastCell != null)
                    {
                        totalLastCell.Interior.Color = ToOleColor(lastColumnFillColor, "#FFF5F5");
                        totalLastCell.Font.Color = ToOleColor(lastColumnFontColor, "#000000");
                    }
                }
                finally
                {
                    SafeReleaseComObject(totalLastCell);
                }
            }
        }


        /// <summary>
        /// 尝试检测汇总行的样式（颜色）
        /// </summary>
        private static bool TryDetectTotalRowStyle(Excel.Worksheet sh, int row, int startColumn, int endColumn,
            string dataFillColor, string bgColor, string zebraStripeColor,
            out string totalRowFillColor, out string totalRowFontColor)
        {
            // A row counts as a total row if its first cell is bold, or if every cell shares one
            // fill that differs from the data fill, the background, white and the stripe color. On
            // true the out values carry the row's fill and font colors; on false or on any
            // exception they keep these defaults.
            totalRowFillColor = "#F0F9FF"; // 默认值
            totalRowFontColor = "#000000"; // 默认值

            Excel.Range rowRange = null;
            Excel.Range firstCell = null;
            try
            {
                rowRange = CreateWorksheetRange(sh, row, startColumn, row, endColumn);
                firstCell = CreateWorksheetCell(sh, row, startColumn);

                if (rowRange == null || firstCell == null)
                {
                    return false;
                }

                // 检查该行是否有与数据区域不同的背景色或字体样式
                string rowBgColor = BeautificationTableApiHandler.FromOleColor(rowRange.Interior.Color, true);
                // Bold is read from the first cell only, so a bold label in the first column is
                // enough for the row to qualify.
                bool rowHasBold = (bool)firstCell.Font.Bold;

                // 如果行背景色与数据区域颜色不同，或者该行首列是加粗的，可能是总计行
                bool isDifferentBgColor = false;
                // The per-cell scan runs only when the row's fill is unusual, and stops at the
                // first cell with a different fill.
                if (rowBgColor != dataFillColor &&
                    rowBgColor != bgColor &&
                    rowBgColor != "#FFFFFF" &&
                    rowBgColor != zebraStripeColor)
                {
                    // 检查整行是否都是同一颜色（可能是总计行的特殊颜色）
                    bool allCellsSameColor = true;
                    for (int col = startColumn; col <= endColumn; col++)
                    {
                        Excel.Range cell = null;
                        try
                        {
                            cell = CreateWorksheetCell(sh, row, col);
                            if (cell != null)
                            {
                                string cellColor = BeautificationTableApiHandler.FromOleColor(cell.Interior.Color, true);
                                if (cellColor != rowBgColor)
                                {
                                    allCellsSameColor = false;
                                    break;
                                }
                            }
                        }
                        finally
                        {
                            SafeReleaseComObject(cell);
                        }
                    }
                    isDifferentBgColor = allCellsSameColor;
                }

                if (rowHasBold || isDifferentBgColor)
                {
                    // 检测到汇总行特征，使用检测到的颜色
                    totalRowFillColor = rowBgColor;
                    totalRowFontColor = BeautificationTableApiHandler.FromOleColor(rowRange.Font.Color, false);
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                LogHelper.Info("一键美化检测汇总行样式失败，按无汇总行继续: " + ex.Message);
                return false;
            }
            finally
            {
                SafeReleaseComObject(firstCell);
                SafeReleaseComObject(rowRange);
            }
        }

        /// <summary>
        /// 只清除外边框（OutsideBorders），不清除内部边框
        /// </summary>
        private static void ClearOuterBorders(Excel.Range range)
        {
            // Edges are cleared one at a time; if one assignment throws, the remaining edges are
            // skipped and the error is logged, not rethrown.
            try
            {
                // 清除四个方向的外边框
                range.Borders[XlBordersIndex.xlEdgeLeft].LineStyle = XlLineStyle.xlLineStyleNone;
                range.Borders[XlBordersIndex.xlEdgeBottom].LineStyle = XlLineStyle.xlLineStyleNone;
                range.Borders[XlBordersIndex.xlEdgeTop].LineStyle = XlLineStyle.xlLineStyleNone;
                range.Borders[XlBordersIndex.xlEdgeRight].LineStyle = XlLineStyle.xlLineStyleNone;
            }
            catch (Exception ex)
            {
                LogHelper.Error("清除外边框失败: " + ex.Message, ex);
            }
        }
        
        /// <summary>
        /// 应用边框样式（与前端保持一致）
        /// </summary>
        /// <param name="range">应用范围</param>
        /// <param name="style">边框样式：none, solid, dashed, dotted, medium, thick, double</param>
        /// <param name="colorHex">颜色（十六进制）</param>
        /// <param name="isOuter">是否为外边框</param>
        private static void ApplyBorderStyle(Excel.Range range, string style, string colorHex, bool isOuter)
        {
            try
            {
                // The color is converted first, so an invalid hex falls back to black. The style
                // is compared with "none" as given, before lowercasing, and that case removes
                // every border of the range, inner ones included; other styles are matched
                // case-insensitively and any unlisted one keeps a thin continuous line.
                int colorArgb = ToOleColor(colorHex, "#000000");
                
                if (style == "none")
                {
                    // 移除边框
                    range.Borders.LineStyle = XlLineStyle.xlLineStyleNone;
                    return;
                }
                
                // 设置 LineStyle 和 Weight
                XlLineStyle lineStyle = XlLineStyle.xlContinuous;
                XlBorderWeight weight = XlBorderWeight.xlThin;
                
                switch (style.ToLower())
                {
                    case "default":
                        // 默认样式：细实线 + 自动颜色
                        lineStyle = XlLineStyle.xlContinuous;
                        weight = XlBorderWeight.xlThin;
                        // "default" uses Excel's automatic color, so the explicit color
                        // assignments further down are skipped for it.
                        colorArgb = (int)XlColorIndex.xlColorIndexAutomatic;
                        break;
                    case "dashed":
                        lineStyle = XlLineStyle.xlDash;
                        break;
                    case "dotted":
                        lineStyle = XlLineStyle.xlDot;
                        break;
                    case "medium":
                        weight = XlBorderWeight.xlMedium;
                        break;
                    case "thick":
                        weight = XlBorderWeight.xlThick;
                        break;
                    case "double":
                        lineStyle = XlLineStyle.xlDouble;
                        weight = XlBorderWeight.xlThick; // xlDouble 使用 Thick
                        break;
                }
                
                // For the outer frame, BorderAround draws with the automatic color and the four
                // edge colors are then overwritten one by one, except for the default style; with
                // isOuter false only the bottom edge is styled.
                if (isOuter)
                {
                    // 外边框：使用 BorderAround 方法
                    range.BorderAround(lineStyle, weight, XlColorIndex.xlColorIndexAutomatic);
                    
                    // 设置颜色
                    if (style.ToLower() != "default")
                    {
                        range.Borders[XlBordersIndex.xlEdgeLeft].Color = colorArgb;
                        range.Borders[XlBordersIndex.xlEdgeBottom].Color = colorArgb;
                        range.Borders[XlBordersIndex.xlEdgeTop].Color = colorArgb;
                        range.Borders[XlBordersIndex.xlEdgeRight].Color = colorArgb;
                    }
                }
                else
                {
                    // 非外边框：仅应用底边框
                    range.Borders[XlBordersIndex.xlEdgeBottom].LineStyle = lineStyle;
                    range.Borders[XlBordersIndex.xlEdgeBottom].Weight = weight;
                    if (style.ToLower() != "default")
                    {
                        range.Borders[XlBordersIndex.xlEdgeBottom].Color = colorArgb;
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("应用边框样式失败: " + ex.Message, ex);
            }
        }
        
        /// <summary>
        /// 将内边框应用到指定范围
        /// </summary>
        private static void ApplyInnerBordersToRange(
            Excel.Range range,
            string style,
            string colorHex,
            bool horizontal,
            bool vertical)
        {
            try
            {
                // A null range is ignored. There is no "double" case here, so styles outside the
                // listed ones draw a thin continuous line; a direction that is switched off has
                // its inside lines removed rather than left as they were.
                if (range == null) return;
                
                int colorArgb = ToOleColor(colorHex, "#000000");
                
                XlLineStyle lineStyle = XlLineStyle.xlContinuous;
                XlBorderWeight weight = XlBorderWeight.xlThin;
                
                switch (style.ToLower())
                {
                    case "default":
                        lineStyle = XlLineStyle.xlContinuous;
                        weight = XlBorderWeight.xlThin;
                        colorArgb = (int)XlColorIndex.xlColorIndexAutomatic;
                        break;
                    case "dashed":
                        lineStyle = XlLineStyle.xlDash;
                        break;
                    case "dotted":
                        lineStyle = XlLineStyle.xlDot;
                        break;
                    case "medium":
                        weight = XlBorderWeight.xlMedium;
                        break;
                    case "thick":
                        weight = XlBorderWeight.xlThick;
                        break;
                }
                
                // 内部水平边框
                if (horizontal)
                {
                    // For "default" the color is not assigned, so the inside lines keep whatever
                    // color they already had.
                    range.Borders[XlBordersIndex.xlInsideHorizontal].LineStyle = lineStyle;
                    range.Borders[XlBordersIndex.xlInsideHorizontal].Weight = weight;
                    if (style.ToLower() != "default")
                    {
                        range.Borders[XlBordersIndex.xlInsideHorizontal].Color = colorArgb;
                    }
                }
                else
                {
                    range.Borders[XlBordersIndex.xlInsideHorizontal].LineStyle = XlLineStyle.xlLineStyleNone;
                }
                
                // 内部垂直边框
                if (vertical)
                {
                    range.Borders[XlBordersIndex.xlInsideVertical].LineStyle = lineStyle;
                    range.Borders[XlBordersIndex.xlInsideVertical].Weight = weight;
                    if (style.ToLower() != "default")
                    {
                        range.Borders[XlBordersIndex.xlInsideVertical].Color = colorArgb;
                    }
                }
                else
                {
                    range.Borders[XlBordersIndex.xlInsideVertical].LineStyle = XlLineStyle.xlLineStyleNone;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("应用内边框到范围失败: " + ex.Message, ex);
            }
        }
        
        /// <summary>
        /// 清除范围内的内边框
        /// </summary>
        private static void ClearInnerBorders(Excel.Range range)
        {
            try
            {
                // Only inside lines are removed; the range's four outer edges keep their current
                // style.
                if (range == null) return;
                
                range.Borders[XlBordersIndex.xlInsideHorizontal].LineStyle = XlLineStyle.xlLineStyleNone;
                range.Borders[XlBordersIndex.xlInsideVertical].LineStyle = XlLineStyle.xlLineStyleNone;
            }
            catch (Exception ex)
            {
                LogHelper.Error("清除内边框失败: " + ex.Message, ex);
            }
        }
        /// <summary>
        /// Works on a rectangle where x is a column and y a row: columns x1–x2, rows y1–y2. If no
        /// cell in row y1 is merged, the header is that single row (y2 = y1) and true is returned.
        /// Otherwise each column whose y1–y2 block reports merged cells is scanned and y2 becomes
        /// the lowest merge bottom found; true only if some merge reached below y1, false on any
        /// exception.
        /// </summary>
        private static bool ConfirmTableHeaderRange(Excel.Worksheet sh, ref int x1, ref int y1, ref int x2, ref int y2)
        {
            try
            {
                bool hasMerge = false;
                bool headerConfirmed = false;
                Excel.Range scanRow = null;
                Excel.Range scanCells = null;

                try
                {
                    // The first row's cells are walked by 1-based index through Cells, and the
                    // scan stops at the first merged cell.
                    scanRow = CreateWorksheetRange(sh, y1, x1, y1, x2);
                    scanCells = scanRow.Cells;
                    long scanCount = GetCellCount(scanCells, "表头首行");
                    for (long i = 1; i <= scanCount; i++)
                    {
                        if ((bool)((Excel.Range)scanCells[i]).MergeCells)
                        {
                            hasMerge = true;
                            break;
                        }
                    }
                }
                finally
                {
                    SafeReleaseComObject(scanRow);
                }

                if (hasMerge)
                {
                    int headerEndRow = y1;
                    for (int x = x1; x <= x2; x++)
                    {
                        Excel.Range colRange = null;
                        Excel.Range colCells = null;
                        try
                        {
                            colRange = CreateWorksheetRange(sh, y1, x, y2, x);
                            // Columns whose y1–y2 block does not report MergeCells as true are
                            // skipped without a per-cell scan.
                            if (!(bool)colRange.MergeCells)
                            {
                                continue;
                            }

                            colCells = colRange.Cells;
                            long colItemsCount = GetCellCount(colCells, "表头列");
                            for (long j = 1; j <= colItemsCount; j++)
                            {
                                Excel.Range cell = null;
                                try
                                {
                                    cell = (Excel.Range)colCells[j];
                                    if ((bool)cell.MergeCells)
                                    {
                                        var mergeArea = cell.MergeArea;
                                        int mergeRowCount = mergeArea.Rows.Count;
                                        int mergeEndRow = mergeArea.Row + mergeRowCount - 1;
                                        if (mergeEndRow > headerEndRow)
                                        {
                                            headerEndRow = mergeEndRow;
                                            headerConfirmed = true;
                                        }
                                    }
                                }
                                catch (Exception cellEx)
                                {
                                    LogHelper.Error($"一键美化识别表头合并单元格失败，已跳过该单元格: {cellEx.Message}", cellEx);
                                }
                            }
                        }
                        finally
                        {
                            SafeReleaseComObject(colRange);
                        }
                    }

                    // y2 is overwritten even when no merge reached below y1, in which case it ends
                    // equal to y1.
                    y2 = headerEndRow;
                }
                else
                {
                    y2 = y1;
                    headerConfirmed = true;
                }

                return headerConfirmed;
            }
            catch (Exception ex)
            {
                LogHelper.Error($"确认表头范围失败: {ex.Message}", ex);
                return false;
            }
        }

        private static async Task<JToken> HandleImportStyle(JToken payload, WebViewUserControl form)
        {
            try
            {
                LogHelper.Info("=== ImportStyle 开始处理 ===");

                // Uploading is limited to data maintainers and checked before Excel is touched;
                // the style is then extracted from the selection, serialized to JSON and sent with
                // OverwriteExisting fixed to false.
                if (!UserSession.IsDataMaintainer)
                    throw new Exception("权限不足，仅数据人员可上传样式");

                var xlApp = GetExcelApp();
                if (xlApp == null)
                    throw new Exception("Excel应用程序未初始化");

                string name = payload?["name"]?.ToString();
                if (string.IsNullOrWhiteSpace(name))
                    throw new Exception("样式名称不能为空");

                bool overwriteExisting = false;

                using (new ExcelAppContext(xlApp))
                {
                    var range = NormalizeSelectedRange(xlApp, MAX_BEAUTIFY_CELLS, "样式导入");
                    if (range == null)
                        throw new Exception("请先选择要导入的表格区域");

                    form.SendSafeMessage("ExtractStyleProgress", new { progress = 0, message = "开始提取样式..." });

                    var extractedStyle = ExtractStyleFromRange(range, name, form);
                    string jsonContent = JsonConvert.SerializeObject(extractedStyle);

                    var request = new BeautificationTableApiHandler.ImportStyleRequest
                    {
                        JsonContent = jsonContent,
                        OverwriteExisting = overwriteExisting
                    };

                    // The upload call is made directly on the Excel thread, because this handler
                    // runs through RunOnExcelStaAsync; a failed result throws with the server's
                    // message and is reported as ImportStyleResponse.
                    var result = BeautificationTableApiHandler.ImportStyle(request);

                    if (result.Success)
                    {
                        var res = new { success = true, message = result.Message };
                        form.SendSafeMessage("ImportStyleResponse", res);
                        InfoBox.ShowInfo("样式导入成功！");
                        return JToken.FromObject(res);
                    }
                    else
                    {
                        throw new Exception(result.Message ?? "导入样式失败");
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("导入样式失败: " + ex.Message, ex);
                var res = new { success = false, message = ex.Message };
                form.SendSafeMessage("ImportStyleResponse", res);
                return JToken.FromObject(res);
            }
        }

        private static async Task<JToken> HandleSaveLocalStyle(JToken payload, WebViewUserControl form)
        {
            try
            {
                // The extracted style gets an id of "local_" plus the current DateTime ticks,
                // isPersonal true and the given name, then is saved under the lowercased product
                // key; loading and deleting use the same key, so all three must agree. Progress
                // ends with a 100 message after the reply.
                LogHelper.Info("=== SaveLocalStyle 开始处理 ===");

                var xlApp = GetExcelApp();
                if (xlApp == null)
                    throw new Exception("Excel应用程序未初始化");

                string name = payload?["name"]?.ToString();
                if (string.IsNullOrWhiteSpace(name))
                    throw new Exception("样式名称不能为空");

                using (new ExcelAppContext(xlApp))
                {
                    var range = NormalizeSelectedRange(xlApp, MAX_BEAUTIFY_CELLS, "保存个人样式");
                    if (range == null)
                        throw new Exception("请先选择要保存的表格区域");

                    form.SendSafeMessage("ExtractStyleProgress", new { progress = 0, message = "开始提取样式..." });

                    var extractedStyle = ExtractStyleFromRange(range, name, form);
                    var styleJson = JObject.FromObject(extractedStyle);
                    styleJson["id"] = "local_" + DateTime.Now.Ticks.ToString();
                    styleJson["isPersonal"] = true;
                    styleJson["name"] = name;

                    PersonalStyleStorage.Save(License.License.productKey.ToString().ToLower(), styleJson);

                    var response = new { success = true, data = styleJson };
                    form.SendSafeMessage("SaveLocalStyleResponse", response);
                    form.SendSafeMessage("ExtractStyleProgress", new { progress = 100, message = "保存完成" });
                    return JToken.FromObject(response);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("保存个人样式失败: " + ex.Message, ex);
                var res = new { success = false, message = ex.Message };
                form.SendSafeMessage("SaveLocalStyleResponse", res);
                return JToken.FromObject(res);
            }
        }

        private static async Task<JToken> HandleLoadLocalStyles(JToken payload, WebViewUserControl form)
        {
            try
            {
                // Loading reads local storage for the lowercased product key and never touches
                // Excel; Task.FromResult only wraps the already computed answer.
                var personalStyles = PersonalStyleStorage.Load(License.License.productKey.ToString().ToLower());
                var res = new { success = true, data = personalStyles };
                form.SendSafeMessage("LocalStylesLoaded", res);
                return await System.Threading.Tasks.Task.FromResult(JToken.FromObject(res));
            }
            catch (Exception ex)
            {
                LogHelper.Error("加载个人样式失败: " + ex.Message, ex);
                var res = new { success = false, message = ex.Message, data = (object)null };
                form.SendSafeMessage("LocalStylesLoaded", res);
                return JToken.FromObject(res);
            }
        }

        private static async Task<JToken> HandleDeleteLocalStyle(JToken payload, WebViewUserControl form)
        {
            try
            {
                // A blank or missing id is rejected before storage is called; the success reply
                // echoes the id so the page can drop that entry.
                string id = payload?["id"]?.ToString();
                if (string.IsNullOrWhiteSpace(id))
                    throw new Exception("样式ID不能为空");

                PersonalStyleStorage.Delete(License.License.productKey.ToString().ToLower(), id);

                var response = new { success = true, id };
                form.SendSafeMessage("DeleteLocalStyleResponse", response);
                return await System.Threading.Tasks.Task.FromResult(JToken.FromObject(response));
            }
            catch (Exception ex)
            {
                LogHelper.Error("删除个人样式失败: " + ex.Message, ex);
                var res = new { success = false, message = ex.Message };
                form.SendSafeMessage("DeleteLocalStyleResponse", res);
                return JToken.FromObject(res);
            }
        }

        private static object ExtractStyleFromRange(Excel.Range range, string styleName, WebViewUserControl form)
        {
            Excel.Worksheet workSheet = null;
            try
            {
                // Must run on the Excel dispatcher thread. It reads the selection's existing
                // formatting back into the same keys the styling code reads: header colors, base
                // data fill and font, row and column stripes, outer and inner borders, first and
                // last column and total row. Progress messages go to the page at fixed steps from
                // 5 to 90.
                if (!ExcelStaDispatcher.Instance.IsOnDispatcherThread)
                {
                    throw new InvalidOperationException("提取表格样式必须在 Excel/WPS 主线程执行。");
                }

                var xlApp = GetExcelApp();
                workSheet = range?.Worksheet;
                
                if (xlApp == null)
                {
                    LogHelper.Error("Excel应用程序未初始化 - GetExcelApp返回null");
                    throw new Exception("Excel应用程序未初始化");
                }
                
                if (workSheet == null)
                {
                    LogHelper.Error("无法获取工作表 - 选区所属工作表为null");
                    throw new Exception("无法获取工作表");
                }

                form.SendSafeMessage("ExtractStyleProgress", new { progress = 5, message = "正在识别表头..." });

                LogHelper.Info($"开始调用 DetectTableHeader，选择范围: {range?.Address[Excel.XlReferenceStyle.xlA1] ?? "null"}, 行数: {range?.Rows.Count ?? 0}, 列数: {range?.Columns.Count ?? 0}");
                if (range == null)
                {
                    throw new Exception("选择范围无效");
                }

                TableBeautifyHeaderPartition headerInfo = null;
                try
                {
                    // Detection runs with the header switch on, so the first content row is always
                    // proposed as the header.
                    headerInfo = DetectTableHeader(range, styleHeaderEnabled: true);
                    LogHelper.Info($"DetectTableHeader 完成，表头行: {headerInfo.HeaderStartRow}-{headerInfo.HeaderEndRow}, 数据行: {headerInfo.DataStartRow}-{headerInfo.DataEndRow}");
                }
                catch (Exception ex)
                {
                    LogHelper.Error($"DetectTableHeader 失败: {ex.Message}", ex);
                    throw;
                }

                form.SendSafeMessage("ExtractStyleProgress", new { progress = 10, message = "正在提取表头样式..." });

                string headerFillColor = "#F3F4F6";
                string headerFontColor = "#000000";
                bool headerEnabled = headerInfo.HeaderRange != null;
                if (headerInfo.HeaderRange != null)
                {
                    Excel.Range hdrFirstCell = null;
                    Excel.Range hdrFirstData = null;
                    try
                    {
                        // Header colors are read from the top-left header cell only; other header
                        // cells are not compared.
                        hdrFirstCell = CreateWorksheetCell(workSheet, headerInfo.HeaderStartRow, headerInfo.StartColumn);
                        if (hdrFirstCell != null)
                        {
                            headerFillColor = BeautificationTableApiHandler.FromOleColor(hdrFirstCell.Interior.Color, true);
                            headerFontColor = BeautificationTableApiHandler.FromOleColor(hdrFirstCell.Font.Color, false);

                            if (headerInfo.DataRange != null)
                            {
                                // The second column is sampled when the table has more than one,
                                // so a specially styled first column does not decide the data
                                // colors; columns B–F sample column C.
                                int colForData = headerInfo.StartColumn;
                                if (headerInfo.EndColumn > headerInfo.StartColumn)
                                {
                                    colForData = headerInfo.StartColumn + 1;
                                }

                                hdrFirstData = CreateWorksheetCell(workSheet, headerInfo.DataStartRow, colForData);
                                if (hdrFirstData != null && !headerEnabled)
                                {
                                    var dataFillColor = BeautificationTableApiHandler.FromOleColor(hdrFirstData.Interior.Color, true);
                                    headerEnabled = headerFillColor != dataFillColor;
                                }
                            }

                            if (!headerEnabled)
                            {
                                headerEnabled = (bool)hdrFirstCell.Font.Bold;
                            }
                        }
                    }
                    finally
                    {
                        SafeReleaseComObject(hdrFirstData);
                        SafeReleaseComObject(hdrFirstCell);
                    }
                }

                // 未判定为表头时，将表头行并入数据区域
                if (!headerEnabled && headerInfo.HeaderRange != null && headerInfo.DataStartRow > headerInfo.HeaderStartRow)
                {
                    // 将表头行合并到数据区域
                    headerInfo.DataStartRow = headerInfo.HeaderStartRow;
                    var dataColStart = headerInfo.StartColumn;
                    var dataRowStart = headerInfo.HeaderStartRow;
                    var oldDataRange = headerInfo.DataRange;
                    headerInfo.DataRange = CreateWorksheetRange(workSheet, dataRowStart, dataColStart, headerInfo.DataEndRow, headerInfo.EndColumn);
                    SafeReleaseComObject(oldDataRange);
                    SafeReleaseComObject(headerInfo.HeaderRange);
                    headerInfo.HeaderRange = null;
                    headerInfo.HeaderStartRow = 0;
                    headerInfo.HeaderEndRow = 0;
                }

                form.SendSafeMessage("ExtractStyleProgress", new { progress = 15, message = "正在提取基础样式..." });

                // Defaults used when no cell can be sampled. zebraStripeColor here holds the base
                // data fill, equal to bgColor once sampled; the stripe color itself is collected
                // in evenRowFillColor.
                string bgColor = "#FFFFFF";
                string zebraStripeColor = "#FFFFFF";
                string dataFontColor = "#000000";
                if (headerInfo.DataRange != null)
                {
                    int colForData = headerInfo.StartColumn;
                    if (headerInfo.EndColumn > headerInfo.StartColumn)
                    {
                        colForData = headerInfo.StartColumn + 1;
                    }

                    Excel.Range dFirst = null;
                    try
                    {
                        dFirst = CreateWorksheetCell(workSheet, headerInfo.DataStartRow, colForData);
                        if (dFirst != null)
                        {
                            bgColor = BeautificationTableApiHandler.FromOleColor(dFirst.Interior.Color, true);
                            zebraStripeColor = bgColor;
                            dataFontColor = BeautificationTableApiHandler.FromOleColor(dFirst.Font.Color, false);
                        }
                    }
                    finally
                    {
                        SafeReleaseComObject(dFirst);
                    }
                }
                else
                {
                    // Without a data range the selection's first row is sampled, again preferring
                    // its second column; a null cell falls back to the whole selection's colors.
                    int colForData = range.Column;
                    if (range.Columns.Count > 1)
                    {
                        colForData = range.Column + 1;
                    }

                    Excel.Range rFirst = null;
                    try
                    {
                        rFirst = CreateWorksheetCell(workSheet, range.Row, colForData);
                        if (rFirst != null)
                        {
                            bgColor = BeautificationTableApiHandler.FromOleColor(rFirst.Interior.Color, true);
                            zebraStripeColor = bgColor;
                            dataFontColor = BeautificationTableApiHandler.FromOleColor(rFirst.Font.Color, false);
                        }
                        else
                        {
                            bgColor = BeautificationTableApiHandler.FromOleColor(range.Interior.Color, true);
                            zebraStripeColor = bgColor;
                            dataFontColor = BeautificationTableApiHandler.FromOleColor(range.Font.Color, false);
                        }
                    }
                    finally
                    {
                        SafeReleaseComObject(rFirst);
                    }
                }

                bool zebraStripeEnabled = false;
                string evenRowFillColor = "#F0F0F0";
                bool zebraColumnEnabled = false;
                string oddColumnFillColor = "#F0F0F0";
                string afterMergeEvenZeroBasedCol = null;
                string afterMergeOddZeroBasedCol = null;
                string firstColumnFillColor = null;
                string lastColumnFillColor = null;
                // Row striping needs at least two data rows; up to ten rows of the sampled column
                // are read and their fills counted.
                if (headerInfo.DataRange != null && headerInfo.DataRange.Rows.Count >= 2)
                {
                    form.SendSafeMessage("ExtractStyleProgress", new { progress = 20, message = "正在检查隔行变色..." });
                    int numRowsToCheck = Math.Min(headerInfo.DataRange.Rows.Count, 10);
                    var rowColorCount = new Dictionary<string, int>();
                    var rowColors = new List<string>();

                    int colCheckRow = headerInfo.StartColumn;
                    if (headerInfo.EndColumn > headerInfo.StartColumn)
                    {
                        colCheckRow = headerInfo.StartColumn + 1;
                    }

                    for (int i = 0; i < numRowsToCheck; i++)
                    {
                        int checkRow = headerInfo.DataStartRow + i;
                        Excel.Range rcell = null;
                        try
                        {
                            rcell = CreateWorksheetCell(workSheet, checkRow, colCheckRow);
                            if (rcell != null)
                            {
                                string colorHex = BeautificationTableApiHandler.FromOleColor(rcell.Interior.Color, true);
                                rowColors.Add(colorHex);
                                if (!rowColorCount.ContainsKey(colorHex))
                                {
                                    rowColorCount[colorHex] = 0;
                                }
                                rowColorCount[colorHex]++;
                            }
                        }
                        finally
                        {
                            SafeReleaseComObject(rcell);
                        }
                    }

                    // Stripes are recognised from the two most frequent fills: with four or more
                    // samples rows 0 and 2 must match, rows 1 and 3 must match and rows 0 and 1
                    // must differ, all being among the top two colors; with two or three samples
                    // only rows 0 and 1 are compared. White, grey, white, grey is striped; white,
                    // grey, grey, white is not.
                    if (rowColorCount.Count >= 2 && rowColors.Count >= 2)
                    {
                        var topColors = rowColorCount.OrderByDescending(x => x.Value).Take(2).ToList();
                        string color1 = topColors[0].Key;
                        string color2 = topColors[1].Key;

                        bool hasZebraPattern = true;
                        if (rowColors.Count >= 4)
                        {
                            hasZebraPattern = (rowColors[0] == rowColors[2] && rowColors[1] == rowColors[3]) &&
                                              (rowColors[0] != rowColors[1]) &&
                                              ((rowColors[0] == color1 || rowColors[0] == color2) &&
                                               (rowColors[1] == color1 || rowColors[1] == color2));
                        }
                        else if (rowColors.Count >= 2)
                        {
                            hasZebraPattern = rowColors[0] != rowColors[1] &&
                                              ((rowColors[0] == color1 || rowColors[0] == color2) &&
                                               (rowColors[1] == color1 || rowColors[1] == color2));
                        }

                        if (hasZebraPattern)
                        {
                            zebraStripeEnabled = true;
                            // The stripe is whichever of the first two rows is not the base fill;
                            // if neither matches it, row 1's color is taken when row 0 is white or
                            // IsLighterColor(rowColors[0], rowColors[1]) holds, otherwise row 0's.
                            // With base white and samples white, grey, the stripe is grey.
                            if (rowColors[0] == zebraStripeColor || rowColors[0] == bgColor)
                            {
                                evenRowFillColor = rowColors[1];
                            }
                            else if (rowColors[1] == zebraStripeColor || rowColors[1] == bgColor)
                            {
                                evenRowFillColor = rowColors[0];
                            }
                            else if (rowColors[0] == "#FFFFFF" || BeautificationTableApiHandler.IsLighterColor(rowColors[0], rowColors[1]))
                            {
                                evenRowFillColor = rowColors[1];
                            }
                            else
                            {
                                evenRowFillColor = rowColors[0];
                            }
                        }
                    }

                    form.SendSafeMessage("ExtractStyleProgress", new { progress = 30, message = "正在检查隔列变色..." });
                    // Column striping samples up to ten columns over up to five data rows each.
                    // Offset 0 goes to firstColumnFillColor, the selection's last column goes to
                    // lastColumnFillColor only if it lies within those ten, and the rest are split
                    // into odd and even offsets.
                    int selectionColumnCount = headerInfo.EndColumn - headerInfo.StartColumn + 1;
                    if (selectionColumnCount > 1)
                    {
                        int numColsToCheck = Math.Min(selectionColumnCount, 10);
                        var evenColumnColors = new List<string>();
                        var oddColumnColors = new List<string>();

                        for (int col = 0; col < numColsToCheck; col++)
                        {
                            int checkCol = headerInfo.StartColumn + col;

                            int sampleRows = Math.Min(headerInfo.DataEndRow - headerInfo.DataStartRow + 1, 5);
                            var cellColors = new List<string>();

                            for (int r = 0; r < sampleRows; r++)
                            {
                                int checkRowIdx = headerInfo.DataStartRow + r;
                                Excel.Range colStyleCell = null;
                                try
                                {
                                    colStyleCell = CreateWorksheetCell(workSheet, checkRowIdx, checkCol);
                                    if (colStyleCell != null)
                                    {
                                        string cellColorHex = BeautificationTableApiHandler.FromOleColor(colStyleCell.Interior.Color, true);
                                        cellColors.Add(cellColorHex);
                                    }
                                }
                                finally
                                {
                                    SafeReleaseComObject(colStyleCell);
                                }
                            }

                            if (cellColors.Count > 0)
                            {
                                // Each column is represented by the fill of its first sampled data
                                // row.
                                string columnColor = null;
                                if (zebraStripeEnabled && cellColors.Count >= 2)
                                {
                                    string firstColor = cellColors[0];
                                    bool isConsistent = true;
                                    for (int i = 2; i < cellColors.Count; i += 2)
                                    {
                                        if (cellColors[i] != firstColor)
                                        {
                                            isConsistent = false;
                                            break;
                                        }
                                    }
                                    if (isConsistent)
                                    {
                                        columnColor = firstColor;
                                    }
                                    else
                                    {
                                        columnColor = cellColors[0];
                                    }
                                }
                                else
                                {
                                    columnColor = cellColors[0];
                                }

                                if (columnColor != null)
                                {
                                    if (col == 0)
                                    {
                                        firstColumnFillColor = columnColor;
                                    }
                                    else if (col == selectionColumnCount - 1)
                                    {
                                        lastColumnFillColor = columnColor;
                                    }
                                    else if (col % 2 == 1)
                                    {
                                        oddColumnColors.Add(columnColor);
                                    }
                                    else
                                    {
                                        evenColumnColors.Add(columnColor);
                                    }
                                }
                            }
                        }

                        // An odd or even group yields a color only when all its entries agree; a
                        // single entry is enough. Column stripes switch on when both groups yield
                        // colors and they differ; the stripe is the group color that is not the
                        // base fill or white, else the odd group's. Offsets 1 and 3 grey with 2
                        // and 4 white give a grey stripe.
                        if (evenColumnColors.Count >= 2)
                        {
                            afterMergeEvenZeroBasedCol = evenColumnColors[0];
                            bool isEvenConsistent = true;
                            foreach (var c in evenColumnColors)
                            {
                                if (c != afterMergeEvenZeroBasedCol) { isEvenConsistent = false; break; }
                            }
                            if (!isEvenConsistent) afterMergeEvenZeroBasedCol = null;
                        }
                        else if (evenColumnColors.Count == 1)
                        {
                            afterMergeEvenZeroBasedCol = evenColumnColors[0];
                        }

                        if (oddColumnColors.Count >= 2)
                        {
                            afterMergeOddZeroBasedCol = oddColumnColors[0];
                            bool isOddConsistent = true;
                            foreach (var c in oddColumnColors)
                            {
                                if (c != afterMergeOddZeroBasedCol) { isOddConsistent = false; break; }
                            }
                            if (!isOddConsistent) afterMergeOddZeroBasedCol = null;
                        }
                        else if (oddColumnColors.Count == 1)
                        {
                            afterMergeOddZeroBasedCol = oddColumnColors[0];
                        }

                        if (afterMergeEvenZeroBasedCol != null && afterMergeOddZeroBasedCol != null && afterMergeEvenZeroBasedCol != afterMergeOddZeroBasedCol)
                        {
                            zebraColumnEnabled = true;
                            if (afterMergeEvenZeroBasedCol == zebraStripeColor || afterMergeEvenZeroBasedCol == bgColor || afterMergeEvenZeroBasedCol == "#FFFFFF")
                            {
                                oddColumnFillColor = afterMergeOddZeroBasedCol;
                            }
                            else if (afterMergeOddZeroBasedCol == zebraStripeColor || afterMergeOddZeroBasedCol == bgColor || afterMergeOddZeroBasedCol == "#FFFFFF")
                            {
                                oddColumnFillColor = afterMergeEvenZeroBasedCol;
                            }
                            else
                            {
                                oddColumnFillColor = afterMergeOddZeroBasedCol;
                            }
                        }
                    }
                }

                form.SendSafeMessage("ExtractStyleProgress", new { progress = 40, message = "正在提取边框样式..." });
                bool outerBorderEnabled = false;
                string outerBorderColor = "#000000";
                string outerBorderStyle = "none";

                // The outer border is judged from the top edge of the whole selection only; its
                // line style and weight are mapped back to a style name by
                // GetBorderStyleFromExcel.
                var rangeBorder = range.Borders[XlBordersIndex.xlEdgeTop];
                var borderLineStyle = (XlLineStyle)rangeBorder.LineStyle;
                if (borderLineStyle != XlLineStyle.xlLineStyleNone)
                {
                    outerBorderEnabled = true;
                    var borderWeight = (XlBorderWeight)rangeBorder.Weight;
                    outerBorderStyle = BeautificationTableApiHandler.GetBorderStyleFromExcel((int)borderLineStyle, (int)borderWeight);
                    outerBorderColor = BeautificationTableApiHandler.FromOleColor(rangeBorder.Color, true);
                }
                bool innerBordersEnabled = false;
                string innerBordersColor = "#000000";
                string innerBordersStyle = "none";
                bool innerBordersHorizontal = false;
                bool innerBordersVertical = false;
                // Inner borders come from the data range's inside lines; horizontal lines set
                // style and color, and vertical lines supply them only when no horizontal line was
                // found.
                if (headerInfo.DataRange != null)
                {
                    var insideHRange = headerInfo.DataRange.Borders[XlBordersIndex.xlInsideHorizontal];
                    var insideVRange = headerInfo.DataRange.Borders[XlBordersIndex.xlInsideVertical];
                    var hStyle = (XlLineStyle)insideHRange.LineStyle;
                    if (hStyle != XlLineStyle.xlLineStyleNone)
                    {
                        innerBordersEnabled = true;
                        innerBordersHorizontal = true;
                        var hWeight = (XlBorderWeight)insideHRange.Weight;
                        innerBordersStyle = BeautificationTableApiHandler.GetBorderStyleFromExcel((int)hStyle, (int)hWeight);
                        innerBordersColor = BeautificationTableApiHandler.FromOleColor(insideHRange.Color, true);
                    }
                    var vStyle = (XlLineStyle)insideVRange.LineStyle;
                    if (vStyle != XlLineStyle.xlLineStyleNone)
                    {
                        innerBordersEnabled = true;
                        innerBordersVertical = true;
                        if (innerBordersStyle == "none")
                        {
                            var vWeight = (XlBorderWeight)insideVRange.Weight;
                            innerBordersStyle = BeautificationTableApiHandler.GetBorderStyleFromExcel((int)vStyle, (int)vWeight);
                            innerBordersColor = BeautificationTableApiHandler.FromOleColor(insideVRange.Color, true);
                        }
                    }
                }

                form.SendSafeMessage("ExtractStyleProgress", new { progress = 50, message = "正在检查首列和尾列样式..." });
                bool firstColumnEnabled = false;
                bool firstColumnBold = false;
                string firstColumnStyleFillColor = "#F9FAFB";
                string firstColumnFontColor = "#000000";
                // First column: up to five data rows of the first column must share one fill. When
                // column stripes were found, the first-column color from the column scan must
                // differ from both stripe colors; otherwise the shared fill must differ from the
                // base fill, the row stripe and white. Font color and bold are then read from the
                // first data cell.
                if (headerInfo.DataRange != null)
                {
                    int firstColCheckRows = Math.Min(headerInfo.DataRange.Rows.Count, 5);
                    bool allSameFirstCol = true;
                    string firstColorFir = null;
                    for (int r = 0; r < firstColCheckRows; r++)
                    {
                        int chkRow = headerInfo.DataStartRow + r;
                        Excel.Range fcell = null;
                        try
                        {
                            fcell = CreateWorksheetCell(workSheet, chkRow, headerInfo.StartColumn);
                            if (fcell != null)
                            {
                                string colorHex = BeautificationTableApiHandler.FromOleColor(fcell.Interior.Color, true);
                                if (firstColorFir == null)
                                {
                                    firstColorFir = colorHex;
                                }
                                else if (firstColorFir != colorHex)
                                {
                                    allSameFirstCol = false;
                                    break;
                                }
                            }
                        }
                        finally
                        {
                            SafeReleaseComObject(fcell);
                        }
                    }

                    if (allSameFirstCol && firstColorFir != null)
                    {
                        bool shouldEnable = false;
                        if (zebraColumnEnabled && afterMergeEvenZeroBasedCol != null && afterMergeOddZeroBasedCol != null && firstColumnFillColor != null)
                        {
                            if (firstColumnFillColor != afterMergeEvenZeroBasedCol &&
                                firstColumnFillColor != afterMergeOddZeroBasedCol)
                            {
                                shouldEnable = true;
                            }
                        }
                        else
                        {
                            bool isNotStripeS = firstColorFir != zebraStripeColor && firstColorFir != bgColor;
                            if (zebraStripeEnabled)
                            {
                                isNotStripeS = isNotStripeS && firstColorFir != evenRowFillColor;
                            }
                            if (isNotStripeS && firstColorFir != "#FFFFFF")
                            {
                                shouldEnable = true;
                            }
                        }

                        if (shouldEnable)
                        {
                            firstColumnEnabled = true;
                            firstColumnStyleFillColor = firstColorFir;
                            Excel.Range fcell = null;
                            try
                            {
                                fcell = CreateWorksheetCell(workSheet, headerInfo.DataStartRow, headerInfo.StartColumn);
                                if (fcell != null)
                                {
                                    firstColumnFontColor = BeautificationTableApiHandler.FromOleColor(fcell.Font.Color, false);
                                    firstColumnBold = (bool)fcell.Font.Bold;
                                }
                            }
                            finally
                            {
                                SafeReleaseComObject(fcell);
                            }
                        }
                    }
                }

                bool lastColumnEnabled = false;
                string lastColumnStyleFillColor = "#FFF5F5";
                string lastColumnFontColor = "#000000";
                // Last column needs at least two columns. It is enabled when up to five rows share
                // one fill that stands out in the same way as the first column's, or, failing
                // that, when the first two sampled rows share a color that is not the base fill,
                // white or the column stripe even though later rows differ.
                if (headerInfo.DataRange != null && headerInfo.EndColumn > headerInfo.StartColumn)
                {
                    int lastColCheckRows = Math.Min(headerInfo.DataRange.Rows.Count, 5);
                    bool allSameLastCol = true;
                    string lastColorRef = null;
                    string lastOddColorRef = null;
                    string lastEvenColorRef = null;
                    for (int r = 0; r < lastColCheckRows; r++)
                    {
                        int chkRow = headerInfo.DataStartRow + r;
                        Excel.Range lcell = null;
                        try
                        {
                            lcell = CreateWorksheetCell(workSheet, chkRow, headerInfo.EndColumn);
                            if (lcell != null)
                            {
                                string colorHex = BeautificationTableApiHandler.FromOleColor(lcell.Interior.Color, true);
                                if (lastColorRef == null)
                                {
                                    lastColorRef = colorHex;
                                }
                                else if (lastColorRef != colorHex)
                                {
                                    allSameLastCol = false;
                                }
                                if (r % 2 == 0)
                                {
                                    if (lastEvenColorRef == null) lastEvenColorRef = colorHex;
                                }
                                else
                                {
                                    if (lastOddColorRef == null) lastOddColorRef = colorHex;
                                }
                            }
                        }
                        finally
                        {
                            SafeReleaseComObject(lcell);
                        }
                    }
                    bool shouldEnable = false;
                    if (allSameLastCol && lastColorRef != null)
                    {
                        if (zebraColumnEnabled && afterMergeEvenZeroBasedCol != null && afterMergeOddZeroBasedCol != null && lastColumnFillColor != null)
                        {
                            if (lastColorRef != afterMergeEvenZeroBasedCol &&
                                lastColorRef != afterMergeOddZeroBasedCol)
                            {
                                shouldEnable = true;
                            }
                        }
                        else if (lastColorRef != zebraStripeColor &&
                                 lastColorRef != evenRowFillColor &&
                                 lastColorRef != bgColor &&
                                 lastColorRef != "#FFFFFF")
                        {
                            shouldEnable = true;
                        }
                    }
                    else if (!allSameLastCol && lastOddColorRef != null && lastEvenColorRef != null && lastOddColorRef == lastEvenColorRef &&
                             lastOddColorRef != zebraStripeColor && lastOddColorRef != bgColor && lastOddColorRef != "#FFFFFF")
                    {
                        if (!zebraColumnEnabled || lastOddColorRef != oddColumnFillColor)
                        {
                            shouldEnable = true;
                            lastColorRef = lastOddColorRef;
                        }
                    }
                    // The last column's font color comes from its first data cell; bold is not
                    // read for it.
                    if (shouldEnable && lastColorRef != null)
                    {
                        lastColumnEnabled = true;
                        lastColumnStyleFillColor = lastColorRef;
                        Excel.Range lFont = null;
                        try
                        {
                            lFont = CreateWorksheetCell(workSheet, headerInfo.DataStartRow, headerInfo.EndColumn);
                            if (lFont != null)
                            {
                                lastColumnFontColor = BeautificationTableApiHandler.FromOleColor(lFont.Font.Color, false);
                            }
                        }
                        finally
                        {
                            SafeReleaseComObject(lFont);
                        }
                    }
                }

                form.SendSafeMessage("ExtractStyleProgress", new { progress = 60, message = "正在检查汇总行..." });
                bool totalRowEnabled = false;
                string totalRowFillColor = "#F0F9FF";
                string totalRowFontColor = "#000000";
                int endRow = range.Row + range.Rows.Count - 1;
                // The total-row test always looks at the selection's last row, comparing against
                // the sampled colors.
                if (headerInfo.DataEndRow <= endRow)
                {
                    totalRowEnabled = TryDetectTotalRowStyle(workSheet, endRow, headerInfo.StartColumn, headerInfo.EndColumn,
                            zebraStripeColor, bgColor, evenRowFillColor,
                            out totalRowFillColor, out totalRowFontColor);
                }

                // Negative numbers always export the fixed red default; it is not sampled from the
                // cells.
                string negativeFontColor = "#DC2626";

                form.SendSafeMessage("ExtractStyleProgress", new { progress = 90, message = "正在完成样式提取..." });
                // Booleans are exported as 1 or 0. dataFillColor takes the sampled base fill and
                // zebraStripeColor the stripe color found above; header and total-row border keys
                // are fixed to black and "none".
                var exportStyle = new
                {
                    name = styleName,
                    appliesTo = new[] { "table" },
                    bgColor,
                    dataFillColor = zebraStripeColor,
                    dataFontColor,
                    zebraStripeEnabled = zebraStripeEnabled ? 1 : 0,
                    zebraStripeColor = evenRowFillColor,
                    zebraColumnEnabled = zebraColumnEnabled ? 1 : 0,
                    zebraColumnColor = oddColumnFillColor,
                    outerBorderEnabled = outerBorderEnabled ? 1 : 0,
                    outerBorderColor,
                    outerBorderStyle,
                    innerBordersEnabled = innerBordersEnabled ? 1 : 0,
                    innerBordersColor,
                    innerBordersStyle,
                    innerBordersHorizontal = innerBordersHorizontal ? 1 : 0,
                    innerBordersVertical = innerBordersVertical ? 1 : 0,
                    headerEnabled = headerEnabled ? 1 : 0,
                    headerFillColor,
                    headerFontColor,
                    headerBorderColor = "#000000",
                    headerBorderStyle = "none",
                    firstColumnEnabled = firstColumnEnabled ? 1 : 0,
                    firstColumnBold = firstColumnBold ? 1 : 0,
                    firstColumnFillColor = firstColumnStyleFillColor,
                    firstColumnFontColor,
                    lastColumnEnabled = lastColumnEnabled ? 1 : 0,
                    lastColumnFillColor = lastColumnStyleFillColor,
                    lastColumnFontColor,
                    hasTotalRow = totalRowEnabled ? 1 : 0,
                    totalRowFillColor,
                    totalRowFontColor,
                    totalRowBorderColor = "#000000",
                    totalRowBorderStyle = "none",
                    negativeFontColor
                };

                return exportStyle;
            }
            catch (Exception ex)
            {
                LogHelper.Error("提取样式配置失败: " + ex.Message, ex);
                throw;
            }
        }

        private static async Task<JToken> HandleLoadFavorites(JToken payload, WebViewUserControl form)
        {
            try
            {
                // The null argument is passed to the API handler as given; the reply goes out as
                // FavoriteUpdated, the same name the toggle uses, and on failure carries an empty
                // id list so the page can still render.
                var result = BeautificationTableApiHandler.LoadFavorites(null);
                var res = new { success = result.Success, favoriteIds = result.FavoriteIds, message = result.Message };

                form.SendSafeMessage("FavoriteUpdated", res);
                return JToken.FromObject(res);
            }
            catch (Exception ex)
            {
                LogHelper.Error("加载收藏列表失败: " + ex.Message, ex);
                var res = new { success = false, favoriteIds = new List<long>(), message = ex.Message };
                form.SendSafeMessage("FavoriteUpdated", res);
                return JToken.FromObject(res);
            }
        }
        
        private static async Task<JToken> HandleToggleFavorite(JToken payload, WebViewUserControl form)
        {
            try
            {
                // A missing styleId reads as 0 and is rejected; isFavorited defaults to false when
                // absent. The failure reply here has no favoriteIds field, unlike the load
                // failure.
                long styleId = payload?["styleId"]?.ToObject<long>() ?? 0;
                bool isFavorited = GetBoolValue(payload, "isFavorited");

                if (styleId == 0)
                    throw new Exception("样式ID不能为空");

                var result = BeautificationTableApiHandler.ToggleFavorite(styleId, isFavorited, null);

                var res = new { success = result.Success, favoriteIds = result.FavoriteIds, message = result.Message };

                form.SendSafeMessage("FavoriteUpdated", res);
                return JToken.FromObject(res);
            }
            catch (Exception ex)
            {
                LogHelper.Error("切换收藏状态失败: " + ex.Message, ex);
                var res = new { success = false, message = ex.Message };
                form.SendSafeMessage("FavoriteUpdated", res);
                return JToken.FromObject(res);
            }
        }

        /// <summary>菜单/快捷键一键美化：优先使用本地保存的一键美化样式，否则回退内置默认样式。</summary>
        internal static void RunConfiguredBeautify(bool showResultBox = true, bool manageUndoTransaction = true)
        {
            // Runs without the web page: loads the saved style from
            // Miravik.Common.BeautifulTableSettingsStore, falls back to the built-in default, then
            // follows the same detect-and-apply path as HandleApplyStyle. It must be called on the
            // Excel STA thread, since GetExcelApp returns null elsewhere and this throws.
            var xlApp = GetExcelApp();
            if (xlApp == null)
            {
                throw new InvalidOperationException("Excel应用程序未初始化");
            }
            
            JToken styleConfig = null;
            try
            {
                styleConfig = Miravik.Common.BeautifulTableSettingsStore.LoadMerged()?.Style;
            }
            catch (Exception ex)
            {
                LogHelper.Warn("加载一键美化样式失败，回退默认: " + ex.Message);
            }

            // A failed load, a null result or a JSON null Style all lead to the built-in default.
            if (styleConfig == null || styleConfig.Type == JTokenType.Null)
            {
                styleConfig = GetBuiltInDefaultBeautifulTableStyleConfig();
            }

            Excel.Range range = null;
            using (new ExcelAppContext(xlApp))
            {
                // Nothing selected returns quietly with an optional message; fragmented,
                // non-contiguous or oversized selections throw from NormalizeSelectedRange
                // instead.
                range = NormalizeSelectedRange(xlApp, MAX_BEAUTIFY_CELLS, "一键美化");
                if (range == null)
                {
                    if (showResultBox)
                    {
                        MessageBox.Show("请先选择要美化的表格区域", IniOneStepExcelTableBeautify.MessageBoxCaption ?? "提示");
                    }

                    return;
                }

                // 检查选择区域是否满足最小要求（至少 3 行 2 列）
                if (range.Rows.Count < 3 || range.Columns.Count < 2)
                {
                    if (showResultBox)
                    {
                        MessageBox.Show(
                            "请手动选择要美化的单元格（至少 3 行 × 2 列）再继续",
                            IniOneStepExcelTableBeautify.MessageBoxCaption ?? "提示");
                    }

                    return;
                }

                string undoTransactionId = null;
                // With manageUndoTransaction false the caller owns undo and no snapshot is taken
                // here; with true the same snapshot, abort and commit rules as HandleApplyStyle
                // apply.
                if (manageUndoTransaction)
                {
                    undoTransactionId = UnDoManager.Begin("IxmeZo");
                    UnDoManager.SnapshotRange(
                        undoTransactionId, range.Worksheet.Name, range, UnDoOperationType.Format);
                    if (!UnDoManager.CanRestoreExactly(undoTransactionId, out var undoCoverageError))
                    {
                        UnDoManager.Abort(undoTransactionId);
                        undoTransactionId = null;
                        throw new InvalidOperationException(
                            "无法创建完整的一键美化撤销快照：" + undoCoverageError);
                    }
                }

                // A failure during detection or styling commits the partial change under the
                // "incomplete" label, then rethrows to the caller.
                try
                {
                    bool headerEnabled = GetBoolValue(styleConfig, "headerEnabled");
                    var headerInfo = DetectTableHeader(range, headerEnabled);
                    ApplyStyleToRange(range, styleConfig, headerInfo);
                    if (!string.IsNullOrEmpty(undoTransactionId))
                        UnDoManager.Commit(undoTransactionId, "撤销 一键美化 操作");
                }
                catch
                {
                    if (!string.IsNullOrEmpty(undoTransactionId))
                        UnDoManager.Commit(undoTransactionId, "撤销 未完成的一键美化 操作");
                    throw;
                }

                if (showResultBox)
                {
                    InfoBox.ShowInfo("表格美化完成！");
                }
            }
        }

        // Ribbon 入口调用（保持与原入口方法名兼容）
        internal static void RunIniOneStepBeautiful(bool showResultBox = true, bool manageUndoTransaction = true)
        {
            // Delegates to RunConfiguredBeautify with the same flags and adds nothing.
            RunConfiguredBeautify(showResultBox, manageUndoTransaction);
        }

        /// <summary>
        /// Any failure, including a null token, a missing key or a value ToObject&lt;bool&gt;
        /// cannot convert, yields defaultValue, which is false unless given.
        /// </summary>
        private static bool GetBoolValue(JToken token, string path, bool defaultValue = false)
        {
            try
            {
                if (token == null) return defaultValue;
                var node = token[path];
                if (node == null) return defaultValue;
                return node.ToObject<bool>();
            }
            catch (Exception ex)
            {
                LogHelper.Info($"一键美化读取布尔配置失败，使用默认值 path={path}, default={defaultValue}: {ex.Message}");
                return defaultValue;
            }
        }

        /// <summary>
        /// Turns the current selection into one contiguous range for the caller: whole-row or
        /// whole-column selections are clipped to UsedRange, multi-area selections are refused, and
        /// the cell count is capped at maxCells. Returns null when nothing is selected or the clip
        /// leaves nothing; every other problem throws with operationName in the message.
        /// </summary>
        private static Excel.Range NormalizeSelectedRange(Excel.Application xlApp, long maxCells, string operationName)
        {
            if (xlApp == null)
            {
                return null;
            }

            Excel.Range selection = null;
            Excel.Range used = null;
            Excel.Worksheet worksheet = null;
            Excel.Range sheetRows = null;
            Excel.Range sheetColumns = null;
            Excel.Range selectionRows = null;
            Excel.Range selectionColumns = null;
            Excel.Range usedRange = null;
            Excel.Areas areas = null;
            try
            {
                // A selection that is not a Range, such as a shape, becomes null and the method
                // returns null.
                selection = xlApp.Selection as Excel.Range;

                if (selection == null)
                {
                    return null;
                }

                // The area count is checked first, so a selection of many areas fails fast; more
                // than MAX_BEAUTIFY_AREAS areas is refused.
                if (!HasSupportedAreaCount(selection))
                {
                    throw new Exception(operationName + "选区过于碎片化，请取消筛选或缩小选区后再执行。");
                }

                worksheet = selection.Worksheet;
                if (worksheet != null)
                {
                    sheetRows = worksheet.Rows;
                    sheetColumns = worksheet.Columns;
                    selectionRows = selection.Rows;
                    selectionColumns = selection.Columns;
                    // 选中整行或整列时，与 UsedRange 取交集
                    var rowIndexCount = Miravik.Common.ExcelRangeMetrics.GetDimensionCount(selectionRows, "行数", long.MaxValue);
                    var sheetRowCount = Miravik.Common.ExcelRangeMetrics.GetDimensionCount(sheetRows, "行数", long.MaxValue);
                    var colIndexCount = Miravik.Common.ExcelRangeMetrics.GetDimensionCount(selectionColumns, "列数", long.MaxValue);
                    var sheetColumnCount = Miravik.Common.ExcelRangeMetrics.GetDimensionCount(sheetColumns, "列数", long.MaxValue);
                    // A selection spanning as many rows or columns as the sheet is clipped;
                    // selecting columns A:C keeps only the part of A:C inside UsedRange. An empty
                    // intersection returns null.
                    bool spansAllRows = rowIndexCount >= sheetRowCount;
                    bool spansAllColumnsByIndex = colIndexCount >= sheetColumnCount;
                    if (spansAllRows || spansAllColumnsByIndex)
                    {
                        usedRange = worksheet.UsedRange;
                        used = xlApp.Intersect(
                            selection,
                            usedRange,
                            Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                            Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                            Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                            Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                        selection = used;
                        if (selection == null)
                        {
                            return null; // 没有数据区域
                        }
                    }
                }

                // After clipping, the range must be a single area; more than one throws.
                areas = selection.Areas;
                if (areas == null || areas.Count > 1)
                {
                    throw new Exception(operationName + "暂不支持不连续区域，请选择连续区域后再执行。");
                }

                // A size read failure counts as long.MaxValue and so always exceeds the limit.
                if (GetCellCount(selection) > maxCells)
                {
                    throw new Exception($"{operationName}区域过大，请缩小到 {maxCells} 个单元格以内。");
                }

                // The caller receives a fresh Range from intersecting the selection with itself,
                // not the selection object obtained here.
                return DuplicateSelectedRangeForReturn(xlApp, selection);
            }
            catch (Exception ex)
            {
                selection = null;
                // COM errors are reported with a generic invalid-region message naming the
                // operation; other exceptions pass through unchanged.
                if (ex is COMException)
                {
                    throw new Exception(operationName + "区域无效，请重新选择。");
                }

                throw;
            }
            finally
            {
                // Only the intersection result is released here; the returned duplicate belongs to
                // the caller.
                if (used != null)
                {
                    SafeReleaseComObject(used);
                }
            }
        }

        /// <summary>
        /// Intersecting a range with itself yields a new Range object over the same cells; on
        /// failure null is returned, which callers treat as no usable selection.
        /// </summary>
        private static Excel.Range DuplicateSelectedRangeForReturn(Excel.Application xlApp, Excel.Range range)
        {
            if (xlApp == null || range == null)
            {
                return null;
            }

            Excel.Range duplicated = null;
            try
            {
                duplicated = xlApp.Intersect(
                    range,
                    range,
                    Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                    Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                    Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                    Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                return duplicated;
            }
            catch (Exception ex)
            {
                LogHelper.Info("一键美化复制选区 Range 失败，按无效选区处理: " + ex.Message);
                SafeReleaseComObject(duplicated);
                return null;
            }
        }

        /// <summary>
        /// Returns 0 for null and long.MaxValue when the count cannot be read, so size limits
        /// reject unreadable ranges instead of letting them through.
        /// </summary>
        private static long GetCellCount(Excel.Range range, string operationName = "选区单元格")
        {
            if (range == null)
            {
                return 0;
            }

            try
            {
                return Miravik.Common.ExcelRangeMetrics.GetCellCount(range);
            }
            catch (Exception ex)
            {
                LogHelper.Info("OneClickBeautification.GetCellCount 读取选区大小失败，按保护值处理: " + ex.Message);
                return long.MaxValue;
            }
        }

        /// <summary>
        /// Null and non-COM values are ignored and a failed release is logged, so callers can pass
        /// possibly-null locals from finally blocks; a released object must not be used again.
        /// </summary>
        private static void SafeReleaseComObject(object comObject)
        {
            if (comObject == null || !Marshal.IsComObject(comObject))
            {
                return;
            }

            try
            {
                Marshal.ReleaseComObject(comObject);
            }
            catch (Exception ex)
            {
                LogHelper.Info("一键美化释放临时COM对象失败，继续执行: " + ex.Message);
            }
        }

        /// <summary>
        /// Builds an A1-style address from the column text returned by Beautify.IntToString
        /// followed by the row number, for both corners, and resolves it on the given sheet; rows
        /// and columns are 1-based sheet indices and a null sheet gives null.
        /// </summary>
        private static Excel.Range CreateWorksheetRange(Excel.Worksheet worksheet, int row1, int col1, int row2, int col2)
        {
            if (worksheet == null)
            {
                return null;
            }

            string addr1 = Beautify.IntToString(col1) + row1.ToString();
            string addr2 = Beautify.IntToString(col2) + row2.ToString();
            return worksheet.Range[addr1 + ":" + addr2];
        }

        /// <summary>
        /// Single-cell form of the same address building; a null sheet gives null, which callers
        /// check before use.
        /// </summary>
        private static Excel.Range CreateWorksheetCell(Excel.Worksheet worksheet, int row, int column)
        {
            if (worksheet == null)
            {
                return null;
            }

            return worksheet.Range[Beautify.IntToString(column) + row.ToString()];
        }

        /// <summary>
        /// Null ranges, read errors and more than MAX_BEAUTIFY_AREAS areas all return false, which
        /// NormalizeSelectedRange reports as a fragmented selection.
        /// </summary>
        private static bool HasSupportedAreaCount(Excel.Range range)
        {
            Excel.Areas areas = null;
            try
            {
                if (range == null)
                {
                    return false;
                }

                areas = range.Areas;
                return areas != null && areas.Count <= MAX_BEAUTIFY_AREAS;
            }
            catch (Exception ex)
            {
                LogHelper.Info("一键美化统计选区 Area 失败，按碎片化选区处理: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// A present JSON null or empty value returns an empty string, not the default; callers
        /// then skip the assignment through IsNullOrEmpty or fall back inside ToOleColor. Missing
        /// keys and read errors return defaultValue.
        /// </summary>
        private static string GetStringValue(JToken token, string path, string defaultValue = "")
        {
            try
            {
                if (token == null) return defaultValue;
                var node = token[path];
                if (node == null) return defaultValue;
                return node.ToString();
            }
            catch (Exception ex)
            {
                LogHelper.Info("一键美化读取文本配置失败，使用默认值 path=" + path + ", default=" + defaultValue + ": " + ex.Message);
                return defaultValue;
            }
        }

        /// <summary>
        /// Parses an HTML color and converts it to Excel's OLE int: "#FF0000" gives 255 and
        /// "#0000FF" gives 255 × 65536 = 16711680. Blank input uses fallbackHex; an unparsable
        /// color tries fallbackHex and, if that also fails, black (0).
        /// </summary>
        private static int ToOleColor(string colorHex, string fallbackHex)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(colorHex))
                    colorHex = fallbackHex;
                var color = ColorTranslator.FromHtml(colorHex);
                return ColorTranslator.ToOle(color);
            }
            catch (Exception ex)
            {
                LogHelper.Info("一键美化颜色配置无效，尝试后备颜色 color=" + colorHex + ", fallback=" + fallbackHex + ": " + ex.Message);
                try
                {
                    return ColorTranslator.ToOle(ColorTranslator.FromHtml(fallbackHex));
                }
                catch (Exception fallbackEx)
                {
                    LogHelper.Info("一键美化后备颜色仍无效，使用黑色兜底: " + fallbackEx.Message);
                    return ColorTranslator.ToOle(Color.Black);
                }
            }
        }

        /// <summary>
        /// True when every cell in row rowIdx of the matrix is null or whitespace text; rowIdx is
        /// an offset from the matrix's lower bound, not a sheet row.
        /// </summary>
        private static bool ExcelHeaderRowIsAllEmpty(object[,] m, int lb0, int lb1, int rowIdx, int nCols)
        {
            for (int c = 0; c < nCols; c++)
            {
                object v = m[lb0 + rowIdx, lb1 + c];
                if (v != null && !string.IsNullOrWhiteSpace(v.ToString()))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// True when at least half of the non-empty cells parse as numbers in the invariant
        /// culture: three non-empty cells with two numeric give 4 ≥ 3, true; with one numeric, 2 ≥
        /// 3, false. A row with no non-empty cells returns false.
        /// </summary>
        private static bool ExcelHeaderRowIsPredominantlyNumeric(object[,] m, int lb0, int lb1, int rowIdx, int nCols)
        {
            int nonEmptyCount = 0;
            int numericCount = 0;
            for (int c = 0; c < nCols; c++)
            {
                object v = m[lb0 + rowIdx, lb1 + c];
                if (v == null) continue;
                string s = v.ToString().Trim();
                if (string.IsNullOrEmpty(s)) continue;

                nonEmptyCount++;
                if (double.TryParse(
                        s,
                        System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out _))
                {
                    numericCount++;
                }
            }

            return nonEmptyCount > 0 && numericCount * 2 >= nonEmptyCount;
        }

        /// <summary>
        /// When already on the dispatcher thread the action runs inline; otherwise the dispatcher
        /// runs it on its Excel thread and the returned task completes with the action's result.
        /// </summary>
        private static Task<JToken> RunOnExcelStaAsync(Func<Task<JToken>> action)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));

            var dispatcher = ExcelStaDispatcher.Instance;
            if (dispatcher.IsOnDispatcherThread)
            {
                return action();
            }

            return dispatcher.InvokeTaskAsync(action);
        }
    }
}
