using Newtonsoft.Json;
using System.Collections.Generic;

namespace LORDETEC.Civil3D.Common.Dtos
{
    /// <summary>
    /// A graded zone of a lot and the zones inside it. The boundary rings hold one coordinate list
    /// per point; the 3D ring is read first and the 2D ring only when the 3D one is empty.
    /// </summary>
    public class GradedZoneElement
    {
        [JsonProperty("uuid")]
        public string Uuid { get; set; }

        [JsonProperty("zone_type")]
        public string ZoneType { get; set; }

        [JsonProperty("zone_boundary_3d")]
        public List<List<double>> ZoneBoundary3d { get; set; }

        [JsonProperty("zone_boundary_2d")]
        public List<List<double>> ZoneBoundary2d { get; set; }

        [JsonProperty("high_central_point")]
        public List<double> HighCentralPoint { get; set; }

        [JsonProperty("boundary_lineage")]
        public List<ZoneBoundaryLineage> BoundaryLineage { get; set; }

        [JsonProperty("subzones")]
        public List<GradedZoneElement> Subzones { get; set; } = new List<GradedZoneElement>();
    }
}
