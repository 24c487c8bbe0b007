/*
 * Resolves hexadecimal handle strings to ObjectIds and runs caller code against the opened object,
 * so the DBObject stays inside the transaction that opened it. WithObjectByHandle parses and
 * checks the handle through TryGetObjectIdFromHandle, then hands off to WithObject. WithObject
 * reuses the caller's top transaction when one exists, and otherwise opens its own
 * TransactionContext for the length of the callback. Each step reports an outcome such as
 * resolved, ambient_transaction or scoped_exception through RecordCadTraceEvent, which forwards
 * only when both a document key and a process type name are given.
 */
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Geometry;

using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Services;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;

namespace LORDETEC.Civil3D.Common.Helpers
{
    public class ObjectHelpers
    {
        /// <summary>
        /// Opens the object in the active document's existing top transaction and hands it back. It
        /// never starts a transaction, so with none open it returns false, and the returned object
        /// is usable only while that caller transaction lives.
        /// </summary>
        [System.Obsolete("Use TryGetObjectIdFromHandle plus WithObject/WithObjectByHandle so DBObjects do not outlive their transaction scope.")]
        public static bool CheckIfObjectIdIsValid(string? handleString, out DBObject dbObj, OpenMode openMode = OpenMode.ForRead)
        {
            dbObj = null;
            Transaction tr = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;

            if (tr == null)
            {
                return false;
            }

            if (!ObjectHelpers.TryGetObjectIdFromHandle(handleString, out var objectId))
            {
                return false;
            }

            try
            {
                // The third argument false means an erased object is not opened; that, a bad id or
                // any other throw lands in the catch and yields false with a null object.
                dbObj = tr.GetObject(objectId, openMode, false);
                return dbObj != null;
            }
            catch (System.Exception)
            {
                dbObj = null;
                return false;
            }
        }

        /// <summary>
        /// Traced overload: parses the handle as hex, checks that a document is available and not
        /// closing, and looks the handle up in DocumentManager.DocumentDatabase. It returns true
        /// only for a valid, non-erased id, and each exit records one cad_handle_resolve event with
        /// its outcome and elapsed time. objectId is ObjectId.Null on the empty, format and
        /// exception paths, but on invalid_or_erased it keeps the id the database returned.
        /// </summary>
        public static bool TryGetObjectIdFromHandle(
            string? handleString,
            out ObjectId objectId,
            string? documentKey = null,
            string? processTypeName = null,
            Dictionary<string, object?>? traceMetadata = null)
        {
            objectId = ObjectId.Null;
            Stopwatch sw = Stopwatch.StartNew();

            try
            {
                // Null and empty are rejected here; a whitespace-only string is not, and it fails
                // the hex parse below as invalid_handle_format.
                if (string.IsNullOrEmpty(handleString))
                {
                    ObjectHelpers.RecordCadTraceEvent(
                        documentKey,
                        processTypeName,
                        "cad_handle_resolve",
                        "cad_object_access",
                        sw.ElapsedMilliseconds,
                        "empty_handle",
                        ObjectHelpers.MergeTraceMetadata(traceMetadata, new Dictionary<string, object?>
                        {
                            ["handle_id"] = handleString ?? string.Empty
                        }));
                    return false;
                }

                // HexNumber accepts surrounding whitespace but no 0x prefix, so "1A3" parses to
                // 419 while "0x1A3" falls through to invalid_handle_format; more than 16
                // significant hex digits overflow and fail too.
                if (long.TryParse(handleString, NumberStyles.HexNumber, null, out long handleValue))
                {
                    Database doc = DocumentManager.DocumentDatabase;
                    // A document that is closing or shutting down is treated like a missing one,
                    // so no lookup runs during close or shutdown.
                    if (DocumentManager.IsDocumentCloseOrShutdownInProgress || doc is null)
                    {
                        ObjectHelpers.RecordCadTraceEvent(
                            documentKey,
                            processTypeName,
                            "cad_handle_resolve",
                            "cad_object_access",
                            sw.ElapsedMilliseconds,
                            "missing_document",
                            ObjectHelpers.MergeTraceMetadata(traceMetadata, new Dictionary<string, object?>
                            {
                                ["handle_id"] = handleString
                            }));
                        return false;
                    }

                    Handle handle = new(handleValue);
                    // false asks for no id to be created for an unknown handle; a lookup that
                    // throws ends in the catch below with outcome exception and a forced flush.
                    objectId = doc.GetObjectId(false, handle, 0);

                    // An id that is valid but erased counts as a failure.
                    bool isValid = objectId.IsValid && !objectId.IsErased;
                    // object_id is logged as the decimal handle value, so input "1A3" is traced
                    // with handle_id "1A3" and object_id "419".
                    ObjectHelpers.RecordCadTraceEvent(
                        documentKey,
                        processTypeName,
                        "cad_handle_resolve",
                        "cad_object_access",
                        sw.ElapsedMilliseconds,
                        isValid ? "resolved" : "invalid_or_erased",
                        ObjectHelpers.MergeTraceMetadata(traceMetadata, new Dictionary<string, object?>
                        {
                            ["handle_id"] = handleString,
                            ["object_id"] = isValid ? objectId.Handle.Value.ToString() : string.Empty
                        }));
                    return isValid;
                }

                ObjectHelpers.RecordCadTraceEvent(
                    documentKey,
                    processTypeName,
                    "cad_handle_resolve",
                    "cad_object_access",
                    sw.ElapsedMilliseconds,
                    "invalid_handle_format",
                    ObjectHelpers.MergeTraceMetadata(traceMetadata, new Dictionary<string, object?>
                    {
                        ["handle_id"] = handleString
                    }));
                return false;
            }
            catch (System.Exception)
            {
                objectId = ObjectId.Null;
                ObjectHelpers.RecordCadTraceEvent(
                    documentKey,
                    processTypeName,
                    "cad_handle_resolve",
                    "cad_object_access",
                    sw.ElapsedMilliseconds,
                    "exception",
                    ObjectHelpers.MergeTraceMetadata(traceMetadata, new Dictionary<string, object?>
                    {
                        ["handle_id"] = handleString ?? string.Empty
                    }),
                    true);
                return false;
            }
        }

