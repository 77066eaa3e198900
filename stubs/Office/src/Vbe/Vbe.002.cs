// Stands in for Microsoft.Vbe.Interop members used by 002 MiravikWord (running a macro file): the
// procedure that contains a given line of a module's code text.
using System;
using System.Text.RegularExpressions;

namespace Microsoft.Vbe.Interop
{
    public enum vbext_ProcKind
    {
        vbext_pk_Proc = 0,
        vbext_pk_Let = 1,
        vbext_pk_Set = 2,
        vbext_pk_Get = 3
    }

    public partial class CodeModule
    {
        private static readonly Regex ProcedureStart = new Regex(
            @"^\s*(?:(?:Public|Private|Friend)\s+)?(?:Static\s+)?(?<kind>Sub|Function|Property\s+(?<prop>Get|Let|Set))\s+(?<name>[A-Za-z_][A-Za-z0-9_]*)",
            RegexOptions.IgnoreCase);

        private static readonly Regex ProcedureEnd = new Regex(@"^\s*End\s+(?:Sub|Function|Property)\b", RegexOptions.IgnoreCase);

        /// <summary>
        /// Name of the procedure that contains line Line (1-based), or an empty string when the line is
        /// in the declarations section; ProcKind tells a property accessor from a Sub/Function.
        /// </summary>
        public string get_ProcOfLine(int Line, out vbext_ProcKind ProcKind)
        {
            ProcKind = vbext_ProcKind.vbext_pk_Proc;
            if (Line < 1 || Line > Text.Count)
            {
                throw new ArgumentOutOfRangeException(nameof(Line));
            }

            for (int i = Line - 1; i >= 0; i--)
            {
                if (i < Line - 1 && ProcedureEnd.IsMatch(Text[i]))
                {
                    return string.Empty;
                }

                Match m = ProcedureStart.Match(Text[i]);
                if (m.Success)
                {
                    switch (m.Groups["prop"].Value.ToLowerInvariant())
                    {
                        case "get": ProcKind = vbext_ProcKind.vbext_pk_Get; break;
                        case "let": ProcKind = vbext_ProcKind.vbext_pk_Let; break;
                        case "set": ProcKind = vbext_ProcKind.vbext_pk_Set; break;
                    }
                    return m.Groups["name"].Value;
                }
            }
            return string.Empty;
        }
    }
}
