namespace Miravik.Excel.Component
{
    public partial class ExcelWebPageHelper
    {
    }
}
