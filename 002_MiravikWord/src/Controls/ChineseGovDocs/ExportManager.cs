/*
 * Exports the active Word document as a PDF, as a Word 97-2003 .doc copy, or as one PNG or JPG
 * image per page, and can also export only the page that holds the selection as an image. Each
 * format has an interactive method run through WordStaDispatcher.Instance.InvokeAsync, which asks
 * the user to save, confirms overwrites and reports through InfoBox. Each also has a NoUi pair run
 * through WordStaHandler.Instance.InvokeOnSTAAsync, whose core shows no dialogs and returns a
 * JToken object with ok and msg. Both paths share private helpers. SavePdfFileCore and SaveDocFile
 * write the files, page images are built from each page's EnhMetaFileBits on white canvases, and
 * IsExportFileReady confirms that a non-empty file appeared. Page COM objects are released after
 * each use.
 */
using Miravik.Common;
using Miravik.Mix.Controls;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.Office.Interop.Word;
using System.Diagnostics;
using System.Windows.Forms;
using word = Microsoft.Office.Interop.Word;
using Newtonsoft.Json.Linq;

namespace Miravik.Word.Controls.ChineseGovDocs
{
    /// <summary>
    /// Holds only static methods and no fields. Every public method reads app.ActiveDocument when
    /// its work runs, so it acts on whichever document is active at that moment.
    /// </summary>
    public class ExportManager
    {
        /// <summary>
        /// 导出 PDF 副本（支持保存前验证与自动保存）
        /// </summary>
        public static async Task ExportAsPdf()
        {
            // The whole export, including the message boxes and the save dialog, runs inside the
            // callback given to InvokeAsync, and the returned task completes when that callback
            // returns. Errors from path building and the export step are caught below and shown,
            // not passed to the caller.
            await WordStaDispatcher.Instance.InvokeAsync(() =>
            {
                var app = WordStaDispatcher.Instance.GetApplication();
                // Returns early with a warning when there is no application or no active document,
                // so the code below can use doc without further null checks.
                if (app == null || app.ActiveDocument == null)
                {
                    InfoBox.ShowWarning("Word 应用程序或文档未初始化");
                    LogHelper.WriteLog("导出PDF失败：Word应用程序或文档未初始化");
                    return;
                }

                Document doc = app.ActiveDocument;

                // 保存状态验证和自动保存
                if (string.IsNullOrEmpty(doc.Path))
                {
                    // An empty Path means the document has never been written to disk, so there is
                    // no folder to put the PDF beside. The user must agree to save, and choosing
                    // No only logs and returns.
                    if (MessageBox.Show("生成副本前请先保存本文档，要保存文档吗？", "生成PDF副本提示",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    {
                        try
                        {
                            // Only a thrown exception aborts here. Afterwards doc.Path is read
                            // again as the output folder.
                            doc.Save();
                            LogHelper.WriteLog("文档已保存，准备导出PDF");
                        }
                        catch (Exception ex)
                        {
                            string errorMsg = "文档保存失败，无法生成PDF副本。\n错误信息：" + ex.Message;
                            InfoBox.ShowError("导出PDF失败：" + errorMsg);
                            LogHelper.WriteLog("导出PDF失败：" + errorMsg);
                            return;
                        }
                    }
                    else
                    {
                        LogHelper.WriteLog("导出PDF取消：用户选择不保存文档");
                        return;
                    }
                }

                // From here on, any exception from building the path, from the dialogs or from
                // SavePdfFile lands in the catch below and is shown with its message and source.
                try
                {
                    // 获取文档信息
                    string docPath = doc.Path;
                    // Only the base name is kept. For example, Report.docx in C:\Docs gives the
                    // default target C:\Docs\Report.pdf.
                    string originalFileNameWithoutExt = System.IO.Path.GetFileNameWithoutExtension(doc.Name);

                    // 构造默认的 PDF 文件路径
                    string pdfFilePath = System.IO.Path.Combine(docPath, originalFileNameWithoutExt + ".pdf");

                    // 检查文件是否已存在，如果存在则询问覆盖或更改路径
                    if (File.Exists(pdfFilePath))
                    {
                        // This is a three-way choice. Yes keeps the default path and overwrites,
                        // No lets the user pick another file, and Cancel ends the export with only
                        // a log entry.
                        var overwriteResult = MessageBox.Show(
                            $"文件 \r\n{pdfFilePath}\r\n已存在！\r\n\r\n点击\"是\"将覆盖同名文件。\r\n点击\"否\"将打开保存对话框更改路径或文件名。\r\n点击\"取消\"将取消生成副本。",
                            "生成副本时发现同名文件",
                            MessageBoxButtons.YesNoCancel,
                            MessageBoxIcon.Question);

                        if (overwriteResult == DialogResult.No)
                        {
                            // 用户选择更改路径
                            using (var saveFileDialog = new SaveFileDialog())
                            {
                                saveFileDialog.AddExtension = true;
                                saveFileDialog.DefaultExt = "pdf";
                                saveFileDialog.Filter = "PDF 文件 (*.pdf)|*.pdf|所有文件 (*.*)|*.*";
                                saveFileDialog.InitialDirectory = docPath;
                                // FileName is preset to the full default path, so the dialog opens
                                // on the clashing name. If the user then picks another existing
                                // file, the SaveFileDialog's own overwrite prompt, which is on by
                                // default, asks again.
                                saveFileDialog.FileName = pdfFilePath;
                                saveFileDialog.Title = "选择PDF保存位置";

                                // Closing the dialog without OK cancels the whole export rather
                                // than falling back to the default path.
                                if (saveFileDialog.ShowDialog() == DialogResult.OK)
                                {
                                    pdfFilePath = saveFileDialog.FileName;
                                    LogHelper.WriteLog("用户选择新路径：" + pdfFilePath);
                                }
                                else
                                {
                                    LogHelper.WriteLog("导出PDF取消：用户取消选择保存路径");
                                    return;
                                }
                            }
                        }
                        else if (overwriteResult == DialogResult.Cancel)
                        {
                            LogHelper.WriteLog("导出PDF取消：用户选择取消操作");
                            return;
                        }
                        else
                        {
                            // Yes leaves pdfFilePath unchanged, and ExportAsFixedFormat then
                            // writes over the existing file.
                            LogHelper.WriteLog("将覆盖现有文件：" + pdfFilePath);
                        }
                    }

                    // 执行 PDF 导出
                    SavePdfFile(app, doc, pdfFilePath);
                }
                catch (Exception ex)
                {
                    // The error text shows ex.Source as well as the message, while the log gets
                    // the message and stack trace.
                    string error = "生成PDF副本时出错：\r\n" + ex.Message + "\r\n\r\n" + ex.Source;
                    InfoBox.ShowError("导出PDF失败：\r\n" + error);
                    LogHelper.WriteLog($"导出PDF异常：{ex.Message}\n{ex.StackTrace}");
                }
            });
        }

        /// <summary>
        /// 无 UI 导出 PDF，供动态命令调用
        /// </summary>
        /// <param name="pdfFilePath">PDF 输出文件完整路径</param>
        /// <param name="overwrite">是否允许覆盖已存在的文件</param>
        /// <param name="openAfterExport">导出后是否由 Word/WPS 自动打开 PDF</param>
        public static Task<JToken> ExportAsPdfNoUiAsync(string pdfFilePath, bool overwrite = true, bool openAfterExport = false)
        {
            // The NoUi wrapper only schedules the core through InvokeOnSTAAsync and returns its
            // task. Every result from the core, success or failure, is a JToken shaped like {ok,
            // msg}.
            return Miravik.Common.WordStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                return ExportAsPdfNoUiCore(pdfFilePath, overwrite, openAfterExport);
            });
        }

