/*
 * One random-data item. Weight is a plain double with no range check here.
 */
namespace Miravik.Model.RandomMain
{
    /// <summary>
    /// 随机数据项（类别、名称、权重）
    /// </summary>
    public class RandomModel
    {
        public RandomEnum Type { get; set; }
        public string Name { get; set; }
        public double Weight { get; set; }
    }
}
