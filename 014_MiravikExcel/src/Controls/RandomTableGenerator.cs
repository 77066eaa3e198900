/*
 * Fills the active Excel worksheet with randomly generated sample tables, either one of sixteen
 * fixed templates chosen by id or a table built from caller-chosen column labels. Categorical
 * values come from weighted pickers that are first built from in-memory default lists and may
 * later be swapped for loaded data by a background task under the same lock. Each entry point
 * validates sizes, records and suspends screen updating and automatic calculation, builds an
 * object[,] whose first row is the header, writes it as text starting at the active cell, styles
 * it, then restores the recorded state. Separate helpers return the target range without writing
 * anything.
 */
using Miravik.Common;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Miravik.Model.RandomMain;

namespace Miravik.Excel.Controls
{
    public static class RandomTableGenerator
    {
        /// <summary>
        /// These row, column and cell limits are only notice thresholds: ValidateQuantity and
        /// ValidateOutputSize log when they are passed but never refuse the request.
        /// </summary>
        public const int MaxRandomTableRows = 5000;
        public const int MaxRandomTableColumns = 50;
        public const long MaxRandomTableCells = 200_000L;
        /// <summary>
        /// One Random instance serves every picker call and every numeric column, so all draws for
        /// a table come from a single sequence.
        /// </summary>
        static Random random = new Random();
        /// <summary>
        /// Supplies the person records that templates and the column mode read by data row index,
        /// so each call must return at least quantity entries.
        /// </summary>
        static RandomGenerator _personGenerator = new RandomGenerator();

        // ── 权重数据（替代 Excel 依赖，改为内存中的权重列表）────────────────
        // 每个选择器缓存其累积权重和总权重，避免每次生成都重新构建列表
        static CachedWeightedPicker<string>? _phoneBrandPicker;
        /// <summary>
        /// Every picker field stays null until EnsureInitialized runs; the generators dereference
        /// them with the null-forgiving operator, so each generating entry point calls
        /// EnsureInitialized before building data.
        /// </summary>
        static CachedWeightedPicker<string>? _carBrandPicker;
        static CachedWeightedPicker<string>? _cupBrandPicker;
        static CachedWeightedPicker<string>? _movieTypePicker;
        static CachedWeightedPicker<string>? _movieNamePicker;
        static CachedWeightedPicker<string>? _operatorPicker;
        static CachedWeightedPicker<string>? _regionPicker;
        static CachedWeightedPicker<string>? _consumptionLevelPicker;
        static CachedWeightedPicker<string>? _priceRangePicker;

        // 电影数据缓存（用于表6）
        static List<RandomModel>? _movieDataCache = null;

        // 初始化标志
        static bool _isInitialized = false;
        /// <summary>
        /// Guards both first-time initialization and the background replacement of pickers, so the
        /// two never interleave their field assignments.
        /// </summary>
        static readonly object _initLock = new object();

        /// <summary>
        /// Pairs a value with a raw, unnormalized weight; CachedWeightedPicker sums the weights
        /// itself, so a list need not total 1, and entries with zero, negative, NaN or infinite
        /// weight are dropped there.
        /// </summary>
        internal readonly struct WeightedItem<T>
        {
            public WeightedItem(T value, double weight)
            {
                Value = value;
                Weight = weight;
            }

            public T Value { get; }
            public double Weight { get; }
        }

        #region 数据池定义

        /// <summary>
        /// Brand, type and region pools go through BuildDefaultWeights, so earlier entries are more
        /// likely: with ten entries the first weighs 10 and the last 1, giving the first a 10/55
        /// share.
        /// </summary>
        static readonly IReadOnlyList<WeightedItem<string>> PhoneBrands = BuildDefaultWeights(
            "苹果", "华为", "小米", "OPPO", "vivo",
            "三星", "荣耀", "一加", "魅族", "联想");

        static readonly IReadOnlyList<WeightedItem<string>> CarBrands = BuildDefaultWeights(
            "大众", "丰田", "本田", "比亚迪", "奔驰",
            "宝马", "奥迪", "吉利", "长城", "长安");

        static readonly IReadOnlyList<WeightedItem<string>> CupBrands = BuildDefaultWeights(
            "膳魔师", "虎牌", "象印", "乐扣乐扣", "特百惠",
            "Contigo", "星巴克", "富光", "哈尔斯", "希诺");

        static readonly IReadOnlyList<WeightedItem<string>> MovieTypes = BuildDefaultWeights(
            "剧情", "喜剧", "动作", "爱情", "悬疑",
            "科幻", "动画", "恐怖", "战争", "历史");

        /// <summary>
        /// Operator, consumption-level and price-range pools carry explicit weights; these pools
        /// and the movie types are never replaced by the background load, which only swaps phone,
        /// car, cup, region and movie-name pickers.
        /// </summary>
        static readonly IReadOnlyList<WeightedItem<string>> Operators = new List<WeightedItem<string>>
        {
            new WeightedItem<string>("中国移动", 0.55),
            new WeightedItem<string>("中国联通", 0.25),
            new WeightedItem<string>("中国电信", 0.20)
        };

        static readonly IReadOnlyList<WeightedItem<string>> Regions = BuildDefaultWeights(
            "广东省", "江苏省", "浙江省", "山东省", "河南省",
            "四川省", "湖北省", "湖南省", "河北省", "安徽省",
            "福建省", "陕西省", "北京市", "上海市", "江西省");

        static readonly IReadOnlyList<WeightedItem<string>> ConsumptionLevels = new List<WeightedItem<string>>
        {
            new WeightedItem<string>("中", 0.50),
            new WeightedItem<string>("低", 0.25),
            new WeightedItem<string>("高", 0.20),
            new WeightedItem<string>("超高", 0.05)
        };

        /// <summary>
        /// These weights total 1.00, so each weight is directly the expected share of price cells
        /// showing that range.
        /// </summary>
        static readonly IReadOnlyList<WeightedItem<string>> PriceRanges = new List<WeightedItem<string>>
        {
            new WeightedItem<string>("3000-5000", 0.30),
            new WeightedItem<string>("1000-3000", 0.25),
            new WeightedItem<string>("5000-8000", 0.22),
            new WeightedItem<string>("8000-12000", 0.13),
            new WeightedItem<string>("12000-20000", 0.07),
            new WeightedItem<string>("20000+", 0.03)
        };

        #endregion