        /// <summary>
        /// Checks the request in a fixed order and returns the first failure as ok=false: no
        /// application or document, then a blank path, a missing output folder, and finally an
        /// existing file when overwrite is false. Unlike ExportAsPdf, it does not require the
        /// document to have been saved, because the caller supplies the output path. Export runs
        /// with the caller's openAfterExport and with showInfoBox false.
        /// </summary>
        private static JToken ExportAsPdfNoUiCore(string pdfFilePath, bool overwrite, bool openAfterExport)
        {
            var app = Miravik.Common.WordStaHandler.Instance.GetApplication();
            if (app == null || app.ActiveDocument == null)
            {
                return JToken.FromObject(new { ok = false, msg = "Word 应用程序或文档未初始化" });
            }

            if (string.IsNullOrWhiteSpace(pdfFilePath))
            {
                return JToken.FromObject(new { ok = false, msg = "PDF 输出路径不能为空" });
            }

            try
            {
                string outputDir = System.IO.Path.GetDirectoryName(pdfFilePath);
                // GetDirectoryName returns an empty string for a bare name such as out.pdf, so a
                // name with no folder part is refused here instead of being resolved against the
                // current directory.
                if (string.IsNullOrWhiteSpace(outputDir) || !System.IO.Directory.Exists(outputDir))
                {
                    return JToken.FromObject(new { ok = false, msg = "输出目录不存在：" + outputDir });
                }

                // When overwrite is true, an existing file is left in place for Word to replace.
                if (System.IO.File.Exists(pdfFilePath) && !overwrite)
                {
                    return JToken.FromObject(new { ok = false, msg = "目标文件已存在且不允许覆盖：" + pdfFilePath });
                }

                Document doc = app.ActiveDocument;
                SavePdfFileCore(app, doc, pdfFilePath, openAfterExport, false);
                if (!IsExportFileReady(pdfFilePath))
                {
                    LogHelper.WriteLog("PDF 导出调用已返回，但未生成有效输出文件：" + pdfFilePath);
                    return JToken.FromObject(new { ok = false, msg = "PDF 导出未生成有效文件，请检查 Word/WPS 的 PDF 导出组件。" });
                }

                // ok=true is returned only after SavePdfFileCore finished without throwing and the
                // file passed IsExportFileReady.
                return JToken.FromObject(new { ok = true, msg = "PDF 导出成功：" + pdfFilePath });
            }
            catch (Exception ex)
            {
                // Any exception, including the IOException that SavePdfFileCore throws for a
                // missing or empty output, becomes ok=false with the exception message.
                LogHelper.WriteLog($"ExportAsPdfNoUiCore异常：{ex.Message}\n{ex.StackTrace}");
                return JToken.FromObject(new { ok = false, msg = "PDF 导出失败：" + ex.Message });
            }
        }

        /// <summary>
        /// 保存 PDF 文件的核心逻辑
        /// </summary>
        private static void SavePdfFile(word.Application app, word.Document doc, string pdfFilePath)
        {
            // The interactive path always asks Word to open the PDF after export and always shows
            // the success box.
            SavePdfFileCore(app, doc, pdfFilePath, true, true);
        }

        /// <summary>
        /// Writes the whole active document to pdfFilePath with ExportAsFixedFormat, then checks
        /// that a non-empty file exists and throws IOException if it does not. The status bar and
        /// log are updated before and after. Every exception is logged and rethrown, so each caller
        /// chooses how to report it: the interactive method shows it, and the NoUi core converts it
        /// to ok=false.
        /// </summary>
        private static void SavePdfFileCore(
            word.Application app,
            word.Document doc,
            string pdfFilePath,
            bool openAfterExport,
            bool showInfoBox)
        {
            try
            {
                app.StatusBar = "正在生成 PDF 格式副本...";
                LogHelper.WriteLog("开始导出PDF：" + pdfFilePath);

                // The export is optimised for print and covers the whole document, so From and To
                // are ignored. It writes document content without markup, leaves out document
                // properties and IRM, builds bookmarks from headings and adds structure tags.
                // Fonts that cannot be embedded are drawn as bitmaps, and PDF/A conformance is
                // off.
                doc.ExportAsFixedFormat(
                    OutputFileName: pdfFilePath,
                    ExportFormat: WdExportFormat.wdExportFormatPDF,
                    OpenAfterExport: openAfterExport,
                    OptimizeFor: WdExportOptimizeFor.wdExportOptimizeForPrint,
                    Range: WdExportRange.wdExportAllDocument,
                    From: 0,
                    To: 0,
                    Item: WdExportItem.wdExportDocumentContent,
                    IncludeDocProps: false,
                    KeepIRM: false,
                    CreateBookmarks: WdExportCreateBookmarks.wdExportCreateHeadingBookmarks,
                    DocStructureTags: true,
                    BitmapMissingFonts: true,
                    UseISO19005_1: false);

                // The call returning is not taken as proof of output, so success is reported only
                // once the file exists with a length above zero.
                if (!IsExportFileReady(pdfFilePath))
                {
                    throw new IOException("PDF 导出未生成有效文件，请检查 Word/WPS 的 PDF 导出组件。");
                }

                app.StatusBar = "已生成 PDF 格式副本：" + pdfFilePath;
                LogHelper.WriteLog("PDF导出成功：" + pdfFilePath);

                // 显示成功消息
                if (showInfoBox)
                {
                    InfoBox.ShowInfo("PDF文档已成功生成！\n保存位置：\n" + pdfFilePath);
                }
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog($"SavePdfFileCore执行失败：{ex.Message}\n{ex.StackTrace}");
                // A bare throw keeps the original stack trace for the caller's handler.
                throw;
            }
        }

