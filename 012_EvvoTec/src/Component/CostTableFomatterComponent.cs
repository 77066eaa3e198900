using MelraTec;
using Miravik.Excel;
using System;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;

namespace EvvoTec.Component
{
    public partial class CostTableFomatterComponent
    {

        private Excel.Application xlApp;

        public CostTableFomatterComponent(Excel.Application excelApp)
        {
            xlApp = excelApp;
        }

        public void Toone(string controlId)
        {
            // The size check runs before any prefix is examined, so an oversized selection is
            // skipped whatever button was pressed.
            if (!IsLegacyFormatterRangeSupported())
            {
                return;
            }
            // The 2009 and 2018 prefixes end in a separator; the 2008 ids (btnTW01 … btnTWClearTemplate)
            // are the other "btnTW" ids. An id matching no prefix does nothing, and a null id throws here.
            if (controlId.StartsWith("btnTW9-"))
            {
                Toone9(controlId);
            }
            else if (controlId.StartsWith("btnTW") && !controlId.StartsWith("btnTW10-"))
            {
                Toone8(controlId);
            }
            else if (controlId.StartsWith("btnTW10-"))
            {
                Toone10(controlId);
            }
            else if (controlId.StartsWith("btnXD_"))
            {
                Toone11(controlId);
            }
        }
    }
}
