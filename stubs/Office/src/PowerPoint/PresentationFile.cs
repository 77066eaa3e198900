// Stands in for PowerPoint's file format (PowerPoint is a Windows host program that is not available here):
// the stand-in saves a presentation as a plain XML file of its own (slide size, design and layout names,
// slides with their background, shapes — text with character and paragraph formats, fill, line,
// picture, freeform nodes, table cells, chart data, group members —, notes, tags and animation
// effects), whatever the extension, and opens such files again. Real .pptx packages cannot be read.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using Microsoft.Office.Core;
using Excel = Microsoft.Office.Interop.Excel;

namespace Microsoft.Office.Interop.PowerPoint
{
    internal static class PresentationFile
    {
        private const string Root = "miravik-ppt-standin";

        internal static void Write(Presentation p, string file)
        {
            var root = new XElement(Root,
                new XAttribute("width", F(p.PageSetup.SlideWidth)), new XAttribute("height", F(p.PageSetup.SlideHeight)),
                new XAttribute("design", p.Designs.List[0].Name), Fill("masterBackground", p.SlideMaster.BackgroundShape.FillD), TagsOf(p.Tags),
                p.Sections.List.Select(s => new XElement("section", new XAttribute("name", s.name), new XAttribute("firstSlideId", s.firstSlideId))),
                p.SlideList.Select(s => new XElement("slide",
                    new XAttribute("id", s.SlideID), new XAttribute("name", s.Name ?? ""), new XAttribute("layout", s.CustomLayout?.Name ?? ""),
                    new XAttribute("followMaster", s.FollowMasterBackground == MsoTriState.msoTrue), new XAttribute("hidden", s.SlideShowTransition.Hidden == MsoTriState.msoTrue),
                    Fill("background", s.BackgroundShape.FillD), TagsOf(s.Tags), new XElement("notes", s.NotesText),
                    s.Tree.Items.Select(ShapeXml),
                    s.Effects.Select(e => new XElement("effect", new XAttribute("shape", s.Tree.All().ToList().IndexOf(e.ShapeObject)), new XAttribute("type", (int)e.EffectType),
                        new XAttribute("trigger", (int)e.Timing.TriggerType), new XAttribute("duration", F(e.Timing.Duration)), new XAttribute("delay", F(e.Timing.TriggerDelayTime)),
                        new XAttribute("direction", (int)e.EffectParameters.Direction), new XAttribute("exit", e.Exit == MsoTriState.msoTrue))))));
            string dir = Path.GetDirectoryName(Path.GetFullPath(file));
            if (!Directory.Exists(dir)) throw new COMException("保存文件夹不存在: " + dir);
            new XDocument(root).Save(file);
        }

