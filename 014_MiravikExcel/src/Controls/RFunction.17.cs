/*
 * Answers workbook and worksheet navigation queries as compact JSON strings with a success flag
 * and a message. Every public method first calls TryGetNavigatorData, which parses the JSON
 * returned by WorkbookNavigatorGetWorkbooksExecute into a workbooks array plus the current
 * workbook and worksheet ids. When that step fails, its error is returned as a failure object. The
 * methods then match workbooks and worksheets by id or name with ordinal, case-insensitive
 * comparison, take the first match and skip array items that are not objects. Each public call
 * fetches and parses the navigator data again, so no parsed data is kept between calls here.
 */
using Miravik.Common;
using Miravik.Excel;
using Miravik.Mix;
using Miravik.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Windows.Forms;

namespace Miravik.Excel.Controls
{
    public static partial class RFunction
    {
        /// <summary>
        /// Resolves a worksheet name inside the current workbook to its id, then delegates to
        /// WorkbookNavigatorActivateWorksheetExecute and returns its string unchanged; each earlier
        /// failure returns its own failure object instead.
        /// </summary>
        public static string WorkbookNavigatorActivateWorksheetInCurrentWorkbookByNameExecute(string worksheetName)
        {
            // Blank or whitespace-only names are rejected before any navigator data is read.
            if (string.IsNullOrWhiteSpace(worksheetName))
            {
                return new JObject
                {
                    ["success"] = false,
                    ["message"] = "worksheetName不能为空"
                }.ToString(Formatting.None);
            }

            JArray workbooks;
            string currentWorkbookId;
            string currentWorksheetId;
            string error;
            if (!TryGetNavigatorData(out workbooks, out currentWorkbookId, out currentWorksheetId, out error))
            {
                return new JObject
                {
                    ["success"] = false,
                    ["message"] = error
                }.ToString(Formatting.None);
            }

            // Without this check, an empty current id would equal the empty string that the loop
            // below uses for a missing id, so a workbook without an id could be taken as the
            // current one.
            if (string.IsNullOrWhiteSpace(currentWorkbookId))
            {
                return new JObject
                {
                    ["success"] = false,
                    ["message"] = "未找到当前工作簿ID"
                }.ToString(Formatting.None);
            }

            JObject currentWorkbook = null;
            // Linear scan for the first workbook whose id equals the current id ignoring case; for
            // example "wb-1" matches "WB-1".
            for (int i = 0; i < workbooks.Count; i++)
            {
                JObject item = workbooks[i] as JObject;
                if (item == null)
                    continue;

                string id = item["id"]?.ToString() ?? "";
                if (string.Equals(id, currentWorkbookId, StringComparison.OrdinalIgnoreCase))
                {
                    currentWorkbook = item;
                    break;
                }
            }

            // Reached when no object entry has the current id, including when the workbooks array
            // is empty.
            if (currentWorkbook == null)
            {
                return new JObject
                {
                    ["success"] = false,
                    ["message"] = "未找到当前工作簿信息"
                }.ToString(Formatting.None);
            }

            // Only the current workbook's sheets are searched, so a sheet with this name in
            // another workbook is not found here.
            string worksheetId = FindWorksheetIdByName(currentWorkbook, worksheetName);
            if (string.IsNullOrWhiteSpace(worksheetId))
            {
                return new JObject
                {
                    ["success"] = false,
                    ["message"] = "当前工作簿未找到工作表：" + worksheetName
                }.ToString(Formatting.None);
            }

            return WorkbookNavigatorActivateWorksheetExecute(currentWorkbookId, worksheetId);
        }




