// Stands in for further parts of Microsoft PowerPoint's interop (PowerPoint is a Windows host program that
// is not available here): the interfaces the add-in names (_Application, _Presentation, _Slide), a
// slide's comments and hyperlinks, Slide.ApplyTheme, a shape's link, media and WordArt text formats.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.PowerPoint
{
    public partial interface _Application
    {
        Presentation ActivePresentation { get; }
    }

    public partial interface _Presentation
    {
        string Name { get; }
        string FullName { get; }
        Slides Slides { get; }
        SectionProperties SectionProperties { get; }
    }

    public partial interface _Slide
    {
        int SlideIndex { get; }
        Shapes Shapes { get; }
    }

    public partial class Slide
    {
        internal readonly List<Comment> CommentList = new List<Comment>();

        public Comments Comments => new Comments(this);

        /// <summary>The hyperlinks of the slide's shapes (click and mouse-over actions with an address).</summary>
        public Hyperlinks Hyperlinks => new Hyperlinks(Tree.All()
            .SelectMany(s => new[] { s.ActionSettings[PpMouseActivation.ppMouseClick], s.ActionSettings[PpMouseActivation.ppMouseOver] })
            .Where(a => a.Action == PpActionType.ppActionHyperlink || a.Hyperlink.Address.Length > 0 || a.Hyperlink.SubAddress.Length > 0)
            .Select(a => a.Hyperlink).ToList());

        /// <summary>Gives the slide the design of a presentation file saved by this stand-in.</summary>
        public void ApplyTheme(string themeName)
        {
            Presentation source = PresentationFile.Read(Application, themeName);
            Design = source.Designs.List[0];
        }
    }

    public partial class Comments : IEnumerable
    {
        private readonly Slide _slide;

        internal Comments(Slide slide) { _slide = slide; }

        public int Count => _slide.CommentList.Count;

        [IndexerName("_Default")]
        public Comment this[int Index] => Item(Index);

        public Comment Item(int Index) => _slide.CommentList.ElementAtOrDefault(Index - 1) ?? throw new COMException("没有第 " + Index + " 条批注。");

        public Comment Add(float Left, float Top, string Author, string AuthorInitials, string Text)
        {
            var c = new Comment(_slide) { Left = Left, Top = Top, Author = Author, AuthorInitials = AuthorInitials, Text = Text };
            _slide.CommentList.Add(c);
            return c;
        }

        public IEnumerator GetEnumerator() => _slide.CommentList.ToList().GetEnumerator();
    }

    public partial class Comment
    {
        private readonly Slide _slide;

        internal Comment(Slide slide) { _slide = slide; }

        public float Left { get; set; }
        public float Top { get; set; }
        public string Author { get; set; } = "";
        public string AuthorInitials { get; set; } = "";
        public string Text { get; set; } = "";
        public DateTime DateTime { get; } = DateTime.Now;

        public void Delete() => _slide.CommentList.Remove(this);
    }

    public partial class Hyperlinks : IEnumerable
    {
        private readonly List<Hyperlink> _links;

        internal Hyperlinks(List<Hyperlink> links) { _links = links; }

        public int Count => _links.Count;

        [IndexerName("_Default")]
        public Hyperlink this[int Index] => Item(Index);

        public Hyperlink Item(int Index) => _links.ElementAtOrDefault(Index - 1) ?? throw new COMException("没有第 " + Index + " 个超链接。");

        public IEnumerator GetEnumerator() => _links.GetEnumerator();
    }

    public partial class Shape
    {
        internal bool Linked;

        /// <summary>The link of a linked picture or media file (refused for an embedded one).</summary>
        public LinkFormat LinkFormat => Linked || Type == MsoShapeType.msoLinkedPicture ? new LinkFormat(this) : throw new COMException("此形状没有链接: " + Name);

        public MediaFormat MediaFormat => Type == MsoShapeType.msoMedia ? new MediaFormat(this) : throw new COMException("此形状不是媒体: " + Name);

        /// <summary>The shape's text as WordArt sees it (its first character's font).</summary>
        public TextEffectFormat TextEffect => Body != null ? new TextEffectFormat(Body) : throw new COMException("此形状没有文字效果: " + Name);
    }

    public partial class LinkFormat
    {
        private readonly Shape _shape;

        internal LinkFormat(Shape shape) { _shape = shape; }

        /// <summary>
        /// Read-only in this stub, whereas PowerPoint lets SourceFullName be set to point the link
        /// at another file.
        /// </summary>
        public string SourceFullName => _shape.MediaFile ?? "";

        /// <summary>Embeds the linked file: the shape keeps its content and no longer refers to the file.</summary>
        public void BreakLink()
        {
            if (_shape.Type == MsoShapeType.msoLinkedPicture) _shape.Type = MsoShapeType.msoPicture;
            _shape.Linked = false;
        }
    }

    /// <summary>A sound or video: its length is read from the file for WAV, else unknown (0).</summary>
    public partial class MediaFormat
    {
        private readonly Shape _shape;

        internal MediaFormat(Shape shape) { _shape = shape; }

        public int StartPoint { get; set; }
        public int EndPoint { get; set; }
        public float Volume { get; set; } = 1;
        public bool Muted { get; set; }

        /// <summary>Milliseconds.</summary>
        public int Length
        {
            get
            {
                try
                {
                    using (var r = new BinaryReader(File.OpenRead(_shape.MediaFile)))
                    {
                        if (new string(r.ReadChars(4)) != "RIFF") return 0;
                        r.ReadInt32();
                        if (new string(r.ReadChars(4)) != "WAVE") return 0;
                        int byteRate = 0;
                        while (r.BaseStream.Position + 8 <= r.BaseStream.Length)
                        {
                            string id = new string(r.ReadChars(4));
                            int size = r.ReadInt32();
                            if (id == "fmt ") { r.ReadInt16(); r.ReadInt16(); r.ReadInt32(); byteRate = r.ReadInt32(); r.BaseStream.Position += size - 12; }
                            else if (id == "data") return byteRate > 0 ? (int)(size * 1000L / byteRate) : 0;
                            else r.BaseStream.Position += size;
                        }
                    }
                }
                catch (IOException) { }
                return 0;
            }
        }
    }

    public partial class TextEffectFormat
    {
        private readonly TextBody _body;

        internal TextEffectFormat(TextBody body) { _body = body; }

        public string Text { get => _body.Text; set => _body.SetText(value); }
        public string FontName { get => _body.FormatAt(0).Name; set => _body.FormatsIn(0, _body.Text.Length).ForEach(c => c.Name = value); }
        public float FontSize { get => _body.FormatAt(0).Size; set => _body.FormatsIn(0, _body.Text.Length).ForEach(c => c.Size = value); }
        public MsoTriState FontBold { get => _body.FormatAt(0).Bold ? MsoTriState.msoTrue : MsoTriState.msoFalse; set => _body.FormatsIn(0, _body.Text.Length).ForEach(c => c.Bold = value != MsoTriState.msoFalse); }
        public MsoTriState FontItalic { get => _body.FormatAt(0).Italic ? MsoTriState.msoTrue : MsoTriState.msoFalse; set => _body.FormatsIn(0, _body.Text.Length).ForEach(c => c.Italic = value != MsoTriState.msoFalse); }
    }
}

namespace Microsoft.Office.Interop.Excel
{
    public partial class ChartFormat
    {
        private LineFormat _line;

        public LineFormat Line => _line ?? (_line = new LineFormat());
    }
}
