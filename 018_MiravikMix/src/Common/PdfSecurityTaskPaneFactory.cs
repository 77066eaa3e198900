/*
 * Builds a web-view task pane whose page sends actions to Handle. Handle answers each action with
 * a JSON object holding success and message, plus any result fields. SelectFile opens a file
 * dialog and returns the chosen path. RemovePassword opens the PDF with the given password and
 * saves an unencrypted copy beside it. Unexpected exceptions are logged and sent back as a failure
 * message instead of being thrown to the page.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Miravik.Common;
using Newtonsoft.Json.Linq;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace Miravik.Mix.Common
{
    /// <summary>
    /// “PDF去密码”任务窗格（本地页面 Resources\html\PdfSecurity.html）。
    /// 页面动作：SelectFile → { filePath }；RemovePassword { filePath, password } → { outputPath }（原文件旁的 “名称_去密码.pdf”）。
    /// </summary>
    public static class PdfSecurityTaskPaneFactory
    {
        public static UserControl Create()
        {
            var uc = new WebViewUserControl(MiravikInfo.GetLocalUrl("Resources/html/PdfSecurity.html"));
            uc.RegisterHandler((action, payload, id) => Task.FromResult(Handle(action, payload)));
            return uc;
        }

        private static JToken Handle(string action, JObject payload)
        {
            try
            {
                switch (action)
                {
                    case "SelectFile":
                        using (var dialog = new OpenFileDialog { Title = "选择加密的PDF文件", Filter = "PDF 文件 (*.pdf)|*.pdf" })
                        {
                            if (dialog.ShowDialog() != DialogResult.OK) return Reply(false, "未选择文件");
                            var reply = Reply(true, "已选择文件");
                            reply["filePath"] = dialog.FileName;
                            return reply;
                        }
                    case "RemovePassword":
                        // A missing payload or field gives null, which RemovePassword rejects as
                        // no file chosen.
                        return RemovePassword((string)payload?["filePath"], (string)payload?["password"]);
                    default:
                        return Reply(false, "未知操作：" + action);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("PDF去密码失败：" + action, ex);
                return Reply(false, ex.Message);
            }
        }

        private static JObject RemovePassword(string filePath, string password)
        {
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath)) return Reply(false, "请先选择PDF文件");
            if (string.IsNullOrEmpty(password)) return Reply(false, "请输入PDF密码");
            PdfDocument document;
            try
            {
                // Modify mode works when the password grants full rights.
                document = PdfReader.Open(filePath, password, PdfDocumentOpenMode.Modify);
            }
            catch (PdfReaderException ex)
            {
                // 只给了打开密码（user）时 PDFsharp 不许修改：以导入方式打开，各页复制到一份无密码的新文档。
                try
                {
                    document = new PdfDocument();
                    using (PdfDocument source = PdfReader.Open(filePath, password, PdfDocumentOpenMode.Import))
                    {
                        // Each page of the source is added to the new, unencrypted document.
                        foreach (PdfPage page in source.Pages) document.AddPage(page);
                    }
                }
                catch (PdfReaderException)
                {
                    // Logs the first exception, the one from Modify mode.
                    LogHelper.Error("PDF去密码：打开失败", ex);
                    return Reply(false, "密码错误或文件无法打开");
                }
            }
            // Example: report.pdf gives report_去密码.pdf in the same folder.
            string outputPath = Path.Combine(Path.GetDirectoryName(filePath), Path.GetFileNameWithoutExtension(filePath) + "_去密码.pdf");
            using (document)
            {
                // Runs on both paths, so the saved copy has no encryption and no passwords.
                document.SecurityHandler.SetEncryptionToNoneAndResetPasswords();
                document.Save(outputPath);
            }
            var reply = Reply(true, "已保存无密码文件：" + outputPath);
            reply["outputPath"] = outputPath;
            return reply;
        }

        private static JObject Reply(bool success, string message) => new JObject { ["success"] = success, ["message"] = message };
    }
}
