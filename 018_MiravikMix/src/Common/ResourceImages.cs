/*
 * Loads ribbon icons embedded as resources in one assembly and caches each result, including a
 * null for a missing icon, by full resource name. Later lookups of the same name reuse the cached
 * result. The singleton must be initialized before any image can load, and until then lookups
 * return null. Prewarming from ribbon XML also records each control's label, tag and onAction for
 * FindControl. Both prewarm methods capture the current prefix and load in background tasks, keyed
 * the same way GetImage keys its lookups, so later calls find the cached result.
 */
using Miravik.Common;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Miravik.Mix.Common
{
    /// <summary>
    /// 功能区图标：宿主程序集中嵌入的 &lt;前缀&gt;&lt;控件 id&gt;.png，读取后缓存；缺少的图标返回 null。
    /// PrewarmFromRibbonXml 在后台预先读取功能区 XML 中各控件的图标，并记下各控件的标签、标记与回调名
    /// （历史记录菜单按它们显示与执行）。
    /// </summary>
    public class ResourceImages
    {
        public static ResourceImages Instance { get; } = new ResourceImages();

        /// <summary>
        /// Null bitmaps are cached too, so a missing icon is not searched for again.
        /// </summary>
        private readonly ConcurrentDictionary<string, Bitmap> _cache = new ConcurrentDictionary<string, Bitmap>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by control id, case-sensitive.
        /// </summary>
        private readonly ConcurrentDictionary<string, RibbonControlInfo> _controls = new ConcurrentDictionary<string, RibbonControlInfo>(StringComparer.Ordinal);
        private Assembly _assembly;
        private string _prefix;

        private ResourceImages()
        {
        }

        /// <summary>功能区 XML 中一个控件的标签、标记与 onAction 回调名。</summary>
        internal sealed class RibbonControlInfo
        {
            internal string Label;
            internal string Tag;
            internal string OnAction;
        }

        /// <summary>指定图标所在的程序集与资源名前缀（如 "IxmeZo.Resources.image."）。</summary>
        public void Initialize(Assembly assembly, string resourcePrefix)
        {
            _assembly = assembly;
            // A null prefix is treated as empty.
            _prefix = resourcePrefix ?? "";
        }

        /// <summary>记下功能区 XML 中的控件，并在后台读取它们的图标。</summary>
        public void PrewarmFromRibbonXml(string ribbonXml)
        {
            if (string.IsNullOrEmpty(ribbonXml)) return;
            var ids = new List<string>();
            try
            {
                // A parse error jumps to the catch before any control is recorded.
                foreach (XElement element in XDocument.Parse(ribbonXml).Descendants())
                {
                    string id = (string)element.Attribute("id");
                    if (string.IsNullOrEmpty(id)) continue;
                    // Every element with an id is recorded, and a later element with the same id
                    // overwrites the earlier one.
                    _controls[id] = new RibbonControlInfo
                    {
                        Label = (string)element.Attribute("label"),
                        Tag = (string)element.Attribute("tag"),
                        OnAction = (string)element.Attribute("onAction")
                    };
                    // Only controls that declare an image or getImage attribute are queued for
                    // loading.
                    if (element.Attribute("getImage") != null || element.Attribute("image") != null) ids.Add(id);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Warn("[ResourceImages] 功能区 XML 解析失败: " + ex.Message);
                return;
            }
            // Captured so the background task keeps using this prefix even if Initialize runs
            // again.
            string prefix = _prefix;
            Task.Run(() =>
            {
                foreach (string id in ids) GetImageForPrefix(id, prefix, ".png");
            });
        }

        /// <summary>delayMilliseconds 毫秒后在后台读取程序集中以前缀开头的全部 .png 图标。</summary>
        public void PrewarmAllEmbeddedImages(int delayMilliseconds)
        {
            Assembly assembly = _assembly;
            string prefix = _prefix;
            if (assembly == null) return;
            Task.Run(async () =>
            {
                await Task.Delay(delayMilliseconds).ConfigureAwait(false);
                foreach (string name in assembly.GetManifestResourceNames())
                {
                    // The extension match ignores case, but the prefix match does not. Keys are
                    // full resource names, the same form GetImageForPrefix builds from prefix + id
                    // + ext.
                    if (name.StartsWith(prefix, StringComparison.Ordinal) && name.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
                    {
                        _cache.GetOrAdd(name, Load);
                    }
                }
            });
        }

        /// <summary>按初始化时的前缀取图标。</summary>
        public Bitmap GetImage(string id, string ext = ".png")
        {
            return GetImageForPrefix(id, _prefix, ext);
        }

        /// <summary>取资源 &lt;prefix&gt;&lt;id&gt;&lt;ext&gt; 的图标；没有时返回 null。</summary>
        public Bitmap GetImageForPrefix(string id, string prefix, string ext)
        {
            // Before Initialize this returns null without caching, so the same id can still load
            // afterwards.
            if (string.IsNullOrEmpty(id) || _assembly == null) return null;
            string name = (prefix ?? "") + id + (ext ?? "");
            return _cache.GetOrAdd(name, Load);
        }

        private Bitmap Load(string resourceName)
        {
            try
            {
                using (Stream stream = _assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream == null) return null;
                    using (var image = new Bitmap(stream))
                    {
                        // Copies the image so the returned bitmap does not depend on the stream,
                        // which is disposed on return. GDI+ bitmaps created from a stream need
                        // that stream kept open.
                        return new Bitmap(image);
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Warn("[ResourceImages] 图标读取失败 " + resourceName + ": " + ex.Message);
                return null;
            }
        }

        internal RibbonControlInfo FindControl(string id)
        {
            RibbonControlInfo info;
            // A null or unknown id gives null.
            return id != null && _controls.TryGetValue(id, out info) ? info : null;
        }
    }
}
