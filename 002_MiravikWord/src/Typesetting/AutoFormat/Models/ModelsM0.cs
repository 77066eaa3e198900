/*
 * Data holders for the auto-format pipeline, with no behaviour beyond one copy method and one sum.
 * AbnormalLineBreakResult counts how hard line breaks were handled and pushes those counts into a
 * FormatSummary. ParagraphAnalysis is the per-paragraph record that DocumentStructure.Paragraphs
 * keeps in document order. Several of its cached values come paired with a Resolved flag that
 * tells a real cached value apart from the type's default: the list label, font size with
 * alignment, and page-break flags. DocumentStructure and SignatureBlockInfo hold many int
 * positions that start at -1, meaning no position set, plus List<int> index collections that start
 * empty.
 */
using System;
using System.Collections.Generic;

namespace Miravik.Word.Typesetting.AutoFormat.Models
{
    using Word = Microsoft.Office.Interop.Word;

    /// <summary>
    /// 断行处理结果（阶段0.1.1）。
    /// 记录文档中的硬换行（不规范断行）经处理后所转换成的类型计数。
    /// </summary>
    public sealed class AbnormalLineBreakResult
    {
        /// <summary>原样保留的处理数量。</summary>
        public int Preserved { get; set; }

        /// <summary>与相邻正文进行合并。</summary>
        public int Merged { get; set; }
        
        /// <summary>独立转变为独立的、遵循正文样式的段落。</summary>
        public int ConvertedToParagraph { get; set; }

        /// <summary>总处理条数（上述各类别之和）。</summary>
        public int TotalProcessed => Preserved + ConvertedToParagraph + Merged;

        /// <summary>将处理结果写入到统计汇总 FormatSummary 中。</summary>
        public void ApplyToSummary(FormatSummary summary)
        {
            // A null summary is simply ignored, so callers may pass an optional summary without
            // checking it first.
            if (summary == null) return;
            // Only the three category counts are copied; TotalProcessed is not written because it
            // is recomputed from them, e.g. Preserved 2, Merged 3 and ConvertedToParagraph 1 give
            // a total of 6.
            summary.AbnormalLineBreakPreserved = Preserved;
            summary.AbnormalLineBreakConvertedToParagraph = ConvertedToParagraph;
            // These are plain assignments, not additions, so applying two results to the same
            // summary leaves only the second result's counts.
            summary.AbnormalLineBreakMerged = Merged;
        }
    }

    /// <summary>
    /// 段落分析结果，在实体化解析路径使用。
    /// 优先将修改应用于此对象，以避免 COM 计算处理过慢。
    /// </summary>
    public class ParagraphAnalysis
    {
        /// <summary>段落整体索引</summary>
        public int Index { get; set; }

        /// <summary>对应的 Word.Paragraph COM 引用对象，在实体化路径期间可能会变为无效。</summary>
        public Word.Paragraph Paragraph { get; set; }

        /// <summary>段落文本内容</summary>
        public string Text { get; set; }

        /// <summary>段落原始样式名称（提供给样式白名单过滤）。</summary>
        public string OriginalStyleName { get; set; }

        /// <summary>
        /// 将此段落的原始大纲等级保留在报告中。如果为 true，
        /// 则确保不会强制破坏这些原始标题的大纲。
        /// </summary>
        public bool PreserveOriginalOutline { get; set; }

        /// <summary>保留的正文列表段落格式。</summary>
        internal Word.ParagraphFormat PreservedBodyListParagraphFormat { get; set; }

        /// <summary>该段落的原始大纲级别（正文还原为 OutlineLevelBodyText）。</summary>
        public int OriginalOutlineLevel { get; set; } = (int)Word.WdOutlineLevel.wdOutlineLevelBodyText;

        /// <summary>编号方案匹配到文本的模式名称</summary>
        public string DetectedNumberPattern { get; set; }

        /// <summary>根据文本检测到的编号字面值。</summary>
        public string DetectedNumberLiteral { get; set; }

        /// <summary>
        /// 为标题段落分配的理论层级，在 0 到 3 之间：
        /// 级别 0 对应的是一级标题（H1，如 "1"），级别 3 对应的是四级标题（H4，如 "1.2.3.4"）。
        /// </summary>
        public int DetectedNumberLevel { get; set; }

        /// <summary>如果找到数字模式，则显示标题数字的各组成部分。</summary>
        public int[] DetectedNumberParts { get; set; }

        /// <summary>标签判定角色（标题、正文、目录、页眉等）</summary>
        public ParagraphRole Role { get; set; }

