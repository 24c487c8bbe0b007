using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;
using Autodesk.Civil.Settings;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Wrappers;

namespace LORDETEC.Civil3D.Common.Services
{
    /// <summary>
    /// Measures whether the production stages alter the limit-of-grade elevations.
    ///
    /// Limit of grade is an input and must not be written to. Snapshot the elevations
    /// after the boundary geometry is imported, snapshot again at every later checkpoint,
    /// and report the delta. A non-zero delta is a write to protected data.
    /// </summary>
    public static class BoundaryElevationAudit
    {
        /// <summary>What the audit saw at one checkpoint.</summary>
        public sealed class Snapshot
        {
            public string Phase { get; set; }
            public int EdgeCount { get; set; }
            public int VertexCount { get; set; }

            /// <summary>Vertex key -> elevation.</summary>
            public Dictionary<string, double> ZByKey { get; set; }
        }

        /// <summary>
        /// Kept for reference. Add rounds XY to four decimals directly.
        /// </summary>
        private const double PlanMatchDecimals = 4d;

        /// <summary>
        /// Guards only the three static fields below. Captures and comparisons run outside the
        /// lock, on local copies.
        /// </summary>
        private static readonly object Gate = new object();
        private static Snapshot _baseline;
        private static Snapshot _previous;
        /// <summary>
        /// Empty until BeginRun succeeds. While it is empty, Checkpoint(string) returns null and
        /// records nothing.
        /// </summary>
        private static List<ObjectId> _trackedEdgeIds = new List<ObjectId>();

        /// <summary>
        /// Capture the boundary AND remember which feature lines make it up, so later stages
        /// can be measured automatically (see <see cref="Checkpoint(string)"/>).
        /// </summary>
        public static Snapshot BeginRun(BlockLotElements blockLotElements, string phase)
        {
            // The ids are taken once at the start of the run. Later checkpoints re-read these same
            // feature lines even if the wrapper collections change.
            var ids = TrackedIds(blockLotElements);
            var snapshot = CaptureFromIds(ids, phase);

            lock (Gate)
            {
                // Baseline and previous start as the same object. RecordCheckpoint uses that to
                // skip a duplicate baseline comparison on the first checkpoint.
                _baseline = snapshot;
                _previous = snapshot;
                // Replaced even when the capture returned null. A null baseline makes later
                // comparisons against it no-ops.
                _trackedEdgeIds = ids;
            }

            return snapshot;
        }

        /// <summary>
        /// Capture <paramref name="blockLotElements"/> and compare it against the previous
        /// checkpoint. Call once after import and once after each stage that receives the
        /// boundary as an input.
        /// </summary>
        public static Snapshot Checkpoint(BlockLotElements blockLotElements, string phase)
        {
            var snapshot = Capture(blockLotElements, phase);
            // This overload re-resolves the edges from the elements passed in. Unlike
            // Checkpoint(string), it does not use the ids registered by BeginRun.
            RecordCheckpoint(snapshot);
            return snapshot;
        }

        /// <summary>
        /// Capture the boundary that <see cref="BeginRun"/> registered and compare it against
        /// the previous checkpoint. Call this anywhere instead of <see cref="Checkpoint(BlockLotElements, string)"/>
        /// and the audit tracks the production boundary through every stage without the
        /// caller holding the elements. A no-op until a run has been started.
        /// </summary>
        public static Snapshot Checkpoint(string phase)
        {
            List<ObjectId> ids;
            lock (Gate)
            {
                // Copied under the lock, so capturing, which opens a transaction, never runs while
                // holding Gate.
                ids = _trackedEdgeIds.ToList();
            }

            if (ids.Count == 0)
            {
                // Returns null both before any run and when BeginRun found no valid limit-of-grade
                // edges.
                return null;
            }

            var snapshot = CaptureFromIds(ids, phase);
            RecordCheckpoint(snapshot);
            return snapshot;
        }

        /// <summary>
        /// Elevation tolerance for change detection.
        /// </summary>
        public const double DefaultElevationTolerance = 0.000001;

        public static Snapshot Capture(BlockLotElements blockLotElements, string phase)
        {
            return CaptureFromIds(TrackedIds(blockLotElements), phase);
        }

