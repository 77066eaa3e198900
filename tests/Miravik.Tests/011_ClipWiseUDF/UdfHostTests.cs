/*
 * Loads the built ClipWiseUDF add-in into OfficeHost, runs a script of cell commands, and checks
 * the printed cell listing.
 */
using Xunit;

namespace Miravik.Tests.UdfJobs
{
    /// <summary>ClipWiseUDF started in OfficeHost as README says: AutoOpen, then cell formulas calling its functions.</summary>
    public class UdfHostTests
    {
        [Fact]
        public void OfficeHost_EvaluatesFormulasWithLiteralAndCellArguments()
        {
            // 分割取值 asks for item 5 of a three-item list, so A2 shows #VALUE!; B1 and B3 share a
            // fill, so A3 adds 5 + 9 = 14 and leaves B2's 7 out.
            string output = OfficeHostScript.Run("011_ClipWiseUDF/bin/Debug/ClipWiseUDF.dll", new[]
            {
                "put A1 =数值转大写(123.45)", "put A2 =分割取值(\"a,b,c\",5,\",\")",
                "put B1 5", "fill B1 #FFFF00", "put B2 7", "put B3 9", "fill B3 #FFFF00", "put A3 =颜色求和(B1,B1:B3)", "print"
            });
            Assert.Contains("A1     value=\"壹佰贰拾叁点肆伍\"  formula==数值转大写(123.45)", output);
            Assert.Contains("A2     value=\"#VALUE!\"", output);
            Assert.Contains("A3     value=14  formula==颜色求和(B1,B1:B3)", output);
        }
    }
}
