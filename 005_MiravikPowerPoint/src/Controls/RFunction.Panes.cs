/*
 * Registers ribbon handlers, each of which opens a side pane. Each handler passes ShowPane a pane
 * title, a lambda that builds the pane's control, and an identifier string equal to the handler's
 * own name.
 */
using Miravik.Model;
using Miravik.PowerPoint.Component;

namespace Miravik.PowerPoint.Controls
{
    public static partial class RFunction
    {
        /// <summary>渐变遮罩（侧栏）</summary>
        public static void ShowGradientOverlay()
        {
            // The lambda defers construction: GradientOverlaySidebar's control is built only when
            // ShowPane invokes the factory, not when this handler starts.
            ShowPane("渐变遮罩", () => GradientOverlaySidebar.ShowGradientOverlay(), "ShowGradientOverlay");
        }

        /// <summary>统一字体（侧栏）</summary>
        public static void ShowFontUnifyForm()
        {
            // The title shown to the user and the identifier are separate. The identifier repeats
            // the method name, as in every handler here, so a rename needs both changed to keep
            // them matching.
            ShowPane("统一字体", () => TextStyleLibrarySidebar.ShowFontUnifyForm(), "ShowFontUnifyForm");
        }

        /// <summary>幻灯片模板（侧栏）</summary>
        public static void ShowSlideTemplate()
        {
            ShowPane("幻灯片模板", () => SlideTemplatePanel.ShowSlideTemplate(), "ShowSlideTemplate");
        }

        /// <summary>图表构建器（侧栏）</summary>
        public static void ShowChartBuilder()
        {
            ShowPane("图表构建器", () => ChartBuilderPanel.ShowChartBuilder(), "ShowChartBuilder");
        }

        /// <summary>代码库（侧栏）</summary>
        public static void ShowVBALib()
        {
            // The only handler in this partial that passes a size, Full. Every other call here
            // uses ShowPane's default for that parameter.
            ShowPane("代码库", () => PowerPointWebPageHelper.VBAUserControl(), "ShowVBALib", TaskPaneSizeType.Full);
        }

        /// <summary>每页幻灯片导出（侧栏）</summary>
        public static void ShowExportSlides()
        {
            ShowPane("每页幻灯片导出", () => ExportSlide.ShowExportSlides(), "ShowExportSlides");
        }

        /// <summary>幻灯片合并（侧栏）</summary>
        public static void ShowMergeSlides()
        {
            ShowPane("幻灯片合并", () => MergeSlide.ShowMergeSlides(), "ShowMergeSlides");
        }

        /// <summary>批量管理（侧栏）</summary>
        public static void ShowElementManage()
        {
            ShowPane("批量管理", () => ElementManage.ShowElementManage(), "ShowElementManage");
        }

        /// <summary>文本拆分（侧栏）</summary>
        public static void ShowSplitOrMergeText()
        {
            // Several panes come from the shared PowerPointWebPageHelper rather than a class of
            // their own: the code library, text split, colour, punctuation and line split.
            ShowPane("文本拆分", () => PowerPointWebPageHelper.ShowSplitOrMergeText(), "ShowSplitOrMergeText");
        }

        /// <summary>一键修改颜色信息（侧栏）</summary>
        public static void ShowFontColor()
        {
            ShowPane("一键修改颜色信息", () => PowerPointWebPageHelper.ShowFontColor(), "ShowFontColor");
        }

        /// <summary>标点调整（侧栏）</summary>
        public static void ShowTextAdjust()
        {
            ShowPane("标点调整", () => PowerPointWebPageHelper.ShowTextAdjust(), "ShowTextAdjust");
        }

        /// <summary>绘图工具（侧栏）</summary>
        public static void ShowInsertShape()
        {
            ShowPane("绘图工具", () => InsertShape.ShowInsertShape(), "ShowInsertShape");
        }

        /// <summary>对齐方式（侧栏）</summary>
        public static void ShowAlignmentMethod()
        {
            ShowPane("对齐方式", () => ShapeAlignment.ShowAlignmentMethod(), "ShowAlignmentMethod");
        }

        /// <summary>顶点工具（侧栏）</summary>
        public static void ShowVertexTools()
        {
            ShowPane("顶点工具", () => VertexTools.ShowVertexTools(), "ShowVertexTools");
        }

        /// <summary>特殊选择（侧栏）</summary>
        public static void ShowSpecialSelect()
        {
            ShowPane("特殊选择", () => SpecialSelect.ShowSpecialSelect(), "ShowSpecialSelect");
        }

        /// <summary>批量导出图片（侧栏）</summary>
        public static void ShowExportPictures()
        {
            ShowPane("批量导出图片", () => ExportPicture.ShowExportPictures(), "ShowExportPictures");
        }

        /// <summary>图片通用处理（侧栏）</summary>
        public static void ShowPicturesSFX()
        {
            ShowPane("图片通用处理", () => PicturesSFX.ShowPicturesSFX(), "ShowPicturesSFX");
        }

        /// <summary>图片混合（侧栏）</summary>
        public static void ShowPictureMix()
        {
            // The handler is named for mixing, but its factory lives in PictureMerge.
            ShowPane("图片混合", () => PictureMerge.ShowPictureMix(), "ShowPictureMix");
        }

        /// <summary>图片翻转（侧栏）</summary>
        public static void ShowTurnPictures()
        {
            // PictureManager supplies three panes: flip here, picture assist and GIF processing
            // below.
            ShowPane("图片翻转", () => PictureManager.ShowTurnPictures(), "ShowTurnPictures");
        }

        /// <summary>图片裁剪（侧栏）</summary>
        public static void ShowImageCrop()
        {
            ShowPane("图片裁剪", () => ImageCropSidebar.ShowImageCrop(), "ShowImageCrop");
        }