        /// <summary>判定此段落是否属于表格、文本框或页眉等容器内部。</summary>
        public bool IsInsideContainer { get; set; }

        /// <summary>判定段落是否为空段落（无实质文本）。</summary>
        public bool IsEmpty { get; set; }

        /// <summary>段落 Range 的范围起止偏移量（实体化输出时若需要可无间隙重新实例化）。</summary>
        public int RangeStart { get; set; }

        /// <summary>结束偏移量</summary>
        public int RangeEnd { get; set; }

        /// <summary>判定段落段前是否有人工分页。</summary>
        public bool HasPageBreakBefore { get; set; }

        /// <summary>判定段落段末是否有人工分页。</summary>
        public bool HasPageBreakAfter { get; set; }

        /// <summary>判定段落人工分页标志是否已解析</summary>
        public bool PageBreakFlagsResolved { get; set; }

        /// <summary>段落 Word 自动编号的缓存标签文本；避免对 <c>Range.ListFormat.ListString</c> 的 Interop 调用</summary>
        public string CachedWordListLabel { get; set; }

        /// <summary>判定项标签是否已判定，避免判定假值</summary>
        public bool WordListLabelResolved { get; set; }

        /// <summary>缓存段落的字号。利用 <c>FontAlignmentResolved</c> 判定是否完成判定。</summary>
        public float CachedFontSize { get; set; }

        /// <summary>缓存判定段落的对齐形式（用于跳过判定）。利用 <c>FontAlignmentResolved</c> 哨兵解析判定是否完成判定。</summary>
        public Word.WdParagraphAlignment CachedAlignment { get; set; } = Word.WdParagraphAlignment.wdAlignParagraphLeft;

        /// <summary>字号和对齐形式是否已判定。</summary>
        public bool FontAlignmentResolved { get; set; }

        /// <summary>
        /// 用于字号缩放的比例 (fontScale)，默认为 1.0。
        /// </summary>
        public double FontSizeScale { get; set; } = 1.0;
    }

    /// <summary>
    /// 步骤 2.1.2 生成的结构化识别数据结构树（结构构建报告）。
    /// </summary>
    public class DocumentStructure
    {
        /// <summary>原始文档的段落分析容器列表（与原文档的一一对应排列）</summary>
        public List<ParagraphAnalysis> Paragraphs { get; set; } = new List<ParagraphAnalysis>();

        /// <summary>在标记化过程中对象实体清理或缺失时所使用的标题编号列表模板（大纲列表）。</summary>
        internal Word.ListTemplate HeadingNumberingTemplate { get; set; }

        /// <summary>用于为正文实时文档建立标题复原索引的文本，避免写入前重建临时的整个区域集合。</summary>
        public string BodyTitleLiveAnchorText { get; set; }

        /// <summary>标题段落数量。</summary>
        public int HeadingCount { get; set; }

        /// <summary>正文段落数量。</summary>
        public int BodyCount { get; set; }

        /// <summary>正文（不包括封面、目录）的起始段落范围</summary>
        public int BodyContentRangeStart { get; set; } = -1;

        /// <summary>文档居中首行主标题段落的索引（如果有则需要确认）</summary>
        public int TitleParagraphIndex { get; set; } = -1;

        /// <summary>推断正文第一个标题的实际位置时使用的实时复原索引。</summary>
        public int BodyTitleLiveAnchorRangeStart { get; set; } = -1;

        /// <summary>副标题段落索引（如果探测成功）</summary>
        public int SubtitleParagraphIndex { get; set; } = -1;

        /// <summary>落款名称段落索引列表。</summary>
        public List<int> SignatureNameIndexes { get; set; } = new List<int>();

        /// <summary>落款日期段落索引列表。</summary>
        public List<int> SignatureDateIndexes { get; set; } = new List<int>();

        /// <summary>资料的主标题（如果已经被判定的可能封面已匹配）。</summary>
        public string CoverTitleText { get; set; }

        /// <summary>封面主规则名称（诊断用）。</summary>
        public string CoverMainRuleName { get; set; }

        /// <summary>是否已完成封面判定。</summary>
        public bool CoverPageEvaluated { get; set; }

        /// <summary>判定该文档是否需要设置封面替身。</summary>
        public bool HasCoverPage { get; set; }

        /// <summary>封面重建的唯一结构决策。</summary>
        public CoverDecision CoverDecision { get; set; }

        /// <summary>
        /// 是否真正探测出属于封面物理范围内部的容器区域。
        /// </summary>
        public bool HasCoverBlock { get; set; }

