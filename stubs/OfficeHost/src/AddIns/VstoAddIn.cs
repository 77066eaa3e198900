// Part of OfficeHost, the stand-in for Microsoft Office and the VSTO runtime (Windows-only host
// programs). The VSTO runtime loads an add-in assembly, creates its ThisAddIn (the class deriving
// from Microsoft.Office.Tools.AddInBase, completed by the VSTO-generated designer part), hands it
// the host's Application, runs Initialize/FinishInitialization (which call InternalStartup and raise
// Startup), asks it for the ribbon (CreateRibbonExtensibilityObject) and at the end raises
// Shutdown. This class does the same by reflection, since those members are protected.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Office.Core;

namespace OfficeHost.AddIns
{
    internal sealed class VstoAddIn
    {
        private const BindingFlags AnyInstance = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        private VstoAddIn(Type type, object instance)
        {
            Type = type;
            Instance = instance;
        }

        public Type Type { get; }

        public object Instance { get; }

        /// <summary>The add-in class of an assembly: the one deriving from Microsoft.Office.Tools.AddInBase, else one named ThisAddIn.</summary>
        public static Type FindAddInType(Assembly assembly)
        {
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                types = ex.Types.Where(t => t != null).ToArray();
            }
            return types.FirstOrDefault(t => t.IsClass && !t.IsAbstract && DerivesFrom(t, "Microsoft.Office.Tools.AddInBase"))
                ?? types.FirstOrDefault(t => t.IsClass && !t.IsAbstract && t.Name == "ThisAddIn");
        }

        /// <summary>
        /// Creates the add-in object as VSTO does and initializes it: Initialize() of the designer
        /// part sets Application, Globals.ThisAddIn and CustomTaskPanes. The host then asks for the
        /// ribbon (VSTO does so before Startup) and calls RunStartup.
        /// </summary>
        public static VstoAddIn Create(Type type, object application)
        {
            object instance = Construct(type, application);
            var addIn = new VstoAddIn(type, instance);
            addIn.InvokeIfPresent("Initialize");
            addIn.SetMemberIfNull("Application", application);
            return addIn;
        }

        /// <summary>FinishInitialization() of the designer part: InternalStartup, then OnStartup raising Startup.</summary>
        public void RunStartup()
        {
            if (!InvokeIfPresent("FinishInitialization"))
            {
                InvokeIfPresent("InternalStartup");
                if (!InvokeIfPresent("OnStartup"))
                {
                    RaiseEvent("Startup");
                }
            }
        }

        /// <summary>The type of the add-in's Application member (Excel's, Word's or PowerPoint's), or null.</summary>
        public static Type ApplicationTypeOf(Type addInType)
        {
            for (Type t = addInType; t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField("Application", AnyInstance | BindingFlags.DeclaredOnly);
                if (f != null) return f.FieldType;
                PropertyInfo p = t.GetProperty("Application", AnyInstance | BindingFlags.DeclaredOnly);
                if (p != null) return p.PropertyType;
            }
            return null;
        }

        /// <summary>
        /// The interop namespace of the Office application whose VSTO factory the add-in's constructor takes
        /// (Microsoft.Office.Tools.PowerPoint.ApplicationFactory → Microsoft.Office.Interop.PowerPoint), or null.
        /// </summary>
        public static string InteropNamespaceOfFactory(Type addInType)
        {
            const string tools = "Microsoft.Office.Tools.";
            string ns = addInType.GetConstructors(AnyInstance).SelectMany(c => c.GetParameters())
                .Select(p => p.ParameterType.Namespace).FirstOrDefault(n => n != null && n.StartsWith(tools, StringComparison.Ordinal));
            return ns == null ? null : "Microsoft.Office.Interop." + ns.Substring(tools.Length);
        }

        /// <summary>VSTO asks the add-in for its ribbon through CreateRibbonExtensibilityObject (protected).</summary>
        public IRibbonExtensibility CreateRibbonExtensibility()
        {
            MethodInfo m = FindMethod("CreateRibbonExtensibilityObject", 0);
            if (m != null)
            {
                return m.Invoke(Instance, null) as IRibbonExtensibility;
            }
            MethodInfo request = FindMethod("RequestService", 1);
            return request?.Invoke(Instance, new object[] { typeof(IRibbonExtensibility).GUID }) as IRibbonExtensibility;
        }

