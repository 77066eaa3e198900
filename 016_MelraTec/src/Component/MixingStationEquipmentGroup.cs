/*
 * Reads one equipment group from camelCase JSON keys into a name, a unit and integer capacities.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MelraTec.Component
{
    public class MixingStationEquipmentGroup
    {
    [JsonProperty("equipmentName")]
    public string EquipmentName { get; set; }

    [JsonProperty("unit")]
    public string Unit { get; set; }

    [JsonProperty("capacities")]
    public List<int> Capacities { get; set; }
    }
}
