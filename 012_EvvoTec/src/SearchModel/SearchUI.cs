/*
 * Runs the search commands of an Excel add-in and writes each result into a new workbook opened
 * from a template. The quota-code lookup (EJRoadDEGLJ) first normalises the typed code with
 * ReplaceDEZLWithPartial. It then asks a remote service for the table's metadata and, page by
 * page, for item headers and resource rows, laying them out ten items per sheet. The name, term,
 * price and bill searches instead run one SQL query against a local SQLite file and write up to 20
 * rows below the template header. Each search opens its template through
 * OpenSearchTemplateWithUndo, which starts an undo transaction. The transaction is committed on
 * success, and on early returns or exceptions the template is closed and the transaction aborted.
 * Small helpers build A1 addresses, write whole arrays in one COM call and release every temporary
 * Range they create.
 */
using Miravik.Controls;
using Miravik.SQLite;
using Excel = Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Runtime.InteropServices;
using Microsoft.VisualBasic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;
using Miravik.Common;
using MelraTec.Common;
using Miravik.License;
using Miravik.Mix.Common;
using System.Reflection;
using System.Linq;

namespace EvvoTec.SearchModel
{
    /// <summary>
    /// Intermediate results pass between steps through inherited members that are not declared here
    /// (DEstyle, DEXMCode, dezmN, pageN, gljN, tmpN, inPageN, inColN, nRow, SheetName, tmpStr,
    /// dataFilePath). They outlive a single call, so a value such as gljN left by one page or one
    /// search is still visible to the next.
    /// </summary>
    public class SearchUI: Miravik.Model.SearchModel
    {
        /// <summary>
        /// Every local SQL query in this class reads this one SQLite file. Path.Combine inserts the
        /// separators, so the base path may end with or without one.
        /// </summary>
        private string databasePath = Path.Combine(MiravikInfo.CurrentPath, "Resources", "data", "Miravik_Quota.db");

        /// <summary>
        /// This is the first worksheet row of the resource block on a quota page. EJRoadDEGLJ
        /// starts the 1..n sequence numbers here, starts the highlighted column selection at strN -
        /// 3 (row 3, where item headers begin) and ends it at gljN + strN - 1, the last resource
        /// row.
        /// </summary>
        static int strN = 6;

