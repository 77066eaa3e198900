// Part of OfficeHost, the stand-in for Microsoft Office and the VSTO runtime (both Windows-only
// host programs): Office's ribbon engine calls an add-in's ribbon callbacks by the names written in
// its customUI XML, through IDispatch, with an IRibbonControl describing the control. This file
// does the same by reflection.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Microsoft.Office.Core;
using OfficeHost.Script;

namespace OfficeHost.Ribbon
{
    /// <summary>The control handed to each callback (Office's IRibbonControl).</summary>
    internal sealed class HostRibbonControl : IRibbonControl
    {
        public HostRibbonControl(string id, string tag, object context)
        {
            Id = id;
            Tag = tag;
            Context = context;
        }

        public string Id { get; }

        public string Tag { get; }

        public object Context { get; }
    }

    /// <summary>Finds and calls the callbacks of one ribbon object by name, as Office does.</summary>
    internal sealed class RibbonCallbacks
    {
        private readonly object _target;

        public RibbonCallbacks(object target)
        {
            _target = target;
        }

        public object Target => _target;

        /// <summary>Office's window object handed as IRibbonControl.Context (the active window).</summary>
        public Func<object> ContextProvider { get; set; }

        /// <summary>Where a callback's exception is reported (Office shows it as a ribbon error).</summary>
        public Action<string, Exception> ErrorSink { get; set; }

        /// <summary>How many callbacks have failed so far (a script counts a click whose callback threw as failed).</summary>
        public int ErrorCount { get; private set; }

        public IRibbonControl ControlFor(XElement element)
        {
            return new HostRibbonControl(RibbonXml.IdOf(element), RibbonXml.Attr(element, "tag"), ContextProvider?.Invoke());
        }

        public bool Has(string name)
        {
            return !string.IsNullOrEmpty(name) && FindMethods(name).Any();
        }

        /// <summary>Calls the callback with the given arguments; a missing callback or a throw is reported and gives null.</summary>
        public object Call(string name, params object[] args)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            MethodInfo method = FindMethods(name).FirstOrDefault(m => m.GetParameters().Length == args.Length);
            if (method == null)
            {
                ErrorCount++;
                ErrorSink?.Invoke(name, new MissingMethodException("回调不存在或参数个数不符: " + name + "/" + args.Length));
                return null;
            }
            try
            {
                ParameterInfo[] ps = method.GetParameters();
                var converted = new object[args.Length];
                for (int i = 0; i < args.Length; i++)
                {
                    converted[i] = ScriptValues.ConvertTo(args[i], ps[i].ParameterType);
                }
                return method.Invoke(method.IsStatic ? null : _target, converted);
            }
            catch (TargetInvocationException ex)
            {
                ErrorCount++;
                ErrorSink?.Invoke(name, ex.InnerException ?? ex);
                return null;
            }
            catch (Exception ex)
            {
                ErrorCount++;
                ErrorSink?.Invoke(name, ex);
                return null;
            }
        }

        public string CallString(string name, params object[] args)
        {
            return Call(name, args)?.ToString();
        }

        public bool? CallBool(string name, params object[] args)
        {
            object r = Call(name, args);
            if (r == null) return null;
            try { return Convert.ToBoolean(r); } catch { return null; }
        }

        public int? CallInt(string name, params object[] args)
        {
            object r = Call(name, args);
            if (r == null) return null;
            try { return Convert.ToInt32(r); } catch { return null; }
        }

        public Image CallImage(string name, params object[] args)
        {
            return Call(name, args) as Image;
        }

        private IEnumerable<MethodInfo> FindMethods(string name)
        {
            // IDispatch looks names up without regard to case; the VSTO ribbon class is COM-visible,
            // so only its public methods are reachable.
            return _target.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)
                .Where(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }
}
