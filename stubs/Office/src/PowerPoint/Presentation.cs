// Stands in for Microsoft PowerPoint's interop Presentation (PowerPoint is a Windows host program that is
// not available here): slides, designs with their master and layouts, page setup, sections, tags and the
// window of one presentation, and its saving: SaveAs/SaveCopyAs write the stand-in's own plain file
// (PresentationFile), pictures of the slides (PNG/JPG/BMP/GIF into a folder) or a PDF of slide pictures.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.PowerPoint
{
    public partial class Presentation : _Presentation
    {
        internal readonly List<Slide> SlideList = new List<Slide>();
        internal DocumentWindow Window;
        private int _nextSlideId = 256;
        private readonly Tags _tags = new Tags();
        private Microsoft.Vbe.Interop.VBProject _vbProject;

        public Presentation(Application app, string name)
        {
            Application = app;
            Name = name;
            PageSetup = new PageSetup();
            Designs = new Designs(this);
            Designs.Add("Office 主题");
            Sections = new SectionProperties(this);
        }

        public Application Application { get; }
        public string Name { get; internal set; }
        public string Path { get; internal set; } = "";
        public string FullName => string.IsNullOrEmpty(Path) ? Name : System.IO.Path.Combine(Path, Name);
        public Slides Slides => new Slides(this);
        public Designs Designs { get; }
        public Master SlideMaster => Designs.List[0].SlideMaster;
        public PageSetup PageSetup { get; }
        internal SectionProperties Sections { get; }
        public SectionProperties SectionProperties => Sections;
        public Tags Tags => _tags;
        public MsoTriState Saved { get; set; } = MsoTriState.msoTrue;
        public MsoTriState ReadOnly { get; internal set; } = MsoTriState.msoFalse;
        public DocumentWindows Windows => new DocumentWindows(Window == null ? new List<DocumentWindow>() : new List<DocumentWindow> { Window });
        public dynamic Parent => Application;
        public Microsoft.Vbe.Interop.VBProject VBProject => _vbProject ?? (_vbProject = new Microsoft.Vbe.Interop.VBProject());

        internal int NextSlideId() => _nextSlideId++;

        /// <summary>The first layout of the kind asked for (the blank one when there is none).</summary>
        internal CustomLayout LayoutFor(PpSlideLayout kind)
        {
            var layouts = Designs.List.SelectMany(d => d.SlideMaster.CustomLayoutList).ToList();
            return layouts.FirstOrDefault(l => l.Kind == kind) ?? layouts.FirstOrDefault(l => l.Kind == PpSlideLayout.ppLayoutBlank) ?? layouts.FirstOrDefault();
        }

        /// <summary>A deleted shape leaves the selection and the animation sequence.</summary>
        internal void ForgetShape(Shape shape)
        {
            Window?.ForgetShape(shape);
            foreach (Slide s in SlideList) s.Effects.RemoveAll(e => e.ShapeObject == shape || shape.Descendants().Contains(e.ShapeObject));
        }

        /// <summary>The undo record, newest last: each step takes back one change (a shape added).</summary>
        internal readonly List<Action> UndoSteps = new List<Action>();

        /// <summary>Undo (Ctrl+Z, the Undo command): takes back the newest recorded change; false when there is none.</summary>
        internal bool Undo()
        {
            if (UndoSteps.Count == 0) return false;
            Action step = UndoSteps[UndoSteps.Count - 1];
            UndoSteps.RemoveAt(UndoSteps.Count - 1);
            step();
            return true;
        }

        public void Close()
        {
            Application.RaisePresentationClose(this);
            Application.Presentations.List.Remove(this);
            if (Application.Presentations.Active == this) Application.Presentations.Active = Application.Presentations.List.LastOrDefault(p => p.Window != null);
        }

        public void Save()
        {
            if (string.IsNullOrEmpty(Path)) throw new COMException("演示文稿尚未保存过，请用 SaveAs 指定文件名。");
            PresentationFile.Write(this, FullName);
            Saved = MsoTriState.msoTrue;
        }

        /// <summary>Saves under a new name: the presentation then carries that name.</summary>
        public void SaveAs(string FileName, PpSaveAsFileType FileFormat = PpSaveAsFileType.ppSaveAsDefault, MsoTriState EmbedTrueTypeFonts = MsoTriState.msoTriStateMixed)
        {
            string full = System.IO.Path.GetFullPath(FileName);
            if (!WriteAs(full, FileFormat)) return;
            Path = System.IO.Path.GetDirectoryName(full);
            Name = System.IO.Path.GetFileName(full);
            Saved = MsoTriState.msoTrue;
        }

        public void SaveCopyAs(string FileName, PpSaveAsFileType FileFormat = PpSaveAsFileType.ppSaveAsDefault, MsoTriState EmbedTrueTypeFonts = MsoTriState.msoTriStateMixed) =>
            WriteAs(System.IO.Path.GetFullPath(FileName), FileFormat);

        /// <summary>True when a presentation file was written (pictures and PDF leave the name as it is).</summary>
        private bool WriteAs(string file, PpSaveAsFileType format)
        {
            string ext = System.IO.Path.GetExtension(file).ToLowerInvariant();
            switch (format)
            {
                case PpSaveAsFileType.ppSaveAsPDF:
                    SlideRenderer.WritePdf(SlideList, file);
                    return false;
                case PpSaveAsFileType.ppSaveAsPNG:
                case PpSaveAsFileType.ppSaveAsJPG:
                case PpSaveAsFileType.ppSaveAsBMP:
                case PpSaveAsFileType.ppSaveAsGIF:
                case PpSaveAsFileType.ppSaveAsTIF:
                    {
                        // As PowerPoint does: a folder named after the file holds one picture per slide.
                        string kind = format.ToString().Substring("ppSaveAs".Length);
                        string folder = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(file), System.IO.Path.GetFileNameWithoutExtension(file));
                        Directory.CreateDirectory(folder);
                        foreach (Slide s in SlideList) s.Export(System.IO.Path.Combine(folder, "幻灯片" + s.SlideIndex + "." + kind), kind);
                        return false;
                    }
                default:
                    if (ext == ".pdf") { SlideRenderer.WritePdf(SlideList, file); return false; }
                    PresentationFile.Write(this, file);
                    return true;
            }
        }

        /// <summary>A PDF with one page per slide (each page a picture of the slide); XPS is refused.</summary>
        public void ExportAsFixedFormat(string Path, PpFixedFormatType FixedFormatType, PpFixedFormatIntent Intent = PpFixedFormatIntent.ppFixedFormatIntentScreen,
            MsoTriState FrameSlides = MsoTriState.msoFalse, PpPrintHandoutOrder HandoutOrder = PpPrintHandoutOrder.ppPrintHandoutVerticalFirst,
            PpPrintOutputType OutputType = PpPrintOutputType.ppPrintOutputSlides, MsoTriState PrintHiddenSlides = MsoTriState.msoFalse,
            PrintRange PrintRange = null, PpPrintRangeType RangeType = PpPrintRangeType.ppPrintAll, string SlideShowName = "",
            bool IncludeDocProperties = false, bool KeepIRMSettings = true, bool DocStructureTags = true, bool BitmapMissingFonts = true,
            bool UseISO19005_1 = false, object ExternalExporter = null)
        {
            if (FixedFormatType != PpFixedFormatType.ppFixedFormatTypePDF) throw new COMException("此 PowerPoint 替身只能导出 PDF。");
            IEnumerable<Slide> slides = SlideList;
            if (RangeType == PpPrintRangeType.ppPrintSlideRange && PrintRange != null) slides = SlideList.Where(s => s.SlideIndex >= PrintRange.Start && s.SlideIndex <= PrintRange.End);
            else if (RangeType == PpPrintRangeType.ppPrintCurrent && Window?.CurrentSlide != null) slides = new[] { Window.CurrentSlide };
            if (PrintHiddenSlides != MsoTriState.msoTrue) slides = slides.Where(s => s.SlideShowTransition.Hidden != MsoTriState.msoTrue);
            SlideRenderer.WritePdf(slides.ToList(), Path);
        }

        /// <summary>Writes a picture of each slide into a folder (PowerPoint's Presentation.Export).</summary>
        public void Export(string Path, string FilterName, int ScaleWidth = 0, int ScaleHeight = 0)
        {
            Directory.CreateDirectory(Path);
            foreach (Slide s in SlideList) s.Export(System.IO.Path.Combine(Path, "幻灯片" + s.SlideIndex + "." + FilterName.ToUpperInvariant()), FilterName, ScaleWidth, ScaleHeight);
        }

        /// <summary>Takes over the slide size and the layouts' names of a saved presentation or template.</summary>
        public void ApplyTemplate(string FileName)
        {
            Presentation template = PresentationFile.Read(Application, FileName);
            PageSetup.SlideWidth = template.PageSetup.SlideWidth;
            PageSetup.SlideHeight = template.PageSetup.SlideHeight;
            Designs.List[0].Name = template.Designs.List[0].Name;
            Designs.List[0].SlideMaster.BackgroundShape.FillD = template.Designs.List[0].SlideMaster.BackgroundShape.FillD.Clone();
            Saved = MsoTriState.msoFalse;
        }
    }

    /// <summary>A range of slides to print or export (PrintOptions.Ranges).</summary>
    public partial class PrintRange
    {
        public PrintRange(int start, int end)
        {
            Start = start;
            End = end;
        }

        public int Start { get; }
        public int End { get; }
    }
}
