/*
 * Builds a nested outline tree from scanned worksheet rows, keyed on a serial-number column, and
 * checks trees built that way. BuildTree first filters the rows and picks one numbering scheme for
 * the whole sheet. It then walks the rows in RowIndex order with a stack of open nodes: a
 * recognised serial opens a node under the nearest shallower open node, and any other row becomes
 * a detail row of the deepest open node. Row ranges are then widened to cover descendants, and
 * nodes that cover no row after their own are pruned. ValidateTree and NormalizeTreeRanges work on
 * finished trees, including ones callers have edited.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Miravik.Excel.Component
{
    /// <summary>自动分组配置</summary>
    public class AutoOutlineConfig
    {
        /// <summary>
        /// NormalizeRuleMode reads this value. "auto", its aliases and any unrecognised value, null
        /// included, let BuildTree pick the scheme from the data.
        /// </summary>
        public string RecognitionMode { get; set; }
        public string ApplyMode { get; set; }
        /// <summary>
        /// One-based position within CellTexts. BuildTree raises values below 1 to 1 and writes
        /// that back into this same object.
        /// </summary>
        public int BasisColumnIndex { get; set; }
        public int MaxTreeDepth { get; set; }
        /// <summary>
        /// When true, a row is dropped and counted as a header if its joined cells contain one of
        /// the header keywords, wherever the row sits in the sheet.
        /// </summary>
        public bool SkipHeader { get; set; }
        public bool SkipEmptyRows { get; set; }
        /// <summary>
        /// Hidden rows are skipped before the empty and header checks, so they are never counted as
        /// headers and never get fallback cells.
        /// </summary>
        public bool SkipHiddenRows { get; set; }
        public bool ApplyShading { get; set; }
        public bool ClearShadingOnClear { get; set; }
        public bool ExcludeLetterPrefixCodes { get; set; }
        public string ExcludePrefixText { get; set; }

        /// <summary>
        /// BuildTree uses these settings when it receives a null config: automatic scheme, serials
        /// in the first column, and header, empty and hidden rows skipped.
        /// </summary>
        public static AutoOutlineConfig Default()
        {
            return new AutoOutlineConfig
            {
                RecognitionMode = "auto",
                ApplyMode = "rebuild",
                BasisColumnIndex = 1,
                MaxTreeDepth = 6,
                SkipHeader = true,
                SkipEmptyRows = true,
                SkipHiddenRows = true,
                ApplyShading = true,
                ClearShadingOnClear = false,
                ExcludeLetterPrefixCodes = true,
                ExcludePrefixText = string.Empty
            };
        }
    }

    /// <summary>单行扫描数据</summary>
    public class AutoOutlineRowData
    {
        /// <summary>
        /// Sheet row number. BuildTree sorts by it and copies it into node ranges, and ValidateTree
        /// rejects ranges that start at zero or below.
        /// </summary>
        public int RowIndex { get; set; }
        /// <summary>
        /// SerialText, CodeText and ContentText become the cells when CellTexts is null or empty.
        /// ContentText and CodeText also serve as fallbacks for the title.
        /// </summary>
        public string SerialText { get; set; }
        public string CodeText { get; set; }
        public string ContentText { get; set; }
        /// <summary>
        /// Zero-based cell texts. The basis column is read from here, and the cell just right of it
        /// becomes the node's CodeText.
        /// </summary>
        public List<string> CellTexts { get; set; }
        public bool IsHidden { get; set; }

        public AutoOutlineRowData()
        {
            CellTexts = new List<string>();
        }
    }

    /// <summary>分组树节点</summary>
    public class AutoOutlineTreeNode
    {
        public string Id { get; set; }
        public int RowStart { get; set; }
        /// <summary>
        /// Inclusive last row covered. Detail rows and the ranges of descendants grow it.
        /// </summary>
        public int RowEnd { get; set; }
        /// <summary>
        /// Nesting rank taken from the serial. BuildTree only makes a child's Level greater than
        /// its parent's, so gaps such as level 1 then level 3 can occur.
        /// </summary>
        public int Level { get; set; }
        public string Title { get; set; }
        public string SerialText { get; set; }
        public string CodeText { get; set; }
        public double Confidence { get; set; }
        public string Source { get; set; }
        /// <summary>
        /// Counts only rows attached directly to this node, not rows under its children.
        /// </summary>
        public int DetailRowCount { get; set; }
        public bool IsManualDetail { get; set; }
        public List<AutoOutlineTreeNode> Children { get; set; }

        public AutoOutlineTreeNode()
        {
            Children = new List<AutoOutlineTreeNode>();
        }
    }

    /// <summary>构建分组树结果</summary>
    public class AutoOutlineBuildResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public List<AutoOutlineTreeNode> Nodes { get; set; }
        /// <summary>
        /// Number of non-null input rows before any of them are skipped.
        /// </summary>
        public int RowCount { get; set; }
        public int HeaderRowCount { get; set; }
        /// <summary>
        /// Rows attached to an open node. Rows before the first recognised serial are counted
        /// neither here nor in any node.
        /// </summary>
        public int DetailRowCount { get; set; }
        public int LowConfidenceCount { get; set; }

        public AutoOutlineBuildResult()
        {
            Nodes = new List<AutoOutlineTreeNode>();
        }
    }

    /// <summary>
    /// Result of ValidateTree: the first failure found, or success.
    /// </summary>
    public class AutoOutlineValidationResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }

        public static AutoOutlineValidationResult Ok()
        {
            return new AutoOutlineValidationResult { Success = true, Message = "校验通过" };
        }

        public static AutoOutlineValidationResult Fail(string message)
        {
            return new AutoOutlineValidationResult { Success = false, Message = message };
        }
    }

    /// <summary>编号规则引擎</summary>
    public static class AutoOutlineRuleEngine
    {
        /// <summary>
        /// Canonical mode names. ResolveActiveMode turns auto into one of the other four before any
        /// row is parsed.
        /// </summary>
        private const string ModeAuto = "auto";
        private const string ModeChinese = "chinese";
        private const string ModeDotted = "dotted";
        private const string ModeHyphen = "hyphen";
        private const string ModeNumericLength = "numericLength";

        /// <summary>
        /// A serial starting with an ASCII letter is ignored entirely.
        /// </summary>
        private static readonly Regex LeadingLetterRegex = new Regex(@"^[A-Za-z]", RegexOptions.Compiled);
        /// <summary>
        /// Allows at most twelve digits, which keeps NumericLengthLevel at level 4 or below.
        /// </summary>
        private static readonly Regex PlainNumberRegex = new Regex(@"^\d{1,12}$", RegexOptions.Compiled);
        private static readonly Regex DottedRegex = new Regex(@"^\d+(\.\d+)+$", RegexOptions.Compiled);
        /// <summary>
        /// The first segment is digits and later segments are letters or digits, e.g. "3-A-2".
        /// </summary>
        private static readonly Regex HyphenRegex = new Regex(@"^\d+(-[A-Za-z0-9]+)+$", RegexOptions.Compiled);
        private static readonly Regex ChineseTopRegex = new Regex(@"^[一二三四五六七八九十百]+[、\.．]?$", RegexOptions.Compiled);
        private static readonly Regex ChineseParenRegex = new Regex(@"^[\(（][一二三四五六七八九十百]+[\)）]$", RegexOptions.Compiled);
        /// <summary>
        /// Matched after NormalizeSerialText has turned full-width brackets into ASCII ones.
        /// </summary>
        private static readonly Regex NumberParenRegex = new Regex(@"^[\(（]\d+[\)）]$", RegexOptions.Compiled);

        public static int? DetectOutlineLevel(string serialNo)
        {
            return DetectOutlineLevel(serialNo, ModeAuto);
        }

        /// <summary>
        /// The text is normalized and screened first, so null, blank, letter-led or keyword-bearing
        /// input yields null in every mode. Auto tries the patterns in a fixed order: "1.2.3" gives
        /// 3, "1-A" gives 2, "1234" gives 2 by length, and "(1)" gives 4. Unknown modes fall back
        /// to auto through NormalizeRuleMode.
        /// </summary>
        public static int? DetectOutlineLevel(string serialNo, string ruleMode)
        {
            var normalized = NormalizeSerialText(serialNo);
            if (ShouldIgnoreSerial(normalized))
                return null;

            var mode = NormalizeRuleMode(ruleMode);
            if (mode == ModeAuto)
            {
                if (ChineseTopRegex.IsMatch(normalized)) return 1;
                if (ChineseParenRegex.IsMatch(normalized)) return 2;
                if (DottedRegex.IsMatch(normalized)) return normalized.Split('.').Length;
                if (HyphenRegex.IsMatch(normalized)) return normalized.Split('-').Length;
                if (PlainNumberRegex.IsMatch(normalized)) return NumericLengthLevel(normalized);
                if (NumberParenRegex.IsMatch(normalized)) return 4;
                return null;
            }

            // In this scheme bare numbers sit at fixed level 3 under the two Chinese levels, and
            // parenthesised numbers at level 4. Dotted and hyphen serials give null.
            if (mode == ModeChinese)
            {
                if (ChineseTopRegex.IsMatch(normalized)) return 1;
                if (ChineseParenRegex.IsMatch(normalized)) return 2;
                if (PlainNumberRegex.IsMatch(normalized)) return 3;
                if (NumberParenRegex.IsMatch(normalized)) return 4;
                return null;
            }

            if (mode == ModeDotted)
            {
                // A bare number is level 1 and each extra dotted segment adds one, so "2.1" gives
                // level 2.
                if (PlainNumberRegex.IsMatch(normalized)) return 1;
                if (DottedRegex.IsMatch(normalized)) return normalized.Split('.').Length;
                return null;
            }

            if (mode == ModeHyphen)
            {
                if (PlainNumberRegex.IsMatch(normalized)) return 1;
                if (HyphenRegex.IsMatch(normalized)) return normalized.Split('-').Length;
                return null;
            }

            // Only bare numbers qualify. ParseBasisMarker replaces this length-based level with
            // the prefix-based one.
            if (mode == ModeNumericLength)
            {
                if (!PlainNumberRegex.IsMatch(normalized))
                    return null;

                return NumericLengthLevel(normalized);
            }

            return null;
        }

        /// <summary>
        /// Null rows and a null config are both accepted. Input rows may be changed, because
        /// EnsureCellTexts fills their cells.
        /// </summary>
        public static AutoOutlineBuildResult BuildTree(IEnumerable<AutoOutlineRowData> rows, AutoOutlineConfig config)
        {
            var cfg = config ?? AutoOutlineConfig.Default();
            cfg.BasisColumnIndex = Math.Max(1, cfg.BasisColumnIndex);

            var result = new AutoOutlineBuildResult();
            // Null rows are dropped, and OrderBy is stable, so rows with equal RowIndex keep their
            // input order.
            var ordered = (rows ?? Enumerable.Empty<AutoOutlineRowData>())
                .Where(r => r != null)
                .OrderBy(r => r.RowIndex)
                .ToList();
            result.RowCount = ordered.Count;

            var usable = new List<AutoOutlineRowData>();
            foreach (var row in ordered)
            {
                if (cfg.SkipHiddenRows && row.IsHidden) continue;
                EnsureCellTexts(row);
                // Runs after EnsureCellTexts, so a row with no cell list is judged by its three
                // text fields.
                if (cfg.SkipEmptyRows && IsEmptyRow(row)) continue;
                if (cfg.SkipHeader && IsHeaderRow(row))
                {
                    result.HeaderRowCount++;
                    continue;
                }
                usable.Add(row);
            }

            // Converts the one-based setting to the zero-based index used by GetCell.
            int basisIndex = cfg.BasisColumnIndex - 1;
            // The scheme is chosen once from all usable rows. For example, one dotted serial
            // anywhere makes every hyphen serial in the sheet a detail row.
            string activeMode = ResolveActiveMode(usable, basisIndex, cfg.RecognitionMode);
            int nodeIndex = 0;
            var stack = new List<AutoOutlineTreeNode>();
            foreach (var row in usable)
            {
                // The stack is passed so that numeric-length mode can find the parent whose serial
                // is a prefix of this one.
                var marker = ParseBasisMarker(row, basisIndex, activeMode, stack);
                if (marker == null)
                {
                    // Unrecognised rows that come before the first node are discarded.
                    if (stack.Count > 0)
                    {
                        result.DetailRowCount++;
                        AddDetailRow(stack, row.RowIndex);
                    }
                    continue;
                }

                var node = CreateNode(row, marker, ++nodeIndex);
                // Pops open nodes at the same or a deeper level. With stack levels [1,2,3] and a
                // new level-2 node, 3 and 2 are popped and the node goes under the level-1 node.
                while (stack.Count > 0 && stack[stack.Count - 1].Level >= node.Level)
                    stack.RemoveAt(stack.Count - 1);

                if (stack.Count == 0)
                    result.Nodes.Add(node);
                else
                    stack[stack.Count - 1].Children.Add(node);

                stack.Add(node);
            }

            // This must run before pruning, because pruning judges each node by its widened
            // RowEnd.
            foreach (var node in result.Nodes)
                RecalculateRowEnd(node);

            result.Nodes = PruneNodesWithoutGroupedRows(result.Nodes);

            // Success only means that at least one node survived pruning.
            result.Success = result.Nodes.Count > 0;
            result.Message = result.Success ? "分组树生成成功" : "未识别到可分组结构";
            return result;
        }

        public static AutoOutlineValidationResult ValidateTree(IEnumerable<AutoOutlineTreeNode> nodes, int maxTreeDepth)
        {
            // Null or empty input fails at once with the empty-tree message.
            var roots = (nodes ?? Enumerable.Empty<AutoOutlineTreeNode>()).ToList();
            if (roots.Count == 0)
                return AutoOutlineValidationResult.Fail("分组树为空");

            // A limit below 1 is treated as 1, so only root nodes would pass.
            int maxDepth = Math.Max(1, maxTreeDepth);
            foreach (var node in roots)
            {
                var check = ValidateNode(node, 1, maxDepth);
                if (!check.Success)
                    return check;
            }

            // The roots are checked for overlap only after every subtree has passed.
            return ValidateSiblingOrder(roots);
        }

        /// <summary>
        /// Recomputes each RowEnd from its children for trees changed by callers. Ends only grow: a
        /// range stays as long as before even after children are removed.
        /// </summary>
        public static void NormalizeTreeRanges(IEnumerable<AutoOutlineTreeNode> nodes)
        {
            foreach (var node in nodes ?? Enumerable.Empty<AutoOutlineTreeNode>())
                RecalculateRowEnd(node);
        }

        private class SerialMarker
        {
            public int ColumnIndex { get; set; }
            public string Text { get; set; }
            public string NormalizedText { get; set; }
            public int Level { get; set; }
            public double Confidence { get; set; }
            public string Source { get; set; }
        }

        /// <summary>
        /// Returns null when the basis cell is blank, is ignored, or fits no pattern of the active
        /// mode. BuildTree then treats the row as a detail row.
        /// </summary>
        private static SerialMarker ParseBasisMarker(
            AutoOutlineRowData row, int basisColumnIndex, string activeMode, IList<AutoOutlineTreeNode> stack)
        {
            var text = Clean(GetCell(row, basisColumnIndex));
            var normalized = NormalizeSerialText(text);
            if (ShouldIgnoreSerial(normalized))
                return null;

            var level = DetectOutlineLevel(normalized, activeMode);
            if (!level.HasValue)
                return null;

            // In numeric-length mode the level comes from prefix matching against open nodes, not
            // from the serial's length.
            if (activeMode == ModeNumericLength && PlainNumberRegex.IsMatch(normalized))
                level = ResolveNumericPrefixLevel(normalized, stack);

            // Every marker gets the same fixed confidence of 0.95.
            return new SerialMarker
            {
                ColumnIndex = basisColumnIndex,
                Text = text,
                NormalizedText = normalized,
                Level = Math.Max(1, level.Value),
                Confidence = 0.95,
                Source = activeMode
            };
        }

        /// <summary>
        /// Picks the open node whose serial is the longest strict prefix of this serial. With open
        /// "01" at level 1 and "0102" at level 2, "010203" gives 3, "0104" gives 2 and "0201" gives
        /// 1.
        /// </summary>
        private static int ResolveNumericPrefixLevel(string normalized, IList<AutoOutlineTreeNode> stack)
        {
            AutoOutlineTreeNode parent = null;
            foreach (var item in stack ?? new List<AutoOutlineTreeNode>())
            {
                var parentNormalized = NormalizeSerialText(item.SerialText);
                if (parentNormalized.Length <= 0)
                    continue;
                if (normalized.Length <= parentNormalized.Length)
                    continue;
                if (normalized.StartsWith(parentNormalized, StringComparison.Ordinal))
                {
                    // The longer prefix wins, so the deepest matching ancestor becomes the parent.
                    if (parent == null || parentNormalized.Length > NormalizeSerialText(parent.SerialText).Length)
                        parent = item;
                }
            }

            if (parent != null)
                return parent.Level + 1;

            return 1;
        }

        /// <summary>
        /// In auto mode the first matching family in this order wins: Chinese or parenthesised,
        /// then dotted, then hyphen. Numeric length is the fallback, also for a sheet with no
        /// usable serials.
        /// </summary>
        private static string ResolveActiveMode(
            IList<AutoOutlineRowData> rows, int basisColumnIndex, string requestedMode)
        {
            var mode = NormalizeRuleMode(requestedMode);
            if (mode != ModeAuto)
                return mode;

            var serials = (rows ?? new List<AutoOutlineRowData>())
                .Select(r => NormalizeSerialText(GetCell(r, basisColumnIndex)))
                .Where(s => !ShouldIgnoreSerial(s))
                .ToList();

            if (serials.Any(s => ChineseTopRegex.IsMatch(s) || ChineseParenRegex.IsMatch(s) || NumberParenRegex.IsMatch(s)))
                return ModeChinese;
            if (serials.Any(s => DottedRegex.IsMatch(s)))
                return ModeDotted;
            if (serials.Any(s => HyphenRegex.IsMatch(s)))
                return ModeHyphen;
            return ModeNumericLength;
        }

        /// <summary>
        /// Comparison is case-insensitive after trimming. The legacy aliases map to the canonical
        /// names, and anything else, including null, maps to auto.
        /// </summary>
        private static string NormalizeRuleMode(string ruleMode)
        {
            var value = Clean(ruleMode);
            if (value.Equals("singleSerial", StringComparison.OrdinalIgnoreCase)
                || value.Equals("serial", StringComparison.OrdinalIgnoreCase)
                || value.Equals("multiSerial", StringComparison.OrdinalIgnoreCase))
                return ModeAuto;
            if (value.Equals(ModeChinese, StringComparison.OrdinalIgnoreCase)) return ModeChinese;
            if (value.Equals(ModeDotted, StringComparison.OrdinalIgnoreCase)) return ModeDotted;
            if (value.Equals(ModeHyphen, StringComparison.OrdinalIgnoreCase)
                || value.Equals("hyphenNumber", StringComparison.OrdinalIgnoreCase)) return ModeHyphen;
            if (value.Equals(ModeNumericLength, StringComparison.OrdinalIgnoreCase)
                || value.Equals("numericPrefix", StringComparison.OrdinalIgnoreCase)) return ModeNumericLength;
            return ModeAuto;
        }

        /// <summary>
        /// Expects text already normalized. Blank text, letter-led serials and text containing any
        /// of the three summary or remark keywords are never treated as serials.
        /// </summary>
        private static bool ShouldIgnoreSerial(string normalized)
        {
            if (string.IsNullOrWhiteSpace(normalized))
                return true;
            if (LeadingLetterRegex.IsMatch(normalized))
                return true;
            return normalized.IndexOf("备注", StringComparison.OrdinalIgnoreCase) >= 0
                || normalized.IndexOf("合计", StringComparison.OrdinalIgnoreCase) >= 0
                || normalized.IndexOf("小计", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Length bands of three: 1–3 digits give level 1, 4–6 give 2, 7–9 give 3. Ten digits give
        /// 3 + (10 − 9 + 2) / 3 = 4, and twelve digits also give 4.
        /// </summary>
        private static int NumericLengthLevel(string normalized)
        {
            if (normalized.Length <= 3) return 1;
            if (normalized.Length <= 6) return 2;
            if (normalized.Length <= 9) return 3;
            return Math.Min(6, 3 + ((normalized.Length - 9 + 2) / 3));
        }

        /// <summary>
        /// Checks the node's own range first, then its depth, then each child in list order, and
        /// returns the first failure.
        /// </summary>
        private static AutoOutlineValidationResult ValidateNode(AutoOutlineTreeNode node, int depth, int maxDepth)
        {
            if (node == null)
                return AutoOutlineValidationResult.Fail("分组树包含空节点");
            if (node.RowStart <= 0 || node.RowEnd < node.RowStart)
                return AutoOutlineValidationResult.Fail($"节点“{node.Title}”行号无效");
            if (depth > maxDepth)
                return AutoOutlineValidationResult.Fail($"节点“{node.Title}”超过最大层级");

            var children = node.Children ?? new List<AutoOutlineTreeNode>();
            foreach (var child in children)
            {
                // A child must start strictly after its parent's first row and must not end past
                // the parent's last row.
                if (child.RowStart <= node.RowStart || child.RowEnd > node.RowEnd)
                    return AutoOutlineValidationResult.Fail($"节点“{child.Title}”不在父节点“{node.Title}”范围内");
                var childCheck = ValidateNode(child, depth + 1, maxDepth);
                if (!childCheck.Success)
                    return childCheck;
            }

            return ValidateSiblingOrder(children);
        }

        /// <summary>
        /// After sorting by RowStart, each sibling must start after the previous one ends. [3..7]
        /// then [7..9] fails, while [3..7] then [8..9] passes.
        /// </summary>
        private static AutoOutlineValidationResult ValidateSiblingOrder(IList<AutoOutlineTreeNode> siblings)
        {
            var ordered = (siblings ?? new List<AutoOutlineTreeNode>()).OrderBy(n => n.RowStart).ToList();
            for (int i = 1; i < ordered.Count; i++)
            {
                if (ordered[i].RowStart <= ordered[i - 1].RowStart || ordered[i].RowStart <= ordered[i - 1].RowEnd)
                    return AutoOutlineValidationResult.Fail($"节点“{ordered[i - 1].Title}”与“{ordered[i].Title}”行号重叠");
            }
            return AutoOutlineValidationResult.Ok();
        }

        /// <summary>
        /// The caller makes sure the stack is not empty. The row goes to the deepest open node, and
        /// RowEnd only grows.
        /// </summary>
        private static void AddDetailRow(List<AutoOutlineTreeNode> stack, int rowIndex)
        {
            var parent = stack[stack.Count - 1];
            parent.DetailRowCount++;
            parent.RowEnd = Math.Max(parent.RowEnd, rowIndex);
        }

        /// <summary>
        /// Ids follow creation order, so nodes pruned later leave gaps in the numbering. CodeText
        /// is the raw cell next to the basis column and is not trimmed.
        /// </summary>
        private static AutoOutlineTreeNode CreateNode(
            AutoOutlineRowData row, SerialMarker marker, int nodeIndex)
        {
            return new AutoOutlineTreeNode
            {
                Id = $"node-{nodeIndex}",
                RowStart = row.RowIndex,
                RowEnd = row.RowIndex,
                Level = Math.Max(1, marker.Level),
                Title = BuildTitle(row, marker),
                SerialText = marker.Text,
                CodeText = GetCell(row, marker.ColumnIndex + 1),
                Confidence = marker.Confidence,
                Source = marker.Source
            };
        }

        /// <summary>
        /// Fallback order: first non-blank cell right of the basis column, then ContentText, then
        /// CodeText, skipping either one when it equals the serial, and finally the serial itself.
        /// </summary>
        private static string BuildTitle(AutoOutlineRowData row, SerialMarker marker)
        {
            var title = GetFirstNonEmptyAfter(row, marker.ColumnIndex);
            if (!string.IsNullOrWhiteSpace(title))
                return title;
            title = Clean(row.ContentText);
            if (!string.IsNullOrWhiteSpace(title) && !string.Equals(title, marker.Text, StringComparison.OrdinalIgnoreCase))
                return title;
            title = Clean(row.CodeText);
            if (!string.IsNullOrWhiteSpace(title) && !string.Equals(title, marker.Text, StringComparison.OrdinalIgnoreCase))
                return title;
            return marker.Text;
        }

        /// <summary>移除没有分到明细行的纯标题节点，避免写入无后续内容的空分组</summary>
        private static List<AutoOutlineTreeNode> PruneNodesWithoutGroupedRows(IEnumerable<AutoOutlineTreeNode> nodes)
        {
            // The parent's range is not shrunk. A header at row 5 whose only child header at row 6
            // has no details keeps RowEnd 6, while the child is removed.
            var result = new List<AutoOutlineTreeNode>();
            foreach (var node in nodes ?? Enumerable.Empty<AutoOutlineTreeNode>())
            {
                // This end already includes descendants, because RecalculateRowEnd ran before
                // pruning.
                int originalEnd = node.RowEnd;
                node.Children = PruneNodesWithoutGroupedRows(node.Children);
                node.RowEnd = Math.Max(node.RowEnd, originalEnd);

                // A node whose range ends on its own row has no detail row and no later
                // descendant, so it is dropped with its whole subtree.
                if (originalEnd <= node.RowStart)
                    continue;

                result.Add(node);
            }
            return result;
        }

        /// <summary>
        /// Post-order walk: each end is the largest of its own RowStart, its RowEnd and its
        /// children's ends.
        /// </summary>
        private static int RecalculateRowEnd(AutoOutlineTreeNode node)
        {
            int end = Math.Max(node.RowEnd, node.RowStart);
            foreach (var child in node.Children ?? new List<AutoOutlineTreeNode>())
                end = Math.Max(end, RecalculateRowEnd(child));
            node.RowEnd = end;
            return end;
        }

        private static bool IsHeaderRow(AutoOutlineRowData row)
        {
            // Cells are trimmed, joined and stripped of ASCII spaces, so the keywords also match
            // when split across cells or spaced out.
            var joined = string.Join("", (row.CellTexts ?? new List<string>()).Select(Clean).ToArray())
                .Replace(" ", string.Empty);
            return joined.Contains("序号") || joined.Contains("分项编号")
                || joined.Contains("子目编码") || joined.Contains("清单子目")
                || joined.Contains("工程数量");
        }

        private static bool IsEmptyRow(AutoOutlineRowData row)
        {
            foreach (var text in row.CellTexts ?? new List<string>())
                if (!string.IsNullOrWhiteSpace(Clean(text)))
                    return false;
            return true;
        }

        /// <summary>
        /// Writes into the caller's row object, so after BuildTree every usable row has at least
        /// the three fallback cells.
        /// </summary>
        private static void EnsureCellTexts(AutoOutlineRowData row)
        {
            if (row.CellTexts != null && row.CellTexts.Count > 0)
                return;
            row.CellTexts = new List<string> { row.SerialText, row.CodeText, row.ContentText };
        }

        private static string GetFirstNonEmptyAfter(AutoOutlineRowData row, int columnIndex)
        {
            var cells = row.CellTexts ?? new List<string>();
            for (int i = columnIndex + 1; i < cells.Count; i++)
            {
                var text = Clean(cells[i]);
                if (!string.IsNullOrWhiteSpace(text))
                    return text;
            }
            return string.Empty;
        }

        private static string GetCell(AutoOutlineRowData row, int columnIndex)
        {
            // Returns an empty string for a null row, missing cells or an out-of-range index. A
            // null cell comes back as null.
            if (row == null || row.CellTexts == null || columnIndex < 0 || columnIndex >= row.CellTexts.Count)
                return string.Empty;
            return row.CellTexts[columnIndex];
        }

        private static string NormalizeSerialText(string value)
        {
            // Removes ASCII and ideographic spaces, maps the full-width dot and the ideographic
            // full stop to ".", and maps full-width brackets to ASCII, so "1。2" becomes the dotted
            // "1.2".
            return Clean(value)
                .Replace(" ", string.Empty)
                .Replace("\u3000", string.Empty)
                .Replace("．", ".")
                .Replace("。", ".")
                .Replace("（", "(")
                .Replace("）", ")");
        }

        private static string Clean(string value)
        {
            // Null becomes an empty string, so callers can compare and match without null checks.
            return (value ?? string.Empty).Trim();
        }
    }
}
