/*
 * Keeps a list of text snippets in one JSON file under the roaming application-data folder, and
 * every instance shares one static lock. Each public operation takes the lock, reads the whole
 * file, changes the list in memory and writes the whole list back. No state is kept between calls
 * except the file path. Ids may arrive with or without the shared prefix, because Find strips it
 * before matching. A missing id makes every lookup, rename, tag change and delete throw
 * FileNotFoundException.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Miravik.Mix.Common
{
    /// <summary>
    /// Word、PowerPoint、Excel 共用的文字素材库，保存在 %AppData%\Miravik\SharedMaterials\texts.json。
    /// 各宿主素材库里以 "shared-text:" + id 区分这些素材（ToSharedId / IsSharedTextId）；
    /// 本类的方法接受带或不带前缀的 id。
    /// </summary>
    public class PlainTextMaterialService
    {
        private const string SharedPrefix = "shared-text:";
        /// <summary>
        /// Static, so all instances in the process take turns on the same file during their
        /// read-modify-write cycles.
        /// </summary>
        private static readonly object Gate = new object();
        private readonly string _path;

        public PlainTextMaterialService()
        {
            _path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Miravik", "SharedMaterials", "texts.json");
        }

        public static bool IsSharedTextId(string id)
        {
            // Ordinal, case-sensitive prefix test. Null or empty is never a shared id.
            return !string.IsNullOrEmpty(id) && id.StartsWith(SharedPrefix, StringComparison.Ordinal);
        }

        public static string ToSharedId(string id)
        {
            // Adds the prefix only once: "abc" becomes "shared-text:abc", and an id that already
            // has the prefix comes back unchanged.
            return IsSharedTextId(id) ? id : SharedPrefix + id;
        }

        /// <summary>按排序号、更新时间（新的在前）列出。</summary>
        public IEnumerable<PlainTextMaterialItem> LoadItems()
        {
            lock (Gate)
            {
                // Sorts by ascending SortOrder, and ties put the newest UpdatedAt first. ToList
                // builds the list while still inside the lock.
                return Read().OrderBy(x => x.SortOrder).ThenByDescending(x => x.UpdatedAt).ToList();
            }
        }

        public PlainTextMaterialItem SaveText(string title, string text, List<string> tags)
        {
            // Checked before locking, so whitespace-only text fails without touching the file.
            if (string.IsNullOrWhiteSpace(text))
            {
                throw new ArgumentException("文字内容不能为空");
            }
            lock (Gate)
            {
                List<PlainTextMaterialItem> items = Read();
                DateTime now = DateTime.Now;
                // The new Id is a 32-character hex GUID stored without the prefix. SortOrder
                // follows the largest existing one: with orders 0 and 3 the new item gets 4, and
                // an empty list starts at 0.
                var item = new PlainTextMaterialItem
                {
                    Id = Guid.NewGuid().ToString("N"),
                    Title = string.IsNullOrWhiteSpace(title) ? DefaultTitle(text) : title.Trim(),
                    Text = text,
                    Tags = NormalizeTags(tags),
                    SortOrder = items.Count == 0 ? 0 : items.Max(x => x.SortOrder) + 1,
                    CreatedAt = now,
                    UpdatedAt = now
                };
                items.Add(item);
                Write(items);
                return item;
            }
        }

        public PlainTextMaterialItem Get(string id)
        {
            lock (Gate)
            {
                return Find(Read(), id);
            }
        }

        public PlainTextMaterialItem Rename(string id, string title)
        {
            if (string.IsNullOrWhiteSpace(title))
            {
                throw new ArgumentException("名称不能为空");
            }
            // Blank titles are rejected before Update runs. The stored title is trimmed, and
            // Update refreshes UpdatedAt.
            return Update(id, item => item.Title = title.Trim());
        }

        public PlainTextMaterialItem UpdateTags(string id, List<string> tags)
        {
            return Update(id, item => item.Tags = NormalizeTags(tags));
        }

        public void Delete(string id)
        {
            lock (Gate)
            {
                List<PlainTextMaterialItem> items = Read();
                // Find throws when the id is absent, so deleting an unknown id raises an exception
                // and the file is not rewritten.
                items.Remove(Find(items, id));
                Write(items);
            }
        }

        /// <summary>
        /// Shared by Rename and UpdateTags. It applies the change to the found item, stamps
        /// UpdatedAt, then rewrites the file. The returned item is the same instance that was
        /// written.
        /// </summary>
        private PlainTextMaterialItem Update(string id, Action<PlainTextMaterialItem> change)
        {
            lock (Gate)
            {
                List<PlainTextMaterialItem> items = Read();
                PlainTextMaterialItem item = Find(items, id);
                change(item);
                item.UpdatedAt = DateTime.Now;
                Write(items);
                return item;
            }
        }

        private static PlainTextMaterialItem Find(List<PlainTextMaterialItem> items, string id)
        {
            // Example: "shared-text:abc" and "abc" both search for Id "abc".
            string plain = IsSharedTextId(id) ? id.Substring(SharedPrefix.Length) : id;
            PlainTextMaterialItem item = items.FirstOrDefault(x => x.Id == plain);
            if (item == null)
            {
                throw new FileNotFoundException("未找到文字素材");
            }
            return item;
        }

        private static List<string> NormalizeTags(List<string> tags)
        {
            // Null becomes an empty list. Blank entries are dropped and the rest are trimmed and
            // deduplicated, so [" a", "a", "", null] gives ["a"].
            return (tags ?? new List<string>()).Where(t => !string.IsNullOrWhiteSpace(t)).Select(t => t.Trim()).Distinct().ToList();
        }

        private static string DefaultTitle(string text)
        {
            // The fallback title is the first line of the trimmed text, trimmed again and cut to
            // 20 characters.
            string firstLine = text.Trim().Split('\n')[0].Trim();
            return firstLine.Length > 20 ? firstLine.Substring(0, 20) : firstLine;
        }

        private List<PlainTextMaterialItem> Read()
        {
            if (!File.Exists(_path))
            {
                return new List<PlainTextMaterialItem>();
            }
            string json = File.ReadAllText(_path, Encoding.UTF8);
            // An empty file and a JSON null both read as an empty list.
            return string.IsNullOrWhiteSpace(json)
                ? new List<PlainTextMaterialItem>()
                : JsonConvert.DeserializeObject<List<PlainTextMaterialItem>>(json) ?? new List<PlainTextMaterialItem>();
        }

        private void Write(List<PlainTextMaterialItem> items)
        {
            // Creates the folder on the first write.
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            // The full list goes to a side file first, and that file then replaces the old one.
            string temp = _path + ".tmp";
            File.WriteAllText(temp, JsonConvert.SerializeObject(items, Formatting.Indented), Encoding.UTF8);
            if (File.Exists(_path)) File.Delete(_path);
            File.Move(temp, _path);
        }
    }
}