        /// <summary>
        /// Which feature lines make up the production limit-of-grade boundary. Their ObjectIds
        /// are used as the stable handle on it.
        /// </summary>
        private static List<ObjectId> TrackedIds(BlockLotElements blockLotElements)
        {
            if (blockLotElements == null)
            {
                return new List<ObjectId>();
            }

            var edges = blockLotElements.LimitOfGrades?.Item1;

            // Erased or invalid ids are filtered out here and filtered again at capture time,
            // because an id can be erased between stages.
            return edges?
                .OfType<EdgeWrapperBase>()
                .Where(e => e != null && e.ObjectId.IsValid && !e.ObjectId.IsErased)
                .Select(e => e.FeatureLineObjectId is ObjectId fl && fl.IsValid && !fl.IsErased
                    ? fl
                    : e.ObjectId)
                .ToList()
                ?? new List<ObjectId>();
        }

        private static void RecordCheckpoint(Snapshot snapshot)
        {
            if (snapshot == null)
            {
                return;
            }

            Snapshot baseline;
            Snapshot previous;

            lock (Gate)
            {
                baseline = _baseline;
                previous = _previous;
                // Advanced before comparing, so the next checkpoint diffs against this one even if
                // a comparison throws.
                _previous = snapshot;
            }

            // Always diff against the immediately preceding checkpoint, so the log names the
            // stage that actually changed something.
            Compare(previous, snapshot);

            // And against the pristine baseline, so a regression that crept in across several
            // innocuous-looking stages is still reported at the stage that diverged.
            if (!ReferenceEquals(previous, baseline))
            {
                Compare(baseline, snapshot);
            }
        }

        /// <summary>
        /// Keys pair vertices by handle and rounded XY. A vertex whose XY moved by more than the
        /// rounding shows up as one removed and one added, not as a change.
        /// </summary>
        public static void Compare(Snapshot before, Snapshot after, double tolerance = DefaultElevationTolerance)
        {
            if (before == null || after == null)
            {
                return;
            }

            var changed = new List<string>();
            var missing = 0;
            var added = 0;
            var maxDelta = 0.0;

            foreach (var kvp in before.ZByKey)
            {
                if (!after.ZByKey.TryGetValue(kvp.Key, out var z))
                {
                    missing++;
                    continue;
                }

                var delta = Math.Abs(z - kvp.Value);
                // Differences at or below tolerance count as unchanged. With the default 0.000001,
                // a change of 0.0000005 is ignored.
                if (delta <= tolerance)
                {
                    continue;
                }

                // maxDelta covers every changed vertex, including those past the 50 kept for the
                // log.
                if (delta > maxDelta) maxDelta = delta;
                // Only the first 50 changes are kept for the log, so ChangedVertices reports at
                // most 50. The unchanged test still sees any change, because 50 is never zero.
                if (changed.Count < 50)
                {
                    changed.Add(string.Format(
                        CultureInfo.InvariantCulture,
                        "{0} before={1:R} after={2:R} delta={3:R}",
                        kvp.Key, kvp.Value, z, delta));
                }
            }

            foreach (var key in after.ZByKey.Keys)
            {
                if (!before.ZByKey.ContainsKey(key)) added++;
            }

            // The boundary counts as unchanged only if no vertex changed in Z, none disappeared
            // and none appeared.
            var unchanged = changed.Count == 0 && added == 0 && missing == 0;

            var properties = new Dictionary<string, object>
            {
                { "From", before.Phase },
                { "To", after.Phase },
                { "VerticesBefore", before.VertexCount },
                { "VerticesAfter", after.VertexCount },
                { "ChangedVertices", changed.Count },
                { "AddedVertices", added },
                { "RemovedVertices", missing },
                { "MaxDelta", maxDelta },
                { "Tolerance", tolerance },
                { "BoundaryUnchanged", unchanged }
            };

            if (unchanged)
            {
                GradingFeatureLinesLogger.Instance.LogOperation(
                    "BoundaryElevationAudit.Unchanged",
                    $"Limit-of-grade elevations identical from '{before.Phase}' to '{after.Phase}'",
                    properties);
                return;
            }

            for (var i = 0; i < changed.Count; i++)
            {
                // Each kept change becomes its own numbered property, Change0 up to Change49.
                properties["Change" + i.ToString(CultureInfo.InvariantCulture)] = changed[i];
            }

            GradingFeatureLinesLogger.Instance.LogOperation(
                "BoundaryElevationAudit.ALTERED",
                $"Limit-of-grade elevations CHANGED between '{before.Phase}' and '{after.Phase}' - " +
                "the boundary is an input and must not be written to",
                properties);
        }

