using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LORDETEC.Civil3D.Common;
using LORDETEC.Civil3D.Common.Wrappers;
using Xunit;
using Converter = Utils.CurveUtils.Converter;

namespace LORDETEC.Civil3D.Tests.Graph
{
    // Rules the graph of lot lines rests on: drawing curves become polylines of the same shape (the splitter, the
    // overlap detector and the joiner work on those), edge ends close together become one node, and the bounding-box
    // test that lets curve pairs through to the overlap and hang checks.
    public class GraphGeometryRulesTests
    {
        private static double LengthOf(Curve curve) => curve.GetDistanceAtParameter(curve.EndParam);

        private static void AssertSamePoint(Point3d expected, Point3d actual)
        {
            Assert.True(expected.DistanceTo(actual) < 1e-9, $"expected {expected}, got {actual}");
        }

        [Fact]
        public void LotLinesOfADrawingBecomePolylinesOfTheSameShape()
        {
            var db = new Database(true, true);
            var curves = new List<ObjectId>();
            ObjectId textId;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                var pline = new Polyline();
                pline.AddVertexAt(0, new Point2d(0, 0), 0, 0, 0);
                pline.AddVertexAt(1, new Point2d(30, 0), -0.4, 0, 0);
                pline.AddVertexAt(2, new Point2d(30, 20), 0, 0, 0);
                var entities = new Entity[]
                {
                    new Line(new Point3d(0, 20, 0), new Point3d(0, 40, 0)),
                    new Arc(new Point3d(10, 10, 0), 5, 0, Math.PI / 2),
                    // Seen from below: the arc runs clockwise in plan.
                    new Arc(new Point3d(50, 10, 0), -Vector3d.ZAxis, 5, 0.3, 2.0),
                    new Circle(new Point3d(70, 10, 0), Vector3d.ZAxis, 4),
                    pline,
                };
                foreach (var entity in entities)
                {
                    curves.Add(ms.AppendEntity(entity));
                    tr.AddNewlyCreatedDBObject(entity, true);
                }
                var text = new DBText();
                textId = ms.AppendEntity(text);
                tr.AddNewlyCreatedDBObject(text, true);
                tr.Commit();
            }

            using (var tr = db.TransactionManager.StartTransaction())
            {
                foreach (var id in curves)
                {
                    var curve = (Curve)tr.GetObject(id, OpenMode.ForRead);
                    var poly = Converter.ConvertToPolyline(curve);

                    Assert.NotNull(poly);
                    Assert.Equal(LengthOf(curve), LengthOf(poly), 9);
                    AssertSamePoint(curve.StartPoint, poly.StartPoint);
                    AssertSamePoint(curve.GetPointAtDist(LengthOf(curve) / 3), poly.GetPointAtDist(LengthOf(poly) / 3));
                    if (curve is Circle circle)
                    {
                        Assert.True(poly.Closed);
                        AssertSamePoint(circle.GeometricExtents.MinPoint, poly.GeometricExtents.MinPoint);
                        AssertSamePoint(circle.GeometricExtents.MaxPoint, poly.GeometricExtents.MaxPoint);
                    }
                    else
                    {
                        AssertSamePoint(curve.EndPoint, poly.EndPoint);
                    }
                }

                // A quarter arc's bulge is tan(pi/8); seen from below the sign turns.
                var quarter = (Arc)tr.GetObject(curves[1], OpenMode.ForRead);
                Assert.Equal(Math.Tan(Math.PI / 8), Converter.BulgeFromArc(quarter), 12);
                Assert.True(Converter.BulgeFromArc((Arc)tr.GetObject(curves[2], OpenMode.ForRead)) < 0);
                // What is not a curve of the lot lines converts to nothing.
                Assert.Null(Converter.ConvertToPolyline((Entity)tr.GetObject(textId, OpenMode.ForRead)));
            }
        }

        [Fact]
        public void ACircleSeenFromBelowBecomesAPolylineInItsPlace()
        {
            using (var circle = new Circle(new Point3d(70, 10, 5), -Vector3d.ZAxis, 4))
            using (var poly = Converter.ConvertToPolyline(circle))
            {
                AssertSamePoint(circle.StartPoint, poly.StartPoint);
                AssertSamePoint(circle.GetPointAtDist(LengthOf(circle) / 3), poly.GetPointAtDist(LengthOf(poly) / 3));
                AssertSamePoint(circle.GeometricExtents.MinPoint, poly.GeometricExtents.MinPoint);
                AssertSamePoint(circle.GeometricExtents.MaxPoint, poly.GeometricExtents.MaxPoint);
            }
        }

        [Fact]
        public void EdgeEndsWithinToleranceShareOneNode()
        {
            const double tolerance = 0.01;
            var index = PlanNodeIndex<string>.CreateWithMinimumCellSize(tolerance);
            index.Add(10.0, 10.0, "A");
            // On a cell border and below zero: the neighbouring cells are searched too.
            index.Add(-0.0199, 0.0201, "B");

            Assert.Equal("A", index.TryFindWithinTolerance(10.009, 9.991));
            Assert.Null(index.TryFindWithinTolerance(10.011, 10.0));
            Assert.Equal("B", index.TryFindWithinTolerance(-0.011, 0.011));
            Assert.Null(index.TryFindWithinTolerance(0.0, 0.0));

            // A second end at the same place does not replace the node that was there first.
            index.Add(10.005, 10.0, "C");
            Assert.Equal("A", index.TryFindWithinTolerance(10.004, 10.0));

            // The scan of neighbouring cells finds whatever a scan of every node finds.
            var random = new Random(7);
            var cloud = PlanNodeIndex<string>.CreateWithMinimumCellSize(tolerance);
            for (int i = 0; i < 300; i++)
                cloud.Add(random.NextDouble(), random.NextDouble(), "n" + i);
            for (int i = 0; i < 2000; i++)
            {
                double x = random.NextDouble(), y = random.NextDouble();
                Assert.Equal(cloud.BruteForceFindWithinTolerance(x, y) != null, cloud.TryFindWithinTolerance(x, y) != null);
            }
        }

        [Fact]
        public void CurvePairsReachTheOverlapChecksWhenTheirPaddedBoxesMeet()
        {
            Extents3d BoxOf(Curve curve) => curve.GeometricExtents;
            var lotLine = new Line(new Point3d(0, 0, 0), new Point3d(10, 0, 0));
            // 1.0 beyond the lot line's end, and 30 higher.
            var raised = new Line(new Point3d(11, 0, 30), new Point3d(20, 5, 30));
            // An arc whose box lies 2.0 above the lot line.
            var arc = new Arc(new Point3d(5, 2, 0), 5, 0, Math.PI);

            // Both boxes grow by the threshold, so a gap g passes when g <= 2 * threshold; elevation plays no part.
            Assert.False(BoxOf(lotLine).OverlapsWith(BoxOf(raised)));
            Assert.True(BoxOf(lotLine).OverlapsWith(BoxOf(raised), 0.5));
            Assert.False(BoxOf(lotLine).OverlapsWith(BoxOf(raised), 0.49));
            Assert.True(BoxOf(arc).OverlapsWith(BoxOf(lotLine), 1.0));
            Assert.False(BoxOf(arc).OverlapsWith(BoxOf(lotLine), 0.99));
        }
    }
}
