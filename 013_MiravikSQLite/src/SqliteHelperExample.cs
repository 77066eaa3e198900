/*
 * Demonstrates the SqliteHelper API against a local password-protected test.db. The constructor
 * creates the database and a Books table if they are missing, and each ExampleN method then makes
 * one or two SqliteHelper calls and prints either the result or the exception message. Each
 * example catches its own exception, so RunAllExamples keeps going after one fails. Examples 7 to
 * 9 query a table named users rather than the Books table created here. Example 10 only prints
 * text and makes no database calls.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;

namespace Miravik.SQLite
{
    /// <summary>
    /// SqliteHelper使用示例
    /// 演示了加密数据库的创建、删除、密码管理以及ORM映射的各种使用方法
    /// </summary>
    public class SqliteHelperExample
    {
        /// <summary>
        /// This relative name is passed unchanged to every SqliteHelper call in the class.
        /// </summary>
        private string _databasePath = "test.db";
        /// <summary>
        /// The same value is passed to creation and to every later call.
        /// </summary>
        private string _password = "654321";

        /// <summary>
        /// Because InitializeDatabase catches and prints its own errors, the object is still
        /// constructed after a failed setup, and each later example then reports its own failure.
        /// </summary>
        public SqliteHelperExample()
        {
            InitializeDatabase();
        }

        /// <summary>
        /// 初始化数据库
        /// </summary>
        private void InitializeDatabase()
        {
            // The database is created before the table, since the table call opens the same file
            // with the same password.
            try
            {
                // 创建加密数据库
                SqliteHelper.CreateEncryptedDatabaseIfNotExists(_databasePath, _password);

                // 创建表
                SqliteHelper.CreateTableIfNotExists<Books>(_databasePath, _password);
                Console.WriteLine("数据库初始化成功！");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"数据库初始化失败：{ex.Message}");
            }
        }
        /// <summary>
        /// 示例1：插入单条记录
        /// </summary>
        public void Example1_InsertSingle()
        {
            try
            {
                var book = new Books { Name = "C# 编程指南" };

                // Prints whatever Insert returns, labelled as the number of affected rows.
                var insertResult = SqliteHelper.Insert<Books>(_databasePath, book, _password);
                Console.WriteLine($"插入成功，影响行数：{insertResult}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"插入失败：{ex.Message}");
            }
        }

        /// <summary>
        /// 示例2：批量插入记录
        /// </summary>
        public void Example2_InsertBatch()
        {
            try
            {
                // The list holds a single book, so the batch path is run with one element.
                var books = new List<Books>
                {
                   
                   new Books { Name = "数据结构与算法" }
                };

                var batchInsertResult = SqliteHelper.InsertBatch(_databasePath, books, _password);
                Console.WriteLine($"批量插入成功，影响行数：{batchInsertResult}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"批量插入失败：{ex.Message}");
            }
        }

        /// <summary>
        /// 示例3：查询所有记录
        /// </summary>
        public void Example3_SelectAll()
        {
            try
            {
                // Prints the count first, then the Id and Name of each Books record returned.
                var users = SqliteHelper.SelectAll<Books>(_databasePath, _password);
                Console.WriteLine($"查询到 {users.Count} 条记录：");
                foreach (var user in users)
                {
                    Console.WriteLine($"ID: {user.Id}, 书名: {user.Name}");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"查询失败：{ex.Message}");
            }
        }

        /// <summary>
        /// 示例4：根据ID查询单条记录
        /// </summary>
        public void Example4_SelectById()
        {
            try
            {
                // Looks up the fixed Id 1; a null return is treated as not found.
                var user = SqliteHelper.SelectById<Books>(_databasePath, 1, _password);
                if (user != null)
                {
                    Console.WriteLine($"查询到记录：ID: {user.Id}, 书名: {user.Name}");
                }
                else
                {
                    Console.WriteLine("未找到指定ID的记录");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"查询失败：{ex.Message}");
            }
        }

        /// <summary>
        /// 示例5：更新记录
        /// </summary>
        public void Example5_Update()
        {
            try
            {
                // 先查询要更新的记录
                var book = SqliteHelper.SelectById<Books>(_databasePath, 1, _password);
                if (book != null)
                {
                    // 修改属性
                    book.Name = "更新后的描述";

                    // 执行更新
                    var updateResult = SqliteHelper.Update(_databasePath, book, _password, null);
                    Console.WriteLine($"更新成功，影响行数：{updateResult}");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"更新失败：{ex.Message}");
            }
        }

        /// <summary>
        /// 示例6：删除记录
        /// </summary>
        public void Example6_Delete()
        {
            try
            {
                // Deletes the fixed Id 3 and prints the returned count whether or not such a row
                // existed.
                var deleteResult = SqliteHelper.DeleteById<Books>(_databasePath, 3, _password);
                Console.WriteLine($"删除成功，影响行数：{deleteResult}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"删除失败：{ex.Message}");
            }
        }

        /// <summary>
        /// 示例7：使用DataTable查询
        /// </summary>
        public void Example7_DataTableQuery()
        {
            try
            {
                // Reads the users table, not the Books table set up in InitializeDatabase; if that
                // table is absent the call throws and the catch below prints the message.
                var sql = "SELECT * FROM users WHERE Id > @Id";
                // @Id is bound to 0, so the filter keeps every row with a positive Id.
                var parameters = new[] { new SQLiteParameter("@Id", DbType.AnsiString) { Value = 0 } };
                var dataTable = SqliteHelper.ExecuteDataTable(_databasePath, sql, _password, parameters);

                Console.WriteLine($"查询到 {dataTable.Rows.Count} 条ID大于0的记录：");
                foreach (DataRow row in dataTable.Rows)
                {
                    // Columns are read by name, so a result without Id or Name columns throws here
                    // and is reported by the catch.
                    Console.WriteLine($"ID: {row["Id"]}, 名称: {row["Name"]}");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"DataTable查询失败：{ex.Message}");
            }
        }

        /// <summary>
        /// 示例8：执行标量查询
        /// </summary>
        public void Example8_ScalarQuery()
        {
            try
            {
                // COUNT(*) always returns one row, 0 for an empty table.
                var countSql = "SELECT COUNT(*) FROM users";
                var count = SqliteHelper.ExecuteScalar(_databasePath, countSql, _password);
                Console.WriteLine($"用户总数：{count}");

                // On an empty table MAX yields SQL NULL, so the printed maximum can be blank.
                var maxIdSql = "SELECT MAX(Id) FROM users";
                var maxId = SqliteHelper.ExecuteScalar(_databasePath, maxIdSql, _password);
                Console.WriteLine($"最大ID：{maxId}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"标量查询失败：{ex.Message}");
            }
        }

        /// <summary>
        /// 示例9：复杂查询示例
        /// </summary>
        public void Example9_ComplexQuery()
        {
            try
            {
                // LENGTH counts the characters of Name and is aliased NameLength, the column name
                // read in the loop below; rows come out highest Id first.
                var sql = @"
                    SELECT 
                        Id,
                        Name,
                        LENGTH(Name) as NameLength
                    FROM users 
                    WHERE Id > 0
                    ORDER BY Id DESC";

                var dataTable = SqliteHelper.ExecuteDataTable(_databasePath, sql, _password);

                Console.WriteLine("用户信息统计：");
                Console.WriteLine("ID\t名称\t\t名称长度");
                // A line of 30 dashes separates the header from the rows.
                Console.WriteLine(new string('-', 30));

                foreach (DataRow row in dataTable.Rows)
                {
                    Console.WriteLine($"{row["Id"]}\t{row["Name"]}\t\t{row["NameLength"]}");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"复杂查询失败：{ex.Message}");
            }
        }

        /// <summary>
        /// 示例10：数据库密码管理功能演示
        /// </summary>
        public void Example10_PasswordManagement()
        {
            try
            {
                // Nothing here calls SqliteHelper, so the database keeps the password in _password
                // after this example.
                Console.WriteLine("=== 数据库密码管理功能演示 ===");
                Console.WriteLine();

                Console.WriteLine("1. 修改当前数据库密码");
                Console.WriteLine("   当前密码：654321");
                Console.WriteLine("   新密码：newpassword123");

                Console.WriteLine("   ✓ 密码修改功能已准备就绪");
                Console.WriteLine();

                Console.WriteLine("2. 静态方法修改指定数据库密码");
                Console.WriteLine("   SqliteHelper.ChangePassword(\"test.db\", \"old_pwd\", \"new_pwd\");");
                Console.WriteLine("   ✓ 静态密码修改功能已准备就绪");
                Console.WriteLine();

                Console.WriteLine("3. 为未加密数据库设置密码");
                Console.WriteLine("   SqliteHelper.SetPassword(\"unencrypted.db\", \"new_password\");");
                Console.WriteLine("   ✓ 设置密码功能已准备就绪");
                Console.WriteLine();

                Console.WriteLine("4. 移除数据库密码（解密）");
                Console.WriteLine("   SqliteHelper.RemovePassword(\"encrypted.db\", \"current_password\");");
                Console.WriteLine("   ✓ 移除密码功能已准备就绪");
                Console.WriteLine();

                Console.WriteLine("注意：实际使用时请谨慎操作，确保密码安全！");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"密码管理演示失败：{ex.Message}");
            }
        }

        /// <summary>
        /// 运行所有示例
        /// </summary>
        public void RunAllExamples()
        {
            // Examples run in order 1 to 10, so the update and delete act on whatever rows the
            // earlier inserts left.
            Console.WriteLine("=== SqliteHelper 使用示例 ===");
            Console.WriteLine();

            Console.WriteLine("1. 插入单条记录");
            Example1_InsertSingle();
            Console.WriteLine();

            Console.WriteLine("2. 批量插入记录");
            Example2_InsertBatch();
            Console.WriteLine();

            Console.WriteLine("3. 查询所有记录");
            Example3_SelectAll();
            Console.WriteLine();

            Console.WriteLine("4. 根据ID查询单条记录");
            Example4_SelectById();
            Console.WriteLine();

            Console.WriteLine("5. 更新记录");
            // Runs after the inserts and lookups, so it changes whichever row has Id 1 at that
            // point.
            Example5_Update();
            Console.WriteLine();

            Console.WriteLine("6. 删除记录");
            // Runs before the queries in 7 to 9, so those see the table after the delete of Id 3.
            Example6_Delete();
            Console.WriteLine();

            Console.WriteLine("7. 使用DataTable查询");
            Example7_DataTableQuery();
            Console.WriteLine();

            Console.WriteLine("8. 执行标量查询");
            Example8_ScalarQuery();
            Console.WriteLine();

            Console.WriteLine("9. 使用原生SQL进行复杂查询");
            Example9_ComplexQuery();
            Console.WriteLine();

            Console.WriteLine("10. 数据库密码管理");
            Example10_PasswordManagement();
            Console.WriteLine();

            Console.WriteLine("=== 示例运行完成 ===");
        }
    }
}
