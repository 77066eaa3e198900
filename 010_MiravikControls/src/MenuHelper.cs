/*
 * Builds the XML for a dynamic Ribbon menu of VBA macros. It finds the VBA folder from the ini
 * file, writing a relative default if none is set, and resolves relative paths against
 * MiravikInfo.CurrentPath or the app base directory. The menu opens with a settings button. Each
 * subfolder then gets a titled separator, and every .bas file becomes a BtnVBA_Click button whose
 * tag carries the file's full path. Control ids come from fresh GUIDs, so they differ on every
 * call.
 */
using System;
using System.IO;
using System.Security;
using System.Text;
using Miravik.Common;

namespace Miravik.Controls
{
    /// <summary>
    /// Ribbon 顶部菜单辅助类。
    /// </summary>
    public class MenuHelper
    {
        /// <summary>
        /// 生成 VBA 菜单 XML。
        /// </summary>
        public static string GetVBAMenu()
        {
            string basePath = string.IsNullOrWhiteSpace(MiravikInfo.CurrentPath)
                ? AppDomain.CurrentDomain.BaseDirectory
                : MiravikInfo.CurrentPath;

            string vbaDirectory = IniFunction.getString("MiravikGeneralSetting", "VBADirectory", null, IniFunction.FileName);
            if (string.IsNullOrWhiteSpace(vbaDirectory))
            {
                vbaDirectory = Path.Combine("Resources", "data", "vba");
                // The default is stored in its relative form, because it is written before the
                // path is resolved against basePath below.
                IniFunction.writeString("MiravikGeneralSetting", "VBADirectory", vbaDirectory, IniFunction.FileName);
            }

            StringBuilder menuXml = new StringBuilder();
            menuXml.Append("<menu xmlns='http://schemas.microsoft.com/office/2009/07/customui'>");

            menuXml.AppendFormat("<menuSeparator id='sep{0}' title='VBA代码设置'/>", Guid.NewGuid().ToString("N"));
            menuXml.AppendFormat("<button id='btn{0}' label='VBA路径设置' tag='表格加强*VBA路径设置' screentip='基本设置中，设置VBA代码路径' onAction='SettingsPanel_Click' />", Guid.NewGuid().ToString("N"));
            menuXml.AppendFormat("<menuSeparator id='sep{0}'/>", Guid.NewGuid().ToString("N"));

            // Resolution happens after the settings entries are appended, so those entries appear
            // even when the folder does not exist.
            if (!Path.IsPathRooted(vbaDirectory))
            {
                vbaDirectory = Path.Combine(basePath, vbaDirectory);
            }

            if (Directory.Exists(vbaDirectory))
            {
                DirectoryFiles rootDirs = DirectoryHelper.TraverseDirectories(vbaDirectory);
                if (rootDirs?.childs != null)
                {
                    foreach (DirectoryFiles dirFiles in rootDirs.childs)
                    {
                        // Subfolder sections are appended before the root folder's own files, so
                        // root-level macros come last in the menu.
                        menuXml.Append(GetMenuXml(dirFiles));
                    }
                }

                string nodeName = "";
                if (rootDirs?.files != null)
                {
                    foreach (string file in rootDirs.files)
                    {
                        // Lower-casing makes ".BAS" match too; any other file type is left out.
                        if (Path.GetExtension(file).ToLower() == ".bas")
                        {
                            nodeName = Path.GetFileNameWithoutExtension(file);
                            // The label is the bare file name and the tag is the file path, both
                            // escaped so quotes or ampersands cannot break the attribute.
                            menuXml.AppendFormat("<button id='btn{0}' label='{1}' tag='{2}' onAction='BtnVBA_Click' />",
                                Guid.NewGuid().ToString("N"),
                                EscapeXmlAttribute(nodeName),
                                EscapeXmlAttribute(file));
                        }
                    }
                }
            }

            menuXml.Append("</menu>");

            return menuXml.ToString();
        }

        /// <summary>
        /// 递归生成目录及其下 VBA 文件的菜单节点。
        /// </summary>
        private static string GetMenuXml(DirectoryFiles directoryFiles)
        {
            if (directoryFiles == null)
            {
                return string.Empty;
            }

            // Each folder becomes a separator titled by its directory value, followed by its files
            // and then its children, so nesting is flattened into one menu level.
            string xml = "<menuSeparator id='sep{0}' title='{1}'/>";
            xml = string.Format(xml,
                Guid.NewGuid().ToString("N"),
                EscapeXmlAttribute(directoryFiles.directory));

            string nodeName = "";
            if (directoryFiles.files != null)
            {
                foreach (string file in directoryFiles.files)
                {
                    if (Path.GetExtension(file).ToLower() == ".bas")
                    {
                        nodeName = Path.GetFileNameWithoutExtension(file);
                        xml += string.Format(
                            "<button id='btn{0}' label='{1}' tag='{2}' onAction='BtnVBA_Click' />",
                            Guid.NewGuid().ToString("N"),
                            EscapeXmlAttribute(nodeName),
                            EscapeXmlAttribute(file));
                    }
                }
            }

            if (directoryFiles.childs != null)
            {
                foreach (DirectoryFiles child in directoryFiles.childs)
                {
                    xml += GetMenuXml(child);
                }
            }

            return xml;
        }

        private static string EscapeXmlAttribute(string value)
        {
            // A null value becomes an empty attribute instead of failing inside Escape.
            return SecurityElement.Escape(value ?? string.Empty);
        }
    }
}
