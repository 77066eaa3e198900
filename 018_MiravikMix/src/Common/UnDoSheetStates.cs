/*
 * Undo snapshots for sheet structure, the sheet list, defined names, the window view, a newly
 * created workbook, shapes, protection, outline settings, callbacks, cell diffs and whole sheets.
 * Each is an UnDoItem that reads state in its constructor (or in Capture) and writes it back in
 * Restore. Sheets are reached through UnDoSheetRef, so a renamed or rebuilt sheet is still found,
 * and Resolve throws when neither the object nor the name leads to a sheet.
 * UnDoWorksheetReplacementState combines an UnDoRangeState with an UnDoShapesState and can rebuild
 * a deleted sheet by name and position. UnDoWorkbookSheetsState then matches such a sheet by name.
 */
using Miravik.Common;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Miravik.Mix.Common
{
    /// <summary>插入/删除行列：撤销时删除插入的行列，或在原位置重新插入删除掉的行列（内容由此前的区域快照恢复）。</summary>
    internal sealed class UnDoStructureState : UnDoItem
    {
        private readonly UnDoSheetRef _sheet;
        private readonly bool _isRow;
        /// <summary>
        /// First row or column number of the affected lines, 1-based as Excel numbers them;
        /// together with _count it spans _start through _start + _count - 1.
        /// </summary>
        private readonly int _start;
        private readonly int _count;
        /// <summary>
        /// True when the recorded action inserted lines, so undo deletes them; false when it
        /// deleted them, so undo inserts blank lines at the same place.
        /// </summary>
        private readonly bool _isInsert;

        internal UnDoStructureState(Worksheet ws, string sheetName, bool isRow, int startIndex, int count, bool isInsert)
        {
            _sheet = new UnDoSheetRef(ws, sheetName);
            _isRow = isRow;
            _start = startIndex;
            _count = count;
            _isInsert = isInsert;
            Workbook = _sheet.Workbook;
        }

        /// <summary>
        /// Example: inserting 3 rows at row 5 on Sheet1 reads 插入行 Sheet1!5(3).
        /// </summary>
        internal override string Describe => (_isInsert ? "插入" : "删除") + (_isRow ? "行 " : "列 ") + _sheet.Name + "!" + _start + "(" + _count + ")";

        internal override void Restore()
        {
            Worksheet ws = _sheet.Resolve();
            int end = _start + _count - 1;
            Range lines = _isRow
                ? UnDoExcel.Block(ws, _start, 1, end, 1).EntireRow
                : UnDoExcel.Block(ws, 1, _start, 1, end).EntireColumn;
            // Deleting closes the gap by shifting later lines up or left. Inserting shifts
            // existing lines down or right and leaves empty lines, whose content has to come from
            // a separate range snapshot.
            if (_isInsert) lines.Delete(_isRow ? XlDeleteShiftDirection.xlShiftUp : XlDeleteShiftDirection.xlShiftToLeft);
            else lines.Insert(_isRow ? XlInsertShiftDirection.xlShiftDown : XlInsertShiftDirection.xlShiftToRight);
        }
    }

    /// <summary>
    /// 工作簿的工作表集合：顺序、名称、可见性与活动工作表。撤销时删除新增的工作表，恢复改名、顺序与可见性。
    /// 被删除的工作表由工作表替换快照（UnDoWorksheetReplacementState）重建。
    /// </summary>
    internal sealed class UnDoWorkbookSheetsState : UnDoItem
    {
        /// <summary>
        /// _sheets, _names and _visible are parallel lists in workbook order, so index i in each
        /// describes the same sheet.
        /// </summary>
        private readonly List<Worksheet> _sheets = new List<Worksheet>();
        private readonly List<string> _names = new List<string>();
        /// <summary>
        /// Visible is kept as the raw COM value, so Restore can compare it with Equals before
        /// converting it.
        /// </summary>
        private readonly List<object> _visible = new List<object>();
        private readonly string _activeName;
        /// <summary>
        /// When set, Restore also writes back the Saved flag read at capture, so the undo itself
        /// does not leave the workbook marked as changed.
        /// </summary>
        private readonly bool _persistSavedState;
        private readonly bool _saved;

        internal UnDoWorkbookSheetsState(Workbook workbook, bool persistSavedState)
        {
            Workbook = workbook;
            foreach (Worksheet ws in UnDoExcel.Sheets(workbook))
            {
                _sheets.Add(ws);
                _names.Add(ws.Name);
                _visible.Add(ws.Visible);
            }
            // Null when the active sheet is not a worksheet; FindSheet then returns null and
            // Restore activates nothing.
            _activeName = (workbook.ActiveSheet as Worksheet)?.Name;
            _persistSavedState = persistSavedState;
            _saved = workbook.Saved;
        }

        internal override string Describe => "工作表集合 " + Workbook.Name;

        internal override void Restore()
        {
            Application app = Workbook.Application;
            List<Worksheet> current = UnDoExcel.Sheets(Workbook);
            // 快照中的每张表：优先同一对象，其次同名的表（被替换快照重建的表）。
            var matched = new Worksheet[_sheets.Count];
            for (int i = 0; i < _sheets.Count; i++)
            {
                // A name match only takes a sheet that is not matched yet, so two snapshot entries
                // never map to one current sheet. Names compare case-insensitively.
                matched[i] = current.FirstOrDefault(ws => ReferenceEquals(ws, _sheets[i]))
                    ?? current.FirstOrDefault(ws => string.Equals(ws.Name, _names[i], StringComparison.OrdinalIgnoreCase) && !matched.Contains(ws));
            }
            // Snapshot sheets with no match are collected here but reported only at the end, so
            // every other step still runs.
            List<string> missing = _names.Where((n, i) => matched[i] == null).ToList();
            foreach (Worksheet ws in current)
            {
                if (matched.Contains(ws)) continue;
                // Current sheets that match nothing in the snapshot are deleted as additions, but
                // only when at least one snapshot sheet matched, so not all current sheets are
                // deleted when nothing matched.
                if (matched.Any(m => m != null)) ws.Delete();
            }
            // 先改成临时名称再改回原名，避免互换名称时重名。
            for (int i = 0; i < matched.Length; i++)
            {
                // For i = 2 the temporary name is ~undo2_ followed by eight hex digits of a new
                // GUID; the next loop then sets the real names.
                if (matched[i] != null && matched[i].Name != _names[i]) matched[i].Name = "~undo" + i + "_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            }
            for (int i = 0; i < matched.Length; i++)
            {
                if (matched[i] != null && matched[i].Name != _names[i]) matched[i].Name = _names[i];
            }
            // Reordering chains the sheets: the first surviving snapshot sheet moves before
            // whatever is first now, and each later one moves directly after the previous one, so
            // matched sheets end up at the front in snapshot order.
            Worksheet previous = null;
            for (int i = 0; i < matched.Length; i++)
            {
                if (matched[i] == null) continue;
                if (previous == null)
                {
                    // The sheet list is read again here because the deletions above may have
                    // changed which sheet is first.
                    Worksheet firstNow = UnDoExcel.Sheets(Workbook)[0];
                    if (!ReferenceEquals(firstNow, matched[i])) matched[i].Move(Before: firstNow);
                }
                else
                {
                    matched[i].Move(After: previous);
                }
                previous = matched[i];
            }
            for (int i = 0; i < matched.Length; i++)
            {
                // Only sheets whose visibility differs are touched; the stored object goes through
                // ToInt into XlSheetVisibility.
                if (matched[i] != null && !Equals(matched[i].Visible, _visible[i])) matched[i].Visible = (XlSheetVisibility)UnDoExcel.ToInt(_visible[i]);
            }
            Worksheet active = UnDoExcel.FindSheet(Workbook, _activeName);
            active?.Activate();
            if (_persistSavedState) Workbook.Saved = _saved;
            // Thrown last, after names, order, visibility, activation and the Saved flag have been
            // applied to the sheets that were found.
            if (missing.Count > 0) throw new InvalidOperationException("以下工作表已不存在，无法恢复：" + string.Join("、", missing));
        }
    }

    /// <summary>定义的名称（工作簿级或工作表级）：撤销时删除新增的名称，恢复被改或被删的名称。</summary>
    internal sealed class UnDoNamesState : UnDoItem
    {
        /// <summary>
        /// Fetches the Names collection, workbook-level or sheet-level, on each call: once at
        /// capture and once per Restore.
        /// </summary>
        private readonly Func<Names> _names;
        private readonly string _owner;
        /// <summary>
        /// Each entry is {name, RefersTo as string, Visible}.
        /// </summary>
        private readonly List<object[]> _items = new List<object[]>();

        internal UnDoNamesState(Workbook workbook, Func<Names> names, string owner)
        {
            Workbook = workbook;
            _names = names;
            _owner = owner;
            foreach (Name name in names())
            {
                _items.Add(new object[] { name.Name, Convert.ToString(name.RefersTo), name.Visible });
            }
        }

        internal override string Describe => "名称 " + _owner;

        internal override void Restore()
        {
            Names names = _names();
            foreach (Name name in names)
            {
                // Names absent from the snapshot, compared case-insensitively, were added later
                // and are deleted.
                object[] before = _items.FirstOrDefault(i => string.Equals((string)i[0], name.Name, StringComparison.OrdinalIgnoreCase));
                if (before == null) name.Delete();
            }
            foreach (object[] item in _items)
            {
                Name existing = null;
                foreach (Name name in names)
                {
                    // There is no break, so if several names match case-insensitively, the last
                    // one wins.
                    if (string.Equals(name.Name, (string)item[0], StringComparison.OrdinalIgnoreCase)) existing = name;
                }
                // A name whose RefersTo text and visibility equal the snapshot is left alone.
                // Otherwise it is deleted and added again with the recorded values, and the same
                // Add also recreates names that were deleted.
                if (existing != null && Convert.ToString(existing.RefersTo) == (string)item[1] && Equals(existing.Visible, item[2])) continue;
                existing?.Delete();
                names.Add(item[0], item[1], item[2]);
            }
        }
    }

    /// <summary>窗口视图：活动工作簿、活动工作表、选区、活动单元格与滚动位置。</summary>
    internal sealed class UnDoWindowViewState : UnDoItem
    {
        /// <summary>
        /// The sheet object is kept for UnDoSheetRef; _sheetName lets Resolve fall back to a lookup
        /// by name.
        /// </summary>
        private readonly Worksheet _sheet;
        private readonly string _sheetName;
        private readonly string _selection;
        private readonly string _activeCell;
        private readonly int _scrollRow;
        private readonly int _scrollColumn;

        internal UnDoWindowViewState(Application app)
        {
            Workbook = app.ActiveWorkbook;
            _sheet = app.ActiveSheet as Worksheet;
            _sheetName = _sheet?.Name;
            Range selection = app.Selection as Range;
            // The addresses carry no sheet name, so Restore applies them to the sheet it resolves.
            _selection = selection == null ? null : Convert.ToString(selection.Address);
            Range activeCell = app.ActiveCell;
            _activeCell = activeCell == null ? null : Convert.ToString(activeCell.Address);
            // Without an active window both scroll fields stay 0, and Restore skips scrolling when
            // _scrollRow is 0.
            Window window = app.ActiveWindow;
            if (window != null)
            {
                _scrollRow = window.ScrollRow;
                _scrollColumn = window.ScrollColumn;
            }
        }

        internal override string Describe => "窗口视图";

        internal override void Restore()
        {
            if (Workbook == null) return;
            Workbook.Activate();
            // ws is null only when the active sheet at capture was not a worksheet. A recorded
            // sheet that can no longer be found makes Resolve throw instead.
            Worksheet ws = _sheet != null ? new UnDoSheetRef(_sheet, _sheetName).Resolve() : null;
            if (ws == null) return;
            ws.Activate();
            // The selection is applied before the active cell, so activating a cell inside the
            // selection keeps that selection.
            if (_selection != null) ws.Range[_selection].Select();
            if (_activeCell != null) ws.Range[_activeCell].Activate();
            Window window = Workbook.Application.ActiveWindow;
            if (window != null && _scrollRow > 0)
            {
                window.ScrollRow = _scrollRow;
                window.ScrollColumn = _scrollColumn;
            }
        }
    }

    /// <summary>新建的工作簿：撤销时不保存关闭，回到原工作簿。</summary>
    internal sealed class UnDoCreatedWorkbookState : UnDoItem
    {
        private readonly Workbook _before;

        internal UnDoCreatedWorkbookState(Workbook before, Workbook created)
        {
            _before = before;
            Workbook = created;
        }

        internal override string Describe => "新建工作簿";

        internal override void Restore()
        {
            // Close(false) discards the new workbook without saving. _before is null when no
            // workbook was active before, and then nothing is activated.
            Workbook.Close(false);
            _before?.Activate();
        }
    }

    /// <summary>工作表上的形状：撤销时删除新加的形状，恢复原有形状的位置、大小与可见性。</summary>
    internal sealed class UnDoShapesState : UnDoItem
    {
        private readonly UnDoSheetRef _sheet;
        /// <summary>
        /// Each entry is {shape object, name, Left, Top, Width, Height, Visible}.
        /// </summary>
        private readonly List<object[]> _shapes = new List<object[]>();

        internal UnDoShapesState(Worksheet ws)
        {
            _sheet = new UnDoSheetRef(ws, ws.Name);
            Workbook = _sheet.Workbook;
            foreach (Shape shape in ws.Shapes)
            {
                _shapes.Add(new object[] { shape, shape.Name, shape.Left, shape.Top, shape.Width, shape.Height, shape.Visible });
            }
        }

        internal override string Describe => "形状 " + _sheet.Name;

        internal override void Restore()
        {
            Worksheet ws = _sheet.Resolve();
            var kept = new List<Shape>();
            // The collection is copied into a list first because shapes are deleted during the
            // loop.
            foreach (Shape shape in ws.Shapes.Cast<Shape>().ToList())
            {
                // A current shape maps to a snapshot entry through the same COM object or, failing
                // that, the same name compared case-sensitively. A shape with no match is new and
                // is deleted.
                object[] before = _shapes.FirstOrDefault(s => ReferenceEquals(s[0], shape))
                    ?? _shapes.FirstOrDefault(s => string.Equals((string)s[1], shape.Name, StringComparison.Ordinal));
                if (before == null)
                {
                    shape.Delete();
                    continue;
                }
                kept.Add(shape);
                // The unboxing casts rely on the types read from the Shape properties at capture:
                // float for position and size, MsoTriState for Visible.
                shape.Left = (float)before[2];
                shape.Top = (float)before[3];
                shape.Width = (float)before[4];
                shape.Height = (float)before[5];
                shape.Visible = (Microsoft.Office.Core.MsoTriState)before[6];
            }
            // Snapshot entries that match no kept shape by object or name were deleted and cannot
            // be rebuilt here. Example: 5 recorded and 3 kept gives 2 lost, reported after the
            // survivors are restored.
            int lost = _shapes.Count(s => !kept.Any(k => ReferenceEquals(k, s[0]) || string.Equals(k.Name, (string)s[1], StringComparison.Ordinal)));
            if (lost > 0) throw new InvalidOperationException(lost + " 个已删除的形状无法恢复");
        }
    }

    /// <summary>工作表保护状态：撤销时按原状态保护或取消保护。</summary>
    internal sealed class UnDoProtectionState : UnDoItem
    {
        private readonly UnDoSheetRef _sheet;
        private readonly bool _protected;
        /// <summary>
        /// The password comes from the caller and is not read from the sheet; null becomes an empty
        /// string.
        /// </summary>
        private readonly string _password;
        private readonly bool _userInterfaceOnly;

        internal UnDoProtectionState(Worksheet ws, string password, bool userInterfaceOnly)
        {
            _sheet = new UnDoSheetRef(ws, ws.Name);
            Workbook = _sheet.Workbook;
            // Only ProtectContents decides the recorded state; no other protection flag is
            // captured.
            _protected = ws.ProtectContents;
            _password = password ?? "";
            _userInterfaceOnly = userInterfaceOnly;
        }

        internal override string Describe => "工作表保护 " + _sheet.Name;

        internal override void Restore()
        {
            Worksheet ws = _sheet.Resolve();
            // When the current state already matches, nothing is called, so an already protected
            // sheet is not protected again.
            if (ws.ProtectContents == _protected) return;
            if (_protected) ws.Protect(Password: _password, UserInterfaceOnly: _userInterfaceOnly);
            else ws.Unprotect(_password);
        }
    }

    /// <summary>分级显示设置（汇总行/列位置、自动样式）。</summary>
    internal sealed class UnDoOutlineSettingsState : UnDoItem
    {
        private readonly UnDoSheetRef _sheet;
        private readonly XlSummaryRow _summaryRow;
        private readonly XlSummaryColumn _summaryColumn;
        /// <summary>
        /// AutomaticStyles is kept as the untyped value read from Outline and written back
        /// unchanged.
        /// </summary>
        private readonly object _automaticStyles;

        internal UnDoOutlineSettingsState(Worksheet ws)
        {
            _sheet = new UnDoSheetRef(ws, ws.Name);
            Workbook = _sheet.Workbook;
            Outline outline = ws.Outline;
            _summaryRow = outline.SummaryRow;
            _summaryColumn = outline.SummaryColumn;
            _automaticStyles = outline.AutomaticStyles;
        }

        internal override string Describe => "分级显示设置 " + _sheet.Name;

        internal override void Restore()
        {
            Outline outline = _sheet.Resolve().Outline;
            outline.SummaryRow = _summaryRow;
            outline.SummaryColumn = _summaryColumn;
            outline.AutomaticStyles = _automaticStyles;
        }
    }

    /// <summary>撤销时调用的回调（调用方刷新自己的缓存）。</summary>
    internal sealed class UnDoCallbackState : UnDoItem
    {
        private readonly Action _undo;
        private readonly string _label;

        internal UnDoCallbackState(Workbook workbook, Action undo, string label)
        {
            Workbook = workbook;
            _undo = undo;
            _label = label;
        }

        internal override string Describe => "回调 " + _label;

        internal override void Restore()
        {
            // With a null action Restore does nothing.
            _undo?.Invoke();
        }
    }

    /// <summary>单元格级差异：逐格写回旧公式或旧值（UnDoPack.SnapshotDiff）。</summary>
    internal sealed class UnDoDiffState : UnDoItem
    {
        private readonly UnDoSheetRef _sheet;
        private readonly List<UnDoDiffEntry> _entries;

        internal UnDoDiffState(Worksheet ws, string sheetName, List<UnDoDiffEntry> entries)
        {
            _sheet = new UnDoSheetRef(ws, sheetName);
            Workbook = _sheet.Workbook;
            // The entries are copied into a new list, so later changes to the caller's list do not
            // reach this snapshot.
            _entries = new List<UnDoDiffEntry>(entries);
        }

        internal override string Describe => "单元格差异 " + _sheet.Name + "(" + _entries.Count + ")";

        internal override void Restore()
        {
            Worksheet ws = _sheet.Resolve();
            // Walking backwards means that when one cell appears in several entries, the earliest
            // entry is written last and its old content stays.
            for (int i = _entries.Count - 1; i >= 0; i--)
            {
                UnDoDiffEntry entry = _entries[i];
                Range cell = UnDoExcel.Cell(ws, entry.Row, entry.Column);
                // The number format goes first. WriteText saves and restores the format around a
                // text write, so it puts back this old format rather than the current one.
                if (entry.OldNumberFormat != null) cell.NumberFormat = entry.OldNumberFormat;
                // A string longer than one character that starts with = is written as a formula;
                // anything else goes through WriteContent. An int OldValue is a Value2 error code
                // and is written as its error text, such as #N/A.
                if (entry.OldFormula is string formula && formula.Length > 1 && formula[0] == '=') cell.Formula = formula;
                else UnDoExcel.WriteContent(cell, entry.OldValue is int code ? UnDoExcel.ErrorText(code) : entry.OldValue);
            }
        }
    }

    /// <summary>
    /// 整张工作表的完整备份：已用区域的全部内容、格式与行列状态，以及形状。
    /// 撤销时（工作表已被删除则按原名在原位置重建）清空当前已用区域再写回。
    /// </summary>
    internal sealed class UnDoWorksheetReplacementState : UnDoItem
    {
        private readonly UnDoSheetRef _sheet;
        /// <summary>
        /// 1-based position of the sheet at capture, used to rebuild it at the same place.
        /// </summary>
        private readonly int _index;
        private readonly UnDoRangeState _cells;
        private readonly UnDoShapesState _shapes;

        private UnDoWorksheetReplacementState(Worksheet ws, int index, UnDoRangeState cells, UnDoShapesState shapes)
        {
            _sheet = new UnDoSheetRef(ws, ws.Name);
            Workbook = _sheet.Workbook;
            _index = index;
            _cells = cells;
            _shapes = shapes;
        }

        internal override string Describe => "工作表 " + _sheet.Name;

        /// <summary>
        /// Captures UsedRange with merges, comments, hyperlinks, validation, sizes and hidden rows
        /// and columns, plus every shape. issues is passed through to UnDoRangeState.Capture.
        /// </summary>
        internal static UnDoWorksheetReplacementState Capture(Worksheet ws, List<string> issues)
        {
            var options = new UnDoRangeOptions
            {
                IncludeMerges = true,
                IncludeComments = true,
                IncludeHyperlinks = true,
                IncludeValidation = true,
                IncludeSizes = true,
                RestoreHiddenRows = true,
                RestoreHiddenColumns = true
            };
            UnDoRangeState cells = UnDoRangeState.Capture(ws.Name, ws.UsedRange, options, issues);
            return new UnDoWorksheetReplacementState(ws, ws.Index, cells, new UnDoShapesState(ws));
        }

        internal override void Restore()
        {
            // Lookup by name comes first. Resolve then tries the stored object, which also covers
            // a renamed sheet. Only when Resolve throws is a new sheet added.
            Worksheet ws = UnDoExcel.FindSheet(Workbook, _sheet.Name);
            if (ws == null)
            {
                try
                {
                    ws = _sheet.Resolve();
                }
                catch (InvalidOperationException)
                {
                    List<Worksheet> sheets = UnDoExcel.Sheets(Workbook);
                    // Example: _index 3 with 5 sheets adds before the current third sheet, so the
                    // new one becomes third; _index 6 with 5 sheets adds after the last.
                    ws = _index <= sheets.Count
                        ? (Worksheet)Workbook.Worksheets.Add(Before: sheets[_index - 1])
                        : (Worksheet)Workbook.Worksheets.Add(After: sheets[sheets.Count - 1]);
                    ws.Name = _sheet.Name;
                }
            }
            // 当前已用区域中超出原已用区域的部分清空，并恢复默认行高、列宽与显示。
            int[] now = UnDoExcel.RectOf(ws.UsedRange);
            // The first rectangle of the captured cell snapshot is taken as the used range at
            // capture.
            int[] before = _cells.Rects.First();
            // box bounds both ranges. Example: now {1,1,20,8} and before {1,1,10,5} give box
            // {1,1,20,8}, and Subtract yields rows 11 to 20 across columns 1 to 8, plus columns 6
            // to 8 in rows 1 to 10.
            int[] box = { Math.Min(now[0], before[0]), Math.Min(now[1], before[1]), Math.Max(now[2], before[2]), Math.Max(now[3], before[3]) };
            foreach (int[] part in UnDoExcel.Subtract(box, before))
            {
                UnDoExcel.Block(ws, part[0], part[1], part[2], part[3]).Clear();
            }
            // Rows of box outside the captured row span are unhidden and set to the standard
            // height; rows inside it are left to _cells.Restore.
            for (int r = box[0]; r <= box[2]; r++)
            {
                if (r >= before[0] && r <= before[2]) continue;
                Range row = UnDoExcel.Row(ws, r);
                row.Hidden = false;
                row.RowHeight = ws.StandardHeight;
            }
            for (int c = box[1]; c <= box[3]; c++)
            {
                if (c >= before[1] && c <= before[3]) continue;
                Range column = UnDoExcel.Column(ws, c);
                column.Hidden = false;
                column.ColumnWidth = ws.StandardWidth;
            }
            // Cells are written after the clearing above, and shapes after the cells.
            _cells.Restore();
            _shapes.Restore();
        }
    }
}
