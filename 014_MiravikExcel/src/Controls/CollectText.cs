/*
 * Opens a single material-library web dialog and answers the messages its page sends.
 * ShowMaterialLibraryDialog reuses the one static WebViewForm while it is alive; otherwise it
 * locates CollectText.html, builds the form and registers HandleWebMessage. Each message creates a
 * fresh ExcelMaterialLibraryService, dispatches on the action name, and returns a JSON object
 * holding success plus data, or success false plus the exception message. Only SaveMaterial and
 * InsertMaterial are routed to the Excel dispatcher thread; every other action runs on the thread
 * that delivered the message.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Miravik.Common;
using Miravik.Excel.Component.MaterialLibrary;
using Miravik.Mix;
using Miravik.Mix.Controls;
using Newtonsoft.Json.Linq;

namespace Miravik.Excel.Controls
{
    public class CollectText
    {
        /// <summary>
        /// Holds the open dialog so that a second call activates it instead of opening another; it
        /// is reset to null when the form closes.
        /// </summary>
        private static WebViewForm _dialog;

        public static void ShowMaterialLibraryDialog()
        {
            try
            {
                // A disposed form cannot be shown again, so only a live one is brought to the
                // front.
                if (_dialog != null && !_dialog.IsDisposed)
                {
                    _dialog.Activate();
                    return;
                }

                string htmlPath = ResolveHtmlPath();
                _dialog = new WebViewForm(htmlPath, new System.Drawing.Size(1180, 760), false, true, true)
                {
                    Text = "素材收藏",
                    StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen
                };
                _dialog.RegisterHandler(HandleWebMessage);
                // Clearing the field on close lets the next call build a new form instead of
                // trying to activate a closed one.
                _dialog.FormClosed += (s, e) => _dialog = null;
                _dialog.Show();
            }
            catch (Exception ex)
            {
                // Any failure while resolving the path or building the form is logged and shown in
                // an error box, so this method does not throw to its caller.
                LogHelper.Error("打开 Excel 素材收藏失败: " + ex.Message, ex);
                InfoBox.ShowError("打开素材收藏失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Tries four locations in order and returns the first that exists: beside the running
        /// assembly, under the current directory's Miravik.Excel folder, in a Business folder
        /// beside the base directory, then relative to the current directory.
        /// </summary>
        private static string ResolveHtmlPath()
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string[] candidates =
            {
                Path.Combine(baseDir, "ExcelHtml", "CollectText.html"),
                Path.Combine(Directory.GetCurrentDirectory(), "Miravik.Excel", "ExcelHtml", "CollectText.html"),
                Path.GetFullPath(Path.Combine(baseDir, "..", "Business", "Miravik.Excel", "ExcelHtml", "CollectText.html")),
                Path.Combine("ExcelHtml", "CollectText.html")
            };

            foreach (string path in candidates)
            {
                if (File.Exists(path))
                {
                    return path;
                }
            }

            // When no candidate exists, the first location is returned anyway, so the form
            // receives a path that may not exist rather than getting an error here.
            return Path.Combine(baseDir, "ExcelHtml", "CollectText.html");
        }

        private static Task<JToken> HandleWebMessage(string action, JObject payload, string id)
        {
            try
            {
                // A new service is built for every message, so this class keeps no library state
                // between calls.
                var library = new ExcelMaterialLibraryService();
                switch (action)
                {
                    // Both action names return the same full library load.
                    case "LoadLibrary":
                    case "GetCollectionData":
                        return Success(library.LoadLibrary());
                    case "SaveMaterial":
                        // Unlike SavePlainText and the update actions, this save goes through
                        // RunOnExcelSta and so runs on the Excel dispatcher thread.
                        return RunOnExcelSta(() => Success(new { item = library.SaveMaterial(ParseOptions(payload)) }));
                    case "SavePlainText":
                        return Success(new { item = library.SavePlainText(GetString(payload, "title"), GetString(payload, "text"), payload["tags"]?.ToObject<System.Collections.Generic.List<string>>()) });
                    case "UpdateMaterial":
                        return Success(new { item = library.UpdateMaterial(GetString(payload, "id"), ParseOptions(payload)) });
                    case "SaveAsMaterial":
                        return Success(new { item = library.SaveAsMaterial(GetString(payload, "id"), ParseOptions(payload)) });
                    case "InsertMaterial":
                        // Inserting also runs on the dispatcher thread; on success the page gets
                        // an empty data object.
                        return RunOnExcelSta(() =>
                        {
                            library.InsertMaterial(GetString(payload, "id"));
                            return Success(new { });
                        });
                    case "RenameMaterial":
                        return Success(new { item = library.RenameMaterial(GetString(payload, "id"), GetString(payload, "title")) });
                    case "UpdateMaterialTags":
                        return Success(new { item = library.UpdateMaterialTags(GetString(payload, "id"), payload["tags"]?.ToObject<System.Collections.Generic.List<string>>()) });
                    case "DeleteMaterial":
                        library.DeleteMaterial(GetString(payload, "id"));
                        return Success(new { });
                    case "ReorderMaterials":
                        return Success(new { items = library.ReorderMaterials(payload["orderedIds"]?.ToObject<System.Collections.Generic.List<string>>()) });
                    case "CreateTag":
                        return Success(new { tag = library.CreateTag(GetString(payload, "name")) });
                    case "RenameTag":
                        return Success(new { tag = library.RenameTag(GetString(payload, "id"), GetString(payload, "name")) });
                    case "DeleteTag":
                        library.DeleteTag(GetString(payload, "id"));
                        return Success(new { });
                    case "ExportLibrary":
                        return Success(new { path = library.ExportLibrary(payload?["ids"]?.ToObject<System.Collections.Generic.List<string>>()) });
                    case "ImportLibrary":
                        return Success(new { importedCount = library.ImportLibrary() });
                    default:
                        // An unknown action is caught below and comes back as a failure response,
                        // not as a faulted task.
                        throw new Exception("未知操作：" + action);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("Excel 素材收藏操作失败 action=" + action + ": " + ex.Message, ex);
                // Failures use the same envelope as Success but with success false and no data,
                // for example {"success":false,"message":"..."}.
                return Task.FromResult(JToken.FromObject(new { success = false, message = ex.Message }));
            }
        }

        /// <summary>
        /// Wraps the result as {"success":true,"data":...}; for new { item = x } the page reads
        /// data.item.
        /// </summary>
        private static Task<JToken> Success(object data)
        {
            return Task.FromResult(JToken.FromObject(new { success = true, data }));
        }

        /// <summary>
        /// Missing tags become an empty list, never null, while a missing title stays null.
        /// </summary>
        private static ExcelMaterialCaptureOptions ParseOptions(JObject payload)
        {
            return new ExcelMaterialCaptureOptions
            {
                Title = GetString(payload, "title"),
                Tags = payload["tags"]?.ToObject<System.Collections.Generic.List<string>>() ?? new System.Collections.Generic.List<string>()
            };
        }

        private static string GetString(JObject payload, string name)
        {
            // Gives null when the payload or the key is missing, and otherwise the token's text,
            // so a number arrives as its string form.
            return payload?[name]?.ToString();
        }

        /// <summary>
        /// When already on the dispatcher thread the action runs inline instead of being queued,
        /// and any exception it throws reaches HandleWebMessage's catch directly.
        /// </summary>
        private static Task<JToken> RunOnExcelSta(Func<Task<JToken>> action)
        {
            if (action == null) throw new ArgumentNullException("action");

            ExcelStaDispatcher dispatcher = ExcelStaDispatcher.Instance;
            if (dispatcher.IsOnDispatcherThread)
            {
                return action();
            }

            return dispatcher.InvokeTaskAsync(action);
        }
    }
}
