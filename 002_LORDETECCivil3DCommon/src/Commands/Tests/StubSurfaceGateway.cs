/*
 * Stands in for the surface gateway in tests and makes no host calls. Each gateway method adds its
 * arguments to a typed call list and appends a short text line to CallLog. Its return values are
 * built only from the arguments and from a few settings tests can change: MissingStyleNames,
 * FailingSurfaceNames, UnresolvableHoleHandles and ZoneStrategyResult. These settings are read
 * when each call is made, so a test must fill them before running the code under test. Nothing in
 * this class clears the recorded lists, so records from every call on one instance pile up in
 * order.
 */
using System.Collections.Generic;
using System.Linq;
using LORDETEC.Civil3D.Common.Commands.Contracts;
using LORDETEC.Civil3D.Common.Dtos;

namespace LORDETEC.Civil3D.Common.Commands.Tests;

/// <summary>
/// Implements <see cref="ISurfaceGateway"/> and records every
/// call into <see cref="CallLog"/> in order.
///
/// Each ISurfaceGateway method records both its typed list (e.g.
/// BreaklineCalls) and a human-readable line into CallLog. Tests that
/// only need typed access read the lists; tests that need the ordered
/// trace read CallLog.
/// </summary>
public sealed class StubSurfaceGateway : ISurfaceGateway
{
    /// <summary>
    /// Handles returned by EnsureStyle carry these tags, so a test can compare a handle's tag with
    /// a constant to see which StyleKind produced it.
    /// </summary>
    public const string SurfaceTag = "style:Surface";
    public const string SpotLabelTag = "style:SpotLabel";
    public const string SpotMarkerTag = "style:SpotMarker";
    public const string DrainageMarkerTag = "style:DrainageMarker";
    public const string SlopeLabelTag = "style:SlopeLabel";
    /// <summary>
    /// Tag of the single feature line in the default ZoneStrategyResult, so tests can tell that a
    /// handle came back from RunZoneStrategy.
    /// </summary>
    public const string ZoneFeatureLineTag = "fl:zone-from-strategy";

    /// <summary>
    /// Any StyleKind not listed maps to null, so EnsureStyle for such a kind returns a StyleHandle
    /// whose tag is null rather than StyleHandle.Null.
    /// </summary>
    public static string TagFor(StyleKind kind) => kind switch
    {
        StyleKind.Surface => SurfaceTag,
        StyleKind.SpotElevationLabel => SpotLabelTag,
        StyleKind.SpotElevationMarker => SpotMarkerTag,
        StyleKind.DrainageElevationMarker => DrainageMarkerTag,
        StyleKind.SlopeLabel => SlopeLabelTag,
        _ => null,
    };

    /// <summary>
    /// Each call record below keeps the arguments of one gateway call. Lists are stored as given
    /// unless the gateway method filtered them into a new list first, so a record can change if the
    /// caller later changes its list.
    /// </summary>
    public sealed class EnsureStyleCall
    {
        public string StyleName { get; }
        public StyleKind Kind { get; }
        public EnsureStyleCall(string n, StyleKind k) { StyleName = n; Kind = k; }
    }

    /// <summary>
    /// FeatureLines is the caller's list reference, kept unfiltered and uncopied.
    /// </summary>
    public sealed class BreaklineCall
    {
        public SurfaceHandle Surface { get; }
        public IReadOnlyList<FeatureLineHandle> FeatureLines { get; }
        public BreaklineCall(SurfaceHandle s, IReadOnlyList<FeatureLineHandle> f) { Surface = s; FeatureLines = f; }
    }

    public sealed class BoundaryCall
    {
        public SurfaceHandle Surface { get; }
        public IRingSource Rings { get; }
        public BoundaryCall(SurfaceHandle s, IRingSource r) { Surface = s; Rings = r; }
    }

    /// <summary>
    /// Handles holds the filtered list built by AddLimitOfGradeBreaklines, while
    /// AlreadyAddedFeatureLines is the caller's reference as passed.
    /// </summary>
    public sealed class LimitOfGradeBreaklineCall
    {
        public SurfaceHandle Surface { get; }
        public IReadOnlyList<string> Handles { get; }
        public IReadOnlyList<FeatureLineHandle> AlreadyAddedFeatureLines { get; }
        public LimitOfGradeBreaklineCall(SurfaceHandle s, IReadOnlyList<string> handles, IReadOnlyList<FeatureLineHandle> alreadyAdded) { Surface = s; Handles = handles; AlreadyAddedFeatureLines = alreadyAdded; }
    }

