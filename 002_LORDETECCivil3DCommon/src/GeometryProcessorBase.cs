/*
 * Abstract base that gathers drawing geometry into two shared maps keyed by JSON name: one for
 * edges and one for surfaces. Derived classes override DoWork and call the protected Process
 * helpers. Each helper hands the matching map to a curve, surface, corridor or block reference
 * processor, so all results build up in the same collections. The constructor creates the block
 * reference processor last because it takes the other three and reuses them for block contents.
 * GetAllCorridors must run before _corridorIds yields anything, and Dispose releases the
 * processors.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Processors;
using LORDETEC.Civil3D.Common.Wrappers;
using System;
using System.Collections.Generic;
using System.Linq;
using DocumentApp = Autodesk.AutoCAD.ApplicationServices.Document;
using LORDETEC.Civil3D.Common.MVVM.Models;

namespace LORDETEC.Civil3D.Common
{
    /// <summary>
    /// Base processor providing common curve, surface, corridor, and block processing logic.
    /// </summary>
    public abstract class GeometryProcessorBase : IDisposable
    {
        protected readonly Autodesk.AutoCAD.ApplicationServices.Document _doc;
        /// <summary>
        /// Edges and Surfaces return the live dictionaries, not copies, so callers see later
        /// additions and can change the contents.
        /// </summary>
        public Dictionary<string, List<GeometryWrapperBase>> Edges => _edges;
        public Dictionary<string, List<GeometryWrapperBase>> Surfaces => _surfaces;
        protected readonly Dictionary<string, List<GeometryWrapperBase>> _edges = new();
        protected readonly Dictionary<string, List<GeometryWrapperBase>> _surfaces = new();

        /// <summary>
        /// Builds a new list from the corridor collection on every access and is null until
        /// GetAllCorridors or the AllCorridors setter supplies a collection.
        /// </summary>
        protected List<ObjectId>? _corridorIds => _allCorridors?.Select(obId => obId).ToList();
        protected CorridorProcessor CorridorProcessor { get; }
        protected CurveProcessor CurveProcessor { get; }
        protected SurfaceProcessor SurfaceProcessor { get; }
        protected BlockReferenceProcessor BlockReferenceProcessor { get; }

        private readonly Dictionary<string, List<LayerModel>> _selectedLayers;
        protected CorridorCollection? _allCorridors;

        public CorridorCollection? AllCorridors
        {
            get => _allCorridors;
            set => _allCorridors = value;
        }

        protected GeometryProcessorBase(
            DocumentApp doc, 
            Dictionary<string, List<LayerModel>> selectedLayers, 
            Site selectedSite,
            bool deferCorridorProcessing = false)
        {
            _doc = doc;
            CurveProcessor = new CurveProcessor();
            CorridorProcessor = new CorridorProcessor(doc, selectedLayers, selectedSite);
            SurfaceProcessor = new SurfaceProcessor();
            // processCorridorsInBlocks is the inverse of deferCorridorProcessing, so the default
            // of false asks the block processor to handle corridors found in blocks.
            BlockReferenceProcessor = new BlockReferenceProcessor(
                doc, CurveProcessor, SurfaceProcessor, CorridorProcessor, processCorridorsInBlocks: !deferCorridorProcessing);
        }

        /// <summary>
        /// This constructor leaves all four processors null, so a derived class using it must not
        /// call the Process helpers.
        /// </summary>
        protected GeometryProcessorBase() {}

        public virtual void DoWork() { }

        public void GetAllCorridors()
        {
            // Reads the corridors of whichever Civil document is active at call time, which is not
            // necessarily _doc.
            _allCorridors = CivilApplication.ActiveDocument.CorridorCollection;
        }

        protected void ProcessCurve(Curve curve, bool flatten, string jsonName, SimplifiedEdgeAttributes? attributes = null)
        {
            CurveProcessor.ProcessCurve(curve, _edges, flatten, jsonName, attributes);
        }

        protected void ProcessSurface(DBObject objectDb, string jsonName)
        {
            // The runtime type chooses the overload: a TinSurface goes to the typed one, and any
            // other object goes to the general one.
            if (objectDb is TinSurface tinsurface)
                SurfaceProcessor.ProcessSurface(tinsurface, _surfaces, jsonName);
            else
                SurfaceProcessor.ProcessSurface(objectDb, _surfaces, jsonName);
        }

        protected void ProcessCorridor(DBObject objectDb, string jsonName)
        {
            // Objects that are not corridors are ignored without any message.
            if (objectDb is Corridor aeccCorridor)
            {
                // A non-empty name files all corridor edges under that key, while null or empty
                // uses the overload that takes no name.
                if (!string.IsNullOrEmpty(jsonName))
                    CorridorProcessor.ProcessCorridorJsonName(aeccCorridor, _edges, jsonName);
                else
                    CorridorProcessor.ProcessCorridor(aeccCorridor, _edges);
            }
        }

        protected void ProcessBlockReference(
            Transaction tr,
            DBObject objectDb,
            bool flatten,
            bool addNew,
            Dictionary<string, List<LayerModel>> layerNames)
        {
            BlockReferenceProcessor.ProcessBlockReference(tr, objectDb, _edges, flatten, addNew, layerNames);
        }

        /// <summary>
        /// Processes a block reference under an already resolved JSON layer name,
        /// passing an empty layer selection instead of per-layer settings.
        /// </summary>
        protected void ProcessBlockReference(
            Transaction tr,
            BlockReference blockRef,
            bool flatten,
            bool addNew,
            string jsonLayerName)
        {
            // The empty selection and the null final argument mean only jsonLayerName steers where
            // the edges are stored.
            BlockReferenceProcessor.ProcessBlockReference(
                tr, blockRef, _edges, flatten, addNew,
                new Dictionary<string, List<LayerModel>>(),
                jsonLayerName,
                null);
        }

        protected void ProcessBoundaryFeatureLine(FeatureLine featureLine, string jsonName, long bulgeBudgetMs = 0)
        {
            CurveProcessor.ProcessBoundaryFeatureLine(featureLine, _edges, jsonName, bulgeBudgetMs);
        }

        protected void ProcessPropertyLineFeatureLine(FeatureLine featureLine, string jsonName)
        {
            // Property-line feature lines get the same handling as boundary lines, always with the
            // default bulge budget of zero.
            ProcessBoundaryFeatureLine(featureLine, jsonName);
        }

        protected void ProcessFeatureLine(FeatureLine featureLine, string jsonName, long bulgeBudgetMs = 0)
        {
            try
            {
                // Null or erased feature lines return early and add nothing.
                if (featureLine == null || featureLine.IsErased)
                    return;

                var wrapper = new FeatureLineWrapper(featureLine, jsonName, bulgeBudgetMs);
                // Attributes are set after construction because EdgeAttributes needs the finished
                // wrapper.
                wrapper.Attributes = new EdgeAttributes(wrapper);

                // Creates the list when a key is first used, so feature lines with the same
                // jsonName build up in one list.
                if (!_edges.ContainsKey(jsonName))
                    _edges[jsonName] = new List<GeometryWrapperBase>();

                _edges[jsonName].Add(wrapper);
            }
            catch (Exception e)
            {
                // Failures are logged and swallowed, so one bad feature line doesn't stop the
                // caller's loop.
                GradingFeatureLinesLogger.Debug($"\nError processing feature line {featureLine?.ObjectId.Handle}: {e.Message}\n");
            }
        }

        #region IDisposable Implementation

        private bool disposedValue;

        protected virtual void Dispose(bool disposing)
        {
            // The disposedValue flag makes a second Dispose call do nothing.
            if (!disposedValue)
            {
                if (disposing)
                {
                    (CurveProcessor as IDisposable)?.Dispose();
                    (SurfaceProcessor as IDisposable)?.Dispose();
                    (CorridorProcessor as IDisposable)?.Dispose();
                    (BlockReferenceProcessor as IDisposable)?.Dispose();
                    // Dropping the collection makes _corridorIds return null after disposal.
                    _allCorridors = null;
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            // Stops a finalizer declared by a derived class from running once disposal is done.
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
