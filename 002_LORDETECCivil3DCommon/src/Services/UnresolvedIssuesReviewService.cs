using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LORDETEC.Civil3D.Common.Core;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Handlers;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.MVVM.ViewModels;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Wrappers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Commands.Production;
using Dtos;

namespace LORDETEC.Civil3D.Common.Services
{
    /// <summary>
    /// Service for loading and reconstructing unresolved 2D issues from JSON files.
    /// Handles loading SimplifiedEdgeWrapperBase from JSON and reconstructing full EdgeWrapperBase objects
    /// by cloning edges from the document using FlagId.
    /// Also handles rebinding label events to reconstructed edges.
    /// </summary>
    public class UnresolvedIssuesReviewService
    {
        private readonly GradingFeatureLinesLogger _logger;
        private readonly SimplifiedEdgeReconstructionService _reconstructionService;

        public UnresolvedIssuesReviewService()
        {
            _logger = GradingFeatureLinesLogger.Instance;
            _reconstructionService = new SimplifiedEdgeReconstructionService();
        }

        /// <summary>
        /// Resolves blockLotElements for unresolved issues review: prefers current 2D session memory when the
        /// document matches, otherwise loads and reconstructs from JSON.
        /// </summary>
        public bool TryLoadBlockLotElementsForReview(Document doc, out Dictionary<string, List<GeometryWrapperBase>> blockLotElementsOut)
        {
            // Live session data wins over the stored file, so in-memory edges are reviewed as they
            // stand and the file is read only when the session holds nothing usable for this
            // drawing.
            blockLotElementsOut = TryGetLiveBlockLotElementsFromCurrent2DSession(doc);
            if (blockLotElementsOut != null && blockLotElementsOut.Any())
            {
                _logger.LogOperation("UnresolvedIssuesReviewService.TryLoadBlockLotElementsForReview",
                    "Using live block lot elements from current 2D session",
                    new Dictionary<string, object>
                    {
                        { "LayerCount", blockLotElementsOut.Count },
                        { "TotalEdges", blockLotElementsOut.Values.Sum(list => list.Count) }
                    });

                // Labels are still restored and rebound on the live path, so markers erased since
                // the session began are redrawn before review.
                RestoreLabelsFromJson(blockLotElementsOut, doc);
                return true;
            }

            return LoadAndRestoreUnresolved2DIssues(doc, out blockLotElementsOut);
        }

