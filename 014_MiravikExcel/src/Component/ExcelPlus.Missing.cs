/*
 * Adds the right-column content as a comment on the selection: the page payload's prefix,
 * appendRight and shapeType are read and passed with the current Excel application to the overload
 * that does the work.
 */
using System;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json.Linq;

namespace Miravik.Excel.Component
{
    partial class ExcelPlus
    {
        /// <summary>
        /// 按页面参数（prefix、appendRight、shapeType）把右列内容加为选区批注
        /// </summary>
        public static CommentOperationResult AddRightColumnCommentToSelection(JToken payload)
        {
            // A null payload or a missing field falls back to an empty prefix, false and shape
            // type 0.
            return AddRightColumnCommentToSelection(
                Miravik.Common.ExcelHandler.Instance.xlApp,
                payload?.Value<string>("prefix") ?? "",
                payload?.Value<bool?>("appendRight") ?? false,
                payload?.Value<int?>("shapeType") ?? 0);
        }
    }
}
