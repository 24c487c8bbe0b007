/*
 * Computes a SHA-256 fingerprint of the collected edge curves, so a change to any curve's handle,
 * layer, extents or defining points changes the result. Each curve becomes one pipe-separated
 * line, read inside a read-only transaction. The lines are sorted before hashing, so the order in
 * which edges are enumerated does not matter.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LORDETEC.Civil3D.Common.Managers;

namespace LORDETEC.Civil3D.Common.Core.PreFileCheck
{
    /// <summary>
    /// Deterministic content fingerprint of the input edges, for cache
    /// invalidation.
    /// </summary>
    internal static class PreFileCheckContentHash
    {
        internal static string Compute(BlockLotElements elements, Autodesk.AutoCAD.ApplicationServices.Document document)
        {
            // Null inputs return an empty string. Valid inputs that yield no curves still hash to
            // a 64-character value.
            if (elements == null || document == null) return string.Empty;
            var sb = new List<string>();
            using (TransactionContext.StartReadOnlyTransaction(document, "Compute"))
            {
                var tr = document.Database.TransactionManager.TopTransaction;
                foreach (var e in PreFileCheckCollectedEdges.All(elements))
                {
                    if (e == null) continue;
                    if (!e.ObjectId.IsValid) continue;
                    var curve = tr.GetObject(e.ObjectId, OpenMode.ForRead) as Curve;
                    if (curve == null) continue;
                    // The handle, layer, 3D extents and the curve's defining points enter the
                    // fingerprint.
                    var ext = curve.GeometricExtents;
                    // Fields run in this order: handle, layer, min X, min Y, max X, max Y, min Z,
                    // max Z, geometry. The "R" format keeps full double precision, so even a tiny
                    // coordinate shift changes the line.
                    sb.Add(string.Join("|",
                        e.ObjectId.Handle.ToString(),
                        e.LayerName ?? string.Empty,
                        ext.MinPoint.X.ToString("R"), ext.MinPoint.Y.ToString("R"),
                        ext.MaxPoint.X.ToString("R"), ext.MaxPoint.Y.ToString("R"),
                        ext.MinPoint.Z.ToString("R"), ext.MaxPoint.Z.ToString("R"),
                        Geometry(curve)));
                }
            }
            // Ordinal sorting does not depend on the current culture's collation rules.
            sb.Sort(StringComparer.Ordinal);
            var canonical = string.Join("\n", sb);
            using var sha = SHA256.Create();
            var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(canonical));
            // The dashes in BitConverter's hex output are stripped and the text is lowercased,
            // giving 64 characters.
            return BitConverter.ToString(hash).Replace("-", string.Empty).ToLowerInvariant();
        }

        private static string Geometry(Curve curve)
        {
            var parts = new List<string>();
            void Add(Point3d p)
            {
                parts.Add(p.X.ToString("R"));
                parts.Add(p.Y.ToString("R"));
                parts.Add(p.Z.ToString("R"));
            }
            Add(curve.StartPoint);
            Add(curve.EndPoint);
            if (curve is Polyline pl)
            {
                for (int i = 0; i < pl.NumberOfVertices; i++)
                {
                    Add(pl.GetPoint3dAt(i));
                    parts.Add(pl.GetBulgeAt(i).ToString("R"));
                }
            }
            else if (curve is Polyline2d || curve is Polyline3d)
            {
                // Samples each whole-number parameter from the first one at or after StartParam up
                // to EndParam. For example, StartParam 0 and EndParam 3 give points at 0, 1, 2 and
                // 3.
                for (double p = Math.Ceiling(curve.StartParam); p <= curve.EndParam; p += 1)
                    Add(curve.GetPointAtParameter(p));
            }
            return string.Join(",", parts);
        }
    }
}