        /// <summary>
        /// Returns the static work instance's block lot dictionary when it still matches the active document.
        /// </summary>
        private static Dictionary<string, List<GeometryWrapperBase>> TryGetLiveBlockLotElementsFromCurrent2DSession(Document doc)
        {
            // The work instance is static and outlives a document switch, so its dictionary may
            // belong to another drawing; the checks below reject that case.
            var instance = GradingStateManager.GradingFeatureLines2DWorkInstance;
            var elements = instance?.BlockLotObjectsDict;
            if (elements == null || !elements.Any())
            {
                return null;
            }

            // Without a stored document name there is nothing to match against, so the live data
            // is not trusted for this document.
            if (doc == null || string.IsNullOrEmpty(instance.DocumentName))
            {
                return null;
            }

            // Only file names are compared, case-insensitively, so the same drawing opened from a
            // different folder still matches, and two drawings with the same name in different
            // folders are treated as one.
            if (!string.Equals(
                    Path.GetFileName(instance.DocumentName),
                    Path.GetFileName(doc.Name),
                    StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            return elements;
        }

        /// <summary>
        /// Loads unresolved issues from JSON, reconstructs edges, and restores/recreates labels.
        /// This method does NOT open the review modal - it only loads and reconstructs data.
        /// The caller is responsible for opening the Issues Review modal.
        /// </summary>
        public bool LoadAndRestoreUnresolved2DIssues(Document doc)
        {
            // Convenience overload for callers that only need the success flag and discard the
            // reconstructed dictionary.
            Dictionary<string, List<GeometryWrapperBase>> _;
            return LoadAndRestoreUnresolved2DIssues(doc, out _);
        }

        /// <summary>
        /// Loads unresolved 2D issues, reconstructs edges and labels, and returns blockLotElements
        /// for review modal usage without opening that modal.
        /// </summary>
        public bool LoadAndRestoreUnresolved2DIssues(Document doc, out Dictionary<string, List<GeometryWrapperBase>> blockLotElementsOut)
        {
            // Cleared first so every failure path, including the catch, leaves the out value null.
            blockLotElementsOut = null;
            try
            {
                _logger.LogOperation("UnresolvedIssuesReviewService.LoadAndRestoreUnresolved2DIssues",
                    "Starting to load unresolved 2D issues from JSON");

                // Initialize file operations
                var jsonOps = new GradingFeatureLineFilesOperations(doc);

                // Step 1: Load all JSON data (combined previous and current data)
                var previousData = jsonOps.ReadFromJson();

                // Step 2: Check if we have data
                if (previousData == null || previousData.LotBlockElements == null)
                {
                    _logger.LogOperation("UnresolvedIssuesReviewService.LoadAndRestoreUnresolved2DIssues",
                        "No JSON data found or no lot block elements");
                    GradingFeatureLinesLogger.Debug("\nNo previous data found. Please run 2D line work first.\n");
                    // A missing file and a file without lot block elements are both reported as
                    // "nothing to review" rather than as an error.
                    return false;
                }

                // Step 3: Reconstruct all edges
                var blockLotElements = ReconstructAllEdgesFromJson(previousData, doc);

                // Layers whose edges all failed to reconstruct are dropped, so an empty result
                // means no edge could be rebuilt, even if the file listed some.
                if (!blockLotElements.Any())
                {
                    _logger.LogOperation("UnresolvedIssuesReviewService.LoadAndRestoreUnresolved2DIssues",
                        "No edges found in JSON");
                    GradingFeatureLinesLogger.Debug("\nNo edges found in JSON file.\n");
                    return false;
                }

                _logger.LogOperation("UnresolvedIssuesReviewService.LoadAndRestoreUnresolved2DIssues",
                    "Reconstructed edges from JSON",
                    new Dictionary<string, object>
                    {
                        { "LayerCount", blockLotElements.Count },
                        { "TotalEdges", blockLotElements.Values.Sum(list => list.Count) }
                    });

                // Step 4: Restore/recreate labels from JSON and bind to edges
                RestoreLabelsFromJson(blockLotElements, doc);

                // Step 5: Return blockLotElements for review preparation
                blockLotElementsOut = blockLotElements;
                // The review panel is not opened here; the caller decides whether and how to show
                // it.
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError("UnresolvedIssuesReviewService.LoadAndRestoreUnresolved2DIssues",
                    "Error loading unresolved 2D issues", ex);
                GradingFeatureLinesLogger.Debug($"\nError loading unresolved issues: {ex.Message}\n");
                // Any exception is logged and turned into false, so callers never see it and
                // cannot tell it apart from "no data".
                return false;
            }
        }

        /// <summary>
        /// Loads unresolved issues from JSON, reconstructs edges, and opens the review modal.
        /// Uses the clone reconstruction approach to restore EdgeWrapperBase objects from SimplifiedEdgeWrapperBase.
        /// </summary>
        /// <param name="doc">AutoCAD document</param>
        public void LoadUnresolved2DIssuesAndOpenReview(Document doc)
        {
            try
            {
                _logger.LogOperation("UnresolvedIssuesReviewService.LoadUnresolved2DIssuesAndOpenReview",
                    "Starting to load unresolved 2D issues from JSON");

                // Initialize file operations
                var jsonOps = new GradingFeatureLineFilesOperations(doc);

                // Step 1: Load all JSON data (combined previous and current data)
                var previousData = jsonOps.ReadFromJson();

                // Step 2: Check if we have data
                if (previousData == null || previousData.LotBlockElements == null)
                {
                    _logger.LogOperation("UnresolvedIssuesReviewService.LoadUnresolved2DIssuesAndOpenReview",
                        "No JSON data found or no lot block elements");
                    GradingFeatureLinesLogger.Debug("\nNo previous data found. Please run 2D line work first.\n");
                    return;
                }

                // Step 3: Reconstruct all edges
                var blockLotElements = ReconstructAllEdgesFromJson(previousData, doc);

                // Same empty check as the load-only path; the two public entry points repeat these
                // steps and must be kept in step with each other.
                if (!blockLotElements.Any())
                {
                    _logger.LogOperation("UnresolvedIssuesReviewService.LoadUnresolved2DIssuesAndOpenReview",
                        "No edges found in JSON");
                    GradingFeatureLinesLogger.Debug("\nNo edges found in JSON file.\n");
                    return;
                }

                _logger.LogOperation("UnresolvedIssuesReviewService.LoadUnresolved2DIssuesAndOpenReview",
                    "Reconstructed edges from JSON",
                    new Dictionary<string, object>
                    {
                        { "LayerCount", blockLotElements.Count },
                        { "TotalEdges", blockLotElements.Values.Sum(list => list.Count) }
                    });

                // Step 4: Restore/recreate labels from JSON and bind to edges
                RestoreLabelsFromJson(blockLotElements, doc);

                // Step 5: Open the simplified review modal
                OpenReviewModal(blockLotElements, doc);
            }
            catch (Exception ex)
            {
                _logger.LogError("UnresolvedIssuesReviewService.LoadUnresolved2DIssuesAndOpenReview",
                    "Error loading unresolved 2D issues", ex);
                GradingFeatureLinesLogger.Debug($"\nError loading unresolved issues: {ex.Message}\n");
            }
        }

        /// <summary>
        /// Reconstructs all edges for all layers from JSON using FlagId clone reconstruction.
        /// </summary>
        private Dictionary<string, List<GeometryWrapperBase>> ReconstructAllEdgesFromJson(
            GradingFeatureLineData previousData, Document doc)
        {
            // Keys are layer names from the file; only layers with at least one rebuilt edge get
            // an entry.
            var result = new Dictionary<string, List<GeometryWrapperBase>>();

            foreach (var layerKvp in previousData.LotBlockElements)
            {
                var layerName = layerKvp.Key;
                var simplifiedEdges = layerKvp.Value;
                var reconstructedEdges = new List<GeometryWrapperBase>();

                foreach (var simplifiedEdge in simplifiedEdges)
                {
                    // A null return means that edge could not be rebuilt from the document and is
                    // skipped silently.
                    var reconstructedEdge = _reconstructionService.ReconstructEdgeFromSimplified(simplifiedEdge, doc, layerName);
                    if (reconstructedEdge != null)
                    {
                        reconstructedEdges.Add(reconstructedEdge);
                    }
                }

                if (reconstructedEdges.Any())
                {
                    result[layerName] = reconstructedEdges;
                }
            }

            return result;
        }

        /// <summary>
        /// Restores labels from JSON and binds them to edges.
        /// Searches for existing labels first, recreates if not found.
        /// </summary>
        private void RestoreLabelsFromJson(
            Dictionary<string, List<GeometryWrapperBase>> blockLotElements, Document doc)
        {
            // Failure here is logged and swallowed, so reconstructed edges are still returned even
            // if no label could be restored.
            try
            {
                _logger.LogOperation("UnresolvedIssuesReviewService.RestoreLabelsFromJson",
                    "Starting to restore labels from JSON");

                // Initialize label manager
                var labelManager = new LabelManager(doc.Database, doc.Editor);

                // Restored counts labels found by handle; recreated also counts labels that failed
                // with an exception, because both helpers return false in that case.
                int restoredCount = 0;
                int recreatedCount = 0;

                // For each edge with label information, restore or recreate the label
                using (var ctx = TransactionContext.StartTransaction(doc, "RestoreLabelsFromJson"))
                {
                    foreach (var layerEdges in blockLotElements.Values)
                    {
                        // Only edge wrappers carry validation results; other geometry in the lists
                        // is skipped.
                        foreach (EdgeWrapperBase edge in layerEdges.OfType<EdgeWrapperBase>())
                        {
                            // Restore node validation labels
                            if (edge.Attributes?.NodesResult?.Value is List<OperationResult> nodeResults)
                            {
                                // Node results without a flag handle never had a label and are not
                                // redrawn.
                                foreach (var nodeResult in nodeResults
                                    .Where(nr => nr.Value is PointDistanceError && !string.IsNullOrEmpty(nr.FlagHandleId)))
                                {
                                    var pointError = (PointDistanceError)nodeResult.Value;
                                    if (RestoreOrRecreateNodeLabel(nodeResult.FlagHandleId, pointError, edge, labelManager, doc))
                                    {
                                        restoredCount++;
                                    }
                                    else
                                    {
                                        recreatedCount++;
                                    }
                                }
                            }

                            // Restore overlap validation labels
                            if (edge.Attributes?.OverlapResult?.Value is List<OperationResult> overlapResults)
                            {
                                // For overlaps the flag handle is read from the overlap object
                                // itself, not from the result that wraps it as for nodes.
                                foreach (var overlapResult in overlapResults
                                    .Where(or => or.Value is OverlapSegmentDto overlap && !string.IsNullOrEmpty(overlap.FlagHandleId)))
                                {
                                    var overlapError = (OverlapSegmentDto)overlapResult.Value;
                                    if (RestoreOrRecreateOverlapLabel(overlapError.FlagHandleId, overlapError, edge, labelManager, doc))
                                    {
                                        restoredCount++;
                                    }
                                    else
                                    {
                                        recreatedCount++;
                                    }
                                }
                            }
                        }
                    }

                    // Completing commits the redrawn labels and the handle updates; if an
                    // exception is thrown first, the transaction is left without completing.
                    ctx.Complete();
                }

                _logger.LogOperation("UnresolvedIssuesReviewService.RestoreLabelsFromJson",
                    "Finished restoring labels from JSON",
                    new Dictionary<string, object>
                    {
                        { "RestoredCount", restoredCount },
                        { "RecreatedCount", recreatedCount }
                    });

                // Step 6: Populate event handler label dictionary from reconstructed edges
                // This ensures labels can be looked up when edges are modified
                LabelObjectEventMonitor.RefreshLabelEventHandlersAfterCommand();
            }
            catch (Exception ex)
            {
                _logger.LogError("UnresolvedIssuesReviewService.RestoreLabelsFromJson",
                    "Error restoring labels from JSON", ex);
            }
        }

        /// <summary>
        /// Restores or recreates a node validation label and binds it to the edge.
        /// </summary>
        private bool RestoreOrRecreateNodeLabel(
            string flagHandleId, PointDistanceError pointError,
            EdgeWrapperBase edge, LabelManager labelManager, Document doc)
        {
            try
            {
                // Try to find existing label by handle
                if (ObjectHelpers.TryGetObjectIdFromHandle(flagHandleId, out ObjectId labelId))
                {
                    // Check if label still exists
                    var transaction = doc.Database.TransactionManager.TopTransaction;
                    // With no open transaction the existence check is skipped and the label is
                    // always redrawn.
                    if (transaction != null)
                    {
                        try
                        {
                            var labelObj = transaction.GetObject(labelId, OpenMode.ForRead);
                            if (labelObj != null && !labelObj.IsErased)
                            {
                                // Label exists - bind it to the edge
                                LabelObjectEventMonitor.RegisterLabel(labelId, edge.ObjectId, ProcessType.Nodes);
                                _logger.LogOperation("UnresolvedIssuesReviewService.RestoreOrRecreateNodeLabel",
                                    "Restored existing node label and rebound events",
                                    new Dictionary<string, object>
                                    {
                                        { "FlagHandleId", flagHandleId },
                                        { "EdgeId", edge.ObjectId.Handle.ToString() }
                                    });
                                return true;
                            }
                        }
                        catch
                        {
                            // Label not found or erased - fall through to recreate
                        }
                    }
                }

                // Label doesn't exist - recreate it
                var errorColor = pointError.ErrorType == NodeErrorType.Underhang
                    ? LayerManager.InvalidAdjacentLayerColor
                    : LayerManager.InvalidSplitLayerColor;

                labelManager.DrawLabelCircleWithLayer(pointError, LayerManager.InvalidAdjacentLayerName, errorColor,
                    out ObjectId newLabelId, edge.ObjectId, ProcessType.Nodes);

                // Bind the recreated label to the edge
                if (newLabelId.IsValid)
                {
                    // If drawing produced no valid id, no binding is made, but the handle below is
                    // still overwritten with that id's handle.
                    LabelObjectEventMonitor.RegisterLabel(newLabelId, edge.ObjectId, ProcessType.Nodes);
                }

                // Update FlagHandleId in the edge attributes
                if (edge.Attributes?.NodesResult?.Value is List<OperationResult> nodeResults)
                {
                    // The matching result is found by point equality plus distance within 1e-6, so
                    // the first entry with the same point and distance gets the new handle even if
                    // several match.
                    var nodeResult = nodeResults.FirstOrDefault(r =>
                    {
                        if (r.Value is PointDistanceError pe)
                        {
                            return pe.Point.Equals(pointError.Point) &&
                                   Math.Abs(pe.Distance - pointError.Distance) < 1e-6;
                        }
                        return false;
                    });
                    if (nodeResult != null)
                    {
                        nodeResult.FlagHandleId = newLabelId.Handle.ToString();
                    }
                }

                _logger.LogOperation("UnresolvedIssuesReviewService.RestoreOrRecreateNodeLabel",
                    "Recreated node label and bound events",
                    new Dictionary<string, object>
                    {
                        { "OldFlagHandleId", flagHandleId },
                        { "NewFlagHandleId", newLabelId.Handle.ToString() },
                        { "EdgeId", edge.ObjectId.Handle.ToString() }
                    });

                // False here means recreated; the caller counts it as such.
                return false; // Recreated, not restored
            }
            catch (Exception ex)
            {
                _logger.LogError("UnresolvedIssuesReviewService.RestoreOrRecreateNodeLabel",
                    "Error restoring/recreating node label", ex,
                    new Dictionary<string, object> { { "FlagHandleId", flagHandleId } });
                return false;
            }
        }

        /// <summary>
        /// Restores or recreates an overlap validation label and binds it to the edge.
        /// </summary>
        private bool RestoreOrRecreateOverlapLabel(
            string flagHandleId, OverlapSegmentDto overlapError,
            EdgeWrapperBase edge, LabelManager labelManager, Document doc)
        {
            // Same restore-then-redraw flow as the node label, using the overlap layer and process
            // type.
            try
            {
                // Try to find existing label by handle
                if (ObjectHelpers.TryGetObjectIdFromHandle(flagHandleId, out ObjectId labelId))
                {
                    // Check if label still exists
                    var transaction = doc.Database.TransactionManager.TopTransaction;
                    if (transaction != null)
                    {
                        try
                        {
                            var labelObj = transaction.GetObject(labelId, OpenMode.ForRead);
                            if (labelObj != null && !labelObj.IsErased)
                            {
                                // Label exists - bind it to the edge
                                LabelObjectEventMonitor.RegisterLabel(labelId, edge.ObjectId, ProcessType.Overlaps);
                                _logger.LogOperation("UnresolvedIssuesReviewService.RestoreOrRecreateOverlapLabel",
                                    "Restored existing overlap label and rebound events",
                                    new Dictionary<string, object>
                                    {
                                        { "FlagHandleId", flagHandleId },
                                        { "EdgeId", edge.ObjectId.Handle.ToString() }
                                    });
                                return true;
                            }
                        }
                        catch
                        {
                            // Label not found or erased - fall through to recreate
                        }
                    }
                }

                // Label doesn't exist - recreate it
                // Estimate centerPoint and labelPoint from overlap error
                var startPoint = overlapError.Start.Point;
                var endPoint = overlapError.End.Point;
                // The label anchor is the midpoint of the overlap segment, e.g. start (0,0,0) and
                // end (4,2,0) give (2,1,0).
                var centerPoint = new Point3dWrapper(
                    (startPoint.X + endPoint.X) / 2,
                    (startPoint.Y + endPoint.Y) / 2,
                    (startPoint.Z + endPoint.Z) / 2
                );
                // The label text sits 0.3 drawing units up and right of the anchor, e.g.
                // (2.3,1.3,0), at the same elevation.
                var labelPoint = new Point3dWrapper(centerPoint.X + 0.3, centerPoint.Y + 0.3, centerPoint.Z);

                labelManager.CreateLeaderLabel(overlapError, centerPoint, labelPoint, LayerManager.InvalidOverlapLayerName,
                    LayerManager.OverlappingCurvesLayerColor, out ObjectId newLabelId, edge.ObjectId, ProcessType.Overlaps);

                // Bind the recreated label to the edge
                if (newLabelId.IsValid)
                {
                    LabelObjectEventMonitor.RegisterLabel(newLabelId, edge.ObjectId, ProcessType.Overlaps);
                }

                // Update FlagHandleId in overlap error object
                overlapError.FlagHandleId = newLabelId.Handle.ToString();

                // Also update FlagHandleId in the edge attributes OverlapResult
                if (edge.Attributes?.OverlapResult?.Value is List<OperationResult> overlapResults)
                {
                    // Results are matched on the pair of curve handles, so the first overlap
                    // between the same two curves receives the new handle.
                    var overlapResult = overlapResults.FirstOrDefault(r =>
                        r.Value is OverlapSegmentDto oe &&
                        oe.CurrentCurveHandleId == overlapError.CurrentCurveHandleId &&
                        oe.TestingCurveHandleId == overlapError.TestingCurveHandleId);
                    if (overlapResult != null)
                    {
                        overlapResult.FlagHandleId = newLabelId.Handle.ToString();
                    }
                }

                _logger.LogOperation("UnresolvedIssuesReviewService.RestoreOrRecreateOverlapLabel",
                    "Recreated overlap label and bound events",
                    new Dictionary<string, object>
                    {
                        { "OldFlagHandleId", flagHandleId },
                        { "NewFlagHandleId", newLabelId.Handle.ToString() },
                        { "EdgeId", edge.ObjectId.Handle.ToString() }
                    });

                return false; // Recreated, not restored
            }
            catch (Exception ex)
            {
                _logger.LogError("UnresolvedIssuesReviewService.RestoreOrRecreateOverlapLabel",
                    "Error restoring/recreating overlap label", ex,
                    new Dictionary<string, object> { { "FlagHandleId", flagHandleId } });
                return false;
            }
        }

        /// <summary>
        /// Opens the GradingFeatureLinesReviewViewModel modal with reconstructed edges.
        /// </summary>
        private void OpenReviewModal(Dictionary<string, List<GeometryWrapperBase>> blockLotElements, Document doc)
        {
            // Create review ViewModel
            var reviewViewModel = new GradingFeatureLinesReviewViewModel(blockLotElements, ProcessType.LineWork2D, string.Empty, null);

            // Validate issues
            reviewViewModel.BuildGradingFeatureLinesReport();

            // Check if there are any issues to review
            if (!reviewViewModel.CanExecute)
            {
                _logger.LogOperation("UnresolvedIssuesReviewService.OpenReviewModal",
                    "Modal not launched - CanExecute returned false (no issues found)");
                GradingFeatureLinesLogger.Debug("\nNo issues found to review.\n");
                return;
            }

            // Open modal
            var control = new MVVM.Views.Web2ViewControl(reviewViewModel, ModalManager.GradingPreparationReview.Path);

            // Use file-specific title if available, otherwise use default
            string c3dFileName = WindowFocusHelper.GetC3DFileName();
            // A title stored per drawing file takes precedence; an empty stored title falls back
            // to the shared default.
            if (GradingStateManager.FormTitlesByFile.TryGetValue(c3dFileName, out string fileTitle) &&
                !string.IsNullOrEmpty(fileTitle))
            {
                PaletteSetServices.ShowProgressPalette(fileTitle, control, false, 100, true);
            }
            else
            {
                PaletteSetServices.ShowProgressPalette(GradingStateManager.FormTitle, control, false, 100, true);
            }

            _logger.LogOperation("UnresolvedIssuesReviewService.OpenReviewModal",
                "Successfully opened review modal with unresolved issues");
        }
    }
}
