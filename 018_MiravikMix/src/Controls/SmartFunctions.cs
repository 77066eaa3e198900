using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Miravik.Common;
using Miravik.Mix.Common;
using Miravik.Model.Enum;
using Excel = Microsoft.Office.Interop.Excel;

namespace Miravik.Mix.Controls
{
    /// <summary>
    /// 单元格文本编号：在选区（已用的可见单元格，逐行）每个单元格文本前加编号、删除编号、改编号。
    /// </summary>
    public class SmartFunctions
    {
        public static SmartFunctions Instance { get; } = new SmartFunctions();

        /// <summary>一次处理的单元格上限</summary>
        private const long MaxCellCount = 50000L;

        private SmartFunctions()
        {
        }

        /// <summary>
        /// 给选区各单元格文本前加编号。style 为 NumberEnum 的数值（字符串）；
        /// resetCondition：none（不重置）、empty（遇空单元格后从 resetStartNumber 重新编号）、
        /// contains（单元格文本含 resetText 时从 resetStartNumber 重新编号）、equals（文本等于 resetText 时重新编号）。
        /// cellForm 为 true 时以公式（="…"）写入。
        /// </summary>
        public bool AddTextNumberingAdvanced(int startNumber, string style, int interval, string prefix, string suffix,
            bool skipEmpty, string resetCondition, string resetText, int resetStartNumber, bool addSpaceAfterNumber,
            out string errorMsg, bool cellForm)
        {
            return Renumber(startNumber, style, interval, prefix, suffix, skipEmpty, resetCondition, resetText,
                resetStartNumber, addSpaceAfterNumber, out errorMsg, cellForm, false);
        }

        /// <summary>把选区各单元格已有的编号换成新的编号（参数同 AddTextNumberingAdvanced）。</summary>
        public bool ModifySerialnumberAdvanced(int startNumber, string style, int interval, string prefix, string suffix,
            bool skipEmpty, string resetCondition, string resetText, int resetStartNumber, bool addSpaceAfterNumber,
            out string errorMsg, bool cellForm)
        {
            return Renumber(startNumber, style, interval, prefix, suffix, skipEmpty, resetCondition, resetText,
                resetStartNumber, addSpaceAfterNumber, out errorMsg, cellForm, true);
        }

        /// <summary>删除选区各单元格文本开头的编号（可带前缀/后缀，如“第”“条”）。</summary>
        public bool DelSerialnumberAdvanced(string prefix, string suffix, out string errorMsg)
        {
            List<Excel.Range> cells = GetCells(out errorMsg);
            if (cells == null) return false;

            int changed = 0;
            foreach (Excel.Range cell in cells)
            {
                string text = CellText(cell);
                if (text.Length == 0) continue;
                string stripped = StripNumber(text, prefix, suffix);
                if (stripped == text) continue;
                cell.Value2 = stripped;
                changed++;
            }
            if (changed == 0)
            {
                errorMsg = "选区内没有找到可删除的编号。";
                return false;
            }
            return true;
        }

        private bool Renumber(int startNumber, string style, int interval, string prefix, string suffix,
            bool skipEmpty, string resetCondition, string resetText, int resetStartNumber, bool addSpaceAfterNumber,
            out string errorMsg, bool cellForm, bool replaceExisting)
        {
            NumberEnum numberStyle;
            int styleValue;
            if (!int.TryParse(style, out styleValue) || !System.Enum.IsDefined(typeof(NumberEnum), styleValue))
            {
                errorMsg = "未知的编号样式：" + style;
                return false;
            }
            numberStyle = (NumberEnum)styleValue;

            List<Excel.Range> cells = GetCells(out errorMsg);
            if (cells == null) return false;

            string condition = (resetCondition ?? "none").Trim().ToLowerInvariant();
            int number = startNumber;
            bool resetNext = false;
            foreach (Excel.Range cell in cells)
            {
                string text = CellText(cell);
                if (replaceExisting) text = StripNumber(StripNumber(text, prefix, suffix), "", "");

                bool empty = text.Trim().Length == 0;
                if (condition == "empty" && empty)
                {
                    resetNext = true;
                }
                if (empty && skipEmpty) continue;

                if (resetNext
                    || (condition == "contains" && !string.IsNullOrEmpty(resetText) && text.Contains(resetText))
                    || (condition == "equals" && !string.IsNullOrEmpty(resetText) && text.Trim() == resetText))
                {
                    if (!(condition == "empty" && empty)) resetNext = false;
                    number = resetStartNumber;
                }

                if (number <= 0)
                {
                    errorMsg = "编号必须大于 0。";
                    return false;
                }
                string label = NumberGenerate.FormatNumberText(number, numberStyle, prefix ?? "", suffix ?? "");
                string result = label + (addSpaceAfterNumber ? " " : "") + text;
                if (cellForm)
                    cell.Formula = "=\"" + result.Replace("\"", "\"\"") + "\"";
                else
                    cell.Value2 = result;
                number += interval;
            }
            return true;
        }

        private static List<Excel.Range> GetCells(out string errorMsg)
        {
            errorMsg = "";
            Excel.Application app = ExcelHelper.Application;
            if (app == null)
            {
                errorMsg = "未找到Excel应用程序";
                return null;
            }
            Excel.Range selection = app.Selection as Excel.Range;
            if (selection == null)
            {
                errorMsg = "请选择单元格范围。";
                return null;
            }
            Excel.Range target = ExcelCommon.UsedVisibleRange(selection, MaxCellCount);
            if (target == null)
            {
                errorMsg = "选区内没有可处理的已用可见单元格。";
                return null;
            }

            var cells = new List<Excel.Range>();
            foreach (Excel.Range area in target.Areas)
            {
                int rows = area.Rows.Count, cols = area.Columns.Count;
                for (int r = 1; r <= rows; r++)
                    for (int c = 1; c <= cols; c++)
                        cells.Add((Excel.Range)area.Cells[r, c]);
            }
            return cells;
        }

        private static string CellText(Excel.Range cell)
        {
            object value = cell.Value2;
            return value == null ? "" : Convert.ToString(value);
        }

        // 编号主体：数字、中文数字、带圈数字、罗马数字、字母（字母与罗马数字须带符号）
        private const string Bracketed = @"[\(（]\s*(?:\d+|[零〇一二三四五六七八九十百千万]+|[A-Za-z]{1,3})\s*[\)）]";
        private const string Digits = @"\d+[\.．、\)）](?!\d)";
        private const string Chinese = @"[零〇一二三四五六七八九十百千万]+[、\.．]";
        private const string Circled = @"[\u2460-\u2473\u3251-\u325F\u32B1-\u32BF]";
        private const string Letters = @"(?:[A-Za-z]{1,3}|[\u2160-\u217F]+)[\.．\)）、]";

        /// <summary>去掉开头的“前缀+编号+后缀”及其后一个空格；没有编号时原样返回。</summary>
        private static string StripNumber(string text, string prefix, string suffix)
        {
            if (string.IsNullOrEmpty(text)) return text ?? "";
            string pattern = @"^\s*" + Regex.Escape(prefix ?? "")
                + "(?:" + Bracketed + "|" + Chinese + "|" + Circled + "|" + Letters + "|" + Digits + ")"
                + Regex.Escape(suffix ?? "") + @" ?";
            Match m = Regex.Match(text, pattern);
            if (!m.Success || m.Length == 0) return text;
            return text.Substring(m.Length);
        }
    }
}
