/*
 * Maps property-line layer names and TIN surface names or handle strings to the handle strings of
 * surfaces in the active Civil 3D drawing, and reads a TIN's name back from its handle.
 * ToHandleIdMap resolves each layer's value through ResolveHandleId. ResolveHandleId and
 * TryReadTinNameByHandleId each start their own TransactionContext and scan
 * civilDoc.GetSurfaceIds(). ResolveByHandleId uses a transaction that the caller supplies and
 * wraps the matching TIN in a SurfaceWrapper. Every comparison ignores case and the first match
 * wins.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using LORDETEC.Civil3D.Common.Managers;

namespace LORDETEC.Civil3D.Common.Services
{
    /// <summary>
    ///     Resolves property-line detection layer names and TIN names to TIN/Surface handle ids on the active drawing.
    /// </summary>
    internal static class PropertyLineSurfaceResolver
    {
        /// <summary>
        /// Keys and values are trimmed, and pairs with a blank key or blank value are dropped. Keys
        /// differing only in case or spacing collapse, so the last one read wins.
        /// </summary>
        public static Dictionary<string, string> ToHandleIdMap(
            IReadOnlyDictionary<string, string> surfaceNameOrHandleByLayer)
        {
            Dictionary<string, string> map = new(StringComparer.OrdinalIgnoreCase);
            if (surfaceNameOrHandleByLayer == null)
            {
                return map;
            }

            foreach (KeyValuePair<string, string> kvp in surfaceNameOrHandleByLayer.Where(kvp =>
                         !string.IsNullOrWhiteSpace(kvp.Key)))
            {
                string? raw = kvp.Value?.Trim();
                if (string.IsNullOrWhiteSpace(raw))
                {
                    continue;
                }

                // Each value opens its own transaction through ResolveHandleId, so a map with n
                // layers scans the surface list up to n times.
                string? resolvedId = ResolveHandleId(raw);
                // A value that cannot be resolved is kept as its raw text. For example, "PL" →
                // "Existing Ground" becomes the TIN's handle when a TIN has that name, and stays
                // "Existing Ground" otherwise.
                map[kvp.Key.Trim()] = !string.IsNullOrWhiteSpace(resolvedId) ? resolvedId : raw;
            }

            return map;
        }

        /// <summary>
        ///     Resolves a TIN name or AutoCAD handle string to the TIN's handle id string (for remediation JSON), or null on
        ///     failure or non-TIN candidate.
        /// </summary>
        public static string? ResolveHandleId(string? surfaceNameOrHandle)
        {
            if (string.IsNullOrWhiteSpace(surfaceNameOrHandle))
            {
                return null;
            }

            string lookup = surfaceNameOrHandle.Trim();
            using TransactionContext txCtx =
                TransactionContext.StartTransaction(DocumentManager.ActiveDocument, "ResolveHandleId");
            // The transaction is read back from the active document after the context is started;
            // when it is absent, the method returns null.
            Transaction? activeTransaction = DocumentManager.ActiveDocument?.TransactionManager?.TopTransaction;
            if (activeTransaction == null)
            {
                txCtx.Complete();
                return null;
            }

            CivilDocument civilDoc = CivilApplication.ActiveDocument;
            if (civilDoc == null)
            {
                txCtx.Complete();
                return null;
            }

            // Each surface is checked first by handle and then by TIN name, and the loop stops at
            // the first match of either kind.
            foreach (ObjectId surfaceId in civilDoc.GetSurfaceIds())
            {
                if (!surfaceId.IsValid || surfaceId.IsErased)
                {
                    continue;
                }

                // This handle check comes before the type check, so a handle string matching any
                // surface id is returned without opening the object.
                if (string.Equals(surfaceId.Handle.ToString(), lookup, StringComparison.OrdinalIgnoreCase))
                {
                    txCtx.Complete();
                    return surfaceId.Handle.ToString();
                }

                // Name matching opens the surface read-only and considers only TinSurface objects.
                if (activeTransaction.GetObject(surfaceId, OpenMode.ForRead) is not TinSurface tinSurface)
                {
                    continue;
                }

                if (!string.Equals(tinSurface.Name, lookup, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                txCtx.Complete();
                return surfaceId.Handle.ToString();
            }

            txCtx.Complete();
            return null;
        }

        /// <summary>
        ///     Resolves a TIN handle id string to the current <see cref="TinSurface.Name" /> using the active drawing (for
        ///     remediation UI).
        /// </summary>
        public static string? TryReadTinNameByHandleId(string? handleId)
        {
            if (string.IsNullOrWhiteSpace(handleId))
            {
                return null;
            }

            using TransactionContext txCtx =
                TransactionContext.StartTransaction(DocumentManager.ActiveDocument, "TryReadTinNameByHandleId");
            Transaction? activeTransaction = DocumentManager.ActiveDocument?.TransactionManager?.TopTransaction;
            if (activeTransaction == null)
            {
                txCtx.Complete();
                return null;
            }

            CivilDocument civilDoc = CivilApplication.ActiveDocument;
            if (civilDoc == null)
            {
                txCtx.Complete();
                return null;
            }

            foreach (ObjectId surfaceId in civilDoc.GetSurfaceIds())
            {
                if (!surfaceId.IsValid || surfaceId.IsErased)
                {
                    continue;
                }

                // Only handles are compared here; a surface name passed as handleId never matches.
                if (!string.Equals(surfaceId.Handle.ToString(), handleId.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // If the surface with that handle is not a TinSurface, the result is null and the
                // search does not go on to other surfaces.
                TinSurface tinSurface = activeTransaction.GetObject(surfaceId, OpenMode.ForRead) as TinSurface;
                txCtx.Complete();
                return tinSurface?.Name;
            }

            txCtx.Complete();
            return null;
        }

        /// <summary>
        ///     Resolves a TIN wrapper by explicit handle string (no heuristic index guess). Intended for selection-first
        ///     operations.
        /// </summary>
        public static SurfaceWrapper? ResolveByHandleId(string handleId, Transaction tr)
        {
            // No TransactionContext is started; the object is opened in tr, so the returned
            // wrapper depends on that transaction still being usable.
            if (string.IsNullOrWhiteSpace(handleId) || tr == null)
            {
                return null;
            }

            CivilDocument civilDoc = CivilApplication.ActiveDocument;
            if (civilDoc == null)
            {
                return null;
            }

            foreach (ObjectId surfaceId in civilDoc.GetSurfaceIds())
            {
                if (!surfaceId.IsValid || surfaceId.IsErased)
                {
                    continue;
                }

                if (!string.Equals(surfaceId.Handle.ToString(), handleId.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                TinSurface tinSurface = tr.GetObject(surfaceId, OpenMode.ForRead) as TinSurface;
                // A handle matching a non-TIN surface yields null rather than a wrapper.
                return tinSurface == null ? null : new SurfaceWrapper(tinSurface);
            }

            return null;
        }
    }
}