        /// <summary>
        /// Untraced overload against an explicit database: no document-state check and no events,
        /// whitespace-only input is rejected up front, and any lookup exception becomes false with
        /// ObjectId.Null.
        /// </summary>
        public static bool TryGetObjectIdFromHandle(Database? database, string? handleString, out ObjectId objectId)
        {
            objectId = ObjectId.Null;

            if (database == null || string.IsNullOrWhiteSpace(handleString) ||
                !long.TryParse(handleString, NumberStyles.HexNumber, null, out long handleValue))
            {
                return false;
            }

            try
            {
                objectId = database.GetObjectId(false, new Handle(handleValue), 0);
                return objectId.IsValid && !objectId.IsErased;
            }
            catch (System.Exception)
            {
                objectId = ObjectId.Null;
                return false;
            }
        }

        /// <summary>
        /// false means the handle did not resolve, the object could not be opened as TObject, or
        /// the action threw inside a caller transaction.
        /// </summary>
        public static bool WithObjectByHandle<TObject>(
            string? handleString,
            OpenMode openMode,
            Action<TObject> action,
            string? documentKey = null,
            string? processTypeName = null,
            Dictionary<string, object?>? traceMetadata = null)
            where TObject : DBObject
        {
            if (action == null)
            {
                return false;
            }

            if (!ObjectHelpers.TryGetObjectIdFromHandle(handleString, out ObjectId objectId, documentKey, processTypeName, traceMetadata))
            {
                return false;
            }

            return ObjectHelpers.WithObject(objectId, openMode, action, documentKey, processTypeName, traceMetadata);
        }

        public static bool WithObject<TObject>(
            ObjectId objectId,
            OpenMode openMode,
            Action<TObject> action,
            string? documentKey = null,
            string? processTypeName = null,
            Dictionary<string, object?>? traceMetadata = null)
            where TObject : DBObject
        {
            if (action == null)
            {
                return false;
            }

            // Wraps the action as a function returning true and passes false as the default, so
            // true means the action ran to its end. An action exception inside the caller's
            // transaction turns into false, while inside a transaction started here it propagates.
            return ObjectHelpers.WithObject<TObject, bool>(
                objectId,
                openMode,
                dbObject =>
                {
                    action(dbObject);
                    return true;
                },
                false,
                documentKey,
                processTypeName,
                traceMetadata);
        }

        /// <summary>
        /// A null func is checked before any handle lookup, so it returns defaultValue without
        /// recording any trace event.
        /// </summary>
        public static TResult? WithObjectByHandle<TObject, TResult>(
            string? handleString,
            OpenMode openMode,
            Func<TObject, TResult?> func,
            TResult? defaultValue,
            string? documentKey = null,
            string? processTypeName = null,
            Dictionary<string, object?>? traceMetadata = null)
            where TObject : DBObject
        {
            if (func == null)
            {
                return defaultValue;
            }

            if (!ObjectHelpers.TryGetObjectIdFromHandle(handleString, out ObjectId objectId, documentKey, processTypeName, traceMetadata))
            {
                return defaultValue;
            }

            return WithObject(objectId, openMode, func, defaultValue, documentKey, processTypeName, traceMetadata);
        }

