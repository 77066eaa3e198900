/*
 * Exposes the official-document features as static RFunction entry points, each a one-line wrapper
 * that hands a call on a ChineseGovDocs or Component class (page setup, headers and footers,
 * fonts, title styles, document components, shapes, seals, export, security, utility) to Run or
 * RunAsync. Every wrapper passes three things: an error code equal to its own method name, a
 * Chinese module name, and the delegate to execute. Methods returning Task go through RunAsync and
 * return its Task so the caller can await the work, while the void methods go through Run. Nothing
 * here keeps state, and all document work happens inside the called managers.
 */
using Miravik.Word.Component;
using Miravik.Word.Controls.ChineseGovDocs;
using System.Threading.Tasks;

namespace Miravik.Word.Controls
{
    /// <summary>
    /// 公文范式：页面与页码、字体样式、公文组件、图形、印章、导出与密码（Controls/ChineseGovDocs）。
    /// </summary>
    public static partial class RFunction
    {
        #region 页面与页码

        /// <summary>公文页面设置</summary>
        public static void ShowOfficialPageSetup()
        {
            // This entry point returns void, so it goes through Run and the caller gets no Task to
            // await; ShowFontConversion, ShowTitleStyleSelector, HighlightNumbers and
            // RestrictEditing follow the same pattern.
            Run("ShowOfficialPageSetup", "公文页面设置", PageSetupManager.ShowOfficialPageSetup);
        }

        /// <summary>插入横页</summary>
        public static Task InsertHorizontalPage()
        {
            // The Task from RunAsync is returned unchanged, so a handler that awaits
            // InsertHorizontalPage waits on whatever RunAsync does with
            // PageSetupManager.InsertHorizontalPage.
            return RunAsync("InsertHorizontalPage", "插入横页", PageSetupManager.InsertHorizontalPage);
        }

        /// <summary>插入装订线</summary>
        public static Task InsertBindingLine()
        {
            // The binding line is a separate PageSetupManager call; nothing here links it to the
            // horizontal page or page setup commands, so they may run in any order.
            return RunAsync("InsertBindingLine", "插入装订线", PageSetupManager.InsertBindingLine);
        }

        /// <summary>居中页码</summary>
        public static Task InsertPageNumberCenter()
        {
            // The four page-number wrappers differ only in the HeaderFooterManager method they
            // pass; placement of the number is decided there, not here.
            return RunAsync("InsertPageNumberCenter", "居中页码", HeaderFooterManager.InsertPageNumberCenter);
        }

        /// <summary>右侧页码</summary>
        public static Task InsertPageNumberRight()
        {
            return RunAsync("InsertPageNumberRight", "右侧页码", HeaderFooterManager.InsertPageNumberRight);
        }

        /// <summary>外侧页码（奇数页居右、偶数页居左）</summary>
        public static Task InsertPageNumberOutside()
        {
            return RunAsync("InsertPageNumberOutside", "外侧页码", HeaderFooterManager.InsertPageNumberOutside);
        }

        /// <summary>光标处插入页码</summary>
        public static Task InsertPageNumberAtCursor()
        {
            // Unlike the three fixed placements above, this variant is named for the cursor
            // position, so where it inserts depends on the selection state when
            // HeaderFooterManager runs.
            return RunAsync("InsertPageNumberAtCursor", "光标处插入页码", HeaderFooterManager.InsertPageNumberAtCursor);
        }

        /// <summary>清除页眉下边框</summary>
        public static Task RemoveHeaderBottomBorder()
        {
            // The call is wrapped in a lambda, unlike most wrappers here; RunAsync receives the
            // lambda, so replacing it with a method group compiles only if
            // RemoveHeaderBottomBorder's signature matches RunAsync's delegate type exactly. The
            // same applies to the other lambda-wrapped calls in this file.
            return RunAsync("RemoveHeaderBottomBorder", "清除页眉下边框", () => HeaderFooterManager.RemoveHeaderBottomBorder());
        }

        #endregion

        #region 字体与样式

