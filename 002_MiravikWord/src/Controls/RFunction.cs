/*
 * Ribbon commands for the Word add-in are routed through this class, and each one hands its work
 * to a component. Every public method goes through Run, directly or via ShowPane. Run catches any
 * exception from the work and passes it to LogError, which records it under the method's error
 * code and a user-facing label, then shows an error box, so a failing command never reaches the
 * ribbon. ShowPane first builds the side-pane control through a factory and opens the pane only
 * when a control comes back. RunAsync applies the same handling to asynchronous work.
 */
using Miravik.Mix.Common;
using Miravik.Mix.Controls;
using Miravik.Model;
using Miravik.Word.Common;
using Miravik.Word.Component;
using System;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Miravik.Word.Controls
{
    /// <summary>
    /// 功能区按钮调用的入口（大眼夹Word助手）：每个成员把工作交给 Miravik.Word 中对应的组件，
    /// 打开侧栏或直接处理当前文档。WordRFunctionTypeProvider 把本类交给“我的功能”按名称反射调用。
    /// </summary>
    public static partial class RFunction
    {
        #region 辅助方法

        /// <summary>执行同步的操作；异常写日志并提示，不抛给功能区。</summary>
        private static void Run(string errorCode, string module, Action work)
        {
            // The catch takes every Exception type. The only trace a failing command leaves is the
            // log entry and the error box.
            try
            {
                work();
            }
            catch (Exception ex)
            {
                LogError(errorCode, module, ex);
            }
        }

        /// <summary>
        /// 执行异步的操作并返回其任务（调用方可等待完成）；异常写日志并提示，任务本身不失败。
        /// </summary>
        private static async Task RunAsync(string errorCode, string module, Func<Task> work)
        {
            try
            {
                // The await sits inside the try, so a synchronous throw from work() and a faulted
                // task both land in the catch. The returned task therefore completes normally even
                // when the work fails.
                await work();
            }
            catch (Exception ex)
            {
                LogError(errorCode, module, ex);
            }
        }

        /// <summary>在右侧侧栏打开 factory 建的面板；面板建不出来（返回 null）时不打开。</summary>
        private static void ShowPane(string title, Func<UserControl> factory, TaskPaneSizeType size, string errorCode)
        {
            // The pane title doubles as the module label, so a failure message names the pane. The
            // factory runs inside Run, so an exception while building the control is logged too.
            Run(errorCode, title, () =>
            {
                // The factory is called once per click. A null result skips WindowTask.Show
                // entirely, and Show receives a delegate that returns this already-built control.
                UserControl userControl = factory();
                if (userControl != null)
                {
                    WindowTask.Show(title, () => userControl, size);
                }
            });
        }

        /// <summary>
        /// StackTrace is replaced by an empty string when it is null. The return value of
        /// LogException is discarded.
        /// </summary>
        private static void LogError(string errorCode, string module, Exception ex)
        {
            _ = ExceptionHandler.LogException(new ErrorInfo
            {
                ErrorCode = errorCode,
                Message = ex.Message,
                StackTrace = ex.StackTrace ?? string.Empty,
                Module = module
            });
            // The box text is the module label, a failure label and the exception message. For
            // example, if ConvertNumbersToNegative throws "X", the user sees "正数转负数失败：X".
            InfoBox.ShowError(module + "失败：" + ex.Message);
        }

        #endregion

        #region 表格数值

        /// <summary>表格正数转负数</summary>
        public static void ConvertNumbersToNegative()
        {
            // In each command the error code is the public method's name and the module is the
            // label shown to the user. The work is passed as a method group, so Run invokes it on
            // the spot.
            Run("ConvertNumbersToNegative", "正数转负数", TableTools.ConvertNumbersToNegative);
        }

        /// <summary>表格负数转正数</summary>
        public static void ConvertNumbersToPositive()
        {
            Run("ConvertNumbersToPositive", "负数转正数", TableTools.ConvertNumbersToPositive);
        }

        /// <summary>表格数值添加千分位</summary>
        public static void ConvertNumbersToThousand()
        {
            Run("ConvertNumbersToThousand", "添加千分位", TableTools.ConvertNumbersToThousand);
        }

        /// <summary>表格数值去除千分位</summary>
        public static void ConvertThousandToNumber()
        {
            Run("ConvertThousandToNumber", "去除千分位", TableTools.ConvertThousandToNumber);
        }

        /// <summary>选中文本中的数字添加千分位</summary>
        public static void SetSelectedTextThousandsSeparator()
        {
            // The two selected-text commands use SelectedTextThousandSeparator, not TableTools, so
            // they act on the current selection rather than on tables.
            Run("SetSelectedTextThousandsSeparator", "文本千分位", SelectedTextThousandSeparator.SetThousandsSeparator);
        }

        /// <summary>选中文本中的数字去除千分位</summary>
        public static void RemoveSelectedTextThousandsSeparator()
        {
            Run("RemoveSelectedTextThousandsSeparator", "文本去千分位", SelectedTextThousandSeparator.RemoveThousandsSeparator);
        }

        #endregion

        #region 表格与数值侧栏

        /// <summary>百分比转换</summary>
        public static void ShowPercentageConverter()
        {
            // These commands use Run, not ShowPane. Whether and how a pane opens is decided inside
            // the WordWebPageHelper method itself.
            Run("ShowPercentageConverter", "百分比转换", WordWebPageHelper.ShowPercentageConverter);
        }

        /// <summary>除以一万</summary>
        public static void ShowConvertNumbersToWanUnit()
        {
            Run("ShowConvertNumbersToWanUnit", "除以一万", WordWebPageHelper.ShowConvertNumbersToWanUnit);
        }

        /// <summary>导出表格</summary>
        public static void ShowTableExport()
        {
            Run("ShowTableExport", "导出表格", WordWebPageHelper.ShowTableExport);
        }

        /// <summary>表格填充序号</summary>
        public static void ShowTableNumbering()
        {
            Run("ShowTableNumbering", "填充序号", WordWebPageHelper.ShowTableNumbering);
        }

        /// <summary>三线表</summary>
        public static void ShowThreeLineTableControl()
        {
            // ThreeLineTableControl is passed uncalled as the factory, so ShowPane builds it
            // inside its own error handling.
            ShowPane("三线表", WordWebPageHelper.ThreeLineTableControl, TaskPaneSizeType.Standard, "ShowThreeLineTableControl");
        }

        /// <summary>按序号分段</summary>
        public static void ShowSegmentBySequenceNumber()
        {
            Run("ShowSegmentBySequenceNumber", "按序号分段", WordWebPageHelper.ShowSegmentBySequenceNumber);
        }

        /// <summary>序号重排</summary>
        public static void ShowSequenceRenumbering()
        {
            Run("ShowSequenceRenumbering", "序号重排", WordWebPageHelper.ShowSequenceRenumbering);
        }

        /// <summary>金额大写</summary>
        public static void ShowRMBConverter()
        {
            Run("ShowRMBConverter", "金额大写", WordWebPageHelper.ShowRMBConverter);
        }

        /// <summary>日期大写</summary>
        public static void ShowDateUppercaseConverter()
        {
            Run("ShowDateUppercaseConverter", "日期大写", WordWebPageHelper.ShowDateUppercaseConverter);
        }

        /// <summary>段落缩进设置</summary>
        public static void ShowIndentSetting()
        {
            // The error code keeps the public method's name even though the helper it calls is
            // ShowParagraphIndent.
            Run("ShowIndentSetting", "缩进设置", WordWebPageHelper.ShowParagraphIndent);
        }

        /// <summary>表达式计算器</summary>
        public static void ShowExpressionEvaluator()
        {
            Run("ShowExpressionEvaluator", "表达式计算器", ExpressionEvaluator.Show);
        }

        /// <summary>表格一键美化</summary>
        public static void ShowBeautification()
        {
            // This pane opens at XXXLarge size; the other ShowPane commands use Standard.
            ShowPane("一键美化", OneClickBeautification.GetOneClickBeautification, TaskPaneSizeType.XXXLarge, "ShowBeautification");
        }

        /// <summary>文档阅读器</summary>
        public static void ShowReadTexts()
        {
            ShowPane("文档阅读器", Miravik.Word.Component.TextReader.ShowReadTexts, TaskPaneSizeType.Standard, "ShowReadTexts");
        }

        /// <summary>批量导出 PDF</summary>
        public static void ShowExportPdf()
        {
            // The two export commands open dialogs through Run and use no side pane.
            Run("ShowExportPdf", "导出PDF", ExportPdf.ShowExportPdfDialog);
        }

        /// <summary>导出图片</summary>
        public static void ShowExportImage()
        {
            Run("ShowExportImage", "导出图片", ExportImage.ShowExportImageDialog);
        }

        #endregion
    }
}
