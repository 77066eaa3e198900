/*
 * Connects the question-bank web page to Word, either as a single modeless dialog or as a
 * task-pane control, and routes every message from the page through HandleWebMessage. Each action
 * parses the JSON payload into store, query or option objects, runs a store, Excel or Word
 * operation, and returns a JSON object with a success flag, usually with a freshly loaded client
 * state. Actions that open file dialogs or touch the Word object model are handed to the Word STA
 * dispatcher, while pure store actions run on the calling thread. Paper insertion writes grouped,
 * numbered questions at the cursor, optionally followed by an answer section, inside one custom
 * undo record. Insertion settings are kept as a JSON string in the host add-in's settings object,
 * which is reached through reflection.
 */
using Miravik.Common;
using Miravik.Mix;
using Miravik.Mix.Controls;
using Microsoft.Office.Interop.Word;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Miravik.Word.Component.QuestionBank
{
    /// <summary>
    /// Holds no per-instance state; the only shared state is the open dialog and the fixed type
    /// order used when laying out a paper.
    /// </summary>
    public static class QuestionBankTaskPane
    {
        /// <summary>
        /// Tracks the one open dialog so a second request reactivates it instead of opening
        /// another. It is reset to null when the form closes.
        /// </summary>
        private static WebViewForm _dialog;

        /// <summary>
        /// Sets the order of sections in an inserted paper and in its answer section. A question
        /// whose type is not listed here is not written by InsertQuestions. With five entries, at
        /// most five sections are produced, so ToChineseSection never gets past its fifth numeral
        /// for a paper.
        /// </summary>
        private static readonly QuestionBankQuestionType[] TypeOrder = new[]
        {
            QuestionBankQuestionType.Judgement,
            QuestionBankQuestionType.SingleChoice,
            QuestionBankQuestionType.MultipleChoice,
            QuestionBankQuestionType.FillBlank,
            QuestionBankQuestionType.ShortAnswer
        };

        /// <summary>
        /// Opens the dialog or brings the existing one forward. Any failure is logged and shown to
        /// the user instead of being thrown to the ribbon caller.
        /// </summary>
        public static void ShowPaperMasterDialog()
        {
            try
            {
                // IsDisposed guards the case where the form was disposed without FormClosed having
                // cleared the field yet.
                if (_dialog != null && !_dialog.IsDisposed)
                {
                    _dialog.Activate();
                    return;
                }

                _dialog = new WebViewForm(
                    ResolveHtmlPath(),
                    new Size(1180, 760),
                    false,
                    true,
                    true)
                {
                    Text = "试卷大师",
                    StartPosition = FormStartPosition.CenterScreen
                };
                _dialog.RegisterHandler(HandleWebMessage);
                // Clearing the field here is what allows the next call to create a new dialog
                // after the user closes this one.
                _dialog.FormClosed += (sender, args) => { _dialog = null; };
                _dialog.Show();
            }
            catch (Exception ex)
            {
                LogHelper.Error("打开试卷大师失败: " + ex.Message, ex);
                InfoBox.ShowError("打开试卷大师失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Builds the task-pane variant of the same page. It shares the message handler with the
        /// dialog, so both hosts support the same actions.
        /// </summary>
        public static UserControl Create()
        {
            // The user control is given a file URI built from the resolved path, whereas the
            // dialog receives the plain path.
            WebViewUserControl page = new WebViewUserControl(new Uri(ResolveHtmlPath()).AbsoluteUri);
            WordWebPageHelper.InitializeWebPageTheme(page);
            page.RegisterHandler(HandleWebMessage);
            return page;
        }

        /// <summary>
        /// Looks for the page in the current directory's subfolder first, then next to the
        /// assembly, then relative to the working directory, and returns the first file that
        /// exists.
        /// </summary>
        private static string ResolveHtmlPath()
        {
            string[] candidates = new[]
            {
                Path.Combine(Directory.GetCurrentDirectory(), "Miravik.Word", "WordHtml", "PaperMaster.html"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WordHtml", "PaperMaster.html"),
                Path.Combine("WordHtml", "PaperMaster.html")
            };

            foreach (string path in candidates)
            {
                if (File.Exists(path))
                {
                    return path;
                }
            }

            // When no candidate exists, this still returns the base-directory path. The caller
            // then fails on load rather than here.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WordHtml", "PaperMaster.html");
        }

        /// <summary>
        /// Maps each page action to its handler. Import, export and insert actions are awaited on
        /// the Word STA because they show Windows Forms dialogs or use Word COM objects. The id
        /// argument is not read.
        /// </summary>
        private static async Task<JToken> HandleWebMessage(string action, JObject payload, string id)
        {
            try
            {
                switch (action)
                {
                    case "LoadPaperMaster":
                        return Load(payload);
                    case "SavePaperMasterConfig":
                        return SaveConfig(payload);
                    case "ImportPaperMasterExcel":
                        return await RunOnWordSta(() => ImportExcel());
                    case "ImportPaperMasterWordSelection":
                        return await RunOnWordSta(() => ImportWordSelection());
                    case "ExportPaperMasterTemplate":
                        return await RunOnWordSta(() => ExportTemplate());
                    case "ExportPaperMasterQuestions":
                        return await RunOnWordSta(() => ExportQuestions(payload));
                    case "SavePaperMasterItem":
                        return SaveQuestion(payload);
                    case "DeletePaperMasterItem":
                        return DeleteQuestion(payload);
                    case "TogglePaperMasterFavorite":
                        return ToggleFavorite(payload);
                    case "SavePaperMasterTags":
                        return SaveTags(payload);
                    case "GeneratePaperMasterPaper":
                        return GeneratePaper(payload);
                    case "InsertPaperMasterPaper":
                        return await RunOnWordSta(() => InsertPaper(payload));
                    // Unknown actions are answered with success false rather than an exception, so
                    // the page gets a message without an error box.
                    default:
                        return JObject.FromObject(new { success = false, message = "未知操作：" + action });
                }
            }
            catch (Exception ex)
            {
                // Any exception from a handler is logged and shown in an error box, and its
                // message is also returned to the page with success false. The page therefore
                // should not show the same error a second time.
                LogHelper.Error("试卷大师处理失败: " + ex.Message, ex);
                InfoBox.ShowError("试卷大师处理失败：" + ex.Message);
                return JObject.FromObject(new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// Rejects a null delegate up front, then returns the dispatcher's task so the caller can
        /// await the JSON result of the delegate.
        /// </summary>
        private static Task<JToken> RunOnWordSta(Func<JToken> action)
        {
            if (action == null)
            {
                throw new ArgumentNullException("action");
            }

            return WordStaDispatcher.Instance.InvokeAsync(action);
        }

        /// <summary>
        /// Loads the state using the filter sent by the page, so the initial list matches the
        /// page's current search.
        /// </summary>
        private static JToken Load(JToken payload)
        {
            QuestionBankStore store = new QuestionBankStore();
            QuestionBankState state = store.LoadState(ParseQuery(payload));
            return JObject.FromObject(new
            {
                success = true,
                state = ToClientState(state)
            });
        }

        /// <summary>
        /// Normalizes before saving, so unknown keys are dropped and missing flags take their
        /// defaults. The normalized object is echoed back so the page shows what was actually
        /// stored.
        /// </summary>
        private static JToken SaveConfig(JToken payload)
        {
            JObject config = NormalizeConfig(payload == null ? null : payload["config"]);
            SavePaperMasterConfig(config);
            InfoBox.ShowInfo("插入设置已保存。");
            return JObject.FromObject(new { success = true, config = config });
        }

        /// <summary>
        /// Shows a file picker, imports the chosen workbook into the store, and reports the
        /// imported, duplicate and skipped counts. A cancelled picker returns success false with
        /// cancelled true, and no error is shown.
        /// </summary>
        private static JToken ImportExcel()
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = "选择试卷大师 Excel 文件";
                dialog.Filter = "Excel 文件 (*.xlsx;*.xls)|*.xlsx;*.xls";
                if (dialog.ShowDialog() != DialogResult.OK)
                {
                    return JObject.FromObject(new { success = false, cancelled = true, message = "已取消导入。" });
                }

                List<QuestionBankItem> questions = QuestionBankExcelImporter.ImportFromWorkbook(dialog.FileName);
                QuestionBankStore store = new QuestionBankStore();
                QuestionBankImportResult result = store.ImportQuestions(questions);
                InfoBox.ShowInfo(string.Format(
                    "导入完成：新增 {0} 题，重复 {1} 题，跳过 {2} 题。",
                    result.Imported,
                    result.Duplicated,
                    result.Skipped));
                return JObject.FromObject(new
                {
                    success = true,
                    importResult = result,
                    state = ToClientState(store.LoadState(new QuestionBankQuery()))
                });
            }
        }

        /// <summary>
        /// Parses the current Word selection into questions without saving them; the page receives
        /// the parsed items to edit or save. Selections in tables are refused.
        /// </summary>
        private static JToken ImportWordSelection()
        {
            Microsoft.Office.Interop.Word.Application app = WordHandler.Instance == null ? null : WordHandler.Instance.wordApp;
            if (app == null || app.Selection == null || app.Selection.Range == null)
            {
                throw new InvalidOperationException("无法获取当前 Word 选区。");
            }

            Microsoft.Office.Interop.Word.Range selectedRange = null;
            try
            {
                // A duplicate is used so the checks and text read do not depend on the live
                // selection. It is released in the finally block.
                selectedRange = app.Selection.Range.Duplicate;
                if (Miravik.Word.Common.WordHelper.IsRangeInTable(selectedRange) ||
                    Miravik.Word.Common.WordHelper.HasCompleteTableCellSelection(app.Selection))
                {
                    throw new InvalidOperationException("暂不支持从表格单元格或整表选区导入试题，请先选择正文中的题目文本。");
                }

                // Before parsing, cell markers and whitespace are stripped only to test for
                // emptiness; the parser still receives the raw text.
                string text = selectedRange.Text ?? string.Empty;
                if (string.IsNullOrWhiteSpace(CleanSelectionText(text)))
                {
                    throw new InvalidOperationException("请先在 Word 中选择要导入的试题文本。");
                }

                List<QuestionBankItem> questions = QuestionBankWordSelectionImporter.Parse(text);
                if (questions.Count == 0)
                {
                    throw new InvalidOperationException("未能从当前选区识别出试题。请确认文本中包含题干、选项、答案或解析等内容。");
                }

                // Both the first question and the full list are returned, so a page that edits one
                // question at a time can use question while a batch view uses questions.
                return JObject.FromObject(new
                {
                    success = true,
                    count = questions.Count,
                    question = ToClientQuestion(questions[0]),
                    questions = questions.Select(ToClientQuestion).ToList()
                });
            }
            finally
            {
                if (selectedRange != null)
                {
                    try { Marshal.ReleaseComObject(selectedRange); } catch { }
                }
            }
        }

        /// <summary>
        /// Writes an empty import template to a path the user picks. Cancelling returns success
        /// false with cancelled true.
        /// </summary>
        private static JToken ExportTemplate()
        {
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Title = "保存试卷大师 Excel 导入模板";
                dialog.Filter = "Excel 文件 (*.xlsx)|*.xlsx";
                dialog.FileName = "试卷大师导入模板.xlsx";
                if (dialog.ShowDialog() != DialogResult.OK)
                {
                    return JObject.FromObject(new { success = false, cancelled = true, message = "已取消下载模板。" });
                }

                QuestionBankExcelImporter.ExportTemplate(dialog.FileName);
                InfoBox.ShowInfo("试卷大师导入模板已保存：" + dialog.FileName);
                return JObject.FromObject(new { success = true, filePath = dialog.FileName });
            }
        }

        /// <summary>
        /// The questions come from the page's paper list rather than the store, so unsaved edits on
        /// the page are what gets exported.
        /// </summary>
        private static JToken ExportQuestions(JToken payload)
        {
            List<QuestionBankItem> questions = ParseQuestions(payload == null ? null : payload["questions"]);
            // The empty check happens before the save dialog, so the user is not asked for a file
            // that would receive nothing.
            if (questions.Count == 0)
            {
                throw new InvalidOperationException("请先在右侧试卷列表中选择要导出的试题。");
            }

            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Title = "导出试卷大师试题列表";
                dialog.Filter = "Excel 文件 (*.xlsx)|*.xlsx";
                dialog.FileName = "试卷大师试题列表.xlsx";
                if (dialog.ShowDialog() != DialogResult.OK)
                {
                    return JObject.FromObject(new { success = false, cancelled = true, message = "已取消导出。" });
                }

                QuestionBankExcelImporter.ExportQuestions(dialog.FileName, questions);
                InfoBox.ShowInfo("试题列表已导出：" + dialog.FileName);
                return JObject.FromObject(new { success = true, filePath = dialog.FileName, count = questions.Count });
            }
        }

        /// <summary>
        /// Saves a new or edited question, then reads it back by the returned id so the page gets
        /// the stored form, such as any normalized fields and timestamps.
        /// </summary>
        private static JToken SaveQuestion(JToken payload)
        {
            QuestionBankItem question = ParseQuestion(payload);
            QuestionBankStore store = new QuestionBankStore();
            long id = store.SaveQuestion(question);
            return JObject.FromObject(new
            {
                success = true,
                id = id,
                item = ToClientQuestion(store.GetQuestion(id)),
                state = ToClientState(store.LoadState(new QuestionBankQuery()))
            });
        }

        private static JToken DeleteQuestion(JToken payload)
        {
            // A missing or null id becomes 0, and any id of 0 or below is rejected before the
            // store is touched.
            long id = payload == null ? 0 : payload.Value<long?>("id") ?? 0;
            if (id <= 0)
            {
                throw new ArgumentException("未选择要删除的题目。");
            }

            QuestionBankStore store = new QuestionBankStore();
            store.DeleteQuestion(id);
            return JObject.FromObject(new
            {
                success = true,
                state = ToClientState(store.LoadState(new QuestionBankQuery()))
            });
        }

        /// <summary>
        /// Sets the favourite flag to the value sent rather than flipping it. A missing isFavorite
        /// means false, so the question is un-favourited.
        /// </summary>
        private static JToken ToggleFavorite(JToken payload)
        {
            long id = payload == null ? 0 : payload.Value<long?>("id") ?? 0;
            bool favorite = payload != null && (payload.Value<bool?>("isFavorite") ?? false);
            if (id <= 0)
            {
                throw new ArgumentException("未选择要收藏的题目。");
            }

            QuestionBankStore store = new QuestionBankStore();
            store.SetFavorite(id, favorite);
            return JObject.FromObject(new
            {
                success = true,
                state = ToClientState(store.LoadState(ParseQuery(payload == null ? null : payload["query"])))
            });
        }

        /// <summary>
        /// Sends the whole tag list to the store in one call. Missing ids and order values become
        /// 0, and an empty or missing array is rejected.
        /// </summary>
        private static JToken SaveTags(JToken payload)
        {
            List<QuestionBankTag> tags = new List<QuestionBankTag>();
            JArray array = payload == null ? null : payload["tags"] as JArray;
            if (array == null || array.Count == 0)
            {
                throw new ArgumentException("没有可保存的标签。");
            }

            foreach (JToken token in array)
            {
                tags.Add(new QuestionBankTag
                {
                    Id = token.Value<long?>("id") ?? 0,
                    Name = token.Value<string>("name"),
                    GroupName = token.Value<string>("groupName"),
                    SortOrder = token.Value<int?>("sortOrder") ?? 0,
                    GroupOrder = token.Value<int?>("groupOrder") ?? 0
                });
            }

            QuestionBankStore store = new QuestionBankStore();
            store.SaveTags(tags);
            return JObject.FromObject(new
            {
                success = true,
                state = ToClientState(store.LoadState(new QuestionBankQuery()))
            });
        }

        /// <summary>
        /// Draws random questions per type from the filtered store, then compares what was drawn
        /// with what was asked for. A shortage only raises a warning; the paper is still returned
        /// with the questions that were available.
        /// </summary>
        private static JToken GeneratePaper(JToken payload)
        {
            QuestionBankStore store = new QuestionBankStore();
            QuestionBankQuery query = ParseQuery(payload == null ? null : payload["query"]);
            Dictionary<QuestionBankQuestionType, int> counts = ParseCounts(payload == null ? null : payload["counts"]);
            List<QuestionBankItem> questions = store.PickRandom(query, counts);
            // Counts the drawn questions per type so each requested type can be checked. A type
            // with nothing drawn is absent from this dictionary and is read as 0 below.
            Dictionary<QuestionBankQuestionType, int> generatedCounts = questions
                .GroupBy(x => x.Type)
                .ToDictionary(x => x.Key, x => x.Count());
            // For example, a request of 5 single-choice questions with only 3 drawn yields one
            // entry with requested 5 and generated 3, shown as a shortfall of 2.
            var shortages = counts
                .Where(x => x.Value > 0)
                .Select(x => new
                {
                    type = QuestionBankPaperBuilder.GetTypeTitle(x.Key),
                    requested = x.Value,
                    generated = generatedCounts.ContainsKey(x.Key) ? generatedCounts[x.Key] : 0
                })
                .Where(x => x.generated < x.requested)
                .ToList();
            // An empty result is reported here and through success false, not by throwing, so the
            // generic error box in HandleWebMessage is not shown as well.
            if (questions.Count == 0)
            {
                InfoBox.ShowError("没有符合当前筛选条件的题目。");
            }
            else if (shortages.Count > 0)
            {
                string shortageText = string.Join("；", shortages.Select(x => x.type + "缺 " + (x.requested - x.generated) + " 题"));
                InfoBox.ShowWarning("题库题量不足，已按可用题目生成：" + shortageText);
            }

            // count is the total requested and pickedCount the total drawn; for requests of 5 and
            // 3 with 6 drawn, they are 8 and 6.
            return JObject.FromObject(new
            {
                success = questions.Count > 0,
                questions = questions.Select(ToClientQuestion).ToList(),
                count = counts.Where(x => x.Value > 0).Sum(x => x.Value),
                pickedCount = questions.Count,
                shortages = shortages,
                message = questions.Count == 0
                    ? "没有符合当前筛选条件的题目。"
                    : null
            });
        }

        /// <summary>
        /// Inserts the questions sent by the page, not questions reloaded from the store.
        /// PrepareQuestions receives the same options before the Word write.
        /// </summary>
        private static JToken InsertPaper(JToken payload)
        {
            List<QuestionBankItem> questions = ParseQuestions(payload == null ? null : payload["questions"]);
            QuestionBankPaperOptions options = ParsePaperOptions(payload);
            if (questions.Count == 0)
            {
                throw new ArgumentException("请先选择或随机生成试题。");
            }

            InsertQuestions(QuestionBankPaperBuilder.PrepareQuestions(questions, options), options);
            InfoBox.ShowInfo("试卷已插入到当前 Word 文档。");
            return JObject.FromObject(new { success = true, count = questions.Count });
        }

        /// <summary>
        /// The defaults match NormalizeConfig: answers and analysis are included, both go to the
        /// final section, options are not shuffled, and the color is #8B0000. The color is not
        /// checked here; ParseWordColor falls back when it cannot be parsed.
        /// </summary>
        private static QuestionBankPaperOptions ParsePaperOptions(JToken payload)
        {
            return new QuestionBankPaperOptions
            {
                ShuffleChoiceOptions = payload != null && (payload.Value<bool?>("shuffleChoiceOptions") ?? false),
                IncludeAnswerAnalysis = payload == null || (payload.Value<bool?>("includeAnswerAnalysis") ?? true),
                AnswerBelowQuestion = payload != null && (payload.Value<bool?>("answerBelowQuestion") ?? false),
                AnalysisBelowQuestion = payload != null && (payload.Value<bool?>("analysisBelowQuestion") ?? false),
                AnswerAnalysisColor = payload == null ? "#8B0000" : (payload.Value<string>("answerAnalysisColor") ?? "#8B0000")
            };
        }

        /// <summary>
        /// A null payload returns the query's own defaults. When a payload is present but has no
        /// limit, the limit is 300.
        /// </summary>
        private static QuestionBankQuery ParseQuery(JToken payload)
        {
            QuestionBankQuery query = new QuestionBankQuery();
            if (payload == null)
            {
                return query;
            }

            query.Keyword = payload.Value<string>("keyword");
            query.Limit = payload.Value<int?>("limit") ?? 300;
            query.FavoriteOnly = payload.Value<bool?>("favoriteOnly") ?? false;

            // Each type name goes through ParseType, so the page's type titles are turned back
            // into enum values.
            JArray types = payload["types"] as JArray;
            if (types != null)
            {
                foreach (JToken token in types)
                {
                    query.Types.Add(QuestionBankPaperBuilder.ParseType(token.ToString()));
                }
            }

            // Blank tags are skipped and the others are trimmed, so " math " and "math" filter the
            // same.
            JArray tags = payload["tags"] as JArray;
            if (tags != null)
            {
                foreach (JToken token in tags)
                {
                    string value = token.ToString();
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        query.Tags.Add(value.Trim());
                    }
                }
            }

            return query;
        }

        /// <summary>
        /// Builds the per-type draw counts from a JSON object keyed by type name. Zero or negative
        /// counts are dropped, and if two names parse to the same type the later one wins.
        /// </summary>
        private static Dictionary<QuestionBankQuestionType, int> ParseCounts(JToken payload)
        {
            Dictionary<QuestionBankQuestionType, int> counts = new Dictionary<QuestionBankQuestionType, int>();
            JObject obj = payload as JObject;
            if (obj == null)
            {
                return counts;
            }

            foreach (JProperty property in obj.Properties())
            {
                // Value<int> throws for a value that cannot be converted to an integer, and the
                // error then reaches HandleWebMessage.
                int count = property.Value.Value<int>();
                if (count > 0)
                {
                    counts[QuestionBankPaperBuilder.ParseType(property.Name)] = count;
                }
            }
            return counts;
        }

        /// <summary>
        /// Builds a store item from page JSON. For favourite, options and images both camelCase and
        /// PascalCase keys are accepted, but the text fields are read only in camelCase. A null
        /// payload is rejected.
        /// </summary>
        private static QuestionBankItem ParseQuestion(JToken payload)
        {
            if (payload == null)
            {
                throw new ArgumentException("题目数据为空。");
            }

            // An id of 0 is what the page sends for a question that has not been saved yet; the
            // value is passed through to the store unchanged.
            QuestionBankItem item = new QuestionBankItem
            {
                Id = payload.Value<long?>("id") ?? 0,
                Type = QuestionBankPaperBuilder.ParseType(payload.Value<string>("type")),
                Title = payload.Value<string>("title"),
                StemNote = payload.Value<string>("stemNote"),
                Answer = payload.Value<string>("answer"),
                Analysis = payload.Value<string>("analysis"),
                IsFavorite = payload.Value<bool?>("isFavorite") ?? payload.Value<bool?>("IsFavorite") ?? false
            };

            // Options with blank text are dropped, so an empty option row on the page does not
            // become a blank line in the paper.
            JArray options = payload["options"] as JArray;
            if (options != null)
            {
                foreach (JToken token in options)
                {
                    string text = token.Value<string>("text") ?? token.Value<string>("Text");
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        item.Options.Add(new QuestionBankOption(
                            token.Value<string>("key") ?? token.Value<string>("Key"),
                            text));
                    }
                }
            }

            JArray tags = payload["tags"] as JArray;
            if (tags != null)
            {
                foreach (JToken token in tags)
                {
                    string value = token.ToString();
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        item.Tags.Add(value.Trim());
                    }
                }
            }

            // For each image, an inline data URL takes precedence: it is written to disk and
            // replaced with a stored image. Only when there is no data URL is an existing relative
            // path kept.
            JArray images = payload["images"] as JArray ?? payload["Images"] as JArray;
            if (images != null)
            {
                foreach (JToken token in images)
                {
                    string stemImageDataUrl = token.Value<string>("dataUrl") ?? token.Value<string>("DataUrl");
                    if (!string.IsNullOrWhiteSpace(stemImageDataUrl))
                    {
                        item.Images.Add(SaveStemImageFromDataUrl(
                            stemImageDataUrl,
                            token.Value<string>("fileName") ?? token.Value<string>("FileName")));
                        continue;
                    }

                    string relativePath = token.Value<string>("relativePath") ?? token.Value<string>("RelativePath");
                    if (!string.IsNullOrWhiteSpace(relativePath))
                    {
                        // Without an explicit order, the image gets its position in the list so
                        // far; for example, the third kept image gets order 2.
                        item.Images.Add(new QuestionBankImage
                        {
                            RelativePath = relativePath,
                            FileName = token.Value<string>("fileName") ?? token.Value<string>("FileName"),
                            Order = token.Value<int?>("order") ?? token.Value<int?>("Order") ?? item.Images.Count
                        });
                    }
                }
            }
            // Runs the images through the shared normalizer so that saving and inserting see the
            // same list and order.
            item.Images = QuestionBankPaperBuilder.NormalizeStemImages(item.Images);

            return item;
        }

        /// <summary>
        /// Anything other than an array yields an empty list, which the callers reject with their
        /// own messages.
        /// </summary>
        private static List<QuestionBankItem> ParseQuestions(JToken payload)
        {
            List<QuestionBankItem> questions = new List<QuestionBankItem>();
            JArray array = payload as JArray;
            if (array == null)
            {
                return questions;
            }

            foreach (JToken token in array)
            {
                questions.Add(ParseQuestion(token));
            }
            return questions;
        }

        /// <summary>
        /// Shapes the store state into the page's JSON layout. Null state or null collections
        /// become empty ones, and the saved insertion settings are read afresh on every call.
        /// </summary>
        private static object ToClientState(QuestionBankState state)
        {
            state = state ?? new QuestionBankState();
            return new
            {
                questions = (state.Questions ?? new List<QuestionBankItem>()).Select(ToClientQuestion).ToList(),
                tags = (state.Tags ?? new List<QuestionBankTag>()).Select(x => new
                {
                    id = x.Id,
                    name = x.Name,
                    groupName = x.GroupName,
                    sortOrder = x.SortOrder,
                    groupOrder = x.GroupOrder
                }).ToList(),
                typeCounts = state.TypeCounts ?? new Dictionary<string, int>(),
                favoriteCount = state.FavoriteCount,
                config = LoadPaperMasterConfig(),
                databasePath = state.DatabasePath
            };
        }

        /// <summary>
        /// Returns the stored settings, normalized. An empty value or unreadable JSON falls back to
        /// the defaults; read failures are logged as warnings and never thrown.
        /// </summary>
        private static JObject LoadPaperMasterConfig()
        {
            try
            {
                // ReadHostSetting returns an empty string when the property does not exist, which
                // takes the default path below.
                string json = Convert.ToString(ReadHostSetting("PaperMasterConfig"));
                if (!string.IsNullOrWhiteSpace(json))
                {
                    return NormalizeConfig(JToken.Parse(json));
                }
            }
            catch (Exception ex)
            {
                LogHelper.Warn("读取试卷大师配置失败，使用默认设置：" + ex.Message);
            }

            return NormalizeConfig(null);
        }

        /// <summary>
        /// Normalizes again so that only known keys with valid values are written, whatever the
        /// caller passes.
        /// </summary>
        private static void SavePaperMasterConfig(JObject config)
        {
            JObject normalized = NormalizeConfig(config);
            WriteHostSetting("PaperMasterConfig", normalized.ToString(Formatting.None));
        }

        /// <summary>
        /// Builds a config that always has all seven keys. Flags that default to off use "config !=
        /// null &amp;&amp;", and flags that default to on use "config == null ||", so a missing key
        /// keeps its default.
        /// </summary>
        private static JObject NormalizeConfig(JToken config)
        {
            return new JObject
            {
                ["shuffleChoiceOptions"] = config != null && (config.Value<bool?>("shuffleChoiceOptions") ?? false),
                ["allowDuplicateQuestions"] = config != null && (config.Value<bool?>("allowDuplicateQuestions") ?? false),
                ["syncPaperQuestionChanges"] = config == null || (config.Value<bool?>("syncPaperQuestionChanges") ?? true),
                ["includeAnswerAnalysis"] = config == null || (config.Value<bool?>("includeAnswerAnalysis") ?? true),
                ["answerBelowQuestion"] = config != null && (config.Value<bool?>("answerBelowQuestion") ?? false),
                ["analysisBelowQuestion"] = config != null && (config.Value<bool?>("analysisBelowQuestion") ?? false),
                ["answerAnalysisColor"] = NormalizeColor(config == null ? null : config.Value<string>("answerAnalysisColor"))
            };
        }

        /// <summary>
        /// Accepts any trimmed value seven characters long that starts with '#'. For example, "
        /// #1A2B3C " becomes "#1A2B3C", while "red" or "#FFF" become #8B0000. The hex digits are
        /// not checked here.
        /// </summary>
        private static string NormalizeColor(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "#8B0000";
            }

            string color = value.Trim();
            return color.Length == 7 && color[0] == '#' ? color : "#8B0000";
        }

        /// <summary>
        /// Reads a public instance property of the host settings object by name, so this class
        /// needs no compile-time reference to the host assembly.
        /// </summary>
        private static object ReadHostSetting(string settingName)
        {
            object settings = GetHostSettingsDefault();
            PropertyInfo property = settings.GetType().GetProperty(settingName, BindingFlags.Public | BindingFlags.Instance);
            return property == null ? string.Empty : property.GetValue(settings, null);
        }

        /// <summary>
        /// The property must exist and be writable, or the save fails with an error. Save is then
        /// invoked on the settings object so the value persists.
        /// </summary>
        private static void WriteHostSetting(string settingName, string value)
        {
            object settings = GetHostSettingsDefault();
            PropertyInfo property = settings.GetType().GetProperty(settingName, BindingFlags.Public | BindingFlags.Instance);
            if (property == null || !property.CanWrite)
            {
                throw new InvalidOperationException("未找到 Word 插件设置项：" + settingName);
            }

            property.SetValue(settings, value ?? string.Empty, null);
            settings.GetType().GetMethod("Save", BindingFlags.Public | BindingFlags.Instance).Invoke(settings, null);
        }

        /// <summary>
        /// Finds the host's settings type first by its assembly-qualified name, then by scanning
        /// every loaded assembly. It then returns the static Default instance, and throws when
        /// either the type or the property is missing.
        /// </summary>
        private static object GetHostSettingsDefault()
        {
            Type type = Type.GetType("PrireVex.Properties.Settings, PrireVex", false);
            if (type == null)
            {
                type = AppDomain.CurrentDomain.GetAssemblies()
                    .Select(x => x.GetType("PrireVex.Properties.Settings", false))
                    .FirstOrDefault(x => x != null);
            }

            if (type == null)
            {
                throw new InvalidOperationException("未找到 Word 插件 Properties.Settings。");
            }

            PropertyInfo defaultProperty = type.GetProperty("Default", BindingFlags.Public | BindingFlags.Static);
            if (defaultProperty == null)
            {
                throw new InvalidOperationException("未找到 Word 插件 Properties.Settings.Default。");
            }

            return defaultProperty.GetValue(null, null);
        }

        /// <summary>
        /// Converts an item to the page's JSON shape. The type is sent as its display title, which
        /// ParseQuestion turns back into an enum through ParseType. A null item becomes null.
        /// </summary>
        private static object ToClientQuestion(QuestionBankItem item)
        {
            if (item == null)
            {
                return null;
            }

            return new
            {
                id = item.Id,
                type = QuestionBankPaperBuilder.GetTypeTitle(item.Type),
                title = item.Title,
                stemNote = item.StemNote,
                options = (item.Options ?? new List<QuestionBankOption>()).Select(x => new
                {
                    key = x.Key,
                    text = x.Text
                }).ToList<object>(),
                answer = item.Answer,
                analysis = item.Analysis,
                tags = item.Tags ?? new List<string>(),
                images = QuestionBankPaperBuilder.NormalizeStemImages(item.Images).Select(x => new
                {
                    relativePath = x.RelativePath,
                    fileName = x.FileName,
                    order = x.Order
                }).ToList<object>(),
                isFavorite = item.IsFavorite,
                createdAt = item.CreatedAt,
                updatedAt = item.UpdatedAt
            };
        }

        /// <summary>
        /// Writes the paper after the current selection. It checks the active document, the cursor,
        /// that the selection is not in a table and that the document is unprotected, then writes
        /// the question sections and an optional answer section. Screen updating and the undo
        /// record are restored in finally.
        /// </summary>
        private static void InsertQuestions(IList<QuestionBankItem> questions, QuestionBankPaperOptions options)
        {
            // A null options object becomes the defaults, so InsertAnswer and the other helpers
            // can read options without null checks.
            options = options ?? new QuestionBankPaperOptions();
            Microsoft.Office.Interop.Word.Application app = WordHandler.Instance == null ? null : WordHandler.Instance.wordApp;
            if (app == null || app.ActiveDocument == null)
            {
                throw new InvalidOperationException("无法获取当前 Word 文档。");
            }

            Selection selection = app.Selection;
            if (selection == null || selection.Range == null)
            {
                throw new InvalidOperationException("请先把光标放到要插入试卷的位置。");
            }

            Microsoft.Office.Interop.Word.Range selectedRange = null;
            try
            {
                // The table check works on a duplicate that is released right away; the range used
                // for writing is taken again further down.
                selectedRange = selection.Range.Duplicate;
                if (Miravik.Word.Common.WordHelper.IsRangeInTable(selectedRange) ||
                    Miravik.Word.Common.WordHelper.HasCompleteTableCellSelection(selection))
                {
                    throw new InvalidOperationException("试卷包含多段文本和图片，暂不支持插入表格单元格或整表选区，请先将光标放在普通正文中。");
                }
            }
            finally
            {
                if (selectedRange != null)
                {
                    try { Marshal.ReleaseComObject(selectedRange); } catch { }
                }
            }

            // Protection is checked before any screen or undo change, so a refusal leaves Word as
            // it was.
            if (app.ActiveDocument.ProtectionType != WdProtectionType.wdNoProtection)
            {
                throw new InvalidOperationException("当前文档受保护，无法插入试卷内容。");
            }

            Microsoft.Office.Interop.Word.Range range = selection.Range.Duplicate;
            bool customUndoRecorded = false;
            bool oldScreenUpdating = true;

            try
            {
                try { oldScreenUpdating = app.ScreenUpdating; } catch { }
                // Grouping the writes in one custom undo record lets the user undo the whole paper
                // in one step. Each Word state call has its own try so that a failure there does
                // not stop the insertion.
                try { app.UndoRecord.StartCustomRecord("插入试卷"); customUndoRecorded = true; } catch { }
                try { app.ScreenUpdating = false; } catch { }

                // Collapsing to the end means the paper goes after the selected text instead of
                // replacing it.
                range.Collapse(WdCollapseDirection.wdCollapseEnd);
                int sectionIndex = 1;
                // Numbering restarts at 1 in each type section. Section numbers follow only the
                // types that are present; for example, a paper with only multiple-choice and
                // short-answer questions gets sections one and two.
                foreach (KeyValuePair<QuestionBankQuestionType, List<QuestionBankItem>> group in GroupByType(questions))
                {
                    InsertPlainText(ref range, ToChineseSection(sectionIndex++) + "、" + QuestionBankPaperBuilder.GetTypeTitle(group.Key) + Environment.NewLine);

                    int index = 1;
                    foreach (QuestionBankItem question in group.Value)
                    {
                        InsertQuestionBody(ref range, index++, question, options);
                    }

                    InsertPlainText(ref range, Environment.NewLine);
                }

                // The answer section repeats the same grouping and numbering, so that answer 3
                // under section two matches question 3 under section two.
                if (ShouldInsertFinalAnswerSection(questions, options))
                {
                    InsertPlainText(ref range, "参考答案" + Environment.NewLine);

                    sectionIndex = 1;
                    foreach (KeyValuePair<QuestionBankQuestionType, List<QuestionBankItem>> group in GroupByType(questions))
                    {
                        InsertPlainText(ref range, ToChineseSection(sectionIndex++) + "、" + QuestionBankPaperBuilder.GetTypeTitle(group.Key) + Environment.NewLine);

                        int index = 1;
                        foreach (QuestionBankItem question in group.Value)
                        {
                            InsertAnswer(ref range, index++, question, options);
                        }

                        InsertPlainText(ref range, Environment.NewLine);
                    }
                }

                // The cursor is left after the inserted content, so the next typing or insertion
                // continues there.
                range.Collapse(WdCollapseDirection.wdCollapseEnd);
                range.Select();
            }
            finally
            {
                try { app.ScreenUpdating = oldScreenUpdating; } catch { }
                if (customUndoRecorded)
                {
                    try { app.UndoRecord.EndCustomRecord(); } catch { }
                }
                if (range != null)
                {
                    try { Marshal.ReleaseComObject(range); } catch { }
                }
            }
        }

        /// <summary>
        /// Yields the groups in TypeOrder order and skips empty ones. Items of a type that is not
        /// in TypeOrder are never yielded.
        /// </summary>
        private static IEnumerable<KeyValuePair<QuestionBankQuestionType, List<QuestionBankItem>>> GroupByType(IList<QuestionBankItem> questions)
        {
            foreach (QuestionBankQuestionType type in TypeOrder)
            {
                List<QuestionBankItem> group = (questions ?? new List<QuestionBankItem>()).Where(q => q.Type == type).ToList();
                if (group.Count > 0)
                {
                    yield return new KeyValuePair<QuestionBankQuestionType, List<QuestionBankItem>>(type, group);
                }
            }
        }

        /// <summary>
        /// Writes the numbered title, the first stem image only, each non-blank option as "key.
        /// text", and, if enabled, the inline answer and analysis in the answer color.
        /// </summary>
        private static void InsertQuestionBody(
            ref Microsoft.Office.Interop.Word.Range range,
            int index,
            QuestionBankItem question,
            QuestionBankPaperOptions options)
        {
            InsertPlainText(ref range, index + ". " + CleanText(question.Title) + Environment.NewLine);
            QuestionBankImage image = QuestionBankPaperBuilder.NormalizeStemImages(question.Images).FirstOrDefault();
            if (image != null)
            {
                InsertImage(ref range, image);
            }
            if (question.Options != null)
            {
                foreach (QuestionBankOption option in question.Options.Where(x => !string.IsNullOrWhiteSpace(x.Text)))
                {
                    InsertPlainText(ref range, option.Key + ". " + CleanText(option.Text) + Environment.NewLine);
                }
            }

            if (options != null && options.IncludeAnswerAnalysis)
            {
                if (options.AnswerBelowQuestion)
                {
                    InsertColoredText(ref range, BuildInlineAnswer(question), options.AnswerAnalysisColor);
                }
                if (options.AnalysisBelowQuestion)
                {
                    InsertColoredText(ref range, BuildInlineAnalysis(question), options.AnswerAnalysisColor);
                }
            }
        }

        /// <summary>
        /// Writes one answer line for the final section, holding whatever was not already placed
        /// below the question. When both parts are skipped, no line is written, but the number
        /// still advances, so the numbers stay aligned with the questions.
        /// </summary>
        private static void InsertAnswer(
            ref Microsoft.Office.Interop.Word.Range range,
            int index,
            QuestionBankItem question,
            QuestionBankPaperOptions options)
        {
            List<string> parts = new List<string>();
            if (!options.AnswerBelowQuestion)
            {
                parts.Add(BuildFinalAnswerText(question));
            }
            if (!options.AnalysisBelowQuestion)
            {
                string analysis = CleanText(question.Analysis);
                if (!string.IsNullOrWhiteSpace(analysis))
                {
                    parts.Add("解析：" + analysis);
                }
            }

            if (parts.Count == 0)
            {
                return;
            }

            // Parts are joined with a Chinese full stop; for example, "3. B。解析：…" when both the
            // answer and the analysis go here.
            InsertColoredText(
                ref range,
                index + ". " + string.Join("。", parts) + Environment.NewLine,
                options.AnswerAnalysisColor);
        }

        /// <summary>
        /// Inserts text after the range, forces the inserted span to automatic color, and leaves
        /// the range collapsed at the new end. Resetting the color stops the plain text from taking
        /// on the red of a preceding colored answer.
        /// </summary>
        private static void InsertPlainText(ref Microsoft.Office.Interop.Word.Range range, string text)
        {
            text = text ?? string.Empty;
            if (text.Length == 0)
            {
                return;
            }

            Document document = range.Document;
            // The inserted span is taken to be start to start plus the string length, and that
            // span is what gets recolored.
            int start = range.End;
            range.InsertAfter(text);
            Microsoft.Office.Interop.Word.Range textRange = document.Range(start, start + text.Length);
            try
            {
                textRange.Font.Color = WdColor.wdColorAutomatic;
                // Moving the range to an empty point at the new end is what lets the next insert
                // follow this one; its color is reset so typing there is not colored either.
                range.SetRange(start + text.Length, start + text.Length);
                range.Font.Color = WdColor.wdColorAutomatic;
                range.Collapse(WdCollapseDirection.wdCollapseEnd);
            }
            finally
            {
                try { Marshal.ReleaseComObject(textRange); } catch { }
            }
        }

        /// <summary>
        /// Same as InsertPlainText except that the inserted span gets the given color. An empty
        /// string writes nothing, which is how a missing inline analysis is skipped.
        /// </summary>
        private static void InsertColoredText(ref Microsoft.Office.Interop.Word.Range range, string text, string color)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            Document document = range.Document;
            int start = range.End;
            range.InsertAfter(text);
            Microsoft.Office.Interop.Word.Range textRange = document.Range(start, start + text.Length);
            try
            {
                textRange.Font.Color = (WdColor)ParseWordColor(color);
                range.SetRange(start + text.Length, start + text.Length);
                range.Font.Color = WdColor.wdColorAutomatic;
                range.Collapse(WdCollapseDirection.wdCollapseEnd);
            }
            finally
            {
                try { Marshal.ReleaseComObject(textRange); } catch { }
            }
        }

        /// <summary>
        /// The answer section is needed when answers are not placed below questions. It is also
        /// needed when answers are inline but analysis is not, and at least one question has
        /// analysis. When answers and analysis both go below the questions, no section is written.
        /// </summary>
        private static bool ShouldInsertFinalAnswerSection(IList<QuestionBankItem> questions, QuestionBankPaperOptions options)
        {
            if (options == null || !options.IncludeAnswerAnalysis)
            {
                return false;
            }

            if (!options.AnswerBelowQuestion)
            {
                return true;
            }

            if (!options.AnalysisBelowQuestion && (questions ?? new List<QuestionBankItem>()).Any(q => !string.IsNullOrWhiteSpace(q.Analysis)))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Inline answers always produce a line, using a placeholder when no answer is set, and end
        /// with a semicolon and a newline.
        /// </summary>
        private static string BuildInlineAnswer(QuestionBankItem question)
        {
            return "答案：" + GetAnswerText(question) + ";" + Environment.NewLine;
        }

        private static string BuildInlineAnalysis(QuestionBankItem question)
        {
            string analysis = CleanText(question == null ? string.Empty : question.Analysis);
            return string.IsNullOrWhiteSpace(analysis) ? string.Empty : "解析：" + analysis + Environment.NewLine;
        }

        private static string BuildFinalAnswerText(QuestionBankItem question)
        {
            return GetAnswerText(question);
        }

        /// <summary>
        /// The answer goes through the shared normalizer first, and a blank result becomes the
        /// "answer not set" placeholder.
        /// </summary>
        private static string GetAnswerText(QuestionBankItem question)
        {
            string answer = QuestionBankPaperBuilder.NormalizeAnswer(question == null ? string.Empty : question.Answer);
            return string.IsNullOrWhiteSpace(answer) ? "未设置答案" : answer;
        }

        /// <summary>
        /// Converts an HTML color to the OLE BGR integer that Word's color property accepts; for
        /// example, "#8B0000" becomes 0x00008B. Any value that cannot be parsed gives the same dark
        /// red instead of an error.
        /// </summary>
        private static int ParseWordColor(string value)
        {
            try
            {
                return ColorTranslator.ToOle(ColorTranslator.FromHtml(string.IsNullOrWhiteSpace(value) ? "#8B0000" : value.Trim()));
            }
            catch
            {
                return ColorTranslator.ToOle(ColorTranslator.FromHtml("#8B0000"));
            }
        }

        /// <summary>
        /// Inserts the picture at the range, embedded rather than linked, and follows it with a
        /// plain newline. A missing or unresolved file is skipped without error, so the question is
        /// written without its image.
        /// </summary>
        private static void InsertImage(ref Microsoft.Office.Interop.Word.Range range, QuestionBankImage image)
        {
            string resolved = QuestionBankExcelImporter.ResolveImagePath(image);
            if (string.IsNullOrWhiteSpace(resolved) || !File.Exists(resolved))
            {
                return;
            }

            InlineShape inlineShape = null;
            try
            {
                // LinkToFile false and SaveWithDocument true make the picture part of the
                // document, so the paper does not depend on the image folder later.
                inlineShape = range.InlineShapes.AddPicture(resolved, false, true, Type.Missing);
                range.Collapse(WdCollapseDirection.wdCollapseEnd);
                InsertPlainText(ref range, Environment.NewLine);
            }
            finally
            {
                try
                {
                    if (inlineShape != null)
                    {
                        Marshal.ReleaseComObject(inlineShape);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Splits the data URL at its first comma into a header and base64 data, writes the bytes
        /// to the default image folder under a unique name, and returns an image entry pointing at
        /// it. Invalid base64 throws FormatException.
        /// </summary>
        private static QuestionBankImage SaveStemImageFromDataUrl(string dataUrl, string originalFileName)
        {
            int commaIndex = dataUrl == null ? -1 : dataUrl.IndexOf(',');
            if (commaIndex < 0)
            {
                throw new ArgumentException("题干图片数据无效。");
            }

            string extension = GetImageExtension(dataUrl.Substring(0, commaIndex), originalFileName);
            byte[] bytes = Convert.FromBase64String(dataUrl.Substring(commaIndex + 1));
            string directory = QuestionBankExcelImporter.GetDefaultImageDirectory();
            Directory.CreateDirectory(directory);
            // A timestamp plus a GUID keeps names unique even when several images are saved in the
            // same millisecond.
            string normalizedFileName = DateTime.Now.ToString("yyyyMMddHHmmssfff") + "_" + Guid.NewGuid().ToString("N") + extension;
            File.WriteAllBytes(Path.Combine(directory, normalizedFileName), bytes);
            // RelativePath joins "images" with the new name. FileName keeps the user's original
            // name when one is given, so the page can still show it.
            return new QuestionBankImage
            {
                RelativePath = Path.Combine("images", normalizedFileName),
                FileName = string.IsNullOrWhiteSpace(originalFileName) ? Path.GetFileName(normalizedFileName) : Path.GetFileName(originalFileName),
                Order = 0
            };
        }

        /// <summary>
        /// The original file extension wins, in lower case; for example, "Photo.JPEG" gives
        /// ".jpeg". Without one, the MIME type in the header decides, such as
        /// "data:image/gif;base64" giving ".gif", and anything else gives ".png".
        /// </summary>
        private static string GetImageExtension(string metadata, string originalFileName)
        {
            string extension = Path.GetExtension(originalFileName ?? string.Empty);
            if (!string.IsNullOrWhiteSpace(extension))
            {
                return extension.ToLowerInvariant();
            }
            metadata = metadata ?? string.Empty;
            if (metadata.IndexOf("image/jpeg", StringComparison.OrdinalIgnoreCase) >= 0) return ".jpg";
            if (metadata.IndexOf("image/gif", StringComparison.OrdinalIgnoreCase) >= 0) return ".gif";
            if (metadata.IndexOf("image/bmp", StringComparison.OrdinalIgnoreCase) >= 0) return ".bmp";
            return ".png";
        }

        /// <summary>
        /// Removes the OOXML "_x000D_" escape that Excel text can carry, turns CRLF and CR into LF,
        /// and trims; for example, "A_x000D_\r\nB " becomes "A\nB".
        /// </summary>
        private static string CleanText(string value)
        {
            return (value ?? string.Empty).Replace("_x000D_", string.Empty).Replace("\r\n", "\n").Replace("\r", "\n").Trim();
        }

        /// <summary>
        /// Also strips character 7, which Word uses in table cell markers, so a selection made only
        /// of markers counts as empty.
        /// </summary>
        private static string CleanSelectionText(string value)
        {
            return CleanText(value)
                .Replace("\u0007", string.Empty)
                .Replace("\a", string.Empty)
                .Trim();
        }

        /// <summary>
        /// Returns Chinese numerals for sections 1 to 5 and plain digits after that.
        /// </summary>
        private static string ToChineseSection(int index)
        {
            switch (index)
            {
                case 1: return "一";
                case 2: return "二";
                case 3: return "三";
                case 4: return "四";
                case 5: return "五";
                default: return index.ToString();
            }
        }
    }
}
