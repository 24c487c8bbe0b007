using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LORDETEC.Civil3D.Common;
using LORDETEC.Civil3D.Common.Wrappers;
using Xunit;

namespace LORDETEC.Civil3D.Tests.Graph
{
    // What the graph code relies on from the edge wrappers: end nodes copied from the curve, shared nodes where
    // edges meet, the opposite end of an edge, sub-edges of a poly edge, and the handles issues name edges by.
    public class EdgeGraphTests
    {
        private static List<Curve> AddToModelSpace(Database db, params Curve[] curves)
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                foreach (Curve curve in curves)
                {
                    curve.Layer = "0";
                    space.AppendEntity(curve);
                    tr.AddNewlyCreatedDBObject(curve, true);
                }
                tr.Commit();
            }
            return curves.ToList();
        }

        [Fact]
        public void GraphSharesTheNodeWhereTwoEdgesMeetAndLeavesOtherEndsNaked()
        {
            var db = new Database(true, true);
            var curves = AddToModelSpace(db,
                new Line(new Point3d(0, 0, 5), new Point3d(10, 0, 5)),
                new Line(new Point3d(10, 0, 5), new Point3d(10, 10, 5)),
                new Line(new Point3d(30, 30, 0), new Point3d(40, 30, 0)));

            // Flattened edges put their copied end points on Z = 0.
            var a = new LineEdgeWrapper(curves[0], true, "lot_line");
            var b = new LineEdgeWrapper(curves[1], true, "lot_line");
            var loose = new LineEdgeWrapper(curves[2], false, "lot_line");
            Assert.Equal(0.0, a.StartNode.OriginalPosition.Z);
            Assert.Equal(10.0, a.Length, 9);

            var graph = new GraphWrapper();
            graph.AddEdge(a);
            graph.AddEdge(b);
            graph.AddEdge(loose);

            // The end of a and the start of b are one node with both edges on it.
            NodeWrapper joint = a.EndNode;
            Assert.Same(joint, b.StartNode);
            Assert.Equal(5, graph.AdjacencyList.Count);
            Assert.Equal(2, joint.AdjacentEdges.Count);
            Assert.False(joint.IsNaked);
            Assert.True(a.StartNode.IsNaked);
            Assert.True(loose.EndNode.IsNaked);

            // The opposite end is found only from one of the edge's own ends.
            Assert.Same(a.StartNode, a.GetOppositeNode(joint));
            Assert.Same(b.EndNode, b.GetOppositeNode(joint));
            Assert.True(a.HasHasOppositeNode(joint));
            Assert.Null(a.GetOppositeNode(loose.StartNode));
            Assert.False(a.HasHasOppositeNode(loose.StartNode));

            // Half-edges start at the edge's two ends and are each other's twin.
            Assert.Same(a.HalfEdge2, HalfEdgeWrapper.GetHalfEdgeAtNode(a, joint));
            Assert.Same(a.HalfEdge1, a.HalfEdge2.Twin);
            Assert.Equal(new[] { a.StartNode, a.EndNode }, a.Nodes);
        }

        [Fact]
        public void PolyEdgeTakesTheParentIdentityAndChainsItsSubEdgesInTheGraph()
        {
            var db = new Database(true, true);
            var curves = AddToModelSpace(db,
                new Line(new Point3d(0, 0, 0), new Point3d(10, 0, 0)),
                new Line(new Point3d(0, 0, 0), new Point3d(5, 0, 0)),
                new Line(new Point3d(5, 0, 0), new Point3d(10, 0, 0)));

            var parent = new PolyEdgeWrapper(curves[0], false, "lot_line");
            parent.Attributes = new EdgeAttributes(parent);
            var first = new LineEdgeWrapper(curves[1], false, "lot_line");
            var second = new LineEdgeWrapper(curves[2], false, "lot_line");
            parent.AddSubSegments(new List<EdgeWrapperBase> { first, second });

            // Sub-edges stand for the parent's object and share its attributes.
            Assert.Same(parent, second.Parent);
            Assert.Equal(parent.ObjectId, second.ObjectId);
            Assert.Same(parent.Attributes, first.Attributes);
            Assert.True(EdgeWrapperBase.DtoHandleMatchesEdge(curves[0].ObjectId.Handle.ToString(), second));

            // The joint of the two sub-edges appears once among the parent's nodes.
            Assert.Equal(3, parent.Nodes.Count);

            var graph = new GraphWrapper();
            graph.AddEdge(parent);
            Assert.Same(first.EndNode, second.StartNode);
            Assert.Equal(2, first.EndNode.AdjacentEdges.Count);
            Assert.True(first.StartNode.IsNaked);
            Assert.True(second.EndNode.IsNaked);
        }

        [Fact]
        public void BlockInsertEdgeIsNamedByInsertAndDefinitionHandles()
        {
            var db = new Database(true, true);
            var curves = AddToModelSpace(db,
                new Line(new Point3d(0, 0, 0), new Point3d(10, 0, 0)),
                new Line(new Point3d(0, 1, 0), new Point3d(10, 1, 0)));
            var edge = new LineEdgeWrapper(curves[0], false, "lot_line")
            {
                IsGeometryFromBlockInsert = true,
                BlockTopInsertObjectId = curves[1].ObjectId,
            };

            string composite = $"{curves[1].ObjectId.Handle.Value}_{curves[0].ObjectId.Handle.Value}";
            Assert.Equal(composite, edge.HandleId);
            // Issues may name the edge by its composite token or by its curve's plain handle.
            Assert.True(EdgeWrapperBase.DtoHandleMatchesEdge(composite, edge));
            Assert.True(EdgeWrapperBase.DtoHandleMatchesEdge(curves[0].ObjectId.Handle.ToString().ToLowerInvariant(), edge));
            Assert.False(EdgeWrapperBase.DtoHandleMatchesEdge(curves[1].ObjectId.Handle.ToString(), edge));
            Assert.False(EdgeWrapperBase.DtoHandleMatchesEdge(null, edge));
        }
    }
}
