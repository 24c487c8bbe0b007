using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Dtos;
using LORDETEC.Civil3D.Common.Core;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Wrappers;

namespace LORDETEC.Civil3D.Common.Services;

/// <summary>
/// Handles JSON read/write operations for grading feature lines data.
/// Follows Single Responsibility Principle by isolating JSON operations from business logic.
/// </summary>
public class JsonOperationsService
{
    private readonly GradingFeatureLinesLogger _logger;
    private readonly GradingFeatureLineFilesOperations _fileOperations;

    public JsonOperationsService(Autodesk.AutoCAD.ApplicationServices.Document document)
    {
        _logger = GradingFeatureLinesLogger.Instance;
        _fileOperations = new GradingFeatureLineFilesOperations(document);
    }


    /// <summary>
    /// Reads grading feature lines data from JSON file using the existing ReadFromJson method.
    /// </summary>
    /// <returns>GradingFeatureLineData object or null if file doesn't exist</returns>
    public GradingFeatureLineData ReadFromJson()
    {
        // Reads through the file operations object bound to the document given to the
        // constructor, so reads and writes target the same drawing.
        return _fileOperations.ReadFromJson();
    }

    /// <summary>
    /// Restores tolerance values from metadata when ProcessBlocks runs without Main Window data.
    /// </summary>
    /// <returns>True if values were restored, false otherwise</returns>
    public bool RestoreToleranceValuesFromMetadata()
    {
        return _fileOperations.RestoreToleranceValuesFromMetadata();
    }

    /// <summary>
    /// Extracts previous attributes from existing JSON data.
    /// </summary>
    /// <param name="previousData">The previous grading feature line data</param>
    /// <returns>List of SimplifiedEdgeAttributes from previous lot lines</returns>
    public List<SimplifiedEdgeAttributes> ExtractPreviousAttributes(GradingFeatureLineData? previousData)
    {
        _logger.LogOperation("JsonOperationsService.ExtractPreviousAttributes.Start", "Starting extraction of attributes from previous data", new Dictionary<string, object>
        {
            ["HasPreviousData"] = previousData != null,
            ["HasLotBlockElements"] = previousData?.LotBlockElements != null,
            ["CreatedDate"] = previousData?.CreatedDate ?? DateTime.MinValue,
            ["UpdatedDate"] = previousData?.UpdatedDate ?? DateTime.MinValue
        });

        // Get the actual layer name for lot lines from JSON layer definitions
        var allLayerJsonNames = LayerManager.GetAllLayerJsonNames();
        // Must match the lot line key chosen in EventSetupService, including the "lot_line"
        // fallback.
        var lotLineJsonName = allLayerJsonNames.FirstOrDefault(name => name.ToLower().Contains("lot") && name.ToLower().Contains("line")) ?? "lot_line";

        // Previous attributes come only from the lot line category; other categories are ignored.
        if (previousData?.LotBlockElements != null && previousData.LotBlockElements.ContainsKey(lotLineJsonName))
        {
            var previousLotLines = previousData.LotBlockElements[lotLineJsonName];
            // One attribute entry per previous lot line, in stored order, so positions line up
            // with the previous lot line list.
            var previousAttributes = previousLotLines.Select(ll => ll.Attributes).ToList();

            _logger.LogOperation("JsonOperationsService.ExtractPreviousAttributes.Success", "Successfully extracted attributes from previous data", new Dictionary<string, object>
            {
                ["LotLineCount"] = previousLotLines.Count,
                ["AttributeCount"] = previousAttributes.Count,
                ["HasValidAttributes"] = previousAttributes.Any(),
                ["LayerTypes"] = string.Join(", ", previousLotLines.Select(ll => ll.LayerName).Distinct())
            });

            return previousAttributes;
        }

        _logger.LogOperation("JsonOperationsService.ExtractPreviousAttributes.Empty", "No previous attributes found to extract", new Dictionary<string, object>
        {
            ["Reason"] = previousData == null ? "No previous data" :
                        previousData.LotBlockElements == null ? "No lot block elements" :
                        "No lot lines found"
        });

        // Missing data yields an empty list rather than null, so callers can enumerate without a
        // null check.
        return new List<SimplifiedEdgeAttributes>();
    }

    /// <summary>
    /// Exports grading feature lines data to JSON file.
    /// </summary>
    /// <param name="blockLotObjectsDict">The dictionary of block lot objects</param>
    public void ExportToJson(Dictionary<string, List<GeometryWrapperBase>> blockLotObjectsDict)
    {
        try
        {
            _logger.LogOperation("JsonOperationsService.ExportToJson", "Writing grading feature lines data to JSON file", new Dictionary<string, object>
            {
                ["PersistentFileId"] = PersistentFileIdService.GetOrCreatePersistentFileId(DocumentManager.ActiveDocument),
                ["CategoryCount"] = blockLotObjectsDict.Count
            });

            _fileOperations.ExportToJson(blockLotObjectsDict);
        }
        catch (Exception ex)
        {
            _logger.LogError("JsonOperationsService.ExportToJson.Error",
                "Failed to export data to JSON", ex);
            throw;
        }
    }

    /// <summary>
    /// Updates JSON data with selected surface handle ID information.
    /// Note: This method only updates metadata, not the actual surface list in the JSON.
    /// </summary>
    /// <param name="selectedSurfaceHandleIds">List of selected surface handle IDs</param>
    public void SetSelectedSurfaceInfo(List<string> selectedSurfaceHandleIds)
    {
        // Null or empty selections return without touching the file, so an existing selection is
        // kept.
        if (selectedSurfaceHandleIds == null || !selectedSurfaceHandleIds.Any())
        {
            return;
        }

        _fileOperations.SetSelectedSurfaceInfo(selectedSurfaceHandleIds);
    }

    /// <summary>
    /// Updates JSON data with project name extracted from drawing name.
    /// </summary>
    /// <param name="projectName">The project name to update</param>
    public void SetProjectName(string? projectName)
    {
        // Null or empty names are ignored so a stored project name is never blanked.
        if (!string.IsNullOrEmpty(projectName))
        {
            _fileOperations.SetProjectName(projectName);
        }
    }

    /// <summary>
    /// Updates JSON data with tolerance values.
    /// </summary>
    /// <param name="maxIssueLengthToFlag">Maximum issue length to flag</param>
    /// <param name="minIssueLengthToFlag">Minimum issue length to flag</param>
    /// <param name="maxOverlapTolerance">Maximum overlap tolerance</param>
    public void SetToleranceValues(double? maxIssueLengthToFlag, double? minIssueLengthToFlag, double? maxOverlapTolerance)
    {
        _fileOperations.SetToleranceValues(maxIssueLengthToFlag, minIssueLengthToFlag, maxOverlapTolerance);
    }

    /// <summary>
    /// Sets the PropertyLineSurfaceHandleId in the JSON file.
    /// </summary>
    /// <param name="surfaceNameOrHandleByLayer">Name or handle ID of the surface where PropertyLine exists, or null</param>
    public void SetPropertyLineSurfaceHandleId(Dictionary<string, string?> surfaceNameOrHandleByLayer)
    {
        _fileOperations.SetPropertyLineSurfaceHandleId(surfaceNameOrHandleByLayer);
    }
}
