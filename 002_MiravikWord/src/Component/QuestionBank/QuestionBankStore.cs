/*
 * Stores a question bank in a local SQLite file made of three tables: questions, named tags, and a
 * link table between them. The constructor creates the folder, file, tables, indexes and any
 * missing columns, so later calls can assume the schema exists. Each public method opens its own
 * connection from the stored path and disposes it before returning, and SaveTags, SaveQuestion and
 * DeleteQuestion each run inside one transaction. QueryQuestions is the read path for questions:
 * GetQuestion, LoadState and PickRandom all build a QuestionBankQuery and go through it, and
 * ReadQuestion turns each row back into an item. Question types are stored as the text from
 * QuestionBankPaperBuilder.GetTypeTitle and read back with ParseType.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Miravik.Word.Component.QuestionBank
{
    /// <summary>
    /// The only field is the file path, and every method reopens the database, so no connection or
    /// cache outlives a call.
    /// </summary>
    public class QuestionBankStore
    {
        private readonly string _databasePath;

        /// <summary>
        /// Uses the per-user location from GetDefaultDatabasePath.
        /// </summary>
        public QuestionBankStore()
            : this(GetDefaultDatabasePath())
        {
        }

        /// <summary>
        /// Runs EnsureDatabase at once, so a bad path or an unreadable file fails here rather than
        /// on the first query.
        /// </summary>
        public QuestionBankStore(string databasePath)
        {
            _databasePath = databasePath;
            EnsureDatabase();
        }

        public string DatabasePath
        {
            get { return _databasePath; }
        }

        /// <summary>
        /// A null query means the defaults: no filters and at most 300 questions. The tags, type
        /// counts and favorite count ignore the query and describe the whole bank, and each is read
        /// over its own connection.
        /// </summary>
        public QuestionBankState LoadState(QuestionBankQuery query)
        {
            query = query ?? new QuestionBankQuery();
            List<QuestionBankItem> questions = QueryQuestions(query);
            return new QuestionBankState
            {
                Questions = questions,
                Tags = LoadTags(),
                TypeCounts = LoadTypeCounts(),
                FavoriteCount = LoadFavoriteCount(),
                DatabasePath = _databasePath
            };
        }

        public List<QuestionBankTag> LoadTags()
        {
            var tags = new List<QuestionBankTag>();
            // Sorted by group order, then group name, then order within the group, then name, so
            // callers can show grouped lists without sorting again. A NULL group_name reads back
            // as an empty string, and SQLite sorts NULL before other names within the same
            // group_order.
            using (SQLiteConnection connection = OpenConnection())
            using (SQLiteCommand command = new SQLiteCommand("SELECT id, name, group_name, sort_order, group_order, created_at FROM qb_tags ORDER BY group_order, group_name, sort_order, name", connection))
            using (SQLiteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    tags.Add(new QuestionBankTag
                    {
                        Id = Convert.ToInt64(reader["id"]),
                        Name = Convert.ToString(reader["name"]),
                        GroupName = Convert.ToString(reader["group_name"]),
                        SortOrder = ToInt(reader["sort_order"]),
                        GroupOrder = ToInt(reader["group_order"]),
                        CreatedAt = ParseDate(reader["created_at"])
                    });
                }
            }
            return tags;
        }

        /// <summary>
        /// Updates existing tags only and never inserts; new tags come from EnsureTag when
        /// questions are saved. An id of zero or less, or a name that is blank after trimming,
        /// throws inside the transaction, and disposing it uncommitted rolls back the rows already
        /// updated in the same call. A name equal to another tag's name breaks the UNIQUE
        /// constraint and fails the same way.
        /// </summary>
        public void SaveTags(IEnumerable<QuestionBankTag> tags)
        {
            using (SQLiteConnection connection = OpenConnection())
            using (SQLiteTransaction transaction = connection.BeginTransaction())
            {
                foreach (QuestionBankTag tag in tags ?? new List<QuestionBankTag>())
                {
                    string normalizedName = (tag.Name ?? string.Empty).Trim();
                    if (tag.Id <= 0)
                    {
                        throw new ArgumentException("标签不存在。");
                    }
                    if (string.IsNullOrWhiteSpace(normalizedName))
                    {
                        throw new ArgumentException("标签名称不能为空。");
                    }

                    using (SQLiteCommand command = new SQLiteCommand(
                        "UPDATE qb_tags SET name=@name, group_name=@group_name, sort_order=@sort_order, group_order=@group_order WHERE id=@id",
                        connection,
                        transaction))
                    {
                        command.Parameters.AddWithValue("@id", tag.Id);
                        command.Parameters.AddWithValue("@name", normalizedName);
                        // Blank group names are stored as NULL; other names are trimmed.
                        command.Parameters.AddWithValue("@group_name", ToDbValue(tag.GroupName));
                        command.Parameters.AddWithValue("@sort_order", tag.SortOrder);
                        command.Parameters.AddWithValue("@group_order", tag.GroupOrder);
                        command.ExecuteNonQuery();
                    }
                }

                transaction.Commit();
            }
        }

        /// <summary>
        /// Keys are display titles taken from GetTypeTitle after ParseType, and they compare
        /// case-insensitively. A type with no questions is absent from the result rather than
        /// present with zero.
        /// </summary>
        public Dictionary<string, int> LoadTypeCounts()
        {
            var result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            using (SQLiteConnection connection = OpenConnection())
            using (SQLiteCommand command = new SQLiteCommand("SELECT type, COUNT(1) AS count FROM qb_questions GROUP BY type", connection))
            using (SQLiteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    QuestionBankQuestionType type = QuestionBankPaperBuilder.ParseType(Convert.ToString(reader["type"]));
                    result[QuestionBankPaperBuilder.GetTypeTitle(type)] = Convert.ToInt32(reader["count"]);
                }
            }
            return result;
        }

        public int LoadFavoriteCount()
        {
            using (SQLiteConnection connection = OpenConnection())
            using (SQLiteCommand command = new SQLiteCommand("SELECT COUNT(1) FROM qb_questions WHERE is_favorite=1", connection))
            {
                return Convert.ToInt32(command.ExecuteScalar());
            }
        }

        /// <summary>
        /// Returns null when no question has that id.
        /// </summary>
        public QuestionBankItem GetQuestion(long id)
        {
            var query = new QuestionBankQuery { Id = id };
            return QueryQuestions(query).FirstOrDefault();
        }

        /// <summary>
        /// An id above zero updates that row and replaces its tag links; any other id inserts a new
        /// row. The id that was written is returned in both cases, and the Id on the passed item is
        /// not changed.
        /// </summary>
        public long SaveQuestion(QuestionBankItem question)
        {
            if (question == null)
            {
                throw new ArgumentNullException("question");
            }
            if (string.IsNullOrWhiteSpace(question.Title))
            {
                throw new ArgumentException("题干不能为空。");
            }

            // One timestamp serves updated_at and, on insert, created_at, so a new row has both
            // values equal.
            DateTime now = DateTime.Now;
            using (SQLiteConnection connection = OpenConnection())
            using (SQLiteTransaction transaction = connection.BeginTransaction())
            {
                long id = question.Id;
                if (id > 0)
                {
                    using (SQLiteCommand command = new SQLiteCommand(@"
UPDATE qb_questions
SET type=@type, title=@title, stem_note=@stem_note, options_json=@options_json, images_json=@images_json, answer=@answer, analysis=@analysis, is_favorite=@is_favorite, updated_at=@updated_at
WHERE id=@id", connection, transaction))
                    {
                        AddQuestionParameters(command, question, now);
                        command.Parameters.AddWithValue("@id", id);
                        command.ExecuteNonQuery();
                    }
                    // Links are cleared here and rebuilt below, so the stored tags match
                    // question.Tags exactly; an empty list leaves the question with no tags.
                    ClearQuestionTags(connection, transaction, id);
                }
                else
                {
                    // The INSERT and last_insert_rowid run as one command on the same connection,
                    // so ExecuteScalar returns the new id.
                    using (SQLiteCommand command = new SQLiteCommand(@"
INSERT INTO qb_questions(type, title, stem_note, options_json, images_json, answer, analysis, is_favorite, created_at, updated_at)
VALUES(@type, @title, @stem_note, @options_json, @images_json, @answer, @analysis, @is_favorite, @created_at, @updated_at);
SELECT last_insert_rowid();", connection, transaction))
                    {
                        AddQuestionParameters(command, question, now);
                        command.Parameters.AddWithValue("@created_at", ToDbDate(now));
                        id = Convert.ToInt64(command.ExecuteScalar());
                    }
                }

                SaveQuestionTags(connection, transaction, id, question.Tags);
                transaction.Commit();
                return id;
            }
        }

        /// <summary>
        /// Link rows are deleted first, in the same transaction, so no link is left pointing at a
        /// deleted id. Tag rows are kept even when no question uses them any more. An unknown id
        /// changes nothing and does not throw.
        /// </summary>
        public void DeleteQuestion(long id)
        {
            using (SQLiteConnection connection = OpenConnection())
            using (SQLiteTransaction transaction = connection.BeginTransaction())
            {
                ClearQuestionTags(connection, transaction, id);
                using (SQLiteCommand command = new SQLiteCommand("DELETE FROM qb_questions WHERE id=@id", connection, transaction))
                {
                    command.Parameters.AddWithValue("@id", id);
                    command.ExecuteNonQuery();
                }
                transaction.Commit();
            }
        }

        /// <summary>
        /// Also moves updated_at, which lifts the question to the top of the default newest-first
        /// order.
        /// </summary>
        public void SetFavorite(long id, bool isFavorite)
        {
            using (SQLiteConnection connection = OpenConnection())
            using (SQLiteCommand command = new SQLiteCommand("UPDATE qb_questions SET is_favorite=@is_favorite, updated_at=@updated_at WHERE id=@id", connection))
            {
                command.Parameters.AddWithValue("@id", id);
                command.Parameters.AddWithValue("@is_favorite", isFavorite ? 1 : 0);
                command.Parameters.AddWithValue("@updated_at", ToDbDate(DateTime.Now));
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Each question is saved in its own transaction, so an exception part way through leaves
        /// the earlier ones stored. Duplicates are checked against the database as it stands after
        /// the earlier items, so two items in one batch with the same type and title give Imported
        /// 1 and Duplicated 1.
        /// </summary>
        public QuestionBankImportResult ImportQuestions(IEnumerable<QuestionBankItem> questions)
        {
            var result = new QuestionBankImportResult();
            foreach (QuestionBankItem question in questions ?? new List<QuestionBankItem>())
            {
                if (string.IsNullOrWhiteSpace(question.Title))
                {
                    result.Skipped++;
                    continue;
                }

                // A match needs the same stored type title and exactly the same trimmed title.
                long duplicateId = FindDuplicateId(question);
                if (duplicateId > 0)
                {
                    result.Duplicated++;
                    continue;
                }

                SaveQuestion(question);
                result.Imported++;
            }
            return result;
        }

        /// <summary>
        /// Draws up to the given count per type from the questions that pass the other filters of
        /// baseQuery. Each type's picks are added together, in the dictionary's enumeration order.
        /// A type whose pool is smaller than its count yields the whole pool, and counts of zero or
        /// less are skipped.
        /// </summary>
        public List<QuestionBankItem> PickRandom(QuestionBankQuery baseQuery, Dictionary<QuestionBankQuestionType, int> counts)
        {
            var result = new List<QuestionBankItem>();
            counts = counts ?? new Dictionary<QuestionBankQuestionType, int>();
            Random random = new Random();
            foreach (KeyValuePair<QuestionBankQuestionType, int> pair in counts)
            {
                if (pair.Value <= 0)
                {
                    continue;
                }
                // CloneQuery copies keyword, tags, favorite flag and limit but not Id, so each
                // type gets a fresh query and baseQuery is left unchanged.
                QuestionBankQuery query = CloneQuery(baseQuery);
                query.Types = new List<QuestionBankQuestionType> { pair.Key };
                // Lifts the 300 cap so the draw covers every match, not only the newest ones.
                query.Limit = int.MaxValue;
                List<QuestionBankItem> pool = QueryQuestions(query);
                // Sorting by one random key per item shuffles the pool, and Take keeps the first
                // pair.Value of them, e.g. 3 out of a pool of 10.
                result.AddRange(pool.OrderBy(_ => random.Next()).Take(pair.Value));
            }
            return result;
        }

        /// <summary>
        /// Builds one SELECT that joins each question to its tags and collapses the rows with GROUP
        /// BY q.id, adding WHERE clauses only for the filters that are set. All values are bound as
        /// parameters; only the generated parameter names are concatenated into the SQL.
        /// </summary>
        public List<QuestionBankItem> QueryQuestions(QuestionBankQuery query)
        {
            query = query ?? new QuestionBankQuery();
            string sql = @"
SELECT q.id, q.type, q.title, q.stem_note, q.options_json, q.images_json, q.answer, q.analysis, q.is_favorite, q.created_at, q.updated_at,
       GROUP_CONCAT(t.name, '||') AS tag_names
FROM qb_questions q
LEFT JOIN qb_question_tags qt ON qt.question_id = q.id
LEFT JOIN qb_tags t ON t.id = qt.tag_id";

            var where = new List<string>();
            var parameters = new List<SQLiteParameter>();

            if (query.Id > 0)
            {
                where.Add("q.id=@id");
                parameters.Add(new SQLiteParameter("@id", query.Id));
            }

            // Matches the trimmed keyword anywhere in the title, note, answer, analysis or raw
            // options JSON. A % or _ in the keyword acts as a LIKE wildcard.
            if (!string.IsNullOrWhiteSpace(query.Keyword))
            {
                where.Add("(q.title LIKE @keyword OR q.stem_note LIKE @keyword OR q.answer LIKE @keyword OR q.analysis LIKE @keyword OR q.options_json LIKE @keyword)");
                parameters.Add(new SQLiteParameter("@keyword", "%" + query.Keyword.Trim() + "%"));
            }

            if (query.FavoriteOnly)
            {
                where.Add("q.is_favorite=1");
            }

            if (query.Types != null && query.Types.Count > 0)
            {
                // Types are compared by their stored title text, with one @typeN parameter per
                // entry, e.g. two types give q.type IN (@type0,@type1).
                var typeTitles = query.Types.Select(QuestionBankPaperBuilder.GetTypeTitle).ToList();
                var typeParams = new List<string>();
                for (int i = 0; i < typeTitles.Count; i++)
                {
                    string paramName = "@type" + i;
                    typeParams.Add(paramName);
                    parameters.Add(new SQLiteParameter(paramName, typeTitles[i]));
                }
                where.Add("q.type IN (" + string.Join(",", typeParams) + ")");
            }

            if (where.Count > 0)
            {
                sql += " WHERE " + string.Join(" AND ", where);
            }

            // Grouping folds the joined tag rows back into one row per question.
            sql += " GROUP BY q.id";

            // Tag filters go in HAVING, not WHERE, so every tag of a matching question still
            // reaches GROUP_CONCAT. Each requested tag adds its own SUM test joined by AND, so a
            // question must carry all of them, and names are compared exactly as given, without
            // trimming.
            if (query.Tags != null && query.Tags.Count > 0)
            {
                var havingParts = new List<string>();
                for (int i = 0; i < query.Tags.Count; i++)
                {
                    string paramName = "@tag" + i;
                    havingParts.Add("SUM(CASE WHEN t.name=@tag" + i + " THEN 1 ELSE 0 END) > 0");
                    parameters.Add(new SQLiteParameter(paramName, query.Tags[i]));
                }
                sql += " HAVING " + string.Join(" AND ", havingParts);
            }

            // Newest update first; id breaks ties between rows saved in the same second.
            sql += " ORDER BY q.updated_at DESC, q.id DESC LIMIT @limit";
            // A limit of zero or less falls back to 300, e.g. 0 gives 300 and 25 stays 25.
            parameters.Add(new SQLiteParameter("@limit", Math.Max(1, query.Limit <= 0 ? 300 : query.Limit)));

            var result = new List<QuestionBankItem>();
            using (SQLiteConnection connection = OpenConnection())
            using (SQLiteCommand command = new SQLiteCommand(sql, connection))
            {
                command.Parameters.AddRange(parameters.ToArray());
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        result.Add(ReadQuestion(reader));
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns 0 when no row matches. The title must not be null here, and ImportQuestions
        /// checks for that before calling.
        /// </summary>
        private long FindDuplicateId(QuestionBankItem question)
        {
            using (SQLiteConnection connection = OpenConnection())
            using (SQLiteCommand command = new SQLiteCommand("SELECT id FROM qb_questions WHERE type=@type AND title=@title LIMIT 1", connection))
            {
                command.Parameters.AddWithValue("@type", QuestionBankPaperBuilder.GetTypeTitle(question.Type));
                command.Parameters.AddWithValue("@title", question.Title.Trim());
                object value = command.ExecuteScalar();
                return value == null || value == DBNull.Value ? 0 : Convert.ToInt64(value);
            }
        }

        /// <summary>
        /// Can run on every construction: tables and indexes use IF NOT EXISTS, and EnsureColumn
        /// adds only absent columns, so an older file gains new columns in place.
        /// </summary>
        private void EnsureDatabase()
        {
            string directory = Path.GetDirectoryName(_databasePath);
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
            if (!File.Exists(_databasePath))
            {
                SQLiteConnection.CreateFile(_databasePath);
            }

            using (SQLiteConnection connection = OpenConnection())
            {
                Execute(connection, @"CREATE TABLE IF NOT EXISTS qb_questions(
id INTEGER PRIMARY KEY AUTOINCREMENT,
type TEXT NOT NULL,
title TEXT NOT NULL,
stem_note TEXT NULL,
options_json TEXT NULL,
images_json TEXT NULL,
answer TEXT NULL,
analysis TEXT NULL,
is_favorite INTEGER NOT NULL DEFAULT 0,
created_at TEXT NOT NULL,
updated_at TEXT NOT NULL)");
                Execute(connection, @"CREATE TABLE IF NOT EXISTS qb_tags(
id INTEGER PRIMARY KEY AUTOINCREMENT,
name TEXT NOT NULL UNIQUE,
group_name TEXT NULL,
sort_order INTEGER NOT NULL DEFAULT 0,
group_order INTEGER NOT NULL DEFAULT 0,
created_at TEXT NOT NULL)");
                // The composite key stops the same tag from being linked to a question twice,
                // which the INSERT OR IGNORE in SaveQuestionTags relies on.
                Execute(connection, @"CREATE TABLE IF NOT EXISTS qb_question_tags(
question_id INTEGER NOT NULL,
tag_id INTEGER NOT NULL,
PRIMARY KEY(question_id, tag_id))");
                Execute(connection, "CREATE INDEX IF NOT EXISTS idx_qb_questions_type ON qb_questions(type)");
                Execute(connection, "CREATE INDEX IF NOT EXISTS idx_qb_questions_title ON qb_questions(title)");
                Execute(connection, "CREATE INDEX IF NOT EXISTS idx_qb_questions_type_title ON qb_questions(type, title)");
                Execute(connection, "CREATE INDEX IF NOT EXISTS idx_qb_questions_updated_at ON qb_questions(updated_at DESC, id DESC)");
                Execute(connection, "CREATE INDEX IF NOT EXISTS idx_qb_tags_name ON qb_tags(name)");
                // These run after CREATE TABLE so files made before these columns existed gain
                // them. The NOT NULL columns carry DEFAULT 0 because SQLite will not add a NOT
                // NULL column without a default.
                EnsureColumn(connection, "qb_questions", "images_json", "TEXT NULL");
                EnsureColumn(connection, "qb_questions", "is_favorite", "INTEGER NOT NULL DEFAULT 0");
                EnsureColumn(connection, "qb_tags", "group_name", "TEXT NULL");
                EnsureColumn(connection, "qb_tags", "sort_order", "INTEGER NOT NULL DEFAULT 0");
                EnsureColumn(connection, "qb_tags", "group_order", "INTEGER NOT NULL DEFAULT 0");
                // Created after EnsureColumn, because an index on group_name would fail on a table
                // that lacked the column.
                Execute(connection, "CREATE INDEX IF NOT EXISTS idx_qb_tags_group_name ON qb_tags(group_name)");
                Execute(connection, "CREATE INDEX IF NOT EXISTS idx_qb_question_tags_tag_question ON qb_question_tags(tag_id, question_id)");
            }
        }

        /// <summary>
        /// Returns an open connection that the caller owns and must dispose.
        /// </summary>
        private SQLiteConnection OpenConnection()
        {
            string connectionString = "Data Source=" + _databasePath + ";Version=3;";
            SQLiteConnection connection = new SQLiteConnection(connectionString);
            connection.Open();
            return connection;
        }

        private static void Execute(SQLiteConnection connection, string sql)
        {
            using (SQLiteCommand command = new SQLiteCommand(sql, connection))
            {
                command.ExecuteNonQuery();
            }
        }

        private static void EnsureColumn(SQLiteConnection connection, string tableName, string columnName, string columnDefinition)
        {
            using (SQLiteCommand command = new SQLiteCommand("PRAGMA table_info(" + tableName + ")", connection))
            using (SQLiteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    string current = Convert.ToString(reader["name"]);
                    if (string.Equals(current, columnName, StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }
                }
            }

            Execute(connection, "ALTER TABLE " + tableName + " ADD COLUMN " + columnName + " " + columnDefinition);
        }

        /// <summary>
        /// Binds every column shared by INSERT and UPDATE; the caller adds created_at or id.
        /// Options and images are stored as JSON, and a missing options list becomes []. The answer
        /// goes through NormalizeAnswer, and blank text fields become NULL.
        /// </summary>
        private static void AddQuestionParameters(SQLiteCommand command, QuestionBankItem question, DateTime now)
        {
            List<QuestionBankImage> images = QuestionBankPaperBuilder.NormalizeStemImages(question.Images);
            command.Parameters.AddWithValue("@type", QuestionBankPaperBuilder.GetTypeTitle(question.Type));
            command.Parameters.AddWithValue("@title", (question.Title ?? string.Empty).Trim());
            command.Parameters.AddWithValue("@stem_note", ToDbValue(question.StemNote));
            command.Parameters.AddWithValue("@options_json", JsonConvert.SerializeObject(question.Options ?? new List<QuestionBankOption>()));
            command.Parameters.AddWithValue("@images_json", JsonConvert.SerializeObject(images));
            command.Parameters.AddWithValue("@answer", ToDbValue(QuestionBankPaperBuilder.NormalizeAnswer(question.Answer)));
            command.Parameters.AddWithValue("@analysis", ToDbValue(question.Analysis));
            command.Parameters.AddWithValue("@is_favorite", question.IsFavorite ? 1 : 0);
            command.Parameters.AddWithValue("@updated_at", ToDbDate(now));
        }

        /// <summary>
        /// Runs on the caller's transaction, so tag creation and linking commit or roll back
        /// together with the question.
        /// </summary>
        private void SaveQuestionTags(SQLiteConnection connection, SQLiteTransaction transaction, long questionId, IList<string> tags)
        {
            foreach (string tag in NormalizeTags(tags))
            {
                long tagId = EnsureTag(connection, transaction, tag);
                using (SQLiteCommand command = new SQLiteCommand("INSERT OR IGNORE INTO qb_question_tags(question_id, tag_id) VALUES(@question_id, @tag_id)", connection, transaction))
                {
                    command.Parameters.AddWithValue("@question_id", questionId);
                    command.Parameters.AddWithValue("@tag_id", tagId);
                    command.ExecuteNonQuery();
                }
            }
        }

        private static void ClearQuestionTags(SQLiteConnection connection, SQLiteTransaction transaction, long questionId)
        {
            using (SQLiteCommand command = new SQLiteCommand("DELETE FROM qb_question_tags WHERE question_id=@question_id", connection, transaction))
            {
                command.Parameters.AddWithValue("@question_id", questionId);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// INSERT OR IGNORE leaves an existing tag of that name untouched, and the SELECT then
        /// fetches its id in either case. The UNIQUE check on name is case-sensitive in SQLite, so
        /// Math and math become separate tags.
        /// </summary>
        private static long EnsureTag(SQLiteConnection connection, SQLiteTransaction transaction, string tagName)
        {
            using (SQLiteCommand command = new SQLiteCommand("INSERT OR IGNORE INTO qb_tags(name, sort_order, group_order, created_at) VALUES(@name, @sort_order, @group_order, @created_at)", connection, transaction))
            {
                command.Parameters.AddWithValue("@name", tagName);
                command.Parameters.AddWithValue("@sort_order", 0);
                command.Parameters.AddWithValue("@group_order", 0);
                command.Parameters.AddWithValue("@created_at", ToDbDate(DateTime.Now));
                command.ExecuteNonQuery();
            }

            using (SQLiteCommand command = new SQLiteCommand("SELECT id FROM qb_tags WHERE name=@name", connection, transaction))
            {
                command.Parameters.AddWithValue("@name", tagName);
                return Convert.ToInt64(command.ExecuteScalar());
            }
        }

        /// <summary>
        /// Unreadable JSON falls back to an empty list instead of failing the whole read. NULL text
        /// columns come back as empty strings, because Convert.ToString turns DBNull into an empty
        /// string.
        /// </summary>
        private static QuestionBankItem ReadQuestion(IDataRecord reader)
        {
            var question = new QuestionBankItem
            {
                Id = Convert.ToInt64(reader["id"]),
                Type = QuestionBankPaperBuilder.ParseType(Convert.ToString(reader["type"])),
                Title = Convert.ToString(reader["title"]),
                StemNote = Convert.ToString(reader["stem_note"]),
                Answer = Convert.ToString(reader["answer"]),
                Analysis = Convert.ToString(reader["analysis"]),
                IsFavorite = ToBool(reader["is_favorite"]),
                CreatedAt = ParseDate(reader["created_at"]),
                UpdatedAt = ParseDate(reader["updated_at"])
            };

            string optionsJson = Convert.ToString(reader["options_json"]);
            if (!string.IsNullOrWhiteSpace(optionsJson))
            {
                try
                {
                    question.Options = JsonConvert.DeserializeObject<List<QuestionBankOption>>(optionsJson) ?? new List<QuestionBankOption>();
                }
                catch
                {
                    question.Options = new List<QuestionBankOption>();
                }
            }

            string imagesJson = Convert.ToString(reader["images_json"]);
            if (!string.IsNullOrWhiteSpace(imagesJson))
            {
                try
                {
                    question.Images = JsonConvert.DeserializeObject<List<QuestionBankImage>>(imagesJson) ?? new List<QuestionBankImage>();
                }
                catch
                {
                    question.Images = new List<QuestionBankImage>();
                }
            }
            // Normalized whether or not the column held JSON, which matches what
            // AddQuestionParameters stores.
            question.Images = QuestionBankPaperBuilder.NormalizeStemImages(question.Images);

            // tag_names is the list joined with || by GROUP_CONCAT, or NULL when the question has
            // no tags.
            string tags = Convert.ToString(reader["tag_names"]);
            question.Tags = string.IsNullOrWhiteSpace(tags)
                ? new List<string>()
                : tags.Split(new[] { "||" }, StringSplitOptions.RemoveEmptyEntries).Distinct().ToList();

            return question;
        }

        /// <summary>
        /// Trims names, drops blanks, and keeps the first spelling among names that are equal when
        /// case is ignored, e.g. [" a ", "A", ""] gives ["a"].
        /// </summary>
        private static List<string> NormalizeTags(IEnumerable<string> tags)
        {
            return (tags ?? new List<string>())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private static QuestionBankQuery CloneQuery(QuestionBankQuery query)
        {
            query = query ?? new QuestionBankQuery();
            return new QuestionBankQuery
            {
                Keyword = query.Keyword,
                Types = query.Types == null ? new List<QuestionBankQuestionType>() : new List<QuestionBankQuestionType>(query.Types),
                Tags = query.Tags == null ? new List<string>() : new List<string>(query.Tags),
                FavoriteOnly = query.FavoriteOnly,
                Limit = query.Limit
            };
        }

        /// <summary>
        /// Blank strings become NULL so that empty and missing values are stored the same way;
        /// ReadQuestion turns both back into an empty string.
        /// </summary>
        private static object ToDbValue(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? (object)DBNull.Value : value.Trim();
        }

        /// <summary>
        /// Local time to the second. This fixed-width format sorts as text in time order, which
        /// ORDER BY updated_at depends on.
        /// </summary>
        private static string ToDbDate(DateTime value)
        {
            return value.ToString("yyyy-MM-dd HH:mm:ss");
        }

        /// <summary>
        /// Unparseable or NULL values become DateTime.MinValue rather than throwing.
        /// </summary>
        private static DateTime ParseDate(object value)
        {
            DateTime result;
            return DateTime.TryParse(Convert.ToString(value), out result) ? result : DateTime.MinValue;
        }

        /// <summary>
        /// Goes through a string so that integer, text or NULL columns can all be parsed; anything
        /// that does not parse gives 0.
        /// </summary>
        private static int ToInt(object value)
        {
            int result;
            return int.TryParse(Convert.ToString(value), out result) ? result : 0;
        }

        /// <summary>
        /// True only for a nonzero integer; NULL or non-numeric text gives false.
        /// </summary>
        private static bool ToBool(object value)
        {
            int result;
            return int.TryParse(Convert.ToString(value), out result) && result != 0;
        }

        /// <summary>
        /// A fixed file under the current user's roaming application data folder.
        /// </summary>
        public static string GetDefaultDatabasePath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Miravik",
                "QuestionBank",
                "ClipWiseQuestionBank.db");
        }
    }

    /// <summary>
    /// Filters for QueryQuestions: an Id above zero, a keyword, types, tags and the favorite flag
    /// each narrow the result, and they are joined by AND.
    /// </summary>
    public class QuestionBankQuery
    {
        public QuestionBankQuery()
        {
            Types = new List<QuestionBankQuestionType>();
            Tags = new List<string>();
            // Same value QueryQuestions uses when Limit is zero or less.
            Limit = 300;
        }

        public long Id { get; set; }
        public string Keyword { get; set; }
        public List<QuestionBankQuestionType> Types { get; set; }
        public List<string> Tags { get; set; }
        public bool FavoriteOnly { get; set; }
        public int Limit { get; set; }
    }

    /// <summary>
    /// Snapshot returned by LoadState: the filtered questions plus tags and counts for the whole
    /// bank.
    /// </summary>
    public class QuestionBankState
    {
        public List<QuestionBankItem> Questions { get; set; }
        public List<QuestionBankTag> Tags { get; set; }
        public Dictionary<string, int> TypeCounts { get; set; }
        public int FavoriteCount { get; set; }
        public string DatabasePath { get; set; }
    }

    /// <summary>
    /// Counts from ImportQuestions: items saved, items skipped for matching an existing type and
    /// title, and items skipped for a blank title.
    /// </summary>
    public class QuestionBankImportResult
    {
        public int Imported { get; set; }
        public int Duplicated { get; set; }
        public int Skipped { get; set; }
    }
}
