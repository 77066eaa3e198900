// Stands in for Microsoft Excel's interop coclass ApplicationClass, used by 002 MiravikWord's
// expression calculator to start a hidden Excel for formula evaluation: here it is the in-memory
// Application itself.
namespace Microsoft.Office.Interop.Excel
{
    public partial class ApplicationClass : Application
    {
    }
}
