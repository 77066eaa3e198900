using System;

namespace Miravik.Excel.RangeEngine
{
    public static partial class MaskComposer
    {
        /// <summary>
        /// Like IsNumber, but with includeNullAsZero an empty cell (null) also counts as a number,
        /// as zero would.
        /// </summary>
        public static bool[,] IsNumber(object[,] values, bool includeNullAsZero, bool treatNumericTextAsNumber = false)
        {
            if (values == null) throw new ArgumentNullException(nameof(values));
            var numbers = IsNumber(values, treatNumericTextAsNumber);
            if (!includeNullAsZero) return numbers;
            return Or(numbers, FromPredicate(values, v => v == null));
        }
    }
}
