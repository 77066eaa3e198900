// Part of OfficeHost, the stand-in for Microsoft PowerPoint (a Windows-only host program): the script
// commands a user's PowerPoint work needs before an add-in acts on it — add or go to a slide, draw an
// autoshape, line or text box, type text into a shape, select shapes, undo (Ctrl+Z), save — all through the object model.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Office.Core;
using OfficeHost.Documents;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

namespace OfficeHost.Script
{
    internal static class PowerPointCommands
    {
        private static readonly Dictionary<string, MsoAutoShapeType> Aliases = new Dictionary<string, MsoAutoShapeType>(StringComparer.OrdinalIgnoreCase)
        {
            ["rect"] = MsoAutoShapeType.msoShapeRectangle,
            ["roundrect"] = MsoAutoShapeType.msoShapeRoundedRectangle,
            ["ellipse"] = MsoAutoShapeType.msoShapeOval,
            ["circle"] = MsoAutoShapeType.msoShapeOval,
            ["triangle"] = MsoAutoShapeType.msoShapeIsoscelesTriangle
        };

        public static bool TryRun(PowerPointDocument doc, string command, string rest, TextWriter output)
        {
            List<string> words = ScriptValues.Split(rest);
            switch (command)
            {
                case "slide":
                    Slide(doc, words, output);
                    return true;
                case "shape":
                    {
                        // shape <kind> <x> <y> <w> <h> [text]
                        if (words.Count < 5) throw new ArgumentException("用法: shape <rect|oval|roundrect|triangle|diamond|…|line> <x> <y> <w> <h> [文字]");
                        PowerPoint.Slide slide = SlideFor(doc);
                        float x = F(words[1]), y = F(words[2]), w = F(words[3]), h = F(words[4]);
                        PowerPoint.Shape s = string.Equals(words[0], "line", StringComparison.OrdinalIgnoreCase)
                            ? slide.Shapes.AddLine(x, y, x + w, y + h)
                            : slide.Shapes.AddShape(KindOf(words[0]), x, y, w, h);
                        if (words.Count > 5) s.TextFrame.TextRange.Text = TextAfter(rest, words, 5);
                        s.Select();
                        output.WriteLine("  已添加 " + PowerPointDocument.Describe(s));
                        return true;
                    }
                case "textbox":
                    {
                        // textbox <x> <y> <w> <h> <text>
                        if (words.Count < 5) throw new ArgumentException("用法: textbox <x> <y> <w> <h> <文字>");
                        PowerPoint.Slide slide = SlideFor(doc);
                        PowerPoint.Shape s = slide.Shapes.AddTextbox(MsoTextOrientation.msoTextOrientationHorizontal, F(words[0]), F(words[1]), F(words[2]), F(words[3]));
                        s.TextFrame.TextRange.Text = TextAfter(rest, words, 4);
                        s.Select();
                        output.WriteLine("  已添加 " + PowerPointDocument.Describe(s));
                        return true;
                    }
                case "table":
                    {
                        // table R C [cell texts…]: Insert > Table on the current slide (100 × 30 points a cell), filled row by row, selected
                        if (words.Count < 2) throw new ArgumentException("用法: table 行数 列数 [单元格文本…]");
                        int rows = int.Parse(words[0], CultureInfo.InvariantCulture), columns = int.Parse(words[1], CultureInfo.InvariantCulture);
                        PowerPoint.Shape s = SlideFor(doc).Shapes.AddTable(rows, columns, 50, 50, 100 * columns, 30 * rows);
                        for (int i = 2; i < words.Count && i - 2 < rows * columns; i++)
                            s.Table.Cell((i - 2) / columns + 1, (i - 2) % columns + 1).Shape.TextFrame.TextRange.Text = words[i];
                        s.Select();
                        output.WriteLine("  已添加 " + PowerPointDocument.Describe(s));
                        return true;
                    }
                case "selectshapes":
                    {
                        // selectshapes <name>[,<name>…] (names may hold spaces: "矩形 1,椭圆 2"); members of groups are found too
                        if (words.Count == 0) throw new ArgumentException("用法: selectshapes <名称>[,<名称>…]");
                        PowerPoint.Slide slide = SlideFor(doc);
                        var names = rest.Split(',').Select(n => n.Trim().Trim('"').Trim()).Where(n => n.Length > 0).ToList();
                        var all = AllShapes(slide.Shapes.Cast<PowerPoint.Shape>()).ToList();
                        var picked = names.Select(n => all.FirstOrDefault(s => string.Equals(s.Name, n, StringComparison.OrdinalIgnoreCase))
                            ?? throw new ArgumentException("当前幻灯片上没有形状 " + n)).ToList();
                        for (int i = 0; i < picked.Count; i++) picked[i].Select(i == 0 ? MsoTriState.msoTrue : MsoTriState.msoFalse);
                        output.WriteLine("  选中 " + PowerPointDocument.DescribeSelection(doc.App.ActiveWindow.Selection));
                        return true;
                    }
                case "undo":
                    {
                        // undo: Ctrl+Z in PowerPoint's window (the Undo command) takes back the newest recorded change.
                        int before = doc.Presentation.Slides.Cast<PowerPoint.Slide>().Sum(sl => sl.Shapes.Count);
                        doc.App.CommandBars.ExecuteMso("Undo");
                        output.WriteLine("  撤销: 形状 " + before + " → " + doc.Presentation.Slides.Cast<PowerPoint.Slide>().Sum(sl => sl.Shapes.Count));
                        return true;
                    }
                case "saveas":
                    {
                        // saveas <path>: File > Save As for the presentation (jobs that write beside it need a saved one).
                        string path = Path.GetFullPath(rest.Trim().Trim('"'));
                        doc.Presentation.SaveAs(path);
                        output.WriteLine("  已保存 " + path);
                        return true;
                    }
                default:
                    return false;
            }
        }