    public sealed class FeatureLineHoleCall
    {
        public SurfaceHandle Surface { get; }
        public IReadOnlyList<string> Handles { get; }
        public FeatureLineHoleCall(SurfaceHandle s, IReadOnlyList<string> h) { Surface = s; Handles = h; }
    }

    /// <summary>
    /// Both AddRoadTieInBreaklines and AddRoadTieInHideBoundary use this record. For hide-boundary
    /// calls the protected feature lines go into ExistingFeatureLines and LimitOfGradeHandles stays
    /// null.
    /// </summary>
    public sealed class RoadTieInCall
    {
        public SurfaceHandle Surface { get; }
        public IReadOnlyList<string> RoadSurfaceHandles { get; }
        public IReadOnlyList<ZonePoint> TargetFootprint { get; }
        public IReadOnlyList<FeatureLineHandle> ExistingFeatureLines { get; }
        public IReadOnlyList<string> LimitOfGradeHandles { get; }
        public RoadTieInCall(SurfaceHandle s, IReadOnlyList<string> handles, IReadOnlyList<ZonePoint> footprint, IReadOnlyList<FeatureLineHandle> existingFeatureLines = null, IReadOnlyList<string> limitOfGradeHandles = null) { Surface = s; RoadSurfaceHandles = handles; TargetFootprint = footprint; ExistingFeatureLines = existingFeatureLines; LimitOfGradeHandles = limitOfGradeHandles; }
    }

    // Boundary FeatureLine add record.
    public sealed class BoundaryFeatureLineBreaklineCall
    {
        public SurfaceHandle Surface { get; }
        public IReadOnlyList<IReadOnlyList<ZonePoint>> Rings { get; }
        public string ExportName { get; }
        /// <summary>
        /// These are the handles the stub generated and returned from
        /// AddBoundaryFeatureLineBreaklines, not caller input.
        /// </summary>
        public IReadOnlyList<FeatureLineHandle> FeatureLines { get; }
        public BoundaryFeatureLineBreaklineCall(SurfaceHandle surface, IReadOnlyList<IReadOnlyList<ZonePoint>> rings, string exportName, IReadOnlyList<FeatureLineHandle> featureLines)
        { Surface = surface; Rings = rings; ExportName = exportName; FeatureLines = featureLines; }
    }

    /// <summary>
    /// Both zone-boundary labeling methods use this record, and it keeps only the surface, rings
    /// and dedup context. The styles and the spot and drainage flags passed to those methods are
    /// not recorded anywhere.
    /// </summary>
    public sealed class ZoneBoundaryLabelCall
    {
        public SurfaceHandle Surface { get; }
        public IReadOnlyList<IReadOnlyList<ZonePoint>> BoundaryRings { get; }
        public ILabelDedupContext Dedup { get; }
        public ZoneBoundaryLabelCall(SurfaceHandle s, IReadOnlyList<IReadOnlyList<ZonePoint>> rings, ILabelDedupContext dedup)
        { Surface = s; BoundaryRings = rings; Dedup = dedup; }
    }

    public sealed class ZoneStrategyCall
    {
        public SurfaceHandle ZoneSurface { get; }
        public BlockLots BlockLots { get; }
        public string ExportName { get; }
        public bool UseZoneHighCentralPoints { get; }
        public bool AddZoneCogoPoints { get; }
        public ZoneStrategyCall(SurfaceHandle s, BlockLots b, string e, bool useZoneHighCentralPoints = false, bool addZoneCogoPoints = false)
        { ZoneSurface = s; BlockLots = b; ExportName = e; UseZoneHighCentralPoints = useZoneHighCentralPoints; AddZoneCogoPoints = addZoneCogoPoints; }
    }

