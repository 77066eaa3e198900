/*
 * Runs read-only queries against a SQLite file under the application's base directory, passing the
 * same path and password to SqliteHelper on every call. GetCategories aggregates rows by chapter,
 * section and subsection and folds them into a three-level tree of RailwayCategoryNode, whose view
 * models carry the filter values that SearchMaterials accepts. SearchMaterials builds a
 * parameterized WHERE clause from an optional keyword and exact-match filters, counts all matches,
 * then fetches one page. Each public method issues its own queries and keeps no state between
 * calls.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Miravik.SQLite;

namespace MelraTec
{
    /// <summary>
    /// 项目内置的铁路材料基价只读查询。
    /// </summary>
    public static class RailwayMaterialBasePriceSearch
    {
        public const string DatabasePassword = "<DATABASE_PASSWORD>";
        /// <summary>
        /// Built from the AppDomain base directory rather than the working directory, so the file
        /// is found wherever the process is launched from.
        /// </summary>
        private static readonly string DatabasePath = Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory,
            "Resources", "data", "RailwayMaterialBasePrice.db");
        /// <summary>
        /// Upper bound for the page size in SearchMaterials; a request for 10000 rows is cut to
        /// 5000.
        /// </summary>
        private const int MaxPageSize = 5000;

        /// <summary>
        /// Children are looked up by exact, case-sensitive name, and a separate list keeps their
        /// first-seen order, so the tree follows the SQL ordering in GetCategories rather than
        /// dictionary order.
        /// </summary>
        private sealed class RailwayCategoryNode
        {
            private readonly Dictionary<string, RailwayCategoryNode> _children =
                new Dictionary<string, RailwayCategoryNode>(StringComparer.Ordinal);
            private readonly List<RailwayCategoryNode> _orderedChildren = new List<RailwayCategoryNode>();

            public RailwayCategoryNode(string name, string chapter, string section, string subsection)
            {
                Name = name;
                Chapter = chapter;
                Section = section;
                Subsection = subsection;
            }

            public string Name { get; private set; }
            public string Chapter { get; private set; }
            public string Section { get; private set; }
            public string Subsection { get; private set; }
            /// <summary>
            /// Set by the caller, which adds each group's count at every level; it is not
            /// recomputed from the children.
            /// </summary>
            public int Count { get; set; }

            /// <summary>
            /// When a child with this name already exists it is returned unchanged and the other
            /// arguments are ignored.
            /// </summary>
            public RailwayCategoryNode GetOrAddChild(
                string name, string chapter, string section, string subsection)
            {
                RailwayCategoryNode child;
                if (!_children.TryGetValue(name, out child))
                {
                    child = new RailwayCategoryNode(name, chapter, section, subsection);
                    _children.Add(name, child);
                    _orderedChildren.Add(child);
                }
                return child;
            }

            /// <summary>
            /// Recursive, so a subsection node yields an empty children list; a node named "Steel"
            /// with count 12 is labelled "Steel (12)".
            /// </summary>
            public object ToViewModel()
            {
                return new
                {
                    name = Name + " (" + Count + ")",
                    values = new
                    {
                        chapter = Chapter,
                        section = Section,
                        subsection = Subsection
                    },
                    children = _orderedChildren.ConvertAll(child => child.ToViewModel())
                };
            }
        }

        public static object GetStatistics()
        {
            int itemCount = Convert.ToInt32(SqliteHelper.SelectScalarToSql(DatabasePath,
                "SELECT COUNT(*) FROM RailwayMaterials", DatabasePassword, null));
            int chapterCount = Convert.ToInt32(SqliteHelper.SelectScalarToSql(DatabasePath,
                "SELECT COUNT(DISTINCT Chapter) FROM RailwayMaterials", DatabasePassword, null));
            return new
            {
                itemCount = itemCount,
                chapterCount = chapterCount
            };
        }

        /// <summary>
        /// Each result row is one distinct chapter/section/subsection triple, and its count is
        /// added to all three levels: rows (A,S1,T1,3) and (A,S1,T2,2) give A (5), then S1 (5),
        /// then T1 (3) and T2 (2).
        /// </summary>
        public static List<object> GetCategories()
        {
            DataTable dt = SqliteHelper.SelectToSql(DatabasePath, @"
SELECT Chapter, [Section], Subsection, COUNT(*) AS ItemCount, MIN(SortNo) AS MinSortNo
FROM RailwayMaterials
GROUP BY Chapter, [Section], Subsection
ORDER BY MinSortNo, Chapter, [Section], Subsection", DatabasePassword, null);

            Dictionary<string, RailwayCategoryNode> chapters =
                new Dictionary<string, RailwayCategoryNode>(StringComparer.Ordinal);
            List<RailwayCategoryNode> chapterNodes = new List<RailwayCategoryNode>();

            foreach (DataRow row in dt.Rows)
            {
                // GetText turns NULL into "", so NULL and empty values fall into the same node.
                string chapter = GetText(row, "Chapter");
                string section = GetText(row, "Section");
                string subsection = GetText(row, "Subsection");
                int count = Convert.ToInt32(row["ItemCount"]);

                RailwayCategoryNode chapterNode;
                if (!chapters.TryGetValue(chapter, out chapterNode))
                {
                    // Empty section and subsection mean that selecting a chapter node filters by
                    // chapter alone, because AddEqualsCondition skips blank values.
                    chapterNode = new RailwayCategoryNode(chapter, chapter, "", "");
                    chapters.Add(chapter, chapterNode);
                    chapterNodes.Add(chapterNode);
                }
                chapterNode.Count += count;

                RailwayCategoryNode sectionNode = chapterNode.GetOrAddChild(section, chapter, section, "");
                sectionNode.Count += count;
                RailwayCategoryNode subsectionNode = sectionNode.GetOrAddChild(subsection, chapter, section, subsection);
                subsectionNode.Count += count;
            }

            return chapterNodes.ConvertAll(node => node.ToViewModel());
        }

        public static object SearchMaterials(
            string keyword, string chapter, string section, string subsection,
            int pageIndex, int pageSize)
        {
            // A negative page index becomes 0, and a page size of 0 or less becomes 1.
            pageIndex = Math.Max(0, pageIndex);
            pageSize = Math.Max(1, Math.Min(MaxPageSize, pageSize));

            Dictionary<string, object> parameters = new Dictionary<string, object>();
            List<string> conditions = new List<string>();

            if (!string.IsNullOrWhiteSpace(keyword))
            {
                // One @keyword parameter serves all eight columns, and the surrounding % signs
                // make it a substring match.
                conditions.Add("(Chapter LIKE @keyword OR [Section] LIKE @keyword OR Subsection LIKE @keyword " +
                    "OR MaterialCode LIKE @keyword OR NameSpecification LIKE @keyword OR Unit LIKE @keyword " +
                    "OR PriceKind LIKE @keyword OR Remarks LIKE @keyword)");
                parameters.Add("@keyword", "%" + keyword.Trim() + "%");
            }
            AddEqualsCondition(conditions, parameters, "Chapter", "@chapter", chapter);
            AddEqualsCondition(conditions, parameters, "[Section]", "@section", section);
            AddEqualsCondition(conditions, parameters, "Subsection", "@subsection", subsection);

            // All conditions must hold together; with none, the whole table matches.
            string where = conditions.Count == 0 ? "" : " WHERE " + string.Join(" AND ", conditions);
            // Runs before the paging parameters are added, so totalCount is the number of all
            // matching rows, not the number on this page.
            int totalCount = Convert.ToInt32(SqliteHelper.SelectScalarToSql(DatabasePath,
                "SELECT COUNT(*) FROM RailwayMaterials" + where, DatabasePassword, parameters));
            parameters.Add("@pageSize", pageSize);
            // For page index 2 with page size 50 the offset is 100, giving rows 101 to 150 of the
            // ordered result.
            parameters.Add("@offset", pageIndex * pageSize);

            // Id breaks ties between equal SortNo values, so rows don't shift between pages.
            DataTable dt = SqliteHelper.SelectToSql(DatabasePath, @"
SELECT Id, SortNo, Chapter, [Section], Subsection, MaterialCode, NameSpecification, Unit,
       BasePrice, UnitWeight, PriceKind, Remarks
FROM RailwayMaterials" + where + @"
ORDER BY SortNo, Id LIMIT @pageSize OFFSET @offset", DatabasePassword, parameters);

            List<object> items = new List<object>();
            foreach (DataRow row in dt.Rows)
            {
                items.Add(new
                {
                    id = Convert.ToInt32(row["Id"]),
                    sortNo = Convert.ToInt32(row["SortNo"]),
                    chapter = GetText(row, "Chapter"),
                    section = GetText(row, "Section"),
                    subsection = GetText(row, "Subsection"),
                    materialCode = GetText(row, "MaterialCode"),
                    nameSpecification = GetText(row, "NameSpecification"),
                    unit = GetText(row, "Unit"),
                    basePrice = GetText(row, "BasePrice"),
                    unitWeight = GetText(row, "UnitWeight"),
                    priceKind = GetText(row, "PriceKind"),
                    remarks = GetText(row, "Remarks")
                });
            }

            return new
            {
                items = items,
                totalCount = totalCount,
                pageIndex = pageIndex,
                pageSize = pageSize
            };
        }

        public static bool DatabaseExists()
        {
            return File.Exists(DatabasePath);
        }


        private static void AddEqualsCondition(
            List<string> conditions, Dictionary<string, object> parameters,
            string column, string parameterName, string value)
        {
            // A blank or whitespace-only filter adds no condition; the column name is supplied by
            // the caller and only the trimmed value goes in as a parameter.
            if (string.IsNullOrWhiteSpace(value)) return;
            conditions.Add(column + " = " + parameterName);
            parameters.Add(parameterName, value.Trim());
        }

        private static string GetText(DataRow row, string column)
        {
            // Any non-null value is converted with Convert.ToString, so callers always get a
            // string and never DBNull.
            return row[column] == DBNull.Value ? "" : Convert.ToString(row[column]);
        }
    }
}
