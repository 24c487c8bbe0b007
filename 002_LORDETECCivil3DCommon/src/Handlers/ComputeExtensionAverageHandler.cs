/*
 * Works out a distance limit for extending lot lines. For each lot line edge it measures the
 * shortest extensions to the road center lines, averages the valid ones and multiplies the average
 * by a weight. Execute passes the current weight into the computation. The computation reads edges
 * and center lines from the inherited block-lot elements and walks the edges in batches inside one
 * transaction, with progress and cancel checks. It trims high outliers with FilterOutliers and
 * stores the scaled average in the limit field. Once set, the limit only shrinks, and it falls
 * back to 100 when there are no center lines, no usable distances or a failure in the final step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Wrappers;
using LORDETEC.Civil3D.Common;
using Newtonsoft.Json;
using System.Text;
using System.Diagnostics;

using AcApp = Autodesk.AutoCAD.ApplicationServices.Application;
using PointCollection = Autodesk.AutoCAD.Geometry.Point2dCollection;

using Exceptions = Autodesk.AutoCAD.Runtime.Exception;
using Autodesk.AutoCAD.LayerManager;
using Autodesk.AutoCAD.Geometry;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using Entities = Autodesk.AutoCAD.DatabaseServices.Entity;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using System.Security.Cryptography;
using Dtos;
using System.Runtime.ExceptionServices;


namespace LORDETEC.Civil3D.Common.Handlers
{
    /// <summary>
    /// Computes extension averages from road center lines using only valid measurements
    /// </summary>
    public class ComputeExtensionAverageHandler : BaseExtensionHandler, IComputeExtensionAverageHandler
    {
        /// <summary>
        /// Starts at 0, which the update rule treats as unset; after that a new result replaces it
        /// only when smaller, while the fallback paths overwrite it with 100 regardless.
        /// </summary>
        private double _extensionAverageLimit;
        public double ExtensionAverageLimit { get => _extensionAverageLimit; }

        /// <summary>
        /// Multiplier applied to the filtered average; with the default 2.5 an average of 4 yields
        /// a limit candidate of 10.
        /// </summary>
        private double _extensionThresholdWeight = 2.5;
        public double ExtensionThresholdWeight
        {
            get => _extensionThresholdWeight;
            set => _extensionThresholdWeight = value;
        }

        public ComputeExtensionAverageHandler(
            BlockLotElements blockLotElements,
            SurfaceElements? projectionElements = null)
            : base(blockLotElements, projectionElements) { }

        /// <summary>
        /// The weight is read at call time, so ExtensionThresholdWeight must be set before Execute
        /// for a new value to take effect.
        /// </summary>
        public override void Execute()
        {
            ComputeExtensionAverageAction(_extensionThresholdWeight);
        }

        public override bool CanRun()
        {
            // True only when the lot line list exists and has at least one entry; road center
            // lines are not checked here, and their absence is handled inside the computation by
            // the default limit.
            return _blockLotElements.LotLines?.Item1?.Any() ?? false;
        }

        /// <summary>
        /// Collects per-edge distances, filters them, averages, clamps and scales the result into
        /// _extensionAverageLimit, and brackets the work with the processing-started and
        /// processing-ended callbacks.
        /// </summary>
        private void ComputeExtensionAverageAction(double weight)
        {
            _logger.LogOperation("ComputeExtensionAverage", "Starting extension average computation from road center line");

            int totalEdges = 0;
            int validDistances = 0;
            int errorCount = 0;
            var errors = new System.Text.StringBuilder();

            var edges = _blockLotElements.LotLines?.Item1;
            var roadCenterLines = _blockLotElements.RoadCL?.Item1;

            // A null edge list ends processing without touching the limit, unlike the
            // missing-center-line case below.
            if (edges == null)
            {
                OnProcessingEnded();
                return;
            }

            // This check comes before the _canRun check, so missing center lines set the limit to
            // 100 even when the base class has disabled the run.
            if (roadCenterLines == null || !roadCenterLines.Any())
            {
                _logger.LogOperation("ComputeAverage_NoRoadCenterLines", "No road center lines found, using default limit", 
                    new Dictionary<string, object> { ["DefaultLimit"] = 100 });
                _extensionAverageLimit = 100; // Default if no road center lines
                GradingFeatureLinesLogger.Debug("\nNo road center lines found for average calculation. Using default limit of 100\n");
                OnProcessingEnded();
                return;
            }

            int edgeCount = edges.Count;
            if (!_canRun)
            {
                OnProcessingEnded();
                return;
            }

            errors.AppendLine($"\nStarting average computation from road center line for {edgeCount} lot lines");
            GradingFeatureLinesLogger.Debug(errors.ToString());
            errors.Clear();

            // The throttle timestamp is reset here so the first throttled progress update is
            // measured from the start of this run.
            OnProcessingStarted(_averageProcessMessage, edgeCount, true);
            _lastProgressUpdate = DateTime.Now;
            var distances = new List<double>();

            try
            {
                using (var ts = TransactionContext.StartTransaction(DocumentManager.ActiveDocument, "ComputeExtensionAverageAction"))
                {
                    // Batch processing for edges
                    int batchSize = 100;
                    // Ceiling division, for example 250 edges give (250 + 99) / 100 = 3 batches
                    // covering indices 0-99, 100-199 and 200-249.
                    int edgeBatches = (edgeCount + batchSize - 1) / batchSize;

                    // Cancelling between batches only leaves this loop, so filtering and averaging
                    // still run on the distances gathered so far.
                    for (int batchIndex = 0; batchIndex < edgeBatches && !_cancel; batchIndex++)
                    {
                        int startIdx = batchIndex * batchSize;
                        int endIdx = Math.Min(startIdx + batchSize, edgeCount);

                        UpdateProgressWithThrottling($"Computing averages batch {batchIndex + 1}/{edgeBatches} (lines {startIdx + 1}-{endIdx})");

                        for (int i = startIdx; i < endIdx; i++)
                        {
                            totalEdges++;
                            EdgeWrapperBase actualEdge = null;

                            try
                            {
                                actualEdge = (EdgeWrapperBase)edges[i];

                                // Cancelling inside a batch commits the transaction and returns
                                // before any limit is computed, so the previous limit stays.
                                if (_cancel)
                                {
                                    OnProcessingEnded();
                                    ts.Complete();
                                    return;
                                }

                                // Reports progress on every fifteenth index and on the last edge
                                // of each batch; UpdateProgressWithThrottling may still suppress
                                // some of these.
                                if (i % 15 == 0 || i == endIdx - 1)
                                {
                                    UpdateProgressWithThrottling($"Computing average for edge {i + 1}/{edgeCount} ({Math.Round((double)(i + 1) / edgeCount * 100)}%)");
                                }

                                _logger.LogOperation($"ComputeAverage_{i}", "Processing edge for road center line average computation", 
                                    new Dictionary<string, object> { ["EdgeId"] = actualEdge.ObjectId.Handle.Value });

                                try
                                {
                                    // Get extension info to road center lines
                                    var extensionInfo = actualEdge.CLExtensionInfo ?? actualEdge.ExtendToShortest(roadCenterLines);

                                    // Uses the cached CLExtensionInfo when present and otherwise
                                    // computes it from the center lines; only entries 0 and 1 are
                                    // read, so a list with fewer than two entries adds nothing for
                                    // this edge.
                                    if (extensionInfo != null && extensionInfo.Count >= 2)
                                    {
                                        var currentDistances = new List<double>();
                                        // Distances at or below the global equal-point tolerance
                                        // are treated as touching and are not averaged.
                                        double MINIMUM_DISTANCE_THRESHOLD = DocumentManager.GlobalEqualPointTolerance;

                                        // Also rejects the double.MaxValue and double.MinValue
                                        // extremes; NaN fails every comparison and is rejected as
                                        // well.
                                        void AddIfValid(double distance)
                                        {
                                            if (distance > MINIMUM_DISTANCE_THRESHOLD && 
                                                distance < double.MaxValue && 
                                                distance > double.MinValue)
                                            {
                                                currentDistances.Add(distance);
                                            }
                                        }

                                        // Process each extension only if valid
                                        if (extensionInfo[0] != null && extensionInfo[0].IsValid)
                                        {
                                            AddIfValid(extensionInfo[0].ClosestDistance);
                                        }

                                        if (extensionInfo[1] != null && extensionInfo[1].IsValid)
                                        {
                                            AddIfValid(extensionInfo[1].ClosestDistance);
                                        }

                                        // Counts only distances that passed both IsValid and
                                        // AddIfValid, so it can be less than twice the edge count.
                                        validDistances += currentDistances.Count;

                                        // Add valid distances to main collection
                                        if (currentDistances.Any())
                                        {
                                            distances.AddRange(currentDistances);

                                            // Keyed on totalEdges, so detail is logged for one
                                            // edge in fifty, and only when that edge produced
                                            // distances.
                                            if (totalEdges % 50 == 0)
                                            {
                                                _logger.LogOperation($"ComputeAverage_{i}_Distances", "Road center line distance computation", 
                                                    new Dictionary<string, object>
                                                    {
                                                        ["ValidDistances"] = currentDistances.Count,
                                                        ["MinDistance"] = currentDistances.Min(),
                                                        ["MaxDistance"] = currentDistances.Max()
                                                    });
                                            }
                                        }
                                    }
                                }
                                catch (Exception e)
                                {
                                    // A failure for one edge is counted and skipped so the
                                    // remaining edges still contribute; buffered messages go to
                                    // the debug log after every 25th error.
                                    errorCount++;
                                    var msg = $"Failed to compute road center line distances for edge. EdgeId: {actualEdge.ObjectId.Handle.Value}";
                                    _logger.LogError($"ComputeAverage_{i}_Distances", msg, e);

                                    errors.AppendLine($"Error computing road center line distances for edge {actualEdge.ObjectId.Handle.Value}: {e.Message}");

                                    if (errorCount % 25 == 0)
                                    {
                                        GradingFeatureLinesLogger.Debug(errors.ToString());
                                        errors.Clear();
                                    }

                                    continue;
                                }
                            }
                            catch (Exception e)
                            {
                                // Also catches failures of the cast above, in which case
                                // actualEdge is still null, hence the null-conditional in the
                                // message.
                                errorCount++;
                                var msg = $"Failed to process edge for average computation. EdgeId: {actualEdge?.ObjectId.Handle.Value}";
                                _logger.LogError($"ComputeAverage_{i}_Process", msg, e);

                                errors.AppendLine($"Error processing edge for average: {e.Message}");

                                if (errorCount % 25 == 0)
                                {
                                    GradingFeatureLinesLogger.Debug(errors.ToString());
                                    errors.Clear();
                                }
                            }
                        }

                        UpdateProgressWithThrottling($"Completed averages batch {batchIndex + 1}/{edgeBatches}");
                    }

                    // Apply outlier filtering and calculate average
                    var filteredDistances = FilterOutliers(distances);
                    // Counts only values removed from the upper tail, since FilterOutliers never
                    // drops values below its main cluster.
                    var outliersRemoved = distances.Count - filteredDistances.Count;

                    if (filteredDistances.Count > 0)
                    {
                        try
                        {
                            // Both values come from the filtered list, so a removed outlier
                            // affects neither the minimum nor the average.
                            var minDistance = filteredDistances.Min();
                            var baseAverage = filteredDistances.Average();

                            // Sanity check - minimum average
                            // supportive fix for averages that are too small and does not
                            // compensate for edges where road CL is too close to the edges
                            if (baseAverage < minDistance)
                                baseAverage = minDistance;
                            // Floors the average at 0.1 so that very short distances cannot drive
                            // the limit towards zero.
                            if (baseAverage < 0.1)
                            {
                                baseAverage = 0.1;
                                _logger.LogOperation("ComputeAverage_AdjustedAverage", "Adjusted very small average to minimum threshold",
                                    new Dictionary<string, object> { ["AdjustedAverage"] = baseAverage });
                            }

                            var weightedAverageDist = baseAverage * weight;

                            // With a positive weight the 0.1 floor usually passes this check; a
                            // zero, negative or very small weight can make it fail, leaving the
                            // limit unchanged.
                            if (weightedAverageDist>=0.1)
                            {
                                // A limit of 0 means unset; otherwise only a smaller value is
                                // accepted, so an earlier result of 10 stays when a later run
                                // computes 15.
                                if (_extensionAverageLimit == 0 || weightedAverageDist < _extensionAverageLimit)
                                {
                                    _extensionAverageLimit = weightedAverageDist;
                                }
                            }

                            _logger.LogOperation("ComputeAverage_Result", "Road center line average computation complete",
                                new Dictionary<string, object>
                                {
                                    ["TotalDistances"] = distances.Count,
                                    ["FilteredDistances"] = filteredDistances.Count,
                                    ["OutliersRemoved"] = outliersRemoved,
                                    ["MinDistance"] = minDistance,
                                    ["Average"] = baseAverage,
                                    ["ExtensionLimit"] = _extensionAverageLimit
                                });

                            errors.AppendLine($"\nRoad center line average computation complete:");
                            errors.AppendLine($"Found {validDistances} valid distances across {totalEdges} edges");
                            if (outliersRemoved > 0)
                            {
                                errors.AppendLine($"Filtered out {outliersRemoved} outlier(s) (values far from main cluster)");
                            }
                            errors.AppendLine($"Using {filteredDistances.Count} distances for average calculation");
                            errors.AppendLine($"Min distance: {minDistance:F2}");
                            errors.AppendLine($"Average distance: {baseAverage:F2}");
                            errors.AppendLine($"Extension limit set to: {_extensionAverageLimit:F2}\n");

                            GradingFeatureLinesLogger.Debug(errors.ToString());
                        }
                        catch (Exception e)
                        {
                            var msg = "Failed to calculate final average from road center line";
                            _logger.LogError("ComputeAverage_Calculation", msg, e);

                            // A failure while averaging overrides any limit from an earlier run
                            // with the 100 fallback.
                            _extensionAverageLimit = 100; // Default fallback
                            GradingFeatureLinesLogger.Debug($"\nFailed to calculate extension average from road center line: {e.Message}\nUsing default limit of 100\n");
                        }
                    }
                    else
                    {
                        _logger.LogOperation("ComputeAverage_Default", "No valid road center line distances found, using default limit",
                            new Dictionary<string, object> { ["DefaultLimit"] = 100 });

                        _extensionAverageLimit = 100; // Default fallback
                        GradingFeatureLinesLogger.Debug($"\nNo valid road center line distances found for average calculation. Using default limit of 100\n");
                    }

                    // Committed only after the limit is set; an exception before this point
                    // disposes the transaction uncommitted.
                    ts.Complete();
                }
            }
            catch (Exception ex)
            {
                var msg = "Critical failure in road center line extension average computation";
                _logger.LogError("ComputeAverage_Critical", msg, ex);

                GradingFeatureLinesLogger.Debug($"\nCritical error in road center line extension average computation: {ex.Message}\n");
                // Any failure that escapes the per-edge handlers, including failing to start the
                // transaction, leaves the limit at 100.
                _extensionAverageLimit = 100; // Default fallback
            }
            finally
            {
                // Ends processing on success, failure and the inner cancel return alike.
                OnProcessingEnded();
            }
        }

        /// <summary>
        /// Sorts the distances, looks for the largest run of values with no big gaps between
        /// neighbours, and removes only values above a threshold derived from that run. For
        /// example, with [2, 2.2, 2.4, 10] the run is 2 to 2.4 (range 0.4), the threshold is
        /// max(3.6, 2.4 + max(0.8, 0.72)) = 3.6, and 10 is dropped.
        /// </summary>
        private List<double> FilterOutliers(List<double> distances)
        {
            // A null list becomes a new empty list, and a single value is returned as the same
            // unsorted list.
            if (distances == null || distances.Count <= 1)
                return distances ?? new List<double>();

            // Sort distances
            var sorted = distances.OrderBy(d => d).ToList();

            // If we have a small sample size, use all values
            if (sorted.Count <= 3)
                return sorted;

            // Find the main cluster by looking for natural gaps
            // Use a more lenient approach: find the largest consecutive group
            var mainCluster = new List<double>();
            // Holds the largest cluster found so far and its upper end, which is later used as the
            // base of the cut-off threshold.
            var maxClusterSize = 0;
            var bestClusterEnd = 0.0;

            // Every position is tried as a cluster start, so the search is quadratic in the number
            // of distances.
            for (int i = 0; i < sorted.Count; i++)
            {
                var currentCluster = new List<double> { sorted[i] };
                var clusterMin = sorted[i];
                var clusterMax = sorted[i];
                var lastValue = sorted[i];

                // Build cluster by adding consecutive values that aren't too far apart
                for (int j = i + 1; j < sorted.Count; j++)
                {
                    var current = sorted[j];
                    var gap = current - lastValue;
                    // The gap is measured relative to the last accepted value; for zero or
                    // negative values the raw gap is used instead.
                    var relativeGap = lastValue > 0 ? gap / lastValue : gap;
                    // The range is the last accepted value minus the start value; it is 0 until a
                    // second value joins, so the range test cannot accept the first addition.
                    var rangeGap = clusterMax - clusterMin;

                    // More lenient: allow larger gaps relative to cluster range
                    // Allow gaps up to 50% relative increase, or if gap is relatively small compared to cluster range
                    if (relativeGap <= 0.5 || (rangeGap > 0 && gap <= rangeGap * 1.5))
                    {
                        currentCluster.Add(current);
                        clusterMax = current;
                        lastValue = current;
                    }
                    else
                    {
                        // Large gap detected, but check if there are more values after
                        // This helps catch clusters that might have a few outliers in the middle
                        if (gap > Math.Max(rangeGap * 2, clusterMax))
                        {
                            // A value that fails both acceptance tests but is not this far away is
                            // simply skipped, and lastValue keeps pointing at the last accepted
                            // value.
                            break; // Definitely a new cluster
                        }
                    }
                }

                // Keep track of the largest cluster found
                if (currentCluster.Count > maxClusterSize)
                {
                    // The strict comparison keeps the earliest cluster when two have the same
                    // size.
                    maxClusterSize = currentCluster.Count;
                    mainCluster = currentCluster;
                    bestClusterEnd = clusterMax;
                }
            }

            // If we found a good cluster, ensure we include values that are close to the cluster
            // This prevents aggressive filtering when there's a natural cluster
            if (mainCluster.Count >= 2)
            {
                // Calculate cluster statistics
                var clusterMin = mainCluster.Min();
                // The range runs from the smallest cluster value to the cluster's last accepted
                // value.
                var clusterRange = bestClusterEnd - clusterMin;
                
                // Use a combination of:
                // 1. Moderate relative threshold (1.5x of cluster end)
                // 2. Distance threshold based on cluster range (2x of cluster range + some buffer)
                var maxReasonableDistance = Math.Max(
                    bestClusterEnd * 1.5,
                    bestClusterEnd + Math.Max(clusterRange * 2, bestClusterEnd * 0.3)
                );

                // Only filter if we have a reasonably large cluster (at least 30% of values or at least 2 values)
                if (mainCluster.Count >= sorted.Count * 0.3 || sorted.Count <= 10)
                {
                    // Only the upper tail is trimmed: values below the cluster are kept, and so
                    // are skipped values inside the cluster that lie under the threshold.
                    var filtered = sorted.Where(d => d <= maxReasonableDistance).ToList();

                    _logger.LogOperation("FilterOutliers", "Outlier filtering applied", new Dictionary<string, object>
                    {
                        ["OriginalCount"] = distances.Count,
                        ["FilteredCount"] = filtered.Count,
                        ["OutliersRemoved"] = distances.Count - filtered.Count,
                        ["MainClusterSize"] = mainCluster.Count,
                        ["MainClusterMin"] = mainCluster.Min(),
                        ["MainClusterMax"] = bestClusterEnd,
                        ["ClusterRange"] = clusterRange,
                        ["OutlierThreshold"] = maxReasonableDistance
                    });

                    // The filtered list comes back in ascending order, so callers can rely on
                    // sorted output whenever filtering was applied.
                    return filtered;
                }
            }

            // If no clear cluster found, return all sorted values
            return sorted;
        }
    }
}
