/*
 * Geometry helpers for CAD export that work inside the caller's open transaction. One helper
 * erases a site's feature lines whose names start with a prefix and logs each erased line. The
 * other two append vertices to a lightweight polyline and return the next vertex index, so a
 * caller chains them per segment: the start point is placed only at index 0, then each segment's
 * bulge goes on the previous vertex before its end point is added.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Loggers;

namespace LORDETEC.Civil3D.Common.Commands
{
    internal static class FeatureLineGeometryHelper
    {
        internal static int EraseByNamePrefix(string namePrefix, ObjectId siteId, Transaction transaction)
        {
            // StartsWith with an empty prefix matches every name, so returning 0 here erases
            // nothing instead.
            if (string.IsNullOrEmpty(namePrefix))
            {
                return 0;
            }

            var site = transaction.GetObject(siteId, OpenMode.ForRead, false) as Site;
            if (site == null)
            {
                return 0;
            }

            int replaced = 0;
            foreach (ObjectId flId in site.GetFeatureLineIds())
            {
                var fl = transaction.GetObject(flId, OpenMode.ForRead, false) as FeatureLine;
                if (fl == null)
                {
                    continue;
                }

                var name = fl.Name;
                if (!string.IsNullOrEmpty(name) && name.StartsWith(namePrefix, StringComparison.OrdinalIgnoreCase))
                {
                    var old = name;
                    // Lines are opened for read and are upgraded to write only when their name
                    // matches.
                    fl.UpgradeOpen();
                    fl.Erase();
                    replaced++;
                    var logger = WebView2InitLogger.Instance;
                    logger.LogMessage($"[CAD Export][feature-line-lifecycle] action=replaced name={old} handle={flId.Handle.Value}");
                }
            }

            return replaced;
        }

        internal static int AddStartVertexIfFirst(Autodesk.AutoCAD.DatabaseServices.Polyline poly, int vertexIndex, Position3D start)
        {
            if (vertexIndex == 0)
            {
                // The post-increment adds the vertex at 0 and returns 1, so the following end
                // vertex lands at index 1.
                poly.AddVertexAt(vertexIndex++, new Point2d(start.X, start.Y), 0, 0, 0);
            }

            return vertexIndex;
        }

        internal static int AddEndVertex(Autodesk.AutoCAD.DatabaseServices.Polyline poly, int vertexIndex, double bulge, Position3D end)
        {
            // The bulge belongs to the vertex that starts the segment, at vertexIndex - 1. Any
            // exception from SetBulgeAt is swallowed, and the end vertex is still added.
            if (bulge != 0)
            {
                try { poly.SetBulgeAt(vertexIndex - 1, bulge); } catch { }
            }

            poly.AddVertexAt(vertexIndex++, new Point2d(end.X, end.Y), 0, 0, 0);
            return vertexIndex;
        }
    }
}
