using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;
using Commands.Production;
using LORDETEC.Civil3D.Common.Cancellation.Export;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Services;
using LORDETEC.Civil3D.Common.Wrappers;
using Exception = System.Exception;
using Entity = Autodesk.AutoCAD.DatabaseServices.Entity;
using DBObject = Autodesk.AutoCAD.DatabaseServices.DBObject;

namespace LORDETEC.Civil3D.Common.Commands;

internal sealed class CivilSurfaceGateway : ISurfaceGateway
{
    private readonly CivilDocument _civilDoc;
    private readonly ObjectId _siteId;
    private readonly ISurfaceLogger _log;

    /// <summary>
    /// Every box is widened by this amount before the reference-overlap test.
    /// </summary>
    private const double ReferenceBoxSlack = 1.0;
    /// <summary>
    /// The offset a failed border point is moved toward the ring's centre before its elevation
    /// lookup is retried.
    /// </summary>
    private const double BorderElevationNudge = 0.01;
    private const double RingClosureTolerance = 1e-6;
    private const double AdjacentLotLineArcSampleSpacing = 0.5;
    private const int MaxArcSamplesPerPiece = 256;
    private const int MaxSamplesPerExplodedCurve = 4096;
    private const double AdjacentLotLineCoarseProximity = 8.0;
    private const int MinRingPointsOnAdjacentLotLine = 2;
    /// <summary>
    /// Tolerance reported in the dropped lot line log message.
    /// </summary>
    private const double AdjacentLotLineOnRingTolerance = 0.1;
    private const int DroppedLotLineRingPointsReported = 3;
    private const double HighCentralVertexTolerance = 0.0001;

    public CivilSurfaceGateway(CivilDocument civilDoc, ObjectId siteId, ISurfaceLogger log)
    {
        _civilDoc = civilDoc;
        _siteId = siteId;
        _log = log;
    }

    /// <summary>Converts an AutoCAD ObjectId to a StyleHandle, returning StyleHandle.Null for null IDs.</summary>
    private static StyleHandle ToStyleHandle(ObjectId id) =>
        id.IsNull ? StyleHandle.Null : new StyleHandle(id);

    /// <summary>Converts an AutoCAD ObjectId to a SurfaceHandle, returning SurfaceHandle.Null for null IDs.</summary>
    private static SurfaceHandle ToSurfaceHandle(ObjectId id) =>
        id.IsNull ? SurfaceHandle.Null : new SurfaceHandle(id);

    /// <summary>
    /// Extracts an ObjectId from an opaque handle's Tag. Returns ObjectId.Null if the tag
    /// is null or not an ObjectId. Internal operations use these helpers; the Civil types
    /// are only the boxes the tag rides in across the port.
    /// </summary>
    private static ObjectId IdFromTag(object tag) => tag is ObjectId id ? id : ObjectId.Null;

    /// <summary>Returns the ObjectId a surface handle carries, or ObjectId.Null.</summary>
    internal static ObjectId UnwrapSurface(SurfaceHandle handle) => IdFromTag(handle.Tag);

    /// <summary>
    /// Evidence of what a surface's boundary skipped while a breakline set was being added, keyed by the
    /// skipped breakline's id, and accumulated across every `AddBreaklines` call this gateway has made on
    /// the surface.
    /// </summary>
    internal IReadOnlyCollection<SurfaceBreaklineSkip> SkippedBreaklines => _skippedBreaklines.Values;

    // Add-operation skip evidence, keyed by the skipped breakline's id (several adds can target one
    // surface; each breakline is kept once).
    private readonly Dictionary<ObjectId, SurfaceBreaklineSkip> _skippedBreaklines =
        new Dictionary<ObjectId, SurfaceBreaklineSkip>();

    // --- Surface ---

    public StyleHandle EnsureStyle(string styleName, StyleKind kind) =>
        ToStyleHandle(LabelStyleManager.EnsureStyleExists(_civilDoc, styleName, MapKind(kind)));

    public void ApplyStandardStyleEdits(StyleNames names) =>
        LabelStyleManager.EditStyles(names.Surface, names.SlopeLabel, names.SpotLabel, names.Marker, names.DrainageMarker);

    private static LabelStyleManager.StyleType MapKind(StyleKind kind) => kind switch
    {
        StyleKind.Surface => LabelStyleManager.StyleType.Surface,
        StyleKind.SpotElevationLabel => LabelStyleManager.StyleType.SpotElevationLabel,
        StyleKind.SpotElevationMarker => LabelStyleManager.StyleType.SpotElevationMarker,
        StyleKind.DrainageElevationMarker => LabelStyleManager.StyleType.DrainageElevationMarker,
        StyleKind.SlopeLabel => LabelStyleManager.StyleType.SlopeLabel,
        _ => LabelStyleManager.StyleType.Surface
    };

    public SurfaceHandle CreateSurface(string surfaceName, StyleHandle styleHandle)
    {
        var styleId = IdFromTag(styleHandle.Tag);
        var id = SurfaceUtils.CreateOrReplaceTinSurface(surfaceName, styleId);
        // A null id from the create call comes back as the null handle, so callers can test
        // IsNull.
        return id.IsNull ? SurfaceHandle.Null : ToSurfaceHandle(id);
    }

    public void AddBreaklines(SurfaceHandle surfaceHandle, IReadOnlyList<FeatureLineHandle> featureLines)
    {
        var adapter = GetAdapter(surfaceHandle);
        if (adapter == null) { _log.Info("\nCannot add breaklines: surface is null."); return; }
        try
        {
            // A null list is treated as empty, and null handles are dropped before the count
            // check.
            var handles = (featureLines ?? Array.Empty<FeatureLineHandle>())
                .Where(h => !h.IsNull).ToList();
            if (handles.Count == 0)
            {
                _log.Info("\nNo valid feature lines provided to add as breaklines.");
                return;
            }

            try
            {
                adapter.AddBreaklinesFromFeatureLines(handles);
            }
            finally
            {
                // Even when the add throws partway, what was skipped before the throw is still
                // evidence.
                TrackSkippedBreaklines(adapter.SkippedBreaklines);
            }
        }
        catch (Exception ex) when (ex is not ExportCancelledException)
        {
            _log.Info($"\nError adding breaklines: {ex.Message}");
        }
    }

    public void AddSurfaceBoundary(SurfaceHandle surfaceHandle, IRingSource ringSource)
    {
        if (ringSource == null) return;
        var adapter = GetAdapter(surfaceHandle);
        if (adapter == null) return;
        try
        {
            var rings = ringSource.GetRings();
            if (rings == null || rings.Count == 0) return;
            var zoneRings = ToClosedZoneRings(rings);
            adapter.AddBoundaries(zoneRings);
        }
        catch (Exception ex)
        {
            _log.Info($"\nBoundary error: {ex.Message}");
        }
    }

    public IReadOnlyList<string> AddFeatureLineHoles(
        SurfaceHandle surfaceHandle,
        IReadOnlyList<string> featureLineHandles)
    {
        var notAdded = new List<string>();
        if (featureLineHandles == null || featureLineHandles.Count == 0)
            return notAdded;

        var adapter = GetAdapter(surfaceHandle);
        // With no surface, every input handle is reported as not added.
        if (adapter == null)
            return featureLineHandles.ToList();

        // Resolve the handles before touching the surface; a handle that does not resolve to a
        // feature line is reported as not added.
        var resolved = new List<FeatureLineHandle>();
        foreach (var handle in featureLineHandles)
        {
            // The class check uses IsDerivedFrom, so subclasses of FeatureLine are accepted too.
            if (TryResolveFeatureLine(handle, out var id))
                resolved.Add(new FeatureLineHandle(id));
            else
                notAdded.Add(handle);
        }

        if (resolved.Count == 0)
            return notAdded;

        try
        {
            adapter.AddHoleBreaklinesFromFeatureLines(resolved);
        }
        finally
        {
            // Even when the add throws partway, what was skipped before the throw is still evidence.
            TrackSkippedBreaklines(adapter.SkippedBreaklines);
        }

        // This step runs only when the hole breakline add did not throw. An exception from that
        // add leaves the method without a not-added list.
        var deletedIds = adapter.AddHoleBoundariesFromFeatureLines(
            resolved.Select(h => IdFromTag(h.Tag)).ToList());

        // Lines whose hole could not be kept, given back as handle strings.
        notAdded.AddRange(deletedIds.Select(id => id.Handle.ToString()));

        return notAdded;
    }

    /// <summary>
    /// True only when the handle resolves to an object that still is a FeatureLine. A stale
    /// handle or an object since converted to something else lands in the not-added list
    /// instead of crashing the export.
    /// </summary>
    private static bool TryResolveFeatureLine(string handle, out ObjectId id) =>
        ObjectHelpers.TryGetObjectIdFromHandle(handle, out id) && id.ObjectClass.IsDerivedFrom(FeatureLineClass);

    // --- Zone ---

    /// <summary>
    /// The operation-order normalisation, delegated to the adapter.
    /// </summary>
    public void NormalizeBreaklinesBeforeBoundaries(SurfaceHandle surfaceHandle)
    {
        var adapter = GetAdapter(surfaceHandle);
        if (adapter == null) return;
        try
        {
            adapter.NormalizeBreaklinesBeforeBoundaries();
        }
        catch (Exception ex)
        {
            _log.Info($"\nOperation-order normalization error: {ex.Message}");
        }
    }

