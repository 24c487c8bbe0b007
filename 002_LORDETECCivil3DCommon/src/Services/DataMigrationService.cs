using System;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using LORDETEC.Civil3D.Common.Loggers;
using Autodesk.AutoCAD.ApplicationServices;

namespace LORDETEC.Civil3D.Common.Services
{
    /// <summary>
    /// Service for handling data migration between different file formats and versions.
    /// Handles migration of historical data and Civil3D file names.
    /// </summary>
    public static class DataMigrationService
    {
        /// <summary>
        /// Migrates existing data files to use project ID naming.
        /// Handles the transition of the "unclassified" and "historical_data" files from drawing-name-based to project ID-based names.
        /// </summary>
        /// <param name="document">The AutoCAD document</param>
        /// <param name="projectId">The current project ID</param>
        public static void MigrateExistingData(Document document, string projectId)
        {
            // Without a project id there is no target name, so old files are left as they are.
            if (string.IsNullOrEmpty(projectId))
            {
                return; // Cannot migrate without project ID
            }

            try
            {
                string dataDirectory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "LORDETEC", "Civil3D", "Data");

                if (!Directory.Exists(dataDirectory))
                {
                    return; // No existing data to migrate
                }

                // Old files were keyed by the drawing name without its extension, e.g. "Site.dwg"
                // maps to "Site_unclassified.json".
                string filePrefix = Path.GetFileNameWithoutExtension(document.Name);
                string oldUnclassifiedFileName = $"{filePrefix}_unclassified.json";
                string oldHistoricalFileName = $"{filePrefix}_historical_data.json";
                string newUnclassifiedFileName = $"{projectId}_unclassified.json";
                string newHistoricalFileName = $"{projectId}_historical_data.json";

                // Migrate unclassified edges file
                MigrateFile(dataDirectory, oldUnclassifiedFileName, newUnclassifiedFileName);

                // Migrate historical data file
                MigrateFile(dataDirectory, oldHistoricalFileName, newHistoricalFileName);
            }
            catch (Exception ex)
            {
                // Migration failure is only logged as a warning so document opening is not
                // interrupted.
                WebView2InitLogger.Instance.LogMessage($"Error during data migration: {ex.Message}", LogLevel.Warning);
            }
        }

        private static void MigrateFile(string dataDirectory, string oldFileName, string newFileName)
        {
            string oldPath = Path.Combine(dataDirectory, oldFileName);
            string newPath = Path.Combine(dataDirectory, newFileName);

            // Only migrate if old file exists and new file doesn't exist
            if (File.Exists(oldPath) && !File.Exists(newPath))
            {
                try
                {
                    // The move is a rename within one directory, so the old file no longer exists
                    // once it succeeds.
                    File.Move(oldPath, newPath);
                    WebView2InitLogger.Instance.LogMessage($"Migrated {oldFileName} to {newFileName}");
                }
                catch (Exception ex)
                {
                    WebView2InitLogger.Instance.LogMessage($"Error migrating {oldFileName}: {ex.Message}", LogLevel.Warning);
                }
            }
        }
    }
}
