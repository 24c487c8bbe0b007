using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil;
using Autodesk.Civil.DatabaseServices;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using LORDETEC.Civil3D.Common.Types;
using static LORDETEC.Civil3D.Common.FeatureLineBulgeMath;

namespace LORDETEC.Civil3D.Common.Wrappers
{
    /// <summary>
    /// Reading feature lines: opening them, copying their points, and working out the bulge of
    /// each stored segment from the points Civil 3D samples along it.
    /// </summary>
    public static class FeatureLineUtils
    {
        /// <summary>
        /// Plan tolerance (0.1 mm) for matching stored vertices in the sampled points and for
        /// telling a straight span from an arc.
        /// </summary>
        private const double SpanPlanTolerance = 1e-4;

        /// <summary>
        /// The feature lines of the last completed collection run, by name, with a copy of the
        /// points of those the lot lines refer to (null for the others).
        /// </summary>
        public static List<(string name, ObjectId id, Point3d[] snapshotPoints)> FeatureLinesByName { get; set; }
            = new List<(string name, ObjectId id, Point3d[] snapshotPoints)>();

        /// <summary>
        /// The feature line behind the id, read through the given transaction; null when the id
        /// names something else.
        /// </summary>
        public static FeatureLine GetFeatureLineForRead(Transaction transaction, ObjectId featureLineId)
        {
            return transaction.GetObject(featureLineId, OpenMode.ForRead) as FeatureLine;
        }

        public static FeatureLine GetFeatureLineForWrite(Transaction transaction, ObjectId featureLineId)
        {
            return transaction.GetObject(featureLineId, OpenMode.ForWrite) as FeatureLine;
        }

        /// <summary>
        /// A copy of every point of the feature line, so it can be read after the line changes or
        /// its transaction ends. Null when the points cannot be read; the reason only names the
        /// caller in the log.
        /// </summary>
        public static Point3d[] SnapshotFeatureLinePoints(FeatureLine featureLine, string reason)
        {
            if (featureLine == null)
                return null;

            try
            {
                Point3dCollection points = featureLine.GetPoints(FeatureLinePointType.AllPoints);
                return points?.Cast<Point3d>().ToArray();
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                Loggers.GradingFeatureLinesLogger.Debug($"\nSnapshotFeatureLinePoints ({reason}): {ex.Message}\n");
                return null;
            }
        }

        /// <summary>
        /// For each of the first segmentCount stored segments (vertex i to i+1 of piPoints), finds
        /// the span of sampled points between the two vertices and resolves its bulge without
        /// asking Civil 3D: a span whose inner points lie on the chord is straight (bulge 0); one
        /// whose inner points lie on one circle gets that arc's bulge. Spans with no inner point
        /// (Bare) or whose points fit no circle (refit) are marked NeedsNative, for the caller to
        /// read with GetBulge.
        /// </summary>
        public static SpanBulgeCensus ResolveSpanBulges(FeatureLine featureLine, Point3dCollection piPoints, int segmentCount)
        {
            var stopwatch = Stopwatch.StartNew();
            var census = new SpanBulgeCensus(Math.Max(segmentCount, 0));

            Point3dCollection allPoints = null;
            try
            {
                allPoints = featureLine?.GetPoints(FeatureLinePointType.AllPoints);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                allPoints = null;
            }

            if (allPoints != null)
            {
                census.AllPlan = allPoints.Cast<Point3d>().Select(p => new PlanPoint(p.X, p.Y)).ToArray();
                census.AllPointCount = census.AllPlan.Length;
            }

            PlanPoint[] piPlan = piPoints?.Cast<Point3d>().Select(p => new PlanPoint(p.X, p.Y)).ToArray();
            if (census.AllPlan != null && piPlan != null &&
                MapPiToAll(census.AllPlan, piPlan, SpanPlanTolerance, out int[] piIndexInAll))
            {
                census.PiIndexInAll = piIndexInAll;
                census.Mapped = true;
            }

            for (int seg = 0; seg < census.NeedsNative.Length; seg++)
            {
                if (!census.Mapped || seg + 1 >= census.PiIndexInAll.Length)
                {
                    census.NeedsNative[seg] = true;
                    continue;
                }

                int start = census.PiIndexInAll[seg];
                int end = census.PiIndexInAll[seg + 1];
                switch (ClassifySpan(census.AllPlan, start, end, SpanPlanTolerance, out int mid))
                {
                    case SpanKind.Straight:
                        census.StraightCount++;
                        break;

                    case SpanKind.FittableArc:
                        if (TryFitSpanBulge(census.AllPlan[start], census.AllPlan[mid], census.AllPlan[end],
                                out double bulge, out double centerX, out double centerY, out double radius) &&
                            ValidateOnCircle(census.AllPlan, start, end, centerX, centerY, radius, SpanPlanTolerance))
                        {
                            census.Fitted[seg] = true;
                            census.Bulges[seg] = bulge;
                            census.CenterX[seg] = centerX;
                            census.CenterY[seg] = centerY;
                            census.CounterClockwise[seg] = bulge > 0.0;
                            census.FittedCount++;
                        }
                        else
                        {
                            census.NeedsNative[seg] = true;
                            census.RefitCount++;
                        }
                        break;

                    default:
                        census.NeedsNative[seg] = true;
                        census.BareCount++;
                        break;
                }
            }

            stopwatch.Stop();
            census.TotalMs = stopwatch.ElapsedMilliseconds;
            return census;
        }

