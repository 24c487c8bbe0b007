/*
 * Converts a line, arc, circle or lightweight polyline into a new Polyline that the caller owns;
 * no other type is converted. BulgeFromArc encodes an arc's sweep as a vertex bulge. A null,
 * unsupported or failing input gives null, and the partly built polyline is disposed first.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Utils.CurveUtils
{
    public class Converter
    {
        /// <summary>
        /// Bulge is tan(sweep/4), with the sweep brought into 0..2π and negated for a downward
        /// normal. A quarter arc from 0 to π/2 gives tan(π/8) ≈ 0.414, and a start of 3π/2 with an
        /// end of π/2 gives π, so the bulge is 1.
        /// </summary>
        public static double BulgeFromArc(Arc arc)
        {
            if (arc == null)
                return 0.0;

            var sweep = arc.EndAngle - arc.StartAngle;
            if (sweep < 0.0)
                sweep += Math.PI * 2;
            if (arc.Normal.Z < 0.0)
                sweep = -sweep;

            return Math.Tan(sweep / 4.0);
        }

        public static Polyline? ConvertToPolyline(Entity? entity)
        {
            if (entity == null)
                return null;
            
            Polyline? poly = null;
            
            try
            {
                poly = new Polyline();

                if (entity is Line line)
                {
                    // Only X and Y are copied, so the Z values are dropped; the same holds for the
                    // arc branch below.
                    poly.AddVertexAt(0, new Point2d(line.StartPoint.X, line.StartPoint.Y), 0, 0, 0);
                    poly.AddVertexAt(1, new Point2d(line.EndPoint.X, line.EndPoint.Y), 0, 0, 0);
                }
                else if (entity is Arc arc)
                {
                    var startPoint = new Point2d(arc.StartPoint.X, arc.StartPoint.Y);
                    var endPoint = new Point2d(arc.EndPoint.X, arc.EndPoint.Y);
                    var bulge = BulgeFromArc(arc);

                    poly.AddVertexAt(0, startPoint, bulge, 0, 0);
                    poly.AddVertexAt(1, endPoint, 0, 0, 0);
                }
                else if (entity is Circle circle)
                {
                    // StartPoint is a point on the circle, not its centre, and the point half a
                    // circumference along lies opposite it. Two segments with bulge 1 between them
                    // close the full circle. Both points are moved into the circle's plane, and
                    // Elevation takes their plane Z.
                    var centerPoint = circle.StartPoint;
                    var radiusPoint = circle.GetPointAtDist(Math.PI * circle.Radius); // A point on the circle
                    // In the circle's own plane the circle runs counterclockwise, so both halves
                    // take a bulge of 1.
                    var bulge = 1.0;

                    var worldToOcs = Matrix3d.WorldToPlane(circle.Normal);
                    var ocsStart = centerPoint.TransformBy(worldToOcs);
                    var ocsOpposite = radiusPoint.TransformBy(worldToOcs);

                    poly.Normal = circle.Normal;
                    poly.Elevation = ocsStart.Z;

                    poly.AddVertexAt(0, new Point2d(ocsStart.X, ocsStart.Y), bulge, 0, 0);
                    poly.AddVertexAt(1, new Point2d(ocsOpposite.X, ocsOpposite.Y), bulge, 0, 0);
                    poly.Closed = true;
                }
                else if (entity is Polyline existingPoly)
                {
                    // The empty polyline made above is disposed before being replaced by a clone
                    // of the source.
                    if (poly != null) poly.Dispose();
                    poly = (Polyline)existingPoly.Clone();
                }
                else
                {
                    if (poly != null) poly.Dispose();
                    return null; // Unsupported entity type
                }

                return poly;
            }
            catch
            {
                if (poly != null) poly.Dispose();
                return null; // Defensive: return null on any error
            }
        }
    }
}
