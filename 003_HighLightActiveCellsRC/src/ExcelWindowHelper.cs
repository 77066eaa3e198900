/*
 * Wraps an Excel Application to find the Win32 windows that draw a workbook's grid and to turn
 * cell positions, which Excel gives in points, into screen pixels. Handles are found top-down: the
 * active window or application handle, its XLDESK child, the workbook window under that, and the
 * EXCELSCALE split-pane children, with the route chosen by IsExcel2013OrNewer. SetCurrentRange
 * stores a single-area range in left_top_cell, and the GetActiveRange* edges and the three
 * visibility checks read it back, so it must be called first. ToScreenX and ToScreenY do every
 * conversion, and GetVisibleGridBounds combines them with client rectangles to get the grid's
 * on-screen area.
 */
using System;
using System.Linq;
using Microsoft.Office.Interop.Excel;
using System.IO;

/// <summary>
/// om属性模型
/// </summary>
internal sealed partial class ExcelWindowHelper
{
    #region 成员

    /// <summary>
    /// Every getter below reaches Excel through this reference; it is set once by the constructor.
    /// </summary>
    private Microsoft.Office.Interop.Excel.Application m_ExcelApp;

    /// <summary>
    /// excel版本大于2010
    /// </summary>
    internal bool IsExcel2013OrNewer;

    /// <summary>
    /// 左上角的单元格
    /// </summary>
    private Microsoft.Office.Interop.Excel.Range left_top_cell;

    #endregion

    #region 构造

    public ExcelWindowHelper(Microsoft.Office.Interop.Excel.Application xlapp)
    {
        SetExcelApplication(xlapp);
        // Version is parsed as a number, and anything above 14, the Excel 2010 release, sets the
        // flag that picks the handle lookup route and the frame adjustment in
        // GetVisibleGridBounds.
        IsExcel2013OrNewer = Convert.ToDouble(GetExcelApplication().Version) > 14;
    }
    #endregion
    #region 方法

    #region 1. 基本对象
    #region 工作窗口（Excel）

    /// <summary>
    /// Excel应用
    /// </summary>
    public Microsoft.Office.Interop.Excel.Application GetExcelApplication()
    {
        return m_ExcelApp;
    }

    /// <summary>
    /// 设置Excel应用
    /// </summary>
    public void SetExcelApplication(Microsoft.Office.Interop.Excel.Application value)
    {
        m_ExcelApp = value;
    }

    #endregion

    #region 当前工作窗口（Window）

    /// <summary>
    /// 是否处于页面布局模式
    /// </summary>
    /// <returns></returns>
    public Boolean IsPageLayoutView()
    {
        return GetExcelApplication().ActiveWindow.View == XlWindowView.xlPageLayoutView;
    }

    /// <summary>
    /// 当前工作窗口
    /// </summary>
    public Microsoft.Office.Interop.Excel.Window GetActiveWindow()
    {
        return GetExcelApplication().ActiveWindow;
    }

    /// <summary>
    /// 当前激活窗格（Pane）
    /// </summary>
    public Microsoft.Office.Interop.Excel.Pane GetActivePane()
    {
        return GetActiveWindow().ActivePane;
    }

    /// <summary>
    /// 当前可视区域（Band）
    /// </summary>
    public Microsoft.Office.Interop.Excel.Range GetActivePaneVisibleRange()
    {
        return GetActivePane().VisibleRange;
    }

    /// <summary>
    /// 当前窗格的个数
    /// </summary>
    public Int32 GetPaneCount()
    {
        return GetActiveWindow().Panes.Count;
    }

    /// <summary>
    /// 选择区域的个数
    /// </summary>
    public Int32 GetSelectionAreaCount()
    {
        // Counts the areas of the window's own cell selection, which GetCurrentSelectionArea uses
        // as a 1-based index to the last area.
        return GetActiveWindow().RangeSelection.Areas.Count;
    }

    /// <summary>
    /// 当前窗口的标题
    /// </summary>
    public String GetActiveWindowCaption()
    {
        return Convert.ToString(GetActiveWindow().Caption);
    }
    #endregion

    #region 窗口句柄（Handle）

    /// <summary>
    /// 当前窗口句柄
    /// </summary>
    public IntPtr GetActiveWindowHandle()
    {
        // On 2013 and newer each workbook window has its own Hwnd; older versions fall back to the
        // single application window handle.
        if (IsExcel2013OrNewer)
        {
            return (IntPtr)GetActiveWindow().Hwnd;
        }
        else
        {
            return (IntPtr)GetExcelApplication().Hwnd;
        }
    }