        #region Creating lot-line feature lines and their style

        /// <summary>
        /// The lot-line feature line style's id once <see cref="CreateFeatureLineStyle"/> has run
        /// in this pass; cleared by <see cref="Cleanup"/>.
        /// </summary>
        private static ObjectId _lotLineStyleId = ObjectId.Null;

        /// <summary>
        /// Makes the feature line of a lot-line edge in the site (the manager's selected site when
        /// none is given; no site at all leaves it siteless). The line is named after the edge
        /// ("LotLine_&lt;handle&gt;"), or keeps the name the edge recorded on an earlier run. A
        /// feature line of that name from the last collection is reused as it is, unless
        /// replaceOriginal is set: then it is erased and made again from the edge's current
        /// geometry. The ends take the nodes' resolved elevations. The edge records the line in
        /// FeatureLineObjectId, FeatureLineReference and FeatureLineResult (name, handle, Valid); a
        /// line made in a site is recorded in its SiteResult through the site manager.
        /// </summary>
        public static void CreateFeatureLine(ref EdgeWrapperBase edge, Site site, LORDETEC.Civil3D.Common.Managers.SiteManager siteManager, bool replaceOriginal)
        {
            if (edge == null) throw new ArgumentNullException(nameof(edge));
            var database = LORDETEC.Civil3D.Common.Managers.DocumentManager.ActiveDocument.Database;
            var transaction = database.TransactionManager.TopTransaction;

            string previousName = edge.Attributes?.FeatureLineResult?.Value as string;
            string name = !string.IsNullOrEmpty(previousName) && previousName != ActionResultType.None.ToString()
                ? previousName
                : "LotLine_" + edge.HandleId;

            ObjectId existing = FeatureLinesByName
                .Where(entry => entry.name == name && entry.id.IsValid && !entry.id.IsErased)
                .Select(entry => entry.id)
                .FirstOrDefault();
            if (!existing.IsNull && !replaceOriginal)
            {
                Record(edge, name, existing, Open(transaction, existing, OpenMode.ForRead) as FeatureLine);
                return;
            }
            if (!existing.IsNull)
            {
                Open(transaction, existing, OpenMode.ForWrite)?.Erase();
            }

            site ??= siteManager?.SelectedSite;
            ObjectId siteId = site?.ObjectId ?? ObjectId.Null;
            ObjectId id;
            if (!edge.IsGeometryFromBlockInsert && !edge.HasTrimmedGeometry && edge.ObjectId.IsValid && !edge.ObjectId.IsErased)
            {
                id = FeatureLine.Create(name, edge.ObjectId, siteId);
            }
            else
            {
                // Geometry inside a block, or cut down at the boundaries: a world-space copy of the
                // edge's own geometry is the source, erased after.
                var copy = edge.GetCachedPolyline()?.Clone() as Curve ?? throw new InvalidOperationException("The edge has no geometry to make a feature line from.");
                var modelSpace = SymbolUtilityServices.GetBlockModelSpaceId(database);
                var space = (BlockTableRecord)Open(transaction, modelSpace, OpenMode.ForWrite);
                space.AppendEntity(copy);
                transaction?.AddNewlyCreatedDBObject(copy, true);
                id = FeatureLine.Create(name, copy.ObjectId, siteId);
                copy.Erase();
            }

            var featureLine = Open(transaction, id, OpenMode.ForWrite) as FeatureLine;
            if (featureLine != null)
            {
                int last = featureLine.GetPoints(FeatureLinePointType.PIPoint).Count - 1;
                if (LORDETEC.Civil3D.Common.Handlers.NodeElevationResolver.TryGetResolvedElevation(edge.StartNode, out double startZ))
                    featureLine.SetPointElevation(0, startZ);
                if (last > 0 && LORDETEC.Civil3D.Common.Handlers.NodeElevationResolver.TryGetResolvedElevation(edge.EndNode, out double endZ))
                    featureLine.SetPointElevation(last, endZ);
                if (!_lotLineStyleId.IsNull)
                    featureLine.StyleId = _lotLineStyleId;
            }
            Record(edge, name, id, featureLine);
            if (site != null) siteManager?.AddFeatureLineToSite(ref edge, site);
        }

