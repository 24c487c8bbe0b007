using LORDETEC.Civil3D.Common.Dtos;
namespace LORDETEC.Civil3D.Common.Handlers.Nodes.Services
{
    using Autodesk.AutoCAD.DatabaseServices;
    using Autodesk.AutoCAD.Geometry;
    using LORDETEC.Civil3D.Common.Dtos;
    using LORDETEC.Civil3D.Common.Managers;
    using LORDETEC.Civil3D.Common.Wrappers;
    using PointDistanceError = global::Dtos.PointDistanceError;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Service class for analyzing hang nodes and determining if hang lines should be discarded.
    /// </summary>
    public class HangAnalysisHelper
    {
        /// <summary>
        /// Gets all naked node points from the given hangs.
        /// </summary>
        /// <param name="hangs">The hangs to analyze.</param>
        /// <param name="comparor">The point comparer.</param>
        /// <returns>List of naked node points.</returns>
        public List<Point3dWrapper> GetNakedNodePointsFromHangs(
            List<(EdgeWrapperBase BoundaryEdge, OperationResult HangError)> hangs,
            CustomPoint3dComparer comparor)
        {
            var points = new List<Point3dWrapper>();
            foreach (var hang in hangs)
            {
                var pointDistance = hang.HangError;
                // The exact-type check skips subclasses of PointDistanceError along with other
                // result types.
                if (pointDistance.Value is not null && pointDistance.Value.GetType() == typeof(PointDistanceError))
                {
                    PointDistanceError hangError = (PointDistanceError)pointDistance.Value;
                    if (hangError.NakedNode != null && hangError.NakedNode.OriginalPosition != null)
                    {
                        points.Add(hangError.NakedNode.OriginalPosition);
                    }
                }
            }

            return points;
        }

        /// <summary>
        /// Gets all center points from the given hangs.
        /// </summary>
        /// <param name="hangs">The hangs to analyze.</param>
        /// <returns>List of center points.</returns>
        public List<Point3dWrapper> GetCenterPointsFromHangs(
            List<(EdgeWrapperBase BoundaryEdge, OperationResult HangError)> hangs)
        {
            var points = new List<Point3dWrapper>();
            foreach (var hang in hangs)
            {
                var pointDistance = hang.HangError;
                if (pointDistance.Value is not null && pointDistance.Value.GetType() == typeof(PointDistanceError))
                {
                    PointDistanceError hangError = (PointDistanceError)pointDistance.Value;
                    if (hangError.Point != null)
                    {
                        points.Add(hangError.Point);
                    }
                }
            }

            return points;
        }

        /// <summary>
        /// Adds hangs to the valid hangs dictionary.
        /// </summary>
        /// <param name="hangs">The hangs to add.</param>
        /// <param name="validHangs">The dictionary to add hangs to.</param>
        public void AddHangsToValid(
            List<(EdgeWrapperBase BoundaryEdge, OperationResult HangError)> hangs,
            Dictionary<EdgeWrapperBase, List<OperationResult>> validHangs)
        {
            foreach (var hang in hangs)
            {
                EdgeWrapperBase boundaryEdge = hang.BoundaryEdge;
                OperationResult hangError = hang.HangError;
                // The dictionary is keyed by the edge wrapper instance under that type's equality.
                // Repeated hangs for one edge gather in a single list.
                if (!validHangs.ContainsKey(boundaryEdge))
                {
                    validHangs[boundaryEdge] = new List<OperationResult>();
                }
                validHangs[boundaryEdge].Add(hangError);
            }
        }

