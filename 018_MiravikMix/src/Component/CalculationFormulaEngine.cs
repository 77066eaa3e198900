using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Miravik.Mix.Component
{
    /// <summary>
    /// 计算稿（计算表格）的公式引擎：计算“计算公式”列的文本。
    ///
    /// 计算式规则：
    ///   [注释]、【注释】（可嵌套）不参与计算；× ÷ ＋ － ／ 与全角括号、{ } 换成 * / + - / ( )；
    ///   π 为 PI()，‰ 为 /1000；数值或右括号后的 x/X（后面跟着运算数）当乘号；
    ///   运算符 + - * / ^ % 与括号，优先级同 Excel：负号 &gt; % &gt; ^（左结合）&gt; * / &gt; + -；
    ///   多行计算式逐行计算后相加；
    ///   与其它行代号（不区分大小写）同名的独立名称取该行的结果；
    ///   含单元格引用、函数、引号、比较或连接符的行交给宿主（Excel）计算，代号先换成数值。
    /// </summary>
    public class CalculationFormulaEngine
    {
        private static readonly Regex CellAddressPattern = new Regex(@"^[A-Za-z]{1,3}[0-9]{1,7}$", RegexOptions.CultureInvariant);
        private static readonly string[] ReservedNames = { "TRUE", "FALSE", "NULL", "AND", "OR" };

        /// <summary>
        /// 计算各行。代号引用按依赖顺序求值；依赖链再长也不递归。
        /// </summary>
        /// <param name="rows">计算稿的行</param>
        /// <param name="knownCodes">行之外已知的代号数值（行内同名代号优先）；可为 null</param>
        /// <param name="cancellation">取消标记；可为 null</param>
        /// <param name="hostEvaluator">
        /// 宿主计算：(行号, 以 "=" 开头的 Excel 公式) → 数值，算不出时为 null。
        /// 为 null 时（预览）需宿主计算的行为 HostReference。
        /// </param>
        public CalculationFormulaBatch Calculate(List<CalculationFormulaRow> rows, IDictionary<string, double> knownCodes,
            CancellationToken? cancellation, Func<int, string, double?> hostEvaluator)
        {
            var batch = new CalculationFormulaBatch();
            if (rows == null || rows.Count == 0)
            {
                return batch;
            }
            var known = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            if (knownCodes != null)
            {
                foreach (var pair in knownCodes)
                {
                    if (!string.IsNullOrWhiteSpace(pair.Key)) known[pair.Key.Trim()] = pair.Value;
                }
            }

            // 代号 → 定义它的行（只收有效代号）。
            var owners = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);
            var items = new List<RowWork>(rows.Count);
            for (int index = 0; index < rows.Count; index++)
            {
                CalculationFormulaRow row = rows[index] ?? new CalculationFormulaRow();
                RowWork work = Prepare(row);
                items.Add(work);
                string code = row.Code?.Trim();
                if (!string.IsNullOrEmpty(code) && ValidateCode(code) == null)
                {
                    if (!owners.TryGetValue(code, out List<int> list)) owners[code] = list = new List<int>();
                    list.Add(index);
                }
            }

            // 解析每行引用的代号：未定义、重复、引用本行立即出错；其余记为依赖边。
            var dependents = new List<int>[items.Count];
            var pending = new int[items.Count];
            for (int index = 0; index < items.Count; index++)
            {
                RowWork work = items[index];
                if (work.Error != null) continue;
                foreach (string name in work.References)
                {
                    if (owners.TryGetValue(name, out List<int> defined))
                    {
                        if (defined.Count > 1)
                        {
                            work.Error = "代号“" + name + "”重复（第" + string.Join("、", defined.Select(i => items[i].Row.Row)) + "行）";
                            break;
                        }
                        int owner = defined[0];
                        if (owner == index)
                        {
                            work.Error = "计算式引用了本行的代号“" + name + "”";
                            break;
                        }
                        work.Dependencies[name] = owner;
                    }
                    else if (!known.ContainsKey(name) && !IsHostName(name))
                    {
                        work.Error = "未定义的代号“" + name + "”";
                        break;
                    }
                }
                if (work.Error != null)
                {
                    work.Dependencies.Clear();
                    continue;
                }
                foreach (int owner in work.Dependencies.Values.Distinct())
                {
                    (dependents[owner] ?? (dependents[owner] = new List<int>())).Add(index);
                    pending[index]++;
                }
            }

            // 依赖顺序求值（Kahn）：无未完成依赖的行先算。
            var ready = new Queue<int>();
            for (int index = 0; index < items.Count; index++)
            {
                if (pending[index] == 0) ready.Enqueue(index);
            }
            while (ready.Count > 0)
            {
                cancellation?.ThrowIfCancellationRequested();
                int index = ready.Dequeue();
                Evaluate(items[index], items, known, hostEvaluator, batch);
                if (dependents[index] == null) continue;
                foreach (int next in dependents[index])
                {
                    if (--pending[next] == 0) ready.Enqueue(next);
                }
            }

            // 剩下的行处在循环引用中，或依赖循环中的行。
            var blocked = new HashSet<RowWork>(items.Where(work => !work.Done));
            foreach (RowWork work in items.Where(blocked.Contains))
            {
                string through = work.Dependencies.First(d => !items[d.Value].Done || blocked.Contains(items[d.Value])).Key;
                Finish(work, CalculationValueState.DependencyError, null, "循环引用：代号“" + through + "”");
            }

            foreach (RowWork work in items)
            {
                batch.Results.Add(work.Result);
            }
            return batch;
        }

        /// <summary>
        /// 把计算式文本整理成 Excel 公式正文（不含 "="）：去掉注释，换掉中文/全角运算符与括号，
        /// 乘号 x 换成 *，每行去掉首尾空白，去掉空行，行间以 "\n" 分隔。引号内的文字不变。
        /// </summary>
        public static string NormalizeExpression(string textExpression)
        {
            if (string.IsNullOrEmpty(textExpression))
            {
                return string.Empty;
            }
            var builder = new StringBuilder(textExpression.Length);
            foreach (Segment segment in Scan(textExpression))
            {
                switch (segment.Kind)
                {
                    case SegmentKind.Comment:
                        break;
                    case SegmentKind.LineBreak:
                        builder.Append('\n');
                        break;
                    case SegmentKind.TimesX:
                        builder.Append('*');
                        break;
                    case SegmentKind.Symbol:
                        builder.Append(MapSymbol(segment.Text));
                        break;
                    default:
                        builder.Append(segment.Text);
                        break;
                }
            }
            return string.Join("\n", builder.ToString().Split('\n')
                .Select(line => line.Trim())
                .Where(line => line.Length > 0));
        }

        /// <summary>
        /// 把计算式里独立出现的代号（不区分大小写；不是函数名、不属于单元格/工作表引用、不在引号
        /// 或注释里）换成数值。数值按固定区域书写，负数加括号。
        /// </summary>
        public static string ReplaceCodes(string expression, Dictionary<string, double> values)
        {
            if (string.IsNullOrEmpty(expression) || values == null || values.Count == 0)
            {
                return expression ?? string.Empty;
            }
            var lookup = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in values)
            {
                if (pair.Key != null && !lookup.ContainsKey(pair.Key)) lookup[pair.Key] = pair.Value;
            }
            var builder = new StringBuilder(expression.Length);
            foreach (Segment segment in Scan(expression))
            {
                if (segment.Kind == SegmentKind.Name && segment.IsBare && lookup.TryGetValue(segment.Text, out double value))
                {
                    builder.Append(FormatNumber(value));
                }
                else
                {
                    builder.Append(segment.Text);
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// 检查代号是否可用；可用时返回 null，否则返回原因。
        /// </summary>
        public static string ValidateCode(string code)
        {
            if (string.IsNullOrWhiteSpace(code))
            {
                return "代号不能为空";
            }
            if (code.Length > 255)
            {
                return "代号不能超过255个字符";
            }
            if (char.IsDigit(code[0]))
            {
                return "代号不能以数字开头";
            }
            if (code.Any(c => !IsNamePart(c)))
            {
                return "代号只能由文字、字母、数字和下划线组成";
            }
            if (ReservedNames.Contains(code.ToUpperInvariant()))
            {
                return "代号不能使用保留字“" + code + "”";
            }
            if (CellAddressPattern.IsMatch(code))
            {
                return "代号不能与单元格地址“" + code + "”相同";
            }
            return null;
        }

        #region 求值

        private sealed class RowWork
        {
            public CalculationFormulaRow Row;
            public List<List<Segment>> Lines = new List<List<Segment>>();
            public List<bool> HostLines = new List<bool>();
            public List<string> References = new List<string>();
            public Dictionary<string, int> Dependencies = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            public string Error;
            public bool IsEmpty;
            public bool Done;
            public CalculationFormulaResult Result;
        }

        private sealed class FormulaException : Exception
        {
            public FormulaException(string message) : base(message) { }
        }

        /// <summary>整理计算式、分行、找出代号引用，判断哪些行要交给宿主。</summary>
        private static RowWork Prepare(CalculationFormulaRow row)
        {
            var work = new RowWork { Row = row };
            string normalized = NormalizeExpression(row.Expression);
            if (normalized.Length == 0)
            {
                work.IsEmpty = true;
                return work;
            }
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in normalized.Split('\n'))
            {
                List<Segment> tokens = Scan(line).Where(s => s.Kind != SegmentKind.Space).ToList();
                bool host = false;
                foreach (Segment token in tokens)
                {
                    switch (token.Kind)
                    {
                        case SegmentKind.Quoted:
                            host = true;
                            break;
                        case SegmentKind.Symbol:
                            if ("+-*/^%()".IndexOf(token.Text[0]) < 0) host = true;
                            break;
                        case SegmentKind.Name:
                            if (token.IsGlued)
                            {
                                work.Error = "计算式有误：无法识别“" + token.Text + "”（" + line + "）";
                                return work;
                            }
                            if (!token.IsBare)
                            {
                                host = true;
                            }
                            else
                            {
                                // 单元格地址样的名称与 TRUE/FALSE 不是代号时交给宿主（在 Evaluate 中判断）。
                                token.MaybeHost = IsHostName(token.Text);
                                if (seen.Add(token.Text)) work.References.Add(token.Text);
                            }
                            break;
                    }
                }
                work.Lines.Add(tokens);
                work.HostLines.Add(host);
            }
            return work;
        }

        private static bool IsHostName(string name)
        {
            return CellAddressPattern.IsMatch(name)
                || name.Equals("TRUE", StringComparison.OrdinalIgnoreCase)
                || name.Equals("FALSE", StringComparison.OrdinalIgnoreCase);
        }

        private static void Evaluate(RowWork work, List<RowWork> items, Dictionary<string, double> known,
            Func<int, string, double?> hostEvaluator, CalculationFormulaBatch batch)
        {
            if (work.IsEmpty)
            {
                Finish(work, CalculationValueState.Empty, null, null);
                return;
            }
            if (work.Error != null)
            {
                Finish(work, CalculationValueState.DependencyError, null, work.Error);
                return;
            }

            // 代号的值：来自依赖行或外部已知值。单元格地址样的名称不是代号时交给宿主。
            var values = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            bool waitsForHost = false;
            foreach (string name in work.References)
            {
                if (work.Dependencies.TryGetValue(name, out int owner))
                {
                    RowWork source = items[owner];
                    CalculationFormulaResult result = source.Result;
                    string where = "代号“" + name + "”（第" + source.Row.Row + "行）";
                    switch (result.State)
                    {
                        case CalculationValueState.Value:
                            values[name] = result.Value.Value;
                            break;
                        case CalculationValueState.HostReference:
                            waitsForHost = true;
                            break;
                        case CalculationValueState.Empty:
                            if (CalculationFormulaResult.TryGetNumber(source.Row.ExistingResult, out double existing))
                            {
                                values[name] = existing;
                                break;
                            }
                            Finish(work, CalculationValueState.DependencyError, null, where + "没有计算结果");
                            return;
                        default:
                            Finish(work, CalculationValueState.DependencyError, null, where + "有错误：" + result.Error);
                            return;
                    }
                }
                else if (known.TryGetValue(name, out double value))
                {
                    values[name] = value;
                }
            }

            double total = 0;
            for (int index = 0; index < work.Lines.Count; index++)
            {
                List<Segment> tokens = work.Lines[index];
                bool host = work.HostLines[index] || tokens.Any(t => t.MaybeHost && !work.Dependencies.ContainsKey(t.Text) && !known.ContainsKey(t.Text));
                if (host)
                {
                    batch.HasHostReferences = true;
                }
                if (waitsForHost)
                {
                    continue;
                }
                try
                {
                    if (!host)
                    {
                        total += new Parser(tokens, values).Run();
                        continue;
                    }
                    if (hostEvaluator == null)
                    {
                        waitsForHost = true;
                        continue;
                    }
                    string formula = "=" + ReplaceCodes(string.Concat(tokens.Select(t => t.Text)), values);
                    double? hostValue = hostEvaluator(work.Row.Row, formula);
                    if (!hostValue.HasValue || double.IsNaN(hostValue.Value) || double.IsInfinity(hostValue.Value))
                    {
                        throw new FormulaException("Excel 无法计算：" + formula);
                    }
                    total += hostValue.Value;
                }
                catch (FormulaException ex)
                {
                    Finish(work, CalculationValueState.DependencyError, null, ex.Message);
                    return;
                }
            }

            if (waitsForHost)
            {
                Finish(work, CalculationValueState.HostReference, null, "含单元格引用或函数，写入后由 Excel 计算");
                return;
            }
            if (double.IsNaN(total) || double.IsInfinity(total))
            {
                Finish(work, CalculationValueState.DependencyError, null, "计算结果超出数值范围");
                return;
            }
            Finish(work, CalculationValueState.Value, total, null);
        }

        private static void Finish(RowWork work, CalculationValueState state, double? value, string error)
        {
            object existing = work.Row.ExistingResult;
            object output;
            switch (state)
            {
                case CalculationValueState.Value:
                    output = value.Value;
                    break;
                case CalculationValueState.DependencyError:
                    output = null;
                    break;
                default:
                    output = existing;
                    break;
            }
            work.Result = new CalculationFormulaResult
            {
                Row = work.Row.Row,
                State = state,
                Value = value,
                Error = error,
                OutputValue = output,
                NeedsWrite = (state == CalculationValueState.Value || state == CalculationValueState.DependencyError)
                    && !CalculationFormulaResult.SameValue(existing, output)
            };
            work.Done = true;
        }

        /// <summary>
        /// 算术表达式（+ - * / ^ % 与括号）的递归下降求值，优先级同 Excel。
        /// </summary>
        private sealed class Parser
        {
            private readonly List<Segment> tokens;
            private readonly Dictionary<string, double> values;
            private int position;

            public Parser(List<Segment> tokens, Dictionary<string, double> values)
            {
                this.tokens = tokens;
                this.values = values;
            }

            public double Run()
            {
                double result = Sum();
                if (position < tokens.Count)
                {
                    throw Invalid("多余的“" + tokens[position].Text + "”");
                }
                return Check(result);
            }

            private double Sum()
            {
                double left = Product();
                while (Accept('+') || Accept('-'))
                {
                    char op = tokens[position - 1].Text[0];
                    double right = Product();
                    left = Check(op == '+' ? left + right : left - right);
                }
                return left;
            }

            private double Product()
            {
                double left = Power();
                while (Accept('*') || Accept('/'))
                {
                    char op = tokens[position - 1].Text[0];
                    double right = Power();
                    if (op == '/' && right == 0)
                    {
                        throw new FormulaException("除数为零");
                    }
                    left = Check(op == '*' ? left * right : left / right);
                }
                return left;
            }

            private double Power()
            {
                double left = Unary();
                while (Accept('^'))
                {
                    double right = Unary();
                    if (left == 0 && right < 0)
                    {
                        throw new FormulaException("除数为零");
                    }
                    left = Check(Math.Pow(left, right));
                }
                return left;
            }

            private double Unary()
            {
                if (Accept('-')) return -Unary();
                if (Accept('+')) return Unary();
                double value = Primary();
                while (Accept('%'))
                {
                    value /= 100;
                }
                return value;
            }

            private double Primary()
            {
                if (position >= tokens.Count)
                {
                    throw Invalid("计算式不完整");
                }
                Segment token = tokens[position++];
                switch (token.Kind)
                {
                    case SegmentKind.Number:
                        return token.Number;
                    case SegmentKind.Name:
                        if (values.TryGetValue(token.Text, out double value)) return value;
                        throw new FormulaException("未定义的代号“" + token.Text + "”");
                    case SegmentKind.Symbol when token.Text == "(":
                        double inner = Sum();
                        if (!Accept(')'))
                        {
                            throw Invalid("缺少右括号");
                        }
                        return inner;
                    default:
                        throw Invalid("无法识别“" + token.Text + "”");
                }
            }

            private bool Accept(char symbol)
            {
                if (position < tokens.Count && tokens[position].Kind == SegmentKind.Symbol && tokens[position].Text[0] == symbol)
                {
                    position++;
                    return true;
                }
                return false;
            }

            private FormulaException Invalid(string reason)
            {
                return new FormulaException("计算式有误：" + reason + "（" + string.Concat(tokens.Select(t => t.Text)) + "）");
            }

            private static double Check(double value)
            {
                if (double.IsNaN(value))
                {
                    throw new FormulaException("计算结果不是有效数值");
                }
                if (double.IsInfinity(value))
                {
                    throw new FormulaException("计算结果超出数值范围");
                }
                return value;
            }
        }

        #endregion

        #region 词法

        private enum SegmentKind
        {
            Space,
            LineBreak,
            Comment,
            Quoted,
            Name,
            Number,
            Symbol,
            /// <summary>当乘号用的 x/X。</summary>
            TimesX
        }

        private sealed class Segment
        {
            public SegmentKind Kind;
            public int Start;
            public string Text;
            public double Number;
            /// <summary>名称后面是左括号。</summary>
            public bool IsFunction;
            /// <summary>名称挨着 $ ! : . 或引号，是单元格/工作表引用的一部分。</summary>
            public bool IsQualified;
            /// <summary>名称紧跟在字母或数字后面（例如 "2m" 的 m）。</summary>
            public bool IsGlued;
            /// <summary>单元格地址样或 TRUE/FALSE 的独立名称。</summary>
            public bool MaybeHost;

            public bool IsBare
            {
                get { return Kind == SegmentKind.Name && !IsFunction && !IsQualified && !IsGlued; }
            }
        }

        private static bool IsNamePart(char value)
        {
            return char.IsLetterOrDigit(value) || value == '_';
        }

        private static bool IsAsciiDigit(char value)
        {
            return value >= '0' && value <= '9';
        }

        /// <summary>
        /// 把文本切成段；各段依次相接即原文。与计算表格着色（CalculationSheetPart.BuildHighlightRuns）
        /// 用同样的规则识别注释、引号、乘号 x 与独立名称。
        /// </summary>
        private static List<Segment> Scan(string text)
        {
            var segments = new List<Segment>();
            bool previousIsValue = false;
            int index = 0;
            while (index < text.Length)
            {
                int start = index;
                char character = text[index];
                SegmentKind kind;
                if (character == '\r' || character == '\n')
                {
                    index += character == '\r' && index + 1 < text.Length && text[index + 1] == '\n' ? 2 : 1;
                    kind = SegmentKind.LineBreak;
                    previousIsValue = false;
                }
                else if (char.IsWhiteSpace(character))
                {
                    while (index < text.Length && char.IsWhiteSpace(text[index]) && text[index] != '\r' && text[index] != '\n') index++;
                    kind = SegmentKind.Space;
                }
                else if (character == '\'' || character == '"')
                {
                    // 引号内原样保留；连写两个引号表示引号本身。
                    index++;
                    while (index < text.Length)
                    {
                        char current = text[index++];
                        if (current == character)
                        {
                            if (index >= text.Length || text[index] != character) break;
                            index++;
                        }
                    }
                    kind = SegmentKind.Quoted;
                    previousIsValue = true;
                }
                else if (character == '[' || character == '【')
                {
                    // 注释可嵌套；缺右括号时到文本末尾。
                    char close = character == '[' ? ']' : '】';
                    int level = 1;
                    index++;
                    while (index < text.Length && level > 0)
                    {
                        char current = text[index++];
                        if (current == character) level++;
                        else if (current == close) level--;
                    }
                    kind = SegmentKind.Comment;
                }
                else if ((character == 'x' || character == 'X') && previousIsValue && IsTimesX(text, index))
                {
                    index++;
                    kind = SegmentKind.TimesX;
                    previousIsValue = false;
                }
                else if (character == 'π' || character == 'Π')
                {
                    index++;
                    kind = SegmentKind.Symbol;
                    previousIsValue = true;
                }
                else if (char.IsLetter(character) || character == '_')
                {
                    index++;
                    while (index < text.Length && IsNamePart(text[index])) index++;
                    kind = SegmentKind.Name;
                    previousIsValue = true;
                }
                else if (IsAsciiDigit(character) || (character == '.' && index + 1 < text.Length && IsAsciiDigit(text[index + 1])))
                {
                    while (index < text.Length && IsAsciiDigit(text[index])) index++;
                    if (index < text.Length && text[index] == '.')
                    {
                        index++;
                        while (index < text.Length && IsAsciiDigit(text[index])) index++;
                    }
                    if (index + 1 < text.Length && (text[index] == 'E' || text[index] == 'e'))
                    {
                        int exponent = index + 1;
                        if (exponent < text.Length && (text[exponent] == '+' || text[exponent] == '-')) exponent++;
                        if (exponent < text.Length && IsAsciiDigit(text[exponent]))
                        {
                            index = exponent;
                            while (index < text.Length && IsAsciiDigit(text[index])) index++;
                        }
                    }
                    kind = SegmentKind.Number;
                    previousIsValue = true;
                }
                else
                {
                    index++;
                    kind = SegmentKind.Symbol;
                    previousIsValue = ")）}".IndexOf(character) >= 0;
                }
                var segment = new Segment { Kind = kind, Start = start, Text = text.Substring(start, index - start) };
                if (kind == SegmentKind.Number)
                {
                    segment.Number = double.Parse(segment.Text, NumberStyles.Float, CultureInfo.InvariantCulture);
                }
                segments.Add(segment);
            }
            ClassifyNames(text, segments);
            return segments;
        }

        private static bool IsTimesX(string text, int index)
        {
            char previous = index > 0 ? text[index - 1] : '\0';
            bool boundedPrefix = index == 0 || !IsNamePart(previous) || char.IsDigit(previous);
            int next = index + 1;
            while (next < text.Length && char.IsWhiteSpace(text[next]) && text[next] != '\r' && text[next] != '\n') next++;
            if (!boundedPrefix || next >= text.Length)
            {
                return false;
            }
            char operand = text[next];
            return char.IsDigit(operand) || char.IsLetter(operand) || operand == '_' || "(（{.$".IndexOf(operand) >= 0;
        }

        private static void ClassifyNames(string text, List<Segment> segments)
        {
            for (int index = 0; index < segments.Count; index++)
            {
                Segment segment = segments[index];
                if (segment.Kind != SegmentKind.Name) continue;

                int before = segment.Start - 1;
                while (before >= 0 && char.IsWhiteSpace(text[before])) before--;
                Segment next = null;
                for (int after = index + 1; after < segments.Count; after++)
                {
                    if (segments[after].Kind == SegmentKind.Space || segments[after].Kind == SegmentKind.Comment) continue;
                    next = segments[after];
                    break;
                }
                char nextCharacter = next != null && next.Kind == SegmentKind.Symbol ? next.Text[0] : '\0';

                segment.IsFunction = nextCharacter == '(' || nextCharacter == '（' || nextCharacter == '{';
                segment.IsQualified = (before >= 0 && "$!:.'".IndexOf(text[before]) >= 0)
                    || (nextCharacter != '\0' && "$!:.".IndexOf(nextCharacter) >= 0);
                bool afterTimes = index > 0 && segments[index - 1].Kind == SegmentKind.TimesX;
                segment.IsGlued = !afterTimes && segment.Start > 0 && IsNamePart(text[segment.Start - 1]);
            }
        }

        private static string MapSymbol(string symbol)
        {
            switch (symbol)
            {
                case "＋": return "+";
                case "－": return "-";
                case "×": return "*";
                case "÷":
                case "／": return "/";
                case "（":
                case "{": return "(";
                case "）":
                case "}": return ")";
                case "π":
                case "Π": return "PI()";
                case "‰": return "/1000";
                default: return symbol;
            }
        }

        private static string FormatNumber(double value)
        {
            string text = value.ToString("R", CultureInfo.InvariantCulture);
            return value < 0 ? "(" + text + ")" : text;
        }

        #endregion
    }
}
