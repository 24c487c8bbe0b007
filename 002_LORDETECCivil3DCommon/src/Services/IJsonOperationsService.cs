using System.Collections.Generic;

using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Wrappers;

namespace LORDETEC.Civil3D.Common.Services
{
    /// <summary>
    /// Defines operations for working with JSON files, including reading from existing JSON data
    /// and exporting data to JSON format.
    /// </summary>
    public interface IJsonOperationsService
    {
        /// <summary>
        /// Attempts to gather data from the existing JSON file with project/coordinates, default company, lot lines, etc.
        /// </summary>
        /// <returns>
        /// The deserialized <see cref="GradingFeatureLineData"/> instance, or <c>null</c> if no existing data is available or cannot be deserialized.
        /// </returns>
        GradingFeatureLineData ReadFromJson();

        /// <summary>
        /// Gets the stored edge attributes from the previous time the grading tool was run for comparison.
        /// </summary>
        /// <param name="previousData">The deserialized previous run's data.</param>
        /// <returns>
        /// A list of <see cref="SimplifiedEdgeAttributes"/> representing edge attributes from the previous session.
        /// </returns>
        List<SimplifiedEdgeAttributes> ExtractPreviousAttributes(GradingFeatureLineData previousData);

        /// <summary>
        /// Writes the provided block lot object dictionary to the JSON file.
        /// </summary>
        /// <param name="blockLotObjectsDict">Dictionary containing block lot objects to serialize and save.</param>
        void ExportToJson(Dictionary<string, List<GeometryWrapperBase>> blockLotObjectsDict);

        /// <summary>
        /// Takes in the selected surface ObjectId and adds it to data structure to store in json file.
        /// </summary>
        /// <param name="selectedSurfaceHandleId">The selected surface ObjectId.</param>
        void SetSelectedSurfaceInfo(string selectedSurfaceHandleId);
        /// <summary>
        /// Sets the project name stored with the JSON data.
        /// </summary>
        void SetProjectName(string projectName);
    }
}
