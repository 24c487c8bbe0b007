using System;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;

namespace LORDETEC.Civil3D.Common.Services
{
    /// <summary>
    /// Answers the wizard's "InspectEntity" request for a boundary entity named in a validation
    /// result: selects it and zooms to it, framing its reported start and end points as well so a
    /// gap between them is in view. A request for another drawing than the active one is ignored.
    /// </summary>
    public static class BoundaryEntityInspectionService
    {
        public static void Inspect(EventPayload payload)
        {
            if (payload == null || string.IsNullOrWhiteSpace(payload.Handle)) return;
            var doc = DocumentManager.ActiveDocument;
            if (doc == null) return;
            if (!string.IsNullOrEmpty(payload.DocumentName)
                && !string.Equals(payload.DocumentName, doc.Name, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(System.IO.Path.GetFileName(payload.DocumentName), System.IO.Path.GetFileName(doc.Name), StringComparison.OrdinalIgnoreCase))
            {
                GradingFeatureLinesLogger.Debug($"\nInspectEntity for '{payload.DocumentName}' ignored: the active drawing is '{doc.Name}'.");
                return;
            }

            // The frame is the entity's own extents grown by the reported points: the zoom frames
            // given extents instead of the entities'.
            Extents3d? extents;
            using (doc.LockDocument(DocumentLockMode.Read, null, null, false))
            {
                extents = ObjectHelpers.WithObjectByHandle<Entity, Extents3d?>(payload.Handle, OpenMode.ForRead, entity => entity.GeometricExtents, null);
            }
            foreach (var point in new[] { payload.StartPoint, payload.EndPoint }.Where(p => p != null))
            {
                var p = new Point3d(point.X, point.Y, point.Z);
                var e = extents ?? new Extents3d(p, p);
                e.AddPoint(p);
                extents = e;
            }

            Zoom.SelectAndZoomHandles(CadCommandGate.GetSession(doc), new[] { payload.Handle }, extents);
        }
    }
}
