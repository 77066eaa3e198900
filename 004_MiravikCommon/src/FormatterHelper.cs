/*
 * Holds text checks for numbers and date-like strings, together with the table-beautify settings:
 * a config object with header keyword lists, numeric limits and a style JSON; a classifier that
 * maps a header to a column kind by scanning those lists in a fixed order; and a store that reads
 * and writes the config as a JSON file under the user's application data folder. Loading always
 * merges file contents over CreateDefault, so partial files still get every default. A style-only
 * save loads, replaces Style, clamps, serializes and writes.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Globalization;

namespace Miravik.Common
{
    public class FormatterHelper
    {
        public static bool IsNumeric(object expression)
        {
            double parsed;
            // Null converts to an empty string and fails; NumberStyles.Any with the invariant
            // format accepts forms such as "1,234.5", "1e3" and "(100)", always with '.' as the
            // decimal point whatever the machine culture.
            return double.TryParse(Convert.ToString(expression), NumberStyles.Any, NumberFormatInfo.InvariantInfo, out parsed);
        }

        public static bool IsDateTime(string str)
        {
            // Strings under three characters are rejected before the pattern runs; the pattern
            // looks for short numeric pairs joined by '-' or '/', such as month-day, day-month or
            // year-month.
            if (str == null || str.Length < 3) return false;
            return Regex.IsMatch(str, @"^(([1-9]|1[0-2])(\-|\/)([1-9]|1[0-2]))|(([1,3,5,7,8]|1[0,2])(\-|\/)(1[3-9]|2[0-9]|[3][0-1]))|(([4,6,9]|11)(\-|\/)(1[3-9]|2[0-9]|[3]0))|(2(\-|\/)(1[3-9]|2[0-8]))|((1[3-9]|2[0-9]|[3][0-1])(\-|\/)([1,3,5,7,8]|1[0,2]))|((1[3-9]|2[0-9]|30)(\-|\/)([4,6,9]|11))|((1[3-9]|2[0-8])(\-|\/)2)|(31(\-|\/)([4,6,9]|11))|((29|3[0-1])(\-|\/)2)|((3[2-9]|[4-9][0-9])(\-|\/)([1-9]|1[0-2]))|((19[0-9][0-9]|[2-9][0-9][0-9][0-9])(\-|\/)([1-9]|1[0-2]))$");
        }

        /// <summary>
        /// 以单引号开头的文本形式日期，如 '3-15。
        /// </summary>
        public static bool IsDateTimeText(string sChar)
        {
            if (sChar == null || sChar.Length < 4) return false;
            // The minimum length of 4 leaves at least three characters after the quote, which
            // meets IsDateTime's own minimum; "'3-15" checks "3-15".
            if (sChar.Substring(0, 1) == "'")
            {
                return IsDateTime(sChar.Substring(1));
            }
            return false;
        }

        /// <summary>
        /// 以 ="..." 公式形式写入的日期文本。
        /// </summary>
        public static bool IsDateTimeFormula(string str)
        {
            if (str == null) return false;
            int length = str.Length;
            if (length < 6) return false;
            if (str.Substring(0, 2) == "=\"" && str.Substring(length - 1, 1) == "\"")
            {
                // Drops the leading =" and the trailing quote: "=\"3-15\"" has length 7, and
                // Substring(2, 4) gives "3-15"; the minimum length of 6 leaves three inner
                // characters.
                return IsDateTime(str.Substring(2, length - 3));
            }
            return false;
        }
    }

    /// <summary>
    /// 表格美化：格式推断 UI 的列白名单配置（JSON 文件持久化）
    /// 与 VBA FormatInferenceConfig 中 TryClassifyByHeader / ColumnKind 语义对齐；数值算法类开关仍为本类。
    /// 运行时配置文件：%AppData%\Miravik\BeautifulTableConfig.json（此前为 FormatInferenceConfig.json）。
    /// </summary>
    public class BeautifulTableConfig
    {
        /// <summary>
        /// 表格样式完整 JSON 对象（来自样式内置或 %AppData%\Miravik\BeautifulStyles\*.txt 的 JObject）
        /// </summary>
        public Newtonsoft.Json.Linq.JObject Style { get; set; }
        /// <summary>
        /// Header keyword lists scanned by BeautifulTableColumnHeaderClassifier; each stays null
        /// unless CreateDefault or loaded JSON fills it, and a null list is skipped.
        /// </summary>
        public List<string> KeywordsSerial { get; set; }
        public List<string> KeywordsAmountSuffix { get; set; }
        public List<string> KeywordsAmountContains { get; set; }
        public List<string> KeywordsQuantity { get; set; }
        public List<string> KeywordsTextCenter { get; set; }
        public List<string> KeywordsTextLeft { get; set; }
        public List<string> KeywordsTextFragment { get; set; }
        /// <summary>
        /// Initializers apply both to new objects and to deserialized ones missing a field;
        /// NormalizeConstraints clamps each value into its range.
        /// </summary>
        public int SampleMaxRows { get; set; } = 200;
        public double ThousandsMinAbs { get; set; } = 1000;
        public int ThousandsMinNumericCount { get; set; } = 2;
        public int ThousandsOrNumericCountThreshold { get; set; } = 6;
        public int InferColumnSampleRows { get; set; } = 10;

        /// <summary>
        /// true：列探测或表头启发式判为「金额类」时，在清零「金额大写/金额中文本数」等兼容格式后，
        /// 按 AmountNumberFormat（千分位等）并对本列数据行写入待验 'ROUND' 公式，再交 Excel 求值结果落盘。
        /// </summary>
        public bool AmountUseRoundFormula { get; set; } = true;

        /// <summary>
        /// 金额列数值 → 千分位格式时用于 Round 与显示的小数位（0～15）。
        /// 默认两位（分为单位的常规「单价/合价」）。
        /// </summary>
        public int AmountRoundDecimalPlaces { get; set; } = 2;

        /// <summary>
        /// 金额千分位：写入单元格的 NumberFormat 本体，默认 #,##0.00
        /// </summary>
        public string AmountNumberFormat { get; set; } = "#,##0.00";

        /// <summary>
        /// true：格式推断后、且金额列的公式/四舍五入与左虚线清零结束后，按全表 A～各列 重新 Columns.AutoFit 一次，
        /// 以在「数字格式/公式结果字符串」等变化后仍保持紧凑列宽。
        /// </summary>
        public bool AutoFitAfterBeautify { get; set; } = true;

        /// <summary>
        /// 数值列写入 NumberFormat 时额外覆盖千分位小数位数；
        /// 为空时沿用 Amount 专用位数（AmountRoundDecimalPlaces）。
        /// </summary>
        public int? NumericFixedDecimalPlaces { get; set; }

        /// <summary>
        /// C# 侧 JSON 读写的重算入口：覆盖磁盘/字面量中的非法限制在合规区间内
        ///   （与 VBA BT_ConfigNormalize 对齐）。
        /// </summary>
        public void NormalizeConstraints()
        {
            // Clamps each value to [min, max]: a SampleMaxRows of 8000 becomes 5000 and 3 becomes
            // 10; decimal places are held to 0-15, and a null NumericFixedDecimalPlaces stays
            // null.
            SampleMaxRows = Math.Max(10, Math.Min(5000, SampleMaxRows));
            ThousandsMinAbs = Math.Max(1.0, Math.Min(1000000000000.0, ThousandsMinAbs));
            ThousandsMinNumericCount = Math.Max(1, Math.Min(100, ThousandsMinNumericCount));
            ThousandsOrNumericCountThreshold = Math.Max(1, Math.Min(500, ThousandsOrNumericCountThreshold));
            InferColumnSampleRows = Math.Max(1, Math.Min(500, InferColumnSampleRows));
            AmountRoundDecimalPlaces = Math.Max(0, Math.Min(15, AmountRoundDecimalPlaces));
            if (NumericFixedDecimalPlaces.HasValue)
                NumericFixedDecimalPlaces = Math.Max(0, Math.Min(15, NumericFixedDecimalPlaces.Value));
        }

        public static BeautifulTableConfig CreateDefault()
        {
            return new BeautifulTableConfig
            {
                KeywordsSerial = new List<string> { "序号", "顺序号", "行号", "项次", "子目号", "清单号", "ID" },
                KeywordsAmountSuffix = new List<string> { "金额", "费用", "小计", "合计", "合价", "共计", "总额", "汇总", "（亿元）", "（万元）", "（元）", "(亿元)", "(万元)", "(元)" },
                KeywordsAmountContains = new List<string> { "单价", "合价", "金额", "税金", "税额", "暂估", "造价", "预算价", "概算价" },
                KeywordsQuantity = new List<string> { "数量", "工程量", "长度", "高度", "宽度", "桩长", "墩高", "标高", "高程", "体积", "面积", "周长" },
                KeywordsTextCenter = new List<string> { "单位", "代号", "编号", "桩号", "性别" },
                KeywordsTextLeft = new List<string> { "名称", "出生", "籍贯", "姓名", "职务", "日期", "时间", "章节号", "标段", "合同段", "类别", "手机", "内容", "备注", "说明", "特征", "描述", "地点", "工程名称", "项目名称" },
                KeywordsTextFragment = new List<string> { "项", "目", "节", "细目", "章", "（度）" },
                Style = ParseDefaultStyle()
            };
        }

        /// <summary>
        /// Built-in style used when no style is stored; ParseDefaultStyle parses it on each
        /// CreateDefault call, and a parse failure leaves Style null.
        /// </summary>
        private const string DEFAULT_STYLE_JSON = @"{""id"":24,""name"":""深咖配米白(间隔)"",""appliesTo"":[],""bgColor"":""#FFFFFF"",""dataFillColor"":""#FFFFFF"",""dataFontColor"":""#000000"",""zebraStripeEnabled"":true,""zebraStripeColor"":""#f1e8d7"",""zebraColumnEnabled"":false,""zebraColumnColor"":"""",""outerBorderEnabled"":true,""outerBorderColor"":""#000000"",""outerBorderStyle"":""solid"",""innerBordersEnabled"":true,""innerBordersColor"":""#000000"",""innerBordersStyle"":""solid"",""innerBordersHorizontal"":true,""innerBordersVertical"":true,""headerEnabled"":true,""headerFillColor"":""#442713"",""headerFontColor"":""#ffffff"",""headerBorderColor"":""#000000"",""headerBorderStyle"":""none"",""firstColumnEnabled"":false,""firstColumnBold"":false,""firstColumnFillColor"":"""",""firstColumnFontColor"":"""",""lastColumnEnabled"":false,""lastColumnFillColor"":"""",""lastColumnFontColor"":"""",""hasTotalRow"":false,""totalRowFillColor"":"""",""totalRowFontColor"":"""",""totalRowBorderColor"":""#000000"",""totalRowBorderStyle"":""none"",""mainBorders"":-1,""negativeFontColor"":""""}";

        private static Newtonsoft.Json.JsonSerializer CreateMergeSerializer()
        {
            // camelCase names match the keys written by ToJsonString, so the default object and a
            // file overlay line up for merging; null members are omitted from the default object.
            return Newtonsoft.Json.JsonSerializer.Create(new Newtonsoft.Json.JsonSerializerSettings
            {
                ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver(),
                NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore
            });
        }

        private static Newtonsoft.Json.Linq.JObject ParseDefaultStyle()
        {
            try
            {
                return Newtonsoft.Json.Linq.JObject.Parse(DEFAULT_STYLE_JSON);
            }
            catch { return null; }
        }

        /// <summary>
        /// 将磁盘 JSON 字段合并到默认对象之上，与 VBA FormatInferenceConfig_Load(pString) 一致；
        /// 使仅 Style 等部分落盘的文件也能得到完整的关键词与数值算法类开关默认值。
        /// </summary>
        public static BeautifulTableConfig FromJsonOrDefault(string json)
        {
            BeautifulTableConfig defaults = CreateDefault();
            if (string.IsNullOrWhiteSpace(json)) return defaults;
            try
            {
                Newtonsoft.Json.Linq.JObject baseObject =
                    Newtonsoft.Json.Linq.JObject.FromObject(defaults, CreateMergeSerializer());
                Newtonsoft.Json.Linq.JObject overlayObject =
                    Newtonsoft.Json.Linq.JObject.Parse(json);
                // Arrays from the file replace default lists whole instead of being appended, and
                // null values in the file leave the default in place; nested objects such as style
                // merge key by key, so a file naming only headerFillColor keeps every other
                // default style key.
                baseObject.Merge(overlayObject, new Newtonsoft.Json.Linq.JsonMergeSettings
                {
                    MergeArrayHandling = Newtonsoft.Json.Linq.MergeArrayHandling.Replace,
                    MergeNullValueHandling = Newtonsoft.Json.Linq.MergeNullValueHandling.Ignore
                });
                BeautifulTableConfig merged =
                    baseObject.ToObject<BeautifulTableConfig>();
                return merged ?? defaults;
            }
            catch
            {
                // Malformed JSON or a failed conversion returns fresh defaults rather than partial
                // data.
                return CreateDefault();
            }
        }

        public string ToJsonString()
        {
            // Writes indented camelCase JSON with nulls omitted; a null Style is not written, so
            // the next load restores the default style through the merge.
            return Newtonsoft.Json.JsonConvert.SerializeObject(
                this,
                Newtonsoft.Json.Formatting.Indented,
                new Newtonsoft.Json.JsonSerializerSettings
                {
                    ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver(),
                    NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore
                });
        }
    }

    /// <summary>
    /// 与 VBA BT_TryClassifyByHeader 顺序一致，表头拆分匹配配置白名单
    /// </summary>
    public static class BeautifulTableColumnHeaderClassifier
    {
        public static bool TryClassifyByHeader(string header, BeautifulTableConfig cfg,
            out BeautifulTableColumnKind kind)
        {
            // InferredText is the out value only on a false return; a null or empty header gives
            // Ignore and true.
            kind = BeautifulTableColumnKind.InferredText;
            if (string.IsNullOrEmpty(header)) { kind = BeautifulTableColumnKind.Ignore; return true; }
            // Lists are tried in a fixed order and the first hit wins: for "项目编号" no serial,
            // amount or quantity keyword matches, so "编号" selects TextCenter before the fragment
            // "项" is reached. An empty keyword matches every header.
            if (cfg != null && cfg.KeywordsSerial != null)
            {
                foreach (string w in cfg.KeywordsSerial)
                    if (header.Contains(w)) { kind = BeautifulTableColumnKind.SerialCenter; return true; }
            }
            if (cfg != null && cfg.KeywordsAmountSuffix != null)
            {
                // Suffix match only: "单价（元）" ends with "（元）" and becomes AmountMoney here, while
                // "金额明细" falls through to the contains list below.
                foreach (string w in cfg.KeywordsAmountSuffix)
                    if (header.EndsWith(w)) { kind = BeautifulTableColumnKind.AmountMoney; return true; }
            }
            if (cfg != null && cfg.KeywordsAmountContains != null)
            {
                foreach (string w in cfg.KeywordsAmountContains)
                    if (header.Contains(w)) { kind = BeautifulTableColumnKind.AmountMoney; return true; }
            }
            if (cfg != null && cfg.KeywordsQuantity != null)
            {
                foreach (string p in cfg.KeywordsQuantity)
                {
                    // The keyword is escaped, so this is a literal substring test like the others.
                    if (Regex.IsMatch(header, Regex.Escape(p)))
                    { kind = BeautifulTableColumnKind.QuantityNumeric; return true; }
                }
            }
            if (cfg != null && cfg.KeywordsTextCenter != null)
            {
                foreach (string w in cfg.KeywordsTextCenter)
                    if (header.Contains(w)) { kind = BeautifulTableColumnKind.TextCenter; return true; }
            }
            if (cfg != null && cfg.KeywordsTextLeft != null)
            {
                foreach (string w in cfg.KeywordsTextLeft)
                    if (header.Contains(w)) { kind = BeautifulTableColumnKind.TextLeft; return true; }
            }
            if (cfg != null && cfg.KeywordsTextFragment != null)
            {
                // Fragment hits also map to TextLeft; with no hit the method returns false, with
                // kind left as InferredText.
                foreach (string w in cfg.KeywordsTextFragment)
                    if (header.Contains(w)) { kind = BeautifulTableColumnKind.TextLeft; return true; }
            }
            return false;
        }
    }

    public static class BeautifulTableSettingsStore
    {
        /// <summary>
        /// The config lives in a Miravik folder under the roaming application data directory; the
        /// path is fixed when the class is first used.
        /// </summary>
        private static readonly string ConfigDir = System.IO.Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
            "Miravik");
        private static readonly string ConfigPath = System.IO.Path.Combine(
            ConfigDir, "BeautifulTableConfig.json");

        public static BeautifulTableConfig LoadMerged()
        {
            try
            {
                // A missing file gives defaults; read errors are logged and also give defaults,
                // and bad JSON is already absorbed by FromJsonOrDefault.
                if (System.IO.File.Exists(ConfigPath))
                    return BeautifulTableConfig.FromJsonOrDefault(
                        System.IO.File.ReadAllText(ConfigPath, System.Text.Encoding.UTF8));
            }
            catch (Exception ex)
            {
                LogHelper.Error("BeautifulTableSettingsStore.LoadMerged 读取失败: " + ex.Message, ex);
            }

            return BeautifulTableConfig.CreateDefault();
        }

        public static void SaveJson(string json)
        {
            try
            {
                if (!System.IO.Directory.Exists(ConfigDir))
                    System.IO.Directory.CreateDirectory(ConfigDir);
                // A null json writes an empty file, which LoadMerged then treats as defaults;
                // write failures are only logged, so callers cannot tell that nothing was saved.
                System.IO.File.WriteAllText(ConfigPath, json ?? "", System.Text.Encoding.UTF8);
            }
            catch (Exception ex)
            {
                LogHelper.Error("BeautifulTableSettingsStore.SaveJson 保存失败: " + ex.Message, ex);
            }
        }

        public static void SaveStyleOnly(Newtonsoft.Json.Linq.JToken style)
        {
            try
            {
                // Starts from the merged current settings, so keyword lists and limits on disk
                // survive a style-only save.
                BeautifulTableConfig c = LoadMerged();
                // A JObject is used as is; other tokens are reparsed, and a non-object such as an
                // array or a string throws, is logged, and nothing is written. Null clears Style,
                // and because nulls are not serialized, the next load restores the default style.
                c.Style = style as Newtonsoft.Json.Linq.JObject
                          ?? (style != null
                          ? Newtonsoft.Json.Linq.JObject.Parse(
                        style.ToString(Newtonsoft.Json.Formatting.None))
                          : null);
                // Clamping before the save keeps out-of-range numbers from the old file out of the
                // new one.
                c.NormalizeConstraints();
                SaveJson(c.ToJsonString());
            }
            catch (Exception ex)
            {
                LogHelper.Error("BeautifulTableSettingsStore.SaveStyleOnly 保存样式失败: " + ex.Message, ex);
            }
        }
    }
}
