/*
 * Applies per-column formats and then row and column auto-fit to the region of a worksheet that an
 * insert just filled, on the thread that owns Excel. RunAfterInsertAsync chooses the thread: it
 * runs inline when already on the ExcelStaDispatcher thread or when the dispatcher cannot be
 * obtained, and otherwise queues the work and blocks until it finishes. Every failure ends as a
 * logged warning, so the insert that called it never fails because of formatting.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Office.Interop.Excel;
using Miravik.Common;
using Miravik.Excel.Component;

namespace MelraTec.Common
{
    /// <summary>ExcelInsert 块写入后，在同一 STA 内对工作表整表做 BeautifulTable 行列自适应（与列宽调整互不替代）</summary>
    public static class ExcelInsertBlockAutoFit
    {
        /// <summary>在插入流程完成后补做“按列属性”格式化，并执行行列自适应</summary>
        public static void RunAfterInsertOnSta(Worksheet worksheet, Range selectionRect, bool styleHeaderEnabled = false)
        {
            if (worksheet == null || selectionRect == null) return;
            try
            {
                // Formats go first so that the auto-fit which follows sizes rows and columns for
                // the content as it is formatted.
                ExcelTableBeautifyAdaptColumnFormatsOnly.Apply(worksheet, null, selectionRect, null, styleHeaderEnabled);
                ExcelTableBeautifyAdaptAutoFitOnly.Apply(worksheet, null, selectionRect, null, styleHeaderEnabled);
            }
            catch (Exception ex)
            {
                LogHelper.Warning($"插入后 BeautifulTable 列格式或行列自适应失败: {ex.Message}");
            }
        }

        /// <summary>从任意线程排队到 STA 执行（须已初始化 ExcelStaDispatcher）</summary>
        public static Task RunAfterInsertAsync(Worksheet worksheet, Range selectionRect, bool styleHeaderEnabled = false)
        {
            if (worksheet == null || selectionRect == null) return Task.CompletedTask;
            try
            {
                ExcelStaDispatcher sta;
                try
                {
                    // An InvalidOperationException from reading Instance is taken to mean the
                    // dispatcher was never initialized.
                    sta = ExcelStaDispatcher.Instance;
                }
                catch (InvalidOperationException)
                {
                    LogHelper.Warning("ExcelStaDispatcher 未初始化，插入后自适应尝试在当前线程执行（可能无效）");
                    RunAfterInsertOnSta(worksheet, selectionRect, styleHeaderEnabled);
                    return Task.CompletedTask;
                }

                if (sta.IsOnDispatcherThread)
                    RunAfterInsertOnSta(worksheet, selectionRect, styleHeaderEnabled);
                else
                    sta.InvokeAsync(() =>
                        {
                            RunAfterInsertOnSta(worksheet, selectionRect, styleHeaderEnabled);
                        })
                        .GetAwaiter()
                        .GetResult();
            }
            catch (Exception ex)
            {
                LogHelper.Warning("插入后调度行列自适应失败: " + ex.Message);
            }

            // The work has already run synchronously by this point, so the returned task is always
            // complete.
            return Task.CompletedTask;
        }
    }
}