        internal static Presentation Read(Application app, string file)
        {
            if (!File.Exists(file)) throw new COMException("找不到演示文稿: " + file);
            XElement root;
            try { root = XDocument.Load(file).Root; }
            catch (Exception ex) { throw new COMException("此 PowerPoint 替身只能打开它自己保存的演示文稿，无法读取: " + file + " (" + ex.Message + ")"); }
            if (root == null || root.Name != Root) throw new COMException("此 PowerPoint 替身只能打开它自己保存的演示文稿: " + file);
            var p = new Presentation(app, Path.GetFileName(file)) { Path = Path.GetDirectoryName(Path.GetFullPath(file)) };
            p.PageSetup.SlideWidth = Fl(root, "width");
            p.PageSetup.SlideHeight = Fl(root, "height");
            p.Designs.List[0].Name = (string)root.Attribute("design");
            ReadFill(root.Element("masterBackground"), p.SlideMaster.BackgroundShape.FillD);
            ReadTags(root, p.Tags);
            foreach (XElement x in root.Elements("slide"))
            {
                CustomLayout layout = p.SlideMaster.CustomLayoutList.FirstOrDefault(l => l.Name == (string)x.Attribute("layout")) ?? p.LayoutFor(PpSlideLayout.ppLayoutBlank);
                var slide = new Slide(p, layout) { Name = (string)x.Attribute("name") };
                p.SlideList.Add(slide);
                slide.FollowMasterBackground = (bool)x.Attribute("followMaster") ? MsoTriState.msoTrue : MsoTriState.msoFalse;
                slide.SlideShowTransition.Hidden = (bool?)x.Attribute("hidden") == true ? MsoTriState.msoTrue : MsoTriState.msoFalse;
                ReadFill(x.Element("background"), slide.BackgroundShape.FillD);
                ReadTags(x, slide.Tags);
                foreach (XElement sx in x.Elements("shape")) slide.Tree.Items.Add(ReadShape(sx, slide.Tree, null));
                string notes = (string)x.Element("notes") ?? "";
                if (notes.Length > 0) slide.NotesPage[1].Shapes.Placeholders[2].TextFrame.TextRange.Text = notes;
                var all = slide.Tree.All().ToList();
                foreach (XElement ex in x.Elements("effect"))
                {
                    Shape target = all.ElementAtOrDefault((int)ex.Attribute("shape"));
                    if (target == null) continue;
                    Effect e = slide.TimeLine.MainSequence.AddEffect(target, (MsoAnimEffect)(int)ex.Attribute("type"), MsoAnimateByLevel.msoAnimateLevelNone, (MsoAnimTriggerType)(int)ex.Attribute("trigger"));
                    e.Timing.Duration = Fl(ex, "duration");
                    e.Timing.TriggerDelayTime = Fl(ex, "delay");
                    e.EffectParameters.Direction = (MsoAnimDirection)(int)ex.Attribute("direction");
                    e.Exit = (bool)ex.Attribute("exit") ? MsoTriState.msoTrue : MsoTriState.msoFalse;
                }
            }
            foreach (XElement sx in root.Elements("section"))
            {
                int oldId = (int)sx.Attribute("firstSlideId");
                int index = root.Elements("slide").Select((e, i) => ((int)e.Attribute("id"), i)).FirstOrDefault(t => t.Item1 == oldId).i;
                p.Sections.List.Add(((string)sx.Attribute("name"), p.SlideList.ElementAtOrDefault(index)?.SlideID ?? -1));
            }
            p.Saved = MsoTriState.msoTrue;
            return p;
        }

        private static string F(float v) => v.ToString("R", CultureInfo.InvariantCulture);
        private static float Fl(XElement x, string name) => float.Parse((string)x.Attribute(name) ?? "0", CultureInfo.InvariantCulture);
        private static bool B(XElement x, string name) => (bool?)x.Attribute(name) ?? false;

        private static XElement TagsOf(Tags tags) => new XElement("tags", tags.List.Select(kv => new XElement("tag", new XAttribute("name", kv.Key), kv.Value)));

        private static void ReadTags(XElement x, Tags tags)
        {
            foreach (XElement t in x.Element("tags")?.Elements("tag") ?? Enumerable.Empty<XElement>()) tags.Add((string)t.Attribute("name"), t.Value);
        }

        private static XElement Color(string name, ColorData c) => new XElement(name, new XAttribute("rgb", c.RGB), new XAttribute("theme", (int)c.Theme));

        private static void ReadColor(XElement x, ColorData c)
        {
            if (x == null) return;
            c.RGB = (int)x.Attribute("rgb");
            c.Theme = (MsoThemeColorIndex)(int)x.Attribute("theme");
        }

        private static XElement Fill(string name, FillData f) => new XElement(name,
            new XAttribute("visible", f.Visible), new XAttribute("type", (int)f.Type), new XAttribute("transparency", F(f.Transparency)),
            new XAttribute("gradientStyle", (int)f.GradientStyle), new XAttribute("gradientAngle", F(f.GradientAngle)), new XAttribute("tile", f.TextureTile),
            Color("fore", f.Fore), Color("back", f.Back),
            f.Stops.Select(s => new XElement("stop", new XAttribute("position", F(s.Position)), new XAttribute("transparency", F(s.Transparency)), Color("color", s.Color))),
            f.PictureBytes == null ? null : new XElement("picture", Convert.ToBase64String(f.PictureBytes)));

