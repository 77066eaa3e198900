/*
 * Reads a bundled SQLite database's Materials table and returns anonymous objects for statistics,
 * a category tree, filtered paged searches and single-record lookups. All queries share one static
 * database path, set on first use, and go through SqliteHelper. SearchMaterials builds a single
 * parameter dictionary: its filter entries serve both the count and the page query, and the paging
 * entries are added between the two queries. The query methods wrap any failure in a new Exception
 * with a Chinese prefix, while TableExists logs the failure and returns false.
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
    /// 定额材料检索类
    /// </summary>
    public class MaterialSearch
    {
        /// <summary>
        /// Fixed at static initialisation from the application base directory, so every method
        /// reads the same file regardless of the working directory.
        /// </summary>
        private static readonly string DatabasePath = GetDatabasePath();

        /// <summary>
        /// 获取数据库路径
        /// </summary>
        private static string GetDatabasePath()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "data", "HighwayDEMaterial.db");
        }

        /// <summary>
        /// 获取统计信息
        /// </summary>
        public static object GetStatistics()
        {
            try
            {
                // 获取总记录数
                string countSql = "SELECT COUNT(*) FROM Materials";
                int totalCount = Convert.ToInt32(SqliteHelper.SelectScalarToSql(DatabasePath, countSql));

                // 获取分类数量
                string categorySql = "SELECT COUNT(DISTINCT Category) FROM Materials";
                // SQLite's DISTINCT count ignores NULL, so rows with no Category, or no
                // SubCategory below, add no category.
                int categoryCount = Convert.ToInt32(SqliteHelper.SelectScalarToSql(DatabasePath, categorySql));

                // 获取子分类数量
                string subCategorySql = "SELECT COUNT(DISTINCT SubCategory) FROM Materials";
                int subCategoryCount = Convert.ToInt32(SqliteHelper.SelectScalarToSql(DatabasePath, subCategorySql));

                // The two category figures are counted independently, so a SubCategory name that
                // is reused under two categories counts once.
                return new
                {
                    TotalCount = totalCount,
                    CategoryCount = categoryCount,
                    SubCategoryCount = subCategoryCount
                };
            }
            catch (Exception ex)
            {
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

                // Pairs are grouped and sorted by their lowest SortNo, so the LINQ regrouping
                // below inherits the display order.
                string sql = @"
                    SELECT 
                        Category,
                        SubCategory,
                        COUNT(*) as Count,
                        MIN(SortNo) as MinSortNo
                    FROM Materials 
                    GROUP BY Category, SubCategory 
                    ORDER BY MinSortNo, Category, SubCategory";

                var dataTable = SqliteHelper.SelectToSql(DatabasePath, sql);

                // Regrouping by Category keeps the SQL order inside each group. Example: if
                // category A has pairs with MinSortNo 4 and 1 and B has one with 2, A lists the
                // min-1 subcategory first and sums both pair counts, and A (min 1) sorts before B
                // (min 2). A NULL MinSortNo makes Convert.ToInt32 throw and fails the call.
                var groupedData = dataTable.AsEnumerable()
                    .GroupBy(row => row.Field<string>("Category"))
                    .Select(group => new
                    {
                        Category = group.Key,
                        SubCategories = group.Select(row => row.Field<string>("SubCategory")).ToList(),
                        TotalCount = group.Sum(row => Convert.ToInt32(row["Count"])),
                        MinSortNo = group.Min(row => Convert.ToInt32(row["MinSortNo"]))
                    })
                    .OrderBy(x => x.MinSortNo)
                    .ToList();

                foreach (var item in groupedData)
                {
                    categories.Add(new
                    {
                        Category = item.Category,
                        SubCategories = item.SubCategories,
                        Count = item.TotalCount
                    });
                }

                // Copies the already object-typed list into a new list.
                return categories.Cast<object>().ToList();
            }
            catch (Exception ex)
            {
                throw new Exception($"获取分类信息失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 搜索材料
        /// </summary>
        public static object SearchMaterials(string keyword = "", string category = "", string subCategory = "", int pageIndex = 0, int pageSize = 1000)
        {
            try
            {
                var parameters = new Dictionary<string, object>();
                var whereConditions = new List<string>();

                // 构建WHERE条件
                if (!string.IsNullOrWhiteSpace(keyword))
                {
                    // One @keyword value is matched against four columns. The parentheses keep the
                    // OR group together when other conditions are ANDed onto it.
                    whereConditions.Add("(Name LIKE @keyword OR Specification LIKE @keyword OR Category LIKE @keyword OR SubCategory LIKE @keyword)");
                    // Contains match: "steel" becomes "%steel%". A % or _ inside the keyword keeps
                    // its LIKE meaning.
                    parameters.Add("@keyword", "%" + keyword + "%");
                }

                if (!string.IsNullOrWhiteSpace(category))
                {
                    whereConditions.Add("Category = @category");
                    parameters.Add("@category", category);
                }

                if (!string.IsNullOrWhiteSpace(subCategory))
                {
                    whereConditions.Add("SubCategory = @subCategory");
                    parameters.Add("@subCategory", subCategory);
                }

                // Blank or whitespace-only filters add nothing. With no filters the clause is
                // empty, and the count and the page cover the whole table.
                string whereClause = whereConditions.Count > 0 ? "WHERE " + string.Join(" AND ", whereConditions) : "";

                // 获取总数
                string countSql = $"SELECT COUNT(*) FROM Materials {whereClause}";
                // Counted before the paging entries are added, so TotalCount is the number of
                // filtered matches across all pages.
                int totalCount = Convert.ToInt32(SqliteHelper.SelectScalarToSql(DatabasePath, countSql, null, parameters));

                // 获取分页数据
                string dataSql = $@"
                    SELECT 
                        Id, SortNo, Name, Category, SubCategory, 
                        Specification, Unit, UnitMass, OperationLossRate, BasePrice
                    FROM Materials 
                    {whereClause}
                    ORDER BY SortNo, Name
                    LIMIT @pageSize OFFSET @offset";

                parameters.Add("@pageSize", pageSize);
                // Pages are zero-based: pageIndex 3 with the default pageSize of 1000 gives OFFSET
                // 3000, which returns matches 3001 to 4000 ordered by SortNo, then Name.
                parameters.Add("@offset", pageIndex * pageSize);

                var dataTable = SqliteHelper.SelectToSql(DatabasePath, dataSql, null, parameters);

                var items = new List<object>();
                foreach (DataRow row in dataTable.Rows)
                {
                    // Each row has its own try block: a row that fails conversion is logged and
                    // left out, so Items may be shorter than the page while TotalCount still
                    // includes that row.
                    try
                    {
                        // NULL text becomes "" and NULL numbers become 0 or 0.0. Id has no NULL
                        // guard, so a NULL Id throws here and the row is skipped.
                        items.Add(new
                        {
                            Id = Convert.ToInt32(row["Id"]),
                            SortNo = row["SortNo"] == DBNull.Value ? 0 : Convert.ToInt32(row["SortNo"]),
                            Name = row["Name"] == DBNull.Value ? "" : row["Name"].ToString(),
                            Category = row["Category"] == DBNull.Value ? "" : row["Category"].ToString(),
                            SubCategory = row["SubCategory"] == DBNull.Value ? "" : row["SubCategory"].ToString(),
                            Specification = row["Specification"] == DBNull.Value ? "" : row["Specification"].ToString(),
                            Unit = row["Unit"] == DBNull.Value ? "" : row["Unit"].ToString(),
                            UnitMass = row["UnitMass"] == DBNull.Value ? 0.0 : Convert.ToDouble(row["UnitMass"]),
                            OperationLossRate = row["OperationLossRate"] == DBNull.Value ? 0.0 : Convert.ToDouble(row["OperationLossRate"]),
                            BasePrice = row["BasePrice"] == DBNull.Value ? 0.0 : Convert.ToDouble(row["BasePrice"])
                        });
                    }
                    catch (Exception rowEx)
                    {
                        LogHelper.Info($"定额材料查询处理行失败，已跳过 Row ID={row["Id"]}: {rowEx.Message}");
                    }
                }

                // PageIndex and PageSize are returned exactly as passed, not clamped or checked.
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
                throw new Exception($"搜索材料失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 获取材料详情
        /// </summary>
        public static object GetMaterialDetail(int id)
        {
            try
            {
                string sql = @"
                    SELECT 
                        Id, SortNo, Name, Category, SubCategory, 
                        Specification, Unit, UnitMass, OperationLossRate, BasePrice
                    FROM Materials 
                    WHERE Id = @id";

                var parameters = new Dictionary<string, object> { { "@id", id } };
                var dataTable = SqliteHelper.SelectToSql(DatabasePath, sql, null, parameters);

                // An unknown Id returns null rather than throwing.
                if (dataTable.Rows.Count == 0)
                {
                    return null;
                }

                var row = dataTable.Rows[0];
                // There is no per-row guard here, so a conversion failure goes to the catch and
                // the call throws.
                return new
                {
                    Id = Convert.ToInt32(row["Id"]),
                    SortNo = row["SortNo"] == DBNull.Value ? 0 : Convert.ToInt32(row["SortNo"]),
                    Name = row["Name"] == DBNull.Value ? "" : row["Name"].ToString(),
                    Category = row["Category"] == DBNull.Value ? "" : row["Category"].ToString(),
                    SubCategory = row["SubCategory"] == DBNull.Value ? "" : row["SubCategory"].ToString(),
                    Specification = row["Specification"] == DBNull.Value ? "" : row["Specification"].ToString(),
                    Unit = row["Unit"] == DBNull.Value ? "" : row["Unit"].ToString(),
                    UnitMass = row["UnitMass"] == DBNull.Value ? 0.0 : Convert.ToDouble(row["UnitMass"]),
                    OperationLossRate = row["OperationLossRate"] == DBNull.Value ? 0.0 : Convert.ToDouble(row["OperationLossRate"]),
                    BasePrice = row["BasePrice"] == DBNull.Value ? 0.0 : Convert.ToDouble(row["BasePrice"])
                };
            }
            catch (Exception ex)
            {
                throw new Exception($"获取材料详情失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 检查数据库是否存在
        /// </summary>
        public static bool DatabaseExists()
        {
            // Tests only for the file; TableExists checks for the Materials table.
            return File.Exists(DatabasePath);
        }

        /// <summary>
        /// 检查表是否存在
        /// </summary>
        public static bool TableExists()
        {
            try
            {
                // The type='table' filter excludes a view or index with the same name.
                string sql = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='Materials'";
                return Convert.ToInt32(SqliteHelper.SelectScalarToSql(DatabasePath, sql)) > 0;
            }
            catch (Exception ex)
            {
                // Failures are logged at Info level and reported as false, never rethrown.
                LogHelper.Info("定额材料数据库表检查失败，按表不存在处理: " + ex.Message);
                return false;
            }
        }
    }
}
