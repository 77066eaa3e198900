// Stands in for Microsoft Excel's interop Window and Windows (Office is a Windows host program that is
// not available here): one window per stand-in workbook with its view settings; nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Microsoft.Office.Interop.Excel
{
    public partial class Window
    {
        private static int _nextHwnd = 0x10000;

        internal Window(Workbook wb)
        {
            Workbook = wb;
            // Handles are counted upward from a fixed number and are not real window handles,
            // unlike Excel's Hwnd.
            Hwnd = _nextHwnd += 0x10;
        }

        internal Workbook Workbook { get; }
        public Application Application => Workbook.Application;
        public dynamic Parent => Workbook;
        public int Hwnd { get; }
        public string Caption => Workbook.Name;
        public bool Visible { get; set; } = true;
        public XlWindowState WindowState { get; set; } = XlWindowState.xlMaximized;
        public bool DisplayZeros { get; set; } = true;
        public bool DisplayGridlines { get; set; } = true;
        public bool DisplayHeadings { get; set; } = true;
        public bool DisplayFormulas { get; set; }
        public dynamic Zoom { get; set; } = 100.0;
        public XlWindowView View { get; set; } = XlWindowView.xlNormalView;
        public bool FreezePanes { get; set; }
        public int SplitRow { get; set; }
        public int SplitColumn { get; set; }
        public int ScrollRow { get; set; } = 1;
        public int ScrollColumn { get; set; } = 1;
        public dynamic ActiveSheet => Workbook._activeSheet;
        public Range ActiveCell => Workbook._activeSheet?.RangeOf(Workbook._activeSheet._activeCell);

        public dynamic Selection
        {
            get
            {
                Worksheet ws = Workbook._activeSheet;
                return ws == null ? null : (ws._selection ?? ws.RangeOf(ws._activeCell));
            }
        }

        public Range RangeSelection => Selection as Range;

        /// <summary>The part of the sheet a normal window shows: 40 rows by 15 columns from the scroll position.</summary>
        public Range VisibleRange
        {
            get
            {
                Worksheet ws = Workbook._activeSheet;
                return ws?.RangeOf(new XlRect(ScrollRow, ScrollColumn, ScrollRow + 39, ScrollColumn + 14));
            }
        }

        /// <summary>Screen pixels of a point offset (96 dpi, no window position).</summary>
        public int PointsToScreenPixelsX(int Points) => (int)Math.Round(Points * 96.0 / 72.0);
        public int PointsToScreenPixelsY(int Points) => (int)Math.Round(Points * 96.0 / 72.0);

        public dynamic Activate()
        {
            Workbook.Activate();
            return true;
        }
    }

    public partial class Windows : IEnumerable
    {
        private readonly Application _app;
        internal Windows(Application app) { _app = app; }
        /// <summary>
        /// Each workbook counts as exactly one window, while Excel can show one workbook in several
        /// windows.
        /// </summary>
        public int Count => _app.Workbooks.List.Count;

        [IndexerName("_Default")]
        public Window this[object Index]
        {
            get
            {
                Workbook wb = Index is string s
                    ? _app.Workbooks.List.FirstOrDefault(w => w.Name == s)
                    : _app.Workbooks.List.ElementAtOrDefault(Convert.ToInt32(Index) - 1);
                if (wb == null) throw new System.Runtime.InteropServices.COMException("下标越界。");
                return wb.Window;
            }
        }

        public IEnumerator GetEnumerator() => _app.Workbooks.List.Select(w => w.Window).ToList().GetEnumerator();
    }

    public partial class Workbook
    {
        private Window _window;
        internal Window Window => _window ?? (_window = new Window(this));
        public Windows Windows => new Windows(Application);
    }

    public partial class Application
    {
        public Window ActiveWindow => Workbooks.Active?.Window;
        public Windows Windows => new Windows(this);
        /// <summary>
        /// A fixed number, not the handle of a real main window as in Excel.
        /// </summary>
        public int Hwnd { get; } = 0x00F00000;
    }
}
