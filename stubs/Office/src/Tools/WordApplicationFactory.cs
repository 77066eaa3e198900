// Stands in for the VSTO runtime's Microsoft.Office.Tools.Word (a Windows-only part of the Office host):
// the factory VSTO hands to a Word add-in's ThisAddIn constructor, which makes its task pane collection.
using System;

namespace Microsoft.Office.Tools.Word
{
    /// <summary>VSTO's factory for Word add-ins.</summary>
    public partial interface ApplicationFactory : Microsoft.Office.Tools.Factory
    {
    }

    public partial class StubApplicationFactory : ApplicationFactory
    {
        public Microsoft.Office.Tools.CustomTaskPaneCollection CreateCustomTaskPaneCollection(IServiceProvider serviceProvider, object host,
            string primaryCookie, string identifier, object containerComponent) => new Microsoft.Office.Tools.CustomTaskPaneCollection();
    }
}
