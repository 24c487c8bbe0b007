/*
 * Declares the seams that export and reconciliation code talk through: two switch fields, status
 * and kind enums, state providers whose dictionaries map a string key to lists of handles, cleanup
 * and generation services, a surface gateway and CAD gateways. The providers and the cleanup
 * service use the same dictionary shapes, so a provider's groups can go straight into the matching
 * delete call. Each surface labeling call takes an ILabelDedupContext from CreateDedupContext.
 */
using System;
using System.Collections.Generic;
using LORDETEC.Civil3D.Common.Types;

namespace LORDETEC.Civil3D.Common.Commands
{
    /// <summary>
    /// Switches the QA-report side channel on (on-disk Stitch JSON + CLI log)
    /// without flipping the shipping default in <see cref="ExportQaReportOptions"/>.
    /// Source edits only: recompile to take effect in the plugin, the same
    /// contract as <c>ExportVisualCheckOptions</c>.
    /// </summary>
    public static class ExportQaReportOptions
    {
        /// <summary>
        /// Starts false; as a static field rather than a const, its value is read from this class
        /// at run time instead of being copied into callers.
        /// </summary>
        public static bool Enabled = false;
    }

    /// <summary>
    /// Selects which points IFeatureLineEditor.GetPoints returns; All is zero, so
    /// default(FeatureLinePointKind) is All.
    /// </summary>
    internal enum FeatureLinePointKind
    {
        All,
        Elevation,
        PI,
    }

    public enum ExportStatus
    {
        Succeeded,
        ValidationFailed,
        Failed,
        Cancelled,
    }

    /// <summary>
    /// Switches the export visual check on. Source edits only: recompile to
    /// take effect in the plugin.
    /// </summary>
    public static class ExportVisualCheckOptions
    {
        /// <summary>
        /// Same pattern as ExportQaReportOptions.Enabled: a mutable static field that starts false.
        /// </summary>
        public static bool Enabled = false;
    }

    public interface IEditorOutput
    {
        void WriteMessage(string message);
    }

    /// <summary>
    /// Each dictionary maps a string key to a list of handles; ClearDrainagePoints is the only
    /// member that is not a read-only property.
    /// </summary>
    public interface IGradingStateProvider
    {
        IReadOnlyDictionary<string, IReadOnlyList<FeatureLineHandle>> SetbackFeatureLines { get; }
        IReadOnlyDictionary<string, IReadOnlyList<CadEntityHandle>> SetbackLabels { get; }
        IReadOnlyDictionary<string, IReadOnlyList<FeatureLineHandle>> SwalesFeatureLines { get; }
        IReadOnlyDictionary<string, IReadOnlyList<CadEntityHandle>> WallLabels { get; }
        IReadOnlyDictionary<string, IReadOnlyList<FeatureLineHandle>> CurbFeatureLines { get; }
        void ClearDrainagePoints();
    }

    /// <summary>
    /// Zone counterpart of the grading provider; ZoneExpectedCountAdjustments maps each key to an
    /// integer rather than to handles.
    /// </summary>
    public interface IZoneStateProvider
    {
        IReadOnlyDictionary<string, IReadOnlyList<FeatureLineHandle>> ZoneFeatureLines { get; }
        IReadOnlyDictionary<string, IReadOnlyList<ZonePoint>> ZoneCogoPoints { get; }
        IReadOnlyDictionary<string, int> ZoneExpectedCountAdjustments { get; }
        IReadOnlyDictionary<string, IReadOnlyList<CadEntityHandle>> ZoneSurfaces { get; }
        void ClearZoneState(string exportName);
    }

    /// <summary>
    /// Each delete takes an export name plus a dictionary whose type matches a provider property;
    /// for example, DeleteFeatureLines accepts SetbackFeatureLines, SwalesFeatureLines,
    /// CurbFeatureLines or ZoneFeatureLines as they are.
    /// </summary>
    public interface IExportCleanupService
    {
        void DeleteFeatureLines(string exportName, IReadOnlyDictionary<string, IReadOnlyList<FeatureLineHandle>> groups);
        void DeleteCogoPoints(string exportName, IReadOnlyDictionary<string, IReadOnlyList<ZonePoint>> groups);
        void DeleteLabels(string exportName, IReadOnlyDictionary<string, IReadOnlyList<CadEntityHandle>> groups);
    }