        private static void ReadFill(XElement x, FillData f)
        {
            if (x == null) return;
            f.Visible = B(x, "visible");
            f.Type = (MsoFillType)(int)x.Attribute("type");
            f.Transparency = Fl(x, "transparency");
            f.GradientStyle = (MsoGradientStyle)(int)x.Attribute("gradientStyle");
            f.GradientAngle = Fl(x, "gradientAngle");
            f.TextureTile = B(x, "tile");
            ReadColor(x.Element("fore"), f.Fore);
            ReadColor(x.Element("back"), f.Back);
            f.Stops = x.Elements("stop").Select(s =>
            {
                var stop = new GradientStopData { Color = new ColorData(0), Position = Fl(s, "position"), Transparency = Fl(s, "transparency") };
                ReadColor(s.Element("color"), stop.Color);
                return stop;
            }).ToList();
            string pic = (string)x.Element("picture");
            if (pic != null) f.PictureBytes = Convert.FromBase64String(pic);
        }

        private static XElement Line(string name, LineData l) => new XElement(name, new XAttribute("visible", l.Visible), new XAttribute("weight", F(l.Weight)),
            new XAttribute("dash", (int)l.DashStyle), new XAttribute("transparency", F(l.Transparency)), Color("fore", l.Fore));

        private static void ReadLine(XElement x, LineData l)
        {
            if (x == null) return;
            l.Visible = B(x, "visible");
            l.Weight = Fl(x, "weight");
            l.DashStyle = (MsoLineDashStyle)(int)x.Attribute("dash");
            l.Transparency = Fl(x, "transparency");
            ReadColor(x.Element("fore"), l.Fore);
        }

        private static XElement Text(TextBody body, TextFrame frame) => new XElement("text",
            new XAttribute("anchor", (int)frame.VerticalAnchor), new XAttribute("autoSize", (int)frame.AutoSize), new XAttribute("wrap", frame.WordWrap == MsoTriState.msoTrue),
            body.ParagraphSpans().Select((p, i) => new XElement("p", new XAttribute("align", (int)body.ParagraphFormatAt(i).Alignment),
                new XAttribute("spaceWithin", F(body.ParagraphFormatAt(i).SpaceWithin)),
                body.RunSpans(p.start, p.length).Select(r =>
                {
                    CharFormat f = body.FormatAt(r.start);
                    return new XElement("r", new XAttribute("font", f.Name), new XAttribute("fontFarEast", f.NameFarEast), new XAttribute("size", F(f.Size)),
                        new XAttribute("bold", f.Bold), new XAttribute("italic", f.Italic), new XAttribute("underline", f.Underline), new XAttribute("color", f.Color.RGB),
                        body.Text.Substring(r.start, r.length));
                }))),
            new XElement("default", new XAttribute("font", body.Default.Name), new XAttribute("size", F(body.Default.Size)), new XAttribute("color", body.Default.Color.RGB), new XAttribute("bold", body.Default.Bold)));

