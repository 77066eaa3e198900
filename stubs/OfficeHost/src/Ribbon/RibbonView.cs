// Part of OfficeHost, the stand-in for Microsoft Office and the VSTO runtime (Windows-only host
// programs): draws an add-in's ribbon (tabs, groups, buttons, toggles, menus, split buttons,
// dynamic menus, galleries) with plain WinForms controls, asking the add-in's callbacks for labels,
// images and states, and runs a control's callback when it is clicked.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;

namespace OfficeHost.Ribbon
{
    internal sealed class RibbonView : Panel
    {
        private readonly RibbonHost _host;
        private readonly TabControl _tabs = new TabControl { Dock = DockStyle.Fill };
        private readonly ToolTip _tips = new ToolTip();
        private bool _rebuildPending;

        public RibbonView(RibbonHost host)
        {
            _host = host;
            Dock = DockStyle.Top;
            Height = 150;
            Controls.Add(_tabs);
            _host.Invalidated += _ => ScheduleRebuild();
            _host.TabActivated += id =>
            {
                TabPage page = _tabs.TabPages.Cast<TabPage>().FirstOrDefault(p => (p.Tag as string) == id);
                if (page != null) _tabs.SelectedTab = page;
            };
        }

        /// <summary>Called after every control action (the host refreshes the document and panes).</summary>
        public Action<string> AfterAction { get; set; }

        /// <summary>Where the result of a click is shown.</summary>
        public Action<string> Status { get; set; }

        public void Rebuild()
        {
            _rebuildPending = false;
            string selected = _tabs.SelectedTab?.Tag as string;
            _tabs.SuspendLayout();
            foreach (TabPage old in _tabs.TabPages.Cast<TabPage>().ToList())
            {
                _tabs.TabPages.Remove(old);
                old.Dispose();
            }
            foreach (XElement tab in _host.Tabs)
            {
                if (!_host.Resolver.Visible(tab))
                {
                    continue;
                }
                var page = new TabPage(_host.Resolver.Label(tab)) { Tag = RibbonXml.IdOf(tab) };
                var strip = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, AutoScroll = true };
                foreach (XElement group in tab.Elements().Where(x => x.Name.LocalName == "group"))
                {
                    if (!_host.Resolver.Visible(group))
                    {
                        continue;
                    }
                    strip.Controls.Add(BuildGroup(group));
                }
                page.Controls.Add(strip);
                _tabs.TabPages.Add(page);
                if ((string)page.Tag == selected)
                {
                    _tabs.SelectedTab = page;
                }
            }
            _tabs.ResumeLayout();
        }

        private void ScheduleRebuild()
        {
            if (_rebuildPending || IsDisposed)
            {
                return;
            }
            _rebuildPending = true;
            if (IsHandleCreated)
            {
                BeginInvoke((Action)Rebuild);
            }
            else
            {
                Rebuild();
            }
        }

        private Control BuildGroup(XElement group)
        {
            const int bodyHeight = 80;
            var box = new Panel { Height = 98, Margin = new Padding(2, 0, 2, 0), BorderStyle = BorderStyle.FixedSingle };
            XElement launcher = null;
            int x = 2, y = 0, columnWidth = 0;
            foreach (XElement child in group.Elements())
            {
                if (child.Name.LocalName == "dialogBoxLauncher")
                {
                    launcher = child;
                    continue;
                }
                Control c = BuildControl(child);
                if (c == null)
                {
                    continue;
                }
                // Controls stack top-down in columns of the group's height, as on Office's ribbon.
                Size size = c.GetPreferredSize(Size.Empty);
                if (y > 0 && y + size.Height > bodyHeight)
                {
                    x += columnWidth + 2;
                    y = 0;
                    columnWidth = 0;
                }
                c.AutoSize = false;
                c.Bounds = new Rectangle(x, y, size.Width, size.Height);
                box.Controls.Add(c);
                y += size.Height + 1;
                columnWidth = Math.Max(columnWidth, size.Width);
            }
            var caption = new Label { Text = _host.Resolver.Label(group), AutoSize = true, ForeColor = Color.DimGray, Location = new Point(2, 80) };
            box.Controls.Add(caption);
            int width = Math.Max(x + columnWidth, caption.PreferredWidth) + 6;
            if (launcher != null)
            {
                var more = new Button { Text = "↘", Size = new Size(20, 16), Location = new Point(width, 78), FlatStyle = FlatStyle.Flat };
                more.Click += (s, e) => Run(launcher, null);
                box.Controls.Add(more);
                width += 22;
            }
            box.Width = width;
            return box;
        }

