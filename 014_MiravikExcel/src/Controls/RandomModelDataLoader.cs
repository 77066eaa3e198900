/*
 * Loads weighted random-data entries from a JSON file under the add-in's base directory and hands
 * them out by category. The load runs once, on a background task. StartBackgroundLoad and
 * GetDataAsync share a single task, which is created under a lock. GetWeightedItemsByType only
 * inspects that task and never waits on it, so it returns an empty list until loading has
 * finished. Load catches every exception and returns an empty list. The task is never reset, so a
 * missing or broken file gives empty results for the rest of the process.
 */
using Miravik.Common;
using Miravik.Model.RandomMain;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Miravik.Excel.Controls
{
    /// <summary>
    /// 随机数据的真实权重表（手机品牌、汽车品牌、杯型、地区、影片名）。
    /// 数据来自插件目录下的 Resources\data\RandomModel.json（[{Type, Name, Weight}]），后台只加载一次；
    /// 文件不存在或读取失败时返回空表，调用方保留默认权重。
    /// </summary>
    public static class RandomModelDataLoader
    {
        /// <summary>
        /// Guards both creating and reading _loadTask, so concurrent callers end up with the same
        /// task.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Stays null until the first GetDataAsync call; once set it is never replaced, so a failed
        /// load is not retried.
        /// </summary>
        private static Task<List<RandomModel>> _loadTask;

        /// <summary>
        /// 在后台开始加载（已开始时不重复加载）。
        /// </summary>
        public static void StartBackgroundLoad()
        {
            // The returned task is discarded; the call only makes sure loading has started.
            GetDataAsync();
        }

        /// <summary>
        /// 取得全部数据项；首次调用时在后台读取文件。
        /// </summary>
        public static Task<List<RandomModel>> GetDataAsync()
        {
            lock (_lock)
            {
                if (_loadTask == null)
                {
                    // Load runs on the thread pool, and every later call gets this same task back.
                    _loadTask = Task.Run(() => Load());
                }
                return _loadTask;
            }
        }

        /// <summary>
        /// 取得某一类别的加权项（名称为空或权重不大于 0 的项略过）；数据尚未加载完成时返回空表。
        /// </summary>
        internal static List<RandomTableGenerator.WeightedItem<string>> GetWeightedItemsByType(RandomEnum type)
        {
            Task<List<RandomModel>> task;
            lock (_lock)
            {
                task = _loadTask;
            }
            // Result is read only after RanToCompletion, so it never blocks the caller.
            if (task == null || task.Status != TaskStatus.RanToCompletion || task.Result == null)
            {
                return new List<RandomTableGenerator.WeightedItem<string>>();
            }

            // Example: an entry with Name " A " and Weight 3 becomes the item ("A", 3), while one
            // with Weight 0 is dropped.
            return task.Result
                .Where(m => m != null && m.Type == type && !string.IsNullOrWhiteSpace(m.Name) && m.Weight > 0)
                .Select(m => new RandomTableGenerator.WeightedItem<string>(m.Name.Trim(), m.Weight))
                .ToList();
        }

        private static List<RandomModel> Load()
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "data", "RandomModel.json");
            try
            {
                if (!File.Exists(path))
                {
                    LogHelper.Info("随机数据文件不存在，使用默认权重: " + path);
                    return new List<RandomModel>();
                }
                // JSON whose content is the literal null deserializes to null and is turned into
                // an empty list.
                return JsonConvert.DeserializeObject<List<RandomModel>>(File.ReadAllText(path)) ?? new List<RandomModel>();
            }
            catch (Exception ex)
            {
                LogHelper.Error("读取随机数据失败，使用默认权重: " + ex.Message, ex);
                return new List<RandomModel>();
            }
        }
    }
}
