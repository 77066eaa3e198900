/*
 * Gathers counts and warnings from a table-formatting pass and turns them into a multi-line
 * summary. Callers set the count properties, add warnings, and then call BuildMessage.
 * BuildMessage does not read Success or Message.
 */
using System.Text;

namespace Miravik.Word.Component
{
    public sealed class WordTableFormatResult
    {
        public bool Success { get; set; }

        public int TotalTables { get; set; }

        public int FormattedTables { get; set; }

        public int FailedTables { get; set; }

        public int TablesWithHeader { get; set; }

        public int HeaderRowsTotal { get; set; }

        public int WideTables { get; set; }

        public string Message { get; set; }

        /// <summary>
        /// Holds the accumulated warnings, one per line.
        /// </summary>
        private readonly StringBuilder _warnings = new StringBuilder();

        public void AddWarning(string message)
        {
            // Null, empty and whitespace-only warnings are dropped.
            if (string.IsNullOrWhiteSpace(message))
                return;

            // A newline goes only between entries, so the text has no leading blank line.
            if (_warnings.Length > 0)
                _warnings.AppendLine();

            _warnings.Append(message);
        }

        /// <summary>
        /// With TotalTables 5, FormattedTables 4 and FailedTables 1, the second line reads "共检测到 5
        /// 个表格，已排版 4 个，失败 1 个。". The failure clause, the wide-table line and the warnings block
        /// appear only when their values are non-zero or non-empty. The header line is always
        /// present, even when its counts are zero.
        /// </summary>
        public string BuildMessage()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("表格排版完成。");
            sb.AppendLine();
            sb.Append("共检测到 ")
              .Append(TotalTables)
              .Append(" 个表格，已排版 ")
              .Append(FormattedTables)
              .Append(" 个");

            if (FailedTables > 0)
                sb.Append("，失败 ").Append(FailedTables).Append(" 个");

            sb.Append("。");
            sb.AppendLine();
            sb.Append("已为 ")
              .Append(TablesWithHeader)
              .Append(" 个表格识别并设置重复表头，共 ")
              .Append(HeaderRowsTotal)
              .Append(" 行表头。");

            if (WideTables > 0)
            {
                sb.AppendLine();
                sb.Append("检测到 ")
                  .Append(WideTables)
                  .Append(" 个宽表格，未自动改为横向页面，请按需要手动调整。");
            }

            if (_warnings.Length > 0)
            {
                sb.AppendLine();
                sb.Append("部分提示：")
                  .AppendLine()
                  .Append(_warnings);
            }

            return sb.ToString();
        }
    }
}
