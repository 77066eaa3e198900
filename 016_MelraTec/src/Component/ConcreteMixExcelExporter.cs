/*
 * Turns a mix-design query result into a new, styled worksheet in the active Excel or WPS workbook
 * and registers it as one undoable step. The JSON is first turned into a sparse grid of cell
 * values in memory, so bad input fails before the workbook is touched. Then, on the Excel
 * dispatcher thread, a sheet is appended after the last sheet and filled, styled and set up for
 * printing inside an undo transaction. If the commit fails or the write stops partway, the code
 * either registers the partial change for undo or deletes the new sheet, but only when it can
 * prove the sheet count is unchanged apart from that sheet.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Miravik.Common;
using MelraTec.Common;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json.Linq;

namespace MelraTec.Component
{
    public static class ConcreteMixExcelExporter
    {
        private const string ReferenceNote = "配合比根据相关规范整理，仅供参考；施工时应根据试验数据进行修正。";
        /// <summary>
        /// Colours are converted once to OLE colour integers, the form the interop Color properties
        /// take; Border is the line colour for the framed blocks, Ink the body text colour.
        /// </summary>
        private static readonly int Navy = ColorTranslator.ToOle(Color.FromArgb(31, 78, 121));
        private static readonly int PaleBlue = ColorTranslator.ToOle(Color.FromArgb(221, 235, 247));
        private static readonly int Border = ColorTranslator.ToOle(Color.FromArgb(207, 219, 230));
        private static readonly int Ink = ColorTranslator.ToOle(Color.FromArgb(43, 57, 70));

        /// <summary>
        /// Sparse cell map with 1-based sheet coordinates, so column 2 is B; Set overwrites any
        /// earlier value at the same key. LastRow gives the write and print extent, and Style also
        /// uses it to tell the layouts apart: 13 means concrete, 11 means mortar.
        /// </summary>
        private sealed class Report
        {
            public string OperationName { get; set; }
            public string SheetName { get; set; }
            public int LastRow { get; set; }
            public Dictionary<Tuple<int, int>, object> Cells { get; } =
                new Dictionary<Tuple<int, int>, object>();
            public void Set(int row, int column, object value)
            {
                Cells[Tuple.Create(row, column)] = value;
            }
        }

        public static async Task<ConcreteMixExcelExportResult> ExportAsync(
            JObject conditions,
            JObject queryResponse)
        {
            // The report is built on the caller's thread, so missing or non-numeric values throw
            // here before any COM call is made.
            Report report = BuildReport(conditions, queryResponse);
            ExcelStaDispatcher dispatcher = ExcelStaDispatcher.Instance;
            // When the caller is already on the dispatcher thread, the export runs inline instead
            // of being queued.
            if (dispatcher.IsOnDispatcherThread)
                return ExportOnSta(report);
            return await dispatcher.InvokeAsync(() => ExportOnSta(report))
                .ConfigureAwait(false);
        }

        private static ConcreteMixExcelExportResult ExportOnSta(Report report)
        {
            // The locals are declared outside the try so the catch and finally blocks can see how
            // far the export got and what to restore or release.
            Application app = null;
            Workbook workbook = null;
            Sheets sheets = null;
            Worksheet sheet = null;
            Worksheet originalSheet = null;
            Range originalSelection = null;
            ExcelUndoTransaction transaction = null;
            bool releaseApp = false;
            bool transactionBegan = false;
            bool sheetCreated = false;
            int originalSheetCount = 0;
            bool? originalGridlines = null;
            try
            {
                app = ExcelApplicationResolver.GetApplication(out releaseApp);
                workbook = app.ActiveWorkbook;
                // These checks return before the undo transaction begins, so each of these
                // failures leaves the workbook untouched.
                if (workbook == null)
                    return Failure("请先打开需要接收配合比的 Excel/WPS 工作簿。");
                if (workbook.ProtectStructure)
                    return Failure("工作簿结构受保护，无法新增配合比工作表。");
                if (workbook.ReadOnly)
                    return Failure("工作簿为只读，请在可编辑工作簿中输出。");
                originalSheet = app.ActiveSheet as Worksheet;
                if (originalSheet == null)
                    return Failure("请先切换到普通工作表，再输出配合比。");
                sheets = workbook.Sheets;
                originalSheetCount = sheets.Count;
                Sheets worksheets = workbook.Worksheets;
                // Sheets counts every sheet and Worksheets counts only normal worksheets, so any
                // difference means chart or other sheets exist, and the export is refused.
                if (worksheets == null || worksheets.Count != originalSheetCount)
                    return Failure("工作簿包含图表等非普通工作表，无法完整撤销本次输出。请换用普通工作表工作簿。");
                // The selection and gridline state are captured as best effort, only so that
                // TryRemoveUnregisteredSheet can restore them; a null value just skips that
                // restore.
                try { originalSelection = app.Selection as Range; }
                catch { }
                try { originalGridlines = app.ActiveWindow?.DisplayGridlines; }
                catch { }
                string sheetName = UniqueSheetName(workbook, report.SheetName);
                // Inserting after the current last sheet puts the new sheet at index
                // originalSheetCount + 1, which the cleanup check depends on. For example, with 3
                // sheets it lands at index 4.
                object after = originalSheetCount > 0 ? sheets[originalSheetCount] : Type.Missing;
                transaction = ExcelUndoTransaction.BeginWorksheetCollection(
                    workbook,
                    report.OperationName);
                // Once set, any exception counts as possibly having changed the workbook, and the
                // catch block checks the sheet count instead of simply aborting.
                transactionBegan = true;
                sheet = sheets.Add(Type.Missing, after, 1, XlSheetType.xlWorksheet) as Worksheet;
                if (sheet == null)
                    throw new InvalidOperationException(
                        "Excel/WPS 未返回新建的配合比工作表。");
                sheetCreated = true;
                // The name is computed before the transaction from the sheets that exist at that
                // time.
                sheet.Name = sheetName;
                WriteValues(sheet, report);
                Style(sheet, report);
                ConfigurePrint(sheet, report.LastRow);
                sheet.Activate();
                // 隐藏网格线是可选美化；失败时只记录日志，保留宿主默认状态。
                try
                {
                    Window activeWindow = app.ActiveWindow;
                    if (activeWindow != null) activeWindow.DisplayGridlines = false;
                }
                catch (Exception ex)
                {
                    LogHelper.Info("配合比工作表隐藏网格线失败，保留宿主默认状态：" + ex.Message);
                }
                // Any exception from the commit is treated the same as a false result, so one
                // cleanup path covers both.
                bool committed;
                try { committed = transaction.CommitVerified(workbook); }
                catch (Exception ex)
                {
                    LogHelper.Error("配合比工作表撤销登记失败", ex);
                    committed = false;
                }
                if (!committed)
                    return Failure(TryRemoveUnregisteredSheet(app, workbook, sheets, sheet, originalSheetCount, originalSheet, originalSelection, originalGridlines)
                        ? "撤销登记失败，已删除本次新建的配合比工作表。"
                        : "撤销登记失败，配合比工作表可能仍在。请检查并手动删除本次新建的工作表。");
                return new ConcreteMixExcelExportResult
                {
                    Success = true,
                    SheetName = sheetName,
                    Message = "已生成“" + sheetName + "”工作表。"
                };
            }
            catch (Exception ex)
            {
                // With no transaction, nothing was added yet, so the original exception propagates
                // without any undo bookkeeping.
                if (transaction == null)
                    throw;
                bool mayHaveChanged = sheetCreated;
                // The sheet may have been added even if Add threw before returning it; a changed
                // count, or a failure to read the count, counts as a possible change.
                if (!mayHaveChanged && transactionBegan)
                {
                    try { mayHaveChanged = sheets != null && sheets.Count != originalSheetCount; }
                    catch { mayHaveChanged = true; }
                }
                // When nothing changed, the transaction is abandoned and the original exception
                // propagates to the caller.
                if (!mayHaveChanged)
                {
                    transaction.Abort();
                    throw;
                }
                LogHelper.Error("配合比工作表写入中断", ex);
                bool committed;
                // The partial result is registered for undo rather than deleted, so the user can
                // roll back whatever was written.
                try { committed = transaction.CommitIncompleteVerified(workbook); }
                catch (Exception commitError)
                {
                    LogHelper.Error("配合比工作表未完成操作撤销登记失败", commitError);
                    committed = false;
                }
                if (committed)
                {
                    // The recovery hint differs by host: WPS gets the add-in toolbar's undo, Excel
                    // gets Ctrl+Z.
                    string recoveryHint = MiravikInfo.IsWps()
                        ? "可使用易造价工具栏的“撤销”恢复。"
                        : "可按 Ctrl+Z 恢复。";
                    return Failure("输出中断，工作表可能包含部分结果，已登记撤销。" + recoveryHint + "原因：" + ex.Message);
                }
                return Failure(TryRemoveUnregisteredSheet(app, workbook, sheets, sheet, originalSheetCount, originalSheet, originalSelection, originalGridlines)
                    ? "输出中断且撤销未登记，已删除本次新建的配合比工作表。原因：" + ex.Message
                    : "输出中断且撤销未登记，配合比工作表可能仍在。请检查并手动删除。原因：" + ex.Message);
            }
            finally
            {
                // Runs on every path, including the early Failure returns; releaseApp, set by the
                // resolver, decides whether the application reference is released.
                ExcelApplicationResolver.ReleaseApplication(app, releaseApp);
            }
        }

        private static Report BuildReport(JObject conditions, JObject queryResponse)
        {
            // A null response, a missing success flag or success false all fail the same test,
            // because the nullable comparison with true is false for null.
            if (conditions == null || queryResponse?["success"]?.Value<bool>() != true)
                throw new ArgumentException("查询条件无效，请重新选择后再输出。");
            JObject data = queryResponse["data"] as JObject;
            if (data == null)
                throw new ArgumentException("当前组合没有可用的配合比，无法输出工作表。");
            // Mode is matched exactly after trimming, so any other value, or a missing one,
            // throws.
            string mode = Text(conditions, "mode");
            if (mode == "concrete")
                return BuildConcreteReport(conditions, data);
            if (mode == "mortar")
                return BuildMortarReport(conditions, data);
            throw new ArgumentException("请选择混凝土或砂浆配合比。");
        }

        /// <summary>
        /// Fixed concrete layout: title at row 2, conditions in rows 3 to 6, spacer row 7,
        /// composition block in rows 8 to 12 and the note at row 13. Every Number call throws on a
        /// missing value, so a report is either complete or not built.
        /// </summary>
        private static Report BuildConcreteReport(JObject conditions, JObject data)
        {
            string grade = Text(conditions, "grade");
            var report = new Report
            {
                OperationName = "输出混凝土配合比",
                SheetName = "混凝土配合比_" + grade,
                LastRow = 13
            };
            report.Set(2, 2, grade + " 混凝土配合比");
            report.Set(3, 2, "配制条件");
            report.Set(4, 2, "强度等级"); report.Set(4, 3, grade);
            report.Set(4, 4, "水泥强度"); report.Set(4, 5, Text(conditions, "cementStrengthMpa") + " MPa");
            report.Set(4, 6, "骨料类型"); report.Set(4, 7, Text(conditions, "aggregateType"));
            report.Set(5, 2, "水泥富余系数");
            // Stored as a number so that Style can apply the two-decimal format to C5.
            report.Set(5, 3, Number(conditions, "cementReserveFactor"));
            report.Set(5, 4, "粗骨料最大粒径");
            report.Set(5, 5, Text(conditions, "maxAggregateSizeMm") + " mm");
            report.Set(5, 6, "坍落度"); report.Set(5, 7, Text(conditions, "slumpRange") + " mm");
            report.Set(6, 2, "强度标准差"); report.Set(6, 3, WithUnit(data, "strengthStdDevMpa", " MPa"));
            report.Set(6, 4, "配制强度"); report.Set(6, 5, WithUnit(data, "designStrengthMpa", " MPa"));
            report.Set(6, 6, "假定总量"); report.Set(6, 7, WithUnit(data, "assumedTotalKgPerM3", " kg/m³"));
            report.Set(8, 2, "每立方米混凝土材料用量");
            report.Set(9, 2, "材料"); report.Set(9, 3, "水"); report.Set(9, 4, "水泥");
            report.Set(9, 5, "砂"); report.Set(9, 6, "石子"); report.Set(9, 7, "单位");
            report.Set(10, 2, "用量"); report.Set(10, 3, Number(data, "waterKgPerM3"));
            report.Set(10, 4, Number(data, "cementKgPerM3"));
            report.Set(10, 5, Number(data, "sandKgPerM3")); report.Set(10, 6, Number(data, "stoneKgPerM3"));
            report.Set(10, 7, "kg/m³");
            // The first ratio cell holds waterCementRatio; the cement column is the base the note
            // in column G refers to.
            report.Set(11, 2, "质量比"); report.Set(11, 3, Number(data, "waterCementRatio"));
            report.Set(11, 4, Number(data, "cementRatio")); report.Set(11, 5, Number(data, "sandRatio"));
            report.Set(11, 6, Number(data, "stoneRatio")); report.Set(11, 7, "以水泥为 1");
            report.Set(12, 2, "水灰比"); report.Set(12, 3, Number(data, "waterCementRatio"));
            report.Set(13, 2, ReferenceNote);
            return report;
        }

        /// <summary>
        /// Fixed mortar layout that uses only columns B to E for data: conditions in rows 3 and 4,
        /// spacer row 5, composition block in rows 6 to 9, optional volume note at row 10 and the
        /// reference note at row 11.
        /// </summary>
        private static Report BuildMortarReport(JObject conditions, JObject data)
        {
            string type = Text(conditions, "mortarType");
            string grade = Text(conditions, "mortarGrade");
            var report = new Report
            {
                OperationName = "输出砂浆配合比",
                SheetName = "砂浆配合比_" + grade,
                LastRow = 11
            };
            report.Set(2, 2, type + " " + grade + " 配合比");
            report.Set(3, 2, "配制条件");
            report.Set(4, 2, "砂浆类型"); report.Set(4, 3, type);
            report.Set(4, 4, "水泥强度"); report.Set(4, 5, Text(conditions, "cementStrengthMpa") + " MPa");
            report.Set(4, 6, "强度等级"); report.Set(4, 7, grade);
            report.Set(6, 2, "每立方米砂浆材料用量");
            report.Set(7, 2, "材料"); report.Set(7, 3, "水泥"); report.Set(7, 4, "砂");
            report.Set(7, 5, "单位");
            report.Set(8, 2, "用量"); report.Set(8, 3, Number(data, "cementQuantity"));
            report.Set(8, 4, Number(data, "sandQuantity")); report.Set(8, 5, "kg/m³");
            report.Set(9, 2, "质量比"); report.Set(9, 3, Number(data, "cementRatio"));
            report.Set(9, 4, Number(data, "sandRatio")); report.Set(9, 5, "以水泥为 1");
            string note = Text(data, "volumeRatioNote");
            // Row 10 is set only when the note has text; Style checks for this exact key to choose
            // between a merged note row and a thin spacer.
            if (!string.IsNullOrWhiteSpace(note))
                report.Set(10, 2, note);
            report.Set(11, 2, ReferenceNote);
            return report;
        }

        private static string Text(JObject obj, string key)
        {
            // A null object, a missing key or a null token gives an empty string, and an empty
            // value then fails any later Number parse.
            return obj?[key]?.ToString().Trim() ?? string.Empty;
        }

        /// <summary>
        /// Validates only: Number throws if the value is not a finite number, but the cell gets the
        /// trimmed source text plus the unit, so the original formatting is kept.
        /// </summary>
        private static string WithUnit(JObject obj, string key, string unit)
        {
            Number(obj, key);
            return Text(obj, key) + unit;
        }

        private static object Number(JObject obj, string key)
        {
            double value;
            // Parsed with the invariant culture, with exponents and thousands separators allowed;
            // for example "1,234.5" becomes 1234.5. A value of "NaN" can parse successfully, so it
            // is rejected explicitly, along with infinities.
            if (!double.TryParse(Text(obj, key),
                    NumberStyles.Float | NumberStyles.AllowThousands,
                    CultureInfo.InvariantCulture,
                    out value) || double.IsNaN(value) || double.IsInfinity(value))
            {
                throw new InvalidOperationException("配合比数值不完整，无法输出工作表：" + key);
            }
            // Returned as a boxed double so Excel stores a numeric cell and not text.
            return value;
        }

        private static void WriteValues(Worksheet worksheet, Report report)
        {
            // The array covers B2 to G(LastRow), so row r and column c map to index [r - 2, c -
            // 2]. For concrete that is 12 by 6; unset slots stay null and write as empty cells.
            object[,] values = new object[report.LastRow - 1, 6];
            foreach (KeyValuePair<Tuple<int, int>, object> cell in report.Cells)
                values[cell.Key.Item1 - 2, cell.Key.Item2 - 2] = cell.Value;
            try
            {
                // 一次性提交矩形数组比逐单元格提交快得多；保留逐格分支以兼容个别宿主拒绝数组。
                WithRange(worksheet, "B2:G" + report.LastRow,
                    range => range.Value2 = values);
            }
            catch (COMException ex)
            {
                LogHelper.Info("配合比工作表批量写入失败，改用逐格写入：" + ex.Message);
                foreach (KeyValuePair<Tuple<int, int>, object> cell in report.Cells)
                    WithRange(worksheet, Address(cell.Key.Item1, cell.Key.Item2), range =>
                        range.Value2 = cell.Value);
            }
        }

        /// <summary>
        /// Formats by row numbers tied to the layouts in BuildConcreteReport and BuildMortarReport,
        /// picked by LastRow. Whole-block defaults are applied first, so later steps for titles,
        /// headers and notes override them.
        /// </summary>
        private static void Style(Worksheet worksheet, Report report)
        {
            WithRange(worksheet, "B2:G" + report.LastRow, range =>
            {
                range.Font.Name = "微软雅黑"; range.Font.Size = 10;
                range.Font.Color = Ink;
                range.VerticalAlignment = XlVAlign.xlVAlignCenter;
                range.HorizontalAlignment = XlHAlign.xlHAlignLeft;
                range.WrapText = true; range.RowHeight = 28;
                // A white fill hides gridlines inside the report even when the host keeps showing
                // them.
                range.Interior.Color = ColorTranslator.ToOle(Color.White);
            });
            WithRange(worksheet, "A:A", range => range.ColumnWidth = 3);
            WithRange(worksheet, "B:B", range => range.ColumnWidth = 18);
            WithRange(worksheet, "C:C", range => range.ColumnWidth = 16);
            WithRange(worksheet, "D:D", range => range.ColumnWidth = 19);
            WithRange(worksheet, "E:E", range => range.ColumnWidth = 18);
            WithRange(worksheet, "F:F", range => range.ColumnWidth = 16);
            WithRange(worksheet, "G:G", range => range.ColumnWidth = 21);
            Merge(worksheet, "B2:G2");
            WithRange(worksheet, "B2:G2", range =>
            {
                range.Interior.Color = Navy;
                range.Font.Color = ColorTranslator.ToOle(Color.White);
                range.Font.Bold = true; range.Font.Size = 16;
                range.HorizontalAlignment = XlHAlign.xlHAlignCenter;
                range.RowHeight = 40;
            });
            // The section header rows hold the titles set in the builders: row 3 for conditions,
            // and row 8 (concrete) or row 6 (mortar) for the composition block.
            int headerRow = report.LastRow == 13 ? 8 : 6;
            foreach (int row in new[] { 3, headerRow })
            {
                Merge(worksheet, "B" + row + ":G" + row);
                WithRange(worksheet, "B" + row + ":G" + row, range =>
                {
                    range.Interior.Color = PaleBlue;
                    range.Font.Color = Navy;
                    range.Font.Bold = true;
                    range.HorizontalAlignment = XlHAlign.xlHAlignCenter;
                    range.RowHeight = 28;
                });
            }
            int firstBordered = 4;
            // Concrete frames condition rows 4 to 6, and mortar frames only row 4.
            int lastBordered = report.LastRow == 13 ? 6 : 4;
            WithRange(worksheet, "B" + firstBordered + ":G" + lastBordered, range =>
            {
                range.Borders.LineStyle = XlLineStyle.xlContinuous;
                range.Borders.Weight = XlBorderWeight.xlThin;
                range.Borders.Color = Border;
            });
            // Columns B, D and F hold the condition labels in both layouts, so they get the label
            // fill and navy text.
            for (int row = firstBordered; row <= lastBordered; row++)
                foreach (string column in new[] { "B", "D", "F" })
                    WithRange(worksheet, column + row, range =>
                    {
                        range.Interior.Color = ColorTranslator.ToOle(Color.FromArgb(243, 247, 251));
                        range.Font.Color = Navy;
                    });
            // C5 holds the numeric cement reserve factor in the concrete layout only.
            if (report.LastRow == 13)
                WithRange(worksheet, "C5", range => range.NumberFormat = "0.00");

            // Composition block from header to mass-ratio row: rows 9 to 11 for concrete and rows
            // 7 to 9 for mortar.
            int compositionHeader = report.LastRow == 13 ? 9 : 7;
            int compositionLast = report.LastRow == 13 ? 11 : 9;
            WithRange(worksheet, "B" + compositionHeader + ":G" + compositionLast, range =>
            {
                range.Borders.LineStyle = XlLineStyle.xlContinuous;
                range.Borders.Weight = XlBorderWeight.xlThin;
                range.Borders.Color = Border;
                range.HorizontalAlignment = XlHAlign.xlHAlignCenter;
                // WPS 会把通用数值恢复为自己的默认日期展示格式；显式保存为 General
                // 后，C:F 的数量与质量比轮廓会保持一致。
                range.NumberFormat = "General";
            });
            WithRange(worksheet, "B" + compositionHeader + ":G" + compositionHeader, range =>
            {
                range.Interior.Color = PaleBlue;
                range.Font.Color = Navy;
                range.Font.Bold = true;
            });
            int compositionBody = compositionHeader + 1;
            WithRange(worksheet, "B" + compositionBody + ":G" + compositionBody, range =>
            {
                range.Interior.Color = ColorTranslator.ToOle(Color.FromArgb(242, 248, 253));
                range.Font.Bold = true;
            });
            // Right alignment is limited to the columns that hold numbers: C to F for the four
            // concrete materials, C to D for mortar cement and sand.
            string mixedCells = report.LastRow == 13
                ? "C" + compositionBody + ":F" + compositionLast
                : "C" + compositionBody + ":D" + compositionLast;
            WithRange(worksheet, mixedCells, range =>
                range.HorizontalAlignment = XlHAlign.xlHAlignRight);
            if (report.LastRow == 11)
            {
                // Merging E to G in the mortar rows lets the unit column fill the unused width.
                Merge(worksheet, "E7:G7");
                Merge(worksheet, "E8:G8");
                Merge(worksheet, "E9:G9");
            }
            if (report.LastRow == 13)
            {
                WithRange(worksheet, "B7:G7", range => range.RowHeight = 11);
                WithRange(worksheet, "B12:C12", range =>
                {
                    range.Interior.Color = PaleBlue;
                    range.Font.Color = Navy;
                    range.Font.Bold = true;
                    range.RowHeight = 28;
                });
                WithRange(worksheet, "C12", range =>
                {
                    // C12 is the water-cement ratio: up to three decimals, with the third section
                    // showing zero as a dash.
                    range.NumberFormat = "0.###;-0.###;\"-\"";
                    range.HorizontalAlignment = XlHAlign.xlHAlignRight;
                });
            }
            else
            {
                WithRange(worksheet, "B5:G5", range => range.RowHeight = 11);
                bool hasMixNote = report.Cells.ContainsKey(Tuple.Create(10, 2));
                if (hasMixNote)
                {
                    Merge(worksheet, "B10:G10");
                    WithRange(worksheet, "B10:G10", range =>
                    {
                        range.RowHeight = 29;
                        range.Font.Size = 9;
                    });
                }
                else
                {
                    WithRange(worksheet, "B10:G10", range => range.RowHeight = 11);
                }
            }
            // The reference note is always the last row, merged across the full width.
            Merge(worksheet, "B" + report.LastRow + ":G" + report.LastRow);
            WithRange(worksheet, "B" + report.LastRow + ":G" + report.LastRow, range =>
            {
                range.Font.Size = 9;
                range.Font.Color = ColorTranslator.ToOle(Color.FromArgb(94, 108, 122));
                range.RowHeight = 32;
            });
        }

        private static void ConfigurePrint(Worksheet worksheet, int lastRow)
        {
            try
            {
                PageSetup setup = worksheet.PageSetup;
                setup.PrintArea = "$B$2:$G$" + lastRow.ToString(CultureInfo.InvariantCulture);
                setup.Orientation = XlPageOrientation.xlLandscape;
                // Zoom must be false for the fit-to-page values to take effect; FitToPagesTall
                // false leaves the page count in height free while the width fits one page.
                setup.Zoom = false; setup.FitToPagesWide = 1;
                setup.FitToPagesTall = false; setup.CenterHorizontally = true;
            }
            catch (Exception ex)
            {
                // Print settings are cosmetic, so a failure is logged and the export carries on.
                LogHelper.Info("配合比工作表部分打印设置未应用，保留宿主默认设置：" + ex.Message);
            }
        }

        /// <summary>
        /// Removes the characters Excel forbids in sheet names and any leading or trailing quote,
        /// falls back to a default name when nothing remains, and caps the base at 25 characters.
        /// Existing names are compared ignoring case, as Excel does.
        /// </summary>
        private static string UniqueSheetName(Workbook workbook, string title)
        {
            string name = title;
            foreach (char bad in new[] { '\\', '/', '?', '*', '[', ']', ':' })
                name = name.Replace(bad.ToString(), string.Empty);
            name = name.Trim().Trim('\'');
            if (name.Length == 0) name = "配合比";
            if (name.Length > 25) name = name.Substring(0, 25);
            var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Sheets sheets = workbook.Sheets;
            for (int i = 1; i <= sheets.Count; i++)
            {
                object sheet = sheets[i];
                // Both worksheet and chart names are collected because a new name must not clash
                // with any sheet.
                if (sheet is Worksheet)
                    existing.Add(((Worksheet)sheet).Name);
                else if (sheet is Chart)
                    existing.Add(((Chart)sheet).Name);
            }
            string candidate = name;
            int suffix = 1;
            // Suffixes are tried in order; if "A" exists, "A_1" is tried next, then "A_2". The
            // base is cut so base plus suffix stays within 31 characters.
            while (existing.Contains(candidate))
            {
                string marker = "_" + suffix.ToString(CultureInfo.InvariantCulture);
                candidate = name.Substring(0, Math.Min(name.Length, 31 - marker.Length)) + marker;
                suffix++;
            }
            return candidate;
        }

        private static bool TryRemoveUnregisteredSheet(
            Application app,
            Workbook workbook,
            Sheets sheets,
            Worksheet createdSheet,
            int originalSheetCount,
            Worksheet originalWorksheet,
            Range originalSelection,
            bool? originalGridlines)
        {
            // 只在工作表数量恰好是创建前数量 + 1，且新工作表已位于末尾时撤销。
            // 如果登记失败后出现其他并发改动，必须宁可失败也不误删无关工作表。
            try
            {
                // The sheet must be last, the count exactly one above the original, and its parent
                // workbook the same one by name; if any of this fails, nothing is deleted.
                if (createdSheet == null || sheets == null ||
                    sheets.Count != originalSheetCount + 1 ||
                    createdSheet.Index != originalSheetCount + 1 ||
                    !string.Equals(
                        (createdSheet.Parent as Workbook)?.Name,
                        workbook?.Name,
                        StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
                bool previousAlerts = app.DisplayAlerts;
                try
                {
                    // Alerts are turned off so the delete does not stop on a confirmation prompt;
                    // the finally block restores the earlier setting even if Delete throws.
                    app.DisplayAlerts = false;
                    createdSheet.Delete();
                }
                finally
                {
                    app.DisplayAlerts = previousAlerts;
                }
                // Success is reported only when the count is back to the original after deleting.
                if (sheets.Count != originalSheetCount) return false;
                // Restoring the view is best effort; a failure here does not change the result,
                // because the sheet is already gone.
                try { originalWorksheet?.Activate(); }
                catch { }
                try { originalSelection?.Select(); }
                catch { }
                try
                {
                    if (originalGridlines.HasValue && app.ActiveWindow != null)
                        app.ActiveWindow.DisplayGridlines = originalGridlines.Value;
                }
                catch { }
                return true;
            }
            catch (Exception ex)
            {
                // Any failure in the checks or the delete gives false, so the caller tells the
                // user to check the workbook by hand.
                LogHelper.Info("配合比工作表撤销未登记后清理失败：" + ex.Message);
                return false;
            }
        }

        private static string Address(int row, int column)
        {
            // Maps column numbers 1 to 26 onto single letters A to Z, enough for columns B to G
            // used here.
            return ((char)('A' + column - 1)) + row.ToString(CultureInfo.InvariantCulture);
        }

        private static void Merge(Worksheet worksheet, string address)
        {
            // Merge(false) merges the whole address into one cell, not row by row.
            WithRange(worksheet, address, range => range.Merge(false));
        }

        /// <summary>
        /// The finally releases each Range's COM reference right after use, even when the action
        /// throws, so no references to the workbook are left waiting for garbage collection.
        /// </summary>
        private static void WithRange(Worksheet worksheet, string address, Action<Range> action)
        {
            Range range = null;
            try
            {
                range = worksheet.Range[address];
                action(range);
            }
            finally
            {
                if (range != null && Marshal.IsComObject(range))
                {
                    try { Marshal.ReleaseComObject(range); }
                    catch { }
                }
            }
        }

        /// <summary>
        /// SheetName is left unset on failures.
        /// </summary>
        private static ConcreteMixExcelExportResult Failure(string message)
        {
            return new ConcreteMixExcelExportResult
            {
                Success = false,
                Message = message
            };
        }
    }
}
