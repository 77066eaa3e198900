namespace Miravik.Word.Controls.ChineseGovDocs
{
    public static partial class NumberingTextConverter
    {
        private sealed partial class ParagraphState
        {
            /// <summary>
            /// Puts back the captured style, then the indents, spacing and alignment. The style goes
            /// first because setting a style resets the paragraph format to the style's own.
            /// </summary>
            public void RestoreAll()
            {
                try
                {
                    if (Style != null)
                    {
                        Paragraph.Style = Style;
                    }
                }
                catch { }

                RestoreParagraphFormat();
            }
        }
    }
}
