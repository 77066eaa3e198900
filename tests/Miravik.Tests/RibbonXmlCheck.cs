using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Miravik.Tests
{
    /// <summary>Reads an add-in's ribbon XML resource and lists the callbacks that RibbonUI lacks or holds with another signature than the ribbon calls.</summary>
    internal static class RibbonXmlCheck
    {
        internal static List<string> WrongCallbacks(string addIn, string ribbonType, string resource, out XDocument xml)
        {
            Assembly assembly = Assembly.LoadFrom(Path.Combine(OfficeHostScript.Root, addIn));
            Type ribbon = assembly.GetType(ribbonType, true);
            using (Stream stream = assembly.GetManifestResourceStream(resource))
            {
                xml = XDocument.Load(stream);
            }

            return xml.Descendants().SelectMany(e => e.Attributes())
                .Where(a => a.Name.LocalName == "onLoad" || a.Name.LocalName == "onAction" || a.Name.LocalName.StartsWith("get", StringComparison.Ordinal))
                .Select(a => new { Callback = a.Value, Kind = a.Name.LocalName })
                .Distinct()
                .Where(c => !HasRibbonSignature(ribbon, c.Callback, c.Kind))
                .Select(c => c.Kind + "=" + c.Callback)
                .ToList();
        }

        /// <summary>onLoad takes IRibbonUI; every other callback takes IRibbonControl and returns what its attribute asks for.</summary>
        private static bool HasRibbonSignature(Type ribbon, string name, string kind)
        {
            return ribbon.GetMethods(BindingFlags.Public | BindingFlags.Instance).Any(m =>
            {
                ParameterInfo[] ps = m.GetParameters();
                if (m.Name != name || ps.Length != 1) return false;
                string parameter = ps[0].ParameterType.FullName;
                switch (kind)
                {
                    case "onLoad": return parameter == "Microsoft.Office.Core.IRibbonUI";
                    case "onAction": return parameter == "Microsoft.Office.Core.IRibbonControl" && m.ReturnType == typeof(void);
                    case "getVisible":
                    case "getEnabled": return parameter == "Microsoft.Office.Core.IRibbonControl" && m.ReturnType == typeof(bool);
                    case "getImage": return parameter == "Microsoft.Office.Core.IRibbonControl" && typeof(System.Drawing.Image).IsAssignableFrom(m.ReturnType);
                    default: return parameter == "Microsoft.Office.Core.IRibbonControl" && m.ReturnType == typeof(string);
                }
            });
        }
    }
}
