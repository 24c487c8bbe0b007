using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using ObjectId = Autodesk.AutoCAD.DatabaseServices.ObjectId;
using AcadException = Autodesk.AutoCAD.Runtime.Exception;
using FeatureLine = Autodesk.Civil.DatabaseServices.FeatureLine;
using FeatureLinePointType = Autodesk.Civil.FeatureLinePointType;

using static LORDETEC.Civil3D.Common.FeatureLineBulgeMath;
using static LORDETEC.Civil3D.Common.Wrappers.FeatureLineUtils;

namespace LORDETEC.Civil3D.Common.Wrappers
{
    public class FeatureLineWrapper : EdgeWrapperBase
    {
        /// <summary>
        /// At or above this segment count the resolution is logged even without a budget hit,
        /// so the caller can see which edge incurred it.
        /// </summary>
        private const int BulgeDiagnosticSegmentThreshold = 200;

        private readonly FeatureLine _featureLine;
        public List<EdgeWrapperBase> SubEdgeWrappers
        {
            get => _subEdgeWrappers;
            set => _subEdgeWrappers = value;
        }
        private List<EdgeWrapperBase> _subEdgeWrappers = [];
        public override List<NodeWrapper> Nodes => _uniqueNodes;
        private List<NodeWrapper> _uniqueNodes = [];
        public FeatureLine FeatureLine => _featureLine;

        /// <summary>
        /// Builds a feature-line wrapper from its curve points.
        /// </summary>
        /// <param name="bulgeBudgetMs">
        /// Upper bound, in milliseconds, on the time a single call may spend resolving
        /// per-segment bulges; <c>0</c> means unbounded. Once the budget is spent the
        /// tail of the ring is chorded: no arcs are fabricated.
        /// </param>
        public FeatureLineWrapper(FeatureLine featureLine, string jsonLayerName, long bulgeBudgetMs = 0)
            : base(CreateTempNode(featureLine, 0),
                  CreateTempNode(featureLine, -1),
                  featureLine.ObjectId,
                  featureLine.Layer,
                  jsonLayerName,
                  "FeatureLine")
        {
            _featureLine = featureLine;

            // AllPoints includes every point along curves, so node and sub-edge indices follow
            // this collection rather than the stored vertices.
            var points = featureLine.GetPoints(FeatureLinePointType.AllPoints);
            // With fewer than two points there is no segment. The wrapper keeps its temporary end
            // nodes and gets no half-edges.
            if (points is null || points.Count < 2)
            {
                _uniqueNodes = new List<NodeWrapper>();
                _subEdgeWrappers = new List<EdgeWrapperBase>();
                return;
            }

            // The list is still empty here, so both ends become null until they are re-read after
            // the loop.
            StartNode = _uniqueNodes.FirstOrDefault();
            EndNode = _uniqueNodes.LastOrDefault();

            // One node per point.
            for (int i = 0; i < points.Count; i++)
            {
                var point = points[i];
                var p3d = new Point3dWrapper(point.X, point.Y, point.Z);
                double elevation = point.Z;
                var node = new NodeWrapper(p3d) { Elevation = elevation };
                _uniqueNodes.Add(node);
            }

            // Keys are indices into points. A missing key means the segment is drawn as a straight
            // line.
            var bulges = ResolveSegmentBulges(featureLine, points, bulgeBudgetMs);

            for (int i = 0; i < points.Count - 1; i++)
            {
                var startNode = _uniqueNodes[i];
                var endNode = _uniqueNodes[i + 1];

                // The AutoCAD bulge for this segment, zero when it is straight or when
                // the bulge could not be resolved.
                if (!bulges.TryGetValue(i, out double bulge)) bulge = 0.0;

                EdgeWrapperBase subEdge;
                // Bulges this close to zero are treated as straight, which also keeps the sagitta
                // divide below away from zero.
                if (Math.Abs(bulge) < FeatureLineBulgeMath.BulgeEpsilon)
                {
                    var line = new Line(
                        startNode.OriginalPosition.GetAutocadPoint3d(),
                        endNode.OriginalPosition.GetAutocadPoint3d());
                    subEdge = new LineEdgeWrapper(line, flatten: false, jsonLayerName);
                }
                else
                {
                    // Arc recovery from bulge:
                    //   bulge = tan(includedAngle / 4), positive counter-clockwise.
                    var p0 = startNode.OriginalPosition.GetAutocadPoint3d();
                    var p1 = endNode.OriginalPosition.GetAutocadPoint3d();

                    Vector3d chordVector = p1 - p0;
                    double chordLength = chordVector.Length;
                    // Sagitta s = |bulge| * c / 2. For example, chord 10 with bulge 1 (a half
                    // circle) gives s = 5.
                    double sagittaMagnitude = Math.Abs(bulge) * chordLength / 2.0;
                    // r = c²/(8s) + s/2. For chord 10 and s = 5 this is 2.5 + 2.5 = 5, the
                    // half-circle radius.
                    double arcRadius =
                        (chordLength * chordLength / (8.0 * sagittaMagnitude))
                        + sagittaMagnitude / 2.0;

                    var midpoint = new Point3d(
                        (p0.X + p1.X) / 2.0,
                        (p0.Y + p1.Y) / 2.0,
                        (p0.Z + p1.Z) / 2.0);
                    // This is the chord turned 90° left in plan. Z is dropped, so the arc lies in
                    // a horizontal plane through the chord midpoint's elevation.
                    Vector3d chordNormal =
                        new Vector3d(-chordVector.Y, chordVector.X, 0.0).GetNormal();
                    Vector3d centerOffset =
                        (arcRadius - sagittaMagnitude) * chordNormal;
                    // A positive bulge puts the centre on the left of the chord, matching the
                    // counter-clockwise sweep.
                    Point3d arcCenter =
                        midpoint + (bulge > 0.0 ? centerOffset : -centerOffset);

                    Vector3d startRadial = p0 - arcCenter;
                    Vector3d endRadial = p1 - arcCenter;
                    double startAngle = Math.Atan2(startRadial.Y, startRadial.X);
                    double endAngle = Math.Atan2(endRadial.Y, endRadial.X);

                    // Arc runs counter-clockwise from startAngle to endAngle. A negative bulge sweeps
                    // clockwise from p0 to p1, so its angles are swapped to keep the span's own arc.
                    if (bulge < 0.0) (startAngle, endAngle) = (endAngle, startAngle);
                    var arc = new Arc(arcCenter, arcRadius, startAngle, endAngle);
                    subEdge = new ArcEdgeWrapper(arc, flatten: false, jsonLayerName);
                }

                // The arc's own endpoints can differ slightly from the nodes. The graph uses these
                // shared nodes, so neighbouring sub-edges stay joined.
                subEdge.StartNode = startNode;
                subEdge.EndNode = endNode;
                subEdge.ObjectId = featureLine.ObjectId;
                subEdge.Parent = this;
                _subEdgeWrappers.Add(subEdge);
            }

            // Re-read now that the nodes exist.
            StartNode = _uniqueNodes.FirstOrDefault();
            EndNode = _uniqueNodes.LastOrDefault();

            // The half-edges span the whole feature line from first to last point, not each
            // sub-edge.
            HalfEdge1 = new HalfEdgeWrapper(StartNode, this);
            HalfEdge2 = new HalfEdgeWrapper(EndNode, this);
            HalfEdge1.Twin = HalfEdge2;
            HalfEdge2.Twin = HalfEdge1;

            LogPropertyLineShape(featureLine, jsonLayerName, points, _subEdgeWrappers.Count);
        }

