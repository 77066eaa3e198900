/*
 * Builds a task pane whose page asks the Office host to save every open document, close them all,
 * or save and then close them. The handler maps each action name to a pair of save and close flags
 * and passes them to Run. Run reaches the host's document collection through late-bound calls and
 * applies the flags to each document in turn. Results and errors are wrapped in CallNetTask
 * objects and serialized to JSON.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Miravik.Common;
using Miravik.Mix.Controls;
using Newtonsoft.Json.Linq;

namespace Miravik.Mix.Common
{
    /// <summary>“保存与关闭”面板所在的宿主。</summary>
    public enum SaveAndCloseHost
    {
        Excel,
        PowerPoint,
        Word
    }

    /// <summary>
    /// “保存与关闭”任务窗格（本地页面 Resources\html\SaveAndClose.html）。
    /// 消息：SaveAll（保存全部打开的文档）、SaveAndCloseAll（保存后关闭全部）、CloseAllWithoutSave（不保存直接关闭全部）。
    /// </summary>
    public static class SaveAndCloseTaskPaneFactory
    {
        public static UserControl Create(SaveAndCloseHost host)
        {
            // The host enum name is appended as a query string, e.g. ?host=Word, so the page can
            // tell which host it is running in.
            var uc = new WebViewUserControl(MiravikInfo.GetLocalUrl("Resources/html/SaveAndClose.html") + "?host=" + host);
            uc.RegisterHandler((action, payload, id) =>
            {
                try
                {
                    bool save, close;
                    switch (action)
                    {
                        case "SaveAll": save = true; close = false; break;
                        case "SaveAndCloseAll": save = true; close = true; break;
                        case "CloseAllWithoutSave": save = false; close = true; break;
                        default:
                            // Unknown actions return a failure without touching any document.
                            return Task.FromResult<JToken>(JToken.FromObject(new CallNetTask(false, null, "未知操作: " + action)));
                    }
                    int count = Run(host, save, close);
                    return Task.FromResult<JToken>(JToken.FromObject(new CallNetTask(true, count, "已处理 " + count + " 个文档")));
                }
                catch (Exception ex)
                {
                    // Any exception, including a missing host application, is logged and returned
                    // as a failure; documents handled before it stay saved or closed.
                    LogHelper.Error("保存与关闭失败: " + ex.Message, ex);
                    return Task.FromResult<JToken>(JToken.FromObject(new CallNetTask(false, null, ex.Message)));
                }
            });
            return uc;
        }

        /// <summary>对宿主全部打开的文档执行保存/关闭，返回处理的文档数。</summary>
        private static int Run(SaveAndCloseHost host, bool save, bool close)
        {
            // dynamic lets one loop drive Excel workbooks, Word documents and PowerPoint
            // presentations, which are different interop types.
            dynamic documents;
            if (host == SaveAndCloseHost.Excel)
            {
                var app = ExcelHelper.Application ?? throw new InvalidOperationException("未找到Excel应用程序");
                documents = app.Workbooks;
            }
            else if (host == SaveAndCloseHost.Word)
            {
                var app = WordHandler.Instance.wordApp ?? throw new InvalidOperationException("未找到Word应用程序");
                documents = app.Documents;
            }
            else
            {
                var app = PptHandler.Instance.pptApp ?? throw new InvalidOperationException("未找到PowerPoint应用程序");
                documents = app.Presentations;
            }

            var list = new List<dynamic>();
            // The collection is copied first because closing a document removes it from the live
            // collection being enumerated.
            foreach (dynamic doc in documents) list.Add(doc);
            foreach (dynamic doc in list)
            {
                if (save) doc.Save();
                if (close)
                {
                    // Excel and Word take a save-changes argument, so an unsaved close discards
                    // changes; PowerPoint's Close takes none.
                    if (host != SaveAndCloseHost.PowerPoint) doc.Close(save);
                    else doc.Close();
                }
            }
            // The count covers every document found, whether or not it changed.
            return list.Count;
        }
    }
}
