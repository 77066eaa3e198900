using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ClipWiseUDF.NewUDFComponent
{
    /// <summary>
    /// 汉字转拼音（全拼、小写、无声调）。读音表 pinyin.txt 随程序集嵌入：每行“拼音 汉字…”，
    /// 取自 Unihan kMandarin（U+4E00–U+9FFF，首读音）。非汉字原样保留。
    /// </summary>
    public class PinYinHelper
    {
        private static Dictionary<char, string> _table;

        public string CNToPinyin(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            var table = Table();
            var sb = new StringBuilder();
            foreach (char c in text)
                sb.Append(table.TryGetValue(c, out var py) ? py : c.ToString());
            return sb.ToString();
        }

        private static Dictionary<char, string> Table()
        {
            if (_table != null) return _table;
            var table = new Dictionary<char, string>(21000);
            var asm = typeof(PinYinHelper).Assembly;
            using (var reader = new StreamReader(asm.GetManifestResourceStream("ClipWiseUDF.pinyin.txt"), Encoding.UTF8))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    int sp = line.IndexOf(' ');
                    if (sp <= 0) continue;
                    string py = line.Substring(0, sp);
                    for (int i = sp + 1; i < line.Length; i++) table[line[i]] = py;
                }
            }
            return _table = table;
        }
    }
}
