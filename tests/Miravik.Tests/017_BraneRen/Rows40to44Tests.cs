/*
 * Runs BraneRen jobs 40, 41, 43 and 44 against pictures and shapes on a saved presentation, then
 * checks the slide through the PowerPoint object model. SavedSlide saves the active presentation
 * into its own temporary folder, so the jobs have a folder to write into and the tests can check
 * that folder afterwards. Picture inserts a solid-colour bitmap and Middle exports a shape and
 * samples its centre pixel, so colour survives as the proof that the right picture landed in each
 * place. Pane jobs are reached through the shared Post of the Excel pane tests, and the fill jobs
 * are called directly on PowerPointWebPageHelper.
 */
extern alias MiravikPowerPoint;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Office.Core;
using Miravik.Common;
using Miravik.Mix.Common;
using Miravik.Tests.Controls;
using Newtonsoft.Json.Linq;
using Xunit;
using PptComponent = MiravikPowerPoint::Miravik.PowerPoint.Component;
using PptControls = MiravikPowerPoint::Miravik.PowerPoint.Controls;

namespace Miravik.Tests.BraneRen
{
    using PowerPoint = Microsoft.Office.Interop.PowerPoint;

    /// <summary>BraneRen jobs 40, 41, 43 and 44: picture effects, picture fills, shapes to pictures and picture crop, on a stand-in presentation.</summary>
    // ControlsUi answers every open form of the process, so this runs with the other ControlsUi tests, alone.
    [Collection("MiravikControls")]
    public class Rows40to44Tests : PptOnThisThreadTests
    {
        /// <summary>
        /// A new active presentation with one blank slide, saved in a new temporary folder (the jobs write their temporary pictures
        /// beside it); PptStaHandler's work runs on this test's thread.
        /// </summary>
        private static PowerPoint.Slide SavedSlide()
        {
            // NewSlide is inherited from PptOnThisThreadTests.
            PowerPoint.Slide slide = NewSlide();
            var p = (PowerPoint.Presentation)slide.Parent;
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "rows40-" + Guid.NewGuid().ToString("N"))).FullName;
            // After SaveAs the presentation's Path is the new folder, and Row40 counts the files
            // left in it.
            p.SaveAs(Path.Combine(dir, "图片.pptx"));
            return slide;
        }

        private static PowerPoint.Shape Picture(PowerPoint.Slide slide, Color color, float left, float top, float width, float height)
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
            // The bitmap takes the picture's point size as its pixel size, truncated to int.
            using (var bmp = new Bitmap((int)width, (int)height))
            {
                using (Graphics g = Graphics.FromImage(bmp)) g.Clear(color);
                bmp.Save(file, ImageFormat.Png);
            }
            // LinkToFile false with SaveWithDocument true embeds the picture, so deleting the
            // temporary file next does not break the shape.
            PowerPoint.Shape pic = slide.Shapes.AddPicture(file, MsoTriState.msoFalse, MsoTriState.msoTrue, left, top, width, height);
            File.Delete(file);
            return pic;
        }

        private static PowerPoint.Shape Shape(PowerPoint.Slide slide, MsoAutoShapeType type, float left) => slide.Shapes.AddShape(type, left, 300, 150, 150);

        /// <summary>The colour in the middle of the shape as PowerPoint exports it.</summary>
        private static Color Middle(PowerPoint.Shape shape)
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
            shape.Export(file, PowerPoint.PpShapeFormat.ppShapeFormatPNG);
            try
            {
                // The bitmap is disposed before finally deletes the file, which GDI+ would
                // otherwise keep locked.
                using (var bmp = new Bitmap(file)) return bmp.GetPixel(bmp.Width / 2, bmp.Height / 2);
            }
            finally { File.Delete(file); }
        }

        /// <summary>
        /// Shapes are selected by name through Range with an object array, in the order given; the
        /// fill jobs depend on that order.
        /// </summary>
        private static void Select(PowerPoint.Slide slide, params PowerPoint.Shape[] shapes) => slide.Shapes.Range(shapes.Select(s => (object)s.Name).ToArray()).Select();

        /// <summary>
        /// Delegates to the Post of Rows61to82PaneTests so both test sets send page messages the
        /// same way.
        /// </summary>
        private static JToken Post(UserControl pane, string action, object payload) => ExcelJobs.Rows61to82PaneTests.Post(pane, action, payload);

        [Fact]
        public void Row40_PicturesSFX_MosaicReplacesEachSelectedPictureInPlace()
        {
            using (var ui = new ControlsUi())
            {
                PowerPoint.Slide slide = SavedSlide();
                PowerPoint.Shape a = Picture(slide, Color.Red, 50, 50, 200, 100), b = Picture(slide, Color.Blue, 300, 60, 160, 80);
                string[] before = { a.Name, b.Name };
                Select(slide, a, b);

                Post(PptComponent.PicturesSFX.ShowPicturesSFX(), "ExecutePicturesSFX", new { alignmentType = "progressive", selectedEffect = "mosaic" });

                // The message must report 2 pictures, one for each selected picture.
                Assert.Contains("马赛克特效应用完成，处理了 2 张图片", ui.Messages.Last());
                PowerPoint.Shape[] now = slide.Shapes.Cast<PowerPoint.Shape>().ToArray();
                Assert.Equal(2, now.Length);
                // No old name survives, so each picture was replaced by a new shape, not edited.
                Assert.Empty(now.Select(s => s.Name).Intersect(before));
                Assert.All(now, s => Assert.Equal(MsoShapeType.msoPicture, s.Type));
                // Single on each left edge also shows that the replacements keep their left
                // positions of 50 and 300.
                PowerPoint.Shape red = now.Single(s => s.Left == 50), blue = now.Single(s => s.Left == 300);
                Assert.Equal(new[] { 50f, 200f, 100f }, new[] { red.Top, red.Width, red.Height });
                Assert.Equal(new[] { 60f, 160f, 80f }, new[] { blue.Top, blue.Width, blue.Height });
                // A mosaic of a single solid colour stays that colour, so the centre pixel links
                // each replacement to its source.
                Assert.Equal(Color.Red.ToArgb(), Middle(red).ToArgb());
                Assert.Equal(Color.Blue.ToArgb(), Middle(blue).ToArgb());
                // The temporary pictures beside the presentation are gone.
                Assert.Single(Directory.GetFiles(((PowerPoint.Presentation)slide.Parent).Path));
            }
        }

        [Fact]
        public void Row40_PicturesSFX_NothingSelectedOnlyWarns()
        {
            using (var ui = new ControlsUi())
            {
                PowerPoint.Slide slide = SavedSlide();
                PowerPoint.Shape a = Picture(slide, Color.Red, 50, 50, 200, 100);
                slide.Application.ActiveWindow.Selection.Unselect();

                Post(PptComponent.PicturesSFX.ShowPicturesSFX(), "ExecutePicturesSFX", new { alignmentType = "progressive", selectedEffect = "mosaic" });

                Assert.Equal("请先选中一张图片", ui.Messages.Last());
                // Same proves that the original COM shape is still the only shape and was not
                // replaced.
                Assert.Same(a, slide.Shapes.Cast<PowerPoint.Shape>().Single());
            }
        }

        [Fact]
        public void Row41_PictureFillShape_FillsEachShapeWithItsPicture()
        {
            using (new ControlsUi())
            {
                PowerPoint.Slide slide = SavedSlide();
                PowerPoint.Shape red = Picture(slide, Color.Red, 50, 50, 200, 100), blue = Picture(slide, Color.Blue, 300, 60, 160, 80);
                PowerPoint.Shape hexagon = Shape(slide, MsoAutoShapeType.msoShapeHexagon, 500), star = Shape(slide, MsoAutoShapeType.msoShape5pointStar, 700);
                // Shapes and pictures are selected alternately; the first shape must get the red
                // picture and the second the blue one.
                Select(slide, hexagon, red, star, blue);

                PptComponent.PowerPointWebPageHelper.PictureFillShape();

                Assert.Equal(MsoFillType.msoFillPicture, hexagon.Fill.Type);
                Assert.Equal(MsoFillType.msoFillPicture, star.Fill.Type);
                Assert.Equal(Color.Red.ToArgb(), Middle(hexagon).ToArgb());
                Assert.Equal(Color.Blue.ToArgb(), Middle(star).ToArgb());
                // The pictures are kept as well, so the slide still has four shapes.
                Assert.Equal(4, slide.Shapes.Count);
                string path = ((PowerPoint.Presentation)slide.Parent).Path;
                // Path is joined to the file name with no separator, and no leftover file may
                // exist at that name.
                Assert.False(File.Exists(path + "xshape.png"));
            }
        }

        [Fact]
        public void Row41_PictureFillPicture_PutsACopyOfTheLastPictureInEachTargetsPlace()
        {
            using (new ControlsUi())
            {
                PowerPoint.Slide slide = SavedSlide();
                PowerPoint.Shape hexagon = Shape(slide, MsoAutoShapeType.msoShapeHexagon, 500), oval = Shape(slide, MsoAutoShapeType.msoShapeOval, 700);
                oval.Height = 100;
                PowerPoint.Shape source = Picture(slide, Color.Red, 50, 50, 200, 100);
                // The picture is selected last; it is the source, and the two shapes before it are
                // the targets.
                Select(slide, hexagon, oval, source);

                PptComponent.PowerPointWebPageHelper.PictureFillPicture();

                PowerPoint.Shape[] now = slide.Shapes.Cast<PowerPoint.Shape>().ToArray();
                Assert.Equal(3, now.Length);
                // Both targets are removed from the slide, so only the source and the two copies
                // remain.
                Assert.DoesNotContain(hexagon, now);
                Assert.DoesNotContain(oval, now);
                PowerPoint.Shape[] copies = now.Where(s => s != source).OrderBy(s => s.Left).ToArray();
                // Each copy takes the target's height, keeps its proportions and stands centred where the target stood.
                Assert.Equal(new[] { 425f, 300f, 300f, 150f }, new[] { copies[0].Left, copies[0].Top, copies[0].Width, copies[0].Height });
                Assert.Equal(new[] { 675f, 300f, 200f, 100f }, new[] { copies[1].Left, copies[1].Top, copies[1].Width, copies[1].Height });
                Assert.All(copies, c => Assert.Equal(Color.Red.ToArgb(), Middle(c).ToArgb()));
            }
        }

        [Fact]
        public void Row41_PictureFillShape_ShapesWithoutAPictureAreRefused()
        {
            using (var ui = new ControlsUi())
            {
                PowerPoint.Slide slide = SavedSlide();
                PowerPoint.Shape hexagon = Shape(slide, MsoAutoShapeType.msoShapeHexagon, 500), star = Shape(slide, MsoAutoShapeType.msoShape5pointStar, 700);
                Select(slide, hexagon, star);

                PptComponent.PowerPointWebPageHelper.PictureFillShape();

                Assert.Equal("所选元素中没有图片或不能有组合", ui.Messages.Last());
                // New autoshapes have a solid fill by default, so msoFillSolid means the refused
                // job left the fills alone.
                Assert.Equal(MsoFillType.msoFillSolid, hexagon.Fill.Type);
                Assert.Equal(MsoFillType.msoFillSolid, star.Fill.Type);
            }
        }

        [Fact]
        public void Row43_TurnPictures_ReplacesTheSelectedShapesInPlaceByPictures()
        {
            using (var ui = new ControlsUi())
            {
                PowerPoint.Slide slide = SavedSlide();
                PowerPoint.Shape rect = slide.Shapes.AddShape(MsoAutoShapeType.msoShapeRectangle, 50, 50, 200, 100);
                PowerPoint.Shape oval = slide.Shapes.AddShape(MsoAutoShapeType.msoShapeOval, 300, 60, 120, 120);
                // The rectangle carries text, so the conversion must also accept a shape with
                // text.
                rect.TextFrame.TextRange.Text = "甲";
                Select(slide, rect, oval);

                JToken reply = Post(PptComponent.PictureManager.ShowTurnPictures(), "ExecuteTurnPictures", new { convertType = "single", imageFormat = "jpg" });

                Assert.True((bool)reply["success"], reply.ToString());
                // The message must name the count of 2 and the format in upper case.
                Assert.Equal("已成功将选中的2个元素转换为JPG图片", ui.Messages.Last());
                PowerPoint.Shape[] now = slide.Shapes.Cast<PowerPoint.Shape>().ToArray();
                Assert.Equal(2, now.Length);
                Assert.All(now, s => Assert.Equal(MsoShapeType.msoPicture, s.Type));
                // Each picture stands centred where its shape stood.
                Assert.Contains(now, s => Math.Abs(s.Left + s.Width / 2 - 150) < 1 && Math.Abs(s.Top + s.Height / 2 - 100) < 1);
                Assert.Contains(now, s => Math.Abs(s.Left + s.Width / 2 - 360) < 1 && Math.Abs(s.Top + s.Height / 2 - 120) < 1);
            }
        }

        [Fact]
        public void Row43_TurnPictures_ABlankFieldChangesNothing()
        {
            using (new ControlsUi())
            {
                PowerPoint.Slide slide = SavedSlide();
                PowerPoint.Shape rect = slide.Shapes.AddShape(MsoAutoShapeType.msoShapeRectangle, 50, 50, 200, 100);
                Select(slide, rect);

                // An empty convertType is enough for the reply's incomplete-parameters message.
                JToken reply = Post(PptComponent.PictureManager.ShowTurnPictures(), "ExecuteTurnPictures", new { convertType = "", imageFormat = "png" });

                Assert.Equal("参数不完整", (string)reply["message"]);
                Assert.Same(rect, slide.Shapes.Cast<PowerPoint.Shape>().Single());
            }
        }

        [Fact]
        public void Row44_ImageCrop_CropsToAShapeWithABorder_ScalesAndRestores()
        {
            using (var ui = new ControlsUi())
            {
                PowerPoint.Slide slide = SavedSlide();
                // A rectangle created first sits under the picture; layerOrder back is checked
                // against it below.
                PowerPoint.Shape under = Shape(slide, MsoAutoShapeType.msoShapeRectangle, 20);
                PowerPoint.Shape pic = Picture(slide, Color.Red, 50, 50, 200, 100);
                Select(slide, pic);
                UserControl pane = PptControls.ImageCropSidebar.ShowImageCrop();

                JToken crop = Post(pane, "ApplyCrop", new { borderWidth = 3, borderColor = "#FF0000", shadowEnabled = true, selectedShape = "Oval", selectedScale = "1:1", layerOrder = "back" });
                Assert.True((bool)crop["success"], crop.ToString());
                Assert.Equal("图片裁剪已成功应用！", ui.Messages.Last());
                Assert.Equal(MsoAutoShapeType.msoShapeOval, pic.AutoShapeType);
                Assert.Equal(MsoTriState.msoTrue, pic.Line.Visible);
                // PowerPoint stores RGB as red plus green × 256 plus blue × 65536, so #FF0000
                // reads back as 0x0000FF. The int widens into a float array.
                Assert.Equal(new[] { 3f, 0x0000FF }, new[] { pic.Line.Weight, pic.Line.ForeColor.RGB });
                Assert.Equal(MsoTriState.msoTrue, pic.Shadow.Visible);
                // ZOrderPosition 1 is the bottom of the stack, so the picture moved behind the
                // rectangle created before it.
                Assert.Equal(1, pic.ZOrderPosition);

                Post(pane, "ApplyImageScale", new { scale = "1:1" });
                // A 1:1 scale on 200 by 100 keeps the shorter side, giving 100 by 100.
                Assert.Equal(new[] { 100f, 100f }, new[] { pic.Width, pic.Height });

                Post(pane, "RestoreImage", new { });
                // Restore brings back the original size, the rectangle outline and no border.
                Assert.Equal(new[] { 200f, 100f }, new[] { pic.Width, pic.Height });
                Assert.Equal(MsoAutoShapeType.msoShapeRectangle, pic.AutoShapeType);
                Assert.Equal(MsoTriState.msoFalse, pic.Line.Visible);
            }
        }

        [Fact]
        public void Row44_ImageCrop_NothingSelectedIsRefused()
        {
            using (var ui = new ControlsUi())
            {
                PowerPoint.Slide slide = SavedSlide();
                PowerPoint.Shape pic = Picture(slide, Color.Red, 50, 50, 200, 100);
                slide.Application.ActiveWindow.Selection.Unselect();

                JToken crop = Post(PptControls.ImageCropSidebar.ShowImageCrop(), "ApplyCrop", new { borderWidth = 3, borderColor = "#FF0000", selectedShape = "Oval" });

                // With no selection the crop fails, and the picture's shape type stays a
                // rectangle.
                Assert.False((bool)crop["success"]);
                Assert.Equal("请先选中一张图片。", ui.Messages.Last());
                Assert.Equal(MsoAutoShapeType.msoShapeRectangle, pic.AutoShapeType);
            }
        }
    }
}
