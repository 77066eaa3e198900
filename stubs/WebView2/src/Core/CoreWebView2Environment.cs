// Stand-in for Microsoft.Web.WebView2.Core.CoreWebView2Environment of the WebView2 SDK. The real
// one starts the Edge (Chromium) browser runtime, which exists only on Windows; here it only
// remembers the user-data folder so that the callers' start-up code runs unchanged under Mono.
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public partial class CoreWebView2Environment
    {
        private CoreWebView2Environment(string userDataFolder)
        {
            UserDataFolder = userDataFolder;
        }

        internal string UserDataFolder { get; }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            return Task.FromResult(new CoreWebView2Environment(userDataFolder));
        }
    }

    // Stand-in for the WebView2 SDK's environment options (browser arguments, language). The
    // callers pass null; the type is needed for CreateAsync's signature only.
    public partial class CoreWebView2EnvironmentOptions
    {
    }

    // Stand-in for the WebView2 SDK's controller options (profile, in-private mode). The callers
    // pass null; the type is needed for EnsureCoreWebView2Async's signature only.
    public partial class CoreWebView2ControllerOptions
    {
    }

    // Stand-in for the WebView2 SDK's creation properties, which the WinForms designer code sets
    // to null.
    public partial class CoreWebView2CreationProperties
    {
    }
}