        /// <summary>
        /// Gets the tangent direction at a specific center point on an edge curve.
        /// </summary>
        /// <param name="edge">The edge curve.</param>
        /// <param name="center">The center point.</param>
        /// <returns>The tangent direction vector, or null if not found.</returns>
        public Vector3d? GetTangentDirectionAtCenter(EdgeWrapperBase edge, Point3dWrapper center)
        {
            if (edge == null || center == null) return null;

            // Get the current transaction
            Transaction transaction = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;
            if (transaction == null || !edge.ObjectId.IsValid || edge.ObjectId.IsErased) return null;

            try
            {
                Curve? curve = transaction.GetObject(edge.ObjectId, OpenMode.ForRead) as Curve;
                if (curve is null || !global::Utils.CurveUtils.Checker.IsCurveUsable(curve)) return null;

                // Find the closest point on the actual curve
                Point3d autoCADCenter = center.GetAutocadPoint3d();
                // false means no extension. A center beyond the curve snaps to the nearest end,
                // and the tangent there is returned.
                Point3d closestPoint = curve.GetClosestPointTo(autoCADCenter, false);
                double param = curve.GetParameterAtPoint(closestPoint);
                Vector3d derivative = curve.GetFirstDerivative(param);
                // A near-zero derivative has no reliable direction. Normalizing it would fail or
                // give noise.
                if (derivative.Length <= DocumentManager.GlobalEqualPointTolerance)
                {
                    return null;
                }

                return derivative.GetNormal();
            }
            catch (Exception)
            {
                // If anything fails, return null
                return null;
            }
        }

        /// <summary>
        /// Checks if two direction vectors are the same or parallel.
        /// </summary>
        /// <param name="dirA">First direction vector.</param>
        /// <param name="dirB">Second direction vector.</param>
        /// <param name="parallelTolerance">The parallel tolerance.</param>
        /// <returns>True if directions are the same or parallel, false otherwise.</returns>
        public static bool AreDirectionsSame(Vector3d? dirA, Vector3d? dirB, double parallelTolerance = 0.984807753012208)
        {
            // Direction is ignored because of the absolute value below, so opposite vectors count
            // as the same. Both inputs are assumed to be unit vectors.
            if (dirA == null || dirB == null) return false;

            // Check if directions are parallel (dot product close to 1 or -1)
            double dotProduct = Math.Abs(dirA.Value.DotProduct(dirB.Value));
            // The default threshold is cos 10°. For example, vectors 8° apart give a dot product
            // of about 0.990 and pass, while 12° gives about 0.978 and fails.
            return dotProduct >= parallelTolerance;
        }

        /// <summary>
        /// Determines if an edge is a boundary testing element (all features except RoadwayCenterline and ProfileGrade).
        /// </summary>
        /// <param name="elementType">The element type to check.</param>
        /// <returns>True if the element is a boundary testing element, false otherwise.</returns>
        public static bool IsBoundaryTestingElement(LORDETEC.Civil3D.Common.Types.ElementType elementType)
        {
            // Any element type not listed, including ones added to the enum later, is not a
            // boundary testing element.
            return elementType switch
            {
                LORDETEC.Civil3D.Common.Types.ElementType.EditPoint => true,
                LORDETEC.Civil3D.Common.Types.ElementType.ApproachChannel => true,
                LORDETEC.Civil3D.Common.Types.ElementType.ApproachChannelPass => true,
                LORDETEC.Civil3D.Common.Types.ElementType.ChannelSlope => true,
                LORDETEC.Civil3D.Common.Types.ElementType.ChannelSlopePass => true,
                LORDETEC.Civil3D.Common.Types.ElementType.ChannelCL => true,
                LORDETEC.Civil3D.Common.Types.ElementType.ChannelCLPass => true,

                LORDETEC.Civil3D.Common.Types.ElementType.LotLines => true,
                LORDETEC.Civil3D.Common.Types.ElementType.LotLinesPass => true,
                LORDETEC.Civil3D.Common.Types.ElementType.LimitOfGrading => true,
                LORDETEC.Civil3D.Common.Types.ElementType.LimitOfExclusion => true,
                LORDETEC.Civil3D.Common.Types.ElementType.LimitOfExclusionPass => true,
                LORDETEC.Civil3D.Common.Types.ElementType.DropLimitOfExclusionPass => true,
                LORDETEC.Civil3D.Common.Types.ElementType.RightOfWay => true,
                LORDETEC.Civil3D.Common.Types.ElementType.RightOfWayPass => true,
                LORDETEC.Civil3D.Common.Types.ElementType.PropertyLine => true,
                LORDETEC.Civil3D.Common.Types.ElementType.PropertyLinePass => true,
                LORDETEC.Civil3D.Common.Types.ElementType.PondTopOfCurb => true,
                LORDETEC.Civil3D.Common.Types.ElementType.PondTopOfCurbPass => true,
                _ => false
            };
        }
    }
}
