// Part of OfficeHost, the stand-in for Microsoft Office and the VSTO runtime (Windows-only host
// programs): Office's side of one add-in ribbon. It reads the customUI XML the add-in returns from
// GetCustomUI, calls the onLoad callback with an IRibbonUI, runs a control's action callback when
// the control is clicked (refusing disabled or hidden controls, as Office does), and tells the view
// to redraw when the add-in invalidates the ribbon.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Office.Core;

namespace OfficeHost.Ribbon
{
    /// <summary>The IRibbonUI given to the add-in's onLoad callback.</summary>
    internal sealed class HostRibbonUI : IRibbonUI
    {
        private readonly RibbonHost _host;

        public HostRibbonUI(RibbonHost host)
        {
            _host = host;
        }

        public void Invalidate()
        {
            _host.RaiseInvalidated(null);
        }

        public void InvalidateControl(string ControlID)
        {
            _host.RaiseInvalidated(ControlID);
        }

        public void InvalidateControlMso(string ControlID)
        {
            _host.RaiseInvalidated(ControlID);
        }

        public void ActivateTab(string ControlID)
        {
            _host.RaiseTabActivated(ControlID);
        }

        public void ActivateTabMso(string ControlID)
        {
            _host.RaiseTabActivated(ControlID);
        }

        public void ActivateTabQ(string ControlID, string Namespace)
        {
            _host.RaiseTabActivated(ControlID);
        }
    }

    internal sealed class RibbonHost
    {
        private static readonly HashSet<string> ContainerKinds = new HashSet<string>
        {
            "customUI", "ribbon", "tabs", "tab", "group", "box", "buttonGroup", "menu", "splitButton", "dynamicMenu", "dialogBoxLauncher", "officeMenu", "qat", "sharedControls", "documentControls"
        };

        public RibbonHost(object ribbonObject, string xml)
        {
            Xml = xml;
            Document = RibbonXml.Parse(xml);
            Callbacks = new RibbonCallbacks(ribbonObject);
            Resolver = new RibbonResolver(Callbacks, Document);
            RibbonUI = new HostRibbonUI(this);
        }

        public string Xml { get; }

        public XDocument Document { get; }

        public RibbonCallbacks Callbacks { get; }

        public RibbonResolver Resolver { get; }

        public IRibbonUI RibbonUI { get; }

        /// <summary>Raised when the add-in invalidates the ribbon (control id, or null for all).</summary>
        public event Action<string> Invalidated;

        public event Action<string> TabActivated;

        public IEnumerable<XElement> Tabs
        {
            get { return Document.Root.Descendants().Where(e => e.Name.LocalName == "tab"); }
        }

        /// <summary>Office calls onLoad once the ribbon is read, handing over the IRibbonUI.</summary>
        public void Load()
        {
            string onLoad = RibbonXml.Attr(Document.Root, "onLoad");
            if (onLoad != null)
            {
                Callbacks.Call(onLoad, RibbonUI);
            }
        }

        internal void RaiseInvalidated(string id)
        {
            Invalidated?.Invoke(id);
        }

        internal void RaiseTabActivated(string id)
        {
            TabActivated?.Invoke(id);
        }

        /// <summary>Finds a control by id in the XML or, failing that, in the content of the dynamic menus.</summary>
        public XElement Find(string id)
        {
            XElement hit = RibbonXml.FindById(new[] { Document.Root }, id);
            if (hit != null)
            {
                return hit;
            }
            foreach (XElement dynamicMenu in Document.Root.Descendants().Where(e => e.Name.LocalName == "dynamicMenu").ToList())
            {
                XElement content = Resolver.DynamicContent(dynamicMenu);
                if (content == null)
                {
                    continue;
                }
                XElement found = RibbonXml.FindById(new[] { content }, id);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>Why a control can't be clicked now (hidden or disabled, itself or a container), or null.</summary>
        public string Refusal(XElement e)
        {
            for (XElement x = e; x != null && x.Name.LocalName != "tabs"; x = x.Parent)
            {
                if (!Resolver.Visible(x))
                {
                    return "不可见: " + RibbonXml.IdOf(x);
                }
                if (x.Name.LocalName != "tab" && !Resolver.Enabled(x))
                {
                    return "已禁用: " + RibbonXml.IdOf(x);
                }
            }
            return null;
        }

        /// <summary>
        /// Runs what a click on the control does: onAction(control) for a button, onAction(control,
        /// pressed) for a toggle, onAction(control, itemId, index) for a gallery/dropDown item,
        /// onChange(control, text) for an edit box. Returns false with a reason when nothing ran.
        /// </summary>
        public bool Click(XElement e, string argument, out string reason)
        {
            reason = Refusal(e);
            if (reason != null)
            {
                return false;
            }
            string kind = e.Name.LocalName;
            if (kind == "splitButton" || kind == "dialogBoxLauncher")
            {
                XElement inner = e.Elements().FirstOrDefault(x => x.Name.LocalName == "button" || x.Name.LocalName == "toggleButton");
                if (inner == null)
                {
                    reason = "没有按钮";
                    return false;
                }
                return Click(inner, argument, out reason);
            }
            if (kind == "item" && e.Parent != null)
            {
                XElement owner = e.Parent;
                int index = owner.Elements().Where(x => x.Name.LocalName == "item").ToList().IndexOf(e);
                return Select(owner, RibbonXml.IdOf(e), index, out reason);
            }
            string onAction = RibbonXml.Attr(e, "onAction");
            switch (kind)
            {
                case "toggleButton":
                case "checkBox":
                    if (onAction == null) { reason = "没有 onAction"; return false; }
                    Callbacks.Call(onAction, Callbacks.ControlFor(e), !Resolver.Pressed(e));
                    return true;
                case "gallery":
                case "dropDown":
                    {
                        List<KeyValuePair<string, string>> items = Resolver.Items(e);
                        int index = items.FindIndex(i => i.Key == argument || i.Value == argument);
                        if (index < 0 && int.TryParse(argument, out int n) && n >= 0 && n < items.Count) index = n;
                        if (index < 0) { reason = "没有此项: " + argument + " (项: " + string.Join(", ", items.Select(i => i.Key)) + ")"; return false; }
                        return Select(e, items[index].Key, index, out reason);
                    }
                case "editBox":
                case "comboBox":
                    {
                        string onChange = RibbonXml.Attr(e, "onChange");
                        if (onChange == null) { reason = "没有 onChange"; return false; }
                        Callbacks.Call(onChange, Callbacks.ControlFor(e), argument ?? "");
                        return true;
                    }
                default:
                    if (onAction == null)
                    {
                        reason = ContainerKinds.Contains(kind) ? "是容器 (" + kind + ")，请点击其中的控件" : "没有 onAction";
                        return false;
                    }
                    Callbacks.Call(onAction, Callbacks.ControlFor(e));
                    return true;
            }
        }

        private bool Select(XElement owner, string itemId, int index, out string reason)
        {
            reason = null;
            string onAction = RibbonXml.Attr(owner, "onAction");
            if (onAction == null)
            {
                reason = "没有 onAction";
                return false;
            }
            Callbacks.Call(onAction, Callbacks.ControlFor(owner), itemId, index);
            return true;
        }
    }
}
