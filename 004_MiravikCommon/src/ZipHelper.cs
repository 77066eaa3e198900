/*
 * Wraps SharpZipLib to pack a file or folder into a zip and to unpack one. Compress uses FastZip
 * for folders and writes a single entry itself for a lone file; Decompress picks, by whether the
 * destination is an existing folder, between extracting everything through UnZip and writing only
 * the archive's first file entry to the destination path. UnZip recreates the archive's folder
 * tree under the target folder and restores each file's timestamp.
 */
using System;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;

namespace Miravik.Common
{
    /// <summary>
    /// Zip 压缩/解压帮助类
    /// </summary>
    public static class ZipHelper
    {
        /// <summary>
        /// 压缩文件或文件夹为 zip
        /// </summary>
        /// <param name="source">源文件或文件夹</param>
        /// <param name="zipPath">生成的 zip 路径（已存在则覆盖）</param>
        public static void Compress(string source, string zipPath)
        {
            // The zip's parent folder is created first so both branches can create the file;
            // File.Create fails on a missing folder.
            string directory = Path.GetDirectoryName(Path.GetFullPath(zipPath));
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                Directory.CreateDirectory(directory);

            if (Directory.Exists(source))
            {
                // Recursion is on and the file filter is null, so every file under source is
                // packed.
                new FastZip().CreateZip(zipPath, source, true, null);
                return;
            }
            if (!File.Exists(source))
                throw new FileNotFoundException("要压缩的文件不存在", source);

            using (var output = new ZipOutputStream(File.Create(zipPath)))
            {
                // Level 9 is the strongest Deflate setting; the entry is named by file name alone,
                // so the archive holds no folder path, and it keeps the source's last-write time.
                output.SetLevel(9);
                var entry = new ZipEntry(Path.GetFileName(source)) { DateTime = File.GetLastWriteTime(source) };
                output.PutNextEntry(entry);
                using (FileStream input = File.OpenRead(source))
                {
                    input.CopyTo(output);
                }
                output.CloseEntry();
            }
        }

        /// <summary>
        /// 解压 zip：目标是已存在的文件夹时解压全部内容到其中，否则把压缩包中的第一个文件解压为该文件
        /// </summary>
        /// <param name="zipPath">zip 路径</param>
        /// <param name="destination">目标文件夹或目标文件</param>
        public static void Decompress(string zipPath, string destination)
        {
            if (Directory.Exists(destination))
            {
                UnZip(zipPath, destination, "", true);
                return;
            }

            using (var zip = new ZipFile(zipPath))
            {
                foreach (ZipEntry entry in zip)
                {
                    // Folder entries are skipped and the loop returns after the first file, so
                    // later files are ignored; an archive with no file entries falls through to
                    // the exception.
                    if (!entry.IsFile) continue;
                    string directory = Path.GetDirectoryName(Path.GetFullPath(destination));
                    if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                        Directory.CreateDirectory(directory);
                    using (Stream input = zip.GetInputStream(entry))
                    using (FileStream output = File.Create(destination))
                    {
                        input.CopyTo(output);
                    }
                    return;
                }
            }
            throw new InvalidDataException("压缩包中没有文件: " + zipPath);
        }

        /// <summary>
        /// 解压 zip 全部内容到文件夹
        /// </summary>
        /// <param name="zipPath">zip 路径</param>
        /// <param name="targetDirectory">目标文件夹</param>
        /// <param name="password">密码，空字符串表示无密码</param>
        /// <param name="overwrite">已存在的文件是否覆盖</param>
        public static void UnZip(string zipPath, string targetDirectory, string password, bool overwrite)
        {
            if (!File.Exists(zipPath))
                throw new FileNotFoundException("压缩文件不存在", zipPath);
            Directory.CreateDirectory(targetDirectory);

            using (var zip = new ZipFile(zipPath))
            {
                if (!string.IsNullOrEmpty(password))
                    zip.Password = password;

                foreach (ZipEntry entry in zip)
                {
                    // Backslashes become '/' and then the platform separator, so archives written
                    // with either style land in the same folders.
                    string name = entry.Name.Replace('\\', '/');
                    string target = Path.Combine(targetDirectory, name.Replace('/', Path.DirectorySeparatorChar));
                    if (entry.IsDirectory)
                    {
                        Directory.CreateDirectory(target);
                        continue;
                    }
                    if (!entry.IsFile) continue;
                    // With overwrite false an existing file is left as it is and its timestamp is
                    // not touched.
                    if (!overwrite && File.Exists(target)) continue;

                    string directory = Path.GetDirectoryName(target);
                    if (!string.IsNullOrEmpty(directory))
                        Directory.CreateDirectory(directory);
                    using (Stream input = zip.GetInputStream(entry))
                    using (FileStream output = File.Create(target))
                    {
                        input.CopyTo(output);
                    }
                    File.SetLastWriteTime(target, entry.DateTime);
                }
            }
        }
    }
}