    /// <summary>
    /// Keeps every argument of AddSpotElevationLabels, including both flags and all three styles,
    /// so tests can assert which styles and options the code under test chose.
    /// </summary>
    public sealed class SpotLabelCall
    {
        public SurfaceHandle Surface { get; }
        public IReadOnlyList<FeatureLineHandle> FeatureLines { get; }
        public StyleHandle LabelStyle { get; }
        public StyleHandle MarkerStyle { get; }
        public StyleHandle DrainageMarkerStyle { get; }
        public bool AddSpotLabels { get; }
        public bool AddDrainageLabels { get; }
        public ILabelDedupContext Dedup { get; }
        public SpotLabelCall(SurfaceHandle s, IReadOnlyList<FeatureLineHandle> fls, StyleHandle ls, StyleHandle ms, StyleHandle dms, bool spot, bool drain, ILabelDedupContext d)
        { Surface = s; FeatureLines = fls; LabelStyle = ls; MarkerStyle = ms; DrainageMarkerStyle = dms; AddSpotLabels = spot; AddDrainageLabels = drain; Dedup = d; }
    }

    public sealed class SlopeLabelCall
    {
        public SurfaceHandle Surface { get; }
        public IReadOnlyList<FeatureLineHandle> FeatureLines { get; }
        public StyleHandle SlopeLabelStyle { get; }
        public ILabelDedupContext Dedup { get; }
        public SlopeLabelCall(SurfaceHandle s, IReadOnlyList<FeatureLineHandle> fls, StyleHandle sls, ILabelDedupContext d)
        { Surface = s; FeatureLines = fls; SlopeLabelStyle = sls; Dedup = d; }
    }

    /// <summary>
    /// Handles is the list with null and empty entries removed. Boundary is stored without its
    /// rings being read.
    /// </summary>
    public sealed class SpotLabelForHandlesCall
    {
        public SurfaceHandle Surface { get; }
        public List<string> Handles { get; }
        public StyleHandle LabelStyle { get; }
        public StyleHandle MarkerStyle { get; }
        public IRingSource Boundary { get; }
        public ILabelDedupContext Dedup { get; }
        public SpotLabelForHandlesCall(SurfaceHandle s, List<string> handles, StyleHandle ls, StyleHandle ms, IRingSource b, ILabelDedupContext d)
        { Surface = s; Handles = handles; LabelStyle = ls; MarkerStyle = ms; Boundary = b; Dedup = d; }
    }

    public sealed class SlopeLabelForHandlesCall
    {
        public SurfaceHandle Surface { get; }
        public List<string> Handles { get; }
        public StyleHandle SlopeLabelStyle { get; }
        public IRingSource Boundary { get; }
        public ILabelDedupContext Dedup { get; }
        public SlopeLabelForHandlesCall(SurfaceHandle s, List<string> handles, StyleHandle sls, IRingSource b, ILabelDedupContext d)
        { Surface = s; Handles = handles; SlopeLabelStyle = sls; Boundary = b; Dedup = d; }
    }

    /// <summary>
    /// RunZoneStrategy returns this same reference on each call. A test can assign a different
    /// list, or null, to change what the code under test receives.
    /// </summary>
    public IReadOnlyList<FeatureLineHandle> ZoneStrategyResult { get; set; }
        = new List<FeatureLineHandle> { new FeatureLineHandle(ZoneFeatureLineTag) };

