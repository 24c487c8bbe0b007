/*
 * Keeps a project ID tied to a drawing as one text value in an Xrecord, stored under key
 * "ProjectId" in a "LORDETEC" dictionary inside the named objects dictionary. The ID is mirrored
 * in a process-wide cache owned by PersistentFileIdServiceCore and keyed by document name. Reads
 * prefer the drawing's value and refresh the cache from it. Writes go to the drawing through a
 * transaction, then to the cache. The non-strict write swallows every failure. The strict write
 * reads the stored value back before committing and throws if it differs.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using System;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;

namespace LORDETEC.Civil3D.Common.Services
{
    /// <summary>
    /// Provides methods to retrieve or store a persistent project ID for a given DWG file,
    /// kept in the drawing's named objects dictionary and in a process-wide cache.
    /// </summary>
    public static class PersistentFileIdService
    {
        /// <summary>
        /// Name of the plugin's sub-dictionary in the named objects dictionary; together with
        /// NodProjectIdKey it fixes where the ID is stored.
        /// </summary>
        private const string NodLordetecKey = "LORDETEC";
        private const string NodProjectIdKey = "ProjectId";

        /// <summary>
        /// Process-wide project ID cache held by the core service.
        /// </summary>
        public static string CurrentProjectId
        {
            get { return PersistentFileIdServiceCore.CurrentProjectId; }
            set { PersistentFileIdServiceCore.CurrentProjectId = value; }
        }

        /// <summary>
        /// Returns the project ID stored in the drawing and caches it; when the drawing
        /// holds none, gets or creates one through the core service.
        /// </summary>
        public static string GetOrCreatePersistentFileId(Document document)
        {
            // The drawing's stored ID takes priority over the cache, so the ID follows the drawing
            // file rather than its name.
            string nodProjectId = ReadProjectIdFromNod(document);
            if (!string.IsNullOrEmpty(nodProjectId))
            {
                // Aligns the cache with the drawing value so later name-based lookups through
                // GetPersistentFileId return it.
                PersistentFileIdServiceCore.SetPersistentFileId(
                    document.Name,
                    nodProjectId,
                    msg => GradingFeatureLinesLogger.Debug($"\n[PersistentFileIdService] {msg}"));
                return nodProjectId;
            }

            // With no ID in the drawing, the core service supplies one by name; it is not written
            // into the drawing here, which needs SetPersistentFileId or its strict form.
            return PersistentFileIdServiceCore.GetOrCreatePersistentFileId(
                document.Name,
                msg => GradingFeatureLinesLogger.Debug($"\n[PersistentFileIdService] {msg}"));
        }

        /// <summary>
        /// Returns the project ID known for the document, looked up by document name.
        /// </summary>
        public static string GetPersistentFileId(Document document)
        {
            // Consults the cache only, by name, without reading the drawing; a null document
            // passes a null name to the core service.
            return PersistentFileIdServiceCore.GetPersistentFileId(
                document?.Name,
                msg => GradingFeatureLinesLogger.Debug($"\n[PersistentFileIdService] {msg}"));
        }

        /// <summary>
        /// Sets a specific project ID vs generating one.
        /// </summary>
        public static void SetPersistentFileId(Document document, string projectId)
        {
            // Write to the drawing first, then update the cache.
            WriteProjectIdToNod(document, projectId);

            // Runs even when the drawing write failed or was skipped, so the cache can hold an ID
            // the drawing lacks.
            PersistentFileIdServiceCore.SetPersistentFileId(
                document.Name,
                projectId,
                msg => GradingFeatureLinesLogger.Debug($"\n[PersistentFileIdService] {msg}"));
        }

        /// <summary>
        /// Persists a project ID and fails when Civil 3D cannot retain it.
        /// </summary>
        public static void SetPersistentFileIdStrict(Document document, string projectId)
        {
            // Any exception here propagates before the cache update below, so the cache changes
            // only after a verified write.
            WriteProjectIdToNodStrict(document, projectId);
            PersistentFileIdServiceCore.SetPersistentFileId(
                document.Name,
                projectId,
                msg => GradingFeatureLinesLogger.Debug($"\n[PersistentFileIdService] {msg}"));
        }

        /// <summary>
        /// Updates the cached project ID without writing to the drawing.
        /// </summary>
        public static void UpdateProjectId(Document document, string projectId)
        {
            // Nothing reaches the drawing, so a later GetOrCreatePersistentFileId replaces this
            // cached value with the drawing's stored ID if one exists.
            PersistentFileIdServiceCore.SetPersistentFileId(
                document?.Name,
                projectId,
                msg => GradingFeatureLinesLogger.Debug($"\n[PersistentFileIdService] {msg}"));
        }

        /// <summary>
        /// Path to the scratch project JSON for a document, resolved by the core service.
        /// Returns null if the document is null.
        /// </summary>
        public static string GetUnclassifiedProjectJsonPath(Document document)
        {
            if (document == null) return null;
            return PersistentFileIdServiceCore.GetUnclassifiedProjectJsonPath(
                document.Name,
                msg => GradingFeatureLinesLogger.Debug($"\n[PersistentFileIdService] {msg}"));
        }

        /// <summary>
        /// Returns the stored ID, or null when the database or its transaction manager is missing,
        /// there is no "LORDETEC" entry, that entry is not a dictionary, there is no "ProjectId"
        /// entry or text value, or any exception occurs; it never throws.
        /// </summary>
        internal static string ReadProjectIdFromNod(Document document)
        {
            if (document?.Database == null || document.Database.TransactionManager == null)
            {
                return null;
            }

            try
            {
                using (var txContext = TransactionContext.StartReadOnlyTransaction(
                           document,
                           "PersistentFileId.ReadProjectIdFromNod"))
                {
                    var tx = txContext.Transaction;
                    var nod = (DBDictionary)tx.GetObject(document.Database.NamedObjectsDictionaryId, OpenMode.ForRead);
                    if (!nod.Contains(NodLordetecKey))
                    {
                        return null;
                    }

                    if (!(tx.GetObject(nod.GetAt(NodLordetecKey), OpenMode.ForRead) is DBDictionary lordetecDict))
                    {
                        return null;
                    }

                    if (!lordetecDict.Contains(NodProjectIdKey))
                    {
                        return null;
                    }

                    // The as-cast turns an entry that is not an Xrecord into null, which
                    // ReadProjectId returns as null.
                    return ReadProjectId(tx.GetObject(lordetecDict.GetAt(NodProjectIdKey), OpenMode.ForRead) as Xrecord);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        internal static void WriteProjectIdToNod(Document document, string projectId)
        {
            // These guards mean the strict method's argument exceptions never fire on this path; a
            // blank ID is simply ignored.
            if (document?.Database == null || document.Database.TransactionManager == null || string.IsNullOrWhiteSpace(projectId))
            {
                return;
            }

            try
            {
                // Any exception from the strict write, including a failed read-back check, is
                // swallowed here.
                WriteProjectIdToNodStrict(document, projectId);
            }
            catch (Exception)
            {
                // Best-effort write — never blocks the plugin.
            }
        }

        /// <summary>
        /// Creates the sub-dictionary and Xrecord as needed, or overwrites the existing Xrecord's
        /// data, then commits only if reading the record back yields exactly the requested ID.
        /// Throws InvalidOperationException without a database, ArgumentException for a blank ID,
        /// and lets transaction or cast errors propagate.
        /// </summary>
        internal static void WriteProjectIdToNodStrict(Document document, string projectId)
        {
            if (document?.Database == null || document.Database.TransactionManager == null)
                throw new InvalidOperationException("Cannot persist a project ID without a Civil 3D document database.");
            if (string.IsNullOrWhiteSpace(projectId))
                throw new ArgumentException("A project ID is required.", nameof(projectId));

            // When the drawing already holds the same ID under an ordinal compare, no write
            // transaction is started.
            if (string.Equals(ReadProjectIdFromNod(document), projectId, StringComparison.Ordinal))
                return;

            using (var txContext = TransactionContext.StartTransaction(
                       document,
                       "PersistentFileId.WriteProjectIdToNodStrict"))
            {
                var tx = txContext.Transaction;
                var nod = (DBDictionary)tx.GetObject(document.Database.NamedObjectsDictionaryId, OpenMode.ForWrite);

                DBDictionary lordetecDict;
                if (nod.Contains(NodLordetecKey))
                {
                    lordetecDict = (DBDictionary)tx.GetObject(nod.GetAt(NodLordetecKey), OpenMode.ForWrite);
                }
                else
                {
                    // A new sub-dictionary is added to the named objects dictionary and then
                    // registered with the transaction so it is stored in the drawing.
                    lordetecDict = new DBDictionary();
                    nod.SetAt(NodLordetecKey, lordetecDict);
                    tx.AddNewlyCreatedDBObject(lordetecDict, true);
                }

                Xrecord projectIdRecord;
                // The buffer holds one value with the Text DXF code, the same code ReadProjectId
                // looks for.
                using (ResultBuffer rb = new ResultBuffer(new TypedValue((int)DxfCode.Text, projectId)))
                {
                    if (lordetecDict.Contains(NodProjectIdKey))
                    {
                        // Direct cast: an existing "ProjectId" entry that is not an Xrecord throws
                        // InvalidCastException here.
                        projectIdRecord = (Xrecord)tx.GetObject(lordetecDict.GetAt(NodProjectIdKey), OpenMode.ForWrite);
                        projectIdRecord.Data = rb;
                    }
                    else
                    {
                        projectIdRecord = new Xrecord { Data = rb };
                        lordetecDict.SetAt(NodProjectIdKey, projectIdRecord);
                        tx.AddNewlyCreatedDBObject(projectIdRecord, true);
                    }
                }

                // The read-back check runs before Complete, so when it throws, Complete is never
                // called for this transaction.
                if (!string.Equals(ReadProjectId(projectIdRecord), projectId, StringComparison.Ordinal))
                    throw new InvalidOperationException("Civil 3D did not retain the project ID in the drawing.");
                txContext.Complete();
            }
        }

        /// <summary>
        /// Returns the first Text-coded value in the record's data, or null when the record, its
        /// data or such a value is missing; the buffer obtained from Data is disposed after the
        /// scan.
        /// </summary>
        private static string ReadProjectId(Xrecord record)
        {
            if (record == null)
            {
                return null;
            }

            using (ResultBuffer rb = record.Data)
            {
                if (rb == null)
                {
                    return null;
                }

                foreach (TypedValue typedValue in rb)
                {
                    if (typedValue.TypeCode == (int)DxfCode.Text)
                    {
                        return typedValue.Value as string;
                    }
                }
            }

            return null;
        }
    }
}