        /// <summary>
        /// The AutoCAD bulge for each curved segment, keyed by the segment's start index
        /// in the full point collection. Straight segments and segments whose bulge
        /// could not be resolved are absent. The resolution is logged when the budget
        /// ran out, when it was slow, or when the ring is large.
        /// </summary>
        private static Dictionary<int, double> ResolveSegmentBulges(
            FeatureLine featureLine, Point3dCollection allPoints, long budgetMs)
        {
            var bulges = new Dictionary<int, double>();
            if (featureLine is null || allPoints is null || allPoints.Count < 2)
                return bulges;

            // The stored vertices, which is the space the bulge belongs to:
            // `GetBulge(n)` is the segment leaving vertex n.
            Point3dCollection vertices;
            try
            {
                // PI points are the stored vertices. GetBulge indexes these, not AllPoints, and
                // PiIndexInAll maps between the two spaces.
                vertices = featureLine.GetPoints(FeatureLinePointType.PIPoint);
            }
            catch (AcadException)
            {
                // If the vertices cannot be read, every segment falls back to a chord.
                return bulges;
            }
            if (vertices is null || vertices.Count < 2) return bulges;

            int segmentCount = vertices.Count - 1;
            int asked = 0;
            int arced = 0;
            int derived = 0;
            bool budgetHit = false;
            var stopwatch = Stopwatch.StartNew();

            var spans = ResolveSpanBulges(featureLine, vertices, segmentCount);
            // Without the vertex-to-point mapping no bulge can be placed, so every segment stays
            // straight.
            if (spans.PiIndexInAll is null || spans.AllPlan is null)
                return bulges;

            for (int seg = 0; seg < segmentCount; seg++)
            {
                // Guards against a mapping shorter than the vertex count; the remaining segments
                // stay chords.
                if (seg + 1 >= spans.PiIndexInAll.Length) break;

                int aStart = spans.PiIndexInAll[seg];
                int bEnd = spans.PiIndexInAll[seg + 1];

                // Spans that need no native call have their bulges computed from a fitted centre.
                // Spans that were not fitted stay chords.
                if (!spans.NeedsNative[seg])
                {
                    // Derived
                    if (!spans.Fitted[seg])
                        continue;

                    double[] sliced = SliceBulges(
                        spans.AllPlan,
                        aStart,
                        bEnd,
                        spans.CenterX[seg],
                        spans.CenterY[seg],
                        spans.CounterClockwise[seg]);

                    for (int k = 0; k < sliced.Length; k++)
                    {
                        if (Math.Abs(sliced[k]) <= FeatureLineBulgeMath.BulgeEpsilon) continue;
                        // Sliced bulges are indexed from the span start, so sliced[k] belongs to
                        // the segment leaving point aStart + k.
                        bulges[aStart + k] = sliced[k];
                        derived++;
                        arced++;
                    }
                    continue;
                }

                // Native fallback: only for a span that is a single segment.
                if (bEnd != aStart + 1)
                    continue;

                // The budget is checked only before native calls. Derived spans after this point
                // are dropped too, because the loop breaks.
                if (budgetMs > 0 && stopwatch.ElapsedMilliseconds >= budgetMs)
                {
                    budgetHit = true;
                    break;
                }

                double bulge;
                try
                {
                    bulge = featureLine.GetBulge(seg);
                    asked++;
                }
                catch (AcadException)
                {
                    // A failed bulge read leaves that one segment straight and moves on to the
                    // next.
                    continue;
                }
                catch (ArgumentOutOfRangeException)
                {
                    continue;
                }

                if (Math.Abs(bulge) <= FeatureLineBulgeMath.BulgeEpsilon) continue;

                bulges[aStart] = bulge;
                arced++;
            }

            stopwatch.Stop();

            // Logs when the budget ran out, when resolution took at least 1 s, or when the ring
            // has at least 200 segments.
            if (budgetHit || stopwatch.ElapsedMilliseconds >= 1000
                || segmentCount >= BulgeDiagnosticSegmentThreshold)
            {
                GradingFeatureLinesLogger.Debug(
                    $"\nFeatureLineWrapper {featureLine.ObjectId.Handle}: "
                    + $"bulges in {stopwatch.ElapsedMilliseconds}ms "
                    + $"({spans.Describe(segmentCount)} sliced={derived} "
                    + $"asked={asked} curved={arced} "
                    + $"budgetMs={budgetMs} chordedRemainder={budgetHit})\n");
            }
            return bulges;
        }

