/*
 * Draws a highlight overlay window over the active Excel sheet and keeps it aligned with the
 * visible cells and the current selection. OnWorkbookActivated records the window caption.
 * AttachMouseDownEvent then creates a CellOverlayWindow and caches the main, desk and pane handles
 * in static fields. Redraw calls GetPageRECT to rebuild the visible-area rectangle rc_ and refresh
 * XlWindow, then moves the overlay over that rectangle. Window messages routed through
 * detectToDestroy trigger Redraw or RedrawOnSelection after moves, scrolls or selection changes. A
 * version check made in the constructor picks, throughout, between per-window handles and handles
 * found by caption.
 */
using System;
using System.Linq;
using System.Drawing;

using System.Security;
using System.Security.Permissions;
using System.Reflection;
using System.Windows.Forms;
using System.Timers;

using System.Globalization;

using Microsoft.Office;
using Microsoft.Office.Interop;

namespace HighLightActiveCellsRC
{
    [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
    public partial class HighLightCellsRC
    {
        /// <summary>
        /// Excel application received by the constructor; every interop call reaches Excel through
        /// GetExcelApplication, which returns this field.
        /// </summary>
        private Microsoft.Office.Interop.Excel.Application XlApp;

        internal Microsoft.Office.Interop.Excel.Range SelectedRange;

        internal static int[] DpiBuffer = new int[] { 96, 96 };

        public Action<bool> BeforeCloseAction;
        /// <summary>
        /// Size of one screen pixel in points. The default 0.75 equals 72/96 and is recomputed by
        /// UpdateDpiScale. Both getPixelProcessX and getPixelProcessY compare their rounding
        /// distance against this field.
        /// </summary>
        private double DotWidth=0.75;//pt
        private double DotHeight=0.75;//pt
        /// <summary>
        /// Pixels per inch from ReadDpiX. GetScrollX and GetScrollY both test this X value against
        /// 96 to choose their rounding path.
        /// </summary>
        private int DPILogPixelsX=96;//px
        private int DPILogPixelsY=96;//px
        /// <summary>
        /// Ratio returned by GetDPIScaleX, stored by UpdateDpiScale.
        /// </summary>
        private double DPIScaleX=1;
        private double DPIScaleY=1;
        /// <summary>
        /// Set in the constructor to true when Excel's version number is greater than 14.0, and
        /// read only through XlVerHigherThan2010.
        /// </summary>
        private bool bOldWin;
        /// <summary>
        /// Active Excel window, refreshed by GetPageRECT on each redraw. The zoom helpers and
        /// GetRangeScreenRect read it, so they need GetPageRECT to have run first.
        /// </summary>
        private Microsoft.Office.Interop.Excel.Window XlWindow;

        /// <summary>
        /// Screen rectangle of the visible sheet area: First is left, Second is top, Third is
        /// right, Fourth is bottom. GetPageRECT rebuilds it and Redraw moves the overlay onto it;
        /// being static, every instance shares it.
        /// </summary>
        private static IntQuad rc_;
        /// <summary>
        /// Region handle that Redraw offsets by the overlay's origin and passes to the overlay. The
        /// finally blocks hand it to gh on every exit path.
        /// </summary>
        private static IntPtr hRgnCanvas=IntPtr.Zero;

        /// <summary>
        /// Pixel rectangle that HasScrolledSinceActiveCellWasDrawn compares with the freshly
        /// computed range rectangle.
        /// </summary>
        private IntQuad rcView=new IntQuad();

        /// <summary>
        /// Window the overlay follows: the main window when XlVerHigherThan2010 is true, otherwise
        /// the EXCEL7 pane window. AttachMouseDownEvent sets it.
        /// </summary>
        internal static IntPtr TargetWindow;
        /// <summary>
        /// Handle of the current CellOverlayWindow. Zero means no overlay exists; RemoveOverlay
        /// resets it to Zero, and detectToDestroy and OnWorkbookActivated create a new overlay when
        /// they find Zero.
        /// </summary>
        internal static IntPtr OverlayWindowHandle;
        /// <summary>
        /// MainHandle, DeskHandle and PaneHandle are cached by AttachMouseDownEvent and compared
        /// with each message's window in detectToDestroy; GetPageRECT also reassigns PaneHandle.
        /// </summary>
        internal static IntPtr MainHandle;
        internal static IntPtr DeskHandle;
        internal static IntPtr PaneHandle;

        /// <summary>
        /// Installed on Excel7Hwnd by AttachAppEvents and removed by onQuitApp.
        /// </summary>
        private WindowSubclass windowSubclass;
        private ActivityTracker activityTracker;
        private bool bStart=false;
        private HLSettings fHLSettings;

        /// <summary>
        /// Class names passed to gg together with "EXCEL7" when searching for child windows of the
        /// pane.
        /// </summary>
        private string strControlClass="AfxOleControl";
        private string strScrollClass="EXCEL7";

        internal string WorkbookCaption = string.Empty;

        /// <summary>
        /// Edges of a range in points, held as boxed values. GetViewedRANGERECT sets them and
        /// GetRangeScreenRect converts them to pixels; all start at 0.
        /// </summary>
        private object PaneLeft=0;
        private object PaneTop=0;
        private object PaneRight=0;
        private object PaneBottom=0;

        private int n_bottom=-1000;
        private int n_right=-1000;

        /// <summary>
        /// Any exception here is swallowed, so later members may still be null. Example: Version
        /// "16.0" parses under the invariant culture to 16.0, which is greater than 14.0, so
        /// bOldWin becomes true; "14.0" gives false.
        /// </summary>
        public HighLightCellsRC(Microsoft.Office.Interop.Excel.Application application)
        {
            try
            {
                this.XlApp = application;
                this.set_isOldWin(Convert.ToDouble(this.GetExcelApplication().Version, CultureInfo.InvariantCulture) > 14.0);
                Settings = new HLSettings();
                windowSubclass = new WindowSubclass();
                activityTracker = new ActivityTracker();
            }
            catch (Exception) { }
        }
        #region tool functions
        /// <summary>
        /// Turns edge coordinates into origin plus size: (10,20,110,70) becomes
        /// Rectangle(10,20,100,50).
        /// </summary>
        internal Rectangle ToDrawingRectangle(IntQuad rect)
        {
            return new Rectangle(rect.First, rect.Second, rect.Third-rect.First, rect.Fourth-rect.Second);
        }
        /// <summary>
        /// Inverse of ToDrawingRectangle: reads Right and Bottom back as the third and fourth
        /// edges.
        /// </summary>
        internal IntQuad ToScreenRect(Rectangle rect)
        {
            return new IntQuad(rect.Left, rect.Top, rect.Right, rect.Bottom);
        }
        /// <summary>
        /// Gets one value from gi(0) and another from a screen device context (index 118 through
        /// axb), passes the context back to gg, and returns the second value divided by the first.
        /// Because the division is done in double, a zero divisor gives Infinity rather than an
        /// exception.
        /// </summary>
        public double GetDPIScaleX()
        {
            int LOGPIXELSX = NativeMethods.gi(0);
            IntPtr dc = NativeMethods.axe(IntPtr.Zero);
            int HORZRES=NativeMethods.axb(dc, 118);
            NativeMethods.gg(IntPtr.Zero, dc);
            return (double)HORZRES / LOGPIXELSX;
        }
        /// <summary>
        /// Vertical twin of GetDPIScaleX, using gi(1) and index 117.
        /// </summary>
        public double GetDPIScaleY()
        {
            int LOGPIXELSY = NativeMethods.gi(1);
            IntPtr dc = NativeMethods.axe(IntPtr.Zero);
            int VERTRES = NativeMethods.axb(dc, 117);
            NativeMethods.gg(IntPtr.Zero, dc);
            return (double)VERTRES / LOGPIXELSY;
        }
        /// <summary>
        /// Reads the desktop's horizontal DPI through a Graphics object for the zero handle and
        /// truncates it to an int, so 144.0 becomes 144. The initial 96 is always overwritten
        /// unless FromHwnd throws.
        /// </summary>
        internal int ReadDpiX()
        {
            int windowDPI = 96;
            using (var g = System.Drawing.Graphics.FromHwnd(IntPtr.Zero))
            {
                int xPixelsPerInch = (int)g.DpiX;
                windowDPI = xPixelsPerInch;                
            }
            return windowDPI;
        }
        
        internal int ReadDpiY()
        {
            int windowDPI = 96;
            using (var g = System.Drawing.Graphics.FromHwnd(IntPtr.Zero))
            {
                int yPixelsPerInch = (int)g.DpiY;
                windowDPI = yPixelsPerInch;
            }

            return windowDPI;
        }

        /// <summary>
        /// Must run before the pixel helpers for their thresholds to match the screen. Example: 96
        /// dpi with scale 1 gives DotWidth 72/96 = 0.75 pt; 144 dpi with scale 1 gives 0.5 pt.
        /// </summary>
        internal void UpdateDpiScale()
        {
            DPILogPixelsX = ReadDpiX();
            DPILogPixelsY = ReadDpiY();

            DPIScaleX=GetDPIScaleX();
            DPIScaleY=GetDPIScaleY();

            DotWidth=72.0/(DPILogPixelsX*GetDPIScaleX());
            DotHeight = 72.0 / (DPILogPixelsY * GetDPIScaleY());
        }

        internal  Microsoft.Office.Interop.Excel.Application GetExcelApplication() { return this.XlApp; }

        /// <summary>
        /// Zoom percentage divided by 100 and rounded to the nearest even number on ties: 100%
        /// gives 1, 150% gives 2, 250% gives 2, and 40% gives 0. Needs XlWindow to be set.
        /// </summary>
        internal int GetZoomOffset()
        {
            return (int)Math.Round(XlWindow.Zoom / 100d);
        }

        internal double GetZoomScale()
        {
            return XlWindow.Zoom / 100d;
        }

        /// <summary>
        /// Remainder that truncates toward zero: Fmode(7.5, 2) = 7.5 - 3*2 = 1.5, and Fmode(-7.5,
        /// 2) = -1.5.
        /// </summary>
        public double Fmode(double x, double y)
        {
            return x - (int)(x / y) * y;
        }

        /// <summary>
        /// Maps the truncated zoom to a bucket number. Buckets rise within each hundred but fall
        /// back at 50, 150, 250 and 350: 49 gives 3 but 50 gives 2, 100 gives 4, 150 gives 6. Any
        /// zoom outside 10..400 returns 0.
        /// </summary>
        internal int GetZoomBucket()
        {
            int zoom = (int)XlWindow.Zoom;
            if (zoom >= 10 && zoom <= 24)
            {
                return 1;
            }
            else if (zoom >= 25 && zoom <= 41)
            {
                return 2;
            }
            else if (zoom >= 42 && zoom <= 49)
            {
                return 3;
            }
            else if (zoom == 50 || (zoom >= 51 && zoom <= 69))
            {
                return 2;
            }
            else if (zoom >= 70 && zoom <= 89)
            {
                return 3;
            }
            else if (zoom >= 90 && zoom <= 108)
            {
                return 4;
            }
            else if (zoom >= 109 && zoom <= 124)
            {
                return 5;
            }
            else if (zoom >= 125 && zoom <= 141)
            {
                return 6;
            }
            else if (zoom >= 142 && zoom <= 149)
            {
                return 7;
            }
            else if (zoom == 150 || (zoom >= 151 && zoom <= 169))
            {
                return 6;
            }
            else if (zoom >= 170 && zoom <= 189)
            {
                return 7;
            }
            else if (zoom >= 190 && zoom <= 208)
            {
                return 8;
            }
            else if (zoom >= 209 && zoom <= 224)
            {
                return 9;
            }
            else if (zoom >= 225 && zoom <= 241)
            {
                return 10;
            }
            else if (zoom >= 242 && zoom <= 249)
            {
                return 11;
            }
            else if (zoom == 250 || (zoom >= 251 && zoom <= 269))
            {
                return 10;
            }
            else if (zoom >= 270 && zoom <= 289)
            {
                return 11;
            }
            else if (zoom >= 290 && zoom <= 308)
            {
                return 12;
            }
            else if (zoom >= 309 && zoom <= 324)
            {
                return 13;
            }
            else if (zoom >= 325 && zoom <= 341)
            {
                return 14;
            }
            else if (zoom >= 342 && zoom <= 349)
            {
                return 15;
            }
            else if (zoom == 350 || (zoom >= 351 && zoom <= 369))
            {
                return 14;
            }
            else if (zoom >= 370 && zoom <= 389)
            {
                return 15;
            }
            else if (zoom >= 390 && zoom <= 400)
            {
                return 16;
            }
            return 0;
        }

        /// <summary>
        /// Returns 1 only at exactly 50% or 250% zoom, and 0 for every other value.
        /// </summary>
        internal int GetZoomGroupFlag()
        {
            int zoom = (int)XlWindow.Zoom;
            if (zoom == 50 || zoom == 250)
            {
                return 1;
            }
            else
            {               
                return 0;
            }
            
        }

        /// <summary>
        /// Returns the flag set in the constructor from the version comparison.
        /// </summary>
        public bool XlVerHigherThan2010 {get{ return bOldWin;}}
        private void set_isOldWin(bool value) { this.bOldWin = value; }

        public bool IsPageViewMode { get { return GetExcelApplication().ActiveWindow.View == Microsoft.Office.Interop.Excel.XlWindowView.xlPageLayoutView; } }

        /// <summary>
        /// Recomputes the range's pixel rectangle and reports true as soon as any edge differs from
        /// rcView. With no XlWindow yet it also returns true, so callers still redraw.
        /// </summary>
        private bool HasScrolledSinceActiveCellWasDrawn()
        {
            if (XlWindow != null)
            {
                IntQuad cn=GetRangeScreenRect(XlWindow.ActivePane);
                if (cn.First != rcView.First)
                {
                    return true;
                }
                else if (cn.Second != rcView.Second)
                {
                    return true;
                }
                else if (cn.Third != rcView.Third)
                {
                    return true;
                }
                else if (cn.Fourth != rcView.Fourth)
                {
                    return true;
                }
                else
                {
                    return false;
                }                
            }
            return true;
        }

        /// <summary>
        /// Calls a public static Math method chosen by name, through reflection, with a single
        /// argument. The overload is resolved from the argument's runtime type, and the result
        /// comes back as dynamic.
        /// </summary>
        private static dynamic InvokeMath(string name, object value)
        {
            return typeof(Math).InvokeMember(name, BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Static, null, null, new object[] { value });
        }
        #endregion
        #region Rect functions
        /// <summary>
        /// Builds rc_ from the first pane's visible range and the pane's child windows, and also
        /// refreshes XlWindow and PaneHandle, which the later steps of Redraw depend on.
        /// </summary>
        private void GetPageRECT()
        {
            rc_ = new IntQuad();
            Microsoft.Office.Interop.Excel.Pane PagePane;
            if (XlVerHigherThan2010)
            {
                PaneHandle = NativeMethods.gg(XldeskHwnd, IntPtr.Zero, "EXCEL7", null);
            }
            else
            {
                PaneHandle = FindWindowByTitle(WorkbookCaption);
            }

            // cyhScroll and cxvScroll are system metrics used below to trim or extend the bottom
            // and right edges.
            int cyhScroll = NativeMethods.gi(7);
            int cxvScroll = NativeMethods.gi(8);

            XlWindow = this.GetExcelApplication().ActiveWindow;
            PagePane = XlWindow.Panes[1];
            Microsoft.Office.Interop.Excel.Range layoutCtr = PagePane.VisibleRange;

            // Finds the first child windows of each class. When panes are frozen with a split row
            // or column, the search resumes after the first match so the second child of that
            // class is used instead.
            IntPtr hwndColNums = NativeMethods.gg(PaneHandle, IntPtr.Zero, "EXCEL7", strControlClass);
            IntPtr hwndRowNums = NativeMethods.gg(PaneHandle, IntPtr.Zero, "EXCEL7", strScrollClass);
            if (XlWindow.FreezePanes)
            {
                if (XlWindow.SplitRow > 0)
                {
                    hwndRowNums = NativeMethods.gg(PaneHandle, hwndRowNums, "EXCEL7", strScrollClass);
                }
                if (XlWindow.SplitColumn > 0)
                {
                     hwndColNums = NativeMethods.gg(PaneHandle, hwndColNums, "EXCEL7", strControlClass);
                }
            }
            IntQuad rectCol = new IntQuad();
            IntQuad rectRow = new IntQuad();
            // Fills the screen rectangles of the two child windows and of the pane itself.
            NativeMethods.gg(hwndColNums, ref rectCol);
            NativeMethods.gg(hwndRowNums, ref rectRow);
            IntQuad rcDesk = new IntQuad();
            NativeMethods.gg(PaneHandle, ref rcDesk);
            // Left and top come from the top-left corner of the visible range, converted to pixels
            // with rounding correction.
            rc_.First = getPixelProcessX(layoutCtr.Left, PagePane);
            rc_.Second = getPixelProcessY(layoutCtr.Top, PagePane);

            // With a horizontal scrollbar shown, the bottom is the top edge of the control-class
            // child. Otherwise it is the pane bottom minus that child's height and minus
            // cyhScroll.
            if (XlWindow.DisplayHorizontalScrollBar)
            {
                rc_.Fourth = rectCol.Second;
            }
            else
            {
                NativeMethods.gg(NativeMethods.gg(PaneHandle, IntPtr.Zero, "EXCEL7", strControlClass), ref rectCol);
                rc_.Fourth = rcDesk.Fourth - (rectCol.Fourth - rectCol.Second) - cyhScroll;
            }
            // With a vertical scrollbar shown, the right edge is the left edge of the scroll-class
            // child. Otherwise it is the pane's right edge plus cxvScroll.
            if (XlWindow.DisplayVerticalScrollBar)
            {
                rc_.Third = rectRow.First;
            }
            else
            {
                rc_.Third = rcDesk.Third + cxvScroll;
            }

            // On the version branch the bottom and right are pulled in by the scrollbar sizes and
            // the method returns without clamping.
            if (XlVerHigherThan2010)
            {
                rc_.Fourth = rc_.Fourth - cyhScroll;
                rc_.Third = rc_.Third - cxvScroll;
                return;
            }
            else
            {
                // On the other branch the rectangle is intersected with DeskHandle's rectangle,
                // taking the larger left and top and the smaller right and bottom, so rc_ never
                // extends past the desk window.
                NativeMethods.gg(DeskHandle, ref rcDesk);

                rc_.First = (rcDesk.First >= rc_.First ? rcDesk.First : rc_.First);
                rc_.Second = (rcDesk.Second >= rc_.Second ? rcDesk.Second : rc_.Second);
                rc_.Third = (rcDesk.Third < rc_.Third ? rcDesk.Third : rc_.Third);
                rc_.Fourth = (rcDesk.Fourth < rc_.Fourth ? rcDesk.Fourth : rc_.Fourth);
            }
        }

        /// <summary>
        /// Stores the cell's edges in points. Example: Left 48 and Width 64 give PaneRight 112.
        /// </summary>
        private void GetViewedRANGERECT(Microsoft.Office.Interop.Excel.Range cell)
        {
            PaneLeft = (cell.Left);
            PaneTop = (cell.Top);
            PaneRight = (cell.Left + cell.Width);
            PaneBottom = (cell.Top + cell.Height);
        }

        /// <summary>
        /// Packs this instance and the range into a two-element argument array and passes it, with
        /// a fixed string key, to ScriptHost.
        /// </summary>
        private void UpdateSelectionRect(Microsoft.Office.Interop.Excel.Range cell)
        {
            object[] args = new object[] { this, cell };
            ScriptHost.aki().azr(ScriptHost.akj(), "LVLL8]\">Is", args);
        }

        /// <summary>
        /// Converts a point x-coordinate to a screen pixel with a correction. At 96 dpi the value
        /// is shifted by 1.5 and, when the shifted value is an exact multiple of 3, the pixel moves
        /// by the zoom offset: in for an even step, out by offset minus one for an odd step. At
        /// other DPIs it rounds to a whole point instead. Example at 100% zoom (offset 1): 10.4
        /// rounds down, giving the pixel of 10 + 1 - 1; 10.6 rounds up, giving the pixel of 11
        /// minus 1.
        /// </summary>
        private int GetScrollX(dynamic cellLeft, Microsoft.Office.Interop.Excel.Pane pane)
        {
            int nLeft = pane.PointsToScreenPixelsX(cellLeft);
            if (this.DPILogPixelsX == 96)
            {
                dynamic shifted = cellLeft - 1.5;
                int step = (int)InvokeMath(StringDecryptor.ky(-48579141), shifted / 3);
                if (shifted % 3 == 0)
                {
                    if ((step & 1) == 0)
                    {
                        nLeft -= GetZoomOffset();
                    }
                    else
                    {
                        nLeft = nLeft + GetZoomOffset() - 1;
                    }
                }
            }
            else
            {
                // Math.Round rounds halves to even, so 10.5 becomes 10 and takes the rounded-down
                // branch.
                int whole = (int)Math.Round(cellLeft);
                if (whole == cellLeft)
                {
                    nLeft = pane.PointsToScreenPixelsX(cellLeft);
                    return nLeft;
                }
                if (whole > cellLeft)
                {
                    nLeft = pane.PointsToScreenPixelsX(whole) - GetZoomOffset();
                    return nLeft;
                }
                if (whole < cellLeft)
                {
                    nLeft = pane.PointsToScreenPixelsX(whole) + GetZoomOffset() - 1;
                    return nLeft;
                }
            }
            return nLeft;
        }

        /// <summary>
        /// Vertical counterpart of GetScrollX with the same steps; its DPI test also reads
        /// DPILogPixelsX.
        /// </summary>
        private int GetScrollY(dynamic cellTop, Microsoft.Office.Interop.Excel.Pane pane)
        {
            int nTop = pane.PointsToScreenPixelsY(cellTop);
            if (this.DPILogPixelsX == 96)
            {
                dynamic shifted = cellTop - 1.5;
                int step = (int)InvokeMath(StringDecryptor.ky(-48579141), shifted / 3);
                if (shifted % 3 == 0)
                {
                    if ((step & 1) == 0)
                    {
                        nTop -= GetZoomOffset();
                    }
                    else
                    {
                        nTop = nTop + GetZoomOffset() - 1;
                    }
                }
            }
            else
            {
                int whole = (int)Math.Round(cellTop);
                if (whole == cellTop)
                {
                    nTop = pane.PointsToScreenPixelsY(cellTop);
                    return nTop;
                }
                if (whole > cellTop)
                {
                    nTop = pane.PointsToScreenPixelsY(whole) - GetZoomOffset();
                    return nTop;
                }
                if (whole < cellTop)
                {
                    nTop = pane.PointsToScreenPixelsY(whole) + GetZoomOffset() - 1;
                    return nTop;
                }
            }
            return nTop;
        }

        /// <summary>
        /// Converts PaneLeft..PaneBottom to an inclusive pixel rectangle (right and bottom minus
        /// one), then probes with RangeFromPoint to nudge each edge by one pixel so it lands on the
        /// boundary of the selection's last area. The probes run in order, and each one uses edges
        /// already adjusted by the earlier ones.
        /// </summary>
        private IntQuad GetRangeScreenRect(Microsoft.Office.Interop.Excel.Pane pane)
        {
            IntQuad rect = new IntQuad();
            rect.First = GetScrollX(PaneLeft, pane);
            rect.Third = GetScrollX(PaneRight, pane) - 1;
            rect.Second = GetScrollY(PaneTop, pane);
            rect.Fourth = GetScrollY(PaneBottom, pane) - 1;

            // Uses the last area of a multi-area selection. For A1:B2,D4:E5 that is D4:E5, so
            // lastColumn = 4+2-1 = 5 and lastRow = 5.
            Microsoft.Office.Interop.Excel.Range area = XlWindow.RangeSelection.Areas[XlWindow.RangeSelection.Areas.Count];
            int lastColumn = area.Column + area.Columns.Count - 1;
            int lastRow = area.Row + area.Rows.Count - 1;

            // If the top-left pixel is not in the area's first column or row, that edge moves
            // inward. Any result that is not a Range leaves the edges unchanged.
            object hit = XlWindow.RangeFromPoint(rect.First, rect.Second);
            if (hit is Microsoft.Office.Interop.Excel.Range)
            {
                Microsoft.Office.Interop.Excel.Range hitRange = hit as Microsoft.Office.Interop.Excel.Range;
                if (hitRange.Column != area.Column)
                {
                    rect.First++;
                }
                if (hitRange.Row != area.Row)
                {
                    rect.Second++;
                }
            }
            // If the pixel just above and to the left still lies in the area's first column or
            // row, the edge moves outward.
            hit = XlWindow.RangeFromPoint(rect.First - 1, rect.Second - 1);
            if (hit is Microsoft.Office.Interop.Excel.Range)
            {
                Microsoft.Office.Interop.Excel.Range hitRange = hit as Microsoft.Office.Interop.Excel.Range;
                if (hitRange.Column == area.Column)
                {
                    rect.First--;
                }
                if (hitRange.Row == area.Row)
                {
                    rect.Second--;
                }
            }
            // If the pixel just past the bottom-right still lies in the last column or row, the
            // edge grows by one.
            hit = XlWindow.RangeFromPoint(rect.Third + 1, rect.Fourth + 1);
            if (hit is Microsoft.Office.Interop.Excel.Range)
            {
                Microsoft.Office.Interop.Excel.Range hitRange = hit as Microsoft.Office.Interop.Excel.Range;
                if (hitRange.Column == lastColumn)
                {
                    rect.Third++;
                }
                if (hitRange.Row == lastRow)
                {
                    rect.Fourth++;
                }
            }
            // If the bottom-right pixel falls outside the last column or row, the edge shrinks by
            // one.
            hit = XlWindow.RangeFromPoint(rect.Third, rect.Fourth);
            if (hit is Microsoft.Office.Interop.Excel.Range)
            {
                Microsoft.Office.Interop.Excel.Range hitRange = hit as Microsoft.Office.Interop.Excel.Range;
                if (hitRange.Column != lastColumn)
                {
                    rect.Third--;
                }
                if (hitRange.Row != lastRow)
                {
                    rect.Fourth--;
                }
            }
            return rect;
        }
        #endregion
        #region command functions

        /// <summary>
        /// Pixel left edge of the second pane's visible range; needs a window with at least two
        /// panes.
        /// </summary>
        internal int GetPaneLeftEdge(string pg)
        {
            Microsoft.Office.Interop.Excel.Pane pane = XlWindow.Panes[2];
            return getPixelProcessX(pane.VisibleRange.Left, pane);
        }

        /// <summary>
        /// With more than two panes the third pane is used, otherwise the second.
        /// </summary>
        internal int GetPaneTopEdge(string pg)
        {
            Microsoft.Office.Interop.Excel.Pane pane;
            if (XlWindow.Panes.Count>2)
            {
                pane = XlWindow.Panes[3];
                return getPixelProcessY(pane.VisibleRange.Top, pane);
            }
            else
            {
                pane = XlWindow.Panes[2];
                return getPixelProcessY(pane.VisibleRange.Top, pane);
            }                        
        }

        /// <summary>
        /// Returns the plain conversion for whole-point values. For fractional values it adjusts by
        /// the zoom offset, in the direction the value was rounded, only when twice the InvokeMath
        /// result for the difference exceeds DotWidth. Example: with DotWidth 0.75, a returned 0.4
        /// gives 0.8, so the pixel is adjusted; 0.3 gives 0.6, so it is not.
        /// </summary>
        private int getPixelProcessX(dynamic Left, Microsoft.Office.Interop.Excel.Pane pane)
        {
            int result = pane.PointsToScreenPixelsX(Left);
            double rounded = Math.Round(Left);
            if (rounded == Left)
            {
                return result;
            }
            double distance = InvokeMath(StringDecryptor.ky(-48578993), Left - rounded);
            if (distance * 2.0 > DotWidth)
            {
                if (rounded > Left)
                {
                    result -= GetZoomOffset();
                }
                else
                {
                    result += GetZoomOffset();
                }
            }
            
            return result;
            
        }
        /// <summary>
        /// Vertical counterpart of getPixelProcessX, using the same DotWidth threshold.
        /// </summary>
        private int getPixelProcessY(dynamic Top, Microsoft.Office.Interop.Excel.Pane pane)
        {
            int result = pane.PointsToScreenPixelsY(Top);
            double rounded = Math.Round(Top);
            if (rounded == Top)
            {
                return result;
            }
            double distance = InvokeMath(StringDecryptor.ky(-48578993), Top - rounded);
            if (distance * 2.0 > DotWidth)
            {
                if (rounded > Top)
                {
                    result -= GetZoomOffset();
                }
                else
                {
                    result += GetZoomOffset();
                }
            }
            
            return result;
            
        }

        /// <summary>
        /// True when gg finds a child of XlMainHwnd with the given class; both redraw methods
        /// return early in that case.
        /// </summary>
        internal bool HasMainWindow()
        {
            return NativeMethods.gg(XlMainHwnd, IntPtr.Zero, StringDecryptor.ky(-48579116), null) != IntPtr.Zero;
        }

        /// <summary>
        /// Under the version flag, returns the active window's handle; otherwise the application's
        /// handle.
        /// </summary>
        public IntPtr XlMainHwnd
        {
            get 
            { 
                if (XlVerHigherThan2010)
                {
                    return (IntPtr)GetExcelApplication().ActiveWindow.Hwnd;
                }
                else
                {
                    return (IntPtr)GetExcelApplication().Hwnd;
                }
                                
            }
        }
        public IntPtr XldeskHwnd
        {
            get 
            {
                return NativeMethods.gg(this.XlMainHwnd, IntPtr.Zero, "XLDESK", null);                 
            }
        }

        /// <summary>
        /// Under the version flag, this is the first EXCEL7 child of the desk window; otherwise the
        /// window found by WorkbookCaption.
        /// </summary>
        public IntPtr Excel7Hwnd
        {
            get
            {
                if (XlVerHigherThan2010)
                {
                    return NativeMethods.gg(XldeskHwnd, IntPtr.Zero, "EXCEL7", null);
                }
                else
                {
                    return FindWindowByTitle(WorkbookCaption);
                } 
                
            }
        }

        public IntPtr Excel7ScrollHwnd
        {
            get
            {
                return NativeMethods.gg(Excel7Hwnd, IntPtr.Zero, "EXCEL7", strControlClass);
            }
        }
        
        /// <summary>
        /// Sets the process name to the caption without its extension ("Book1.xlsx" gives "Book1")
        /// and walks windows from DeskHandle through the lookup's apz callback. It returns Zero if
        /// the callback never sets FoundHandle, and it depends on DeskHandle being cached
        /// beforehand.
        /// </summary>
        internal static IntPtr FindWindowByTitle(string aboutCaption)
        {
            HighLightCellsRC.WindowLookup lookup = new HighLightCellsRC.WindowLookup();
            lookup.WindowTitle = aboutCaption;
            lookup.ProcessName = System.IO.Path.GetFileNameWithoutExtension(lookup.WindowTitle);
            lookup.FoundHandle = System.IntPtr.Zero;
            NativeMethods.gg(DeskHandle, new EnumWindowsCallBack(lookup.apz), 0);
            return lookup.FoundHandle;            
        }

        #endregion
        #region event functions
        public bool Start { get{ return bStart;}}
        private void setStart(bool value) { bStart = value; }
        public HLSettings Settings { get { return fHLSettings; } set { fHLSettings = value; } }
        
        /// <summary>
        /// Always creates a new overlay without removing the old one, so callers that replace it
        /// call RemoveOverlay first. The overlay reads Settings at creation, so settings changes
        /// need a new overlay.
        /// </summary>
        private void AttachMouseDownEvent()
        {
            CellOverlayWindow overlay = new CellOverlayWindow(XlMainHwnd, Settings);
            OverlayWindowHandle = overlay.Handle;
            MainHandle = XlMainHwnd;
            DeskHandle = XldeskHwnd;
            PaneHandle = Excel7Hwnd;

            if (XlVerHigherThan2010)
            {
                TargetWindow = XlMainHwnd;
                return;
            }
            TargetWindow = Excel7Hwnd;               
        }
        /// <summary>
        /// Steps must run in this order: GetPageRECT sets XlWindow and rc_, the last selection area
        /// is forwarded, the overlay is moved and resized to rc_, and the region is shifted into
        /// the overlay's own coordinates. An early return or an exception still passes through the
        /// finally block; exceptions are not caught here.
        /// </summary>
        internal void Redraw()
        {
            try
            {
                if (HasMainWindow())
                {
                    return;
                }
                GetPageRECT();
                Microsoft.Office.Interop.Excel.Range AreaRange = XlWindow.RangeSelection.Areas[XlWindow.RangeSelection.Areas.Count];
                UpdateSelectionRect(AreaRange);

                IntQuad rcWin = new IntQuad();
                // Width and height come from the edges: rc_ (100,200,900,700) gives an 800 by 500
                // window.
                NativeMethods.gg(OverlayWindowHandle, rc_.First, rc_.Second, rc_.Third - rc_.First, rc_.Fourth - rc_.Second, true);
                NativeMethods.gg(OverlayWindowHandle, ref rcWin);
                // With the overlay at (100,200), the region is shifted by (-100,-200).
                NativeMethods.axa(hRgnCanvas, -rcWin.First, -rcWin.Second);
                NativeMethods.gg(OverlayWindowHandle, hRgnCanvas, true);
            }
            finally
            {
                NativeMethods.gh(hRgnCanvas);
            }
        }
        /// <summary>
        /// Same sequence as Redraw, but it also skips the work when the selection's pixel rectangle
        /// still equals rcView. That check reads the XlWindow and PaneLeft.. values left by the
        /// previous redraw.
        /// </summary>
        internal void RedrawOnSelection()
        {
            try
            {
                if (HasMainWindow())
                {
                    return;
                }
                if (!HasScrolledSinceActiveCellWasDrawn())
                {
                    return;
                }
                GetPageRECT();
                Microsoft.Office.Interop.Excel.Range AreaRange = XlWindow.RangeSelection.Areas[XlWindow.RangeSelection.Areas.Count];
                UpdateSelectionRect(AreaRange);

                IntQuad rcWin = new IntQuad();
                NativeMethods.gg(OverlayWindowHandle, rc_.First, rc_.Second, rc_.Third - rc_.First, rc_.Fourth - rc_.Second, true);
                NativeMethods.gg(OverlayWindowHandle, ref rcWin);
                NativeMethods.axa(hRgnCanvas, -rcWin.First, -rcWin.Second);
                NativeMethods.gg(OverlayWindowHandle, hRgnCanvas, true);
            }
            finally
            {
                NativeMethods.gh(hRgnCanvas);
            }
        }

        private void OnMouseDrageAction() { Redraw(); }
        private void OnMouseUpAction() { Redraw(); }
        private void OnMouseWheelAction(object sender, HookEventArgs e) { }

        /// <summary>
        /// Restores the default highlight settings but does not redraw; ApplyNewSettings is needed
        /// for them to show.
        /// </summary>
        public void ReCoverSettings()
        {
            Settings.Colors=Color.FromArgb(240,189,107);
            Settings.Thickness = 2;
            Settings.Transparency = 40;
            Settings.Styles = HLStyles.HVbar;
            Settings.IsQuickMode=false;
        }

        /// <summary>
        /// Order matters: the old overlay goes first, a new one is built from the current Settings,
        /// then it is positioned.
        /// </summary>
        public void ApplyNewSettings()
        {       
            RemoveOverlay();
            AttachMouseDownEvent();
            Redraw();
        }
        /// <summary>
        /// Can be called repeatedly; once the handle is Zero, further calls do nothing.
        /// </summary>
        internal void RemoveOverlay()
        {
            if (OverlayWindowHandle != IntPtr.Zero)
            {
                NativeMethods.awz(OverlayWindowHandle);
                OverlayWindowHandle = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Runs on every activation and installs the subclass on the current Excel7Hwnd.
        /// </summary>
        private void AttachAppEvents()
        {
            activityTracker.bcg();
            windowSubclass.Install(Excel7Hwnd);
        }

        /// <summary>
        /// Dispatches on the message's window (ani) and code (anh). Codes 3 and 5 on the main
        /// window cause a full redraw. Codes 34 and 131 on the desk call RedrawOnSelection, which
        /// skips unchanged rectangles. Code 553 aimed at the pane recreates the overlay if needed
        /// for a Range selection, and removes it for any other selection. Codes 3, 5, 276 and 277
        /// on the pane cause a full redraw.
        /// </summary>
        private void detectToDestroy(WindowMessageArgs e)
        {
            if ((IntPtr)e.ani == MainHandle)
            {
                if (e.anh == 3u || e.anh == 5u)
                {
                    Redraw();
                }
            }
            if ((IntPtr)e.ani == DeskHandle)
            {
                switch (e.anh)
                {
                    case 34:
                    case 131:
                        RedrawOnSelection();
                        break;
                    case 553:
                        if ((IntPtr)e.ane == PaneHandle)
                        {
                            if ((this.GetExcelApplication().Selection is Microsoft.Office.Interop.Excel.Range))
                            {
                                if (OverlayWindowHandle == IntPtr.Zero)
                                {
                                    CellOverlayWindow overlay = new CellOverlayWindow(MainHandle, this.Settings);
                                    OverlayWindowHandle = overlay.Handle;
                                }
                                this.RedrawOnSelection();
                            }
                            else
                            {
                                this.RemoveOverlay();
                            }
                        }
                        break;
                }
            }
            if ((IntPtr)e.ani == PaneHandle)
            {
                switch (e.anh)
                {
                    case 3:
                    case 5:
                    case 276:
                    case 277:
                        Redraw();
                        break;
                }
            }
        }
        /// <summary>
        /// Returns false when Excel is not interactive or when toggling succeeds, and true only
        /// when toggling throws. If setting it back to true throws, Interactive stays false.
        /// </summary>
        internal static bool TryResetInteractive(Microsoft.Office.Interop.Excel.Application app)
        {
            if (!app.Interactive)
            {
                return false;
            }
            try
            {
                app.Interactive = false;
                app.Interactive = true;
            }
            catch
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Stops tracking and uninstalls the subclass before anything else. The overlay is removed
        /// when TargetWindow is the application's window, or always under the older-version branch;
        /// under the newer branch with another target it is kept. Any exception is swallowed.
        /// </summary>
        private void onQuitApp(Microsoft.Office.Interop.Excel.Workbook wb, Microsoft.Office.Interop.Excel.Window wn)
        {
            try
            {
                activityTracker.akb();
                windowSubclass.Uninstall();
                if (TargetWindow == (IntPtr)wn.Application.Hwnd)
                {
                    this.RemoveOverlay();
                    return;
                }
                if (!XlVerHigherThan2010)
                {
                    this.RemoveOverlay();
                }                
            }
            catch { }
        }

        /// <summary>
        /// The caption must be stored first, because FindWindowByTitle and Excel7Hwnd rely on it.
        /// Three cases follow: a new target window rebuilds the overlay, a missing overlay creates
        /// one, and otherwise only the hooks are reattached. Since exceptions are swallowed, a
        /// failing Redraw skips AttachAppEvents.
        /// </summary>
        internal void OnWorkbookActivated(Microsoft.Office.Interop.Excel.Workbook wb, Microsoft.Office.Interop.Excel.Window wn)
        {
            try
            {
                this.WorkbookCaption = System.Convert.ToString(wn.Caption);
                if (XlVerHigherThan2010)
                {
                    if (TargetWindow != (IntPtr)wn.Hwnd)
                    {
                        this.RemoveOverlay();
                        AttachMouseDownEvent();
                        Redraw();
                        this.AttachAppEvents();
                        return;
                    }
                    if (OverlayWindowHandle == IntPtr.Zero)
                    {
                        AttachMouseDownEvent();
                        Redraw();
                        this.AttachAppEvents();
                        return;
                    }
                    this.AttachAppEvents();
                    return;
                }
                else
                {
                    if (TargetWindow != FindWindowByTitle(this.WorkbookCaption))
                    {
                        this.RemoveOverlay();
                        AttachMouseDownEvent();
                        Redraw();
                        this.AttachAppEvents();
                        return;
                    }
                    if (OverlayWindowHandle == IntPtr.Zero)
                    {
                        AttachMouseDownEvent();
                        Redraw();
                        this.AttachAppEvents();
                        return;
                    }
                    this.AttachAppEvents();
                    return;
                }
            }
            catch { }
        }
        /// <summary>
        /// Ignores its arguments and always performs a full redraw.
        /// </summary>
        internal void OnRangeSelected(object Sh, Microsoft.Office.Interop.Excel.Range Target)
        {
            Redraw();
        }
        #endregion

        private sealed partial class WindowLookup
        {
            /// <summary>
            /// Holds the caption searched for, the name derived from it, and the handle the
            /// enumeration callback writes; FoundHandle starts at Zero.
            /// </summary>
            public string WindowTitle;
            public string ProcessName;
            public IntPtr FoundHandle;
        }
    }
}