        /// <summary>
        /// Fetches and parses the navigator JSON. The outs are reset to empty values first, so
        /// callers get an empty array and empty strings on every failure path.
        /// </summary>
        private static bool TryGetNavigatorData(out JArray workbooks, out string currentWorkbookId, out string currentWorksheetId, out string error)
        {
            workbooks = new JArray();
            currentWorkbookId = "";
            currentWorksheetId = "";
            error = "";

            try
            {
                string json = WorkbookNavigatorGetWorkbooksExecute();
                // A JSON array or scalar parses without an exception but is not a JObject, so it
                // is reported as a format error rather than caught.
                JObject root = JToken.Parse(json) as JObject;
                if (root == null)
                {
                    error = "工作簿导航数据格式错误";
                    return false;
                }

                // The root's success field decides the outcome; when it is false, the root's
                // message, or a fixed fallback text when that is absent, becomes the error.
                bool success = ReadJsonBool(root["success"], false);
                if (!success)
                {
                    error = root["message"]?.ToString() ?? "获取工作簿导航数据失败";
                    return false;
                }

                // A missing or non-array workbooks value becomes an empty array, so callers go on
                // to report "not found" rather than failing here.
                workbooks = root["workbooks"] as JArray ?? new JArray();
                currentWorkbookId = root["currentWorkbookId"]?.ToString() ?? "";
                currentWorksheetId = root["currentWorksheetId"]?.ToString() ?? "";
                return true;
            }
            catch (Exception ex)
            {
                // Every exception ends up here, from the fetch itself as well as from malformed
                // JSON, and its message becomes the error, so nothing propagates to the caller.
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Returns the first workbook object whose name matches ignoring case, or null. With two
        /// workbooks whose names differ only in case, the earlier one in the array wins.
        /// </summary>
        private static JObject FindWorkbookByName(JArray workbooks, string workbookName)
        {
            for (int i = 0; i < workbooks.Count; i++)
            {
                JObject item = workbooks[i] as JObject;
                if (item == null)
                    continue;

                string name = item["name"]?.ToString() ?? "";
                if (string.Equals(name, workbookName, StringComparison.OrdinalIgnoreCase))
                    return item;
            }
            return null;
        }

        /// <summary>
        /// Returns "" both when no workbook matches and when the match has no id, so callers cannot
        /// tell these two cases apart.
        /// </summary>
        private static string FindWorkbookIdByName(JArray workbooks, string workbookName)
        {
            JObject item = FindWorkbookByName(workbooks, workbookName);
            return item?["id"]?.ToString() ?? "";
        }

        /// <summary>
        /// Returns the id of the first sheet whose name matches ignoring case. It returns "" when
        /// the workbook is null, has no worksheets array or has no match. If that first matching
        /// sheet lacks an id, "" is returned without trying later sheets.
        /// </summary>
        private static string FindWorksheetIdByName(JObject workbook, string worksheetName)
        {
            JArray worksheets = workbook?["worksheets"] as JArray;
            if (worksheets == null) return "";

            for (int i = 0; i < worksheets.Count; i++)
            {
                JObject item = worksheets[i] as JObject;
                if (item == null)
                    continue;

                string name = item["name"]?.ToString() ?? "";
                if (string.Equals(name, worksheetName, StringComparison.OrdinalIgnoreCase))
                    return item["id"]?.ToString() ?? "";
            }
            return "";
        }






        /// <summary>
        /// Returns the whole current workbook object, as found in the navigator data, under the
        /// workbook key.
        /// </summary>
        public static string WorkbookNavigatorGetCurrentWorkbookInfoExecute()
        {
            JArray workbooks;
            string currentWorkbookId;
            string currentWorksheetId;
            string error;
            if (!TryGetNavigatorData(out workbooks, out currentWorkbookId, out currentWorksheetId, out error))
            {
                return new JObject
                {
                    ["success"] = false,
                    ["message"] = error
                }.ToString(Formatting.None);
            }

            // There is no blank check on the current id in this method, so an empty current id
            // matches the first workbook whose id is missing or empty.
            JObject currentWorkbook = null;
            for (int i = 0; i < workbooks.Count; i++)
            {
                JObject item = workbooks[i] as JObject;
                if (item == null)
                    continue;

                string id = item["id"]?.ToString() ?? "";
                if (string.Equals(id, currentWorkbookId, StringComparison.OrdinalIgnoreCase))
                {
                    currentWorkbook = item;
                    break;
                }
            }

            if (currentWorkbook == null)
            {
                return new JObject
                {
                    ["success"] = false,
                    ["message"] = "未找到当前工作簿信息"
                }.ToString(Formatting.None);
            }

            return new JObject
            {
                ["success"] = true,
                ["workbook"] = currentWorkbook,
                ["message"] = "获取成功"
            }.ToString(Formatting.None);
        }

        /// <summary>
        /// Finds the current workbook by the current workbook id, then the current worksheet inside
        /// it by the current worksheet id.
        /// </summary>
        public static string WorkbookNavigatorGetCurrentWorksheetInfoExecute()
        {
            JArray workbooks;
            string currentWorkbookId;
            string currentWorksheetId;
            string error;
            if (!TryGetNavigatorData(out workbooks, out currentWorkbookId, out currentWorksheetId, out error))
            {
                return new JObject
                {
                    ["success"] = false,
                    ["message"] = error
                }.ToString(Formatting.None);
            }

            JObject currentWorkbook = null;
            for (int i = 0; i < workbooks.Count; i++)
            {
                JObject item = workbooks[i] as JObject;
                if (item == null)
                    continue;

                string id = item["id"]?.ToString() ?? "";
                if (string.Equals(id, currentWorkbookId, StringComparison.OrdinalIgnoreCase))
                {
                    currentWorkbook = item;
                    break;
                }
            }

            if (currentWorkbook == null)
            {
                return new JObject
                {
                    ["success"] = false,
                    ["message"] = "未找到当前工作簿信息"
                }.ToString(Formatting.None);
            }

            // A missing or non-array worksheets value gives an empty loop, which leads to the
            // worksheet-not-found failure.
            JArray worksheets = currentWorkbook["worksheets"] as JArray ?? new JArray();
            JObject currentWorksheet = null;
            for (int i = 0; i < worksheets.Count; i++)
            {
                JObject item = worksheets[i] as JObject;
                if (item == null)
                    continue;

                string id = item["id"]?.ToString() ?? "";
                if (string.Equals(id, currentWorksheetId, StringComparison.OrdinalIgnoreCase))
                {
                    currentWorksheet = item;
                    break;
                }
            }

            // Reached when the current worksheet id matches no sheet object of the current
            // workbook, for example when it belongs to a different workbook.
            if (currentWorksheet == null)
            {
                return new JObject
                {
                    ["success"] = false,
                    ["message"] = "未找到当前工作表信息"
                }.ToString(Formatting.None);
            }

            // workbookId is taken from the navigator data's current id, not from the found
            // workbook object.
            return new JObject
            {
                ["success"] = true,
                ["workbookId"] = currentWorkbookId,
                ["worksheet"] = currentWorksheet,
                ["message"] = "获取成功"
            }.ToString(Formatting.None);
        }

        /// <summary>
        /// Resolves a workbook name to its id. The response echoes the name as passed in, so
        /// "budget.xlsx" comes back as typed even when the workbook is stored as "Budget.xlsx".
        /// </summary>
        public static string WorkbookNavigatorGetWorkbookIdByNameExecute(string workbookName)
        {
            if (string.IsNullOrWhiteSpace(workbookName))
            {
                return new JObject
                {
                    ["success"] = false,
                    ["message"] = "workbookName不能为空"
                }.ToString(Formatting.None);
            }

            JArray workbooks;
            string currentWorkbookId;
            string currentWorksheetId;
            string error;
            if (!TryGetNavigatorData(out workbooks, out currentWorkbookId, out currentWorksheetId, out error))
            {
                return new JObject
                {
                    ["success"] = false,
                    ["message"] = error
                }.ToString(Formatting.None);
            }

            string workbookId = FindWorkbookIdByName(workbooks, workbookName);
            // A matching workbook that has no id is reported here as not found, because
            // FindWorkbookIdByName returns "" in both cases.
            if (string.IsNullOrWhiteSpace(workbookId))
            {
                return new JObject
                {
                    ["success"] = false,
                    ["message"] = "未找到工作簿：" + workbookName
                }.ToString(Formatting.None);
            }

            return new JObject
            {
                ["success"] = true,
                ["workbookId"] = workbookId,
                ["workbookName"] = workbookName,
                ["message"] = "获取成功"
            }.ToString(Formatting.None);
        }

        /// <summary>
        /// Both names must be non-blank. The workbook is resolved by name first, and the sheet is
        /// then searched only inside that workbook.
        /// </summary>
        public static string WorkbookNavigatorGetWorksheetIdByNameExecute(string workbookName, string worksheetName)
        {
            if (string.IsNullOrWhiteSpace(workbookName))
            {
                return new JObject
                {
                    ["success"] = false,
                    ["message"] = "workbookName不能为空"
                }.ToString(Formatting.None);
            }
            if (string.IsNullOrWhiteSpace(worksheetName))
            {
                return new JObject
                {
                    ["success"] = false,
                    ["message"] = "worksheetName不能为空"
                }.ToString(Formatting.None);
            }

            JArray workbooks;
            string currentWorkbookId;
            string currentWorksheetId;
            string error;
            if (!TryGetNavigatorData(out workbooks, out currentWorkbookId, out currentWorksheetId, out error))
            {
                return new JObject
                {
                    ["success"] = false,
                    ["message"] = error
                }.ToString(Formatting.None);
            }

            JObject workbook = FindWorkbookByName(workbooks, workbookName);
            if (workbook == null)
            {
                return new JObject
                {
                    ["success"] = false,
                    ["message"] = "未找到工作簿：" + workbookName
                }.ToString(Formatting.None);
            }

            string worksheetId = FindWorksheetIdByName(workbook, worksheetName);
            if (string.IsNullOrWhiteSpace(worksheetId))
            {
                return new JObject
                {
                    ["success"] = false,
                    ["message"] = "未找到工作表：" + worksheetName
                }.ToString(Formatting.None);
            }

            // workbookId falls back to "" when the matched workbook has no id; worksheetId cannot
            // be blank here after the check above.
            return new JObject
            {
                ["success"] = true,
                ["workbookId"] = workbook["id"]?.ToString() ?? "",
                ["worksheetId"] = worksheetId,
                ["worksheetName"] = worksheetName,
                ["message"] = "获取成功"
            }.ToString(Formatting.None);
        }

        /// <summary>
        /// Returns the current workbook's worksheets token together with the current workbook id.
        /// </summary>
        public static string WorkbookNavigatorListCurrentWorkbookWorksheetsExecute()
        {
            JArray workbooks;
            string currentWorkbookId;
            string currentWorksheetId;
            string error;
            if (!TryGetNavigatorData(out workbooks, out currentWorkbookId, out currentWorksheetId, out error))
            {
                return new JObject
                {
                    ["success"] = false,
                    ["message"] = error
                }.ToString(Formatting.None);
            }

            JObject currentWorkbook = null;
            for (int i = 0; i < workbooks.Count; i++)
            {
                JObject item = workbooks[i] as JObject;
                if (item == null)
                    continue;

                string id = item["id"]?.ToString() ?? "";
                if (string.Equals(id, currentWorkbookId, StringComparison.OrdinalIgnoreCase))
                {
                    currentWorkbook = item;
                    break;
                }
            }

            if (currentWorkbook == null)
            {
                return new JObject
                {
                    ["success"] = false,
                    ["message"] = "未找到当前工作簿信息"
                }.ToString(Formatting.None);
            }

            // The worksheets token is passed on as found. Only a missing key becomes an empty
            // array, whereas the other methods cast with as JArray and drop non-array values.
            return new JObject
            {
                ["success"] = true,
                ["workbookId"] = currentWorkbookId,
                ["worksheets"] = currentWorkbook["worksheets"] ?? new JArray(),
                ["message"] = "获取成功"
            }.ToString(Formatting.None);
        }

        /// <summary>
        /// Lists the id and name of each workbook whose name contains the trimmed keyword, ignoring
        /// case. A null, empty or whitespace keyword lists every object entry.
        /// </summary>
        public static string WorkbookNavigatorSearchWorkbooksExecute(string keyword = "")
        {
            JArray workbooks;
            string currentWorkbookId;
            string currentWorksheetId;
            string error;
            if (!TryGetNavigatorData(out workbooks, out currentWorkbookId, out currentWorksheetId, out error))
            {
                return new JObject
                {
                    ["success"] = false,
                    ["message"] = error
                }.ToString(Formatting.None);
            }

            // Because of the trimming, " sal " searches for "sal" and matches "Sales".
            string key = (keyword ?? "").Trim();
            JArray result = new JArray();
            for (int i = 0; i < workbooks.Count; i++)
            {
                JObject item = workbooks[i] as JObject;
                if (item == null)
                    continue;

                string name = item["name"]?.ToString() ?? "";
                // This is a substring test, not a prefix test: "port" matches both "Report" and
                // "Portfolio". Each result is a new object holding only id and name.
                if (string.IsNullOrWhiteSpace(key) || name.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    result.Add(new JObject
                    {
                        ["id"] = item["id"]?.ToString() ?? "",
                        ["name"] = name
                    });
                }
            }

            return new JObject
            {
                ["success"] = true,
                ["workbooks"] = result,
                ["count"] = result.Count,
                ["message"] = "获取成功"
            }.ToString(Formatting.None);
        }

        /// <summary>
        /// Flattens the matching sheets of all workbooks, or of the named workbooks only, into
        /// records that carry both the workbook and the sheet ids and names.
        /// </summary>
        public static string WorkbookNavigatorSearchWorksheetsExecute(string keyword = "", string workbookName = "")
        {
            JArray workbooks;
            string currentWorkbookId;
            string currentWorksheetId;
            string error;
            if (!TryGetNavigatorData(out workbooks, out currentWorkbookId, out currentWorksheetId, out error))
            {
                return new JObject
                {
                    ["success"] = false,
                    ["message"] = error
                }.ToString(Formatting.None);
            }

            string key = (keyword ?? "").Trim();
            JArray result = new JArray();

            for (int i = 0; i < workbooks.Count; i++)
            {
                JObject book = workbooks[i] as JObject;
                if (book == null)
                    continue;

                string bookName = book["name"]?.ToString() ?? "";
                // The workbook filter is an exact case-insensitive name match that is not trimmed
                // and is not a substring test; a blank filter means all workbooks. If several
                // workbooks share the name ignoring case, sheets from each are included, whereas
                // FindWorkbookByName stops at the first.
                if (!string.IsNullOrWhiteSpace(workbookName))
                {
                    if (!string.Equals(bookName, workbookName, StringComparison.OrdinalIgnoreCase))
                        continue;
                }

                JArray worksheets = book["worksheets"] as JArray ?? new JArray();
                for (int j = 0; j < worksheets.Count; j++)
                {
                    JObject sheet = worksheets[j] as JObject;
                    if (sheet == null)
                        continue;

                    string sheetName = sheet["name"]?.ToString() ?? "";
                    // Uses the same trimmed, case-insensitive substring rule as the workbook
                    // search; a blank keyword keeps every sheet object.
                    if (string.IsNullOrWhiteSpace(key) || sheetName.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        result.Add(new JObject
                        {
                            ["workbookId"] = book["id"]?.ToString() ?? "",
                            ["workbookName"] = bookName,
                            ["worksheetId"] = sheet["id"]?.ToString() ?? "",
                            ["worksheetName"] = sheetName
                        });
                    }
                }
            }

            // count is the number of flattened records, so the same sheet name in two workbooks
            // counts twice.
            return new JObject
            {
                ["success"] = true,
                ["worksheets"] = result,
                ["count"] = result.Count,
                ["message"] = "获取成功"
            }.ToString(Formatting.None);
        }

        /// <summary>
        /// Returns the names in array order. Non-object entries are skipped, but a workbook without
        /// a name contributes "", and count includes such entries.
        /// </summary>
        public static string WorkbookNavigatorGetWorkbookNamesExecute()
        {
            JArray workbooks;
            string currentWorkbookId;
            string currentWorksheetId;
            string error;
            if (!TryGetNavigatorData(out workbooks, out currentWorkbookId, out currentWorksheetId, out error))
            {
                return new JObject
                {
                    ["success"] = false,
                    ["message"] = error
                }.ToString(Formatting.None);
            }

            JArray names = new JArray();
            for (int i = 0; i < workbooks.Count; i++)
            {
                JObject item = workbooks[i] as JObject;
                if (item == null)
                    continue;
                names.Add(item["name"]?.ToString() ?? "");
            }

            return new JObject
            {
                ["success"] = true,
                ["names"] = names,
                ["count"] = names.Count,
                ["message"] = "获取成功"
            }.ToString(Formatting.None);
        }

        /// <summary>
        /// Uses the same current-workbook lookup by id as the other current-workbook methods, then
        /// collects the sheet names in order.
        /// </summary>
        public static string WorkbookNavigatorGetWorksheetNamesInCurrentWorkbookExecute()
        {
            JArray workbooks;
            string currentWorkbookId;
            string currentWorksheetId;
            string error;
            if (!TryGetNavigatorData(out workbooks, out currentWorkbookId, out currentWorksheetId, out error))
            {
                return new JObject
                {
                    ["success"] = false,
                    ["message"] = error
                }.ToString(Formatting.None);
            }

            JObject currentWorkbook = null;
            for (int i = 0; i < workbooks.Count; i++)
            {
                JObject item = workbooks[i] as JObject;
                if (item == null)
                    continue;

                string id = item["id"]?.ToString() ?? "";
                if (string.Equals(id, currentWorkbookId, StringComparison.OrdinalIgnoreCase))
                {
                    currentWorkbook = item;
                    break;
                }
            }

            if (currentWorkbook == null)
            {
                return new JObject
                {
                    ["success"] = false,
                    ["message"] = "未找到当前工作簿信息"
                }.ToString(Formatting.None);
            }

            JArray names = new JArray();
            // A missing or non-array worksheets value yields an empty names list with count 0, and
            // the result still reports success.
            JArray worksheets = currentWorkbook["worksheets"] as JArray ?? new JArray();
            for (int i = 0; i < worksheets.Count; i++)
            {
                JObject item = worksheets[i] as JObject;
                if (item == null)
                    continue;
                names.Add(item["name"]?.ToString() ?? "");
            }

            return new JObject
            {
                ["success"] = true,
                ["workbookId"] = currentWorkbookId,
                ["names"] = names,
                ["count"] = names.Count,
                ["message"] = "获取成功"
            }.ToString(Formatting.None);
        }

        /// <summary>
        /// Looks up the workbook by name, taking the first case-insensitive match, and lists its
        /// sheet names in order; a sheet without a name contributes "".
        /// </summary>
        public static string WorkbookNavigatorGetWorksheetNamesByWorkbookNameExecute(string workbookName)
        {
            if (string.IsNullOrWhiteSpace(workbookName))
            {
                return new JObject
                {
                    ["success"] = false,
                    ["message"] = "workbookName不能为空"
                }.ToString(Formatting.None);
            }

            JArray workbooks;
            string currentWorkbookId;
            string currentWorksheetId;
            string error;
            if (!TryGetNavigatorData(out workbooks, out currentWorkbookId, out currentWorksheetId, out error))
            {
                return new JObject
                {
                    ["success"] = false,
                    ["message"] = error
                }.ToString(Formatting.None);
            }

            JObject workbook = FindWorkbookByName(workbooks, workbookName);
            if (workbook == null)
            {
                return new JObject
                {
                    ["success"] = false,
                    ["message"] = "未找到工作簿：" + workbookName
                }.ToString(Formatting.None);
            }

            JArray names = new JArray();
            JArray worksheets = workbook["worksheets"] as JArray ?? new JArray();
            for (int i = 0; i < worksheets.Count; i++)
            {
                JObject item = worksheets[i] as JObject;
                if (item == null)
                    continue;
                names.Add(item["name"]?.ToString() ?? "");
            }

            // workbookName here is the stored name, not the argument, so a call with "budget.xlsx"
            // reports "Budget.xlsx" if that is how the workbook is stored.
            return new JObject
            {
                ["success"] = true,
                ["workbookId"] = workbook["id"]?.ToString() ?? "",
                ["workbookName"] = workbook["name"]?.ToString() ?? "",
                ["names"] = names,
                ["count"] = names.Count,
                ["message"] = "获取成功"
            }.ToString(Formatting.None);
        }

    }

}
