// Stands in for Microsoft Excel's interop Names and Name (Office is a Windows host program that is not
// available here): defined names of a stand-in workbook or sheet, resolved when a Range is looked up.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>A defined name (an interface as in the interop assembly, so that it can have a member called Name).</summary>
    public partial interface Name
    {
        string Name { get; set; }
        string NameLocal { get; }
        dynamic RefersTo { get; set; }
        dynamic RefersToLocal { get; set; }
        dynamic Value { get; set; }
        bool Visible { get; set; }
        string Comment { get; set; }
        int Index { get; }
        dynamic Parent { get; }
        Range RefersToRange { get; }
        void Delete();
    }

    public partial class DefinedName : Name
    {
        internal Names Owner;
        public DefinedName(Names owner, string name, string refersTo)
        {
            Owner = owner;
            this.Name_ = name;
            RefersTo = refersTo;
            Visible = true;
        }

        internal string Name_;
        public string Name { get => Name_; set => Name_ = value; }
        public string NameLocal => Name_;
        public string Comment { get; set; } = "";
        public int Index => Owner.List.IndexOf(this) + 1;
        public dynamic RefersTo { get; set; }
        public dynamic RefersToLocal { get => RefersTo; set => RefersTo = value; }
        public dynamic Value { get => RefersTo; set => RefersTo = value; }
        public bool Visible { get; set; }
        public dynamic Parent => (object)Owner.Sheet ?? Owner.Book;

        /// <summary>The range the name refers to; throws when it is not a range reference.</summary>
        public Range RefersToRange
        {
            get
            {
                string text = Convert.ToString((object)RefersTo, CultureInfo.InvariantCulture) ?? "";
                if (text.StartsWith("=")) text = text.Substring(1);
                Worksheet home = Owner.Sheet ?? Owner.Book._activeSheet ?? Owner.Book.SheetList.FirstOrDefault();
                Range r = home?.ParseAddress(text);
                if (r == null) throw new System.Runtime.InteropServices.COMException("名称不引用区域: " + Name_);
                return r;
            }
        }

        public void Delete() => Owner.List.Remove(this);
        public override string ToString() => Convert.ToString((object)RefersTo, CultureInfo.InvariantCulture);
    }

    public partial class Names : IEnumerable
    {
        internal readonly Workbook Book;
        internal readonly Worksheet Sheet;
        internal readonly List<DefinedName> List = new List<DefinedName>();

        internal Names(Workbook book, Worksheet sheet) { Book = book; Sheet = sheet; }

        public int Count => List.Count;

        public Name Add(object Name = null, object RefersTo = null, object Visible = null, object MacroType = null, object ShortcutKey = null,
            object Category = null, object NameLocal = null, object RefersToLocal = null, object CategoryLocal = null, object RefersToR1C1 = null,
            object RefersToR1C1Local = null)
        {
            string n = Convert.ToString(A1.IsMissing(Name) ? NameLocal : Name, CultureInfo.InvariantCulture);
            // RefersToR1C1 and RefersToR1C1Local are never read in this stub, unlike Excel, which
            // takes the reference from them when RefersTo is omitted.
            object target = A1.IsMissing(RefersTo) ? RefersToLocal : RefersTo;
            string refers = target is Range r ? "=" + r.get_Address(true, true, XlReferenceStyle.xlA1, true) : Convert.ToString(target, CultureInfo.InvariantCulture);
            if (refers != null && !refers.StartsWith("=")) refers = "=" + refers;
            List.RemoveAll(x => string.Equals(x.Name_, n, StringComparison.OrdinalIgnoreCase));
            var name = new DefinedName(this, n, refers);
            if (!A1.IsMissing(Visible)) name.Visible = Convert.ToBoolean(Visible, CultureInfo.InvariantCulture);
            List.Add(name);
            return name;
        }

        public Name Item(object Index = null, object IndexLocal = null, object RefersTo = null)
        {
            // The RefersTo argument is ignored in this stub, while Excel can also find a name by
            // what it refers to.
            object key = A1.IsMissing(Index) ? IndexLocal : Index;
            DefinedName found = key is string s
                ? List.FirstOrDefault(x => string.Equals(x.Name_, s, StringComparison.OrdinalIgnoreCase))
                : (Convert.ToInt32(key, CultureInfo.InvariantCulture) is int i && i >= 1 && i <= List.Count ? List[i - 1] : null);
            if (found == null) throw new System.Runtime.InteropServices.COMException("名称不存在: " + key);
            return found;
        }

        internal DefinedName Find(string n) => List.FirstOrDefault(x => string.Equals(x.Name_, n, StringComparison.OrdinalIgnoreCase));

        public IEnumerator GetEnumerator() => List.ToList().GetEnumerator();
    }

    public partial class Workbook
    {
        private Names _names;
        /// <summary>
        /// Only workbook-level names are kept here, since sheet-level ones sit in each
        /// Worksheet.Names, whereas Excel's Workbook.Names also lists the sheet-level names.
        /// </summary>
        public Names Names => _names ?? (_names = new Names(this, null));

        internal Range ResolveName(string name, Worksheet scope)
        {
            DefinedName n = scope?.Names.Find(name) ?? Names.Find(name);
            if (n == null) return null;
            try { return n.RefersToRange; } catch { return null; }
        }
    }

    public partial class Worksheet
    {
        private Names _names;
        public Names Names => _names ?? (_names = new Names(Workbook, this));
    }
}
