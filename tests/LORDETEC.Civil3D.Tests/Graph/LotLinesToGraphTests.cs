using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LORDETEC.Civil3D.Common;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.MVVM.Models;
using LORDETEC.Civil3D.Common.Processors;
using LORDETEC.Civil3D.Common.Wrappers;
using LORDETEC.Civil3D.Tests.Jobs;
using Xunit;

namespace LORDETEC.Civil3D.Tests.Graph
{
    // How the line-work jobs turn a drawing's lot lines into the graph: GeometryObjectsProcessor names each entity's
    // roles from the layers picked for them and hands each curve to CurveProcessor (its chunked run goes through
    // Dispatcher.BeginInvoke, which Mono's WindowsBase does not implement, so the test makes the same calls),
    // and the wrappers it makes are the graph's edges.
    [Collection("Jobs")]
    public class LotLinesToGraphTests
    {
        [Fact]
        public void LotLinesOnThePickedLayerBecomeEdgesThatMeetAtTheirEnds()
        {
            // A lot drawn as a closed polyline (its top side an arc), a line 5 up from one corner and an arc from
            // another, and a line on a layer not picked.
            var lot = new Polyline();
            lot.AddVertexAt(0, new Point2d(0, 0), 0, 0, 0);
            lot.AddVertexAt(1, new Point2d(20, 0), 0, 0, 0);
            lot.AddVertexAt(2, new Point2d(20, 10), 0.5, 0, 0);
            lot.AddVertexAt(3, new Point2d(0, 10), 0, 0, 0);
            lot.Closed = true;
            using (var drawing = new JobDrawing((tr, ms) =>
            {
                JobDrawing.Add(tr, ms, lot, "LOT LINES");
                JobDrawing.Add(tr, ms, new Line(new Point3d(20, 0, 5), new Point3d(30, 0, 5)), "LOT LINES");
                JobDrawing.Add(tr, ms, new Arc(new Point3d(25, 10, 0), 5, Math.PI, 2 * Math.PI), "LOT LINES");
                JobDrawing.Add(tr, ms, new Line(new Point3d(0, 0, 0), new Point3d(-5, -5, 0)), "FENCE");
            }))
            using (var tr = drawing.Database.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(drawing.Database.CurrentSpaceId, OpenMode.ForRead);
                var curves = ms.Cast<ObjectId>().Select(id => (Curve)tr.GetObject(id, OpenMode.ForRead)).ToList();
                var picked = new Dictionary<string, List<LayerModel>> { ["lot_line"] = new List<LayerModel> { new LayerModel("Lot lines", "lot lines") } };

                // As GeometryObjectsProcessor does for each curve; a curve met twice is wrapped once.
                var edges = new Dictionary<string, List<GeometryWrapperBase>>();
                var processor = new CurveProcessor();
                foreach (var curve in curves.Concat(curves))
                    foreach (string role in LayerManager.GetJsonLayerNamesForObject(picked, curve))
                        processor.ProcessCurve(curve, edges, true, role);

                Assert.Equal(new[] { "lot_line" }, edges.Keys);
                var lotLines = edges["lot_line"].Cast<EdgeWrapperBase>().ToList();
                Assert.Equal(new[] { typeof(PolyEdgeWrapperClosedPolyline2d), typeof(LineEdgeWrapper), typeof(ArcEdgeWrapper) }, lotLines.Select(e => e.GetType()));
                Assert.All(lotLines, e => Assert.NotNull(e.Attributes));
                // The closed lot is a ring of its four sides, the arc side included, standing for the polyline.
                var ring = (IPolySubEdgeContainer)lotLines[0];
                Assert.Equal(4, ring.SubEdgeWrappers.Count);
                Assert.Equal(40 + 2 * 12.5 * Math.Asin(0.8), lotLines[0].GetLength(), 9);
                Assert.All(ring.SubEdgeWrappers, s => Assert.True(EdgeWrapperBase.DtoHandleMatchesEdge(lot.Handle.ToString(), s)));
                // Lot lines are taken flat.
                Assert.Equal(0, lotLines[1].EndNode.OriginalPosition.Z);

                var graph = new GraphWrapper();
                graph.BuildGraph(lotLines, () => { }, _ => { }, false);
                int Degree(double x, double y) =>
                    graph.AdjacencyList.Single(n => Math.Abs(n.Key.OriginalPosition.X - x) < 1e-9 && Math.Abs(n.Key.OriginalPosition.Y - y) < 1e-9).Value.Count;
                Assert.Equal(6, graph.AdjacencyList.Count);
                Assert.Equal(2, Degree(0, 0));
                Assert.Equal(2, Degree(0, 10));
                Assert.Equal(3, Degree(20, 0));
                Assert.Equal(3, Degree(20, 10));
                Assert.Equal(1, Degree(30, 0));
                Assert.Equal(1, Degree(30, 10));
            }
        }
    }
}
