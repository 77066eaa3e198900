/*
 * Maps feature names to WinForms UserControl factories and to a few static `bool` actions that
 * take their options from a `BaseParams`. Each factory builds a new control instance on every
 * call. The `bool` methods either work on the active Excel selection through COM interop (the
 * cell-merge overload) or convert their parameters and pass them to `SmartFunctions.Instance` (the
 * numbering methods). They log exceptions and return `false` rather than throwing, so callers only
 * ever see success or failure.
 */
using Miravik.Common;
using Miravik.Controls;
using Miravik.DataQuery;
using Miravik.Excel.DataQuery;
using Miravik.Mix.Controls;
using Miravik.Model;
using Miravik.Office.Word;
using Miravik.Word.Controls;
using Miravik.Word.DataQuery;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace Miravik.Excel.Controls
{
    using Excel = Microsoft.Office.Interop.Excel;

    public static partial class 
RFunction
    {
        public static UserControl 创建文档()
        {
            // Every factory here returns a new instance and keeps no reference to it, so two calls
            // yield two independent controls and the caller owns each one.
            return new DocumentCreatorForExcelUserControl();
        }

        public static UserControl 数据映射()
        {
            return new DataMappingForExcelUserControl();
        }
        
        public static UserControl 上传数据()
        {
            return new DataConnectionUploadDataForExcelUserControl();
        }
        
        public static UserControl 删除单元格头尾文字()
        {
            return new SmartDelHeadAndEndTextUserControl();
        }
        
        public static UserControl 删除单元格编号()
        {
            return new SmartDelSerialnumberUserControl();
        }
        
        public static UserControl 单元格正则替换()
        {
            return new SmartRegexReplaceUserControl();
        }
        
        public static UserControl 增加单元格头尾文字()
        {
            return new SmartAddHeadAndEndTextUserControl();
        }
        
        public static UserControl 大小写繁简转换()
        {
            return new SmartCaseConversionUserControl();
        }
        
        public static UserControl 文本添加编号()
        {
            return new SmartTextNumberingUserControl();
        }
        
        public static UserControl 修改编号()
        {
            return new SmartModifySerialnumberUserControl();
        }
        
        public static UserControl 更改英文标点()
        {
            return new SmartChangeEnPUserControl();
        }
        
        public static UserControl 全角半角转换()
        {
            return new SmartCaseConversionExtendUserControl();
        }
        
        public static UserControl 去除字母间空格()
        {
            return new SmartDelSpaceUserControl();
        }
        
        public static UserControl 单元格文本替换()
        {
            return new SmartTextReplaceUserControl();
        }
        
        public static UserControl 通过宏转换()
        {
            return new SmartConvertByMacroUserControl();
        }

        /// <summary>
        /// 合并单元格内容 - 将选中的单元格内容合并到指定位置
        /// </summary>
        public static UserControl 合并单元格内容()
        {
            // This parameterless overload only builds the UI, while the `BaseParams` overload
            // below does the merge without any control. Callers choose between them by whether
            // they pass parameters.
            return new MergeCellsUserControl();
        }
        
        /// <summary>
        /// 合并单元格内容 - 静态方法实现
        /// 将选中的单元格内容合并到指定位置
        /// </summary>
        public static bool 合并单元格内容(BaseParams baseParams)
        {
            try
            {
                // Each option falls back to its default only when `Get` returns null. A value of
                // the wrong form, such as "abc" for mode, makes `Convert` throw and the outer
                // catch return `false`.
                int mode = Convert.ToInt32(baseParams.Get("mode") ?? 1);
                string customDelimiter = Convert.ToString(baseParams.Get("customDelimiter") ?? " ");
                string targetPosition = Convert.ToString(baseParams.Get("targetPosition") ?? "first");
                bool keepOriginal = Convert.ToBoolean(baseParams.Get("keepOriginal") ?? true);
                bool skipEmpty = Convert.ToBoolean(baseParams.Get("skipEmpty") ?? true);
                
                // 获取分隔符
                string delimiter = mode == 1 ? " " : customDelimiter;
                
                // 获取当前应用程序
                var excelApp = ExcelHelper.Application;
                // Without an Excel application there is nothing to read, so the method stops here
                // and reports failure.
                if (excelApp == null)
                {
                    Miravik.Common.LogHelper.Warn("未找到Excel应用程序");
                    return false;
                }
                
                // The `as` cast yields null when the selection is not a cell range, for example
                // when a shape or chart is selected. That case is treated the same as having no
                // selection.
                var selection = excelApp.Selection as Excel.Range;
                if (selection == null)
                {
                    Miravik.Common.LogHelper.Warn("未选中任何内容");
                    return false;
                }
                
                // 获取所有选中的单元格
                var cells = selection.Cells;
                if (cells.Count < 1)
                {
                    Miravik.Common.LogHelper.Warn("选中的内容没有单元格");
                    return false;
                }
                
                // 收集要合并的单元格内容
                var sb = new StringBuilder();
                var cellsToProcess = new List<Excel.Range>();
                
                // Cells are visited in the order Excel enumerates the range. That order fixes both
                // the order of text in the merged string and which cells count as "first" and
                // "last".
                foreach (Excel.Range cell in cells)
                {
                    if (cell == null)
                        continue;
                    
                    string cellValue = null;
                    try
                    {
                        // A cell whose value cannot be read is not fatal. It is treated as null,
                        // so it is dropped when `skipEmpty` is true and adds empty text otherwise.
                        cellValue = Convert.ToString(cell.Value2);
                    }
                    catch (Exception ex)
                    {
                        Miravik.Common.LogHelper.Error("合并单元格内容读取单元格值失败，已按空值处理: " + ex.Message, ex);
                        cellValue = null;
                    }
                    
                    // Empty cells are skipped before they reach `cellsToProcess`. They are then
                    // neither merged nor cleared later, and they do not count toward the two-cell
                    // minimum below.
                    if (skipEmpty && string.IsNullOrEmpty(cellValue))
                        continue;
                    
                    // A delimiter is written only once the builder already holds text, so the
                    // result never starts with a delimiter. For "a", "b", "c" with a space
                    // delimiter, the result is "a b c".
                    if (sb.Length > 0)
                        sb.Append(delimiter);
                    sb.Append(cellValue ?? "");
                    cellsToProcess.Add(cell);
                }
                
                // A merge needs at least two collected cells. With `skipEmpty` true, a selection
                // where only one cell holds text fails here even if many cells are selected.
                if (cellsToProcess.Count < 2)
                {
                    Miravik.Common.LogHelper.Warn("至少需要两个非空单元格才能合并");
                    return false;
                }
                
                // 合并文本
                string mergedContent = sb.ToString();
                
                // 确定目标单元格
                Excel.Range targetCell;
                // `targetPosition` is matched exactly and is case-sensitive. Any unrecognised
                // value, such as "First", falls back to the first collected cell.
                switch (targetPosition)
                {
                    case "first":
                        targetCell = cellsToProcess[0];
                        break;
                    case "last":
                        targetCell = cellsToProcess[cellsToProcess.Count - 1];
                        break;
                    case "new":
                        // 在选区下方添加新行
                        try
                        {
                            // This is the first row directly below the selection. For B3:C5, `Row`
                            // is 3 and `Rows.Count` is 3, giving row 6, and `firstCol` 2 makes the
                            // target B6.
                            var lastRow = selection.Row + selection.Rows.Count;
                            var firstCol = selection.Column;
                            var excelWs = excelApp.ActiveSheet as Excel.Worksheet;
                            if (excelWs != null)
                            {
                                var insertedRange = excelWs.Range[excelWs.Cells[lastRow, firstCol], excelWs.Cells[lastRow, firstCol]];
                                // Only this one cell is inserted, shifting the cells below it in
                                // the same column down. Other columns of the row are not moved.
                                // Because the insertion lies below the selection, the collected
                                // source cells keep their positions.
                                insertedRange.Insert(Excel.XlInsertShiftDirection.xlShiftDown);
                                // The cell is fetched again after the insert so that the target
                                // refers to the new empty cell now at row `lastRow`.
                                targetCell = excelWs.Cells[lastRow, firstCol] as Excel.Range;
                            }
                            else
                            {
                                // If there is no active worksheet, or the insert throws, the merge
                                // still runs and writes into the first collected cell instead of a
                                // new one.
                                targetCell = cellsToProcess[0];
                            }
                        }
                        catch
                        {
                            targetCell = cellsToProcess[0];
                        }
                        break;
                    default:
                        targetCell = cellsToProcess[0];
                        break;
                }
                
                // 设置合并后的内容
                targetCell.Value2 = mergedContent;
                
                // 删除原始单元格内容（如果不保留原始）
                if (!keepOriginal)
                {
                    // Only cells that took part in the merge are cleared. Cells skipped as empty
                    // are left untouched.
                    foreach (var cell in cellsToProcess)
                    {
                        // This is a reference comparison of the range objects. For "first" and
                        // "last", the target is the same object taken from `cellsToProcess`, so it
                        // keeps the merged text. For "new", the target is a separately fetched
                        // object, so every source cell is cleared.
                        if (cell != targetCell)
                        {
                            cell.Value2 = "";
                        }
                    }
                }
                
                Miravik.Common.LogHelper.Info($"合并单元格内容完成：合并了 {cellsToProcess.Count} 个单元格");
                return true;
            }
            catch (Exception exception)
            {
                // Any COM or conversion failure not caught earlier ends up here. Changes already
                // written to the sheet before the failure are not undone.
                Miravik.Common.LogHelper.Error($"合并单元格内容失败: {exception.Message}", exception);
                return false;
            }
        }

        public static UserControl 单元格大小匹配图片()
        {
            return new SmartImageToCellSizeFunctionUserControl();
        }

        public static UserControl 单元格生成二维码()
        {
            return new SmartGenerateQRCodeFunctionUserControl();
        }
        
        public static UserControl 获取图片尺寸()
        {
            return new SmartGetImageSizeUserControl();
        }
        
        public static UserControl 打印当前工作表()
        {
            return new SmartPrintSheetFunctionUserControl();
        }
        
        public static UserControl 批量创建工作表()
        {
            return new SmartCreateExcelFunctionUserControl();
        }
        
        public static UserControl 将图片保存到本地()
        {
            return new SmartSaveImageFunctionUserControl();
        }
        
        public static UserControl 代码运行器()
        {
            return new EExcelCodeRunnerUC();
        }
        
        public static UserControl AI批量处理单元格文本()
        {
            return new EExcelAISmartUC();
        }

        public static UserControl 数据清洗()
        {
            return new ExcelDataCleaningUserControl();
        }

        public static UserControl 创建图表()
        {
            return new ExcelCreateChartUserControl();
        }

        public static UserControl 创建数据透视表()
        {
            return new ExcelCreatePivotTableUserControl();
        }

        public static UserControl 批量写入数据()
        {
            return new BatchWriteData();
        }
        
        public static UserControl 填充数据到单元格()
        {
            return new AddRangeUC();
        }

        public static UserControl DataQueryEngine()
        {
            return new DataQueryEngineUC();
        }

        public static UserControl EExcelToWord()
        {
            return new EExcelToWordUC();
        }

        public static UserControl 多工作表合并()
        {
            return new MergeSheetsUserControl();
        }

        public static UserControl HTMLToExcel()
        {
            var control = new System.Windows.Forms.UserControl();
            return control;
        }
        
        /// <summary>
        /// 批量增加/减少编号 - 静态方法实现
        /// </summary>
        public static bool DelSerialnumberAdvanced(BaseParams baseParams)
        {
            try
            {
                // The `as string` cast turns a missing or non-string value into "", so a numeric
                // prefix is dropped rather than converted.
                var prefix = baseParams.Get("prefix") as string ?? "";
                var suffix = baseParams.Get("suffix") as string ?? "";
                string errorMsg;
                // The error text produced by `SmartFunctions` is discarded. Callers get only the
                // `bool` result.
                return SmartFunctions.Instance.DelSerialnumberAdvanced(prefix, suffix, out errorMsg);
            }
            catch (Exception exception)
            {
                Miravik.Common.LogHelper.Error($"批量增加/减少编号失败: {exception.Message}", exception);
                return false;
            }
        }
        
        public static UserControl 批量增加_减少编号()
        {
            // This factory returns the same control type as `修改编号`, so both entries open the same
            // UI.
            return new SmartModifySerialnumberUserControl();
        }
        
        /// <summary>
        /// 修改编号 - 静态方法实现
        /// </summary>
        public static bool ModifySerialnumberAdvanced(BaseParams baseParams)
        {
            try
            {
                var prefix = baseParams.Get("prefix") as string ?? "";
                var suffix = baseParams.Get("suffix") as string ?? "";
                // The numeric and boolean options are converted with `Convert`, while the text
                // options use `as string`. A string "5" therefore works for `startNumber`, but a
                // non-string prefix silently becomes "".
                var startNumber = Convert.ToInt32(baseParams.Get("startNumber") ?? 1);
                var data = baseParams.Get("data") as string ?? "1";
                var interval = Convert.ToInt32(baseParams.Get("interval") ?? 1);
                var skipEmpty = Convert.ToBoolean(baseParams.Get("skipEmpty") ?? false);
                var resetCondition = baseParams.Get("resetCondition") as string ?? "none";
                var resetText = baseParams.Get("resetText") as string ?? "";
                var resetStartNumber = Convert.ToInt32(baseParams.Get("resetStartNumber") ?? 1);
                var addSpaceAfterNumber = Convert.ToBoolean(baseParams.Get("addSpaceAfterNumber") ?? false);
                
                string errorMsg;
                // The arguments are passed by position, so their order must match the
                // `SmartFunctions` signature. The last argument comes from the static
                // `SmartTextNumberingUserControl.cellForm`, so this call depends on whatever that
                // shared member holds at the time.
                return SmartFunctions.Instance.ModifySerialnumberAdvanced(
                    startNumber, data, interval, prefix, suffix,
                    skipEmpty, resetCondition, resetText, resetStartNumber,
                    addSpaceAfterNumber, out errorMsg,
                    SmartTextNumberingUserControl.cellForm);
            }
            catch (Exception exception)
            {
                Miravik.Common.LogHelper.Error($"修改编号失败: {exception.Message}", exception);
                return false;
            }
        }
        
        /// <summary>
        /// 文本添加编号 - 静态方法实现
        /// </summary>
        public static bool AddTextNumberingAdvanced(BaseParams baseParams)
        {
            try
            {
                var prefix = baseParams.Get("prefix") as string ?? "";
                var suffix = baseParams.Get("suffix") as string ?? "";
                // The defaults and conversions here are the same as in
                // `ModifySerialnumberAdvanced`. Only the `SmartFunctions` method that receives
                // them differs.
                var startNumber = Convert.ToInt32(baseParams.Get("startNumber") ?? 1);
                var data = baseParams.Get("data") as string ?? "1";
                var interval = Convert.ToInt32(baseParams.Get("interval") ?? 1);
                var skipEmpty = Convert.ToBoolean(baseParams.Get("skipEmpty") ?? false);
                var resetCondition = baseParams.Get("resetCondition") as string ?? "none";
                var resetText = baseParams.Get("resetText") as string ?? "";
                var resetStartNumber = Convert.ToInt32(baseParams.Get("resetStartNumber") ?? 1);
                var addSpaceAfterNumber = Convert.ToBoolean(baseParams.Get("addSpaceAfterNumber") ?? false);
                
                string errorMsg;
                // This uses the same static `cellForm` as the modify-numbering path, so both
                // actions share that setting.
                return SmartFunctions.Instance.AddTextNumberingAdvanced(
                    startNumber, data, interval, prefix, suffix,
                    skipEmpty, resetCondition, resetText, resetStartNumber,
                    addSpaceAfterNumber, out errorMsg,
                    SmartTextNumberingUserControl.cellForm);
            }
            catch (Exception exception)
            {
                Miravik.Common.LogHelper.Error($"文本添加编号失败: {exception.Message}", exception);
                return false;
            }
        }
        /// <summary>
        /// 查找替换 - Excel
        /// </summary>
        public static UserControl 查找替换()
        {
            // A new find-and-replace control is created on each call, like the other factories.
            return new ExcelFindReplaceUserControl();
        }
    }
}
