/*
 * Holds one hang-analysis result: the point, distance and error type, the handles and element
 * types of both compared curves, and the NakedNode, which JsonIgnore keeps out of JSON output.
 */
using LORDETEC.Civil3D.Common;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Wrappers;
using Newtonsoft.Json;

namespace Dtos
{
    /// <summary>
    /// Point with distance and error type produced by hang analysis
    /// </summary>
    public struct PointDistanceError
    {
        public Point3dWrapper Point { get; set; }
        public double Distance { get; set; }
        public NodeErrorType ErrorType { get; set; }

        public string CurrentCurveHandleId { get; set; }
        public string TestingCurveHandleId { get; set; }
        public ElementType CurrentElement { get; set; }
        public ElementType TestingElement { get; set; }
        [JsonIgnore]
        public NodeWrapper NakedNode { get; set; }
    }
}
