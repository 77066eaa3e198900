/*
 * Infers a heading level for each numbering pattern found in a document and resolves the level of
 * single numbered paragraphs. InferLevelMap runs a fixed chain. First it records where each
 * pattern first appears. Then it groups patterns into families ordered by first appearance and
 * ranks them inside each family. Finally it numbers the families one after another, pinning a
 * family to the outline level of paragraphs that keep a Word outline level when they agree.
 * ResolveHeadingLevel looks back at earlier numbered paragraphs and falls back to that map. The
 * class keeps no state, and every call works only on its arguments.
 */
using System;
using System.Collections.Generic;
using Miravik.Word.Typesetting.AutoFormat.Common;
using Miravik.Word.Typesetting.AutoFormat.Models;

namespace Miravik.Word.Typesetting.AutoFormat.Detection
{
    public static class DocumentLevelMapInferrer
    {
        /// <summary>
        /// Caps only the starting level of a family without an anchor; depth offsets can still push
        /// a level past it, e.g. a start of 4 plus offset 1 gives 5.
        /// </summary>
        public const int MaxLevel = 4;
        /// <summary>
        /// Ids of the form arabic_nested_N carry their depth N after this prefix; IsArabicNested
        /// parses it.
        /// </summary>
        public const string ArabicNestedPrefix = "arabic_nested_";

        /// <summary>
        /// Returns a map from pattern id to level, keyed case-insensitively; anchors let the
        /// document's own outline levels decide where a family starts.
        /// </summary>
        public static Dictionary<string, int> InferLevelMap(List<ParagraphAnalysis> paragraphs)
        {
            List<string> ordered = BuildOrderedPatternIds(CollectFirstAppearanceIndex(paragraphs));
            var anchors = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var ambiguous = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (paragraphs != null)
            {
                foreach (ParagraphAnalysis p in paragraphs)
                {
                    // Only participating paragraphs that keep a Word outline level (1 to 9) and
                    // carry a pattern can anchor a family.
                    if (!CanParticipate(p) || !HasOriginalOutline(p) || string.IsNullOrEmpty(p.DetectedNumberPattern)) continue;
                    string family = GetFamily(p.DetectedNumberPattern);
                    if (ambiguous.Contains(family)) continue;
                    // The anchor is the level the family's top rank would have: an arabic_nested_2
                    // paragraph at outline level 3 has offset 1, so the arabic_nested family is
                    // anchored at 2.
                    int anchor = p.OriginalOutlineLevel - GetDepthOffset(p.DetectedNumberPattern, ordered);
                    int existing;
                    // Two paragraphs implying different anchors make the family ambiguous; it is
                    // removed and skipped for the rest of the loop, so it falls back to sequential
                    // numbering.
                    if (anchors.TryGetValue(family, out existing) && existing != anchor)
                    {
                        anchors.Remove(family);
                        ambiguous.Add(family);
                    }
                    else anchors[family] = anchor;
                }
            }

            Dictionary<string, int> result = AssignLevelsSequentially(ordered, anchors);
            AutoFormatDiagnostics.LogInferredLevelMap(result, ordered);
            return result;
        }

        /// <summary>
        /// Maps each pattern id to the index of the first participating paragraph carrying it;
        /// later occurrences and ids differing only in case are ignored, and null input yields an
        /// empty map.
        /// </summary>
        public static Dictionary<string, int> CollectFirstAppearanceIndex(List<ParagraphAnalysis> paragraphs)
        {
            var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            if (paragraphs == null) return map;

            for (int i = 0; i < paragraphs.Count; i++)
            {
                ParagraphAnalysis paragraph = paragraphs[i];
                if (!CanParticipate(paragraph) || string.IsNullOrEmpty(paragraph.DetectedNumberPattern)) continue;
                if (!map.ContainsKey(paragraph.DetectedNumberPattern))
                {
                    map[paragraph.DetectedNumberPattern] = i;
                    AutoFormatDiagnostics.LogPatternFirstSight(paragraph.DetectedNumberPattern, i, paragraph);
                }
            }

            return map;
        }

        /// <summary>
        /// Orders families by their earliest first-appearance index and, inside each family, orders
        /// ids by semantic rank, so the members of a family stay adjacent in the result.
        /// </summary>
        public static List<string> BuildOrderedPatternIds(Dictionary<string, int> firstAppearance)
        {
            var result = new List<string>();
            if (firstAppearance == null) return result;

            var familyFirst = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, int> kv in firstAppearance)
            {
                string family = GetFamily(kv.Key);
                int min;
                // A family's position is the smallest index among its members, e.g. chapter_章
                // first at 3 and chapter_部 first at 7 place the chapter family at 3.
                if (!familyFirst.TryGetValue(family, out min) || kv.Value < min) familyFirst[family] = kv.Value;
            }

