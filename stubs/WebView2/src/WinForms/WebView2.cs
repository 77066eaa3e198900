// Stand-in for Microsoft.Web.WebView2.WinForms.WebView2, the WinForms control of the WebView2 SDK.
// The real control hosts the Edge (Chromium) browser, which exists only on Windows. This one is a
// plain Control that draws nothing but the page address; it creates the stand-in CoreWebView2 on
// EnsureCoreWebView2Async (or when Source is set first, as the real control does), forwards the
// core's events and keeps the designer properties.
using System;
using System.ComponentModel;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public partial class WebView2 : Control, ISupportInitialize
    {
        private Uri _source;

        public WebView2()
        {
        }

        [Browsable(false)]
        public CoreWebView2 CoreWebView2 { get; private set; }

        public CoreWebView2CreationProperties CreationProperties { get; set; }

        public bool AllowExternalDrop { get; set; } = true;

        public Color DefaultBackgroundColor { get; set; } = Color.White;

        public double ZoomFactor { get; set; } = 1D;

        /// <summary>The page address; setting it starts the core if needed and navigates there.</summary>
        public Uri Source
        {
            get
            {
                if (CoreWebView2 != null && Uri.TryCreate(CoreWebView2.Source, UriKind.Absolute, out Uri current))
                {
                    return current;
                }
                return _source;
            }
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException(nameof(value));
                }
                _source = value;
                if (CoreWebView2 == null)
                {
                    EnsureCore(null);
                }
                CoreWebView2.Navigate(value.AbsoluteUri);
            }
        }

        public event EventHandler<CoreWebView2InitializationCompletedEventArgs> CoreWebView2InitializationCompleted;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2SourceChangedEventArgs> SourceChanged;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            return EnsureCoreWebView2Async(environment, null);
        }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment, CoreWebView2ControllerOptions controllerOptions)
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException(nameof(WebView2));
            }
            if (CoreWebView2 == null)
            {
                EnsureCore(environment);
            }
            return Task.CompletedTask;
        }

        public Task<string> ExecuteScriptAsync(string script)
        {
            if (CoreWebView2 == null)
            {
                throw new InvalidOperationException("The instance of CoreWebView2 is uninitialized and unable to complete this operation.");
            }
            return CoreWebView2.ExecuteScriptAsync(script);
        }

        public void NavigateToString(string htmlContent)
        {
            if (CoreWebView2 == null)
            {
                EnsureCore(null);
            }
            CoreWebView2.NavigateToString(htmlContent);
        }

        void ISupportInitialize.BeginInit()
        {
        }

        void ISupportInitialize.EndInit()
        {
        }

        private void EnsureCore(CoreWebView2Environment environment)
        {
            var core = new CoreWebView2(environment);
            core.NavigationStarting += (s, e) => NavigationStarting?.Invoke(this, e);
            core.NavigationCompleted += (s, e) => NavigationCompleted?.Invoke(this, e);
            core.SourceChanged += (s, e) =>
            {
                Invalidate();
                SourceChanged?.Invoke(this, e);
            };
            core.WebMessageReceived += (s, e) => WebMessageReceived?.Invoke(this, e);
            CoreWebView2 = core;
            CoreWebView2InitializationCompleted?.Invoke(this, new CoreWebView2InitializationCompletedEventArgs(null));
        }

        /// <summary>No page is rendered; the control shows the address of the page it holds.</summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.Clear(DefaultBackgroundColor);
            string text = "WebView2: " + (Source?.ToString() ?? "(no page)");
            TextRenderer.DrawText(e.Graphics, text, Font, ClientRectangle, Color.DimGray,
                TextFormatFlags.WordBreak | TextFormatFlags.Left | TextFormatFlags.Top);
        }
    }
}
