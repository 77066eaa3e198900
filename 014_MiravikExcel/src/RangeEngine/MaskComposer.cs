/*
 * Builds boolean masks shaped like a 2D value array by running a predicate on each cell, and
 * combines masks cell by cell with And, Or and Not. All loops index from zero, so inputs must be
 * zero-based, such as the arrays RangeReader.Ensure2D returns.
 */
using System;

namespace Miravik.Excel.RangeEngine
{
    public static partial class MaskComposer
    {
        /// <summary>
        /// Only boxed doubles count as numbers, matching how Value2 reports numeric cells. With
        /// treatNumericTextAsNumber set, text such as "12.5" also counts if double.TryParse accepts
        /// it under the current culture.
        /// </summary>
        public static bool[,] IsNumber(object[,] values, bool treatNumericTextAsNumber = false)
        {
            if (values == null) throw new ArgumentNullException(nameof(values));
            return FromPredicate(values, v =>
            {
                if (v is double) return true;
                if (!treatNumericTextAsNumber) return false;

                var s = v as string;
                return s != null && !string.IsNullOrWhiteSpace(s) && double.TryParse(s, out _);
            });
        }

        // Compute matrix: based on any value
        public static bool[,] FromPredicate(object[,] values, Func<object, bool> pred)
        {
            // values and pred must be non-null; every cell, including null ones, is passed to
            // pred.
            int rows = values.GetLength(0);
            int cols = values.GetLength(1);
            var m = new bool[rows, cols];
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                    m[r, c] = pred(values[r, c]);
            return m;
        }

        // Calculate matrix : is 0
        public static bool[,] IsZero(object[,] values)
        {
            // double.Epsilon is the smallest positive double, so only 0.0 and -0.0 pass; 1e-320,
            // for example, does not.
            return FromPredicate(values, v => (v is double d) && Math.Abs(d) < double.Epsilon);
        }

        /// <summary>
        /// Example with tol 1e-9: 1e-12, "0.0" and an integer 0 all count as zero. Integral types
        /// ignore tol and need an exact 0, and NaN never passes.
        /// </summary>
        public static bool[,] IsZero(object[,] values, double tol)
        {
            if (values == null) throw new ArgumentNullException(nameof(values));
            return FromPredicate(values, v =>
            {
                if (v == null) return false;

                if (v is double d) return Math.Abs(d) <= tol;
                if (v is float f) return Math.Abs(f) <= tol;
                if (v is decimal dec) return Math.Abs((double)dec) <= tol;
                if (v is int i) return i == 0;
                if (v is long l) return l == 0;
                if (v is short s) return s == 0;
                if (v is byte b) return b == 0;

                var str = v as string;
                return str != null && !string.IsNullOrWhiteSpace(str)
                                   && double.TryParse(str, out var parsed)
                                   && Math.Abs(parsed) <= tol;
            });
        }

        // Calculate matrix: is null
        public static bool[,] IsEmpty(object[,] values)
        {
            // Whitespace-only strings are not treated as empty.
            return FromPredicate(values, v => (v == null) || (v is string s && s.Length == 0));
        }

        // Boolean logical operation: mask1 and mask2
        public static bool[,] And(params bool[][,] masks)
        {
            // The first mask sets the result shape, so the other masks must be at least as large;
            // checking a cell stops at its first false.
            if (masks == null || masks.Length == 0) throw new ArgumentException(nameof(masks));
            int rows = masks[0].GetLength(0), cols = masks[0].GetLength(1);
            var res = new bool[rows, cols];
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                {
                    bool all = true;
                    for (int i = 0; i < masks.Length && all; i++) all &= masks[i][r, c];
                    res[r, c] = all;
                }
            return res;
        }

        public static bool[,] Or(params bool[][,] masks)
        {
            // Checking a cell stops at its first true; the shape comes from the first mask, as in
            // And.
            if (masks == null || masks.Length == 0) throw new ArgumentException(nameof(masks));
            int rows = masks[0].GetLength(0), cols = masks[0].GetLength(1);
            var res = new bool[rows, cols];
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                {
                    bool any = false;
                    for (int i = 0; i < masks.Length && !any; i++) any |= masks[i][r, c];
                    res[r, c] = any;
                }
            return res;
        }

        public static bool[,] Not(bool[,] mask)
        {
            int rows = mask.GetLength(0), cols = mask.GetLength(1);
            var res = new bool[rows, cols];
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                    res[r, c] = !mask[r, c];
            return res;
        }
    }
}