        /// <summary>
        /// 导出 PNG 图片副本（带进度显示）
        /// </summary>
        public static async Task ExportAsPng()
        {
            // Writes one PNG per page beside the saved document, named base_1.png, base_2.png and
            // so on, while a progress form is shown. A failing page is counted rather than
            // stopping the loop, and the folder is opened when at least one page succeeded.
            await WordStaDispatcher.Instance.InvokeAsync(() =>
            {
                var app = WordStaDispatcher.Instance.GetApplication();
                if (app == null || app.ActiveDocument == null)
                {
                    InfoBox.ShowWarning("Word 应用程序或文档未初始化");
                    LogHelper.WriteLog("导出PNG失败：Word应用程序或文档未初始化");
                    return;
                }

                Document doc = app.ActiveDocument;

                // 保存状态验证和自动保存
                if (string.IsNullOrEmpty(doc.Path))
                {
                    // This is the same save gate as in ExportAsPdf. Without a path there is no
                    // folder for the page images, and declining stops the export.
                    if (MessageBox.Show("生成副本前请先保存本文档，要保存文档吗？", "生成PNG副本提示",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    {
                        try
                        {
                            doc.Save();
                            LogHelper.WriteLog("文档已保存，准备导出PNG图片");
                        }
                        catch (Exception ex)
                        {
                            string errorMsg = "文档保存失败，无法生成PNG副本。\n错误信息：" + ex.Message;
                            InfoBox.ShowError(errorMsg);
                            LogHelper.WriteLog("导出PNG失败：" + errorMsg);
                            return;
                        }
                    }
                    else
                    {
                        LogHelper.WriteLog("导出PNG取消：用户选择不保存文档");
                        return;
                    }
                }

                try
                {
                    // 获取文档信息
                    string docPath = doc.Path;
                    // The base has no extension because the loop appends _n.png. Report.docx in
                    // C:\Docs gives C:\Docs\Report_1.png for page 1.
                    string originalFileNameWithoutExt = System.IO.Path.GetFileNameWithoutExtension(doc.Name);

                    // 构造默认的图片文件路径基础部分
                    string imgFilePathBase = System.IO.Path.Combine(docPath, originalFileNameWithoutExt);

                    // 获取文档页面
                    Pages pages = doc.ActiveWindow.ActivePane.Pages;
                    // The count comes straight from the active pane, without the Repaginate step
                    // that TryPreparePagesForImageExport performs, so it reflects the layout Word
                    // has at this moment.
                    int pageCount = pages.Count;

                    // Zero pages ends the export with a warning before any file is checked or
                    // written.
                    if (pageCount == 0)
                    {
                        InfoBox.ShowWarning("文档没有页面，无法生成图片。");
                        LogHelper.WriteLog("导出PNG取消：文档页面数为0");
                        return;
                    }

                    // The overwrite question is asked once for the whole run, before any file is
                    // written, so answering No leaves every existing image untouched.
                    if (!ConfirmImagePageOverwrite(imgFilePathBase, pageCount, "png"))
                    {
                        return;
                    }

                    LogHelper.WriteLog($"开始导出PNG图片，共 {pageCount} 页");

                    int successCount = 0;
                    int failCount = 0;

                    // 显示进度窗体
                    using (Miravik.Mix.ProgressForm progressForm = new Miravik.Mix.ProgressForm("正在导出PNG图片", $"准备导出文档，共 {pageCount} 页..."))
                    {
                        // Show and Refresh make the form paint before the first page conversion
                        // starts.
                        progressForm.Show();
                        progressForm.Refresh();

                        // 逐页导出图片
                        for (int i = 1; i <= pageCount; i++)
                        {
                            // Each page has its own try block, so a failing page is logged,
                            // counted in failCount, and the loop moves on to the next page.
                            try
                            {
                                // 计算并更新进度
                                int progress = (int)((double)(i - 1) / pageCount * 100);
                                // Progress is the share of pages already finished. With 4 pages it
                                // reads 0, 25, 50 and 75 as pages 1 to 4 start, and 100 is set
                                // after the loop.
                                progressForm.UpdateProgress(progress, $"正在导出第 {i}/{pageCount} 页...");
                                app.StatusBar = $"正在将页面转换成图片 {i}/{pageCount}...";

                                // 获取当前页
                                Page page = null;
                                try
                                {
                                    // The Pages collection is 1-based, which matches i running
                                    // from 1 to pageCount.
                                    page = pages[i];
                                    // EnhMetaFileBits gives the page as enhanced metafile bytes.
                                    // Image.FromStream needs its stream open for as long as the
                                    // image is used, which is why img is nested inside the
                                    // stream's using block.
                                    using (MemoryStream ms = new MemoryStream((byte[])page.EnhMetaFileBits))
                                    {
                                        using (Image img = Image.FromStream(ms))
                                        {
                                            // 根据图片方向确定A4尺寸，直接使用常用的A4分辨率
                                            int a4Width = GetPageExportTargetWidth(img);
                                            // The target size depends only on orientation. A page
                                            // wider than it is tall becomes 1754 by 1240 pixels,
                                            // and any other page becomes 1240 by 1754, whatever
                                            // its own pixel size.
                                            int a4Height = GetPageExportTargetHeight(img);

                                            // 保存图片文件路径
                                            string output = $"{imgFilePathBase}_{i}.png";

                                            using (Bitmap bitmap = CreatePageBitmapWithWhiteBackground(img, a4Width, a4Height))
                                            {
                                                // The file name comes only from the base and i. Once
                                                // ConfirmImagePageOverwrite has passed, an existing
                                                // file with that name is replaced without another
                                                // prompt.
                                                bitmap.Save(output, ImageFormat.Png);
                                                LogHelper.WriteLog($"第 {i} 页导出成功：{output}");
                                                successCount++;
                                            }
                                        }
                                    }

                                    // 刷新界面，避免卡顿
                                    System.Windows.Forms.Application.DoEvents();
                                }
                                finally
                                {
                                    // The page COM object is released in finally, so a failed
                                    // conversion of page i does not leave it referenced while the
                                    // loop continues.
                                    if (page != null)
                                    {
                                        try { Marshal.ReleaseComObject(page); } catch { }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                LogHelper.WriteLog($"第 {i} 页导出失败：{ex.Message}");
                                failCount++;
                            }
                        }
                        // This is reached after the loop whatever the failure count, and the using
                        // block then disposes the form.
                        progressForm.UpdateProgress(100, "导出完成！");
                    }

                    // 显示导出结果
                    string resultMessage = "文档转图片已完成！\n\n" +
                        $"成功：{successCount} 页\n" +
                        $"失败：{failCount} 页\n\n" +
                        $"保存位置：{docPath}";

                    app.StatusBar = "文档转图片已完成，请在打开的文件夹中查看";
                    LogHelper.WriteLog($"PNG导出完成 - 成功{successCount}页，失败{failCount}页");

                    // The summary is shown and the folder opened only when at least one page was
                    // written. If every page failed, only an error box appears.
                    if (successCount > 0)
                    {
                        InfoBox.ShowInfo(resultMessage);
                        try
                        {
                            // Process.Start with a folder path asks the shell to open that folder.
                            // A failure here is only logged, because the images are already
                            // written.
                            Process.Start(docPath);
                        }
                        catch (Exception ex)
                        {
                            LogHelper.WriteLog("打开文件夹失败：" + ex.Message);
                        }
                    }
                    else
                    {
                        InfoBox.ShowError("所有页面导出失败，请查看日志了解详情。");
                    }
                }
                catch (Exception ex)
                {
                    InfoBox.ShowError("生成PNG图片时出错：\n" + ex.Message);
                    LogHelper.WriteLog($"导出PNG异常：{ex.Message}\n{ex.StackTrace}");
                    // After an unexpected error, the status bar is left showing the exception
                    // message.
                    app.StatusBar = ex.Message;
                }
            });
        }

        /// <summary>
        /// 无 UI 导出 PNG 图片，供动态命令调用
        /// </summary>
        /// <param name="outputDirectory">输出目录</param>
        /// <param name="fileNamePrefix">图片文件名前缀；为空时使用源文档名</param>
        public static Task<JToken> ExportAsPngNoUiAsync(string outputDirectory, string fileNamePrefix = null)
        {
            // Uses the same wrapper pattern as the PDF NoUi method. fileNamePrefix may be null, in
            // which case the document name is used.
            return Miravik.Common.WordStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                return ExportAsPngNoUiCore(outputDirectory, fileNamePrefix);
            });
        }

        /// <summary>
        /// Writes one PNG per page into outputDirectory, using the same orientation-based size and
        /// white canvas as ExportAsPng. It shows no prompts or progress form and first repaginates
        /// through TryPreparePagesForImageExport. The document need not be saved, and existing
        /// files with the same names are overwritten. It returns ok=true when at least one page
        /// succeeded, with both counts in msg, and ok=false when none did.
        /// </summary>
        private static JToken ExportAsPngNoUiCore(string outputDirectory, string fileNamePrefix)
        {
            var app = Miravik.Common.WordStaHandler.Instance.GetApplication();
            if (app == null || app.ActiveDocument == null)
            {
                return JToken.FromObject(new { ok = false, msg = "Word 应用程序或文档未初始化" });
            }

            // A blank or missing outputDirectory is refused before any page work starts. The
            // folder is never created.
            if (string.IsNullOrWhiteSpace(outputDirectory) || !System.IO.Directory.Exists(outputDirectory))
            {
                return JToken.FromObject(new { ok = false, msg = "输出目录不存在：" + outputDirectory });
            }

            try
            {
                Document doc = app.ActiveDocument;
                // A false result covers both zero pages and a failure to read the collection, and
                // both are reported with the same no-pages message.
                if (!TryPreparePagesForImageExport(doc, out Pages pages, out int pageCount))
                {
                    return JToken.FromObject(new { ok = false, msg = "文档没有页面，无法生成图片。" });
                }
                // The prefix is cleaned of invalid file name characters. A caller prefix such as
                // a:b becomes a_b, giving a_b_1.png for page 1.
                string baseFileName = BuildSafeImageFileNamePrefix(fileNamePrefix, doc.Name);

                int successCount = 0;
                int failCount = 0;

                // This is the same per-page try as the interactive loop: a page failure is logged
                // and counted, and the loop continues.
                for (int i = 1; i <= pageCount; i++)
                {
                    try
                    {
                        Page page = null;
                        try
                        {
                            page = pages[i];
                            using (MemoryStream ms = new MemoryStream((byte[])page.EnhMetaFileBits))
                            {
                                using (Image img = Image.FromStream(ms))
                                {
                                    int a4Width = GetPageExportTargetWidth(img);
                                    int a4Height = GetPageExportTargetHeight(img);

                                    // For outputDirectory C:\Out and baseFileName Report, page 3
                                    // is written to C:\Out\Report_3.png.
                                    string output = System.IO.Path.Combine(outputDirectory, $"{baseFileName}_{i}.png");
                                    using (Bitmap bitmap = CreatePageBitmapWithWhiteBackground(img, a4Width, a4Height))
                                    {
                                        bitmap.Save(output, ImageFormat.Png);
                                        // Each saved page is verified. A missing or empty file
                                        // throws IOException, which the per-page catch counts as a
                                        // failure.
                                        if (!IsExportFileReady(output))
                                        {
                                            throw new IOException("PNG 导出未生成有效文件：" + output);
                                        }
                                        successCount++;
                                    }
                                }
                            }
                        }
                        finally
                        {
                            if (page != null)
                            {
                                // The page is released whether or not its save succeeded. A
                                // failing release is ignored so that it cannot count the page as
                                // failed.
                                try { Marshal.ReleaseComObject(page); } catch { }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        LogHelper.WriteLog($"ExportAsPngNoUiCore：第 {i} 页导出失败：{ex.Message}");
                        failCount++;
                    }
                }

                // No successful page gives ok=false. Partial success still returns ok=true, so
                // callers must read msg for the failure count.
                if (successCount <= 0)
                {
                    return JToken.FromObject(new { ok = false, msg = "所有页面导出失败，请查看日志了解详情。" });
                }

                return JToken.FromObject(new
                {
                    ok = true,
                    msg = $"PNG 导出完成：成功 {successCount} 页，失败 {failCount} 页。输出目录：{outputDirectory}"
                });
            }
            catch (Exception ex)
            {
                // This catches failures outside the page loop, such as reading doc.Name.
                LogHelper.WriteLog($"ExportAsPngNoUiCore异常：{ex.Message}\n{ex.StackTrace}");
                return JToken.FromObject(new { ok = false, msg = "PNG 导出失败：" + ex.Message });
            }
        }

        /// <summary>
        /// 导出为 Word 97-2003 格式 (.doc)，确保向后兼容性
        /// 使用 .doc 格式保存，该格式仍然兼容 Word 2003 及更早版本
        /// </summary>
        public static async Task ExportAsDoc()
        {
            // Writes a Word 97-2003 copy beside the saved document, with the same save and
            // overwrite prompts as ExportAsPdf. SaveDocFile then does the conversion with
            // showInfoBox true. The open document keeps its own file and format.
            await WordStaDispatcher.Instance.InvokeAsync(() =>
            {
                var app = WordStaDispatcher.Instance.GetApplication();
                if (app == null || app.ActiveDocument == null)
                {
                    InfoBox.ShowWarning("Word 应用程序或文档未初始化");
                    LogHelper.WriteLog("导出DOC失败：Word应用程序或文档未初始化");
                    return;
                }

                Document doc = app.ActiveDocument;

                // 保存状态验证和自动保存
                if (string.IsNullOrEmpty(doc.Path))
                {
                    // This is the same save gate as in the other exports. An unsaved document has
                    // no folder for the .doc copy.
                    if (MessageBox.Show("生成副本前请先保存本文档，要保存文档吗？", "生成DOC副本提示",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    {
                        try
                        {
                            doc.Save();
                            LogHelper.WriteLog("文档已保存，准备导出DOC格式");
                        }
                        catch (Exception ex)
                        {
                            string errorMsg = "文档保存失败，无法生成DOC副本。\n错误信息：" + ex.Message;
                            InfoBox.ShowError(errorMsg);
                            LogHelper.WriteLog("导出DOC失败：" + errorMsg);
                            return;
                        }
                    }
                    else
                    {
                        LogHelper.WriteLog("导出DOC取消：用户选择不保存文档");
                        return;
                    }
                }

                try
                {
                    // 获取文档信息
                    string docPath = doc.Path;
                    string docName = doc.Name;
                    string originalFilePath = System.IO.Path.Combine(docPath, docName);

                    // 构造默认的 DOC 文件路径
                    string fileNameWithoutExt = System.IO.Path.GetFileNameWithoutExtension(docName);
                    // Report.docx in C:\Docs gives C:\Docs\Report.doc. If the source is already
                    // Report.doc, the default target is the source file itself, which triggers the
                    // overwrite prompt below.
                    string docFilePath = System.IO.Path.Combine(docPath, fileNameWithoutExt + ".doc");

                    // 检查文件是否已存在，如果存在则询问覆盖或更改路径
                    if (File.Exists(docFilePath))
                    {
                        // Yes, No and Cancel are handled as in the PDF export.
                        var overwriteResult = MessageBox.Show(
                            $"文件 \r\n{docFilePath}\r\n已存在！\r\n\r\n点击\"是\"将覆盖同名文件。\r\n点击\"否\"将打开保存对话框更改路径或文件名。\r\n点击\"取消\"将取消生成副本。",
                            "生成副本时发现同名文件",
                            MessageBoxButtons.YesNoCancel,
                            MessageBoxIcon.Question);

                        if (overwriteResult == DialogResult.No)
                        {
                            // 用户选择更改路径
                            using (var saveFileDialog = new SaveFileDialog())
                            {
                                saveFileDialog.AddExtension = true;
                                saveFileDialog.DefaultExt = "doc";
                                saveFileDialog.Filter = "Word97-2003格式文档 (*.doc)|*.doc|所有文件 (*.*)|*.*";
                                saveFileDialog.InitialDirectory = docPath;
                                saveFileDialog.FileName = docFilePath;
                                saveFileDialog.Title = "选择DOC保存位置";

                                if (saveFileDialog.ShowDialog() == DialogResult.OK)
                                {
                                    docFilePath = saveFileDialog.FileName;
                                    LogHelper.WriteLog("用户选择新路径：" + docFilePath);
                                }
                                else
                                {
                                    LogHelper.WriteLog("导出DOC取消：用户取消选择保存路径");
                                    return;
                                }
                            }
                        }
                        else if (overwriteResult == DialogResult.Cancel)
                        {
                            LogHelper.WriteLog("导出DOC取消：用户选择取消操作");
                            return;
                        }
                        else
                        {
                            LogHelper.WriteLog("将覆盖现有文件：" + docFilePath);
                        }
                    }

                    // 执行 DOC 导出
                    SaveDocFile(app, doc, docFilePath, originalFilePath, true);
                }
                catch (Exception ex)
                {
                    // Exceptions rethrown by SaveDocFile arrive here, after its finally has
                    // already closed and deleted the temporary copy.
                    InfoBox.ShowError("生成DOC副本时出错：\n" + ex.Message);
                    LogHelper.WriteLog($"导出DOC异常：{ex.Message}\n{ex.StackTrace}");
                }
            });
        }

        /// <summary>
        /// 无 UI 导出 DOC，供动态命令调用
        /// </summary>
        /// <param name="docFilePath">DOC 输出文件完整路径</param>
        /// <param name="overwrite">是否允许覆盖已存在的文件</param>
        public static Task<JToken> ExportAsDocNoUiAsync(string docFilePath, bool overwrite = true)
        {
            // The wrapper only schedules ExportAsDocNoUiCore and returns its {ok, msg} result.
            return Miravik.Common.WordStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                return ExportAsDocNoUiCore(docFilePath, overwrite);
            });
        }

        /// <summary>
        /// Checks the same request rules as the PDF core, then also refuses a document that has
        /// never been saved. No dialog is shown, and SaveDocFile runs with showInfoBox false.
        /// </summary>
        private static JToken ExportAsDocNoUiCore(string docFilePath, bool overwrite)
        {
            var app = Miravik.Common.WordStaHandler.Instance.GetApplication();
            if (app == null || app.ActiveDocument == null)
            {
                return JToken.FromObject(new { ok = false, msg = "Word 应用程序或文档未初始化" });
            }

            if (string.IsNullOrWhiteSpace(docFilePath))
            {
                return JToken.FromObject(new { ok = false, msg = "DOC 输出路径不能为空" });
            }

            try
            {
                string outputDir = System.IO.Path.GetDirectoryName(docFilePath);
                if (string.IsNullOrWhiteSpace(outputDir) || !System.IO.Directory.Exists(outputDir))
                {
                    return JToken.FromObject(new { ok = false, msg = "输出目录不存在：" + outputDir });
                }

                if (System.IO.File.Exists(docFilePath) && !overwrite)
                {
                    return JToken.FromObject(new { ok = false, msg = "目标文件已存在且不允许覆盖：" + docFilePath });
                }

                Document doc = app.ActiveDocument;
                string docPath = doc.Path;
                string docName = doc.Name;
                // originalFilePath is null when Path is empty, so the next check fails exactly for
                // documents that have never been saved.
                string originalFilePath = string.IsNullOrEmpty(docPath) ? null : System.IO.Path.Combine(docPath, docName);
                if (string.IsNullOrWhiteSpace(originalFilePath))
                {
                    return JToken.FromObject(new { ok = false, msg = "请先保存当前文档后再导出 DOC 副本。" });
                }

                SaveDocFile(app, doc, docFilePath, originalFilePath, false);
                return JToken.FromObject(new { ok = true, msg = "DOC 导出成功：" + docFilePath });
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog($"ExportAsDocNoUiCore异常：{ex.Message}\n{ex.StackTrace}");
                return JToken.FromObject(new { ok = false, msg = "DOC 导出失败：" + ex.Message });
            }
        }

        /// <summary>
        /// 保存 DOC 文件的核心逻辑 - 使用 Word97-2003 格式确保兼容性
        /// </summary>
        private static void SaveDocFile(
            word.Application app,
            word.Document doc,
            string docFilePath,
            string originalFilePath,
            bool showInfoBox)
        {
            // Creates the .doc through a throwaway copy so the user's open document keeps its
            // binding. SaveAs2 on a Word document rebinds that document to the new file, so it is
            // called only on a hidden, read-only document opened from a temporary .docx. Pending
            // edits are saved to the source first so the copy includes them. In finally, the
            // temporary document is closed and released and its file deleted, whether or not the
            // export worked. Exceptions are logged and rethrown.
            Document exportDoc = null;
            string tempDocxPath = null;

            try
            {
                app.StatusBar = "正在生成 Word97-2003 格式副本...";
                LogHelper.WriteLog("开始导出DOC格式：" + docFilePath);

                object filePath = docFilePath;
                // wdFormatDocument97 selects the Word 97-2003 binary format. The other SaveAs2
                // arguments are Type.Missing, so Word uses its defaults for them.
                object fileFormat = WdSaveFormat.wdFormatDocument97;
                object missing = Type.Missing;

                // Saved is false when the source has unsaved edits. Saving them writes the user's
                // own file, so running this export also commits those edits.
                if (!doc.Saved)
                {
                    LogHelper.WriteLog("DOC export: saving pending source document changes before creating export copy.");
                    doc.Save();
                }

                // Guid format N gives 32 hex digits without hyphens, so each export gets a
                // distinct file name in the system temp folder.
                tempDocxPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".docx");
                doc.SaveCopyAs(FileName: tempDocxPath);

                object tempDocxFilePath = tempDocxPath;
                // The copy is opened read-only, invisible and without being added to the recent
                // files list, so the user never sees it. ReadOnly blocks only saving over the
                // opened file, so SaveAs2 to another path still works.
                exportDoc = app.Documents.Open(
                    FileName: tempDocxFilePath,
                    ReadOnly: true,
                    AddToRecentFiles: false,
                    Visible: false);

                exportDoc.SaveAs2(ref filePath, ref fileFormat, ref missing, ref missing, ref missing,
                    ref missing, ref missing, ref missing, ref missing, ref missing,
                    ref missing, ref missing, ref missing, ref missing, ref missing,
                    ref missing, ref missing);

                // As with the PDF export, success requires an existing file with a length above
                // zero, not just a returned call.
                if (!IsExportFileReady(docFilePath))
                {
                    throw new IOException("DOC 导出未生成有效文件，请检查 Word/WPS 的兼容保存组件。");
                }

                app.StatusBar = "已生成 Word97-2003 格式副本：" + docFilePath;
                LogHelper.WriteLog("DOC格式保存成功：" + docFilePath);

                // 显示成功消息
                if (showInfoBox)
                {
                    InfoBox.ShowInfo("Word97-2003 格式文档已成功生成！\n保存位置：\n" + docFilePath +
                        "\n\n该格式兼容 Word 2003 及更早版本。");
                }
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog($"SaveDocFile执行失败：{ex.Message}\n{ex.StackTrace}");
                throw;
            }
            finally
            {
                // Close with wdDoNotSaveChanges discards anything on the temporary document. A
                // close failure is only logged, and ReleaseComObject runs in the inner finally
                // either way.
                if (exportDoc != null)
                {
                    try
                    {
                        object saveChanges = WdSaveOptions.wdDoNotSaveChanges;
                        object missing = Type.Missing;
                        exportDoc.Close(ref saveChanges, ref missing, ref missing);
                    }
                    catch (Exception ex)
                    {
                        LogHelper.WriteLog("关闭 DOC 导出临时文档失败：" + ex.Message);
                    }
                    finally
                    {
                        try { Marshal.ReleaseComObject(exportDoc); } catch { }
                    }
                }

                // tempDocxPath is set before SaveCopyAs, so this block also runs when the copy
                // failed partway. File.Exists covers the case where nothing was written.
                if (!string.IsNullOrWhiteSpace(tempDocxPath))
                {
                    try
                    {
                        if (File.Exists(tempDocxPath))
                        {
                            File.Delete(tempDocxPath);
                        }
                    }
                    catch (Exception cleanupEx)
                    {
                        LogHelper.WriteLog("删除 DOC 导出临时副本失败：" + cleanupEx.Message);
                    }
                }
            }
        }

        /// <summary>
        /// 导出 JPG 图片副本（带进度显示）
        /// </summary>
        public static async Task ExportAsJpg()
        {
            // Follows the same flow as ExportAsPng. Each page is drawn on a default-format bitmap
            // whose recorded resolution comes from the DPI setting, and is saved as JPEG.
            await WordStaDispatcher.Instance.InvokeAsync(() =>
            {
                var app = WordStaDispatcher.Instance.GetApplication();
                if (app == null || app.ActiveDocument == null)
                {
                    InfoBox.ShowWarning("Word 应用程序或文档未初始化");
                    LogHelper.WriteLog("导出JPG失败：Word应用程序或文档未初始化");
                    return;
                }

                Document doc = app.ActiveDocument;

                // 保存状态验证和自动保存
                if (string.IsNullOrEmpty(doc.Path))
                {
                    if (MessageBox.Show("生成副本前请先保存本文档，要保存文档吗？", "生成JPG副本提示",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    {
                        try
                        {
                            doc.Save();
                            LogHelper.WriteLog("文档已保存，准备导出JPG图片");
                        }
                        catch (Exception ex)
                        {
                            string errorMsg = "文档保存失败，无法生成JPG副本。\n错误信息：" + ex.Message;
                            InfoBox.ShowError(errorMsg);
                            LogHelper.WriteLog("导出JPG失败：" + errorMsg);
                            return;
                        }
                    }
                    else
                    {
                        LogHelper.WriteLog("导出JPG取消：用户选择不保存文档");
                        return;
                    }
                }

                try
                {
                    // 获取DPI配置
                    float dpi = 150; // 默认值
                    // Reading the setting is guarded, so any failure keeps the default of 150. The
                    // value is not range-checked.
                    try
                    {
                        dpi = Miravik.Word.Properties.Settings.Default.DPI;
                        LogHelper.WriteLog($"使用配置的DPI值：{dpi}");
                    }
                    catch
                    {
                        LogHelper.WriteLog($"读取DPI配置失败，使用默认值：{dpi}");
                    }

                    // 获取文档信息
                    string docPath = doc.Path;
                    string originalFileNameWithoutExt = System.IO.Path.GetFileNameWithoutExtension(doc.Name);

                    // 构造默认的图片文件路径基础部分
                    string imgFilePathBase = System.IO.Path.Combine(docPath, originalFileNameWithoutExt);

                    // 获取文档页面
                    Pages pages = doc.ActiveWindow.ActivePane.Pages;
                    // As in ExportAsPng, the count comes straight from the active pane without
                    // repaginating.
                    int pageCount = pages.Count;

                    if (pageCount == 0)
                    {
                        InfoBox.ShowWarning("文档没有页面，无法生成图片。");
                        LogHelper.WriteLog("导出JPG取消：文档页面数为0");
                        return;
                    }

                    // Names are checked with the .jpg extension, so existing PNG images from an
                    // earlier export do not trigger the prompt.
                    if (!ConfirmImagePageOverwrite(imgFilePathBase, pageCount, "jpg"))
                    {
                        return;
                    }

                    LogHelper.WriteLog($"开始导出JPG图片，共 {pageCount} 页，DPI: {dpi}");

                    int successCount = 0;
                    int failCount = 0;

                    // 显示进度窗体
                    using (Miravik.Mix.ProgressForm progressForm = new Miravik.Mix.ProgressForm("正在导出JPG图片", $"准备导出文档，共 {pageCount} 页..."))
                    {
                        progressForm.Show();
                        progressForm.Refresh();

                        // 逐页导出图片
                        for (int i = 1; i <= pageCount; i++)
                        {
                            try
                            {
                                // 计算并更新进度
                                int progress = (int)((double)(i - 1) / pageCount * 100);
                                progressForm.UpdateProgress(progress, $"正在导出第 {i}/{pageCount} 页...");
                                app.StatusBar = $"正在将页面转换成图片 {i}/{pageCount}...";

                                // 获取当前页
                                Page page = null;
                                try
                                {
                                    page = pages[i];
                                    using (MemoryStream ms = new MemoryStream((byte[])page.EnhMetaFileBits))
                                    {
                                        using (Image img = Image.FromStream(ms))
                                        {
                                            // 根据图片方向确定A4尺寸
                                            int a4Width = img.Width > img.Height ? 1754 : 1240; // A4尺寸
                                            // This is the same orientation rule as
                                            // GetPageExportTargetWidth and
                                            // GetPageExportTargetHeight, written inline: landscape
                                            // pages get 1754 by 1240, all others 1240 by 1754.
                                            int a4Height = img.Width > img.Height ? 1240 : 1754;

                                            // 使用配置的DPI创建画布
                                            using (Bitmap bitmap = new Bitmap(a4Width, a4Height))
                                            {
                                                // SetResolution changes only the DPI recorded in the
                                                // image, not its pixel size, so every page keeps the
                                                // fixed pixel target whatever DPI is configured.
                                                bitmap.SetResolution(dpi, dpi); // 设置配置的分辨率

                                                // 填充白色背景并绘制图片
                                                using (Graphics graphics = Graphics.FromImage(bitmap))
                                                {
                                                    // new Bitmap(width, height) defaults to 32-bit ARGB.
                                                    // Clearing to white gives transparent parts of the
                                                    // metafile a white background before JPEG drops the
                                                    // alpha channel.
                                                    graphics.Clear(Color.White);
                                                    // DrawImage with a target size stretches the page to
                                                    // fill the canvas exactly, so a page whose shape
                                                    // differs from the target ratio is scaled unevenly.
                                                    graphics.DrawImage(img, 0, 0, a4Width, a4Height);
                                                }

                                                // 保存图片文件路径
                                                string output = $"{imgFilePathBase}_{i}.jpg";
                                                // The JPEG encoder runs with its default settings,
                                                // because no quality parameter is passed.
                                                bitmap.Save(output, ImageFormat.Jpeg);
                                                LogHelper.WriteLog($"第 {i} 页导出成功：{output}");
                                                successCount++;
                                            }
                                        }
                                    }

                                    // 刷新界面，避免卡顿
                                    System.Windows.Forms.Application.DoEvents();
                                }
                                finally
                                {
                                    if (page != null)
                                    {
                                        try { Marshal.ReleaseComObject(page); } catch { }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                LogHelper.WriteLog($"第 {i} 页导出失败：{ex.Message}");
                                failCount++;
                            }
                        }
                        // 100 is set once the loop ends, even if pages failed. The dialog below
                        // reports the counts and the DPI used.
                        progressForm.UpdateProgress(100, "导出完成！");
                    }

                    // 显示导出结果
                    string resultMessage = "文档转图片已完成！\n\n" +
                        $"成功：{successCount} 页\n" +
                        $"失败：{failCount} 页\n" +
                        $"图片DPI：{dpi}\n\n" +
                        $"保存位置：{docPath}";

                    app.StatusBar = "文档转图片已完成，请在打开的文件夹中查看";
                    LogHelper.WriteLog($"JPG导出完成 - 成功{successCount}页，失败{failCount}页");

                    if (successCount > 0)
                    {
                        InfoBox.ShowInfo(resultMessage);
                        try
                        {
                            // The document folder is opened only after at least one success. A
                            // shell failure here is only logged.
                            Process.Start(docPath);
                        }
                        catch (Exception ex)
                        {
                            LogHelper.WriteLog("打开文件夹失败：" + ex.Message);
                        }
                    }
                    else
                    {
                        InfoBox.ShowError("所有页面导出失败，请查看日志了解详情。");
                    }
                }
                catch (Exception ex)
                {
                    InfoBox.ShowError("生成JPG图片时出错：\n" + ex.Message);
                    LogHelper.WriteLog($"导出JPG异常：{ex.Message}\n{ex.StackTrace}");
                    app.StatusBar = ex.Message;
                }
            });
        }

        /// <summary>
        /// 无 UI 导出 JPG 图片，供动态命令调用
        /// </summary>
        /// <param name="outputDirectory">输出目录</param>
        /// <param name="fileNamePrefix">图片文件名前缀；为空时使用源文档名</param>
        /// <param name="dpi">导出 DPI，默认 150</param>
        public static Task<JToken> ExportAsJpgNoUiAsync(string outputDirectory, string fileNamePrefix = null, float dpi = 150)
        {
            // dpi defaults to 150, the same value ExportAsJpg falls back to when the setting
            // cannot be read.
            return Miravik.Common.WordStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                return ExportAsJpgNoUiCore(outputDirectory, fileNamePrefix, dpi);
            });
        }

        /// <summary>
        /// Mirrors ExportAsPngNoUiCore but draws pages the way ExportAsJpg does. The caller's dpi
        /// is recorded in each file and echoed in msg. It returns ok=true if at least one page was
        /// written, otherwise ok=false.
        /// </summary>
        private static JToken ExportAsJpgNoUiCore(string outputDirectory, string fileNamePrefix, float dpi)
        {
            var app = Miravik.Common.WordStaHandler.Instance.GetApplication();
            if (app == null || app.ActiveDocument == null)
            {
                return JToken.FromObject(new { ok = false, msg = "Word 应用程序或文档未初始化" });
            }

            if (string.IsNullOrWhiteSpace(outputDirectory) || !System.IO.Directory.Exists(outputDirectory))
            {
                return JToken.FromObject(new { ok = false, msg = "输出目录不存在：" + outputDirectory });
            }

            try
            {
                Document doc = app.ActiveDocument;
                // Repaginates before counting, unlike the interactive JPG export. A false result
                // gives the no-pages message.
                if (!TryPreparePagesForImageExport(doc, out Pages pages, out int pageCount))
                {
                    return JToken.FromObject(new { ok = false, msg = "文档没有页面，无法生成图片。" });
                }
                // A null or blank fileNamePrefix falls back to the document name without its
                // extension.
                string baseFileName = BuildSafeImageFileNamePrefix(fileNamePrefix, doc.Name);

                int successCount = 0;
                int failCount = 0;

                for (int i = 1; i <= pageCount; i++)
                {
                    try
                    {
                        Page page = null;
                        try
                        {
                            page = pages[i];
                            using (MemoryStream ms = new MemoryStream((byte[])page.EnhMetaFileBits))
                            {
                                using (Image img = Image.FromStream(ms))
                                {
                                    int a4Width = img.Width > img.Height ? 1754 : 1240;
                                    int a4Height = img.Width > img.Height ? 1240 : 1754;

                                    using (Bitmap bitmap = new Bitmap(a4Width, a4Height))
                                    {
                                        // dpi comes straight from the caller and changes only the
                                        // recorded resolution, not the 1754 or 1240 pixel sizes.
                                        bitmap.SetResolution(dpi, dpi);

                                        using (Graphics graphics = Graphics.FromImage(bitmap))
                                        {
                                            graphics.Clear(Color.White);
                                            graphics.DrawImage(img, 0, 0, a4Width, a4Height);
                                        }

                                        string output = System.IO.Path.Combine(outputDirectory, $"{baseFileName}_{i}.jpg");
                                        bitmap.Save(output, ImageFormat.Jpeg);
                                        // A missing or empty JPEG throws IOException, which the
                                        // catch below counts as a failed page.
                                        if (!IsExportFileReady(output))
                                        {
                                            throw new IOException("JPG 导出未生成有效文件：" + output);
                                        }
                                        successCount++;
                                    }
                                }
                            }
                        }
                        finally
                        {
                            if (page != null)
                            {
                                // The page is released on every iteration, and a failing release
                                // is ignored.
                                try { Marshal.ReleaseComObject(page); } catch { }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        LogHelper.WriteLog($"ExportAsJpgNoUiCore：第 {i} 页导出失败：{ex.Message}");
                        failCount++;
                    }
                }

                // Any page succeeding makes the result ok=true, with the failure count given in
                // msg.
                if (successCount <= 0)
                {
                    return JToken.FromObject(new { ok = false, msg = "所有页面导出失败，请查看日志了解详情。" });
                }

                return JToken.FromObject(new
                {
                    ok = true,
                    msg = $"JPG 导出完成：成功 {successCount} 页，失败 {failCount} 页，DPI={dpi}。输出目录：{outputDirectory}"
                });
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog($"ExportAsJpgNoUiCore异常：{ex.Message}\n{ex.StackTrace}");
                return JToken.FromObject(new { ok = false, msg = "JPG 导出失败：" + ex.Message });
            }
        }

        /// <summary>
        /// 导出当前页为图片（支持多种图片格式）
        /// </summary>
        public static async Task ExportCurrentPageAsImage()
        {
            // Saves only the page that holds the selection's active end, in one of four forms
            // chosen through the save dialog's filter. Unlike the whole-document exports, the
            // document need not be saved, because the user picks the output path.
            await WordStaDispatcher.Instance.InvokeAsync(() =>
            {
                var app = WordStaDispatcher.Instance.GetApplication();
                if (app == null || app.ActiveDocument == null)
                {
                    InfoBox.ShowWarning("Word 应用程序或文档未初始化");
                    LogHelper.WriteLog("导出当前页图片失败：Word应用程序或文档未初始化");
                    return;
                }

                Document doc = app.ActiveDocument;

                try
                {
                    // 设置保存文件对话框，支持多种图片格式
                    using (var saveFileDialog = new SaveFileDialog())
                    {
                        saveFileDialog.AddExtension = true;
                        saveFileDialog.Title = "将当前页面保存为图片，您可以根据需求选择图片格式。";
                        // The default name is the current local time in yyyyMMdd-HHmmss form. The
                        // dialog adds the extension from the chosen filter.
                        saveFileDialog.FileName = DateTime.Now.ToString("yyyyMMdd-HHmmss");
                        saveFileDialog.DefaultExt = "png";
                        // The filter order matters. FilterIndex is 1-based, and SaveImageByFormat
                        // maps 1 to A4 PNG, 2 to original-size PNG, 3 to JPG and 4 to TIFF. The
                        // fifth filter, all files, falls through to the default PNG case.
                        saveFileDialog.Filter = "A4尺寸网络交换图片 (*.png)|*.png|原始尺寸网络交换图片 (*.png)|*.png|原始尺寸有损压缩图片 (*.jpg)|*.jpg|原始尺寸高精度文档图片 (*.tiff)|*.tiff|所有文件 (*.*)|*.*";
                        saveFileDialog.FilterIndex = 1;

                        if (saveFileDialog.ShowDialog() != DialogResult.OK)
                        {
                            LogHelper.WriteLog("导出当前页图片取消：用户取消选择保存路径");
                            return;
                        }

                        string output = saveFileDialog.FileName;
                        // FilterIndex is read after the dialog closes, so it reflects the filter
                        // the user finally chose rather than the preset 1.
                        int filterIndex = saveFileDialog.FilterIndex;

                        LogHelper.WriteLog($"开始导出当前页图片：{output}，格式索引：{filterIndex}");
                        app.StatusBar = "正在将当前页面保存成图片...";

                        // 获取当前所在页并导出为图片
                        Selection selection = app.Selection;
                        // A null selection ends the export with a warning and without writing a
                        // file.
                        if (selection == null)
                        {
                            InfoBox.ShowWarning("无法取得当前光标位置，无法确定要导出的页面。");
                            return;
                        }

                        // wdActiveEndPageNumber gives the page where the selection's active end
                        // lies. A selection that runs from page 2 and ends on page 3 therefore
                        // exports page 3.
                        int currentPageNumber = (int)selection.get_Information(WdInformation.wdActiveEndPageNumber);
                        LogHelper.WriteLog($"当前页码：{currentPageNumber}");
                        Pages pages = null;
                        Page page = null;
                        // TryPreparePagesForImageExport repaginates first, and the page number
                        // must then lie within 1 to pageCount. For example, page 5 against a count
                        // of 4 is refused with a warning. pages may be set even when false is
                        // returned, so it is released here.
                        if (!TryPreparePagesForImageExport(doc, out pages, out int pageCount) ||
                            currentPageNumber < 1 || currentPageNumber > pageCount)
                        {
                            try { if (pages != null) Marshal.ReleaseComObject(pages); } catch { }
                            InfoBox.ShowWarning("无法获取当前页面，请等待文档分页完成后重试。");
                            return;
                        }
                        try
                        {
                            // The current page number is used as a 1-based index into the same
                            // collection that was just counted.
                            page = pages[currentPageNumber];
                            using (MemoryStream ms = new MemoryStream((byte[])page.EnhMetaFileBits))
                            {
                                using (Image img = Image.FromStream(ms))
                                {
                                    // img is saved while its stream is still open, because the
                                    // image depends on that stream.
                                    SaveImageByFormat(img, output, filterIndex);
                                }
                            }
                        }
                        finally
                        {
                            // Both the page and the pages collection are released before the file
                            // check, whether saving succeeded or threw.
                            try { if (page != null) Marshal.ReleaseComObject(page); } catch { }
                            try { if (pages != null) Marshal.ReleaseComObject(pages); } catch { }
                        }
                        // A missing or empty file throws IOException into the outer catch, which
                        // shows the error and sets the failure status text.
                        if (!IsExportFileReady(output))
                        {
                            throw new IOException("当前页图片导出未生成有效文件。");
                        }

                        app.StatusBar = "页面保存图片成功！";
                        LogHelper.WriteLog($"当前页图片导出成功：{output}");
                        InfoBox.ShowInfo($"当前页面已成功保存为图片！\n保存位置：\n{output}");
                        try
                        {
                            // Opens the saved image with the program the shell associates with it.
                            // A failure is only logged.
                            Process.Start(output);
                        }
                        catch (Exception ex)
                        {
                            LogHelper.WriteLog($"打开图片失败：{ex.Message}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    InfoBox.ShowError($"保存当前页图片时出错：\n{ex.Message}");
                    LogHelper.WriteLog($"导出当前页图片异常：{ex.Message}\n{ex.StackTrace}");
                    app.StatusBar = "页面保存图片失败。";
                }
            });
        }

        /// <summary>
        /// 无 UI 导出当前页为图片，供动态命令调用
        /// </summary>
        /// <param name="saveFilePath">输出图片文件完整路径（含扩展名）</param>
        /// <param name="formatIndex">格式索引：1=A4尺寸PNG, 2=原始尺寸PNG, 3=原始尺寸JPG, 4=原始尺寸TIFF</param>
        /// <param name="overwrite">是否允许覆盖已存在的文件</param>
        public static Task<JToken> ExportCurrentPageAsImageNoUiAsync(string saveFilePath, int formatIndex = 1, bool overwrite = true)
        {
            // formatIndex uses the dialog's numbering, so the NoUi path and
            // ExportCurrentPageAsImage share SaveImageByFormat.
            return Miravik.Common.WordStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                return ExportCurrentPageAsImageNoUiCore(saveFilePath, formatIndex, overwrite);
            });
        }

        /// <summary>
        /// Takes the same steps as ExportCurrentPageAsImage, using the caller's path and
        /// formatIndex instead of the dialog. The extension of saveFilePath does not choose the
        /// format. formatIndex alone does, and values outside 1 to 4 fall to the plain PNG default.
        /// Request problems, an unknown page and an empty output are returned as ok=false, and
        /// exceptions are logged and returned the same way.
        /// </summary>
        private static JToken ExportCurrentPageAsImageNoUiCore(string saveFilePath, int formatIndex, bool overwrite)
        {
            var app = Miravik.Common.WordStaHandler.Instance.GetApplication();
            if (app == null || app.ActiveDocument == null)
            {
                return JToken.FromObject(new { ok = false, msg = "Word 应用程序或文档未初始化" });
            }

            if (string.IsNullOrWhiteSpace(saveFilePath))
            {
                return JToken.FromObject(new { ok = false, msg = "输出图片路径不能为空" });
            }

            try
            {
                string outputDir = System.IO.Path.GetDirectoryName(saveFilePath);
                if (string.IsNullOrWhiteSpace(outputDir) || !System.IO.Directory.Exists(outputDir))
                {
                    return JToken.FromObject(new { ok = false, msg = $"输出目录不存在：{outputDir}" });
                }

                if (System.IO.File.Exists(saveFilePath) && !overwrite)
                {
                    return JToken.FromObject(new { ok = false, msg = $"目标文件已存在且不允许覆盖：{saveFilePath}" });
                }

                Document doc = app.ActiveDocument;
                Selection selection = app.Selection;
                if (selection == null)
                {
                    return JToken.FromObject(new { ok = false, msg = "无法取得当前光标位置，无法确定要导出的页面。" });
                }

                // The page number is taken from the selection before repaginating, then checked
                // against the repaginated count.
                int currentPageNumber = (int)selection.get_Information(WdInformation.wdActiveEndPageNumber);
                Pages pages = null;
                Page page = null;
                if (!TryPreparePagesForImageExport(doc, out pages, out int pageCount) ||
                    currentPageNumber < 1 || currentPageNumber > pageCount)
                {
                    // pages can be non-null even when the preparation failed, so it is released on
                    // this early return too.
                    try { if (pages != null) Marshal.ReleaseComObject(pages); } catch { }
                    return JToken.FromObject(new { ok = false, msg = "无法获取当前页面，请等待文档分页完成后重试。" });
                }

                try
                {
                    page = pages[currentPageNumber];
                    using (MemoryStream ms = new MemoryStream((byte[])page.EnhMetaFileBits))
                    {
                        using (Image img = Image.FromStream(ms))
                        {
                            SaveImageByFormat(img, saveFilePath, formatIndex);
                        }
                    }
                }
                finally
                {
                    try { if (page != null) Marshal.ReleaseComObject(page); } catch { }
                    try { if (pages != null) Marshal.ReleaseComObject(pages); } catch { }
                }
                // Here an empty or missing output is reported as ok=false directly rather than
                // through an exception.
                if (!IsExportFileReady(saveFilePath))
                {
                    return JToken.FromObject(new { ok = false, msg = "当前页图片导出未生成有效文件。" });
                }

                return JToken.FromObject(new { ok = true, msg = $"当前页图片导出成功：{saveFilePath}" });
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog($"ExportCurrentPageAsImageNoUiCore异常：{ex.Message}\n{ex.StackTrace}");
                return JToken.FromObject(new { ok = false, msg = $"当前页图片导出失败：{ex.Message}" });
            }
        }

        /// <summary>
        /// 获取图片的标准A4输出分辨率（宽度）
        /// </summary>
        private static int GetPageExportTargetWidth(Image img)
        {
            // A strictly wider-than-tall image gets 1754, and a portrait or square image gets
            // 1240. Together with GetPageExportTargetHeight, this gives either 1754 by 1240 or
            // 1240 by 1754.
            return img.Width > img.Height ? 1754 : 1240;
        }

        /// <summary>
        /// 获取图片的标准A4输出分辨率（高度）
        /// </summary>
        private static int GetPageExportTargetHeight(Image img)
        {
            // This mirrors GetPageExportTargetWidth: a square image counts as portrait and gets a
            // height of 1754.
            return img.Width > img.Height ? 1240 : 1754;
        }

        /// <summary>
        /// Repaginates doc, then reads the active pane's Pages and its Count, and returns true only
        /// when that count is above zero. A Repaginate failure is logged as a warning and does not
        /// stop the attempt. A null doc, a missing window or pane, or an exception while reading
        /// gives false with pageCount 0. pages can be non-null when false is returned, so callers
        /// that release it must do so on both outcomes.
        /// </summary>
        private static bool TryPreparePagesForImageExport(Document doc, out Pages pages, out int pageCount)
        {
            pages = null;
            pageCount = 0;
            if (doc == null)
            {
                return false;
            }

            try
            {
                // Repaginate makes Word lay out the pages, so the collection and count read below
                // cover the document as it now stands.
                doc.Repaginate();
            }
            catch (Exception ex)
            {
                LogHelper.Warning("图片导出前重新分页失败:" + ex.Message, ex);
            }

            try
            {
                pages = doc.ActiveWindow == null || doc.ActiveWindow.ActivePane == null
                    ? null
                    : doc.ActiveWindow.ActivePane.Pages;
                pageCount = pages == null ? 0 : pages.Count;
                return pageCount > 0;
            }
            catch (Exception ex)
            {
                LogHelper.Warning("读取图片导出页面集合失败:" + ex.Message, ex);
                return false;
            }
        }

        /// <summary>
        /// Uses the caller's prefix, trimmed, or else the document name without its extension, and
        /// falls back to Word文档 when both are blank. Each character from
        /// Path.GetInvalidFileNameChars is replaced with an underscore. For example, a null prefix
        /// with Report.docx gives Report, and a prefix of q3/draft with surrounding spaces gives
        /// q3_draft.
        /// </summary>
        private static string BuildSafeImageFileNamePrefix(string requestedPrefix, string documentName)
        {
            string fileName = string.IsNullOrWhiteSpace(requestedPrefix)
                ? Path.GetFileNameWithoutExtension(documentName)
                : requestedPrefix.Trim();
            if (string.IsNullOrWhiteSpace(fileName))
            {
                fileName = "Word文档";
            }
            foreach (char invalid in Path.GetInvalidFileNameChars())
            {
                fileName = fileName.Replace(invalid, '_');
            }
            return string.IsNullOrWhiteSpace(fileName) ? "Word文档" : fileName;
        }

        /// <summary>
        /// Looks for base_1.ext up to base_pageCount.ext and asks at the first one that exists,
        /// returning the user's answer for the whole run. It returns true without asking when none
        /// exist. Names beyond pageCount are never checked, so older images with higher numbers are
        /// neither asked about nor removed. Example: base C:\Docs\Report, 3 pages and png, where
        /// only Report_2.png exists, gives one prompt after checking pages 1 and 2.
        /// </summary>
        private static bool ConfirmImagePageOverwrite(string baseFilePath, int pageCount, string extension)
        {
            for (int pageNo = 1; pageNo <= pageCount; pageNo++)
            {
                if (File.Exists(baseFilePath + "_" + pageNo + "." + extension))
                {
                    return MessageBox.Show(
                        "检测到同名的逐页图片。是否覆盖已有 " + extension.ToUpperInvariant() + " 文件？\r\n\r\n" +
                        "选择“否”将取消本次导出，避免只覆盖部分页面。",
                        "确认覆盖图片",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Warning) == DialogResult.Yes;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns true only for a non-blank path to an existing file longer than zero bytes. An
        /// exception while checking, such as denied access, is logged and treated as not ready.
        /// </summary>
        private static bool IsExportFileReady(string path)
        {
            try
            {
                return !string.IsNullOrWhiteSpace(path)
                    && File.Exists(path)
                    && new FileInfo(path).Length > 0;
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog("验证导出文件失败：" + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// 创建带白色背景的位图页面
        /// </summary>
        private static Bitmap CreatePageBitmapWithWhiteBackground(Image img, int targetWidth, int targetHeight)
        {
            // 使用 24bpp 格式（无 Alpha 通道）
            Bitmap bitmap = new Bitmap(targetWidth, targetHeight, PixelFormat.Format24bppRgb);

            // 保留原始图像的分辨率
            float imgDpiX = img.HorizontalResolution;
            float imgDpiY = img.VerticalResolution;
            // The source DPI is copied only when both axes are positive, and otherwise the bitmap
            // keeps its default. This changes recorded metadata only: the pixel size stays
            // targetWidth by targetHeight.
            if (imgDpiX > 0 && imgDpiY > 0)
            {
                bitmap.SetResolution(imgDpiX, imgDpiY);
            }

            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                // The 24-bit format has no alpha channel, and clearing to white fills any area the
                // metafile leaves transparent. DrawImage then stretches the page to the full
                // target size.
                graphics.Clear(Color.White);
                graphics.DrawImage(img, 0, 0, targetWidth, targetHeight);
            }
            // The caller owns the returned bitmap and must dispose it, as the using blocks around
            // each call do.
            return bitmap;
        }

        /// <summary>
        /// 根据格式索引保存图片
        /// </summary>
        private static void SaveImageByFormat(Image img, string filePath, int filterIndex)
        {
            // Cases 2 and 4 save the image directly at its own pixel size, while cases 1 and 3
            // draw it onto a white canvas first.
            switch (filterIndex)
            {
                case 1: // A4尺寸PNG（默认）
                    SaveAsA4SizePng(img, filePath);
                    LogHelper.WriteLog("保存格式：A4尺寸PNG");
                    break;

                case 2: // 原始尺寸PNG
                    img.Save(filePath, ImageFormat.Png);
                    LogHelper.WriteLog($"保存格式：原始尺寸PNG，尺寸：{img.Width}x{img.Height}");
                    break;

                case 3: // 原始尺寸JPG
                    SaveAsOriginalSizeJpg(img, filePath);
                    LogHelper.WriteLog($"保存格式：原始尺寸JPG，尺寸：{img.Width}x{img.Height}");
                    break;

                case 4: // 原始尺寸TIFF
                    img.Save(filePath, ImageFormat.Tiff);
                    LogHelper.WriteLog($"保存格式：原始尺寸TIFF，尺寸：{img.Width}x{img.Height}");
                    break;

                // Any other index, including 5 from the all-files filter or an out-of-range caller
                // value, saves as PNG at the original size.
                default:
                    img.Save(filePath, ImageFormat.Png);
                    LogHelper.WriteLog("保存格式：默认PNG");
                    break;
            }
        }

        /// <summary>
        /// 保存为A4尺寸PNG
        /// </summary>
        private static void SaveAsA4SizePng(Image img, string filePath)
        {
            // 根据图片方向确定A4尺寸
            int a4Width = GetPageExportTargetWidth(img);
            // Uses the same orientation rule and 24-bit white canvas as the whole-document PNG
            // exports, so a current-page A4 PNG matches those page images in size.
            int a4Height = GetPageExportTargetHeight(img);

            // 使用带白色背景的位图保存
            using (Bitmap bitmap = CreatePageBitmapWithWhiteBackground(img, a4Width, a4Height))
            {
                bitmap.Save(filePath, ImageFormat.Png);
            }
        }

        /// <summary>
        /// 保存为原始尺寸JPG
        /// </summary>
        private static void SaveAsOriginalSizeJpg(Image img, string filePath)
        {
            // The canvas matches the image's pixel size. new Bitmap defaults to 32-bit ARGB before
            // the white fill.
            using (Bitmap bitmap = new Bitmap(img.Width, img.Height))
            {
                // Matching the canvas DPI to the image lets the unscaled draw land at the image's
                // own pixel size rather than being resized by a DPI difference.
                bitmap.SetResolution(img.HorizontalResolution, img.VerticalResolution);

                // JPG不支持透明度，需要填充白色背景
                using (Graphics graphics = Graphics.FromImage(bitmap))
                {
                    graphics.Clear(Color.White);
                    graphics.DrawImageUnscaled(img, 0, 0);
                }
                // The JPEG encoder runs with its default settings, because no quality parameter is
                // passed.
                bitmap.Save(filePath, ImageFormat.Jpeg);
            }
        }
    }
}