    /// <summary>
    /// Drawing access for the reconciliation pass: it resolves handles to FeatureLineRef, edits
    /// them through a callback, marks results, writes to the command line and checks for
    /// cancellation.
    /// </summary>
    internal interface IReconciliationGateway
    {
        double EndpointMatchTolerance { get; }
        bool BeginBlockLot(string blockLotId);
        /// <summary>
        /// Follows the Try pattern: read featureLine only when the call returns true.
        /// </summary>
        bool TryResolveDrawingFeatureLine(string handle, out FeatureLineRef featureLine);
        bool IsResolvableHandle(string handle);
        /// <summary>
        /// Edits arrive as an Action over IFeatureLineEditor, so the gateway decides when the
        /// editor exists and when the callback runs.
        /// </summary>
        void EditFeatureLine(FeatureLineRef featureLine, Action<IFeatureLineEditor> edit);
        void AddSurfaceLabelPoint(FeatureLineRef featureLine, double x, double y);
        void MarkReconciled(FeatureLineRef featureLine);
        void SetUnresolvedElevations(FeatureLineRef featureLine, bool unresolved);
        void AddExportFeatureLine(FeatureLineRef featureLine);
        void WriteCommandLine(string message);
        void ThrowIfCancelled();
    }

    /// <summary>
    /// StartOperation returns an IDisposable, so a using block can bracket one named operation;
    /// Mark takes a single text line.
    /// </summary>
    internal interface IReconciliationProfiler
    {
        IDisposable StartOperation(string operationName);
        void Mark(string line);
    }

    internal interface IFeatureLineEditor
    {
        IReadOnlyList<PlanPoint> GetPoints(FeatureLinePointKind kind);
        /// <summary>
        /// Returns a nullable PlanPoint, so callers must handle null before they use the result.
        /// </summary>
        PlanPoint? ClosestPointOnLine(PlanPoint point, double tolerance);
        void InsertElevationPoint(PlanPoint point);
        /// <summary>
        /// Elevation is set by vertex index, while insert and delete address a point by its
        /// PlanPoint.
        /// </summary>
        void SetPointElevation(int index, double elevation);
        void DeleteElevationPoint(PlanPoint point);
        /// <summary>
        /// Lets callers classify an exception as a CAD exception without naming CAD exception types
        /// themselves.
        /// </summary>
        bool IsCadException(Exception exception);
    }

    public interface IDrainageService
    {
        int SaveDrainagePoints(string exportName, LORDETEC.Civil3D.Common.Dtos.BlockLots blockLots);
    }

    /// <summary>
    /// Setback, swale and curb generators share one shape: export name, block lots and site in,
    /// feature-line handles out.
    /// </summary>
    public interface ISetbackService
    {
        IReadOnlyList<FeatureLineHandle> GenerateSetbackFeatureLines(
            string exportName,
            LORDETEC.Civil3D.Common.Dtos.BlockLots blockLots,
            SiteHandle siteId);
    }

    /// <summary>
    /// Returns a SiteHandle for a site name; that type is what the generators' and
    /// ISurfaceService's siteId parameters take.
    /// </summary>
    public interface ISiteProvider
    {
        SiteHandle GetOrCreateSite(string siteName);
    }

    public interface ILotLabelService
    {
        IReadOnlyList<CadEntityHandle> PlaceLotLabels(string exportName, LORDETEC.Civil3D.Common.Dtos.BlockLots blockLots, LotLabelOptions options);
    }

    /// <summary>
    /// Takes the same arguments as ILotLabelService.PlaceLotLabels plus a WallLabelTypes value.
    /// </summary>
    public interface IWallLabelService
    {
        IReadOnlyList<CadEntityHandle> PlaceWallLabels(string exportName, LORDETEC.Civil3D.Common.Dtos.BlockLots blockLots, LotLabelOptions options, WallLabelTypes wallLabelTypes);
    }

