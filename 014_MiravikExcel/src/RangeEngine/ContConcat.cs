/*
 * Declares merge settings: enums for mode, traversal order and separator, and an options class
 * holding one value of each plus blank and rich-text flags.
 */
namespace Miravik.Excel.RangeEngine

{

    public enum MergeMode { ByColumn, ByRow, All }

    /// <summary>
    /// Aliases share values, so RowMajor equals RowThenColumn and ColMajor equals ColumnThenRow; an
    /// unset Order is ColumnThenRow.
    /// </summary>
    public enum TraverseOrder { ColumnThenRow, RowThenColumn, RowMajor = RowThenColumn, ColMajor = ColumnThenRow }

    public enum SeparatorKind { None, Comma, Semicolon, Space, Tab, LineBreak, Custom, Empty, NewLine = LineBreak }

    public sealed class MergeOptions
    {
        public MergeMode Mode { get; set; } = MergeMode.ByColumn;

        public TraverseOrder Order { get; set; }

        public SeparatorKind Separator { get; set; }

        public string CustomSeparator { get; set; } = string.Empty;

        public bool IgnoreBlank { get; set; } = true;

        public bool PreserveRichText { get; set; }
    }

}
