// Stands in for Microsoft PowerPoint's clipboard and format painter (PowerPoint is a Windows host program
// that is not available here): Copy/Cut of shapes, slides and text keep copies here, Paste puts copies
// back, PasteSpecial as PNG/JPG/bitmap/metafile pastes one picture of the copied shapes; PickUp/Apply
// carry fill, line, shadow, 3-D and font from one shape to others. The system clipboard is left alone
// (under Mono a picture put there is not read back).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.PowerPoint
{
    public partial class Application
    {
        private readonly ShapeTree _clipTree = new ShapeTree(null, null);
        private List<Shape> _clipShapes;
        private Shape _pickedUp;
        internal List<Slide> ClipboardSlides;
        internal string ClipboardText;

        internal void SetShapeClipboard(IEnumerable<Shape> shapes)
        {
            _clipShapes = shapes.Select(s => s.CloneInto(_clipTree, s.Name)).ToList();
            ClipboardText = null;
        }

        internal void SetTextClipboard(TextRange range)
        {
            ClipboardText = range.Text;
            _clipShapes = null;
        }

        internal ShapeRange PasteShapesInto(Shapes target, PpPasteDataType dataType)
        {
            if (_clipShapes == null || _clipShapes.Count == 0)
            {
                if (string.IsNullOrEmpty(ClipboardText)) throw new COMException("剪贴板为空，无法粘贴。");
                Shape box = target.AddTextbox(MsoTextOrientation.msoTextOrientationHorizontal, 100, 100, 400, 40);
                box.TextFrame.TextRange.Text = ClipboardText;
                return new ShapeRange(new List<Shape> { box });
            }
            bool asPicture = dataType != PpPasteDataType.ppPasteDefault && dataType != PpPasteDataType.ppPasteShape
                && dataType != PpPasteDataType.ppPasteHTML && dataType != PpPasteDataType.ppPasteRTF && dataType != PpPasteDataType.ppPasteText;
            if (asPicture)
            {
                // Metafile and OLE-object paste types fall through to a PNG picture here, whereas
                // PowerPoint pastes a metafile picture or an embedded object for them.
                string ext = dataType == PpPasteDataType.ppPasteJPG ? "jpg" : dataType == PpPasteDataType.ppPasteGIF ? "gif" : dataType == PpPasteDataType.ppPasteBitmap ? "bmp" : "png";
                string file = Path.Combine(Path.GetTempPath(), "pptstub_paste_" + Guid.NewGuid().ToString("N") + "." + ext);
                RectangleF box = SlideRenderer.BoundsOf(_clipShapes);
                SlideRenderer.ExportShapes(_clipShapes, file, ext, 0, 0);
                try
                {
                    Shape picture = target.AddPicture(file, MsoTriState.msoFalse, MsoTriState.msoTrue, box.Left, box.Top, box.Width, box.Height);
                    return new ShapeRange(new List<Shape> { picture });
                }
                finally { File.Delete(file); }
            }
            var pasted = _clipShapes.Select(s => target.Add(s.CloneInto(target.Tree, s.Name))).ToList();
            target.Tree.Presentation?.Window?.SelectShapes(pasted, true);
            return new ShapeRange(pasted);
        }

        internal void SetPickedUpFormat(Shape shape) => _pickedUp = shape.CloneInto(_clipTree, shape.Name);

        internal void ApplyPickedUpFormat(Shape shape)
        {
            if (_pickedUp == null) throw new COMException("没有拾取过格式。");
            shape.FillD = _pickedUp.FillD.Clone();
            shape.LineD = _pickedUp.LineD.Clone();
            shape.ShadowD = _pickedUp.ShadowD.Clone();
            shape.ThreeDD = _pickedUp.ThreeDD.Clone();
            if (shape.Body != null && _pickedUp.Body != null)
            {
                CharFormat f = _pickedUp.Body.FormatAt(0);
                foreach (CharFormat c in shape.Body.FormatsIn(0, shape.Body.Text.Length))
                {
                    c.Name = f.Name; c.NameFarEast = f.NameFarEast; c.Size = f.Size; c.Bold = f.Bold; c.Italic = f.Italic; c.Underline = f.Underline;
                    c.Color = f.Color.Clone();
                }
            }
        }
    }
}