        /// <summary>图片辅助（侧栏）</summary>
        public static void ShowPictureAssist()
        {
            ShowPane("图片辅助", () => PictureManager.ShowPictureAssist(), "ShowPictureAssist");
        }

        /// <summary>GIF处理（侧栏）</summary>
        public static void ShowGIFProcessing()
        {
            ShowPane("GIF处理", () => PictureManager.ShowGIFProcessing(), "ShowGIFProcessing");
        }

        /// <summary>旋转（侧栏）</summary>
        public static void ShowRotationRelated()
        {
            ShowPane("旋转", () => ShapeRotation.ShowRotationRelated(), "ShowRotationRelated");
        }

        /// <summary>内容粘贴（侧栏）</summary>
        public static void ShowContentPaste()
        {
            ShowPane("内容粘贴", () => ContentPaste.ShowContentPaste(), "ShowContentPaste");
        }

        /// <summary>按元素尺寸（侧栏）</summary>
        public static void ShowAccordingToSize()
        {
            // The factory comes from ProgressiveSize, whose name differs from the handler's.
            ShowPane("按元素尺寸", () => ProgressiveSize.ShowAccordingToSize(), "ShowAccordingToSize");
        }

        /// <summary>超级篇幅复制（侧栏）</summary>
        public static void ShowDiverseCopy()
        {
            ShowPane("超级篇幅复制", () => DiverseCopy.ShowDiverseCopy(), "ShowDiverseCopy");
        }

        /// <summary>批量删除（侧栏）</summary>
        public static void ShowDeleteBatches()
        {
            // The factory class name is used exactly as written, BatcheDelete.
            ShowPane("批量删除", () => BatcheDelete.ShowDeleteBatches(), "ShowDeleteBatches");
        }

        /// <summary>备注手抄（侧栏）</summary>
        public static void ShowRemarksHand()
        {
            ShowPane("备注手抄", () => Remarks.ShowRemarksHand(), "ShowRemarksHand");
        }

        /// <summary>3D复制（侧栏）</summary>
        public static void Show3DCopy()
        {
            // The three 3D handlers each use their own class: ThreeDCopy, ThreeDBrush and
            // ThreeDHelper.
            ShowPane("3D复制", () => ThreeDCopy.Show3DCopy(), "Show3DCopy");
        }

        /// <summary>3D刷（侧栏）</summary>
        public static void Show3DBrush()
        {
            ShowPane("3D刷", () => ThreeDBrush.Show3DBrush(), "Show3DBrush");
        }

        /// <summary>3D帮助（侧栏）</summary>
        public static void Show3DHelp()
        {
            ShowPane("3D帮助", () => ThreeDHelper.Show3DHelp(), "Show3DHelp");
        }

        /// <summary>录音（侧栏）</summary>
        public static void ShowAudioRecorder()
        {
            // The audio panes (recording, cutting and format conversion) each come from their own
            // class.
            ShowPane("录音", () => AudioRecorder.ShowAudioRecorder(), "ShowAudioRecorder");
        }

        /// <summary>音频裁剪（侧栏）</summary>
        public static void ShowAudioSplit()
        {
            ShowPane("音频裁剪", () => AudioSplit.ShowAudioSplit(), "ShowAudioSplit");
        }

        /// <summary>格式转换（侧栏）</summary>
        public static void ShowAudioConvert()
        {
            ShowPane("格式转换", () => AudioConvert.ShowAudioConvert(), "ShowAudioConvert");
        }

        /// <summary>配色模板（侧栏）</summary>
        public static void ShowMatchColors()
        {
            // The colour panes use three classes: ShapeColorManager here, then ShapeColorAperture
            // and ShaperColorTransfer.
            ShowPane("配色模板", () => ShapeColorManager.ShowMatchColors(), "ShowMatchColors");
        }

        /// <summary>颜色取样器（侧栏）</summary>
        public static void ShowColorAperture()
        {
            ShowPane("颜色取样器", () => ShapeColorAperture.ShowColorAperture(), "ShowColorAperture");
        }

        /// <summary>颜色转移器（侧栏）</summary>
        public static void ShowColorTransfer()
        {
            ShowPane("颜色转移器", () => ShaperColorTransfer.ShowColorTransfer(), "ShowColorTransfer");
        }

        /// <summary>设计模板（侧栏）</summary>
        public static void ShowDesignTemplate()
        {
            ShowPane("设计模板", () => DesignTemplatePanel.ShowDesignTemplate(), "ShowDesignTemplate");
        }

        /// <summary>线段拆分（侧栏）</summary>
        public static void ShowSplitLines()
        {
            ShowPane("线段拆分", () => PowerPointWebPageHelper.ShowSplitLines(), "ShowSplitLines");
        }

        /// <summary>动画预设（侧栏）</summary>
        public static void ShowMotionPresets()
        {
            // The two animation panes come from MotionPresets and CombineMotion.
            ShowPane("动画预设", () => MotionPresets.ShowMotionPresets(), "ShowMotionPresets");
        }

        /// <summary>组合动画（侧栏）</summary>
        public static void ShowCombineMotion()
        {
            ShowPane("组合动画", () => CombineMotion.ShowCombineMotion(), "ShowCombineMotion");
        }

        /// <summary>表格美化（侧栏）</summary>
        public static void ShowBeautification()
        {
            // The table beautification pane comes from OneClickBeautification. Its settings pane
            // has its own handler, ShowBeautifulTableSettings, in the other partial.
            ShowPane("表格美化", () => OneClickBeautification.GetOneClickBeautification(), "ShowBeautification");
        }
    }
}
