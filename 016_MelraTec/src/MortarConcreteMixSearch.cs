/*
 * Reads mortar and concrete mix records from a SQLite file in the application's Resources/data
 * folder and returns them as anonymous objects for callers that use dynamic. The query methods all
 * go through SqliteHelper with one fixed path. They map NULL columns to empty strings or 0.0 and
 * rewrap failures in a new Exception whose message has a Chinese prefix. GetStatistics and
 * GetCategories summarise the list table. GetMixList and SearchMix return filtered rows, the
 * latter in pages, and GetMixDetail adds material consumption joined from the material table.
 * DatabaseExists and TableExists let callers check the file and the table before they query.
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
    /// 砂浆混凝土配合比查询处理类
    /// 提供砂浆混凝土配合比相关的数据库查询功能
    /// </summary>
    public class MortarConcreteMixSearch
    {
        // 砂浆混凝土配合比数据库路径
        private static readonly string DatabasePath = GetDatabasePath();
        
        /// <summary>
        /// 获取数据库文件路径
        /// </summary>
        /// <returns>数据库文件完整路径</returns>
        private static string GetDatabasePath()
        {
            // The path is built once, when the class is first used, from the application base
            // directory, so it does not depend on the current working directory.
            return System.IO.Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory, 
                "Resources", "data", "highway_mortar_concrete_mix.db"
            );
        }
        
        /// <summary>
        /// 获取统计信息
        /// </summary>
        /// <returns>统计信息对象，包含配合比总数、一级分类数、二级分类数</returns>
        public static dynamic GetStatistics()
        {
            // These are three separate scalar queries. COUNT(DISTINCT ...) ignores NULLs, so rows
            // with no category add to TotalCount but not to either category count.
            try
            {
                // 获取总记录数
                int totalMixes = Convert.ToInt32(SqliteHelper.SelectScalarToSql(DatabasePath, "SELECT COUNT(*) FROM mortar_concrete_list"));
                
                // 获取一级分类数（去重）
                int category1Count = Convert.ToInt32(SqliteHelper.SelectScalarToSql(DatabasePath,
                    "SELECT COUNT(DISTINCT category1) FROM mortar_concrete_list"));
                
                // 获取二级分类数（去重）
                int category2Count = Convert.ToInt32(SqliteHelper.SelectScalarToSql(DatabasePath,
                    "SELECT COUNT(DISTINCT category2) FROM mortar_concrete_list"));
                
                return new
                {
                    TotalCount = totalMixes,
                    Category1Count = category1Count,
                    Category2Count = category2Count
                };
            }
            catch (Exception ex)
            {
                // Only the caught exception's message is kept, behind the prefix; its type and
                // stack trace are not attached to the new exception.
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
                        category1,
                        category2,
                        COUNT(*) as Count
                    FROM mortar_concrete_list 
                    GROUP BY category1, category2 
                    ORDER BY MIN(id), category1, category2";
                
                // The SQL returns one row per (category1, category2) pair, ordered by the smallest
                // id in that pair. For example, pairs (A,x) with first id 1, (B,y) with first id 2
                // and (A,z) with first id 5 come back in that order.
                var dataTable = SqliteHelper.SelectToSql(DatabasePath, sql);
                
                // 按一级分类分组（保持原始顺序，不使用OrderBy）
                var groupedData = dataTable.AsEnumerable()
                    .GroupBy(row => row.Field<string>("category1"));
                
                // LINQ GroupBy keeps keys in order of first appearance and keeps rows within a
                // group in input order. The example above therefore yields A with [x, z] and then
                // B with [y], so each first-level category is placed by the lowest id among its
                // rows.
                foreach (var group in groupedData)
                {
                    var category1 = group.Key;
                    var subCategories = group.Select(row => row.Field<string>("category2")).ToList();
                    // A group's count is the sum of its per-pair counts, e.g. 3 rows under (A,x)
                    // plus 4 under (A,z) give A a count of 7.
                    var totalCount = group.Sum(row => Convert.ToInt32(row["Count"]));
                    
                    result.Add(new
                    {
                        Category = category1,
                        SubCategories = subCategories,
                        Count = totalCount
                    });
                }
                
                return result.ToList();
            }
            catch (Exception ex)
            {
                throw new Exception($"获取分类信息失败: {ex.Message}");
            }
        }
        
        /// <summary>
        /// 获取配合比列表（支持分类筛选）
        /// </summary>
        /// <param name="category1">一级分类名称（可选）</param>
        /// <param name="category2">二级分类名称（可选）</param>
        /// <returns>配合比列表</returns>
        public static List<dynamic> GetMixList(string category1 = "", string category2 = "")
        {
            try
            {
                // 构建查询参数
                var parameters = new Dictionary<string, object>();
                var whereConditions = new List<string>();
                
                // Blank or whitespace-only filters are ignored, so a call with no arguments
                // returns every row in id order. When both filters are given, they are combined
                // with AND.
                if (!string.IsNullOrWhiteSpace(category1))
                {
                    whereConditions.Add("category1 = @category1");
                    // The filter values are bound as parameters; only the fixed condition text
                    // goes into the SQL string.
                    parameters.Add("@category1", category1);
                }
                
                if (!string.IsNullOrWhiteSpace(category2))
                {
                    whereConditions.Add("category2 = @category2");
                    parameters.Add("@category2", category2);
                }
                
                // 构建WHERE子句
                string whereClause = whereConditions.Count > 0 
                    ? "WHERE " + string.Join(" AND ", whereConditions) 
                    : "";
                
                string sql = $@"
                    SELECT 
                        id, name, unit, de_code, category1, category2
                    FROM mortar_concrete_list 
                    {whereClause}
                    ORDER BY id";
                
                var dataTable = SqliteHelper.SelectToSql(DatabasePath, sql, null, parameters);
                
                var result = new List<dynamic>();
                foreach (DataRow row in dataTable.Rows)
                {
                    // A row that fails to convert, for instance one with a non-numeric id, is
                    // logged and left out, so the list can be shorter than the query result.
                    try
                    {
                        result.Add(new
                        {
                            Id = Convert.ToInt32(row["id"]),
                            Name = row["name"] == DBNull.Value ? "" : row["name"].ToString(),
                            Unit = row["unit"] == DBNull.Value ? "" : row["unit"].ToString(),
                            DeCode = row["de_code"] == DBNull.Value ? "" : row["de_code"].ToString(),
                            Category1 = row["category1"] == DBNull.Value ? "" : row["category1"].ToString(),
                            Category2 = row["category2"] == DBNull.Value ? "" : row["category2"].ToString()
                        });
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Info($"砂浆混凝土配合比查询处理行失败，已跳过 Row ID={row["id"]}: {ex.Message}");
                    }
                }
                
                return result;
            }
            catch (Exception ex)
            {
                throw new Exception($"获取配合比列表失败: {ex.Message}");
            }
        }
        
        /// <summary>
        /// 获取配合比详情（包含材料库支持）
        /// </summary>
        /// <param name="id">配合比ID</param>
        /// <returns>配合比详情对象</returns>
        public static dynamic GetMixDetail(int id)
        {
            try
            {
                // 获取配合比基本信息
                string mixSql = @"
                    SELECT 
                        id, name, unit, de_code, category1, category2
                    FROM mortar_concrete_list 
                    WHERE id = @id";
                
                // The mix is looked up by id first. If no row matches, the method returns null
                // rather than throwing, so callers must check for null.
                var mixTable = SqliteHelper.SelectToSql(DatabasePath, mixSql, null, new Dictionary<string, object> { { "@id", id } });
                
                if (mixTable.Rows.Count == 0)
                {
                    return null;
                }
                
                var mixRow = mixTable.Rows[0];
                // DBNull.ToString() returns an empty string, so a mix with a NULL de_code looks up
                // wastage rows whose de_code is empty.
                string deCode = mixRow["de_code"].ToString();
                
                // 获取材料消耗信息，并关联材料库获取材料名称和单位
                string materialsSql = @"
                    SELECT 
                        w.de_code,
                        w.glj_code,
                        w.wastage,
                        m.name as material_name,
                        m.unit as material_unit,
                        m.price as material_price
                    FROM wastage_table w
                    LEFT JOIN material_list m ON w.glj_code = m.glj_code
                    WHERE w.de_code = @de_code
                    ORDER BY w.glj_code";
                
                // The LEFT JOIN keeps wastage rows whose glj_code has no entry in material_list.
                // Their name, unit and price come back NULL and are mapped below to an empty
                // string and 0.0, and the rows arrive ordered by glj_code.
                var materialsTable = SqliteHelper.SelectToSql(DatabasePath, materialsSql, null, new Dictionary<string, object> { { "@de_code", deCode } });
                
                var materials = new List<dynamic>();
                foreach (DataRow materialRow in materialsTable.Rows)
                {
                    try
                    {
                        // 获取材料名称
                        string materialName = materialRow["material_name"] == DBNull.Value ? "" : materialRow["material_name"].ToString();

                        // 获取损耗量
                        double wastageValue = materialRow["wastage"] == DBNull.Value ? 0.0 : Convert.ToDouble(materialRow["wastage"]);

                        // 如果材料名称包含"水泥"和"级"，需要将损耗量除以1000
                        if (!string.IsNullOrEmpty(materialName) && materialName.Contains("水泥") && materialName.Contains("级"))
                        {
                            // Materials whose name contains both 水泥 and 级 have their wastage
                            // divided by 1000, e.g. 350 becomes 0.35. A material missing from
                            // material_list has an empty name and is never scaled.
                            wastageValue = wastageValue / 1000.0;
                        }

                        materials.Add(new
                        {
                            DeCode = materialRow["de_code"] == DBNull.Value ? "" : materialRow["de_code"].ToString(),
                            GljCode = materialRow["glj_code"] == DBNull.Value ? "" : materialRow["glj_code"].ToString(),
                            Wastage = wastageValue,
                            MaterialName = materialName,
                            MaterialUnit = materialRow["material_unit"] == DBNull.Value ? "" : materialRow["material_unit"].ToString(),
                            MaterialPrice = materialRow["material_price"] == DBNull.Value ? 0.0 : Convert.ToDouble(materialRow["material_price"])
                        });
                    }
                    catch (Exception ex)
                    {
                        // A material row that fails to convert is logged with its glj_code and
                        // skipped, so Materials can hold fewer entries than the query returned.
                        LogHelper.Info($"砂浆混凝土配合比材料行处理失败，已跳过 GljCode={materialRow["glj_code"]}: {ex.Message}");
                    }
                }
                
                // Materials is included even when it is empty, so a mix with no wastage rows still
                // returns its own fields.
                return new
                {
                    Id = Convert.ToInt32(mixRow["id"]),
                    Name = mixRow["name"] == DBNull.Value ? "" : mixRow["name"].ToString(),
                    Unit = mixRow["unit"] == DBNull.Value ? "" : mixRow["unit"].ToString(),
                    DeCode = mixRow["de_code"] == DBNull.Value ? "" : mixRow["de_code"].ToString(),
                    Category1 = mixRow["category1"] == DBNull.Value ? "" : mixRow["category1"].ToString(),
                    Category2 = mixRow["category2"] == DBNull.Value ? "" : mixRow["category2"].ToString(),
                    Materials = materials
                };
            }
            catch (Exception ex)
            {
                throw new Exception($"获取配合比详情失败: {ex.Message}");
            }
        }
        
        /// <summary>
        /// 搜索配合比（分页）
        /// </summary>
        /// <param name="keyword">搜索关键词（可选）</param>
        /// <param name="category1">一级分类名称（可选）</param>
        /// <param name="category2">二级分类名称（可选）</param>
        /// <param name="pageIndex">页码（从0开始）</param>
        /// <param name="pageSize">每页显示数量</param>
        /// <returns>搜索结果对象，包含配合比列表、总数和分页信息</returns>
        public static dynamic SearchMix(string keyword = "", string category1 = "", string category2 = "", int pageIndex = 0, int pageSize = 100)
        {
            try
            {
                // 构建查询条件
                var parameters = new Dictionary<string, object>();
                var whereConditions = new List<string>();
                
                // 关键词搜索
                if (!string.IsNullOrWhiteSpace(keyword))
                {
                    // The keyword is wrapped in % for a substring match against four columns
                    // joined with OR. That group is then ANDed with any category filter.
                    whereConditions.Add("(name LIKE @keyword OR de_code LIKE @keyword OR category1 LIKE @keyword OR category2 LIKE @keyword)");
                    parameters.Add("@keyword", "%" + keyword + "%");
                }
                
                // 一级分类筛选
                if (!string.IsNullOrWhiteSpace(category1))
                {
                    whereConditions.Add("category1 = @category1");
                    parameters.Add("@category1", category1);
                }
                
                // 二级分类筛选
                if (!string.IsNullOrWhiteSpace(category2))
                {
                    whereConditions.Add("category2 = @category2");
                    parameters.Add("@category2", category2);
                }
                
                // 构建WHERE子句
                string whereClause = whereConditions.Count > 0 
                    ? "WHERE " + string.Join(" AND ", whereConditions) 
                    : "";
                
                // 计算总数
                string countSql = $"SELECT COUNT(*) FROM mortar_concrete_list {whereClause}";
                // The count runs before the paging parameters are added, using the same WHERE
                // clause and filter values. It therefore reports every matching row, not just the
                // current page.
                int totalCount = Convert.ToInt32(SqliteHelper.SelectScalarToSql(DatabasePath, countSql, null, parameters));
                
                // 分页查询
                string sql = $@"
                    SELECT 
                        id, name, unit, de_code, category1, category2
                    FROM mortar_concrete_list 
                    {whereClause}
                    ORDER BY id
                    LIMIT @pageSize OFFSET @offset";
                
                parameters.Add("@pageSize", pageSize);
                // The offset is pageIndex times pageSize, e.g. pageIndex 2 with pageSize 100 skips
                // 200 rows and returns matches 201 to 300 in id order.
                parameters.Add("@offset", pageIndex * pageSize);
                
                var dataTable = SqliteHelper.SelectToSql(DatabasePath, sql, null, parameters);
                
                var result = new List<dynamic>();
                foreach (DataRow row in dataTable.Rows)
                {
                    try
                    {
                        result.Add(new
                        {
                            Id = Convert.ToInt32(row["id"]),
                            Name = row["name"] == DBNull.Value ? "" : row["name"].ToString(),
                            Unit = row["unit"] == DBNull.Value ? "" : row["unit"].ToString(),
                            DeCode = row["de_code"] == DBNull.Value ? "" : row["de_code"].ToString(),
                            Category1 = row["category1"] == DBNull.Value ? "" : row["category1"].ToString(),
                            Category2 = row["category2"] == DBNull.Value ? "" : row["category2"].ToString()
                        });
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Info($"砂浆混凝土配合比分页查询处理行失败，已跳过 Row ID={row["id"]}: {ex.Message}");
                    }
                }
                
                // PageIndex and PageSize are returned unchanged next to TotalCount, so a page
                // count can be worked out, e.g. 250 matches at 100 per page make 3 pages.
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
                throw new Exception($"搜索配合比失败: {ex.Message}");
            }
        }
        
        /// <summary>
        /// 检查数据库文件是否存在
        /// </summary>
        /// <returns>数据库文件是否存在</returns>
        public static bool DatabaseExists()
        {
            // This checks only that the file is present. A file without the mortar_concrete_list
            // table still returns true, which is the case TableExists covers.
            return System.IO.File.Exists(DatabasePath);
        }

        /// <summary>
        /// 检查 mortar_concrete_list 表是否存在
        /// 数据库文件被替换或为空时表可能不存在
        /// </summary>
        public static bool TableExists()
        {
            try
            {
                string sql = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='mortar_concrete_list'";
                // sqlite_master lists the schema's objects, so a count above zero means the table
                // is defined.
                return Convert.ToInt32(SqliteHelper.SelectScalarToSql(DatabasePath, sql)) > 0;
            }
            catch (Exception ex)
            {
                // Any failure, such as an unreadable file, is logged and reported as a missing
                // table instead of being thrown.
                LogHelper.Info("砂浆混凝土配合比数据库表检查失败，按表不存在处理: " + ex.Message);
                return false;
            }
        }
    }
}
