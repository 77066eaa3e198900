// ================================================================
// 计量规则书专用任务窗格
// 使用 WebView2 加载规范阅读网页，目录、正文和搜索按需读取。
// ================================================================
using Miravik.Common;
using Miravik.Mix;
using Miravik.Mix.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MelraTec.Component
{
    public static class MeasurementRuleBookWindow
    {
        /// <summary>
        /// Passed as the key to the help and feedback calls near the end of the handler.
        /// </summary>
        public const string ButtonId = "btnMeasurementRuleBook";
        private const string HtmlName = "MeasurementRuleBook.html";

        /// <summary>
        /// Asks a fresh repository for its books with the flag set to true; ListMenuBooks below
        /// differs only by passing false.
        /// </summary>
        public static JArray ListBooks()
        {
            return new MeasurementRuleBookRepository().ListBooks(true);
        }

        public static JArray ListMenuBooks()
        {
            return new MeasurementRuleBookRepository().ListBooks(false);
        }

        /// <summary>
        /// Opens with no config callbacks and no catalog action, so LoadBookConfig returns the
        /// default settings, while SaveBookConfig and OpenRuleBookCatalog fail with an
        /// InvalidOperationException that is shown as a warning.
        /// </summary>
        public static WebViewUserControl Show(string bookId)
        {
            return Show(bookId, null, null, null);
        }

        public static WebViewUserControl Show(string bookId, Func<string> loadConfig, Action<string> saveConfig)
        {
            return Show(bookId, loadConfig, saveConfig, null);
        }

        /// <summary>
        /// Returns the WebView control with one message handler attached, or null if anything fails
        /// while building it, so callers must check for null.
        /// </summary>
        public static WebViewUserControl Show(string bookId, Func<string> loadConfig, Action<string> saveConfig, Action openCatalog)
        {
            try
            {
                var repository = new MeasurementRuleBookRepository();
                // The page must exist on disk before its local URL is built; a missing file throws
                // FileNotFoundException, which the outer catch turns into an error box and a null
                // result.
                var page = Path.Combine(MiravikInfo.CurrentPath, "CostHtml", HtmlName);
                if (!File.Exists(page))
                    throw new FileNotFoundException("计量规则网页未部署到：" + page, page);

                var url = MiravikInfo.GetLocalUrl(@"CostHtml\MeasurementRuleBook.html");
                // The book id is escaped for the query string, so "a b" becomes "?bookId=a%20b"; a
                // blank id opens the page with no preselected book.
                if (!string.IsNullOrWhiteSpace(bookId))
                    url = url + "?bookId=" + Uri.EscapeDataString(bookId);
                LogHelper.Info("打开计量规则网页：" + url);
                var control = new WebViewUserControl(url);
                // Insert guard shared by all handler calls on this control: 0 means idle and 1
                // means an insert is running, and it is switched only with Interlocked.
                int exporting = 0;
                // Holds the token source of the current book download, so a newer download, an
                // explicit cancel or disposing the control can stop it.
                var bookDownload = default(CancellationTokenSource);
                // Disposing the pane cancels any running download; ObjectDisposedException is
                // ignored because the source may already have been disposed by the outline
                // request's finally block.
                control.Disposed += (sender, args) =>
                {
                    try { if (bookDownload != null) bookDownload.Cancel(); }
                    catch (ObjectDisposedException) { }
                };

                // Each call resolves to a JSON reply; when id is empty, that reply is also pushed
                // to the page as an "<action>Response" message.
                control.RegisterHandler(async (action, payload, id) =>
                {
                    // Actions outside the book set return null here, before any work is done.
                    if (!IsBookAction(action)) return null;

                    JObject response;
                    try
                    {
                        // Resolved before the switch, so every case reads the book id from the
                        // payload first and uses the opened book only as a fallback.
                        var selectedBook = ResolveBookId(payload, bookId);
                        switch (action)
                        {
                            case "LoadBookConfig":
                                response = Success(LoadConfig(loadConfig));
                                break;
                            case "SaveBookConfig":
                            {
                                if (saveConfig == null) throw new InvalidOperationException("规范阅读设置存储尚未接入。");
                                // Settings may arrive nested under "config" or as the payload
                                // itself; either way only the filtered keys are saved.
                                JObject source = payload["config"] as JObject ?? payload;
                                saveConfig(FilterConfig(source).ToString(Formatting.None));
                                response = Success(null);
                                break;
                            }
                            case "ListRuleBooks":
                            {
                                // The catalog is refreshed first, and the listing then runs on a
                                // worker thread so the UI thread stays free.
                                await repository.RefreshCatalogAsync();
                                var data = new JObject();
                                data["books"] = await Task.Run(() => repository.ListBooks(true));
                                response = Success(data);
                                break;
                            }
                            case "GetBookOutline":
                            {
                                // Each outline request installs its own token source and cancels
                                // the previous one, so only the latest request keeps downloading.
                                var download = new CancellationTokenSource();
                                var previous = Interlocked.Exchange(ref bookDownload, download);
                                try { if (previous != null) previous.Cancel(); } catch (ObjectDisposedException) { }
                                try
                                {
                                    await repository.RefreshCatalogAsync(download.Token);
                                    // Progress is forwarded as BookDownloadProgress messages,
                                    // echoing requestId so the page can tell which request they
                                    // belong to.
                                    await repository.PrepareBookAsync(selectedBook,
                                        (percent, message) => control.SendSafeMessage("BookDownloadProgress",
                                            new { bookId = selectedBook, requestId = payload?["requestId"], percent, message }),
                                        download.Token);
                                    // Checked again after preparation in case cancellation came in
                                    // without PrepareBookAsync throwing.
                                    download.Token.ThrowIfCancellationRequested();
                                    var outline = await Task.Run(() => repository.GetOutline(selectedBook), download.Token);
                                    outline["statusMessage"] = repository.DownloadStatus;
                                    response = Success(outline);
                                }
                                finally
                                {
                                    // Clears the shared field only if it still holds this
                                    // request's source, so a newer request's source is left in
                                    // place, and then disposes this one.
                                    Interlocked.CompareExchange(ref bookDownload, null, download);
                                    download.Dispose();
                                }
                                break;
                            }
                            case "CancelBookDownload":
                                // Cancels whatever download is current and replies success even
                                // when none is running.
                                try { if (bookDownload != null) bookDownload.Cancel(); } catch (ObjectDisposedException) { }
                                response = Success(null);
                                break;
                            case "GetBookContent":
                                response = Success(await Task.Run(() => repository.GetContent(selectedBook, payload.Value<string>("nodeId"))));
                                break;
                            case "GetBookCover":
                                response = Success(await repository.GetManagedCoverAsync(selectedBook));
                                break;
                            case "SearchBook":
                                // A retry downloads the book again before searching, using the
                                // same replace-and-cancel pattern as the outline request but with
                                // no progress messages.
                                if (payload.Value<bool?>("retry") == true)
                                {
                                    using (var retryDownload = new CancellationTokenSource())
                                    {
                                        var old = Interlocked.Exchange(ref bookDownload, retryDownload);
                                        try { if (old != null) old.Cancel(); } catch (ObjectDisposedException) { }
                                        try
                                        {
                                            await repository.RefreshCatalogAsync(retryDownload.Token);
                                            await repository.PrepareBookAsync(selectedBook, null, retryDownload.Token);
                                        }
                                        finally { Interlocked.CompareExchange(ref bookDownload, null, retryDownload); }
                                    }
                                }
                                // Offset defaults to 0 and limit to 30 when the page omits them.
                                response = Success(await Task.Run(() => repository.Search(selectedBook, payload.Value<string>("keyword"), payload.Value<int?>("offset") ?? 0, payload.Value<int?>("limit") ?? 30)));
                                break;
                            case "GetBookAsset":
                                response = Success(await Task.Run(() => repository.GetAsset(selectedBook, payload.Value<string>("assetId"))));
                                break;
                            case "OpenRuleBookCatalog":
                            {
                                // The reply is sent before navigation, and openCatalog is queued
                                // with BeginInvoke so it runs after the handler returns; its
                                // errors cannot reach the page, so they are logged and shown in a
                                // box.
                                if (openCatalog == null) throw new InvalidOperationException("目录入口暂不可用，请点击易造价工具栏上的计量规则。");
                                var result = Success(null);
                                if (string.IsNullOrEmpty(id)) control.SendSafeMessage(action + "Response", result);
                                control.BeginInvoke(new Action(() =>
                                {
                                    try { openCatalog(); }
                                    catch (Exception navError) { LogHelper.Error("从计量规则书页返回目录失败", navError); InfoBox.ShowError("返回规范目录失败：" + navError.Message); }
                                }));
                                // Returns straight away, skipping the requestId echo at the end,
                                // so this reply carries no requestId.
                                return result;
                            }
                            case "InsertBookRules":
                            case "InsertBookBoq":
                            {
                                // Only one insert may run per control; a second concurrent request
                                // throws and is shown as a warning until the first request resets
                                // the flag.
                                if (Interlocked.CompareExchange(ref exporting, 1, 0) != 0) throw new InvalidOperationException("正在插入 Excel/WPS，请稍候。");
                                try
                                {
                                    var resolution = await Task.Run(() => repository.ResolveSelectionsForInsert(selectedBook, payload["items"]));
                                    // An oversized selection returns a plain failure without
                                    // throwing; break still passes through the finally block,
                                    // which resets the guard.
                                    if (resolution.ExceedsLimit)
                                    {
                                        InfoBox.ShowWarning("本次选择超过 20 项，请减少选中内容后再插入。");
                                        response = new JObject { ["success"] = false, ["message"] = "本次选择超过 20 项，请减少选中内容后再插入。" };
                                        break;
                                    }
                                    var selected = resolution.Items;
                                    // 「插入清单」只保留规则行，其余插入直接写入 Excel/WPS。
                                    var boqMode = action == "InsertBookBoq";
                                    IReadOnlyList<MeasurementRuleBookSelection> selections;
                                    // Bill-of-quantities mode keeps only items whose Kind is
                                    // "ruleRow"; if none remain, the ArgumentException message is
                                    // shown to the user unprefixed.
                                    if (boqMode)
                                        selections = selected.Where(item => item.Kind == "ruleRow").ToList();
                                    else
                                        selections = selected;
                                    if (selections.Count == 0)
                                        throw new ArgumentException("请先在目录中勾选需要插入清单的规则行。");
                                    MeasurementRuleBookExportResult outcome = boqMode
                                        ? await MeasurementRuleBookBoqInserter.InsertAsync(selections)
                                        : await MeasurementRuleBookExcelExporter.ExportAsync(selections);
                                    // A null or unsuccessful outcome becomes an error carrying the
                                    // inserter's own message, or a generic one if it has none.
                                    if (outcome == null || !outcome.Success)
                                        throw new InvalidOperationException(outcome?.Message ?? "插入 Excel/WPS 未完成。");
                                    // Zero inserted items is an error only when inserting rules;
                                    // in bill-of-quantities mode it is returned as success with
                                    // cancelled set to true.
                                    if (outcome.Count == 0 && !boqMode)
                                        throw new InvalidOperationException("插入规范未产生内容，请重新选择后重试。");
                                    var inner = JObject.FromObject(outcome);
                                    if (boqMode && outcome.Count == 0) inner["cancelled"] = true;
                                    response = Success(inner);
                                    // The confirmation box appears only when something was
                                    // inserted, and its undo hint depends on whether the host is
                                    // WPS.
                                    if (outcome.Count > 0)
                                        InfoBox.ShowInfo("已将 " + outcome.Count + (boqMode ? " 条清单" : " 项规范内容") + " 插入 Excel/WPS。" + (MiravikInfo.IsWps() ? "如需撤销，请使用易造价工具栏中的“撤销”。" : "可按一次 Ctrl+Z 撤销本次操作。"));
                                }
                                finally
                                {
                                    // Always reset, including on exceptions and on the limit case,
                                    // so later inserts are not blocked.
                                    Interlocked.Exchange(ref exporting, 0);
                                }
                                break;
                            }
                            case "BookHelp":
                                // Help and feedback return the serialized helper result directly
                                // instead of wrapping it with Success.
                                response = JObject.FromObject(CostCalculationHelpActions.OpenHelp(ButtonId, "计量规则规范", null));
                                break;
                            case "BookFeedback":
                                response = JObject.FromObject(CostCalculationHelpActions.OpenFeedback(ButtonId, "计量规则规范"));
                                break;
                            // Reached only if the switch and IsBookAction's list stop matching; it
                            // keeps unknown actions returning null.
                            default:
                                return null;
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation produces a cancelled reply with no dialog, unlike the other
                        // failures below.
                        response = new JObject { ["success"] = false, ["cancelled"] = true, ["message"] = "规范下载已取消，可重新打开后继续。" };
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error("计量规则规范操作失败：" + action, ex);
                        // ArgumentException messages are shown as written and all others get a
                        // prefix; argument and invalid-operation errors show as warnings, and
                        // everything else as errors.
                        string msg = ex is ArgumentException ? ex.Message : "计量规则操作失败：" + ex.Message;
                        if (ex is ArgumentException || ex is InvalidOperationException) InfoBox.ShowWarning(msg); else InfoBox.ShowError(msg);
                        response = new JObject { ["success"] = false, ["message"] = msg };
                    }

                    // Copies the page's requestId onto the reply so the page can match it to its
                    // request.
                    if (payload?["requestId"] != null) response["requestId"] = payload["requestId"].DeepClone();
                    if (string.IsNullOrEmpty(id)) control.SendSafeMessage(action + "Response", response);
                    return response;
                });

                return control;
            }
            catch (Exception ex)
            {
                // Any failure while setting up the pane is logged, shown to the user, and reported
                // to the caller as null.
                LogHelper.Error("创建计量规则任务窗格失败", ex);
                InfoBox.ShowError("计量规则无法打开：" + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// A null callback or blank stored text gives the defaults, and a callback exception or bad
        /// JSON is logged as a warning and also gives the defaults.
        /// </summary>
        private static JObject LoadConfig(Func<string> loadConfig)
        {
            try
            {
                var raw = loadConfig != null ? loadConfig() : null;
                return string.IsNullOrWhiteSpace(raw) ? FilterConfig(null) : FilterConfig(JObject.Parse(raw));
            }
            catch (Exception cfgError)
            {
                LogHelper.Warning("计量规则阅读设置损坏，已恢复默认状态：" + cfgError.Message);
                return FilterConfig(null);
            }
        }

        /// <summary>
        /// Keeps only helpCollapsed and navWidth, so unknown keys are dropped. navWidth defaults to
        /// 260 and is clamped to 180–600 (900 becomes 600, 100 becomes 180), and helpCollapsed
        /// defaults to true.
        /// </summary>
        private static JObject FilterConfig(JObject source)
        {
            var navWidth = source?.Value<int?>("navWidth") ?? 260;
            var config = new JObject();
            config["helpCollapsed"] = source?.Value<bool?>("helpCollapsed") ?? true;
            config["navWidth"] = Math.Max(180, Math.Min(600, navWidth));
            return config;
        }

        /// <summary>
        /// A blank or whitespace bookId in the payload falls back to the opened book, which may
        /// itself be null.
        /// </summary>
        private static string ResolveBookId(JObject payload, string openedBookId)
        {
            var requested = payload != null ? payload.Value<string>("bookId") : null;
            if (!string.IsNullOrWhiteSpace(requested)) return requested;
            return openedBookId;
        }

        /// <summary>
        /// A null argument becomes a JSON null, so the reply always has both "success" and "data".
        /// </summary>
        private static JObject Success(JToken data)
        {
            return new JObject { ["success"] = true, ["data"] = data ?? JValue.CreateNull() };
        }

        /// <summary>
        /// Lists every action the handler answers; it must be kept in step with the handler's
        /// switch.
        /// </summary>
        private static bool IsBookAction(string action)
        {
            switch (action)
            {
                case "ListRuleBooks":
                case "InsertBookBoq":
                case "LoadBookConfig":
                case "SaveBookConfig":
                case "GetBookOutline":
                case "GetBookContent":
                case "CancelBookDownload":
                case "GetBookCover":
                case "GetBookAsset":
                case "BookFeedback":
                case "SearchBook":
                case "OpenRuleBookCatalog":
                case "InsertBookRules":
                case "BookHelp":
                    return true;
                default:
                    return false;
            }
        }
    }
}
