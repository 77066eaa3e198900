// Stands in for Microsoft Word's interop Template(s), BuildingBlockEntries and BuildingBlock (Word is a
// Windows host program that is not available here): the stand-in Word has its Normal template and no
// installed building-block templates, so a document's template starts without building blocks; a
// building block, once there, inserts its formatted content.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Microsoft.Office.Interop.Word
{
    public partial class Templates : IEnumerable
    {
        internal readonly List<Template> Items = new List<Template>();

        public int Count => Items.Count;

        [IndexerName("_Default")]
        public Template this[object Index] => Index is string name
            ? Items.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase)) ?? throw new System.Runtime.InteropServices.COMException("集合中所需的成员不存在。")
            : Items[Convert.ToInt32(Index) - 1];

        public IEnumerator GetEnumerator() => Items.ToList().GetEnumerator();
    }

    public partial class Template
    {
        internal Template(string name) { Name = name; }

        public string Name { get; }

        public BuildingBlockEntries BuildingBlockEntries { get; } = new BuildingBlockEntries();
    }

    public partial class BuildingBlockEntries : IEnumerable
    {
        internal readonly List<BuildingBlock> Items = new List<BuildingBlock>();

        public int Count => Items.Count;

        public BuildingBlock Item(object Index) => Index is string name
            ? Items.FirstOrDefault(b => b.Name == name) ?? throw new System.Runtime.InteropServices.COMException("集合中所需的成员不存在。")
            : Items[Convert.ToInt32(Index) - 1];

        public IEnumerator GetEnumerator() => Items.ToList().GetEnumerator();
    }

    public partial class BuildingBlock
    {
        private readonly Fragment _content;

        internal BuildingBlock(string name, string category, Fragment content)
        {
            Name = name;
            Category = new Category(category);
            _content = content;
        }

        public string Name { get; }

        public Category Category { get; }

        /// <summary>Puts the building block's content in place of the range; returns the inserted range.</summary>
        public Range Insert(Range Where, object RichText = null)
        {
            Where.ReplaceWith(_content);
            return Where.Duplicate;
        }
    }

    public partial class Category
    {
        internal Category(string name) { Name = name; }

        public string Name { get; }
    }

    public partial class Application
    {
        private Templates _templates;

        /// <summary>The templates Word has loaded: here the Normal template only.</summary>
        public Templates Templates
        {
            get
            {
                if (_templates == null)
                {
                    _templates = new Templates();
                    _templates.Items.Add(new Template("Normal.dotm"));
                }
                return _templates;
            }
        }

        public Template NormalTemplate => Templates[1];
    }

    public partial class Document
    {
        /// <summary>The template the document is based on (a Template).</summary>
        public object AttachedTemplate => Application.NormalTemplate;
    }
}
