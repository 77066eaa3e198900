/*
 * Each public parameterless method wraps one command in Run, and ShowPane wraps WindowTask.Show
 * the same way. Both catch any exception and pass it to LogError, so a failing command is logged
 * and never reaches its caller. LogError builds an ErrorInfo from an error code, a module label
 * and the exception, then gives it to ExceptionHandler.LogException. The class is static and keeps
 * no state, so the methods can be called in any order.
 */
using Miravik.Component;
using Miravik.Mix.Common;
using Miravik.Model;
using Miravik.PowerPoint.Common;
using Miravik.PowerPoint.Component;
using System;
using System.Windows.Forms;

namespace Miravik.PowerPoint.Controls
{
    /// <summary>
    /// 功能区按钮直接调用的入口：打开对应侧栏或执行对应操作（ReflectionFunction 也按名称调用这些无参方法）。
    /// </summary>
    public static partial class RFunction
    {
        /// <summary>在右侧任务窗格打开 factory 建的面板（已打开则显示原窗格），失败写日志。</summary>
        private static void ShowPane(string title, Func<UserControl> factory, string errorCode,
            TaskPaneSizeType size = TaskPaneSizeType.QuarterWidth)
        {
            // Anything thrown while the pane is shown is caught here, so the caller gets no
            // exception back, only a log entry.
            try
            {
                WindowTask.Show(title, factory, size);
            }
            catch (Exception ex)
            {
                // The pane title is logged as the module name, so panes are told apart in the log
                // by title.
                LogError(errorCode, title, ex);
            }
        }

        /// <summary>执行一个操作或打开一个对话框，失败写日志。</summary>
        private static void Run(Action action, string errorCode, string module)
        {
            try
            {
                // The action runs synchronously inside the try block. Only exceptions raised
                // before it returns are caught; a failure inside work it merely starts would not
                // be logged here.
                action();
            }
            catch (Exception ex)
            {
                LogError(errorCode, module, ex);
            }
        }

        /// <summary>
        /// An exception that was created but never thrown has a null StackTrace. Coalescing it to
        /// an empty string keeps ErrorInfo.StackTrace non-null.
        /// </summary>
        private static void LogError(string errorCode, string module, Exception ex)
        {
            ExceptionHandler.LogException(new ErrorInfo
            {
                ErrorCode = errorCode,
                Message = ex.Message,
                StackTrace = ex.StackTrace ?? string.Empty,
                Module = module
            });
        }

        #region 操作与对话框

        /// <summary>默认表格样式：当前幻灯片的表格按 AppConfig.ini [DefaultTable] 设置样式</summary>
        public static void SetDefaultTableStyle()
        {
            // Each command passes its own method name as the error code and a display label as the
            // module. For example, a failure inside TableStyler.SetDefaultTableStyle is logged
            // with ErrorCode "SetDefaultTableStyle" and Module "默认表格样式".
            Run(() => TableStyler.SetDefaultTableStyle(), "SetDefaultTableStyle", "默认表格样式");
        }

        /// <summary>收集文本：PPT 素材收藏库</summary>
        public static void ShowBooksForm()
        {
            Run(() => CollectText.ShowMaterialLibraryDialog(), "ShowBooksForm", "收集文本");
        }

        /// <summary>一键删除无用版式</summary>
        public static void CleanUnusedMasters()
        {
            Run(() => UnusedMasterCleaner.CleanCurrentPresentation(), "CleanUnusedMasters", "一键删除无用版式");
        }

        /// <summary>一键标点规范</summary>
        public static void StandardPunctuation()
        {
            Run(() => StandardPunctuationPptExecutor.Execute(), "StandardPunctuation", "一键标点规范");
        }

        /// <summary>幻灯片导出图片</summary>
        public static void ShowExportImage()
        {
            Run(() => ExportImage.ShowExportImageDialog(), "ShowExportImage", "幻灯片导出图片");
        }

        /// <summary>PDF导出设置</summary>
        public static void ShowExportPdf()
        {
            Run(() => ExportPdf.ShowExportPdfDialog(), "ShowExportPdf", "PDF导出设置");
        }

        #endregion
    }
}