    /// <summary>
    /// An exact match here, using the default case-sensitive string comparison, makes EnsureStyle
    /// return StyleHandle.Null for that name.
    /// </summary>
    public HashSet<string> MissingStyleNames { get; } = new HashSet<string>();
    /// <summary>
    /// Any name in this set makes CreateSurface return SurfaceHandle.Null, which lets tests
    /// exercise the path where surface creation fails.
    /// </summary>
    public HashSet<string> FailingSurfaceNames { get; } = new HashSet<string>();
    public List<EnsureStyleCall> EnsureStyleCalls { get; } = new List<EnsureStyleCall>();
    public List<string> CreatedSurfaceNames { get; } = new List<string>();
    public List<BreaklineCall> BreaklineCalls { get; } = new List<BreaklineCall>();
    public List<BoundaryCall> BoundaryCalls { get; } = new List<BoundaryCall>();
    public List<FeatureLineHoleCall> FeatureLineHoleCalls { get; } = new List<FeatureLineHoleCall>();
    /// <summary>Handles AddFeatureLineHoles should treat as unresolvable.
    /// The stub's AddFeatureLineHoles returns the recorded handles that
    /// are in this set.</summary>
    public HashSet<string> UnresolvableHoleHandles { get; } = new HashSet<string>();
    public List<BoundaryFeatureLineBreaklineCall> BoundaryFeatureLineBreaklineCalls { get; } = new List<BoundaryFeatureLineBreaklineCall>();
    public List<RoadTieInCall> RoadTieInBreaklineCalls { get; } = new List<RoadTieInCall>();
    /// <summary>
    /// Kept apart from RoadTieInBreaklineCalls even though both use the same record type, so tests
    /// can check the two kinds of call separately.
    /// </summary>
    public List<RoadTieInCall> RoadTieInHideBoundaryCalls { get; } = new List<RoadTieInCall>();
    public List<ZoneStrategyCall> ZoneStrategyCalls { get; } = new List<ZoneStrategyCall>();
    public List<SpotLabelCall> SpotLabelCalls { get; } = new List<SpotLabelCall>();
    public List<SlopeLabelCall> SlopeLabelCalls { get; } = new List<SlopeLabelCall>();
    public List<string> ExcludedFromLabelingHandles { get; } = new List<string>();
    /// <summary>
    /// One text line per gateway call, in the order the calls were made. This is the list tests
    /// read to check the order of steps across different methods.
    /// </summary>
    public List<string> CallLog { get; } = new List<string>();
    public List<LimitOfGradeBreaklineCall> LimitOfGradeBreaklineCalls { get; } = new List<LimitOfGradeBreaklineCall>();
    public List<SurfaceHandle> NormalizeBreaklinesBeforeBoundariesCalls { get; } = new List<SurfaceHandle>();
    public List<ZoneBoundaryLabelCall> ZoneBoundarySpotLabelCalls { get; } = new List<ZoneBoundaryLabelCall>();
    public List<ZoneBoundaryLabelCall> ZoneBoundarySlopeLabelCalls { get; } = new List<ZoneBoundaryLabelCall>();
    public List<SpotLabelForHandlesCall> SpotLabelForHandlesCalls { get; } = new List<SpotLabelForHandlesCall>();
    public List<SlopeLabelForHandlesCall> SlopeLabelForHandlesCalls { get; } = new List<SlopeLabelForHandlesCall>();

    /// <summary>
    /// Only the count and the most recent names are kept, so earlier StyleNames arguments are lost
    /// when this method is called again.
    /// </summary>
    public int StandardStyleEditsCallCount { get; private set; }
    public StyleNames LastStandardStyleEditsNames { get; private set; }

    /// <summary>
    /// The call is recorded before the missing-name check, so failed lookups still show up in
    /// EnsureStyleCalls and CallLog. The returned tag depends only on the kind. For example, with
    /// MissingStyleNames holding "A", EnsureStyle("A", Surface) returns StyleHandle.Null, while
    /// EnsureStyle("B", Surface) and EnsureStyle("C", Surface) both return a handle tagged
    /// "style:Surface".
    /// </summary>
    public StyleHandle EnsureStyle(string styleName, StyleKind kind)
    {
        EnsureStyleCalls.Add(new EnsureStyleCall(styleName, kind));
        CallLog.Add($"EnsureStyle({styleName},{kind})");
        if (MissingStyleNames.Contains(styleName)) return StyleHandle.Null;
        return new StyleHandle(TagFor(kind));
    }

    public void ApplyStandardStyleEdits(StyleNames names)
    {
        StandardStyleEditsCallCount++;
        LastStandardStyleEditsNames = names;
        CallLog.Add("ApplyStandardStyleEdits");
    }

    /// <summary>
    /// The name is recorded even when creation fails. The returned tag is "surface:" followed by
    /// the name, so "Pad" gives "surface:Pad" and a null name gives "surface:". The log lines of
    /// later calls show this tag, which ties them back to the created surface.
    /// </summary>
    public SurfaceHandle CreateSurface(string surfaceName, StyleHandle styleHandle)
    {
        CreatedSurfaceNames.Add(surfaceName);
        CallLog.Add("CreateSurface(" + surfaceName + ")");
        if (FailingSurfaceNames.Contains(surfaceName)) return SurfaceHandle.Null;
        return new SurfaceHandle("surface:" + surfaceName);
    }

