using Autodesk.AutoCAD.DatabaseServices;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace LORDETEC.Civil3D.Common.Handlers
{
    /// <summary>
    /// The class computes ExtensionAverageLimit as the weighted average distance from lot lines to
    /// the nearest road center line, after dropping outliers. It falls back to 100 when nothing
    /// usable is found.
    /// </summary>
    public class ComputeExtensionAverageHandler : BaseExtensionHandler, IComputeExtensionAverageHandler
    {
        private double _extensionAverageLimit;
        public double ExtensionAverageLimit => _extensionAverageLimit;
        public double ExtensionThresholdWeight { get => _extensionThresholdWeight; set => _extensionThresholdWeight = value; }
        /// <summary>
        /// 2.5 is the default multiplier applied to the filtered average distance.
        /// </summary>
        private double _extensionThresholdWeight = 2.5;
        public ComputeExtensionAverageHandler(BlockLotElements blockLotElements, SurfaceElements projectionElements = null) : base(blockLotElements, projectionElements)
        {
        }


        public override void Execute()
        {
            // Execute extension average computation
            ComputeExtensionAverageAction(_extensionThresholdWeight);
        }

        /// <summary>
        /// CanRun requires at least one lot line to be present. Road center lines are not required,
        /// since their absence leads to the default limit.
        /// </summary>
        public override bool CanRun()
        {
            // Need lot lines to compute meaningful averages
            return _blockLotElements.LotLines?.Item1?.Any() == true;
        }

        /// <summary>
        /// Computes the average extension distance to closest road center line
        /// Handles large datasets with batched processing to prevent crashes and performance issues
        /// </summary>
        /// <param name="weight">Weight multiplier for the average extension limit</param>
        private void ComputeExtensionAverageAction(double weight)
        {
            // Log operation start
            _logger.LogOperation("ComputeExtensionAverage", "Starting extension average computation from road center line");

            // Will track some useful information for logs
            int processedEdges = 0;
            int validDistances = 0;
            int errors = 0;
            StringBuilder sb = new StringBuilder();

            // Get record sets
            var lotLinesEdgeWrappers = _blockLotElements.LotLines?.Item1;
            var roadCenterLineWrappers = _blockLotElements.RoadCL?.Item1;

            // A null lot-line list returns without setting the limit, so it stays 0 or its earlier
            // value rather than 100.
            if (lotLinesEdgeWrappers == null)
            {
                OnProcessingEnded();
                return;
            }

            // If no road center lines, use default limit
            if (roadCenterLineWrappers == null || !roadCenterLineWrappers.Any())
            {
                _logger.LogOperation("ComputeAverage_NoRoadCenterLines", "No road center lines found, using default limit", 
                    new Dictionary<string, object> { { "DefaultLimit", 100 } });
                
                // 100 is the fallback used whenever no road center lines exist or no usable
                // distance survives.
                _extensionAverageLimit = 100;
                GradingFeatureLinesLogger.Debug("\nNo road center lines found for average calculation. Using default limit of 100\n");
                OnProcessingEnded();
                return;
            }

            // Track total lot lines for accurate progress reporting
            int totalLotLines = lotLinesEdgeWrappers.Count;

            // The run is abandoned when CanRun has not passed. The limit is left untouched.
            if (!_canRun)
            {
                OnProcessingEnded();
                return;
            }

            // Log details about the operation
            sb.AppendLine($"\nStarting average computation from road center line for {totalLotLines} lot lines");
            GradingFeatureLinesLogger.Debug(sb.ToString());
            sb.Clear();

            // Calculate batch size for processing - use larger batches for better performance
            const int BATCH_SIZE = 100;
            
            // Report the correct total count for progress tracking
            OnProcessingStarted(_averageProcessMessage, totalLotLines, true);
            
            // Track total progress
            _lastProgressUpdate = DateTime.Now;

            List<double> roadCLDistances = new List<double>();

            try
            {
                using (var tc = TransactionContext.StartTransaction(DocumentManager.ActiveDocument, "ComputeExtensionAverageAction"))
                {
                    // Process in batches to avoid memory issues and improve performance
                    int totalBatches = (totalLotLines + BATCH_SIZE - 1) / BATCH_SIZE;
                    
                    // Cancellation between batches skips to outlier filtering, which then runs on
                    // the partial data.
                    for (int batchIndex = 0; batchIndex < totalBatches && !_cancel; batchIndex++)
                    {
                        int startIndex = batchIndex * BATCH_SIZE;
                        int endIndex = Math.Min(startIndex + BATCH_SIZE, totalLotLines);
                        
                        // Update progress for this batch
                        UpdateProgressWithThrottling($"Computing averages batch {batchIndex + 1}/{totalBatches} (lines {startIndex + 1}-{endIndex})");
                        
                        for (int i = startIndex; i < endIndex; i++)
                        {
                            processedEdges++;
                            EdgeWrapperBase edgeWrapper = null;
                            
                            try
                            {
                                edgeWrapper = (EdgeWrapperBase)lotLinesEdgeWrappers[i];
                                // On cancel the transaction is still completed. Distances gathered
                                // so far are discarded and the limit keeps its previous value.
                                if (_cancel)
                                {
                                    OnProcessingEnded();
                                    // The finally block also calls OnProcessingEnded, so an early
                                    // return inside the try signals the end twice.
                                    tc.Complete();
                                    return;
                                }

                                // Update progress more frequently during processing for better responsiveness
                                if (i % 15 == 0 || i == endIndex - 1)
                                {
                                    UpdateProgressWithThrottling($"Computing average for edge {i + 1}/{totalLotLines} ({Math.Round((double)(i + 1) / totalLotLines * 100)}%)");
                                }

                                _logger.LogOperation($"ComputeAverage_{i}", "Processing edge for road center line average computation",
                                    new Dictionary<string, object> { { "EdgeId", edgeWrapper.ObjectId.Handle.Value } });

                                try
                                {
                                    // Use existing extension info if available to save processing time
                                    var extensionInfo = edgeWrapper.CLExtensionInfo;
                                    
                                    // Otherwise calculate the extension to the closest road center line
                                    if (extensionInfo == null)
                                    {
                                        extensionInfo = edgeWrapper.ExtendToShortest(roadCenterLineWrappers);
                                    }
                                    
                                    // The wrapper list is read as [start-side, end-side]
                                    // extensions. Lists shorter than two are skipped without
                                    // counting as an error.
                                    if (extensionInfo != null && extensionInfo.Count >= 2)
                                    {
                                        // Add both start and end extensions as valid distances
                                        List<double> currentDistances = new List<double>();
                                        
                                        // More explicit filtering to avoid MaxValue and invalid infinity values
                                        // Also check against MinValue for very small values that could skew results
                                        double MINIMUM_DISTANCE_THRESHOLD = DocumentManager.GlobalEqualPointTolerance;
                                        
                                        // Local function to validate and add distance
                                        void AddIfValid(double distance)
                                        {
                                            // Distances at or below the point tolerance are
                                            // treated as touching and excluded, together with the
                                            // extreme double values.
                                            if (distance > MINIMUM_DISTANCE_THRESHOLD && 
                                                distance < double.MaxValue && 
                                                distance > double.MinValue)
                                            {
                                                currentDistances.Add(distance);
                                            }
                                        }
                                        
                                        // Check extension at start (index 0)
                                        if (extensionInfo[0] != null && extensionInfo[0].IsValid)
                                        {
                                            AddIfValid(extensionInfo[0].ClosestDistance);
                                        }
                                        
                                        // Check extension at end (index 1)  
                                        if (extensionInfo[1] != null && extensionInfo[1].IsValid)
                                        {
                                            AddIfValid(extensionInfo[1].ClosestDistance);
                                        }
                                        
                                        validDistances += currentDistances.Count;
                                        
                                        if (currentDistances.Any())
                                        {
                                            roadCLDistances.AddRange(currentDistances);
                                            
                                            // Log successful distance computation
                                            if (processedEdges % 50 == 0) // Log every 50th success to avoid log spam
                                            {
                                                _logger.LogOperation($"ComputeAverage_{i}_Distances", "Road center line distance computation",
                                                    new Dictionary<string, object> {
                                                        { "ValidDistances", currentDistances.Count },
                                                        { "MinDistance", currentDistances.Min() },
                                                        { "MaxDistance", currentDistances.Max() }
                                                    });
                                            }
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    errors++;
                                    string errorMessage = $"Failed to compute road center line distances for edge. EdgeId: {edgeWrapper.ObjectId.Handle.Value}";
                                    _logger.LogError($"ComputeAverage_{i}_Distances", errorMessage, ex);
                                    sb.AppendLine($"Error computing road center line distances for edge {edgeWrapper.ObjectId.Handle.Value}: {ex.Message}");
                                    
                                    // Buffered error text is flushed to the debug log every 25
                                    // errors. The remainder is flushed with the final summary.
                                    if (errors % 25 == 0)
                                    {
                                        GradingFeatureLinesLogger.Debug(sb.ToString());
                                        sb.Clear();
                                    }
                                    // The catch above already counted this error, and the continue
                                    // stops the outer catch from counting it a second time.
                                    continue;
                                }
                            }
                            catch (Exception ex)
                            {
                                errors++;
                                // The null-conditional guard is needed because the cast itself can
                                // throw before the wrapper is assigned.
                                string errorMessage = $"Failed to process edge for average computation. EdgeId: {edgeWrapper?.ObjectId.Handle.Value}";
                                _logger.LogError($"ComputeAverage_{i}_Process", errorMessage, ex);
                                sb.AppendLine("Error processing edge for average: " + ex.Message);
                                
                                if (errors % 25 == 0)
                                {
                                    GradingFeatureLinesLogger.Debug(sb.ToString());
                                    sb.Clear();
                                }
                            }
                        }
                        
                        // Update progress after completing each batch
                        UpdateProgressWithThrottling($"Completed averages batch {batchIndex + 1}/{totalBatches}");
                    }

                    // Apply outlier removal to road CL distances
                    var filteredDistances = FilterOutliers(roadCLDistances);
                    int outliersRemoved = roadCLDistances.Count - filteredDistances.Count;
                    
                    if (filteredDistances.Count > 0)
                    {
                        try
                        {
                            // Calculate average from filtered distances
                            double minDist = filteredDistances.Min();
                            double averageDist = filteredDistances.Average();
                            
                            // Ensure average is at least as large as the minimum distance
                            if (averageDist < minDist)
                            {
                                averageDist = minDist;
                            }
                            
                            // Ensure average is never exactly zero by setting minimum threshold
                            const double MINIMUM_AVERAGE_THRESHOLD = 0.1;
                            if (averageDist < MINIMUM_AVERAGE_THRESHOLD)
                            {
                                averageDist = MINIMUM_AVERAGE_THRESHOLD; // Default to reasonable value
                                _logger.LogOperation("ComputeAverage_AdjustedAverage", "Adjusted very small average to minimum threshold",
                                    new Dictionary<string, object> { { "AdjustedAverage", averageDist } });
                            }
                            
                            // Example: an average of 12 with the default weight of 2.5 gives a
                            // limit of 30.
                            double extensionLimit = (averageDist * weight);
                            
                            // the new _extensionAverageLimit should be the smallest value that is not 0
                            if (extensionLimit >= MINIMUM_AVERAGE_THRESHOLD)
                            {
                                // The limit only ever shrinks once set. A later run on the same
                                // instance keeps the smaller of the old and new value, and any 100
                                // fallback from an earlier run also caps it.
                                if (_extensionAverageLimit == 0 || extensionLimit < _extensionAverageLimit)
                                {
                                    _extensionAverageLimit = extensionLimit;
                                }
                            }
                            
                            

                            _logger.LogOperation("ComputeAverage_Result", "Road center line average computation complete",
                                new Dictionary<string, object> {
                                    { "TotalDistances", roadCLDistances.Count },
                                    { "FilteredDistances", filteredDistances.Count },
                                    { "OutliersRemoved", outliersRemoved },
                                    { "MinDistance", minDist },
                                    { "Average", averageDist },
                                    { "ExtensionLimit", _extensionAverageLimit }
                                });
                            
                            sb.AppendLine($"\nRoad center line average computation complete:");
                            sb.AppendLine($"Found {validDistances} valid distances across {processedEdges} edges");
                            if (outliersRemoved > 0)
                            {
                                sb.AppendLine($"Filtered out {outliersRemoved} outlier(s) (values far from main cluster)");
                            }
                            sb.AppendLine($"Using {filteredDistances.Count} distances for average calculation");
                            sb.AppendLine($"Min distance: {minDist:F2}");
                            sb.AppendLine($"Average distance: {averageDist:F2}");
                            sb.AppendLine($"Extension limit set to: {_extensionAverageLimit:F2}\n");
                            GradingFeatureLinesLogger.Debug(sb.ToString());
                        }
                        catch (Exception ex)
                        {
                            string errorMessage = "Failed to calculate final average from road center line";
                            _logger.LogError("ComputeAverage_Calculation", errorMessage, ex);
                            // This also overrides any smaller limit kept from earlier runs.
                            _extensionAverageLimit = 100; // Default fallback
                            GradingFeatureLinesLogger.Debug($"\nFailed to calculate extension average from road center line: {ex.Message}\nUsing default limit of 100\n");
                        }
                    }
                    else
                    {
                        // Never found any valid distances, use a reasonable default
                        _logger.LogOperation("ComputeAverage_Default", "No valid road center line distances found, using default limit",
                            new Dictionary<string, object> { { "DefaultLimit", 100 } });
                        _extensionAverageLimit = 100;
                        GradingFeatureLinesLogger.Debug("\nNo valid road center line distances found for average calculation. Using default limit of 100\n");
                    }
                    tc.Complete();
                }
                return;
            }
            catch (Exception ex)
            {
                // This is a critical failure in the entire averaging process
                string errorMessage = "Critical failure in road center line extension average computation";
                _logger.LogError("ComputeAverage_Critical", errorMessage, ex);
                GradingFeatureLinesLogger.Debug($"\nCritical error in road center line extension average computation: {ex.Message}\n");
                // On a critical failure the limit is forced to 100, even if a smaller value was
                // set earlier.
                _extensionAverageLimit = 100; // Default fallback
                return;
            }
            finally
            {
                OnProcessingEnded();
            }
        }



        /// <summary>
        /// Filters outliers from a list of distances using a cluster-based threshold approach.
        /// Identifies the main cluster of distances and removes values that are significantly
        /// larger or smaller than the cluster, handling cases where outliers might appear first or last.
        /// </summary>
        /// <param name="distances">The list of distances to filter</param>
        /// <returns>A filtered list with outliers removed</returns>
        private List<double> FilterOutliers(List<double> distances)
        {
            // Null gives an empty list; a single value is returned as the same list instance
            // rather than a sorted copy.
            if (distances == null || distances.Count <= 1)
                return distances ?? new List<double>();

            // Sort distances to group similar values
            var sortedDistances = distances.OrderBy(d => d).ToList();
            
            // With three or fewer values no filtering is attempted and the sorted list comes back
            // unchanged.
            if (sortedDistances.Count <= 3)
            {
                // Need at least 4 distances to identify outliers using cluster analysis
                return sortedDistances;
            }

            // Find the main cluster by identifying the largest gap in the sorted sequence
            // We'll use a stricter approach that better handles first/last element outliers
            
            var cluster = new List<double>();
            int maxClusterSize = 0;
            double largestClusterMax = 0;
            
            // Try different starting clusters, including starting from the first element
            // This handles cases where the first element might be a small outlier
            for (int startIdx = 0; startIdx < sortedDistances.Count; startIdx++)
            {
                var currentCluster = new List<double> { sortedDistances[startIdx] };
                double clusterMin = sortedDistances[startIdx];
                double clusterMax = sortedDistances[startIdx];
                
                // Expand cluster by adding consecutive close values
                for (int i = startIdx + 1; i < sortedDistances.Count; i++)
                {
                    double currentValue = sortedDistances[i];
                    double gapFromMax = currentValue - clusterMax;
                    
                    // Use a stricter threshold - gap should be relatively small compared to cluster range
                    double relativeGap = clusterMax > 0 ? gapFromMax / clusterMax : gapFromMax;
                    double clusterRange = clusterMax - clusterMin;
                    
                    // Joins the cluster if the gap past the current top is at most half of that
                    // top, e.g. top 10 takes values up to 15. It also joins if the gap is at most
                    // 1.5 times the current spread, e.g. a cluster 8..10 accepts values up to 13.
                    // A single-value cluster has zero spread, so only the 50% rule applies to it.
                    bool isNearCluster = relativeGap <= 0.5 || // Within 50% of cluster max
                                        (clusterRange > 0 && gapFromMax <= clusterRange * 1.5); // Within 150% of cluster range
                    
                    if (isNearCluster)
                    {
                        currentCluster.Add(currentValue);
                        clusterMax = currentValue;
                    }
                    else
                    {
                        // If the gap is too large, check if we should stop expanding
                        // For better outlier detection, we want to stop if we hit a significant gap
                        // that would indicate the next value is likely an outlier
                        double potentialOutlierGap = currentValue - clusterMax;
                        // A value that fails both tests ends the cluster only when its gap exceeds
                        // the larger of twice the spread and the top itself. Otherwise it is
                        // skipped and later, larger values are still tested against the same top.
                        if (potentialOutlierGap > Math.Max(clusterRange * 2, clusterMax))
                        {
                            // This looks like it might be the start of outliers, stop expanding
                            break;
                        }
                        // Otherwise, continue - might still be within the cluster
                    }
                }
                
                // Update best cluster if this one is larger
                if (currentCluster.Count > maxClusterSize)
                {
                    maxClusterSize = currentCluster.Count;
                    cluster = currentCluster;
                    largestClusterMax = clusterMax;
                }
            }

            // If we found a meaningful cluster (at least 2 points), filter based on it
            if (cluster.Count >= 2)
            {
                // Only apply filtering if the cluster is substantial relative to total data
                // or if we have enough data to be confident about outlier detection
                if (cluster.Count >= sortedDistances.Count * 0.3 || sortedDistances.Count <= 10)
                {
                    double clusterRange = largestClusterMax - cluster.Min();
                    
                    // Set outlier threshold - values significantly beyond the cluster are outliers
                    double outlierThreshold = Math.Max(
                        largestClusterMax * 1.5, // Allow reasonable extension beyond cluster
                        largestClusterMax + Math.Max(clusterRange * 2, largestClusterMax * 0.3)
                    );
                    
                    // Only the high side is trimmed: values below the cluster stay in the list.
                    var filteredDistances = sortedDistances.Where(d => d <= outlierThreshold).ToList();
                    
                    _logger.LogOperation("FilterOutliers", "Outlier filtering applied",
                        new Dictionary<string, object> {
                            { "OriginalCount", distances.Count },
                            { "FilteredCount", filteredDistances.Count },
                            { "OutliersRemoved", distances.Count - filteredDistances.Count },
                            { "MainClusterSize", cluster.Count },
                            { "MainClusterMin", cluster.Min() },
                            { "MainClusterMax", largestClusterMax },
                            { "ClusterRange", clusterRange },
                            { "OutlierThreshold", outlierThreshold }
                        });
                    
                    return filteredDistances;
                }
            }
            
            // Fallback: return sorted distances if no meaningful cluster found
            // or if the identified cluster doesn't justify aggressive filtering
            return sortedDistances;
        }





    }
}
