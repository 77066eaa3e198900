/*
 * Opens a single web-based dialog for a Word material library and routes messages from its page to
 * WordMaterialLibraryService. ShowMaterialLibraryDialog finds the HTML page among several
 * candidate locations, creates the form, registers HandleWebMessage and holds the form in a static
 * field until it closes. HandleWebMessage maps each action name to one library call, reads its
 * arguments from the JSON payload, and wraps the outcome in a success or failure object.
 * Exceptions are logged, shown to the user for most actions, and returned to the page instead of
 * thrown.
 */
using Miravik.Common;
using Miravik.Mix;
using Miravik.Mix.Common;
using Miravik.Mix.Controls;
using Miravik.Word.Component.MaterialLibrary;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Miravik.Word.Controls;

namespace Miravik.Word.Controls
{
    public class CollectText
    {
        /// <summary>
        /// The one open dialog, or null once it has closed; it keeps the dialog to a single
        /// instance.
        /// </summary>
        private static WebViewForm _dialog;

        public static void ShowMaterialLibraryDialog()
        {
            try
            {
                // A live dialog is brought to the front instead of opening a second one.
                if (_dialog != null && !_dialog.IsDisposed)
                {
                    _dialog.Activate();
                    return;
                }

                _dialog = new WebViewForm(ResolveHtmlPath(), new System.Drawing.Size(1180, 760), false, true, true)
                {
                    Text = "素材收藏",
                    StartPosition = FormStartPosition.CenterScreen
                };
                _dialog.RegisterHandler(HandleWebMessage);
                // Clearing the field on close lets the next call build a fresh form.
                _dialog.FormClosed += (sender, args) => _dialog = null;
                _dialog.Show();
            }
            catch (Exception ex)
            {
                LogHelper.Error("打开 Word 素材收藏失败: " + ex.Message, ex);
                InfoBox.ShowError("打开素材收藏失败：" + ex.Message);
            }
        }

        private static string ResolveHtmlPath()
        {
            string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            // Candidates are tried in order, and the first one that exists wins.
            string[] candidates =
            {
                Path.Combine(baseDirectory, "WordHtml", "CollectText.html"),
                Path.Combine(Directory.GetCurrentDirectory(), "Miravik.Word", "WordHtml", "CollectText.html"),
                Path.GetFullPath(Path.Combine(baseDirectory, "..", "Business", "Miravik.Word", "WordHtml", "CollectText.html")),
                Path.Combine("WordHtml", "CollectText.html")
            };
            foreach (string file in candidates)
            {
                if (File.Exists(file))
                {
                    return file;
                }
            }
            // When no candidate exists, the path under the base directory is returned anyway, even
            // though the file is missing.
            return Path.Combine(baseDirectory, "WordHtml", "CollectText.html");
        }

        private static Task<JToken> HandleWebMessage(string action, JObject payload, string id)
        {
            try
            {
                // Each message builds a new service instance, so this class keeps no library state
                // between calls.
                WordMaterialLibraryService library = new WordMaterialLibraryService();
                switch (action)
                {
                    case "LoadLibrary":
                        return Success(library.LoadLibrary());
                    case "GetCollectionData":
                        return Success(library.LoadLibrary());
                    case "SaveMaterial":
                        // Save, update, save-as and insert run through
                        // WordStaHandler.Instance.InvokeOnSTA, while the other actions call the
                        // library directly.
                        return Success(new { item = WordStaHandler.Instance.InvokeOnSTA(() => library.SaveMaterial(ParseOptions(payload))) });
                    case "SavePlainText":
                        // Here a missing "tags" key passes null to the library, not an empty list
                        // as ParseOptions gives.
                        return Success(new { item = library.SavePlainText(GetString(payload, "title"), GetString(payload, "text"), payload["tags"]?.ToObject<List<string>>()) });
                    case "UpdateMaterial":
                        return Success(new { item = WordStaHandler.Instance.InvokeOnSTA(() => library.UpdateMaterial(GetString(payload, "id"), ParseOptions(payload))) });
                    case "SaveAsMaterial":
                        return Success(new { item = WordStaHandler.Instance.InvokeOnSTA(() => library.SaveAsMaterial(GetString(payload, "id"), ParseOptions(payload))) });
                    case "InsertMaterial":
                        WordStaHandler.Instance.InvokeOnSTA(() => library.InsertMaterial(GetString(payload, "id")));
                        return Success(new { });
                    case "RenameMaterial":
                        return Success(new { item = library.RenameMaterial(GetString(payload, "id"), GetString(payload, "title")) });
                    case "UpdateMaterialTags":
                        return Success(new { item = library.UpdateMaterialTags(GetString(payload, "id"), payload["tags"]?.ToObject<List<string>>()) });
                    case "DeleteMaterial":
                        library.DeleteMaterial(GetString(payload, "id"));
                        return Success(new { });
                    case "ReorderMaterials":
                        return Success(new { items = library.ReorderMaterials(payload["orderedIds"]?.ToObject<List<string>>()) });
                    case "CreateTag":
                        return Success(new { tag = library.CreateTag(GetString(payload, "name")) });
                    case "RenameTag":
                        return Success(new { tag = library.RenameTag(GetString(payload, "id"), GetString(payload, "name")) });
                    case "DeleteTag":
                        library.DeleteTag(GetString(payload, "id"));
                        return Success(new { });
                    case "ExportLibrary":
                        return Success(new { message = library.ExportLibrary(payload?["ids"]?.ToObject<List<string>>()) });
                    case "ImportLibrary":
                        return Success(new { count = library.ImportLibrary() });
                    default:
                        // An unknown action is handled by the catch below, so the page gets a
                        // failure object.
                        throw new Exception("未知操作：" + action);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("Word 素材收藏操作失败 action=" + action + ": " + ex.Message, ex);
                // Load failures are only logged and returned, with no error box, while every other
                // action also shows the message.
                if (action != "LoadLibrary" && action != "GetCollectionData")
                {
                    InfoBox.ShowError(ex.Message);
                }
                // Failures reach the page as {success: false, message}.
                return Task.FromResult(JToken.FromObject(new { success = false, message = ex.Message }));
            }
        }

        /// <summary>
        /// Results are wrapped as {success: true, data}, in an already completed Task, because
        /// every action runs synchronously.
        /// </summary>
        private static Task<JToken> Success(object data)
        {
            return Task.FromResult(JToken.FromObject(new { success = true, data }));
        }

        private static WordMaterialCaptureOptions ParseOptions(JObject payload)
        {
            return new WordMaterialCaptureOptions
            {
                Title = GetString(payload, "title"),
                Tags = payload["tags"]?.ToObject<List<string>>() ?? new List<string>()
            };
        }

        private static string GetString(JObject payload, string name)
        {
            // Returns null when the payload or key is absent, and a non-string value comes back as
            // text, for example 5 becomes "5".
            return payload?[name]?.ToString();
        }
    }
}
