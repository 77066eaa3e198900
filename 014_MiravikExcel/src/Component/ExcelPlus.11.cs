/*
 * Runs batch operations on the cell comments of the active Excel worksheet: it rewrites their
 * font, replaces their autoshape, rescales them, and adds or strips a leading author signature.
 * ScanSheetCommentsFont only enumerates and logs commented cells. Every other public entry point
 * passes a per-cell lambda to ProcessAllComments, either directly or through ManageCommentAuthors.
 * ProcessAllComments walks the used range cell by cell and calls the lambda only where a comment
 * exists. A failure in one cell is caught and logged, and the walk goes on. A failure of the walk
 * itself is rethrown to the entry point, which logs it and shows an error through the optional
 * MsgBox. Adding a signature first resolves an author string through
 * GetAuthorFromApplicationSettings and FormatAuthorName.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Miravik.Common;
using Microsoft.Office.Interop.Excel;
using Application = Microsoft.Office.Interop.Excel.Application;

namespace Miravik.Excel.Component
{
    /// <summary>
    /// Excel 动态链接库功能扩展类
    /// 提供额外的Excel操作功能，包括扫描、修改批注、管理作者等
    /// </summary>
    internal partial class ExcelPlus
    {
        #region 批注字体格式管理

        /// <summary>
        /// 编辑或折叠过批注里的非制定字体红字，改为👇
        /// 扫描批注里的字体格式，确保满足模板要求，如宋体、常规字体、黑色字体
        /// </summary>
        public void ScanSheetCommentsFont()
        {
            // The sheet comes from the add-in's current Excel instance. The as-cast yields null
            // when the active sheet is not a Worksheet, such as a chart sheet, and the method then
            // returns without logging or showing anything.
            Application excelApp = Globals.MixContext.CurrentExcelApp;
            Worksheet? worksheet = excelApp.ActiveSheet as Worksheet;
            if (worksheet == null) return;

            worksheet.Activate();

            try
            {
                // Enumerating a Range with foreach yields its cells one at a time. Each cell is
                // checked for a comment, and its address in the default absolute form, such as
                // $B$3, is collected.
                Range usedRange = worksheet.UsedRange;
                List<string> commentCells = new List<string>();

                // 查找所有包含批注的单元格
                foreach (Range cell in usedRange)
                {
                    if (cell.Comment != null)
                    {
                        commentCells.Add(cell.Address);
                        LogHelper.Info($"发现批注单元格: {cell.Address}");
                    }
                }

                // The scan ends with this count in the log. No comment font is read or written.
                LogHelper.Info($"共找到 {commentCells.Count} 个批注单元格");
            }
            catch (Exception ex)
            {
                // Any COM error stops the scan and is both logged and reported through MsgBox; the
                // message box is skipped when MsgBox is null.
                LogHelper.Info($"扫描批注字体时发生错误: {ex.Message}");
                Globals.MixContext.MsgBox?.Error($"扫描批注字体时发生错误: {ex.Message}");
            }
        }

        /// <summary>
        /// 强制统一所有批注字体
        /// 调整批注字体为常规（不加粗）黑色宋体10号
        /// </summary>
        public void ToggleAllCommentsFont()
        {
            Application excelApp = Globals.MixContext.CurrentExcelApp;
            Worksheet? worksheet = excelApp.ActiveSheet as Worksheet;
            if (worksheet == null) return;

            worksheet.Activate();

            try
            {
                // The target formatting is held in an anonymous object typed dynamic, so every
                // member read below is resolved at run time.
                dynamic fontSettings = new
                {
                    fontName = "宋体",
                    fontSize = 10,
                    fontColor = System.Drawing.Color.Black,
                    forceUnBold = true
                };

                // 预先计算颜色值和加粗设置
                int? fontColorValue = null;
                object colorObj = fontSettings.fontColor;
                if (colorObj is System.Drawing.Color drawingColor)
                {
                    // Excel's Font.Color takes a BGR-packed integer, with red in the low byte,
                    // then green, then blue. For Color.Black all three are 0, so the value is 0.
                    // For R=255, G=128, B=0 it would be (0<<16) + (128<<8) + 255 = 33023.
                    fontColorValue = (drawingColor.B << 16) + (drawingColor.G << 8) + drawingColor.R;
                }
                else if (colorObj != null)
                {
                    // A value that is not a Color is passed through as an already packed integer.
                    fontColorValue = Convert.ToInt32(colorObj);
                }

                // hasForceUnBold gates the Bold assignment, and forceUnBold is inverted when
                // applied. With both true, every comment gets Bold = false.
                bool hasForceUnBold = true;
                bool forceUnBold = Convert.ToBoolean(fontSettings.forceUnBold);

                int processedCount = 0;

                // The lambda runs once per commented cell found by ProcessAllComments. An
                // exception in one cell is caught inside the lambda and logged, so the remaining
                // cells are still processed.
                ProcessAllComments(worksheet, cell =>
                {
                    Comment? comment = null;
                    Microsoft.Office.Interop.Excel.Font? commentFont = null;
                    try
                    {
                        comment = cell.Comment;
                        if (comment == null)
                            return;

                        // 获取批注字体对象
                        commentFont = comment.Shape.TextFrame.Characters(Type.Missing, Type.Missing).Font;

                        // 应用字体设置
                        if (fontSettings.fontName != null)
                        {
                            commentFont.Name = Convert.ToString(fontSettings.fontName);
                        }

                        if (fontSettings.fontSize != null)
                        {
                            commentFont.Size = Convert.ToSingle(fontSettings.fontSize);
                        }

                        if (fontColorValue.HasValue)
                        {
                            commentFont.Color = fontColorValue.Value;
                        }

                        // 固定不加粗
                        if (hasForceUnBold)
                        {
                            commentFont.Bold = !forceUnBold;
                        }

                        processedCount++;
                    }
                    catch (Exception ex)
                    {
                        // Per-cell failures are logged at Info level only. AdjustCommentShapeSize,
                        // by contrast, logs them as errors together with the exception.
                        LogHelper.Info($"应用单元格 {cell.Address} 批注字体格式时发生错误: {ex.Message}");
                    }
                });
            }
            catch (Exception ex)
            {
                // Only failures outside the per-cell handler reach here: errors while reading the
                // dynamic settings, or errors rethrown by ProcessAllComments while it walks the
                // range.
                LogHelper.Info($"统一批注字体时发生统计错误: {ex.Message}");
                Globals.MixContext.MsgBox?.Error($"统一批注字体时发生错误: {ex.Message}");
            }
        }

        #endregion

        #region 批注形状和大小管理

        /// <summary>
        /// 自定义修改批注形状
        /// 根据选择的形状类型调整批注外观
        /// </summary>
        public void ModifyCommentShape()
        {
            Application excelApp = Globals.MixContext.CurrentExcelApp;
            Worksheet? worksheet = excelApp.ActiveSheet as Worksheet;
            if (worksheet == null) return;

            worksheet.Activate();

            try
            {
                // 显示形状选择界面
                var dialog = new Miravik.Excel.View.Window.WindowCommentShape();
                // Closing the dialog with any result other than OK leaves every comment unchanged.
                if (dialog.ShowDialog() != DialogResult.OK)
                    return; // 用户取消选择

                // If the dialog gives no shape, 3 is used, which GetCorrectShapeType maps to the
                // right arrow. Out-of-range values fall back to a rectangle there.
                int shapeType = dialog.ShapeType ?? 3; // 默认为云形(奠基石)

                int processedCount = 0;
                ProcessAllComments(worksheet, cell =>
                {
                    Comment? comment = null;
                    Shape? commentShape = null;
                    try
                    {
                        comment = cell.Comment;
                        if (comment != null)
                        {
                            // 读取批注文本
                            string cellText = comment.Text(Type.Missing, Type.Missing, Type.Missing) ?? "";

                            // The dialog value is mapped once per comment. The mapping does not
                            // depend on the cell, so every comment on the sheet receives the same
                            // shape.
                            var safeShapeType = GetCorrectShapeType(shapeType);

                            // 获取批注形状对象
                            commentShape = comment.Shape;

                            // 设置为请求的形状类型
                            commentShape.AutoShapeType = safeShapeType;

                            // 重新设置批注文本以应用新形状
                            comment.Text(cellText, Type.Missing, Type.Missing);

                            // 尝试保持形状比例（宽度和高度都调整）
                            commentShape.Width = 100;  // 调整为默认宽度
                            // Each changed comment is reset to a fixed 100 by 50 points, whatever
                            // its earlier size. AdjustCommentShapeSize is the method that scales
                            // the existing size instead.
                            commentShape.Height = 50;  // 调整为默认高度

                            processedCount++;
                        }
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Info($"应用单元格 {cell.Address} 批注形状类型时发生错误: {ex.Message}");
                    }
                    finally
                    {
                        // The null checks cover a failure that happens before either reference is
                        // assigned. The shape is released before the comment that owns it.
                        if (commentShape != null)
                        {
                            ReleaseComObjectSafely(commentShape);
                        }

                        // 释放批注对象
                        if (comment != null)
                        {
                            ReleaseComObjectSafely(comment);
                        }
                    }
                }); // 结束ProcessAllComments
            }
            catch (Exception ex)
            {
                // Only errors from outside the per-cell handler reach here, such as a failure that
                // ProcessAllComments rethrows.
                LogHelper.Info($"修改批注形状时发生统计错误: {ex.Message}");
                Globals.MixContext.MsgBox?.Error($"修改批注形状时发生错误: {ex.Message}");
            }
        }

        /// <summary>
        /// 调整批注大小
        /// 批注形状调整时放大或缩小批注的宽度和高度
        /// </summary>
        /// <param name="sizeMultiplier">大小倍数 (例如: 1.2 表示放大20%，0.8 表示缩小20%)</param>
        public void AdjustCommentShapeSize(double sizeMultiplier)
        {
            Application excelApp = Globals.MixContext.CurrentExcelApp;
            Worksheet? worksheet = excelApp.ActiveSheet as Worksheet;
            if (worksheet == null) return;

            worksheet.Activate();

            try
            {
                int processedCount = 0;
                ProcessAllComments(worksheet, cell =>
                {
                    Comment? comment = null;
                    Shape? commentShape = null;
                    try
                    {
                        comment = cell.Comment;
                        if (comment != null)
                        {
                            // 获取批注形状对象
                            commentShape = comment.Shape;

                            // 获取当前宽度和高度
                            double currentWidth = commentShape.Width;
                            double currentHeight = commentShape.Height;

                            // 调整宽度和高度
                            double newWidth = currentWidth * sizeMultiplier;
                            // Both sides are scaled by the same factor, so the aspect ratio is
                            // kept. With 1.2, a 120 by 60 point comment becomes 144 by 72; with
                            // 0.8 it becomes 96 by 48.
                            double newHeight = currentHeight * sizeMultiplier;

                            // 设置新尺寸
                            commentShape.Width = (float)newWidth;
                            commentShape.Height = (float)newHeight;

                            processedCount++;
                        }
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error($"调整单元格 {cell.Address} 批注大小时发生错误: {ex.Message}", ex);
                    }
                    finally
                    {
                        ReleaseComObjectSafely(commentShape);
                        ReleaseComObjectSafely(comment);
                    }
                });
            }
            catch (Exception ex)
            {
                LogHelper.Error($"调整批注大小时发生统计错误: {ex.Message}", ex);
                Globals.MixContext.MsgBox?.Error($"调整批注大小时发生错误: {ex.Message}");
            }
        }

        #endregion

        #region 作者管理

        /// <summary>
        /// 清除批注作者名称
        /// 移除批注前的"作者名："或"作者名:"格式，只保留实际评论部分
        /// </summary>
        public void ClearCommentAuthors()
        {
            // Clearing needs no author name, so remove mode is called with the default empty
            // authorName.
            ManageCommentAuthors("remove");
        }

        /// <summary>
        /// 批量添加签名到批注
        /// 在批注前缀上作者名称，使用英文冒号和空格分隔
        /// 跳过已经有签名的批注，为空签名的批注添加作者名
        /// </summary>
        public void AddSignatureToComments()
        {
            try
            {
                // 首先尝试从应用设置中获取作者
                string? authorName = GetAuthorFromApplicationSettings();
                
                // Both null (the lookup threw) and an empty string (no author found, or the
                // configured value "0") stop here with an info message, and no comment is touched.
                if (string.IsNullOrEmpty(authorName))
                {
                    LogHelper.Info("清除失败: 没有作者可清除");
                    Globals.MixContext.MsgBox?.Info("清除失败: 没有作者可清除");
                    return;
                }

                // 添加调试日志，记录找到的作者名
                LogHelper.Info($"找到作者名: '{authorName}'");
                
                // At this point the author string has already been through FormatAuthorName, and
                // it becomes the prefix of each comment.
                ManageCommentAuthors("add", authorName);
            }
            catch (Exception ex)
            {
                LogHelper.Info($"添加签名时发生错误: {ex.Message}");
                Globals.MixContext.MsgBox?.Error($"添加签名时发生错误: {ex.Message}");
            }
        }

        #endregion

        #region 内部辅助方法

        /// <summary>
        /// 处理所有批注的通用方法
        /// </summary>
        /// <param name="worksheet">工作表对象</param>
        /// <param name="processor">单元格批注处理函数</param>
        private void ProcessAllComments(Worksheet? worksheet, Action<Range> processor)
        {
            // A null sheet ends the walk at once, before UsedRange is read.
            if (worksheet == null) return;
            
            Range? usedRange = null;
            try
            {
                usedRange = worksheet.UsedRange;
                int totalCells = 0;
                int processedComments = 0;
                
                // 第一步：计算总单元格数（不枚举）
                try
                {
                    // Range.Count is the number of cells in the used range and is used only for
                    // this log line. If reading it fails, a rows-times-columns estimate capped at
                    // 10000 is assigned instead. The walk below does not use totalCells.
                    totalCells = usedRange.Count;
                    LogHelper.Info($"工作表共有 {totalCells} 个单元格需要检查");
                }
                catch (Exception ex)
                {
                    LogHelper.Error($"计算单元格总数失败: {ex.Message}", ex);
                    // 使用估算值继续处理
                    totalCells = Math.Min(10000, usedRange.Rows.Count * usedRange.Columns.Count);
                }

                // 第二步：逐个访问单元格（更安全的方法）
                for (int row = 1; row <= usedRange.Rows.Count; row += 100) // 每次处理100行，分批进行
                {
                    // Rows are visited in blocks of 100 only to pace the progress log. With 250
                    // used rows the blocks are 1-100, 101-200 and 201-250, each followed by one
                    // log line. Rows.Count and Columns.Count are read from Excel again on every
                    // loop check.
                    int endRow = Math.Min(row + 99, usedRange.Rows.Count);
                    
                    for (int r = row; r <= endRow; r++)
                    {
                        for (int c = 1; c <= usedRange.Columns.Count; c++)
                        {
                            try
                            {
                                // Cells[r, c] indexes relative to the used range's top-left
                                // corner. If the used range starts at C5, then r = 1 and c = 1
                                // refer to C5, not A1.
                                Range cell = usedRange.Cells[r, c];
                                
                                // The processor is called only for cells that already carry a
                                // comment. processedComments counts calls, not successes, because
                                // the per-cell handlers catch their own errors.
                                if (cell.Comment != null)
                                {
                                    LogHelper.Info($"处理单元格 {cell.Address} 的批注");
                                    processor(cell);
                                    processedComments++;
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failure while reading or processing one cell is logged with
                                // its range-relative row and column, and the walk moves on to the
                                // next cell.
                                LogHelper.Error($"处理单元格 [{r}, {c}] 批注时出错: {ex.Message}", ex);
                                // 继续处理其他单元格
                                continue;
                            }
                        }
                    }
                    
                    // 每处理100行显示进度
                    LogHelper.Info($"已处理第 {endRow} 行，找到 {processedComments} 个批注");
                }
                
                LogHelper.Info($"批注处理完成，共找到 {processedComments} 个批注");
            }
            catch (Exception ex)
            {
                LogHelper.Error($"处理批注过程中发生严重错误: {ex.Message}", ex);
                // Errors outside the per-cell try, such as reading UsedRange or its row and column
                // counts, are rethrown. The calling method then logs them and shows its message
                // box.
                throw;
            }
            finally
            {
                // 确保释放所有COM对象
                if (usedRange != null)
                {
                    // The used range is released whether the walk finishes or throws.
                    ReleaseComObjectSafely(usedRange);
                }
            }
        }
        
        /// <summary>
        /// 从应用设置中获取作者（参考IngestCommentAuthorStage2中的逻辑）
        /// </summary>
        /// <returns>作者名称，如果无法获取则返回null</returns>
        private string? GetAuthorFromApplicationSettings()
        {
            try
            {
                // 首先尝试通过标准方式获取作者
                string? authorName = null;
                try
                {
                    // The author is looked up in three steps, and each step is tried only while
                    // the name is still null or empty. First comes the Author of the control's
                    // parent form when that form is a FormRoot, then a public Author property on
                    // the control found by reflection, then CommonConfig.StationCode.
                    var excelControl = Globals.MixContext.CurrentExcelControl;
                    if (excelControl != null)
                    {
                        // 检查父窗体类型
                        var parentForm = excelControl.ParentForm;
                        if (parentForm is FormRoot formRoot)
                        {
                            authorName = formRoot.Author;
                        }
                        
                        // 如果标准方法失败，尝试通过反射获取
                        if (string.IsNullOrEmpty(authorName))
                        {
                            // GetProperty returns null when the control type has no public Author
                            // instance property, and this step is then skipped. A non-string value
                            // is turned into text with ToString.
                            var authorProperty = excelControl.GetType().GetProperty("Author");
                            if (authorProperty != null)
                            {
                                var val = authorProperty.GetValue(excelControl);
                                authorName = val?.ToString();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Failures in the first two steps are logged and do not stop the fallback to
                    // the configured value.
                    LogHelper.Error($"标准方式获取作者失败: {ex.Message}", ex);
                }
                
                // 如果没有通过标准方式获取到作者，则从CommonConfig中获取
                if (string.IsNullOrEmpty(authorName))
                {
                    authorName = Miravik.Model.CommonConfig.StationCode;
                    LogHelper.Info($"从CommonConfig获取作者: {authorName}");
                }
                
                // 格式化作者名称为指定格式
                if (!string.IsNullOrEmpty(authorName) && authorName != "0")
                {
                    authorName = FormatAuthorName(authorName);
                }
                else
                {
                    authorName = ""; // 表示需要使用系统默认设置
                }
                
                LogHelper.Info($"从应用设置获取到作者: '{authorName}'");
                return authorName;
            }
            catch (Exception ex)
            {
                LogHelper.Error($"从应用设置获取作者时出错: {ex.Message}", ex);
                // null is returned only when an exception escapes the steps above. This separates
                // a lookup error (null) from no author (empty string), although
                // AddSignatureToComments treats both alike.
                return null;
            }
        }
        
        /// <summary>
        /// 创建指定类型的Shape对象
        /// </summary>
        /// <param name="shapeType">形状类型代码</param>
        /// <returns>创建的Excel Shape对象，如果创建失败则返回null</returns>
        private object? CreateShapeOfType(int shapeType)
        {
            try
            {
                // Builds a standalone shape on the active sheet. A temporary 100 by 50 point
                // rectangle is placed at a target cell and its geometry is read back. The user
                // then picks a type in WindowCommentShape, the rectangle is deleted, and a new
                // shape of that type is added with the same geometry.
                LogHelper.Info($"开始创建指定形状类型: {shapeType}");
                
                // 获取当前Excel应用程序和工作表
                Application excelApp = Globals.MixContext.CurrentExcelApp;
                Worksheet? worksheet = excelApp.ActiveSheet as Worksheet;
                if (worksheet == null)
                {
                    LogHelper.Info("无法获取活动工作表");
                    return null;
                }
                
                // 获取当前选中的单元格
                Range? selectionRange = excelApp.Selection as Range;
                Range cell;
                
                // 定义变量用于存储残留Shape的位置信息
                double tempLeft = 0;
                double tempTop = 0;
                double tempWidth = 0;
                double tempHeight = 0;
                bool hasTempShape = false;
                bool wasInSelectionMode = false;
                
                // 创建新的矩形形状作为临时容器
                dynamic? tempShape = null;
                
                // The target is the single selected cell. If the selection is not a Range (for
                // example, a shape is selected) or spans several cells, A1 is used instead.
                if (selectionRange == null || selectionRange.Cells.Count > 1)
                {
                    // 没有选中单元格或选中多个单元格，使用A1单元格
                    cell = worksheet.Range["A1"];
                    LogHelper.Info("使用单元格A1作为目标位置，临时创建Shape");
                    
                    // 创建一个矩形来转换为目标形状类型
                    Microsoft.Office.Interop.Excel.Shape tempShapeObj = worksheet.Shapes.AddShape(Microsoft.Office.Core.MsoAutoShapeType.msoShapeRectangle, 
                        cell.Left, cell.Top, 100, 50);
                    // 确保从Shapes.AddShape返回的对象不为null
                    if (tempShapeObj != null)
                    {
                        tempShape = tempShapeObj;
                    }
                    else
                    {
                        LogHelper.Error("Shapes.AddShape返回null", new Exception("Shapes.AddShape返回null"));
                        return null;
                    }
                }
                else if (selectionRange.Cells.Count == 1)
                {
                    // 选中了一个单元格
                    cell = selectionRange;
                    LogHelper.Info($"使用选中的单元格 {cell.Address} 作为目标位置");
                    
                    // 创建一个矩形来转换为目标形状类型
                    Microsoft.Office.Interop.Excel.Shape tempShapeObj = worksheet.Shapes.AddShape(Microsoft.Office.Core.MsoAutoShapeType.msoShapeRectangle, 
                        cell.Left, cell.Top, 100, 50);
                    // 确保从Shapes.AddShape返回的对象不为null
                    if (tempShapeObj != null)
                    {
                        tempShape = tempShapeObj;
                    }
                    else
                    {
                        LogHelper.Error("Shapes.AddShape返回null", new Exception("Shapes.AddShape返回null"));
                        return null;
                    }
                }
                else
                {
                    // 没有选中单元格，使用A1单元格
                    cell = worksheet.Range["A1"];
                    LogHelper.Info("使用单元格A1作为目标位置，临时创建Shape");
                    
                    // 创建一个矩形来转换为目标形状类型
                    Microsoft.Office.Interop.Excel.Shape tempShapeObj = worksheet.Shapes.AddShape(Microsoft.Office.Core.MsoAutoShapeType.msoShapeRectangle, 
                        cell.Left, cell.Top, 100, 50);
                    // 确保从Shapes.AddShape返回的对象不为null
                    if (tempShapeObj != null)
                    {
                        tempShape = tempShapeObj;
                    }
                    else
                    {
                        LogHelper.Error("Shapes.AddShape返回null", new Exception("Shapes.AddShape返回null"));
                        return null;
                    }
                }
                
                if (tempShape == null)
                {
                    LogHelper.Info("无法创建临时形状对象");
                    return null;
                }
                
                LogHelper.Info("已创建临时矩形形状，即将转换为目标类型");
                
                // 检查是否能获取TextFrame以确认是有效的Shape
                try
                {
                    // Reading TextFrame through dynamic checks that the object behaves as a shape.
                    // Any failure here, or a null frame, ends the method with null.
                    var textFrame = tempShape.TextFrame;
                    if (textFrame != null)
                    {
                        LogHelper.Info("临时Shape具有TextFrame");
                    }
                    else
                    {
                        LogHelper.Info("临时Shape不具有TextFrame");
                        return null;
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Error($"访问临时Shape的TextFrame失败: {ex.Message}", ex);
                    return null;
                }
                
                // 获取临时Shape的位置和大小
                float left = (float)tempShape.Left;
                float top = (float)tempShape.Top;
                float width = (float)tempShape.Width;
                float height = (float)tempShape.Height;
                
                // 记录位置信息供后续使用
                tempLeft = left;
                tempTop = top;
                tempWidth = width;
                tempHeight = height;
                hasTempShape = true;
                wasInSelectionMode = cell != null ? false : true; // 简化判断逻辑
                
                // 设置形状类型
                Miravik.Excel.View.Window.WindowCommentShape dialog = new Miravik.Excel.View.Window.WindowCommentShape();
                // Cancelling the dialog returns null at this point.
                if (dialog.ShowDialog() != DialogResult.OK)
                    return null; // 用户取消选择

                // 确保shapeType不为null，否则使用默认值
                int actualShapeType = dialog.ShapeType ?? 3; // 默认为云形(奠基石)
                // Unlike ModifyCommentShape, this method casts the dialog value straight to
                // MsoAutoShapeType without GetCorrectShapeType. When no value is chosen, 3 is used
                // as the raw enum value.
                var shapeTypeEnum = (Microsoft.Office.Core.MsoAutoShapeType)actualShapeType;
                tempShape.AutoShapeType = shapeTypeEnum;
                // 释放旧的临时形状 - 这里巧妙的使用了临时变量
                tempShape.Delete();
                
                // 重新创建形状以匹配原始位置
                Microsoft.Office.Interop.Excel.Shape newShapeObj = worksheet.Shapes.AddShape(shapeTypeEnum, 
                    left, top, width, height);
                
                // 返回创建的形状对象
                return newShapeObj;
            }
            catch (Exception ex)
            {
                LogHelper.Error($"创建指定类型形状时发生错误: {ex.Message}", ex);
                return null;
            }
        }

        /// <summary>
        /// 应用颜色设置
        /// </summary>
        /// <param name="fontObj">字体对象</param>
        /// <param name="colorObj">颜色对象</param>
        private void ApplyColorSettings(dynamic fontObj, dynamic colorObj)
        {
            try
            {
                // A System.Drawing.Color is packed into Excel's BGR integer through a byte array
                // in R, G, B order. Index 0 (red) becomes the low byte and index 2 (blue) the high
                // byte, matching the inline packing in ToggleAllCommentsFont.
                if (colorObj is System.Drawing.Color drawingColor)
                {
                    byte[] colorBytes = new byte[3]
                    {
                        drawingColor.R,
                        drawingColor.G,
                        drawingColor.B
                    };
                    // Example: R=0, G=0, B=255 gives 255 << 16 = 16711680. The boxed int is
                    // assigned through the dynamic font object.
                    fontObj.Color = (object)((colorBytes[2] << 16) + (colorBytes[1] << 8) + colorBytes[0]);
                }
                else if (colorObj != null)
                {
                    // 如果转换失败，尝试直接转换为整数
                    fontObj.Color = Convert.ToInt32(colorObj);
                }
            }
            catch (Exception ex)
            {
                // A failed conversion or COM assignment is logged and swallowed, so the font keeps
                // its previous colour and the caller carries on.
                LogHelper.Error($"设置颜色时出错: {ex.Message}", ex);
                // 颜色设置失败时不阻断其他处理，继续处理其他属性
            }
        }

        /// <summary>
        /// 管理作者设置（添加或移除）- 优化版本
        /// </summary>
        /// <param name="mode">操作模式："add" 添加作者名称，"remove" 移除作者名称</param>
        /// <param name="authorName">要添加的作者名称（仅在mode为"add"时使用）</param>
        private void ManageCommentAuthors(string mode, string authorName = "")
        {
            // Shared by ClearCommentAuthors and AddSignatureToComments. mode is compared as an
            // exact string, so any value other than "add" or "remove" walks every comment and
            // changes none.
            Application excelApp = Globals.MixContext.CurrentExcelApp;
            Worksheet? worksheet = excelApp.ActiveSheet as Worksheet;
            if (worksheet == null) return;

            worksheet.Activate();

            try
            {
                int processedCount = 0;
                
                ProcessAllComments(worksheet, cell =>
                {
                    Comment? comment = null;
                    try
                    {
                        comment = cell.Comment;
                        if (comment == null)
                            return;

                        // The full comment text is read once. The branches below work on this
                        // string and write back only the result they build.
                        string commentText = comment.Text(Type.Missing, Type.Missing, Type.Missing) ?? "";

                        if (mode == "add")
                        {
                            // 添加作者名称
                            if (string.IsNullOrEmpty(authorName))
                                return;

                            // 检查是否已经存在签名（包括英文冒号格式和中文全角冒号格式）
                            bool hasExistingSignature = commentText.Contains(":") || commentText.Contains("：");
                            
                            // 检查是否已经存在相同的作者名称签名（使用英文冒号格式）
                            string englishFormat = $"{authorName}: ";
                            // A comment that already starts with the author in either colon form
                            // is left as it is, so running the command twice does not stack
                            // prefixes. With author "QA", the text "QA: done" is skipped.
                            string fullwidthFormat = $"{authorName}：";
                            
                            // 如果已经存在相同的作者签名，跳过处理
                            if (commentText.StartsWith(englishFormat) || commentText.StartsWith(fullwidthFormat))
                            {
                                return;
                            }
                            
                            // 如果有其他签名，移除它们，确保只有作者名称一个签名
                            string textToProcess = commentText;
                            // Any other text that contains a colon is treated as already signed:
                            // everything up to and including the first ':' or '：' is dropped, and
                            // leading whitespace is trimmed. "Li：check row 5" becomes "check row
                            // 5". A colon at index 0, or as the last character, leaves the text
                            // whole.
                            if (hasExistingSignature)
                            {
                                // 找到第一个出现的签名分隔符位置
                                int signatureIndex = textToProcess.IndexOfAny(new[] { ':', '：' });
                                if (signatureIndex > 0 && signatureIndex < textToProcess.Length - 1)
                                {
                                    // 移除原有的签名部分，保留实际评论内容
                                    textToProcess = textToProcess.Substring(signatureIndex + 1).TrimStart();
                                }
                            }

                            // The result always uses the English-colon form, such as "QA: check
                            // row 5". A comment without a colon just gains the prefix, and an
                            // empty comment becomes "QA: ".
                            string processedText = $"{authorName}: {textToProcess}";   
                            comment.Text(processedText, Type.Missing, Type.Missing);
                            processedCount++;
                        }
                        else if (mode == "remove")
                        {
                            // 清除作者名称
                            if (string.IsNullOrEmpty(commentText))
                                return;

                            // 清除批注中开头的作者名称签名，直到没有签名或找到非签名内容为止
                            string processedText = commentText;
                            // Leading signatures are removed one at a time until the first colon
                            // no longer looks like one. foundSignature keeps comments with nothing
                            // removed from being rewritten.
                            bool foundSignature = false;
                            
                            // 循环移除开头的签名，直到没有签名或找到非签名内容
                            while (true)
                            {
                                // 查找可能的签名分隔符位置
                                int signatureIndex = processedText.IndexOfAny(new[] { ':', '：' });
                                
                                // 检查是否除去了批注开头的签名（签名一般长度较短，且在评论开始位置）
                                // 签名格式通常为 "作者名:" 或 "作者名："，且作者名通常在20字符以内
                                if (signatureIndex > 0 && signatureIndex < processedText.Length - 1)
                                {
                                    // A candidate counts as a signature when the colon is within
                                    // the first 30 characters and the text before it has no line
                                    // break. In addition, either a space or tab must follow the
                                    // colon, or the trimmed name must be at most 20 characters.
                                    // "QA: Li：fix it" loses "QA:", then "Li：", leaving "fix it".
                                    string potentialSignature = processedText.Substring(0, signatureIndex).Trim();
                                    string afterSignature = processedText.Substring(signatureIndex + 1);
                                    
                                    // 更严格的签名识别条件
                                    bool isSignature = 
                                        afterSignature.Length > 0 &&
                                        (afterSignature[0] == ' ' || afterSignature[0] == '\t' || potentialSignature.Length <= 20) && // 冒号后有空格或签名较短
                                        !potentialSignature.Contains("\n") && 
                                        !potentialSignature.Contains("\r") && signatureIndex <= 30; // 冒号位置不超过前30个字符
                                    
                                    if (isSignature)
                                    {
                                        // 将当前签名移除，保留签名后的内容
                                        processedText = afterSignature.TrimStart();
                                        foundSignature = true;
                                        continue; // 继续检查是否还有其他签名
                                    }
                                }
                                
                                // 如果没找到签名或签名格式不正确，则退出循环
                                break;
                            }
                            
                            if (foundSignature)
                            {
                                // Only comments that lost at least one signature are written back
                                // and counted.
                                comment.Text(processedText, Type.Missing, Type.Missing);
                                processedCount++;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Info($"管理单元格 {cell.Address} 批注作者时发生错误: {ex.Message}");
                    }
                    finally
                    {
                        // 释放评论对象
                        if (comment != null)
                        {
                            ReleaseComObjectSafely(comment);
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                // The label shown to the user is chosen from mode; any value other than "add" is
                // reported as clearing.
                string operation = mode == "add" ? "添加作者签名" : "清除作者签名";
                LogHelper.Info($"{operation}时发生统计错误: {ex.Message}");
                Globals.MixContext.MsgBox?.Error($"{operation}时发生错误: {ex.Message}");
            }
        }

        /// <summary>
        /// 从配置格式化作者名称
        /// 格式: 质检员：0129 | 互检员：0305 | 检校员：0305 | 销号员：0305
        /// 移除冒号两边的空格，并将冒号格式化为英文冒号和空格
        /// </summary>
        private string FormatAuthorName(string rawAuthor)
        {
            try
            {
                // Null, empty or whitespace-only input returns an empty string.
                if (string.IsNullOrWhiteSpace(rawAuthor))
                    return "";
        
                // 首先移除冒号两边的空格：将 "：" 替换为 "："，去掉多余空格
                string formatted = rawAuthor.Replace(" ： ", "：").Replace(" ：", "：").Replace("： ", "：");
        
                // 处理分隔符格式：将所有的 ｜ 替换为 |
                // 将所有中文冒号替换为英文冒号（用于格式化的一致性）
                formatted = formatted.Replace('：', ':');
                formatted = formatted.Replace('｜', '|');
        
                // 确保分隔符前后有统一的空格
                formatted = formatted.Replace('|', '|');
        
                return formatted;
            }
            catch (Exception ex)
            {
                LogHelper.Error($"格式化作者名称时出错: {ex.Message}", ex);
                // If an exception occurs, the raw input is returned unformatted.
                return rawAuthor ?? ""; // 如果格式化失败，返回原始值
            }
        }

        #endregion
    }
}
