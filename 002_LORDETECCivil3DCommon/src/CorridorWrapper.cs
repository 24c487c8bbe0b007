/*
 * Reads a Civil 3D corridor inside a caller's transaction and gathers the distinct code names of
 * the feature lines on the main side of each of its baselines. Reading the corridor also fills in
 * CorridorName and LayerName, so those two properties stay null until
 * GetCorridorFeatureLineCollectionCodeNames has run at least once.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.DatabaseServices;
using LORDETEC.Civil3D.Common.Loggers;

namespace LORDETEC.Civil3D.Common
{
    public class CorridorWrapper
    {

        public ObjectId CorridorId { get; set; }
        public string LayerName { get; set; }
        public string CorridorName { get; set; }

        /// <summary>
        /// Only the id is stored here; the corridor itself is opened later through the transaction
        /// passed to the method.
        /// </summary>
        public CorridorWrapper(ObjectId corridorId)
        {
            CorridorId = corridorId;
        }

        /// <summary>
        /// The transaction must be open and able to read CorridorId, because the corridor is opened
        /// with it and the name and layer are read from it.
        /// </summary>
        public List<string> GetCorridorFeatureLineCollectionCodeNames(Transaction tr)
        {
            List<string> names = new List<string>();
            Corridor corridor = tr.GetObject(CorridorId, OpenMode.ForRead) as Corridor;
            CorridorName = corridor.Name;
            LayerName = corridor.Layer;

            foreach (Baseline baseline in corridor.Baselines)
            {
                foreach (FeatureLineCollection featureLineCollection in baseline.MainBaselineFeatureLines.FeatureLineCollectionMap)
                {

                    // Logs the number of feature lines in each collection before they are walked.
                    GradingFeatureLinesLogger.Debug("Feature Line Collection\n# Lines in collection: {0}\n", featureLineCollection.Count, featureLineCollection);

                    foreach (CorridorFeatureLine corridorFeatureLine in featureLineCollection)
                    {
                        GradingFeatureLinesLogger.Debug("Feature line code: {0}\n# Points count: {1}\n",
                            corridorFeatureLine.CodeName,
                            corridorFeatureLine.FeatureLinePoints.Count
                            );

                        // Duplicates are dropped with a linear check, and names keep the order in
                        // which they were first seen: codes A, B, A give the list [A, B].
                        if (!names.Contains(corridorFeatureLine.CodeName))
                        {
                            names.Add(corridorFeatureLine.CodeName);
                        }
                    }
                }

            }

            return names;
        }
    }
}
