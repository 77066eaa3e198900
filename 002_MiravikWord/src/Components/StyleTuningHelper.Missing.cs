/*
 * Applies formatting parameters sent from a page to one of ten named Word styles in the active
 * document, so every paragraph using that style changes with it. The payload is checked step by
 * step, and each failure returns a JSON object with success false and a message. The style change
 * runs inside a custom undo record with screen updating off, and both are restored in a finally
 * block. Any exception is logged and returned as a failure message.
 */
using System;
using Miravik.Common;
using Miravik.Mix.Controls;
using Microsoft.Office.Interop.Word;
using Newtonsoft.Json.Linq;

namespace Miravik.Word.Components
{
    public static partial class StyleTuningHelper
    {
        /// <summary>
        /// 在 STA 线程中把页面调好的参数写入某一层级的 Word 样式（一次撤销）。
        /// payload: { styleName 或 level, styleParams }；使用该样式的段落随样式一起变化。
        /// </summary>
        private static JToken HandleApplyStyleToLevelOnSta(JToken payload)
        {
            try
            {
                // styleName takes precedence; level is read only when styleName is missing or
                // empty.
                string styleName = payload?.Value<string>("styleName");
                if (string.IsNullOrEmpty(styleName))
                {
                    styleName = payload?.Value<string>("level");
                }

                string[] allLevels = { "标题", "副标题", "标题 1", "标题 2", "标题 3", "标题 4", "标题 5", "标题 6", "标题 7", "正文" };
                if (string.IsNullOrEmpty(styleName) || !Array.Exists(allLevels, level => level == styleName))
                {
                    return JToken.FromObject(new { success = false, message = $"不支持的样式类型：{styleName}" });
                }

                var styleParams = payload["styleParams"]?.ToObject<AutoFormatHandler.ParagraphStyleParam>();
                if (styleParams == null)
                {
                    return JToken.FromObject(new { success = false, message = "缺少样式参数。" });
                }

                var wordApp = WordHandler.Instance?.wordApp;
                if (wordApp == null)
                {
                    return JToken.FromObject(new { success = false, message = "未检测到 Word 应用程序。" });
                }

                var doc = wordApp.ActiveDocument;
                if (doc == null)
                {
                    return JToken.FromObject(new { success = false, message = "未检测到活动文档。" });
                }

                if (doc.ProtectionType != WdProtectionType.wdNoProtection)
                {
                    InfoBox.ShowWarning("文档受保护，无法调整样式。");
                    return JToken.FromObject(new { success = false, message = "文档受保护，无法调整样式。" });
                }

                Style wordStyle = null;
                // Styles are matched by exact NameLocal, so the whitelist names must equal the
                // document's localized style names. The first match is used.
                foreach (Style style in doc.Styles)
                {
                    if (style.NameLocal == styleName)
                    {
                        wordStyle = style;
                        break;
                    }
                }

                if (wordStyle == null)
                {
                    return JToken.FromObject(new { success = false, message = $"文档中没有样式：{styleName}" });
                }

                var app = doc.Application;
                bool recordStarted = false;
                bool originalScreenUpdating = true;
                try
                {
                    // Each COM call has its own try, so failing to read screen updating or to open
                    // the undo record does not stop the style change. EndCustomRecord is called
                    // only when StartCustomRecord succeeded. Screen updating returns to the value
                    // read here, or to true if the read failed.
                    try { originalScreenUpdating = app.ScreenUpdating; } catch { }
                    try { app.UndoRecord.StartCustomRecord("调整样式：" + styleName); recordStarted = true; } catch { }
                    try { app.ScreenUpdating = false; } catch { }

                    ApplyStyleToWordStyle(wordStyle, styleParams, doc);
                }
                finally
                {
                    try { app.ScreenUpdating = originalScreenUpdating; } catch { }
                    if (recordStarted)
                    {
                        try { app.UndoRecord.EndCustomRecord(); } catch { }
                    }
                }

                return JToken.FromObject(new { success = true, message = $"已调整样式：{styleName}" });
            }
            catch (Exception ex)
            {
                LogHelper.Error("调整样式失败: " + ex.Message, ex);
                return JToken.FromObject(new { success = false, message = ex.Message });
            }
        }
    }
}
