// Stands in for the VBA editor's interop (Microsoft.Vbe.Interop, part of the Office host program, not
// available here): which procedure a line of a code module belongs to, as the VBA code cleaner of
// 002_MiravikWord asks (CodeModule.ProcOfLine), found from the module's Sub/Function/Property lines.
using System;
using System.Text.RegularExpressions;

namespace Microsoft.Vbe.Interop
{
    public enum vbext_ProcKind { vbext_pk_Proc = 0, vbext_pk_Let = 1, vbext_pk_Set = 2, vbext_pk_Get = 3 }

    public partial class CodeModule
    {
        private static readonly Regex Declaration = new Regex(
            @"^\s*(?:(?:Public|Private|Friend)\s+)?(?:Static\s+)?(Sub|Function|Property\s+(Get|Let|Set))\s+([A-Za-z_\u4e00-\u9fff][\w\u4e00-\u9fff]*)",
            RegexOptions.IgnoreCase);

        private static readonly Regex EndLine = new Regex(@"^\s*End\s+(Sub|Function|Property)\b", RegexOptions.IgnoreCase);

        /// <summary>The name of the procedure holding line Line (1-based), or "" in the declarations part.</summary>
        public string get_ProcOfLine(int Line, out vbext_ProcKind ProcKind)
        {
            ProcKind = vbext_ProcKind.vbext_pk_Proc;
            for (int i = Math.Min(Line, Text.Count) - 1; i >= 0; i--)
            {
                if (i < Line - 1 && EndLine.IsMatch(Text[i])) return "";
                Match m = Declaration.Match(Text[i]);
                if (!m.Success) continue;
                string kind = m.Groups[2].Value.ToLowerInvariant();
                ProcKind = kind == "get" ? vbext_ProcKind.vbext_pk_Get : kind == "let" ? vbext_ProcKind.vbext_pk_Let
                    : kind == "set" ? vbext_ProcKind.vbext_pk_Set : vbext_ProcKind.vbext_pk_Proc;
                return m.Groups[3].Value;
            }
            return "";
        }
    }
}