            var families = new List<KeyValuePair<string, int>>(familyFirst);
            families.Sort((a, b) => a.Value.CompareTo(b.Value));
            foreach (KeyValuePair<string, int> family in families)
            {
                var ids = new List<string>();
                foreach (KeyValuePair<string, int> kv in firstAppearance)
                    if (string.Equals(GetFamily(kv.Key), family.Key, StringComparison.OrdinalIgnoreCase)) ids.Add(kv.Key);
                // Rank, not appearance, orders ids inside a family, so chapter_部 precedes
                // chapter_章 even when chapter_章 appears first.
                ids.Sort((a, b) => GetSemanticRank(a).CompareTo(GetSemanticRank(b)));
                result.AddRange(ids);
            }
            return result;
        }

        /// <summary>
        /// Without anchors every family starts one level below the deepest level of the family
        /// before it.
        /// </summary>
        public static Dictionary<string, int> AssignLevelsSequentially(List<string> orderedPatternIds)
        {
            return AssignLevelsSequentially(orderedPatternIds, null);
        }

        /// <summary>
        /// Each family's start comes from its anchor or from the level after the previous family's
        /// deepest level, capped at MaxLevel; each id then adds its depth offset, floored at 1.
        /// Without anchors, chinese_ideographic, chinese_parenthesized, arabic_nested_1,
        /// arabic_nested_2 get 1 and 2, then start min(3, 4) = 3, giving 3 and 4.
        /// </summary>
        private static Dictionary<string, int> AssignLevelsSequentially(List<string> ordered, Dictionary<string, int> anchors)
        {
            var result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            if (ordered == null) return result;
            int next = 1, start = 1, top = 0;
            string prevFamily = null;
            foreach (string pattern in ordered)
            {
                // Empty ids and repeats are skipped, so the first entry for an id keeps its level.
                if (string.IsNullOrEmpty(pattern) || result.ContainsKey(pattern)) continue;
                string family = GetFamily(pattern);
                // The start is recomputed only when the family changes, which happens once per
                // family because BuildOrderedPatternIds keeps members adjacent.
                if (!string.Equals(family, prevFamily, StringComparison.OrdinalIgnoreCase))
                {
                    if (anchors == null || !anchors.TryGetValue(family, out start)) start = Math.Min(next, MaxLevel);
                    top = 0;
                    prevFamily = family;
                }
                int level = Math.Max(1, start + GetDepthOffset(pattern, ordered));
                result[pattern] = level;
                top = Math.Max(top, level);
                // next follows the deepest level reached in the current family, not the last one
                // assigned, so a shallower later id cannot pull the next family up.
                next = top + 1;
            }
            return result;
        }

