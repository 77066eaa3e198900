/*
 * Hosts an HTML chart-builder page in a WebView control and turns its messages into PowerPoint
 * chart operations on the active slide. ShowChartBuilder maps each action name to a handler.
 * Handlers that touch PowerPoint objects run through PptStaHandler's STA invocation, while the
 * preview, import and export handlers only echo a result. Chart payloads are deserialized into
 * ChartData and checked by ValidateChartData, then either added as a new chart shape or written
 * into the first chart already on the slide: values go into the chart's embedded worksheet and
 * colours come from each category. After a successful create or apply, the parameters are
 * flattened into one semicolon-separated string and stored in the ChartBuilder setting, which the
 * load action sends back to the page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Miravik.Common;
using Miravik.Mix;
using Microsoft.Office.Interop.PowerPoint;
using Microsoft.Office.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.Web.WebView2.Core;
using Miravik.Mix.Controls;

namespace Miravik.PowerPoint.Controls
{
    /// <summary>
    /// Stateless container of static handlers; the only state they share is the ChartBuilder entry
    /// in the application settings, read by the load handler and written by the save, create and
    /// apply handlers.
    /// </summary>
    public class ChartBuilderPanel
    {
        // 预设尺寸配置
        private static Dictionary<string, (float width, float height)> presetSizes = new Dictionary<string, (float, float)>
        {
            { "标准图表", (600, 400) },
            { "宽屏图表", (800, 300) },
            { "高屏图表", (400, 600) },
            { "方形图表", (500, 500) }
        };

        /// <summary>
        /// Builds the WebView control for the page, wires the message dispatcher and shows the
        /// control before returning it. The handler must be registered before Show so that messages
        /// sent as soon as the page loads have a receiver.
        /// </summary>
        public static UserControl ShowChartBuilder()
        {
            // The page is looked up in the PPTHtml folder under the current path, so it has to be
            // deployed next to the add-in.
            string htmlPath = Path.Combine(MiravikInfo.CurrentPath, "PPTHtml", $"ChartBuilder.html");
            var form = new WebViewUserControl(htmlPath);

            form.RegisterHandler(async (action, payload, id) =>
            {
                // Each case receives the action name and JSON payload sent by the page. The load
                // and save actions reply through separate response messages and return null, while
                // every other action returns its JToken as the reply. An unrecognised action ends
                // in the exception at the default case.
                switch (action)
                {
                    case "LoadChartBuilderSettings":
                        LogHelper.Info("图表构建器 - 加载设置");
                        HandleLoadSettings(form);
                        return null;

                    case "SaveChartBuilderSettings":
                        LogHelper.Info($"图表构建器 - 保存设置: {payload}");
                        HandleSaveSettings(form, payload);
                        return null;

                    case "GetCurrentSlideSize":
                        LogHelper.Info("图表构建器 - 获取当前幻灯片尺寸");
                        // PowerPoint COM objects are reached through the STA invocation. Blocking
                        // with GetResult inside it does not wait on other work, because these
                        // handler methods contain no await and their tasks are already complete
                        // when they return.
                        return await PptStaHandler.Instance.InvokeOnSTAAsync(() =>
                        {
                            return HandleGetCurrentSlideSize().GetAwaiter().GetResult();
                        });

                    case "CreateChart":
                        // Indexing payload["chartType"] for the log throws if the payload itself
                        // is null, before the handler is reached.
                        LogHelper.Info($"图表构建器 - 创建图表: {payload["chartType"]}");
                        return await PptStaHandler.Instance.InvokeOnSTAAsync(() =>
                        {
                            return HandleCreateChart(payload, form).GetAwaiter().GetResult();
                        });

                    case "PreviewChart":
                        LogHelper.Info($"图表构建器 - 预览图表");
                        // Preview, import and export never touch PowerPoint, so they run directly
                        // on the calling context without the STA invocation.
                        return await HandlePreviewChart(payload);

                    case "CheckExistingChart":
                        LogHelper.Info("图表构建器 - 检查现有图表");
                        return await PptStaHandler.Instance.InvokeOnSTAAsync(() =>
                        {
                            return HandleCheckExistingChart().GetAwaiter().GetResult();
                        });

                    case "UpdateExistingChart":
                        LogHelper.Info("图表构建器 - 更新现有图表");
                        return await PptStaHandler.Instance.InvokeOnSTAAsync(() =>
                        {
                            return HandleUpdateExistingChart(payload).GetAwaiter().GetResult();
                        });

                    case "ImportData":
                        LogHelper.Info($"图表构建器 - 导入数据");
                        return await HandleImportData(payload);

                    case "ExportChart":
                        LogHelper.Info($"图表构建器 - 导出图表");
                        return await HandleExportChart(payload);

                    case "ApplyChartChanges":
                        LogHelper.Info($"图表构建器 - 应用图表更改");
                        return await PptStaHandler.Instance.InvokeOnSTAAsync(() =>
                        {
                            return HandleApplyChartChanges(payload, form).GetAwaiter().GetResult();
                        });


                    default:
                        throw new Exception($"未知操作: {action}");
                }
            });

            form.AddOnReadyActionAsync(async (web) =>
            {
                // 页面加载完成后的操作
            });

            form.Show();

            return form;
        }

        #region 设置相关方法

        /// <summary>
        /// 处理加载设置
        /// </summary>
        private static void HandleLoadSettings(WebViewUserControl form)
        {
            try
            {
                // The stored value is the flattened string written by BuildParameterString, in the
                // form type;title;name,colour|...;seriesName,v1,v2,...
                var settingsString = Properties.Settings.Default.ChartBuilder;
                if (string.IsNullOrEmpty(settingsString))
                {
                    // Fallback used when nothing has been saved yet: a column chart, four named
                    // categories each with a hex colour, and one series with four values, so the
                    // series length matches the category count as ValidateChartData requires.
                    settingsString = "column;我的图表;类别1,#ff6b6b|类别2,#4ecdc4|类别3,#45b7d1|类别4,#96ceb4;系列1,10,20,30,40";
                }
                LogHelper.Info($"读取图表构建器设置: {settingsString}");
                // The string is passed to the page unparsed; splitting it back into fields is left
                // to the page.
                form.SendSafeMessage("LoadChartBuilderSettingsResponse", new { success = true, settings = settingsString });
            }
            catch (Exception ex)
            {
                LogHelper.Error($"加载图表构建器设置失败: {ex.Message}");
                form.SendSafeMessage("LoadChartBuilderSettingsResponse", new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// 处理保存设置
        /// </summary>
        private static void HandleSaveSettings(WebViewUserControl form, JObject payload)
        {
            try
            {
                // The page must send the complete flattened string under the "value" key. A
                // missing or empty value is turned into an exception so that the failure response
                // path is taken and the stored setting stays unchanged.
                string value = payload["value"]?.ToString();
                if (string.IsNullOrEmpty(value)) throw new Exception("参数值不能为空");

                Properties.Settings.Default.ChartBuilder = value;
                // Save writes the user settings to disk, so the value persists across sessions and
                // is not only held in memory.
                Properties.Settings.Default.Save();

                LogHelper.Info($"保存图表构建器设置: {value}");
                form.SendSafeMessage("SaveChartBuilderSettingsResponse", new { success = true, message = "设置已保存" });
            }
            catch (Exception ex)
            {
                LogHelper.Error($"保存图表构建器设置失败: {ex.Message}");
                form.SendSafeMessage("SaveChartBuilderSettingsResponse", new { success = false, message = ex.Message });
            }
        }

        #endregion

        #region PowerPoint图表交互相关方法

        /// <summary>
        /// 获取当前幻灯片尺寸
        /// </summary>
        private static async Task<JToken> HandleGetCurrentSlideSize()
        {
            try
            {
                // The size comes from the active presentation's page setup, in points. If no
                // presentation is open, the COM access throws and the caller receives the generic
                // message below instead of the original error text.
                Presentation pptPresentation = PptHandler.Instance.pptApp.ActivePresentation;
                float width = pptPresentation.PageSetup.SlideWidth;
                float height = pptPresentation.PageSetup.SlideHeight;

                return JToken.FromObject(new
                {
                    width = width,
                    height = height
                });
            }
            catch (Exception ex)
            {
                LogHelper.Error($"获取幻灯片尺寸失败: {ex.Message}");
                throw new Exception("获取幻灯片尺寸失败，请重试");
            }
        }

        /// <summary>
        /// 处理创建图表
        /// </summary>
        private static async Task<JToken> HandleCreateChart(JObject payload, WebViewUserControl form)
        {
            try
            {
                // Forces garbage collection so that COM wrappers left over from earlier chart
                // edits are released before a new embedded workbook is created.
                CleanupExcelProcesses();

                // The whole payload is reserialized and bound to ChartData, so the page sends
                // chartType, title, categories and series as top-level keys rather than wrapping
                // them.
                string chartDataJson = payload.ToString();
                var chartData = JsonConvert.DeserializeObject<ChartData>(chartDataJson);

                // 验证数据结构
                if (!ValidateChartData(chartData))
                {
                    // Unlike the update and apply handlers, a validation failure here shows no
                    // InfoBox; only the returned message reports it.
                    return JToken.FromObject(new { success = false, message = "数据格式有误，请检查输入" });;
                }

                // 使用 PowerPoint 主端创建图表
                var slide = (Slide)PptHandler.Instance.pptApp.ActiveWindow.View.Slide;
                // CreateChartInPowerPoint turns creation errors into null, so a failed creation
                // arrives here as null and is handled by the else branch rather than by the catch.
                Shape chartShape = CreateChartInPowerPoint(slide, chartData);

                if (chartShape != null)
                {
                    // 保存图表构建器参数到设置
                    string parameterString = BuildParameterString(chartData);
                    Properties.Settings.Default.ChartBuilder = parameterString;
                    Properties.Settings.Default.Save();
                    LogHelper.Info($"已保存图表构建器参数到设置: {parameterString}");

                    InfoBox.ShowInfo("图表已成功创建！");
                    // chartId is the PowerPoint shape Id, which identifies the shape within its
                    // slide.
                    return JToken.FromObject(new { success = true, message = "图表已成功创建！", chartId = chartShape.Id });
                }
                else
                {
                    InfoBox.ShowInfo("图表创建失败，请重试");
                    return JToken.FromObject(new { success = false, message = "图表创建失败，请重试" });
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"创建图表时出错: {ex.Message}");
                InfoBox.ShowInfo($"创建图表时出错: {ex.Message}");
                return JToken.FromObject(new { success = false, message = $"创建图表时出错: {ex.Message}" });
            }
        }

        /// <summary>
        /// 处理预览图表
        /// </summary>
        private static async Task<JToken> HandlePreviewChart(JObject payload)
        {
            try
            {
                string chartDataJson = payload.ToString();
                // Deserialization is done only to echo the parsed object back; a malformed payload
                // is reported through the catch as a failure response.
                var chartData = JsonConvert.DeserializeObject<ChartData>(chartDataJson);
                // 图表预览在WebView2中已经实现，这里直接返回成功
                return JToken.FromObject(new { success = true, message = "图表预览功能开发中...", data = chartData });
            }
            catch (Exception ex)
            {
                LogHelper.Error($"预览图表时出错: {ex.Message}");
                return JToken.FromObject(new { success = false, message = $"预览图表时出错: {ex.Message}" });
            }
        }

        /// <summary>
        /// 检查现有图表
        /// </summary>
        private static async Task<JToken> HandleCheckExistingChart()
        {
            try
            {
                var slide = (Slide)PptHandler.Instance.pptApp.ActiveWindow.View.Slide;
                bool hasExistingChart = false;

                // Walks the shapes in slide order and stops at the first chart found. A shape
                // whose HasChart property throws is skipped instead of failing the whole check.
                foreach (Shape shape in slide.Shapes)
                {
                    try
                    {
                        if (shape.HasChart == MsoTriState.msoTrue)
                        {
                            hasExistingChart = true;
                            break;
                        }
                    }
                    catch
                    {
                    }
                }

                // success is true even when no chart exists; hasChart carries the actual answer.
                return JToken.FromObject(new 
                { 
                    success = true, 
                    hasChart = hasExistingChart,
                    message = hasExistingChart ? "检测到现有图表" : "未检测到现有图表"
                });
            }
            catch (Exception ex)
            {
                LogHelper.Error($"检测现有图表失败: {ex.Message}");
                return JToken.FromObject(new { success = false, hasChart = false, message = $"检测现有图表失败: {ex.Message}" });
            }
        }

        /// <summary>
        /// 更新现有图表
        /// </summary>
        private static async Task<JToken> HandleUpdateExistingChart(JObject payload)
        {
            try
            {
                string chartDataJson = payload.ToString();
                // Uses the same payload layout and validation as chart creation, so the page can
                // send the same object to either action.
                var chartData = JsonConvert.DeserializeObject<ChartData>(chartDataJson);

                if (!ValidateChartData(chartData))
                {
                    InfoBox.ShowInfo("数据格式有误，请检查输入");
                    return JToken.FromObject(new { success = false, message = "数据格式有误，请检查输入" });
                }

                var slide = (Slide)PptHandler.Instance.pptApp.ActiveWindow.View.Slide;
                bool chartUpdated = false;

                foreach (Shape shape in slide.Shapes)
                {
                    // The try covers both the chart test and the data update. If updating one
                    // chart throws, the error is swallowed and the loop moves on to the next chart
                    // shape, so a later chart may be updated instead.
                    try
                    {
                        if (shape.HasChart == MsoTriState.msoTrue)
                        {
                            Chart chart = shape.Chart;
                            SetupChartDataAndTitle(chart, chartData);
                            chartUpdated = true;
                            // Only the first chart that updates without error is changed; any
                            // other charts on the slide stay as they are.
                            break;
                        }
                    }
                    catch
                    {
                    }
                }

                // Reaching the else branch means no chart shape on the slide accepted the update;
                // this handler never creates a new chart.
                if (chartUpdated)
                {
                    InfoBox.ShowInfo("现有图表已成功更新！");
                    return JToken.FromObject(new { success = true, message = "现有图表已成功更新！" });
                }
                else
                {
                    InfoBox.ShowInfo("未找到可更新的图表，请先创建图表");
                    return JToken.FromObject(new { success = false, message = "未找到可更新的图表，请先创建图表" });
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"更新现有图表时出错: {ex.Message}");
                InfoBox.ShowInfo($"更新现有图表失败: {ex.Message}");
                return JToken.FromObject(new { success = false, message = $"更新现有图表失败: {ex.Message}" });
            }
        }

        /// <summary>
        /// 处理导入数据
        /// </summary>
        private static async Task<JToken> HandleImportData(JObject payload)
        {
            try
            {
                string importType = payload["importType"]?.ToString();
                JToken data = payload["data"];

                // 数据导入功能暂时返回成功，实际数据处理在WebView2中完成
                return JToken.FromObject(new { success = true, message = "数据导入功能开发中...", data });
            }
            catch (Exception ex)
            {
                LogHelper.Error($"导入数据时出错: {ex.Message}");
                return JToken.FromObject(new { success = false, message = $"导入数据时出错: {ex.Message}" });
            }
        }

        /// <summary>
        /// 处理导出图表
        /// </summary>
        private static async Task<JToken> HandleExportChart(JObject payload)
        {
            try
            {
                string chartId = payload["chartId"]?.ToString();
                string exportFormat = payload["exportFormat"]?.ToString();

                // 导出功能暂时返回成功，实际导出在WebView2中完成
                return JToken.FromObject(new { success = true, message = "图表导出功能开发中..." });
            }
            catch (Exception ex)
            {
                LogHelper.Error($"导出图表时出错: {ex.Message}");
                return JToken.FromObject(new { success = false, message = $"导出图表时出错: {ex.Message}" });
            }
        }

        /// <summary>
        /// 处理应用图表更改
        /// </summary>
        private static async Task<JToken> HandleApplyChartChanges(JObject payload, WebViewUserControl form)
        {
            try
            {
                // 解析图表数据
                string chartDataJson = payload.ToString();
                var chartData = JsonConvert.DeserializeObject<ChartData>(chartDataJson);

                // 验证数据结构
                if (!ValidateChartData(chartData))
                {
                    InfoBox.ShowInfo("数据格式有误，请检查输入");
                    return JToken.FromObject(new { success = false, message = "数据格式有误，请检查输入" });
                }

                var slide = (Slide)PptHandler.Instance.pptApp.ActiveWindow.View.Slide;
                bool chartUpdated = false;

                // Same scan as HandleUpdateExistingChart: per-shape errors are swallowed and the
                // first successful update ends the loop.
                foreach (Shape shape in slide.Shapes)
                {
                    try
                    {
                        if (shape.HasChart == MsoTriState.msoTrue)
                        {
                            Chart chart = shape.Chart;
                            SetupChartDataAndTitle(chart, chartData);
                            chartUpdated = true;
                            break;
                        }
                    }
                    catch
                    {
                    }
                }

                // Falls back to adding a new chart when the slide has no chart or every chart
                // failed to update. A null result from creation keeps chartUpdated false, which
                // leads to the failure reply.
                if (!chartUpdated)
                {
                    var chartShape = CreateChartInPowerPoint(slide, chartData);
                    chartUpdated = chartShape != null;
                }

                if (chartUpdated)
                {
                    string parameterString = BuildParameterString(chartData);
                    Properties.Settings.Default.ChartBuilder = parameterString;
                    Properties.Settings.Default.Save();
                    LogHelper.Info($"已保存图表构建器参数到设置: {parameterString}");

                    InfoBox.ShowInfo("图表已成功应用！");
                    // The parsed ChartData is returned to the page, so it sees the values exactly
                    // as the server side read them.
                    return JToken.FromObject(new { success = true, message = "图表已成功应用！", data = chartData });
                }
                else
                {
                    InfoBox.ShowInfo("应用图表失败，请重试");
                    return JToken.FromObject(new { success = false, message = "应用图表失败，请重试" });
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"应用图表更改时出错: {ex.Message}");
                InfoBox.ShowInfo($"应用图表更改失败: {ex.Message}");
                return JToken.FromObject(new { success = false, message = $"应用更改失败: {ex.Message}" });
            }
        }

        /// <summary>
        /// 在PowerPoint中创建图表
        /// </summary>
        private static Shape CreateChartInPowerPoint(Slide slide, ChartData chartData)
        {
            try
            {
                switch (chartData.chartType)
                {
                    case "column":
                        return CreateColumnChart(slide, chartData);
                    case "line":
                        return CreateLineChart(slide, chartData);
                    case "pie":
                        return CreatePieChart(slide, chartData);
                    case "bar":
                        return CreateBarChart(slide, chartData);
                    default:
                        return CreateColumnChart(slide, chartData);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"创建图表时出错: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// 创建柱状图
        /// </summary>
        private static Shape CreateColumnChart(Slide slide, ChartData chartData)
        {
            Shape shape = null;
            try
            {
                shape = slide.Shapes.AddChart(Type: XlChartType.xlColumnClustered, Left: 100, Top: 100, Width: 600, Height: 400);
                // Gives PowerPoint a short pause after AddChart before the chart's data workbook
                // is opened for writing.
                System.Threading.Thread.Sleep(100);
                
                SetupChartDataAndTitle(shape.Chart, chartData);
                
                return shape;
            }
            catch (Exception ex)
            {
                LogHelper.Error($"创建柱状图时出错: {ex.Message}");
                if (shape != null)
                {
                    // Deleting is best effort; an error while deleting is ignored so that the
                    // original exception is the one rethrown.
                    try { shape.Delete(); } catch { }
                }
                throw;
            }
        }

        /// <summary>
        /// 创建折线图
        /// </summary>
        private static Shape CreateLineChart(Slide slide, ChartData chartData)
        {
            Shape shape = null;
            try
            {
                shape = slide.Shapes.AddChart(Type: XlChartType.xlLine, Left: 100, Top: 100, Width: 600, Height: 400);
                System.Threading.Thread.Sleep(100);
                
                SetupChartDataAndTitle(shape.Chart, chartData);
                
                return shape;
            }
            catch (Exception ex)
            {
                LogHelper.Error($"创建折线图时出错: {ex.Message}");
                if (shape != null)
                {
                    try { shape.Delete(); } catch { }
                }
                throw;
            }
        }

        /// <summary>
        /// 创建饼图
        /// </summary>
        private static Shape CreatePieChart(Slide slide, ChartData chartData)
        {
            Shape shape = null;
            try
            {
                shape = slide.Shapes.AddChart(Type: XlChartType.xlPie, Left: 100, Top: 100, Width: 600, Height: 400);
                System.Threading.Thread.Sleep(100);
                
                SetupChartDataAndTitle(shape.Chart, chartData);
                
                return shape;
            }
            catch (Exception ex)
            {
                LogHelper.Error($"创建饼图时出错: {ex.Message}");
                if (shape != null)
                {
                    try { shape.Delete(); } catch { }
                }
                throw;
            }
        }

        /// <summary>
        /// 创建条形图
        /// </summary>
        private static Shape CreateBarChart(Slide slide, ChartData chartData)
        {
            Shape shape = null;
            try
            {
                shape = slide.Shapes.AddChart(Type: XlChartType.xlBarClustered, Left: 100, Top: 100, Width: 600, Height: 400);
                System.Threading.Thread.Sleep(100);
                
                SetupChartDataAndTitle(shape.Chart, chartData);
                
                return shape;
            }
            catch (Exception ex)
            {
                LogHelper.Error($"创建条形图时出错: {ex.Message}");
                if (shape != null)
                {
                    try { shape.Delete(); } catch { }
                }
                throw;
            }
        }

        /// <summary>
        /// 设置图表数据和标题
        /// </summary>
        private static void SetupChartDataAndTitle(Chart chart, ChartData chartData)
        {
            try
            {
                UpdateChartData(chart, chartData);
                
                // An empty or missing title leaves whatever title the chart already has, which
                // matters when an existing chart is updated.
                if (!string.IsNullOrEmpty(chartData.title))
                {
                    try
                    {
                        chart.HasTitle = true;
                        chart.ChartTitle.Text = chartData.title;
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Warning($"设置图表标题时出错: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"设置图表数据和标题时出错: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// 更新图表数据
        /// </summary>

        private static void UpdateChartData(Chart chart, ChartData chartData)
        {
            Microsoft.Office.Interop.Excel.Workbook workbook = null;
            Microsoft.Office.Interop.Excel.Worksheet worksheet = null;
            Microsoft.Office.Interop.Excel.Range usedRange = null;
            
            try
            {
                // The workbook comes from the chart's own data store, so its COM objects are
                // released in the finally block once writing is done.
                workbook = (Microsoft.Office.Interop.Excel.Workbook)chart.ChartData.Workbook;
                worksheet = (Microsoft.Office.Interop.Excel.Worksheet)workbook.Worksheets[1];

                usedRange = worksheet.UsedRange;
                if (usedRange != null && usedRange.Rows.Count > 0)
                {
                    // Clearing the used range removes values and formats left from the chart's
                    // default data or an earlier update, so rows or columns beyond the new data do
                    // not linger.
                    usedRange.Clear();
                }

                string[] categoryNames = new string[chartData.categories.Length];
                for (int i = 0; i < chartData.categories.Length; i++)
                {
                    categoryNames[i] = chartData.categories[i].name;
                }

                if (categoryNames.Length > 0)
                {
                    // Assigning a one-dimensional array to a one-row range fills its cells from
                    // left to right; the range is sized to exactly the number of categories.
                    worksheet.Range[worksheet.Cells[1, 2], worksheet.Cells[1, 1 + categoryNames.Length]].Value = categoryNames;
                }

                for (int s = 0; s < chartData.series.Length; s++)
                {
                    var series = chartData.series[s];

                    // Series rows start at row 2 because row 1 is kept for the category names.
                    worksheet.Cells[s + 2, 1] = series.name;

                    if (series.data.Length > 0)
                    {
                        // The target range is sized by this series' own length; ValidateChartData
                        // ensures that length equals the number of categories, so the values line
                        // up under the names.
                        worksheet.Range[worksheet.Cells[s + 2, 2], worksheet.Cells[s + 2, 1 + series.data.Length]].Value = series.data;
                    }
                }

                try
                {
                    // A refresh failure is only logged, so the recolouring below still runs on the
                    // written data.
                    chart.Refresh();
                }
                catch (Exception refreshEx)
                {
                    LogHelper.Warning($"图表刷新失败: {refreshEx.Message}");
                }

                // Colours are applied after the data is written because the points being coloured
                // only exist once the series are in place.
                ApplyCategoryColors(chart, chartData);
            }
            catch (Exception ex)
            {
                LogHelper.Error($"更新图表数据时出错: {ex.Message}");
                throw;
            }
            finally
            {
                // Releases the COM wrappers in reverse order of acquisition, range, then sheet,
                // then workbook. Errors here are only logged, so cleanup can never hide the
                // outcome of the work above.
                try
                {
                    if (usedRange != null)
                    {
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(usedRange);
                        usedRange = null;
                    }
                    
                    if (worksheet != null)
                    {
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(worksheet);
                        worksheet = null;
                    }
                    
                    if (workbook != null)
                    {
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(workbook);
                        workbook = null;
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Warning($"释放COM对象时出错: {ex.Message}");
                }
                
                // Collecting and waiting for finalizers lets any remaining runtime wrappers for
                // the workbook be finalized now rather than at some later collection.
                System.GC.Collect();
                System.GC.WaitForPendingFinalizers();
            }
        }

        /// <summary>
        /// 应用类别颜色
        /// </summary>
        private static void ApplyCategoryColors(Chart chart, ChartData chartData)
        {
            try
            {
                System.Threading.Thread.Sleep(100);
                
                switch (chartData.chartType)
                {
                    case "pie":
                        ApplyPieChartColors(chart, chartData);
                        break;
                    case "column":
                    case "bar":
                        ApplyBarChartColors(chart, chartData);
                        break;
                    case "line":
                        ApplyLineChartColors(chart, chartData);
                        break;
                    default:
                        ApplyBarChartColors(chart, chartData);
                        break;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Warning($"应用类别颜色时出错: {ex.Message}");
            }
        }

        /// <summary>
        /// 应用饼图颜色
        /// </summary>
        private static void ApplyPieChartColors(Chart chart, ChartData chartData)
        {
            try
            {
                // Series are read from the first chart group, which for the chart types added here
                // holds all series.
                var seriesCollection = (Microsoft.Office.Interop.Excel.SeriesCollection)((Microsoft.Office.Interop.Excel.ChartGroup)chart.ChartGroups(1)).SeriesCollection();
                if (seriesCollection.Count > 0)
                {
                    var series = seriesCollection.Item(1);
                    for (int i = 0; i < chartData.categories.Length; i++)
                    {
                        try
                        {
                            var point = ((Microsoft.Office.Interop.Excel.Points)series.Points()).Item(i + 1);
                            var category = chartData.categories[i];
                            if (!string.IsNullOrEmpty(category.color))
                            {
                                int rgbColor = HexToRgb(category.color);
                                point.Format.Fill.ForeColor.RGB = rgbColor;
                            }
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Warning($"设置饼图切片颜色时出错: {ex.Message}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Warning($"应用饼图颜色时出错: {ex.Message}");
            }
        }

        /// <summary>
        /// 应用柱状图颜色
        /// </summary>
        private static void ApplyBarChartColors(Chart chart, ChartData chartData)
        {
            try
            {
                var seriesCollection = (Microsoft.Office.Interop.Excel.SeriesCollection)((Microsoft.Office.Interop.Excel.ChartGroup)chart.ChartGroups(1)).SeriesCollection();
                if (seriesCollection.Count == 1)
                {
                    var series = seriesCollection.Item(1);
                    for (int i = 0; i < chartData.categories.Length; i++)
                    {
                        try
                        {
                            var point = ((Microsoft.Office.Interop.Excel.Points)series.Points()).Item(i + 1);
                            var category = chartData.categories[i];
                            if (!string.IsNullOrEmpty(category.color))
                            {
                                int rgbColor = HexToRgb(category.color);
                                point.Format.Fill.ForeColor.RGB = rgbColor;
                            }
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Warning($"设置柱状图数据点颜色时出错: {ex.Message}");
                        }
                    }
                }
                else
                {
                    // The loop stops at whichever of the two counts is smaller, so extra series
                    // beyond the category count keep their default colours.
                    for (int s = 0; s < seriesCollection.Count && s < chartData.categories.Length; s++)
                    {
                        var series = seriesCollection.Item(s + 1);
                        var category = chartData.categories[s];
                        if (!string.IsNullOrEmpty(category.color))
                        {
                            int rgbColor = HexToRgb(category.color);
                            // Points() is fetched again for each point, so the count and items
                            // always reflect the series' current state.
                            for (int p = 0; p < ((Microsoft.Office.Interop.Excel.Points)series.Points()).Count; p++)
                            {
                                try
                                {
                                    ((Microsoft.Office.Interop.Excel.Points)series.Points()).Item(p + 1).Format.Fill.ForeColor.RGB = rgbColor;
                                }
                                catch (Exception ex)
                                {
                                    LogHelper.Warning($"设置系列数据点颜色时出错: {ex.Message}");
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Warning($"应用柱状图颜色时出错: {ex.Message}");
            }
        }

        /// <summary>
        /// 应用折线图颜色
        /// </summary>
        private static void ApplyLineChartColors(Chart chart, ChartData chartData)
        {
            try
            {
                var seriesCollection = (Microsoft.Office.Interop.Excel.SeriesCollection)((Microsoft.Office.Interop.Excel.ChartGroup)chart.ChartGroups(1)).SeriesCollection();
                for (int s = 0; s < seriesCollection.Count; s++)
                {
                    var series = seriesCollection.Item(s + 1);
                    // The modulo needs at least one category; ValidateChartData guarantees this
                    // for every caller, and otherwise the outer catch would log the error.
                    var category = chartData.categories[s % chartData.categories.Length];
                    if (!string.IsNullOrEmpty(category.color))
                    {
                        int rgbColor = HexToRgb(category.color);
                        
                        series.Format.Line.ForeColor.RGB = rgbColor;
                        
                        for (int p = 0; p < ((Microsoft.Office.Interop.Excel.Points)series.Points()).Count; p++)
                        {
                            try
                            {
                                ((Microsoft.Office.Interop.Excel.Points)series.Points()).Item(p + 1).Format.Fill.ForeColor.RGB = rgbColor;
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Warning($"设置折线图数据点颜色时出错: {ex.Message}");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Warning($"应用折线图颜色时出错: {ex.Message}");
            }
        }

        #endregion

        #region 数据结构定义

        /// <summary>
        /// Binding target for the page's payload; Json.NET matches these property names to the JSON
        /// keys, and keys that are absent leave the properties null.
        /// </summary>
        private class ChartData
        {
            public string chartType { get; set; }
            public string title { get; set; }
            /// <summary>
            /// Order matters: category i labels column i+2 in the worksheet, and in the colouring
            /// methods its colour applies to point i+1 or series i+1.
            /// </summary>
            public CategoryData[] categories { get; set; }
            public SeriesData[] series { get; set; }
            public ChartOptions options { get; set; }
        }

        private class CategoryData
        {
            public string name { get; set; }
            public string color { get; set; }
        }

        private class SeriesData
        {
            public string name { get; set; }
            /// <summary>
            /// Must have the same length as the category list and contain no negative values, or
            /// ValidateChartData rejects the whole payload.
            /// </summary>
            public double[] data { get; set; }
            public string dataInput { get; set; }
        }

        /// <summary>
        /// The initializers give showLegend, showGridLines and theme their values whenever the
        /// payload omits these keys, because the deserializer only overwrites properties it finds.
        /// </summary>
        private class ChartOptions
        {
            public string xAxisLabel { get; set; }
            public string yAxisLabel { get; set; }
            public bool showLegend { get; set; } = true;
            public bool showGridLines { get; set; } = true;
            public string theme { get; set; } = "default";
        }

        #endregion

        #region 辅助方法

        /// <summary>
        /// Flattens the chart into one string: fields are separated by ";", categories and series
        /// by "|", and the parts within each by ",". Example: a column chart titled T with
        /// categories A,#102030 and B,#405060 and one series S of 1 and 2 gives
        /// "column;T;A,#102030|B,#405060;S,1,2". Null category or series lists become empty fields.
        /// If building throws, the default string used by HandleLoadSettings is returned.
        /// </summary>
        private static string BuildParameterString(ChartData chartData)
        {
            try
            {
                List<string> categoryParts = new List<string>();
                if (chartData.categories != null)
                {
                    foreach (var category in chartData.categories)
                    {
                        categoryParts.Add($"{category.name},{category.color}");
                    }
                }
                string categoryString = string.Join("|", categoryParts);

                List<string> seriesParts = new List<string>();
                if (chartData.series != null)
                {
                    foreach (var series in chartData.series)
                    {
                        // Values go through the default double-to-string conversion, so whole
                        // numbers appear without decimals, as in 10 rather than 10.0.
                        string dataString = series.data != null ? string.Join(",", series.data) : "";
                        seriesParts.Add($"{series.name},{dataString}");
                    }
                }
                string seriesString = string.Join("|", seriesParts);

                return $"{chartData.chartType};{chartData.title};{categoryString};{seriesString}";
            }
            catch (Exception ex)
            {
                LogHelper.Error($"构建参数字符串失败: {ex.Message}");
                return "column;我的图表;类别1,#ff6b6b|类别2,#4ecdc4|类别3,#45b7d1|类别4,#96ceb4;系列1,10,20,30,40";
            }
        }

        /// <summary>
        /// 验证图表数据
        /// </summary>
        private static bool ValidateChartData(ChartData chartData)
        {
            try
            {
                if (chartData == null) return false;
                if (string.IsNullOrEmpty(chartData.chartType)) return false;
                if (chartData.categories == null || chartData.categories.Length == 0) return false;
                if (chartData.series == null || chartData.series.Length == 0) return false;

                foreach (var series in chartData.series)
                {
                    if (series.data == null || series.data.Length != chartData.categories.Length)
                        return false;

                    foreach (var value in series.data)
                    {
                        // Zero is allowed; only negative values are rejected, for all chart types
                        // alike.
                        if (value < 0) return false;
                    }
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 十六进制颜色转RGB
        /// </summary>
        private static int HexToRgb(string hexColor)
        {
            try
            {
                if (hexColor.StartsWith("#"))
                    hexColor = hexColor.Substring(1);

                int r = Convert.ToInt32(hexColor.Substring(0, 2), 16);
                int g = Convert.ToInt32(hexColor.Substring(2, 2), 16);
                int b = Convert.ToInt32(hexColor.Substring(4, 2), 16);

                return (b << 16) | (g << 8) | r;
            }
            catch
            {
                return 255;
            }
        }

        /// <summary>
        /// 清理进程
        /// </summary>
        private static void CleanupExcelProcesses()
        {
            try
            {
                System.GC.Collect();
                System.GC.WaitForPendingFinalizers();
                System.GC.Collect();
                
                System.Threading.Thread.Sleep(50);
            }
            catch (Exception ex)
            {
                LogHelper.Warning($"清理Excel进程时出错: {ex.Message}");
            }
        }

        #endregion
    }
}
