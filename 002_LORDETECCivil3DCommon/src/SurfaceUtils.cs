using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;

namespace LORDETEC.Civil3D.Common
{
    /// <summary>
    /// Utility methods for surface operations
    /// </summary>
    internal class SurfaceUtils : IDisposable
    {
        // Logger instance for surface operations
        private static readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;

        /// <summary>
        /// Gets a TIN surface for reading
        /// </summary>
        /// <param name="tr">The transaction context</param>
        /// <param name="id">The surface object ID</param>
        /// <returns>The TIN surface or null if retrieval fails</returns>
        public static TinSurface? GetTinSurfaceForRead(Transaction tr, ObjectId id)
        {
            // Logged before the read, so failed attempts are recorded too.
            _logger.LogOperation("GetTinSurface", "Retrieving TIN surface for read", new Dictionary<string, object>
            {
                ["SurfaceId"] = id.Handle.Value
            });

            try
            {
                var surface = tr.GetObject(id, OpenMode.ForRead) as TinSurface;

                if (surface != null)
                {
                    // ActiveSurfaces is always logged as 1; no count is tracked here.
                    _logger.LogOperation("SurfaceAdded", "Surface added to active surfaces", new Dictionary<string, object>
                    {
                        ["ActiveSurfaces"] = 1,
                        ["SurfaceName"] = surface.Name
                    });
                }
                // Null is returned both when the object is not a TIN surface and when the read
                // fails.
                return surface;
            }
            catch (System.Exception ex)
            {
                _logger.LogError("GetTinSurfaceError", "Failed to get TIN surface", ex);
                return null;
            }
        }

