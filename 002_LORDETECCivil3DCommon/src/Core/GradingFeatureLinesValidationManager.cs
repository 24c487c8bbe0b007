/*
 * Guards each stage of the grading feature-line flow. Every check returns true when its input is
 * usable. Otherwise it writes a message to the document's editor and to the debug log and returns
 * false, so the caller can stop early. The editor message is skipped when the document or its
 * editor is null, but the debug log still gets it. Only the geometry processor check also records
 * an error with an exception through the shared logger instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using LORDETEC.Civil3D.Common.Converters;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Wrappers;

namespace LORDETEC.Civil3D.Common.Core
{
    /// <summary>
    /// Validates block/lot elements and geometry processing outcomes.
    /// </summary>
    public class GradingFeatureLinesValidationManager
    {
        private readonly Document _document;
        private readonly GradingFeatureLinesLogger _logger;

        public GradingFeatureLinesValidationManager(Document document)
        {
            _document = document;
            // The logger field holds the shared instance. The static Debug calls below go through
            // the class rather than this field.
            _logger = GradingFeatureLinesLogger.Instance;
        }

        public bool ValidateBlockLotElementsCollection(List<ObjectId> blockLotElements)
        {
            // A null list and an empty list are both rejected with the same message.
            if (blockLotElements == null || !blockLotElements.Any())
            {
                _document?.Editor?.WriteMessage("\nNo block lot elements selected. Aborting.\n");
                GradingFeatureLinesLogger.Debug("\nNo block lot elements selected. Aborting.\n");
                return false;
            }
            return true;
        }

        public bool ValidateBlockLotElementsObject(BlockLotElements blockLotElements)
        {
            if (blockLotElements == null || !blockLotElements.CanExecute)
            {
                _document?.Editor?.WriteMessage("\nBlock lot elements cannot be executed.\n");
                GradingFeatureLinesLogger.Debug("\nBlock lot elements cannot be executed.\n");
                return false;
            }
            return true;
        }

        /// <summary>
        /// The message is the same whether the block lot elements or the surfaces fail, so the
        /// editor text does not say which one could not execute.
        /// </summary>
        public bool ValidateBlockLotElementsObject(BlockLotElements blockLotElements, SurfaceElements surfaces)
        {
            if (blockLotElements == null || !blockLotElements.CanExecute ||
                surfaces == null || !surfaces.CanExecute)
            {
                _document?.Editor?.WriteMessage("\nBlock lot elements cannot be executed.\n");
                GradingFeatureLinesLogger.Debug("\nBlock lot elements cannot be executed.\n");
                return false;
            }
            return true;
        }

        public bool ValidateGeometryProcessor(GeometryObjectsProcessor geometryProcessor)
        {
            if (geometryProcessor == null || !geometryProcessor.CanProcess)
            {
                string message = "Geometry processing cannot continue";
                // The exception is only built to carry detail to the logger and is never thrown.
                // Its message ends in ": Processor is null" for a null processor and in ": Cannot
                // process" when CanProcess is false.
                Exception invalidOperationException = new InvalidOperationException(message + (
                        geometryProcessor == null ? ": Processor is null" :
                        !geometryProcessor.CanProcess ? ": Cannot process" :
                        ": Operation stopped by user"));
                _logger.LogError("GeometryProcessor", message, invalidOperationException, null);
                _document?.Editor?.WriteMessage("\nGeometry processing cannot continue.\n");
                GradingFeatureLinesLogger.Debug("\nGeometry processing cannot continue.\n");
                return false;
            }
            return true;
        }

        public bool ValidateBlockLotObjects(Dictionary<string, List<GeometryWrapperBase>> blockLotObjectsDict)
        {
            if (blockLotObjectsDict == null || !blockLotObjectsDict.Any())
            {
                _document?.Editor?.WriteMessage("\nFailed to process block lot objects.\n");
                GradingFeatureLinesLogger.Debug("\nFailed to process block lot objects.\n");
                return false;
            }

            // The logged count adds up the list sizes across all keys, so {"A": 3 items, "B": 2
            // items} logs 5.
            GradingFeatureLinesLogger.Debug(
                $"\n{blockLotObjectsDict.Select(kv => kv.Value).ToList().Sum(v => v.Count)} block lot objects where processed.\n");
            return true;
        }
    }
}