        private static bool PlanClose(Point3d a, Point3d b)
        {
            // This is a per-axis box test of 0.1 mm, with no Euclidean distance and no Z.
            return Math.Abs(a.X - b.X) <= 1e-4 && Math.Abs(a.Y - b.Y) <= 1e-4;
        }

        /// <summary>
        /// Logs how a <c>property_line</c> feature line's points were turned into sub-edges
        /// and whether its ring is closed in plan.
        /// </summary>
        private static void LogPropertyLineShape(FeatureLine featureLine, string jsonLayerName,
            Point3dCollection points, int subEdgeCount)
        {
            if (!string.Equals(jsonLayerName, LayerManager.PROPERTY_LINE_JSON_NAME,
                StringComparison.OrdinalIgnoreCase))
                return;

            // A ring counts as closed in plan when its last point lies within 0.1 mm of its first
            // and there are at least three points.
            bool planClosedRing = points.Count >= 3
                && PlanClose(points[0], points[points.Count - 1]);
            GradingFeatureLinesLogger.Debug(
                $"\nFeatureLineWrapper {featureLine.ObjectId.Handle}: property_line shape "
                + $"allPoints={points.Count} subEdges={subEdgeCount} planClosedRing={planClosedRing}\n");
        }

        /// <summary>
        /// A temporary node representing the start or end point of the feature line.
        /// Used to initialize base class before the actual nodes are created.
        /// </summary>
        private static NodeWrapper CreateTempNode(FeatureLine featureLine, int index)
        {
            var points = featureLine.GetPoints(FeatureLinePointType.AllPoints);
            if (points is not null && points.Count > 0)
            {
                // Index -1 selects the last point; any other index selects the first.
                var p = index == -1
                    ? points[points.Count - 1]
                    : points[0];
                return new NodeWrapper(new Point3dWrapper(p.X, p.Y, p.Z));
            }

            // With no points, the placeholder node sits at the origin.
            return new NodeWrapper(new Point3dWrapper(0, 0, 0));
        }

        /// <summary>
        /// Performs cleanup operations for the FeatureLineWrapper object.
        /// </summary>
        /// <remarks>
        /// After calling this method, the object should not be used again.
        /// </remarks>
        public void Dispose()
        {
            // The FeatureLine belongs to the drawing: disposing the wrapper leaves it alone.
            base.Dispose();
        }

        public bool IsValid
        {
            get
            {
                if (_featureLine == null || _featureLine.IsErased)
                {
                    return false;
                }

                var id = _featureLine.ObjectId;
                return id.IsValid;
            }
        }

        /// <summary>
        /// Gets the type name of this object.
        /// </summary>
        /// <returns>A string representing the type name of the object.</returns>
        public string GetTypeName()
        {
            return "FeatureLine";
        }
    }
}
