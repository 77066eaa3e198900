/*
 * Checks a batch of 1 to 20 rule-book selections that share one book id and turns them into an
 * ordered list of typed report rows. It then writes that list into a new worksheet added after the
 * last sheet of the active Excel or WPS workbook. ExportAsync builds the report on the caller's
 * thread, so bad input fails before Excel is touched, and runs ExportOnSta on the STA dispatcher
 * thread. ExportOnSta opens an undo transaction before adding the sheet and fills it through
 * WriteValues, Style, FormatUnitSuperscripts and InsertImages, in that order. It then commits; on
 * failure it aborts, registers the partial sheet for undo, or deletes the sheet.
 */
using MelraTec.Common;
using Miravik.Common;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace MelraTec.Component
{
    /// <summary>
    /// 将计量规则面板中选中的规则、文字条款、表格行或图片写入新 Excel 工作表。
    /// 一次插入登记为一次可撤销操作。
    /// </summary>
    public static class MeasurementRuleBookExcelExporter
    {
        /// <summary>
        /// Seven-column rule header that is written to the sheet. RuleColumnCount also accepts
        /// these names as incoming column names, position by position, alongside
        /// SevenColumnSourceHeaders.
        /// </summary>
        private static readonly string[] SevenColumnRuleHeaders = new[]
        {
            "清单编号", "项目名称", "项目特征", "单位", "计量规则", "工作内容", "适用范围"
        };

        /// <summary>
        /// Alternative name for each of the seven columns, matched at the same index after
        /// whitespace is removed. Only RuleColumnCount reads it, so it is never written to the
        /// sheet.
        /// </summary>
        private static readonly string[] SevenColumnSourceHeaders = new[]
        {
            "项目编码", "项目名称", "项目主要特征", "计量单位",
            "工程量计算规则", "主要工作内容", "一般适用范围"
        };

        /// <summary>
        /// Widths in Excel character units for columns B to H in the seven-column layout. Style
        /// applies them, and ColumnWidth and BodyHeight reuse them to estimate wrapping, so
        /// changing a value changes both the sheet and the computed row heights.
        /// </summary>
        private static readonly int[] SevenColumnRuleWidths = new[]
        {
            12, 20, 22, 8, 28, 24, 18
        };

        /// <summary>
        /// Header written when the batch has six-column rules. Five-column rules in such a batch
        /// are padded to this shape with an empty feature column.
        /// </summary>
        private static readonly string[] SixColumnRuleHeaders = new[]
        {
            "清单编号", "项目名称", "项目特征", "单位", "计量规则", "工作内容"
        };

        /// <summary>
        /// Widths for columns B to G in the six-column layout, used by Style, ColumnWidth and
        /// BodyHeight in the same way as the seven-column widths.
        /// </summary>
        private static readonly int[] SixColumnRuleWidths = new[]
        {
            12, 20, 20, 8, 28, 24
        };

        /// <summary>
        /// Output starts at B2, which leaves row 1 and column A as a margin. WriteValues and Style
        /// also build addresses with a literal "B", so FirstColumn must match that letter.
        /// </summary>
        private const int FirstRow = 2;
        private const int FirstColumn = 2; // B 列
        /// <summary>
        /// Lower bound for both ColumnCount and each row's Width, and the column count of a legacy
        /// rule.
        /// </summary>
        private const int MinimumColumns = 5;
        /// <summary>
        /// Serves both as the largest allowed batch size and as the widest allowed layout in
        /// columns.
        /// </summary>
        private const int MaximumColumns = 20;
        /// <summary>
        /// SplitBody cuts longer body text into several Body rows of at most this many characters,
        /// each trimmed.
        /// </summary>
        private const int MaximumBodyChunkLength = 600;

        /// <summary>
        /// Widths for the legacy five-column layout, columns B to F. Style also reuses
        /// CodeColumnWidth and MeasurementColumnWidth as row heights of 12 and 34 points for Spacer
        /// and Section rows.
        /// </summary>
        private const int CodeColumnWidth = 12;
        private const int NameColumnWidth = 22;
        private const int UnitColumnWidth = 10;
        private const int MeasurementColumnWidth = 34;
        private const int WorkColumnWidth = 28;
        private const int ExtraColumnWidth = 18;

        /// <summary>
        /// Colors are converted once to OLE integers, the form that Excel's Color properties take.
        /// </summary>
        private static readonly int Navy = ColorTranslator.ToOle(Color.FromArgb(31, 78, 121));
        private static readonly int White = ColorTranslator.ToOle(Color.White);
        private static readonly int LineColor = ColorTranslator.ToOle(Color.FromArgb(111, 132, 151));
        private static readonly int Ink = ColorTranslator.ToOle(Color.FromArgb(42, 56, 70));
        /// <summary>
        /// Name under which the whole insertion is registered as one undo step.
        /// </summary>
        private const string OperationName = "插入计量规则选录";

        public static Task<MeasurementRuleBookExportResult> ExportAsync(IReadOnlyList<MeasurementRuleBookSelection> selections)
        {
            // BuildReport runs before any dispatch, so invalid selections throw synchronously out
            // of ExportAsync instead of faulting the returned task. A null list also throws there,
            // before selections.Count is read below.
            var report = BuildReport(selections);
            var dispatcher = ExcelStaDispatcher.Instance;
            // On the dispatcher thread the export runs inline and is wrapped in a completed task;
            // from any other thread it is queued to the dispatcher with InvokeAsync.
            return dispatcher.IsOnDispatcherThread
                ? Task.FromResult(ExportOnSta(report, selections.Count))
                : dispatcher.InvokeAsync(() => ExportOnSta(report, selections.Count));
        }

        /// <summary>
        /// Works in two passes. The first validates every selection and settles the column count
        /// and rule layout. The second adds rows in selection order, emitting section headings only
        /// for the part of each heading path that differs from the previous item's path. It throws
        /// ArgumentException, FileNotFoundException or InvalidDataException, so a batch reaches
        /// Excel only if all of it is valid.
        /// </summary>
        private static Report BuildReport(IReadOnlyList<MeasurementRuleBookSelection> selections)
        {
            // MaximumColumns doubles as the item limit, so the message's 20 depends on that
            // constant.
            if (selections == null || selections.Count < 1 || selections.Count > MaximumColumns)
            {
                throw new ArgumentException("每次只能逐项插入 1 至 20 条内容。");
            }

            // Every item must carry the first item's non-blank book id, compared ordinally. A null
            // item anywhere also fails here, which lets the later loops use item members without
            // null checks.
            string bookId = selections[0]?.BookId;
            if (string.IsNullOrWhiteSpace(bookId) || selections.Any(x => x == null || x.BookId != bookId))
            {
                throw new ArgumentException("选中内容必须属于同一本规范。");
            }

            int columnCount = MinimumColumns;
            bool hasSevenRuleRows = false;
            bool hasSixRuleRows = false;
            bool hasLegacyRuleRows = false;
            foreach (var item in selections)
            {
                // Only these four kind strings are accepted, and the later branches assume so: the
                // final else branch treats any remaining item as an image.
                if (item.Kind != "ruleRow" && item.Kind != "text" && item.Kind != "tableRow" && item.Kind != "image")
                {
                    throw new ArgumentException("只能插入单条规则、文字条款、表格行或图片。");
                }
                if (item.Kind == "ruleRow")
                {
                    // RuleColumnCount returns 5, 6 or 7, or throws. The three flags record which
                    // shapes occur so the mix can be checked after the loop.
                    int itemColumnCount = RuleColumnCount(item);
                    hasSevenRuleRows |= itemColumnCount == SevenColumnRuleHeaders.Length;
                    hasSixRuleRows |= itemColumnCount == SixColumnRuleHeaders.Length;
                    hasLegacyRuleRows |= itemColumnCount == 5;
                    columnCount = Math.Max(columnCount, itemColumnCount);
                }
                if (item.Kind == "tableRow")
                {
                    // A table may be wider than its column names or than its cells; the wider of
                    // the two counts toward the sheet width.
                    columnCount = Math.Max(columnCount, Math.Max(item.TableColumns?.Count ?? 0, item.TableCells?.Count ?? 0));
                }
                if (item.Kind == "image")
                {
                    // The image file is checked now because InsertImages opens it later, after the
                    // sheet already exists.
                    if (string.IsNullOrWhiteSpace(item.ImagePath) || !File.Exists(item.ImagePath))
                    {
                        throw new FileNotFoundException("所选规范图片不存在，请刷新规范后重试。", item.ImagePath);
                    }
                }
            }
            // Only table rows can push the count past the limit, since rule rows give at most 7
            // columns.
            if (columnCount > MaximumColumns)
            {
                throw new ArgumentException("所选附表的列数超过当前 Excel 排版上限，请改选单项文字内容。");
            }
            // Seven-column rules cannot share a batch with six- or five-column ones. Six- and
            // five-column rules can, because the second pass pads five-column rows to six cells.
            if (hasSevenRuleRows && (hasLegacyRuleRows || hasSixRuleRows))
            {
                throw new ArgumentException("所选计量规则的表格列结构不一致，请检查规范数据。");
            }

            var report = new Report { ColumnCount = columnCount, HasSevenColumnRules = hasSevenRuleRows, HasSixColumnRules = hasSixRuleRows };
            // The rule header is written once per batch, before the first rule row, even when text
            // or tables come between rule rows.
            bool headerWritten = false;
            // Holds the ids of parent and selected rule rows already written. Because parents and
            // items share this one set, a parent listed under several children, or also selected
            // itself, appears only once.
            var writtenRuleIds = new HashSet<string>(StringComparer.Ordinal);
            string previousKind = null;
            string previousTableKey = null;
            // Starts empty so the first item emits its whole heading path.
            IReadOnlyList<MeasurementRuleBookHeading> previousPath = Array.Empty<MeasurementRuleBookHeading>();
            foreach (var item in selections)
            {
                IReadOnlyList<MeasurementRuleBookHeading> path = item.HeadingPath ?? Array.Empty<MeasurementRuleBookHeading>();
                // Length of the heading prefix shared with the previous item, matched by NodeId.
                // For a previous path A,B,C and a current path A,B,D, shared is 2 and only D is
                // emitted as a new section row.
                int shared = 0;
                while (shared < previousPath.Count && shared < path.Count
                       && string.Equals(previousPath[shared].NodeId, path[shared].NodeId, StringComparison.Ordinal))
                {
                    shared++;
                }

                // Table rows continue the same table only when node id, title and column names all
                // match. NUL separators keep neighbouring parts from running together.
                string tableKey = item.Kind == "tableRow"
                    ? item.NodeId + "\0" + item.TableTitle + "\0" + string.Join("\0", item.TableColumns ?? new List<string>())
                    : null;
                bool sameRuleGroup = item.Kind == "ruleRow" && previousKind == "ruleRow";
                bool sameTableGroup = item.Kind == "tableRow" && previousKind == "tableRow"
                    && string.Equals(tableKey, previousTableKey, StringComparison.Ordinal);
                // && binds tighter than ||. After the first row, a spacer is added whenever this
                // item opens new heading levels, or when it does not continue a run of rule rows
                // or of rows from the same table.
                if (report.Rows.Count > 0 && shared < path.Count || report.Rows.Count > 0 && !sameRuleGroup && !sameTableGroup)
                {
                    // 相同规则之间不额外留白。
                    report.Add(RowKind.Spacer);
                }
                // Only levels past the shared prefix are emitted, one Section row each; headings
                // that format to empty text are skipped.
                for (int depth = shared; depth < path.Count; depth++)
                {
                    string line = FormatNodeHeading(path[depth]);
                    if (line.Length > 0)
                    {
                        report.Add(RowKind.Section, line);
                    }
                }

                if (item.Kind == "ruleRow")
                {
                    if (!headerWritten)
                    {
                        if (hasSevenRuleRows)
                        {
                            report.Add(RowKind.Header, SevenColumnRuleHeaders);
                        }
                        else if (hasSixRuleRows)
                        {
                            report.Add(RowKind.Header, SixColumnRuleHeaders);
                        }
                        else
                        {
                            report.Add(RowKind.Header, "清单编号", "项目名称", "单位", "计量规则", "工作内容");
                        }
                        headerWritten = true;
                    }
                    // Parent rows are written before their child rule. The dedup set keeps each
                    // parent to one appearance in the batch.
                    foreach (var parent in item.ParentRuleRows ?? Array.Empty<MeasurementRuleBookParentRow>())
                    {
                        if (!writtenRuleIds.Add(parent.RowId))
                        {
                            continue;
                        }
                        // Parent rows carry only code and title, padded to the layout width so
                        // their borders span the same columns as the rule rows. The unit index is
                        // 3 in the six- and seven-column layouts and 2 in the legacy layout.
                        var parentCells = new string[hasSevenRuleRows ? 7 : hasSixRuleRows ? 6 : 5];
                        parentCells[0] = parent.Code;
                        parentCells[1] = parent.Title;
                        report.Add(RowKind.RuleData, parentCells).UnitColumn = hasSevenRuleRows || hasSixRuleRows ? 3 : 2;
                    }
                    // A rule whose id was already written as a parent or earlier item is skipped
                    // here.
                    if (writtenRuleIds.Add(item.Id))
                    {
                        if (hasSevenRuleRows)
                        {
                            // Every rule row here has seven cells, because seven-column rules
                            // cannot be mixed with other shapes.
                            report.Add(RowKind.RuleData, item.TableCells.ToArray()).UnitColumn = 3;
                        }
                        else if (hasSixRuleRows)
                        {
                            // A five-column rule in a six-column batch is rebuilt from its named
                            // fields with an empty feature cell at index 2, so the unit stays at
                            // index 3 like the real six-column rows.
                            var cells = RuleColumnCount(item) == SixColumnRuleHeaders.Length
                                ? item.TableCells.ToArray()
                                : new[] { item.Code, item.Title, "", item.Unit, item.Measurement, item.WorkContent };
                            report.Add(RowKind.RuleData, cells).UnitColumn = 3;
                        }
                        else
                        {
                            report.Add(RowKind.RuleData, item.Code, item.Title, item.Unit, item.Measurement, item.WorkContent).UnitColumn = 2;
                        }
                    }
                }
                else if (item.Kind == "tableRow")
                {
                    // An empty table row is an error, not a blank row, so the whole batch is
                    // refused.
                    if (item.TableCells == null || item.TableCells.Count == 0)
                    {
                        throw new ArgumentException("选中的附表行没有单元格数据。");
                    }

                    int width = Math.Max(item.TableColumns?.Count ?? 0, item.TableCells.Count);
                    var headers = new string[width];
                    for (int i = 0; i < width; i++)
                    {
                        // Missing or blank column names become numbered labels such as "第 3 列",
                        // which keeps the header as wide as the data.
                        headers[i] = i < (item.TableColumns?.Count ?? 0) && !string.IsNullOrWhiteSpace(item.TableColumns[i])
                            ? item.TableColumns[i]
                            : "第 " + (i + 1) + " 列";
                    }

                    if (!sameTableGroup)
                    {
                        // Only headings newly emitted for this item are compared, both in
                        // formatted form and as bare title. A table whose heading was just written
                        // therefore does not get its title twice.
                        bool tableTitleInPath = path.Skip(shared).Any(heading =>
                            string.Equals(FormatNodeHeading(heading), item.TableTitle?.Trim(), StringComparison.Ordinal)
                            || string.Equals(heading.Title?.Trim(), item.TableTitle?.Trim(), StringComparison.Ordinal));
                        if (!string.IsNullOrWhiteSpace(item.TableTitle) && !tableTitleInPath)
                        {
                            // Width is set so the merged title bar spans the table's own columns,
                            // not just the default five.
                            report.Add(RowKind.Section, item.TableTitle).Width = width;
                        }
                        // The table header is repeated for each new table group but not for
                        // further rows of the same table.
                        report.Add(RowKind.Header, headers).Width = width;
                    }

                    var dataRow = report.Add(RowKind.TableData, item.TableCells.ToArray());
                    dataRow.Width = width;
                    // The unit column is the first header containing "单位", or -1 when there is
                    // none, which turns off unit centering. FormatUnitSuperscripts still scans
                    // every cell of table rows.
                    dataRow.UnitColumn = Array.FindIndex(headers, label => label != null && label.IndexOf("单位", StringComparison.Ordinal) >= 0);
                }
                else if (item.Kind == "text")
                {
                    string code = (item.Code ?? "").Trim();
                    string title = (item.Title ?? "").Trim();
                    // Code alone is used when the title is "正文" or repeats the code; otherwise
                    // code and title are joined by two spaces. For example, code 5.1 with title
                    // 一般规定 gives "5.1  一般规定", and a blank code leaves just the title.
                    string heading = title == "正文" || title == code ? code : (code + "  " + title).Trim();
                    // “正文”条款的左侧 code 本身就是条款编号，不能再重复为“2.2.3 2.2.3”。
                    if (path.Count > 0 && code.Length > 0 && string.Equals(code, path[path.Count - 1].Code, StringComparison.Ordinal)
                        && (title.Length == 0 || title == "正文" || title == code || title == path[path.Count - 1].Title))
                    {
                        // The heading is dropped when the last heading in the path already shows
                        // this code and the title adds nothing new, because that section row
                        // carries the same text.
                        heading = string.Empty;
                    }
                    if (!string.IsNullOrEmpty(heading))
                    {
                        report.Add(RowKind.TextHeading, heading);
                    }
                    // A text item without body text fails the batch instead of producing a heading
                    // with nothing under it.
                    string body = (item.Body ?? "").Trim();
                    if (body.Length == 0)
                    {
                        throw new ArgumentException("选中的文字条款没有正文。");
                    }
                    // Each chunk becomes its own merged Body row, so long clauses occupy several
                    // rows.
                    foreach (string chunk in SplitBody(body))
                    {
                        report.Add(RowKind.Body, chunk);
                    }
                }
                else
                {
                    // An image's title, if any, becomes a section bar above the picture row; the
                    // Image row stores the file path in place of cell text.
                    if (!string.IsNullOrWhiteSpace(item.Title))
                    {
                        report.Add(RowKind.Section, item.Title);
                    }
                    report.Add(RowKind.Image, item.ImagePath);
                }
                // Updated last, so the next item is compared against this item's kind, table key
                // and path.
                previousKind = item.Kind;
                previousTableKey = tableKey;
                previousPath = path;
            }

            // The cap counts every row, including spacers, headings and body chunks, and is
            // checked only after building. Long bodies split by SplitBody can therefore push even
            // a small batch over it.
            if (report.Rows.Count > 300)
            {
                throw new ArgumentException("选中文字过长，请减少本次选择项数。");
            }
            return report;
        }

        /// <summary>
        /// One sheet row. Values holds cell texts from column B rightward, or a file path for Image
        /// rows. Width is the number of columns that the row's merge, fill and borders span.
        /// </summary>
        private sealed class ReportRow
        {
            internal RowKind Kind;
            internal string[] Values;
            internal int Width;
            /// <summary>RuleData/TableData rows: 0-based column that holds a unit.</summary>
            internal int UnitColumn = -1;
        }

        /// <summary>
        /// The ordered rows plus the layout facts that Style and the height estimators need: the
        /// total width and which rule layout is active.
        /// </summary>
        private sealed class Report
        {
            internal int ColumnCount;
            internal bool HasSevenColumnRules;
            internal bool HasSixColumnRules;

            internal ReportRow Add(RowKind kind, params string[] values)
            {
                // Width is the value count but at least MinimumColumns, and callers widen it for
                // tables. A params call with no values, as for spacers, yields an empty array.
                var entry = new ReportRow { Kind = kind, Values = values ?? Array.Empty<string>(), Width = Math.Max(MinimumColumns, values?.Length ?? 0) };
                Rows.Add(entry);
                return entry;
            }

            internal readonly List<ReportRow> Rows = new List<ReportRow>();
        }

        /// <summary>
        /// Each kind selects a styling branch in Style. RuleData and TableData rows are also
        /// scanned for m2 and m3 units, and Image rows get pictures.
        /// </summary>
        private enum RowKind
        {
            Spacer,
            Section,
            TextHeading,
            Body,
            Header,
            RuleData,
            TableData,
            Image,
        }

        /// <summary>
        /// Joins code and title with one space unless the title already begins with the code and a
        /// space. Code "3.1" with title "土方工程" gives "3.1 土方工程", while title "3.1 土方工程" stays as it
        /// is. When the code is blank or equal to the title, only the title is returned.
        /// </summary>
        private static string FormatNodeHeading(MeasurementRuleBookHeading heading)
        {
            string code = (heading.Code ?? string.Empty).Trim();
            string title = (heading.Title ?? string.Empty).Trim();
            if (code.Length == 0 || string.Equals(code, title, StringComparison.Ordinal))
            {
                return title;
            }
            if (title.Length == 0)
            {
                return code;
            }
            return title.StartsWith(code + " ", StringComparison.Ordinal)
                ? title
                : code + " " + title;
        }

        /// <summary>
        /// Returns the column count of a rule row: 5 for legacy rules, 6 or 7 for extended ones
        /// whose header names match the expected names position by position. Anything else throws
        /// InvalidDataException.
        /// </summary>
        private static int RuleColumnCount(MeasurementRuleBookSelection item)
        {
            int headerCount = item.TableColumns?.Count ?? 0;
            int cellCount = item.TableCells?.Count ?? 0;
            // At most five names and five cells means a legacy rule. Its fields are read from
            // named properties later, so its table data is not checked here.
            if (headerCount <= 5 && cellCount <= 5)
            {
                return MinimumColumns;
            }
            // Extended rules need exactly as many cells as column names, and the count must be 6
            // or 7. For example, six names with five cells fails.
            if (headerCount != cellCount || (headerCount != SevenColumnRuleHeaders.Length && headerCount != SixColumnRuleHeaders.Length))
            {
                throw new System.IO.InvalidDataException("计量规则的扩展表格列数或单元格数不正确，请检查规范数据。");
            }
            if (headerCount == SixColumnRuleHeaders.Length)
            {
                // Accepted names for each of the six positions, separated by "|" and compared
                // after whitespace is removed.
                string[] acceptableSixHeaders = {
                    "子目编码|子目号|清单编号",
                    "子目名称|项目名称",
                    "项目特征",
                    "单位|计量单位",
                    "工程量计量规则|计量规则",
                    "计价内容|工作内容"
                };
                for (int i = 0; i < acceptableSixHeaders.Length; i++)
                {
                    string normalized = NormalizeHeader(item.TableColumns[i]);
                    if (!acceptableSixHeaders[i].Split('|').Contains(normalized))
                    {
                        throw new System.IO.InvalidDataException("六列计量规则的表头与规范格式不符，请检查规范数据。");
                    }
                }
                // Equals SixColumnRuleHeaders.Length, which is how BuildReport recognises
                // six-column rules.
                return MinimumColumns + 1;
            }
            for (int i = 0; i < SevenColumnRuleHeaders.Length; i++)
            {
                string normalized = NormalizeHeader(item.TableColumns[i]);
                if (normalized != SevenColumnRuleHeaders[i] && normalized != SevenColumnSourceHeaders[i])
                {
                    throw new System.IO.InvalidDataException("七列计量规则的表头与规范格式不符，请检查规范数据。");
                }
            }
            return SevenColumnRuleHeaders.Length;
        }

        /// <summary>
        /// Removes all whitespace, including inner spaces, so "计量 单位" matches "计量单位".
        /// </summary>
        private static string NormalizeHeader(string value)
        {
            return new string((value ?? "").Where(character => !char.IsWhiteSpace(character)).ToArray());
        }

        /// <summary>
        /// Yields trimmed pieces of at most MaximumBodyChunkLength characters. A piece that is not
        /// the last ends just after the last newline in its window if that newline lies past the
        /// window's midpoint. With a 600-character window, a newline at offset 450 gives a
        /// 451-character piece; a newline only at offset 200 is ignored and the cut falls at 600.
        /// </summary>
        private static IEnumerable<string> SplitBody(string body)
        {
            int start = 0;
            while (start < body.Length)
            {
                int length = Math.Min(MaximumBodyChunkLength, body.Length - start);
                if (start + length < body.Length)
                {
                    // The backward search covers exactly the current window, from its last
                    // character back to start.
                    int lineBreak = body.LastIndexOf('\n', start + length - 1, length);
                    if (lineBreak > start + length / 2)
                    {
                        length = lineBreak - start + 1;
                    }
                }

                yield return body.Substring(start, length).Trim();
                start += length;
            }
        }

        /// <summary>
        /// Runs on the STA thread. It checks the workbook state, records the user's view, opens the
        /// undo transaction, creates and fills the sheet, and commits. The flags declared below
        /// tell the catch block how far the work got, which decides whether it aborts, registers a
        /// partial sheet for undo, or deletes the sheet.
        /// </summary>
        private static MeasurementRuleBookExportResult ExportOnSta(Report report, int count)
        {
            bool appOwned = false;
            Application app = null;
            Workbook workbook = null;
            Sheets sheets = null;
            Worksheet created = null;
            Worksheet originalWorksheet = null;
            Range originalSelection = null;
            ExcelUndoTransaction transaction = null;
            bool operationEntered = false;
            bool sheetCreated = false;
            int originalCount = 0;
            bool? originalGridlines = null;
            try
            {
                // appOwned is handed back to ReleaseApplication in the finally block.
                app = ExcelApplicationResolver.GetApplication(out appOwned);
                workbook = app?.ActiveWorkbook;
                if (workbook == null)
                {
                    return Failure("请先打开 Excel/WPS 工作簿。");
                }
                // Structure protection or read-only mode would block the new sheet, so the export
                // stops before any undo work begins.
                if (workbook.ProtectStructure || workbook.ReadOnly)
                {
                    return Failure("当前工作簿受保护或只读，无法插入选中的计量规则。");
                }
                originalWorksheet = app.ActiveSheet as Worksheet;
                if (originalWorksheet == null)
                {
                    return Failure("请先切换到普通工作表。");
                }
                try
                {
                    // Selection can be a non-Range object, such as a shape, in which case this
                    // stays null.
                    originalSelection = app.Selection as Range;
                }
                catch
                {
                    // 原选区仅用于尽量还原用户视图；插入失败路径会在撤销成功后恢复它。
                }
                try
                {
                    originalGridlines = app.ActiveWindow?.DisplayGridlines;
                }
                catch
                {
                    // 网格线状态不影响数据正确性；保留原值仅用于在可获取时还原视图。
                }

                sheets = workbook.Sheets;
                originalCount = sheets.Count;
                // Sheets also counts chart sheets while Worksheets does not, so a mismatch means
                // chart sheets exist. Such workbooks are refused because the rollback checks
                // compare sheet counts and positions.
                if (originalCount != workbook.Worksheets.Count)
                {
                    return Failure("当前工作簿含图表等非普通工作表，暂无法保证插入后的完整撤销。请在仅含普通工作表的工作簿中操作。");
                }
                string sheetName = UniqueSheetName(workbook, "计量规则选录");
                // The new sheet goes after the current last sheet, which is why
                // TryRemoveUnregisteredSheet expects it at index originalCount + 1.
                object insertAfter = originalCount > 0 ? sheets[originalCount] : Type.Missing;

                // 必须先开启撤销操作，再新建工作表。
                transaction = ExcelUndoTransaction.BeginWorksheetCollection(workbook, OperationName);
                // Set right after the transaction exists, so the catch block treats any later
                // failure as one that may have changed the workbook.
                operationEntered = true;
                // Arguments are Before, After, Count and Type: one plain worksheet after
                // insertAfter.
                created = sheets.Add(Type.Missing, insertAfter, 1, XlSheetType.xlWorksheet) as Worksheet;
                if (created == null)
                {
                    throw new InvalidOperationException("Excel/WPS 未返回新建的工作表。");
                }
                // From here on the catch block knows the sheet exists without recounting.
                sheetCreated = true;
                created.Name = sheetName;

                // The order matters. Values must exist before superscripts format their
                // characters. Style sets the row heights that move the Left and Top of later
                // cells, so InsertImages must run after it to place pictures in their own rows.
                WriteValues(created, report);
                Style(created, report);
                FormatUnitSuperscripts(created, report);
                InsertImages(created, report);
                // The new sheet is activated first so that the gridline setting below applies to
                // it.
                created.Activate();
                try
                {
                    if (app.ActiveWindow != null)
                    {
                        app.ActiveWindow.DisplayGridlines = false;
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Info("隐藏规范选录网格线失败：" + ex.Message);
                }

                // A failed commit leaves a sheet that undo does not know about, so the sheet is
                // removed if that can be checked, and the message reports which outcome happened.
                if (!transaction.CommitVerified(workbook))
                {
                    return Failure(TryRemoveUnregisteredSheet(app, workbook, sheets, created, originalCount, originalWorksheet, originalSelection, originalGridlines)
                        ? "撤销登记失败，已移除本次新建的工作表。"
                        : "撤销登记失败，请检查本次新建的工作表。");
                }

                return new MeasurementRuleBookExportResult
                {
                    Success = true,
                    Count = count,
                    SheetName = sheetName,
                    Message = "已将 " + count + " 项选中内容插入“" + sheetName + "”工作表。",
                };
            }
            catch (Exception ex)
            {
                LogHelper.Error("计量规则选录输出失败", ex);
                // No transaction means the failure came before the sheet was added, so there is
                // nothing to undo or remove.
                if (transaction == null)
                {
                    return Failure("插入失败：" + ex.Message);
                }

                // When Add threw or returned null, sheetCreated is still false, so the sheet count
                // is compared with the original to see whether a sheet was added anyway. If the
                // count cannot be read, the sheet is assumed to exist.
                bool sheetMayExist = sheetCreated;
                if (!sheetMayExist && operationEntered)
                {
                    try
                    {
                        sheetMayExist = sheets == null || sheets.Count != originalCount;
                    }
                    catch
                    {
                        sheetMayExist = true;
                    }
                }
                // With no new sheet the transaction is abandoned, leaving nothing in the undo
                // history.
                if (!sheetMayExist)
                {
                    transaction.Abort();
                    return Failure("插入失败：" + ex.Message);
                }

                bool committedIncomplete;
                try
                {
                    // Registering the half-filled sheet as undoable is tried before deleting it. A
                    // throw here counts the same as a false result and falls through to removal.
                    committedIncomplete = transaction.CommitIncompleteVerified(workbook);
                }
                catch (Exception commitEx)
                {
                    LogHelper.Error("计量规则未完成操作撤销登记失败", commitEx);
                    committedIncomplete = false;
                }
                if (committedIncomplete)
                {
                    return Failure("插入中断，工作表包含部分内容，已登记撤销。原因：" + ex.Message);
                }
                return Failure(TryRemoveUnregisteredSheet(app, workbook, sheets, created, originalCount, originalWorksheet, originalSelection, originalGridlines)
                    ? "插入中断，已移除本次新建的工作表。原因：" + ex.Message
                    : "插入中断且撤销未登记，请检查本次新建的工作表。原因：" + ex.Message);
            }
            finally
            {
                // Runs on every path, including the early Failure returns.
                ExcelApplicationResolver.ReleaseApplication(app, appOwned);
            }
        }

        /// <summary>
        /// Writes all text in one two-dimensional Value2 assignment over the block from B2 to the
        /// last row and column. With ColumnCount 7 and 10 rows, the block is "B2:H11". Image rows
        /// and cells past a row's values stay null.
        /// </summary>
        private static void WriteValues(Worksheet sheet, Report report)
        {
            int lastRow = FirstRow + report.Rows.Count - 1;
            string lastColumn = ColumnLetter(FirstColumn + report.ColumnCount - 1);
            string blockAddress = "B" + FirstRow + ":" + lastColumn + lastRow;
            object[,] values = new object[report.Rows.Count, report.ColumnCount];
            for (int row = 0; row < report.Rows.Count; row++)
            {
                for (int column = 0; column < Math.Min(report.ColumnCount, report.Rows[row].Values.Length); column++)
                {
                    values[row, column] = report.Rows[row].Kind == RowKind.Image ? null : report.Rows[row].Values[column];
                }
            }

            // The whole block is set to text format before writing, so Excel stores codes and
            // numbers as the text given instead of converting them.
            WithRange(sheet, blockAddress, range => range.NumberFormat = "@");
            try
            {
                WithRange(sheet, blockAddress, range => { range.Value2 = values; });
            }
            catch (Exception ex)
            {
                // 批量写入失败时退到逐格写入。
                LogHelper.Info("计量规则批量写入回退到逐格写入：" + ex.Message);
                // The per-cell fallback writes the same values as the bulk write, skips Image rows
                // and null cells, and goes back to the same block that the bulk write targeted.
                for (int row = 0; row < report.Rows.Count; row++)
                {
                    for (int column = 0; column < Math.Min(report.ColumnCount, report.Rows[row].Values.Length); column++)
                    {
                        if (report.Rows[row].Kind == RowKind.Image)
                        {
                            continue;
                        }
                        object value = report.Rows[row].Values[column];
                        if (value != null)
                        {
                            WithRange(sheet, ColumnLetter(FirstColumn + column) + (FirstRow + row), range => { range.Value2 = value; });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// First applies the base font, wrapping and alignment to the whole block, then the column
        /// widths of the active layout, then per-row merges, fills, borders and heights. The row
        /// heights come from the same width tables that ColumnWidth and BodyHeight read.
        /// </summary>
        private static void Style(Worksheet sheet, Report report)
        {
            string lastColumn = ColumnLetter(FirstColumn + report.ColumnCount - 1);
            int lastRow = FirstRow + report.Rows.Count - 1;
            WithRange(sheet, "B" + FirstRow + ":" + lastColumn + lastRow, range =>
            {
                range.Font.Name = "微软雅黑";
                range.Font.Size = 10;
                range.Font.Color = Ink;
                range.VerticalAlignment = XlVAlign.xlVAlignCenter;
                range.HorizontalAlignment = XlHAlign.xlHAlignLeft;
                range.WrapText = true;
            });
            // Column A is kept narrow as a left margin.
            WithRange(sheet, "A:A", range => range.ColumnWidth = 3);
            if (report.HasSevenColumnRules)
            {
                for (int i = 0; i < SevenColumnRuleWidths.Length; i++)
                {
                    string column = ColumnLetter(FirstColumn + i);
                    int width = SevenColumnRuleWidths[i];
                    // The width is copied to a local before the lambda; WithRange runs the action
                    // at once, so the current values of the loop are the ones used.
                    WithRange(sheet, column + ":" + column, range => range.ColumnWidth = width);
                }
                if (report.ColumnCount > SevenColumnRuleWidths.Length)
                {
                    // Columns past the seven layout columns, starting at I, get the shared extra
                    // width; the six-column and legacy branches do the same from H and G.
                    WithRange(sheet, "I:" + lastColumn, range => range.ColumnWidth = ExtraColumnWidth);
                }
            }
            else if (report.HasSixColumnRules)
            {
                for (int i = 0; i < SixColumnRuleWidths.Length; i++)
                {
                    string column = ColumnLetter(FirstColumn + i);
                    WithRange(sheet, column + ":" + column, range => range.ColumnWidth = SixColumnRuleWidths[i]);
                }
                if (report.ColumnCount > SixColumnRuleWidths.Length)
                {
                    WithRange(sheet, "H:" + lastColumn, range => range.ColumnWidth = ExtraColumnWidth);
                }
            }
            else
            {
                WithRange(sheet, "B:B", range => range.ColumnWidth = CodeColumnWidth);
                WithRange(sheet, "C:C", range => range.ColumnWidth = NameColumnWidth);
                WithRange(sheet, "D:D", range => range.ColumnWidth = UnitColumnWidth);
                WithRange(sheet, "E:E", range => range.ColumnWidth = MeasurementColumnWidth);
                WithRange(sheet, "F:F", range => range.ColumnWidth = WorkColumnWidth);
                if (report.ColumnCount > MinimumColumns)
                {
                    WithRange(sheet, "G:" + lastColumn, range => range.ColumnWidth = ExtraColumnWidth);
                }
            }

            for (int i = 0; i < report.Rows.Count; i++)
            {
                int row = FirstRow + i;
                var item = report.Rows[i];
                // Only table-like rows and sections use their own Width; other kinds span the
                // default five columns.
                int width = item.Kind == RowKind.Header || item.Kind == RowKind.RuleData || item.Kind == RowKind.TableData || item.Kind == RowKind.Section
                    ? item.Width
                    : MinimumColumns;
                // In six- and seven-column layouts, sections, text headings, bodies, spacers and
                // image rows are widened to the full layout. A Body row in the seven-column layout
                // therefore spans B to H.
                if ((report.HasSevenColumnRules || report.HasSixColumnRules) && item.Kind != RowKind.Header && item.Kind != RowKind.RuleData && item.Kind != RowKind.TableData)
                {
                    width = Math.Max(width, report.HasSevenColumnRules ? SevenColumnRuleHeaders.Length : SixColumnRuleHeaders.Length);
                }
                // Row address from B to the row's last column. A width of 5 on row 9 gives
                // "B9:F9".
                string rowRange = "B" + row + ":" + ColumnLetter(FirstColumn + width - 1) + row;

                switch (item.Kind)
                {
                    case RowKind.Spacer:
                        WithRange(sheet, rowRange, range => range.RowHeight = CodeColumnWidth);
                        break;
                    case RowKind.Section:
                        WithRange(sheet, rowRange, range =>
                        {
                            // Merge(false) merges the whole range into one cell rather than
                            // merging across each row separately.
                            range.Merge(false);
                            range.Interior.Color = Navy;
                            range.Font.Color = White;
                            range.Font.Bold = true;
                            range.Font.Size = 11;
                            range.HorizontalAlignment = XlHAlign.xlHAlignCenter;
                            range.VerticalAlignment = XlVAlign.xlVAlignCenter;
                            range.RowHeight = MeasurementColumnWidth;
                        });
                        break;
                    case RowKind.TextHeading:
                        WithRange(sheet, rowRange, range =>
                        {
                            range.Merge(false);
                            range.Interior.Color = Navy;
                            range.Font.Bold = true;
                            range.Font.Size = 11;
                            range.Font.Color = White;
                            range.HorizontalAlignment = XlHAlign.xlHAlignCenter;
                            range.VerticalAlignment = XlVAlign.xlVAlignCenter;
                            range.RowHeight = 32;
                        });
                        break;
                    case RowKind.Body:
                        WithRange(sheet, rowRange, range =>
                        {
                            range.Merge(false);
                            range.Borders.LineStyle = XlLineStyle.xlContinuous;
                            range.Borders.Color = LineColor;
                            // BodyHeight estimates the lines that this chunk wraps to across the
                            // merged width.
                            range.RowHeight = BodyHeight(item.Values[0], report);
                            range.VerticalAlignment = XlVAlign.xlVAlignCenter;
                        });
                        break;
                    case RowKind.Header:
                        WithRange(sheet, rowRange, range =>
                        {
                        range.Interior.Color = Navy;
                        range.Font.Color = White;
                        range.Font.Bold = true;
                        range.Borders.LineStyle = XlLineStyle.xlContinuous;
                        range.Borders.Color = LineColor;
                        // Header height follows its wrapped labels but stays between 32 and 100
                        // points.
                        range.RowHeight = Math.Min(100, Math.Max(32, TableRowHeight(item, report)));
                        range.HorizontalAlignment = XlHAlign.xlHAlignCenter;
                        range.VerticalAlignment = XlVAlign.xlVAlignCenter;
                        });
                        break;
                    case RowKind.RuleData:
                    case RowKind.TableData:
                        WithRange(sheet, rowRange, range =>
                        {
                            range.Borders.LineStyle = XlLineStyle.xlContinuous;
                            range.Borders.Color = LineColor;
                            range.RowHeight = TableRowHeight(item, report);
                            range.VerticalAlignment = XlVAlign.xlVAlignCenter;
                        });
                        if (item.Kind == RowKind.RuleData)
                        {
                            // Rule rows center their first column, which holds the code.
                            WithRange(sheet, "B" + row, range => range.HorizontalAlignment = XlHAlign.xlHAlignCenter);
                        }
                        if (item.UnitColumn >= 0)
                        {
                            WithRange(sheet, ColumnLetter(FirstColumn + item.UnitColumn) + row, range => range.HorizontalAlignment = XlHAlign.xlHAlignCenter);
                        }
                        break;
                    case RowKind.Image:
                        // 行高足够容纳按比例缩放后的图片。
                        WithRange(sheet, rowRange, range => range.RowHeight = 280);
                        break;
                }
            }
        }

        /// <summary>
        /// Turns the digit of a trimmed "m2" or "m3" cell value, matched case-insensitively, into a
        /// superscript character. For rule rows only the unit column is checked; for table rows
        /// every cell is. If rich formatting fails, the cell is rewritten as "m²" or "m³". Must run
        /// after WriteValues, since it formats characters of text already in the cell.
        /// </summary>
        private static void FormatUnitSuperscripts(Worksheet sheet, Report report)
        {
            for (int i = 0; i < report.Rows.Count; i++)
            {
                var item = report.Rows[i];
                if (item.Kind != RowKind.RuleData && item.Kind != RowKind.TableData)
                {
                    continue;
                }
                for (int column = 0; column < item.Values.Length; column++)
                {
                    // 规则行只处理单位所在列。
                    if (item.Kind == RowKind.RuleData && column != item.UnitColumn)
                    {
                        continue;
                    }
                    string value = item.Values[column];
                    string normalized = value?.Trim();
                    if (!string.Equals(normalized, "m2", StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(normalized, "m3", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    string address = ColumnLetter(FirstColumn + column) + (FirstRow + i);
                    Range range = null;
                    Characters superscript = null;
                    try
                    {
                        range = sheet.Range[address];
                        // Characters is 1-based and the digit is located in the untrimmed value.
                        // For " m2", IndexOf('2') is 2, so character 3 is raised.
                        int index = value.IndexOf(normalized[1]) + 1;
                        superscript = range.Characters[index, 1];
                        superscript.Font.Superscript = true;
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Info("计量规则单位富文本上标失败，改用 Unicode：" + ex.Message);
                        // The fallback keeps the letter's case, so "M3" becomes "M³", and it drops
                        // any surrounding whitespace of the original value.
                        string fallback = normalized[0] + (normalized[1] == '2' ? "²" : "³");
                        if (range != null)
                        {
                            range.Value2 = fallback;
                        }
                        else
                        {
                            WithRange(sheet, address, target => target.Value2 = fallback);
                        }
                    }
                    finally
                    {
                        ReleaseOwned(superscript);
                        ReleaseOwned(range);
                    }
                }
            }
        }

        /// <summary>
        /// For each Image row, the image file is read once with System.Drawing to get its pixel
        /// size. The picture is then embedded at the top-left corner of column B in that row,
        /// scaled to fit inside 500 by 245 points.
        /// </summary>
        private static void InsertImages(Worksheet sheet, Report report)
        {
            for (int i = 0; i < report.Rows.Count; i++)
            {
                var item = report.Rows[i];
                if (item.Kind != RowKind.Image)
                {
                    continue;
                }
                float imageWidth;
                float imageHeight;
                using (var image = System.Drawing.Image.FromFile(item.Values[0]))
                {
                    // The smaller ratio keeps the aspect ratio; small images are enlarged too. A
                    // 1000 by 500 image gives scale min(0.5, 0.49) = 0.49, so 490 by 245 points,
                    // which fits the 280-point row set by Style.
                    float scale = Math.Min(500f / image.Width, 245f / image.Height);
                    imageWidth = Math.Max(1, image.Width * scale);
                    imageHeight = Math.Max(1, image.Height * scale);
                }
                Range target = null;
                Shape picture = null;
                try
                {
                    target = sheet.Range["B" + (FirstRow + i)];
                    // With LinkToFile false and SaveWithDocument true, the picture is embedded in
                    // the workbook instead of linked to the file.
                    picture = sheet.Shapes.AddPicture(item.Values[0], Microsoft.Office.Core.MsoTriState.msoFalse,
                        Microsoft.Office.Core.MsoTriState.msoTrue, Convert.ToSingle(target.Left), Convert.ToSingle(target.Top), imageWidth, imageHeight);
                }
                finally
                {
                    ReleaseOwned(picture);
                    ReleaseOwned(target);
                }
            }
        }

        /// <summary>
        /// Width available to a merged body row, taken as the layout's total column width minus 10:
        /// 122 for seven columns, 102 for six, 96 for the legacy layout. The height is 17 points
        /// per estimated line plus 15, kept between 37 and 390. For example, 250 CJK characters in
        /// the seven-column layout make 500 units over 120 per line, so 5 lines and 100 points.
        /// </summary>
        private static int BodyHeight(string value, Report report)
        {
            int contentWidth = report.HasSevenColumnRules
                ? SevenColumnRuleWidths.Sum() - 10
                : report.HasSixColumnRules
                    ? SixColumnRuleWidths.Sum() - 10
                    : CodeColumnWidth + NameColumnWidth + UnitColumnWidth + MeasurementColumnWidth + WorkColumnWidth - 10;
            return Math.Min(390, Math.Max(37, EstimateWrappedLines(value, contentWidth) * 17 + 15));
        }

        /// <summary>
        /// Takes the tallest cell's line estimate, using each column's layout width, then applies
        /// 17 points per line plus 13, kept between 30 and 390. A 15-character CJK name in a
        /// width-20 column makes 30 units over 18 per line, so 2 lines and 47 points.
        /// </summary>
        private static int TableRowHeight(ReportRow row, Report report)
        {
            int lines = 1;
            for (int i = 0; i < row.Values.Length; i++)
            {
                lines = Math.Max(lines, EstimateWrappedLines(row.Values[i], ColumnWidth(i, report)));
            }
            return Math.Min(390, Math.Max(30, lines * 17 + 13));
        }

        /// <summary>
        /// Width of a 0-based column in the active layout; columns beyond the layout get
        /// ExtraColumnWidth. Table rows are measured against these widths too.
        /// </summary>
        private static int ColumnWidth(int index, Report report)
        {
            if (report.HasSevenColumnRules)
            {
                return index < SevenColumnRuleWidths.Length ? SevenColumnRuleWidths[index] : ExtraColumnWidth;
            }
            if (report.HasSixColumnRules)
            {
                return index < SixColumnRuleWidths.Length ? SixColumnRuleWidths[index] : ExtraColumnWidth;
            }
            switch (index)
            {
                case 0: return CodeColumnWidth;
                case 1: return NameColumnWidth;
                case 2: return UnitColumnWidth;
                case 3: return MeasurementColumnWidth;
                case 4: return WorkColumnWidth;
                default: return ExtraColumnWidth;
            }
        }

        /// <summary>
        /// Approximates wrapped lines. Characters up to code 255 count as one unit and all others
        /// as two, each line has width minus 2 units (at least 4), and every newline-separated
        /// segment counts as at least one line. Null or empty text gives 1.
        /// </summary>
        private static int EstimateWrappedLines(string value, int columnWidth)
        {
            int unitsPerLine = Math.Max(4, columnWidth - 2);
            int lines = 0;
            foreach (string line in (value ?? "").Split('\n'))
            {
                int units = 0;
                foreach (char character in line)
                {
                    units += character <= 255 ? 1 : 2;    // 中文字符按两个拉丁字符宽度估算。
                }
                lines += Math.Max(1, (units + unitsPerLine - 1) / unitsPerLine);
            }
            return lines;
        }

        /// <summary>
        /// Removes the characters "[]:*?/\" from the requested name and cuts it to 25 characters,
        /// falling back to a default when nothing remains. If the name is taken, it tries " (2)" up
        /// to " (999)" and throws when all are taken.
        /// </summary>
        private static string UniqueSheetName(Workbook workbook, string requested)
        {
            string baseName = new string((requested ?? "计量规则").Where(c => "[]:*?/\\".IndexOf(c) < 0).ToArray());
            if (baseName.Length > 25)
            {
                baseName = baseName.Substring(0, 25);
            }
            if (baseName.Length == 0)
            {
                baseName = "计量规则";
            }

            // Names are compared case-insensitively, as Excel treats sheet names. Chart sheets are
            // collected as well so that a chart's name is not reused.
            var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var sheets = workbook.Sheets;
            for (int i = 1; i <= sheets.Count; i++)
            {
                object item = sheets[i];
                var worksheet = item as Worksheet;
                if (worksheet != null)
                {
                    existing.Add(worksheet.Name);
                    continue;
                }
                var chart = item as Chart;
                if (chart != null)
                {
                    existing.Add(chart.Name);
                }
            }

            if (!existing.Contains(baseName))
            {
                return baseName;
            }
            for (int i = 2; i < 1000; i++)
            {
                string candidate = baseName + " (" + i + ")";
                if (candidate.Length > 31)
                {
                    // A candidate over 31 characters, Excel's sheet-name limit, keeps only as much
                    // of the base as leaves room for the suffix.
                    candidate = baseName.Substring(0, Math.Max(1, 31 - candidate.Length + baseName.Length)) + " (" + i + ")";
                }
                if (!existing.Contains(candidate))
                {
                    return candidate;
                }
            }
            throw new InvalidOperationException("无法确定新的规范选录工作表名称。");
        }

        /// <summary>
        /// Converts a 1-based column number to letters in bijective base 26. 8 gives "H"; 28
        /// decrements to 27, giving "B" with 1 left over, then "A", so "AB".
        /// </summary>
        private static string ColumnLetter(int column)
        {
            string letter = "";
            while (column > 0)
            {
                column--;
                letter = ((char)('A' + column % 26)) + letter;
                column /= 26;
            }
            return letter;
        }

        /// <summary>
        /// Gets the range, runs the action right away, and releases the COM wrapper even if the
        /// action throws. The action must not keep the range for later use.
        /// </summary>
        private static void WithRange(Worksheet sheet, string address, Action<Range> action)
        {
            Range range = null;
            try
            {
                range = sheet.Range[address];
                action(range);
            }
            finally
            {
                ReleaseOwned(range);
            }
        }

        /// <summary>
        /// Releases only runtime COM wrappers and ignores errors, so cleanup cannot replace the
        /// export's real result or exception.
        /// </summary>
        private static void ReleaseOwned(object value)
        {
            if (value != null && Marshal.IsComObject(value))
            {
                try
                {
                    Marshal.ReleaseComObject(value);
                }
                catch
                {
                    // 避免释放阶段掩盖真实导出结果。
                }
            }
        }

        /// <summary>
        /// Disables modal alerts only for this cleanup.
        /// </summary>
        private static bool TryRemoveUnregisteredSheet(Application app, Workbook workbook, Sheets sheets, Worksheet created, int originalCount, Worksheet originalWorksheet, Range originalSelection, bool? originalGridlines)
        {
            // Deletes the new sheet only if it is still the sole added sheet, sits at the last
            // position and belongs to this workbook by name. Otherwise, or on any error, it
            // returns false so the caller reports that the sheet needs checking. After deletion it
            // restores the original sheet, selection and gridlines as far as they are still valid.
            try
            {
                if (created == null || sheets == null
                    || sheets.Count != originalCount + 1
                    || created.Index != originalCount + 1
                    || !string.Equals((created.Parent as Workbook)?.Name, workbook?.Name, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                // Alerts are switched off so Delete does not show a confirmation, and the previous
                // setting is restored even if Delete throws.
                bool previousAlerts = app.DisplayAlerts;
                try
                {
                    app.DisplayAlerts = false;
                    created.Delete();
                }
                finally
                {
                    app.DisplayAlerts = previousAlerts;
                }

                // The count is checked again to confirm that Delete really removed the sheet
                // before true is reported.
                if (sheets.Count != originalCount)
                {
                    return false;
                }

                try
                {
                    originalWorksheet?.Activate();
                }
                catch
                {
                    // 新建表已删除；原表可能已失效。
                }
                try
                {
                    originalSelection?.Select();
                }
                catch
                {
                    // 原选区可能失效；新建表已删除，回到 Excel 默认选择状态。
                }
                try
                {
                    if (originalGridlines.HasValue && app.ActiveWindow != null)
                    {
                        app.ActiveWindow.DisplayGridlines = originalGridlines.Value;
                    }
                }
                catch
                {
                    // 网格线仅为视图偏好。
                }
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Info("清理撤销未登记的计量规则工作表失败：" + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Count and SheetName keep their default values in failure results.
        /// </summary>
        private static MeasurementRuleBookExportResult Failure(string message)
        {
            return new MeasurementRuleBookExportResult
            {
                Success = false,
                Message = message,
            };
        }
    }
}
