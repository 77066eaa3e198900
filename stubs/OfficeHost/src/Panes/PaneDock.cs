// Part of OfficeHost, the stand-in for Microsoft Office and the VSTO runtime (Windows-only host
// programs): Office docks the custom task panes an add-in adds (CustomTaskPanes.Add) at the side of
// the document window, shows or hides them as their Visible changes, and closes them with the ×
// on their title bar. This class does that with WinForms panels beside the document view.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Office.Core;
using Microsoft.Office.Tools;

namespace OfficeHost.Panes
{
    internal sealed class PaneDock
    {
        private readonly Control _area;
        private readonly Func<IEnumerable> _panes;
        private readonly Dictionary<CustomTaskPane, Panel> _frames = new Dictionary<CustomTaskPane, Panel>();

        /// <param name="area">The container that holds the document view (docked Fill) and the panes.</param>
        /// <param name="panes">The add-in's CustomTaskPanes collection.</param>
        public PaneDock(Control area, Func<IEnumerable> panes)
        {
            _area = area;
            _panes = panes;
        }

        public IEnumerable<CustomTaskPane> Panes
        {
            get
            {
                IEnumerable panes = _panes();
                return panes == null ? Enumerable.Empty<CustomTaskPane>() : panes.OfType<CustomTaskPane>().ToList();
            }
        }

        /// <summary>Adds a pane control to the add-in's CustomTaskPanes and shows it (script command call); false without a collection.</summary>
        public bool Add(UserControl control, string title)
        {
            if (!(_panes() is CustomTaskPaneCollection panes)) return false;
            panes.Add(control, title).Visible = true;
            Sync();
            return true;
        }

        /// <summary>Brings the docked frames in line with the collection: new panes framed, removed ones taken out, Visible/dock/width applied.</summary>
        public void Sync()
        {
            List<CustomTaskPane> live = Panes.ToList();
            foreach (KeyValuePair<CustomTaskPane, Panel> gone in _frames.Where(kv => !live.Contains(kv.Key)).ToList())
            {
                _frames.Remove(gone.Key);
                _area.Controls.Remove(gone.Value);
                foreach (Control c in gone.Value.Controls.Cast<Control>().ToList())
                {
                    gone.Value.Controls.Remove(c);
                }
                gone.Value.Dispose();
            }
            foreach (CustomTaskPane pane in live)
            {
                Panel frame;
                if (!_frames.TryGetValue(pane, out frame))
                {
                    frame = CreateFrame(pane);
                    if (frame == null) continue;
                    _frames[pane] = frame;
                    _area.Controls.Add(frame);
                }
                Apply(pane, frame);
            }
        }

        private Panel CreateFrame(CustomTaskPane pane)
        {
            Control content = pane.Control;
            if (content == null || content.IsDisposed)
            {
                return null;
            }
            var frame = new Panel { BorderStyle = BorderStyle.FixedSingle, Padding = new Padding(0) };
            var titleBar = new Panel { Dock = DockStyle.Top, Height = 24, BackColor = Color.Gainsboro };
            var title = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Text = pane.Title };
            var close = new Button { Dock = DockStyle.Right, Width = 26, Text = "×", FlatStyle = FlatStyle.Flat };
            close.Click += (s, e) =>
            {
                pane.Visible = false;
                Sync();
            };
            titleBar.Controls.Add(title);
            titleBar.Controls.Add(close);
            content.Dock = DockStyle.Fill;
            frame.Controls.Add(content);
            frame.Controls.Add(titleBar);
            frame.Tag = title;
            return frame;
        }

        private static void Apply(CustomTaskPane pane, Panel frame)
        {
            ((Label)frame.Tag).Text = pane.Title;
            switch (pane.DockPosition)
            {
                case MsoCTPDockPosition.msoCTPDockPositionLeft:
                    frame.Dock = DockStyle.Left;
                    break;
                case MsoCTPDockPosition.msoCTPDockPositionTop:
                    frame.Dock = DockStyle.Top;
                    break;
                case MsoCTPDockPosition.msoCTPDockPositionBottom:
                    frame.Dock = DockStyle.Bottom;
                    break;
                default:
                    frame.Dock = DockStyle.Right;
                    break;
            }
            if (frame.Dock == DockStyle.Left || frame.Dock == DockStyle.Right)
            {
                frame.Width = pane.Width > 0 ? pane.Width : 320;
            }
            else
            {
                frame.Height = pane.Height > 0 ? pane.Height : 200;
            }
            frame.Visible = pane.Visible;
        }
    }
}
