/*
 * Declares the AcceptanceRateItem and FurnitureRateItem types here.
 */
namespace MelraTec.Component
{
    public class AcceptanceRateItem
    {
    }

    public class FurnitureRateItem
    {
    }
}
