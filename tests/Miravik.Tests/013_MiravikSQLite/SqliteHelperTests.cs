/*
 * Runs the SqliteHelper static API against a database file of its own for each test instance. It
 * covers entity CRUD, raw SQL with parameters and transactional batches, password protection, and
 * nullable columns. xUnit builds a new instance per fact, so each fact gets its own GUID-named
 * path under the temp folder, and Dispose deletes that file afterwards. Each fact calls
 * CreateTableIfNotExists for an entity type before writing. The raw SQL and the typeof query then
 * address that table by the type's name, so the table name follows the type.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using Miravik.SQLite;
using Miravik.SQLite.MetrologicalRule;
using Xunit;

namespace Miravik.Tests.SQLite
{
    public class SqliteHelperTests : IDisposable
    {
        /// <summary>
        /// The "N" format gives the GUID as 32 hex digits without hyphens, so every instance points
        /// at a distinct file name.
        /// </summary>
        private readonly string db = Path.Combine(Path.GetTempPath(), "miravik-sqlite-" + Guid.NewGuid().ToString("N") + ".db");

        /// <summary>
        /// File.Delete does not throw for a missing file, so cleanup also works for a fact that
        /// never created the database.
        /// </summary>
        public void Dispose() => File.Delete(db);

        /// <summary>
        /// EndEditTime is fixed to the second so that the value read back can be compared exactly;
        /// RecordTime is today at midnight.
        /// </summary>
        private static MetrologicalRules Rule(int ruleId, string name) =>
            new MetrologicalRules { RuleId = ruleId, Name = name, Type = "清单", EndEditTime = new DateTime(2026, 1, 2, 3, 4, 5), RecordTime = DateTime.Today };

        [Fact]
        public void EntityCrud_CreatesTableAndReadsBackByPropertyAndId()
        {
            SqliteHelper.CreateDatabaseIfNotExists(db);
            SqliteHelper.CreateTableIfNotExists<MetrologicalRules>(db);
            SqliteHelper.Insert(db, Rule(7, "房建"));
            // InsertBatch returns how many rows it wrote: two here, for rules 8 and 9.
            Assert.Equal(2, SqliteHelper.InsertBatch(db, new[] { Rule(8, "市政"), Rule(9, "园林") }));

            // Single fails the test if the filter on the Name column matches zero rows or more
            // than one.
            MetrologicalRules found = SqliteHelper.SelectByProperty<MetrologicalRules>(db, "Name", "市政").Single();
            Assert.Equal(8, found.RuleId);
            // Comparing the whole DateTime shows that the stored date keeps its seconds through
            // write and read.
            Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 5), found.EndEditTime);

            found.Name = "市政工程";
            // found was read from the database, so its Id identifies the row to change, and Update
            // reports one affected row.
            Assert.Equal(1, SqliteHelper.Update(db, found));
            Assert.Equal("市政工程", SqliteHelper.SelectById<MetrologicalRules>(db, found.Id).Name);

            // Where-lambdas run in memory over the rows read.
            Assert.Equal(new[] { 8, 9 }, SqliteHelper.Select<MetrologicalRules>(db, whereExpression: r => r.RuleId > 7).Select(r => r.RuleId).ToArray());
            // After rule 8 is deleted by Id and rule 9 by the lambda, only rule 7 is left, so the
            // final read must yield a single row.
            Assert.Equal(1, SqliteHelper.DeleteById<MetrologicalRules>(db, found.Id));
            Assert.Equal(1, SqliteHelper.Delete<MetrologicalRules>(db, whereExpression: r => r.RuleId == 9));
            Assert.Equal("房建", SqliteHelper.SelectAll<MetrologicalRules>(db).Single().Name);
        }

        [Fact]
        public void RawSql_TakesParameters_AndBatchRollsBackOnFailure()
        {
            SqliteHelper.CreateTableIfNotExists<MetrologicalRuleData>(db);
            // The parameters are bound by name, so @r receives R1 and @k receives K1.
            SqliteHelper.ExecuteNonQuery(db, "INSERT INTO MetrologicalRuleData (RuleId, KeyId) VALUES (@r, @k)", null,
                new SQLiteParameter("@r", "R1"), new SQLiteParameter("@k", "K1"));
            // UpdateToSql takes the same named parameters as a dictionary and reports the single
            // row changed from K1 to K2.
            Assert.Equal(1, SqliteHelper.UpdateToSql(db, "UPDATE MetrologicalRuleData SET KeyId = @k WHERE RuleId = @r", null,
                new Dictionary<string, object> { { "@k", "K2" }, { "@r", "R1" } }));
            Assert.Equal("K2", SqliteHelper.SelectToSql<MetrologicalRuleData>(db, "SELECT * FROM MetrologicalRuleData").Single().KeyId);

            // The first command is valid and the second targets a table that does not exist, so
            // the batch fails on its second step.
            var batch = new List<SqlCommand>
            {
                new SqlCommand("INSERT INTO MetrologicalRuleData (RuleId) VALUES (@r)", new SQLiteParameter("@r", "R2")),
                new SqlCommand("INSERT INTO NoSuchTable (x) VALUES (1)"),
            };
            // ThrowsAny accepts SQLiteException or any subclass of it.
            Assert.ThrowsAny<SQLiteException>(() => SqliteHelper.ExecuteBatchToSql(db, batch));
            // The count stays at 1 because the R2 insert from the failed batch was rolled back
            // with the rest of the batch; Convert.ToInt64 accepts whatever numeric type the scalar
            // comes back as.
            Assert.Equal(1L, Convert.ToInt64(SqliteHelper.SelectScalarToSql(db, "SELECT COUNT(*) FROM MetrologicalRuleData")));

            // With the failing command removed, only the R2 insert is left, so the batch reports 1
            // and the table then holds R1 and R2.
            batch.RemoveAt(1);
            Assert.Equal(1, SqliteHelper.ExecuteBatchToSql(db, batch));
            Assert.Equal(2, SqliteHelper.ExecuteDataTable(db, "SELECT * FROM MetrologicalRuleData").Rows.Count);
        }

        [Fact]
        public void Password_ProtectsFile_AndChangeAndRemoveKeepTheRows()
        {
            SqliteHelper.CreateEncryptedDatabaseIfNotExists(db, "pw1");
            SqliteHelper.CreateTableIfNotExists<MetrologicalRules>(db, "pw1");
            SqliteHelper.Insert(db, Rule(1, "加密"), "pw1");
            // The password used to create the file opens it, so IsDatabaseEncrypted reports true.
            Assert.True(SqliteHelper.IsDatabaseEncrypted(db, "pw1"));
            // Once the file is encrypted, a read without a password fails.
            Assert.ThrowsAny<Exception>(() => SqliteHelper.SelectAll<MetrologicalRules>(db));

            // ChangePassword takes the current password first; afterwards only the new password
            // opens the file.
            SqliteHelper.ChangePassword(db, "pw1", "pw2");
            Assert.ThrowsAny<Exception>(() => SqliteHelper.SelectAll<MetrologicalRules>(db, "pw1"));
            Assert.Equal("加密", SqliteHelper.SelectAll<MetrologicalRules>(db, "pw2").Single().Name);
            // With the wrong password the check reports false, and after RemovePassword it reports
            // false as well.
            Assert.False(SqliteHelper.IsDatabaseEncrypted(db, "pw1"));

            SqliteHelper.RemovePassword(db, "pw2");
            // RemovePassword keeps the row, and the file then opens with no password at all.
            Assert.Equal("加密", SqliteHelper.SelectAll<MetrologicalRules>(db).Single().Name);
            Assert.False(SqliteHelper.IsDatabaseEncrypted(db, "pw2"));
        }

        /// <summary>
        /// Has one plain int key and one nullable int column, for the null round trip.
        /// </summary>
        public class Reading
        {
            public int Id { get; set; }
            public int? Count { get; set; }
        }

        [Fact]
        public void NullableProperty_IsStoredAsItsTypeAndReadBack()
        {
            SqliteHelper.CreateTableIfNotExists<Reading>(db);
            // Neither Id is set, yet the query below finds Id 1, so the stored Id is assigned by
            // the table and does not come from the property.
            SqliteHelper.InsertBatch(db, new[] { new Reading { Count = 5 }, new Reading() });

            // The second row reads back as null rather than 0.
            Assert.Equal(new int?[] { 5, null }, SqliteHelper.SelectAll<Reading>(db).Select(r => r.Count));
            // SQLite's typeof reports the storage class, so "integer" shows that int? was stored
            // as an integer; the lowercase table name matches because SQLite identifiers are not
            // case-sensitive.
            Assert.Equal("integer", SqliteHelper.SelectScalarToSql(db, "SELECT typeof(Count) FROM reading WHERE Id = 1"));
        }
    }
}
