/*
 * Reads a bundled SQLite database's Machine table and shapes its rows into anonymous objects for
 * callers. Every query goes through SqliteHelper with one static path that is fixed when the class
 * is first used, so all methods read the same file. GetStatistics and GetCategories summarise the
 * whole table, SearchMachines filters and pages it, and GetMachineDetail fetches one row by ID.
 * DatabaseExists and TableExists let a caller check the file and table before querying. The query
 * methods turn any failure into a new Exception whose message has a Chinese prefix.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.IO;
using Miravik.Common;
using Miravik.SQLite;

namespace MelraTec
{
    /// <summary>
    /// 机械台班检索类 - 支持 Machine 表检索
    /// </summary>
    public class MachineSearch
    {
        /// <summary>
        /// Computed once during static initialisation and shared by every method. The path is built
        /// from the application's base directory, not the current working directory.
        /// </summary>
        private static readonly string DatabasePath = GetDatabasePath();

        /// <summary>
        /// 获取数据库路径
        /// </summary>
        private static string GetDatabasePath()
        {
            // Only builds the path and never touches the file, so a missing database shows up only
            // when a query runs or DatabaseExists is called.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "data", "HighwayDEMachine.db");
        }

        /// <summary>
        /// 获取统计信息
        /// </summary>
        public static object GetStatistics()
        {
            try
            {
                // 获取总记录数
                string countSql = "SELECT COUNT(*) FROM Machine";
                // The three scalar queries run one after another as separate statements; if any of
                // them throws, the catch below discards the counts already read.
                int totalCount = Convert.ToInt32(SqliteHelper.SelectScalarToSql(DatabasePath, countSql));

                // 获取分类数量
                string category1Sql = "SELECT COUNT(DISTINCT Category1) FROM Machine";
                // SQLite's COUNT(DISTINCT ...) skips NULLs, so rows without a Category1 add no
                // category. The same holds for Category2 below.
                int category1Count = Convert.ToInt32(SqliteHelper.SelectScalarToSql(DatabasePath, category1Sql));

                // 获取子分类数量
                string category2Sql = "SELECT COUNT(DISTINCT Category2) FROM Machine";
                int category2Count = Convert.ToInt32(SqliteHelper.SelectScalarToSql(DatabasePath, category2Sql));

                // CategoryCount carries the Category1 figure and SubCategoryCount the Category2
                // figure. The two are counted independently, so a Category2 value that appears
                // under two Category1 values is counted once.
                return new 
                {
                    TotalCount = totalCount,
                    CategoryCount = category1Count,
                    SubCategoryCount = category2Count
                };
            }
            catch (Exception ex)
            {
                // The new Exception keeps only the original message text; the original exception
                // is not attached as its inner exception.
                throw new Exception($"获取统计信息失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 获取分类信息
        /// </summary>
        public static List<object> GetCategories()
        {
            try
            {
                var categories = new List<object>();

                // SQL does the first grouping by the (Category1, Category2) pair, counting the
                // rows and taking the lowest SortNo of each pair. It orders the pairs by that
                // lowest SortNo, so the LINQ step below receives them in display order.
                string sql = @"
                    SELECT 
                        Category1,
                        Category2,
                        COUNT(*) as Count,
                        MIN(SortNo) as MinSortNo
                    FROM Machine 
                    GROUP BY Category1, Category2 
                    ORDER BY MinSortNo, Category1, Category2";

                var dataTable = SqliteHelper.SelectToSql(DatabasePath, sql);

                // LINQ regroups the pairs by Category1 alone, and GroupBy keeps the SQL order
                // inside each group. Example: pairs (A,x,3 rows,min 5), (A,y,2,1) and (B,z,4,2)
                // arrive as y, z, x. A becomes [y, x] with TotalCount 5 and MinSortNo 1, B becomes
                // [z] with 4 and 2, and A sorts first. A pair whose SortNo values are all NULL
                // yields a DBNull MinSortNo, which Convert.ToInt32 rejects, so the whole call
                // fails.
                var groupedData = dataTable.AsEnumerable()
                    .GroupBy(row => row.Field<string>("Category1"))
                    .Select(group => new
                    {
                        Category1 = group.Key,
                        Category2 = group.Select(row => row.Field<string>("Category2")).ToList(),
                        TotalCount = group.Sum(row => Convert.ToInt32(row["Count"])),
                        MinSortNo = group.Min(row => Convert.ToInt32(row["MinSortNo"]))
                    })
                    .OrderBy(x => x.MinSortNo)
                    .ToList();

                foreach (var item in groupedData)
                {
                    categories.Add(new
                    {
                        Category = item.Category1,  // 统一使用 Category
                        SubCategories = item.Category2,  // 统一使用 SubCategories
                        Count = item.TotalCount
                    });
                }
                // categories is already a List<object>, so this only copies it into a new list.
                return categories.Cast<object>().ToList();
            }
            catch (Exception ex)
            {
                throw new Exception($"获取分类信息失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 搜索机械台班
        /// </summary>
        public static object SearchMachines(string keyword = "", string category = "", string subCategory = "", int pageIndex = 0, int pageSize = 1000)
        {
            try
            {
                var parameters = new Dictionary<string, object>();
                var whereConditions = new List<string>();

                // 构建WHERE条件
                if (!string.IsNullOrWhiteSpace(keyword))
                {
                    // One @keyword value is referenced four times. The parentheses keep the OR
                    // group intact when the other conditions are ANDed onto it.
                    whereConditions.Add(@"(MachineName LIKE @keyword OR Specification LIKE @keyword OR Category1 LIKE @keyword OR Category2 LIKE @keyword)");
                    // The keyword gets % on both sides for a contains match. Any % or _ typed in
                    // the keyword keep their LIKE meaning, and SQLite's LIKE ignores case only for
                    // ASCII letters.
                    parameters.Add("@keyword", "%" + keyword + "%");
                }

                if (!string.IsNullOrWhiteSpace(category))
                {
                    whereConditions.Add("Category1 = @category");
                    parameters.Add("@category", category);
                }

                if (!string.IsNullOrWhiteSpace(subCategory))
                {
                    whereConditions.Add("Category2 = @subCategory");
                    parameters.Add("@subCategory", subCategory);
                }
                // Whitespace-only filters are treated as absent. Example: keyword "pump" plus
                // category "A" gives WHERE (...LIKE @keyword...) AND Category1 = @category. With
                // no filters the clause is empty and every row matches.
                string whereClause = whereConditions.Count > 0 ? "WHERE " + string.Join(" AND ", whereConditions) : "";

                // 获取总数
                string countSql = $"SELECT COUNT(*) FROM Machine {whereClause}";
                // Runs on the filtered set before any paging, so TotalCount is the number of
                // matches across all pages.
                int totalCount = Convert.ToInt32(SqliteHelper.SelectScalarToSql(DatabasePath, countSql, null, parameters));

                // 获取分页数据
                string dataSql = $@"
                    SELECT 
                        ID, SortNo, MachineName, Category1, Category2,
                        Specification, Depreciation, RepairFee, MaintenanceFee, 
                        InstallationFee, FixedFeeSubtotal, Labor, Gasoline, 
                        Diesel, HeavyOil, Coal, Electricity, Water, Firewood, 
                        VariableFeeSubtotal, BasePrice
                    FROM Machine 
                    {whereClause}
                    ORDER BY SortNo, MachineName
                    LIMIT @pageSize OFFSET @offset";

                // The paging entries go into the shared dictionary only after the count query has
                // run, so that query receives just the filter parameters.
                parameters.Add("@pageSize", pageSize);
                // pageIndex is zero-based: pageIndex 2 with pageSize 50 gives OFFSET 100, which
                // returns matches 101 to 150 in SortNo, MachineName order.
                parameters.Add("@offset", pageIndex * pageSize);

                var dataTable = SqliteHelper.SelectToSql(DatabasePath, dataSql, null, parameters);

                var items = new List<object>();
                foreach (DataRow row in dataTable.Rows)
                {
                    // Each row is converted in its own try block, so a row that fails conversion
                    // is logged and skipped instead of failing the page. Items can then be shorter
                    // than the page, while TotalCount still counts that row.
                    try
                    {
                        // NULL text columns become "" and NULL numeric columns become 0 or 0.0. ID
                        // has no NULL check, so a NULL ID makes Convert.ToInt32 throw and the row
                        // is skipped.
                        items.Add(new 
                        {
                            Id = Convert.ToInt32(row["ID"]),  // 统一使用 Id
                            SortNo = row["SortNo"] == DBNull.Value ? 0 : Convert.ToInt32(row["SortNo"]),
                            Name = row["MachineName"] == DBNull.Value ? "" : row["MachineName"].ToString(),  // 统一使用 Name
                            Category = row["Category1"] == DBNull.Value ? "" : row["Category1"].ToString(),  // 统一使用 Category
                            SubCategory = row["Category2"] == DBNull.Value ? "" : row["Category2"].ToString(),  // 统一使用 SubCategory
                            Specification = row["Specification"] == DBNull.Value ? "" : row["Specification"].ToString(),
                            Depreciation = row["Depreciation"] == DBNull.Value ? 0.0 : Convert.ToDouble(row["Depreciation"]),
                            RepairFee = row["RepairFee"] == DBNull.Value ? 0.0 : Convert.ToDouble(row["RepairFee"]),
                            MaintenanceFee = row["MaintenanceFee"] == DBNull.Value ? 0.0 : Convert.ToDouble(row["MaintenanceFee"]),
                            InstallationFee = row["InstallationFee"] == DBNull.Value ? 0.0 : Convert.ToDouble(row["InstallationFee"]),
                            FixedFeeSubtotal = row["FixedFeeSubtotal"] == DBNull.Value ? 0.0 : Convert.ToDouble(row["FixedFeeSubtotal"]),
                            Labor = row["Labor"] == DBNull.Value ? 0.0 : Convert.ToDouble(row["Labor"]),
                            Gasoline = row["Gasoline"] == DBNull.Value ? 0.0 : Convert.ToDouble(row["Gasoline"]),
                            Diesel = row["Diesel"] == DBNull.Value ? 0.0 : Convert.ToDouble(row["Diesel"]),
                            HeavyOil = row["HeavyOil"] == DBNull.Value ? 0.0 : Convert.ToDouble(row["HeavyOil"]),
                            Coal = row["Coal"] == DBNull.Value ? 0.0 : Convert.ToDouble(row["Coal"]),
                            Electricity = row["Electricity"] == DBNull.Value ? 0.0 : Convert.ToDouble(row["Electricity"]),
                            Water = row["Water"] == DBNull.Value ? 0.0 : Convert.ToDouble(row["Water"]),
                            Firewood = row["Firewood"] == DBNull.Value ? 0.0 : Convert.ToDouble(row["Firewood"]),
                            VariableFeeSubtotal = row["VariableFeeSubtotal"] == DBNull.Value ? 0.0 : Convert.ToDouble(row["VariableFeeSubtotal"]),
                            BasePrice = row["BasePrice"] == DBNull.Value ? 0.0 : Convert.ToDouble(row["BasePrice"])
                        });
                    }
                    catch (Exception rowEx)
                    {
                        // A DBNull ID formats as empty text in this message.
                        LogHelper.Info($"机械台班查询处理行失败，已跳过 Row ID={row["ID"]}: {rowEx.Message}");
                    }
                }

                // PageIndex and PageSize echo the arguments unchanged. Example: 2,345 matches at
                // 1000 per page means callers need 3 pages.
                return new 
                {
                    Items = items,
                    TotalCount = totalCount,
                    PageIndex = pageIndex,
                    PageSize = pageSize
                };
            }
            catch (Exception ex)
            {
                throw new Exception($"搜索机械台班失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 获取机械台班详情
        /// </summary>
        public static object GetMachineDetail(int id)
        {
            try
            {
                string sql = @"
                    SELECT 
                        ID, SortNo, MachineName, Category1, Category2,
                        Specification, Depreciation, RepairFee, MaintenanceFee, 
                        InstallationFee, FixedFeeSubtotal, Labor, Gasoline, 
                        Diesel, HeavyOil, Coal, Electricity, Water, Firewood, 
                        VariableFeeSubtotal, BasePrice
                    FROM Machine 
                    WHERE ID = @id";

                var parameters = new Dictionary<string, object> { { "@id", id } };
                var dataTable = SqliteHelper.SelectToSql(DatabasePath, sql, null, parameters);

                // A missing ID is reported as null rather than an exception, so callers must
                // null-check the result.
                if (dataTable.Rows.Count == 0)
                {
                    return null;
                }

                var row = dataTable.Rows[0];
                // Unlike SearchMachines there is no per-row guard here, so a value that fails
                // conversion goes to the catch and the call throws.
                return new 
                {
                    Id = Convert.ToInt32(row["ID"]),
                    SortNo = row["SortNo"] == DBNull.Value ? 0 : Convert.ToInt32(row["SortNo"]),
                    Name = row["MachineName"] == DBNull.Value ? "" : row["MachineName"].ToString(),
                    Category = row["Category1"] == DBNull.Value ? "" : row["Category1"].ToString(),
                    SubCategory = row["Category2"] == DBNull.Value ? "" : row["Category2"].ToString(),
                    Specification = row["Specification"] == DBNull.Value ? "" : row["Specification"].ToString(),
                    Depreciation = row["Depreciation"] == DBNull.Value ? 0.0 : Convert.ToDouble(row["Depreciation"]),
                    RepairFee = row["RepairFee"] == DBNull.Value ? 0.0 : Convert.ToDouble(row["RepairFee"]),
                    MaintenanceFee = row["MaintenanceFee"] == DBNull.Value ? 0.0 : Convert.ToDouble(row["MaintenanceFee"]),
                    InstallationFee = row["InstallationFee"] == DBNull.Value ? 0.0 : Convert.ToDouble(row["InstallationFee"]),
                    FixedFeeSubtotal = row["FixedFeeSubtotal"] == DBNull.Value ? 0.0 : Convert.ToDouble(row["FixedFeeSubtotal"]),
                    Labor = row["Labor"] == DBNull.Value ? 0.0 : Convert.ToDouble(row["Labor"]),
                    Gasoline = row["Gasoline"] == DBNull.Value ? 0.0 : Convert.ToDouble(row["Gasoline"]),
                    Diesel = row["Diesel"] == DBNull.Value ? 0.0 : Convert.ToDouble(row["Diesel"]),
                    HeavyOil = row["HeavyOil"] == DBNull.Value ? 0.0 : Convert.ToDouble(row["HeavyOil"]),
                    Coal = row["Coal"] == DBNull.Value ? 0.0 : Convert.ToDouble(row["Coal"]),
                    Electricity = row["Electricity"] == DBNull.Value ? 0.0 : Convert.ToDouble(row["Electricity"]),
                    Water = row["Water"] == DBNull.Value ? 0.0 : Convert.ToDouble(row["Water"]),
                    Firewood = row["Firewood"] == DBNull.Value ? 0.0 : Convert.ToDouble(row["Firewood"]),
                    VariableFeeSubtotal = row["VariableFeeSubtotal"] == DBNull.Value ? 0.0 : Convert.ToDouble(row["VariableFeeSubtotal"]),
                    BasePrice = row["BasePrice"] == DBNull.Value ? 0.0 : Convert.ToDouble(row["BasePrice"])
                };
            }
            catch (Exception ex)
            {
                throw new Exception($"获取机械台班详情失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 检查数据库是否存在
        /// </summary>
        public static bool DatabaseExists()
        {
            // Checks only that the file exists. It does not open the file or look for the Machine
            // table; TableExists covers that.
            return System.IO.File.Exists(DatabasePath);
        }

        /// <summary>
        /// 检查表是否存在
        /// </summary>
        public static bool TableExists()
        {
            try
            {
                // The type='table' filter keeps a view or index named Machine from being counted.
                string sql = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='Machine'";
                return Convert.ToInt32(SqliteHelper.SelectScalarToSql(DatabasePath, sql)) > 0;
            }
            catch (Exception ex)
            {
                // Any failure is logged at Info level and returned as false rather than rethrown,
                // unlike the query methods.
                LogHelper.Info("机械台班数据库表检查失败，按表不存在处理: " + ex.Message);
                return false;
            }
        }
    }
}
