using System;
using Miravik.Mix.Common;
using Xunit;

namespace Miravik.Tests.Mix
{
    /// <summary>批量替换的匹配选项：大小写、整词、通配符、正则与替换文字。</summary>
    public class BatchTextReplaceFileServiceTests
    {
        private static BatchTextReplaceOptions Find(string text, string mode = "literal", bool matchCase = false, bool wholeWord = false, string replace = null)
        {
            return new BatchTextReplaceOptions { FindText = text, MatchMode = mode, MatchCase = matchCase, MatchWholeWord = wholeWord, ReplaceText = replace };
        }

        [Fact]
        public void CountsFollowCaseWholeWordAndWildcards()
        {
            Assert.Equal(3, BatchTextReplaceFileService.CountMatches("Apple apple APPLE", Find("apple")));
            Assert.Equal(1, BatchTextReplaceFileService.CountMatches("Apple apple APPLE", Find("apple", matchCase: true)));
            Assert.Equal(2, BatchTextReplaceFileService.CountMatches("cat category cat.", Find("cat", wholeWord: true)));
            Assert.Equal(1, BatchTextReplaceFileService.CountMatches("钢筋 钢筋笼", Find("钢筋", wholeWord: true)));
            Assert.Equal(1, BatchTextReplaceFileService.CountMatches("a1b a22b ab", Find("a?b", "wildcard")));
            Assert.Equal(3, BatchTextReplaceFileService.CountMatches("a1b a22b ab", Find("a*b", "wildcard")));
            Assert.Equal(1, BatchTextReplaceFileService.CountMatches("a*b axb", Find("a~*b", "wildcard")));
            Assert.Equal(0, BatchTextReplaceFileService.CountMatches("abc", Find("*", "wildcard")));
            Assert.Equal(1, BatchTextReplaceFileService.CountMatches("a.c abc", Find("a.c")));
        }

        [Fact]
        public void ReplaceKeepsLiteralDollarsAndUsesRegexGroups()
        {
            Assert.Equal("01/2024", BatchTextReplaceFileService.Replace("2024-01", Find(@"(\d+)-(\d+)", "regex", replace: "$2/$1")));
            Assert.Equal("价$1元", BatchTextReplaceFileService.Replace("价X元", Find("x", replace: "$1")));
            Assert.Throws<ArgumentException>(() => BatchTextReplaceFileService.CountMatches("x", Find("(", "regex")));
        }

        [Fact]
        public void PopulateMatchesRecordsLocationAndContext()
        {
            var item = new BatchTextReplaceItem();
            BatchTextReplaceFileService.PopulateMatches(item, "第一层钢筋与第二层钢筋", Find("钢筋"), "Sheet1!B3");
            Assert.Equal(2, item.Matches.Count);
            Assert.Equal("Sheet1!B3", item.Matches[0].Location);
            Assert.Equal("钢筋", item.Matches[1].Text);
            Assert.Contains("第二层钢筋", item.Matches[1].Context);
        }
    }
}
