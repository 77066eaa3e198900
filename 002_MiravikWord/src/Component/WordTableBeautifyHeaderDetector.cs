/*
 * Works out where a Word table's header ends and its data begins, and returns the result as a
 * partition of rows and columns. DetectStructural builds a text cache and a cell map, then uses
 * them to find the first non-empty row. The header runs from there to the later of two ends: one
 * found by tall merged cells, one found by rows marked to repeat as headings.
 * ApplyStyleHeaderDisabledFlatten can afterwards fold the header rows back into the data range.
 */
using System;

namespace Miravik.Word.Component
{
    public sealed class WordTableBeautifyHeaderPartition
    {
        public bool HasHeader { get; set; }

        /// <summary>表头起始行（1 基）；无表头时为 0。</summary>
        public int HeaderStartRow { get; set; }

        /// <summary>表头结束行（1 基）；无表头时为 0。</summary>
        public int HeaderEndRow { get; set; }

        /// <summary>数据区起始行（1 基）。</summary>
        public int DataStartRow { get; set; }

        /// <summary>
        /// DetectStructural always sets this to the table's row count.
        /// </summary>
        public int DataEndRow { get; set; }

        /// <summary>
        /// DetectStructural always sets this to 1.
        /// </summary>
        public int StartColumn { get; set; }

        /// <summary>
        /// Holds the largest column index found among the mapped cells, so a ragged table uses its
        /// widest row.
        /// </summary>
        public int EndColumn { get; set; }
    }

    /// <summary>
    /// 表格美化结构检测：表头/数据区划分与非表头格式化时的结构统一。
    /// </summary>
    public static class WordTableBeautifyHeaderDetector
    {
        /// <summary>
        /// Throws when the table is null or when no cell could be mapped. When styleHeaderEnabled
        /// is false, the whole table is returned as data.
        /// </summary>
        public static WordTableBeautifyHeaderPartition DetectStructural(Microsoft.Office.Interop.Word.Table table, bool styleHeaderEnabled)
        {
            if (table == null) throw new ArgumentNullException("table");

            var textCache = WordTableBeautifyAdaptHelper.WordCreateCellTextCache(table);
            var cellMap = WordTableBeautifyAdaptHelper.WordCreateCellMap(table);
            try
            {
                int rowMax = table.Rows.Count;
                int colEnd = 0;
                // Reads the column extent from the cell map rather than from Columns.Count, which
                // suits tables whose rows have different cell counts.
                foreach (var key in cellMap.Keys)
                {
                    colEnd = Math.Max(colEnd, key.col);
                }
                if (colEnd <= 0) throw new InvalidOperationException("表格中未发现可处理的单元格。");
                int colBegin = 1;

                var p = new WordTableBeautifyHeaderPartition
                {
                    StartColumn = colBegin,
                    EndColumn = colEnd,
                    DataStartRow = 1,
                    DataEndRow = rowMax
                };

                if (!styleHeaderEnabled)
                {
                    p.HasHeader = false;
                    p.HeaderStartRow = 0;
                    p.HeaderEndRow = 0;
                    p.DataStartRow = 1;
                    p.DataEndRow = rowMax;
                    return p;
                }

                if (rowMax < 1)
                    return p;

                int firstNonEmpty = WordTableBeautifyAdaptHelper.WordFindFirstNonEmptyRow(table, colBegin, colEnd, rowMax, textCache);
                int mergeHeaderEnd = WordTableBeautifyAdaptHelper.WordDetectHeaderEndByMerge(
                    table,
                    firstNonEmpty,
                    colBegin,
                    colEnd,
                    rowMax,
                    10,
                    cellMap);

                int headingHeaderEnd = 0;
                // Checks up to 10 rows starting at the first non-empty row. HeadingFormat -1 is
                // Word's true value. The scan stops at the first row not marked as a heading, or
                // at any COM error.
                for (int r = firstNonEmpty; r <= Math.Min(firstNonEmpty + 9, rowMax); r++)
                {
                    try
                    {
                        if (table.Rows[r].HeadingFormat == -1)
                            headingHeaderEnd = r;
                        else
                            break;
                    }
                    catch { break; }
                }
                if (headingHeaderEnd > 0)
                    mergeHeaderEnd = Math.Max(mergeHeaderEnd, headingHeaderEnd);

                p.HasHeader = true;
                p.HeaderStartRow = firstNonEmpty;
                // The header end is the later of the merge result and the heading result; for
                // example, a merge end of 2 and heading rows 1 to 3 give a header of rows 1 to 3.
                p.HeaderEndRow = Math.Min(mergeHeaderEnd, rowMax);
                p.DataStartRow = p.HeaderEndRow + 1;
                p.DataEndRow = rowMax;

                // If the header swallowed every row, the last row is returned to the data range.
                // With 3 rows and the header starting at row 1, the header becomes rows 1 to 2 and
                // the data row 3. A header that starts on the last row keeps DataStartRow at
                // rowMax + 1.
                if (p.DataStartRow > rowMax && rowMax > firstNonEmpty)
                {
                    p.HeaderEndRow = rowMax - 1;
                    p.DataStartRow = rowMax;
                    p.DataEndRow = rowMax;
                }

                return p;
            }
            finally
            {
                // The finally block releases the COM cells even when detection throws. The text
                // cache holds only strings and is simply dropped.
                WordTableBeautifyAdaptHelper.WordReleaseCellMap(cellMap);
            }
        }

        /// <summary>
        /// 表头开关关闭时，将已识别的表头行并入数据区，不再作为表头跳过。
        /// </summary>
        public static void ApplyStyleHeaderDisabledFlatten(WordTableBeautifyHeaderPartition partition, bool headerEnabledFromStyle)
        {
            // A null partition, an enabled header or an already header-less partition is left
            // unchanged.
            if (partition == null) return;
            if (headerEnabledFromStyle)
                return;
            if (!partition.HasHeader)
                return;
            // Moves only the data start up; with header rows 2 to 3 and data rows 4 to 10, data
            // becomes rows 2 to 10. Rows above HeaderStartRow stay outside, and HeaderStartRow and
            // HeaderEndRow keep their values.
            partition.DataStartRow = partition.HeaderStartRow;
            partition.HasHeader = false;
        }
    }
}
