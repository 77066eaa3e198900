/*
 * Carries an addon code and the quantity entered for it.
 */
namespace MelraTec.Component
{
    public sealed class ChargeAddonInput
    {
        public string Code { get; set; }
        public double Quantity { get; set; }
    }
}
