/*
 * Backs a web-based task pane that previews and inserts generated content into PowerPoint, and
 * keeps its settings in a JSON file. Create builds the pane and sends four named actions from the
 * page to handlers. Any exception they throw is logged, shown in a message box and returned as a
 * failure reply. Insertion first tries to fill the selected cells of a table among the selected
 * shapes, searching inside groups. Without such cells it writes joined lines into the selected
 * text or a selected shape, or else into a new text box on the current slide. Settings are loaded
 * and saved as one JSON object in a Settings folder under MiravikInfo.CurrentPath.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Miravik.Common;
using Miravik.Mix;
using Miravik.Mix.Common;
using Miravik.Mix.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using PowerPointShape = Microsoft.Office.Interop.PowerPoint.Shape;

namespace Miravik.PowerPoint.Component
{
    public static class RandomContentTaskPane
    {
        /// <summary>
        /// Builds the pane around RandomContent.html and registers one handler that receives an
        /// action name, a payload and an id; the id is not used. Every reply is a JToken with a
        /// success flag.
        /// </summary>
        public static UserControl Create()
        {
            var userControl = new WebViewUserControl(Path.Combine(MiravikInfo.CurrentPath, "PPTHtml", "RandomContent.html"));
            userControl.RegisterHandler(async (action, payload, id) =>
            {
                try
                {
                    switch (action)
                    {
                        case "PreviewRandomContent":
                            return HandlePreview(payload);
                        case "InsertRandomContent":
                            // Only insertion, which edits the presentation, is passed through
                            // PptStaHandler.Instance.InvokeOnSTA; preview and settings actions run
                            // directly in the handler.
                            return PptStaHandler.Instance.InvokeOnSTA(() => HandleInsert(payload));
                        case "LoadRandomContentSettings":
                            return HandleLoadSettings();
                        case "SaveRandomContentSettings":
                            return HandleSaveSettings(payload);
                        // An unknown action returns a failure reply without throwing, so no error
                        // box is shown for it.
                        default:
                            return JToken.FromObject(new { success = false, message = "未知操作: " + action });
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Error("PPT 随机内容处理失败: " + ex.Message, ex);
                    InfoBox.ShowError("随机内容生成失败：" + ex.Message);
                    return JToken.FromObject(new { success = false, message = ex.Message });
                }
            });
            return userControl;
        }

        /// <summary>
        /// Replies with settings set to null both when the file is missing and when it holds only
        /// whitespace, so the page sees both cases the same way. Content that is not a JSON object
        /// makes JObject.Parse throw, and Create's catch turns that into a failure reply.
        /// </summary>
        private static JToken HandleLoadSettings()
        {
            var path = GetSettingsPath();
            if (!File.Exists(path))
            {
                return JObject.FromObject(new { success = true, settings = (object)null });
            }

            var json = File.ReadAllText(path, Encoding.UTF8);
            if (string.IsNullOrWhiteSpace(json))
            {
                return JObject.FromObject(new { success = true, settings = (object)null });
            }

            return JObject.FromObject(new { success = true, settings = JObject.Parse(json) });
        }

        /// <summary>
        /// A payload that is not a JSON object, such as null or an array, becomes an empty object,
        /// so saving it overwrites the whole file with {}. The folder is created first because
        /// WriteAllText fails when it is missing.
        /// </summary>
        private static JToken HandleSaveSettings(JToken payload)
        {
            var settings = payload as JObject ?? new JObject();
            var path = GetSettingsPath();
            var directory = Path.GetDirectoryName(path);
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            File.WriteAllText(path, settings.ToString(Formatting.Indented), Encoding.UTF8);
            return JObject.FromObject(new { success = true });
        }

        private static string GetSettingsPath()
        {
            return Path.Combine(MiravikInfo.CurrentPath, "Settings", "RandomContentSettings.json");
        }
        /// <summary>
        /// Passes a fixed 10 to RandomContentGenerator.Preview and returns its lines, count and
        /// message unchanged; nothing is written to the presentation.
        /// </summary>
        private static JToken HandlePreview(JToken payload)
        {
            var options = RandomContentGenerator.ParseOptions(payload);
            var result = RandomContentGenerator.Preview(options, 10);
            return JToken.FromObject(new { success = true, lines = result.Lines, count = result.Count, message = result.Message });
        }

        /// <summary>
        /// Table filling takes priority: when any table cell is selected, only those cells change
        /// and no text is written. In both paths the message is shown in a box as well as returned.
        /// </summary>
        private static JToken HandleInsert(JToken payload)
        {
            var options = RandomContentGenerator.ParseOptions(payload);
            if (TryFillSelectedTable(options, out var filledCount))
            {
                var tableMessage = $"随机数据生成成功，已填充 {filledCount} 个表格单元格";
                InfoBox.ShowInfo(tableMessage);
                return JToken.FromObject(new { success = true, count = filledCount, target = "table", message = tableMessage });
            }

            var result = RandomContentGenerator.Generate(options);
            WriteText(RandomContentGenerator.JoinLines(result.Lines, options));
            InfoBox.ShowInfo(result.Message);
            return JToken.FromObject(new { success = true, count = result.Count, target = "text", message = result.Message });
        }

        /// <summary>
        /// Returns true at the first selected shape, in ShapeRange's one-based order, that has a
        /// table with selected cells; later shapes are left alone. filledCount then holds the count
        /// for that shape only.
        /// </summary>
        private static bool TryFillSelectedTable(RandomContentOptions options, out int filledCount)
        {
            filledCount = 0;
            var application = PptHandler.Instance?.pptApp;
            var selection = application?.ActiveWindow?.Selection;
            // Only a shape selection is searched for a table; any other selection type leaves
            // HandleInsert to take the text path.
            if (selection == null || selection.Type != PpSelectionType.ppSelectionShapes)
            {
                return false;
            }

            var shapeRange = GetSelectedShapeRange(selection);
            if (shapeRange == null)
            {
                return false;
            }

            for (var index = 1; index <= shapeRange.Count; index++)
            {
                if (TryFillShapeTable(shapeRange[index], options, out filledCount))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool TryFillShapeTable(PowerPointShape shape, RandomContentOptions options, out int filledCount)
        {
            filledCount = 0;
            if (shape == null)
            {
                return false;
            }

            // Groups are searched depth first, member by member, and the search stops at the first
            // member that fills a table.
            if (shape.Type == MsoShapeType.msoGroup)
            {
                for (var index = 1; index <= shape.GroupItems.Count; index++)
                {
                    if (TryFillShapeTable(shape.GroupItems[index], options, out filledCount))
                    {
                        return true;
                    }
                }

                return false;
            }

            if (shape.HasTable != MsoTriState.msoTrue)
            {
                return false;
            }

            var table = shape.Table;
            var tableRows = table.Rows.Count;
            var tableColumns = table.Columns.Count;
            var selectedCells = GetSelectedTableCells(table, tableRows, tableColumns);
            if (selectedCells.Count == 0)
            {
                return false;
            }

            // The value grid covers the bounding rectangle of the selected cells, so each cell
            // keeps its position. For example, cells (2,3), (2,4) and (4,3) give rows 2 to 4 and
            // columns 3 to 4, a 3 by 2 grid. Cell (4,3) takes values[2,0], and grid entries for
            // unselected cells such as (3,3) are generated but unused.
            var minRow = int.MaxValue;
            var maxRow = int.MinValue;
            var minColumn = int.MaxValue;
            var maxColumn = int.MinValue;
            foreach (var selectedCell in selectedCells)
            {
                minRow = Math.Min(minRow, selectedCell.Row);
                maxRow = Math.Max(maxRow, selectedCell.Row);
                minColumn = Math.Min(minColumn, selectedCell.Column);
                maxColumn = Math.Max(maxColumn, selectedCell.Column);
            }

            var values = RandomContentGenerator.GenerateTableValues(options, maxRow - minRow + 1, maxColumn - minColumn + 1);
            foreach (var selectedCell in selectedCells)
            {
                selectedCell.Cell.Shape.TextFrame.TextRange.Text = values[selectedCell.Row - minRow, selectedCell.Column - minColumn];
                filledCount++;
            }

            shape.Select(MsoTriState.msoTrue);
            // At least one cell was selected to reach this point and each one adds to the count,
            // so this is true here.
            return filledCount > 0;
        }

        /// <summary>
        /// Scans every row and column with one-based indexes, as the PowerPoint table API uses. A
        /// cell whose lookup or Selected check throws is skipped silently, so it is neither filled
        /// nor counted.
        /// </summary>
        private static List<SelectedTableCell> GetSelectedTableCells(Table table, int rows, int columns)
        {
            var selectedCells = new List<SelectedTableCell>();
            for (var row = 1; row <= rows; row++)
            {
                for (var column = 1; column <= columns; column++)
                {
                    try
                    {
                        var cell = table.Cell(row, column);
                        if (cell.Selected)
                        {
                            selectedCells.Add(new SelectedTableCell(row, column, cell));
                        }
                    }
                    catch
                    {
                    }
                }
            }

            return selectedCells;
        }

        /// <summary>
        /// Tries the current selection first, then falls back to a new text box on the slide in the
        /// active window's view. It throws when there is no window or the view has no slide, and
        /// Create's catch shows that message to the user.
        /// </summary>
        private static void WriteText(string text)
        {
            var application = PptHandler.Instance?.pptApp;
            if (application == null || application.ActiveWindow == null)
            {
                throw new InvalidOperationException("无法获取当前 PowerPoint 窗口");
            }

            if (TryWriteSelectionText(application.ActiveWindow.Selection, text))
            {
                return;
            }

            var slide = application.ActiveWindow.View?.Slide as Slide;
            if (slide == null)
            {
                throw new InvalidOperationException("请先打开一个可编辑的幻灯片页面");
            }

            // Places the box at 72, 72 with a size of 520 by 260 in points, the unit AddTextbox
            // takes, then selects it.
            var textBox = slide.Shapes.AddTextbox(MsoTextOrientation.msoTextOrientationHorizontal, 72, 72, 520, 260);
            textBox.TextFrame.TextRange.Text = text;
            textBox.Select(MsoTriState.msoTrue);
        }

        /// <summary>
        /// A text selection is overwritten in place. For a shape selection, the first shape with a
        /// text frame receives the whole text, searching group members depth first; shapes without
        /// a text frame are skipped.
        /// </summary>
        private static bool TryWriteSelectionText(Selection selection, string text)
        {
            if (selection == null)
            {
                return false;
            }

            if (selection.Type == PpSelectionType.ppSelectionText && selection.TextRange != null)
            {
                selection.TextRange.Text = text;
                return true;
            }

            if (selection.Type != PpSelectionType.ppSelectionShapes)
            {
                return false;
            }

            var shapeRange = GetSelectedShapeRange(selection);
            if (shapeRange == null)
            {
                return false;
            }

            for (var index = 1; index <= shapeRange.Count; index++)
            {
                var shape = shapeRange[index];
                if (TryWriteShapeText(shape, text))
                {
                    // Selects the top-level shape from the selection even when the text went into
                    // one of its group members.
                    shape.Select(MsoTriState.msoTrue);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Delegates to PowerPointSelectionGuard.TryGetShapeRange and turns a failed attempt into
        /// null, which both callers treat as nothing to fill or write.
        /// </summary>
        private static ShapeRange GetSelectedShapeRange(Selection selection)
        {
            return Miravik.PowerPoint.Common.PowerPointSelectionGuard.TryGetShapeRange(selection, out var selectedShapes) ? selectedShapes : null;
        }

        private static bool TryWriteShapeText(PowerPointShape shape, string text)
        {
            if (shape == null)
            {
                return false;
            }

            if (shape.Type == MsoShapeType.msoGroup)
            {
                for (var index = 1; index <= shape.GroupItems.Count; index++)
                {
                    if (TryWriteShapeText(shape.GroupItems[index], text))
                    {
                        return true;
                    }
                }

                return false;
            }

            // Both the tri-state flag and a non-null TextFrame are required before the text is
            // assigned.
            if (shape.HasTextFrame == MsoTriState.msoTrue && shape.TextFrame != null)
            {
                shape.TextFrame.TextRange.Text = text;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Pairs a table cell with its one-based row and column, so filling can index the value
        /// grid relative to the selection's top-left corner.
        /// </summary>
        private class SelectedTableCell
        {
            public SelectedTableCell(int row, int column, Cell cell)
            {
                Row = row;
                Column = column;
                Cell = cell;
            }

            public int Row { get; }
            public int Column { get; }
            public Cell Cell { get; }
        }
    }
}
