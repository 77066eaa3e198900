/*
 * Records a worksheet range before an edit so that an undo can put it back, and writes that record
 * back in Restore. Capture splits the range into its areas. For each area it records content,
 * formats, merges, comments, hyperlinks and validation only for the part that overlaps the sheet's
 * UsedRange, and it records row and column sizes and hidden state over the whole area. Cell-count
 * limits use running totals shared by all areas, and each time a limit stops full recording a
 * reason is added to the caller's issues list. Restore clears the part of each area outside
 * UsedRange, writes back every recorded piece in a fixed order, and can then reset the workbook's
 * Saved flag.
 */
using Miravik.Common;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Miravik.Mix.Common
{
    /// <summary>
    /// 区域快照：每个子区域记录值/公式、单元格格式、合并、批注、超链接、数据验证与行列状态。
    /// 子区域只细记与 UsedRange 相交的部分，其余部分原本是空白默认格式，撤销时清除即可。
    /// 格式先按整块读取，整块一致的属性只记一次，不一致的属性才逐格记录。
    /// </summary>
    internal sealed class UnDoRangeState : UnDoItem
    {
        /// <summary>值快照的单元格上限（所有子区域合计）。</summary>
        internal const long MaxValueCells = 2000000;

        /// <summary>需要逐格记录格式的单元格上限。</summary>
        internal const long MaxCellFormatCells = 200000;

        /// <summary>逐行/逐列记录行高、隐藏状态的上限。</summary>
        internal const int MaxLineItems = 100000;

        /// <summary>
        /// Holds the sheet name given to Capture; Restore calls Resolve on it to find the worksheet
        /// again.
        /// </summary>
        private readonly UnDoSheetRef _sheet;
        private readonly UnDoRangeOptions _options;
        private readonly List<AreaState> _areas = new List<AreaState>();
        /// <summary>
        /// The workbook's Saved flag at capture time, or false when the sheet's parent is not a
        /// Workbook.
        /// </summary>
        private readonly bool _savedState;
        /// <summary>
        /// The address text of the whole captured range, used only in Describe.
        /// </summary>
        private readonly string _address;

        private UnDoRangeState(UnDoSheetRef sheet, UnDoRangeOptions options, string address, bool savedState)
        {
            _sheet = sheet;
            _options = options;
            _address = address;
            _savedState = savedState;
            Workbook = sheet.Workbook;
        }

        internal override string Describe => "区域 " + _sheet.Name + "!" + _address;

        /// <summary>区域覆盖的矩形（行列号从 1 开始：r1, c1, r2, c2）。</summary>
        internal IEnumerable<int[]> Rects => _areas.Select(a => a.Rect);

        internal string SheetName => _sheet.Name;

        /// <summary>记录 range 当前的状态；无法精确恢复的原因加到 issues。</summary>
        internal static UnDoRangeState Capture(string sheetName, Range range, UnDoRangeOptions options, List<string> issues)
        {
            Worksheet ws = range.Worksheet;
            Workbook wb = ws.Parent as Workbook;
            // The Saved flag has to be read now, before the edit being undone marks the workbook
            // as changed.
            var state = new UnDoRangeState(new UnDoSheetRef(ws, sheetName), options, Convert.ToString(range.Address), wb != null && wb.Saved);
            // Everything outside this rectangle counts as blank with default format, so only the
            // overlap with it gets recorded in detail.
            int[] used = UnDoExcel.RectOf(ws.UsedRange);
            // These totals keep growing across all areas, so the limits apply to the whole range
            // and not to each area.
            long valueCells = 0, formatCells = 0;
            foreach (Range area in range.Areas)
            {
                var areaState = new AreaState { Rect = UnDoExcel.RectOf(area) };
                // Inner is null when the area lies wholly outside UsedRange; such an area keeps
                // only its Rect and line states.
                areaState.Inner = UnDoExcel.Intersect(areaState.Rect, used);
                state._areas.Add(areaState);
                if (areaState.Inner != null)
                {
                    valueCells += Cells(areaState.Inner);
                    // When the limit is passed the method returns right away with the areas
                    // gathered so far, and no line states are recorded for the area that went
                    // over.
                    if (valueCells > MaxValueCells)
                    {
                        issues.Add("区域 " + UnDoExcel.Address(areaState.Rect) + " 的已用单元格超过 " + MaxValueCells + " 个，无法建立撤销快照");
                        return state;
                    }
                    Range inner = UnDoExcel.Block(ws, areaState.Inner[0], areaState.Inner[1], areaState.Inner[2], areaState.Inner[3]);
                    areaState.CaptureContent(inner, options, issues);
                    // ValuesOnly skips formats, comments, hyperlinks and validation, but merges
                    // below are still captured when IncludeMerges is set.
                    if (!options.ValuesOnly)
                    {
                        areaState.CaptureFormats(ws, inner, options, issues, ref formatCells);
                        if (options.IncludeComments) areaState.CaptureComments(ws);
                        if (options.IncludeHyperlinks) areaState.CaptureHyperlinks(inner);
                        if (options.IncludeValidation) areaState.CaptureValidation(ws, inner);
                    }
                    if (options.IncludeMerges) areaState.CaptureMerges(ws, inner);
                }
                // Sizes and hidden state are read over the full area, not just Inner, because
                // blank rows and columns can still have their own height or width.
                if (options.IncludeSizes || options.RestoreHiddenRows) areaState.Rows = CaptureLines(ws, area, true, options, issues);
                if (options.IncludeSizes || options.RestoreHiddenColumns) areaState.Columns = CaptureLines(ws, area, false, options, issues);
            }
            return state;
        }

        internal override void Restore()
        {
            // Areas are restored in capture order, so where two areas overlap, the later one wins.
            Worksheet ws = _sheet.Resolve();
            foreach (AreaState area in _areas) area.Restore(ws, _options);
            if (_options.ActivateSheetAfterRestore || _options.SelectAfterRestore) ws.Activate();
            // Only the first area is selected again, so a multi-area range comes back with just
            // one block selected.
            if (_options.SelectAfterRestore && _areas.Count > 0)
            {
                int[] first = _areas[0].Rect;
                UnDoExcel.Block(ws, first[0], first[1], first[2], first[3]).Select();
            }
            // This is set last because the writes above mark the workbook as changed; it then gets
            // the flag it had at capture time.
            if (_options.PersistSavedState && Workbook != null) Workbook.Saved = _savedState;
        }

        private static long Cells(int[] rect)
        {
            // The first factor is widened to long before multiplying, so a full sheet of 1,048,576
            // rows by 16,384 columns gives 17,179,869,184 cells without int overflow. A1:C4, as
            // (1,1,4,3), gives 4 × 3 = 12.
            return (long)(rect[2] - rect[0] + 1) * (rect[3] - rect[1] + 1);
        }

        /// <summary>行（或列）的高度/宽度、隐藏状态与分级：整块一致时只记一次，否则逐行记录。</summary>
        private static LineState CaptureLines(Worksheet ws, Range area, bool rows, UnDoRangeOptions options, List<string> issues)
        {
            // Hidden state is tracked only for the direction the options ask for, and First/Last
            // are row numbers or column numbers to match.
            bool hidden = rows ? options.RestoreHiddenRows : options.RestoreHiddenColumns;
            int[] rect = UnDoExcel.RectOf(area);
            int first = rows ? rect[0] : rect[1];
            int last = rows ? rect[2] : rect[3];
            var state = new LineState { First = first, Last = last, Rows = rows, WithSize = options.IncludeSizes, WithHidden = hidden };
            Range whole = rows ? area.EntireRow : area.EntireColumn;
            // Reading Hidden and the size over the whole block gives one value when every line
            // agrees; IsMixed tells when they don't.
            object wholeHidden = whole.Hidden;
            object wholeSize = rows ? whole.RowHeight : whole.ColumnWidth;
            bool hiddenUniform = !UnDoExcel.IsMixed(wholeHidden);
            bool sizeUniform = !UnDoExcel.IsMixed(wholeSize);
            // When hidden state is wanted and the span is at most 100,000 lines, the per-line path
            // is always taken so that OutlineLevel is recorded too. The single-value shortcut is
            // then used only when hidden state is not wanted, or when the span is too long for
            // per-line recording.
            bool needOutline = hidden && last - first < MaxLineItems;
            if ((!hidden || hiddenUniform) && (!options.IncludeSizes || sizeUniform) && !needOutline)
            {
                // When the value is mixed it is stored as null, and Restore then skips that
                // property.
                state.UniformHidden = hiddenUniform ? wholeHidden : null;
                state.UniformSize = sizeUniform ? wholeSize : null;
                return state;
            }
            // Rows 1 to 200,000 give 199,999 ≥ 100,000. This point is reached only when the block
            // disagrees on something, so nothing is recorded for these lines and the area keeps a
            // null state.
            if (last - first >= MaxLineItems)
            {
                if (!options.UseSimpleRangeMirrorFallback)
                    issues.Add((rows ? "行" : "列") + "数超过 " + MaxLineItems + "，无法记录" + (rows ? "行高" : "列宽") + "与隐藏状态");
                return null;
            }
            // Each entry is { hidden, size, outline level } for line First + index; the level
            // stays null unless hidden state is wanted.
            state.Items = new object[last - first + 1][];
            for (int i = first; i <= last; i++)
            {
                Range line = rows ? UnDoExcel.Row(ws, i) : UnDoExcel.Column(ws, i);
                object lineHidden = line.Hidden;
                object size = rows ? line.RowHeight : line.ColumnWidth;
                object level = hidden ? line.OutlineLevel : null;
                state.Items[i - first] = new[] { lineHidden, size, level };
            }
            return state;
        }

        private sealed class LineState
        {
            internal int First, Last;
            internal bool Rows, WithSize, WithHidden;
            internal object UniformHidden, UniformSize;
            internal object[][] Items;

            internal void Restore(Worksheet ws)
            {
                if (Items == null)
                {
                    // With no per-line items, the single recorded values are applied to the whole
                    // block. A one-line span uses that row or column, and a longer span is widened
                    // from a one-cell-wide strip to entire rows or columns.
                    Range whole = Rows ? UnDoExcel.Row(ws, First) : UnDoExcel.Column(ws, First);
                    if (Last > First)
                    {
                        whole = Rows
                            ? UnDoExcel.Block(ws, First, 1, Last, 1).EntireRow
                            : UnDoExcel.Block(ws, 1, First, 1, Last).EntireColumn;
                    }
                    // Lines are made visible first and sized next, and hiding comes last. A size
                    // is written only when the lines were recorded as visible, so a hidden block
                    // is not resized.
                    bool isHidden = UniformHidden is bool h && h;
                    if (WithHidden && UniformHidden != null && !isHidden) whole.Hidden = false;
                    if (WithSize && UniformSize != null && !isHidden)
                    {
                        if (Rows) whole.RowHeight = UniformSize; else whole.ColumnWidth = UniformSize;
                    }
                    if (WithHidden && isHidden) whole.Hidden = true;
                    return;
                }
                for (int i = First; i <= Last; i++)
                {
                    object[] item = Items[i - First];
                    Range line = Rows ? UnDoExcel.Row(ws, i) : UnDoExcel.Column(ws, i);
                    bool lineHidden = item[0] is bool h && h;
                    // The outline level is set before the hidden state, and only when it differs
                    // from the current level, so that the hidden value written afterwards is the
                    // one that remains.
                    if (WithHidden && item[2] != null && !Equals(line.OutlineLevel, item[2])) line.OutlineLevel = item[2];
                    if (WithHidden && !lineHidden) line.Hidden = false;
                    // A size that reads as mixed for a single line is not written back.
                    if (WithSize && !lineHidden && !UnDoExcel.IsMixed(item[1]))
                    {
                        if (Rows) line.RowHeight = item[1]; else line.ColumnWidth = item[1];
                    }
                    if (WithHidden && lineHidden) line.Hidden = true;
                }
            }
        }

        /// <summary>
        /// State for one area of the captured range. Rect is the full area; Inner is its overlap
        /// with UsedRange and is null when there is none. Height and Width use Inner, so every
        /// capture and content/format restore member needs Inner to be set.
        /// </summary>
        private sealed class AreaState
        {
            internal int[] Rect;
            internal int[] Inner;

            /// <summary>
            /// Formula text for cells holding a formula, and otherwise the value, indexed [row
            /// offset, column offset] from Inner's top-left cell.
            /// </summary>
            private object[,] _content;
            /// <summary>
            /// Offset pairs of text cells that RestoreContent writes again one by one after the
            /// bulk write.
            /// </summary>
            private readonly List<int[]> _textCells = new List<int[]>();
            private bool _formatsCaptured;
            /// <summary>
            /// Properties that read as a single value across the whole Inner block, each stored
            /// once.
            /// </summary>
            private readonly Dictionary<UnDoCellProperty, object> _uniform = new Dictionary<UnDoCellProperty, object>();
            private List<UnDoCellProperty> _mixed;
            /// <summary>
            /// One row per cell at index i * Width + j, with one column per property in _mixed;
            /// with Width 3, cell (1,2) is row 5.
            /// </summary>
            private object[,] _cellFormats;
            /// <summary>
            /// Area-wide border values in AreaBorders order; this stays null unless every border
            /// read returned a value.
            /// </summary>
            private object[] _areaBorders;
            /// <summary>
            /// Per-cell border arrays in CellBorders order, filled only when the area-wide border
            /// reads disagreed.
            /// </summary>
            private object[,][] _cellBorders;
            private List<int[]> _merges;
            private List<object[]> _comments;
            private List<object[]> _hyperlinks;
            private List<object[]> _validations;
            /// <summary>
            /// Null when sizes and hidden state were not requested for this direction, or when the
            /// span was too long to record.
            /// </summary>
            internal LineState Rows;
            internal LineState Columns;

            private int Height => Inner[2] - Inner[0] + 1;
            private int Width => Inner[3] - Inner[1] + 1;

            internal void CaptureContent(Range inner, UnDoRangeOptions options, List<string> issues)
            {
                // HasFormula reading false means no cell has a formula, so the Formula array is
                // not read at all; a true or mixed reading reads it.
                object hasFormula = inner.HasFormula;
                object formulas = hasFormula is bool none && !none ? null : (object)inner.Formula;
                object values = inner.Value2;
                _content = new object[Height, Width];
                for (int i = 0; i < Height; i++)
                {
                    for (int j = 0; j < Width; j++)
                    {
                        object formula = formulas == null ? null : UnDoExcel.At(formulas, i, j);
                        // Only text that starts with '=' and has more than one character counts as
                        // a formula; all other cells keep their Value2.
                        if (formula is string f && f.Length > 1 && f[0] == '=')
                        {
                            _content[i, j] = f;
                            continue;
                        }
                        object value = UnDoExcel.At(values, i, j);
                        // Excel error values come through Value2 as Int32 codes, so they are
                        // stored as error text, and WriteContent later writes that text back.
                        if (value is int code) value = UnDoExcel.ErrorText(code);
                        _content[i, j] = value;
                        if (value is string text)
                        {
                            // Overlong text is only reported; it is still stored in full.
                            if (options.TextMaxChars > 0 && text.Length > options.TextMaxChars)
                            {
                                issues.Add("单元格 " + UnDoExcel.Address(new[] { Inner[0] + i, Inner[1] + j, Inner[0] + i, Inner[1] + j })
                                    + " 的文本超过 " + options.TextMaxChars + " 个字符");
                            }
                            // Text over 255 characters or text that NeedsTextGuard flags is
                            // written again on its own after the bulk write.
                            if (UnDoExcel.NeedsTextGuard(text) || text.Length > 255) _textCells.Add(new[] { i, j });
                        }
                    }
                }
            }

            internal void CaptureFormats(Worksheet ws, Range inner, UnDoRangeOptions options, List<string> issues, ref long formatCells)
            {
                _mixed = new List<UnDoCellProperty>();
                // Each format property is read once over the whole block. If the block agrees, one
                // value is kept, and a mixed reading puts the property on the per-cell list.
                foreach (UnDoCellProperty property in UnDoCellProperty.Formats)
                {
                    object value = property.Get(inner);
                    if (UnDoExcel.IsMixed(value)) _mixed.Add(property);
                    else _uniform[property] = value;
                }
                var borders = new object[UnDoCellProperty.AreaBorders.Length];
                bool bordersUniform = true;
                // The loop stops at the first border that reads null. Inside borders are skipped
                // for a single row or column, which leaves their slots null, so they are never
                // restored.
                for (int k = 0; k < borders.Length && bordersUniform; k++)
                {
                    XlBordersIndex index = UnDoCellProperty.AreaBorders[k];
                    if (index == XlBordersIndex.xlInsideHorizontal && Height == 1) continue;
                    if (index == XlBordersIndex.xlInsideVertical && Width == 1) continue;
                    borders[k] = UnDoCellProperty.GetBorder(inner, index);
                    bordersUniform = borders[k] != null;
                }
                if (bordersUniform) _areaBorders = borders;
                if (_mixed.Count > 0 || !bordersUniform)
                {
                    // Per-cell recording counts against one budget shared by all areas. Two mixed
                    // areas of 150,000 cells each bring the total to 300,000 > 200,000, so the
                    // second area keeps only its uniform formats.
                    formatCells += (long)Height * Width;
                    if (formatCells > MaxCellFormatCells)
                    {
                        // 不一致的格式需逐格记录但单元格太多：允许简单镜像回退时只恢复一致的格式与值。
                        if (!options.UseSimpleRangeMirrorFallback)
                            issues.Add("区域 " + UnDoExcel.Address(Inner) + " 的格式不一致且单元格超过 " + MaxCellFormatCells + " 个，无法记录全部格式");
                        // Emptying _mixed means only uniform properties are restored. If borders
                        // disagreed, _areaBorders is still null, so this area's borders are not
                        // restored either.
                        _mixed.Clear();
                        _formatsCaptured = true;
                        return;
                    }
                    if (_mixed.Count > 0) _cellFormats = new object[Height * Width, _mixed.Count];
                    if (!bordersUniform) _cellBorders = new object[Height, Width][];
                    for (int i = 0; i < Height; i++)
                    {
                        for (int j = 0; j < Width; j++)
                        {
                            Range cell = UnDoExcel.Cell(ws, Inner[0] + i, Inner[1] + j);
                            // When _mixed is empty this loop does not run, so the unallocated
                            // _cellFormats is never touched.
                            for (int k = 0; k < _mixed.Count; k++) _cellFormats[i * Width + j, k] = _mixed[k].Get(cell);
                            if (_cellBorders != null)
                            {
                                var cellBorders = new object[UnDoCellProperty.CellBorders.Length];
                                for (int k = 0; k < cellBorders.Length; k++) cellBorders[k] = UnDoCellProperty.GetBorder(cell, UnDoCellProperty.CellBorders[k]);
                                _cellBorders[i, j] = cellBorders;
                            }
                        }
                    }
                }
                _formatsCaptured = true;
            }

            internal void CaptureMerges(Worksheet ws, Range inner)
            {
                // An empty list, not null, is kept when nothing is merged, so Restore still
                // unmerges merges added after the capture.
                _merges = new List<int[]>();
                object merged = inner.MergeCells;
                // A false reading means no cell in the block is merged; a true or mixed reading
                // makes the cells be checked one by one.
                if (merged is bool b && !b) return;
                var covered = new HashSet<long>();
                for (int i = 0; i < Height; i++)
                {
                    for (int j = 0; j < Width; j++)
                    {
                        int r = Inner[0] + i, c = Inner[1] + j;
                        // The key packs the row above 16 bits and the column below them, which
                        // fits because sheet columns stop at 16,384; row 3, column 2 gives
                        // 196,610.
                        if (covered.Contains(((long)r << 16) | (uint)c)) continue;
                        Range cell = UnDoExcel.Cell(ws, r, c);
                        if (!(cell.MergeCells is bool m && m)) continue;
                        // The recorded merge may reach beyond Inner, but only the cells inside
                        // Inner are marked as covered so they are not looked up again.
                        int[] rect = UnDoExcel.RectOf(cell.MergeArea);
                        _merges.Add(rect);
                        for (int rr = Math.Max(rect[0], Inner[0]); rr <= Math.Min(rect[2], Inner[2]); rr++)
                            for (int cc = Math.Max(rect[1], Inner[1]); cc <= Math.Min(rect[3], Inner[3]); cc++)
                                covered.Add(((long)rr << 16) | (uint)cc);
                    }
                }
            }

            internal void CaptureComments(Worksheet ws)
            {
                _comments = new List<object[]>();
                // Every comment on the sheet is checked, and only those anchored inside Inner are
                // kept as { row, column, text, visible }.
                foreach (Comment comment in ws.Comments)
                {
                    Range at = comment.Parent as Range;
                    if (at == null || at.Row < Inner[0] || at.Row > Inner[2] || at.Column < Inner[1] || at.Column > Inner[3]) continue;
                    _comments.Add(new object[] { at.Row, at.Column, comment.Text(), comment.Visible });
                }
            }

            internal void CaptureHyperlinks(Range inner)
            {
                _hyperlinks = new List<object[]>();
                foreach (Hyperlink link in inner.Hyperlinks)
                {
                    Range at = link.Range;
                    // Only the top-left cell of each link's range is stored, so Restore adds the
                    // link back to that one cell.
                    _hyperlinks.Add(new object[] { at.Row, at.Column, link.Address, link.SubAddress, link.ScreenTip, link.TextToDisplay });
                }
            }

            internal void CaptureValidation(Worksheet ws, Range inner)
            {
                _validations = new List<object[]>();
                Range withValidation;
                try
                {
                    // A single cell is used directly, since SpecialCells called on one cell
                    // searches the sheet's used range instead of that cell.
                    withValidation = Height * Width == 1 ? inner : inner.SpecialCells(XlCellType.xlCellTypeAllValidation);
                }
                catch (Exception)
                {
                    // SpecialCells throws when it finds no matching cells.
                    return; // 没有数据验证
                }
                if (withValidation == null) return;
                foreach (Range area in withValidation.Areas)
                {
                    // The result is clipped to Inner, because it may hold cells outside it.
                    int[] rect = UnDoExcel.Intersect(UnDoExcel.RectOf(area), Inner);
                    if (rect == null) continue;
                    for (int r = rect[0]; r <= rect[2]; r++)
                    {
                        for (int c = rect[1]; c <= rect[3]; c++)
                        {
                            Validation v = UnDoExcel.Cell(ws, r, c).Validation;
                            object type;
                            // Reading Type throws for a cell with no validation, so such cells are
                            // skipped.
                            try { type = v.Type; }
                            catch (Exception) { continue; }
                            // Layout: row, column, type, alert style, operator, Formula1,
                            // Formula2, IgnoreBlank, InCellDropdown, InputTitle, ErrorTitle,
                            // InputMessage, ErrorMessage, ShowInput, ShowError. Any setting that
                            // throws when read is stored as null.
                            _validations.Add(new object[]
                            {
                                r, c, type, Try(() => v.AlertStyle), Try(() => v.Operator), Try(() => v.Formula1), Try(() => v.Formula2),
                                Try(() => v.IgnoreBlank), Try(() => v.InCellDropdown), Try(() => v.InputTitle), Try(() => v.ErrorTitle),
                                Try(() => v.InputMessage), Try(() => v.ErrorMessage), Try(() => v.ShowInput), Try(() => v.ShowError)
                            });
                        }
                    }
                }
            }

            private static object Try(Func<object> read)
            {
                try { return read(); }
                catch (Exception) { return null; }
            }

            internal void Restore(Worksheet ws, UnDoRangeOptions options)
            {
                Range whole = UnDoExcel.Block(ws, Rect[0], Rect[1], Rect[2], Rect[3]);
                // Unmerging first lets the clearing and writing below reach every cell of a merge
                // made after the capture.
                if (_merges != null) whole.UnMerge();
                foreach (int[] part in UnDoExcel.Subtract(Rect, Inner))
                {
                    Range outer = UnDoExcel.Block(ws, part[0], part[1], part[2], part[3]);
                    // Parts of Rect outside UsedRange were blank with default format at capture,
                    // so clearing them is enough. ValuesOnly clears only contents and leaves
                    // formats as they are.
                    if (options.ValuesOnly) outer.ClearContents(); else outer.Clear();
                }
                if (Inner != null)
                {
                    Range inner = UnDoExcel.Block(ws, Inner[0], Inner[1], Inner[2], Inner[3]);
                    // Hyperlinks are added before content, so the stored values overwrite any
                    // display text a hyperlink writes into its cell.
                    if (_hyperlinks != null) RestoreHyperlinks(ws, inner);
                    RestoreContent(ws, inner);
                    if (_formatsCaptured) RestoreFormats(ws, inner);
                    if (_validations != null) RestoreValidation(ws, inner);
                    if (_comments != null) RestoreComments(ws, inner);
                    // Merges are made again only after content and formats, once every cell has
                    // been written.
                    if (_merges != null)
                    {
                        foreach (int[] m in _merges) UnDoExcel.Block(ws, m[0], m[1], m[2], m[3]).Merge();
                    }
                }
                // Row and column states are restored after the cells and work on the whole area,
                // including the part outside UsedRange.
                Rows?.Restore(ws);
                Columns?.Restore(ws);
            }

            private void RestoreContent(Worksheet ws, Range inner)
            {
                try
                {
                    // A multi-cell block is written in one assignment of the stored array to
                    // Formula, so formulas and constants go back together.
                    if (Height * Width == 1) UnDoExcel.WriteContent(inner, _content[0, 0]);
                    else inner.Formula = _content;
                }
                catch (Exception)
                {
                    // 区域与合并单元格部分相交时整块写入会失败：逐格写，只写合并区的左上角。
                    for (int i = 0; i < Height; i++)
                    {
                        for (int j = 0; j < Width; j++)
                        {
                            Range cell = UnDoExcel.Cell(ws, Inner[0] + i, Inner[1] + j);
                            if (cell.MergeCells is bool m && m)
                            {
                                Range topLeft = cell.MergeArea;
                                if (topLeft.Row != cell.Row || topLeft.Column != cell.Column) continue;
                            }
                            UnDoExcel.WriteContent(cell, _content[i, j]);
                        }
                    }
                }
                // These cells are written again one at a time after the bulk write, so their
                // stored text is what remains.
                foreach (int[] at in _textCells)
                {
                    UnDoExcel.WriteContent(UnDoExcel.Cell(ws, Inner[0] + at[0], Inner[1] + at[1]), _content[at[0], at[1]]);
                }
            }

            private void RestoreFormats(Worksheet ws, Range inner)
            {
                // Uniform properties are set over the whole block first, and per-cell values and
                // borders then overwrite them cell by cell.
                foreach (UnDoCellProperty property in UnDoCellProperty.Formats)
                {
                    if (_uniform.TryGetValue(property, out object value)) property.Set(inner, value);
                }
                if (_areaBorders != null)
                {
                    for (int k = 0; k < _areaBorders.Length; k++)
                    {
                        if (_areaBorders[k] != null) UnDoCellProperty.SetBorder(inner, UnDoCellProperty.AreaBorders[k], _areaBorders[k]);
                    }
                }
                if (_cellFormats == null && _cellBorders == null) return;
                for (int i = 0; i < Height; i++)
                {
                    for (int j = 0; j < Width; j++)
                    {
                        Range cell = UnDoExcel.Cell(ws, Inner[0] + i, Inner[1] + j);
                        if (_cellFormats != null)
                        {
                            for (int k = 0; k < _mixed.Count; k++)
                            {
                                object value = _cellFormats[i * Width + j, k];
                                // A null entry means the read for that cell failed or returned
                                // nothing, so that property is left unchanged.
                                if (value != null) _mixed[k].Set(cell, value);
                            }
                        }
                        if (_cellBorders != null)
                        {
                            object[] cellBorders = _cellBorders[i, j];
                            for (int k = 0; k < cellBorders.Length; k++)
                            {
                                if (cellBorders[k] != null) UnDoCellProperty.SetBorder(cell, UnDoCellProperty.CellBorders[k], cellBorders[k]);
                            }
                        }
                    }
                }
            }

            private void RestoreHyperlinks(Worksheet ws, Range inner)
            {
                // Existing links in the block are removed first, so links added after the capture
                // do not remain. A null address is turned into empty text by Convert.ToString, and
                // other null parts become Type.Missing, which leaves those optional arguments out.
                inner.Hyperlinks.Delete();
                foreach (object[] link in _hyperlinks)
                {
                    ws.Hyperlinks.Add(UnDoExcel.Cell(ws, (int)link[0], (int)link[1]), Convert.ToString(link[2]),
                        link[3] ?? Type.Missing, link[4] ?? Type.Missing, link[5] ?? Type.Missing);
                }
            }

            private void RestoreValidation(Worksheet ws, Range inner)
            {
                // Current validation is removed first. Formulas stored as empty text and other
                // null parts are passed as Type.Missing so that Add leaves them out.
                inner.Validation.Delete();
                foreach (object[] v in _validations)
                {
                    Validation validation = UnDoExcel.Cell(ws, (int)v[0], (int)v[1]).Validation;
                    validation.Add((XlDVType)UnDoExcel.ToInt(v[2]), v[3] ?? Type.Missing, v[4] ?? Type.Missing,
                        string.IsNullOrEmpty(v[5] as string) ? Type.Missing : v[5], string.IsNullOrEmpty(v[6] as string) ? Type.Missing : v[6]);
                    // Each optional setting is applied only if it was read back with the expected
                    // type.
                    if (v[7] is bool ignoreBlank) validation.IgnoreBlank = ignoreBlank;
                    if (v[8] is bool dropdown) validation.InCellDropdown = dropdown;
                    if (v[9] is string inputTitle) validation.InputTitle = inputTitle;
                    if (v[10] is string errorTitle) validation.ErrorTitle = errorTitle;
                    if (v[11] is string inputMessage) validation.InputMessage = inputMessage;
                    if (v[12] is string errorMessage) validation.ErrorMessage = errorMessage;
                    if (v[13] is bool showInput) validation.ShowInput = showInput;
                    if (v[14] is bool showError) validation.ShowError = showError;
                }
            }

            private void RestoreComments(Worksheet ws, Range inner)
            {
                // All comments in the block are cleared before the stored ones are added again, so
                // a comment added after the capture is gone after the undo.
                inner.ClearComments();
                foreach (object[] c in _comments)
                {
                    Comment comment = UnDoExcel.Cell(ws, (int)c[0], (int)c[1]).AddComment(c[2]);
                    if (c[3] is bool visible) comment.Visible = visible;
                }
            }
        }
    }
}
