/*
 * Moves question-bank items between Excel workbooks and QuestionBankItem lists by driving a hidden
 * Excel instance through COM interop. Import reads the chosen sheet's used range into a 1-based
 * array and maps header text to column numbers, so columns are found by alias in any order. It
 * builds one item per row with a non-blank title and saves the picture anchored in the image
 * column as a PNG under the AppData image folder. Export writes a fixed 11-column layout with
 * embedded pictures and point-based widths, while the template writes a 13-column layout with
 * sample rows. Each public method closes the workbook without saving, quits Excel and releases its
 * COM references in finally, so any new Range or Sheet it obtains needs the same release.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Excel = Microsoft.Office.Interop.Excel;

namespace Miravik.Word.Component.QuestionBank
{
    public static class QuestionBankExcelImporter
    {
        /// <summary>
        /// Sheet name searched for on import and given to the question sheet by both the template
        /// and the export; it is compared after Clean, ignoring case.
        /// </summary>
        private const string MainSheetName = "题库";

        /// <summary>
        /// Throws ArgumentException for a blank path. Returns an empty list when the used range is
        /// a single cell, because Value2 then gives a scalar rather than an object[,].
        /// </summary>
        public static List<QuestionBankItem> ImportFromWorkbook(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                throw new ArgumentException("请选择要导入的 Excel 题库文件。");
            }

            // All four references start null so the finally block can release whichever ones were
            // actually obtained when a later step throws.
            Excel.Application application = null;
            Excel.Workbook workbook = null;
            Excel.Worksheet worksheet = null;
            Excel.Range usedRange = null;
            try
            {
                application = new Excel.Application
                {
                    DisplayAlerts = false,
                    Visible = false
                };
                // Opened read-only; with Close(false) below, the source file is never written.
                workbook = application.Workbooks.Open(filePath, ReadOnly: true);
                worksheet = FindQuestionBankSheet(workbook);
                if (worksheet == null)
                {
                    throw new InvalidOperationException("未找到可导入的题库工作表。");
                }

                usedRange = worksheet.UsedRange;
                // Value2 copies the whole used range in one interop call into a 1-based array, so
                // values[1, c] is the header row and data starts at row 2.
                var rawValue = usedRange.Value2;
                var values = rawValue as object[,];
                if (values == null)
                {
                    return new List<QuestionBankItem>();
                }

                var headers = BuildHeaderMap(values);
                // When no alias matches, title and type fall back to the template's fixed
                // positions: column 5 for the title and column 1 for the type.
                var titleColumn = FindColumn(headers, "题目标题", "题干", "标题", "题目").GetValueOrDefault(5);
                var typeColumn = FindColumn(headers, "题型").GetValueOrDefault(1);
                // A fallback of 0 means the column is absent: Get returns an empty string for
                // column 0, and ExportQuestionImages returns no images.
                var answerColumn = FindColumn(headers, "答案").GetValueOrDefault();
                var analysisColumn = FindColumn(headers, "解析").GetValueOrDefault();
                var imageColumn = FindColumn(headers, "题目图片", "题干说明").GetValueOrDefault();

                // Pictures are extracted once, before the row loop, and keyed by the row of each
                // picture's top-left cell.
                var imagesByRow = ExportQuestionImages(worksheet, imageColumn);

                var rowCount = values.GetLength(0);
                var list = new List<QuestionBankItem>();
                for (var row = 2; row <= rowCount; row++)
                {
                    var title = Get(values, row, titleColumn);
                    // Rows with a blank title are skipped entirely, so spacer rows or rows holding
                    // only an answer produce no item.
                    if (string.IsNullOrWhiteSpace(title))
                    {
                        continue;
                    }

                    var item = new QuestionBankItem
                    {
                        Type = QuestionBankPaperBuilder.ParseType(Get(values, row, typeColumn)),
                        Title = Clean(title),
                        StemNote = string.Empty,
                        Answer = QuestionBankPaperBuilder.NormalizeAnswer(Get(values, row, answerColumn)),
                        Analysis = Clean(Get(values, row, analysisColumn))
                    };

                    // Option keys follow the slot number, not the count of filled options. With
                    // the second option column empty and the third filled, option = 3 gives 'A' +
                    // 3 - 1 = 'C', and no 'B' exists.
                    for (var option = 1; option <= 5; option++)
                    {
                        // A missing option header yields 0, so that slot reads as empty and adds
                        // nothing.
                        var optionColumn = FindColumn(headers, "选项" + option).GetValueOrDefault();
                        var text = Clean(Get(values, row, optionColumn));
                        if (!string.IsNullOrWhiteSpace(text))
                        {
                            item.Options.Add(new QuestionBankOption(((char)('A' + option - 1)).ToString(), text));
                        }
                    }

                    // Every tag column is optional; AddTag drops blanks and case-insensitive
                    // duplicates, so equal text in two tag columns becomes one tag.
                    AddTag(item, Get(values, row, FindColumn(headers, "标签一", "知识点").GetValueOrDefault()));
                    AddTag(item, Get(values, row, FindColumn(headers, "标签二", "专业").GetValueOrDefault()));
                    AddTag(item, Get(values, row, FindColumn(headers, "标签三").GetValueOrDefault()));
                    // Only rows with a picture in the image column have Images replaced; the
                    // others keep the empty list made by the constructor.
                    if (imagesByRow.ContainsKey(row))
                    {
                        item.Images = QuestionBankPaperBuilder.NormalizeStemImages(imagesByRow[row]);
                    }
                    list.Add(item);
                }

                return list;
            }
            finally
            {
                // Close(false) discards changes and Quit ends the hidden instance; the references
                // are then released in reverse order of acquisition.
                if (workbook != null)
                {
                    workbook.Close(false);
                }
                if (application != null)
                {
                    application.Quit();
                }
                Release(usedRange);
                Release(worksheet);
                Release(workbook);
                Release(application);
            }
        }

        /// <summary>
        /// Builds a three-sheet workbook and saves it in Open XML workbook format. The sheets are
        /// instructions first, supported type names second, and the question sheet third with
        /// TemplateHeaders and five sample rows.
        /// </summary>
        public static void ExportTemplate(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                throw new ArgumentException("请指定模板保存位置。");
            }

            Excel.Application application = null;
            Excel.Workbook workbook = null;
            Excel.Worksheet instructionSheet = null;
            Excel.Worksheet typeSheet = null;
            Excel.Worksheet questionSheet = null;
            try
            {
                application = new Excel.Application
                {
                    DisplayAlerts = false,
                    Visible = false
                };
                workbook = application.Workbooks.Add();
                // A new workbook's sheet count depends on the user's Excel settings. Sheets are
                // appended after the last one until there are at least three, and any extra sheets
                // are left as they are.
                while (workbook.Worksheets.Count < 3)
                {
                    workbook.Worksheets.Add(After: workbook.Worksheets[workbook.Worksheets.Count]);
                }

                instructionSheet = workbook.Worksheets[1] as Excel.Worksheet;
                typeSheet = workbook.Worksheets[2] as Excel.Worksheet;
                questionSheet = workbook.Worksheets[3] as Excel.Worksheet;
                instructionSheet.Name = "说明";
                typeSheet.Name = "题型";
                // Putting the question sheet third matches FindQuestionBankSheet's fallback, which
                // picks sheet 3 when no sheet carries the main name.
                questionSheet.Name = MainSheetName;

                instructionSheet.Range["A1"].Value2 = "试卷大师导入模板";
                instructionSheet.Range["A3"].Value2 = "1. 请在第三个工作表“题库”中录入试题。";
                instructionSheet.Range["A4"].Value2 = "2. 标签一、标签二、标签三导入后会合并为题目标签，也可以留空。";
                instructionSheet.Range["A5"].Value2 = "3. 如题干有图片，请把一张图片放在对应题目行的“题目图片”列位置；每题只保留一张题干图片。";
                instructionSheet.Range["A6"].Value2 = "4. 填空题、问答题可不填写选项；解析可以留空。";
                instructionSheet.Range["A7"].Value2 = "5. 单选题、多选题答案请填写 A、B、C、D 或 AC 这类字母。";

                var types = new[] { "判断题", "单选题", "多选题", "填空题", "问答题" };
                typeSheet.Range["A1"].Value2 = "支持题型";
                for (var i = 0; i < types.Length; i++)
                {
                    // Type names fill rows 2 onward of column A, under the header in A1.
                    SetCell(typeSheet, i + 2, 1, types[i]);
                }

                for (var i = 0; i < TemplateHeaders.Length; i++)
                {
                    SetCell(questionSheet, 1, i + 1, TemplateHeaders[i]);
                }

                // Each sample row has 13 values in TemplateHeaders order: options at indexes 6 to
                // 10, the answer at index 11 (column 12) and the analysis at index 12 (column 13).
                var samples = new object[,]
                {
                    { "单选题", "合同管理", "造价", "", "下列哪项属于合同价款调整事项？", "", "法律法规变化", "施工单位偏好", "材料品牌颜色", "会议地点", "", "A", "按合同约定和相关规定处理。" },
                    { "多选题", "计量计价", "造价", "", "下列哪些资料通常可作为计量依据？", "", "施工图纸", "签证单", "会议纪要", "天气预报", "", "ABC", "" },
                    { "判断题", "安全管理", "施工", "", "进入施工现场必须正确佩戴安全帽。", "", "正确", "错误", "", "", "", "A", "" },
                    { "填空题", "基础知识", "通用", "", "工程造价由直接费、间接费、利润和____组成。", "", "", "", "", "", "", "税金", "" },
                    { "问答题", "合同管理", "造价", "", "简述工程变更价款调整的一般处理思路。", "", "", "", "", "", "", "结合合同约定、变更程序、计量计价依据和审批资料处理。", "" }
                };
                for (var i = 0; i < samples.GetLength(0); i++)
                {
                    for (var j = 0; j < samples.GetLength(1); j++)
                    {
                        SetCell(questionSheet, i + 2, j + 1, samples[i, j]);
                    }
                }

                var headerRange = questionSheet.Range[questionSheet.Cells[1, 1], questionSheet.Cells[1, TemplateHeaders.Length]];
                headerRange.Font.Bold = true;
                // ColorTranslator.ToOle turns the RGB colour into the integer form that
                // Interior.Color expects.
                headerRange.Interior.Color = ColorTranslator.ToOle(Color.FromArgb(217, 231, 247));
                headerRange.Borders.LineStyle = Excel.XlLineStyle.xlContinuous;
                // Borders cover the header plus one row per sample: rows 1 to 6 across all 13
                // columns.
                questionSheet.Range[questionSheet.Cells[1, 1], questionSheet.Cells[samples.GetLength(0) + 1, TemplateHeaders.Length]].Borders.LineStyle = Excel.XlLineStyle.xlContinuous;
                questionSheet.Columns.AutoFit();
                instructionSheet.Columns.AutoFit();
                typeSheet.Columns.AutoFit();

                // With DisplayAlerts off, saving over an existing file raises no prompt; all other
                // SaveAs arguments are left missing.
                workbook.SaveAs(filePath, Excel.XlFileFormat.xlOpenXMLWorkbook, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Excel.XlSaveAsAccessMode.xlNoChange, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
            }
            finally
            {
                if (workbook != null)
                {
                    workbook.Close(false);
                }
                if (application != null)
                {
                    application.Quit();
                }
                Release(questionSheet);
                Release(typeSheet);
                Release(instructionSheet);
                Release(workbook);
                Release(application);
            }
        }

        /// <summary>
        /// Returns the first sheet whose cleaned name equals MainSheetName, ignoring case, and
        /// releases each non-matching sheet during the scan. Without a match it returns sheet 3
        /// when at least three exist, otherwise sheet 1.
        /// </summary>
        private static Excel.Worksheet FindQuestionBankSheet(Excel.Workbook workbook)
        {
            if (workbook == null)
            {
                return null;
            }

            var count = workbook.Worksheets.Count;
            for (var i = 1; i <= count; i++)
            {
                var sheet = workbook.Worksheets[i] as Excel.Worksheet;
                if (sheet != null && string.Equals(Clean(sheet.Name), MainSheetName, StringComparison.OrdinalIgnoreCase))
                {
                    return sheet;
                }
                Release(sheet);
            }

            return (count >= 3 ? workbook.Worksheets[3] : workbook.Worksheets[1]) as Excel.Worksheet;
        }

        /// <summary>
        /// Writes an 11-column layout that differs from the template: sequence number, type title,
        /// title, one picture, up to five options, answer and analysis. Import finds these columns
        /// by header, so the file reads back; the sequence column is ignored, and with no tag
        /// columns the items come back without tags.
        /// </summary>
        public static void ExportQuestions(string filePath, IList<QuestionBankItem> questions)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                throw new ArgumentException("请指定题库导出位置。");
            }

            Excel.Application application = null;
            Excel.Workbook workbook = null;
            Excel.Worksheet sheet = null;
            try
            {
                application = new Excel.Application
                {
                    DisplayAlerts = false,
                    Visible = false
                };
                workbook = application.Workbooks.Add();
                sheet = workbook.Worksheets[1] as Excel.Worksheet;
                sheet.Name = MainSheetName;

                var headers = new[] { "序号", "题型", "题目标题", "题目图片", "选项1", "选项2", "选项3", "选项4", "选项5", "答案", "解析" };
                for (var i = 0; i < headers.Length; i++)
                {
                    SetCell(sheet, 1, i + 1, headers[i]);
                }

                var row = 2;
                var number = 1;
                // A null list yields a workbook holding only the header row.
                foreach (var question in questions ?? new List<QuestionBankItem>())
                {
                    SetCell(sheet, row, 1, number++);
                    SetCell(sheet, row, 2, QuestionBankPaperBuilder.GetTypeTitle(question.Type));
                    SetCell(sheet, row, 3, question.Title);
                    // Only the first normalized stem image is written, matching the
                    // one-picture-per-row rule that the import applies.
                    var stemImage = QuestionBankPaperBuilder.NormalizeStemImages(question.Images).FirstOrDefault();
                    InsertQuestionImage(sheet, row, 4, stemImage);
                    // Options beyond the fifth are dropped, since columns 5 to 9 hold them. Keys
                    // are not written, so import reassigns them from the column position.
                    var options = (question.Options ?? new List<QuestionBankOption>()).Take(5).ToList();
                    for (var i = 0; i < options.Count; i++)
                    {
                        SetCell(sheet, row, 5 + i, options[i].Text);
                    }
                    SetCell(sheet, row, 10, question.Answer);
                    SetCell(sheet, row, 11, question.Analysis);
                    row++;
                }

                ApplyQuestionExportFormat(sheet);
                workbook.SaveAs(filePath, Excel.XlFileFormat.xlOpenXMLWorkbook, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Excel.XlSaveAsAccessMode.xlNoChange, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
            }
            finally
            {
                if (workbook != null)
                {
                    workbook.Close(false);
                }
                if (application != null)
                {
                    application.Quit();
                }
                Release(sheet);
                Release(workbook);
                Release(application);
            }
        }

        /// <summary>
        /// Maps sheet rows to a one-image list for pictures whose top-left cell lies in imageColumn
        /// below the header. A picture that throws while exporting is skipped without stopping the
        /// import.
        /// </summary>
        private static Dictionary<int, List<QuestionBankImage>> ExportQuestionImages(Excel.Worksheet sheet, int imageColumn)
        {
            var result = new Dictionary<int, List<QuestionBankImage>>();
            if (sheet == null || imageColumn <= 0)
            {
                return result;
            }

            var sequence = 0;
            foreach (Excel.Shape shape in sheet.Shapes)
            {
                Excel.Range topLeftCell = null;
                try
                {
                    topLeftCell = shape.TopLeftCell;
                    var row = topLeftCell.Row;
                    var column = topLeftCell.Column;
                    // Row 1 is the header, and ContainsKey keeps the first picture found in a row
                    // while ignoring later ones.
                    if (row < 2 || column != imageColumn || result.ContainsKey(row))
                    {
                        continue;
                    }

                    // The sequence number is used up even when export returns null, so file names
                    // can skip numbers; it only adds uniqueness within one import.
                    var image = ExportShapeImage(shape, ++sequence);
                    if (image == null)
                    {
                        continue;
                    }

                    image.Order = 0;
                    result[row] = new List<QuestionBankImage> { image };
                }
                catch
                {
                    // 单个图片导出失败时忽略，不影响整表题目导入。
                }
                finally
                {
                    // This finally block also runs on continue, so every shape and its anchor cell
                    // is released on every path.
                    Release(topLeftCell);
                    Release(shape);
                }
            }
            return result;
        }

        /// <summary>
        /// Copies the shape to the clipboard as a screen bitmap, reads it back and saves it as a
        /// PNG in the default image directory, returning null when no image appears. RelativePath
        /// is relative to the QuestionBank folder, so ResolveImagePath can rebuild the full path.
        /// </summary>
        private static QuestionBankImage ExportShapeImage(Excel.Shape shape, int sequence)
        {
            var directory = GetDefaultImageDirectory();
            Directory.CreateDirectory(directory);
            // The millisecond timestamp, sequence and GUID together keep names unique even for
            // several shapes saved in the same millisecond.
            var fileName = DateTime.Now.ToString("yyyyMMddHHmmssfff") + "_" + sequence + "_" + Guid.NewGuid().ToString("N") + ".png";
            var fullName = Path.Combine(directory, fileName);

            try
            {
                // Clearing first keeps a leftover clipboard image from being read back as this
                // shape's picture; a failure to clear is ignored.
                System.Windows.Forms.Clipboard.Clear();
            }
            catch
            {
            }

            shape.CopyPicture(Excel.XlPictureAppearance.xlScreen, Excel.XlCopyPictureFormat.xlBitmap);
            Image image = null;
            // Polls at most five times with an 80 ms pause before each read, about 400 ms in
            // total, and stops as soon as an image arrives.
            for (var i = 0; i < 5 && image == null; i++)
            {
                Thread.Sleep(80);
                image = System.Windows.Forms.Clipboard.GetImage();
            }

            if (image == null)
            {
                return null;
            }

            using (image)
            {
                image.Save(fullName, System.Drawing.Imaging.ImageFormat.Png);
            }

            return new QuestionBankImage
            {
                RelativePath = Path.Combine("images", fileName),
                FileName = fileName
            };
        }

        /// <summary>
        /// Embeds the image in the given cell, scaled to fit a 90 by 64 point box, and grows the
        /// row to fit it. Does nothing when the image has no path or its file does not exist.
        /// </summary>
        private static void InsertQuestionImage(Excel.Worksheet sheet, int row, int column, QuestionBankImage image)
        {
            var path = ResolveImagePath(image);
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return;
            }

            Excel.Range target = null;
            Excel.Range rowRange = null;
            Excel.Shape picture = null;
            try
            {
                target = sheet.Cells[row, column] as Excel.Range;
                if (target == null)
                {
                    return;
                }

                var width = 90d;
                var height = 64d;
                using (var imageObject = Image.FromFile(path))
                {
                    if (imageObject.Width > 0 && imageObject.Height > 0)
                    {
                        // The smaller scale keeps the aspect ratio: a 300 by 100 image gives
                        // min(90/300, 64/100) = 0.3, so 90 by 30 points. Each side is then raised
                        // to at least 24 points.
                        var scale = Math.Min(width / imageObject.Width, height / imageObject.Height);
                        width = Math.Max(24d, imageObject.Width * scale);
                        height = Math.Max(24d, imageObject.Height * scale);
                    }
                }

                rowRange = sheet.Rows[row] as Excel.Range;
                if (rowRange != null)
                {
                    // The row only ever grows, to at least the picture height plus 8 points, which
                    // covers the 2-point top offset with some margin.
                    rowRange.RowHeight = Math.Max(Convert.ToDouble(rowRange.RowHeight), height + 8d);
                }

                // LinkToFile is false and SaveWithDocument true, so the picture is embedded in the
                // workbook, 2 points in from the cell's top-left corner. Releasing the returned
                // reference afterwards leaves the shape in place.
                picture = sheet.Shapes.AddPicture(path, Microsoft.Office.Core.MsoTriState.msoFalse, Microsoft.Office.Core.MsoTriState.msoTrue, (float)target.Left + 2f, (float)target.Top + 2f, (float)width, (float)height);
            }
            finally
            {
                Release(picture);
                Release(rowRange);
                Release(target);
            }
        }

        /// <summary>
        /// Wraps and vertically centres columns A to K, bolds and centres the header row, centres
        /// column A, then gives each of the 11 columns a fixed width in points.
        /// </summary>
        private static void ApplyQuestionExportFormat(Excel.Worksheet sheet)
        {
            Excel.Range dataRange = null;
            Excel.Range headerRange = null;
            Excel.Range typeRange = null;
            try
            {
                dataRange = sheet.get_Range("A:K");
                dataRange.WrapText = true;
                dataRange.VerticalAlignment = Excel.XlVAlign.xlVAlignCenter;

                headerRange = sheet.get_Range("A1:K1");
                headerRange.Font.Bold = true;
                headerRange.HorizontalAlignment = Excel.XlHAlign.xlHAlignCenter;
                headerRange.VerticalAlignment = Excel.XlVAlign.xlVAlignCenter;
                headerRange.WrapText = true;

                typeRange = sheet.get_Range("A:A");
                typeRange.HorizontalAlignment = Excel.XlHAlign.xlHAlignCenter;

                SetColumnWidthByPoints(sheet, 1, 39);
                SetColumnWidthByPoints(sheet, 2, 53.25);
                SetColumnWidthByPoints(sheet, 3, 235.5);
                SetColumnWidthByPoints(sheet, 4, 67.5);
                SetColumnWidthByPoints(sheet, 5, 109.5);
                SetColumnWidthByPoints(sheet, 6, 109.5);
                SetColumnWidthByPoints(sheet, 7, 109.5);
                SetColumnWidthByPoints(sheet, 8, 109.5);
                SetColumnWidthByPoints(sheet, 9, 109.5);
                SetColumnWidthByPoints(sheet, 10, 109.5);
                SetColumnWidthByPoints(sheet, 11, 331.5);
            }
            finally
            {
                Release(typeRange);
                Release(headerRange);
                Release(dataRange);
            }
        }

        /// <summary>
        /// ColumnWidth is in characters but the target is in points. The method starts at
        /// targetWidth / 7, then corrects proportionally up to four times, stopping once Width is
        /// within 0.75 point. For 109.5 points the first guess is 15.64; if Excel reports 87
        /// points, the next is 15.64 × 109.5 / 87 ≈ 19.69.
        /// </summary>
        private static void SetColumnWidthByPoints(Excel.Worksheet sheet, int column, double targetWidth)
        {
            Excel.Range range = null;
            try
            {
                range = sheet.Columns[column] as Excel.Range;
                if (range == null)
                {
                    return;
                }

                // ColumnWidth is clamped to the range 1 to 255, the range Excel accepts.
                range.ColumnWidth = Math.Min(255, Math.Max(1, targetWidth / 7d));
                for (var i = 0; i < 4; i++)
                {
                    var actualWidth = Convert.ToDouble(range.Width);
                    // A zero width ends the loop before it can divide by zero below.
                    if (actualWidth <= 0)
                    {
                        return;
                    }
                    var nextWidth = Convert.ToDouble(range.ColumnWidth) * targetWidth / actualWidth;
                    range.ColumnWidth = Math.Min(255, Math.Max(1, nextWidth));
                    if (Math.Abs(Convert.ToDouble(range.Width) - targetWidth) < 0.75)
                    {
                        return;
                    }
                }
            }
            finally
            {
                Release(range);
            }
        }

        /// <summary>
        /// Imported pictures are stored here. ResolveImagePath joins relative paths to this
        /// folder's parent, so the images\name form written by ExportShapeImage resolves back into
        /// it.
        /// </summary>
        public static string GetDefaultImageDirectory()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Miravik", "QuestionBank", "images");
        }

        /// <summary>
        /// Returns an empty string for a null image or blank path, and the path unchanged when it
        /// is rooted. Otherwise it joins the path to AppData\Miravik\QuestionBank.
        /// </summary>
        public static string ResolveImagePath(QuestionBankImage image)
        {
            if (image == null || string.IsNullOrWhiteSpace(image.RelativePath))
            {
                return string.Empty;
            }
            if (Path.IsPathRooted(image.RelativePath))
            {
                return image.RelativePath;
            }
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Miravik", "QuestionBank", image.RelativePath);
        }

        /// <summary>
        /// Maps each normalized row-1 header to its 1-based column, ignoring case. Blank headers
        /// are skipped, and for a repeated header the leftmost column wins.
        /// </summary>
        private static Dictionary<string, int> BuildHeaderMap(object[,] values)
        {
            var columns = values.GetLength(1);
            var result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (var column = 1; column <= columns; column++)
            {
                var header = NormalizeHeader(Get(values, 1, column));
                if (!string.IsNullOrWhiteSpace(header) && !result.ContainsKey(header))
                {
                    result[header] = column;
                }
            }
            return result;
        }

        /// <summary>
        /// Tries the aliases in the given order and returns the column of the first one present, so
        /// an earlier alias wins when a sheet has several. Returns null when none match.
        /// </summary>
        private static int? FindColumn(Dictionary<string, int> headers, params string[] names)
        {
            foreach (var name in names)
            {
                int column;
                if (headers.TryGetValue(NormalizeHeader(name), out column))
                {
                    return column;
                }
            }
            return null;
        }

        /// <summary>
        /// Compares against the item's existing tags with OrdinalIgnoreCase, so the first spelling
        /// seen is the one kept.
        /// </summary>
        private static void AddTag(QuestionBankItem item, string value)
        {
            var text = Clean(value);
            if (!string.IsNullOrWhiteSpace(text) && !item.Tags.Contains(text, StringComparer.OrdinalIgnoreCase))
            {
                item.Tags.Add(text);
            }
        }

        /// <summary>
        /// Reads a cell from the 1-based Value2 array as text. Index 0 or any index past the array
        /// returns an empty string, which is how a missing column reads as blank. Numeric cells
        /// come back as doubles, so a cell holding 1 becomes "1".
        /// </summary>
        private static string Get(object[,] values, int row, int column)
        {
            if (row <= 0 || column <= 0 || row > values.GetLength(0) || column > values.GetLength(1))
            {
                return string.Empty;
            }
            var value = values[row, column];
            return value == null ? string.Empty : Convert.ToString(value);
        }

        /// <summary>
        /// Writes one cell through a temporary Range that is released at once, so loops over many
        /// cells do not pile up COM references.
        /// </summary>
        private static void SetCell(Excel.Worksheet sheet, int row, int column, object value)
        {
            Excel.Range range = null;
            try
            {
                range = sheet.Cells[row, column] as Excel.Range;
                if (range != null)
                {
                    range.Value2 = value;
                }
            }
            finally
            {
                Release(range);
            }
        }

        /// <summary>
        /// Removes ASCII and full-width spaces, the literal _x000D_ sequence and all line breaks,
        /// so a header typed as "选项 1" or split over two lines still matches "选项1".
        /// </summary>
        private static string NormalizeHeader(string value)
        {
            return (value ?? string.Empty)
                .Replace(" ", string.Empty)
                .Replace("　", string.Empty)
                .Replace("_x000D_", string.Empty)
                .Replace("\r", string.Empty)
                .Replace("\n", string.Empty)
                .Trim();
        }

        /// <summary>
        /// Unlike NormalizeHeader, this keeps inner spaces and line breaks; it only turns CRLF and
        /// CR into LF, drops _x000D_ and trims the ends. Null becomes an empty string.
        /// </summary>
        private static string Clean(string value)
        {
            return (value ?? string.Empty)
                .Replace("_x000D_", string.Empty)
                .Replace("\r\n", "\n")
                .Replace("\r", "\n")
                .Trim();
        }

        /// <summary>
        /// Decrements the runtime wrapper's reference count for COM objects and ignores null,
        /// non-COM values and any failure, so cleanup in finally blocks always moves on to the next
        /// reference.
        /// </summary>
        private static void Release(object comObject)
        {
            try
            {
                if (comObject != null && Marshal.IsComObject(comObject))
                {
                    Marshal.ReleaseComObject(comObject);
                }
            }
            catch { }
        }

        /// <summary>
        /// The 13 template headers; their positions match the sample rows and the import fallbacks
        /// of column 1 for the type and column 5 for the title.
        /// </summary>
        private static readonly string[] TemplateHeaders =
        {
            "题型", "标签一", "标签二", "标签三", "题目标题", "题目图片", "选项1", "选项2", "选项3", "选项4", "选项5", "答案", "解析"
        };
    }
}
