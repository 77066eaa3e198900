/*
 * Entry points for ribbon buttons. Pane commands build their control through a factory and hand it
 * to WindowTask.TriggerAdvancedQuery via ShowRibbonPane, which logs a failure under the given
 * error code; several other commands run an operation with default settings and pass its message
 * to ShowRibbonResult. The delete-row and password commands ask for input first, through Excel's
 * InputBox or a message box, and stop on cancel. ReplaceFormulasInSelection snapshots the target
 * for undo, writes only formula cells through WriteMaskedValueRects, then commits the undo step.
 */
using Miravik.Common;
using Miravik.Controls;
using Miravik.Mix;
using Miravik.Excel.Common;
using Miravik.Excel.Component;
using Miravik.Excel.RangeEngine;
using Miravik.Mix.Common;
using Miravik.Mix.Controls;
using Miravik.Model;
using Microsoft.Office.Core;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using _Excel = Microsoft.Office.Interop.Excel;

namespace Miravik.Excel.Controls
{
    /// <summary>
    /// 功能区按钮直接调用的入口：打开对应侧栏或执行对应操作。
    /// </summary>
    public static partial class RFunction
    {
        /// <summary>在侧栏打开 factory 建的面板（与其他 Show* 相同的停靠方式），失败写日志。</summary>
        private static void ShowRibbonPane(string title, Func<UserControl> factory, string errorCode)
        {
            try
            {
                // The factory runs inside the try, so a control that throws while being built is
                // logged with the error code and the title as module; a null control shows
                // nothing.
                UserControl userControl = factory();
                if (userControl != null)
                {
                    // The lambda returns the instance already built above instead of calling the
                    // factory again.
                    WindowTask.TriggerAdvancedQuery(title, () => userControl,
                        TaskPaneSizeType.Wide, MsoCTPDockPosition.msoCTPDockPositionRight,
                        MsoCTPDockPositionRestrict.msoCTPDockPositionRestrictNone, 0, false);
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.LogException(new ErrorInfo
                {
                    ErrorCode = errorCode,
                    Message = ex.Message,
                    StackTrace = ex.StackTrace ?? string.Empty,
                    Module = title
                });
            }
        }

        /// <summary>字符提取</summary>
        public static void GetCharacterExtraction()
        {
            ShowRibbonPane("字符提取", () => CharacterExtraction.GetCharacterExtraction(), "CharacterExtraction");
        }

        /// <summary>工作表管理</summary>
        public static void ShowSheetManager()
        {
            ShowRibbonPane("工作表管理", () => SheetManager.GetSheetManager(), "SheetManager");
        }

        /// <summary>固化工作表</summary>
        public static void ShowSolidifyWorksheet()
        {
            ShowRibbonPane("固化工作表", () => SolidifyWorksheetHelper.SolidifyWorksheetUserControl(), "SolidifyWorksheet");
        }

        /// <summary>重复值筛选</summary>
        public static void ShowValueScreeninger()
        {
            ShowRibbonPane("重复值", () => ExcelWebPageHelper.ShowValueScreeninger(), "ValueScreeninger");
        }

        /// <summary>Excel 设置</summary>
        public static void GetExcelSettings()
        {
            ShowRibbonPane("Excel设置", () => ExcelSettingsHelp.ExcelSettings(), "ExcelSettings");
        }

        /// <summary>行间隔颜色</summary>
        public static void ShowRowSpacedColors()
        {
            ShowRowColorTool();
        }

        /// <summary>
        /// 列间隔颜色：没有列间隔颜色页面，按默认配置（浅蓝/白，每列交替）给选区各列着色。
        /// </summary>
        public static void ShowColSpacedColors()
        {
            ShowRibbonResult(ApplyColSpacedColors("{}", null), "列间隔颜色");
        }

        /// <summary>行合计：没有统计页面，按默认配置（求和，结果写在右侧）对选区每行合计。</summary>
        public static void ShowRowSumCount()
        {
            ShowRibbonResult(RowSumCountExecute(null, "{}"), "行合计");
        }

        /// <summary>列合计：没有统计页面，按默认配置（求和，结果写在下方）对选区每列合计。</summary>
        public static void ShowColSumCount()
        {
            ShowRibbonResult(ColSumCountExecute(null, "{}"), "列合计");
        }

        /// <summary>删除 Excel 密码：选当前工作表或全部工作表，撤销保护。</summary>
        public static void ShowDelExcelPassword()
        {
            // Yes targets the active sheet and No every sheet; Cancel, also returned when the
            // dialog is closed, does nothing.
            DialogResult choice = MessageBox.Show("删除哪些工作表的保护密码？\n是：当前工作表\n否：全部工作表", "删除Excel密码",
                MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (choice == DialogResult.Cancel) return;
            string message = choice == DialogResult.Yes ? RemoveExcelPasswordActiveSheetExecute() : RemoveExcelPasswordAllSheetsExecute();
            ShowRibbonResult(message, "删除Excel密码");
        }

        /// <summary>
        /// 删除行：没有删除行页面，用 Excel 输入框选条件（及目标值），对选区首列按条件删除整行。
        /// </summary>
        public static void GetDeleteRow()
        {
            _Excel.Application app = ExcelHandler.Instance.xlApp;
            if (app == null) return;
            // Type 1 makes Excel's InputBox accept only a number; clicking Cancel returns False,
            // which the bool check treats as cancel.
            object answer = app.InputBox(
                "删除条件：0-值等于0，1-值为空，2-整行为空，3-值等于指定值，4-重复值第二次及以后，5-值包含指定值，6-值不含指定值",
                "删除行", "1", Type: 1);
            if (answer is bool) return;
            int condition;
            // Convert.ToInt32 rounds a fractional entry before the 0 to 6 check, e.g. 2.5 becomes
            // 2 and 3.6 becomes 4.
            try { condition = Convert.ToInt32(answer); }
            catch (Exception) { InfoBox.ShowWarning("请输入 0 到 6 的条件编号"); return; }
            if (condition < 0 || condition > 6)
            {
                InfoBox.ShowWarning("请输入 0 到 6 的条件编号");
                return;
            }

            string inputValue = "";
            // Only conditions 3, 5 and 6 compare against a value, so only they ask for one; Type 2
            // takes text, and a null result becomes an empty string.
            if (condition == 3 || condition == 5 || condition == 6)
            {
                object value = app.InputBox("请输入目标值", "删除行", "", Type: 2);
                if (value is bool) return;
                inputValue = Convert.ToString(value) ?? "";
            }
            ShowRibbonResult(DeleteRowExecute(condition, inputValue, null), "删除行");
        }

        /// <summary>公式转数值：选区（已用∩可见）内的公式替换为计算结果（数值）。</summary>
        public static void FormulaToNumeric()
        {
            ReplaceFormulasInSelection(false, MAX_FORMULA_TO_NUMERIC_CELLS, "公式转数值");
        }

        /// <summary>公式转文本数值：选区内的公式替换为显示的文本（单元格设为文本格式）。</summary>
        public static void FormulaToNumericText()
        {
            ReplaceFormulasInSelection(true, MAX_FORMULA_TO_NUMERIC_TEXT_CELLS, "公式转文本");
        }

        private static void ReplaceFormulasInSelection(bool asText, long maxCells, string moduleName)
        {
            _Excel.Application xlApp = ExcelHandler.Instance.xlApp;
            try
            {
                _Excel.Range targetRange = GetCurrentUsedVisibleRange(xlApp, maxCells);
                // A null target ends the command without a message.
                if (targetRange == null) return;
                if (IsRangeTooLarge(targetRange, maxCells))
                {
                    MessageBox.Show("目标区域过大，已跳过" + moduleName, "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // The snapshot is taken before any write so the commit at the end records a
                // restorable state; the commit also runs when no formula was found.
                SnapshotTargetRange(targetRange, needRestoreConditionalFormatting: false);

                int converted = 0;
                _Excel.Worksheet worksheet = targetRange.Worksheet;
                RangeReader reader = new RangeReader(worksheet);
                int areaCount = GetAreaCount(targetRange);
                for (int areaIndex = 1; areaIndex <= areaCount; areaIndex++)
                {
                    _Excel.Range area = GetArea(targetRange, areaIndex);
                    object[,] formulas = reader.ReadFormulas(area);
                    object[,] values = reader.ReadValues(area);
                    (int rowCount, int colCount) = GetAreaDimensions(area);
                    bool[,] mask = new bool[rowCount, colCount];
                    bool hasFormula = false;
                    for (int r = 0; r < rowCount; r++)
                    {
                        for (int c = 0; c < colCount; c++)
                        {
                            string formula = Convert.ToString(formulas[r, c]);
                            // A cell counts as a formula only if its formula text starts with '=';
                            // constants keep a false mask entry and are never rewritten.
                            if (string.IsNullOrEmpty(formula) || !formula.StartsWith("=")) continue;
                            mask[r, c] = true;
                            hasFormula = true;
                            converted++;
                            if (asText)
                            {
                                // 按单元格显示的文字写回，并设为文本格式
                                _Excel.Range cell = (_Excel.Range)worksheet.Cells[area.Row + r, area.Column + c];
                                // The text is read before the format changes, so it keeps the
                                // display of the old number format, e.g. 0.5 shown as 50% is
                                // written as the string 50%.
                                values[r, c] = Convert.ToString(cell.Text);
                                cell.NumberFormat = "@";
                            }
                        }
                    }
                    if (hasFormula)
                    {
                        // In both modes the masked formula cells receive the values held in the
                        // array, which replaces their formulas; isValue2 is true only in numeric
                        // mode.
                        WriteMaskedValueRects(worksheet, area, mask, values, area.Row, area.Column, isValue2: !asText, moduleName: moduleName);
                    }
                }
                // The undo step is committed once after all areas, and the reported count covers
                // every area.
                UnDoPack.Commit("撤销" + moduleName + "的操作");
                InfoBox.ShowInfo(converted > 0 ? $"{moduleName}完成，共转换 {converted} 个单元格" : "选区内没有公式");
            }
            catch (Exception ex)
            {
                ExceptionHandler.LogException(new ErrorInfo
                {
                    ErrorCode = "FormulaToNumeric",
                    Message = ex.Message,
                    StackTrace = ex.StackTrace ?? string.Empty,
                    Module = moduleName
                });
            }
        }

        /// <summary>
        /// VBA工程解密：VBA 工程密码由 VBE 保存，编辑器没有移除密码的接口；
        /// 这里检查当前工作簿的 VBA 工程能否访问，能访问时打开 VBA 编辑器。
        /// </summary>
        public static void UnprotectVbaProject()
        {
            _Excel.Application app = ExcelHandler.Instance.xlApp;
            if (app?.ActiveWorkbook == null)
            {
                InfoBox.ShowWarning("请先打开一个工作簿");
                return;
            }
            try
            {
                // Reading the project, its component count and showing the editor all sit in the
                // try, so any of them failing is reported as a warning with the exception message
                // and the editor is not opened.
                Microsoft.Vbe.Interop.VBProject project = app.ActiveWorkbook.VBProject;
                int count = project.VBComponents.Count;
                app.VBE.MainWindow.Visible = true;
                InfoBox.ShowInfo($"VBA工程“{project.Name}”可访问（{count} 个模块），已打开VBA编辑器");
            }
            catch (Exception ex)
            {
                LogHelper.Error("访问VBA工程失败", ex);
                InfoBox.ShowWarning("无法访问VBA工程：" + ex.Message);
            }
        }

        /// <summary>
        /// 特殊符号：常用符号面板，点击把符号插入当前单元格，最近使用的记在 Data/RecentMiravikSymbols.Excel.json。
        /// </summary>
        public static void ShowMiravikSymbols()
        {
            ShowRibbonPane("特殊符号", () => Miravik.Mix.Controls.MiravikSymbols.MiravikSymbolsPane.Create(new ExcelMiravikSymbolsHost()), "MiravikSymbols");
        }

        private static void ShowRibbonResult(string message, string title)
        {
            // An empty message shows nothing; a message containing the success or completion
            // keyword opens an info box, and anything else, such as a not-found message, a
            // warning.
            if (string.IsNullOrEmpty(message)) return;
            if (message.Contains("成功") || message.Contains("完成")) InfoBox.ShowInfo(message);
            else InfoBox.ShowWarning(message);
        }
    }
}
