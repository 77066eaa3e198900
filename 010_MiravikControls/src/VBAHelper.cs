/*
 * Loads .bas macro files into the active Excel workbook, runs them and removes the modules again.
 * The import path asks for confirmation, imports the file, and runs the procedure whose name
 * equals the file name inside the module of that name. Afterwards it removes the component, and it
 * also does so when any step fails. A separate entry point reads a VBA directory from the INI
 * settings and removes, by file name, every component matching a .bas file there. Each VBComponent
 * and VBComponents wrapper used during removal is released.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Miravik.Common;
using Microsoft.Office.Interop.Excel;
using Microsoft.Vbe.Interop;

namespace Miravik.Controls
{
    /// <summary>
    /// VBA组件帮助类，提供Excel VBA组件的导入和导出功能
    /// </summary>
    public class VBAHelper
    {
        /// <summary>
        /// All operations go through this application. Removal uses its VBE.ActiveVBProject, while
        /// import uses ActiveWorkbook.VBProject.
        /// </summary>
        private Microsoft.Office.Interop.Excel.Application ExcelApp;

        /// <summary>
        /// 初始化VBAHelper类的新实例
        /// </summary>
        /// <param name="application">Excel应用程序对象</param>
        public VBAHelper(Microsoft.Office.Interop.Excel.Application application)
        {
            ExcelApp = application;
        }


        /// <summary>
        /// Excel中加载bas文件
        /// </summary>
        /// <param name="vbaCodeFilePath">VBA代码文件路径</param>
        public void ImportVBAFile(string vbaCodeFilePath)
        {
            // VBA bas文件不存在时提示用户联系技术人员处理
            if (string.IsNullOrEmpty(vbaCodeFilePath) || !File.Exists(vbaCodeFilePath))
            {
                MessageBox.Show("VBA bas文件不存在，请联系技术人员处理。", MiravikInfo.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Declared outside the try so that the catch can still remove whatever was imported
            // under this name.
            string name = "";
            try
            {
                name = Path.GetFileNameWithoutExtension(vbaCodeFilePath);
                DialogResult dialogResult = MessageBox.Show("确定加载并执行 VBA宏 " + name + " 吗？", MiravikInfo.ProductName, MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
                if (dialogResult == DialogResult.OK)
                {
                    var VBE = ExcelApp.VBE;
                    var workbook = ExcelApp.ActiveWorkbook;
                    VBComponents components = workbook.VBProject.VBComponents;
                    components.Import(vbaCodeFilePath);
                    // The macro is addressed as "Module.Procedure" with both parts equal to the
                    // file name. For "Fix.bas" that is "Fix.Fix". The 30 Type.Missing values fill
                    // Application.Run's optional argument slots.
                    ExcelApp.Run(name + "." + name, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                    RemoveVBAComponenents(name);
                }
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog(ex.Message);
                // Cleanup after a failure uses the same name. If the failure came before the name
                // was set, the empty string is passed, and it matches any component by substring.
                RemoveVBAComponenents(name);
            }
        }

        /// <summary>
        /// 移除所有VBA组件
        /// </summary>
        public void RemoveVBAComponenents()
        {
            // When the configured directory does not already contain the install path, it is
            // combined with that path. An absolute path elsewhere stays absolute, because
            // Path.Combine keeps a rooted second argument.
            string dir_path = MiravikInfo.CurrentPath;
            string vba_path = @"Resources\data\vba";
            // 尝试从配置文件获取VBA目录
            vba_path = IniFunction.getString("MiravikGeneralSetting", "VBADirectory", null, IniFunction.FileName);

            // 确保路径是完整路径
            if (!vba_path.Contains(dir_path))
            {
                vba_path = Path.Combine(dir_path, vba_path);
            }

            if (Directory.Exists(vba_path))
            {
                DirectoryFiles df = DirectoryHelper.TraverseDirectories(vba_path);
                if (df != null)
                {
                    // Each child directory is handled by the DirectoryFiles overload, which looks
                    // only at that child's own files and does not go deeper.
                    foreach (DirectoryFiles file in df.childs)
                    {
                        RemoveVBAComponenents(file);
                    }
                }

                string name = "";
                if (df.files != null)
                {
                    foreach (string file in df.files)
                    {
                        // The extension check ignores case, so ".BAS" files also count.
                        if (Path.GetExtension(file).ToLower() == ".bas")
                        {
                            name = Path.GetFileNameWithoutExtension(file);
                            RemoveVBAComponenents(name);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 移除指定目录下的VBA组件
        /// </summary>
        /// <param name="p_DirectoryFiles">目录文件对象</param>
        private void RemoveVBAComponenents(DirectoryFiles p_DirectoryFiles)
        {
            // 处理当前目录下的VBA文件
            if (p_DirectoryFiles.files == null)
            {
                return;
            }
            foreach (string file in p_DirectoryFiles.files)
            {
                if (Path.GetExtension(file).ToLower() == ".bas")
                {
                    string name = Path.GetFileNameWithoutExtension(file);
                    RemoveVBAComponenents(name);
                }
            }
        }

        /// <summary>
        /// 根据VBA组件名称移除指定的VBA组件
        /// </summary>
        /// <param name="p_VBAName">VBA组件名称</param>
        private void RemoveVBAComponenents(string p_VBAName)
        {

            VBComponents components = null;
            try
            {
                components = ExcelApp.VBE.ActiveVBProject.VBComponents;
                for (int i = components.Count; i >= 1; i--) // 从后往前遍历以避免索引越界
                {
                    VBComponent component = null;
                    try
                    {
                        // 通过索引而不是迭代器访问以更好地控制COM对象
                        component = components.Item(i);

                        if (component != null && component.Name.Contains(p_VBAName))
                        {
                            // Breaking right after Remove means the loop never reads from the
                            // collection after it has changed.
                            components.Remove(component);
                            // 找到并移除后跳出循环
                            break;
                        }
                    }
                    finally
                    {
                        // 确保每个component对象都被释放
                        ReleaseComObject(component);
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog(ex.Message);
            }
            finally
            {
                // 释放components对象
                ReleaseComObject(components);
            }
        }

        /// <summary>
        /// 释放COM对象，确保资源正确释放
        /// </summary>
        /// <param name="value">要释放的COM对象</param>
        private static void ReleaseComObject(object value)
        {
            if (value == null)
                return;

            if (System.Runtime.InteropServices.Marshal.IsComObject(value))
            {
                try
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(value);
                }
                catch (Exception ex)
                {
                    // 记录释放COM对象时的异常
                    LogHelper.WriteLog(ex.Message);
                }
            }
        }


    }
}
