/*
 * Fingerprints grouped geometry as a SHA-256 hex string so callers can detect when its membership
 * changes. Each group key and its sorted, de-duplicated element fingerprints are joined into one
 * canonical string, which is UTF-8 encoded and hashed. Compute fingerprints elements by handle and
 * node count, and ComputeFromGeometryWrappers by object handle only. The two formats differ, so a
 * hash should be compared only with one from the same method.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace LORDETEC.Civil3D.Common.Services
{
    /// <summary>
    /// Computes a deterministic SHA256 hash of the grading geometry content for
    /// change-detection dedup.
    ///
    /// Keys are sorted; handle lists within each key are sorted; UTF-8 encoded;
    /// SHA256; lowercase hex.
    /// </summary>
    public static class GeometryContentHashService
    {
        /// <summary>
        /// Compute a SHA256 hex string from a lot-block-element dictionary.
        /// Empty / null input returns "" so the caller can clearly skip-compare
        /// against an empty baseline.
        /// </summary>
        public static string Compute(Dictionary<string, List<SimplifiedEdgeWrapperBase>> lotBlockElements)
        {
            if (lotBlockElements == null || lotBlockElements.Count == 0)
                return string.Empty;

            var sortedKeys = new SortedDictionary<string, List<string>>(StringComparer.Ordinal);

            foreach (var kvp in lotBlockElements)
            {
                var familyKey = kvp.Key ?? "";
                // Ordinal sorting makes the result independent of dictionary order and culture,
                // and the set merges elements with identical fingerprints into one.
                var handlesAndNodeCounts = new SortedSet<string>(StringComparer.Ordinal);

                // Null lists and null elements are skipped, but a key with an empty list still
                // contributes "key:;", so adding or removing an empty group changes the hash.
                foreach (var elem in (kvp.Value ?? new List<SimplifiedEdgeWrapperBase>()).Where(e => e != null))
                {
                    // handle + node count: adding or removing vertices or edges
                    // flips the hash without watching individual vertex coordinates.
                    var fp = $"{elem.Handle}|{elem.Nodes?.Count ?? 0}";
                    handlesAndNodeCounts.Add(fp);
                }

                sortedKeys[familyKey] = new List<string>(handlesAndNodeCounts);
            }

            // The canonical form is key:fp,fp,; for each key in turn, e.g. {"A": [an element with
            // handle H and 3 nodes]} gives "A:H|3,;".
            var sb = new StringBuilder();
            foreach (var kvp in sortedKeys)
            {
                sb.Append(kvp.Key);
                sb.Append(':');
                foreach (var h in kvp.Value)
                {
                    sb.Append(h);
                    sb.Append(',');
                }
                sb.Append(';');
            }

            using (var sha = SHA256.Create())
            {
                var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()));
                // Yields 64 lowercase hex characters for the 32-byte digest.
                return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Null data or a null element dictionary returns an empty string.
        /// </summary>
        public static string Compute(LORDETEC.Civil3D.Common.Dtos.GradingFeatureLineData data)
        {
            return Compute(data?.LotBlockElements);
        }

        public static string ComputeFromGeometryWrappers(
            Dictionary<string, List<Civil3D.Common.Wrappers.GeometryWrapperBase>> lotBlockElements)
        {
            if (lotBlockElements == null || lotBlockElements.Count == 0)
                return string.Empty;

            var sortedKeys = new SortedDictionary<string, List<string>>(StringComparer.Ordinal);

            foreach (var kvp in lotBlockElements)
            {
                var familyKey = kvp.Key ?? "";
                var handlesAndNodeCounts = new SortedSet<string>(StringComparer.Ordinal);

                // Wrappers with null or erased object IDs are left out, so erasing an object
                // changes the hash even while its wrapper stays in the list.
                foreach (var wrapper in (kvp.Value ?? new List<Civil3D.Common.Wrappers.GeometryWrapperBase>())
                    .Where(w => w != null && !w.ObjectId.IsNull && !w.ObjectId.IsErased))
                {
                    // Only the handle's string form is used, so vertex changes within an object
                    // leave this hash unchanged.
                    var fp = wrapper.ObjectId.Handle.ToString();
                    handlesAndNodeCounts.Add(fp);
                }

                sortedKeys[familyKey] = new List<string>(handlesAndNodeCounts);
            }

            var sb = new StringBuilder();
            foreach (var kvp in sortedKeys)
            {
                sb.Append(kvp.Key);
                sb.Append(':');
                foreach (var h in kvp.Value)
                {
                    sb.Append(h);
                    sb.Append(',');
                }
                sb.Append(';');
            }

            using (var sha = SHA256.Create())
            {
                var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()));
                return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}
