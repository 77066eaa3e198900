/*
 * Implements the workbook side of two WebView tool panels and a set of range helpers: sorting a
 * range within rows, within columns or by the characters inside each cell; transposing or flipping
 * a block to a chosen start cell; and screening values in a selected column. The sort routines
 * share one pattern. Each reads Value2 into a zero-based matrix, rearranges it in memory, converts
 * it to a one-based array and writes it back in a single assignment. The transpose path prompts
 * for a start cell in a retry loop, narrows the source to one visible block under a 100000-cell
 * cap, works out the output rectangle from the start cell, and writes values or formulas there;
 * the panel's settings persist as one JSON string in application settings. The value-screening
 * path validates the request, opens an undo transaction, hands the first selected column to a
 * delete, hide or new-workbook handler, and then commits or aborts based on the processed count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Miravik.Mix;
using Miravik.Common;
using Miravik.Mix.Controls;
using Miravik.Model;
using Miravik.Excel.Component;
using Miravik.Excel.RangeEngine;
using Miravik.Excel.Properties;
using Miravik.Mix.Common;
using Newtonsoft.Json;

namespace Miravik.Excel.Component
{
    public partial class ExcelWebPageHelper
    {
        /// <summary>
        /// 执行行内排序
        /// </summary>
        private static int PerformRowSort(Microsoft.Office.Interop.Excel.Range targetRange, string sortMethod, bool isAscending)
        {
            // Sorts each row independently with SortValues and writes the whole matrix back at
            // once, so cells move only within their own row and the shape of the range never
            // changes.
            LogHelper.Info("执行行内排序");
            int processedCells = 0;
            
            // 获取区域的行数和列数
            int rowCount = ToArrayDimension(GetRangeRowCount(targetRange), "乱序区域行数");
            int colCount = ToArrayDimension(GetRangeColumnCount(targetRange), "乱序区域列数");
            
            // 将区域数据转换为二维数组
            object[,] values = EnsureTwoDimensionalArray(targetRange.Value2, rowCount, colCount);
            
            // 对每一行进行排序
            for (int row = 0; row < rowCount; row++)
            {
                // A fresh list holds the row's cells from left to right; SortValues returns a new
                // list of the same length, which lets the write-back loop index it by column.
                List<object> rowValues = new List<object>();
                for (int col = 0; col < colCount; col++)
                {
                    rowValues.Add(values[row, col]);
                }
                
                // 根据排序方式进行排序
                var sortedValues = SortValues(rowValues, sortMethod, isAscending);
                
                // 更新原始数组
                for (int col = 0; col < colCount; col++)
                {
                    values[row, col] = sortedValues[col];
                    // Every cell is counted, blanks included, so the result is always rowCount ×
                    // colCount; a 3×4 range returns 12.
                    processedCells++;
                }
            }
            
            // 将排序后的数据写回Excel
            targetRange.Value2 = ToOneBasedArray(values);
            
            return processedCells;
        }
        
        /// <summary>
        /// 执行列内排序
        /// </summary>
        private static int PerformColumnSort(Microsoft.Office.Interop.Excel.Range targetRange, string sortMethod, bool isAscending)
        {
            // Mirror of the row sort with the loops swapped: each column is gathered top to
            // bottom, sorted on its own and put back, so values never cross columns.
            LogHelper.Info("执行列内排序");
            int processedCells = 0;
            
            // 获取区域的行数和列数
            int rowCount = ToArrayDimension(GetRangeRowCount(targetRange), "倒序区域行数");
            int colCount = ToArrayDimension(GetRangeColumnCount(targetRange), "倒序区域列数");
            
            // 将区域数据转换为二维数组
            object[,] values = EnsureTwoDimensionalArray(targetRange.Value2, rowCount, colCount);
            
            // 对每一列进行排序
            for (int col = 0; col < colCount; col++)
            {
                List<object> colValues = new List<object>();
                for (int row = 0; row < rowCount; row++)
                {
                    colValues.Add(values[row, col]);
                }
                
                // 根据排序方式进行排序
                var sortedValues = SortValues(colValues, sortMethod, isAscending);
                
                // 更新原始数组
                for (int row = 0; row < rowCount; row++)
                {
                    values[row, col] = sortedValues[row];
                    // As in the row sort, blanks are counted, so the total is always the full
                    // rectangle.
                    processedCells++;
                }
            }
            
            // 将排序后的数据写回Excel
            targetRange.Value2 = ToOneBasedArray(values);
            
            return processedCells;
        }
        
        /// <summary>
        /// 执行单元格内排序
        /// </summary>
        private static int PerformCellSort(Microsoft.Office.Interop.Excel.Range targetRange, string sortMethod, bool isAscending)
        {
            // Unlike the row and column sorts, this reorders the characters inside each cell's
            // text; no value moves to another cell.
            LogHelper.Info("执行单元格内排序");
            int processedCells = 0;
            
            // 获取区域的行数和列数
            int rowCount = ToArrayDimension(GetRangeRowCount(targetRange), "插空区域行数");
            int colCount = ToArrayDimension(GetRangeColumnCount(targetRange), "插空区域列数");
            
            // 将区域数据转换为二维数组
            object[,] values = EnsureTwoDimensionalArray(targetRange.Value2, rowCount, colCount);
            
            // 对每个单元格内的字符进行排序
            for (int row = 0; row < rowCount; row++)
            {
                for (int col = 0; col < colCount; col++)
                {
                    // Non-string cells are turned into text here, so a numeric cell comes back as
                    // a string; the number 321 is written back as the text 123 when sorted
                    // ascending.
                    string cellValue = values[row, col]?.ToString();
                    // Null and empty cells are left as read and are not counted in the result.
                    if (!string.IsNullOrEmpty(cellValue))
                    {
                        char[] chars = cellValue.ToCharArray();
                        char[] sortedChars;
                        
                        // 根据排序方式进行排序
                        switch (sortMethod)
                        {
                            // The continue targets the inner column loop, not the switch, so the
                            // cell is skipped entirely: its value stays as read and processedCells
                            // is not incremented.
                            case "文本长度":
                                // 单个字符的长度都相同，按文本长度排序时保持不变
                                continue;
                            case "数值":
                                // 数值排序：按数字字符排序（0-9），然后是其他字符
                                IEnumerable<char> numericChars = chars.OrderBy(c => char.IsDigit(c) ? (int)char.GetNumericValue(c) : (int)c);
                                if (!isAscending)
                                {
                                    // Descending is built by reversing the ascending sequence,
                                    // which turns the same b2a1 input into ba21.
                                    numericChars = numericChars.Reverse();
                                }
                                sortedChars = numericChars.ToArray();
                                break;
                            default:
                                // 默认按文本ASCII码排序
                                sortedChars = isAscending ? chars.OrderBy(c => c).ToArray() : chars.OrderByDescending(c => c).ToArray();
                                break;
                        }
                        
                        // 将排序后的字符重新组合
                        string sortedValue = new string(sortedChars);
                        values[row, col] = sortedValue;
                        processedCells++;
                    }
                }
            }
            
            // 将排序后的数据写回Excel
            targetRange.Value2 = ToOneBasedArray(values);
            
            return processedCells;
        }
        
        /// <summary>
        /// 确保值为二维数组
        /// </summary>
        private static object[,] EnsureTwoDimensionalArray(object value, int rows, int cols)
        {
            // Both this and ToZeroBasedArray call ExcelValueMatrix.ToZeroBased with the same
            // arguments; the sort loops then index the result from 0 to rows-1 and cols-1.
            return ExcelValueMatrix.ToZeroBased(value, rows, cols);
        }
        
        /// <summary>
        /// 将二维数组转换为一维列表
        /// </summary>
        private static List<object> FlattenValues(object[,] values)
        {
            // Row-major order: a 2×2 matrix gives [0,0], [0,1], [1,0], [1,1]; a null matrix gives
            // an empty list rather than an exception.
            var result = new List<object>();
            if (values != null)
            {
                int rows = values.GetLength(0);
                int cols = values.GetLength(1);
                for (int r = 0; r < rows; r++)
                {
                    for (int c = 0; c < cols; c++)
                    {
                        result.Add(values[r, c]);
                    }
                }
            }
            return result;
        }
        
        /// <summary>
        /// 将二维数组转换为Excel使用的1基索引数组
        /// </summary>
        private static object[,] ToOneBasedArray(object[,] values)
        {
            // The input must not be null, since GetLength is called on it without a check.
            int rows = values.GetLength(0);
            int cols = values.GetLength(1);
            // Creates an array whose indices start at 1 in both dimensions, the layout Excel uses
            // for multi-cell Value2 arrays; a 2×3 input yields indices [1..2, 1..3].
            var result = (object[,])Array.CreateInstance(typeof(object), new int[] { rows, cols }, new int[] { 1, 1 });
            
            for (int r = 0; r < rows; r++)
            {
                for (int c = 0; c < cols; c++)
                {
                    result[r + 1, c + 1] = values[r, c];
                }
            }
            
            return result;
        }

        
        /// <summary>
        /// 根据排序方式对值进行排序
        /// </summary>
        private static List<object> SortValues(List<object> values, string sortMethod, bool isAscending)
        {
            // Returns a new list and leaves the input list in its original order. Every branch
            // uses OrderBy, which is stable, so equal keys keep their original relative order
            // until any reversal.
            IEnumerable<object> sortedValues;
            
            switch (sortMethod)
            {
                case "数值":
                    sortedValues = values.OrderBy(v => 
                    {
                        double numValue;
                        // Parsing follows the current culture. Null or non-numeric values get
                        // double.MinValue, so ascending puts them first and descending puts them
                        // last; the values 10, x, 2 sort ascending as x, 2, 10.
                        return v != null && double.TryParse(v.ToString(), out numValue) ? numValue : double.MinValue;
                    });
                    break;
                case "文本":
                    // Uses the default string comparer, which is culture-sensitive, unlike the
                    // ordinal character sort inside cells; null counts as an empty string and so
                    // sorts first.
                    sortedValues = values.OrderBy(v => v?.ToString() ?? "");
                    break;
                case "文本长度":
                    // Keyed on the length of the text form; null and empty both count as 0.
                    sortedValues = values.OrderBy(v => v?.ToString()?.Length ?? 0);
                    break;
                default:
                    // Any other method name, including an unrecognised one, falls back to the same
                    // text ordering.
                    sortedValues = values.OrderBy(v => v?.ToString() ?? "");
                    break;
            }
            
            if (!isAscending)
            {
                // Descending is the reverse of the ascending result, so equal keys come out in the
                // opposite of their input order. By length, ab, cd, e ascends to e, ab, cd and
                // descends to cd, ab, e.
                sortedValues = sortedValues.Reverse();
            }
            
            return sortedValues.ToList();
        }

        /// <summary>
        /// 行列转置工具的 WebView 用户控件工厂方法。
        /// 返回一个已经绑定好消息处理的 WebViewUserControl。
        /// </summary>
        public static UserControl RowColumnChangeUserControl()
        {
            // Resolves the page in the ExcelHtml folder under the application base directory and
            // turns the path into a file URI for the WebView.
            var htmlPath = new Uri(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ExcelHtml", "RowColumnChange.html")).AbsoluteUri;
            var form = new WebViewUserControl(htmlPath);

            // 注册 WebView 消息处理器
            form.RegisterHandler(async (action, payload, id) =>
            {
                try
                {
                    // Only the config-load request is handled here; every other action name is
                    // forwarded unchanged to HandleRowColumnChangeAction together with the message
                    // id.
                    switch (action)
                    {
                        case "LoadRowColumnChangeConfig":
                            return await HandleLoadRowColumnChangeConfig(payload, form);
                        default:
                            return await HandleRowColumnChangeAction(action, payload, id, form);
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Error("执行行列转置操作失败: " + ex.Message, ex);
                    // A failure is both pushed to the page as a RowColumnChangeResponse message
                    // and returned as the handler's reply, so the page sees it through either
                    // channel.
                    form.SendSafeMessage("RowColumnChangeResponse", new Response<bool, string>(false, ex.Message));
                    return JToken.FromObject(new Response<bool, string>(false, ex.Message));
                }
            });

            return form;
        }


        /// <summary>
        /// 处理加载行列转置配置的请求
        /// </summary>
        private static async Task<JToken> HandleLoadRowColumnChangeConfig(JToken payload, WebViewUserControl form)
        {
            try
            {
                LogHelper.Info("=== HandleLoadRowColumnChangeConfig 开始处理 ===");

                // 读取保存的配置
                JToken defaults = JToken.FromObject(GetDefaultRowColumnChangeSettings());
                var savedConfig = Settings.Default.RowColumnChangeConfig;

                // A non-empty saved string replaces the defaults wholesale rather than being
                // merged, so keys missing from the saved JSON are missing from the reply;
                // malformed JSON throws and lands in the catch.
                if (!string.IsNullOrEmpty(savedConfig))
                {
                    LogHelper.Info($"使用保存的配置: {savedConfig}");
                    defaults = JToken.Parse(savedConfig);
                }

                LogHelper.Info("配置加载成功: " + defaults.ToString(Newtonsoft.Json.Formatting.None));

                // 发送响应到 WebView
                form.SendSafeMessage("RowColumnChangeResponseData", new Response<JToken, string>(true, "配置加载成功", defaults));

                // The same payload goes out twice: as a RowColumnChangeResponseData message and as
                // the handler's return value.
                return JToken.FromObject(new Response<JToken, string>(true, "配置加载成功", defaults));
            }
            catch (Exception ex)
            {
                LogHelper.Error("加载行列转置配置失败: " + ex.Message, ex);
                var errorMsg = new Response<bool, string>(false, ex.Message);
                // 使用加载失败的响应消息类型，避免和主按钮回执消息串台
                form.SendSafeMessage("RowColumnChangeResponseData", errorMsg);
                return JToken.FromObject(errorMsg);
            }
        }
        
        /// <summary>
        /// 处理保存行列转置配置的请求
        /// </summary>
        private static async Task<JToken> HandleSaveRowColumnChangeConfig(JToken payload, WebViewUserControl form)
        {
            try
            {
                LogHelper.Info("=== HandleSaveRowColumnChangeConfig 开始处理 ===");
                LogHelper.Info("保存配置: " + payload.ToString(Newtonsoft.Json.Formatting.None));

                // 保存配置到 Settings.Default
                SaveRowColumnChangeSettingsAsJson(payload);

                // The payload is stored as given; nothing here checks it against the default
                // settings shape.
                var message = new Response<bool, string>(true, "配置已保存");
                return JToken.FromObject(message);
            }
            catch (Exception ex)
            {
                LogHelper.Error("保存行列转置配置失败: " + ex.Message, ex);
                return JToken.FromObject(new Response<bool, string>(false, ex.Message));
            }
        }

        /// <summary>
        /// 获取行列转置默认设置
        /// </summary>
        private static object GetDefaultRowColumnChangeSettings()
        {
            // Serialized through JToken.FromObject, so these property names become the exact JSON
            // keys sent to the page; every flag under originalFormulaActions starts out false.
            return new
            {
                startCellAddress = "",
                transposeType = "行列转置", // 行列转置、上下转置、左右转置
                preserveOption = "仅保留数值", // 仅保留数值、保留公式
                originalFormulaActions = new
                {
                    verticalFlip = false,
                    horizontalFlip = false,
                    rowColSwap = false,
                    mirrorVertical = false,
                    mirrorHorizontal = false
                }
            };
        }

        /// <summary>
        /// 将行列转置设置保存到 Settings 对象
        /// </summary>
        /// <param name="configData">配置数据</param>
        private static void SaveRowColumnChangeSettingsAsJson(JToken configData)
        {
            try
            {
                LogHelper.Info("=== SaveRowColumnChangeSettingsAsJson 开始保存 ===");

                // 将配置对象转换为 JSON 字符串
                string jsonString = configData?.ToString(Newtonsoft.Json.Formatting.None) ?? "";

                // 保存到 Settings 对象
                Miravik.Excel.Properties.Settings.Default.RowColumnChangeConfig = jsonString;
                // Persists the settings; an error here is logged in the catch below and is not
                // passed to the caller.
                Miravik.Excel.Properties.Settings.Default.Save();
                LogHelper.Info($"行列转置设置保存成功，配置长度: {jsonString.Length} 字符");
            }
            catch (Exception ex)
            {
                LogHelper.Error("保存行列转置设置失败: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// 获取转置起始单元格
        /// </summary>
        private static string GetTransposeStartCell()
        {
            string result;
            // 选择无效单元格时返回哨兵值 "\u0001" 并重新选择；取消时返回空字符串直接退出
            do
            {
                // Repeats while the core step asks for a retry after showing a warning; a real
                // address or the empty string, meaning cancel or error, ends the loop.
                result = GetTransposeStartCellCore();
            }
            while (string.Equals(result, "\u0001", StringComparison.Ordinal));
            return result;
        }

        /// <summary>
        /// Has three outcomes: the chosen cell's address, the empty string on cancel or an
        /// unexpected error, or the retry sentinel after a warning box.
        /// </summary>
        private static string GetTransposeStartCellCore()
        {
            try
            {
                var excel = ExcelHandler.Instance.xlApp;
                ((Microsoft.Office.Interop.Excel._Worksheet)excel.ActiveWorkbook.ActiveSheet).Activate();

                // 以 B2 单元格作为默认值
                var defaultCell = excel.Range["B2"];
                // Selecting B2 and passing its A1 address as the default pre-fills the prompt with
                // that cell.
                defaultCell.Select();
                // 使用InputBox让用户选择起始单元格，类型8表示范围选择（可以点击或输入）
                object answer = excel.InputBox("请选择转置内容存放的起始单元格", "选择起始位置", defaultCell.get_Address(Type.Missing, Type.Missing, Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1), Type.Missing, Type.Missing, Type.Missing, Type.Missing, 8);

                // Excel's InputBox returns the boolean False on cancel, so this check has to run
                // before the Range and text branches.
                if (answer is bool)
                {
                    // 用户取消
                    LogHelper.Info("用户取消了选择起始位置");
                    return string.Empty;
                }

                // 如果用户通过拖拽选择或点击选择了单元格
                if (answer is Microsoft.Office.Interop.Excel.Range selectedRange)
                {
                    // 必须是单个单元格
                    if (!IsSingleCellSelection(selectedRange))
                    {
                        InfoBox.ShowWarning("请选择一个单元格作为转置输出的起始位置。");
                        return "\u0001"; // 提示后由调用方循环重试
                    }

                    // 取所选单元格的地址
                    string button = GetSafeRangeAddress(selectedRange, "");
                    LogHelper.Info("用户选择的起始单元格: " + button);
                    return button;
                }

                // 处理手动输入的单元格地址
                string cellAddress = answer.ToString();

                // An empty reply is treated the same as a cancel.
                if (string.IsNullOrEmpty(cellAddress))
                {
                    return string.Empty;
                }

                // 按输入的地址获取单元格
                Microsoft.Office.Interop.Excel.Range cell = null;
                try
                {
                    // The typed text is resolved on the active sheet. A malformed address makes
                    // get_Range throw, and the inner catch turns that into an error box and a
                    // retry.
                    cell = (excel.ActiveSheet as Microsoft.Office.Interop.Excel.Worksheet)
                        ?.get_Range(cellAddress);

                    if (!IsSingleCellSelection(cell))
                    {
                        InfoBox.ShowWarning("请选择一个单元格作为转置输出的起始位置。");
                        return "\u0001"; // 提示后由调用方循环重试
                    }

                    // The typed text itself is returned, not a normalized address, so later steps
                    // resolve it again against the active sheet.
                    return cellAddress;
                }
                catch (Exception ex)
                {
                    LogHelper.Info($"行列转置起始单元格地址无效，要求重新输入。地址: {cellAddress}, 错误: {ex.Message}");
                    InfoBox.ShowError("请输入有效的单元格地址！");
                    return "\u0001"; // 通过哨兵值让调用方循环重试
                }
                finally
                {
                    // Only the range resolved from typed text is released here; it exists just to
                    // validate the address.
                    if (cell != null)
                    {
                        ReleaseComObject(cell);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any other failure, such as having no active workbook, ends with an empty string
                // instead of a retry, which stops the loop in GetTransposeStartCell.
                LogHelper.Error($"获取起始单元格失败: {ex.Message}", ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// 执行转置操作
        /// </summary>
        private static TransposeResult PerformTranspose(Microsoft.Office.Interop.Excel.Range targetRange, string transposeType, string preserveOption, string startCell)
        {
            // This is the count reported on failure. It stays 0 until the source has been measured
            // and then holds the source cell count until a transpose routine returns its own.
            int processedCells = 0;

            try
            {
                LogHelper.Info($"开始执行转置: type={transposeType}, preserve={preserveOption}, startCell={startCell}");

                var excel = ExcelHandler.Instance.xlApp;
                // Formula mode is enabled only by the exact text 保留公式; any other option copies
                // values.
                var preserveFormula = preserveOption == "保留公式";

                using (new ExcelAppContext(excel))
                {
                    Microsoft.Office.Interop.Excel.Range usedRange = null;
                    Microsoft.Office.Interop.Excel.Range visibleRange = null;
                    Microsoft.Office.Interop.Excel.Range sourceRange = null;
                    try
                    {
                        // Narrows the target to its used, visible cells, passing the same
                        // 100000-cell limit that is enforced below; null means nothing usable
                        // remains.
                        usedRange = Mix.Common.ExcelCommon.UsedVisibleRange(targetRange, 100000L);
                        if (usedRange == null)
                        {
                            throw new Exception("转置区域没有可处理的已用可见单元格");
                        }

                        visibleRange = ExcelUtil.TryVisible(usedRange, 100000L);
                        // When the visible cells form exactly one block, that block becomes the
                        // source; otherwise the used range is kept and must itself be one area.
                        if (visibleRange != null && HasSingleArea(visibleRange))
                        {
                            sourceRange = GetArea(visibleRange, 1);
                        }
                        var helperRange = sourceRange ?? usedRange;
                        if (HasMultipleAreas(helperRange))
                        {
                            throw new Exception("行列转置暂不支持不连续区域，请选择一个连续区域");
                        }

                        // The cap is checked before any values are read, so an oversized selection
                        // fails before any array is built.
                        var sourceCellCount = GetRangeCellCount(helperRange);
                        if (sourceCellCount > 100000L)
                        {
                            throw new Exception($"待转置区域过大（{sourceCellCount} 个单元格），请缩小到 {100000L} 个单元格以内");
                        }

                        // Preloaded so that a failure inside the chosen routine still reports the
                        // size of the source; on success the routine's own count replaces it.
                        processedCells = ToArrayDimension(sourceCellCount, "转置源区域单元格数");
                        // Only three transpose type names are accepted; anything else throws and
                        // ends as a failed result.
                        switch (transposeType)
                        {
                            case "行列转置":
                                processedCells = PerformRowColumnTranspose(helperRange, preserveFormula, startCell);
                                break;
                            case "上下转置":
                                processedCells = PerformVerticalFlip(helperRange, preserveFormula, startCell);
                                break;
                            case "左右转置":
                                processedCells = PerformHorizontalFlip(helperRange, preserveFormula, startCell);
                                break;
                            default:
                                throw new Exception("不支持的转置类型: " + transposeType);
                        }
                    }
                    finally
                    {
                        // The narrowed ranges are released whether or not the transpose succeeded;
                        // helperRange is always one of them, so it needs no separate release.
                        if (sourceRange != null)
                        {
                            ReleaseComObject(sourceRange);
                        }

                        if (visibleRange != null)
                        {
                            ReleaseComObject(visibleRange);
                        }

                        if (usedRange != null)
                        {
                            ReleaseComObject(usedRange);
                        }
                    }

                    return new TransposeResult
                    {
                        Success = true,
                        Message = $"{transposeType}完成，共处理 {processedCells} 个单元格",
                        ProcessedCells = processedCells
                    };
                }
            }
            catch (Exception ex)
            {
                // Every exception, including the shape and size checks above, becomes a failed
                // TransposeResult instead of propagating to the caller.
                LogHelper.Error($"执行转置失败: {ex.Message}", ex);
                return new TransposeResult
                {
                    Success = false,
                    Message = $"转置失败: {ex.Message}",
                    ProcessedCells = processedCells
                };
            }
        }

        /// <summary>
        /// 根据用户选择的起始单元格计算转置输出区域。
        /// Excel 里转置后的行列数与源区域相反：行列转置时输出行数=源列数，输出列数=源行数。
        /// </summary>
        private static Microsoft.Office.Interop.Excel.Range GetTransposeOutputRange(Microsoft.Office.Interop.Excel.Range targetRange, string transposeType, string startCell)
        {
            // A null return reaches WriteTransposeOutput, which turns it into an error.
            if (targetRange == null || string.IsNullOrWhiteSpace(startCell))
            {
                return null;
            }

            Microsoft.Office.Interop.Excel.Range usedRange = null;
            Microsoft.Office.Interop.Excel.Range visibleRange = null;
            Microsoft.Office.Interop.Excel.Range sourceRange = null;
            Microsoft.Office.Interop.Excel.Range startRange = null;
            Microsoft.Office.Interop.Excel.Range outputRange = null;
            Microsoft.Office.Interop.Excel.Worksheet worksheet = null;
            Microsoft.Office.Interop.Excel.Range rowsRange = null;
            // Marks that outputRange has been handed to the caller, which owns it from then on, so
            // the finally block must not release it.
            bool outputReferenced = false;

            try
            {
                // Repeats the narrowing, single-area and size checks of PerformTranspose, so the
                // output size is measured from the same kind of block that was read.
                usedRange = Mix.Common.ExcelCommon.UsedVisibleRange(targetRange, 100000L);
                if (usedRange == null)
                {
                    throw new Exception("转置区域没有可处理的已用可见单元格");
                }

                visibleRange = ExcelUtil.TryVisible(usedRange, 100000L);
                if (visibleRange != null && HasSingleArea(visibleRange))
                {
                    sourceRange = GetArea(visibleRange, 1);
                }
                var helperRange = sourceRange ?? usedRange;
                if (HasMultipleAreas(helperRange))
                {
                    throw new Exception("行列转置暂不支持不连续区域，请选择一个连续区域");
                }

                var sourceCellCount = GetRangeCellCount(helperRange);
                if (sourceCellCount > 100000L)
                {
                    throw new Exception($"待转置区域过大（{sourceCellCount} 个单元格），请缩小到 {100000L} 个单元格以内");
                }

                worksheet = ExcelHandler.Instance.xlApp.ActiveSheet as Microsoft.Office.Interop.Excel.Worksheet;
                if (worksheet == null)
                {
                    return null;
                }

                // The start cell text is resolved on the active sheet, which need not be the sheet
                // holding the source range.
                startRange = worksheet.Range[startCell];
                if (!IsSingleCellSelection(startRange))
                {
                    throw new Exception("请选择一个单元格作为转置结果的起始位置");
                }

                var rowCount = ToArrayDimension(GetRangeRowCount(helperRange), "转置源区域行数");
                var columnCount = ToArrayDimension(GetRangeColumnCount(helperRange), "转置源区域列数");
                // Only a row-column swap exchanges the dimensions; both flips keep the source
                // shape. A 3-row by 5-column source swapped from start C4 needs 5 rows and 3
                // columns, ending at row 8, column 5, which gives C4:E8.
                var outputRows = transposeType == "行列转置" ? columnCount : rowCount;
                var outputColumns = transposeType == "行列转置" ? rowCount : columnCount;
                rowsRange = worksheet.Rows;
                var columnsRange = worksheet.Columns;
                // The end coordinates are computed as long, so a start near the sheet edge cannot
                // overflow before the bounds check.
                var endRow = (long)startRange.Row + outputRows - 1;
                var endColumn = (long)startRange.Column + outputColumns - 1;
                var worksheetRowCount = GetWorksheetDimensionCount(rowsRange, "行数");
                var worksheetColumnCount = GetWorksheetDimensionCount(columnsRange, "列数");
                // Rejects output that would run past the last row or column, and also a
                // non-positive sheet size.
                if (worksheetRowCount <= 0 || worksheetColumnCount <= 0 || endRow > worksheetRowCount || endColumn > worksheetColumnCount)
                {
                    throw new Exception("转置后的输出区域超出工作表边界，请重新选择起始单元格");
                }

                // The int casts come after the bounds check, so endRow and endColumn lie within
                // the sheet's size.
                outputRange = CreateExcelWebPageWorksheetRange(worksheet, startRange, (int)endRow, (int)endColumn);
                outputReferenced = true;
                return outputRange;
            }
            finally
            {
                // The output is released only when an exception happened after it was created; the
                // intermediate narrowed ranges are released on every path.
                if (!outputReferenced && outputRange != null)
                {
                    ReleaseComObject(outputRange);
                }

                if (sourceRange != null)
                {
                    ReleaseComObject(sourceRange);
                }
                if (visibleRange != null)
                {
                    ReleaseComObject(visibleRange);
                }
                if (usedRange != null)
                {
                    ReleaseComObject(usedRange);
                }
            }
        }

        /// <summary>
        /// Builds an A1-style address from the start cell's row and column plus the end
        /// coordinates, giving a plain rectangle such as C4:E8.
        /// </summary>
        private static Microsoft.Office.Interop.Excel.Range CreateExcelWebPageWorksheetRange(Microsoft.Office.Interop.Excel.Worksheet worksheet, Microsoft.Office.Interop.Excel.Range startRange, int endRow, int endColumn)
        {
            if (worksheet == null || startRange == null)
            {
                return null;
            }

            return worksheet.Range[BuildExcelWebPageCellAddress(startRange.Row, startRange.Column) + ":" + BuildExcelWebPageCellAddress(endRow, endColumn)];
        }

        /// <summary>
        /// Same as the overload above but takes the start coordinates directly; it returns null
        /// only when the worksheet is missing.
        /// </summary>
        private static Microsoft.Office.Interop.Excel.Range CreateExcelWebPageWorksheetRange(Microsoft.Office.Interop.Excel.Worksheet worksheet, int startRow, int startColumn, int endRow, int endColumn)
        {
            if (worksheet == null)
            {
                return null;
            }

            return worksheet.Range[BuildExcelWebPageCellAddress(startRow, startColumn) + ":" + BuildExcelWebPageCellAddress(endRow, endColumn)];
        }

        /// <summary>
        /// Row 8, column 5 yields E8; the invariant culture keeps the row digits plain whatever the
        /// user's locale.
        /// </summary>
        private static string BuildExcelWebPageCellAddress(int row, int column)
        {
            return BuildExcelWebPageColumnAddress(column) + row.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Converts a 1-based column number to letters in bijective base 26, a system with no zero
        /// digit.
        /// </summary>
        private static string BuildExcelWebPageColumnAddress(int column)
        {
            // Zero and negative columns have no letter form, so they are rejected.
            if (column <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(column));
            }

            var result = string.Empty;
            while (column > 0)
            {
                // Decrementing first maps 1 to A and 26 to Z. For 28: 27 % 26 is 1, giving B, and
                // 27 / 26 is 1; then 0 gives A, so the result is AB. For 26: 25 gives Z and the
                // loop ends.
                column--;
                result = ((char)('A' + column % 26)) + result;
                column /= 26;
            }

            return result;
        }

        /// <summary>
        /// 行列转置（原来的转置功能）
        /// </summary>
        private static int PerformRowColumnTranspose(Microsoft.Office.Interop.Excel.Range targetRange, bool preserveFormula, string startCell)
        {
            // The whole source is read into memory before anything is written, so an output block
            // that overlaps the source still receives the original values.
            LogHelper.Info("执行行列转置");
            var source = ReadTransposeSource(targetRange, preserveFormula);
            // The output dimensions are swapped, and source cell [r, c] lands at [c, r], so a 3×5
            // source becomes 5×3.
            var output = new object[source.Cols, source.Rows];

            for (int r = 0; r < source.Rows; r++)
            {
                for (int c = 0; c < source.Cols; c++)
                {
                    output[c, r] = GetTransposeCellValue(source, r, c, preserveFormula);
                }
            }

            WriteTransposeOutput(GetTransposeOutputRange(targetRange, "行列转置", startCell), output, preserveFormula);
            // Returns the full rectangle's cell count, blanks included, the same count that
            // PerformTranspose preloaded.
            return source.Rows * source.Cols;
        }

        /// <summary>
        /// 上下转置
        /// </summary>
        private static int PerformVerticalFlip(Microsoft.Office.Interop.Excel.Range targetRange, bool preserveFormula, string startCell)
        {
            LogHelper.Info("执行上下转置");
            var source = ReadTransposeSource(targetRange, preserveFormula);
            var output = new object[source.Rows, source.Cols];

            for (int r = 0; r < source.Rows; r++)
            {
                for (int c = 0; c < source.Cols; c++)
                {
                    // Row r moves to row Rows-r-1, so with 4 rows, row 0 goes to 3 and row 3 goes
                    // to 0; columns keep their positions.
                    output[source.Rows - r - 1, c] = GetTransposeCellValue(source, r, c, preserveFormula);
                }
            }

            WriteTransposeOutput(GetTransposeOutputRange(targetRange, "上下转置", startCell), output, preserveFormula);
            return source.Rows * source.Cols;
        }

        /// <summary>
        /// 左右转置
        /// </summary>
        private static int PerformHorizontalFlip(Microsoft.Office.Interop.Excel.Range targetRange, bool preserveFormula, string startCell)
        {
            LogHelper.Info("执行左右转置");
            var source = ReadTransposeSource(targetRange, preserveFormula);
            var output = new object[source.Rows, source.Cols];

            for (int r = 0; r < source.Rows; r++)
            {
                for (int c = 0; c < source.Cols; c++)
                {
                    // Column c moves to Cols-c-1, so with 3 columns the order A, B, C becomes C,
                    // B, A within each row; rows keep their positions.
                    output[r, source.Cols - c - 1] = GetTransposeCellValue(source, r, c, preserveFormula);
                }
            }

            WriteTransposeOutput(GetTransposeOutputRange(targetRange, "左右转置", startCell), output, preserveFormula);
            return source.Rows * source.Cols;
        }

        /// <summary>
        /// Formulas are read only in formula mode; otherwise the Formulas field stays null, which
        /// GetTransposeCellValue allows for.
        /// </summary>
        private static TransposeSource ReadTransposeSource(Microsoft.Office.Interop.Excel.Range targetRange, bool preserveFormula)
        {
            var rowCount = ToArrayDimension(GetRangeRowCount(targetRange), "转置源区域行数");
            var colCount = ToArrayDimension(GetRangeColumnCount(targetRange), "转置源区域列数");

            return new TransposeSource
            {
                Rows = rowCount,
                Cols = colCount,
                Values = ToZeroBasedArray(targetRange.Value2, rowCount, colCount),
                Formulas = preserveFormula ? ToZeroBasedArray(targetRange.Formula, rowCount, colCount) : null
            };
        }

        /// <summary>
        /// Both this and EnsureTwoDimensionalArray call ExcelValueMatrix.ToZeroBased with identical
        /// arguments.
        /// </summary>
        private static object[,] ToZeroBasedArray(object value, int rows, int cols)
        {
            return ExcelValueMatrix.ToZeroBased(value, rows, cols);
        }

        /// <summary>
        /// Takes the formula only for cells whose Formula text starts with =, and everything else
        /// comes from Value2 as the underlying value. The formula is copied as written, so =A1
        /// still refers to A1 in its new position.
        /// </summary>
        private static object GetTransposeCellValue(TransposeSource source, int row, int col, bool preserveFormula)
        {
            object formulaValue = preserveFormula && source.Formulas != null ? source.Formulas[row, col] : null;
            string formula = Convert.ToString(formulaValue);
            if (!preserveFormula || string.IsNullOrEmpty(formula) || !formula.StartsWith("="))
            {
                return source.Values[row, col];
            }

            return formulaValue;
        }

        /// <summary>
        /// Writes the zero-based array in one assignment, through Formula in formula mode so
        /// formulas and constants both land, and through Value2 otherwise. The output is then
        /// selected so it becomes the active selection.
        /// </summary>
        private static void WriteTransposeOutput(Microsoft.Office.Interop.Excel.Range outputRange, object[,] output, bool preserveFormula)
        {
            if (outputRange == null)
            {
                throw new Exception("无法确定转置后的输出区域");
            }

            if (preserveFormula)
            {
                outputRange.Formula = output;
            }
            else
            {
                outputRange.Value2 = output;
            }
            outputRange.Select();
        }

        /// <summary>
        /// Only Apply touches the workbook: Cancel and Clear simply acknowledge, and unknown
        /// actions get a null reply.
        /// </summary>
        public static UserControl ShowValueScreeninger()
        {
            var htmlpath = new Uri(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ExcelHtml", "ValueScreeninger.html")).AbsoluteUri;
            var form = new WebViewUserControl(htmlpath);
            
            // 注册WebView消息处理器
            form.RegisterHandler(async (action, payload, id) =>
            {
                try
                {
                    switch (action)
                    {
                        case "Cancel":
                            return JToken.FromObject(new Response<bool, string>(true, "操作已取消"));

                        case "Apply":
                            return await HandleValueScreeningerApply(payload, form);

                        case "Clear":
                            return JToken.FromObject(new Response<bool, string>(true, "重置成功"));

                        default:
                            return null;
                    }

                }
                catch (Exception ex)
                {
                    LogHelper.Error("值筛选工具操作失败: " + ex.Message, ex);
                    form.SendSafeMessage("ValueScreeningerResponse", new Response<bool, string>(false, ex.Message));
                    return JToken.FromObject(new Response<bool, string>(false, ex.Message));
                }
            });
            
            return form;
        }

        private static async Task<JToken> HandleValueScreeningerApply(JToken payload, WebViewUserControl form)
        {
            // This is non-null only while an undo transaction is open; clearing it after commit or
            // abort keeps the catch block from closing the same transaction twice.
            string transactionToken = null;
            Microsoft.Office.Interop.Excel.Range targetRange = null;
            int processedCount = 0;
            // Set just before each processing call, so if that call throws partway through, the
            // catch still commits the partial changes as one undoable step.
            bool excelMutationStarted = false;

            try
            {
                var excel = ExcelHandler.Instance.xlApp;

                // All checks run before the transaction begins, so these early returns need no
                // undo cleanup.
                if (!ValidateValueScreeningerData(payload))
                {
                    InfoBox.ShowError("数据验证失败，请检查输入参数");
                    return JToken.FromObject(new Response<bool, string>(false, "数据验证失败"));
                }

                if (((Microsoft.Office.Interop.Excel.Worksheet)excel.ActiveSheet).ProtectContents)
                {
                    InfoBox.ShowError("工作表已保护！");
                    return JToken.FromObject(new Response<bool, string>(false, "工作表已保护"));
                }

                // Only the first selected column is processed, narrowed to its used, visible
                // cells; null means that column has nothing to work on.
                targetRange = GetFirstSelectedColumnUsedVisible(excel, 100000L);
                if (targetRange == null)
                {
                    InfoBox.ShowError("请不要选择空白列");
                    return JToken.FromObject(new Response<bool, string>(false, "请不要选择空白列"));
                }

                if (GetRangeRowCount(targetRange) > 100000L)
                {
                    InfoBox.ShowError("目标区域过大，已跳过值筛选");
                    return JToken.FromObject(new Response<bool, string>(false, "目标区域过大，已跳过值筛选"));
                }

                var processType = payload["processType"]?.ToString() ?? "delete";

                // The transaction opens only after every check has passed, and each path from here
                // commits or aborts it exactly once.
                transactionToken = UnDoManager.Begin("IxmeZo");
                UnDoManager.token = transactionToken;

                using (new ExcelAppContext(excel))
                {
                    switch (processType)
                    {
                        case "delete":
                            excelMutationStarted = true;
                            processedCount = ProcessDeleteDuplicates(targetRange);
                            break;
                        case "hide":
                            excelMutationStarted = true;
                            processedCount = ProcessHideDuplicates(targetRange);
                            break;
                        case "new":
                            excelMutationStarted = true;
                            processedCount = ProcessNewWorkbookUniqueValues(excel, targetRange);
                            break;
                        default:
                            throw new Exception("未知的处理类型: " + processType);
                    }
                }

                // A run that processed nothing is aborted, so no empty undo entry is recorded.
                if (processedCount > 0)
                {
                    UnDoManager.Commit(transactionToken, "撤销 值筛选 的操作");
                }
                else
                {
                    UnDoManager.Abort(transactionToken);
                }
                // Cleared so that an exception in the message and response steps below does not
                // reach the transaction handling in the catch.
                transactionToken = null;

                var successMessage = GetSuccessMessage(processType);
                // 发送成功消息
                InfoBox.ShowInfo(successMessage);
                var successResponse = new Response<bool, string>(true, successMessage);
                form.SendSafeMessage("ValueScreeningerResponse", successResponse);
                return JToken.FromObject(successResponse);
            }
            catch (Exception ex)
            {
                if (!string.IsNullOrEmpty(transactionToken))
                {
                    // Commits when work may have happened, even partially, so the user can undo
                    // it; aborts when the failure came before any processing call.
                    if (processedCount > 0 || excelMutationStarted)
                    {
                        UnDoManager.Commit(transactionToken, "撤销 未完成的值筛选 操作");
                    }
                    else
                    {
                        UnDoManager.Abort(transactionToken);
                    }
                    transactionToken = null;
                }

                LogHelper.Error("值筛选工具操作失败: " + ex.Message, ex);
                InfoBox.ShowError("操作失败：" + ex.Message);
                return JToken.FromObject(new Response<bool, string>(false, ex.Message));
            }
            finally
            {
                // The column range is released on every path, including the early returns that
                // follow the point where it was obtained.
                if (targetRange != null)
                {
                    ReleaseComObject(targetRange);
                }
            }
        }

        /// <summary>
        /// Requires a payload whose processType is exactly one of the three handled names; the
        /// match is case-sensitive, so Delete is rejected.
        /// </summary>
        private static bool ValidateValueScreeningerData(JToken payload)
        {
            if (payload == null) return false;
            
            var processType = payload["processType"]?.ToString();
            if (string.IsNullOrEmpty(processType)) return false;
            
            var validTypes = new[] { "delete", "hide", "new" };
            return validTypes.Contains(processType);
        }
    }
}