    public IReadOnlyList<FeatureLineHandle> AddBoundaryFeatureLineBreaklines(
        SurfaceHandle surfaceHandle,
        IReadOnlyList<IReadOnlyList<ZonePoint>> rings,
        string exportName)
    {
        var adapter = GetAdapter(surfaceHandle);
        if (adapter == null || rings == null || rings.Count == 0)
            return new List<FeatureLineHandle>();

        var factory = new CivilFeatureLineFactory(_siteId);
        var created = factory.CreateFromBoundaries(rings).Where(h => !h.IsNull).ToList();
        try
        {
            adapter.AddBreaklinesFromFeatureLines(created);
        }
        finally
        {
            // Even when the add throws partway, what was skipped before the throw is still evidence.
            TrackSkippedBreaklines(adapter.SkippedBreaklines);
        }

        // Track for cleanup after this surface's labeling is done.
        if (!string.IsNullOrEmpty(exportName) && created.Count > 0)
        {
            // ZoneStateManager is shared across gateways. Lines from several calls under one
            // export name accumulate in the same list.
            if (!ZoneStateManager.ZoneFeaturelines.TryGetValue(exportName, out var tracked))
            {
                tracked = new List<FeatureLineHandle>();
                ZoneStateManager.ZoneFeaturelines[exportName] = tracked;
            }
            tracked.AddRange(created);
        }

        // Register expected count adjustment for the added rings.
        if (!string.IsNullOrEmpty(exportName))
        {
            // The adjustment grows by the number of rings passed in, not by the number of feature
            // lines actually created. It also grows when every creation came back null.
            int cur = ZoneStateManager.ZoneExpectedCountAdjustments.TryGetValue(exportName, out var a) ? a : 0;
            ZoneStateManager.ZoneExpectedCountAdjustments[exportName] = cur + rings.Count;
        }

        return created;
    }

    // --- Road tie-in ---------------------------------------------------------

