/*
 * Paints one caption across a run of adjacent column headers, and can also paint a run of equal
 * values in one column as a single tall cell. AddMergeHeader records each column of a span in
 * MergeHeaderData, and stores the caption only under the last column. OnCellPainting sends those
 * header cells to MergeHeader. MergeHeader paints each cell's background and border, then draws
 * the caption once it reaches the captioned column. MergeStart carries the span's first column
 * between paint calls, so a span's header cells must be painted left to right.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Miravik.Controls.CalcQuantity
{
    public partial class SunUIDataGridView : DataGridView
    {
        SolidBrush headerBacgroupBrush;
        /// <summary>
        /// Centres the merged caption both ways inside the combined rectangle that MergeHeader
        /// computes.
        /// </summary>
        StringFormat heaerStringAlignment;
        /// <summary>
        /// Maps a column index to the caption of its span. Only the last column of a span holds
        /// text and the others hold null, which is how MergeHeader knows the span ends there.
        /// </summary>
        private Dictionary<int, string> MergeHeaderData = new Dictionary<int, string>();

        /// <summary>
        /// Column names registered through AddMergeColumn, each kept once.
        /// </summary>
        private List<string> MergeColumnName = new List<string>();

        public SunUIDataGridView()
        {
            InitializeComponent();

            this.headerBacgroupBrush = new SolidBrush(this.ColumnHeadersDefaultCellStyle.BackColor);
            this.heaerStringAlignment = new StringFormat()
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Center,
            };
        }

        /// <summary>
        /// For example, AddMergeHeader(2, 3, "Size") stores 2→null, 3→null and 4→"Size". A colSpan
        /// below 2 or blank text adds nothing. A column already in another span makes
        /// Dictionary.Add throw, after any earlier columns of this span were added.
        /// </summary>
        public void AddMergeHeader(int startColumnIndex, int colSpan, string text)
        {
            if (colSpan < 2)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            for (int i = 0; i < colSpan; i++)
            {
                if (i == colSpan - 1)
                {
                    this.MergeHeaderData.Add(startColumnIndex + i, text);
                }
                else
                {
                    this.MergeHeaderData.Add(startColumnIndex + i, null);
                }
            }
        }

        /// <summary>
        /// Duplicates are ignored, so a name is stored at most once.
        /// </summary>
        public void AddMergeColumn(string columnName)
        {
            if (this.MergeColumnName.Contains(columnName))
            {
                return;
            }

            this.MergeColumnName.Add(columnName);
        }

        /// <summary>
        /// -1 means no span is in progress; otherwise this is the first column of the span being
        /// painted.
        /// </summary>
        int MergeStart = -1;
        protected override void OnCellPainting(DataGridViewCellPaintingEventArgs e)
        {
            if (e.RowIndex == -1 && this.MergeHeaderData.ContainsKey(e.ColumnIndex))
            {
                this.MergeHeader(e);

                // Returning skips base.OnCellPainting, so CellPainting handlers are not raised for
                // merged header cells.
                return;
            }

            base.OnCellPainting(e);
        }


        private void MergeHeader(DataGridViewCellPaintingEventArgs e)
        {
            // The first cell of a span seen since the last reset becomes its start.
            if (MergeStart < 0)
            {
                MergeStart = e.ColumnIndex;
            }

            //绘制MERGE单元格的边框
            e.Paint(e.CellBounds, DataGridViewPaintParts.Background | DataGridViewPaintParts.Border);

            int c1 = e.CellBounds.Left;
            int c2 = e.CellBounds.Top;
            int c3 = e.CellBounds.Right;
            int c4 = e.CellBounds.Bottom;
            if (!string.IsNullOrWhiteSpace(this.MergeHeaderData[e.ColumnIndex]))
            {
                c3--;
            }

            if (!string.IsNullOrWhiteSpace(this.MergeHeaderData[e.ColumnIndex]))
            {
                // A column scrolled out of view gives an empty rectangle, so Left - 1 is -1 and
                // the caption starts after the row-header column instead.
                Rectangle rect = this.GetColumnDisplayRectangle(this.MergeStart, true);
                c1 = rect.Left - 1;
                if (c1 < 0)
                {
                    c1 = this.GetCellDisplayRectangle(-1, -1, true).Width;
                }

                rect = this.GetColumnDisplayRectangle(e.ColumnIndex, true);
                c3 = rect.Right - 1;
                // The same fallback applies to the right edge, which stretches to the control's
                // width. For example, a start Left of 41 and an end Right of 241 give a caption
                // rectangle from 40 to 240.
                if (c3 < 0)
                {
                    c3 = this.Width;
                }

                Brush brush = new SolidBrush(this.ColumnHeadersDefaultCellStyle.ForeColor);
                e.Graphics.DrawString(this.MergeHeaderData[e.ColumnIndex], e.CellStyle.Font, brush,
                    new Rectangle(c1, c2, c3 - c1, c4 - c2), this.heaerStringAlignment);

                // Reset here so the next span records its own first column.
                MergeStart = -1;
            }

            // Marks the cell as painted so the grid does not draw each column's own header text
            // over the merged area.
            e.Handled = true;
        }

        /// <summary>
        /// Counts matching rows from this row downward (upRows) and from this row upward
        /// (downRows); both counts include this row. If rows 3 to 6 hold "A" and row 4 is painted,
        /// upRows is 3, downRows is 2 and rowSpan is 4. Neighbours are compared through
        /// Value.ToString(), so a null Value there throws.
        /// </summary>
        private void MergeCell(DataGridViewCellPaintingEventArgs e)
        {
            var cellText = e.Value == null ? "" : e.Value.ToString().Trim();

            var upRows = 0;
            var downRows = 0;
            for (int i = e.RowIndex; i < this.Rows.Count; i++)
            {
                if (!this.Rows[i].Cells[e.ColumnIndex].Value.ToString().Equals(cellText))
                {
                    break;
                }
                upRows++;
            }

            for (int i = e.RowIndex; i >= 0; i--)
            {
                if (!this.Rows[i].Cells[e.ColumnIndex].Value.ToString().Equals(cellText))
                {
                    break;
                }
                downRows++;
            }

            var rowSpan = upRows + downRows - 1;
            // A run of one row leaves Handled false, so the default painting is used.
            if (rowSpan < 2)
            {
                return;
            }

            Pen p = new Pen(new SolidBrush(this.GridColor));
            SolidBrush background = new SolidBrush(e.CellStyle.BackColor);
            SolidBrush foreground = new SolidBrush(e.CellStyle.ForeColor);
            // A selected row uses the selection colours for the background fill.
            if (this.Rows[e.RowIndex].Selected)
            {
                background.Color = e.CellStyle.SelectionBackColor;
                foreground.Color = e.CellStyle.SelectionForeColor;
            }

            //绘制单元格
            e.Graphics.FillRectangle(background, e.CellBounds);

            //绘制单元格文本
            this.DrawCellText(e, cellText, downRows, rowSpan);

            //绘制单元格右边线
            e.Graphics.DrawLine(p, e.CellBounds.Right - 1, e.CellBounds.Top, e.CellBounds.Right - 1, e.CellBounds.Bottom);

            //绘制单元格下边线
            if (upRows == 1)
            {
                e.Graphics.DrawLine(p, e.CellBounds.Left, e.CellBounds.Bottom - 1, e.CellBounds.Right - 1, e.CellBounds.Bottom - 1);
            }

            e.Handled = true;
        }

        /// <summary>
        /// Size is measured from e.Value rather than text. Vertical centring treats the run as
        /// rowSpan rows of this cell's height, with its top at Y - Height*(upRows-1). For example,
        /// with Height 20, upRows 2, rowSpan 4 and a text height of 12, y = Y - 20 + (80 - 12)/2 =
        /// Y + 14. The bottom alignments use this cell's bounds alone.
        /// </summary>
        private void DrawCellText(DataGridViewCellPaintingEventArgs e, string text, int upRows, int rowSpan)
        {
            SolidBrush foreground = new SolidBrush(e.CellStyle.ForeColor);

            int cellHaight = (int)e.Graphics.MeasureString(e.Value.ToString(), e.CellStyle.Font).Height;
            int cellWidth = (int)e.Graphics.MeasureString(e.Value.ToString(), e.CellStyle.Font).Width;

            if (e.CellStyle.Alignment == DataGridViewContentAlignment.BottomCenter)
            {
                e.Graphics.DrawString(text, e.CellStyle.Font, foreground, e.CellBounds.X + (e.CellBounds.Width - cellWidth) / 2, e.CellBounds.Y + e.CellBounds.Height - cellHaight);
            }
            else if (e.CellStyle.Alignment == DataGridViewContentAlignment.BottomLeft)
            {
                e.Graphics.DrawString(text, e.CellStyle.Font, foreground, e.CellBounds.X, e.CellBounds.Y + e.CellBounds.Height - cellHaight);
            }
            else if (e.CellStyle.Alignment == DataGridViewContentAlignment.BottomRight)
            {
                e.Graphics.DrawString(text, e.CellStyle.Font, foreground, e.CellBounds.X + e.CellBounds.Width - cellWidth, e.CellBounds.Y + e.CellBounds.Height - cellHaight);
            }
            else if (e.CellStyle.Alignment == DataGridViewContentAlignment.MiddleCenter)
            {
                e.Graphics.DrawString(text, e.CellStyle.Font, foreground, e.CellBounds.X + (e.CellBounds.Width - cellWidth) / 2,
                    e.CellBounds.Y - e.CellBounds.Height * (upRows - 1) + (e.CellBounds.Height * (rowSpan) - cellHaight) / 2);
            }
            else if (e.CellStyle.Alignment == DataGridViewContentAlignment.MiddleLeft)
            {
                e.Graphics.DrawString(text, e.CellStyle.Font, foreground, e.CellBounds.X,
                    e.CellBounds.Y - e.CellBounds.Height * (upRows - 1) + (e.CellBounds.Height * (rowSpan) - cellHaight) / 2);
            }
            else if (e.CellStyle.Alignment == DataGridViewContentAlignment.MiddleRight)
            {
                e.Graphics.DrawString(text, e.CellStyle.Font, foreground, e.CellBounds.X + e.CellBounds.Width - cellWidth,
                    e.CellBounds.Y - e.CellBounds.Height * (upRows - 1) + (e.CellBounds.Height * (rowSpan) - cellHaight) / 2);
            }
            else if (e.CellStyle.Alignment == DataGridViewContentAlignment.TopCenter)
            {
                e.Graphics.DrawString(text, e.CellStyle.Font, foreground, e.CellBounds.X + (e.CellBounds.Width - cellWidth) / 2,
                    e.CellBounds.Y - e.CellBounds.Height * (upRows - 1));
            }
            else if (e.CellStyle.Alignment == DataGridViewContentAlignment.TopLeft)
            {
                e.Graphics.DrawString(text, e.CellStyle.Font, foreground, e.CellBounds.X, e.CellBounds.Y - e.CellBounds.Height * (upRows - 1));
            }
            else if (e.CellStyle.Alignment == DataGridViewContentAlignment.TopRight)
            {
                e.Graphics.DrawString(text, e.CellStyle.Font, foreground, e.CellBounds.X + e.CellBounds.Width - cellWidth,
                    e.CellBounds.Y - e.CellBounds.Height * (upRows - 1));
            }
            else
            {
                // Any other alignment, including NotSet, is drawn centred both ways over the run.
                e.Graphics.DrawString(text, e.CellStyle.Font, foreground, e.CellBounds.X + (e.CellBounds.Width - cellWidth) / 2,
                    e.CellBounds.Y - e.CellBounds.Height * (upRows - 1) + (e.CellBounds.Height * (rowSpan) - cellHaight) / 2);
            }
        }
    }
}