        /// <summary>
        /// Rank the boundary feature lines against the create-site default style list.
        ///
        /// A boundary may exist as several feature line copies with different styles; the
        /// log shows which style each boundary feature line carries and its rank on the list.
        /// </summary>
        public static void LogStyleRanks(BlockLotElements blockLotElements)
        {
            var document = DocumentManager.ActiveDocument;
            if (document == null || blockLotElements == null)
            {
                return;
            }

            try
            {
                var civilDocument = CivilApplication.ActiveDocument;
                var defaultList = civilDocument.Settings
                    .GetSettings<SettingsCmdCreateSite>()
                    .FeatureLine.FeatureLineStyle.Value;

                var rankById = new Dictionary<ObjectId, int>();
                var defaultOrder = new List<string>();
                var properties = new Dictionary<string, object>();

                using (var tr = TransactionContext.StartTransaction(document, "LogStyleRanks"))
                {
                    // Objects are opened through the top transaction, which is the one just
                    // started by TransactionContext.
                    var transaction = document.Database.TransactionManager.TopTransaction;

                    if (defaultList != null)
                    {
                        var rank = 0;
                        // A rank counts only valid, unerased styles, starting at 1. Skipped
                        // entries do not consume a rank, so ranks stay consecutive.
                        foreach (ObjectId styleId in defaultList)
                        {
                            if (!styleId.IsValid || styleId.IsErased)
                            {
                                continue;
                            }

                            rank++;
                            rankById[styleId] = rank;
                            var name = (transaction.GetObject(styleId, OpenMode.ForRead)
                                as StyleBase)?.Name ?? styleId.Handle.ToString();
                            defaultOrder.Add(rank.ToString(CultureInfo.InvariantCulture) + ":" + name);
                        }
                    }

                    properties["CreateSiteDefault"] = string.Join(" > ", defaultOrder);

                    var styles = civilDocument.Styles.FeatureLineStyles;
                    var lotLineStyle = LayerManager.GRADED_FEATURELINES_STYLE_NAME;
                    if (styles.Contains(lotLineStyle))
                    {
                        properties["LotLineStyle"] =
                            lotLineStyle + ":" + Describe(rankById, styles[lotLineStyle]);
                    }

                    foreach (var profile in BoundaryLayer3DProfiles.All)
                    {
                        var edges = profile.GetEdges.Invoke(blockLotElements)?
                            .OfType<EdgeWrapperBase>()
                            .Where(e => e != null && e.ObjectId.IsValid && !e.ObjectId.IsErased)
                            .ToList();

                        if (edges == null || edges.Count == 0)
                        {
                            continue;
                        }

                        var parts = new List<string>();
                        foreach (var edge in edges)
                        {
                            // The production feature line is FeatureLineObjectId when the edge
                            // came from one, else the edge itself.
                            var fl = edge.FeatureLineObjectId is ObjectId id && id.IsValid && !id.IsErased
                                ? id
                                : edge.ObjectId;

                            var featureLine = transaction.GetObject(fl, OpenMode.ForRead)
                                as FeatureLine;

                            if (featureLine == null)
                            {
                                // This logs the edge handle rather than fl, so the entry names the
                                // wrapper that failed.
                                parts.Add(edge.ObjectId.Handle + ":not-a-feature-line");
                                continue;
                            }

                            parts.Add(fl.Handle + ":" + featureLine.StyleName + ":" +
                                Describe(rankById, featureLine.StyleId));
                        }

                        // One property per boundary layer. A later profile with the same
                        // JsonLayerName overwrites the earlier one.
                        properties[profile.JsonLayerName] = string.Join("; ", parts);
                    }

                    // Only reads happen in this transaction. Completing it ends it normally.
                    tr.Complete();
                }

                GradingFeatureLinesLogger.Instance.LogOperation(
                    "BoundaryElevationAudit.StyleRanks",
                    "Boundary feature line styles ranked against the create-site default priority list",
                    properties);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                GradingFeatureLinesLogger.Instance.LogError(
                    "BoundaryElevationAudit.StyleRanksFailed",
                    "Could not rank the boundary feature line styles",
                    ex);
            }
            catch (CivilException ex)
            {
                GradingFeatureLinesLogger.Instance.LogError(
                    "BoundaryElevationAudit.StyleRanksFailed",
                    "Could not rank the boundary feature line styles",
                    ex);
            }
            catch (InvalidOperationException ex)
            {
                GradingFeatureLinesLogger.Instance.LogError(
                    "BoundaryElevationAudit.StyleRanksFailed",
                    "Could not rank the boundary feature line styles",
                    ex);
            }
        }

        private static string Describe(Dictionary<ObjectId, int> rankById, ObjectId styleId)
        {
            // Styles that are missing, erased or invalid in the default list all report NOT IN
            // LIST.
            return rankById.TryGetValue(styleId, out var rank)
                ? ("rank " + rank.ToString(CultureInfo.InvariantCulture))
                : "NOT IN LIST";
        }

