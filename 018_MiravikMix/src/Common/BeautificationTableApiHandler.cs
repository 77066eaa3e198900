/*
 * Keeps a local style catalogue and per-user favorites as JSON files and serves them to the table
 * beautification page. It also converts Excel/Word colors and border codes into page values. Every
 * catalogue and favorites access goes through one static lock, and each write goes to a temporary
 * file that then replaces the target. Reads use the installed default catalogue until the first
 * import creates the user's own copy. The style operations require a positive user id, passed in
 * or taken from the session, and report failures as Success=false.
 */
using Miravik.Common;
using Miravik.License;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Miravik.Mix.Common
{
    /// <summary>
    /// 一键美化的样式库（登录用户使用）与颜色/边框换算。
    ///
    /// 样式库的服务地址不在程序中，样式目录保存在本机：%AppData%\Miravik\BeautificationStyles\styles.json
    /// （尚无该文件时读安装目录 Resources\data\BeautificationStyles.json）。目录是样式对象的数组，
    /// 每个样式有 id、name、appliesTo、codeType、isEnabled 及各样式项；收藏按用户保存在同一文件夹的
    /// favorites.&lt;用户ID&gt;.json。读写样式库都要求已登录。
    /// </summary>
    public static class BeautificationTableApiHandler
    {
        /// <summary>
        /// Serialises catalogue and favorites file access among threads of this process only; it
        /// does not coordinate with other processes.
        /// </summary>
        private static readonly object Gate = new object();

        /// <summary>样式列表查询条件。</summary>
        public class LoadStylesRequest
        {
            /// <summary>页码（从 1 开始）。</summary>
            public int PageIndex { get; set; } = 1;
            /// <summary>
            /// A non-positive value falls back to 999 when the page is cut.
            /// </summary>
            public int PageSize { get; set; } = 999;
            /// <summary>逗号分隔的样式 id；为空时不按 id 过滤。</summary>
            public string Ids { get; set; }
            /// <summary>适用对象，如 table。</summary>
            public string AppliesTo { get; set; }
            /// <summary>名称关键字。</summary>
            public string Keyword { get; set; }
            public bool? IsEnabled { get; set; }
            /// <summary>宿主类型，如 excel、word；未标宿主的样式对所有宿主可用。</summary>
            public string CodeType { get; set; }
        }

        /// <summary>上传（导入）样式：JsonContent 为样式对象。</summary>
        public class ImportStyleRequest
        {
            public string JsonContent { get; set; }
            /// <summary>已有同名样式时是否覆盖。</summary>
            public bool OverwriteExisting { get; set; }
        }

        public class ApiResult
        {
            public bool Success { get; set; }
            public string Message { get; set; }
        }

        /// <summary>样式列表：Data 为 { total, pageIndex, pageSize, list }。</summary>
        public class LoadStylesResult : ApiResult
        {
            public JToken Data { get; set; }
        }

        public class FavoritesResult : ApiResult
        {
            public List<long> FavoriteIds { get; set; } = new List<long>();
        }

        public class ImportStyleResult : ApiResult
        {
            public long Id { get; set; }
        }

        public static LoadStylesResult LoadStyles(LoadStylesRequest request, StorageKey product = StorageKey.Token, int userId = 0)
        {
            try
            {
                // A userId of 0 or less means the current session user. With no user at all, the
                // request stops before any file is read.
                if (ResolveUser(userId) <= 0)
                {
                    return new LoadStylesResult { Success = false, Message = "请先登录后再加载样式库" };
                }
                request = request ?? new LoadStylesRequest();
                IEnumerable<JObject> styles;
                lock (Gate)
                {
                    styles = ReadCatalogue();
                }
                HashSet<long> ids = ParseIds(request.Ids);
                // All conditions must hold. A style without codeType or appliesTo passes those two
                // tests, and an unreadable style id reads as 0, so it passes an id filter only if
                // 0 was requested.
                styles = styles.Where(style =>
                    (ids == null || ids.Contains(StyleId(style)))
                    && Matches(style["codeType"], request.CodeType)
                    && MatchesAppliesTo(style["appliesTo"], request.AppliesTo)
                    && (string.IsNullOrWhiteSpace(request.Keyword)
                        || ((string)style["name"] ?? string.Empty).IndexOf(request.Keyword.Trim(), StringComparison.OrdinalIgnoreCase) >= 0)
                    && (!request.IsEnabled.HasValue || IsEnabled(style) == request.IsEnabled.Value));
                List<JObject> matched = styles.ToList();
                // Paging happens after filtering, and total is the filtered count before paging.
                // For example, 25 matches with pageSize 10 and pageIndex 3 skip 20 and return 5
                // items; a page past the end returns an empty list.
                int pageSize = request.PageSize > 0 ? request.PageSize : 999;
                int pageIndex = request.PageIndex > 0 ? request.PageIndex : 1;
                return new LoadStylesResult
                {
                    Success = true,
                    Message = "共 " + matched.Count + " 个样式",
                    Data = new JObject
                    {
                        ["total"] = matched.Count,
                        ["pageIndex"] = pageIndex,
                        ["pageSize"] = pageSize,
                        ["list"] = new JArray(matched.Skip((pageIndex - 1) * pageSize).Take(pageSize))
                    }
                };
            }
            catch (Exception ex)
            {
                LogHelper.Error("加载样式库失败: " + ex.Message, ex);
                return new LoadStylesResult { Success = false, Message = "加载样式库失败：" + ex.Message };
            }
        }

        /// <summary>读出用户收藏的样式 id；userId 为 null 时取当前登录用户。</summary>
        public static FavoritesResult LoadFavorites(int? userId = null)
        {
            int user = ResolveUser(userId ?? 0);
            if (user <= 0)
            {
                return new FavoritesResult { Success = false, Message = "请先登录后再使用收藏" };
            }
            try
            {
                lock (Gate)
                {
                    // A user with no favorites file yet gets an empty list. Duplicate and
                    // non-integer entries in the file are dropped.
                    return new FavoritesResult { Success = true, FavoriteIds = ReadFavorites(user) };
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("读取收藏失败: " + ex.Message, ex);
                return new FavoritesResult { Success = false, Message = "读取收藏失败：" + ex.Message };
            }
        }

        /// <summary>把样式设为收藏（isFavorited 为 true）或取消收藏；返回最新的收藏 id。</summary>
        public static FavoritesResult ToggleFavorite(long styleId, bool isFavorited, int? userId = null)
        {
            int user = ResolveUser(userId ?? 0);
            if (user <= 0)
            {
                return new FavoritesResult { Success = false, Message = "请先登录后再使用收藏" };
            }
            try
            {
                lock (Gate)
                {
                    List<long> favorites = ReadFavorites(user);
                    if (isFavorited)
                    {
                        // Only adding checks the catalogue, so an id that no longer exists can
                        // still be removed from favorites.
                        if (!ReadCatalogue().Any(style => StyleId(style) == styleId))
                        {
                            return new FavoritesResult { Success = false, Message = "未找到样式：" + styleId, FavoriteIds = favorites };
                        }
                        // Adding an existing favorite leaves the list unchanged, but the file is
                        // still rewritten.
                        if (!favorites.Contains(styleId)) favorites.Add(styleId);
                    }
                    else
                    {
                        favorites.Remove(styleId);
                    }
                    // The list returned is the same one just written, so the caller sees the saved
                    // state.
                    WriteJson(FavoritesPath(user), new JArray(favorites));
                    return new FavoritesResult { Success = true, Message = isFavorited ? "已收藏" : "已取消收藏", FavoriteIds = favorites };
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("更新收藏失败: " + ex.Message, ex);
                return new FavoritesResult { Success = false, Message = "更新收藏失败：" + ex.Message };
            }
        }

        /// <summary>把样式加入样式库；同名样式在 OverwriteExisting 时被替换（保留原 id）。</summary>
        public static ImportStyleResult ImportStyle(ImportStyleRequest request)
        {
            if (ResolveUser(0) <= 0)
            {
                return new ImportStyleResult { Success = false, Message = "请先登录后再上传样式" };
            }
            JObject style;
            try
            {
                // A null request or null content parses as empty text, which throws JsonException
                // and returns the invalid-JSON message, so request is non-null past this point.
                style = JObject.Parse(request?.JsonContent ?? string.Empty);
            }
            catch (JsonException ex)
            {
                return new ImportStyleResult { Success = false, Message = "样式内容不是有效的 JSON：" + ex.Message };
            }
            string name = ((string)style["name"])?.Trim();
            if (string.IsNullOrEmpty(name))
            {
                return new ImportStyleResult { Success = false, Message = "样式名称不能为空" };
            }
            try
            {
                lock (Gate)
                {
                    List<JObject> catalogue = ReadCatalogue();
                    // Names are trimmed and compared case-insensitively, so " Report " counts as
                    // the same name as "report".
                    int existing = catalogue.FindIndex(s => string.Equals(((string)s["name"])?.Trim(), name, StringComparison.OrdinalIgnoreCase));
                    long id;
                    if (existing >= 0)
                    {
                        if (!request.OverwriteExisting)
                        {
                            return new ImportStyleResult { Success = false, Message = "已存在同名样式：" + name };
                        }
                        // Overwriting keeps the old id (0 if it was unreadable) and the old
                        // position in the list. The uploaded object replaces the old style
                        // entirely, so any field it lacks is gone.
                        id = StyleId(catalogue[existing]);
                        catalogue[existing] = style;
                    }
                    else
                    {
                        // A new id is one more than the highest present; for example, ids 1, 4 and
                        // 7 give 8. Unreadable ids count as 0.
                        id = catalogue.Count == 0 ? 1 : catalogue.Max(StyleId) + 1;
                        catalogue.Add(style);
                    }
                    // Any id or untrimmed name in the uploaded JSON is overwritten here. isEnabled
                    // defaults to true only when the key is absent.
                    style["id"] = id;
                    style["name"] = name;
                    if (style["isEnabled"] == null) style["isEnabled"] = true;
                    // The first import writes the whole catalogue, including styles read from the
                    // installed default file, into the user's folder. Later reads use that copy.
                    WriteJson(CataloguePath(), new JArray(catalogue));
                    return new ImportStyleResult { Success = true, Id = id, Message = existing >= 0 ? "样式已更新：" + name : "样式已上传：" + name };
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("上传样式失败: " + ex.Message, ex);
                return new ImportStyleResult { Success = false, Message = "上传样式失败：" + ex.Message };
            }
        }

        /// <summary>
        /// 当前登录是否仍是发起请求时的那次：用户 id 相同且本机保存的会话令牌未变。
        /// </summary>
        public static bool IsCurrentStyleSession(StorageKey product, int userId, Token token)
        {
            // Both the live session user and the stored session for product must have this user
            // id, and the stored access token must equal the given one (ordinal). A logout, a
            // change of user, or a different stored token therefore makes the result false.
            if (userId <= 0 || token == null)
            {
                return false;
            }
            if ((UserSession.CurrentUser?.Id ?? 0) != userId)
            {
                return false;
            }
            StoredSession session = SecureStorage.LoadSession(product);
            return session != null
                && session.UserId == userId
                && session.Token != null
                && string.Equals(session.Token.AccessToken, token.AccessToken, StringComparison.Ordinal);
        }

        /// <summary>
        /// Excel/Word 的 OLE 颜色（BGR 整数）→ "#RRGGBB"。空值、混合格式（DBNull）、自动或无颜色（负数）
        /// 时，背景为 #FFFFFF，文字为 #000000。
        /// </summary>
        public static string FromOleColor(object ole, bool isBackground)
        {
            string fallback = isBackground ? "#FFFFFF" : "#000000";
            if (ole == null || ole is DBNull)
            {
                return fallback;
            }
            long value;
            try
            {
                // Accepts a numeric string as well as a number. A value that cannot be converted
                // returns the fallback color.
                value = Convert.ToInt64(ole, CultureInfo.InvariantCulture);
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
            {
                return fallback;
            }
            if (value < 0 || value > 0xFFFFFF)
            {
                return fallback;
            }
            // OLE colors keep red in the low byte, so the bytes are reversed: 0x0000FF gives
            // "#FF0000" and 0xFF8000 gives "#0080FF".
            long red = value & 0xFF, green = (value >> 8) & 0xFF, blue = (value >> 16) & 0xFF;
            return "#" + red.ToString("X2") + green.ToString("X2") + blue.ToString("X2");
        }

        /// <summary>
        /// Excel 边框（XlLineStyle、XlBorderWeight）→ 页面样式名：none、double、dashed、dotted、medium、thick、solid。
        /// </summary>
        public static string GetBorderStyleFromExcel(int lineStyle, int weight)
        {
            // Line style is checked first, so a none, double, dashed or dotted line ignores
            // weight. Only other line styles reach the weight switch.
            switch (lineStyle)
            {
                case -4142: return "none";     // xlLineStyleNone
                case -4119: return "double";   // xlDouble
                case -4115:                    // xlDash
                case 4:                        // xlDashDot
                case 5:                        // xlDashDotDot
                case 13: return "dashed";      // xlSlantDashDot
                case -4118: return "dotted";   // xlDot
            }
            // Any other weight value maps to solid.
            switch (weight)
            {
                case -4138: return "medium";   // xlMedium
                case 4: return "thick";        // xlThick
                default: return "solid";
            }
        }

        /// <summary>color 是否比 other 浅（按亮度 0.299R+0.587G+0.114B）；无法识别的颜色返回 false。</summary>
        public static bool IsLighterColor(string color, string other)
        {
            double first, second;
            // An unreadable color on either side gives false, so false does not imply the first
            // color is darker.
            return TryLuminance(color, out first) && TryLuminance(other, out second) && first > second;
        }

        private static bool TryLuminance(string color, out double luminance)
        {
            luminance = 0;
            string hex = (color ?? string.Empty).Trim().TrimStart('#');
            // TrimStart removes every leading #, and three-digit shorthand doubles each digit
            // ("abc" becomes "aabbcc"). Only six hex digits are accepted. For example, #FFFFFF
            // gives luminance 255 and #000000 gives 0.
            if (hex.Length == 3)
            {
                hex = new string(hex.SelectMany(c => new[] { c, c }).ToArray());
            }
            int rgb;
            if (hex.Length != 6 || !int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out rgb))
            {
                return false;
            }
            luminance = 0.299 * ((rgb >> 16) & 0xFF) + 0.587 * ((rgb >> 8) & 0xFF) + 0.114 * (rgb & 0xFF);
            return true;
        }

        private static int ResolveUser(int userId)
        {
            // A positive explicit id wins. Otherwise the session user's id is used, or 0 when
            // nobody is logged in.
            return userId > 0 ? userId : UserSession.CurrentUser?.Id ?? 0;
        }

        private static string Folder()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Miravik", "BeautificationStyles");
        }

        private static string CataloguePath()
        {
            return Path.Combine(Folder(), "styles.json");
        }

        private static string FavoritesPath(int userId)
        {
            return Path.Combine(Folder(), "favorites." + userId.ToString(CultureInfo.InvariantCulture) + ".json");
        }

        private static List<JObject> ReadCatalogue()
        {
            string path = CataloguePath();
            if (!File.Exists(path))
            {
                // Used until the user copy exists. The application base directory is used when
                // CurrentPath is null.
                path = Path.Combine(MiravikInfo.CurrentPath ?? AppDomain.CurrentDomain.BaseDirectory, "Resources", "data", "BeautificationStyles.json");
            }
            return ReadArray(path).OfType<JObject>().ToList();
        }

        private static List<long> ReadFavorites(int userId)
        {
            return ReadArray(FavoritesPath(userId))
                .Where(t => t.Type == JTokenType.Integer)
                .Select(t => (long)t)
                .Distinct()
                .ToList();
        }

        private static JArray ReadArray(string path)
        {
            if (!File.Exists(path))
            {
                return new JArray();
            }
            string json = File.ReadAllText(path, Encoding.UTF8);
            // A missing or blank file reads as an empty array. Text that is not a JSON array
            // throws, and the public callers catch and report it.
            return string.IsNullOrWhiteSpace(json) ? new JArray() : JArray.Parse(json);
        }

        private static void WriteJson(string path, JToken value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temp = path + ".tmp";
            // Writing a .tmp file first means a failure while serializing or writing leaves the
            // existing file untouched. The old file is deleted first because File.Move throws when
            // the target exists.
            File.WriteAllText(temp, value.ToString(Formatting.Indented), Encoding.UTF8);
            if (File.Exists(path)) File.Delete(path);
            File.Move(temp, path);
        }

        private static long StyleId(JObject style)
        {
            JToken id = style["id"];
            long value;
            // Going through ToString lets both integer and string ids such as "12" parse; missing
            // or non-numeric ids read as 0.
            return id != null && long.TryParse(id.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : 0;
        }

        private static bool IsEnabled(JObject style)
        {
            JToken value = style["isEnabled"];
            // Missing or null means enabled. Besides boolean false, only text equal to "0" or
            // "false" (any case) disables, so a numeric 0 also disables.
            if (value == null || value.Type == JTokenType.Null) return true;
            if (value.Type == JTokenType.Boolean) return (bool)value;
            return value.ToString() != "0" && !string.Equals(value.ToString(), "false", StringComparison.OrdinalIgnoreCase);
        }

        private static HashSet<long> ParseIds(string ids)
        {
            if (string.IsNullOrWhiteSpace(ids))
            {
                return null;
            }
            var set = new HashSet<long>();
            // Splits on ASCII commas, full-width commas and semicolons and skips unparsable parts,
            // so "1, x;3" gives {1, 3}. Input made only of invalid parts gives an empty set, which
            // matches no style, unlike null.
            foreach (string part in ids.Split(new[] { ',', '，', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                long id;
                if (long.TryParse(part.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out id)) set.Add(id);
            }
            return set;
        }

        private static bool Matches(JToken value, string wanted)
        {
            // A blank wanted value or a style without the field matches. Otherwise the trimmed
            // values must be equal, ignoring case.
            string text = value?.Type == JTokenType.Null ? null : (string)value;
            return string.IsNullOrWhiteSpace(wanted) || string.IsNullOrWhiteSpace(text)
                || string.Equals(text.Trim(), wanted.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        private static bool MatchesAppliesTo(JToken value, string wanted)
        {
            if (string.IsNullOrWhiteSpace(wanted) || value == null || value.Type == JTokenType.Null)
            {
                return true;
            }
            if (value is JArray array)
            {
                // An empty array applies to everything; otherwise any element equal to the trimmed
                // wanted value matches. A single string value goes through Matches.
                return array.Count == 0 || array.Any(item => string.Equals((string)item, wanted.Trim(), StringComparison.OrdinalIgnoreCase));
            }
            return Matches(value, wanted);
        }
    }
}
