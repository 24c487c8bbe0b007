using System.Collections.Generic;
using Newtonsoft.Json;

namespace LORDETEC.Civil3D.Common.Experiments.LandXml
{
    /// <summary>
    /// One road of a corridor export: its name, the stations of its source cross sections and its
    /// design speeds by station.
    /// </summary>
    public class RoadData
    {
        [JsonProperty("name")] public string Name { get; set; } = "";
        [JsonProperty("crossSects")] public List<RoadCrossSection> CrossSects { get; set; } = new List<RoadCrossSection>();
        [JsonProperty("designSpeeds")] public List<RoadDesignSpeed> DesignSpeeds { get; set; } = new List<RoadDesignSpeed>();
    }

    public class RoadCrossSection
    {
        [JsonProperty("sta")] public double Sta { get; set; }
    }

    public class RoadDesignSpeed
    {
        [JsonProperty("staStart")] public double StaStart { get; set; }
        [JsonProperty("speed")] public double Speed { get; set; }
    }
}
