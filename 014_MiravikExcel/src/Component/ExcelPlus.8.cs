/*
 * Applies up to three comment operations from one dynamic payload and merges their outcomes into a
 * single result object. The steps run in a fixed order: format, then size, then author, each only
 * when its payload fields are non-null. Each helper returns an object with `success` and `message`
 * that is read dynamically, and one failure makes the combined result a failure. If no field is
 * set, nothing runs and the result is success with an empty message.
 */
using Application = Microsoft.Office.Interop.Excel.Application;
using Comment = Microsoft.Office.Interop.Excel.Comment;
using Excel = Microsoft.Office.Interop.Excel;
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using cmm = Miravik.Common;
using dt = System.Drawing;
using fs = System.IO.File;
using nt = Newtonsoft.Json;
using ss = System.Windows.Forms;
using tk = System.Threading.Tasks;
using wb = System.Windows.Forms.WebBrowser;

namespace Miravik.Excel.Component
{
    /// <summary>
    /// Excel增强功能类
    /// 提供Excel表格批注管理和格式应用功能
    /// </summary>
	partial class ExcelPlus
    {
        #region 一键应用所有格式

        /// <summary>
        /// 一键应用所有格式
        /// </summary>
        /// <param name="payload">格式参数</param>
        /// <returns>应用结果</returns>
        public static object ApplyAllCommentFormat(dynamic payload)
        {
            // An exception from any step, including reading a missing member on `payload` or on a
            // helper result, stops the later steps and drops the messages collected so far.
            try
            {
                var results = new List<string>();
                // This starts true and only ever flips to false, so the result succeeds only if
                // every step that ran succeeded.
                bool allSuccess = true;
                
                // 应用字体格式
                if (payload.fontName != null || payload.fontSize != null || payload.fontColor != null || payload.forceUnBold != null || payload.shapeType != null)
                {
                    dynamic fontResult = ApplyCommentFormat(payload);
                    if (fontResult.success) 
                    {
                        results.Add(fontResult.message?.ToString() ?? "格式应用成功");
                    }
                    else 
                    {
                        results.Add(fontResult.message?.ToString() ?? "格式应用失败");
                        allSuccess = false;
                    }
                }
                
                // 应用大小调整
                if (payload.sizeMultiplier != null)
                {
                    dynamic sizeResult = ApplyCommentSize(payload);
                    if (sizeResult.success) 
                    {
                        results.Add(sizeResult.message?.ToString() ?? "大小调整成功");
                    }
                    else 
                    {
                        results.Add(sizeResult.message?.ToString() ?? "大小调整失败");
                        allSuccess = false;
                    }
                }
                
                // 应用作者管理
                if (payload.authorName != null && payload.authorMode != null)
                {
                    dynamic authorResult = ManageCommentAuthor(payload);
                    if (authorResult.success) 
                    {
                        results.Add(authorResult.message?.ToString() ?? "作者管理成功");
                    }
                    else 
                    {
                        results.Add(authorResult.message?.ToString() ?? "作者管理失败");
                        allSuccess = false;
                    }
                }
                
                // 综合结果
                string message = string.Join("；", results);
                
                return new { success = allSuccess, message = message };
            }
            catch (Exception ex)
            {
                return new { success = false, message = $"应用所有格式设置失败: {ex.Message}" };
            }
        }

        #endregion
    }
}