        /// <summary>
        /// Makes sure the drawing has the graded lot-line feature line style
        /// (<see cref="LORDETEC.Civil3D.Common.Managers.LayerManager.GRADED_FEATURELINES_STYLE_NAME"/>).
        /// </summary>
        public static ObjectId CreateFeatureLineStyle()
        {
            var styles = Autodesk.Civil.ApplicationServices.CivilApplication.ActiveDocument.Styles.FeatureLineStyles;
            string styleName = LORDETEC.Civil3D.Common.Managers.LayerManager.GRADED_FEATURELINES_STYLE_NAME;
            _lotLineStyleId = styles.Contains(styleName) ? styles[styleName] : styles.Add(styleName);
            return _lotLineStyleId;
        }

        /// <summary>
        /// Puts the lot-line style first on the drawing's create-site default feature line style
        /// list, so new lot-line feature lines take it ahead of any other.
        /// </summary>
        public static void ApplyFeatureLineStylePriority()
        {
            if (_lotLineStyleId.IsNull) CreateFeatureLineStyle();
            var list = Autodesk.Civil.ApplicationServices.CivilApplication.ActiveDocument.Settings
                .GetSettings<Autodesk.Civil.Settings.SettingsCmdCreateSite>()
                .FeatureLine.FeatureLineStyle;
            var ordered = new ObjectIdCollection { _lotLineStyleId };
            foreach (ObjectId id in list.Value ?? new ObjectIdCollection())
            {
                if (id != _lotLineStyleId) ordered.Add(id);
            }
            list.Value = ordered;
        }

        /// <summary>
        /// Gives every lot line's feature line the lot-line style; lines that are gone are skipped.
        /// Returns how many were stamped.
        /// </summary>
        public static int StampLotLineFeatureLineStyle(BlockLotElements blockLotElements)
        {
            if (_lotLineStyleId.IsNull) CreateFeatureLineStyle();
            int stamped = 0;
            var document = LORDETEC.Civil3D.Common.Managers.DocumentManager.ActiveDocument;
            using (var transaction = document.Database.TransactionManager.StartTransaction())
            {
                foreach (var edge in (blockLotElements?.LotLines?.Item1 ?? new List<GeometryWrapperBase>()).OfType<EdgeWrapperBase>())
                {
                    if (!(edge.FeatureLineObjectId is ObjectId id) || !id.IsValid || id.IsErased) continue;
                    if (transaction.GetObject(id, OpenMode.ForWrite) is FeatureLine featureLine && featureLine.StyleId != _lotLineStyleId)
                    {
                        featureLine.StyleId = _lotLineStyleId;
                        stamped++;
                    }
                }
                transaction.Commit();
            }
            return stamped;
        }

        /// <summary>Forgets the last collection's feature lines and the pass's style.</summary>
        public static void Cleanup()
        {
            FeatureLinesByName = new List<(string name, ObjectId id, Point3d[] snapshotPoints)>();
            _lotLineStyleId = ObjectId.Null;
        }

        private static void Record(EdgeWrapperBase edge, string name, ObjectId id, FeatureLine featureLine)
        {
            edge.FeatureLineObjectId = id;
            edge.FeatureLineReference = featureLine;
            if (edge.Attributes?.FeatureLineResult == null) return;
            edge.Attributes.FeatureLineResult.Value = name;
            edge.Attributes.FeatureLineResult.HandleId = id.Handle.ToString();
            edge.Attributes.FeatureLineResult.Error = null;
            edge.Attributes.FeatureLineResult.ActionResultType = ActionResultType.Valid;
        }

        private static DBObject Open(Transaction transaction, ObjectId id, OpenMode mode) =>
            transaction != null ? transaction.GetObject(id, mode) : id.GetObject(mode);

        #endregion
    }

    /// <summary>
    /// What ResolveSpanBulges found, one entry a stored segment. PiIndexInAll maps stored
    /// vertices to indices in AllPlan; it is null when the mapping failed, and then every segment
    /// needs a native bulge.
    /// </summary>
    public sealed class SpanBulgeCensus
    {
        public SpanBulgeCensus(int segmentCount)
        {
            NeedsNative = new bool[segmentCount];
            Fitted = new bool[segmentCount];
            Bulges = new double[segmentCount];
            CenterX = new double[segmentCount];
            CenterY = new double[segmentCount];
            CounterClockwise = new bool[segmentCount];
        }

        public PlanPoint[] AllPlan { get; set; }
        public int[] PiIndexInAll { get; set; }
        public bool Mapped { get; set; }
        public int AllPointCount { get; set; }
        public bool[] NeedsNative { get; }
        public bool[] Fitted { get; }
        public double[] Bulges { get; }
        public double[] CenterX { get; }
        public double[] CenterY { get; }
        public bool[] CounterClockwise { get; }
        public int StraightCount { get; set; }
        public int FittedCount { get; set; }
        public int BareCount { get; set; }
        public int RefitCount { get; set; }
        public long TotalMs { get; set; }

        public string Describe(int segmentCount)
        {
            return $"segments={segmentCount} allPoints={AllPointCount} mapped={Mapped} straight={StraightCount} " +
                   $"fitted={FittedCount} bare={BareCount} refit={RefitCount}";
        }
    }
}
