/*
 * Holds one overlap finding: the polyline involved, the kind of overlap error, and the geometry
 * classification, which callers may leave unset.
 */
using Autodesk.AutoCAD.DatabaseServices;
using LORDETEC.Civil3D.Common.Types;

namespace Utils.CurveUtils
{
    public class OverlapDetectionResult
    {
        public Polyline OverlapPolyline { get; set; }
        public OverlapErrorType OverlapType { get; set; }
        public OverlapGeometryType GeometryType { get; set; }

        /// <summary>
        /// Callers that don't classify the geometry use this form, which sets GeometryType to
        /// Unknown.
        /// </summary>
        public OverlapDetectionResult(Polyline polyline, OverlapErrorType type)
        {
            OverlapPolyline = polyline;
            OverlapType = type;
            GeometryType = OverlapGeometryType.Unknown;
        }

        public OverlapDetectionResult(Polyline polyline, OverlapErrorType type, OverlapGeometryType geometryType)
        {
            OverlapPolyline = polyline;
            OverlapType = type;
            GeometryType = geometryType;
        }
    }
}
