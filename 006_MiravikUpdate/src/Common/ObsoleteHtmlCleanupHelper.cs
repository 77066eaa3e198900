/*
 * Deletes a fixed list of outdated HTML files from an install folder, once per install. Cleanup
 * stops if a marker file under Settings already exists. Otherwise it tries each listed path
 * through TryDelete, then writes the marker whatever the results, so files that failed to delete
 * are not retried later. Errors are caught and logged rather than thrown.
 */
using System;
using System.IO;
using Miravik.Common;

namespace Miravik.Update.Common
{
    public static class ObsoleteHtmlCleanupHelper
    {
        private const string CleanupId = "obsolete-html-20260707";

        private static readonly string[] ObsoleteRelativePaths = new[]
        {
            @"ExcelHtml\CharacterExtraction.html",
            @"ExcelHtml\ExcelComment.html",
            @"ExcelHtml\ExcelCommentV2.html",
            @"ExcelHtml\ExcelInsertRowsCols.html",
            @"ExcelHtml\ExcelSettings.html",
            @"ExcelHtml\RandomDataWeb.html",
            @"ExcelHtml\RandomDataWebV2.html",
            @"ExcelHtml\RowHeightAdjustment.html",
            @"ExcelHtml\SmartTextNumberingV2.html",
            @"ExcelHtml\AiChatExcel copy.html"
        };

        public static void Cleanup(string installRoot)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(installRoot))
                {
                    return;
                }

                // The path is made full and trailing separators are removed, so C:\App\ and C:\App
                // give the same root and marker location.
                var root = Path.GetFullPath(installRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                if (!Directory.Exists(root))
                {
                    return;
                }

                var markerPath = GetMarkerPath(root);
                if (File.Exists(markerPath))
                {
                    LogHelper.Info("Obsolete html cleanup skipped, marker exists: " + markerPath);
                    return;
                }

                var deleted = 0;
                foreach (var relativePath in ObsoleteRelativePaths)
                {
                    // The count includes only files that existed and were removed.
                    if (TryDelete(root, relativePath))
                    {
                        deleted++;
                    }
                }

                WriteMarker(markerPath);
                LogHelper.Info("Obsolete html cleanup finished, deleted=" + deleted);
            }
            catch (Exception ex)
            {
                LogHelper.Info("Obsolete html cleanup failed: " + ex.Message);
            }
        }

        private static bool TryDelete(string installRoot, string relativePath)
        {
            try
            {
                // Resolving the combined path lets IsChildPath reject any entry whose .. segments
                // lead outside the root.
                var fullPath = Path.GetFullPath(Path.Combine(installRoot, relativePath));
                if (!IsChildPath(installRoot, fullPath))
                {
                    LogHelper.Warn("Obsolete html cleanup skipped unsafe path: " + relativePath);
                    return false;
                }

                if (!File.Exists(fullPath))
                {
                    return false;
                }

                // Clearing attributes lets a read-only file be deleted.
                File.SetAttributes(fullPath, FileAttributes.Normal);
                File.Delete(fullPath);
                LogHelper.Info("Deleted obsolete html: " + relativePath);
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Warn("Delete obsolete html failed: " + relativePath + ", " + ex.Message);
                return false;
            }
        }

        private static bool IsChildPath(string root, string fullPath)
        {
            // The added separator stops a sibling such as C:\App2 from matching root C:\App; the
            // comparison ignores case.
            var normalizedRoot = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return fullPath.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase);
        }

        private static string GetMarkerPath(string installRoot)
        {
            return Path.Combine(installRoot, "Settings", CleanupId + ".done");
        }

        private static void WriteMarker(string markerPath)
        {
            try
            {
                var directory = Path.GetDirectoryName(markerPath);
                // Folder creation is skipped when the path has no directory part; a failed marker
                // write is only logged, so the whole cleanup runs again next time.
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // The content is just the write time; only the file's existence is ever checked.
                File.WriteAllText(markerPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            }
            catch (Exception ex)
            {
                LogHelper.Warn("Write obsolete html cleanup marker failed: " + ex.Message);
            }
        }
    }
}