        /// <summary>
        /// Cleans up resources and suppresses finalization
        /// </summary>
        public void Dispose()
        {
            // The class has no finalizer or fields of its own; Dispose only suppresses
            // finalization.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Gets the elevation at a specified point on the specified surface.
        /// </summary>
        /// <param name="surfaceId">The object ID of the surface.</param>
        /// <param name="testPoint">The point to check the elevation for.</param>
        /// <returns>The elevation at the specified point, 0 if the object is not a TIN surface, or double.NaN if the point is outside the surface or an error occurs.</returns>
        internal static double GetSurfaceElevationAtPoint(ObjectId surfaceId, Point3d testPoint)
        {
            try
            {
                // Needs an open top transaction on the document database; without one the access
                // throws, the catch below handles it, and NaN is returned.
                TinSurface? surface = DocumentManager.DocumentDatabase.TransactionManager.TopTransaction.GetObject(surfaceId, OpenMode.ForRead) as TinSurface;

                if (surface == null)
                {
                    // A non-TIN object gives NaN, as no elevation.
                    return double.NaN;
                }

                // Log surface retrieval operation with context
                _logger.LogOperation("GetElevation", "Getting surface elevation at point", new Dictionary<string, object>
                {
                    ["Point"] = $"({testPoint.X:F2}, {testPoint.Y:F2}, {testPoint.Z:F2})",
                    ["SurfaceName"] = surface.Name
                });

                // Failures are caught below and yield NaN.
                double elevation = surface.FindElevationAtXY(testPoint.X, testPoint.Y);

                // Log successful elevation retrieval
                _logger.LogOperation("ElevationFound", "Surface elevation retrieved", new Dictionary<string, object>
                {
                    ["Elevation"] = elevation
                });

                return elevation;
            }
            catch (System.Exception ex)
            {
                // Only log if it's not a surface-outside-point error
                if ((ex?.Message ?? string.Empty).IndexOf("Point Outside Surface", System.StringComparison.OrdinalIgnoreCase) < 0)
                {
                    _logger.LogError("ElevationError", "Failed to get surface elevation", ex);
                }
                return double.NaN;
            }
        }

		/// <summary>
		/// Disables auto-rebuild on the TIN surface that elevations are sampled from, so Civil 3D
		/// does not silently rebuild it while it is in use. No other edits are made. Returns false
		/// when there is no active document or transaction, when the object is not a TIN surface,
		/// or when the surface cannot be modified; the caller then carries on.
		/// </summary>
		internal static bool TryPinSurfaceAgainstRebuild(ObjectId surfaceId)
		{
			// Null id is rejected before any document or transaction work.
			if (surfaceId.IsNull)
				return false;

			try
			{
				var doc = DocumentManager.ActiveDocument;
				if (doc == null)
				{
					_logger.LogOperation("PinSurface.NoDocument", "No active document; surface not pinned", null);
					return false;
				}

				using var tc = TransactionContext.StartTransaction(doc, nameof(TryPinSurfaceAgainstRebuild));
				var tr = tc.Transaction;
				if (tr == null)
				{
					_logger.LogOperation("PinSurface.NoTransaction", "No transaction available; surface not pinned", null);
					// The transaction context is completed on every return path, including the
					// early failures below.
					tc.Complete();
					return false;
				}

				// Opened ForWrite even when auto-rebuild is already off, so a surface on a locked
				// layer or otherwise unwritable falls to the catch and returns false.
				var surface = tr.GetObject(surfaceId, OpenMode.ForWrite) as TinSurface;
				if (surface == null)
				{
					_logger.LogOperation("PinSurface.NotATinSurface", "Resolved object is not a TIN surface; nothing pinned",
						new Dictionary<string, object> { ["SurfaceHandle"] = surfaceId.Handle.ToString() });
					tc.Complete();
					return false;
				}

				// Clear auto-rebuild; all other properties are left untouched.
				bool hadAutoRebuild = surface.AutoRebuild;
				// Only written when set, so an already-pinned surface is not changed.
				if (hadAutoRebuild)
				{
					surface.AutoRebuild = false;
				}

				_logger.LogOperation("PinSurface.Pinned",
					hadAutoRebuild
						? "Disabled auto-rebuild on the source surface so grading cannot reshape it"
						: "Source surface already had auto-rebuild disabled",
					new Dictionary<string, object>
					{
						["SurfaceName"]    = surface.Name,
						["SurfaceHandle"]  = surfaceId.Handle.ToString(),
						["AutoRebuildWas"] = hadAutoRebuild
					});

				tc.Complete();
				// True means auto-rebuild is now off, whether this call cleared it or it was
				// already off.
				return true;
			}
			catch (System.Exception ex)
			{
				_logger.LogError("PinSurface.Error", "Failed to disable auto-rebuild on the source surface", ex,
					new Dictionary<string, object> { ["SurfaceHandle"] = surfaceId.Handle.ToString() });
				return false;
			}
		}

			/// <summary>
        /// Assigns elevation to a feature line from a surface.
        /// </summary>
        /// <param name="surfaceId">The object ID of the surface.</param>
        /// <param name="featureLine">The feature line to assign elevation to.</param>
        /// <param name="checkBInc">Whether to check BInc setting.</param>
        internal static void AssignFeatureLineAtElevation(ObjectId surfaceId, FeatureLine featureLine, bool checkBInc = false)
        {
            try
            {
                // We call the standard method.
                featureLine.AssignElevationsFromSurface(surfaceId, checkBInc);
            }
            catch (System.Exception ex)
            {
                _logger.LogError("AssignElevationError", "Failed to assign feature line elevation", ex, new Dictionary<string, object>
                {
                    ["SurfaceId"] = surfaceId.Handle.Value,
                    ["FeatureLineId"] = featureLine.ObjectId.Handle.Value
                });
                // Rethrown after logging, unlike the other helpers here, so callers must handle
                // the failure.
                throw;
            }
        }

        /// <summary>
		/// Deletes an existing surface with the specified name if there is one,
		/// then creates a new TIN surface with the given name and style.
		/// </summary>
		/// <param name="surfaceName">The name to use for the surface</param>
		/// <param name="styleId">The surface style ID to use</param>
		/// <returns>The object ID of the created surface, or ObjectId.Null on failure</returns>
		internal static ObjectId CreateOrReplaceTinSurface(string surfaceName, ObjectId styleId)
		{
			var civilDoc = CivilApplication.ActiveDocument;

			try
			{
				// Check if a surface with this name already exists
				foreach (ObjectId surfaceId in civilDoc.GetSurfaceIds())
				{
					// Each surface is opened ForRead inside the caller's transaction, and only the
					// match is upgraded to write; the method itself starts none. The name match
					// ignores case, and only the first match is erased.
					if (surfaceId.GetObject(OpenMode.ForRead) is TinSurface existingSurface &&
						existingSurface.Name.Equals(surfaceName, System.StringComparison.OrdinalIgnoreCase))
					{
						// Delete existing surface
						existingSurface.UpgradeOpen();
						existingSurface.Erase();
						_logger.LogOperation("CreateOrReplaceTinSurface.Deleted",
							$"Deleted existing surface '{surfaceName}'",
							new Dictionary<string, object> { ["SurfaceName"] = surfaceName });

						// Disk log of the surface lifecycle.
						Loggers.WebView2InitLogger.Instance.LogMessage(
							$"[CAD Export][surface-lifecycle] action=deleted name={surfaceName} handle={surfaceId.Handle.Value}");
						break;
					}
				}

				// Create new TIN surface
				ObjectId newSurfaceId = TinSurface.Create(surfaceName, styleId);

				// Open the new surface for write access to set properties.
				if (newSurfaceId.GetObject(OpenMode.ForWrite) is not TinSurface newSurface)
				{
					// If the open fails, the old surface has already been erased and the new one
					// is left in place without being returned.
					return ObjectId.Null;
				}

				// Prevent silent rebuilds that can trigger points being outside the
				// surface mid-pipeline.
				newSurface.AutoRebuild = false;

				_logger.LogOperation("CreateOrReplaceTinSurface.Created",
					$"Created TIN surface '{surfaceName}'",
					new Dictionary<string, object> { ["SurfaceName"] = surfaceName });

				// Disk log of the surface lifecycle.
				Loggers.WebView2InitLogger.Instance.LogMessage(
					$"[CAD Export][surface-lifecycle] action=created name={surfaceName} handle={newSurfaceId.Handle.Value}");

				return newSurfaceId;
			}
			catch (System.Exception ex)
			{
				_logger.LogError("CreateOrReplaceTinSurface.Error",
					$"Failed to create surface '{surfaceName}'",
					ex, new Dictionary<string, object> { ["SurfaceName"] = surfaceName });
				return ObjectId.Null;
			}
		}

        /// <summary>
        /// Pastes the surface data from each wrapper into a new target surface.
        /// This method uses Civil 3D's built-in PasteSurface method to handle all triangle and point merging automatically.
        /// </summary>
        /// <param name="wrappers">List of TIN surface wrappers to combine</param>
        /// <param name="surfaceName">Name for the new combined surface</param>
        /// <returns>A tuple containing the combined surface wrapper and its object ID</returns>
        internal static (SurfaceWrapper wrapper, ObjectId objectId) CreateCombinedSurface(
            List<SurfaceWrapper> wrappers, string surfaceName)
        {
            // Fewer than two wrappers is treated as a caller error, not a no-op.
            if (wrappers == null || wrappers.Count < 2)
            {
                throw new System.ArgumentException("At least two surfaces are required to combine.");
            }

            var doc = DocumentManager.ActiveDocument;
            if (doc == null)
            {
                throw new System.InvalidOperationException("Active document is not available.");
            }

            // The document is locked for the whole create and paste, since this may run outside a
            // command context.
            using (doc.LockDocument())
            {
                using (var tr = doc.TransactionManager.StartTransaction())
                {
                    // 1) Create an empty TIN surface
                    var newSurfaceId = TinSurface.Create(doc.Database, surfaceName);
                    if (newSurfaceId == ObjectId.Null)
                    {
                        throw new System.InvalidOperationException($"Failed to create TIN surface '{surfaceName}'.");
                    }

                    var newSurface = tr.GetObject(newSurfaceId, OpenMode.ForWrite) as TinSurface;
                    if (newSurface == null)
                    {
                        throw new System.InvalidOperationException($"Could not open surface '{surfaceName}' for writing.");
                    }

                    // 2) Paste each source surface into the target using Civil 3D's built-in method
                    // This handles all triangle and point merging automatically with proper tolerance handling
                    foreach (var wrapper in wrappers)
                    {
                        // Get the actual surface object to access Triangles
                        var sourceSurface = tr.GetObject(wrapper.ObjectId, OpenMode.ForRead) as TinSurface;
                        // Wrappers that do not resolve to a TIN surface are skipped silently.
                        if (sourceSurface != null)
                        {
                            try
                            {
                                // Surfaces with no triangles are skipped so nothing empty is
                                // pasted.
                                if (sourceSurface.Triangles.Count > 0)
                                {
                                    // Use Civil 3D's built-in PasteSurface method.
                                    // It handles all triangle and point merging automatically with proper tolerance handling
                                    newSurface.PasteSurface(sourceSurface.ObjectId);
                                    _logger.LogOperation(
                                        "CreateCombinedSurface.PastedSurface",
                                        $"Pasted surface '{sourceSurface.Name}' with {sourceSurface.Triangles.Count} triangles",
                                        new Dictionary<string, object>
                                        {
                                            ["SurfaceName"] = sourceSurface.Name,
                                            ["TriangleCount"] = sourceSurface.Triangles.Count
                                        });
                                }
                                else
                                {
                                    _logger.LogOperation(
                                        "CreateCombinedSurface.SkippedEmptySurface",
                                        $"Skipped surface '{sourceSurface.Name}' - no triangles",
                                        new Dictionary<string, object>
                                        {
                                            ["SurfaceName"] = sourceSurface.Name
                                        });
                                }
                            }
                            catch (System.Exception ex)
                            {
                                // A paste failure is logged and the loop goes on, so the result
                                // may hold only some of the sources.
                                _logger.LogError(
                                    "CreateCombinedSurface.PasteError",
                                    $"Failed to paste surface '{sourceSurface?.Name ?? "Unknown"}'",
                                    ex,
                                    new Dictionary<string, object>
                                    {
                                        ["SurfaceName"] = sourceSurface?.Name ?? "Unknown"
                                    });
                            }
                        }
                    }

                    // 3) Commit your writes
                    tr.Commit();

                    // 4) Return your new wrapper and ObjectId
                    return (new SurfaceWrapper(newSurface), newSurfaceId);
                }
            }
        }

		/// <summary>
		/// Erases (deletes) a surface from the drawing.
		/// </summary>
		/// <param name="surfaceId">The object ID of the surface to erase.</param>
		/// <exception cref="System.InvalidOperationException">Thrown when the active document is not available.</exception>
		internal static void EraseSurface(ObjectId surfaceId)
		{
			// Null id is a no-op.
			if (surfaceId == ObjectId.Null)
			{
				return;
			}

			var doc = DocumentManager.ActiveDocument;
			if (doc == null)
			{
				throw new System.InvalidOperationException("Active document is not available.");
			}

			using (doc.LockDocument())
			{
				using (var tr = doc.TransactionManager.StartTransaction())
				{
					// ForWrite required to erase; also opens objects on locked layers
					var dbObject = tr.GetObject(surfaceId, OpenMode.ForWrite, false, true);
					// A null result is skipped, yet the transaction still commits.
					dbObject?.Erase();
					tr.Commit();
				}
			}
		}
	}
}
