using System;
using System.Collections.Generic;
using System.Linq;
using LORDETEC.Civil3D.Common.Dtos;

namespace LORDETEC.Civil3D.Common.Commands
{
    /// <summary>
    /// Pure geometry for segment chains (setback segments, and the curb segments that share their
    /// shape): splitting a lot's segments into connected runs, and each run's vertices with the
    /// bulge of the arc that leaves each one.
    /// </summary>
    public static class SetbackGeometryCore
    {
        /// <summary>Nodes closer than this in plan are the same point.</summary>
        public const double JoinTolerance = 1e-6;

        /// <summary>
        /// Splits the segments, in their given order, into runs of connected segments: a segment
        /// joins the current run when its start (or, reversed, its end) meets the run's last
        /// point. A reversed segment is returned with its nodes swapped. Null segments and
        /// segments without both nodes are skipped; null input gives no runs.
        /// </summary>
        public static List<List<T>> SplitIntoRuns<T>(IEnumerable<T> segments) where T : SetbackSegmentModel, new()
        {
            var runs = new List<List<T>>();
            List<T> current = null;
            foreach (var segment in segments ?? Enumerable.Empty<T>())
            {
                if (segment?.StartNode?.Position == null || segment.EndNode?.Position == null) continue;
                if (current != null)
                {
                    var last = current[current.Count - 1].EndNode.Position;
                    if (Same(last, segment.StartNode.Position))
                    {
                        current.Add(segment);
                        continue;
                    }
                    if (Same(last, segment.EndNode.Position))
                    {
                        current.Add(Reversed(segment));
                        continue;
                    }
                }
                current = new List<T> { segment };
                runs.Add(current);
            }
            return runs;
        }

        /// <summary>
        /// The run's vertices: the first start node, then every end node; each vertex carries the
        /// bulge of the segment leaving it (0 for straight segments and for the last vertex).
        /// </summary>
        public static List<CurbRunVertex> Vertices<T>(IReadOnlyList<T> run) where T : SetbackSegmentModel
        {
            var vertices = new List<CurbRunVertex>();
            if (run == null || run.Count == 0) return vertices;
            vertices.Add(new CurbRunVertex(run[0].StartNode.Position.X, run[0].StartNode.Position.Y, Bulge(run[0])));
            for (int i = 0; i < run.Count; i++)
            {
                double bulge = i + 1 < run.Count ? Bulge(run[i + 1]) : 0;
                vertices.Add(new CurbRunVertex(run[i].EndNode.Position.X, run[i].EndNode.Position.Y, bulge));
            }
            return vertices;
        }

        /// <summary>
        /// The bulge (tan of a quarter of the included angle) of an arc segment, positive when the
        /// arc turns counter-clockwise from the start node to the end node. The arc sweeps
        /// counter-clockwise from StartAngle to EndAngle (radians); when the start node sits at
        /// EndAngle the segment runs that arc backwards. Straight segments give 0.
        /// </summary>
        public static double Bulge(SetbackSegmentModel segment)
        {
            if (segment?.Center == null || !(segment.Radius > 0) || segment.StartAngle == null || segment.EndAngle == null)
                return 0;
            double sweep = Normalize(segment.EndAngle.Value - segment.StartAngle.Value);
            if (sweep <= 0) return 0;
            double r = segment.Radius.Value;
            var atStart = new Position3D { X = segment.Center.X + r * Math.Cos(segment.StartAngle.Value), Y = segment.Center.Y + r * Math.Sin(segment.StartAngle.Value) };
            var atEnd = new Position3D { X = segment.Center.X + r * Math.Cos(segment.EndAngle.Value), Y = segment.Center.Y + r * Math.Sin(segment.EndAngle.Value) };
            bool forward = PlanDistance(segment.StartNode.Position, atStart) <= PlanDistance(segment.StartNode.Position, atEnd);
            double bulge = Math.Tan(sweep / 4);
            return forward ? bulge : -bulge;
        }

        private static double Normalize(double angle)
        {
            double twoPi = 2 * Math.PI;
            angle %= twoPi;
            return angle < 0 ? angle + twoPi : angle;
        }

        private static T Reversed<T>(T segment) where T : SetbackSegmentModel, new() => new T
        {
            StartNode = segment.EndNode,
            EndNode = segment.StartNode,
            Center = segment.Center,
            StartAngle = segment.StartAngle,
            EndAngle = segment.EndAngle,
            Radius = segment.Radius,
            LayerName = segment.LayerName
        };

        private static bool Same(Position3D a, Position3D b) => PlanDistance(a, b) <= JoinTolerance;

        private static double PlanDistance(Position3D a, Position3D b)
        {
            double dx = a.X - b.X, dy = a.Y - b.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }
    }
}
