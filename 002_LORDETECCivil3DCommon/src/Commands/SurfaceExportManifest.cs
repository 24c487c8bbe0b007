/*
 * Keeps a per-drawing manifest of which exported TIN surfaces belong to which project, and uses it
 * to erase stale surfaces and to rebuild zone surfaces. Each surface's owner is the guid parsed
 * from its name. The manifest only decides which of those owners the project may touch. Record
 * rewrites the manifest from the surfaces in the drawing, Reconcile erases owned surfaces whose
 * owner is no longer active, and RebuildZoneSurfaces rebuilds owned zone surfaces. All three work
 * inside the caller's top transaction. SurfaceManager calls Reconcile before creating surfaces,
 * then Record, then RebuildZoneSurfaces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using LORDETEC.Civil3D.Common.Services;

namespace LORDETEC.Civil3D.Common.Commands
{
    /// <summary>
    /// The manifest is stored as an Xrecord at NOD\LORDETEC\SurfaceExportManifest. It holds
    /// type-code 1 strings of the form "projectGuid|ownerGuid". That record lets Reconcile tell
    /// which surfaces this project owns and may erase.
    /// </summary>
    internal static class SurfaceExportManifest
    {
        /// <summary>
        /// Key of the plugin's sub-dictionary in the drawing's named objects dictionary;
        /// ManifestKey names the Xrecord stored inside that sub-dictionary.
        /// </summary>
        private const string LordetecKey = "LORDETEC";
        private const string ManifestKey = "SurfaceExportManifest";
        /// <summary>
        /// The pattern matches "lordetec_surface_&lt;guid&gt;" or
        /// "lordetec_zonesurface_&lt;guid&gt;", optionally followed by "_&lt;suffix&gt;". The guid
        /// must be a canonical version 1-5 GUID with a variant digit of 8, 9, a or b, and matching
        /// ignores case. Any name that does not match has no owner and is never touched.
        /// </summary>
        private static readonly Regex CanonicalSurfaceName = new Regex(
            "^lordetec_(?:zone)?surface_(?<id>[0-9a-f]{8}-[0-9a-f]{4}-[1-5][0-9a-f]{3}-[89ab][0-9a-f]{3}-[0-9a-f]{12})(?:_.+)?$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Returns the guid exactly as written in the name, without normalizing its case, or null
        /// when the name does not match. For example,
        /// "lordetec_zonesurface_3F2504E0-4F89-41D3-9A0C-0305E82C3301_a" yields
        /// "3F2504E0-4F89-41D3-9A0C-0305E82C3301".
        /// </summary>
        internal static string TryGetOwnerId(string surfaceName)
        {
            // A null name becomes an empty string, which never matches, so null is returned.
            Match match = CanonicalSurfaceName.Match(surfaceName ?? string.Empty);
            return match.Success ? match.Groups["id"].Value : null;
        }

        /// <summary>
        /// Returns how many surfaces were rebuilt. Missing inputs or a missing top transaction
        /// return 0 with no log entry, whereas Reconcile throws when the transaction is missing.
        /// </summary>
        internal static int RebuildZoneSurfaces(
            Database database,
            CivilDocument civilDocument,
            string projectId,
            IEnumerable<ObjectId> builtThisRun,
            ISurfaceLogger log)
        {
            string projectKey = NormalizeGuid(projectId);
            if (database == null || civilDocument == null || projectKey == null)
            {
                return 0;
            }
            Transaction transaction = database.TransactionManager.TopTransaction;
            if (transaction == null)
            {
                return 0;
            }

            // Owner guids recorded for this project; with none there is nothing this project may
            // rebuild.
            var ownedIds = SurfaceManagerCore.GetOwnedSurfaceIds(
                projectKey,
                ReadManifestEntries(database, transaction));
            if (ownedIds.Count == 0)
            {
                return 0;
            }

            // Surfaces created in this run are skipped; a null list is treated as empty.
            var created = new HashSet<ObjectId>(
                builtThisRun ?? Enumerable.Empty<ObjectId>());
            int rebuilt = 0;
            int failures = 0;

            foreach (ObjectId id in civilDocument.GetSurfaceIds())
            {
                // Non-TIN surfaces are skipped; each surface is opened for read first and upgraded
                // only if it qualifies.
                if (created.Contains(id)
                    || transaction.GetObject(id, OpenMode.ForRead) is not
                        TinSurface surface)
                {
                    continue;
                }

                string ownerId = TryGetOwnerId(surface.Name);
                // The zone test is a substring search, so any owned name containing
                // "_zonesurface_", even inside its suffix, qualifies.
                if (ownerId == null
                    || !ownedIds.Contains(ownerId)
                    || surface.Name.IndexOf(
                           "_zonesurface_",
                           StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }

                // A failed rebuild is counted and logged, and the loop goes on with the remaining
                // surfaces.
                try
                {
                    surface.UpgradeOpen();
                    surface.Rebuild();
                    rebuilt++;
                }
                catch (Exception rebuildException)
                {
                    failures++;
                    log?.Info(
                        $"\nSurface step: zone-surface-rebuild-failed. " +
                        $"Name: {surface.Name}, " +
                        $"{rebuildException.GetType().Name}: {rebuildException.Message}");
                }
            }

            // The summary is logged only when at least one rebuild was attempted.
            if (rebuilt > 0 || failures > 0)
            {
                log?.Info(
                    $"\nSurface step: zone-surfaces-rebuilt. " +
                    $"Rebuilt: {rebuilt}, Failed: {failures}.");
            }

            return rebuilt;
        }

        /// <summary>
        /// Erases each TIN surface whose owner guid is recorded for this project but is not among
        /// the active export ids, and returns how many were erased. For example, with manifest
        /// entries P|A and P|B and active ids {A}, B's surfaces are erased, A's are kept, and an
        /// owner C with no entry is never touched.
        /// </summary>
        internal static int Reconcile(
            Database database,
            CivilDocument civilDocument,
            string projectId,
            IEnumerable<string> activeExportIds,
            ISurfaceLogger log)
        {
            string projectKey = NormalizeGuid(projectId);
            // Strings that do not parse as guids are dropped, and lookups ignore case.
            HashSet<string> active = new HashSet<string>(
                (activeExportIds ?? Enumerable.Empty<string>())
                .Where(id => Guid.TryParse(id, out _)),
                StringComparer.OrdinalIgnoreCase);
            // An empty active set skips the whole step; without this guard every owned surface
            // would count as inactive and be erased.
            if (database == null || civilDocument == null || projectKey == null || active.Count == 0)
            {
                log?.Info("\nSurface step: reconciliation-skipped. Reason: missing project or active export inventory.");
                return 0;
            }

            // Erasing needs the caller's open transaction, so its absence is an error rather than
            // a silent skip.
            Transaction transaction = database.TransactionManager.TopTransaction;
            if (transaction == null)
            {
                throw new InvalidOperationException("Surface reconciliation requires the active export transaction.");
            }

            HashSet<string> ownedIds = SurfaceManagerCore.GetOwnedSurfaceIds(projectKey, ReadManifestEntries(database, transaction));
            if (ownedIds.Count == 0)
            {
                log?.Info("\nSurface step: reconciliation-skipped. Reason: no surfaces recorded for this project.");
                return 0;
            }

            List<string> removedSurfaces = new List<string>();
            foreach (ObjectId id in civilDocument.GetSurfaceIds())
            {
                if (transaction.GetObject(id, OpenMode.ForRead) is not TinSurface surface)
                {
                    continue;
                }

                string ownerId = TryGetOwnerId(surface.Name);
                if (ownerId != null && !active.Contains(ownerId) && ownedIds.Contains(ownerId))
                {
                    // The name is read before Erase so it can still be logged afterwards.
                    string name = surface.Name;
                    surface.UpgradeOpen();
                    surface.Erase();
                    // Each inventory entry has the form "name|handle|owner" and goes into the
                    // crash breadcrumb below.
                    removedSurfaces.Add($"{name}|{id.Handle}|{ownerId}");
                    log?.Info($"\nSurface step: reconciliation-removed. Name: {name}, Owner: {ownerId}.");
                }
            }

            log?.Info($"\nSurface step: reconciliation-complete. ActiveIds: {active.Count}, Removed: {removedSurfaces.Count}.");
            Civil3dE2EEventSink.RecordCrashBreadcrumb("surface-reconciliation", new Dictionary<string, object>
            {
                ["projectId"] = projectId ?? string.Empty,
                ["activeExportIdCount"] = active.Count,
                ["removedCount"] = removedSurfaces.Count,
                ["removedSurfaces"] = removedSurfaces
            });
            return removedSurfaces.Count;
        }

        /// <summary>
        /// Rewrites the manifest. Entries of other projects are kept, this project's old entries
        /// are dropped, and one entry is added for each owner of a TIN surface that is still in the
        /// drawing and active. For example, manifest {P|A, Q|X}, active ids {A, B} and only B's
        /// surfaces present give {Q|X, P|B}.
        /// </summary>
        internal static void Record(
            Database database,
            CivilDocument civilDocument,
            string projectId,
            IEnumerable<string> activeExportIds,
            ISurfaceLogger log)
        {
            // The null-conditional chain lets a null database fall through to the silent return
            // below.
            Transaction transaction = database?.TransactionManager?.TopTransaction;
            string projectKey = NormalizeGuid(projectId);
            HashSet<string> active = new HashSet<string>(
                (activeExportIds ?? Enumerable.Empty<string>()).Where(id => Guid.TryParse(id, out _)),
                StringComparer.OrdinalIgnoreCase);
            if (transaction == null || civilDocument == null || projectKey == null || active.Count == 0)
            {
                return;
            }

            DBDictionary namedObjects = (DBDictionary)transaction.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForWrite);
            DBDictionary root;
            if (namedObjects.Contains(LordetecKey))
            {
                root = (DBDictionary)transaction.GetObject(namedObjects.GetAt(LordetecKey), OpenMode.ForWrite);
            }
            else
            {
                var newRoot = new DBDictionary();
                // A new object not yet owned by the database or transaction must be disposed if
                // SetAt or AddNewlyCreatedDBObject throws.
                try
                {
                    namedObjects.SetAt(LordetecKey, newRoot);
                    transaction.AddNewlyCreatedDBObject(newRoot, true);
                    root = newRoot;
                }
                catch
                {
                    newRoot.Dispose();
                    throw;
                }
            }

            // Case-insensitive set, so a main surface and a zone surface with the same owner give
            // one entry.
            var entries = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Xrecord record;
            if (root.Contains(ManifestKey))
            {
                record = (Xrecord)transaction.GetObject(root.GetAt(ManifestKey), OpenMode.ForWrite);
                // Old entries that fail to parse are dropped along with this project's own
                // entries.
                foreach (string entry in ReadManifestEntries(record).Where(entry =>
                    SurfaceManagerCore.TryParseSurfaceManifestEntry(entry, out string oldProjectId, out _)
                    && !oldProjectId.Equals(projectKey, StringComparison.OrdinalIgnoreCase)))
                {
                    entries.Add(entry);
                }
            }
            else
            {
                var newRecord = new Xrecord();
                try
                {
                    root.SetAt(ManifestKey, newRecord);
                    transaction.AddNewlyCreatedDBObject(newRecord, true);
                    record = newRecord;
                }
                catch
                {
                    newRecord.Dispose();
                    throw;
                }
            }

            int count = 0;
            var inventory = new List<string>();
            foreach (ObjectId id in civilDocument.GetSurfaceIds())
            {
                if (transaction.GetObject(id, OpenMode.ForRead) is not TinSurface surface)
                {
                    continue;
                }

                string ownerId = TryGetOwnerId(surface.Name);
                if (ownerId == null || !active.Contains(ownerId))
                {
                    continue;
                }

                string inventoryEntry = $"{surface.Name}|{id.Handle}|{ownerId}";
                // Both guids are written in the lowercase hyphenated "D" format, whatever case the
                // surface name used.
                entries.Add(NormalizeGuid(projectId) + "|" + NormalizeGuid(ownerId));
                inventory.Add(inventoryEntry);
                count++;
            }
            // The whole Data buffer is replaced, so entries not re-added above are gone.
            record.Data = new ResultBuffer(entries
                .Select(entry => new TypedValue(1, entry))
                .ToArray());
            log?.Info($"\nSurface step: manifest-recorded. Project: {projectId ?? "unknown"}, Surfaces: {count}.");
            Civil3dE2EEventSink.RecordCrashBreadcrumb("surface-inventory", new Dictionary<string, object>
            {
                ["projectId"] = projectId ?? string.Empty,
                ["surfaceCount"] = count,
                ["surfaces"] = inventory
            });
        }

        /// <summary>
        /// Read-only lookup that returns no entries when the sub-dictionary or the Xrecord does not
        /// exist yet.
        /// </summary>
        private static IEnumerable<string> ReadManifestEntries(Database database, Transaction transaction)
        {
            DBDictionary namedObjects = transaction.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForRead) as DBDictionary;
            if (namedObjects == null || !namedObjects.Contains(LordetecKey))
            {
                return Enumerable.Empty<string>();
            }

            DBDictionary root = transaction.GetObject(namedObjects.GetAt(LordetecKey), OpenMode.ForRead) as DBDictionary;
            if (root == null || !root.Contains(ManifestKey))
            {
                return Enumerable.Empty<string>();
            }

            return ReadManifestEntries(transaction.GetObject(root.GetAt(ManifestKey), OpenMode.ForRead) as Xrecord);
        }

        private static IEnumerable<string> ReadManifestEntries(Xrecord record)
        {
            // Keeps only non-blank type-code 1 strings; a null record or null Data yields an empty
            // sequence.
            return record?.Data?.AsArray()
                .Where(value => value.TypeCode == 1)
                .Select(value => value.Value as string)
                .Where(value => !string.IsNullOrWhiteSpace(value))
                ?? Enumerable.Empty<string>();
        }

        /// <summary>
        /// Parses any accepted guid format, such as one in braces, and returns the lowercase
        /// hyphenated form, or null when the value is null or does not parse.
        /// </summary>
        private static string NormalizeGuid(string value)
        {
            return Guid.TryParse(value, out Guid id) ? id.ToString("D") : null;
        }
    }
}
