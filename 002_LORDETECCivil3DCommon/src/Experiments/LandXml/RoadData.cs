using System.Collections.Generic;
using Newtonsoft.Json;

namespace LORDETEC.Civil3D.Common.Experiments.LandXml
{
    /// <summary>
    /// One road of a corridor export: its name, the stations of its source cross sections, its
    /// design speeds by station, and the geometry the builders reproduce: the horizontal alignment,
    /// the vertical profile and the road's surface. Coordinates are drawing coordinates (x east,
    /// y north); the export's centroid is not applied to them.
    /// </summary>
    public class RoadData
    {
        [JsonProperty("name")] public string Name { get; set; } = "";
        [JsonProperty("crossSects")] public List<RoadCrossSection> CrossSects { get; set; } = new List<RoadCrossSection>();
        [JsonProperty("designSpeeds")] public List<RoadDesignSpeed> DesignSpeeds { get; set; } = new List<RoadDesignSpeed>();
        [JsonProperty("alignment")] public RoadAlignment Alignment { get; set; } = new RoadAlignment();
        [JsonProperty("profile")] public RoadProfile Profile { get; set; } = new RoadProfile();
        [JsonProperty("surface")] public RoadSurface Surface { get; set; } = new RoadSurface();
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

    /// <summary>
    /// The horizontal alignment: its start station and its geometry elements in order.
    /// </summary>
    public class RoadAlignment
    {
        [JsonProperty("staStart")] public double StaStart { get; set; }
        [JsonProperty("coordGeom")] public List<RoadGeometryElement> CoordGeom { get; set; } = new List<RoadGeometryElement>();
    }

    /// <summary>
    /// A "Line", "Curve" (with its center and rotation "cw" or "ccw") or "Spiral", from start to end,
    /// each point [x, y].
    /// </summary>
    public class RoadGeometryElement
    {
        [JsonProperty("type")] public string Type { get; set; } = "Line";
        [JsonProperty("start")] public double[] Start { get; set; }
        [JsonProperty("end")] public double[] End { get; set; }
        [JsonProperty("center")] public double[] Center { get; set; }
        [JsonProperty("rot")] public string Rot { get; set; } = "ccw";
    }

    public class RoadProfile
    {
        [JsonProperty("pvis")] public List<RoadPvi> Pvis { get; set; } = new List<RoadPvi>();
    }

    /// <summary>
    /// A vertical intersection point; a curve length above 0 centres a symmetric parabola on it.
    /// </summary>
    public class RoadPvi
    {
        [JsonProperty("sta")] public double Sta { get; set; }
        [JsonProperty("elev")] public double Elev { get; set; }
        [JsonProperty("curveLength")] public double CurveLength { get; set; }
    }

    /// <summary>
    /// The road's TIN: points [x, y, z] and triangular faces as three indexes into the points
    /// (from 0).
    /// </summary>
    public class RoadSurface
    {
        [JsonProperty("name")] public string Name { get; set; } = "";
        [JsonProperty("points")] public List<double[]> Points { get; set; } = new List<double[]>();
        [JsonProperty("faces")] public List<int[]> Faces { get; set; } = new List<int[]>();
    }
}
