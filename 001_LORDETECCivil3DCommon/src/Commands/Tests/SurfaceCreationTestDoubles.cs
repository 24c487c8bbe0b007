/*
 * In-memory test doubles for surface-creation orchestration. StubSurfaceGateway implements
 * ISurfaceGateway without touching a drawing: each call is appended to its own typed list and to
 * one shared CallLog, so tests can check both the arguments and the order of calls. Tests steer
 * its answers beforehand through MissingStyleNames, FailingSurfaceNames, UnresolvableHoleHandles
 * and ZoneStrategyResult. CapturingLogger keeps logged text in order, and StubRingSource hands
 * back a fixed ring list. Nothing here is locked, and every list only grows for the life of the
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LORDETEC.Civil3D.Common.Commands.Tests;
using LORDETEC.Civil3D.Common.Dtos;

namespace LORDETEC.Civil3D.Common.Commands.Tests
{
    /// <summary>
    /// In-memory <see cref="ISurfaceGateway"/> that records all calls for
    /// orchestration tests. Returns stub handles but records every call.
    /// </summary>
    public sealed class StubSurfaceGateway : ISurfaceGateway
    {
        // -------------------------------------------------------------
        // Handle identifiers (strings stand in for api handle objects).
        // -------------------------------------------------------------
        public const string SurfaceTag = "style:Surface";
        /// <summary>
        /// TagFor maps each StyleKind to one of these tags, and EnsureStyle wraps the tag in a
        /// StyleHandle, so a test can tell which kind a style handle was requested for.
        /// ZoneFeatureLineTag is only used by the default ZoneStrategyResult.
        /// </summary>
        public const string SpotLabelTag = "style:SpotLabel";
        public const string SpotMarkerTag = "style:SpotMarker";
        public const string DrainageMarkerTag = "style:DrainageMarker";
        public const string SlopeLabelTag = "style:SlopeLabel";
        public const string ZoneFeatureLineTag = "fl:zone-from-strategy";

        // -------------------------------------------------------------
        // Observable state.
        // -------------------------------------------------------------

        public HashSet<string> MissingStyleNames { get; } = new HashSet<string>();
        /// <summary>
        /// Along with MissingStyleNames, this is an input set filled by the test: CreateSurface
        /// returns SurfaceHandle.Null for a name in it, but only after recording the name.
        /// </summary>
        public HashSet<string> FailingSurfaceNames { get; } = new HashSet<string>();

        /// <summary>
        /// Each typed list keeps one entry per call, in call order, holding the arguments as the
        /// stub received or filtered them.
        /// </summary>
        public List<EnsureStyleCall> EnsureStyleCalls { get; } = new List<EnsureStyleCall>();
        public List<string> CreatedSurfaceNames { get; } = new List<string>();
        public List<BreaklineCall> BreaklineCalls { get; } = new List<BreaklineCall>();
        public List<BoundaryCall> BoundaryCalls { get; } = new List<BoundaryCall>();
        public List<FeatureLineHoleCall> FeatureLineHoleCalls { get; } = new List<FeatureLineHoleCall>();

        /// <summary>
        /// Handles that <see cref="AddFeatureLineHoles"/> reports back as unresolvable
        /// (simulating the host rejecting a series of handles, e.g. because one is
        /// missing). Empty by default → every handle "resolves".
        /// </summary>
        public HashSet<string> UnresolvableHoleHandles { get; } = new HashSet<string>();
        public List<BoundaryFeatureLineBreaklineCall> BoundaryFeatureLineBreaklineCalls { get; } = new List<BoundaryFeatureLineBreaklineCall>();
        public List<RoadTieInCall> RoadTieInBreaklineCalls { get; } = new List<RoadTieInCall>();
        public List<RoadTieInCall> RoadTieInHideBoundaryCalls { get; } = new List<RoadTieInCall>();
        public List<ZoneStrategyCall> ZoneStrategyCalls { get; } = new List<ZoneStrategyCall>();

        /// <summary>
        /// The feature lines (handles) <see cref="RunZoneStrategy"/> should report.
        /// Defaults to a single placeholder.
        /// </summary>
        public IReadOnlyList<FeatureLineHandle> ZoneStrategyResult { get; set; } =
            new List<FeatureLineHandle> { new FeatureLineHandle(ZoneFeatureLineTag) };

        public List<SpotLabelCall> SpotLabelCalls { get; } = new List<SpotLabelCall>();
        public List<SlopeLabelCall> SlopeLabelCalls { get; } = new List<SlopeLabelCall>();
        public List<string> ExcludedFromLabelingHandles { get; } = new List<string>();

        /// <summary>
        /// Every gateway method appends one entry as "Name(args)", with surfaces shown by their
        /// Tag. The one exception is ExcludeFromLabeling called with null, which adds nothing.
        /// Tests can compare the indexes of entries, for example that CreateSurface comes before
        /// AddBreaklines.
        /// </summary>
        public List<string> CallLog { get; } = new List<string>();
        public List<LimitOfGradeBreaklineCall> LimitOfGradeBreaklineCalls { get; } = new List<LimitOfGradeBreaklineCall>();
        /// <summary>
        /// Only the surface is stored here, because the method takes no other argument.
        /// </summary>
        public List<SurfaceHandle> NormalizeBreaklinesBeforeBoundariesCalls { get; } = new List<SurfaceHandle>();
        public List<ZoneBoundaryLabelCall> ZoneBoundarySpotLabelCalls { get; } = new List<ZoneBoundaryLabelCall>();
        public List<ZoneBoundaryLabelCall> ZoneBoundarySlopeLabelCalls { get; } = new List<ZoneBoundaryLabelCall>();
        public List<SpotLabelForHandlesCall> SpotLabelForHandlesCalls { get; } = new List<SpotLabelForHandlesCall>();
        public List<SlopeLabelForHandlesCall> SlopeLabelForHandlesCalls { get; } = new List<SlopeLabelForHandlesCall>();

        // -------------------------------------------------------------
        // ISurfaceGateway.
        // -------------------------------------------------------------

        public static string? TagFor(StyleKind kind) => kind switch
        {
            StyleKind.Surface                => SurfaceTag,
            StyleKind.SpotElevationLabel     => SpotLabelTag,
            StyleKind.SpotElevationMarker    => SpotMarkerTag,
            StyleKind.DrainageElevationMarker => DrainageMarkerTag,
            StyleKind.SlopeLabel             => SlopeLabelTag,
            _                                => null,
        };

        /// <summary>
        /// Records the request first, so a failing request is still visible. It then returns
        /// StyleHandle.Null for a name in MissingStyleNames, otherwise a handle tagged by kind.
        /// Example: ("Grading", SlopeLabel) logs "EnsureStyle(Grading,SlopeLabel)" and returns a
        /// handle tagged "style:SlopeLabel". A kind that TagFor does not map gives a handle with a
        /// null tag, not Null.
        /// </summary>
        public StyleHandle EnsureStyle(string styleName, StyleKind kind)
        {
            EnsureStyleCalls.Add(new EnsureStyleCall(styleName, kind));
            CallLog.Add($"EnsureStyle({styleName},{kind})");

            if (MissingStyleNames.Contains(styleName))
                return StyleHandle.Null;

            return new StyleHandle(TagFor(kind));
        }

        // Records requests to apply the library-standard style edits.
        public int StandardStyleEditsCallCount { get; private set; }
        /// <summary>
        /// Only the count and the most recent names are kept, so earlier arguments are overwritten.
        /// </summary>
        public StyleNames? LastStandardStyleEditsNames { get; private set; }

        public void ApplyStandardStyleEdits(StyleNames names)
        {
            StandardStyleEditsCallCount++;
            LastStandardStyleEditsNames = names;
            CallLog.Add("ApplyStandardStyleEdits");
        }

        /// <summary>
        /// The returned tag is "surface:" plus the name. For example, "Pad" gives "surface:Pad", so
        /// later log entries read "AddBreaklines(surface=surface:Pad)".
        /// </summary>
        public SurfaceHandle CreateSurface(string surfaceName, StyleHandle styleHandle)
        {
            CreatedSurfaceNames.Add(surfaceName);
            CallLog.Add($"CreateSurface({surfaceName})");

            if (FailingSurfaceNames.Contains(surfaceName))
                return SurfaceHandle.Null;

            return new SurfaceHandle($"surface:{surfaceName}");
        }

        public void AddBreaklines(
            SurfaceHandle surface,
            IReadOnlyList<FeatureLineHandle> featureLines)
        {
            // The caller's list reference is stored as is, so changes the caller makes afterwards
            // show up in the recorded call.
            BreaklineCalls.Add(new BreaklineCall(surface, featureLines));
            CallLog.Add($"AddBreaklines(surface={surface.Tag})");
        }

        public void AddSurfaceBoundary(
            SurfaceHandle surface,
            IRingSource rings)
        {
            BoundaryCalls.Add(new BoundaryCall(surface, rings));
            CallLog.Add($"AddSurfaceBoundary(surface={surface.Tag})");
        }

        public void AddLimitOfGradeBreaklines(
            SurfaceHandle surface,
            IEnumerable<string> limitOfGradeHandles,
            IReadOnlyList<FeatureLineHandle> alreadyAddedFeatureLines)
        {
            // A null sequence counts as empty, and null or empty strings are dropped before
            // recording. For ["A", "", null] the recorded Handles is ["A"] and the log shows
            // handles=1. Whitespace-only strings are kept here.
            var handles = (limitOfGradeHandles ?? Enumerable.Empty<string>())
                .Where(h => !string.IsNullOrEmpty(h))
                .ToList();
            LimitOfGradeBreaklineCalls.Add(new LimitOfGradeBreaklineCall(surface, handles, alreadyAddedFeatureLines));
            CallLog.Add($"AddLimitOfGradeBreaklines(surface={surface.Tag},handles={handles.Count})");
        }

        public IReadOnlyList<string> AddFeatureLineHoles(
            SurfaceHandle surface,
            IReadOnlyList<string> featureLineHandles)
        {
            // The input is copied into a new list, so the recorded call does not change if the
            // caller later edits its list. A null input records an empty list.
            var handles = (featureLineHandles ?? new List<string>()).ToList();
            FeatureLineHoleCalls.Add(new FeatureLineHoleCall(surface, handles));
            // The returned list holds the input handles found in UnresolvableHoleHandles, in input
            // order with duplicates kept. For input ["h1","h2","h1"] and unresolvable {"h1"}, it
            // returns ["h1","h1"].
            CallLog.Add($"AddFeatureLineHoles(surface={surface.Tag},handles={handles.Count})");
            // Every handle "resolves" unless the test marked some as unresolvable.
            return handles.Where(UnresolvableHoleHandles.Contains).ToList();
        }

        public void NormalizeBreaklinesBeforeBoundaries(SurfaceHandle surface)
        {
            NormalizeBreaklinesBeforeBoundariesCalls.Add(surface);
            CallLog.Add($"NormalizeBreaklinesBeforeBoundaries(surface={surface.Tag})");
        }

        public IReadOnlyList<FeatureLineHandle> AddBoundaryFeatureLineBreaklines(
            SurfaceHandle surface,
            IReadOnlyList<IReadOnlyList<ZonePoint>> rings,
            string exportName)
        {
            // Makes one handle per ring, numbered from 1: three rings give fl:pond-1, fl:pond-2
            // and fl:pond-3. A null ring list gives an empty result and logs rings=0.
            var result = new List<FeatureLineHandle>();
            for (int i = 0; i < (rings?.Count ?? 0); i++)
                result.Add(new FeatureLineHandle($"fl:pond-{i + 1}"));

            // The same result list instance is both recorded and returned.
            BoundaryFeatureLineBreaklineCalls.Add(
                new BoundaryFeatureLineBreaklineCall(surface, rings, exportName, result));
            CallLog.Add($"AddBoundaryFeatureLineBreaklines(surface={surface.Tag},rings={rings?.Count ?? 0})");
            return result;
        }

        public void AddRoadTieInBreaklines(
            SurfaceHandle surface,
            IEnumerable<string> roadSurfaceHandles,
            IReadOnlyList<ZonePoint> targetFootprint,
            IReadOnlyList<FeatureLineHandle> existingFeatureLines,
            IReadOnlyList<string> limitOfGradeHandles)
        {
            // Unlike AddLimitOfGradeBreaklines, this filter also drops whitespace-only handles.
            // The footprint, existing feature lines and limit-of-grade handles are stored
            // unfiltered, and nulls are kept.
            var handles = (roadSurfaceHandles ?? Enumerable.Empty<string>())
                .Where(h => !string.IsNullOrWhiteSpace(h))
                .ToList();
            RoadTieInBreaklineCalls.Add(
                new RoadTieInCall(surface, handles, targetFootprint, existingFeatureLines, limitOfGradeHandles));
            CallLog.Add($"AddRoadTieInBreaklines(surface={surface.Tag},handles={handles.Count}," +
                        $"footprint={targetFootprint?.Count ?? 0},refs={existingFeatureLines?.Count ?? 0}," +
                        $"limitOfGrade={limitOfGradeHandles?.Count ?? 0})");
        }

        public void AddRoadTieInHideBoundary(
            SurfaceHandle surface,
            IEnumerable<string> roadSurfaceHandles,
            IReadOnlyList<ZonePoint> targetFootprint,
            IReadOnlyList<FeatureLineHandle> protectedFeatureLines)
        {
            // Uses the same road-handle filter as AddRoadTieInBreaklines, so tests see identical
            // handle lists from both methods for the same input.
            var handles = (roadSurfaceHandles ?? Enumerable.Empty<string>())
                .Where(h => !string.IsNullOrWhiteSpace(h))
                .ToList();
            // Hide-Boundary ties reuse the recorded "RoadTieInCall" shape: the protected
            // feature lines go in ExistingFeatureLines and there are no limit-of-grade handles.
            RoadTieInHideBoundaryCalls.Add(
                new RoadTieInCall(surface, handles, targetFootprint, protectedFeatureLines, null));
            CallLog.Add($"AddRoadTieInHideBoundary(surface={surface.Tag},handles={handles.Count}," +
                        $"footprint={targetFootprint?.Count ?? 0})");
        }

        public IReadOnlyList<FeatureLineHandle> RunZoneStrategy(
            SurfaceHandle zoneSurface,
            BlockLots blockLots,
            string exportName,
            bool useZoneHighCentralPoints = false,
            bool addZoneCogoPoints = false)
        {
            // Both flags are recorded so tests can assert them. The return value ignores every
            // argument.
            ZoneStrategyCalls.Add(new ZoneStrategyCall(zoneSurface, blockLots, exportName,
                useZoneHighCentralPoints, addZoneCogoPoints));
            CallLog.Add($"RunZoneStrategy(surface={zoneSurface.Tag},export={exportName})");
            // Each call returns the same ZoneStrategyResult instance, so callers share one list.
            return ZoneStrategyResult;
        }

        public ILabelDedupContext CreateDedupContext()
        {
            // Each call creates a new context and replaces LastDedupContext. Tests can compare
            // that reference with the Dedup recorded on label calls to see which calls shared one
            // context.
            CreateDedupContextCalls++;
            LastDedupContext = new StubDedupContext();
            CallLog.Add("CreateDedupContext");
            return LastDedupContext;
        }

        public int CreateDedupContextCalls { get; private set; }
        public ILabelDedupContext? LastDedupContext { get; private set; }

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
            // Every argument is recorded, including both flags and all three styles.
            SpotLabelCalls.Add(new SpotLabelCall(
                surface, featureLines, labelStyle, markerStyle,
                drainageMarkerStyle, addSpotLabels, addDrainageLabels, dedup));
            CallLog.Add($"AddSpotElevationLabels(surface={surface.Tag})");
        }

        public void AddSurfaceSlopeLabels(
            SurfaceHandle surface,
            IReadOnlyList<FeatureLineHandle> featureLines,
            StyleHandle slopeLabelStyle,
            ILabelDedupContext dedup)
        {
            SlopeLabelCalls.Add(new SlopeLabelCall(surface, featureLines, slopeLabelStyle, dedup));
            CallLog.Add($"AddSurfaceSlopeLabels(surface={surface.Tag})");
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
            // Only the surface, rings and dedup context are recorded. The styles and the
            // spot/drainage flags passed to this method are not kept.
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

        public void ExcludeFromLabeling(IEnumerable<string> handles)
        {
            // A null sequence returns before logging. Otherwise non-empty handles are appended, so
            // the list accumulates across calls, duplicates included.
            if (handles == null) return;
            var list = handles.Where(h => !string.IsNullOrEmpty(h)).ToList();
            ExcludedFromLabelingHandles.AddRange(list);
            CallLog.Add($"ExcludeFromLabeling(count={list.Count})");
        }

        public void AddSpotElevationLabelsForHandles(
            SurfaceHandle surface,
            IEnumerable<string> handles,
            StyleHandle labelStyle,
            StyleHandle markerStyle,
            IRingSource boundary,
            ILabelDedupContext dedup)
        {
            // Drops null or empty handles, the same filter as AddLimitOfGradeBreaklines. The
            // boundary and dedup references are stored unchanged.
            var list = (handles ?? Enumerable.Empty<string>()).Where(h => !string.IsNullOrEmpty(h)).ToList();
            SpotLabelForHandlesCalls.Add(new SpotLabelForHandlesCall(surface, list, labelStyle, markerStyle, boundary, dedup));
            CallLog.Add($"AddSpotElevationLabelsForHandles(surface={surface.Tag},count={list.Count})");
        }

        public void AddSurfaceSlopeLabelsForHandles(
            SurfaceHandle surface,
            IEnumerable<string> handles,
            StyleHandle slopeLabelStyle,
            IRingSource boundary,
            ILabelDedupContext dedup)
        {
            // Uses the same filtering and recording as AddSpotElevationLabelsForHandles, minus the
            // marker style.
            var list = (handles ?? Enumerable.Empty<string>()).Where(h => !string.IsNullOrEmpty(h)).ToList();
            SlopeLabelForHandlesCalls.Add(new SlopeLabelForHandlesCall(surface, list, slopeLabelStyle, boundary, dedup));
            CallLog.Add($"AddSurfaceSlopeLabelsForHandles(surface={surface.Tag},count={list.Count})");
        }

        // -------------------------------------------------------------
        // Inner call types.
        // -------------------------------------------------------------

        public sealed class EnsureStyleCall
        {
            public string StyleName { get; }
            public StyleKind Kind { get; }
            /// <summary>
            /// The call records below are read-only snapshots: constructors only assign, so any
            /// list passed in stays shared with whoever passed it.
            /// </summary>
            public EnsureStyleCall(string n, StyleKind k) { StyleName = n; Kind = k; }
        }

        public sealed class BreaklineCall
        {
            public SurfaceHandle Surface { get; }
            public IReadOnlyList<FeatureLineHandle> FeatureLines { get; }
            public BreaklineCall(SurfaceHandle s, IReadOnlyList<FeatureLineHandle> f)
            { Surface = s; FeatureLines = f; }
        }

        public sealed class BoundaryCall
        {
            public SurfaceHandle Surface { get; }
            public IRingSource Rings { get; }
            public BoundaryCall(SurfaceHandle s, IRingSource r) { Surface = s; Rings = r; }
        }

        public sealed class LimitOfGradeBreaklineCall
        {
            public SurfaceHandle Surface { get; }
            public IReadOnlyList<string> Handles { get; }
            public IReadOnlyList<FeatureLineHandle> AlreadyAddedFeatureLines { get; }
            public LimitOfGradeBreaklineCall(SurfaceHandle s, IReadOnlyList<string> handles,
                IReadOnlyList<FeatureLineHandle> alreadyAdded)
            { Surface = s; Handles = handles; AlreadyAddedFeatureLines = alreadyAdded; }
        }

        public sealed class FeatureLineHoleCall
        {
            public SurfaceHandle Surface { get; }
            public IReadOnlyList<string> Handles { get; }
            public FeatureLineHoleCall(SurfaceHandle s, IReadOnlyList<string> h)
            { Surface = s; Handles = h; }
        }

        public sealed class RoadTieInCall
        {
            public SurfaceHandle Surface { get; }
            public IReadOnlyList<string> RoadSurfaceHandles { get; }
            public IReadOnlyList<ZonePoint> TargetFootprint { get; }
            public IReadOnlyList<FeatureLineHandle> ExistingFeatureLines { get; }
            /// <summary>Limit-of-Grade handles; null for hide-boundary calls.</summary>
            public IReadOnlyList<string> LimitOfGradeHandles { get; }
            /// <summary>
            /// Both trailing lists default to null. AddRoadTieInHideBoundary passes null explicitly
            /// for the limit-of-grade handles.
            /// </summary>
            public RoadTieInCall(SurfaceHandle s, IReadOnlyList<string> handles,
                IReadOnlyList<ZonePoint> footprint,
                IReadOnlyList<FeatureLineHandle> existingFeatureLines = null,
                IReadOnlyList<string> limitOfGradeHandles = null)
            {
                Surface = s; RoadSurfaceHandles = handles; TargetFootprint = footprint;
                ExistingFeatureLines = existingFeatureLines; LimitOfGradeHandles = limitOfGradeHandles;
            }
        }

        public sealed class BoundaryFeatureLineBreaklineCall
        {
            public SurfaceHandle Surface { get; }
            public IReadOnlyList<IReadOnlyList<ZonePoint>> Rings { get; }
            public string ExportName { get; }
            public IReadOnlyList<FeatureLineHandle> FeatureLines { get; }

            /// <summary>
            /// FeatureLines is the list the stub returned for this call, so a test can match it
            /// against what later calls received.
            /// </summary>
            public BoundaryFeatureLineBreaklineCall(
                SurfaceHandle surface,
                IReadOnlyList<IReadOnlyList<ZonePoint>> rings,
                string exportName,
                IReadOnlyList<FeatureLineHandle> featureLines)
            {
                Surface = surface;
                Rings = rings;
                ExportName = exportName;
                FeatureLines = featureLines;
            }
        }

        public sealed class ZoneBoundaryLabelCall
        {
            public SurfaceHandle Surface { get; }
            public IReadOnlyList<IReadOnlyList<ZonePoint>> BoundaryRings { get; }
            public ILabelDedupContext Dedup { get; }
            public ZoneBoundaryLabelCall(SurfaceHandle s, IReadOnlyList<IReadOnlyList<ZonePoint>> rings,
                ILabelDedupContext dedup)
            { Surface = s; BoundaryRings = rings; Dedup = dedup; }
        }

        public sealed class ZoneStrategyCall
        {
            public SurfaceHandle ZoneSurface { get; }
            public BlockLots BlockLots { get; }
            public string ExportName { get; }
            public bool UseZoneHighCentralPoints { get; }
            public bool AddZoneCogoPoints { get; }
            /// <summary>
            /// The flag defaults match those of RunZoneStrategy, so a record built without them
            /// reads false.
            /// </summary>
            public ZoneStrategyCall(SurfaceHandle s, BlockLots b, string e,
                bool useZoneHighCentralPoints = false,
                bool addZoneCogoPoints = false)
            {
                ZoneSurface = s; BlockLots = b; ExportName = e;
                UseZoneHighCentralPoints = useZoneHighCentralPoints;
                AddZoneCogoPoints = addZoneCogoPoints;
            }
        }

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
            public SpotLabelCall(SurfaceHandle s,
                IReadOnlyList<FeatureLineHandle> fls,
                StyleHandle ls, StyleHandle ms, StyleHandle dms,
                bool spot, bool drain,
                ILabelDedupContext d)
            {
                Surface = s; FeatureLines = fls;
                LabelStyle = ls; MarkerStyle = ms; DrainageMarkerStyle = dms;
                AddSpotLabels = spot; AddDrainageLabels = drain;
                Dedup = d;
            }
        }

        public sealed class SlopeLabelCall
        {
            public SurfaceHandle Surface { get; }
            public IReadOnlyList<FeatureLineHandle> FeatureLines { get; }
            public StyleHandle SlopeLabelStyle { get; }
            public ILabelDedupContext Dedup { get; }
            public SlopeLabelCall(SurfaceHandle s,
                IReadOnlyList<FeatureLineHandle> fls,
                StyleHandle sls,
                ILabelDedupContext d)
            { Surface = s; FeatureLines = fls; SlopeLabelStyle = sls; Dedup = d; }
        }

        public sealed class SpotLabelForHandlesCall
        {
            public SurfaceHandle Surface { get; }
            /// <summary>
            /// Unlike most other records, Handles is a mutable List, so it is the filtered list the
            /// stub built rather than the caller's object.
            /// </summary>
            public List<string> Handles { get; }
            public StyleHandle LabelStyle { get; }
            public StyleHandle MarkerStyle { get; }
            public IRingSource Boundary { get; }
            public ILabelDedupContext Dedup { get; }
            public SpotLabelForHandlesCall(SurfaceHandle s, List<string> handles, StyleHandle ls, StyleHandle ms,
                IRingSource b, ILabelDedupContext d)
            { Surface = s; Handles = handles; LabelStyle = ls; MarkerStyle = ms; Boundary = b; Dedup = d; }
        }

        public sealed class SlopeLabelForHandlesCall
        {
            public SurfaceHandle Surface { get; }
            public List<string> Handles { get; }
            public StyleHandle SlopeLabelStyle { get; }
            public IRingSource Boundary { get; }
            public ILabelDedupContext Dedup { get; }
            public SlopeLabelForHandlesCall(SurfaceHandle s, List<string> handles, StyleHandle sls,
                IRingSource b, ILabelDedupContext d)
            { Surface = s; Handles = handles; SlopeLabelStyle = sls; Boundary = b; Dedup = d; }
        }

        /// <summary>
        /// Has no members and only serves as a distinct object identity for dedup comparisons.
        /// </summary>
        private sealed class StubDedupContext : ILabelDedupContext
        {
        }
    }

    /// <summary>
    /// Captures <see cref="ISurfaceLogger"/> output for assertion.
    /// </summary>
    public sealed class CapturingLogger : ISurfaceLogger
    {
        /// <summary>
        /// Messages keep arrival order, with no level or formatting added.
        /// </summary>
        public void Info(string message) => Messages.Add(message);
        public List<string> Messages { get; } = new List<string>();
    }

    /// <summary>
    /// Simple <see cref="IRingSource"/> backed by an in-memory list of rings.
    /// </summary>
    public sealed class StubRingSource : IRingSource
    {
        private readonly IReadOnlyList<IReadOnlyList<Point2dDto>> _rings;

        public StubRingSource(IReadOnlyList<IReadOnlyList<Point2dDto>> rings)
        {
            // The reference is kept without copying, and GetRings returns that same instance, null
            // included, on every call.
            _rings = rings;
        }

        public IReadOnlyList<IReadOnlyList<Point2dDto>> GetRings() => _rings;
    }
}
