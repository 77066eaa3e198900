/*
 * Closes or saves the workbooks open in the shared Excel application from
 * ExcelHandler.Instance.xlApp, and clears Excel's recent-file list. SaveAndClose saves any unsaved
 * workbook before closing it, NotSaveAndClose asks for confirmation and then discards changes, and
 * BatchSave writes every open workbook as an .xls file into a folder the user picks. The closing
 * and clearing loops walk their 1-based collections from the last index down to 1. Each Close or
 * Delete removes an item and shifts the indexes of the items after it.
 */
using Miravik.Common;
using Microsoft.Office.Interop.Excel;
using Microsoft.Vbe.Interop;
using System;
using System.Windows.Forms;

namespace Miravik.Controls
{
    /// <summary>
    /// 易法院关闭当前文件/所有文件/不保存关闭
    /// </summary>
    public class CloseSaveComponent
    {
        /// <summary>
        /// 保存并关闭
        /// </summary>
        public static void SaveAndClose()
        {
            int index = 0;
            Workbooks workbooks = (Workbooks)ExcelHandler.Instance.xlApp.Workbooks;
            index = (workbooks == null) ? 0 : workbooks.Count;
            // Counting down keeps the remaining indexes valid while closed workbooks drop out; a
            // null collection gives a count of zero, so the loop does not run.
            for (int i = index; i >= 1; i--)
            {
                Workbook workbook = workbooks[i];
                // Saved is true when nothing changed since the last save, so such a workbook is
                // closed without being written again.
                if (workbook.Saved)
                {
                    workbook.Close(System.Type.Missing, System.Type.Missing, System.Type.Missing);
                }
                else
                {
                    workbook.Save();
                    workbook.Close(System.Type.Missing, System.Type.Missing, System.Type.Missing);
                }
            }
        }

        /// <summary>
        /// 不保存并关闭
        /// </summary>
        public static void NotSaveAndClose()
        {
            DialogResult dr = MessageBox.Show("确认不保存关闭所有工作薄？", "易造价", MessageBoxButtons.YesNo);
            if (dr == DialogResult.Yes)
            {
                int index = 0;
                Workbooks workbooks = (Workbooks)ExcelHandler.Instance.xlApp.Workbooks;
                index = (workbooks == null) ? 0 : workbooks.Count;
                for (int i = index; i >= 1; i--)
                {
                    // Passing false as SaveChanges closes the workbook and drops unsaved changes
                    // without a prompt; nothing here runs unless the user answered Yes.
                    workbooks[i].Close(false, System.Type.Missing, System.Type.Missing);
                }
            }
        }

        /// <summary>
        /// 清理文件列表
        /// </summary>
        public static void CleanFileList()
        {
            Microsoft.Office.Interop.Excel.RecentFiles recentFiles = null;

            try
            {
                recentFiles = ExcelHandler.Instance.xlApp.RecentFiles;
                int index = (recentFiles == null) ? 0 : recentFiles.Count;
                for (int i = index; i >= 1; i--)
                {
                    // Each deletion has its own try, so a failing entry is logged and the loop
                    // moves on to the next lower index.
                    try
                    {
                        recentFiles[i].Delete();
                    }
                    catch (Exception ex)
                    {
                        Miravik.Common.LogHelper.Info("删除 Excel 最近文件记录失败，继续处理下一条: " + ex.Message);
                    }
                }
            }
            finally
            {
                // Runs even when reading or deleting entries throws, so the RecentFiles reference
                // is released either way; a null reference is skipped by the helper.
                ReleaseComObject(recentFiles);
            }
        }

        /// <summary>
        /// 批量保存
        /// </summary>
        public static void BatchSave()
        {
            //文件路径浏览器窗体
            FolderBrowserDialog mybrows = new FolderBrowserDialog();

            //描述
            mybrows.Description = "请选择文件夹";

            //是否显示新建文件夹按钮
            mybrows.ShowNewFolderButton = true;

            //选择默认打开路径
            mybrows.RootFolder = Environment.SpecialFolder.MyComputer;

            if (mybrows.ShowDialog() == DialogResult.OK)
            {
                if (!String.IsNullOrEmpty(mybrows.SelectedPath))
                {
                    int fileIndex = 1;
                    try
                    {
                        int index = 0;
                        Workbooks workbooks = (Workbooks)ExcelHandler.Instance.xlApp.Workbooks;
                        index = (workbooks == null) ? 0 : workbooks.Count;
                        // Saving does not remove workbooks from the collection, so this loop can
                        // go forward from 1.
                        for (int i = 1; i <= index; i++)
                        {
                            Workbook workbook = workbooks[i];
                            // An empty Path means the workbook was never saved and its Name has no
                            // extension, so ".xls" is appended directly: "Book1" becomes
                            // "Book1.xls".
                            if (String.IsNullOrEmpty(workbook.Path))
                            {
                                //第一次保存
                                workbook.SaveAs(mybrows.SelectedPath + "\\" + workbook.Name + ".xls",
                                    XlFileFormat.xlWorkbookNormal,
                                    Type.Missing, Type.Missing, Type.Missing, Type.Missing, XlSaveAsAccessMode.xlExclusive, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                            }
                            else
                            {
                                // A saved workbook's extension is stripped first, so "report.xlsx"
                                // is written as "report.xls" in the chosen folder, in the
                                // xlWorkbookNormal format.
                                string name = System.IO.Path.GetFileNameWithoutExtension(workbook.Name);
                                workbook.SaveAs(mybrows.SelectedPath + "\\" + name + ".xls",
                                    XlFileFormat.xlWorkbookNormal,
                                    Type.Missing, Type.Missing, Type.Missing, Type.Missing, XlSaveAsAccessMode.xlExclusive, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                            }
                            fileIndex++;
                        }
                        MessageBox.Show("保存成功", "提示");
                        // Reached only after every workbook was saved; opens the chosen folder
                        // through the shell.
                        System.Diagnostics.Process.Start(mybrows.SelectedPath);
                    }
                    catch (Exception ex)
                    {
                        // The first failing SaveAs ends the loop, and workbooks earlier in the
                        // order stay saved under their new paths.
                        MessageBox.Show("保存失败，失败原因：" + ex.Message, "提示");
                    }
                }
            }
        }

        private static void ReleaseComObject(object comObject)
        {
            // Marshal.ReleaseComObject throws for an object that is not a COM object, so null and
            // managed objects are both skipped.
            if (comObject != null && System.Runtime.InteropServices.Marshal.IsComObject(comObject))
            {
                System.Runtime.InteropServices.Marshal.ReleaseComObject(comObject);
            }
        }
    }
}