        /// <summary>封面内容特征判定得分。</summary>
        public double CoverContentScore { get; set; }

        /// <summary>是否可能为封面。</summary>
        public bool IsPossibleCover { get; set; } = false;

        /// <summary>配置的封面主语义结构标识识别模型判定得分。</summary>
        public double CoverStructureScore { get; set; }

        /// <summary>已配置封面的主视觉与页面分布识别判定分。</summary>
        public double CoverLayoutScore { get; set; }

        /// <summary>正文语言特征文本产生的抑制性扣分。</summary>
        public double CoverBodyPenalty { get; set; }

        /// <summary>本次决策证据的结构化文本（记录诊断信息以记录交付日志）</summary>
        public string CoverEvidenceSummary { get; set; }

        /// <summary>是否为合同/协议类文档。</summary>
        public bool IsContractAgreementDocument { get; set; } = false;

        /// <summary>封面起始段落索引。</summary>
        public int CoverStartIndex { get; set; } = -1;

        /// <summary>封面结束段落索引。</summary>
        public int CoverEndIndex { get; set; } = -1;

        /// <summary>封面区块起始段落索引。</summary>
        public int CoverBlockStartIndex { get; set; } = -1;

        /// <summary>封面区块结束段落索引。</summary>
        public int CoverBlockEndIndex { get; set; } = -1;

        /// <summary>标题区块起始段落索引。</summary>
        public int TitleBlockStartIndex { get; set; } = -1;

        /// <summary>标题区块结束段落索引。</summary>
        public int TitleBlockEndIndex { get; set; } = -1;

        /// <summary>封面得分。</summary>
        public double CoverPageScore { get; set; } = -1;

        /// <summary>封面项目名称段落索引。</summary>
        public int CoverProjectNameIndex { get; set; } = -1;

        /// <summary>封面文档类别段落索引。</summary>
        public int CoverDocumentTypeIndex { get; set; } = -1;

        /// <summary>落款段落容器区结构化项目详细信息（如需要）</summary>
        public SignatureBlockInfo SignatureBlock { get; set; }

        /// <summary>编制单位提取文本段落列表定义清单</summary>
        public List<int> CoverDraftingUnitIndexes { get; set; } = new List<int>();

        /// <summary>编制日期提取文本段落列表清单定义</summary>
        public List<int> CoverDraftingDateIndexes { get; set; } = new List<int>();

        /// <summary>封面上部区块段落索引列表。</summary>
        public List<int> CoverTopBlockIndexes { get; set; } = new List<int>();

        /// <summary>封面中部区块段落索引列表。</summary>
        public List<int> CoverMiddleBlockIndexes { get; set; } = new List<int>();

        /// <summary>封面中部次要区块段落索引列表。</summary>
        public List<int> CoverMiddleSecondaryBlockIndexes { get; set; } = new List<int>();

        /// <summary>封面底部区块段落索引列表。</summary>
        public List<int> CoverBottomBlockIndexes { get; set; } = new List<int>();

        /// <summary>判定段落区域中的所有图标题集合</summary>
        public List<int> FigureCaptionIndexes { get; set; } = new List<int>();

        /// <summary>判定段落区域中的所有表标题集合</summary>
        public List<int> TableCaptionIndexes { get; set; } = new List<int>();

        /// <summary>正文起始段落索引。</summary>
        public int BodyStartIndex { get; set; } = -1;

        /// <summary>文档标题候选起始段落索引。</summary>
        public int DocumentTitleCandidateStartIndex { get; set; } = -1;

        /// <summary>附录起始段落索引。</summary>
        public int AppendixStartIndex { get; set; } = -1;

        /// <summary>尾页起始段落索引。</summary>
        public int TailPageStartIndex { get; set; } = -1;

        /// <summary>品牌页起始段落索引。</summary>
        public int BrandPageStartIndex { get; set; } = -1;

        /// <summary>前置内容结束段落索引。</summary>
        public int FrontMatterEndIndex { get; set; } = -1;
    }

    /// <summary>
    /// 落款分块区内部结构描述的详细信息数据容器。
    /// </summary>
    public class SignatureBlockInfo
    {
        /// <summary>版式布局的类别形式（串联句或垂直起头等）。</summary>
        public SignatureBlockLayoutKind LayoutKind { get; set; }

        /// <summary>在全局段落清单中起始标记偏移量。</summary>
        public int StartListIndex { get; set; } = -1;

        /// <summary>在全局段落清单中的截止终结偏移量。</summary>
        public int EndListIndex { get; set; } = -1;
    }
}
