/*
 * Turns options sent by the random-data page into strings of one chosen kind. ParseOptions clamps
 * and orders the inputs. Build then draws values one at a time through NextValue until it reaches
 * the requested count or runs out of attempts. JoinLines and the table helpers shape the result
 * for insertion. All drawing uses one shared Random guarded by RngGate, and the digit, letter and
 * ID helpers are called only from inside that lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Miravik.Mix.Common
{
    /// <summary>
    /// 随机内容的参数（随机数据页面传来）：类型、条数、数值范围与小数位、日期范围、分隔方式。
    /// </summary>
    public partial class RandomContentOptions
    {
        /// <summary>integer、decimal、date、name、phone、idcard、email、text 之一。</summary>
        public string Type { get; set; } = "integer";

        /// <summary>
        /// Number of entries. ParseOptions clamps it to 1–MaxCount.
        /// </summary>
        public int Count { get; set; } = 10;

        public double Min { get; set; } = 1;

        public double Max { get; set; } = 100;

        /// <summary>
        /// Decimal places, clamped to 0–10 when parsed.
        /// </summary>
        public int Decimals { get; set; } = 2;

        public DateTime DateFrom { get; set; } = DateTime.Today.AddYears(-1);

        public DateTime DateTo { get; set; } = DateTime.Today;

        public string DateFormat { get; set; } = "yyyy-MM-dd";

        /// <summary>文字类型每条的字数。</summary>
        public int TextLength { get; set; } = 8;

        /// <summary>newline（每条一段）、comma、space、tab。</summary>
        public string Separator { get; set; } = "newline";

        /// <summary>不重复（条数超过可取的不同值时以能取到的为准）。</summary>
        public bool Unique { get; set; }
    }

    /// <summary>
    /// 生成结果：各条文字、条数与给用户的说明。
    /// </summary>
    public partial class RandomContentResult
    {
        public List<string> Lines { get; set; } = new List<string>();

        public int Count { get; set; }

        public string Message { get; set; }
    }

    /// <summary>
    /// 按参数生成随机内容（数值、日期、姓名、手机号、身份证号、邮箱、文字），供 Word/PowerPoint 的随机数据窗格插入文字或填表。
    /// </summary>
    public static partial class RandomContentGenerator
    {
        /// <summary>一次最多生成的条数。</summary>
        public const int MaxCount = 10000;

        /// <summary>
        /// One shared generator. Random is not thread-safe, so every use happens under RngGate.
        /// </summary>
        private static readonly Random Rng = new Random();
        private static readonly object RngGate = new object();

        private const string Surnames = "王李张刘陈杨黄赵吴周徐孙马朱胡郭何高林罗郑梁谢宋唐许韩冯邓曹彭曾肖田董袁潘于蒋蔡余杜叶程苏魏吕丁任沈姚卢姜崔钟谭陆汪范金石廖贾夏韦付方白邹孟熊秦邱江尹薛闫段雷侯龙史陶黎贺顾毛郝龚邵万钱严覃武戴莫孔向汤";
        private const string GivenChars = "伟芳娜秀英敏静丽强磊军洋勇艳杰娟涛明超秀兰霞平刚桂英华玉萍红娥玲芬芳燕彩春菊兰凤洁梅琳素云莲真环雪荣爱妹霞香月莺媛艳瑞凡佳嘉琼勤珍贞莉桂娣叶璧璐娅琦晶妍茜秋珊莎锦黛青倩婷姣婉娴瑾颖露瑶怡婵雁蓓纨仪荷丹蓉眉君琴蕊薇菁梦岚苑婕馨瑗琰韵融园艺咏卿聪澜纯毓悦昭冰爽琬茗羽希宁欣飘育滢馥筠柔竹霭凝晓欢霄枫芸菲寒伊亚宜可姬舒影荔枝思丽浩然宇轩博文子涵梓睿";
        private const string TextChars = "的一是在不了有和人这中大为上个国我以要他时来用们生到作地于出就分对成会可主发年动同工也能下过子说产种面而方后多定行学法所民得经十三之进着等部度家电力里如水化高自二理起小物现实加量都两体制机当使点从业本去把性好应开它合还因由其些然前外天政四日那社义事平形相全表间样与关各重新线内数正心反你明看原又么利比或但质气第向道命此变条只没结解问意建月公无系军很情者最立代想已通并提直题党程展五果料象员革位入常文总次品式活设及管特件长求老头基资边流路级少图山统接知较将组见计别她手角期根论运农指几九区强放决西被干做必战先回则任取据处队南给色光门即保治北造百规热领七海口东导器压志世金增争济阶油思术极交受联什认六共权收证改清己美再采转更单风切打白教速花带安场身车例真务具万每目至达走积示议声报斗完类八离华名确才科张信马节话米整空元况今集温传土许步群广石记需段研界拉林律叫且究观越织装影算低持音众书布复容儿须际商非验连断深难近矿千周委素技备半办青省列习响约支般史感劳便团往酸历市克何除消构府称太准精值号率族维划选标写存候毛亲快效斯院查江型眼王按格养易置派层片始却专状育厂京识适属圆包火住调满县局照参红细引听该铁价严";

        /// <summary>
        /// 从页面 payload 读取参数；缺少的项用默认值，条数限制在 1–MaxCount。
        /// </summary>
        public static RandomContentOptions ParseOptions(JToken payload)
        {
            var options = new RandomContentOptions();
            // A missing or non-object payload yields all defaults.
            if (payload == null || payload.Type != JTokenType.Object)
            {
                return options;
            }

            options.Type = payload.Value<string>("type") ?? options.Type;
            // Missing keys keep their defaults. A count of 0 becomes 1, and 50000 becomes
            // MaxCount.
            options.Count = Math.Max(1, Math.Min(MaxCount, payload.Value<int?>("count") ?? options.Count));
            options.Min = payload.Value<double?>("min") ?? options.Min;
            options.Max = payload.Value<double?>("max") ?? options.Max;
            options.Decimals = Math.Max(0, Math.Min(10, payload.Value<int?>("decimals") ?? options.Decimals));
            options.DateFrom = ReadDate(payload["dateFrom"], options.DateFrom);
            options.DateTo = ReadDate(payload["dateTo"], options.DateTo);
            options.DateFormat = payload.Value<string>("dateFormat") ?? options.DateFormat;
            options.TextLength = Math.Max(1, Math.Min(200, payload.Value<int?>("textLength") ?? options.TextLength));
            options.Separator = payload.Value<string>("separator") ?? options.Separator;
            // Unique is false when the key is absent.
            options.Unique = payload.Value<bool?>("unique") ?? false;

            // Reversed bounds are swapped rather than rejected, so min 100 and max 1 become
            // 1..100.
            if (options.Min > options.Max)
            {
                double swap = options.Min;
                options.Min = options.Max;
                options.Max = swap;
            }
            if (options.DateFrom > options.DateTo)
            {
                DateTime swap = options.DateFrom;
                options.DateFrom = options.DateTo;
                options.DateTo = swap;
            }
            return options;
        }

        /// <summary>按参数生成全部条目。</summary>
        public static RandomContentResult Generate(RandomContentOptions options)
        {
            // Null options build zero entries.
            return Build(options, options?.Count ?? 0);
        }

        /// <summary>预览：最多生成 maxLines 条，说明中给出将要生成的总条数。</summary>
        public static RandomContentResult Preview(RandomContentOptions options, int maxLines)
        {
            // At least one line is requested even when maxLines is 0 or less, but never more than
            // the full count. Count 500 with maxLines 20 builds 20 lines, and the message still
            // reports 500.
            var result = Build(options, Math.Min(options?.Count ?? 0, Math.Max(1, maxLines)));
            result.Message = $"预览 {result.Count} 条，共将生成 {options?.Count ?? 0} 条。";
            return result;
        }

        /// <summary>按分隔方式把各条连成要插入的文字。</summary>
        public static string JoinLines(IEnumerable<string> lines, RandomContentOptions options)
        {
            string separator;
            // "comma" uses a full-width comma. "newline", null options and unknown values all use
            // "\r", the Word paragraph break, so each entry becomes its own paragraph.
            switch (options?.Separator)
            {
                case "comma": separator = "，"; break;
                case "space": separator = " "; break;
                case "tab": separator = "\t"; break;
                default: separator = "\r"; break;
            }
            return string.Join(separator, lines ?? Enumerable.Empty<string>());
        }

        /// <summary>为 cellCount 个表格单元格各生成一个值（按单元格顺序）。</summary>
        public static List<string> GenerateTableCellValues(RandomContentOptions options, int cellCount)
        {
            // A negative count becomes 0, which gives an empty list.
            return Build(options, Math.Max(0, cellCount)).Lines;
        }

        private static RandomContentResult Build(RandomContentOptions options, int count)
        {
            options = options ?? new RandomContentOptions();
            var lines = new List<string>(count);
            var seen = new HashSet<string>();
            int attempts = 0;
            // The attempt cap stops Unique runs that can never reach the count. Example: Unique
            // integers 1..5 with count 10 draw at most 300 times and end with 5 lines. Without
            // Unique every attempt adds a line, so the cap is never reached.
            while (lines.Count < count && attempts < count * 20 + 100)
            {
                attempts++;
                string value = NextValue(options);
                if (options.Unique && !seen.Add(value))
                {
                    continue;
                }
                lines.Add(value);
            }

            return new RandomContentResult
            {
                Lines = lines,
                Count = lines.Count,
                Message = lines.Count < count
                    ? $"已生成 {lines.Count} 条不重复的随机内容（可取的不同值不足 {count} 条）。"
                    : $"已生成 {lines.Count} 条随机内容。"
            };
        }

        private static string NextValue(RandomContentOptions options)
        {
            lock (RngGate)
            {
                // An unknown or missing Type falls through to the integer branch under default.
                switch (options.Type)
                {
                    case "decimal":
                        // Uniform over [Min, Max). Rounding away from zero and then fixed
                        // formatting gives exactly Decimals places with a dot, so 50.125 with 2
                        // places gives "50.13".
                        double d = options.Min + Rng.NextDouble() * (options.Max - options.Min);
                        return Math.Round(d, options.Decimals, MidpointRounding.AwayFromZero).ToString("F" + options.Decimals, CultureInfo.InvariantCulture);
                    case "date":
                        // The day span is inclusive: from the 1st to the 3rd of a month gives days
                        // = 2 and offsets 0, 1 or 2. Time-of-day parts are dropped.
                        int days = (int)(options.DateTo.Date - options.DateFrom.Date).TotalDays;
                        return options.DateFrom.Date.AddDays(Rng.Next(0, days + 1)).ToString(options.DateFormat, CultureInfo.InvariantCulture);
                    case "name":
                        // A surname plus one given character, with a second given character added
                        // two times in three, because Rng.Next(3) is 0 one time in three.
                        return Surnames[Rng.Next(Surnames.Length)].ToString()
                            + GivenChars[Rng.Next(GivenChars.Length)]
                            + (Rng.Next(3) == 0 ? string.Empty : GivenChars[Rng.Next(GivenChars.Length)].ToString());
                    case "phone":
                        // Eleven digits: "1", a second digit from the listed seven, then nine
                        // random digits.
                        return "1" + "3456789"[Rng.Next(7)] + Digits(9);
                    case "idcard":
                        return RandomIdCard();
                    case "email":
                        // The local part has 5–9 lowercase letters, because the upper bound of
                        // Next is exclusive.
                        return Letters(Rng.Next(5, 10)) + "@example.com";
                    case "text":
                        var sb = new StringBuilder(options.TextLength);
                        for (int i = 0; i < options.TextLength; i++)
                        {
                            sb.Append(TextChars[Rng.Next(TextChars.Length)]);
                        }
                        return sb.ToString();
                    default:
                        // The bounds are narrowed to whole numbers. If no integer lies between
                        // them, as with Min 1.2 and Max 1.8 (giving 2 and 1), max is raised to min
                        // and the result is always 2.
                        long min = (long)Math.Ceiling(options.Min);
                        long max = (long)Math.Floor(options.Max);
                        if (max < min) max = min;
                        // Scaling by max - min + 1 and truncating makes both ends reachable, so
                        // 1..100 yields 100 equally likely values.
                        return (min + (long)(Rng.NextDouble() * (max - min + 1))).ToString(CultureInfo.InvariantCulture);
                }
            }
        }

        /// <summary>18 位身份证号：地区码、出生日期、顺序码与按国家标准计算的校验位。</summary>
        private static string RandomIdCard()
        {
            // The sum falls in 110000–659999, so it always has six digits.
            string area = (110000 + Rng.Next(0, 550000)).ToString(CultureInfo.InvariantCulture).Substring(0, 6);
            // Birth dates are spread over 365 × 55 days from the fixed start date.
            DateTime birth = new DateTime(1950, 1, 1).AddDays(Rng.Next(0, 365 * 55));
            // 6 area digits + 8 date digits + 3 sequence digits make the 17 digits the checksum
            // loop reads.
            string body = area + birth.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + Digits(3);
            int[] weights = { 7, 9, 10, 5, 8, 4, 2, 1, 6, 3, 7, 9, 10, 5, 8, 4, 2 };
            int sum = 0;
            for (int i = 0; i < 17; i++)
            {
                sum += (body[i] - '0') * weights[i];
            }
            // The remainder of the weighted sum indexes the check-character string: remainder 0
            // gives '1' and remainder 2 gives 'X'.
            return body + "10X98765432"[sum % 11];
        }

        /// <summary>
        /// Uses Rng directly and relies on the caller already holding RngGate.
        /// </summary>
        private static string Digits(int length)
        {
            var sb = new StringBuilder(length);
            for (int i = 0; i < length; i++)
            {
                sb.Append((char)('0' + Rng.Next(10)));
            }
            return sb.ToString();
        }

        private static string Letters(int length)
        {
            var sb = new StringBuilder(length);
            for (int i = 0; i < length; i++)
            {
                sb.Append((char)('a' + Rng.Next(26)));
            }
            return sb.ToString();
        }

        private static DateTime ReadDate(JToken token, DateTime fallback)
        {
            if (token == null || token.Type == JTokenType.Null)
            {
                return fallback;
            }
            // Unparsable text keeps the fallback instead of throwing.
            return DateTime.TryParse(token.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime value) ? value : fallback;
        }
    }
}
