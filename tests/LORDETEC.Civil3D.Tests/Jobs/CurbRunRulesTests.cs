using System;
using System.Collections.Generic;
using LORDETEC.Civil3D.Common.Commands;
using LORDETEC.Civil3D.Common.Dtos;
using Xunit;

namespace LORDETEC.Civil3D.Tests.Jobs
{
    // The rules the LotZone export's curb and setback feature lines rest on (CurbManager, SetbackManager, and the
    // export's run counts): a lot's road boundary segments make one feature line per connected run, a segment
    // given backwards still joins its run, and an arc keeps its turn as the bulge of the vertex it leaves.
    public class CurbRunRulesTests
    {
        private static CurbSegmentModel Segment(double x1, double y1, double z1, double x2, double y2, double z2) => new CurbSegmentModel
        {
            StartNode = new SetbackNode { Position = new Position3D { X = x1, Y = y1, Z = z1 } },
            EndNode = new SetbackNode { Position = new Position3D { X = x2, Y = y2, Z = z2 } },
            LayerName = "curb"
        };

        [Fact]
        public void ConnectedSegmentsMakeOneRunAndAGapStartsAnother()
        {
            var segments = new List<CurbSegmentModel>
            {
                Segment(0, 0, 1, 10, 0, 2),
                Segment(20, 0, 3, 10, 0, 2),   // given backwards: its end meets the run
                Segment(50, 50, 0, 60, 50, 0), // not connected
                null
            };

            var runs = CurbGeometryCore.SplitIntoRuns(segments);

            Assert.Equal(2, runs.Count);
            Assert.Equal(2, runs[0].Count);
            Assert.Equal(10, runs[0][1].StartNode.Position.X);
            Assert.Equal(20, runs[0][1].EndNode.Position.X);
            Assert.Single(runs[1]);
            Assert.Empty(CurbGeometryCore.SplitIntoRuns(null));
        }

        [Fact]
        public void RunPlanKeepsArcTurnsAndNodeElevations()
        {
            // A quarter circle of radius 10 about the origin from (10,0) to (0,10), counter-clockwise, then a line.
            var arc = Segment(10, 0, double.NaN, 0, 10, 5);
            arc.Center = new Position3D();
            arc.Radius = 10;
            arc.StartAngle = 0;
            arc.EndAngle = Math.PI / 2;
            var line = Segment(0, 10, 5, -10, 10, 6);

            var plan = CurbGeometryCore.BuildRunPlan(new List<CurbSegmentModel> { arc, line });

            Assert.Equal(3, plan.Vertices.Count);
            Assert.Equal(Math.Tan(Math.PI / 8), plan.Vertices[0].Bulge, 9);
            Assert.Equal(0, plan.Vertices[1].Bulge);
            Assert.Equal(new double?[] { null, 5, 6 }, plan.PiElevations);
            Assert.Equal(5, plan.SeedElevation);

            // The same arc walked from (0,10) to (10,0) turns clockwise.
            var backwards = Segment(0, 10, 0, 10, 0, 0);
            backwards.Center = new Position3D();
            backwards.Radius = 10;
            backwards.StartAngle = 0;
            backwards.EndAngle = Math.PI / 2;
            Assert.Equal(-Math.Tan(Math.PI / 8), SetbackGeometryCore.Bulge(backwards), 9);
            Assert.StartsWith(CurbGeometryCore.BuildFeatureLineNamePrefix(Guid.Empty), CurbGeometryCore.BuildFeatureLineName(Guid.Empty, 3));
        }
    }
}
