// Part of OfficeHost, the stand-in for Microsoft PowerPoint (a Windows-only host program): creates the
// stand-in PowerPoint Application of stubs/Office with one presentation of one blank slide, applies the
// user's edits (script commands of PowerPointCommands, or clicks in the slide view) through the same
// object model an add-in uses, and prints the slides with their shapes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Office.Core;
using OfficeHost.Script;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

namespace OfficeHost.Documents
{
    internal sealed class PowerPointDocument : IHostDocument
    {
        private SlideView _view;

        public PowerPointDocument(PowerPoint.Application application)
        {
            App = application;
            if (App.Presentations.Count == 0)
            {
                PowerPoint.Presentation p = App.Presentations.Add();
                // The first slide uses the blank layout, unlike PowerPoint, whose new blank
                // presentation opens with a slide in the title slide layout.
                PowerPoint.Slide first = p.Slides.Add(1, PowerPoint.PpSlideLayout.ppLayoutBlank);
                App.ActiveWindow.View.Slide = first;
            }
        }

        public PowerPoint.Application App { get; }

        public object Application => App;

        public object ActiveWindow => App.ActiveWindow;

        public PowerPoint.Presentation Presentation => App.ActivePresentation;

        /// <summary>The slide shown in the window, or null when the presentation has none.</summary>
        public PowerPoint.Slide CurrentSlide => Presentation.Slides.Count == 0 ? null : (PowerPoint.Slide)App.ActiveWindow.View.Slide;

        public Control CreateView()
        {
            _view = new SlideView(this);
            return _view;
        }

        public void RefreshView()
        {
            _view?.RefreshFromPresentation();
        }

        public bool TryRun(string command, string rest, TextWriter output) => PowerPointCommands.TryRun(this, command, rest, output);

        public object Resolve(string reference)
        {
            switch (reference.TrimStart('@').ToLowerInvariant())
            {
                case "app":
                case "application":
                    return App;
                case "presentation":
                    return Presentation;
                case "slide":
                    return CurrentSlide ?? throw new ArgumentException("演示文稿中没有幻灯片");
                case "selection":
                    return App.ActiveWindow.Selection;
                case "window":
                    return App.ActiveWindow;
                default:
                    throw new ArgumentException("未知的引用: " + reference + " (可用 @app @presentation @slide @selection @window)");
            }
        }

        public void Print(TextWriter output)
        {
            PowerPoint.Presentation p = Presentation;
            PowerPoint.Selection sel = App.ActiveWindow.Selection;
            output.WriteLine("  演示文稿 " + p.Name + "  " + p.Slides.Count + " 张幻灯片  " + Num(p.PageSetup.SlideWidth) + "×" + Num(p.PageSetup.SlideHeight)
                + "  当前第 " + (CurrentSlide?.SlideIndex ?? 0) + " 张  选区 " + DescribeSelection(sel));
            foreach (PowerPoint.Slide slide in p.Slides)
            {
                output.WriteLine("  幻灯片 " + slide.SlideIndex + " (ID " + slide.SlideID + ", 版式 " + (slide.CustomLayout?.Name ?? "") + ")"
                    + (slide.FollowMasterBackground == MsoTriState.msoFalse ? "  背景 " + FillText(slide.Background.Fill) : ""));
                if (slide.Shapes.Count == 0) output.WriteLine("    (无形状)");
                foreach (PowerPoint.Shape shape in slide.Shapes) PrintShape(output, shape, "    ");
                string notes = NotesOf(slide);
                if (notes.Length > 0) output.WriteLine("    备注: \"" + Escape(notes) + "\"");
                foreach (PowerPoint.Effect effect in slide.TimeLine.MainSequence)
                    output.WriteLine("    动画 " + effect.Index + ": " + effect.Shape.Name + " " + effect.EffectType.ToString().Replace("msoAnimEffect", "")
                        + " " + effect.Timing.TriggerType.ToString().Replace("msoAnimTrigger", "") + " " + Num(effect.Timing.Duration) + "s");
            }
        }

        private static string NotesOf(PowerPoint.Slide slide)
        {
            foreach (PowerPoint.Shape s in slide.NotesPage.Shapes.Placeholders)
                if (s.PlaceholderFormat.Type == PowerPoint.PpPlaceholderType.ppPlaceholderBody) return s.TextFrame.TextRange.Text;
            return "";
        }

        private static void PrintShape(TextWriter output, PowerPoint.Shape shape, string indent)
        {
            output.WriteLine(indent + Describe(shape));
            if (shape.Type == MsoShapeType.msoGroup)
            {
                foreach (PowerPoint.Shape child in shape.GroupItems) PrintShape(output, child, indent + "  ");
            }
            if (shape.HasTable == MsoTriState.msoTrue)
            {
                PowerPoint.Table t = shape.Table;
                for (int r = 1; r <= t.Rows.Count; r++)
                {
                    var cells = new List<string>();
                    for (int c = 1; c <= t.Columns.Count; c++) cells.Add("\"" + Escape(t.Cell(r, c).Shape.TextFrame.TextRange.Text) + "\"");
                    output.WriteLine(indent + "  行 " + r + ": " + string.Join(" | ", cells));
                }
            }
        }

