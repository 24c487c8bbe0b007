using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LORDETEC.Civil3D.Common;
using LORDETEC.Civil3D.Common.Core.PreFileCheck;
using LORDETEC.Civil3D.Common.Core.PreFileCheck.Rules;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Wrappers;
using Xunit;

namespace LORDETEC.Civil3D.Tests.Jobs
{
    [Collection("Jobs")]
    public class PreFileCheckJobTests
    {
        [Fact]
        public void PreFileCheckFlagsTheLotLineThatEndsInTheOpen()
        {
            // A closed lot of four lot lines, and a fifth that leaves one corner and ends nowhere.
            using (var drawing = new JobDrawing((tr, ms) =>
            {
                var table = (LayerTable)tr.GetObject(ms.Database.LayerTableId, OpenMode.ForWrite);
                var layer = new LayerTableRecord { Name = "C-LL" };
                table.Add(layer);
                tr.AddNewlyCreatedDBObject(layer, true);
                var corners = new[] { new Point3d(0, 0, 0), new Point3d(60, 0, 0), new Point3d(60, 120, 0), new Point3d(0, 120, 0) };
                for (int i = 0; i < 4; i++)
                    JobDrawing.Add(tr, ms, new Line(corners[i], corners[(i + 1) % 4]), "C-LL");
                JobDrawing.Add(tr, ms, new Line(new Point3d(60, 120, 0), new Point3d(90, 150, 0)), "C-LL");
            }))
            {
                // PreFileCheckWork can't be loaded under Mono (its base holds a WPF view), and the element
                // collection behind it pumps a WPF dispatcher that Mono lacks; the test wraps the lot lines itself and
                // runs what ProcessBlockLotElements runs on them: split, graph, open ends, the naked-node rule.
                List<PreFileCheckDefect> defects;
                // As the wizard's payload does: the lot-line role is read from layer C-LL.
                LayerManager.RegisterLayerJsonNames(new Dictionary<string, List<string>> { ["lot_line"] = new List<string> { "C-LL" } });
                using (var tr = drawing.Database.TransactionManager.StartTransaction())
                {
                    var wrappers = drawing.Entities<Line>()
                        .Select(line => (GeometryWrapperBase)new LineEdgeWrapper((Curve)tr.GetObject(line.ObjectId, OpenMode.ForRead), false, "lot_line"))
                        .ToList();
                    var elements = new BlockLotElements(
                        new Dictionary<string, List<GeometryWrapperBase>> { ["lot_line"] = wrappers },
                        new List<Dictionary<string, List<string>>> { new Dictionary<string, List<string>> { ["lot_line"] = new List<string> { "C-LL" } } });

                    var subEdges = PreFileCheckSplitPipeline.BuildSubEdges(elements);
                    var graph = new GraphWrapper();
                    var graphEdges = (subEdges.Count > 0 ? subEdges : PreFileCheckCollectedEdges.All(elements)).OfType<EdgeWrapperBase>().ToList();
                    graph.BuildGraph(graphEdges, () => { }, _ => { }, false);
                    var context = new PreFileCheckContext { Graph = graph, SubEdges = subEdges, Elements = elements, Tolerance = DocumentManager.GlobalEqualPointTolerance };
                    context.OpenEndNodes = PreFileCheckOpenEnds.Detect(graph, elements, tr, context.Tolerance);
                    defects = new NakedNodeRule().Detect(context).ToList();
                    tr.Commit();
                }

                var naked = Assert.Single(defects);
                Assert.Equal(90, naked.X, 6);
                Assert.Equal(150, naked.Y, 6);
                Assert.True(PreFileCheckResult.ComputePassed(new List<PreFileCheckDefect>()));
                Assert.False(PreFileCheckResult.ComputePassed(defects));
            }
        }
    }
}
