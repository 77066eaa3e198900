/*
 * Hosts the symbol picker inside PowerPoint. It reports whether a presentation is open and keeps
 * the recent-symbols list as UTF-8 JSON text in a Data folder under MiravikInfo.CurrentPath. It
 * also inserts a chosen symbol into the active window's selection. Insertion runs on the STA
 * thread through PptStaHandler and gives true only when text was written. Readiness and file
 * errors come back as return values or log entries rather than exceptions.
 */
using Miravik.Common;
using Miravik.Mix.Controls.MiravikSymbols;
using Microsoft.Office.Interop.PowerPoint;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace Miravik.PowerPoint.Common
{
    /// <summary>
    /// PowerPoint 环境下 MiravikSymbols 的宿主实现。
    /// 插入符号的 PPT COM 操作通过 <see cref="PptStaHandler"/> 派发到 STA 线程。
    /// </summary>
    public class PptMiravikSymbolsHost : IMiravikSymbolsHost
    {
        /// <summary>
        /// Each read creates the Data directory if needed, so callers can read or write without
        /// checking; if creation fails, it throws inside the caller's try block.
        /// </summary>
        private static string RecentFilePath
        {
            get
            {
                var dataDir = Path.Combine(MiravikInfo.CurrentPath, "Data");
                Directory.CreateDirectory(dataDir);
                return Path.Combine(dataDir, "RecentMiravikSymbols.Ppt.json");
            }
        }

        public bool IsReady(out string errorMessage)
        {
            try
            {
                var app = PptStaHandler.Instance.GetApplication();
                // An exception from reading the application or ActivePresentation is caught below,
                // and its message is returned as errorMessage.
                if (app == null || app.ActivePresentation == null)
                {
                    errorMessage = "PowerPoint应用程序或演示文稿未初始化";
                    return false;
                }
                errorMessage = null;
                return true;
            }
            catch (System.Exception ex)
            {
                errorMessage = ex.Message;
                return false;
            }
        }

        public string LoadRecentSymbolsJson()
        {
            try
            {
                // A missing file and a failed read both give an empty string, so callers cannot
                // tell the two apart.
                if (!File.Exists(RecentFilePath)) return "";
                return File.ReadAllText(RecentFilePath, Encoding.UTF8);
            }
            catch
            {
                return "";
            }
        }

        public void SaveRecentSymbolsJson(string json)
        {
            try
            {
                // A null json writes an empty file, replacing any earlier list.
                File.WriteAllText(RecentFilePath, json ?? "", Encoding.UTF8);
            }
            catch (System.Exception ex)
            {
                LogHelper.Error("保存最近使用符号失败(PPT): " + ex.Message, ex);
            }
        }

        public Task<bool> InsertSymbolAsync(string symbol)
        {
            // A null or empty symbol returns a completed false task without dispatching to the STA
            // thread.
            if (string.IsNullOrEmpty(symbol))
            {
                return Task.FromResult(false);
            }

            // Every COM access below runs inside this delegate on the STA thread.
            return PptStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                try
                {
                    var win = PptStaHandler.Instance.GetApplication().ActiveWindow;
                    if (win == null) return false;

                    var selection = win.Selection;
                    if (selection == null) return false;

                    // 文本选区：追加符号
                    if (selection.Type == PpSelectionType.ppSelectionText && selection.TextRange != null)
                    {
                        // InsertAfter adds the symbol after the selected text instead of replacing
                        // it.
                        selection.TextRange.InsertAfter(symbol);
                        return true;
                    }

                    // 形状选区：优先使用 ChildShapeRange（组合内选中的子形状）
                    if (selection.Type == PpSelectionType.ppSelectionShapes
                        && PowerPointSelectionGuard.TryGetShapeRange(selection, out var shapeRange))
                    {
                        // With several shapes selected, only the first shape in the range receives
                        // the symbol.
                        var shape = shapeRange[1];
                        if (shape != null && shape.HasTextFrame == Microsoft.Office.Core.MsoTriState.msoTrue
                            && shape.TextFrame != null)
                        {
                            try
                            {
                                var tr = shape.TextFrame.TextRange;
                                if (tr == null) return false;

                                // Existing text gets the symbol added at its end, while an empty
                                // frame has its text set to the symbol alone.
                                if (shape.TextFrame.HasText == Microsoft.Office.Core.MsoTriState.msoTrue)
                                {
                                    tr.InsertAfter(symbol);
                                }
                                else
                                {
                                    tr.Text = symbol;
                                }
                                return true;
                            }
                            catch (System.Exception ex)
                            {
                                LogHelper.Error("PPT 形状文本写入失败: " + ex.Message, ex);
                                return false;
                            }
                        }
                    }

                    // Other selection types, and shapes without a text frame, fall through to
                    // false.
                    return false;
                }
                catch (System.Exception ex)
                {
                    LogHelper.Error("PPT 插入特殊符号失败: " + ex.Message, ex);
                    return false;
                }
            });
        }
    }
}
