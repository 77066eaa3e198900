/*
 * Holds the data models for auto-formatting: the per-run switches, the result summary, and the
 * template tree read from JSON. A run takes a FormatOptions copy from CopyForRun. FormatSummary
 * collects counters, timings, warnings and errors and renders them as a short or a full Chinese
 * message. The template tree runs FormatTemplateConfig → FormatTemplate → global settings, styles,
 * numbering and table formatting. Most table-formatting classes keep nullable private backing
 * fields as JSON targets: public getters fall back to built-in defaults, while internal Explicit*
 * properties return null when the template gave no value.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Globalization;
using Newtonsoft.Json;
using Miravik.Word.Typesetting.AutoFormat.Apply;
using Newtonsoft.Json.Linq;

namespace Miravik.Word.Typesetting.AutoFormat.Models
{
    /// <summary>
    /// Every switch without an initializer starts as false or null. The initialized ones start as
    /// shown, so a freshly constructed instance already has most detection and layout features
    /// turned on.
    /// </summary>
    public class FormatOptions
    {
        /// <summary>
        /// Ribbon 默认开启；关闭后仍为旧“全自动“。五项替代：大纲分析、异常换行、Normal 样式受保护、统一自动编号、插入自动目录。
        /// </summary>
        public bool AnalyzeExistingOutline { get; set; } = true; // 默认开启大纲分析

        /// <summary>
        /// 模板名称
        /// </summary>
        public string TemplateName { get; set; }

        /// <summary>
        /// Defaults to Smart. The three AbnormalLineBreak* counters in FormatSummary record how
        /// each line break was handled.
        /// </summary>
        public AbnormalLineBreakMode AbnormalLineBreakMode { get; set; } = AbnormalLineBreakMode.Smart;

        public bool ProtectNormalStyle { get; set; } = true;

        public bool ForceTemplateNumbering { get; set; } = true;

        public bool ApplyPageMargins { get; set; } = true;

        public bool ProcessTableOfContents { get; set; } = true;

        public bool ShowSummary { get; set; } = true;

        // 新增：高级识别特性的开关（默认开启）
        public bool DetectSignature { get; set; } = true;
        /// <summary>
        /// 左右并列署名块识别（上级+下级双列落款）
        /// </summary>
        public bool DetectDualSignatureColumns { get; set; } = true;
        /// <summary>
        /// A plain int with no range check, so zero or a negative value is stored as given.
        /// </summary>
        public int SignatureScanTailParagraphs { get; set; } = 30;
        public bool DetectCover { get; set; } = true;
        public int CoverScanHeadParagraphs { get; set; } = 30;
        public bool DetectFigureCaption { get; set; } = true;

        /// <summary>
        /// 对含图段落，将正文环绕型（浮动）图片改为嵌入型（表格内除外）。
        /// </summary>
        public bool ConvertBodyFloatingPicturesToInline { get; set; } = true;

        /// <summary>
        /// 无显式目录行且接近文档末尾的“作者简介/作者单位/详情”识别为附录/尾页。
        /// </summary>
        public bool DetectAppendixAndTailPage { get; set; } = true;

        /// <summary>
        /// 按模板 HeaderFooterPlan 写入页眉页码。
        /// </summary>
        public bool ApplyHeaderFooterPlan { get; set; } = true;

        /// <summary>
        /// 当正文中检测到封面分节符（SectPropCover）且文档缺少正文分节符时，插入正文分节符（Ctrl+Shift+Enter 效果）。
        /// </summary>
        public bool InsertBodySectionBreakForHeaderFooter { get; set; } = true;

        /// <summary>
        /// 识别封面区（金额卡/编号/前言/目录等），仅文字样式，不插入自绘边框或虚线横线。
        /// </summary>
        public bool DetectFrontMatterZone { get; set; } = true;

        /// <summary>
        /// These three front-matter limits default to 80 paragraphs, 4000 characters and 3 pages.
        /// None of them is validated, so zero or a negative value passes through unchanged.
        /// </summary>
        public int FrontMatterMaxParagraphs { get; set; } = 80;
        public int FrontMatterMaxChars { get; set; } = 4000;
        public int FrontMatterMaxPages { get; set; } = 3;

        /// <summary>
        /// The setter accepts 1 through 9 and replaces anything else with DefaultMaxHeadingLevel.
        /// For example, 0 becomes 4, 7 stays 7 and 12 becomes 4. The static
        /// NormalizeMaxHeadingLevel only accepts 1 through 4, so 7 survives this setter but not
        /// ParseMaxHeadingLevel.
        /// </summary>
        public int MaxHeadingLevel
        {
            get => _maxHeadingLevel;
            set => _maxHeadingLevel = value >= 1 && value <= 9 ? value : DefaultMaxHeadingLevel;
        }

        /// <summary>
        /// The field starts at the default, so the getter returns 4 before the setter ever runs.
        /// </summary>
        private int _maxHeadingLevel = DefaultMaxHeadingLevel;

        public const int DefaultMaxHeadingLevel = 4;

        /// <summary>
        /// Keeps 1 through 4 and maps every other value to DefaultMaxHeadingLevel. For example, 3
        /// stays 3, while 0 and 5 both become 4.
        /// </summary>
        public static int NormalizeMaxHeadingLevel(int level)
        {
            if (level < 1 || level > 4) return DefaultMaxHeadingLevel;
            return level;
        }

        /// <summary>
        /// Parses with the invariant culture and NumberStyles.Integer, which allows surrounding
        /// whitespace and a leading sign. A null, non-numeric or overflowing string gives 4. A
        /// parsed value still goes through NormalizeMaxHeadingLevel, so " 2" gives 2 and "9" gives
        /// 4.
        /// </summary>
        public static int ParseMaxHeadingLevel(string value)
        {
            if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
                return DefaultMaxHeadingLevel;

            return NormalizeMaxHeadingLevel(parsed);
        }

        /// <summary>
        /// true：用大纲级别 + 编号策略结果改写标题段前的纯手写编号。
        /// </summary>
        public bool UnifyHeadingNumbering { get; set; }

        /// <summary>
        /// true：格式化正文中的列表段落。
        /// </summary>
        public bool FormatBodyList { get; set; }

        /// <summary>
        /// true：启用Word表格格式化功能。
        /// </summary>
        public bool ProcessTablesAndFigures { get; set; }

        /// <summary>
        /// true：启用表格格式化（施加三线表边框、字体、行距等全部要求）。
        /// false：跳过表格格式化，保持表格原样。
        /// </summary>
        public bool ApplyWordTableFormatting { get; set; }

        /// <summary>
        /// true：保留原始字体颜色（模板不再覆盖）。
        /// false：模板有 FontColor 时强制应用，主标题仍可用粗体/字号区分。
        /// </summary>
        public bool? KeepOriginalFontColor { get; set; }

        /// <summary>
        /// true：识别落款单位、日期，应用署名块布局（组织名右对齐+下移空格，日期左偏 0.66cm，长组织/日期一行不拆分）。
        /// </summary>
        public bool ApplySignatureBlockLayout { get; set; }

        /// <summary>
        /// true：宽口径判为可能封面时，仍按封面写入封面标题等样式。
        /// false：可能封面时按保守方式处理。
        /// </summary>
        public bool TreatPossibleCoverAsCover { get; set; }

        /// <summary>
        /// 单位名称，用于页眉左侧；可由模板 JSON 的 headerFooterPlan.organizationName 提供默认值
        /// </summary>
        public string OrganizationName { get; set; }

        /// <summary>
        /// 文档名称，用于页眉右侧；可由模板 JSON 的 headerFooterPlan.documentName 提供默认值
        /// </summary>
        public string DocumentName { get; set; }

        /// <summary>
        /// 单位 logo 本地路径，PNG 优先；可由模板 JSON 的 headerFooterPlan.organizationLogoPath 提供默认值
        /// </summary>
        public string OrganizationLogoPath { get; set; }

        /// <summary>
        /// false 时跳过 DirectFormatOverride，保留作者直接格式
        /// </summary>
        public bool ForceOverrideDirectFormat { get; set; }

        /// <summary>
        /// false 时跳过手工 TOC 正文替换，保留原目录内容。
        /// </summary>
        public bool AllowManualTocReplacement { get; set; }

        /// <summary>
        /// true 时已有 TOC 字段会刷新更新；false 时仅可能替换手工目录。
        /// </summary>
        public bool UpdateExistingAutoToc { get; set; }

        /// <summary>
        /// 为当前排版请求克隆一份配置
        /// </summary>
        internal FormatOptions CopyForRun()
        {
            // MemberwiseClone copies the fields shallowly. Every field here is a value type, a
            // nullable value type or an immutable string, so changing the copy during a run leaves
            // the source options untouched.
            return (FormatOptions)MemberwiseClone();
        }
    }

    /// <summary>
    /// Filled in while formatting runs. ToUserBriefText gives a one-line status, and ToDisplayText
    /// gives the full report with counts, cover verdict, timings, warnings and errors.
    /// </summary>
    public class FormatSummary
    {
        public bool Success { get; set; }
        public string TemplateName { get; set; }
        public string TemplateDisplayName { get; set; }
        public long ElapsedMilliseconds { get; set; }
        /// <summary>
        /// Get-only and created up front, so callers add per-step timings to this dictionary but
        /// cannot replace it or leave it null.
        /// </summary>
        public Dictionary<string, long> StepElapsedMilliseconds { get; } = new Dictionary<string, long>();
        public int ProcessedParagraphCount { get; set; }
        public int StyledParagraphCount { get; set; }
        public int SkippedParagraphCount { get; set; }
        public int HeadingCount { get; set; }
        public int BodyCount { get; set; }
        public int SignatureNameCount { get; set; }
        public int SignatureDateCount { get; set; }
        public bool HasCoverPage { get; set; }
        public CoverDecision CoverDecision { get; set; }
        /// <summary>
        /// 封面区块存在（累积区块评分 ≥ 阈值），无层叠关系。
        /// </summary>
        public bool HasCoverBlock { get; set; }
        /// <summary>
        /// 区块综合分数（0-100）。
        /// </summary>
        public double CoverPageScore { get; set; } = -1;
        public bool IsPossibleCover { get; set; }
        public bool TocUpdated { get; set; }
        public bool PageMarginsApplied { get; set; }

        /// <summary>
        /// 成功格式化的表格数量。
        /// </summary>
        public int TablesFormattedCount { get; set; }

        /// <summary>
        /// 含图段落中已转为嵌入式图片的数量。
        /// </summary>
        public int BodyFloatingPicturesInlinedCount { get; set; }

        /// <summary>
        /// Apply 阶段抽出的正文浮动图片锚点的段落索引。
        /// </summary>
        public List<int> BodyFloatingPictureAnchorListIndices { get; } = new List<int>();

        /// <summary>
        /// 当前 pipeline 若持有 Caches（<see cref="FrontMatterPipelineCache"/>），Apply 里会填封面指纹、序列化片段等
        /// </summary>
        public FrontMatterPipelineCache FrontMatter { get; } = new FrontMatterPipelineCache();

        /// <summary>
        /// Only the converted and merged counts feed the total in ToDisplayText; the preserved
        /// count is not printed there. For example, converted 2 and merged 1 give a total of 3.
        /// </summary>
        public int AbnormalLineBreakPreserved { get; set; }
        public int AbnormalLineBreakConvertedToParagraph { get; set; }
        public int AbnormalLineBreakMerged { get; set; }

        /// <summary>
        /// 对教学用简要文案：执行时 ToUserBriefText
        /// </summary>
        public string ToUserBriefText()
        {
            // On failure, the message after the prefix comes from GetPrimaryErrorMessage, which
            // reads only the first error.
            string s = Success
                ? "执行完成"
                : "执行失败：" + GetPrimaryErrorMessage();

            // Exists stops at the first warning containing the marker text, so the border note is
            // appended at most once however many warnings match. Null entries are skipped.
            if (Warnings != null && Warnings.Exists(w => w != null && w.Contains("边框未统一")))
                s += "；边框未统一，已保留原格线";

            return s;
        }

        private string GetPrimaryErrorMessage()
        {
            // Only Errors[0] is considered. If it is null or whitespace, the fallback text is
            // returned even when later entries hold real messages. A non-blank first error is
            // trimmed before use.
            if (Errors != null && Errors.Count > 0 && !string.IsNullOrWhiteSpace(Errors[0]))
                return Errors[0].Trim();
            return "排版未完全成功";
        }

        /// <summary>
        /// Both lists can be replaced with null through their setters, which is why every reader
        /// here checks for null before using them.
        /// </summary>
        public List<string> Warnings { get; set; } = new List<string>();
        public List<string> Errors { get; set; } = new List<string>();

        public string ToDisplayText()
        {
            // Sections are appended in a fixed order: status, template name, recognition counts
            // with the cover verdict, TOC, tables, line-break cleanup, elapsed time, warnings,
            // errors. Sections with nothing to report are left out, except the counts and the TOC
            // line.
            var sb = new System.Text.StringBuilder();

            // 成功/失败摘要
            sb.Append(Success ? "排版完成：" : "排版未完全成功：");
            if (!string.IsNullOrEmpty(TemplateDisplayName))
                sb.Append(TemplateDisplayName).Append("。 ");

            // 识别统计
            sb.Append("识别标题 ").Append(HeadingCount).Append(" 个，");
            sb.Append("正文 ").Append(BodyCount).Append(" 段，");
            sb.Append("落款单位 ").Append(SignatureNameCount).Append(" 段，");
            sb.Append("落款日期 ").Append(SignatureDateCount).Append(" 段，");
            sb.Append("封面 ").Append(DescribeCoverForSummary());
            // Format "F1" rounds to one decimal place in the current culture, so 72.46 prints as
            // "72.5" and the decimal separator follows the thread culture.
            if (CoverPageScore >= 0)
                sb.Append("(得分 ").Append(CoverPageScore.ToString("F1")).Append(")");
            sb.Append("。");

            // 目录结果
            sb.Append(TocUpdated ? "目录已更新。" : "未更新目录。");

            // 表格统计
            if (TablesFormattedCount > 0)
                sb.Append(" 已格式化表格 ").Append(TablesFormattedCount).Append(" 个。");

            // 异常换行统计
            int abTotal = AbnormalLineBreakConvertedToParagraph + AbnormalLineBreakMerged;
            // Each breakdown part is added only when it is nonzero. For example, converted 2 and
            // merged 0 produce " 已清理异常换行 2 处(拆段 2)。"
            if (abTotal > 0)
            {
                sb.Append(" 已清理异常换行 ").Append(abTotal).Append(" 处");
                if (AbnormalLineBreakConvertedToParagraph > 0)
                    sb.Append("(拆段 ").Append(AbnormalLineBreakConvertedToParagraph).Append(")");
                if (AbnormalLineBreakMerged > 0)
                    sb.Append("(合并 ").Append(AbnormalLineBreakMerged).Append(")");
                sb.Append("。");
            }

            // 耗时
            sb.Append(" 耗时 ").Append(ElapsedMilliseconds).Append(" ms。");

            // 警告
            if (Warnings != null && Warnings.Count > 0)
            {
                // Each warning goes on its own line with CRLF and a dash prefix.
                // StringBuilder.Append with a null string adds nothing, so a null entry leaves an
                // empty bullet.
                sb.Append("\r\n提示：");
                foreach (var w in Warnings)
                    sb.Append("\r\n - ").Append(w);
            }

            // 错误
            if (Errors != null && Errors.Count > 0)
            {
                // Same layout as the warnings: a heading line followed by one CRLF-prefixed bullet
                // per error, in list order.
                sb.Append("\r\n错误：");
                foreach (var e in Errors)
                    sb.Append("\r\n - ").Append(e);
            }

            return sb.ToString();
        }

        /// <summary>
        /// 封面判定简短中文：文档级可置信 / 文档级疑似 / 区块同页 / 无
        /// </summary>
        private string DescribeCoverForSummary()
        {
            // Checks run in priority order. A document-level cover wins over a block cover, and
            // the suspect flag alone shows up only when neither applies. For example, HasCoverPage
            // false, HasCoverBlock true and IsPossibleCover true give "区块(同页)".
            if (HasCoverPage)
                return IsPossibleCover ? "有(宽松/疑似)" : "有";
            if (HasCoverBlock)
                return "区块(同页)";
            if (IsPossibleCover)
                return "疑似";
            return "无";
        }
    }


    /// <summary>
    /// The root object of the template JSON. Templates is a dictionary keyed by the JSON property
    /// names, and it stays null if the key is missing.
    /// </summary>
    public class FormatTemplateConfig
    {
        [JsonProperty("version")]
        public int Version { get; set; }

        [JsonProperty("defaultTemplate")]
        public string DefaultTemplate { get; set; }

        [JsonProperty("templates")]
        public Dictionary<string, FormatTemplate> Templates { get; set; }
    }

    /// <summary>
    /// Any section missing from the JSON stays null, so code that reads GlobalSettings, Styles,
    /// Numbering or TableFormatting has to handle null.
    /// </summary>
    public class FormatTemplate
    {
        [JsonProperty("displayName")]
        public string DisplayName { get; set; }

        [JsonProperty("globalSettings")]
        public FormatGlobalSettings GlobalSettings { get; set; }

        [JsonProperty("styles")]
        public Dictionary<string, FormatStyle> Styles { get; set; }

        // === 新增：编号方案 ===
        [JsonProperty("numbering")]
        public FormatNumberingScheme Numbering { get; set; }

        /// <summary>
        /// 模板中所有表格的统一格式化配置（整模板参考规范）。
        /// 为空时表格按默认规范格式化。
        /// </summary>
        [JsonProperty("tableFormatting")]
        public FormatTableFormatting TableFormatting { get; set; }
    }

    // === 新增：全局版面设置（含页面边距、页眉页脚距离） ===
    public class FormatGlobalSettings
    {
        /// <summary>
        /// The margins are plain doubles in centimetres. A missing key leaves 0 rather than a
        /// default value.
        /// </summary>
        [JsonProperty("topMarginCM")]
        public double TopMarginCM { get; set; }

        [JsonProperty("bottomMarginCM")]
        public double BottomMarginCM { get; set; }

        [JsonProperty("leftMarginCM")]
        public double LeftMarginCM { get; set; }

        [JsonProperty("rightMarginCM")]
        public double RightMarginCM { get; set; }

        /// <summary>横/纵页按节方向差异化边距（可选，未配置则沿用 top/bottom/left/right）</summary>
        [JsonProperty("pageMargins")]
        public FormatPageMargins PageMargins { get; set; }

        /// <summary>
        /// Header and footer distances are also in centimetres and also become 0 when the key is
        /// absent.
        /// </summary>
        [JsonProperty("headerCM")]
        public double HeaderCM { get; set; }

        [JsonProperty("footerCM")]
        public double FooterCM { get; set; }

        // 页眉/页脚字体名（华文新魏/宋体等）；为空时不修改
        [JsonProperty("headerFontName")]
        public string HeaderFontName { get; set; }

        [JsonProperty("footerFontName")]
        public string FooterFontName { get; set; }

        /// <summary>
        /// 全局：保留原始字体颜色。
        /// true=始终不覆盖颜色（简历类原始排版）；false=保持跟随各样式设置。
        /// null（默认值）= 跟随 UI 的“保留原始字体颜色”开关。
        /// </summary>
        [JsonProperty("keepOriginalFontColor")]
        public bool? KeepOriginalFontColor { get; set; }

        /// <summary>
        /// Null when the JSON has no headerFooterPlan object. The defaults set inside
        /// HeaderFooterPlan only exist once that object is present.
        /// </summary>
        [JsonProperty("headerFooterPlan")]
        public HeaderFooterPlan HeaderFooterPlan { get; set; }
    }

    /// <summary>
    /// 横纵页边距：整文档边距以「纵向页 section」为主；横向页 section 在 Apply 阶段单独改边距并沿正文分节链传播。
    /// JSON 中存为厘米；应用时乘以 CM2PT（≈28.35）转为磅。
    /// </summary>
    public class FormatPageMargins
    {
        /// <summary>
        /// Either orientation can be missing and stays null in that case.
        /// </summary>
        [JsonProperty("portrait")]
        public FormatMargin Portrait { get; set; }

        [JsonProperty("landscape")]
        public FormatMargin Landscape { get; set; }
    }

    /// <summary>
    /// Has the same four centimetre fields as the flat margins in FormatGlobalSettings. Any key
    /// that is left out reads as 0.
    /// </summary>
    public class FormatMargin
    {
        [JsonProperty("topMarginCM")]
        public double TopMarginCM { get; set; }

        [JsonProperty("bottomMarginCM")]
        public double BottomMarginCM { get; set; }

        [JsonProperty("leftMarginCM")]
        public double LeftMarginCM { get; set; }

        [JsonProperty("rightMarginCM")]
        public double RightMarginCM { get; set; }
    }

    /// <summary>
    /// Holds one named style entry from the template's styles dictionary. Numeric and boolean
    /// fields fall back to 0 or false when the JSON leaves them out. OutlineLevel is the only field
    /// that can tell "not set" apart from a value.
    /// </summary>
    public class FormatStyle
    {
        /// <summary>
        /// 为 Task.Run 等跨边界排版线程克隆一份样式参数，避免后续扩展为需可变样式时误用引用
        /// </summary>
        internal FormatStyle CopyForRun()
        {
            // All fields are strings, value types or int?, so this shallow copy is fully
            // independent of the template instance.
            return (FormatStyle)MemberwiseClone();
        }

        [JsonProperty("styleId")]
        public string StyleId { get; set; }

        [JsonProperty("styleName")]
        public string StyleName { get; set; }

        [JsonProperty("FontName")]
        public string FontName { get; set; }

        /// <summary>
        /// 西文/符号字体名。为空时沿用 FontName（保持旧模板的单一西文字体行为）。
        /// 英文模板中如 completion_simple 的 TOC 1 级目录，可同时设宋体中文、Times New Roman 西文。
        /// </summary>
        [JsonProperty("FontNameLatin")]
        public string FontNameLatin { get; set; }

        /// <summary>
        /// When absent, FontSize reads 0, and Bold and Italic read false, so a missing entry cannot
        /// be told apart from an explicit zero or false.
        /// </summary>
        [JsonProperty("FontSize")]
        public float FontSize { get; set; }

        [JsonProperty("Bold")]
        public bool Bold { get; set; }

        [JsonProperty("Italic")]
        public bool Italic { get; set; }

        [JsonProperty("FontColor")]
        public string FontColor { get; set; } // 如 "#000000"

        [JsonProperty("Alignment")]
        public string Alignment { get; set; } // Left, Center, Right, Justify

        /// <summary>
        /// When absent, FirstLineIndentChars reads 0, the same as an explicit zero indent.
        /// </summary>
        [JsonProperty("FirstLineIndentChars")]
        public double FirstLineIndentChars { get; set; }

        // 新增：段前/段后/行距（毫米或倍数）
        [JsonProperty("SpaceBefore")]
        public double SpaceBefore { get; set; }

        [JsonProperty("SpaceAfter")]
        public double SpaceAfter { get; set; }

        [JsonProperty("LineSpacing")]
        public double LineSpacing { get; set; }

        /// <summary>Word OutlineLevel：1=一级 … 9=正文，null=不覆盖</summary>
        [JsonProperty("OutlineLevel")]
        public int? OutlineLevel { get; set; }
    }

    // === 新增：编号方案 Model ===
    public class FormatNumberingScheme
    {
        /// <summary>
        /// Defaults to false, so a numbering block without "enabled" is off.
        /// </summary>
        [JsonProperty("enabled")]
        public bool Enabled { get; set; }

        /// <summary>
        /// 套用模板编号时，去掉段首手动层级标号（如正文写的「一、」「（一）」），
        /// 由大纲 ListParagraph 自动出号。法规类模板建议开启。
        /// </summary>
        [JsonProperty("stripOriginalManualNumber")]
        public bool StripOriginalManualNumber { get; set; }

        /// <summary>
        /// Null when the JSON omits "levels". It is not sorted or de-duplicated here, so the order
        /// and any repeated Level values stay as written.
        /// </summary>
        [JsonProperty("levels")]
        public List<FormatNumberingLevel> Levels { get; set; }
    }

    public class FormatNumberingLevel
    {
        [JsonProperty("level")]
        public int Level { get; set; }          // 1-9

        [JsonProperty("format")]
        public string Format { get; set; }      // 例如 "第{1}章"

        [JsonProperty("style")]
        public string Style { get; set; }       // 关联名称，如 "NewTemplate1_Heading1"
    }

    // === 页眉页脚：模板驱动页脚页码 ===
    public class HeaderFooterPlan
    {
        /// <summary>
        /// Unlike the other members, Enabled has no initializer, so a plan whose JSON omits
        /// "enabled" is off.
        /// </summary>
        [JsonProperty("enabled")]
        public bool Enabled { get; set; }

        /// <summary>模板默认单位名称；执行面板输入优先</summary>
        [JsonProperty("organizationName")]
        public string OrganizationName { get; set; }

        /// <summary>模板默认文档名称；执行面板输入优先</summary>
        [JsonProperty("documentName")]
        public string DocumentName { get; set; }

        /// <summary>模板默认单位 logo 本地路径；PNG 优先；执行面板输入优先</summary>
        [JsonProperty("organizationLogoPath")]
        public string OrganizationLogoPath { get; set; }

        /// <summary>
        /// Newtonsoft constructs the object first and then sets only the keys that are present, so
        /// every initializer from here down is the value used for a missing key.
        /// </summary>
        [JsonProperty("doubleSidedPrint")]
        public bool DoubleSidedPrint { get; set; } = true;

        [JsonProperty("distanceCM")]
        public double DistanceCM { get; set; } = 1.5;

        [JsonProperty("fontSize")]
        public double FontSize { get; set; } = 10.5;

        [JsonProperty("lineSpacing")]
        public double LineSpacing { get; set; } = 1.0;

        [JsonProperty("textFontName")]
        public string TextFontName { get; set; } = "宋体";

        [JsonProperty("orgFontName")]
        public string OrgFontName { get; set; } = "华文新魏";

        [JsonProperty("orgFontItalic")]
        public bool OrgFontItalic { get; set; } = true;

        /// <summary>
        /// Used as a composite format, this default with page 3 gives "- 3 -".
        /// </summary>
        [JsonProperty("pageNumberFormat")]
        public string PageNumberFormat { get; set; } = "- {0} -";

        /// <summary>
        /// 页眉底部是否加一条线。
        /// </summary>
        [JsonProperty("headerBottomBorder")]
        public bool HeaderBottomBorder { get; set; } = true;

        // 新增：上级页眉底线粗线（单位：pt）
        [JsonProperty("headerBottomBorderWidthPt")]
        public double HeaderBottomBorderWidthPt { get; set; } = 0.5;

        /// <summary>
        /// 目录 section 页码采用 I/II/III；正文重新开始为 1。
        /// </summary>
        [JsonProperty("useRomanNumberForTocSection")]
        public bool UseRomanNumberForTocSection { get; set; } = true;

        // 新增：上级组织图片高度（单位：pt）
        [JsonProperty("organizationLogoHeightPt")]
        public double OrganizationLogoHeightPt { get; set; } = 30;
    }

    // === 表格格式化配置 ===

    public class FormatTableFormatting
    {
        /// <summary>
        /// Enabled defaults to false while ApplyToAllTables defaults to true. A block that only
        /// sets "applyToAllTables" therefore still starts out disabled.
        /// </summary>
        [JsonProperty("enabled")]
        public bool Enabled { get; set; }

        [JsonProperty("applyToAllTables")]
        public bool ApplyToAllTables { get; set; } = true;

        [JsonProperty("borders")]
        public FormatTableBorders Borders { get; set; }

        [JsonProperty("layout")]
        public FormatTableLayout Layout { get; set; }

        [JsonProperty("cellText")]
        public FormatTableCellText CellText { get; set; }

        [JsonProperty("cellParagraph")]
        public FormatTableCellParagraph CellParagraph { get; set; }

        [JsonProperty("headerRow")]
        public FormatTableHeaderRow HeaderRow { get; set; }

        /// <summary>
        /// 宽表列数提示阈值
        /// </summary>
        [JsonProperty("wideTableColumnHintThreshold")]
        public int WideTableColumnHintThreshold { get; set; } = 8;

        /// <summary>
        /// 是否启用 Word 样式 XML 驱动的表格美化（替换现有边框逻辑）
        /// </summary>
        [JsonProperty("beautifyStyle")]
        public FormatTableBeautifyStyle BeautifyStyle { get; set; }
    }

    /// <summary>
    /// Groups the switches for style-driven table beautification. Enabled defaults to false, while
    /// ApplyVisualStyle and ForceFullOuterFrame default to true.
    /// </summary>
    public class FormatTableBeautifyStyle
    {
        [JsonProperty("enabled")]
        public bool Enabled { get; set; }

        /// <summary>
        /// Kept as a raw JObject, so its inner structure is not checked when the template loads. It
        /// is null if the key is missing.
        /// </summary>
        [JsonProperty("styleConfig")]
        public JObject StyleConfig { get; set; }

        /// <summary>
        /// false 时跳过 Word 样式表格美化，仍走模板边框、布局、文字和线条规则。
        /// </summary>
        [JsonProperty("applyVisualStyle")]
        public bool ApplyVisualStyle { get; set; } = true;

        /// <summary>
        /// 表格美化时强制补齐外边框（左+上+右+下+内4线），确保三线表外框完整
        /// </summary>
        [JsonProperty("forceFullOuterFrame")]
        public bool ForceFullOuterFrame { get; set; } = true;

        /// <summary>
        /// true：套美化样式时叠加逐列「注」「范围」等对齐规则。
        /// false：仅用 styleConfig。
        /// </summary>
        [JsonProperty("applyColumnRules")]
        public bool ApplyColumnRules { get; set; }
    }

    /// <summary>
    /// Newtonsoft writes straight into the private nullable fields. Because of
    /// NullValueHandling.Ignore, an explicit JSON null leaves a field unset. For example,
    /// {"outsideWidthPt":2} gives OutsideWidthPt 2, InsideWidthPt 0.5 and CloseLeftRight false.
    /// ExplicitOutsideWidthPt is 2 while ExplicitInsideWidthPt stays null.
    /// </summary>
    public class FormatTableBorders
    {
        /// <summary>
        /// 仅内框横线宽度（外边框固定 OutsideWidthPt 磅）
        /// </summary>
        [JsonProperty("insideWidthPt", NullValueHandling = NullValueHandling.Ignore)]
        private double? _insideWidthPt;

        /// <summary>
        /// 外边框宽度
        /// </summary>
        [JsonProperty("outsideWidthPt", NullValueHandling = NullValueHandling.Ignore)]
        private double? _outsideWidthPt;

        /// <summary>
        /// 闭合左右边
        /// </summary>
        [JsonProperty("closeLeftRight", NullValueHandling = NullValueHandling.Ignore)]
        private bool? _closeLeftRight;

        /// <summary>
        /// 仅内框横线宽度（外边框固定 OutsideWidthPt 磅）
        /// </summary>
        [JsonIgnore]
        public double InsideWidthPt
        {
            // Falls back to 0.5 only while the field is null. Any assignment through the setter
            // makes the value explicit, even when it equals the default.
            get => _insideWidthPt ?? 0.5;
            set => _insideWidthPt = value;
        }

        /// <summary>
        /// Null means neither the JSON nor code set the value, so the caller can tell a template
        /// default from a choice the template actually made.
        /// </summary>
        internal double? ExplicitInsideWidthPt => _insideWidthPt;

        [JsonIgnore]
        public double OutsideWidthPt
        {
            // Falls back to 1.5 when unset. Setting it makes ExplicitOutsideWidthPt non-null.
            get => _outsideWidthPt ?? 1.5;
            set => _outsideWidthPt = value;
        }

        internal double? ExplicitOutsideWidthPt => _outsideWidthPt;

        /// <summary>
        /// 闭合左右边，默认 false
        /// </summary>
        [JsonIgnore]
        public bool CloseLeftRight
        {
            // Falls back to false when unset, and ExplicitCloseLeftRight then stays null.
            get => _closeLeftRight ?? false;
            set => _closeLeftRight = value;
        }

        internal bool? ExplicitCloseLeftRight => _closeLeftRight;
    }

    /// <summary>
    /// Table alignment uses a separate assigned flag instead of a nullable field, so a string
    /// explicitly set to null can be told apart from one never set. The numeric values follow the
    /// nullable-field pattern. AllowBreakAcrossPages and the spacing properties are public
    /// nullables with no default.
    /// </summary>
    public class FormatTableLayout
    {
        /// <summary>
        /// 默认值center（居中）
        /// </summary>
        private string _tableAlignment;
        private bool _tableAlignmentAssigned;

        [JsonProperty("preferredWidthPercent", NullValueHandling = NullValueHandling.Ignore)]
        private float? _preferredWidthPercent;

        /// <summary>
        /// 最小行高（厘米）
        /// </summary>
        [JsonProperty("rowHeightMinCm", NullValueHandling = NullValueHandling.Ignore)]
        private double? _rowHeightMinCm;

        /// <summary>
        /// Serves as the private JSON target. Its setter goes through the public TableAlignment
        /// setter, so a value read from JSON also sets the assigned flag. On write, the getter
        /// returns the raw field, so an unset alignment is left out of the JSON instead of being
        /// written as "center".
        /// </summary>
        [JsonProperty("tableAlignment", NullValueHandling = NullValueHandling.Ignore)]
        private string TableAlignmentJson
        {
            get => _tableAlignment;
            set => TableAlignment = value;
        }

        /// <summary>
        /// 表格对齐，默认 center
        /// </summary>
        [JsonIgnore]
        public string TableAlignment
        {
            // Returns "center" only while nothing has been assigned. After TableAlignment = null
            // in code, the getter returns null, not "center".
            get => _tableAlignmentAssigned ? _tableAlignment : "center";
            set
            {
                _tableAlignmentAssigned = true;
                _tableAlignment = value;
            }
        }

        /// <summary>
        /// Returns the raw field, which is null both when nothing was assigned and when null was
        /// assigned, so this property does not separate those two cases.
        /// </summary>
        internal string ExplicitTableAlignment => _tableAlignment;

        /// <summary>
        /// 表格首选宽度百分比，默认 95
        /// </summary>
        [JsonIgnore]
        public float PreferredWidthPercent
        {
            // Falls back to 95 when unset. Any explicit value, including 0, is returned as given.
            get => _preferredWidthPercent ?? 95f;
            set => _preferredWidthPercent = value;
        }

        internal float? ExplicitPreferredWidthPercent => _preferredWidthPercent;

        /// <summary>
        /// 最小行高（厘米），默认 0.8
        /// </summary>
        [JsonIgnore]
        public double RowHeightMinCm
        {
            // Falls back to 0.8 cm when unset.
            get => _rowHeightMinCm ?? 0.8;
            set => _rowHeightMinCm = value;
        }

        internal double? ExplicitRowHeightMinCm => _rowHeightMinCm;

        /// <summary>
        /// 允许行在页之间断开换行
        /// </summary>
        [JsonProperty("allowBreakAcrossPages", NullValueHandling = NullValueHandling.Ignore)]
        public bool? AllowBreakAcrossPages { get; set; }

        /// <summary>
        /// The spacing values have no fallback. Null means the template did not configure them.
        /// </summary>
        [JsonProperty("spaceBeforePt", NullValueHandling = NullValueHandling.Ignore)]
        public double? SpaceBeforePt { get; set; }

        [JsonProperty("spaceAfterPt", NullValueHandling = NullValueHandling.Ignore)]
        public double? SpaceAfterPt { get; set; }
    }

    /// <summary>
    /// 单元格文本（宋体 + Times New Roman 五号）；text-only 表跳过，避免强改内置 TOC 域文本
    /// </summary>
    public class FormatTableCellText
    {
        /// <summary>
        /// Each font name pairs a string field with an assigned flag, using the same pattern as
        /// FormatTableLayout.TableAlignment. The defaults are 宋体 for Chinese text and Times New
        /// Roman for Latin text.
        /// </summary>
        private string _fontName;
        private bool _fontNameAssigned;

        private string _fontNameLatin;
        private bool _fontNameLatinAssigned;

        /// <summary>
        /// 模板未配置时旧模板保持五号，避免静默改变表格字号。
        /// </summary>
        [JsonProperty("fontSize", NullValueHandling = NullValueHandling.Ignore)]
        private float? _fontSize;

        /// <summary>
        /// Routes JSON input through the public FontName setter so the assigned flag is set. It
        /// returns the raw field on write, so an unset name is omitted.
        /// </summary>
        [JsonProperty("fontName", NullValueHandling = NullValueHandling.Ignore)]
        private string FontNameJson
        {
            get => _fontName;
            set => FontName = value;
        }

        /// <summary>
        /// 中文字体名，默认宋体。
        /// </summary>
        [JsonIgnore]
        public string FontName
        {
            // Returns 宋体 only while nothing has been assigned. An explicit null assigned in code
            // is returned as null.
            get => _fontNameAssigned ? _fontName : "宋体";
            set
            {
                _fontNameAssigned = true;
                _fontName = value;
            }
        }

        internal string ExplicitFontName => _fontName;

        /// <summary>
        /// Does the same for the Latin font name: JSON values pass through the public setter, and
        /// unset names are not serialized.
        /// </summary>
        [JsonProperty("fontNameLatin", NullValueHandling = NullValueHandling.Ignore)]
        private string FontNameLatinJson
        {
            get => _fontNameLatin;
            set => FontNameLatin = value;
        }

        /// <summary>
        /// 西文字体名，默认 Times New Roman。
        /// </summary>
        [JsonIgnore]
        public string FontNameLatin
        {
            // Falls back to Times New Roman until a value is assigned, and after that returns
            // whatever was assigned, including null.
            get => _fontNameLatinAssigned ? _fontNameLatin : "Times New Roman";
            set
            {
                _fontNameLatinAssigned = true;
                _fontNameLatin = value;
            }
        }

        internal string ExplicitFontNameLatin => _fontNameLatin;

        /// <summary>
        /// 模板未配置时旧模板保持五号，避免静默改变表格字号。
        /// </summary>
        [JsonIgnore]
        public float FontSize
        {
            // Falls back to 10.5 pt when the template gives no size. ExplicitFontSize stays null
            // in that case.
            get => _fontSize ?? 10.5f;
            set => _fontSize = value;
        }

        internal float? ExplicitFontSize => _fontSize;

        /// <summary>
        /// Bold has no default. Null means the template left bold unspecified, which is different
        /// from false.
        /// </summary>
        [JsonProperty("bold", NullValueHandling = NullValueHandling.Ignore)]
        public bool? Bold { get; set; }
    }

    /// <summary>
    /// 单元格段落（两端对齐）
    /// </summary>
    public class FormatTableCellParagraph
    {
        /// <summary>
        /// Vertical alignment uses the assigned-flag pattern with the default "center". Horizontal
        /// alignment and spacing are plain nullables with no fallback.
        /// </summary>
        private string _verticalAlignment;
        private bool _verticalAlignmentAssigned;

        /// <summary>
        /// Routes JSON input through the public VerticalAlignment setter so the assigned flag is
        /// set. It returns the raw field on write, so an unset value is not serialized.
        /// </summary>
        [JsonProperty("verticalAlignment", NullValueHandling = NullValueHandling.Ignore)]
        private string VerticalAlignmentJson
        {
            get => _verticalAlignment;
            set => VerticalAlignment = value;
        }

        /// <summary>
        /// 单元格垂直对齐，默认 center
        /// </summary>
        [JsonIgnore]
        public string VerticalAlignment
        {
            // Returns "center" until a value is assigned. After that it returns the assigned
            // value, even when that value is null.
            get => _verticalAlignmentAssigned ? _verticalAlignment : "center";
            set
            {
                _verticalAlignmentAssigned = true;
                _verticalAlignment = value;
            }
        }

        internal string ExplicitVerticalAlignment => _verticalAlignment;

        /// <summary>
        /// Unlike VerticalAlignment, Alignment has no built-in default. It is null unless the JSON
        /// or code sets it.
        /// </summary>
        [JsonProperty("alignment", NullValueHandling = NullValueHandling.Ignore)]
        public string Alignment { get; set; }

        [JsonProperty("spaceBeforePt", NullValueHandling = NullValueHandling.Ignore)]
        public double? SpaceBeforePt { get; set; }

        [JsonProperty("spaceAfterPt", NullValueHandling = NullValueHandling.Ignore)]
        public double? SpaceAfterPt { get; set; }
    }

    /// <summary>
    /// 重复表头行（repeat）
    /// </summary>
    public class FormatTableHeaderRow
    {
        /// <summary>
        /// Both header-row flags are nullable JSON targets. Because of NullValueHandling.Ignore, an
        /// explicit JSON null leaves them unset, so the true defaults still apply.
        /// </summary>
        [JsonProperty("repeatOnEachPage", NullValueHandling = NullValueHandling.Ignore)]
        private bool? _repeatOnEachPage;

        [JsonProperty("treatFirstRowAsHeader", NullValueHandling = NullValueHandling.Ignore)]
        private bool? _treatFirstRowAsHeader;

        /// <summary>
        /// 表头行在每页重复，默认 true
        /// </summary>
        [JsonIgnore]
        public bool RepeatOnEachPage
        {
            // Reads true unless a value was set. ExplicitRepeatOnEachPage then reports null.
            get => _repeatOnEachPage ?? true;
            set => _repeatOnEachPage = value;
        }

        internal bool? ExplicitRepeatOnEachPage => _repeatOnEachPage;

        /// <summary>
        /// 将首行视为表头，默认 true
        /// </summary>
        [JsonIgnore]
        public bool TreatFirstRowAsHeader
        {
            // Reads true unless a value was set, so a table's first row counts as a header by
            // default.
            get => _treatFirstRowAsHeader ?? true;
            set => _treatFirstRowAsHeader = value;
        }

        internal bool? ExplicitTreatFirstRowAsHeader => _treatFirstRowAsHeader;

        /// <summary>
        /// 表头行文本格式
        /// </summary>
        [JsonProperty("cellText", NullValueHandling = NullValueHandling.Ignore)]
        public FormatTableCellText CellText { get; set; }

        /// <summary>
        /// 表头行段落格式
        /// </summary>
        [JsonProperty("cellParagraph", NullValueHandling = NullValueHandling.Ignore)]
        public FormatTableCellParagraph CellParagraph { get; set; }
    }
}
