/*
 * Holds the settings for a calculation sheet and the column template built from them. The
 * configuration has four HTML colors and a column list, and the template has only columns. Both
 * types start with an empty column list. Each column is tagged with one of three role constants or
 * left with an empty role.
 */
using System.Collections.Generic;

namespace Miravik.Mix.Component
{
    /// <summary>
    /// 计算表格的颜色设置与列设置（设置文件 [CalculationSheetStyle] 与 [CalculationSheet]）。
    /// 颜色为 HTML 颜色（#RRGGBB）。
    /// </summary>
    public class CalculationSheetConfiguration
    {
        public CalculationSheetConfiguration()
        {
            // Starts as an empty list rather than null, but the public setter lets callers replace
            // it, including with null.
            Columns = new List<CalculationSheetTemplate.Column>();
        }

        /// <summary>表头文字颜色。</summary>
        public string FontColor { get; set; }

        /// <summary>表头背景颜色。</summary>
        public string BackgroundColor { get; set; }

        /// <summary>计算式中 [注释] 的颜色。</summary>
        public string CommentColor { get; set; }

        /// <summary>计算式中代号的颜色。</summary>
        public string CodeColor { get; set; }

        /// <summary>设置的列（Column1…ColumnN）。</summary>
        public List<CalculationSheetTemplate.Column> Columns { get; set; }
    }

    /// <summary>
    /// 创建计算表格所用的列模板。
    /// </summary>
    public class CalculationSheetTemplate
    {
        /// <summary>计算式列的用途。</summary>
        public const string FormulaRole = "formula";
        /// <summary>结果列的用途。</summary>
        public const string ResultRole = "result";
        /// <summary>代号列的用途。</summary>
        public const string CodeRole = "code";

        public CalculationSheetTemplate()
        {
            Columns = new List<Column>();
        }

        /// <summary>
        /// Get-only, so a template is filled by adding Column objects to this list.
        /// </summary>
        public List<Column> Columns { get; }

        /// <summary>
        /// 一列：表头、宽度、对齐（左 / 右 / 居中）、用途（formula / result / code / 空）。
        /// </summary>
        public class Column
        {
            public string Title { get; set; }
            public double Width { get; set; }
            public string Alignment { get; set; }
            /// <summary>
            /// Holds FormulaRole, ResultRole, CodeRole or an empty string. Role checks compare it
            /// by exact, case-sensitive equality.
            /// </summary>
            public string Role { get; set; }
            public string Description { get; set; }
        }
    }
}
