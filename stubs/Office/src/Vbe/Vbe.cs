// Stands in for Microsoft.Vbe.Interop (the VBA editor inside the Office host program, not available
// here): a VBA project of modules holding code text. Nothing is ever executed.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Microsoft.Vbe.Interop
{
    public enum vbext_ComponentType
    {
        vbext_ct_StdModule = 1,
        vbext_ct_ClassModule = 2,
        vbext_ct_MSForm = 3,
        vbext_ct_ActiveXDesigner = 11,
        vbext_ct_Document = 100
    }

    public enum vbext_WindowState
    {
        vbext_ws_Normal = 0,
        vbext_ws_Minimize = 1,
        vbext_ws_Maximize = 2
    }

    public partial class VBE
    {
        public Window MainWindow { get; } = new Window();
        public VBProject ActiveVBProject { get; set; }
    }

    public partial class Window
    {
        public bool Visible { get; set; }
        public vbext_WindowState WindowState { get; set; }
        public string Caption { get; set; } = "Microsoft Visual Basic for Applications";
    }

    public partial class VBProject
    {
        public VBProject() { VBComponents = new VBComponents(this); }
        public VBComponents VBComponents { get; }
        public string Name { get; set; } = "VBAProject";
    }

    public partial class VBComponents : IEnumerable
    {
        private readonly VBProject _project;
        internal readonly List<VBComponent> List = new List<VBComponent>();
        internal VBComponents(VBProject project) { _project = project; }

        public VBProject Parent => _project;
        public int Count => List.Count;

        public VBComponent Add(vbext_ComponentType ComponentType)
        {
            string prefix = ComponentType == vbext_ComponentType.vbext_ct_ClassModule ? "类" : ComponentType == vbext_ComponentType.vbext_ct_MSForm ? "UserForm" : "模块";
            int i = 1;
            while (List.Any(c => c.Name == prefix + i)) i++;
            var comp = new VBComponent(this, prefix + i, ComponentType);
            List.Add(comp);
            return comp;
        }

        /// <summary>Imports a .bas/.cls/.frm file: its Attribute VB_Name gives the module name, the rest is the code.</summary>
        public VBComponent Import(string FileName)
        {
            string[] lines = File.ReadAllLines(FileName);
            string ext = Path.GetExtension(FileName).ToLowerInvariant();
            var type = ext == ".cls" ? vbext_ComponentType.vbext_ct_ClassModule : ext == ".frm" ? vbext_ComponentType.vbext_ct_MSForm : vbext_ComponentType.vbext_ct_StdModule;
            string name = Path.GetFileNameWithoutExtension(FileName);
            var code = new List<string>();
            foreach (string line in lines)
            {
                if (line.StartsWith("Attribute VB_Name", StringComparison.OrdinalIgnoreCase))
                {
                    int q = line.IndexOf('"');
                    if (q >= 0) name = line.Substring(q + 1).TrimEnd('"', ' ');
                    continue;
                }
                if (line.StartsWith("Attribute ", StringComparison.OrdinalIgnoreCase) || line.StartsWith("VERSION ", StringComparison.OrdinalIgnoreCase)) continue;
                code.Add(line);
            }
            // Replaces any component of the same name, compared without case. The VBA editor
            // instead keeps the existing module and gives the imported one a new name, with a
            // number added.
            List.RemoveAll(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
            var comp = new VBComponent(this, name, type);
            comp.CodeModule.AddFromString(string.Join("\n", code));
            List.Add(comp);
            return comp;
        }

        public void Remove(VBComponent VBComponent) => List.Remove(VBComponent);

        [IndexerName("_Default")]
        public VBComponent this[object index] => Item(index);

        public VBComponent Item(object index)
        {
            VBComponent c = index is string s
                ? List.FirstOrDefault(x => string.Equals(x.Name, s, StringComparison.OrdinalIgnoreCase))
                : List.ElementAtOrDefault(Convert.ToInt32(index, CultureInfo.InvariantCulture) - 1);
            if (c == null) throw new IndexOutOfRangeException("没有该模块: " + index);
            return c;
        }

        public IEnumerator GetEnumerator() => List.ToList().GetEnumerator();
    }

    public partial class VBComponent
    {
        private readonly VBComponents _owner;
        internal VBComponent(VBComponents owner, string name, vbext_ComponentType type)
        {
            _owner = owner;
            Name = name;
            Type = type;
            CodeModule = new CodeModule(this);
        }

        public string Name { get; set; }
        public vbext_ComponentType Type { get; }
        public CodeModule CodeModule { get; }
        public VBComponents Collection => _owner;

        public void Export(string FileName)
        {
            // Writes only the VB_Name attribute line and the code lines, whatever the component
            // type. The VBA editor's export also writes the module's other Attribute lines, and
            // for class modules and forms the VERSION header and the designer block.
            File.WriteAllText(FileName, "Attribute VB_Name = \"" + Name + "\"\r\n" + string.Join("\r\n", CodeModule.Text));
        }
    }

    public partial class CodeModule
    {
        internal readonly List<string> Text = new List<string>();
        internal CodeModule(VBComponent parent) { Parent = parent; }

        public VBComponent Parent { get; }
        public int CountOfLines => Text.Count;

        public void AddFromString(string String)
        {
            // Always appends at the end of the module. The VBA editor's AddFromString inserts the
            // text before the first procedure, and appends only when the module has no procedures.
            Text.AddRange((String ?? "").Replace("\r\n", "\n").Split('\n'));
        }

        public void AddFromFile(string FileName) => AddFromString(File.ReadAllText(FileName));

        public string get_Lines(int StartLine, int Count) =>
            string.Join("\r\n", Text.Skip(StartLine - 1).Take(Count));

        public void DeleteLines(int StartLine, int Count = 1) => Text.RemoveRange(StartLine - 1, Math.Min(Count, Text.Count - StartLine + 1));

        public void InsertLines(int Line, string String) =>
            Text.InsertRange(Math.Min(Line - 1, Text.Count), (String ?? "").Replace("\r\n", "\n").Split('\n'));
    }
}