        private Control BuildControl(XElement e)
        {
            if (!_host.Resolver.Visible(e))
            {
                return null;
            }
            string kind = e.Name.LocalName;
            switch (kind)
            {
                case "button":
                    return MakeButton(e, (s, a) => Run(e, null));
                case "toggleButton":
                case "checkBox":
                    {
                        var cb = new CheckBox
                        {
                            Text = _host.Resolver.ShowLabel(e) ? _host.Resolver.Label(e) : "",
                            Checked = _host.Resolver.Pressed(e),
                            Enabled = _host.Resolver.Enabled(e),
                            AutoSize = true,
                            Appearance = kind == "toggleButton" ? Appearance.Button : Appearance.Normal,
                            AutoCheck = false
                        };
                        cb.Click += (s, a) =>
                        {
                            Run(e, null);
                            cb.Checked = _host.Resolver.Pressed(e);
                        };
                        _tips.SetToolTip(cb, _host.Resolver.ScreenTip(e));
                        return cb;
                    }
                case "menu":
                case "dynamicMenu":
                // A dropDown, comboBox or gallery here becomes a button that opens a plain menu of
                // its items. Office draws a dropDown or comboBox as a list field, lets a
                // comboBox's text be typed, and lays a gallery's items out as a grid.
                case "gallery":
                case "dropDown":
                case "comboBox":
                    {
                        Button b = MakeButton(e, null);
                        b.Text += " ▾";
                        b.Click += (s, a) => ShowMenu(b, e);
                        return b;
                    }
                case "splitButton":
                    {
                        XElement inner = e.Elements().FirstOrDefault(x => x.Name.LocalName == "button" || x.Name.LocalName == "toggleButton");
                        XElement menu = e.Elements().FirstOrDefault(x => x.Name.LocalName == "menu");
                        var panel = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, WrapContents = false, Margin = Padding.Empty };
                        if (inner != null)
                        {
                            panel.Controls.Add(MakeButton(inner, (s, a) => Run(inner, null)));
                        }
                        if (menu != null)
                        {
                            var arrow = new Button { Text = "▾", Width = 18, Height = 24, FlatStyle = FlatStyle.Flat, Enabled = _host.Resolver.Enabled(e) };
                            arrow.Click += (s, a) => ShowMenu(arrow, menu);
                            panel.Controls.Add(arrow);
                        }
                        return panel;
                    }
                case "editBox":
                    {
                        var tb = new TextBox { Width = 90, Enabled = _host.Resolver.Enabled(e) };
                        string getText = RibbonXml.Attr(e, "getText");
                        if (getText != null) tb.Text = _host.Callbacks.CallString(getText, _host.Callbacks.ControlFor(e)) ?? "";
                        tb.Leave += (s, a) => Run(e, tb.Text);
                        return tb;
                    }
                case "labelControl":
                    return new Label { Text = _host.Resolver.Label(e), AutoSize = true };
                case "separator":
                    return new Label { Text = "", Width = 2, Height = 76, BorderStyle = BorderStyle.Fixed3D };
                case "box":
                case "buttonGroup":
                    {
                        var panel = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, WrapContents = false, Margin = Padding.Empty };
                        foreach (XElement child in e.Elements())
                        {
                            Control c = BuildControl(child);
                            if (c != null) panel.Controls.Add(c);
                        }
                        return panel;
                    }
                default:
                    // Built-in Office controls (idMso) and unknown elements are shown by name only.
                    return new Label { Text = RibbonXml.IdOf(e), AutoSize = true, ForeColor = Color.Gray };
            }
        }

        private Button MakeButton(XElement e, EventHandler onClick)
        {
            bool large = _host.Resolver.IsLarge(e);
            Image image = _host.Resolver.Image(e);
            var b = new Button
            {
                Text = _host.Resolver.ShowLabel(e) ? _host.Resolver.Label(e) : "",
                AutoSize = true,
                FlatStyle = FlatStyle.Flat,
                Enabled = _host.Resolver.Enabled(e),
                Margin = new Padding(1),
                TextImageRelation = large ? TextImageRelation.ImageAboveText : TextImageRelation.ImageBeforeText,
                Image = image == null ? null : new Bitmap(image, large ? new Size(32, 32) : new Size(16, 16))
            };
            b.FlatAppearance.BorderSize = 0;
            _tips.SetToolTip(b, _host.Resolver.ScreenTip(e));
            if (onClick != null)
            {
                b.Click += onClick;
            }
            return b;
        }

        private void ShowMenu(Control anchor, XElement e)
        {
            var menu = new ContextMenuStrip();
            Fill(menu.Items, e);
            menu.Show(anchor, new Point(0, anchor.Height));
        }

        /// <summary>Fills a drop-down with the items of a menu, dynamic menu, gallery or dropDown.</summary>
        private void Fill(ToolStripItemCollection items, XElement e)
        {
            string kind = e.Name.LocalName;
            if (kind == "dynamicMenu")
            {
                XElement content = _host.Resolver.DynamicContent(e);
                if (content != null)
                {
                    Fill(items, content);
                }
                return;
            }
            if (kind == "gallery" || kind == "dropDown" || kind == "comboBox")
            {
                foreach (KeyValuePair<string, string> item in _host.Resolver.Items(e))
                {
                    string id = item.Key;
                    // Items carry only their text here. An item's image, which Office draws from
                    // the item's image or getItemImage, is never shown.
                    items.Add(new ToolStripMenuItem(item.Value, null, (s, a) => Run(e, id)));
                }
                foreach (XElement button in e.Elements().Where(x => x.Name.LocalName == "button"))
                {
                    AddMenuItem(items, button);
                }
                return;
            }
            foreach (XElement child in e.Elements())
            {
                AddMenuItem(items, child);
            }
        }

        private void AddMenuItem(ToolStripItemCollection items, XElement child)
        {
            if (!_host.Resolver.Visible(child))
            {
                return;
            }
            string kind = child.Name.LocalName;
            if (kind == "menuSeparator")
            {
                items.Add(new ToolStripSeparator());
                string title = RibbonXml.Attr(child, "title");
                if (title != null) items.Add(new ToolStripLabel(title) { ForeColor = Color.Gray });
                return;
            }
            XElement labelSource = child;
            if (kind == "splitButton")
            {
                labelSource = child.Elements().FirstOrDefault(x => x.Name.LocalName == "button" || x.Name.LocalName == "toggleButton") ?? child;
            }
            Image image = _host.Resolver.Image(labelSource);
            var item = new ToolStripMenuItem(_host.Resolver.Label(labelSource))
            {
                Enabled = _host.Resolver.Enabled(child),
                Image = image == null ? null : new Bitmap(image, new Size(16, 16)),
                ToolTipText = _host.Resolver.ScreenTip(labelSource)
            };
            switch (kind)
            {
                case "button":
                    item.Click += (s, a) => Run(child, null);
                    break;
                case "toggleButton":
                case "checkBox":
                    item.Checked = _host.Resolver.Pressed(child);
                    item.Click += (s, a) => Run(child, null);
                    break;
                case "splitButton":
                    item.Click += (s, a) => Run(child, null);
                    XElement menu = child.Elements().FirstOrDefault(x => x.Name.LocalName == "menu");
                    if (menu != null) Fill(item.DropDownItems, menu);
                    break;
                case "menu":
                case "dynamicMenu":
                case "gallery":
                case "dropDown":
                    item.DropDownItems.Add(new ToolStripMenuItem("…"));
                    item.DropDownOpening += (s, a) =>
                    {
                        item.DropDownItems.Clear();
                        Fill(item.DropDownItems, child);
                    };
                    break;
                default:
                    item.Enabled = false;
                    break;
            }
            items.Add(item);
        }

        private void Run(XElement e, string argument)
        {
            string id = RibbonXml.IdOf(e);
            string reason;
            bool ran = _host.Click(e, argument, out reason);
            Status?.Invoke(ran ? "已执行: " + id : "未执行 " + id + ": " + reason);
            AfterAction?.Invoke(id);
        }
    }
}
