/*
 * Plain data holder with four settable properties: an integer Id and three strings, Name,
 * SourceFont and TargetFont.
 */
namespace Miravik.Word.Common
{
    public class CommonFontConversion
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string SourceFont { get; set; }
        public string TargetFont { get; set; }
    }
}
