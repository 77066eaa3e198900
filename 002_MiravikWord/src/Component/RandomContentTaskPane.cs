/*
 * Builds a web-page task pane for generating random content and answers its requests. The page
 * sends an action name with a payload. The registered handler dispatches it to preview, insert, or
 * settings load and save, and each of these answers with a JSON object carrying an ok flag.
 * Inserting runs through the STA handler and fills the selected table cells when the helper
 * returns any. Otherwise it replaces the selection with generated text. Both paths run inside one
 * custom undo record. Settings are kept as a JSON file under the application's base directory.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Miravik.Common;
using Miravik.Mix;
using Miravik.Mix.Common;
using Miravik.Mix.Controls;
using Miravik.Word.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Miravik.Word.Component
{
    using Word = Microsoft.Office.Interop.Word;

    public static class RandomContentTaskPane
    {
        public static UserControl Create()
        {
            // The page is loaded from a WordHtml folder under the application's base directory and
            // passed to the control as a file URI.
            string webDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WordHtml");
            string htmlPath = Path.Combine(webDir, "RandomContent.html");

            var control = new WebViewUserControl(new Uri(htmlPath).AbsoluteUri);
            WordWebPageHelper.InitializeWebPageTheme(control);

            // An exception in any action is logged, shown to the user and also returned with
            // ok=false, so the page still receives a reply. Unknown action names get ok=false
            // without an error box.
            control.RegisterHandler(async (action, payload, id) =>
            {
                try
                {
                    switch (action)
                    {
                        case "PreviewRandomContent":
                            return HandlePreview(payload);
                        case "InsertRandomContent":
                            return await HandleInsert(payload);
                        case "LoadRandomContentSettings":
                            return HandleLoadSettings();
                        case "SaveRandomContentSettings":
                            return HandleSaveSettings(payload);
                        default:
                            return JToken.FromObject(new { ok = false, message = "未知操作: " + action });
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Error("Word 随机内容处理失败: " + ex.Message, ex);
                    InfoBox.ShowError("随机内容生成失败：" + ex.Message);
                    return JToken.FromObject(new { ok = false, message = ex.Message });
                }
            });

            return control;
        }

        /// <summary>
        /// A missing or blank file returns ok with null settings. Malformed JSON makes
        /// JObject.Parse throw, which the dispatcher reports as ok=false.
        /// </summary>
        private static JToken HandleLoadSettings()
        {
            string path = GetSettingsPath();
            if (!File.Exists(path))
            {
                return JObject.FromObject(new { ok = true, settings = (JObject)null });
            }

            string content = File.ReadAllText(path, Encoding.UTF8);
            if (string.IsNullOrWhiteSpace(content))
            {
                return JObject.FromObject(new { ok = true, settings = (JObject)null });
            }

            return JObject.FromObject(new { ok = true, settings = JObject.Parse(content) });
        }

        /// <summary>
        /// A payload that is not a JSON object is saved as an empty object and replaces whatever
        /// was stored; the Settings folder is created on the first save.
        /// </summary>
        private static JToken HandleSaveSettings(JToken payload)
        {
            JObject settings = payload as JObject ?? new JObject();
            string path = GetSettingsPath();
            string dir = Path.GetDirectoryName(path);
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            File.WriteAllText(path, settings.ToString(Formatting.Indented), Encoding.UTF8);
            return JObject.FromObject(new { ok = true });
        }

        private static string GetSettingsPath()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Settings", "RandomContentSettings.json");
        }

        /// <summary>
        /// Parses the page's options and returns the generator's lines, count and message without
        /// touching the document.
        /// </summary>
        private static JToken HandlePreview(JToken payload)
        {
            RandomContentResult result = RandomContentGenerator.Preview(RandomContentGenerator.ParseOptions(payload), 10);
            return JToken.FromObject(new
            {
                ok = true,
                lines = result.Lines,
                count = result.Count,
                message = result.Message
            });
        }

        /// <summary>
        /// Options are parsed on the calling thread. The document work is then handed to the STA
        /// handler and awaited there.
        /// </summary>
        private static async Task<JToken> HandleInsert(JToken payload)
        {
            RandomContentOptions options = RandomContentGenerator.ParseOptions(payload);
            return await WordStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                return HandleInsertOnSta(options);
            });
        }

        /// <summary>
        /// A missing document throws, so the dispatcher shows an error box, while a protected one
        /// shows its own warning and returns ok=false.
        /// </summary>
        private static JToken HandleInsertOnSta(RandomContentOptions options)
        {
            Word.Application app = WordHandler.Instance?.wordApp;
            if (app == null || app.ActiveDocument == null)
            {
                throw new InvalidOperationException("无法获取当前 Word 文档");
            }

            if (app.ActiveDocument.ProtectionType != Word.WdProtectionType.wdNoProtection)
            {
                InfoBox.ShowWarning("文档受保护，无法插入随机内容。");
                return JToken.FromObject(new { ok = false, message = "文档受保护，无法插入随机内容。" });
            }

            bool undoRecordStarted = false;
            bool originalScreenUpdating = true;
            try
            {
                // Remembers screen updating, opens one undo record so the insertion undoes as a
                // unit, then turns updating off. Each step tolerates failure, and the finally
                // reverses them.
                try { originalScreenUpdating = app.ScreenUpdating; } catch { }
                try
                {
                    app.UndoRecord.StartCustomRecord("插入随机数据");
                    undoRecordStarted = true;
                }
                catch { }
                try { app.ScreenUpdating = false; } catch { }

                int filledCount;
                // Table filling takes priority, and text is generated only when no cell was
                // filled. A table selection in which every cell write fails therefore falls
                // through to text insertion.
                if (TryFillSelectedTable(options, out filledCount))
                {
                    string message = "随机数据生成成功，已填充 " + filledCount + " 个表格单元格";
                    InfoBox.ShowInfo(message);
                    return JToken.FromObject(new { ok = true, count = filledCount, mode = "table", message = message });
                }

                RandomContentResult result = RandomContentGenerator.Generate(options);
                // The generated lines are joined according to the options and replace the current
                // selection.
                InsertText(RandomContentGenerator.JoinLines(result.Lines, options));
                InfoBox.ShowInfo(result.Message);
                return JToken.FromObject(new { ok = true, count = result.Count, mode = "text", message = result.Message });
            }
            finally
            {
                try { app.ScreenUpdating = originalScreenUpdating; } catch { }
                if (undoRecordStarted)
                {
                    try { app.UndoRecord.EndCustomRecord(); } catch { }
                }
            }
        }

        /// <summary>
        /// filledCount counts only cells the helper actually wrote; a cell that throws or is
        /// refused is skipped without notice. Returns true only when at least one cell was filled.
        /// </summary>
        private static bool TryFillSelectedTable(RandomContentOptions options, out int filledCount)
        {
            filledCount = 0;
            Word.Application app = WordHandler.Instance?.wordApp;
            Word.Selection selection = app == null ? null : app.Selection;
            if (selection == null)
            {
                return false;
            }

            System.Collections.Generic.List<Word.Cell> cells = WordHelper.GetCompleteSelectedTableCells(selection);
            try
            {
                if (cells.Count == 0)
                {
                    return false;
                }

                // One value is generated per cell, matched to the cells by position in the
                // helper's list.
                System.Collections.Generic.List<string> values = RandomContentGenerator.GenerateTableCellValues(options, cells.Count);
                for (int i = 0; i < cells.Count; i++)
                {
                    try
                    {
                        if (WordHelper.TryReplaceCellText(cells[i], values[i]))
                        {
                            filledCount++;
                        }
                    }
                    catch
                    {
                    }
                }

                return filledCount > 0;
            }
            finally
            {
                // The cell list goes back to the helper for release even when it was empty or a
                // write failed.
                WordHelper.ReleaseOwnedTableCells(cells);
            }
        }

        /// <summary>
        /// Replaces the selection's text, then collapses to the end and selects that point so the
        /// caret lands just after the inserted content. If the replace helper refuses, an exception
        /// is thrown, and the dispatcher shows it as an error.
        /// </summary>
        private static void InsertText(string text)
        {
            Word.Application app = WordHandler.Instance?.wordApp;
            if (app == null || app.ActiveDocument == null)
            {
                throw new InvalidOperationException("无法获取当前 Word 文档");
            }

            Word.Selection selection = app.Selection;
            if (selection == null || selection.Range == null)
            {
                throw new InvalidOperationException("请先把光标放到要插入随机内容的位置");
            }

            // The duplicate is an owned range, released below; moving it leaves the selection
            // alone until Select is called.
            Word.Range range = selection.Range.Duplicate;
            try
            {
                if (!WordHelper.TryReplaceRangeText(range, text))
                {
                    throw new InvalidOperationException("选区包含表格结构、字段或超链接，无法安全插入随机内容。");
                }

                range.Collapse(Word.WdCollapseDirection.wdCollapseEnd);
                range.Select();
            }
            finally
            {
                try { System.Runtime.InteropServices.Marshal.ReleaseComObject(range); } catch { }
            }
        }
    }
}
