/*
 * Beautifies a PowerPoint table from a JSON style configuration, and serves a web-view panel and
 * no-UI callers that list, favorite, apply, save and import such styles. The entry points (the
 * NoUi methods, ApplyStyleById and the handlers reached through HandleWebMessage) resolve the
 * active window's current slide and pick a table with GetSelectedTableShape. They then hand the
 * COM work to PptStaHandler. ApplyStyleToTable hides the repaint behind a PNG snapshot and a
 * redraw guard. ApplyStyleToTableDirectly then runs a fixed order: detect header rows, clear
 * borders, draw borders, fill the header, fill data rows, style the total row, and finally align
 * and format columns by kind. ExtractStyleFromPptTable reads fills, fonts and borders from sample
 * cells into the same keys the apply path reads, and the panel handlers reply both through
 * SendSafeMessage and through the returned JToken.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Miravik.Mix;
using Miravik.Mix.Common;
using Miravik.Common;
using Miravik.Mix.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static Microsoft.Office.Interop.PowerPoint.PpSelectionType;

namespace Miravik.PowerPoint.Component
{
    /// <summary>
    /// Every member is static, so calls from the panel and from no-UI callers all act on whatever
    /// table GetSelectedTableShape finds in the active PowerPoint window at that moment. The only
    /// mutable static state is _currentForm, which holds the most recently built panel.
    /// </summary>
    public class OneClickBeautification
    {
        /// <summary>
        /// Row and column bounds built by DetectTableHeader and read by every styling step, all
        /// 1-based like Table.Cell. StartColumn and EndColumn always span the whole table.
        /// HeaderStartRow and HeaderEndRow stay 0 when the style has no header. DataStartRow to
        /// DataEndRow is the range that the data fill, zebra stripes, total row and column
        /// formatting use, and it is empty when DataStartRow exceeds DataEndRow.
        /// </summary>
        private class PowerPointHeaderInfo
        {
            public int HeaderStartRow { get; set; }
            public int HeaderEndRow { get; set; }
            public int DataStartRow { get; set; }
            public int DataEndRow { get; set; }
            public int StartColumn { get; set; }
            public int EndColumn { get; set; }
            public bool HasHeader { get; set; }
        }

        private static Miravik.Mix.WebViewUserControl _currentForm = null;

        /// <summary>
        /// Wraps BeautificationTableApiHandler.LoadStyles for callers without the panel and returns
        /// a JSON string with success, message and data. A non-positive page index or size is
        /// replaced before sending, and so is a blank codeType: pageIndex 0, pageSize -5 and
        /// codeType "  " are sent as 1, 999 and "ppt". Exceptions are logged and become a
        /// success=false string that has no data key at all.
        /// </summary>
        public static string LoadStylesNoUi(int pageIndex = 1, int pageSize = 999, string ids = null, string appliesTo = null, string keyword = null, bool? isEnabled = null, string codeType = "ppt")
        {
            try
            {
                var result = Miravik.Mix.Common.BeautificationTableApiHandler.LoadStyles(new Miravik.Mix.Common.BeautificationTableApiHandler.LoadStylesRequest
                {
                    PageIndex = pageIndex <= 0 ? 1 : pageIndex,
                    PageSize = pageSize <= 0 ? 999 : pageSize,
                    Ids = ids,
                    AppliesTo = appliesTo,
                    Keyword = keyword,
                    IsEnabled = isEnabled,
                    CodeType = string.IsNullOrWhiteSpace(codeType) ? "ppt" : codeType
                });

                // A null result.Data becomes an explicit JSON null, so on the normal path the data
                // key is always present. A null message becomes an empty string, so callers can
                // read both keys without checking for their presence.
                return new JObject
                {
                    ["success"] = result.Success,
                    ["message"] = result.Message ?? "",
                    ["data"] = result.Data == null ? JValue.CreateNull() : JToken.FromObject(result.Data)
                }.ToString();
            }
            catch (Exception ex)
            {
                Miravik.Common.LogHelper.Error("无 UI 加载表格美化样式失败", ex);
                return new JObject
                {
                    ["success"] = false,
                    ["message"] = ex.Message
                }.ToString();
            }
        }

        /// <summary>
        /// Returns the favorite style IDs as a JSON string. favoriteIds is always an array: it is
        /// empty when the handler returns no list and also when the call throws, so a caller can
        /// iterate it without a null check.
        /// </summary>
        public static string LoadFavoritesNoUi()
        {
            try
            {
                var result = Miravik.Mix.Common.BeautificationTableApiHandler.LoadFavorites(null);
                return new JObject
                {
                    ["success"] = result.Success,
                    ["message"] = result.Message ?? "",
                    ["favoriteIds"] = JToken.FromObject(result.FavoriteIds ?? new List<long>())
                }.ToString();
            }
            catch (Exception ex)
            {
                Miravik.Common.LogHelper.Error("无 UI 加载表格美化收藏失败", ex);
                return new JObject
                {
                    ["success"] = false,
                    ["message"] = ex.Message,
                    ["favoriteIds"] = new JArray()
                }.ToString();
            }
        }

        /// <summary>
        /// Passes styleId and the wanted state straight to ToggleFavorite. On success the reply
        /// lists the favorite IDs the handler reports after the change, or an empty array when it
        /// reports none. On an exception the reply has only success and message, with no
        /// favoriteIds key.
        /// </summary>
        public static string ToggleFavoriteNoUi(long styleId, bool isFavorited)
        {
            try
            {
                var result = Miravik.Mix.Common.BeautificationTableApiHandler.ToggleFavorite(styleId, isFavorited, null);
                return new JObject
                {
                    ["success"] = result.Success,
                    ["message"] = result.Message ?? "",
                    ["favoriteIds"] = JToken.FromObject(result.FavoriteIds ?? new List<long>())
                }.ToString();
            }
            catch (Exception ex)
            {
                Miravik.Common.LogHelper.Error("无 UI 切换表格美化收藏失败", ex);
                return new JObject
                {
                    ["success"] = false,
                    ["message"] = ex.Message
                }.ToString();
            }
        }

        /// <summary>
        /// Checks, in order, the application and presentation, a non-blank layout type, the active
        /// window, the current slide, a table shape and the layout name. It returns the first
        /// failing message as plain text, so the table is changed only if every check passes. The
        /// name is trimmed and lower-cased before the whitelist check, so " Medium " is accepted
        /// and applied as "medium".
        /// </summary>
        public static string ApplyLayoutNoUi(string layoutType)
        {
            try
            {
                var app = PptStaHandler.Instance.GetApplication();
                if (app == null || app.ActivePresentation == null)
                {
                    return "PowerPoint应用程序未初始化。";
                }

                if (string.IsNullOrWhiteSpace(layoutType))
                {
                    return "布局类型不能为空。";
                }

                var window = app.ActiveWindow;
                if (window == null || window.View == null)
                {
                    return "没有活动窗口。";
                }

                var slide = (Microsoft.Office.Interop.PowerPoint.Slide)window.View.Slide;
                if (slide == null)
                {
                    return "没有当前幻灯片。";
                }

                // GetSelectedTableShape falls back to the first table on the slide when the
                // selection is not a table, so with nothing selected the first table on the slide
                // is the one changed.
                var tableShape = GetSelectedTableShape(app, slide);
                if (tableShape == null || tableShape.Table == null)
                {
                    return "请先选择要调整的表格。";
                }

                string normalized = layoutType.Trim().ToLower();
                if (normalized != "compact" && normalized != "medium" && normalized != "loose")
                {
                    return "布局类型无效：仅支持 compact / medium / loose。";
                }

                // InvokeOnSTA is called synchronously, and the success text is built only after it
                // returns. An exception raised by ApplyTableLayout and carried back here lands in
                // the catch and yields the failure text instead.
                PptStaHandler.Instance.InvokeOnSTA(() =>
                {
                    ApplyTableLayout(tableShape.Table, normalized);
                });

                // Only the three whitelisted values reach this point, so the mapping needs no
                // default beyond the last branch.
                string name = normalized == "compact" ? "紧凑" : normalized == "medium" ? "适中" : "宽松";
                return $"布局应用成功：{name}。";
            }
            catch (Exception ex)
            {
                LogHelper.Error("无 UI 应用表格布局失败", ex);
                return "应用布局失败：" + ex.Message;
            }
        }

        /// <summary>
        /// 按样式配置美化当前选中的表格（供无 UI 调用）
        /// </summary>
        public static string ApplyStyleNoUi(JToken styleConfig)
        {
            try
            {
                // Same order of checks as ApplyLayoutNoUi. Each one returns plain text instead of
                // throwing, so a caller gets a readable reason and no exception.
                var app = PptStaHandler.Instance.GetApplication();
                if (app == null || app.ActivePresentation == null)
                {
                    return "PowerPoint应用程序未初始化。";
                }

                if (styleConfig == null)
                {
                    return "样式配置不能为空。";
                }

                var window = app.ActiveWindow;
                if (window == null || window.View == null)
                {
                    return "没有活动窗口。";
                }

                var slide = (Microsoft.Office.Interop.PowerPoint.Slide)window.View.Slide;
                if (slide == null)
                {
                    return "没有当前幻灯片。";
                }

                var tableShape = GetSelectedTableShape(app, slide);
                if (tableShape == null)
                {
                    return "请先选择要美化的表格。";
                }

                var table = tableShape.Table;
                if (table == null)
                {
                    return "无法获取表格对象。";
                }

                // The async STA call is blocked on with GetAwaiter().GetResult(). This method
                // therefore returns only after styling finishes, and an exception from
                // ApplyStyleToTable is rethrown here as itself, not wrapped in an
                // AggregateException, so the catch builds the failure text from its own message.
                PptStaHandler.Instance.InvokeOnSTAAsync(() =>
                {
                    ApplyStyleToTable(table, styleConfig, tableShape);
                }).GetAwaiter().GetResult();

                return "表格美化完成。";
            }
            catch (Exception ex)
            {
                LogHelper.Error("无 UI 应用表格样式失败", ex);
                return "表格美化失败：" + ex.Message;
            }
        }

        /// <summary>
        /// Builds the web-view panel from PublishHtml/OneClickBeautification.html under the
        /// application base directory and routes every message from the page to HandleWebMessage.
        /// If construction throws, it logs the error, shows it to the user and returns null, so
        /// callers must handle a null control.
        /// </summary>
        internal static System.Windows.Forms.UserControl GetOneClickBeautification()
        {
            try
            {
                // Blocks the calling thread for 100 ms before the path is built and the control is
                // created.
                System.Threading.Thread.Sleep(100);
                // Path.Combine gives a local file path, and Uri.AbsoluteUri turns it into a file
                // URI string, which is what the WebViewUserControl constructor receives here.
                string htmlPath = new Uri(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PublishHtml", "OneClickBeautification.html")).AbsoluteUri;

                Miravik.Mix.WebViewUserControl form = new Miravik.Mix.WebViewUserControl(htmlPath);
                // Each call replaces the stored panel with the new one, so only the latest panel
                // is kept in the static field.
                _currentForm = form;

                // The callback returns one JToken reply for each request. The handlers also push
                // their own named messages through SendSafeMessage, so the page receives each
                // result twice, once as the reply and once as a message.
                form.RegisterHandler(async (action, payload, id) =>
                {
                    try
                    {
                        var response = await HandleWebMessage(action, payload, id, form);
                        return response;
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error($"一键美化操作失败: {ex.Message}", ex);
                        // An exception that escapes a handler, such as the unknown-action
                        // exception, is pushed to the page as ApplyStyleResponse whatever the
                        // action was. A matching failure JToken is also returned to the caller.
                        form.SendSafeMessage("ApplyStyleResponse", new { success = false, message = ex.Message });
                        return JToken.FromObject(new { success = false, message = ex.Message });
                    }
                });

                return form;
            }
            catch (Exception ex)
            {
                LogHelper.Error($"创建一键美化工具失败: {ex.Message}", ex);
                InfoBox.ShowError($"创建一键美化工具失败：{ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Dispatches on the exact action string, so names are case-sensitive and "loadstyles"
        /// falls to the default branch. Each handler gets the payload and the panel. An unknown
        /// action throws, and the RegisterHandler callback turns that into a failure reply.
        /// </summary>
        private static async Task<JToken> HandleWebMessage(string action, JToken payload, string id, Miravik.Mix.WebViewUserControl form)
        {
            switch (action)
            {
                case "LoadStyles":
                    return await HandleLoadStyles(payload, form);
                case "ApplyStyle":
                    return await HandleApplyStyle(payload, form);
                case "ImportStyle":
                    return await HandleImportStyle(payload, form);
                // 个人样式操作
                case "SaveLocalStyle":
                    return await HandleSaveLocalStyle(payload, form);
                case "LoadLocalStyles":
                    return await HandleLoadLocalStyles(payload, form);
                case "DeleteLocalStyle":
                    return await HandleDeleteLocalStyle(payload, form);
                case "LoadFavorites":
                    return await HandleLoadFavorites(payload, form);
                case "ToggleFavorite":
                    return await HandleToggleFavorite(payload, form);
                case "ApplyLayout":
                    return await HandleApplyLayout(payload, form);
                default:
                    throw new Exception("未知操作: " + action);
            }
        }

        /// <summary>
        /// Builds the request from payload fields with the same defaults as LoadStylesNoUi: page 1,
        /// size 999 and codeType "ppt". It also checks the login session before and after the
        /// network call. Because the token read before the request is checked again afterwards, a
        /// result that arrives after a logout or account switch is dropped, and the
        /// UnauthorizedAccessException becomes a failure reply.
        /// </summary>
        private static async Task<JToken> HandleLoadStyles(JToken payload, Miravik.Mix.WebViewUserControl form)
        {
            try
            {
                // A missing key gives null and so the default. A value that cannot be converted,
                // such as "abc" for pageIndex, throws inside ToObject and ends in the catch as a
                // failure reply.
                var request = new Miravik.Mix.Common.BeautificationTableApiHandler.LoadStylesRequest
                {
                    PageIndex = payload?["pageIndex"]?.ToObject<int>() ?? 1,
                    PageSize = payload?["pageSize"]?.ToObject<int>() ?? 999,
                    Ids = payload?["ids"]?.ToString(),
                    AppliesTo = payload?["appliesTo"]?.ToString(),
                    Keyword = payload?["keyword"]?.ToString(),
                    IsEnabled = payload?["isEnabled"]?.ToObject<bool?>(),
                    CodeType = payload?["codeType"]?.ToString() ?? "ppt"
                };

                // The product key, the current user id (0 when no user is set) and the stored
                // session token form the snapshot that both IsCurrentStyleSession checks compare
                // against.
                var product = License.License.productKey;
                int expectedUserId = License.UserSession.CurrentUser?.Id ?? 0;
                var initialToken = License.SecureStorage.LoadSession(product).Token;
                if (!Miravik.Mix.Common.BeautificationTableApiHandler.IsCurrentStyleSession(product, expectedUserId, initialToken))
                {
                    throw new UnauthorizedAccessException("当前登录不可用，请重新登录后重试。");
                }

                // The request runs on a thread-pool thread through Task.Run with the same product
                // and user id, so this handler awaits it instead of blocking while it runs.
                var result = await Task.Run(() => Miravik.Mix.Common.BeautificationTableApiHandler.LoadStyles(request, product, expectedUserId));
                if (!Miravik.Mix.Common.BeautificationTableApiHandler.IsCurrentStyleSession(product, expectedUserId, initialToken))
                {
                    throw new UnauthorizedAccessException("登录状态已改变，请重新加载样式。");
                }

                // requestId is echoed back unchanged so the page can pair the reply with its
                // request. isDataMaintainer is the same flag HandleImportStyle checks before
                // allowing an upload.
                var response = new { success = result.Success, data = result.Data, message = result.Message, requestId = payload?["requestId"], isDataMaintainer = License.UserSession.IsDataMaintainer };
                form.SendSafeMessage("StylesLoaded", response);
                return JToken.FromObject(response);
            }
            catch (Exception ex)
            {
                LogHelper.Error($"加载样式列表失败: {ex.Message}", ex);
                // The (object)null cast gives the anonymous type's data member a type, because a
                // bare null literal cannot set an anonymous member's type. The failure reply
                // therefore has the same keys as the success reply.
                var response = new { success = false, message = ex.Message, requestId = payload?["requestId"], data = (object)null, isDataMaintainer = License.UserSession.IsDataMaintainer };
                form.SendSafeMessage("StylesLoaded", response);
                return JToken.FromObject(response);
            }
        }

        /// <summary>
        /// Runs the same checks as ApplyStyleNoUi, but each failure throws so that one catch sends
        /// a single ApplyStyleResponse with success=false. On success the page gets
        /// ApplyStyleResponse with success=true after the info box is shown.
        /// </summary>
        private static async Task<JToken> HandleApplyStyle(JToken payload, Miravik.Mix.WebViewUserControl form)
        {
            try
            {
                LogHelper.Info("=== ApplyStyle 开始处理 ===");

                var app = PptStaHandler.Instance.GetApplication();
                if (app == null || app.ActivePresentation == null)
                {
                    throw new Exception("PowerPoint应用程序未初始化");
                }

                var styleConfig = payload["styleConfig"];
                if (styleConfig == null)
                {
                    throw new Exception("样式配置不能为空");
                }

                var window = app.ActiveWindow;
                if (window == null || window.View == null)
                {
                    throw new Exception("没有活动窗口");
                }

                var slide = (Microsoft.Office.Interop.PowerPoint.Slide)window.View.Slide;
                if (slide == null)
                {
                    throw new Exception("没有当前幻灯片");
                }

                var tableShape = GetSelectedTableShape(app, slide);
                if (tableShape == null)
                {
                    throw new Exception("请先选择要美化的表格");
                }

                var table = tableShape.Table;
                if (table == null)
                {
                    throw new Exception("无法获取表格对象");
                }

                // Awaited, so the info box and the success reply come only after the styling
                // delegate has completed. An exception from it propagates into the catch below.
                await PptStaHandler.Instance.InvokeOnSTAAsync(() =>
                {
                    ApplyStyleToTable(table, styleConfig, tableShape);
                });

                InfoBox.ShowInfo("表格美化完成！");
                var response = new { success = true, message = "样式应用成功" };
                form.SendSafeMessage("ApplyStyleResponse", response);
                return JToken.FromObject(response);
            }
            catch (Exception ex)
            {
                LogHelper.Error($"应用样式失败: {ex.Message}", ex);
                var response = new { success = false, message = ex.Message };
                form.SendSafeMessage("ApplyStyleResponse", response);
                return JToken.FromObject(response);
            }
        }

        /// <summary>
        /// Runs the favorite lookup synchronously inside the async method. Its reply goes out as
        /// FavoriteUpdated, the same message name HandleToggleFavorite uses. On failure favoriteIds
        /// is an empty list, not null.
        /// </summary>
        private static async Task<JToken> HandleLoadFavorites(JToken payload, Miravik.Mix.WebViewUserControl form)
        {
            try
            {
                var result = Miravik.Mix.Common.BeautificationTableApiHandler.LoadFavorites(null);
                var response = new
                {
                    success = result.Success,
                    favoriteIds = result.FavoriteIds,
                    message = result.Message
                };
                form.SendSafeMessage("FavoriteUpdated", response);
                return JToken.FromObject(response);
            }
            catch (Exception ex)
            {
                LogHelper.Error($"加载收藏列表失败: {ex.Message}", ex);
                var response = new
                {
                    success = false,
                    favoriteIds = new List<long>(),
                    message = ex.Message
                };
                form.SendSafeMessage("FavoriteUpdated", response);
                return JToken.FromObject(response);
            }
        }

        /// <summary>
        /// Rejects a missing or zero styleId before calling the API. A value that cannot be
        /// converted to long throws inside ToObject and is reported through the same catch. Both
        /// outcomes are sent as FavoriteUpdated, and the failure form has no favoriteIds key.
        /// </summary>
        private static async Task<JToken> HandleToggleFavorite(JToken payload, Miravik.Mix.WebViewUserControl form)
        {
            try
            {
                long styleId = payload?["styleId"]?.ToObject<long>() ?? 0;
                // isFavorited may come as a JSON boolean or as an integer. GetBoolValue reads 1 as
                // true and 0 as false, and reads a missing or unconvertible value as false, which
                // requests removal.
                bool isFavorited = GetBoolValue(payload, "isFavorited", false);

                if (styleId == 0)
                {
                    throw new Exception("样式ID不能为空");
                }
                var result = Miravik.Mix.Common.BeautificationTableApiHandler.ToggleFavorite(styleId, isFavorited, null);
                var response = new
                {
                    success = result.Success,
                    favoriteIds = result.FavoriteIds,
                    message = result.Message
                };
                form.SendSafeMessage("FavoriteUpdated", response);
                return JToken.FromObject(response);
            }
            catch (Exception ex)
            {
                LogHelper.Error($"切换收藏状态失败: {ex.Message}", ex);
                var response = new
                {
                    success = false,
                    message = ex.Message
                };
                form.SendSafeMessage("FavoriteUpdated", response);
                return JToken.FromObject(response);
            }
        }

        /// <summary>
        /// Runs the same check chain as HandleApplyStyle. layoutType is passed on as received.
        /// ApplyTableLayout lower-cases it for its switch and throws on any other name, and that
        /// exception comes back here as an ApplyLayoutResponse failure.
        /// </summary>
        private static async Task<JToken> HandleApplyLayout(JToken payload, Miravik.Mix.WebViewUserControl form)
        {
            try
            {
                LogHelper.Info("=== ApplyLayout 开始处理 ===");

                var app = PptStaHandler.Instance.GetApplication();
                if (app == null || app.ActivePresentation == null)
                {
                    throw new Exception("PowerPoint应用程序未初始化");
                }

                var layoutType = payload?["layoutType"]?.ToString() ?? "";
                if (string.IsNullOrEmpty(layoutType))
                {
                    throw new Exception("布局类型不能为空");
                }

                var window = app.ActiveWindow;
                if (window == null || window.View == null)
                {
                    throw new Exception("没有活动窗口");
                }

                var slide = (Microsoft.Office.Interop.PowerPoint.Slide)window.View.Slide;
                if (slide == null)
                {
                    throw new Exception("没有当前幻灯片");
                }

                var tableShape = GetSelectedTableShape(app, slide);
                if (tableShape == null)
                {
                    throw new Exception("请先选择要调整的表格");
                }

                var table = tableShape.Table;
                if (table == null)
                {
                    throw new Exception("无法获取表格对象");
                }

                await PptStaHandler.Instance.InvokeOnSTAAsync(() =>
                {
                    ApplyTableLayout(table, layoutType);
                });

                string layoutName = layoutType == "compact" ? "紧凑" : layoutType == "medium" ? "适中" : "宽松";
                InfoBox.ShowInfo($"表格已设置为{layoutName}布局！");
                var response = new { success = true, message = $"布局应用成功：{layoutName}" };
                form.SendSafeMessage("ApplyLayoutResponse", response);
                return JToken.FromObject(response);
            }
            catch (Exception ex)
            {
                LogHelper.Error($"应用布局失败: {ex.Message}", ex);
                var response = new { success = false, message = ex.Message };
                form.SendSafeMessage("ApplyLayoutResponse", response);
                return JToken.FromObject(response);
            }
        }

        /// <summary>
        /// Returns the first shape of the current shape selection if it holds a table. Otherwise it
        /// returns the first table shape on the slide in Shapes order, or null if there is none.
        /// Only shapeRange[1] is inspected, so with several shapes selected and a non-table first,
        /// the slide's first table is used. Any COM error is logged and gives null, so callers need
        /// only a null check.
        /// </summary>
        private static Microsoft.Office.Interop.PowerPoint.Shape GetSelectedTableShape(
            Microsoft.Office.Interop.PowerPoint.Application app,
            Microsoft.Office.Interop.PowerPoint.Slide slide)
        {
            try
            {
                var selection = app.ActiveWindow.Selection;

                // 🔥 优先尝试获取选中的形状（只检查状态，不切换视图，不影响菜单）
                if (selection.Type == Microsoft.Office.Interop.PowerPoint.PpSelectionType.ppSelectionShapes)
                {
                    // The shape range is used only when PowerPointSelectionGuard reports success.
                    // On failure control falls through to the slide scan below.
                    if (Miravik.PowerPoint.Common.PowerPointSelectionGuard.TryGetShapeRange(selection, out var shapeRange))
                    {
                        var selectedShape = shapeRange[1];
                        // HasTable is an MsoTriState, and msoTrue has the value -1, so the integer
                        // cast is compared against -1.
                        if ((int)selectedShape.HasTable == -1)
                        {
                            return selectedShape;
                        }
                    }
                }

                // 未选中表格时，回退为当前幻灯片上的第一个表格
                foreach (Microsoft.Office.Interop.PowerPoint.Shape shape in slide.Shapes)
                {
                    if ((int)shape.HasTable == -1)
                    {
                        return shape;
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"获取选中表格失败: {ex.Message}", ex);
            }

            return null;
        }

        /// <summary>
        /// 通过styleId应用样式（供QuickAccess调用）
        /// </summary>
        public static bool ApplyStyleById(Microsoft.Office.Interop.PowerPoint.Table table, long styleId)
        {
            try
            {
                if (table == null)
                {
                    LogHelper.Error("表格对象不能为空");
                    return false;
                }

                // 获取样式配置
                if (styleId <= 0)
                {
                    LogHelper.Error("样式ID无效");
                    return false;
                }

                // 从样式列表中获取样式（使用BeautificationTableApiHandler）
                var result = Miravik.Mix.Common.BeautificationTableApiHandler.LoadStyles(new Miravik.Mix.Common.BeautificationTableApiHandler.LoadStylesRequest
                {
                    PageIndex = 1,
                    PageSize = 999,
                    Ids = styleId.ToString(),
                    CodeType = "ppt"
                });

                // The LoadStyles request above asks for one style by passing styleId as the Ids
                // filter on page 1. A failed call or an empty payload ends with false and a log
                // entry, and the table is never touched.
                if (!result.Success || result.Data == null)
                {
                    LogHelper.Error($"获取样式配置失败: {result.Message}");
                    return false;
                }

                // 解析返回的数据（可能是JArray或JObject包含data字段）
                JToken styleToken = null;
                var dataObj = result.Data;
                
                // Two payload shapes are accepted. One is an object whose data field is either an
                // array, whose first element is used, or a single object. The other is a bare
                // array, whose first element is used. For example {"data":[{"jsonContent":"..."}]}
                // yields that first element. An empty array in either place leaves styleToken
                // null.
                if (dataObj is JObject dataObject && dataObject["data"] != null)
                {
                    var styles = dataObject["data"];
                    if (styles is JArray arr && arr.Count > 0)
                    {
                        styleToken = arr[0];
                    }
                    else if (styles is JObject obj)
                    {
                        styleToken = obj;
                    }
                }
                else if (dataObj is JArray arr && arr.Count > 0)
                {
                    styleToken = arr[0];
                }

                if (styleToken == null)
                {
                    LogHelper.Error("未找到样式配置数据");
                    return false;
                }

                // 解析jsonContent获取样式配置
                string jsonContent = styleToken["jsonContent"]?.ToString();
                if (string.IsNullOrWhiteSpace(jsonContent))
                {
                    LogHelper.Error("样式配置JSON内容为空");
                    return false;
                }

                // jsonContent holds the style configuration as JSON text. Malformed text makes
                // JToken.Parse throw, and the outer catch logs it and returns false.
                var styleConfig = JToken.Parse(jsonContent);

                // 获取表格所在的shape（用于截图覆盖层）
                Microsoft.Office.Interop.PowerPoint.Shape tableShape = null;
                // The search looks only at top-level shapes on the active view's slide and matches
                // the table with ==. If nothing matches or the lookup throws, tableShape stays
                // null and ApplyStyleToTable styles the table without the snapshot overlay.
                try
                {
                    var app = PptStaHandler.Instance.GetApplication();
                    if (app != null && app.ActiveWindow != null && app.ActiveWindow.View != null)
                    {
                        var slide = (Microsoft.Office.Interop.PowerPoint.Slide)app.ActiveWindow.View.Slide;
                        if (slide != null)
                        {
                            // 查找包含此table的shape
                            foreach (Microsoft.Office.Interop.PowerPoint.Shape shape in slide.Shapes)
                            {
                                if ((int)shape.HasTable == -1 && shape.Table == table)
                                {
                                    tableShape = shape;
                                    break;
                                }
                            }
                        }
                    }
                }
                catch
                {
                    // 忽略错误，使用传统方式应用样式
                }

                // 应用样式（在STA线程中执行）
                PptStaHandler.Instance.InvokeOnSTA(() =>
                {
                    ApplyStyleToTable(table, styleConfig, tableShape);
                });

                // Returns true once the synchronous InvokeOnSTA call has returned. Most styling
                // sub-steps catch and log their own per-cell errors, so true does not mean every
                // cell took the style.
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Error($"应用样式失败: {ex.Message}", ex);
                return false;
            }
        }

        /// <summary>
        /// 按样式ID美化当前选中的表格（供无 UI 调用）
        /// </summary>
        public static string ApplyStyleByIdToSelectedTableNoUi(long styleId)
        {
            try
            {
                var app = PptStaHandler.Instance.GetApplication();
                if (app == null || app.ActivePresentation == null)
                {
                    return "PowerPoint应用程序未初始化。";
                }

                if (styleId <= 0)
                {
                    return "样式ID无效。";
                }

                var window = app.ActiveWindow;
                if (window == null || window.View == null)
                {
                    return "没有活动窗口。";
                }

                var slide = (Microsoft.Office.Interop.PowerPoint.Slide)window.View.Slide;
                if (slide == null)
                {
                    return "没有当前幻灯片。";
                }

                // The selected or fallback table's Table object is what ApplyStyleById receives.
                // ApplyStyleById then fetches the style by id and searches the slide for the shape
                // again so that it can draw the overlay.
                var tableShape = GetSelectedTableShape(app, slide);
                if (tableShape == null || tableShape.Table == null)
                {
                    return "请先选择要美化的表格。";
                }

                // ApplyStyleById logs its own specific reason when it fails. Here every failure is
                // reported with one generic message, and the details are only in the log.
                bool ok = ApplyStyleById(tableShape.Table, styleId);
                return ok ? "表格美化完成。" : "表格美化失败：样式应用失败。";
            }
            catch (Exception ex)
            {
                LogHelper.Error("无 UI 按样式ID美化表格失败", ex);
                return "表格美化失败：" + ex.Message;
            }
        }

        /// <summary>
        /// Hides the cell-by-cell repaint. It gets a window handle for OfficeRedrawGuard, exports
        /// the table shape to a temporary PNG at twice its point size, places that picture over the
        /// table and hides the table. It then styles the table and, in finally, shows it again,
        /// deletes the picture and deletes the file. Each preparation step degrades on failure: no
        /// handle means no redraw freeze, and no overlay means styling in view. Errors from the
        /// styling itself are logged and rethrown.
        /// </summary>
        private static void ApplyStyleToTable(Microsoft.Office.Interop.PowerPoint.Table table, JToken styleConfig, Microsoft.Office.Interop.PowerPoint.Shape tableShape = null)
        {
            try
            {
                // 获取PowerPoint窗口句柄，用于冻结窗口重绘
                IntPtr powerPointHwnd = IntPtr.Zero;
                try
                {
                    var app = PptStaHandler.Instance?.GetApplication();
                    if (app != null)
                    {
                        try
                        {
                            // The active window's HWND is tried first and the application's HWND
                            // second. If both throw, the handle stays IntPtr.Zero and is passed
                            // unchanged to OfficeRedrawGuard.
                            powerPointHwnd = new IntPtr(app.ActiveWindow.HWND);
                        }
                        catch
                        {
                            try
                            {
                                powerPointHwnd = new IntPtr(app.HWND);
                            }
                            catch
                            {
                                // 无法检测窗口句柄，继续执行但不冻结重绘
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Warn("获取 PPT HWND 失败，降级为不冻结窗口重绘: " + ex.Message);
                }

                // 创建一个 Picture 覆盖层来防止截屏时看到分格涂色的过程
                string tempImagePath = null;
                Microsoft.Office.Interop.PowerPoint.Shape pictureOverlay = null;
                // Set only when this method itself hid the table, so finally never makes visible a
                // table that was already hidden before styling began.
                bool tableShapeWasVisible = false;
                try
                {
                    // 如果有 tableShape，先截图并创建一个 Picture 覆盖层
                    if (tableShape != null)
                    {
                        try
                        {
                            // 找到 tableShape 的父 slide
                            Microsoft.Office.Interop.PowerPoint.Slide parentSlide = null;
                            try
                            {
                                // The shape's Parent is tried first. When that is not a Slide or
                                // cannot be read, the active view's slide is used as the place to
                                // add the picture.
                                parentSlide = tableShape.Parent as Microsoft.Office.Interop.PowerPoint.Slide;
                            }
                            catch { }
                            if (parentSlide == null)
                            {
                                try
                                {
                                    var app0 = PptStaHandler.Instance?.GetApplication();
                                    parentSlide = app0?.ActiveWindow?.View?.Slide as Microsoft.Office.Interop.PowerPoint.Slide;
                                }
                                catch { }
                            }

                            // Without a parent slide there is nowhere to add the picture. A shape
                            // without positive width and height is not exported, and the styling
                            // below still runs without the overlay.
                            if (parentSlide != null
                                && tableShape.Width > 0 && tableShape.Height > 0)
                            {
                                // The GUID in the file name gives each run its own temp file, so
                                // repeated runs never overwrite each other's snapshot.
                                tempImagePath = Path.Combine(Path.GetTempPath(), "miravik_pptbeauty_" + Guid.NewGuid().ToString("N") + ".png");

                                // 导出 tableShape 为 PNG，分辨率放大到 2 倍避免模糊
                                int width = (int)Math.Ceiling(tableShape.Width * 2);
                                int height = (int)Math.Ceiling(tableShape.Height * 2);
                                // The export size is the point size doubled and rounded up. For
                                // example, a 300.2 x 120 pt shape is exported at 601 x 240 because
                                // Ceiling(600.4) is 601 and 240 stays 240.
                                tableShape.Export(tempImagePath,
                                    Microsoft.Office.Interop.PowerPoint.PpShapeFormat.ppShapeFormatPNG,
                                    width, height,
                                    Microsoft.Office.Interop.PowerPoint.PpExportMode.ppRelativeToSlide);

                                // The picture is added only if Export actually left a file on
                                // disk; otherwise the styling runs with the table in view.
                                if (File.Exists(tempImagePath))
                                {
                                    // LinkToFile is msoFalse and SaveWithDocument is msoTrue, so
                                    // the picture is embedded and the temp file can be deleted
                                    // afterwards. The picture takes the table's exact left, top,
                                    // width and height so it covers the table.
                                    pictureOverlay = parentSlide.Shapes.AddPicture(
                                        tempImagePath,
                                        Microsoft.Office.Core.MsoTriState.msoFalse,
                                        Microsoft.Office.Core.MsoTriState.msoTrue,
                                        tableShape.Left,
                                        tableShape.Top,
                                        tableShape.Width,
                                        tableShape.Height);

                                    if (pictureOverlay != null)
                                    {
                                        // 将截图层置于最上层
                                        try
                                        {
                                            pictureOverlay.ZOrder(Microsoft.Office.Core.MsoZOrderCmd.msoBringToFront);
                                        }
                                        catch { }

                                        // 暂时隐藏 tableShape
                                        try
                                        {
                                            if ((int)tableShape.Visible == -1) // msoTrue = -1
                                            {
                                                tableShape.Visible = Microsoft.Office.Core.MsoTriState.msoFalse;
                                                tableShapeWasVisible = true;
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            LogHelper.Warn("PPT 隐藏 tableShape 失败：" + ex.Message);
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Warn("PPT 截图覆盖准备失败，降级为直接应用（可能看到逐格刷新）: " + ex.Message);
                            pictureOverlay = null;
                            tableShapeWasVisible = false;
                        }
                    }

                    // 使用 using 确保无论成功失败都会解冻窗口
                    using (new Miravik.Mix.Common.OfficeRedrawGuard(powerPointHwnd))
                    {
                        // The table is styled while hidden behind the picture. The guard is
                        // disposed when this using block ends, before the finally block below, so
                        // redraw resumes before the table is shown again and the overlay is
                        // removed.
                        ApplyStyleToTableDirectly(table, styleConfig, tableShape);
                    }
                }
                finally
                {
                    // 恢复 tableShape.Visible 再删除覆盖层
                    if (tableShapeWasVisible && tableShape != null)
                    {
                        // Visibility is restored before the overlay is deleted, so there is never
                        // a moment when neither the table nor its picture is shown on the slide.
                        try
                        {
                            tableShape.Visible = Microsoft.Office.Core.MsoTriState.msoTrue;
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error("PPT 恢复 tableShape.Visible 失败：" + ex.Message, ex);
                        }
                    }

                    // 删除 Picture 覆盖层
                    if (pictureOverlay != null)
                    {
                        try
                        {
                            pictureOverlay.Delete();
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Warn("删除 Picture 覆盖层失败：" + ex.Message);
                        }
                    }

                    // 清理临时 PNG 文件
                    if (!string.IsNullOrEmpty(tempImagePath))
                    {
                        try
                        {
                            if (File.Exists(tempImagePath))
                            {
                                // The PNG is removed last, after the embedded picture has been
                                // deleted from the slide.
                                File.Delete(tempImagePath);
                            }
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Warn("删除临时 PNG 文件失败：" + ex.Message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("应用样式到表格失败: " + ex.Message, ex);
                // Rethrown so the caller on the STA side sees the failure. By this point finally
                // has already restored the table and removed the overlay and the file.
                throw;
            }
        }

        /// <summary>
        /// Runs the styling steps in a fixed order. Borders are cleared before new ones are drawn,
        /// so lines from a previous style do not remain. The header fill covers rows that are not
        /// in the data range. The total-row step runs after the data fill because it repaints
        /// DataEndRow, which the data fill has already colored. The column-kind pass runs last
        /// because it rewrites cell text and alignment rather than colors.
        /// </summary>
        private static void ApplyStyleToTableDirectly(Microsoft.Office.Interop.PowerPoint.Table table, JToken styleConfig, Microsoft.Office.Interop.PowerPoint.Shape tableShape = null)
        {
            try
            {
                // headerEnabled accepts 1/0 or true/false. When it is absent or false,
                // DetectTableHeader treats every row as data.
                bool headerEnabled = GetBoolValue(styleConfig, "headerEnabled", false);

                // 识别表头/数据行
                var headerInfo = DetectTableHeader(table, headerEnabled);

                // 🔥 关键修复：如果配置中禁用表头，强制将所有行作为数据行，清空表头检测结果
                // 这样确保样式配置中的样式能正确应用到数据行上
                bool shouldHaveHeader = headerEnabled;
                if (!headerEnabled && headerInfo.HasHeader)
                {
                    // 将检测到的表头行也作为数据行处理
                    headerInfo.DataStartRow = headerInfo.HeaderStartRow;
                    headerInfo.HasHeader = false;
                    // 不需要修改HeaderStartRow和HeaderEndRow，只需要确保DataStartRow包含所有行
                }

                // 1. 清除所有边框
                ClearAllTableBorders(table);

                // 2. 应用边框
                ApplyBorders(table, styleConfig, headerInfo);

                // 3. 应用表头样式
                if (shouldHaveHeader && headerInfo.HasHeader)
                {
                    ApplyHeaderStyle(table, styleConfig, headerInfo);
                }

                // 4. 应用数据样式
                ApplyDataStyle(table, styleConfig, headerInfo);

                // 5. 应用汇总行样式
                if (GetBoolValue(styleConfig, "hasTotalRow", false))
                {
                    ApplyTotalRowStyle(table, styleConfig, headerInfo);
                }

                // Runs whether or not a header was styled. Errors inside it are logged there and
                // never undo the colors and borders already applied.
                TryApplyBeautifulTableAdaptToPptTable(table, styleConfig, headerInfo, tableShape);
            }
            catch (Exception ex)
            {
                LogHelper.Error("直接应用样式到表格失败: " + ex.Message, ex);
                throw;
            }
        }

        /// <summary>
        /// 识别表头和数据行（PowerPoint版本）
        /// </summary>
        private static PowerPointHeaderInfo DetectTableHeader(Microsoft.Office.Interop.PowerPoint.Table table, bool styleHeaderEnabled)
        {
            // Columns always span the whole table. When styleHeaderEnabled is false every row is
            // data. Otherwise the header starts at the first row with any non-blank text and runs
            // over the consecutive rows that contain a merged cell, and data starts on the row
            // after it. For example, with 5 rows where rows 1 and 2 have merges and row 3 has
            // none, the header is rows 1-2 and data is rows 3-5.
            int rowCount = table.Rows.Count;
            int columnCount = table.Columns.Count;
            int startCol = 1;
            int endCol = columnCount;

            var headerInfo = new PowerPointHeaderInfo
            {
                StartColumn = startCol,
                EndColumn = endCol,
                DataStartRow = 1,
                DataEndRow = rowCount
            };

            if (!styleHeaderEnabled)
            {
                headerInfo.HasHeader = false;
                headerInfo.HeaderStartRow = 0;
                headerInfo.HeaderEndRow = 0;
                headerInfo.DataStartRow = 1;
                headerInfo.DataEndRow = rowCount;
                return headerInfo;
            }

            // An empty table keeps HasHeader false and DataEndRow 0, so every data loop runs zero
            // times.
            if (rowCount < 1)
            {
                return headerInfo;
            }

            int firstNonEmpty = PptFindFirstNonEmptyRow(table, startCol, endCol, rowCount);
            int mergeEnd = PptDetectHeaderEndByMerge(table, firstNonEmpty, startCol, endCol, rowCount);
            headerInfo.HasHeader = true;
            headerInfo.HeaderStartRow = firstNonEmpty;
            headerInfo.HeaderEndRow = Math.Min(mergeEnd, rowCount);
            // When the header reaches the last row, as in a one-row table or a table whose only
            // text is in its last row, DataStartRow becomes rowCount + 1 and the data range is
            // empty.
            headerInfo.DataStartRow = headerInfo.HeaderEndRow + 1;
            headerInfo.DataEndRow = rowCount;
            if (headerInfo.DataStartRow > rowCount && rowCount > firstNonEmpty)
            {
                headerInfo.HeaderEndRow = rowCount - 1;
                headerInfo.DataStartRow = rowCount;
                headerInfo.DataEndRow = rowCount;
            }
            return headerInfo;
        }

        /// <summary>
        /// Scans rows from the top, each across colStart to colEnd, and returns the first row that
        /// has any non-blank cell text. An all-blank table returns 1, so the header still starts at
        /// row 1.
        /// </summary>
        private static int PptFindFirstNonEmptyRow(Microsoft.Office.Interop.PowerPoint.Table table, int colStart, int colEnd, int rowMax)
        {
            for (int r = 1; r <= rowMax; r++)
            {
                for (int c = colStart; c <= colEnd; c++)
                {
                    if (!string.IsNullOrWhiteSpace(PptReadCellTextQuick(table, r, c)))
                    {
                        return r;
                    }
                }
            }
            return 1;
        }

        private static int PptEstimateHeaderEndByMergedShapeHeight(Microsoft.Office.Interop.PowerPoint.Table table, int firstRow, int colStart, int colEnd, int rowMax)
        {
            int end = firstRow;
            float rowH = PptGetRowHeightSafe(table, firstRow);
            if (rowH < 1f)
            {
                rowH = 18f;
            }
            for (int c = colStart; c <= colEnd; c++)
            {
                try
                {
                    var shp = table.Cell(firstRow, c).Shape;
                    int span = (int)Math.Ceiling(shp.Height / rowH);
                    if (span < 1) span = 1;
                    span = Math.Min(span, rowMax - firstRow + 1);
                    end = Math.Max(end, firstRow + span - 1);
                }
                catch
                {
                }
            }
            return Math.Min(end, rowMax);
        }

        /// <summary>
        /// Returns 18 pt when the row height cannot be read. This is the same fallback the callers
        /// use for heights under 1 pt, so a row always has a usable height for the ratio tests.
        /// </summary>
        private static float PptGetRowHeightSafe(Microsoft.Office.Interop.PowerPoint.Table table, int row)
        {
            try
            {
                return table.Rows[row].Height;
            }
            catch
            {
                return 18f;
            }
        }

        /// <summary>
        /// 以合并单元格为依据估算表头结束行（业务表头常有合并）。自 firstRow 起最多向下看 maxRows 行，
        /// 遇到无合并的行即停止；首行总是计入表头。
        /// </summary>
        private static int PptDetectHeaderEndByMerge(Microsoft.Office.Interop.PowerPoint.Table table, int firstRow, int colStart, int colEnd, int rowMax, int maxRows = 10)
        {
            int end = firstRow;
            // The scan never goes past rowMax - 1, so the last row is always left outside the
            // merge scan. With firstRow 3, maxRows 10 and a 20-row table it checks rows 3 to 12,
            // and the first row without a merge ends it.
            for (int r = firstRow; r <= Math.Min(rowMax - 1, firstRow + maxRows - 1); r++)
            {
                if (!PptRowHasMerge(table, r, colStart, colEnd))
                {
                    break;
                }
                end = r;
            }

            return end;
        }

        /// <summary>
        /// Finds merges from cell shape sizes, because a merged cell's shape covers its neighbours.
        /// A cell whose shape is more than 1.3 times the row height or the column width counts as
        /// merged. For an 18 pt row, a cell 24 pt tall counts (over 23.4) and one 22 pt tall does
        /// not. A cell that Table.Cell cannot return also counts as merged, while errors reading
        /// sizes are ignored.
        /// </summary>
        private static bool PptRowHasMerge(Microsoft.Office.Interop.PowerPoint.Table table, int row, int colStart, int colEnd)
        {
            float rowH = PptGetRowHeightSafe(table, row);
            if (rowH < 1f)
            {
                rowH = 18f;
            }
            for (int c = colStart; c <= colEnd; c++)
            {
                Microsoft.Office.Interop.PowerPoint.Cell cell;
                try
                {
                    cell = table.Cell(row, c);
                }
                catch
                {
                    return true;
                }
                if (cell?.Shape != null)
                {
                    try
                    {
                        if (cell.Shape.Height > rowH * 1.3f)
                        {
                            return true;
                        }
                        float colW = table.Columns[c].Width;
                        if (colW > 1f && cell.Shape.Width > colW * 1.3f)
                        {
                            return true;
                        }
                    }
                    catch
                    {
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// 多级表头：在合并行之后，沿下方继续延伸，直到出现数值行或整行为空；与 Excel 侧 ExtendHeaderEndByNonNumericRows 规则一致。
        /// </summary>
        private static int PptExtendHeaderEndByNonNumericRows(
            Microsoft.Office.Interop.PowerPoint.Table table,
            int firstRow,
            int mergeEnd,
            int colStart,
            int colEnd,
            int rowMax,
            int maxExtraNonMergeRows)
        {
            int end = Math.Max(firstRow, Math.Min(mergeEnd, rowMax));
            int limit = Math.Min(rowMax, end + maxExtraNonMergeRows);
            for (int r = end + 1; r <= limit; r++)
            {
                if (PptRowIsAllEmpty(table, r, colStart, colEnd) || PptRowIsPredominantlyNumeric(table, r, colStart, colEnd))
                {
                    break;
                }
                end = r;
            }
            return Math.Min(end, rowMax);
        }

        private static bool PptRowIsAllEmpty(Microsoft.Office.Interop.PowerPoint.Table table, int row, int colStart, int colEnd)
        {
            for (int c = colStart; c <= colEnd; c++)
            {
                if (!string.IsNullOrWhiteSpace(PptReadCellTextQuick(table, row, c)))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>以非空单元格为基数，至少一半可解析为数字 → 认为是数据行。</summary>
        private static bool PptRowIsPredominantlyNumeric(Microsoft.Office.Interop.PowerPoint.Table table, int row, int colStart, int colEnd)
        {
            int nonEmpty = 0;
            int numeric = 0;
            for (int c = colStart; c <= colEnd; c++)
            {
                string t = PptReadCellTextQuick(table, row, c);
                if (string.IsNullOrWhiteSpace(t))
                {
                    continue;
                }
                nonEmpty++;
                if (PptTryParseLooseNumber(t, out _))
                {
                    numeric++;
                }
            }
            if (nonEmpty == 0)
            {
                return false;
            }
            return numeric * 2 >= nonEmpty;
        }

        /// <summary>
        /// Reads the trimmed text through TextFrame2 first. It falls back to the legacy TextFrame
        /// when TextFrame2 throws or gives no text object. A missing cell, a missing shape or any
        /// other failure gives an empty string, never null, so callers treat unreadable cells the
        /// same as blank ones.
        /// </summary>
        private static string PptReadCellTextQuick(Microsoft.Office.Interop.PowerPoint.Table table, int row, int col)
        {
            try
            {
                var cell = table.Cell(row, col);
                if (cell?.Shape == null)
                    return string.Empty;
                try
                {
                    var tr = cell.Shape.TextFrame2?.TextRange;
                    if (tr != null && tr.Text != null)
                    {
                        return tr.Text.Trim();
                    }
                }
                catch
                {
                }
                if (cell.Shape.HasTextFrame == Microsoft.Office.Core.MsoTriState.msoTrue)
                {
                    var tr = cell.Shape.TextFrame?.TextRange;
                    if (tr != null && tr.Text != null)
                    {
                        return tr.Text.Trim();
                    }
                }
            }
            catch
            {
            }
            return string.Empty;
        }

        /// <summary>轻量数字解析，用于区分数据行。</summary>
        private static bool PptTryParseLooseNumber(string s, out double value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(s))
            {
                return false;
            }
            string t = s.Trim().Replace("\u00A0", " ").Replace(" ", "");
            t = t.Replace(",", "").Replace("，", "");
            if (t.Length == 0)
            {
                return false;
            }
            if (t[0] == (char)0xA5 || t[0] == (char)'$' || t[0] == (char)'€')
            {
                t = t.Substring(1).Trim();
            }
            return double.TryParse(t, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// 清除表格所有边框
        /// </summary>
        private static void ClearAllTableBorders(Microsoft.Office.Interop.PowerPoint.Table table)
        {
            try
            {
                int rowCount = table.Rows.Count;
                int columnCount = table.Columns.Count;

                // Hides all four sides of every cell, one cell at a time. A cell that throws is
                // skipped, so the remaining cells are still cleared and the border presets start
                // from a blank table.
                for (int row = 1; row <= rowCount; row++)
                {
                    for (int col = 1; col <= columnCount; col++)
                    {
                        try
                        {
                            var cell = table.Cell(row, col);
                            var borders = cell.Borders;

                            borders[Microsoft.Office.Interop.PowerPoint.PpBorderType.ppBorderTop].Visible = Microsoft.Office.Core.MsoTriState.msoFalse;
                            borders[Microsoft.Office.Interop.PowerPoint.PpBorderType.ppBorderBottom].Visible = Microsoft.Office.Core.MsoTriState.msoFalse;
                            borders[Microsoft.Office.Interop.PowerPoint.PpBorderType.ppBorderLeft].Visible = Microsoft.Office.Core.MsoTriState.msoFalse;
                            borders[Microsoft.Office.Interop.PowerPoint.PpBorderType.ppBorderRight].Visible = Microsoft.Office.Core.MsoTriState.msoFalse;
                        }
                        catch
                        {
                            // 忽略单个单元格边框清除失败
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("清除表格边框失败: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// 应用边框
        /// </summary>
        private static void ApplyBorders(Microsoft.Office.Interop.PowerPoint.Table table, JToken styleConfig, PowerPointHeaderInfo headerInfo)
        {
            try
            {
                // mainBorders chooses a preset and takes priority: 0 is three-line, 1 is grid, 2
                // is simple line and 3 is none. Any other value draws nothing. The separate outer
                // and inner keys are read only when the key is absent or unconvertible, which
                // gives -1. Presets always use 1 pt and outerBorderColor.
                var mainBorders = GetIntValue(styleConfig, "mainBorders", -1);
                if (mainBorders != -1)
                {
                    int borderColorRGB = HexToRGB(GetStringValue(styleConfig, "outerBorderColor", "#000000"));
                    float borderWeight = 1.0f; // PowerPoint使用磅值
                    switch (mainBorders)
                    {
                        case 3: // 无边框
                            break;
                        case 0: // 三线表
                            ApplyThreeLineTableBorders(table, borderColorRGB, borderWeight, headerInfo);
                            break;
                        case 1: // 网格表
                            ApplyGridTableBorders(table, borderColorRGB, borderWeight);
                            break;
                        case 2: // 简约线表
                            ApplySimpleLineTableBorders(table, borderColorRGB, borderWeight, headerInfo);
                            break;
                    }
                }
                else
                {
                    if (GetBoolValue(styleConfig, "outerBorderEnabled", false))
                    {
                        int borderColorRGB = HexToRGB(GetStringValue(styleConfig, "outerBorderColor", "#000000"));
                        float borderWeight = BorderStyleToWeight(GetStringValue(styleConfig, "outerBorderStyle", "solid"));
                        ApplyOuterBorders(table, borderColorRGB, borderWeight);
                    }

                    bool innerEnabled = GetBoolValue(styleConfig, "innerBordersEnabled", false);
                    string innerStyle = GetStringValue(styleConfig, "innerBordersStyle", "none");
                    // Inner borders need both the flag and a style other than "none". The
                    // horizontal and vertical flags then choose which inner lines are drawn, so
                    // enabled borders with both flags false draw nothing.
                    if (innerEnabled && innerStyle != "none")
                    {
                        int borderColorRGB = HexToRGB(GetStringValue(styleConfig, "innerBordersColor", "#000000"));
                        float borderWeight = BorderStyleToWeight(innerStyle);
                        bool horizontal = GetBoolValue(styleConfig, "innerBordersHorizontal", false);
                        bool vertical = GetBoolValue(styleConfig, "innerBordersVertical", false);
                        ApplyInnerBorders(table, borderColorRGB, borderWeight, horizontal, vertical);
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("应用边框样式失败: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// 应用三线表边框
        /// </summary>
        private static void ApplyThreeLineTableBorders(Microsoft.Office.Interop.PowerPoint.Table table, int borderColorRGB, float borderWeight, PowerPointHeaderInfo headerInfo)
        {
            try
            {
                // Draws the top of row 1, the bottom of the last row and, when a header ends
                // before the last row, the bottom of HeaderEndRow. With 6 rows and a header of row
                // 1, the lines sit above row 1, below row 1 and below row 6. Without a header only
                // the two outer lines appear.
                int rowCount = table.Rows.Count;
                int columnCount = table.Columns.Count;

                // 上边框
                for (int col = 1; col <= columnCount; col++)
                {
                    try
                    {
                        var cell = table.Cell(1, col);
                        var borders = cell.Borders;
                        var topBorder = borders[Microsoft.Office.Interop.PowerPoint.PpBorderType.ppBorderTop];
                        topBorder.Visible = Microsoft.Office.Core.MsoTriState.msoTrue;
                        topBorder.Weight = borderWeight;
                        topBorder.ForeColor.RGB = borderColorRGB;
                    }
                    catch
                    {
                    }
                }

                // 下边框
                for (int col = 1; col <= columnCount; col++)
                {
                    try
                    {
                        var cell = table.Cell(rowCount, col);
                        var borders = cell.Borders;
                        var bottomBorder = borders[Microsoft.Office.Interop.PowerPoint.PpBorderType.ppBorderBottom];
                        bottomBorder.Visible = Microsoft.Office.Core.MsoTriState.msoTrue;
                        bottomBorder.Weight = borderWeight;
                        bottomBorder.ForeColor.RGB = borderColorRGB;
                    }
                    catch
                    {
                    }
                }

                // 表头和数据之间的边框
                if (headerInfo.HasHeader && headerInfo.HeaderEndRow < rowCount)
                {
                    for (int col = 1; col <= columnCount; col++)
                    {
                        try
                        {
                            var cell = table.Cell(headerInfo.HeaderEndRow, col);
                            var borders = cell.Borders;
                            var bottomBorder = borders[Microsoft.Office.Interop.PowerPoint.PpBorderType.ppBorderBottom];
                            bottomBorder.Visible = Microsoft.Office.Core.MsoTriState.msoTrue;
                            bottomBorder.Weight = borderWeight;
                            bottomBorder.ForeColor.RGB = borderColorRGB;
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("应用三线表边框失败: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// 应用网格表边框
        /// </summary>
        private static void ApplyGridTableBorders(Microsoft.Office.Interop.PowerPoint.Table table, int borderColorRGB, float borderWeight)
        {
            try
            {
                // Sets all four sides of every cell, so each shared edge is written by both
                // neighbouring cells with the same weight and color.
                int rowCount = table.Rows.Count;
                int columnCount = table.Columns.Count;

                for (int row = 1; row <= rowCount; row++)
                {
                    for (int col = 1; col <= columnCount; col++)
                    {
                        try
                        {
                            var cell = table.Cell(row, col);
                            var borders = cell.Borders;

                            var topBorder = borders[Microsoft.Office.Interop.PowerPoint.PpBorderType.ppBorderTop];
                            topBorder.Visible = Microsoft.Office.Core.MsoTriState.msoTrue;
                            topBorder.Weight = borderWeight;
                            topBorder.ForeColor.RGB = borderColorRGB;

                            var bottomBorder = borders[Microsoft.Office.Interop.PowerPoint.PpBorderType.ppBorderBottom];
                            bottomBorder.Visible = Microsoft.Office.Core.MsoTriState.msoTrue;
                            bottomBorder.Weight = borderWeight;
                            bottomBorder.ForeColor.RGB = borderColorRGB;

                            var leftBorder = borders[Microsoft.Office.Interop.PowerPoint.PpBorderType.ppBorderLeft];
                            leftBorder.Visible = Microsoft.Office.Core.MsoTriState.msoTrue;
                            leftBorder.Weight = borderWeight;
                            leftBorder.ForeColor.RGB = borderColorRGB;

                            var rightBorder = borders[Microsoft.Office.Interop.PowerPoint.PpBorderType.ppBorderRight];
                            rightBorder.Visible = Microsoft.Office.Core.MsoTriState.msoTrue;
                            rightBorder.Weight = borderWeight;
                            rightBorder.ForeColor.RGB = borderColorRGB;
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("应用网格表边框失败: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// 应用简约线表边框
        /// </summary>
        private static void ApplySimpleLineTableBorders(Microsoft.Office.Interop.PowerPoint.Table table, int borderColorRGB, float borderWeight, PowerPointHeaderInfo headerInfo)
        {
            try
            {
                // Draws only the line under the header. With no detected header, or a header that
                // reaches the last row, this preset leaves the table without borders.
                int columnCount = table.Columns.Count;

                if (headerInfo.HasHeader && headerInfo.HeaderEndRow < table.Rows.Count)
                {
                    for (int col = 1; col <= columnCount; col++)
                    {
                        try
                        {
                            var cell = table.Cell(headerInfo.HeaderEndRow, col);
                            var borders = cell.Borders;
                            var bottomBorder = borders[Microsoft.Office.Interop.PowerPoint.PpBorderType.ppBorderBottom];
                            bottomBorder.Visible = Microsoft.Office.Core.MsoTriState.msoTrue;
                            bottomBorder.Weight = borderWeight;
                            bottomBorder.ForeColor.RGB = borderColorRGB;
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("应用简约线表边框失败: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// 应用外边框
        /// </summary>
        private static void ApplyOuterBorders(Microsoft.Office.Interop.PowerPoint.Table table, int borderColorRGB, float borderWeight)
        {
            try
            {
                // Draws the top of row 1, the bottom of the last row, the left of column 1 and the
                // right of the last column. Corner cells get two sides each.
                int rowCount = table.Rows.Count;
                int columnCount = table.Columns.Count;

                for (int col = 1; col <= columnCount; col++)
                {
                    try
                    {
                        var cell = table.Cell(1, col);
                        var borders = cell.Borders;
                        var topBorder = borders[Microsoft.Office.Interop.PowerPoint.PpBorderType.ppBorderTop];
                        topBorder.Visible = Microsoft.Office.Core.MsoTriState.msoTrue;
                        topBorder.Weight = borderWeight;
                        topBorder.ForeColor.RGB = borderColorRGB;
                    }
                    catch
                    {
                    }
                }

                for (int col = 1; col <= columnCount; col++)
                {
                    try
                    {
                        var cell = table.Cell(rowCount, col);
                        var borders = cell.Borders;
                        var bottomBorder = borders[Microsoft.Office.Interop.PowerPoint.PpBorderType.ppBorderBottom];
                        bottomBorder.Visible = Microsoft.Office.Core.MsoTriState.msoTrue;
                        bottomBorder.Weight = borderWeight;
                        bottomBorder.ForeColor.RGB = borderColorRGB;
                    }
                    catch
                    {
                    }
                }

                for (int row = 1; row <= rowCount; row++)
                {
                    try
                    {
                        var cell = table.Cell(row, 1);
                        var borders = cell.Borders;
                        var leftBorder = borders[Microsoft.Office.Interop.PowerPoint.PpBorderType.ppBorderLeft];
                        leftBorder.Visible = Microsoft.Office.Core.MsoTriState.msoTrue;
                        leftBorder.Weight = borderWeight;
                        leftBorder.ForeColor.RGB = borderColorRGB;
                    }
                    catch
                    {
                    }
                }

                for (int row = 1; row <= rowCount; row++)
                {
                    try
                    {
                        var cell = table.Cell(row, columnCount);
                        var borders = cell.Borders;
                        var rightBorder = borders[Microsoft.Office.Interop.PowerPoint.PpBorderType.ppBorderRight];
                        rightBorder.Visible = Microsoft.Office.Core.MsoTriState.msoTrue;
                        rightBorder.Weight = borderWeight;
                        rightBorder.ForeColor.RGB = borderColorRGB;
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("应用外边框失败: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// 应用内边框
        /// </summary>
        private static void ApplyInnerBorders(Microsoft.Office.Interop.PowerPoint.Table table, int borderColorRGB, float borderWeight, bool horizontal, bool vertical)
        {
            try
            {
                // Horizontal lines are the bottom edges of every row except the last, and vertical
                // lines are the right edges of every column except the last. The outer frame is
                // therefore left as the outer-border step set it.
                int rowCount = table.Rows.Count;
                int columnCount = table.Columns.Count;

                for (int row = 1; row <= rowCount; row++)
                {
                    for (int col = 1; col <= columnCount; col++)
                    {
                        try
                        {
                            var cell = table.Cell(row, col);
                            var borders = cell.Borders;

                            if (horizontal && row < rowCount)
                            {
                                var bottomBorder = borders[Microsoft.Office.Interop.PowerPoint.PpBorderType.ppBorderBottom];
                                bottomBorder.Visible = Microsoft.Office.Core.MsoTriState.msoTrue;
                                bottomBorder.Weight = borderWeight;
                                bottomBorder.ForeColor.RGB = borderColorRGB;
                            }

                            if (vertical && col < columnCount)
                            {
                                var rightBorder = borders[Microsoft.Office.Interop.PowerPoint.PpBorderType.ppBorderRight];
                                rightBorder.Visible = Microsoft.Office.Core.MsoTriState.msoTrue;
                                rightBorder.Weight = borderWeight;
                                rightBorder.ForeColor.RGB = borderColorRGB;
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("应用内边框失败: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// 应用表头样式
        /// </summary>
        private static void ApplyHeaderStyle(Microsoft.Office.Interop.PowerPoint.Table table, JToken styleConfig, PowerPointHeaderInfo headerInfo)
        {
            try
            {
                if (!headerInfo.HasHeader)
                    return;

                // A missing key falls back to the default shown. The fill goes through
                // CellFillHelper.SetCellBackgroundRobust as a Color, while the font color is set
                // as the BGR integer from HexToRGB.
                string headerFillColor = GetStringValue(styleConfig, "headerFillColor", "#F3F4F6");
                string headerFontColor = GetStringValue(styleConfig, "headerFontColor", "#000000");

                System.Drawing.Color fillColor = HexToColor(headerFillColor);
                int fontColorRGB = HexToRGB(headerFontColor);

                // 🔥 关键修复：设置表头背景和字体颜色
                // 确保覆盖可能存在的斑马纹
                for (int row = headerInfo.HeaderStartRow; row <= headerInfo.HeaderEndRow; row++)
                {
                    for (int col = headerInfo.StartColumn; col <= headerInfo.EndColumn; col++)
                    {
                        try
                        {
                            var shape = table.Cell(row, col).Shape;

                            // 🔥 强制覆盖填充颜色（确保换样式时表头背景会变化）
                            Miravik.Component.CellFillHelper.SetCellBackgroundRobust(shape.Fill, fillColor);

                            // 设置字体颜色
                            var textRange = shape.TextFrame2.TextRange;
                            // The color is set on the cell's whole text range, so every run in a
                            // header cell ends up the same color.
                            textRange.Font.Fill.ForeColor.RGB = fontColorRGB;
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Warn($"设置表头单元格({row}, {col})样式失败: {ex.Message}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("应用表头样式失败: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// 应用数据区域样式
        /// </summary>
        private static void ApplyDataStyle(Microsoft.Office.Interop.PowerPoint.Table table, JToken styleConfig, PowerPointHeaderInfo headerInfo)
        {
            try
            {
                // All keys are read once before the loops. The fill for each cell is chosen in
                // this order: first column, last column, zebra row, zebra column, then the data
                // fill. The font color is the first-column or last-column color when enabled,
                // otherwise the data font color, and a negative-looking number overrides any of
                // them.
                string dataFillColor = GetStringValue(styleConfig, "dataFillColor", "#FFFFFF");
                string dataFontColor = GetStringValue(styleConfig, "dataFontColor", "#000000");

                System.Drawing.Color defaultFillColor = HexToColor(dataFillColor);
                int defaultFontColor = HexToRGB(dataFontColor);
                bool zebraStripeEnabled = GetBoolValue(styleConfig, "zebraStripeEnabled", false);
                System.Drawing.Color zebraStripeColor = HexToColor(GetStringValue(styleConfig, "zebraStripeColor", "#F0F0F0"));
                bool zebraColumnEnabled = GetBoolValue(styleConfig, "zebraColumnEnabled", false);
                System.Drawing.Color zebraColumnColor = HexToColor(GetStringValue(styleConfig, "zebraColumnColor", "#F0F0F0"));
                bool firstColumnEnabled = GetBoolValue(styleConfig, "firstColumnEnabled", false);
                string firstColumnFillColor = GetStringValue(styleConfig, "firstColumnFillColor", "#F9FAFB");
                string firstColumnFontColor = GetStringValue(styleConfig, "firstColumnFontColor", "#000000");
                System.Drawing.Color firstColumnFillColorValue = HexToColor(firstColumnFillColor);
                int firstColumnFontColorRGB = HexToRGB(firstColumnFontColor);
                bool firstColumnBold = GetBoolValue(styleConfig, "firstColumnBold", false);
                bool lastColumnEnabled = GetBoolValue(styleConfig, "lastColumnEnabled", false);
                string lastColumnFillColor = GetStringValue(styleConfig, "lastColumnFillColor", "#FFF5F5");
                string lastColumnFontColor = GetStringValue(styleConfig, "lastColumnFontColor", "#000000");
                System.Drawing.Color lastColumnFillColorValue = HexToColor(lastColumnFillColor);
                int lastColumnFontColorRGB = HexToRGB(lastColumnFontColor);
                string negativeFontColor = GetStringValue(styleConfig, "negativeFontColor", "#DC2626");
                int negativeFontColorRGB = HexToRGB(negativeFontColor);
                // Negative coloring is off only when the configured color is blank or exactly
                // "#000000". The default "#DC2626" keeps it on for styles that do not set the key.
                bool hasNegativeColor = !string.IsNullOrEmpty(negativeFontColor) && negativeFontColor != "#000000";

                for (int row = headerInfo.DataStartRow; row <= headerInfo.DataEndRow; row++)
                {
                    // Row parity counts from DataStartRow, not from the top of the table, so the
                    // first data row is never striped. With data starting at row 2, rows 3, 5 and
                    // 7 get zebraStripeColor.
                    bool isEvenRow = ((row - headerInfo.DataStartRow) % 2) == 1;
                    for (int col = headerInfo.StartColumn; col <= headerInfo.EndColumn; col++)
                    {
                        try
                        {
                            var shape = table.Cell(row, col).Shape;
                            // Column parity counts from StartColumn, so the second, fourth and
                            // later even columns get zebraColumnColor. Where a zebra row and a
                            // zebra column meet, the row color wins because it is tested first.
                            bool isEvenColumn = ((col - headerInfo.StartColumn) % 2) == 1;
                            bool isFirstCol = (col == headerInfo.StartColumn);
                            bool isLastCol = (col == headerInfo.EndColumn);

                            System.Drawing.Color currentFillColor = defaultFillColor;
                            if (isFirstCol && firstColumnEnabled)
                            {
                                currentFillColor = firstColumnFillColorValue;
                            }
                            else if (isLastCol && lastColumnEnabled && !isFirstCol)
                            {
                                currentFillColor = lastColumnFillColorValue;
                            }
                            else if (zebraStripeEnabled && isEvenRow)
                            {
                                currentFillColor = zebraStripeColor;
                            }
                            else if (zebraColumnEnabled && isEvenColumn)
                            {
                                currentFillColor = zebraColumnColor;
                            }
                            int currentFontColor = defaultFontColor;
                            if (isFirstCol && firstColumnEnabled)
                            {
                                currentFontColor = firstColumnFontColorRGB;
                            }
                            else if (isLastCol && lastColumnEnabled)
                            {
                                currentFontColor = lastColumnFontColorRGB;
                            }
                            var textRange = shape.TextFrame2.TextRange;
                            if (hasNegativeColor)
                            {
                                try
                                {
                                    string cellText = textRange.Text?.Trim() ?? "";
                                    if (!string.IsNullOrEmpty(cellText))
                                    {
                                        // A cell counts as negative when it contains a minus sign
                                        // or both parentheses and, once those characters and any ￥
                                        // or $ are removed, the rest parses as a number. So "-3.5"
                                        // and "(1,200)" get the negative color, while a lone "-"
                                        // does not because nothing is left to parse.
                                        if (cellText.Contains("-") || (cellText.Contains("(") && cellText.Contains(")")))
                                        {
                                            double value;
                                            if (double.TryParse(cellText.Replace("(", "").Replace(")", "").Replace("-", "").Replace("￥", "").Replace("$", "").Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out value))
                                            {
                                                currentFontColor = negativeFontColorRGB;
                                            }
                                        }
                                    }
                                }
                                catch
                                {
                                }
                            }

                            // 🔥 关键修复：强制覆盖填充颜色（确保换样式时背景会变化）
                            Miravik.Component.CellFillHelper.SetCellBackgroundRobust(shape.Fill, currentFillColor);

                            // The font color is applied after the fill, to the whole text range,
                            // so mixed-color runs in a data cell become one color.
                            var font = textRange.Font;
                            font.Fill.ForeColor.RGB = currentFontColor;

                            if (isFirstCol && firstColumnEnabled && firstColumnBold)
                            {
                                font.Bold = Microsoft.Office.Core.MsoTriState.msoTrue;
                            }
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Warn($"应用数据样式单元格({row}, {col})失败: {ex.Message}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("应用数据区域样式失败: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// 应用汇总行样式
        /// </summary>
        private static void ApplyTotalRowStyle(Microsoft.Office.Interop.PowerPoint.Table table, JToken styleConfig, PowerPointHeaderInfo headerInfo)
        {
            try
            {
                // The total row is DataEndRow, which every result of DetectTableHeader sets to the
                // table's last row. The step is skipped when the data range is empty.
                int totalRowIndex = headerInfo.DataEndRow;
                if (totalRowIndex < headerInfo.DataStartRow || totalRowIndex > table.Rows.Count)
                    return;

                string totalRowFillColor = GetStringValue(styleConfig, "totalRowFillColor", "#F0F9FF");
                string totalRowFontColor = GetStringValue(styleConfig, "totalRowFontColor", "#000000");

                System.Drawing.Color fillColor = HexToColor(totalRowFillColor);
                int fontColorRGB = HexToRGB(totalRowFontColor);

                // 获取整体样式开关状态
                bool firstColumnEnabled = GetBoolValue(styleConfig, "firstColumnEnabled", false);
                bool lastColumnEnabled = GetBoolValue(styleConfig, "lastColumnEnabled", false);

                // 🔥 收集所有单元格，分批次处理
                var allCells = new System.Collections.Generic.List<Microsoft.Office.Interop.PowerPoint.Cell>();
                var firstColCells = new System.Collections.Generic.List<Microsoft.Office.Interop.PowerPoint.Cell>();
                var lastColCells = new System.Collections.Generic.List<Microsoft.Office.Interop.PowerPoint.Cell>();
                var otherCells = new System.Collections.Generic.List<Microsoft.Office.Interop.PowerPoint.Cell>();

                // Each cell goes into exactly one list: first column if that option is on, else
                // last column if that option is on, else the rest. In a one-column table with both
                // options on, the single cell is treated as the first column.
                for (int col = headerInfo.StartColumn; col <= headerInfo.EndColumn; col++)
                {
                    try
                    {
                        var cell = table.Cell(totalRowIndex, col);
                        allCells.Add(cell);

                        if (firstColumnEnabled && col == headerInfo.StartColumn)
                        {
                            firstColCells.Add(cell);
                        }
                        else if (lastColumnEnabled && col == headerInfo.EndColumn)
                        {
                            lastColCells.Add(cell);
                        }
                        else
                        {
                            otherCells.Add(cell);
                        }
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Warn($"收集汇总行单元格({totalRowIndex}, {col})失败: {ex.Message}");
                    }
                }

                // 🔥 批量处理首列
                if (firstColumnEnabled && firstColCells.Count > 0)
                {
                    // First-column cells of the total row take the first-column fill and font
                    // colors instead of the total-row ones. Like every other total-row cell, they
                    // are made bold.
                    string firstColumnFillColor = GetStringValue(styleConfig, "firstColumnFillColor", "#F9FAFB");
                    string firstColumnFontColor = GetStringValue(styleConfig, "firstColumnFontColor", "#000000");
                    System.Drawing.Color firstColFill = HexToColor(firstColumnFillColor);
                    int firstColFont = HexToRGB(firstColumnFontColor);
                    foreach (var cell in firstColCells)
                    {
                        try
                        {
                            Miravik.Component.CellFillHelper.SetCellBackgroundRobust(cell.Shape.Fill, firstColFill);
                            var textRange = cell.Shape.TextFrame2.TextRange;
                            textRange.Font.Fill.ForeColor.RGB = firstColFont;
                            textRange.Font.Bold = Microsoft.Office.Core.MsoTriState.msoTrue;
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Warn($"批量设置汇总行首列失败: {ex.Message}");
                        }
                    }
                }

                // 🔥 批量处理尾列
                if (lastColumnEnabled && lastColCells.Count > 0)
                {
                    string lastColumnFillColor = GetStringValue(styleConfig, "lastColumnFillColor", "#FFF5F5");
                    string lastColumnFontColor = GetStringValue(styleConfig, "lastColumnFontColor", "#000000");
                    System.Drawing.Color lastColFill = HexToColor(lastColumnFillColor);
                    int lastColFont = HexToRGB(lastColumnFontColor);
                    foreach (var cell in lastColCells)
                    {
                        try
                        {
                            Miravik.Component.CellFillHelper.SetCellBackgroundRobust(cell.Shape.Fill, lastColFill);
                            var textRange = cell.Shape.TextFrame2.TextRange;
                            textRange.Font.Fill.ForeColor.RGB = lastColFont;
                            textRange.Font.Bold = Microsoft.Office.Core.MsoTriState.msoTrue;
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Warn($"批量设置汇总行尾列失败: {ex.Message}");
                        }
                    }
                }

                // 🔥 批量处理其他列
                foreach (var cell in otherCells)
                {
                    try
                    {
                        // Middle cells, and edge cells whose column option is off, take the
                        // total-row fill and font colors and are made bold.
                        Miravik.Component.CellFillHelper.SetCellBackgroundRobust(cell.Shape.Fill, fillColor);
                        var textRange = cell.Shape.TextFrame2.TextRange;
                        textRange.Font.Fill.ForeColor.RGB = fontColorRGB;
                        textRange.Font.Bold = Microsoft.Office.Core.MsoTriState.msoTrue;
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Warn($"批量设置汇总行其他列失败: {ex.Message}");
                    }
                }

                // 汇总行边框
                string totalRowBorderStyle = GetStringValue(styleConfig, "totalRowBorderStyle", "none");
                // A top line is drawn on each total-row cell only when a style other than "none"
                // is set. Any style name other than "thick" or "medium" gives 1 pt, and the line
                // replaces whatever top edge the border step left there.
                if (totalRowBorderStyle != "none")
                {
                    int totalRowBorderColor = HexToRGB(GetStringValue(styleConfig, "totalRowBorderColor", "#000000"));
                    float totalRowBorderWeight = BorderStyleToWeight(totalRowBorderStyle);
                    for (int col = headerInfo.StartColumn; col <= headerInfo.EndColumn; col++)
                    {
                        try
                        {
                            var cell = table.Cell(totalRowIndex, col);
                            var borders = cell.Borders;
                            var topBorder = borders[Microsoft.Office.Interop.PowerPoint.PpBorderType.ppBorderTop];
                            topBorder.Visible = Microsoft.Office.Core.MsoTriState.msoTrue;
                            topBorder.Weight = totalRowBorderWeight;
                            topBorder.ForeColor.RGB = totalRowBorderColor;
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("应用汇总行样式失败: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// 应用表格布局
        /// </summary>
        private static void ApplyTableLayout(Microsoft.Office.Interop.PowerPoint.Table table, string layoutType)
        {
            try
            {
                var app = PptStaHandler.Instance.GetApplication();
                if (app == null)
                {
                    throw new Exception("PowerPoint应用程序未初始化");
                }

                // The counts are read once and passed to each layout method, so all three loop
                // over the same grid.
                int rowCount = table.Rows.Count;
                int columnCount = table.Columns.Count;

                // ToLower makes the switch case-insensitive. Any other name throws, and the
                // rethrow below carries it to the caller as a failure.
                switch (layoutType.ToLower())
                {
                    case "compact":
                        ApplyCompactLayout(table, rowCount, columnCount);
                        break;
                    case "medium":
                        ApplyMediumLayout(table, rowCount, columnCount);
                        break;
                    case "loose":
                        ApplyLooseLayout(table, rowCount, columnCount, app);
                        break;
                    default:
                        throw new Exception("未知的布局类型: " + layoutType);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("应用表格布局失败: " + ex.Message, ex);
                throw;
            }
        }

        /// <summary>
        /// 应用紧凑布局
        /// </summary>
        private static void ApplyCompactLayout(Microsoft.Office.Interop.PowerPoint.Table table, int rowCount, int columnCount)
        {
            try
            {
                // 设置单元格内边距
                for (int row = 1; row <= rowCount; row++)
                {
                    for (int col = 1; col <= columnCount; col++)
                    {
                        try
                        {
                            var cell = table.Cell(row, col);
                            var textFrame2 = cell.Shape.TextFrame2;
                            // Margins are set through TextFrame2 cell by cell. A cell whose frame
                            // cannot be set is skipped and the rest continue.
                            textFrame2.MarginLeft = 0.5f; // 紧凑：0.5磅
                            textFrame2.MarginRight = 0.5f;
                            textFrame2.MarginTop = 0.5f;
                            textFrame2.MarginBottom = 0.5f;
                        }
                        catch
                        {
                        }
                    }
                }

                // 行高设置为最小（让PowerPoint自动调整）
                for (int row = 1; row <= rowCount; row++)
                {
                    try
                    {
                        // Each row is set independently, so one row that refuses the new height
                        // does not stop the others.
                        table.Rows[row].Height = 0; // 自动高度，让内容决定
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("应用紧凑布局失败: " + ex.Message, ex);
                throw;
            }
        }

        /// <summary>
        /// 应用适中布局
        /// </summary>
        private static void ApplyMediumLayout(Microsoft.Office.Interop.PowerPoint.Table table, int rowCount, int columnCount)
        {
            try
            {
                // 设置单元格内边距
                for (int row = 1; row <= rowCount; row++)
                {
                    for (int col = 1; col <= columnCount; col++)
                    {
                        try
                        {
                            var cell = table.Cell(row, col);
                            var textFrame2 = cell.Shape.TextFrame2;
                            // The medium layout sets horizontal margins larger than vertical ones
                            // and gives every row the same fixed height below, whatever the
                            // content.
                            textFrame2.MarginLeft = 3f; // 适中：3磅
                            textFrame2.MarginRight = 3f;
                            textFrame2.MarginTop = 2f;
                            textFrame2.MarginBottom = 2f;
                        }
                        catch
                        {
                        }
                    }
                }

                // 设置行高适中
                for (int row = 1; row <= rowCount; row++)
                {
                    try
                    {
                        table.Rows[row].Height = 24f; // 适中：24磅
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("应用适中布局失败: " + ex.Message, ex);
                throw;
            }
        }

        /// <summary>
        /// 应用宽松布局（增加内边距与行高，并尽量占满当前幻灯片可用宽度，便于直观对比）
        /// </summary>
        private static void ApplyLooseLayout(Microsoft.Office.Interop.PowerPoint.Table table, int rowCount, int columnCount, Microsoft.Office.Interop.PowerPoint.Application app)
        {
            try
            {
                // 单元格内边距（比原先明显偏大）
                for (int row = 1; row <= rowCount; row++)
                {
                    for (int col = 1; col <= columnCount; col++)
                    {
                        try
                        {
                            var cell = table.Cell(row, col);
                            var textFrame2 = cell.Shape.TextFrame2;
                            textFrame2.MarginLeft = 8f;
                            textFrame2.MarginRight = 8f;
                            textFrame2.MarginTop = 5f;
                            textFrame2.MarginBottom = 5f;
                        }
                        catch
                        {
                        }
                    }
                }

                // 尽量加宽表格：把所属形状宽度撑到幻灯片内可用宽度，并把列宽摊得更均匀
                var slide = app?.ActiveWindow?.View?.Slide as Microsoft.Office.Interop.PowerPoint.Slide;
                if (slide != null && app.ActivePresentation != null)
                {
                    float sw = app.ActivePresentation.PageSetup.SlideWidth;
                    // The target width is 88% of the slide width with a floor of 120 pt. For a 960
                    // pt slide that is 844.8 pt, and with 4 columns each column then gets 211.2
                    // pt.
                    float targetW = Math.Max(120f, sw * 0.88f);
                    // The hosting shape is searched on the active slide, inside groups as well. If
                    // it is not found, the width step is skipped and only margins and row heights
                    // change.
                    var tbl = FindShapeHostingTableOnSlide(slide, table);
                    if (tbl != null)
                    {
                        try
                        {
                            // The shape width is set first, then every column gets an equal share.
                            // Any earlier column proportions are replaced by equal widths.
                            tbl.Width = targetW;
                            float perCol = targetW / columnCount;
                            for (int c = 1; c <= columnCount; c++)
                            {
                                try
                                {
                                    table.Columns[c].Width = perCol;
                                }
                                catch
                                {
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Info("宽松布局：调整表格宽度失败（仍保留内边距与行高）: " + ex.Message);
                        }
                    }
                }

                for (int row = 1; row <= rowCount; row++)
                {
                    try
                    {
                        // The 34 pt height is set after the width change, for every row, whatever
                        // the row's content.
                        table.Rows[row].Height = 34f;
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("应用宽松布局失败: " + ex.Message, ex);
                throw;
            }
        }

        /// <summary>
        /// 在幻灯片上定位包含指定表格的图形（含组合内递归）；找不到时返回 null。
        /// </summary>
        private static Microsoft.Office.Interop.PowerPoint.Shape FindShapeHostingTableOnSlide(Microsoft.Office.Interop.PowerPoint.Slide slide, Microsoft.Office.Interop.PowerPoint.Table table)
        {
            if (slide?.Shapes == null || table == null)
            {
                return null;
            }
            try
            {
                // Shapes are walked in index order and the first match wins. A lookup error is
                // logged at info level and gives null.
                int n = slide.Shapes.Count;
                for (int i = 1; i <= n; i++)
                {
                    var sh = slide.Shapes[i];
                    var hit = FindShapeHostingTableRecursive(sh, table);
                    if (hit != null)
                    {
                        return hit;
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info("查找表格宿主 Shape 失败: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Checks the shape itself first, then recurses into group items. An error reading HasTable
        /// or Table abandons this shape without looking inside it, while an error during the group
        /// walk only ends that walk.
        /// </summary>
        private static Microsoft.Office.Interop.PowerPoint.Shape FindShapeHostingTableRecursive(Microsoft.Office.Interop.PowerPoint.Shape shape, Microsoft.Office.Interop.PowerPoint.Table table)
        {
            if (shape == null)
            {
                return null;
            }
            try
            {
                if (shape.HasTable == Microsoft.Office.Core.MsoTriState.msoTrue && shape.Table == table)
                {
                    return shape;
                }
            }
            catch
            {
                return null;
            }
            try
            {
                if (shape.Type == Microsoft.Office.Core.MsoShapeType.msoGroup)
                {
                    int gc = shape.GroupItems.Count;
                    for (int gi = 1; gi <= gc; gi++)
                    {
                        var inner = FindShapeHostingTableRecursive(shape.GroupItems[gi], table);
                        if (inner != null)
                        {
                            return inner;
                        }
                    }
                }
            }
            catch
            {
            }
            return null;
        }

        #region 辅助方法

        private static System.Drawing.Color RGBToColor(int rgb)
        {
            int r = (rgb >> 16) & 0xFF;
            int g = (rgb >> 8) & 0xFF;
            int b = rgb & 0xFF;
            return System.Drawing.Color.FromArgb(255, r, g, b);
        }

        /// <summary>
        /// Adds a missing leading # and parses with ColorTranslator.FromHtml, so "1A2B3C" and
        /// "#1A2B3C" give the same color. Blank input gives black without a log entry, and
        /// unparsable input gives black with an error logged.
        /// </summary>
        private static System.Drawing.Color HexToColor(string hexColor)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(hexColor))
                    return System.Drawing.Color.Black;

                string hex = hexColor.Trim();
                if (!hex.StartsWith("#"))
                    hex = "#" + hex;

                return System.Drawing.ColorTranslator.FromHtml(hex);
            }
            catch (Exception ex)
            {
                LogHelper.Error("转换颜色失败: " + hexColor + ", " + ex.Message, ex);
                return System.Drawing.Color.Black;
            }
        }

        /// <summary>
        /// For example "#FF8000" gives R 255, G 128 and B 0, and 255 | (128 &lt;&lt; 8) is 33023
        /// (0x0080FF). This is the BGR order that Office RGB properties take, so red is in the low
        /// byte.
        /// </summary>
        private static int HexToRGB(string hexColor)
        {
            try
            {
                var color = HexToColor(hexColor);
                byte r = color.R;
                int g = color.G;
                int b = color.B;
                // VBA的RGB函数: RGB(R, G, B) = R + (G * 256) + (B * 65536)
                // C#的OLE ColorType: R + (G << 8) + (B << 16)
                return r | (g << 8) | (b << 16);
            }
            catch (Exception ex)
            {
                LogHelper.Error("转换颜色失败: " + hexColor + ", " + ex.Message, ex);
                return 0;
            }
        }

        /// <summary>
        /// "thick" is 3 pt, "medium" is 1.5 pt, and everything else is 1 pt, including null,
        /// "dashed" and "dotted". Case is ignored. Only a weight is derived; no dash style is set.
        /// </summary>
        private static float BorderStyleToWeight(string borderStyle)
        {
            switch (borderStyle?.ToLower())
            {
                case "thick":
                    return 3.0f;
                case "medium":
                    return 1.5f;
                case "thin":
                case "solid":
                case "dashed":
                case "dotted":
                default:
                    return 1.0f;
            }
        }

        /// <summary>
        /// OneStepBeautification：与 Excel OneStepExcelTableBeautify 相同对齐/格式逻辑，但对单元格逐格读取子 Shape 文本。
        /// </summary>
        private static void TryApplyBeautifulTableAdaptToPptTable(
            Microsoft.Office.Interop.PowerPoint.Table table,
            JToken styleConfig,
            PowerPointHeaderInfo hi,
            Microsoft.Office.Interop.PowerPoint.Shape tableShape = null)
        {
            try
            {
                // Returns without doing anything when the table, the bounds or the style is
                // missing, or when the column range is empty.
                if (table == null
                    || hi == null
                    || styleConfig == null)
                {
                    return;
                }

                if (hi.StartColumn <= 0 || hi.EndColumn < hi.StartColumn)
                {
                    return;
                }

                // The configuration comes from the IniOneStepExcelTableBeautify delegate when one
                // is set and returns a value. Otherwise it comes from
                // BeautifulTableConfig.CreateDefault.
                var cfg = Miravik.Common.IniOneStepExcelTableBeautify.GetBeautifulTableConfig?.Invoke();
                if (cfg == null)
                {
                    cfg = Miravik.Common.BeautifulTableConfig.CreateDefault();
                }

                bool headerEnabled = GetBoolValue(styleConfig, "headerEnabled", false);

                // With a header, dataStartRow and dataEndRow hold the header row range, which is
                // used as the label text for classifying each column. Without a header both are
                // DataStartRow, so that first data row serves as the label, and classification,
                // formatting and alignment start on the row below it.
                int dataStartRow;
                int dataEndRow;
                if (headerEnabled && hi.HasHeader)
                {
                    dataStartRow = hi.HeaderStartRow;
                    dataEndRow = hi.HeaderEndRow;
                }
                else
                {
                    dataStartRow = dataEndRow = hi.DataStartRow;
                }

                // For example, header rows 1-2 with data rows 3-10 take labels from rows 1-2 and
                // format rows 3-10. With no header and data rows 1-10, row 1 is the label and rows
                // 2-10 are formatted. When the label rows reach the last row, the method returns
                // with the table untouched.
                int firstDataRow = dataEndRow + 1;
                if (firstDataRow > hi.DataEndRow)
                {
                    LogHelper.Info("PPT BeautifulTable：表头下无数据行，跳过列自适应");
                    return;
                }

                // Up to this many data cells per column are sampled when the header text does not
                // decide the kind. A setting of 0 or less means 10.
                int inferRows = cfg.InferColumnSampleRows > 0 ? cfg.InferColumnSampleRows : 10;
                var nfi = PptCreateCommaDecimalNumberFormatInfo();
                // Every row of the styled columns is read once, header rows included. Text written
                // back by the formatting below also updates these entries, so the cache stays in
                // step with the table.
                var cellTextCache = PptBuildCellTextCache(table, 1, table.Rows.Count, hi.StartColumn, hi.EndColumn);

                Miravik.Common.BeautifulTableColumnKind kind = default;
                for (int col = hi.StartColumn; col <= hi.EndColumn; col++)
                {
                    // Classification by header text comes first. Only when TryClassifyByHeader
                    // finds no match is the kind inferred from the data sample.
                    if (!Miravik.Common.BeautifulTableColumnHeaderClassifier.TryClassifyByHeader(
                            BuildPptHeaderTextForColumn(table, dataStartRow, dataEndRow, col, cellTextCache), cfg, out kind))
                    {
                        kind = PptInferColumnKindFromSample(table, col, firstDataRow, hi.DataEndRow, inferRows, cfg, cellTextCache);
                    }

                    ApplyPptBeautifulTableColumnKind(table, col, firstDataRow, hi.DataEndRow, kind, cfg, nfi, cellTextCache);
                }

                // Column widths are adjusted only when the configuration asks for it, after all
                // columns have been formatted.
                if (cfg.AutoFitAfterBeautify)
                {
                    TryAutoFitPptTableColumnsRough(table, hi, headerEnabled, tableShape);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("PPT BeautifulTable 列自适应失败: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// A clone of the invariant number format with comma grouping and a dot decimal, so output
        /// is the same under any machine culture. For example 1234.5 with "#,##0.00" gives
        /// "1,234.50".
        /// </summary>
        private static System.Globalization.NumberFormatInfo PptCreateCommaDecimalNumberFormatInfo()
        {
            var nfi = (System.Globalization.NumberFormatInfo)System.Globalization.CultureInfo.InvariantCulture.NumberFormat.Clone();
            nfi.NumberGroupSeparator = ",";
            nfi.NumberDecimalSeparator = ".";
            return nfi;
        }

        /// <summary>整表文本缓存：同一 (row,col) 多次读同一值，建格式/写回格式前先一次性 PptReadCellTextQuick 一把读全。</summary>
        private static Dictionary<(int, int), string> PptBuildCellTextCache(
            Microsoft.Office.Interop.PowerPoint.Table table, int r0, int r1, int c0, int c1)
        {
            // The capacity is rows times columns, at least 1. For example 10 rows by 4 columns
            // preallocates 40 entries.
            var dict = new Dictionary<(int, int), string>(Math.Max(1, (r1 - r0 + 1) * (c1 - c0 + 1)));
            for (int r = r0; r <= r1; r++)
            {
                for (int c = c0; c <= c1; c++)
                {
                    dict[(r, c)] = PptReadCellTextQuick(table, r, c);
                }
            }
            return dict;
        }

        /// <summary>
        /// Joins the trimmed, non-blank texts of rows hStart to hEnd in one column with single
        /// spaces. For example "Sales" above "Amount" gives "Sales Amount", and an all-blank column
        /// gives an empty string.
        /// </summary>
        private static string BuildPptHeaderTextForColumn(
            Microsoft.Office.Interop.PowerPoint.Table table,
            int hStart,
            int hEnd,
            int col,
            Dictionary<(int, int), string> cache = null)
        {
            var parts = new List<string>();
            for (int r = hStart; r <= hEnd; r++)
            {
                string t = TryGetPptCellPlainText(table, r, col, cache);
                if (!string.IsNullOrWhiteSpace(t))
                {
                    parts.Add(t.Trim());
                }
            }
            return parts.Count > 0 ? string.Join(" ", parts) : string.Empty;
        }

        /// <summary>
        /// Reads from the cache when the cell is there. Otherwise it reads the table and stores the
        /// result, so a second request for the same cell needs no COM call. Without a cache it
        /// always reads the table.
        /// </summary>
        private static string TryGetPptCellPlainText(
            Microsoft.Office.Interop.PowerPoint.Table table,
            int row,
            int col,
            Dictionary<(int, int), string> cache = null)
        {
            if (cache != null && cache.TryGetValue((row, col), out var cached))
            {
                return cached ?? string.Empty;
            }
            string t = PptReadCellTextQuick(table, row, col);
            if (cache != null)
            {
                cache[(row, col)] = t;
            }
            return t;
        }

        /// <summary>
        /// Samples inferRows rows from dataStartRow and skips blank cells. A sample with only
        /// blanks, or with any value that PptTryParseLooseNumber rejects, gives Default; otherwise
        /// the kind is QuantityInferred. With inferRows 10 starting at row 3 it looks at rows 3-12,
        /// and one text cell among them is enough for Default.
        /// </summary>
        private static Miravik.Common.BeautifulTableColumnKind PptInferColumnKindFromSample(
            Microsoft.Office.Interop.PowerPoint.Table table,
            int col,
            int dataStartRow,
            int dataEndRow,
            int inferRows,
            Miravik.Common.BeautifulTableConfig cfg,
            Dictionary<(int, int), string> cache = null)
        {
            int r1 = Math.Min(dataEndRow, dataStartRow + inferRows - 1);
            bool anyNonEmpty = false;
            bool allNumeric = true;
            for (int r = dataStartRow; r <= r1; r++)
            {
                string t = TryGetPptCellPlainText(table, r, col, cache);
                if (string.IsNullOrWhiteSpace(t))
                {
                    continue;
                }
                anyNonEmpty = true;
                if (!PptTryParseLooseNumber(t, out _))
                {
                    allNumeric = false;
                    break;
                }
            }
            if (!anyNonEmpty)
            {
                return Miravik.Common.BeautifulTableColumnKind.Default;
            }
            if (!allNumeric)
            {
                return Miravik.Common.BeautifulTableColumnKind.Default;
            }
            return Miravik.Common.BeautifulTableColumnKind.QuantityInferred;
        }

        /// <summary>
        /// Counts the parsable numbers among up to SampleMaxRows rows (default 200), and those
        /// whose magnitude is at least ThousandsMinAbs (default 1000). Grouping is chosen when
        /// there are at least ThousandsMinNumericCount numbers (default 2) and either one is large
        /// or the count reaches ThousandsOrNumericCountThreshold (default 6). With the defaults, 5
        /// and 1200 give yes, 5, 7 and 9 give no, and six small numbers give yes.
        /// </summary>
        private static bool PptColumnSampleSuggestsThousands(
            Microsoft.Office.Interop.PowerPoint.Table table,
            int col,
            int dataStartRow,
            int dataEndRow,
            Miravik.Common.BeautifulTableConfig cfg,
            Dictionary<(int, int), string> cache = null)
        {
            int n = 0;
            int large = 0;
            int maxRows = cfg != null && cfg.SampleMaxRows > 0 ? cfg.SampleMaxRows : 200;
            double ta = (cfg != null && cfg.ThousandsMinAbs > 0) ? cfg.ThousandsMinAbs : 1000.0;
            int ncount = (cfg != null && cfg.ThousandsMinNumericCount > 0) ? cfg.ThousandsMinNumericCount : 2;
            int tie = (cfg != null && cfg.ThousandsOrNumericCountThreshold > 0) ? cfg.ThousandsOrNumericCountThreshold : 6;
            int rEnd = Math.Min(dataEndRow, dataStartRow + maxRows - 1);
            for (int r = dataStartRow; r <= rEnd; r++)
            {
                string t = TryGetPptCellPlainText(table, r, col, cache);
                if (string.IsNullOrWhiteSpace(t) || !PptTryParseLooseNumber(t, out double v))
                {
                    continue;
                }
                n++;
                if (Math.Abs(v) >= ta)
                {
                    large++;
                }
            }
            return n >= ncount && (large >= 1 || n >= tie);
        }

        /// <summary>
        /// Returns true as soon as one sampled number has a fractional part larger than 1e-9, such
        /// as 3.5. Values like 4.0 or "4" count as whole numbers.
        /// </summary>
        private static bool PptColumnSampleHasDecimals(
            Microsoft.Office.Interop.PowerPoint.Table table,
            int col,
            int dataStartRow,
            int dataEndRow,
            Miravik.Common.BeautifulTableConfig cfg,
            Dictionary<(int, int), string> cache = null)
        {
            int maxRows = cfg != null && cfg.SampleMaxRows > 0 ? cfg.SampleMaxRows : 200;
            int rEnd = Math.Min(dataEndRow, dataStartRow + maxRows - 1);
            for (int r = dataStartRow; r <= rEnd; r++)
            {
                string t = TryGetPptCellPlainText(table, r, col, cache);
                if (string.IsNullOrWhiteSpace(t) || !PptTryParseLooseNumber(t, out double v))
                {
                    continue;
                }
                if (Math.Abs(v - Math.Round(v, 0)) > 1e-9)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A configured NumericFixedDecimalPlaces wins and is clamped to 0-15, so 2 gives ".00" and
        /// 0 or less gives no decimals. Without that setting, a column with any fractional sample
        /// gets ".00" and an all-whole column gets none.
        /// </summary>
        private static string PptBuildQuantityOrInferredDecimalPart(
            Microsoft.Office.Interop.PowerPoint.Table table,
            int col,
            int dataStartRow,
            int dataEndRow,
            Miravik.Common.BeautifulTableConfig cfg,
            Dictionary<(int, int), string> cache = null)
        {
            if (cfg != null && cfg.NumericFixedDecimalPlaces.HasValue)
            {
                int p = Math.Max(0, Math.Min(15, cfg.NumericFixedDecimalPlaces.Value));
                if (p <= 0)
                {
                    return string.Empty;
                }
                return "." + new string('0', p);
            }
            if (!PptColumnSampleHasDecimals(table, col, dataStartRow, dataEndRow, cfg, cache))
            {
                return string.Empty;
            }
            return ".00";
        }

        /// <summary>
        /// Maps the PowerPoint alignment to the MsoParagraphAlignment used by TextFrame2: right,
        /// center and justify map directly and anything else becomes left. It also zeroes the
        /// first-line, left and right indents. When the TextFrame2 path throws, only the legacy
        /// TextFrame alignment is set and the indents are left alone.
        /// </summary>
        private static void PptSetColumnDataParagraphAlignment(
            Microsoft.Office.Interop.PowerPoint.Table table,
            int col,
            int rowStart,
            int rowEnd,
            Microsoft.Office.Interop.PowerPoint.PpParagraphAlignment align)
        {
            var msoAlign = align == Microsoft.Office.Interop.PowerPoint.PpParagraphAlignment.ppAlignRight
                ? Microsoft.Office.Core.MsoParagraphAlignment.msoAlignRight
                : align == Microsoft.Office.Interop.PowerPoint.PpParagraphAlignment.ppAlignCenter
                    ? Microsoft.Office.Core.MsoParagraphAlignment.msoAlignCenter
                    : align == Microsoft.Office.Interop.PowerPoint.PpParagraphAlignment.ppAlignJustify
                        ? Microsoft.Office.Core.MsoParagraphAlignment.msoAlignJustify
                        : Microsoft.Office.Core.MsoParagraphAlignment.msoAlignLeft;
            for (int r = rowStart; r <= rowEnd; r++)
            {
                try
                {
                    var cell = table.Cell(r, col);
                    if (cell?.Shape == null)
                    {
                        continue;
                    }
                    try
                    {
                        var pf = cell.Shape.TextFrame2.TextRange.ParagraphFormat;
                        pf.Alignment = msoAlign;
                        pf.FirstLineIndent = 0f;
                        pf.LeftIndent = 0f;
                        pf.RightIndent = 0f;
                    }
                    catch
                    {
                        try
                        {
                            if (cell.Shape.HasTextFrame == Microsoft.Office.Core.MsoTriState.msoTrue)
                            {
                                cell.Shape.TextFrame.TextRange.ParagraphFormat.Alignment = align;
                            }
                        }
                        catch
                        {
                        }
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Writes through the legacy TextFrame and replaces the whole cell text. A null text is
        /// written as empty. Cells without a text frame are left unchanged, and failures are logged
        /// at info level and skipped.
        /// </summary>
        private static void PptTrySetCellPlainText(Microsoft.Office.Interop.PowerPoint.Table table, int row, int col, string text)
        {
            try
            {
                var cell = table.Cell(row, col);
                if (cell?.Shape == null)
                {
                    return;
                }
                if (cell.Shape.HasTextFrame == Microsoft.Office.Core.MsoTriState.msoTrue)
                {
                    cell.Shape.TextFrame.TextRange.Text = text ?? string.Empty;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info($"PPT 单元格文本写入跳过 R{row}C{col}: {ex.Message}");
            }
        }

        /// <summary>
        /// Matches the Excel-style pattern by substrings rather than parsing it. A pattern with
        /// "#,##" and "0.00" gives "#,##0.00", "#,##" with no dot gives "#,##0", a leading 0 with
        /// ".00" gives "0.00", and a leading 0 with no dot gives "0". Blank or General gives the
        /// invariant ToString, and anything else falls back to "#,##0.00". For example, under
        /// "#,##0" the value 1234.4 prints "1,234".
        /// </summary>
        private static string FormatPptNumberBySimpleExcelPatterns(double v, string excelFmt, System.Globalization.NumberFormatInfo nfi)
        {
            if (string.IsNullOrWhiteSpace(excelFmt) || excelFmt.Trim().Equals("General", StringComparison.OrdinalIgnoreCase))
            {
                return v.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            string c = excelFmt.Trim();
            if (c.Contains("#,##") && c.Contains("0.00"))
            {
                return v.ToString("#,##0.00", nfi);
            }
            if (c.Contains("#,##") && c.IndexOf('.') < 0)
            {
                return v.ToString("#,##0", nfi);
            }
            if (c.StartsWith("0", StringComparison.Ordinal) && c.Contains(".00"))
            {
                return v.ToString("0.00", nfi);
            }
            if (c.StartsWith("0", StringComparison.Ordinal) && c.IndexOf('.') < 0)
            {
                return v.ToString("0", nfi);
            }
            return v.ToString("#,##0.00", nfi);
        }

        /// <summary>
        /// Builds the text from the grouping flag and the decimal suffix. With neither, the value
        /// prints with the invariant ToString, so 1234.5 stays "1234.5". ".00" gives two fixed
        /// decimals, with or without grouping. Another suffix starting with a dot fixes that many
        /// decimals, so ".000" with grouping turns 1234.5 into "1,234.500". Grouping with no suffix
        /// gives "#,##0", so 1234.4 prints "1,234".
        /// </summary>
        private static string FormatPptQuantityOrInferredNumber(double v, bool useThousands, string decPart, System.Globalization.NumberFormatInfo nfi)
        {
            if (string.IsNullOrEmpty(decPart) && !useThousands)
            {
                return v.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            if (decPart == ".00")
            {
                if (useThousands)
                {
                    return v.ToString("#,##0.00", nfi);
                }
                return v.ToString("0.00", nfi);
            }
            if (!string.IsNullOrEmpty(decPart) && decPart.StartsWith(".", StringComparison.Ordinal))
            {
                int width = Math.Max(0, decPart.Length - 1);
                string fmt = "#,##0." + new string('0', width);
                string fmtNoComma = "0." + new string('0', width);
                if (!useThousands)
                {
                    return v.ToString(fmtNoComma, nfi);
                }
                return v.ToString(fmt, nfi);
            }
            if (useThousands)
            {
                return v.ToString("#,##0", nfi);
            }
            return v.ToString("0", nfi);
        }

        /// <summary>
        /// String, Percentage and Default are only left-aligned, and Date and Time are centered;
        /// their text is left as it is. Amount, Quantity and QuantityInferred rewrite each parsable
        /// number in place and then right-align the whole range. Blank or non-numeric cells in
        /// those columns keep their text but still get the alignment.
        /// </summary>
        private static void ApplyPptBeautifulTableColumnKind(
            Microsoft.Office.Interop.PowerPoint.Table table,
            int col,
            int dataStartRow,
            int dataEndRow,
            Miravik.Common.BeautifulTableColumnKind kind,
            Miravik.Common.BeautifulTableConfig cfg,
            System.Globalization.NumberFormatInfo nfi,
            Dictionary<(int, int), string> cache = null)
        {
            switch (kind)
            {
                case Miravik.Common.BeautifulTableColumnKind.String:
                    PptSetColumnDataParagraphAlignment(table, col, dataStartRow, dataEndRow, Microsoft.Office.Interop.PowerPoint.PpParagraphAlignment.ppAlignLeft);
                    break;
                case Miravik.Common.BeautifulTableColumnKind.Date:
                case Miravik.Common.BeautifulTableColumnKind.Time:
                    PptSetColumnDataParagraphAlignment(table, col, dataStartRow, dataEndRow, Microsoft.Office.Interop.PowerPoint.PpParagraphAlignment.ppAlignCenter);
                    break;
                case Miravik.Common.BeautifulTableColumnKind.Percentage:
                    PptSetColumnDataParagraphAlignment(table, col, dataStartRow, dataEndRow, Microsoft.Office.Interop.PowerPoint.PpParagraphAlignment.ppAlignLeft);
                    break;
                case Miravik.Common.BeautifulTableColumnKind.Amount:
                    for (int r = dataStartRow; r <= dataEndRow; r++)
                    {
                        string t = TryGetPptCellPlainText(table, r, col, cache);
                        if (string.IsNullOrWhiteSpace(t) || !PptTryParseLooseNumber(t, out double v))
                        {
                            continue;
                        }
                        // Rounding is half away from zero to AmountRoundDecimalPlaces, clamped to
                        // 0-15. With 0 places, 2.5 becomes 3 and -2.5 becomes -3.
                        if (cfg.AmountUseRoundFormula)
                        {
                            int dp = Math.Max(0, Math.Min(15, cfg.AmountRoundDecimalPlaces));
                            v = Math.Round(v, dp, MidpointRounding.AwayFromZero);
                        }
                        string outS = FormatPptNumberBySimpleExcelPatterns(v, cfg.AmountNumberFormat, nfi);
                        PptTrySetCellPlainText(table, r, col, outS);
                        if (cache != null)
                        {
                            cache[(r, col)] = outS;
                        }
                    }
                    PptSetColumnDataParagraphAlignment(table, col, dataStartRow, dataEndRow, Microsoft.Office.Interop.PowerPoint.PpParagraphAlignment.ppAlignRight);
                    break;
                case Miravik.Common.BeautifulTableColumnKind.Quantity:
                {
                    // The grouping and decimal choices are made once per column from the sample,
                    // before any cell is rewritten, so every number in the column ends up in the
                    // same format.
                    bool cth = PptColumnSampleSuggestsThousands(table, col, dataStartRow, dataEndRow, cfg, cache);
                    string dp = PptBuildQuantityOrInferredDecimalPart(table, col, dataStartRow, dataEndRow, cfg, cache);
                    for (int r = dataStartRow; r <= dataEndRow; r++)
                    {
                        string t = TryGetPptCellPlainText(table, r, col, cache);
                        if (string.IsNullOrWhiteSpace(t) || !PptTryParseLooseNumber(t, out double v))
                        {
                            continue;
                        }
                        string outS = FormatPptQuantityOrInferredNumber(v, cth, dp, nfi);
                        PptTrySetCellPlainText(table, r, col, outS);
                        if (cache != null)
                        {
                            cache[(r, col)] = outS;
                        }
                    }
                    PptSetColumnDataParagraphAlignment(table, col, dataStartRow, dataEndRow, Microsoft.Office.Interop.PowerPoint.PpParagraphAlignment.ppAlignRight);
                    break;
                }
                case Miravik.Common.BeautifulTableColumnKind.QuantityInferred:
                {
                    bool cth = PptColumnSampleSuggestsThousands(table, col, dataStartRow, dataEndRow, cfg, cache);
                    string dp = PptBuildQuantityOrInferredDecimalPart(table, col, dataStartRow, dataEndRow, cfg, cache);
                    // QuantityInferred reuses the amount rounding setting. infer0 is the clamped
                    // number of places when AmountUseRoundFormula is on, and -1 means no rounding.
                    int infer0 = cfg.AmountUseRoundFormula ? Math.Max(0, Math.Min(15, cfg.AmountRoundDecimalPlaces)) : -1;
                    for (int r = dataStartRow; r <= dataEndRow; r++)
                    {
                        string t = TryGetPptCellPlainText(table, r, col, cache);
                        if (string.IsNullOrWhiteSpace(t) || !PptTryParseLooseNumber(t, out double v))
                        {
                            continue;
                        }
                        if (infer0 >= 0)
                        {
                            v = Math.Round(v, infer0, MidpointRounding.AwayFromZero);
                        }
                        string outS = FormatPptQuantityOrInferredNumber(v, cth, dp, nfi);
                        PptTrySetCellPlainText(table, r, col, outS);
                        if (cache != null)
                        {
                            cache[(r, col)] = outS;
                        }
                    }
                    PptSetColumnDataParagraphAlignment(table, col, dataStartRow, dataEndRow, Microsoft.Office.Interop.PowerPoint.PpParagraphAlignment.ppAlignRight);
                    break;
                }
                case Miravik.Common.BeautifulTableColumnKind.Default:
                default:
                    PptSetColumnDataParagraphAlignment(table, col, dataStartRow, dataEndRow, Microsoft.Office.Interop.PowerPoint.PpParagraphAlignment.ppAlignLeft);
                    break;
            }
        }

        /// <summary>按文本长度粗算列宽并约束总宽（不依赖逐单元格真实换行测量）。</summary>
        private static void TryAutoFitPptTableColumnsRough(
            Microsoft.Office.Interop.PowerPoint.Table table,
            PowerPointHeaderInfo hi,
            bool headerEnabled,
            Microsoft.Office.Interop.PowerPoint.Shape tableShape = null)
        {
            try
            {
                if (table == null || hi == null)
                {
                    return;
                }
                // The rows measured start at the header when one is styled, otherwise at
                // DataStartRow. Texts are read fresh from the table, so the numbers just rewritten
                // by the column-kind pass are the ones measured.
                int r0 = headerEnabled && hi.HasHeader ? hi.HeaderStartRow : hi.DataStartRow;
                int r1 = hi.DataEndRow;
                if (r1 < r0)
                {
                    return;
                }
                int ncol = hi.EndColumn - hi.StartColumn + 1;
                if (ncol <= 0)
                {
                    return;
                }
                float[] cw = new float[ncol];
                float[] want = new float[ncol];
                float sum = 0f;
                for (int k = 0; k < ncol; k++)
                {
                    int col = hi.StartColumn + k;
                    int maxLen = 0;
                    for (int r = r0; r <= r1; r++)
                    {
                        string t = PptReadCellTextQuick(table, r, col);
                        if (!string.IsNullOrEmpty(t))
                        {
                            maxLen = Math.Max(maxLen, t.Length);
                        }
                    }
                    try
                    {
                        cw[k] = table.Columns[col].Width;
                    }
                    catch
                    {
                        cw[k] = 0f;
                    }
                    // The rough width is 14 pt plus 5.6 pt per character of the longest text,
                    // capped at 480 pt, and a column never shrinks below its current width at this
                    // step. A longest cell of 20 characters gives 14 + 112 = 126 pt.
                    float roughW = Math.Min(480f, 14f + maxLen * 5.6f);
                    want[k] = Math.Max(cw[k], roughW);
                    sum += want[k];
                }
                // maxW is the room from the table's left edge to 5 pt short of the slide's right
                // edge. -1 means no limit, which applies when no tableShape was given, when that
                // room is not positive, or when reading fails.
                float maxW = -1f;
                try
                {
                    var app = Miravik.Common.PptStaHandler.Instance?.GetApplication();
                    if (app != null && tableShape != null)
                    {
                        float sw = app.ActivePresentation.PageSetup.SlideWidth;
                        float tblL = tableShape.Left;
                        maxW = sw - tblL - 5f;
                        if (maxW <= 0f)
                        {
                            maxW = -1f;
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Info("PPT 自适应列宽：获取画布上限失败，降级为不约束总宽：" + ex.Message);
                    maxW = -1f;
                }
                // When the wanted widths add up to more than the room, they are all scaled by the
                // same ratio, and each is kept at 20 pt or more. For example, wants of 300 and 500
                // with 600 pt of room give a ratio of 0.75, so 225 and 375.
                if (maxW > 0f && sum > maxW)
                {
                    float ratio = maxW / sum;
                    for (int k = 0; k < ncol; k++)
                    {
                        want[k] = Math.Max(20f, want[k] * ratio);
                    }
                }
                for (int k = 0; k < ncol; k++)
                {
                    int col = hi.StartColumn + k;
                    try
                    {
                        // Columns within 0.5 pt of their current width are left alone, so
                        // unchanged columns cost no COM write.
                        if (Math.Abs(want[k] - cw[k]) > 0.5f)
                        {
                            table.Columns[col].Width = want[k];
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info("PPT 表格列宽粗略自适应跳过: " + ex.Message);
            }
        }

        #endregion

        /// <summary>
        /// Only data maintainers may import. The selected table is read on the STA handler into a
        /// style object by ExtractStyleFromPptTable, serialized with JsonConvert and sent to
        /// ImportStyle with OverwriteExisting false. Progress goes out at 0 and 90 from here, and
        /// at 10 to 70 from the extractor. A rejected import is thrown with the server's message,
        /// so one catch sends every failure as ImportStyleResponse.
        /// </summary>
        private static async Task<JToken> HandleImportStyle(JToken payload, Miravik.Mix.WebViewUserControl form)
        {
            try
            {
                LogHelper.Info("=== PPT ImportStyle 开始处理 ===");

                if (!License.UserSession.IsDataMaintainer)
                {
                    throw new Exception("权限不足，仅数据人员可上传样式");
                }

                var app = PptStaHandler.Instance.GetApplication();
                if (app == null || app.ActivePresentation == null)
                {
                    throw new Exception("PowerPoint应用程序未初始化");
                }

                var styleName = payload?["name"]?.ToString();
                if (string.IsNullOrWhiteSpace(styleName))
                {
                    throw new Exception("样式名称不能为空");
                }

                var window = app.ActiveWindow;
                if (window?.View == null)
                {
                    throw new Exception("没有活动窗口");
                }

                var slide = (Microsoft.Office.Interop.PowerPoint.Slide)window.View.Slide;
                if (slide == null)
                {
                    throw new Exception("没有当前幻灯片");
                }

                var tableShape = GetSelectedTableShape(app, slide);
                if (tableShape?.Table == null)
                {
                    throw new Exception("请先选择要导入的表格");
                }

                var table = tableShape.Table;

                // 发送进度更新
                form.SendSafeMessage("ExtractStyleProgress", new { progress = 0, message = "开始提取样式..." });

                // 在STA线程中提取样式
                object styleConfig = null;
                // styleConfig is assigned inside the delegate and read after the await, so
                // extraction has finished before serialization starts.
                await PptStaHandler.Instance.InvokeOnSTAAsync(() =>
                {
                    styleConfig = ExtractStyleFromPptTable(table, styleName, form);
                });

                // 发送进度更新
                form.SendSafeMessage("ExtractStyleProgress", new { progress = 90, message = "正在上传样式..." });

                // 序列化样式配置为JSON
                string jsonContent = JsonConvert.SerializeObject(styleConfig);

                // 调用API导入样式
                var importResult = Miravik.Mix.Common.BeautificationTableApiHandler.ImportStyle(new Miravik.Mix.Common.BeautificationTableApiHandler.ImportStyleRequest
                {
                    JsonContent = jsonContent,
                    OverwriteExisting = false
                });

                if (importResult.Success)
                {
                    var response = new { success = true, message = importResult.Message };
                    form.SendSafeMessage("ImportStyleResponse", response);
                    InfoBox.ShowInfo("样式导入成功！");
                    return JToken.FromObject(response);
                }
                else
                {
                    throw new Exception(importResult.Message ?? "导入样式失败");
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"PPT导入样式失败: {ex.Message}", ex);
                var response = new { success = false, message = ex.Message };
                form.SendSafeMessage("ImportStyleResponse", response);
                return JToken.FromObject(response);
            }
        }

        // 保存个人样式（从PPT提取真实颜色）
        private static async Task<JToken> HandleSaveLocalStyle(JToken payload, Miravik.Mix.WebViewUserControl form)
        {
            // Uses the same extraction as the import handler, but stores the result locally
            // through PersonalStyleStorage under the lower-cased product key instead of uploading
            // it. No maintainer role is required.
            try
            {
                LogHelper.Info("=== PPT SaveLocalStyle 开始处理 ===");

                var app = PptStaHandler.Instance.GetApplication();
                if (app == null || app.ActivePresentation == null)
                {
                    throw new Exception("PowerPoint应用程序未初始化");
                }

                var styleName = payload?["name"]?.ToString();
                if (string.IsNullOrWhiteSpace(styleName))
                {
                    throw new Exception("样式名称不能为空");
                }

                var window = app.ActiveWindow;
                if (window?.View == null)
                {
                    throw new Exception("没有活动窗口");
                }

                var slide = (Microsoft.Office.Interop.PowerPoint.Slide)window.View.Slide;
                if (slide == null)
                {
                    throw new Exception("没有当前幻灯片");
                }

                var tableShape = GetSelectedTableShape(app, slide);
                if (tableShape?.Table == null)
                {
                    throw new Exception("请先选择要保存的表格");
                }

                var table = tableShape.Table;

                // 发送进度更新
                form.SendSafeMessage("ExtractStyleProgress", new { progress = 0, message = "开始提取样式..." });

                // 🔥 关键：从PPT表格提取真实颜色配置（不是默认值）
                object styleConfig = null;
                await PptStaHandler.Instance.InvokeOnSTAAsync(() =>
                {
                    styleConfig = ExtractStyleFromPptTable(table, styleName, form);
                });

                // 构建个人样式格式（带id和isPersonal）
                var personalStyle = JObject.FromObject(styleConfig);
                // The id is "local_" followed by DateTime.Now.Ticks, so ids saved on one machine
                // increase over time. The name is written again so the stored name is exactly the
                // requested one.
                personalStyle["id"] = "local_" + DateTime.Now.Ticks;
                personalStyle["isPersonal"] = true;
                personalStyle["name"] = styleName; // 确保名称一致

                Miravik.Mix.Common.PersonalStyleStorage.Save(License.License.productKey.ToString().ToLower(), personalStyle);

                var response = new { success = true, data = personalStyle };
                form.SendSafeMessage("SaveLocalStyleResponse", response);
                // The reply is sent before the final 100% progress message, so the page receives
                // the saved style first.
                form.SendSafeMessage("ExtractStyleProgress", new { progress = 100, message = "保存完成" });
                return JToken.FromObject(response);
            }
            catch (Exception ex)
            {
                LogHelper.Error($"PPT保存个人样式失败: {ex.Message}", ex);
                var response = new { success = false, message = ex.Message };
                form.SendSafeMessage("SaveLocalStyleResponse", response);
                return JToken.FromObject(response);
            }
        }

        // 加载个人样式
        private static async Task<JToken> HandleLoadLocalStyles(JToken payload, Miravik.Mix.WebViewUserControl form)
        {
            try
            {
                // Loads the stored styles for the same lower-cased product key that saving and
                // deleting use. The reply goes out as LocalStylesLoaded and is also returned.
                var styles = Miravik.Mix.Common.PersonalStyleStorage.Load(License.License.productKey.ToString().ToLower());

                var response = new { success = true, data = styles };
                form.SendSafeMessage("LocalStylesLoaded", response);
                return await Task.FromResult(JToken.FromObject(response));
            }
            catch (Exception ex)
            {
                LogHelper.Error($"PPT加载个人样式失败: {ex.Message}", ex);
                var response = new { success = false, message = ex.Message, data = (object)null };
                form.SendSafeMessage("LocalStylesLoaded", response);
                return JToken.FromObject(response);
            }
        }

        // 删除个人样式
        private static async Task<JToken> HandleDeleteLocalStyle(JToken payload, Miravik.Mix.WebViewUserControl form)
        {
            try
            {
                // Deletes by the exact id string given, such as a "local_" id created by
                // HandleSaveLocalStyle. A blank id throws before storage is touched.
                string id = payload?["id"]?.ToString();
                if (string.IsNullOrWhiteSpace(id))
                {
                    throw new Exception("样式ID不能为空");
                }

                Miravik.Mix.Common.PersonalStyleStorage.Delete(License.License.productKey.ToString().ToLower(), id);

                var response = new { success = true, id = id };
                form.SendSafeMessage("DeleteLocalStyleResponse", response);
                return await Task.FromResult(JToken.FromObject(response));
            }
            catch (Exception ex)
            {
                LogHelper.Error($"PPT删除个人样式失败: {ex.Message}", ex);
                var response = new { success = false, message = ex.Message };
                form.SendSafeMessage("DeleteLocalStyleResponse", response);
                return JToken.FromObject(response);
            }
        }

        /// <summary>
        /// Reverses ApplyStyleToTableDirectly by sampling a few cells and returning an anonymous
        /// object with the keys that path reads, booleans written as 1 or 0 for GetBoolValue. The
        /// header, data, zebra and total-row fills are sampled from the second column where there
        /// is one. The first and last columns are compared against them separately. A failure
        /// inside any sampling step leaves that step's defaults in the result.
        /// </summary>
        private static object ExtractStyleFromPptTable(Microsoft.Office.Interop.PowerPoint.Table table, string styleName, Miravik.Mix.WebViewUserControl form)
        {
            int rowCount = table.Rows.Count;
            int columnCount = table.Columns.Count;

            if (rowCount < 1 || columnCount < 1)
            {
                throw new Exception("表格行列数无效");
            }

            form.SendSafeMessage("ExtractStyleProgress", new { progress = 10, message = "正在识别表头..." });

            // 识别表头
            var headerInfo = DetectTableHeader(table, true);
            int headerStart = headerInfo.HeaderStartRow;
            int dataStart = headerInfo.DataStartRow;
            int dataEnd = headerInfo.DataEndRow;
            int colStart = headerInfo.StartColumn;
            int colEnd = headerInfo.EndColumn;

            form.SendSafeMessage("ExtractStyleProgress", new { progress = 20, message = "正在提取表头样式..." });

            // 1. 提取表头样式 - 只在表头行和数据行不同时才启用
            string headerFillColor = "#F3F4F6";
            string headerFontColor = "#000000";
            bool headerEnabled = false;

            if (headerInfo.HasHeader && headerStart > 0 && dataStart <= rowCount)
            {
                try
                {
                    var headerCell = table.Cell(headerStart, colStart);
                    headerFillColor = PptCellFillToHex(headerCell);
                    headerFontColor = PptCellFontColorToHex(headerCell);

                    // 检查表头行和数据行是否真的不同
                    int firstDataCol = colStart < colEnd ? colStart + 1 : colStart;
                    var dataCell = table.Cell(dataStart, firstDataCol);
                    string dataFill = PptCellFillToHex(dataCell);

                    // The header is kept only if its fill, or failing that its font color, differs
                    // from the first data row. A header that looks like data is dropped.
                    headerEnabled = (headerFillColor != dataFill);

                    if (!headerEnabled)
                    {
                        try
                        {
                            string dataFont = PptCellFontColorToHex(dataCell);
                            headerEnabled = (headerFontColor != dataFont);
                        }
                        catch
                        {
                        }
                    }
                }
                catch
                {
                }
            }

            // 如果没有表头差异,则将所有行作为数据行
            if (!headerEnabled)
            {
                // Without a distinct header, the data range starts at the detected header row and
                // runs to the last row. Blank rows above the first row with text stay outside it.
                dataStart = Math.Max(1, headerStart > 0 ? headerStart : 1);
                dataEnd = rowCount;
            }

            form.SendSafeMessage("ExtractStyleProgress", new { progress = 30, message = "正在提取基础样式..." });

            // 2. 提取基础数据区域样式
            string dataFillColor = "#FFFFFF";
            string defaultFillColor = "#FFFFFF";
            string dataFontColor = "#000000";

            if (dataStart <= rowCount)
            {
                try
                {
                    int firstDataCol = colStart < colEnd ? colStart + 1 : colStart;
                    defaultFillColor = PptCellFillToHex(table.Cell(dataStart, firstDataCol));
                    dataFillColor = defaultFillColor;
                    dataFontColor = PptCellFontColorToHex(table.Cell(dataStart, firstDataCol));
                }
                catch
                {
                }
            }

            form.SendSafeMessage("ExtractStyleProgress", new { progress = 40, message = "正在检查隔行变色..." });

            // 3. 检查隔行变色
            bool zebraStripeEnabled = false;
            string zebraStripeColor = "#F0F0F0";
            // At most the first 10 data rows are sampled, and at least 2 are needed to test for
            // stripes.
            int checkRows = Math.Min(dataEnd - dataStart + 1, 10);
            if (checkRows >= 2)
            {
                try
                {
                    int firstDataCol = colStart < colEnd ? colStart + 1 : colStart;
                    var colors = new List<string>();
                    for (int r = dataStart; r < dataStart + checkRows; r++)
                    {
                        colors.Add(PptCellFillToHex(table.Cell(r, firstDataCol)));
                    }
                    // An A B A B pattern over four samples, or just two different first colors,
                    // marks zebra stripes. The stripe color is whichever of the first two differs
                    // from defaultFillColor, and that is the first data row's fill. So white
                    // followed by grey records grey as the stripe color.
                    if (colors.Count >= 4 && colors[0] == colors[2] && colors[1] == colors[3] && colors[0] != colors[1])
                    {
                        zebraStripeEnabled = true;
                        zebraStripeColor = colors[0] != defaultFillColor ? colors[0] : colors[1];
                    }
                    else if (colors.Count >= 2 && colors[0] != colors[1])
                    {
                        zebraStripeEnabled = true;
                        zebraStripeColor = colors[0] != defaultFillColor ? colors[0] : colors[1];
                    }
                }
                catch
                {
                }
            }

            form.SendSafeMessage("ExtractStyleProgress", new { progress = 50, message = "正在提取边框样式..." });

            // 4. 检查边框
            bool outerBorderEnabled = false;
            string outerBorderColor = "#000000";
            string outerBorderStyle = "none";
            try
            {
                // The outer border is read from the top edge of the top-left cell alone, where -1
                // is msoTrue. Its weight becomes a style name through PptBorderWeightToStyle.
                var topLine = table.Cell(1, colStart).Borders[Microsoft.Office.Interop.PowerPoint.PpBorderType.ppBorderTop];
                if ((int)topLine.Visible == -1 && topLine.Weight > 0)
                {
                    outerBorderEnabled = true;
                    outerBorderStyle = PptBorderWeightToStyle(topLine.Weight);
                    outerBorderColor = Miravik.Mix.Common.BeautificationTableApiHandler.FromOleColor(topLine.ForeColor.RGB, true);
                }
            }
            catch
            {
            }

            bool innerBordersEnabled = false;
            string innerBordersColor = "#000000";
            string innerBordersStyle = "none";
            bool innerHorizontal = false;
            bool innerVertical = false;
            // Inner borders are read from the first cell of the first data row: its bottom edge
            // for horizontal lines and its right edge for vertical lines. When both are present,
            // the horizontal line's style and color are kept.
            if (dataStart < dataEnd)
            {
                try
                {
                    var bottomLine = table.Cell(dataStart, colStart).Borders[Microsoft.Office.Interop.PowerPoint.PpBorderType.ppBorderBottom];
                    if ((int)bottomLine.Visible == -1 && bottomLine.Weight > 0)
                    {
                        innerBordersEnabled = true;
                        innerHorizontal = true;
                        innerBordersStyle = PptBorderWeightToStyle(bottomLine.Weight);
                        innerBordersColor = Miravik.Mix.Common.BeautificationTableApiHandler.FromOleColor(bottomLine.ForeColor.RGB, true);
                    }
                }
                catch
                {
                }
                try
                {
                    if (colStart < colEnd)
                    {
                        var rightLine = table.Cell(dataStart, colStart).Borders[Microsoft.Office.Interop.PowerPoint.PpBorderType.ppBorderRight];
                        if ((int)rightLine.Visible == -1 && rightLine.Weight > 0)
                        {
                            innerBordersEnabled = true;
                            innerVertical = true;
                            if (innerBordersStyle == "none")
                            {
                                innerBordersStyle = PptBorderWeightToStyle(rightLine.Weight);
                                innerBordersColor = Miravik.Mix.Common.BeautificationTableApiHandler.FromOleColor(rightLine.ForeColor.RGB, true);
                            }
                        }
                    }
                }
                catch
                {
                }
            }

            form.SendSafeMessage("ExtractStyleProgress", new { progress = 60, message = "正在检查首列和尾列样式..." });

            // 5. 检查首列和尾列样式
            bool firstColumnEnabled = false;
            string firstColumnFillColor = "#F9FAFB";
            string firstColumnFontColor = "#000000";
            bool lastColumnEnabled = false;
            string lastColumnFillColor = "#FFF5F5";
            string lastColumnFontColor = "#000000";
            // A first or last column counts as styled only if its fill in the first data row
            // differs from the data fill, from white and from the zebra color. A last column with
            // the same fill as the styled first column is not recorded as a separate last-column
            // style.
            if (dataStart <= rowCount && colEnd > colStart)
            {
                try
                {
                    string firstColFill = PptCellFillToHex(table.Cell(dataStart, colStart));
                    if (firstColFill != defaultFillColor && firstColFill != dataFillColor && firstColFill != "#FFFFFF")
                    {
                        if (!zebraStripeEnabled || firstColFill != zebraStripeColor)
                        {
                            firstColumnEnabled = true;
                            firstColumnFillColor = firstColFill;
                            firstColumnFontColor = PptCellFontColorToHex(table.Cell(dataStart, colStart));
                        }
                    }
                }
                catch
                {
                }
                try
                {
                    string lastColFill = PptCellFillToHex(table.Cell(dataStart, colEnd));
                    if (lastColFill != defaultFillColor && lastColFill != dataFillColor && lastColFill != "#FFFFFF")
                    {
                        if (!zebraStripeEnabled || lastColFill != zebraStripeColor)
                        {
                            if (!firstColumnEnabled || lastColFill != firstColumnFillColor)
                            {
                                lastColumnEnabled = true;
                                lastColumnFillColor = lastColFill;
                                lastColumnFontColor = PptCellFontColorToHex(table.Cell(dataStart, colEnd));
                            }
                        }
                    }
                }
                catch
                {
                }
            }

            form.SendSafeMessage("ExtractStyleProgress", new { progress = 70, message = "正在检查汇总行..." });

            // 6. 检查汇总行样式
            bool hasTotalRow = false;
            string totalRowFillColor = "#F0F9FF";
            string totalRowFontColor = "#000000";
            // The last data row counts as a total row when its fill differs in the same way. Its
            // font color is read from the first column, while its fill is read from the sampled
            // column.
            if (dataEnd > dataStart && dataEnd <= rowCount)
            {
                try
                {
                    int checkCol = colStart < colEnd ? colStart + 1 : colStart;
                    string totalFill = PptCellFillToHex(table.Cell(dataEnd, checkCol));
                    if (totalFill != defaultFillColor && totalFill != dataFillColor && totalFill != "#FFFFFF")
                    {
                        if (!zebraStripeEnabled || totalFill != zebraStripeColor)
                        {
                            hasTotalRow = true;
                            totalRowFillColor = totalFill;
                            totalRowFontColor = PptCellFontColorToHex(table.Cell(dataEnd, colStart));
                        }
                    }
                }
                catch
                {
                }
            }

            // 构建样式配置
            return new
            {
                name = styleName,
                appliesTo = new[] { "table" },
                dataFillColor = dataFillColor,
                defaultFillColor = defaultFillColor,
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
                innerBordersHorizontal = innerHorizontal ? 1 : 0,
                innerBordersVertical = innerVertical ? 1 : 0,
                headerEnabled = headerEnabled ? 1 : 0,
                headerFillColor = headerFillColor,
                headerFontColor = headerFontColor,
                headerBorderColor = "#000000",
                headerBorderStyle = "none",
                firstColumnEnabled = firstColumnEnabled ? 1 : 0,
                firstColumnBold = 0,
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

        /// <summary>
        /// Only solid fills are reported. Gradient, pattern, no fill and read errors all come back
        /// as "#FFFFFF", so an unfilled cell reads the same as a white one.
        /// </summary>
        private static string PptCellFillToHex(Microsoft.Office.Interop.PowerPoint.Cell cell)
        {
            try
            {
                var fillFormat = cell.Shape.Fill;
                if (fillFormat.Type == Microsoft.Office.Core.MsoFillType.msoFillSolid)
                {
                    int color = fillFormat.ForeColor.RGB;
                    return Miravik.Mix.Common.BeautificationTableApiHandler.FromOleColor(color, true);
                }
            }
            catch
            {
            }
            return "#FFFFFF";
        }

        /// <summary>
        /// Reads the font color of the whole text range through TextFrame2, then through the legacy
        /// TextFrame. If both fail it returns "#000000".
        /// </summary>
        private static string PptCellFontColorToHex(Microsoft.Office.Interop.PowerPoint.Cell cell)
        {
            try
            {
                var textRange2 = cell.Shape.TextFrame2.TextRange;
                int color = textRange2.Font.Fill.ForeColor.RGB;
                return Miravik.Mix.Common.BeautificationTableApiHandler.FromOleColor(color, false);
            }
            catch
            {
            }
            try
            {
                var textRange = cell.Shape.TextFrame.TextRange;
                int color = textRange.Font.Color.RGB;
                return Miravik.Mix.Common.BeautificationTableApiHandler.FromOleColor(color, false);
            }
            catch
            {
            }
            return "#000000";
        }

        /// <summary>
        /// Maps a weight back to a style name in bands: 2 pt or more is thick, 1.4 pt up to 2 pt is
        /// medium, and anything above 0 is solid. With BorderStyleToWeight, a 1.5 pt line
        /// round-trips as medium and a 3 pt line as thick.
        /// </summary>
        private static string PptBorderWeightToStyle(float weight)
        {
            if (weight <= 0)
                return "none";
            if (weight >= 2.0f)
                return "thick";
            if (weight >= 1.4f)
                return "medium";
            return "solid";
        }

        /// <summary>
        /// 获取布尔值
        /// </summary>
        private static bool GetBoolValue(JToken token, string path, bool defaultValue = false)
        {
            // Integer tokens are true when non-zero. Other tokens go through ToObject<bool>, which
            // accepts true and false and strings such as "true". A null token, a missing key or a
            // failed conversion gives the default.
            try
            {
                if (token == null) return defaultValue;
                var value = token[path];
                if (value == null) return defaultValue;

                if (value.Type == JTokenType.Integer)
                {
                    return value.ToObject<int>() != 0;
                }
                else
                {
                    return value.ToObject<bool>();
                }
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// 获取字符串值
        /// </summary>
        private static string GetStringValue(JToken token, string path, string defaultValue = "")
        {
            // Returns the token's ToString, so a number comes back as its text. A JSON null value
            // counts as present and returns an empty string, not the default, and HexToColor then
            // treats it as black.
            try
            {
                if (token == null) return defaultValue;
                var value = token[path];
                if (value == null) return defaultValue;
                return value.ToString();
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// 应用边框颜色
        /// </summary>
        private static void ApplyBordersColor(Microsoft.Office.Interop.PowerPoint.Table table, JToken styleConfig, PowerPointHeaderInfo headerInfo)
        {
            // 边框颜色已经在ApplyBorders中处理了
        }

        /// <summary>
        /// 应用隔列变色样式
        /// </summary>
        private static void ApplyZebraColumnStyle(Microsoft.Office.Interop.PowerPoint.Table table, JToken styleConfig, PowerPointHeaderInfo headerInfo)
        {
            try
            {
                bool zebraColumnEnabled = GetBoolValue(styleConfig, "zebraColumnEnabled", false);
                if (!zebraColumnEnabled)
                    return;

                string zebraColumnColor = GetStringValue(styleConfig, "zebraColumnColor", "#F0F0F0");
                System.Drawing.Color color = HexToColor(zebraColumnColor);

                for (int row = headerInfo.DataStartRow; row <= headerInfo.DataEndRow; row++)
                {
                    for (int col = headerInfo.StartColumn; col <= headerInfo.EndColumn; col++)
                    {
                        bool isEvenColumn = ((col - headerInfo.StartColumn) % 2) == 1;

                        if (isEvenColumn)
                        {
                            try
                            {
                                var shape = table.Cell(row, col).Shape;
                                Miravik.Component.CellFillHelper.SetCellBackgroundRobust(shape.Fill, color);
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Warn($"设置隔列颜色失败({row}, {col}): {ex.Message}");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("应用隔列变色样式失败: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// 应用负值颜色
        /// </summary>
        private static void ApplyNegativeValueColor(Microsoft.Office.Interop.PowerPoint.Table table, string negativeFontColor, PowerPointHeaderInfo headerInfo)
        {
            try
            {
                System.Drawing.Color color = HexToColor(negativeFontColor);
                int colorRGB = color.ToArgb() & 0xFFFFFF;

                for (int row = headerInfo.DataStartRow; row <= headerInfo.DataEndRow; row++)
                {
                    for (int col = headerInfo.StartColumn; col <= headerInfo.EndColumn; col++)
                    {
                        try
                        {
                            var shape = table.Cell(row, col).Shape;
                            var textRange = shape.TextFrame2.TextRange;
                            string text = textRange.Text;

                            // 尝试解析数字
                            if (!string.IsNullOrWhiteSpace(text))
                            {
                                string cleaned = text.Replace("¥", "").Replace("$", "").Replace(",", "").Replace(" ", "");
                                double value;
                                if (double.TryParse(cleaned, out value) && value < 0)
                                {
                                    textRange.Font.Fill.ForeColor.RGB = colorRGB;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Warn($"设置负值颜色失败({row}, {col}): {ex.Message}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("应用负值颜色失败: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// 获取整数值
        /// </summary>
        private static int GetIntValue(JToken token, string path, int defaultValue = 0)
        {
            // A null token, a missing key or an unconvertible value gives the default.
            // ApplyBorders passes -1 as the default, which means no border preset.
            try
            {
                if (token == null) return defaultValue;
                var value = token[path];
                if (value == null) return defaultValue;
                return value.ToObject<int>();
            }
            catch
            {
                return defaultValue;
            }
        }
    }
}
