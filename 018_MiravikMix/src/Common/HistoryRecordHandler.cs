/*
 * Keeps a per-product list of ribbon control IDs, newest first, in a JSON file and drives the
 * history menu from it. A handler built with a control ID puts that control at the front on
 * AddToHistory. The static ribbon callbacks map a slot control to a list index through ItemFor,
 * then read the label, visibility and icon of the entry at that index. Reads go through Load,
 * which caches the list together with the file path it came from, so a change of product rereads
 * the file. Running an entry finds the control's callback on the ribbon object by reflection and
 * invokes it with a stand-alone control object.
 */
using Miravik.Common;
using Microsoft.Office.Core;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Miravik.Mix.Common
{
    /// <summary>
    /// “最近使用”菜单：每个产品保存最近成功运行的功能区控件（最新在前，最多 8 个），
    /// 菜单槽位 historyItem0…historyItem7 依次显示，splitHistoryRecord / btnHistoryMain 表示最新一项。
    /// 执行历史项时调用该控件在功能区对象上的回调（onAction，默认 &lt;id&gt;_Click），原有的登录与授权检查照常进行。
    /// </summary>
    public class HistoryRecordHandler
    {
        /// <summary>菜单槽位数。</summary>
        public const int MaxItems = 8;

        /// <summary>
        /// Slot controls are this prefix plus a zero-based index; for example, historyItem3 shows
        /// the fourth entry.
        /// </summary>
        private const string ItemPrefix = "historyItem";
        private static readonly string[] LatestIds = { "splitHistoryRecord", "btnHistoryMain" };
        private static readonly object Sync = new object();
        /// <summary>
        /// _cache is used only while _cacheFile equals the current HistoryFile() path; null makes
        /// the next Load read the file.
        /// </summary>
        private static List<string> _cache;
        private static string _cacheFile;

        private readonly string _controlId;

        public HistoryRecordHandler(string controlId)
        {
            _controlId = controlId;
        }

        /// <summary>把控件放到历史记录最前面（已有则移到最前）。</summary>
        public void AddToHistory()
        {
            // Empty IDs and the history menu's own controls are never recorded, so the menu's
            // buttons never become entries.
            if (string.IsNullOrEmpty(_controlId) || IsHistoryControl(_controlId)) return;
            lock (Sync)
            {
                // Copies the cached list so that a list already returned by Items is never changed
                // in place.
                List<string> items = Load().ToList();
                items.Remove(_controlId);
                items.Insert(0, _controlId);
                // Example: with 8 entries and a new ID, the insert makes 9 and the oldest entry at
                // index 8 is dropped.
                if (items.Count > MaxItems) items.RemoveRange(MaxItems, items.Count - MaxItems);
                string file = HistoryFile();
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                // The file is written before the cache is replaced, so if the write throws the
                // cache keeps the previous list.
                File.WriteAllText(file, JsonConvert.SerializeObject(items));
                _cache = items;
                _cacheFile = file;
            }
        }

        /// <summary>清除已读入的历史记录，下次从文件重新读取。</summary>
        public static void ClearHistoryCache(string controlId)
        {
            lock (Sync)
            {
                // _cacheFile is left as it is, but a null _cache makes Load read the file again.
                _cache = null;
            }
        }

        public static string GetHistoryItemLabel(IRibbonControl control, string product = "")
        {
            string id = ItemFor(control);
            // An empty slot shows no text, except the newest-item controls, which show a fixed
            // caption while the history is empty.
            if (id == null) return IsLatest(control) ? "最近使用" : "";
            return LabelOf(id);
        }

        public static bool GetHistoryItemVisible(IRibbonControl control, string product = "")
        {
            // Slots past the end of the list are hidden; with 3 entries only historyItem0 to
            // historyItem2 show.
            return ItemFor(control) != null;
        }

        public static Bitmap GetHistoryItemImage(IRibbonControl control, string product = "", string prefix = null)
        {
            string id = ItemFor(control);
            if (id == null) return null;
            return prefix == null ? ResourceImages.Instance.GetImage(id) : ResourceImages.Instance.GetImageForPrefix(id, prefix, ".png");
        }

        /// <summary>运行该槽位上的历史项。</summary>
        public static void ExecuteHistoryItem(IRibbonControl control, object ribbon, string product = "")
        {
            Execute(ItemFor(control), ribbon);
        }

        /// <summary>运行最新的历史项。</summary>
        public static void ExecuteLatestHistoryItem(IRibbonControl control, object ribbon, string product = "")
        {
            Execute(Items().FirstOrDefault(), ribbon);
        }

        /// <summary>在后台读取历史项的图标。</summary>
        public static void PrewarmHistoryImages(string prefix = null)
        {
            List<string> items = Items();
            // The list is taken on the calling thread and the images load in the background. The
            // taken list stays unchanged because AddToHistory replaces the cache instead of
            // editing it.
            Task.Run(() =>
            {
                foreach (string id in items)
                {
                    if (prefix == null) ResourceImages.Instance.GetImage(id);
                    else ResourceImages.Instance.GetImageForPrefix(id, prefix, ".png");
                }
            });
        }

        private static void Execute(string id, object ribbon)
        {
            // Nothing runs when the slot has no entry or there is no ribbon object.
            if (id == null || ribbon == null) return;
            ResourceImages.RibbonControlInfo info = ResourceImages.Instance.FindControl(id);
            // Example: an entry btnMerge with no onAction runs btnMerge_Click.
            string callback = string.IsNullOrEmpty(info?.OnAction) ? id + "_Click" : info.OnAction;
            // Only an instance method, public or not, that takes exactly one IRibbonControl
            // matches.
            MethodInfo method = ribbon.GetType().GetMethod(callback, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null, new[] { typeof(IRibbonControl) }, null);
            if (method == null)
            {
                LogHelper.Warn("[History] 功能区没有回调 " + callback);
                return;
            }
            try
            {
                // The callback receives the entry's own ID and tag, not the slot control's.
                method.Invoke(ribbon, new object[] { new HistoryControl(id, info?.Tag) });
            }
            catch (TargetInvocationException ex)
            {
                // Only exceptions thrown inside the callback are caught and logged here; the inner
                // exception carries the real error.
                LogHelper.Error("[History] 运行历史项 " + id + " 失败: " + ex.InnerException?.Message, ex.InnerException);
            }
        }

        /// <summary>
        /// The label falls back to the text after the first '*' in the tag, then the whole tag,
        /// then the ID; for example, tag "x*Merge" gives "Merge".
        /// </summary>
        private static string LabelOf(string id)
        {
            ResourceImages.RibbonControlInfo info = ResourceImages.Instance.FindControl(id);
            if (!string.IsNullOrEmpty(info?.Label)) return info.Label;
            string tag = info?.Tag;
            if (!string.IsNullOrEmpty(tag))
            {
                int star = tag.IndexOf('*');
                return star >= 0 ? tag.Substring(star + 1) : tag;
            }
            return id;
        }

        private static bool IsLatest(IRibbonControl control)
        {
            return control != null && LatestIds.Contains(control.Id);
        }

        private static bool IsHistoryControl(string id)
        {
            return id.StartsWith(ItemPrefix, StringComparison.Ordinal) || LatestIds.Contains(id) || id == "mnuHistoryRecord";
        }

        /// <summary>控件对应的历史项：historyItemN 为第 N 项，最新项控件为第 0 项。</summary>
        private static string ItemFor(IRibbonControl control)
        {
            if (control == null) return null;
            int slot;
            if (IsLatest(control)) slot = 0;
            else if (!control.Id.StartsWith(ItemPrefix, StringComparison.Ordinal) || !int.TryParse(control.Id.Substring(ItemPrefix.Length), out slot)) return null;
            List<string> items = Items();
            // An index out of range, such as historyItem9 when there are 8 entries, gives null.
            return slot >= 0 && slot < items.Count ? items[slot] : null;
        }

        private static List<string> Items()
        {
            lock (Sync)
            {
                return Load();
            }
        }

        private static List<string> Load()
        {
            string file = HistoryFile();
            if (_cache != null && _cacheFile == file) return _cache;
            List<string> items = null;
            try
            {
                // A missing file, a read or parse error, or JSON null all end as an empty list;
                // errors are logged, not thrown.
                if (File.Exists(file)) items = JsonConvert.DeserializeObject<List<string>>(File.ReadAllText(file));
            }
            catch (Exception ex)
            {
                LogHelper.Warn("[History] 历史记录读取失败: " + ex.Message);
            }
            _cache = items ?? new List<string>();
            _cacheFile = file;
            return _cache;
        }

        /// <summary>每个产品一个文件：%AppData%\Miravik\History\&lt;产品&gt;.json。</summary>
        private static string HistoryFile()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Miravik", "History", MiravikInfo.GetTypeStr() + ".json");
        }

        /// <summary>执行历史项时交给功能区回调的控件。</summary>
        private sealed class HistoryControl : IRibbonControl
        {
            internal HistoryControl(string id, string tag)
            {
                Id = id;
                // A missing tag becomes an empty string, so callbacks never see a null Tag.
                Tag = tag ?? "";
            }

            public string Id { get; }

            public dynamic Context => null;

            public string Tag { get; }
        }
    }
}