        /// <summary>
        /// 高级检索，从定额中检索，输入定额号
        /// </summary>
        /// <param name="DEZMCode">Interactionterms 高级检索输入框 textBox3实例 </param>
        /// 
        /// <param name="FileID">FileID</param>
        /// <returns></returns>
        internal string EJRoadDEGLJ(string DEZMCode, int FileID, string DEName)
        {
            // It stays null until the template has opened. A non-null value means an undo
            // transaction is open and must be committed or aborted before the method returns.
            string undoToken = null;
            Excel.Workbook workbook = null;
            // This is first set to the workbook that was active on entry.
            // OpenSearchTemplateWithUndo overwrites it with the same idea, and every cleanup path
            // reactivates it after closing the template.
            Excel.Workbook ownerWorkbook = null;

            try
            {
                // The lookup depends on the remote service, so it stops here before any workbook
                // is opened or changed.
                if (!CloundUrlMethod.isConnected())
                {
                    return "请检查网络！";
                }
                string deName = string.Empty;
                Excel.Application xlApp = Globals.ThisAddIn.Application;
                Excel.Workbook workbook1 = xlApp.ActiveWorkbook;
                ownerWorkbook = workbook1;


                #region 判断用户选择的是哪个定额标准
                // FileID 0 means no quota standard was chosen. Any other value is copied into
                // DEstyle, which later chooses the code-normalisation rule, the XMZL format and
                // how many trailing digits form the item number.
                if (FileID != 0)
                {
                    DEstyle = FileID;
                }
                else
                {
                    return "请选择具体定额标准!";
                }

                // In EJRoadDE, 9999 (like 0) adds no FileID filter and so stands for no single
                // standard. A code lookup needs exactly one standard, so 9999 is rejected here as
                // well.
                if (DEstyle == 9999)
                {
                    return "请选择具体定额标准!";
                }
                #endregion

                //查询结果行数
                int maxDE = 10;
                (string tempDEZMCode, string tempDEXMCode) = ReplaceDEZLWithPartial(DEZMCode, this.DEstyle);
                // The input is replaced by its normalised full code, and the table-level prefix
                // goes to DEXMCode. Example with DEstyle 1 (Replace1123): "6-3-9-20" becomes the
                // full code "6309020" and the partial code "6309". DEstyle 31 has no rule in
                // GetReplaceRule, so its codes pass through unchanged.
                DEZMCode = tempDEZMCode;
                this.DEXMCode = tempDEXMCode;
                string strUrl = "/serve/FunctionAPI.ashx?action=QuotaTableQuery";
                // Only the partial (table) code is sent. The reply therefore describes every item
                // of the table, not just the one typed, which is why the pages later cover all
                // dezmN items.
                string strData = "DEZMCode=" + this.DEXMCode;
                strData = strData + "&FileID=" + FileID.ToString();
                string strRemark = CloundUrlMethod.SetClound(strUrl, strData);
                JObject drvResults;
                // An empty reply, "0" or StatusCode 204 ends the method here with an empty string,
                // which is the same value a successful run returns. A reply that is not JSON, or
                // that has no StatusCode key, throws into the catch below.
                if (!string.IsNullOrWhiteSpace(strRemark) && strRemark != "0")
                {
                    drvResults = JObject.Parse(strRemark);
                    if (drvResults["StatusCode"].ToString() == "204")
                    {
                        return "";
                    }
                }
                else
                {
                    return "";
                }

                #region 新建查询Sheet
                // The relative path is joined by plain concatenation, as in the other searches, so
                // it relies on CurrentPath ending with a directory separator.
                const string templatePath = @"Resources\SearchModel\定额工料机查询.xltx";
                string absolutePath = MiravikInfo.CurrentPath + templatePath;

                // If the template is missing, the method returns before any undo transaction
                // starts, so the user's workbook is left exactly as it was.
                if (!string.IsNullOrEmpty(absolutePath) && File.Exists(absolutePath))
                {
                    // On success this returns the new workbook and fills undoToken and
                    // ownerWorkbook. On failure it rolls its own work back and rethrows, leaving
                    // undoToken null, so the catch below skips the abort.
                    workbook = OpenSearchTemplateWithUndo(xlApp, absolutePath, out undoToken, out ownerWorkbook);
                }
                else
                {
                    return "未找到定额工料机查询模板，已停止输出，未修改当前工作簿。";
                }
                #endregion

                string strSQLdezmSet = drvResults["strSQLdezmSet"].ToString();

                var strSQLdezmNSet = drvResults["strSQLdezmNSet"] as JArray;
                // Each row of strSQLdezmNSet stands for one item of the table. Its row count,
                // dezmN, drives the page count and the sheet names.
                DataTable dt = JsonConvert.DeserializeObject<DataTable>(strSQLdezmNSet.ToString());

                dezmN = dt.Rows.Count;

                // With no items, the template that was just opened is closed without saving. The
                // original workbook is reactivated and the undo transaction is aborted, so nothing
                // of this call remains.
                if (dezmN == 0)
                {
                    bool previousDisplayAlerts = xlApp.DisplayAlerts;
                    try
                    {
                        // Alerts are turned off only around the Close so that discarding the
                        // unsaved template shows no prompt. The finally block restores the user's
                        // previous setting even if Close throws.
                        xlApp.DisplayAlerts = false;
                        if (workbook != null)
                        {
                            workbook.Close(false);
                        }

                        workbook = null;
                    }
                    finally
                    {
                        xlApp.DisplayAlerts = previousDisplayAlerts;
                        try
                        {
                            if (ownerWorkbook != null)
                            {
                                ownerWorkbook.Activate();
                            }
                        }
                        catch
                        {

                        }
                        // Screen updating is turned back on in this branch whether or not closing
                        // and reactivating succeeded.
                        xlApp.ScreenUpdating = true;
                    }

                    if (!string.IsNullOrEmpty(undoToken))
                    {
                        UnDoManager.Abort(undoToken);
                        undoToken = null;
                    }

                    return "无相应定额";
                }

                // This is an integer ceiling of dezmN / maxDE: adding maxDE - 0.5 and truncating
                // rounds any remainder up. Example: 25 items gives (25 + 9.5) / 10 = 3.45,
                // truncated to 3 pages; 20 items gives 2.95, so 2 pages; 1 item gives 1.05, so 1
                // page.
                pageN = (int)((dezmN + maxDE - 0.5) / maxDE);
                SheetName = DEName;
                // CreateSheet must run before any writing, because every later loop addresses
                // sheets 1..pageN by index, and those sheets exist only after it copies the
                // template sheet.
                CreateSheet(workbook, pageN, dezmN, DEXMCode, maxDE, SheetName);
                // XMZL formats the table prefix for display. Example with DEstyle 1 and DEXMCode
                // "6309": "'6-3-9  ' ".
                tmpStr = XMZL(DEXMCode, DEstyle);


                var strSQLxmNameSet = drvResults["strSQLxmNameSet"] as JArray;
                // The first row's project-name field is written to A1 of every page. A missing or
                // empty array throws into the catch, which aborts the whole lookup.
                string dezmName = strSQLxmNameSet[0]["定额项目名称"].ToString();
                Excel.Workbook xlBook = workbook;
                if (xlBook == null)
                {
                    throw new InvalidOperationException("无法获取查询模板工作簿。");
                }
                for (int i = 1; i <= pageN; i++)
                {
                    SetCellValue(GetWorkbookWorksheet(xlBook, i), 1, 1, dezmName);
                }

                var strSQLxmContentSet = drvResults["strSQLxmContentSet"] as JArray;
                // The table's content description goes to A2 of every page, directly under the
                // name.
                string strSQLxmContentSetName = strSQLxmContentSet[0]["DEXMContent"].ToString();
                for (int i = 1; i <= pageN; i++)
                {
                    SetCellValue(GetWorkbookWorksheet(xlBook, i), 2, 1, strSQLxmContentSetName);
                }

                #region MUI查询子目
                // The first per-page pass requests each page by pageNum and writes its item
                // headers transposed. Each returned column becomes a row starting at row 3, and
                // each item becomes a column starting at F. Ten items fill F..O, which is why
                // later ranges end at column maxDE + 5 = 15.
                for (int iii = 1; iii <= pageN; iii++)
                {
                    Excel.Worksheet worksheet = GetWorkbookWorksheet(xlBook, iii);
                    string clound = "/serve/FunctionAPI.ashx?action=QuotaTableQuery";
                    string cloundData = "DEZMCode=" + this.DEXMCode;
                    cloundData = cloundData + "&FileID=" + FileID.ToString();
                    cloundData = cloundData + "&pageNum=" + iii.ToString();
                    string cloundresult = CloundUrlMethod.SetClound(clound, cloundData);
                    // A page whose reply is empty, "0" or StatusCode 204 keeps the template's own
                    // content in the header area.
                    if (!string.IsNullOrWhiteSpace(cloundresult) && cloundresult != "0")
                    {
                        JObject drvResults2 = JObject.Parse(cloundresult);
                        if (drvResults2["StatusCode"].ToString() != "204")
                        {
                            var strSQLdezmSet2 = drvResults2["strSQLdezmSet"] as JArray;
                            DataTable dt2 = JsonConvert.DeserializeObject<DataTable>(strSQLdezmSet2.ToString());
                            WriteDataTableTransposedToWorksheet(worksheet, dt2, 3, 6);
                        }
                    }
                }
                #endregion

                #region MUI子目工料机
                // The second pass repeats the same request per page, this time taking
                // strSQLgljSet, the resource rows. They are written from B6 onwards with the
                // IncrementalId column dropped.
                for (int iii = 1; iii <= pageN; iii++)
                {
                    Excel.Worksheet worksheet = GetWorkbookWorksheet(xlBook, iii);
                    string clound = "/serve/FunctionAPI.ashx?action=QuotaTableQuery";
                    string cloundData = "DEZMCode=" + this.DEXMCode;
                    cloundData = cloundData + "&FileID=" + FileID.ToString();
                    cloundData = cloundData + "&pageNum=" + iii.ToString();
                    string cloundresult = CloundUrlMethod.SetClound(clound, cloundData);
                    if (!string.IsNullOrWhiteSpace(cloundresult) && cloundresult != "0")
                    {
                        JObject drvResults3 = JObject.Parse(cloundresult);
                        if (drvResults3["StatusCode"].ToString() != "204")
                        {
                            var StrSQLSetJc = drvResults3["strSQLgljSet"] as JArray;
                            DataTable resultsJC = JsonConvert.DeserializeObject<DataTable>(StrSQLSetJc.ToString());
                            WriteDataTableToWorksheetSkippingColumns(worksheet, resultsJC, 6, 2, "IncrementalId");
                            // gljN changes only when a page's reply has data. Otherwise it keeps
                            // the count from the previous page, or from an earlier call, and the
                            // sequence, remark row and trimming below use that count.
                            gljN = resultsJC.Rows.Count;
                        }
                    }
                    // Column A receives 1..gljN starting at row strN, one number beside each
                    // resource row written from B6.
                    WriteSequenceToWorksheet(worksheet, strN, 1, gljN);
                    worksheet.Select();

                    // The remark comes from the first, table-level reply (drvResults), not from
                    // the page reply, so every page gets the same remark. The nested loop keeps
                    // only the last cell of the last row.
                    var strSQLxmremarkSet = drvResults["strSQLxmremarkSet"] as JArray;
                    DataTable resultRemark = JsonConvert.DeserializeObject<DataTable>(strSQLxmremarkSet.ToString());
                    string strSQLxmremarkSetName = string.Empty;
                    foreach (DataRow row in resultRemark.Rows)
                    {
                        foreach (DataColumn column in resultRemark.Columns)
                        {
                            strSQLxmremarkSetName = row[column].ToString();
                        }
                    }
                    // Resources occupy rows 6..gljN + 5, so the remark goes to the row just below
                    // them. Example: gljN 12 puts the remark in A18.
                    SetCellValue(worksheet, gljN + 6, 1, strSQLxmremarkSetName);

                    if (worksheet != null && !string.IsNullOrEmpty(strSQLxmremarkSetName))
                    {
                        Excel.Range mergeRange = null;
                        try
                        {
                            // The remark row is merged across A..O (5 + maxDE = 15), left-aligned
                            // and made 60 points tall. This happens only when a remark exists, so
                            // an empty remark leaves the template row unmerged.
                            mergeRange = CreateWorksheetRange(worksheet, gljN + 6, 1, gljN + 6, 5 + maxDE);
                            mergeRange.HorizontalAlignment = Excel.XlHAlign.xlHAlignLeft;
                            mergeRange.Merge();
                            mergeRange.RowHeight = 60;
                        }
                        finally
                        {
                            ReleaseComObject(mergeRange);
                        }
                    }

                    // Row gljN + 5, the last resource row, is set to the General number format
                    // across A..O.
                    SetRangeNumberFormat(worksheet, gljN + 6 - 1, 1, gljN + 6 - 1, maxDE + 5, "General");

                    // The template rows that follow the last filled cell in column A, up to row
                    // 1000, are deleted. If the data already reaches row 1000,
                    // DeleteRowsAfterLastData does nothing.
                    nRow = GetLastUsedRowInColumn(worksheet, 1);
                    DeleteRowsAfterLastData(worksheet, nRow, 1000, true);
                }
                #endregion


                #region MUI子目工料机汇总
                // The third pass clears the fill of the remark row on every page. tmpN takes the
                // gljN left by the second pass, which is the count of the last page that returned
                // data, and uses it for all pages.
                for (int iii = 1; iii <= pageN; iii++)
                {
                    Excel.Worksheet worksheet = GetWorkbookWorksheet(xlBook, iii);
                    worksheet.Select();
                    tmpN = gljN;
                    Excel.Range Rng = null;
                    try
                    {
                        Rng = CreateWorksheetRange(worksheet, tmpN + 6, 1, tmpN + 6, maxDE + 5);
                        Rng.Interior.Pattern = null;
                        Rng.Interior.TintAndShade = 0;
                        Rng.Interior.PatternTintAndShade = 0;
                    }
                    finally
                    {
                        ReleaseComObject(Rng);
                    }
                    // The sheet is selected first because Excel's Range.Select fails on a sheet
                    // that is not active.
                    SelectRange(worksheet, "A1");
                }
                #endregion

                // The item's position in the table is taken from the trailing digits of the full
                // code: two digits for DEstyle 31, three otherwise. A code that is too short or
                // not numeric throws into the catch and returns the format message.
                if (DEstyle == 31)
                {
                    tmpN = int.Parse(DEZMCode.Substring(DEZMCode.Length - 2, 2));
                }
                else
                {
                    tmpN = int.Parse(DEZMCode.Substring(DEZMCode.Length - 3, 3));
                }
                // This uses the same ceiling as the page count. Example: full code "6309020" gives
                // tmpN 20 and (20 + 9.5) / 10 = 2.95, so page 2.
                inPageN = (int)((tmpN + maxDE - 0.5) / maxDE);

                if (pageN == 1)
                {
                    GetWorkbookWorksheet(xlBook, pageN).Select();
                }
                else
                {
                    GetWorkbookWorksheet(xlBook, inPageN).Select();
                }

                // This is the item's column on its page: its index within the page plus 5, because
                // items start at column F. Example: item 20 gives 20 - 10 + 5 = 15, column O, the
                // tenth item on page 2.
                inColN = (tmpN - (inPageN - 1) * maxDE) + 5;
                // tmpN is reused here to hold the last resource row, gljN + 5.
                tmpN = gljN + strN - 1;

                // The column is selected on sheet inPageN even when pageN is 1, so an item number
                // above 10 on a single-page table asks for a sheet index that does not exist and
                // ends in the catch.
                Excel.Worksheet selectSheet = GetWorkbookWorksheet(xlBook, inPageN);
                Excel.Range selectRange = null;
                try
                {
                    // The typed item's whole column is selected, from header row 3 to the last
                    // resource row. Example: gljN 12 and inColN 15 select O3:O17.
                    selectRange = CreateWorksheetRange(selectSheet, strN - 3, inColN, tmpN, inColN);
                    selectRange.Select();
                }
                finally
                {
                    ReleaseComObject(selectRange);
                }

                xlApp.ScreenUpdating = true;
                if (!string.IsNullOrEmpty(undoToken))
                {
                    // Committing clears the token, so nothing after this point aborts the
                    // transaction.
                    UnDoManager.Commit(undoToken, "撤销 定额工料机查询 操作");
                    undoToken = null;
                }
            }
            catch (Exception ex)
            {
                // Failures from parsing, missing JSON keys, int.Parse or COM calls all land here.
                // If a transaction is open, the template is closed without saving and the owner
                // workbook is reactivated before the abort. Each of those two steps swallows its
                // own errors so that Abort still runs.
                if (!string.IsNullOrEmpty(undoToken))
                {
                    try
                    {
                        if (workbook != null)
                        {
                            workbook.Close(false);
                        }
                    }
                    catch
                    {
                    }
                    try
                    {
                        if (ownerWorkbook != null)
                        {
                            ownerWorkbook.Activate();
                        }
                    }
                    catch
                    {
                    }
                    UnDoManager.Abort(undoToken);
                    undoToken = null;
                }

                return "无法查询该定额号,请检查定额号格式！";
            }

            return "";

        }

