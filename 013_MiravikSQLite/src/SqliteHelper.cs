/*
 * Maps plain C# classes onto SQLite tables through reflection, and also runs raw SQL against a
 * database file given by its path. Each public method builds a connection string from the path and
 * an optional password, opens its own connection, runs one command or one transaction, and
 * disposes the connection before it returns, so calls share no connection or state. Entity methods
 * take the table name, the read-write public properties and a key property from the type T. They
 * turn these into CREATE, INSERT, UPDATE, DELETE or SELECT text whose parameters are named "@"
 * plus the property name, and MapToEntity turns the rows read back into objects. Update, Delete
 * and Select that take a predicate run it in memory on rows already read from the table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Reflection;

namespace Miravik.SQLite
{
    /// <summary>
    /// SQL命令结构，包含SQL语句和参数
    /// </summary>
    public class SqlCommand
    {
        /// <summary>
        /// SQL语句
        /// </summary>
        public string Sql { get; set; }

        /// <summary>
        /// 参数数组，使用SQLiteParameter
        /// </summary>
        public SQLiteParameter[] Parameters { get; set; }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="sql">SQL语句</param>
        /// <param name="parameters">参数数组</param>
        public SqlCommand(string sql, params SQLiteParameter[] parameters)
        {
            // The SQL text is stored as given and is not checked until ExecuteBatchToSql runs it.
            Sql = sql;
            // Because of the params array, a call that passes no parameters stores an empty array,
            // not null. Parameters is null only when null is passed or assigned later, and
            // ExecuteBatchToSql skips binding in that case.
            Parameters = parameters;
        }
    }


    /// <summary>
    /// SQLite数据库操作类，支持泛型操作
    /// </summary>
    public static partial class SqliteHelper
    {
        #region 数据库连接

        /// <summary>
        /// 获取连接字符串
        /// </summary>
        /// <param name="databasePath">数据库文件路径</param>
        /// <param name="password">数据库密码（可选）</param>
        /// <returns>连接字符串</returns>
        private static string GetConnectionString(string databasePath, string password = null)
        {
            // A null or empty password leaves out the Password key, so the file is opened without
            // one. Any other value is put into the string unchanged. Example: "a.db" with "pw"
            // gives Data Source=a.db;Password=pw;Version=3;.
            if (!string.IsNullOrEmpty(password))
            {
                return $"Data Source={databasePath};Password={password};Version=3;";
            }
            return $"Data Source={databasePath};Version=3;";
        }

        /// <summary>
        /// 创建数据库文件（如果不存在）
        /// </summary>
        /// <param name="databasePath">数据库文件路径</param>
        public static void CreateDatabaseIfNotExists(string databasePath)
        {
            // The file is created only when none exists at the path. An existing file is left
            // untouched whatever it holds, and no error is raised.
            if (!System.IO.File.Exists(databasePath))
            {
                SQLiteConnection.CreateFile(databasePath);
            }
        }

        #endregion

        #region 加密相关功能

        /// <summary>
        /// 创建加密的数据库文件（如果不存在）
        /// </summary>
        /// <param name="databasePath">数据库文件路径</param>
        /// <param name="password">数据库密码</param>
        public static void CreateEncryptedDatabaseIfNotExists(string databasePath, string password)
        {
            // The whole body runs only for a missing file. If a file without a password already
            // exists at this path, it keeps having no password and the given password is never
            // applied.
            if (!System.IO.File.Exists(databasePath))
            {
                // 先创建普通数据库文件
                SQLiteConnection.CreateFile(databasePath);

                // 然后使用ChangePassword方法设置加密密码
                string connectionString = $"Data Source={databasePath};Version=3;";
                // The connection opens without a password because the file was just created plain.
                // ChangePassword then sets the given password on this open connection.
                using (SQLiteConnection conn = new SQLiteConnection(connectionString))
                {
                    conn.Open();
                    conn.ChangePassword(password);
                }
            }
        }

        /// <summary>
        /// 更改数据库密码
        /// </summary>
        /// <param name="databasePath">数据库文件路径</param>
        /// <param name="oldPassword">原密码</param>
        /// <param name="newPassword">新密码</param>
        public static void ChangePassword(string databasePath, string oldPassword, string newPassword)
        {
            // A null or empty oldPassword opens the file with no Password key, so this method can
            // also give a password to a file that has none. The connection must open under the
            // current password before ChangePassword can replace it.
            string connectionString = string.IsNullOrEmpty(oldPassword)
                ? $"Data Source={databasePath};Version=3;"
                : $"Data Source={databasePath};Password={oldPassword};Version=3;";

            using (SQLiteConnection conn = new SQLiteConnection(connectionString))
            {
                conn.Open();
                conn.ChangePassword(newPassword);
            }
        }

        /// <summary>
        /// 设置数据库密码（不使用密码打开数据库后设置密码）
        /// </summary>
        /// <param name="databasePath">数据库文件路径</param>
        /// <param name="password">新密码</param>
        public static void SetPassword(string databasePath, string password)
        {
            // 使用ChangePassword方法设置密码
            string connectionString = $"Data Source={databasePath};Version=3;";
            // These are the same steps as ChangePassword with an empty oldPassword, so this method
            // only suits a file that opens without a password.
            using (SQLiteConnection conn = new SQLiteConnection(connectionString))
            {
                conn.Open();
                conn.ChangePassword(password);
            }
        }

        /// <summary>
        /// 移除数据库密码（解密）
        /// </summary>
        /// <param name="databasePath">数据库文件路径</param>
        /// <param name="currentPassword">当前密码</param>
        public static void RemovePassword(string databasePath, string currentPassword)
        {
            // The connection has to open under currentPassword first. Afterwards callers open the
            // file with a null or empty password, which GetConnectionString turns into a string
            // with no Password key.
            using (SQLiteConnection conn = new SQLiteConnection($"Data Source={databasePath};Password={currentPassword};Version=3;"))
            {
                conn.Open();
                conn.ChangePassword(""); // 设置为空密码即移除加密
            }
        }

        /// <summary>
        /// 检查数据库是否已加密（需要使用密码尝试连接）
        /// </summary>
        /// <param name="databasePath">数据库文件路径</param>
        /// <param name="password">尝试使用的密码</param>
        /// <returns>如果可以使用指定密码连接则返回true，否则返回false</returns>
        public static bool IsDatabaseEncrypted(string databasePath, string password)
        {
            // The result is true only when opening and reading the schema both succeed with the
            // given password. Every other path returns false.
            try
            {
                using (SQLiteConnection conn = new SQLiteConnection($"Data Source={databasePath};Password={password};Version=3;"))
                {
                    conn.Open();
                    // Opening does not read the file; reading the schema does, and fails for a wrong
                    // password or a file without one.
                    using (SQLiteCommand cmd = new SQLiteCommand("SELECT count(*) FROM sqlite_master", conn))
                    {
                        cmd.ExecuteScalar();
                    }
                    return true; // 能连接说明密码正确
                }
            }
            catch
            {
                // 尝试不使用密码连接
                try
                {
                    using (SQLiteConnection conn = new SQLiteConnection($"Data Source={databasePath};Version=3;"))
                    {
                        conn.Open();
                        return false; // 不用密码能连接说明未加密
                    }
                }
                catch
                {
                    return false; // 无法连接
                }
            }
        }

        #endregion

        #region 表管理

        /// <summary>
        /// 创建表（如果不存在）
        /// </summary>
        /// <typeparam name="T">实体类型</typeparam>
        /// <param name="databasePath">数据库文件路径</param>
        /// <param name="password">数据库密码（可选）</param>
        public static void CreateTableIfNotExists<T>(string databasePath, string password = null)
        {
            string tableName = GetTableName<T>();
            // The text uses CREATE TABLE IF NOT EXISTS, so calling this for a table that already
            // exists does nothing. Properties added to T later are not added as columns to that
            // table.
            string createSql = GenerateCreateTableSql<T>();

            // This goes through the public ExecuteNonQuery, whose arguments are path, SQL and then
            // password. The private generic overload takes path, password and then SQL.
            ExecuteNonQuery(databasePath, createSql, password);
        }

        #endregion

        #region 增删改查操作

        /// <summary>
        /// 插入数据
        /// </summary>
        /// <typeparam name="T">实体类型</typeparam>
        /// <param name="databasePath">数据库文件路径</param>
        /// <param name="entity">实体对象</param>
        /// <param name="password">数据库密码（可选）</param>
        /// <returns>影响的行数</returns>
        public static int Insert<T>(string databasePath, T entity, string password = null)
        {
            string tableName = GetTableName<T>();
            PropertyInfo[] properties = GetProperties<T>();
            PropertyInfo keyProperty = GetKeyProperty<T>();

            // 过滤掉自增主键
            var properties2 = properties.Where(p => p != keyProperty || !IsAutoIncrementKey(p)).ToArray();

            // properties2 drops the key only when IsAutoIncrementKey finds it is int or long, and
            // leaves SQLite to assign that value. Example with Books: Id is an int key and is
            // dropped, so sql becomes INSERT INTO users (Name) VALUES (@Name). A key of any other
            // type, int? included, stays in the list and the caller must set it.
            string columns = string.Join(", ", properties2.Select(p => p.Name));
            string values = string.Join(", ", properties2.Select(p => "@" + p.Name));
            string sql = $"INSERT INTO {tableName} ({columns}) VALUES ({values})";

            // Passing properties2 makes the bound parameters match the placeholders in sql
            // exactly. The generated key is not read back into entity. The return value is the
            // driver's affected-row count for the single-row insert.
            return ExecuteNonQuery(databasePath, password, sql, entity, properties2);
        }

        /// <summary>
        /// 批量插入数据
        /// </summary>
        /// <typeparam name="T">实体类型</typeparam>
        /// <param name="databasePath">数据库文件路径</param>
        /// <param name="entities">实体对象列表</param>
        /// <param name="password">数据库密码（可选）</param>
        /// <returns>影响的行数</returns>
        public static int InsertBatch<T>(string databasePath, IEnumerable<T> entities, string password = null)
        {
            string tableName = GetTableName<T>();
            PropertyInfo[] properties = GetProperties<T>();
            PropertyInfo keyProperty = GetKeyProperty<T>();

            // 过滤掉自增主键
            var properties2 = properties.Where(p => p != keyProperty || !IsAutoIncrementKey(p)).ToArray();

            // The column list is the same as in Insert. It is built once and reused for every
            // entity.
            string columns = string.Join(", ", properties2.Select(p => p.Name));
            string values = string.Join(", ", properties2.Select(p => "@" + p.Name));
            string sql = $"INSERT INTO {tableName} ({columns}) VALUES ({values})";

            // One connection and one transaction cover the whole batch, so either every row is
            // stored or, after any failure, none is.
            using (SQLiteConnection conn = new SQLiteConnection(GetConnectionString(databasePath, password)))
            {
                conn.Open();
                using (SQLiteTransaction transaction = conn.BeginTransaction())
                {
                    try
                    {
                        int totalAffected = 0;
                        // The sequence is enumerated once, inside the transaction. An empty
                        // sequence runs no command, commits an empty transaction and returns 0.
                        foreach (var entity in entities)
                        {
                            // A new command for each entity gives each row an empty parameter
                            // collection. Reusing one command would pile up AddWithValue entries
                            // under the same names.
                            using (SQLiteCommand cmd = new SQLiteCommand(sql, conn, transaction))
                            {
                                AddParameters(cmd, entity, properties2);
                                totalAffected += cmd.ExecuteNonQuery();
                            }
                        }
                        transaction.Commit();
                        return totalAffected;
                    }
                    catch
                    {
                        // Rollback undoes the rows already inserted in this batch, and the bare
                        // throw keeps the original exception and its stack trace.
                        transaction.Rollback();
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// 更新数据
        /// </summary>
        /// <typeparam name="T">实体类型</typeparam>
        /// <param name="databasePath">数据库文件路径</param>
        /// <param name="entity">实体对象</param>
        /// <param name="password">数据库密码（可选）</param>
        /// <param name="whereExpression">WHERE条件表达式</param>
        /// <returns>影响的行数</returns>
        public static int Update<T>(string databasePath, T entity, string password = null, Func<T, bool> whereExpression = null)
        {
            string tableName = GetTableName<T>();
            PropertyInfo[] properties = GetProperties<T>();
            PropertyInfo keyProperty = GetKeyProperty<T>();

            // 过滤掉主键
            var nonKeyProperties = properties.Where(p => p != keyProperty).ToArray();

            // The SET list covers every non-key property, so a property that is null writes NULL
            // instead of being skipped. For Books the list is Name = @Name.
            string setClause = string.Join(", ", nonKeyProperties.Select(p => p.Name + " = @" + p.Name));

            // Without a predicate, the row is chosen by the key value held in entity itself.
            if (whereExpression == null)
            {
                string whereClause = keyProperty.Name + " = @" + keyProperty.Name;
                string sql = $"UPDATE {tableName} SET {setClause} WHERE {whereClause}";

                // No property list is passed, so the private ExecuteNonQuery binds every property,
                // the key included, and that supplies the key placeholder in the WHERE. Example:
                // Books { Id = 3, Name = "x" } gives UPDATE users SET Name = @Name WHERE Id = @Id,
                // which changes row 3 only.
                return ExecuteNonQuery(databasePath, password, sql, entity);
            }

            // 条件表达式在内存中求值，逐行按主键更新
            List<T> matched = ExecuteQuery<T>(databasePath, password, $"SELECT * FROM {tableName} WHERE {GenerateWhereClause(whereExpression)}")
                .Where(whereExpression)
                .ToList();
            // matched holds the mapped rows that the predicate accepted. They were read on a
            // separate connection before the transaction below begins, so the transaction holds
            // only the writes.
            string updateSql = $"UPDATE {tableName} SET {setClause} WHERE {keyProperty.Name} = @{keyProperty.Name}";

            // All writes share one transaction, so a failure on any row rolls back the rows
            // already updated and rethrows.
            using (SQLiteConnection conn = new SQLiteConnection(GetConnectionString(databasePath, password)))
            {
                conn.Open();
                using (SQLiteTransaction transaction = conn.BeginTransaction())
                {
                    try
                    {
                        int totalAffected = 0;
                        // Each matched row is updated through its own key, and every one of them
                        // gets the same non-key values, taken from entity and not from the row.
                        // Example: if the predicate matches rows 2 and 5, both end up with
                        // entity's Name, and 2 is returned.
                        foreach (var row in matched)
                        {
                            using (SQLiteCommand cmd = new SQLiteCommand(updateSql, conn, transaction))
                            {
                                // Only non-key properties are bound from entity. The key parameter
                                // comes from the row on the next line, so entity's own key value
                                // plays no part on this path.
                                AddParameters(cmd, entity, nonKeyProperties);
                                // A null key is bound as DBNull. Under = it matches no row, so
                                // that row adds 0 to the total.
                                cmd.Parameters.AddWithValue("@" + keyProperty.Name, keyProperty.GetValue(row) ?? DBNull.Value);
                                totalAffected += cmd.ExecuteNonQuery();
                            }
                        }
                        transaction.Commit();
                        return totalAffected;
                    }
                    catch
                    {
                        transaction.Rollback();
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// 删除数据
        /// </summary>
        /// <typeparam name="T">实体类型</typeparam>
        /// <param name="databasePath">数据库文件路径</param>
        /// <param name="password">数据库密码（可选）</param>
        /// <param name="whereExpression">WHERE条件表达式</param>
        /// <returns>影响的行数</returns>
        public static int Delete<T>(string databasePath, string password = null, Func<T, bool> whereExpression = null)
        {
            string tableName = GetTableName<T>();
            string whereClause = GenerateWhereClause(whereExpression);

            if (whereExpression == null)
            {
                // Without a predicate, the condition from GenerateWhereClause is 1=1. That deletes
                // every row of the table and returns the number deleted.
                string sql = $"DELETE FROM {tableName} WHERE {whereClause}";

                // This is the public overload: path, SQL and password, with no parameters.
                return ExecuteNonQuery(databasePath, sql, password);
            }

            // 条件表达式在内存中求值，逐行按主键删除
            PropertyInfo keyProperty = GetKeyProperty<T>();
            // The predicate runs in memory over every row the query returns, after MapToEntity has
            // built it. Rows are judged by their mapped values, so a column that failed to convert
            // shows up as the property's default.
            List<T> matched = ExecuteQuery<T>(databasePath, password, $"SELECT * FROM {tableName} WHERE {whereClause}")
                .Where(whereExpression)
                .ToList();
            // The placeholder is always @Id, whatever the key property is called. The binding
            // below uses the same fixed name.
            string deleteSql = $"DELETE FROM {tableName} WHERE {keyProperty.Name} = @Id";

            using (SQLiteConnection conn = new SQLiteConnection(GetConnectionString(databasePath, password)))
            {
                conn.Open();
                using (SQLiteTransaction transaction = conn.BeginTransaction())
                {
                    try
                    {
                        int totalAffected = 0;
                        // One row is deleted per matched key, all in a single transaction. An
                        // empty match list commits nothing and returns 0.
                        foreach (var row in matched)
                        {
                            using (SQLiteCommand cmd = new SQLiteCommand(deleteSql, conn, transaction))
                            {
                                // A null key binds DBNull and deletes nothing, because = NULL
                                // never holds in SQL.
                                cmd.Parameters.AddWithValue("@Id", keyProperty.GetValue(row) ?? DBNull.Value);
                                totalAffected += cmd.ExecuteNonQuery();
                            }
                        }
                        transaction.Commit();
                        return totalAffected;
                    }
                    catch
                    {
                        transaction.Rollback();
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// 根据ID删除数据
        /// </summary>
        /// <typeparam name="T">实体类型</typeparam>
        /// <param name="databasePath">数据库文件路径</param>
        /// <param name="id">主键值</param>
        /// <param name="password">数据库密码（可选）</param>
        /// <returns>影响的行数</returns>
        public static int DeleteById<T>(string databasePath, object id, string password = null)
        {
            string tableName = GetTableName<T>();
            PropertyInfo keyProperty = GetKeyProperty<T>();
            string connectionString = GetConnectionString(databasePath, password);
            // The key column comes from GetKeyProperty: a [Key] property, then Id, then the first
            // property. The placeholder is fixed as @Id.
            string sql = $"DELETE FROM {tableName} WHERE {keyProperty.Name} = @Id";

            using (SQLiteConnection conn = new SQLiteConnection(connectionString))
            {
                conn.Open();
                using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@Id", id);
                    // The result is the number of deleted rows: 0 when no row has that key, and at
                    // most 1 when the key column is the table's primary key.
                    return cmd.ExecuteNonQuery();
                }
            }
        }

        #endregion

        #region 查询操作

        /// <summary>
        /// 查询所有数据
        /// </summary>
        /// <typeparam name="T">实体类型</typeparam>
        /// <param name="databasePath">数据库文件路径</param>
        /// <param name="password">数据库密码（可选）</param>
        /// <returns>实体对象列表</returns>
        public static List<T> SelectAll<T>(string databasePath, string password = null)
        {
            string tableName = GetTableName<T>();
            // There is no ORDER BY, so rows come back in whatever order SQLite returns them.
            string sql = $"SELECT * FROM {tableName}";

            // MapToEntity matches columns to properties by name. Extra columns are ignored, and
            // properties with no column keep their defaults.
            return ExecuteQuery<T>(databasePath, password, sql);
        }

        /// <summary>
        /// 条件查询
        /// </summary>
        /// <typeparam name="T">实体类型</typeparam>
        /// <param name="databasePath">数据库文件路径</param>
        /// <param name="password">数据库密码（可选）</param>
        /// <param name="whereExpression">WHERE条件表达式</param>
        /// <returns>实体对象列表</returns>
        public static List<T> Select<T>(string databasePath, string password = null, Func<T, bool> whereExpression = null)
        {
            string tableName = GetTableName<T>();
            string whereClause = GenerateWhereClause(whereExpression);

            // The SQL condition comes from GenerateWhereClause. When a predicate is given, it is
            // also applied in memory to the mapped rows, so the result holds only rows it accepts.
            string sql = $"SELECT * FROM {tableName} WHERE {whereClause}";
            List<T> rows = ExecuteQuery<T>(databasePath, password, sql);
            // Without a predicate, the list from ExecuteQuery is returned as it is. With one, a
            // new filtered list is built, which may be empty.
            return whereExpression != null ? rows.Where(whereExpression).ToList() : rows;
        }

        /// <summary>
        /// 根据属性值查询
        /// </summary>
        /// <typeparam name="T">实体类型</typeparam>
        /// <param name="databasePath">数据库文件路径</param>
        /// <param name="propertyName">属性名</param>
        /// <param name="value">属性值</param>
        /// <param name="password">数据库密码（可选）</param>
        /// <returns>实体对象列表</returns>
        public static List<T> SelectByProperty<T>(string databasePath, string propertyName, object value, string password = null)
        {
            string tableName = GetTableName<T>();
            // propertyName is wrapped in double quotes, and any quote inside it is doubled, so
            // SQLite reads it as one identifier: a"b becomes "a""b". A null name is turned into an
            // empty string before quoting.
            string quotedColumn = "\"" + (propertyName ?? string.Empty).Replace("\"", "\"\"") + "\"";
            // The value goes in as a parameter and never into the SQL text.
            string sql = $"SELECT * FROM {tableName} WHERE {quotedColumn} = @value";

            // A null value is bound as DBNull. Because = NULL matches no row, passing null finds
            // nothing rather than the rows whose column is NULL.
            var parameter = new SQLiteParameter("@value", value ?? DBNull.Value);
            return ExecuteQuery<T>(databasePath, password, sql, parameter);
        }

        /// <summary>
        /// 根据ID查询单个实体
        /// </summary>
        /// <typeparam name="T">实体类型</typeparam>
        /// <param name="databasePath">数据库文件路径</param>
        /// <param name="id">主键值</param>
        /// <param name="password">数据库密码（可选）</param>
        /// <returns>实体对象</returns>
        public static T SelectById<T>(string databasePath, object id, string password = null)
        {
            string tableName = GetTableName<T>();
            PropertyInfo keyProperty = GetKeyProperty<T>();
            string connectionString = GetConnectionString(databasePath, password);
            // The key is looked up the same way as in DeleteById, with the fixed @Id placeholder.
            string sql = $"SELECT * FROM {tableName} WHERE {keyProperty.Name} = @Id";

            using (SQLiteConnection conn = new SQLiteConnection(connectionString))
            {
                conn.Open();
                using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@Id", id);
                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        // Only the first row is read. When the key column is a primary key, there
                        // is at most one row.
                        if (reader.Read())
                        {
                            return MapToEntity<T>(reader);
                        }
                    }
                }
            }

            // When no row matches, the result is default(T): null for a class, or a zero-filled
            // value for a struct.
            return default(T);
        }

        #endregion

        #region 原始SQL操作

        /// <summary>
        /// 执行DataTable查询
        /// </summary>
        /// <param name="databasePath">数据库文件路径</param>
        /// <param name="sql">SQL语句</param>
        /// <param name="password">数据库密码（可选）</param>
        /// <param name="parameters">参数</param>
        /// <returns>DataTable</returns>
        public static DataTable ExecuteDataTable(string databasePath, string sql, string password = null, params SQLiteParameter[] parameters)
        {
            using (SQLiteConnection conn = new SQLiteConnection(GetConnectionString(databasePath, password)))
            {
                conn.Open();
                using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                {
                    // The null check is needed because callers may pass null explicitly for the
                    // params array. Leaving the arguments out gives an empty array instead.
                    if (parameters != null)
                    {
                        // The caller's SQLiteParameter objects are added directly, so their names
                        // must match the placeholders in sql.
                        cmd.Parameters.AddRange(parameters);
                    }
                    using (SQLiteDataAdapter adapter = new SQLiteDataAdapter(cmd))
                    {
                        DataTable dataTable = new DataTable();
                        // Fill reads every result row into the table, and the table stays usable
                        // after the connection is disposed. Its columns follow the query's result
                        // set.
                        adapter.Fill(dataTable);
                        return dataTable;
                    }
                }
            }
        }

        /// <summary>
        /// 查询一行一列（返回object类型）
        /// </summary>
        /// <param name="databasePath">数据库文件路径</param>
        /// <param name="sql">SQL语句</param>
        /// <param name="password">数据库密码（可选）</param>
        /// <param name="parameters">参数</param>
        /// <returns>查询结果（object类型）</returns>
        public static object ExecuteScalar(string databasePath, string sql, string password = null, params SQLiteParameter[] parameters)
        {
            using (SQLiteConnection conn = new SQLiteConnection(GetConnectionString(databasePath, password)))
            {
                conn.Open();
                using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                {
                    if (parameters != null)
                    {
                        cmd.Parameters.AddRange(parameters);
                    }
                    // This returns the first column of the first row. If there are no rows the
                    // result is null, and a NULL value comes back as DBNull.
                    return cmd.ExecuteScalar();
                }
            }
        }

        /// <summary>
        /// 执行非查询操作（INSERT, UPDATE, DELETE）
        /// </summary>
        /// <param name="databasePath">数据库文件路径</param>
        /// <param name="sql">SQL语句</param>
        /// <param name="password">数据库密码（可选）</param>
        /// <param name="parameters">参数</param>
        /// <returns>影响的行数</returns>
        public static int ExecuteNonQuery(string databasePath, string sql, string password = null, params SQLiteParameter[] parameters)
        {
            using (SQLiteConnection conn = new SQLiteConnection(GetConnectionString(databasePath, password)))
            {
                conn.Open();
                using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                {
                    if (parameters != null)
                    {
                        cmd.Parameters.AddRange(parameters);
                    }
                    // This returns the count the driver reports for the statement, which for
                    // INSERT, UPDATE and DELETE is the number of affected rows.
                    return cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// 执行泛型非查询操作（INSERT, UPDATE, DELETE）
        /// </summary>
        /// <typeparam name="T">实体类型</typeparam>
        /// <param name="databasePath">数据库文件路径</param>
        /// <param name="password">数据库密码（可选）</param>
        /// <param name="sql">SQL语句</param>
        /// <param name="entity">实体对象</param>
        /// <param name="properties">属性数组（可选）</param>
        /// <returns>影响的行数</returns>
        private static int ExecuteNonQuery<T>(string databasePath, string password, string sql, T entity, PropertyInfo[] properties = null)
        {
            // The argument order here is path, password and then SQL, unlike the public
            // ExecuteNonQuery.
            using (SQLiteConnection conn = new SQLiteConnection(GetConnectionString(databasePath, password)))
            {
                conn.Open();
                using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                {
                    // With no list, every read-write property of T is bound as "@" plus its name,
                    // so sql may refer to any of them, as the key-based Update path does.
                    if (properties == null)
                    {
                        properties = GetProperties<T>();
                    }
                    AddParameters(cmd, entity, properties);
                    return cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// 执行GenericQuery查询操作
        /// </summary>
        /// <typeparam name="T">实体类型</typeparam>
        /// <param name="databasePath">数据库文件路径</param>
        /// <param name="password">数据库密码（可选）</param>
        /// <param name="sql">SQL语句</param>
        /// <param name="parameters">参数</param>
        /// <returns>实体对象列表</returns>
        private static List<T> ExecuteQuery<T>(string databasePath, string password, string sql, params SQLiteParameter[] parameters)
        {
            // The list is filled while the reader is open and returned after the connection
            // closes. A query with no rows gives an empty list, never null.
            List<T> result = new List<T>();

            using (SQLiteConnection conn = new SQLiteConnection(GetConnectionString(databasePath, password)))
            {
                conn.Open();
                using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                {
                    if (parameters != null)
                    {
                        cmd.Parameters.AddRange(parameters);
                    }
                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Each row becomes a new T through MapToEntity, read from the reader's
                            // current row.
                            result.Add(MapToEntity<T>(reader));
                        }
                    }
                }
            }

            return result;
        }

        #endregion

        #region 辅助方法

        /// <summary>
        /// 将SQLiteDataReader映射到实体对象
        /// </summary>
        /// <typeparam name="T">实体类型</typeparam>
        /// <param name="reader">数据读取器</param>
        /// <returns>实体对象</returns>
        internal static T MapToEntity<T>(SQLiteDataReader reader)
        {
            // T needs a public parameterless constructor. Without one, CreateInstance throws, and
            // because the call is outside the try, the exception leaves this method.
            T entity = Activator.CreateInstance<T>();
            // The property list is fetched again for every row, so reflection runs once per row
            // read.
            PropertyInfo[] properties = GetProperties<T>();

            foreach (PropertyInfo property in properties)
            {
                try
                {
                    // The column is looked up by the property's exact name. A missing column
                    // throws, and the catch below turns that into keeping the default.
                    object value = reader[property.Name];
                    // A NULL column is skipped, so the property keeps whatever value the
                    // constructor gave it.
                    if (value != DBNull.Value)
                    {
                        // 类型转换
                        object convertedValue = Convert.ChangeType(value, Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType);
                        // The conversion above targets the underlying type of a nullable property,
                        // because ChangeType cannot convert to Nullable<T> directly. Example: an
                        // INTEGER column read as long 5 for an int? property converts to int 5,
                        // and SetValue stores it in the int? property. A TEXT value for a DateTime
                        // property is parsed by ChangeType.
                        property.SetValue(entity, convertedValue);
                    }
                }
                catch
                {
                    // 忽略转换错误，保持默认值
                }
            }

            return entity;
        }

        /// <summary>
        /// 添加参数到命令
        /// </summary>
        /// <typeparam name="T">实体类型</typeparam>
        /// <param name="command">数据库命令</param>
        /// <param name="entity">实体对象</param>
        /// <param name="properties">属性数组</param>
        private static void AddParameters<T>(SQLiteCommand command, T entity, PropertyInfo[] properties)
        {
            // Each property becomes a parameter named "@" plus its name, which matches the
            // placeholders that Insert, InsertBatch and Update build. A null value is bound as
            // DBNull, so the column gets NULL.
            foreach (PropertyInfo property in properties)
            {
                // GetValue needs an instance, so a null entity makes this call throw.
                object value = property.GetValue(entity);
                command.Parameters.AddWithValue("@" + property.Name, value ?? DBNull.Value);
            }
        }
        /// <summary>
        /// 获取表名（类型名）
        /// </summary>
        /// <typeparam name="T">实体类型</typeparam>
        /// <returns>表名</returns>
        private static string GetTableName<T>()
        {
            // Example: a class Orders without the attribute maps to "orders", while Books with
            // [Table("users")] maps to "users". The result goes into SQL unquoted, so it must be a
            // plain identifier.
            Type type = typeof(T);
            // 如果有TableAttribute，使用它指定的名称，否则使用小写类名
            return type.GetCustomAttribute<TableAttribute>()?.Name ?? type.Name.ToLower();
        }

        /// <summary>
        /// 获取实体类型的所有属性
        /// </summary>
        /// <typeparam name="T">实体类型</typeparam>
        /// <returns>属性数组</returns>
        private static PropertyInfo[] GetProperties<T>()
        {
            // Only public instance properties with both a getter and a setter count. Read-only and
            // write-only properties never become columns or parameters. The CREATE TABLE column
            // order and the fallback key both follow the order in which reflection returns the
            // properties.
            Type type = typeof(T);
            // 获取所有可读写的公共属性
            return type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                      .Where(p => p.CanRead && p.CanWrite)
                      .ToArray();
        }

        /// <summary>
        /// 获取主键属性（默认查找Id属性或带有KeyAttribute的属性）
        /// </summary>
        /// <typeparam name="T">实体类型</typeparam>
        /// <returns>主键属性</returns>
        private static PropertyInfo GetKeyProperty<T>()
        {
            // The key is chosen in this order: the first property with [Key], then a property
            // named Id in any casing such as id or ID, then the first read-write property. A type
            // with no read-write property gives null.
            var properties = GetProperties<T>();

            // 先查找带有KeyAttribute的属性
            var keyProp = properties.FirstOrDefault(p => p.GetCustomAttribute<KeyAttribute>() != null);
            if (keyProp != null)
                return keyProp;

            // 再查找名为Id的属性（不区分大小写）
            keyProp = properties.FirstOrDefault(p => p.Name.Equals("Id", StringComparison.OrdinalIgnoreCase));
            if (keyProp != null)
                return keyProp;

            // 最后返回第一个属性
            return properties.FirstOrDefault();
        }

        /// <summary>
        /// 生成创建表的SQL语句
        /// </summary>
        /// <typeparam name="T">实体类型</typeparam>
        /// <returns>SQL语句</returns>
        private static string GenerateCreateTableSql<T>()
        {
            string tableName = GetTableName<T>();
            PropertyInfo[] properties = GetProperties<T>();
            PropertyInfo keyProperty = GetKeyProperty<T>();

            List<string> columns = new List<string>();

            // Each column is named after its property and typed by GetSqliteType. Only the key
            // gets a constraint; no other column gets NOT NULL or UNIQUE.
            foreach (PropertyInfo property in properties)
            {
                string columnName = property.Name;
                string sqliteType = GetSqliteType(property.PropertyType);
                bool isKeyProperty = property == keyProperty;
                // Only keys of exactly int or long get AUTOINCREMENT, which is the same test
                // IsAutoIncrementKey uses in Insert. An int? key gets PRIMARY KEY alone.
                bool isAutoIncrementKey = isKeyProperty &&
                    (property.PropertyType == typeof(int) || property.PropertyType == typeof(long));

                string columnDef = columnName + " " + sqliteType;
                if (isKeyProperty)
                {
                    columnDef += " PRIMARY KEY";
                    if (isAutoIncrementKey)
                    {
                        columnDef += " AUTOINCREMENT";
                    }
                }

                columns.Add(columnDef);
            }

            // Example for Books: CREATE TABLE IF NOT EXISTS users (Id INTEGER PRIMARY KEY
            // AUTOINCREMENT, Name TEXT).
            return $"CREATE TABLE IF NOT EXISTS {tableName} ({string.Join(", ", columns)})";
        }

        /// <summary>
        /// 根据C#类型获取SQLite类型
        /// </summary>
        /// <param name="type">C#类型</param>
        /// <returns>SQLite类型</returns>
        private static string GetSqliteType(Type type)
        {
            // Integer types map to INTEGER, floating types and decimal to REAL, and bool to
            // INTEGER, nullable ones as their underlying type. Everything else, DateTime included,
            // is stored as TEXT.
            type = Nullable.GetUnderlyingType(type) ?? type;
            // Only these four integer types map to INTEGER. Others such as uint, ulong, sbyte and
            // ushort fall through to TEXT.
            if (type == typeof(int) || type == typeof(long) || type == typeof(short) || type == typeof(byte))
                return "INTEGER";
            if (type == typeof(float) || type == typeof(double) || type == typeof(decimal))
                return "REAL";
            if (type == typeof(bool))
                return "INTEGER"; // SQLite用INTEGER表示布尔值
            if (type == typeof(DateTime))
                return "TEXT";    // SQLite没有专门的DateTime类型，用TEXT存储
            return "TEXT";
        }

        /// <summary>
        /// 生成WHERE子句
        /// </summary>
        /// <typeparam name="T">实体类型</typeparam>
        /// <param name="whereExpression">条件表达式</param>
        /// <returns>WHERE子句</returns>
        private static string GenerateWhereClause<T>(Func<T, bool> whereExpression)
        {
            // A null predicate gives 1=1, a condition true for every row, so the callers' WHERE
            // text stays valid.
            if (whereExpression == null)
                return "1=1";

            try
            {
                T entity = Activator.CreateInstance<T>();
                var properties = GetProperties<T>();
                return "1=1"; // 简化处理
            }
            catch
            {
                return "1=1";
            }
        }

        /// <summary>
        /// 检查是否为自增主键
        /// </summary>
        /// <param name="property">属性信息</param>
        /// <returns>是否为自增主键</returns>
        private static bool IsAutoIncrementKey(PropertyInfo property)
        {
            // This checks only the type, not whether the property is the key. Callers pair it with
            // a key comparison, as Insert does. int? and every other type return false.
            return property.PropertyType == typeof(int) || property.PropertyType == typeof(long);
        }



        #endregion

        #region 通过原始SQL执行操作

        /// <summary>
        /// 执行非查询操作（UPDATE, DELETE等）
        /// </summary>
        /// <param name="databasePath">数据库文件路径</param>
        /// <param name="sql">SQL语句</param>
        /// <param name="password">数据库密码（可选）</param>
        /// <param name="parameters">参数字典</param>
        /// <returns>影响的行数</returns>
        public static int UpdateToSql(string databasePath, string sql, string password = null, Dictionary<string, object> parameters = null)
        {
            // Any parameterized statement that returns no rows works here. UpdateToSql and
            // DeleteToSql differ only in their names.
            return ExecuteNonQueryWithDictionary(databasePath, sql, password, parameters);
        }

        /// <summary>
        /// 执行DELETE操作
        /// </summary>
        /// <param name="databasePath">数据库文件路径</param>
        /// <param name="sql">SQL语句</param>
        /// <param name="password">数据库密码（可选）</param>
        /// <param name="parameters">参数字典</param>
        /// <returns>影响的行数</returns>
        public static int DeleteToSql(string databasePath, string sql, string password = null, Dictionary<string, object> parameters = null)
        {
            // This uses the same helper as UpdateToSql, so an UPDATE passed here runs just the
            // same.
            return ExecuteNonQueryWithDictionary(databasePath, sql, password, parameters);
        }

        /// <summary>
        /// 执行SELECT操作
        /// </summary>
        /// <param name="databasePath">数据库文件路径</param>
        /// <param name="sql">SQL语句</param>
        /// <param name="password">数据库密码（可选）</param>
        /// <param name="parameters">参数字典</param>
        /// <returns>DataTable</returns>
        public static DataTable SelectToSql(string databasePath, string sql, string password = null, Dictionary<string, object> parameters = null)
        {
            // The whole result set is loaded into a DataTable whose columns follow the query.
            return ExecuteDataTableWithDictionary(databasePath, sql, password, parameters);
        }

        /// <summary>
        /// 执行SELECT操作获取一个单个值
        /// </summary>
        /// <param name="databasePath">数据库文件路径</param>
        /// <param name="sql">SQL语句</param>
        /// <param name="password">数据库密码（可选）</param>
        /// <param name="parameters">参数字典</param>
        /// <returns>查询结果（object类型）</returns>
        public static object SelectScalarToSql(string databasePath, string sql, string password = null, Dictionary<string, object> parameters = null)
        {
            // This returns the first column of the first row, or null when the query returns no
            // rows.
            return ExecuteScalarWithDictionary(databasePath, sql, password, parameters);
        }

        /// <summary>
        /// 执行通用SELECT操作并返回实体对象列表
        /// </summary>
        /// <typeparam name="T">实体类型</typeparam>
        /// <param name="databasePath">数据库文件路径</param>
        /// <param name="sql">SQL语句</param>
        /// <param name="password">数据库密码（可选）</param>
        /// <param name="parameters">参数字典</param>
        /// <returns>实体对象列表</returns>
        public static List<T> SelectToSql<T>(string databasePath, string sql, string password = null, Dictionary<string, object> parameters = null)
        {
            // Rows are mapped as in the entity queries: any SELECT whose column names match
            // property names fills those properties.
            return ExecuteQueryWithDictionary<T>(databasePath, password, sql, parameters);
        }

        /// <summary>
        /// 批量执行SQL命令
        /// </summary>
        /// <param name="databasePath">数据库文件路径</param>
        /// <param name="sqlCommands">SQL命令列表</param>
        /// <param name="password">数据库密码（可选）</param>
        /// <returns>总影响行数</returns>
        public static int ExecuteBatchToSql(string databasePath, List<SqlCommand> sqlCommands, string password = null)
        {
            // All commands share one connection and one transaction and run in list order. The
            // first failure rolls back every earlier command and rethrows.
            using (SQLiteConnection conn = new SQLiteConnection(GetConnectionString(databasePath, password)))
            {
                conn.Open();
                using (SQLiteTransaction transaction = conn.BeginTransaction())
                {
                    try
                    {
                        int totalAffected = 0;
                        // A null list throws during enumeration inside the try, so the rollback
                        // still runs before the exception leaves. An empty list commits and
                        // returns 0.
                        foreach (var cmdInfo in sqlCommands)
                        {
                            using (SQLiteCommand cmd = new SQLiteCommand(cmdInfo.Sql, conn, transaction))
                            {
                                if (cmdInfo.Parameters != null)
                                {
                                    // The caller's parameter objects are added as they are, so
                                    // their names must match the placeholders in that command's
                                    // Sql.
                                    cmd.Parameters.AddRange(cmdInfo.Parameters);
                                }
                                // The total adds up each statement's reported count. A statement
                                // that changes nothing adds 0.
                                totalAffected += cmd.ExecuteNonQuery();
                            }
                        }
                        transaction.Commit();
                        return totalAffected;
                    }
                    catch
                    {
                        transaction.Rollback();
                        throw;
                    }
                }
            }
        }


        /// <summary>
        /// 执行非查询操作（INSERT, UPDATE, DELETE）
        /// </summary>
        /// <param name="databasePath">数据库文件路径</param>
        /// <param name="sql">SQL语句</param>
        /// <param name="password">数据库密码（可选）</param>
        /// <param name="parameters">参数字典</param>
        /// <returns>影响的行数</returns>
        private static int ExecuteNonQueryWithDictionary(string databasePath, string sql, string password = null, Dictionary<string, object> parameters = null)
        {
            using (SQLiteConnection conn = new SQLiteConnection(GetConnectionString(databasePath, password)))
            {
                conn.Open();
                using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                {
                    if (parameters != null)
                    {
                        foreach (var param in parameters)
                        {
                            // Keys are used as parameter names exactly as given, so each key must
                            // match a placeholder in sql, for example "@name" for @name. Null
                            // values are bound as DBNull.
                            cmd.Parameters.AddWithValue(param.Key, param.Value ?? DBNull.Value);
                        }
                    }
                    return cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// 执行DataTable查询
        /// </summary>
        /// <param name="databasePath">数据库文件路径</param>
        /// <param name="sql">SQL语句</param>
        /// <param name="password">数据库密码（可选）</param>
        /// <param name="parameters">参数字典</param>
        /// <returns>DataTable</returns>
        private static DataTable ExecuteDataTableWithDictionary(string databasePath, string sql, string password = null, Dictionary<string, object> parameters = null)
        {
            using (SQLiteConnection conn = new SQLiteConnection(GetConnectionString(databasePath, password)))
            {
                conn.Open();
                using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                {
                    if (parameters != null)
                    {
                        foreach (var param in parameters)
                        {
                            // The binding is the same as in ExecuteNonQueryWithDictionary: keys as
                            // given, null as DBNull.
                            cmd.Parameters.AddWithValue(param.Key, param.Value ?? DBNull.Value);
                        }
                    }
                    using (SQLiteDataAdapter adapter = new SQLiteDataAdapter(cmd))
                    {
                        DataTable dataTable = new DataTable();
                        // Fill loads every row before the connection is disposed, so the table can
                        // be used after this method returns.
                        adapter.Fill(dataTable);
                        return dataTable;
                    }
                }
            }
        }

        /// <summary>
        /// 查询一行一列（返回object类型）
        /// </summary>
        /// <param name="databasePath">数据库文件路径</param>
        /// <param name="sql">SQL语句</param>
        /// <param name="password">数据库密码（可选）</param>
        /// <param name="parameters">参数字典</param>
        /// <returns>查询结果（object类型）</returns>
        private static object ExecuteScalarWithDictionary(string databasePath, string sql, string password = null, Dictionary<string, object> parameters = null)
        {
            using (SQLiteConnection conn = new SQLiteConnection(GetConnectionString(databasePath, password)))
            {
                conn.Open();
                using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                {
                    if (parameters != null)
                    {
                        foreach (var param in parameters)
                        {
                            cmd.Parameters.AddWithValue(param.Key, param.Value ?? DBNull.Value);
                        }
                    }
                    // The result is null when the query returns no rows, and DBNull when the first
                    // value is NULL.
                    return cmd.ExecuteScalar();
                }
            }
        }

        /// <summary>
        /// 执行查询并返回实体对象列表
        /// </summary>
        /// <typeparam name="T">实体类型</typeparam>
        /// <param name="databasePath">数据库文件路径</param>
        /// <param name="password">数据库密码（可选）</param>
        /// <param name="sql">SQL语句</param>
        /// <param name="parameters">参数字典</param>
        /// <returns>实体对象列表</returns>
        private static List<T> ExecuteQueryWithDictionary<T>(string databasePath, string password, string sql, Dictionary<string, object> parameters = null)
        {
            List<T> result = new List<T>();

            using (SQLiteConnection conn = new SQLiteConnection(GetConnectionString(databasePath, password)))
            {
                conn.Open();
                using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                {
                    if (parameters != null)
                    {
                        foreach (var param in parameters)
                        {
                            // The binding is the same as in the other dictionary helpers. The loop
                            // below then maps rows exactly as ExecuteQuery does.
                            cmd.Parameters.AddWithValue(param.Key, param.Value ?? DBNull.Value);
                        }
                    }
                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            result.Add(MapToEntity<T>(reader));
                        }
                    }
                }
            }

            // A query with no rows gives an empty list, never null.
            return result;
        }
        #endregion
    }

    #region 属性特性定义

    /// <summary>
    /// 表名特性，用于指定实体对应的数据库表名
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class TableAttribute : Attribute
    {
        /// <summary>
        /// 表名
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="name">表名</param>
        public TableAttribute(string name)
        {
            // A null name makes GetTableName fall back to the lower-cased class name.
            Name = name;
        }
    }

    /// <summary>
    /// 主键特性，用于标识主键属性
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class KeyAttribute : Attribute
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        public KeyAttribute()
        {
        }
    }
    #endregion

    /// <summary>
    /// 用户实体类示例
    /// </summary>
    [Table("users")]
    public class Books
    {
        /// <summary>
        /// 主键
        /// </summary>
        [Key]
        public int Id { get; set; }

        /// <summary>
        /// 姓名
        /// </summary>
        public string Name { get; set; }

    }
}
