// Part of OfficeHost, the stand-in for Microsoft Office (a Windows-only host program): the Office
// main window. The add-in's ribbon on top, the document (sheet grid) in the middle, the add-in's
// custom task panes docked beside it, a status line at the bottom. It has the keyboard once shown; Ctrl+Z
// is the document's undo.
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using OfficeHost.Documents;
using OfficeHost.Panes;
using OfficeHost.Ribbon;

namespace OfficeHost.Host
{
    internal sealed class HostWindow : Form
    {
        private readonly IHostDocument _document;
        private readonly Timer _timer = new Timer { Interval = 250 };
        private readonly ToolStripStatusLabel _status = new ToolStripStatusLabel { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
        private bool _documentDirty;

        public HostWindow(string title, IHostDocument document, RibbonHost ribbon, Func<IEnumerable> panes)
        {
            _document = document;
            Text = title;
            Size = new Size(1280, 800);
            StartPosition = FormStartPosition.Manual;
            Location = new Point(0, 0);

            var area = new Panel { Dock = DockStyle.Fill };
            area.Controls.Add(document.CreateView());
            TaskPanes = new PaneDock(area, panes);
            Controls.Add(area);

            if (ribbon != null)
            {
                Ribbon = new RibbonView(ribbon)
                {
                    Status = SetStatus,
                    AfterAction = id => AfterAction()
                };
                Controls.Add(Ribbon);
            }
            var strip = new StatusStrip();
            strip.Items.Add(_status);
            Controls.Add(strip);

            // Ctrl+Z anywhere in the window is the document's undo (PowerPoint: the script command undo).
            KeyPreview = true;
            KeyDown += (s, e) =>
            {
                if (e.KeyData == (Keys.Control | Keys.Z) && _document.TryRun("undo", "", System.IO.TextWriter.Null))
                {
                    e.Handled = true;
                    AfterAction();
                }
            };

            _timer.Tick += (s, e) =>
            {
                TaskPanes.Sync();
                if (_documentDirty)
                {
                    _documentDirty = false;
                    _document.RefreshView();
                }
            };
        }

        public PaneDock TaskPanes { get; }

        public RibbonView Ribbon { get; }

        /// <summary>Marks the document view for a redraw on the next tick (after document events).</summary>
        public void MarkDocumentDirty()
        {
            _documentDirty = true;
        }

        public void SetStatus(string text)
        {
            _status.Text = text;
        }

        /// <summary>After a ribbon action or script command: panes and document view catch up.</summary>
        public void AfterAction()
        {
            TaskPanes.Sync();
            _document.RefreshView();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            Ribbon?.Rebuild();
            _timer.Start();
        }

        protected override void OnShown(EventArgs e)
        {
            InputFocus.Take(this);
            base.OnShown(e);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            _timer.Stop();
            base.OnFormClosed(e);
        }
    }
}
