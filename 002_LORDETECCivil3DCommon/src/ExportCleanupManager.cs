/*
 * Erases the drawing objects recorded for one named group and removes that group from the
 * dictionary passed in. Feature lines and labels are found by stored object id, and COGO points by
 * matching coordinates. Each method locks the active document and erases inside one transaction.
 * Objects that fail to erase are logged and skipped.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using System.Collections.Generic;
using System.Linq;
using Math = System.Math;

namespace LORDETEC.Civil3D.Common
{
    internal static class ExportCleanupManager
    {
        internal static void DeleteFeatureLines(
            string name,
            Dictionary<string, List<ObjectId>> featureLineGroups)
        {
            // A missing or empty group is only logged; an empty entry stays in the dictionary.
            if (!featureLineGroups.ContainsKey(name) || featureLineGroups[name].Count == 0)
            {
                GradingFeatureLinesLogger.Debug($"\nNo feature lines found for '{name}' to delete.");
                return;
            }

            Database db = DocumentManager.ActiveDocument.Database;
            using (DocumentManager.ActiveDocument.LockDocument())
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    foreach (ObjectId id in featureLineGroups[name])
                    {
                        try
                        {
                            // Null, invalid or already erased ids are skipped, and an id that
                            // opens as anything other than a FeatureLine is left alone.
                            if (id.IsNull || !id.IsValid || id.IsErased) continue;
                            if (tr.GetObject(id, OpenMode.ForWrite, false) is FeatureLine featureLine)
                                featureLine.Erase();
                        }
                        catch (System.Exception ex)
                        {
                            GradingFeatureLinesLogger.Debug($"\nFailed to erase feature line: {ex.Message}");
                        }
                    }
                    tr.Commit();
                }
            }

            // The entry is removed only after the transaction has committed without throwing.
            featureLineGroups.Remove(name);
        }

        internal static void DeleteCogoPoints(
            string name,
            Dictionary<string, List<ZonePoint>> cogoPointsGroups)
        {
            if (!cogoPointsGroups.ContainsKey(name) || cogoPointsGroups[name].Count == 0)
            {
                GradingFeatureLinesLogger.Debug($"\nNo Cogo points found for '{name}' to delete.");
                return;
            }

            Database db = DocumentManager.ActiveDocument.Database;
            using (DocumentManager.ActiveDocument.LockDocument())
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    foreach (ZonePoint point in cogoPointsGroups[name])
                    {
                        try
                        {
                            // The whole drawing's COGO collection is scanned once per stored
                            // point, so cost grows with both counts. Every point within 1e-6 on
                            // all three axes is erased, even several for one zone point.
                            foreach (ObjectId objId in CivilApplication.ActiveDocument.CogoPoints)
                            {
                                // GetObject on the id opens the point through the top transaction,
                                // which is the one started above.
                                CogoPoint cogoPoint = objId.GetObject(OpenMode.ForWrite) as CogoPoint;
                                if (cogoPoint != null &&
                                    Math.Abs(cogoPoint.Location.X - point.X) < 1e-6 &&
                                    Math.Abs(cogoPoint.Location.Y - point.Y) < 1e-6 &&
                                    Math.Abs(cogoPoint.Location.Z - point.Z) < 1e-6)
                                {
                                    cogoPoint.Erase();
                                }
                            }
                        }
                        catch (System.Exception ex)
                        {
                            // A failure ends the scan for this zone point only; the next zone
                            // point is still processed.
                            GradingFeatureLinesLogger.Debug($"\nFailed to erase Cogo point: {ex.Message}");
                        }
                    }
                    tr.Commit();
                }
            }

            // As with feature lines, removal follows the commit, and an empty group is left in
            // place.
            cogoPointsGroups.Remove(name);
        }

        internal static void DeleteLabels(
            string name,
            Dictionary<string, List<ObjectId>> labelsDictionary)
        {
            if (!labelsDictionary.ContainsKey(name))
            {
                return;
            }

            var ids = labelsDictionary[name];
            // Unlike the other two methods, the entry is removed before anything is erased, so it
            // is gone even when the list is empty or erasing fails.
            labelsDictionary.Remove(name);

            if (ids.Count == 0)
            {
                return;
            }

            // Filtering first means no document lock or transaction is taken when nothing is left
            // to erase.
            List<ObjectId> validIds = ids
                .Where(id => !id.IsNull && id.IsValid && !id.IsErased)
                .ToList();

            if (validIds.Count == 0)
            {
                return;
            }

            Database db = DocumentManager.ActiveDocument.Database;
            using (DocumentManager.ActiveDocument.LockDocument())
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    try
                    {
                        foreach (ObjectId id in validIds)
                        {
                            try
                            {
                                var obj = tr.GetObject(id, OpenMode.ForWrite, false);
                                if (obj is not null && !obj.IsErased)
                                {
                                    // Any object type behind the id is erased, not only labels.
                                    obj.Erase();
                                }
                            }
                            catch (System.Exception ex)
                            {
                                GradingFeatureLinesLogger.Debug(
                                    $"\n[ExportManager] Failed to erase label {id.Handle}: {ex.Message}");
                            }
                        }

                        tr.Commit();
                    }
                    catch (System.Exception ex)
                    {
                        // If Commit throws, disposing the uncommitted transaction rolls back every
                        // erase made in this call.
                        GradingFeatureLinesLogger.Debug(
                            $"\n[ExportManager] Failed to delete labels for '{name}': {ex.Message}");
                    }
                }
            }
        }
    }
}
