/*
 * Calls ClipWiseUDF's worksheet functions directly with arguments shaped as Excel-DNA passes them:
 * 2-D object arrays for ranges, ExcelMissing for omitted arguments, ExcelEmpty for blank cells and
 * ExcelReference for references. Functions that use the workbook get ControlsUi's application
 * through ExcelDnaUtil.Application, and the caller through XlCall.Caller, set inside each test
 * that needs them.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using ExcelDna.Integration;
using Miravik.Tests.Controls;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;
using Udf = ClipWiseUDF.ClipWiseUDF;

namespace Miravik.Tests.UdfJobs
{
    /// <summary>ClipWiseUDF jobs: the worksheet functions called as Excel-DNA calls them, with cell values.</summary>
    [Collection("MiravikControls")]
    public class UdfTests
    {
        /// <summary>
        /// Builds an n×1 array, the shape in which a one-column range arrives.
        /// </summary>
        private static object[,] Column(params object[] values)
        {
            var a = new object[values.Length, 1];
            for (int i = 0; i < values.Length; i++) a[i, 0] = values[i];
            return a;
        }

        /// <summary>
        /// Counts every public static method with an ExcelFunctionAttribute across the assembly:
        /// there must be 40, each in one of the two categories. The last line checks that
        /// Miravik.Common.RandomGenerator resolves by its assembly-qualified name.
        /// </summary>
        [Fact]
        public void Job1_AutoOpen_Lists40FunctionsUnderTheirCategories()
        {
            new ClipWiseUDF.UdfPluginStartup().AutoOpen();

            var functions = typeof(Udf).Assembly.GetTypes().SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Static))
                .Select(m => m.GetCustomAttribute<ExcelFunctionAttribute>()).Where(a => a != null).ToList();
            Assert.Equal(40, functions.Count);
            Assert.All(functions, f => Assert.Contains(f.Category, new[] { "大眼夹", "易造价" }));
            Assert.NotNull(Type.GetType("Miravik.Common.RandomGenerator, Miravik.Common"));
        }

        [Fact]
        public void Job2_TextFunctions()
        {
            ExcelDnaUtil.XllPath = Path.Combine(Path.GetDirectoryName(typeof(Udf).Assembly.Location), "ClipWiseUDF.xll");

            Assert.Equal("壹佰贰拾叁点肆伍", Udf.数值转大写("123.45"));
            Assert.Equal("壹万零壹", Udf.数值转大写("10001"));
            Assert.Equal("One Hundred Twenty-Three Point Four Five", Udf.数值转英文("123.45"));
            Assert.Equal("zhongguo", Udf.拼音("中国"));
            Assert.Equal(4, StrokeUdfMerged.笔划("中", ExcelMissing.Value));
            Assert.Equal("12", Udf.提取字符("ab12中", 0));
            Assert.Equal(28.0, Udf.字母转数字("AB"));
            // The empty middle cell is skipped, so only one separator appears.
            Assert.Equal("a-b", Udf.合并字符(Column("a", ExcelEmpty.Value, "b"), "-"));
            // A numeric item comes back as a double; an index past the end gives #VALUE!.
            Assert.Equal(3.0, Udf.分割取值("a,b,3", 3, ","));
            Assert.Equal(ExcelError.ExcelErrorValue, Udf.分割取值("a,b", 3, ","));
        }

        [Fact]
        public void Job3_ExpressionAndNumeric()
        {
            using (new ControlsUi())
            {
                ControlsUi.NewSheet(new object[] { 1.0 });
                ExcelDnaUtil.Application = ControlsUi.App;

                Assert.Equal(9.0, Udf.计算("(1 + 2)×3"));
                // 1.5 is halfway between 1 and 2, so the result is halfway between 10 and 20; 5
                // lies outside the x range and gives #VALUE!.
                Assert.Equal(15.0, Udf.内插(1.5, Column(1.0, 2.0), Column(10.0, 20.0)));
                Assert.Equal(ExcelError.ExcelErrorValue, Udf.内插(5, Column(1.0, 2.0), Column(10.0, 20.0)));
                Assert.Equal(3.0, Udf.修剪平均数(Column(1.0, 2.0, 3.0, 4.0, 5.0), ExcelMissing.Value, ExcelMissing.Value, 0.4));
            }
        }

        [Fact]
        public void Job3_Expression_ExcelCannotEvaluate_GivesItsErrorValue()
        {
            using (new ControlsUi())
            {
                ControlsUi.NewSheet(new object[] { 1.0 });
                ExcelDnaUtil.Application = ControlsUi.App;

                // Division by zero comes back as Excel's #DIV/0! error value, not as an exception.
                Assert.Equal(ExcelError.ExcelErrorDiv0, Udf.计算("1÷0"));
            }
        }

        [Fact]
        public void Job4_SetFunctions_SpillAColumn()
        {
            // Duplicates drop in first-seen order, returned as a 2-D array; 交集取值 keeps the first
            // list's order, "b" before "c".
            var unique = (object[,])Udf.唯一值(Column("a", "b", "a"), ExcelMissing.Value, ExcelMissing.Value,
                ExcelMissing.Value, ExcelMissing.Value, ExcelMissing.Value, ExcelMissing.Value);
            Assert.Equal(new object[] { "a", "b" }, unique.Cast<object>());
            var common = (object[,])Udf.交集取值(Column("a", "b", "c"), Column("c", "b"));
            Assert.Equal(new object[] { "b", "c" }, common.Cast<object>());
        }

        [Fact]
        public void Job5_TestData()
        {
            Assert.Matches("^[0-9]{17}[0-9X]$", Udf.RandomID());
            Assert.Matches("^1[0-9]{10}$", Udf.RandomPhone());
            Assert.False(string.IsNullOrEmpty(Udf.随机姓名("男")));
        }

        [Fact]
        public void Job6_WorkbookInformation()
        {
            using (new ControlsUi())
            {
                Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { 1.0 });
                ExcelDnaUtil.Application = ControlsUi.App;
                // ExcelReference takes zero-based rows then columns, so this is A1 of the sheet;
                // with the argument omitted, both names are expected for this caller.
                XlCall.Caller = new ExcelReference(0, 0, 0, 0, ws.Name);

                Assert.Equal(ws.Name, Udf.工作表名称(ExcelMissing.Value));
                Assert.Equal(((Excel.Workbook)ws.Parent).Name, Udf.工作簿名称(ExcelMissing.Value));
            }
        }

        [Fact]
        public void Job7_LunarDate()
        {
            Assert.Equal("甲辰年 三月初八", Udf.农历("2024-4-16", 1));
        }

        [Fact]
        public void Job8_SumAndCountByFillColour()
        {
            using (new ControlsUi())
            {
                Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { 1.0, 2.0, 4.0 }, new object[] { "x" });
                ExcelDnaUtil.Application = ControlsUi.App;
                ws.Range["A1"].Interior.Color = 255;
                ws.Range["C1"].Interior.Color = 255;
                ws.Range["A2"].Interior.Color = 255;
                // (1,1,0,0) is A2 and (0,1,0,2) is A1:C2. A1, C1 and A2 share fill 255, so the sum
                // is 1 + 4 = 5, skipping A2's text, and the count is 3.
                var reference = new ExcelReference(1, 1, 0, 0, ws.Name);

                Assert.Equal(5.0, ClipWiseUDF.EasyTableFunctions.颜色求和(reference, new ExcelReference(0, 1, 0, 2, ws.Name)));
                Assert.Equal(3.0, ClipWiseUDF.EasyTableFunctions.颜色计数(reference, new ExcelReference(0, 1, 0, 2, ws.Name)));
            }
        }

        [Fact]
        public void Job12_Density_ReadsTheMaterialTable()
        {
            Assert.Equal(7.85, Udf.密度("钢材"));
            // A material missing from the table gives #N/A.
            Assert.Equal(ExcelError.ExcelErrorNA, Udf.密度("木星"));
        }

        [Fact]
        public void Job10to12_EngineeringFormulas()
        {
            Assert.Equal(3.14, Udf.螺旋筋(1, 0));
            Assert.Equal("1,11,4,运距3km,", Udf.运距(1, 3));
            Assert.Equal(ExcelError.ExcelErrorValue, Udf.跨墩门架(25, 9));
        }
    }
}