        /// <summary>
        /// 确保缓存权重表已初始化。后续生成只读取静态字段。
        /// </summary>
        static void EnsureInitialized()
        {
            // Fast path that skips the lock once the pickers exist.
            if (_isInitialized)
                return;

            lock (_initLock)
            {
                // Second check inside the lock stops a caller that waited on the lock from
                // rebuilding pickers another thread has just built.
                if (_isInitialized)
                    return;

                try
                {
                    // 使用默认数据初始化权重池
                    _phoneBrandPicker = new CachedWeightedPicker<string>(PhoneBrands);
                    _carBrandPicker = new CachedWeightedPicker<string>(CarBrands);
                    _cupBrandPicker = new CachedWeightedPicker<string>(CupBrands);
                    _regionPicker = new CachedWeightedPicker<string>(Regions);
                    // Because this placeholder picker holds a single entry, Pick returns it
                    // without drawing a random number until loaded names replace it.
                    _movieNamePicker = new CachedWeightedPicker<string>(new List<WeightedItem<string>> { new WeightedItem<string>("未知", 1.0) }); // 电影名称需要动态加载，先设为默认
                    _movieTypePicker = new CachedWeightedPicker<string>(MovieTypes);
                    _operatorPicker = new CachedWeightedPicker<string>(Operators);
                    _consumptionLevelPicker = new CachedWeightedPicker<string>(ConsumptionLevels);
                    _priceRangePicker = new CachedWeightedPicker<string>(PriceRanges);
                    _movieDataCache = new List<RandomModel>();

                    // The flag is set before the background load starts, so generation can begin
                    // with defaults and uses loaded pickers from whenever the task swaps the
                    // fields.
                    _isInitialized = true;

                    LogHelper.Info("随机数据选择器初始化完成（使用默认数据，后台加载真实数据）");

                    // 异步后台更新真实数据（覆盖默认数据）
                    _ = Task.Run(async () =>
                    {
                        // The task is discarded with a discard assignment;
                        // UpdatePickersWithRealDataAsync catches and logs its own exceptions, so a
                        // load failure simply leaves the default pickers in place.
                        await UpdatePickersWithRealDataAsync();
                    });
                }
                catch (Exception ex)
                {
                    // This path rebuilds the same default pickers and still marks initialization
                    // done, so generation can proceed; no background load is started here.
                    LogHelper.Error($"初始化随机数据选择器失败，使用默认数据：{ex.Message}", ex);

                    // 使用默认值
                    _phoneBrandPicker = new CachedWeightedPicker<string>(PhoneBrands);
                    _carBrandPicker = new CachedWeightedPicker<string>(CarBrands);
                    _cupBrandPicker = new CachedWeightedPicker<string>(CupBrands);
                    _movieTypePicker = new CachedWeightedPicker<string>(MovieTypes);
                    _movieNamePicker = new CachedWeightedPicker<string>(new List<WeightedItem<string>> { new WeightedItem<string>("未知", 1.0) });
                    _operatorPicker = new CachedWeightedPicker<string>(Operators);
                    _regionPicker = new CachedWeightedPicker<string>(Regions);
                    _consumptionLevelPicker = new CachedWeightedPicker<string>(ConsumptionLevels);
                    _priceRangePicker = new CachedWeightedPicker<string>(PriceRanges);
                    _movieDataCache = new List<RandomModel>();
                    _isInitialized = true;
                }
            }
        }

