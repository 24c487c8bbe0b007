/*
 * Implements the export gateway over CAD helpers. It focuses a Civil 3D window, selects and zooms
 * to feature lines and surfaces, and checks whether a handle still points at a live database
 * object. Handles are unwrapped to ObjectIds through HandleConversions before use.
 */
using Autodesk.AutoCAD.DatabaseServices;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Managers;
using System.Collections.Generic;
using System.Linq;

namespace LORDETEC.Civil3D.Common.Commands
{
    /// <summary>
    /// Production <see cref="IExportCadGateway"/> backed by the existing LORDETEC CAD helpers.
    /// </summary>
    internal sealed class ExportCadGatewayAdapter : IExportCadGateway
    {
        public void FocusActiveCivil3DWindow()
            => WindowFocusHelper.FocusAnyC3DWindow();

        public void SelectAndZoomFeatureLines(
            IReadOnlyList<FeatureLineHandle> featureLines,
            IReadOnlyList<string>? excludeHandles = null,
            IReadOnlyList<CadEntityHandle>? surfaces = null,
            ZonePoint? zoomMin = null,
            ZonePoint? zoomMax = null)
        {
            // Exclusions match handle strings ignoring case, so "1A" and "1a" exclude the same
            // object; a null list excludes nothing.
            var excludedHandles = new HashSet<string>(excludeHandles ?? new List<string>(), System.StringComparer.OrdinalIgnoreCase);
            // Feature lines come before surfaces. Null or invalid ids are dropped before they are
            // turned into handle strings.
            var ids = featureLines.Select(h => h.ToObjectId())
                .Concat((surfaces ?? new List<CadEntityHandle>()).Select(s => s.ToObjectId()))
                .Where(id => !id.IsNull && id.IsValid)
                .Select(id => id.Handle.ToString())
                .Where(handle => !excludedHandles.Contains(handle))
                .ToList();

            Extents3d? zoomExtents = null;
            // A zoom box is built only when both corners are given. A single corner is ignored,
            // and null extents are passed on.
            if (zoomMin != null && zoomMax != null)
            {
                zoomExtents = new Extents3d(
                    new Autodesk.AutoCAD.Geometry.Point3d(zoomMin.X, zoomMin.Y, zoomMin.Z),
                    new Autodesk.AutoCAD.Geometry.Point3d(zoomMax.X, zoomMax.Y, zoomMax.Z));
            }

            var session = LORDETEC.Civil3D.Common.Helpers.CadCommandGate.GetSession(DocumentManager.ActiveDocument);
            Zoom.SelectAndZoomHandles(session, ids, zoomExtents);
        }

        public bool IsResident(FeatureLineHandle handle) => IsResident(handle.ToObjectId());

        public bool IsResident(CadEntityHandle handle) => IsResident(handle.ToObjectId());

        /// <summary>
        /// A handle whose Tag is not an ObjectId unwraps to ObjectId.Null and so reports false.
        /// </summary>
        private static bool IsResident(ObjectId id)
            => !id.IsNull && id.IsValid && !id.IsErased && id.Database != null;
    }
}
