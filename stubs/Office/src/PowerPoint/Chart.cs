// Stands in for the chart objects of Microsoft PowerPoint's interop (PowerPoint and its embedded Excel are
// Windows host programs that are not available here): a chart shape's chart with its type, title, legend,
// series, data points and axes. Its data lives in a workbook of the Excel stand-in (ChartData.Workbook,
// row 1 = categories from column B, column A = series names, as PowerPoint lays out chart data);
// Refresh reads the series back from it. The series parts are given as Excel's types, which the add-in
// casts them to.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Office.Core;
using Excel = Microsoft.Office.Interop.Excel;

namespace Microsoft.Office.Interop.PowerPoint
{
    public partial class Chart
    {
        internal readonly Shape Owner;
        internal readonly List<string> Categories = new List<string> { "类别 1", "类别 2", "类别 3", "类别 4" };
        internal readonly List<Excel.Series> Series = new List<Excel.Series>();
        private ChartData _data;

        internal Chart(Shape owner, XlChartType type)
        {
            Owner = owner;
            ChartType = type;
            Series.Add(new Excel.Series(this, "系列 1", new double[] { 4.3, 2.5, 3.5, 4.5 }, 0));
            Series.Add(new Excel.Series(this, "系列 2", new double[] { 2.4, 4.4, 1.8, 2.8 }, 1));
            Series.Add(new Excel.Series(this, "系列 3", new double[] { 2, 2, 3, 5 }, 2));
        }

        internal Chart CloneFor(Shape owner)
        {
            var c = new Chart(owner, ChartType) { HasTitle = HasTitle, HasLegend = HasLegend };
            c.ChartTitle.Text = ChartTitle.Text;
            c.Categories.Clear();
            c.Categories.AddRange(Categories);
            c.Series.Clear();
            c.Series.AddRange(Series.Select(s => s.CloneFor(c)));
            return c;
        }

        public XlChartType ChartType { get; set; }
        public bool HasTitle { get; set; }
        public ChartTitle ChartTitle { get; } = new ChartTitle();
        public bool HasLegend { get; set; } = true;
        public Legend Legend { get; } = new Legend();
        public int ChartStyle { get; set; } = 201;
        public dynamic Parent => Owner;

        public ChartData ChartData => _data ?? (_data = new ChartData(this));

        /// <summary>All series (no index), or one by 1-based index or name.</summary>
        public dynamic SeriesCollection(object Index = null)
        {
            var all = new Excel.SeriesCollection(Series);
            return Index == null || Index == Type.Missing ? (object)all : all.Item(Index);
        }

        public dynamic ChartGroups(object Index = null)
        {
            // Every index gets the same single group holding all series, while PowerPoint gives
            // one chart group per chart type or axis group, so a combination chart there has
            // several.
            var group = new Excel.ChartGroup(Series);
            return Index == null || Index == Type.Missing ? (object)new List<Excel.ChartGroup> { group } : group;
        }

        /// <summary>
        /// Both arguments are ignored: only pie and doughnut charts count as having no axes,
        /// whereas PowerPoint answers for the axis type and axis group asked for.
        /// </summary>
        public bool HasAxis(object Index1 = null, object Index2 = null) => ChartType != XlChartType.xlPie && ChartType != XlChartType.xlDoughnut;

        public dynamic Axes(object Type = null, object AxisGroup = null)
        {
            if (!HasAxis()) throw new COMException("此类图表没有坐标轴。");
            // Type and AxisGroup are ignored and each call returns a fresh Axis, so a setting such
            // as HasTitle made on it is gone by the next call; PowerPoint returns the chart's own
            // axis, which keeps its settings.
            return new Excel.Axis();
        }

        /// <summary>Reads categories and series back from the data sheet.</summary>
        public void Refresh()
        {
            if (_data == null) return;
            Excel.Worksheet ws = (Excel.Worksheet)_data.Workbook.Worksheets[1];
            var categories = new List<string>();
            for (int c = 2; Text(ws, 1, c).Length > 0; c++) categories.Add(Text(ws, 1, c));
            var series = new List<Excel.Series>();
            for (int r = 2; Text(ws, r, 1).Length > 0; r++)
            {
                var values = new double[categories.Count];
                for (int c = 0; c < categories.Count; c++)
                    double.TryParse(Text(ws, r, c + 2), NumberStyles.Float, CultureInfo.InvariantCulture, out values[c]);
                Excel.Series old = Series.ElementAtOrDefault(r - 2);
                series.Add(new Excel.Series(this, Text(ws, r, 1), values, r - 2, old));
            }
            Categories.Clear();
            Categories.AddRange(categories);
            Series.Clear();
            Series.AddRange(series);
        }

        private static string Text(Excel.Worksheet ws, int r, int c)
        {
            object v = ((Excel.Range)ws.Cells[r, c]).Value2;
            return v == null ? "" : Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        internal void WriteData(Excel.Worksheet ws)
        {
            for (int c = 0; c < Categories.Count; c++) ws.Cells[1, c + 2] = Categories[c];
            for (int r = 0; r < Series.Count; r++)
            {
                ws.Cells[r + 2, 1] = Series[r].Name;
                for (int c = 0; c < Series[r].ValueList.Count; c++) ws.Cells[r + 2, c + 2] = Series[r].ValueList[c];
            }
        }
    }

    /// <summary>The chart's data sheet: a workbook of the Excel stand-in filled with the chart's data.</summary>
    public partial class ChartData
    {
        private readonly Chart _chart;
        private Excel.Workbook _workbook;

        internal ChartData(Chart chart) { _chart = chart; }