        /// <summary>
        /// 后台异步更新权重池为真实数据
        /// </summary>
        static async Task UpdatePickersWithRealDataAsync()
        {
            try
            {
                // A null or empty model list skips every replacement, keeping whatever pickers
                // already exist.
                var models = await RandomModelDataLoader.GetDataAsync();
                if (models != null && models.Count > 0)
                {
                    // The weighted lists are fetched before the lock is taken, so the lock covers
                    // only the field swaps.
                    var phoneBrands = RandomModelDataLoader.GetWeightedItemsByType(RandomEnum.PhoneBrand);
                    var carBrands = RandomModelDataLoader.GetWeightedItemsByType(RandomEnum.CarBrand);
                    var cupBrands = RandomModelDataLoader.GetWeightedItemsByType(RandomEnum.CupBrand);
                    var regions = RandomModelDataLoader.GetWeightedItemsByType(RandomEnum.Region);
                    var movieNames = RandomModelDataLoader.GetWeightedItemsByType(RandomEnum.MovieNames);

                    lock (_initLock)
                    {
                        // A type with no loaded items keeps its current picker; passing an empty
                        // list to the picker constructor would throw.
                        if (phoneBrands.Count > 0)
                            _phoneBrandPicker = new CachedWeightedPicker<string>(phoneBrands);
                        if (carBrands.Count > 0)
                            _carBrandPicker = new CachedWeightedPicker<string>(carBrands);
                        if (cupBrands.Count > 0)
                            _cupBrandPicker = new CachedWeightedPicker<string>(cupBrands);
                        if (regions.Count > 0)
                            _regionPicker = new CachedWeightedPicker<string>(regions);
                        if (movieNames.Count > 0)
                            _movieNamePicker = new CachedWeightedPicker<string>(movieNames);

                        // Keeps only the movie-name models in the cache, replacing the previous
                        // list.
                        _movieDataCache = models.Where(x => x.Type == RandomEnum.MovieNames).ToList();

                        LogHelper.Info("后台更新真实权重数据完成");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any loader failure is logged and swallowed, since nothing awaits this task.
                LogHelper.Error($"后台更新真实数据失败：{ex.Message}", ex);
            }
        }

        /// <summary>
        /// Both wrappers route every draw through the single shared Random instance.
        /// </summary>
        static T PickWeighted<T>(CachedWeightedPicker<T> picker)
        {
            return picker.Pick(random);
        }

        static List<T> PickWeightedDistinct<T>(CachedWeightedPicker<T> picker, int count)
        {
            return picker.PickDistinct(random, count);
        }

        /// <summary>
        /// Assigns descending integer weights by position: with n values, item i gets n - i, so
        /// three values get weights 3, 2, 1 and the first is picked half of the time. A null or
        /// empty argument yields an empty list, which the picker constructor rejects.
        /// </summary>
        static IReadOnlyList<WeightedItem<string>> BuildDefaultWeights(params string[] values)
        {
            if (values == null || values.Length == 0)
                return Array.Empty<WeightedItem<string>>();

            var n = values.Length;
            return values.Select((v, i) => new WeightedItem<string>(v, Math.Max(1, n - i))).ToList();
        }

        /// <summary>
        /// Writes template tableId with quantity data rows plus a header row at the active cell.
        /// Sizes are checked using GetTemplateColumnCount before Excel is touched, so an unknown id
        /// throws before any application state changes; the header array chosen in the switch must
        /// have that same column count.
        /// </summary>
        public static void GenerateTable(int tableId, int quantity)
        {
            EnsureInitialized();
            ValidateQuantity(quantity);
            ValidateOutputSize(quantity + 1, GetTemplateColumnCount(tableId));

            // A missing application object stops the call here, before any state is recorded.
            var app = ExcelHandler.Instance.xlApp;
            if (app == null)
            {
                throw new Exception("Excel 应用程序未初始化。");
            }

            Range? activeCell = null;
            Worksheet? worksheet = null;
            Range? outputRange = null;
            // These defaults only matter if an exception occurs before capture; appStateCaptured
            // keeps the finally block from applying them in that case.
            bool originalScreenUpdating = true;
            XlCalculation originalCalculation = XlCalculation.xlCalculationAutomatic;
            bool appStateCaptured = false;

            try
            {
                activeCell = app.ActiveCell;
                if (activeCell == null)
                {
                    throw new Exception("请先选择一个写入起始单元格。");
                }

                // State is recorded before it is changed and the flag is set immediately after, so
                // the finally block restores exactly what was there before.
                originalScreenUpdating = app.ScreenUpdating;
                originalCalculation = app.Calculation;
                appStateCaptured = true;
                // Screen updating and automatic calculation are off during the write, so Excel
                // neither repaints nor recalculates while the array is placed.
                app.ScreenUpdating = false;
                app.Calculation = XlCalculation.xlCalculationManual;

                worksheet = activeCell.Worksheet;
                if (worksheet == null)
                {
                    throw new Exception("无法识别当前工作表。");
                }

                // The active cell is the top-left corner: the header lands in this row and the
                // data rows follow below it.
                int startRow = activeCell.Row;
                int startCol = activeCell.Column;

                object[,]? data = null;
                string[]? headers = null;

                // Each case pairs a header array with its generator; every generator sizes its
                // array from headers.Length, so the header count sets the column count.
                switch (tableId)
                {
                    case 0:
                        headers = new[] { "姓名", "身份证号", "手机号", "性别", "年龄", "地区" };
                        data = GenerateTable0(quantity, headers);
                        break;
                    case 1:
                        headers = new[] { "姓名", "手机品牌", "汽车品牌", "水杯品牌", "年龄", "性别", "地区" };
                        data = GenerateTable1(quantity, headers);
                        break;
                    case 2:
                        headers = new[] { "地区", "最常用手机品牌", "最常购汽车品牌", "水杯品牌偏好", "平均年龄" };
                        data = GenerateTable2(quantity, headers);
                        break;
                    case 3:
                        headers = new[] { "用户ID", "手机品牌", "汽车品牌", "手机价格区间", "汽车价格区间", "消费等级" };
                        data = GenerateTable3(quantity, headers);
                        break;
                    case 4:
                        headers = new[] { "用户ID", "手机品牌", "汽车品牌", "水杯品牌", "品牌集中度评分" };
                        data = GenerateTable4(quantity, headers);
                        break;
                    case 5:
                        headers = new[] { "姓名", "最喜爱电影类型", "手机品牌", "汽车品牌", "豆瓣TOP250观看数量" };
                        data = GenerateTable5(quantity, headers);
                        break;
                    case 6:
                        headers = new[] { "电影名称", "电影评分", "观众常用手机品牌", "观众常用汽车品牌", "观众平均年龄" };
                        data = GenerateTable6(quantity, headers);
                        break;
                    case 7:
                        headers = new[] { "姓名", "手机号", "手机品牌", "运营商", "汽车品牌" };
                        data = GenerateTable7(quantity, headers);
                        break;
                    case 8:
                        headers = new[] { "姓名", "身份证号", "年龄", "地区", "手机品牌", "汽车品牌" };
                        data = GenerateTable8(quantity, headers);
                        break;
                    case 9:
                        headers = new[] { "用户ID", "购买时间", "产品类型", "品牌", "价格区间", "用户年龄" };
                        data = GenerateTable9(quantity, headers);
                        break;
                    case 10:
                        headers = new[] { "用户ID", "上一手机品牌", "当前手机品牌", "上一汽车品牌", "当前汽车品牌", "切换时间" };
                        data = GenerateTable10(quantity, headers);
                        break;
                    case 11:
                        headers = new[] { "用户ID", "姓名", "年龄", "性别", "地区", "手机号", "手机品牌", "汽车品牌", "水杯品牌", "最喜爱电影", "电影评分" };
                        data = GenerateTable11(quantity, headers);
                        break;
                    case 12:
                        headers = new[] { "手机品牌", "汽车品牌", "用户重合度", "平均年龄", "热门电影类型" };
                        data = GenerateTable12(quantity, headers);
                        break;
                    case 13:
                        headers = new[] { "手机品牌", "汽车品牌", "用户数量", "占手机用户比例", "占汽车用户比例" };
                        data = GenerateTable13(quantity, headers);
                        break;
                    case 14:
                        headers = new[] { "地区", "手机品牌TOP3", "汽车品牌TOP3", "水杯品牌TOP3", "电影TOP3" };
                        data = GenerateTable14(quantity, headers);
                        break;
                    case 15:
                        headers = new[] { "年龄区间", "首选手机品牌", "首选汽车品牌", "首选水杯品牌", "最爱电影类型" };
                        data = GenerateTable15(quantity, headers);
                        break;
                    default:
                        throw new Exception($"未知的表格ID：{tableId}");
                }

                // The dimensions are read back from the array, quantity + 1 rows by headers.Length
                // columns, and checked again before writing.
                int rows = data.GetLength(0);
                int cols = data.GetLength(1);

                ValidateOutputSize(rows, cols);
                // Throws if the block would run past the sheet's last row or column, before any
                // cell is written.
                EnsureOutputFits(worksheet, startRow, startCol, rows, cols);
                outputRange = CreateOutputRange(worksheet, startRow, startCol, rows, cols);
                // The text format is set before the values are assigned, so Excel stores them as
                // text instead of converting them on entry.
                outputRange.NumberFormat = "@";
                // 随机表格可能包含带前导零的数值编码，写入时必须保持文本格式。
                outputRange.Value2 = data;
                outputRange.Select();

                // Styling runs only when the block has more than one row and more than one column;
                // with quantity at least 1 and every template at least five columns wide, it
                // always runs on this path.
                if (rows > 1 && cols > 1)
                {
                    IniTable.SetCurrentTableBeautify("11");
                    OneClickBeautification.RunIniOneStepBeautiful();
                }
            }
            finally
            {
                // Restores screen updating and calculation even when generation or writing throws.
                if (appStateCaptured)
                {
                    RestoreExcelState(app, originalScreenUpdating, originalCalculation);
                }

                // Only the output range is released here, after its values have been written.
                if (outputRange != null)
                {
                    ReleaseComObjectSafely(outputRange);
                }
            }
        }

        /// <summary>
        /// 根据选中的列生成随机表格数据。
        /// </summary>
        /// <param name="gender">性别筛选: 0=不限, 1=男, 2=女</param>
        public static void GenerateTableByColumns(IList<string> columns, int quantity, int gender = 0)
        {
            // An empty selection is refused before initialization or any Excel access.
            if (columns == null || columns.Count == 0)
            {
                throw new Exception("请至少选择一列");
            }

            EnsureInitialized();
            ValidateQuantity(quantity);
            // Exceeding the column threshold is only logged; generation continues.
            if (columns.Count > MaxRandomTableColumns)
            {
                LogHelper.Info($"随机表格将生成 {columns.Count:N0} 列，超过提示阈值 {MaxRandomTableColumns:N0}，将继续生成。");
            }
            ValidateOutputSize(quantity + 1, columns.Count);

            var app = ExcelHandler.Instance.xlApp;
            if (app == null)
            {
                throw new Exception("Excel 应用程序未初始化。");
            }

            Range? activeCell = null;
            Worksheet? worksheet = null;
            Range? outputRange = null;
            bool originalScreenUpdating = true;
            XlCalculation originalCalculation = XlCalculation.xlCalculationAutomatic;
            bool appStateCaptured = false;

            try
            {
                activeCell = app.ActiveCell;
                if (activeCell == null)
                {
                    throw new Exception("请先选择一个写入起始单元格。");
                }

                originalScreenUpdating = app.ScreenUpdating;
                originalCalculation = app.Calculation;
                appStateCaptured = true;
                app.ScreenUpdating = false;
                app.Calculation = XlCalculation.xlCalculationManual;

                worksheet = activeCell.Worksheet;
                if (worksheet == null)
                {
                    throw new Exception("无法识别当前工作表。");
                }

                int startRow = activeCell.Row;
                int startCol = activeCell.Column;

                // Column labels are resolved one by one here, so a label GetColumnType does not
                // know yields an empty column instead of an error, and a single selected column
                // skips the styling step below.
                var data = GenerateTableByColumnsData(columns, quantity, gender);
                int rows = data.GetLength(0);
                int cols = data.GetLength(1);

                ValidateOutputSize(rows, cols);
                EnsureOutputFits(worksheet, startRow, startCol, rows, cols);
                outputRange = CreateOutputRange(worksheet, startRow, startCol, rows, cols);
                outputRange.NumberFormat = "@";
                // 随机表格可能包含带前导零的数值编码，写入时必须保持文本格式。
                outputRange.Value2 = data;
                outputRange.Select();

                if (rows > 1 && cols > 1)
                {
                    IniTable.SetCurrentTableBeautify("11");
                    OneClickBeautification.RunIniOneStepBeautiful();
                }
            }
            finally
            {
                if (appStateCaptured)
                {
                    RestoreExcelState(app, originalScreenUpdating, originalCalculation);
                }

                if (outputRange != null)
                {
                    ReleaseComObjectSafely(outputRange);
                }
            }
        }

        /// <summary>
        /// Returns, without writing, the range a template of this size would occupy at the active
        /// cell: quantity + 1 rows, header included, by the template's column count. The caller
        /// receives the live COM range and is responsible for releasing it.
        /// </summary>
        public static Range GetTemplateOutputRange(int tableId, int quantity)
        {
            ValidateQuantity(quantity);
            int cols = GetTemplateColumnCount(tableId);
            ValidateOutputSize(quantity + 1, cols);
            return GetOutputRange(quantity + 1, cols);
        }

        /// <summary>
        /// Runs the same empty-selection and size checks as GenerateTableByColumns, so both report
        /// identical errors, then returns the range for quantity + 1 rows by the selected column
        /// count.
        /// </summary>
        public static Range GetColumnsOutputRange(IList<string> columns, int quantity)
        {
            if (columns == null || columns.Count == 0)
            {
                throw new Exception("请至少选择一列");
            }

            ValidateQuantity(quantity);
            if (columns.Count > MaxRandomTableColumns)
            {
                LogHelper.Info($"随机表格将生成 {columns.Count:N0} 列，超过提示阈值 {MaxRandomTableColumns:N0}，将继续生成。");
            }
            ValidateOutputSize(quantity + 1, columns.Count);
            return GetOutputRange(quantity + 1, columns.Count);
        }

        /// <summary>
        /// Builds the range at the active cell after checking that it fits the sheet. The succeeded
        /// flag transfers ownership: on success the range is returned unreleased, and if anything
        /// throws after creation the finally block releases it.
        /// </summary>
        private static Range GetOutputRange(int rows, int cols)
        {
            ValidateOutputSize(rows, cols);

            Range? activeCell = null;
            Range? outputRange = null;
            bool succeeded = false;

            try
            {
                // The as-cast gives null when the active sheet is not a Worksheet, which is
                // reported the same way as a missing active cell.
                Worksheet? worksheet = ExcelHandler.Instance.xlApp.ActiveSheet as Worksheet;
                activeCell = ExcelHandler.Instance.xlApp.ActiveCell;
                if (worksheet == null || activeCell == null)
                {
                    throw new Exception("请先选择一个写入起始单元格。");
                }

                EnsureOutputFits(worksheet, activeCell.Row, activeCell.Column, rows, cols);
                outputRange = CreateOutputRange(worksheet, activeCell.Row, activeCell.Column, rows, cols);
                succeeded = true;
                return outputRange;
            }
            finally
            {
                if (!succeeded && outputRange != null)
                {
                    ReleaseComObjectSafely(outputRange);
                }
            }
        }

        private static void ValidateQuantity(int quantity)
        {
            // Zero or negative row counts throw; counts above MaxRandomTableRows are only logged.
            if (quantity <= 0)
            {
                throw new Exception("生成行数必须大于0");
            }

            if (quantity > MaxRandomTableRows)
            {
                LogHelper.Info($"随机表格将生成 {quantity:N0} 行，超过提示阈值 {MaxRandomTableRows:N0}，将继续生成。");
            }
        }

        private static void ValidateOutputSize(int rows, int cols)
        {
            if (rows <= 0 || cols <= 0)
            {
                throw new Exception("生成区域无效");
            }

            // rows includes the header, so rows - 1 is compared with the data-row threshold: 5001
            // rows means 5000 data rows and does not log.
            if (rows - 1 > MaxRandomTableRows || cols > MaxRandomTableColumns)
            {
                LogHelper.Info($"随机表格生成范围较大（{rows:N0} 行、{cols:N0} 列），将继续生成。");
            }

            // The product is computed in 64-bit arithmetic, e.g. 5001 rows by 50 columns gives
            // 250050 cells, which passes the 200000 threshold and is logged.
            long cellCount = checked((long)rows * cols);
            if (cellCount > MaxRandomTableCells)
            {
                LogHelper.Info($"随机表格将生成 {cellCount:N0} 个单元格，超过提示阈值 {MaxRandomTableCells:N0}，将继续生成。");
            }
        }

        /// <summary>
        /// Compares the last row and column the block would touch with the sheet's reported counts.
        /// Example: starting at row 1048570 with 10 rows ends at row 1048579, beyond a sheet
        /// reporting 1048576 rows, so it throws. A count that cannot be read comes back as 0, which
        /// makes every placement fail.
        /// </summary>
        private static void EnsureOutputFits(Worksheet worksheet, int startRow, int startCol, int rows, int cols)
        {
            Range? rowsRange = null;
            Range? colsRange = null;

            rowsRange = worksheet.Rows;
            colsRange = worksheet.Columns;

            long maxRowCount = GetWorksheetDimensionCount(rowsRange, "行");
            long maxColCount = GetWorksheetDimensionCount(colsRange, "列");

            // The sums are done in long, so a start near int.MaxValue cannot wrap before the
            // comparison.
            long endRow = (long)startRow + rows - 1;
            long endCol = (long)startCol + cols - 1;

            if (endRow > maxRowCount || endCol > maxColCount)
            {
                throw new Exception("生成结果会超出工作表边界，请选择更靠左上方的起始单元格");
            }
        }

        /// <summary>
        /// Reads a dimension count through ExcelWorksheetDimension.GetCount and, if that throws,
        /// through Range.Count converted to long. A null range or a second failure returns 0, so
        /// EnsureOutputFits treats the sheet as having no room.
        /// </summary>
        private static long GetWorksheetDimensionCount(Range? dimensionRange, string dimensionName)
        {
            if (dimensionRange == null)
            {
                return 0;
            }

            try
            {
                return ExcelWorksheetDimension.GetCount(dimensionRange, dimensionName);
            }
            catch (Exception ex)
            {
                LogHelper.Info($"随机表格统计工作表{dimensionName}数 CountLarge失败，尝试WPS兼容Count: {ex.Message}");
            }

            try
            {
                return Convert.ToInt64(dimensionRange.Count);
            }
            catch (Exception ex)
            {
                LogHelper.Error($"随机表格统计工作表{dimensionName}数失败，按不可写区域处理: {ex.Message}", ex);
                return 0;
            }
        }

        /// <summary>
        /// Builds an A1-style address from the two corners, e.g. start row 3, column 2, with 4 rows
        /// and 3 columns gives B3:D6, and asks the worksheet for that range.
        /// </summary>
        private static Range CreateOutputRange(Worksheet worksheet, int startRow, int startCol, int rows, int cols)
        {
            string address = BuildCellAddress(startRow, startCol) + ":" +
                             BuildCellAddress(startRow + rows - 1, startCol + cols - 1);
            return worksheet.Range[address];
        }

        private static string BuildCellAddress(int row, int column)
        {
            return BuildColumnAddress(column) + row.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Converts a 1-based column number to letters in bijective base 26, where there is no zero
        /// digit; zero or negative input returns an empty string.
        /// </summary>
        private static string BuildColumnAddress(int column)
        {
            string address = string.Empty;
            for (; column > 0; column /= 26)
            {
                // Decrementing before each digit makes 26 map to Z. Example 28: 27 % 26 = 1 gives
                // B and 27 / 26 = 1; then 0 gives A, so the result is AB.
                column--;
                address = (char)('A' + (column % 26)) + address;
            }

            return address;
        }

        /// <summary>
        /// Restore failures are logged instead of thrown, so they cannot replace an exception
        /// already propagating through the caller's finally block.
        /// </summary>
        private static void RestoreExcelState(Application app, bool screenUpdating, XlCalculation calculation)
        {
            if (app == null)
            {
                return;
            }

            try
            {
                app.ScreenUpdating = screenUpdating;
                app.Calculation = calculation;
            }
            catch (Exception ex)
            {
                LogHelper.Error($"随机表格生成恢复 Excel 状态失败: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// These counts must match the header arrays in GenerateTable; they size the output check
        /// before any data is built, and an unknown id throws here.
        /// </summary>
        private static int GetTemplateColumnCount(int tableId)
        {
            return tableId switch
            {
                0 => 6,  // 姓名、身份证号、手机号、性别、年龄、地区
                1 => 7,  // 姓名、手机品牌、汽车品牌、水杯品牌、年龄、性别、地区
                2 => 5,  // 地区、手机品牌、汽车品牌、水杯品牌、平均年龄
                3 => 6,  // 用户ID、手机品牌、汽车品牌、手机价格区间、汽车价格区间、消费等级
                4 => 5,  // 用户ID、手机品牌、汽车品牌、水杯品牌、品牌集中度评分
                5 => 5,  // 姓名、最喜爱电影类型、手机品牌、汽车品牌、豆瓣TOP250观看数量
                6 => 5,  // 电影名称、电影评分、观众常用手机品牌、观众常用汽车品牌、观众平均年龄
                7 => 5,  // 姓名、手机号、手机品牌、运营商、汽车品牌
                8 => 6,  // 姓名、身份证号、年龄、地区、手机品牌、汽车品牌
                9 => 6,  // 用户ID、购买时间、产品类型、品牌、价格区间、用户年龄
                10 => 6, // 用户ID、上一手机品牌、当前手机品牌、上一汽车品牌、当前汽车品牌、切换时间
                11 => 11, // 用户ID、姓名、年龄、性别、地区、手机号、手机品牌、汽车品牌、水杯品牌、最喜爱电影、电影评分
                12 => 5, // 手机品牌、汽车品牌、用户重合度、平均年龄、热门电影类型
                13 => 5, // 手机品牌、汽车品牌、用户数量、占手机用户比例、占汽车用户比例
                14 => 5, // 地区、手机品牌TOP3、汽车品牌TOP3、水杯品牌TOP3、电影TOP3
                15 => 5, // 年龄区间、首选手机品牌、首选汽车品牌、首选水杯品牌、最爱电影类型
                _ => throw new Exception($"未知的表格ID：{tableId}")
            };
        }

        #region 按列生成随机表格

        /// <summary>
        /// Column-type codes for the column mode; 0 is left for labels GetColumnType does not
        /// recognise, which reach the default branch and produce empty cells.
        /// </summary>
        private const byte ColName = 1;
        private const byte ColIdCard = 2;
        private const byte ColPhone = 3;
        private const byte ColGender = 4;
        private const byte ColPhoneBrand = 5;
        private const byte ColCarBrand = 6;
        private const byte ColCupBrand = 7;
        private const byte ColMovieName = 8;
        private const byte ColRegion = 9;
        private const byte ColSales = 10;
        private const byte ColAge = 11;
        private const byte ColUserId = 12;
        private const byte ColConsumption = 13;
        private const byte ColPriceRange = 14;
        private const byte ColMovieRating = 15;

        /// <summary>
        /// Labels are matched by exact ordinal string equality; two spellings map to the ID-card
        /// column.
        /// </summary>
        private static byte GetColumnType(string col)
        {
            if (col == "姓名") return ColName;
            if (col == "身份证" || col == "身份证号") return ColIdCard;
            if (col == "手机号") return ColPhone;
            if (col == "性别") return ColGender;
            if (col == "手机品牌") return ColPhoneBrand;
            if (col == "汽车品牌") return ColCarBrand;
            if (col == "水杯品牌") return ColCupBrand;
            if (col == "电影名称") return ColMovieName;
            if (col == "地区") return ColRegion;
            if (col == "销售额") return ColSales;
            if (col == "年龄") return ColAge;
            if (col == "用户ID") return ColUserId;
            if (col == "消费等级") return ColConsumption;
            if (col == "价格区间") return ColPriceRange;
            if (col == "电影评分") return ColMovieRating;
            return 0;
        }

        /// <summary>
        /// Builds the column-mode array: row 0 holds the labels exactly as given and rows 1 to
        /// quantity hold values, with each label resolved once before the row loop.
        /// </summary>
        private static object[,] GenerateTableByColumnsData(IList<string> columns, int quantity, int gender = 0)
        {
            int colCount = columns.Count;
            var data = new object[quantity + 1, colCount];

            // 写入表头
            for (int col = 0; col < colCount; col++)
            {
                data[0, col] = columns[col];
            }

            // 预解析列类型
            var colTypes = new byte[colCount];
            for (int col = 0; col < colCount; col++)
            {
                colTypes[col] = GetColumnType(columns[col]);
            }

            // 判断是否需要人物数据
            bool needsPerson = false;
            // Person records are generated only when a name, ID-card, phone or gender column is
            // present; an age column alone draws a plain random age instead.
            for (int col = 0; col < colCount; col++)
            {
                if (colTypes[col] == ColName || colTypes[col] == ColIdCard || colTypes[col] == ColPhone || colTypes[col] == ColGender)
                {
                    needsPerson = true;
                    break;
                }
            }

            List<RandomGenerator.PersonInfo>? persons = null;
            if (needsPerson)
            {
                // The gender filter is passed only when non-zero, so 0 calls the overload without
                // a filter.
                persons = gender == 0 ? _personGenerator.GenerateRandomData(quantity, true, true, true, true)
                    : _personGenerator.GenerateRandomData(quantity, true, true, true, true, gender);
            }

            for (int row = 0; row < quantity; row++)
            {
                var person = persons != null ? persons[row] : null;

                for (int col = 0; col < colCount; col++)
                {
                    switch (colTypes[col])
                    {
                        case ColName:
                            data[row + 1, col] = person?.Name ?? "";
                            break;
                        case ColIdCard:
                            data[row + 1, col] = person?.IDCard ?? "";
                            break;
                        case ColPhone:
                            data[row + 1, col] = person?.PhoneNumber ?? "";
                            break;
                        case ColGender:
                            data[row + 1, col] = person != null ? FormatGender(person.Gender) : (random.Next(2) == 0 ? "男" : "女");
                            break;
                        case ColPhoneBrand:
                            data[row + 1, col] = PickWeighted<string>(_phoneBrandPicker!);
                            break;
                        case ColCarBrand:
                            data[row + 1, col] = PickWeighted<string>(_carBrandPicker!);
                            break;
                        case ColCupBrand:
                            data[row + 1, col] = PickWeighted<string>(_cupBrandPicker!);
                            break;
                        case ColMovieName:
                            data[row + 1, col] = PickWeighted<string>(_movieNamePicker!);
                            break;
                        case ColRegion:
                            data[row + 1, col] = PickWeighted<string>(_regionPicker!);
                            break;
                        case ColSales:
                            // Sales are integers from 1000 to 99999, since the upper bound is
                            // exclusive.
                            data[row + 1, col] = random.Next(1000, 100000);
                            break;
                        case ColAge:
                            // With person records present, the person's age is used; otherwise
                            // Next(18, 66) gives 18 to 65 inclusive.
                            data[row + 1, col] = person?.Age ?? random.Next(18, 66);
                            break;
                        case ColUserId:
                            // IDs follow the row index, so the first data row is U10000 and the
                            // 5000th is U14999, unique within one table.
                            data[row + 1, col] = $"U{(10000 + row)}";
                            break;
                        case ColConsumption:
                            data[row + 1, col] = PickWeighted<string>(_consumptionLevelPicker!);
                            break;
                        case ColPriceRange:
                            data[row + 1, col] = PickWeighted<string>(_priceRangePicker!);
                            break;
                        case ColMovieRating:
                            // Ratings span 7.0 to 9.5 after rounding to one decimal, e.g. 0.6 ×
                            // 2.5 + 7.0 = 8.5.
                            data[row + 1, col] = Math.Round(random.NextDouble() * 2.5 + 7.0, 1);
                            break;
                        default:
                            data[row + 1, col] = "";
                            break;
                    }
                }
            }

            return data;
        }

        /// <summary>
        /// Maps the generator's gender values case-insensitively, so MALE and male give the same
        /// label; any other value passes through unchanged and null becomes an empty string.
        /// </summary>
        private static string FormatGender(string gender)
        {
            if (string.Equals(gender, "male", StringComparison.OrdinalIgnoreCase)) return "男";
            if (string.Equals(gender, "female", StringComparison.OrdinalIgnoreCase)) return "女";
            return gender ?? string.Empty;
        }

        #endregion

        #region 各表格类型随机数据生成方法

        /// <summary>
        /// Template 0 takes name, ID number, phone, gender and age from the same person record,
        /// with only the region drawn separately.
        /// </summary>
        private static object[,] GenerateTable0(int quantity, string[] headers)
        {
            var persons = _personGenerator.GenerateRandomData(quantity, true, true, true, true);
            var data = new object[quantity + 1, headers.Length];

            for (int col = 0; col < headers.Length; col++)
            {
                data[0, col] = headers[col];
            }

            for (int row = 0; row < quantity; row++)
            {
                var person = persons[row];
                data[row + 1, 0] = person.Name;
                data[row + 1, 1] = person.IDCard;
                data[row + 1, 2] = person.PhoneNumber;
                data[row + 1, 3] = FormatGender(person.Gender);
                data[row + 1, 4] = person.Age;
                data[row + 1, 5] = PickWeighted<string>(_regionPicker!);
            }

            return data;
        }

        /// <summary>
        /// Template 1 takes name and gender from the person record but draws age separately, from
        /// 18 to 64.
        /// </summary>
        private static object[,] GenerateTable1(int quantity, string[] headers)
        {
            var persons = _personGenerator.GenerateRandomData(quantity, false, true, true, false);
            var data = new object[quantity + 1, headers.Length];

            for (int col = 0; col < headers.Length; col++)
            {
                data[0, col] = headers[col];
            }

            for (int row = 0; row < quantity; row++)
            {
                var person = persons[row];
                data[row + 1, 0] = person.Name;
                data[row + 1, 1] = PickWeighted<string>(_phoneBrandPicker!);
                data[row + 1, 2] = PickWeighted<string>(_carBrandPicker!);
                data[row + 1, 3] = PickWeighted<string>(_cupBrandPicker!);
                data[row + 1, 4] = random.Next(18, 65);
                data[row + 1, 5] = FormatGender(person.Gender);
                data[row + 1, 6] = PickWeighted<string>(_regionPicker!);
            }

            return data;
        }

        /// <summary>
        /// Rows are independent draws, so a region can repeat across rows; the average-age column
        /// is a single draw from 25 to 49.
        /// </summary>
        private static object[,] GenerateTable2(int quantity, string[] headers)
        {
            var data = new object[quantity + 1, headers.Length];

            for (int col = 0; col < headers.Length; col++)
            {
                data[0, col] = headers[col];
            }

            for (int row = 0; row < quantity; row++)
            {
                var region = PickWeighted<string>(_regionPicker!);
                data[row + 1, 0] = region;
                data[row + 1, 1] = PickWeighted<string>(_phoneBrandPicker!);
                data[row + 1, 2] = PickWeighted<string>(_carBrandPicker!);
                data[row + 1, 3] = PickWeighted<string>(_cupBrandPicker!);
                data[row + 1, 4] = random.Next(25, 50);
            }

            return data;
        }

        /// <summary>
        /// The two price-range columns draw independently from the same picker, so they need not
        /// relate to each other.
        /// </summary>
        private static object[,] GenerateTable3(int quantity, string[] headers)
        {
            var data = new object[quantity + 1, headers.Length];

            for (int col = 0; col < headers.Length; col++)
            {
                data[0, col] = headers[col];
            }

            for (int row = 0; row < quantity; row++)
            {
                data[row + 1, 0] = $"U{10000 + row}";
                data[row + 1, 1] = PickWeighted<string>(_phoneBrandPicker!);
                data[row + 1, 2] = PickWeighted<string>(_carBrandPicker!);
                data[row + 1, 3] = PickWeighted<string>(_priceRangePicker!);
                data[row + 1, 4] = PickWeighted<string>(_priceRangePicker!);
                data[row + 1, 5] = PickWeighted<string>(_consumptionLevelPicker!);
            }

            return data;
        }

        /// <summary>
        /// The concentration score is NextDouble() × 5 + 1 rounded to two decimals, giving 1.00 to
        /// 6.00.
        /// </summary>
        private static object[,] GenerateTable4(int quantity, string[] headers)
        {
            var data = new object[quantity + 1, headers.Length];

            for (int col = 0; col < headers.Length; col++)
            {
                data[0, col] = headers[col];
            }

            for (int row = 0; row < quantity; row++)
            {
                data[row + 1, 0] = $"U{10000 + row}";
                data[row + 1, 1] = PickWeighted<string>(_phoneBrandPicker!);
                data[row + 1, 2] = PickWeighted<string>(_carBrandPicker!);
                data[row + 1, 3] = PickWeighted<string>(_cupBrandPicker!);
                data[row + 1, 4] = Math.Round(random.NextDouble() * 5 + 1, 2);
            }

            return data;
        }

        /// <summary>
        /// The watched-count column is 0 to 249 inclusive.
        /// </summary>
        private static object[,] GenerateTable5(int quantity, string[] headers)
        {
            var persons = _personGenerator.GenerateRandomData(quantity, false, true, false, false);
            var data = new object[quantity + 1, headers.Length];

            for (int col = 0; col < headers.Length; col++)
            {
                data[0, col] = headers[col];
            }

            for (int row = 0; row < quantity; row++)
            {
                data[row + 1, 0] = persons[row].Name;
                data[row + 1, 1] = PickWeighted<string>(_movieTypePicker!);
                data[row + 1, 2] = PickWeighted<string>(_phoneBrandPicker!);
                data[row + 1, 3] = PickWeighted<string>(_carBrandPicker!);
                data[row + 1, 4] = random.Next(0, 250);
            }

            return data;
        }

        /// <summary>
        /// Movie names come from the loaded picker once available, otherwise every row shows the
        /// placeholder; ratings span 7.0 to 9.0.
        /// </summary>
        private static object[,] GenerateTable6(int quantity, string[] headers)
        {
            var data = new object[quantity + 1, headers.Length];

            for (int col = 0; col < headers.Length; col++)
            {
                data[0, col] = headers[col];
            }

            for (int row = 0; row < quantity; row++)
            {
                data[row + 1, 0] = PickWeighted<string>(_movieNamePicker!);
                data[row + 1, 1] = Math.Round(random.NextDouble() * 2 + 7.0, 1);
                data[row + 1, 2] = PickWeighted<string>(_phoneBrandPicker!);
                data[row + 1, 3] = PickWeighted<string>(_carBrandPicker!);
                data[row + 1, 4] = random.Next(20, 50);
            }

            return data;
        }

        /// <summary>
        /// The operator is drawn independently of the person's phone number.
        /// </summary>
        private static object[,] GenerateTable7(int quantity, string[] headers)
        {
            var persons = _personGenerator.GenerateRandomData(quantity, false, true, false, true);
            var data = new object[quantity + 1, headers.Length];

            for (int col = 0; col < headers.Length; col++)
            {
                data[0, col] = headers[col];
            }

            for (int row = 0; row < quantity; row++)
            {
                var person = persons[row];
                data[row + 1, 0] = person.Name;
                data[row + 1, 1] = person.PhoneNumber;
                data[row + 1, 2] = PickWeighted<string>(_phoneBrandPicker!);
                data[row + 1, 3] = PickWeighted<string>(_operatorPicker!);
                data[row + 1, 4] = PickWeighted<string>(_carBrandPicker!);
            }

            return data;
        }

        /// <summary>
        /// Template 8 takes age from the person record, unlike templates 1 and 11, which draw it
        /// separately.
        /// </summary>
        private static object[,] GenerateTable8(int quantity, string[] headers)
        {
            var persons = _personGenerator.GenerateRandomData(quantity, true, true, true, false);
            var data = new object[quantity + 1, headers.Length];

            for (int col = 0; col < headers.Length; col++)
            {
                data[0, col] = headers[col];
            }

            for (int row = 0; row < quantity; row++)
            {
                var person = persons[row];
                data[row + 1, 0] = person.Name;
                data[row + 1, 1] = person.IDCard;
                data[row + 1, 2] = person.Age;
                data[row + 1, 3] = PickWeighted<string>(_regionPicker!);
                data[row + 1, 4] = PickWeighted<string>(_phoneBrandPicker!);
                data[row + 1, 5] = PickWeighted<string>(_carBrandPicker!);
            }

            return data;
        }

        private static object[,] GenerateTable9(int quantity, string[] headers)
        {
            var data = new object[quantity + 1, headers.Length];

            for (int col = 0; col < headers.Length; col++)
            {
                data[0, col] = headers[col];
            }

            // Purchase dates fall within the 365 days starting twelve months before now, formatted
            // yyyy-MM-dd as text.
            var startDate = DateTime.Now.AddMonths(-12);

            for (int row = 0; row < quantity; row++)
            {
                // IDs here are random in U10000 to U10999, so several rows can share one user.
                data[row + 1, 0] = $"U{10000 + random.Next(1000)}";
                data[row + 1, 1] = startDate.AddDays(random.Next(365)).ToString("yyyy-MM-dd");

                // One product-type draw selects both the label and the brand pool, keeping brand
                // consistent with type; the price range ignores the type.
                int productType = random.Next(0, 3);
                data[row + 1, 2] = productType == 0 ? "手机" : productType == 1 ? "汽车" : "水杯";
                data[row + 1, 3] = productType == 0 ? PickWeighted<string>(_phoneBrandPicker!) : productType == 1 ? PickWeighted<string>(_carBrandPicker!) : PickWeighted<string>(_cupBrandPicker!);
                data[row + 1, 4] = PickWeighted<string>(_priceRangePicker!);
                data[row + 1, 5] = random.Next(18, 65);
            }

            return data;
        }

        private static object[,] GenerateTable10(int quantity, string[] headers)
        {
            var data = new object[quantity + 1, headers.Length];

            for (int col = 0; col < headers.Length; col++)
            {
                data[0, col] = headers[col];
            }

            // Switch dates fall within the 180 days starting six months ago; previous and current
            // brands are independent draws and may be identical.
            var baseDate = DateTime.Now.AddMonths(-6);

            for (int row = 0; row < quantity; row++)
            {
                data[row + 1, 0] = $"U{10000 + row}";
                data[row + 1, 1] = PickWeighted<string>(_phoneBrandPicker!);
                data[row + 1, 2] = PickWeighted<string>(_phoneBrandPicker!);
                data[row + 1, 3] = PickWeighted<string>(_carBrandPicker!);
                data[row + 1, 4] = PickWeighted<string>(_carBrandPicker!);
                data[row + 1, 5] = baseDate.AddDays(random.Next(180)).ToString("yyyy-MM-dd");
            }

            return data;
        }

        private static object[,] GenerateTable11(int quantity, string[] headers)
        {
            var persons = _personGenerator.GenerateRandomData(quantity, false, true, true, true);
            var data = new object[quantity + 1, headers.Length];

            for (int col = 0; col < headers.Length; col++)
            {
                data[0, col] = headers[col];
            }

            for (int row = 0; row < quantity; row++)
            {
                var person = persons[row];
                // Age is drawn per row from 18 to 64 instead of being taken from the person
                // record.
                int age = random.Next(18, 65);
                data[row + 1, 0] = $"U{10000 + row}";
                data[row + 1, 1] = person.Name;
                data[row + 1, 2] = age;
                data[row + 1, 3] = FormatGender(person.Gender);
                data[row + 1, 4] = PickWeighted<string>(_regionPicker!);
                data[row + 1, 5] = person.PhoneNumber;
                data[row + 1, 6] = PickWeighted<string>(_phoneBrandPicker!);
                data[row + 1, 7] = PickWeighted<string>(_carBrandPicker!);
                data[row + 1, 8] = PickWeighted<string>(_cupBrandPicker!);
                data[row + 1, 9] = PickWeighted<string>(_movieNamePicker!);
                data[row + 1, 10] = Math.Round(random.NextDouble() * 2 + 7.0, 1);
            }

            return data;
        }

        private static object[,] GenerateTable12(int quantity, string[] headers)
        {
            var data = new object[quantity + 1, headers.Length];

            for (int col = 0; col < headers.Length; col++)
            {
                data[0, col] = headers[col];
            }

            for (int row = 0; row < quantity; row++)
            {
                data[row + 1, 0] = PickWeighted<string>(_phoneBrandPicker!);
                data[row + 1, 1] = PickWeighted<string>(_carBrandPicker!);
                // The rounded double is turned into text with the current culture, so the decimal
                // separator follows system settings, e.g. 35.7% for a value from 10.0 to 60.0.
                data[row + 1, 2] = Math.Round(random.NextDouble() * 50 + 10, 1) + "%";
                data[row + 1, 3] = random.Next(25, 50);
                data[row + 1, 4] = PickWeighted<string>(_movieTypePicker!);
            }

            return data;
        }

        private static object[,] GenerateTable13(int quantity, string[] headers)
        {
            var data = new object[quantity + 1, headers.Length];

            for (int col = 0; col < headers.Length; col++)
            {
                data[0, col] = headers[col];
            }

            for (int row = 0; row < quantity; row++)
            {
                data[row + 1, 0] = PickWeighted<string>(_phoneBrandPicker!);
                data[row + 1, 1] = PickWeighted<string>(_carBrandPicker!);
                // The user count is 100 to 9999; the two share percentages are separate 5.00 to
                // 35.00 draws and are not derived from the count.
                data[row + 1, 2] = random.Next(100, 10000);
                data[row + 1, 3] = Math.Round(random.NextDouble() * 30 + 5, 2) + "%";
                data[row + 1, 4] = Math.Round(random.NextDouble() * 30 + 5, 2) + "%";
            }

            return data;
        }

        private static object[,] GenerateTable14(int quantity, string[] headers)
        {
            var data = new object[quantity + 1, headers.Length];

            for (int col = 0; col < headers.Length; col++)
            {
                data[0, col] = headers[col];
            }

            for (int row = 0; row < quantity; row++)
            {
                data[row + 1, 0] = PickWeighted<string>(_regionPicker!);
                // Each TOP3 cell joins up to three distinct values with a slash; PickDistinct may
                // return fewer when the pool is small or repeated draws keep hitting values
                // already taken.
                data[row + 1, 1] = string.Join("/", PickWeightedDistinct<string>(_phoneBrandPicker!, 3));
                data[row + 1, 2] = string.Join("/", PickWeightedDistinct<string>(_carBrandPicker!, 3));
                data[row + 1, 3] = string.Join("/", PickWeightedDistinct<string>(_cupBrandPicker!, 3));
                data[row + 1, 4] = string.Join("/", PickWeightedDistinct<string>(_movieTypePicker!, 3));
            }

            return data;
        }

        private static object[,] GenerateTable15(int quantity, string[] headers)
        {
            var ageRanges = new[] { "18-25", "26-35", "36-45", "46-55", "56-65" };
            var data = new object[quantity + 1, headers.Length];

            for (int col = 0; col < headers.Length; col++)
            {
                data[0, col] = headers[col];
            }

            for (int row = 0; row < quantity; row++)
            {
                // The age bucket is uniform over the five labels, unlike the weighted columns.
                data[row + 1, 0] = ageRanges[random.Next(ageRanges.Length)];
                data[row + 1, 1] = PickWeighted<string>(_phoneBrandPicker!);
                data[row + 1, 2] = PickWeighted<string>(_carBrandPicker!);
                data[row + 1, 3] = PickWeighted<string>(_cupBrandPicker!);
                data[row + 1, 4] = PickWeighted<string>(_movieTypePicker!);
            }

            return data;
        }

        #endregion

        /// <summary>
        /// Releases the reference only for real COM objects and ignores any failure, so cleanup
        /// inside finally blocks cannot throw.
        /// </summary>
        private static void ReleaseComObjectSafely(object comObject)
        {
            if (comObject == null) return;
            try
            {
                if (System.Runtime.InteropServices.Marshal.IsComObject(comObject))
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(comObject);
                }
            }
            catch { }
        }

        /// <summary>
        /// 预计算权重累积分布的加权选择器
        /// 使用二分查找，每次选择 O(log n) 而非 O(n)
        /// </summary>
        private class CachedWeightedPicker<T>
        {
            /// <summary>
            /// Parallel arrays: _values[i] is chosen when the roll is above the previous cumulative
            /// weight and at most _cumulativeWeights[i]; _totalWeight equals the last cumulative
            /// entry.
            /// </summary>
            private readonly T[] _values;
            private readonly double[] _cumulativeWeights;
            private readonly double _totalWeight;

            /// <summary>
            /// Keeps only finite, positive weights, compacting them to the front and storing the
            /// running total. Example: weights 0.55, 0.25, 0.20 give cumulative 0.55, 0.80, 1.00.
            /// </summary>
            public CachedWeightedPicker(IReadOnlyList<WeightedItem<T>> items)
            {
                if (items == null || items.Count == 0)
                    throw new ArgumentException("权重列表不能为空", nameof(items));

                _values = new T[items.Count];
                _cumulativeWeights = new double[items.Count];
                double total = 0;
                int validCount = 0;

                for (int i = 0; i < items.Count; i++)
                {
                    if (!IsFiniteWeight(items[i].Weight)) continue;
                    if (items[i].Weight <= 0) continue;
                    _values[validCount] = items[i].Value;
                    total += items[i].Weight;
                    _cumulativeWeights[validCount] = total;
                    validCount++;
                }

                // If no weight survives, or the total overflows to infinity, the picker collapses
                // to the first item's value with weight 1, so Pick always returns that value.
                if (validCount == 0 || !IsFiniteWeight(total))
                {
                    _values = new[] { items[0].Value };
                    _cumulativeWeights = new[] { 1.0 };
                    _totalWeight = 1.0;
                    return;
                }

                // Trims both arrays to the surviving entries, so the binary search never reads
                // unfilled trailing slots.
                Array.Resize(ref _values, validCount);
                Array.Resize(ref _cumulativeWeights, validCount);
                _totalWeight = total;
            }

            private static bool IsFiniteWeight(double weight)
            {
                return !double.IsNaN(weight) && !double.IsInfinity(weight);
            }

            public T Pick(Random rng)
            {
                // A single entry is returned without drawing a random number.
                if (_values.Length == 1)
                    return _values[0];

                // The roll lies in the range from 0 up to but not including the total weight.
                double roll = rng.NextDouble() * _totalWeight;

                // 二分查找累积分布
                int lo = 0, hi = _cumulativeWeights.Length - 1;
                // Finds the first index whose cumulative weight is at least the roll. With
                // cumulative 0.55, 0.80, 1.00 and roll 0.7: mid 1 gives 0.7 ≤ 0.80, so hi = 1; mid
                // 0 gives 0.7 > 0.55, so lo = 1, and the second value is returned.
                while (lo < hi)
                {
                    int mid = (lo + hi) >> 1;
                    if (roll <= _cumulativeWeights[mid])
                        hi = mid;
                    else
                        lo = mid + 1;
                }

                return _values[lo];
            }

            /// <summary>
            /// Draws with Pick until count different values are collected, capping count at the
            /// number of entries and the attempts at count × 50; for count 3 that is at most 150
            /// draws, after which a shorter list is returned, so low-weight values may be missed.
            /// </summary>
            public List<T> PickDistinct(Random rng, int count)
            {
                if (count <= 0 || _values.Length == 0)
                    return new List<T>();

                count = Math.Min(count, _values.Length);

                var result = new List<T>(count);
                var seen = new HashSet<T>();
                int attempts = 0;
                while (result.Count < count && attempts < count * 50)
                {
                    attempts++;
                    var value = Pick(rng);
                    if (seen.Add(value))
                        result.Add(value);
                }
                return result;
            }
        }
    }
}