    public void AddRoadTieInBreaklines(
        SurfaceHandle surfaceHandle,
        IEnumerable<string> roadSurfaceHandles,
        IReadOnlyList<ZonePoint> targetFootprint,
        IReadOnlyList<FeatureLineHandle> existingFeatureLines,
        IReadOnlyList<string> limitOfGradeHandles)
    {
        var adapter = GetAdapter(surfaceHandle);
        if (adapter == null || roadSurfaceHandles == null) return;

        var coincidenceReferences = ReadCoincidenceReferences(existingFeatureLines, limitOfGradeHandles);

        foreach (var roadHandle in roadSurfaceHandles.Where(h => !string.IsNullOrWhiteSpace(h)))
        {
            CadExportCancellationService.ThrowIfRequested("surface-road-tie-in");
            var selection = SelectRoadBorderRings(roadHandle, targetFootprint);
            if (selection.BreaklineRings.Count == 0)
            {
                _log.Info($"\nRoad tie-in: no breaklines added for {roadHandle} -- {selection.Diagnostic}.");
                continue;
            }

            var chains = new List<IReadOnlyList<ZonePoint>>();
            int pointsConsidered = 0, fullyCovered = 0, trimmedToFrontage = 0;

            foreach (var ring in selection.BreaklineRings)
            {
                CadExportCancellationService.ThrowIfRequested("surface-road-tie-in");
                pointsConsidered += ring?.Count ?? 0;
                // An empty result means every stretch of the ring runs along an existing line.
                // That case counts as fully covered, not as trimmed.
                var unclaimed = SplitOffCoincidentStretches(ring, coincidenceReferences);
                if (unclaimed.Count == 0) fullyCovered++;
                foreach (var stretch in unclaimed)
                {
                    var frontage = RoadBorderRingSelector.FrontageChains(
                        stretch, targetFootprint, 5.0);
                    // This counts stretches that survived the coincidence split but have no chain
                    // fronting the target footprint.
                    if (frontage.Count == 0) trimmedToFrontage++;
                    chains.AddRange(frontage);
                }
            }

            if (chains.Count == 0)
            {
                _log.Info(
                    $"\nRoad tie-in: no breaklines added for {roadHandle} -- every relevant ring either runs along a curb or grading limit already in the drawing, or has no stretch fronting this surface ({selection.Diagnostic}).");
                continue;
            }

            CadExportCancellationService.ThrowIfRequested("surface-road-tie-in");
            try
            {
                adapter.AddBreaklines(chains);
                _log.Info(
                    $"\nSurface step: road-tie-in-breaklines-complete. RoadHandle: {roadHandle}, " +
                    $"Rings: {selection.BreaklineRings.Count} -> Chains: {chains.Count} " +
                    $"Points: {pointsConsidered} -> {chains.Sum(c => c.Count)}; " +
                    $"stretches trimmed to frontage: {trimmedToFrontage}; " +
                    $"rings fully covered by an existing line: {fullyCovered}; {selection.Diagnostic}).");
            }
            catch (Exception ex)
            {
                _log.Info($"\nRoad tie-in error adding breaklines for {roadHandle}: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Removes from one road tie in ring every stretch that runs along a curb or grading limit
    /// line already in the drawing, returning the stretches that run free.
    /// </summary>
    /// <returns>
    /// The free stretches; possibly empty, or several when a shared run splits the ring.
    /// </returns>
    private static List<IReadOnlyList<ZonePoint>> SplitOffCoincidentStretches(
        IReadOnlyList<ZonePoint> ring,
        IReadOnlyList<IReadOnlyList<ZonePoint>> references)
    {
        // Narrowed to the references whose footprint meets this ring's first.
        var nearby = NearbyReferences(ring, references);

        return ZoneGeometryBuilder
            .SplitExcludingOverlap(ring, nearby)
            .Select(chain => (IReadOnlyList<ZonePoint>)chain)
            .ToList();
    }

    /// <summary>
    /// Narrows the reference lines to those whose bounding box meets the ring's own, each box
    /// widened by <see cref="ReferenceBoxSlack"/>.
    /// </summary>
    private static List<IReadOnlyList<ZonePoint>> NearbyReferences(
        IReadOnlyList<ZonePoint> ring, IReadOnlyList<IReadOnlyList<ZonePoint>> references)
    {
        var result = new List<IReadOnlyList<ZonePoint>>();
        if (references == null || references.Count == 0) return result;

        double ringMinX = double.MaxValue, ringMinY = double.MaxValue,
               ringMaxX = double.MinValue, ringMaxY = double.MinValue;
        foreach (var p in ring)
        {
            if (p == null) continue;
            if (p.X < ringMinX) ringMinX = p.X;
            if (p.X > ringMaxX) ringMaxX = p.X;
            if (p.Y < ringMinY) ringMinY = p.Y;
            if (p.Y > ringMaxY) ringMaxY = p.Y;
        }

        foreach (var reference in references)
        {
            // References with fewer than two points are skipped because they cannot form a
            // stretch.
            if (reference == null || reference.Count < 2) continue;
            double refMinX = double.MaxValue, refMinY = double.MaxValue,
                   refMaxX = double.MinValue, refMaxY = double.MinValue;
            foreach (var p in reference)
            {
                if (p == null) continue;
                if (p.X < refMinX) refMinX = p.X;
                if (p.X > refMaxX) refMaxX = p.X;
                if (p.Y < refMinY) refMinY = p.Y;
                if (p.Y > refMaxY) refMaxY = p.Y;
            }
            // The boxes overlap test is widened by 1 on each side. Example: a ring spanning x
            // 0..10 and a reference starting at x 10.8 still meets, because 10.8 − 1 ≤ 10.
            if (refMinX - ReferenceBoxSlack <= ringMaxX && ringMinX - ReferenceBoxSlack <= refMaxX &&
                refMinY - ReferenceBoxSlack <= ringMaxY && ringMinY - ReferenceBoxSlack <= refMaxY)
            {
                result.Add(reference);
            }
        }
        return result;
    }

    /// <summary>
    /// The drawing's grading limit references: the <paramref name="existingFeatureLines"/> the
    /// caller resolved followed by the limit of grading handles. Each is read once and kept as a
    /// point list.
    /// </summary>
    private List<IReadOnlyList<ZonePoint>> ReadCoincidenceReferences(
        IReadOnlyList<FeatureLineHandle> existingFeatureLines,
        IReadOnlyList<string> limitOfGradeHandles)
    {
        var result = ReadFeatureLinePoints(
            (existingFeatureLines ?? Array.Empty<FeatureLineHandle>()).Where(h => !h.IsNull).ToList());
        result.AddRange(ReadFeatureLinePoints(
            ResolveLimitOfGradeHandles(limitOfGradeHandles?.ToList())));
        return result;
    }

    public void AddRoadTieInHideBoundary(
        SurfaceHandle surfaceHandle,
        IEnumerable<string> roadSurfaceHandles,
        IReadOnlyList<ZonePoint> targetFootprint,
        IReadOnlyList<FeatureLineHandle> protectedFeatureLines)
    {
        var adapter = GetAdapter(surfaceHandle);
        if (adapter == null || roadSurfaceHandles == null) return;

        var protectedPoints = ReadFeatureLinePoints(
            (protectedFeatureLines ?? Array.Empty<FeatureLineHandle>()).Where(h => !h.IsNull).ToList());

        foreach (var roadHandle in roadSurfaceHandles.Where(h => !string.IsNullOrWhiteSpace(h)))
        {
            CadExportCancellationService.ThrowIfRequested("surface-road-tie-in-hide");
            var selection = SelectRoadBorderRings(roadHandle, targetFootprint);
            if (selection.HideRings.Count == 0)
            {
                _log.Info($"\nRoad tie-in: no Hide cut for {roadHandle} -- {selection.Diagnostic}.");
                continue;
            }

            // A ring that covers one of this surface's own feature lines is dropped: cutting the
            // road away from that line would erase it.
            var hideRings = selection.HideRings
                .Where(r => !CoversAnyPoint(r, protectedPoints))
                .ToList();
            // This counts the rings that were dropped, not cut; the log wording calls them kept.
            int kept = selection.HideRings.Count - hideRings.Count;
            if (hideRings.Count == 0)
            {
                _log.Info($"\nRoad tie-in: no Hide cut for {roadHandle} -- all {selection.HideRings.Count} " +
                           $"ring(s) cover this surface's own feature lines ({selection.Diagnostic}).");
                continue;
            }

            try
            {
                adapter.AddHoleBoundaries(hideRings);
                _log.Info(
                    $"\nSurface step: road-tie-in-hide-boundary-complete. RoadHandle: {roadHandle}, " +
                    $"Rings: {hideRings.Count}" +
                    (kept > 0 ? $" ({kept} kept -- cover this surface's own feature lines)" : string.Empty) +
                    $" ({selection.Diagnostic}).");
            }
            catch (Exception ex)
            {
                _log.Info($"\nRoad tie-in error adding hide boundary for {roadHandle}: {ex.Message}");
            }
        }
    }

    private static bool CoversAnyPoint(
        IReadOnlyList<ZonePoint> ring, IReadOnlyList<IReadOnlyList<ZonePoint>> lines)
    {
        foreach (var line in lines)
        {
            if (line == null) continue;
            foreach (var p in line)
            {
                if (p != null && RoadBorderRingSelector.Contains(ring, p)) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Reads a road's TIN border once, caching the extracted rings by handle: two zones against
    /// one road share its border.
    /// </summary>
    private RoadBorderRingSelection SelectRoadBorderRings(string roadHandle, IReadOnlyList<ZonePoint> targetFootprint)
    {
        var rings = GetRoadBorderRings(roadHandle);
        if (rings.Count == 0)
            return RoadBorderRingSelection.Empty($"no border rings extracted for {roadHandle}");
        return RoadBorderRingSelector.Select(
            rings.Cast<IReadOnlyList<ZonePoint>>().ToList(), targetFootprint, 5.0);
    }

    private List<List<ZonePoint>> GetRoadBorderRings(string roadHandle)
    {
        // The cache compares handles case-insensitively. An empty ring list is cached too, so a
        // road whose extraction failed is not retried by this gateway.
        if (_roadBorderCache.TryGetValue(roadHandle, out var cached))
            return cached;

        var rings = ExtractRoadBorderRings(roadHandle);
        _roadBorderCache[roadHandle] = rings;
        return rings;
    }

    /// <summary>
    /// Extracts a TIN road surface's border polylines as closed rings. Each border point's
    /// elevation is then resolved with TinSurface.FindElevationAtXY on the road surface itself.
    /// The extracted entities are erased afterwards.
    /// </summary>
    private List<List<ZonePoint>> ExtractRoadBorderRings(string roadHandle)
    {
        var rings = new List<List<ZonePoint>>();
        if (!ObjectHelpers.TryGetObjectIdFromHandle(roadHandle, out var id))
        {
            _log.Info($"\nRoad tie-in skipped: could not resolve handle {roadHandle}.");
            return rings;
        }

        if (id.GetObject(OpenMode.ForWrite) is not TinSurface roadTin)
        {
            _log.Info($"\nRoad tie-in skipped: handle {roadHandle} is not a TIN surface.");
            return rings;
        }

        // ExtractBorder honours the style's Boundary component, and a style whose Boundary
        // component is hidden makes it fail. Make the component visible for the extraction and
        // put the style back as authored afterwards.
        ObjectIdCollection borderIds;
        // The scope is disposed before the entities are read. Only ExtractBorder itself needs the
        // Boundary component visible.
        using (ForceBorderVisible(roadTin, roadHandle))
        {
            try
            {
                borderIds = roadTin.ExtractBorder(SurfaceExtractionSettingsType.Plan);
            }
            catch (Exception ex)
            {
                _log.Info($"\nRoad tie-in error extracting border for {roadHandle}: {ex.Message}");
                // Returning from inside the using block still disposes the scope, so the style is
                // put back even when extraction fails.
                return rings;
            }
        }

        if (borderIds == null || borderIds.Count == 0)
        {
            _log.Info($"\nRoad tie-in: ExtractBorder returned nothing for {roadHandle} -- the surface style's Boundary component is not displayable, so there is no border to extract.");
            return rings;
        }

        var droppedEntities = new List<string>();
        foreach (ObjectId borderId in borderIds)
        {
            if (borderId.IsNull) continue;
            if (borderId.GetObject(OpenMode.ForWrite) is not Entity entity) continue;
            try
            {
                var points = ReadEntityPoints(entity);
                if (points.Count == 0)
                {
                    droppedEntities.Add(entity.GetType().Name);
                    continue;
                }
                var elevated = ResolveRingElevations(roadTin, points, roadHandle);
                // The ring is closed by exact ZonePoint equality after the elevations are
                // resolved. A ring whose end points differ only in Z therefore gets its first
                // point appended again.
                if (!elevated[0].Equals(elevated[^1]))
                    elevated.Add(elevated[0]);
                rings.Add(elevated);
            }
            finally
            {
                // Erased in finally: ExtractBorder adds real entities to the drawing, and they
                // must not stay behind even when reading one of them throws.
                entity.Erase();
            }
        }

        if (droppedEntities.Count > 0)
        {
            _log.Info(
                $"\nRoad tie-in: {droppedEntities.Count} extracted border entit(ies) for {roadHandle} " +
                $"yielded no points and were dropped: {string.Join(", ", droppedEntities.Distinct())}.");
        }
        return rings;
    }

    /// <summary>
    /// Resolves each border point's elevation against the road TIN. A point the TIN lookup
    /// misses is retried nudged a fraction of a foot toward the ring's centre; failing that it
    /// keeps its extracted elevation.
    /// </summary>
    private List<ZonePoint> ResolveRingElevations(
        TinSurface roadSurface, IReadOnlyList<Point3d> points, string roadHandle)
    {
        double sumX = 0.0, sumY = 0.0;
        foreach (var p in points)
        {
            sumX += p.X;
            sumY += p.Y;
        }
        // The callers pass at least one point, because an empty read is dropped first. With zero
        // points the centre would be NaN.
        var centerX = sumX / points.Count;
        var centerY = sumY / points.Count;

        var result = new List<ZonePoint>(points.Count);
        int unresolved = 0;
        foreach (var p in points)
        {
            if (TryFindElevation(roadSurface, p.X, p.Y, out var z))
            {
                result.Add(new ZonePoint(p.X, p.Y, z));
                continue;
            }

            // The nudge direction points toward the centroid of the ring's vertices. For a concave
            // ring that may not be inside the ring.
            var dx = centerX - p.X;
            var dy = centerY - p.Y;
            var length = Math.Sqrt(dx * dx + dy * dy);
            // A point that sits exactly on the centroid has zero length and gets no second lookup.
            // Example: a point 0.01 short of the TIN edge is moved 0.01 along the unit vector
            // toward the centre.
            if (length > 0.0 && TryFindElevation(
                    roadSurface, p.X + dx / length * BorderElevationNudge,
                    p.Y + dy / length * BorderElevationNudge, out z))
            {
                result.Add(new ZonePoint(p.X, p.Y, z));
                continue;
            }

            // The point already carried an elevation; keeping it is strictly better than a hole.
            unresolved++;
            result.Add(new ZonePoint(p.X, p.Y, p.Z));
        }

        // Min and Max throw on an empty list, which is another reason a non-empty points list is
        // required.
        var minZ = result.Min(p => p.Z);
        var maxZ = result.Max(p => p.Z);
        _log.Info(
            $"\nRoad tie-in: border ring for {roadHandle} -- {result.Count} point(s), " +
            $"Z {minZ:N2}..{maxZ:N2}" +
            (unresolved > 0 ? $"; {unresolved} point(s) fell back to the extracted Z (TIN lookup failed)." : "."));
        return result;
    }

    private static bool TryFindElevation(TinSurface surface, double x, double y, out double elevation)
    {
        try
        {
            elevation = surface.FindElevationAtXY(x, y);
            return true;
        }
        catch
        {
            // The out value must be assigned on this path too, even though no caller reads it.
            elevation = 0.0;
            return false;
        }
    }

    /// <summary>
    /// If the surface style hides its Boundary component, grabs the style's boundary display,
    /// forces it visible, and returns a scope that restores the original visibility. Returns a
    /// no-op scope when the style is already visible, has no boundary display, or anything
    /// fails -- the extraction then runs with the style as authored.
    /// </summary>
    private IDisposable ForceBorderVisible(TinSurface roadSurface, string roadHandle)
    {
        try
        {
            if (roadSurface.StyleId.IsNull)
                return NoopScope.Instance;
            if (roadSurface.StyleId.GetObject(OpenMode.ForRead) is not Autodesk.Civil.DatabaseServices.Styles.SurfaceStyle style)
                return NoopScope.Instance;

            var display = ReadBoundaryDisplay(style);
            // A null display also counts as visible here, because there is nothing to switch on.
            if (display?.Visible != false) // already visible
                return NoopScope.Instance;

            style.UpgradeOpen();
            // The display is read again after UpgradeOpen because the object fetched under a read
            // open is not used for the write.
            display = ReadBoundaryDisplay(style); // re-read on the now-open object
            if (display == null)
            {
                style.DowngradeOpen();
                return NoopScope.Instance;
            }

            display.Visible = true;
            _log.Info($"\nRoad tie-in: temporarily enabled the Boundary display on style '{style.Name}' " +
                       $"to extract the border of {roadHandle}.");
            return new BorderVisibilityScope(style, display);
        }
        catch (Exception ex)
        {
            _log.Info($"\nRoad tie-in: could not enable the Boundary display for {roadHandle}: {ex.Message}. " +
                       "Extracting with the style as authored.");
            return NoopScope.Instance;
        }
    }

    private static Autodesk.Civil.DatabaseServices.Styles.DisplayStyle ReadBoundaryDisplay(
        Autodesk.Civil.DatabaseServices.Styles.SurfaceStyle style) =>
        style.GetDisplayStyleModel(Autodesk.Civil.DatabaseServices.Styles.SurfaceDisplayStyleType.Boundary);

    private sealed class NoopScope : IDisposable
    {
        internal static readonly NoopScope Instance = new NoopScope();
        public void Dispose() { }
    }

    /// <summary>Puts a style's Boundary display back as authored, when extraction is done.</summary>
    private sealed class BorderVisibilityScope : IDisposable
    {
        private readonly Autodesk.Civil.DatabaseServices.Styles.SurfaceStyle _style;
        private readonly Autodesk.Civil.DatabaseServices.Styles.DisplayStyle _display;
        internal BorderVisibilityScope(
            Autodesk.Civil.DatabaseServices.Styles.SurfaceStyle style,
            Autodesk.Civil.DatabaseServices.Styles.DisplayStyle display)
        {
            _style = style;
            _display = display;
        }

        public void Dispose()
        {
            try
            {
                // Setting Visible to false is correct only because this scope is created solely
                // when the style had the component hidden. The downgrade returns the style to the
                // read open it had before.
                _display.Visible = false;
                _style.DowngradeOpen();
            }
            catch { }
        }
    }

    private static List<Point3d> ReadEntityPoints(Entity entity)
    {
        var points = new List<Point3d>();
        switch (entity)
        {
            // Polyline vertices come from GetPoint3dAt, which places them at the polyline's
            // elevation.
            case Polyline polyline:
                for (int i = 0; i < polyline.NumberOfVertices; i++)
                    points.Add(polyline.GetPoint3dAt(i));
                break;
            case Polyline3d polyline3d:
                foreach (ObjectId vertexId in polyline3d)
                {
                    if (vertexId.GetObject(OpenMode.ForRead) is PolylineVertex3d vertex)
                        points.Add(vertex.Position);
                }
                break;
            case Polyline2d polyline2d:
                foreach (ObjectId vertexId in polyline2d)
                {
                    if (vertexId.GetObject(OpenMode.ForRead) is Vertex2d vertex)
                        points.Add(vertex.Position);
                }
                break;
            // A line contributes only its two ends. Other entity types give no points and are
            // reported as dropped.
            case Line line:
                points.Add(line.StartPoint);
                points.Add(line.EndPoint);
                break;
        }
        return points;
    }

    private static bool RingPointsDiffer(ZonePoint first, ZonePoint last) =>
        Math.Abs(first.X - last.X) > RingClosureTolerance || Math.Abs(first.Y - last.Y) > RingClosureTolerance;
    // --- Zone (continued) ---

    private static IEnumerable<IEnumerable<ZonePoint>> ToClosedZoneRings(
        IReadOnlyList<IReadOnlyList<Point2dDto>> rings)
    {
        // Null and empty rings are skipped. A single-point ring is closed into two identical
        // points.
        foreach (var ring in rings.Where(r => r != null && r.Count > 0))
        {
            var points = ring.Select(p => new ZonePoint(p.X, p.Y, 0.0)).ToList();
            var first = points[0];
            var last = points[^1];
            // Closure is tested only in plan within 1e-6. Every point gets Z = 0, so these rings
            // carry no elevation.
            if (RingPointsDiffer(first, last))
                points.Add(first);
            yield return points;
        }
    }

    public IReadOnlyList<FeatureLineHandle> RunZoneStrategy(
        SurfaceHandle zoneSurface,
        BlockLots blockLots,
        string exportName,
        bool useZoneHighCentralPoints = false,
        bool addZoneCogoPoints = false)
    {
        var adapter = GetAdapter(zoneSurface);
        if (adapter == null) return new List<FeatureLineHandle>();

        // Track for cleanup after the zone is fully processed.
        if (!ZoneStateManager.ZoneSurfaces.TryGetValue(exportName, out var zoneSurfaces))
        {
            zoneSurfaces = new List<SurfaceHandle>();
            ZoneStateManager.ZoneSurfaces[exportName] = zoneSurfaces;
        }
        zoneSurfaces.Add(zoneSurface);

        var candidates = SelectAdjacentLotLineCandidates(blockLots);
        var limitHandles = ResolveLimitOfGradeHandles(blockLots.LimitOfGradeHandles);

        // A line the surface rejected as a breakline must not bound a zone panel: the accepted
        // lines and the rejected ones are handed to the strategy separately.
        var skippedByLimitHandles = AddLimitOfGradeBreaklines(adapter, limitHandles);
        // Limit-of-grade lines go in before adjacent lot lines. Each call reads the adapter's
        // SkippedBreaklines after its own add, so both skipped sets come from the adapter as it
        // stands at that point.
        var skippedByAdjacentLotLines = AddAdjacentLotLineBreaklines(adapter, candidates);

        var limitPoints = ReadFeatureLinePoints(
            KeepAddedBreaklines(limitHandles, h => IdFromTag(h.Tag), skippedByLimitHandles, "limit-of-grade", out var limitDropped));
        var addedCandidates = KeepAddedBreaklines(
            candidates, c => IdFromTag(c.Line.Tag), skippedByAdjacentLotLines, "adjacent-lot-line", out var candidatesDropped);
        // Rejected lot lines and limit lines are handed to the strategy as a separate list, so it
        // can tell a line the surface refused from one that was never offered.
        var droppedPoints = candidatesDropped
            .Select(c => c.Points)
            .Concat(ReadFeatureLinePoints(limitDropped))
            .ToList();

        IZonePreparationStrategy strategy = ZoneStrategyFactory.Create(
            ZonePreparationMode.FeatureLines,
            adapter,
            exportName,
            useZoneHighCentralPoints,
            addZoneCogoPoints,
            limitPoints,
            addedCandidates.Select(c => c.Points).ToList(),
            _log,
            droppedPoints);

        IReadOnlyList<FeatureLineHandle> featureLineHandles;
        try
        {
            featureLineHandles = strategy.Execute(blockLots)
                .Where(h => !h.IsNull)
                .ToList();
        }
        finally
        {
            // Even when the run throws partway, what was skipped before the throw is still evidence.
            TrackSkippedBreaklines(adapter.SkippedBreaklines);
        }

        // The check runs only after the strategy finishes. It throws when any expected vertex is
        // missing, and the exception leaves this method after the skipped breaklines have already
        // been tracked.
        if (useZoneHighCentralPoints)
            VerifyHighCentralVertices(zoneSurface, blockLots, exportName);

        return featureLineHandles;
    }

    public void AddLimitOfGradeBreaklines(
        SurfaceHandle surface,
        IEnumerable<string> limitOfGradeHandles,
        IReadOnlyList<FeatureLineHandle> alreadyAddedFeatureLines)
    {
        var adapter = GetAdapter(surface);
        if (adapter == null) return;

        var limitHandles = ResolveLimitOfGradeHandles(limitOfGradeHandles?.ToList());
        if (limitHandles.Count == 0) return;

        // Handles already added as breaklines (compared by object id). Only the ones skipped
        // there still need adding.
        var alreadyAddedIds = new HashSet<ObjectId>(
            (alreadyAddedFeatureLines ?? Array.Empty<FeatureLineHandle>())
                .Where(h => !h.IsNull)
                .Select(h => IdFromTag(h.Tag))
                .Where(id => !id.IsNull && !_skippedBreaklines.ContainsKey(id)));

        var toAdd = limitHandles
            .Where(h => !alreadyAddedIds.Contains(IdFromTag(h.Tag)))
            .ToList();

        _log.Info(
            $"\nSurface step: main-limit-of-grade-breaklines-resolved. Handles: {limitHandles.Count}, " +
            $"AlreadySuccessfullyAdded: {limitHandles.Count - toAdd.Count}, ToAdd: {toAdd.Count}.");

        // This goes to the private overload, which records new skips but whose returned set is
        // ignored here.
        AddLimitOfGradeBreaklines(adapter, toAdd);
    }

    /// <summary>
    /// Resolves limit of grading handle strings to feature line handles, dropping the ones
    /// that do not resolve.
    /// </summary>
    private static List<FeatureLineHandle> ResolveLimitOfGradeHandles(List<string> limitOfGradeHandles)
    {
        if (limitOfGradeHandles == null || limitOfGradeHandles.Count == 0)
            return new List<FeatureLineHandle>();

        return limitOfGradeHandles
            .Select(handle =>
                ObjectHelpers.TryGetObjectIdFromHandle(handle, out var id) ? new FeatureLineHandle(id) : FeatureLineHandle.Null)
            .Where(h => !h.IsNull)
            .ToList();
    }

    /// <summary>
    /// Adds feature lines as breaklines on a surface. Returns the set of ids that could not be
    /// added, because the surface rejected the object or filtered it out.
    /// </summary>
    private HashSet<ObjectId> AddLimitOfGradeBreaklines(
        CivilSurfaceAdapter adapter,
        List<FeatureLineHandle> handles)
    {
        var skipped = new HashSet<ObjectId>();
        if (handles == null || handles.Count == 0) return skipped;
        try
        {
            adapter.AddBreaklinesFromFeatureLines(handles);
        }
        finally
        {
            // Tracking runs before the local set is built. If the add throws, the exception still
            // leaves the method after the finally, and skips are recorded gateway-wide either way.
            TrackSkippedBreaklines(adapter.SkippedBreaklines);
            foreach (var entry in adapter.SkippedBreaklines)
            {
                if (entry != null && !entry.Id.IsNull)
                    skipped.Add(entry.Id);
            }
        }
        return skipped;
    }

    /// <summary>
    /// Keeps the entries whose breakline the surface accepted; an entry is dropped when its
    /// feature line was among the skipped ones. <paramref name="dropped"/> receives the rejected
    /// entries.
    /// </summary>
    private List<T> KeepAddedBreaklines<T>(List<T> entries, Func<T, ObjectId> idOf,
        HashSet<ObjectId> skippedByThisAdd, string what, out List<T> dropped)
    {
        dropped = new List<T>();
        if (entries == null || entries.Count == 0) return new List<T>();
        var skipped = skippedByThisAdd ?? new HashSet<ObjectId>();
        var added = new List<T>();
        foreach (var entry in entries)
        {
            // Entries are matched by the id of their feature line, so two candidates for one line
            // are kept or dropped together.
            if (skipped.Contains(idOf(entry))) dropped.Add(entry);
            else added.Add(entry);
        }
        if (dropped.Count > 0)
        {
            _log.Info(
                $"\nSurface step: zone-{what}-suppression-filtered. Kept: {added.Count}, " +
                $"Dropped: {dropped.Count} (breakline rejected -- the zone keeps its own side there).");
        }
        return added;
    }

    private static void AppendPoint(List<ZonePoint> dense, Point3d p)
    {
        var last = dense.Count > 0 ? dense[^1] : null;
        // Consecutive points within 1e-9 in plan are merged. Z is ignored, so a repeated XY keeps
        // the first Z.
        if (last != null && Math.Abs(last.X - p.X) < 1e-9 && Math.Abs(last.Y - p.Y) < 1e-9)
            return;
        dense.Add(new ZonePoint(p.X, p.Y, p.Z));
    }

    /// <summary>
    /// Coarse pre-filter: whether any zone ring point lies within
    /// <see cref="AdjacentLotLineCoarseProximity"/> of the lot line in plan.
    /// </summary>
    private static bool IsPlausiblyOnZoneEdge(
        List<List<ZonePoint>> rings, IReadOnlyList<ZonePoint> line)
    {
        if (line == null || line.Count < 2) return false;
        foreach (var ring in rings)
        {
            foreach (var p in ring)
            {
                for (int i = 0; i < line.Count - 1; i++)
                {
                    // Any single ring point within 8 of any segment admits the line to the finer
                    // count. This only screens lines out cheaply and is not the on-edge test.
                    if (PlanDistanceToSegment(p, line[i], line[i + 1]) <= AdjacentLotLineCoarseProximity)
                        return true;
                }
            }
        }
        return false;
    }

    private static double PlanDistanceToSegment(ZonePoint p, ZonePoint a, ZonePoint b)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        var den = dx * dx + dy * dy;
        // When a and b coincide, the segment is treated as a point and the distance is to a.
        if (den <= 1e-12) return Math.Sqrt((p.X - a.X) * (p.X - a.X) + (p.Y - a.Y) * (p.Y - a.Y));
        var t = ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / den;
        // t is clamped so the distance is measured to the nearest point on the segment, not on the
        // infinite line. Example: a(0,0), b(10,0), p(12,3) gives t = 1.2, clamped to 1, so the
        // distance is √(4+9) ≈ 3.61.
        t = Math.Max(0.0, Math.Min(1.0, t));
        var ex = p.X - (a.X + t * dx);
        var ey = p.Y - (a.Y + t * dy);
        return Math.Sqrt(ex * ex + ey * ey);
    }

    // --- Zone adjacent lot lines --------------------------------------------------

    /// <summary>
    /// The point sequence the breakline gets, plus where that sequence came from.
    /// </summary>
    /// <param name="objectId">The feature line to densify.</param>
    /// <param name="piPoints">The captured points. Returned untouched when neither densifying method works.</param>
    /// <param name="source">
    /// "gecurve" or "explode" when the line was densified, "pi-points" when it was not.
    /// </param>
    /// <remarks>
    /// Densifying the line keeps the breakline on a curved lot line close to the real curve
    /// instead of running chord to chord across every arc.
    /// </remarks>
    internal static IReadOnlyList<ZonePoint> DensifyFeatureLine(
        ObjectId objectId, IReadOnlyList<ZonePoint> piPoints, out string source)
    {
        source = "pi-points";
        if (!(objectId.GetObject(OpenMode.ForRead) is FeatureLine featureLine))
            return piPoints;

        // The exact geometry first, the segment-by-segment approximation second, the given
        // points last.
        var dense = DensifyByGeCurve(featureLine);
        // Fewer than two points does not count as a result, so the next method is tried.
        if (dense != null && dense.Count >= 2)
        {
            source = "gecurve";
            return dense;
        }

        dense = DensifyByExplode(featureLine);
        if (dense != null && dense.Count >= 2)
        {
            source = "explode";
            return dense;
        }

        return piPoints;
    }

    /// <summary>
    /// Densifies from the feature line's geometry curve: a composite curve is read piece by
    /// piece, each piece's own geometry verbatim. Returns null when the curve cannot be read.
    /// </summary>
    private static List<ZonePoint> DensifyByGeCurve(FeatureLine featureLine)
    {
        Curve3d whole = null;
        Curve3d[] pieces = null;
        try
        {
            whole = featureLine.GetGeCurve();
            if (whole is null) return null;

            pieces = whole is CompositeCurve3d composite ? composite.GetCurves() : new[] { whole };
            if (pieces is null || pieces.Length == 0) return null;

            var dense = new List<ZonePoint>();
            foreach (var piece in pieces)
            {
                if (piece is not null)
                    AppendPiece(piece, dense);
            }
            return dense;
        }
        catch (Exception)
        {
            return null;
        }
        finally
        {
            if (pieces is not null)
            {
                foreach (var piece in pieces)
                {
                    // The whole curve is skipped here because, for a single-piece curve, the array
                    // holds the same instance, and it is disposed just below.
                    if (piece is not null && !ReferenceEquals(piece, whole) && !piece.IsDisposed)
                        piece.Dispose();
                }
            }
            if (whole is not null && !whole.IsDisposed) whole.Dispose();
        }
    }

    /// <summary>
    /// Explode, the fallback: samples every curve the feature line explodes into, then
    /// disposes the exploded fragments. Returns null when the explode fails.
    /// </summary>
    private static List<ZonePoint> DensifyByExplode(FeatureLine featureLine)
    {
        var exploded = new DBObjectCollection();
        try
        {
            featureLine.Explode(exploded);
            var dense = new List<ZonePoint>();

            foreach (var fragment in exploded)
            {
                if (!(fragment is Curve curve)) continue;
                AppendCurveSamples(curve, dense);
            }
            return dense;
        }
        catch (Exception)
        {
            return null;
        }
        finally
        {
            foreach (var fragment in exploded)
            {
                if (fragment is DBObject dbObj && !dbObj.IsDisposed) dbObj.Dispose();
            }
            exploded.Dispose();
        }
    }

    /// <summary>
    /// Samples an exploded fragment's shape: a line contributes its endpoints, any other curve
    /// points spaced along its length plus its end point.
    /// </summary>
    private static void AppendCurveSamples(Curve curve, List<ZonePoint> dense)
    {
        try
        {
            if (curve is Line ln)
            {
                AppendPoint(dense, ln.StartPoint);
                AppendPoint(dense, ln.EndPoint);
                return;
            }
            var len = curve.GetDistanceAtParameter(curve.EndParam);
            // A zero-length curve contributes nothing.
            if (len <= 0) return;
            // Example: a length of 3.2 gives n = 7, sampled at 0, 3.2/7, and so on up to 6·3.2/7,
            // and the end point is added after the loop. n is clamped to 1..4096.
            var n = (int)Math.Ceiling(len / AdjacentLotLineArcSampleSpacing);
            n = Math.Max(1, Math.Min(MaxSamplesPerExplodedCurve, n));
            for (var i = 0; i < n; i++)
                AppendPoint(dense, curve.GetPointAtDist(len * i / n));
            AppendPoint(dense, curve.EndPoint);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Appends one geometry piece's points: a non-arc piece's own two endpoints; an arc piece
    /// evaluated across its own interval at the sample spacing. `GetInterval()` is used rather
    /// than 0/2pi so the tessellation follows the arc's real parameter range.
    /// </summary>
    private static void AppendPiece(Curve3d part, List<ZonePoint> dense)
    {
        if (!(part is CircularArc3d arc))
        {
            AppendPoint(dense, part.StartPoint);
            AppendPoint(dense, part.EndPoint);
            return;
        }
        // Example: radius 10 and sweep pi/2 give an arc length of about 15.71. At 0.5 spacing that
        // means n = 32, and the loop evaluates 33 points including both ends. n is clamped to
        // 1..256.
        var interval = part.GetInterval();
        var a = interval.LowerBound;
        var b = interval.UpperBound;
        var sweep = Math.Abs(b - a);
        var n = (int)Math.Ceiling(arc.Radius * sweep / AdjacentLotLineArcSampleSpacing);
        n = Math.Max(1, Math.Min(MaxArcSamplesPerPiece, n));
        // The loop runs i <= n, so both arc ends are included. Where they repeat the previous
        // piece's end, AppendPoint drops the duplicate.
        for (var i = 0; i <= n; i++)
            AppendPoint(dense, part.EvaluatePoint(a + (b - a) * i / n));
    }

    /// <summary>
    /// Resolves the payload's adjacent lot line handles against this zone's outline and keeps
    /// the lines that lie on its edge (at least <see cref="MinRingPointsOnAdjacentLotLine"/>
    /// ring points on the line). Lines whose elevation is unresolved are left out. The
    /// selection is logged; any failure yields an empty list.
    /// </summary>
    private List<AdjacentLotLineCandidate> SelectAdjacentLotLineCandidates(BlockLots blockLots)
    {
        var result = new List<AdjacentLotLineCandidate>();
        try
        {
            var handles = blockLots?.AdjacentLotLineHandles;
            if (handles == null || handles.Count == 0)
            {
                _log.Info("\nSurface step: zone-adjacent-lot-lines-none. No handles in the payload.");
                return result;
            }
            var rings = ZoneGeometryBuilder.GetClosedBoundaries(blockLots);
            if (rings.Count == 0)
            {
                _log.Info("\nSurface step: zone-adjacent-lot-lines-skip. Zone has no boundary ring.");
                return result;
            }
            var touching = SelectAdjacentLotLines(handles, rings, out int resolvedCount, out int nearbyCount,
                out var unresolvedElevationReports)
                .Where(c => c.RingPointsOnLine > 0)
                .ToList();
            // A line touched by only one ring point is dropped: at least two ring points must lie
            // on it.
            var onEdge = touching.Where(c => c.RingPointsOnLine >= MinRingPointsOnAdjacentLotLine).ToList();
            var ringPointTotal = rings.Sum(r => r.Count);
            // The coverage figure is for the log only. The on-edge list is rebuilt for each ring
            // point counted.
            var coveredRingPoints = rings.Sum(ring => ring.Count(p =>
                ZoneGeometryBuilder.IsOnAnyBoundary(p, onEdge.Select(c => c.Points).ToList())));
            _log.Info(
                $"\nSurface step: zone-adjacent-lot-lines-selected. Handles: {handles.Count}, " +
                $"Resolved: {resolvedCount}, CoarseNear: {nearbyCount}, " +
                $"UnresolvedElevation: {unresolvedElevationReports.Count}, " +
                $"Touching: {touching.Count}, OnEdge: {onEdge.Count} " +
                $"(dropped {touching.Count - onEdge.Count} touching at a single point). " +
                $"Ring points covered: {coveredRingPoints}/{ringPointTotal}.");
            if (unresolvedElevationReports.Count > 0)
            {
                _log.Info(
                    $"\nSurface step: zone-adjacent-lot-lines-unresolved-elevation. " +
                    $"Left out of the zone surface: {unresolvedElevationReports.Count} " +
                    $"line(s) whose grading produced no elevation.");
                foreach (var report in unresolvedElevationReports.Take(10))
                    _log.Info($"\n  zone-adjacent-lot-line-unresolved. {report}");
            }
            foreach (var candidate in onEdge.OrderByDescending(c => c.RingPointsOnLine).Take(10))
            {
                _log.Info(
                    $"\n  zone-adjacent-lot-line. Handle: {candidate.Handle}, " +
                    $"Geometry: {candidate.GeometrySource}, PiPoints: {candidate.PiPointCount}, " +
                    $"LinePoints: {candidate.Points.Count}, RingPointsOnLine: {candidate.RingPointsOnLine}.");
            }
            foreach (var candidate in touching.Where(c => c.RingPointsOnLine < MinRingPointsOnAdjacentLotLine).Take(10))
            {
                _log.Info(
                    $"\n  zone-adjacent-lot-line-dropped. Handle: {candidate.Handle}, " +
                    $"RingPointsOnLine: {candidate.RingPointsOnLine} (needs {MinRingPointsOnAdjacentLotLine}, " +
                    $"tolerance {AdjacentLotLineOnRingTolerance:F1} ft). Nearest ring points: " +
                    $"{DescribeNearestRingPoints(rings, candidate.Points)}.");
            }
            return onEdge;
        }
        catch (Exception ex)
        {
            _log.Info($"\nSurface step: zone-adjacent-lot-lines-error. {ex.GetType().Name}: {ex.Message}");
            return result;
        }
    }

    /// <summary>
    /// The nearest zone ring points to a line, with their plan distance from it -- a
    /// diagnostic for a dropped lot line.
    /// </summary>
    private static string DescribeNearestRingPoints(
        List<List<ZonePoint>> rings, IReadOnlyList<ZonePoint> line)
    {
        if (line == null || line.Count < 2) return "n/a";
        var nearest = rings.SelectMany(r => r).Where(p => p != null)
            .Select(p => new { p, d = Enumerable.Range(0, line.Count - 1)
                .Min(i => PlanDistanceToSegment(p, line[i], line[i + 1])) })
            .OrderBy(x => x.d).Take(DroppedLotLineRingPointsReported)
            .Select(x => $"({x.p.X:F2}, {x.p.Y:F2}) {x.d:F3} ft");
        return string.Join("; ", nearest);
    }

    /// <summary>
    /// One lot line on the way through this zone: where its geometry came from, how many ring
    /// points landed on it, and the densified points that go on to the breakline.
    /// </summary>
    private sealed class AdjacentLotLineCandidate
    {
        internal string Handle;
        internal FeatureLineHandle Line;
        internal IReadOnlyList<ZonePoint> Points;
        internal int RingPointsOnLine;
        internal string GeometrySource;
        internal int PiPointCount;
    }

    /// <summary>
    /// Adds the zone's admitted lot lines as breaklines and returns the set of ids the
    /// surface rejected or filtered out.
    /// </summary>
    private HashSet<ObjectId> AddAdjacentLotLineBreaklines(
        CivilSurfaceAdapter adapter,
        List<AdjacentLotLineCandidate> candidates)
    {
        var skipped = new HashSet<ObjectId>();
        if (adapter == null || candidates == null || candidates.Count == 0) return skipped;
        try
        {
            skipped = AddLimitOfGradeBreaklines(
                adapter, candidates.Select(c => c.Line).ToList());
            var added = candidates.Count(c => !skipped.Contains(IdFromTag(c.Line.Tag)));
            _log.Info(
                $"\nSurface step: zone-adjacent-lot-line-breaklines-complete. " +
                $"Added: {added} of {candidates.Count}" +
                (added < candidates.Count ? " (rest rejected -- see breaklines-skip above)" : "") + ".");
        }
        catch (Exception ex) when (ex is not ExportCancelledException)
        {
            _log.Info($"\nSurface step: zone-adjacent-lot-line-breaklines-failed. {ex.GetType().Name}: {ex.Message}");
        }
        return skipped;
    }

    private static List<AdjacentLotLineCandidate> SelectAdjacentLotLines(
        List<string> handles, List<List<ZonePoint>> rings,
        out int resolvedCount, out int nearbyCount, out List<string> unresolvedElevationReports)
    {
        var result = new List<AdjacentLotLineCandidate>();
        resolvedCount = 0; nearbyCount = 0;
        unresolvedElevationReports = new List<string>();
        foreach (var handle in handles ?? new List<string>())
        {
            if (!ObjectHelpers.TryGetObjectIdFromHandle(handle, out var id)) continue;
            var featureLineHandle = new FeatureLineHandle(id);
            var sourceLines = ReadFeatureLinePoints(new List<FeatureLineHandle> { featureLineHandle });
            if (sourceLines.Count == 0) continue;

            resolvedCount++;
            // Only the first point list is tested, because exactly one handle was read.
            if (!IsPlausiblyOnZoneEdge(rings, sourceLines[0])) continue;
            nearbyCount++;
            // A line that still carries an unresolved elevation is left out of the adjacent set.
            var unresolved = LORDETEC.Civil3D.Common.Wrappers.UnresolvedElevationGate.Inspect(sourceLines[0]);
            if (unresolved.HasUnresolved)
            {
                unresolvedElevationReports.Add($"{handle}: {unresolved.Detail} [{DescribeReconciliation(id)}]");
                continue;
            }
            var points = DensifyFeatureLine(id, sourceLines[0], out var geometrySource);
            var reference = new List<IReadOnlyList<ZonePoint>> { points };
            // The ring points are counted against the densified points, so a curved lot line is
            // matched along its arc rather than along its chords.
            var onLine = rings.Sum(ring =>
                ring.Count(p => ZoneGeometryBuilder.IsOnAnyBoundary(p, reference)));
            result.Add(new AdjacentLotLineCandidate
            {
                Handle = handle,
                Line = featureLineHandle,
                Points = points,
                RingPointsOnLine = onLine,
                GeometrySource = geometrySource,
                PiPointCount = sourceLines[0].Count,
            });
        }

        return result;
    }

    /// <summary>
    /// Describes whether the feature line was reconciled in this export, and whether its
    /// elevation is still unresolved.
    /// </summary>
    private static string DescribeReconciliation(ObjectId featureLineId)
    {
        if (GradingStateManager.UnresolvedElevationFeatureLineIds.Contains(featureLineId))
            return "reconciled, still unresolved";
        if (GradingStateManager.ReconciledFeatureLineIds.Contains(featureLineId))
            return "reconciled this export";
        return "not reconciled in this export";
    }

    private static List<IReadOnlyList<ZonePoint>> ReadFeatureLinePoints(List<FeatureLineHandle> handles)
    {
        var result = new List<IReadOnlyList<ZonePoint>>();
        if (handles == null) return result;

        foreach (var handle in handles)
        {
            var id = IdFromTag(handle.Tag);
            if (id.IsNull) continue;
            if (!(id.GetObject(OpenMode.ForRead) is FeatureLine featureLine)) continue;

            using var flPoints = featureLine.GetPoints(FeatureLinePointType.AllPoints);
            if (flPoints == null || flPoints.Count < 2) continue;

            var points = new List<ZonePoint>(flPoints.Count);
            for (int i = 0; i < flPoints.Count; i++)
                points.Add(new ZonePoint(flPoints[i].X, flPoints[i].Y, flPoints[i].Z));
            result.Add(points);
        }
        return result;
    }

    // --- Central point verification -----------------------------------------------

    private void VerifyHighCentralVertices(
        SurfaceHandle zoneSurface,
        BlockLots blockLots,
        string exportName)
    {
        // Entries with fewer than three coordinates are skipped, not reported. With no entries the
        // check records "verified" with expected = 0.
        var expected = (blockLots?.ZoneHighCentralPoints ?? new List<ZoneHighCentralPointEntry>())
            .Where(entry => entry?.Point != null && entry.Point.Count >= 3)
            .Select(entry => new Point3d(entry.Point[0], entry.Point[1], entry.Point[2]))
            .ToList();

        var surfaceId = IdFromTag(zoneSurface.Tag);
        var tin = (surfaceId.GetObject(OpenMode.ForRead) as TinSurface)
            ?? throw new InvalidOperationException("Zone surface is unavailable for central-point verification.");

        var mismatches = new List<string>();
        foreach (var point in expected)
        {
            try
            {
                // FindVertexAtXY returns the nearest TIN vertex. The test compares X, Y and Z
                // separately against 0.0001, so a vertex that lands 0.0002 away on any axis counts
                // as a mismatch.
                var location = tin.FindVertexAtXY(point.X, point.Y).Location;
                if (Math.Abs(location.X - point.X) > HighCentralVertexTolerance ||
                    Math.Abs(location.Y - point.Y) > HighCentralVertexTolerance ||
                    Math.Abs(location.Z - point.Z) > HighCentralVertexTolerance)
                    mismatches.Add($"expected=({point.X:0.###},{point.Y:0.###},{point.Z:0.###}),actual=({location.X:0.###},{location.Y:0.###},{location.Z:0.###})");
            }
            catch (Exception ex)
            {
                mismatches.Add($"expected=({point.X:0.###},{point.Y:0.###},{point.Z:0.###}),error={ex.GetType().Name}:{ex.Message}");
            }
        }

        var diagnostic = new Dictionary<string, object>
        {
            ["exportName"] = exportName ?? string.Empty,
            ["surfaceName"] = tin.Name ?? string.Empty,
            ["surfaceHandle"] = surfaceId.Handle.ToString(),
            ["expected"] = expected.Count,
            ["matched"] = expected.Count - mismatches.Count,
            ["tolerance"] = HighCentralVertexTolerance,
            ["mismatches"] = mismatches,
        };
        // The breadcrumb is recorded before the throw, so a failed check still leaves its full
        // mismatch list behind.
        Civil3dE2EEventSink.RecordCrashBreadcrumb(
            mismatches.Count == 0
                ? "surface-high-central-vertices-verified"
                : "surface-high-central-vertices-invalid",
            diagnostic);
        if (mismatches.Count > 0)
        {
            throw new InvalidOperationException(
                $"Zone surface '{tin.Name}' is missing {mismatches.Count} of {expected.Count} expected high-central vertices.");
        }
    }

    // --- Surface labels ---

    public ILabelDedupContext CreateDedupContext() => new CivilLabelDedupContext();

    public void AddSpotElevationLabels(
        SurfaceHandle surface,
        IReadOnlyList<FeatureLineHandle> featureLines,
        StyleHandle labelStyle,
        StyleHandle markerStyle,
        StyleHandle drainageMarkerStyle,
        bool addSpotLabels,
        bool addDrainageLabels,
        ILabelDedupContext dedup)
    {
        var flList = ResolveFeatureLines(featureLines);
        // Any other ILabelDedupContext casts to null, and labeling then runs without dedup sets.
        var ctx = dedup as CivilLabelDedupContext;
        var excluded = GetExcludedForSpot();
        var sw = Stopwatch.StartNew();
        SurfaceLabelManager.AddSpotElevationLabels(
            IdFromTag(surface.Tag), flList,
            IdFromTag(labelStyle.Tag), IdFromTag(markerStyle.Tag), IdFromTag(drainageMarkerStyle.Tag),
            addSpotLabels, addDrainageLabels,
            ctx?.LabeledXYZ, ctx?.LabeledXY,
            excluded);
        sw.Stop();
        _log.Info(
            $"\nSurface step: labels-spot-complete. DurationMs: {sw.ElapsedMilliseconds}, " +
            $"FeatureLines: {flList.Count}, SkippedBreaklinesExcluded: {_skippedBreaklines.Count}.");
    }

    public void AddSurfaceSlopeLabels(
        SurfaceHandle surface,
        IReadOnlyList<FeatureLineHandle> featureLines,
        StyleHandle slopeLabelStyle,
        ILabelDedupContext dedup)
    {
        var flList = ResolveFeatureLines(featureLines);
        var ctx = dedup as CivilLabelDedupContext;
        var excluded = GetExcludedForSlope();
        var sw = Stopwatch.StartNew();
        SurfaceLabelManager.AddSurfaceSlopeLabels(
            IdFromTag(surface.Tag), flList, IdFromTag(slopeLabelStyle.Tag),
            ctx?.LabeledSegments,
            excluded);
        sw.Stop();
        _log.Info(
            $"\nSurface step: labels-slope-complete. DurationMs: {sw.ElapsedMilliseconds}, " +
            $"FeatureLines: {flList.Count}, SkippedBreaklinesExcluded: {_skippedBreaklines.Count}.");
    }

    public void AddSpotElevationLabelsForZoneBoundary(
        SurfaceHandle surface,
        IReadOnlyList<IReadOnlyList<ZonePoint>> boundaryRings,
        StyleHandle labelStyle,
        StyleHandle markerStyle,
        StyleHandle drainageMarkerStyle,
        bool addSpotLabels,
        bool addDrainageLabels,
        ILabelDedupContext dedup)
    {
        var ctx = dedup as CivilLabelDedupContext;
        var sw = Stopwatch.StartNew();
        SurfaceLabelManager.AddSpotElevationLabelsForZoneBoundary(
            IdFromTag(surface.Tag), ToPoint3dRings(boundaryRings),
            IdFromTag(labelStyle.Tag), IdFromTag(markerStyle.Tag), IdFromTag(drainageMarkerStyle.Tag),
            addSpotLabels, addDrainageLabels,
            ctx?.LabeledXYZ, ctx?.LabeledXY);
        sw.Stop();
        _log.Info($"\nSurface step: labels-spot-zone-boundary-complete. DurationMs: {sw.ElapsedMilliseconds}.");
    }

    public void AddSurfaceSlopeLabelsForZoneBoundary(
        SurfaceHandle surface,
        IReadOnlyList<IReadOnlyList<ZonePoint>> boundaryRings,
        StyleHandle slopeLabelStyle,
        ILabelDedupContext dedup)
    {
        var ctx = dedup as CivilLabelDedupContext;
        var sw = Stopwatch.StartNew();
        SurfaceLabelManager.AddSlopeLabelsForZoneBoundary(
            IdFromTag(surface.Tag), ToPoint3dRings(boundaryRings),
            IdFromTag(slopeLabelStyle.Tag),
            ctx?.LabeledSegments);
        sw.Stop();
        _log.Info($"\nSurface step: labels-slope-zone-boundary-complete. DurationMs: {sw.ElapsedMilliseconds}.");
    }

    /// <summary>
    /// Null rings become empty point lists rather than being removed, so the ring count passed on
    /// matches the input.
    /// </summary>
    private static List<List<Point3d>> ToPoint3dRings(IReadOnlyList<IReadOnlyList<ZonePoint>> rings) =>
        (rings ?? new List<IReadOnlyList<ZonePoint>>())
            .Select(r => (r ?? new List<ZonePoint>()).Select(p => new Point3d(p.X, p.Y, p.Z)).ToList())
            .ToList();

    // --- Private helpers ---

    /// <summary>
    /// Resolves a SurfaceHandle to a CivilSurfaceAdapter, caching the result by ObjectId.
    /// Returns null if the handle is null or the object cannot be opened as a TinSurface.
    /// </summary>
    private CivilSurfaceAdapter GetAdapter(SurfaceHandle handle)
    {
        var id = IdFromTag(handle.Tag);
        if (id.IsNull) return null;
        if (_adapterCache.TryGetValue(id, out var cached)) return cached;
        // The surface is opened for write, and the adapter built on it is reused for every later
        // call with this id on this gateway.
        var surface = id.GetObject(OpenMode.ForWrite) as TinSurface;
        if (surface == null) return null;
        var adapter = new CivilSurfaceAdapter(surface, _log);
        _adapterCache[id] = adapter;
        return adapter;
    }

    private static readonly RXClass FeatureLineClass = RXObject.GetClass(typeof(FeatureLine));

    /// <summary>
    /// Keyed by the list instance, not its contents. A caller that passes the same list object
    /// again reuses the ids resolved the first time, and the table drops an entry once its list is
    /// collected.
    /// </summary>
    private readonly ConditionalWeakTable<IReadOnlyList<FeatureLineHandle>, List<ObjectId>> _flCache =
        new ConditionalWeakTable<IReadOnlyList<FeatureLineHandle>, List<ObjectId>>();

    // Not derived from `_skippedBreaklines` each call: the exclusion sets are memoized for the
    // life of this gateway, and `TrackSkippedBreaklines` folds new ids in on the same path that
    // inserts them.
    private HashSet<ObjectId> _excludedForSpot;
    private HashSet<ObjectId> _excludedForSlope;

    private readonly Dictionary<ObjectId, CivilSurfaceAdapter> _adapterCache =
        new Dictionary<ObjectId, CivilSurfaceAdapter>();

    // Feature lines excluded from every label pass through ExcludeFromLabeling. Unioned into
    // both exclusion sets.
    private readonly HashSet<ObjectId> _excludedFromAllLabeling = new HashSet<ObjectId>();

    // Borders extracted from a road tie-in source surface, keyed by handle -- two zone
    // surfaces tying in against the same road must not each re-extract its border.
    private readonly Dictionary<string, List<List<ZonePoint>>> _roadBorderCache =
        new Dictionary<string, List<List<ZonePoint>>>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Builds the spot label exclusion set (setback, curb and swale feature lines, skipped
    /// breaklines and lines excluded from labeling) once and reuses it for every later call.
    /// </summary>
    private HashSet<ObjectId> GetExcludedForSpot()
    {
        // Built once and then kept. Setback, curb and swale lines are read from
        // GradingStateManager only on the first call, so lines registered there later are not
        // picked up. Skipped breaklines and ExcludeFromLabeling ids still reach the set through
        // their own paths.
        if (_excludedForSpot != null) return _excludedForSpot;
        var set = new HashSet<ObjectId>();
        foreach (var list in GradingStateManager.SetbackFeatureline.Values) AddAll(set, list);
        foreach (var list in GradingStateManager.CurbsFeatureline.Values)   AddAll(set, list);
        foreach (var list in GradingStateManager.SwalesFeatureline.Values)  AddAll(set, list);
        AddAll(set, _skippedBreaklines.Keys);
        AddAll(set, _excludedFromAllLabeling);
        _excludedForSpot = set;
        return _excludedForSpot;
    }

    private HashSet<ObjectId> GetExcludedForSlope()
    {
        // Same memoisation as the spot set. Swale lines are left out here, so swales can carry
        // slope labels but never spot labels.
        if (_excludedForSlope != null) return _excludedForSlope;
        var set = new HashSet<ObjectId>();
        foreach (var list in GradingStateManager.SetbackFeatureline.Values) AddAll(set, list);
        foreach (var list in GradingStateManager.CurbsFeatureline.Values)   AddAll(set, list);
        AddAll(set, _skippedBreaklines.Keys);
        AddAll(set, _excludedFromAllLabeling);
        _excludedForSlope = set;
        return _excludedForSlope;
    }

    /// <summary>
    /// Adds the supplied handles, resolved to ObjectIds, to the gateway's full labeling exclusion
    /// set, and to both cached derived sets when they have already been built.
    /// </summary>
    public void ExcludeFromLabeling(IEnumerable<string> handles)
    {
        if (handles == null) return;
        foreach (var handle in handles)
        {
            if (ObjectHelpers.TryGetObjectIdFromHandle(handle, out var id))
            {
                _excludedFromAllLabeling.Add(id);
                _excludedForSpot?.Add(id);
                // Both derived sets are updated only if they already exist. Otherwise they pick
                // the id up from _excludedFromAllLabeling when built.
                _excludedForSlope?.Add(id);
            }
        }
    }

    public void AddSpotElevationLabelsForHandles(
        SurfaceHandle surface,
        IEnumerable<string> handles,
        StyleHandle labelStyle,
        StyleHandle markerStyle,
        IRingSource boundary,
        ILabelDedupContext dedup)
    {
        var featureLines = ResolveHandleStrings(handles);
        // Nothing is labeled and nothing is logged when no handle resolves to a feature line.
        if (featureLines.Count == 0) return;
        var ctx = dedup as CivilLabelDedupContext;
        var sw = Stopwatch.StartNew();
        SurfaceLabelManager.AddSpotElevationLabelsForAllPoints(
            IdFromTag(surface.Tag), featureLines,
            IdFromTag(labelStyle.Tag), IdFromTag(markerStyle.Tag),
            boundary?.GetRings(),
            ctx?.LabeledXYZ);
        sw.Stop();
        _log.Info($"\nSurface step: labels-spot-grading-limit-resolved. DurationMs: {sw.ElapsedMilliseconds}, FeatureLines: {featureLines.Count}.");
    }

    public void AddSurfaceSlopeLabelsForHandles(
        SurfaceHandle surface,
        IEnumerable<string> handles,
        StyleHandle slopeLabelStyle,
        IRingSource boundary,
        ILabelDedupContext dedup)
    {
        var featureLines = ResolveHandleStrings(handles);
        if (featureLines.Count == 0) return;
        var ctx = dedup as CivilLabelDedupContext;
        var sw = Stopwatch.StartNew();
        SurfaceLabelManager.AddSlopeLabelsForAllPoints(
            IdFromTag(surface.Tag), featureLines, IdFromTag(slopeLabelStyle.Tag),
            boundary?.GetRings(),
            ctx?.LabeledSegments);
        sw.Stop();
        _log.Info($"\nSurface step: labels-slope-grading-limit-resolved. DurationMs: {sw.ElapsedMilliseconds}, FeatureLines: {featureLines.Count}.");
    }

    private List<FeatureLine> ResolveHandleStrings(IEnumerable<string> handles)
    {
        var result = new List<FeatureLine>();
        if (handles == null) return result;
        foreach (var handle in handles)
        {
            // Unresolved handles and non-feature-line objects are skipped without a log entry.
            if (!ObjectHelpers.TryGetObjectIdFromHandle(handle, out var id)) continue;
            if (!(id.GetObject(OpenMode.ForRead) is FeatureLine fl)) continue;
            result.Add(fl);
        }
        return result;
    }

    /// <summary>
    /// Resolves FeatureLine handles to live FeatureLine objects, caching the ids per handle list.
    /// </summary>
    private List<FeatureLine> ResolveFeatureLines(IReadOnlyList<FeatureLineHandle> handles)
    {
        if (handles == null) return new List<FeatureLine>();
        if (!_flCache.TryGetValue(handles, out var ids))
        {
            ids = handles.Where(handle => !handle.IsNull).Select(handle => IdFromTag(handle.Tag))
                .Where(id => !id.IsNull).ToList();
            // Null and unresolvable ids are filtered once when the entry is cached. The
            // FeatureLine check below runs on every call, because objects can change between
            // passes.
            _flCache.Add(handles, ids);
        }
        // Only actual FeatureLine objects are passed on to labeling.
        return ids.Select(id => id.GetObject(OpenMode.ForRead) as FeatureLine)
            .Where(featureLine => featureLine != null).ToList();
    }

    private void TrackSkippedBreaklines(IEnumerable<SurfaceBreaklineSkip> skippedBreaklines)
    {
        if (skippedBreaklines == null) return;
        foreach (var entry in skippedBreaklines)
        {
            if (entry == null) continue;
            if (!entry.Id.IsNull)
            {
                // Later skips of the same id overwrite earlier ones, so each breakline keeps only
                // its latest skip evidence.
                _skippedBreaklines[entry.Id] = entry;
                // A skipped breakline's own feature line is not labeled either; a set already
                // built picks the id up here.
                _excludedForSpot?.Add(entry.Id);
                _excludedForSlope?.Add(entry.Id);
            }
        }
    }

    private static void AddAll(HashSet<ObjectId> set, IEnumerable<ObjectId> items)
    {
        if (items == null) return;
        foreach (var id in items.Where(i => !i.IsNull)) set.Add(id);
    }

    // --- Inner types ---

    /// <summary>Holds the gateway's per-zone label dedup HashSets.</summary>
    private sealed class CivilLabelDedupContext : ILabelDedupContext
    {
        /// <summary>
        /// Entries are exact double tuples, so two points that differ only by rounding are both
        /// kept.
        /// </summary>
        public HashSet<(double X, double Y, double Z)> LabeledXYZ { get; } =
            new HashSet<(double, double, double)>();

        public HashSet<(double X, double Y)> LabeledXY { get; } =
            new HashSet<(double, double)>();

        /// <summary>
        /// Segments are stored as ordered pairs, so (a, b) and (b, a) are distinct entries.
        /// </summary>
        public HashSet<(Point2d, Point2d)> LabeledSegments { get; } =
            new HashSet<(Point2d, Point2d)>();
    }
}
