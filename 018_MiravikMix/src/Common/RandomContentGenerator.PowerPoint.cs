/*
 * Lays out a flat list of generated values row by row into a rows × columns grid of strings.
 */
namespace Miravik.Mix.Common
{
    public static partial class RandomContentGenerator
    {
        /// <summary>
        /// 为 rows × columns 的表格区域按行生成值；不重复且可取的值不够时，余下的单元格为空文字。
        /// </summary>
        public static string[,] GenerateTableValues(RandomContentOptions options, int rows, int columns)
        {
            rows = System.Math.Max(0, rows);
            columns = System.Math.Max(0, columns);
            var values = new string[rows, columns];
            var cells = GenerateTableCellValues(options, rows * columns);
            for (int i = 0; i < rows * columns; i++)
            {
                // Cell i goes to row i / columns and column i % columns, so with 3 columns i = 4
                // lands at [1, 1]. When either size is 0 the loop never runs, so nothing is
                // divided by zero.
                values[i / columns, i % columns] = i < cells.Count ? cells[i] : string.Empty;
            }
            return values;
        }
    }
}