        /// <summary>slide add (a blank slide after the current one) | slide N (go to slide N).</summary>
        private static void Slide(PowerPointDocument doc, List<string> words, TextWriter output)
        {
            PowerPoint.Presentation p = doc.Presentation;
            string arg = words.FirstOrDefault() ?? throw new ArgumentException("用法: slide add|N");
            PowerPoint.Slide slide;
            if (string.Equals(arg, "add", StringComparison.OrdinalIgnoreCase))
            {
                int at = (doc.CurrentSlide?.SlideIndex ?? 0) + 1;
                slide = p.Slides.Add(at, PowerPoint.PpSlideLayout.ppLayoutBlank);
            }
            else
            {
                if (!int.TryParse(arg, NumberStyles.Integer, CultureInfo.InvariantCulture, out int index) || index < 1 || index > p.Slides.Count)
                    throw new ArgumentException("没有第 " + arg + " 张幻灯片 (共 " + p.Slides.Count + " 张)");
                slide = p.Slides[index];
            }
            doc.App.ActiveWindow.View.GotoSlide(slide.SlideIndex);
            output.WriteLine("  当前幻灯片: 第 " + slide.SlideIndex + " 张 (共 " + p.Slides.Count + " 张)");
        }

        private static PowerPoint.Slide SlideFor(PowerPointDocument doc) => doc.CurrentSlide ?? throw new InvalidOperationException("演示文稿中没有幻灯片 (先 slide add)");

        private static IEnumerable<PowerPoint.Shape> AllShapes(IEnumerable<PowerPoint.Shape> shapes) =>
            shapes.SelectMany(s => new[] { s }.Concat(s.Type == MsoShapeType.msoGroup ? AllShapes(s.GroupItems.Cast<PowerPoint.Shape>()) : Enumerable.Empty<PowerPoint.Shape>()));

        /// <summary>An autoshape kind by alias (rect, oval, roundrect, triangle …) or by name with or without "msoShape".</summary>
        private static MsoAutoShapeType KindOf(string word)
        {
            if (Aliases.TryGetValue(word, out MsoAutoShapeType t)) return t;
            string name = word.StartsWith("msoShape", StringComparison.OrdinalIgnoreCase) ? word : "msoShape" + word;
            foreach (MsoAutoShapeType v in Enum.GetValues(typeof(MsoAutoShapeType)))
                if (string.Equals(v.ToString(), name, StringComparison.OrdinalIgnoreCase)) return v;
            throw new ArgumentException("未知的形状: " + word);
        }

        private static float F(string word) => float.Parse(word, NumberStyles.Float, CultureInfo.InvariantCulture);

        /// <summary>The rest of the line from word n on ("quoted" text loses its quotes).</summary>
        private static string TextAfter(string rest, List<string> words, int n)
        {
            if (words.Count == n + 1) return words[n];
            int at = 0;
            foreach (string w in words.Take(n)) at = rest.IndexOf(w, at, StringComparison.Ordinal) + w.Length;
            return rest.Substring(at).Trim();
        }
    }
}
