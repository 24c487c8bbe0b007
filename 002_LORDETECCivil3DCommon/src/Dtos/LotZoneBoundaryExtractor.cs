/*
 * Walks the zone tree under each lot's elements and flattens it for serialization: one pass
 * gathers boundary rings, the other gathers high central points. Both passes go depth-first,
 * parent before subzones and lots in input order. Each keeps a per-call set of zone uuids, so a
 * zone shared by several lots is emitted once, at its first occurrence. Boundaries prefer the 3D
 * ring and fall back to the 2D ring lifted to z = 0. Pond and exclusion zones also carry breakline
 * handles from their lineage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace LORDETEC.Civil3D.Common.Dtos
{
    public static class LotZoneBoundaryExtractor
    {
        /// <summary>
        /// Zone types treated as holes; matching ignores case, so "Pond" and "POND" both qualify.
        /// </summary>
        private static readonly HashSet<string> HoleZoneTypes = new HashSet<string>(new[] { "pond", "exclusion" }, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Returns false for a null container or lot list; otherwise true if any lot has a non-null
        /// zone, whether or not that zone holds points.
        /// </summary>
        public static bool HasElementsZoneData(BlockLots blockLots)
        {
            if (blockLots?.Lots == null) return false;
            return blockLots.Lots.Any(lot => lot?.Elements?.Zone != null);
        }

        public static List<ZoneBoundaryEntry> ExtractZoneBoundaries(BlockLots blockLots)
        {
            var result = new List<ZoneBoundaryEntry>();
            if (blockLots?.Lots == null) return result;

            var seenZoneUuids = new HashSet<string>();
            foreach (var lot in blockLots.Lots)
            {
                var zone = lot?.Elements?.Zone;
                if (zone == null) continue;
                CollectBoundaries(zone, seenZoneUuids, result);
            }

            return result;
        }

        public static List<ZoneHighCentralPointEntry> ExtractZoneHighCentralPoints(BlockLots blockLots)
        {
            var result = new List<ZoneHighCentralPointEntry>();
            if (blockLots?.Lots == null) return result;

            var seenZoneUuids = new HashSet<string>();
            foreach (var lot in blockLots.Lots)
            {
                var zone = lot?.Elements?.Zone;
                if (zone == null) continue;
                CollectHighCentralPoints(zone, seenZoneUuids, result);
            }

            return result;
        }

        /// <summary>
        /// parentUuid is null for a lot's root zone. Each subzone receives its parent's Uuid even
        /// when the parent was not emitted, so ParentZoneUuid can name a zone absent from the
        /// result.
        /// </summary>
        private static void CollectBoundaries(GradedZoneElement zone, HashSet<string> seenZoneUuids, List<ZoneBoundaryEntry> result, string parentUuid = null)
        {
            if (zone == null) return;

            // The uuid is marked seen before ZoneType and points are checked, so a copy with a
            // blank type or no points still blocks any later copy of that uuid. Subzones are
            // walked either way.
            if (!string.IsNullOrEmpty(zone.Uuid) && seenZoneUuids.Add(zone.Uuid) && !string.IsNullOrWhiteSpace(zone.ZoneType))
            {
                // Example: a 2D-only ring [[1,2],[3,4]] becomes [[1,2,0],[3,4,0]]; a non-empty 3D
                // ring is used by reference.
                var points = HasPoints(zone.ZoneBoundary3d) ? zone.ZoneBoundary3d : PadTo3d(zone.ZoneBoundary2d);
                if (HasPoints(points))
                {
                    result.Add(new ZoneBoundaryEntry
                    {
                        LotSetId = zone.Uuid,
                        Points = points,
                        ParentZoneUuid = parentUuid,
                        ZoneType = zone.ZoneType,
                        FeatureLineHandles = HoleFeatureLineHandles(zone)
                    });
                }
            }

            if (zone.Subzones == null) return;
            foreach (var subzone in zone.Subzones)
            {
                CollectBoundaries(subzone, seenZoneUuids, result, zone.Uuid);
            }
        }

        /// <summary>
        /// Same walk and same seen-before-check rule as the boundary pass, with its own seen set
        /// and no parent tracking; a zone with a null or empty HighCentralPoint is skipped, but its
        /// subzones are still visited.
        /// </summary>
        private static void CollectHighCentralPoints(GradedZoneElement zone, HashSet<string> seenZoneUuids, List<ZoneHighCentralPointEntry> result)
        {
            if (zone == null) return;

            if (!string.IsNullOrEmpty(zone.Uuid)
                && seenZoneUuids.Add(zone.Uuid)
                && zone.HighCentralPoint != null
                && zone.HighCentralPoint.Count > 0)
            {
                result.Add(new ZoneHighCentralPointEntry
                {
                    LotSetId = zone.Uuid,
                    Point = zone.HighCentralPoint
                });
            }

            if (zone.Subzones == null) return;
            foreach (var subzone in zone.Subzones)
            {
                CollectHighCentralPoints(subzone, seenZoneUuids, result);
            }
        }

        /// <summary>
        /// Only pond and exclusion zones with lineage yield handles. A run counts when its
        /// SourceKind equals the zone's type, ignoring case, and its breakline handle is not blank.
        /// Handles are trimmed, then de-duplicated ignoring case in first-seen order: " A1" and
        /// "a1" yield just "A1".
        /// </summary>
        private static List<string> HoleFeatureLineHandles(GradedZoneElement zone)
        {
            if (!HoleZoneTypes.Contains(zone.ZoneType) || zone.BoundaryLineage is null)
            {
                return new List<string>();
            }

            return zone.BoundaryLineage
                .Where(run => run != null
                    && string.Equals(run.SourceKind, zone.ZoneType, StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(run.SurfaceBreaklineHandleId))
                .Select(run => run.SurfaceBreaklineHandleId.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private static bool HasPoints(List<List<double>> points)
        {
            return points != null && points.Count > 0;
        }

        /// <summary>
        /// Missing coordinates become 0 and anything past y is dropped: [5] gives [5,0,0], and
        /// [1,2,9] gives [1,2,0]. Null points stay null.
        /// </summary>
        private static List<List<double>> PadTo3d(List<List<double>> points2d)
        {
            if (!HasPoints(points2d))
            {
                return new List<List<double>>();
            }

            return points2d
                .Select(p =>
                {
                    if (p == null) return null;
                    var x = p.Count > 0 ? p[0] : 0;
                    var y = p.Count > 1 ? p[1] : 0;
                    return new List<double> { x, y, 0.0 };
                })
                .ToList();
        }
    }

    /// <summary>
    /// Only LotSetId, which holds the zone Uuid, and Points reach JSON; the ignored members serve
    /// in-process callers.
    /// </summary>
    public class ZoneBoundaryEntry
    {
        [JsonProperty("lotSetId")]
        public string LotSetId { get; set; }

        [JsonProperty("points")]
        public List<List<double>> Points { get; set; } = new List<List<double>>();
        
        [JsonIgnore]
        public string ParentZoneUuid { get; set; }
        [JsonIgnore]
        public string ZoneType { get; set; }

        [JsonIgnore]
        public List<string> FeatureLineHandles { get; set; } = new List<string>();
    }

    public class ZoneBoundaryLineage
    {
        [JsonProperty("startIndex")]
        public int StartIndex { get; set; }

        [JsonProperty("endIndex")]
        public int EndIndex { get; set; }

        [JsonProperty("sourceKind")]
        public string SourceKind { get; set; }

        [JsonProperty("sourceHandleId")]
        public string SourceHandleId { get; set; }

        [JsonProperty("surfaceBreaklineHandleId")]
        public string SurfaceBreaklineHandleId { get; set; }
    }

    /// <summary>
    /// Point is the zone's HighCentralPoint list itself, not a copy.
    /// </summary>
    public class ZoneHighCentralPointEntry
    {
        [JsonProperty("lotSetId")]
        public string LotSetId { get; set; }

        [JsonProperty("point")]
        public List<double> Point { get; set; } = new List<double>();
    }
}