        /// <summary>黑体三号</summary>
        public static Task QuickSetHeiTiSize3()
        {
            // Each quick-set wrapper maps to one fixed font and size pairing inside FontManager;
            // the wrapper itself passes no font name or size.
            return RunAsync("QuickSetHeiTiSize3", "黑体三号", FontManager.QuickSetHeiTiSize3);
        }

        /// <summary>楷体三号</summary>
        public static Task QuickSetKaiTiSize3()
        {
            return RunAsync("QuickSetKaiTiSize3", "楷体三号", FontManager.QuickSetKaiTiSize3);
        }

        /// <summary>仿宋四号</summary>
        public static Task QuickSetFangSongSize4()
        {
            return RunAsync("QuickSetFangSongSize4", "仿宋四号", FontManager.QuickSetFangSongSize4);
        }

        /// <summary>正文样式</summary>
        public static Task SetBodyTextStyle()
        {
            // Lambda-wrapped, like RemoveHeaderBottomBorder, so the delegate shape RunAsync sees
            // does not depend on SetBodyTextStyle's parameters.
            return RunAsync("SetBodyTextStyle", "正文样式", () => FontManager.SetBodyTextStyle());
        }

        /// <summary>字体转换</summary>
        public static void ShowFontConversion()
        {
            Run("ShowFontConversion", "字体转换", FontManager.ShowFontConversion);
        }

        /// <summary>创建公文样式</summary>
        public static Task CreateOfficialStyles()
        {
            // Creating and rebuilding official styles are separate FontManager calls: this one is
            // lambda-wrapped while RebuildOfficialStyles is passed as a method group, so the two
            // targets may differ in signature.
            return RunAsync("CreateOfficialStyles", "创建公文样式", () => FontManager.CreateOfficialStyles());
        }

        /// <summary>重建公文样式</summary>
        public static Task RebuildOfficialStyles()
        {
            return RunAsync("RebuildOfficialStyles", "重建公文样式", FontManager.RebuildOfficialStyles);
        }

        /// <summary>标题样式</summary>
        public static void ShowTitleStyleSelector()
        {
            Run("ShowTitleStyleSelector", "标题样式", TitleStyleManager.ShowTitleStyleSelector);
        }

        /// <summary>着重号</summary>
        public static Task ToggleEmphasisMark()
        {
            // ToggleEmphasisMark and ToggleHiddenText pass no on or off state, so whether the mark
            // is added or removed is decided inside TitleStyleManager.
            return RunAsync("ToggleEmphasisMark", "着重号", TitleStyleManager.ToggleEmphasisMark);
        }

        /// <summary>隐藏文字</summary>
        public static Task ToggleHiddenText()
        {
            return RunAsync("ToggleHiddenText", "隐藏文字", TitleStyleManager.ToggleHiddenText);
        }

        /// <summary>数字高亮</summary>
        public static void HighlightNumbers()
        {
            // HighlightNumbers runs synchronously through Run and its method is on
            // NumberHighlighter, not on the FontManager or TitleStyleManager used by the
            // surrounding wrappers.
            Run("HighlightNumbers", "数字高亮", NumberHighlighter.HighlightNumbers);
        }

        #endregion

        #region 公文组件

        /// <summary>单行发文机关</summary>
        public static Task InsertSingleIssuer()
        {
            // The issuer, separator, letter-line, date and edition-mark wrappers all pass
            // DocumentComponentManager methods as method groups; where and how each component is
            // placed is decided there.
            return RunAsync("InsertSingleIssuer", "单行发文机关", DocumentComponentManager.InsertSingleIssuer);
        }

        /// <summary>联合发文机关</summary>
        public static Task InsertJointIssuer()
        {
            return RunAsync("InsertJointIssuer", "联合发文机关", DocumentComponentManager.InsertJointIssuer);
        }

        /// <summary>分隔线</summary>
        public static Task InsertSeparatorLine()
        {
            return RunAsync("InsertSeparatorLine", "分隔线", DocumentComponentManager.InsertSeparatorLine);
        }

        /// <summary>信函上线</summary>
        public static Task InsertLetterLineTop()
        {
            // Top and bottom letter lines are two independent calls; nothing in this file requires
            // the top line to be inserted before the bottom one.
            return RunAsync("InsertLetterLineTop", "信函上线", DocumentComponentManager.InsertLetterLineTop);
        }

