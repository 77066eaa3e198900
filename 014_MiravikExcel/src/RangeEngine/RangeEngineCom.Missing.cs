using Microsoft.Office.Interop.Excel;
using Miravik.Common;

namespace Miravik.Excel.RangeEngine
{
    internal static partial class RangeEngineCom
    {
        /// <summary>
        /// Address of the range without "$"; with localize the address is given in the user's
        /// local reference notation (AddressLocal), otherwise in A1 notation.
        /// </summary>
        internal static string GetSafeRangeAddress(Range range, bool localize)
        {
            if (!localize) return GetSafeRangeAddress(range);
            if (range == null) return string.Empty;
            try
            {
                var address = range.get_AddressLocal(false, false, XlReferenceStyle.xlA1);
                return address ?? string.Empty;
            }
            catch (System.Exception ex)
            {
                LogHelper.Info("RangeEngine 获取本地化区域地址失败，使用 A1 地址: " + ex.Message);
                return GetSafeRangeAddress(range);
            }
        }
    }
}