        private static void ReadText(XElement x, Shape s)
        {
            if (x == null) return;
            TextBody body = s.Body;
            XElement d = x.Element("default");
            if (d != null)
            {
                body.Default.Name = (string)d.Attribute("font");
                body.Default.Size = Fl(d, "size");
                body.Default.Color.SetRgb((int)d.Attribute("color"));
                body.Default.Bold = B(d, "bold");
            }
            s.TextFrame.VerticalAnchor = (MsoVerticalAnchor)(int)x.Attribute("anchor");
            s.TextFrame.AutoSize = (PpAutoSize)(int)x.Attribute("autoSize");
            s.TextFrame.WordWrap = B(x, "wrap") ? MsoTriState.msoTrue : MsoTriState.msoFalse;
            int pi = 0;
            foreach (XElement p in x.Elements("p"))
            {
                foreach (XElement r in p.Elements("r"))
                {
                    int start = body.Text.Length;
                    body.Replace(start, 0, r.Value);
                    foreach (CharFormat f in body.FormatsIn(start, r.Value.Length))
                    {
                        f.Name = (string)r.Attribute("font"); f.NameFarEast = (string)r.Attribute("fontFarEast"); f.Size = Fl(r, "size");
                        f.Bold = B(r, "bold"); f.Italic = B(r, "italic"); f.Underline = B(r, "underline"); f.Color.SetRgb((int)r.Attribute("color"));
                    }
                }
                ParaFormat pf = body.ParagraphFormatAt(pi++);
                pf.Alignment = (PpParagraphAlignment)(int)p.Attribute("align");
                pf.SpaceWithin = Fl(p, "spaceWithin");
            }
        }

        private static XElement ShapeXml(Shape s) => new XElement("shape",
            new XAttribute("type", (int)s.Type), new XAttribute("auto", (int)s.AutoShapeType), new XAttribute("name", s.Name ?? ""),
            new XAttribute("left", F(s.Left)), new XAttribute("top", F(s.Top)), new XAttribute("width", F(s.Width)), new XAttribute("height", F(s.Height)),
            new XAttribute("rotation", F(s.Rotation)), new XAttribute("flipH", s.HorizontalFlip == MsoTriState.msoTrue), new XAttribute("flipV", s.VerticalFlip == MsoTriState.msoTrue),
            new XAttribute("visible", s.Visible == MsoTriState.msoTrue), new XAttribute("alt", s.AlternativeText ?? ""),
            s.PlaceholderKind.HasValue ? new XAttribute("placeholder", (int)s.PlaceholderKind.Value) : null,
            s.MediaFile != null ? new XAttribute("media", s.MediaFile) : null,
            Fill("fill", s.FillD), Line("line", s.LineD), TagsOf(s.Tags),
            s.Body != null ? Text(s.Body, s.TextFrame) : null,
            s.PictureBytes != null ? new XElement("image", Convert.ToBase64String(s.PictureBytes)) : null,
            s.NodeList.Select(n => new XElement("node", new XAttribute("x", F(n.X)), new XAttribute("y", F(n.Y)), new XAttribute("segment", (int)n.Segment))),
            s.TableD == null ? null : new XElement("table",
                s.TableD.Widths.Select(w => new XElement("col", F(w))), s.TableD.Heights.Select(h => new XElement("row", F(h))),
                s.TableD.Cells.SelectMany((row, r) => row.Select((c, ci) => new XElement("cell", new XAttribute("r", r), new XAttribute("c", ci),
                    c.Root == null ? null : new XAttribute("rootR", s.TableD.AreaOf(c.Root).r1), c.Root == null ? null : new XAttribute("rootC", s.TableD.AreaOf(c.Root).c1),
                    Fill("fill", c.Shape.FillD), Text(c.Shape.Body, c.Shape.TextFrame), c.Borders.Select(b => Line("border", b)))))),
            s.ChartObject == null ? null : new XElement("chart", new XAttribute("type", (int)s.ChartObject.ChartType), new XAttribute("title", s.ChartObject.HasTitle ? s.ChartObject.ChartTitle.Text : ""),
                s.ChartObject.Categories.Select(c => new XElement("category", c)),
                s.ChartObject.Series.Select(se => new XElement("series", new XAttribute("name", se.Name), string.Join(" ", se.ValueList.Select(v => v.ToString("R", CultureInfo.InvariantCulture)))))),
            s.Children?.Select(ShapeXml));