        /// <summary>
        /// Runs func on the object opened with openMode and returns its value. With a top
        /// transaction already open, the object is opened in it, and any exception, including one
        /// from func, is logged and swallowed. Otherwise a TransactionContext is started for this
        /// call alone, aborted on each failure path and disposed in finally, and exceptions from
        /// func are rethrown.
        /// </summary>
        public static TResult? WithObject<TObject, TResult>(
            ObjectId objectId,
            OpenMode openMode,
            Func<TObject, TResult?> func,
            TResult? defaultValue,
            string? documentKey = null,
            string? processTypeName = null,
            Dictionary<string, object?>? traceMetadata = null)
            where TObject : DBObject
        {
            // Checked before the stopwatch starts, so this outcome always logs 0 ms; a null func
            // is reported as invalid_object_id too.
            if (func == null || objectId.IsNull || !objectId.IsValid || objectId.IsErased)
            {
                ObjectHelpers.RecordCadTraceEvent(
                    documentKey,
                    processTypeName,
                    "cad_object_access_complete",
                    "cad_object_access",
                    0L,
                    "invalid_object_id",
                    ObjectHelpers.MergeTraceMetadata(traceMetadata, new Dictionary<string, object?>
                    {
                        ["object_id"] = objectId.IsValid ? objectId.Handle.Value.ToString() : string.Empty,
                        ["open_mode"] = openMode.ToString()
                    }));
                return defaultValue;
            }

            Stopwatch sw = Stopwatch.StartNew();
            // Transactions are taken from the active document's database here, whichever database
            // the id came from.
            Document doc = DocumentManager.ActiveDocument;
            if (doc == null || doc.Database == null)
            {
                ObjectHelpers.RecordCadTraceEvent(
                    documentKey,
                    processTypeName,
                    "cad_object_access_complete",
                    "cad_object_access",
                    sw.ElapsedMilliseconds,
                    "missing_document",
                    ObjectHelpers.MergeTraceMetadata(traceMetadata, new Dictionary<string, object?>
                    {
                        ["object_id"] = objectId.Handle.Value.ToString(),
                        ["open_mode"] = openMode.ToString()
                    }));
                return defaultValue;
            }

            // An open top transaction is reused as the ambient scope, and nothing in this branch
            // commits or aborts it.
            Transaction tr = doc.Database.TransactionManager.TopTransaction;
            if (tr != null)
            {
                try
                {
                    // An object of another type returns defaultValue rather than throwing, but it
                    // stays opened in the caller's transaction.
                    if (tr.GetObject(objectId, openMode) is not TObject dbObject)
                    {
                        ObjectHelpers.RecordCadTraceEvent(
                            documentKey,
                            processTypeName,
                            "cad_object_access_complete",
                            "cad_object_access",
                            sw.ElapsedMilliseconds,
                            "ambient_object_missing",
                            ObjectHelpers.MergeTraceMetadata(traceMetadata, new Dictionary<string, object?>
                            {
                                ["object_id"] = objectId.Handle.Value.ToString(),
                                ["open_mode"] = openMode.ToString()
                            }));
                        return defaultValue;
                    }

                    TResult? ambientResult = func(dbObject);
                    ObjectHelpers.RecordCadTraceEvent(
                        documentKey,
                        processTypeName,
                        "cad_object_access_complete",
                        "cad_object_access",
                        sw.ElapsedMilliseconds,
                        "ambient_transaction",
                        ObjectHelpers.MergeTraceMetadata(traceMetadata, new Dictionary<string, object?>
                        {
                            ["object_id"] = objectId.Handle.Value.ToString(),
                            ["open_mode"] = openMode.ToString()
                        }));
                    return ambientResult;
                }
                catch (System.Exception)
                {
                    ObjectHelpers.RecordCadTraceEvent(
                        documentKey,
                        processTypeName,
                        "cad_object_access_complete",
                        "cad_object_access",
                        sw.ElapsedMilliseconds,
                        "ambient_exception",
                        ObjectHelpers.MergeTraceMetadata(traceMetadata, new Dictionary<string, object?>
                        {
                            ["object_id"] = objectId.Handle.Value.ToString(),
                            ["open_mode"] = openMode.ToString()
                        }),
                        true);
                    return defaultValue;
                }
            }

            // ForRead starts a read-only context and never calls Complete; ForWrite or ForNotify
            // starts a normal context and calls Complete only after func returns without throwing.
            bool commitOnComplete = openMode == OpenMode.ForRead;
            TransactionContext transactionContext = commitOnComplete
                ? TransactionContext.StartReadOnlyTransaction(doc, "WithObject")
                : TransactionContext.StartTransaction(doc, "WithObject");

            try
            {
                // The object is opened through the database's top transaction after the context
                // starts; if there is none, the context is aborted and defaultValue returned with
                // a forced flush.
                Transaction scopedTransaction = doc.Database.TransactionManager.TopTransaction;
                if (scopedTransaction == null)
                {
                    transactionContext.Abort();
                    ObjectHelpers.RecordCadTraceEvent(
                        documentKey,
                        processTypeName,
                        "cad_object_access_complete",
                        "cad_object_access",
                        sw.ElapsedMilliseconds,
                        "missing_scoped_transaction",
                        ObjectHelpers.MergeTraceMetadata(traceMetadata, new Dictionary<string, object?>
                        {
                            ["object_id"] = objectId.Handle.Value.ToString(),
                            ["open_mode"] = openMode.ToString()
                        }),
                        true);
                    return defaultValue;
                }

                // A wrong type aborts the new context before returning defaultValue, without the
                // forced flush used for a missing transaction.
                if (scopedTransaction.GetObject(objectId, openMode) is not TObject dbObject)
                {
                    transactionContext.Abort();
                    ObjectHelpers.RecordCadTraceEvent(
                        documentKey,
                        processTypeName,
                        "cad_object_access_complete",
                        "cad_object_access",
                        sw.ElapsedMilliseconds,
                        "scoped_object_missing",
                        ObjectHelpers.MergeTraceMetadata(traceMetadata, new Dictionary<string, object?>
                        {
                            ["object_id"] = objectId.Handle.Value.ToString(),
                            ["open_mode"] = openMode.ToString()
                        }));
                    return defaultValue;
                }

                TResult? result = func(dbObject);
                ObjectHelpers.RecordCadTraceEvent(
                    documentKey,
                    processTypeName,
                    "cad_object_access_complete",
                    "cad_object_access",
                    sw.ElapsedMilliseconds,
                    "scoped_transaction",
                    ObjectHelpers.MergeTraceMetadata(traceMetadata, new Dictionary<string, object?>
                    {
                        ["object_id"] = objectId.Handle.Value.ToString(),
                        ["open_mode"] = openMode.ToString()
                    }));
                // Complete runs only on the write path, after the success event is recorded.
                if (!commitOnComplete)
                {
                    transactionContext.Complete();
                }
                return result;
            }
            catch
            {
                // Any exception after the context starts, including from func, aborts it, records
                // scoped_exception with a forced flush and is rethrown unchanged.
                transactionContext.Abort();
                ObjectHelpers.RecordCadTraceEvent(
                    documentKey,
                    processTypeName,
                    "cad_object_access_complete",
                    "cad_object_access",
                    sw.ElapsedMilliseconds,
                    "scoped_exception",
                    ObjectHelpers.MergeTraceMetadata(traceMetadata, new Dictionary<string, object?>
                    {
                        ["object_id"] = objectId.Handle.Value.ToString(),
                        ["open_mode"] = openMode.ToString()
                    }),
                    true);
                throw;
            }
            finally
            {
                // Runs on every path after the context starts, after Abort or Complete as well.
                transactionContext.Dispose();
            }
        }

