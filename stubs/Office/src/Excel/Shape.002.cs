// Stands in for Microsoft Excel's interop Shape (Office is a Windows host program that is not available
// here): the picture copy 002_MiravikWord's question-bank import asks of a shape. Drawing a shape
// needs a renderer, which the stand-in has not.
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Excel
{
    public partial class Shape
    {
        public void CopyPicture(object Appearance = null, object Format = null)
            => throw new COMException("此 Excel 替身不能把形状绘制成图片。");
    }
}
