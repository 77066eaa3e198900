// Part of OfficeHost, the stand-in for Microsoft Excel and Excel-DNA's loader (both Windows-only):
// an Excel-DNA add-in (011 ClipWiseUDF with stubs/ExcelDna) is started differently from a VSTO one:
// Excel-DNA registers its [ExcelFunction] methods and calls IExcelAddIn.AutoOpen, and a cell formula
// =Function(args) (script put, or typed in the grid) then calls the registered function with literal
// ("text", numbers, TRUE/FALSE) or cell arguments; no nested calls or operators, no recalculation.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using ExcelDna.Integration;
using OfficeHost.Documents;
using Excel = Microsoft.Office.Interop.Excel;

namespace OfficeHost.AddIns
{
    internal static class ExcelDnaAddIn
    {
        private static readonly Dictionary<string, MethodInfo> Functions = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);

        /// <summary>An assembly with a type implementing ExcelDna.Integration.IExcelAddIn is an Excel-DNA add-in.</summary>
        public static bool IsExcelDna(Assembly assembly)
        {
            return Types(assembly).Any(t => t.GetInterfaces().Any(i => i.FullName == "ExcelDna.Integration.IExcelAddIn"));
        }

        private static Type[] Types(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                return ex.Types.Where(t => t != null).ToArray();
            }
        }

        /// <summary>What Excel-DNA does on loading the .xll: the function table, then AutoOpen; returns the workbook its formulas run in.</summary>
        public static IHostDocument Start(Assembly assembly, string addInPath, TextWriter output)
        {
            var document = new ExcelDocument(new Excel.Application());
            ExcelDnaUtil.Application = document.App;
            ExcelDnaUtil.XllPath = Path.ChangeExtension(addInPath, ".xll");
            foreach (MethodInfo m in Types(assembly).SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Static)))
            {
                var function = m.GetCustomAttribute<ExcelFunctionAttribute>();
                // Only public static methods tagged [ExcelFunction] are registered here, whereas
                // Excel-DNA by default also registers untagged public static methods unless the
                // add-in turns on explicit exports.
                if (function != null) Functions[function.Name ?? m.Name] = m;
            }
            foreach (Type t in Types(assembly).Where(t => typeof(IExcelAddIn).IsAssignableFrom(t) && !t.IsAbstract))
            {
                try
                {
                    ((IExcelAddIn)Activator.CreateInstance(t)).AutoOpen();
                }
                catch (Exception ex)
                {
                    Program.Report(output, t.FullName + ".AutoOpen 失败", ex);
                }
            }
            document.App.FormulaValue = Evaluate;
            output.WriteLine("# Excel-DNA 加载项已启动: " + assembly.GetName().Name + "，" + Functions.Count + " 个函数");
            return document;
        }

        private static object Evaluate(Excel.Worksheet ws, int row, int column, string formula)
        {
            Match call = Regex.Match(formula, @"^=\s*([^\s(),""]+)\s*\((.*)\)\s*$");
            MethodInfo method;
            // A formula whose name is not a registered function gives null here, whereas Excel
            // shows #NAME? for an unknown function.
            if (!call.Success || !Functions.TryGetValue(call.Groups[1].Value, out method)) return null;
            List<string> args = Regex.Matches(call.Groups[2].Value, @"(?:""(?:[^""]|"""")*""|[^,""])+|(?<=^|,)(?=,|$)").Cast<Match>().Select(a => a.Value.Trim()).ToList();
            XlCall.Caller = new ExcelReference(row - 1, row - 1, column - 1, column - 1, ws.Name);
            try
            {
                ParameterInfo[] parameters = method.GetParameters();
                object result = method.Invoke(null, parameters.Select((p, i) => Argument(ws, p, i < args.Count ? args[i] : "")).ToArray());
                if (result is object[,] array) result = array.Length > 0 ? array[0, 0] : null;
                return result is ExcelError error ? ErrorText(error) : result;
            }
            catch (Exception)
            {
                return "#VALUE!";
            }
            finally
            {
                XlCall.Caller = null;
            }
        }

        /// <summary>As Excel-DNA passes an argument: a reference where the parameter allows one, else the value converted to the parameter's type.</summary>
        private static object Argument(Excel.Worksheet ws, ParameterInfo p, string text)
        {
            Type type = p.ParameterType;
            double number;
            object value;
            if (text.Length == 0) value = ExcelMissing.Value;
            else if (text.StartsWith("\"", StringComparison.Ordinal)) value = text.Substring(1, text.Length - 2).Replace("\"\"", "\"");
            else if (text.Equals("TRUE", StringComparison.OrdinalIgnoreCase) || text.Equals("FALSE", StringComparison.OrdinalIgnoreCase)) value = text.Equals("TRUE", StringComparison.OrdinalIgnoreCase);
            else if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number)) value = number;
            else
            {
                Excel.Range r = ws.get_Range(text.Replace("$", ""));
                var reference = new ExcelReference(r.Row - 1, r.Row + r.Rows.Count - 2, r.Column - 1, r.Column + r.Columns.Count - 2, ws.Name);
                bool allowReference = p.GetCustomAttribute<ExcelArgumentAttribute>()?.AllowReference == true;
                value = allowReference && type == typeof(object) ? reference : XlCall.Excel(XlCall.xlCoerce, reference);
            }
            if (type == typeof(object)) return value;
            if (value is ExcelMissing || value is ExcelEmpty) return type == typeof(string) ? "" : Activator.CreateInstance(type);
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        private static string ErrorText(ExcelError error)
        {
            switch (error)
            {
                case ExcelError.ExcelErrorNull: return "#NULL!";
                case ExcelError.ExcelErrorDiv0: return "#DIV/0!";
                case ExcelError.ExcelErrorRef: return "#REF!";
                case ExcelError.ExcelErrorName: return "#NAME?";
                case ExcelError.ExcelErrorNum: return "#NUM!";
                case ExcelError.ExcelErrorNA: return "#N/A";
                // Any other error value falls back to #VALUE! here, whereas Excel shows each
                // error's own text.
                default: return "#VALUE!";
            }
        }
    }
}
