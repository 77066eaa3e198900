// Part of OfficeHost, the stand-in for Microsoft Excel (a Windows-only host program): shows the
// active sheet of the stand-in workbook as a grid (cell text, fill, bold), with a formula bar and
// sheet tabs. Selecting cells selects them in the workbook (raising SheetSelectionChange as Excel
// does) and typing into a cell writes it through the object model (raising SheetChange).
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;

namespace OfficeHost.Documents
{
    internal sealed class SheetView : Panel
    {
        private readonly ExcelDocument _doc;
        private readonly DataGridView _grid;
        private readonly TextBox _nameBox = new TextBox { ReadOnly = true, Width = 90, Dock = DockStyle.Left };
        private readonly TextBox _formulaBar = new TextBox { ReadOnly = true, Dock = DockStyle.Fill };
        private readonly FlowLayoutPanel _sheetTabs = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 28, FlowDirection = FlowDirection.LeftToRight, WrapContents = false };
        private bool _syncing;

        public SheetView(ExcelDocument doc)
        {
            _doc = doc;
            Dock = DockStyle.Fill;
            _grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                VirtualMode = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                RowHeadersWidth = 56,
                SelectionMode = DataGridViewSelectionMode.CellSelect,
                BackgroundColor = Color.White,
                DefaultCellStyle = { Font = new System.Drawing.Font(FontFamily.GenericSansSerif, 9f) }
            };
            _grid.CellValueNeeded += OnCellValueNeeded;
            _grid.CellValuePushed += OnCellValuePushed;
            _grid.CellFormatting += OnCellFormatting;
            _grid.SelectionChanged += OnSelectionChanged;
            var bar = new Panel { Dock = DockStyle.Top, Height = 24 };
            bar.Controls.Add(_formulaBar);
            bar.Controls.Add(_nameBox);
            Controls.Add(_grid);
            Controls.Add(bar);
            Controls.Add(_sheetTabs);
            RefreshFromWorkbook();
        }

        /// <summary>Re-reads the workbook: sheet tabs, grid size, cell texts, selection and formula bar.</summary>
        public void RefreshFromWorkbook()
        {
            if (IsDisposed)
            {
                return;
            }
            _syncing = true;
            try
            {
                Excel.Worksheet ws = _doc.ActiveSheet;
                RefreshTabs(ws);
                if (ws == null)
                {
                    _grid.RowCount = 0;
                    return;
                }
                Excel.Range used = ws.UsedRange;
                // The grid shows only the used range plus 30 rows and 6 columns, and at least 60
                // rows by 16 columns, unlike Excel's sheet of 1,048,576 rows by 16,384 columns.
                // For example, a used range of A1:C50 gives 80 rows and 16 columns.
                int rows = Math.Max(used.Row + used.Rows.Count - 1 + 30, 60);
                int cols = Math.Max(used.Column + used.Columns.Count - 1 + 6, 16);
                if (_grid.ColumnCount != cols)
                {
                    _grid.Columns.Clear();
                    for (int c = 1; c <= cols; c++)
                    {
                        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = Excel.A1.ColumnName(c), Width = 72, SortMode = DataGridViewColumnSortMode.NotSortable });
                    }
                }
                if (_grid.RowCount != rows)
                {
                    _grid.RowCount = rows;
                    for (int r = 0; r < rows; r++)
                    {
                        _grid.Rows[r].HeaderCell.Value = (r + 1).ToString(CultureInfo.InvariantCulture);
                    }
                }
                SelectFromWorkbook();
                _grid.Invalidate();
            }
            finally
            {
                _syncing = false;
            }
        }

        private void RefreshTabs(Excel.Worksheet active)
        {
            _sheetTabs.SuspendLayout();
            _sheetTabs.Controls.Clear();
            Excel.Workbook wb = _doc.App.ActiveWorkbook;
            if (wb != null)
            {
                foreach (object s in wb.Worksheets)
                {
                    if (!(s is Excel.Worksheet ws)) continue;
                    var tab = new Button { Text = ws.Name, AutoSize = true, FlatStyle = FlatStyle.Flat, BackColor = ws == active ? Color.White : Color.Gainsboro };
                    tab.Click += (o, e) =>
                    {
                        ws.Activate();
                        RefreshFromWorkbook();
                    };
                    _sheetTabs.Controls.Add(tab);
                }
                var add = new Button { Text = "+", Width = 28, FlatStyle = FlatStyle.Flat };
                add.Click += (o, e) =>
                {
                    _doc.ActivateOrAddSheet("Sheet" + (wb.Worksheets.Count + 1));
                    RefreshFromWorkbook();
                };
                _sheetTabs.Controls.Add(add);
            }
            _sheetTabs.ResumeLayout();
        }

        private void SelectFromWorkbook()
        {
            _grid.ClearSelection();
            if (!(_doc.App.Selection is Excel.Range sel))
            {
                return;
            }
            foreach (Excel.Range area in sel.Areas)
            {
                int r2 = Math.Min(area.Row + area.Rows.Count - 1, _grid.RowCount);
                int c2 = Math.Min(area.Column + area.Columns.Count - 1, _grid.ColumnCount);
                for (int r = area.Row; r <= r2; r++)
                    for (int c = area.Column; c <= c2; c++)
                        _grid.Rows[r - 1].Cells[c - 1].Selected = true;
            }
            Excel.Range active = _doc.App.ActiveCell;
            ShowFormula(active);
        }

        private void ShowFormula(Excel.Range cell)
        {
            if (cell == null) return;
            _nameBox.Text = cell.get_Address(false, false);
            object formula = cell.Formula;
            _formulaBar.Text = Convert.ToString(formula, CultureInfo.InvariantCulture);
        }

        private Excel.Range CellAt(int rowIndex, int columnIndex)
        {
            return _doc.ActiveSheet?.get_Range(Excel.A1.ColumnName(columnIndex + 1) + (rowIndex + 1));
        }

        private void OnCellValueNeeded(object sender, DataGridViewCellValueEventArgs e)
        {
            Excel.Range cell = CellAt(e.RowIndex, e.ColumnIndex);
            if (cell == null) return;
            object merged = cell.MergeCells;
            if (merged is bool m && m)
            {
                Excel.Range area = cell.MergeArea;
                if (area.Row != e.RowIndex + 1 || area.Column != e.ColumnIndex + 1)
                {
                    e.Value = "";
                    return;
                }
            }
            e.Value = Convert.ToString((object)cell.Text, CultureInfo.InvariantCulture);
        }

        private void OnCellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            Excel.Range cell = CellAt(e.RowIndex, e.ColumnIndex);
            if (cell == null) return;
            object colorIndex = cell.Interior.ColorIndex;
            if (Convert.ToInt32(colorIndex, CultureInfo.InvariantCulture) != -4142)
            {
                e.CellStyle.BackColor = ExcelDocument.ToColor(Convert.ToDouble((object)cell.Interior.Color, CultureInfo.InvariantCulture));
            }
            object bold = cell.Font.Bold;
            if (bold is bool b && b)
            {
                e.CellStyle.Font = new System.Drawing.Font(_grid.DefaultCellStyle.Font, FontStyle.Bold);
            }
            object merged = cell.MergeCells;
            // Merged cells are not drawn as one spanning cell here, unlike Excel. The top-left
            // cell keeps the text, the other cells of the area are blank, and every cell of the
            // area gets dark blue text.
            if (merged is bool m && m)
            {
                e.CellStyle.ForeColor = Color.DarkBlue;
            }
        }

        private void OnCellValuePushed(object sender, DataGridViewCellValueEventArgs e)
        {
            string address = Excel.A1.ColumnName(e.ColumnIndex + 1) + (e.RowIndex + 1);
            try
            {
                _doc.Put(address, Convert.ToString(e.Value, CultureInfo.InvariantCulture) ?? "");
            }
            catch (Exception ex)
            {
                Console.WriteLine("! 写入 " + address + " 失败: " + ex.Message);
            }
            BeginInvoke((Action)RefreshFromWorkbook);
        }

        private void OnSelectionChanged(object sender, EventArgs e)
        {
            if (_syncing || _grid.SelectedCells.Count == 0 || _doc.ActiveSheet == null)
            {
                return;
            }
            var cells = _grid.SelectedCells.Cast<DataGridViewCell>().ToList();
            // Cells selected separately are turned into their one bounding rectangle, unlike
            // Excel, where a Ctrl-selection keeps its separate areas. For example, B2 and D5 give
            // B2:D5.
            int r1 = cells.Min(c => c.RowIndex) + 1, r2 = cells.Max(c => c.RowIndex) + 1;
            int c1 = cells.Min(c => c.ColumnIndex) + 1, c2 = cells.Max(c => c.ColumnIndex) + 1;
            string address = Excel.A1.ColumnName(c1) + r1 + (r1 == r2 && c1 == c2 ? "" : ":" + Excel.A1.ColumnName(c2) + r2);
            if (_doc.App.Selection is Excel.Range current && current.get_Address(false, false) == address)
            {
                return;
            }
            try
            {
                _doc.ActiveSheet.get_Range(address).Select();
                ShowFormula(_doc.App.ActiveCell);
            }
            catch (Exception ex)
            {
                Console.WriteLine("! 选择 " + address + " 失败: " + ex.Message);
            }
        }
    }
}
