// Part of OfficeHost, the stand-in for Microsoft Office and the VSTO runtime (Windows-only host
// programs): reads an add-in's customUI XML (the ribbon layout Office would draw) and answers each
// control's label, image, state and items from the XML attributes or the get* callbacks, as Office
// does.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Xml.Linq;

namespace OfficeHost.Ribbon
{
    internal static class RibbonXml
    {
        public static string Attr(XElement e, string name)
        {
            return e?.Attribute(name)?.Value;
        }

        public static string IdOf(XElement e)
        {
            return Attr(e, "id") ?? Attr(e, "idQ") ?? Attr(e, "idMso") ?? "";
        }

        public static bool IsBuiltIn(XElement e)
        {
            return Attr(e, "id") == null && Attr(e, "idQ") == null && Attr(e, "idMso") != null;
        }

        public static XDocument Parse(string xml)
        {
            return XDocument.Parse(xml, LoadOptions.None);
        }

        /// <summary>Every element of the document (and of any dynamic-menu content given) with this id.</summary>
        public static XElement FindById(IEnumerable<XElement> roots, string id)
        {
            foreach (XElement root in roots)
            {
                XElement hit = root.DescendantsAndSelf().FirstOrDefault(x => string.Equals(Attr(x, "id"), id, StringComparison.Ordinal)
                    || string.Equals(Attr(x, "idQ"), id, StringComparison.Ordinal)
                    || string.Equals(Attr(x, "idMso"), id, StringComparison.Ordinal));
                if (hit != null)
                {
                    return hit;
                }
            }
            return null;
        }
    }

    /// <summary>Answers a control's properties from its attributes and the add-in's get* callbacks.</summary>
    internal sealed class RibbonResolver
    {
        private readonly RibbonCallbacks _callbacks;
        private readonly string _loadImage;

        public RibbonResolver(RibbonCallbacks callbacks, XDocument doc)
        {
            _callbacks = callbacks;
            _loadImage = RibbonXml.Attr(doc.Root, "loadImage");
        }

        public RibbonCallbacks Callbacks => _callbacks;

        public string Label(XElement e)
        {
            string cb = RibbonXml.Attr(e, "getLabel");
            if (cb != null)
            {
                return _callbacks.CallString(cb, _callbacks.ControlFor(e)) ?? "";
            }
            return RibbonXml.Attr(e, "label") ?? RibbonXml.IdOf(e);
        }

        public string ScreenTip(XElement e)
        {
            string cb = RibbonXml.Attr(e, "getScreentip");
            string tip = cb != null ? _callbacks.CallString(cb, _callbacks.ControlFor(e)) : RibbonXml.Attr(e, "screentip");
            string scb = RibbonXml.Attr(e, "getSupertip");
            string super = scb != null ? _callbacks.CallString(scb, _callbacks.ControlFor(e)) : RibbonXml.Attr(e, "supertip");
            string id = RibbonXml.IdOf(e);
            // The bracketed control id is appended to the tip in this stub. Office's screentip
            // shows only the screentip and supertip text.
            return string.Join(Environment.NewLine, new[] { tip, super, "[" + id + "]" }.Where(s => !string.IsNullOrWhiteSpace(s)));
        }

        public bool Visible(XElement e)
        {
            return Flag(e, "getVisible", "visible", true);
        }

        public bool Enabled(XElement e)
        {
            return Flag(e, "getEnabled", "enabled", true);
        }

        public bool Pressed(XElement e)
        {
            return Flag(e, "getPressed", "pressed", false);
        }

        public bool ShowLabel(XElement e)
        {
            return Flag(e, "getShowLabel", "showLabel", true);
        }

        public bool IsLarge(XElement e)
        {
            string cb = RibbonXml.Attr(e, "getSize");
            if (cb != null)
            {
                object size = _callbacks.Call(cb, _callbacks.ControlFor(e));
                return size != null && Convert.ToInt32(size) == 1;
            }
            return string.Equals(RibbonXml.Attr(e, "size"), "large", StringComparison.OrdinalIgnoreCase);
        }

        public Image Image(XElement e)
        {
            string cb = RibbonXml.Attr(e, "getImage");
            if (cb != null)
            {
                return _callbacks.CallImage(cb, _callbacks.ControlFor(e));
            }
            // An imageMso attribute is never read here, so a control with only imageMso gets no
            // image. Office draws the named built-in icon.
            string image = RibbonXml.Attr(e, "image");
            if (image != null && _loadImage != null)
            {
                return _callbacks.CallImage(_loadImage, image);
            }
            return null;
        }

        /// <summary>A dynamic menu's items: the XML its getContent callback returns.</summary>
        public XElement DynamicContent(XElement e)
        {
            string cb = RibbonXml.Attr(e, "getContent");
            string xml = cb != null ? _callbacks.CallString(cb, _callbacks.ControlFor(e)) : null;
            if (string.IsNullOrWhiteSpace(xml))
            {
                return null;
            }
            try
            {
                return XElement.Parse(xml);
            }
            catch (Exception ex)
            {
                _callbacks.ErrorSink?.Invoke(cb, ex);
                return null;
            }
        }

        /// <summary>Items of a gallery, dropDown or comboBox: static item elements, or getItemCount/getItemID/getItemLabel.</summary>
        public List<KeyValuePair<string, string>> Items(XElement e)
        {
            var items = new List<KeyValuePair<string, string>>();
            foreach (XElement item in e.Elements().Where(x => x.Name.LocalName == "item"))
            {
                items.Add(new KeyValuePair<string, string>(RibbonXml.IdOf(item), RibbonXml.Attr(item, "label") ?? RibbonXml.IdOf(item)));
            }
            string countCb = RibbonXml.Attr(e, "getItemCount");
            if (countCb != null)
            {
                int count = _callbacks.CallInt(countCb, _callbacks.ControlFor(e)) ?? 0;
                string idCb = RibbonXml.Attr(e, "getItemID");
                string labelCb = RibbonXml.Attr(e, "getItemLabel");
                for (int i = 0; i < count; i++)
                {
                    string id = idCb != null ? _callbacks.CallString(idCb, _callbacks.ControlFor(e), i) : "item" + i;
                    string label = labelCb != null ? _callbacks.CallString(labelCb, _callbacks.ControlFor(e), i) : id;
                    items.Add(new KeyValuePair<string, string>(id, label));
                }
            }
            return items;
        }

        private bool Flag(XElement e, string callbackAttr, string attr, bool fallback)
        {
            string cb = RibbonXml.Attr(e, callbackAttr);
            if (cb != null)
            {
                return _callbacks.CallBool(cb, _callbacks.ControlFor(e)) ?? fallback;
            }
            string value = RibbonXml.Attr(e, attr);
            return value == null ? fallback : (value == "true" || value == "1");
        }
    }
}
