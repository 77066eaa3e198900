// Part of OfficeHost, the stand-in for Microsoft PowerPoint (a Windows-only host program): shows the
// presentation where Excel shows the grid — the slide list on the left, a picture of the current slide
// (drawn by the Office stand-in's Slide.Export) and the list of its shapes with name, kind, position,
// size, text and fill. Picking a slide goes to it; picking shapes selects them in the presentation
// (raising WindowSelectionChange as PowerPoint does).
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Office.Core;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

namespace OfficeHost.Documents
{
    internal sealed class SlideView : Panel
    {
        private readonly PowerPointDocument _doc;
        private readonly ListBox _slides = new ListBox { Dock = DockStyle.Left, Width = 110, IntegralHeight = false };
        private readonly PictureBox _picture = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.DarkGray };
        private readonly ListView _shapes = new ListView { Dock = DockStyle.Bottom, Height = 220, View = View.Details, FullRowSelect = true, HideSelection = false };
        private readonly string _imageFile = Path.Combine(Path.GetTempPath(), "officehost_slide_" + Guid.NewGuid().ToString("N") + ".png");
        private bool _syncing;

        public SlideView(PowerPointDocument doc)
        {
            _doc = doc;
            Dock = DockStyle.Fill;
            foreach (var (title, width) in new[] { ("名称", 140), ("类型", 150), ("位置", 110), ("大小", 110), ("旋转", 50), ("文本", 260), ("填充", 160) })
                _shapes.Columns.Add(title, width);
            _slides.SelectedIndexChanged += (s, e) =>
            {
                if (_syncing || _slides.SelectedIndex < 0) return;
                _doc.App.ActiveWindow.View.GotoSlide(_slides.SelectedIndex + 1);
                RefreshFromPresentation();
            };
            _shapes.SelectedIndexChanged += (s, e) => SelectFromList();
            Controls.Add(_picture);
            Controls.Add(_shapes);
            Controls.Add(_slides);
            RefreshFromPresentation();
        }

        /// <summary>Re-reads the presentation: slide list, picture of the current slide, its shapes and the selection.</summary>
        public void RefreshFromPresentation()
        {
            // PowerPoint stays open after a job closes every presentation; the view then keeps what it showed.
            if (IsDisposed || _doc.App.Presentations.Count == 0) return;
            _syncing = true;
            try
            {
                PowerPoint.Presentation p = _doc.Presentation;
                _slides.BeginUpdate();
                _slides.Items.Clear();
                foreach (PowerPoint.Slide s in p.Slides) _slides.Items.Add("幻灯片 " + s.SlideIndex + " (" + s.Shapes.Count + ")");
                PowerPoint.Slide current = _doc.CurrentSlide;
                _slides.SelectedIndex = current == null ? -1 : current.SlideIndex - 1;
                _slides.EndUpdate();
                ShowPicture(current);
                ShowShapes(current);
            }
            finally
            {
                _syncing = false;
            }
        }

        private void ShowPicture(PowerPoint.Slide slide)
        {
            Image old = _picture.Image;
            _picture.Image = null;
            old?.Dispose();
            if (slide == null) return;
            try
            {
                // Unlike PowerPoint, which draws the slide in its own window, this view shows the
                // slide exported to a temporary PNG 960 pixels wide and read back from that file;
                // a failed export only writes a console line and leaves the picture empty.
                slide.Export(_imageFile, "PNG", 960, 0);
                using (var stream = new MemoryStream(File.ReadAllBytes(_imageFile))) _picture.Image = new Bitmap(Image.FromStream(stream));
            }
            catch (Exception ex)
            {
                Console.Out.WriteLine("! 幻灯片画面: " + ex.Message);
            }
        }

        private void ShowShapes(PowerPoint.Slide slide)
        {
            _shapes.BeginUpdate();
            _shapes.Items.Clear();
            if (slide != null)
            {
                PowerPoint.Selection sel = _doc.App.ActiveWindow.Selection;
                var selected = sel.Type == PowerPoint.PpSelectionType.ppSelectionShapes || sel.Type == PowerPoint.PpSelectionType.ppSelectionText
                    ? (sel.HasChildShapeRange ? sel.ChildShapeRange : sel.ShapeRange).Cast<PowerPoint.Shape>().ToList() : new System.Collections.Generic.List<PowerPoint.Shape>();
                foreach (PowerPoint.Shape s in slide.Shapes) AddRow(s, "", selected);
            }
            _shapes.EndUpdate();
        }

        private void AddRow(PowerPoint.Shape s, string indent, System.Collections.Generic.List<PowerPoint.Shape> selected)
        {
            string text = s.HasTextFrame == MsoTriState.msoTrue ? s.TextFrame.TextRange.Text.Replace("\r", " ⏎ ") : "";
            string fill = s.Type == MsoShapeType.msoGroup || s.Type == MsoShapeType.msoTable || s.Type == MsoShapeType.msoLine ? "" : PowerPointDocument.FillText(s.Fill);
            var item = new ListViewItem(new[]
            {
                indent + s.Name, PowerPointDocument.KindOf(s), PowerPointDocument.Num(s.Left) + ", " + PowerPointDocument.Num(s.Top),
                PowerPointDocument.Num(s.Width) + " × " + PowerPointDocument.Num(s.Height), PowerPointDocument.Num(s.Rotation), text, fill
            }) { Tag = s, Selected = selected.Contains(s) };
            _shapes.Items.Add(item);
            if (s.Type == MsoShapeType.msoGroup) foreach (PowerPoint.Shape child in s.GroupItems) AddRow(child, indent + "  ", selected);
        }

        private void SelectFromList()
        {
            if (_syncing) return;
            var picked = _shapes.SelectedItems.Cast<ListViewItem>().Select(i => (PowerPoint.Shape)i.Tag).ToList();
            _syncing = true;
            try
            {
                if (picked.Count == 0) _doc.App.ActiveWindow.Selection.Unselect();
                for (int i = 0; i < picked.Count; i++) picked[i].Select(i == 0 ? MsoTriState.msoTrue : MsoTriState.msoFalse);
            }
            finally
            {
                _syncing = false;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _picture.Image?.Dispose();
                try { File.Delete(_imageFile); } catch (IOException) { }
            }
            base.Dispose(disposing);
        }
    }
}