        /// <summary>
        /// 高级检索定额名称
        /// </summary>
        /// <param name="DEZMCode">Interactionterms 高级检索输入框 textBox3实例 </param>
        /// <param name="bol_OpenSuperSerch">高级检索界面实例</param>
        /// <returns></returns>
        internal string EJRoadDE(string DEZMCode, bool bol_OpenSuperSerch)
        {
            // This follows the same transaction pattern as EJRoadDEGLJ, but cleanup sits in the
            // finally block. Any return between opening and committing therefore closes the
            // template and aborts.
            string undoToken = null;
            Excel.Workbook workbook = null;
            Excel.Workbook ownerWorkbook = null;
            Excel.Worksheet worksheet = null;

            try
            {
                #region 判断检索类型选择的是哪个定额标准
                string str, StrSearch;
                Excel.Application xlApp = Globals.ThisAddIn.Application;
                //*********************高级检索，定额号或定额名称*************************
                //获取用户所选的定额标准类别
                if (bol_OpenSuperSerch)
                {
                    AdvancedQuery_Quota adsuperset = new AdvancedQuery_Quota();
                    if (AdvancedQuery_Quota.ENodeID == "0")
                        DEstyle = 0;//检索全部定额标准
                    else
                        DEstyle = int.Parse(AdvancedQuery_Quota.ENodeID);
                }
                else//基本定额设置查询
                {
                    // In basic mode the saved standard is read from row 1 of EJSearch in the local
                    // database. If that row is missing, DEstyle keeps whatever value it already
                    // had.
                    string sqlQuery = "select DESearchStyle from EJSearch where rowid = 1";
                    SqliteHelper.SetPassword(sqlQuery, "<SQLITE_PASSWORD>");
                    DataTable dt = SqliteHelper.SelectToSql(databasePath, sqlQuery);
                    if (dt != null && dt.Rows.Count > 0)
                    {
                        DEstyle = int.Parse(dt.Rows[0][0].ToString());
                    }
                }
                //获取用户所选的定额标准类别Sql语句条件
                if (DEstyle == 9999)
                    StrSearch = "";
                else if (DEstyle == 0)
                    StrSearch = "";
                else
                    StrSearch = " AND [DEZM].[FileID]= " + DEstyle.ToString();
                string strUserPath;
                // Removing "bin\Debug\" makes a debug build resolve the template from the
                // project's Resources folder. A path without that segment is left unchanged.
                strUserPath = $"{MiravikInfo.CurrentPath}Resources\\".Replace("bin\\Debug\\", "");
                strUserPath += "SearchModel\\定额查询.xltx";
                #endregion

                #region 新建查询Sheet

                // The template is opened before the query runs. A missing template stops with
                // nothing changed, but an empty result after this point relies on the finally
                // block to close the template again.
                if (!string.IsNullOrEmpty(strUserPath) && File.Exists(strUserPath))
                {
                    workbook = OpenSearchTemplateWithUndo(xlApp, strUserPath, out undoToken, out ownerWorkbook);
                }
                else
                {
                    return "未找到定额查询模板，已停止输出，未修改当前工作簿。";
                }
                #endregion

                //结果集
                str = "SELECT [DEZM].DEZMCode, [DEZM].DEZMName, [DEZM].UnitName, [FileList].FileType + ' ' + [FileList].FileName AS 定额名称 " +
                      "FROM [DEZM] INNER JOIN [FileList] ON [DEZM].FileID = [FileList].FileID " +
                      "WHERE DEZMName LIKE '%" + EscapeSqlText(DEZMCode) + "%' " + StrSearch + " order by DEZMCode limit 0,20 ";

                // The query matches the typed text anywhere in DEZMName, with apostrophes doubled
                // by EscapeSqlText. It applies the optional FileID filter, orders by code and
                // returns at most the first 20 rows.
                DataTable dtResult = SqliteHelper.SelectToSql(databasePath, str);
                if (dtResult != null && dtResult.Rows.Count > 0)
                {
                    // Results are written from A2 so that row 1 keeps the template's headings. The
                    // four selected columns land in A..D.
                    worksheet = GetTemplateActiveWorksheet(workbook, xlApp);
                    WriteDataTableToWorksheet(worksheet, dtResult, 2, 1);
                }
                else
                {
                    return "无法查询该定额号！请检查定额号格式";
                }


                // Even after a non-empty result, this fails the search when every code cell is
                // blank. RangeHasAnyValue answers true on a COM error, so a failed check lets the
                // output stand.
                if (!RangeHasAnyValue(worksheet, "A2:A1000"))
                {
                    return "请修改查询范围或检查定额子目名称！";
                }

                // Example: 20 results end at row 21, so rows 22:102 of the template are deleted.
                // If the data reaches row 102, nothing is deleted.
                nRow = GetLastUsedRowInColumn(worksheet, 1);
                DeleteRowsAfterLastData(worksheet, nRow, 102, true);
                SelectRange(worksheet, "A1");


                // Committing clears undoToken through ref, so the abort in the finally block
                // becomes a no-op.
                CommitSearchTemplateUndo(ref undoToken, "撤销 定额名称查询 操作");
                return "";
            }
            catch (Exception ex)
            {
                // The exception detail is dropped and only the format message is returned. The
                // finally block still rolls back the template.
                return "无法查询该定额号！请检查定额号格式";
            }
            finally
            {
                // This runs on every exit. After a commit the token is null and nothing happens.
                // After an early return or an exception the template is closed and the transaction
                // aborted.
                AbortSearchTemplateUndo(ref undoToken, ownerWorkbook, workbook);
            }

        }

        /// <summary>
        /// 名词术语
        /// </summary>
        /// <param name="Serch"></param>
        internal string EJSerchShuyu(string Serch, bool bol_OpenSuperSerch)
        {
            string undoToken = null;
            Excel.Workbook workbook = null;
            Excel.Workbook ownerWorkbook = null;
            Excel.Worksheet worksheet = null;

            try
            {

                string selectQuery, StrSearch;
                Excel.Application xlapp = Globals.ThisAddIn.Application;
                // "9999" is the sentinel for no style filter. Advanced mode replaces it with
                // AdvancedQuery_Noun.ENode.
                StrSearch = "9999";
                //*********************高级检索*************************
                if (bol_OpenSuperSerch)
                {
                    AdvancedQuery_Noun adsuperset = new AdvancedQuery_Noun();
                    StrSearch = AdvancedQuery_Noun.ENode.ToString();
                }
                string str2;
                if (StrSearch == "9999")
                    str2 = "";
                else
                    str2 = "AND [StyleID]= " + StrSearch;
                // This matches the keyword anywhere in Word, optionally filters by StyleID and
                // returns at most 20 terms in ascending order.
                selectQuery = "SELECT Word,English,Content FROM [Terminology] WHERE [Word] LIKE '%" + EscapeSqlText(Serch) + "%'" + str2 + " order by Word asc limit 20";

                //结果集

                DataTable results = SqliteHelper.SelectToSql(databasePath, selectQuery);//查询结果
                // Unlike EJRoadDE, this query runs before the template opens, so a search with no
                // results starts no undo transaction and creates no workbook.
                if (results == null || results.Rows.Count == 0)
                {
                    return "无法查询到您输入的该名词信息。请您重新输入，或更换关键词进行查询，谢谢。";
                }

                #region 新建查询Sheet
                // dataFilePath is a member shared with EJSerchQingdang rather than a local, so it
                // keeps the last template path either method built.
                dataFilePath = $"{MiravikInfo.CurrentPath}Resources\\".Replace("bin\\Debug\\", "");
                dataFilePath += "SearchModel\\名词解释.xltx";
                if (!string.IsNullOrEmpty(dataFilePath) && File.Exists(dataFilePath))
                {
                    workbook = OpenSearchTemplateWithUndo(xlapp, dataFilePath, out undoToken, out ownerWorkbook);
                }
                else
                {
                    return "未找到名词解释模板，已停止输出，未修改当前工作簿。";
                }
                #endregion


                worksheet = GetTemplateActiveWorksheet(workbook, xlapp);
                // The three selected columns (Word, English, Content) go to A..C from row 2.
                WriteDataTableToWorksheet(worksheet, results, 2, 1);

                if (!RangeHasAnyValue(worksheet, "A2:A1000"))
                {
                    return "请修改查询范围或检查名词名称";
                }

                // The English column is hidden when no row has an English entry.
                if (!RangeHasAnyValue(worksheet, "B2:B1000"))
                {
                    HideWorksheetColumn(worksheet, "B:B");
                }

                // This method writes only A..C, so column D is hidden unless the template itself
                // has values in D2:D1000.
                if (!RangeHasAnyValue(worksheet, "D2:D1000"))
                {
                    HideWorksheetColumn(worksheet, "D:D");
                }

                // The last row is found from column A, the term itself, and template rows after it
                // are trimmed up to row 102.
                nRow = GetLastUsedRowInColumn(worksheet, 1);
                DeleteRowsAfterLastData(worksheet, nRow, 102, true);
                SelectRange(worksheet, "A1");


                CommitSearchTemplateUndo(ref undoToken, "撤销 名词术语查询 操作");
                return "";
            }
            catch (Exception ex)
            {
                return "无法查询到该名词！请检查名词格式";
            }
            finally
            {
                AbortSearchTemplateUndo(ref undoToken, ownerWorkbook, workbook);
            }
        }

