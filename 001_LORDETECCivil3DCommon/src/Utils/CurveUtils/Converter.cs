using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Utils.CurveUtils
{
    /// <summary>
    /// Class providing geometry conversion operations for grading-related edges.
    /// </summary>
    public class Converter
    {
        /// <summary>
        /// Converts an <see cref="Arc"/> entity into its equivalent bulge factor.
        /// Positive bulge corresponds to counterclockwise arcs; negative corresponds to clockwise arcs.
        /// </summary>
        public static double BulgeFromArc(Arc arc)
        {
            if (arc == null) return 0;

            // The arc angle must be in 0..2pi and bulge sign must reflect its direction.
            double angle = arc.EndAngle - arc.StartAngle;
            // Normalizing to 0..2pi keeps arcs that cross angle zero correct; for example, start
            // 350 degrees and end 10 degrees gives 20 degrees, not -340.
            if (angle < 0) angle += 2 * Math.PI; // Normalize angle to be positive
            // If the arc direction is downward in z, assign negative bulge.
            if (arc.Normal.Z < 0)
                angle = -angle; // Negative bulge for clockwise arcs

            // Bulge is the tangent of a quarter of the included angle: a 180 degree arc gives
            // tan(pi/4) = 1, a 90 degree arc about 0.414.
            double bulge = Math.Tan(angle / 4.0);

            return bulge;
        }

        /// <summary>
        /// Converts an <see cref="Entity"/> into a <see cref="Polyline"/> representation.
        /// Supports common Civil3D grading entity types (line, arc, circle, polyline).
        /// Returns null if the entity type is unsupported.
        /// </summary>
        public static Polyline ConvertToPolyline(Entity entity)
        {
            if (entity == null) return null;
            Polyline polyline = null;
            try
            {
                polyline = new Polyline();
                if (entity is Line line)
                {
                    // Only X and Y are copied and the polyline keeps the default normal and
                    // elevation, so Z values of the line are lost.
                    polyline.AddVertexAt(0, new Point2d(line.StartPoint.X, line.StartPoint.Y), 0, 0, 0);
                    polyline.AddVertexAt(1, new Point2d(line.EndPoint.X, line.EndPoint.Y), 0, 0, 0);
                }
                else if (entity is Arc arc)
                {
                    var start = new Point2d(arc.StartPoint.X, arc.StartPoint.Y);
                    var end = new Point2d(arc.EndPoint.X, arc.EndPoint.Y);
                    double bulge = BulgeFromArc(arc);
                    // The bulge goes on the first vertex because it describes the segment that
                    // starts there; the end vertex bulge is 0 as nothing follows.
                    polyline.AddVertexAt(0, start, bulge, 0, 0);
                    polyline.AddVertexAt(1, end, 0, 0, 0);
                }
                else if (entity is Circle circle)
                {
                    var start = circle.StartPoint;
                    // Distance pi*r is half of the circumference 2*pi*r, so this point sits
                    // opposite the start point.
                    var mid = circle.GetPointAtDist(Math.PI * circle.Radius); // Halfway point
                    // Each half circle is a 180 degree segment, which needs a bulge of magnitude
                    // 1; in the circle's own plane the circle runs counterclockwise, so the sign is
                    // positive.
                    double bulge = 1.0; // 0=line, 1=semicircle, -1=reverse semicircle

                    // Normal and elevation are set before the vertices, which hold only 2D
                    // coordinates in the plane given by the normal and elevation.
                    polyline.Normal = circle.Normal;
                    Matrix3d toOcs = Matrix3d.WorldToPlane(circle.Normal);
                    start = start.TransformBy(toOcs);
                    mid = mid.TransformBy(toOcs);
                    polyline.Elevation = start.Z;
                    polyline.AddVertexAt(0, new Point2d(start.X, start.Y), bulge, 0, 0);
                    polyline.AddVertexAt(1, new Point2d(mid.X, mid.Y), bulge, 0, 0);

                    // Closing adds the segment from the mid vertex back to the start, which uses
                    // the second vertex's bulge to make the second half circle.
                    polyline.Closed = true;
                }
                else if (entity is Polyline poly)
                {
                    // Defensive: dispose any pre-allocated empty polyline before replacing the reference
                    polyline?.Dispose();
                    // Clone gives an independent copy, so the caller owns and must dispose the
                    // result, as it must in every other branch.
                    polyline = (Polyline)poly.Clone();
                }
                else
                {
                    polyline?.Dispose();
                    return null; // Not a supported entity type
                }
                return polyline;
            }
            catch (System.Exception)
            {
                // Dispose on failure and return null rather than propagating exception.
                polyline?.Dispose();
                // Any failure returns null, the same result as an unsupported type, so callers
                // cannot tell the two apart.
                return null;
            }
        }
    }
}
