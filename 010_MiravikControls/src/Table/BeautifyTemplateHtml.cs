/*
 * Hosts a local HTML page in WebView2 that lets the user pick, favourite and apply table
 * templates, and resize rows and columns of the Excel selection. Two string queues hold the
 * favourite and recent template ids; each change is written to the INI file and then posted to the
 * server, and LoadModels fills the queues from the INI file or, failing that, from the server. The
 * page sends JSON messages to webViewBeautify_WebMessageReceived, which dispatches on the action,
 * and most actions end with SendMessageToWeb pushing both lists back to the page. AdaptCell checks
 * the selection's size and shape before AdjustRangeRowHeightAndColumnWidth runs AutoFit and scales
 * each non-empty column and row.
 */
using Miravik.Common;
using Miravik.License;
using Miravik.Model.Api;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Miravik.Controls.Table
{
    public class BeautifyTemplateHtml : UserControl
    {
        /// <summary>
        /// Cell-count limit for row and column fitting; it is also passed to
        /// ExcelFunction.UsedVisibleRange when the selection is read.
        /// </summary>
        private const long MaxAdaptCellCells = 200000;
        /// <summary>
        /// Row or column count above which IsAdaptSpanTooLarge writes a log line.
        /// </summary>
        private const int MaxAdaptRowsOrColumns = 2000;

        /// <summary>
        /// Id of the user last seen in UserSession; it is refreshed on each load or update and used
        /// only to build the API query strings.
        /// </summary>
        private int UserId;
        /// <summary>
        /// Created on first use in ApplyBeautify and then reused for every later apply.
        /// </summary>
        private TableBeautiful YiJianMeiHua;//美化
        private IContainer components;
        private Microsoft.Web.WebView2.WinForms.WebView2 webViewBeautify;
        /// <summary>
        /// Favourite template ids, oldest first; the update methods cap it at MaxQueueSize entries
        /// and mirror it to the INI section of the same name.
        /// </summary>
        public Queue<string> CollectionBeautyModel = new Queue<string>();//收藏模板队列
        /// <summary>
        /// Recently applied template ids, oldest first; it follows the same capping and INI
        /// mirroring as the favourites queue.
        /// </summary>
        public Queue<string> RecentBeautyModel = new Queue<string>(); //最近使用模板队列
        /// <summary>
        /// Caps both queues and sets how many INI keys LoadModels reads; lowering it later does not
        /// trim the queues until the next update call.
        /// </summary>
        public int MaxQueueSize = 3; // 队列最大长度

      
        /// <summary>
        /// InitializeComponent must run first because InitializeWebView uses webViewBeautify;
        /// LoadModels runs synchronously and may wait up to 5 seconds on each of two requests
        /// before the WebView starts, and InitializeWebView returns at its first await, so the page
        /// loads after the constructor ends.
        /// </summary>
        public BeautifyTemplateHtml()
        {
            InitializeComponent();
            LoadModels();
            InitializeWebView(); 
        }

        #region 模板管理
        //模板加载
        public void LoadModels()
        {
            // The first favourite key decides the source: when it holds text, both queues come
            // only from the INI file, even if the recent section is empty.
            var userlocin = IniFunction.getString("CollectionBeautyModel", "CollectionBeautyModel0", null, IniFunction.FileName);
            if (userlocin != "")//加载本地
            {
                CollectionBeautyModel.Clear();
                RecentBeautyModel.Clear();
                // Keys 0 to MaxQueueSize-1 are read and empty ones are skipped, so gaps in the key
                // numbering are harmless.
                for (int i = 0; i < this.MaxQueueSize; i++)
                {
                    var collect = IniFunction.getString("CollectionBeautyModel", string.Format("CollectionBeautyModel{0}", i), null, IniFunction.FileName);
                    var Recent = IniFunction.getString("RecentBeautyModel", string.Format("RecentBeautyModel{0}", i), null, IniFunction.FileName);
                    if (!string.IsNullOrEmpty(collect))
                    {
                        CollectionBeautyModel.Enqueue(collect);
                    }
                    if (!string.IsNullOrEmpty(Recent))
                    {
                        RecentBeautyModel.Enqueue(Recent);
                    }
                }
                return;
            }

            //如果本地没有，加载云端
            var user = UserSession.CurrentUser;
            // With no logged-in user the queues stay as they are and nothing is fetched.
            if (user == null)
            {
                return;
            }

            UserId = user.Id;
            string collectApiUrl = MiravikInfo.Domain + string.Format("/serve/BeautyModelAPI.ashx?action=Get_UserCollectionBeautyModel&UserID={0}", UserId);//获取收藏业务
            string recentApiUrl = MiravikInfo.Domain + string.Format("/serve/BeautyModelAPI.ashx?action=Get_UserRecentBeautyModel&UserID={0}", UserId);//获取最近使用业务

            // Redirects are not followed, so a 3xx reply fails EnsureSuccessStatusCode and falls
            // into the catch; the client owns and disposes this handler.
            var handler = new HttpClientHandler { AllowAutoRedirect = false };
            using (var httpClient = new HttpClient(handler))
            {
                httpClient.Timeout = TimeSpan.FromSeconds(5);
                try
                {

                    // The two GETs run one after the other, blocking the calling thread; if the
                    // second fails, the favourites already read stay loaded and the recent queue
                    // is left unchanged.
                    using (var request = BusinessApiRequest.Create(HttpMethod.Get, collectApiUrl, user.Id))
                    {
                        using (var response = httpClient.SendAsync(request).GetAwaiter().GetResult())
                        {
                            response.EnsureSuccessStatusCode(); // 确保请求成功
                            var content = response.Content.ReadAsStringAsync().Result; // 同步方式获取内容
                            // If the session user changed while the request was in flight, the
                            // reply is dropped so one user's list is not stored for another.
                            if (UserSession.CurrentUser?.Id != user.Id)
                            {
                                return;
                            }
                            var models = new List<string>(content.Split(',')); // 将IDs字符串拆分成列表
                            CollectionBeautyModel.Clear(); // 清空队列
                            // Only the first MaxQueueSize comma-separated pieces are read, and
                            // blank ones are skipped while keeping their index, so "a,,b" writes
                            // keys 0 and 2; the trailing comma sent by the update methods yields
                            // an empty last piece that is skipped here.
                            for (int i = 0; i < models.Count && i < MaxQueueSize; i++)
                            {
                                if (!string.IsNullOrWhiteSpace(models[i]))
                                {
                                    CollectionBeautyModel.Enqueue(models[i]); // 使用Enqueue方法添加元素到队列中
                                    IniFunction.writeString("CollectionBeautyModel", string.Format("CollectionBeautyModel{0}", i), models[i], IniFunction.FileName);
                                }
                            }
                        }
                    }



                    using (var request = BusinessApiRequest.Create(HttpMethod.Get, recentApiUrl, user.Id))
                    {
                        using (var response = httpClient.SendAsync(request).GetAwaiter().GetResult())
                        {
                            response.EnsureSuccessStatusCode(); // 确保请求成功
                            string content = response.Content.ReadAsStringAsync().Result; // 同步方式获取内容
                            if (UserSession.CurrentUser?.Id != user.Id)
                            {
                                return;
                            }
                            var models = new List<string>(content.Split(',')); // 将IDs字符串拆分成列表
                            RecentBeautyModel.Clear(); // 清空队列
                            for (int i = 0; i < models.Count && i < MaxQueueSize; i++)
                            {
                                if (!string.IsNullOrWhiteSpace(models[i]))
                                {
                                    RecentBeautyModel.Enqueue(models[i]); // 使用Enqueue方法添加元素到队列中
                                    IniFunction.writeString("RecentBeautyModel", string.Format("RecentBeautyModel{0}", i), models[i], IniFunction.FileName);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure in either request ends up here, so the control still loads, with
                    // whatever lists it holds at that point.
                    LogHelper.Info("BeautifyTemplateHtml remote model load failed, use local empty model list: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Posts the comma-joined id list as the form body to the given URL, which callers pass as
        /// a path without MiravikInfo.Domain; it blocks for up to 5 seconds and catches and logs
        /// every exception, so a server failure never undoes the local INI write.
        /// </summary>
        private static void SyncCloudModels(string relativeUrl, string models, int userId)
        {
            try
            {
                var handler = new HttpClientHandler { AllowAutoRedirect = false };
                using (var httpClient = new HttpClient(handler))
                {
                    httpClient.Timeout = TimeSpan.FromSeconds(5);
                    using (var request = BusinessApiRequest.Create(HttpMethod.Post, relativeUrl, userId))
                    {
                        request.Content = new StringContent(models, Encoding.UTF8, "application/x-www-form-urlencoded");
                        using (var response = httpClient.SendAsync(request).GetAwaiter().GetResult())
                        {
                            response.EnsureSuccessStatusCode();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info("美化模板云端同步失败，本地记录保留：" + ex.Message);
            }
        }


        #endregion
        #region 页面初始化
        /// <summary>
        /// Being async void and started from the constructor, its errors cannot reach the caller;
        /// each failure is reported here in a message box and logged.
        /// </summary>
        private async void InitializeWebView()
        {
            try
            {
                var currentDirectory = AppDomain.CurrentDomain.BaseDirectory; // 获取应用程序的基础目录
                var localPagePath = Path.Combine(currentDirectory, @"ExcelHtml\BeautifyTemplate.html");//本地
                // Without the bundled page there is nothing to show, so setup stops before any
                // WebView2 environment is created.
                if (!File.Exists(localPagePath))
                {
                    MessageBox.Show("加载失败，依赖文件缺失，请重新安装");
                    LogHelper.Info("随机数据 html文件不存在！" + localPagePath);
                    return;
                }


                // The user data folder is created up front so CreateAsync gets an existing path;
                // the null browser folder argument selects the installed WebView2 runtime.
                string tempDir = MiravikInfo.WebViewUserDataFolder;
                if (!Directory.Exists(tempDir))
                {
                    Directory.CreateDirectory(tempDir);
                }
                try
                {
                    var env = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(null, tempDir);
                    try
                    {
                        // If the custom environment cannot be used, the default environment is
                        // tried; a failure there too goes to the outer catch below, which shows a
                        // message box.
                        await webViewBeautify.EnsureCoreWebView2Async(env);
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Warn("BeautifyTemplateHtml WebView2 指定环境失败，回退默认环境：" + ex.Message);
                        await webViewBeautify.EnsureCoreWebView2Async(null, null);
                    }

                    // Navigation starts here, but WebMessageReceived is attached only after this
                    // block succeeds; if the block fails, the page never gets a message handler.
                    webViewBeautify.Source = new Uri(localPagePath);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("加载失败，请重试或联系技术人员处理！");
                    LogHelper.Info("随机数据 加载页面异常：" + ex.Message);
                    return;
                }

                webViewBeautify.CoreWebView2.WebMessageReceived += webViewBeautify_WebMessageReceived;
            }
            catch (Exception ex)
            {
                MessageBox.Show("WebView2初始化失败，请重试或联系技术人员处理！");
                LogHelper.Info("随机数据 初始化异常：" + ex.Message);
            }
        }

        /// <summary>
        /// Contains no await, so it runs to completion synchronously even though the caller does
        /// not await it; exceptions are caught inside, so the returned Task does not fault.
        /// </summary>
        private async Task ApplyBeautify(string key)
        {
            if (YiJianMeiHua == null)
            {
                YiJianMeiHua = new TableBeautiful();
            }

            try
            {
                if (!string.IsNullOrEmpty(key))
                {
                    // A non-empty key is first made the current template setting; if that fails
                    // the apply is cancelled, while an empty or null key reapplies the current
                    // setting.
                    bool res = IniTable.SetCurrentTableBeautify(key);
                    if (res)
                    {
                        YiJianMeiHua.OneStepBeautiful(true);
                    }
                    else
                    {
                        MessageBox.Show("应用模板失败！");
                        return;
                    }
                }
                else
                {
                    YiJianMeiHua.OneStepBeautiful(true);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("表格美化 异常：" + ex.Message);
                // The stack trace is logged on its own line after the message.
                LogHelper.Error(ex.StackTrace.ToString());
            }
        }
        #endregion
        #region 行列调整

        /// <summary>
        /// Entry point for the page's row and column fitting, where type chooses the spacing
        /// factor. It has no catch of its own, so COM errors reach the web message handler, which
        /// shows them in a message box.
        /// </summary>
        public static void AdaptCell(string type)
        {
            //获取当前工作簿
            var xlApp = ExcelHandler.Instance.xlApp;
            Microsoft.Office.Interop.Excel.Range selRange = null;
            //获取选择区域
            try
            {
                // The selection is narrowed first by ExcelFunction.UsedVisibleRange with the same
                // cell limit; a null result means there is nothing to fit.
                selRange = ExcelFunction.UsedVisibleRange(xlApp.Selection as Microsoft.Office.Interop.Excel.Range, MaxAdaptCellCells);
                if (selRange == null)
                {
                    MessageBox.Show("未找到可调整的单元格区域。", MiravikInfo.ProductName);
                    return;
                }

                if (!HasSingleArea(selRange))
                {
                    MessageBox.Show("行高列宽自适应暂不支持不连续区域，请选择连续区域后再执行。", MiravikInfo.ProductName);
                    return;
                }

                // When over the limit the user is asked, with No as the default button; answering
                // Yes does not lift the limit inside AdjustRangeRowHeightAndColumnWidth, which
                // repeats this check and returns without resizing.
                if (GetRangeCellCount(selRange) > MaxAdaptCellCells &&
                    MessageBox.Show(string.Format(
                        "当前区域包含超过 {0} 个单元格，执行及撤销可能耗时较长，是否继续？", MaxAdaptCellCells), MiravikInfo.ProductName,
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                {
                    return;
                }

                // IsAdaptSpanTooLarge returns true only when the row or column count cannot be
                // read, so this question appears only in that case.
                if (IsAdaptSpanTooLarge(selRange) &&
                    MessageBox.Show(string.Format(
                        "当前区域行数或列数超过 {0}，执行可能耗时较长，是否继续？", MaxAdaptRowsOrColumns), MiravikInfo.ProductName,
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                {
                    return;
                }

                // The two settings are saved before being turned off and restored in the finally,
                // so an exception during fitting does not leave Excel with screen updating or
                // alerts off.
                bool savedScreenUpdating = xlApp.ScreenUpdating;
                bool savedDisplayAlerts = xlApp.DisplayAlerts;
                try
                {
                    xlApp.ScreenUpdating = false;
                    xlApp.DisplayAlerts = false;
                    //根据选择的类型来自动调整行列
                    if (type == "紧凑")
                    {
                        AdjustRangeRowHeightAndColumnWidth(selRange, 1.2);
                    }

                    if (type == "适中")
                    {
                        AdjustRangeRowHeightAndColumnWidth(selRange, 1.5);
                    }

                    if (type == "宽松")
                    {
                        AdjustRangeRowHeightAndColumnWidth(selRange, 2);
                    }
                }
                finally
                {
                    xlApp.ScreenUpdating = savedScreenUpdating;
                    xlApp.DisplayAlerts = savedDisplayAlerts;
                }
            }
            finally
            {
                // Runs on every exit path, including the early returns after a message box.
                ReleaseComObject(selRange);
            }
        }

        /// <summary>
        /// Decrements the runtime callable wrapper count of a COM object; null and non-COM values
        /// are ignored, and errors are swallowed so cleanup in a finally cannot throw.
        /// </summary>
        private static void ReleaseComObject(object comObject)
        {
            try
            {
                if (comObject != null && Marshal.IsComObject(comObject))
                {
                    Marshal.ReleaseComObject(comObject);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// CountLarge returns a 64-bit count, so very large ranges such as whole sheets do not
        /// overflow; Count is the fallback, and if both fail, long.MaxValue makes every caller
        /// treat the range as over the limit.
        /// </summary>
        private static long GetRangeCellCount(Microsoft.Office.Interop.Excel.Range range)
        {
            try
            {
                return Convert.ToInt64(range.CountLarge);
            }
            catch (Exception ex)
            {
                LogHelper.Info("BeautifyTemplateHtml CountLarge failed, try Count: " + ex.Message);
            }

            try
            {
                return Convert.ToInt64(range.Count);
            }
            catch (Exception ex)
            {
                LogHelper.Info("BeautifyTemplateHtml Count failed, treat as large range: " + ex.Message);
                return long.MaxValue;
            }
        }

        /// <summary>
        /// Only logs large spans: when the counts can be read it returns false, so a 5000-row range
        /// is logged and still processed, and it returns true only when reading Rows, Columns or
        /// their counts throws.
        /// </summary>
        private static bool IsAdaptSpanTooLarge(Microsoft.Office.Interop.Excel.Range range)
        {
            Microsoft.Office.Interop.Excel.Range rows = null;
            Microsoft.Office.Interop.Excel.Range columns = null;
            try
            {
                // 仅记录大范围，不弹窗、不跳过
                rows = range.Rows;
                columns = range.Columns;
                long rowCount = rows.Count;
                long columnCount = columns.Count;
                if (rowCount > MaxAdaptRowsOrColumns || columnCount > MaxAdaptRowsOrColumns)
                {
                    LogHelper.Info(string.Format(
                        "表格行列自适应范围较大（{0:N0} 行、{1:N0} 列），将继续处理。",
                        rowCount,
                        columnCount));
                }

                return false;
            }
            catch (Exception ex)
            {
                LogHelper.Info("表格行列自适应统计行列跨度失败，按超大区域处理: " + ex.Message);
                return true;
            }
        }


        /// <summary>
        /// Used so that AutoFit runs only on columns and rows that contain data. A cell counts as
        /// filled when its Value2 is non-null and its string form is not empty.
        /// </summary>
        private static bool HasAnyValue(Microsoft.Office.Interop.Excel.Range range)
        {
            if (range == null)
            {
                return false;
            }

            try
            {
                object value = range.Value2;
                // Value2 gives a two-dimensional array for a multi-cell range and a single value
                // for one cell; the loops read the array's own bounds instead of assuming a base
                // of 1.
                if (value is object[,] arr)
                {
                    int lower0 = arr.GetLowerBound(0);
                    int upper0 = arr.GetUpperBound(0);
                    int lower1 = arr.GetLowerBound(1);
                    int upper1 = arr.GetUpperBound(1);
                    for (int i = lower0; i <= upper0; i++)
                    {
                        for (int j = lower1; j <= upper1; j++)
                        {
                            if (arr[i, j] != null && Convert.ToString(arr[i, j]) != string.Empty)
                            {
                                return true;
                            }
                        }
                    }
                    return false;
                }
                return value != null && Convert.ToString(value) != string.Empty;
            }
            catch (Exception ex)
            {
                // When the value cannot be read, the line is treated as filled, so it is fitted
                // rather than silently skipped.
                LogHelper.Info("BeautifyTemplateHtml Value2 fallback failed, treat as non-empty: " + ex.Message);
                return true;
            }
        }

        /// <summary>
        /// A range with more than one area is rejected by both callers; a null range counts as not
        /// single. An exception from reading Areas is not caught here, so each caller handles it on
        /// its own.
        /// </summary>
        private static bool HasSingleArea(Microsoft.Office.Interop.Excel.Range range)
        {
            if (range == null)
            {
                return false;
            }

            Microsoft.Office.Interop.Excel.Areas areas = null;
            areas = range.Areas;
            return areas != null && areas.Count == 1;
        }


        /// <summary>
        /// 调整区域内所有列的列宽与所有行的行高为合适大小
        /// </summary>
        /// <param name="selRange">要进行行高列宽调整的区域</param>
        public static void AdjustRangeRowHeightAndColumnWidth(Microsoft.Office.Interop.Excel.Range selRange, double x)
        {
            //只需调整选中区域中含有值的行和列的行高和列宽，过大的选中区域会出现性能问题
            if (selRange == null)
            {
                // Every guard below returns silently, logging only, because this method can be
                // called directly without AdaptCell's message boxes.
                return;
            }

            try
            {
                if (!HasSingleArea(selRange))
                {
                    LogHelper.Info("表格行列自适应不支持不连续区域，已跳过。");
                    return;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info("表格行列自适应读取区域数失败，已跳过: " + ex.Message);
                return;
            }

            // Same limits as AdaptCell, checked again for direct callers; over the limit nothing
            // is resized.
            if (GetRangeCellCount(selRange) > MaxAdaptCellCells || IsAdaptSpanTooLarge(selRange))
            {
                LogHelper.Info("表格行列自适应范围过大，已跳过逐行逐列 AutoFit。");
                return;
            }

            Microsoft.Office.Interop.Excel.Range columns = null;
            Microsoft.Office.Interop.Excel.Range rows = null;
            columns = selRange.Columns;
            rows = selRange.Rows;

            // Columns are done before rows, so row AutoFit is measured against the widened
            // columns. Indexing is 1-based within the range, and for each filled column AutoFit
            // runs before the width is scaled; for example a fitted width of 8.43 with x = 1.5
            // becomes 12.645.
            for (int i = 1; i <= columns.Count; i++)
            {
                Microsoft.Office.Interop.Excel.Range col = null;
                col = (Microsoft.Office.Interop.Excel.Range)columns[i, Type.Missing];
                if (!HasAnyValue(col))
                {
                    continue;
                }

                col.AutoFit();
                col.ColumnWidth = (double)col.ColumnWidth * x;
            }

            // Rows follow the same pattern; for example a fitted height of 15 with x = 1.2 becomes
            // 18.
            for (int i = 1; i <= rows.Count; i++)
            {
                Microsoft.Office.Interop.Excel.Range row = null;
                row = (Microsoft.Office.Interop.Excel.Range)rows[i, Type.Missing];
                if (!HasAnyValue(row))
                {
                    continue;
                }

                row.AutoFit();
                row.RowHeight = (double)row.RowHeight * x;
            }
        }




        #endregion


        #region web处理函数处理
        /// <summary>
        /// Receives the page's JSON message; the action picks the branch, and data carries the
        /// template id or the fitting type. Any exception, including COM errors from AdaptCell, is
        /// shown in a message box instead of escaping the WebView2 event.
        /// </summary>
        private void webViewBeautify_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs args)
        {
            try
            {
                dynamic date = JsonConvert.DeserializeObject<MessageData>(args.WebMessageAsJson);
                string data = (string)date.data;

                switch (date.action)
                {
                    case "BeautifyTemplate":
                        // The recent list is updated whatever the outcome of the apply, because
                        // ApplyBeautify reports failure only through its own message box.
                        ApplyBeautify(data);//应用
                        UpdateRecentModels(data); //加入最近使用模板队列
                        SendMessageToWeb();

                        break;
                    case "CollectModel":
                        // Only the two exact msg values do anything; any other msg under this
                        // action leaves the favourites untouched and sends no reply.
                        if (date.msg == "收藏")
                        {
                            UpdateCollectModels(data);
                            SendMessageToWeb();
                        }
                        if (date.msg == "取消收藏")
                        {
                            DeleteCollectModel(data);
                            SendMessageToWeb();
                        }
                        break;
                    case "UpdateUi":
                        SendMessageToWeb();
                        break;
                    case "AdaptCell":
                        // When an override delegate is set, it receives the fitting type in place
                        // of the built-in AdaptCell, and the page is refreshed either way.
                        var adaptOverride = IniOneStepExcelTableBeautify.AdaptCellOverride;
                        if (adaptOverride != null)
                        {
                            adaptOverride(data);
                        }
                        else
                        {
                            AdaptCell(data);
                        }
                        SendMessageToWeb();
                        break;
                    default:
                        MessageBox.Show("未知操作请求: " + date.action);
                        break;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("消息处理出错: " + ex.Message);
            }
        }
        #endregion

        #region 更新模板队列函数

        /// <summary>
        /// Moves modelId to the newest end of the favourites: a [a,b,c] queue given b becomes
        /// [a,c,b], and given d becomes [a,b,c,d] and then drops a to give [b,c,d].
        /// </summary>
        public void UpdateCollectModels(string modelId)
        {
            // 从队列中移除现有项
            RemoveIfExists(CollectionBeautyModel, modelId);

            // 将新项加入队列
            CollectionBeautyModel.Enqueue(modelId);

            // 如果队列长度超过最大长度，移除最早的元素
            if (CollectionBeautyModel != null && CollectionBeautyModel.Count > MaxQueueSize)
            {
                CollectionBeautyModel.Dequeue();
            }
            int i = 0;
            string strDate = "";
            // The section is cleared and rewritten, so the keys run from 0 with no gaps and old
            // entries past the new count do not remain.
            IniFunction.deleteSection("CollectionBeautyModel", IniFunction.FileName);
            foreach (var item in CollectionBeautyModel)
            {
                // Builds the comma list with a trailing comma, for example "b,c,d,", which is the
                // form the server list is split from in LoadModels.
                strDate += item + ",";
                IniFunction.writeString("CollectionBeautyModel", string.Format("CollectionBeautyModel{0}", i), item, IniFunction.FileName);
                i += 1;
            }


            var user = UserSession.CurrentUser;
            if (user != null) UserId = user.Id;
            // The URL is built before the user check; with no user the change stays only in the
            // INI file.
            string apiUrl = string.Format("/serve/BeautyModelAPI.ashx?action=Update_UserCollectionBeautyModel&UserID={0}", UserId);
            try
            {
                if (user == null)
                {
                    return;
                }

                SyncCloudModels(apiUrl, strDate, user.Id);
            }
            catch (HttpRequestException e)
            {
                MessageBox.Show("请求失败: " + e.Message);
            }
        }

        /// <summary>
        /// Same move-to-newest, cap and rewrite steps as UpdateCollectModels, applied to the recent
        /// queue and its own INI section and API action.
        /// </summary>
        public void UpdateRecentModels(string modelId)
        {
            // 从队列中移除现有项
            RemoveIfExists(RecentBeautyModel, modelId);

            // 将新项加入队列
            RecentBeautyModel.Enqueue(modelId);

            // 如果队列长度超过最大长度，移除最早的元素
            if (RecentBeautyModel != null && RecentBeautyModel.Count > MaxQueueSize)
            {
                RecentBeautyModel.Dequeue();
            }
            int i = 0;
            string strDate = "";
            IniFunction.deleteSection("RecentBeautyModel", IniFunction.FileName);
            foreach (var item in RecentBeautyModel)
            {
                strDate += item + ",";
                IniFunction.writeString("RecentBeautyModel", string.Format("RecentBeautyModel{0}", i), item, IniFunction.FileName);
                i += 1;
            }

            var user = UserSession.CurrentUser;
            if (user != null) UserId = user.Id;
            string apiUrl = string.Format("/serve/BeautyModelAPI.ashx?action=Update_UserRecentBeautyModel&UserID={0}", UserId);
            try
            {
                if (user == null)
                {
                    return;
                }

                SyncCloudModels(apiUrl, strDate, user.Id);
            }
            catch (HttpRequestException e)
            {
                MessageBox.Show("请求失败: " + e.Message);
            }
        }


        /// <summary>
        /// Removes one occurrence without adding anything, so no cap check is needed; the remaining
        /// order is kept and rewritten to INI, then sent to the same update action as the
        /// favourites.
        /// </summary>
        public void DeleteCollectModel(string modelId)
        {
            RemoveIfExists(CollectionBeautyModel, modelId);
            int i = 0;
            string strDate = "";
            IniFunction.deleteSection("CollectionBeautyModel", IniFunction.FileName);
            foreach (var item in CollectionBeautyModel)
            {
                strDate += item + ",";
                IniFunction.writeString("CollectionBeautyModel", string.Format("CollectionBeautyModel{0}", i), item, IniFunction.FileName);
                i += 1;
            }
            var user = UserSession.CurrentUser;
            if (user != null) UserId = user.Id;
            string apiUrl = string.Format("/serve/BeautyModelAPI.ashx?action=Update_UserCollectionBeautyModel&UserID={0}", UserId);
            try
            {
                if (user == null)
                {
                    return;
                }

                SyncCloudModels(apiUrl, strDate, user.Id);
            }
            catch (HttpRequestException e)
            {
                MessageBox.Show("请求失败: " + e.Message);
            }
        }

        /// <summary>
        /// Turns the queue through once, dequeuing each item and re-enqueuing all but the first
        /// match, so order is kept: [a,b,a] with a removed becomes [b,a]. An absent element leaves
        /// the queue as it was.
        /// </summary>
        public static void RemoveIfExists(Queue<string> queue, string element)
        {
            int size = queue.Count; // 获取队列初始大小
            bool removed = false;   // 标记是否已移除过一个元素
            for (int i = 0; i < size; i++)
            {
                string current = queue.Dequeue(); // 从队列中移除当前元素

                if (current == element && !removed)
                {
                    // 第一次遇到要移除的元素，不将它放回队列中
                    removed = true;
                    continue;
                }

                // 将其他元素放回队列中（包括在移除之后遇到的相同元素）
                queue.Enqueue(current);
            }
        }
        /// <summary>
        /// Does nothing until the WebView2 core exists, so messages sent before setup finishes are
        /// dropped. The message carries IDs, the recent and favourite ids together with duplicates
        /// removed, and CollectedIDs, the favourites alone.
        /// </summary>
        public void SendMessageToWeb()
        {
            // 向JavaScript发送消息
            if (webViewBeautify.CoreWebView2 != null)
            {
                // 构建 IDs 数组
                var idList = new List<string>();
                var collectedIdList = new List<string>();

                foreach (var model in RecentBeautyModel)
                {
                    // Each id is placed between quotes as it stands, with no escaping, to form a
                    // JSON object string.
                    idList.Add("{ \"id\": \"" + model + "\" }");
                }
                foreach (var model in CollectionBeautyModel)
                {
                    collectedIdList.Add("{ \"id\": \"" + model + "\" }");
                }

                // 对 IDs 和 CollectedIDs 排序
                idList.Sort();
                collectedIdList.Sort();

                // 合并去重集合，保持 CollectedIDs 在前
                var mergedIds = new HashSet<string>(collectedIdList.Concat(idList));

                // 构建 IDs 数组字符串
                var idsArray = "[ " + string.Join(", ", mergedIds) + " ]";

                // 构建 CollectedIDs 数组字符串
                var collectedIdsArray = "[ " + string.Join(", ", collectedIdList.Distinct()) + " ]";

                // 构建消息对象
                var message = "{ \"IDs\": " + idsArray + ", \"CollectedIDs\": " + collectedIdsArray + " }";
                try
                {
                    // An ArgumentException from posting is only logged; other exceptions go to the
                    // caller.
                    webViewBeautify.CoreWebView2.PostWebMessageAsJson(message); // 向网页发送消息
                }
                catch (ArgumentException ex)
                {
                    LogHelper.Info("表格美化向 WebView 发送收藏状态失败: " + ex.Message);
                }

            }
        }
        #endregion

        #region 自动生成的组件初始化器
        /// <summary> 
        /// 清理所有正在使用的资源。
        /// </summary>
        /// <param name="disposing">如果应释放托管资源，为 true；否则为 false。</param>
        protected override void Dispose(bool disposing)
        {
            // Only designer-tracked components are disposed here; webViewBeautify sits in Controls
            // and is disposed by the base Dispose with the other child controls.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region 组件设计器生成的代码

        /// <summary> 
        /// 设计器支持所需的方法 - 不要修改
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            this.webViewBeautify = new Microsoft.Web.WebView2.WinForms.WebView2();
            ((System.ComponentModel.ISupportInitialize)(this.webViewBeautify)).BeginInit();
            this.SuspendLayout();
            // 
            // webViewBeautify
            // 
            this.webViewBeautify.AllowExternalDrop = true;
            this.webViewBeautify.CreationProperties = null;
            this.webViewBeautify.DefaultBackgroundColor = System.Drawing.Color.White;
            this.webViewBeautify.Dock = System.Windows.Forms.DockStyle.Fill;
            this.webViewBeautify.Location = new System.Drawing.Point(0, 0);
            this.webViewBeautify.Name = "webViewBeautify";
            this.webViewBeautify.Size = new System.Drawing.Size(150, 150);
            this.webViewBeautify.TabIndex = 0;
            this.webViewBeautify.ZoomFactor = 1D;
            // 
            // BeautifyTemplateHtml
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.webViewBeautify);
            this.Name = "BeautifyTemplateHtml";
            ((System.ComponentModel.ISupportInitialize)(this.webViewBeautify)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion
        #endregion
    }
}
