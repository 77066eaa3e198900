/*
 * Tests for CalculationFormulaEngine and CalculationSheetTemplateService. Each row's expression is
 * normalized (notes in brackets, full-width signs and the letter x removed or converted), then
 * evaluated with Excel's operator rules. Codes let one row use another row's result in dependency
 * order. Cycles, undefined codes and failing rows mark every dependent row as DependencyError.
 * Expressions that still contain cell references go to a host callback, with codes replaced by
 * numbers. The template tests point IniFunction at a temporary settings file and check the colours
 * and column roles read from it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Miravik.Common;
using Miravik.Mix.Component;
using Xunit;

namespace Miravik.Tests.Mix
{
    /// <summary>计算表格公式引擎：运算规则、注释、代号依赖、除零与宿主计算。</summary>
    public class CalculationFormulaEngineTests
    {
        /// <summary>
        /// Row numbers start at 2 and the result address follows the row: the third tuple becomes
        /// Row 4 with ResultAddress F4. The host callback receives the row number and the formula.
        /// </summary>
        private static CalculationFormulaBatch Run(System.Func<int, string, double?> host, params (string code, string expression)[] rows)
        {
            var list = rows.Select((r, i) => new CalculationFormulaRow { Row = i + 2, Code = r.code, Expression = r.expression, ResultAddress = "F" + (i + 2) }).ToList();
            return new CalculationFormulaEngine().Calculate(list, null, null, host);
        }

        private static CalculationFormulaResult One(string expression)
        {
            // One row with no code and no host, so any cell reference would be left unevaluated.
            return Run(null, (null, expression)).Results.Single();
        }

        /// <summary>
        /// Bracket notes of either style are removed, even nested: [a[b]c]5+1 becomes 5+1 = 6. The
        /// letter x or X between numbers means multiply: 3x2 + 1 X 4 = 10. % divides by 100 and ‰
        /// by 1000, so 15‰*1000 = 15.
        /// </summary>
        [Theory]
        [InlineData("2+3*4", 14)]
        [InlineData("-2^2", 4)]            // 同 Excel：负号先于乘方
        [InlineData("2^3^2", 64)]          // 同 Excel：乘方左结合
        [InlineData("50*10%", 5)]
        [InlineData("2×（3＋1）÷4", 2)]
        [InlineData("3x2 + 1 X 4", 10)]
        [InlineData("2[长]*3【宽】", 6)]
        [InlineData("[a[b]c]5+1", 6)]
        [InlineData("2*3\n4\n[小计]", 10)]  // 多行相加
        [InlineData("15‰*1000", 15)]
        public void ArithmeticFollowsExcelRules(string expression, double expected)
        {
            CalculationFormulaResult result = One(expression);
            // A value result is also boxed as a double in OutputValue. NeedsWrite is true because
            // these rows have no ExistingResult.
            Assert.Equal(CalculationValueState.Value, result.State);
            Assert.Equal(expected, result.Value.Value, 9);
            Assert.Equal(expected, (double)result.OutputValue, 9);
            Assert.True(result.NeedsWrite);
        }

        [Fact]
        public void CodesTakeOtherRowsResultsInDependencyOrder()
        {
            // Codes match case-insensitively, since w defines W and s reads S. S is listed first
            // but is computed after its inputs: 2*3 = 6, then 6*1.5 = 9, then 9+1 = 10. Results
            // stay in row order.
            CalculationFormulaBatch batch = Run(null, ("S", "L*W"), ("L", "2*3"), ("w", "1.5"), (null, "s+1"));
            Assert.Equal(new double?[] { 9, 6, 1.5, 10 }, batch.Results.Select(r => r.Value).ToArray());
            Assert.False(batch.HasErrors);
        }

        [Fact]
        public void MissingCyclicAndFailingCodesAreDependencyErrors()
        {
            // A and B refer to each other, C divides by zero, the fourth row uses the failing C,
            // and Q is defined nowhere. All five end as DependencyError, C included.
            CalculationFormulaBatch batch = Run(null, ("A", "B+1"), ("B", "A*2"), ("C", "1/0"), (null, "C+1"), (null, "Q*2"));
            Assert.All(batch.Results, r => Assert.Equal(CalculationValueState.DependencyError, r.State));
            Assert.Contains("循环引用", batch.Results[1].Error);
            Assert.Equal("除数为零", batch.Results[2].Error);
            Assert.Contains("代号“C”", batch.Results[3].Error);
            Assert.Contains("未定义的代号“Q”", batch.Results[4].Error);
            Assert.True(batch.HasErrors);
        }

        [Fact]
        public void ErrorClearsOldResultAndEqualValueIsNotRewritten()
        {
            // ExistingResult is the value already in the result cell. Row 2 fails, so its old 5 is
            // cleared (NeedsWrite true, OutputValue null). Row 3 already holds 6, so nothing is
            // written. Row 4's empty expression is Empty and unchanged, yet K still reads its
            // existing 4, so row 5 gives 4*2 = 8.
            var rows = new List<CalculationFormulaRow>
            {
                new CalculationFormulaRow { Row = 2, Expression = "1/0", ExistingResult = 5.0 },
                new CalculationFormulaRow { Row = 3, Expression = "2*3", ExistingResult = 6.0 },
                new CalculationFormulaRow { Row = 4, Code = "K", Expression = "", ExistingResult = 4.0 },
                new CalculationFormulaRow { Row = 5, Expression = "K*2", ExistingResult = null }
            };
            CalculationFormulaBatch batch = new CalculationFormulaEngine().Calculate(rows, null, null, null);
            Assert.True(batch.Results[0].NeedsWrite);
            Assert.Null(batch.Results[0].OutputValue);
            Assert.False(batch.Results[1].NeedsWrite);
            Assert.Equal(CalculationValueState.Empty, batch.Results[2].State);
            Assert.False(batch.Results[2].NeedsWrite);
            Assert.Equal(8, batch.Results[3].Value);
        }

        [Fact]
        public void CellReferencesGoToTheHostWithCodesReplaced()
        {
            // With no host callback, the row with a cell reference stays HostReference, is not
            // written, and the batch reports HasHostReferences.
            CalculationFormulaBatch preview = Run(null, ("L", "-3"), (null, "SUM(A1:A2)+L"));
            Assert.Equal(CalculationValueState.HostReference, preview.Results[1].State);
            Assert.True(preview.HasHostReferences);
            Assert.False(preview.Results[1].NeedsWrite);

            var seen = new List<string>();
            CalculationFormulaBatch batch = Run((row, formula) => { seen.Add(row + ":" + formula); return 7; }, ("L", "-3"), (null, "SUM(A1:A2)+L"));
            // The host receives the row number and the formula with a leading "=", with L replaced
            // by its value in parentheses, (-3). The host's 7 becomes the row's value.
            Assert.Equal(new[] { "3:=SUM(A1:A2)+(-3)" }, seen);
            Assert.Equal(7, batch.Results[1].Value);

            // A host that returns null turns the row into a DependencyError.
            CalculationFormulaBatch failed = Run((row, formula) => null, (null, "A1*2"));
            Assert.Equal(CalculationValueState.DependencyError, failed.Results[0].State);
        }

        [Fact]
        public void NormalizeReplaceAndValidateCodes()
        {
            // Notes are removed, full-width signs become ASCII, each line is trimmed and blank
            // lines are dropped.
            Assert.Equal("2*(3+1)/4\n5", CalculationFormulaEngine.NormalizeExpression(" [注]2×（3＋1）÷4 \r\n\r\n 5 【备注】"));
            // The x inside the quoted sheet name stays. Only the x standing between operands
            // becomes *.
            Assert.Equal("'a x b'!A1 * 2", CalculationFormulaEngine.NormalizeExpression("'a x b'!A1 x 2"));
            // Codes match whole tokens regardless of case: L inside ROUND(L,0) is replaced, but
            // the sheet-qualified Sheet1!L and the b within box are not.
            Assert.Equal("ROUND(2.5,0)*Sheet1!L+box", CalculationFormulaEngine.ReplaceCodes("ROUND(L,0)*Sheet1!L+box", new Dictionary<string, double> { ["l"] = 2.5, ["b"] = 1 }));
            // ValidateCode returns null for a valid code. A cell-address-like name, a leading
            // digit, a dot and the word true are each rejected.
            Assert.Null(CalculationFormulaEngine.ValidateCode("长度_1"));
            Assert.NotNull(CalculationFormulaEngine.ValidateCode("A1"));
            Assert.NotNull(CalculationFormulaEngine.ValidateCode("1a"));
            Assert.NotNull(CalculationFormulaEngine.ValidateCode("a.b"));
            Assert.NotNull(CalculationFormulaEngine.ValidateCode("true"));
        }
    }

    /// <summary>
    /// Parallel runs are disabled because these tests change the static IniFunction.FileName.
    /// </summary>
    [CollectionDefinition("MixSettings", DisableParallelization = true)]
    public class MixSettingsCollection { }

    /// <summary>计算表格设置：从设置文件读颜色与列，检查模板。</summary>
    [Collection("MixSettings")]
    public class CalculationSheetTemplateServiceTests
    {
        [Fact]
        public void TemplateComesFromTheSettingsFileAndRolesAreChecked()
        {
            // The current settings path is saved and restored in finally, so later tests read
            // their own file again.
            string saved = IniFunction.FileName;
            string ini = Path.Combine(Path.GetTempPath(), "miravik-018-" + Guid.NewGuid().ToString("N") + ".ini");
            try
            {
                IniFunction.FileName = ini;
                // The "0,0,255" triple is read back as #0000FF. CodeColor is never written, so the
                // asserted #FF0000 is the value used when the file has none.
                IniFunction.writeString("CalculationSheetStyle", "CommentColor", "0,0,255", ini);
                // Each column entry is comma-separated: header, width, alignment and role name.
                // The role name is mapped to formula, result or code, and the width is read as a
                // number (30).
                IniFunction.writeString("CalculationSheet", "Column1", "计算公式,30,左,计算式,", ini);
                IniFunction.writeString("CalculationSheet", "Column2", "计算结果,10,右,结果,", ini);
                IniFunction.writeString("CalculationSheet", "Column3", "代号,8,居中,代号,", ini);

                CalculationSheetConfiguration configuration = CalculationSheetTemplateService.LoadConfiguration();
                CalculationSheetTemplateService.ValidateConfiguration(configuration);
                CalculationSheetTemplate template = CalculationSheetTemplateService.GetSelectedTemplate(configuration);
                CalculationSheetTemplateService.ValidateTemplate(template);
                Assert.Equal("#0000FF", configuration.CommentColor);
                Assert.Equal("#FF0000", configuration.CodeColor);
                Assert.Equal(new[] { "formula", "result", "code" }, template.Columns.Select(c => c.Role).ToArray());
                Assert.Equal(30, template.Columns[0].Width);

                // Two columns with role code make ValidateTemplate throw. A colour that is not a
                // colour value makes ValidateConfiguration throw.
                template.Columns[0].Role = "code";
                Assert.Throws<InvalidOperationException>(() => CalculationSheetTemplateService.ValidateTemplate(template));
                configuration.CodeColor = "red-ish";
                Assert.Throws<InvalidOperationException>(() => CalculationSheetTemplateService.ValidateConfiguration(configuration));
            }
            finally
            {
                IniFunction.FileName = saved;
                File.Delete(ini);
            }
        }
    }
}
