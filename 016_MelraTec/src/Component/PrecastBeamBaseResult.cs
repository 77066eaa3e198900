/*
 * Plain data holder with no logic: three doubles, an integer and three strings, all settable, with
 * nothing here linking the strings to the numbers.
 */
namespace MelraTec.Component
{
    public class PrecastBeamBaseResult
    {
        /// <summary>
        /// 截面面积
        /// </summary>
        public double SingleArea { get; set; }
        
        public double BaseQuantity { get; set; }

        public double TotalArea { get; set; }


        /// <summary>
        /// Only stored; no code here applies it to the other properties.
        /// </summary>
        public int Decimals { get; set; }

        public string SingleAreaText { get; set; }

        public string BaseQuantityText { get; set; }

        public string TotalAreaText { get; set; }

    }
}
