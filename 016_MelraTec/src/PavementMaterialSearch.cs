/*
 * Reads pavement material property records from a SQLite file in the application's Resources/data
 * folder and returns them as anonymous objects. The path is fixed and built once. GetStatistics
 * and GetCategories summarise the table, with categories grouped in order of their lowest ID.
 * SearchPavementMaterials filters and pages the rows, and its total count ignores paging.
 * GetPavementMaterialDetail fetches one record, or null when the ID is absent, and DatabaseExists
 * and TableExists check the file and the table. NULL text columns become empty strings and a NULL
 * Value becomes 0.0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Miravik.SQLite;
using System.Data;
using Miravik.Common;

namespace MelraTec
{
    /// <summary>
    /// 路面材料查询处理类
    /// 提供路面材料相关的数据库查询功能
    /// </summary>
    public class PavementMaterialSearch
    {
        // 路面材料数据库路径
        private static readonly string DatabasePath = GetDatabasePath();

        /// <summary>
        /// 获取数据库文件路径
        /// </summary>
        /// <returns>数据库文件完整路径</returns>
        private static string GetDatabasePath()
        {
            // The path is resolved once per process from the application base directory,
            // independent of the working directory.
            return System.IO.Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory, 
                "Resources", "data", "HighwayPavementMaterialData.db"
            );
        }

        /// <summary>
        /// 获取路面材料统计信息
        /// </summary>
        /// <returns>统计信息对象，包含材料总数、分类数等</returns>
        public static dynamic GetStatistics()
        {
            try
            {
                // 获取总记录数
                int totalCount = Convert.ToInt32(SqliteHelper.SelectScalarToSql(DatabasePath, "SELECT COUNT(*) FROM PavementMaterials"));

                // 获取一级分类数
                int category1Count = Convert.ToInt32(SqliteHelper.SelectScalarToSql(DatabasePath, 
                    "SELECT COUNT(DISTINCT Category1) FROM PavementMaterials"));

                // 获取二级分类数
                int category2Count = Convert.ToInt32(SqliteHelper.SelectScalarToSql(DatabasePath, 
                    "SELECT COUNT(DISTINCT Category2) FROM PavementMaterials"));

                return new
                {
                    TotalCount = totalCount,
                    Category1Count = category1Count,
                    Category2Count = category2Count
                };
            }
            catch (Exception ex)
            {
                throw new Exception($"获取统计信息失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 获取分类列表
        /// </summary>
        /// <returns>分类列表，包含一级分类、二级分类和统计数量</returns>
        public static List<dynamic> GetCategories()
        {
            try
            {
                var result = new List<dynamic>();

                // 获取一级分类和对应的二级分类
                // 按第一次出现的ID顺序排序（与C#的GroupBy保持一致）
                string sql = @"
                    SELECT 
                        Category1,
                        Category2,
                        COUNT(*) as Count
                    FROM PavementMaterials 
                    GROUP BY Category1, Category2 
                    ORDER BY MIN(ID), Category1, Category2";

                // One row per (Category1, Category2) pair comes back, ordered by the pair's lowest
                // ID, with the category names breaking ties.
                var dataTable = SqliteHelper.SelectToSql(DatabasePath, sql);
                
                // 按一级分类分组（保持原始顺序，不使用OrderBy）
                var groupedData = dataTable.AsEnumerable()
                    .GroupBy(row => row.Field<string>("Category1"));
                
                // GroupBy keeps first-appearance order, so each first-level category is placed by
                // its earliest pair. For example, pairs (Base,a) at ID 1, (Surface,b) at ID 3 and
                // (Base,c) at ID 7 give Base with [a, c] and then Surface with [b].
                foreach (var group in groupedData)
                {
                    var category1 = group.Key;
                    var subCategories = group.Select(row => row.Field<string>("Category2")).ToList();
                    // Each first-level count is the sum over its pairs, e.g. 5 rows under a plus 2
                    // under c gives Base a count of 7.
                    var totalCount = group.Sum(row => Convert.ToInt32(row["Count"]));
                    
                    result.Add(new
                    {
                        Category = category1,
                        SubCategories = subCategories,
                        Count = totalCount
                    });
                }

                // 原生查询结果已按 MIN(ID) 排序，直接返回
                return result.ToList();
            }
            catch (Exception ex)
            {
                throw new Exception($"获取分类信息失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 搜索路面材料
        /// </summary>
        /// <param name="keyword">搜索关键词（可选）</param>
        /// <param name="category1">一级分类名称（可选）</param>
        /// <param name="category2">二级分类名称（可选）</param>
        /// <param name="pageIndex">页码（从0开始）</param>
        /// <param name="pageSize">每页显示数量</param>
        /// <returns>搜索结果对象，包含路面材料列表、总数和分页信息</returns>
        public static dynamic SearchPavementMaterials(string keyword = "", string category1 = "", string category2 = "", int pageIndex = 0, int pageSize = 100)
        {
            try
            {
                // 构建查询条件
                var parameters = new Dictionary<string, object>();
                var whereConditions = new List<string>();
                
                // 关键词搜索
                if (!string.IsNullOrWhiteSpace(keyword))
                {
                    // The keyword is wrapped in % for a substring match across five columns,
                    // including PropertyName and Unit, joined with OR. That group is then ANDed
                    // with any category filter.
                    whereConditions.Add("(MaterialName LIKE @keyword OR PropertyName LIKE @keyword OR Unit LIKE @keyword OR Category1 LIKE @keyword OR Category2 LIKE @keyword)");
                    parameters.Add("@keyword", "%" + keyword + "%");
                }

                // 一级分类筛选
                if (!string.IsNullOrWhiteSpace(category1))
                {
                    whereConditions.Add("Category1 = @category1");
                    parameters.Add("@category1", category1);
                }

                // 二级分类筛选
                if (!string.IsNullOrWhiteSpace(category2))
                {
                    whereConditions.Add("Category2 = @category2");
                    parameters.Add("@category2", category2);
                }

                // 构建WHERE子句
                string whereClause = whereConditions.Count > 0 
                    ? "WHERE " + string.Join(" AND ", whereConditions) 
                    : "";

                // 计算总数
                string countSql = $"SELECT COUNT(*) FROM PavementMaterials {whereClause}";
                // The count runs before @pageSize and @offset are added and uses the same WHERE
                // clause, so TotalCount covers every match regardless of page.
                int totalCount = Convert.ToInt32(SqliteHelper.SelectScalarToSql(DatabasePath, countSql, null, parameters));

                // 分页查询
                string sql = $@"
                    SELECT 
                        ID, MaterialName, PropertyName, Unit, Value, Remark, Category1, Category2
                    FROM PavementMaterials 
                    {whereClause}
                    ORDER BY ID
                    LIMIT @pageSize OFFSET @offset";

                parameters.Add("@pageSize", pageSize);
                // pageIndex 0 gives offset 0, while pageIndex 3 with pageSize 50 gives offset 150
                // and returns matches 151 to 200 by ID. A pageSize of 0 yields no Items but still
                // sets TotalCount.
                parameters.Add("@offset", pageIndex * pageSize);

                var dataTable = SqliteHelper.SelectToSql(DatabasePath, sql, null, parameters);

                var result = new List<dynamic>();
                foreach (DataRow row in dataTable.Rows)
                {
                    // A row whose ID or Value cannot be converted is logged and dropped from
                    // Items, while TotalCount still includes it.
                    try
                    {
                        result.Add(new
                        {
                            Id = Convert.ToInt32(row["ID"]),
                            MaterialName = row["MaterialName"] == DBNull.Value ? "" : row["MaterialName"].ToString(),
                            PropertyName = row["PropertyName"] == DBNull.Value ? "" : row["PropertyName"].ToString(),
                            Unit = row["Unit"] == DBNull.Value ? "" : row["Unit"].ToString(),
                            Value = row["Value"] == DBNull.Value ? 0.0 : Convert.ToDouble(row["Value"]),
                            Remark = row["Remark"] == DBNull.Value ? "" : row["Remark"].ToString(),
                            Category1 = row["Category1"] == DBNull.Value ? "" : row["Category1"].ToString(),
                            Category2 = row["Category2"] == DBNull.Value ? "" : row["Category2"].ToString()
                        });
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Info($"路面材料查询处理行失败，已跳过 Row ID={row["Id"]}: {ex.Message}");
                    }
                }

                return new
                {
                    Items = result,
                    TotalCount = totalCount,
                    PageIndex = pageIndex,
                    PageSize = pageSize
                };
            }
            catch (Exception ex)
            {
                // Only the message is kept; the caught exception is not attached to the new
                // exception.
                throw new Exception($"搜索路面材料失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 获取路面材料详情
        /// </summary>
        /// <param name="id">路面材料ID</param>
        /// <returns>路面材料详情对象</returns>
        public static dynamic GetPavementMaterialDetail(int id)
        {
            try
            {
                string sql = @"
                    SELECT 
                        ID, MaterialName, PropertyName, Unit, Value, Remark, Category1, Category2
                    FROM PavementMaterials 
                    WHERE ID = @id";

                var dataTable = SqliteHelper.SelectToSql(DatabasePath, sql, null, new Dictionary<string, object> { { "@id", id } });

                // An unknown ID returns null rather than throwing, so callers must test the
                // result.
                if (dataTable.Rows.Count == 0)
                {
                    return null; // 没有找到记录
                }

                var row = dataTable.Rows[0];
                return new
                {
                    Id = Convert.ToInt32(row["ID"]),
                    MaterialName = row["MaterialName"] == DBNull.Value ? "" : row["MaterialName"].ToString(),
                    PropertyName = row["PropertyName"] == DBNull.Value ? "" : row["PropertyName"].ToString(),
                    Unit = row["Unit"] == DBNull.Value ? "" : row["Unit"].ToString(),
                    Value = row["Value"] == DBNull.Value ? 0.0 : Convert.ToDouble(row["Value"]),
                    Remark = row["Remark"] == DBNull.Value ? "" : row["Remark"].ToString(),
                    Category1 = row["Category1"] == DBNull.Value ? "" : row["Category1"].ToString(),
                    Category2 = row["Category2"] == DBNull.Value ? "" : row["Category2"].ToString()
                };
            }
            catch (Exception ex)
            {
                throw new Exception($"获取路面材料详情失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 检查数据库文件是否存在
        /// </summary>
        /// <returns>数据库文件是否存在</returns>
        public static bool DatabaseExists()
        {
            // A true result only means the file is present; TableExists is needed to know that
            // PavementMaterials can be queried.
            return System.IO.File.Exists(DatabasePath);
        }

        /// <summary>
        /// 检查 PavementMaterials 表是否存在
        /// 数据库文件被替换或为空时表可能不存在
        /// </summary>
        public static bool TableExists()
        {
            try
            {
                string sql = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='PavementMaterials'";
                // A count above zero in sqlite_master means the table is defined.
                return Convert.ToInt32(SqliteHelper.SelectScalarToSql(DatabasePath, sql)) > 0;
            }
            catch (Exception ex)
            {
                // Errors here are logged and turned into false, so callers never get an exception
                // from this check.
                LogHelper.Info("路面材料数据库表检查失败，按表不存在处理: " + ex.Message);
                return false;
            }
        }
    }
}
