/*
 * Packs a directory tree into a ZIP archive with an .efav extension and reads such archives back.
 * Reading covers extraction, a summary of entries with their compression ratio, and a check that
 * the archive opens. Each public method catches exceptions and reports failure through its result
 * object, or false, instead of throwing. All except IsValidEfavFile also log the error. Entry
 * names are paths relative to the source directory, and extraction skips any entry that would
 * resolve outside the target directory. The three classes at the end are plain result holders.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.IO.Compression;

namespace Miravik.Common
{
    /// <summary>
    /// 压缩文件助手类 - 用于.efav格式的压缩和解压缩操作
    /// </summary>
    public static class MiravikZipHelper
    {
        /// <summary>
        /// 压缩文件为.efav格式
        /// </summary>
        /// <param name="sourcePath">源文件路径</param>
        /// <param name="outputPath">输出.efav文件路径</param>
        /// <returns>压缩结果</returns>
        public static CompressionResult CompressToEfav(string sourcePath, string outputPath)
        {
            try
            {
                // 检查源目录是否存在
                if (!Directory.Exists(sourcePath))
                {
                    return new CompressionResult
                    {
                        Success = false,
                        Message = "源路径不存在: " + sourcePath
                    };
                }

                // 检查输出目录是否存在，如果不存在则创建
                string outputDir = Path.GetDirectoryName(outputPath);
                if (!string.IsNullOrEmpty(outputDir) && !Directory.Exists(outputDir))
                {
                    Directory.CreateDirectory(outputDir);
                }

                // 确保输出路径具有.efav扩展名
                if (!outputPath.EndsWith(".efav", StringComparison.OrdinalIgnoreCase))
                {
                    outputPath = Path.ChangeExtension(outputPath, ".efav");
                }

                // 删除已存在的输出文件
                if (File.Exists(outputPath))
                {
                    File.Delete(outputPath);
                }

                // 创建ZIP压缩文件

                using (FileStream fsOut = new FileStream(outputPath, FileMode.Create))
                using (ZipArchive archive = new ZipArchive(fsOut, ZipArchiveMode.Create))
                {
                    // 获取所有文件并添加到压缩包
                    string[] files = Directory.GetFiles(sourcePath, "*", SearchOption.AllDirectories);

                    // Only files are enumerated, so empty subdirectories are not stored.
                    foreach (string file in files)
                    {
                        string relativePath = GetRelativePath(sourcePath, file);
                        ZipArchiveEntry entry = archive.CreateEntry(relativePath, System.IO.Compression.CompressionLevel.Optimal);

                        using (FileStream fsInput = new FileStream(file, FileMode.Open))
                        using (Stream entryStream = entry.Open())
                        {
                            fsInput.CopyTo(entryStream);
                        }
                    }
                }

                // 获取文件详细信息
                if (File.Exists(outputPath))
                {
                    FileInfo fileInfo = new FileInfo(outputPath);
                    return new CompressionResult
                    {
                        Success = true,
                        Message = "压缩成功，文件大小: " + FormatFileSize(fileInfo.Length),
                        OutputPath = outputPath,
                        FileSize = fileInfo.Length
                    };
                }

                return new CompressionResult
                {
                    Success = false,
                    Message = "压缩文件创建失败"
                };
            }
            catch (Exception ex)
            {
                LogHelper.Error("压缩文件失败: " + ex.Message, ex);
                return new CompressionResult
                {
                    Success = false,
                    Message = "压缩失败: " + ex.Message
                };
            }
        }

        /// <summary>
        /// 解压.efav文件
        /// </summary>
        /// <param name="efavFilePath">.efav文件路径</param>
        /// <param name="extractPath">解压目标路径</param>
        /// <returns>解压结果</returns>
        public static CompressionResult ExtractEfav(string efavFilePath, string extractPath)
        {
            try
            {
                // 检查源文件是否存在
                if (!File.Exists(efavFilePath))
                {
                    return new CompressionResult
                    {
                        Success = false,
                        Message = "源文件不存在: " + efavFilePath
                    };
                }

                // 检查是否为.efav文件
                if (!efavFilePath.EndsWith(".efav", StringComparison.OrdinalIgnoreCase))
                {
                    // The extension check uses the file name only. The content is validated when
                    // ZipArchive opens the stream.
                    return new CompressionResult
                    {
                        Success = false,
                        Message = "文件不是有效的.efav格式"
                    };
                }

                // 检查解压目标路径是否存在，如果不存在则创建
                if (!Directory.Exists(extractPath))
                {
                    Directory.CreateDirectory(extractPath);
                }

                // 解压文件
                using (FileStream fsInput = new FileStream(efavFilePath, FileMode.Open))
                using (ZipArchive archive = new ZipArchive(fsInput, ZipArchiveMode.Read))
                {
                    int fileCount = 0;
                    long totalSize = 0;
                    // extractRoot ends in exactly one separator, so a sibling such as C:\out2 does
                    // not pass the prefix test against C:\out.
                    string extractRoot = Path.GetFullPath(extractPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        // GetFullPath collapses .. segments, so an entry like ..\x.txt resolves
                        // outside the root and is skipped. If an entry name is rooted, Combine
                        // discards extractPath, and that entry is skipped as well.
                        string destinationPath = Path.GetFullPath(Path.Combine(extractPath, entry.FullName));

                        // 跳过指向解压目录之外的条目
                        if (!destinationPath.StartsWith(extractRoot, StringComparison.OrdinalIgnoreCase))
                        {
                            // Skipped entries are not counted in fileCount or totalSize.
                            continue;
                        }

                        // 确保目标目录存在
                        string directoryPath = Path.GetDirectoryName(destinationPath);
                        if (!string.IsNullOrEmpty(directoryPath) && !Directory.Exists(directoryPath))
                        {
                            Directory.CreateDirectory(directoryPath);
                        }

                        // 解压文件
                        using (Stream entryStream = entry.Open())
                        using (FileStream fsOutput = new FileStream(destinationPath, FileMode.Create))
                        {
                            entryStream.CopyTo(fsOutput);
                            // totalSize adds each entry's uncompressed Length as recorded in the
                            // archive.
                            totalSize += entry.Length;
                        }

                        fileCount++;
                    }

                    // OutputPath reports extractPath as it was passed, not its full path.
                    return new CompressionResult
                    {
                        Success = true,
                        Message = string.Format("解压成功，共解压 {0} 个文件，总大小: {1}", fileCount, FormatFileSize(totalSize)),
                        OutputPath = extractPath,
                        FileCount = fileCount,
                        FileSize = totalSize
                    };
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("解压文件失败: " + ex.Message, ex);
                return new CompressionResult
                {
                    Success = false,
                    Message = "解压失败: " + ex.Message
                };
            }
        }

        /// <summary>
        /// 获取.efav文件信息
        /// </summary>
        /// <param name="efavFilePath">.efav文件路径</param>
        /// <returns>文件信息</returns>
        public static MiravikFileInfo GetEfavFileInfo(string efavFilePath)
        {
            try
            {
                if (!File.Exists(efavFilePath))
                {
                    return new MiravikFileInfo
                    {
                        Success = false,
                        Message = "文件不存在: " + efavFilePath
                    };
                }

                if (!efavFilePath.EndsWith(".efav", StringComparison.OrdinalIgnoreCase))
                {
                    return new MiravikFileInfo
                    {
                        Success = false,
                        Message = "文件不是有效的.efav格式"
                    };
                }

                using (FileStream fs = new FileStream(efavFilePath, FileMode.Open))
                using (ZipArchive archive = new ZipArchive(fs, ZipArchiveMode.Read))
                {
                    FileInfo fileInfo = new FileInfo(efavFilePath);
                    // The entries are copied into a list, and the projection below ends in ToList.
                    // Both happen inside the using block, so no entry is read after the archive is
                    // disposed.
                    List<ZipArchiveEntry> entries = archive.Entries.ToList();

                    // CreatedTime and ModifiedTime are the file's local times. Message is left
                    // unset on success.
                    return new MiravikFileInfo
                    {
                        Success = true,
                        FilePath = efavFilePath,
                        FileSize = fileInfo.Length,
                        FileCount = entries.Count,
                        CompressionRatio = CalculateCompressionRatio(entries),
                        CreatedTime = fileInfo.CreationTime,
                        ModifiedTime = fileInfo.LastWriteTime,
                        Entries = entries.Select(e => new MiravikEntryInfo
                        {
                            Name = e.Name,
                            FullName = e.FullName,
                            Length = e.Length,
                            CompressedLength = e.CompressedLength
                        }).ToList()
                    };
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("获取文件信息失败: " + ex.Message, ex);
                return new MiravikFileInfo
                {
                    Success = false,
                    Message = "获取文件信息失败: " + ex.Message
                };
            }
        }

        /// <summary>
        /// 验证.efav文件完整性
        /// </summary>
        /// <param name="efavFilePath">.efav文件路径</param>
        /// <returns>验证结果</returns>
        public static bool IsValidEfavFile(string efavFilePath)
        {
            // This only proves that the archive's entry list can be read. No entry data is
            // decompressed or checked, so a damaged entry can still give true.
            try
            {
                if (!File.Exists(efavFilePath))
                {
                    return false;
                }

                if (!efavFilePath.EndsWith(".efav", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                using (FileStream fs = new FileStream(efavFilePath, FileMode.Open))
                using (ZipArchive archive = new ZipArchive(fs, ZipArchiveMode.Read))
                {
                    // 尝试读取条目，如果不抛出异常则认为文件有效
                    _ = archive.Entries;
                    return true;
                }
            }
            catch
            {
                // Any failure, including a locked file or a non-ZIP file, returns false without
                // logging.
                return false;
            }
        }

        /// <summary>
        /// 获取相对路径
        /// </summary>
        private static string GetRelativePath(string basePath, string fullPath)
        {
            // The appended separator makes MakeRelativeUri treat basePath as a directory; without
            // it, the last folder would be dropped from the relative result. UnescapeDataString
            // undoes Uri's percent-encoding, so a%20b.txt becomes a b.txt again.
            Uri baseUri = new Uri(basePath + Path.DirectorySeparatorChar);
            Uri fullUri = new Uri(fullPath);
            return Uri.UnescapeDataString(baseUri.MakeRelativeUri(fullUri).ToString())
                     .Replace('/', Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// 格式化文件大小
        /// </summary>
        private static string FormatFileSize(long bytes)
        {
            string[] sizes = { "B", "KB", "MB", "GB", "TB" };
            double len = bytes;
            int order = 0;

            // Divides by 1024 until the value is under 1024 or the unit reaches TB, then prints up
            // to two decimals. For example, 500 gives 500 B, 1536 gives 1.5 KB, and 1048576 gives
            // 1 MB.
            while (len >= 1024 && order < sizes.Length - 1)
            {
                order++;
                len = len / 1024;
            }

            return string.Format("{0:0.##} {1}", len, sizes[order]);
        }

        /// <summary>
        /// 计算压缩率
        /// </summary>
        private static double CalculateCompressionRatio(List<ZipArchiveEntry> entries)
        {
            // The result is compressed size as a percentage of original size, rounded to two
            // decimals, so smaller means better compression. For example, 1000 bytes stored in 250
            // gives 25. An empty archive, or one whose entries are all zero length, gives 0.
            if (entries.Count == 0)
            {
                return 0;
            }

            long totalOriginal = entries.Sum(e => e.Length);
            long totalCompressed = entries.Sum(e => e.CompressedLength);

            if (totalOriginal == 0)
            {
                return 0;
            }

            return Math.Round((double)totalCompressed / totalOriginal * 100, 2);
        }
    }

    /// <summary>
    /// 压缩结果类
    /// </summary>
    public class CompressionResult
    {
        public bool Success { get; set; }
        /// <summary>
        /// Message is set on every failure. It is set on success only by the two compress and
        /// extract methods.
        /// </summary>
        public string Message { get; set; }
        public string OutputPath { get; set; }
        /// <summary>
        /// FileSize is the archive's size after compression, but the sum of the entries'
        /// uncompressed lengths after extraction.
        /// </summary>
        public long FileSize { get; set; }
        /// <summary>
        /// Only ExtractEfav sets FileCount; CompressToEfav leaves it at 0.
        /// </summary>
        public int FileCount { get; set; }
    }

    /// <summary>
    /// .efav文件信息类
    /// </summary>
    public class MiravikFileInfo
    {
        public bool Success { get; set; }
        /// <summary>
        /// GetEfavFileInfo sets Message only on failure.
        /// </summary>
        public string Message { get; set; }
        public string FilePath { get; set; }
        public long FileSize { get; set; }
        public int FileCount { get; set; }
        /// <summary>
        /// CompressionRatio is a percentage, and it is 0 when there is nothing to measure.
        /// </summary>
        public double CompressionRatio { get; set; }
        public DateTime CreatedTime { get; set; }
        public DateTime ModifiedTime { get; set; }
        /// <summary>
        /// Entries is null in failure results.
        /// </summary>
        public List<MiravikEntryInfo> Entries { get; set; }
    }

    /// <summary>
    /// 条目信息类
    /// </summary>
    public class MiravikEntryInfo
    {
        /// <summary>
        /// Name is the last part of the entry path and is empty for directory entries. FullName is
        /// the full stored path.
        /// </summary>
        public string Name { get; set; }
        public string FullName { get; set; }
        public long Length { get; set; }
        public long CompressedLength { get; set; }
    }
}