    /// <summary>
    /// 句柄
    /// </summary>
    public IntPtr GetTopLevelWindowHandle()
    {
        // Returns the first child of class XLDESK under that handle, or zero when FindWindowEx
        // finds none.
        return NativeMethods.FindWindowEx(GetActiveWindowHandle(), IntPtr.Zero, "XLDESK", null);
    }


    /// <summary>
    /// 窗口的句柄
    /// </summary>
    public IntPtr GetExcelWindowHandle()
    {
        if (IsExcel2013OrNewer)
        {
            // Newer versions have one workbook window of class EXCEL under XLDESK; older ones must
            // match a child of XLDESK against the window caption.
            return NativeMethods.FindWindowEx(GetTopLevelWindowHandle(), IntPtr.Zero, "EXCEL", null);
        }
        return FindWindowHandleByFileName(GetActiveWindowCaption());
    }

    /// <summary>
    /// 左上角句柄
    /// </summary>
    public IntPtr GetColumnSplitHandle()
    {
        // The split pane is found by class EXCELSCALE plus a window title that depends on the UI
        // language.
        return NativeMethods.FindWindowEx(GetExcelWindowHandle(), IntPtr.Zero, "EXCELSCALE", GetLocalizedColumnClassName());
    }

    public void SetColumnSplitHandle(IntPtr handle)
    {
        SetColumnSplitHandle(handle);
    }

    /// <summary>
    /// 右下角句柄
    /// </summary>
    public IntPtr GetRowSplitHandle()
    {
        return NativeMethods.FindWindowEx(GetExcelWindowHandle(), IntPtr.Zero, "EXCELSCALE", GetLocalizedRowClassName());
    }

    public void SetRowSplitHandle(IntPtr handle)
    {
        SetRowSplitHandle(handle);
    }
    #endregion

    #region 单元格引用（Range）

    /// <summary>
    /// 当前单元格
    /// </summary>
    public Microsoft.Office.Interop.Excel.Range GetCurrentSelectionArea()
    {
        if (left_top_cell == null)
        {
            // Areas are 1-based, so index Count is the last area; once SetCurrentRange has run,
            // the stored range is returned instead.
            return GetActiveWindow().RangeSelection.Areas[GetSelectionAreaCount()];
        }
        else
        {
            return left_top_cell;
        }
    }

    /// <summary>
    /// 设置当前单元格
    /// </summary>
    public void SetCurrentRange(Microsoft.Office.Interop.Excel.Range value)
    {
        // Only one area is kept, the last, so left_top_cell always has a single box for the edge
        // getters.
        if (value.Areas.Count > 1)
        {
            left_top_cell = value.Areas[value.Areas.Count];
        }
        else
        {
            left_top_cell = value;
        }
    }

    /// <summary>
    /// 激活的单元格的X坐标
    /// </summary>
    public Double GetActiveRangeLeft()
    {
        // left_top_cell is not null-checked here or in the other three edge getters;
        // SetCurrentRange must have run first.
        return (Double)left_top_cell.Left;
    }


    /// <summary>
    /// 激活的单元格的Y坐标
    /// </summary>
    public Double GetActiveRangeTop()
    {
        return (Double)left_top_cell.Top;
    }


    /// <summary>
    /// 激活区域的右侧X坐标
    /// </summary>
    public Double GetActiveRangeRight()
    {
        return (Double)left_top_cell.Left + (Double)left_top_cell.Width;
    }

    /// <summary>
    /// 活动区域的下方Y坐标
    /// </summary>
    public Double GetActiveRangeBottom()
    {
        return (Double)left_top_cell.Top + (Double)left_top_cell.Height;
    }

    /// <summary>
    /// 第一个窗格
    /// </summary>
    public Microsoft.Office.Interop.Excel.Pane GetFirstPane()
    {
        return GetActiveWindow().Panes[1];
    }

    /// <summary>
    /// 标尺比值
    /// </summary>
    public Int32 GetZoomPercent()
    {
        // Zoom is a percentage, so 100 gives 1 and 200 gives 2; the result is added as a pixel
        // offset in ToScreenX and ToScreenY.
        return (Int32)Math.Round((Double)GetActiveWindow().Zoom / 100);
    }

