/*
 * Builds a tree of a folder's contents by recursing into every subfolder and storing, for each
 * folder, its name, its file paths and its child nodes in DirectoryFiles.
 */
using System.IO;
using System;
using System.Collections.Generic;

namespace Miravik.Common
{
    public class DirectoryHelper
    {
        /// <summary>
        /// 递归遍历目录结构
        /// </summary>
        /// <param name="folderPath">目录路径</param>
        public static DirectoryFiles TraverseDirectories(string folderPath)
        {
            DirectoryFiles root=new DirectoryFiles();
            // A missing root throws; subfolders come from GetDirectories, so they exist unless
            // they are removed during the walk.
            if (Directory.Exists(folderPath))
            {
                // 获取当前目录下的所有子目录
                string[] directories = Directory.GetDirectories(folderPath);
                root.childs = new List<DirectoryFiles>();
                foreach (var item in directories)
                {
                    root.childs.Add(TraverseDirectories(item));
                }
                // Only the last path segment is kept, so a root path that ends in a separator
                // yields an empty name.
                root.directory = Path.GetFileName(folderPath);
                // GetFiles builds its paths from folderPath, so they are absolute only when the
                // given path is absolute.
                root.files = Directory.GetFiles(folderPath);
            }
            else
            {
                throw new Exception("路径不存在: " + folderPath);
            }
            return root;
        }
    }

    public class DirectoryFiles
    {
        public string  directory { get; set; }

        public string[]  files { get; set; }

        /// <summary>
        /// Every node built by TraverseDirectories has this list set; it is empty, not null, for a
        /// folder without subfolders.
        /// </summary>
        public List<DirectoryFiles> childs { get; set; }
    }
}
