/*
 * Hosts a WebView page that lists slide templates and applies a chosen one to the active
 * PowerPoint presentation. ShowSlideTemplate fills a static template list from folders under the
 * startup path, a folder under My Documents and JSON cache files under local application data. It
 * adds four built-in entries when those sources yield nothing, then routes the page's action
 * messages to the Handle methods. Applying runs on the STA thread: a template whose file exists
 * goes through PowerPoint's ApplyTemplate after a confirmation box, and otherwise a category-based
 * style is written onto the slide master. Each successful apply updates a recent list of up to
 * five Ids, saved as JSON.
 */
using Miravik.Common;
using Miravik.Mix;
using Miravik.Model;
using Microsoft.Office.Interop.PowerPoint;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Miravik.PowerPoint.Controls
{
    /// <summary>
    /// All state is held in static fields, so every control created by ShowSlideTemplate shares one
    /// template list and one recent list.
    /// </summary>
    public class SlideTemplatePanel
    {
        /// <summary>
        /// One entry of the template list; it is serialized as-is into replies to the page and
        /// deserialized from cache files, so its property names set the JSON shape on both sides.
        /// </summary>
        public class SlideTemplate
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public string Description { get; set; }
            /// <summary>
            /// Empty for built-in entries; a non-empty path selects the file-based branch in
            /// ApplyTemplateToPresentation.
            /// </summary>
            public string FilePath { get; set; }
            public string ThumbnailPath { get; set; }
            /// <summary>
            /// Decides the built-in style used when no template file can be applied; file entries
            /// get "自定义模板" or their subfolder name, which lead to ApplyDefaultStyle unless the name
            /// equals one of the four built-in categories.
            /// </summary>
            public string Category { get; set; }
            public List<string> Tags { get; set; }
            public long FileSize { get; set; }
            public DateTime LastModified { get; set; }
            /// <summary>
            /// Set to true only for entries read from the JSON cache folder.
            /// </summary>
            public bool IsCached { get; set; }
        }

        /// <summary>
        /// Rebuilt by LoadAvailableTemplates and searched by Id in the apply and preview handlers.
        /// </summary>
        private static List<SlideTemplate> availableTemplates = new List<SlideTemplate>();
        /// <summary>
        /// Holds the Id of the last successful apply.
        /// </summary>
        private static string currentTemplateId = "";
        /// <summary>
        /// Template Ids, most recent first, capped at MaxRecentTemplates; read from and written to
        /// recent_templates.json under local application data.
        /// </summary>
        private static List<string> recentTemplates = new List<string>();
        private const int MaxRecentTemplates = 5;

        /// <summary>
        /// Creates the WebView control for SlideTemplate.html under the program path, loads the
        /// templates, registers the message handler and shows the control. Loading happens
        /// synchronously before the control is returned, so the list is already filled when the
        /// handler first runs.
        /// </summary>
        public static UserControl ShowSlideTemplate()
        {
            WebViewUserControl chatInstance = new WebViewUserControl(System.IO.Path.Combine(MiravikInfo.CurrentPath, "PPTHtml", "SlideTemplate.html"));

            LoadAvailableTemplates();

            // Each page message arrives as an action name, a JSON payload and an id, and the
            // returned JToken is the reply; an unknown action name throws.
            chatInstance.RegisterHandler(async (action, payload, id) =>
            {
                switch (action)
                {
                    case "GetAvailableTemplates":
                        LogHelper.Info("幻灯片模板 - 获取可用模板列表");
                        return await HandleGetAvailableTemplates();

                    // Applying touches PowerPoint COM objects, so it is marshalled through
                    // PptStaHandler onto the STA thread. HandleApplyTemplate contains no await, so
                    // its task is already complete and GetResult returns its value at once.
                    case "ApplyTemplate":
                        LogHelper.Info($"幻灯片模板 - 应用模板: {payload["templateId"]}");
                        return await PptStaHandler.Instance.InvokeOnSTAAsync(() =>
                        {
                            return HandleApplyTemplate(payload).GetAwaiter().GetResult();
                        });

                    case "PreviewTemplate":
                        LogHelper.Info($"幻灯片模板 - 预览模板: {payload["templateId"]}");
                        return await HandlePreviewTemplate(payload);

                    case "GetRecentTemplates":
                        LogHelper.Info("幻灯片模板 - 获取最近使用的模板");
                        return await HandleGetRecentTemplates();

                    // Refresh rebuilds the whole list, which gives every file-based entry a new
                    // Id.
                    case "RefreshTemplates":
                        LogHelper.Info("幻灯片模板 - 刷新模板列表");
                        return await HandleRefreshTemplates();

                    default:
                        throw new Exception("未知操作: " + action);
                }
            });

            chatInstance.AddOnReadyActionAsync(async web =>
            {
            });

            chatInstance.Show();
            return chatInstance;
        }

        /// <summary>
        /// Replies with the full template list and the recent Id list; unlike the apply and preview
        /// handlers, a failure here throws instead of returning success=false.
        /// </summary>
        private static async Task<JToken> HandleGetAvailableTemplates()
        {
            try
            {
                return JToken.FromObject(new
                {
                    templates = availableTemplates,
                    recentTemplates = recentTemplates
                });
            }
            catch (Exception ex)
            {
                LogHelper.Error($"获取模板列表失败: {ex.Message}");
                throw new Exception("获取模板列表失败，请重试");
            }
        }

        /// <summary>
        /// Finds the template by Id, applies it to the active presentation and, on success, moves
        /// the Id to the front of the recent list. Every outcome, including an exception, becomes a
        /// reply with success and message fields; a missing or unknown templateId yields "模板不存在".
        /// </summary>
        private static async Task<JToken> HandleApplyTemplate(JObject payload)
        {
            try
            {
                var templateId = payload["templateId"]?.ToString();
                // Matching is by exact Id; because file entries get new GUIDs on each reload, an
                // Id the page received before a refresh does not match any entry after it.
                var template = availableTemplates.FirstOrDefault(t => t.Id == templateId);
                
                if (template != null)
                {
                    var app = PptHandler.Instance.pptApp;
                    var presentation = app.ActivePresentation;
                    
                    // Returns false when the user declines the confirmation box or PowerPoint
                    // rejects the file, so cancelling also ends in the failure message and leaves
                    // the recent list unchanged.
                    bool success = ApplyTemplateToPresentation(template, presentation);
                    
                    if (success)
                    {
                        // 添加到最近使用
                        AddToRecentTemplates(templateId);
                        currentTemplateId = templateId;
                        
                        return JToken.FromObject(new { success = true, message = $"已成功应用模板：{template.Name}" });
                    }
                    else
                    {
                        return JToken.FromObject(new { success = false, message = "应用模板失败，请重试" });
                    }
                }
                else
                {
                    return JToken.FromObject(new { success = false, message = "模板不存在" });
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"应用模板失败: {ex.Message}");
                return JToken.FromObject(new { success = false, message = $"应用模板失败: {ex.Message}" });
            }
        }

        /// <summary>
        /// Returns the display fields of one template. The found reply carries no success field,
        /// while the not-found and error replies carry success=false.
        /// </summary>
        private static async Task<JToken> HandlePreviewTemplate(JObject payload)
        {
            try
            {
                var templateId = payload["templateId"]?.ToString();
                var template = availableTemplates.FirstOrDefault(t => t.Id == templateId);
                
                if (template != null)
                {
                    return JToken.FromObject(new
                    {
                        templateId = template.Id,
                        templateName = template.Name,
                        description = template.Description,
                        thumbnailPath = template.ThumbnailPath,
                        category = template.Category,
                        tags = template.Tags
                    });
                }
                else
                {
                    return JToken.FromObject(new { success = false, message = "模板不存在" });
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"预览模板失败: {ex.Message}");
                return JToken.FromObject(new { success = false, message = "预览模板失败，请重试" });
            }
        }

        /// <summary>
        /// Replies with the recent Id list only; errors throw as in HandleGetAvailableTemplates.
        /// </summary>
        private static async Task<JToken> HandleGetRecentTemplates()
        {
            try
            {
                return JToken.FromObject(new { recentTemplates = recentTemplates });
            }
            catch (Exception ex)
            {
                LogHelper.Error($"获取最近使用模板失败: {ex.Message}");
                throw new Exception("获取最近使用模板失败，请重试");
            }
        }

        /// <summary>
        /// Reloads everything through LoadAvailableTemplates; that method catches its own errors,
        /// so this catch sees only failures raised outside it.
        /// </summary>
        private static async Task<JToken> HandleRefreshTemplates()
        {
            try
            {
                LoadAvailableTemplates();
                return JToken.FromObject(new { success = true, message = "模板已刷新" });
            }
            catch (Exception ex)
            {
                LogHelper.Error($"刷新模板失败: {ex.Message}");
                return JToken.FromObject(new { success = false, message = $"刷新模板失败: {ex.Message}" });
            }
        }

        /// <summary>
        /// Clears the list and refills it in a fixed order: the root of Resources\Templates, its
        /// subfolders, the My Documents folder, then the JSON cache. File entries are de-duplicated
        /// by path and cached entries by Id, so earlier sources win. Built-in entries are added
        /// only when every source yields nothing, and the recent list is read last.
        /// </summary>
        private static void LoadAvailableTemplates()
        {
            try
            {
                availableTemplates.Clear();
                
                // 1. 从各种可能的路径加载模板文件
                LoadTemplatesFromDirectory(System.IO.Path.Combine(System.Windows.Forms.Application.StartupPath, "Resources", "Templates"));
                LoadTemplatesFromSubdirectories(System.IO.Path.Combine(System.Windows.Forms.Application.StartupPath, "Resources", "Templates"));
                LoadTemplatesFromDirectory(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "MiravikPowerPoint", "Templates"));
                LoadCachedOnlineTemplates();
                
                // 2. 如果没有找到任何模板，创建默认模板
                if (availableTemplates.Count == 0)
                {
                    CreateDefaultTemplates();
                }
                
                // 3. 加载最近使用的模板
                LoadRecentTemplates();
                
                LogHelper.Info($"成功加载 {availableTemplates.Count} 个模板");
            }
            catch (Exception ex)
            {
                LogHelper.Error($"加载模板时出错: {ex.Message}");
                // On any error the partly built list is replaced by the built-in entries;
                // LoadRecentTemplates is skipped on this path, so the recent list keeps its
                // current in-memory value.
                CreateDefaultTemplates();
            }
        }

        /// <summary>
        /// Adds every .pptx and .potx file directly inside the folder, not in its subfolders. A
        /// missing folder is skipped silently, and a listing error is logged and keeps whatever was
        /// added before it.
        /// </summary>
        private static void LoadTemplatesFromDirectory(string templatesPath)
        {
            if (!Directory.Exists(templatesPath))
                return;

            try
            {
                // 1. 从根目录加载所有模板文件
                var pptxFiles = Directory.GetFiles(templatesPath, "*.pptx")
                    .Concat(Directory.GetFiles(templatesPath, "*.potx"))
                    .ToArray();

                foreach (var file in pptxFiles)
                {
                    var template = CreateTemplateFromFile(file);
                    // CreateTemplateFromFile returns null for a file it cannot read, and a file
                    // already listed by path is skipped.
                    if (template != null && !availableTemplates.Any(t => t.FilePath == file))
                    {
                        availableTemplates.Add(template);
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"从目录 {templatesPath} 加载模板时出错: {ex.Message}");
            }
        }

        /// <summary>
        /// Scans each immediate subfolder of basePath for .pptx and .potx files and uses the
        /// subfolder name as Category. For example, Resources\Templates\商务模板\a.pptx gets category
        /// 商务模板, so if that file later goes missing ApplyBuiltinTemplate picks ApplyBusinessStyle.
        /// </summary>
        private static void LoadTemplatesFromSubdirectories(string basePath)
        {
            if (!Directory.Exists(basePath))
                return;

            try
            {
                // 2. 从子目录加载模板文件
                var subdirectories = Directory.GetDirectories(basePath);

                foreach (var subdir in subdirectories)
                {
                    var dirInfo = new DirectoryInfo(subdir);
                    var templateFiles = Directory.GetFiles(subdir, "*.pptx")
                        .Concat(Directory.GetFiles(subdir, "*.potx"))
                        .ToArray();

                    foreach (var file in templateFiles)
                    {
                        var template = CreateTemplateFromFile(file);
                        if (template != null)
                        {
                            template.Category = dirInfo.Name; // 使用目录名作为分类
                            if (!availableTemplates.Any(t => t.FilePath == file))
                            {
                                availableTemplates.Add(template);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"从子目录加载模板时出错: {ex.Message}");
            }
        }

        /// <summary>
        /// Each *.json file in the cache folder holds a list of SlideTemplate objects. A file that
        /// fails to read or parse is logged and skipped without stopping the others; entries whose
        /// Id is already present are ignored, and the rest are flagged IsCached and keep the Ids
        /// stored in the file.
        /// </summary>
        private static void LoadCachedOnlineTemplates()
        {
            try
            {
                // 从本地缓存加载在线模板
                var cachePath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "MiravikPowerPoint", "TemplateCache");
                
                if (Directory.Exists(cachePath))
                {
                    var cachedFiles = Directory.GetFiles(cachePath, "*.json");
                    
                    foreach (var cacheFile in cachedFiles)
                    {
                        try
                        {
                            var json = File.ReadAllText(cacheFile);
                            var templates = JsonConvert.DeserializeObject<List<SlideTemplate>>(json);
                            
                            foreach (var template in templates)
                            {
                                if (!availableTemplates.Any(t => t.Id == template.Id))
                                {
                                    template.IsCached = true;
                                    availableTemplates.Add(template);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error($"加载缓存文件 {cacheFile} 时出错: {ex.Message}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"加载在线模板缓存时出错: {ex.Message}");
            }
        }

        /// <summary>
        /// Builds an entry from file metadata. The Id is a fresh GUID on every call, so the same
        /// file gets a different Id after each reload, and Ids saved in the recent list from an
        /// earlier load no longer match it. Any error, such as the file vanishing before its length
        /// is read, returns null.
        /// </summary>
        private static SlideTemplate CreateTemplateFromFile(string filePath)
        {
            try
            {
                var fileInfo = new FileInfo(filePath);
                var fileName = Path.GetFileNameWithoutExtension(filePath);
                
                return new SlideTemplate
                {
                    Id = Guid.NewGuid().ToString(),
                    Name = fileName,
                    Description = $"从文件 {fileName} 加载的模板",
                    FilePath = filePath,
                    ThumbnailPath = "", // 将使用默认图标
                    Category = "自定义模板",
                    Tags = new List<string> { "自定义", "文件" },
                    FileSize = fileInfo.Length,
                    LastModified = fileInfo.LastWriteTime
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Replaces the whole list with four entries that have no file path, so applying any of
        /// them goes straight to ApplyBuiltinTemplate. Their Ids are fixed strings, so they stay
        /// the same across reloads and can match Ids in the saved recent list.
        /// </summary>
        private static void CreateDefaultTemplates()
        {
            availableTemplates.Clear();
            
            // 创建内置模板
            var templates = new[]
            {
                new SlideTemplate
                {
                    Id = "default_business",
                    Name = "商务汇报模板",
                    Description = "专业的商务汇报演示模板，适合企业汇报、项目展示等场景",
                    FilePath = "",
                    ThumbnailPath = "", // 将使用默认图标
                    Category = "商务模板",
                    Tags = new List<string> { "商务", "汇报", "专业" },
                    FileSize = 0,
                    LastModified = DateTime.Now
                },
                new SlideTemplate
                {
                    Id = "default_creative",
                    Name = "创意设计模板",
                    Description = "富有创意的设计模板，适合创意展示、作品集等场景",
                    FilePath = "",
                    ThumbnailPath = "", // 将使用默认图标
                    Category = "创意模板",
                    Tags = new List<string> { "创意", "设计", "艺术" },
                    FileSize = 0,
                    LastModified = DateTime.Now
                },
                new SlideTemplate
                {
                    Id = "default_simple",
                    Name = "简约风格模板",
                    Description = "简洁大方的简约风格模板，适合各种正式场合使用",
                    FilePath = "",
                    ThumbnailPath = "", // 将使用默认图标
                    Category = "简约模板",
                    Tags = new List<string> { "简约", "正式", "通用" },
                    FileSize = 0,
                    LastModified = DateTime.Now
                },
                new SlideTemplate
                {
                    Id = "default_education",
                    Name = "教育培训模板",
                    Description = "专为教育培训设计的模板，适合课程讲解、知识分享等",
                    FilePath = "",
                    ThumbnailPath = "", // 将使用默认图标
                    Category = "教育模板",
                    Tags = new List<string> { "教育", "培训", "课程" },
                    FileSize = 0,
                    LastModified = DateTime.Now
                }
            };
            
            availableTemplates.AddRange(templates);
        }

        /// <summary>
        /// Reads the saved Id list and keeps its first MaxRecentTemplates entries; with seven saved
        /// Ids, only the first five are loaded. A missing file or a null result leaves the current
        /// list as it is, while any read or parse error resets it to empty.
        /// </summary>
        private static void LoadRecentTemplates()
        {
            try
            {
                var recentPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "MiravikPowerPoint", "recent_templates.json");

                if (File.Exists(recentPath))
                {
                    var json = File.ReadAllText(recentPath);
                    var recent = JsonConvert.DeserializeObject<List<string>>(json);
                    if (recent != null)
                    {
                        recentTemplates = recent.Take(MaxRecentTemplates).ToList();
                    }
                }
            }
            catch
            {
                recentTemplates = new List<string>();
            }
        }

        /// <summary>
        /// Moves the Id to the front and then saves, and removing it first prevents duplicates.
        /// Each call adds at most one entry and a loaded list holds at most five, so trimming one
        /// tail item keeps the cap: [a,b,c,d,e] plus f becomes [f,a,b,c,d,e] and e is dropped;
        /// re-adding c gives [c,a,b,d,e] with no trim.
        /// </summary>
        private static void AddToRecentTemplates(string templateId)
        {
            recentTemplates.Remove(templateId);
            recentTemplates.Insert(0, templateId);
            
            if (recentTemplates.Count > MaxRecentTemplates)
            {
                recentTemplates.RemoveAt(recentTemplates.Count - 1);
            }
            
            SaveRecentTemplates();
        }

        /// <summary>
        /// Writes the recent list as a JSON array, creating the folder first; any failure is
        /// swallowed, so the apply that triggered it still reports success.
        /// </summary>
        private static void SaveRecentTemplates()
        {
            try
            {
                var recentPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "MiravikPowerPoint", "recent_templates.json");
                
                var directory = Path.GetDirectoryName(recentPath);
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                
                var json = JsonConvert.SerializeObject(recentTemplates);
                File.WriteAllText(recentPath, json);
            }
            catch
            {
                // 忽略保存错误
            }
        }

        /// <summary>
        /// Chooses how to apply. A non-empty FilePath that exists on disk goes to
        /// ApplyTemplateFile, a path that does not exist shows a warning box and falls back to the
        /// category style, and an empty path uses the category style directly. Path.GetFullPath
        /// resolves a relative path against the current directory. Errors are shown in a message
        /// box and return false.
        /// </summary>
        private static bool ApplyTemplateToPresentation(SlideTemplate template, Presentation presentation)
        {
            try
            {
                LogHelper.Info($"开始应用模板: {template.Name}");
                LogHelper.Info($"模板文件路径: {template.FilePath}");
                LogHelper.Info($"模板分类: {template.Category}");
                
                // 检查PowerPoint应用程序实例是否可用
                if (PptHandler.Instance.pptApp == null)
                {
                    LogHelper.Error("PowerPoint应用程序实例为空");
                    MessageBox.Show("PowerPoint应用程序实例不可用，请重新启动PowerPoint。", 
                        "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }
                
                // 如果模板有实际的文件路径，尝试应用模板文件
                if (!string.IsNullOrEmpty(template.FilePath))
                {
                    var fullPath = Path.GetFullPath(template.FilePath);
                    LogHelper.Info($"完整文件路径: {fullPath}");
                    
                    if (File.Exists(fullPath))
                    {
                        var fileInfo = new FileInfo(fullPath);
                        LogHelper.Info($"文件存在，大小: {fileInfo.Length} 字节");
                        
                        // 应用模板文件样式
                        return ApplyTemplateFile(fullPath, presentation);
                    }
                    else
                    {
                        LogHelper.Warning($"模板文件不存在: {fullPath}");
                        MessageBox.Show($"模板文件不存在：{fullPath}\n\n将使用内置样式。", "文件不存在",
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        
                        // 如果文件不存在，尝试应用内置的模板样式
                        return ApplyBuiltinTemplate(template, presentation);
                    }
                }
                else
                {
                    LogHelper.Info("模板文件路径为空，使用内置样式");
                }
                
                // 如果没有实际的模板文件，应用内置的模板样式
                return ApplyBuiltinTemplate(template, presentation);
            }
            catch (Exception ex)
            {
                LogHelper.Error($"应用模板时出错: {ex.Message}");
                MessageBox.Show($"应用模板时出错：{ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        /// <summary>
        /// Asks the user to confirm, then applies the file to the given presentation. It returns
        /// false on cancel, on a missing application instance or when the PowerPoint call fails,
        /// and only success shows the information box with hints for refreshing the view.
        /// </summary>
        private static bool ApplyTemplateFile(string templatePath, Presentation presentation)
        {
            try
            {
                LogHelper.Info($"开始应用模板文件: {templatePath}");
                
                var app = PptHandler.Instance.pptApp;
                if (app == null)
                {
                    LogHelper.Error("PowerPoint应用程序实例为空");
                    return false;
                }
                
                if (MessageBox.Show(
                        $"应用模板将直接应用到当前演示文稿中。\n\n模板文件: {Path.GetFileName(templatePath)}\n" +
                        $"当前演示文稿将保持打开状态，模板样式将直接应用。\n\n是否继续？",
                        "确认应用模板", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                {
                    LogHelper.Info("用户取消了模板应用");
                    return false;
                }
                
                // 直接应用模板到当前选定的演示文稿
                bool success = ApplyTemplateUsingPresentationApi(templatePath, presentation);

                if (success)
                {
                    MessageBox.Show(
                        $"模板应用成功！\n\n已应用模板: {Path.GetFileName(templatePath)}\n\n" +
                        $"如果界面显示没有变化，请：\n1. 检查幻灯片缩略图是否更新\n2. 尝试切换到其他幻灯片再回来\n3. 或按F5刷新演示文稿",
                        "模板应用成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return true;
                }
                
                LogHelper.Warning("演示文稿模板接口失败");
                return false;
            }
            catch (Exception ex)
            {
                LogHelper.Error($"应用模板文件时出错: {ex.Message}");
                MessageBox.Show($"应用模板时出错：{ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        /// <summary>
        /// Wraps Presentation.ApplyTemplate so that a COM error becomes false, which makes
        /// ApplyTemplateFile log a warning instead of showing an error box.
        /// </summary>
        private static bool ApplyTemplateUsingPresentationApi(string templatePath, Presentation presentation)
        {
            try
            {
                presentation.ApplyTemplate(templatePath);
                LogHelper.Info("演示文稿模板接口执行完成");
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Error($"使用演示文稿模板接口时出错: {ex.Message}");
                return false;
            }
        }
        
        /// <summary>
        /// Maps Category to one of four style methods by exact string match, and any other
        /// category, including those of file entries, gets ApplyDefaultStyle. Each style method
        /// catches and logs its own errors, so this returns true once the switch finishes even if
        /// styling stopped partway.
        /// </summary>
        private static bool ApplyBuiltinTemplate(SlideTemplate template, Presentation presentation)
        {
            try
            {
                LogHelper.Info($"应用内置模板样式: {template.Category}");
                
                // 根据模板类别应用不同的样式
                switch (template.Category)
                {
                    case "商务模板":
                        ApplyBusinessStyle(presentation);
                        break;
                    case "创意模板":
                        ApplyCreativeStyle(presentation);
                        break;
                    case "简约模板":
                        ApplySimpleStyle(presentation);
                        break;
                    case "教育模板":
                        ApplyEducationStyle(presentation);
                        break;
                    default:
                        ApplyDefaultStyle(presentation);
                        break;
                }
                
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Error($"应用内置模板样式失败: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Writes a background color onto the slide master and sets the font name and color of
        /// master shapes whose text frame holds text. Only the master is changed, so slides that
        /// override the master background or text keep their own settings. The other four style
        /// methods follow the same pattern with different colors.
        /// </summary>
        private static void ApplyBusinessStyle(Presentation presentation)
        {
            try
            {
                // 获取幻灯片母版
                if (presentation.SlideMaster != null)
                {
                    // 设置商务风格的背景色
                    presentation.SlideMaster.Background.Fill.ForeColor.RGB = 0x1F4E79;
                    
                    // 设置商务风格的字体（微软雅黑）
                    foreach (Shape shape in presentation.SlideMaster.Shapes)
                    {
                        // HasTextFrame is checked before TextFrame is read, and shapes whose frame
                        // holds no text are left unchanged.
                        if (shape.HasTextFrame == Microsoft.Office.Core.MsoTriState.msoTrue &&
                            shape.TextFrame.HasText == Microsoft.Office.Core.MsoTriState.msoTrue)
                        {
                            shape.TextFrame.TextRange.Font.Name = "微软雅黑";
                            shape.TextFrame.TextRange.Font.Color.RGB = 0xFFFFFF;
                        }
                    }
                }
                
                LogHelper.Info("商务风格应用完成");
            }
            catch (Exception ex)
            {
                LogHelper.Error($"应用商务风格时出错: {ex.Message}");
            }
        }

        /// <summary>
        /// Sets a horizontal two-color gradient on the master background and assigns its foreground
        /// and background colors after the gradient is set up, then restyles master text as in
        /// ApplyBusinessStyle.
        /// </summary>
        private static void ApplyCreativeStyle(Presentation presentation)
        {
            try
            {
                // 获取幻灯片母版
                if (presentation.SlideMaster != null)
                {
                    // 设置创意风格的渐变背景
                    presentation.SlideMaster.Background.Fill.TwoColorGradient(
                        Microsoft.Office.Core.MsoGradientStyle.msoGradientHorizontal, 1);
                    presentation.SlideMaster.Background.Fill.ForeColor.RGB = 0xFF6B6B;
                    presentation.SlideMaster.Background.Fill.BackColor.RGB = 0x4ECDC4;
                    
                    // 设置创意风格的字体
                    foreach (Shape shape in presentation.SlideMaster.Shapes)
                    {
                        if (shape.HasTextFrame == Microsoft.Office.Core.MsoTriState.msoTrue &&
                            shape.TextFrame.HasText == Microsoft.Office.Core.MsoTriState.msoTrue)
                        {
                            shape.TextFrame.TextRange.Font.Name = "微软雅黑";
                            shape.TextFrame.TextRange.Font.Color.RGB = 0xFFFFFF;
                        }
                    }
                }
                
                LogHelper.Info("创意风格应用完成");
            }
            catch (Exception ex)
            {
                LogHelper.Error($"应用创意风格时出错: {ex.Message}");
            }
        }

        /// <summary>
        /// Same master-only pattern as ApplyBusinessStyle with its own background and text colors;
        /// its values are identical to those of ApplyDefaultStyle.
        /// </summary>
        private static void ApplySimpleStyle(Presentation presentation)
        {
            try
            {
                // 获取幻灯片母版
                if (presentation.SlideMaster != null)
                {
                    // 设置简约风格的白色背景
                    presentation.SlideMaster.Background.Fill.ForeColor.RGB = 0xFFFFFF;
                    
                    // 设置简约风格的黑色字体
                    foreach (Shape shape in presentation.SlideMaster.Shapes)
                    {
                        if (shape.HasTextFrame == Microsoft.Office.Core.MsoTriState.msoTrue &&
                            shape.TextFrame.HasText == Microsoft.Office.Core.MsoTriState.msoTrue)
                        {
                            shape.TextFrame.TextRange.Font.Name = "微软雅黑";
                            shape.TextFrame.TextRange.Font.Color.RGB = 0x000000;
                        }
                    }
                }
                
                LogHelper.Info("简约风格应用完成");
            }
            catch (Exception ex)
            {
                LogHelper.Error($"应用简约风格时出错: {ex.Message}");
            }
        }

        /// <summary>
        /// Same master-only pattern as ApplyBusinessStyle with its own background and text colors.
        /// </summary>
        private static void ApplyEducationStyle(Presentation presentation)
        {
            try
            {
                // 获取幻灯片母版
                if (presentation.SlideMaster != null)
                {
                    // 设置教育风格的淡绿色背景
                    presentation.SlideMaster.Background.Fill.ForeColor.RGB = 0xE8F5E8;
                    
                    // 设置教育风格的深绿色字体
                    foreach (Shape shape in presentation.SlideMaster.Shapes)
                    {
                        if (shape.HasTextFrame == Microsoft.Office.Core.MsoTriState.msoTrue &&
                            shape.TextFrame.HasText == Microsoft.Office.Core.MsoTriState.msoTrue)
                        {
                            shape.TextFrame.TextRange.Font.Name = "微软雅黑";
                            shape.TextFrame.TextRange.Font.Color.RGB = 0x2E7D32;
                        }
                    }
                }
                
                LogHelper.Info("教育风格应用完成");
            }
            catch (Exception ex)
            {
                LogHelper.Error($"应用教育风格时出错: {ex.Message}");
            }
        }

        /// <summary>
        /// Fallback for any category outside the four built-in ones; it writes the same background
        /// and text values as ApplySimpleStyle.
        /// </summary>
        private static void ApplyDefaultStyle(Presentation presentation)
        {
            try
            {
                // 获取幻灯片母版
                if (presentation.SlideMaster != null)
                {
                    // 设置默认白色背景
                    presentation.SlideMaster.Background.Fill.ForeColor.RGB = 0xFFFFFF;
                    
                    // 设置默认黑色字体
                    foreach (Shape shape in presentation.SlideMaster.Shapes)
                    {
                        if (shape.HasTextFrame == Microsoft.Office.Core.MsoTriState.msoTrue &&
                            shape.TextFrame.HasText == Microsoft.Office.Core.MsoTriState.msoTrue)
                        {
                            shape.TextFrame.TextRange.Font.Name = "微软雅黑";
                            shape.TextFrame.TextRange.Font.Color.RGB = 0x000000;
                        }
                    }
                }
                
                LogHelper.Info("默认风格应用完成");
            }
            catch (Exception ex)
            {
                LogHelper.Error($"应用默认风格时出错: {ex.Message}");
            }
        }
    }
}