    /// <summary>
    /// The feature line list is stored as given, and the log line names only the surface tag, not
    /// the number of feature lines.
    /// </summary>
    public void AddBreaklines(SurfaceHandle surface, IReadOnlyList<FeatureLineHandle> featureLines)
    {
        BreaklineCalls.Add(new BreaklineCall(surface, featureLines));
        CallLog.Add($"AddBreaklines(surface={surface.Tag})");
    }

    public void AddSurfaceBoundary(SurfaceHandle surface, IRingSource rings)
    {
        BoundaryCalls.Add(new BoundaryCall(surface, rings));
        CallLog.Add($"AddSurfaceBoundary(surface={surface.Tag})");
    }

    public void AddLimitOfGradeBreaklines(
        SurfaceHandle surface,
        IEnumerable<string> limitOfGradeHandles,
        IReadOnlyList<FeatureLineHandle> alreadyAddedFeatureLines)
    {
        // A null sequence is treated as empty, and null or empty strings are dropped before
        // recording. For example, ["a", "", null] is recorded as ["a"] and logged as handles=1.
        // Whitespace-only strings are kept here, unlike in the road tie-in methods.
        var materialized = (limitOfGradeHandles ?? Enumerable.Empty<string>())
            .Where(h => !string.IsNullOrEmpty(h))
            .ToList();
        LimitOfGradeBreaklineCalls.Add(new LimitOfGradeBreaklineCall(surface, materialized, alreadyAddedFeatureLines));
        CallLog.Add($"AddLimitOfGradeBreaklines(surface={surface.Tag},handles={materialized.Count})");
    }

    public IReadOnlyList<string> AddFeatureLineHoles(SurfaceHandle surface, IReadOnlyList<string> featureLineHandles)
    {
        // The stub records the handles and returns the subset that is in
        // the configured UnresolvableHoleHandles set.
        var materialized = (featureLineHandles ?? new List<string>()).ToList();
        FeatureLineHoleCalls.Add(new FeatureLineHoleCall(surface, materialized));
        CallLog.Add($"AddFeatureLineHoles(surface={surface.Tag},handles={materialized.Count})");
        // Returns matches in input order and keeps duplicates. For example, input ["h1", "h2",
        // "h1"] with UnresolvableHoleHandles {"h1"} returns ["h1", "h1"]. Unlike most methods
        // here, empty strings are not filtered out first.
        return materialized.Where(UnresolvableHoleHandles.Contains).ToList();
    }

    public void NormalizeBreaklinesBeforeBoundaries(SurfaceHandle surface)
    {
        NormalizeBreaklinesBeforeBoundariesCalls.Add(surface);
        CallLog.Add($"NormalizeBreaklinesBeforeBoundaries(surface={surface.Tag})");
    }

    public IReadOnlyList<FeatureLineHandle> AddBoundaryFeatureLineBreaklines(SurfaceHandle surface, IReadOnlyList<IReadOnlyList<ZonePoint>> rings, string exportName)
    {
        // Creates one handle per ring, numbered from one, in ring order. Three rings give
        // fl:pond-1, fl:pond-2 and fl:pond-3, and null rings give an empty list.
        var handles = (rings ?? new List<IReadOnlyList<ZonePoint>>())
            .Select((ring, index) => new FeatureLineHandle($"fl:pond-{index + 1}"))
            .ToList();
        // The record keeps the rings argument as passed, so it can be null even though the
        // returned handle list is empty rather than null.
        BoundaryFeatureLineBreaklineCalls.Add(new BoundaryFeatureLineBreaklineCall(surface, rings, exportName, handles));
        CallLog.Add($"AddBoundaryFeatureLineBreaklines(surface={surface.Tag},rings={rings?.Count ?? 0})");
        return handles;
    }

