/*
 * Implements an Excel worksheet function that reports stroke counts for Chinese ideographs found
 * in a text. On each call it first makes sure a code-point-to-stroke table has been read once from
 * a CSV file beside the add-in. It then walks the text's ideographs as Unicode code points and
 * looks each one up in that table. The mode argument picks the first ideograph's count, the sum
 * over all of them, or a one-column array with one entry per ideograph. Any exception, including a
 * missing data file, shows in the cell as #VALUE!.
 */
using ExcelDna.Integration;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;

/// <summary>
/// 汉字笔划统计：单字 / 文本总和 / 逐字明细（动态数组）
/// </summary>
public static class StrokeUdfMerged
{
    // Unihan 笔划表：cp(int) -> strokes(byte)
    private static Dictionary<int, byte> _dict = null;

    /// <summary>
    /// In every mode, characters outside the ideograph ranges are skipped before lookup, so "a中"
    /// gives the same result as "中".
    /// </summary>
    [ExcelFunction(
        Name = "笔划",
        Description = "汉字笔划统计：mode=0单字（默认，取文本中第一个汉字），1=文本总和，2=逐字明细（动态数组）；均自动忽略非汉字。",
        Category = "大眼夹",
        HelpTopic = "https://help.example/wiki/stroke-udf",
        IsVolatile = false,
        IsThreadSafe = false,
        IsExceptionSafe = true
    )]
    public static object 笔划(
        [ExcelArgument(Name = "文本", Description = "要统计的文本；所有模式均自动忽略非汉字。")] object text,
        [ExcelArgument(Name = "mode", Description = "0=单字（默认），1=文本总和，2=逐字明细（动态数组）。")] object mode = null)
    {
        try
        {
            EnsureLoaded();
            string str = Convert.ToString(text) ?? string.Empty;
            // Mode values other than 0 and 1 fall to the detail branch, so 5 or -1 also produce
            // the array.
            int m = ParseMode(mode, 0);

            switch (m)
            {
                case 0: // 单字（第一个有效汉字）
                    foreach (int cp in EnumerateCjkCodePoints(str))
                    {
                        byte s;
                        // Only the first ideograph is examined: if it has no table entry the
                        // result is #N/A, even when a later ideograph has one.
                        if (TryGetStroke(cp, out s)) return (int)s;
                        return ExcelError.ExcelErrorNA;
                    }
                    return ExcelError.ExcelErrorNA;

                case 1: // 文本总和
                    {
                        int sum = 0;
                        foreach (int cp in EnumerateCjkCodePoints(str))
                        {
                            byte s;
                            // Ideographs without a table entry add nothing; with counts 4 and 8
                            // for two characters the sum is 12, and text with no ideographs gives
                            // 0.
                            if (TryGetStroke(cp, out s)) sum += s;
                        }
                        return sum;
                    }

                case 2: // 逐字明细（垂直数组）
                default:
                    {
                        List<object> list = new List<object>();
                        foreach (int cp in EnumerateCjkCodePoints(str))
                        {
                            byte s;
                            // Unmapped ideographs keep their row as #N/A, so row positions match
                            // the order of ideographs in the text.
                            if (TryGetStroke(cp, out s)) list.Add((int)s);
                            else list.Add(ExcelError.ExcelErrorNA);
                        }
                        // With no ideographs a single 0 cell is returned rather than an empty
                        // array.
                        if (list.Count == 0) return new object[,] { { 0 } };
                        object[,] arr = new object[list.Count, 1];
                        for (int i = 0; i < list.Count; i++) arr[i, 0] = list[i];
                        return arr;
                    }
            }
        }
        catch
        {
            // Also reached when loading fails or the text holds an unpaired surrogate, since
            // char.ConvertToUtf32 throws for one.
            return ExcelError.ExcelErrorValue;
        }
    }

