using System.Collections.Generic;
using Miravik.Mix.Common;
using Xunit;

namespace Miravik.Tests.Mix
{
    /// <summary>复制文本：单段规整与表格拼接。</summary>
    public class CopyTextServiceTests
    {
        [Fact]
        public void NormalizeTextUnifiesBreaksAndDropsControlCharacters()
        {
            string text = "\r\n  line1\u00A0x  \rline2\vline3\a\u2028end \r\n";
            Assert.Equal("line1 x\nline2\nline3\nend", CopyTextService.NormalizeText(text, new CopyTextOptions()));
            Assert.Equal("", CopyTextService.NormalizeText(null, null));
        }

        [Fact]
        public void TableTextKeepsRowsAndColumnsApart()
        {
            var rows = new List<IList<string>>
            {
                new List<string> { "名称", "说明\t含\n换行", "" },
                new List<string> { "", "12.5" }
            };
            Assert.Equal("名称\t说明 含 换行\n\t12.5", CopyTextService.BuildTableText(rows, null));
        }
    }
}
