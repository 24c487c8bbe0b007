using System;
using System.Collections.Generic;
using System.Linq;
using Dtos;
using LORDETEC.Civil3D.Common.Cancellation.Checks;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Wrappers;

namespace LORDETEC.Civil3D.Common.Services;

/// <summary>
/// Handles setup of events for lot lines and other geometry wrapper objects.
/// Follows Single Responsibility Principle by isolating event setup logic from data processing.
/// </summary>
public class EventSetupService
{
    private readonly GradingFeatureLinesLogger _logger;
    private readonly IProgressReportingService _progressService;
    private readonly JsonOperationsService _jsonService;

    public EventSetupService(IProgressReportingService progressService, JsonOperationsService jsonService)
    {
        _logger = GradingFeatureLinesLogger.Instance;
        _progressService = progressService;
        _jsonService = jsonService;
    }

    /// <summary>
    /// Sets up events for lot lines in the block lot elements and updates the dictionary.
    /// This method captures original segments for undo/redo operations.
    /// </summary>
    /// <param name="blockLotElements">The block lot elements containing lot lines</param>
    /// <param name="blockLotObjectsDict">The dictionary to update with lot lines</param>
    public void SetupLotLinesEventsAndUpdateDictionary(ref BlockLotElements blockLotElements, Dictionary<string, List<GeometryWrapperBase>> blockLotObjectsDict)
    {
        try
        {
            // Early cancellation check to prevent unnecessary processing
            if (ChecksCancellation.IsCancellationRequested())
            {
                return;
            }

            // Get the actual layer name for lot lines from JSON layer definitions
            var allLayerJsonNames = LayerManager.GetAllLayerJsonNames();
            // The first layer JSON name containing both "lot" and "line" (any case) is used,
            // falling back to "lot_line"; the same lookup in JsonOperationsService must stay in
            // step or previous attributes and new lot lines land under different keys.
            var lotLineJsonName = allLayerJsonNames.FirstOrDefault(name => name.ToLower().Contains("lot") && name.ToLower().Contains("line")) ?? "lot_line";

            // Update the block lot elements dictionary with lot lines
            if (blockLotObjectsDict.ContainsKey(lotLineJsonName))
            {
                _logger.LogOperation("EventSetupService.SetupLotLinesEventsAndUpdateDictionary.UpdateLotLines", "Updating lot lines in block lot objects dictionary", new Dictionary<string, object>
                {
                    ["LotLinesCount"] = blockLotElements.LotLines?.Item1?.Count ?? 0
                });
                blockLotObjectsDict[lotLineJsonName] = blockLotElements.LotLines?.Item1 ?? new List<GeometryWrapperBase>();
            }

            // Update the block lot elements dictionary with property lines
            // Only set the dictionary value if there are actually PropertyLines
            var propertyLineJsonName = LayerManager.PROPERTY_LINE_JSON_NAME;
            var propertyLines = blockLotElements.PropertyLines?.Item1;
            // Property lines are written only when non-empty, and a stale entry is removed
            // otherwise, so the exported JSON never carries an empty property line category.
            if (propertyLines != null && propertyLines.Count > 0)
            {
                blockLotObjectsDict[propertyLineJsonName] = propertyLines;
            }
            else if (blockLotObjectsDict.ContainsKey(propertyLineJsonName))
            {
                // Remove the empty entry if PropertyLines is empty
                blockLotObjectsDict.Remove(propertyLineJsonName);
            }

            // Setup events for lot lines and right of way lines
            _logger.LogOperation("EventSetupService.SetupLotLinesEventsAndUpdateDictionary.SetupEvents", "Setting up lot lines events");
            // Right-of-way lines get the same edit tracking as lot lines; both lists must hold
            // EdgeWrapperBase items or the cast throws.
            SetupLotLinesEvents(blockLotElements.LotLines?.Item1);
            SetupLotLinesEvents(blockLotElements.RightOfAways?.Item1);

            // Write JSON with updated data
            if (ChecksCancellation.IsCancellationRequested())
            {
                return; // Early exit without JSON write
            }

            _logger.LogOperation("EventSetupService.SetupLotLinesEventsAndUpdateDictionary.ExportJson", "Writing grading feature lines data to JSON file", new Dictionary<string, object>
            {
                ["PersistentFileId"] = PersistentFileIdService.GetOrCreatePersistentFileId(DocumentManager.ActiveDocument),
                ["CategoryCount"] = blockLotObjectsDict.Count,
                ["LotLinesCount"] = blockLotObjectsDict.ContainsKey(lotLineJsonName) ? blockLotObjectsDict[lotLineJsonName].Count : 0
            });
            _jsonService.ExportToJson(blockLotObjectsDict);
        }
        catch (Exception ex)
        {
            _logger.LogError("EventSetupService.SetupLotLinesEventsAndUpdateDictionary.Error",
                "Failed to setup lot lines events, update dictionary, and export JSON", ex);
            // Rethrown after logging so callers still see the failure; the dictionary may already
            // be modified at that point.
            throw;
        }
    }

    /// <summary>
    /// Sets up events for lot lines by calling SetupEvents on each EdgeWrapper.
    /// This will enable both segment move detection and vertex drag capability.
    /// </summary>
    /// <param name="lotLines">The list of lot lines to setup events for</param>
    private void SetupLotLinesEvents(List<GeometryWrapperBase>? lotLines)
    {
        // Null or empty lists return before a transaction is opened.
        if (lotLines == null || !lotLines.Any())
        {
            return;
        }

        // Wrap SetupEvents in a transaction to ensure event handlers are properly registered
        using var transaction = TransactionContext.StartTransaction(DocumentManager.ActiveDocument, "SetupLotLinesEvents");

        foreach (var lotLine in lotLines.Cast<EdgeWrapperBase>())
        {
            // Setup events for this EdgeWrapper - this enables both segment move detection and vertex drag capability
            lotLine.SetupEvents();
        }

        transaction.Complete();
    }
}