    public void AddRoadTieInBreaklines(
        SurfaceHandle surface,
        IEnumerable<string> roadSurfaceHandles,
        IReadOnlyList<ZonePoint> targetFootprint,
        IReadOnlyList<FeatureLineHandle> existingFeatureLines,
        IReadOnlyList<string> limitOfGradeHandles)
    {
        // IsNullOrWhiteSpace also drops blank strings such as " ", which is stricter than the
        // IsNullOrEmpty filter used for limit-of-grade handles.
        var handles = (roadSurfaceHandles ?? Enumerable.Empty<string>())
            .Where(h => !string.IsNullOrWhiteSpace(h))
            .ToList();
        RoadTieInBreaklineCalls.Add(new RoadTieInCall(surface, handles, targetFootprint, existingFeatureLines, limitOfGradeHandles));
        // Null footprint, reference or limit-of-grade lists are logged as 0, so the log line can't
        // tell a null list from an empty one.
        CallLog.Add(
            $"AddRoadTieInBreaklines(surface={surface.Tag},handles={handles.Count}," +
            $"footprint={(targetFootprint?.Count ?? 0)},refs={(existingFeatureLines?.Count ?? 0)}," +
            $"limitOfGrade={(limitOfGradeHandles?.Count ?? 0)})");
    }

    /// <summary>
    /// The protected feature lines are stored in the record's ExistingFeatureLines slot. The log
    /// line shows only the handle and footprint counts.
    /// </summary>
    public void AddRoadTieInHideBoundary(
        SurfaceHandle surface,
        IEnumerable<string> roadSurfaceHandles,
        IReadOnlyList<ZonePoint> targetFootprint,
        IReadOnlyList<FeatureLineHandle> protectedFeatureLines)
    {
        var handles = (roadSurfaceHandles ?? Enumerable.Empty<string>())
            .Where(h => !string.IsNullOrWhiteSpace(h))
            .ToList();
        RoadTieInHideBoundaryCalls.Add(new RoadTieInCall(surface, handles, targetFootprint, protectedFeatureLines));
        CallLog.Add($"AddRoadTieInHideBoundary(surface={surface.Tag},handles={handles.Count}," +
                    $"footprint={(targetFootprint?.Count ?? 0)})");
    }

    /// <summary>
    /// Records every argument, including both optional flags, then returns ZoneStrategyResult
    /// without looking at any input. A null or failed zone surface therefore still gets the
    /// configured result.
    /// </summary>
    public IReadOnlyList<FeatureLineHandle> RunZoneStrategy(SurfaceHandle zoneSurface, BlockLots blockLots, string exportName, bool useZoneHighCentralPoints = false, bool addZoneCogoPoints = false)
    {
        ZoneStrategyCalls.Add(new ZoneStrategyCall(zoneSurface, blockLots, exportName, useZoneHighCentralPoints, addZoneCogoPoints));
        CallLog.Add($"RunZoneStrategy(surface={zoneSurface.Tag},export={exportName})");
        return ZoneStrategyResult;
    }

    /// <summary>
    /// Counts calls to CreateDedupContext, so a test can check that the code under test created
    /// exactly one shared context.
    /// </summary>
    public int CreateDedupContextCalls { get; private set; }

    /// <summary>
    /// Has no members. Tests compare instances only by reference, so a new instance is enough to
    /// tell separate contexts apart.
    /// </summary>
    private sealed class StubDedupContext : ILabelDedupContext
    {
    }

    /// <summary>
    /// Last context handed out by CreateDedupContext. Tests can read this
    /// to confirm the builder shared a single context across labeling calls.
    /// </summary>
    public ILabelDedupContext LastDedupContext { get; private set; }

    /// <summary>
    /// Each call creates a new context and replaces LastDedupContext. When the call count is one,
    /// every labeling record whose Dedup is the same reference as LastDedupContext shows that the
    /// context was shared.
    /// </summary>
    public ILabelDedupContext CreateDedupContext()
    {
        CreateDedupContextCalls++;
        LastDedupContext = new StubDedupContext();
        CallLog.Add("CreateDedupContext");
        return LastDedupContext;
    }

