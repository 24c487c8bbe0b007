/*
 * Builds a uniform XY grid over edge curves so that hang checks test only nearby edges.
 * CreateSpatialLookup registers each edge in every cell its curve's extents cover.
 * GetCandidateEdges widens the current curve's extents by maxExtension and returns each edge found
 * in the covered cells once. Both methods compute the cell size separately as twice maxExtension,
 * so they must be given the same value.
 */
using Autodesk.AutoCAD.DatabaseServices;
using System;
using System.Collections.Generic;

namespace LORDETEC.Civil3D.Common.Handlers.Nodes.Services
{
    /// <summary>
    /// Service for building and querying spatial index of edges
    /// </summary>
    public class SpatialIndexService
    {
        /// <summary>
        /// Creates a spatial lookup grid for fast candidate queries
        /// </summary>
        public Dictionary<Tuple<int, int>, List<EdgeWrapperBase>> CreateSpatialLookup(
            List<EdgeWrapperBase> edges,
            Transaction transaction,
            double maxExtension,
            Action<string> progressCallback = null)
        {
            // With maxExtension 5, each cell spans 10 units in X and Y; Z is ignored.
            double cellSize = maxExtension * 2;
            Dictionary<Tuple<int, int>, List<EdgeWrapperBase>> lookup = new();

            int processedEdges = 0;
            int totalEdges = edges.Count;

            progressCallback?.Invoke("Creating spatial index...");

            foreach (var edge in edges)
            {
                processedEdges++;

                if (processedEdges % 100 == 0)
                    progressCallback?.Invoke($"Indexing edges: {processedEdges}/{totalEdges}");

                // Edges that are not Curves are never indexed, so they can never be returned as
                // candidates.
                if (transaction.GetObject(edge.ObjectId, OpenMode.ForRead) is not Curve curve)
                    continue;

                Extents3d ext = curve.GeometricExtents;

                // Floor and Ceiling can add one extra cell: X extents 12 to 27 with cell size 10
                // give cells 1 to 3, and 20 to 30 gives cells 2 to 3.
                int minCellX = (int)Math.Floor(ext.MinPoint.X / cellSize);
                int minCellY = (int)Math.Floor(ext.MinPoint.Y / cellSize);
                int maxCellX = (int)Math.Ceiling(ext.MaxPoint.X / cellSize);
                int maxCellY = (int)Math.Ceiling(ext.MaxPoint.Y / cellSize);

                for (int x = minCellX; x <= maxCellX; x++)
                {
                    for (int y = minCellY; y <= maxCellY; y++)
                    {
                        var cellKey = Tuple.Create(x, y);

                        if (!lookup.TryGetValue(cellKey, out var cellList))
                        {
                            cellList = new List<EdgeWrapperBase>();
                            lookup[cellKey] = cellList;
                        }

                        // An edge spanning several cells is added to each of their lists.
                        cellList.Add(edge);
                    }
                }
            }

            return lookup;
        }

        /// <summary>
        /// Gets candidate edges for hang testing
        /// </summary>
        public IEnumerable<EdgeWrapperBase> GetCandidateEdges(
            Dictionary<Tuple<int, int>, List<EdgeWrapperBase>> spatialLookup,
            EdgeWrapperBase currentEdge,
            double maxExtension,
            Transaction transaction)
        {
            // As an iterator, this runs only when enumerated, so the transaction must stay open
            // while results are consumed; a current edge that is not a Curve yields nothing.
            if (transaction.GetObject(currentEdge.ObjectId, OpenMode.ForRead) is not Curve curve)
                yield break;

            var currentExt = curve.GeometricExtents;
            double cellSize = maxExtension * 2;

            // The search box is the extents grown by maxExtension on every side: with maxExtension
            // 5, X extents 12 to 27 search from 7 to 32, which is cells 0 to 4.
            int minCellX = (int)Math.Floor((currentExt.MinPoint.X - maxExtension) / cellSize);
            int minCellY = (int)Math.Floor((currentExt.MinPoint.Y - maxExtension) / cellSize);
            int maxCellX = (int)Math.Ceiling((currentExt.MaxPoint.X + maxExtension) / cellSize);
            int maxCellY = (int)Math.Ceiling((currentExt.MaxPoint.Y + maxExtension) / cellSize);

            HashSet<ObjectId> processedIds = new();

            for (int x = minCellX; x <= maxCellX; x++)
            {
                for (int y = minCellY; y <= maxCellY; y++)
                {
                    var cellKey = Tuple.Create(x, y);

                    if (spatialLookup.TryGetValue(cellKey, out var candidates))
                    {
                        foreach (var candidate in candidates)
                        {
                            // An edge found in several cells is returned once; the current edge is
                            // marked as seen but never returned.
                            if (!processedIds.Contains(candidate.ObjectId))
                            {
                                processedIds.Add(candidate.ObjectId);

                                if (!candidate.ObjectId.Equals(currentEdge.ObjectId))
                                    yield return candidate;
                            }
                        }
                    }
                }
            }
        }
    }
}
