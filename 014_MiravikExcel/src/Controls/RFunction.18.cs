/*
 * Exposes Excel commands as static methods that each return a compact JSON string with a success
 * flag and a message, reporting caught exceptions through that message. Merge-by-header reads a
 * one-row header selection and hands it to MergeWorksheetsByHeader. Link conversion, settings
 * reading and random person data call non-public static helper methods by reflection. The random
 * table and data generators follow one order: validate their input, snapshot the output range into
 * the undo system, run the generator, then commit the undo entry. Once a snapshot exists, a
 * failing run still commits the entry so its partial writes stay undoable.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Miravik.Common;
using Miravik.Excel.Component;
using Miravik.Excel.RangeEngine;
using Miravik.Mix.Common;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Miravik.Excel.Controls
{
    using Excel = Microsoft.Office.Interop.Excel;

    public static partial class RFunction
    {
        /// <summary>
        /// Checks a header selection without changing the workbook. It resolves the range, reads
        /// its cells as header strings and returns them together with an address from
        /// GetSafeRangeAddressForAi. This lets a caller confirm the header before starting a merge.
        /// Each failed step returns success false with its own message.
        /// </summary>
        public static string MergeTablePlusSelectHeaderRangeExecute(string headerRangeAddress = null)
        {
            // Declared outside the try so the finally can release it whichever return path is
            // taken.
            Excel.Range headerRange = null;
            try
            {
                Excel.Application xlApp = ExcelHandler.Instance.xlApp;
                if (xlApp == null)
                {
                    return new JObject { ["success"] = false, ["message"] = "Excel应用程序未初始化" }.ToString(Formatting.None);
                }

                headerRange = ResolveTargetRange(xlApp, headerRangeAddress, false);
                if (headerRange == null)
                {
                    return new JObject { ["success"] = false, ["message"] = "请先选择一个单元格范围" }.ToString(Formatting.None);
                }

                string[] headerData = MergeWorksheetsByHeader.GetHeaderDataFromSelection(xlApp, headerRange);
                // A null array and an empty array are treated alike, and the message asks for a
                // single-row selection.
                if (headerData == null || headerData.Length == 0)
                {
                    return new JObject { ["success"] = false, ["message"] = "获取表头数据失败，请确保选择的是单行区域" }.ToString(Formatting.None);
                }

                // The address sent back under range is this helper's result, called with an empty
                // second argument, not headerRange.Address read directly.
                string safeHeaderAddress = GetSafeRangeAddressForAi(headerRange, "");
                return new JObject
                {
                    ["success"] = true,
                    ["range"] = safeHeaderAddress,
                    ["headerData"] = JArray.FromObject(headerData),
                    ["message"] = "表头数据获取成功"
                }.ToString(Formatting.None);
            }
            catch (Exception ex)
            {
                // Any exception, COM errors included, becomes a failure JSON carrying its message.
                // This method writes nothing, so there is nothing to undo.
                return new JObject { ["success"] = false, ["message"] = ex.Message }.ToString(Formatting.None);
            }
            finally
            {
                if (headerRange != null) ReleaseComObject(headerRange);
            }
        }

        /// <summary>
        /// Runs the merge under one undo entry, in a fixed order. The header is read and validated,
        /// the undo session is begun, the worksheet collection is snapshotted, and an existing 合并结果
        /// sheet's used range is snapshotted. Only after the snapshots pass the completeness check
        /// does MergeAllWorksheets run. If the check fails, the session is aborted and nothing is
        /// merged.
        /// </summary>
        public static string MergeTablePlusStartMergeExecute(string headerRangeAddress = null)
        {
            // Stays null until Begin returns, so the catch only commits a session that was
            // actually opened.
            string undoToken = null;
            Excel.Range headerRange = null;
            Excel.Sheets sheets = null;

            try
            {
                Excel.Application xlApp = ExcelHandler.Instance.xlApp;
                if (xlApp == null)
                {
                    return new JObject { ["success"] = false, ["message"] = "Excel应用程序未初始化" }.ToString(Formatting.None);
                }

                headerRange = ResolveTargetRange(xlApp, headerRangeAddress, false);
                if (headerRange == null)
                {
                    return new JObject { ["success"] = false, ["message"] = "表头区域不能为空" }.ToString(Formatting.None);
                }

                string[] headerData = MergeWorksheetsByHeader.GetHeaderDataFromSelection(xlApp, headerRange);
                if (headerData == null || headerData.Length == 0)
                {
                    return new JObject { ["success"] = false, ["message"] = "获取表头数据失败" }.ToString(Formatting.None);
                }

                // The token is also stored in the shared static UnDoManager.token field, alongside
                // the local copy used below.
                undoToken = UnDoManager.Begin("IxmeZo");
                UnDoManager.token = undoToken;
                // Taken before anything is written, so the undo entry covers the worksheet
                // collection as it was.
                UnDoManager.SnapshotWorksheetCollection(
                    undoToken,
                    false);

                Excel.Workbook activeWorkbook = xlApp.ActiveWorkbook as Excel.Workbook;
                // With no active workbook, sheets is null and the result-sheet snapshot is
                // skipped, but the completeness check and the merge still run.
                sheets = activeWorkbook?.Worksheets;
                if (sheets != null)
                {
                    // Count is read once, and the Worksheets collection is 1-based, so i runs from
                    // 1 to sheetCount inclusive.
                    int sheetCount = sheets.Count;
                    for (int i = 1; i <= sheetCount; i++)
                    {
                        Excel.Worksheet sheet = null;
                        Excel.Range usedRange = null;
                        try
                        {
                            sheet = sheets[i] as Excel.Worksheet;
                            // Only a sheet named 合并结果 matters, compared case-insensitively. An
                            // entry that is not a Worksheet casts to null, has a null Name and is
                            // skipped. continue still runs the finally, so each visited sheet is
                            // released.
                            if (!string.Equals(sheet?.Name, "合并结果", StringComparison.OrdinalIgnoreCase))
                            {
                                continue;
                            }

                            // The existing result sheet's used range is snapshotted so its current
                            // contents can be restored. The loop breaks on the first match, so at
                            // most one sheet is snapshotted here.
                            usedRange = sheet.UsedRange;
                            UnDoManager.SnapshotRange(
                                undoToken,
                                sheet.Name,
                                usedRange,
                                UnDoOperationType.扩散范围);
                            break;
                        }
                        finally
                        {
                            ReleaseAiWorksheet(sheet);
                        }
                    }
                }

                // If the snapshots cannot be restored exactly, the session is aborted instead of
                // committed. The token is cleared so no undo entry is recorded and the catch
                // cannot commit it.
                if (!UnDoManager.CanRestoreExactly(undoToken, out string snapshotError))
                {
                    UnDoManager.Abort(undoToken);
                    undoToken = null;
                    return new JObject
                    {
                        ["success"] = false,
                        ["message"] = "无法建立完整撤销快照，已取消合并工作表Plus：" + snapshotError
                    }.ToString(Formatting.None);
                }

                // A null result counts as failure. Commit runs whether or not the merge succeeded,
                // only with a different label, so changes made before a reported failure can still
                // be undone.
                MergeResult result = MergeWorksheetsByHeader.MergeAllWorksheets(xlApp, headerData);
                UnDoManager.Commit(
                    undoToken,
                    result?.Success == true ? "撤销 合并工作表Plus 操作" : "撤销 未完成的合并工作表Plus 操作");
                // The reported success comes from the merge result, not from the commit.
                return new JObject
                {
                    ["success"] = result?.Success ?? false,
                    ["message"] = result?.Message ?? "未知结果"
                }.ToString(Formatting.None);
            }
            catch (Exception ex)
            {
                // An exception after Begin commits the open session as unfinished, keeping the
                // snapshot taken before the failure.
                if (!string.IsNullOrEmpty(undoToken))
                {
                    UnDoManager.Commit(undoToken, "撤销 未完成的合并工作表Plus 操作");
                }
                return new JObject { ["success"] = false, ["message"] = ex.Message }.ToString(Formatting.None);
            }
            finally
            {
                if (headerRange != null) ReleaseComObject(headerRange);
            }
        }

        /// <summary>
        /// Calls the non-public static ExcelWebPageHelper.ConvertLinksToValues(string, bool, bool)
        /// by reflection. It matches the exact parameter types, so an overload with another
        /// signature is not picked. rangeType passes through unchanged, and the two bools are
        /// always true and false.
        /// </summary>
        public static string ConvertLinksToValuesExecuteJson(string rangeType = "currentSheet")
        {
            try
            {
                MethodInfo method = typeof(ExcelWebPageHelper).GetMethod(
                    "ConvertLinksToValues",
                    BindingFlags.Static | BindingFlags.NonPublic,
                    null,
                    new[] { typeof(string), typeof(bool), typeof(bool) },
                    null);
                if (method == null)
                {
                    return new JObject { ["success"] = false, ["message"] = "未找到 ConvertLinksToValues" }.ToString(Formatting.None);
                }

                // A null return is reported as 0 processed cells. A return that Convert.ToInt32
                // cannot convert throws and is reported through the catch as a failure; a boxed
                // long 12, for example, becomes 12.
                object result = method.Invoke(null, new object[] { rangeType, true, false });
                int processedCount = 0;
                if (result != null)
                {
                    processedCount = Convert.ToInt32(result);
                }

                return new JObject
                {
                    ["success"] = true,
                    ["processedCount"] = processedCount,
                    ["message"] = string.Format("链接转换完成，共处理 {0} 个单元格", processedCount)
                }.ToString(Formatting.None);
            }
            catch (Exception ex)
            {
                return new JObject { ["success"] = false, ["message"] = ex.Message }.ToString(Formatting.None);
            }
        }

        /// <summary>
        /// Fixed-scope wrappers. ConvertLinksDefaultExecute repeats the currentSheet call and
        /// ConvertLinksWorkbookQuickExecute repeats the currentWorkbook call.
        /// </summary>
        public static string ConvertLinksCurrentSheetExecute()
        {
            return ConvertLinksToValuesExecuteJson("currentSheet");
        }

        public static string ConvertLinksCurrentWorkbookExecute()
        {
            return ConvertLinksToValuesExecuteJson("currentWorkbook");
        }

        /// <summary>
        /// The only wrapper that passes allWorkbooks.
        /// </summary>
        public static string ConvertLinksAllWorkbooksExecute()
        {
            return ConvertLinksToValuesExecuteJson("allWorkbooks");
        }

        public static string ConvertLinksDefaultExecute()
        {
            return ConvertLinksToValuesExecuteJson("currentSheet");
        }

        public static string ConvertLinksWorkbookQuickExecute()
        {
            return ConvertLinksToValuesExecuteJson("currentWorkbook");
        }

        /// <summary>
        /// Looks up GetCurrentExcelSettings by name and binding flags only, and invokes it with no
        /// arguments. If several non-public static overloads shared that name, GetMethod would
        /// throw AmbiguousMatchException, which the catch turns into a failure message.
        /// </summary>
        public static string ExcelSettingsGetCurrentExecute()
        {
            try
            {
                MethodInfo method = typeof(ExcelSettingsHelp).GetMethod(
                    "GetCurrentExcelSettings",
                    BindingFlags.Static | BindingFlags.NonPublic);
                if (method == null)
                {
                    return new JObject { ["success"] = false, ["message"] = "未找到 GetCurrentExcelSettings" }.ToString(Formatting.None);
                }

                object result = method.Invoke(null, null);
                // A null return is reported as a failure rather than as empty settings.
                if (result == null)
                {
                    return new JObject { ["success"] = false, ["message"] = "无法获取Excel设置" }.ToString(Formatting.None);
                }

                // JToken.FromObject serializes the returned object with Json.NET's default
                // serializer, so its public members become the fields of settings.
                return new JObject
                {
                    ["success"] = true,
                    ["settings"] = JToken.FromObject(result),
                    ["message"] = "获取成功"
                }.ToString(Formatting.None);
            }
            catch (Exception ex)
            {
                return new JObject { ["success"] = false, ["message"] = ex.Message }.ToString(Formatting.None);
            }
        }

        /// <summary>
        /// Generates the template numbered tableId with quantity rows. Only lower bounds are
        /// checked here: tableId 0 is accepted, and quantity must be at least 1.
        /// </summary>
        public static string RandomTableGenerateExecute(int tableId, int quantity = 100)
        {
            bool tokenCreated = false;
            try
            {
                if (tableId < 0)
                {
                    return new JObject { ["success"] = false, ["message"] = "tableId不能小于0" }.ToString(Formatting.None);
                }

                if (quantity <= 0)
                {
                    return new JObject { ["success"] = false, ["message"] = "quantity必须大于0" }.ToString(Formatting.None);
                }

                // An undo token is ensured, then the range from GetTemplateOutputRange is
                // snapshotted. That range is computed from the same tableId and quantity that
                // GenerateTable receives.
                EnsureUndoToken();
                SnapshotTargetRange(RandomTableGenerator.GetTemplateOutputRange(tableId, quantity), false, false);
                // Set only after the snapshot succeeds, so a throw from EnsureUndoToken or
                // SnapshotTargetRange skips the commit in the catch.
                tokenCreated = true;

                RandomTableGenerator.GenerateTable(tableId, quantity);
                // This path commits through UnDoPack, whereas the merge command uses UnDoManager.
                UnDoPack.Commit("撤销 生成随机表格 的操作");
                return new JObject
                {
                    ["success"] = true,
                    ["message"] = string.Format("表格生成成功！共生成 {0} 条数据", quantity)
                }.ToString(Formatting.None);
            }
            catch (Exception ex)
            {
                if (tokenCreated)
                {
                    UnDoPack.Commit("撤销 未完成的生成随机表格 操作");
                }
                return new JObject { ["success"] = false, ["message"] = ex.Message }.ToString(Formatting.None);
            }
        }

        /// <summary>
        /// Generates quantity rows with one column per usable entry of columnsJson. gender must be
        /// 0, 1 or 2 and is passed to GenerateTableByColumns unchanged.
        /// </summary>
        public static string RandomTableGenerateByColumnsExecute(
            string columnsJson = "[]",
            int quantity = 20,
            int gender = 0)
        {
            bool tokenCreated = false;
            try
            {
                if (quantity <= 0)
                {
                    return new JObject { ["success"] = false, ["message"] = "quantity必须大于0" }.ToString(Formatting.None);
                }

                if (gender != 0 && gender != 1 && gender != 2)
                {
                    return new JObject { ["success"] = false, ["message"] = "gender仅支持0/1/2" }.ToString(Formatting.None);
                }

                List<string> columns = new List<string>();
                try
                {
                    // Null or blank input becomes an empty array and then fails the column check
                    // below. JSON that is not an array, such as {}, makes JArray.Parse throw and
                    // is reported as invalid.
                    JArray array = JArray.Parse(string.IsNullOrWhiteSpace(columnsJson) ? "[]" : columnsJson);
                    foreach (JToken item in array)
                    {
                        // Each token is kept in its string form: the string "姓名" becomes 姓名 and
                        // the number 5 becomes "5".
                        columns.Add(item?.ToString() ?? "");
                    }
                }
                catch (Exception parseEx)
                {
                    // The parse detail goes only to the log; the caller gets a fixed message.
                    LogHelper.Info("随机表格解析 columnsJson 失败: " + parseEx.Message);
                    return new JObject { ["success"] = false, ["message"] = "columnsJson不是有效的JSON数组" }.ToString(Formatting.None);
                }

                // Blank entries are dropped after parsing, but duplicates are kept. For example,
                // ["姓名", "", " ", "手机号"] leaves 2 columns.
                columns.RemoveAll(string.IsNullOrWhiteSpace);
                if (columns.Count == 0)
                {
                    return new JObject { ["success"] = false, ["message"] = "请至少选择一列" }.ToString(Formatting.None);
                }

                EnsureUndoToken();
                // The output range is computed from the cleaned column list, which is the same
                // list GenerateTableByColumns receives.
                SnapshotTargetRange(RandomTableGenerator.GetColumnsOutputRange(columns, quantity), false, false);
                tokenCreated = true;

                RandomTableGenerator.GenerateTableByColumns(columns, quantity, gender);
                UnDoPack.Commit("撤销 按列生成表格 的操作");
                return new JObject
                {
                    ["success"] = true,
                    ["message"] = string.Format("表格生成成功！共 {0} 列、{1} 条数据", columns.Count, quantity)
                }.ToString(Formatting.None);
            }
            catch (Exception ex)
            {
                if (tokenCreated)
                {
                    UnDoPack.Commit("撤销 未完成的按列生成表格 操作");
                }
                return new JObject { ["success"] = false, ["message"] = ex.Message }.ToString(Formatting.None);
            }
        }

        /// <summary>
        /// Writes random person data at a target range. Unlike the table generators, it checks the
        /// Excel application first. It selects the resolved target before invoking
        /// RandomModelTool.CreateRandomData by reflection and reselects the user's previous address
        /// afterwards. fieldsJson is parsed and cleaned the same way as columnsJson.
        /// </summary>
        public static string RandomPersonDataGenerateExecute(
            int quantity = 10,
            string fieldsJson = "[\"身份证\",\"姓名\",\"手机号\"]",
            int gender = 0,
            string rangeAddress = null)
        {
            bool tokenCreated = false;
            Excel.Range createRange = null;
            try
            {
                Excel.Application xlApp = ExcelHandler.Instance.xlApp;
                if (xlApp == null)
                {
                    return new JObject { ["success"] = false, ["message"] = "Excel应用程序未初始化" }.ToString(Formatting.None);
                }

                if (quantity <= 0)
                {
                    return new JObject { ["success"] = false, ["message"] = "quantity必须大于0" }.ToString(Formatting.None);
                }

                if (gender != 0 && gender != 1 && gender != 2)
                {
                    return new JObject { ["success"] = false, ["message"] = "gender仅支持0/1/2" }.ToString(Formatting.None);
                }

                List<string> fields = new List<string>();
                try
                {
                    JArray array = JArray.Parse(string.IsNullOrWhiteSpace(fieldsJson) ? "[]" : fieldsJson);
                    foreach (JToken item in array)
                    {
                        fields.Add(item?.ToString() ?? "");
                    }
                }
                catch (Exception parseEx)
                {
                    LogHelper.Info("随机基础数据解析 fieldsJson 失败: " + parseEx.Message);
                    return new JObject { ["success"] = false, ["message"] = "fieldsJson不是有效的JSON数组" }.ToString(Formatting.None);
                }

                fields.RemoveAll(string.IsNullOrWhiteSpace);
                if (fields.Count == 0)
                {
                    return new JObject { ["success"] = false, ["message"] = "fieldsJson至少包含1个字段" }.ToString(Formatting.None);
                }

                // Captured before anything is selected. A null or blank address means no restore
                // is attempted.
                string originalSelectionAddress = GetCurrentSelectionAddress(xlApp);
                try
                {
                    createRange = ResolveTargetRange(xlApp, rangeAddress, false);
                    if (createRange == null)
                    {
                        return new JObject { ["success"] = false, ["message"] = "无效的选区地址" }.ToString(Formatting.None);
                    }

                    // Selection moves to the target before the reflective call; the inner finally
                    // moves it back.
                    createRange.Select();

                    // Looked up before the undo token is ensured, so a missing method returns
                    // without opening or snapshotting anything.
                    MethodInfo method = typeof(RandomModelTool).GetMethod(
                        "CreateRandomData",
                        BindingFlags.Static | BindingFlags.NonPublic);
                    if (method == null)
                    {
                        return new JObject { ["success"] = false, ["message"] = "未找到 CreateRandomData" }.ToString(Formatting.None);
                    }

                    EnsureUndoToken();
                    // GetRandomDataOutputRange gets the same quantity text and field list that the
                    // invoked method receives.
                    SnapshotTargetRange(RandomModelTool.GetRandomDataOutputRange(
                        quantity.ToString(),
                        fields), false, false);
                    tokenCreated = true;

                    // Arguments bind by position to CreateRandomData's parameters: quantity as a
                    // string, the field list, then gender.
                    method.Invoke(null, new object[] { quantity.ToString(), fields, gender });
                    UnDoPack.Commit("撤销 生成随机数据 的操作");
                    return new JObject
                    {
                        ["success"] = true,
                        ["message"] = string.Format("随机数据生成成功！共生成 {0} 条数据", quantity)
                    }.ToString(Formatting.None);
                }
                finally
                {
                    // Runs on every exit from the inner try, including the early returns and
                    // exceptions, and before the outer catch commits anything. A failure to
                    // reselect is logged and swallowed, so it cannot replace the command's own
                    // result.
                    if (!string.IsNullOrWhiteSpace(originalSelectionAddress))
                    {
                        Excel.Range restoreRange = null;
                        try
                        {
                            restoreRange = ExcelRangeHelper.GetRangeFromAddress(xlApp, originalSelectionAddress);
                            restoreRange?.Select();
                        }
                        catch (Exception restoreEx)
                        {
                            LogHelper.Error("恢复随机表格原选区失败: " + restoreEx.Message, restoreEx);
                        }
                        finally
                        {
                            if (restoreRange != null) ReleaseComObject(restoreRange);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (tokenCreated)
                {
                    // As with the other generators, the commit happens only when a snapshot was
                    // taken.
                    UnDoPack.Commit("撤销 未完成的生成随机数据 操作");
                }
                return new JObject { ["success"] = false, ["message"] = ex.Message }.ToString(Formatting.None);
            }
            finally
            {
                // createRange is released after the selection restore, on every path.
                if (createRange != null) ReleaseComObject(createRange);
            }
        }

        /// <summary>
        /// Presets over RandomPersonDataGenerateExecute with fixed field lists. Gender is 0 unless
        /// the name says Male (1) or Female (2).
        /// </summary>
        public static string RandomPersonDataBasicExecute(int quantity = 10, string rangeAddress = null)
        {
            return RandomPersonDataGenerateExecute(quantity, "[\"身份证\",\"姓名\",\"手机号\"]", 0, rangeAddress);
        }

        public static string RandomPersonDataContactExecute(int quantity = 10, string rangeAddress = null)
        {
            return RandomPersonDataGenerateExecute(quantity, "[\"姓名\",\"手机号\",\"邮箱\"]", 0, rangeAddress);
        }

        public static string RandomPersonDataMaleExecute(int quantity = 10, string rangeAddress = null)
        {
            return RandomPersonDataGenerateExecute(quantity, "[\"身份证\",\"姓名\",\"手机号\"]", 1, rangeAddress);
        }

        public static string RandomPersonDataFemaleExecute(int quantity = 10, string rangeAddress = null)
        {
            return RandomPersonDataGenerateExecute(quantity, "[\"身份证\",\"姓名\",\"手机号\"]", 2, rangeAddress);
        }

        public static string RandomPersonDataExtendedExecute(int quantity = 10, string rangeAddress = null)
        {
            return RandomPersonDataGenerateExecute(
                quantity,
                "[\"身份证\",\"姓名\",\"手机号\",\"邮箱\",\"地址\"]",
                0,
                rangeAddress);
        }

        public static string RandomPersonDataIdNameExecute(int quantity = 10, string rangeAddress = null)
        {
            return RandomPersonDataGenerateExecute(quantity, "[\"身份证\",\"姓名\"]", 0, rangeAddress);
        }

        public static string RandomPersonDataNameEmailExecute(int quantity = 10, string rangeAddress = null)
        {
            return RandomPersonDataGenerateExecute(quantity, "[\"姓名\",\"邮箱\"]", 0, rangeAddress);
        }

        public static string RandomPersonDataMaleExtendedExecute(int quantity = 10, string rangeAddress = null)
        {
            return RandomPersonDataGenerateExecute(
                quantity,
                "[\"身份证\",\"姓名\",\"手机号\",\"邮箱\",\"地址\"]",
                1,
                rangeAddress);
        }

        public static string RandomPersonDataFemaleExtendedExecute(int quantity = 10, string rangeAddress = null)
        {
            return RandomPersonDataGenerateExecute(
                quantity,
                "[\"身份证\",\"姓名\",\"手机号\",\"邮箱\",\"地址\"]",
                2,
                rangeAddress);
        }

        /// <summary>
        /// Numbered presets fix quantity: 20 here, and 10, 20 or 50 in the ones further down.
        /// </summary>
        public static string RandomPersonDataBasic20Execute(string rangeAddress = null)
        {
            return RandomPersonDataGenerateExecute(20, "[\"身份证\",\"姓名\",\"手机号\"]", 0, rangeAddress);
        }

        /// <summary>
        /// Presets over RandomTableGenerateByColumnsExecute with fixed column lists. Here gender is
        /// left to the caller; the Male and Female variants fix it at 1 and 2.
        /// </summary>
        public static string RandomTableGenerateNamePhoneExecute(int quantity = 20, int gender = 0)
        {
            return RandomTableGenerateByColumnsExecute("[\"姓名\",\"手机号\"]", quantity, gender);
        }

        public static string RandomTableGenerateIdentityProfileExecute(int quantity = 20, int gender = 0)
        {
            return RandomTableGenerateByColumnsExecute("[\"姓名\",\"身份证\",\"手机号\"]", quantity, gender);
        }

        public static string RandomTableGenerateNameEmailAddressExecute(int quantity = 20, int gender = 0)
        {
            return RandomTableGenerateByColumnsExecute("[\"姓名\",\"邮箱\",\"地址\"]", quantity, gender);
        }

        public static string RandomTableGenerateMaleNamePhoneExecute(int quantity = 20)
        {
            return RandomTableGenerateByColumnsExecute("[\"姓名\",\"手机号\"]", quantity, 1);
        }

        public static string RandomTableGenerateFemaleNamePhoneExecute(int quantity = 20)
        {
            return RandomTableGenerateByColumnsExecute("[\"姓名\",\"手机号\"]", quantity, 2);
        }

        public static string RandomPersonDataBasic10Execute(string rangeAddress = null)
        {
            return RandomPersonDataGenerateExecute(10, "[\"身份证\",\"姓名\",\"手机号\"]", 0, rangeAddress);
        }

        public static string RandomPersonDataBasic50Execute(string rangeAddress = null)
        {
            return RandomPersonDataGenerateExecute(50, "[\"身份证\",\"姓名\",\"手机号\"]", 0, rangeAddress);
        }

        public static string RandomPersonDataMale20Execute(string rangeAddress = null)
        {
            return RandomPersonDataGenerateExecute(20, "[\"身份证\",\"姓名\",\"手机号\"]", 1, rangeAddress);
        }

        public static string RandomPersonDataFemale20Execute(string rangeAddress = null)
        {
            return RandomPersonDataGenerateExecute(20, "[\"身份证\",\"姓名\",\"手机号\"]", 2, rangeAddress);
        }

        public static string RandomPersonDataContact50Execute(string rangeAddress = null)
        {
            return RandomPersonDataGenerateExecute(50, "[\"姓名\",\"手机号\",\"邮箱\"]", 0, rangeAddress);
        }

        /// <summary>
        /// The 100 variants fix quantity at 100 and otherwise match the column presets above.
        /// </summary>
        public static string RandomTableGenerateNamePhone100Execute(int gender = 0)
        {
            return RandomTableGenerateByColumnsExecute("[\"姓名\",\"手机号\"]", 100, gender);
        }

        public static string RandomTableGenerateIdentityProfile100Execute(int gender = 0)
        {
            return RandomTableGenerateByColumnsExecute("[\"姓名\",\"身份证\",\"手机号\"]", 100, gender);
        }

        public static string RandomTableGenerateNameEmailAddress100Execute(int gender = 0)
        {
            return RandomTableGenerateByColumnsExecute("[\"姓名\",\"邮箱\",\"地址\"]", 100, gender);
        }

        /// <summary>
        /// Male fixes gender at 1 and the next one, Female, fixes it at 2, both with the identity
        /// column set.
        /// </summary>
        public static string RandomTableGenerateMaleIdentityProfile100Execute()
        {
            return RandomTableGenerateByColumnsExecute("[\"姓名\",\"身份证\",\"手机号\"]", 100, 1);
        }

        public static string RandomTableGenerateFemaleIdentityProfile100Execute()
        {
            return RandomTableGenerateByColumnsExecute("[\"姓名\",\"身份证\",\"手机号\"]", 100, 2);
        }
    }
}
