/*
 * Implements IMiravikSymbolsHost for Word: checks that Word has an active document, keeps the
 * recent-symbols JSON in user settings, and inserts a chosen symbol through WordEdit on the STA
 * thread.
 */
using System;
using System.Threading.Tasks;
using Miravik.Common;
using Miravik.Mix.Controls.MiravikSymbols;
using Miravik.Word.Component;
using Miravik.Word.Properties;
using WordApp = Microsoft.Office.Interop.Word.Application;

namespace Miravik.Word.Common
{
    /// <summary>Word 宿主：特殊符号插入与最近使用持久化。</summary>
    public class WordMiravikSymbolsHost : IMiravikSymbolsHost
    {
        public bool IsReady(out string errorMessage)
        {
            try
            {
                // Reading ActiveDocument can throw when no document is open; the catch turns that
                // into false with the exception's message.
                WordApp app = WordHandler.Instance?.wordApp;
                if (app == null || app.ActiveDocument == null)
                {
                    errorMessage = "Word应用程序或文档未初始化";
                    return false;
                }

                errorMessage = null;
                return true;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return false;
            }
        }

        public string LoadRecentSymbolsJson()
        {
            return Settings.Default.RecentMiravikSymbols;
        }

        public void SaveRecentSymbolsJson(string json)
        {
            // Null is stored as an empty string, and Save persists the settings at once.
            Settings.Default.RecentMiravikSymbols = json ?? "";
            Settings.Default.Save();
        }

        public Task<bool> InsertSymbolAsync(string symbol)
        {
            // A null or empty symbol returns false without touching Word.
            if (string.IsNullOrEmpty(symbol))
            {
                return Task.FromResult(false);
            }

            // Word calls go through WordStaHandler so they run on its STA thread; an exception
            // there is logged and reported as false instead of faulting the task.
            return WordStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                try
                {
                    return WordEdit.InsertSpecialSymbol(symbol, "after");
                }
                catch (Exception ex)
                {
                    LogHelper.Error("Word 插入特殊符号失败: " + ex.Message, ex);
                    return false;
                }
            });
        }
    }
}
