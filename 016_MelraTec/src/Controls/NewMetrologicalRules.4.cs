/*
 * Provides two helpers for an Excel export: one picks how many rows to write per batch from the
 * total row count, the other writes a fixed six-column header row starting at the selection's
 * top-left cell. The header path fills a 1×6 object array, builds a range of the same width on the
 * selection's worksheet, writes the array through RangeWriter with a write mask, auto-fits those
 * columns and then releases the range. Any failure is logged and rethrown.
 */
using System;
using System.Windows.Forms;
using System.Data.OleDb;
using Excel = Microsoft.Office.Interop.Excel;
using Microsoft.Office.Interop.Excel;
using Miravik.Model;


namespace MelraTec.Controls
{
    /// <summary>
    /// 计量规则控件
    /// </summary>
    public partial class NewMetrologicalRules
    {
        /// <summary>
        /// 获取最佳批量操作大小
        /// 根据总行数确定每批次的行数
        /// </summary>
        /// <param name="totalRows">总行数</param>
        /// <returns>最佳批量大小</returns>
        private static int GetOptimalBatchSize(int totalRows)
        {
            // 根据总行数动态调整批量大小，优化性能
            if (totalRows <= 1000)
            {
                // Up to 1000 rows the whole set is one batch, so 800 rows gives a batch of 800; a
                // count of 0 or below is returned unchanged.
                return totalRows; // 小数据集一次性写入
            }
            else if (totalRows <= 5000)
            {
                return 1000; // 中等数据集每批1000行
            }
            else if (totalRows <= 10000)
            {
                return 2000; // 较大数据集每批2000行
            }
            else if (totalRows <= 50000)
            {
                // For example, 20000 rows gives batches of 5000, that is four writes.
                return 5000; // 大数据集每批5000行
            }
            else
            {
                return 10000; // 超大数据集每批10000行（减少批次数量）
            }
        }

            

        /// <summary>
        /// 写入表头
        /// </summary>
        /// <param name="selectRange">选择区域</param>
        /// <param name="xlApp">Excel应用程序实例</param>
        private static void WriteTableHeader(Microsoft.Office.Interop.Excel.Range selectRange, Microsoft.Office.Interop.Excel.Application xlApp)
        {
            Worksheet worksheet = null;
            Microsoft.Office.Interop.Excel.Range headerRange = null;

            try
            {
                // 定义表头列
                var headers = new string[] { "子目号", "子目名称", "单位", "特征", "工程量计量", "工程内容" };

                // 准备表头二维数组
                object[,] headerArray = new object[1, headers.Length];
                // The labels are copied into a two-dimensional array so one call can write the
                // whole row.
                for (int i = 0; i < headers.Length; i++)
                {
                    headerArray[0, i] = headers[i];
                }

                // 获取工作表
                worksheet = selectRange.Worksheet;

                // 创建表头范围
                headerRange = CreateWorksheetRange(
                    worksheet,
                    selectRange.Row,
                    selectRange.Column,
                    selectRange.Row,
                    selectRange.Column + headers.Length - 1
                );

                // 使用RangeWriter进行数据写入
                try
                {
                    var writer = new Miravik.Excel.RangeEngine.RangeWriter(worksheet);
                    // The mask is sized 1 by the header count so it lines up cell for cell with
                    // headerArray and headerRange.
                    bool[,] writeMask = CreateWriteMask(1, headers.Length);
                    writer.WriteByMask(headerRange, writeMask, headerArray);
                    headerRange.Columns.AutoFit();
                }
                finally
                {
                    // Releasing in finally frees the range's COM reference even if the write or
                    // AutoFit throws.
                    ReleaseExcelComObject(headerRange);
                    headerRange = null;
                    // Only the range built here is released; the worksheet reference is just
                    // cleared.
                    worksheet = null;
                }
            }
            catch (Exception ex)
            {
                Miravik.Common.LogHelper.Error($"写入表头失败: {ex.Message}", ex);
                // Rethrowing after logging lets the caller see the original exception.
                throw;
            }
        }
    }
}
