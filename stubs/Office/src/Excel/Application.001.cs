// Stands in for Microsoft Excel's interop Application (a Windows host program not available here):
// the CommandBars collection (right-click menus) that 001 IxmeZo adds its cell-menu button to.
namespace Microsoft.Office.Interop.Excel
{
    public partial class Application
    {
        private Microsoft.Office.Core.CommandBars _commandBars;
        public Microsoft.Office.Core.CommandBars CommandBars => _commandBars ?? (_commandBars = new Microsoft.Office.Core.CommandBars());
    }
}
