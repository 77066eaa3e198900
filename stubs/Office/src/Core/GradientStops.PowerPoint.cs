// Stands in for Microsoft.Office.Core (office.dll, part of the Office host program, not available here):
// the stops of a gradient fill of a PowerPoint shape (FillFormat.GradientStops), in the order PowerPoint
// keeps them, each with colour, position and transparency.
using System;
using System.Collections;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.PowerPoint;

namespace Microsoft.Office.Core
{
    public partial class GradientStops : IEnumerable
    {
        private readonly FillData _fill;

        internal GradientStops(FillData fill) { _fill = fill; }

        public int Count => _fill.Stops.Count;

        [IndexerName("_Default")]
        public GradientStop this[int Index] => Item(Index);

        public GradientStop Item(int Index)
        {
            if (Index < 1 || Index > _fill.Stops.Count) throw new COMException("渐变光圈索引超出范围: " + Index);
            return new GradientStop(_fill.Stops[Index - 1]);
        }

        /// <summary>Adds a stop (Index -1 = at the end); stops stay in the order given, as PowerPoint keeps them.</summary>
        public void Insert(int RGB, float Position, float Transparency = 0, int Index = -1)
        {
            var stop = new GradientStopData { Color = new ColorData(RGB), Position = Position, Transparency = Transparency };
            if (Index < 1 || Index > _fill.Stops.Count) _fill.Stops.Add(stop);
            else _fill.Stops.Insert(Index - 1, stop);
            _fill.GradientColorType = MsoGradientColorType.msoGradientMultiColor;
        }

        public void Insert2(int RGB, float Position, float Transparency = 0, int Index = -1, float Brightness = 0)
        {
            Insert(RGB, Position, Transparency, Index);
            _fill.Stops[Index < 1 || Index > _fill.Stops.Count ? _fill.Stops.Count - 1 : Index - 1].Color.Brightness = Brightness;
        }

        public void Delete(int Index = -1)
        {
            if (_fill.Stops.Count <= 2) throw new COMException("渐变至少需要两个光圈。");
            _fill.Stops.RemoveAt(Index < 1 || Index > _fill.Stops.Count ? _fill.Stops.Count - 1 : Index - 1);
        }

        public IEnumerator GetEnumerator() => _fill.Stops.Select(s => new GradientStop(s)).ToList().GetEnumerator();
    }

    public partial class GradientStop
    {
        private readonly GradientStopData _stop;

        internal GradientStop(GradientStopData stop) { _stop = stop; }

        public ColorFormat Color => new ColorFormat(_stop.Color);
        public float Position { get => _stop.Position; set => _stop.Position = value; }
        public float Transparency { get => _stop.Transparency; set => _stop.Transparency = value; }
    }
}