    /// <summary>
    /// Records all arguments without filtering or checking, and the log line shows only the surface
    /// tag.
    /// </summary>
    public void AddSpotElevationLabels(SurfaceHandle surface, IReadOnlyList<FeatureLineHandle> featureLines, StyleHandle labelStyle, StyleHandle markerStyle, StyleHandle drainageMarkerStyle, bool addSpotLabels, bool addDrainageLabels, ILabelDedupContext dedup)
    {
        SpotLabelCalls.Add(new SpotLabelCall(surface, featureLines, labelStyle, markerStyle, drainageMarkerStyle, addSpotLabels, addDrainageLabels, dedup));
        CallLog.Add($"AddSpotElevationLabels(surface={surface.Tag})");
    }

    public void AddSurfaceSlopeLabels(SurfaceHandle surface, IReadOnlyList<FeatureLineHandle> featureLines, StyleHandle slopeLabelStyle, ILabelDedupContext dedup)
    {
        SlopeLabelCalls.Add(new SlopeLabelCall(surface, featureLines, slopeLabelStyle, dedup));
        CallLog.Add($"AddSurfaceSlopeLabels(surface={surface.Tag})");
    }

    /// <summary>
    /// Only the surface, rings and dedup context are recorded. The label and marker styles and both
    /// flags are accepted but not stored.
    /// </summary>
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
        ZoneBoundarySpotLabelCalls.Add(new ZoneBoundaryLabelCall(surface, boundaryRings, dedup));
        CallLog.Add($"AddSpotElevationLabelsForZoneBoundary(surface={surface.Tag},rings={boundaryRings?.Count ?? 0})");
    }

    public void AddSurfaceSlopeLabelsForZoneBoundary(
        SurfaceHandle surface,
        IReadOnlyList<IReadOnlyList<ZonePoint>> boundaryRings,
        StyleHandle slopeLabelStyle,
        ILabelDedupContext dedup)
    {
        ZoneBoundarySlopeLabelCalls.Add(new ZoneBoundaryLabelCall(surface, boundaryRings, dedup));
        CallLog.Add($"AddSurfaceSlopeLabelsForZoneBoundary(surface={surface.Tag},rings={boundaryRings?.Count ?? 0})");
    }

    /// <summary>
    /// A null sequence returns early with no log line. Every other method here logs even when its
    /// input is null. Handles from repeated calls are added to the same list in order, duplicates
    /// included.
    /// </summary>
    public void ExcludeFromLabeling(IEnumerable<string> handles)
    {
        if (handles == null) return;
        var materialized = handles.Where(h => !string.IsNullOrEmpty(h)).ToList();
        ExcludedFromLabelingHandles.AddRange(materialized);
        CallLog.Add($"ExcludeFromLabeling(count={materialized.Count})");
    }

    public void AddSpotElevationLabelsForHandles(
        SurfaceHandle surface,
        IEnumerable<string> handles,
        StyleHandle labelStyle,
        StyleHandle markerStyle,
        IRingSource boundary,
        ILabelDedupContext dedup)
    {
        // A null sequence is treated as empty, and null or empty handles are dropped. The filtered
        // count is the value shown in the log line.
        var materialized = (handles ?? Enumerable.Empty<string>())
            .Where(h => !string.IsNullOrEmpty(h)).ToList();
        SpotLabelForHandlesCalls.Add(new SpotLabelForHandlesCall(surface, materialized, labelStyle, markerStyle, boundary, dedup));
        CallLog.Add($"AddSpotElevationLabelsForHandles(surface={surface.Tag},count={materialized.Count})");
    }

    public void AddSurfaceSlopeLabelsForHandles(
        SurfaceHandle surface,
        IEnumerable<string> handles,
        StyleHandle slopeLabelStyle,
        IRingSource boundary,
        ILabelDedupContext dedup)
    {
        var materialized = (handles ?? Enumerable.Empty<string>())
            .Where(h => !string.IsNullOrEmpty(h)).ToList();
        // The boundary ring source is stored without calling GetRings, so a StubRingSource passed
        // here is never read by this stub.
        SlopeLabelForHandlesCalls.Add(new SlopeLabelForHandlesCall(surface, materialized, slopeLabelStyle, boundary, dedup));
        CallLog.Add($"AddSurfaceSlopeLabelsForHandles(surface={surface.Tag},count={materialized.Count})");
    }
}
