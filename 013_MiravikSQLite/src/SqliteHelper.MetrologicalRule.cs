/*
 * These are local SQLite helpers for the metrological-rule database: connection creation, optional
 * encryption at create time, table creation from the MetrologicalRuleData type, a transactional
 * batch execute and an async reader. Every path builds its connection string from the same path
 * and password pair, so the same password has to be passed to each call.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.Threading.Tasks;
using Miravik.SQLite.MetrologicalRule;

namespace Miravik.SQLite
{
    /// <summary>
    /// 计量规则本地库（Data\{规则ID}.db）用到的连接、建库建表和批量写入。
    /// </summary>
    public static partial class SqliteHelper
    {
        /// <summary>
        /// 创建（未打开的）数据库连接；有密码时按密码打开。
        /// </summary>
        public static SQLiteConnection CreateConnection(string databasePath, string password = null)
        {
            return new SQLiteConnection(GetConnectionString(databasePath, password));
        }

        /// <summary>
        /// 创建数据库文件（已存在时不动）；给了密码时建成加密库。
        /// </summary>
        public static void CreateDatabase(string databasePath, string password = null)
        {
            // Null and empty passwords both take the plain branch, so an empty string never yields
            // an encrypted database.
            if (string.IsNullOrEmpty(password))
                CreateDatabaseIfNotExists(databasePath);
            else
                CreateEncryptedDatabaseIfNotExists(databasePath, password);
        }

        /// <summary>
        /// 创建计量规则数据表 MetrologicalRuleData（如果不存在）。
        /// </summary>
        public static void CreateMetrologicalRuleDataTable(string databasePath, string password = null)
        {
            CreateTableIfNotExists<MetrologicalRuleData>(databasePath, password);
        }

        /// <summary>
        /// 在一个连接、一个事务内对每一项执行同一条语句；参数由 buildParameters(命令, 项) 给出。
        /// 任一项失败时整批回滚并抛出。
        /// </summary>
        /// <returns>影响的总行数</returns>
        public static int ExecuteNonQueryWithTransaction(string databasePath, string sql, List<object> items,
            SQLiteParameter[] parameters, Func<SQLiteCommand, object, SQLiteParameter[]> buildParameters, string password = null)
        {
            int affected = 0;
            using (SQLiteConnection conn = CreateConnection(databasePath, password))
            {
                conn.Open();
                using (SQLiteTransaction transaction = conn.BeginTransaction())
                using (SQLiteCommand cmd = new SQLiteCommand(sql, conn, transaction))
                {
                    try
                    {
                        // A null item list counts as empty: no statement runs, the empty
                        // transaction still commits, and 0 is returned.
                        foreach (object item in items ?? new List<object>())
                        {
                            // Parameters are cleared per item so the previous item's values never
                            // carry over; when buildParameters is null, the same parameters array
                            // is re-added for every item.
                            cmd.Parameters.Clear();
                            SQLiteParameter[] values = buildParameters != null ? buildParameters(cmd, item) : parameters;
                            if (values != null) cmd.Parameters.AddRange(values);
                            // Row counts add up across statements; for example, three updates
                            // touching 2, 0 and 1 rows return 3.
                            affected += cmd.ExecuteNonQuery();
                        }
                        transaction.Commit();
                    }
                    catch
                    {
                        // Rollback undoes the statements already run for earlier items, then the
                        // original exception propagates.
                        transaction.Rollback();
                        throw;
                    }
                }
            }
            return affected;
        }

        /// <summary>
        /// 在已打开的连接上执行查询，返回读取器（由调用方释放）。
        /// </summary>
        public static async Task<SQLiteDataReader> ExecuteReaderAsync(SQLiteConnection connection, string sql, params SQLiteParameter[] parameters)
        {
            // The command is not disposed here; the connection must already be open and must stay
            // open while the reader is in use.
            var cmd = new SQLiteCommand(sql, connection);
            if (parameters != null) cmd.Parameters.AddRange(parameters);
            DbDataReader reader = await cmd.ExecuteReaderAsync(System.Data.CommandBehavior.Default).ConfigureAwait(false);
            return (SQLiteDataReader)reader;
        }
    }

    /// <summary>
    /// 查询结果到 .NET 对象的映射。
    /// </summary>
    public static class SqliteQueryHelper
    {
        /// <summary>
        /// 把读取器当前行按属性名映射为 T（与 SqliteHelper 的实体映射相同）。
        /// </summary>
        public static T MapToNetObject<T>(SQLiteDataReader reader)
        {
            return SqliteHelper.MapToEntity<T>(reader);
        }
    }
}