        private static Shape ReadShape(XElement x, ShapeTree tree, Shape group)
        {
            var type = (MsoShapeType)(int)x.Attribute("type");
            var s = new Shape(tree, type, Fl(x, "left"), Fl(x, "top"), Fl(x, "width"), Fl(x, "height"), "形状")
            {
                Name = (string)x.Attribute("name"),
                AutoShapeType = (MsoAutoShapeType)(int)x.Attribute("auto"),
                Rotation = Fl(x, "rotation"),
                HorizontalFlip = B(x, "flipH") ? MsoTriState.msoTrue : MsoTriState.msoFalse,
                VerticalFlip = B(x, "flipV") ? MsoTriState.msoTrue : MsoTriState.msoFalse,
                Visible = B(x, "visible") ? MsoTriState.msoTrue : MsoTriState.msoFalse,
                AlternativeText = (string)x.Attribute("alt"),
                GroupShape = group,
                MediaFile = (string)x.Attribute("media")
            };
            if (x.Attribute("placeholder") != null) s.PlaceholderKind = (PpPlaceholderType)(int)x.Attribute("placeholder");
            ReadFill(x.Element("fill"), s.FillD);
            ReadLine(x.Element("line"), s.LineD);
            ReadTags(x, s.Tags);
            if (x.Element("text") != null) { s.Body = new TextBody(); ReadText(x.Element("text"), s); }
            string image = (string)x.Element("image");
            if (image != null) s.PictureBytes = Convert.FromBase64String(image);
            s.NodeList = x.Elements("node").Select(n => new NodeData { X = Fl(n, "x"), Y = Fl(n, "y"), Segment = (MsoSegmentType)(int)n.Attribute("segment") }).ToList();
            XElement table = x.Element("table");
            if (table != null)
            {
                var widths = table.Elements("col").Select(c => float.Parse(c.Value, CultureInfo.InvariantCulture)).ToList();
                var heights = table.Elements("row").Select(c => float.Parse(c.Value, CultureInfo.InvariantCulture)).ToList();
                s.TableD = new TableData(s, heights.Count, widths.Count, s.Width, s.Height);
                for (int i = 0; i < widths.Count; i++) s.TableD.Widths[i] = widths[i];
                for (int i = 0; i < heights.Count; i++) s.TableD.Heights[i] = heights[i];
                foreach (XElement cx in table.Elements("cell"))
                {
                    CellData cell = s.TableD.Cells[(int)cx.Attribute("r")][(int)cx.Attribute("c")];
                    if (cx.Attribute("rootR") != null) cell.Root = s.TableD.Cells[(int)cx.Attribute("rootR")][(int)cx.Attribute("rootC")];
                    ReadFill(cx.Element("fill"), cell.Shape.FillD);
                    cell.Shape.Body = new TextBody();
                    ReadText(cx.Element("text"), cell.Shape);
                    int b = 0;
                    foreach (XElement bx in cx.Elements("border")) ReadLine(bx, cell.Borders[b++]);
                }
            }
            XElement chart = x.Element("chart");
            if (chart != null)
            {
                s.ChartObject = new Chart(s, (XlChartType)(int)chart.Attribute("type"));
                string title = (string)chart.Attribute("title");
                s.ChartObject.HasTitle = title.Length > 0;
                s.ChartObject.ChartTitle.Text = title;
                s.ChartObject.Categories.Clear();
                s.ChartObject.Categories.AddRange(chart.Elements("category").Select(c => c.Value));
                s.ChartObject.Series.Clear();
                int i = 0;
                foreach (XElement se in chart.Elements("series"))
                    s.ChartObject.Series.Add(new Excel.Series(s.ChartObject, (string)se.Attribute("name"),
                        se.Value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray(), i++));
            }
            if (type == MsoShapeType.msoGroup) s.Children = x.Elements("shape").Select(c => ReadShape(c, tree, s)).ToList();
            return s;
        }
    }
}
