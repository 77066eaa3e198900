/*
 * Names the five categories a RandomModel item can belong to; values run from 0 in declared order.
 */
namespace Miravik.Model.RandomMain
{
    /// <summary>
    /// 随机数据类别
    /// </summary>
    public enum RandomEnum
    {
        MovieNames,
        PhoneBrand,
        CarBrand,
        CupBrand,
        Region
    }
}
