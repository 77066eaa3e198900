/*
 * Paragraph roles in numeric bands: headings 11–15, signatures 21–23, covers 51–58, captions
 * 61–62, front matter 65–68.
 */
namespace Miravik.Word.Typesetting.AutoFormat.Models
{
 public enum ParagraphRole
 {
 Unknown,
 BodyText,
 Title,
 Subtitle,
 /// <summary>
 /// Heading1 through Heading4 are 11–14, so subtracting 10 gives the level.
 /// </summary>
 Heading1 =11,
 Heading2 =12,
 Heading3 =13,
 Heading4 =14,
 DefinitionDocAnalysisHeadingCandidate =15,
 SignatureName =21,
 SignatureDate =22,
 SignatureLabel =23,
 BodyList =31,
 TableOfContents =41,
 Skip =99,
 CoverProjectName =51,
 CoverDocumentType =52,
 CoverDraftingUnit =53,
 CoverDraftingDate =54,
 CoverTopBlock =55,
 CoverMiddleBlock =56,
 CoverBottomBlock =57,
 CoverMiddleSecondaryBlock =58,
 FigureCaption =61,
 TableCaption =62,
 Appendix =71,
 TailPage =72,
 BrandPage =73,
 /// <summary>
 /// The front-matter roles take 65–68 even though they are declared after BrandPage, which is 73.
 /// </summary>
 FrontMatterLabel =65,
 FrontMatterBody =66,
 FrontMatterList =67,
 FrontMatterField =68
 }
}
