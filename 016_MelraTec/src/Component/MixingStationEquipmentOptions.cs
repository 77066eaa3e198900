/*
 * Holds one equipment group per station kind, each bound to its own JSON key; a missing key leaves
 * that group null.
 */
using Newtonsoft.Json;

namespace MelraTec.Component
{
    public class MixingStationEquipmentOptions
    {
[JsonProperty("stableSoil")]
        public MixingStationEquipmentGroup StableSoil { get; set; }

        [JsonProperty("asphalt")]
        public MixingStationEquipmentGroup Asphalt { get; set; }

[JsonProperty("concrete")]
public MixingStationEquipmentGroup Concrete { get; set; }
    }
}
