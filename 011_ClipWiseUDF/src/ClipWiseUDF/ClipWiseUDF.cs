/*
 * Supplies Excel worksheet functions, registered through Excel-DNA attributes, for expression
 * evaluation, text extraction and joining, set operations on ranges, trimmed means, lunar dates,
 * random test data and lookups of engineering constants and quota records. Most functions take raw
 * Excel values (double, string, bool, ExcelEmpty, ExcelMissing, ExcelError or object[,] arrays)
 * and pass them through shared private helpers such as EnumerateCells, IsBlank, ParseBoolOrDefault
 * and ToValueList. They return a scalar, a vertical n×1 spill array or an ExcelError, and many
 * catch exceptions to return #VALUE!. The quota lookup fills two static dictionaries from a remote
 * service on first use, under one shared lock, and later calls read those dictionaries. Errors
 * from the random-data and quota paths go to a daily log file whose folder is resolved once, on
 * the first write.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Threading;
using System.Text.RegularExpressions;
using System.Globalization;
using ExcelDna.Integration;
using ClipWiseUDF.NewUDFComponent;
using Miravik.License;
using Miravik.Common;
using FormatterHelper = ClipWiseUDF.NewUDFComponent.FormatterHelper;
using Newtonsoft.Json.Linq;

namespace ClipWiseUDF
{
    /// <summary>
    /// Every member is static, and Excel-DNA registers each public static method that carries an
    /// ExcelFunction attribute as a worksheet function under the attribute's Name. The static
    /// constructor and the static caches below are therefore shared by every formula in the Excel
    /// process.
    /// </summary>
    public class ClipWiseUDF
    {
        /// <summary>
        /// UDF 日志初始化成功标志，防止重复初始化日志路径。
        /// UDF log initialization success flag to prevent repeated log path setup.
        /// </summary>
        private static bool _udfLogPathInitialized;

        /// <summary>
        /// UDF 当前有效日志目录路径。
        /// Current effective UDF log directory path.
        /// </summary>
        private static string _udfLogDirectory;

        /// <summary>
        /// UDF 日志文件写入同步锁，避免并发重算场景发生写入冲突。
        /// UDF log write synchronization lock to avoid race conditions during recalculation.
        /// </summary>
        private static readonly object _udfLogLock = new object();

        /// <summary>
        /// Only 计算 uses this field, and it reassigns it from ExcelDnaUtil.Application on every call
        /// before calling Evaluate; no other member of this class reads it.
        /// </summary>
        public static Microsoft.Office.Interop.Excel.Application xlApp;

        /// <summary>
        /// Maps a quota code to one "name&amp;unit&amp;rate" string built by
        /// EnsureSelectCacheLoaded. 公路定额Core splits the string on '&amp;', so 查询类型 0, 1 and 2 pick
        /// the segment at that index. No field may contain '&amp;', or the segments shift.
        /// </summary>
        public static Dictionary<string, string> dicSelect = new Dictionary<string, string>();
        /// <summary>
        /// The key is the quota code and the material ID joined with no separator, and the value is
        /// the wastage text. Different pairs can therefore produce the same key: "101"+"01001" and
        /// "1010"+"1001" are the same string, and only the first row loaded is kept.
        /// </summary>
        public static Dictionary<string, string> dicFeoLv = new Dictionary<string, string>();
        /// <summary>
        /// Both cache loaders share this one lock, so only one of the two remote loads runs at a
        /// time. Each loader checks Count before taking the lock and checks it again after.
        /// </summary>
        private static readonly object _deCacheLock = new object();

        /// <summary>
        /// 初始化 UDF 组件。
        /// Initialize UDF components.
        /// </summary>
        static ClipWiseUDF()
        {
            // Runs once per AppDomain, before any static member of the class is first used.
            // Whatever UdfAssemblyLoader.Register sets up is therefore in place before any
            // worksheet function body runs.
            UdfAssemblyLoader.Register();
        }

        /// <summary>
        /// 初始化 UDF 日志路径，按“XLL 所在目录优先，后备 AppData”策略。
        /// Initialize UDF log directory with XLL-directory-first, AppData fallback strategy.
        /// </summary>
        private static void EnsureUdfLogPath()
        {
            // This fast path is never taken before the first write. The finally block below sets
            // the flag whether or not the XLL lookup succeeded, so the folder is decided exactly
            // once and is not re-evaluated if the add-in is later loaded from another location.
            if (_udfLogPathInitialized)
            {
                return;
            }

            // Any exception while reading ExcelDnaUtil.XllPath leaves _udfLogDirectory null. The
            // finally block then picks the fallback folder.
            try
            {
                // 主策略：优先使用 XLL 所在目录
                // Primary strategy: prioritize the directory of the XLL.
                var xllPath = ExcelDnaUtil.XllPath;
                if (!string.IsNullOrWhiteSpace(xllPath))
                {
                    var hostDirectory = Path.GetDirectoryName(xllPath);
                    if (!string.IsNullOrWhiteSpace(hostDirectory))
                    {
                        // For an add-in loaded as <folder>\name.xll, logs go to <folder>\Logs. The
                        // folder is only combined here; it is created later, in WriteUdfLog.
                        _udfLogDirectory = Path.Combine(hostDirectory, "Logs");
                    }
                }
            }
            catch
            {
                // 初始化阶段吞掉异常，交由兜底分支处理。
                // Swallow init exceptions and let fallback handle path setup.
            }
            finally
            {
                // Finally runs on success and on failure alike. The application-data fallback is
                // used only when neither the XLL path nor its directory produced a non-blank
                // value.
                if (string.IsNullOrWhiteSpace(_udfLogDirectory))
                {
                    _udfLogDirectory = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Miravik"), "Logs");
                }

                // The flag is set last, after a non-blank directory is guaranteed, so WriteUdfLog
                // never sees the flag true together with an empty directory from this method.
                _udfLogPathInitialized = true;
            }
        }

        /// <summary>
        /// 写入 UDF 专用日志文件。
        /// Write message to dedicated UDF log file.
        /// </summary>
        /// <param name="message">日志内容 / Log message.</param>
        private static void WriteUdfLog(string message)
        {
            try
            {
                // The first log write of the process resolves the folder. Later writes reuse the
                // cached _udfLogDirectory.
                EnsureUdfLogPath();

                var logDirectory = _udfLogDirectory;
                if (string.IsNullOrWhiteSpace(logDirectory))
                {
                    return;
                }

                // CreateDirectory does nothing when the folder already exists. Calling it on every
                // write recreates the folder if it was deleted while Excel was running.
                Directory.CreateDirectory(logDirectory);
                // The file name carries the local date, so entries roll over to a new file each
                // day. For example, every write on one day lands in UdfLog_yyyyMMdd.txt for that
                // day.
                var logFilePath = Path.Combine(logDirectory, $"UdfLog_{DateTime.Now:yyyyMMdd}.txt");
                // Each entry gets a millisecond timestamp and the managed thread ID. This
                // separates interleaved entries when Excel recalculates thread-safe functions on
                // several threads.
                var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [Thread {Thread.CurrentThread.ManagedThreadId}] {message}{Environment.NewLine}";

                // The lock serialises appends from threads in this process only. A second Excel
                // process writing to the same folder is not covered by it.
                lock (_udfLogLock)
                {
                    // AppendAllText opens, appends and closes the file on every call, so no handle
                    // stays open between log entries.
                    File.AppendAllText(logFilePath, line, Encoding.UTF8);
                }
            }
            catch
            {
                // 日志失败不能影响业务流程，避免在异常链中再次抛错。
                // Logging failure must not break business flow; avoid throwing inside exception chain.
            }
        }

        /// <summary>
        /// 根据调用上下文选择日志通道。UDF 调用写入 UdfLog；非 UDF 调用写入统一 LogHelper。
        /// Route log channel by call context. UDF calls go to UdfLog, non-UDF calls go to unified LogHelper.
        /// </summary>
        /// <param name="message">错误信息 / Error message.</param>
        /// <param name="isUdfCall">是否 UDF 调用上下文 / Whether the call is in UDF context.</param>
        private static void LogErrorByContext(string message, bool isUdfCall)
        {
            // Callers pass true from worksheet-function paths (the random-data and quota
            // wrappers), so those errors stay in the dedicated daily file instead of the shared
            // LogHelper channel.
            if (isUdfCall)
            {
                WriteUdfLog($"[Error] {message}");
            }
            else
            {
                try
                {
                    // Any exception from LogHelper.Error is swallowed, so a logging problem never
                    // reaches the function that reported the error.
                    LogHelper.Error(message);
                }
                catch
                {
                    // 统一日志若被占用锁定，吞掉异常避免影响主流程
                }
            }
        }

        /// <summary>
        /// 将文本表达式的结果进行计算，计算前会去除文本中的所有空格。
        /// 已处理中英文混输，例如：3＋5×2  可以得到结果。
        /// 数学常数值：π（圆周率）
        /// 例如 π×10^2
        /// 千分号 ‰ 按 /1000 处理，例如："100-10‰"
        /// 除号可写作 ÷ 或 ／，方括号、花括号、【】统一转为圆括号。
        /// Calculate the result of the text expression. All spaces are removed first.
        /// Processed Chinese-English mixed input, for example: 3＋5×2 can get the result.
        /// Mathematical constant value: π (pi)
        /// For example, π×10^2
        /// The per-mille sign ‰ is treated as /1000.
        /// </summary>
        /// 
        /// <param name="CalculationExpression">要计算的数学表达式，支持中英文符号混输。例如：3＋5×2、10÷2＋π、100－20‰</param>
        /// <returns>返回计算后的数值结果（Double 类型）；Excel 算不出时返回其错误值（如 #DIV/0!）</returns>
        [ExcelFunction(Name = "计算", Description = "将文本表达式的结果进行计算，支持中英文符号自动转换，例如：\"3＋5×2\"、\"10÷2＋π\"、\"100－20‰\"。", Category = "大眼夹", HelpTopic = "https://help.example/udf/yaybl224pev2wki9")]
        public static object 计算([ExcelArgument(Description = "要计算的数学表达式，支持中英文符号混输。例如：3＋5×2、10÷2＋π、100－20‰", Name = "公式表达式")] string CalculationExpression)
        {
            // Rewrites the user's text into a formula Excel understands and lets
            // Application.Evaluate compute it. For example, "3＋5×2" becomes "3+5*2" and returns
            // 13. A null argument throws on the first Replace.
            String fx = String.Empty;
            // 去除空格
            fx = CalculationExpression.Replace(" ", "");

            // 替换中文符号为英文符号
            fx = fx.Replace("＋", "+"); // 加
            fx = fx.Replace("－", "-"); // 减
            fx = fx.Replace("×", "*"); // 乘
            // Every upper- or lower-case X becomes multiplication, including an X that is part of
            // a word or function name in the expression.
            fx = fx.Replace("X", "*");
            fx = fx.Replace("x", "*");
            fx = fx.Replace("÷", "/"); // 除
            fx = fx.Replace("／", "/"); // 除

            // 替换常数符号
            fx = fx.Replace("π", "PI()");

            // 替换括号
            fx = fx.Replace("[", "(");
            fx = fx.Replace("]", ")");
            fx = fx.Replace("{", "(");
            fx = fx.Replace("}", ")");
            // Bracket styles are unified so nested input such as "【2+3】×4" becomes "(2+3)*4",
            // which evaluates to 20.
            fx = fx.Replace("【", "(");
            fx = fx.Replace("】", ")");

            // 替换千分数 ‰ 
            fx = fx.Replace("‰", "/1000");
            // The Application object comes from Excel-DNA on every call. Evaluate works through
            // COM, so it depends on the host Excel instance rather than on .NET arithmetic.
            xlApp = (Microsoft.Office.Interop.Excel.Application)ExcelDnaUtil.Application;
            // Evaluate gives an Excel error as its int code (#DIV/0! is -2146826281, low word 2007);
            // it is returned as that error value, not converted to a number.
            dynamic value = xlApp.Evaluate(fx);
            if (value is int code) return (ExcelError)((code & 0xFFFF) - 2000);
            // Any result that is neither an int error code nor a number, such as text from a
            // string expression, makes this dynamic cast throw instead of returning a value.
            return (double)value;
        }

        /// <summary>
        /// 将中文汉字转换为拼音全拼（小写、无声调）。
        /// 适合批量工程表格、数据导出、标书命名等场景。
        /// Convert Chinese characters into lowercase pinyin (no tone).
        /// Suitable for batch project tables, data export, bid naming, etc.
        /// </summary>
        /// <param name="content">需要转换为拼音的中文字符串</param>
        /// <returns>返回转换后的拼音字符串（全拼、小写）</returns>
        [ExcelFunction(Name = "拼音", Description = "将中文汉字转换为拼音全拼（小写、无声调），适合批量工程表格、数据导出等场景。", Category = "大眼夹", HelpTopic = "https://help.example/udf/mhgmoklfugp11469")]
        public static string 拼音([ExcelArgument(Description = "要转换为拼音的中文字符串，可以是姓名、地名、句子等。", Name = "中文内容")] string content)
        {
            // All of the conversion is done by PinYinHelper.CNToPinyin, with a fresh helper
            // created on every call. This method adds no caching or validation of its own.
            string pinyin = string.Empty;
            PinYinHelper pinyHelper = new PinYinHelper();
            pinyin = pinyHelper.CNToPinyin(Convert.ToString(content));
            return pinyin;
        }


        /// <summary>
        /// 把数值转换成英文字符
        /// Converts numeric values ​​to English characters
        /// </summary>
        /// <param name="content">需要转化的数值</param>
        /// <returns>返回英文字符串转化金额结果</returns>
        [ExcelFunction(Name = "数值转英文", Description = "将数值转换为英文！(不带单位)", Category = "大眼夹")]
        public static string 数值转英文(string content)
        {
            string money = string.Empty;
            // Input that FormatterHelper.IsNumeric rejects returns an empty string rather than an
            // Excel error, so a bad cell shows blank.
            if (FormatterHelper.IsNumeric(content))
            {
                money = RMBHelper.GetEnString(Convert.ToString(content));
            }

            return money;
        }

        /// <summary>
        /// 把数值转换成大写字符
        /// Converts numeric values ​​to uppercase characters
        /// </summary>
        /// <param name="content">需要转化的数值</param>
        /// <returns>返回中文大写数值转化结果</returns>
        [ExcelFunction(Name = "数值转大写", Description = "将数值转换为大写！不带单位！", Category = "大眼夹")]
        public static string 数值转大写(string content)
        {
            string money = string.Empty;
            // Same gate as 数值转英文: only text accepted by FormatterHelper.IsNumeric reaches
            // RMBHelper.GetCnString, and anything else returns "".
            if (FormatterHelper.IsNumeric(content))
            {
                money = RMBHelper.GetCnString(Convert.ToString(content));
            }

            return money;
        }

        /// <summary>
        /// 从字符串中提取数字、中文字符、英文字符
        /// Extract numbers, Chinese characters, English characters from the string
        /// </summary>
        /// <param name="content">需要提取的字符串</param>
        /// <param name="pickup_type">0提取数字，1提取英文字母,2提取汉字</param>
        /// <returns></returns>
        [ExcelFunction(Name = "提取字符", Description = "提取文本中的特定字符，如提取数字、汉字、英文字母等内容！", Category = "大眼夹", HelpTopic = "https://help.example/udf/yp7cnikw36yvelld")]
        public static string 提取字符([ExcelArgument(Description = "要处理的文本内容，可以包含数字、字母、汉字等。", Name = "文本内容")] string content, [ExcelArgument(Description = "提取类型，0=数字，1=字母，2=汉字，此参数可以不输入，默认值为0=数字。", Name = "提取类型，0=数字，1=字母，2=汉字")] object pickup_type = null)
        {
            // Scans the text once and sorts each character into one of three buckets (ASCII
            // digits, ASCII letters, CJK ideographs), then returns only the bucket chosen by
            // pickup_type. Characters in none of the buckets, such as punctuation, spaces and
            // full-width digits, are dropped.
            string s_result = string.Empty;
            #region 参数校验
            string snumbers = string.Empty;
            string sletters = string.Empty;
            string s_hz = string.Empty;
            int i_pickup_type;
            // Omitted and null arguments mean digits. Excel hands a number cell over as a double,
            // so 1 becomes "1" and parses to 1, while 2.5 becomes "2.5", fails int parsing and
            // falls back to 0.
            if (pickup_type == null || pickup_type is ExcelMissing)
                i_pickup_type = 0;
            else
            {
                if (int.TryParse(pickup_type.ToString(), out int tresult))
                    i_pickup_type = tresult;
                else
                    i_pickup_type = 0;
            }
            #endregion



            // A type outside 0–2 skips the scan entirely, and the switch below then reaches its
            // default, so the function returns "".
            if (i_pickup_type >= 0 && i_pickup_type <= 2)
            {
                string sChar = string.Empty;
                for (int i = 0; i < content.Length; ++i)
                {
                    sChar = content.Substring(i, 1);
                    Regex regexNumber = new Regex("^[0-9]+$");
                    Regex regezLetters = new Regex("^[A-Za-z]+$");
                    // The class runs from 一 (U+4E00) to U+9FA5, the basic CJK Unified Ideographs
                    // block. Rarer extension characters do not match.
                    Regex regexword = new Regex(@"^[一-\u9fa5]+$");

                    // The three tests are exclusive and checked in order, so each character lands
                    // in at most one bucket. For example, "A1中b2" gives digits "12", letters "Ab"
                    // and Chinese "中".
                    if (regexNumber.IsMatch(sChar))
                        snumbers += sChar;
                    else if (regezLetters.IsMatch(sChar))
                        sletters += sChar;
                    else if (regexword.IsMatch(sChar))
                        s_hz += sChar;
                }
            }
            switch (i_pickup_type)
            {
                case 0:
                    s_result = snumbers;
                    break;
                case 1:
                    s_result = sletters;
                    break;
                case 2:
                    s_result = s_hz;
                    break;
                default:
                    break;
            }

            return s_result;

        }

        /// <summary>
        /// 字母转数字（Letter to Number）  
        /// 将字母组合（如A、AB、ZZ等）转换为对应的数字序数。  
        /// 常用于Excel列号转换，比如：A=1，B=2，...，Z=26，AA=27，AB=28。 
        /// 使用示例：  
        /// =字母转数字("A")   ➜ 1  
        /// =字母转数字("Z")   ➜ 26  
        /// =字母转数字("AA")  ➜ 27  
        /// =字母转数字("BC")  ➜ 55  
        /// </summary>
        /// <param name="content">要转换的字母内容，可以是单个字母或多个字母（如A、AB、ZZ等）</param>
        /// <returns>返回字母对应的数字序数(Double)</returns>
        [ExcelFunction(Name = "字母转数字", Description = "返回字母代表的数字序数，如A或a为1，B为2，支持多字母组合。", Category = "大眼夹", HelpTopic = "https://help.example/udf/dn9khwvx8qp4qgti")]
        public static double 字母转数字([ExcelArgument(Description = "要转换的字母内容，可以是单个字母或多个字母（如A、AB、ZZ等）。", Name = "要转换的字母内容，可以是单个字母或多个字母（如A、AB、ZZ等）")] string content)
        {
            // Null or empty input gives 0 rather than an error, so an empty cell reads as 0.
            if (string.IsNullOrEmpty(content))
                return 0;

            int sum = 0;
            int len = content.Length;
            // Reads the letters as base-26 digits from right to left, where A..Z map to 1..26 and
            // there is no zero digit.
            int multiplier = 1; // 最后一个字符权重是1，向前依次*26

            for (int i = len - 1; i >= 0; i--)
            {
                // Case is ignored because each character is upper-cased before the range test, so
                // "ab" and "AB" both give 28.
                char c = char.ToUpper(content[i]);
                // A single non-letter anywhere makes the whole result 0. For example, "A1" and "A
                // B" both return 0 rather than a partial value.
                if (c < 'A' || c > 'Z')
                    return 0;

                int val = c - 'A' + 1;
                sum += val * multiplier;
                // Trace for "BC": C contributes 3×1, the multiplier becomes 26, then B contributes
                // 2×26=52, so the sum is 55. With seven or more letters the int arithmetic can
                // pass int.MaxValue and wrap silently.
                multiplier *= 26;
            }

            return sum;
        }


        /// <summary>
        /// 基础按坐标插值函数，根据目标 X 值在已知的 X/Y 数据序列中做线性插值，推算对应的 Y 值。
        /// 使用示例：  
        /// =内插(4, A1:A5, B1:B5)  
        /// 表示在 A 列的 X 序列中找到包含 4 的区间，并按 B 列对应的 Y 值线性插值。
        /// </summary>
        /// 
        /// <param name="目标数值">你要查找的 X 值，比如 3.5 或 120。</param>
        /// <param name="参数序列X">已知的 X 数据序列，可为单行/单列区域或数组，须单调。</param>
        /// <param name="参数序列Y">与 X 对应的 Y 数据序列，形状与 X 一致。</param>
        /// <returns>返回插值计算后的数值(Double)。</returns>
        /// 
        /// <remarks>
        /// 说明：
        /// • 这是“按坐标插值”，参照 *值* 来算（而不是按名次估算）。  
        /// • 若出现重复坐标或非递增序列，会自动归一化并按升序处理。
        /// • 目标值超出 X 范围或数据不足时返回 #VALUE!。
        /// </remarks>
        [ExcelFunction(Name = "内插", Description = "根据输入数值，在一组已知数据点中进行线性插值，推算中间值。", HelpTopic = "https://help.example/udf/laply5906wwl420b", Category = "大眼夹")]
        public static object 内插(
    [ExcelArgument(Name = "目标数值", Description = "你要查找的 X 值，比如 3.5 或 120。")] double 目标数值,
    [ExcelArgument(Name = "参数序列X", Description = "已知的 X 数据序列，可为单行/单列区域或数组，须单调。")] object 参数序列X,
    [ExcelArgument(Name = "参数序列Y", Description = "与 X 对应的 Y 数据序列，形状与 X 一致。")] object 参数序列Y)
        {
            // The pipeline is: read both vectors, drop non-finite pairs, sort ascending by X if
            // needed, merge duplicate X values, check the range, find the bracketing interval by
            // binary search and interpolate linearly inside it.
            var xs = new List<double>();
            var ys = new List<double>();

            // Both arguments must yield at least one number, otherwise the result is #VALUE!
            // before any pairing happens.
            if (!TryReadVector(参数序列X, out xs) || !TryReadVector(参数序列Y, out ys))
                return ExcelError.ExcelErrorValue;

            // Counts are compared after each vector has dropped its own non-numeric cells, so
            // pairs are formed by position among the numbers kept in each vector. Fewer than two
            // points cannot define a line.
            if (xs.Count != ys.Count || xs.Count < 2)
                return ExcelError.ExcelErrorValue;

            // 清洗非法值
            var cxs = new List<double>(xs.Count);
            var cys = new List<double>(ys.Count);
            for (int i = 0; i < xs.Count; i++)
            {
                var x = xs[i];
                var y = ys[i];
                if (double.IsNaN(x) || double.IsInfinity(x) || double.IsNaN(y) || double.IsInfinity(y))
                    continue;
                cxs.Add(x);
                cys.Add(y);
            }
            xs = cxs; ys = cys;
            if (xs.Count < 2) return ExcelError.ExcelErrorValue;

            // 判断单调性（可能递增，也可能递减）
            bool isNonDecreasing = xs[0] <= xs[xs.Count - 1];
            bool isMonotonic = true;
            for (int i = 1; i < xs.Count; i++)
            {
                if (isNonDecreasing)
                {
                    if (xs[i] < xs[i - 1]) { isMonotonic = false; break; }
                }
                else
                {
                    if (xs[i] > xs[i - 1]) { isMonotonic = false; break; }
                }
            }

            // Any series that is not already ascending is sorted, including a cleanly descending
            // one. For example, X {3,2,1} with Y {30,20,10} becomes X {1,2,3} with Y {10,20,30},
            // because the same index permutation is applied to both lists.
            if (!isMonotonic || !isNonDecreasing)
            {
                // 注意：排序必须和 ys 同步！
                int[] idx = Enumerable.Range(0, xs.Count).ToArray();
                Array.Sort(idx, (a, b) => xs[a].CompareTo(xs[b]));
                var sortedX = new List<double>(xs.Count);
                var sortedY = new List<double>(ys.Count);
                for (int i = 0; i < idx.Length; i++)
                {
                    int k = idx[i];
                    sortedX.Add(xs[k]);
                    sortedY.Add(ys[k]);
                }
                xs = sortedX; ys = sortedY;
                isNonDecreasing = true;
            }

            // 归一化重复坐标（可选但稳健）
            var uniX = new List<double>(xs.Count);
            var uniY = new List<double>(ys.Count);
            uniX.Add(xs[0]); uniY.Add(ys[0]);
            for (int i = 1; i < xs.Count; i++)
            {
                // X values closer than 1e-12 count as one point, and the Y of the later one
                // replaces the stored Y. For example, X {1,1,2} with Y {5,7,9} becomes X {1,2}
                // with Y {7,9}.
                if (Math.Abs(xs[i] - uniX[uniX.Count - 1]) < 1e-12)
                {
                    // 重复坐标：用后出现的 y 覆盖最近一个
                    uniY[uniY.Count - 1] = ys[i];
                }
                else
                {
                    uniX.Add(xs[i]);
                    uniY.Add(ys[i]);
                }
            }
            xs = uniX; ys = uniY;
            // Merging can collapse all points into one, for example X {4,4,4}, which leaves
            // nothing to interpolate between.
            if (xs.Count < 2) return ExcelError.ExcelErrorValue;

            double min = xs[0];
            double max = xs[xs.Count - 1];
            // Extrapolation is refused: a target below the smallest X or above the largest X gives
            // #VALUE!.
            if (目标数值 < min || 目标数值 > max) return ExcelError.ExcelErrorValue;
            // The endpoints are answered exactly, so the binary search below only handles targets
            // strictly inside the range.
            if (Math.Abs(目标数值 - min) < 1e-12) return ys[0];
            if (Math.Abs(目标数值 - max) < 1e-12) return ys[ys.Count - 1];

            // 二分查找区间（向下取整）
            int left = 0, right = xs.Count - 2;
            while (left <= right)
            {
                int mid = (left + right) >> 1;
                if (目标数值 < xs[mid]) right = mid - 1;
                else if (目标数值 > xs[mid + 1]) left = mid + 1;
                else { left = mid; break; }
            }
            // Clamping keeps i0+1 a valid index even if the loop ends without the break setting
            // left.
            int i0 = ClampInt(left, 0, xs.Count - 2);

            double x0 = xs[i0], x1 = xs[i0 + 1];
            double y0 = ys[i0], y1 = ys[i0 + 1];
            double dx = x1 - x0;
            // After merging at 1e-12, neighbouring X values cannot be this close. The check is a
            // last guard against dividing by a near-zero width.
            if (Math.Abs(dx) < 1e-15) return ExcelError.ExcelErrorValue;

            // Example: x0=4, x1=8, y0=40, y1=80 and target 5 give t = 0.25, so yHat = 40 + 40×0.25
            // = 50.
            double t = (目标数值 - x0) / dx;           // 插值系数
            double yHat = y0 + (y1 - y0) * t;              // 线性插值结果

            return yHat;
        }

        // —— 辅助：类型安全地读取输入为向量（支持 double/object[]/object[,]/double[]）——
        private static bool TryReadVector(object arg, out List<double> vec)
        {
            // Turns one Excel argument into a flat list of doubles and returns false when nothing
            // numeric was found. Text, booleans and error cells are skipped silently, so they
            // never shift into a numeric position of their own.
            vec = new List<double>();
            // A lone number yields a one-element vector. 内插 then rejects it through its Count < 2
            // check.
            if (arg == null) return false;

            // 单值
            if (arg is double d) { vec.Add(d); return true; }

            // 一维 object[]
            if (arg is object[] arr1)
            {
                foreach (var o in arr1)
                {
                    if (o == null || o == ExcelEmpty.Value || o == ExcelMissing.Value) continue;
                    if (o is double v) vec.Add(v);
                    // 文本/bool/error → 忽略
                }
                // An array with no numeric cells counts as a failed read, the same as an
                // unsupported type.
                return vec.Count > 0;
            }

            // 二维 object[,]：必须为 1×n 或 n×1
            if (arg is object[,] arr2)
            {
                int r = arr2.GetLength(0);
                int c = arr2.GetLength(1);
                // A block with more than one row and more than one column, such as A1:B3, is
                // rejected. Only single rows or single columns form a vector.
                if (r != 1 && c != 1) return false;

                if (r == 1)
                {
                    for (int j = 0; j < c; j++)
                    {
                        var o = arr2[0, j];
                        if (o == null || o == ExcelEmpty.Value || o == ExcelMissing.Value) continue;
                        if (o is double v) vec.Add(v);
                    }
                }
                else
                {
                    for (int i = 0; i < r; i++)
                    {
                        var o = arr2[i, 0];
                        if (o == null || o == ExcelEmpty.Value || o == ExcelMissing.Value) continue;
                        if (o is double v) vec.Add(v);
                    }
                }
                return vec.Count > 0;
            }

            // double[] 直接支持
            if (arg is double[] darr)
            {
                for (int i = 0; i < darr.Length; i++)
                {
                    double v = darr[i];
                    // Only this double[] path filters NaN and Infinity here. Values from the
                    // object paths are filtered later by 内插's cleaning loop.
                    if (double.IsNaN(v) || double.IsInfinity(v)) continue;
                    vec.Add(v);
                }
                return vec.Count > 0;
            }

            return false;
        }

        // —— 辅助：整数范围夹紧 ——
        private static int ClampInt(int value, int min, int max)
        {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }


        /// <summary>
        /// 把单元格区域里非空内容，按你给的分隔符依次拼接成一个字符串（自动跳过空白）。  
        /// 如果不填分隔符，则直接拼接，不加分隔符。  
        /// 使用示例：  
        /// =合并字符(A1:A5, "-") ➜ "值1-值2-值3"（仅非空项）  
        /// =合并字符(B2:F2, " / ") ➜ "值1 / 值2 / 值3 / ..."  
        /// </summary>
        /// <param name="range">要合并的单元格区域。空白与空文本将被忽略。</param>
        /// <param name="separator">用于连接各非空单元格之间的分隔符（可不填，默认不加分隔符）。</param>
        /// <returns>将非空值合并为单个文本字符串，顺序与选择区域一致；空白与空文本会被忽略。（Object 类型）</returns>
        [ExcelFunction(Name = "合并字符", Description = "将区域内非空单元格按给定分隔符顺序连接为一个文本（忽略空白），不填分隔符则分隔符为空。", Category = "大眼夹", HelpTopic = "https://help.example/udf/oqqzu4ytwsfcdqv7", IsVolatile = true, IsThreadSafe = true, IsExceptionSafe = true)]
        public static object 合并字符(
                    [ExcelArgument(Description = "要合并的单元格区域（可为不连续区域）。空白与空文本将被忽略。", Name = "单元格区域")] object range,
            [ExcelArgument(Description = "用于连接各非空单元格之间的分隔符（可不填，默认不加分隔符）。", Name = "分隔符")] object separator)
        {
            // IsVolatile makes Excel recalculate this formula on every recalculation, not only
            // when the referenced cells change.
            try
            {
                // 解析分隔符（缺省为空）
                string sep =
                    (separator == null || separator is ExcelMissing) ? string.Empty :
                    Convert.ToString(separator);

                // The StringBuilder and the first flag are captured by the AppendValue closure.
                // The separator is written before every value except the first, so no separator
                // appears at either end.
                var sb = new StringBuilder();
                bool first = true;

                Action<object> AppendValue = (object v) =>
                {
                    if (v == null || v is ExcelEmpty) return;
                    // An error cell is skipped instead of failing the whole result, so one #N/A in
                    // the range does not turn the joined text into an error.
                    if (v is ExcelError) return; // 跳过错误，避免整列报错

                    // Numbers are converted with the current culture, so 3.5 joins as "3.5" or
                    // "3,5" depending on the system's regional settings.
                    string s = Convert.ToString(v);
                    // Whitespace-only text is dropped, but a kept value retains its own leading
                    // and trailing spaces.
                    if (string.IsNullOrWhiteSpace(s)) return; // 忽略空白/空文本

                    if (!first) sb.Append(sep);
                    sb.Append(s);
                    first = false;
                };

                // 到这里 range 已经收到“处理后”的值（因为传参不再是 Reference）
                // 仍可能是 object[,] 或标量
                if (range == null || range is ExcelMissing)
                {
                    return string.Empty;
                }

                // Cells are visited row by row. For A1:B2 the order is A1, B1, A2, B2.
                if (range is object[,] arr)
                {
                    int rows = arr.GetLength(0);
                    int cols = arr.GetLength(1);
                    for (int i = 0; i < rows; i++)
                        for (int j = 0; j < cols; j++)
                            AppendValue(arr[i, j]);
                }
                else
                {
                    // A single cell arrives as a plain value, not as an array, and is appended on
                    // its own.
                    AppendValue(range);
                }

                return sb.ToString();
            }
            catch
            {
                // Any unexpected exception becomes #VALUE! rather than reaching Excel-DNA.
                return ExcelError.ExcelErrorValue;
            }
        }


        /// <summary>
        /// 返回去重后的清单（竖排动态数组）。  
        /// • 支持 1~3 个区域（区域1 必填，区域2/3 选填）。  
        /// • 排序选项：0（默认）为保序；1 为升序；-1 为降序。  
        /// 使用示例：  
        /// =唯一值(A1:A10)                    ➜ 直接去重  
        /// =唯一值(A1:A10,,,1)                ➜ 去重并升序输出  
        /// =唯一值(A1:A10,,,-1)               ➜ 去重并降序输出  
        /// =唯一值(A1:A10,,,0,TRUE)           ➜ 去重但保留空白  
        /// =唯一值(A1:A10,,,0,FALSE,FALSE)    ➜ 不区分大小写  
        /// </summary>
        /// 
        /// <param name="range1">区域或数组（必填）。</param>
        /// <param name="range2">区域或数组（可选）。</param>
        /// <param name="range3">区域或数组（可选）。</param>
        /// <param name="sortOption">排序：0=保序；1=升序；-1=降序（可选，默认0）。</param>
        /// <param name="includeBlank">包含空白：TRUE=包含；FALSE=忽略（默认FALSE）。</param>
        /// <param name="caseSensitive">区分大小写：TRUE=区分；FALSE=不区分（默认TRUE）。</param>
        /// <param name="keepSpaces">保留空格：TRUE=保留；FALSE=去除前后空格（默认FALSE）。</param>
        /// <returns>返回唯一值列表（Object 类型）</returns>
        [ExcelFunction(
    Name = "唯一值",
    Description = "从一个或多个区域中提取不重复值，返回竖向溢出的唯一清单；可选排序与大小写/空白处理。",
    Category = "大眼夹",
    HelpTopic = "https://help.example/udf/bygt51hno483gpw8",
    IsVolatile = false, IsThreadSafe = true, IsExceptionSafe = true)]
        public static object 唯一值(
            [ExcelArgument(Description = "区域或数组（必填）。", Name = "区域1")] object range1,
            [ExcelArgument(Description = "区域或数组（可选）。", Name = "区域2")] object range2,
            [ExcelArgument(Description = "区域或数组（可选）。", Name = "区域3")] object range3,
            [ExcelArgument(Description = "排序：0=保序；1=升序；-1=降序（可选，默认0）。", Name = "排序")] object sortOption,
            [ExcelArgument(Description = "包含空白：TRUE=包含；FALSE=忽略（默认FALSE）。", Name = "包含空白")] object includeBlank,
            [ExcelArgument(Description = "区分大小写：TRUE=区分；FALSE=不区分（默认TRUE）。", Name = "区分大小写")] object caseSensitive,
            [ExcelArgument(Description = "保留空格：TRUE=保留；FALSE=去除前后空格（默认FALSE）。", Name = "保留空格")] object keepSpaces)
        {
            // Options are parsed first, then every cell of the given ranges is visited in order.
            // Each value is normalised into an Item, and its first occurrence is kept through a
            // HashSet with a flag-aware comparer. The list is optionally sorted and returned as an
            // n×1 spill array.
            try
            {
                // 1) 解析选项
                int sortMode = ParseIntOrDefault(sortOption, 0);
                // The three flags go through ParseBoolOrDefault, so TRUE, 1, 是 and their opposites
                // all work. Text that cannot be read falls back to the default shown.
                bool includeBlankFlag = ParseBoolOrDefault(includeBlank, false);
                bool caseSensitiveFlag = ParseBoolOrDefault(caseSensitive, true);
                bool keepSpacesFlag = ParseBoolOrDefault(keepSpaces, false);

                // 2) 读入所有区域 -> 统一枚举为标量（Excel 会把范围自动降维）
                var ranges = new List<object>(3);
                // Omitted optional ranges arrive as ExcelMissing and are left out, so =唯一值(A1:A10)
                // processes one range only.
                if (!(range1 is ExcelMissing) && range1 != null) ranges.Add(range1);
                if (!(range2 is ExcelMissing) && range2 != null) ranges.Add(range2);
                if (!(range3 is ExcelMissing) && range3 != null) ranges.Add(range3);

                if (ranges.Count == 0) return EmptyResult();

                // 3) 收集与去重（保持出现顺序）
                var order = new List<Item>();
                // Item.From has already trimmed and upper-cased the text according to the same
                // flags. The comparer therefore sees normalised values, and that normalised text
                // is also what gets written to the output.
                var seen = new HashSet<Item>(new ItemComparer(caseSensitiveFlag, keepSpacesFlag));

                foreach (var r in ranges)
                {
                    EnumerateCells(r, (value) =>
                    {
                        // Error cells are neither counted nor returned.
                        if (value is ExcelError) return; // 跳过错误

                        // 空白判定
                        if (IsBlank(value, keepSpacesFlag))
                        {
                            // All blanks collapse into the single Item.Blank, so with includeBlank
                            // TRUE at most one empty entry appears, at the position of the first
                            // blank.
                            if (includeBlankFlag)
                            {
                                var blank = Item.Blank;
                                if (seen.Add(blank)) order.Add(blank);
                            }
                            return;
                        }

                        // With case sensitivity off, "abc" and "ABC" both become "ABC", so the
                        // output shows the upper-cased form. With keepSpaces off, " x " is listed
                        // as "x".
                        var item = Item.From(value, caseSensitiveFlag, keepSpacesFlag);
                        // HashSet.Add returns false for a value already seen, so only the first
                        // occurrence enters order and input order is kept for sortMode 0.
                        if (seen.Add(item)) order.Add(item);
                    });
                }

                // 4) 排序
                List<Item> output = order;
                // Any sortMode other than 1 or -1, such as 2, leaves the order of first appearance
                // unchanged.
                if (sortMode == 1)
                {
                    // 升序：空白 < 数字 < 文本 < 其他
                    output = new List<Item>(order);
                    // The sort works on a copy and groups by Kind first, so blanks come before
                    // numbers and numbers before text. Booleans are stored as the text
                    // "TRUE"/"FALSE" and sort among the text.
                    output.Sort(new ItemSortComparer(caseSensitiveFlag));
                }
                else if (sortMode == -1)
                {
                    // 降序：反转升序
                    output = new List<Item>(order);
                    output.Sort(new ItemSortComparer(caseSensitiveFlag));
                    // Descending order is the ascending list reversed, so text comes first and a
                    // blank entry moves to the end.
                    output.Reverse();
                }

                // 5) 输出为竖向数组
                if (output.Count == 0) return EmptyResult();

                // An n×1 array spills down one column in dynamic-array Excel. Numbers are returned
                // as doubles, so they stay numeric in the output cells.
                object[,] arr = new object[output.Count, 1];
                for (int i = 0; i < output.Count; i++)
                {
                    arr[i, 0] = output[i].Display;
                }
                return arr;
            }
            catch
            {
                return ExcelError.ExcelErrorValue;
            }
        }

        // —— 下面是私有帮助函数（类内即可） ——

        // 为无结果准备 1×1 空串
        private static object EmptyResult()
        {
            // Returns a 1×1 array holding an empty string, so a formula with nothing to list shows
            // an empty cell rather than #CALC! or an error.
            return new object[,] { { "" } };
        }

        // 解析整数（兼容 Excel 传入的 Double）
        private static int ParseIntOrDefault(object o, int def)
        {
            // Excel passes numbers as doubles. Formatting them with the invariant culture gives
            // "1" for 1.0, which parses, while 1.5 gives "1.5", which fails and returns def.
            if (o == null || o is ExcelMissing || o is ExcelEmpty) return def;

            int tmp;
            var s = Convert.ToString(o, System.Globalization.CultureInfo.InvariantCulture);
            if (!int.TryParse(s, out tmp)) return def;
            return tmp;
        }

        // 解析布尔（兼容字符串/是否/TRUE/FALSE）
        private static bool ParseBoolOrDefault(object o, bool def)
        {
            if (o == null || o is ExcelMissing || o is ExcelEmpty) return def;

            // Convert.ToString(true) is "True", which matches case-insensitively. A number cell 1
            // gives "1" and returns true, while 2 gives "2", fails every test and returns def.
            var s = Convert.ToString(o).Trim();
            if (string.Equals(s, "TRUE", StringComparison.OrdinalIgnoreCase) || s == "是" || s == "1") return true;
            if (string.Equals(s, "FALSE", StringComparison.OrdinalIgnoreCase) || s == "否" || s == "0") return false;

            bool tmp;
            if (!bool.TryParse(s, out tmp)) return def;
            return tmp;
        }

        // 将可能的 1×n、n×1、n×m 统一枚举为标量
        private static void EnumerateCells(object input, Action<object> onValue)
        {
            // Only object[,] is expanded, row by row. Any other input, including a one-dimensional
            // array, is handed to onValue as a single value.
            if (input == null || input is ExcelMissing || input is ExcelEmpty) return;

            if (input is object[,] arr)
            {
                int rows = arr.GetLength(0);
                int cols = arr.GetLength(1);
                for (int i = 0; i < rows; i++)
                    for (int j = 0; j < cols; j++)
                        onValue(arr[i, j]);
                return;
            }

            // 单元格或单值
            onValue(input);
        }

        // 空白判定（null/ExcelEmpty/空串/(若非保留空格时)纯空白）
        private static bool IsBlank(object v, bool keepSpaces)
        {
            // Null and ExcelEmpty always count as blank, whatever keepSpaces says.
            if (v == null || v is ExcelEmpty) return true;

            // 非文本（数字、布尔、日期）不是空白
            if (v is double || v is bool || v is DateTime) return false;
            // Error values count as blank here, so a caller that skips blanks also skips errors
            // even if it does not test for them first.
            if (v is ExcelError) return true; // 错误在上层会被跳过，这里直接当空也行

            var s = Convert.ToString(v);
            // With keepSpaces off, "   " counts as blank. With it on, only a zero-length string
            // does, so "   " becomes a distinct value.
            if (!keepSpaces) return string.IsNullOrWhiteSpace(s);
            // 保留空格时，只要不是严格长度=0，都视为非空白（含仅空格）
            return s.Length == 0;
        }

        /// <summary>
        /// 去重用的值项：区分空白、数字、文本与其他类型。
        /// </summary>
        private struct Item
        {
            /// <summary>
            /// Kind decides which of Num or Text carries the value, and it also ranks the groups in
            /// ItemSortComparer.
            /// </summary>
            public readonly Kind Type;
            public readonly double Num;
            public readonly string Text;
            public readonly object Raw;

            private Item(Kind type, double num, string text, object raw)
            {
                Type = type;
                Num = num;
                Text = text;
                Raw = raw;
            }

            // 输出到单元格的值
            public object Display
            {
                get
                {
                    switch (Type)
                    {
                        case Kind.Blank: return "";
                        case Kind.Number: return Num;
                        case Kind.Text: return Text;
                        default:
                            return Raw != null ? Convert.ToString(Raw, CultureInfo.CurrentCulture) : "";
                    }
                }
            }

            public static Item Blank
            {
                // Every blank is this same value with null text, and ItemComparer treats any two
                // Blank items as equal.
                get { return new Item(Kind.Blank, 0, null, null); }
            }

            // 由单元格值构造：数字与日期按数值，布尔按 TRUE/FALSE 文本，其余按文本
            public static Item From(object v, bool caseSensitive, bool keepSpaces)
            {
                if (v is double d) return new Item(Kind.Number, d, null, null);
                // Booleans become text, so the logical TRUE and the typed text "TRUE" are counted
                // as one value.
                if (v is bool b) return new Item(Kind.Text, 0, b ? "TRUE" : "FALSE", null);
                // A DateTime is stored by its OLE serial number and therefore compares equal to
                // the plain number with the same serial.
                if (v is DateTime dt) return new Item(Kind.Number, dt.ToOADate(), null, null);

                // Everything that is not a number, date or boolean is handled as text. Trimming
                // and upper-casing are applied here according to the flags, before any hashing.
                string s = Convert.ToString(v) ?? "";
                if (!keepSpaces) s = s.Trim();
                if (!caseSensitive) s = s.ToUpperInvariant();
                return new Item(Kind.Text, 0, s, null);
            }

            /// <summary>
            /// The numeric values order the types when sorting: Blank 0, Number 1, Text 2, Other 3.
            /// </summary>
            public enum Kind : byte
            {
                Blank = 0,
                Number = 1,
                Text = 2,
                Other = 3
            }
        }

        // 去重比较器
        private sealed class ItemComparer : IEqualityComparer<Item>
        {
            /// <summary>
            /// The flags are applied again for the Other kind only. For Text, the normalisation
            /// already done in Item.From carries the case and space rules.
            /// </summary>
            private readonly bool _caseSensitive;
            private readonly bool _keepSpaces;

            public ItemComparer(bool caseSensitive, bool keepSpaces)
            {
                _caseSensitive = caseSensitive;
                _keepSpaces = keepSpaces;
            }

            public bool Equals(Item x, Item y)
            {
                // Different kinds never match, so the number 1 and the text "1" are both kept as
                // separate values.
                if (x.Type != y.Type) return false;

                switch (x.Type)
                {
                    case Item.Kind.Blank:
                        return true;
                    case Item.Kind.Number:
                        return x.Num.Equals(y.Num);
                    case Item.Kind.Text:
                        // The hash below uses the case-sensitive string hash. This stays
                        // consistent with an ignore-case Equals only because Item.From has already
                        // upper-cased the text whenever case sensitivity is off.
                        return string.Equals(x.Text, y.Text, _caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);
                    default:
                        string a = x.Raw == null ? "" : Convert.ToString(x.Raw);
                        string b = y.Raw == null ? "" : Convert.ToString(y.Raw);
                        if (!_keepSpaces)
                        {
                            a = a.Trim();
                            b = b.Trim();
                        }
                        if (!_caseSensitive)
                        {
                            a = a.ToUpperInvariant();
                            b = b.ToUpperInvariant();
                        }
                        return a == b;
                }
            }

            public int GetHashCode(Item obj)
            {
                // The Kind value seeds the hash, and 397 spreads it before it is XOR-ed with the
                // value's own hash, so equal values of different kinds tend to land in different
                // buckets.
                int h = (byte)obj.Type;
                switch (obj.Type)
                {
                    case Item.Kind.Blank:
                        return h;
                    case Item.Kind.Number:
                        return (h * 397) ^ obj.Num.GetHashCode();
                    case Item.Kind.Text:
                        return (h * 397) ^ (obj.Text == null ? 0 : obj.Text.GetHashCode());
                    default:
                        string s = obj.Raw == null ? "" : Convert.ToString(obj.Raw);
                        if (!_keepSpaces) s = s.Trim();
                        if (!_caseSensitive) s = s.ToUpperInvariant();
                        return (h * 397) ^ s.GetHashCode();
                }
            }
        }

        // 排序比较器：先按类型，再按数值/文本
        private sealed class ItemSortComparer : IComparer<Item>
        {
            private readonly StringComparer _textComparer;

            public ItemSortComparer(bool caseSensitive)
            {
                // Sorting uses current-culture string comparison, while de-duplication uses
                // ordinal comparison. Two texts that differ ordinally can therefore sort next to
                // each other as a tie.
                _textComparer = caseSensitive ? StringComparer.CurrentCulture : StringComparer.CurrentCultureIgnoreCase;
            }

            public int Compare(Item x, Item y)
            {
                // Kind ranks first, so every number sorts before any text regardless of the actual
                // values.
                if (x.Type != y.Type) return x.Type.CompareTo(y.Type);

                switch (x.Type)
                {
                    case Item.Kind.Blank:
                        return 0;
                    case Item.Kind.Number:
                        // Numbers compare by value, so 2 sorts before 10 even though "10" comes
                        // before "2" as text.
                        return x.Num.CompareTo(y.Num);
                    case Item.Kind.Text:
                        return _textComparer.Compare(x.Text ?? "", y.Text ?? "");
                    default:
                        string a = x.Raw == null ? "" : Convert.ToString(x.Raw);
                        string b = y.Raw == null ? "" : Convert.ToString(y.Raw);
                        return _textComparer.Compare(a, b);
                }
            }
        }

        /// <summary>
        /// 随机身份证
        /// </summary>
        /// <returns></returns>
        [ExcelFunction(Name = "随机身份证", Description = "生成一个格式合法的18位中国大陆身份证号码，用于测试和模拟数据填充，调用时无需输入参数。", Category = "大眼夹", HelpTopic = "https://help.example/udf/obx1udlkzgcxysr8", IsExceptionSafe = true, IsThreadSafe = false)]
        public static string RandomID()
        {
            try
            {
                // All generation and logging happen in RandomIDCore. This wrapper only adds a
                // fixed fallback value in case anything escapes it.
                return RandomIDCore(true);
            }
            catch (Exception ex)
            {
                try { WriteUdfLog("随机身份证 外层异常: " + ex); } catch { }
                // This is the same fixed fallback string that RandomIDCore returns, so a caller
                // sees one constant value whichever layer failed.
                return "11010119900101001X";
            }
        }

        /// <summary>
        /// 随机手机号
        /// </summary>
        /// <returns></returns>
        [ExcelFunction(Name = "随机手机号", Description = "生成一个符合中国大陆规范的11位手机号码，用于测试和模拟填表，调用时无需输入任何参数。", Category = "大眼夹", HelpTopic = "https://help.example/udf/ivktkmnei9nut75p", IsExceptionSafe = true, IsThreadSafe = false)]
        public static string RandomPhone()
        {
            try
            {
                return RandomPhoneCore(true);
            }
            catch (Exception ex)
            {
                try { WriteUdfLog("随机手机号 外层异常: " + ex); } catch { }
                return "13800000000";
            }
        }

        private static string RandomIDCore(bool isUdfCall)
        {
            try
            {
                // A new RandomGenerator is created on every call and asked for one value.
                var ids = new RandomGenerator().GenerateRandomIDCard(1);
                // A null list, an empty list and a blank first entry all fall through to the fixed
                // fallback below instead of returning "".
                if (ids != null && ids.Count > 0 && !string.IsNullOrWhiteSpace(ids[0]))
                {
                    return ids[0];
                }
            }
            catch (Exception ex)
            {
                // The isUdfCall flag picks the log channel. The worksheet wrappers pass true, so
                // this goes to the daily UDF file.
                LogErrorByContext("随机身份证 异常：" + ex, isUdfCall);
            }
            return "11010119900101001X";
        }

        private static string RandomPhoneCore(bool isUdfCall)
        {
            try
            {
                // Same pattern as RandomIDCore: one phone number from a fresh generator, with the
                // fixed fallback used on any failure or empty result.
                var phones = new RandomGenerator().GenerateRandomPhone(1);
                if (phones != null && phones.Count > 0 && !string.IsNullOrWhiteSpace(phones[0]))
                {
                    return phones[0];
                }
            }
            catch (Exception ex)
            {
                LogErrorByContext("随机手机号 异常：" + ex, isUdfCall);
            }
            return "13800000000";
        }
        /// <summary>
        /// 生成随机中文姓名
        /// Generates random Chinese names
        /// </summary>
        /// <param name="性别">性别过滤：0=不区分（全体），1=男，2=女（可选）/Gender filter: 0=no filter (all), 1=male, 2=female (optional)</param>
        /// <returns>随机中文姓名./Random Chinese name</returns>
        [ExcelFunction(Name = "随机姓名", Description = "生成随机中文姓名，支持性别筛选。参数可选：不输入或0=不区分性别，\"男\"或1=男性姓名，\"女\"或2=女性姓名。", Category = "大眼夹", HelpTopic = "https://help.example/udf/vezkvex4aeb4tp5y?singleDoc#")]
        public static string 随机姓名([ExcelArgument(Description = "性别参数，可选。支持以下输入：不输入或0=不区分性别，\"男\"或1=男性姓名，\"女\"或2=女性姓名。", Name = "性别")] object 性别 = null)
        {
            // Defines random function utilities
            // 定义随机函数工具类
            var random = new RandomGenerator();
            // The method has no try block, so an exception from RandomGenerator, or an empty list
            // at names[0], propagates to Excel-DNA.
            List<string> names;

            // Converts the function input into a numeric code
            // 将函数输入转换为数字代码
            int sexCode = 0;
            // A number cell arrives as a double and its text "1" or "2" matches the first tests
            // directly. Any other input, such as 3, 2.5 or 未知, leaves sexCode at 0 and returns a
            // name of either gender.
            if (性别 != null)
            {
                string inputStr = 性别.ToString().Trim();

                if (inputStr == "男" || inputStr == "1")
                {
                    sexCode = 1;
                }
                else if (inputStr == "女" || inputStr == "2")
                {
                    sexCode = 2;
                }
                else
                {
                    // Try to parse numeric values directly
                    // 尝试直接解析数值
                    if (int.TryParse(inputStr, out int result))
                    {
                        // The int.TryParse path also accepts forms such as "01" or "+2", which
                        // become 1 and 2 although they failed the exact text comparisons above.
                        if (result == 1)
                        {
                            sexCode = 1;
                        }
                        else if (result == 2)
                        {
                            sexCode = 2;
                        }
                    }
                }
            }

            if (sexCode == 0)
            {
                // Generates name without gender filtering (full population)
                // 生成不区分性别的姓名（全体数据）
                names = random.GenerateRandomName(1);
            }
            else
            {
                // Generates gender filtered Chinese name
                // 按性别生成随机中文姓名
                names = random.GenerateRandomName(1, sexCode);
            }

            // Returns the generated random name
            // 返回生成的随机姓名
            return names[0];
        }

        /// <summary>
        /// 返回当前 Sheet 名（Worksheet.Name）
        /// </summary>
        /// <param name="序号">工作表序号（1 开始）</param>
        /// <returns>返回当前工作表名称(String 类型)，或根据序号返回指定工作表名称(String 类型)。</returns>
        [ExcelFunction(Name = "工作表名称", Description = "返回当前工作表名称，或根据序号返回指定工作表的名称。", Category = "大眼夹", HelpTopic = "https://help.example/udf/tqdx4ixh8himl028", IsVolatile = false, IsThreadSafe = false, IsExceptionSafe = true)]
        public static object 工作表名称(
            [ExcelArgument(Description = "可选：工作表序号（正整数）。", Name = "序号")] object index = null)
        {
            try
            {
                // The workbook is taken from ActiveWorkbook and only the index branch uses it, so
                // a numbered lookup reads the active workbook's sheets, which can differ from the
                // workbook that holds the formula.
                dynamic app = ExcelDnaUtil.Application;
                dynamic wb = app.ActiveWorkbook;

                // 不传参：用 XlCall 取公式所在 Sheet（SheetName!A1）
                if (index == null || index is ExcelMissing || index is ExcelEmpty)
                {
                    // xlfCaller returns an ExcelReference only when the function is called from a
                    // worksheet cell. Any other caller gets "".
                    var caller = XlCall.Excel(XlCall.xlfCaller) as ExcelReference;
                    if (caller != null)
                    {
                        // 形如 "[Book1.xlsx]Sheet1" 或 "[Book1]Sheet1" 或 "Sheet1"
                        string sheetFull = Convert.ToString(XlCall.Excel(XlCall.xlSheetNm, caller));
                        // 仅在有合理值时解析
                        return string.IsNullOrEmpty(sheetFull) ? "" : ExtractSheetName(sheetFull);
                    }
                    return "";
                }

                // 传序号：按 Worksheets 顺序取 Name
                if (double.TryParse(Convert.ToString(index), out var d) && d > 0)
                {
                    // The index is truncated toward zero, so 2.9 selects sheet 2. An index of 0.5
                    // passes d > 0 but truncates to 0, fails the range check and returns #VALUE!.
                    int i = (int)d;
                    // Worksheets is 1-based and excludes chart sheets, so positions count
                    // worksheets only.
                    if (i >= 1 && i <= wb.Worksheets.Count)
                    {
                        dynamic ws = wb.Worksheets[i];
                        return ws.Name; // 直接返回 COM 的名称，不受前缀影响
                    }
                    return ExcelError.ExcelErrorValue;
                }

                return ExcelError.ExcelErrorValue;
            }
            catch
            {
                return ExcelError.ExcelErrorValue;
            }
        }

        // 从 [Book.xlsx]Sheet1 / [Book]Sheet1 / Sheet1 / ' [Book]Sheet 1 ' 提取工作表名
        private static string ExtractSheetName(string sheetFull)
        {
            // Handles the forms xlSheetNm can return. Trace: "[Book1.xlsx]Sheet1" has its last ']'
            // at index 11, so the text after it, "Sheet1", is returned.
            if (string.IsNullOrEmpty(sheetFull)) return "";
            string s = sheetFull.Trim();

            // 去掉两端单引号（有的区域名称会被引号包裹）
            if (s.Length >= 2 && s[0] == '\'' && s[s.Length - 1] == '\'')
                s = s.Substring(1, s.Length - 2);

            // 若包含链接工作簿形式 [Book]Sheet，去掉 ']' 前的所有内容
            int idx = s.LastIndexOf(']');
            // A ']' in the last position is left alone, so a string ending in ']' keeps its
            // content.
            if (idx >= 0 && idx < s.Length - 1)
                s = s.Substring(idx + 1);

            // 极端情况下可能仍有 '['，再清理一次
            if (s.StartsWith("[")) s = s.Trim('[', ']');

            return s;
        }

        /// <summary>
        /// 返回当前公式所在工作簿名称（不含路径）。
        /// </summary>
        /// <param name="带路径">TRUE=返回完整路径+文件名；FALSE=仅文件名（默认）。</param>
        /// <returns>返回当前公式所在的工作簿名称；可选是否包含完整路径。</returns>
        [ExcelFunction(Name = "工作簿名称", Description = "返回当前公式所在的工作簿名称；可选是否包含完整路径。", Category = "大眼夹", HelpTopic = "https://help.example/udf/vegv8fede0d0iuyo", IsVolatile = false, IsThreadSafe = false, IsExceptionSafe = true)]
        public static object 工作簿名称(
            [ExcelArgument(Description = "是否返回带路径：TRUE/1/是=返回完整路径+文件名；FALSE/0/否=仅文件名（默认）。", Name = "带路径")] object includePath = null)
        {
            try
            {
                // Accepts the same forms as ParseBoolOrDefault, and a missing argument means the
                // file name only.
                bool withPath = ParseBoolOrDefault(includePath, false);

                // 取公式所在单元格
                var target = XlCall.Excel(XlCall.xlfCaller) as ExcelReference;
                // Outside a worksheet cell there is no caller reference, and the result is "".
                if (target == null) return "";

                // 1) 直接取 filename（最稳）
                string full = null;
                // CELL("filename") gives "<folder>[Book.xlsx]Sheet". It can be empty for a
                // workbook that has never been saved, and an exception here only means the
                // fallback below is used.
                try { full = Convert.ToString(XlCall.Excel(XlCall.xlfCell, "filename", target)); } catch { }

                if (!string.IsNullOrEmpty(full))
                {
                    int iOpen = full.LastIndexOf('[');
                    // The first ']' after the last '[' closes the book name. For
                    // "<folder>[Book1.xlsx]Sheet1" the book is "Book1.xlsx" and the folder is
                    // everything before the '['.
                    int iClose = iOpen >= 0 ? full.IndexOf(']', iOpen + 1) : -1;

                    // At least one character must lie between the brackets. Otherwise the code
                    // falls through to the sheet-name route.
                    if (iOpen >= 0 && iClose > iOpen + 1)
                    {
                        string folder = full.Substring(0, iOpen);           // 路径（可能为空）
                        string book = full.Substring(iOpen + 1, iClose - iOpen - 1); // 文件名.xlsx/.xlsm 等

                        return withPath ? (folder ?? string.Empty) + book : book;
                    }
                }

                // 2) 兜底：SheetName（会是 [BookName]Sheet 格式，不含路径）
                string sheetFull = null;
                // This fallback only yields the bracketed book name with no folder, so withPath
                // has no effect when the result comes from here.
                try { sheetFull = Convert.ToString(XlCall.Excel(XlCall.xlSheetNm, target)); } catch { }

                if (!string.IsNullOrEmpty(sheetFull))
                {
                    // 处理可能形如 '[Book]Sheet' 的带撇号写法
                    string s = sheetFull.Trim();
                    if (s.Length >= 2 && s[0] == '\'' && s[s.Length - 1] == '\'')
                        s = s.Substring(1, s.Length - 2);

                    // The last '[' is used, so a '[' inside the folder part does not shift the
                    // extracted name.
                    int open = s.LastIndexOf('[');
                    int close = open >= 0 ? s.IndexOf(']', Math.Max(0, open + 1)) : -1;
                    if (open >= 0 && close > open + 1)
                    {
                        return s.Substring(open + 1, close - open - 1);
                    }
                }

                // 都拿不到（极端折叠/内存工作簿）
                return "";
            }
            catch
            {
                return ExcelError.ExcelErrorValue;
            }
        }


        /// <summary>
        /// 将文本按分隔符拆分，返回第N个片段（从1开始）
        /// </summary>
        /// <param name="text">要分割的文本</param>
        /// <param name="index">要返回的索引（从1开始）</param>
        /// <param name="delimiter">分隔符</param>
        /// <returns>返回按分隔符分割后的指定片段。</returns>
        [ExcelFunction(Name = "分割取值", Description = "按指定分隔符拆分文本，并返回第 N 个片段。", Category = "大眼夹", HelpTopic = "https://help.example/udf/lkh3alk1cztf2iog", IsVolatile = false, IsThreadSafe = true, IsExceptionSafe = true)]
        public static object 分割取值(
            [ExcelArgument(Description = "要处理的文本或单元格。", Name = "文本")] object text,
            [ExcelArgument(Description = "分割后要返回的片段序号（从1开始）。", Name = "序号")] object index,
            [ExcelArgument(Description = "分隔符，例如 “-”、“,”、“ ” 等。", Name = "分隔符")] object delimiter)
        {
            try
            {
                // Numbers are turned into text with the current culture before splitting, so 1.5
                // is split as "1.5" or "1,5" depending on the system settings.
                string s = Convert.ToString(text);
                string sep = Convert.ToString(delimiter);
                // Empty text or an empty separator gives "" rather than an error.
                if (string.IsNullOrEmpty(s) || string.IsNullOrEmpty(sep)) return "";

                int i;
                // The index must parse as a positive int. A number cell 2 becomes "2" and passes,
                // while 2.5 and 0 return #VALUE!.
                if (!int.TryParse(Convert.ToString(index), out i) || i <= 0)
                    return ExcelError.ExcelErrorValue;

                // StringSplitOptions.None keeps empty pieces, so "a--b" split on "-" gives "a",
                // "", "b", and index 2 returns "".
                string[] parts = s.Split(new[] { sep }, StringSplitOptions.None);
                if (i > parts.Length) return ExcelError.ExcelErrorValue;

                // Optional: auto-numeric
                string result = parts[i - 1];
                double dTry;
                // Numeric-looking pieces come back as numbers. For example, "a-007-b" with index 2
                // returns 7, not "007".
                if (double.TryParse(result, out dTry))
                    return dTry;
                return result;
            }
            catch
            {
                return ExcelError.ExcelErrorValue;
            }
        }


        #region 集合运算UDF实现（不新建类文件）
        // 将输入转为“标量列表”：支持标量、1×n、n×1、n×m
        // 1) 折叠注入时，Excel会直接把范围替换为数组 → 直接处理 object[]/object[,]
        static List<object> ToValueList(object input)
        {
            // 0) 如果是（极少数情况下）被注入为 ExcelReference，就再强转一次成数组/标量
            Func<object, bool> IsBlankLike = (x) =>
                x == null || x == ExcelEmpty.Value || x == ExcelMissing.Value;

            // Error values are dropped wherever they appear, so a #N/A cell never takes part in a
            // set operation.
            Func<object, bool> IsError = (y) => y is ExcelError;

            // Excel-DNA normally hands over values, but a reference is coerced here so the rest of
            // the method only sees arrays or scalars. If coercion throws, the reference itself is
            // kept and treated as a scalar.
            Func<object, object> CoerceIfReference = (z) =>
            {
                if (z is ExcelReference r)
                {
                    try
                    {
                        // 2 == xlValue：强制取出具体数值（比如区域会变成 object[,]）
                        return XlCall.Excel(XlCall.xlCoerce, r, 2);
                    }
                    catch { return z; }
                }
                return z;
            };

            var list = new List<object>(128);
            // The shared filter for array cells: empty, missing and error cells are skipped and
            // every other value is kept as the original boxed object.
            Action<object> addIfUseful = (ch) =>
            {
                if (IsBlankLike(ch)) return;
                if (IsError(ch)) return; // 错误值直接跳过
                list.Add(ch);
            };

            // 先尝试强制转换（若确实被注入为引用）
            input = CoerceIfReference(input);

            // 2) 多格数组
            if (input is object[,] arr)
            {
                if (arr.Length == 0) return list;

                // Bounds are read rather than assumed to start at 0, so arrays with other lower
                // bounds are still walked completely.
                int r0 = arr.GetLowerBound(0);
                int r1 = arr.GetUpperBound(0);
                int c0 = arr.GetLowerBound(1);
                int c1 = arr.GetUpperBound(1);

                // Cells are read row by row, which fixes the output order of the set operations
                // that use this list.
                for (int i = r0; i <= r1; i++)
                {
                    for (int j = c0; j <= c1; j++)
                    {
                        addIfUseful(arr[i, j]);
                    }
                }
                return list;
            }

            // 3) 有些场景下会是一维 object[]（极少）
            if (input is object[] one)
            {
                if (one.Length == 0) return list;
                for (int k = 0; k < one.Length; k++)
                {
                    addIfUseful(one[k]);
                }
                return list;
            }

            // 4) 标量
            if (!IsBlankLike(input) && !IsError(input))
                list.Add(input);

            return list;
        }

        // 返回竖向动态数组（无结果时返回1x1空串）
        static object[,] ToVerticalArray(List<object> result)
        {
            // A null or empty result list gives a 1×1 empty string, so the formula shows a blank
            // instead of an error.
            if (result == null || result.Count == 0)
                return new object[,] { { "" } };

            int n = result.Count;
            var outArr = new object[n, 1];
            for (int i = 0; i < n; i++)
                outArr[i, 0] = result[i];
            return outArr;
        }
        #endregion

        #region === 集合运算 UDF ===

        /// <summary>
        /// 返回区域一与区域二的交集（去重），以竖向动态数组输出。
        /// </summary>
        /// <param name="range1">第一个区域。</param>
        /// <param name="range2">第二个区域。</param>
        /// <returns>返回区域一与区域二的交集（Object 类型）</returns>
        [ExcelFunction(Description = "返回区域一与区域二的交集（去重后），以竖向动态数组形式输出。", Name = "交集取值", Category = "大眼夹", HelpTopic = "https://help.example/udf/ixy7xgph5fnzrgtu", IsThreadSafe = true, IsExceptionSafe = true)]
        public static object 交集取值(
    [ExcelArgument(Name = "区域一", Description = "第一个区域或引用。")] object range1,
    [ExcelArgument(Name = "区域二", Description = "第二个区域或引用。")] object range2)
        {
            try
            {
                var a = ToValueList(range1);
                // Matching uses the boxed values' own Equals. The number 1 and the text "1"
                // differ, and text matching is case-sensitive, so "abc" does not match "ABC".
                var b = new HashSet<object>(ToValueList(range2));
                // seen removes repeats within range1, so each common value appears once, at the
                // position of its first occurrence in range1.
                var seen = new HashSet<object>();
                var result = new List<object>();

                // Example: range1 {1,"a",1,2} and range2 {2,1} give {1,2}, in range1's order.
                foreach (var v in a)
                    if (b.Contains(v) && seen.Add(v))
                        result.Add(v);

                return ToVerticalArray(result);
            }
            catch
            {
                return ExcelError.ExcelErrorValue;
            }
        }

        /// <summary>
        /// 返回区域一中有而区域二中没有的值（去重），以竖向动态数组输出。
        /// </summary>
        /// <param name="range1">第一个区域。</param>
        /// <param name="range2">第二个区域。</param>
        /// <returns>返回区域一中有而区域二中没有的值（Object 类型）</returns>
        [ExcelFunction(Description = "返回区域一中有而区域二中没有的去重值，以竖向动态数组形式输出。", Name = "差集取值", Category = "大眼夹", HelpTopic = "https://help.example/udf/cwt3vgpnfz8nbf5i", IsThreadSafe = true, IsExceptionSafe = true)]
        public static object 差集取值(
    [ExcelArgument(Name = "区域一", Description = "第一个区域或引用（输出顺序以此为准）。")] object range1,
    [ExcelArgument(Name = "区域二", Description = "第二个区域或引用。")] object range2)
        {
            try
            {
                // The output order follows range1. For example, {1,2,3,2} minus {2} gives {1,3},
                // and the repeated 2 cannot reappear because it is excluded every time.
                var a = ToValueList(range1);
                var b = new HashSet<object>(ToValueList(range2));
                var seen = new HashSet<object>();
                var result = new List<object>();

                foreach (var v in a)
                    if (!b.Contains(v) && seen.Add(v))
                        result.Add(v);

                return ToVerticalArray(result);
            }
            catch
            {
                return ExcelError.ExcelErrorValue;
            }
        }

        /// <summary>
        /// 返回区域一与区域二的合集（去重），以竖向动态数组输出。
        /// </summary>
        /// <param name="range1">第一个区域。</param>
        /// <param name="range2">第二个区域。</param>
        /// <returns>返回区域一与区域二的合集（Object 类型）</returns>
        [ExcelFunction(Description = "返回区域一与区域二的合集（去重后），以竖向动态数组形式输出。", Name = "合集取值", Category = "大眼夹", HelpTopic = "https://help.example/udf/puovmoc0fif6x5rb", IsThreadSafe = true, IsExceptionSafe = true)]
        public static object 合集取值(
    [ExcelArgument(Name = "区域一", Description = "第一个区域或引用。")] object range1,
    [ExcelArgument(Name = "区域二", Description = "第二个区域或引用。")] object range2)
        {
            try
            {
                // The union lists range1's distinct values first, then the values from range2 not
                // seen yet. For example, {1,2} and {2,3} give {1,2,3}.
                var a = ToValueList(range1);
                var b = ToValueList(range2);
                var seen = new HashSet<object>();
                var result = new List<object>();

                foreach (var v in a)
                    if (seen.Add(v))
                        result.Add(v);

                foreach (var v in b)
                    if (seen.Add(v))
                        result.Add(v);

                return ToVerticalArray(result);
            }
            catch
            {
                return ExcelError.ExcelErrorValue;
            }
        }
        #endregion

        /// <summary>
        /// 修剪平均数：对数据进行两侧“相等比例”剔除后求平均；percent 为总剔除比例（默认 10% → 两端各 5%）。
        /// 最多支持 3 个范围/数组（range1..range3），可混用。
        /// percent 支持写成 0.1、10、"10%" 等。
        /// </summary>
        /// <param name="range1">第一个数据区域或数组。</param>
        /// <param name="range2">可选：第二个数据区域或数组。</param>
        /// <param name="range3">可选：第三个数据区域或数组。</param>
        /// <param name="percent">剔除比例（0-1）或如"10%"/10=10%，默认 0.1。</param>
        /// <returns>返回修剪平均数</returns>
        [ExcelFunction(
    Name = "修剪平均数",
    Description = "从数据两端按比例剔除极端值后取平均（Trimmed Mean）。percent默认0.1；支持写成10%或10。",
    Category = "大眼夹", HelpTopic = "https://help.example/udf/tr1qempg7xqwugyx",
    IsVolatile = false, IsThreadSafe = true, IsExceptionSafe = true)]
        public static object 修剪平均数(
    [ExcelArgument(Name = "区域1", Description = "第一个数据区域或数组。")] object range1,
    [ExcelArgument(Name = "区域2", Description = "可选：第二个数据区域或数组。")] object range2 = null,
    [ExcelArgument(Name = "区域3", Description = "可选：第三个数据区域或数组。")] object range3 = null,
    [ExcelArgument(Name = "剔除比例percent", Description = "总剔除比例（0~1），或如\"10%\"/10=10%。默认0.1。")] object percent = null)
        {
            // Collects numbers from up to three inputs, reads the percent, sorts, drops an equal
            // count from each end and averages what remains. An empty input or an out-of-range
            // percent gives #NUM!, and any other exception gives #VALUE!.
            try
            {
                // ① 聚合所有输入为 double 列表
                var nums = new List<double>(512);

                // This local function appends to nums through the closure, so all three ranges add
                // into one pool before sorting.
                void AddFrom(object input)
                {
                    if (input == null || input is ExcelMissing || input is ExcelEmpty) return;

                    // object[,] 或单值
                    EnumerateCells(input, (v) =>
                    {
                        if (v is ExcelError) return;          // 跳过错误单元格
                        // Whitespace-only text counts as blank here, because keepSpaces is false.
                        if (IsBlank(v, keepSpaces: false)) return; // 跳过空白

                        if (v is double d)
                        {
                            if (!double.IsNaN(d) && !double.IsInfinity(d)) nums.Add(d);
                        }
                        else if (v is bool b)
                        {
                            // Logical values count as 1 and 0, unlike Excel's own AVERAGE, which
                            // ignores them inside ranges.
                            nums.Add(b ? 1 : 0);
                        }
                        else if (v is DateTime dt)
                        {
                            nums.Add(dt.ToOADate());
                        }
                        else
                        {
                            // 尝试把文本转数字（支持"100%"）
                            var s = Convert.ToString(v);
                            if (string.IsNullOrWhiteSpace(s)) return;
                            s = s.Trim();

                            double parsed;
                            // Text such as "50%" becomes 0.5. A value whose part before '%' does
                            // not parse is ignored.
                            if (s.EndsWith("%", StringComparison.Ordinal))
                            {
                                var core = s.Substring(0, s.Length - 1);
                                // The current culture is tried first and the invariant culture
                                // second, so "1,5%" and "1.5%" can both parse depending on the
                                // system settings.
                                if (double.TryParse(core, NumberStyles.Any, CultureInfo.CurrentCulture, out parsed) ||
                                    double.TryParse(core, NumberStyles.Any, CultureInfo.InvariantCulture, out parsed))
                                    nums.Add(parsed / 100.0);
                                // 非数字文本直接忽略
                            }
                            else if (FormatterHelper.IsNumeric(s))
                            {
                                // Only text accepted by FormatterHelper.IsNumeric is parsed, and
                                // anything else is skipped instead of counted as zero.
                                if (double.TryParse(s, NumberStyles.Any, CultureInfo.CurrentCulture, out parsed) ||
                                    double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out parsed))
                                {
                                    if (!double.IsNaN(parsed) && !double.IsInfinity(parsed)) nums.Add(parsed);
                                }
                            }
                            // 其它文本忽略
                        }
                    });
                }

                AddFrom(range1);
                // Omitted optional ranges arrive as ExcelMissing and are skipped before AddFrom
                // runs.
                if (!(range2 is ExcelMissing) && range2 != null) AddFrom(range2);
                if (!(range3 is ExcelMissing) && range3 != null) AddFrom(range3);

                // With no numbers at all there is nothing to average, so the result is #NUM!
                // rather than a division by zero.
                if (nums.Count == 0) return ExcelError.ExcelErrorNum;

                // ② 解析 percent（缺省 0.1=10%）→ 两端各 5%
                double p = 0.10;
                // A double above 1 is read as a percentage. For example, 10 becomes 0.1, while
                // exactly 1 stays 1 and is later rejected.
                if (percent != null && !(percent is ExcelMissing) && !(percent is ExcelEmpty))
                {
                    if (percent is double dv)
                        p = (dv > 1) ? dv / 100.0 : dv; // 10 -> 10%
                    else
                    {
                        var s = Convert.ToString(percent)?.Trim();
                        if (!string.IsNullOrEmpty(s))
                        {
                            // Text with '%' is always divided by 100, so "10%" becomes 0.1 and
                            // "150%" becomes 1.5, which fails the range check.
                            if (s.EndsWith("%", StringComparison.Ordinal))
                            {
                                var core = s.Substring(0, s.Length - 1);
                                if (double.TryParse(core, NumberStyles.Any, CultureInfo.CurrentCulture, out var dd) ||
                                    double.TryParse(core, NumberStyles.Any, CultureInfo.InvariantCulture, out dd))
                                    p = dd / 100.0;
                            }
                            else
                            {
                                // Plain text follows the same rule as a number: "0.2" stays 0.2
                                // and "20" becomes 0.2.
                                if (double.TryParse(s, NumberStyles.Any, CultureInfo.CurrentCulture, out var dd) ||
                                    double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out dd))
                                    p = (dd > 1) ? dd / 100.0 : dd; // 10 -> 10%
                            }
                        }
                    }
                }

                // 合法范围：0 ≤ p < 1
                if (p < 0 || p >= 1.0) return ExcelError.ExcelErrorNum;

                // ③ 对称剔除：总剔除数取偶数，两端各剔除一半
                int n = nums.Count;
                // Sorting first means the first k and the last k entries are the smallest and
                // largest values.
                nums.Sort();

                // Trace: n = 25 and p = 0.1 give floor(2.5) = 2, which is already even, so k = 1
                // and the lowest and highest values are dropped before averaging the other 23.
                // With n = 30, floor(3) = 3 is reduced to 2, so k = 1 again.
                int totalRemove = (int)Math.Floor(p * n);
                // Rounding down to an even total keeps both ends trimmed by the same count, so the
                // result can drop fewer values than p×n.
                if ((totalRemove & 1) == 1) totalRemove -= 1; // 偶数化，保证两端对称
                if (totalRemove < 0) totalRemove = 0;

                int k = totalRemove / 2;
                if (k * 2 >= n) return ExcelError.ExcelErrorNum;

                // ④ 截尾均值
                double sum = 0.0;
                // At least one value always remains: p < 1 keeps totalRemove below n, and an even
                // count never reaches n when n is 1.
                int count = n - 2 * k;
                for (int i = k; i < n - k; i++) sum += nums[i];

                return sum / count;
            }
            catch
            {
                return ExcelError.ExcelErrorValue;
            }
        }

        #region === 农历函数 ===

        /// <summary>
        /// 将阳历日期转换为中文农历字符串。
        /// </summary>
        /// <param name="date">阳历日期（Excel 日期值、DateTime 或 “YYYY-M-D” 文本）。</param>
        /// <param name="showYear">显示干支年：1=显示（带干支年），0/空=不显示。</param>
        /// <returns>返回农历</returns>
        [ExcelFunction(
    Name = "农历",
    Description = "将阳历日期转换为中文农历文本。参数2为1则含干支年，否则仅返回月日。",
    Category = "大眼夹",
    IsVolatile = false, IsThreadSafe = true, IsExceptionSafe = true, HelpTopic = "https://help.example/udf/mgwft42lixn4z9fh")]
        public static object 农历(
    [ExcelArgument(Description = "阳历日期（Excel日期/DateTime/或“YYYY-M-D”文本）。", Name = "日期")] object date,
    [ExcelArgument(Description = "是否显示干支年：1=显示；0或留空=不显示（默认）。", Name = "显示年份")] object showYear = null)
        {
            // The date is converted, checked against the calendar's range and read into lunar
            // year, month and day. The month number is adjusted for a leap month, and the result
            // is formatted with Chinese numerals, optionally prefixed with the sexagenary year.
            try
            {
                DateTime dt;
                // Numbers, DateTime values and date text are accepted. An unreadable value gives
                // #VALUE!.
                if (!TryCoerceToDate(date, out dt)) return ExcelError.ExcelErrorValue;

                // 只取日期部分
                dt = dt.Date;

                // 超出常用农历表范围直接报错更友好
                if (!IsInSupportedRange(dt)) return ExcelError.ExcelErrorValue;

                // 计算农历年月日与是否闰月
                int y = _cnCal.GetYear(dt);
                int m = _cnCal.GetMonth(dt);
                int d = _cnCal.GetDayOfMonth(dt);
                // GetLeapMonth returns the position of the leap month within that lunar year's 13
                // slots, or 0 if there is none. For example, a leap month after month 6 is
                // reported as 7.
                int leap = _cnCal.GetLeapMonth(y);

                bool isLeap = false;
                int monthIdx = m;
                // Continuing that example: GetMonth gives 7 for the leap month, which is shown as
                // 闰六 here. Months 8 to 13 are each shifted down by one and shown as 七 to 腊.
                if (leap > 0)
                {
                    // 农历年中出现闰月
                    if (m == leap)
                    {
                        // 当前就是闰月
                        isLeap = true;
                        monthIdx = m - 1;
                    }
                    else if (m > leap)
                    {
                        // 闰月之后月份顺延
                        monthIdx = m - 1;
                    }
                }

                // Without a leap month, monthIdx equals m, which is 1 to 12, so every lunar month
                // maps to a name.
                string monthName = ToChineseMonthName(monthIdx);
                string dayName = ToChineseDayName(d);
                // Null is only possible if the month or day falls outside the tables, and that
                // case gives #VALUE!.
                if (monthName == null || dayName == null) return ExcelError.ExcelErrorValue;

                // 是否需要干支年
                int show = ParseZeroOneOrDefault(showYear, 0);
                // Only 1, TRUE, 是 or 真 (as ParseZeroOneOrDefault reads them) add the year.
                // Anything else gives month and day only, for example "正月初五".
                if (show == 1)
                {
                    // GetSexagenaryYear returns 1 to 60, and ToSexagenaryYear turns that into the
                    // stem and branch pair placed before "年".
                    int sexa = _cnCal.GetSexagenaryYear(dt);
                    string gz = ToSexagenaryYear(sexa);
                    return $"{gz}年 {(isLeap ? "闰" : "")}{monthName}月{dayName}";
                }
                else
                {
                    return $"{(isLeap ? "闰" : "")}{monthName}月{dayName}";
                }
            }
            catch
            {
                return ExcelError.ExcelErrorValue;
            }
        }

        // —— helpers —— //
        private static int ParseZeroOneOrDefault(object v, int defaultValue)
        {
            // Only ExcelMissing and null are tested as missing at this point. Every other value
            // goes through the checks below.
            if (v == null || v is ExcelMissing) return defaultValue;

            // 数字/布尔直接判 0/1
            if (v is double d) return Math.Abs(d) > 0.5 ? 1 : 0;
            if (v is bool b) return b ? 1 : 0;

            // 文本兼容：1/是/True；0/否/False
            var s = Convert.ToString(v)?.Trim();
            if (string.IsNullOrEmpty(s)) return defaultValue;
            s = s.Replace(" ", "").Replace("＝", "=");

            // The text forms accepted are digits, the words 是/否, true/false in any case, and 真/假.
            // Any other text keeps the default.
            if (s == "1" || s == "是" || s.Equals("true", StringComparison.OrdinalIgnoreCase) || s == "真") return 1;
            if (s == "0" || s == "否" || s.Equals("false", StringComparison.OrdinalIgnoreCase) || s == "假") return 0;

            // 其他文本：保持默认
            return defaultValue;
        }
        private static bool TryCoerceToDate(object v, out DateTime dt)
        {
            // dt is always assigned, so every false return leaves it at MinValue.
            dt = DateTime.MinValue;
            if (v == null || v is ExcelMissing || v is ExcelEmpty || v is ExcelError) return false;

            // Excel 日期序列值
            if (v is double d)
            {
                // FromOADate throws for serial numbers outside the range DateTime supports, and
                // that exception becomes false instead of an error.
                try { dt = DateTime.FromOADate(d); return true; } catch { return false; }
            }
            if (v is DateTime t)
            {
                dt = t; return true;
            }

            // 文本（YYYY-M-D / YYYY/M/D / 系统短日期）
            var s = Convert.ToString(v);
            if (string.IsNullOrWhiteSpace(s)) return false;

            // Parsing uses the current culture first, so text in the system's short-date format is
            // accepted before the manual split below runs.
            if (DateTime.TryParse(s, out var any)) { dt = any; return true; }

            // 强力分隔符替换
            s = s.Trim().Replace("年", "-").Replace("月", "-").Replace("日", "");
            // After the replacements, text in the form Y年M月D日 or Y/M/D becomes Y-M-D, and the
            // first three dash-separated numbers are read as year, month and day.
            s = s.Replace("/", "-");
            var parts = s.Split(new[] { '-' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 3 &&
                int.TryParse(parts[0], out var yy) &&
                int.TryParse(parts[1], out var mm) &&
                int.TryParse(parts[2], out var dd))
            {
                // An impossible combination such as month 13 makes the constructor throw, which is
                // caught, and the method returns false.
                try { dt = new DateTime(yy, mm, dd); return true; } catch { }
            }
            return false;
        }

        private static bool IsInSupportedRange(DateTime dt)
        {
            // ChineseLunisolarCalendar 支持范围大致为 1901-02-19 ~ 2101-01-28
            var min = new DateTime(1901, 2, 19);
            var max = new DateTime(2101, 1, 28);
            // Both bounds are inclusive. Dates outside them are rejected before any calendar call
            // is made.
            return dt >= min && dt <= max;
        }

        private static string ToChineseMonthName(int month)
        {
            // The months are 1 to 12, with 1 named 正 and months 11 and 12 given their traditional
            // names 冬 and 腊. Any other number returns null, which the caller turns into #VALUE!.
            switch (month)
            {
                case 1: return "正";
                case 2: return "二";
                case 3: return "三";
                case 4: return "四";
                case 5: return "五";
                case 6: return "六";
                case 7: return "七";
                case 8: return "八";
                case 9: return "九";
                case 10: return "十";
                case 11: return "冬";
                case 12: return "腊";
                default: return null;
            }
        }

        private static string ToChineseDayName(int day)
        {
            // Traces: 5 gives 初五, 10 gives 初十, 15 gives 十五, 20 gives 二十, 23 gives 廿三 and 30 gives
            // 三十. Lunar months have at most 30 days, so 31 and above return null.
            if (day < 1 || day > 30) return null;
            string[] d1 = { "零", "一", "二", "三", "四", "五", "六", "七", "八", "九", "十" };
            if (day <= 10) return "初" + d1[day];
            if (day < 20)
            {
                return "十" + d1[day - 10];
            }
            if (day < 30)
            {
                if (day == 20) return "二十";
                return "廿" + d1[day - 20];
            }
            return "三十";
        }

        private static string ToSexagenaryYear(int index) // 1..60
        {
            // The 1-based cycle index is reduced modulo 10 for the stem and modulo 12 for the
            // branch. Index 1 gives 甲子 and index 60 gives 癸亥, since 59 % 10 = 9 and 59 % 12 = 11.
            string stem = HeavenlyStems[(index - 1) % 10];
            string branch = EarthlyBranches[(index - 1) % 12];
            return stem + branch;
        }

        // 农历日历与天干地支表
        private static readonly System.Globalization.ChineseLunisolarCalendar _cnCal = new System.Globalization.ChineseLunisolarCalendar();
        private static readonly string[] HeavenlyStems = { "甲", "乙", "丙", "丁", "戊", "己", "庚", "辛", "壬", "癸" };
        private static readonly string[] EarthlyBranches = { "子", "丑", "寅", "卯", "辰", "巳", "午", "未", "申", "酉", "戌", "亥" };
        #endregion
        #region 定额数据缓存聚合（Excel 重算提速）

        /// <summary>
        /// 在公路定额 UDF 内确保 SelectDEZM 数据已缓存。
        /// </summary>
        /// <param name="isUdfCall">是否为 UDF 调用，用于区分日志通道。</param>
        private static void EnsureSelectCacheLoaded(bool isUdfCall)
        {
            // Once filled, the dictionary is never reloaded or expired. If a load fails it stays
            // empty, so the next call tries the remote request again.
            if (dicSelect.Count > 0)
            {
                return;
            }
            // The count is checked a second time inside the lock, so a thread that waited while
            // another thread filled the cache returns without a second request.
            lock (_deCacheLock)
            {
                if (dicSelect.Count > 0)
                {
                    return;
                }
                // A blank response or the literal "0" counts as no data. Both are logged and the
                // cache is left empty.
                var jsonResult = CloundUrlMethod.SetClound("/serve/FunctionAPI.ashx?action=SeleDEZM", "");
                if (string.IsNullOrWhiteSpace(jsonResult) || jsonResult == "0")
                {
                    LogErrorByContext("公路定额 SeleDEZM 返回为空", isUdfCall);
                    return;
                }
                // A malformed JSON body throws here. The exception propagates to 公路定额Core's outer
                // catch, which logs it and returns "".
                var results = JObject.Parse(jsonResult);
                if (!(results["data"] is JArray arr))
                {
                    LogErrorByContext("公路定额 SeleDEZM 返回 data 为空或非数组", isUdfCall);
                    return;
                }
                // Each row has its own try block, so one bad row is logged and skipped without
                // stopping the rest of the import.
                foreach (var item in arr)
                {
                    try
                    {
                        var code = item["DEZMCode"]?.ToString();
                        if (string.IsNullOrWhiteSpace(code))
                        {
                            continue;
                        }
                        var dezmName = item["DEZMName"]?.ToString() ?? "";
                        var unitName = item["UnitName"]?.ToString() ?? "";
                        var unitRate = item["UnitRate"]?.ToString() ?? "";
                        // When codes repeat, the first row wins and later rows with the same code
                        // are ignored.
                        if (!dicSelect.ContainsKey(code))
                        {
                            dicSelect.Add(code, dezmName + "&" + unitName + "&" + unitRate);
                        }
                    }
                    catch (Exception innerEx)
                    {
                        LogErrorByContext("公路定额 SeleDEZM 行导入异常: " + innerEx, isUdfCall);
                    }
                }
            }
        }

        /// <summary>
        /// 在公路定额 UDF 内确保 WastageBasePrice 数据已缓存。
        /// </summary>
        /// <param name="isUdfCall">是否为 UDF 调用，用于区分日志通道。</param>
        private static void EnsureFeoLvCacheLoaded(bool isUdfCall)
        {
            if (dicFeoLv.Count > 0)
            {
                return;
            }
            lock (_deCacheLock)
            {
                if (dicFeoLv.Count > 0)
                {
                    return;
                }
                // Returns null for a blank or "0" response. A body that is not valid JSON throws
                // from inside GetUrlAsync.
                var jsonResult = GetUrlAsync("/serve/FunctionAPI.ashx?action=WastageBasePrice", "");
                if (jsonResult is null)
                {
                    LogErrorByContext("公路定额 WastageBasePrice 返回为空", isUdfCall);
                    return;
                }
                // A response without StatusCode is accepted. Only a StatusCode that is present and
                // not "200" stops the load.
                var statusCode = jsonResult["StatusCode"]?.ToString();
                if (!string.IsNullOrEmpty(statusCode) && statusCode != "200")
                {
                    LogErrorByContext("公路定额 WastageBasePrice StatusCode 非 200: " + statusCode, isUdfCall);
                    return;
                }
                if (!(jsonResult["data"] is JArray arr))
                {
                    LogErrorByContext("公路定额 WastageBasePrice 返回 data 为空或非数组", isUdfCall);
                    return;
                }
                foreach (var item in arr)
                {
                    try
                    {
                        var code = item["DEZMCode"]?.ToString();
                        var gljid = item["GLJID"]?.ToString();
                        var wastage = item["Wastage"]?.ToString();
                        // Rows missing either the code or the material ID are skipped. A missing
                        // wastage value is stored as "".
                        if (string.IsNullOrWhiteSpace(code) || string.IsNullOrWhiteSpace(gljid))
                        {
                            continue;
                        }
                        var key = code + gljid;
                        if (!dicFeoLv.ContainsKey(key))
                        {
                            dicFeoLv.Add(key, wastage ?? "");
                        }
                    }
                    catch (Exception innerEx)
                    {
                        LogErrorByContext("公路定额 WastageBasePrice 行导入异常: " + innerEx, isUdfCall);
                    }
                }
            }
        }

        private static JObject GetUrlAsync(string url, string formData)
        {
            // The response body is parsed only when it is non-blank and not "0". Otherwise null is
            // returned, and the caller treats null as no data.
            JObject jsonResult = null;
            var result = CloundUrlMethod.SetClound(url, formData);
            if (!string.IsNullOrWhiteSpace(result) && result != "0")
            {
                jsonResult = JObject.Parse(result);
            }
            return jsonResult ?? null;
        }
        #endregion
        #region 公路定额UDF
        /// <summary>
        /// 从缓存中精准查询业务定额数据
        /// Precisely query business quota(公路·定额) data from cache
        /// </summary>
        /// <param name="定额代号">定额ID（可为 XXXXXXXX 或 带短横的 1-1-1-1 格式）/Quota ID (XXXXXXXX Or 1-1-1-1 Format with dashes))</param>
        /// <param name="查询类型">查询字段类型编号：0=名称,1=单位,2=费率,3=损耗,4=损耗费率/Type of query field: 0 = name, 1 = unit, 2 = rate, 3 = wastage,4 = wastage rate</param>
        /// <param name="工料机ID代码">材料ID（查询工料机时函数必填）,查询其他参数不需要添加任何值/Inputting Composition ID(Required when search materials)</param>
        /// <returns>匹配的字符串结果，失败时返回 空字符串/Return the Match string result or empty string when fail</returns>
        [ExcelFunction(Name = "公路定额", Description = "该函数用于从易造价的定额数据中，快速查询与“公路工程预算定额”相关的关键信息，包括：\r\n● 项目定额名称\r\n● 单位\r\n● 费率\r\n● 工料机消耗量\r\n● 混凝土定额消耗\r\n支持输入定额编码（如 10101001 或 1-1-1-1），即可按类型获取精确结果。数据来源对接后台标准数据库，确保统一口径、实时同步", Category = "易造价", HelpTopic = "https://help.example/udf/mv6akz7riph59kl0", IsExceptionSafe = true, IsThreadSafe = false)]
        public static string 公路定额(string 定额代号, int 查询类型, string 工料机ID代码)
        {
            try
            {
                // Null arguments are replaced by "" before the core runs, and any exception that
                // escapes is logged to the UDF file and turned into "".
                return 公路定额Core(定额代号 ?? "", 查询类型, 工料机ID代码 ?? "", isUdfCall: true);
            }
            catch (Exception ex)
            {
                try { WriteUdfLog("公路定额 外层异常: " + ex); } catch { }
                return "";
            }
        }

        private static string 公路定额Core(string 定额代号, int 查询类型, string 工料机ID代码, bool isUdfCall)
        {
            // The code is normalised if it contains a dash, both caches are loaded, and the result
            // is then taken from the record for that code or from the wastage table. An unknown
            // code, a failed load or an unsupported type all return "".
            string quotaCode = 定额代号;
            string result = "";
            if (quotaCode == null)
            {
                quotaCode = "";
            }
            if (工料机ID代码 == null)
            {
                工料机ID代码 = "";
            }
            try
            {
                // Any dash sends the code through DEZL's four-part conversion. For example,
                // "1-1-1-1" becomes "10101001" before the lookup.
                if (quotaCode.IndexOf("-", StringComparison.Ordinal) > -1)
                {
                    quotaCode = DEZL(quotaCode, 6, isUdfCall);
                }
                // Both caches are loaded on every call, even when 查询类型 only needs dicSelect. Once
                // they are filled, these calls return immediately.
                EnsureSelectCacheLoaded(isUdfCall);
                EnsureFeoLvCacheLoaded(isUdfCall);

                // The wastage types 3 and 4 are also answered only when the code exists in
                // dicSelect.
                if (dicSelect.ContainsKey(quotaCode))
                {
                    var splitStr = dicSelect[quotaCode].Split('&');

                    try
                    {
                        // 1) 特殊：损耗费率（扫描匹配的多条记录）
                        if (查询类型 == 4)
                        {
                            // Type 4 first narrows dicFeoLv to entries whose key or value contains
                            // the code, ignoring case. It then returns the first one whose key
                            // contains the code followed by "15".
                            foreach (var entry in dicFeoLv.Where(entry => entry.Key.IndexOf(quotaCode, StringComparison.OrdinalIgnoreCase) >= 0 || entry.Value.IndexOf(quotaCode, StringComparison.OrdinalIgnoreCase) >= 0))
                            {
                                if (entry.Key.IndexOf(quotaCode + "15") != -1)
                                {
                                    result = entry.Value;
                                    return result;
                                }
                            }
                            // 没找到则返回空
                        }
                        // 2) 特殊：损耗（需要材料ID）
                        else if (查询类型 == 3)
                        {
                            // Type 3 needs the material ID. The key is the same code-plus-ID join
                            // used when dicFeoLv was filled, and a missing entry leaves the result
                            // "".
                            if (!string.IsNullOrEmpty(工料机ID代码))
                            {
                                var k = quotaCode + 工料机ID代码;
                                if (dicFeoLv.ContainsKey(k))
                                {
                                    result = dicFeoLv[k];
                                }
                            }
                        }
                        // 3) 通用分支：名称/单位/费率…（仅当 idx 合法时执行）
                        else if (splitStr != null && 查询类型 >= 0 && 查询类型 < splitStr.Length)
                        {
                            // Types 0, 1 and 2 return the name, unit and rate segments, in the
                            // order EnsureSelectCacheLoaded joined them.
                            result = splitStr[查询类型];
                        }
                        else
                        {
                            LogErrorByContext("公路定额 查询类型越界或数据分段异常: 查询类型=" + 查询类型, isUdfCall);
                        }
                    }
                    catch (Exception exc)
                    {
                        // Only an exception whose Message equals this exact localized text
                        // triggers the direct lookup. Any other exception in this block is
                        // dropped, and result keeps whatever value it had.
                        if (exc.Message == "已添加了具有相同键的项。")
                        {
                            result = dicFeoLv[quotaCode + 工料机ID代码];
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                // Failures in normalising, loading or looking up are logged on the
                // context-selected channel, and the result stays "".
                LogErrorByContext("公路定额 异常：" + ex, isUdfCall);
            }
            return result;
        }
        /// <summary>
        /// 重新整理定额编码
        /// </summary>
        /// <returns></returns>
        static string DEZL(string DEstr, int DEstyle, bool isUdfCall)
        {
            try
            {
                // This one exact string is passed through unchanged, without any reformatting.
                if (string.Equals(DEstr, "螺旋筋直径", StringComparison.Ordinal)) return DEstr;
                string cZLDEStr;
                int P1, P2, P3;
                string Str1, Str2, Str3, Str4;
                int stlen = DEstr.Length;
                // The full-width minus is replaced one character for one character, so the length
                // stlen measured earlier still matches the string.
                DEstr = DEstr.Replace("－", "-");
                switch (DEstyle)
                {
                    case 6:// 标准格式 1-1-1-1  整  10101001
                        // Exactly three dashes are required. Two, or four, give "", which then
                        // misses the cache.
                        if (Countstr(DEstr, "-") != 3)
                        {
                            cZLDEStr = "";
                        }
                        else
                        {
                            // The search starts at index 1, so a dash in the first position is not
                            // taken as the first separator.
                            P1 = DEstr.IndexOf("-", 1);
                            P2 = DEstr.IndexOf("-", P1 + 1);
                            P3 = DEstr.IndexOf("-", P2 + 1);
                            Str1 = DEstr.Substring(0, P1);
                            Str2 = DEstr.Substring(P1 + 1, P2 - P1 - 1);
                            Str3 = DEstr.Substring(P2 + 1, P3 - P2 - 1);
                            // Str4 is everything after the third dash, because its length is stlen
                            // - P3 - 1, counted back from the end of the string.
                            Str4 = DEstr.Substring(DEstr.Length - (stlen - P3 - 1), stlen - P3 - 1);
                            // Each part is left-padded with zeros and then cut to its last 2, 2
                            // and 3 characters. For example, "2-13-5-12" gives "2"+"13"+"05"+"012"
                            // = "21305012", and an over-long part such as "123" in the second
                            // position keeps only "23".
                            cZLDEStr = Str1 + ("0" + Str2.ToString()).Substring(("0" + Str2.ToString()).Length - 2, 2) + ("0" + Str3.ToString()).Substring(("0" + Str3.ToString()).Length - 2, 2) + ("00" + Str4.ToString()).Substring(("00" + Str4.ToString()).Length - 3, 3);

                        }

                        break;

                    case 3:// 补充定额格式
                        if (Countstr(DEstr, "-") != 2)
                        {
                            cZLDEStr = "";
                        }
                        else
                        {
                            P1 = DEstr.IndexOf("-", 1);
                            P2 = DEstr.IndexOf("-", P1 + 1);
                            Str1 = DEstr.Substring(0, P1 - 1);
                            Str2 = DEstr.Substring(P1 + 1, P2 - P1 - 1);
                            Str4 = DEstr.Substring(DEstr.Length - stlen - P2, stlen - P2);
                            cZLDEStr = Str1 + ("0" + Str2.ToString()).Substring(("0" + Str2.ToString()).Length - 2, 2) + ("00" + Str4.ToString()).Substring(("00" + Str4.ToString()).Length - 3, 3);

                        }

                        break;
                    // Any style other than 6 or 3 gives an empty code.
                    default:
                        {
                            cZLDEStr = "";
                            break;
                        }
                }
                return cZLDEStr;
            }
            catch (Exception ex)
            {
                LogErrorByContext("定额整理 异常：" + ex, isUdfCall);
                // On an exception this message text is returned as if it were a code. It matches
                // no key in dicSelect, so the quota lookup yields "".
                return "定额号格式错误！";
            }
        }

        static int Countstr(string str, string finStr)
        {
            // 统计指定字符出现次数
            int tmpv2;
            // Each character is compared as a one-character string, so finStr must be exactly one
            // character; a longer finStr always counts 0.
            int Discintry = 0;
            for (tmpv2 = 0; tmpv2 < str.Length; tmpv2++)
            {
                if (string.Equals(str.Substring(tmpv2, 1), finStr, StringComparison.Ordinal))
                {
                    Discintry = Discintry + 1;
                }
            }
            return Discintry;
        }
        #endregion

        #region easyjz 
        /// <summary>
        /// This is the length of one turn of a helix, the hypotenuse of the unrolled circumference
        /// πD and the pitch H. Example: D = 1 and H = 0.1 give sqrt(9.8696 + 0.01) ≈ 3.1432, which
        /// rounds to 3.14.
        /// </summary>
        [ExcelFunction(Name = "螺旋筋",Description = "计算一圈螺旋筋的长度，参数有螺圈中心直径、螺距,公式为:Sqr((Pi * D) ^ 2 + H ^ 2)",Category = "易造价", HelpTopic = "https://help.example/udf/uqyy4r1ggt6ga9xw")]
        public static double 螺旋筋(double 螺旋筋直径, double 螺旋筋单圈高度) => Math.Round(Math.Sqrt(Math.Pow(3.141592653589793 * 螺旋筋直径, 2) + Math.Pow(螺旋筋单圈高度, 2)), 2);

        /// <summary>
        /// 计算圆台形螺旋筋长度（龙贝格积分法）
        /// </summary>
        /// <param name="高度">圆台总高度（米）</param>
        /// <param name="螺距">螺旋筋的螺距（米）</param>
        /// <param name="上口直径">圆台上口外径（米）</param>
        /// <param name="下口直径">圆台下口外径（米）</param>
        /// <returns>螺旋筋总长度（米）</returns>
        [ExcelFunction(
            Name = "圆台螺旋筋",
            Description = "计算圆台形螺旋筋长度（龙贝格积分法），参数：高度、螺距、上口直径、下口直径",
            Category = "易造价",  HelpTopic = "https://help.example/udf/mqltlh4wnvgxbmk4")]
        public static double 圆台螺旋筋(double 高度, double 螺距, double 上口直径, double 下口直径)
        {
            // Both diameters are halved to radii, and the radius changes linearly from the top
            // radius at height 0 to the bottom radius at the full height.
            double r1 = 上口直径 / 2;    // 上半径
            double r2 = 下口直径 / 2;    // 下半径
            // A zero 高度 makes this slope infinite or NaN. That value flows into the integral and
            // the result rather than raising an exception.
            double dRdH = (r2 - r1) / 高度; // 半径随高度的变化率

            // 被积函数：半径随高度变化时的弧长微元
            Func<double, double> integrand = z =>
            {
                // With θ = 2πz/螺距, the helix point (r cosθ, r sinθ, z) has ds/dz = sqrt(1 + r'² +
                // (r·θ')²). When the two diameters are equal, this is constant and L equals the
                // number of turns times sqrt((πD)² + 螺距²), the same length per turn that 螺旋筋
                // returns.
                double radius = r1 + dRdH * z;              // 当前高度的螺旋半径
                double deriv = radius * 2 * Math.PI / 螺距;  // 角度变化率
                return Math.Sqrt(1 + dRdH * dRdH + deriv * deriv);
            };

            // 使用龙贝格积分法（误差极小，显著优于梯形法）  
            double L = RombergIntegrate(integrand, 0, 高度, tol: 1e-6, maxIter: 8);     
            // 保留两位结果返回
            return Math.Round(L, 2);
        }
        /// <summary>
        /// 龙贝格积分法求定积分
        /// </summary>
        /// <param name="f">被积函数</param>
        /// <param name="a">积分下限</param>
        /// <param name="b">积分上限</param>
        /// <param name="tol">误差容忍度（如1e-6）</param>
        /// <param name="maxIter">最大迭代次数（如10）</param>
        /// <returns>积分值</returns>
        private static double RombergIntegrate(Func<double, double> f, double a, double b, double tol, int maxIter)
        {
            // Row n of R holds estimates from 2^n panels, and column m holds the m-th Richardson
            // extrapolation. Only the lower triangle m ≤ n is ever filled.
            double[,] R = new double[maxIter, maxIter];

            // 初始化第一列（梯形）
            R[0, 0] = (f(a) + f(b)) * (b - a) / 2;

            // 主逻辑
            for (int n = 1; n < maxIter; n++)
            {
                // 1. 梯形法递归一次
                int n_trape = 1 << (n - 1);
                // h is the panel width at this level. For n = 1 it is half the whole interval, and
                // the single new sample is the midpoint.
                double h = (b - a) / (1 << n);
                double sum = 0;
                for (int i = 1; i <= n_trape; i++)
                    sum += f(a + (2 * i - 1) * h);

                // Halving the previous trapezoid and adding only the new midpoints reuses every
                // earlier function value. With maxIter 8 the finest row uses 128 panels and 129
                // samples in total.
                R[n, 0] = 0.5 * R[n - 1, 0] + h * sum;

                // 2. 逐项外推
                for (int m = 1; m <= n; m++)
                {
                    // Each extrapolation step removes the next even-order error term, using the
                    // weights 4^m. For m = 1 this gives Simpson's rule.
                    R[n, m] = R[n, m - 1] + (R[n, m - 1] - R[n - 1, m - 1]) / (Math.Pow(4, m) - 1);
                }

                // The method stops as soon as two successive diagonal values differ by less than
                // tol.
                if (Math.Abs(R[n, n] - R[n - 1, n - 1]) < tol)
                    return R[n, n];
            }
            // If tol is never met, the most extrapolated value is returned anyway. maxIter must be
            // at least 1 for the array and this index to be valid, and with 1 the result is the
            // plain trapezoid R[0,0].
            return R[maxIter - 1, maxIter - 1];
        }


        /// <summary>
        /// 计算跨墩门架（龙门吊）重量
        /// </summary>
        /// <param name="kj">桥梁标准跨径（单位：m）。不输入参数时默认为 20。仅支持：20、30</param>
        /// <param name="high">门架高度（单位：m）。不输入参数时默认为 9。仅支持：9、12、16</param>
        /// <returns>返回跨墩门架重量（单位：T）(Double)</returns>
        [ExcelFunction(Name = "跨墩门架", Description = "根据标准跨径与门架高度返回跨墩门架（龙门吊）的参考质量（单位：吨），数据来源于《公路工程预算定额 JTG/T B06-02-2007》。", Category = "易造价", HelpTopic = "https://help.example/udf/hdw1txedlzmuqo57")]
        public static object 跨墩门架(
    [ExcelArgument(Name = "桥梁标准跨径(kj)", Description = "桥梁的标准跨径，单位为米。不输入时默认为20米。支持输入：20、30。")] object kj = null,
    [ExcelArgument(Name = "门架高度(high)",Description = "跨墩门架的总高度，单位为米。不输入时默认为9米。支持输入：9、12、16。")] object high = null)
        {
            // Each argument defaults when it is omitted. A number cell such as 30 arrives as a
            // double, its text "30" parses, and 20.5 fails parsing and returns #VALUE!.
            double result = 0;
            int kjval;
            if (kj == null || kj is ExcelMissing) kjval = 20;
            else
            {
                if (int.TryParse(kj.ToString(), out int i)) kjval = i;
                else return ExcelError.ExcelErrorValue;

            }
            int highval;
            if (high == null || high is ExcelMissing) highval = 9;
            else
            {
                if (int.TryParse(high.ToString(), out int ih)) highval = ih;
                else return ExcelError.ExcelErrorValue;

            }

            // Only five height and span pairs have a value: height 9 or 12 with span 20 or 30, and
            // height 16 with span 30 only. Every other pair returns #VALUE!.
            switch (highval)
            {
                case 9:
                    switch (kjval)
                    {
                        case 20:
                            result = 29.7;
                            break;

                        case 30:
                            result = 35.2;
                            break;

                        default:
                            return ExcelError.ExcelErrorValue;
                    }
                    break;
                case 12:
                    switch (kjval)
                    {
                        case 20:
                            result = 43.9;
                            break;

                        case 30:
                            result = 52.5;
                            break;

                        default:
                            return ExcelError.ExcelErrorValue;

                    }
                    break;
                case 16:
                    switch (kjval)
                    {
                        case 30:
                            result = 73.9;
                            break;

                        default:
                            return ExcelError.ExcelErrorValue;
                    }
                    break;
                default:
                    return ExcelError.ExcelErrorValue;
            }
            return result;
        }

        /// <summary>
        /// 导梁重量
        /// </summary>
        /// <param name="标准跨径">桥梁标准跨径，单位：米（默认30m）/Standard span length in meters (default: 30m).</param>
        /// <returns>返回导梁重量，单位：吨/Returns girder weight in tons</returns>
        [ExcelFunction(
    Name = "导梁质量",
    Description = "根据标准跨径返回导梁的重量（单位：吨），数据来源于《公路工程预算定额 JTG/T B06-02-2007》。",
    Category = "易造价", HelpTopic = "https://help.example/udf/xnbl34ldc27khogh")]
        public static object 导梁质量(
    [ExcelArgument(Name = "标准跨径",Description = "输入标准跨径（单位：米），如13、16、20、25等。不输入参数时默认为30米。")] object 标准跨径 = null)
        {
            // Omitting the span means 30. Text or a fractional number that does not parse as an
            // int gives #VALUE!.
            double result = 0;
            int kjval;

            if (标准跨径 == null || 标准跨径 is ExcelMissing)
                kjval = 30;
            else
            {
                if (int.TryParse(标准跨径.ToString(), out int i))
                    kjval = i;
                else
                    return ExcelError.ExcelErrorValue;
            }

            // Only the seven listed spans have values. Any other span, even one between two listed
            // spans, gives #VALUE! rather than an interpolated weight.
            switch (kjval)
            {
                case 13: result = 43.5; break;
                case 16: result = 46.2; break;
                case 20: result = 53.1; break;
                case 25: result = 115.7; break;
                case 30: result = 130.0; break;
                case 40: result = 165.0; break;
                case 50: result = 200.0; break;
                default: return ExcelError.ExcelErrorValue;
            }

            return result;
        }

        /// <summary>
        /// 架桥机质量
        /// </summary>
        /// <param name="标准跨径">桥梁标准跨径，单位：米（默认30m）/Standard span length in meters (default: 30m).</param>
        /// <returns>返回架桥机的重量，单位：吨/Returns the weight of the bridge launching gantry, in tons.</returns>
        [ExcelFunction(
    Name = "架桥机质量",
    Description = "根据标准跨径返回架桥机的重量（单位：吨），数据来源于《公路工程预算定额 JTG/T B06-02-2007》。",
    Category = "易造价", HelpTopic = "https://help.example/udf/xnbl34ldc27khogh")]
        public static object 架桥机质量(
[ExcelArgument(Name = "标准跨径",Description = "输入标准跨径（单位：米），如13、16、20、25等。不输入参数时默认为30米。")] object 标准跨径 = null)
        {
            // This function parses its argument the same way as 导梁质量 and uses the same seven spans
            // and values.
            double result = 0;
            int kjval;

            if (标准跨径 == null || 标准跨径 is ExcelMissing)
                kjval = 30;
            else
            {
                if (int.TryParse(标准跨径.ToString(), out int i))
                    kjval = i;
                else
                    return ExcelError.ExcelErrorValue;
            }

            switch (kjval)
            {
                case 13: result = 43.5; break;
                case 16: result = 46.2; break;
                case 20: result = 53.1; break;
                case 25: result = 115.7; break;
                case 30: result = 130.0; break;
                case 40: result = 165.0; break;
                case 50: result = 200.0; break;
                default: return ExcelError.ExcelErrorValue;
            }

            return result;
        }

        /// <summary>
        /// 悬臂吊机质量（按块件质量区间取值）
        /// </summary>
        /// <param name="块件质量t">块件质量（单位：吨）。按规则向上取最近一档</param>
        /// <returns>返回悬臂吊机重量，单位：吨/Returns the weight of the cantilever crane, in tons.</returns>
        [ExcelFunction(
    Name = "悬臂吊机",
    Description = "根据块件重量返回所需悬臂吊机的重量（单位：吨），数据来源于《公路工程预算定额 JTG/T B06-02-2007》。",
    Category = "易造价", HelpTopic = "https://help.example/udf/tfylgpa34xlwp51v")]
        public static object 悬臂吊机(
[ExcelArgument(Name = "块件质量t",Description = "输入块件重量（单位：吨），如34、50、80、100等。将根据定额规则取向上最近一档值。")] int 块件质量t)
        {
            // 区分值与对应结果
            int[] thresholds = { 50, 70, 100, 130, 150, 200 };
            // The lookup picks the first threshold that is at least the input. For example, 34
            // gives 47.4, 60 gives 59.8 and 200 gives 180.0, while anything above 200 gives
            // #VALUE!. Zero and negative inputs take the first band.
            double[] outputs = { 47.4, 59.8, 90.0, 117.0, 135.0, 180.0 };

            for (int i = 0; i < thresholds.Length; i++)
            {
                if (块件质量t <= thresholds[i])
                {
                    return outputs[i];
                }
            }

            return ExcelError.ExcelErrorValue;
        }

        /// <summary>
        /// 悬浇挂篮质量
        /// </summary>
        /// <param name="块件质量t">块件质量(t).</param>
        /// <param name="类型">类型(0  查定额经验值 、4 40%、5 50%).</param>
        /// <returns>返回悬浇挂篮质量(t)/Returns hanging basket quality(T).</returns>
        [ExcelFunction(
            Name = "悬浇挂篮",
            Description = "根据块件重量及类型，返回悬浇挂篮质量（单位：吨）。类型=0表示查定额经验值，4表示40%，5表示50%。",
            Category = "易造价", HelpTopic = "https://help.example/udf/wordqlozh1vpx5lu")]
        public static object 悬浇挂篮(object 块件质量t, object 类型 = null)
        {
            // Only a numeric cell is accepted. Text, a blank or a missing argument gives #VALUE!.
            if (!(块件质量t is double)) return ExcelError.ExcelErrorValue;
            // Convert.ToInt32 rounds half to even, so 100.5 becomes 100 and 101.5 becomes 102
            // before any comparison.
            int enterWork = Convert.ToInt32(块件质量t);
            int type = 0;
            // Only a numeric 类型 is read. Text such as "4" and an omitted argument both leave type
            // at 0, which means the table lookup.
            if (类型 is double)
            {
                var DireType = (double)类型;
                type = Convert.ToInt32(DireType);
            }
            if (type == 4)
            {
                // Types 4 and 5 scale the rounded mass directly. For example, 120 with type 4
                // gives 48.
                return Math.Round(enterWork * 0.4, 2);
            }
            else if (type == 5)
            {
                return Math.Round(enterWork * 0.5, 2);
            }
            else
            {
                // Same first-threshold rule as 悬臂吊机. For example, 120 gives 63.3 and 150 gives
                // 105.0, while above 200 the loop ends and the method returns #VALUE!.
                int[] thresholds = { 100, 130, 150, 200 };
                double[] outputs = { 55.5, 63.3, 105.0, 140.0 };
                for (int i = 0; i < thresholds.Length; i++)
                {
                    if (enterWork <= thresholds[i])
                    {
                        return outputs[i];
                    }
                }
            }
            return ExcelError.ExcelErrorValue;
        }


        /// <summary>
        /// 密度获取
        /// </summary>
        /// <param name="材料名称">材料名称.</param>
        /// <returns>返回密度值/Returns Density value</returns>
        [ExcelFunction(
    Name = "密度",
    Description = "根据材料名称返回其密度值。如果材料未收录或发生错误，将返回相应的错误值。",
    Category = "易造价", HelpTopic = "https://help.example/udf/fqeu3bl0217024cg")]
        public static object 密度(string 材料名称)
        {
            // 材料数据文件位于程序目录下的 Resources 文件夹
            string filePath = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Resources", "materialData.csv");

            try
            {
                // The CSV is opened and read again on every call, and the file is searched from
                // the top. A missing file throws and is reported as #VALUE!.
                using (StreamReader sr = new StreamReader(filePath))
                {
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        // Each line is split on commas and the first field is compared without
                        // regard to case, so the first matching row wins, and a header row is
                        // tested like any other line.
                        string[] parts = line.Split(',');
                        if (parts[0].Trim().Equals(材料名称, StringComparison.OrdinalIgnoreCase))
                        {
                            // The value is parsed with the current culture. A matching row whose
                            // second field does not parse gives #VALUE!.
                            if (double.TryParse(parts[1].Trim(), out double 密度))
                            {
                                return 密度;
                            }
                            else
                            {
                                return ExcelError.ExcelErrorValue; // #VALUE!
                            }
                        }
                    }
                }
            }

            catch (Exception)
            {
                return ExcelError.ExcelErrorValue; // #VALUE!
            }

            // #N/A is returned only after the whole file was read with no row matching.
            return ExcelError.ExcelErrorNA; // #N/A
        }

        /// <summary>
        /// 运距整理
        /// </summary>
        /// <param name="ysde">运输定额.</param>
        /// <param name="distance">距离（千米）.</param>
        /// <returns>返回计算后运距/Returns Calculated transportation distance</returns>
        [ExcelFunction(
    Name = "运距", Description = "计算运距的函数",
    Category = "易造价", HelpTopic = "https://help.example/udf/mgl50coa5gzq5xwq")]
        public static string 运距(int ysde, double distance)
        {

            // Builds a comma-separated text from a tier digit chosen by distance, the ysde number,
            // a rounded count and a label. For example, ysde 12 and distance 3.2 give
            // "1,121,4,运距3km,".
            string endStr = string.Empty;

            // Distances above 1 and up to 5 add digit 1, above 5 and up to 10 add digit 2, and
            // everything else, including 1 or less and above 10, adds digit 3. The digit is joined
            // to ysde as text, so 12 becomes "121".
            if (distance <= 5 && distance > 1)
            {
                // The count is (distance − 1) × 2 rounded half to even. For example, 3.2 gives
                // 4.4, which becomes 4, and 2.25 gives 2.5, which becomes 2.
                endStr = "1," + ysde.ToString() + 1.ToString() + "," + Math.Round((distance - 1) * 2, 0).ToString() + ",运距" + Math.Round(distance, 0).ToString() + "km,";
            }
            else if (distance <= 10 && distance > 5)
            {
                endStr = "1," + ysde.ToString() + 2.ToString() + "," + Math.Round((distance - 1) * 2, 0).ToString() + ",运距" + Math.Round(distance, 0).ToString() + "km,";
            }
            else
            {
                endStr = "1," + ysde.ToString() + 3.ToString() + "," + Math.Round((distance - 1) * 2, 0).ToString() + ",运距" + Math.Round(distance, 0).ToString() + "km,";
            }

            return endStr;

        }


        /// <summary>
        /// 计算公路土石方压实系数
        /// </summary>
        /// <param name="土石方类别">土石方类别（可选）：松土、普通土、硬土、石方</param>
        /// <param name="公路等级">公路等级（可选）：0=在二级及以上公路上（默认）；1=三、四级公路</param>
        /// <returns>返回压实系数(Double)。</returns>
        /// <remarks>
        /// 本函数依据《公路工程预算定额 JTG/T 3832-2018》关于压实系数的规定。
        /// </remarks>
        [ExcelFunction(
    Name = "公路土石方压实系数",
    Description = "根据公路等级与土石方类别，返回压实系数。数据来源：《公路工程预算定额 JTG/T 3832-2018》。",
    Category = "易造价", HelpTopic = "https://help.example/udf/gwoo59m5lr8sueu6")]
        public static object 公路土石方压实系数(
    [ExcelArgument(Description = "土石方类别：可选值为 松土、普通土、硬土、石方，默认值为“普通土”。", Name = "土石方类别")] object 土石方类别 = null,
    [ExcelArgument(Description = "公路等级：0=二级及以上公路（默认），1=三、四级公路。", Name = "公路等级")] object 公路等级 = null)
        {
            // Both arguments default when omitted: the category to 普通土 and the level to 0.
            string category = "普通土"; // 默认值
            int level = 0;

            // 处理土石方类别参数
            if (土石方类别 != null && !(土石方类别 is ExcelMissing))
            {
                // The category is matched only after trimming, so " 硬土 " works, but a number or
                // any other word fails validation and gives #VALUE!.
                category = 土石方类别.ToString().Trim();
            }

            // 处理公路等级参数
            if (公路等级 != null && !(公路等级 is ExcelMissing))
            {
                // A number cell 1 becomes "1" and parses, while text that is not an integer gives
                // #VALUE! here.
                if (!int.TryParse(公路等级.ToString(), out level))
                {
                    return ExcelError.ExcelErrorValue; // 非法输入
                }
            }

            // 合法值校验
            if (!new[] { "松土", "普通土", "硬土", "石方" }.Contains(category) || (level != 0 && level != 1))
            {
                return ExcelError.ExcelErrorValue;
            }

            // Each array holds the level-0 value at index 0 and the level-1 value at index 1. For
            // example, 硬土 with level 1 returns 1.00.
            var coefficientTable = new Dictionary<string, double[]>
    {
        { "松土", new double[] { 1.23, 1.11 } },
        { "普通土", new double[] { 1.16, 1.05 } },
        { "硬土", new double[] { 1.09, 1.00 } },
        { "石方", new double[] { 0.92, 0.84 } }
    };

            return coefficientTable[category][level];
        }

        /// <summary>
        /// 根据钢筋直径（mm）返回对应单位重（kg/m）
        /// </summary>
        /// <param name="d">钢筋直径，单位毫米 (mm)</param>
        /// <returns>返回钢筋单位重（kg/m）。(Double)</returns>
        [ExcelFunction(Name = "钢筋单位重", Description = "根据钢筋直径（单位mm）返回该规格钢筋的单位重（kg/m），数据来源为《GB1499》。支持常见钢筋规格：6~40mm。", Category = "易造价", HelpTopic = "https://help.example/udf/lz08dwq7y3x1k0lz")]
        public static double 钢筋单位重(
    [ExcelArgument(Name = "钢筋直径(mm)", Description = "钢筋的公称直径（单位：毫米），如6、8、10、12等。仅支持国标常用直径。")] int d)
        {
            // An unlisted diameter returns 0 rather than an error, so a sum over bad inputs
            // quietly undercounts.
            double unitWeight = 0;

            switch (d)
            {
                case 6: unitWeight = 0.222; break;
                case 8: unitWeight = 0.395; break;
                case 10: unitWeight = 0.617; break;
                case 12: unitWeight = 0.888; break;
                case 14: unitWeight = 1.210; break;
                case 16: unitWeight = 1.580; break;
                case 18: unitWeight = 2.000; break;
                case 20: unitWeight = 2.470; break;
                case 22: unitWeight = 2.980; break;
                case 25: unitWeight = 3.850; break;
                case 28: unitWeight = 4.830; break;
                case 32: unitWeight = 6.310; break;
                case 36: unitWeight = 7.990; break;
                case 40: unitWeight = 9.870; break;
            }

            return unitWeight;
        }

        /// <summary>
        /// 根据钢筋直径（mm）返回对应单位重（kg/m）
        /// </summary>
        /// <param name="钢筋直径按mm计">钢筋直径，单位毫米 (mm)</param>
        /// <returns>钢筋的公称质量（每米质量），单位为 kg/m。(Double)</returns>
        [ExcelFunction(Name = "钢筋公称质量", Description = "根据钢筋直径（单位mm）返回该钢筋的公称质量（kg/m），即每米理论重量。与《GB1499》标准一致。", Category = "易造价", HelpTopic = "https://help.example/udf/lz08dwq7y3x1k0lz")]
        public static double 钢筋公称质量([ExcelArgument(Name = "钢筋直径(mm)", Description = "输入钢筋直径（单位：毫米），如10、12、16 等，仅支持国标常用规格。")] int 钢筋直径按mm计)
        {
            // Uses the same table as 钢筋单位重, and an unlisted diameter also gives 0.
            double unitWeight = 0;

            switch (钢筋直径按mm计)
            {
                case 6: unitWeight = 0.222; break;
                case 8: unitWeight = 0.395; break;
                case 10: unitWeight = 0.617; break;
                case 12: unitWeight = 0.888; break;
                case 14: unitWeight = 1.210; break;
                case 16: unitWeight = 1.580; break;
                case 18: unitWeight = 2.000; break;
                case 20: unitWeight = 2.470; break;
                case 22: unitWeight = 2.980; break;
                case 25: unitWeight = 3.850; break;
                case 28: unitWeight = 4.830; break;
                case 32: unitWeight = 6.310; break;
                case 36: unitWeight = 7.990; break;
                case 40: unitWeight = 9.870; break;
            }

            return unitWeight;
        }

        /// <summary>
        /// 计算钢筋外径（适用于带肋钢筋）
        /// </summary>
        /// <param name="d">钢筋公称直径（单位：mm）</param>
        /// <returns>返回钢筋的外径（单位：mm）。(Double);</returns>
        /// <remarks>
        /// 输入的钢筋直径必须为以下标准值之一：
        /// 6, 8, 10, 12, 14, 16, 18, 20, 22, 25, 28, 32, 36, 40；
        /// 否则将返回错误信息。
        /// </remarks>
        [ExcelFunction(Description = "根据钢筋公称直径（mm）计算其外径，适用于带肋钢筋。输入非法直径将返回错误值。", Name = "钢筋外径", Category = "易造价", HelpTopic = "https://help.example/udf/yaybl224pev2wki9")]
        public static object 钢筋外径(
    [ExcelArgument(Name = "钢筋公称直径(mm)", Description = "钢筋规格公称直径，如6、8、10、12等。仅支持标准值，输入其他数值将返回错误。")] int d)
        {
            // Unlike the two weight functions, an unlisted diameter here gives #VALUE! instead of
            // 0.
            switch (d)
            {
                case 6: return 7;
                case 8: return 9.3;
                case 10: return 11.6;
                case 12: return 13.9;
                case 14: return 16.2;
                case 16: return 18.4;
                case 18: return 20.5;
                case 20: return 22.7;
                case 22: return 25.1;
                case 25: return 28.4;
                case 28: return 31.6;
                case 32: return 35.8;
                case 36: return 40.2;
                case 40: return 44.5;
                default: return ExcelError.ExcelErrorValue;
            }
        }
        /// <summary>
        /// 现行钢护筒重量计算（查表线性插值，JTG/T B06-02-2007）。
        /// 支持直径：100~350（超出范围返回 0）。
        /// </summary>
        /// <param name="d">孔径直径</param>
        /// <returns>返回现行钢护筒重量。(Double)</returns>
        [ExcelFunction(Name = "钢护筒", Description = "钢护筒", Category = "易造价")]
        public static double 钢护筒(int d)
        {
            // 现行钢护筒重量，依据JTG/T B06-02-2007原表
            double result = 0;
            // The two arrays are parallel: weight[i] belongs to diam[i], and diam is strictly
            // ascending, which both the scan and the interpolation rely on.
            int[] diam = new int[] { 100, 120, 130, 140, 150, 160, 170, 180, 190, 200, 210, 220, 230, 240, 250, 260, 270, 280, 290, 300, 310, 320, 330, 340, 350 };
            double[] weight = new double[] { 267.0, 390.0, 449.33, 508.67, 568.00, 638.20, 708.40, 778.60, 848.80, 919.00, 1036.00, 1153.00, 1270.00, 1387.00, 1504.00, 1595.40, 1686.80, 1778.20, 1869.60, 1961.00, 2084.00, 2207.00, 2330.00, 2453.00, 2576.00 };
            // Diameters outside 100–350 return 0, with no error value.
            if (d >= 100 && d <= 350)
            {
                // The scan stops at the first table diameter that is at least d, and it always
                // stops because d ≤ 350, the last entry.
                int i = 0;
                while (d > diam[i]) i++;
                // For d = 100 there is no lower neighbour, so the first weight is used directly.
                // Otherwise the value is interpolated between entries i−1 and i. For example, d =
                // 125 gives 390 + 59.33 / 10 × 5 = 419.665, which rounds to 419.7, and an exact
                // table diameter returns its own weight.
                if (d == 100)
                    result = Math.Round(weight[i], 1);
                else
                    result = Math.Round(weight[i - 1] + (weight[i] - weight[i - 1]) / (diam[i] - diam[i - 1]) * (d - diam[i - 1]), 1);
            }
            return result;
        }

        /// <summary>
        /// 07版钢护筒计算
        /// </summary>
        /// <param name="d">孔径直径，支持 100~350（超出范围返回 0）.</param>
        /// <returns>返回07版钢护筒重量/Returns Calculated 07 version steel casing .(Double)</returns>
        [ExcelFunction(Name = "钢护筒07版", Description = "钢护筒", Category = "易造价")]
        public static double 钢护筒07版(int d)
        {
            double result = 0;
            int[] d1 = { 100, 120, 130, 140, 150, 160, 170, 180, 190, 200, 210, 220, 230, 240, 250, 260, 270, 280, 290, 300, 310, 320, 330, 340, 350 };
            double[] k1 = { 170.20, 238.20, 255.23, 272.27, 289.30, 331.26, 373.22, 415.18, 457.14, 499.10, 521.80, 544.50, 567.20, 589.90, 612.60, 671.58, 730.56, 789.54, 848.52, 907.50, 977.84, 1048.18, 1118.52, 1188.86, 1259.20 };

            if (d >= 100 && d <= 350)
            {
                // The scan starts at index 1, so the interval below always exists. For d = 100,
                // d1[1] = 120 is already at least d, the fraction is 0 and the result is k1[0],
                // 170.2.
                int icount = 1;
                while (true)
                {
                    if (d <= d1[icount])
                    {
                        // Example: d = 110 falls in the 100–120 interval and gives 170.2 + 68.0 /
                        // 20 × 10 = 204.2.
                        result = Math.Round(k1[icount - 1] + (k1[icount] - k1[icount - 1]) / (d1[icount] - d1[icount - 1]) * (d - d1[icount - 1]), 1);
                        break;
                    }
                    else
                    {
                        icount += 1;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// 92版钢护筒计算
        /// </summary>
        /// <param name="d">孔径直径，支持 100~250（超出范围返回 0）.</param>
        /// <returns>返回92版钢护筒重量/Returns Calculated 92 version steel casing.(Double)</returns>
        [ExcelFunction(Name = "九二钢护筒", Description = "九二钢护筒", Category = "易造价")]
        public static double 九二钢护筒(int d)
        {
            double result = 0;
            int[] d1 = { 100, 120, 150, 200, 250 };
            double[] k1 = { 167.00, 231.30, 280.10, 472.80, 580.30 };

            if (d >= 100 && d <= 250)
            {
                // Same interpolation scheme over five points, limited to 100–250. For example, d =
                // 160 lies between 150 and 200 and gives 280.1 + 192.7 / 50 × 10 = 318.64, which
                // rounds to 318.6.
                int icount = 1;
                while (true)
                {
                    if (d <= d1[icount])
                    {
                        result = Math.Round(k1[icount - 1] + (k1[icount] - k1[icount - 1]) / (d1[icount] - d1[icount - 1]) * (d - d1[icount - 1]), 1);
                        break;
                    }
                    else
                    {
                        icount += 1;
                    }
                }
            }

            return result;
        }
        #endregion
    }
}
