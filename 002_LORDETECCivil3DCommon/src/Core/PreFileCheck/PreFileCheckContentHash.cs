using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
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
            // An empty string means no fingerprint could be computed; callers comparing hashes
            // will treat two null inputs as equal.
            if (elements == null || document == null) return string.Empty;
            var sb = new List<string>();
            using (TransactionContext.StartReadOnlyTransaction(document, "Compute"))
            {
                // The read-only transaction started above is taken as the top transaction, so
                // objects are opened through it and released when the using block ends.
                var tr = document.Database.TransactionManager.TopTransaction;
                foreach (var e in PreFileCheckCollectedEdges.All(elements))
                {
                    if (e == null) continue;
                    if (!e.ObjectId.IsValid) continue;
                    var curve = tr.GetObject(e.ObjectId, OpenMode.ForRead) as Curve;
                    if (curve == null) continue;
                    // Only the handle, layer and 2D extents enter the fingerprint. Edits that keep
                    // the bounding box and the Z values unchanged do not change the hash.
                    var ext = curve.GeometricExtents;
                    // The "R" format round-trips each double, so any change in an extent
                    // coordinate changes the line.
                    sb.Add(string.Join("|",
                        e.ObjectId.Handle.ToString(),
                        e.LayerName ?? string.Empty,
                        ext.MinPoint.X.ToString("R"), ext.MinPoint.Y.ToString("R"),
                        ext.MaxPoint.X.ToString("R"), ext.MaxPoint.Y.ToString("R")));
                }
            }
            // Sorting ordinally makes the hash independent of the order in which edges are
            // collected.
            sb.Sort(StringComparer.Ordinal);
            var canonical = string.Join("\n", sb);
            using var sha = SHA256.Create();
            var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(canonical));
            // Gives 64 lowercase hex characters, the 32 SHA-256 bytes with the dashes removed.
            return BitConverter.ToString(hash).Replace("-", string.Empty).ToLowerInvariant();
        }
    }
}
