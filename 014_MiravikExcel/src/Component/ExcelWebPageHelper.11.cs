using Miravik.Excel.Common;
using Miravik.Common;
using Miravik.Controls.Excel;
using Miravik.Excel.Controls;
using Miravik.License;
using Miravik.Mix;
using Miravik.Mix.Common;
using Miravik.Mix.Controls;
using Microsoft.Office.Interop.Excel;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel.Design.Serialization;
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Miravik.Excel.Component
{
    public partial class ExcelWebPageHelper
    {
        #region 处理JS传递到C#中的数据
        /// <summary>
        /// 处理插入行列的消息
        /// </summary>
        public async Task<JToken> ProcessInsertRowsColsRequest(Miravik.Mix.WebViewUserControl form, string action, JObject payload, string id)
        {
            try
            {
                switch (action)
                {
                    case "GetHeaderRange":
                        try
                        {
                            var headerRangeDesc = ExcelInsertHelper.SetHeaderRange();
                            var tableRange = ExcelInsertHelper.TableRangeStr;
                            var footerRange = ExcelInsertHelper.FooterRangeStr;

                            InfoBox.ShowInfo($"已选择表头区域: {headerRangeDesc}");

                            if (!string.IsNullOrEmpty(tableRange))
                            {
                                InfoBox.ShowInfo($"已自动生成表格区域: {tableRange}");
                            }
                            if (!string.IsNullOrEmpty(footerRange))
                            {
                                InfoBox.ShowInfo($"已自动生成表尾区域: {footerRange}");
                            }

                            return JToken.FromObject(new
                            {
                                headerRange = headerRangeDesc,
                                tableRange = tableRange,
                                footerRange = footerRange
                            });
                        }
                        catch (Exception ex)
                        {
                            InfoBox.ShowError($"选择表头区域失败: {ex.Message}");
                            return JToken.FromObject(new { headerRange = "" });
                        }

                    case "GetTableRange":
                        try
                        {
                            var tableRangeDesc = ExcelInsertHelper.SetTableRange();
                            var headerRange = ExcelInsertHelper.HeaderRangeStr;
                            var footerRange = ExcelInsertHelper.FooterRangeStr;

                            InfoBox.ShowInfo($"已选择表格区域: {tableRangeDesc}");

                            if (!string.IsNullOrEmpty(headerRange))
                            {
                                InfoBox.ShowInfo($"已自动生成表头区域: {headerRange}");
                            }
                            if (!string.IsNullOrEmpty(footerRange))
                            {
                                InfoBox.ShowInfo($"已自动生成表尾区域: {footerRange}");
                            }

                            return JToken.FromObject(new
                            {
                                tableRange = tableRangeDesc,
                                headerRange = headerRange,
                                footerRange = footerRange
                            });
                        }
                        catch (Exception ex)
                        {
                            InfoBox.ShowError($"选择表格区域失败: {ex.Message}");
                            return JToken.FromObject(new { headerRange = "" });
                        }

                    case "GetFooterRange":
                        try
                        {
                            var footerRangeDesc = ExcelInsertHelper.SetFooterRange();
                            var tableRange = ExcelInsertHelper.TableRangeStr;
                            var headerRange = ExcelInsertHelper.HeaderRangeStr;

                            InfoBox.ShowInfo($"已选择表尾区域: {footerRangeDesc}");

                            if (!string.IsNullOrEmpty(tableRange))
                            {
                                InfoBox.ShowInfo($"已自动生成表格区域: {tableRange}");
                            }
                            if (!string.IsNullOrEmpty(headerRange))
                            {
                                InfoBox.ShowInfo($"已自动生成表头区域: {headerRange}");
                            }

                            return JToken.FromObject(new
                            {
                                footerRange = footerRangeDesc,
                                tableRange = tableRange,
                                headerRange = headerRange
                            });
                        }
                        catch (Exception ex)
                        {
                            InfoBox.ShowError($"选择表尾区域失败: {ex.Message}");
                            return JToken.FromObject(new { headerRange = "" });
                        }

                    case "GeneratePreview":
                        try
                        {
                            var mode = Convert.ToString(payload["mode"]);
                            var interval = ReadBoundedInt(payload, "interval", 1, 1, 100);
                            var isRowMode = mode == "row";

                            if (ExcelInsertHelper.TableData == null)
                            {
                                InfoBox.ShowWarning("请先选择表格区域");
                                return JToken.FromObject(new { data = new List<List<List<object>>>() });
                            }

                            if (ExcelInsertHelper.HeaderData == null && ExcelInsertHelper.FooterData == null)
                            {
                                InfoBox.ShowWarning("表头和表尾至少需要设置一个");
                                return JToken.FromObject(new { data = new List<List<List<object>>>() });
                            }

                            var previewData = ExcelInsertHelper.GeneratePreview(interval, isRowMode);
                            InfoBox.ShowInfo("预览生成成功");
                            var response = new { data = previewData };
                            form.SendSafeMessage("InsertRowsColsResponse", response);

                            return JToken.FromObject(response);
                        }
                        catch (Exception ex)
                        {
                            InfoBox.ShowError($"预览生成失败: {ex.Message}");
                            return JToken.FromObject(new { data = new List<List<List<object>>>() });
                        }

                    case "GenerateSheet":
                        string undoToken = null;
                        bool undoStarted = false;
                        Workbook targetWorkbook = null;
                        try
                        {
                            var mode = Convert.ToString(payload["mode"]);
                            var interval = ReadBoundedInt(payload, "interval", 1, 1, 100);
                            var isRowMode = mode == "row";

                            if (ExcelInsertHelper.TableData == null)
                            {
                                InfoBox.ShowWarning("请先选择表格区域");
                                return JToken.FromObject(new
                                {
                                    success = false,
                                    message = "请先选择表格区域"
                                });
                            }

                            if (ExcelInsertHelper.HeaderData == null && ExcelInsertHelper.FooterData == null)
                            {
                                InfoBox.ShowWarning("表头和表尾至少需要设置一个");
                                return JToken.FromObject(new
                                {
                                    success = false,
                                    message = "表头和表尾至少需要设置一个"
                                });
                            }

                            var workbookBridge = ExcelHandler.Instance.xlApp;
                            if (workbookBridge == null)
                            {
                                InfoBox.ShowError("Excel应用程序未初始化");
                                return JToken.FromObject(new
                                {
                                    success = false,
                                    message = "Excel应用程序未初始化"
                                });
                            }

                            targetWorkbook = workbookBridge.ActiveWorkbook;
                            int previousWorksheetCount;
                            var previousWorksheetNames = GetWorksheetNameSet(
                                targetWorkbook,
                                out previousWorksheetCount);

                            undoToken = UnDoManager.Begin("IxmeZo");
                            UnDoManager.token = undoToken;
                            UnDoManager.SnapshotWorksheetCollection(
                                undoToken,
                                persistSavedState: false);
                            string undoCapabilityError;
                            if (!UnDoManager.CanRestoreExactly(undoToken, out undoCapabilityError))
                            {
                                UnDoManager.Abort(undoToken);
                                undoToken = null;
                                return JToken.FromObject(new
                                {
                                    success = false,
                                    message = "无法创建完整撤销快照：" + undoCapabilityError
                                });
                            }

                            undoStarted = true;
                            ExcelInsertHelper.GenerateSheet(interval, isRowMode);
                            var addedWorksheetName = FindAddedWorksheetName(
                                targetWorkbook,
                                previousWorksheetNames,
                                previousWorksheetCount);
                            UnDoManager.Commit(
                                undoToken,
                                $"撤销 间隔插入{(isRowMode ? "行" : "列")} 操作");
                            undoToken = null;
                            InfoBox.ShowInfo("表格生成成功");
                            var response = new
                            {
                                success = true,
                                message = "生成成功",
                                sheetName = addedWorksheetName
                            };
                            form.SendSafeMessage("InsertRowsColsResponse", response);

                            return JToken.FromObject(response);
                        }
                        catch (Exception ex)
                        {
                            if (!string.IsNullOrEmpty(undoToken))
                            {
                                if (undoStarted)
                                {
                                    UnDoManager.Commit(
                                        undoToken,
                                        "撤销 未完成的间隔插入行列 操作");
                                }
                                else
                                {
                                    UnDoManager.Abort(undoToken);
                                }
                                undoToken = null;
                            }
                            InfoBox.ShowError($"表格生成失败: {ex.Message}");
                            var errorResponse = new
                            {
                                success = false,
                                message = ex.Message
                            };
                            form.SendSafeMessage("InsertRowsColsResponse", errorResponse);

                            return JToken.FromObject(errorResponse);
                        }
                }
            }
            catch (Exception ex)
            {
                return JToken.FromObject(new
                {
                    success = false,
                    message = ex.Message
                });
            }

            return null;
        }
    }
    #endregion


    #region 自定义函数
    public partial class ExcelWebPageHelper
    {
        /// <summary>
        /// 处理消息（异步版本）
        /// </summary>
        public async Task<JToken> ProcessWebMessageAsync(Miravik.Mix.WebViewUserControl form, string functionName, string action, JObject payload, string id)
        {
            try
            {
                switch (action)
                {
                    case "GetCustomFunctions":
                        // 同步加载自定义函数
                        var result = LoadCustomFunctionsFromMetadata();
                        LogHelper.WriteLog(string.Format("返回函数数据，数量: {0}", result?.Count ?? 0));
                        return JToken.FromObject(new
                        {
                            success = true,
                            data = result,
                            message = "加载成功",
                            functionName = functionName
                        });

                    case "InsertFunctionToExcel":
                        {
                            Microsoft.Office.Interop.Excel.Range targetRange = null;
                            try
                            {
                                var excelFuncName = Convert.ToString(payload["functionName"]);
                                var formula = Convert.ToString(payload["formula"]);
                                var formArguments = payload["arguments"];
                                bool forceInsert = ReadBool(payload, "forceInsert", false);

                                // 插入到当前选中单元格
                                targetRange = ExcelHandler.Instance.xlApp.ActiveCell;

                                // 检查当前单元格是否已有数据
                                bool hasExistingData = false;
                                try
                                {
                                    var currentValue = targetRange.Value2;
                                    hasExistingData = currentValue != null && !string.IsNullOrEmpty(currentValue.ToString().Trim());
                                }
                                catch (Exception ex)
                                {
                                    LogHelper.Error($"读取活动单元格失败: {ex.Message}", ex);
                                }

                                if (hasExistingData && !forceInsert)
                                {
                                    return JToken.FromObject(new
                                    {
                                        success = false,
                                        hasConflict = true,
                                        message = "当前单元格已有数据，是否覆盖？"
                                    });
                                }

                                if (!formula.StartsWith("="))
                                {
                                    formula = "=" + formula;
                                }

                                string udfUndoToken = UnDoManager.Begin("IxmeZo");
                                UnDoManager.token = udfUndoToken;
                                UnDoManager.SnapshotRange(
                                    udfUndoToken,
                                    targetRange.Worksheet.Name,
                                    targetRange,
                                    UnDoOperationType.FormatCommand);
                                try
                                {
                                    // 直接设置公式（正确使用Excel Interop API）
                                    targetRange.Formula = formula;
                                    UnDoManager.Commit(
                                        udfUndoToken,
                                        $"撤销 插入UDF公式 操作");
                                }
                                catch
                                {
                                    UnDoManager.Commit(
                                        udfUndoToken,
                                        $"撤销 未完成的插入UDF公式 操作");
                                    throw;
                                }

                                LogHelper.WriteLog($"已插入公式到单元格: {formula}");

                                return JToken.FromObject(new
                                {
                                    success = true,
                                    message = "函数已成功插入到当前工作表"
                                });
                            }
                            catch (Exception ex)
                            {
                                LogHelper.WriteLog($"自定义函数加载失败: {ex.Message}");
                                return JToken.FromObject(new
                                {
                                    success = false,
                                    message = ex.Message
                                });
                            }
                        }

                    case "SelectExcelRange":
                        {
                            var argumentName = Convert.ToString(payload["argumentName"]);
                            var selectedFunctionName = Convert.ToString(payload["functionName"]);

                            try
                            {
                                LogHelper.WriteLog($"开始选择Excel选区，参数: {argumentName}, 函数: {functionName}");

                                var inputResult = ExcelHandler.Instance.xlApp.InputBox(
                                    $"请为参数 '{argumentName}' 选择Excel单元格地址\n例如：A1 或 B2:C5",
                                    $"选择单元格 - {selectedFunctionName}",
                                    Type.Missing,
                                    Type.Missing,
                                    Type.Missing,
                                    Type.Missing,
                                    Type.Missing,
                                    8
                                );

                                if (inputResult == null || (inputResult is bool && !(bool)inputResult))
                                {
                                    LogHelper.WriteLog("用户取消了单元格选择");
                                    return JToken.FromObject(new
                                    {
                                        success = false,
                                        message = "未选择单元格地址"
                                    });
                                }

                                string cellAddress;
                                try
                                {
                                    if (inputResult is Microsoft.Office.Interop.Excel.Range targetRange)
                                    {
                                        cellAddress = GetSafeRangeAddress(targetRange, "");
                                    }
                                    else
                                    {
                                        cellAddress = inputResult.ToString().Trim().Replace("$", "");
                                    }
                                }
                                catch (Exception addressEx)
                                {
                                    LogHelper.Info($"自定义函数选择区域读取地址失败，使用 InputBox 原始字符串: {addressEx.Message}");
                                    cellAddress = inputResult.ToString().Trim().Replace("$", "");
                                }

                                LogHelper.WriteLog($"最终返回相对地址: {cellAddress}");

                                return JToken.FromObject(new
                                {
                                    success = true,
                                    cellAddress = cellAddress,
                                    message = "已选择单元格地址"
                                });
                            }
                            catch (Exception ex)
                            {
                                LogHelper.WriteLog($"选择Excel选区失败: {ex.Message}");
                                LogHelper.WriteLog($"异常堆栈: {ex.StackTrace}");
                                return JToken.FromObject(new
                                {
                                    success = false,
                                    message = $"选择失败: {ex.Message}"
                                });
                            }
                        }
                }
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog($"自定义函数加载失败: {ex.Message}");
                return JToken.FromObject(new
                {
                    success = false,
                    message = ex.Message
                });
            }

            return null;
        }
    }
    #endregion

    #region 插入架次行列
    public partial class ExcelWebPageHelper
    {
        /// <summary>
        /// 处理消息（异步版本）
        /// </summary>
        public async Task<JToken> ProcessWebMessageAsync(Miravik.Mix.WebViewUserControl form, string action, JObject payload)
        {
            try
            {
                // 处理插入行列的消息
                var result = await ProcessInsertRowsColsRequest(form, action, payload, null);
                if (result != null)
                {
                    return result;
                }
            }
            catch (Exception ex)
            {
                _ = form.SafeExecuteScriptAsync($"window.dispatchEvent(new CustomEvent('webErrorReceived', {{ detail: '{Library.WebErrorParse("INSERTROWSCOLS_DROP", ex.Message)}' }}))");
            }

            return null;
        }
    }
    #endregion

}
