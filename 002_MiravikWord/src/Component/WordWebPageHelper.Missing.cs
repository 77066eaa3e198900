/*
 * Supporting members for the web page helper. They build a default paragraph-indent settings
 * object, copy saved configuration strings into the shared config data, check whether the public
 * code library may be edited, and inject a style that hides page chrome in the reference page.
 * Each is static and keeps no state of its own.
 */
using System;
using System.Collections.Generic;
using Microsoft.Web.WebView2.Core;
using Miravik.Common;
using Miravik.License;
using Miravik.Mix;
using Miravik.Word.Common;
using Miravik.Word.Properties;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Miravik.Word.Component
{
    public partial class WordWebPageHelper
    {
        /// <summary>
        /// 默认段落缩进设置（与 ParagraphIndent.ApplyParagraphIndentFromSettings 的缺省值一致）。
        /// </summary>
        private static object GetDefaultParagraphIndentSettings()
        {
            // This anonymous object is sent to the page as the defaults. The empty lists mean that
            // no system styles and no headings are selected.
            return new
            {
                indentType = "chars",
                charCount = 2,
                customSpaceCount = 4,
                applyRange = "selection",
                applyToTable = false,
                applyToSystemStyles = new List<string>(),
                applyToHeadings = new List<string>()
            };
        }

        /// <summary>
        /// 把已保存的表格计算器配置读入公共配置数据（CommonService.GetConfigData()["TableCalcConfig"]）。
        /// </summary>
        private static void LoadTableCalcConfig()
        {
            // Both loaders use the same CommonService call and differ only in the section key and
            // the Settings property they read.
            CommonService.LoadConfigSection("TableCalcConfig", Settings.Default.TableCalcConfig);
        }

        /// <summary>
        /// 把已保存的按序号分段配置读入公共配置数据（CommonService.GetConfigData()["SegmentBySequenceConfig"]）。
        /// </summary>
        private static void LoadSegmentBySequenceConfig()
        {
            CommonService.LoadConfigSection("SegmentBySequenceConfig", Settings.Default.SegmentBySequenceConfig);
        }

        /// <summary>
        /// 公开代码库只允许数据维护人员修改；未登录或其他角色只能查看和复制。
        /// </summary>
        private static object CheckCodeEditPermission()
        {
            // success is always true, and canEdit alone carries the permission, so the page must
            // check canEdit rather than success.
            bool canEdit = UserSession.IsDataMaintainer;
            return new
            {
                success = true,
                canEdit,
                message = canEdit ? "可以编辑公开代码库" : "仅数据维护人员可以编辑公开代码库"
            };
        }

        /// <summary>
        /// 参考页面（webview-demo）只用于演示交互：隐藏页面上的导航、页脚等与参考无关的部分。
        /// </summary>
        private static void HideElementsForReferencePurpose(CoreWebView2 webview)
        {
            if (webview == null)
            {
                return;
            }

            // The script appends a style element that hides header, nav, footer and any element
            // marked data-reference-hidden. It falls back to documentElement when the page has no
            // head.
            const string script = "(function(d){var s=d.createElement('style');" +
                "s.textContent='header,nav,footer,[data-reference-hidden]{display:none !important;}';" +
                "(d.head||d.documentElement).appendChild(s);})(document);";
            // The task is discarded, so this method does not wait for the script and does not
            // observe a script error.
            _ = webview.ExecuteScriptAsync(script);
        }
    }
}