        /// <summary>
        /// Returns the paragraph's own kept outline level, otherwise a level derived from the
        /// nearest earlier numbered paragraph, otherwise the map or detected level; a null list or
        /// out-of-range index gives 1.
        /// </summary>
        public static int ResolveHeadingLevel(List<ParagraphAnalysis> paragraphs, int index, Dictionary<string, int> defaultMap)
        {
            if (paragraphs == null || index < 0 || index >= paragraphs.Count) return 1;
            ParagraphAnalysis p = paragraphs[index];
            if (HasOriginalOutline(p)) return p.OriginalOutlineLevel;
            int fallback = GetDefaultLevel(p, defaultMap);
            if (!CanParticipate(p) || string.IsNullOrEmpty(p.DetectedNumberPattern)) return fallback;

            bool immediate = true;
            // Looks back at most 128 paragraphs; immediate stays true only while no body text or
            // unnumbered paragraph lies in between, and the two adjacency rules below need it.
            for (int i = index - 1; i >= Math.Max(0, index - 128); i--)
            {
                ParagraphAnalysis previous = paragraphs[i];
                if (previous == null || previous.IsEmpty) continue;
                if (!CanParticipate(previous))
                {
                    // A non-participating paragraph that is neither body text nor a body list ends
                    // the search; body text and lists are passed over.
                    if (previous.Role != ParagraphRole.BodyText && previous.Role != ParagraphRole.BodyList) break;
                    immediate = false;
                    continue;
                }
                if (string.IsNullOrEmpty(previous.DetectedNumberPattern))
                {
                    // An unnumbered paragraph with its own outline level acts as a boundary and
                    // ends the search.
                    if (HasOriginalOutline(previous)) break;
                    immediate = false;
                    continue;
                }

                int previousLevel = GetKnownLevel(previous, defaultMap);
                // Two different single-number arabic styles that continue the count are siblings
                // and share the level, e.g. previous arabic_trailing with parts [3] and current
                // arabic_nested_1 with [4].
                if (immediate && IsSingleArabicStyle(previous.DetectedNumberPattern) && IsSingleArabicStyle(p.DetectedNumberPattern) &&
                    !string.Equals(previous.DetectedNumberPattern, p.DetectedNumberPattern, StringComparison.OrdinalIgnoreCase) &&
                    HasSameNumberParent(previous, p) && LastNumber(p) == LastNumber(previous) + 1) return previousLevel;
                // An arabic_parenthesized item numbered 1 directly after a single arabic number
                // opens a level one deeper.
                if (immediate && p.DetectedNumberPattern == "arabic_parenthesized" && LastNumber(p) == 1 && IsSingleArabicStyle(previous.DetectedNumberPattern)) return previousLevel + 1;
                // Apart from the two adjacency cases, only a previous paragraph of the same family
                // can set the level; any other family ends the search.
                if (!string.Equals(GetFamily(previous.DetectedNumberPattern), GetFamily(p.DetectedNumberPattern), StringComparison.OrdinalIgnoreCase)) break;

                int depth, previousDepth;
                // Nested arabic numbers move by the depth difference, e.g. previous
                // arabic_nested_2 at level 3 and current arabic_nested_3 give 4.
                if (IsArabicNested(p.DetectedNumberPattern, out depth) && IsArabicNested(previous.DetectedNumberPattern, out previousDepth))
                {
                    if (!SharesArabicContext(previous, p)) break;
                    return Math.Max(1, previousLevel + depth - previousDepth);
                }
                // Chapter and chinese patterns shift by the difference of their mapped levels; if
                // either pattern is missing from the map the search ends.
                if (p.DetectedNumberPattern.StartsWith("chapter_", StringComparison.OrdinalIgnoreCase) || GetFamily(p.DetectedNumberPattern) == "chinese")
                {
                    int previousAnchor, currentAnchor;
                    if (defaultMap == null || !defaultMap.TryGetValue(previous.DetectedNumberPattern, out previousAnchor) || !defaultMap.TryGetValue(p.DetectedNumberPattern, out currentAnchor)) break;
                    return Math.Max(1, previousLevel + currentAnchor - previousAnchor);
                }
                // Any other same-family pattern shares the previous level only when all number
                // parts but the last match.
                if (!HasSameNumberParent(previous, p)) break;
                return previousLevel;
            }
            return fallback;
        }

        /// <summary>
        /// True only for the prefix followed by a positive integer, e.g. arabic_nested_3 gives
        /// depth 3; arabic_nested_0 and non-numeric suffixes give false.
        /// </summary>
        public static bool IsArabicNested(string patternId, out int depth)
        {
            depth = 0;
            return !string.IsNullOrEmpty(patternId) &&
                patternId.StartsWith(ArabicNestedPrefix, StringComparison.OrdinalIgnoreCase) &&
                int.TryParse(patternId.Substring(ArabicNestedPrefix.Length), out depth) && depth > 0;
        }

