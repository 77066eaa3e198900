/*
 * Builds a web-view panel that lets a user choose cells to leave editable, stores them as compact
 * rectangles, and then locks every other cell of the active worksheet and protects it with a
 * password. The front end sends requests as action strings to one handler. Each request runs on
 * the Excel dispatcher thread and gets back a JSON object, which in most branches carries the
 * current unlock-list state. The unlock list belongs to one UnlockRangeSet per control and lasts
 * across requests. The options are written to application settings on every request that carries
 * them. A selection is first normalized: it is optionally intersected with the used range, checked
 * against size limits, optionally narrowed to visible cells, and then split into rectangles.
 * Applying protection first opens an undo session with snapshots, then removes any existing
 * protection, locks all cells, unlocks the listed rectangles and protects the sheet.
 */
using Miravik.Common;
using Miravik.Excel.RangeEngine;
using Miravik.Mix;
using Miravik.Mix.Common;
using Miravik.Mix.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Miravik.Excel.Component
{
    using Excel = Microsoft.Office.Interop.Excel;

    /// <summary>
    /// 固化工作表辅助类
    /// 提供固化工作表界面加载和工作表锁定相关功能的功能
    /// </summary>
    public static class SolidifyWorksheetHelper
    {
        #region 初始化固化工作表界面用户控件
        /// <summary>
        /// The page is loaded from an ExcelHtml folder under the application base directory and
        /// turned into a file URI when the control is created.
        /// </summary>
        private const string HtmlFileName = "SolidifyWorksheet.html";
        /// <summary>
        /// Cap on cells in one normalized selection. It is also the cap on the used-range size when
        /// applying, and it is passed to the visible-cells helper. GetCellCount reports anything
        /// above it as long.MaxValue, so every `&gt; MaxUnlockCells` test rejects it.
        /// </summary>
        private const long MaxUnlockCells = 200000L;
        /// <summary>
        /// Row cap for left-numeric auto detection, which reads one left-neighbour value per
        /// selected row.
        /// </summary>
        private const long MaxAutoUnlockRows = 10000L;
        /// <summary>
        /// Going above this area count only writes a log line (HasSupportedAreaCount,
        /// GetCellCount). It does not reject the selection.
        /// </summary>
        private const int MaxUnlockAreas = 1000;

        /// <summary>
        /// Options sent by the front end and stored as JSON in settings. The property defaults
        /// match the defaults FromPayload passes to ReadBool, so a missing key gives the same value
        /// whether the options come from a request or from saved settings.
        /// </summary>
        private sealed class SolidifyWorksheetConfig
        {
            /// <summary>
            /// 密码
            /// </summary>
            public string Password { get; set; } = string.Empty;

            /// <summary>
            /// 按左侧数值自动解锁单元格
            /// </summary>
            public bool AutoUnlockByLeftNumeric { get; set; } = true;

            /// <summary>
            /// 仅可见单元格
            /// </summary>
            public bool OnlyVisibleCells { get; set; } = true;

            /// <summary>
            /// 仅已用区域
            /// </summary>
            public bool OnlyUsedRange { get; set; } = true;

            /// <summary>
            /// 允许锁定单元格被选中
            /// </summary>
            public bool AllowSelectLockedCells { get; set; }

            /// <summary>
            /// 创建默认配置。
            /// </summary>
            public static SolidifyWorksheetConfig Default()
            {
                return new SolidifyWorksheetConfig();
            }

            /// <summary>
            /// 从前端 JToken 创建配置对象。
            /// </summary>
            public static SolidifyWorksheetConfig FromPayload(JToken payload)
            {
                // A null payload or a JSON null gives all defaults, including an empty password,
                // which the protect and apply paths then refuse.
                if (payload == null || payload.Type == JTokenType.Null)
                {
                    return Default();
                }

                // The password is trimmed, so "  abc " becomes "abc" and a whitespace-only
                // password becomes empty. Each boolean falls back to its own default when its key
                // is missing or can't be read.
                return new SolidifyWorksheetConfig
                {
                    Password = Convert.ToString(payload["password"] ?? string.Empty)?.Trim() ?? string.Empty,
                    AutoUnlockByLeftNumeric = ReadBool(payload, "autoUnlockByLeftNumeric", true),
                    OnlyVisibleCells = ReadBool(payload, "onlyVisibleCells", true),
                    OnlyUsedRange = ReadBool(payload, "onlyUsedRange", true),
                    AllowSelectLockedCells = ReadBool(payload, "allowSelectLockedCells", false)
                };
            }

        }

        private sealed class SolidifyWorksheetResult
        {
            /// <summary>
            /// 操作是否成功
            /// </summary>
            public bool Success { get; set; }

            /// <summary>
            /// 操作消息
            /// </summary>
            public string Message { get; set; }

            /// <summary>
            /// 创建成功结果对象。
            /// </summary>
            public static SolidifyWorksheetResult Ok(string message)
            {
                return new SolidifyWorksheetResult
                {
                    Success = true,
                    Message = message
                };
            }

            /// <summary>
            /// 创建失败结果对象。
            /// </summary>
            public static SolidifyWorksheetResult Fail(string message)
            {
                return new SolidifyWorksheetResult
                {
                    Success = false,
                    Message = message
                };
            }
        }

        /// <summary>
        /// Immutable rectangle of 1-based row and column indices. The constructor orders the
        /// corners so that Row1&lt;=Row2 and Col1&lt;=Col2, whatever order the arguments come in;
        /// for example (5,3,2,1) gives Row1=2, Col1=1, Row2=5, Col2=3.
        /// </summary>
        private sealed class CellRect
        {
            /// <summary>
            /// 压缩单元格区域
            /// </summary>
            public CellRect(int row1, int col1, int row2, int col2)
            {
                Row1 = Math.Min(row1, row2);
                Col1 = Math.Min(col1, col2);
                Row2 = Math.Max(row1, row2);
                Col2 = Math.Max(col1, col2);
            }

            /// <summary>
            /// 起始行号
            /// </summary>
            public int Row1 { get; }

            /// <summary>
            /// 起始列号
            /// </summary>
            public int Col1 { get; }

            /// <summary>
            /// 结束行号
            /// </summary>
            public int Row2 { get; }

            /// <summary>
            /// 结束列号
            /// </summary>
            public int Col2 { get; }

            /// <summary>
            /// Rejects zero or negative indices, as would come from a range whose position could
            /// not be read. The two ordering checks always hold after the constructor.
            /// </summary>
            public bool IsValid => Row1 > 0 && Col1 > 0 && Row2 >= Row1 && Col2 >= Col1;

            /// <summary>
            /// The cast to long comes before the multiply, so a large block such as 100000 rows by
            /// 30000 columns (3e9 cells) does not overflow int.
            /// </summary>
            public long CellCount => (long)(Row2 - Row1 + 1) * (Col2 - Col1 + 1);

            /// <summary>
            /// 根据 Excel.Range 创建压缩单元格区域。
            /// </summary>
            public static CellRect FromRange(Excel.Range range)
            {
                // The corners come from the first row and column plus the row and column counts.
                // For a multi-area range Rows and Columns describe only the first area, which is
                // why callers pass one area at a time.
                Excel.Range rows = range.Rows;
                Excel.Range columns = range.Columns;
                return new CellRect(range.Row, range.Column, range.Row + rows.Count - 1, range.Column + columns.Count - 1);
            }

            /// <summary>
            /// 合并相邻或重叠的区域。
            /// </summary>
            public bool TryMerge(CellRect other, out CellRect merged)
            {
                // Merges only when the result is exactly a rectangle: either the row spans are
                // equal and the columns overlap or touch, or the column spans are equal and the
                // rows overlap or touch. B2:C4 with D2:D4 gives B2:D4; B2:C4 with D3:D4 is left
                // apart.
                merged = null;
                if (other == null)
                {
                    return false;
                }

                bool sameRows = Row1 == other.Row1 && Row2 == other.Row2;
                // The +1 lets spans that are next to each other merge as well as overlapping ones:
                // columns 1–2 and 3–5 give 1<=6 and 3<=3, so they join into 1–5. Columns 1–2 and
                // 4–5 fail 4<=3.
                bool columnsTouch = Col1 <= other.Col2 + 1 && other.Col1 <= Col2 + 1;
                if (sameRows && columnsTouch)
                {
                    merged = new CellRect(Row1, Math.Min(Col1, other.Col1), Row2, Math.Max(Col2, other.Col2));
                    return true;
                }

                bool sameColumns = Col1 == other.Col1 && Col2 == other.Col2;
                bool rowsTouch = Row1 <= other.Row2 + 1 && other.Row1 <= Row2 + 1;
                if (sameColumns && rowsTouch)
                {
                    merged = new CellRect(Math.Min(Row1, other.Row1), Col1, Math.Max(Row2, other.Row2), Col2);
                    return true;
                }

                return false;
            }

            /// <summary>
            /// 转换为 A1 格式的单元格区域字符串。
            /// </summary>
            public string ToAddress()
            {
                // A single-cell rectangle is shown as "B3", not "B3:B3".
                string first = ColumnName(Col1) + Row1.ToString(CultureInfo.InvariantCulture);
                string second = ColumnName(Col2) + Row2.ToString(CultureInfo.InvariantCulture);
                return first == second ? first : first + ":" + second;
            }

            /// <summary>
            /// 比较压缩单元格区域
            /// </summary>
            public static int Compare(CellRect left, CellRect right)
            {
                // Orders by top row, then left column, then bottom row, then right column. The
                // list order, and so the indexes the front end uses for removal, follows this
                // comparison.
                int compare = left.Row1.CompareTo(right.Row1);
                if (compare != 0)
                {
                    return compare;
                }

                compare = left.Col1.CompareTo(right.Col1);
                if (compare != 0)
                {
                    return compare;
                }

                compare = left.Row2.CompareTo(right.Row2);
                return compare != 0 ? compare : left.Col2.CompareTo(right.Col2);
            }

            /// <summary>
            /// Bijective base-26 conversion. For 28: remainder (27%26)=1 gives 'B', then
            /// (28-1-1)/26=1 gives 'A', so the result is "AB". 26 gives "Z" and 27 gives "AA". Zero
            /// or a negative column gives an empty string.
            /// </summary>
            private static string ColumnName(int column)
            {
                string name = string.Empty;
                while (column > 0)
                {
                    int remainder = (column - 1) % 26;
                    name = ((char)('A' + remainder)).ToString() + name;
                    column = (column - remainder - 1) / 26;
                }

                return name;
            }
        }

        /// <summary>
        /// Per-control list of cells to leave unlocked. It is normalized after every add and
        /// remove, so the positions in Rects are always the sorted, merged positions that ToState
        /// reports.
        /// </summary>
        private sealed class UnlockRangeSet
        {
            public IReadOnlyList<CellRect> Rects => _rects;
            /// <summary>
            /// Recomputed by summing the rectangles on each access; nothing is cached.
            /// </summary>
            public long CellCount => _rects.Sum(x => x.CellCount);

            public void AddRange(Excel.Range range)
            {
                if (range == null)
                {
                    return;
                }

                // Each area of a multi-area selection becomes its own rectangle, because FromRange
                // reads only one block.
                List<CellRect> candidates = new List<CellRect>();
                Excel.Areas areas = null;
                areas = range.Areas;
                int areaCount = (areas == null) ? 0 : areas.Count;
                for (int i = 1; i <= areaCount; i++)
                {
                    Excel.Range area = null;
                    area = areas[i];
                    candidates.Add(CellRect.FromRange(area));
                }

                AddRects(candidates);
            }

            public void AddRects(IEnumerable<CellRect> rects)
            {
                if (rects == null)
                {
                    return;
                }

                // Invalid rectangles are dropped without notice before the merged list is rebuilt.
                _rects.AddRange(rects.Where(x => x.IsValid));
                Normalize();
            }

            /// <summary>
            /// The index is a position in the sorted list as last given by ToState. Removing one
            /// rectangle never merges the others, but positions after it shift down by one, and
            /// every reply carries the new state.
            /// </summary>
            public bool RemoveAt(int index)
            {
                if (index < 0 || index >= _rects.Count)
                {
                    return false;
                }

                _rects.RemoveAt(index);
                Normalize();
                return true;
            }

            public void Clear()
            {
                _rects.Clear();
            }

            /// <summary>
            /// Shape sent to the front end: the total cells, the number of rectangles, and each
            /// rectangle's index, A1 address and own cell count, in the sorted order.
            /// </summary>
            public object ToState()
            {
                return new
                {
                    cellCount = CellCount,
                    rangeCount = _rects.Count,
                    ranges = _rects.Select((x, index) => new
                    {
                        index,
                        address = x.ToAddress(),
                        cellCount = x.CellCount
                    }).ToList()
                };
            }

            /// <summary>
            /// Sorts, then rescans from the start after each merge until no pair merges, because a
            /// merged rectangle can touch one it did not touch before. For A1, A2 and B1:B2: the
            /// sorted list is A1, B1:B2, A2. A1 and A2 merge into A1:A2, and the next pass merges
            /// A1:A2 with B1:B2 into A1:B2.
            /// </summary>
            private void Normalize()
            {
                _rects.Sort(CellRect.Compare);
                bool merged;
                do
                {
                    merged = false;
                    for (int i = 0; i < _rects.Count; i++)
                    {
                        for (int j = i + 1; j < _rects.Count; j++)
                        {
                            CellRect mergedRect;
                            if (_rects[i].TryMerge(_rects[j], out mergedRect))
                            {
                                // The merged rectangle takes the earlier slot i and slot j is
                                // removed. Then both loops are left so the scan restarts on the
                                // changed list.
                                _rects[i] = mergedRect;
                                _rects.RemoveAt(j);
                                merged = true;
                                break;
                            }
                        }
                        if (merged)
                        {
                            break;
                        }
                    }
                } while (merged);

                // A merge can grow Row2 or Col2, which break ties in Compare, so the list is
                // sorted again to keep indexes in a fixed order.
                _rects.Sort(CellRect.Compare);
            }

            private readonly List<CellRect> _rects = new List<CellRect>();
        }

        /// <summary>
        /// 加载固化工作表界面用户控件。
        /// </summary>
        /// <returns>固化工作表用户控件。</returns>
        public static UserControl SolidifyWorksheetUserControl()
        {
            string htmlPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ExcelHtml", HtmlFileName);
            WebViewUserControl userControl = new WebViewUserControl(new Uri(htmlPath).AbsoluteUri);
            // One set per control instance, captured by the handler below. The list lasts as long
            // as the control and is not saved with the options.
            UnlockRangeSet unlockRanges = new UnlockRangeSet();

            // Each action runs through RunOnExcelStaAsync so that Excel calls happen on the
            // dispatcher thread. Exceptions thrown inside are turned into a failure reply by the
            // catch block, not passed to the web view.
            userControl.RegisterHandler(async (action, payload, id) => await RunOnExcelStaAsync(() =>
            {
                try
                {
                    switch (action)
                    {
                        // The options come from saved settings, the sheet name is empty when no
                        // worksheet is active, and the unlock state is whatever this control has
                        // collected so far.
                        case "GetInitialState":
                            return JToken.FromObject(new
                            {
                                success = true,
                                config = LoadConfig(),
                                worksheetName = GetActiveWorksheetName(),
                                unlock = unlockRanges.ToState()
                            });
                        // Only saves the options. The reply echoes them after trimming and
                        // defaults have been applied.
                        case "SaveConfig":
                            SolidifyWorksheetConfig config = SolidifyWorksheetConfig.FromPayload(payload);
                            SaveConfig(config);
                            return JToken.FromObject(new
                            {
                                success = true,
                                config
                            });
                        // The options are saved before anything else, so they persist even if a
                        // later step fails. If the sheet is protected, it is unprotected with the
                        // configured password before the selection is read. It stays unprotected
                        // after this request, since only ApplySolidifyWorksheet protects it again.
                        case "SelectUnlockRange":
                            SolidifyWorksheetConfig selectConfig = SolidifyWorksheetConfig.FromPayload(payload);
                            SaveConfig(selectConfig);
                            Excel.Worksheet protectedSheet = null;
                            protectedSheet = GetActiveWorksheet();
                            bool isProtected;
                            string protectReadMessage;
                            // A protection flag that can't be read ends the request with a warning
                            // and a failure reply that still carries the current unlock state.
                            if (!TryGetProtectContents(protectedSheet, out isProtected, out protectReadMessage))
                            {
                                InfoBox.ShowWarning(protectReadMessage);
                                return JToken.FromObject(new
                                {
                                    success = false,
                                    message = protectReadMessage,
                                    unlock = unlockRanges.ToState()
                                });
                            }

                            if (isProtected)
                            {
                                // A protected sheet with no stored password can't be unprotected,
                                // so the user must enter the password first.
                                if (string.IsNullOrWhiteSpace(selectConfig.Password))
                                {
                                    InfoBox.ShowWarning("当前工作表已保护，请先设置保护密码。");
                                    return JToken.FromObject(new
                                    {
                                        success = false,
                                        message = "当前工作表已保护，请先设置保护密码。",
                                        unlock = unlockRanges.ToState()
                                    });
                                }

                                SolidifyWorksheetResult unprotectResult = TryUnprotectWorksheet(protectedSheet, selectConfig.Password);
                                if (!unprotectResult.Success)
                                {
                                    InfoBox.ShowWarning(unprotectResult.Message);
                                    return JToken.FromObject(new
                                    {
                                        success = false,
                                        message = unprotectResult.Message,
                                        unlock = unlockRanges.ToState()
                                    });
                                }
                            }

                            // Null when the selection is not a cell range, for example when a
                            // shape or chart is selected.
                            Excel.Range selected = GetCurrentSelectionRange();
                            if (selected == null)
                            {
                                InfoBox.ShowWarning("请先在工作表中选择要设置为非锁定的单元格。");
                                return JToken.FromObject(new
                                {
                                    success = false,
                                    message = "请先在工作表中选择要设置为非锁定的单元格。",
                                    unlock = unlockRanges.ToState()
                                });
                            }

                            // In ordinary mode the count is the change in the set's total; in auto
                            // mode it is the number of matched rows.
                            int addedCellCount = AddSelectedUnlockedCells(selected, selectConfig, unlockRanges);
                            return JToken.FromObject(new
                            {
                                success = true,
                                addedCellCount,
                                unlock = unlockRanges.ToState()
                            });
                        case "RemoveUnlockRange":
                            // A missing or non-integer index reads as -1, which RemoveAt rejects
                            // with a failure reply.
                            int removeIndex = ReadInt(payload, "index", -1);
                            if (!unlockRanges.RemoveAt(removeIndex))
                            {
                                return JToken.FromObject(new
                                {
                                    success = false,
                                    message = "非锁定区域索引无效。",
                                    unlock = unlockRanges.ToState()
                                });
                            }

                            return JToken.FromObject(new
                            {
                                success = true,
                                unlock = unlockRanges.ToState()
                            });
                        case "ClearUnlockRanges":
                            // Empties the list only. The sheet's own Locked flags are not touched
                            // until the next apply.
                            unlockRanges.Clear();
                            return JToken.FromObject(new
                            {
                                success = true,
                                unlock = unlockRanges.ToState()
                            });
                        case "ApplySolidifyWorksheet":
                            // The options are saved before applying. A failed result comes back as
                            // a warning with Success false, not as an exception, unless
                            // ApplySolidifyWorksheet throws.
                            SolidifyWorksheetConfig applyConfig = SolidifyWorksheetConfig.FromPayload(payload);
                            SaveConfig(applyConfig);
                            SolidifyWorksheetResult applyResult = ApplySolidifyWorksheet(applyConfig, unlockRanges);
                            if (applyResult.Success)
                            {
                                InfoBox.ShowInfo(applyResult.Message);
                            }
                            else
                            {
                                InfoBox.ShowWarning(applyResult.Message);
                            }
                            return JToken.FromObject(applyResult);
                        default:
                            // Unknown actions get a failure reply without the unlock state.
                            return JToken.FromObject(new
                            {
                                success = false,
                                message = "未知操作请求：" + action
                            });
                    }
                }
                catch (Exception ex)
                {
                    // Every exception is logged first. InvalidOperationException carries the
                    // user-facing validation messages in this file and is shown as a warning;
                    // anything else is shown as an error. Both reply with the message and the
                    // current unlock state.
                    LogHelper.Error("固化工作表操作失败：" + ex.Message, ex);
                    if (ex is InvalidOperationException)
                    {
                        InfoBox.ShowWarning(ex.Message);
                    }
                    else
                    {
                        InfoBox.ShowError("固化工作表失败：" + ex.Message);
                    }
                    return JToken.FromObject(new
                    {
                        success = false,
                        message = ex.Message,
                        unlock = unlockRanges.ToState()
                    });
                }
            }));

            return userControl;
        }

        /// <summary>
        /// If the caller is already on the dispatcher thread, the action runs inline and its result
        /// is wrapped in a completed task. Otherwise it is handed to the dispatcher and that task
        /// is returned.
        /// </summary>
        private static Task<JToken> RunOnExcelStaAsync(Func<JToken> action)
        {
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }

            ExcelStaDispatcher dispatcher = ExcelStaDispatcher.Instance;
            if (dispatcher.IsOnDispatcherThread)
            {
                return Task.FromResult(action());
            }

            return dispatcher.InvokeAsync(action);
        }

        /// <summary>
        /// 获取 Excel 应用程序实例。
        /// </summary>
        private static Excel.Application GetExcelApp()
        {
            try
            {
                // A failure while reading the shared handler is logged and reported as null, so
                // callers treat it like an application that is not available.
                return ExcelHandler.Instance?.xlApp;
            }
            catch (Exception ex)
            {
                LogHelper.Info("固化工作表获取 Excel 应用失败: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// 获取当前活动工作表。
        /// </summary>
        private static Excel.Worksheet GetActiveWorksheet()
        {
            // ActiveSheet can be a chart sheet. The `as` cast turns that into null, which gives
            // the same exception as having no workbook open.
            Excel.Worksheet worksheet = GetExcelApp()?.ActiveSheet as Excel.Worksheet;
            if (worksheet == null)
            {
                throw new InvalidOperationException("请先打开并激活一个工作表。");
            }

            return worksheet;
        }

        /// <summary>
        /// 获取当前活动工作表名称。
        /// </summary>
        private static string GetActiveWorksheetName()
        {
            try
            {
                // Catches the no-worksheet exception and returns an empty name, so GetInitialState
                // still succeeds when nothing is open.
                return GetActiveWorksheet().Name;
            }
            catch (Exception ex)
            {
                LogHelper.Info("固化工作表获取当前工作表名称失败: " + ex.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// 从请求载荷中读取整数值。
        /// </summary>
        private static int ReadInt(JToken payload, string key, int defaultValue)
        {
            // The token is turned into text and parsed as an integer, so 3 and "3" both give 3,
            // while 3.5, "abc" or true give the default.
            JToken token = payload == null ? null : payload[key];
            if (token == null || token.Type == JTokenType.Null)
            {
                return defaultValue;
            }

            int value;
            return int.TryParse(Convert.ToString(token, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out value)
                ? value
                : defaultValue;
        }

        /// <summary>
        /// 从请求载荷中读取布尔值。
        /// </summary>
        private static bool ReadBool(JToken payload, string key, bool defaultValue)
        {
            // Accepts "true" or "false" in any letter case, as JSON booleans or strings. Failing
            // that, it accepts integer text, where any non-zero value means true: "0" gives false
            // and 2 gives true. Anything else gives the default.
            JToken token = payload == null ? null : payload[key];
            if (token == null || token.Type == JTokenType.Null)
            {
                return defaultValue;
            }

            bool value;
            if (bool.TryParse(Convert.ToString(token, CultureInfo.InvariantCulture), out value))
            {
                return value;
            }

            int intValue;
            return int.TryParse(Convert.ToString(token, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out intValue)
                ? intValue != 0
                : defaultValue;
        }

        /// <summary>
        /// 获取当前选中的单元格区域。
        /// </summary>
        private static Excel.Range GetCurrentSelectionRange()
        {
            Excel.Application excelApp = GetExcelApp();
            if (excelApp == null)
            {
                throw new InvalidOperationException("Excel 应用程序未初始化。");
            }

            // Selection is a non-range object when shapes or charts are selected. That case gives
            // null, which the caller reports as "select cells first".
            Excel.Range selection = excelApp.Selection as Excel.Range;
            if (selection == null)
            {
                return null;
            }

            return selection;
        }

        /// <summary>
        /// 将当前选择中的可编辑区域加入待解锁列表。
        /// </summary>
        private static int AddSelectedUnlockedCells(Excel.Range selected, SolidifyWorksheetConfig config, UnlockRangeSet unlockRanges)
        {
            // The whole-sheet check runs on the raw selection before any narrowing. Such a
            // selection is rejected because protecting the sheet would then leave no locked cell.
            if (IsEntireWorksheetSelection(selected))
            {
                throw new InvalidOperationException("当前选择为整张工作表，固化后将没有锁定单元格，请重新选择需要非锁定的区域。");
            }

            Excel.Range normalized = null;
            try
            {
                // The normalized range is a separate object owned by this method and released in
                // the finally block. Null means nothing is left after filtering, and 0 is added.
                normalized = NormalizeUnlockSelection(selected, config);
                if (normalized == null)
                {
                    return 0;
                }

                // The normalizer already applied this limit before narrowing to visible cells.
                // This check applies the same limit to the final range.
                if (GetCellCount(normalized) > MaxUnlockCells)
                {
                    throw new InvalidOperationException($"非锁定区域过大，请缩小到 {MaxUnlockCells} 个单元格以内。");
                }

                // Auto mode applies only to single-column selections. A multi-column selection
                // falls through and is added as-is even when the option is on.
                if (config.AutoUnlockByLeftNumeric && IsSingleColumnRange(normalized))
                {
                    // A row count that can't be read falls back to long.MaxValue and is therefore
                    // rejected.
                    if (GetRangeRowCount(normalized, "自动识别选区行数", long.MaxValue) > MaxAutoUnlockRows)
                    {
                        throw new InvalidOperationException($"自动识别行数过多，请缩小到 {MaxAutoUnlockRows} 行以内。");
                    }

                    return AddAutoUnlockedCells(normalized, unlockRanges);
                }

                // The increment is the change in the set's total. Selecting the same block again
                // merges into the existing rectangle and adds 0.
                long before = unlockRanges.CellCount;
                unlockRanges.AddRange(normalized);
                long increment = unlockRanges.CellCount - before;
                // The long difference is clamped into int range, with a floor of 0.
                return increment > int.MaxValue ? int.MaxValue : Math.Max(0, Convert.ToInt32(increment));
            }
            finally
            {
                if (normalized != null)
                {
                    ReleaseOwnedRange(normalized);
                }
            }
        }

        /// <summary>
        /// 规范化待解锁的选区。
        /// </summary>
        private static Excel.Range NormalizeUnlockSelection(Excel.Range selected, SolidifyWorksheetConfig config)
        {
            // Steps: check the area count, intersect with the used range when needed, apply the
            // size limit, narrow to visible cells when asked, then rebuild the result by address.
            // The caller gets its own object, and the intermediates are released here.
            if (selected == null)
            {
                return null;
            }

            if (!HasSupportedAreaCount(selected))
            {
                throw new InvalidOperationException("非锁定区域无效，请重新选择。");
            }

            Excel.Worksheet worksheet = null;
            Excel.Range current = selected;
            Excel.Range intersected = null;
            Excel.Range narrowed = null;
            try
            {
                worksheet = selected.Worksheet;
                if (worksheet != null)
                {
                    // Whole rows or columns are always intersected with the used range, even when
                    // OnlyUsedRange is off, so selecting all of column A queues only its used
                    // part. A null config takes both filters.
                    if (config == null || config.OnlyUsedRange || IsFullRowOrColumnSelection(selected, worksheet))
                    {
                        Excel.Range used = worksheet.UsedRange;
                        // The intersection is null when the ranges do not overlap or the call
                        // fails. Either way the method returns no range.
                        intersected = IntersectSafe(current, used);
                        current = intersected;
                        if (current == null)
                        {
                            return null;
                        }

                        if (!HasSupportedAreaCount(current))
                        {
                            throw new InvalidOperationException("非锁定区域无效，请重新选择。");
                        }
                    }

                }

                // This limit is checked before narrowing to visible cells, so hidden cells count
                // toward it.
                if (GetCellCount(current) > MaxUnlockCells)
                {
                    throw new InvalidOperationException($"非锁定区域过大，请缩小到 {MaxUnlockCells} 个单元格以内。");
                }

                if (config == null || config.OnlyVisibleCells)
                {
                    // If the visible-cells helper fails it returns null. DuplicateRangeForReturn
                    // passes the null through, so nothing is added.
                    narrowed = TryVisible(current);
                    current = narrowed;
                }

                // Rebuilding from the address makes the returned range independent of the
                // intersected and narrowed objects that the finally block releases. When no filter
                // applied, current is still the caller's selection, and it is not released here.
                return DuplicateRangeForReturn(current);
            }
            finally
            {
                if (narrowed != null)
                {
                    ReleaseOwnedRange(narrowed);
                }

                if (intersected != null)
                {
                    ReleaseOwnedRange(intersected);
                }
            }
        }

        /// <summary>
        /// 复制EXCEL选区到方法返回值
        /// </summary>
        /// <param name="range">Excel 范围</param>
        /// <returns>Excel 对象</returns>
        private static Excel.Range DuplicateRangeForReturn(Excel.Range range)
        {
            if (range == null)
            {
                return null;
            }

            try
            {
                // Rebuilds the range from the A1 address of all its areas on the same sheet. Any
                // failure is logged and treated as no valid selection.
                return range.Worksheet?.Range[
                    range.get_Address(Type.Missing, Type.Missing, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing)];
            }
            catch (Exception ex)
            {
                LogHelper.Info("固化工作表复制选区失败，按无有效选区处理: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// 判断选区是否为单列
        /// </summary>
        /// <param name="range">Excel 范围</param>
        /// <returns>是或否</returns>
        private static bool IsSingleColumnRange(Excel.Range range)
        {
            if (range == null)
            {
                return false;
            }

            // All areas must share the first area's column and be one column wide: A1:A3 with A10
            // passes, A1:A3 with B5 fails. A range with no readable areas passes the loop and
            // returns true.
            int firstColumn = range.Column;
            Excel.Areas areas = null;
            areas = range.Areas;
            int areaCount = (areas == null) ? 0 : areas.Count;
            for (int i = 1; i <= areaCount; i++)
            {
                Excel.Range area = null;
                area = areas[i];
                if (area.Columns.Count != 1 || area.Column != firstColumn)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// 判断选区是否为整张工作表。
        /// </summary>
        private static bool IsEntireWorksheetSelection(Excel.Range range)
        {
            // True only for a single area that starts at A1 and whose row and column counts equal
            // the sheet's. The fallbacks make a failed read unable to match: the selection counts
            // fall back to long.MaxValue, and the sheet counts fall back to 0, which fails the >0
            // checks.
            if (range == null)
            {
                return false;
            }

            Excel.Worksheet worksheet = null;
            Excel.Range worksheetRows = null;
            Excel.Range worksheetColumns = null;
            Excel.Range selectedRows = null;
            Excel.Range selectedColumns = null;
            try
            {
                worksheet = range.Worksheet;
                if (worksheet == null)
                {
                    return false;
                }

                worksheetRows = worksheet.Rows;
                worksheetColumns = worksheet.Columns;
                selectedRows = range.Rows;
                selectedColumns = range.Columns;

                long rows = GetDimensionCount(selectedRows, "整表选区行数", long.MaxValue);
                long columns = GetDimensionCount(selectedColumns, "整表选区列数", long.MaxValue);
                long worksheetRowCount = GetDimensionCount(worksheetRows, "工作表行数", 0L);
                long worksheetColumnCount = GetDimensionCount(worksheetColumns, "工作表列数", 0L);
                return GetAreaCount(range) == 1 &&
                       range.Row == 1 &&
                       range.Column == 1 &&
                       worksheetRowCount > 0 &&
                       worksheetColumnCount > 0 &&
                       rows == worksheetRowCount &&
                       columns == worksheetColumnCount;
            }
            finally
            {
            }
        }

        /// <summary>
        /// 判断选区是否为整行或整列且范围过大。
        /// </summary>
        private static bool IsFullRowOrColumnSelection(Excel.Range range, Excel.Worksheet worksheet)
        {
            // True when the selection covers at least as many rows as the sheet, or as many
            // columns, which is the case for whole columns or whole rows. An unreadable sheet size
            // (fallback 0) or any exception also gives true, which forces the used-range
            // intersection.
            if (range == null || worksheet == null)
            {
                return false;
            }

            try
            {
                Excel.Range worksheetRows = null;
                Excel.Range worksheetColumns = null;
                Excel.Range selectedRows = null;
                Excel.Range selectedColumns = null;
                try
                {
                    worksheetRows = worksheet.Rows;
                    worksheetColumns = worksheet.Columns;
                    selectedRows = range.Rows;
                    selectedColumns = range.Columns;

                    long rows = GetDimensionCount(selectedRows, "选区行数", long.MaxValue);
                    long columns = GetDimensionCount(selectedColumns, "选区列数", long.MaxValue);
                    long worksheetRowCount = GetDimensionCount(worksheetRows, "工作表行数", 0L);
                    long worksheetColumnCount = GetDimensionCount(worksheetColumns, "工作表列数", 0L);

                    return worksheetRowCount <= 0 ||
                           worksheetColumnCount <= 0 ||
                           rows >= worksheetRowCount ||
                           columns >= worksheetColumnCount;
                }
                finally
                {
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info("固化工作表识别整行整列选区失败，按危险范围处理: " + ex.Message);
                return true;
            }
        }

        /// <summary>
        /// 自动将选区中左侧为数值的单元格加入待解锁列表。
        /// </summary>
        private static int AddAutoUnlockedCells(Excel.Range selected, UnlockRangeSet unlockRanges)
        {
            // For each area of a single-column selection, reads the column just to the left and
            // queues each selected cell whose left neighbour looks numeric. For C2:C5 with B2=10,
            // B3="abc", B4 empty and B5="¥1,200", only C2 and C5 are added.
            if (!IsSingleColumnRange(selected))
            {
                throw new InvalidOperationException("自动识别只支持选择 1 列，请重新选择。");
            }

            Excel.Worksheet worksheet = selected.Worksheet;
            if (worksheet == null)
            {
                throw new InvalidOperationException("无法识别所选区域所在工作表。");
            }

            // Column A has no left neighbour to read.
            if (selected.Column <= 1)
            {
                throw new InvalidOperationException("所选列左侧没有单元格，无法按左侧数值判断。");
            }

            List<CellRect> candidates = new List<CellRect>();
            Excel.Areas areas = null;
            areas = selected.Areas;
            int areaCount = (areas == null) ? 0 : areas.Count;
            for (int i = 1; i <= areaCount; i++)
            {
                Excel.Range workingArea = null;
                try
                {
                    Excel.Range areaRange = areas[i];
                    int startRow = areaRange.Row;
                    int rows = areaRange.Rows.Count;
                    int column = areaRange.Column;
                    // The left-neighbour range covers the same rows as the area, one column to the
                    // left. It is released in the finally block after each area.
                    workingArea = CreateWorksheetRange(worksheet, startRow, column - 1, startRow + rows - 1, column - 1);
                    // Value2 is passed with its expected shape of rows × 1, and the loop below
                    // reads it by row from index 0.
                    object[,] values = ToZeroBasedMatrix(workingArea.Value2, rows, 1);
                    for (int row = 0; row < rows; row++)
                    {
                        if (!IsNumericLike(values[row, 0]))
                        {
                            continue;
                        }

                        int absoluteRow = startRow + row;
                        // Each match becomes a one-cell rectangle. AddRects later merges runs of
                        // matched rows into vertical strips.
                        candidates.Add(new CellRect(absoluteRow, column, absoluteRow, column));
                    }
                }
                finally
                {
                    if (workingArea != null)
                    {
                        ReleaseOwnedRange(workingArea);
                    }
                }
            }

            // The returned count is the number of matched cells, so cells already in the list
            // still count here even if the set's total does not change.
            unlockRanges.AddRects(candidates);
            return candidates.Count;
        }

        /// <summary>
        /// 获取范围内单元格总数。
        /// </summary>
        private static long GetCellCount(Excel.Range range)
        {
            // Returns the cell count, or long.MaxValue when the count exceeds MaxUnlockCells, when
            // there are no areas, or when reading fails. That way the callers' `> MaxUnlockCells`
            // test rejects every oversized or unreadable case. A large number of areas only writes
            // a log line.
            try
            {
                if (range == null)
                {
                    return 0;
                }

                long cellCount = GetRangeCellCount(range);
                if (cellCount > MaxUnlockCells)
                {
                    return long.MaxValue;
                }

                int areaCount = GetAreaCount(range);
                if (areaCount > MaxUnlockAreas)
                {
                    LogHelper.Info($"固化工作表选区包含 {areaCount} 个不连续区域，将按区域顺序处理，执行时间可能较长。");
                }

                return areaCount == 0 ? long.MaxValue : cellCount;
            }
            catch (Exception ex)
            {
                LogHelper.Info("固化工作表统计选区单元格数量失败，按超大范围处理: " + ex.Message);
                return long.MaxValue;
            }
        }

        /// <summary>
        /// 安全读取范围内单元格总数，读取失败时返回超大值避免误判。
        /// </summary>
        private static long GetRangeCellCount(Excel.Range range)
        {
            if (range == null)
            {
                return 0;
            }

            try
            {
                long cellCount = ReadRangeCountWithFallback(range);
                // A zero or negative count from the metrics helper is also treated as oversized.
                return cellCount > 0 ? cellCount : long.MaxValue;
            }
            catch (Exception ex)
            {
                LogHelper.Info("固化工作表统计选区单元格数失败，按超大范围处理: " + ex.Message);
                return long.MaxValue;
            }
        }

        /// <summary>
        /// 安全读取范围内行数量，读取失败时返回边界值避免误判。
        /// </summary>
        private static long GetRangeRowCount(Excel.Range range, string dimensionName, long fallback)
        {
            return GetDimensionCount(range?.Rows, dimensionName, fallback);
        }

        /// <summary>
        /// 安全读取 Excel 尺寸对象的数量。
        /// </summary>
        private static long GetDimensionCount(Excel.Range dimensionRange, string dimensionName, long fallback)
        {
            // A null dimension, a non-positive count or a failure gives the caller's fallback and
            // is logged under the dimension name. Callers choose fallbacks that lead to rejection:
            // long.MaxValue for selection sizes and 0 for sheet sizes.
            if (dimensionRange == null)
            {
                return fallback;
            }

            try
            {
                long count = ExcelRangeMetrics.GetDimensionCount(dimensionRange, dimensionName);
                if (count <= 0)
                {
                    LogHelper.Info($"固化工作表统计{dimensionName}超出可处理范围，按边界范围处理: {count}");
                    return fallback;
                }

                return count;
            }
            catch (Exception ex)
            {
                LogHelper.Info("固化工作表统计" + dimensionName + "失败，按边界范围处理: " + ex.Message);
                return fallback;
            }
        }

        /// <summary>
        /// 判断范围是否可以按区域顺序安全处理。
        /// </summary>
        private static bool HasSupportedAreaCount(Excel.Range range)
        {
            // True only when the area count can be read and is at least 1. A very large count is
            // logged but still accepted.
            if (range == null)
            {
                return false;
            }

            try
            {
                int areaCount = GetAreaCount(range);
                if (areaCount > MaxUnlockAreas)
                {
                    LogHelper.Info($"固化工作表选区包含 {areaCount} 个不连续区域，将按区域顺序处理，执行时间可能较长。");
                }

                return areaCount > 0;
            }
            catch (Exception ex)
            {
                LogHelper.Info("固化工作表统计选区区域数量失败，已跳过操作: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// 读取 Excel 选区数量（避免 rows*columns 溢出）。
        /// </summary>
        private static long ReadRangeCountWithFallback(Excel.Range range)
        {
            if (range == null)
            {
                return 0;
            }

            // Only checks for null before calling ExcelRangeMetrics.GetCellCount;
            // GetRangeCellCount catches any exception it throws.
            return ExcelRangeMetrics.GetCellCount(range);
        }

        /// <summary>
        /// 释放临时 COM Range 对象。
        /// </summary>
        private static void ReleaseOwnedRange(Excel.Range range)
        {
            // Decrements the runtime wrapper's reference count for the intermediate ranges this
            // file obtains. Non-COM or null values are skipped, and a failure to release is logged
            // and ignored.
            if (range == null || !Marshal.IsComObject(range))
            {
                return;
            }

            try
            {
                Marshal.ReleaseComObject(range);
            }
            catch (Exception ex)
            {
                LogHelper.Info("固化工作表释放临时 Range 失败，已忽略: " + ex.Message);
            }
        }

        /// <summary>
        /// 获取选区区域数量。
        /// </summary>
        private static int GetAreaCount(Excel.Range range)
        {
            Excel.Areas areas = null;
            areas = range?.Areas;
            // A null range or unreadable areas give 0, which callers treat as an invalid
            // selection.
            return areas == null ? 0 : areas.Count;
        }

        /// <summary>
        /// 安全计算两个范围的交集，出现 COM 异常时返回 null。
        /// </summary>
        private static Excel.Range IntersectSafe(Excel.Range left, Excel.Range right)
        {
            try
            {
                // Without an application object no intersection can be computed, so the result is
                // null, the same as having no overlap.
                Excel.Application excelApp = GetExcelApp();
                if (excelApp == null)
                {
                    return null;
                }

                return excelApp.Intersect(left, right);
            }
            catch (Exception ex)
            {
                LogHelper.Info("固化工作表计算选区交集失败，按无交集处理: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// 安全获取可见单元格范围，出现 COM 异常时返回 null。
        /// </summary>
        private static Excel.Range TryVisible(Excel.Range range)
        {
            try
            {
                // Passes the cell cap through to the visible-range helper. An exception from it
                // becomes null.
                return ExcelCommon.UsedVisibleRange(range, MaxUnlockCells);
            }
            catch (Exception ex)
            {
                LogHelper.Info("固化工作表获取可见单元格失败，按无可见区域处理: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// 判断单元格值是否为数值格式。
        /// </summary>
        private static bool IsNumericLike(object value)
        {
            // Boxed numeric types count at once, which covers numbers and dates, because Value2
            // returns them as double. Other values are trimmed and stripped of commas and both
            // yen/yuan signs, then parsed as floating point first in the current culture and then
            // in the invariant culture. "1,234.5" becomes "1234.5" and counts; "12%" and "True" do
            // not.
            if (value == null)
            {
                return false;
            }

            if (value is double || value is float || value is decimal || value is int || value is long || value is short)
            {
                return true;
            }

            string text = Convert.ToString(value)?.Trim();
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            text = text.Replace(",", string.Empty).Replace("￥", string.Empty).Replace("¥", string.Empty);
            double parsed;
            return double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out parsed) ||
                   double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed);
        }

        /// <summary>
        /// 将 Excel.Range.Value2 转换为从索引零开始的二维数组。
        /// </summary>
        private static object[,] ToZeroBasedMatrix(object value, int rows, int columns)
        {
            return ExcelValueMatrix.ToZeroBased(value, rows, columns);
        }

        /// <summary>
        /// 根据起始行、起始列、结束行和结束列创建范围对象。
        /// </summary>
        private static Excel.Range CreateWorksheetRange(Excel.Worksheet worksheet, int startRow, int startColumn, int endRow, int endColumn)
        {
            if (worksheet == null)
            {
                return null;
            }

            // The address comes from row and column numbers, such as "B2:B5". A single cell gives
            // "B2:B2", which Excel accepts.
            string address = BuildCellAddress(startRow, startColumn) + ":" + BuildCellAddress(endRow, endColumn);
            return worksheet.Range[address];
        }

        /// <summary>
        /// 构建 Excel 单元格地址。
        /// </summary>
        private static string BuildCellAddress(int row, int column)
        {
            return BuildColumnAddress(column) + row.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// 构建 Excel 列地址。
        /// </summary>
        private static string BuildColumnAddress(int column)
        {
            // Same bijective base-26 scheme as ColumnName, but it decrements first: 28 becomes 27,
            // 27%26=1 gives 'B', 27/26=1 becomes 0 and gives 'A', so the result is "AB". Columns
            // of zero or less throw, which the auto-mode check on column A keeps
            // CreateWorksheetRange from hitting.
            if (column <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(column));
            }

            string columnAddress = string.Empty;
            while (column > 0)
            {
                column--;
                int remainder = column % 26;
                columnAddress = ((char)('A' + remainder)) + columnAddress;
                column /= 26;
            }

            return columnAddress;
        }

        /// <summary>
        /// 应用固化工作表配置，处理解锁区域并保护工作表。
        /// </summary>
        private static SolidifyWorksheetResult ApplySolidifyWorksheet(SolidifyWorksheetConfig config,
                                                                      UnlockRangeSet unlockRanges)
        {
            // The active sheet is read first, so having no worksheet throws before the password
            // check. Validation problems come back as Fail results. Snapshot problems throw
            // InvalidOperationException, which the handler shows as a warning.
            Excel.Worksheet worksheet = GetActiveWorksheet();
            string token = null;
            bool undoCommitted = false;
            if (string.IsNullOrWhiteSpace(config.Password))
            {
                return SolidifyWorksheetResult.Fail("请先设置保护密码，密码不能为空。");
            }

            Excel.Application excelApp = GetExcelApp();
            if (excelApp == null)
            {
                return SolidifyWorksheetResult.Fail("Excel 应用程序未初始化。");
            }

            try
            {
                // A used range above the cap is refused before any undo session is opened.
                if (GetCellCount(worksheet.UsedRange) > MaxUnlockCells)
                {
                    return SolidifyWorksheetResult.Fail(
                        $"当前工作表已用区域超过 {MaxUnlockCells} 个单元格，无法安全创建撤销快照，请先缩小已用区域后再试。");
                }

                Excel.Workbook workbook = worksheet.Parent as Excel.Workbook;
                if (workbook == null)
                {
                    throw new InvalidOperationException("无法定位固化工作表所在的工作簿。");
                }

                // The session token is also written to a shared field of the undo manager. Every
                // exit after this line either commits or aborts the session.
                token = UnDoManager.Begin("IxmeZo");
                UnDoManager.token = token;
                UnDoManager.SnapshotWindowView(token, excelApp);
                UnDoManager.SnapshotWorksheetNames(token, worksheet);
                UnDoManager.SnapshotWorkbookNames(token, workbook);
                UnDoManager.SnapshotWorkbookContents(token, workbook);
                // The name is captured now, and the callback looks the sheet up by this name
                // instead of holding the worksheet object.
                string worksheetName = worksheet.Name;
                Action rebind = () =>
                {
                    try
                    {
                        // If a sheet with the captured name exists and MiravikSheet treats it as a
                        // calculation sheet, its change event is bound again. Any exception in the
                        // callback is swallowed.
                        var restored = workbook.Worksheets[worksheetName] as Excel.Worksheet;
                        if (restored != null && MiravikSheet.IsCalculationSheet(restored))
                        {
                            MiravikSheet.BindSheetChangeEvent(restored);
                        }
                    }
                    catch
                    {
                    }
                };
                UnDoManager.SnapshotCallback(token, workbook, rebind, "重新绑定恢复后的工程计算表", rebind);
                // Both a failed replacement snapshot and a failed exact-restore check throw. Since
                // undoCommitted is still false at that point, the catch block aborts the session.
                if (!UnDoManager.SnapshotWorksheetReplacements(token, workbook, new[] { worksheet }))
                {
                    throw new InvalidOperationException("无法创建固化工作表所需的完整工作表备份，操作已取消。");
                }

                string restoreError;
                if (!UnDoManager.CanRestoreExactly(token, out restoreError))
                {
                    throw new InvalidOperationException("无法创建固化工作表的完整撤销快照：" + restoreError);
                }

                using (ExcelAppContext appContext = new ExcelAppContext(excelApp))
                {
                    bool isProtected;
                    string protectReadMessage;
                    // Protection is read again inside the application context. A failure aborts
                    // the undo session and returns the message, leaving nothing changed.
                    if (!TryGetProtectContents(worksheet, out isProtected, out protectReadMessage))
                    {
                        UnDoManager.Abort(token);
                        token = null;
                        return SolidifyWorksheetResult.Fail(protectReadMessage);
                    }

                    if (isProtected)
                    {
                        // An existing protection must open with the configured password. A
                        // mismatch aborts the undo session and returns the failure.
                        SolidifyWorksheetResult unprotectResult = TryUnprotectWorksheet(worksheet, config.Password);
                        if (!unprotectResult.Success)
                        {
                            UnDoManager.Abort(token);
                            token = null;
                            return unprotectResult;
                        }
                    }

                    // Set just before the first change to the sheet. From here on the sheet may be
                    // half changed, so the catch block commits an undo step marked as unfinished
                    // instead of aborting, leaving a way back to the snapshot.
                    undoCommitted = true;
                    // Every cell is locked first, so only the listed rectangles end up unlocked.
                    // An empty list leaves the whole sheet locked.
                    worksheet.Cells.Locked = true;
                    foreach (CellRect rect in unlockRanges.Rects)
                    {
                        Excel.Range unlockRange = null;
                        try
                        {
                            // Each rectangle is unlocked through its own address range, which is
                            // released straight after use.
                            unlockRange = CreateWorksheetRange(worksheet, rect.Row1, rect.Col1, rect.Row2, rect.Col2);
                            unlockRange.Locked = false;
                        }
                        finally
                        {
                            if (unlockRange != null)
                            {
                                ReleaseOwnedRange(unlockRange);
                            }
                        }
                    }

                    // Protects contents, drawing objects and scenarios while still allowing
                    // filtering with the configured password.
                    worksheet.Protect(Password: config.Password ?? string.Empty,
                                      DrawingObjects: true,
                                      Contents: true,
                                      Scenarios: true,
                                      AllowFiltering: true);
                    // Set after Protect. When locked cells may be selected there is no
                    // restriction; otherwise only unlocked cells can be selected.
                    worksheet.EnableSelection = config.AllowSelectLockedCells
                        ? Excel.XlEnableSelection.xlNoRestrictions
                        : Excel.XlEnableSelection.xlUnlockedCells;
                }

                // The session is committed only after protection finishes, and the token is
                // cleared so no later path handles it twice.
                UnDoManager.Commit(token, "撤销 固化工作表 操作");
                token = null;
            }
            catch
            {
                // Depending on how far the changes got, the session is committed or aborted, and
                // the original exception is then rethrown to the handler.
                if (!string.IsNullOrEmpty(token))
                {
                    if (undoCommitted)
                    {
                        UnDoManager.Commit(token, "撤销 未完成的固化工作表 操作");
                    }
                    else
                    {
                        UnDoManager.Abort(token);
                    }
                    token = null;
                }

                throw;
            }

            // The message reports the set's total cells and its rectangle count at the time of
            // applying. The list itself is kept for later runs.
            return SolidifyWorksheetResult.Ok($"固化完成。当前工作表已保护，非锁定单元格 {unlockRanges.CellCount} 个，压缩区域 {unlockRanges.Rects.Count} 段。");
        }

        /// <summary>
        /// 取消工作表保护。
        /// </summary>
        private static SolidifyWorksheetResult TryUnprotectWorksheet(Excel.Worksheet worksheet, string password)
        {
            // A wrong password can make Unprotect throw or can leave the sheet protected. Reading
            // the state again catches the second case, and both cases return the same message.
            try
            {
                worksheet.Unprotect(password);

                bool isProtected;
                string protectReadMessage;
                if (!TryGetProtectContents(worksheet, out isProtected, out protectReadMessage))
                {
                    return SolidifyWorksheetResult.Fail(protectReadMessage);
                }

                if (isProtected)
                {
                    return SolidifyWorksheetResult.Fail("当前工作表已保护，且当前设置的密码无法取消保护。请确认密码是否已被修改。");
                }

                return SolidifyWorksheetResult.Ok("工作表已取消保护。");
            }
            catch (Exception ex)
            {
                LogHelper.Info("固化工作表取消保护失败: " + ex.Message);
                return SolidifyWorksheetResult.Fail("当前工作表已保护，且当前设置的密码无法取消保护。请确认密码是否已被修改。");
            }
        }

        /// <summary>
        /// 安全读取工作表保护状态。
        /// </summary>
        private static bool TryGetProtectContents(Excel.Worksheet worksheet,
                                                  out bool isProtected,
                                                  out string message)
        {
            // isProtected starts as true, so the failing paths report the sheet as protected and
            // callers do not go on writing to it.
            isProtected = true;
            message = null;
            if (worksheet == null)
            {
                message = "无法识别当前工作表。";
                return false;
            }

            try
            {
                // Only the contents-protection flag is checked; other protection flags are not
                // read here.
                isProtected = worksheet.ProtectContents;
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Info("固化工作表读取保护状态失败，按不可写处理: " + ex.Message);
                message = "无法确认当前工作表保护状态，已取消操作。";
                return false;
            }
        }

        /// <summary>
        /// 从应用设置加载固化工作表配置。
        /// </summary>
        private static SolidifyWorksheetConfig LoadConfig()
        {
            // Empty settings or JSON that does not parse give the defaults, and a parse failure is
            // logged as a warning. Keys missing from stored JSON keep the property defaults.
            string json = Properties.Settings.Default.SolidifyWorksheetConfig ?? string.Empty;
            if (string.IsNullOrWhiteSpace(json))
            {
                return SolidifyWorksheetConfig.Default();
            }

            try
            {
                return JObject.Parse(json).ToObject<SolidifyWorksheetConfig>() ?? SolidifyWorksheetConfig.Default();
            }
            catch (Exception ex)
            {
                LogHelper.Warning("读取固化工作表配置失败：" + ex.Message);
                return SolidifyWorksheetConfig.Default();
            }
        }

        /// <summary>
        /// 保存固化工作表配置到应用设置。
        /// </summary>
        private static void SaveConfig(SolidifyWorksheetConfig config)
        {
            // A null config is saved as the defaults. All properties, including the password, are
            // serialized under their property names, and the settings are saved right away.
            SolidifyWorksheetConfig safeConfig = config == null ? SolidifyWorksheetConfig.Default() : config;
            Properties.Settings.Default.SolidifyWorksheetConfig = JsonConvert.SerializeObject(safeConfig);
            Properties.Settings.Default.Save();
        }
        #endregion
    }
}
