/*
 * Removes edges on excluded layers that lie entirely inside limit-of-exclusion zones, from both
 * the block-lot element lists and the export lists. RemoveWhollyInside gathers distinct edges from
 * both sources, tests each one for containment, and then deletes the marked set from every list.
 * The containment test samples the edge's cached polyline along its length when one is usable, and
 * otherwise checks the edge's node positions. The returned Result holds the ring count, the
 * removal count and up to 40 handles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using LORDETEC.Civil3D.Common.Core.PreFileCheck;
using LORDETEC.Civil3D.Common.Wrappers;

namespace LORDETEC.Civil3D.Common.Services
{
    public static class LimitOfExclusionLineworkCutter
    {
        /// <summary>
        /// Spacing and sample cap are passed to PreFileCheckCurveSampling.SampleDistances.
        /// </summary>
        private const double SampleSpacing = 5.0;
        private const int MaxSamples = 400;
        /// <summary>
        /// This caps only the handle list; RemovedWhollyInside still counts every removed edge.
        /// </summary>
        private const int MaxReportedHandles = 40;

        public sealed class Result
        {
            public int Rings;
            public int RemovedWhollyInside;
            public List<string> RemovedHandles = new();
        }

        public static Result RemoveWhollyInside(
            BlockLotElements elements,
            Dictionary<string, List<GeometryWrapperBase>>? exportLists,
            LimitOfExclusionZones zones)
        {
            // Rings is set before the early exit, so null elements still report the zone count;
            // null zones give 0 rings and 0 removals.
            var result = new Result { Rings = zones?.Count ?? 0 };
            if (elements == null || zones == null || zones.IsEmpty)
                return result;

            // The BlockLotElements lists and the export lists are separate collections
            // sharing the same wrapper references. Every wrapper removed from one must
            // also be removed from the other.
            var removed = new HashSet<GeometryWrapperBase>();
            foreach (var edge in Candidates(elements, exportLists))
            {
                if (IsWhollyInside(edge, zones))
                {
                    removed.Add(edge);
                    // Handles are kept in candidate order, skipping edges with no handle, until 40
                    // have been collected.
                    if (result.RemovedHandles.Count < MaxReportedHandles &&
                        !string.IsNullOrEmpty(edge.HandleId))
                        result.RemovedHandles.Add(edge.HandleId);
                }
            }

            RemoveEverywhere(elements, exportLists, removed);
            // This counts distinct edges, so an edge held in two lists counts once.
            result.RemovedWhollyInside = removed.Count;
            return result;
        }

        private static bool IsWhollyInside(EdgeWrapperBase edge, LimitOfExclusionZones zones)
        {
            var polyline = TryGetPolyline(edge);
            // Polyline path: every sample point must lie in a zone; zero samples or a failed point
            // lookup means the edge is not inside.
            if (polyline != null && PreFileCheckCurveSampling.TryLength(polyline, out var length))
            {
                var distances = PreFileCheckCurveSampling.SampleDistances(
                    polyline, length, null, SampleSpacing, MaxSamples);
                if (distances.Count == 0)
                    return false;
                foreach (var distance in distances)
                {
                    if (!PreFileCheckCurveSampling.TryPointAt(polyline, distance, length, out var point) ||
                        !zones.Contains(point.X, point.Y))
                        return false;
                }
                return true;
            }

            // Node fallback: at least two positions are needed, all must lie in a zone, and any
            // null node or position makes the edge count as outside.
            var positions = (edge.Nodes ?? new List<NodeWrapper>())
                .Select(node => node?.OriginalPosition)
                .ToList();
            return positions.Count >= 2 &&
                   positions.All(position => position != null && zones.Contains(position.X, position.Y));
        }

        private static List<EdgeWrapperBase> Candidates(
            BlockLotElements elements,
            Dictionary<string, List<GeometryWrapperBase>>? exportLists)
        {
            // The reference set ensures an edge found on several layers or in both sources is
            // tested once; element lists come before export lists.
            var seen = new HashSet<GeometryWrapperBase>();
            var ordered = new List<EdgeWrapperBase>();
            var all = elements.GetAllLayerElements()
                .Select(pair => new KeyValuePair<string, List<GeometryWrapperBase>>(
                    pair.Key, pair.Value?.Item1))
                .Concat((exportLists ?? new Dictionary<string, List<GeometryWrapperBase>>()));
            foreach (var layer in all)
            {
                // Layers whose list is null or that IsExcludedLayer rejects are skipped.
                if (layer.Value == null || !LimitOfExclusionZones.IsExcludedLayer(layer.Key))
                    continue;
                foreach (var edge in layer.Value.OfType<EdgeWrapperBase>())
                {
                    if (seen.Add(edge))
                        ordered.Add(edge);
                }
            }
            return ordered;
        }

        private static void RemoveEverywhere(
            BlockLotElements elements,
            Dictionary<string, List<GeometryWrapperBase>>? exportLists,
            HashSet<GeometryWrapperBase> removed)
        {
            if (removed.Count == 0)
                return;

            foreach (var layer in elements.GetAllLayerElements())
            {
                // Removal is by reference from every layer list, including layers that are not
                // excluded.
                layer.Value?.Item1?.RemoveAll(removed.Contains);
            }

            if (exportLists != null)
            {
                foreach (var list in exportLists.Values)
                    list?.RemoveAll(removed.Contains);
            }

            // Each removed edge also has its polyline cache invalidated.
            foreach (var edge in removed.OfType<EdgeWrapperBase>())
                edge.InvalidatePolylineCache();
        }

        private static Polyline? TryGetPolyline(EdgeWrapperBase edge)
        {
            try
            {
                var polyline = edge?.GetCachedPolyline();
                // A disposed polyline, or an AutoCAD runtime exception while fetching one, counts
                // as missing and sends IsWhollyInside to the node fallback.
                return polyline == null || polyline.IsDisposed ? null : polyline;
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                return null;
            }
        }
    }
}
