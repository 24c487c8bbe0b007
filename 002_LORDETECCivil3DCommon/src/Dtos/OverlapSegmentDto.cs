using Autodesk.AutoCAD.DatabaseServices;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Wrappers;
using Newtonsoft.Json;

namespace Dtos
{
    /// <summary>
    /// DTO describing an overlapping segment between two curves; serializable to JSON
    /// </summary>
    public class OverlapSegmentDto
    {
        /// <summary>
        /// Both ends start as default points, so a serialized segment always carries a Start and
        /// End even when unset.
        /// </summary>
        public OverlapPointDistanceError Start { get; set; } = new OverlapPointDistanceError();
        public OverlapPointDistanceError End { get; set; } = new OverlapPointDistanceError();


        /// <summary>
        /// The curve being analyzed for overlap (current element)
        /// </summary>
        [JsonIgnore]
        public Curve? OverlapCurve { get; set; }
        /// <summary>
        /// OverlapCurve is excluded from JSON, so this length and the handles below are what a
        /// reloaded segment keeps of the geometry.
        /// </summary>
        public double OverlapLength { get; set; }


        // Handles of the curves being compared
        public string? CurrentCurveHandleId { get; set; }
        public string? TestingCurveHandleId { get; set; }

        // The handle ID of the LineWork flag associated with this overlap
        public string? FlagHandleId { get; set; }
        public OverlapErrorType OverlapType { get; set; }
        /// <summary>
        /// Stays Unknown unless the producer sets a geometry type.
        /// </summary>
        public OverlapGeometryType GeometryType { get; set; } = OverlapGeometryType.Unknown;
    }

    /// <summary>
    /// Basic point with distance and error type - for specific point requirements
    /// For overlap analysis, use OverlapSegmentDto instead
    /// </summary>
    public struct OverlapPointDistanceError
    {
        public Point3dWrapper Point { get; set; }
        public double Distance { get; set; }
        public OverlapErrorType ErrorType { get; set; }
    }
}