        private static Snapshot CaptureFromIds(List<ObjectId> edgeIds, string phase)
        {
            var document = DocumentManager.ActiveDocument;
            if (document == null || edgeIds == null)
            {
                return null;
            }

            // Re-open by ObjectId instead of trusting the edge wrappers, so we always look at
            // the production feature line.
            var validIds = edgeIds
                .Where(id => id.IsValid && !id.IsErased && id.Database == document.Database)
                .ToList();
            // A null snapshot makes RecordCheckpoint and Compare do nothing, so no comparison is
            // logged for this phase.
            if (validIds.Count == 0)
            {
                return null;
            }

            var zByKey = new Dictionary<string, double>();

            try
            {
                using (var tr = TransactionContext.StartTransaction(document, "CaptureFromIds"))
                {
                    var transaction = document.Database.TransactionManager.TopTransaction;

                    foreach (var id in validIds)
                    {
                        // The handle is part of every key, so the same XY on two different feature
                        // lines is tracked separately.
                        CollectVertices(transaction, id, id.Handle.ToString(), zByKey);
                    }

                    tr.Complete();
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                GradingFeatureLinesLogger.Instance.LogError(
                    "BoundaryElevationAudit.CaptureFailed",
                    $"Could not snapshot limit-of-grade elevations at phase '{phase}'",
                    ex);
                // A failed capture returns null instead of a partial snapshot. A partial one would
                // show up as removed vertices.
                return null;
            }
            catch (InvalidOperationException ex)
            {
                GradingFeatureLinesLogger.Instance.LogError(
                    "BoundaryElevationAudit.CaptureFailed",
                    $"Could not snapshot limit-of-grade elevations at phase '{phase}'",
                    ex);
                return null;
            }

            var snapshot = new Snapshot
            {
                Phase = phase,
                EdgeCount = validIds.Count,
                VertexCount = zByKey.Count,
                ZByKey = zByKey
            };

            GradingFeatureLinesLogger.Instance.LogOperation(
                "BoundaryElevationAudit.Captured",
                $"Limit-of-grade elevation snapshot taken at '{phase}'",
                new Dictionary<string, object>
                {
                    { "Phase", phase },
                    { "Edges", snapshot.EdgeCount },
                    { "Vertices", snapshot.VertexCount }
                });

            return snapshot;
        }

        private static void CollectVertices(
            Transaction tr,
            ObjectId entityId,
            string handle,
            Dictionary<string, double> zByKey)
        {
            var entity = tr.GetObject(entityId, OpenMode.ForRead);

            if (entity is FeatureLine featureLine)
            {
                // Every point of the feature line, PI and elevation points alike.
                using (var points = featureLine.GetPoints(FeatureLinePointType.AllPoints))
                {
                    for (var i = 0; i < points.Count; i++)
                    {
                        Add(zByKey, handle, points[i].X, points[i].Y, points[i].Z);
                    }
                }
                return;
            }

            // Entities that are neither feature lines nor curves add no vertices. Their id still
            // counts toward EdgeCount.
            if (!(entity is Curve curve))
            {
                return;
            }

            if (curve is Polyline3d d3)
            {
                foreach (ObjectId vertexId in d3)
                {
                    if (tr.GetObject(vertexId, OpenMode.ForRead) is PolylineVertex3d vertex)
                    {
                        Add(zByKey, handle, vertex.Position.X, vertex.Position.Y, vertex.Position.Z);
                    }
                }
                return;
            }

            // Lines and arcs hold their elevation in the curve itself.
            Add(zByKey, handle, curve.StartPoint.X, curve.StartPoint.Y, curve.StartPoint.Z);
            Add(zByKey, handle, curve.EndPoint.X, curve.EndPoint.Y, curve.EndPoint.Z);
        }

        private static void Add(Dictionary<string, double> zByKey, string handle, double x, double y, double z)
        {
            // Round XY so a vertex that crept by less than a millimetre still pairs with
            // its original and is compared by Z alone.
            var key = string.Format(
                CultureInfo.InvariantCulture,
                "{0}|{1}|{2}",
                handle,
                Math.Round(x, 4).ToString("F4", CultureInfo.InvariantCulture),
                Math.Round(y, 4).ToString("F4", CultureInfo.InvariantCulture));

            // A later point with the same rounded key overwrites an earlier one. On a closed
            // figure, the closing point replaces the start point.
            zByKey[key] = z;
        }
    }
}
