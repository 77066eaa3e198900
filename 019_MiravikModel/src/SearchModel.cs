namespace Miravik.Model
{
    /// <summary>
    /// 查询功能的共用状态：所选定额标准、定额项目号、输出表名和分页、行列计数。
    /// </summary>
    public class SearchModel
    {
        /// <summary>所选定额标准的 FileID（0 为全部标准，9999 为未选具体标准）。</summary>
        protected int DEstyle;
        /// <summary>用于查询的定额项目号（部分编号）。</summary>
        protected string DEXMCode;
        /// <summary>输出工作表名。</summary>
        protected string SheetName;
        /// <summary>临时文本（如定额项目的章节名）。</summary>
        protected string tmpStr;
        /// <summary>数据文件路径。</summary>
        protected string dataFilePath;
        /// <summary>定额子目数、页数、工料机行数。</summary>
        protected int dezmN, pageN, gljN;
        /// <summary>末行号、临时计数、所在页、所在列。</summary>
        protected int nRow, tmpN, inPageN, inColN;
    }
}
