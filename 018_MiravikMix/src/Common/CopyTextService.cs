using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Miravik.Mix.Common
{
    /// <summary>
    /// “复制文本”的文本规整：统一换行，去掉控制字符与首尾空白，表格按制表符/换行拼接。
    /// </summary>
    public static class CopyTextService
    {
        /// <summary>
        /// 规整一段文本：\r\n、\r、垂直制表符（Word 手动换行）、\u2028/\u2029 统一为 \n；
        /// 不换行空格换成普通空格；去掉其它控制字符（如 Word 单元格结束符 \a）；去掉每行行尾空白与首尾空行。
        /// </summary>
        public static string NormalizeText(string text, CopyTextOptions options)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }
            var builder = new StringBuilder(text.Length);
            for (int index = 0; index < text.Length; index++)
            {
                char character = text[index];
                switch (character)
                {
                    case '\r':
                        builder.Append('\n');
                        if (index + 1 < text.Length && text[index + 1] == '\n') index++;
                        break;
                    case '\n':
                    case '\v':
                    case '\u2028':
                    case '\u2029':
                        builder.Append('\n');
                        break;
                    case '\u00A0':
                        builder.Append(' ');
                        break;
                    case '\t':
                        builder.Append('\t');
                        break;
                    default:
                        if (!char.IsControl(character)) builder.Append(character);
                        break;
                }
            }
            string[] lines = builder.ToString().Split('\n').Select(line => line.TrimEnd()).ToArray();
            return string.Join("\n", lines).Trim('\n', ' ', '\t');
        }

        /// <summary>
        /// 把表格拼成文本：同行单元格以制表符分隔，行以换行分隔；单元格内的制表符和换行换成空格，
        /// 以免打乱行列；每行末尾的空单元格去掉。
        /// </summary>
        public static string BuildTableText(List<IList<string>> rows, CopyTextOptions options)
        {
            if (rows == null || rows.Count == 0)
            {
                return string.Empty;
            }
            var lines = new List<string>(rows.Count);
            foreach (IList<string> row in rows)
            {
                if (row == null)
                {
                    lines.Add(string.Empty);
                    continue;
                }
                List<string> cells = row.Select(cell => (cell ?? string.Empty).Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ')).ToList();
                while (cells.Count > 0 && cells[cells.Count - 1].Length == 0)
                {
                    cells.RemoveAt(cells.Count - 1);
                }
                lines.Add(string.Join("\t", cells));
            }
            return string.Join("\n", lines).TrimEnd('\n');
        }
    }
}
