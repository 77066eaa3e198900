using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Miravik.Excel.Component;
using Miravik.Common;
using Miravik.Model;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace Miravik.Excel.Controls
{
    /// <summary>
    /// 功能API（按目录结构，公共命名空间 + 公开方法）
    /// 
    /// 使用方式（外部命名空间同样只需 using）：
    /// using Miravik.Excel.Controls;
    /// </summary>
    public static partial class RFunction
    {
        // ---------------------------
        // 目录：1.脚本功能.添加数量
        // ---------------------------

        public static string NumberToDecimalWriteValue5Execute(string rangeAddress = null) => NumberToDecimalExecute(5, false, rangeAddress);
        /// <summary>
        /// The WriteValue variants always pass useFormula=false, so results are written as values.
        /// The 13/14 variants let the caller choose, and default to formulas.
        /// </summary>
        public static string NumberToDecimalWriteValue6Execute(string rangeAddress = null) => NumberToDecimalExecute(6, false, rangeAddress);
        public static string NumberToDecimal13Execute(bool useFormula = true, string rangeAddress = null) => NumberToDecimalExecute(13, useFormula, rangeAddress);
        public static string NumberToDecimal14Execute(bool useFormula = true, string rangeAddress = null) => NumberToDecimalExecute(14, useFormula, rangeAddress);
        public static string NumberToDecimalWriteValue7Execute(string rangeAddress = null) => NumberToDecimalExecute(7, false, rangeAddress);
        public static string NumberToDecimalWriteValue8Execute(string rangeAddress = null) => NumberToDecimalExecute(8, false, rangeAddress);
        public static string NumberToDecimalWriteValue9Execute(string rangeAddress = null) => NumberToDecimalExecute(9, false, rangeAddress);

        // =========================
        // 目录：2.脚本功能.选中单元格插入指定行数
        // =========================

        public static string BatchAddRowsBelow1Execute(string rangeAddress = null) => BatchAddRowsExecute(1, "below", rangeAddress);
        /// <summary>
        /// The count is the number of rows to insert, and "below"/"above" chooses the side of the
        /// selection. Both are fixed per alias.
        /// </summary>
        public static string BatchAddRowsBelow2Execute(string rangeAddress = null) => BatchAddRowsExecute(2, "below", rangeAddress);
        public static string BatchAddRowsBelow3Execute(string rangeAddress = null) => BatchAddRowsExecute(3, "below", rangeAddress);
        public static string BatchAddRowsAbove1Execute(string rangeAddress = null) => BatchAddRowsExecute(1, "above", rangeAddress);
        public static string BatchAddRowsAbove2Execute(string rangeAddress = null) => BatchAddRowsExecute(2, "above", rangeAddress);

        // =========================
        // 目录：4.行高调整
        // =========================

        public static string RowHeightAutoFitExecute(string rangeAddress = null) => RowHeightAdjustmentExecute("AutoHeight", 0, rangeAddress);
        /// <summary>
        /// Increase and decrease take a positive amount, and the direction comes only from the mode
        /// string. AutoHeight ignores the amount and is passed 0.
        /// </summary>
        public static string RowHeightIncrease2Execute(string rangeAddress = null) => RowHeightAdjustmentExecute("IncreaseLineHeight", 2, rangeAddress);
        public static string RowHeightIncrease5Execute(string rangeAddress = null) => RowHeightAdjustmentExecute("IncreaseLineHeight", 5, rangeAddress);
        public static string RowHeightDecrease2Execute(string rangeAddress = null) => RowHeightAdjustmentExecute("DecreaseLineHeight", 2, rangeAddress);
        public static string RowHeightDecrease5Execute(string rangeAddress = null) => RowHeightAdjustmentExecute("DecreaseLineHeight", 5, rangeAddress);
        public static string RowHeightIncrease1Execute(string rangeAddress = null) => RowHeightAdjustmentExecute("IncreaseLineHeight", 1, rangeAddress);
        public static string RowHeightIncrease10Execute(string rangeAddress = null) => RowHeightAdjustmentExecute("IncreaseLineHeight", 10, rangeAddress);
        public static string RowHeightDecrease1Execute(string rangeAddress = null) => RowHeightAdjustmentExecute("DecreaseLineHeight", 1, rangeAddress);
        public static string RowHeightDecrease10Execute(string rangeAddress = null) => RowHeightAdjustmentExecute("DecreaseLineHeight", 10, rangeAddress);
        public static string RowHeightAutoFitThenIncrease1Execute(string rangeAddress = null)
        {
            // Both steps get the same rangeAddress, so a null address is resolved twice. The two
            // calls act on one range only if that resolution gives the same result both times.
            var result = RowHeightAdjustmentExecute("AutoHeight", 0, rangeAddress);
            // AutoHeight must report exactly "执行成功" (case-insensitive) before the one-point
            // increase runs. Any other text, error or otherwise, is returned unchanged, so the
            // increase is never applied on top of a failed or partial auto-fit. If the success
            // text of RowHeightAdjustmentExecute changes, this check must change with it, or the
            // second step silently stops running.
            if (!string.Equals(result, "执行成功", StringComparison.OrdinalIgnoreCase)) return result;
            // This runs only after AutoHeight succeeded, so the rows end up one step taller than
            // the fitted height. Reversing the two calls would let the auto-fit throw the increase
            // away.
            return RowHeightAdjustmentExecute("IncreaseLineHeight", 1, rangeAddress);
        }

        // =========================
        // 目录：5.数据筛选.重复数据分类（删除/隐藏/新建；同义词：去重/导出唯一值）
        // =========================

        public static string ValueScreeningerDeleteDuplicatesExecute(string rangeAddress = null) => ValueScreeningerExecute("delete", rangeAddress);
        public static string ValueScreeningerHideDuplicatesExecute(string rangeAddress = null) => ValueScreeningerExecute("hide", rangeAddress);
        public static string ValueScreeningerUniqueToNewWorkbookExecute(string rangeAddress = null) => ValueScreeningerExecute("new", rangeAddress);
        /// <summary>
        /// These are synonyms: "deduplicate" maps to the same "delete" mode and "extract unique" to
        /// the same "new" mode as the methods above. Changing a mode string here changes both entry
        /// points.
        /// </summary>
        public static string ValueScreeningerDeduplicateExecute(string rangeAddress = null) => ValueScreeningerExecute("delete", rangeAddress);
        public static string ValueScreeningerExtractUniqueExecute(string rangeAddress = null) => ValueScreeningerExecute("new", rangeAddress);
        /// <summary>
        /// A null keyword or value becomes an empty string before reaching DeleteRowExecute, so
        /// that method never sees null. The numeric first argument selects the matching mode; each
        /// alias fixes one mode, and "empty" mode always passes "".
        /// </summary>
        public static string DeleteRowByContainsExecute(string keyword = "", string rangeAddress = null) => DeleteRowExecute(5, keyword ?? "", rangeAddress);
        public static string DeleteRowByEqualsExecute(string value = "", string rangeAddress = null) => DeleteRowExecute(3, value ?? "", rangeAddress);
        public static string DeleteRowByEmptyExecute(string rangeAddress = null) => DeleteRowExecute(1, "", rangeAddress);
        public static string DeleteRowByNotEqualsExecute(string value = "", string rangeAddress = null) => DeleteRowExecute(6, value ?? "", rangeAddress);

        // =========================
        // 目录：6.数据提取.字符及参数提取（对应网页：字符及参数提取插件）
        // =========================

        public static string CharacterExtractionDimensionsExecute(string originalRangeAddress = null, string targetRangeAddress = null) =>
            CharacterExtractionExecute(originalRangeAddress, targetRangeAddress, "{\"type\":\"common\",\"index\":0}"); // 尺寸/规格
        /// <summary>
        /// Each extractor differs only in the "index" field of a fixed JSON literal with type
        /// "common". Index values 4 and 5 are not used by any alias here. The trailing comment
        /// names the kind of text each index extracts.
        /// </summary>
        public static string CharacterExtractionNumbersExecute(string originalRangeAddress = null, string targetRangeAddress = null) =>
            CharacterExtractionExecute(originalRangeAddress, targetRangeAddress, "{\"type\":\"common\",\"index\":1}"); // 数字
        public static string CharacterExtractionChineseExecute(string originalRangeAddress = null, string targetRangeAddress = null) =>
            CharacterExtractionExecute(originalRangeAddress, targetRangeAddress, "{\"type\":\"common\",\"index\":2}"); // 汉字
        public static string CharacterExtractionEnglishExecute(string originalRangeAddress = null, string targetRangeAddress = null) =>
            CharacterExtractionExecute(originalRangeAddress, targetRangeAddress, "{\"type\":\"common\",\"index\":3}"); // 英文
        public static string CharacterExtractionBracketContentExecute(string originalRangeAddress = null, string targetRangeAddress = null) =>
            CharacterExtractionExecute(originalRangeAddress, targetRangeAddress, "{\"type\":\"common\",\"index\":6}"); // 中括号内容提取

        // =========================
        // 目录：7.数值处理（四舍五入/向上/向下/banker）
        // =========================

        public static string RoundingCeil2Execute(bool includeFormula = true, string rangeAddress = null) => RoundingProcessNumbers("ceil", 2, includeFormula, rangeAddress);
        /// <summary>
        /// includeFormula defaults to true, so cells that hold formulas are processed unless the
        /// caller opts out. All five variants differ only in mode and digit count; RoundingRound0
        /// rounds to whole numbers.
        /// </summary>
        public static string RoundingFloor2Execute(bool includeFormula = true, string rangeAddress = null) => RoundingProcessNumbers("floor", 2, includeFormula, rangeAddress);
        public static string RoundingRound2Execute(bool includeFormula = true, string rangeAddress = null) => RoundingProcessNumbers("round", 2, includeFormula, rangeAddress);
        public static string RoundingBankers2Execute(bool includeFormula = true, string rangeAddress = null) => RoundingProcessNumbers("bankers", 2, includeFormula, rangeAddress);
        public static string RoundingRound0Execute(bool includeFormula = true, string rangeAddress = null) => RoundingProcessNumbers("round", 0, includeFormula, rangeAddress);

        // =========================
        // 目录：8.排序.范围排序（默认对当前选区 SortNumberAsc）
        // =========================

        public static string RangeSortNumberAscExecute(string sortColumn = "A", string rangeAddress = null) => RangeSortExecute(GetTargetRangeAddressForAi(Miravik.Common.ExcelHandler.Instance.xlApp, rangeAddress), sortColumn, "number", "ascending");
        public static string RangeSortNumberDescExecute(string sortColumn = "A", string rangeAddress = null) => RangeSortExecute(GetTargetRangeAddressForAi(Miravik.Common.ExcelHandler.Instance.xlApp, rangeAddress), sortColumn, "number", "descending");
        public static string RangeSortTextAscExecute(string sortColumn = "A", string rangeAddress = null) => RangeSortExecute(GetTargetRangeAddressForAi(Miravik.Common.ExcelHandler.Instance.xlApp, rangeAddress), sortColumn, "text", "ascending");
        public static string RangeSortTextDescExecute(string sortColumn = "A", string rangeAddress = null) => RangeSortExecute(GetTargetRangeAddressForAi(Miravik.Common.ExcelHandler.Instance.xlApp, rangeAddress), sortColumn, "text", "descending");
        public static string RangeSortTimeAscExecute(string sortColumn = "A", string rangeAddress = null) => RangeSortExecute(GetTargetRangeAddressForAi(Miravik.Common.ExcelHandler.Instance.xlApp, rangeAddress), sortColumn, "time", "ascending");
        public static string RangeSortTimeDescExecute(string sortColumn = "A", string rangeAddress = null) => RangeSortExecute(GetTargetRangeAddressForAi(Miravik.Common.ExcelHandler.Instance.xlApp, rangeAddress), sortColumn, "time", "descending");
        /// <summary>
        /// These "ByB" aliases only fix the sort column to "B". Range resolution and sort type come
        /// from the Asc/Desc methods they delegate to.
        /// </summary>
        public static string RangeSortNumberAscByBExecute(string rangeAddress = null) => RangeSortNumberAscExecute("B", rangeAddress);
        public static string RangeSortNumberDescByBExecute(string rangeAddress = null) => RangeSortNumberDescExecute("B", rangeAddress);
        public static string RangeSortTextAscByBExecute(string rangeAddress = null) => RangeSortTextAscExecute("B", rangeAddress);
        public static string RangeSortTextDescByBExecute(string rangeAddress = null) => RangeSortTextDescExecute("B", rangeAddress);

        // =========================
        // 目录：8.排序.数据排序（对标“数据排序网页”；AI 工具名：PageDataSortingPlugin）
        // =========================

        public static string DataSortRegionNumberAscExecute(string rangeAddress = null) => DataSortExecute("区域排序", "数值", "升序", rangeAddress);
        public static string DataSortRegionNumberDescExecute(string rangeAddress = null) => DataSortExecute("区域排序", "数值", "降序", rangeAddress);
        public static string DataSortRegionTextAscExecute(string rangeAddress = null) => DataSortExecute("区域排序", "文本", "升序", rangeAddress);
        public static string DataSortRowTextAscExecute(string rangeAddress = null) => DataSortExecute("行内排序", "文本", "升序", rangeAddress);
        public static string DataSortColumnNumberAscExecute(string rangeAddress = null) => DataSortExecute("列内排序", "数值", "升序", rangeAddress);

        // =========================
        // 目录：9.表格制作.行列转换（对标“行列转换网页”；AI 工具名：RowColumnChangePlugin）
        // =========================

        /// <summary>
        /// 行列转置，仅保留数值
        /// </summary>
        public static string RowColumnTransposeValuesExecute(string rangeAddress = null, string startCellAddress = null) =>
            RowColumnChangeExecute("行列转置", "仅保留数值", startCellAddress, rangeAddress);

        /// <summary>
        /// The second argument is passed before startCellAddress, which is passed before
        /// rangeAddress. That is the reverse of this method's own parameter order, so keep the
        /// order when adding variants.
        /// </summary>
        public static string RowColumnTransposeFormulasExecute(string rangeAddress = null, string startCellAddress = null) =>
            RowColumnChangeExecute("行列转置", "保留公式", startCellAddress, rangeAddress);

        /// <summary>
        /// Vertical and horizontal flips keep values only unless the alias says Formulas. Only
        /// left-right flipping has a formula-keeping variant here.
        /// </summary>
        public static string RowColumnFlipVerticalExecute(string rangeAddress = null, string startCellAddress = null) =>
            RowColumnChangeExecute("上下转置", "仅保留数值", startCellAddress, rangeAddress);

        public static string RowColumnFlipHorizontalExecute(string rangeAddress = null, string startCellAddress = null) =>
            RowColumnChangeExecute("左右转置", "仅保留数值", startCellAddress, rangeAddress);

        public static string RowColumnFlipHorizontalFormulasExecute(string rangeAddress = null, string startCellAddress = null) =>
            RowColumnChangeExecute("左右转置", "保留公式", startCellAddress, rangeAddress);

        // =========================
        // 目录：11.快速聚焦.相同值聚焦（对标“相同值聚焦网页”；AI 工具名：FocusSameValue）
        // =========================

        // mark 系列
        public static string FocusSameValueMarkGreenExecute(bool noMarkWhenNotFound = false, bool ignoreSpaces = true, string targetCellAddress = null) =>
            FocusSameValueExecute("mark", "#90EE90", noMarkWhenNotFound, ignoreSpaces, targetCellAddress);

        /// <summary>
        /// Colours are passed as "#RRGGBB" hex strings. Select-mode aliases still pass a colour
        /// argument, because the callee signature needs one.
        /// </summary>
        public static string FocusSameValueMarkYellowExecute(bool noMarkWhenNotFound = false, bool ignoreSpaces = true, string targetCellAddress = null) =>
            FocusSameValueExecute("mark", "#FFFF00", noMarkWhenNotFound, ignoreSpaces, targetCellAddress);

        // select 系列
        public static string FocusSameValueSelectExecute(bool noMarkWhenNotFound = false, bool ignoreSpaces = true, string targetCellAddress = null) =>
            FocusSameValueExecute("select", "#90EE90", noMarkWhenNotFound, ignoreSpaces, targetCellAddress);

        // 同义词/便捷别名
        public static string FocusSameValueMarkNoOpWhenNotFoundExecute(string targetCellAddress = null) => FocusSameValueExecute("mark", "#90EE90", true, true, targetCellAddress);
        /// <summary>
        /// "StrictSpaces" means ignoreSpaces=false, so values that differ only in spaces are not
        /// treated as equal. "NoOpWhenNotFound" sets noMarkWhenNotFound=true.
        /// </summary>
        public static string FocusSameValueMarkStrictSpacesExecute(string targetCellAddress = null) => FocusSameValueExecute("mark", "#90EE90", false, false, targetCellAddress);

        public static string FocusSameValueMarkRedExecute(bool noMarkWhenNotFound = false, bool ignoreSpaces = true, string targetCellAddress = null) =>
            FocusSameValueExecute("mark", "#FF6666", noMarkWhenNotFound, ignoreSpaces, targetCellAddress);

        public static string FocusSameValueMarkBlueExecute(bool noMarkWhenNotFound = false, bool ignoreSpaces = true, string targetCellAddress = null) =>
            FocusSameValueExecute("mark", "#66B2FF", noMarkWhenNotFound, ignoreSpaces, targetCellAddress);

        public static string FocusSameValueMarkCyanExecute(bool noMarkWhenNotFound = false, bool ignoreSpaces = true, string targetCellAddress = null) =>
            FocusSameValueExecute("mark", "#00FFFF", noMarkWhenNotFound, ignoreSpaces, targetCellAddress);

        public static string FocusSameValueSelectStrictSpacesExecute(string targetCellAddress = null) => FocusSameValueExecute("select", "#90EE90", false, false, targetCellAddress);

        public static string FocusSameValueSelectNoOpWhenNotFoundExecute(string targetCellAddress = null) => FocusSameValueExecute("select", "#90EE90", true, true, targetCellAddress);

        public static string FocusSameValueMarkOrangeExecute(bool noMarkWhenNotFound = false, bool ignoreSpaces = true, string targetCellAddress = null) =>
            FocusSameValueExecute("mark", "#FFA500", noMarkWhenNotFound, ignoreSpaces, targetCellAddress);

        public static string FocusSameValueMarkPurpleExecute(bool noMarkWhenNotFound = false, bool ignoreSpaces = true, string targetCellAddress = null) =>
            FocusSameValueExecute("mark", "#800080", noMarkWhenNotFound, ignoreSpaces, targetCellAddress);

        public static string FocusSameValueMarkPinkExecute(bool noMarkWhenNotFound = false, bool ignoreSpaces = true, string targetCellAddress = null) =>
            FocusSameValueExecute("mark", "#FF69B4", noMarkWhenNotFound, ignoreSpaces, targetCellAddress);

        /// <summary>
        /// This matches the default flags of FocusSameValueSelectExecute. It exists only as a
        /// parameterless-style alias.
        /// </summary>
        public static string FocusSameValueSelectIgnoreSpacesExecute(string targetCellAddress = null) => FocusSameValueExecute("select", "#90EE90", false, true, targetCellAddress);

        /// <summary>
        /// Combines both strict options: spaces are significant and nothing happens when no match
        /// is found.
        /// </summary>
        public static string FocusSameValueSelectStrictNoOpWhenNotFoundExecute(string targetCellAddress = null) => FocusSameValueExecute("select", "#90EE90", true, false, targetCellAddress);

        // =========================
        // 目录：13.快速制表符.斜线表头（对标“快速制作斜线表头网页”；AI 工具名：QuickTableComponentsPlugin）
        // =========================

        public static string SlashHeaderSingleExecute(string title1 = "项目", string title2 = "内容", string targetCellAddress = null) =>
            SlashTableHeaderApply(0, 9, title1, title2, "", targetCellAddress);

        /// <summary>
        /// The first argument picks the header layout (0 single, 1 double, 2 triple, in that order
        /// across these aliases). The second argument is the same 9 for all of them. The single
        /// layout passes "" for the unused third title.
        /// </summary>
        public static string SlashHeaderDoubleExecute(string title1 = "项目", string title2 = "单位", string title3 = "数量", string targetCellAddress = null) =>
            SlashTableHeaderApply(1, 9, title1, title2, title3, targetCellAddress);

        public static string SlashHeaderTripleExecute(string title1 = "类别", string title2 = "规格", string title3 = "备注", string targetCellAddress = null) =>
            SlashTableHeaderApply(2, 9, title1, title2, title3, targetCellAddress);

        // 同义词/便捷别名（尽量贴近“预算/进度”表头常见写法）
        public static string SlashHeaderBudgetTemplateExecute(string targetCellAddress = null) =>
            SlashTableHeaderApply(1, 9, "项目", "单位", "数量", targetCellAddress);

        /// <summary>
        /// This fixes the double layout with schedule-style titles, while the budget template
        /// reuses the SlashHeaderDouble defaults.
        /// </summary>
        public static string SlashHeaderScheduleTemplateExecute(string targetCellAddress = null) =>
            SlashTableHeaderApply(1, 9, "时间", "事项", "状态", targetCellAddress);

        // =========================
        // 目录：14.工作薄.删除Excel密码（本地，不走 AI；UI 名：工作表解锁 / 删除Excel密码）
        // =========================

        public static string RemoveExcelPasswordActiveSheetExecute() => RemoveExcelPasswordExecute("activeSheet");
        /// <summary>
        /// Only the scope string differs. Unlock and Default aliases map onto the same two scopes,
        /// with the default being the active sheet only.
        /// </summary>
        public static string RemoveExcelPasswordAllSheetsExecute() => RemoveExcelPasswordExecute("allSheets");
        public static string UnlockActiveSheetExecute() => RemoveExcelPasswordExecute("activeSheet");
        public static string UnlockAllSheetsExecute() => RemoveExcelPasswordExecute("allSheets");
        public static string RemoveExcelPasswordDefaultExecute() => RemoveExcelPasswordExecute("activeSheet");

        // =========================
        // 目录：15.统计.行合计/数量等（对标“统计网页”；AI 工具名：PageValueStatisticsPlugin）
        // =========================

        public static string RowSumCountSumExecute(string rangeAddress = null)
        {
            // The address is resolved here rather than left null, so the JSON parameter always
            // holds a concrete range string from the live Excel application.
            var range = GetTargetRangeAddressForAi(Miravik.Common.ExcelHandler.Instance.xlApp, rangeAddress);
            // The flags "useFormula", "includeTotal" and "splitFirst" are written as the strings
            // "true"/"false", not JSON booleans, while "decimalPlaces" is a number. Keep these
            // types as they are when adding variants, since the consumer reads this exact shape.
            var param = new JObject
            {
                ["range"] = range,
                ["insertPosition"] = "right",
                ["decimalPlaces"] = 2,
                ["useFormula"] = "true",
                ["statType"] = "sum",
                ["includeTotal"] = "false",
                ["splitFirst"] = "false"
            };
            // The original rangeAddress is passed along next to the JSON, which already holds the
            // resolved range. Both are kept because the JSON "range" is filled from
            // GetTargetRangeAddressForAi, while the first argument keeps whatever the caller gave,
            // including null.
            return RowSumCountExecute(rangeAddress, param.ToString(Newtonsoft.Json.Formatting.None));
        }

        public static string RowSumCountAvgExecute(string rangeAddress = null)
        {
            var range = GetTargetRangeAddressForAi(Miravik.Common.ExcelHandler.Instance.xlApp, rangeAddress);
            var param = new JObject
            {
                ["range"] = range,
                ["insertPosition"] = "right",
                ["decimalPlaces"] = 2,
                ["useFormula"] = "true",
                ["statType"] = "avg",
                ["includeTotal"] = "false",
                ["splitFirst"] = "false"
            };
            return RowSumCountExecute(rangeAddress, param.ToString(Newtonsoft.Json.Formatting.None));
        }

        public static string RowSumCountCountExecute(string rangeAddress = null)
        {
            var range = GetTargetRangeAddressForAi(Miravik.Common.ExcelHandler.Instance.xlApp, rangeAddress);
            // Count uses 0 decimal places, while sum and average use 2, because a count is always
            // a whole number.
            var param = new JObject
            {
                ["range"] = range,
                ["insertPosition"] = "right",
                ["decimalPlaces"] = 0,
                ["useFormula"] = "true",
                ["statType"] = "count",
                ["includeTotal"] = "false",
                ["splitFirst"] = "false"
            };
            return RowSumCountExecute(rangeAddress, param.ToString(Newtonsoft.Json.Formatting.None));
        }

        // =========================
        // 目录：15.统计.列合计/平均/数量（对标“统计网页”；AI 工具名：PageValueStatisticsPlugin）
        // =========================

        public static string ColSumCountSumExecute(string rangeAddress = null)
        {
            var range = GetTargetRangeAddressForAi(Miravik.Common.ExcelHandler.Instance.xlApp, rangeAddress);
            // "tail" places column statistics after the range, where the row variants use "right".
            // The rest of the payload is the same as in the row variants.
            var param = new JObject
            {
                ["range"] = range,
                ["insertPosition"] = "tail",
                ["decimalPlaces"] = 2,
                ["useFormula"] = "true",
                ["statType"] = "sum",
                ["includeTotal"] = "false",
                ["splitFirst"] = "false"
            };
            return ColSumCountExecute(rangeAddress, param.ToString(Newtonsoft.Json.Formatting.None));
        }

        public static string ColSumCountAvgExecute(string rangeAddress = null)
        {
            var range = GetTargetRangeAddressForAi(Miravik.Common.ExcelHandler.Instance.xlApp, rangeAddress);
            var param = new JObject
            {
                ["range"] = range,
                ["insertPosition"] = "tail",
                ["decimalPlaces"] = 2,
                ["useFormula"] = "true",
                ["statType"] = "avg",
                ["includeTotal"] = "false",
                ["splitFirst"] = "false"
            };
            return ColSumCountExecute(rangeAddress, param.ToString(Newtonsoft.Json.Formatting.None));
        }

        // =========================
        // 目录：16.序号.文字序号生成（对标“文字序号生成网页”；AI 工具名：TextSerialNumberGenerationPlugin）
        // =========================

        public static string NumberTextGenerateSimpleExecute(string rangeAddress = null) => NumberTextGenerateExecute(1, 1, "", "", false, true, false, rangeAddress);
        /// <summary>
        /// Arguments are start, step, prefix, suffix, formula mode, skip hidden cells, remove
        /// symbols. For example, start 100 and step 1 give 100, 101, 102, and so on.
        /// </summary>
        public static string NumberTextGenerateFrom100Execute(string rangeAddress = null) => NumberTextGenerateExecute(100, 1, "", "", false, true, false, rangeAddress);
        public static string NumberTextGenerateWithNoPrefixExecute(string rangeAddress = null) => NumberTextGenerateExecute(1, 1, "NO", "", false, true, false, rangeAddress);
        public static string NumberTextGenerateWithHaoSuffixExecute(string rangeAddress = null) => NumberTextGenerateExecute(1, 1, "", "号", false, true, false, rangeAddress);
        public static string NumberTextGenerateFormulaModeExecute(string rangeAddress = null) => NumberTextGenerateExecute(1, 1, "", "", true, true, false, rangeAddress);

        /// <summary>
        /// Start 1 with step 2 gives 1, 3, 5, and start 2 with step 2 gives 2, 4, 6.
        /// </summary>
        public static string NumberTextGenerateOddExecute(string rangeAddress = null) => NumberTextGenerateExecute(1, 2, "", "", false, true, false, rangeAddress);
        public static string NumberTextGenerateEvenExecute(string rangeAddress = null) => NumberTextGenerateExecute(2, 2, "", "", false, true, false, rangeAddress);

        // 同义词：起始数字（From）、递增值（Step）、前缀（NumberString）、后缀
        public static string NumberTextGenerateWithPrefixAndSuffixExecute(string rangeAddress = null) => NumberTextGenerateExecute(1, 1, "第", "条", false, true, false, rangeAddress);

        // 同义词：移除单元格符号（对应 UI：移除单元格符号）
        public static string NumberTextGenerateRemoveSymbolsExecute(string rangeAddress = null) => NumberTextGenerateExecute(1, 1, "", "", false, true, true, rangeAddress);
        /// <summary>
        /// Passing false for the sixth argument numbers hidden cells too. Every other alias skips
        /// them.
        /// </summary>
        public static string NumberTextGenerateIncludeHiddenCellsExecute(string rangeAddress = null) => NumberTextGenerateExecute(1, 1, "", "", false, false, false, rangeAddress);

        // 基础别名
        public static string NumberTextGenerateFrom10Execute(string rangeAddress = null) => NumberTextGenerateExecute(10, 1, "", "", false, true, false, rangeAddress);
        public static string NumberTextGenerateFrom1000Execute(string rangeAddress = null) => NumberTextGenerateExecute(1000, 1, "", "", false, true, false, rangeAddress);
        public static string NumberTextGenerateStep5Execute(string rangeAddress = null) => NumberTextGenerateExecute(1, 5, "", "", false, true, false, rangeAddress);
        public static string NumberTextGenerateNoPrefixWithHaoSuffixExecute(string rangeAddress = null) => NumberTextGenerateExecute(1, 1, "NO", "号", false, true, false, rangeAddress);
        /// <summary>
        /// This passes the same arguments as NumberTextGenerateFormulaModeExecute. The two names
        /// are aliases.
        /// </summary>
        public static string NumberTextGenerateFormulaSkipHiddenExecute(string rangeAddress = null) => NumberTextGenerateExecute(1, 1, "", "", true, true, false, rangeAddress);

        // =========================
        // 17.特色模板
        // =========================
        public static void InsertObject1() => PromotionObjectInserter.InsertObject1();
        /// <summary>
        /// These void methods return no status string, unlike the other entries, so callers get no
        /// success text from them.
        /// </summary>
        public static void InsertObject2() => PromotionObjectInserter.InsertObject2();

        // =========================
        // 宏名分类
        // =========================
        private static readonly HashSet<string> FixedYBG = new HashSet<string>(StringComparer.Ordinal)
        {
            "计算",
            "提取字符",
            "内插",
            "随机姓名",
            "随机身份证",
            "随机手机号",
            "数值转大写",
        };

        /// <summary>
        /// Ordinal comparison means only exact character matches count; there is no culture or case
        /// folding.
        /// </summary>
        private static readonly HashSet<string> FixedYZJ = new HashSet<string>(StringComparer.Ordinal)
        {
            "钢筋单位重",
            "钢筋公称质量",
            "密度",
            "公路定额",
            "架桥机质量",
        };

        private sealed class Fn
        {
            /// <summary>
            /// The lower-case property names are kept as they are, since they serve as JSON member
            /// names when the type is serialized with Newtonsoft.Json default settings.
            /// </summary>
            public string name { get; set; }
            public string category { get; set; }
        }
    }
}
