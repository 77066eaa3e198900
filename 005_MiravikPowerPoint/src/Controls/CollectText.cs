/*
 * Opens a single material-library window backed by an HTML page and routes the page's requests to
 * a material library service. ShowMaterialLibraryDialog reuses the window while it is still open,
 * and otherwise finds CollectText.html, creates the window and registers HandleWebMessage to
 * answer the page. Each request names an action and carries a JSON payload. The matching service
 * method runs, and its result is wrapped as {success:true, data}; any exception becomes
 * {success:false, message}. ParseOptions and GetString read payload fields into the service's
 * arguments.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Office.Interop.PowerPoint;
using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Core;
using Application = Microsoft.Office.Interop.PowerPoint.Application;
using Miravik.PowerPoint.Properties;
using Miravik.Mix;
using Miravik.Mix.Controls;
using Newtonsoft.Json.Linq;

namespace Miravik.PowerPoint.Controls
{
    public class CollectText
    {
        /// <summary>
        /// The window currently open, or null after it closes; kept static so every call shares it.
        /// </summary>
        private static WebViewForm _dialog;

        public static void ShowMaterialLibraryDialog()
        {
            try
            {
                // A window that is still alive is brought to the front instead of a second one
                // being created.
                if (_dialog != null && !_dialog.IsDisposed)
                {
                    _dialog.Activate();
                    return;
                }

                string htmlPath = ResolveHtmlPath();
                _dialog = new WebViewForm(htmlPath, new Size(1180, 760), false, true, true)
                {
                    Text = "素材收藏",
                    StartPosition = FormStartPosition.CenterScreen
                };
                _dialog.RegisterHandler(HandleWebMessage);
                // Clearing the field on close lets the next call build a new window rather than
                // activate a disposed one.
                _dialog.FormClosed += (sender, args) =>
                {
                    _dialog = null;
                };
                _dialog.Show();
            }
            catch (Exception ex)
            {
                // Failures are logged with the exception and also shown to the user, so nothing is
                // thrown to the caller.
                Miravik.Common.LogHelper.Error("打开 PPT 素材收藏失败: " + ex.Message, ex);
                InfoBox.ShowError("打开素材收藏失败：" + ex.Message);
            }
        }

        private static string ResolveHtmlPath()
        {
            // The paths are tried in order: first a Miravik.PowerPoint subfolder of the working
            // directory, then the application base directory, then a path relative to the working
            // directory.
            string[] candidates =
            {
                Path.Combine(Directory.GetCurrentDirectory(), "Miravik.PowerPoint", "PPTHtml", "CollectText.html"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PPTHtml", "CollectText.html"),
                Path.Combine("PPTHtml", "CollectText.html")
            };

            foreach (string candidate in candidates)
            {
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }

            // When no candidate exists, the base-directory path is returned anyway, so the window
            // may receive a path to a missing file.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PPTHtml", "CollectText.html");
        }

        /// <summary>
        /// Runs synchronously and returns an already-completed task. Actions that produce nothing,
        /// such as InsertMaterial, DeleteMaterial and DeleteTag, reply with an empty data object.
        /// Throws from the service, including for an unknown action, are caught below and become a
        /// failure reply.
        /// </summary>
        private static Task<JToken> HandleWebMessage(string action, JObject payload, string id)
        {
            try
            {
                // A new service is created for every message, so this class keeps no library state
                // between requests.
                var service = new Component.MaterialLibrary.PptMaterialLibraryService();
                switch (action)
                {
                    case "LoadLibrary":
                        return Success(service.LoadLibrary());
                    case "SaveMaterial":
                        return Success(new { material = service.SaveMaterial(ParseOptions(payload)) });
                    case "SavePlainText":
                        // A missing "tags" field is passed as null here, whereas ParseOptions
                        // turns a missing list into an empty one.
                        return Success(new
                        {
                            material = service.SavePlainText(
                                GetString(payload, "title"),
                                GetString(payload, "text"),
                                payload["tags"] == null ? null : payload["tags"].ToObject<List<string>>())
                        });
                    case "UpdateMaterial":
                        return Success(new { material = service.UpdateMaterial(GetString(payload, "id"), ParseOptions(payload)) });
                    case "SaveAsMaterial":
                        return Success(new { material = service.SaveAsMaterial(GetString(payload, "id"), ParseOptions(payload)) });
                    case "InsertMaterial":
                        service.InsertMaterial(GetString(payload, "id"));
                        return Success(new { });
                    case "RenameMaterial":
                        return Success(new { material = service.RenameMaterial(GetString(payload, "id"), GetString(payload, "title")) });
                    case "UpdateMaterialTags":
                        return Success(new
                        {
                            material = service.UpdateMaterialTags(
                                GetString(payload, "id"),
                                payload["tags"] == null ? null : payload["tags"].ToObject<List<string>>())
                        });
                    case "DeleteMaterial":
                        service.DeleteMaterial(GetString(payload, "id"));
                        return Success(new { });
                    case "ReorderMaterials":
                        return Success(new
                        {
                            materials = service.ReorderMaterials(payload["orderedIds"] == null ? null : payload["orderedIds"].ToObject<List<string>>())
                        });
                    case "CreateTag":
                        return Success(new { tag = service.CreateTag(GetString(payload, "name")) });
                    case "RenameTag":
                        return Success(new { tag = service.RenameTag(GetString(payload, "id"), GetString(payload, "name")) });
                    case "DeleteTag":
                        service.DeleteTag(GetString(payload, "id"));
                        return Success(new { });
                    case "ExportLibrary":
                        // "ids" is optional; when it is absent, or the payload is null, the
                        // service receives null.
                        return Success(new { filePath = service.ExportLibrary(payload?["ids"]?.ToObject<List<string>>()) });
                    case "ImportLibrary":
                        return Success(new { importedCount = service.ImportLibrary() });
                    default:
                        // This throw goes to the catch below, so the page gets {success:false,
                        // message:"未知操作：…"}.
                        throw new Exception("未知操作：" + action);
                }
            }
            catch (Exception ex)
            {
                Miravik.Common.LogHelper.Error("PPT 素材收藏操作失败 action=" + action + ": " + ex.Message, ex);
                // The message returned to the page is the raw exception text; the log entry also
                // records the action name.
                return Task.FromResult(JToken.FromObject(new { success = false, message = ex.Message }));
            }
        }

        private static Task<JToken> Success(object data)
        {
            // Every successful reply has the same envelope, with the action's result under "data".
            return Task.FromResult(JToken.FromObject(new { success = true, data = data }));
        }

        private static Component.MaterialLibrary.PptMaterialCaptureOptions ParseOptions(JObject payload)
        {
            // Title and PageRange become null when absent, and Tags defaults to an empty list, so
            // the options never carry a null tag list.
            return new Component.MaterialLibrary.PptMaterialCaptureOptions
            {
                Title = GetString(payload, "title"),
                PageRange = GetString(payload, "pageRange"),
                Tags = payload["tags"]?.ToObject<List<string>>() ?? new List<string>()
            };
        }

        private static string GetString(JObject payload, string name)
        {
            // Returns null both for a null payload and for a missing field; otherwise it returns
            // the token's string form.
            return payload == null || payload[name] == null ? null : payload[name].ToString();
        }
    }
}