    /// <summary>
    /// 检查字符集
    /// </summary>
    /// <returns></returns>
    public String GetLocalizedColumnClassName()
    {
        // 1033 is the English (United States) language ID, which selects the English pane title;
        // any other UI language gets the Chinese title.
        if (GetExcelApplication().LanguageSettings.get_LanguageID(Microsoft.Office.Core.MsoAppLanguageID.msoLanguageIDUI) == 1033)
        {
            return "- Split Pane Top Left";
        }
        else
        {
            return "- 拆分窗格(左上)";
        }
    }


    /// <summary>
    /// 检查字符集
    /// </summary>
    /// <returns></returns>
    public String GetLocalizedRowClassName()
    {
        if (GetExcelApplication().LanguageSettings.get_LanguageID(Microsoft.Office.Core.MsoAppLanguageID.msoLanguageIDUI) == 1033)
        {
            return "";
        }
        else
        {
            return "";
        }
    }
    #endregion

    #endregion

    #region 2. 坐标系
    #region 冻结判断

    /// <summary>
    /// 判断单元格是否被关注（左上角的单元格）
    /// </summary>
    /// <param name="RR">判断单元格</param>
    /// <returns>关注与否</returns>
    internal Boolean IsRangeVisible(Microsoft.Office.Interop.Excel.Range RR)
    {
        // Both boxes are converted to pixels in the active pane, and the result is true only when
        // the active range lies inside RR on both axes, e.g. active x 100..164 inside RR x 80..200
        // and likewise for y.
        int current_column_position = ToScreenX(GetActiveRangeLeft(), GetActivePane());
        int current_row_position = ToScreenY(GetActiveRangeTop(), GetActivePane());

        int current_column_0_position = ToScreenX(GetActiveRangeRight(), GetActivePane());
        int current_row_0_position = ToScreenY(GetActiveRangeBottom(), GetActivePane());

        int target_column_0_position = ToScreenX((Double)RR.Left, GetActivePane());
        int target_row_0_position = ToScreenY((Double)RR.Top, GetActivePane());
        int target_column_position = ToScreenX((Double)RR.Left + (Double)RR.Width, GetActivePane());

        int target_row_position = ToScreenY((Double)RR.Top + (Double)RR.Height, GetActivePane());

        if (current_column_position >= target_column_0_position
            && current_column_0_position <= target_column_position
            && current_row_position >= target_row_0_position
            && current_row_0_position <= target_row_position)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    ///行区域冻结判断
    /// </summary>
    /// <param name="RR">判断单元格</param>
    /// <returns>垂直区域是否横跨RANGE</returns>
    internal Boolean IsRangeVerticallyVisible(Microsoft.Office.Interop.Excel.Range RR)
    {
        // Same containment test as IsRangeVisible but on the vertical axis only, so a range
        // spanning the whole row band still matches.
        int now_ypos_0 = ToScreenY(GetActiveRangeTop(), GetActivePane());
        int now_ypos = ToScreenY(GetActiveRangeBottom(), GetActivePane());

        int bound_ypos_0 = ToScreenY((Double)RR.Top, GetActivePane());
        int bound_ypos = ToScreenY((Double)RR.Top + (Double)RR.Height, GetActivePane());
        if (now_ypos_0 >= bound_ypos_0
            && now_ypos <= bound_ypos)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// 列冻结判断
    /// </summary>
    /// <param name="RR">判断单元格</param>
    /// <returns>水平区域是否横跨RANGE</returns>
    internal Boolean IsRangeHorizontallyVisible(Microsoft.Office.Interop.Excel.Range RR)
    {
        // Horizontal counterpart: true when the active range's left and right edges fall within
        // RR's.
        int now_xpos_0 = ToScreenX(GetActiveRangeLeft(), GetActivePane());
        int now_xpos = ToScreenX(GetActiveRangeRight(), GetActivePane());

        int bound_xpos_0 = ToScreenX((Double)RR.Left, GetActivePane());
        int bound_xpos = ToScreenX((Double)RR.Left + (Double)RR.Width, GetActivePane());

        if (now_xpos_0 >= bound_xpos_0
            && now_xpos <= bound_xpos)
        {
            return true;
        }
        return false;
    }
    #endregion

    #region 转换（注意：RANGE.LEFT/RANGE.WIDTH 以磅（points）为单位）
    /// <summary>
    /// 单元格区域左侧的X坐标(points)
    /// </summary>
    private Double FirstCell_Left_X(Microsoft.Office.Interop.Excel.Range RR)
    {
        return (Double)RR.Left;
    }

    /// <summary>
    /// 单元格区域上方的Y坐标(points)
    /// </summary>
    private Double FirstCell_Top_Y(Microsoft.Office.Interop.Excel.Range RR)
    {
        return (Double)RR.Top;
    }

    /// <summary>
    /// 单元格区域右侧的X坐标(points)
    /// </summary>
    private Double FirstCell_Right_X(Microsoft.Office.Interop.Excel.Range RR)
    {
        return (Double)RR.Left + (Double)RR.Width;
    }

    /// <summary>
    /// 单元格区域下方的Y坐标(points)
    /// </summary>
    private Double FirstCell_Bottom_Y(Microsoft.Office.Interop.Excel.Range RR)
    {
        return (Double)RR.Top + (Double)RR.Height;
    }

    #endregion

    #region 执行转换
    /// <summary>
    /// 窗格可见区域左上角的单元格
    /// </summary>
    internal Microsoft.Office.Interop.Excel.Range GetPaneVisibleCells(Microsoft.Office.Interop.Excel.Pane __pane)
    {
        // Cells[1] is the first cell of the visible range, the pane's top-left visible cell.
        return __pane.VisibleRange.Cells[1];
    }

    /// <summary>
    /// X 位点转换
    /// </summary>
    /// <param name="__position">X坐标</param>
    /// <param name="__pane">窗格</param>
    /// <returns>屏幕X坐标</returns>
    internal Int32 ToScreenX(Double __position, Microsoft.Office.Interop.Excel.Pane __pane)
    {
        // The point value is truncated to an integer before Excel converts it, so fractional
        // points are dropped here.
        int ret = __pane.PointsToScreenPixelsX((int)__position);
        // Counting in 0.75-point pixel steps, the zoom factor is added when the truncated step
        // count modulo 4 is 1 or 2: 1.5 pt gives 2 and is shifted, 3 pt gives 4 and is not, 0.75
        // pt gives 1 and is shifted, 2.25 pt gives 3 and is not.
        Double per = ((__position) / 0.75);
        if (((int)per & 0x1) == 0)
        {
            if (((int)per / 2 & 0x1) != 0)
                ret += GetZoomPercent();

        }
        else if ((((int)per + 1) / 2 & 0x1) != 0)
        {
            ret += GetZoomPercent();
        }
        return ret;
    }

    /// <summary>
    /// Y 位点转换
    /// </summary>
    /// <param name="__position">Y坐标</param>
    /// <param name="__pane">窗格</param>
    /// <returns>Y坐标</returns>
    internal Int32 ToScreenY(Double __position, Microsoft.Office.Interop.Excel.Pane __pane)
    {
        // Same rule as ToScreenX for the vertical axis, dividing by a float 0.75.
        int ret = __pane.PointsToScreenPixelsY((int)__position);
        Double per = ((__position) / 0.75F);
        if (((int)per & 0x1) == 0)
        {
            if (((int)per / 2 & 0x1) != 0)
                ret += GetZoomPercent();

        }
        else if ((((int)per + 1) / 2 & 0x1) != 0)
        {
            ret += GetZoomPercent();

        }
        return ret;
    }
    #endregion

    #region 辅助函数

    /// <summary>
    /// 计算可视区域，即激活窗口的可视区域
    /// 需要固定窗格和拆分窗格，特别是拆分窗格
    /// </summary>
    /// <param name="__rect">可视区域</param>
    internal void GetVisibleGridBounds(out IntQuad __rect)
    {
        //初始化
        __rect = new IntQuad();

        IntQuad this_window;
        Microsoft.Office.Interop.Excel.Range first_cell;
        // These two system metrics are only used on 2013 and newer to pull the right and bottom
        // edges inward.
        int metric_x = NativeMethods.GetSystemMetrics(7);
        int metric_y = NativeMethods.GetSystemMetrics(8);

        // The top-left visible cell of pane 1 sets the grid's left and top, so with split or
        // frozen panes the rectangle starts at the first pane.
        first_cell = GetFirstPane().VisibleRange.Cells[1];
        // With frozen panes, the split handles are replaced by the next EXCELSCALE sibling after
        // the current one, searched only for the axes that actually have frozen rows or columns.
        if (GetActiveWindow().FreezePanes)
        {
            if (GetActiveWindow().SplitRow > 0)
            {
                SetRowSplitHandle(NativeMethods.FindWindowEx(GetExcelWindowHandle(), GetRowSplitHandle(), "EXCELSCALE", GetLocalizedRowClassName()));
            }
            if (GetActiveWindow().SplitColumn > 0)
            {
                SetColumnSplitHandle(NativeMethods.FindWindowEx(GetExcelWindowHandle(), GetColumnSplitHandle(), "EXCELSCALE", GetLocalizedColumnClassName()));
            }
        }
        // Fields are read as left, top, right, bottom, the order GetClientRect fills.
        IntQuad column_split_rect = new IntQuad();
        IntQuad row_split_rect = new IntQuad();
        NativeMethods.GetClientRect(GetColumnSplitHandle(), ref column_split_rect);
        NativeMethods.GetClientRect(GetRowSplitHandle(), ref row_split_rect);
        this_window = new IntQuad();
        NativeMethods.GetClientRect(GetExcelWindowHandle(), ref this_window);

        // Left and top are screen pixels from the cell position, while right and bottom come from
        // client rectangles below.
        __rect.First = ToScreenX((Double)first_cell.Left, GetFirstPane());
        __rect.Second = ToScreenY((Double)first_cell.Top, GetFirstPane());
        // With a horizontal scroll bar the bottom edge is taken from the column split pane's
        // rectangle; otherwise the workbook window's own bottom is used.
        if (GetActiveWindow().DisplayHorizontalScrollBar)
        {
            __rect.Fourth = column_split_rect.Second;
        }
        else
        {
            __rect.Fourth = this_window.Fourth;
        }
        // Likewise the right edge comes from the row split pane's rectangle when a vertical scroll
        // bar is shown.
        if (GetActiveWindow().DisplayVerticalScrollBar)
        {
            __rect.Third = row_split_rect.First;
        }
        else
        {
            __rect.Third = this_window.Third;
        }

        // On 2013 and newer, the bottom is reduced by twice the vertical metric and the right by
        // the horizontal metric, and no clamping is done.
        if (IsExcel2013OrNewer)
        {
            __rect.Fourth = __rect.Fourth - 2 * metric_y;
            __rect.Third = __rect.Third - metric_x;
            return;
        }
        // Older versions intersect the result with XLDESK's client rectangle: left and top take
        // the larger value, right and bottom the smaller.
        NativeMethods.GetClientRect(GetTopLevelWindowHandle(), ref this_window);
        __rect.First = (this_window.First >= __rect.First ? this_window.First : __rect.First);
        __rect.Second = (this_window.Second >= __rect.Second ? this_window.Second : __rect.Second);
        __rect.Third = (this_window.Third < __rect.Third ? this_window.Third : __rect.Third);
        __rect.Fourth = (this_window.Fourth < __rect.Fourth ? this_window.Fourth : __rect.Fourth);
    }

    internal IntPtr FindWindowHandleByFileName(String __dataType)
    {
        // The caption is kept whole and also without its extension, so the enumeration callback
        // can compare child windows against either form.
        WindowSearchState ret = new WindowSearchState();
        ret.FilePath = __dataType;
        ret.FileName = Path.GetFileNameWithoutExtension(ret.FilePath);
        ret.WindowHandle = IntPtr.Zero;
        // The callback runs once per child of XLDESK and can write into this state object;
        // WindowHandle starts at zero, so zero comes back unless a handle is stored.
        NativeMethods.EnumChildWindows(GetTopLevelWindowHandle(), new HighLightActiveCellsRC.EnumWindowsCallBack(ret.EnumWindowsCallBack), 0);
        return ret.WindowHandle;
    }

    /// <summary>
    /// 计算单元格区域的屏幕坐标
    /// </summary>
    /// <returns>屏幕坐标</returns>
    internal IntQuad GetRangeBounds(Microsoft.Office.Interop.Excel.Range rr)
    {
        // Gives rr's screen rectangle in the active pane, in the same left, top, right, bottom
        // order as GetVisibleGridBounds.
        IntQuad bounds = new IntQuad();
        bounds.First = ToScreenX((Double)rr.Left, GetActivePane());
        bounds.Second = ToScreenY((Double)rr.Top, GetActivePane());
        bounds.Third = ToScreenX(FirstCell_Right_X(rr), GetActivePane());
        bounds.Fourth = ToScreenY(FirstCell_Bottom_Y(rr), GetActivePane());
        return bounds;
    }
    #endregion
    #endregion

    #endregion

    private sealed partial class WindowSearchState
    {
        /// <summary>
        /// Carries the search inputs and the found handle between FindWindowHandleByFileName and
        /// its enumeration callback.
        /// </summary>
        public string FilePath;
        public string FileName;
        public IntPtr WindowHandle;
    }
}
