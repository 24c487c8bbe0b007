/*
 * Selects drawing objects given by handle strings and zooms the editor to them, or to given
 * extents, as deferred work rather than at once. The method checks its arguments, takes a copy of
 * the handles, and queues a callback through CadCommandGate under a key built from the session id,
 * with a policy that asks for quiescence. The callback opens the document under a read lock, turns
 * handles into entities, gathers their extents, then sets the implied selection, zooms, refreshes
 * the screen and focuses a Civil 3D window. Faults of the queued task are logged, and the caller
 * is never blocked.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using System.Collections.Generic;
using System.Threading.Tasks;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Loggers;

namespace LORDETEC.Civil3D.Common
{
    /// <summary>
    /// Zoom APIs.
    /// </summary>
    public static class Zoom
    {
        /// <summary>
        /// Selects provided handles in drawing and zooms to their combined extents.
        /// </summary>
        /// <param name="session">Captured CAD session. Nothing is done when null.</param>
        /// <param name="handles">Optional handle strings to select and frame. When empty, the zoom uses the supplied extents.</param>
        /// <param name="requestedExtents">
        /// Optional geometric extents. When supplied, they are zoomed to instead of the combined extents of the handles.
        /// </param>
        internal static void SelectAndZoomHandles(CadDocumentSession session, IEnumerable<string> handles, Extents3d? requestedExtents = null)
        {
            if (session == null)
            {
                return;
            }

            // Non-null but empty handles with no extents still queue work; that work ends early
            // when nothing is found.
            if (handles == null && requestedExtents == null)
            {
                return;
            }

            // Copying the handles now means the caller's sequence is read once, before the
            // deferred callback runs.
            string[] capturedHandles = handles == null ? System.Array.Empty<string>() : System.Linq.Enumerable.ToArray(handles);
            CadCommandGate.EnqueueAsync(
                session,
                $"export-zoom:{session.Id}",
                doc =>
                {
                    // Given extents stay fixed; the union below only happens when none were passed
                    // in.
                    Extents3d? aggregateExtents = requestedExtents;
                    var matchedObjectIds = new List<ObjectId>();

                    using (doc.LockDocument(DocumentLockMode.Read, null, null, false))
                    using (Transaction transaction = doc.Database.TransactionManager.StartOpenCloseTransaction())
                    {
                        foreach (string handle in capturedHandles)
                        {
                            // Handles that do not resolve, and objects that are not entities, are
                            // skipped without error.
                            if (!ObjectHelpers.TryGetObjectIdFromHandle(session.Database, handle, out ObjectId objectId))
                            {
                                continue;
                            }

                            Entity entity = transaction.GetObject(objectId, OpenMode.ForRead, false) as Entity;
                            if (entity == null)
                            {
                                continue;
                            }

                            matchedObjectIds.Add(objectId);
                            // The first entity starts the box and later ones widen it, e.g.
                            // (0,0)-(10,10) with (5,5)-(20,15) gives (0,0)-(20,15).
                            if (!aggregateExtents.HasValue)
                            {
                                aggregateExtents = entity.GeometricExtents;
                            }
                            else if (requestedExtents == null)
                            {
                                Extents3d resolvedExtents = aggregateExtents.Value;
                                resolvedExtents.AddExtents(entity.GeometricExtents);
                                aggregateExtents = resolvedExtents;
                            }
                        }
                    }

                    // Nothing matched and no extents means there is nothing to select or frame.
                    if (matchedObjectIds.Count == 0 && aggregateExtents == null)
                    {
                        return;
                    }

                    if (matchedObjectIds.Count > 0)
                    {
                        doc.Editor.SetImpliedSelection(matchedObjectIds.ToArray());
                    }

                    if (aggregateExtents != null)
                    {
                        ZoomHelpers.ZoomWorldToEye(doc.Editor, aggregateExtents.Value);
                    }

                    doc.Editor.UpdateScreen();
                    WindowFocusHelper.FocusAnyC3DWindow();
                },
                System.Threading.CancellationToken.None,
                CadWorkPolicy.RequireQuiescence)
                .ContinueWith(task =>
                {
                    // Runs only on fault, and unwraps the AggregateException so the log shows the
                    // first inner cause.
                    GradingFeatureLinesLogger.Instance.LogError(
                        "Zoom.SelectAndZoomObjectIds",
                        description: "Deferred export selection/zoom failed",
                        ex: task.Exception?.InnerException ?? task.Exception);
                }, TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