        /// <summary>The add-in's custom task panes (VSTO's CustomTaskPanes collection).</summary>
        public IEnumerable CustomTaskPanes
        {
            get { return GetMember("CustomTaskPanes") as IEnumerable; }
        }

        public void Shutdown()
        {
            if (!InvokeIfPresent("OnShutdown"))
            {
                RaiseEvent("Shutdown");
            }
        }

        private static bool DerivesFrom(Type t, string fullName)
        {
            for (Type b = t.BaseType; b != null; b = b.BaseType)
            {
                if (b.FullName == fullName) return true;
            }
            return false;
        }

        /// <summary>
        /// VSTO's designer part has a constructor (factory, serviceProvider); a hand-written one may
        /// have none. Each parameter gets the Application when it fits, a host object of the Office
        /// stand-in that implements the parameter type, or null.
        /// </summary>
        private static object Construct(Type type, object application)
        {
            ConstructorInfo ctor = type.GetConstructors(AnyInstance).OrderBy(c => c.GetParameters().Length).FirstOrDefault();
            if (ctor == null)
            {
                return Activator.CreateInstance(type, true);
            }
            object[] args = ctor.GetParameters().Select(p => ArgumentFor(p.ParameterType, application)).ToArray();
            return ctor.Invoke(args);
        }

        private static object ArgumentFor(Type parameterType, object application)
        {
            if (parameterType.IsInstanceOfType(application))
            {
                return application;
            }
            if (parameterType == typeof(IServiceProvider))
            {
                return new HostServiceProvider(application);
            }
            Type impl = parameterType.Assembly.GetTypes().FirstOrDefault(t => !t.IsAbstract && !t.IsInterface && parameterType.IsAssignableFrom(t)
                && t.GetConstructor(Type.EmptyTypes) != null);
            return impl != null ? Activator.CreateInstance(impl) : null;
        }

        private MethodInfo FindMethod(string name, int parameterCount)
        {
            for (Type t = Type; t != null; t = t.BaseType)
            {
                MethodInfo m = t.GetMethods(AnyInstance | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(x => x.Name == name && x.GetParameters().Length == parameterCount && !x.IsAbstract);
                if (m != null) return m;
            }
            return null;
        }

        private bool InvokeIfPresent(string name)
        {
            MethodInfo m = FindMethod(name, 0);
            if (m == null)
            {
                return false;
            }
            try
            {
                m.Invoke(Instance, null);
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            }
            return true;
        }

        private object GetMember(string name)
        {
            for (Type t = Type; t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, AnyInstance | BindingFlags.DeclaredOnly);
                if (f != null) return f.GetValue(Instance);
                PropertyInfo p = t.GetProperty(name, AnyInstance | BindingFlags.DeclaredOnly);
                if (p != null && p.GetIndexParameters().Length == 0 && p.CanRead) return p.GetValue(Instance);
            }
            return null;
        }

        private void SetMemberIfNull(string name, object value)
        {
            for (Type t = Type; t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, AnyInstance | BindingFlags.DeclaredOnly);
                if (f != null && f.FieldType.IsInstanceOfType(value))
                {
                    if (f.GetValue(Instance) == null) f.SetValue(Instance, value);
                    return;
                }
                PropertyInfo p = t.GetProperty(name, AnyInstance | BindingFlags.DeclaredOnly);
                if (p != null && p.PropertyType.IsInstanceOfType(value) && p.CanRead)
                {
                    if (p.GetValue(Instance) == null && p.CanWrite) p.SetValue(Instance, value);
                    return;
                }
            }
        }

        /// <summary>Raises a field-like event (Startup/Shutdown) by its backing delegate.</summary>
        private void RaiseEvent(string name)
        {
            for (Type t = Type; t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (f != null && typeof(Delegate).IsAssignableFrom(f.FieldType))
                {
                    var handler = f.GetValue(Instance) as Delegate;
                    try
                    {
                        handler?.DynamicInvoke(Instance, EventArgs.Empty);
                    }
                    catch (TargetInvocationException ex) when (ex.InnerException != null)
                    {
                        System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                    }
                    return;
                }
            }
        }

        /// <summary>The service provider VSTO hands to the add-in: it answers the host Application.</summary>
        private sealed class HostServiceProvider : IServiceProvider
        {
            private readonly object _application;

            public HostServiceProvider(object application)
            {
                _application = application;
            }

            public object GetService(Type serviceType)
            {
                return serviceType.IsInstanceOfType(_application) ? _application : null;
            }
        }
    }
}
