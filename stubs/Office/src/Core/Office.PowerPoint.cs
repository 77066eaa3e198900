// Stands in for Microsoft.Office.Core (office.dll, part of the Office host program, not available here):
// what the PowerPoint add-in calls beyond the Excel ones — built-in commands by idMso
// (CommandBars.ExecuteMso), the SmartArt types (the stand-in never creates SmartArt, so HasSmartArt is
// always false; the types let the code that checks for it run), TextRange2.Characters[start, length]
// and the paragraph indents of TextRange2.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Core
{
    public partial class CommandBars
    {
        /// <summary>Built-in commands the host application offers by idMso.</summary>
        internal readonly Dictionary<string, Action> Commands = new Dictionary<string, Action>(StringComparer.OrdinalIgnoreCase);

        public void ExecuteMso(string idMso)
        {
            if (!Commands.TryGetValue(idMso ?? "", out Action command)) throw new COMException("此 Office 替身没有命令: " + idMso);
            command();
        }
    }

    public partial class SmartArt
    {
        private readonly List<SmartArtNode> _nodes = new List<SmartArtNode>();

        public SmartArtNodes AllNodes => new SmartArtNodes(_nodes);
        public SmartArtNodes Nodes => new SmartArtNodes(_nodes);
    }

    public partial class SmartArtNodes : IEnumerable
    {
        private readonly List<SmartArtNode> _nodes;

        internal SmartArtNodes(List<SmartArtNode> nodes) { _nodes = nodes; }

        public int Count => _nodes.Count;

        [IndexerName("_Default")]
        public SmartArtNode this[object Index] => Item(Index);

        public SmartArtNode Item(object Index) => _nodes[Convert.ToInt32(Index) - 1];

        public IEnumerator GetEnumerator() => _nodes.GetEnumerator();
    }

    public partial class SmartArtNode
    {
        private string _text = "";

        public TextFrame2 TextFrame2 => new TextFrame2(() => _text, t => _text = t);
    }

    public partial class TextRange2
    {
        /// <summary>Characters[start, length] as the add-in writes it (get_Characters).</summary>
        public CharactersIndexer Characters => new CharactersIndexer(this);

        public sealed class CharactersIndexer
        {
            private readonly TextRange2 _range;

            internal CharactersIndexer(TextRange2 range) { _range = range; }

            public TextRange2 this[int Start = -1, int Length = -1] => _range.get_Characters(Start, Length);
        }
    }

    public partial class ParagraphFormat2
    {
        public virtual float LeftIndent { get; set; }
        public virtual float RightIndent { get; set; }
        public virtual float FirstLineIndent { get; set; }
    }
}
