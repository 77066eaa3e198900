/*
 * Copies an Excel value into a new zero-based matrix of exactly the requested size, truncating
 * larger input and leaving extra cells null; any input that is not a two-dimensional object array,
 * including null, lands whole in cell [0,0].
 */
using System;

namespace Miravik.Common
{
    /// <summary>
    /// Excel Range.Value2 会生成一维或二维数组。统一转换成从 0 开始的矩阵，
    /// 并按调用方提供的目标尺寸补齐/截断，后续公式生成只检查矩阵边界而不私自放大范围。
    /// </summary>
    public static class ExcelValueMatrix
    {
        public static object[,] ToZeroBased(object value, int rows, int columns)
        {
            int targetRows = Math.Max(0, rows);
            int targetColumns = Math.Max(0, columns);
            object[,] result = new object[targetRows, targetColumns];

            object[,] two = value as object[,];
            if (two == null)
            {
                // 单元格范围的 Value2 常是标量；公开该兼容形态，避免调用方静默写错维度。
                if (targetRows > 0 && targetColumns > 0) result[0, 0] = value;
                return result;
            }

            int sourceRows = two.GetLength(0);
            int sourceColumns = two.GetLength(1);
            // Value2 arrays are usually 1-based; reading the lower bounds lets any base map to 0.
            // For example, a 3x2 source copied into a 2x4 target fills 2x2 cells and leaves
            // columns 2 and 3 null.
            int sourceRowOffset = two.GetLowerBound(0);
            int sourceColumnOffset = two.GetLowerBound(1);
            int copyRows = Math.Min(sourceRows, targetRows);
            int copyColumns = Math.Min(sourceColumns, targetColumns);
            for (int r = 0; r < copyRows; r++)
            {
                for (int c = 0; c < copyColumns; c++)
                {
                    result[r, c] = two[sourceRowOffset + r, sourceColumnOffset + c];
                }
            }
            return result;
        }
    }
}
