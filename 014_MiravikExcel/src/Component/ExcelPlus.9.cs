/*
 * Helpers for Excel comment features: reading a clipboard image as a PNG data URL, writing base64
 * image data to a temp file, mapping shape numbers to Office auto-shape types, and resolving a
 * scope string to a Range whose cell count is checked against a threshold that only triggers log
 * messages. Ranges are resolved through the selection, the active sheet or the first worksheet,
 * then rebuilt from their corner coordinates so the caller gets its own Range object to release.
 * Lenient parsers read dynamic values with defaults. Release helpers hand COM ranges to
 * ReleaseComObjectSafely and skip any range that is the same object as its owner.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;

using System.Runtime.InteropServices;
using Microsoft.Office.Interop.Excel;

using Miravik.Common;
using Miravik.Mix.Common;

using Microsoft.Office.Core;
using Newtonsoft.Json.Linq;
using File = System.IO.File;
using Path = System.IO.Path;
using MsoTriState = Microsoft.Office.Core.MsoTriState;

using Application = Microsoft.Office.Interop.Excel.Application;

namespace Miravik.Excel.Component
{
    partial class ExcelPlus
    {
        /// <summary>
        /// 获取剪切板中的图片
        /// </summary>
        /// <returns>包含成功标志和Base64图片数据的对象</returns>
        public static object GetClipboardImage()
        {
            // Every outcome is an anonymous object with a success flag, so callers never see an
            // exception from this method.
            try
            {
                if (System.Windows.Forms.Clipboard.ContainsImage())
                {
                    using (var image = System.Windows.Forms.Clipboard.GetImage())
                    {
                        // 将图片转换为base64格式
                        using (var ms = new System.IO.MemoryStream())
                        {
                            // The image is always re-encoded as PNG, whatever format the clipboard
                            // held, so the data URL prefix below always matches the bytes.
                            image.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                            string base64 = Convert.ToBase64String(ms.ToArray());
                            string imageData = "data:image/png;base64," + base64;
                            return new
                            {
                                success = true,
                                imageData = imageData
                            };
                        }
                    }
                }
                else
                {
                    // An empty clipboard or one holding non-image data gives success false with a
                    // message instead of imageData.
                    return new
                    {
                        success = false,
                        message = "剪切板中没有图片"
                    };
                }
            }
            catch (Exception ex)
            {
                return new
                {
                    success = false,
                    message = "获取剪切板图片失败: " + ex.Message
                };
            }
        }

        /// <summary>
        /// 转换base64图片数据为临时文件路径
        /// </summary>
        /// <param name="base64Data">base64格式的图片数据</param>
        /// <returns>临时文件路径</returns>
        private static string ConvertBase64ToTempFile(string base64Data)
        {
            // Null input, invalid base64 or a write failure all end in the catch and give null, so
            // callers must check for null before using the path.
            try
            {
                // 移除data:image/...;base64,前缀
                if (base64Data.Contains(","))
                {
                    // Only the text after the first comma is kept, e.g.
                    // "data:image/png;base64,iVBOR" becomes "iVBOR"; input without a comma is
                    // decoded as it is.
                    base64Data = base64Data.Substring(base64Data.IndexOf(",") + 1);
                }

                // 转换base64为二进制数据
                byte[] imageBytes = Convert.FromBase64String(base64Data);

                // 创建临时文件
                string tempPath = System.IO.Path.GetTempPath();
                // A new GUID per call keeps concurrent or repeated calls from overwriting each
                // other's files.
                string tempFileName = string.Format("comment_image_{0}.png", Guid.NewGuid());
                string tempFilePath = System.IO.Path.Combine(tempPath, tempFileName);

                // 写入图片数据到临时文件
                System.IO.File.WriteAllBytes(tempFilePath, imageBytes);

                // The file is not deleted here; whoever receives the path owns its cleanup.
                return tempFilePath;
            }
            catch (Exception ex)
            {
                LogHelper.Error("转换base64图片数据失败: " + ex.Message, ex);
                return null;
            }
        }

        /// <summary>
        /// 根据形状类型枚举获取正确的MsoAutoShapeType值
        /// </summary>
        /// <param name="shapeType">形状类型枚举值</param>
        /// <returns>对应的MsoAutoShapeType值</returns>
        private static MsoAutoShapeType GetCorrectShapeType(int shapeType)
        {
            // 根据实际的MsoAutoShapeType枚举值进行正确映射
            switch (shapeType)
            {
                // Only 1 to 22 are mapped; any other number, including 0 and negatives, falls
                // through to a rectangle.
                case 1: return MsoAutoShapeType.msoShapeFlowchartSequentialAccessStorage; // 存储器
                case 2: return MsoAutoShapeType.msoShapeFoldedCorner; // 折纸
                case 3: return MsoAutoShapeType.msoShapeRightArrow; // 线箭头
                case 4: return MsoAutoShapeType.msoShapeRoundedRectangularCallout; // 对话
                case 5: return MsoAutoShapeType.msoShapePlaque; // 铭牌
                case 6: return MsoAutoShapeType.msoShapeDiamond; // 菱形
                case 7: return MsoAutoShapeType.msoShape5pointStar; // 星星
                case 8: return MsoAutoShapeType.msoShapeCloudCallout; // 云图
                case 9: return MsoAutoShapeType.msoShapeOval; // 椭圆
                case 10: return MsoAutoShapeType.msoShapeHexagon; // 六角形
                case 11: return MsoAutoShapeType.msoShapeOctagon; // 八边形
                case 12: return MsoAutoShapeType.msoShapeCan; // 圆柱体
                case 13: return MsoAutoShapeType.msoShapeSmileyFace; // 笑脸
                case 14: return MsoAutoShapeType.msoShapeHeart; // 心形
                case 15: return MsoAutoShapeType.msoShape8pointStar; // 8点星
                case 16: return MsoAutoShapeType.msoShapeHorizontalScroll; // 横向卷轴
                case 17: return MsoAutoShapeType.msoShapeVerticalScroll; // 纵向卷轴
                case 18: return MsoAutoShapeType.msoShapeWave; // 波浪
                case 19: return MsoAutoShapeType.msoShapeDoubleWave; // 波浪形
                case 20: return MsoAutoShapeType.msoShape16pointStar; // 16点星
                case 21: return MsoAutoShapeType.msoShape24pointStar; // 24点星
                case 22: return MsoAutoShapeType.msoShapeFlowchartDocument; // 波形
                default: return MsoAutoShapeType.msoShapeRectangle; // 默认为矩形
            }
        }

        /// <summary>
        /// 根据范围类型获取相应的Excel范围对象
        /// </summary>
        /// <param name="app">Excel应用程序对象</param>
        /// <param name="scope">范围类型参数</param>
        /// <returns>返回指定范围的Excel Range对象</returns>
        private static Range GetRangeByScope(Application app, string scope, long maxCells = 200000)
        {
            // Any COM failure while resolving the scope is logged and gives null, the same result
            // as an unknown scope.
            try
            {
                switch (scope)
                {
                    // When the selection is not a Range (for example a shape or chart is
                    // selected), the cast gives null, LimitSelectionToUsedRange passes that null
                    // back and the active cell is used. When the selection is a Range but
                    // shrinking it gives null, null is returned with no fallback.
                    case "currentSelection":
                        // 当前选区
                        Range selection = app.Selection as Range;
                        Range validSelection = null;
                        validSelection = LimitSelectionToUsedRange(app, selection, maxCells);
                        if (validSelection == null && selection == null)
                        {
                            validSelection = app.ActiveCell;
                        }
                        return validSelection;

                    // The active sheet's used range, rebuilt as a separate Range object.
                    case "currentSheet":
                        // 当前工作表
                        Worksheet currentSheet = app.ActiveSheet as Worksheet;
                        return GetBoundedUsedRange(currentSheet, maxCells, "当前工作表");

                    // Worksheets is indexed from 1, so this resolves the used range of the first
                    // worksheet only.
                    case "allSheets":
                        // 全部工作簿
                        Worksheet firstSheet = app.Worksheets[1] as Worksheet;
                        return GetBoundedUsedRange(firstSheet, maxCells, "首个工作表");

                    default:
                        return null;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("获取目标范围失败: " + ex.Message, ex);
                return null;
            }
        }

        /// <summary>
        /// Returns null for a null sheet, a null used range or any exception, so callers treat all
        /// three as "nothing to process".
        /// </summary>
        private static Range GetBoundedUsedRange(Worksheet worksheet, long maxCells, string scopeName)
        {
            if (worksheet == null) return null;

            Range usedRange = null;
            try
            {
                usedRange = worksheet.UsedRange;
                if (usedRange == null) return null;
                // The size check only writes to the log; a large used range is still returned.
                if (IsRangeCellCountOverLimit(usedRange, maxCells))
                {
                    LogHelper.Info(string.Format("{0}批注范围超过提示阈值 {1:N0} 个单元格，将继续分段处理。", scopeName, maxCells));
                }
                // The copy is built from the used range's coordinates so the caller can release
                // what it receives.
                return DuplicateRangeForOwnedRelease(usedRange);
            }
            catch (Exception ex)
            {
                LogHelper.Info("获取" + scopeName + "批注范围失败，按无有效范围处理: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Rebuilds an equivalent Range from the top-left cell (Row, Column) and the Rows/Columns
        /// counts. A range starting at row 3, column 2 with 4 rows and 3 columns gives corners
        /// (3,2) and (6,4).
        /// </summary>
        private static Range DuplicateRangeForOwnedRelease(Range range)
        {
            if (range == null) return null;
            try
            {
                Worksheet sheet = range.Worksheet;
                var dimensions = GetAreaDimensions(range);
                // Zero rows or columns, or no worksheet, mean there is no area to copy.
                if (sheet == null || dimensions.rows <= 0 || dimensions.columns <= 0)
                {
                    return null;
                }
                int rowStart = range.Row;
                int columnStart = range.Column;
                // Checked arithmetic turns an overflow into an exception, which the catch maps to
                // null.
                int rowEnd = checked(rowStart + dimensions.rows - 1);
                int columnEnd = checked(columnStart + dimensions.columns - 1);
                string address = BuildCellAddress(rowStart, columnStart) + ":" + BuildCellAddress(rowEnd, columnEnd);
                return sheet.Range[(object)address, Type.Missing];
            }
            catch (Exception ex)
            {
                LogHelper.Info("复制批注范围失败，按无有效范围处理: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// A null app or range passes through unchanged; only an exception turns a real selection
        /// into null.
        /// </summary>
        private static Range LimitSelectionToUsedRange(Application app, Range range, long maxCells)
        {
            try
            {
                if (app == null || range == null)
                {
                    return range;
                }
                Range usedVisibleRange = ExcelCommon.UsedVisibleRange(range, maxCells);
                return usedVisibleRange;
            }
            catch (Exception ex)
            {
                LogHelper.Info("收缩当前选区到已用可见范围失败，按无有效选区处理: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// The result is false on every path; cell counts above maxCells are only written to the
        /// log.
        /// </summary>
        private static bool IsRangeCellCountOverLimit(Range range, long maxCells)
        {
            if (range == null)
            {
                return false;
            }

            long cellCount = GetRangeCellCount(range);
            if (cellCount > maxCells)
            {
                LogHelper.Info(string.Format(
                    "ExcelPlus 批注范围包含 {0:N0} 个单元格，超过提示阈值 {1:N0}，将继续处理。",
                    cellCount,
                    maxCells));
            }
            return false;
        }

        /// <summary>
        /// A null area yields (0, 0), which DuplicateRangeForOwnedRelease treats as empty.
        /// </summary>
        private static (int rows, int columns) GetAreaDimensions(Range area)
        {
            Range rows = area == null ? null : area.Rows;
            Range columns = area == null ? null : area.Columns;
            return (rows == null ? 0 : rows.Count, columns == null ? 0 : columns.Count);
        }

        /// <summary>
        /// Null gives 0. A range whose area count is zero or unreadable, or whose count call
        /// throws, gives long.MaxValue as a guard value.
        /// </summary>
        private static long GetRangeCellCount(Range range)
        {
            if (range == null) return 0;
            if (!HasSupportedAreaCount(range))
            {
                return long.MaxValue;
            }

            try
            {
                return ExcelRangeMetrics.GetCellCount(range);
            }
            catch (Exception ex)
            {
                LogHelper.Info("ExcelPlus.GetRangeCellCount 读取选区大小失败，按保护值处理: " + ex.Message);
                return long.MaxValue;
            }
        }

        /// <summary>
        /// A null value counts as success and keeps the default. Blank text fails with the default
        /// left in place, but text that int.TryParse rejects fails with result reset to 0, e.g.
        /// "12.5" gives false and 0.
        /// </summary>
        private static bool TryReadInt(dynamic value, int defaultValue, out int result)
        {
            result = defaultValue;
            if (value == null)
            {
                return true;
            }

            string text = Convert.ToString(value, CultureInfo.InvariantCulture);
            return !string.IsNullOrWhiteSpace(text) &&
                int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out result);
        }

        /// <summary>
        /// Only finite numbers succeed: "1e400" parses to infinity and "NaN" to NaN, both returning
        /// false with that non-finite value left in result.
        /// </summary>
        private static bool TryReadFiniteDouble(dynamic value, double defaultValue, out double result)
        {
            result = defaultValue;
            if (value == null)
            {
                return true;
            }

            string text = Convert.ToString(value, CultureInfo.InvariantCulture);
            return !string.IsNullOrWhiteSpace(text) &&
                double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out result) &&
                !double.IsNaN(result) && !double.IsInfinity(result);
        }

        /// <summary>
        /// Accepts "true"/"false" in any letter case, then integers where any non-zero value is
        /// true, e.g. "2" gives true and "0" gives false; "yes" fails with result false.
        /// </summary>
        private static bool TryReadBool(dynamic value, bool defaultValue, out bool result)
        {
            result = defaultValue;
            if (value == null)
            {
                return true;
            }

            string text = Convert.ToString(value, CultureInfo.InvariantCulture);
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }
            if (bool.TryParse(text, out result))
            {
                return true;
            }

            int numeric;
            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out numeric))
            {
                result = numeric != 0;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Accepts exactly "#RRGGBB" after trimming and returns Excel's BGR layout. "#FF8000" gives
        /// red 255, green 128, blue 0, so (0 &lt;&lt; 16) | (128 &lt;&lt; 8) | 255 = 33023.
        /// </summary>
        private static bool TryParseExcelHtmlColor(string value, out int excelColor)
        {
            excelColor = 0;
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            string text = value.Trim();
            // Short forms such as "#F80" and names such as "red" are rejected.
            if (text.Length != 7 || text[0] != '#')
            {
                return false;
            }

            string hex = text.Substring(1);
            int red;
            int green;
            int blue;
            if (!int.TryParse(hex.Substring(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out red) ||
                !int.TryParse(hex.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out green) ||
                !int.TryParse(hex.Substring(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out blue))
            {
                return false;
            }

            excelColor = (blue << 16) | (green << 8) | red;
            return true;
        }

        /// <summary>
        /// False for null, zero areas or a failure while reading Areas. A count above
        /// MAX_RANGE_AREAS is only logged and still counts as supported.
        /// </summary>
        private static bool HasSupportedAreaCount(Range range)
        {
            if (range == null)
            {
                return false;
            }

            Microsoft.Office.Interop.Excel.Areas areas = null;
            try
            {
                areas = range.Areas;
                int areaCount = areas == null ? 0 : areas.Count;
                if (areaCount > MAX_RANGE_AREAS)
                {
                    LogHelper.Info(string.Format(
                        "ExcelPlus 目标区域包含 {0} 个不连续 Area，将按区域顺序处理，执行时间可能较长。",
                        areaCount));
                }
                return areaCount > 0;
            }
            catch (Exception ex)
            {
                LogHelper.Error("统计 ExcelPlus 目标区域的 Area 数量失败，已按超大范围跳过", ex);
                return false;
            }
        }

        /// <summary>
        /// Unlike HasSupportedAreaCount, COM exceptions here propagate to the caller.
        /// </summary>
        private static int GetAreaCount(Range range)
        {
            Microsoft.Office.Interop.Excel.Areas areas = null;
            areas = range == null ? null : range.Areas;
            return areas == null ? 0 : areas.Count;
        }

        /// <summary>
        /// areaIndex is 1-based as in the Areas collection; an out-of-range index throws from the
        /// indexer.
        /// </summary>
        private static Range GetArea(Range range, int areaIndex)
        {
            Microsoft.Office.Interop.Excel.Areas areas = null;
            areas = range == null ? null : range.Areas;
            return areas == null ? null : areas[areaIndex];
        }

        /// <summary>
        /// Walks the cells by linear 1-based index up to the count from GetRangeCellCount and
        /// passes each one to the action. The cell objects are not released here.
        /// </summary>
        private static void ForEachBoundedCell(Range range, Action<Range> action)
        {
            if (range == null || action == null) return;

            Range cells = null;
            cells = range.Cells;

            long count = GetRangeCellCount(cells);
            // Zero only arises from a null Cells collection, since an unreadable size is reported
            // as long.MaxValue.
            if (count <= 0)
            {
                LogHelper.Info("ExcelPlus 批注逐格处理区域为空或无法统计，已跳过。");
                return;
            }
            // Large ranges are logged but still processed cell by cell.
            if (count > 200000)
            {
                LogHelper.Info(string.Format(
                    "ExcelPlus 批注逐格处理 {0:N0} 个单元格，超过提示阈值 {1:N0}，将继续顺序处理。",
                    count,
                    200000));
            }
            for (long i = 1; i <= count; i++)
            {
                Range cell = null;
                cell = cells[i] as Range;
                action(cell);
            }
        }

        /// <summary>
        /// Saturates into [0, int.MaxValue]: -5 gives 0 and 3000000000 gives 2147483647.
        /// </summary>
        private static int ToBoundedInt(long value)
        {
            if (value <= 0) return 0;
            if (value <= int.MaxValue) return Convert.ToInt32(value);
            return int.MaxValue;
        }

        /// <summary>
        /// Adds without wrapping: current 2147483000 plus 1000 gives int.MaxValue. A value of zero
        /// or less returns current unchanged, while a negative current plus a positive value is
        /// clamped to at least 0.
        /// </summary>
        private static int AddBounded(int current, long value)
        {
            if (value <= 0) return current;
            return ToBoundedInt(Convert.ToInt64(current) + value);
        }

        /// <summary>
        /// Returns only a comment-cell range that has at least one area. On any other result or an
        /// exception, the intermediate range is released unless it is the input range itself, and
        /// null is returned.
        /// </summary>
        private static Range GetCommentCells(Range range)
        {
            Range commentCells = null;
            try
            {
                commentCells = ExcelFunction.SpecialCellsWithin(range?.Application, range, XlCellType.xlCellTypeComments);
                if (HasSupportedAreaCount(commentCells))
                {
                    return commentCells;
                }
                ReleaseDistinctRange(commentCells, range);
                commentCells = null;
                return null;
            }
            catch (Exception ex)
            {
                LogHelper.Info("获取批注单元格失败，按无批注区域处理: " + ex.Message);
                ReleaseDistinctRange(commentCells, range);
                return null;
            }
        }

        /// <summary>
        /// Null-tolerant wrapper so callers can release optional ranges without their own checks.
        /// </summary>
        private static void ReleaseRange(Range range)
        {
            if (range != null)
            {
                ReleaseComObjectSafely(range);
            }
        }

        /// <summary>
        /// Releases the target Range of each queued write; the value arrays need no release, and
        /// null entries are skipped.
        /// </summary>
        private static void ReleasePendingWrites(IEnumerable<Tuple<Range, object[,]>> pendingWrites)
        {
            if (pendingWrites == null) return;
            foreach (Tuple<Range, object[,]> item in pendingWrites)
            {
                if (item != null)
                {
                    ReleaseRange(item.Item1);
                }
            }
        }

        /// <summary>
        /// The reference check stops a helper from releasing the caller's own range when the two
        /// are the same object.
        /// </summary>
        private static void ReleaseDistinctRange(Range range, Range owner)
        {
            if (range != null && !object.ReferenceEquals(range, owner))
            {
                ReleaseComObjectSafely(range);
            }
        }
    }
}
