// Stands in for Microsoft Excel's interop Application (Office is a Windows host program that is not
// available here): holds the in-memory workbooks, the active sheet and selection, and raises events.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Microsoft.Office.Interop.Excel
{
    public delegate void AppEvents_SheetSelectionChangeEventHandler(object Sh, Range Target);
    public delegate void AppEvents_SheetChangeEventHandler(object Sh, Range Target);
    public delegate void AppEvents_SheetActivateEventHandler(object Sh);
    public delegate void AppEvents_WorkbookActivateEventHandler(Workbook Wb);
    public delegate void AppEvents_NewWorkbookEventHandler(Workbook Wb);
    public delegate void AppEvents_WorkbookOpenEventHandler(Workbook Wb);
    public delegate void AppEvents_WorkbookNewSheetEventHandler(Workbook Wb, object Sh);
    public delegate void AppEvents_WorkbookBeforeCloseEventHandler(Workbook Wb, ref bool Cancel);
    public delegate void DocEvents_ChangeEventHandler(Range Target);
    public delegate void DocEvents_SelectionChangeEventHandler(Range Target);

    public partial interface _Application
    {
    }

    public partial class Application : _Application
    {
        public Application()
        {
            Workbooks = new Workbooks(this);
        }

        public Workbooks Workbooks { get; }
        public dynamic Parent => this;
        public string Name { get; set; } = "Microsoft Excel";
        /// <summary>
        /// Name and Version are settable strings with fixed defaults in this stub, unlike Excel,
        /// where both are read-only and report the running program.
        /// </summary>
        public string Version { get; set; } = "16.0";
        public bool Visible { get; set; } = true;
        public bool ScreenUpdating { get; set; } = true;
        public bool DisplayAlerts { get; set; } = true;
        public bool EnableEvents { get; set; } = true;
        public bool Interactive { get; set; } = true;
        public XlCalculation Calculation { get; set; } = XlCalculation.xlCalculationAutomatic;
        public dynamic StatusBar { get; set; } = false;
        /// <summary>
        /// This stub takes the Windows account name, unlike Excel, whose UserName is the name set
        /// in the Office options.
        /// </summary>
        public string UserName { get; set; } = Environment.UserName;

        public Workbook ActiveWorkbook => Workbooks.Active;
        public dynamic ActiveSheet => Workbooks.Active?._activeSheet;

        private Worksheet ActiveWorksheet => Workbooks.Active?._activeSheet;

        /// <summary>The active sheet's selection (a Range).</summary>
        public dynamic Selection
        {
            get
            {
                Worksheet ws = ActiveWorksheet;
                if (ws == null) return null;
                return ws._selectedObject ?? ws._selection ?? ws.RangeOf(ws._activeCell);
            }
        }

        public Range ActiveCell
        {
            get
            {
                Worksheet ws = ActiveWorksheet;
                return ws?.RangeOf(ws._activeCell);
            }
        }

        public Range Cells => ActiveWorksheet?.Cells;
        public Range Rows => ActiveWorksheet?.Rows;
        public Range Columns => ActiveWorksheet?.Columns;

        private RangeAccessor _rangeAccessor;
        public RangeAccessor Range => _rangeAccessor ?? (_rangeAccessor = new RangeAccessor(get_Range));

        public Range get_Range(object Cell1, object Cell2 = null)
        {
            if (Cell1 is Range r) return r.Worksheet.ResolveRange(Cell1, Cell2);
            Worksheet ws = ActiveWorksheet;
            if (ws == null) throw new System.Runtime.InteropServices.COMException("没有活动工作表。");
            string text = Convert.ToString(Cell1, CultureInfo.InvariantCulture);
            string sheetName, address;
            A1.SplitSheet(text.Split(',')[0], out sheetName, out address);
            if (sheetName != null)
            {
                foreach (Workbook wb in Workbooks.List)
                {
                    Worksheet other = wb.FindSheet(sheetName);
                    if (other != null) return other.ResolveRange(Cell1, Cell2);
                }
            }
            return ws.ResolveRange(Cell1, Cell2);
        }

        public Range Intersect(Range Arg1, Range Arg2, object Arg3 = null, object Arg4 = null, object Arg5 = null, object Arg6 = null,
            object Arg7 = null, object Arg8 = null, object Arg9 = null, object Arg10 = null, object Arg11 = null, object Arg12 = null,
            object Arg13 = null, object Arg14 = null, object Arg15 = null, object Arg16 = null, object Arg17 = null, object Arg18 = null,
            object Arg19 = null, object Arg20 = null, object Arg21 = null, object Arg22 = null, object Arg23 = null, object Arg24 = null,
            object Arg25 = null, object Arg26 = null, object Arg27 = null, object Arg28 = null, object Arg29 = null, object Arg30 = null)
        {
            var ranges = Collect(Arg1, Arg2, Arg3, Arg4, Arg5, Arg6, Arg7, Arg8, Arg9, Arg10, Arg11, Arg12, Arg13, Arg14, Arg15, Arg16,
                Arg17, Arg18, Arg19, Arg20, Arg21, Arg22, Arg23, Arg24, Arg25, Arg26, Arg27, Arg28, Arg29, Arg30);
            Worksheet ws = ranges[0].Worksheet;
            if (ranges.Any(r => r.Worksheet != ws)) throw new System.Runtime.InteropServices.COMException("Intersect 的区域不在同一工作表。");
            List<XlRect> current = new List<XlRect>(ranges[0]._areas);
            for (int i = 1; i < ranges.Count; i++)
            {
                var next = new List<XlRect>();
                foreach (XlRect a in current)
                    foreach (XlRect b in ranges[i]._areas)
                    {
                        XlRect? x = a.Intersect(b);
                        if (x.HasValue && !next.Contains(x.Value)) next.Add(x.Value);
                    }
                current = next;
                if (current.Count == 0) return null;
            }
            return ws.RangeOf(current);
        }

        public Range Union(Range Arg1, Range Arg2, object Arg3 = null, object Arg4 = null, object Arg5 = null, object Arg6 = null,
            object Arg7 = null, object Arg8 = null, object Arg9 = null, object Arg10 = null, object Arg11 = null, object Arg12 = null,
            object Arg13 = null, object Arg14 = null, object Arg15 = null, object Arg16 = null, object Arg17 = null, object Arg18 = null,
            object Arg19 = null, object Arg20 = null, object Arg21 = null, object Arg22 = null, object Arg23 = null, object Arg24 = null,
            object Arg25 = null, object Arg26 = null, object Arg27 = null, object Arg28 = null, object Arg29 = null, object Arg30 = null)
        {
            var ranges = Collect(Arg1, Arg2, Arg3, Arg4, Arg5, Arg6, Arg7, Arg8, Arg9, Arg10, Arg11, Arg12, Arg13, Arg14, Arg15, Arg16,
                Arg17, Arg18, Arg19, Arg20, Arg21, Arg22, Arg23, Arg24, Arg25, Arg26, Arg27, Arg28, Arg29, Arg30);
            Worksheet ws = ranges[0].Worksheet;
            if (ranges.Any(r => r.Worksheet != ws)) throw new System.Runtime.InteropServices.COMException("Union 的区域不在同一工作表。");
            return ws.RangeOf(ranges.SelectMany(r => r._areas));
        }

        private static List<Range> Collect(params object[] args)
        {
            var list = new List<Range>();
            foreach (object a in args)
            {
                if (A1.IsMissing(a)) continue;
                Range r = a as Range;
                if (r == null) throw new System.Runtime.InteropServices.COMException("参数不是区域。");
                list.Add(r);
            }
            if (list.Count < 2) throw new System.Runtime.InteropServices.COMException("至少需要两个区域。");
            return list;
        }

        // ---- events ----
        public event AppEvents_SheetSelectionChangeEventHandler SheetSelectionChange;
        public event AppEvents_SheetChangeEventHandler SheetChange;
        public event AppEvents_SheetActivateEventHandler SheetActivate;
        public event AppEvents_WorkbookActivateEventHandler WorkbookActivate;
        public event AppEvents_NewWorkbookEventHandler NewWorkbook;
        public event AppEvents_WorkbookOpenEventHandler WorkbookOpen;
        public event AppEvents_WorkbookNewSheetEventHandler WorkbookNewSheet;
        public event AppEvents_WorkbookBeforeCloseEventHandler WorkbookBeforeClose;

        internal void RaiseSheetSelectionChange(Worksheet ws, Range target)
        {
            if (!EnableEvents) return;
            ws.RaiseSelectionChange(target);
            SheetSelectionChange?.Invoke(ws, target);
        }

        internal void RaiseSheetChange(Worksheet ws, Range target)
        {
            if (!EnableEvents) return;
            ws.RaiseChange(target);
            SheetChange?.Invoke(ws, target);
        }

        internal void RaiseWorkbookNewSheet(Workbook wb, Worksheet ws) { if (EnableEvents) WorkbookNewSheet?.Invoke(wb, ws); }

        /// <summary>True when a handler cancelled the close.</summary>
        internal bool RaiseWorkbookBeforeClose(Workbook wb)
        {
            bool cancel = false;
            if (EnableEvents) WorkbookBeforeClose?.Invoke(wb, ref cancel);
            return cancel;
        }
        internal void RaiseSheetActivate(Worksheet ws) { if (EnableEvents) SheetActivate?.Invoke(ws); }
        internal void RaiseWorkbookActivate(Workbook wb) { if (EnableEvents) WorkbookActivate?.Invoke(wb); }
        internal void RaiseNewWorkbook(Workbook wb) { if (EnableEvents) NewWorkbook?.Invoke(wb); }
        internal void RaiseWorkbookOpen(Workbook wb) { if (EnableEvents) WorkbookOpen?.Invoke(wb); }

        public void Quit()
        {
            // Quit here only calls Workbooks.Close, unlike Excel, which also shuts down the
            // application itself.
            Workbooks.Close();
        }
    }
}

namespace Microsoft.Office.Interop.Excel
{
    public partial class Application
    {
        public Microsoft.Vbe.Interop.VBE VBE { get; } = new Microsoft.Vbe.Interop.VBE();

        /// <summary>The stand-in has no VBA engine: running a macro always fails, as in Excel when macros are unavailable.</summary>
        public dynamic Run(object Macro = null, object Arg1 = null, object Arg2 = null, object Arg3 = null, object Arg4 = null, object Arg5 = null,
            object Arg6 = null, object Arg7 = null, object Arg8 = null, object Arg9 = null, object Arg10 = null)
        {
            throw new System.Runtime.InteropServices.COMException("无法运行宏“" + Macro + "”：此 Excel 替身没有 VBA 运行环境。");
        }
    }

    public partial class Workbook
    {
        private Microsoft.Vbe.Interop.VBProject _vbProject;
        public Microsoft.Vbe.Interop.VBProject VBProject => _vbProject ?? (_vbProject = new Microsoft.Vbe.Interop.VBProject());
    }
}