    private static int ParseMode(object v, int def)
    {
        if (v == null || v is ExcelMissing || v is ExcelEmpty) return def;
        // Worksheet numbers arrive as double, and Math.Round uses banker's rounding, so 1.5 gives
        // 2 but 0.5 gives 0.
        if (v is double) { double d = (double)v; return (int)Math.Round(d); }
        string s = Convert.ToString(v);
        if (s == null) return def;
        s = s.Trim();
        if (string.IsNullOrEmpty(s)) return def;
        if (s == "单字") return 0;
        if (s == "总数" || s == "合计" || s == "总和") return 1;
        if (s == "明细") return 2;
        int n;
        // Digit text such as "1" is parsed with the invariant culture; any other unrecognised text
        // uses the default.
        if (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) return n;
        return def;
    }

    // ========== 数据加载 ==========
    private static void EnsureLoaded()
    {
        // Double-checked locking: the volatile flag lets calls skip the lock once loaded, and the
        // second check inside the lock stops two threads from both reading the file.
        if (_loaded) return;
        lock (_lock)
        {
            if (_loaded) return;

            _dict = new Dictionary<int, byte>(60000);
            string xllDir = Path.GetDirectoryName(ExcelDnaUtil.XllPath) ?? "";
            string p = Path.Combine(xllDir, "unihan_strokes.csv");

            // The throw leaves _loaded false, so each later call retries the load.
            if (!File.Exists(p))
                throw new FileNotFoundException("缺少笔划数据文件：unihan_strokes.csv", p);

            bool headerSeen = false;
            foreach (string line in File.ReadLines(p))
            {
                string t = line.Trim();
                if (string.IsNullOrEmpty(t)) continue;
                // Only the first non-empty line is tested as a header; if it lacks either "cp" or
                // "strokes" it is parsed as data.
                if (!headerSeen)
                {
                    headerSeen = true;
                    if (t.IndexOf("cp", StringComparison.OrdinalIgnoreCase) >= 0 &&
                        t.IndexOf("strokes", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        continue; // 跳过表头
                    }
                }
                string[] parts = t.Split(',');
                int cp;
                byte s;
                if (parts.Length >= 2 &&
                    int.TryParse(parts[0].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out cp) &&
                    byte.TryParse(parts[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out s))
                {
                    // byte.TryParse already rejects negatives and values above 255; this step also
                    // drops 0 and anything above 64.
                    if (s == 0 || s > 64) continue;
                    // A repeated code point keeps the value from its last line.
                    _dict[cp] = s;
                }
            }

            _loaded = true;
        }
    }

    private static volatile bool _loaded = false;
    private static readonly object _lock = new object();

    private static bool IsCjkIdeograph(int cp)
    {
        // The ranges cover the CJK Unified Ideographs block and its extension blocks;
        // compatibility ideographs and radicals are not included.
        return
            (cp >= 0x3400  && cp <= 0x4DBF) ||
            (cp >= 0x4E00  && cp <= 0x9FFF) ||
            (cp >= 0x20000 && cp <= 0x2A6DF) ||
            (cp >= 0x2A700 && cp <= 0x2B73F) ||
            (cp >= 0x2B740 && cp <= 0x2B81F) ||
            (cp >= 0x2B820 && cp <= 0x2CEAF) ||
            (cp >= 0x2CEB0 && cp <= 0x2EBEF) ||
            (cp >= 0x30000 && cp <= 0x3134F);
    }

    private static bool TryGetStroke(int codePoint, out byte stroke)
    {
        if (_dict.TryGetValue(codePoint, out stroke)) return true;
        stroke = 0;
        return false;
    }

    private static IEnumerable<int> EnumerateCjkCodePoints(string s)
    {
        for (int i = 0; i < s.Length; i++)
        {
            int cp = char.ConvertToUtf32(s, i);
            // For a pair, cp already holds the combined code point, so skipping the low half keeps
            // it from being read a second time.
            if (char.IsHighSurrogate(s[i])) i++;   // 跳过低位代理项
            if (IsCjkIdeograph(cp)) yield return cp;
        }
    }
}
