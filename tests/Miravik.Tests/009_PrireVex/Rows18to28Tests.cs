/*
 * Runs PrireVex rows in OfficeHost with HOME set to a temporary folder of the test, so the files
 * the add-in writes under its home and the exports land where the assertions can read them. xUnit
 * makes a new instance for each test: the constructor creates that folder and Dispose deletes it
 * with everything in it. Each script calls a worker, posts JSON actions to its pane by title, and
 * prints the document or the pane replies. The assertions check that text and also the written
 * files; PdfSharp builds the encrypted inputs and reopens the results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Xunit;

namespace Miravik.Tests.PrireVex
{
    /// <summary>
    /// PrireVex rows 18–28 (OCR insertion, PDF passwords and save/close, exports, materials and papers, table
    /// beautification, protection), each run in OfficeHost on a typed document: the gate refuses the click, so the
    /// worker the click hands over is called and its page's actions are posted. Files go to a folder of the test,
    /// which is also the home folder (AppData) of the run.
    /// </summary>
    [Collection("MiravikControls")]
    public class Rows18to28Tests : IDisposable
    {
        /// <summary>
        /// The new GUID gives each test instance a folder of its own.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "miravik-word18-" + Guid.NewGuid().ToString("N"));

        public Rows18to28Tests()
        {
            // CreateDirectory makes _folder and its Desktop subfolder in one call.
            Directory.CreateDirectory(Path.Combine(_folder, "Desktop"));
        }

        public void Dispose()
        {
            // The recursive delete removes every file the run wrote; a file still held open makes
            // it throw an IOException.
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// HOME points the run at _folder, so paths such as .config/Miravik/... in Row25 resolve
        /// inside it; _folder is also passed as the last argument.
        /// </summary>
        private string RunScript(params string[] commands) =>
            OfficeHostScript.Run("009_PrireVex/bin/Debug/PrireVex.dll", commands, new Dictionary<string, string> { ["HOME"] = _folder }, _folder);

        /// <summary>
        /// Gives the full path of a name in the test folder; a name may include a subfolder, as in
        /// pdf/报告.pdf.
        /// </summary>
        private string F(string name) => Path.Combine(_folder, name);

        [Fact]
        public void Row18_RecognisedTable_IsInsertedAtTheCursorOnItsOwnParagraph_NotInsideATable()
        {
            // The recognition service answers "unavailable" (and no picture is copied); the insertion is the add-in's own.
            string output = RunScript(
                "type 第一段 识别结果放这里", "table 1 2 甲 乙",
                "call PrireVex.RibbonUI.PerformOCR",
                "selecttext 识别结果",
                "call PrireVex.RibbonUI.InsertHTMLToCurrentDocument \"<table><tr><td>名称</td><td>数量</td></tr><tr><td>钢筋</td><td>3</td></tr></table>\"",
                "selecttext 甲",
                "call PrireVex.RibbonUI.InsertHTMLToCurrentDocument \"<table><tr><td>x</td></tr></table>\"",
                "print");

            // PerformOCR with no picture copied stops with the "no picture detected" message.
            Assert.Contains("未检测到图片，请先复制再识别。", output);
            // Inserting at 识别结果 splits the first paragraph there: 第一段 keeps its trailing space,
            // the table prints its second row as 钢筋 | 3, and 识别结果放这里 stays a paragraph of its own.
            Assert.Contains("\"第一段 \"", output);
            Assert.Contains("行2: 钢筋 | 3", output);
            Assert.Contains("\"识别结果放这里\"", output);
            // With the cursor in the 甲 cell the insertion is refused, so the document holds two
            // tables: the typed one and the inserted one.
            Assert.Contains("暂不支持在现有表格单元格内执行", output);
            Assert.Contains("2 个表格", output);
        }

        [Fact]
        public void Row19_PdfPasswords_AreRemovedWithTheOpenOrOwnerPassword_AndOpenDocumentsSaved()
        {
            // Both files get the same open password and owner password. 甲 is then unlocked with
            // the open password and 乙 with the owner password, and the wrong password is tried on
            // 甲 first.
            foreach (string name in new[] { "甲.pdf", "乙.pdf" })
            {
                var pdf = new PdfDocument();
                pdf.AddPage();
                pdf.SecuritySettings.UserPassword = "abc123";
                pdf.SecuritySettings.OwnerPassword = "own456";
                pdf.Save(F(name));
            }

            string output = RunScript(
                "type 合同 第一稿",
                "call Miravik.Word.Controls.RFunction.ShowSaveAndClose",
                "post 保存与关闭 {\"action\":\"SaveAll\",\"payload\":{}}",
                "saveas " + F("合同.docx"), "type 补充一行",
                "post 保存与关闭 {\"action\":\"SaveAll\",\"payload\":{}}",
                "call Miravik.Mix.Common.PdfSecurityTaskPaneFactory.Create",
                "post PdfSecurityTaskPaneFactory {\"action\":\"RemovePassword\",\"payload\":{\"filePath\":\"" + F("甲.pdf") + "\",\"password\":\"wrong\"}}",
                "post PdfSecurityTaskPaneFactory {\"action\":\"RemovePassword\",\"payload\":{\"filePath\":\"" + F("甲.pdf") + "\",\"password\":\"abc123\"}}",
                "post PdfSecurityTaskPaneFactory {\"action\":\"RemovePassword\",\"payload\":{\"filePath\":\"" + F("乙.pdf") + "\",\"password\":\"own456\"}}",
                "panes");

            // The first SaveAll meets a document that was never saved and reports it. After saveas
            // and a newly typed line, the second SaveAll saves one document, which DocxText then
            // finds in 合同.docx.
            Assert.Contains("文档尚未保存过", output);
            Assert.Contains("已处理 1 个文档", output);
            Assert.Contains("密码错误或文件无法打开", output);
            foreach (string name in new[] { "甲_去密码.pdf", "乙_去密码.pdf" })
            {
                // Opening each _去密码 copy without supplying a password checks that it is no longer
                // encrypted and still has its single page.
                using (PdfDocument open = PdfReader.Open(F(name), PdfDocumentOpenMode.Import))
                {
                    Assert.Equal(1, open.PageCount);
                }
            }
            Assert.Contains("补充一行", DocxText(F("合同.docx")));
        }

        /// <summary>The text of a .docx the stand-in wrote.</summary>
        private static string DocxText(string docx)
        {
            // A .docx is a zip archive whose body is word/document.xml, so the caller's check is a
            // substring search in raw XML, not in extracted text.
            using (var zip = System.IO.Compression.ZipFile.OpenRead(docx))
            using (var reader = new StreamReader(zip.GetEntry("word/document.xml").Open()))
            {
                return reader.ReadToEnd();
            }
        }

        [Fact]
        public void Row24_Exports_WriteThePdfDocAndPageImages_AndTheBatchPdfOfAPageRange()
        {
            // ^m starts a second page, which the _1/_2 images and the page range 2..2 rely on.
            // answer No replies to the prompt of the first ExportAsPdf, which runs before the
            // document is saved and gives the "save this document before making a copy" message.
            string output = RunScript(
                "type 报告 第一页", "type 正文一^m第二页内容",
                "answer No",
                "call Miravik.Word.Controls.RFunction.ExportAsPdf",
                "saveas " + F("报告.docx"),
                "call Miravik.Word.Controls.RFunction.ExportAsPdf",
                "call Miravik.Word.Controls.RFunction.ExportAsDoc",
                "call Miravik.Word.Controls.RFunction.ExportAsPng",
                "call Miravik.Word.Controls.RFunction.ExportAsJpg",
                "call Miravik.Word.Controls.RFunction.ShowExportPdf",
                "post 导出PDF {\"action\":\"ExecuteExportPdf\",\"payload\":{\"config\":{\"saveLocation\":\"custom\",\"customFolder\":\"" + F("pdf") + "\"},"
                    + "\"items\":[{\"openIndex\":1,\"name\":\"报告.docx\",\"path\":\"" + F("报告.docx") + "\",\"startPage\":2,\"endPage\":2,\"selected\":true}]}}",
                "post 导出PDF {\"action\":\"ExecuteExportPdf\",\"payload\":{\"config\":{},\"items\":[{\"name\":\"x\",\"selected\":false}]}}",
                "call Miravik.Word.Controls.RFunction.ShowExportImage",
                "post 导出图片 {\"action\":\"ExecuteExportImage\",\"payload\":{\"config\":{\"format\":\"JPG\",\"saveLocation\":\"custom\",\"customFolder\":\"" + F("img") + "\",\"exportMode\":\"long\"}}}",
                "wait 500", "panes");

            Assert.Contains("生成副本前请先保存本文档", output);
            // Each export must be non-empty. FileInfo.Length throws if the file is missing, so a
            // missing file also fails the test; the name is the failure message.
            foreach (string name in new[] { "报告.pdf", "报告.doc", "报告_1.png", "报告_2.png", "报告_1.jpg", "报告_2.jpg", "img/报告_长图.jpg" })
            {
                Assert.True(new FileInfo(F(name)).Length > 0, name);
            }
            // pages 2..2 only: the second page's text, not the first's
            string pdf = File.ReadAllText(F("pdf/报告.pdf"));
            // The batch PDF of pages 2..2 holds only the second page's text. Hex writes each
            // character as its four-digit UTF-16 code (第 as 7B2C), and that form is searched in
            // the raw file.
            Assert.Contains(Hex("第二页内容"), pdf);
            Assert.DoesNotContain(Hex("报告"), pdf);
            // The second ExecuteExportPdf has only an unselected item, so it is refused with the
            // "tick at least one file" message.
            Assert.Contains("请至少勾选一个文件。", output);
        }

        /// <summary>
        /// Concatenates X4 codes per char; for example, 报告 gives 62A5544A. A character outside the
        /// BMP would appear as two surrogate codes.
        /// </summary>
        private static string Hex(string text) => string.Concat(text.Select(c => ((int)c).ToString("X4")));

        [Fact]
        public void Row25_MaterialsAndQuestions_AreSaved_AndThePaperInsertedWithItsAnswers()
        {
            string output = RunScript(
                "type 试卷",
                "call Miravik.Word.Controls.CollectText.ShowMaterialLibraryDialog",
                "post 素材收藏 {\"action\":\"SavePlainText\",\"payload\":{\"title\":\"落款\",\"text\":\"此致 敬礼\"}}",
                "post 素材收藏 {\"action\":\"SavePlainText\",\"payload\":{\"title\":\"空的\",\"text\":\"\"}}",
                "call Miravik.Word.Component.QuestionBank.QuestionBankTaskPane.ShowPaperMasterDialog",
                "post 试卷大师 {\"action\":\"SavePaperMasterItem\",\"payload\":{\"type\":\"单选题\",\"title\":\"中国的首都是（ ）。\",\"options\":[{\"key\":\"A\",\"text\":\"北京\"},{\"key\":\"B\",\"text\":\"上海\"}],\"answer\":\"A\",\"tags\":[\"地理\"]}}",
                "post 试卷大师 {\"action\":\"SavePaperMasterItem\",\"payload\":{\"type\":\"判断题\",\"title\":\"地球是圆的。\",\"answer\":\"正确\",\"tags\":[\"地理\"]}}",
                "post 试卷大师 {\"action\":\"GeneratePaperMasterPaper\",\"payload\":{\"query\":{\"tags\":[\"地理\"]},\"counts\":{\"单选题\":1,\"判断题\":2}}}",
                "type 正文",
                "post 试卷大师 {\"action\":\"InsertPaperMasterPaper\",\"payload\":{\"questions\":[{\"id\":1,\"type\":\"单选题\",\"title\":\"中国的首都是（ ）。\","
                    + "\"options\":[{\"key\":\"A\",\"text\":\"北京\"},{\"key\":\"B\",\"text\":\"上海\"}],\"answer\":\"A\"},{\"id\":2,\"type\":\"判断题\",\"title\":\"地球是圆的。\",\"answer\":\"正确\"}]}}",
                "wait 500", "print");

            // SavePlainText writes texts.json under HOME's .config/Miravik folder; the save with
            // empty text is refused.
            Assert.Contains("\"title\": \"落款\"", File.ReadAllText(F(".config/Miravik/SharedMaterials/texts.json")));
            Assert.Contains("文字内容不能为空", output);
            // The question-bank database is created under the same home folder.
            Assert.True(File.Exists(F(".config/Miravik/QuestionBank/ClipWiseQuestionBank.db")));
            // Generation asks for two 判断题, but only one question with the tag is saved, so the
            // reply reports one short.
            Assert.Contains("判断题缺 1 题", output);
            Assert.Contains("\"A. 北京\"", output);
            Assert.Contains("\"参考答案\"", output);
            Assert.Contains("\"1. 正确\"", output);
        }

        [Fact]
        public void Row26_Beautification_StylesTheTableAtTheCursor_AndKeepsItAsALocalStyle()
        {
            string output = RunScript(
                "type 费用表", "table 3 3 项目 数量 金额 钢筋 2 -300 合计 2 -300",
                "selecttext 费用表",
                "call Miravik.Word.Controls.RFunction.ShowBeautification",
                "post 一键美化 {\"action\":\"ApplyStyle\",\"payload\":{\"styleConfig\":{\"headerEnabled\":true}}}",
                "selecttext 钢筋",
                "post 一键美化 {\"action\":\"ApplyStyle\",\"payload\":{\"styleConfig\":{\"headerEnabled\":true,\"headerFillColor\":\"#1F4E79\",\"headerFontColor\":\"#FFFFFF\","
                    + "\"hasTotalRow\":true,\"totalRowFillColor\":\"#DDEBF7\",\"negativeFontColor\":\"#FF0000\"}}}",
                "post 一键美化 {\"action\":\"SaveLocalStyle\",\"payload\":{\"name\":\"蓝色表头\"}}",
                "wait 500", "panes");

            // The first ApplyStyle has the cursor in 费用表, outside the table, and is refused. With
            // the cursor in 钢筋, the second one applies header, total-row and negative-number
            // colours.
            Assert.Contains("请先将光标定位到表格内或选中一张表格", output);
            Assert.Contains("样式应用成功", output);
            // the style read back from the table carries the header colours just applied
            string saved = output.Split('\n').First(l => l.Contains("\"type\":\"SaveLocalStyle\""));
            Assert.Contains("\"headerFillColor\":\"#1F4E79\"", saved);
            Assert.Contains("\"headerFontColor\":\"#FFFFFF\"", saved);
        }

        [Fact]
        public void Row28_Protection_AsksForTheSavedDocument_ProtectsIt_AndAsksForThePasswordToLiftIt()
        {
            string output = RunScript(
                "type 机密文件",
                "call Miravik.Word.Controls.RFunction.SetDocumentPassword",
                "saveas " + F("机密.docx"),
                "call Miravik.Word.Controls.RFunction.SetDocumentPassword",
                "call Miravik.Word.Controls.RFunction.ClearDocumentOpenPassword",
                "call Miravik.Word.Controls.RFunction.RestrictEditing",
                "wait 800",
                "answer Yes",
                "call Miravik.Word.Controls.RFunction.RestrictEditing",
                "wait 1500");

            // SetDocumentPassword on an unsaved document asks for a save first; after saveas it
            // opens the security dialog. The first RestrictEditing opens the restrict-editing
            // dialog. After answer Yes, the second call asks whether to lift protection and then
            // asks for a password.
            Assert.Contains("请先保存文档后再设置密码", output);
            Assert.Contains("[对话框] 安全性", output);
            Assert.Contains("文档打开密码已清除", output);
            Assert.Contains("[对话框] 限制编辑", output);
            Assert.Contains("当前文档已启用保护，需要解除保护吗？", output);
            Assert.Contains("请输入密码！", output);
        }
    }
}
