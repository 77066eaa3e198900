/*
 * Builds the web-view panel that generates random test data into the active Excel sheet, and
 * handles its three commands: a person list, a template table and a table built from chosen
 * columns. Each command returns null to the web page at once and does its work on a thread-pool
 * thread. The write itself runs on the Excel STA dispatcher thread in a fixed order: work out the
 * target range, snapshot it for undo, write, then commit the undo step. The outcome goes back to
 * the page as a response message and is also shown in a message box. The person-list path parses
 * its own payload, checks the size against the sheet bounds, writes a header row plus the
 * generated rows as text, and then applies table styling.
 */
using Miravik.Common;
using Miravik.Mix;
using Miravik.Mix.Common;
using Miravik.Mix.Controls;
using Microsoft.Office.Interop.Excel;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Miravik.Excel.Controls
{
    public static class RandomModelTool
    {
        /// <summary>
        /// Only used in a log line when the requested row count is larger than this; it never
        /// limits generation.
        /// </summary>
        private const int MaxRandomDataRows = 5000;
        /// <summary>
        /// ParseRandomDataPayload throws when more distinct fields than this are requested, while
        /// ValidateRandomDataSize only logs when it is exceeded.
        /// </summary>
        private const int MaxRandomDataColumns = 10;
        /// <summary>
        /// Upper bound on the length of the raw comma-separated "data" string, checked before it is
        /// split.
        /// </summary>
        private const int MaxRandomDataPayloadLength = 2048;

        /// <summary>
        /// Returns the panel for the random-data page and starts the background load of model data
        /// before the web view is created. Every action is answered asynchronously through
        /// SendSafeMessage, not through the handler's return value.
        /// </summary>
        public static UserControl RandomDataUserControl()
        {
            // The page is loaded from a local HTML file beside the add-in binaries, turned into a
            // file URI.
            string dataPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ExcelHtml", "RandomDataWebV3.html");
            string uri = new Uri(dataPath).AbsoluteUri;
            RandomModelDataLoader.StartBackgroundLoad();

            WebViewUserControl form = new WebViewUserControl(uri);

            // Each case hands its work to Task.Run and returns null straight away, so this outer
            // catch only sees exceptions raised while dispatching, not errors from the generation
            // itself.
            form.RegisterHandler(async (action, payload, id) =>
            {
                try
                {
                    switch (action)
                    {
                        case "RandomData":
                            // Parsing runs on the pool thread; only the Excel work is marshalled
                            // to the STA thread by RunOnExcelSta.
                            Task.Run(() =>
                            {
                                try
                                {
                                    // A parse failure jumps to the outer catch below, before any
                                    // undo snapshot exists, so nothing needs committing.
                                    ParseRandomDataPayload(payload, out string inputText, out var newOrder, out int gender);
                                    RunOnExcelSta(() =>
                                    {
                                        bool writeSucceeded = false;
                                        try
                                        {
                                            // The target range is computed and snapshotted before
                                            // anything is written, so the undo step covers exactly
                                            // the cells CreateRandomData will overwrite. If the
                                            // snapshot fails, the flag stays false and no undo
                                            // step is committed.
                                            SnapshotOutputRange(GetRandomDataOutputRange(inputText, newOrder));
                                            writeSucceeded = true;
                                            // Once the snapshot exists, any later failure still
                                            // commits the undo step, so a partial write can be
                                            // reverted.
                                            CreateRandomData(inputText, newOrder, gender);
                                            UnDoPack.Commit("撤销 生成随机数据 的操作");
                                            LogHelper.Info($"生成随机数据完成");
                                            form.SendSafeMessage("RandomDataResponse", new z<bool, string>(true, "随机数据生成成功！共生成 " + inputText + " 条数据"));
                                            InfoBox.ShowInfo("随机数据生成成功！共生成 " + inputText + " 条数据");
                                        }
                                        catch (Exception ex)
                                        {
                                            // Only true after a successful snapshot. When it is
                                            // false, SnapshotOutputRange has already aborted its
                                            // own undo session.
                                            if (writeSucceeded)
                                                UnDoPack.Commit("撤销 未完成的生成随机数据 操作");
                                            LogHelper.Error($"生成随机数据异常：{ex.Message}", ex);
                                            form.SendSafeMessage("RandomDataResponse", new z<bool, string>(false, ex.Message));
                                            InfoBox.ShowError("随机数据生成失败：" + ex.Message);
                                        }
                                    });
                                }
                                catch (Exception ex)
                                {
                                    LogHelper.Error($"生成随机数据异常：{ex.Message}", ex);
                                    // This catch runs on the pool thread, so the reply and the
                                    // error box are marshalled onto the control's UI thread
                                    // through Invoke. A failure there is only logged.
                                    try { form.Invoke((Action)(() => {
                                        form.SendSafeMessage("RandomDataResponse", new z<bool, string>(false, ex.Message));
                                        InfoBox.ShowError("随机数据生成失败：" + ex.Message);
                                    })); }
                                    catch (Exception sendEx) { LogHelper.Error($"发送错误消息失败：{sendEx.Message}", sendEx); }
                                }
                            });
                            return null;
                        case "GenerateRandomTable":
                            // 按模版生成表格
                            Task.Run(() =>
                            {
                                try
                                {
                                    // tableId defaults to -1 and quantity to 100 when the key is
                                    // missing or is not an integer.
                                    int tableId = ReadPayloadInt(payload, "tableId", -1);
                                    int quantity = ReadPayloadInt(payload, "quantity", 100);
                                    RunOnExcelSta(() =>
                                    {
                                        bool writeSucceeded = false;
                                        try
                                        {
                                            // Uses the same snapshot-then-write sequence as the
                                            // person list, with the range supplied by
                                            // RandomTableGenerator for the template and row count.
                                            SnapshotOutputRange(RandomTableGenerator.GetTemplateOutputRange(tableId, quantity));
                                            writeSucceeded = true;
                                            RandomTableGenerator.GenerateTable(tableId, quantity);
                                            UnDoPack.Commit("撤销 生成随机表格 的操作");
                                            LogHelper.Info($"生成随机表格完成，表格ID：{tableId}");
                                            form.SendSafeMessage("RandomTableResponse", new eg<bool, int, string>(true, tableId, $"表格生成成功！共生成 {quantity} 条数据"));
                                            InfoBox.ShowInfo($"表格生成成功！共生成 {quantity} 条数据");
                                        }
                                        catch (Exception ex)
                                        {
                                            if (writeSucceeded)
                                                UnDoPack.Commit("撤销 未完成的生成随机表格 操作");
                                            LogHelper.Error($"生成随机表格异常：{ex.Message}", ex);
                                            form.SendSafeMessage("RandomTableResponse", new eg<bool, int, string>(false, tableId, ex.Message));
                                            InfoBox.ShowError("表格生成失败：" + ex.Message);
                                        }
                                    });
                                }
                                catch (Exception ex)
                                {
                                    LogHelper.Error($"生成随机表格异常：{ex.Message}", ex);
                                    try
                                    {
                                        form.Invoke((Action)(() =>
                                        {
                                            // The table id is read again from the payload here,
                                            // because the earlier value may not have been assigned
                                            // when the exception was thrown.
                                            form.SendSafeMessage("RandomTableResponse", new eg<bool, int, string>(false, ReadPayloadInt(payload, "tableId", -1), ex.Message));
                                            InfoBox.ShowError("表格生成失败：" + ex.Message);
                                        }));
                                    }
                                    catch (Exception sendEx) { LogHelper.Error($"发送错误消息失败：{sendEx.Message}", sendEx); }
                                }
                            });
                            return null;

                        case "GenerateRandomTableByColumns":
                            // 按列生成表格
                            Task.Run(() =>
                            {
                                try
                                {
                                    // Defaults differ from the template path: 20 rows, and gender
                                    // 0 unless the payload gives 1 or 2.
                                    int quantity = ReadPayloadInt(payload, "quantity", 20);
                                    int gender = NormalizeGender(ReadPayloadInt(payload, "gender", 0));
                                    var columnsToken = ReadPayloadToken(payload, "columns");
                                    var columnList = new List<string>();
                                    // Only a JSON array is accepted. Any other shape leaves the
                                    // list empty, which ends in the "select at least one column"
                                    // reply. Entries are kept in order, with blanks and repeats
                                    // dropped; for example ["a","","a","b"] becomes ["a","b"].
                                    var array = columnsToken as JArray;
                                    if (array != null)
                                    {
                                        foreach (var item in array)
                                        {
                                            string col = (item as JToken)?.ToString() ?? "";
                                            if (!string.IsNullOrWhiteSpace(col) && !columnList.Contains(col))
                                                columnList.Add(col);
                                        }
                                    }
                                    columnList.RemoveAll(string.IsNullOrWhiteSpace);
                                    // An empty selection is answered before RunOnExcelSta, so no
                                    // snapshot is taken and no undo step is created.
                                    if (columnList.Count == 0)
                                    {
                                        form.Invoke((Action)(() =>
                                        {
                                            form.SendSafeMessage("RandomTableResponse", new eg<bool, int, string>(false, -1, "请至少选择一列"));
                                            InfoBox.ShowError("请至少选择一列");
                                        }));
                                        return;
                                    }
                                    RunOnExcelSta(() =>
                                    {
                                        bool writeSucceeded = false;
                                        try
                                        {
                                            // The range and the generation receive the same column
                                            // list and quantity, so the snapshot matches the cells
                                            // that will be written.
                                            SnapshotOutputRange(RandomTableGenerator.GetColumnsOutputRange(columnList, quantity));
                                            writeSucceeded = true;
                                            RandomTableGenerator.GenerateTableByColumns(columnList, quantity, gender);
                                            UnDoPack.Commit("撤销 按列生成表格 的操作");
                                            LogHelper.Info($"按列生成表格完成，列数：{columnList.Count}，行数：{quantity}");
                                            form.SendSafeMessage("RandomTableResponse", new eg<bool, int, string>(true, -1, $"表格生成成功！共 {columnList.Count} 列、{quantity} 条数据"));
                                            InfoBox.ShowInfo($"表格生成成功！共 {columnList.Count} 列、{quantity} 条数据");
                                        }
                                        catch (Exception ex)
                                        {
                                            if (writeSucceeded)
                                                UnDoPack.Commit("撤销 未完成的按列生成表格 操作");
                                            LogHelper.Error($"按列生成表格异常：{ex.Message}", ex);
                                            form.SendSafeMessage("RandomTableResponse", new eg<bool, int, string>(false, -1, ex.Message));
                                            InfoBox.ShowError("表格生成失败：" + ex.Message);
                                        }
                                    });
                                }
                                catch (Exception ex)
                                {
                                    LogHelper.Error($"按列生成表格异常：{ex.Message}", ex);
                                    try
                                    {
                                        form.Invoke((Action)(() =>
                                        {
                                            form.SendSafeMessage("RandomTableResponse", new eg<bool, int, string>(false, -1, ex.Message));
                                            InfoBox.ShowError("表格生成失败：" + ex.Message);
                                        }));
                                    }
                                    catch (Exception sendEx) { LogHelper.Error($"按列生成表格回传失败：{sendEx.Message}", sendEx); }
                                }
                            });
                            return null;

                        default:
                            // Unknown actions are ignored and get no response message.
                            return null;
                    }
                }
                catch (Exception ex)
                {
                    return JToken.FromObject(new z<bool, string>(false, ex.Message));
                }
            });

            return form;
        }

        /// <summary>
        /// The last comma-separated entry is always read as the gender choice and every entry
        /// before it as a field name. For example "身份证, 姓名,男" loses its spaces, splits into three
        /// entries, gives the fields 身份证 and 姓名, and sets gender to 1. A single entry gives no
        /// fields and only a gender, which ValidateRandomDataSize later rejects.
        /// </summary>
        private static void ParseRandomDataPayload(JToken payload, out string inputText, out List<string> fields, out int gender)
        {
            // quantity stays a string here. It is parsed and checked in GetRandomDataOutputRange
            // and CreateRandomData.
            inputText = ReadPayloadString(payload, "quantity");
            string data = ReadPayloadString(payload, "data");
            if (string.IsNullOrWhiteSpace(data))
                throw new Exception("Please select at least one data type.");
            if (data.Length > MaxRandomDataPayloadLength)
                throw new Exception("Random data options are too long. Please select fewer data types.");

            // All spaces are removed before splitting, and empty pieces from doubled commas are
            // discarded.
            string[] dataArray = data.Replace(" ", "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (dataArray.Length == 0)
                throw new Exception("Please select at least one data type.");

            fields = new List<string>();
            // Math.Max guards the count, although dataArray is already known to have at least one
            // entry here.
            int fieldCount = Math.Max(0, dataArray.Length - 1);
            for (int i = 0; i < fieldCount; i++)
            {
                string field = dataArray[i];
                if (string.IsNullOrWhiteSpace(field) || fields.Contains(field))
                    continue;
                fields.Add(field);
            }
            // Counts distinct field names, including ones that CreateRandomData does not
            // recognise.
            if (fields.Count > MaxRandomDataColumns)
                throw new Exception($"Too many generated columns. Please keep within {MaxRandomDataColumns} columns.");

            string genderText = dataArray[dataArray.Length - 1];
            // Any value other than the two recognised labels maps to 0, which CreateRandomData
            // treats as no gender constraint.
            gender = genderText == "男" ? 1 : (genderText == "女" ? 2 : 0);
        }

        /// <summary>
        /// Returns the default when the payload is not a JSON object, when the key is absent, or
        /// when its text is blank.
        /// </summary>
        private static string ReadPayloadString(JToken payload, string key, string defaultValue = "")
        {
            JObject obj = payload as JObject;
            JToken token = obj?[key];
            if (token == null)
                return defaultValue;
            string value = Convert.ToString(token, CultureInfo.InvariantCulture);
            return string.IsNullOrWhiteSpace(value) ? defaultValue : value;
        }

        /// <summary>
        /// The token is converted to invariant-culture text and parsed as an int. A non-integer
        /// value such as 12.5 or "abc" falls back to the default instead of throwing.
        /// </summary>
        private static int ReadPayloadInt(JToken payload, string key, int defaultValue)
        {
            JObject obj = payload as JObject;
            JToken token = obj?[key];
            if (token == null)
                return defaultValue;
            return int.TryParse(Convert.ToString(token, CultureInfo.InvariantCulture), out int value) ? value : defaultValue;
        }

        /// <summary>
        /// Returns null when the payload is not an object or has no such key.
        /// </summary>
        private static JToken ReadPayloadToken(JToken payload, string key)
        {
            JObject obj = payload as JObject;
            return obj?[key];
        }

        /// <summary>
        /// Restricts gender to 1 or 2, and maps anything else to 0.
        /// </summary>
        private static int NormalizeGender(int gender)
        {
            return gender == 1 || gender == 2 ? gender : 0;
        }


        /// <summary>
        /// Writes a header row plus the generated rows, starting at the active cell. Columns follow
        /// the order of the fields in newOrder. Input problems found here show a message box and
        /// return without throwing, while sheet-bound and worksheet problems throw to the caller.
        /// </summary>
        private static void CreateRandomData(string inputText, List<string> newOrder, int gender)
        {
                if (string.IsNullOrEmpty(inputText))
                {
                    System.Windows.Forms.MessageBox.Show("请输入生成数量。");
                    return;
                }

                if (!int.TryParse(inputText, out int generateCount) || generateCount <= 0)
                {
                    System.Windows.Forms.MessageBox.Show("请输入有效的正整数作为生成数量。");
                    return;
                }

                // Throws when none of the four recognised field names is present; the row
                // threshold only logs.
                ValidateRandomDataSize(generateCount, newOrder);

                Microsoft.Office.Interop.Excel.Application xlApp = ExcelHandler.Instance.xlApp;
                if (xlApp == null)
                {
                    System.Windows.Forms.MessageBox.Show("Excel 应用程序未初始化。");
                    return;
                }

                Microsoft.Office.Interop.Excel.Range targetCell = null;
                Microsoft.Office.Interop.Excel.Worksheet worksheet = null;
                Microsoft.Office.Interop.Excel.Range outputRange = null;
                Microsoft.Office.Interop.Excel.Range rows = null;
                Microsoft.Office.Interop.Excel.Range columns = null;

                try
                {
                    // The write starts at the current active cell, the same cell
                    // GetRandomDataOutputRange used to size the snapshot.
                    targetCell = xlApp.ActiveCell;
                    if (targetCell == null)
                    {
                        System.Windows.Forms.MessageBox.Show("请先选择一个写入起始单元格。");
                        return;
                    }

                    bool getIDcard = newOrder.Contains("身份证");
                    bool getName = newOrder.Contains("姓名");
                    bool getPhone = newOrder.Contains("手机号");
                    bool getGender = newOrder.Contains("性别");

                    if (!getIDcard && !getName && !getGender && !getPhone)
                    {
                        System.Windows.Forms.MessageBox.Show("请选择一个数据类型！");
                        return;
                    }

                    // 生成数据
                    var generator = new RandomGenerator();
                    List<RandomGenerator.PersonInfo> personInfos;
                    // The generator is called with a gender argument only when a specific gender
                    // was chosen; otherwise the overload without it is used.
                    if (gender != 0)
                    {
                        personInfos = generator.GenerateRandomData(generateCount, getIDcard, getName, getGender, getPhone, gender);
                    }
                    else
                    {
                        personInfos = generator.GenerateRandomData(generateCount, getIDcard, getName, getGender, getPhone);
                    }
                    int numPeopleInfos = 0;
                    int numClumns = 0;

                    // Row 0 of the output reuses the person type as a header. A header is set only
                    // for selected fields, and the rest stay empty strings.
                    RandomGenerator.PersonInfo HeaderInfo = new RandomGenerator.PersonInfo()
                    {
                        IDCard = "",
                        Name = "",
                        Gender = "",
                        PhoneNumber = "",
                    };
                    if (getIDcard)
                    {
                        numClumns++;
                        HeaderInfo.IDCard = "身份证号";
                    }
                    if (getName)
                    {
                        numClumns++;
                        HeaderInfo.Name = "姓名";
                    }
                    if (getGender)
                    {
                        numClumns++;
                        HeaderInfo.Gender = "性别";
                    }
                    if (getPhone)
                    {
                        numClumns++;
                        HeaderInfo.PhoneNumber = "手机号";
                    }

                    // The header is inserted at index 0, so data row i in the sheet is
                    // personInfos[i] and the header shares the same column-filling loop.
                    personInfos.Insert(0, HeaderInfo);

                    numPeopleInfos = personInfos.Count;

                    // A count below 2 means the generator returned no rows beyond the header, so
                    // nothing is written.
                    if (numClumns < 1 || numPeopleInfos < 2)
                        return;

                    // Screen updating and calculation mode are saved first and restored in the
                    // finally block, even when the write throws.
                    bool originalScreenUpdating = xlApp.ScreenUpdating;
                    Microsoft.Office.Interop.Excel.XlCalculation originalCalculation = xlApp.Calculation;
                    try
                    {
                        xlApp.ScreenUpdating = false;
                        xlApp.Calculation = Microsoft.Office.Interop.Excel.XlCalculation.xlCalculationManual;

                        worksheet = targetCell.Worksheet;
                        if (worksheet == null)
                            throw new Exception("无法识别当前工作表。");

                        int startRow = targetCell.Row;
                        int startColumn = targetCell.Column;
                        rows = worksheet.Rows;
                        columns = worksheet.Columns;
                        // A count of 0, used when the size cannot be read, makes any end row
                        // exceed the limit, so the write is refused.
                        long maxRows = GetWorksheetDimensionCount(rows, "行");
                        long maxColumns = GetWorksheetDimensionCount(columns, "列");

                        // End positions are computed as long so that adding to a start near the
                        // sheet edge cannot overflow int before the bound check. The casts below
                        // happen only after the check passes.
                        long endRow = (long)startRow + numPeopleInfos - 1;
                        long endColumn = (long)startColumn + numClumns - 1;
                        if (endRow > maxRows || endColumn > maxColumns)
                            throw new Exception("生成结果会超出工作表边界，请选择更靠左上方的起始单元格");

                        outputRange = CreateOutputRange(worksheet, startRow, startColumn, (int)endRow, (int)endColumn);
                        // Sets the text number format before writing, so that long digit strings
                        // such as ID card and phone numbers stay text and are not turned into
                        // numbers.
                        outputRange.NumberFormat = "@";

                        // All cells are filled in one 2D array and written with a single Value2
                        // assignment, not cell by cell.
                        var data = new object[numPeopleInfos, numClumns];

                        int j = 0;
                        for (int i = 0; i < numPeopleInfos; i++)
                        {
                            j = 0;
                            // j advances only on a recognised, selected field. Because newOrder
                            // has no repeats, j never reaches numClumns. Unknown codes produce no
                            // column.
                            foreach (var code in newOrder)
                            {
                                if (code == "身份证" && getIDcard)
                                {
                                    data[i, j] = personInfos[i].IDCard;
                                    j++;
                                }
                                else if (code == "姓名" && getName)
                                {
                                    data[i, j] = personInfos[i].Name;
                                    j++;
                                }
                                else if (code == "性别" && getGender)
                                {
                                    data[i, j] = FormatGender(personInfos[i].Gender);
                                    j++;
                                }
                                else if (code == "手机号" && getPhone)
                                {
                                    data[i, j] = personInfos[i].PhoneNumber;
                                    j++;
                                }
                            }
                        }

                        // The written block is then selected, so the styling step that follows
                        // acts on it.
                        outputRange.Value2 = data;
                        outputRange.Select();

                        int temp = 0;
                        if (getIDcard)
                            temp++;
                        if (getName)
                            temp++;
                        if (getPhone)
                            temp++;
                        if (getGender)
                            temp++;

                        // Table styling is applied only when more than one column was written; a
                        // single column is left plain.
                        if (temp > 1)
                        {
                            IniTable.SetCurrentTableBeautify("11");
                            OneClickBeautification.RunIniOneStepBeautiful(false, false);
                        }
                    }
                    finally
                    {
                        RestoreExcelState(xlApp, originalScreenUpdating, originalCalculation);
                    }
                }
                finally
                {
                    // Only outputRange is released here. The caller's snapshot range was already
                    // released by SnapshotOutputRange.
                    if (outputRange != null)
                        ReleaseComObjectSafely(outputRange);
                }
        }

        /// <summary>
        /// Errors while restoring settings are logged and swallowed, so they cannot replace an
        /// exception already leaving the write.
        /// </summary>
        private static void RestoreExcelState(Microsoft.Office.Interop.Excel.Application app, bool screenUpdating, Microsoft.Office.Interop.Excel.XlCalculation calculation)
        {
            if (app == null)
                return;
            try
            {
                app.ScreenUpdating = screenUpdating;
                app.Calculation = calculation;
            }
            catch (Exception ex)
            {
                LogHelper.Error("随机数据生成恢复 Excel 状态失败: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Maps the generator's English labels to the Chinese ones, ignoring case. Other values,
        /// including the header text, pass through unchanged, and null becomes empty.
        /// </summary>
        private static string FormatGender(string gender)
        {
            if (string.Equals(gender, "male", StringComparison.OrdinalIgnoreCase))
                return "男";
            if (string.Equals(gender, "female", StringComparison.OrdinalIgnoreCase))
                return "女";
            return gender ?? string.Empty;
        }

        /// <summary>
        /// Computes the same block CreateRandomData will write, without writing it: the header row
        /// plus generateCount rows, with one column for each recognised field. The caller owns the
        /// returned range; here it is released only when building it fails.
        /// </summary>
        internal static Microsoft.Office.Interop.Excel.Range GetRandomDataOutputRange(string inputText, IList<string> fields)
        {
            if (!int.TryParse(inputText, out int generateCount) || generateCount <= 0)
                throw new Exception("请输入有效的正整数作为生成数量。");

            int columnCount = ValidateRandomDataSize(generateCount, fields);
            Microsoft.Office.Interop.Excel.Worksheet worksheet = null;
            Microsoft.Office.Interop.Excel.Range targetCell = null;
            Microsoft.Office.Interop.Excel.Range outputRange = null;
            Microsoft.Office.Interop.Excel.Range rows = null;
            Microsoft.Office.Interop.Excel.Range columns = null;
            bool succeeded = false;

            try
            {
                Microsoft.Office.Interop.Excel.Application xlApp = ExcelHandler.Instance.xlApp;
                worksheet = xlApp?.ActiveSheet as Microsoft.Office.Interop.Excel.Worksheet;
                targetCell = xlApp?.ActiveCell as Microsoft.Office.Interop.Excel.Range;
                if (worksheet == null || targetCell == null)
                    throw new Exception("请先选择一个写入起始单元格。");

                // The extra row is the header. For example 100 rows from C5 with three fields
                // covers C5:E105.
                int totalRows = generateCount + 1;
                rows = worksheet.Rows;
                columns = worksheet.Columns;
                long maxRows = GetWorksheetDimensionCount(rows, "行");
                long maxColumns = GetWorksheetDimensionCount(columns, "列");
                long endRow = (long)targetCell.Row + totalRows - 1;
                long endColumn = (long)targetCell.Column + columnCount - 1;
                if (endRow > maxRows || endColumn > maxColumns)
                    throw new Exception("生成结果会超出工作表边界，请选择更靠左上方的起始单元格");

                outputRange = CreateOutputRange(worksheet, targetCell.Row, targetCell.Column, (int)endRow, (int)endColumn);
                succeeded = true;
                return outputRange;
            }
            finally
            {
                // The succeeded flag keeps the returned range alive for the caller, while a range
                // built just before an exception is still released.
                if (!succeeded && outputRange != null)
                    ReleaseComObjectSafely(outputRange);
            }
        }

        /// <summary>
        /// Returns how many of the four recognised field names are present, so the result is at
        /// most 4. Repeats in the list count once, because Contains is used.
        /// </summary>
        private static int ValidateRandomDataSize(int generateCount, IList<string> fields)
        {
            if (generateCount > MaxRandomDataRows)
                LogHelper.Info($"随机模型将生成 {generateCount:N0} 行，超过提示阈值 {MaxRandomDataRows:N0}，将继续生成。");

            int columnCount = 0;
            if (fields != null)
            {
                if (fields.Contains("身份证"))
                    columnCount++;
                if (fields.Contains("姓名"))
                    columnCount++;
                if (fields.Contains("手机号"))
                    columnCount++;
                if (fields.Contains("性别"))
                    columnCount++;
            }
            // Zero recognised fields is the one size condition here that stops generation.
            if (columnCount <= 0)
                throw new Exception("请选择一个数据类型！");
            if (columnCount > MaxRandomDataColumns)
                LogHelper.Info($"随机模型将生成 {columnCount:N0} 列，超过提示阈值 {MaxRandomDataColumns:N0}，将继续生成。");
            return columnCount;
        }

        /// <summary>
        /// Returns the number of rows or columns in the sheet. It tries
        /// ExcelWorksheetDimension.GetCount first and falls back to Range.Count. It returns 0 when
        /// both fail, and callers then treat every target as out of bounds.
        /// </summary>
        private static long GetWorksheetDimensionCount(Microsoft.Office.Interop.Excel.Range dimensionRange, string dimensionName)
        {
            if (dimensionRange == null)
                return 0;

            try
            {
                return ExcelWorksheetDimension.GetCount(dimensionRange, dimensionName);
            }
            catch (Exception ex)
            {
                LogHelper.Info($"随机模型统计工作表{dimensionName}数 CountLarge失败，尝试WPS兼容Count: {ex.Message}");
            }

            try
            {
                return Convert.ToInt64(dimensionRange.Count);
            }
            catch (Exception ex)
            {
                LogHelper.Error($"随机模型统计工作表{dimensionName}数失败，按不可写区域处理: {ex.Message}", ex);
                return 0;
            }
        }

        /// <summary>
        /// Builds an A1-style address from the numeric bounds and fetches the range by address.
        /// </summary>
        private static Microsoft.Office.Interop.Excel.Range CreateOutputRange(Microsoft.Office.Interop.Excel.Worksheet worksheet, int startRow, int startColumn, int endRow, int endColumn)
        {
            string address = BuildCellAddress(startRow, startColumn) + ":" + BuildCellAddress(endRow, endColumn);
            return (Microsoft.Office.Interop.Excel.Range)worksheet.get_Range(address);
        }

        private static string BuildCellAddress(int row, int column)
        {
            return BuildColumnAddress(column) + row.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Converts a 1-based column number to letters in bijective base 26. For 28: 27 % 26 = 1
        /// gives B, 27 / 26 = 1, then 0 % 26 gives A, so the result is "AB". For 26 the result is
        /// "Z". A value of 0 or less returns an empty string.
        /// </summary>
        private static string BuildColumnAddress(int column)
        {
            string result = string.Empty;
            while (column > 0)
            {
                column--;
                // The decrement before the modulo is what makes 26 map to Z rather than to a carry
                // into a second letter.
                result = Convert.ToChar('A' + (column % 26)) + result;
                column /= 26;
            }
            return result;
        }

        /// <summary>
        /// Opens an undo session, records the range's current contents, and fails unless the
        /// snapshot can restore them exactly. On any failure the session is aborted and the
        /// exception rethrown. The range is always released, so callers must not use it afterwards.
        /// </summary>
        private static void SnapshotOutputRange(Microsoft.Office.Interop.Excel.Range range)
        {
            if (range == null)
                throw new InvalidOperationException("无法确定随机生成写入目标，已取消写入。");

            Microsoft.Office.Interop.Excel.Worksheet worksheet = null;
            string undoToken = null;
            try
            {
                worksheet = range.Worksheet as Microsoft.Office.Interop.Excel.Worksheet;
                if (worksheet == null)
                    throw new InvalidOperationException("无法识别随机生成写入目标工作表。");

                // The new token is stored in the shared UnDoManager.token as well as locally, so
                // the later UnDoPack.Commit acts on this session.
                UnDoManager.token = UnDoManager.Begin("IxmeZo");
                undoToken = UnDoManager.token;
                UnDoManager.SnapshotRange(undoToken, worksheet.Name, range, UnDoOperationType.InputAndChangeValue);
                // Writing is refused when an exact restore is not possible, and the reason text
                // from the manager is added to the message.
                if (!UnDoManager.CanRestoreExactly(undoToken, out string reason))
                    throw new InvalidOperationException("无法创建完整的随机生成撤销快照，已取消写入。" + reason);
            }
            catch
            {
                AbortUndoSnapshot(undoToken);
                throw;
            }
            finally
            {
                ReleaseComObjectSafely(range);
            }
        }

        /// <summary>
        /// A null or empty token means Begin never returned, so there is no session to abort.
        /// </summary>
        private static void AbortUndoSnapshot(string undoToken)
        {
            if (string.IsNullOrEmpty(undoToken))
                return;

            UnDoManager.Abort(undoToken);
            // The shared token is cleared only if it still refers to this session, so a session
            // started later is not cleared by mistake.
            if (UnDoManager.token == undoToken)
                UnDoManager.token = null;
        }

        /// <summary>
        /// Runs the action on the Excel STA dispatcher thread. It calls it inline when already on
        /// that thread, which avoids waiting on itself. Otherwise it blocks the calling pool thread
        /// until the dispatched call completes.
        /// </summary>
        private static void RunOnExcelSta(Action action)
        {
            if (action == null)
                throw new ArgumentNullException(nameof(action));

            var dispatcher = ExcelStaDispatcher.Instance;
            if (dispatcher.IsOnDispatcherThread)
            {
                action();
                return;
            }

            dispatcher.InvokeAsync(action).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Releases a COM reference if the object is one. Errors are swallowed so that cleanup
        /// never hides the main result.
        /// </summary>
        private static void ReleaseComObjectSafely(object comObject)
        {
            if (comObject == null)
                return;

            try
            {
                if (System.Runtime.InteropServices.Marshal.IsComObject(comObject))
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(comObject);
            }
            catch (Exception)
            {
                // COM 引用释放失败不应覆盖主流程异常或影响已完成的写入结果。
            }
        }
    }
}
