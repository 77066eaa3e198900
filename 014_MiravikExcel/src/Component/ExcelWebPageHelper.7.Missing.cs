/*
 * Supports the range-sort page. It builds the page's startup data (selection, sheet id, title-row
 * result), runs a sort request synchronously and turns a reported failure into an exception. It
 * also holds the sort list's freeze flag and a simple package type for page data.
 */
using System;
using System.Threading.Tasks;
using Miravik.Mix;
using Newtonsoft.Json.Linq;
using Interop = Microsoft.Office.Interop.Excel;

namespace Miravik.Excel.Component
{
    public partial class ExcelWebPageHelper
    {
        /// <summary>
        /// 范围排序页面启动数据：当前选区、所在工作表与标题行识别结果。
        /// </summary>
        private static JToken BuildRangeSortBootstrapPayload(Func<Interop.Worksheet, string> getSheetId)
        {
            // A null result means the selection is not a cell range or has no used, visible part.
            Interop.Range range = RangeSortBootstrapProvider.GetSelectedRange();
            if (range == null)
            {
                return JToken.FromObject(new { success = false, message = "请先选择需要排序的区域" });
            }
            // The sheet id comes from the caller's delegate. The address is written without $
            // signs, e.g. "B2:D20".
            return JToken.FromObject(new
            {
                success = true,
                sheetId = getSheetId(range.Worksheet),
                address = range.Address[false, false],
                title = RangeSortTitleRowDetector.Build(range)
            });
        }

        /// <summary>
        /// 执行排序请求：与 RangeSort.html 的 ExecuteSort 同一处理。
        /// </summary>
        private static void ExecuteRangeSortRequest(JObject payload)
        {
            // The async sort handler runs on the thread pool and this call blocks until it
            // finishes, so exceptions thrown by the handler surface here.
            JToken result = Task.Run(() => HandleRangeSortMessageAsync("ExecuteSort", payload, null, null)).GetAwaiter().GetResult();
            // Only an explicit boolean false counts as failure. A missing or non-boolean success
            // field is treated as success.
            if (result?["success"]?.Type == JTokenType.Boolean && !(bool)result["success"])
            {
                throw new InvalidOperationException(result["message"]?.ToString() ?? "排序失败");
            }
        }
    }

    internal static partial class Globals
    {
        /// <summary>范围排序列表的冻结状态。</summary>
        public static RangeSortListState eApp { get; } = new RangeSortListState();

        internal sealed class RangeSortListState
        {
            /// <summary>
            /// The list starts frozen, so ListReady stays false until ListItemFreeze(false) is
            /// called.
            /// </summary>
            private bool frozen = true;

            /// <summary>列表已解冻、可以读取。</summary>
            public bool ListReady => !frozen;

            public void ListItemFreeze(bool freeze) => frozen = freeze;
        }
    }

    /// <summary>
    /// 传给页面的数据包。
    /// </summary>
    public class Package
    {
        public object Obj { get; set; }
    }
}
