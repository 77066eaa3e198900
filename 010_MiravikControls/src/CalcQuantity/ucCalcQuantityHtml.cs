/*
 * Hosts a WebView2 page for quantity calculation inside an Excel or WPS add-in and connects that
 * page to the active workbook. Page messages arrive in webView21_WebMessageReceived. Actions
 * starting with "Cloud" go to HandleCloudMessageAsync, which calls the remote calculation API and
 * then writes one cell or a whole table. Other actions work on the static CacheModes list, parsed
 * from a text model file by LoadModel, and on currentModel; Calculator substitutes parameter
 * values into the model formula and has the host application evaluate it. Results return through
 * SendMessageToWeb, model edits are saved back to the file, zipped and uploaded, and DownFile
 * fetches a newer model file and reloads it. Every worksheet write sits between an ExcelUndoBridge
 * begin call and a CompleteUndo call.
 */
using Miravik.Common;
using Miravik.License;
using Miravik.Model;
using Miravik.Model.Api;
using Microsoft.Office.Interop.Excel;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Application = Microsoft.Office.Interop.Excel.Application;
namespace Miravik.Controls.CalcQuantity {
    /// <summary>
    /// 智慧算量用户控件（WebView2 架构）
    /// </summary>
    public class ucCalcQuantityHtml : UserControl {
        /// <summary>
        /// Write lock for cloud writes, holding 0 or 1. HandleCloudMessageAsync sets it with
        /// Interlocked.CompareExchange, so a second fill request is rejected while one is still
        /// awaiting the network. Only the call that set it clears it again, in its finally block.
        /// </summary>
        private int cloudWriteActive;
        /// <summary>
        /// Outcome flag for FillData. FillData clears it on entry and sets it only after the whole
        /// table is written and the undo mark is completed. It is needed because FillData catches
        /// its own exceptions, so HandleCloudMessageAsync has no other way to tell success from
        /// failure.
        /// </summary>
        private bool cloudTableWriteSucceeded;
        /// <summary>
        /// Application captured in the constructor. excelApp falls back to it when
        /// ExcelHandler.Instance has no live application.
        /// </summary>
        private Application _initialExcelApp;
        /// <summary>
        /// Page path relative to the sign-in base URI. It is used both to build the navigation
        /// target and to set up the message policy for that page.
        /// </summary>
        private const string WisdomPage = "smart-quantity/index.aspx";
        /// <summary>
        /// Created in InitializeWebView once CoreWebView2 exists. While it is null, the message
        /// filter is skipped, Cloud actions are ignored, and CanSendToBusinessPage returns true.
        /// </summary>
        private BusinessWebViewCorePolicy _businessPolicy;
        /// <summary>
        /// Expected page address. CanSendToBusinessPage compares it with the WebView's current
        /// source before anything is posted.
        /// </summary>
        private Uri _businessPage;
        /// <summary>
        /// Download guard with values 0 and 1. DownFile sets it with CompareExchange, and
        /// DownloadModelAsync resets it in its finally block, so only one model download runs at a
        /// time.
        /// </summary>
        private int _modelDownloadActive;
        /// <summary>
        /// Counts loop steps in AutoGetArgFormula across its recursive calls. Once the count passes
        /// 100, the method returns without expanding further, which bounds recursion between
        /// parameters that refer to each other.
        /// </summary>
        private int countCalculator;
        /// <summary>
        /// Text result of the last Calculator run, as returned by GetFormulaValue. Handlers send it
        /// to the page under the "CalculateFormula" action.
        /// </summary>
        private string CalculationResult;
        /// <summary>
        /// Number of decimal places. A value of -1 means no rounding. When it is 0 or more, filled
        /// formulas are wrapped in Round and evaluated results are formatted with "F&lt;n&gt;". It
        /// comes from the DecimalPlace ini entry or, on the cloud path, from
        /// calculation["decimals"].
        /// </summary>
        private int decimalPlace;
        /// <summary>
        /// Set by AutoGetArgFormula when a referenced parameter has no formula to inline. That
        /// stops the remaining substitutions for the current expansion.
        /// </summary>
        private bool hasNullValue;
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// Sends one request to the remote calculation API. The URL is the sign-in base plus
        /// "api/smart-quantity/v1/" plus the relative path, for example "models/&lt;guid&gt;" or
        /// "calculate". Redirects and cookies are off, the timeout is 30 seconds and
        /// _modelOperations can cancel the request. The bearer value built by BusinessApiRequest
        /// must equal the token captured when the message arrived, or the call stops before
        /// sending. A non-success status, a missing or false "success" flag, or a change of user or
        /// token during the call all throw. Otherwise the method returns the "data" token.
        /// </summary>
        async Task<JToken> CloudApiAsync(HttpMethod method, string relative, object body, int uid, string token) {
            // Without a configured sign-in base there is no endpoint, so the call fails before any
            // network activity.
            Uri providerBase; if (!BrowserIdentityHandoff.TryGetAuthBase(out providerBase)) throw new InvalidOperationException("统一登录中心不可用。");
            var uri = new Uri(providerBase, "api/smart-quantity/v1/" + relative).AbsoluteUri;
            using (var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })) { client.Timeout = TimeSpan.FromSeconds(30); using (var request = BusinessApiRequest.Create(method, uri, uid)) {
            if (request.Headers.Authorization.Parameter != token) throw new InvalidOperationException("登录账号已变化，请重新打开智慧算量。");
            // A null body means a GET without content. Otherwise the object is serialized as a
            // UTF-8 JSON body.
            if (body != null) request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            using (var r = await client.SendAsync(request, _modelOperations.Token)) { if (!r.IsSuccessStatusCode) throw new InvalidOperationException("云端模型或计算请求失败，请重新加载并确认登录。");
                 // The user and token are checked again after the response arrives. A sign-out or
                 // account switch during the await then prevents the caller from writing data
                 // fetched for the previous account.
                 var j = JObject.Parse(await r.Content.ReadAsStringAsync()); if (!((bool?)j["success"] ?? false)) throw new InvalidOperationException("云端计算未成功。"); if (UserSession.CurrentUser == null || UserSession.CurrentUser.Id != uid || UserSession.GetRequestAccessToken(uid) != token) throw new InvalidOperationException("账号已变化，已停止写入。"); return j["data"]; } } } }
        /// <summary>
        /// Handles one Cloud action from the page. It first checks the message size and requestId
        /// and requires a signed-in user with a token. CloudCapabilities and CloudPickCell answer
        /// at once. The fill actions take the write lock, record the target cell, fetch the model,
        /// then request a calculation. Before writing, they check again that the model version, the
        /// application, the workbook and the selected cell are all unchanged. Each reply is a
        /// "CloudResponse" carrying the requestId. Failures reply with ok=false and the exception
        /// message, unless the control is gone or the page has navigated away.
        /// </summary>
        private async Task HandleCloudMessageAsync(string action, string json) {
            string requestId = null; bool active = false; UserInfo user = null; string accessToken = null; Application app = null; Workbook workbook = null;
            try {
                // Input is limited to 100000 characters before JObject.Parse runs, so oversized
                // messages are refused without being parsed.
                if (json == null || json.Length > 100000) throw new ArgumentException("请求过长。");
                // requestId is echoed in every reply so the page can match answers to its
                // requests. It must be non-blank and at most 80 characters.
                var message = JObject.Parse(json); requestId = (string)message["requestId"]; if (string.IsNullOrWhiteSpace(requestId) || requestId.Length > 80) throw new ArgumentException("无效请求标识。");
                // The token is read once here. CloudApiAsync compares later requests against this
                // value to detect an account change in mid-operation.
                user = UserSession.CurrentUser; if (user == null) throw new InvalidOperationException("请先登录易造价。"); accessToken = UserSession.GetRequestAccessToken(user.Id); if (string.IsNullOrEmpty(accessToken)) throw new InvalidOperationException("请先登录易造价。");
                // CloudCapabilities returns before the workbook check below, so the page can ask
                // for capabilities with no workbook open. It reports write=true only when an
                // active workbook exists.
                app = excelApp; if (action == "CloudCapabilities") { var ready = app != null && app.ActiveWorkbook != null; SendMessageToWeb("CloudResponse", new { requestId, ok = true, capabilities = new { apiVersion = 1, host = "spreadsheet", excel = app != null, read = app != null, write = ready } }); return; }
                if (app == null || app.ActiveWorkbook == null) throw new InvalidOperationException("请先打开 Excel/WPS 工作簿。");
                // PickSingleCell shows its own warnings, so a false result here only becomes a
                // "cancelled" reply. The picked text must parse as a finite double under the
                // invariant culture. It is sent back in round-trip "R" format, for example 2.5
                // becomes "2.5".
                if (action == "CloudPickCell") { string address, value; if (!PickSingleCell(out address, out value)) throw new InvalidOperationException("已取消选取单元格。"); double parsed; if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed) || double.IsNaN(parsed) || double.IsInfinity(parsed)) throw new ArgumentException("请选择含有效数值的单元格。"); SendMessageToWeb("CloudResponse", new { requestId, ok = true, cell = new { address, value = parsed.ToString("R", CultureInfo.InvariantCulture) } }); return; }
                // Apart from capabilities and picking, only the three fill actions are accepted.
                if (action != "CloudFillResult" && action != "CloudFillFormula" && action != "CloudFillTable") throw new ArgumentException("不支持的宿主操作。");
                // CompareExchange returns the previous value, so a nonzero result means another
                // write is in flight. active is set only after the lock is won, so the finally
                // block never releases a lock held by another call. The address is taken with the
                // external flag, so it includes workbook and sheet names, and the same A1 cell on
                // another sheet counts as a different target.
                if (Interlocked.CompareExchange(ref cloudWriteActive, 1, 0) != 0) throw new InvalidOperationException("上一笔写入尚未完成。"); active = true; workbook = app.ActiveWorkbook; var selection = app.Selection as Range; if (!IsSingleCellRange(selection)) throw new InvalidOperationException("请选择一个单元格作为写入位置。"); var expectedAddress = selection.get_Address(true, true, XlReferenceStyle.xlA1, true);
                // modelId must be a GUID. It is written back in "D" form, with hyphens and no
                // braces, when building the request path.
                var calculation = message["calculation"] as JObject; if (calculation == null) throw new ArgumentException("缺少计算输入。"); Guid modelId; if (!Guid.TryParse((string)calculation["modelId"], out modelId)) throw new ArgumentException("无效模型。");
                // The model definition is fetched before the calculation so its version can be
                // compared with the one the result reports.
                var model = await CloudApiAsync(HttpMethod.Get, "models/" + modelId.ToString("D"), null, user.Id, accessToken);
                // The control may be disposed, or the page may navigate, during the two awaits. In
                // that case the handler returns silently without writing or replying.
                var result = await CloudApiAsync(HttpMethod.Post, "calculate", calculation, user.Id, accessToken); if (IsDisposed || Disposing || !CanSendToBusinessPage()) return;
                // Different versions mean the model changed between the two requests, so the
                // result is not written.
                if ((string)result["version"] != (string)model["version"]) throw new InvalidOperationException("模型版本已变化，请重新计算。");
                // excelApp is read again because the host application or the active workbook may
                // have changed while the requests were awaited.
                if (!ReferenceEquals(excelApp, app) || !ReferenceEquals(app.ActiveWorkbook, workbook)) throw new InvalidOperationException("工作簿状态已变化，请重试。");
                // The selection is checked again against the address recorded before the network
                // calls. A protected sheet is rejected before any write is attempted.
                var currentSelection = app.Selection as Range; if (!IsSingleCellRange(currentSelection)) throw new InvalidOperationException("请选择一个单元格作为写入位置。"); if (currentSelection.get_Address(true, true, XlReferenceStyle.xlA1, true) != expectedAddress) throw new InvalidOperationException("选区已变化，已停止写入，请重试。"); var worksheet = currentSelection.Worksheet; if (worksheet == null || worksheet.ProtectContents) throw new InvalidOperationException("工作表受保护，无法写入。");
                // currentModel is rebuilt from the cloud definition, so later local actions such
                // as a table fill work on the cloud model.
                currentModel = new CalcQuantityModel { name = (string)model["name"], formula = (string)model["formula"], Args = new List<ModelParams>() };
                // Each parameter value is taken from result["values"] by parameter name and stored
                // in "R" format. A parameter formula is normalized to exactly one leading "=", for
                // example " ==A*2" becomes "=A*2". A blank formula becomes an empty cell string.
                foreach (var parameter in model["parameters"]) currentModel.Args.Add(new ModelParams { name = (string)parameter["name"], desc = (string)parameter["description"], value = ((double)result["values"][(string)parameter["name"]]).ToString("R", CultureInfo.InvariantCulture), cell = string.IsNullOrWhiteSpace((string)parameter["formula"]) ? "" : "=" + ((string)parameter["formula"]).Trim().TrimStart('=') }); currentFormula = (string)result["numericFormula"]; decimalPlace = (int)calculation["decimals"];
                // FillData reports failure only through cloudTableWriteSucceeded. Its undo mark
                // has already been completed by the time the exception below is thrown.
                if (action == "CloudFillTable") { FillData(currentSelection, currentModel, worksheet); if (!cloudTableWriteSucceeded) throw new InvalidOperationException("模型表格未完整写入，请检查提示并使用撤销恢复。"); }
                else {
                    // The single-cell write gets its own undo mark. cellChanged is set before the
                    // assignment, so a write that fails halfway is still reported to CompleteUndo
                    // as a possible change.
                    var undoMark = ExcelUndoBridge.BeginRangeUndo(currentSelection, "撤销 智慧算量写入"); var cellChanged = false;
                    // "CloudFillFormula" writes the numeric formula text returned by the server.
                    // "CloudFillResult" writes only the computed number.
                    try { cellChanged = true; if (action == "CloudFillFormula") currentSelection.Formula = currentFormula; else currentSelection.Value2 = (double)result["result"]; }
                    finally { ExcelUndoBridge.CompleteUndo(undoMark, "撤销 智慧算量写入", cellChanged); }
                }
                // Success is reported only after the write and its undo bookkeeping have finished.
                SendMessageToWeb("CloudResponse", new { requestId, ok = true, wrote = true });
            } catch (Exception ex) { if (!IsDisposed && !Disposing && CanSendToBusinessPage()) SendMessageToWeb("CloudResponse", new { requestId, ok = false, error = ex.Message }); }
            finally {
                // The lock is released only if this call acquired it.
                if (active) Interlocked.Exchange(ref cloudWriteActive, 0);
            }
        }
        /// <summary>
        /// Handler set by the host for the feedback, star and help actions. Its return value is
        /// sent back to the page as "&lt;action&gt;Response".
        /// </summary>
        public Func<string, object> HelpActionHandler { get; set; }
        /// <summary>
        /// Returns the live application from ExcelHandler when there is one, otherwise the one
        /// captured at construction. It can return null when neither exists.
        /// </summary>
        private Application excelApp {
            get {
                Application app = ExcelHandler.Instance == null ? null : ExcelHandler.Instance.xlApp;
                return app ?? _initialExcelApp;
            }
        }
        /// <summary>
        /// Releases a COM wrapper and ignores null, non-COM objects and any release error, so
        /// cleanup code in finally blocks cannot throw.
        /// </summary>
        private static void ReleaseComObject(object comObject) {
            if (comObject == null || !Marshal.IsComObject(comObject)) return;
            try {
                Marshal.ReleaseComObject(comObject);
            } catch {
            }
        }
        /// <summary>
        /// Cancelled when the control is disposed. Its token is passed to the cloud API calls and
        /// to model downloads and uploads.
        /// </summary>
        private readonly CancellationTokenSource _modelOperations = new CancellationTokenSource();
        /// <summary>
        /// Adds one to the digits at the end of a string, for example "model9" becomes "model10". A
        /// string without trailing digits comes back unchanged.
        /// </summary>
        private static string IncrementTrailingNumber(string s) {
            return Regex.Replace(s, @"\d+$", m => (int.Parse(m.Value) + 1).ToString()); // 修改数字部分
        }
        /// <summary>
        /// Calculator does nothing while this is false.
        /// </summary>
        private bool calReady = true;
        /// <summary>
        /// Formula text that Calculator evaluates. Each handler copies currentModel.formula here
        /// just before calling Calculator.
        /// </summary>
        private string txtFormula = "";

        /// <summary>
        /// InitializeComponent must run first because it creates webView21. InitializeWebView is
        /// async void, so the constructor continues as soon as that method first awaits. The
        /// Disposed handler cancels pending transfers and API calls and disposes the page policy.
        /// </summary>
        public ucCalcQuantityHtml() {
            InitializeComponent();
            InitializeWebView();
            // Captured after WebView setup has started, which gives excelApp a fallback for later
            // calls.
            _initialExcelApp = ExcelHandler.Instance == null ? null : ExcelHandler.Instance.xlApp;
            webView21.Dock = DockStyle.Fill;
            this.Disposed += (sender, args) => {
                _modelOperations.Cancel();
                _businessPolicy?.Dispose();
            };
        }

        /// <summary>
        /// Creates a WebView2 environment in the product's user data folder. If attaching with that
        /// environment fails, it retries with the default environment. After that it disables
        /// context menus, builds the page policy with its list of permitted actions, subscribes to
        /// page messages and navigates to the prepared business page. The control's disposal is
        /// checked after each await. Failures show a message box only while the control is alive
        /// and log only the exception type name.
        /// </summary>
        private async void InitializeWebView() {
            try {
                string userDataFolder = MiravikInfo.WebViewUserDataFolder;
                if (!Directory.Exists(userDataFolder)) {
                    Directory.CreateDirectory(userDataFolder);
                }
                try {
                    CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, userDataFolder, null);
                    // The control can be disposed while the environment is being created.
                    // Continuing would touch a disposed WebView.
                    if (IsDisposed || Disposing || webView21 == null || webView21.IsDisposed) return;
                    try {
                        await webView21.EnsureCoreWebView2Async(environment);
                    } catch (Exception envEx) {
                        if (IsDisposed || Disposing || webView21 == null || webView21.IsDisposed) return;
                        LogHelper.Warn("ucCalcQuantityHtml WebView2 指定环境失败，回退默认环境：" + envEx.Message);
                        // The fallback call passes no environment, so WebView2 uses its default
                        // user data location.
                        await webView21.EnsureCoreWebView2Async(null, null);
                    }
                    if (IsDisposed || Disposing || webView21 == null || webView21.IsDisposed) return;
                    webView21.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                    Uri authBase;
                    // A missing sign-in base throws, and the inner catch turns that into the
                    // load-failure message box.
                    if (!BrowserIdentityHandoff.TryGetAuthBase(out authBase))
                        throw new InvalidOperationException("智慧算量需要有效的统一登录中心配置，请检查业务应用地址。");
                    _businessPage = BrowserIdentityPolicy.GetBusinessPageUri(authBase, WisdomPage);
                    // These action names are handed to the policy, which decides through
                    // AllowsMessage whether a message from the page is accepted.
                    _businessPolicy = new BusinessWebViewCorePolicy(authBase, WisdomPage, new string[] { "OpenCalculationFeedback", "ToggleCalculationStar", "OpenCalculationHelp", "CloudCapabilities", "CloudPickCell", "CloudFillResult", "CloudFillFormula", "CloudFillTable", "btnSettings" });
                    _businessPolicy.AttachCore(webView21.CoreWebView2);
                    // The handler is subscribed before navigation starts, so the first message
                    // from the page is not missed.
                    webView21.CoreWebView2.WebMessageReceived += webView21_WebMessageReceived;
                    BrowserIdentityLaunch launch = await BrowserIdentityHandoff.PrepareBusinessPageAsync(WisdomPage, true);
                    if (!IsDisposed && !Disposing) {
                        // Navigation uses the address from the identity handoff, and only if the
                        // control survived the await.
                        webView21.Source = launch.Address;
                    }
                } catch (Exception loadEx) {
                    if (!IsDisposed && !Disposing) {
                        MessageBox.Show("加载失败，请重试或联系技术人员处理！");
                    }
                    LogHelper.Warn("智慧算量加载页面异常：" + loadEx.GetType().Name);
                }
            } catch (Exception initEx) {
                if (!IsDisposed && !Disposing) {
                    MessageBox.Show("WebView2初始化失败，请重试或联系技术人员处理！");
                }
                LogHelper.Warn("智慧算量初始化异常：" + initEx.GetType().Name);
            }
        }

        /// <summary>
        /// 处理网页端发送的消息
        /// </summary>
        private void webView21_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs args) {
            // Dispatches one page message. The JSON is deserialized to MessageData and read
            // dynamically for action, msg and data. Cloud actions are handed off without awaiting.
            // Every other action runs synchronously on the UI thread and usually ends by sending
            // LastModel and a CalculateFormula result. Any exception is logged and the page gets
            // no reply.
            try {
                dynamic msg = JsonConvert.DeserializeObject<MessageData>(args.WebMessageAsJson);
                // Once the policy exists, a message it does not allow for that source and action
                // is dropped without a reply.
                if (_businessPolicy != null && !_businessPolicy.AllowsMessage(args.Source, (string)msg.action)) return;
                // The prefix check is ordinal, so only the exact "Cloud" casing is routed here.
                // The returned task is not awaited, and HandleCloudMessageAsync reports its own
                // errors through CloudResponse.
                if (((string)msg.action).StartsWith("Cloud", StringComparison.Ordinal)) {
                    if (_businessPolicy == null) return;
                    HandleCloudMessageAsync((string)msg.action, (string)msg.data);
                    return;
                }
                LogHelper.WriteLog("msg.msg：" + msg.msg);
                LogHelper.WriteLog("msg.action：" + msg.action);
                switch (msg.action as string) {
                    case "OpenCalculationFeedback":
                    case "ToggleCalculationStar":
                    // The three help actions share one handler. With no host handler set, the user
                    // sees a status bar error and the page receives {ok:false}.
                    case "OpenCalculationHelp": {
                            string helpAction = (string)msg.action;
                            if (HelpActionHandler == null) {
                                ShowError("帮助操作尚未接入，请更新插件后重试。");
                                SendMessageToWeb(helpAction + "Response", new { ok = false });
                                break;
                            }
                            SendMessageToWeb(helpAction + "Response", HelpActionHandler(helpAction));
                            break;
                        }
                    // data carries a model name. The cached model is sent back, followed by a
                    // category string of the form "categoryKey|modelKey,categoryName|modelName",
                    // for example "Fl2|model3,Walls|Box". The name is then remembered in the ini
                    // file and the formula is recalculated.
                    case "LastModel": {
                            string lastModelName = msg.data;
                            currentModel = GetModelByName(lastModelName);
                            SendMessageToWeb("LastModel", currentModel);
                            // GetClassificationKeyByModelName and GetClassificationNameByModelName
                            // both assign the matched cached model to currentModel as a side
                            // effect.
                            SendMessageToWeb("CurrentModelType", GetClassificationKeyByModelName(currentModel.name) + "|" + currentModel.key + "," + GetClassificationNameByModelName(currentModel.name) + "|" + currentModel.name);
                            IniFunction.writeString("RecentlyVisitedModel", "RecentlyVisitedModel", currentModel.name, IniFunction.FileName);
                            txtFormula = currentModel.formula;
                            Calculator();
                            SendMessageToWeb("CalculateFormula", CalculationResult);
                            break;
                        }
                    // msg.msg selects Delete, Add or Update. Whichever branch runs, the model file
                    // is then rewritten, the empty completion method is called and the file is
                    // uploaded. An exception in any branch skips the save and upload and is only
                    // logged.
                    case "UpdateModel":
                        try {
                            // For Delete, data is the model key, not its name.
                            if (msg.msg == "Delete") {
                                string modelKey = msg.data;
                                DeleteModelFromFl7(modelKey);
                                SendMessageToWeb("LoadModel", JsonConvert.SerializeObject(ConvertToJsonData(CacheModes), Formatting.Indented));
                            }
                            if (msg.msg == "Add") {
                                string addJson = msg.data;
                                // A new key is derived from the last entry of the custom group. It
                                // is "model1" when the group is missing or empty, otherwise the
                                // last key incremented, for example "model4" becomes "model5". The
                                // key is taken from the list order, not from the highest number.
                                CalcQuantityModel newModel = TransformModel(addJson);
                                MiravikClass fl7 = CacheModes?.FirstOrDefault(c => c.key == "Fl7");
                                if (fl7 == null || fl7.Models.Count == 0) {
                                    newModel.key = "model1";
                                    newModel.tag = "model1";
                                } else {
                                    newModel.key = IncrementTrailingNumber(fl7.Models[fl7.Models.Count - 1].key);
                                    newModel.tag = IncrementTrailingNumber(fl7.Models[fl7.Models.Count - 1].key);
                                }
                                // AddModelToFl7 throws for a name that already exists, ignoring
                                // case. The catch below then skips the save and upload.
                                AddModelToFl7(newModel);
                                SendMessageToWeb("LoadModel", JsonConvert.SerializeObject(ConvertToJsonData(CacheModes), Formatting.Indented));
                                currentModel = newModel;
                                // After this line currentModel is the cached instance with this
                                // name, not the deserialized newModel.
                                SendMessageToWeb("CurrentModelType", GetClassificationKeyByModelName(currentModel.name) + "|" + currentModel.key + "," + GetClassificationNameByModelName(currentModel.name) + "|" + currentModel.name);
                                SendMessageToWeb("LastModel", currentModel);
                                IniFunction.writeString("RecentlyVisitedModel", "RecentlyVisitedModel", currentModel.name, IniFunction.FileName);
                                txtFormula = currentModel.formula;
                                Calculator();
                                SendMessageToWeb("CalculateFormula", CalculationResult);
                            }
                            if (msg.msg == "Update") {
                                string updateJson = msg.data;
                                // The page sends the whole edited model as JSON. It replaces the
                                // cached entry that has the same key.
                                CalcQuantityModel updatedModel = TransformModel(updateJson);
                                UpdateModelInFl7(updatedModel);
                                currentModel = updatedModel;
                                SendMessageToWeb("LoadModel", JsonConvert.SerializeObject(ConvertToJsonData(CacheModes), Formatting.Indented));
                                // As with Add, the lookup calls rebind currentModel to the cache
                                // entry.
                                SendMessageToWeb("CurrentModelType", GetClassificationKeyByModelName(currentModel.name) + "|" + currentModel.key + "," + GetClassificationNameByModelName(currentModel.name) + "|" + currentModel.name);
                                SendMessageToWeb("LastModel", currentModel);
                                IniFunction.writeString("RecentlyVisitedModel", "RecentlyVisitedModel", currentModel.name, IniFunction.FileName);
                                txtFormula = currentModel.formula;
                                Calculator();
                                SendMessageToWeb("CalculateFormula", CalculationResult);
                            }
                            // The save writes CacheModes to filePath in the model text format, and
                            // the upload then zips that file and sends it.
                            btnSave_Click();
                            worker_RunWorkerCompleted();
                            btnUpload_Click();
                        } catch (Exception ex) {
                            LogHelper.Info("智慧算量：UpdateModel");
                            LogHelper.Info("异常：" + ex.Message);
                            LogHelper.Info(ex.StackTrace.ToString());
                        }
                        break;
                    // The page sends the full edited model. When the argument counts match, any
                    // parameter that was bound to a cell and whose value the user changed in the
                    // page loses its cell binding, so the typed value is used. For example, a
                    // parameter with cell "B3" and value "5" that arrives with value "7" gets cell
                    // "" and is calculated as 7.
                    case "CalculateFormula": {
                            string modelJson = msg.data;
                            CalcQuantityModel model = TransformModel(modelJson);
                            if (currentModel != null && currentModel.Args.Count == model.Args.Count) {
                                for (int i = 0; i < currentModel.Args.Count; i++) {
                                    //网页端修改了参数值时，不再使用原单元格
                                    if (currentModel.Args[i].cell != "" && currentModel.Args[i].value != model.Args[i].value) {
                                        model.Args[i].cell = "";
                                    }
                                }
                            }
                            // The deserialized copy becomes currentModel, so these edits stay
                            // separate from the cached entry until an UpdateModel message arrives.
                            currentModel = model;
                            IniFunction.writeString("RecentlyVisitedModel", "RecentlyVisitedModel", currentModel.name, IniFunction.FileName);
                            txtFormula = currentModel.formula;
                            Calculator();
                            SendMessageToWeb("LastModel", currentModel);
                            SendMessageToWeb("CalculateFormula", CalculationResult);
                            break;
                        }
                    // Sent when the page starts. It sends the model menu first, then restores the
                    // most recently used model from the ini file and calculates it.
                    // SetCurrentModel throws when that name is no longer in the cache, and the
                    // outer catch logs it.
                    case "Start": {
                            string menuJson = JsonConvert.SerializeObject(ConvertToJsonData(CacheModes), Formatting.Indented);
                            SendMessageToWeb("LoadModel", menuJson);
                            string recentModel = IniFunction.getString("RecentlyVisitedModel", "RecentlyVisitedModel", null, IniFunction.FileName);
                            if (recentModel != "") {
                                SetCurrentModel(recentModel);
                                SendMessageToWeb("LastModel", currentModel);
                                SendMessageToWeb("CurrentModelType", GetClassificationKeyByModelName(currentModel.name) + "|" + currentModel.key + "," + GetClassificationNameByModelName(currentModel.name) + "|" + currentModel.name);
                                txtFormula = currentModel.formula;
                                Calculator();
                                SendMessageToWeb("CalculateFormula", CalculationResult);
                            }
                            break;
                        }
                    // The button actions below call the matching local routines and send no reply
                    // of their own.
                    case "btnFillTable":
                        FillExcelTable();
                        break;
                    case "btnSettings":
                        btnSetting_Click();
                        break;
                    case "btnFillFormula":
                        btnFill_Click();
                        break;
                    case "ResetModelParameters":
                        ResetCurrentModelParameters();
                        break;
                    // data is the zero-based index of a parameter. The selected worksheet cell's
                    // relative address and value are stored in that parameter, and the formula is
                    // recalculated. For example, data "2" binds the third parameter to the picked
                    // cell.
                    case "AddressClick": {
                            string cellAddress = "";
                            string cellValue;
                            if (!PickSingleCell(out cellAddress, out cellValue)) break;
                            LogHelper.WriteLog("cellAddress：" + cellAddress);
                            LogHelper.WriteLog("cellValue：" + cellValue);
                            // int.Parse throws on non-numeric data, and the outer catch logs it.
                            int index = int.Parse(msg.data);
                            UpdateModelParam(index, cellAddress, cellValue);
                            SendMessageToWeb("LastModel", currentModel);
                            txtFormula = currentModel.formula;
                            Calculator();
                            SendMessageToWeb("CalculateFormula", CalculationResult);
                            break;
                        }
                    default:
                        // Unknown actions get a reply with action "?" so the page is not left
                        // waiting silently.
                        SendMessageToWeb("?", "");
                        LogHelper.WriteLog("未知操作请求: " + msg.action + "," + msg.data);
                        break;
                }
            } catch (Exception ex) {
                // Only the message is logged, with no stack trace and no reply to the page.
                LogHelper.Error(ex.Message);
            }
        }
        /// <summary>
        /// 算量模型分类缓存
        /// </summary>
        private static List<MiravikClass> CacheModes = null;
        /// <summary>
        /// Static path of the model file, shared by all instances. It stays empty until
        /// LoadModelPath reads it from the ini file, and it is then replaced by fallbacks,
        /// downloads and saves.
        /// </summary>
        private static string filePath = string.Empty;
        /// <summary>
        /// Last write time of the model file that was parsed. LoadModel parses again whenever the
        /// file's timestamp differs from this value.
        /// </summary>
        private static DateTime modelFileModified = DateTime.Now;
        /// <summary>
        /// 标识模型文件是否需要重新加载
        /// </summary>
        private bool isChanged;
        /// <summary>
        /// 嵌入资源前缀（对齐 PC：data/models/images/）
        /// </summary>
        private const string LocalModelImagePrefix = "\\Resources\\data\\models\\images\\";
        /// <summary>
        /// 更新当前模型指定参数的单元格地址和值
        /// </summary>
        public void UpdateModelParam(int index, string cellAddress, string cellValue) {
            // Each check throws instead of ignoring the request. The message handler catches these
            // exceptions and logs them.
            if (currentModel == null) throw new InvalidOperationException("当前模型(currentModel)为空，无法更新。");
            if (currentModel.Args == null) throw new InvalidOperationException("当前模型的参数列表(Args)未初始化。");
            if (index < 0 || index >= currentModel.Args.Count) throw new ArgumentOutOfRangeException("index", "索引超出参数列表范围。");
            ModelParams param = currentModel.Args[index];
            // The address and value are stored as given. Calculator later reads a cell binding
            // without "=" as a range address.
            param.cell = cellAddress;
            param.value = cellValue;
        }

        /// <summary>
        /// Restores the current model's parameters from the cached definition of the same name and
        /// recalculates. With no current model, or no cached model of that name, it only shows a
        /// warning.
        /// </summary>
        private void ResetCurrentModelParameters() {
            if (currentModel == null || string.IsNullOrWhiteSpace(currentModel.name)) {
                ShowWarningAsync("请先选择需要恢复默认参数的模型。", "提示");
                return;
            }
            var defaultModel = GetModelByName(currentModel.name);
            if (defaultModel == null) {
                ShowWarningAsync("未找到当前模型的默认参数配置。", "提示");
                return;
            }
            // The JSON round trip produces a separate copy, so later edits to currentModel do not
            // change the cached default.
            currentModel = TransformModel(JsonConvert.SerializeObject(defaultModel));
            txtFormula = currentModel.formula;
            Calculator();
            SendMessageToWeb("LastModel", currentModel);
            SendMessageToWeb("CalculateFormula", CalculationResult);
        }
        /// <summary>
        /// 计算的当前公式
        /// </summary>
        private string currentFormula = null;

        /// <summary>
        /// 添加算量模型到CacheModes的Fl7节点中，Fl7节点不存在则创建一个名为“自定义模型”的新节点
        /// </summary>
        /// <param name="model">要添加的模型（由外部解析的基础模型）</param>
        /// <exception cref="ArgumentNullException">当模型为空时抛出</exception>
        /// <exception cref="ArgumentException">当模型名称为空时抛出</exception>
        /// <exception cref="InvalidOperationException">当Fl7节点下已存在同名模型时抛出</exception>
        public static void AddModelToFl7(CalcQuantityModel model) {
            // Names are required because the duplicate check and the lookups elsewhere match
            // models by name.
            if (model == null)
                throw new ArgumentNullException(nameof(model));
            if (string.IsNullOrWhiteSpace(model.name))
                throw new ArgumentException("模型 name 不能为空。", nameof(model));

            // 1. 查找 Fl7 分组（有且唯一）
            MiravikClass fl7 = CacheModes?.FirstOrDefault(c => c.key == "Fl7");

            // 2. 不存在则创建 Fl7 分组
            if (fl7 == null) {
                // A newly created group starts with this model, so no duplicate check is needed on
                // this path.
                fl7 = new MiravikClass {
                    tag = "Fl7",
                    key = "Fl7",
                    name = "自定义模型",
                    Models = new List<CalcQuantityModel> { model }
                };
                CacheModes.Add(fl7);
                return;
            }

            // 3. 检查名称是否重复
            if (fl7.Models.Any(m => string.Equals(m.name, model.name, StringComparison.OrdinalIgnoreCase))) {
                throw new InvalidOperationException($"已存在名称为“{model.name}”的模型，无法重复添加。");
            }

            // 4. 添加模型
            fl7.Models.Add(model);
        }

        /// <summary>
        /// 修改CacheModes的EredgeClass类（Key = Fl7）下 Key 匹配的模型
        /// </summary>
        /// <param name="model">现有的 CalcQuantityModel 模型</param>
        /// <exception cref="ArgumentNullException"></exception>
        /// <exception cref="ArgumentException"></exception>
        /// <exception cref="KeyNotFoundException"></exception>
        public static void UpdateModelInFl7(CalcQuantityModel model) {
            // The same name rule as AddModelToFl7 applies, even though the match below is by key.
            if (model == null)
                throw new ArgumentNullException(nameof(model));
            if (string.IsNullOrWhiteSpace(model.name))
                throw new ArgumentException("模型 name 不能为空。", nameof(model));

            // 1. 查找 Fl7 分组（有且唯一）
            MiravikClass fl7 = CacheModes?.FirstOrDefault(c => c.key == "Fl7");
            if (fl7 == null) {
                throw new KeyNotFoundException("CacheModes 中不存在 Key 为 Fl7 的分组，无法修改。");
            }

            // 2. 查找并更新模型
            int index = fl7.Models.FindIndex(
                m => string.Equals(m.key, model.key, StringComparison.OrdinalIgnoreCase)
            );

            // Keys are compared ignoring case. A model whose name changed in the page is still
            // found through its unchanged key.
            if (index < 0) {
                throw new KeyNotFoundException($"未找到名称为“{model.key}”的模型，无法修改。");
            }

            // The entry is replaced in place, which keeps its position in the menu and in the
            // saved file.
            fl7.Models[index] = model;
        }

        /// <summary>
        /// 从 CacheModes 的 MiravikClass（Key="Fl7"）中删除指定的 CalcQuantityModel
        /// </summary>
        /// <param name="modelKey">要删除的模型Key</param>
        /// <exception cref="KeyNotFoundException">Thrown when the model is not found.</exception>
        public static void DeleteModelFromFl7(string modelKey) {
            // A blank key is refused before the search, so it can never match and remove an entry.
            if (string.IsNullOrWhiteSpace(modelKey))
                throw new ArgumentException("模型ID不能为空。", nameof(modelKey));

            // 查找 Fl7 分类
            MiravikClass fl7Class = CacheModes?.FirstOrDefault(c => c.key == "Fl7");
            if (fl7Class == null) {
                throw new KeyNotFoundException("CacheModes 中不存在 Key 为 Fl7 的分组，无法删除。");
            }

            // 删除模型
            int removedCount = fl7Class.Models.RemoveAll(m =>
                string.Equals(m.key, modelKey, StringComparison.OrdinalIgnoreCase)
            );

            // Zero removals means the key is absent, which is reported as an error.
            if (removedCount == 0) {
                throw new KeyNotFoundException($"未找到名称为“{modelKey}”的模型，无法删除。");
            }

            // 删除空分类
            if (!fl7Class.Models.Any()) {
                // An empty custom group is removed. The next AddModelToFl7 call creates it again.
                CacheModes.Remove(fl7Class);
            }
        }

        /// <summary>
        /// 将CacheModes数据转换为网站需要的JSON格式（无需修改结构体）
        /// 映射规则：
        /// - MiravikClass.key → 第一层json的Key
        /// - MiravikClass.name → 第二层json的Name
        /// - CalcQuantityModel.key → 第三层json的Key（存储原始ModelKey编号）
        /// - CalcQuantityModel.name → 第三层json的Name（显示修改后的名称）
        /// </summary>
        /// <param name="cacheModes">CacheModes数据</param>
        /// <returns>匹配网站的JSON实体</returns>
        private static object ConvertToJsonData(List<MiravikClass> cacheModes) {
            // Projects each group to Key, Name and a Models list that holds only each model's key
            // and name. For example:
            // [{"Key":"Fl1","Name":"Walls","Models":[{"Key":"model1","Name":"Box"}]}]. Formulas
            // and parameters are not sent with the menu.
            return cacheModes.Select(ec => new
            {
                Key = ec.key,
                Name = ec.name,
                Models = ec.Models.Select(m => new
                {
                    Key = m.key,
                    Name = m.name
                }).ToList()
            }).ToList();
        }

        /// <summary>
        /// 根据模型名称获取CalcQuantityModel结构体（名称匹配也忽略大小写）
        /// </summary>
        /// <param name="modelName">要匹配的模型名称</param>
        /// <returns>匹配的CalcQuantityModel，无匹配时返回null</returns>
        public CalcQuantityModel GetModelByName(string modelName) {
            // Searches the groups in order and returns the first match, ignoring case. The result
            // is the cached instance itself, not a copy, so changing it changes the cache. It
            // returns null for an empty cache or when nothing matches.
            if (CacheModes == null) return null;
            return CacheModes
                .Where(c => c.Models != null)
                .SelectMany(c => c.Models)
                .FirstOrDefault(m => string.Equals(m.name, modelName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// 根据模型名称设置当前模型（匹配成功则设置，失败则抛异常）
        /// </summary>
        /// <param name="modelName">要设置的模型名称（忽略大小写）</param>
        /// <exception cref="KeyNotFoundException">无匹配模型时抛出，便于网站处理</exception>
        public void SetCurrentModel(string modelName) {
            // The assignment happens before the check, so currentModel is null when the name is
            // not found.
            currentModel = GetModelByName(modelName);
            if (currentModel == null) {
                throw new KeyNotFoundException($"未找到名称为“{modelName}”的模型。");
            }
        }

        /// <summary>
        /// 通过模型名称找到对应的分类Key（忽略大小写，无匹配返回null）
        /// </summary>
        /// <param name="modelName">要匹配的模型名称</param>
        /// <returns>对应的分类Key，无匹配时返回null</returns>
        public string GetClassificationKeyByModelName(string modelName) {
            // Returns the key of the first group that holds a model with this name, ignoring case.
            // Blank names and an empty cache return null.
            if (string.IsNullOrWhiteSpace(modelName) || CacheModes == null)
                return null;

            foreach (var category in CacheModes) {
                // 跳过无模型的分类（避免空引用）
                if (category.Models == null) continue;

                // 检查当前分类下是否存在匹配的模型
                var matchModel = category.Models.FirstOrDefault(m =>
                    string.Equals(m.name, modelName, StringComparison.OrdinalIgnoreCase));

                // 匹配到则返回分类Key
                if (matchModel != null) {
                    // Side effect: currentModel becomes the cached instance that matched,
                    // replacing whatever object the caller had set.
                    currentModel = matchModel;
                    return category.key;
                }
            }

            // 无匹配则返回null
            return null;
        }

        /// <summary>
        /// 通过模型名称找到对应的分类name（忽略大小写，无匹配返回null）
        /// </summary>
        /// <param name="modelName">要匹配的模型名称</param>
        /// <returns>对应的分类name，无匹配时返回null</returns>
        public string GetClassificationNameByModelName(string modelName) {
            // Same search as GetClassificationKeyByModelName, but it returns the group's display
            // name.
            if (string.IsNullOrWhiteSpace(modelName) || CacheModes == null)
                return null;

            foreach (var category in CacheModes) {
                // 跳过无模型的分类（避免空引用）
                if (category.Models == null) continue;

                // 检查当前分类下是否存在匹配的模型
                var matchModel = category.Models.FirstOrDefault(m =>
                    string.Equals(m.name, modelName, StringComparison.OrdinalIgnoreCase));

                // 匹配到则返回分类name
                if (matchModel != null) {
                    // This also reassigns currentModel to the cached instance that matched.
                    currentModel = matchModel;
                    return category.name;
                }
            }

            // 无匹配则返回null
            return null;
        }

        /// <summary>
        /// Writes the last calculated formula into one cell. If the FillSure setting is "2" and
        /// there is an active cell, that cell is used at once. Otherwise the user picks a cell in a
        /// range InputBox. The write sits inside an undo mark, and the application recalculates
        /// afterwards. Errors appear on the status bar, and some also in a message box.
        /// </summary>
        private void btnFill_Click() {
            string formula = "";
            string strError = "";
            bool confirmed = false;
            string undoId = null;
            bool rangeChanged = false;
            Range range = null;
            Application app = excelApp;
            try {
                if (app == null) {
                    strError = "无法获取当前 Excel/WPS 表格应用。";
                    ShowError(strError);
                    return;
                }

                range = app.ActiveCell;
                if (range != null) {
                    string fillSure = IniFunction.getString("MiravikGeneralSetting", "FillSure", null, IniFunction.FileName);
                    if (fillSure == "2")
                        confirmed = true;
                }
                // InputBox with Type 8 returns a Range. Cancel returns a non-Range value, so the
                // cast gives null and nothing is written.
                if (!confirmed)
                    range = app.InputBox("请选择参数单元格", MiravikInfo.ProductName, range != null ? range.get_Address(Type.Missing, Type.Missing, XlReferenceStyle.xlA1, Type.Missing, Type.Missing) : null, Type.Missing, Type.Missing, Type.Missing, Type.Missing, 8) as Range;
                if (range != null) {
                    // A merged or multi-cell pick is refused, because the formula must go into
                    // exactly one cell.
                    if (!IsSingleCellRange(range)) {
                        strError = "请选择一个参数单元格。";
                        ShowError(strError);
                        System.Windows.Forms.MessageBox.Show(strError);
                        return;
                    }

                    var formulaText = currentFormula;
                    if (decimalPlace >= 0) {
                        // The code assumes currentFormula starts with "=", which Calculator
                        // guarantees. For example, "=3*B2" with two decimal places becomes
                        // "=Round(3*B2, 2)".
                        formulaText = formulaText.Substring(1);
                        formulaText = string.Format("=Round({0}, {1})", formulaText, decimalPlace);
                    }
                    formula = formulaText;

                    try {
                        // For a single cell, Cells[1,1] is the cell itself.
                        var targetCell = range.Cells[1, 1] as Range;
                        undoId = ExcelUndoBridge.BeginRangeUndo(targetCell, "撤销 填充计算式公式");
                        rangeChanged = true;
                        targetCell.Formula = formula;
                        // undoId is cleared after completion, so the outer catch passes null
                        // instead of completing the same mark a second time.
                        ExcelUndoBridge.CompleteUndo(undoId, "撤销 填充计算式公式", true);
                        undoId = null;
                    } catch (Exception ex) {
                        // rangeChanged tells CompleteUndo whether the cell may already have been
                        // modified before the failure.
                        ExcelUndoBridge.CompleteUndo(undoId, "撤销 未完成的填充计算式公式", rangeChanged);
                        undoId = null;
                        strError = string.Format("公式{0}有误，请检查参数是否有效", formula);
                        LogHelper.Info(strError + "，异常：" + ex.Message);
                        ShowError(strError);
                        System.Windows.Forms.MessageBox.Show(strError);
                        return;
                    }
                    // Recalculation makes the new formula show its value at once, even in manual
                    // calculation mode.
                    app.Calculate();
                }
            } catch (Exception ex) {
                ExcelUndoBridge.CompleteUndo(undoId, "撤销 未完成的填充计算式公式", rangeChanged);
                strError = "填充公式" + formula + " 异常：" + ex.Message;
                LogHelper.Info(strError);
                ShowError(strError);
            }
        }
        /// <summary>
        /// 在表格状态栏显示错误信息
        /// </summary>
        /// <param name="msg">错误内容</param>
        private void ShowError(string msg) {
            // Posts the message to the UI thread with BeginInvoke, so it can be called from
            // continuations. Without a window handle the message is dropped. Errors from setting
            // the status bar are logged.
            if (IsDisposed || Disposing || !IsHandleCreated) return;
            this.BeginInvoke(new MethodInvoker(() => {
                try { excelApp.StatusBar = "错误：" + msg; } catch (Exception ex) { LogHelper.Info("智慧算量设置错误状态栏失败: " + ex.Message); }
            }));
        }

        //拼接Json数据格式并调用JS方法
        public void SendMessageToWeb(string action, object payload) {
            // 创建要发送的对象
            if (webView21.CoreWebView2 == null||!CanSendToBusinessPage()) return;
            // The payload is wrapped as {action, payload} and serialized with Newtonsoft.Json.
            // Nothing is sent before CoreWebView2 exists or when the WebView is showing a page
            // other than the business page.
            var message = new
            {
                action = action,
                payload = payload
            };

            // 序列化对象为JSON字符串
            string jsonMessage = JsonConvert.SerializeObject(message);

            // 发送消息
            webView21.CoreWebView2.PostWebMessageAsJson(jsonMessage);
        }

        /// <summary>
        /// Posts a JSON string the caller has already built. An ArgumentException from malformed
        /// JSON is logged instead of thrown.
        /// </summary>
        public void SendMessageToWeb(string inputMessage) {
            if (webView21.CoreWebView2 == null||!CanSendToBusinessPage()) return;
            string jsonMessage = inputMessage;

            // 发送消息
            try {
                webView21.CoreWebView2.PostWebMessageAsJson(jsonMessage);
                LogHelper.WriteLog("智慧算量向网页发送消息");
            } catch (ArgumentException ex) {
                LogHelper.WriteLog("智慧算量：");
                LogHelper.Error(ex.Message);
            }
        }
        /// <summary>
        /// Returns true before the policy exists. After that, the WebView's current source must
        /// match the expected page according to BusinessWebViewCorePolicy.IsPage.
        /// </summary>
        private bool CanSendToBusinessPage() { return _businessPolicy == null || BusinessWebViewCorePolicy.IsPage(_businessPage, webView21.CoreWebView2.Source); }
        /// <summary>
        /// 将模型图片路径规范为可浏览的 URL；本地图片前缀转换为服务端图片地址。
        /// </summary>
        private static string ResolveModelImagePath(string path) {
            // Turns local image paths from the model file into URLs the page can load. For
            // example, "\Resources\data\models\images\a\b.png" becomes the segments a and b.png,
            // which are URL-escaped and placed after "api/businessfiles/models/images/" on the
            // sign-in base. An empty, "." or ".." segment yields an empty string. With no sign-in
            // base, the result is empty when an account center is configured and under the
            // Domain's "/data/models/images/" otherwise. Paths without the prefix come back
            // trimmed.
            if (string.IsNullOrWhiteSpace(path)) return path;
            string p = path.Trim();
            const string prefix = LocalModelImagePrefix;
            if (p.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) {
                string[] segments = p.Substring(prefix.Length).Replace("\\", "/").Split('/');
                if (segments.Any(segment => string.IsNullOrWhiteSpace(segment) || segment == "." || segment == "..")) return string.Empty;
                Uri authBase; if (BrowserIdentityHandoff.TryGetAuthBase(out authBase)) return new Uri(authBase, "api/businessfiles/models/images/" + string.Join("/", segments.Select(Uri.EscapeDataString))).AbsoluteUri;
                if (BrowserIdentityPolicy.IsAccountCenterConfigured) return string.Empty;
                return MiravikInfo.Domain.TrimEnd('/') + "/data/models/images/" + string.Join("/", segments.Select(Uri.EscapeDataString));
            }
            return p;
        }
        /// <summary>
        /// Ignores a null model and a blank type or path. The title is the file name without
        /// extension, for example "x/house.glb" gets the title "house".
        /// </summary>
        private static void AddModelPreviewAsset(CalcQuantityModel model, string type, string path) {
            if (model == null || string.IsNullOrWhiteSpace(type) || string.IsNullOrWhiteSpace(path)) return;
            if (model.previews == null) model.previews = new List<ModelPreviewAsset>();
            model.previews.Add(new ModelPreviewAsset { type = type, path = path.Trim(), title = Path.GetFileNameWithoutExtension(path.Trim()) });
        }
        /// <summary>
        /// Parses the model file into CacheModes. It expects a "[MiravikModel]" header as the first
        /// meaningful line, then "key=value" lines. Lines that are empty or start with "#" or "//"
        /// are skipped. Returns true when the file exists and the cache is current; unknown or
        /// misplaced keys are logged and skipped.
        /// </summary>
        private bool LoadModel() {
            // Calls LoadModelPath first, which also starts a background download. The file is
            // parsed again only when isChanged is set or its timestamp has changed, and an
            // unchanged file keeps the cache and returns true. A missing file, a bad header or an
            // exception returns false. On an exception the user also sees a message box.
            try {
                //先加载路径
                LoadModelPath();
                bool boo = false;
                LogHelper.Info("模型文件路径：" + filePath.ToString());
                //检测是否存在模型文件
                if (File.Exists(filePath)) {
                    var fileInfo = new FileInfo(filePath);
                    var modified = fileInfo.LastWriteTime;
                    bool convertError = false;
                    // The stored timestamp is updated before parsing, so a file that fails to
                    // parse is not parsed again until it changes.
                    if (isChanged || modified != modelFileModified) {
                        modelFileModified = modified;
                        //如果已经更改或者时间改了则清空以前内容
                        if (CacheModes != null) CacheModes.Clear();
                        // The old list is cleared before being replaced, so any other reference to
                        // it also sees an empty list.
                        CacheModes = new List<MiravikClass>();
                        //读取模型文件内容
                        string fileContents = File.ReadAllText(filePath);
                        LogHelper.Info("分析模型参数...");
                        string line = string.Empty;
                        var hasMiravikModel = false;
                        int modelReadLineNum = 0;
                        string formatErrorInfo = "第{0}行文本格式错误：{1}";
                        //创建一个结点
                        MiravikClass modelNode = null;
                        CalcQuantityModel model = null;
                        //逐行读取内容
                        int classIndex = 1;
                        int modelIndex = 1;
                        using (var sr = new StringReader(fileContents)) {
                            while ((line = sr.ReadLine()) != null) {
                                modelReadLineNum++;
                                //检索指定字符
                                if (!string.IsNullOrEmpty(line) && !line.StartsWith("#") && !line.StartsWith("//")) {
                                    //格式判断
                                    if (!hasMiravikModel) {
                                        // The header must match exactly, with no surrounding
                                        // spaces. Any other first meaningful line stops the load
                                        // with false and leaves CacheModes empty.
                                        if (line == "[MiravikModel]")
                                            hasMiravikModel = true;
                                        else {
                                            convertError = true;
                                            LogHelper.Info(string.Format(formatErrorInfo, modelReadLineNum, line));
                                            return false;
                                        }
                                    } else {
                                        //以“=”号分割
                                        string[] strInfo = new string[2];
                                        // A line with no "=", or with "=" as its first character,
                                        // is logged and skipped.
                                        if (line.IndexOf('=') <= 0) {
                                            LogHelper.Info(string.Format(formatErrorInfo, modelReadLineNum, line));
                                        } else {
                                            // Only the first "=" splits the line, so values may
                                            // contain "=". For example, "Parameter1=A|len|=B*2|"
                                            // keeps "=B*2" inside the value.
                                            strInfo[0] = line.Substring(0, line.IndexOf("="));
                                            strInfo[1] = line.Substring(line.IndexOf("=") + 1);

                                            if (string.IsNullOrEmpty(strInfo[1])) {
                                                LogHelper.Info(string.Format(formatErrorInfo, modelReadLineNum, line));
                                            } else {
                                                // Keys ignore case and surrounding spaces. category,
                                                // model and parameter match by prefix, so the digits
                                                // in "Category3" or "Model12" are ignored. image,
                                                // three, formula and fill must match exactly.
                                                var key = strInfo[0].ToLower().Trim();
                                                var value = strInfo[1].Trim();
                                                //关键词判断
                                                if (key.StartsWith("category")) {
                                                    if (modelNode != null) {
                                                        if (model != null) {
                                                            // When a group is closed, a pending model whose name
                                                            // already exists in it is left out.
                                                            if (!modelNode.Models.Exists(o => o.name == model.name))
                                                                modelNode.Models.Add(model);
                                                        }
                                                        CacheModes.Add(modelNode);
                                                    }
                                                    modelNode = new MiravikClass();
                                                    modelNode.key = "Fl" + classIndex;
                                                    modelNode.name = value;
                                                    modelNode.tag = modelNode.key;
                                                    modelNode.Models = new List<CalcQuantityModel>();
                                                    model = null;
                                                    classIndex++;
                                                    modelIndex = 1;
                                                } else if (key.StartsWith("model")) {
                                                    if (modelNode != null) {

                                                        if (model != null) {
                                                            modelNode.Models.Add(model);
                                                        }
                                                        model = new CalcQuantityModel();
                                                        model.key = "model" + modelIndex;
                                                        model.name = value;
                                                        model.tag = model.key;
                                                        model.Args = new List<ModelParams>();
                                                        modelIndex++;
                                                    } else {
                                                        convertError = true;
                                                        LogHelper.Info(string.Format(formatErrorInfo, modelReadLineNum, line));
                                                    }

                                                } else if (key == "image") {
                                                    if (model != null) {
                                                        string resolved = ResolveModelImagePath(value);
                                                        if (string.IsNullOrEmpty(model.image)) {
                                                            model.image = resolved;
                                                        }
                                                        AddModelPreviewAsset(model, "image", resolved);
                                                    } else {
                                                        convertError = true;
                                                        LogHelper.Info(string.Format(formatErrorInfo, modelReadLineNum, line));
                                                    }

                                                } else if (key == "three") {
                                                    if (model != null) {
                                                        var extension = Path.GetExtension(value).ToLowerInvariant();
                                                        if (extension == ".glb" || extension == ".obj") AddModelPreviewAsset(model, extension.TrimStart('.'), value);
                                                        else {
                                                            convertError = true;
                                                            LogHelper.Info(string.Format(formatErrorInfo, modelReadLineNum, line));
                                                        }
                                                    } else {
                                                        convertError = true;
                                                        LogHelper.Info(string.Format(formatErrorInfo, modelReadLineNum, line));
                                                    }

                                                } else if (key.StartsWith("parameter")) {
                                                    if (model != null) {
                                                        var parameters = strInfo[1].Split('|');
                                                        //参数格式：（名称 | 说明 | 默认参数值 | 默认单元格）
                                                        var arg = new ModelParams
                                                        {
                                                            name = parameters[0].Trim(), //名称
                                                            tag = strInfo[0].Trim(), //别名

                                                        };
                                                        if (parameters.Length > 1)
                                                            arg.desc = parameters[1].Trim();  //说明
                                                        if (parameters.Length > 2)
                                                            arg.value = parameters[2].Trim(); //默认值
                                                        if (parameters.Length > 3)
                                                            arg.cell = parameters[3].Trim(); //默认单元格
                                                        model.Args.Add(arg);
                                                    } else {
                                                        convertError = true;
                                                        LogHelper.Info(string.Format(formatErrorInfo, modelReadLineNum, line));
                                                    }

                                                } else if (key == "formula") {
                                                    if (model != null)
                                                        model.formula = value;
                                                    else {
                                                        convertError = true;
                                                        LogHelper.Info(string.Format(formatErrorInfo, modelReadLineNum, line));
                                                    }
                                                } else if (key == "fill") {
                                                    if (model != null)
                                                        model.fill = value;
                                                    else {
                                                        convertError = true;
                                                        LogHelper.Info(string.Format(formatErrorInfo, modelReadLineNum, line));
                                                    }
                                                } else {
                                                    convertError = true;
                                                    LogHelper.Info(string.Format(formatErrorInfo, modelReadLineNum, line));
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        //处理最后的数据
                        if (model != null && modelNode != null) {
                            if (!modelNode.Models.Exists(o => o.name == model.name))
                                modelNode.Models.Add(model);
                        }
                        if (modelNode != null && !CacheModes.Exists(o => o.name == modelNode.name)) {
                            CacheModes.Add(modelNode);
                        }

                        if (convertError) {   //处理错误
                            isChanged = false;
                        }
                        // isChanged is cleared whether or not parse errors occurred, so the next
                        // call parses again only if the timestamp changes.
                        isChanged = false;
                        boo = true;
                    } else {
                        LogHelper.Info("当前模型是最新的");
                        boo = true;   //说明处理成功了，只是没有资源需要取出
                    }
                } else {
                    LogHelper.Info("找不到该文件");
                }
                return boo;
            } catch (System.Exception ex) {
                System.Windows.Forms.MessageBox.Show("出现错误，请重试或联系技术人员处理！");
                LogHelper.Info("操作：类" + "  方法名");
                LogHelper.Info("异常：" + ex.Message);   //记录开启过程中的异常信息
                LogHelper.Info(ex.StackTrace.ToString());
                return false;
            }
        }

        /// <summary>
        /// Setting the stored timestamp to the current time means it almost certainly differs from
        /// the file's write time, so the first LoadModel parses the file.
        /// </summary>
        private void ucCalcQuantityHtml_Load(object sender, EventArgs e) {
            modelFileModified = DateTime.Now;
        }

        /// <summary>
        /// Reads the model path from the ini file when it is empty and loads the decimal setting.
        /// If the file does not exist, it switches to the bundled default path and saves that path
        /// to the ini file. It always finishes by starting a download.
        /// </summary>
        private void LoadModelPath() {


            if (string.IsNullOrEmpty(filePath))
                filePath = IniFunction.getString("SmartCal", "ModelFilePath", null, IniFunction.FileName);


            var setModelName = IniFunction.getString("RecentlyVisitedModel", "RecentlyVisitedModel", null, IniFunction.FileName);

            string strDecimalPlace = IniFunction.getString("MiravikGeneralSetting", "DecimalPlace", null, IniFunction.FileName);
            // An empty setting turns rounding off. A non-numeric value makes int.Parse throw, and
            // LoadModel's catch reports it.
            if (string.IsNullOrEmpty(strDecimalPlace))
                decimalPlace = -1;
            else
                decimalPlace = int.Parse(strDecimalPlace);

            //判断文件是否存在
            if (!File.Exists(filePath)) {
                // filePath is cleared so that GetMiravikModelFilePath fills in the default path.
                filePath = "";
                GetMiravikModelFilePath();

                IniFunction.writeString("SmartCal", "ModelFilePath", filePath, IniFunction.FileName);
            }
            //从服务器下载最新的文件
            DownFile(false);

        }
        /// <summary>
        /// 获取默认的模型文件存储路径
        /// </summary>
        private void GetMiravikModelFilePath() {
            // Only an empty path is replaced. The default is
            // Resources\data\models\miravik\MiravikModel.EMD under the add-in's folder.
            if (string.IsNullOrEmpty(filePath)) {
                string dllPath = MiravikInfo.CurrentPath;
                var str = "MiravikModel.EMD";
                filePath = System.IO.Path.Combine(new[] { dllPath, "Resources", "data", "models", "miravik", str });
            }
        }

        /// <summary>
        /// 计算公式
        /// </summary>
        private void Calculator() {
            // Resolves every parameter to a formula and a value, then substitutes the parameters
            // into the model formula and evaluates the result. For example, with formula "L*W", L
            // bound to no cell with value "3" and W bound to cell "B2" that holds 4, the formula
            // becomes "=3*B2". The host evaluates it to "12", and currentFormula keeps "=3*B2" as
            // a live reference for filling.
            string formula = txtFormula.Trim();

            // Without a model, its parameters or a formula there is nothing to evaluate, and the
            // previous CalculationResult is kept.
            if (!calReady || currentModel == null || currentModel.Args == null)
                return;
            if (string.IsNullOrWhiteSpace(formula)) return;
            //首先分析参数
            bool hasError = false;
            // First pass. A parameter with no cell uses its value. A cell without "=" is a
            // worksheet address and serves as the formula. For the model with that specific name,
            // parameter K's cell instead names another parameter whose value is copied, and an
            // unknown name marks an error.
            foreach (var arg in currentModel.Args) {
                if (string.IsNullOrEmpty(arg.name)) continue;
                if (string.IsNullOrEmpty(arg.cell)) {   //单元格为空，直接使用默认值
                    arg.formula = arg.value;
                } else if (!arg.cell.StartsWith("=")) {
                    if (currentModel.name == "等边多边形" && arg.name == "K") {
                        ModelParams m = currentModel.Args.FirstOrDefault(a => a.name == arg.cell);
                        if (m != null) {
                            arg.formula = m.value;
                            arg.value = m.value;
                        } else {
                            hasError = true;
                        }
                    } else {
                        arg.formula = arg.cell;
                    }
                }
            }
            //再次分析含有“=”的参数
            foreach (var arg in currentModel.Args) {
                if (string.IsNullOrEmpty(arg.name)) continue;
                if (!string.IsNullOrEmpty(arg.cell) && arg.cell.StartsWith("=")) {
                    arg.formula = arg.cell;
                    AutoGetArgFormula(arg);
                }
            }
            if (hasError) return;
            // Third pass. Each value is recomputed through GetFormulaValue unless it already
            // equals its formula. An address formula reads the cell, and an "=" formula is
            // evaluated. A missing name, formula or value stops the calculation.
            foreach (var arg in currentModel.Args) {
                if (string.IsNullOrEmpty(arg.name) || string.IsNullOrEmpty(arg.formula)) {
                    hasError = true;
                    continue;
                }
                if (arg.value != arg.formula)
                    arg.value = GetFormulaValue(arg.formula);
                if (string.IsNullOrEmpty(arg.value)) {
                    hasError = true;
                }
            }
            if (hasError) return;

            // A leading "=" is added so GetFormulaValue evaluates the text as an expression and
            // does not read it as an address.
            if (!formula.StartsWith("=")) {
                formula = "=" + formula;
            }
            //替换名称为具体的值，替换顺序为先长后短，先名称长的，如面积和面积T，替换时先名称长的，把面积替换为面积1，不同参数设置时，优先名称设置
            var argNames = currentModel.Args.Where(a => !string.IsNullOrEmpty(a.name)).OrderByDescending(a => a.name.Length).Select(a => a.name);

            foreach (var name in argNames) {
                // First picks the first parameter with this name, so with duplicate names only the
                // first one's formula is used.
                var currentArg = currentModel.Args.First(a => a.name == name);
                if (!string.IsNullOrEmpty(currentArg.formula)) {
                    //如果公式包含参数则替换
                    if (formula.Contains(name)) {
                        string sTempFormula = currentArg.formula;

                        // Expression formulas are wrapped in parentheses so operator precedence
                        // survives the substitution. For example, "=L*W" becomes "(L*W)", and
                        // "H*Area" turns into "H*(L*W)".
                        if (sTempFormula.StartsWith("=")) {
                            sTempFormula = sTempFormula.Substring(1);
                            sTempFormula = "(" + sTempFormula + ")";
                        }
                        formula = ReplaceFormula(formula, name, sTempFormula);
                        // CalculationSheetPart.ExtractFormula runs on the text after each
                        // substitution, before the next name is replaced.
                        formula = CalculationSheetPart.ExtractFormula(formula);
                    }

                }
            }
            // currentFormula keeps the substituted formula, including any worksheet addresses, so
            // the fill actions can write it as a live formula.
            currentFormula = formula;
            CalculationResult = GetFormulaValue(currentFormula);
        }
        /// <summary>
        /// 展开参数表达式中引用的其他参数
        /// </summary>
        /// <param name="arg"></param>
        private void AutoGetArgFormula(ModelParams arg) {

            // Inlines into this parameter's "=" formula each other parameter whose name appears in
            // its cell text. Each of those is expanded first through a recursive call, then
            // substituted in, in parentheses if it is itself an expression. For example, a cell
            // "=L*2" with L's formula "3" gives "=3*2". The search in the cell text is a plain
            // substring test, and ReplaceFormula then enforces word boundaries.
            if (arg == null) {
                return;
            }
            if (string.IsNullOrEmpty(arg.formula)) {
                return;
            }
            if (!arg.formula.StartsWith("=")) {
                return;
            }
            foreach (var innerArg in currentModel.Args) {
                // The counter grows on every step of every nested call. Once it passes 100, the
                // expansion stops.
                countCalculator = countCalculator + 1;
                if (countCalculator > 100) return;
                // A parameter never substitutes itself, which would recurse without end.
                if (arg.name == innerArg.name) continue;   //不引用自己
                                                           //如果是单元格包含主名称，则用别名替换
                if (arg.cell.Contains(innerArg.name)) {
                    AutoGetArgFormula(innerArg);
                    string replaceFormula = innerArg.formula;
                    if (replaceFormula == null) {
                        hasNullValue = true;
                        return;
                    }
                    //替换内部公式，内部公式添加括号
                    if (replaceFormula.StartsWith("=")) {
                        replaceFormula = replaceFormula.Substring(1);
                        replaceFormula = string.Format("({0})", replaceFormula);
                    }
                    arg.formula = ReplaceFormula(arg.formula, innerArg.name, replaceFormula);
                }
                // A missing inner formula ends the expansion, leaving this parameter's formula
                // partly substituted.
                if (hasNullValue) {
                    return;
                }
            }
            return;
        }
        /// <summary>
        /// 计算公式
        /// </summary>
        /// <param name="formula"></param>
        /// <returns></returns>
        private string GetFormulaValue(string formula) {
            // Works in one of two modes. Text without "=" is read as a range address such as "B2"
            // or "Sheet1!B2", and the cell's Value2 comes back as a string. Read failures return
            // an error text instead. Text starting with "=" is evaluated by the host. A non-empty
            // result is converted to a double and, when rounding is set, formatted with "F<n>",
            // for example 12.3456 with two places gives "12.35".
            string value = string.Empty;
            string strError = "";
            if (!string.IsNullOrEmpty(formula)) {
                if (!formula.StartsWith("=")) {
                    try {
                        //处理单元格获取参数值
                        Range formulaRange = null;
                        try {
                            Application app = excelApp;
                            if (app == null) {
                                throw new InvalidOperationException("无法获取当前 Excel/WPS 表格应用。");
                            }
                            // get_Range uses the application's default context, so a relative
                            // address resolves on the active sheet.
                            formulaRange = app.get_Range(formula);
                            if (formulaRange != null && formulaRange.Value2 != null) {
                                value = formulaRange.Value2.ToString();
                            } else {
                                value = string.Empty;
                            }
                        } catch {
                            strError = "计算失败，请检查参数";
                        } finally {
                            // The range is released in finally, whether or not the read succeeded.
                            if (formulaRange != null)
                                ReleaseComObject(formulaRange);
                        }
                    } catch {
                        strError = "计算失败，请检查参数";
                    }
                } else {
                    //没有“=”号后边也有内容即计算错误也会跑到这
                    Microsoft.Office.Interop.Excel.Application wps = excelApp;
                    if (wps == null) {
                        throw new InvalidOperationException("无法获取当前 Excel/WPS 表格应用。");
                    }
                    object obj = EvaluateFormulaWithWpsFallback(formula);
                    bool boo = false;
                    if (obj is DBNull) {
                        value = "#DIV/0!";
                    }

                    if (!boo) {
                        value = Convert.ToString(obj);
                        if (!string.IsNullOrEmpty(value)) {
                            double d = Convert.ToDouble(value);
                            if (decimalPlace > -1) {
                                value = d.ToString("F" + decimalPlace.ToString());
                            } else
                                value = d.ToString();
                        }
                    }
                }
                // The error text replaces the value, so callers receive a readable message instead
                // of a number.
                if (!string.IsNullOrEmpty(strError))
                    value = strError;
            }
            return value;
        }
        /// <summary>
        /// Evaluate is tried first. If it throws, or if it returns an unusable result while running
        /// under WPS, the formula is evaluated in a temporary workbook. Otherwise Evaluate's result
        /// is returned, even when it is unusable.
        /// </summary>
        private object EvaluateFormulaWithWpsFallback(string formula) {
            object value = null;
            bool needFallback = false;

            try {
                value = excelApp.Evaluate(formula);
            } catch (Exception ex) {
                needFallback = true;
                LogHelper.Info("算量公式 Evaluate 失败，尝试 WPS/旧 Office 兼容计算: " + ex.Message);
            }

            if (!needFallback && IsUsableFormulaResult(value)) {
                return value;
            }

            if (MiravikInfo.IsWps() || needFallback) {
                return EvaluateFormulaInTemporaryWorkbook(formula);
            }

            return value;
        }

        /// <summary>
        /// A null result is unusable. DBNull counts as usable, and so does any value whose string
        /// form is not blank.
        /// </summary>
        private static bool IsUsableFormulaResult(object value) {
            if (value == null) return false;
            if (value is DBNull) return true;
            return !string.IsNullOrWhiteSpace(Convert.ToString(value));
        }

        /// <summary>
        /// Evaluates the formula in cell A1 of a throwaway one-sheet workbook. It turns off alerts
        /// and screen updating, calculates the cell (or the whole application if that fails) and
        /// returns A1's Value2. The finally block releases the COM objects, closes the workbook
        /// without saving and reactivates the user's workbook and sheet. Each restore step has its
        /// own try, so one failure does not skip the others.
        /// </summary>
        private object EvaluateFormulaInTemporaryWorkbook(string formula) {
            Workbook tempWorkbook = null;
            Worksheet tempSheet = null;
            Range tempRange = null;
            Workbook originalWorkbook = null;
            Worksheet originalSheet = null;
            Application app = excelApp;
            if (app == null) {
                throw new InvalidOperationException("无法获取当前 Excel/WPS 表格应用。");
            }
            // The original settings are read before the try, so a failure here throws before
            // anything has been changed.
            bool originalDisplayAlerts = app.DisplayAlerts;
            bool originalScreenUpdating = app.ScreenUpdating;

            try {
                try { originalWorkbook = app.ActiveWorkbook; } catch { }
                try { originalSheet = app.ActiveSheet as Worksheet; } catch { }

                app.DisplayAlerts = false;
                app.ScreenUpdating = false;
                // The xlWBATWorksheet template creates a workbook with exactly one worksheet,
                // which the next line fetches.
                tempWorkbook = app.Workbooks.Add(XlWBATemplate.xlWBATWorksheet);
                tempSheet = tempWorkbook.Worksheets[1] as Worksheet;
                tempRange = tempSheet?.get_Range("A1");
                if (tempRange == null) throw new InvalidOperationException("临时计算单元格创建失败");
                // "=" is added when missing, because assigning plain text to Formula would store a
                // constant, not an expression.
                tempRange.Formula = formula.StartsWith("=") ? formula : "=" + formula;

                try {
                    tempRange.Calculate();
                } catch {
                    app.Calculate();
                }

                return tempRange.Value2;
            } finally {
                ReleaseComObject(tempRange);
                ReleaseComObject(tempSheet);

                try {
                    // Closing with false discards the temporary workbook without a save prompt.
                    if (tempWorkbook != null) tempWorkbook.Close(false);
                } catch { }
                ReleaseComObject(tempWorkbook);

                try {
                    // The user's workbook and then their sheet are reactivated, because adding the
                    // temporary workbook made it the active one.
                    if (originalWorkbook != null) originalWorkbook.Activate();
                } catch { }
                try {
                    if (originalSheet != null) originalSheet.Activate();
                } catch { }

                try { app.DisplayAlerts = originalDisplayAlerts; } catch { }
                try { app.ScreenUpdating = originalScreenUpdating; } catch { }
            }
        }

        /// <summary>
        /// The model the page is working on. Some handlers set it to the cached instance, so edits
        /// change the cache, and others to a deserialized copy. It is null until a model is chosen.
        /// </summary>
        private CalcQuantityModel currentModel;
        /// <summary>
        /// 将网页端发来的JSON字符串反序列化为模型
        /// </summary>
        /// <param name="strModel"></param>
        /// <returns></returns>
        public CalcQuantityModel TransformModel(string strModel) {
            // A plain Newtonsoft deserialization. Names of JSON properties must match
            // CalcQuantityModel's members.
            var model =
                JsonConvert.DeserializeObject<CalcQuantityModel>(strModel);
            return model;
        }
        /// <summary>
        /// Replaces occurrences of name that stand alone in the formula, meaning the character
        /// before, and the one after when there is one, is in MiravikOperator. This keeps a name
        /// from being replaced inside a longer word. The search restarts after each match.
        /// </summary>
        private string ReplaceFormula(string formula, string name, string value) {
            // Worked example, assuming "=" and "*" are in MiravikOperator: formula "=L*LW", name
            // "L", value "3". The first match, at index 1, has "=" before it and "*" after it, so
            // the text becomes "=3*LW". The search then resumes at index 2 and finds "L" at index
            // 3. "W" follows it and is not an operator, so "LW" stays unchanged.
            int index = 0;
            string oldvalue = "";
            do {
                int i = formula.IndexOf(name, index);
                //为避免混乱，先判断名称是否实际存在，如果不存在则返回原数据
                if (-1 == i) break;
                //前一位
                string beforeName = formula.Substring(i - 1, 1);
                // Only a match preceded by an operator character is a candidate, so a name inside
                // a longer word is left alone.
                if (CalcQuantityHelper.MiravikOperator.Contains(beforeName)) {
                    oldvalue = formula.Substring(0, i);
                    int end = i + name.Length;
                    // When two or more characters follow the match, the next one must also be an
                    // operator. When at most one follows, only the preceding character is checked.
                    if (end + 1 < formula.Length) {
                        //后一位
                        string endName = formula.Substring(end, 1);
                        if (CalcQuantityHelper.MiravikOperator.Contains(endName)) {
                            formula = formula.Substring(end);

                            formula = oldvalue + value + formula;
                        }

                    } else {
                        formula = formula.Substring(end);
                        formula = oldvalue + value + formula;
                    }
                }

                // The search resumes after the match's position in the text as it was before the
                // replacement.
                index = i + name.Length;
            } while (index < formula.Length);
            return formula;
        }

        /// <summary>
        /// 设置显示精度（设置表格计算公式保留的小数位数）
        /// </summary>
        public event SettingDelegate ShowSettingEvent;
        /// <summary>
        /// Raises ShowSettingEvent with "Node6" and then reads DecimalPlace again. If the host
        /// handler shows a settings dialog synchronously, the new precision applies to the next
        /// fill or calculation right away.
        /// </summary>
        private void btnSetting_Click() {
            const string ext = "Node6";
            ShowSettingEvent?.Invoke(ext);

            //设置显示精度
            string strDecimalPlace = IniFunction.getString("MiravikGeneralSetting", "DecimalPlace", null, IniFunction.FileName);
            if (string.IsNullOrEmpty(strDecimalPlace))
                decimalPlace = -1;
            else
                decimalPlace = int.Parse(strDecimalPlace);
        }
        /// <summary>
        /// True only for a range made of one contiguous area. A multi-area selection has an Areas
        /// count above 1.
        /// </summary>
        private static bool HasSingleArea(Range range) {
            if (range == null) return false;
            Areas areas = null;
            areas = range.Areas;
            return areas != null && areas.Count == 1;
        }
        /// <summary>
        /// 从用户界面获取当前选定的单元格地址和值
        /// </summary>
        /// <param name="cellAddress">输出参数：选定单元格的地址</param>
        /// <param name="cellValue">输出参数：选定单元格的值</param>
        /// <returns>如果成功获取单元格信息则返回true，否则返回false</returns>
        public bool PickSingleCell(out string cellAddress, out string cellValue) {
            // Validates the selection in steps. It must be a Range, consist of one area, and be a
            // single cell or a merged block, which is reduced to its top-left cell. The cell must
            // not be empty, and its text must parse as a double in the current culture. Each
            // failure shows a modal warning and returns false. On success it gives a relative A1
            // address without sheet name, such as "B3", plus the value text.
            cellAddress = null;
            cellValue = null;

            try {
                // 检查是否有选中的单元格
                Range selectedRange = excelApp.Selection as Range;

                if (selectedRange == null) {
                    ShowWarningAsync("请选择且仅选中一个有效的单元格。", "提示");
                    return false;
                }
                if (!HasSingleArea(selectedRange)) {
                    ShowWarningAsync("请选择且仅选中一个有效的单元格。", "提示");
                    return false;
                }
                //检查是否是合并单元格
                object obj = selectedRange.MergeCells;
                // MergeCells is checked with "is bool", which treats any non-bool result as not
                // merged for the count test below.
                bool isMergeCell = obj is bool && (bool)obj;
                if (GetRangeCellCount(selectedRange, "selected cell") != 1 && !isMergeCell) {
                    ShowWarningAsync("请选择且仅选中一个有效的单元格。", "提示");
                    return false;
                }
                // 如果是合并单元格，获取首个单元格
                if ((bool)selectedRange.MergeCells) {
                    int row = selectedRange.Row;
                    int col = selectedRange.Column;
                    // The top-left cell of a merged block holds its value, so it is found from the
                    // block's Row and Column.
                    selectedRange = (selectedRange.Worksheet as Worksheet)?.Cells[row, col] as Range;
                } else if (GetRangeCellCount(selectedRange, "selected cell") != 1) {
                    ShowWarningAsync("请选择且仅选中一个有效的单元格。", "提示");
                    return false;
                }
                if (selectedRange == null) {
                    ShowWarningAsync("请选择且仅选中一个有效的单元格。", "提示");
                    return false;
                }

                // 验证单元格是否有内容且为数值类型
                object value = selectedRange.Value2;
                if (value == null) {
                    ShowWarningAsync("选中单元格中没有数据，请先输入内容。", "提示");
                    return false;
                }

                double temp;
                if (!double.TryParse(value.ToString(), out temp)) {
                    ShowWarningAsync("选中单元格的内容必须是整数或浮点数。", "提示");
                    return false;
                }

                // The address is relative and has no sheet name. When the parameter is evaluated
                // later, get_Range resolves it on whichever sheet is active at that time.
                cellAddress = selectedRange.get_Address(
                    RowAbsolute: false,
                    ColumnAbsolute: false,
                    ReferenceStyle: XlReferenceStyle.xlA1);
                cellValue = value.ToString();
                return true;
            } catch (Exception ex) {
                ShowWarningAsync($"获取单元格时出错：{ex.Message}", "提示");
                return false;
            }
        }
        /// <summary>
        /// 向用户显示警告消息
        /// </summary>
        /// <param name="message">警告消息</param>
        /// <param name="title">消息框标题</param>
        private void ShowWarningAsync(string message, string title = "提示") {
            // Shows a modal message box despite the name, so the caller waits until the user
            // closes it.
            MessageBox.Show(
                message,
                title,
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning
            );
        }
        /// <summary>
        /// Checks that the selection is a single cell on a worksheet. It then turns off screen
        /// updating and alerts while FillData writes the current model's table, and restores both
        /// settings in finally, even if FillData throws.
        /// </summary>
        private void FillExcelTable() {
            Range modelStartCell = null;
            Worksheet worksheet = null;
            Application app = excelApp;
            if (app == null) {
                ShowWarningAsync("无法获取当前 Excel/WPS 表格应用。", "提示");
                return;
            }
            modelStartCell = app.Selection as Range;
            if (!HasSingleArea(modelStartCell) || GetRangeCellCount(modelStartCell, "model start cell") != 1) {
                ShowWarningAsync("请选择一个单元格作为模型表格起点。", "提示");
                return;
            }
            worksheet = modelStartCell.Worksheet ?? app.ActiveSheet as Worksheet;
            if (worksheet == null) {
                ShowWarningAsync("请选择一个有效单元格作为模型表格起点。", "提示");
                return;
            }

            bool oldScrUpdating = app.ScreenUpdating;
            bool oldDisAlert = app.DisplayAlerts;
            app.ScreenUpdating = false;
            app.DisplayAlerts = false;
            try {
                FillData(modelStartCell, currentModel, worksheet);
            } finally {
                app.ScreenUpdating = oldScrUpdating;
                app.DisplayAlerts = oldDisAlert;
            }
            return;

        }
        /// <summary>
        /// Requires exactly one area and exactly one cell. A merged block counts as several cells
        /// here, unlike in PickSingleCell.
        /// </summary>
        private static bool IsSingleCellRange(Range range) {
            Areas areas = null;
            areas = range == null ? null : range.Areas;
            return areas != null && areas.Count == 1 && GetRangeCellCount(range, "single cell range") == 1;
        }
        /// <summary>
        /// CountLarge is tried first because Count can overflow on very large ranges. If both fail,
        /// long.MaxValue is returned so callers treat the range as too large. A null range counts
        /// as 0.
        /// </summary>
        private static long GetRangeCellCount(Range range, string rangeName) {
            if (range == null) return 0;
            try { return Convert.ToInt64(range.CountLarge); }
            catch (Exception exLarge) { LogHelper.Info("CalcQuantity CountLarge failed for " + rangeName + ", try Count: " + exLarge.Message); }
            try { return Convert.ToInt64(range.Count); }
            catch (Exception ex) { LogHelper.Info("CalcQuantity Count failed for " + rangeName + ", treat as large range: " + ex.Message); return long.MaxValue; }
        }
        /// <summary>
        /// Counts the sheet's rows or columns, capped at int.MaxValue for use as a bound. For
        /// example, a modern Excel sheet gives 1048576 rows and 16384 columns.
        /// </summary>
        private static int GetWorksheetDimension(Worksheet worksheet, bool rows, string context) {
            long count = GetRangeCellCount(rows ? worksheet == null ? null as Range : worksheet.Rows : worksheet == null ? null as Range : worksheet.Columns, context);
            return count > int.MaxValue ? int.MaxValue : Convert.ToInt32(count);
        }
        /// <summary>
        /// Builds a rectangle from its two corner cells. In finally, each corner is released once,
        /// and the second only when it is a different object from the first.
        /// </summary>
        private static Range CreateWorksheetRange(Worksheet worksheet, int startRow, int startCol, int endRow, int endCol) {
            Range a = null, b = null;
            try { Range cells = worksheet.Cells; a = cells[startRow, startCol] as Range; b = cells[endRow, endCol] as Range; return worksheet.get_Range(a, b); }
            finally { if (!ReferenceEquals(a, b)) ReleaseComObject(b); ReleaseComObject(a); }
        }
        private static void SetWorksheetCellValue(Worksheet worksheet, int row, int column, object value) {
            Range cell = null;
            try { cell = worksheet.Cells[row, column] as Range; cell.Value2 = value; }
            finally { ReleaseComObject(cell); }
        }
        /// <summary>
        /// The format is set to General before the formula is written. In a cell formatted as text,
        /// the formula would be stored as literal text.
        /// </summary>
        private static void SetWorksheetCellFormula(Worksheet worksheet, int row, int column, string formula) {
            Range cell = null;
            try { cell = worksheet.Cells[row, column] as Range; cell.NumberFormat = "General"; cell.Formula = formula; }
            finally { ReleaseComObject(cell); }
        }
        /// <summary>
        /// The "@" text format keeps a parameter's cell binding, such as "=B*2" or "B2", visible as
        /// literal text. Wrapping is turned on for long expressions.
        /// </summary>
        private static void SetWorksheetCellText(Worksheet worksheet, int row, int column, string text) {
            Range cell = null;
            try { cell = worksheet.Cells[row, column] as Range; cell.NumberFormat = "@"; cell.Value2 = text ?? string.Empty; cell.WrapText = true; }
            finally { ReleaseComObject(cell); }
        }
        /// <summary>
        /// Turns a model expression into a worksheet formula. Full-width parentheses become ASCII
        /// ones and a leading "=" is dropped. Each standalone parameter name is then replaced by
        /// its cell address. For example, "L*W+LW" with L at A4, W at A5 and LW at A6 becomes
        /// "=A4*A5+A6".
        /// </summary>
        internal static string BuildParameterWorksheetFormula(string expression, IDictionary<string, string> addresses) {
            var formula = (expression ?? string.Empty).Replace('（', '(').Replace('）', ')').Trim().TrimStart('=');
            // With no parameters, the expression is only normalized and prefixed with "=".
            if (addresses.Count > 0) {
                var names = string.Join("|", addresses.Keys.OrderByDescending(n => n.Length).Select(Regex.Escape));
                // A name counts only when no letter, digit, underscore or dot touches it on either
                // side. A name followed by "(" or "!" is skipped, because it is then a function
                // call or a sheet reference.
                var token = "(?<![\\p{L}\\p{N}_.])(?:" + names + ")(?![\\p{L}\\p{N}_.]|\\s*[(!])";
                // Double-quoted strings and single-quoted sheet names come first in the
                // alternation. They are matched whole and returned unchanged, so names inside them
                // are never replaced.
                formula = Regex.Replace(formula, "\"(?:\"\"|[^\"])*\"|'(?:''|[^'])*'|" + token, match => addresses.ContainsKey(match.Value) ? addresses[match.Value] : match.Value);
            }
            return "=" + formula;
        }
        /// <summary>
        /// Relative A1 address without sheet name, suitable for references within the same sheet.
        /// </summary>
        private static string GetWorksheetCellAddress(Worksheet worksheet, int row, int column) {
            Range cell = null;
            try { cell = worksheet.Cells[row, column] as Range; return cell.get_Address(false, false, XlReferenceStyle.xlA1); }
            finally { ReleaseComObject(cell); }
        }
        /// <summary>
        /// Writes the model as a table at the chosen cell. Row 0 holds the model name, row 1 the
        /// result label with the result formula beside it, row 2 the headers, and each later row
        /// one parameter: value or formula, name, description and cell text. For example, a start
        /// at C5 with two parameters fills C5:F9, the values sit in C8 and C9, and D6 holds a
        /// formula referring to them. Nothing is written when the table would cross the sheet's
        /// edge or parameter names are blank or repeated.
        /// </summary>
        public void FillData(Range rng, CalcQuantityModel currentModel, Worksheet worksheet) {
            cloudTableWriteSucceeded = false;
            string undoId = null;
            bool tableChanged = false;
            Range tableRange = null;
            try {
                if (!IsSingleCellRange(rng))
                    throw new ArgumentException("模型表格起点必须是一个单元格。", nameof(rng));
                string formula = currentModel.formula;
                string modelName = currentModel.name;
                List<ModelParams> modelParams = currentModel.Args;
                int startRow = rng.Row;
                int startCol = rng.Column;
                // The header takes three rows, so the last row is startRow + 2 + parameter count,
                // and the table is always four columns wide.
                int writtenEndRow = startRow + 2 + modelParams.Count;
                int writtenEndCol = startCol + 3;
                int maxRows = GetWorksheetDimension(worksheet, true, "智慧算量模型表格工作表行数");
                int maxCols = GetWorksheetDimension(worksheet, false, "智慧算量模型表格工作表列数");
                // The bounds check runs before the undo mark is opened, so a rejected table leaves
                // the sheet untouched.
                if (writtenEndRow > maxRows || writtenEndCol > maxCols) throw new InvalidOperationException("模型表格超出当前工作表边界，请选择更靠左上角的单元格。");
                var parameterAddresses = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var param in modelParams) {
                    if (string.IsNullOrWhiteSpace(param.name) || parameterAddresses.ContainsKey(param.name)) throw new InvalidOperationException("参数名称不能为空或重复，请先修正模型参数。");
                    // Each address is assigned in parameter order, starting three rows below the
                    // start cell. The formulas can then be built before any cell is written.
                    parameterAddresses.Add(param.name, GetWorksheetCellAddress(worksheet, startRow + 3 + parameterAddresses.Count, startCol));
                }
                tableRange = CreateWorksheetRange(worksheet, startRow, startCol, writtenEndRow, writtenEndCol);
                // The undo mark records the whole table area before the first write, so a single
                // undo removes the entire table.
                undoId = ExcelUndoBridge.BeginFullRangeUndo(tableRange, "撤销 填充智慧算量模型表格");
                tableChanged = true;
                SetWorksheetCellValue(worksheet, startRow, startCol, modelName);
                SetWorksheetCellValue(worksheet, startRow + 1, startCol, "计算结果");
                SetWorksheetCellValue(worksheet, startRow + 2, startCol, "参数值");
                SetWorksheetCellValue(worksheet, startRow + 2, startCol + 1, "参数名");
                SetWorksheetCellValue(worksheet, startRow + 2, startCol + 2, "说明");
                SetWorksheetCellValue(worksheet, startRow + 2, startCol + 3, "地址/公式");
                var calculationFormula = BuildParameterWorksheetFormula(formula, parameterAddresses);
                for (int i = 0; i < modelParams.Count; i++) {
                    ModelParams param = modelParams[i];
                    // An "=" binding becomes a live formula that refers to the other parameter
                    // cells in the table. Anything else is written as the plain value.
                    if (!string.IsNullOrEmpty(param.cell) && param.cell.StartsWith("=")) SetWorksheetCellFormula(worksheet, startRow + 3 + i, startCol, BuildParameterWorksheetFormula(param.cell, parameterAddresses));
                    else SetWorksheetCellValue(worksheet, startRow + 3 + i, startCol, param.value);
                    SetWorksheetCellValue(worksheet, startRow + 3 + i, startCol + 1, param.name);
                    SetWorksheetCellValue(worksheet, startRow + 3 + i, startCol + 2, param.desc);
                    SetWorksheetCellText(worksheet, startRow + 3 + i, startCol + 3, param.cell);
                }
                // Rounding is applied to the table formula too, for example "=A4*A5" with two
                // places becomes "=Round(A4*A5, 2)".
                if (decimalPlace >= 0)
                    calculationFormula = string.Format("=Round({0}, {1})", calculationFormula.Substring(1), decimalPlace);
                SetWorksheetCellFormula(worksheet, startRow + 1, startCol + 1, calculationFormula);
                tableRange.Select();
                //获取表格美化是否空行
                IniTable.SetCurrentTableBeautify("11");
                new Miravik.Controls.Table.TableBeautiful().OneStepBeautiful(false);
                Miravik.Controls.Table.BeautifyTemplateHtml.AdaptCell("紧凑");
                tableRange.HorizontalAlignment = XlHAlign.xlHAlignCenter;
                // The undo mark is completed and the success flag set only after formatting, so an
                // exception at any earlier point leaves the flag false.
                ExcelUndoBridge.CompleteUndo(undoId, "撤销 填充智慧算量模型表格", true); undoId = null;
                cloudTableWriteSucceeded = true;
            } catch (Exception ex) {
                // The undo mark is completed with tableChanged, so partial writes can still be
                // undone. The error is shown only on the status bar and in the log.
                ExcelUndoBridge.CompleteUndo(undoId, "撤销 未完成的填充智慧算量模型表格", tableChanged); undoId = null;
                ShowError("插入智慧算量表格失败：" + ex.Message);

                LogHelper.Info("操作：智慧算量FillData");
                LogHelper.Info("异常：" + ex.Message);   //记录开启过程中的异常信息
                LogHelper.Info(ex.StackTrace.ToString());
            } finally {
                if (tableRange != null) ReleaseComObject(tableRange);
            }
        }

        /// <summary>
        /// Starts a download unless one is already running. The task is not awaited, and
        /// DownloadModelAsync reports its own errors.
        /// </summary>
        private void DownFile(bool isRecover = false) {
            if (Interlocked.CompareExchange(ref _modelDownloadActive, 1, 0) != 0) return;
            DownloadModelAsync(isRecover);
        }

        /// <summary>
        /// Downloads the model archive for the signed-in user and unpacks it to a destination file.
        /// If filePath still matches the path used at the start, the new file is adopted, saved to
        /// the ini file, parsed and sent to the page as a new menu. Cancellation and failures are
        /// shown on the status bar, and the current local model stays in place.
        /// </summary>
        private async Task DownloadModelAsync(bool isRecover) {
            try {
                var user = UserSession.CurrentUser;
                if (user == null) {
                    ShowError("没有用户信息，请先登录！");
                    return;
                }

                var selectedPath = filePath;
                var defaultModel = Path.Combine(MiravikInfo.CurrentPath, "Resources", "data", "models", "miravik", "MiravikModel.EMD");
                // Recovery, or an empty path, targets the bundled default file. Otherwise the
                // current file is the target.
                var destination = isRecover || string.IsNullOrEmpty(selectedPath) ? defaultModel : selectedPath;
                // 使用默认模型文件时，改存为按用户编号命名的模型文件
                if (!isRecover && string.Equals(destination, defaultModel, StringComparison.OrdinalIgnoreCase)) {
                    // A normal download never overwrites the bundled default. It is saved as
                    // "user_<id>_MiravikModel.EMD" next to it instead.
                    destination = Path.Combine(Path.GetDirectoryName(defaultModel), "user_" + user.Id + "_MiravikModel.EMD");
                }
                // The archive name is the destination's base name plus ".zip", for example
                // "user_7_MiravikModel.zip" for user 7.
                var archiveName = Path.GetFileNameWithoutExtension(destination) + ".zip";
                var downloadUrl = MiravikInfo.Domain.TrimEnd('/') +
                    "/serve/FunctionAPI.ashx?action=DownloadModel" + (isRecover ? "&userId=0" : string.Empty) +
                    "&fileName=" + Uri.EscapeDataString(archiveName) +
                    "&version=" + Uri.EscapeDataString(MiravikInfo.Version ?? string.Empty);

                await BusinessModelTransfer.DownloadAsync(downloadUrl, destination, user.Id, _modelOperations.Token);
                // If the user switched to another model file during the download, the result is
                // not adopted.
                if (IsDisposed || Disposing || !string.Equals(filePath, selectedPath, StringComparison.OrdinalIgnoreCase)) return;
                filePath = destination;
                IniFunction.writeString("SmartCal", "ModelFilePath", filePath, IniFunction.FileName);
                // isChanged forces parsing even if the new file's timestamp equals the stored one.
                isChanged = true;
                if (LoadModel()) {
                    SendMessageToWeb("LoadModel", JsonConvert.SerializeObject(ConvertToJsonData(CacheModes), Formatting.Indented));
                    ShowSuccess("云端模型下载完成，已更新模型目录。");
                }
            } catch (OperationCanceledException) {
                if (!IsDisposed && !Disposing) ShowError("模型下载已取消，原本地模型已保留。");
            } catch (Exception ex) {
                LogHelper.Warn("智慧算量模型下载未完成：" + ex.GetType().Name);
                if (!IsDisposed && !Disposing) ShowError("模型下载未完成：" + ex.Message);
            } finally {
                // The flag is cleared on every path, so the next DownFile call can start again.
                Interlocked.Exchange(ref _modelDownloadActive, 0);
            }
        }

        //在表格状态栏显示成功信息
        private void ShowSuccess(string msg) {
            // The status bar counterpart of ShowError, without the error prefix. It also needs a
            // window handle.
            if (IsDisposed || Disposing || !IsHandleCreated) return;
            this.BeginInvoke(new MethodInvoker(() => {
                try { excelApp.StatusBar = msg; } catch (Exception ex) { LogHelper.Info("智慧算量设置状态栏失败: " + ex.Message); }
            }));
        }


        /// <summary>
        /// 上传模型文件
        /// </summary>
        private void btnUpload_Click() {
            if (string.IsNullOrEmpty(filePath)) {
                ShowError("没有找到要上传的模型文件！");
                return;
            }
            if (!File.Exists(filePath)) {
                ShowError("没有找到要上传的模型文件！");
                return;
            }
            var user = UserSession.CurrentUser;
            if (user == null) {
                ShowError("没有用户信息，请先登录！");
                return;
            }
            string url = MiravikInfo.Domain.TrimEnd('/') + "/serve/FunctionAPI.ashx?action=UploadUserModel";
            string fileName = Path.GetFileName(filePath);
            string strDir = Path.GetDirectoryName(filePath);
            if (fileName.StartsWith("MiravikModel"))
                fileName = string.Format("user_{0}_{1}", user.Id, fileName);
            fileName = Path.Combine(strDir, fileName);
            // The text after the last dot is removed before ".zip" is appended.
            if (fileName.IndexOf('.') > 0)
                fileName = fileName.Substring(0, fileName.LastIndexOf('.'));
            fileName = fileName + ".zip";
            ZipHelper.Compress(filePath, fileName);
            UploadModelAsync(fileName, url, user.Id);
        }

        /// <summary>
        /// Errors and cancellation are shown on the status bar, never thrown. The server's message
        /// appears on success.
        /// </summary>
        private async Task UploadModelAsync(string fileName, string url, int expectedUserId) {
            try {
                var message = await BusinessModelTransfer.UploadAsync(fileName, url, expectedUserId, _modelOperations.Token);
                if (!IsDisposed && !Disposing) ShowSuccess(message);
            } catch (OperationCanceledException) {
                if (!IsDisposed && !Disposing) ShowError("模型上传已取消。");
            } catch (Exception ex) {
                LogHelper.Warn("智慧算量模型上传未完成：" + ex.GetType().Name);
                if (!IsDisposed && !Disposing) ShowError("上传模型文件到云端异常：" + ex.Message);
            }
        }


        /// <summary>
        /// 保存模型数据
        /// </summary>
        private void btnSave_Click() {
            // The model file is written first, then the user options step runs.
            SaveModelFiel();
            SaveUserOp();
        }
        private void SaveUserOp() {

        }
        /// <summary>
        /// Writes CacheModes back in the format LoadModel reads: the header, "CategoryN", "ModelN",
        /// "Formula", an optional "Fill", "Image" or "Three" lines from the previews (or from image
        /// when there are no previews), and "ParameterN=name|desc|value|cell". Numbering restarts
        /// in each group and each model. A path pointing at the bundled default is redirected to
        /// the user file, so the default is never overwritten. Image previews hold the resolved
        /// URLs, so those URLs are written back and load unchanged next time.
        /// </summary>
        private void SaveModelFiel() {
            if (CacheModes != null) {
                var user = UserSession.CurrentUser;
                if (user == null) {
                    ShowError("没有用户信息，请先登录！");
                    return;
                }

                // The comparison is an exact string match, so the same path with different case is
                // not redirected.
                if (filePath == System.IO.Path.Combine(MiravikInfo.CurrentPath, "Resources", "data", "models", "miravik", "MiravikModel.EMD")) {
                    var str = string.Format("user_{0}_{1}", user.Id, "MiravikModel.EMD");
                    filePath = System.IO.Path.Combine(MiravikInfo.CurrentPath, "Resources", "data", "models", "miravik", str);
                }

                File.WriteAllText(filePath, string.Empty);
                string title = "[MiravikModel]";
                using (var sw = new StreamWriter(filePath)) {
                    sw.WriteLine(title);
                    int classIndex = 1;
                    foreach (var modelNode in CacheModes) {
                        sw.WriteLine("Category" + classIndex + "=" + modelNode.name);
                        int modelIndex = 1;
                        foreach (var model in modelNode.Models) {
                            sw.WriteLine("Model" + modelIndex + "=" + model.name);
                            sw.WriteLine("Formula=" + model.formula);
                            if (!string.IsNullOrEmpty(model.fill))
                                sw.WriteLine("Fill=" + model.fill);

                            if (model.previews != null) {
                                foreach (var preview in model.previews) {
                                    if (preview == null || string.IsNullOrWhiteSpace(preview.type) || string.IsNullOrWhiteSpace(preview.path)) continue;
                                    var type = preview.type.Trim().ToLowerInvariant();
                                    if (type == "image") {
                                        sw.WriteLine("Image=" + preview.path.Trim());
                                    } else if (type == "glb" || type == "obj") {
                                        sw.WriteLine("Three=" + preview.path.Trim());
                                    }
                                }
                            } else if (!string.IsNullOrEmpty(model.image)) {
                                sw.WriteLine("Image=" + model.image);
                            }

                            int argIndex = 1;
                            if (model.Args != null) {
                                foreach (var arg in model.Args) {
                                    // Null fields concatenate as empty text. For example, a
                                    // parameter with only a name and value is written as
                                    // "Parameter1=L||10|".
                                    sw.WriteLine("Parameter" + argIndex + "=" + arg.name + "|" + arg.desc + "|" + arg.value + "|" + arg.cell);
                                    argIndex++;
                                }
                            }

                            modelIndex++;
                        }
                        classIndex++;
                    }
                }
            }
            ShowSuccess("保存文件成功：" + filePath);
        }
        /// <summary>
        /// 将json格式的菜单数据转化成EredgeClass集合并返回
        /// </summary>
        /// <param name="strMenuData"></param>
        /// <returns></returns>
        public static List<MiravikClass> TransformMenuData(string strMenuData) {
            // Replaces the static cache with the deserialized list and returns it. If
            // deserialization throws, the assignment does not happen, CacheModes keeps its old
            // value, a message box appears and null is returned.
            try {
                CacheModes =
                    JsonConvert.DeserializeObject<List<MiravikClass>>(strMenuData);
                return CacheModes;
            } catch (Exception ex) {
                System.Windows.Forms.MessageBox.Show("出现错误，请重试或联系技术人员处理！");
                LogHelper.Info("操作：智慧算量" + "TransformMenuData");
                LogHelper.Info("异常：" + ex.Message);   //记录开启过程中的异常信息
                LogHelper.Info(ex.StackTrace.ToString());
                return null;
            }
        }




        private void worker_RunWorkerCompleted() {

        }

        /// <summary>
        /// Disposes only the designer container. webView21 is in the Controls collection, so the
        /// base UserControl disposes it.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout. The WebView's fixed location and size do not matter once the
        /// constructor docks it to fill the control.
        /// </summary>
        private void InitializeComponent() {
            this.webView21 = new global::Microsoft.Web.WebView2.WinForms.WebView2();
            ((System.ComponentModel.ISupportInitialize)(this.webView21)).BeginInit();
            this.SuspendLayout();
            // 
            // webView21
            // 
            this.webView21.AllowExternalDrop = true;
            this.webView21.CreationProperties = null;
            this.webView21.DefaultBackgroundColor = System.Drawing.Color.White;
            this.webView21.Location = new System.Drawing.Point(340, 181);
            this.webView21.Name = "webView21";
            this.webView21.Size = new System.Drawing.Size(75, 23);
            this.webView21.TabIndex = 0;
            this.webView21.ZoomFactor = 1D;
            // 
            // ucCalcQuantityHtml
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.webView21);
            this.Name = "ucCalcQuantityHtml";
            this.Size = new System.Drawing.Size(456, 338);
            this.Load += new System.EventHandler(this.ucCalcQuantityHtml_Load);
            ((System.ComponentModel.ISupportInitialize)(this.webView21)).EndInit();
            this.ResumeLayout(false);
        }

        private global::Microsoft.Web.WebView2.WinForms.WebView2 webView21;

        /// <summary>
        /// Signature of ShowSettingEvent. The parameter names the settings node to open, and
        /// btnSetting_Click passes "Node6".
        /// </summary>
        public delegate void SettingDelegate(string parameter);
    }
}