        /// <summary>信函下线</summary>
        public static Task InsertLetterLineBottom()
        {
            return RunAsync("InsertLetterLineBottom", "信函下线", DocumentComponentManager.InsertLetterLineBottom);
        }

        /// <summary>成文日期</summary>
        public static Task InsertDate()
        {
            return RunAsync("InsertDate", "成文日期", DocumentComponentManager.InsertDate);
        }

        /// <summary>单线版记</summary>
        public static Task InsertSingleLineEditionMark()
        {
            // Single-line and double-line edition marks are separate methods on
            // DocumentComponentManager; the wrapper carries no line count.
            return RunAsync("InsertSingleLineEditionMark", "单线版记", DocumentComponentManager.InsertSingleLineEditionMark);
        }

        /// <summary>双线版记</summary>
        public static Task InsertDoubleLineEditionMark()
        {
            return RunAsync("InsertDoubleLineEditionMark", "双线版记", DocumentComponentManager.InsertDoubleLineEditionMark);
        }

        #endregion

        #region 图形

        /// <summary>删除浮动图片</summary>
        public static Task RemoveShapes()
        {
            // Both RemoveShapes and ConvertFrameToText are lambda-wrapped, while the selection and
            // wrap conversions below are passed as method groups.
            return RunAsync("RemoveShapes", "删除浮动图片", () => ShapeManager.RemoveShapes());
        }

        /// <summary>文本框转文字</summary>
        public static Task ConvertFrameToText()
        {
            return RunAsync("ConvertFrameToText", "文本框转文字", () => ShapeManager.ConvertFrameToText());
        }

        /// <summary>选择全部非嵌入图形</summary>
        public static Task SelectAllNonInlineShapes()
        {
            // The module name drops 全部 from the summary text, but the error code still equals the
            // method name, as in every wrapper here.
            return RunAsync("SelectAllNonInlineShapes", "选择非嵌入图形", ShapeManager.SelectAllNonInlineShapes);
        }

        /// <summary>选择全部浮动图片</summary>
        public static Task SelectAllFloatingPictures()
        {
            return RunAsync("SelectAllFloatingPictures", "选择浮动图片", ShapeManager.SelectAllFloatingPictures);
        }

        /// <summary>选择全部浮动形状</summary>
        public static Task SelectAllFloatingShapes()
        {
            return RunAsync("SelectAllFloatingShapes", "选择浮动形状", ShapeManager.SelectAllFloatingShapes);
        }

        /// <summary>选择当前页</summary>
        public static Task SelectCurrentPage()
        {
            // SelectCurrentPage and SelectObjects are grouped with the shape commands but take no
            // argument, so the scope of what gets selected comes from ShapeManager and the current
            // Word state.
            return RunAsync("SelectCurrentPage", "选择当前页", ShapeManager.SelectCurrentPage);
        }

        /// <summary>选择对象</summary>
        public static Task SelectObjects()
        {
            return RunAsync("SelectObjects", "选择对象", ShapeManager.SelectObjects);
        }

        /// <summary>嵌入图形转浮于文字上方</summary>
        public static Task ConvertAllInlineShapesToFloatAboveText()
        {
            // The three inline-shape conversions each pick one wrap type inside ShapeManager; they
            // share no code in this file, so adding a wrap type means adding another wrapper.
            return RunAsync("ConvertAllInlineShapesToFloatAboveText", "浮于文字上方", ShapeManager.ConvertAllInlineShapesToFloatAboveText);
        }

        /// <summary>嵌入图形转四周型环绕</summary>
        public static Task ConvertAllInlineShapesToSquareWrap()
        {
            return RunAsync("ConvertAllInlineShapesToSquareWrap", "四周型环绕", ShapeManager.ConvertAllInlineShapesToSquareWrap);
        }

        /// <summary>嵌入图形转上下型环绕</summary>
        public static Task ConvertAllInlineShapesToTopBottomWrap()
        {
            return RunAsync("ConvertAllInlineShapesToTopBottomWrap", "上下型环绕", ShapeManager.ConvertAllInlineShapesToTopBottomWrap);
        }