    public interface IJsonMetadataReader
    {
        /// <summary>
        /// The list type matches the optional selectedSurfaceObjectIds parameter of
        /// ISurfaceService.CreateSurfaceAndApplyLabels.
        /// </summary>
        IReadOnlyList<CadEntityHandle> GetSelectedSurfaceObjectIds();
    }

    public interface ISurfaceService
    {
        CadEntityHandle CreateSurfaceAndApplyLabels(
            string exportName,
            IReadOnlyList<FeatureLineHandle> featureLines,
            LORDETEC.Civil3D.Common.Dtos.BlockLots blockLots,
            SiteHandle siteId,
            IReadOnlyList<CadEntityHandle>? selectedSurfaceObjectIds = null);
    }

    public interface ISurfaceLogger
    {
        void Info(string message);
    }

    /// <summary>
    /// Style handles come from EnsureStyle and surfaces from CreateSurface, and every labeling call
    /// takes a dedup context.
    /// </summary>
    public interface ISurfaceGateway
    {
        /// <summary>
        /// Returns a StyleHandle for a name and a StyleKind; these handles feed CreateSurface and
        /// the label style parameters below.
        /// </summary>
        StyleHandle EnsureStyle(string styleName, StyleKind kind);
        void ApplyStandardStyleEdits(StyleNames names);
        SurfaceHandle CreateSurface(string surfaceName, StyleHandle styleHandle);
        void AddBreaklines(SurfaceHandle surface, IReadOnlyList<FeatureLineHandle> featureLines);
        void AddSurfaceBoundary(SurfaceHandle surface, IRingSource rings);
        /// <summary>
        /// Receives the feature lines already added to the surface alongside the limit-of-grade
        /// handles.
        /// </summary>
        void AddLimitOfGradeBreaklines(
            SurfaceHandle surface,
            IEnumerable<string> limitOfGradeHandles,
            IReadOnlyList<FeatureLineHandle> alreadyAddedFeatureLines);
        IReadOnlyList<string> AddFeatureLineHoles(
            SurfaceHandle surface,
            IReadOnlyList<string> featureLineHandles);
        void NormalizeBreaklinesBeforeBoundaries(SurfaceHandle surface);
        /// <summary>
        /// Returns FeatureLineHandle values, the same type other calls here take as feature-line
        /// inputs.
        /// </summary>
        IReadOnlyList<FeatureLineHandle> AddBoundaryFeatureLineBreaklines(
            SurfaceHandle surface,
            IReadOnlyList<IReadOnlyList<ZonePoint>> rings,
            string exportName);
        void AddRoadTieInBreaklines(
            SurfaceHandle surface,
            IEnumerable<string> roadSurfaceHandles,
            IReadOnlyList<ZonePoint> targetFootprint,
            IReadOnlyList<FeatureLineHandle> existingFeatureLines,
            IReadOnlyList<string> limitOfGradeHandles);
        void AddRoadTieInHideBoundary(
            SurfaceHandle surface,
            IEnumerable<string> roadSurfaceHandles,
            IReadOnlyList<ZonePoint> targetFootprint,
            IReadOnlyList<FeatureLineHandle> protectedFeatureLines);
        /// <summary>
        /// Both flags are optional and default to false; the call returns a list of
        /// FeatureLineHandle.
        /// </summary>
        IReadOnlyList<FeatureLineHandle> RunZoneStrategy(
            SurfaceHandle zoneSurface,
            LORDETEC.Civil3D.Common.Dtos.BlockLots blockLots,
            string exportName,
            bool useZoneHighCentralPoints = false,
            bool addZoneCogoPoints = false);
        /// <summary>
        /// One context can be passed to each of the six labeling methods, so they share one dedup
        /// state.
        /// </summary>
        ILabelDedupContext CreateDedupContext();
        /// <summary>
        /// The two bool flags switch spot labels and drainage labels on or off independently; three
        /// styles are passed in.
        /// </summary>
        void AddSpotElevationLabels(
            SurfaceHandle surface,
            IReadOnlyList<FeatureLineHandle> featureLines,
            StyleHandle labelStyle,
            StyleHandle markerStyle,
            StyleHandle drainageMarkerStyle,
            bool addSpotLabels,
            bool addDrainageLabels,
            ILabelDedupContext dedup);
        void AddSurfaceSlopeLabels(
            SurfaceHandle surface,
            IReadOnlyList<FeatureLineHandle> featureLines,
            StyleHandle slopeLabelStyle,
            ILabelDedupContext dedup);
        void AddSpotElevationLabelsForZoneBoundary(
            SurfaceHandle surface,
            IReadOnlyList<IReadOnlyList<ZonePoint>> boundaryRings,
            StyleHandle labelStyle,
            StyleHandle markerStyle,
            StyleHandle drainageMarkerStyle,
            bool addSpotLabels,
            bool addDrainageLabels,
            ILabelDedupContext dedup);
        void AddSurfaceSlopeLabelsForZoneBoundary(
            SurfaceHandle surface,
            IReadOnlyList<IReadOnlyList<ZonePoint>> boundaryRings,
            StyleHandle slopeLabelStyle,
            ILabelDedupContext dedup);
        void ExcludeFromLabeling(IEnumerable<string> handles);
        void AddSpotElevationLabelsForHandles(
            SurfaceHandle surface,
            IEnumerable<string> handles,
            StyleHandle labelStyle,
            StyleHandle markerStyle,
            IRingSource boundary,
            ILabelDedupContext dedup);
        void AddSurfaceSlopeLabelsForHandles(
            SurfaceHandle surface,
            IEnumerable<string> handles,
            StyleHandle slopeLabelStyle,
            IRingSource boundary,
            ILabelDedupContext dedup);
    }

