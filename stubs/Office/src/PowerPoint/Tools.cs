// Stands in for VSTO's PowerPoint add-in support (Microsoft.Office.Tools.PowerPoint, part of the VSTO
// runtime that only runs inside Office on Windows): the factory handed to a PowerPoint ThisAddIn.
using System;

namespace Microsoft.Office.Tools.PowerPoint
{
    /// <summary>VSTO's factory for PowerPoint add-ins.</summary>
    public partial interface ApplicationFactory : Microsoft.Office.Tools.Factory
    {
    }

    public partial class StubApplicationFactory : ApplicationFactory
    {
        public Microsoft.Office.Tools.CustomTaskPaneCollection CreateCustomTaskPaneCollection(IServiceProvider serviceProvider, object host,
            string primaryCookie, string identifier, object containerComponent) => new Microsoft.Office.Tools.CustomTaskPaneCollection();
    }
}
