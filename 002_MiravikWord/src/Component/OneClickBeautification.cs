/*
 * Connects a web page to Word table styling. GetOneClickBeautification hosts
 * OneClickBeautification.html in a WebViewUserControl, and HandleWebMessage routes each page
 * message to a handler by its action name. Every handler answers twice: it pushes a named reply
 * through form.SendSafeMessage and returns the same payload as a JToken, and any exception becomes
 * a success=false reply. Handlers that read or change the document do that work inside
 * WordStaHandler.Instance.InvokeOnSTAAsync. The apply paths find the table under the selection,
 * wrap their edits in one custom undo record with screen updating paused, and release the table
 * afterwards. ExtractStyleFromWordTable goes the other way: it samples an existing table into a
 * flat style object whose keys the apply side reads back with GetBoolValue, GetStringValue and
 * GetIntValue.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Miravik.Common;
using Miravik.License;
using Miravik.Mix;
using Miravik.Mix.Common;
using Miravik.Mix.Controls;
using Miravik.Word.Common;
using Microsoft.Office.Interop.Word;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Task = System.Threading.Tasks.Task;

namespace Miravik.Word.Component
{
    /// <summary>
    /// 一键美化功能组件
    /// </summary>
    public partial class OneClickBeautification
    {
        /// <summary>
        /// Each call to GetOneClickBeautification overwrites this field with the newest control, so
        /// it refers only to the last panel created. The message handler works with the form
        /// captured in its own closure, not with this field.
        /// </summary>
        private static WebViewUserControl _currentForm;
        /// <summary>
        /// 获取一键美化用户控件
        /// </summary>
        internal static System.Windows.Forms.UserControl GetOneClickBeautification()
        {
            try
            {
                // Combines the application base directory with PublishHtml and
                // OneClickBeautification.html and turns the result into a file URI. AbsoluteUri
                // percent-encodes characters such as spaces, so a base directory containing a
                // space still gives a usable address.
                var htmlPath = new Uri(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PublishHtml", "OneClickBeautification.html")).AbsoluteUri;

                var form = new WebViewUserControl(htmlPath);
                _currentForm = form;

                // 注册消息处理器
                form.RegisterHandler(async (action, payload, id) =>
                {
                    // An exception that escapes a handler is logged here and sent to the page as
                    // an ApplyStyleResponse failure, whatever the original action was;
                    // HandleWebMessage's unknown-action exception is one example. The same payload
                    // is also returned as the call result, so the page gets an answer even when
                    // the handler itself did not send one.
                    try
                    {
                        return await HandleWebMessage(action, payload, id, form);
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error($"一键美化操作失败: {ex.Message}", ex);
                        form.SendSafeMessage("ApplyStyleResponse", new { success = false, message = ex.Message });
                        return JToken.FromObject(new { success = false, message = ex.Message });
                    }
                });

                return form;
            }
            catch (Exception ex)
            {
                // If the control cannot be built, the error is logged, shown in an error box, and
                // null is returned. Whoever hosts the panel must therefore handle a null control.
                LogHelper.Error($"创建一键美化工具失败: {ex.Message}", ex);
                InfoBox.ShowError($"创建一键美化工具失败：{ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// 无界面交互地将样式配置应用到当前表格
        /// </summary>
        public static Task<JToken> ApplyStyleNoUiAsync(string styleConfigJson)
        {
            // Runs the same checks and edit sequence as HandleApplyStyleCore, with two
            // differences: the style arrives as a JSON string, and every outcome, including
            // failure, comes back as a {success, message} token instead of an exception, page
            // message or info box. The checks run in this order: Word and an active document,
            // non-blank JSON, parseable JSON, a selection, a table at the selection, and an
            // unprotected document. The first check that fails decides the message.
            return WordStaHandler.Instance.InvokeOnSTAAsync<JToken>(() =>
            {
                try
                {
                    var wordApp = WordStaHandler.Instance.GetApplication();
                    if (wordApp == null || wordApp.ActiveDocument == null)
                        return JToken.FromObject(new { success = false, message = "Word 应用程序或文档未初始化" });

                    if (string.IsNullOrWhiteSpace(styleConfigJson))
                        return JToken.FromObject(new { success = false, message = "样式配置不能为空" });

                    JToken styleConfig;
                    try
                    {
                        styleConfig = JToken.Parse(styleConfigJson);
                    }
                    catch (Exception ex)
                    {
                        // A parse failure is returned rather than rethrown. A malformed string
                        // such as "{bad" gives success=false with the parser's own text appended
                        // to the message.
                        return JToken.FromObject(new { success = false, message = "样式配置 JSON 解析失败：" + ex.Message });
                    }

                    var selection = wordApp.Selection;
                    if (selection == null)
                        return JToken.FromObject(new { success = false, message = "未检测到活动 Word 选区。" });

                    var table = WordHelper.GetCurrentTable(selection);
                    if (table == null)
                        return JToken.FromObject(new { success = false, message = "请先将光标定位到表格内或选中一张表格" });

                    // Any protection type other than wdNoProtection stops the method here. This
                    // happens before the undo record is opened or screen updating is touched, so
                    // nothing needs restoring.
                    if (wordApp.ActiveDocument.ProtectionType != WdProtectionType.wdNoProtection)
                        return JToken.FromObject(new { success = false, message = "当前文档受保护，无法美化表格。" });

                    // The undo and screen-updating state is captured before any edit, so the
                    // finally block can put Word back as it was. undoStarted guards
                    // EndCustomRecord, so a record that never opened is never closed.
                    var undoRecord = wordApp.UndoRecord;
                    bool undoStarted = false;
                    bool screenUpdating = true;
                    try
                    {
                        // Each COM call has its own try, so a failure to read ScreenUpdating or to
                        // start the undo record does not stop the styling. If the read fails, the
                        // saved value stays true and updating is switched on again in the finally.
                        try { screenUpdating = wordApp.ScreenUpdating; } catch { }
                        try
                        {
                            undoRecord.StartCustomRecord("表格美化（无交互）");
                            undoStarted = true;
                        }
                        catch { }
                        try { wordApp.ScreenUpdating = false; } catch { }

                        // The third argument is the one ApplyStyleConfigToTable forwards as
                        // applyColumnRules, and here it is true. All edits fall inside the single
                        // custom undo record, so one Undo in Word reverts the whole
                        // beautification.
                        ApplyStyleToTable(table, styleConfig, true);
                    }
                    finally
                    {
                        // Restores the value saved before the edit rather than simply true. A
                        // caller that had already turned updating off keeps it off.
                        try { wordApp.ScreenUpdating = screenUpdating; } catch { }
                        if (undoStarted)
                        {
                            try { undoRecord.EndCustomRecord(); } catch { }
                        }
                        // The table object came from WordHelper.GetCurrentTable. It is released
                        // here whether styling succeeded or threw, so no reference is held after
                        // the call.
                        try { Marshal.ReleaseComObject(table); } catch { }
                    }

                    return JToken.FromObject(new { success = true, message = "表格美化完成！" });
                }
                catch (Exception ex)
                {
                    // Exceptions from the styling itself still arrive here and become
                    // success=false. By this point the finally block has already restored screen
                    // updating and closed the undo record.
                    LogHelper.Error($"表格美化（无交互）失败: {ex.Message}", ex);
                    return JToken.FromObject(new { success = false, message = ex.Message });
                }
            });
        }

        /// <summary>
        /// Matches the page's action string exactly, with case counting. Each handler gets the raw
        /// payload and the form so it can push its own reply; the id argument is not passed on. An
        /// unknown action throws, and the RegisterHandler wrapper turns that into a failure reply.
        /// </summary>
        private static Task<JToken> HandleWebMessage(string action, JToken payload, string id, WebViewUserControl form)
        {
            switch (action)
            {
                case "LoadStyles":
                    return HandleLoadStyles(payload, form);

                case "ApplyStyle":
                    return HandleApplyStyle(payload, form);

                case "ImportStyle":
                    return HandleImportStyle(payload, form);

                case "SaveLocalStyle":
                    return HandleSaveLocalStyle(payload, form);

                case "LoadLocalStyles":
                    return HandleLoadLocalStyles(payload, form);

                case "DeleteLocalStyle":
                    return HandleDeleteLocalStyle(payload, form);

                case "LoadFavorites":
                    return HandleLoadFavorites(payload, form);

                case "ToggleFavorite":
                    return HandleToggleFavorite(payload, form);

                case "ApplyLayout":
                    return HandleApplyLayout(payload, form);

                default:
                    throw new Exception($"未知操作: {action}");
            }
        }

        /// <summary>
        /// Builds a paged query from the payload. Missing values fall back to page 1, a page size
        /// of 999 and code type "word"; ids, appliesTo, keyword and isEnabled stay null when
        /// absent.
        /// </summary>
        private static async Task<JToken> HandleLoadStyles(JToken payload, WebViewUserControl form)
        {
            try
            {
                var request = new BeautificationTableApiHandler.LoadStylesRequest
                {
                    PageIndex = payload?["pageIndex"]?.ToObject<int>() ?? 1,
                    PageSize = payload?["pageSize"]?.ToObject<int>() ?? 999,
                    Ids = payload?["ids"]?.ToString(),
                    AppliesTo = payload?["appliesTo"]?.ToString(),
                    Keyword = payload?["keyword"]?.ToString(),
                    IsEnabled = payload?["isEnabled"]?.ToObject<bool?>(),
                    CodeType = payload?["codeType"]?.ToString() ?? "word"
                };

                // The session is checked on both sides of the load. The token read here is
                // compared again after LoadStyles returns, so a logout or account switch during
                // the request discards the result instead of showing it to the new session.
                // expectedUserId is 0 when no user is signed in.
                var productKey = License.License.productKey;
                var expectedUserId = UserSession.CurrentUser?.Id ?? 0;
                var initialToken = SecureStorage.LoadSession(productKey).Token;
                if (!BeautificationTableApiHandler.IsCurrentStyleSession(productKey, expectedUserId, initialToken))
                {
                    throw new UnauthorizedAccessException("当前登录不可用，请重新登录后重试。");
                }

                // Task.Run moves the blocking service call onto a thread-pool thread, so it does
                // not run on the thread that invoked the handler.
                var response = await Task.Run(() => BeautificationTableApiHandler.LoadStyles(request, productKey, expectedUserId));

                if (!BeautificationTableApiHandler.IsCurrentStyleSession(productKey, expectedUserId, initialToken))
                {
                    throw new UnauthorizedAccessException("登录状态已改变，请重新加载样式。");
                }

                // requestId from the request is echoed back, so the page can match this reply to
                // the query that caused it. isDataMaintainer goes with every StylesLoaded reply,
                // success or failure; HandleImportStyle checks the same flag before allowing an
                // upload.
                var responseData = new { success = response.Success, data = response.Data, message = response.Message, requestId = payload?["requestId"], isDataMaintainer = UserSession.IsDataMaintainer };
                form.SendSafeMessage("StylesLoaded", responseData);
                return JToken.FromObject(responseData);
            }
            catch (Exception ex)
            {
                LogHelper.Error($"加载样式列表失败: {ex.Message}", ex);
                // The failure reply has the same fields as the success reply, with data set to
                // null, so the page reads both the same way.
                var errorResponse = new { success = false, message = ex.Message, requestId = payload?["requestId"], data = (object)null, isDataMaintainer = UserSession.IsDataMaintainer };
                form.SendSafeMessage("StylesLoaded", errorResponse);
                return JToken.FromObject(errorResponse);
            }
        }

        private static async Task<JToken> HandleApplyStyle(JToken payload, WebViewUserControl form)
        {
            // Runs HandleApplyStyleCore through WordStaHandler.Instance.InvokeOnSTAAsync and
            // returns its token. All object-model work for this action happens inside that
            // delegate.
            return await WordStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                return HandleApplyStyleCore(payload, form);
            });
        }

        /// <summary>
        /// Checks in the same order as ApplyStyleNoUiAsync, but throws on the first failed check.
        /// The single catch below then logs the problem and sends ApplyStyleResponse with
        /// success=false. Here the style arrives already parsed, as payload.styleConfig.
        /// </summary>
        private static JToken HandleApplyStyleCore(JToken payload, WebViewUserControl form)
        {
            try
            {
                LogHelper.Info("=== ApplyStyle 开始处理 ===");

                var wordApp = WordStaHandler.Instance.GetApplication();
                if (wordApp == null || wordApp.ActiveDocument == null)
                    throw new Exception("Word应用程序未初始化");

                // A missing styleConfig key is rejected here. An empty object {} passes, and every
                // setting is then read at its default.
                var styleConfig = payload["styleConfig"];
                if (styleConfig == null)
                    throw new Exception("样式配置不能为空");

                var selection = wordApp.Selection;
                if (selection == null)
                    throw new Exception("未检测到活动 Word 选区。");

                var table = WordHelper.GetCurrentTable(selection);
                if (table == null)
                    throw new Exception("请先将光标定位到表格内或选中一张表格");

                if (wordApp.ActiveDocument.ProtectionType != WdProtectionType.wdNoProtection)
                    throw new Exception("当前文档受保护，无法美化表格。");

                var undoRecord = wordApp.UndoRecord;
                bool undoStarted = false;
                bool screenUpdating = true;
                try
                {
                    try { screenUpdating = wordApp.ScreenUpdating; } catch { }
                    try
                    {
                        undoRecord.StartCustomRecord("表格美化");
                        undoStarted = true;
                    }
                    catch { }
                    try { wordApp.ScreenUpdating = false; } catch { }

                    ApplyStyleToTable(table, styleConfig, true);
                }
                finally
                {
                    try { wordApp.ScreenUpdating = screenUpdating; } catch { }
                    if (undoStarted)
                    {
                        try { undoRecord.EndCustomRecord(); } catch { }
                    }
                    try { Marshal.ReleaseComObject(table); } catch { }
                }

                // Success is shown twice: as an info box in Word and as an ApplyStyleResponse to
                // the page. The box appears only after the undo record is closed and screen
                // updating is restored.
                InfoBox.ShowInfo("表格美化完成！");
                var response = new { success = true, message = "样式应用成功" };
                form.SendSafeMessage("ApplyStyleResponse", response);
                return JToken.FromObject(response);
            }
            catch (Exception ex)
            {
                LogHelper.Error($"应用样式失败: {ex.Message}", ex);
                var errorResponse = new { success = false, message = ex.Message };
                form.SendSafeMessage("ApplyStyleResponse", errorResponse);
                return JToken.FromObject(errorResponse);
            }
        }

        /// <summary>
        /// Reads the favourite style ids through BeautificationTableApiHandler.LoadFavorites and
        /// sends them as FavoriteUpdated. On failure, favorites is an empty list rather than
        /// missing, so the page receives the same field in both cases.
        /// </summary>
        private static async Task<JToken> HandleLoadFavorites(JToken payload, WebViewUserControl form)
        {
            try
            {
                var response = BeautificationTableApiHandler.LoadFavorites();
                var responseData = new { success = response.Success, favorites = response.FavoriteIds, message = response.Message };
                form.SendSafeMessage("FavoriteUpdated", responseData);
                return JToken.FromObject(responseData);
            }
            catch (Exception ex)
            {
                LogHelper.Error($"加载收藏列表失败: {ex.Message}", ex);
                var errorResponse = new { success = false, favorites = new List<long>(), message = ex.Message };
                form.SendSafeMessage("FavoriteUpdated", errorResponse);
                return JToken.FromObject(errorResponse);
            }
        }

        private static async Task<JToken> HandleToggleFavorite(JToken payload, WebViewUserControl form)
        {
            try
            {
                // A missing styleId becomes 0 and is rejected below. isFavorited may be JSON
                // true/false or 1/0, because GetBoolValue reads both, and it defaults to false.
                var styleId = payload?["styleId"]?.ToObject<long>() ?? 0;
                var isFavorited = GetBoolValue(payload, "isFavorited", false);

                if (styleId == 0)
                    throw new Exception("样式ID不能为空");

                var response = BeautificationTableApiHandler.ToggleFavorite(styleId, isFavorited);
                // The reply carries the favourite id list returned by the toggle call. The failure
                // reply has no favorites field, unlike the one in HandleLoadFavorites.
                var responseData = new { success = response.Success, favorites = response.FavoriteIds, message = response.Message };
                form.SendSafeMessage("FavoriteUpdated", responseData);
                return JToken.FromObject(responseData);
            }
            catch (Exception ex)
            {
                LogHelper.Error($"切换收藏状态失败: {ex.Message}", ex);
                var errorResponse = new { success = false, message = ex.Message };
                form.SendSafeMessage("FavoriteUpdated", errorResponse);
                return JToken.FromObject(errorResponse);
            }
        }

        private static async Task<JToken> HandleApplyLayout(JToken payload, WebViewUserControl form)
        {
            return await WordStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                return HandleApplyLayoutCore(payload, form);
            });
        }

        /// <summary>
        /// Layout follows the same guarded sequence as styling: check the inputs, open one custom
        /// undo record, pause screen updating, change the table, then restore everything in
        /// finally. layoutType is only checked for being empty here. ApplyTableLayout rejects
        /// unknown names by throwing, and that exception reaches the catch below.
        /// </summary>
        private static JToken HandleApplyLayoutCore(JToken payload, WebViewUserControl form)
        {
            try
            {
                LogHelper.Info("=== ApplyLayout 开始处理 ===");

                var wordApp = WordStaHandler.Instance.GetApplication();
                if (wordApp == null || wordApp.ActiveDocument == null)
                    throw new Exception("Word应用程序未初始化");

                var layoutType = payload?["layoutType"]?.ToString() ?? "";
                if (string.IsNullOrEmpty(layoutType))
                    throw new Exception("布局类型不能为空");

                var selection = wordApp.Selection;
                if (selection == null)
                    throw new Exception("未检测到活动 Word 选区。");

                var table = WordHelper.GetCurrentTable(selection);
                if (table == null)
                    throw new Exception("请先将光标定位到表格内或选中一张表格");

                if (wordApp.ActiveDocument.ProtectionType != WdProtectionType.wdNoProtection)
                    throw new Exception("当前文档受保护，无法调整表格布局。");

                var undoRecord = wordApp.UndoRecord;
                bool undoStarted = false;
                bool screenUpdating = true;
                try
                {
                    try { screenUpdating = wordApp.ScreenUpdating; } catch { }
                    try
                    {
                        undoRecord.StartCustomRecord("表格布局");
                        undoStarted = true;
                    }
                    catch { }
                    try { wordApp.ScreenUpdating = false; } catch { }

                    ApplyTableLayout(table, layoutType);
                }
                finally
                {
                    try { wordApp.ScreenUpdating = screenUpdating; } catch { }
                    if (undoStarted)
                    {
                        try { undoRecord.EndCustomRecord(); } catch { }
                    }
                    try { Marshal.ReleaseComObject(table); } catch { }
                }

                // Only names that ApplyTableLayout accepted reach this line, because unknown names
                // throw first. The display name is picked for "compact" and "medium"; every other
                // accepted value is shown with the loose-layout name.
                string layoutName = layoutType == "compact" ? "紧凑" : layoutType == "medium" ? "适中" : "宽松";
                InfoBox.ShowInfo($"表格已设置为{layoutName}布局！");
                var response = new { success = true, message = $"布局应用成功：{layoutName}" };
                form.SendSafeMessage("ApplyLayoutResponse", response);
                return JToken.FromObject(response);
            }
            catch (Exception ex)
            {
                LogHelper.Error($"应用布局失败: {ex.Message}", ex);
                var errorResponse = new { success = false, message = ex.Message };
                form.SendSafeMessage("ApplyLayoutResponse", errorResponse);
                return JToken.FromObject(errorResponse);
            }
        }

        /// <summary>
        /// 公开方法：根据样式ID应用样式到表格
        /// </summary>
        public static bool ApplyStyleById(Table table, long styleId)
        {
            // Unlike the message handlers, this entry point works on a table the caller supplies
            // and reports only true or false, logging the reason for each false. It does not open
            // an undo record, pause screen updating or release the table; the caller owns those
            // steps. styleId must be positive.
            try
            {
                if (table == null)
                {
                    LogHelper.Error("表格对象不能为空");
                    return false;
                }

                if (styleId <= 0)
                {
                    LogHelper.Error("样式ID无效");
                    return false;
                }

                // 加载样式配置
                var response = BeautificationTableApiHandler.LoadStyles(new BeautificationTableApiHandler.LoadStylesRequest
                {
                    PageIndex = 1,
                    PageSize = 999,
                    Ids = styleId.ToString(),
                    CodeType = "word"
                });

                // The style is fetched by id with page 1 and page size 999. A failed call or a
                // null data token both end in false.
                if (!response.Success || response.Data == null)
                {
                    LogHelper.Error($"获取样式配置失败: {response.Message}");
                    return false;
                }

                // Two data shapes are accepted. One is an object whose data property is either an
                // array (its first element is used) or a single object. The other is a bare array,
                // whose first element is used. For example, {"data":[{"jsonContent":"{...}"}]} and
                // [{"jsonContent":"{...}"}] select the same entry. An empty array leaves
                // selectedStyle null.
                var dataToken = response.Data;
                JToken selectedStyle = null;

                // 处理不同的数据格式
                if (dataToken is JObject obj && obj["data"] != null)
                {
                    var dataProp = obj["data"];
                    if (dataProp is JArray arrayData && arrayData.Count > 0)
                        selectedStyle = arrayData[0];
                    else if (dataProp is JObject objData)
                        selectedStyle = objData;
                }
                else if (dataToken is JArray array && array.Count > 0)
                {
                    selectedStyle = array[0];
                }

                if (selectedStyle == null)
                {
                    LogHelper.Error("未找到样式配置数据");
                    return false;
                }

                // jsonContent holds the style settings as a JSON string, so it is parsed a second
                // time. If that parse throws, the catch below returns false.
                var jsonContent = selectedStyle["jsonContent"]?.ToString();
                if (string.IsNullOrWhiteSpace(jsonContent))
                {
                    LogHelper.Error("样式配置JSON内容为空");
                    return false;
                }

                var styleConfig = JToken.Parse(jsonContent);
                ApplyStyleToTable(table, styleConfig, true);
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Error($"应用样式失败: {ex.Message}", ex);
                return false;
            }
        }

        /// <summary>
        /// 将已有样式配置应用到指定表格（支持跳过条件式规则）。
        /// </summary>
        public static void ApplyStyleConfigToTable(Table table, JToken styleConfig, bool applyColumnRules)
        {
            // Passes all three arguments unchanged to ApplyStyleToTable. This lets outside callers
            // use it without the selection, protection and undo handling that the message handlers
            // add.
            ApplyStyleToTable(table, styleConfig, applyColumnRules);
        }

        /// <summary>
        /// Fills every second data column with zebraColumnColor. It walks table.Range.Cells, which
        /// lists the table's actual cells, and keeps only cells inside headerInfo's data rows and
        /// columns. Columns are counted from StartColumn, and those at an odd offset are filled:
        /// with StartColumn 2, columns 3, 5 and 7 get the colour, while 2, 4 and 6 keep theirs.
        /// </summary>
        private static void ApplyZebraColumnStyle(Table table, JToken styleConfig, WordHeaderInfo headerInfo)
        {
            try
            {
                string zebraColumnColor = GetStringValue(styleConfig, "zebraColumnColor", "#F0F0F0");
                bool firstColEnabled = GetBoolValue(styleConfig, "firstColumnEnabled", false);
                bool lastColEnabled = GetBoolValue(styleConfig, "lastColumnEnabled", false);

                Range tableRange = null;
                Cells cells = null;
                try
                {
                    tableRange = table.Range;
                    cells = tableRange.Cells;
                    // count is read once before the loop. Every Cell, Shading, Cells and Range
                    // obtained here is released in its own finally, so a failure on one cell only
                    // logs a warning and the loop moves on to the next index.
                    for (int count = cells.Count, index = 1; index <= count; index++)
                    {
                        Cell cell = null;
                        try
                        {
                            cell = cells[index];
                            int row = cell.RowIndex;
                            int col = cell.ColumnIndex;
                            if (row < headerInfo.DataStartRow || row > headerInfo.DataEndRow || col < headerInfo.StartColumn || col > headerInfo.EndColumn)
                                continue;

                            bool isFirstCol = col == headerInfo.StartColumn;
                            bool isLastCol = col == headerInfo.EndColumn;

                            // 首列或尾列样式已启用时跳过隔列变色
                            if ((isFirstCol && firstColEnabled) || (isLastCol && lastColEnabled))
                                continue;

                            if ((col - headerInfo.StartColumn) % 2 != 1)
                                continue;

                            Shading shading = null;
                            try
                            {
                                shading = cell.Shading;
                                shading.BackgroundPatternColor = HexToWdColor(zebraColumnColor);
                            }
                            finally
                            {
                                try { if (shading != null) Marshal.ReleaseComObject(shading); } catch { }
                            }
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Warn("设置隔列变色单元格失败: " + ex.Message);
                        }
                        finally
                        {
                            try { if (cell != null) Marshal.ReleaseComObject(cell); } catch { }
                        }
                    }
                }
                finally
                {
                    try { if (cells != null) Marshal.ReleaseComObject(cells); } catch { }
                    try { if (tableRange != null) Marshal.ReleaseComObject(tableRange); } catch { }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("应用隔列变色样式失败: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Colours the font of data cells whose text reads as a negative number. Brackets, minus
        /// signs and the ¥, ￥ and $ symbols are removed, the rest must pass
        /// TableTools.TryParseTableDecimal, and the sign is then read from the original text. For
        /// example, "-42" strips to "42" and has a minus sign, and "(42)" strips to "42" and has
        /// both brackets, so both are coloured. Plain "42" parses too, but has neither mark and is
        /// left alone.
        /// </summary>
        private static void ApplyNegativeValueColor(Table table, string negativeFontColor, WordHeaderInfo headerInfo)
        {
            try
            {
                WdColor negativeColor = HexToWdColor(negativeFontColor);
                Range tableRange = null;
                Cells cells = null;
                try
                {
                    tableRange = table.Range;
                    cells = tableRange.Cells;
                    for (int count = cells.Count, index = 1; index <= count; index++)
                    {
                        Cell cell = null;
                        try
                        {
                            cell = cells[index];
                            int row = cell.RowIndex;
                            int col = cell.ColumnIndex;
                            if (row < headerInfo.DataStartRow || row > headerInfo.DataEndRow || col < headerInfo.StartColumn || col > headerInfo.EndColumn)
                                continue;

                            Range cellRange = null;
                            try
                            {
                                cellRange = cell.Range;
                                // Word cell text ends with a paragraph mark and the end-of-cell
                                // character \a. These are trimmed, so the text "-42\r\a" is
                                // examined as "-42".
                                string cellValue = (cellRange.Text ?? string.Empty).TrimEnd('\r', '\n', '\a').Trim();

                                // 检查是否为数字
                                decimal numValue;
                                // The parsed number itself is discarded. Parsing only confirms
                                // that the text is numeric once signs and currency symbols are
                                // removed.
                                if (!string.IsNullOrEmpty(cellValue)
                                    && TableTools.TryParseTableDecimal(cellValue.Replace("(", "").Replace(")", "").Replace("-", "").Replace("￥", "").Replace("¥", "").Replace("$", "").Trim(), out numValue))
                                {
                                    // 如果包含负号或者是括号表示的负数
                                    if (cellValue.Contains("-") || (cellValue.Contains("(") && cellValue.Contains(")")))
                                    {
                                        Font font = null;
                                        try
                                        {
                                            font = cellRange.Font;
                                            font.Color = negativeColor;
                                        }
                                        finally
                                        {
                                            try { if (font != null) Marshal.ReleaseComObject(font); } catch { }
                                        }
                                    }
                                }
                            }
                            finally
                            {
                                try { if (cellRange != null) Marshal.ReleaseComObject(cellRange); } catch { }
                            }
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Warn($"设置负值颜色单元格失败: {ex.Message}");
                        }
                        finally
                        {
                            try { if (cell != null) Marshal.ReleaseComObject(cell); } catch { }
                        }
                    }
                }
                finally
                {
                    try { if (cells != null) Marshal.ReleaseComObject(cells); } catch { }
                    try { if (tableRange != null) Marshal.ReleaseComObject(tableRange); } catch { }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("应用负值颜色样式失败: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Asks WordTableBeautifyHeaderDetector for the header/data split, passing
        /// styleHeaderEnabled through unchanged. The result is then converted into this class's
        /// WordHeaderInfo.
        /// </summary>
        private static WordHeaderInfo DetectTableHeader(Table table, bool styleHeaderEnabled)
        {
            WordTableBeautifyHeaderPartition p = WordTableBeautifyHeaderDetector.DetectStructural(table, styleHeaderEnabled);
            return PartitionToWordHeaderInfo(table, p);
        }

        /// <summary>
        /// Copies the partition's index bounds, then collects the header rows as Word Row objects.
        /// Rows are collected only when HasHeader is set and HeaderStartRow..HeaderEndRow is a
        /// valid 1-based range. A row Word refuses to return, as it does for tables with vertically
        /// merged cells, is skipped without notice. HeaderRow is set to the last header row.
        /// </summary>
        private static WordHeaderInfo PartitionToWordHeaderInfo(Table table, WordTableBeautifyHeaderPartition p)
        {
            var hi = new WordHeaderInfo
            {
                StartColumn = p.StartColumn,
                EndColumn = p.EndColumn,
                DataStartRow = p.DataStartRow,
                DataEndRow = p.DataEndRow,
                HasHeader = p.HasHeader,
                HeaderStartRow = p.HeaderStartRow,
                HeaderEndRow = p.HeaderEndRow
            };

            hi.HeaderRows.Clear();
            if (p.HasHeader && p.HeaderStartRow >= 1 && p.HeaderEndRow >= p.HeaderStartRow)
            {
                for (int hr = p.HeaderStartRow; hr <= p.HeaderEndRow; hr++)
                {
                    try
                    {
                        hi.HeaderRows.Add(table.Rows[hr]);
                    }
                    catch
                    {
                    }
                }

                try
                {
                    hi.HeaderRow = table.Rows[p.HeaderEndRow];
                }
                catch
                {
                    hi.HeaderRow = null;
                }
            }
            else
            {
                hi.HeaderRow = null;
            }

            return hi;
        }

        /// <summary>
        /// 从Word表格提取样式配置并上传
        /// </summary>
        private static async Task<JToken> HandleImportStyle(JToken payload, WebViewUserControl form)
        {
            // Only users flagged as data maintainers may upload; the check runs before anything
            // touches the document. Extraction runs through WordStaHandler. On success the page
            // receives ImportStyleResponse and Word shows an info box.
            try
            {
                LogHelper.Info("=== Word ImportStyle 开始处理 ===");
                if (!UserSession.IsDataMaintainer)
                {
                    throw new Exception("权限不足，仅数据人员可上传样式");
                }

                var styleName = payload?["name"]?.ToString();
                if (string.IsNullOrWhiteSpace(styleName))
                    throw new Exception("样式名称不能为空");

                // Progress starts at 0 here. ExtractStyleFromWordTable continues with 10 through
                // 70 while it samples the table, and this method sends 90 before the upload; no
                // 100 is sent on this path.
                form.SendSafeMessage("ExtractStyleProgress", new { progress = 0, message = "开始提取样式..." });

                // 从Word表格提取样式
                var styleConfig = await WordStaHandler.Instance.InvokeOnSTAAsync<object>(() =>
                {
                    return ExtractStyleFromCurrentTable(styleName, form, "请先将光标定位到要导入的表格内或选中一张表格");
                });

                form.SendSafeMessage("ExtractStyleProgress", new { progress = 90, message = "正在上传样式..." });

                // 调用API接口上传样式
                var jsonContent = JsonConvert.SerializeObject(styleConfig);
                // The extracted object is serialised and uploaded with OverwriteExisting set to
                // false. A failed upload becomes an exception carrying the server message, or a
                // fixed text when that message is null, so the catch below sends the failure
                // reply.
                var response = BeautificationTableApiHandler.ImportStyle(new BeautificationTableApiHandler.ImportStyleRequest
                {
                    JsonContent = jsonContent,
                    OverwriteExisting = false
                });

                if (response.Success)
                {
                    var responseData = new { success = true, message = response.Message };
                    form.SendSafeMessage("ImportStyleResponse", responseData);
                    InfoBox.ShowInfo("样式导入成功！");
                    return JToken.FromObject(responseData);
                }
                else
                {
                    throw new Exception(response.Message ?? "导入样式失败");
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"Word导入样式失败: {ex.Message}", ex);
                var errorResponse = new { success = false, message = ex.Message };
                form.SendSafeMessage("ImportStyleResponse", errorResponse);
                return JToken.FromObject(errorResponse);
            }
        }

        private static async Task<JToken> HandleSaveLocalStyle(JToken payload, WebViewUserControl form)
        {
            // Stores the extracted style on this machine instead of uploading it, and has no
            // data-maintainer check. Progress 100 is sent after SaveLocalStyleResponse. A failure
            // sends SaveLocalStyleResponse with success=false and no final progress message.
            try
            {
                LogHelper.Info("=== Word SaveLocalStyle 开始处理 ===");

                var styleName = payload?["name"]?.ToString();
                if (string.IsNullOrWhiteSpace(styleName))
                    throw new Exception("样式名称不能为空");

                form.SendSafeMessage("ExtractStyleProgress", new { progress = 0, message = "开始提取样式..." });

                var styleConfig = await WordStaHandler.Instance.InvokeOnSTAAsync<object>(() =>
                {
                    return ExtractStyleFromCurrentTable(styleName, form, "请先将光标定位到要保存的表格内或选中一张表格");
                });

                var styleToSave = JObject.FromObject(styleConfig);
                // A personal style's id is "local_" followed by DateTime.Now.Ticks.
                // HandleDeleteLocalStyle later receives this id back from the page. name is
                // written again here even though the extracted object already carries it.
                styleToSave["id"] = "local_" + DateTime.Now.Ticks;
                styleToSave["isPersonal"] = true;
                styleToSave["name"] = styleName;

                // Personal styles are stored under the product key in lower case.
                // HandleLoadLocalStyles and HandleDeleteLocalStyle build the same key the same
                // way, so all three must keep the same conversion or saved styles will no longer
                // be found.
                PersonalStyleStorage.Save(License.License.productKey.ToString().ToLower(), styleToSave);

                var responseData = new { success = true, styles = styleToSave };
                form.SendSafeMessage("SaveLocalStyleResponse", responseData);
                form.SendSafeMessage("ExtractStyleProgress", new { progress = 100, message = "保存完成" });
                return await Task.FromResult(JToken.FromObject(responseData));
            }
            catch (Exception ex)
            {
                LogHelper.Error($"Word保存个人样式失败: {ex.Message}", ex);
                var errorResponse = new { success = false, message = ex.Message };
                form.SendSafeMessage("SaveLocalStyleResponse", errorResponse);
                return JToken.FromObject(errorResponse);
            }
        }

        private static async Task<JToken> HandleLoadLocalStyles(JToken payload, WebViewUserControl form)
        {
            try
            {
                // Whatever PersonalStyleStorage holds for this key is passed to the page unchanged
                // as styles. The failure reply sets styles to null.
                var styles = PersonalStyleStorage.Load(License.License.productKey.ToString().ToLower());
                var responseData = new { success = true, styles = styles };
                form.SendSafeMessage("LocalStylesLoaded", responseData);
                return await Task.FromResult(JToken.FromObject(responseData));
            }
            catch (Exception ex)
            {
                LogHelper.Error($"Word加载个人样式失败: {ex.Message}", ex);
                var errorResponse = new { success = false, message = ex.Message, styles = (object)null };
                form.SendSafeMessage("LocalStylesLoaded", errorResponse);
                return JToken.FromObject(errorResponse);
            }
        }

        private static async Task<JToken> HandleDeleteLocalStyle(JToken payload, WebViewUserControl form)
        {
            try
            {
                // The id is the string created by HandleSaveLocalStyle. The success reply echoes
                // it back as id.
                var styleId = payload?["id"]?.ToString();
                if (string.IsNullOrWhiteSpace(styleId))
                    throw new Exception("样式ID不能为空");

                PersonalStyleStorage.Delete(License.License.productKey.ToString().ToLower(), styleId);

                var responseData = new { success = true, id = styleId };
                form.SendSafeMessage("DeleteLocalStyleResponse", responseData);
                return await Task.FromResult(JToken.FromObject(responseData));
            }
            catch (Exception ex)
            {
                LogHelper.Error($"Word删除个人样式失败: {ex.Message}", ex);
                var errorResponse = new { success = false, message = ex.Message };
                form.SendSafeMessage("DeleteLocalStyleResponse", errorResponse);
                return JToken.FromObject(errorResponse);
            }
        }

        /// <summary>
        /// Shared by import and local save. It finds the table under the current selection and
        /// reports missingTableMessage when there is none. It then extracts the style and releases
        /// the table even if extraction throws. It does not check document protection, since it
        /// only reads formatting.
        /// </summary>
        private static object ExtractStyleFromCurrentTable(string styleName, WebViewUserControl form, string missingTableMessage)
        {
            var wordApp = WordStaHandler.Instance.GetApplication();
            if (wordApp == null || wordApp.ActiveDocument == null)
                throw new Exception("Word应用程序未初始化");

            var table = WordHelper.GetCurrentTable(wordApp.Selection);
            if (table == null)
                throw new Exception(missingTableMessage);

            try
            {
                return ExtractStyleFromWordTable(table, styleName, form);
            }
            finally
            {
                try { Marshal.ReleaseComObject(table); } catch { }
            }
        }

        /// <summary>
        /// Builds a style configuration from an existing table by sampling a few cells: the first
        /// header cell, the first data row, up to ten rows of one column, the table's top border,
        /// the first data cell's borders, the first and last data columns, and the last data row.
        /// Each sample has its own try block, so a failure, such as hitting a merged position,
        /// leaves that feature at its default and disabled instead of stopping the whole
        /// extraction.
        /// </summary>
        private static object ExtractStyleFromWordTable(Table table, string styleName, WebViewUserControl form)
        {
            int rowCount = table.Rows.Count;
            int columnCount = 0;
            // Cells are keyed by the (row, column) that Word reports, so a position covered by a
            // merged cell has no entry. Each stored Cell stays alive until the outer finally
            // releases them all. A cell that was fetched but not stored, because reading its
            // indexes failed, is released at once.
            var cellsByPosition = new Dictionary<(int, int), Cell>();
            try
            {
                Range tableRange = null;
                Cells cells = null;
                try
                {
                    tableRange = table.Range;
                    cells = tableRange.Cells;
                    for (int count = cells.Count, index = 1; index <= count; index++)
                    {
                        Cell cell = null;
                        bool stored = false;
                        try
                        {
                            cell = cells[index];
                            int row = cell.RowIndex;
                            int column = cell.ColumnIndex;
                            // columnCount is the largest ColumnIndex seen, not the first row's
                            // width: in a table whose rows have 3 and 5 cells it becomes 5.
                            columnCount = Math.Max(columnCount, column);
                            cellsByPosition[(row, column)] = cell;
                            stored = true;
                        }
                        finally
                        {
                            if (!stored)
                            {
                                try { Marshal.ReleaseComObject(cell); } catch { }
                            }
                        }
                    }
                }
                finally
                {
                    try { if (cells != null) Marshal.ReleaseComObject(cells); } catch { }
                    try { if (tableRange != null) Marshal.ReleaseComObject(tableRange); } catch { }
                }

                // An empty table, or one whose cells could not be read, stops extraction here. The
                // finally still releases any cells already collected.
                if (rowCount < 1 || columnCount < 1)
                    throw new Exception("表格行列数无效");

                form.SendSafeMessage("ExtractStyleProgress", new { progress = 10, message = "正在识别表头..." });

                // Detection is run with header styling assumed to be on. The comparisons below
                // then decide whether the result is reported as headerEnabled.
                WordTableBeautifyHeaderPartition partition = WordTableBeautifyHeaderDetector.DetectStructural(table, true);
                int headerStartRow = partition.HeaderStartRow;
                int dataStartRow = partition.DataStartRow;
                int dataEndRow = partition.DataEndRow;
                int startColumn = partition.StartColumn;
                int endColumn = partition.EndColumn;

                form.SendSafeMessage("ExtractStyleProgress", new { progress = 20, message = "正在提取表头样式..." });

                // 提取表头颜色
                string headerFillColor = "#F3F4F6";
                string headerFontColor = "#000000";
                bool headerEnabled = false;
                // A header is reported only when its first cell looks different from the first
                // data row. The tests run in order: fill colour, then font colour, then bold. Word
                // reports Bold as -1 for fully bold text, so the last test needs the header cell
                // to be -1 and the data cell not.
                if (partition.HasHeader && headerStartRow > 0 && dataStartRow <= rowCount)
                {
                    try
                    {
                        Cell headerCell = GetStyleExtractionCell(cellsByPosition, headerStartRow, startColumn);
                        headerFillColor = WordCellFillToHex(headerCell.Shading.BackgroundPatternColor);
                        headerFontColor = WordCellColorToHex(headerCell.Range.Font.Color, false);

                        // The data sample uses the second column when there is more than one, so a
                        // specially filled first column does not mask the comparison. With
                        // StartColumn 1 and EndColumn 5 it samples column 2; with StartColumn =
                        // EndColumn = 3 it samples column 3.
                        int sampleColumn = startColumn < endColumn ? startColumn + 1 : startColumn;
                        Cell dataCell = GetStyleExtractionCell(cellsByPosition, dataStartRow, sampleColumn);
                        string dataCellFill = WordCellFillToHex(dataCell.Shading.BackgroundPatternColor);
                        headerEnabled = headerFillColor != dataCellFill;

                        if (!headerEnabled)
                        {
                            try
                            {
                                string dataCellFont = WordCellColorToHex(dataCell.Range.Font.Color, false);
                                headerEnabled = headerFontColor != dataCellFont;
                            }
                            catch { }
                        }

                        if (!headerEnabled)
                        {
                            try
                            {
                                int headerBold = Convert.ToInt32(headerCell.Range.Font.Bold);
                                int dataBold = Convert.ToInt32(dataCell.Range.Font.Bold);
                                headerEnabled = headerBold == -1 && dataBold != -1;
                            }
                            catch { }
                        }
                    }
                    catch { }
                }

                // Without a distinct header, the rows the detector marked as header are treated as
                // data, and the data range runs to the last row. With HeaderStartRow 1,
                // DataStartRow 2 and 12 rows, the range becomes 1..12. When HeaderStartRow is 0 or
                // less, data starts at row 1.
                if (!headerEnabled)
                {
                    dataStartRow = Math.Max(1, headerStartRow > 0 ? headerStartRow : 1);
                    dataEndRow = rowCount;
                }

                form.SendSafeMessage("ExtractStyleProgress", new { progress = 30, message = "正在提取基础样式..." });

                // backgroundColor and dataFillColor start equal and are only ever set together
                // from the same sample cell, so they remain equal for the rest of the method.
                string backgroundColor = "#FFFFFF";
                string dataFillColor = "#FFFFFF";
                string dataFontColor = "#000000";
                if (dataStartRow <= rowCount)
                {
                    try
                    {
                        int sampleColumn = startColumn < endColumn ? startColumn + 1 : startColumn;
                        Cell sampleCell = GetStyleExtractionCell(cellsByPosition, dataStartRow, sampleColumn);
                        dataFillColor = WordCellFillToHex(sampleCell.Shading.BackgroundPatternColor);
                        backgroundColor = dataFillColor;
                        dataFontColor = WordCellColorToHex(sampleCell.Range.Font.Color, false);
                    }
                    catch { }
                }

                form.SendSafeMessage("ExtractStyleProgress", new { progress = 40, message = "正在检查隔行变色..." });

                bool zebraStripeEnabled = false;
                string zebraStripeColor = "#F0F0F0";
                // Up to ten data rows are read in the sample column. With data rows 2..30 that is
                // rows 2..11; fewer than two data rows skips detection. If any sampled position is
                // merged, the lookup throws and zebra detection keeps its defaults.
                int sampleRows = Math.Min(dataEndRow - dataStartRow + 1, 10);
                if (sampleRows >= 2)
                {
                    try
                    {
                        int sampleColumn = startColumn < endColumn ? startColumn + 1 : startColumn;
                        var rowFills = new List<string>();
                        for (int offset = 0; offset < sampleRows; offset++)
                        {
                            string rowFill = WordCellFillToHex(GetStyleExtractionCell(cellsByPosition, dataStartRow + offset, sampleColumn).Shading.BackgroundPatternColor);
                            rowFills.Add(rowFill);
                        }

                        // A strict A, B, A, B pattern in the first four samples, with A ≠ B, turns
                        // striping on. rowFills[0] is read from the same cell that set
                        // dataFillColor, so the first override below normally applies. Example:
                        // fills #FFFFFF, #EEF2FF, #FFFFFF, #EEF2FF give the stripe colour #EEF2FF.
                        if (rowFills.Count >= 4 && rowFills[0] == rowFills[2] && rowFills[1] == rowFills[3] && rowFills[0] != rowFills[1])
                        {
                            zebraStripeEnabled = true;
                            zebraStripeColor = BeautificationTableApiHandler.IsLighterColor(rowFills[0], rowFills[1]) ? rowFills[1] : rowFills[0];
                            if (rowFills[0] == dataFillColor || rowFills[0] == backgroundColor)
                            {
                                zebraStripeColor = rowFills[1];
                            }
                            else if (rowFills[1] == dataFillColor || rowFills[1] == backgroundColor)
                            {
                                zebraStripeColor = rowFills[0];
                            }
                        }
                        else if (rowFills.Count >= 2 && rowFills[0] != rowFills[1])
                        {
                            // Any difference between the first two rows also counts, even without
                            // a repeat. Three data rows filled #FFFFFF, #EEEEEE and #DDDDDD turn
                            // striping on with stripe colour #EEEEEE, because rowFills[0] equals
                            // the data fill.
                            zebraStripeEnabled = true;
                            zebraStripeColor = rowFills[0] == dataFillColor ? rowFills[1] : rowFills[0];
                        }
                    }
                    catch { }
                }

                form.SendSafeMessage("ExtractStyleProgress", new { progress = 50, message = "正在提取边框样式..." });

                bool outerBorderEnabled = false;
                string outerBorderColor = "#000000";
                string outerBorderStyle = "none";
                try
                {
                    // Outer borders are judged from the table's top edge alone. Its line style and
                    // width become one of the names from WordLineStyleToString, and its colour is
                    // converted with isBackground true.
                    Border topBorder = table.Borders[WdBorderType.wdBorderTop];
                    if (topBorder.LineStyle != WdLineStyle.wdLineStyleNone)
                    {
                        outerBorderEnabled = true;
                        outerBorderStyle = WordLineStyleToString(topBorder.LineStyle, topBorder.LineWidth);
                        outerBorderColor = WordCellColorToHex((int)topBorder.Color, true);
                    }
                }
                catch { }

                bool innerBordersEnabled = false;
                string innerBordersColor = "#000000";
                string innerBordersStyle = "none";
                bool innerBordersHorizontal = false;
                bool innerBordersVertical = false;
                // Inner borders need at least two data rows. The bottom edge of the first data
                // cell decides horizontal lines. Its right edge, when there is more than one
                // column, decides vertical lines, and it supplies style and colour only if the
                // horizontal sample found none.
                if (dataStartRow < dataEndRow && startColumn <= endColumn)
                {
                    try
                    {
                        Border bottomBorder = GetStyleExtractionCell(cellsByPosition, dataStartRow, startColumn).Borders[WdBorderType.wdBorderBottom];
                        if (bottomBorder.LineStyle != WdLineStyle.wdLineStyleNone)
                        {
                            innerBordersEnabled = true;
                            innerBordersHorizontal = true;
                            innerBordersStyle = WordLineStyleToString(bottomBorder.LineStyle, bottomBorder.LineWidth);
                            innerBordersColor = WordCellColorToHex((int)bottomBorder.Color, true);
                        }
                    }
                    catch { }

                    try
                    {
                        if (startColumn < endColumn)
                        {
                            Border rightBorder = GetStyleExtractionCell(cellsByPosition, dataStartRow, startColumn).Borders[WdBorderType.wdBorderRight];
                            if (rightBorder.LineStyle != WdLineStyle.wdLineStyleNone)
                            {
                                innerBordersEnabled = true;
                                innerBordersVertical = true;
                                if (innerBordersStyle == "none")
                                {
                                    innerBordersStyle = WordLineStyleToString(rightBorder.LineStyle, rightBorder.LineWidth);
                                    innerBordersColor = WordCellColorToHex((int)rightBorder.Color, true);
                                }
                            }
                        }
                    }
                    catch { }
                }

                form.SendSafeMessage("ExtractStyleProgress", new { progress = 60, message = "正在检查首列和尾列样式..." });

                bool firstColumnEnabled = false;
                string firstColumnFillColor = "#F9FAFB";
                string firstColumnFontColor = "#000000";
                bool firstColumnBold = false;
                bool lastColumnEnabled = false;
                string lastColumnFillColor = "#FFF5F5";
                string lastColumnFontColor = "#000000";
                // Edge-column styling is looked for only when there is more than one column. The
                // first data cell counts as styled when its fill differs from the data fill, is
                // not #FFFFFF, and, when striping was found, differs from the stripe colour.
                // Example: data #FFFFFF, stripe #F0F0F0 and first cell #E0F2FE turn the first
                // column on; a first cell of #F0F0F0 does not.
                if (dataStartRow <= rowCount && endColumn > startColumn)
                {
                    try
                    {
                        Cell firstCell = GetStyleExtractionCell(cellsByPosition, dataStartRow, startColumn);
                        string firstFill = WordCellFillToHex(firstCell.Shading.BackgroundPatternColor);
                        if (firstFill != dataFillColor && firstFill != backgroundColor && firstFill != "#FFFFFF")
                        {
                            if (!zebraStripeEnabled || firstFill != zebraStripeColor)
                            {
                                firstColumnEnabled = true;
                                firstColumnFillColor = firstFill;
                                firstColumnFontColor = WordCellColorToHex(firstCell.Range.Font.Color, false);
                                // Any non-zero Bold counts here. A partly bold cell, which Word
                                // reports with its undefined value rather than -1, therefore also
                                // sets firstColumnBold; the header test requires exactly -1.
                                firstColumnBold = Convert.ToInt32(firstCell.Range.Font.Bold) != 0;
                            }
                        }
                    }
                    catch { }

                    try
                    {
                        // The last column uses the same tests on its first data row. It also
                        // rejects a fill equal to an enabled first column's fill, so when both
                        // edge columns share one fill, only the first column is reported.
                        Cell lastCell = GetStyleExtractionCell(cellsByPosition, dataStartRow, endColumn);
                        string lastFill = WordCellFillToHex(lastCell.Shading.BackgroundPatternColor);
                        if (lastFill != dataFillColor && lastFill != backgroundColor && lastFill != "#FFFFFF")
                        {
                            if (!zebraStripeEnabled || lastFill != zebraStripeColor)
                            {
                                if (!firstColumnEnabled || lastFill != firstColumnFillColor)
                                {
                                    lastColumnEnabled = true;
                                    lastColumnFillColor = lastFill;
                                    lastColumnFontColor = WordCellColorToHex(lastCell.Range.Font.Color, false);
                                }
                            }
                        }
                    }
                    catch { }
                }

                form.SendSafeMessage("ExtractStyleProgress", new { progress = 70, message = "正在检查汇总行..." });

                bool hasTotalRow = false;
                string totalRowFillColor = "#F0F9FF";
                string totalRowFontColor = "#000000";
                // The last data row is examined as a total row when there are at least two data
                // rows. Bold in its first cell is enough on its own, and totalRowFillColor then
                // takes that row's ordinary fill. A distinct fill must avoid the data, white and
                // stripe colours, as in the column checks.
                if (dataEndRow > dataStartRow && dataEndRow <= rowCount)
                {
                    try
                    {
                        int sampleColumn = startColumn < endColumn ? startColumn + 1 : startColumn;
                        string totalFill = WordCellFillToHex(GetStyleExtractionCell(cellsByPosition, dataEndRow, sampleColumn).Shading.BackgroundPatternColor);
                        Cell totalFirstCell = GetStyleExtractionCell(cellsByPosition, dataEndRow, startColumn);
                        bool isBold = Convert.ToInt32(totalFirstCell.Range.Font.Bold) != 0;
                        bool hasDistinctFill = totalFill != dataFillColor && totalFill != backgroundColor && totalFill != "#FFFFFF" && (!zebraStripeEnabled || totalFill != zebraStripeColor);
                        if (isBold || hasDistinctFill)
                        {
                            hasTotalRow = true;
                            totalRowFillColor = totalFill;
                            totalRowFontColor = WordCellColorToHex(totalFirstCell.Range.Font.Color, false);
                        }
                    }
                    catch { }
                }

                // Flags are written as 1 or 0, which GetBoolValue reads back through its integer
                // branch. zebraColumnEnabled is written as 0, and the header and total-row border
                // fields and negativeFontColor get fixed values, since extraction does not sample
                // them.
                return new
                {
                    name = styleName,
                    appliesTo = new string[] { "table" },
                    backgroundColor = backgroundColor,
                    dataFillColor = dataFillColor,
                    dataFontColor = dataFontColor,
                    zebraStripeEnabled = zebraStripeEnabled ? 1 : 0,
                    zebraStripeColor = zebraStripeColor,
                    zebraColumnEnabled = 0,
                    zebraColumnColor = "#F0F0F0",
                    outerBorderEnabled = outerBorderEnabled ? 1 : 0,
                    outerBorderColor = outerBorderColor,
                    outerBorderStyle = outerBorderStyle,
                    innerBordersEnabled = innerBordersEnabled ? 1 : 0,
                    innerBordersColor = innerBordersColor,
                    innerBordersStyle = innerBordersStyle,
                    innerBordersHorizontal = innerBordersHorizontal ? 1 : 0,
                    innerBordersVertical = innerBordersVertical ? 1 : 0,
                    headerEnabled = headerEnabled ? 1 : 0,
                    headerFillColor = headerFillColor,
                    headerFontColor = headerFontColor,
                    headerBorderColor = "#000000",
                    headerBorderStyle = "none",
                    firstColumnEnabled = firstColumnEnabled ? 1 : 0,
                    firstColumnBold = firstColumnBold ? 1 : 0,
                    firstColumnFillColor = firstColumnFillColor,
                    firstColumnFontColor = firstColumnFontColor,
                    lastColumnEnabled = lastColumnEnabled ? 1 : 0,
                    lastColumnFillColor = lastColumnFillColor,
                    lastColumnFontColor = lastColumnFontColor,
                    hasTotalRow = hasTotalRow ? 1 : 0,
                    totalRowFillColor = totalRowFillColor,
                    totalRowFontColor = totalRowFontColor,
                    totalRowBorderColor = "#000000",
                    totalRowBorderStyle = "none",
                    negativeFontColor = "#DC2626"
                };
            }
            finally
            {
                // Runs on success and on any exception, releasing every cell kept in the map.
                foreach (Cell storedCell in cellsByPosition.Values)
                {
                    try { if (storedCell != null) Marshal.ReleaseComObject(storedCell); } catch { }
                }
            }
        }

        /// <summary>
        /// Turns a missing or null map entry into an InvalidOperationException naming the row and
        /// column. Every caller above sits inside a try block, so the result is that the feature
        /// being sampled keeps its default.
        /// </summary>
        private static Cell GetStyleExtractionCell(Dictionary<(int, int), Cell> cellsByPosition, int row, int column)
        {
            Cell cell;
            if (cellsByPosition == null || !cellsByPosition.TryGetValue((row, column), out cell) || cell == null)
            {
                throw new InvalidOperationException($"表格第 {row} 行第 {column} 列是合并单元格覆盖位置，无法单独提取样式。");
            }
            return cell;
        }

        /// <summary>
        /// Shading colours are passed to BeautificationTableApiHandler.FromOleColor as integers
        /// with isBackground true. Font and border colours go through WordCellColorToHex, where the
        /// caller chooses the flag.
        /// </summary>
        private static string WordCellFillToHex(WdColor color)
        {
            return BeautificationTableApiHandler.FromOleColor((int)color, true);
        }

        private static string WordCellColorToHex(object colorObj, bool isBackground = true)
        {
            return BeautificationTableApiHandler.FromOleColor(colorObj, isBackground);
        }

        /// <summary>
        /// Names a Word border for the style JSON. Double and dotted lines are named directly, and
        /// line-style values 5 to 8 are all called "dashed". Any other line is named by width:
        /// wdLineWidth225pt or more is "thick", wdLineWidth150pt or more is "medium", and anything
        /// thinner, such as a 0.5 pt single line, is "solid".
        /// </summary>
        private static string WordLineStyleToString(WdLineStyle lineStyle, WdLineWidth lineWidth)
        {
            if (lineStyle == WdLineStyle.wdLineStyleNone)
                return "none";
            if (lineStyle == WdLineStyle.wdLineStyleDouble)
                return "double";
            if (lineStyle == WdLineStyle.wdLineStyleDot)
                return "dotted";
            if ((int)lineStyle >= 5 && (int)lineStyle <= 8)
                return "dashed";

            int width = (int)lineWidth;
            if (width >= 18)
                return "thick";
            if (width >= 12)
                return "medium";
            return "solid";
        }

        /// <summary>
        /// Turns #RRGGBB or #RGB into the integer Word uses, which keeps red in the low byte and
        /// blue in the high byte. Example: "#DC2626" gives r=220, g=38, b=38, and 220 | 38&lt;&lt;8
        /// | 38&lt;&lt;16 is 0x2626DC. "#ABC" is first widened to "AABBCC". Blank input, any other
        /// length, or non-hex digits (logged) all give wdColorAutomatic.
        /// </summary>
        private static WdColor HexToWdColor(string hexColor)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(hexColor))
                    return WdColor.wdColorAutomatic;

                string hex = hexColor.Replace("#", "").Trim();
                if (hex.Length == 3)
                {
                    hex = new string(new[] { hex[0], hex[0], hex[1], hex[1], hex[2], hex[2] });
                }
                if (hex.Length != 6)
                    return WdColor.wdColorAutomatic;

                int r = Convert.ToInt32(hex.Substring(0, 2), 16);
                int g = Convert.ToInt32(hex.Substring(2, 2), 16);
                int b = Convert.ToInt32(hex.Substring(4, 2), 16);
                return (WdColor)(r | (g << 8) | (b << 16));
            }
            catch (Exception ex)
            {
                LogHelper.Error("转换颜色失败: " + hexColor + ", " + ex.Message, ex);
                return WdColor.wdColorAutomatic;
            }
        }

        /// <summary>
        /// Compares in lower case. Only "double" keeps its own line style; every other name,
        /// including "dotted", "dashed" and null, becomes a single line, and thickness is left to
        /// BorderStyleToWordLineWidth.
        /// </summary>
        private static WdLineStyle BorderStyleToWordLineStyle(string borderStyle)
        {
            switch (borderStyle?.ToLower() ?? "")
            {
                case "double":
                    return WdLineStyle.wdLineStyleDouble;
                default:
                    return WdLineStyle.wdLineStyleSingle;
            }
        }

        /// <summary>
        /// "thick" becomes 3 pt and "medium" 1.5 pt, and WordLineStyleToString names single lines
        /// of those widths back the same way. Every other name, including "double", gets 0.5 pt.
        /// </summary>
        private static WdLineWidth BorderStyleToWordLineWidth(string borderStyle)
        {
            switch (borderStyle?.ToLower() ?? "")
            {
                case "thick":
                    return WdLineWidth.wdLineWidth300pt;
                case "medium":
                    return WdLineWidth.wdLineWidth150pt;
                default:
                    return WdLineWidth.wdLineWidth050pt;
            }
        }

        /// <summary>
        /// Reads a flag stored either as 0/1 or as true/false. Integer tokens are true when
        /// non-zero, so 2 counts as true; anything else goes through ToObject&lt;bool&gt;. A null
        /// token, a missing key or a value that cannot be converted returns defaultValue instead of
        /// throwing.
        /// </summary>
        private static bool GetBoolValue(JToken token, string path, bool defaultValue = false)
        {
            try
            {
                if (token == null)
                    return defaultValue;

                var value = token[path];
                if (value == null)
                    return defaultValue;

                if (value.Type == JTokenType.Integer)
                    return value.ToObject<int>() != 0;

                return value.ToObject<bool>();
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Returns the value's ToString(). If the token cannot be indexed by name, for example an
        /// array, the indexer throws and defaultValue is returned. A key that is present with JSON
        /// null is not treated as missing: its text is empty, so callers get "" instead of the
        /// default, and HexToWdColor turns that into wdColorAutomatic.
        /// </summary>
        private static string GetStringValue(JToken token, string path, string defaultValue = "")
        {
            try
            {
                if (token == null)
                    return defaultValue;

                var value = token[path];
                if (value == null)
                    return defaultValue;

                return value.ToString();
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Used for mainBorders, where the default -1 stands for an absent key and makes callers
        /// fall back to the flag-based border settings. Any conversion failure also returns the
        /// default.
        /// </summary>
        private static int GetIntValue(JToken token, string path, int defaultValue = 0)
        {
            try
            {
                if (token == null)
                    return defaultValue;

                var value = token[path];
                if (value == null)
                    return defaultValue;

                return value.ToObject<int>();
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Holds the header and data regions as Word's 1-based row and column numbers, inclusive at
        /// both ends, plus Row objects for the header rows. ApplyAdvancedTableStyles may move
        /// DataStartRow and clear HasHeader after detection, so the values describe the regions as
        /// they will be styled.
        /// </summary>
        private class WordHeaderInfo
        {
            public Row HeaderRow { get; set; }
            public int HeaderStartRow { get; set; }
            public int HeaderEndRow { get; set; }
            public int DataStartRow { get; set; }
            public int DataEndRow { get; set; }
            public int StartColumn { get; set; }
            public int EndColumn { get; set; }
            public bool HasHeader { get; set; }
            public List<Row> HeaderRows { get; set; } = new List<Row>();
        }
    }
}
