/*
 * Holds plain settings objects whose JSON names come from the JsonProperty attributes, plus a
 * small Win32 helper for dragging a form. Each settings class fills its defaults in initializers
 * and stamps its construction time as a string, so a new object is complete before any values are
 * assigned. SegmentSettings turns its enabled format keys into a readable list of sample
 * numberings. WindowsApiHelper hands a form to the system's own move loop through a queued
 * message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Speech.Synthesis;
using System.Windows.Forms;
using Microsoft.Office.Interop.Word;
using MSWord = Microsoft.Office.Interop.Word;
using Selection = Microsoft.Office.Interop.Word.Selection;
using Task = System.Threading.Tasks.Task;
using Newtonsoft.Json;

namespace Miravik.Word.Common
{
    /// <summary>
    /// 文档设置类
    /// </summary>
    public class PrireVexSettings
    {
        /// <summary>
        /// 网页配色主题
        /// </summary>
        [JsonProperty("webPageColorTheme")]
        public string WebPageColorTheme { get; set; } = "word";
        
        /// <summary>
        /// 图标样式
        /// </summary>
        [JsonProperty("iconStyle")]
        public string IconStyle { get; set; } = "Modern";
        
        /// <summary>
        /// 文档号后缀
        /// </summary>
        [JsonProperty("documentSuffix")]
        public string DocumentSuffix { get; set; } = "文档";
        
        /// <summary>
        /// 常用文案
        /// </summary>
        [JsonProperty("commonTexts")]
        public List<string> CommonTexts { get; set; } = new List<string>();
        
        /// <summary>
        /// 是否启用自动保存
        /// </summary>
        [JsonProperty("autoSaveEnabled")]
        public bool AutoSaveEnabled { get; set; } = true;
        
        /// <summary>
        /// 是否显示操作提示
        /// </summary>
        [JsonProperty("showOperationTips")]
        public bool ShowOperationTips { get; set; } = true;
        
        /// <summary>
        /// 最后修改时间
        /// </summary>
        [JsonProperty("lastModified")]
        public string LastModified { get; set; }
        
        /// <summary>
        /// 构造函数 - 初始化最后修改时间
        /// </summary>
        public PrireVexSettings()
        {
            // 设置初始化时间
            LastModified = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ssZ");
        }
    }

    /// <summary>
    /// 结构选项设置类
    /// </summary>
    public class SegmentSettings
    {
        public string Name { get; set; }
        public List<string> EnabledFormats { get; set; } = new List<string>();
        public bool RemovePunctuation { get; set; }
        public string Timestamp { get; set; }

        /// <summary>
        /// The parameterless constructor leaves Name null and EnabledFormats empty, recording only
        /// the construction time.
        /// </summary>
        public SegmentSettings()
        {
            Timestamp = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ssZ");
        }

        public SegmentSettings(string name, List<string> enabledFormats, bool removePunctuation)
        {
            Name = name;
            // A null list is replaced by an empty one, so GetFormatDescription can enumerate it
            // after this constructor.
            EnabledFormats = enabledFormats ?? new List<string>();
            RemovePunctuation = removePunctuation;
            Timestamp = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ssZ");
        }

        /// <summary>
        /// 获取格式描述
        /// </summary>
        public string GetFormatDescription()
        {
            // Keys are the stored format identifiers, and values are the sample numberings shown
            // instead. The map is rebuilt on every call.
            var formatNames = new Dictionary<string, string>
            {
                {"arabic_dot", "1.2.3."},
                {"arabic_comma", "1、2、3、"},
                {"chinese_comma", "一、二、三、"},
                {"chinese_dot", "一.二.三."},
                {"chinese_bracket", "（一）（二）（三）"},
                {"arabic_bracket", "(1)(2)(3)"},
                {"chinese_square", "【一】【二】【三】"},
                {"arabic_square", "【1】【2】【3】"},
                {"alpha_dot", "a.b.c."},
                {"alpha_bracket", "a)b)c)"},
                {"circle_numbers", "①②③"},
                {"roman_dot", "Ⅰ.Ⅱ.Ⅲ."},
                {"arabic_dash", "1-2-3-"},
                {"parenthesis_numbers", "⑴⑵⑶"}
            };

            // Keys missing from the map are dropped, order follows EnabledFormats and duplicates
            // repeat; for ["circle_numbers", "x", "arabic_dot"] this yields "①②③" then "1.2.3.".
            var descriptions = EnabledFormats
                .Where(f => formatNames.ContainsKey(f))
                .Select(f => formatNames[f])
                .ToList();

            // When no key is recognised, including an empty list, the description is the literal
            // "无" rather than an empty string.
            return descriptions.Count > 0 ? string.Join(", ", descriptions) : "无";
        }
    }

    public class WindowsApiHelper
    {
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "ReleaseCapture")]
        private static extern bool ReleaseCapture();

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SendMessage")]
        private static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);

        // --- 常量定义 ---
        private const int WM_SYSCOMMAND = 0x0112;
        /// <summary>
        /// Adding HTCAPTION gives 0xF012, the move command the system treats as a mouse drag of the
        /// title bar, so the window follows the cursor without needing a caption of its own.
        /// </summary>
        private const int SC_MOVE = 0xF010;
        private const int HTCAPTION = 0x0002;

        // --- 公共方法 ---
        public static void MoveForm(Form form)
        {
            // 我们在拖动前使用 BeginInvoke，让 SendMessage 在窗口主消息循环空闲时执行。
            // 这会让拖动指令排在 Activate 完成后执行，更稳定。
            form.BeginInvoke((MethodInvoker)(() =>
            {
                form.Activate(); // 先激活窗口
                // Capture must be released first; otherwise the control that took the mouse-down
                // would keep receiving mouse input and the system move loop would not start.
                ReleaseCapture(); // 释放光标捕获
                // SendMessage returns only when the drag ends, because the system runs its move
                // loop inside this call.
                SendMessage(form.Handle, WM_SYSCOMMAND, SC_MOVE + HTCAPTION, 0);
            }));
        }
    }
}
