/*
 * Runs the 2D grading feature-line check on the open drawing without its wizard UI, using a layer
 * configuration taken from pending wizard state or from the saved state file, then gathers every
 * edge wrapper the run produced. Each Overhang or Underhang result becomes a report row. Overhangs
 * whose two curve handles resolve to two distinct live objects are sent to the trim/extend autofix
 * service, up to eight per run. Two optional environment variables can first shorten or duplicate
 * named curves inside xref databases, and any duplicates are erased after the hang loop. Underhang
 * candidates, overlap rows, an edge inventory and a replay of the hang checkers follow, each in
 * its own try, and the single report dictionary is written out once before Run returns.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using LORDETEC.Civil3D.Common;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.MVVM.Models;
using LORDETEC.Civil3D.Common.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Handlers.Nodes.Strategies;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Resolvers;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Wrappers;
using Core;
using Commands.Production;
using Environment = System.Environment;
using Exception = System.Exception;
using DtoPointsError = Dtos.PointDistanceError;
using DtoOverlapSegment = Dtos.OverlapSegmentDto;

namespace LORDETEC.Civil3D.Common
{
    /// <summary>
    /// Debug probe: applies the drawing's persisted wizard layer roles, runs the
    /// grading-feature-line 2D pipeline without the wizard UI, resolves each hang
    /// DTO's two curve handles (wrapper adjacency, host handle, composite→definition
    /// adapter) and runs the production promote + trim/extend autofix on overhangs.
    ///
    /// Results:
    /// - Per hang: classification, distance, edge and DTO handles, how each handle
    ///   resolved and the outcome of the trim attempt.
    /// - Underhang candidates, overlap rows, an edge inventory and a replay of the
    ///   boundary and lot-line hang checks after the run.
    ///
    /// The report is written to the log and as JSON to the Logs folder.
    /// Command: BRIBERIX_XREFHEADLESSAUTOFIX
    /// </summary>
    public class XrefHeadlessAutofixProbeCommand : BaseCommand
    {
        /// <summary>
        /// The same string names the AutoCAD command through the CommandMethod attribute below and
        /// is returned as CommandParameter, so changing it renames the command typed at the prompt.
        /// </summary>
        public const string Parameter = "BRIBERIX_XREFHEADLESSAUTOFIX";
        public const string Title = "Headless 2D + Autofix Probe";
        public const string Content = "Debug: run the 2D check and trim overhangs without the wizard, then report per-hang outcomes.";
        public const string ExpandedContent = "Applies the drawing's persisted wizard layer roles, runs the 2D pipeline, resolves every hang DTO's two curve handles and trims each overhang through the production autofix service. Reports to Logs.";

        /// <summary>
        /// Caps how many overhangs per run are sent to the trim/extend service. Overhangs past the
        /// eighth that still resolve to two curves are reported, only without trim fields. The
        /// counter rises only when a trim is actually attempted, so rows that fail to resolve don't
        /// use up the budget.
        /// </summary>
        private const int MaxTrimAttempts = 8;

        public override string CommandTitle => Title;
        public override string CommandContent => Content;
        public override string CommandExpandedContent => ExpandedContent;
        public override string CommandLargeIcon => string.Empty;
        public override string CommandSmallIcon => string.Empty;
        public override string CommandParameter => Parameter;

        /// <summary>
        /// The probe takes no user settings, so the base class gets an empty list.
        /// </summary>
        protected override List<SettingModel> InitializeSettings() => new List<SettingModel>();

        [CommandMethod(Parameter)]
        public void ExecuteXrefHeadlessAutofixProbeCommand()
        {
            ExecuteCommand();
        }

        protected override void Run(Document doc)
        {
            // The report is a plain string-keyed dictionary, so any value added later, including
            // nested lists and dictionaries, serializes as JSON in WriteReport. doc may be null
            // here; the drawing name is then empty.
            var report = new Dictionary<string, object>
            {
                ["probe"] = "xref-headless-autofix",
                ["timestampUtc"] = DateTime.UtcNow.ToString("o"),
                ["drawing"] = doc?.Name ?? string.Empty,
            };
            var hangRows = new List<Dictionary<string, object>>();
            // The list is stored in the report before it is filled. Rows appended in the hang loop
            // still appear in the output because the dictionary holds the same list reference.
            report["hangs"] = hangRows;

            try
            {
                // Null means neither a pending payload nor a state-file entry matched this
                // drawing. The report is then written with an error, and the run stops before any
                // pipeline object is created.
                var layerConfig = LoadLayerConfiguration(doc);
                if (layerConfig == null)
                {
                    report["error"] = "No persisted wizard layer selection for this drawing (WizardState.json).";
                    WriteReport(report);
                    return;
                }
                report["layers"] = layerConfig.Layers;
                report["minIssueLengthToFlag"] = layerConfig.MinIssueLengthToFlag;
                report["maxIssueLengthToFlag"] = layerConfig.MaxIssueLengthToFlag;

                // A fresh production command instance is created only to read its _settings, so
                // the probe runs with the settings such an instance carries.
                var settings = new GradingFeatureLines2DWorkCommand()._settings;
                var work = new GradingFeatureLines2DWork(doc, settings);
                work.ApplyWizardPayload(layerConfig);
                work.OpenWizardInsteadOfLayerNameReview = true;
                // The work object is stored in the GradingStateManager static before validation
                // and the run, so any code reading that static during this run sees this instance.
                GradingStateManager.GradingFeatureLines2DWorkInstance = work;

                // runStart is taken before validation and the optional curve edits, so runSeconds
                // includes them, not only RunGradingFeatureLinesOperations.
                var runStart = DateTime.UtcNow;
                work.CheckForLayersRequirements();
                report["canExecuteAfterValidation"] = work.CanExecuteAfterValidation;
                // When validation fails, the report is written with the flag and an error, and
                // nothing in the drawing or in xref databases has been changed yet.
                if (!work.CanExecuteAfterValidation)
                {
                    report["error"] = "Layer requirements check failed; 2D run not started.";
                    WriteReport(report);
                    return;
                }
                // EVMENIX_XREF_PROBE_SHORTEN: shorten xref definition curves at both ends
                // before the run. Value: "handle:feet;handle:feet" (xref curves by hex
                // handle), applied only in the xref-owning database.
                try
                {
                    // Runs before RunGradingFeatureLinesOperations so the pipeline sees the
                    // shortened geometry. Any exception, including a malformed feet value, is
                    // recorded as shortenError and the run continues.
                    report["shortened"] = ShortenXrefCurvesFromEnvironment(doc);
                }
                catch (Exception ex)
                {
                    report["shortenError"] = ex.GetType().Name + ": " + ex.Message;
                }
                // EVMENIX_XREF_PROBE_DUPLICATE: append source duplicates of the named xref
                // curves next to their originals. Created handles are remembered for the
                // post-run erase.
                var createdDuplicateHandles = new List<string>();
                // createdDuplicateHandles is filled by the duplicate step and read after the hang
                // loop by EraseInjectedDuplicates, the only place the copies are removed. If the
                // duplicate step throws partway, handles already added stay in the list and are
                // still processed.
                try
                {
                    report["duplicated"] = DuplicateXrefCurvesFromEnvironment(doc, createdDuplicateHandles);
                }
                catch (Exception ex)
                {
                    report["duplicateError"] = ex.GetType().Name + ": " + ex.Message;
                }
                // Exceptions from the pipeline propagate to the outer catch, which records error
                // and stack and skips every later section.
                work.RunGradingFeatureLinesOperations();
                report["runSeconds"] = Math.Round((DateTime.UtcNow - runStart).TotalSeconds, 1);

                // The flattening drops null lists, null entries and objects that are not
                // EdgeWrapperBase. A null dictionary gives an empty edge list, so every later step
                // runs over nothing.
                var blockById = work.BlockLotObjectsDict;
                var allEdges = blockById?.Values
                    .Where(list => list != null)
                    .SelectMany(list => list)
                    .OfType<EdgeWrapperBase>()
                    .Where(edge => edge != null)
                    .ToList() ?? new List<EdgeWrapperBase>();
                report["edgeCount"] = allEdges.Count;
                // Gives per-key wrapper counts, with 0 for a null list. The whole entry is null
                // when the dictionary itself is null.
                report["roles"] = blockById?.ToDictionary(kv => kv.Key, kv => kv.Value?.Count ?? 0);

                int overhangs = 0, underhangs = 0, resolved = 0, trimAttempted = 0, trimOk = 0, trimEndsMatched = 0;
                foreach (var edge in allEdges)
                {
                    // Hang results are read from the edge's NodesResult as a list of
                    // OperationResult. An edge whose value is missing or of another type
                    // contributes no rows.
                    var hangs = edge.Attributes?.NodesResult?.Value as List<OperationResult>;
                    if (hangs == null) continue;
                    foreach (var opResult in hangs)
                    {
                        // Only point-distance DTOs of type Overhang or Underhang become rows.
                        // Other error types in the same list are skipped without being counted.
                        if (!(opResult?.Value is DtoPointsError dto)) continue;
                        if (dto.ErrorType != NodeErrorType.Overhang && dto.ErrorType != NodeErrorType.Underhang)
                            continue;
                        bool isOverhang = dto.ErrorType == NodeErrorType.Overhang;
                        if (isOverhang) overhangs++; else underhangs++;

                        var row = new Dictionary<string, object>
                        {
                            ["type"] = dto.ErrorType.ToString(),
                            ["distance"] = dto.Distance,
                            ["flag"] = opResult.FlagHandleId,
                            ["edgeHandleId"] = edge.HandleId,
                            ["edgeFromBlockInsert"] = edge.IsGeometryFromBlockInsert,
                            ["edgeDbIsXref"] = IsXrefDb(edge.ObjectId),
                            ["dtoCurrent"] = dto.CurrentCurveHandleId ?? "null",
                            ["dtoTesting"] = dto.TestingCurveHandleId ?? "null",
                            ["edgeType"] = edge.GetType().Name,
                            ["edgeParent"] = edge.Parent == null
                                ? null
                                : $"{edge.Parent.GetType().Name}/{edge.Parent.HandleId}/block={edge.Parent.IsGeometryFromBlockInsert}",
                            ["edgeSubEdges"] = (edge as IPolySubEdgeContainer)?.SubEdgeWrappers?.Count(),
                        };
                        // Another collected wrapper of the same curve from the other side
                        // (definition vs. block insert), if any.
                        row["twinInDictionary"] = allEdges.FirstOrDefault(e =>
                            !ReferenceEquals(e, edge) && e.ObjectId == edge.ObjectId &&
                            e.IsGeometryFromBlockInsert != edge.IsGeometryFromBlockInsert)
                            is EdgeWrapperBase twin
                                ? $"{twin.GetType().Name}/{twin.HandleId}/block={twin.IsGeometryFromBlockInsert}"
                                : null;
                        // These diagnostics compare the DTO's point with the straight chord
                        // between the edge's start and end points, not with the curve itself. A
                        // failure only adds geometryError, so the row is still resolved and
                        // reported.
                        try
                        {
                            var ip = dto.Point;
                            var edgeStart = edge.StartPoint;
                            var edgeEnd = edge.EndPoint;
                            if (ip != null && edgeStart != null && edgeEnd != null)
                            {
                                double dx = edgeEnd.X - edgeStart.X, dy = edgeEnd.Y - edgeStart.Y;
                                double segLen2 = dx * dx + dy * dy;
                                // param is the projection of ip onto the chord, as a fraction of
                                // its length. For example, start (0,0), end (10,0) and ip (4,3)
                                // give 40/100 = 0.4. A chord with squared length under 1e-12 gives
                                // NaN, and the kind becomes "unknown".
                                double param = segLen2 > 1e-12
                                    ? ((ip.X - edgeStart.X) * dx + (ip.Y - edgeStart.Y) * dy) / segLen2
                                    : double.NaN;
                                double toStart = Math.Sqrt((ip.X - edgeStart.X) * (ip.X - edgeStart.X) + (ip.Y - edgeStart.Y) * (ip.Y - edgeStart.Y));
                                double toEnd = Math.Sqrt((ip.X - edgeEnd.X) * (ip.X - edgeEnd.X) + (ip.Y - edgeEnd.Y) * (ip.Y - edgeEnd.Y));
                                row["ipParamAlongEdge"] = double.IsNaN(param) ? null : (object)Math.Round(param, 4);
                                row["ipToStart"] = Math.Round(toStart, 3);
                                row["ipToEnd"] = Math.Round(toEnd, 3);
                                // The kind depends on param alone. Values strictly between 0 and 1
                                // count as on the edge; ip (12,0) on the same chord gives 1.2 and
                                // the underhang label, and exactly 0 or 1 are labelled underhang
                                // too. This label is computed separately from dto.ErrorType.
                                row["geometricKind"] = double.IsNaN(param)
                                    ? "unknown"
                                    : param > 0.0 && param < 1.0 ? "overhang(ip on edge)" : "underhang(ip beyond end)";
                                row["nakedNodeAt"] = dto.NakedNode?.OriginalPosition == null ? null
                                    : $"{Math.Round(dto.NakedNode.OriginalPosition.X, 3)},{Math.Round(dto.NakedNode.OriginalPosition.Y, 3)}";
                                row["edgeStart"] = $"{Math.Round(edgeStart.X, 3)},{Math.Round(edgeStart.Y, 3)}";
                                row["edgeEnd"] = $"{Math.Round(edgeEnd.X, 3)},{Math.Round(edgeEnd.Y, 3)}";
                                row["ip"] = $"{Math.Round(ip.X, 3)},{Math.Round(ip.Y, 3)}";
                            }
                        }
                        catch (Exception geoEx)
                        {
                            row["geometryError"] = geoEx.Message;
                        }

                        // When only the testing handle names this edge, swap the pair so the
                        // edge's own curve comes first.
                        bool dtoOnBlockSide = EdgeWrapperBase.DtoHandleMatchesEdge(dto.CurrentCurveHandleId, edge);
                        bool dtoOnDefSide = EdgeWrapperBase.DtoHandleMatchesEdge(dto.TestingCurveHandleId, edge);
                        // For example, if only TestingCurveHandleId matches this edge,
                        // promotionCurrent takes the testing handle and promotionTesting the
                        // current one. When both handles match, or neither does, the DTO's own
                        // order is kept.
                        string promotionCurrent = dtoOnDefSide && !dtoOnBlockSide
                            ? dto.TestingCurveHandleId
                            : dto.CurrentCurveHandleId;
                        string promotionTesting = dtoOnDefSide && !dtoOnBlockSide
                            ? dto.CurrentCurveHandleId
                            : dto.TestingCurveHandleId;

                        // resolveVia keeps one entry per handle in order, including "unresolved".
                        // resolveIds holds only successes, so the two lists can differ in length.
                        var resolveIds = new List<ObjectId>();
                        var resolveVia = new List<string>();
                        foreach (var handle in new[] { promotionCurrent, promotionTesting })
                        {
                            if (TryResolve(doc, allEdges, handle, out ObjectId resolvedId, out string via))
                            {
                                resolveIds.Add(resolvedId);
                                resolveVia.Add(via);
                            }
                            else resolveVia.Add("unresolved");
                        }
                        // Invalid or erased ids are dropped and equal ids collapse into one. Two
                        // handles that resolve to the same ObjectId therefore count once, and only
                        // a pair of distinct live ids counts as resolved and can be trimmed.
                        resolveIds = resolveIds
                            .Where(id => id.IsValid && !id.IsErased)
                            .Distinct()
                            .ToList();
                        row["resolvedVia"] = resolveVia;
                        row["resolvedDistinct"] = resolveIds.Count;
                        row["resolvedHandles"] = resolveIds.Select(id => id.Handle.ToString()).ToList();
                        if (resolveIds.Count == 2) resolved++;

                        // Trims go only to overhangs with two distinct ids, and only while fewer
                        // than MaxTrimAttempts have been tried. The counter rises before the call,
                        // so an attempt that throws still uses one slot.
                        if (isOverhang && resolveIds.Count == 2 && trimAttempted < MaxTrimAttempts)
                        {
                            trimAttempted++;
                            // The naked node's position is optional input. If it is missing, or
                            // the conversion throws, the service receives null.
                            Point3d? nakedAt = null;
                            try
                            {
                                if (dto.NakedNode?.OriginalPosition != null)
                                    nakedAt = dto.NakedNode.OriginalPosition.GetAutocadPoint3d();
                            }
                            catch { }

                            try
                            {
                                // The service gets both ids, the full edge list and this edge. A
                                // null result reads as failure in trimSuccess, and an exception
                                // becomes trimException instead of stopping the loop.
                                var result = HangingIssueAutofixService.RunPromoteAndTrimExtend(
                                    resolveIds, allEdges, edge, nakedAt, "overhang");
                                row["trimSuccess"] = result?.Success ?? false;
                                row["trimStatus"] = result?.Status.ToString();
                                row["trimError"] = result?.ErrorMessage;
                                row["trimEndsMatched"] = result?.EndsMatched;
                                row["trimCoincidence"] = result?.CoincidenceDistance;
                                if (result != null && result.Success) trimOk++;
                                // trimOk and trimEndsMatched are counted independently, so a row
                                // can add to one without the other.
                                if (result?.EndsMatched == true) trimEndsMatched++;
                            }
                            catch (Exception fixEx)
                            {
                                row["trimSuccess"] = false;
                                row["trimException"] = fixEx.GetType().Name + ": " + fixEx.Message;
                            }
                        }

                        // Every counted hang gets a row, trimmed or not, so the hangs list length
                        // equals overhangs plus underhangs in the summary.
                        hangRows.Add(row);
                    }
                }
                // Naked lot-line ends with a lot-line/RW/PL curve ahead within
                // MaxIssueLengthToFlag, reported as underhang candidates. No autofix runs here.
                try
                {
                    // The scan reads the finished hang rows to mark which candidates already have
                    // a hang DTO, so it must run after the hang loop.
                    report["underhangCandidates"] = ScanUnderhangCandidates(
                        allEdges, hangRows, layerConfig.MaxIssueLengthToFlag);
                }
                catch (Exception underEx)
                {
                    report["underhangScanError"] = underEx.GetType().Name + ": " + underEx.Message;
                }

                // Overlap rows from each edge's overlap results.
                try
                {
                    report["overlaps"] = CollectOverlapRows(allEdges);
                }
                catch (Exception ovEx)
                {
                    report["overlapsError"] = ovEx.GetType().Name + ": " + ovEx.Message;
                }

                // Erase the source duplicates appended before the run.
                try
                {
                    // Runs after the hang loop because it finds each duplicate among the collected
                    // wrappers by handle. It also runs before the inventory and the gate replay,
                    // so the replay opens curves after the erase.
                    report["duplicateErase"] = EraseInjectedDuplicates(doc, allEdges, createdDuplicateHandles);
                }
                catch (Exception erEx)
                {
                    report["duplicateEraseError"] = erEx.GetType().Name + ": " + erEx.Message;
                }

                // Per-edge inventory of what the wrappers hold after the run.
                try
                {
                    report["edges"] = BuildEdgeInventory(allEdges);
                }
                catch (Exception invEx)
                {
                    report["edgeInventoryError"] = invEx.GetType().Name + ": " + invEx.Message;
                }

                // Gate replay: re-ask the boundary and lot-line hang checks after the run
                // and report what they flag. No autofix runs here.
                try
                {
                    // curveSamples is filled inside ReplayHangGates as a side output and stored
                    // under its own key. GlobalEqualPointTolerance is passed as the minimum
                    // extension and MaxIssueLengthToFlag as the maximum.
                    var curveSamples = new Dictionary<string, object>();
                    report["gateReplay"] = ReplayHangGates(doc, allEdges,
                        DocumentManager.GlobalEqualPointTolerance, layerConfig.MaxIssueLengthToFlag, curveSamples);
                    report["curveSamples"] = curveSamples;
                }
                catch (Exception gateEx)
                {
                    report["gateReplayError"] = gateEx.GetType().Name + ": " + gateEx.Message;
                }

                // The counters cover only the hang loop. The resolved count includes underhangs as
                // well as overhangs whose two handles reached distinct live ids.
                report["summary"] = new Dictionary<string, object>
                {
                    ["overhangs"] = overhangs,
                    ["underhangs"] = underhangs,
                    ["hangsResolvingToTwoCurves"] = resolved,
                    ["trimAttempted"] = trimAttempted,
                    ["trimSucceeded"] = trimOk,
                    ["trimEndsMatched"] = trimEndsMatched,
                };
            }
            catch (Exception ex)
            {
                // A failure anywhere above ends the remaining sections. Whatever is already in
                // report is kept and written together with the error and stack.
                report["error"] = ex.GetType().Name + ": " + ex.Message;
                report["stack"] = ex.StackTrace;
            }

            WriteReport(report);
        }

        private static LayerConfiguration LoadLayerConfiguration(Document doc)
        {
            // A pending wizard payload takes priority; the state file is read only when none is
            // pending.
            var pending = WizardStateService.GetPendingWizard2DPayload(doc);
            if (pending != null) return pending;
            // Fallback: read the persisted wizard state file directly.
            try
            {
                // The state file sits in the per-user local application data folder. A missing
                // file, or a document with no name, returns null without reading anything.
                string file = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "LORDETEC", "Civil3D", "Logs", "WizardState.json");
                if (!System.IO.File.Exists(file) || string.IsNullOrEmpty(doc?.Name)) return null;
                var root = JsonConvert.DeserializeObject<JObject>(System.IO.File.ReadAllText(file));
                // layerSelections must be a JSON object. Only the file-name part of each property
                // name is compared with the drawing's, ignoring case, so C:\a\Site.dwg and
                // D:\b\SITE.DWG both match a drawing named Site.dwg, and the first match in file
                // order wins.
                if (root?["layerSelections"] is not JObject selections) return null;
                string keyName = System.IO.Path.GetFileName(doc.Name);
                foreach (var prop in selections.Properties())
                {
                    if (string.Equals(System.IO.Path.GetFileName(prop.Name), keyName, StringComparison.OrdinalIgnoreCase))
                        return prop.Value.ToObject<LayerConfiguration>();
                }
            }
            catch (Exception ex)
            {
                // Read and parse errors are logged, and the caller gets null, the same as for no
                // match.
                GradingFeatureLinesLogger.Debug("[Headless Autofix Probe] WizardState fallback failed: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Finds naked lot-line ends that a straight extension would carry onto another lot-line,
        /// RW or PL edge within maxGap. It works only from wrapper node positions, not from
        /// database curves, and changes nothing. The first row returned is a summary holding the
        /// count of naked ends seen and the candidate count.
        /// </summary>
        private static List<Dictionary<string, object>> ScanUnderhangCandidates(
            List<EdgeWrapperBase> allEdges, List<Dictionary<string, object>> hangRows, double maxGap)
        {
            var rows = new List<Dictionary<string, object>>();
            // Naked lot-line ends, measured along their last segment to the nearest
            // lot-line/RW/PL curve ahead.
            var lotLines = allEdges.Where(e => e.JsonLayerName == LayerManager.LOTLINE_JSON_NAME).ToList();
            // The target set includes lot lines, so one lot line can report another as its target.
            // An edge is never tested against itself or against any wrapper with the same
            // ObjectId.
            var rwPl = allEdges.Where(e =>
                e.JsonLayerName == LayerManager.LOTLINE_JSON_NAME ||
                e.JsonLayerName == LayerManager.RIGHT_OF_WAY_JSON_NAME ||
                e.JsonLayerName == LayerManager.PROPERTY_LINE_JSON_NAME).ToList();
            int nakedEnds = 0;
            foreach (var edge in lotLines)
            {
                var nodes = (edge.Nodes ?? new List<NodeWrapper>())
                    .Where(n => n?.OriginalPosition != null)
                    .ToList();
                // Edges with fewer than two positioned nodes have no last segment to extend and
                // are skipped.
                if (nodes.Count < 2) continue;
                for (int end = 0; end < 2; end++)
                {
                    // End 0 uses the first node and the direction from the second node to it. End
                    // 1 uses the last node and the direction from the second-to-last node, so the
                    // ray always points outward past the end.
                    var nk = end == 0 ? nodes[0] : nodes[nodes.Count - 1];
                    if (nk == null || !nk.IsNaked) continue;
                    nakedEnds++;
                    double px = nk.OriginalPosition.X, py = nk.OriginalPosition.Y;
                    double ddx = px - (nodes[end == 0 ? 1 : nodes.Count - 2]).OriginalPosition.X;
                    double ddy = py - (nodes[end == 0 ? 1 : nodes.Count - 2]).OriginalPosition.Y;
                    double dl = Math.Sqrt(ddx * ddx + ddy * ddy);
                    // A zero-length last segment gives no direction and the end is skipped, though
                    // it was already counted in nakedEnds.
                    if (dl < 1e-9) continue;
                    // Normalizing makes t below a distance in drawing units rather than a fraction
                    // of the segment.
                    ddx /= dl; ddy /= dl;
                    double best = double.MaxValue;
                    EdgeWrapperBase bestEdge = null;
                    // For each straight segment between consecutive target nodes, the ray p + t·d
                    // is intersected with a + s·(b − a) using 2D cross products. Near-parallel
                    // pairs, with denom under 1e-12, are skipped.
                    foreach (var other in rwPl)
                    {
                        if (ReferenceEquals(other, edge) || other.ObjectId == edge.ObjectId) continue;
                        var oNodes = (other.Nodes ?? new List<NodeWrapper>())
                            .Where(n => n?.OriginalPosition != null)
                            .ToList();
                        if (oNodes.Count < 2) continue;
                        for (int i = 0; i + 1 < oNodes.Count; i++)
                        {
                            double ax = oNodes[i].OriginalPosition.X, ay = oNodes[i].OriginalPosition.Y;
                            double bx2 = oNodes[i + 1].OriginalPosition.X, by2 = oNodes[i + 1].OriginalPosition.Y;
                            double rsx = bx2 - ax, rsy = by2 - ay;
                            double denom = ddx * rsy - ddy * rsx;
                            if (Math.Abs(denom) < 1e-12) continue;
                            // For example, an end at (10,0) with direction (1,0) and a target
                            // segment from (15,−5) to (15,5) give denom = 10, t = (5·10 −
                            // (−5)·0)/10 = 5 and s = (5·0 − (−5)·1)/10 = 0.5. The hit lies
                            // mid-segment, 5 units ahead.
                            double t = ((ax - px) * rsy - (ay - py) * rsx) / denom;
                            double sParam = ((ax - px) * ddy - (ay - py) * ddx) / denom;
                            // Hits at or behind the end (t ≤ 1e-6) are ignored, and s must fall
                            // within the segment with a 1e-6 margin. The smallest t over all
                            // targets and segments wins.
                            if (t <= 1e-6) continue;
                            if (sParam < -1e-6 || sParam > 1.000001) continue;
                            if (t < best) { best = t; bestEdge = other; }
                        }
                    }
                    // Only the nearest hit is judged, and the end becomes a candidate only if that
                    // hit is no farther than maxGap.
                    if (bestEdge == null || best > maxGap) continue;
                    // Marked true when any hang row names this edge's handle, at either end, or
                    // when a row's naked node sits at this end. The position test compares
                    // strings, so it relies on the same 3-decimal formatting used for nakedNodeAt.
                    bool hasDtoOnNode = hangRows.Any(r =>
                        string.Equals(r["edgeHandleId"] as string, edge.HandleId, StringComparison.OrdinalIgnoreCase) ||
                        r.TryGetValue("nakedNodeAt", out var at) && at is string s &&
                        s == $"{Math.Round(px, 3)},{Math.Round(py, 3)}");
                    rows.Add(new Dictionary<string, object>
                    {
                        ["edgeHandleId"] = edge.HandleId,
                        ["end"] = end == 0 ? "start" : "end",
                        ["at"] = $"{Math.Round(px, 3)},{Math.Round(py, 3)}",
                        ["shortfall"] = Math.Round(best, 3),
                        ["targetRole"] = bestEdge.JsonLayerName,
                        ["targetHandleId"] = bestEdge.HandleId,
                        ["edgeFromBlockInsert"] = edge.IsGeometryFromBlockInsert,
                        ["hasHangDtoOnEdge"] = hasDtoOnNode,
                    });
                }
            }
            // candidates is rows.Count read before the summary is inserted at index 0, so it
            // counts candidate rows only.
            rows.Insert(0, new Dictionary<string, object>
            {
                ["nakedLotLineEnds"] = nakedEnds,
                ["candidates"] = rows.Count,
            });
            return rows;
        }

        /// <summary>
        /// Experiment: add a source duplicate of the named definition curves to
        /// their OWNING database, recording the appended entity handles.
        /// The copies are reported and their handles returned for an explicit
        /// erase; nothing is ever erased by this method.
        /// </summary>
        private static List<object> DuplicateXrefCurvesFromEnvironment(Document doc, List<string> createdHandles)
        {
            // Spec items are hex handles separated by ';' or ','. An unset or blank variable
            // returns an empty list and touches no database.
            var actions = new List<object>();
            string spec = Environment.GetEnvironmentVariable("EVMENIX_XREF_PROBE_DUPLICATE");
            if (string.IsNullOrWhiteSpace(spec)) return actions;
            var xrefDatabases = new List<Database>();
            // Xref databases are gathered once, from block table records marked as external
            // references. Records whose GetXrefDatabase call gives null are left out, so an item
            // can only be found in a database gathered here.
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                foreach (ObjectId btrId in (BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead))
                {
                    var rec = (BlockTableRecord)tr.GetObject(btrId, OpenMode.ForRead);
                    if (!rec.IsFromExternalReference) continue;
                    var xdb = rec.GetXrefDatabase(false);
                    if (xdb != null) xrefDatabases.Add(xdb);
                }
                tr.Commit();
            }
            foreach (string item in spec.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string hex = item.Trim();
                var row = new Dictionary<string, object> { ["handle"] = hex };
                actions.Add(row);
                try
                {
                    // Convert.ToInt64 with base 16 throws on text that isn't hex. That is caught
                    // per item and recorded as the result, so the remaining items still run.
                    Handle handle = new Handle(Convert.ToInt64(hex, 16));
                    ObjectId sourceId = ObjectId.Null;
                    Database sourceDb = null;
                    // A handle is unique only within one database, so the first gathered database
                    // holding a live object with this handle is used.
                    foreach (var candidate in xrefDatabases)
                    {
                        if (candidate.TryGetObjectId(handle, out ObjectId id) && id.IsValid && !id.IsErased)
                        {
                            sourceId = id;
                            sourceDb = candidate;
                            break;
                        }
                    }
                    if (sourceDb == null)
                    {
                        row["result"] = "not found in any xref database";
                        continue;
                    }
                    using (var tr = sourceDb.TransactionManager.StartTransaction())
                    {
                        var sourceEntity = tr.GetObject(sourceId, OpenMode.ForRead) as Entity;
                        if (sourceEntity == null)
                        {
                            row["result"] = "not an entity";
                            tr.Commit();
                            continue;
                        }
                        // The clone is appended to the block table record that owns the source, in
                        // the source's own database. It is registered with the transaction before
                        // commit.
                        var owner = (BlockTableRecord)tr.GetObject(sourceEntity.OwnerId, OpenMode.ForWrite);
                        var clone = (Entity)sourceEntity.Clone();
                        owner.AppendEntity(clone);
                        tr.AddNewlyCreatedDBObject(clone, true);
                        tr.Commit();
                        // The new handle is read after commit and stored both in the row and in
                        // the caller's list that drives the later erase.
                        string created = clone.ObjectId.Handle.ToString();
                        createdHandles.Add(created);
                        row["result"] = "ok";
                        row["db"] = System.IO.Path.GetFileName(sourceDb.Filename);
                        row["createdHandle"] = created;
                    }
                }
                catch (Exception ex)
                {
                    row["result"] = ex.GetType().Name + ": " + ex.Message;
                }
            }
            return actions;
        }

        /// <summary>
        /// Overlap rows straight from each edge's OverlapResult: type, both DTO
        /// handles, length and owning edge.
        /// </summary>
        private static List<object> CollectOverlapRows(List<EdgeWrapperBase> allEdges)
        {
            var rows = new List<object>();
            foreach (var edge in allEdges)
            {
                // Results are read as stored. Entries whose value is not an overlap segment DTO
                // are skipped, and the drawing is not touched.
                var results = edge.Attributes?.OverlapResult?.Value as List<OperationResult>;
                if (results == null) continue;
                foreach (var res in results)
                {
                    if (!(res?.Value is DtoOverlapSegment seg)) continue;
                    // edgeDefHex, the handle of the wrapper's ObjectId, is reported beside the
                    // wrapper's HandleId so the two identifiers can be compared in the report.
                    rows.Add(new Dictionary<string, object>
                    {
                        ["edge"] = edge.HandleId,
                        ["edgeDefHex"] = edge.ObjectId.Handle.ToString(),
                        ["edgeFromBlockInsert"] = edge.IsGeometryFromBlockInsert,
                        ["type"] = seg.OverlapType.ToString(),
                        ["current"] = seg.CurrentCurveHandleId,
                        ["testing"] = seg.TestingCurveHandleId,
                        ["length"] = Math.Round(seg.OverlapLength, 4),
                        ["flag"] = res.FlagHandleId,
                        ["actionResult"] = res.ActionResultType.ToString(),
                    });
                }
            }
            return rows;
        }

        /// <summary>
        /// Erase the experiment's source duplicates through the production
        /// definition-curve erase, reporting the owning file before and after.
        /// </summary>
        private static List<object> EraseInjectedDuplicates(Document doc, List<EdgeWrapperBase> allEdges, List<string> duplicateHandles)
        {
            // Each duplicate handle gets a row. The first wrapper whose ObjectId handle matches
            // it, ignoring case, is treated as that duplicate's edge.
            var actions = new List<object>();
            foreach (string hex in duplicateHandles)
            {
                var row = new Dictionary<string, object> { ["duplicateHandle"] = hex };
                actions.Add(row);
                var owner = allEdges.FirstOrDefault(e => e.ObjectId.IsValid && !e.ObjectId.IsNull &&
                    string.Equals(e.ObjectId.Handle.ToString(), hex, StringComparison.OrdinalIgnoreCase));
                // A duplicate that was not collected as a wrapper is not erased by this method.
                if (owner == null) { row["result"] = "duplicate was not collected as an edge"; continue; }
                row["edge"] = owner.HandleId;
                row["edgeFromBlockInsert"] = owner.IsGeometryFromBlockInsert;
                // File size and last-write time are taken before the erase, so the row can show
                // whether the owning file was written. If the database has no file name, the
                // FileInfo calls throw, the values stay at -1 and MinValue, and the file fields
                // are left out of the row.
                string file = null;
                long sizeBefore = -1;
                DateTime lastWriteBefore = DateTime.MinValue;
                try
                {
                    file = owner.ObjectId.Database?.Filename;
                    var before = new System.IO.FileInfo(file);
                    sizeBefore = before.Length;
                    lastWriteBefore = before.LastWriteTimeUtc;
                }
                catch { }
                // The erase returns a pair: whether it erased, and an error text. The wrapper's
                // ObjectId.IsErased is recorded separately next to them.
                var result = global::Resolvers.OverlapIssueResolver.EraseDefinitionCurveInOwningDatabase(owner, doc);
                row["erased"] = result.Item1;
                row["error"] = result.Item2;
                row["objectIdIsErased"] = owner.ObjectId.IsErased;
                try
                {
                    var after = new System.IO.FileInfo(file);
                    row["file"] = System.IO.Path.GetFileName(file);
                    row["fileSizeBefore"] = sizeBefore;
                    row["fileSizeAfter"] = after.Length;
                    // This compares last-write times, so it is true only if the owning file was
                    // saved to disk between the two reads.
                    row["fileWrittenAfterErase"] = after.LastWriteTimeUtc > lastWriteBefore;
                }
                catch { }
            }
            return actions;
        }

        /// <summary>
        /// Experiment: shorten named external-reference curves in place, by the given
        /// feet at each end, before the pipeline runs.
        /// Value format: "handle[:feet];handle[:feet]" (default 3 ft per end).
        /// </summary>
        private static List<object> ShortenXrefCurvesFromEnvironment(Document doc)
        {
            var actions = new List<object>();
            // Items are "hex" or "hex:feet", separated by ';' or ','; feet is parsed with the
            // invariant culture and defaults to 3. The parse runs outside the per-item try, so a
            // bad number throws out of the method, the caller records shortenError, and earlier
            // items stay changed.
            string spec = Environment.GetEnvironmentVariable("EVMENIX_XREF_PROBE_SHORTEN");
            if (string.IsNullOrWhiteSpace(spec)) return actions;
            var xrefDatabases = new List<Database>();
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                foreach (ObjectId btrId in (BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead))
                {
                    var rec = (BlockTableRecord)tr.GetObject(btrId, OpenMode.ForRead);
                    if (!rec.IsFromExternalReference) continue;
                    var xdb = rec.GetXrefDatabase(false);
                    if (xdb != null) xrefDatabases.Add(xdb);
                }
                tr.Commit();
            }
            foreach (string item in spec.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = item.Split(':');
                string hex = parts[0].Trim();
                double feet = parts.Length > 1 ? double.Parse(parts[1], CultureInfo.InvariantCulture) : 3.0;
                var row = new Dictionary<string, object> { ["handle"] = hex, ["feet"] = feet };
                actions.Add(row);
                try
                {
                    Handle handle = new Handle(Convert.ToInt64(hex, 16));
                    ObjectId sourceId = ObjectId.Null;
                    Database sourceDb = null;
                    foreach (var candidate in xrefDatabases)
                    {
                        if (candidate.TryGetObjectId(handle, out ObjectId id) && id.IsValid && !id.IsErased)
                        {
                            sourceId = id;
                            sourceDb = candidate;
                            break;
                        }
                    }
                    if (sourceDb == null)
                    {
                        row["result"] = "not found in any xref database";
                        continue;
                    }
                    using (var tr = sourceDb.TransactionManager.StartTransaction())
                    {
                        // The object is opened for write directly. Non-curve objects and
                        // unsupported curve types are committed unchanged and get a result text.
                        var curve = tr.GetObject(sourceId, OpenMode.ForWrite) as Curve;
                        if (curve == null)
                        {
                            row["result"] = "not a curve";
                            tr.Commit();
                            continue;
                        }
                        Point3d a = curve.StartPoint, b = curve.EndPoint;
                        Vector3d dir = b - a;
                        double len = dir.Length;
                        // Both ends move inward by feet along the straight line from start to end,
                        // so that line must be longer than 2·feet plus 0.01. A 10-unit curve at
                        // the default 3 keeps 4 units between the new ends, while a 6.005-unit
                        // curve is refused.
                        if (len <= 2 * feet + 0.01)
                        {
                            row["result"] = "too short to shorten";
                            tr.Commit();
                            continue;
                        }
                        dir = dir / len;
                        Point3d newA = a + dir * feet;
                        Point3d newB = b - dir * feet;
                        // A Line gets both new endpoints. A Polyline only has its first and last
                        // vertices moved, to points on the start-to-end chord rather than along
                        // its own end segments.
                        if (curve is Line line)
                        {
                            line.StartPoint = newA;
                            line.EndPoint = newB;
                        }
                        else if (curve is Polyline pl)
                        {
                            pl.SetPointAt(0, new Point2d(newA.X, newA.Y));
                            pl.SetPointAt(pl.NumberOfVertices - 1, new Point2d(newB.X, newB.Y));
                        }
                        else
                        {
                            row["result"] = "unsupported type " + curve.GetType().Name;
                            tr.Commit();
                            continue;
                        }
                        // The row is marked ok only after the change is committed.
                        tr.Commit();
                        row["result"] = "ok";
                        row["db"] = System.IO.Path.GetFileName(sourceDb.Filename);
                        row["from"] = $"{Math.Round(a.X, 3)},{Math.Round(a.Y, 3)} -> {Math.Round(b.X, 3)},{Math.Round(b.Y, 3)}";
                        row["to"] = $"{Math.Round(newA.X, 3)},{Math.Round(newA.Y, 3)} -> {Math.Round(newB.X, 3)},{Math.Round(newB.Y, 3)}";
                    }
                }
                catch (Exception ex)
                {
                    row["result"] = ex.GetType().Name + ": " + ex.Message;
                }
            }
            return actions;
        }

        /// <summary>
        /// Replay the boundary and lot-line hang checks against the post-run wrapper
        /// graph: boundary hangs per lot line, the collected RW/PL extensions and every
        /// lot-line pair whose extents overlap within maxExtension. Also samples every
        /// edge's curve in world coordinates.
        /// </summary>
        private static List<Dictionary<string, object>> ReplayHangGates(
            Document doc, List<EdgeWrapperBase> allEdges,
            double minExtension, double maxExtension,
            Dictionary<string, object> samples)
        {
            // Both checker strategies are created once and reused for every lot line.
            var results = new List<Dictionary<string, object>>();
            var lotLines = allEdges.Where(e => e.JsonLayerName == LayerManager.LOTLINE_JSON_NAME).ToList();
            var rowStrategy = new RightOfWayHangCheckerStrategy();
            var lotStrategy = new LotLineHangCheckerStrategy();

            // All reads share one transaction started through TransactionContext. Curves are
            // opened through the database's TopTransaction, and Complete is called after every lot
            // line is processed.
            using (var tc = TransactionContext.StartTransaction(doc, "ReplayHangGates"))
            {
                var tr = doc.Database.TransactionManager.TopTransaction;

                // Curve samples for every edge (definition + block), transformed to world
                // for block-insert geometry.
                foreach (var e1 in allEdges)
                {
                    // A sampling failure is swallowed, and that edge is simply absent from
                    // curveSamples.
                    try { samples[e1.HandleId] = SampleCurve(tr, e1, 24); }
                    catch (Exception) { }
                }

                foreach (var lot in lotLines)
                {
                    var row = new Dictionary<string, object>
                    {
                        ["edge"] = lot.HandleId,
                        ["block"] = lot.IsGeometryFromBlockInsert,
                    };

                    // Boundary ends: the collector path.
                    try
                    {
                        // The boundary collector gets minExtension and maxExtension unchanged.
                        // Each hang is reported as "type:distance:testing handle", with the
                        // distance rounded to 4 places.
                        var boundaryHangs = rowStrategy.CollectAllBoundaryHangs(lot, minExtension, maxExtension);
                        row["boundaryHangs"] = boundaryHangs
                            .Select(b => $"{b.ErrorType}:{Math.Round(b.Distance, 4)}:{b.TestingCurveHandleId}")
                            .ToList();
                    }
                    catch (Exception ex)
                    {
                        row["boundaryHangsError"] = ex.GetType().Name + ": " + ex.Message;
                    }

                    // Collected RW/PL extensions.
                    var rowReplay = new List<object>();
                    // RW and then PL extension infos are replayed into one shared list.
                    AppendExtensionReplay(tr, lot, "RW", lot.RightOfWaysExtensionInfo, minExtension, maxExtension, rowReplay);
                    AppendExtensionReplay(tr, lot, "PL", lot.PropertyLineExtensionInfo, minExtension, maxExtension, rowReplay);
                    row["extensions"] = rowReplay;

                    // Lot-lot pairs whose source extents overlap within maxExtension.
                    var lotPairHangs = new List<object>();
                    try
                    {
                        // Lot-line pairs are pre-filtered by their geometric extents grown by
                        // maxExtension, in X and in Y. With this lot spanning X 0–10 and the other
                        // 14–20, maxExtension 5 keeps the pair (14 − 5 = 9 is not beyond 10),
                        // while 3 skips it (11 > 10).
                        var lotCurve = tr.GetObject(lot.ObjectId, OpenMode.ForRead) as Curve;
                        if (lotCurve != null)
                        {
                            var lotExtents = lotCurve.GeometricExtents;
                            foreach (var other in lotLines)
                            {
                                if (ReferenceEquals(other, lot) || other.ObjectId == lot.ObjectId) continue;
                                var otherCurve = tr.GetObject(other.ObjectId, OpenMode.ForRead) as Curve;
                                if (otherCurve == null) continue;
                                var otherExtents = otherCurve.GeometricExtents;
                                if (lotExtents.MinPoint.X - maxExtension > otherExtents.MaxPoint.X) continue;
                                if (otherExtents.MinPoint.X - maxExtension > lotExtents.MaxPoint.X) continue;
                                if (lotExtents.MinPoint.Y - maxExtension > otherExtents.MaxPoint.Y) continue;
                                if (otherExtents.MinPoint.Y - maxExtension > lotExtents.MaxPoint.Y) continue;

                                // CheckHangs can return null or None; only real hangs are listed,
                                // each as "type:distance:other handle".
                                var lotPair = lotStrategy.CheckHangs(lot, other, minExtension, maxExtension);
                                if (lotPair.HasValue && lotPair.Value.ErrorType != NodeErrorType.None)
                                    lotPairHangs.Add($"{lotPair.Value.ErrorType}:{Math.Round(lotPair.Value.Distance, 4)}:{other.HandleId}");
                            }
                        }
                    }
                    catch (Exception ex2)
                    {
                        row["lotPairError"] = ex2.GetType().Name + ": " + ex2.Message;
                    }
                    row["lotLineHangs"] = lotPairHangs;

                    results.Add(row);
                }
                // Per-lot failures are caught inside the loop, so one bad lot line doesn't stop
                // the transaction from completing.
                tc.Complete();
            }
            return results;
        }

        /// <summary>
        /// Reports at most the first two extension infos, taking index 0 as the start end and 1 as
        /// the end. For a valid info with a target, it reruns the hanging detector and a direct
        /// extend-and-intersect of the edge's curve against the target curve.
        /// </summary>
        private static void AppendExtensionReplay(
            Transaction tr, EdgeWrapperBase edge, string kind,
            List<ExtensionInfo> infos, double minExtension, double maxExtension,
            List<object> sink)
        {
            if (infos == null) return;
            // A null entry still adds a row, with its fields left null.
            for (int i = 0; i < infos.Count && i < 2; i++)
            {
                var info = infos[i];
                var entry = new Dictionary<string, object>
                {
                    ["kind"] = kind,
                    ["end"] = i == 0 ? "start" : "end",
                    ["valid"] = info?.IsValid,
                    ["naked"] = info?.IsNaked,
                    ["dist"] = info != null ? (double?)Math.Round(info.ClosestDistance, 4) : null,
                    ["pointType"] = info?.PointType.ToString(),
                    ["target"] = info?.ClosestIntersectionEdgeWrapper?.HandleId,
                    ["targetRole"] = info?.ClosestIntersectionEdgeWrapper?.JsonLayerName,
                };
                var target = info?.ClosestIntersectionEdgeWrapper;
                if (info != null && info.IsValid && target != null)
                {
                    try
                    {
                        // The detector's result is reduced to type and distance, or the text
                        // "null" when it returns nothing.
                        var pair = global::Utils.CurveUtils.HangingDetector.GetInvalidIntersectionNodesOptimized(
                            edge, target, minExtension, maxExtension, true);
                        entry["detector"] = pair.HasValue ? $"{pair.Value.ErrorType}:{Math.Round(pair.Value.Distance, 4)}" : "null";
                        entry["hasOverlapWith"] = edge.HasOverlapWith(target);

                        // Intersection of the edge's curve, extended, with the target curve,
                        // and where the nearest hit lies relative to both curves.
                        var curveA = tr.GetObject(edge.ObjectId, OpenMode.ForRead) as Curve;
                        var curveB = tr.GetObject(target.ObjectId, OpenMode.ForRead) as Curve;
                        if (curveA != null && curveB != null)
                        {
                            // The join test result is stored as returned, using the global point
                            // tolerance.
                            entry["tryJoin"] = global::Utils.CurveUtils.OverlapDetector.TryJoinCurves(curveA, curveB, DocumentManager.GlobalEqualPointTolerance);
                            // Intersect.ExtendThis extends curveA only, and the intersection is
                            // taken projected onto the XY plane. Hits may therefore lie past A's
                            // ends but must lie on B as drawn.
                            var pts = new Point3dCollection();
                            using (var plane = new Plane(Point3d.Origin, Vector3d.ZAxis))
                                curveA.IntersectWith(curveB, Intersect.ExtendThis, plane, pts, IntPtr.Zero, IntPtr.Zero);
                            entry["hits"] = pts.Count;
                            if (pts.Count > 0)
                            {
                                var sA = curveA.StartPoint;
                                var eA = curveA.EndPoint;
                                // When there are several hits, the one nearest either end of
                                // curveA is used, since an extension reaches out from an end.
                                var ipB = pts.Cast<Point3d>().OrderBy(h => Math.Min(h.DistanceTo(sA), h.DistanceTo(eA))).First();
                                var closestA = curveA.GetClosestPointTo(ipB, false);
                                // The hit keeps its X and Y but takes the Z of curveA's closest
                                // point. That way the on-curve check and the gap aren't skewed by
                                // a height difference between the two curves.
                                var zFix = new Point3d(ipB.X, ipB.Y, closestA.Z);
                                var onA = global::Utils.CurveUtils.Checker.IsPointOnCurve(curveA, zFix, false, DocumentManager.GlobalEqualPointTolerance);
                                var closestPB = curveB.GetClosestPointTo(ipB, Vector3d.ZAxis, false);
                                var zFixB = new Point3d(ipB.X, ipB.Y, closestPB.Z);
                                // curveB's point is the one seen from above at the hit, and it is
                                // checked with the global point tolerance, as curveA is.
                                var onB = global::Utils.CurveUtils.Checker.IsPointOnCurve(curveB, zFixB, false, DocumentManager.GlobalEqualPointTolerance);
                                // gap is the distance from curveA as drawn to the hit, which is
                                // how far A would have to extend. A ending at (10,0) with a hit at
                                // (13,0) gives 3.
                                double pa = closestA.DistanceTo(zFix);
                                // The node lookup uses a square window of the global tolerance in
                                // X and Y around closestA, and takes the first node inside it.
                                var nodeAtPointer = edge.Nodes?.FirstOrDefault(n =>
                                    n?.OriginalPosition != null &&
                                    Math.Abs(n.OriginalPosition.X - closestA.X) <= DocumentManager.GlobalEqualPointTolerance &&
                                    Math.Abs(n.OriginalPosition.Y - closestA.Y) <= DocumentManager.GlobalEqualPointTolerance);
                                entry["ip"] = $"{Math.Round(ipB.X, 3)},{Math.Round(ipB.Y, 3)}";
                                entry["gap"] = Math.Round(pa, 4);
                                // onA and onB are true only when the checker returns a point and
                                // that point lies within minExtension of the Z-adjusted hit; here
                                // minExtension is the global tolerance passed down from the
                                // replay.
                                entry["onA"] = onA.HasValue && onA.Value.Item1.DistanceTo(zFix) < minExtension;
                                entry["onB"] = onB.HasValue && onB.Value.Item1.DistanceTo(zFixB) < minExtension;
                                entry["nodeAtClosestA"] = nodeAtPointer != null
                                    ? (nodeAtPointer.IsNaked ? "naked" : $"adj={nodeAtPointer.AdjacentEdges?.Count}")
                                      + (nodeAtPointer.IsOverlapping ? ",overlapping" : "")
                                    : "none";
                                // A fixed 1e-6 distance decides whether closestA is labelled
                                // start, end or interior.
                                entry["closestAIsEnd"] = closestA.DistanceTo(sA) < 1e-6 ? "start" : closestA.DistanceTo(eA) < 1e-6 ? "end" : "interior";
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        entry["replayError"] = ex.GetType().Name + ": " + ex.Message;
                    }
                }
                sink.Add(entry);
            }
        }

        /// <summary>
        /// Returns n+1 points evenly spaced by length from start to end; with n = 24 on a 48-unit
        /// curve they are 2 units apart. Block-insert edges are moved into world coordinates with
        /// BlockDefinitionToWorld, and a non-curve object gives an empty list.
        /// </summary>
        private static List<object> SampleCurve(Transaction tr, EdgeWrapperBase edge, int n)
        {
            var points = new List<object>();
            var curve = tr.GetObject(edge.ObjectId, OpenMode.ForRead) as Curve;
            if (curve == null) return points;
            // Distances are offset by the start parameter's distance, so the samples span the
            // whole curve whatever its start parameter.
            double start = curve.GetDistanceAtParameter(curve.StartParam);
            double span = curve.GetDistanceAtParameter(curve.EndParam) - start;
            for (int i = 0; i <= n; i++)
            {
                var p = curve.GetPointAtDist(start + span * i / n);
                if (edge.IsGeometryFromBlockInsert)
                    p = p.TransformBy(edge.BlockDefinitionToWorld);
                points.Add(new double[] { Math.Round(p.X, 3), Math.Round(p.Y, 3) });
            }
            return points;
        }

        /// <summary>
        /// Builds one row per wrapper from its fields, plus the database file name and the xref
        /// flag of its ObjectId.
        /// </summary>
        private static List<Dictionary<string, object>> BuildEdgeInventory(List<EdgeWrapperBase> allEdges)
        {
            var rows = new List<Dictionary<string, object>>();
            foreach (var edge in allEdges)
            {
                string dbFile = null;
                // Any failure reading the database file name leaves dbFile null.
                try { dbFile = System.IO.Path.GetFileName(edge.ObjectId.Database?.Filename); } catch { }
                var nodePoints = new List<object>();
                foreach (var n in edge.Nodes ?? new List<NodeWrapper>())
                {
                    if (n?.OriginalPosition == null) continue;
                    // Each node becomes a compact array: x, y, z to 4 places, naked 1/0, adjacent
                    // edge count (-1 when that list is null), overlapping 1/0 and missed 1/0.
                    // Nodes without a position are left out.
                    nodePoints.Add(new object[]
                    {
                        Math.Round(n.OriginalPosition.X, 4), Math.Round(n.OriginalPosition.Y, 4),
                        Math.Round(n.OriginalPosition.Z, 4), n.IsNaked ? 1 : 0,
                        n.AdjacentEdges?.Count ?? -1,
                        n.IsOverlapping ? 1 : 0, n.IsMissed ? 1 : 0,
                    });
                }
                string blockToWorld = null;
                if (edge.IsGeometryFromBlockInsert)
                {
                    // Only the translation column (m[0,3], m[1,3], m[2,3]) and the first two
                    // diagonal entries of the block-to-world matrix are reported.
                    var m = edge.BlockDefinitionToWorld;
                    blockToWorld = $"{Math.Round(m[0, 3], 4)},{Math.Round(m[1, 3], 4)},{Math.Round(m[2, 3], 4)}"
                        + $" scale={Math.Round(m[0, 0], 6)},{Math.Round(m[1, 1], 6)}";
                }
                // rwExt and plExt count only non-null, valid extension infos, and both are null
                // when the list itself is null.
                rows.Add(new Dictionary<string, object>
                {
                    ["handleId"] = edge.HandleId,
                    ["defHex"] = edge.ObjectId.IsValid && !edge.ObjectId.IsNull ? edge.ObjectId.Handle.ToString() : null,
                    ["role"] = edge.JsonLayerName,
                    ["layer"] = edge.LayerName,
                    ["type"] = edge.GetType().Name,
                    ["block"] = edge.IsGeometryFromBlockInsert,
                    ["dbIsXref"] = IsXrefDb(edge.ObjectId),
                    ["dbFile"] = dbFile,
                    ["blockToWorld"] = blockToWorld,
                    ["parent"] = edge.Parent != null ? edge.Parent.HandleId : null,
                    ["subEdges"] = (edge as IPolySubEdgeContainer)?.SubEdgeWrappers?.Count(),
                    ["isNull"] = edge.IsNull,
                    ["fullyEnclosed"] = edge.FullyEnclosed,
                    ["trimmed"] = edge.HasTrimmedGeometry,
                    ["hasFeatureLine"] = edge.FeatureLineObjectId.HasValue,
                    ["rwExt"] = edge.RightOfWaysExtensionInfo?.Count(e => e != null && e.IsValid),
                    ["plExt"] = edge.PropertyLineExtensionInfo?.Count(e => e != null && e.IsValid),
                    ["startNaked"] = edge.StartNode?.IsNaked,
                    ["endNaked"] = edge.EndNode?.IsNaked,
                    ["nodes"] = nodePoints,
                });
            }
            return rows;
        }

        /// <summary>
        /// Tries three lookups in order and stops at the first success: a collected wrapper matched
        /// by DtoHandleMatchesEdge, then the text as a handle in the host drawing, then the
        /// composite-to-definition lookup. via names the lookup that worked; a null or empty handle
        /// fails at once.
        /// </summary>
        private static bool TryResolve(Document doc, List<EdgeWrapperBase> allEdges, string handle, out ObjectId id, out string via)
        {
            id = ObjectId.Null;
            via = null;
            if (string.IsNullOrEmpty(handle)) return false;
            var wrapper = allEdges.FirstOrDefault(e => EdgeWrapperBase.DtoHandleMatchesEdge(handle, e));
            // Only the first matching wrapper is considered. If its ObjectId is invalid or null,
            // the later lookups are tried.
            if (wrapper != null && wrapper.ObjectId.IsValid && !wrapper.ObjectId.IsNull)
            {
                id = wrapper.ObjectId;
                via = "wrapper:" + wrapper.JsonLayerName;
                return true;
            }
            // A host object found by handle must also not be erased.
            if (ObjectHelpers.TryGetObjectIdFromHandle(handle, out ObjectId hostId) && hostId.IsValid && !hostId.IsErased)
            {
                id = hostId;
                via = "host-hex";
                return true;
            }
            if (BlockExtractReviewGeometryHelper.TryResolveCompositeDefinitionCurve(doc, handle, out ObjectId defId))
            {
                id = defId;
                via = "composite->definition-db";
                return true;
            }
            return false;
        }

        /// <summary>
        /// An ObjectId counts as xref-owned when its database has a valid, non-null XrefBlockId.
        /// Invalid or null ids, and any exception, give false.
        /// </summary>
        private static bool IsXrefDb(ObjectId id)
        {
            try
            {
                var db = id.IsValid && !id.IsNull ? id.Database : null;
                return db != null && db.XrefBlockId.IsValid && !db.XrefBlockId.IsNull;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Serializes the report once and sends the same text to the debug log and to a timestamped
        /// JSON file.
        /// </summary>
        private static void WriteReport(Dictionary<string, object> report)
        {
            string json;
            try
            {
                // Reference loops in any stored object are skipped instead of failing the whole
                // report.
                json = JsonConvert.SerializeObject(report, Formatting.Indented,
                    new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore });
            }
            catch (Exception ex)
            {
                // If serialization still fails, a one-key JSON object carries the message, with
                // double quotes turned into single quotes so the hand-built string stays
                // well-formed.
                json = "{\"error\":\"serialize: " + ex.Message.Replace("\"", "'") + "\"}";
            }
            GradingFeatureLinesLogger.Debug(Environment.NewLine + "[Headless Autofix Probe]" + Environment.NewLine + json + Environment.NewLine);
            try
            {
                // This is the same Logs folder the state-file fallback reads from, and it is
                // created if missing.
                string dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "LORDETEC", "Civil3D", "Logs");
                System.IO.Directory.CreateDirectory(dir);
                // The file name uses local time to the second, while timestampUtc inside uses UTC.
                // Two reports in the same second share a name, and the later one overwrites the
                // earlier.
                System.IO.File.WriteAllText(
                    System.IO.Path.Combine(dir, "xref-headless-autofix-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".json"),
                    json);
            }
            catch (Exception ex)
            {
                // A failed file write is only logged; the log copy above has already been written.
                GradingFeatureLinesLogger.Debug("[Headless Autofix Probe] could not write report: " + ex.Message);
            }
        }
    }
}
