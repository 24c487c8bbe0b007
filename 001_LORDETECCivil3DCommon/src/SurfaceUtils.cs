/*
 * Wraps the Civil 3D TIN surface operations used by grading: opening a surface in a caller's
 * transaction, sampling elevations, turning off auto-rebuild, draping feature lines, creating or
 * replacing a named surface, merging several surfaces into one, and erasing a surface. The methods
 * differ in how they get a transaction. GetTinSurfaceForRead uses the one passed in.
 * GetSurfaceElevationAtPoint and CreateOrReplaceTinSurface rely on a transaction the caller has
 * already opened. TryPinSurfaceAgainstRebuild, CreateCombinedSurface and EraseSurface open and
 * finish their own. The only shared state is the static logger. Most methods log failures and
 * return a sentinel (null, NaN, false or ObjectId.Null), while AssignFeatureLineAtElevation and
 * the combine and erase paths let exceptions reach the caller.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using System;
using System.Collections.Generic;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace LORDETEC.Civil3D.Common
{
    /// <summary>
    /// Holds no instance state; every operation is static, so instances exist only to be disposed.
    /// </summary>
    internal class SurfaceUtils : IDisposable
    {
        /// <summary>
        /// One shared logger instance, used by every static method for both operation and error
        /// entries.
        /// </summary>
        private static readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;

        /// <summary>
        /// Retrieves the Autodesk Civil 3D TinSurface object from the provided ObjectId.
        /// </summary>
        /// <param name="tr">The transaction used to open the surface.</param>
        /// <param name="id">The ObjectId of the TinSurface to retrieve.</param>
        /// <returns>The TinSurface object if successful; otherwise, null.</returns>
        /// <remarks>
        /// If the TinSurface is valid, a log entry with its name is created.
        /// </remarks>
        // Helper method to get Tin Surface
        public static TinSurface GetTinSurfaceForRead(Transaction tr, ObjectId id)
        {
            // Logged before the open is attempted, so this entry appears even when the open then
            // fails.
            _logger.LogOperation("GetTinSurface", "Retrieving TIN surface for read", new System.Collections.Generic.Dictionary<string, object>
            {
                ["SurfaceId"] = id.Handle.Value
            });
            
            try
            {
                // The "as" cast yields null for an object that is not a TIN surface, and the catch
                // yields null when GetObject throws, so callers cannot tell the two cases apart
                // from the result.
                TinSurface tin = tr.GetObject(id, OpenMode.ForRead) as TinSurface;
                if (tin != null)
                {
                    _logger.LogOperation("SurfaceAdded", "Surface added to active surfaces", new System.Collections.Generic.Dictionary<string, object>
                    {
                        ["ActiveSurfaces"] = 1,
                        ["SurfaceName"] = tin.Name
                    });
                }
                return tin;
            }
            catch (Exception ex)
            {
                _logger.LogError("GetTinSurfaceError", "Failed to get TIN surface", ex, null);
                return null;
            }
        }

        public void Dispose()
        {
            // There is nothing to release; this only stops the runtime from scheduling a
            // finalizer.
            GC.SuppressFinalize(this);
        }

        internal static double GetSurfaceElevationAtPoint(ObjectId surfaceId, Point3d testPoint)
        {
            try
            {
                // Needs a transaction already open on the document database; with none,
                // TopTransaction is null, the resulting exception is caught below and the method
                // returns NaN.
                var surface = DocumentManager.DocumentDatabase.TransactionManager.TopTransaction.GetObject(surfaceId, OpenMode.ForRead) as TinSurface;
                if (surface == null)
                    return double.NaN;

                _logger.LogOperation("GetElevation", "Getting surface elevation at point", new System.Collections.Generic.Dictionary<string, object>
                {
                    ["Point"] = $"({testPoint.X:F2}, {testPoint.Y:F2}, {testPoint.Z:F2})",
                    ["SurfaceName"] = surface.Name
                });

                // Only X and Y are used; testPoint.Z is ignored, so (10, 20, 0) and (10, 20, 99)
                // give the same elevation.
                double elevation = surface.FindElevationAtXY(testPoint.X, testPoint.Y);
                _logger.LogOperation("ElevationFound", "Surface elevation retrieved", new System.Collections.Generic.Dictionary<string, object>
                {
                    ["Elevation"] = elevation
                });
                
                return elevation;
            }
            catch (Exception ex)
            {
                // Civil 3D throws this whenever the queried XY falls outside the surface's
                // triangulation bounds. NaN is returned as "no elevation available",
                // so this isn't logged as a failure.
                if ((ex?.Message ?? "").IndexOf("Point Outside Surface", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    // Any other failure is logged, but the caller still receives NaN, exactly as
                    // for an out-of-bounds point.
                    _logger.LogError("ElevationError", "Failed to get surface elevation", ex, null);
                }
                return double.NaN;
            }
        }

        /// <summary>
        /// Disables auto-rebuild on the surface that serves as the source for grading features.
        ///
        /// <para>
        /// Returns true if the surface exists and is now pinned. Returns false if the caller passed
        /// the null id, there is no active document or transaction, the object is not a TIN surface,
        /// or an error occurs.
        /// </para>
        /// </summary>
        internal static bool TryPinSurfaceAgainstRebuild(ObjectId surfaceId)
        {
            // A null id returns before any document access or logging takes place.
            if (surfaceId.IsNull)
            {
                return false;
            }

            try
            {
                Document doc = DocumentManager.ActiveDocument;
                if (doc == null)
                {
                    _logger.LogOperation("PinSurface.NoDocument", "No active document; surface not pinned", null);
                    return false;
                }

                // Runs in its own transaction, so it must not depend on one the caller holds;
                // Complete is called on every return path inside this block, including the failure
                // ones.
                using (TransactionContext ctx = TransactionContext.StartTransaction(doc, "TryPinSurfaceAgainstRebuild"))
                {
                    Transaction? tr = ctx.Transaction;
                    if (tr == null)
                    {
                        _logger.LogOperation("PinSurface.NoTransaction", "No transaction available; surface not pinned", null);
                        ctx.Complete();
                        return false;
                    }

                    // Opened for write because AutoRebuild may need to be changed.
                    TinSurface? surface = tr.GetObject(surfaceId, OpenMode.ForWrite) as TinSurface;
                    if (surface == null)
                    {
                        _logger.LogOperation("PinSurface.NotATinSurface", "Resolved object is not a TIN surface; nothing pinned", new System.Collections.Generic.Dictionary<string, object>
                        {
                            ["SurfaceHandle"] = surfaceId.Handle.ToString(),
                        });
                        ctx.Complete();
                        return false;
                    }

                    bool wasEnabled = surface.AutoRebuild;
                    // The property is written only when it is currently on; a surface that was
                    // already off still counts as pinned and returns true.
                    if (wasEnabled)
                    {
                        surface.AutoRebuild = false;
                    }

                    _logger.LogOperation("PinSurface.Pinned", wasEnabled
                        ? "Disabled auto-rebuild on the source surface so grading cannot reshape it"
                        : "Source surface already had auto-rebuild disabled", new System.Collections.Generic.Dictionary<string, object>
                        {
                            ["SurfaceName"] = surface.Name,
                            ["SurfaceHandle"] = surfaceId.Handle.ToString(),
                            ["AutoRebuildWas"] = wasEnabled,
                        });

                    ctx.Complete();
                    return true;
                }
            }
            catch (System.Exception ex)
            {
                _logger.LogError("PinSurface.Error", "Failed to disable auto-rebuild on the source surface", ex, new System.Collections.Generic.Dictionary<string, object>
                {
                    ["SurfaceHandle"] = surfaceId.Handle.ToString(),
                });
                return false;
            }
        }

        internal static void AssignFeatureLineAtElevation(ObjectId surfaceId, FeatureLine featureLine, bool checkBInc = false)
        {
            try
            {
                // checkBInc is passed through unchanged; the feature line must already be open for
                // write by the caller.
                featureLine.AssignElevationsFromSurface(surfaceId, checkBInc);
            }
            catch (Exception ex)
            {
                _logger.LogError("AssignElevationError", "Failed to assign feature line elevation", ex, new System.Collections.Generic.Dictionary<string, object>
                {
                    ["SurfaceId"] = surfaceId.Handle.Value,
                    ["FeatureLineId"] = featureLine.ObjectId.Handle.Value
                });
                // Unlike the other helpers, this one rethrows after logging, so the caller has to
                // handle the failure.
                throw;
            }
        }

        /// <summary>
        /// Creates a new TIN surface in the drawing, removing any existing surface with the same name.
        /// </summary>
        /// <param name="surfaceName">The name for the new surface.</param>
        /// <param name="styleId">The ObjectId of the surface style to apply.</param>
        /// <returns>The ObjectId of the created surface, or Null on failure.</returns>
        internal static ObjectId CreateOrReplaceTinSurface(string surfaceName, ObjectId styleId)
        {
            // Fetched outside the try, so a failure at this point is not caught by the handler
            // below.
            var civilDoc = CivilApplication.ActiveDocument;
            try
            {
                // GetSurfaceIds returns every surface type; the pattern match filters it down to
                // TIN surfaces, and names are compared case-insensitively, so "Grade" replaces
                // "GRADE".
                foreach (ObjectId id in civilDoc.GetSurfaceIds())
                {
                    // Every surface is opened for read during the search; only the match is
                    // upgraded to write.
                    if (id.GetObject(OpenMode.ForRead) is TinSurface existing &&
                        existing.Name.Equals(surfaceName, StringComparison.OrdinalIgnoreCase))
                    {
                        // UpgradeOpen is needed because the object was opened for read, and Erase
                        // requires write access.
                        existing.UpgradeOpen();
                        existing.Erase();
                        _logger.LogOperation("CreateOrReplaceTinSurface.Deleted", $"Deleted existing surface '{surfaceName}'", new System.Collections.Generic.Dictionary<string, object> { ["SurfaceName"] = surfaceName });
                        LORDETEC.Civil3D.Common.Loggers.WebView2InitLogger.Instance.LogMessage($"[CAD Export][surface-lifecycle] action=deleted name={surfaceName} handle={id.Handle.Value}", null);
                        // Stops after the first match, so at most one existing surface is erased.
                        break;
                    }
                }
                // The surface is created with the supplied style; the id is then opened through
                // the caller's top transaction.
                ObjectId newSurfaceId = TinSurface.Create(surfaceName, styleId);

                TinSurface? newSurface = newSurfaceId.GetObject(OpenMode.ForWrite) as TinSurface;
                if (newSurface == null)
                    return ObjectId.Null;

                // Disable auto-rebuild so loading points doesn't reshape the surface
                newSurface.AutoRebuild = false;

                _logger.LogOperation("CreateOrReplaceTinSurface.Created", $"Created TIN surface '{surfaceName}'", new System.Collections.Generic.Dictionary<string, object> { ["SurfaceName"] = surfaceName });
                LORDETEC.Civil3D.Common.Loggers.WebView2InitLogger.Instance.LogMessage($"[CAD Export][surface-lifecycle] action=created name={surfaceName} handle={newSurfaceId.Handle.Value}", null);
                return newSurfaceId;
            }
            catch (Exception ex)
            {
                _logger.LogError("CreateOrReplaceTinSurface.Error", $"Failed to create surface '{surfaceName}'", ex, new System.Collections.Generic.Dictionary<string, object> { ["SurfaceName"] = surfaceName });
                // An exception anywhere, whether in the search, the erase or the create, is logged
                // and reported as ObjectId.Null.
                return ObjectId.Null;
            }
        }

        internal static (SurfaceWrapper surface, ObjectId surfaceId) CreateCombinedSurface(
            List<SurfaceWrapper> wrappers,
            string surfaceName)
        {
            // A null list, an empty list or a single surface is rejected; merging needs at least
            // two inputs.
            if (wrappers is null || wrappers.Count < 2)
            {
                throw new ArgumentException("At least two surfaces are required to combine.");
            }

            var doc = DocumentManager.ActiveDocument;
            if (doc == null)
            {
                throw new InvalidOperationException("Active document is not available.");
            }

            // The document is locked before the transaction starts, and using-disposal runs in
            // reverse order, so the transaction is disposed before the lock is released.
            using var _ = doc.LockDocument();
            using var tr = doc.TransactionManager.StartTransaction();

            // Created with the database's default style, and no check is made for an existing
            // surface with the same name.
            var surfaceId = TinSurface.Create(doc.Database, surfaceName);
            if (surfaceId == ObjectId.Null)
            {
                throw new InvalidOperationException($"Failed to create TIN surface '{surfaceName}'.");
            }

            var combinedSurface = tr.GetObject(surfaceId, OpenMode.ForWrite) as TinSurface;
            if (combinedSurface == null)
            {
                throw new InvalidOperationException($"Could not open surface '{surfaceName}' for writing.");
            }

            // Wrappers whose object is not a TIN surface are skipped without a log entry. Empty
            // surfaces are skipped with one, and a paste failure is logged while the loop
            // continues. For example, three wrappers where one has no triangles and one fails to
            // paste leave a surface built from the remaining source only.
            foreach (var wrapper in wrappers)
            {
                var sourceSurface = tr.GetObject(wrapper.ObjectId, OpenMode.ForRead) as TinSurface;
                if (sourceSurface != null)
                {
                    try
                    {
                        if (sourceSurface.Triangles.Count > 0)
                        {
                            combinedSurface.PasteSurface(sourceSurface.ObjectId);
                            _logger.LogOperation("CreateCombinedSurface.PastedSurface",
                                $"Pasted surface '{sourceSurface.Name}' with {sourceSurface.Triangles.Count} triangles",
                                new System.Collections.Generic.Dictionary<string, object>
                                {
                                    ["SurfaceName"] = sourceSurface.Name,
                                    ["TriangleCount"] = sourceSurface.Triangles.Count
                                });
                        }
                        else
                        {
                            _logger.LogOperation("CreateCombinedSurface.SkippedEmptySurface",
                                $"Skipped surface '{sourceSurface.Name}' - no triangles",
                                new System.Collections.Generic.Dictionary<string, object>
                                {
                                    ["SurfaceName"] = sourceSurface.Name
                                });
                        }
                    }
                    catch (System.Exception ex)
                    {
                        _logger.LogError("CreateCombinedSurface.PasteError",
                            $"Failed to paste surface '{sourceSurface?.Name ?? "Unknown"}'",
                            ex,
                            new System.Collections.Generic.Dictionary<string, object>
                            {
                                ["SurfaceName"] = sourceSurface?.Name ?? "Unknown"
                            });
                    }
                }
            }

            // The commit happens regardless of skipped or failed pastes, so the new surface
            // persists even when it holds fewer sources than were requested.
            tr.Commit();
            return (new SurfaceWrapper(combinedSurface), surfaceId);
        }

        internal static void EraseSurface(ObjectId surfaceId)
        {
            // A null id does nothing and returns before any document lookup.
            if (surfaceId == ObjectId.Null)
            {
                return;
            }

            var doc = DocumentManager.ActiveDocument;
            if (doc is null)
            {
                throw new InvalidOperationException("Active document is not available.");
            }

            using var _ = doc.LockDocument();
            using var tr = doc.TransactionManager.StartTransaction();
            // The fourth argument forces the object open even when it sits on a locked layer, so
            // erasing is not blocked by layer locking.
            var surface = tr.GetObject(surfaceId, OpenMode.ForWrite, false, true);
            surface?.Erase();
            tr.Commit();
        }
    }
}
