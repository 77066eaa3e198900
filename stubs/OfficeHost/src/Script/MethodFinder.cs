// Part of OfficeHost, the stand-in for Microsoft Office (a Windows-only host program): the script
// command `call Namespace.Type.Method args…` runs a public static method of the add-in or its
// libraries directly, as a VBA macro or a test would; this finds the type and method and converts
// the words to the parameter types (@A1:B3 and the like are document references).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace OfficeHost.Script
{
    internal static class MethodFinder
    {
        /// <summary>A type by full name in the loaded assemblies, then in the assemblies of the add-in's folder; "Outer.Inner" also finds nested types.</summary>
        public static Type FindType(string fullName, string folder)
        {
            Type t = FindLoaded(fullName);
            if (t != null)
            {
                return t;
            }
            foreach (string dll in Directory.GetFiles(folder, "*.dll").Concat(Directory.GetFiles(folder, "*.exe")))
            {
                try
                {
                    AssemblyName name = AssemblyName.GetAssemblyName(dll);
                    if (AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name == name.Name)) continue;
                    Assembly.Load(name);
                }
                catch (BadImageFormatException)
                {
                    // a native library
                }
                catch (Exception)
                {
                    // an assembly that does not load here is not the one asked for
                }
                t = FindLoaded(fullName);
                if (t != null)
                {
                    return t;
                }
            }
            throw new TypeLoadException("找不到类型 " + fullName);
        }

        private static Type FindLoaded(string fullName)
        {
            var candidates = new List<string> { fullName };
            // Nested types are named Outer+Inner by reflection.
            string nested = fullName;
            int dot;
            while ((dot = nested.LastIndexOf('.')) > 0)
            {
                nested = nested.Substring(0, dot) + "+" + nested.Substring(dot + 1);
                candidates.Add(nested);
            }
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                foreach (string candidate in candidates)
                {
                    Type t = a.GetType(candidate, false);
                    if (t != null) return t;
                }
            }
            return null;
        }

        /// <summary>
        /// Picks the overload whose parameters take the words, and converts them: static methods, public or not (a
        /// worker that a ribbon callback runs inline is a private helper), and instance methods of the ribbon class or of a type with a
        /// parameterless constructor or one taking the Application, which the caller runs on a new instance.
        /// </summary>
        public static object[] Bind(Type type, string name, List<string> words, Func<string, object> resolve, out MethodInfo chosen)
        {
            List<MethodInfo> methods = type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance)
                .Where(m => m.Name == name && !m.IsGenericMethodDefinition && (m.IsStatic || ConstructorFor(type) != null))
                .OrderBy(m => m.GetParameters().Length).ToList();
            if (methods.Count == 0)
            {
                throw new MissingMethodException(type.FullName + " 没有可调用的方法 " + name);
            }
            var errors = new List<string>();
            foreach (MethodInfo m in methods)
            {
                ParameterInfo[] ps = m.GetParameters();
                int required = ps.Count(p => !p.IsOptional && !IsParams(p));
                if (words.Count < required || (words.Count > ps.Length && !(ps.Length > 0 && IsParams(ps[ps.Length - 1]))))
                {
                    continue;
                }
                try
                {
                    var values = new object[ps.Length];
                    for (int i = 0; i < ps.Length; i++)
                    {
                        if (IsParams(ps[i]))
                        {
                            Type element = ps[i].ParameterType.GetElementType();
                            List<string> restWords = words.Skip(i).ToList();
                            Array array = Array.CreateInstance(element, restWords.Count);
                            for (int j = 0; j < restWords.Count; j++) array.SetValue(Convert(restWords[j], element, resolve), j);
                            values[i] = array;
                            break;
                        }
                        values[i] = i < words.Count ? Convert(words[i], ps[i].ParameterType, resolve) : ps[i].DefaultValue is DBNull ? null : ps[i].DefaultValue;
                    }
                    chosen = m;
                    return values;
                }
                catch (Exception ex)
                {
                    errors.Add(m + ": " + (ex.InnerException ?? ex).Message);
                }
            }
            throw new ArgumentException("参数与 " + type.FullName + "." + name + " 的重载不符 (" + words.Count + " 个参数)" +
                (errors.Count > 0 ? ": " + string.Join("; ", errors) : ": " + string.Join("; ", methods.Select(m => m.ToString()))));
        }

        /// <summary>
        /// The constructor an instance method's object is made with: the parameterless one, else one
        /// that takes only the host's Application (the add-in's components are made so, e.g.
        /// new CostTableFomatterComponent(Globals.ThisAddIn.Application)).
        /// </summary>
        private static ConstructorInfo ConstructorFor(Type type)
        {
            return type.GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null)
                ?? type.GetConstructors().FirstOrDefault(c => c.GetParameters().Length == 1 && c.GetParameters()[0].ParameterType.FullName != null
                    && c.GetParameters()[0].ParameterType.FullName.EndsWith(".Application", StringComparison.Ordinal))
                // A form made from one object that the script has no word for (an avatar, a MAC text): made with null.
                ?? type.GetConstructors().FirstOrDefault(c => c.GetParameters().Length == 1 && !c.GetParameters()[0].ParameterType.IsValueType);
        }

        /// <summary>A new object of the type for an instance method, given the host's Application.</summary>
        public static object NewInstance(Type type, object application)
        {
            ConstructorInfo ctor = ConstructorFor(type);
            if (ctor.GetParameters().Length == 0) return ctor.Invoke(null);
            return ctor.Invoke(new[] { ctor.GetParameters()[0].ParameterType.IsInstanceOfType(application) ? application : null });
        }

        private static bool IsParams(ParameterInfo p)
        {
            return p.IsDefined(typeof(ParamArrayAttribute), false);
        }

        private static object Convert(string word, Type type, Func<string, object> resolve)
        {
            // &Namespace.Type.Method for a delegate parameter: that static method (a pane's settings loader and saver).
            if (word.StartsWith("&", StringComparison.Ordinal) && typeof(Delegate).IsAssignableFrom(type))
            {
                int dot = word.LastIndexOf('.');
                Type owner = FindLoaded(word.Substring(1, dot - 1)) ?? throw new TypeLoadException("找不到类型 " + word.Substring(1, dot - 1));
                MethodInfo target = owner.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                    .First(m => m.Name == word.Substring(dot + 1) && m.GetParameters().Length == type.GetMethod("Invoke").GetParameters().Length);
                return Delegate.CreateDelegate(type, target);
            }
            if (word.StartsWith("@", StringComparison.Ordinal) && word.Length > 1)
            {
                return ScriptValues.ConvertTo(resolve(word), type);
            }
            return ScriptValues.ConvertTo(word, type);
        }
    }
}
