/*
 * Provides the Excel add-in command entry points; each returns a status string ("执行成功" on success,
 * otherwise a message) instead of throwing. EnhancedCopyPasteExecute checks the source and target,
 * trims the source to a used visible range and sizes the target from it. It then writes this run's
 * settings and source data into private static fields of CopyPasteManager through reflection,
 * pastes, runs that class's private adjustment steps, and restores the fields afterwards. The
 * preset, numbering, zero-deletion and template methods only forward fixed arguments. The
 * remaining commands select a target, invoke a private core method by reflection, then restore the
 * selection or close an undo record.
 */
using Miravik.Controls.Excel; // ExcelInsertHelper
using Miravik.Excel.Component;
using Miravik.Controls;
using Miravik.License;
using Miravik.Mix.Common;
using Miravik.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using Miravik.Excel.RangeEngine;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Miravik.Common;             // ExcelHandler

namespace Miravik.Excel.Controls
{
    using Excel = Microsoft.Office.Interop.Excel;

    /// <summary>
    /// Excel 插件功能执行类
    /// </summary>
    public static partial class RFunction
    {
        /// <summary>
        /// Every check that can reject the input runs before any CopyPasteManager field changes or
        /// undo snapshot is taken. Any exception is turned into its message as the return value.
        /// The default "{}" deserializes to a CopySettings with default values.
        /// </summary>
        public static string EnhancedCopyPasteExecute(string copyRangeAddress, string pasteTopLeftAddress, string settingsJson = "{}")
        {
            // These four references are declared outside the try so the outer finally can release
            // them on every path. The Bak pair hold the ranges resolved from the addresses;
            // copyRange and pasteRange are derived from them.
            Excel.Range copyRangeBak = null;
            Excel.Range copyRange = null;
            Excel.Range pasteTopLeftBak = null;
            Excel.Range pasteRange = null;
            try
            {
                var xlApp = ExcelHandler.Instance.xlApp;
                if (xlApp == null) return "Excel应用程序未初始化";
                if (string.IsNullOrWhiteSpace(copyRangeAddress)) return "copyRangeAddress不能为空";
                if (string.IsNullOrWhiteSpace(pasteTopLeftAddress)) return "pasteTopLeftAddress不能为空";
                // Both addresses are resolved before either result is checked, so a bad source is
                // reported before a bad target even if both are invalid.
                copyRangeBak = ExcelRangeHelper.GetRangeFromAddress(xlApp, copyRangeAddress);
                pasteTopLeftBak = ExcelRangeHelper.GetRangeFromAddress(xlApp, pasteTopLeftAddress);
                if (copyRangeBak == null) return "源区域无效";
                if (pasteTopLeftBak == null) return "目标单元格无效";
                // Narrows the resolved source with a 200000 cap. A null result means nothing is
                // left to copy.
                copyRange = Mix.Common.ExcelCommon.UsedVisibleRange(copyRangeBak, 200000L);
                if (copyRange == null) return "源区域没有可处理的已用可见单元格";
                // Only a single rectangular area is accepted, because the dimension read and the
                // width and height loops below assume one block that starts at copyRange.Row and
                // copyRange.Column.
                if (HasMultipleAreas(copyRange)) return "加强复制暂不支持不连续源区域";
                // The size is checked again after narrowing, with the same 200000 limit used for
                // the target below.
                if (IsRangeTooLarge(copyRange, 200000L)) return "源区域过大，已跳过加强复制";
                // Protection is checked only on the target sheet. Because of ?., a range whose
                // Worksheet is null is not rejected here.
                if (pasteTopLeftBak.Worksheet?.ProtectContents == true) return "目标工作表已保护，无法粘贴";
                // For example, a source of B2:D5 yields rows = 4 and cols = 3. These counts drive
                // the width and height loops and the size warning.
                var (rows, cols) = GetAreaDimensions(copyRange);
                if (rows <= 0 || cols <= 0) return "源区域无效";
                // Past 10000 rows or 1000 columns the run only logs and continues. This limit is
                // separate from the 200000 cell check above.
                if (rows > 10000 || cols > 1000)
                {
                    LogHelper.Info($"加强复制源区域较大（{rows} 行，{cols} 列），将继续按现有顺序处理，执行时间可能较长。");
                }
                // The target area is built from the source's shape plus the paste top-left
                // address, so later steps work on a block of the same size as the source.
                pasteRange = GetSizedOutputRange(xlApp, copyRange, pasteTopLeftAddress);
                if (pasteRange == null) return "无法确定目标区域";
                // The target is size-checked separately from the source.
                if (IsRangeTooLarge(pasteRange, 200000L)) return "目标区域过大，已跳过加强复制";

                CopyPasteManager.CopySettings settings;
                // Empty or whitespace JSON falls back to default settings. The literal JSON text
                // "null" deserializes to null, which is why the ?? fallback exists. Malformed JSON
                // throws, and the outer catch returns that exception's message.
                if (!string.IsNullOrWhiteSpace(settingsJson))
                {
                    settings = JsonConvert.DeserializeObject<CopyPasteManager.CopySettings>(settingsJson)
                               ?? new CopyPasteManager.CopySettings();
                }
                else
                {
                    settings = new CopyPasteManager.CopySettings();
                }
                // Looks up the private static fields by name. GetField returns null for a name
                // that does not exist, and every later get or set uses ?., so a missing field is
                // silently skipped instead of failing.
                var type = typeof(CopyPasteManager);
                var currentSettingsField = type.GetField("_currentSettings", BindingFlags.Static | BindingFlags.NonPublic);
                var sourceRangeField = type.GetField("_sourceRange", BindingFlags.Static | BindingFlags.NonPublic);
                var sourceWorksheetField = type.GetField("_sourceWorksheet", BindingFlags.Static | BindingFlags.NonPublic);
                var sourceValuesField = type.GetField("_sourceValues", BindingFlags.Static | BindingFlags.NonPublic);
                var sourceFormulasField = type.GetField("_sourceFormulas", BindingFlags.Static | BindingFlags.NonPublic);
                var sourceColumnWidthsField = type.GetField("_sourceColumnWidths", BindingFlags.Static | BindingFlags.NonPublic);
                var sourceRowHeightsField = type.GetField("_sourceRowHeights", BindingFlags.Static | BindingFlags.NonPublic);
                var hasSourceInfoField = type.GetField("_hasSourceInfo", BindingFlags.Static | BindingFlags.NonPublic);

                // The current values are read before anything is overwritten, so the inner finally
                // can put back whatever state CopyPasteManager held before this call.
                object previousSettings = currentSettingsField?.GetValue(null);
                object previousSourceRange = sourceRangeField?.GetValue(null);
                object previousSourceWorksheet = sourceWorksheetField?.GetValue(null);
                object previousSourceValues = sourceValuesField?.GetValue(null);
                object previousSourceFormulas = sourceFormulasField?.GetValue(null);
                object previousSourceColumnWidths = sourceColumnWidthsField?.GetValue(null);
                object previousSourceRowHeights = sourceRowHeightsField?.GetValue(null);
                object previousHasSourceInfo = hasSourceInfoField?.GetValue(null);
                bool temporaryStateChanged = true;
                try
                {
                    // A return here still runs the inner finally. That finally writes back values
                    // that were never changed.
                    var sourceWorksheet = copyRange.Worksheet;
                    if (sourceWorksheet == null) return "无法识别源区域所在工作表";

                    // CopyPasteManager 使用静态临时字段保存内部复制源。
                    // 本次运行结束后在 finally 中恢复原值。
                    currentSettingsField?.SetValue(null, settings);
                    sourceRangeField?.SetValue(null, copyRange);
                    sourceWorksheetField?.SetValue(null, sourceWorksheet);
                    // Value2 and Formula are captured before the paste overwrites anything. For a
                    // multi-cell range, Excel returns them as two-dimensional arrays; for a single
                    // cell it returns a scalar.
                    sourceValuesField?.SetValue(null, copyRange.Value2);
                    sourceFormulasField?.SetValue(null, copyRange.Formula);

                    // Records one width per source column by absolute sheet index, which is
                    // 1-based in Excel. For example, a source starting at column 3 with cols = 3
                    // reads columns 3, 4 and 5.
                    var columnWidths = new List<double>();
                    var worksheetColumns = sourceWorksheet?.Columns;
                    for (int columnOffset = 0; columnOffset < cols; columnOffset++)
                    {
                        int columnIndex = copyRange.Column + columnOffset;
                        Excel.Range columnRange = null;
                        columnRange = worksheetColumns[columnIndex] as Excel.Range;
                        columnWidths.Add(Convert.ToDouble(columnRange.ColumnWidth));
                    }

                    // Records one height per source row, in the same way as the column widths,
                    // starting at copyRange.Row.
                    var rowHeights = new List<double>();
                    var worksheetRows = sourceWorksheet?.Rows;
                    for (int rowOffset = 0; rowOffset < rows; rowOffset++)
                    {
                        int rowIndex = copyRange.Row + rowOffset;
                        Excel.Range rowRange = null;
                        rowRange = worksheetRows[rowIndex] as Excel.Range;
                        rowHeights.Add(Convert.ToDouble(rowRange.RowHeight));
                    }

                    sourceColumnWidthsField?.SetValue(null, columnWidths);
                    sourceRowHeightsField?.SetValue(null, rowHeights);
                    // The flag is set only after the widths and heights are stored. An exception
                    // in either loop therefore leaves it unset until the finally restores it.
                    hasSourceInfoField?.SetValue(null, true);

                    // The undo token and the target snapshot must exist before the paste writes
                    // anything, so that the Commit calls in both the success path and the catch
                    // can roll the target back.
                    EnsureUndoToken();
                    SnapshotTargetRange(pasteRange);

                    // The using block disposes the context when the paste steps end, including on
                    // the early return and on exceptions.
                    using (new ExcelAppContext(xlApp))
                    {
                        // The clipboard paste with xlPasteAll brings over values, formulas and
                        // formats. The reflected steps then adjust the result according to the
                        // settings.
                        copyRange.Copy();
                        pasteRange.PasteSpecial(Excel.XlPasteType.xlPasteAll, Excel.XlPasteSpecialOperation.xlPasteSpecialOperationNone);
                        // 算法本身复用 CopyPasteManager。
                        var columnHeight = type.GetMethod("ApplyColumnWidthAndHeight", BindingFlags.Static | BindingFlags.NonPublic);
                        var formats = type.GetMethod("ApplyFormatOptions", BindingFlags.Static | BindingFlags.NonPublic);
                        var absoluteFormula = type.GetMethod("ApplyAbsoluteFormulaText", BindingFlags.Static | BindingFlags.NonPublic);
                        var valuesOnly = type.GetMethod("ApplySourceValuesToTarget", BindingFlags.Static | BindingFlags.NonPublic);
                        if (columnHeight == null || formats == null || absoluteFormula == null || valuesOnly == null)
                        {
                            return "执行失败：未找到加强复制核心方法";
                        }
                        // FormulaHandling is compared as an exact, case-sensitive string.
                        // "ValuesOnly" and "AbsoluteReference" each run one step. Any other value,
                        // such as the presets' "RelativeReference", keeps the formulas as the
                        // paste shifted them.
                        if (settings.FormulaHandling == "ValuesOnly")
                        {
                            valuesOnly.Invoke(null, new object[] { pasteRange });
                        }
                        else if (settings.FormulaHandling == "AbsoluteReference")
                        {
                            absoluteFormula.Invoke(null, new object[] { pasteRange });
                        }
                        // The width/height step and the format step run in every mode, after the
                        // formula step. Their options come from the settings installed in
                        // _currentSettings.
                        columnHeight.Invoke(null, new object[] { pasteRange });
                        formats.Invoke(null, new object[] { pasteRange });
                    }

                    // This Commit runs only when every step has finished.
                    Mix.Common.UnDoPack.Commit("撤销 增强复制粘贴 操作");
                    return "执行成功";
                }
                finally
                {
                    // The fields are restored in this finally on every exit from the inner block,
                    // whether by success, early return or exception.
                    if (temporaryStateChanged)
                    {
                        try
                        {
                            currentSettingsField?.SetValue(null, previousSettings);
                            sourceRangeField?.SetValue(null, previousSourceRange);
                            sourceWorksheetField?.SetValue(null, previousSourceWorksheet);
                            sourceValuesField?.SetValue(null, previousSourceValues);
                            sourceFormulasField?.SetValue(null, previousSourceFormulas);
                            sourceColumnWidthsField?.SetValue(null, previousSourceColumnWidths);
                            sourceRowHeightsField?.SetValue(null, previousSourceRowHeights);
                            hasSourceInfoField?.SetValue(null, previousHasSourceInfo);
                        }
                        catch (Exception restoreEx)
                        {
                            // The restore error is logged and swallowed, so the result already
                            // chosen (success text or an exception message) is still returned.
                            LogHelper.Info("恢复增强复制粘贴临时状态失败，继续释放本次COM对象: " + restoreEx.Message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The undo record is committed even after a failure, so whatever the paste had
                // already changed can still be undone.
                Mix.Common.UnDoPack.Commit("撤销 未完成的增强复制粘贴 操作");
                return ex.Message;
            }
            finally
            {
                // When a derived range refers to the same address as the range it came from,
                // neither range of that pair is released. Otherwise each non-null range is
                // released once.
                var sameTarget = AiRangesReferToSameAddress(pasteTopLeftBak, pasteRange);
                var sameSource = AiRangesReferToSameAddress(copyRangeBak, copyRange);
                if (pasteRange != null && !sameTarget) ReleaseComObject(pasteRange);
                if (pasteTopLeftBak != null && !sameTarget) ReleaseComObject(pasteTopLeftBak);
                if (copyRange != null && !sameSource) ReleaseComObject(copyRange);
                if (copyRangeBak != null && !sameSource) ReleaseComObject(copyRangeBak);
            }
        }
        
        // ====================== 自定义加强复制功能（通过 settingsJson 定制） ======================

        /// <summary>
        /// 加强复制：仅复制粘贴值到目标区域
        /// 内置配置：单元格格式=不复制，数字格式=不复制，字体样式=不复制，边框样式=不复制，填充颜色=不复制，列宽行高=不匹配，公式=仅值
        /// </summary>
        public static string EnhancedCopyPasteValuesOnlyExecute(string copyRangeAddress, string pasteTopLeftAddress)
        {
            // Builds the preset, serializes it, and sends it through the same JSON path as
            // caller-supplied settings. "ValuesOnly" overwrites the target with source values, and
            // every Copy flag is false.
            var settings = new CopyPasteManager.CopySettings
            {
                ColumnWidthMode = "None",
                RowHeightMode = "None",
                FormulaHandling = "ValuesOnly",
                CopyCellFormat = false,
                CopyNumberFormat = false,
                CopyFontStyle = false,
                CopyBorderStyle = false,
                CopyFillColor = false
            };
            // This JSON round trip means the preset gets the same deserialization and fallback
            // handling as caller-supplied JSON.
            return EnhancedCopyPasteExecute(copyRangeAddress, pasteTopLeftAddress, JsonConvert.SerializeObject(settings));
        }

        /// <summary>
        /// 加强复制：复制粘贴并保留公式
        /// 内置配置：全部格式复制，列宽行高=不匹配，公式=相对引用
        /// </summary>
        public static string EnhancedCopyPasteKeepFormulaExecute(string copyRangeAddress, string pasteTopLeftAddress)
        {
            // "RelativeReference" matches neither formula branch, so the formulas from the
            // xlPasteAll paste stay as pasted.
            var settings = new CopyPasteManager.CopySettings
            {
                ColumnWidthMode = "None",
                RowHeightMode = "None",
                FormulaHandling = "RelativeReference",
                CopyCellFormat = true,
                CopyNumberFormat = true,
                CopyFontStyle = true,
                CopyBorderStyle = true,
                CopyFillColor = true
            };
            return EnhancedCopyPasteExecute(copyRangeAddress, pasteTopLeftAddress, JsonConvert.SerializeObject(settings));
        }

        /// <summary>
        /// 加强复制：复制自动匹配行列
        /// 内置配置：全部格式复制，列宽行高=自动匹配，公式=相对引用
        /// </summary>
        public static string EnhancedCopyPasteAutoMatchSizeExecute(string copyRangeAddress, string pasteTopLeftAddress)
        {
            // "AutoMatch" applies to both column widths and row heights. The other options are the
            // same as in the keep-formula preset.
            var settings = new CopyPasteManager.CopySettings
            {
                ColumnWidthMode = "AutoMatch",
                RowHeightMode = "AutoMatch",
                FormulaHandling = "RelativeReference",
                CopyCellFormat = true,
                CopyNumberFormat = true,
                CopyFontStyle = true,
                CopyBorderStyle = true,
                CopyFillColor = true
            };
            return EnhancedCopyPasteExecute(copyRangeAddress, pasteTopLeftAddress, JsonConvert.SerializeObject(settings));
        }

        /// <summary>
        /// 加强复制：复制强制匹配行列（仅匹配已复制的列和行）
        /// 内置配置：全部格式复制，列宽行高=强制匹配，公式=相对引用
        /// </summary>
        public static string EnhancedCopyPasteForceSizeExecute(string copyRangeAddress, string pasteTopLeftAddress)
        {
            // "Force" applies to both column widths and row heights. The other options are the
            // same as in the keep-formula preset.
            var settings = new CopyPasteManager.CopySettings
            {
                ColumnWidthMode = "Force",
                RowHeightMode = "Force",
                FormulaHandling = "RelativeReference",
                CopyCellFormat = true,
                CopyNumberFormat = true,
                CopyFontStyle = true,
                CopyBorderStyle = true,
                CopyFillColor = true
            };
            return EnhancedCopyPasteExecute(copyRangeAddress, pasteTopLeftAddress, JsonConvert.SerializeObject(settings));
        }
        /// <summary>
        /// All format flags are true, and FormulaHandling is "ValuesOnly". The target therefore
        /// receives the source values as well as the formats, and widths and heights are not
        /// matched.
        /// </summary>
        public static string EnhancedCopyPasteFormatOnlyExecute(string copyRangeAddress, string pasteTopLeftAddress)
        {
            var settings = new CopyPasteManager.CopySettings
            {
                ColumnWidthMode = "None",
                RowHeightMode = "None",
                FormulaHandling = "ValuesOnly",
                CopyCellFormat = true,
                CopyNumberFormat = true,
                CopyFontStyle = true,
                CopyBorderStyle = true,
                CopyFillColor = true
            };
            return EnhancedCopyPasteExecute(copyRangeAddress, pasteTopLeftAddress, JsonConvert.SerializeObject(settings));
        }

        /// <summary>
        /// 加强复制：值—复制自动匹配行列
        /// 全部格式 None，列宽行高=自动匹配，公式=仅值
        /// </summary>
        public static string EnhancedCopyPasteValuesAutoMatchSizeExecute(string copyRangeAddress, string pasteTopLeftAddress)
        {
            // Copies values with automatic width and height matching, and with every format flag
            // false.
            var settings = new CopyPasteManager.CopySettings
            {
                ColumnWidthMode = "AutoMatch",
                RowHeightMode = "AutoMatch",
                FormulaHandling = "ValuesOnly",
                CopyCellFormat = false,
                CopyNumberFormat = false,
                CopyFontStyle = false,
                CopyBorderStyle = false,
                CopyFillColor = false
            };
            return EnhancedCopyPasteExecute(copyRangeAddress, pasteTopLeftAddress, JsonConvert.SerializeObject(settings));
        }

        /// <summary>
        /// 加强复制：值—复制强匹配行列（仅匹配已复制的列和行）
        /// 全部格式 None，列宽行高=强制匹配，公式=仅值
        /// </summary>
        public static string EnhancedCopyPasteValuesForceSizeExecute(string copyRangeAddress, string pasteTopLeftAddress)
        {
            // Copies values with forced width and height matching, and with every format flag
            // false.
            var settings = new CopyPasteManager.CopySettings
            {
                ColumnWidthMode = "Force",
                RowHeightMode = "Force",
                FormulaHandling = "ValuesOnly",
                CopyCellFormat = false,
                CopyNumberFormat = false,
                CopyFontStyle = false,
                CopyBorderStyle = false,
                CopyFillColor = false
            };
            return EnhancedCopyPasteExecute(copyRangeAddress, pasteTopLeftAddress, JsonConvert.SerializeObject(settings));
        }

        /// <summary>
        /// 加强复制：值—带数字格式
        /// 数字格式复制，其余格式 None，列宽行高=不匹配，公式=仅值
        /// </summary>
        public static string EnhancedCopyPasteValuesWithNumberFormatExecute(string copyRangeAddress, string pasteTopLeftAddress)
        {
            // Copies values with CopyNumberFormat as the only true format flag.
            var settings = new CopyPasteManager.CopySettings
            {
                ColumnWidthMode = "None",
                RowHeightMode = "None",
                FormulaHandling = "ValuesOnly",
                CopyCellFormat = false,
                CopyNumberFormat = true,
                CopyFontStyle = false,
                CopyBorderStyle = false,
                CopyFillColor = false
            };
            return EnhancedCopyPasteExecute(copyRangeAddress, pasteTopLeftAddress, JsonConvert.SerializeObject(settings));
        }

        /// <summary>
        /// 加强复制：值—带边框样式
        /// 边框样式复制，其余格式 None，列宽行高=不匹配，公式=仅值
        /// </summary>
        public static string EnhancedCopyPasteValuesWithBorderExecute(string copyRangeAddress, string pasteTopLeftAddress)
        {
            // Copies values with CopyBorderStyle as the only true format flag.
            var settings = new CopyPasteManager.CopySettings
            {
                ColumnWidthMode = "None",
                RowHeightMode = "None",
                FormulaHandling = "ValuesOnly",
                CopyCellFormat = false,
                CopyNumberFormat = false,
                CopyFontStyle = false,
                CopyBorderStyle = true,
                CopyFillColor = false
            };
            return EnhancedCopyPasteExecute(copyRangeAddress, pasteTopLeftAddress, JsonConvert.SerializeObject(settings));
        }

        /// <summary>
        /// 加强复制：值—带填充颜色
        /// 填充颜色复制，其余格式 None，列宽行高=不匹配，公式=仅值
        /// </summary>
        public static string EnhancedCopyPasteValuesWithFillColorExecute(string copyRangeAddress, string pasteTopLeftAddress)
        {
            // Copies values with CopyFillColor as the only true format flag.
            var settings = new CopyPasteManager.CopySettings
            {
                ColumnWidthMode = "None",
                RowHeightMode = "None",
                FormulaHandling = "ValuesOnly",
                CopyCellFormat = false,
                CopyNumberFormat = false,
                CopyFontStyle = false,
                CopyBorderStyle = false,
                CopyFillColor = true
            };
            return EnhancedCopyPasteExecute(copyRangeAddress, pasteTopLeftAddress, JsonConvert.SerializeObject(settings));
        }

        // ====================== 文本智能编号功能 ======================

        /// <summary>
        /// 智能编号：添加 - 1,2,3
        /// 设置：起始1, 间隔1
        /// </summary>
        public static string SmartTextNumberingAddExecute()
        {
            // The arguments are positional. In every wrapper, the second and ninth arguments carry
            // the same start number, such as 1 here or 100 in the From100 variant. The sixth,
            // seventh and eleventh arguments are the same constants in all wrappers.
            return SmartTextNumberingExecute("fillNumber", 1, 1, "", "", false, "none", "", 1, true, "1");
        }

        /// <summary>
        /// 智能编号：添加从 100 - 100,101,102
        /// 设置：起始100, 间隔1
        /// </summary>
        public static string SmartTextNumberingAddFrom100Execute()
        {
            return SmartTextNumberingExecute("fillNumber", 100, 1, "", "", false, "none", "", 100, true, "1");
        }

        /// <summary>
        /// 智能编号：添加 - 第_条
        /// 设置：起始1, 间隔1, 前缀“第”, 后缀“条”
        /// </summary>
        public static string SmartTextNumberingAddWithPrefixSuffixExecute()
        {
            // Differs from the plain add only in the prefix and suffix arguments.
            return SmartTextNumberingExecute("fillNumber", 1, 1, "第", "条", false, "none", "", 1, true, "1");
        }

        /// <summary>
        /// 智能编号：删除已有
        /// 默认：前缀为空, 后缀为空
        /// </summary>
        public static string SmartTextNumberingDeleteExecute(string prefix = "", string suffix = "")
        {
            // Null prefix or suffix values are passed on as empty strings. The numeric arguments
            // are fixed because only the action and the affixes vary.
            return SmartTextNumberingExecute("deleteNumber", 1, 1, prefix ?? "", suffix ?? "", false, "none", "", 1, true, "1");
        }

        /// <summary>
        /// 智能编号：修改规则/间隔
        /// 可指定：startNumber, interval, prefix, suffix
        /// 默认：起始1, 间隔1
        /// </summary>
        public static string SmartTextNumberingModifyExecute(
            int startNumber = 1,
            int interval = 1,
            string prefix = "",
            string suffix = "")
        {
            // startNumber is passed twice, in the second and ninth positions, matching what the
            // fixed wrappers do.
            return SmartTextNumberingExecute(
                "modifyNumber",
                startNumber,
                interval,
                prefix ?? "",
                suffix ?? "",
                false,
                "none",
                "",
                startNumber,
                true,
                "1");
        }

        /// <summary>
        /// 智能编号：添加单数编号
        /// 设置：起始1, 间隔2
        /// </summary>
        public static string SmartTextNumberingAddOddExecute()
        {
            // Starting at 1 with a step of 2 gives 1, 3, 5, and so on.
            return SmartTextNumberingExecute("fillNumber", 1, 2, "", "", false, "none", "", 1, true, "1");
        }

        /// <summary>
        /// 智能编号：添加偶数编号
        /// 设置：起始2, 间隔2
        /// </summary>
        public static string SmartTextNumberingAddEvenExecute()
        {
            // Starting at 2 with a step of 2 gives 2, 4, 6, and so on.
            return SmartTextNumberingExecute("fillNumber", 2, 2, "", "", false, "none", "", 2, true, "1");
        }

        /// <summary>
        /// 智能编号：添加跳过/仅空白处
        /// 设置：起始1, 间隔1
        /// </summary>
        public static string SmartTextNumberingAddSkipEmptyExecute()
        {
            // The fifth argument is true here, which is the only difference from
            // SmartTextNumberingAddExecute.
            return SmartTextNumberingExecute("fillNumber", 1, 1, "", "", true, "none", "", 1, true, "1");
        }

        /// <summary>
        /// 智能编号：添加编号符与文字间无空格
        /// 设置：起始1, 间隔1
        /// </summary>
        public static string SmartTextNumberingAddNoSpaceExecute()
        {
            // The tenth argument is false here, which is the only difference from
            // SmartTextNumberingAddExecute.
            return SmartTextNumberingExecute("fillNumber", 1, 1, "", "", false, "none", "", 1, false, "1");
        }

        /// <summary>
        /// 智能编号：修改规则-设置起始 100
        /// 设置：起始=100, 间隔1, 其他默认
        /// </summary>
        public static string SmartTextNumberingModifyFrom100Execute()
        {
            // Uses the "modifyNumber" action with 100 in both start positions.
            return SmartTextNumberingExecute("modifyNumber", 100, 1, "", "", false, "none", "", 100, true, "1");
        }

        // ======================================================================
        /// <summary>
        /// 作用：删除数值为 0 的单元格
        /// </summary>
        public static string DeleteZeroNumericOnlyExecute(string rangeAddress = null)
        {
            // The criteria are passed as JSON array text of labels, and the combined wrappers list
            // several labels in one array. A null rangeAddress is forwarded unchanged.
            return DeleteZeroByCriteria("[\"数值为 0\"]", rangeAddress);
        }

        /// <summary>
        /// 作用：删除公式结果为 0 的单元格
        /// </summary>
        public static string DeleteZeroFormulaOnlyExecute(string rangeAddress = null)
        {
            return DeleteZeroByCriteria("[\"公式为 0\"]", rangeAddress);
        }

        /// <summary>
        /// 作用：删除显示为 0 的单元格
        /// </summary>
        public static string DeleteZeroDisplayOnlyExecute(string rangeAddress = null)
        {
            return DeleteZeroByCriteria("[\"显示为 0\"]", rangeAddress);
        }

        /// <summary>
        /// 作用：删除数值 0 和公式 0
        /// </summary>
        public static string DeleteZeroNumericAndFormulaExecute(string rangeAddress = null)
        {
            // Combines the numeric-zero and formula-zero labels in one array.
            return DeleteZeroByCriteria("[\"数值为 0\",\"公式为 0\"]", rangeAddress);
        }

        /// <summary>
        /// 作用：删除数值 0、公式 0 和显示 0
        /// </summary>
        public static string DeleteZeroAllTypesExecute(string rangeAddress = null)
        {
            // Lists all three zero labels.
            return DeleteZeroByCriteria("[\"数值为 0\",\"公式为 0\",\"显示为 0\"]", rangeAddress);
        }

        // ====================== 美化表格 ======================
        /// <summary>
        /// 美化表格 - 模板11
        /// </summary>
        public static string BeautifyTemplate11Execute()
        {
            // The template is chosen by a string id; these wrappers pass "11" to "15".
            return BeautifyTemplateApply("11");
        }
        public static string BeautifyTemplate12Execute()
        {
            return BeautifyTemplateApply("12");
        }
        public static string BeautifyTemplate13Execute()
        {
            return BeautifyTemplateApply("13");
        }
        public static string BeautifyTemplate14Execute()
        {
            return BeautifyTemplateApply("14");
        }

        /// <summary>
        /// 美化表格 - 模板15
        /// </summary>
        public static string BeautifyTemplate15Execute()
        {
            return BeautifyTemplateApply("15");
        }

        /// <summary>
        /// 作用：间隔插入行/间隔插入列
        /// 核心调用：Controls.Excel.ExcelInsertHelper.SetHeaderRange / SetTableRange / SetFooterRange / GenerateSheet
        /// 说明：该方法会直接操作 Excel 工作表（插入行或列）
        /// </summary>
        public static string ExcelInsertGenerateSheetExecute(
            int interval = 1,
            string mode = "row",
            string headerRangeAddress = null,
            string tableRangeAddress = null,
            string footerRangeAddress = null)
        {
            // Declared outside the try so the catch can decide whether to commit, abort or do
            // nothing about undo.
            string undoToken = null;
            bool snapshotBuilt = false;
            try
            {
                var xlApp = ExcelHandler.Instance.xlApp;
                if (xlApp == null) return "Excel应用程序未初始化";

                // Any mode other than "column" (case-insensitive), including null or an unknown
                // word, selects row insertion.
                bool isRow = !string.Equals(mode, "column", StringComparison.OrdinalIgnoreCase);

                // The range is selected first, and then the parameterless setter is called; keep
                // that order. An address that resolves to null is skipped without error, so the
                // checks below see whatever data ExcelInsertHelper already holds.
                if (!string.IsNullOrWhiteSpace(headerRangeAddress))
                {
                    var headerRange = ExcelRangeHelper.GetRangeFromAddress(xlApp, headerRangeAddress);
                    if (headerRange != null)
                    {
                        headerRange.Select();
                        ExcelInsertHelper.SetHeaderRange();
                    }
                }

                // The table range is set the same way as the header: select first, then call the
                // parameterless setter.
                if (!string.IsNullOrWhiteSpace(tableRangeAddress))
                {
                    var tableRange = ExcelRangeHelper.GetRangeFromAddress(xlApp, tableRangeAddress);
                    if (tableRange != null)
                    {
                        tableRange.Select();
                        ExcelInsertHelper.SetTableRange();
                    }
                }

                // The footer range is set the same way. The footer is optional as long as a header
                // is present.
                if (!string.IsNullOrWhiteSpace(footerRangeAddress))
                {
                    var footerRange = ExcelRangeHelper.GetRangeFromAddress(xlApp, footerRangeAddress);
                    if (footerRange != null)
                    {
                        footerRange.Select();
                        ExcelInsertHelper.SetFooterRange();
                    }
                }

                // These checks read the helper's static data, not the arguments. A table is
                // required, plus a header or a footer.
                if (ExcelInsertHelper.TableData == null) return "请先设置表格区域";
                if (ExcelInsertHelper.HeaderData == null && ExcelInsertHelper.FooterData == null)
                    return "表头和表尾至少需要设置一个";

                // Opens an undo record for the whole worksheet collection and publishes its token
                // on UnDoManager.token before taking the snapshot.
                undoToken = Mix.Common.UnDoManager.Begin("IxmeZo");
                Mix.Common.UnDoManager.token = undoToken;
                Mix.Common.UnDoManager.SnapshotWorksheetCollection(undoToken);
                // If the snapshot cannot be restored exactly, the record is aborted and nothing is
                // inserted.
                if (!Mix.Common.UnDoManager.CanRestoreExactly(undoToken, out var snapshotReason))
                {
                    Mix.Common.UnDoManager.Abort(undoToken);
                    undoToken = null;
                    return "无法创建完整撤销快照：" + snapshotReason;
                }
                // The flag is set only after the snapshot is confirmed. A failure before this
                // point aborts the record; a failure after it commits the record, so partial
                // insertions can be undone.
                snapshotBuilt = true;
                    ExcelInsertHelper.GenerateSheet(interval, isRow);
                Mix.Common.UnDoManager.Commit(undoToken, "撤销 间隔插入" + (isRow ? "行" : "列") + " 操作");
                // The token is cleared after the Commit so the catch cannot close the same record
                // a second time.
                undoToken = null;
                return "执行成功";
            }
            catch (Exception ex)
            {
                // A null token means either no record was opened or it was already closed, so the
                // exception message is returned without touching undo.
                if (!string.IsNullOrEmpty(undoToken))
                {
                    if (snapshotBuilt) Mix.Common.UnDoManager.Commit(undoToken, "撤销 未完成的间隔插入行列 操作");
                    else Mix.Common.UnDoManager.Abort(undoToken);
                    undoToken = null;
                }
                return ex.Message;
            }
        }

        // ====================== 斜线表头 ======================

        /// <summary>
        /// 作用：生成斜线表头
        /// 核心调用：SlashTableHeaderCreator.HandleApply(JObject, null)
        /// 说明：
        /// 1) 样式编号：0 / 1 / 2，样式 1 或 2 需要 title3
        /// 2) 行高仅支持 9 或 12
        /// 3) 未指定目标单元格时使用当前活动单元格，执行后恢复原选区
        /// </summary>
        public static string SlashTableHeaderApply(
            int style = 0,
            int lineHeight = 9,
            string title1 = "",
            string title2 = "",
            string title3 = "",
            string targetCellAddress = null)
        {
            // Checks run in this order: the titles, then title3 for styles 1 and 2, then
            // lineHeight. Style values other than 1 and 2 are not rejected here. For example,
            // lineHeight 10 with an empty title1 reports the title error.
            try
            {
                var xlApp = ExcelHandler.Instance.xlApp;
                if (xlApp == null) return "Excel应用程序未初始化";

                if (string.IsNullOrWhiteSpace(title1) || string.IsNullOrWhiteSpace(title2))
                    return "title1/title2不能为空";

                if (style == 1 || style == 2)
                {
                    if (string.IsNullOrWhiteSpace(title3))
                        return "style为1或2时title3不能为空";
                }

                // Only 9 and 12 reach the apply path. Every other value returns the default
                // message.
                switch (lineHeight)
                {
                    case 9:
                    case 12:
                        {
                            Excel.Range targetRange = null;
                            // An explicit address must resolve to a single cell. Without an
                            // address, ActiveCell is used and then checked again below.
                            if (!string.IsNullOrWhiteSpace(targetCellAddress))
                            {
                                targetRange = ExcelRangeHelper.GetRangeFromAddress(xlApp, targetCellAddress);
                                if (!IsSingleCellRange(targetRange))
                                    return "目标位置必须是单个单元格";
                            }

                            if (targetRange == null)
                                targetRange = xlApp.ActiveCell;

                            if (!IsSingleCellRange(targetRange))
                                return "未找到有效的目标单元格";

                            // The selection is recorded before Select changes it, so the finally
                            // can put it back.
                            var oldSelectionAddress = GetCurrentSelectionAddress(xlApp);
                            try
                            {
                                targetRange.Select();

                                // These keys and values are what HandleApply receives as its first
                                // argument. The second argument is passed as null.
                                var jwz = new JObject
                                {
                                    ["style"] = style,
                                    ["lineHeight"] = lineHeight,
                                    ["title1"] = title1,
                                    ["title2"] = title2,
                                    ["title3"] = title3
                                };

                                // An exception thrown synchronously inside an invoked method
                                // arrives wrapped in TargetInvocationException, and the outer
                                // catch returns the wrapper's message. If HandleApply returns a
                                // Task, GetAwaiter().GetResult() blocks until it finishes and
                                // rethrows its exception unwrapped. A result that is not a Task is
                                // ignored.
                                var method = typeof(SlashTableHeaderCreator).GetMethod(
                                    "HandleApply",
                                    BindingFlags.Static | BindingFlags.NonPublic);
                                if (method == null) return "执行失败：未找到斜线表头核心方法";
                                var task = method.Invoke(null, new object[] { jwz, null }) as Task;
                                if (task != null)
                                {
                                    task.GetAwaiter().GetResult();
                                }
                            }
                            finally
                            {
                                // The selection is restored only when an address was captured. A
                                // restore failure is logged, not returned, so the call can still
                                // report success.
                                if (!string.IsNullOrWhiteSpace(oldSelectionAddress))
                                {
                                    try
                                    {
                                        Excel.Range oldSelectionRange = null;
                                        try
                                        {
                                            // The saved address is resolved through
                                            // GetActiveSheetRange, and the range is released in
                                            // the inner finally whether or not Select succeeds.
                                            oldSelectionRange = GetActiveSheetRange(xlApp, oldSelectionAddress);
                                            oldSelectionRange?.Select();
                                        }
                                        finally { ReleaseComObject(oldSelectionRange); }
                                    }
                                    catch (Exception restoreEx)
                                    {
                                        LogHelper.Error($"恢复斜线表头原选区失败: {restoreEx.Message}", restoreEx);
                                    }
                                }
                            }

                            return "执行成功";
                        }
                    default:
                        return "lineHeight仅支持9或12";
                }
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
        // ====================== 数值精度 ======================

        public static string NumberToDecimalExecute(int digits = 2, bool useFormula = true, string rangeAddress = null)
        {
            // Resolves the target from the address, narrows it with a cap of 100000 instead of the
            // copy's 200000, snapshots it for undo, and invokes the private NumberToDecimalApply
            // with the range, the digit count and the formula flag.
            Excel.Range targetRangeSource = null;
            Excel.Range targetRange = null;
            try
            {
                var xlApp = ExcelHandler.Instance.xlApp;
                if (xlApp == null) return "Excel应用程序未初始化";

                // A null result from ResolveTargetRange, whether from the address or the fallback,
                // is reported as a missing selection.
                targetRangeSource = ResolveTargetRange(xlApp, rangeAddress);
                if (targetRangeSource == null) return "请先选择一个单元格范围";

                targetRange = Mix.Common.ExcelCommon.UsedVisibleRange(targetRangeSource, 100000L);
                // The narrowed range being null gets the same message as having no range at all.
                if (targetRange == null) return "请先选择一个单元格范围";
                if (IsRangeTooLarge(targetRange, 100000)) return "目标区域过大，已跳过数值精度处理";

                var method = typeof(ExcelWebPageHelper).GetMethod(
                    "NumberToDecimalApply",
                    BindingFlags.Static | BindingFlags.NonPublic);
                // The method is looked up before EnsureUndoToken, so a missing method returns
                // without opening an undo record.
                if (method == null) return "执行失败：未找到数值精度核心方法";
                EnsureUndoToken();
                // The snapshot covers only the narrowed range, which is the same range that
                // NumberToDecimalApply receives.
                SnapshotTargetRange(targetRange);
                method.Invoke(null, new object[] { targetRange, digits, useFormula });
                Mix.Common.UnDoPack.Commit("撤销 数值精度 操作");
                return "执行成功";
            }
            catch (Exception ex)
            {
                // The record is committed after a failure too, so any cells already changed can be
                // undone.
                Mix.Common.UnDoPack.Commit("撤销 未完成的数值精度 操作");
                return ex.Message;
            }
            finally
            {
                // Uses the same release rule as the copy: a pair that refers to the same address
                // is not released.
                var sameRange = AiRangesReferToSameAddress(targetRangeSource, targetRange);
                if (targetRangeSource != null && !sameRange)
                    ReleaseComObject(targetRangeSource);
                if (targetRange != null && !sameRange)
                    ReleaseComObject(targetRange);
            }
        }

        /// <summary>
        /// Sends startNumber and style as strings under "num" and "data", and sends the flags as
        /// JSON booleans, to the private HandleFillNumber. This method opens no undo record of its
        /// own and gets its result from the returned JToken.
        /// </summary>
        public static string NumberTextGenerateExecute(
            int startNumber = 1,
            int style = 1,
            string prefix = "",
            string suffix = "",
            bool useFormula = false,
            bool skipHiddenCells = true,
            bool removeSymbols = false,
            string rangeAddress = null)
        {
            // No narrowing is done here, so the single range is always released in the finally
            // when it is not null.
            Excel.Range targetRange = null;
            try
            {
                var xlApp = ExcelHandler.Instance.xlApp;
                if (xlApp == null) return "Excel应用程序未初始化";

                targetRange = ResolveTargetRange(xlApp, rangeAddress);
                if (targetRange == null) return "请先选择一个或多个单元格";

                var payload = new JObject
                {
                    ["num"] = startNumber.ToString(),
                    ["data"] = style.ToString(),
                    ["prefix"] = prefix ?? "",
                    ["suffix"] = suffix ?? "",
                    ["useFormula"] = useFormula,
                    ["skipHiddenCells"] = skipHiddenCells,
                    ["removeSymbols"] = removeSymbols
                };

                var method = typeof(NumberTextGenerate).GetMethod(
                    "HandleFillNumber",
                    BindingFlags.Static | BindingFlags.NonPublic);
                if (method == null) return "执行失败：未找到填充序号核心方法";

                JToken result = null;
                // The selection is saved because HandleFillNumber is invoked with the target
                // selected and no range argument.
                var oldSelectionAddress = GetCurrentSelectionAddress(xlApp);
                try
                {
                    targetRange.Select();
                    // A return value that is not a JToken becomes null and is reported as a
                    // failure below.
                    result = method.Invoke(null, new object[] { payload, null }) as JToken;
                }
                finally
                {
                    if (!string.IsNullOrWhiteSpace(oldSelectionAddress))
                    {
                        Excel.Range oldSelectionRange = null;
                        try
                        {
                            oldSelectionRange = GetActiveSheetRange(xlApp, oldSelectionAddress);
                            // A null range here throws inside the try, and the catch logs it as a
                            // restore failure.
                            oldSelectionRange.Select();
                        }
                        catch (Exception restoreEx)
                        {
                            LogHelper.Error($"恢复填充序号原选区失败: {restoreEx.Message}", restoreEx);
                        }
                        finally
                        {
                            if (oldSelectionRange != null) ReleaseComObject(oldSelectionRange);
                        }
                    }
                }

                if (result == null) return "执行失败：未获取到填充序号结果";

                // A message in the result takes priority over the flag. For example,
                // {"success":true} returns "执行成功", {"success":false} returns "执行失败", and
                // {"message":"x"} returns "x". A missing or unreadable success value counts as
                // false.
                var success = ReadJsonBool(result["success"], false);
                var message = result["message"]?.ToString();
                return string.IsNullOrWhiteSpace(message) ? (success ? "执行成功" : "执行失败") : message;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
            finally
            {
                if (targetRange != null) ReleaseComObject(targetRange);
            }
        }
    }
}
