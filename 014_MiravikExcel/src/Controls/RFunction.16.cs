/*
 * Static helpers that expose Excel operations to a string-based caller. Most of them return
 * compact JSON with a "success" flag and a "message". The settings setters return a plain status
 * text, and the formula builders return formula text or an error prefixed with "生成失败：". Formula
 * text flows from argument JSON through BuildUdfFormulaInternal into UdfBuildFormulaText, and the
 * insert variants then pass it to UdfInsertFunctionToActiveCell. Several members call non-public
 * static methods of ExcelWebPageHelper or ExcelSettingsHelp by reflection, so a renamed target
 * shows up only as a failure result at run time. The navigator members read workbook data through
 * TryGetNavigatorData and turn names into ids before handing off to the id-based activators.
 */
using Miravik.Common;
using Miravik.Controls;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Linq;
using Miravik.Excel.RangeEngine;
using Miravik.Model;

namespace Miravik.Excel.Controls
{
    /// <summary>
    /// 自定义函数类
    /// </summary>
    public static partial class RFunction
    {
        /// <summary>
        /// 获取自定义函数
        /// </summary>
        /// <param name="functionName"></param>
        /// <returns></returns>
        public static string UdfGetCustomFunctions(string functionName = "")
        {
            // Any exception, including one thrown inside the reflected method, ends in the failure
            // JSON. Invoke wraps an inner exception in TargetInvocationException, so the message
            // returned is the wrapper's text.
            try
            {
                // The lookup matches the exact name with Static and NonPublic binding only, so a
                // public or instance method of that name is not found. If overloads of that name
                // exist, GetMethod throws AmbiguousMatchException, which the catch below reports.
                var method = typeof(Excel.Component.ExcelWebPageHelper).GetMethod("LoadCustomFunctionsFromMetadata", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
                if (method == null)
                {
                    return new JObject
                    {
                        ["success"] = false,
                        ["message"] = "未找到函数元数据加载方法"
                    }.ToString(Formatting.None);
                }

                // Invoke with a null target and null arguments requires a static parameterless
                // method. The "as IEnumerable" cast turns a non-enumerable return into null, and
                // that null becomes an empty "functions" array rather than an error.
                var functionsObj = method.Invoke(null, null) as System.Collections.IEnumerable;
                // functionName is only echoed back as "selectedFunction" and is not used to filter
                // the list; a null argument is echoed as "".
                var jsonObj = new JObject
                {
                    ["success"] = true,
                    ["functions"] = functionsObj != null ? JToken.FromObject(functionsObj) : new JArray(),
                    ["message"] = "加载成功",
                    ["selectedFunction"] = functionName ?? ""
                };

                return jsonObj.ToString(Formatting.None);
            }
            catch (Exception ex)
            {
                return new JObject
                {
                    ["success"] = false,
                    ["message"] = ex.Message
                }.ToString(Formatting.None);
            }
        }

        /// <summary>
        /// 强制智能公式
        /// </summary>
        /// <param name="formula"></param>
        /// <returns></returns>
        public static bool UdfForceInsertFunctionToActiveCell(string formula)
        {
            // Passes true as the second argument, the same slot that UdfBuildAndInsertFormula
            // fills with its overwrite flag.
            return UdfInsertFunctionToActiveCell(formula, true);
        }

        /// <summary>
        /// Resolves an address against the running Excel instance and returns it as JSON {success,
        /// range, message}. The checks run in order (application, blank address, resolution), and
        /// the first one that fails decides the message.
        /// </summary>
        public static string UdfNormalizeRangeAddress(string rangeAddress)
        {
            try
            {
                var app = ExcelHandler.Instance.xlApp;
                if (app == null)
                {
                    return new JObject
                    {
                        ["success"] = false,
                        ["message"] = "Excel应用程序未初始化"
                    }.ToString(Formatting.None);
                }

                // A whitespace-only address such as "  " counts as empty and is rejected before
                // any Excel call.
                if (string.IsNullOrWhiteSpace(rangeAddress))
                {
                    return new JObject
                    {
                        ["success"] = false,
                        ["message"] = "rangeAddress不能为空"
                    }.ToString(Formatting.None);
                }

                // A null from GetRangeFromAddress is reported as an invalid address. An exception
                // thrown while resolving falls through to the catch with its own message.
                Range range = ExcelRangeHelper.GetRangeFromAddress(app, rangeAddress);
                if (range == null)
                {
                    return new JObject
                    {
                        ["success"] = false,
                        ["message"] = "无效的选区地址"
                    }.ToString(Formatting.None);
                }


                // The "range" value returned is the GetSafeRangeAddressForAi form of the resolved
                // range, not the caller's input text. UdfBuildSingleRangeFormulaAndInsert puts
                // this form into the formula.
                string rangeAddr = GetSafeRangeAddressForAi(range);
                return new JObject
                {
                    ["success"] = true,
                    ["range"] = rangeAddr,
                    ["message"] = "已规范化"
                }.ToString(Formatting.None);
            }
            catch (Exception ex)
            {
                // Any failure after the checks, such as a COM error, is returned as failure JSON
                // instead of thrown.
                return new JObject
                {
                    ["success"] = false,
                    ["message"] = ex.Message
                }.ToString(Formatting.None);
            }
        }


        /// <summary>
        /// 是否启用按显示值计算
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static string ExcelSettingsUpdatePrecisionAsDisplayed(bool value = false)
        {
            // The status text "执行成功" is returned only when the setter does not throw. Otherwise
            // the exception message is returned in the same slot, so a caller can tell them apart
            // only by comparing against that success text.
            try
            {
                // A fresh ExcelCOM instance is created for each call, and only
                // PrecisionAsDisplayed is set on it.
                new ExcelCOM().PrecisionAsDisplayed = value;
                return ("执行成功");
            }
            catch (Exception ex)
            {
                return (ex.Message);
            }
        }

        /// <summary>
        /// 添加字母顺序
        /// </summary>
        public static string ExcelSettingsAddLetterSequence()
        {
            try
            {
                // The target is a static, non-public, parameterless method of ExcelSettingsHelp
                // found by its exact name. A null result means no method with that name and
                // binding exists.
                var method = typeof(Excel.Component.ExcelSettingsHelp)
                    .GetMethod("AddLetterSequenceToExcel", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
                if (method == null)
                {
                    return ("执行失败：未找到 AddLetterSequenceToExcel");
                }

                // Invoke passes no arguments, so a target that takes parameters throws here and
                // the catch returns the exception text.
                method.Invoke(null, null);
                return ("执行成功");
            }
            catch (Exception ex)
            {
                return (ex.Message);
            }
        }

        /// <summary>
        /// 添加中文数字顺序
        /// </summary>
        public static string ExcelSettingsAddChineseNumberSequence()
        {
            try
            {
                // Same reflection pattern as the letter sequence, aimed at the Chinese-number
                // method by exact name.
                var method = typeof(Excel.Component.ExcelSettingsHelp)
                    .GetMethod("AddChineseNumberSequenceToExcel", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
                if (method == null)
                {
                    return ("执行失败：未找到 AddChineseNumberSequenceToExcel");
                }

                // Reaching this line means the method ran without throwing; no return value is
                // read from it.
                method.Invoke(null, null);
                return ("执行成功");
            }
            catch (Exception ex)
            {
                return (ex.Message);
            }
        }



        /// <summary>
        /// Works like UdfNormalizeRangeAddress, but puts argumentName into the messages. With
        /// argumentName "Number1", success reads "已为参数“Number1”选择单元格地址"; a blank argumentName gives
        /// the generic text.
        /// </summary>
        public static string UdfSelectExcelRange(string rangeAddress, string argumentName = "")
        {
            try
            {
                var app = ExcelHandler.Instance.xlApp;
                if (app == null)
                {
                    return new JObject
                    {
                        ["success"] = false,
                        ["message"] = "Excel应用程序未初始化"
                    }.ToString(Formatting.None);
                }

                if (string.IsNullOrWhiteSpace(rangeAddress))
                {
                    return new JObject
                    {
                        ["success"] = false,
                        ["message"] = "rangeAddress不能为空"
                    }.ToString(Formatting.None);
                }

                // The same resolution helper as UdfNormalizeRangeAddress, so both methods accept
                // the same address forms.
                Range range = ExcelRangeHelper.GetRangeFromAddress(app, rangeAddress);
                if (range == null)
                {
                    // Only the invalid-address message names the argument; the application and
                    // blank-address checks above keep generic texts.
                    string invalidMsg = string.IsNullOrWhiteSpace(argumentName)
                        ? "无效的选区地址"
                        : $"参数“{argumentName}”选区地址无效";
                    return new JObject
                    {
                        ["success"] = false,
                        ["message"] = invalidMsg
                    }.ToString(Formatting.None);
                }

                // Returns the same normalized address form as UdfNormalizeRangeAddress, so either
                // result can be fed into the formula builders.
                string rangeAddr = GetSafeRangeAddressForAi(range);
                string successMsg = string.IsNullOrWhiteSpace(argumentName)
                    ? "已选择单元格地址"
                    : $"已为参数“{argumentName}”选择单元格地址";
                return new JObject
                {
                    ["success"] = true,
                    ["range"] = rangeAddr,
                    ["message"] = successMsg
                }.ToString(Formatting.None);
            }
            catch (Exception ex)
            {
                return new JObject
                {
                    ["success"] = false,
                    ["message"] = ex.Message
                }.ToString(Formatting.None);
            }
        }

        public static string UdfBuildFormulaText(string functionName = "SUM", string argumentsJson = "[]", bool ensureLeadingEqual = true)
        {
            try
            {
                // BuildUdfFormulaInternal throws on a blank function name or malformed JSON. Both
                // end in the catch below as an error string, not an exception.
                var formula = BuildUdfFormulaInternal(functionName, argumentsJson);
                // BuildUdfFormulaInternal has already stripped one leading "=" from the name, so
                // the prefix is normally added here. With ensureLeadingEqual false the bare text,
                // such as "SUM(A1:A10)", is returned.
                if (ensureLeadingEqual && !formula.StartsWith("="))
                {
                    formula = "=" + formula;
                }
                return formula;
            }
            catch (Exception ex)
            {
                // UdfBuildAndInsertFormula detects failure by this exact "生成失败：" prefix, so
                // changing the text here requires changing that check too.
                return "生成失败：" + ex.Message;
            }
        }




        /// <summary>
        /// 按 CSV 传入参数生成公式文本
        /// </summary>
        /// <param name="functionName">函数名，如 SUM</param>
        /// <param name="argumentsCsv">参数CSV，如 A1:A10,B1:B10</param>
        /// <param name="ensureLeadingEqual">是否自动补等号</param>
        /// <returns></returns>
        public static string UdfBuildFormulaTextFromCsv(string functionName = "SUM", string argumentsCsv = "", bool ensureLeadingEqual = true)
        {
            // Splits on every comma and trims each piece. For example "A1:A10, ,B1" becomes
            // ["A1:A10","B1"], because blank pieces are dropped. An argument that itself contains
            // a comma is split into separate arguments.
            var parts = new JArray();
            foreach (var part in (argumentsCsv ?? "").Split(','))
            {
                var one = (part ?? "").Trim();
                if (!string.IsNullOrWhiteSpace(one))
                {
                    parts.Add(one);
                }
            }
            // The pieces are turned back into a JSON array so that CSV and JSON input share the
            // single build path in UdfBuildFormulaText.
            return UdfBuildFormulaText(functionName, parts.ToString(Formatting.None), ensureLeadingEqual);
        }

        /// <summary>
        /// 生成公式文本并回写当前单元格
        /// </summary>
        /// <param name="functionName">函数名</param>
        /// <param name="argumentsJson">参数JSON</param>
        /// <param name="overwrite">若目标选区已有内容，是否覆盖</param>
        /// <returns>是否成功写入到当前单元格</returns>
        public static bool UdfBuildAndInsertFormula(string functionName = "SUM", string argumentsJson = "[]", bool overwrite = false)
        {
            // Always asks for the leading "=", so the text written to the cell is a formula rather
            // than plain text.
            var formula = UdfBuildFormulaText(functionName, argumentsJson, true);
            // A build failure comes back as a string, so the error prefix is checked here to avoid
            // writing the error message into the cell.
            if (formula.StartsWith("生成失败："))
            {
                return false;
            }
            // The overwrite flag is passed on unchanged; whether existing content blocks the write
            // is decided by UdfInsertFunctionToActiveCell.
            return UdfInsertFunctionToActiveCell(formula, overwrite);
        }

        /// <summary>
        /// 强制生成并覆盖当前选区
        /// </summary>
        /// <param name="functionName">函数名</param>
        /// <param name="argumentsJson">参数JSON</param>
        /// <returns>是否成功写入</returns>
        public static bool UdfBuildAndForceInsertFormula(string functionName = "SUM", string argumentsJson = "[]")
        {
            return UdfBuildAndInsertFormula(functionName, argumentsJson, true);
        }

        /// <summary>
        /// 先规范化选区地址，再生成并插入单参数范围公式。
        /// </summary>
        /// <param name="functionName">函数名，如 SUM</param>
        /// <param name="rangeAddress">选区地址</param>
        /// <param name="overwrite">若目标单元格已有内容，是否覆盖</param>
        /// <returns>是否成功写入</returns>
        public static bool UdfBuildSingleRangeFormulaAndInsert(string functionName = "SUM", string rangeAddress = "A1:A10", bool overwrite = false)
        {
            // Normalization runs before the try, but it catches its own exceptions and always
            // returns JSON, which is parsed back here.
            var normalizeJson = UdfNormalizeRangeAddress(rangeAddress);
            try
            {
                var normalizeObj = JToken.Parse(normalizeJson);
                // A missing or non-boolean "success" reads as false through the default passed to
                // ReadJsonBool.
                bool success = ReadJsonBool(normalizeObj?["success"], false);
                string rangeNormalized = normalizeObj?["range"]?.ToString() ?? "";
                // Both a reported failure and an empty normalized address count as not inserted.
                if (!success || string.IsNullOrWhiteSpace(rangeNormalized))
                {
                    return false;
                }
                // The normalized address R is wrapped by string concatenation as the one-element
                // array ["R"]. An address containing a quote or backslash yields invalid JSON; the
                // build then returns its error prefix, and the result is false.
                return UdfBuildAndInsertFormula(functionName, "[\"" + rangeNormalized + "\"]", overwrite);
            }
            catch (Exception ex)
            {
                // Parse or insert exceptions are logged at Info level and reported as false rather
                // than rethrown.
                LogHelper.Info("AI UDF 解析范围并插入公式失败，按未插入处理: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// 生成 SUM 公式文本
        /// </summary>
        /// <param name="argumentsJson">参数JSON</param>
        /// <param name="ensureLeadingEqual">是否自动补等号</param>
        /// <returns>公式文本</returns>
        public static string UdfBuildSumFormulaText(string argumentsJson = "[]", bool ensureLeadingEqual = true)
        {
            // Each of these wrappers fixes the function name and passes the other parameters
            // straight through. "[]" therefore gives "=SUM()".
            return UdfBuildFormulaText("SUM", argumentsJson, ensureLeadingEqual);
        }

        /// <summary>
        /// 生成 AVERAGE 公式文本
        /// </summary>
        /// <param name="argumentsJson">参数JSON</param>
        /// <param name="ensureLeadingEqual">是否自动补等号</param>
        /// <returns>公式文本</returns>
        public static string UdfBuildAverageFormulaText(string argumentsJson = "[]", bool ensureLeadingEqual = true)
        {
            return UdfBuildFormulaText("AVERAGE", argumentsJson, ensureLeadingEqual);
        }

        /// <summary>
        /// 生成 MAX 公式文本
        /// </summary>
        /// <param name="argumentsJson">参数JSON</param>
        /// <param name="ensureLeadingEqual">是否自动补等号</param>
        /// <returns>公式文本</returns>
        public static string UdfBuildMaxFormulaText(string argumentsJson = "[]", bool ensureLeadingEqual = true)
        {
            return UdfBuildFormulaText("MAX", argumentsJson, ensureLeadingEqual);
        }

        /// <summary>
        /// 生成 MIN 公式文本
        /// </summary>
        /// <param name="argumentsJson">参数JSON</param>
        /// <param name="ensureLeadingEqual">是否自动补等号</param>
        /// <returns>公式文本</returns>
        public static string UdfBuildMinFormulaText(string argumentsJson = "[]", bool ensureLeadingEqual = true)
        {
            return UdfBuildFormulaText("MIN", argumentsJson, ensureLeadingEqual);
        }

        /// <summary>
        /// 生成 COUNT 公式文本
        /// </summary>
        /// <param name="argumentsJson">参数JSON</param>
        /// <param name="ensureLeadingEqual">是否自动补等号</param>
        /// <returns>公式文本</returns>
        public static string UdfBuildCountFormulaText(string argumentsJson = "[]", bool ensureLeadingEqual = true)
        {
            return UdfBuildFormulaText("COUNT", argumentsJson, ensureLeadingEqual);
        }




        /// <summary>
        /// Accepts three argument shapes: a JSON array, an object whose "arguments" property is an
        /// array, or any other object, whose property values are used in order. Other token types,
        /// such as a bare string or number, yield no arguments. Example: ("SUM",
        /// "{\"a\":\"A1\",\"b\":\"B2\"}") becomes "SUM(A1,B2)".
        /// </summary>
        private static string BuildUdfFormulaInternal(string functionName, string argumentsJson)
        {
            // The name is trimmed and one leading "=" is removed, so " =sum " becomes "sum".
            // Letter case is kept as given.
            string normalizedName = (functionName ?? "").Trim();
            if (string.IsNullOrWhiteSpace(normalizedName))
            {
                throw new Exception("functionName不能为空");
            }
            if (normalizedName.StartsWith("="))
            {
                normalizedName = normalizedName.Substring(1).Trim();
            }

            var parts = new List<string>();
            // A null or blank argumentsJson is treated as "[]". Malformed JSON makes JToken.Parse
            // throw, and UdfBuildFormulaText reports that as a build failure.
            var token = JToken.Parse(string.IsNullOrWhiteSpace(argumentsJson) ? "[]" : argumentsJson);

            if (token.Type == JTokenType.Array)
            {
                var arr = token as JArray;
                if (arr != null)
                {
                    for (int i = 0; i < arr.Count; i++)
                    {
                        // JToken.ToString gives the raw text of a string value without JSON
                        // quotes. A nested object or array, however, gives indented JSON text,
                        // which is inserted as is.
                        string one = arr[i]?.ToString() ?? "";
                        if (!string.IsNullOrWhiteSpace(one))
                        {
                            parts.Add(one);
                        }
                    }
                }
            }
            else if (token.Type == JTokenType.Object)
            {
                var obj = token as JObject;
                if (obj != null)
                {
                    // "arguments" is used only when it is an array. If it is present but not an
                    // array, the property loop below runs instead and includes the "arguments"
                    // value itself.
                    var arr = obj["arguments"] as JArray;
                    if (arr != null)
                    {
                        for (int i = 0; i < arr.Count; i++)
                        {
                            string one = arr[i]?.ToString() ?? "";
                            if (!string.IsNullOrWhiteSpace(one))
                            {
                                parts.Add(one);
                            }
                        }
                    }
                    else
                    {
                        // Keys are ignored and values are taken in the order they appear in the
                        // JSON text; blank values are skipped.
                        foreach (var prop in obj.Properties())
                        {
                            string one = prop.Value?.ToString() ?? "";
                            if (!string.IsNullOrWhiteSpace(one))
                            {
                                parts.Add(one);
                            }
                        }
                    }
                }
            }

            // With no usable arguments the result is an empty call, for example "NOW" with "[]"
            // gives "NOW()".
            if (parts.Count == 0)
            {
                return normalizedName + "()";
            }
            // Arguments are joined with commas and no spaces, without any quoting. A text argument
            // must therefore already carry its own quotes, e.g. ["\"x\""] gives NAME("x").
            return normalizedName + "(" + string.Join(",", parts) + ")";
        }




        /// <summary>
        /// 是否启用显示零值
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static string ExcelSettingsUpdateDisplayZeros(bool value = true)
        {
            try
            {
                // A new ExcelCOM instance is created and only DisplayZeros is set on it; the
                // status text follows the same success-or-message pattern.
                new ExcelCOM().DisplayZeros = value;
                return ("执行成功");
            }
            catch (Exception ex)
            {
                return (ex.Message);
            }
        }

        /// <summary>
        /// 是否启用单色打印
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static string ExcelSettingsUpdateSingleColorPrint(bool value=false)
        {
            try
            {
                // Same pattern for SingleColorPrint on a new ExcelCOM instance.
                new ExcelCOM().SingleColorPrint = value;
                return ("执行成功");
            }
            catch (Exception ex)
            {
                return (ex.Message);
            }
        }

        /// <summary>
        /// 表格计算自动计算
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static string ExcelSettingsUpdateCalculationAutomatic(bool value = true)
        {
            try
            {
                // CalculationAutomatic is set through the ExcelCOM type itself, not through a new
                // instance as the settings above are.
                ExcelCOM.CalculationAutomatic = value;
                return ("执行成功");
            }
            catch (Exception ex)
            {
                return (ex.Message);
            }
        }

        /// <summary>
        /// 按Enter后向右移动单元格
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static string ExcelSettingsUpdateEnterRightMove(bool value = true)
        {
            try
            {
                // EnterRightMove is likewise a static member of ExcelCOM; any exception text is
                // returned in place of the status.
                ExcelCOM.EnterRightMove = value;
                return ("执行成功");
            }
            catch (Exception ex)
            {
                return (ex.Message);
            }
        }

        /// <summary>
        /// 获取当前Excel打开的工作簿和工作表数据（静态框架使用）
        /// </summary>
        /// <returns>JSON字符串</returns>
        public static string WorkbookNavigatorGetWorkbooksExecute()
        {
            try
            {
                // Reads the workbook list through a static non-public, parameterless method found
                // by name; a null lookup is reported with that method's name.
                var method = typeof(Excel.Component.ExcelWebPageHelper).GetMethod("GetWorkbooksData", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
                if (method == null)
                {
                    return new JObject
                    {
                        ["success"] = false,
                        ["message"] = "未找到 GetWorkbooksData"
                    }.ToString(Formatting.None);
                }
                var result = method.Invoke(null, null);
                // A null return is treated as a data failure, separate from a failed method
                // lookup.
                if (result == null)
                {
                    return new JObject
                    {
                        ["success"] = false,
                        ["message"] = "获取数据失败"
                    }.ToString(Formatting.None);
                }

                // The result is read through properties named Item1 to Item3, which matches a
                // Tuple shape. A type that exposes these as fields, as ValueTuple does, makes each
                // lookup return null, and the values come out empty.
                var resultType = result.GetType();
                var workbooks = resultType.GetProperty("Item1")?.GetValue(result, null);
                // A missing Item2 or Item3 becomes "" through the coalesce and Convert.ToString,
                // so the ids can be empty while success is still true.
                string currentWorkbookId = Convert.ToString(resultType.GetProperty("Item2")?.GetValue(result, null) ?? "");
                string currentWorksheetId = Convert.ToString(resultType.GetProperty("Item3")?.GetValue(result, null) ?? "");

                var jsonObj = new JObject
                {
                    ["success"] = true,
                    ["workbooks"] = workbooks != null ? JToken.FromObject(workbooks) : new JArray(),
                    ["currentWorkbookId"] = currentWorkbookId,
                    ["currentWorksheetId"] = currentWorksheetId
                };

                return jsonObj.ToString(Formatting.None);
            }
            catch (Exception ex)
            {
                return new JObject
                {
                    ["success"] = false,
                    ["message"] = ex.Message
                }.ToString(Formatting.None);
            }
        }

        /// <summary>
        /// 激活指定工作簿（静态框架使用）
        /// </summary>
        /// <param name="workbookId">工作簿ID</param>
        /// <returns>JSON字符串，包含成功标志</returns>
        public static string WorkbookNavigatorActivateWorkbookExecute(string workbookId)
        {
            try
            {
                // The id is validated before any reflection, so a blank id never reaches the
                // activation method.
                if (string.IsNullOrWhiteSpace(workbookId))
                {
                    return new JObject
                    {
                        ["success"] = false,
                        ["message"] = "workbookId不能为空"
                    }.ToString(Formatting.None);
                }

                var method = typeof(Excel.Component.ExcelWebPageHelper).GetMethod("ActivateWorkbookById", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
                if (method == null)
                {
                    return new JObject
                    {
                        ["success"] = false,
                        ["message"] = "未找到 ActivateWorkbookById"
                    }.ToString(Formatting.None);
                }
                // The method must accept exactly one argument compatible with string; a mismatch
                // makes Invoke throw, and the catch reports it.
                var result = method.Invoke(null, new object[] { workbookId });
                // Invoke returns null both for a void method and for a null result, and either
                // case is reported as success. Any other return value is serialized as is, so its
                // own shape decides what the caller sees.
                return result == null
                    ? new JObject { ["success"] = true, ["message"] = "已执行" }.ToString(Formatting.None)
                    : JToken.FromObject(result).ToString(Formatting.None);
            }
            catch (Exception ex)
            {
                return new JObject
                {
                    ["success"] = false,
                    ["message"] = ex.Message
                }.ToString(Formatting.None);
            }
        }

        /// <summary>
        /// 激活指定工作表（静态框架使用）
        /// </summary>
        /// <param name="workbookId">工作簿ID</param>
        /// <param name="worksheetId">工作表ID</param>
        /// <returns>JSON字符串，包含成功标志</returns>
        public static string WorkbookNavigatorActivateWorksheetExecute(string workbookId, string worksheetId)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(workbookId))
                {
                    return new JObject
                    {
                        ["success"] = false,
                        ["message"] = "workbookId不能为空"
                    }.ToString(Formatting.None);
                }

                // Both ids are checked in order, and the first blank one decides the message.
                if (string.IsNullOrWhiteSpace(worksheetId))
                {
                    return new JObject
                    {
                        ["success"] = false,
                        ["message"] = "worksheetId不能为空"
                    }.ToString(Formatting.None);
                }

                var method = typeof(Excel.Component.ExcelWebPageHelper).GetMethod("ActivateWorksheetById", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
                if (method == null)
                {
                    return new JObject
                    {
                        ["success"] = false,
                        ["message"] = "未找到 ActivateWorksheetById"
                    }.ToString(Formatting.None);
                }
                // The arguments are passed in workbook-then-worksheet order, so the target's
                // parameters must follow that order.
                var result = method.Invoke(null, new object[] { workbookId, worksheetId });
                return result == null
                    ? new JObject { ["success"] = true, ["message"] = "已执行" }.ToString(Formatting.None)
                    : JToken.FromObject(result).ToString(Formatting.None);
            }
            catch (Exception ex)
            {
                return new JObject
                {
                    ["success"] = false,
                    ["message"] = ex.Message
                }.ToString(Formatting.None);
            }
        }

        /// <summary>
        /// 激活当前工作簿（静态框架使用）
        /// </summary>
        /// <returns>JSON字符串，包含成功标志</returns>
        public static string WorkbookNavigatorActivateCurrentWorkbookExecute()
        {
            // TryGetNavigatorData supplies the current workbook id. When it fails, its error text
            // is passed through unchanged.
            if (!TryGetNavigatorData(out _, out string currentWorkbookId, out _, out string getDataError))
            {
                return new JObject
                {
                    ["success"] = false,
                    ["message"] = getDataError
                }.ToString(Formatting.None);
            }

            // A successful data fetch can still yield a blank current id, which is reported
            // separately.
            if (string.IsNullOrWhiteSpace(currentWorkbookId))
            {
                return new JObject
                {
                    ["success"] = false,
                    ["message"] = "未找到当前工作簿ID"
                }.ToString(Formatting.None);
            }

            // Hands off to the id-based activator, which checks the id again and performs its own
            // reflection lookup.
            return WorkbookNavigatorActivateWorkbookExecute(currentWorkbookId);
        }

        /// <summary>
        /// 激活当前工作表（静态框架使用）
        /// </summary>
        /// <returns>JSON字符串，包含成功标志</returns>
        public static string WorkbookNavigatorActivateCurrentWorksheetExecute()
        {
            if (!TryGetNavigatorData(out var workbooks, out string currentWorkbookId, out string currentWorksheetId, out string getDataError))
            {
                return new JObject
                {
                    ["success"] = false,
                    ["message"] = getDataError
                }.ToString(Formatting.None);
            }

            // Both current ids must be present; one combined message covers either being blank.
            if (string.IsNullOrWhiteSpace(currentWorkbookId) || string.IsNullOrWhiteSpace(currentWorksheetId))
            {
                return new JObject
                {
                    ["success"] = false,
                    ["message"] = "未找到当前工作簿或工作表ID"
                }.ToString(Formatting.None);
            }

            // Activation goes through the id-based worksheet method, so its validation and result
            // rules apply here too.
            return WorkbookNavigatorActivateWorksheetExecute(currentWorkbookId, currentWorksheetId);
        }

        /// <summary>
        /// 按名称激活工作簿（静态框架使用）
        /// </summary>
        /// <param name="workbookName">工作簿名称</param>
        /// <returns>JSON字符串，包含成功标志</returns>
        public static string WorkbookNavigatorActivateWorkbookByNameExecute(string workbookName)
        {
            // The name is checked before any workbook data is fetched.
            if (string.IsNullOrWhiteSpace(workbookName))
            {
                return new JObject
                {
                    ["success"] = false,
                    ["message"] = "workbookName不能为空"
                }.ToString(Formatting.None);
            }

            if (!TryGetNavigatorData(out var workbooks, out _, out _, out string getDataError))
            {
                return new JObject
                {
                    ["success"] = false,
                    ["message"] = getDataError
                }.ToString(Formatting.None);
            }

            // FindWorkbookIdByName signals no match with a blank id, which is reported with the
            // requested name.
            string workbookId = FindWorkbookIdByName(workbooks, workbookName);
            if (string.IsNullOrWhiteSpace(workbookId))
            {
                return new JObject
                {
                    ["success"] = false,
                    ["message"] = "未找到工作簿：" + workbookName
                }.ToString(Formatting.None);
            }

            // The resolved id goes through the same path as a direct activation by id.
            return WorkbookNavigatorActivateWorkbookExecute(workbookId);
        }

        /// <summary>
        /// 按名称激活工作表（静态框架使用）
        /// </summary>
        /// <param name="workbookName">工作簿名称</param>
        /// <param name="worksheetName">工作表名称</param>
        /// <returns>JSON字符串，包含成功标志</returns>
        public static string WorkbookNavigatorActivateWorksheetByNameExecute(string workbookName, string worksheetName)
        {
            if (string.IsNullOrWhiteSpace(workbookName))
            {
                return new JObject
                {
                    ["success"] = false,
                    ["message"] = "workbookName不能为空"
                }.ToString(Formatting.None);
            }

            // Both names are validated before the data fetch, workbook name first.
            if (string.IsNullOrWhiteSpace(worksheetName))
            {
                return new JObject
                {
                    ["success"] = false,
                    ["message"] = "worksheetName不能为空"
                }.ToString(Formatting.None);
            }

            if (!TryGetNavigatorData(out var workbooks, out _, out _, out string getDataError))
            {
                return new JObject
                {
                    ["success"] = false,
                    ["message"] = getDataError
                }.ToString(Formatting.None);
            }

            // A matching workbook entry is needed here, not just its id, because the worksheet is
            // searched inside that entry.
            var workbookObj = FindWorkbookByName(workbooks, workbookName);
            if (workbookObj == null)
            {
                return new JObject
                {
                    ["success"] = false,
                    ["message"] = "未找到工作簿：" + workbookName
                }.ToString(Formatting.None);
            }

            // The id is read from the entry's "id" key; a missing key gives "".
            string workbookId = workbookObj["id"]?.ToString() ?? "";
            string worksheetId = FindWorksheetIdByName(workbookObj, worksheetName);
            // A blank workbook id and an unmatched worksheet share one message, which names only
            // the worksheet.
            if (string.IsNullOrWhiteSpace(workbookId) || string.IsNullOrWhiteSpace(worksheetId))
            {
                return new JObject
                {
                    ["success"] = false,
                    ["message"] = "未找到工作表：" + worksheetName
                }.ToString(Formatting.None);
            }

            // Both resolved ids go through the id-based worksheet activator, including its
            // validation and reflection lookup.
            return WorkbookNavigatorActivateWorksheetExecute(workbookId, worksheetId);
        }
    }
}
