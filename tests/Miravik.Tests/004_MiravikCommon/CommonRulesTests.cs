/*
 * Calls the Miravik.Common helpers directly with fixed inputs and exact expected outputs, one rule
 * per test: date recognition by kind, numbering labels, random person records, QR PNG files, .efav
 * archives, MD5 hashes, Excel colour numbers and header classification. Tests that touch the disk
 * create their files under the temp folder and delete them at the end.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using Miravik.Common;
using Miravik.Model.Enum;
using Xunit;

namespace Miravik.Tests.Common
{
    /// <summary>004's own rules as the jobs call them: dates, numbering, random data, QR codes, zips, hashes, colours.</summary>
    public class CommonRulesTests
    {
        /// <summary>
        /// The same text can pass or fail depending on the kinds allowed: "2024-03-05" is a date as
        /// Numeric but not as Chinese, and "合计" fails even under All.
        /// </summary>
        [Theory]
        [InlineData("2024年3月5日", DateMatchType.Chinese, true)]
        [InlineData("二〇二四年三月", DateMatchType.Chinese, true)]
        [InlineData("2024-03-05", DateMatchType.Numeric, true)]
        [InlineData("2024-03-05", DateMatchType.Chinese, false)]
        [InlineData("Mar 5, 2024", DateMatchType.English, true)]
        [InlineData("合计", DateMatchType.All, false)]
        public void DateMatcher_MatchesOnlyTheRequestedKinds(string text, DateMatchType kinds, bool expected)
        {
            Assert.Equal(expected, new DateMatcher().IsDate(text, kinds));
        }

        [Fact]
        public void DateMatcher_JoinsAListAndLeavesEnglishOutByDefault()
        {
            var m = new DateMatcher();
            // With no kinds given, a list holding a label and a numeric date counts as a date, an
            // English date does not, and an empty list gives false.
            Assert.True(m.IsDate(new[] { "编制日期", "2024/03/05" }));
            Assert.False(m.IsDate(new[] { "5 March 2024" }));
            Assert.False(m.IsDate(new string[0]));
        }

        /// <summary>
        /// En counts in letters with no zero digit: 26 is Z, 27 is AA, so 28 is AB; En3 and En4 are
        /// upper- and lower-case Roman numerals.
        /// </summary>
        [Theory]
        [InlineData(1, NumberEnum.Num, "1.")]
        [InlineData(2, NumberEnum.Num1, "(2)")]
        [InlineData(3, NumberEnum.Num9, "③")]
        [InlineData(12, NumberEnum.Chinese, "十二、")]
        [InlineData(4, NumberEnum.Chinese1, "（四）")]
        [InlineData(28, NumberEnum.En, "AB.")]
        [InlineData(2, NumberEnum.En2, "b)")]
        [InlineData(9, NumberEnum.En3, "IX.")]
        [InlineData(4, NumberEnum.En4, "iv.")]
        public void FormatNumberText_GivesTheStyleLabel(int n, NumberEnum style, string expected)
        {
            Assert.Equal(expected, NumberGenerate.FormatNumberText(n, style));
        }

        [Fact]
        public void FormatNumberText_WrapsPrefixSuffixAndDropsSymbolsOnRequest()
        {
            // Prefix and suffix wrap the whole Chinese2 label with its "、" kept; removeSymbols
            // strips the symbol, leaving the bare numeral for 5; ToLetterNumber(0) gives "0".
            Assert.Equal("第3、条", NumberGenerate.FormatNumberText(3, NumberEnum.Chinese2, "第", "条"));
            Assert.Equal("五", NumberGenerate.FormatNumberText(5, NumberEnum.Chinese, removeSymbols: true));
            Assert.Equal("0", NumberGenerate.ToLetterNumber(0));
        }

        [Fact]
        public void RandomGenerator_MakesTheRequestedColumns()
        {
            var people = new RandomGenerator().GenerateRandomData(20, true, true, true, true);
            Assert.Equal(20, people.Count);
            Assert.All(people, p =>
            {
                Assert.Equal(18, p.IDCard.Length);
                Assert.Matches(@"^1\d{10}$", p.PhoneNumber);
                Assert.Contains(p.Gender, new[] { "male", "female" });
                // Index 16 is the 17th ID digit, and its parity must match Gender: even for
                // "female", odd for "male".
                Assert.Equal(p.Gender == "female", (p.IDCard[16] - '0') % 2 == 0);
                Assert.False(string.IsNullOrEmpty(p.Name));
            });
            var ids = new RandomGenerator().GenerateRandomData(5, true, false, false, false);
            // Only the first flag is set; concatenating the other three fields to "" means each is
            // empty or null.
            Assert.All(ids, p => Assert.Equal("", p.Name + p.PhoneNumber + p.Gender));
        }

        [Fact]
        public void QRCodeHelper_WritesAPngUnderQRCodes()
        {
            var result = QRCodeHelper.GenerateAndSaveQRCode("https://127.0.0.1/test", 4);
            try
            {
                Assert.True(File.Exists(result.FilePath));
                Assert.Equal("QRCodes", Path.GetFileName(Path.GetDirectoryName(result.FilePath)));
                // The first four bytes checked are the PNG file signature.
                byte[] head = File.ReadAllBytes(result.FilePath).Take(4).ToArray();
                Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, head);
                Assert.True(result.Bitmap.Width > 20);
            }
            finally
            {
                // Runs even when an assertion fails, so the bitmap and the file under QRCodes are
                // not left behind.
                result.Bitmap?.Dispose();
                File.Delete(result.FilePath);
            }
        }

        [Fact]
        public void MiravikZipHelper_EfavRoundTrip()
        {
            string dir = NewDir();
            string src = Path.Combine(dir, "素材");
            Directory.CreateDirectory(src);
            File.WriteAllText(Path.Combine(src, "item.txt"), "表格素材");
            string efav = Path.Combine(dir, "pack.efav");
            Assert.True(MiravikZipHelper.CompressToEfav(src, efav).Success);
            Assert.True(MiravikZipHelper.IsValidEfavFile(efav));
            string outDir = Path.Combine(dir, "out");
            Assert.True(MiravikZipHelper.ExtractEfav(efav, outDir).Success);
            // The extracted file is searched for in every subfolder, so the check holds whether or
            // not the archive keeps the source folder name.
            Assert.Equal("表格素材", File.ReadAllText(Directory.GetFiles(outDir, "item.txt", SearchOption.AllDirectories).Single()));
            // A missing source folder is reported through Success being false; an exception here
            // would fail the test.
            Assert.False(MiravikZipHelper.CompressToEfav(Path.Combine(dir, "missing"), efav).Success);
            Directory.Delete(dir, true);
        }

        [Fact]
        public void MD5Class_HashesTextAndFiles()
        {
            Assert.Equal("900150983CD24FB0D6963F7D28E17F72", MD5Class.Encrypt32("abc"));
            // Encrypt16 is characters 9 to 24 of the 32-character upper-case hash.
            Assert.Equal("3CD24FB0D6963F7D", MD5Class.Encrypt16("abc"));
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "abc");
            // The file hash comes back lower-case, and for a file that no longer exists the method
            // returns null.
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", MD5Class.GetMD5HashFromFile(file));
            File.Delete(file);
            Assert.Null(MD5Class.GetMD5HashFromFile(file));
        }

        [Fact]
        public void ColorHelper_ConvertsBetweenRgbAndExcelColours()
        {
            // The Excel number is R + 256·G + 65536·B: #F0A010 gives 240 + 160·256 + 16·65536 =
            // 1089776, and pure blue gives 255·65536 = 16711680.
            Assert.Equal(255, ColorHelper.GetExcelColorFromRGB(255, 0, 0));
            Assert.Equal(1089776, ColorHelper.GetExcelColorFromRGB("#F0A010"));
            Assert.Equal("16711680", ColorHelper.GetExcelColorFromRGBStr(0, 0, 255));
            Color c = ColorHelper.ParseColorFromString("253, 224, 146");
            Assert.Equal("253,224,146", ColorHelper.ColorToRgbString(c));
            // A string with only two components falls to black.
            Assert.Equal(Color.Black.ToArgb(), ColorHelper.ParseColorFromString("1,2").ToArgb());
        }

        [Fact]
        public void FormatterHelper_RecognisesNumbersDatesAndHeaderKinds()
        {
            Assert.True(FormatterHelper.IsNumeric("1,234.5"));
            Assert.False(FormatterHelper.IsNumeric(null));
            // A bare "3-15" counts as a date; the text form needs a leading apostrophe, the
            // formula form an "=" and quotes.
            Assert.True(FormatterHelper.IsDateTime("3-15"));
            Assert.True(FormatterHelper.IsDateTimeText("'3-15"));
            Assert.True(FormatterHelper.IsDateTimeFormula("=\"3-15\""));
            Assert.False(FormatterHelper.IsDateTimeFormula("3-15"));

            var cfg = BeautifulTableConfig.CreateDefault();
            BeautifulTableColumnKind kind;
            // An empty header is classified (true) as Ignore; an unknown header returns false but
            // still sets kind to InferredText.
            Assert.True(BeautifulTableColumnHeaderClassifier.TryClassifyByHeader("", cfg, out kind));
            Assert.Equal(BeautifulTableColumnKind.Ignore, kind);
            Assert.True(BeautifulTableColumnHeaderClassifier.TryClassifyByHeader("序号", cfg, out kind));
            Assert.Equal(BeautifulTableColumnKind.SerialCenter, kind);
            Assert.False(BeautifulTableColumnHeaderClassifier.TryClassifyByHeader("zzz", cfg, out kind));
            Assert.Equal(BeautifulTableColumnKind.InferredText, kind);
        }

        internal static string NewDir()
        {
            // The "N" GUID format gives 32 hex digits without hyphens, so each call gets a fresh
            // folder; callers delete it recursively.
            string dir = Path.Combine(Path.GetTempPath(), "m004-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
