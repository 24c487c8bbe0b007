/*
 * Holds the outcome of trying to extend an edge endpoint: the closest intersection found, its
 * distance and edge, naked and valid flags, and an elevation name. It also holds a small record of
 * a boundary intersection point with its elevation. By default an extension is invalid, not naked,
 * and at zero distance.
 */
using Autodesk.AutoCAD.DatabaseServices;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Wrappers;

namespace LORDETEC.Civil3D.Common
{
    public class ExtensionInfo
    {
        /// <summary>
        /// Written only by ToggleIsValid; not read in the shown code.
        /// </summary>
        private bool _canProcess = true;
        public EdgeWrapperBase EdgeWrapperBase { get; set; }
        public NodeWrapper ClosestIntersection { get; set; }
        public double ClosestDistance { get; set; } = 0.0d;
        public EdgeWrapperBase ClosestIntersectionEdgeWrapper { get; set; }
        public ObjectId ClosestIntersectionObjectId { get; set; }
        public bool IsNaked { get; set; } = false;
        public bool IsValid { get; set; } = false;
        public string ElevationName { get; internal set; } = null;
        public ActionResultType ExtensionResultType;
        public PointType PointType { get; set; }
        public double AverageExtension { get; set; } = 0;
        internal void ToggleIsValid(ActionResultType validity)
        {
            // Valid becomes ValidWillExtend; every other input, None included, becomes
            // InvalidWillExtend.
            ExtensionResultType = validity == ActionResultType.Valid ? ActionResultType.ValidWillExtend : ActionResultType.InvalidWillExtend;
            // Ends false for Valid and true otherwise; the IsValid property is left unchanged.
            _canProcess = (validity != ActionResultType.Valid);
        }
    }
    public class BoundaryIntersectionInfo
    {
        public string BoundaryHandle { get; set; } = string.Empty;
        public string BoundaryFeatureLineHandle { get; set; } = string.Empty;
        public Point3dWrapper Intersection { get; set; }
        public double IntersectionElevation { get; set; }
        public bool HasElevation { get; set; }
    }
}