        /// <summary>衬于文字下方的图形转浮于文字上方</summary>
        public static Task BringShapesAboveText()
        {
            // BringShapesAboveText is a separate method from
            // ConvertAllInlineShapesToFloatAboveText; this wrapper only forwards the call, and
            // which shapes are affected is decided in ShapeManager.
            return RunAsync("BringShapesAboveText", "图形置于文字上方", ShapeManager.BringShapesAboveText);
        }

        #endregion

        #region 印章

        /// <summary>设置印章</summary>
        public static Task SetSeal()
        {
            // SetSeal, ConnectSeal and InsertSeal are independent wrappers; this file enforces no
            // order between configuring, linking and inserting a seal.
            return RunAsync("SetSeal", "设置印章", SealManager.SetSeal);
        }

        /// <summary>链接印章</summary>
        public static Task ConnectSeal()
        {
            return RunAsync("ConnectSeal", "链接印章", SealManager.ConnectSeal);
        }

        /// <summary>插入印章</summary>
        public static Task InsertSeal()
        {
            return RunAsync("InsertSeal", "插入印章", SealManager.InsertSeal);
        }

        #endregion

        #region 导出与密码

        /// <summary>导出 PDF 副本</summary>
        public static Task ExportAsPdf()
        {
            // Each export format has its own ExportManager method and wrapper; no file name or
            // path is passed from here, so destination handling lies in ExportManager.
            return RunAsync("ExportAsPdf", "导出PDF副本", ExportManager.ExportAsPdf);
        }

        /// <summary>导出 PNG 图片</summary>
        public static Task ExportAsPng()
        {
            return RunAsync("ExportAsPng", "导出PNG图片", ExportManager.ExportAsPng);
        }

        /// <summary>导出 DOC 副本</summary>
        public static Task ExportAsDoc()
        {
            return RunAsync("ExportAsDoc", "导出DOC副本", ExportManager.ExportAsDoc);
        }

        /// <summary>导出 JPG 图片</summary>
        public static Task ExportAsJpg()
        {
            return RunAsync("ExportAsJpg", "导出JPG图片", ExportManager.ExportAsJpg);
        }

        /// <summary>当前页转图片</summary>
        public static Task ExportCurrentPageAsImage()
        {
            // Exporting only the current page is its own ExportManager call rather than a
            // parameter of ExportAsPng or ExportAsJpg.
            return RunAsync("ExportCurrentPageAsImage", "当前页转图片", ExportManager.ExportCurrentPageAsImage);
        }

        /// <summary>设置文档密码</summary>
        public static Task SetDocumentPassword()
        {
            // Setting a password and clearing the open or modify password are three separate
            // SecurityManager calls, so clearing one kind does not go through the setter.
            return RunAsync("SetDocumentPassword", "设置文档密码", SecurityManager.SetDocumentPassword);
        }

        /// <summary>清除打开密码</summary>
        public static Task ClearDocumentOpenPassword()
        {
            return RunAsync("ClearDocumentOpenPassword", "清除打开密码", SecurityManager.ClearDocumentOpenPassword);
        }

        /// <summary>清除修改密码</summary>
        public static Task ClearDocumentModifyPassword()
        {
            return RunAsync("ClearDocumentModifyPassword", "清除修改密码", SecurityManager.ClearDocumentModifyPassword);
        }

        /// <summary>限制编辑（保护文档）</summary>
        public static void RestrictEditing()
        {
            // RestrictEditing is the only synchronous security entry point; its module name is
            // 保护文档 rather than a translation of the method name.
            Run("RestrictEditing", "保护文档", SecurityManager.RestrictEditing);
        }

        #endregion

        #region VBA

        /// <summary>运行 VBA 脚本</summary>
        public static Task RunScript()
        {
            // Both VBA commands forward to UtilityManager without arguments, so the script source
            // and the cleanup scope are decided there.
            return RunAsync("RunScript", "运行脚本", UtilityManager.RunScript);
        }

        /// <summary>清理文档中的 VBA 代码</summary>
        public static Task CleanCode()
        {
            return RunAsync("CleanCode", "清理代码", UtilityManager.CleanCode);
        }

        #endregion
    }
}
