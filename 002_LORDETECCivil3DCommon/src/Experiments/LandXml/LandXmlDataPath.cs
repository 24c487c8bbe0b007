using System;
using System.IO;
using LORDETEC.Civil3D.Common.Helpers;

namespace LORDETEC.Civil3D.Common.Experiments.LandXml
{
    /// <summary>
    /// Resolves the LORDETEC data directory for the current user account.
    /// Uses TrustedPathCombine consistently with the rest of the codebase.
    /// </summary>
    public static class LandXmlDataPath
    {
        /// <summary>
        /// Returns the resolved path to %LOCALAPPDATA%\LORDETEC\Civil3D\Data
        /// </summary>
        public static string GetDataDirectory()
        {
            // The folder is per Windows user, so data is not shared across accounts.
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var dataDir = TrustedPathCombine.CombineSegments(localAppData, "LORDETEC", "Civil3D", "Data");

            // Reject a combined path that comes back empty, so the caller never gets an empty
            // path.
            if (string.IsNullOrEmpty(dataDir))
                throw new InvalidOperationException("Unable to resolve LandXML data directory path.");

            // The directory is created on first use, so callers can assume it exists after this
            // returns.
            if (!Directory.Exists(dataDir))
                Directory.CreateDirectory(dataDir);

            return dataDir;
        }
    }
}