    /// <summary>
    /// Returns a list of rings, each a list of Point2dDto, so one source can describe several
    /// rings.
    /// </summary>
    public interface IRingSource
    {
        IReadOnlyList<IReadOnlyList<Point2dDto>> GetRings();
    }

    /// <summary>
    /// The five kinds EnsureStyle accepts; Surface is zero, the default value.
    /// </summary>
    public enum StyleKind
    {
        Surface,
        SpotElevationLabel,
        SpotElevationMarker,
        DrainageElevationMarker,
        SlopeLabel,
    }

    public interface ISwaleService
    {
        IReadOnlyList<FeatureLineHandle> GenerateSwaleFeatureLines(
            string exportName,
            LORDETEC.Civil3D.Common.Dtos.BlockLots blockLots,
            SiteHandle siteId);
    }

    public enum SetbackGeometrySource
    {
        None,
        Segments,
        Lines,
    }

    /// <summary>
    /// Same generator shape as ISetbackService and ISwaleService, but internal rather than public.
    /// </summary>
    internal interface ICurbService
    {
        IReadOnlyList<FeatureLineHandle> GenerateCurbsFeatureLines(string exportName, LORDETEC.Civil3D.Common.Dtos.BlockLots blockLots, SiteHandle siteId);
    }

    internal interface IDebugLog
    {
        void Debug(string message);
    }

    public interface IExportCadGateway
    {
        void FocusActiveCivil3DWindow();

        /// <summary>
        /// Every parameter after featureLines is optional and defaults to null; zoomMin and zoomMax
        /// are nullable ZonePoint values.
        /// </summary>
        void SelectAndZoomFeatureLines(
            IReadOnlyList<FeatureLineHandle> featureLines,
            IReadOnlyList<string>? excludeHandles = null,
            IReadOnlyList<CadEntityHandle>? surfaces = null,
            ZonePoint? zoomMin = null,
            ZonePoint? zoomMax = null);

        /// <summary>
        /// Overloaded for FeatureLineHandle and CadEntityHandle, so both handle kinds can be
        /// checked without conversion.
        /// </summary>
        bool IsResident(FeatureLineHandle handle);
        bool IsResident(CadEntityHandle handle);
    }
}
