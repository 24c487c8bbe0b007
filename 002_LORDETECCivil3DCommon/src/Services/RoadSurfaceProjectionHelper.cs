/*
 * Fills the road slot of a SurfaceElements from the surfaces a user selected, but only when that
 * slot holds no usable surface. Each selected entry, either a TIN name or a handle string, is
 * turned into a handle through PropertyLineSurfaceResolver. The first one that resolves to a TIN
 * wrapper becomes the only road surface.
 */
using System.Collections.Generic;
using System.Linq;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Wrappers;

namespace LORDETEC.Civil3D.Common.Services
{
    /// <summary>
    ///     Populates road projection elements from explicitly selected surfaces when road geometry is otherwise missing.
    /// </summary>
    internal static class RoadSurfaceProjectionHelper
    {
        public static void PopulateRoadsFromSelectedSurfaceHandles(
            SurfaceElements projectionElements,
            IReadOnlyList<string>? selectedSurfaceHandleIds)
        {
            if (projectionElements == null || selectedSurfaceHandleIds == null || selectedSurfaceHandleIds.Count == 0)
            {
                return;
            }

            // A road list that already holds a non-null wrapper with a non-null ObjectId is left
            // untouched.
            if (projectionElements.Roads.Item1 != null &&
                projectionElements.Roads.Item1.OfType<SurfaceWrapper>().Any(s => s != null && !s.ObjectId.IsNull))
            {
                return;
            }

            using TransactionContext txCtx = TransactionContext.StartTransaction(DocumentManager.ActiveDocument,
                "PopulateRoadsFromSelectedSurfaceHandles");
            Autodesk.AutoCAD.DatabaseServices.Transaction? activeTransaction =
                DocumentManager.ActiveDocument?.TransactionManager?.TopTransaction;
            if (activeTransaction == null)
            {
                txCtx.Complete();
                return;
            }

            foreach (string? handleText in selectedSurfaceHandleIds.Where(id => !string.IsNullOrWhiteSpace(id)))
            {
                // ResolveHandleId accepts a name or a handle. When it returns null, the trimmed
                // text is still tried directly as a handle.
                string? handleId = PropertyLineSurfaceResolver.ResolveHandleId(handleText) ?? handleText.Trim();

                SurfaceWrapper? surface = PropertyLineSurfaceResolver.ResolveByHandleId(handleId, activeTransaction);
                if (surface == null || surface.ObjectId.IsNull)
                {
                    continue;
                }

                if (projectionElements.Roads.Item1 == null)
                {
                    projectionElements.Roads.Item1 = new List<GeometryWrapperBase>();
                }

                // Clearing first leaves exactly one road surface and drops any null entries or
                // entries with null ids that were in the list. For example, with selections ["x",
                // "2A1", "2B3"] where "x" does not resolve, only the surface for "2A1" is stored.
                projectionElements.Roads.Item1.Clear();
                projectionElements.Roads.Item1.Add(surface);
                txCtx.Complete();
                return;
            }

            // If no selection resolves, Roads.Item1 is left as it was, including null.
            txCtx.Complete();
        }
    }
}
