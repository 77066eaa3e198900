/*
 * Stores user-defined styles per product as a JSON array of objects told apart by their id field.
 * Save, Load and Delete each take the Gate lock and read the whole file; Save and Delete then
 * change the list and rewrite it, so callers in this process don't interleave. Read treats a
 * missing or blank file as empty but throws on malformed JSON. Write replaces the file through a
 * temporary copy.
 */
using Miravik.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Miravik.Mix.Common
{
    /// <summary>
    /// 用户自己保存的美化样式（一键美化“个人样式”），按产品分别保存在
    /// %AppData%\Miravik\PersonalStyles\&lt;产品&gt;.json（样式对象的数组，以 id 区分）。
    /// </summary>
    public static class PersonalStyleStorage
    {
        private static readonly object Gate = new object();

        /// <summary>保存样式；已有同 id 的样式时替换。</summary>
        public static void Save(string product, JObject style)
        {
            if (style == null) throw new ArgumentNullException(nameof(style));
            // A missing id field gives null, which the check below rejects.
            string id = (string)style["id"];
            if (string.IsNullOrWhiteSpace(id))
            {
                throw new ArgumentException("样式ID不能为空");
            }
            lock (Gate)
            {
                List<JObject> styles = Read(product);
                // Ids are compared exactly, with case. A match is replaced in place, so the style
                // keeps its position; a new id goes to the end.
                int index = styles.FindIndex(s => (string)s["id"] == id);
                if (index >= 0) styles[index] = (JObject)style.DeepClone();
                else styles.Add((JObject)style.DeepClone());
                Write(product, styles);
            }
        }

        /// <summary>读出该产品保存的全部样式（按保存顺序）。</summary>
        public static List<JObject> Load(string product)
        {
            lock (Gate)
            {
                // Each call returns a new list read from disk; changes to it are not saved unless
                // passed to Save.
                return Read(product);
            }
        }

        /// <summary>删除指定 id 的样式；没有该样式时抛出异常。</summary>
        public static void Delete(string product, string styleId)
        {
            lock (Gate)
            {
                List<JObject> styles = Read(product);
                // Removes every style with that id; when none is found it throws before writing,
                // so the file stays unchanged.
                if (styles.RemoveAll(s => (string)s["id"] == styleId) == 0)
                {
                    throw new InvalidOperationException("未找到要删除的个人样式");
                }
                Write(product, styles);
            }
        }

        private static string FilePath(string product)
        {
            // Names are trimmed and lower-cased, so " Excel " and "excel" share excel.json; a
            // blank name gives default.json.
            string name = string.IsNullOrWhiteSpace(product) ? "default" : product.Trim().ToLowerInvariant();
            foreach (char invalid in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(invalid, '_');
            }
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Miravik", "PersonalStyles", name + ".json");
        }

        private static List<JObject> Read(string product)
        {
            string path = FilePath(product);
            if (!File.Exists(path))
            {
                return new List<JObject>();
            }
            string json = File.ReadAllText(path, Encoding.UTF8);
            if (string.IsNullOrWhiteSpace(json))
            {
                return new List<JObject>();
            }
            try
            {
                // Array elements that are not objects are dropped; a top-level value that is not
                // an array throws a JsonReaderException, which is handled below.
                return JArray.Parse(json).OfType<JObject>().ToList();
            }
            catch (JsonException ex)
            {
                LogHelper.Error("个人样式文件无法读取: " + path, ex);
                throw new InvalidOperationException("个人样式文件已损坏：" + path, ex);
            }
        }

        private static void Write(string product, List<JObject> styles)
        {
            string path = FilePath(product);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // 先写临时文件再替换，写到一半失败时原文件不受影响。
            string temp = path + ".tmp";
            File.WriteAllText(temp, new JArray(styles).ToString(Formatting.Indented), Encoding.UTF8);
            // File.Move fails when the target exists, so the old file is deleted first.
            if (File.Exists(path)) File.Delete(path);
            File.Move(temp, path);
        }
    }
}
