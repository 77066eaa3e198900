/*
 * Pairs a concrete component name with its volume, unvalidated.
 */
namespace MelraTec.Component
{
    public class MixingStationConcreteComponent
    {
        public string Name { get; set; }
        public double Volume { get; set; }
    }
}
