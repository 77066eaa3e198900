/*
 * Builds a web pane that lists VBA modules stored as .bas files under the add-in's
 * Resources\data\vba folder and copies a chosen module to the clipboard. GetVbaText checks the
 * folder, picks the host page by product and routes every page request to Handle along with that
 * folder. Handle answers List with each file's name, subfolder and code, and answers Copy by
 * looking up a module by name. Code strips the Attribute VB_ header lines, so the listed text and
 * the copied text match.
 */
using Miravik.Common;
using Miravik.License;
using Miravik.Mix.Common;
using Miravik.Mix.Controls;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Miravik.Mix.Components
{
    /// <summary>
    /// VBA 代码库窗格：列出 Resources\data\vba 下的 .bas 代码（子文件夹为分类），可复制代码。
    /// 页面 &lt;宿主&gt;Html\VbaText.html；动作：List → { items: [{ name, folder, code }] }；Copy { name } → 把该代码放到剪贴板。
    /// </summary>
    public static class VbaText
    {
        /// <summary>代码库窗格；没有代码库时提示并返回 null。</summary>
        public static UserControl GetVbaText(StorageKey product)
        {
            string folder = LibraryFolder();
            // The pane is created only when at least one .bas file exists anywhere under the
            // folder. Otherwise a warning is shown and the caller gets null.
            if (!Directory.Exists(folder) || !Directory.EnumerateFiles(folder, "*.bas", SearchOption.AllDirectories).Any())
            {
                InfoBox.ShowWarning("没有找到 VBA 代码库：" + folder);
                return null;
            }
            // Either Word key maps to the Word page, Ppt maps to PowerPoint, and every other
            // product maps to Excel.
            string host = product == StorageKey.Word || product == StorageKey.word ? "Word" : product == StorageKey.Ppt ? "PowerPoint" : "Excel";
            var pane = new WebViewUserControl(HostPages.Url(host, "VbaText.html")) { Text = "VBA代码库" };
            // The folder path is captured once here, but each request enumerates the disk again,
            // so files added or removed later show up on the next List.
            pane.RegisterHandler((action, payload, id) => Task.FromResult(Handle(action, payload, folder)));
            return pane;
        }

        /// <summary>代码库文件夹：加载项目录下的 Resources\data\vba。</summary>
        internal static string LibraryFolder()
        {
            // Falls back to the AppDomain base directory when CurrentPath is null, empty or
            // whitespace.
            string basePath = string.IsNullOrWhiteSpace(MiravikInfo.CurrentPath) ? AppDomain.CurrentDomain.BaseDirectory : MiravikInfo.CurrentPath;
            return Path.Combine(basePath, "Resources", "data", "vba");
        }

        internal static JToken Handle(string action, JObject payload, string folder)
        {
            switch (action)
            {
                case "List":
                    // Items are sorted by full path, ignoring case, so modules group by subfolder.
                    // For example, root ...\vba and file ...\vba\Text\Trim.bas give name Trim and
                    // folder Text; files directly in the root get an empty folder.
                    return new JObject
                    {
                        ["success"] = true,
                        ["items"] = new JArray(Directory.EnumerateFiles(folder, "*.bas", SearchOption.AllDirectories)
                            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                            .Select(f => new JObject
                            {
                                ["name"] = Path.GetFileNameWithoutExtension(f),
                                ["folder"] = Path.GetDirectoryName(f).Length > folder.Length ? Path.GetDirectoryName(f).Substring(folder.Length).Trim('\\', '/') : "",
                                ["code"] = Code(f)
                            }))
                    };
                case "Copy":
                    {
                        string name = (string)payload?["name"];
                        // The lookup matches the file name without extension, ignoring case,
                        // across all subfolders. With duplicate names, the first file in
                        // enumeration order wins, which is not the sorted List order. A missing or
                        // empty name gets the not-found reply.
                        string file = string.IsNullOrEmpty(name) ? null : Directory.EnumerateFiles(folder, "*.bas", SearchOption.AllDirectories)
                            .FirstOrDefault(f => string.Equals(Path.GetFileNameWithoutExtension(f), name, StringComparison.OrdinalIgnoreCase));
                        if (file == null) return new JObject { ["success"] = false, ["message"] = "没有找到代码：" + name };
                        // Code joins lines with \n, so they are converted back to the platform
                        // line break before pasting.
                        Clipboard.SetText(Code(file).Replace("\n", Environment.NewLine));
                        return new JObject { ["success"] = true, ["message"] = "已复制“" + name + "”的代码。" };
                    }
                default:
                    // Unknown actions are logged and answered with success false instead of
                    // throwing.
                    LogHelper.Warn("VBA代码库：未知操作 " + action);
                    return new JObject { ["success"] = false, ["message"] = "未知操作：" + action };
            }
        }

        /// <summary>.bas 文件中的代码（去掉导出文件头的 Attribute 行）。</summary>
        internal static string Code(string file)
        {
            // ReadAllLines drops the original line endings. Only lines that start exactly, and
            // case-sensitively, with Attribute VB_ are removed.
            return string.Join("\n", File.ReadAllLines(file).Where(line => !line.StartsWith("Attribute VB_", StringComparison.Ordinal)));
        }
    }
}