        /// <summary>
        /// 材料价格
        /// </summary>
        /// <param name="Serch"></param>
        /// <returns></returns>
        internal string EJSerchPrice(string Serch, bool bol_OpenSuperSerch)
        {
            string undoToken = null;
            Excel.Workbook workbook = null;
            Excel.Workbook ownerWorkbook = null;
            Excel.Worksheet worksheet = null;

            try
            {
                Excel.Application xlApp = Globals.ThisAddIn.Application;
                string str = string.Empty;
                string strProvince = string.Empty;
                string strCity = string.Empty;
                string strStart = string.Empty;
                string strEnd = string.Empty;
                string strSuperSerch = string.Empty;
                // In advanced mode the region and month range are read from static fields of
                // AdvancedQuery_material. Each filter fragment ends in AND, so the name condition
                // in the query closes the WHERE clause.
                if (bol_OpenSuperSerch)
                {
                    AdvancedQuery_material PriceAggregation = new AdvancedQuery_material();

                    strProvince = AdvancedQuery_material.province;
                    strCity = AdvancedQuery_material.city;
                    strStart = AdvancedQuery_material.start.ToString("yyyy-MM");
                    strEnd = AdvancedQuery_material.end.ToString("yyyy-MM");

                    // The month filter applies only when the start is earlier than the end and
                    // neither is the default DateTime, which formats as "0001-01". Its bounds are
                    // "yyyy-MM" text, so PublishDate is compared against year-month strings.
                    if (DateTime.Compare(AdvancedQuery_material.start, AdvancedQuery_material.end) < 0 && strStart != "0001-01" && strEnd != "0001-01")
                    {
                        string date = AdvancedQuery_material.start.ToString("yyyy-MM");
                        strSuperSerch = "[PublishDate] BETWEEN '" + strStart + "' AND '" + strEnd + "' AND";
                    }

                    // When a city is given, both province and city are matched with LIKE without
                    // wildcards, so each must match as a whole value. Otherwise a province other
                    // than the all-regions value filters on province alone.
                    if (!string.IsNullOrEmpty(strCity))//地区是市级即同事到达省级市级
                    {
                        str = " Province LIKE '" + EscapeSqlText(strProvince) + "' AND NameCn LIKE '" + EscapeSqlText(strCity) + "'AND ";
                    }
                    else if (!string.IsNullOrEmpty(strProvince) && strProvince != "全部地区")//查询的是省级即province
                    {
                        str = " Province LIKE '" + EscapeSqlText(strProvince) + "'AND";
                    }
                }
                // With no filters, the WHERE clause is just the name match. Results are joined to
                // BasicArea for the city name, ordered by JG_GLJID and limited to 20 rows.
                string sql = "SELECT [Price].JG_GLJID, [Price].Name, [Price].Model, [Price].Unite, [Price].Price, [Price].Province, [BasicArea].NameCn,[Price].publishdateStr, [Price].Remark " +
                    "FROM [Price] INNER JOIN [BasicArea] ON [Price].CityCode = [BasicArea].CodeID WHERE " + strSuperSerch + str + " [Name] LIKE   '%" + EscapeSqlText(Serch) + "%' Order By [Price].JG_GLJID asc limit 20";

                //结果集
                DataTable results = SqliteHelper.SelectToSql(databasePath, sql);
                // The query runs before the template opens, so no results leaves the workbook
                // untouched and starts no transaction.
                if (results == null || results.Rows.Count == 0)
                {
                    return "无法查到您所需的材料价信息。请您重新输入查询条件，谢谢。";
                }

                #region 新建查询Sheet
                string strUserPath;
                strUserPath = $"{MiravikInfo.CurrentPath}Resources\\".Replace("bin\\Debug\\", "");
                strUserPath += "SearchModel\\材料价格查询.xltx";
                if (!string.IsNullOrEmpty(strUserPath) && File.Exists(strUserPath))
                {
                    workbook = OpenSearchTemplateWithUndo(xlApp, strUserPath, out undoToken, out ownerWorkbook);
                }
                else
                {
                    return "未找到材料价格查询模板，已停止输出，未修改当前工作簿。";
                }


                #endregion

                //结果集

                worksheet = GetTemplateActiveWorksheet(workbook, xlApp);
                // The nine selected columns go to A..I, starting from row 2.
                WriteDataTableToWorksheet(worksheet, results, 2, 1);

                // Column B holds the material name and must have a value. Columns A (ID), C
                // (model) and I (remark) are hidden below when they are empty for all rows.
                if (!RangeHasAnyValue(worksheet, "B2:B1000"))
                {
                    return "请修改查询范围或检查材料名称";
                }

                if (!RangeHasAnyValue(worksheet, "A2:A1000"))
                {
                    HideWorksheetColumn(worksheet, "A:A");
                }

                if (!RangeHasAnyValue(worksheet, "C2:C1000"))
                {
                    HideWorksheetColumn(worksheet, "C:C");
                }

                if (!RangeHasAnyValue(worksheet, "I2:I1000"))
                {
                    HideWorksheetColumn(worksheet, "I:I");
                }

                // Column A may be hidden or empty, so the last row is measured on column B, and B1
                // is selected afterwards.
                nRow = GetLastUsedRowInColumn(worksheet, 2);
                DeleteRowsAfterLastData(worksheet, nRow, 102, true);
                SelectRange(worksheet, "B1");


                CommitSearchTemplateUndo(ref undoToken, "撤销 材料价格查询 操作");
                return "";
            }
            catch (Exception ex)
            {
                return "无法查询该价格单价，请检查输入格式或者重新输入！";
            }
            finally
            {
                AbortSearchTemplateUndo(ref undoToken, ownerWorkbook, workbook);
            }
        }

        /// <summary>
        /// 清单单价
        /// </summary>
        /// <param name="Serch"></param>
        internal string EJSerchQingdang(string Serch, bool bol_OpenSuperSerch)
        {
            string undoToken = null;
            Excel.Workbook workbook = null;
            Excel.Workbook ownerWorkbook = null;
            Excel.Worksheet worksheet = null;

            try
            {
                string str2 = string.Empty;
                string str;
                string StrArea = string.Empty;
                string StrMode = string.Empty;
                string StrKind = string.Empty;
                string StrTime = string.Empty;

                // The template path is built before the filters. The template opens before the
                // query runs, so an empty result is rolled back by the finally block.
                dataFilePath = $"{MiravikInfo.CurrentPath}Resources\\".Replace("bin\\Debug\\", "");
                dataFilePath += "SearchModel\\清单单价查询.xltx";

                //*********************高级检索*********************
                if (bol_OpenSuperSerch)
                {
                    List<string> dateTime = new List<string>();
                    AdvancedQuery_Inventory QdSearch = new AdvancedQuery_Inventory();
                    dateTime = QdSearch.Inventory().Split(',').ToList();

                    //工程所在地
                    if (string.IsNullOrEmpty(AdvancedQuery_Inventory.province) || AdvancedQuery_Inventory.province == "全部地区")
                    {
                        StrArea = "";
                    }
                    else
                    {
                        StrArea = "AND NameCn= '" + EscapeSqlText(AdvancedQuery_Inventory.province) + "' ";
                    }
                    //项目类别
                    if (!string.IsNullOrEmpty(AdvancedQuery_Inventory.Category))
                    {
                        StrMode = "AND QD_ProjectList.RoadGradeID='" + EscapeSqlText(AdvancedQuery_Inventory.Category) + "' ";
                    }
                    else
                    {
                        StrMode = "";
                    }
                    //工程类型
                    if (string.IsNullOrEmpty(AdvancedQuery_Inventory.RoadClass) || AdvancedQuery_Inventory.RoadClass == "0")
                    {
                        StrKind = "";
                    }
                    else
                    {
                        StrKind = "AND QD_BOQlist.EngineeringKindID='" + EscapeSqlText(AdvancedQuery_Inventory.RoadClass) + "' ";
                    }
                    // One fixed option means "projects older than ten years" and keeps BOQDate on
                    // or before the date ten years ago. Any other value is read as a number of
                    // years N and keeps BOQDate on or after today minus N years. A non-numeric
                    // value throws into the catch.
                    if (!string.IsNullOrEmpty(AdvancedQuery_Inventory.ConstructionTime))
                    {
                        if (AdvancedQuery_Inventory.ConstructionTime == "10年以前项目")
                        {
                            DateTime date = DateTime.Now;
                            DateTime newDate = date.AddYears(-10);
                            StrTime = "AND QD_BOQlist.BOQDate<='" + newDate.ToString("yyyy-MM-dd") + "' ";
                        }
                        else
                        {
                            DateTime date = DateTime.Now;
                            DateTime newDate = date.AddYears(-int.Parse(AdvancedQuery_Inventory.ConstructionTime));
                            StrTime = "AND QD_BOQlist.BOQDate>='" + newDate.ToString("yyyy-MM-dd") + "' ";
                        }
                    }
                    else
                    {
                        StrTime = "";
                    }

                }

                if (!string.IsNullOrEmpty(dataFilePath) && File.Exists(dataFilePath))
                {
                    // The template opens only after all filter fragments are built, so an
                    // exception while reading the filters leaves nothing to roll back.
                    workbook = OpenSearchTemplateWithUndo(Globals.ThisAddIn.Application, dataFilePath, out undoToken, out ownerWorkbook);
                }
                else
                {
                    return "未找到清单单价查询模板，已停止输出，未修改当前工作簿。";
                }

                Excel.Application xlapp = Globals.ThisAddIn.Application;
                str = "SELECT QD_BOQ1.SN as 子目号, QD_BOQ1.BOQName as 名称, QD_BOQ1.Unit1 as 单位, QD_BOQ1.UnitPrice1 as 单价," +
                    "[BasicArea].NameCn as 工程所在地, QD_ProjectList.ProjectName as 项目名称, QD_BOQlist.BDname as 标段名称 , QD_BOQ1.Remark as 备注 " +
                    "FROM QD_BOQ1 INNER JOIN QD_BOQlist ON QD_BOQ1.BOQID = QD_BOQlist.BOQId " +
                    "INNER JOIN QD_ProjectList ON QD_BOQlist.ProjectID = QD_ProjectList.ProjectID " +
                    "INNER JOIN [BasicArea] ON QD_ProjectList.ProvinceID = [BasicArea].CodeID  " +
                    "WHERE BOQName LIKE '%" + EscapeSqlText(Serch) + "%' AND UnitPrice1>0 " + StrArea + StrMode + StrKind + StrTime + " Order By QD_BOQ1.SN desc limit 20";

                //结果集
                DataTable results = SqliteHelper.SelectToSql(databasePath, str);

                // The eight aliased columns go to A..H from row 2. The UnitPrice1 > 0 condition in
                // the query already excludes unpriced items.
                if (results != null && results.Rows.Count > 0)
                {
                    worksheet = GetTemplateActiveWorksheet(workbook, xlapp);
                    WriteDataTableToWorksheet(worksheet, results, 2, 1);
                }
                else
                {
                    return "无法查询该清单，请重新输入清单名词！";
                }


                // Column D holds the unit price, and the search fails when no row shows one.
                if (!RangeHasAnyValue(worksheet, "D2:D1000"))
                {
                    return "请修改查询范围或检查材料名称！";
                }

                // The last row is measured on column B (name), and template rows after it are
                // trimmed up to row 102.
                nRow = GetLastUsedRowInColumn(worksheet, 2);
                DeleteRowsAfterLastData(worksheet, nRow, 102, true);
                SelectRange(worksheet, "B1");

                CommitSearchTemplateUndo(ref undoToken, "撤销 清单单价查询 操作");
                return "";
            }
            catch (Exception ex)
            {
                return "无法查询该清单，请重新输入清单名词！";
            }
            finally
            {
                AbortSearchTemplateUndo(ref undoToken, ownerWorkbook, workbook);
            }

        }

