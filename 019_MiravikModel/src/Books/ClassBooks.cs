/*
 * Plain row shapes for the book library. ClassBooks is a directory row with a KeyID and a
 * ParentID. ClassBooksVo adds child nodes so rows can be nested into a tree. Each of the other
 * classes pairs a KeyID with a single text column.
 */
using System.Collections.Generic;

namespace Miravik.Model.Books
{
    /// <summary>书库目录（表 ClassBooks）</summary>
    public class ClassBooks
    {
        public string KeyID { get; set; }
        public string ParentID { get; set; }
        public string Name { get; set; }
        public string Remark { get; set; }
    }

    /// <summary>书库目录树节点</summary>
    public class ClassBooksVo : ClassBooks
    {
        /// <summary>
        /// SubData is not initialised, so it is null until a list is assigned; code that walks the
        /// tree must check it first.
        /// </summary>
        public List<ClassBooksVo> SubData { get; set; }
        public bool IsSubData { get; set; }
    }

    public class RemarkBooks
    {
        public string KeyID { get; set; }
        public string Remark { get; set; }
    }

    public class NounBooks
    {
        public string KeyID { get; set; }
        public string NounName { get; set; }
    }

    public class PurposeBooks
    {
        public string KeyID { get; set; }
        public string PurposeName { get; set; }
    }

    public class TypeBooks
    {
        public string KeyID { get; set; }
        public string Types { get; set; }
    }

    public class ImageBooks
    {
        public string KeyID { get; set; }
        public string Image { get; set; }
    }
}