        /// <summary>
        /// Forwards one event only when both documentKey and processTypeName are non-blank, so with
        /// the optional arguments left out, as in CheckIfObjectIdIsValid, tracing is off. Exception
        /// outcomes and the missing scoped transaction pass forceFlush true.
        /// </summary>
        private static void RecordCadTraceEvent(
            string? documentKey,
            string? processTypeName,
            string eventName,
            string phaseName,
            long? durationMs,
            string outcome,
            Dictionary<string, object?>? metadata = null,
            bool forceFlush = false)
        {
            if (string.IsNullOrWhiteSpace(documentKey) || string.IsNullOrWhiteSpace(processTypeName))
            {
                return;
            }

            AutofixTraceService.RecordScopedDocumentEvent(
                documentKey,
                processTypeName,
                eventName,
                phaseName,
                durationMs,
                outcome,
                metadata: metadata,
                forceFlush: forceFlush);
        }

        /// <summary>
        /// Copies baseline then extra into a case-insensitive dictionary, so extra wins on a clash:
        /// baseline {"Handle_Id": "x"} with extra {"handle_id": "1A3"} gives one entry under
        /// "Handle_Id" holding "1A3". It returns null only when both inputs are null or empty,
        /// which no caller here produces. The merge runs even when RecordCadTraceEvent then drops
        /// the event.
        /// </summary>
        private static Dictionary<string, object?>? MergeTraceMetadata(
            Dictionary<string, object?>? baseline,
            Dictionary<string, object?>? extra)
        {
            if ((baseline == null || baseline.Count == 0) && (extra == null || extra.Count == 0))
            {
                return null;
            }

            Dictionary<string, object?> merged = new(StringComparer.OrdinalIgnoreCase);

            if (baseline != null)
            {
                foreach (KeyValuePair<string, object?> pair in baseline)
                {
                    merged[pair.Key] = pair.Value;
                }
            }

            if (extra != null)
            {
                foreach (KeyValuePair<string, object?> pair in extra)
                {
                    merged[pair.Key] = pair.Value;
                }
            }

            return merged;
        }

    }
}
