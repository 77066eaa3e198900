/*
 * Reads the typesetting template configuration from JSON and resolves a single template from it.
 * The main file under the run directory must contain at least one template. LoadMergedConfig then
 * visits the user extension files in priority order: the configured setting path, then two paths
 * under the run directory, with duplicates removed regardless of case. It adds only keys that the
 * main config and earlier files lack, so the main table and higher-priority files win.
 * ResolveTemplate picks a template by name, then by the default name, then by the first key, and
 * fills in missing numbering and cover font sizes on the object stored in the config.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Miravik.Common;
using Miravik.Word.Typesetting.AutoFormat.Models;
using Newtonsoft.Json;

namespace Miravik.Word.Typesetting.AutoFormat.Template
{
    /// <summary>
    /// 加载一键排版 模板 配置：主表 JSON + 可选用户扩展 JSON（同名 key 保留主表，仅新增）。
    /// 用户扩展路径优先级见 <see cref="GetUserTemplateCandidatePaths"/>。
    /// </summary>
    public static class FormatTemplateLoader
    {
        /// <summary>默认配置文件路径（相对运行目录）。</summary>
        public const string DefaultConfigRelativePath = @"Resources\json\AutoFormat.json";

        /// <summary>用户扩展模板文件相对路径（相对运行目录）。</summary>
        public const string UserTemplateRelativePath = @"Resources\json\AutoFormatUserTemplates.json";

        /// <summary>从默认路径加载一键排版 配置（仅主表，不含用户扩展）。</summary>
        public static FormatTemplateConfig LoadDefaultConfig()
        {
            // The path is resolved against the application base directory, not the current working
            // directory.
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, DefaultConfigRelativePath);
            return LoadConfigFromFile(path);
        }

        /// <summary>
        /// 加载合并后的模板配置：主表 + 用户扩展（仅加入主表中不存在的 key）。
        /// </summary>
        public static FormatTemplateConfig LoadMergedConfig()
        {
            var config = LoadDefaultConfig();
            // MergeUserTemplates skips user files that are missing or fail to load, so only a
            // failure of the main file stops the merge.
            foreach (var path in GetUserTemplateCandidatePaths())
                MergeUserTemplates(config, path);
            return config;
        }

        /// <summary>用户模板扩展文件候选路径（按优先级排序，去重）。</summary>
        private static IEnumerable<string> GetUserTemplateCandidatePaths()
        {
            var list = new List<string>();
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;

            // A configured path, when set, comes first; Path.GetFullPath later resolves a relative
            // one against the current directory.
            var custom = Word.Properties.Settings.Default.AutoFormatUserTemplatesPath;
            if (!string.IsNullOrWhiteSpace(custom))
                AddPath(list, custom);

            AddPath(list, Path.Combine(baseDir, UserTemplateRelativePath));
            AddPath(list, Path.Combine(baseDir, @"WordHtml", "json", "AutoFormatUserTemplates.json"));

            return list;
        }

        private static void AddPath(List<string> paths, string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            string full;
            // If the path can't be normalized, the raw string is kept, so it still takes part in
            // the duplicate check and the later File.Exists test.
            try { full = Path.GetFullPath(path); }
            catch { full = path; }
            // Paths equal apart from letter case count as one entry, and the earlier,
            // higher-priority one is kept.
            if (!paths.Any(x => string.Equals(x, full, StringComparison.OrdinalIgnoreCase)))
                paths.Add(full);
        }

        private static void MergeUserTemplates(FormatTemplateConfig config, string userPath)
        {
            // With no config or no templates dictionary, there is nothing to merge into.
            if (config?.Templates == null) return;
            if (!File.Exists(userPath)) return;
            try
            {
                var user = LoadConfigFromFile(userPath);
                if (user?.Templates == null) return;
                foreach (var kv in user.Templates)
                {
                    // Keys already present from the main file or an earlier user file are never
                    // overwritten.
                    if (!config.Templates.ContainsKey(kv.Key))
                        config.Templates[kv.Key] = kv.Value;
                }
            }
            catch (Exception ex)
            {
                // A user file that fails to read or parse is logged and skipped. This includes a
                // file with an empty templates object, which ParseConfigFromJson rejects.
                LogHelper.Warning($"[FormatTemplateLoader] 加载用户模板失败（已跳过 {userPath}）: {ex.Message}");
            }
        }

        /// <summary>从指定绝对路径加载一键排版 配置。</summary>
        public static FormatTemplateConfig LoadConfigFromFile(string absolutePath)
        {
            if (string.IsNullOrWhiteSpace(absolutePath))
                throw new ArgumentException("模板配置文件路径不能为空。", nameof(absolutePath));

            if (!File.Exists(absolutePath))
                throw new FileNotFoundException("未找到一键排版 模板配置文件。", absolutePath);

            // The file is read as UTF-8 explicitly, independent of the system default encoding.
            var json = File.ReadAllText(absolutePath, Encoding.UTF8);
            return ParseConfigFromJson(json);
        }

        /// <summary>从 JSON 文本解析一键排版 配置。</summary>
        public static FormatTemplateConfig ParseConfigFromJson(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                throw new InvalidOperationException("模板配置 JSON 为空。");

            var config = JsonConvert.DeserializeObject<FormatTemplateConfig>(json);
            // An empty templates object is rejected just like a missing one, so every returned
            // config holds at least one template.
            if (config == null || config.Templates == null || config.Templates.Count == 0)
                throw new InvalidOperationException("模板配置 JSON 中未配置 templates。");

            return config;
        }

        /// <summary>
        /// 解析指定模板；templateName 为空时使用配置中的 defaultTemplate。
        /// 同时为未显式指定 numbering 的模板填充默认四级多级列表方案。
        /// </summary>
        public static FormatTemplate ResolveTemplate(FormatTemplateConfig config, string templateName)
        {
            if (config == null || config.Templates == null || config.Templates.Count == 0)
                throw new InvalidOperationException("模板配置为空，无法解析模板。");

            // Fallback order is the explicit name, then DefaultTemplate, then the first key in
            // enumeration order. For example, an empty name with a blank DefaultTemplate and keys
            // A, B picks A.
            var key = !string.IsNullOrWhiteSpace(templateName)
                ? templateName
                : config.DefaultTemplate;

            if (string.IsNullOrWhiteSpace(key))
                key = config.Templates.Keys.FirstOrDefault();

            // A name that matches no key throws rather than falling back, even when other
            // templates exist.
            if (string.IsNullOrWhiteSpace(key) || !config.Templates.TryGetValue(key, out var template))
                throw new InvalidOperationException($"未找到一键排版 模板：{key}");

            // This changes the template held in the config, so later resolves of the same key see
            // the filled numbering and font sizes.
            if (template.Numbering == null)
                template.Numbering = BuildDefaultNumberingScheme();

            ApplyCoverStyleFontSizeDefaults(template);
            return template;
        }

        /// <summary>封面样式键；其 fontSize 留空时继承 Normal，JSON 中的显式 fontSize 优先。</summary>
        private static readonly string[] EltevikCoverStylesWithExplicitFontSize = new[]
        {
            "CoverTitle",
            "CoverSubtitle",
            "CoverProjectName",
            "CoverDocumentType",
            "CoverDraftingUnit",
            "CoverDraftingDate"
        };

        private static readonly string[] AllCoverStyleKeys = new[]
        {
            "CoverTitle",
            "CoverSubtitle",
            "CoverProjectName",
            "CoverDocumentType",
            "CoverDraftingUnit",
            "CoverDraftingDate"
        };

        public static void ApplyCoverStyleFontSizeDefaults(FormatTemplate template)
        {
            if (template?.Styles == null)
                return;

            // The fallback is 12 pt when Normal is missing, null or has no positive size. For
            // example, Normal at 10.5 gives 10.5 to each cover style whose FontSize is 0 or less.
            var normalPt = 12f;
            if (template.Styles.TryGetValue("Normal", out var normal) && normal != null && normal.FontSize > 0f)
                normalPt = normal.FontSize;

            var fieldKeepStylesWithExplicitSize = new HashSet<string>(
                EltevikCoverStylesWithExplicitFontSize,
                StringComparer.OrdinalIgnoreCase);

            // Only these six keys are visited. A style that is absent or null is skipped, and a
            // positive explicit FontSize is left unchanged.
            foreach (var key in AllCoverStyleKeys)
            {
                if (!template.Styles.TryGetValue(key, out var fmt) || fmt == null)
                    continue;

                if (fieldKeepStylesWithExplicitSize.Contains(key))
                {
                    if (fmt.FontSize <= 0f)
                        fmt.FontSize = normalPt;
                }
                else if (fmt.FontSize <= 0f)
                {
                    fmt.FontSize = normalPt;
                }
            }
        }

        /// <summary>默认 1～4 级多级列表编号方案。</summary>
        public static FormatNumberingScheme BuildDefaultNumberingScheme()
        {
            // Each call builds a new object, so templates given the default scheme share no lists.
            // Level n's format joins the placeholders for levels 1 to n with dots.
            return new FormatNumberingScheme
            {
                Enabled = true,
                StripOriginalManualNumber = true,
                Levels = new List<FormatNumberingLevel>
                {
                    new FormatNumberingLevel { Level = 1, Format = "%1.", Style = "arabic" },
                    new FormatNumberingLevel { Level = 2, Format = "%1.%2", Style = "arabic" },
                    new FormatNumberingLevel { Level = 3, Format = "%1.%2.%3", Style = "arabic" },
                    new FormatNumberingLevel { Level = 4, Format = "%1.%2.%3.%4", Style = "arabic" }
                }
            };
        }

        /// <summary>尝试加载默认配置；失败返回 null 并输出错误信息。</summary>
        public static FormatTemplateConfig TryLoadDefaultConfig(out string errorMessage)
        {
            // The message is cleared first, so callers can treat null as success.
            errorMessage = null;
            try
            {
                return LoadDefaultConfig();
            }
            catch (Exception ex)
            {
                // Any loading exception, such as a missing file or empty templates, becomes the
                // message. User extension files are not loaded on this path.
                errorMessage = ex.Message;
                LogHelper.Warning("AutoFormat 加载模板失败", ex);
                return null;
            }
        }
    }
}