        /// <summary>
        /// Doubling apostrophes keeps user text inside its SQL string literal, for example a'b
        /// becomes a''b. Null stays null and adds nothing when concatenated. The % and _ characters
        /// are left as they are, so they still act as LIKE wildcards.
        /// </summary>
        private static string EscapeSqlText(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// The active workbook is recorded as owner before anything opens. The undo transaction is
        /// then started and the template workbook created, and both the new workbook and the window
        /// view are snapshotted. If the transaction cannot restore exactly, the method throws, and
        /// its catch undoes its own work before rethrowing. Because undoToken is an out parameter
        /// set back to null, the caller sees no open transaction, and the caller's workbook
        /// variable stays null.
        /// </summary>
        private static Excel.Workbook OpenSearchTemplateWithUndo(Excel.Application xlApp, string filePath, out string undoToken, out Excel.Workbook ownerWorkbook)
        {
            undoToken = null;
            ownerWorkbook = xlApp != null ? xlApp.ActiveWorkbook : null;
            Excel.Workbook searchWorkbook = null;

            try
            {
                undoToken = UnDoManager.Begin("MelraTec");
                // The token is also stored in UnDoManager.token, besides being returned to the
                // caller.
                UnDoManager.token = undoToken;
                searchWorkbook = ExcelUndoTransaction.OpenWorkbookFromTemplate(xlApp, filePath);
                UnDoManager.SnapshotCreatedWorkbook(undoToken, ownerWorkbook, searchWorkbook);
                UnDoManager.SnapshotWindowView(undoToken, xlApp);
                string snapshotReason;
                // This throw is caught by this method's own catch, which closes the half-built
                // workbook and aborts before passing the exception on.
                if (!UnDoManager.CanRestoreExactly(undoToken, out snapshotReason))
                {
                    throw new InvalidOperationException("无法创建查询工作簿的完整撤销快照：" + snapshotReason);
                }
                return searchWorkbook;
            }
            catch
            {
                try
                {
                    if (searchWorkbook != null)
                    {
                        searchWorkbook.Close(false);
                    }
                }
                catch
                {
                }

                try
                {
                    if (ownerWorkbook != null)
                    {
                        ownerWorkbook.Activate();
                    }
                }
                catch
                {
                }

                if (!string.IsNullOrEmpty(undoToken))
                {
                    UnDoManager.Abort(undoToken);
                    undoToken = null;
                }

                // Rethrowing without an argument keeps the original stack trace, and the caller's
                // catch turns it into its own error message.
                throw;
            }
        }

        /// <summary>
        /// Nulling the token through ref is what turns the later AbortSearchTemplateUndo in the
        /// caller's finally block into a no-op after a successful commit.
        /// </summary>
        private static void CommitSearchTemplateUndo(ref string undoToken, string title)
        {
            if (string.IsNullOrEmpty(undoToken))
            {
                return;
            }

            UnDoManager.Commit(undoToken, title);
            undoToken = null;
        }

        /// <summary>
        /// The order is: close the created workbook without saving, reactivate the owner, then
        /// abort. Errors in the first two steps are swallowed so that Abort is still reached. A
        /// null token means nothing is open, or the work has already been committed, and returns at
        /// once.
        /// </summary>
        private static void AbortSearchTemplateUndo(ref string undoToken, Excel.Workbook ownerWorkbook, Excel.Workbook createdWorkbook)
        {
            if (string.IsNullOrEmpty(undoToken))
            {
                return;
            }

            try
            {
                if (createdWorkbook != null)
                {
                    createdWorkbook.Close(false);
                }
            }
            catch
            {
            }

            try
            {
                if (ownerWorkbook != null)
                {
                    ownerWorkbook.Activate();
                }
            }
            catch
            {
            }

            UnDoManager.Abort(undoToken);
            undoToken = null;
        }

        /// <summary>
        /// Only the workbook's active sheet is used. A null workbook, or an active sheet that is
        /// not a worksheet (for example a chart sheet), throws so that the caller's catch returns
        /// its error message.
        /// </summary>
        private static Excel.Worksheet GetTemplateActiveWorksheet(Excel.Workbook workbook, Excel.Application app)
        {
            Excel.Worksheet worksheet = workbook != null ? workbook.ActiveSheet as Excel.Worksheet : null;
            if (worksheet == null)
            {
                throw new InvalidOperationException("无法获取查询模板工作表。");
            }

            return worksheet;
        }

        /// <summary>
        /// The whole table is written with a single Value2 assignment of a 2-D array instead of one
        /// COM call per cell. Every value is passed as text, and DBNull becomes an empty string.
        /// Example: 3 rows and 4 columns at (2, 1) fill A2:D4. An empty table or one without
        /// columns writes nothing.
        /// </summary>
        private static void WriteDataTableToWorksheet(Excel.Worksheet worksheet, DataTable table, int startRow, int startColumn)
        {
            if (worksheet == null)
            {
                throw new ArgumentNullException("worksheet");
            }

            if (table == null || table.Rows.Count == 0 || table.Columns.Count == 0)
            {
                return;
            }

            object[,] values = new object[table.Rows.Count, table.Columns.Count];
            for (int rowIndex = 0; rowIndex < table.Rows.Count; rowIndex++)
            {
                for (int columnIndex = 0; columnIndex < table.Columns.Count; columnIndex++)
                {
                    values[rowIndex, columnIndex] = Convert.ToString(table.Rows[rowIndex][columnIndex]);
                }
            }

            Excel.Range targetRange = null;
            try
            {
                targetRange = CreateWorksheetRange(
                    worksheet,
                    startRow,
                    startColumn,
                    startRow + table.Rows.Count - 1,
                    startColumn + table.Columns.Count - 1);
                targetRange.Value2 = values;
            }
            finally
            {
                ReleaseComObject(targetRange);
            }
        }



        /// <summary>
        /// 根据DEstyle，设置定额号转换代码
        /// </summary>
        public string DEZL(string DEstr, int DEstyle)
        {
            try
            {
                if (ExcelFunction.IsNumber(DEstr)) return DEstr;
                DEstr = DEstr.Replace("－", "-");
                string str;
                int i, j, k;
                string xmlx, strtxt1, strtxt2, strtxt3;
                int strlen = DEstr.Length;
                switch (DEstyle)
                {
                    case 6:
                        #region
                        {
                            if (Countstr(DEstr, "-") != 3)
                                return "";

                            // The search starts at index 1, so a hyphen in the first position is
                            // not taken as the first separator.
                            i = DEstr.IndexOf("-", 1);
                            j = DEstr.IndexOf("-", i + 1);
                            k = DEstr.IndexOf("-", j + 1);

                            xmlx = DEstr.Substring(0, i);
                            strtxt1 = DEstr.Substring(i + 1, j - i - 1);
                            strtxt2 = DEstr.Substring(j + 1, k - j - 1);
                            strtxt3 = DEstr.Substring(DEstr.Length - (strlen - k - 1), (strlen - k - 1));
                            str = xmlx + ("0" + strtxt1).Substring(("0" + strtxt1).Length - 2, 2) + ("0" + strtxt2).Substring(("0" + strtxt2).Length - 2, 2) + ("00" + strtxt3).Substring(("00" + strtxt3).Length - 3, 3);
                        }
                        #endregion
                        break;
                    case 3:
                        #region
                        {
                            if (Countstr(DEstr, "-") != 2)
                                return "";

                            i = DEstr.IndexOf("-", 1);
                            j = DEstr.IndexOf("-", i + 1);
                            xmlx = DEstr.Substring(0, i - 1);
                            strtxt1 = DEstr.Substring(i + 1, j - i - 1);
                            strtxt2 = DEstr.Substring(DEstr.Length - strlen - j, (strlen - j));
                            str = xmlx + ("0" + strtxt1).Substring(("0" + strtxt1).Length - 2, 2) + ("00" + strtxt2).Substring(("00" + strtxt2).Length - 3, 3);
                        }
                        #endregion
                        break;
                    default:
                        str = "";
                        break;
                }
                return str;
            }
            catch (Exception Ex) { return "定额号格式错误！"; }
        }
        /// <summary>
        /// 定额号替换，替换两部分，一部分用于工料机查询（6S-33-109-020），一部分用于检索后生成但愿表（6S-33-109）
        /// </summary>
        /// <param name="DEZMCode"></param>
        /// <param name="DEstyle"></param>
        /// <returns></returns>
        public (string fullCode, string partialCode) ReplaceDEZLWithPartial(string DEZMCode, int DEstyle)
        {
            // The full code identifies the single item, and the partial code identifies its table,
            // which EJRoadDEGLJ sends to the service. Styles without a rule, and inputs a rule
            // cannot split, return the input unchanged in both places.
            ReplaceDEZMCode replaceRule = GetReplaceRule(DEstyle);

            switch (replaceRule)
            {
                case ReplaceDEZMCode.Replace1123:
                    return Replace1123WithPartial(DEZMCode);
                case ReplaceDEZMCode.Replace1223:
                    return Replace1223WithPartial(DEZMCode);
                case ReplaceDEZMCode.Replace123:
                    return Replace123WithPartial(DEZMCode);
                case ReplaceDEZMCode.Replace133:
                    return Replace133WithPartial(DEZMCode);
                case ReplaceDEZMCode.Replace13:
                    return Replace13WithPartial(DEZMCode);
                case ReplaceDEZMCode.Replace1333OR133:
                    return Replace1333OR133WithPartial(DEZMCode);
                case ReplaceDEZMCode.NotReplace:
                default:
                    return (DEZMCode, DEZMCode);
            }
        }

        /// <summary>
        /// 根据定额样式获取替换规则
        /// </summary>
        private ReplaceDEZMCode GetReplaceRule(int DEstyle)
        {
            // Each rule name gives the digit widths of the code's segments, for example Replace133
            // pads segments to 1, 3 and 3 digits. Styles 327 and 328 are listed explicitly but
            // behave the same as the default. Style 31, which EJRoadDEGLJ treats specially, falls
            // into the default.
            switch (DEstyle)
            {
                case 1:
                    return ReplaceDEZMCode.Replace1123;

                case 2:
                case 6:
                    return ReplaceDEZMCode.Replace1223;

                case 3:
                case 11:
                case 102:
                    return ReplaceDEZMCode.Replace123;

                case 21:
                case 201:
                case 202:
                case 203:
                case 204:
                case 205:
                case 206:
                case 207:
                case 208:
                case 209:
                case 210:
                case 211:
                case 212:
                case 213:
                case 214:
                case 215:
                case 216:
                case 217:
                case 218:
                case 219:
                case 220:
                case 301:
                    return ReplaceDEZMCode.Replace133;

                case 32:
                    return ReplaceDEZMCode.Replace13;

                case 327:
                case 328:
                    return ReplaceDEZMCode.NotReplace;

                case 331:
                case 332:
                case 333:
                case 334:
                case 335:
                case 336:
                case 337:
                case 338:
                case 339:
                case 340:
                case 341:
                case 342:
                case 343:
                case 344:
                case 345:
                case 346:
                case 347:
                case 348:
                case 349:
                case 350:
                case 351:
                case 352:
                case 353:
                case 354:
                case 355:
                    return ReplaceDEZMCode.Replace1333OR133;

                default:
                    return ReplaceDEZMCode.NotReplace;
            }
        }

        /// <summary>
        /// 1-1-2-3 替换
        /// </summary>
        private (string fullCode, string partialCode) Replace1123WithPartial(string DEZMCode)
        {
            // Example: "6-3-9-20" becomes the full code "6309020" and the partial code "6309".
            // Fewer than four hyphen-separated parts returns the input unchanged, and any parts
            // after the fourth are ignored.
            if (string.IsNullOrEmpty(DEZMCode))
                return (DEZMCode, DEZMCode);

            try
            {
                string[] parts = DEZMCode.Split('-');
                if (parts.Length < 4)
                    return (DEZMCode, DEZMCode);

                // 处理各部分补零
                string part1 = GetFormattedPart(parts[0], 1);
                string part2 = GetFormattedPart(parts[1], 1);
                string part3 = GetFormattedPart(parts[2], 2);
                string part4 = GetFormattedPart(parts[3], 3);

                string fullCode = part1 + part2 + part3 + part4;
                string partialCode = part1 + part2 + part3;

                return (fullCode, partialCode);
            }
            catch
            {
                return (DEZMCode, DEZMCode);
            }
        }

        /// <summary>
        /// 1-2-2-3 替换
        /// </summary>
        private (string fullCode, string partialCode) Replace1223WithPartial(string DEZMCode)
        {
            // Example: "6-3-9-20" becomes the full code "60309020" and the partial code "60309",
            // the same full code as DEZL style 6. Fewer than four parts returns the input
            // unchanged.
            if (string.IsNullOrEmpty(DEZMCode))
                return (DEZMCode, DEZMCode);

            try
            {
                string[] parts = DEZMCode.Split('-');
                if (parts.Length < 4)
                    return (DEZMCode, DEZMCode);

                // 处理各部分补零
                string part1 = GetFormattedPart(parts[0], 1);
                string part2 = GetFormattedPart(parts[1], 2);
                string part3 = GetFormattedPart(parts[2], 2);
                string part4 = GetFormattedPart(parts[3], 3);

                string fullCode = part1 + part2 + part3 + part4;
                string partialCode = part1 + part2 + part3;

                return (fullCode, partialCode);
            }
            catch
            {
                return (DEZMCode, DEZMCode);
            }
        }

        /// <summary>
        /// 1-2-3 替换
        /// </summary>
        private (string fullCode, string partialCode) Replace123WithPartial(string DEZMCode)
        {
            // Example: "2-5-7" becomes the full code "205007" and the partial code "205". Fewer
            // than three parts returns the input unchanged.
            if (string.IsNullOrEmpty(DEZMCode))
                return (DEZMCode, DEZMCode);

            try
            {
                string[] parts = DEZMCode.Split('-');
                if (parts.Length < 3)
                    return (DEZMCode, DEZMCode);

                // 处理各部分补零
                string part1 = GetFormattedPart(parts[0], 1);
                string part2 = GetFormattedPart(parts[1], 2);
                string part3 = GetFormattedPart(parts[2], 3);

                string fullCode = part1 + part2 + part3;
                string partialCode = part1 + part2;

                return (fullCode, partialCode);
            }
            catch
            {
                return (DEZMCode, DEZMCode);
            }
        }

        /// <summary>
        /// 1-3-3 替换
        /// </summary>
        private (string fullCode, string partialCode) Replace133WithPartial(string DEZMCode)
        {
            // Example: "2-5-7" becomes the full code "2005007", with the first segment plus the
            // padded second as the partial code "2005".
            if (string.IsNullOrEmpty(DEZMCode))
                return (DEZMCode, DEZMCode);

            try
            {
                string[] parts = DEZMCode.Split('-');
                if (parts.Length < 3)
                    return (DEZMCode, DEZMCode);

                // 处理各部分补零
                string part1 = GetFormattedPart(parts[0], 1);
                string part2 = GetFormattedPart(parts[1], 3);
                string part3 = GetFormattedPart(parts[2], 3);

                string fullCode = part1 + part2 + part3;
                string partialCode = part1 + part2;       // 前4位

                return (fullCode, partialCode);
            }
            catch
            {
                return (DEZMCode, DEZMCode);
            }
        }

        /// <summary>
        /// 1-3 替换
        /// </summary>
        private (string fullCode, string partialCode) Replace13WithPartial(string DEZMCode)
        {
            // Example: "4-12" becomes the full code "4012" and the partial code "4", the first
            // segment alone.
            if (string.IsNullOrEmpty(DEZMCode))
                return (DEZMCode, DEZMCode);

            try
            {
                string[] parts = DEZMCode.Split('-');
                if (parts.Length < 2)
                    return (DEZMCode, DEZMCode);

                // 处理各部分补零
                string part1 = GetFormattedPart(parts[0], 1);
                string part2 = GetFormattedPart(parts[1], 3);

                string fullCode = part1 + part2;
                string partialCode = part1;       // 前1位

                return (fullCode, partialCode);
            }
            catch
            {
                return (DEZMCode, DEZMCode);
            }
        }

        /// <summary>
        /// 1333或133 替换
        /// </summary>
        private (string fullCode, string partialCode) Replace1333OR133WithPartial(string DEZMCode)
        {
            // The number of parts decides the layout: three parts are treated like Replace133, and
            // four parts pad each segment after the first to three digits. Example: "3-1-2-5"
            // becomes "3001002005", with the partial code "3001002". Five or more parts return the
            // input unchanged.
            if (string.IsNullOrEmpty(DEZMCode))
                return (DEZMCode, DEZMCode);

            try
            {
                string[] parts = DEZMCode.Split('-');
                if (parts.Length < 3)
                    return (DEZMCode, DEZMCode);

                string fullCode, partialCode;

                if (parts.Length == 3)
                {
                    // 133格式
                    string part1 = GetFormattedPart(parts[0], 1);
                    string part2 = GetFormattedPart(parts[1], 3);
                    string part3 = GetFormattedPart(parts[2], 3);

                    fullCode = part1 + part2 + part3;
                    partialCode = part1 + part2;       // 前4位
                }
                else if (parts.Length == 4)
                {
                    // 1333格式
                    string part1 = GetFormattedPart(parts[0], 1);
                    string part2 = GetFormattedPart(parts[1], 3);
                    string part3 = GetFormattedPart(parts[2], 3);
                    string part4 = GetFormattedPart(parts[3], 3);

                    fullCode = part1 + part2 + part3 + part4;  // 完整10位
                    partialCode = part1 + part2 + part3;       // 前7位
                }
                else
                {
                    return (DEZMCode, DEZMCode);
                }

                return (fullCode, partialCode);
            }
            catch
            {
                return (DEZMCode, DEZMCode);
            }
        }


        /// <summary>
        /// 获取格式化后的部分（补零）
        /// </summary>
        private string GetFormattedPart(string input, int targetLength)
        {
            // This only pads and never truncates. Examples: ("7", 3) gives "007", ("", 2) gives
            // "00", and ("1234", 3) stays "1234". An empty part, such as the one produced by a
            // leading or doubled hyphen, becomes all zeros.
            if (string.IsNullOrEmpty(input))
                return new string('0', targetLength);

            if (input.Length < targetLength)
                return input.PadLeft(targetLength, '0');

            return input;
        }

        /// <summary>
        /// 定额项目之类
        /// </summary>
        /// <param name="DEZMCode"></param>
        /// <param name="isStyle"></param>
        /// <returns></returns>
        public string XMZL(string DEZMCode, int isStyle)
        {
            string str = string.Empty;
            if (isStyle == 1)
            {
                return "'" + DEZMCode.Substring(0, 1) + "-" + (int)Microsoft.VisualBasic.Conversion.Val(DEZMCode.Substring(1, 1)) + "-" + ((int)Microsoft.VisualBasic.Conversion.Val(DEZMCode.Substring(DEZMCode.Length - 2, 2))) + "  ' ";
            }
            else if ((isStyle == 2) || (isStyle == 6))
            {
                return "'" + DEZMCode.Substring(0, 1) + "-" + (int)Microsoft.VisualBasic.Conversion.Val(DEZMCode.Substring(1, 2)) + "-" + ((int)Microsoft.VisualBasic.Conversion.Val(DEZMCode.Substring(DEZMCode.Length - 2, 2))) + "  ' ";
            }
            else if (isStyle == 3)
            {
                return "'" + DEZMCode.Substring(0, 1) + "-" + ((int)Microsoft.VisualBasic.Conversion.Val(DEZMCode.Substring(1, 2))) + "  ' ";
            }
            else if (isStyle == 11)
            {
                return "'" + DEZMCode.Substring(0, 1) + "-" + ((int)Microsoft.VisualBasic.Conversion.Val(DEZMCode.Substring(1, 2))) + "  ' ";
            }
            else if (isStyle == 21)
            {
                return "'" + DEZMCode.Substring(0, 1) + "-" + ((int)Microsoft.VisualBasic.Conversion.Val(DEZMCode.Substring(1, 3))) + "  ' ";
            }
            else if (isStyle == 31)
            {
                return "'" + DEZMCode.Substring(0, 1) + "-" + ((int)Microsoft.VisualBasic.Conversion.Val(DEZMCode.Substring(1, 2))) + "  ' ";
            }
            else if (isStyle == 32)
            {
                return "'" + DEZMCode.Substring(0, 1) + "  ' ";
            }
            if ((isStyle >= 101) && (isStyle <= 199))
            {
                return "'" + DEZMCode.Substring(0, 1) + "-" + ((int)Microsoft.VisualBasic.Conversion.Val(DEZMCode.Substring(1, 2))) + "  ' ";
            }
            if ((isStyle >= 201) && (isStyle <= 399))
            {
                return "'" + DEZMCode.Substring(0, 1) + "-" + ((int)Microsoft.VisualBasic.Conversion.Val(DEZMCode.Substring(1, 3))) + "  ' ";
            }
            return str;
        }

        /// <summary>
        /// 统计字符串中的字符
        /// </summary>
        /// <param name="str"></param>
        /// <param name="finStr"></param>
        /// <returns></returns>
        private int Countstr(string str, string finStr)
        {
            // The count compares one-character substrings, so only a one-character finStr can ever
            // match. Example: "6-3-9-20" with "-" gives 3.
            int i, j;
            j = 0;
            for (i = 0; i < str.Length; i++)
            {
                if (str.Substring(i, 1) == finStr)
                    j++;
            }
            return j;
        }

        /// <summary>
        /// 创建工作表
        /// </summary>
        private void CreateSheet(Excel.Workbook workbook, int pageN, int dezmN, string DEZMCode, int maxDE, string SheetName)
        {
            // Only the workbook's active sheet is used as the page template. A null workbook or a
            // non-worksheet active sheet throws into the caller's catch.
            if (workbook == null)
            {
                throw new InvalidOperationException("无法获取查询模板工作簿。");
            }

            Excel.Worksheet worksheet = workbook.ActiveSheet as Excel.Worksheet;
            if (worksheet == null)
            {
                throw new InvalidOperationException("无法获取查询模板工作表。");
            }

            // A single page is named from 001 to the item count, for example "X001～007" for 7
            // items, or just "X001" for one item.
            if (pageN == 1)
            {
                if (dezmN == 1)
                    worksheet.Name = SheetName + "001";
                else
                    worksheet.Name = SheetName + "001～" + ("00" + dezmN.ToString()).Substring(("00" + dezmN.ToString()).Length - 3, 3);
            }
            else
            {
                // Each copy is inserted before sheet 1, so after pageN - 1 copies, indexes
                // 1..pageN all hold copies of the template sheet.
                for (int i = 1; i <= (pageN - 1); i++)
                {
                    Excel.Worksheet worksheet1 = (Excel.Worksheet)workbook.Sheets[1];
                    object befor = workbook.Sheets[1];
                    worksheet1.Copy(Type.Missing, befor); //前移动一页
                }
                // Each page is named for the item range it holds, and the last page ends at dezmN.
                // Example: 25 items with maxDE 10 give "X001～010", "X011～020" and "X021～025".
                // Numbers are padded to three digits but only the last three are kept. Excel
                // rejects duplicate or over-long sheet names, which would throw into the caller's
                // catch.
                for (int i = 1; i <= pageN; i++)//后半部自动循环表名
                {
                    string str = (maxDE * (i - 1) + 1).ToString();
                    if (i != pageN)
                    {
                        ((Excel.Worksheet)workbook.Sheets[i]).Name = SheetName + ("00" + str).Substring(("00" + str).Length - 3, 3) + "～" + ("00" + (maxDE * i).ToString()).Substring(("00" + (maxDE * i).ToString()).Length - 3, 3);
                    }
                    else
                    {
                        ((Excel.Worksheet)workbook.Sheets[i]).Name = SheetName + ("00" + str).Substring(("00" + str).Length - 3, 3) + "～" + ("00" + dezmN.ToString()).Substring(("00" + dezmN.ToString()).Length - 3, 3);
                    }

                }

            }
        }

        /// <summary>
        /// 给某区域加框
        /// </summary>
        /// <param name="rng"></param>
        private void AddBorder(Excel.Range rng)
        {
            // The left and right edge LineStyle is set to null, the top and bottom edges are drawn
            // as medium continuous lines, and the inside lines as hairlines.
            rng.Borders[Excel.XlBordersIndex.xlEdgeLeft].LineStyle = null;
            rng.Borders[Excel.XlBordersIndex.xlEdgeRight].LineStyle = null;

            rng.Borders[Excel.XlBordersIndex.xlEdgeTop].LineStyle = Excel.XlLineStyle.xlContinuous;
            rng.Borders[Excel.XlBordersIndex.xlEdgeTop].Weight = Excel.XlBorderWeight.xlMedium;

            rng.Borders[Excel.XlBordersIndex.xlEdgeBottom].LineStyle = Excel.XlLineStyle.xlContinuous;
            rng.Borders[Excel.XlBordersIndex.xlEdgeBottom].Weight = Excel.XlBorderWeight.xlMedium;

            rng.Borders[Excel.XlBordersIndex.xlInsideVertical].LineStyle = Excel.XlLineStyle.xlContinuous;
            rng.Borders[Excel.XlBordersIndex.xlInsideVertical].Weight = Excel.XlBorderWeight.xlHairline;

            rng.Borders[Excel.XlBordersIndex.xlInsideHorizontal].LineStyle = Excel.XlLineStyle.xlContinuous;
            rng.Borders[Excel.XlBordersIndex.xlInsideHorizontal].Weight = Excel.XlBorderWeight.xlHairline;
        }

        /// <summary>
        /// 高级检索清单时清单输出
        /// </summary>
        private string OpenQingDang(string BoqID)
        {
            #region 新建查询Sheet
            string xlTemplatePath = "";

            xlTemplatePath = $"{MiravikInfo.CurrentPath}Resources\\".Replace("bin\\Debug\\", "");

            xlTemplatePath += @"SearchModel\工程量清单.xltx";
            Excel.Application xlApp = Globals.ThisAddIn.Application;
            #endregion

            #region 高级检索输出清单
            string str = string.Empty;
            string selectQuery;
            selectQuery = "SELECT SNshort, BOQName, Unit1, Quantity1, UnitPrice1, Amount1 FROM QD_BOQ1 Where BoqID = " + BoqID + " ORDER BY SortNo"; //生成分项单价表                 
            #endregion

            //工程名称
            str = "SELECT QD_ProjectList.ProjectName FROM QD_ProjectList INNER JOIN QD_BOQlist ON QD_ProjectList.ProjectID = QD_BOQlist.ProjectID Where QD_BOQlist.BoqID = " + BoqID;

            str = "SELECT BDname From QD_BOQlist Where BoqID = " + BoqID;

            // Only the sheet that is active at call time is checked: a blank B5:B10000 returns a
            // message. Otherwise the rows after the last filled B cell up to row 10000 are
            // deleted, A5 is selected, and null is returned.
            if (!RangeHasAnyValue(xlApp.ActiveSheet as Excel.Worksheet, "B5:B10000"))
            {
                return "没有相应的清单，请重新查询！";
            }

            nRow = GetLastUsedRowInColumn(xlApp.ActiveSheet as Excel.Worksheet, 2);
            DeleteRowsAfterLastData(xlApp.ActiveSheet as Excel.Worksheet, nRow, 10000, false);
            ((Excel.Worksheet)xlApp.ActiveSheet).Range["A5"].Select();
            return null;
        }

        /// <summary>
        /// Row and column numbers are turned into an A1 range address. Example: (3, 6, 17, 15)
        /// gives "F3:O17". The caller owns the returned Range and releases it with
        /// ReleaseComObject.
        /// </summary>
        private static Excel.Range CreateWorksheetRange(Excel.Worksheet worksheet, int startRow, int startColumn, int endRow, int endColumn)
        {
            if (worksheet == null)
            {
                throw new InvalidOperationException("无法获取目标工作表。");
            }

            return worksheet.get_Range(
                BuildCellAddress(startRow, startColumn) + ":" + BuildCellAddress(endRow, endColumn),
                Type.Missing);
        }

        /// <summary>
        /// Sheet indexes are 1-based. A sheet that is not a worksheet, or a null workbook, throws
        /// InvalidOperationException. An index past the last sheet fails inside the COM call.
        /// </summary>
        private static Excel.Worksheet GetWorkbookWorksheet(Excel.Workbook workbook, int index)
        {
            Excel.Worksheet worksheet = workbook == null ? null : workbook.Sheets[index] as Excel.Worksheet;
            if (worksheet == null)
            {
                throw new InvalidOperationException("无法获取查询模板工作表。");
            }

            return worksheet;
        }

        /// <summary>
        /// A one-cell range is created, given its value through Value2 and released even when the
        /// assignment throws.
        /// </summary>
        private static void SetCellValue(Excel.Worksheet worksheet, int row, int column, object value)
        {
            Excel.Range targetRange = null;
            try
            {
                targetRange = CreateWorksheetRange(worksheet, row, column, row, column);
                targetRange.Value2 = value;
            }
            finally
            {
                ReleaseComObject(targetRange);
            }
        }

        /// <summary>
        /// The range is formatted and then released in finally, so a failing assignment does not
        /// leave the COM reference held.
        /// </summary>
        private static void SetRangeNumberFormat(Excel.Worksheet worksheet, int startRow, int startColumn, int endRow, int endColumn, string numberFormat)
        {
            Excel.Range targetRange = null;
            try
            {
                targetRange = CreateWorksheetRange(worksheet, startRow, startColumn, endRow, endColumn);
                targetRange.NumberFormat = numberFormat;
            }
            finally
            {
                ReleaseComObject(targetRange);
            }
        }

        /// <summary>
        /// A null worksheet makes this do nothing. Excel raises an error when selecting a range on
        /// an inactive sheet, so callers select the sheet first.
        /// </summary>
        private static void SelectRange(Excel.Worksheet worksheet, string address)
        {
            Excel.Range targetRange = null;
            try
            {
                targetRange = worksheet == null ? null : worksheet.get_Range(address, Type.Missing);
                if (targetRange == null)
                {
                    return;
                }

                targetRange.Select();
            }
            finally
            {
                ReleaseComObject(targetRange);
            }
        }

        /// <summary>
        /// The array dimensions are swapped so that each DataTable column becomes a worksheet row
        /// and each record becomes a worksheet column. Example: 2 columns and 10 records at (3, 6)
        /// fill F3:O4, one item per column.
        /// </summary>
        private static void WriteDataTableTransposedToWorksheet(Excel.Worksheet worksheet, DataTable table, int startRow, int startColumn)
        {
            if (worksheet == null)
            {
                throw new ArgumentNullException("worksheet");
            }

            if (table == null || table.Rows.Count == 0 || table.Columns.Count == 0)
            {
                return;
            }

            object[,] values = new object[table.Columns.Count, table.Rows.Count];
            for (int rowIndex = 0; rowIndex < table.Rows.Count; rowIndex++)
            {
                for (int columnIndex = 0; columnIndex < table.Columns.Count; columnIndex++)
                {
                    values[columnIndex, rowIndex] = Convert.ToString(table.Rows[rowIndex][columnIndex]);
                }
            }

            Excel.Range targetRange = null;
            try
            {
                targetRange = CreateWorksheetRange(
                    worksheet,
                    startRow,
                    startColumn,
                    startRow + table.Columns.Count - 1,
                    startColumn + table.Rows.Count - 1);
                targetRange.Value2 = values;
            }
            finally
            {
                ReleaseComObject(targetRange);
            }
        }

        /// <summary>
        /// Skipped names are compared ignoring case, and against column names with surrounding
        /// spaces trimmed. Example: 5 columns including IncrementalId written at (6, 2) fill B..E.
        /// If every column is skipped, nothing is written.
        /// </summary>
        private static void WriteDataTableToWorksheetSkippingColumns(Excel.Worksheet worksheet, DataTable table, int startRow, int startColumn, params string[] skipColumnNames)
        {
            if (worksheet == null)
            {
                throw new ArgumentNullException("worksheet");
            }

            if (table == null || table.Rows.Count == 0 || table.Columns.Count == 0)
            {
                return;
            }

            HashSet<string> skippedColumns = new HashSet<string>(skipColumnNames ?? new string[0], StringComparer.OrdinalIgnoreCase);
            List<DataColumn> exportColumns = new List<DataColumn>();
            foreach (DataColumn column in table.Columns)
            {
                if (!skippedColumns.Contains(column.ColumnName.Trim()))
                {
                    exportColumns.Add(column);
                }
            }

            if (exportColumns.Count == 0)
            {
                return;
            }

            object[,] values = new object[table.Rows.Count, exportColumns.Count];
            for (int rowIndex = 0; rowIndex < table.Rows.Count; rowIndex++)
            {
                for (int exportColumnIndex = 0; exportColumnIndex < exportColumns.Count; exportColumnIndex++)
                {
                    values[rowIndex, exportColumnIndex] = Convert.ToString(table.Rows[rowIndex][exportColumns[exportColumnIndex]]);
                }
            }

            Excel.Range targetRange = null;
            try
            {
                targetRange = CreateWorksheetRange(
                    worksheet,
                    startRow,
                    startColumn,
                    startRow + table.Rows.Count - 1,
                    startColumn + exportColumns.Count - 1);
                targetRange.Value2 = values;
            }
            finally
            {
                ReleaseComObject(targetRange);
            }
        }

        /// <summary>
        /// The numbers 1..count are written as one column in a single call. Example: count 12 at
        /// (6, 1) fills A6:A17. Zero or a negative count writes nothing.
        /// </summary>
        private static void WriteSequenceToWorksheet(Excel.Worksheet worksheet, int startRow, int startColumn, int count)
        {
            if (count <= 0)
            {
                return;
            }

            object[,] values = new object[count, 1];
            for (int rowOffset = 0; rowOffset < count; rowOffset++)
            {
                values[rowOffset, 0] = rowOffset + 1;
            }

            Excel.Range targetRange = null;
            try
            {
                targetRange = CreateWorksheetRange(worksheet, startRow, startColumn, startRow + count - 1, startColumn);
                targetRange.Value2 = values;
            }
            finally
            {
                ReleaseComObject(targetRange);
            }
        }

        /// <summary>
        /// The row part uses the invariant culture so the address never picks up locale-specific
        /// digit formatting.
        /// </summary>
        private static string BuildCellAddress(int row, int column)
        {
            return BuildColumnAddress(column) + row.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Columns are converted to letters in bijective base 26: 1 is A, 26 is Z and 27 is AA.
        /// Example for 28: decrementing to 27 gives 27 % 26 = 1, which is "B", and 27 / 26 = 1;
        /// decrementing to 0 gives "A"; the result is "AB". Zero or a negative column throws.
        /// </summary>
        private static string BuildColumnAddress(int column)
        {
            if (column <= 0)
            {
                throw new ArgumentOutOfRangeException("column");
            }

            string address = string.Empty;
            while (column > 0)
            {
                column--;
                address = ((char)('A' + (column % 26))) + address;
                column /= 26;
            }

            return address;
        }

        /// <summary>
        /// This mirrors Ctrl+Up from the sheet's last row. If Rows.Count cannot be read, it falls
        /// back to 65536, the older .xls limit. An empty column returns 1, the same as a column
        /// with data only in row 1, and a null worksheet also returns 1.
        /// </summary>
        private static int GetLastUsedRowInColumn(Excel.Worksheet worksheet, int column)
        {
            if (worksheet == null)
            {
                return 1;
            }

            Excel.Range lastRowRange = null;
            Excel.Range upRange = null;
            try
            {
                int maxRows = 1048576;
                try
                {
                    maxRows = Convert.ToInt32(worksheet.Rows.Count);
                }
                catch
                {
                    maxRows = 65536;
                }

                lastRowRange = worksheet.get_Range(BuildCellAddress(maxRows, column), Type.Missing);
                upRange = lastRowRange == null ? null : lastRowRange.get_End(Excel.XlDirection.xlUp);
                return upRange == null ? 1 : upRange.Row;
            }
            finally
            {
                ReleaseComObject(upRange);
                ReleaseComObject(lastRowRange);
            }
        }

        /// <summary>
        /// Whole rows from lastDataRow + 1 through templateEndRow are deleted. Example: last data
        /// row 21 and end row 102 delete "22:102". Nothing happens when the data already reaches
        /// the end row. keepLegacyShift only chooses whether Delete receives the shift-left
        /// argument or none.
        /// </summary>
        private static void DeleteRowsAfterLastData(Excel.Worksheet worksheet, long lastDataRow, int templateEndRow, bool keepLegacyShift)
        {
            if (worksheet == null || templateEndRow <= 0 || lastDataRow >= templateEndRow)
            {
                return;
            }

            Excel.Range deleteRange = null;
            try
            {
                deleteRange = worksheet.get_Range(
                    (lastDataRow + 1L).ToString(CultureInfo.InvariantCulture) + ":" + templateEndRow.ToString(CultureInfo.InvariantCulture),
                    Type.Missing);
                if (deleteRange == null)
                {
                    return;
                }

                if (keepLegacyShift)
                {
                    deleteRange.Delete(Excel.XlDeleteShiftDirection.xlShiftToLeft);
                }
                else
                {
                    deleteRange.Delete(Type.Missing);
                }
            }
            finally
            {
                ReleaseComObject(deleteRange);
            }
        }

        /// <summary>
        /// A single-cell range returns a scalar through Value2 rather than an array, and that case
        /// is handled separately. Cells holding only whitespace count as empty. On a COM error the
        /// check logs and answers true, so callers keep their output instead of reporting an empty
        /// result.
        /// </summary>
        private static bool RangeHasAnyValue(Excel.Worksheet worksheet, string address)
        {
            if (worksheet == null || string.IsNullOrWhiteSpace(address))
            {
                return false;
            }

            Excel.Range targetRange = null;
            try
            {
                targetRange = worksheet.get_Range(address, Type.Missing);
                object valueObject = targetRange == null ? null : targetRange.Value2;
                object[,] matrix = valueObject as object[,];
                if (matrix == null)
                {
                    return !string.IsNullOrWhiteSpace(Convert.ToString(valueObject));
                }

                int lowerRow = matrix.GetLowerBound(0);
                int upperRow = matrix.GetUpperBound(0);
                int lowerColumn = matrix.GetLowerBound(1);
                int upperColumn = matrix.GetUpperBound(1);
                for (int rowIndex = lowerRow; rowIndex <= upperRow; rowIndex++)
                {
                    for (int columnIndex = lowerColumn; columnIndex <= upperColumn; columnIndex++)
                    {
                        if (!string.IsNullOrWhiteSpace(Convert.ToString(matrix[rowIndex, columnIndex])))
                        {
                            return true;
                        }
                    }
                }

                return false;
            }
            catch (Exception ex)
            {
                Miravik.Common.LogHelper.Info("检查区域是否有数据失败，按有数据继续处理: " + address + ", " + ex.Message);
                return true;
            }
            finally
            {
                ReleaseComObject(targetRange);
            }
        }

        /// <summary>
        /// A failure to hide the column is only logged, so the search result is still shown with
        /// the column visible.
        /// </summary>
        private static void HideWorksheetColumn(Excel.Worksheet worksheet, string columnAddress)
        {
            if (worksheet == null || string.IsNullOrWhiteSpace(columnAddress))
            {
                return;
            }

            Excel.Range columnRange = null;
            try
            {
                columnRange = worksheet.get_Range(columnAddress, Type.Missing);
                if (columnRange != null)
                {
                    columnRange.Hidden = true;
                }
            }
            catch (Exception ex)
            {
                Miravik.Common.LogHelper.Info("隐藏查询结果列失败，已继续输出: " + columnAddress + ", " + ex.Message);
            }
            finally
            {
                ReleaseComObject(columnRange);
            }
        }

        /// <summary>
        /// Each helper releases the Range it created so that Excel is not left holding references.
        /// Null values and objects that are not COM objects are ignored, and release errors are
        /// only logged.
        /// </summary>
        private static void ReleaseComObject(object comObject)
        {
            if (comObject == null || !Marshal.IsComObject(comObject))
            {
                return;
            }

            try
            {
                Marshal.ReleaseComObject(comObject);
            }
            catch (Exception ex)
            {
                Miravik.Common.LogHelper.Info("定额查询释放临时 COM 对象失败，已忽略: " + ex.Message);
            }
        }

        /// <summary>
        /// The form data is posted to the QuotaQuery action, and there are three possible outcomes.
        /// A blank or "0" reply returns an empty JObject, StatusCode 204 returns null, and any
        /// other reply returns the parsed object. A reply that is not JSON, or one without
        /// StatusCode, throws to the caller.
        /// </summary>
        public JObject RequestAPI(string formData)
        {
            JObject drvResults = new JObject();
            string dezmCode = CloundUrlMethod.SetClound("/serve/FunctionAPI.ashx?action=QuotaQuery", formData);
            if (!string.IsNullOrWhiteSpace(dezmCode) && dezmCode != "0")
            {
                drvResults = JObject.Parse(dezmCode);
                if (drvResults["StatusCode"].ToString() == "204")
                {
                    drvResults = null;
                }
            }
            return drvResults;
        }
    }
}