        /// <summary>
        /// A paragraph participates when it is non-null, non-empty, outside containers, and either
        /// body text or a heading candidate per TitleDetector.
        /// </summary>
        private static bool CanParticipate(ParagraphAnalysis p) { return p != null && !p.IsEmpty && !p.IsInsideContainer && (p.Role == ParagraphRole.BodyText || TitleDetector.IsHeadingCandidate(p)); }
        private static bool HasOriginalOutline(ParagraphAnalysis p) { return p != null && p.PreserveOriginalOutline && p.OriginalOutlineLevel >= 1 && p.OriginalOutlineLevel <= 9; }
        /// <summary>
        /// Merges all arabic_nested_N ids, all chapter_ ids and the two chinese ids into families;
        /// any other id is its own family, null maps to an empty family, and the chinese match is
        /// exact and case-sensitive.
        /// </summary>
        private static string GetFamily(string pattern)
        {
            int depth;
            if (IsArabicNested(pattern, out depth)) return "arabic_nested";
            if (pattern != null && pattern.StartsWith("chapter_", StringComparison.OrdinalIgnoreCase)) return "chapter";
            if (pattern == "chinese_ideographic" || pattern == "chinese_parenthesized") return "chinese";
            return pattern ?? string.Empty;
        }
        /// <summary>
        /// Ordering key inside a family: the nested depth, or a fixed rank for chapter and chinese
        /// ids; unknown ids rank 0.
        /// </summary>
        private static int GetSemanticRank(string pattern)
        {
            int depth;
            if (IsArabicNested(pattern, out depth)) return depth;
            switch (pattern)
            {
                case "chapter_部": case "chapter_篇": case "chinese_ideographic": return 0;
                case "chapter_章": case "chinese_parenthesized": return 1;
                case "chapter_节": return 2;
                case "chapter_条": return 3;
                default: return 0;
            }
        }
        /// <summary>
        /// Nested ids use depth minus 1; others count the distinct smaller ranks present in ordered
        /// for the same family, so gaps collapse: with chapter_部 (0), chapter_章 (1) and chapter_条
        /// (3) present, chapter_条 gets 2.
        /// </summary>
        private static int GetDepthOffset(string pattern, List<string> ordered)
        {
            int depth;
            if (IsArabicNested(pattern, out depth)) return depth - 1;
            string family = GetFamily(pattern);
            var ranks = new HashSet<int>();
            foreach (string item in ordered)
                if (GetFamily(item) == family && GetSemanticRank(item) < GetSemanticRank(pattern)) ranks.Add(GetSemanticRank(item));
            return ranks.Count;
        }
        /// <summary>
        /// Level of an earlier paragraph: its kept outline level, then a positive detected level on
        /// a heading candidate, then the default.
        /// </summary>
        private static int GetKnownLevel(ParagraphAnalysis p, Dictionary<string, int> map)
        {
            if (HasOriginalOutline(p)) return p.OriginalOutlineLevel;
            if (p != null && TitleDetector.IsHeadingCandidate(p) && p.DetectedNumberLevel > 0) return p.DetectedNumberLevel;
            return GetDefaultLevel(p, map);
        }
        /// <summary>
        /// Uses the map entry for the pattern first, then a positive DetectedNumberLevel, and
        /// otherwise 1.
        /// </summary>
        private static int GetDefaultLevel(ParagraphAnalysis p, Dictionary<string, int> map)
        {
            int level;
            if (p != null && p.DetectedNumberPattern != null && map != null && map.TryGetValue(p.DetectedNumberPattern, out level)) return level;
            return p == null || p.DetectedNumberLevel <= 0 ? 1 : p.DetectedNumberLevel;
        }
        private static bool IsSingleArabicStyle(string pattern) { return pattern == "arabic_nested_1" || pattern == "arabic_trailing"; }
        /// <summary>
        /// Returns -1 when the paragraph has no number parts.
        /// </summary>
        private static int LastNumber(ParagraphAnalysis p) { int[] parts = p.DetectedNumberParts; return parts == null || parts.Length == 0 ? -1 : parts[parts.Length - 1]; }
        /// <summary>
        /// Requires the same non-zero length and equality in all but the last part, so single-part
        /// numbers always pass; [2,1] and [2,5] pass, [2,1] and [3,1] do not.
        /// </summary>
        private static bool HasSameNumberParent(ParagraphAnalysis a, ParagraphAnalysis b)
        {
            int[] pa = a.DetectedNumberParts, pb = b.DetectedNumberParts;
            if (pa == null || pb == null || pa.Length == 0 || pa.Length != pb.Length) return false;
            for (int i = 0; i < pa.Length - 1; i++) if (pa[i] != pb[i]) return false;
            return true;
        }
        /// <summary>
        /// When the current number is longer, the previous must be its prefix; otherwise the
        /// current's parent prefix must match the previous. Previous [2,3] with current [2,3,1]
        /// shares context, and [1,5] with [2,1] does not.
        /// </summary>
        private static bool SharesArabicContext(ParagraphAnalysis a, ParagraphAnalysis b)
        {
            int[] pa = a.DetectedNumberParts, pb = b.DetectedNumberParts;
            if (pa == null || pb == null || pa.Length == 0 || pb.Length == 0) return false;
            int count = pb.Length > pa.Length ? pa.Length : pb.Length - 1;
            for (int i = 0; i < count; i++) if (pa[i] != pb[i]) return false;
            return true;
        }
    }
}
