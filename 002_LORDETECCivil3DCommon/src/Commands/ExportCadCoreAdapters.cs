using System.Collections.Generic;
using System.Linq;
using Commands.Production;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Helpers;

namespace LORDETEC.Civil3D.Common.Commands
{
    /// <summary>
    /// Reads <c>Metadata.SelectedSurfaceHandleIds</c> from the export JSON and resolves each to a
    /// live, database-resolved <see cref="CadEntityHandle"/>.
    /// </summary>
    internal sealed class JsonMetadataReaderAdapter : IJsonMetadataReader
    {
        /// <summary>The selected-surface handles recorded for the active plan, resolved back to
        /// database-resolved handles.</summary>
        public IReadOnlyList<CadEntityHandle> GetSelectedSurfaceObjectIds()
        {
            // Each recorded handle string is resolved against the live database; an empty section
            // gives an empty list, not an error.
            var surfaceHandles = JsonServices<object>.GetJsonSectionValues("Metadata", "SelectedSurfaceHandleIds");
            var objectIds = new List<CadEntityHandle>();
            var unresolved = new List<string>();
            foreach (var handle in surfaceHandles)
            {
                // A handle can resolve yet yield ObjectId.Null, so both checks are needed before
                // the id is kept.
                if (ObjectHelpers.TryGetObjectIdFromHandle(handle, out var objectId, null, null, null) && objectId != global::Autodesk.AutoCAD.DatabaseServices.ObjectId.Null)
                {
                    objectIds.Add(HandleConversions.ToEntityHandle(objectId));
                }
                else
                {
                    // Unresolved handles are dropped from the result and only reported in the
                    // debug line below, so callers see fewer surfaces than were recorded.
                    unresolved.Add(handle);
                }
            }

            // Diagnostics
            LORDETEC.Civil3D.Common.Loggers.GradingFeatureLinesLogger.Debug(
                $"\n[JsonMetadataReader] SelectedSurfaceHandleIds: {surfaceHandles.Count} recorded, {objectIds.Count} resolved"
                + (unresolved.Count > 0 ? ", unresolved: " + string.Join(", ", unresolved) : string.Empty)
                + ". JSON: "
                + (ApplicationPlugin.JsonFilePath ?? "(path unresolved for this drawing)"));

            // The returned list holds only resolved surfaces, in recorded order; e.g. 3 recorded
            // with 1 stale gives 2 handles.
            return objectIds;
        }
    }

    /// <summary>
    /// Deletes the grading-plan entities an export built (feature lines, COGO points, labels) from the
    /// drawing. Converts the handle-keyed input at this seam before calling
    /// <see cref="ExportCleanupManager"/>.
    /// </summary>
    internal sealed class ExportCleanupAdapter : IExportCleanupService
    {
        /// <summary>Deletes the grouped feature lines, skipping handles that resolve to no object.</summary>
        public void DeleteFeatureLines(string exportName, IReadOnlyDictionary<string, IReadOnlyList<FeatureLineHandle>> groups)
        {
            // Handles that convert to a null ObjectId are filtered out here, so a group may reach
            // the manager empty but never with null ids.
            var byName = groups.ToDictionary(
                kv => kv.Key,
                kv => kv.Value.Select(h => HandleConversions.ToObjectId(h)).Where(id => !id.IsNull).ToList());
            ExportCleanupManager.DeleteFeatureLines(exportName, byName);
        }

        /// <summary>Deletes the grouped COGO points.</summary>
        public void DeleteCogoPoints(string exportName, IReadOnlyDictionary<string, IReadOnlyList<ZonePoint>> groups)
        {
            // COGO points are passed as they are, with no handle conversion or filtering.
            var byName = groups.ToDictionary(kv => kv.Key, kv => kv.Value.ToList());
            ExportCleanupManager.DeleteCogoPoints(exportName, byName);
        }

        /// <summary>Deletes the grouped labels.</summary>
        public void DeleteLabels(string exportName, IReadOnlyDictionary<string, IReadOnlyList<CadEntityHandle>> groups)
        {
            // Unlike feature lines, null ids are not filtered here; each group keeps one id per
            // input handle.
            var byName = groups.ToDictionary(
                kv => kv.Key,
                kv => kv.Value.Select(h => HandleConversions.ToObjectId(h)).ToList());
            ExportCleanupManager.DeleteLabels(exportName, byName);
        }
    }
}