        /// <summary>One shape: name, kind, position, size, rotation, fill, line and text.</summary>
        internal static string Describe(PowerPoint.Shape s)
        {
            var parts = new List<string> { s.Name, KindOf(s), "x=" + Num(s.Left) + " y=" + Num(s.Top) + " w=" + Num(s.Width) + " h=" + Num(s.Height) };
            if (s.Rotation != 0) parts.Add("rot=" + Num(s.Rotation));
            if (s.Type != MsoShapeType.msoGroup && s.Type != MsoShapeType.msoTable && s.Type != MsoShapeType.msoLine) parts.Add("fill=" + FillText(s.Fill));
            if (s.Line.Visible == MsoTriState.msoTrue && s.Type != MsoShapeType.msoTable && s.Type != MsoShapeType.msoGroup) parts.Add("line=" + Hex(s.Line.ForeColor.RGB) + " " + Num(s.Line.Weight));
            if (s.HasTextFrame == MsoTriState.msoTrue && s.TextFrame.HasText == MsoTriState.msoTrue)
            {
                PowerPoint.TextRange t = s.TextFrame.TextRange;
                parts.Add("text=\"" + Escape(t.Text) + "\" (" + t.Font.NameFarEast + " " + Num(t.Font.Size) + (t.Font.Bold == MsoTriState.msoTrue ? " 粗" : "") + " " + Hex(t.Font.Color.RGB) + ")");
            }
            if (s.Visible == MsoTriState.msoFalse) parts.Add("隐藏");
            return string.Join("  ", parts);
        }

        internal static string KindOf(PowerPoint.Shape s)
        {
            switch (s.Type)
            {
                case MsoShapeType.msoAutoShape: return "自选图形:" + s.AutoShapeType.ToString().Replace("msoShape", "");
                case MsoShapeType.msoTextBox: return "文本框";
                case MsoShapeType.msoPicture:
                case MsoShapeType.msoLinkedPicture: return "图片";
                case MsoShapeType.msoGroup: return "组合(" + s.GroupItems.Count + ")";
                case MsoShapeType.msoTable: return "表格(" + s.Table.Rows.Count + "×" + s.Table.Columns.Count + ")";
                case MsoShapeType.msoLine: return "直线";
                case MsoShapeType.msoFreeform: return "任意多边形(" + s.Nodes.Count + " 点)";
                case MsoShapeType.msoChart: return "图表";
                case MsoShapeType.msoPlaceholder: return "占位符:" + s.PlaceholderFormat.Type.ToString().Replace("ppPlaceholder", "");
                case MsoShapeType.msoMedia: return "媒体";
                default: return s.Type.ToString().Replace("mso", "");
            }
        }

        internal static string FillText(PowerPoint.FillFormat f)
        {
            if (f.Visible != MsoTriState.msoTrue) return "无";
            switch (f.Type)
            {
                case MsoFillType.msoFillGradient:
                    return "渐变(" + string.Join(",", f.GradientStops.Cast<GradientStop>().Select(g => Hex(g.Color.RGB) + "@" + Num(g.Position))) + ")";
                case MsoFillType.msoFillPicture: return "图片";
                case MsoFillType.msoFillTextured: return "纹理";
                case MsoFillType.msoFillPatterned: return "图案";
                default: return Hex(f.ForeColor.RGB) + (f.Transparency > 0 ? " 透明" + Num(f.Transparency) : "");
            }
        }

        internal static string DescribeSelection(PowerPoint.Selection sel)
        {
            switch (sel.Type)
            {
                case PowerPoint.PpSelectionType.ppSelectionShapes:
                    return "形状: " + string.Join(",", (sel.HasChildShapeRange ? sel.ChildShapeRange : sel.ShapeRange).Cast<PowerPoint.Shape>().Select(s => s.Name));
                case PowerPoint.PpSelectionType.ppSelectionText:
                    return "文本: \"" + Escape(sel.TextRange.Text) + "\"";
                case PowerPoint.PpSelectionType.ppSelectionSlides:
                    return "幻灯片: " + string.Join(",", sel.SlideRange.Cast<PowerPoint.Slide>().Select(s => s.SlideIndex));
                default:
                    return "无";
            }
        }

        /// <summary>#RRGGBB of an Office colour (red in the low byte).</summary>
        internal static string Hex(int rgb) => "#" + (rgb & 0xFF).ToString("X2") + ((rgb >> 8) & 0xFF).ToString("X2") + ((rgb >> 16) & 0xFF).ToString("X2");

        internal static string Num(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);

        private static string Escape(string s) => (s ?? "").Replace("\r", "\\r").Replace("\n", "\\n").Replace("\v", "\\v");
    }
}
