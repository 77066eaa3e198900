// Part of OfficeHost, the stand-in for Microsoft Office (a Windows-only host program): finds the
// open task panes and forms, the stand-in WebView2 pages inside them, and what C# has posted to
// those pages; and posts a message into a page as the page's own script would. The pages are
// plain HTML that no browser runs here (WebView2 needs Windows), so the host plays the page.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Office.Tools;
using Microsoft.Web.WebView2.Core;
using WinFormsWebView2 = Microsoft.Web.WebView2.WinForms.WebView2;

namespace OfficeHost.Panes
{
    internal sealed class PageTargets
    {
        private readonly PaneDock _dock;
        private readonly Form _hostWindow;
        private readonly Dictionary<CoreWebView2, int> _shown = new Dictionary<CoreWebView2, int>();

        public PageTargets(PaneDock dock, Form hostWindow)
        {
            _dock = dock;
            _hostWindow = hostWindow;
        }

        private sealed class Target
        {
            public string Kind;
            public string Title;
            public Control Root;
            public string State;
        }

        private IEnumerable<Target> All()
        {
            foreach (CustomTaskPane pane in _dock.Panes)
            {
                Control c = pane.Control;
                yield return new Target
                {
                    Kind = "pane",
                    Title = pane.Title,
                    Root = c,
                    State = "visible=" + pane.Visible + " dock=" + pane.DockPosition.ToString().Replace("msoCTPDockPosition", "") + " width=" + pane.Width
                };
            }
            foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
            {
                if (form == _hostWindow || form.IsDisposed)
                {
                    continue;
                }
                yield return new Target { Kind = "form", Title = form.Text, Root = form, State = "visible=" + form.Visible + (form.Modal ? " modal" : "") };
            }
        }

        private static IEnumerable<WinFormsWebView2> WebViews(Control root)
        {
            if (root == null || root.IsDisposed)
            {
                yield break;
            }
            if (root is WinFormsWebView2 self)
            {
                yield return self;
            }
            foreach (Control child in root.Controls)
            {
                foreach (WinFormsWebView2 w in WebViews(child))
                {
                    yield return w;
                }
            }
        }

        /// <summary>Script command panes: every pane and form, its page and the messages C# posted to it since the last listing.</summary>
        public void List(TextWriter output)
        {
            int count = 0;
            foreach (Target t in All())
            {
                count++;
                output.WriteLine("  " + t.Kind + " \"" + t.Title + "\" " + t.State + " control=" + (t.Root == null ? "null" : t.Root.GetType().FullName));
                if (t.Root is Form form)
                {
                    // A notice (InfoBox toast) is a form that only holds its message in a label.
                    foreach (Label label in form.Controls.OfType<Label>())
                    {
                        output.WriteLine("    text: " + label.Text);
                    }
                }
                foreach (WinFormsWebView2 web in WebViews(t.Root))
                {
                    CoreWebView2 core = web.CoreWebView2;
                    if (core == null)
                    {
                        output.WriteLine("    page: (WebView2 未初始化) " + web.Source);
                        continue;
                    }
                    output.WriteLine("    page: " + core.Source);
                    IReadOnlyList<string> posted = core.PostedMessages;
                    int shown;
                    _shown.TryGetValue(core, out shown);
                    output.WriteLine("    posted: " + posted.Count + " (new " + (posted.Count - shown) + ")");
                    for (int i = shown; i < posted.Count; i++)
                    {
                        output.WriteLine("    [" + (i + 1) + "] " + posted[i]);
                    }
                    _shown[core] = posted.Count;
                }
            }
            if (count == 0)
            {
                output.WriteLine("  (没有打开的窗格或窗体)");
            }
        }

        /// <summary>
        /// Finds the page of a pane or form by title (exact, then containing) or by the type name of
        /// its control/form, and delivers a message as the page would post it.
        /// </summary>
        public CoreWebView2 Find(string name)
        {
            List<Target> all = All().ToList();
            Target t = all.FirstOrDefault(x => string.Equals(x.Title, name, StringComparison.Ordinal))
                ?? all.FirstOrDefault(x => x.Root != null && (x.Root.GetType().Name == name || x.Root.GetType().FullName == name))
                ?? all.FirstOrDefault(x => x.Title != null && x.Title.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0);
            if (t == null)
            {
                throw new InvalidOperationException("没有名为 \"" + name + "\" 的窗格或窗体 (panes 命令可列出)");
            }
            WinFormsWebView2 web = WebViews(t.Root).FirstOrDefault();
            if (web == null)
            {
                throw new InvalidOperationException(t.Kind + " \"" + t.Title + "\" 中没有 WebView2 页面");
            }
            if (web.CoreWebView2 == null)
            {
                throw new InvalidOperationException(t.Kind + " \"" + t.Title + "\" 的页面尚未就绪 (CoreWebView2 未创建)");
            }
            return web.CoreWebView2;
        }
    }
}
