/*
 * Chooses what the B2 layout command does, based on where the used range starts and whether its
 * first row or column holds values, and builds the message shown to the user.
 */
using System;

namespace Miravik.Excel.Component
{
    /// <summary>
    /// Pairs the chosen action with the user-facing text; Decide fills both on every path.
    /// </summary>
    public sealed class B2StartLayoutDecision
    {
        public B2StartLayoutAction Action { get; set; }
        public string Message { get; set; }
    }

    public static class B2StartLayoutRules
    {
        public static B2StartLayoutDecision Decide(int usedRow, int usedColumn, bool firstRowHasData, bool firstColumnHasData)
        {
            // A start past A1 takes priority over the data flags, e.g. usedRow 3 and usedColumn 2
            // give SkipNonA1Start with address B3.
            if (usedRow > 1 || usedColumn > 1)
            {
                return new B2StartLayoutDecision
                {
                    Action = B2StartLayoutAction.SkipNonA1Start,
                    Message = string.Format("当前工作表数据不是从 A1 开始（起点为 {0}），已跳过处理。", GetAddress(usedRow, usedColumn))
                };
            }

            // Either flag alone is enough to insert; when both are false the result is NoData.
            if (firstRowHasData || firstColumnHasData)
            {
                return new B2StartLayoutDecision
                {
                    Action = B2StartLayoutAction.InsertRowAndColumn,
                    Message = "已将当前工作表数据整体移动到 B2 起始位置。"
                };
            }

            return new B2StartLayoutDecision
            {
                Action = B2StartLayoutAction.NoData,
                Message = "当前工作表第 1 行和第 1 列未发现需要后移的数据，未执行插入。"
            };
        }

        private static string GetAddress(int row, int column)
        {
            return GetColumnName(column) + row;
        }

        /// <summary>
        /// Turns a 1-based column number into letters in bijective base 26: 28 becomes 27 → 'B',
        /// then 27/26 = 1 becomes 0 → 'A', giving "AB"; zero or negative input yields "A".
        /// </summary>
        private static string GetColumnName(int column)
        {
            var result = string.Empty;
            while (column > 0)
            {
                column--;
                result = (char)('A' + (column % 26)) + result;
                column /= 26;
            }
            return string.IsNullOrEmpty(result) ? "A" : result;
        }
    }
}

namespace Miravik.Excel.Component
{
    /// <summary>
    /// 数据移至B2 的判定结果：插入一行一列、无数据、或数据不从 A1 开始而跳过。
    /// </summary>
    public enum B2StartLayoutAction
    {
        InsertRowAndColumn,
        NoData,
        SkipNonA1Start
    }
}