        public dynamic Workbook
        {
            get
            {
                if (_workbook == null)
                {
                    _workbook = new Excel.Application().Workbooks.Add();
                    _chart.WriteData((Excel.Worksheet)_workbook.Worksheets[1]);
                }
                return _workbook;
            }
        }

        public bool IsLinked => false;

        public void Activate() => _ = Workbook;
        public void ActivateChartDataWindow() => Activate();
        /// <summary>
        /// IsLinked is always false and BreakLink does nothing in this stub; in PowerPoint a chart
        /// linked to an outside workbook reports true, and BreakLink embeds its data.
        /// </summary>
        public void BreakLink() { }
    }

    public partial class ChartTitle
    {
        public string Text { get; set; } = "";
        public Excel.ChartFormat Format { get; } = new Excel.ChartFormat();
    }

    public partial class Legend
    {
        public Excel.ChartFormat Format { get; } = new Excel.ChartFormat();
    }
}

namespace Microsoft.Office.Interop.Excel
{
    public enum XlAxisType { xlCategory = 1, xlSeriesAxis = 3, xlValue = 2 }

    public enum XlAxisGroup { xlPrimary = 1, xlSecondary = 2 }

    /// <summary>Fill, line and text format of a chart part (Office Core fill).</summary>
    public partial class ChartFormat
    {
        private int _rgb;
        private float _transparency;
        private Microsoft.Office.Core.TextFillFormat _fill;
        private TextFrame2 _text;
        private string _textValue = "";

        public Microsoft.Office.Core.TextFillFormat Fill => _fill ?? (_fill = new Microsoft.Office.Core.TextFillFormat(() => _rgb, v => _rgb = v, () => _transparency, v => _transparency = v));
        public TextFrame2 TextFrame2 => _text ?? (_text = new TextFrame2(() => _textValue, v => _textValue = v));
        internal bool HasColor => _fill != null;
        internal int Rgb => _rgb;
    }

    public partial class SeriesCollection : IEnumerable
    {
        private readonly List<Series> _series;

        internal SeriesCollection(List<Series> series) { _series = series; }

        public int Count => _series.Count;

        public Series Item(object Index)
        {
            Series s = Index is string name ? _series.FirstOrDefault(x => x.Name == name) : _series.ElementAtOrDefault(Convert.ToInt32(Index, CultureInfo.InvariantCulture) - 1);
            return s ?? throw new COMException("没有此数据系列: " + Index);
        }

        public IEnumerator GetEnumerator() => _series.ToList().GetEnumerator();
    }

    public partial class Series
    {
        private readonly Microsoft.Office.Interop.PowerPoint.Chart _chart;
        internal readonly List<double> ValueList;
        private readonly List<Point> _points;

        internal Series(Microsoft.Office.Interop.PowerPoint.Chart chart, string name, double[] values, int index, Series keepFormatOf = null)
        {
            _chart = chart;
            Name = name;
            ValueList = values.ToList();
            Format = keepFormatOf?.Format ?? new ChartFormat();
            _points = values.Select((v, i) => keepFormatOf?._points.ElementAtOrDefault(i) ?? new Point()).ToList();
            if (keepFormatOf == null) Format.Fill.ForeColor.RGB = DefaultColors[index % DefaultColors.Length];
        }

        /// <summary>Office's accent colours, in order.</summary>
        private static readonly int[] DefaultColors = { 0xC47244, 0x317DED, 0xA5A5A5, 0x00C0FF, 0xD59B5B, 0x47AD70 };

        internal Series CloneFor(Microsoft.Office.Interop.PowerPoint.Chart chart) => new Series(chart, Name, ValueList.ToArray(), 0, this);

        public string Name { get; set; }
        public ChartFormat Format { get; }
        public bool HasDataLabels { get; set; }
        public dynamic Values => ValueList.Cast<object>().ToArray();
        public dynamic XValues => _chart.Categories.Cast<object>().ToArray();

        public dynamic Points(object Index = null)
        {
            var all = new Points(_points);
            return Index == null || Index == Type.Missing ? (object)all : all.Item(Convert.ToInt32(Index, CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// The index is ignored and each call gives a new DataLabels with its own format, so
        /// formatting done through it is lost, unlike PowerPoint, which keeps the series' labels
        /// and their format.
        /// </summary>
        public dynamic DataLabels(object Index = null) => new DataLabels();

        internal int ColorOf(int point) => _points.ElementAtOrDefault(point)?.Format.HasColor == true ? _points[point].Format.Rgb : Format.Rgb;
    }

    public partial class Points : IEnumerable
    {
        private readonly List<Point> _points;

        internal Points(List<Point> points) { _points = points; }

        public int Count => _points.Count;

        public Point Item(int Index) => _points.ElementAtOrDefault(Index - 1) ?? throw new COMException("没有此数据点: " + Index);

        public IEnumerator GetEnumerator() => _points.GetEnumerator();
    }

    public partial class Point
    {
        public ChartFormat Format { get; } = new ChartFormat();
    }

    public partial class DataLabels
    {
        public ChartFormat Format { get; } = new ChartFormat();
    }

    public partial class ChartGroup
    {
        private readonly List<Series> _series;

        internal ChartGroup(List<Series> series) { _series = series; }

        public dynamic SeriesCollection(object Index = null)
        {
            var all = new SeriesCollection(_series);
            return Index == null || Index == Type.Missing ? (object)all : all.Item(Index);
        }
    }

    public partial class Axis
    {
        public TickLabels TickLabels { get; } = new TickLabels();
        public bool HasTitle { get; set; }
    }

    public partial class TickLabels
    {
        public Font Font { get; } = new Font(new Dictionary<string, object>());
    }
}
