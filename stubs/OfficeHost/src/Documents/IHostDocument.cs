// Part of OfficeHost, the stand-in for Microsoft Office (a Windows-only host program): what the
// host needs from the document of one Office application (Excel now; Word's paragraphs and
// PowerPoint's slides would be further implementations of this interface).
using System.IO;
using System.Windows.Forms;

namespace OfficeHost.Documents
{
    internal interface IHostDocument
    {
        /// <summary>The stand-in Application handed to the add-in.</summary>
        object Application { get; }

        /// <summary>Office's window object given as IRibbonControl.Context.</summary>
        object ActiveWindow { get; }

        /// <summary>The control that shows the document in the host window.</summary>
        Control CreateView();

        /// <summary>Redraws the view after an add-in action may have changed the document.</summary>
        void RefreshView();

        /// <summary>Runs a document command of a script (put, select, sheet); false when the command is not one of them.</summary>
        bool TryRun(string command, string rest, TextWriter output);

        /// <summary>Resolves a script argument "@…" (a range, the sheet, the application) to a document object.</summary>
        object Resolve(string reference);

        /// <summary>Prints the active part of the document (script command print).</summary>
        void Print(TextWriter output);
    }
}
