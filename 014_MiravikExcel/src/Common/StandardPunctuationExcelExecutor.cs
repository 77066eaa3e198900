/*
 * Normalizes punctuation in the selected cells as one undoable step. It narrows the selection to
 * its used visible part, snapshots that range, then applies a per-cell plan of text edits and
 * superscript ranges through Characters and reports the counts. A failed snapshot stops the run
 * before any cell is written.
 */
using System;
using Miravik.Common;
using Miravik.Mix.Common;
using Miravik.Mix.Controls;

namespace Miravik.Excel.Common
{
    using Excel = Microsoft.Office.Interop.Excel;

    /// <summary>
    /// 规范 Excel 选区中文字常量的标点符号（公式单元格不改），单位指数设为上标。
    /// </summary>
    public static class StandardPunctuationExcelExecutor
    {
        public static void Execute()
        {
            Excel.Application xlApp = ExcelHandler.Instance?.xlApp;
            Excel.Range selection = xlApp?.Selection as Excel.Range;
            if (selection == null)
            {
                InfoBox.ShowWarning("请先选择要规范标点的单元格区域。");
                return;
            }

            Excel.Range workingRange = ExcelCommon.UsedVisibleRange(selection);
            if (workingRange == null)
            {
                InfoBox.ShowWarning("选区中没有可处理的单元格。");
                return;
            }

            var result = new StandardPunctuationResult();
            string undoToken = null;
            try
            {
                // 写入前先做撤销快照；快照不完整时不写任何单元格。
                undoToken = UnDoManager.Begin("IxmeZo");
                UnDoManager.token = undoToken;
                UnDoManager.SnapshotRangeLite(undoToken, workingRange.Worksheet.Name, workingRange, UnDoOperationType.TextEdit);
                if (!UnDoManager.CanRestoreExactly(undoToken, out string reason))
                {
                    UnDoManager.Abort(undoToken);
                    undoToken = null;
                    InfoBox.ShowWarning("无法建立完整的撤销快照，已取消规范标点：" + reason);
                    return;
                }

                foreach (Excel.Range cell in workingRange.Cells)
                {
                    ProcessCell(cell, result);
                }

                UnDoManager.Commit(undoToken, "撤销 规范标点符号 操作");
                // The token is cleared after the commit so the catch block commits only when the
                // failure happened before this point.
                undoToken = null;
            }
            catch (Exception ex)
            {
                // 已写入的部分仍提交撤销，整次运行记一次失败。
                if (!string.IsNullOrEmpty(undoToken))
                {
                    UnDoManager.Commit(undoToken, "撤销 未完成的规范标点符号 操作");
                }
                result.FailedCount++;
                InfoBox.ShowError("规范标点符号失败：" + ex.Message);
            }

            // The summary shows even after an error, so the user sees how many edits landed.
            InfoBox.ShowInfo(result.ToSummaryText());
        }

        private static void ProcessCell(Excel.Range cell, StandardPunctuationResult result)
        {
            try
            {
                // For a single cell HasFormula is a bool; a value that is not a bool does not
                // return here and falls through to the text check.
                if (cell == null || cell.HasFormula is bool hasFormula && hasFormula) return;
                // Numbers, dates and empty cells are left alone; only non-empty string constants
                // get a plan.
                if (!(cell.Value2 is string text) || text.Length == 0) return;

                StandardPunctuationPlan plan = StandardPunctuationNormalizer.CreatePlan(text);
                if (!plan.HasChanges)
                {
                    result.SkippedCount++;
                    return;
                }

                // 计划位置从 0 开始，Characters 从 1 开始；逐处替换以保留单元格内的字符格式。
                foreach (StandardTextEdit edit in plan.Edits)
                {
                    try
                    {
                        cell.Characters[edit.Start + 1, edit.Length].Text = edit.Replacement;
                        result.ReplacementCount++;
                    }
                    catch
                    {
                        result.FailedCount++;
                    }
                }

                // Superscripts are applied after all replacements, so their positions act on the
                // already edited text.
                foreach (StandardSuperscriptRange range in plan.Superscripts)
                {
                    try
                    {
                        cell.Characters[range.Start + 1, range.Length].Font.Superscript = true;
                        result.SuperscriptCount++;
                    }
                    catch
                    {
                        result.FailedCount++;
                    }
                }
            }
            catch
            {
                // An error reading the cell itself counts once and skips the rest of that cell.
                result.FailedCount++;
            }
        }
    }
}
