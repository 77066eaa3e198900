/*
 * Holds one selected addon: its code, names, unit price and unit, the entered quantity and an
 * amount.
 */
namespace MelraTec.Component
{
    public class ChargeAddonSelection
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public string BaseName { get; set; }
        public double Price { get; set; }
        public string Unit { get; set; }
        public double Quantity { get; set; }
        public double AmountWan { get; set; }
    }
}
