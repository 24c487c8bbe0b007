/*
 * A plain data snapshot of an edge wrapper, using strings for ids and handles and simplified node
 * and attribute types. It holds no behaviour. Unset numeric values default to NaN, strings to
 * empty and the Point3d values to the origin. The list properties are initialised with null!,
 * which only silences nullable warnings, so each stays null until a caller assigns it.
 */
using Autodesk.AutoCAD.Geometry;

namespace LORDETEC.Civil3D.Common
{
    public class SimplifiedEdgeWrapperBase
    {
        public string CurveId { get; set; } = string.Empty;
        public string Handle { get; set; } = string.Empty;
        public string LayerName { get; set; } = string.Empty;
        public string LayerColor { get; set; } = string.Empty;
        public string CodeName { get; set; } = string.Empty;
        public SimplifiedNodeWrapper? StartNode { get; set; }
        public SimplifiedNodeWrapper? EndNode { get; set; }
        public List<SimplifiedNodeWrapper> Nodes { get; set; } = null!;
        /// <summary>
        /// The angle, radius and length values stay NaN for edges where the producer sets none, so
        /// readers should test with double.IsNaN rather than compare with zero.
        /// </summary>
        public double StartAngle { get; set; } = double.NaN;
        public double EndAngle { get; set; } = double.NaN;
        public double Radius { get; set; } = double.NaN;
        public Point3d Center { get; set; }
        public bool IsClockwise { get; set; }
        public double Length { get; set; } = double.NaN;
        public Point3d Midpoint { get; set; }
        /// <summary>
        /// Child snapshots of a polycurve use the same type, so nesting is recursive.
        /// </summary>
        public List<SimplifiedEdgeWrapperBase> SubEdgeWrappers { get; set; } = null!;
        public bool IsClosed { get; set; }
        /// <summary>
        /// These two default to 0 rather than NaN, so an unset elevation cannot be told apart from
        /// a real zero.
        /// </summary>
        public double StartElevation { get; set; }
        public double EndElevation { get; set; }
        public double MinimumElevation { get; set; } = double.NaN;
        public double MaximumElevation { get; set; } = double.NaN;
        public double MinimumGrade { get; set; } = double.NaN;
        public double MaximumGrade { get; set; } = double.NaN;
        public string StartElevationCurveName { get; set; } = string.Empty;
        public string EndElevationCurveName { get; set; } = string.Empty;
        public SimplifiedEdgeAttributes Attributes { get; set; } = null!;
        /// <summary>
        /// Each extension and intersection list starts null, not empty, and must be assigned before
        /// any enumeration.
        /// </summary>
        public List<SimplifiedExtensionInfo> EdgeOfPavementExtensionInfo { get; set; } = null!;
        public List<SimplifiedExtensionInfo> RightOfWaysExtensionInfo { get; set; } = null!;
        public List<SimplifiedExtensionInfo> SidewalkExtensionInfo { get; set; } = null!;
        public List<SimplifiedExtensionInfo> CurbExtensionInfo { get; set; } = null!;
        public List<SimplifiedExtensionInfo> PropertyLineExtensionInfo { get; set; } = null!;
        public List<SimplifiedExtensionInfo> PondTopOfBankExtensionInfo { get; set; } = null!;
        public List<SimplifiedExtensionInfo> LimitOfGradeExtensionInfo { get; set; } = null!;
        public List<SimplifiedExtensionInfo> LimitOfExclusionExtensionInfo { get; set; } = null!;
        public List<SimplifiedExtensionInfo> BasinExtensionInfo { get; set; } = null!;
        public List<SimplifiedExtensionInfo> CLExtensionInfo { get; set; } = null!;
        public List<BoundaryIntersectionInfo> PondTopOfBankIntersectionInfo { get; set; } = null!;
        public List<BoundaryIntersectionInfo> LimitOfGradeIntersectionInfo { get; set; } = null!;
        public List<BoundaryIntersectionInfo> LimitOfExclusionIntersectionInfo { get; set; } = null!;
        public string FeatureLineReferenceObjectId { get; set; } = string.Empty;
        public string FeatureLineReferenceHandle { get; set; } = string.Empty;
    }
}
