/*
 * Loads a JSON catalog of modules, each holding options with input fields and metrics. It checks
 * user inputs against the chosen option's field limits. It then evaluates every metric expression
 * twice, once with the lower and once with the upper coefficient K, giving a range and a value
 * selected by mode. Before evaluation, expressions are rewritten: K becomes a numeric literal,
 * field keys become {key} placeholders, and spaces are removed. A small recursive-descent parser
 * handles + - * /, parentheses, unary minus, decimal literals and placeholders. Catalog and
 * expression faults raise InvalidDataException, while input problems raise ArgumentException. The
 * remaining classes are the JSON shapes for catalog, request and result.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Miravik.Mix.Controls;
using Newtonsoft.Json;
using Excel = Microsoft.Office.Interop.Excel;

namespace MelraTec.Component
{
    /// <summary>建筑指标目录与计算引擎。</summary>
    public static class BuildingQuantityCalcEngine
    {
        private const string RESOURCE_NAME = "MelraTec.CostHtml.BuildingQuantityCatalog.json";
        /// <summary>
        /// The catalog text is read at most once per process, but LoadCatalog deserializes a fresh
        /// object graph on every call, so callers never share mutable catalog objects.
        /// </summary>
        private static readonly Lazy<string> CatalogJson = new Lazy<string>(ReadCatalogJson);
        /// <summary>
        /// Matches a letter followed by letters, digits or underscores at word boundaries. Numeric
        /// literals such as 1.5 are never matched and pass through unchanged.
        /// </summary>
        private static readonly Regex Identifier = new Regex(@"\b[A-Za-z][A-Za-z0-9_]*\b", RegexOptions.Compiled);

        public static BuildingQuantityCatalog LoadCatalog()
        {
            var catalog = JsonConvert.DeserializeObject<BuildingQuantityCatalog>(CatalogJson.Value);
            // Exactly 13 modules are required; a null catalog, a missing module list or any other
            // count is treated as a damaged catalog.
            if (catalog == null || catalog.Modules == null || catalog.Modules.Count != 13)
            {
                throw new InvalidDataException("建筑指标目录不完整，请重新生成易造价。");
            }
            return catalog;
        }

        /// <summary>
        /// Steps run in a fixed order: resolve module and option by exact id, validate the mode,
        /// validate every field, then evaluate metrics in catalog order. The first problem found
        /// throws, and no partial result is returned.
        /// </summary>
        public static BuildingQuantityResult Calculate(BuildingQuantityRequest request)
        {
            if (request == null) throw new ArgumentException("请先选择速算功能并填写参数。");
            var catalog = LoadCatalog();
            var module = catalog.Modules.FirstOrDefault(x => x.Id == request.ModuleId);
            if (module == null) throw new ArgumentException("没有找到所选速算功能，请重新选择。");
            var option = module.Options.FirstOrDefault(x => x.Id == request.OptionId);
            if (option == null) throw new ArgumentException("请选择适用的项目或结构类型。");
            // A blank mode defaults to "mid". Comparison is ordinal and case-sensitive, so "Mid"
            // is rejected.
            var selectionMode = string.IsNullOrWhiteSpace(request.SelectionMode) ? "mid" : request.SelectionMode;
            if (selectionMode != "lower" && selectionMode != "mid" && selectionMode != "upper")
            {
                throw new ArgumentException("取值方式只能为下限、区间中值或上限。");
            }
            var values = new Dictionary<string, double>(StringComparer.Ordinal);
            var inputs = new List<BuildingQuantityInputValue>();
            // Every field of the option must have an input, while extra input keys are ignored.
            // Only field keys enter values, so expressions can reference nothing else. A null
            // Inputs dictionary is reported as the first field being missing.
            foreach (var field in option.Fields)
            {
                double value;
                if (request.Inputs == null || !request.Inputs.TryGetValue(field.Key, out value))
                {
                    throw new ArgumentException("请填写“" + field.Label + "”。");
                }
                if (double.IsNaN(value) || double.IsInfinity(value)) throw new ArgumentException("“" + field.Label + "”必须是有效数字。");
                // Bounds are inclusive. Zero is also rejected when AllowZero is false, even if it
                // lies inside the range. With Min 0 and AllowZero false the message reads "greater
                // than 0"; with Min 1 it reads "not less than 1".
                if (value < field.Min || value > field.Max || (!field.AllowZero && value == 0))
                {
                    throw new ArgumentException("“" + field.Label + "”应" +
                        (field.Min == 0 && !field.AllowZero ? "大于 " : "不小于 ") +
                        Format(field.Min) + "，且不大于 " + Format(field.Max) + " " + field.Unit + "。");
                }
                if (field.Integer && value != Math.Truncate(value)) throw new ArgumentException("“" + field.Label + "”必须是整数。");
                // Dictionary.Add throws if the catalog lists two fields with the same key in one
                // option.
                values.Add(field.Key, value);
                inputs.Add(new BuildingQuantityInputValue { Key = field.Key, Label = field.Label, Unit = field.Unit, Value = value });
            }
            var result = new BuildingQuantityResult
            {
                ModuleId = module.Id,
                OptionId = option.Id,
                Title = module.Name,
                OptionName = option.Name,
                DisplayTitle = module.DisplayName,
                DisplayOptionName = option.DisplayName,
                UserNotes = (new[] { module.Warning, option.Warning }).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().ToList(),
                SelectionMode = selectionMode,
                SelectionLabel = selectionMode == "lower" ? "区间下限" : (selectionMode == "upper" ? "区间上限" : "区间中值"),
                Source = string.IsNullOrWhiteSpace(option.Source) ? module.Source : option.Source,
                Inputs = inputs,
                Notes = catalog.Notes.Concat(module.Notes).Concat(option.Notes).Distinct().ToList()
            };
            foreach (var metric in option.Metrics)
            {
                // Coefficients must be non-negative, with upper not below lower. Equal
                // coefficients are allowed and give a single value.
                if (metric.CoefficientLower < 0 || metric.CoefficientUpper < metric.CoefficientLower)
                {
                    throw new InvalidDataException("指标上下限配置不正确：" + metric.Label);
                }
                // For expression "A*K/100" with coefficients 0.8 and 1.2, this yields
                // "{A}*0.8/100" and "{A}*1.2/100". With A = 500 they evaluate to 4 and 6.
                var lowerExpression = ExpandExpression(metric.Expression, metric.CoefficientLower, values);
                var upperExpression = ExpandExpression(metric.Expression, metric.CoefficientUpper, values);
                var lowerCore = Evaluate(lowerExpression, values);
                var upperCore = Evaluate(upperExpression, values);
                // An expression can fall as K rises. For "A/K" with A = 6 and K from 2 to 3, the
                // results are 3 and 2. Lower and upper and their expression texts are then swapped
                // so Lower ≤ Upper and each text matches its bound.
                var reversed = lowerCore > upperCore;
                var lower = lowerCore > upperCore ? upperCore : lowerCore;
                var upper = reversed ? lowerCore : upperCore;
                var lowerText = reversed ? upperExpression : lowerExpression;
                var upperText = reversed ? lowerExpression : upperExpression;
                var isRange = upper > lower;
                // "lower", or a collapsed range, uses the lower text and "upper" uses the upper
                // text. Otherwise the mean is built as text and evaluated, for example
                // "({A}*0.8/100+{A}*1.2/100)/2" = 5. The shown formula is then exactly the one
                // computed.
                var selectedExpression = selectionMode == "lower" || !isRange ? lowerText :
                    selectionMode == "upper" ? upperText : "(" + lowerText + "+" + upperText + ")/2";
                var value = Evaluate(selectedExpression, values);
                // The check runs after all three evaluations. A negative lower bound or an upper
                // bound above 1e18 rejects the whole calculation as an input problem.
                if (lower < 0 || upper > 1e18) throw new ArgumentException("计算结果超出支持范围，请检查输入参数。");
                result.Items.Add(new BuildingQuantityResultItem
                {
                    Id = metric.Id,
                    Label = metric.Label,
                    Unit = metric.Unit,
                    DisplayLabel = metric.DisplayLabel,
                    DisplayBasis = metric.DisplayBasis,
                    Secondary = metric.Secondary,
                    Lower = lower,
                    Upper = upper,
                    Value = value,
                    IsRange = isRange,
                    Formula = DisplayExpression(selectedExpression, inputs),
                    Basis = metric.Basis,
                    Note = metric.Note,
                    Digits = metric.Digits,
                    ExpressionLower = lowerText,
                    ExpressionUpper = upperText,
                    ExpressionValue = selectedExpression
                });
            }
            // Added once per result, only when at least one metric shows a real range.
            if (result.Items.Any(x => x.IsRange)) result.Notes.Add("区间中值为结果上下限的算术平均值，不代表推荐值；按项目条件选择适用取值。");
            return result;
        }

        /// <summary>
        /// The embedded resource is preferred; if it is absent,
        /// CostHtml\BuildingQuantityCatalog.json under the application base directory is read
        /// instead. The strict UTF-8 decoder throws on invalid bytes rather than substituting
        /// characters.
        /// </summary>
        private static string ReadCatalogJson()
        {
            using (var stream = typeof(BuildingQuantityCalcEngine).Assembly.GetManifestResourceStream(RESOURCE_NAME))
            {
                if (stream != null)
                {
                    using (var reader = new StreamReader(stream, new UTF8Encoding(false, true))) return reader.ReadToEnd();
                }
            }
            var fallback = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CostHtml", "BuildingQuantityCatalog.json");
            if (!File.Exists(fallback)) throw new FileNotFoundException("缺少建筑指标目录，请重新生成易造价。", fallback);
            return File.ReadAllText(fallback, new UTF8Encoding(false, true));
        }

        /// <summary>
        /// Each identifier is replaced: K becomes the formatted coefficient, a known field key
        /// becomes "{key}", and any other name throws. Only space characters are then stripped, so
        /// other whitespace reaches the parser and fails there. A field keyed "K" would always be
        /// replaced by the coefficient.
        /// </summary>
        private static string ExpandExpression(string expression, double coefficient, IDictionary<string, double> values)
        {
            if (string.IsNullOrWhiteSpace(expression)) throw new InvalidDataException("指标缺少计算式。");
            return Identifier.Replace(expression, match =>
            {
                if (match.Value == "K") return Format(coefficient);
                if (!values.ContainsKey(match.Value)) throw new InvalidDataException("指标引用了未知参数：" + match.Value);
                return "{" + match.Value + "}";
            }).Replace(" ", "");
        }

        /// <summary>
        /// A fresh parser is used per expression. A NaN or infinite result, such as overflow from
        /// multiplying very large inputs, is reported as an input problem.
        /// </summary>
        private static double Evaluate(string expression, IDictionary<string, double> values)
        {
            var parser = new ArithmeticParser(expression, values);
            var result = parser.Parse();
            if (double.IsInfinity(result) || double.IsNaN(result)) throw new ArgumentException("计算结果无效，请检查参数或除数。");
            return result;
        }

        /// <summary>
        /// Placeholders become "label(value)", then * and / become × and ÷. For example,
        /// "{A}*0.8/100" with A labelled 面积 and set to 500 shows as "面积(500)×0.8÷100". Any * or /
        /// inside a label is converted too.
        /// </summary>
        private static string DisplayExpression(string expression, IList<BuildingQuantityInputValue> inputs)
        {
            foreach (var input in inputs)
            {
                expression = expression.Replace("{" + input.Key + "}", input.Label + "(" + Format(input.Value) + ")");
            }
            return expression.Replace("*", "×").Replace("/", "÷");
        }

        private static string Format(double value)
        {
            // Invariant culture keeps '.' as the decimal separator, which the parser requires. The
            // custom format prints fixed-point digits with up to 16 decimals and no trailing
            // zeros, so 2.0 gives "2" and 0.80 gives "0.8".
            return value.ToString("0.################", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Precedence runs from Sum (+, -) over Product (*, /) to Atom, and both binary levels fold
        /// left to right. _position is the single cursor that all levels advance.
        /// </summary>
        private sealed class ArithmeticParser
        {
            private readonly string _text;
            private readonly IDictionary<string, double> _values;
            private int _position;

            public ArithmeticParser(string text, IDictionary<string, double> values)
            {
                _text = text;
                _values = values;
            }

            public double Parse()
            {
                var result = Sum();
                // Anything left unread, such as a stray ")" or a letter, makes the whole
                // expression invalid.
                if (_position != _text.Length) throw new InvalidDataException("指标计算式含不支持的内容。");
                return result;
            }

            private double Sum()
            {
                var result = Product();
                // Folding left means "8-3-2" evaluates as (8-3)-2 = 3.
                while (_position < _text.Length && (_text[_position] == '+' || _text[_position] == '-'))
                {
                    var operation = _text[_position++];
                    var right = Product();
                    result = operation == '+' ? result + right : result - right;
                }
                return result;
            }

            private double Product()
            {
                var result = Atom();
                while (_position < _text.Length && (_text[_position] == '*' || _text[_position] == '/'))
                {
                    var operation = _text[_position++];
                    var right = Atom();
                    // An exact zero divisor is reported as an input problem before the division
                    // could yield infinity.
                    if (operation == '/' && right == 0) throw new ArgumentException("计算式的除数不能为 0。");
                    result = operation == '*' ? result * right : result / right;
                }
                return result;
            }

            private double Atom()
            {
                if (_position >= _text.Length) throw new InvalidDataException("指标计算式不完整。");
                var character = _text[_position];
                if (character == '(')
                {
                    _position++;
                    var result = Sum();
                    // The closing parenthesis is consumed only on a match; end of text or another
                    // character means the brackets do not pair.
                    if (_position >= _text.Length || _text[_position++] != ')') throw new InvalidDataException("指标计算式括号不配对。");
                    return result;
                }
                if (character == '-')
                {
                    _position++;
                    // Unary minus binds to one atom only, so "-2*3" is (-2)*3 and "--2" is 2.
                    return -Atom();
                }
                if (character == '{')
                {
                    // The key runs to the first following '}'. The value is looked up again in the
                    // same dictionary ExpandExpression checked, so known keys always resolve.
                    var end = _text.IndexOf('}', ++_position);
                    if (end < 0) throw new InvalidDataException("指标参数引用不完整。");
                    var key = _text.Substring(_position, end - _position);
                    _position = end + 1;
                    double value;
                    if (!_values.TryGetValue(key, out value)) throw new InvalidDataException("指标参数不存在：" + key);
                    return value;
                }
                var start = _position;
                while (_position < _text.Length && (char.IsDigit(_text[_position]) || _text[_position] == '.')) _position++;
                double number;
                if (start == _position || !double.TryParse(_text.Substring(start, _position - start), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out number))
                {
                    throw new InvalidDataException("指标计算式中的数字无效。");
                }
                return number;
            }
        }
    }

    /// <summary>
    /// Collection properties start as empty lists, so catalog entries that leave an array out still
    /// enumerate safely in Calculate.
    /// </summary>
    public sealed class BuildingQuantityCatalog
    {
        [JsonProperty("version")] public string Version { get; set; }
        [JsonProperty("title")] public string Title { get; set; }
        [JsonProperty("sourceTitle")] public string SourceTitle { get; set; }
        [JsonProperty("notes")] public List<string> Notes { get; set; } = new List<string>();
        [JsonProperty("modules")] public List<BuildingQuantityModule> Modules { get; set; } = new List<BuildingQuantityModule>();
    }

    public sealed class BuildingQuantityModule
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("displayName")] public string DisplayName { get; set; }
        [JsonProperty("tip")] public string Tip { get; set; }
        [JsonProperty("warning")] public string Warning { get; set; }
        [JsonProperty("category")] public string Category { get; set; }
        [JsonProperty("description")] public string Description { get; set; }
        [JsonProperty("icon")] public string Icon { get; set; }
        [JsonProperty("source")] public string Source { get; set; }
        [JsonProperty("notes")] public List<string> Notes { get; set; } = new List<string>();
        [JsonProperty("options")] public List<BuildingQuantityOption> Options { get; set; } = new List<BuildingQuantityOption>();
    }

    public sealed class BuildingQuantityOption
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("displayName")] public string DisplayName { get; set; }
        [JsonProperty("displayGroup")] public string DisplayGroup { get; set; }
        [JsonProperty("tip")] public string Tip { get; set; }
        [JsonProperty("warning")] public string Warning { get; set; }
        [JsonProperty("group")] public string Group { get; set; }
        [JsonProperty("description")] public string Description { get; set; }
        [JsonProperty("source")] public string Source { get; set; }
        [JsonProperty("notes")] public List<string> Notes { get; set; } = new List<string>();
        [JsonProperty("fields")] public List<BuildingQuantityField> Fields { get; set; } = new List<BuildingQuantityField>();
        [JsonProperty("metrics")] public List<BuildingQuantityMetric> Metrics { get; set; } = new List<BuildingQuantityMetric>();
    }

    public sealed class BuildingQuantityField
    {
        [JsonProperty("key")] public string Key { get; set; }
        [JsonProperty("label")] public string Label { get; set; }
        [JsonProperty("unit")] public string Unit { get; set; }
        [JsonProperty("defaultValue")] public double DefaultValue { get; set; }
        [JsonProperty("min")] public double Min { get; set; }
        [JsonProperty("max")] public double Max { get; set; }
        [JsonProperty("integer")] public bool Integer { get; set; }
        [JsonProperty("allowZero")] public bool AllowZero { get; set; }
        [JsonProperty("help")] public string Help { get; set; }
    }

    public sealed class BuildingQuantityMetric
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("label")] public string Label { get; set; }
        [JsonProperty("displayLabel")] public string DisplayLabel { get; set; }
        [JsonProperty("displayBasis")] public string DisplayBasis { get; set; }
        [JsonProperty("secondary")] public bool Secondary { get; set; }
        [JsonProperty("unit")] public string Unit { get; set; }
        [JsonProperty("expression")] public string Expression { get; set; }
        [JsonProperty("coefficientLower")] public double CoefficientLower { get; set; }
        [JsonProperty("coefficientUpper")] public double CoefficientUpper { get; set; }
        [JsonProperty("basis")] public string Basis { get; set; }
        [JsonProperty("note")] public string Note { get; set; }
        /// <summary>
        /// Copied through to the result item unchanged; Calculate neither rounds nor checks it.
        /// </summary>
        [JsonProperty("digits")] public int Digits { get; set; }
    }

    public sealed class BuildingQuantityRequest
    {
        [JsonProperty("moduleId")] public string ModuleId { get; set; }
        [JsonProperty("optionId")] public string OptionId { get; set; }
        [JsonProperty("selectionMode")] public string SelectionMode { get; set; }
        /// <summary>
        /// May deserialize as null when the page omits "inputs"; Calculate reports that as a
        /// missing field.
        /// </summary>
        [JsonProperty("inputs")] public Dictionary<string, double> Inputs { get; set; }
    }

    public sealed class BuildingQuantityInputValue
    {
        [JsonProperty("key")] public string Key { get; set; }
        [JsonProperty("label")] public string Label { get; set; }
        [JsonProperty("unit")] public string Unit { get; set; }
        [JsonProperty("value")] public double Value { get; set; }
    }

    /// <summary>
    /// Items are appended by Calculate in the option's metric order, one per metric.
    /// </summary>
    public sealed class BuildingQuantityResult
    {
        [JsonProperty("moduleId")] public string ModuleId { get; set; }
        [JsonProperty("optionId")] public string OptionId { get; set; }
        [JsonProperty("title")] public string Title { get; set; }
        [JsonProperty("optionName")] public string OptionName { get; set; }
        [JsonProperty("displayTitle")] public string DisplayTitle { get; set; }
        [JsonProperty("displayOptionName")] public string DisplayOptionName { get; set; }
        [JsonProperty("selectionMode")] public string SelectionMode { get; set; }
        [JsonProperty("selectionLabel")] public string SelectionLabel { get; set; }
        [JsonProperty("source")] public string Source { get; set; }
        [JsonProperty("userNotes")] public List<string> UserNotes { get; set; } = new List<string>();
        [JsonProperty("notes")] public List<string> Notes { get; set; } = new List<string>();
        [JsonProperty("inputs")] public List<BuildingQuantityInputValue> Inputs { get; set; } = new List<BuildingQuantityInputValue>();
        [JsonProperty("items")] public List<BuildingQuantityResultItem> Items { get; set; } = new List<BuildingQuantityResultItem>();
    }
}
