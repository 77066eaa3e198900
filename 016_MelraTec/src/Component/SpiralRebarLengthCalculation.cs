/*
 * Builds a task pane through CostCalculatorPane.Create whose handler serves three messages. "Load"
 * returns the saved parameter object. "SaveConfig" stores the page's parameters as compact JSON in
 * the user settings. "Calculate" reads the five dimensions and the decimal count from the payload
 * and passes them to Calculate, which checks them and returns lengths in metres, weights in
 * kilograms and a formula string. LoadConfig and SaveConfig share one length limit, so anything
 * that can be saved can also be read back.
 */
using System;
using System.Windows.Forms;
using MelraTec.Properties;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelraTec.Component
{
    /// <summary>
    /// 螺旋筋长度：圈数 n = 高度 ÷ 螺距，每圈长 = √(螺距² + (π × 螺旋直径)²)，
    /// 单根长 = n × 每圈长，总长 = 单根长 × 根数，重量 = 总长 × 0.00617 × 钢筋直径²（kg/m）。
    /// 长度按 mm 输入，结果以 m、kg 给出。
    /// </summary>
    public static class SpiralRebarLengthCalculation
    {
        public const string ButtonId = "btnSpiralRebarLengthCalculation";
        public const string Title = "螺旋筋长度计算";
        private const string HtmlName = "SpiralRebarLengthCalculation.html";
        /// <summary>
        /// The limit of 8192 characters applies both when saving and when loading the stored JSON.
        /// </summary>
        private const int MaxConfigLength = 8 * 1024;

        public static UserControl CreateTaskPane()
        {
            return CostCalculatorPane.Create(HtmlName, "SpiralRebar", ButtonId, Title, (name, payload) =>
            {
                switch (name)
                {
                    case "Load":
                        // The "config" value is either the saved object or a JSON null when
                        // nothing usable is stored.
                        return CostCalculatorPane.Handled(new { config = LoadConfig() });
                    case "SaveConfig":
                        // The parameters may sit under "config" or be the payload itself. A null
                        // payload stores an empty object.
                        var config = (payload?["config"] as JObject) ?? payload ?? new JObject();
                        string json = config.ToString(Formatting.None);
                        // The length is checked on the compact serialized text before anything is
                        // written, so an oversized save leaves the earlier setting in place.
                        if (json.Length > MaxConfigLength) throw new ArgumentException("保存的参数过多。");
                        Settings.Default.SpiralRebarLengthCalculationConfig = json;
                        Settings.Default.Save();
                        return CostCalculatorPane.Handled(null);
                    case "Calculate":
                        return CostCalculatorPane.Handled(Calculate(
                            CostCalculatorPane.ReadDouble(payload, "heightMm", 0),
                            CostCalculatorPane.ReadDouble(payload, "pitchMm", 0),
                            CostCalculatorPane.ReadDouble(payload, "spiralDiameterMm", 0),
                            CostCalculatorPane.ReadDouble(payload, "barDiameterMm", 0),
                            CostCalculatorPane.ReadDouble(payload, "count", 1),
                            CostCalculatorPane.ReadDecimals(payload, 3)));
                    default:
                        return CostCalculatorPane.NotHandled();
                }
            });
        }

        /// <summary>
        /// Worked example: height 1000, pitch 100, spiral diameter 500, bar diameter 8 and count 2
        /// give 10 turns. Each turn is √(100² + 1570.796²) ≈ 1573.976 mm, or 1.573976 m. One bar is
        /// 15.73976 m, and the total is 31.4795 m. The unit weight is 0.39488 kg/m, giving about
        /// 12.4306 kg in all.
        /// </summary>
        internal static object Calculate(double heightMm, double pitchMm, double spiralDiameterMm, double barDiameterMm, double count, int decimals)
        {
            if (heightMm <= 0) throw new ArgumentException("请填写螺旋筋高度（mm），须大于0。");
            if (pitchMm <= 0) throw new ArgumentException("请填写螺距（mm），须大于0。");
            if (spiralDiameterMm <= 0) throw new ArgumentException("请填写螺旋直径（mm），须大于0。");
            // A bar diameter of zero is accepted. The lengths are still computed, and both weights
            // come out as zero.
            if (barDiameterMm < 0) throw new ArgumentException("钢筋直径不能为负数。");
            if (count <= 0) throw new ArgumentException("根数须大于0。");

            // Turns are not rounded up, so 1050 ÷ 100 gives 10.5 turns.
            double turns = heightMm / pitchMm;
            // The pitch and the circumference are both in mm, so the hypotenuse is in mm and
            // dividing by 1000 gives metres.
            double turnLengthM = Math.Sqrt(pitchMm * pitchMm + Math.Pow(Math.PI * spiralDiameterMm, 2)) / 1000d;
            double memberLengthM = turns * turnLengthM;
            double totalLengthM = memberLengthM * count;
            // With the diameter in mm, 0.00617 × d² gives kg per metre. For example, 8 mm gives
            // 0.39488.
            double unitWeight = 0.00617 * barDiameterMm * barDiameterMm;
            double totalWeight = totalLengthM * unitWeight;
            // The turns and the unit weight are rounded to a fixed 4 places, and the lengths and
            // total weight to the requested decimals.
            return new
            {
                turns = Math.Round(turns, 4, MidpointRounding.AwayFromZero),
                turnLengthM = Math.Round(turnLengthM, decimals, MidpointRounding.AwayFromZero),
                memberLengthM = Math.Round(memberLengthM, decimals, MidpointRounding.AwayFromZero),
                totalLengthM = Math.Round(totalLengthM, decimals, MidpointRounding.AwayFromZero),
                unitWeightKgPerM = Math.Round(unitWeight, 4, MidpointRounding.AwayFromZero),
                totalWeightKg = Math.Round(totalWeight, decimals, MidpointRounding.AwayFromZero),
                formula = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "{0}÷{1}×√({1}²+(π×{2})²)÷1000×{3} = {4} m",
                    heightMm, pitchMm, spiralDiameterMm, count, CostCalculatorPane.Format(totalLengthM, decimals))
            };
        }

        /// <summary>
        /// Returns a JSON null when the setting is blank, over the limit or not a JSON object.
        /// JObject.Parse fails on arrays and malformed text, and that failure is caught here.
        /// </summary>
        private static JToken LoadConfig()
        {
            string json = Settings.Default.SpiralRebarLengthCalculationConfig;
            if (string.IsNullOrWhiteSpace(json) || json.Length > MaxConfigLength) return JValue.CreateNull();
            try { return JObject.Parse(json); }
            catch (JsonException) { return JValue.CreateNull(); }
        }
    }
}
