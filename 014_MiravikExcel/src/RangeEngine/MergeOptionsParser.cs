/*
 * Turns a JSON options object into a MergeOptions value by reading three enum settings, a custom
 * separator string and two flags. ParseMergeOptionsFromJson parses raw text, picks the nested
 * "payload" object when it is present and hands it to ParseMergeOptions, which fills each field
 * through ReadEnum or ReadBool. Both helpers return a supplied default on absent, null,
 * unrecognised or failing input, and log only when an exception is caught, so one bad option does
 * not abort the whole parse.
 */
using System;
using System.Globalization;
using Miravik.Common;
using Newtonsoft.Json.Linq;

namespace Miravik.Excel.RangeEngine
{
    /// <summary>
    /// 将前端 RangeEngineer 的 mergeOption/orderOption/separatorOption 等选项解析为 MergeOptions。
    /// 
    /// 支持的 JSON（标量）：
    ///    {
    ///      "mergeOption": "1",
    ///      "orderOption": "1",
    ///      "separatorOption": "0",
    ///      "ignoreBlank": true,
    ///      "keepStyle": false
    ///    }
    ///
    /// 可选：
    ///    customSeparator: "\n" 或 "-" 等（与 mergeOption 同层）
    /// </summary>
    public static class MergeOptionsParser
    {
        public static MergeOptions ParseMergeOptions(JToken payload)
        {
            // Only a missing payload throws; each individual option may be absent.
            if (payload == null) throw new ArgumentNullException(nameof(payload));

            // The boolean reads below pass this new object's current values as their defaults, so
            // absent flags keep whatever MergeOptions starts with.
            var opt = new MergeOptions();

            // 1) mergeOption
            opt.Mode = ReadEnum<MergeMode>(payload["mergeOption"], MergeMode.ByColumn);

            // 2) orderOption → TraverseOrder
            opt.Order = ReadEnum<TraverseOrder>(payload["orderOption"], TraverseOrder.RowMajor);

            // 3) separatorOption → SeparatorKind
            opt.Separator = ReadEnum<SeparatorKind>(payload["separatorOption"], SeparatorKind.None);

            // Read as plain text with no enum mapping; an absent key gives an empty string rather
            // than null.
            opt.CustomSeparator =
                payload.Value<string>("customSeparator") ?? string.Empty;

            // 4) booleans
            opt.IgnoreBlank = ReadBool(payload["ignoreBlank"], opt.IgnoreBlank);

            // keepStyle → PreserveRichText
            opt.PreserveRichText = ReadBool(payload["keepStyle"], opt.PreserveRichText);

            return opt;
        }

        private static bool ReadBool(JToken token, bool defaultValue)
        {
            if (token == null || token.Type == JTokenType.Null) return defaultValue;

            try
            {
                // Converting to text lets one path handle JSON booleans, numbers and strings
                // alike: a JSON true becomes "True", which bool.TryParse accepts regardless of
                // case.
                var s = Convert.ToString(token, CultureInfo.InvariantCulture);
                if (bool.TryParse(s, out var b)) return b;
                // Any non-zero integer counts as true, so "0" gives false and "2" gives true; text
                // such as "yes" matches neither and falls through to the default.
                if (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)) return i != 0;
            }
            catch (Exception ex)
            {
                LogHelper.Info($"RangeEngineer parse bool option failed, use default value: {ex.Message}");
            }
            return defaultValue;
        }

        private static TEnum ReadEnum<TEnum>(JToken token, TEnum defaultValue) where TEnum : struct
        {
            try
            {
                if (token == null || token.Type == JTokenType.Null) return defaultValue;

                // number
                if (token.Type == JTokenType.Integer)
                {
                    int v;
                    if (!int.TryParse(Convert.ToString(token, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out v))
                        return defaultValue;
                    // A number outside the enum's defined values, such as 99, returns the default
                    // instead of being cast to an undeclared member.
                    if (Enum.IsDefined(typeof(TEnum), v)) return (TEnum)Enum.ToObject(typeof(TEnum), v);
                    return defaultValue;
                }

                // string
                if (token.Type == JTokenType.String)
                {
                    var s = token.Value<string>();
                    // Enum.TryParse accepts member names regardless of case as well as numeric
                    // text, so the string "1" resolves like the integer 1; IsDefined still rejects
                    // undefined numbers.
                    if (Enum.TryParse(s, true, out TEnum ev) && Enum.IsDefined(typeof(TEnum), ev)) return ev;

                    // 兼容：分隔符直接以字符传入（换行 "\n" 或转义文本 "\\n"、空格、空串）
                    var typeName = typeof(TEnum).Name;
                    // The check is by type name, so the generic method can map raw separator
                    // characters after name parsing fails.
                    if (typeName == "SeparatorKind")
                    {
                        s = s ?? "";
                        // Both a real newline and the two-character text backslash-n map to
                        // NewLine.
                        if (string.Equals(s, "\\n", StringComparison.OrdinalIgnoreCase) ||
                            s == "\n") return (TEnum)(object)SeparatorKind.NewLine;
                        if (s == " ") return (TEnum)(object)SeparatorKind.Space;
                        // This line is reachable because Enum.TryParse fails on empty text.
                        if (s == "") return (TEnum)(object)SeparatorKind.Empty;
                    }

                    // 兼容：TraverseOrder 旧别名 rowFirst/colFirst
                    if (typeName == "TraverseOrder")
                    {
                        // Trimming lets padded aliases such as " rowFirst " still match.
                        s = (s ?? "").Trim();
                        if (string.Equals(s, "rowFirst", StringComparison.OrdinalIgnoreCase))
                            return (TEnum)(object)TraverseOrder.RowMajor;
                        if (string.Equals(s, "colFirst", StringComparison.OrdinalIgnoreCase))
                            return (TEnum)(object)TraverseOrder.ColMajor;
                    }


                }
            }
            catch (Exception ex)
            {
                LogHelper.Info($"RangeEngineer parse enum option failed, use default value: {ex.Message}");
            }

            // Also reached for token types other than integer and string, such as floats or
            // booleans.
            return defaultValue;
        }

        /// <summary>
        /// 直接从 InfoReceived 的 JSON 文本解析。
        /// 支持：
        /// 1) { "payload": { ...options... }, ... }
        /// 2) { ...options..., "selectionAddress": "...", ... }
        /// </summary>
        public static MergeOptions ParseMergeOptionsFromJson(string jsonWithPayload)
        {
            // Malformed JSON throws here, because only the per-option reads catch exceptions.
            var root = JToken.Parse(jsonWithPayload);
            // Falling back to the root lets options sit either under "payload" or directly at the
            // top level.
            var payload = root["payload"] ?? root;
            return ParseMergeOptions(payload);
        }
    }
}
