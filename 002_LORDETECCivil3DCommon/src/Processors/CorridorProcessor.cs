/*
 * Converts Civil 3D corridor feature lines into graph edges: each feature line with at least two
 * points becomes a PolyEdgeWrapper that spans its first to its last point and holds one
 * LineEdgeWrapper per consecutive point pair. The edges are appended to a caller-owned dictionary
 * keyed by either a JSON layer name or the feature line code name. ProcessCorridorJsonName works
 * synchronously, while ProcessCorridor splits the work into dispatcher chunks inside a nested
 * frame so the UI keeps responding yet the call still returns only when done. Both paths share
 * instance state that skips repeated corridors and feature lines until Cleanup clears it.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using LORDETEC.Civil3D.Common.MVVM.Models;
using LORDETEC.Civil3D.Common.Wrappers;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using Autodesk.AutoCAD.ApplicationServices;
using ApplicationServices = Autodesk.AutoCAD.ApplicationServices;
using Document = Autodesk.AutoCAD.ApplicationServices.Document;
using System.Collections.Concurrent;
using System.Windows.Threading;
using System.Text;
using ApplicationException = Autodesk.AutoCAD.Runtime.Exception;

namespace LORDETEC.Civil3D.Common.Processors
{
    public class CorridorProcessor
    {
        private readonly ApplicationServices.Document _doc;
        private readonly Dictionary<string, List<LayerModel>> _selectedLayers;
        private readonly Autodesk.Civil.DatabaseServices.Site _selectedSite;
        
        // Constants for batch processing
        private const int BATCH_SIZE = 50;
        /// <summary>
        /// Progress is logged at each multiple of this count. The message is buffered and only
        /// written at the next multiple or at the end of the run.
        /// </summary>
        private const int LOG_FREQUENCY = 100;
        /// <summary>
        /// The yield intervals set how many segments, copied points or collected feature lines are
        /// handled between calls to ProgressUiHelper.YieldToUi.
        /// </summary>
        private const int YIELD_SEGMENT_INTERVAL = 25;
        private const int YIELD_POINTS_COPY_INTERVAL = 1000;
        private const int YIELD_COLLECT_INTERVAL = 50;
        /// <summary>
        /// Number of feature lines handled in each idle-priority dispatcher callback by
        /// ProcessCorridorChunk.
        /// </summary>
        private const int CORRIDOR_FL_CHUNK_SIZE = 8;
        
        // Processing state
        private readonly HashSet<string> _processedCorridorHandles = new HashSet<string>();
        /// <summary>
        /// Keys have the form "handle-codeName-hash". They are filled only by
        /// ProcessCorridorJsonName and kept until Cleanup.
        /// </summary>
        private readonly HashSet<string> _processedFeatureLineIds = new HashSet<string>();
        /// <summary>
        /// Feature lines grouped by code name. Both processing paths share this dictionary, and
        /// ProcessCorridorChunk uses it to detect feature lines it has already handled.
        /// </summary>
        private readonly Dictionary<string, List<CorridorFeatureLine>> _featureLinesByCodeName = new Dictionary<string, List<CorridorFeatureLine>>();

        /// <summary>
        /// Stores the document, the layer selection and the site.
        /// </summary>
        public CorridorProcessor(
            ApplicationServices.Document doc, 
            Dictionary<string, List<LayerModel>> selectedLayers, 
            Autodesk.Civil.DatabaseServices.Site selectedSite)
        {
            _doc = doc;
            _selectedLayers = selectedLayers;
            _selectedSite = selectedSite;
        }

        /// <summary>
        /// Collects distinct code names from the main baseline feature lines of every corridor in
        /// the active civil document. Order is not guaranteed because the names are gathered in a
        /// HashSet.
        /// </summary>
        public static List<string> GetAllUniqueFeatureLineCodeNames()
        {
            var uniqueCodeNames = new HashSet<string>();
            var civilDocument = Autodesk.Civil.ApplicationServices.CivilApplication.ActiveDocument;
            // Uses the top transaction of the active document. This method must therefore run
            // while a transaction is open; otherwise transaction is null and GetObject fails.
            var transaction = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;
            
            var corridorIds = new List<ObjectId>();
            // First, collect all corridor ObjectIds
            foreach (ObjectId corridorId in civilDocument.CorridorCollection)
            {
                corridorIds.Add(corridorId);
            }
            // Process in batches
            for (int i = 0; i < corridorIds.Count; i += BATCH_SIZE)
            {
                // Walks the ids in slices of BATCH_SIZE. For example, 120 ids give slices of 50,
                // 50 and 20.
                int batchSize = Math.Min(BATCH_SIZE, corridorIds.Count - i);
                var batch = corridorIds.GetRange(i, batchSize);
                
                foreach (var corridorId in batch)
                {
                    // Ids that do not open as a Corridor yield null and are skipped.
                    var corridor = transaction.GetObject(corridorId, OpenMode.ForRead) as Corridor;
                    if (corridor != null)
                    {
                        ProcessCorridorForCodeNames(corridor, uniqueCodeNames);
                    }
                }
            }
            
            return new List<string>(uniqueCodeNames);
        }
        
        /// <summary>
        /// Reads only MainBaselineFeatureLines, so offset baseline feature lines are not included.
        /// </summary>
        private static void ProcessCorridorForCodeNames(Corridor corridor, HashSet<string> uniqueCodeNames)
        {
            foreach (Baseline baseline in corridor.Baselines)
            {
                foreach (FeatureLineCollection fc in baseline.MainBaselineFeatureLines.FeatureLineCollectionMap)
                {
                    foreach (CorridorFeatureLine featureLine in fc)
                    {
                        uniqueCodeNames.Add(featureLine.CodeName);
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing if the object is not a Corridor or if its handle was already processed by
        /// this instance, whether through this method or through ProcessCorridor.
        /// </summary>
        public void ProcessCorridorJsonName(
            DBObject corridorObject, 
            Dictionary<string, List<GeometryWrapperBase>> edges, 
            string jsonName)
        {
            if (!(corridorObject is Corridor corridor))
                return;

            var corridorHandle = corridor.Handle.ToString();
            if (_processedCorridorHandles.Contains(corridorHandle))
                return;

            _processedCorridorHandles.Add(corridorHandle);
            var logBuilder = new StringBuilder();
            var totalFeatureLines = 0;

            // Process feature lines in batches for better performance
            var allFeatureLines = CollectCorridorFeatureLines(corridor);
            
            for (int i = 0; i < allFeatureLines.Count; i += BATCH_SIZE)
            {
                var batch = allFeatureLines.GetRange(i, Math.Min(BATCH_SIZE, allFeatureLines.Count - i));
                
                foreach (var featureLine in batch)
                {
                    // The counter is incremented before the duplicate check, so skipped feature
                    // lines still count toward the progress numbers.
                    totalFeatureLines++;
                    // The identity combines the corridor handle, the code name and the object
                    // hash, so it depends on the hash of this feature line object.
                    var featureLineId = $"{corridor.Handle}-{featureLine.CodeName}-{featureLine.GetHashCode()}";
                    
                    if (_processedFeatureLineIds.Contains(featureLineId))
                        continue;
                        
                    _processedFeatureLineIds.Add(featureLineId);
                    
                    // Add to collection by code name
                    if (!_featureLinesByCodeName.ContainsKey(featureLine.CodeName))
                    {
                        _featureLinesByCodeName[featureLine.CodeName] = new List<CorridorFeatureLine>();
                    }
                    _featureLinesByCodeName[featureLine.CodeName].Add(featureLine);
                    
                    // When jsonName is null or empty, feature lines are still registered by code
                    // name, but no edges are built and nothing is logged.
                    if (!string.IsNullOrEmpty(jsonName))
                    {
                        ProcessFeatureLineEfficiently(featureLine, corridor, jsonName, edges);
                        
                        // Log progress every so often to avoid log spam
                        if (totalFeatureLines % LOG_FREQUENCY == 0)
                        {
                            // With 250 feature lines, the 100 message is buffered at 100 and
                            // written at 200. The 200 message is then buffered and written after
                            // the loop.
                            if (logBuilder.Length > 0)
                            {
                                GradingFeatureLinesLogger.Debug(logBuilder.ToString());
                                logBuilder.Clear();
                            }
                            logBuilder.AppendLine($"Processed {totalFeatureLines} feature lines in corridor {corridor.Name}");
                        }
                    }
                }
            }
            
            // Log any remaining log entries
            if (logBuilder.Length > 0)
            {
                GradingFeatureLinesLogger.Debug(logBuilder.ToString());
            }
        }

        /// <summary>
        /// Flattens all main baseline feature lines of the corridor into one list. It yields to the
        /// UI at the start, once per baseline and every YIELD_COLLECT_INTERVAL feature lines.
        /// </summary>
        private List<CorridorFeatureLine> CollectCorridorFeatureLines(Corridor corridor)
        {
            ProgressUiHelper.YieldToUi();
            var allFeatureLines = new List<CorridorFeatureLine>();
            int count = 0;
            foreach (Baseline baseline in corridor.Baselines)
            {
                ProgressUiHelper.YieldToUi();
                foreach (FeatureLineCollection flc in baseline.MainBaselineFeatureLines.FeatureLineCollectionMap)
                {
                    foreach (CorridorFeatureLine featureLine in flc)
                    {
                        allFeatureLines.Add(featureLine);
                        count++;
                        if (count % YIELD_COLLECT_INTERVAL == 0)
                            ProgressUiHelper.YieldToUi();
                    }
                }
            }
            return allFeatureLines;
        }
        
        /// <summary>
        /// Builds the edge for one feature line in the chunked path, grouped under its code name.
        /// It yields to the UI on entry and while copying points.
        /// </summary>
        private void ProcessFeatureLineForCorridor(
            CorridorFeatureLine featureLine, 
            Corridor corridor, 
            string codeName, 
            Dictionary<string, List<GeometryWrapperBase>> edges)
        {
            ProgressUiHelper.YieldToUi();
            // A feature line needs at least two points to form a segment; shorter ones add
            // nothing.
            if (featureLine.FeatureLinePoints.Count < 2)
                return;
            // Convert to list of points
            var points = new List<FeatureLinePoint>(featureLine.FeatureLinePoints.Count);
            int pointYieldCounter = 0;
            foreach (var point in featureLine.FeatureLinePoints)
            {
                points.Add(point);
                pointYieldCounter++;
                if (pointYieldCounter % YIELD_POINTS_COPY_INTERVAL == 0)
                    ProgressUiHelper.YieldToUi();
            }
                
            // Create edge wrappers for each segment
            var edgeWrappers = CreateEdgeWrappersForFeatureLine(featureLine, points, corridor.Layer, codeName);
            
            // Create the poly edge and links
            var startNode = new NodeWrapper(Point3dWrapper.ToPoint3dWrapper(points[0].XYZ));
            var endNode = new NodeWrapper(Point3dWrapper.ToPoint3dWrapper(points[points.Count - 1].XYZ));
            // The poly edge runs from the first point to the last point and carries the
            // per-segment sub edges.
            var polyEdge = new PolyEdgeWrapper(startNode, endNode, featureLine.CorridorId, corridor.Layer, codeName, featureLine.CodeName)
            {
                SubEdgeWrappers = edgeWrappers,
                CorridorFeatureLine = featureLine
            };
            
            // Skip invalid edges
            if (polyEdge?.ObjectId.IsNull == true || polyEdge?.ObjectId.IsErased == true || polyEdge?.ObjectId.IsValid == false)
                return;

            // Add to edges collection
            if (!edges.TryGetValue(codeName, out var edgesForLayer))
            {
                // Lists are created on first use, so edges only gains keys that actually received
                // an edge.
                edgesForLayer = new List<GeometryWrapperBase>();
                edges[codeName] = edgesForLayer;
            }
            
            edgesForLayer.Add(polyEdge);
        }
        
        /// <summary>
        /// Same construction as ProcessFeatureLineForCorridor, but it never yields to the UI and
        /// groups edges under the JSON layer name instead of the code name.
        /// </summary>
        private void ProcessFeatureLineEfficiently(
            CorridorFeatureLine featureLine, 
            Corridor corridor, 
            string jsonLayerName, 
            Dictionary<string, List<GeometryWrapperBase>> edges)
        {
            if (featureLine.FeatureLinePoints.Count < 2)
                return;

            // Convert to list of points
            var points = new List<FeatureLinePoint>(featureLine.FeatureLinePoints.Count);
            foreach (var point in featureLine.FeatureLinePoints)
            {
                points.Add(point);
            }
                
            // Create edge wrappers for each segment
            var edgeWrappers = CreateEdgeWrappersForFeatureLine(featureLine, points, corridor.Layer, jsonLayerName);
            
            // Create the poly edge and links
            var startNode = new NodeWrapper(Point3dWrapper.ToPoint3dWrapper(points[0].XYZ));
            var endNode = new NodeWrapper(Point3dWrapper.ToPoint3dWrapper(points[points.Count - 1].XYZ));
            var polyEdge = new PolyEdgeWrapper(startNode, endNode, featureLine.CorridorId, corridor.Layer, jsonLayerName, featureLine.CodeName)
            {
                SubEdgeWrappers = edgeWrappers,
                CorridorFeatureLine = featureLine
            };
            
            // Skip invalid edges
            if (polyEdge?.ObjectId.IsNull == true || polyEdge?.ObjectId.IsErased == true || polyEdge?.ObjectId.IsValid == false)
                return;
            
            // Add to edges collection
            if (!edges.TryGetValue(jsonLayerName, out var edgesForLayer))
            {
                edgesForLayer = new List<GeometryWrapperBase>();
                edges[jsonLayerName] = edgesForLayer;
            }
            
            edgesForLayer.Add(polyEdge);
        }
        
        /// <summary>
        /// Turns n points into n-1 straight segments; for example, 4 points give 3
        /// LineEdgeWrappers. Each segment gets its own new NodeWrapper objects, so adjacent
        /// segments do not share node instances here.
        /// </summary>
        private List<EdgeWrapperBase> CreateEdgeWrappersForFeatureLine(
            CorridorFeatureLine featureLine, 
            List<FeatureLinePoint> points, 
            string layerName, 
            string jsonLayerName)
        {
            int segmentCount = points.Count - 1;
            var edgeWrappers = new List<EdgeWrapperBase>(segmentCount);
            for (int i = 0; i < segmentCount; i++)
            {
                // Yields after every YIELD_SEGMENT_INTERVAL segments (25, 50, ...). Because i = 0
                // is excluded, there is no yield before the first segment.
                if (i > 0 && i % YIELD_SEGMENT_INTERVAL == 0)
                    ProgressUiHelper.YieldToUi();
                var start = points[i];
                var end = points[i + 1];
                var startNode = new NodeWrapper(Point3dWrapper.ToPoint3dWrapper(start.XYZ));
                var endNode = new NodeWrapper(Point3dWrapper.ToPoint3dWrapper(end.XYZ));
                // layerName is the corridor's drawing layer, while jsonLayerName is the grouping
                // key passed by the caller.
                EdgeWrapperBase edge = new LineEdgeWrapper(
                    startNode, 
                    endNode, 
                    featureLine.CorridorId, 
                    layerName, 
                    jsonLayerName,
                    featureLine.CodeName);
                edgeWrappers.Add(edge);
            }
            return edgeWrappers;
        }

        /// <summary>
        /// Skips corridors whose handle this instance has already seen. The first chunk is queued
        /// at ApplicationIdle priority; PushFrame then pumps dispatcher messages and blocks this
        /// call until the final chunk sets frame.Continue to false.
        /// </summary>
        public void ProcessCorridor(Corridor corridor, Dictionary<string, List<GeometryWrapperBase>> edges, Action onChunkProgress = null)
        {
            ProgressUiHelper.YieldToUi();
            var corridorHandle = corridor.Handle.ToString();
            if (_processedCorridorHandles.Contains(corridorHandle))
                return;

            _processedCorridorHandles.Add(corridorHandle);
            var allFeatureLines = CollectCorridorFeatureLines(corridor);
            // Returning here avoids pushing a frame when there is no work to do.
            if (allFeatureLines.Count == 0)
                return;

            var frame = new DispatcherFrame();
            Dispatcher.CurrentDispatcher.BeginInvoke((Action)(() =>
            {
                ProcessCorridorChunk(corridor, edges, allFeatureLines, 0, frame, onChunkProgress);
            }), DispatcherPriority.ApplicationIdle);
            Dispatcher.PushFrame(frame);
        }

        /// <summary>
        /// Processes up to CORRIDOR_FL_CHUNK_SIZE feature lines, then queues itself for the next
        /// index. With 20 feature lines the chunks cover 0-7, 8-15 and 16-19, and onChunkProgress
        /// runs three times.
        /// </summary>
        private void ProcessCorridorChunk(Corridor corridor, Dictionary<string, List<GeometryWrapperBase>> edges, List<CorridorFeatureLine> allFeatureLines, int startIndex, DispatcherFrame frame, Action onChunkProgress = null)
        {
            onChunkProgress?.Invoke();
            int end = Math.Min(startIndex + CORRIDOR_FL_CHUNK_SIZE, allFeatureLines.Count);
            for (int i = startIndex; i < end; i++)
            {
                var featureLine = allFeatureLines[i];
                // Feature lines without a code name are skipped because the code name is their
                // grouping key.
                if (string.IsNullOrEmpty(featureLine.CodeName))
                    continue;
                if (!_featureLinesByCodeName.ContainsKey(featureLine.CodeName))
                    _featureLinesByCodeName[featureLine.CodeName] = new List<CorridorFeatureLine>();
                // A feature line already in its code name list, judged by List.Contains, is not
                // processed again. That list may also have been filled by ProcessCorridorJsonName.
                if (!_featureLinesByCodeName[featureLine.CodeName].Contains(featureLine))
                {
                    _featureLinesByCodeName[featureLine.CodeName].Add(featureLine);
                    ProcessFeatureLineForCorridor(featureLine, corridor, featureLine.CodeName, edges);
                }
            }
            // After the last chunk, ending the frame releases the PushFrame call in
            // ProcessCorridor. A null frame only stops the chain.
            if (end >= allFeatureLines.Count)
            {
                if (frame != null)
                    frame.Continue = false;
                return;
            }
            int nextStart = end;
            Dispatcher.CurrentDispatcher.BeginInvoke((Action)(() =>
            {
                ProcessCorridorChunk(corridor, edges, allFeatureLines, nextStart, frame, onChunkProgress);
            }), DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// Copies elevations from the feature line onto the edge's end nodes. A node is matched by
        /// 2D position through pointComparer, and the first matching feature line point supplies Z.
        /// A node with no match keeps its current values.
        /// </summary>
        private void UpdateEdgeNodeElevations(EdgeWrapperBase edge, CorridorFeatureLine featureLine, CustomPoint2dComparer pointComparer)
        {
            // Returns without changes when either node is missing.
            if (edge.StartNode == null || edge.EndNode == null)
                return;

            // Convert feature line points to a list of 3D points with 2D comparison
            var points = new List<(Point3d Point3d, Point2dWrapper Point2d)>();
            foreach (var point in featureLine.FeatureLinePoints)
            {
                var point2d = new Point2dWrapper(point.XYZ.X, point.XYZ.Y);
                points.Add((point.XYZ, point2d));
            }

            // Find matching points for start and end nodes
            var startPoint2d = edge.StartNode.OriginalPosition.Convert2d();
            foreach (var (point3d, point2d) in points)
            {
                if (pointComparer.Equals(startPoint2d, point2d))
                {
                    // OriginalPosition.Z and Elevation are both set so the two values stay
                    // consistent.
                    edge.StartNode.OriginalPosition.Z = point3d.Z;
                    edge.StartNode.Elevation = point3d.Z;
                    break;
                }
            }

            var endPoint2d = edge.EndNode.OriginalPosition.Convert2d();
            foreach (var (point3d, point2d) in points)
            {
                if (pointComparer.Equals(endPoint2d, point2d))
                {
                    edge.EndNode.OriginalPosition.Z = point3d.Z;
                    edge.EndNode.Elevation = point3d.Z;
                    break;
                }
            }
        }

        /// <summary>
        /// Clears all three stores, so this instance will process corridors and feature lines it
        /// has already seen again.
        /// </summary>
        public void Cleanup()
        {
            _processedCorridorHandles.Clear();
            _processedFeatureLineIds.Clear();
            _featureLinesByCodeName.Clear();
        }
    }
} 
