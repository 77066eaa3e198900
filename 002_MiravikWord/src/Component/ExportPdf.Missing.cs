/*
 * Lists the documents open in Word as export items and resolves an item back to a Word document
 * when exporting. Saved documents are keyed and found by full path. Unsaved documents are keyed by
 * their 1-based position in Documents. ResolveDocument reuses a document already open under the
 * same path and otherwise opens the file read-only and hidden. It reports that through opened so
 * the caller knows it must close it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Miravik.Common;

namespace Miravik.Word.Component
{
    using Word = Microsoft.Office.Interop.Word;

    public partial class ExportPdf
    {
        /// <summary>
        /// 当前已打开的 Word 文档，每个一项；只有活动文档默认勾选。
        /// 已保存的文档以路径为键，未保存的以打开序号为键。
        /// </summary>
        private static List<ExportPdfItem> GetOpenDocumentItems()
        {
            var items = new List<ExportPdfItem>();
            // Falls back to the application held by WordHandler when the STA handler returns none.
            var app = WordStaHandler.Instance.GetApplication() ?? WordHandler.Instance?.wordApp;
            if (app?.Documents == null)
            {
                return items;
            }

            Word.Document active = null;
            // If ActiveDocument throws, active stays null and no item starts selected.
            try { active = app.ActiveDocument; } catch { }

            for (int i = 1; i <= app.Documents.Count; i++)
            {
                Word.Document doc = app.Documents[i];
                // Items with zero pages are listed but marked invalid, with an end page of 0.
                var pages = SafePageCount(doc);
                var fullName = SafeFullName(doc);
                items.Add(new ExportPdfItem
                {
                    Key = string.IsNullOrWhiteSpace(fullName) ? "open:" + i : "path:" + fullName,
                    SourceType = string.IsNullOrWhiteSpace(fullName) ? "open" : "path",
                    OpenIndex = i,
                    Name = SafeName(doc),
                    Path = fullName,
                    PageCount = pages,
                    StartPage = 1,
                    EndPage = pages,
                    Selected = ReferenceEquals(doc, active),
                    Status = pages > 0 ? "校验成功" : "没有可导出的页面",
                    Valid = pages > 0
                });
            }

            return items;
        }

        /// <summary>
        /// 在已打开的文档中按完整路径（不区分大小写）查找；找不到返回 null。
        /// </summary>
        private static Word.Document FindOpenDocument(Word.Application app, string path)
        {
            if (app?.Documents == null || string.IsNullOrWhiteSpace(path))
            {
                return null;
            }

            // Both sides go through GetFullPath and a case-insensitive compare, so a relative path
            // or a different letter case still matches the same open file.
            var full = Path.GetFullPath(path);
            for (int i = 1; i <= app.Documents.Count; i++)
            {
                Word.Document doc = app.Documents[i];
                var existing = SafeFullName(doc);
                if (!string.IsNullOrWhiteSpace(existing) && string.Equals(Path.GetFullPath(existing), full, StringComparison.OrdinalIgnoreCase))
                {
                    return doc;
                }
            }

            return null;
        }

        /// <summary>
        /// 导出项对应的文档：有路径时优先用已打开的同一文件，否则只读隐藏打开（opened = true，由调用方关闭）；
        /// 未保存的文档按打开序号取。
        /// </summary>
        private static Word.Document ResolveDocument(Word.Application app, ExportPdfItem item, out bool opened)
        {
            opened = false;
            if (!string.IsNullOrWhiteSpace(item.Path))
            {
                // Reusing the open document avoids opening the file twice. opened stays false, so
                // the caller does not close a document the user has open.
                var existing = FindOpenDocument(app, item.Path);
                if (existing != null)
                {
                    return existing;
                }

                // A path whose file no longer exists yields null rather than an open attempt.
                if (!File.Exists(item.Path))
                {
                    return null;
                }

                object filePath = item.Path;
                object readOnly = true;
                object visible = false;
                // Opened read-only and invisible; opened = true tells the caller it owns this
                // document and must close it.
                var doc = app.Documents.Open(ref filePath, ReadOnly: ref readOnly, Visible: ref visible);
                opened = true;
                return doc;
            }

            // The bounds check guards against an index beyond the current Documents count,
            // returning null instead of throwing.
            if (item.OpenIndex > 0 && item.OpenIndex <= app.Documents.Count)
            {
                return app.Documents[item.OpenIndex];
            }

            return null;
        }
    }
}
