// Part of OfficeHost, the stand-in for Microsoft Office and the VSTO runtime (Windows-only host
// programs): turns the words of a script line into the values a called method takes (numbers,
// booleans, enums, JSON objects, document references such as @A1:B3, delegates), and values back into text.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;

namespace OfficeHost.Script
{
    internal static class ScriptValues
    {
        /// <summary>Splits a line into words; "quoted text" (with \" escapes) and balanced {…} / […] stay one word.</summary>
        public static List<string> Split(string line)
        {
            var words = new List<string>();
            int i = 0;
            while (i < line.Length)
            {
                while (i < line.Length && char.IsWhiteSpace(line[i])) i++;
                if (i >= line.Length) break;
                var sb = new StringBuilder();
                char c = line[i];
                if (c == '"')
                {
                    i++;
                    while (i < line.Length && line[i] != '"')
                    {
                        if (line[i] == '\\' && i + 1 < line.Length)
                        {
                            i++;
                            sb.Append(line[i] == 'n' ? '\n' : line[i] == 't' ? '\t' : line[i]);
                        }
                        else
                        {
                            sb.Append(line[i]);
                        }
                        i++;
                    }
                    i++;
                    words.Add(sb.ToString());
                    continue;
                }
                if (c == '{' || c == '[')
                {
                    int depth = 0;
                    bool inString = false;
                    for (; i < line.Length; i++)
                    {
                        char ch = line[i];
                        sb.Append(ch);
                        if (inString)
                        {
                            if (ch == '\\' && i + 1 < line.Length) { sb.Append(line[++i]); continue; }
                            if (ch == '"') inString = false;
                            continue;
                        }
                        if (ch == '"') inString = true;
                        else if (ch == '{' || ch == '[') depth++;
                        else if (ch == '}' || ch == ']')
                        {
                            depth--;
                            if (depth == 0) { i++; break; }
                        }
                    }
                    words.Add(sb.ToString());
                    continue;
                }
                while (i < line.Length && !char.IsWhiteSpace(line[i]))
                {
                    sb.Append(line[i]);
                    i++;
                }
                words.Add(sb.ToString());
            }
            return words;
        }

        /// <summary>
        /// Converts a value to a parameter type: values of the type pass through; text becomes a
        /// number, bool, enum, or anything with a static Parse(string) (JObject, JToken, DateTime…);
        /// "null" gives null (a value type's default).
        /// </summary>
        public static object ConvertTo(object value, Type type)
        {
            if (type.IsByRef)
            {
                type = type.GetElementType();
            }
            // A delegate parameter (a pane's settings getter and saver, or a factory given @last): Func<T> gives the value,
            // Action<T> prints what it is handed.
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Func<>))
            {
                Type result = type.GetGenericArguments()[0];
                return Expression.Lambda(type, Expression.Constant(ConvertTo(value, result), result)).Compile();
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Action<>))
            {
                ParameterExpression p = Expression.Parameter(type.GetGenericArguments()[0]);
                return Expression.Lambda(type, Expression.Call(typeof(Console).GetMethod("WriteLine", new[] { typeof(string), typeof(object) }),
                    Expression.Constant("  [已保存] {0}"), Expression.Convert(p, typeof(object))), p).Compile();
            }
            if (value == null || (value is string n && n == "null"))
            {
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            }
            if (type.IsInstanceOfType(value))
            {
                return value;
            }
            Type underlying = Nullable.GetUnderlyingType(type) ?? type;
            string text = value as string;
            if (text == null)
            {
                return Convert.ChangeType(value, underlying, CultureInfo.InvariantCulture);
            }
            if (underlying.IsEnum)
            {
                return Enum.Parse(underlying, text, true);
            }
            if (underlying == typeof(bool))
            {
                return text == "1" || bool.Parse(text);
            }
            if (underlying.IsPrimitive || underlying == typeof(decimal))
            {
                return Convert.ChangeType(text, underlying, CultureInfo.InvariantCulture);
            }
            if (underlying == typeof(string[]))
            {
                return text.Split(',');
            }
            MethodInfo parse = underlying.GetMethod("Parse", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string) }, null);
            if (parse != null)
            {
                return parse.Invoke(null, new object[] { text });
            }
            throw new InvalidCastException("无法把 \"" + text + "\" 转成 " + type.FullName);
        }

        /// <summary>Text typed into a cell or given as an object argument: a number when it reads as one, TRUE/FALSE as bool, else the text.</summary>
        public static object ParseLiteral(string text)
        {
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
            {
                return d;
            }
            if (string.Equals(text, "TRUE", StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(text, "FALSE", StringComparison.OrdinalIgnoreCase)) return false;
            return text;
        }

        /// <summary>A readable form of a returned value (collections listed, strings as they are).</summary>
        public static string Show(object value)
        {
            if (value == null) return "null";
            if (value is string s) return s;
            if (value is object[,] grid)
            {
                var rows = new List<string>();
                for (int r = grid.GetLowerBound(0); r <= grid.GetUpperBound(0); r++)
                {
                    var cells = new List<string>();
                    for (int c = grid.GetLowerBound(1); c <= grid.GetUpperBound(1); c++) cells.Add(Show(grid[r, c]));
                    rows.Add(string.Join("\t", cells));
                }
                return string.Join(Environment.NewLine, rows);
            }
            if (value is IEnumerable list && !(value.GetType().FullName ?? "").StartsWith("Newtonsoft.", StringComparison.Ordinal))
            {
                return "[" + string.Join(", ", list.Cast<object>().Select(Show)) + "]";
            }
            if (value is IFormattable f) return f.ToString(null, CultureInfo.InvariantCulture);
            return value.ToString();
        }
    }
}
