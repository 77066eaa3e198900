// Stands in for Microsoft PowerPoint's interop format objects (PowerPoint is a Windows host program that is
// not available here): colour, fill (solid, gradient with stops, picture, texture, pattern), line, shadow,
// 3-D, picture crop and effects, freeform nodes, adjustments, tags and click actions, kept in memory on
// the shape. A format taken from a ShapeRange reads the first shape's values and writes every shape's.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.PowerPoint
{
    /// <summary>A colour as PowerPoint keeps it (RGB = red + green*256 + blue*65536), or a theme colour.</summary>
    internal sealed class ColorData
    {
        public int RGB;
        public MsoThemeColorIndex Theme = MsoThemeColorIndex.msoNotThemeColor;
        public PpColorSchemeIndex Scheme = PpColorSchemeIndex.ppNotSchemeColor;
        public float Brightness, TintAndShade;

        public ColorData(int rgb) { RGB = rgb; }

        public ColorData Clone() => (ColorData)MemberwiseClone();

        public void SetRgb(int rgb)
        {
            RGB = rgb;
            Theme = MsoThemeColorIndex.msoNotThemeColor;
            Scheme = PpColorSchemeIndex.ppNotSchemeColor;
        }

        /// <summary>Office's default theme colours (RGB as PowerPoint packs it).</summary>
        internal static int ThemeRgb(MsoThemeColorIndex index)
        {
            switch (index)
            {
                case MsoThemeColorIndex.msoThemeColorDark1: return Pack(0, 0, 0);
                case MsoThemeColorIndex.msoThemeColorLight1: return Pack(255, 255, 255);
                case MsoThemeColorIndex.msoThemeColorDark2: return Pack(0x44, 0x54, 0x6A);
                case MsoThemeColorIndex.msoThemeColorLight2: return Pack(0xE7, 0xE6, 0xE6);
                case MsoThemeColorIndex.msoThemeColorAccent1: return Pack(0x44, 0x72, 0xC4);
                case MsoThemeColorIndex.msoThemeColorAccent2: return Pack(0xED, 0x7D, 0x31);
                case MsoThemeColorIndex.msoThemeColorAccent3: return Pack(0xA5, 0xA5, 0xA5);
                case MsoThemeColorIndex.msoThemeColorAccent4: return Pack(0xFF, 0xC0, 0x00);
                case MsoThemeColorIndex.msoThemeColorAccent5: return Pack(0x5B, 0x9B, 0xD5);
                case MsoThemeColorIndex.msoThemeColorAccent6: return Pack(0x70, 0xAD, 0x47);
                // Theme indices not listed, such as msoThemeColorBackground1 or the hyperlink
                // colours, give 0 (black) here; in PowerPoint msoThemeColorBackground1 resolves to
                // Light1, which is white in the default theme.
                default: return 0;
            }
        }

        internal static int Pack(int r, int g, int b) => r | (g << 8) | (b << 16);

        internal static System.Drawing.Color ToColor(int rgb, float transparency = 0) =>
            System.Drawing.Color.FromArgb((int)Math.Round(255 * (1 - Math.Max(0, Math.Min(1, transparency)))), rgb & 0xFF, (rgb >> 8) & 0xFF, (rgb >> 16) & 0xFF);
    }

    public partial class ColorFormat
    {
        private readonly Func<List<ColorData>> _targets;

        internal ColorFormat(Func<List<ColorData>> targets) { _targets = targets; }
        internal ColorFormat(ColorData single) : this(() => new List<ColorData> { single }) { }

        private ColorData First => _targets()[0];

        internal ColorData Snapshot() => First.Clone();

        public int RGB { get => First.RGB; set => _targets().ForEach(c => c.SetRgb(value)); }

        public MsoColorType Type => First.Theme != MsoThemeColorIndex.msoNotThemeColor || First.Scheme != PpColorSchemeIndex.ppNotSchemeColor
            ? MsoColorType.msoColorTypeScheme : MsoColorType.msoColorTypeRGB;

        public MsoThemeColorIndex ObjectThemeColor
        {
            get => First.Theme;
            set => _targets().ForEach(c => { c.Theme = value; c.RGB = ColorData.ThemeRgb(value); });
        }

        public PpColorSchemeIndex SchemeColor
        {
            get => First.Scheme;
            // Setting a scheme colour leaves RGB and ObjectThemeColor as they were in this stub,
            // while in PowerPoint the colour then takes the scheme's value.
            set => _targets().ForEach(c => c.Scheme = value);
        }

        public float Brightness { get => First.Brightness; set => _targets().ForEach(c => c.Brightness = value); }
        public float TintAndShade { get => First.TintAndShade; set => _targets().ForEach(c => c.TintAndShade = value); }
    }

    internal sealed class GradientStopData
    {
        public ColorData Color;
        public float Position, Transparency;
        public GradientStopData Clone() => new GradientStopData { Color = Color.Clone(), Position = Position, Transparency = Transparency };
    }

    internal sealed class FillData
    {
        public bool Visible = true;
        public MsoFillType Type = MsoFillType.msoFillSolid;
        public ColorData Fore = new ColorData(ColorData.Pack(0x44, 0x72, 0xC4));
        public ColorData Back = new ColorData(ColorData.Pack(255, 255, 255));
        public float Transparency;
        public MsoGradientStyle GradientStyle = MsoGradientStyle.msoGradientMixed;
        public int GradientVariant;
        public float GradientAngle, GradientDegree;
        public MsoGradientColorType GradientColorType = MsoGradientColorType.msoGradientColorMixed;
        public List<GradientStopData> Stops = new List<GradientStopData>();
        public string PictureFile;
        public byte[] PictureBytes;
        public MsoTextureType TextureType = MsoTextureType.msoTextureTypeMixed;
        public MsoPresetTexture PresetTexture = MsoPresetTexture.msoPresetTextureMixed;
        public bool TextureTile;
        public float TextureOffsetX, TextureOffsetY, TextureHorizontalScale = 1, TextureVerticalScale = 1;
        public MsoTextureAlignment TextureAlignment = MsoTextureAlignment.msoTextureTopLeft;
        public MsoPatternType Pattern = MsoPatternType.msoPatternMixed;
        public bool RotateWithObject = true;
        public List<PictureEffectData> Effects = new List<PictureEffectData>();

        public FillData Clone()
        {
            var f = (FillData)MemberwiseClone();
            f.Fore = Fore.Clone();
            f.Back = Back.Clone();
            f.Stops = Stops.Select(s => s.Color == Fore ? new GradientStopData { Color = f.Fore, Position = s.Position, Transparency = s.Transparency }
                : s.Color == Back ? new GradientStopData { Color = f.Back, Position = s.Position, Transparency = s.Transparency } : s.Clone()).ToList();
            f.Effects = Effects.Select(e => e.Clone()).ToList();
            return f;
        }
    }

    public partial class FillFormat
    {
        private readonly List<FillData> _targets;

        internal FillFormat(List<FillData> targets) { _targets = targets; }

        private FillData First => _targets[0];
        private void Each(Action<FillData> a) => _targets.ForEach(a);

        public MsoTriState Visible { get => First.Visible ? MsoTriState.msoTrue : MsoTriState.msoFalse; set => Each(f => f.Visible = value != MsoTriState.msoFalse); }
        public MsoFillType Type => First.Visible ? First.Type : MsoFillType.msoFillBackground;
        /// <summary>The fill's main colour; assigning another ColorFormat copies its colour.</summary>
        public ColorFormat ForeColor
        {
            get => new ColorFormat(() => _targets.Select(f => f.Fore).ToList());
            set => Each(f => f.Fore = value.Snapshot());
        }

        public ColorFormat BackColor
        {
            get => new ColorFormat(() => _targets.Select(f => f.Back).ToList());
            set => Each(f => f.Back = value.Snapshot());
        }

        public float Transparency { get => First.Transparency; set => Each(f => f.Transparency = value); }
        public MsoGradientStyle GradientStyle => First.Type == MsoFillType.msoFillGradient ? First.GradientStyle : MsoGradientStyle.msoGradientMixed;
        public int GradientVariant => First.GradientVariant;
        public float GradientDegree => First.GradientDegree;
        public MsoGradientColorType GradientColorType => First.GradientColorType;
        public float GradientAngle { get => First.GradientAngle; set => Each(f => f.GradientAngle = value); }
        public GradientStops GradientStops => First.Type == MsoFillType.msoFillGradient ? new GradientStops(First) : throw new COMException("此填充不是渐变填充。");
        public MsoTextureType TextureType => First.TextureType;
        public MsoPresetTexture PresetTexture => First.PresetTexture;
        public MsoTriState TextureTile { get => First.TextureTile ? MsoTriState.msoTrue : MsoTriState.msoFalse; set => Each(f => f.TextureTile = value != MsoTriState.msoFalse); }
        public float TextureOffsetX { get => First.TextureOffsetX; set => Each(f => f.TextureOffsetX = value); }
        public float TextureOffsetY { get => First.TextureOffsetY; set => Each(f => f.TextureOffsetY = value); }
        public float TextureHorizontalScale { get => First.TextureHorizontalScale; set => Each(f => f.TextureHorizontalScale = value); }
        public float TextureVerticalScale { get => First.TextureVerticalScale; set => Each(f => f.TextureVerticalScale = value); }
        public MsoTextureAlignment TextureAlignment { get => First.TextureAlignment; set => Each(f => f.TextureAlignment = value); }
        public MsoPatternType Pattern => First.Pattern;
        public MsoTriState RotateWithObject { get => First.RotateWithObject ? MsoTriState.msoTrue : MsoTriState.msoFalse; set => Each(f => f.RotateWithObject = value != MsoTriState.msoFalse); }
        public PictureEffects PictureEffects => new PictureEffects(First.Effects);

        public void Solid() => Each(f => { f.Visible = true; f.Type = MsoFillType.msoFillSolid; });

        public void Background() => Each(f => { f.Visible = false; f.Type = MsoFillType.msoFillBackground; });

        /// <summary>A gradient from ForeColor to BackColor (two stops).</summary>
        public void TwoColorGradient(MsoGradientStyle Style, int Variant) => Each(f =>
        {
            StartGradient(f, Style, Variant, MsoGradientColorType.msoGradientTwoColors);
            // The two stops are ForeColor and BackColor: setting either afterwards recolours its stop, as in PowerPoint.
            f.Stops.Add(new GradientStopData { Color = f.Fore, Position = 0 });
            f.Stops.Add(new GradientStopData { Color = f.Back, Position = 1 });
        });

        /// <summary>A gradient of ForeColor towards black or white by Degree (0 dark … 1 light).</summary>
        public void OneColorGradient(MsoGradientStyle Style, int Variant, float Degree) => Each(f =>
        {
            StartGradient(f, Style, Variant, MsoGradientColorType.msoGradientOneColor);
            f.GradientDegree = Degree;
            int towards = Degree >= 0.5f ? 255 : 0;
            float k = Math.Abs(Degree - 0.5f) * 2;
            int r = f.Fore.RGB & 0xFF, g = (f.Fore.RGB >> 8) & 0xFF, b = (f.Fore.RGB >> 16) & 0xFF;
            int mixed = ColorData.Pack((int)(r + (towards - r) * k), (int)(g + (towards - g) * k), (int)(b + (towards - b) * k));
            f.Stops.Add(new GradientStopData { Color = f.Fore.Clone(), Position = 0 });
            f.Stops.Add(new GradientStopData { Color = new ColorData(mixed), Position = 1 });
        });

        /// <summary>
        /// PresetGradientType is ignored, so the result is a two-colour gradient of ForeColor to
        /// BackColor rather than the colours of the named preset that PowerPoint applies.
        /// </summary>
        public void PresetGradient(MsoGradientStyle Style, int Variant, object PresetGradientType) => TwoColorGradient(Style, Variant);

        private static void StartGradient(FillData f, MsoGradientStyle style, int variant, MsoGradientColorType colorType)
        {
            f.Visible = true;
            f.Type = MsoFillType.msoFillGradient;
            f.GradientStyle = style;
            f.GradientVariant = variant;
            f.GradientColorType = colorType;
            f.GradientAngle = style == MsoGradientStyle.msoGradientHorizontal ? 90 : style == MsoGradientStyle.msoGradientDiagonalUp ? 315
                : style == MsoGradientStyle.msoGradientDiagonalDown ? 45 : 0;
            if (variant == 2 || variant == 4) f.GradientAngle = (f.GradientAngle + 180) % 360;
            f.Stops.Clear();
        }

        /// <summary>Fills with a picture file (kept by content, so the file may go away afterwards).</summary>
        public void UserPicture(string PictureFile) => Each(f =>
        {
            f.Visible = true;
            f.Type = MsoFillType.msoFillPicture;
            f.PictureFile = PictureFile;
            f.PictureBytes = System.IO.File.ReadAllBytes(PictureFile);
        });

        public void UserTextured(string TextureFile) => Each(f =>
        {
            f.Visible = true;
            f.Type = MsoFillType.msoFillTextured;
            f.TextureType = MsoTextureType.msoTextureUserDefined;
            f.PictureFile = TextureFile;
            f.PictureBytes = System.IO.File.ReadAllBytes(TextureFile);
            f.TextureTile = true;
        });

        public void PresetTextured(MsoPresetTexture PresetTexture) => Each(f =>
        {
            f.Visible = true;
            f.Type = MsoFillType.msoFillTextured;
            f.TextureType = MsoTextureType.msoTexturePreset;
            f.PresetTexture = PresetTexture;
            f.TextureTile = true;
        });

        public void Patterned(MsoPatternType Pattern) => Each(f =>
        {
            f.Visible = true;
            f.Type = MsoFillType.msoFillPatterned;
            f.Pattern = Pattern;
        });
    }

    internal sealed class LineData
    {
        public bool Visible = true;
        public ColorData Fore = new ColorData(ColorData.Pack(0x2F, 0x52, 0x8F));
        public ColorData Back = new ColorData(ColorData.Pack(255, 255, 255));
        public float Weight = 0.75f, Transparency;
        public MsoLineDashStyle DashStyle = MsoLineDashStyle.msoLineSolid;
        public MsoLineStyle Style = MsoLineStyle.msoLineSingle;
        public MsoArrowheadStyle BeginArrow = MsoArrowheadStyle.msoArrowheadNone, EndArrow = MsoArrowheadStyle.msoArrowheadNone;

        public LineData Clone()
        {
            var l = (LineData)MemberwiseClone();
            l.Fore = Fore.Clone();
            l.Back = Back.Clone();
            return l;
        }
    }

    public partial class LineFormat
    {
        private readonly List<LineData> _targets;

        internal LineFormat(List<LineData> targets) { _targets = targets; }

        private LineData First => _targets[0];
        private void Each(Action<LineData> a) => _targets.ForEach(a);

        public MsoTriState Visible { get => First.Visible ? MsoTriState.msoTrue : MsoTriState.msoFalse; set => Each(l => l.Visible = value != MsoTriState.msoFalse); }
        public ColorFormat ForeColor => new ColorFormat(() => _targets.Select(l => l.Fore).ToList());
        public ColorFormat BackColor => new ColorFormat(() => _targets.Select(l => l.Back).ToList());
        public float Weight { get => First.Weight; set => Each(l => l.Weight = value); }
        public float Transparency { get => First.Transparency; set => Each(l => l.Transparency = value); }
        public MsoLineDashStyle DashStyle { get => First.DashStyle; set => Each(l => l.DashStyle = value); }
        public MsoLineStyle Style { get => First.Style; set => Each(l => l.Style = value); }
        public MsoArrowheadStyle BeginArrowheadStyle { get => First.BeginArrow; set => Each(l => l.BeginArrow = value); }
        public MsoArrowheadStyle EndArrowheadStyle { get => First.EndArrow; set => Each(l => l.EndArrow = value); }
    }

    internal sealed class ShadowData
    {
        public bool Visible;
        public ColorData Fore = new ColorData(0);
        public float OffsetX = 2, OffsetY = 2, Blur = 4, Size = 100, Transparency = 0.6f;
        public MsoShadowType Type = MsoShadowType.msoShadowMixed;
        public MsoShadowStyle Style = MsoShadowStyle.msoShadowStyleOuterShadow;

        public ShadowData Clone()
        {
            var s = (ShadowData)MemberwiseClone();
            s.Fore = Fore.Clone();
            return s;
        }
    }

    public partial class ShadowFormat
    {
        private readonly List<ShadowData> _targets;

        internal ShadowFormat(List<ShadowData> targets) { _targets = targets; }

        private ShadowData First => _targets[0];
        private void Each(Action<ShadowData> a) => _targets.ForEach(a);

        public MsoTriState Visible { get => First.Visible ? MsoTriState.msoTrue : MsoTriState.msoFalse; set => Each(s => s.Visible = value != MsoTriState.msoFalse); }
        public ColorFormat ForeColor => new ColorFormat(() => _targets.Select(s => s.Fore).ToList());
        public float OffsetX { get => First.OffsetX; set => Each(s => s.OffsetX = value); }
        public float OffsetY { get => First.OffsetY; set => Each(s => s.OffsetY = value); }
        public float Blur { get => First.Blur; set => Each(s => s.Blur = value); }
        public float Size { get => First.Size; set => Each(s => s.Size = value); }
        public float Transparency { get => First.Transparency; set => Each(s => s.Transparency = value); }
        public MsoShadowStyle Style { get => First.Style; set => Each(s => s.Style = value); }

        public MsoShadowType Type
        {
            get => First.Type;
            set => Each(s => { s.Type = value; s.Visible = true; });
        }
    }

    internal sealed class ThreeDData
    {
        public bool Visible;
        public float RotationX, RotationY, RotationZ, Depth, Z, ContourWidth, FieldOfView = 45, LightAngle = 20;
        public float BevelTopInset = 6, BevelTopDepth = 6, BevelBottomInset = 6, BevelBottomDepth = 6;
        public MsoBevelType BevelTopType = MsoBevelType.msoBevelNone, BevelBottomType = MsoBevelType.msoBevelNone;
        public ColorData ExtrusionColor = new ColorData(0), ContourColor = new ColorData(0);
        public MsoExtrusionColorType ExtrusionColorType = MsoExtrusionColorType.msoExtrusionColorAutomatic;
        public MsoPresetMaterial PresetMaterial = MsoPresetMaterial.msoMaterialWarmMatte;
        public MsoLightRigType PresetLighting = MsoLightRigType.msoLightRigThreePoint;
        public MsoPresetCamera PresetCamera = MsoPresetCamera.msoCameraOrthographicFront;
        public bool Perspective;

        public ThreeDData Clone()
        {
            var t = (ThreeDData)MemberwiseClone();
            t.ExtrusionColor = ExtrusionColor.Clone();
            t.ContourColor = ContourColor.Clone();
            return t;
        }
    }

    /// <summary>3-D rotation, depth, bevels, material and camera (kept, not drawn).</summary>
    public partial class ThreeDFormat
    {
        private readonly List<ThreeDData> _targets;

        internal ThreeDFormat(List<ThreeDData> targets) { _targets = targets; }

        private ThreeDData First => _targets[0];

        private void Each(Action<ThreeDData> a) => _targets.ForEach(t => { a(t); t.Visible = true; });

        public MsoTriState Visible { get => First.Visible ? MsoTriState.msoTrue : MsoTriState.msoFalse; set => _targets.ForEach(t => t.Visible = value != MsoTriState.msoFalse); }
        public float RotationX { get => First.RotationX; set => Each(t => t.RotationX = Wrap(value)); }
        public float RotationY { get => First.RotationY; set => Each(t => t.RotationY = Wrap(value)); }
        public float RotationZ { get => First.RotationZ; set => Each(t => t.RotationZ = Wrap(value)); }
        public float Depth { get => First.Depth; set => Each(t => t.Depth = value); }
        public float Z { get => First.Z; set => Each(t => t.Z = value); }
        public float ContourWidth { get => First.ContourWidth; set => Each(t => t.ContourWidth = value); }
        public ColorFormat ContourColor => new ColorFormat(() => _targets.Select(t => t.ContourColor).ToList());
        public ColorFormat ExtrusionColor => new ColorFormat(() => _targets.Select(t => t.ExtrusionColor).ToList());
        public MsoExtrusionColorType ExtrusionColorType { get => First.ExtrusionColorType; set => Each(t => t.ExtrusionColorType = value); }
        public float FieldOfView { get => First.FieldOfView; set => Each(t => t.FieldOfView = value); }
        public float LightAngle { get => First.LightAngle; set => Each(t => t.LightAngle = value); }
        public MsoBevelType BevelTopType { get => First.BevelTopType; set => Each(t => t.BevelTopType = value); }
        public float BevelTopInset { get => First.BevelTopInset; set => Each(t => t.BevelTopInset = value); }
        public float BevelTopDepth { get => First.BevelTopDepth; set => Each(t => t.BevelTopDepth = value); }
        public MsoBevelType BevelBottomType { get => First.BevelBottomType; set => Each(t => t.BevelBottomType = value); }
        public float BevelBottomInset { get => First.BevelBottomInset; set => Each(t => t.BevelBottomInset = value); }
        public float BevelBottomDepth { get => First.BevelBottomDepth; set => Each(t => t.BevelBottomDepth = value); }
        public MsoPresetMaterial PresetMaterial { get => First.PresetMaterial; set => Each(t => t.PresetMaterial = value); }
        public MsoLightRigType PresetLighting { get => First.PresetLighting; set => Each(t => t.PresetLighting = value); }
        public MsoPresetCamera PresetCamera => First.PresetCamera;
        public MsoTriState Perspective { get => First.Perspective ? MsoTriState.msoTrue : MsoTriState.msoFalse; set => Each(t => t.Perspective = value != MsoTriState.msoFalse); }

        public void SetPresetCamera(MsoPresetCamera PresetCamera) => Each(t => t.PresetCamera = PresetCamera);
        public void IncrementRotationX(float Increment) => Each(t => t.RotationX = Wrap(t.RotationX + Increment));
        public void IncrementRotationY(float Increment) => Each(t => t.RotationY = Wrap(t.RotationY + Increment));
        public void IncrementRotationZ(float Increment) => Each(t => t.RotationZ = Wrap(t.RotationZ + Increment));
        public void ResetRotation() => Each(t => { t.RotationX = 0; t.RotationY = 0; t.RotationZ = 0; });

        private static float Wrap(float degrees) => ((degrees % 360) + 360) % 360;
    }

    /// <summary>Crop of a picture: the picture's own size and offset inside the shape's frame.</summary>
    public partial class Crop
    {
        private readonly Shape _shape;

        internal Crop(Shape shape) { _shape = shape; }

        private PictureData P => _shape.Picture;

        public float PictureWidth { get => P.CropPictureWidth ?? _shape.Width; set => P.CropPictureWidth = value; }
        public float PictureHeight { get => P.CropPictureHeight ?? _shape.Height; set => P.CropPictureHeight = value; }
        public float PictureOffsetX { get => P.CropOffsetX; set => P.CropOffsetX = value; }
        public float PictureOffsetY { get => P.CropOffsetY; set => P.CropOffsetY = value; }
        public float ShapeWidth { get => _shape.Width; set => _shape.Width = value; }
        public float ShapeHeight { get => _shape.Height; set => _shape.Height = value; }
        public float ShapeLeft { get => _shape.Left; set => _shape.Left = value; }
        public float ShapeTop { get => _shape.Top; set => _shape.Top = value; }
    }

    internal sealed class PictureData
    {
        public float CropLeft, CropTop, CropRight, CropBottom, Brightness = 0.5f, Contrast = 0.5f;
        public float? CropPictureWidth, CropPictureHeight;
        public float CropOffsetX, CropOffsetY;
        public MsoPictureColorType ColorType = MsoPictureColorType.msoPictureAutomatic;
        public bool TransparentBackground;
        public int TransparencyColor;

        public PictureData Clone() => (PictureData)MemberwiseClone();
    }

    public partial class PictureFormat
    {
        private readonly Shape _shape;

        internal PictureFormat(Shape shape) { _shape = shape; }

        private PictureData P => _shape.Picture;

        public float CropLeft { get => P.CropLeft; set => P.CropLeft = value; }
        public float CropTop { get => P.CropTop; set => P.CropTop = value; }
        public float CropRight { get => P.CropRight; set => P.CropRight = value; }
        public float CropBottom { get => P.CropBottom; set => P.CropBottom = value; }
        public float Brightness { get => P.Brightness; set => P.Brightness = value; }
        public float Contrast { get => P.Contrast; set => P.Contrast = value; }
        public MsoPictureColorType ColorType { get => P.ColorType; set => P.ColorType = value; }
        public MsoTriState TransparentBackground { get => P.TransparentBackground ? MsoTriState.msoTrue : MsoTriState.msoFalse; set => P.TransparentBackground = value != MsoTriState.msoFalse; }
        public int TransparencyColor { get => P.TransparencyColor; set => P.TransparencyColor = value; }
        public Crop Crop => new Crop(_shape);

        public void IncrementBrightness(float Increment) => P.Brightness = Math.Max(0, Math.Min(1, P.Brightness + Increment));
        public void IncrementContrast(float Increment) => P.Contrast = Math.Max(0, Math.Min(1, P.Contrast + Increment));
    }

    internal sealed class NodeData
    {
        public float X, Y;
        public MsoSegmentType Segment = MsoSegmentType.msoSegmentLine;
        public MsoEditingType Editing = MsoEditingType.msoEditingCorner;
    }

    /// <summary>The vertices of a freeform; an autoshape becomes a freeform of its outline when a node is inserted.</summary>
    public partial class ShapeNodes : IEnumerable
    {
        private readonly Shape _shape;

        internal ShapeNodes(Shape shape) { _shape = shape; }

        private List<NodeData> Nodes => _shape.NodeList;

        public int Count => Nodes.Count;

        [IndexerName("_Default")]
        public ShapeNode this[int Index] => Item(Index);

        public ShapeNode Item(int Index)
        {
            if (Index < 1 || Index > Nodes.Count) throw new COMException("节点索引超出范围: " + Index);
            return new ShapeNode(Nodes[Index - 1]);
        }

        /// <summary>Inserts a node after node Index (X1/Y1 is its position; the other control points are kept only for curves).</summary>
        public void Insert(int Index, MsoSegmentType SegmentType, MsoEditingType EditingType, float X1, float Y1, float X2 = 0, float Y2 = 0, float X3 = 0, float Y3 = 0)
        {
            _shape.ConvertToFreeform();
            var node = new NodeData { X = X1, Y = Y1, Segment = SegmentType, Editing = EditingType };
            // For a curve with corner editing only the end point X3/Y3 is kept as the node, and
            // the control points X1/Y1 and X2/Y2 are dropped, whereas PowerPoint keeps them as the
            // curve's control points.
            if (SegmentType == MsoSegmentType.msoSegmentCurve && EditingType == MsoEditingType.msoEditingCorner) { node.X = X3; node.Y = Y3; }
            Nodes.Insert(Math.Max(0, Math.Min(Index, Nodes.Count)), node);
            _shape.FitToNodes();
        }

        public void Delete(int Index)
        {
            _shape.ConvertToFreeform();
            if (Index < 1 || Index > Nodes.Count) throw new COMException("节点索引超出范围: " + Index);
            Nodes.RemoveAt(Index - 1);
            _shape.FitToNodes();
        }

        public void SetPosition(int Index, float X1, float Y1)
        {
            _shape.ConvertToFreeform();
            Nodes[Index - 1].X = X1;
            Nodes[Index - 1].Y = Y1;
            _shape.FitToNodes();
        }

        public void SetSegmentType(int Index, MsoSegmentType SegmentType)
        {
            _shape.ConvertToFreeform();
            Nodes[Index - 1].Segment = SegmentType;
        }

        public void SetEditingType(int Index, MsoEditingType EditingType)
        {
            _shape.ConvertToFreeform();
            Nodes[Index - 1].Editing = EditingType;
        }

        public IEnumerator GetEnumerator() => Nodes.Select(n => new ShapeNode(n)).ToList().GetEnumerator();
    }

    public partial class ShapeNode
    {
        private readonly NodeData _node;

        internal ShapeNode(NodeData node) { _node = node; }

        /// <summary>The node's position as PowerPoint gives it: a 1-based array [1, 1] = x, [1, 2] = y.</summary>
        public dynamic Points
        {
            get
            {
                var points = (float[,])Array.CreateInstance(typeof(float), new[] { 1, 2 }, new[] { 1, 1 });
                points[1, 1] = _node.X;
                points[1, 2] = _node.Y;
                return points;
            }
        }

        public MsoSegmentType SegmentType => _node.Segment;
        public MsoEditingType EditingType => _node.Editing;
    }

    public partial class Adjustments
    {
        private readonly List<float> _values;

        internal Adjustments(List<float> values) { _values = values; }

        public int Count => _values.Count;

        [IndexerName("_Default")]
        public float this[int Index]
        {
            // Reading an index out of range gives 0, and writing one grows the list with zeros,
            // where PowerPoint raises an error for an index beyond the shape's adjustment count.
            get => Index >= 1 && Index <= _values.Count ? _values[Index - 1] : 0;
            set
            {
                while (_values.Count < Index) _values.Add(0);
                _values[Index - 1] = value;
            }
        }

        public float get_Item(int Index) => this[Index];
        public void set_Item(int Index, float Value) => this[Index] = Value;
    }

    /// <summary>Name/value tags of a shape, slide or presentation (names are kept upper-case, as PowerPoint does).</summary>
    public partial class Tags
    {
        internal readonly List<KeyValuePair<string, string>> List = new List<KeyValuePair<string, string>>();

        public int Count => List.Count;

        public void Add(string Name, string Value)
        {
            Delete(Name);
            List.Add(new KeyValuePair<string, string>(Name.ToUpperInvariant(), Value ?? ""));
        }

        public void Delete(string Name) => List.RemoveAll(kv => string.Equals(kv.Key, Name, StringComparison.OrdinalIgnoreCase));

        [IndexerName("_Default")]
        public string this[string Name] => Item(Name);

        public string Item(string Name) => List.FirstOrDefault(kv => string.Equals(kv.Key, Name, StringComparison.OrdinalIgnoreCase)).Value ?? "";

        /// <summary>
        /// An index out of range throws ArgumentOutOfRangeException from the list here, not the
        /// COMException PowerPoint raises.
        /// </summary>
        public string Name(int Index) => List[Index - 1].Key;
        public string Value(int Index) => List[Index - 1].Value;

        internal void CopyFrom(Tags other)
        {
            List.Clear();
            List.AddRange(other.List);
        }
    }

    public partial class ActionSettings
    {
        private readonly Dictionary<PpMouseActivation, ActionSetting> _settings = new Dictionary<PpMouseActivation, ActionSetting>();

        [IndexerName("_Default")]
        public ActionSetting this[PpMouseActivation Index] => Item(Index);

        public ActionSetting Item(PpMouseActivation Index)
        {
            if (!_settings.TryGetValue(Index, out ActionSetting s)) _settings[Index] = s = new ActionSetting();
            return s;
        }

        public int Count => 2;
    }

    public partial class ActionSetting
    {
        public PpActionType Action { get; set; } = PpActionType.ppActionNone;
        public string Run { get; set; } = "";
        public Hyperlink Hyperlink { get; } = new Hyperlink();
    }

    public partial class Hyperlink
    {
        public string Address { get; set; } = "";
        public string SubAddress { get; set; } = "";
        public string ScreenTip { get; set; } = "";
        public string TextToDisplay { get; set; } = "";

        public void Delete()
        {
            Address = "";
            SubAddress = "";
        }
    }
}
