/*
 * Static helpers that run SQL against one of several password-protected SQLite files kept under
 * Resources\data beside the project directory. Each execute method first calls IfConnectionString,
 * which picks a database by running the given statement as a scalar query against each file in
 * turn. It then opens a fresh connection, lets PrepareCommand set the text, timeout and
 * parameters, and runs the statement. Errors are caught inside the methods and turned into return
 * values: an empty DataSet, false, null or -99.
 */
using System;
using System.Data.SQLite;
using System.Data;



namespace Miravik.SQLite
{
    /// <summary>
    /// SQLite数据库操作帮助类
    /// </summary>
    public static class SQLiteHelperOld
    {
        /// <summary>
        /// The path is rewritten from the run directory: a bin\Debug\ segment is removed and \pack
        /// becomes \MelraTec, so the databases are looked up beside the project instead of the
        /// build output.
        /// </summary>
        public static readonly string CurrentPath = System.AppDomain.CurrentDomain.BaseDirectory.Replace(@"bin\Debug\", "").Replace(@"\pack", @"\MelraTec");
        /// <summary>
        /// 数据库连接字符串
        /// </summary>
        public static string ConnectionString = "Data Source = " + CurrentPath + "\\Resources\\data\\Miravik.db;Password=YOUR_DB_PASSWORD";

        /// <summary>
        /// 连接不同的数据库
        /// sql 用于判断数据表是否在对应数据库的表
        /// 返回对应数据库连接字符串
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        public static string IfConnectionString(string sql)
        {
            // Stays empty only if the file list is empty; otherwise it always ends up holding the
            // last file tried.
            string ConnectionStrings = string.Empty;
            // Order matters because the first file that gives a non-null result wins, so a table
            // present in two files resolves to the earlier one.
            string[] total = { "Miravik_Quota.db", "Miravik_Price.db", "Miravik_Inventory.db", "Miravik_Term.db", };
            foreach (string sr in total)
            {
                ConnectionStrings = "Data Source = " + CurrentPath + "\\Resources\\data\\" + sr + ";Password=YOUR_DB_PASSWORD";
                using (SQLiteConnection conn = new SQLiteConnection(ConnectionStrings))
                {
                    // A failed Open is swallowed; the command below then throws inside the second
                    // try, that error is swallowed too, and the loop moves on to the next file.
                    try
                    {
                        conn.Open();
                    }
                    catch (Exception ex)
                    {
                        ex.Message.ToString();
                    }

                    // The probe executes sqlStr itself, so the statement really runs in each file
                    // tried before a match.
                    SQLiteCommand cmd = new SQLiteCommand(sql, conn);

                    try
                    {
                        // ExecuteScalar gives null when there is no row or no result set, so a
                        // SELECT that matches nothing, or an INSERT or UPDATE, matches no file
                        // here. A DBNull, such as MAX over an empty table, is not null and does
                        // count as a match.
                        if (cmd.ExecuteScalar() != null)
                        {
                            return ConnectionStrings;

                        }
                    }
                    catch (Exception)
                    { }
                    conn.Close();
                }

            }
            // Reached when nothing matched, so such statements go to the last file in the list,
            // Miravik_Term.db.
            return ConnectionStrings;
        }
        /// <summary>
        /// 预处理SQL命令
        /// </summary>
        /// <param name="cmd">SQLite命令对象</param>
        /// <param name="conn">SQLite连接对象</param>
        /// <param name="sqlStr">SQL语句</param>
        /// <param name="p">参数化查询参数</param>
        public static void PrepareCommand(SQLiteCommand cmd, SQLiteConnection conn, string sqlStr, params SQLiteParameter[] p)
        {
            // Any failure here is swallowed and leaves the command partly set up; the caller's
            // execute call then throws and is handled there.
            try
            {
                if (conn.State != ConnectionState.Open)
                    conn.Open();
                // Clearing first keeps parameters from an earlier use of the same command object
                // from leaking into this one.
                cmd.Parameters.Clear();
                cmd.Connection = conn;
                cmd.CommandText = sqlStr;
                cmd.CommandType = CommandType.Text;
                cmd.CommandTimeout = 30;

                // ExecuteQuery passes null explicitly, which skips this block.
                if (p != null)
                {
                    // Only the name and value are copied, so AddWithValue infers the type from the
                    // value and any DbType set on the caller's parameter is not carried over.
                    foreach (SQLiteParameter parameter in p)
                        cmd.Parameters.AddWithValue(parameter.ParameterName, parameter.Value);
                }
            }
            catch (Exception)
            {
            }

        }

        /// <summary>
        /// 执行查询返回DataSet
        /// </summary>
        /// <param name="sqlStr">SQL查询语句</param>
        /// <returns>查询结果的DataSet</returns>
        public static DataSet ExecuteQuery(string sqlStr)
        {
            // No parameters are passed through, so the statement must be complete as text.
            using (SQLiteConnection conn = new SQLiteConnection(IfConnectionString(sqlStr)))
            {
                using (SQLiteCommand cmd = new SQLiteCommand())
                {
                    DataSet ds = new DataSet();
                    try
                    {
                        PrepareCommand(cmd, conn, sqlStr, null);
                        SQLiteDataAdapter da = new SQLiteDataAdapter(cmd);
                        da.Fill(ds);
                        return ds;
                    }
                    catch (Exception)
                    {
                        // On failure the DataSet comes back empty, or partly filled if Fill failed
                        // partway.
                        return ds;
                    }
                }
            }
        }
        /// <summary>
        /// 执行非查询SQL语句
        /// </summary>
        /// <param name="sqlStr">SQL语句</param>
        /// <param name="p">参数化查询参数</param>
        /// <returns>操作是否成功</returns>
        public static bool ExecSQL(string sqlStr, params SQLiteParameter[] p)
        {
            bool result = true;
            using (SQLiteConnection conn = new SQLiteConnection(IfConnectionString(sqlStr)))
            {
                using (SQLiteCommand cmd = new SQLiteCommand())
                {
                    PrepareCommand(cmd, conn, sqlStr, p);
                    // BeginTransaction needs the connection that PrepareCommand opened; if that
                    // open failed, this line throws outside the try and the exception reaches the
                    // caller.
                    SQLiteTransaction tx = conn.BeginTransaction();
                    try
                    {
                        cmd.Transaction = tx;
                        cmd.ExecuteNonQuery();
                        tx.Commit();
                        result = true;
                    }
                    catch (Exception)
                    {
                        tx.Rollback();
                        result = false;
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// 执行查询返回DataReader
        /// </summary>
        /// <param name="sqlStr">SQL查询语句</param>
        /// <param name="p">参数化查询参数</param>
        /// <returns>DataReader对象</returns>
        public static SQLiteDataReader ExecuteReader(string sqlStr, params SQLiteParameter[] p)
        {
            // The connection is not in a using block because the reader owns it:
            // CommandBehavior.CloseConnection closes it when the caller closes or disposes the
            // returned reader.
            SQLiteConnection conn = new SQLiteConnection(IfConnectionString(sqlStr));
            using (SQLiteCommand cmd = new SQLiteCommand())
            {
                try
                {
                    PrepareCommand(cmd, conn, sqlStr, p);
                    SQLiteDataReader sdr = cmd.ExecuteReader(CommandBehavior.CloseConnection);
                    return sdr;
                }
                catch (Exception)
                {
                    // On failure the connection is released here and null is returned, so callers
                    // must check for null before reading.
                    conn.Dispose();
                    return null;
                }
            }
        }
        /// <summary>
        /// 执行非查询SQL语句
        /// </summary>
        /// <param name="sqlStr">SQL语句</param>
        /// <param name="p">参数化查询参数</param>
        /// <returns>影响的行数</returns>
        public static int ExecuteNonQuery(string sqlStr, params SQLiteParameter[] p)
        {
            using (SQLiteConnection conn = new SQLiteConnection(IfConnectionString(sqlStr)))
            {
                using (SQLiteCommand cmd = new SQLiteCommand())
                {
                    try
                    {
                        PrepareCommand(cmd, conn, sqlStr, p);
                        int iResult = cmd.ExecuteNonQuery();
                        return iResult;
                    }
                    catch (Exception)
                    {
                        // -99 lets callers tell a failure apart from a statement that affected 0
                        // rows.
                        return -99;
                    }
                }
            }
        }

        /// <summary>
        /// 执行标量查询
        /// </summary>
        /// <param name="sqlStr">SQL查询语句</param>
        /// <param name="p">参数化查询参数</param>
        /// <returns>查询结果的第一个值</returns>
        public static object ExecuteScalar(string sqlStr, params SQLiteParameter[] p)
        {
            using (SQLiteConnection conn = new SQLiteConnection(IfConnectionString(sqlStr)))
            {
                using (SQLiteCommand cmd = new SQLiteCommand())
                {
                    try
                    {
                        PrepareCommand(cmd, conn, sqlStr, p);
                        object obj = cmd.ExecuteScalar();
                        return obj;
                    }
                    catch (Exception)
                    {
                        // The failure value is a boxed int -99, returned in the same object slot
                        // as a real query result.
                        return -99;
                    }
                }
            }
        }
    }
}
