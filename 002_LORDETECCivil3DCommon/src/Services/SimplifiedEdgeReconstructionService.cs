/*
 * Rebuilds full edge wrappers from simplified edge records by resolving each record's stored
 * handle to a drawing object and reading its geometry, instead of recomputing it. The public
 * method resolves the handle, opens the object read-only inside a transaction, and hands any Curve
 * to a type switch that builds a line, arc, circle or polyline wrapper, the polyline kinds through
 * CurveProcessor. Once a wrapper exists, the simplified attributes are converted against it and an
 * optional feature line handle is resolved onto it. Null input, unresolvable handles, non-curve
 * objects, unsupported curve types and AutoCAD runtime errors yield null; other exceptions are
 * logged and rethrown.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Wrappers;

namespace LORDETEC.Civil3D.Common.Services
{
    /// <summary>
    /// Service for reconstructing full edge geometry from simplified edge data using handle-based reconstruction.
    /// This avoids expensive geometry calculations by reading actual geometry from the drawing using handles.
    /// </summary>
    public class SimplifiedEdgeReconstructionService
    {
        /// <summary>
        /// Shared singleton logger, taken once at construction and used by both the public method
        /// and the attribute conversion.
        /// </summary>
        private readonly GradingFeatureLinesLogger _logger;

        public SimplifiedEdgeReconstructionService()
        {
            _logger = GradingFeatureLinesLogger.Instance;
        }

        /// <summary>
        /// Reconstructs a full EdgeWrapperBase from simplified edge data using handle-based reconstruction.
        /// </summary>
        /// <param name="simplifiedEdge">Simplified edge data with handle and attributes</param>
        /// <param name="doc">AutoCAD document</param>
        /// <param name="jsonLayerName">Optional JSON layer name to inject for geometry wrappers</param>
        /// <returns>Reconstructed edge wrapper or null if handle is invalid or object not found</returns>
        public EdgeWrapperBase ReconstructEdgeFromSimplified(SimplifiedEdgeWrapperBase simplifiedEdge, Document doc, string jsonLayerName = null)
        {
            if (simplifiedEdge == null)
            {
                _logger.LogOperation("SimplifiedEdgeReconstructionService.ReconstructEdgeFromSimplified", "Input simplifiedEdge was null");
                return null;
            }

            try
            {
                // A handle that cannot be turned into an ObjectId ends the call with null before
                // any transaction is started.
                if (!ObjectHelpers.TryGetObjectIdFromHandle(simplifiedEdge.Handle, out ObjectId objectId))
                {
                    _logger.LogOperation("SimplifiedEdgeReconstructionService.ReconstructEdgeFromSimplified",
                        "Failed to get ObjectId from handle",
                        new Dictionary<string, object> { ["Handle"] = simplifiedEdge.Handle });
                    return null;
                }

                EdgeWrapperBase edgeWrapper = null;

                using (TransactionContext trans = TransactionContext.StartTransaction(doc, "ReconstructEdgeFromSimplified"))
                {
                    // The object is only read, so no write access is requested; this method
                    // changes nothing in the drawing.
                    DBObject dbObject = doc.Database.TransactionManager.TopTransaction.GetObject(objectId, OpenMode.ForRead);

                    // Create appropriate wrapper based on object type
                    if (dbObject is Curve curve)
                    {
                        // This may still be null for curve types the switch does not handle, and
                        // both later steps check for that before touching the wrapper.
                        edgeWrapper = CreateEdgeWrapperFromCurve(curve, jsonLayerName);
                        
                        // Apply attributes from simplified data
                        if (edgeWrapper != null && simplifiedEdge.Attributes != null)
                        {
                            // Attributes are converted only after the wrapper exists, because the
                            // conversion takes the wrapper as its second argument.
                            edgeWrapper.Attributes = ConvertSimplifiedAttributesToEdgeAttributes(simplifiedEdge.Attributes, edgeWrapper);
                        }
                        
                        // Apply feature line reference if available
                        if (!string.IsNullOrEmpty(simplifiedEdge.FeatureLineReferenceHandle))
                        {
                            // A feature line handle that fails to resolve is skipped without
                            // logging, so the edge is returned without a feature line reference.
                            if (ObjectHelpers.TryGetObjectIdFromHandle(simplifiedEdge.FeatureLineReferenceHandle, out ObjectId featureLineId))
                            {
                                if (edgeWrapper != null)
                                {
                                    edgeWrapper.FeatureLineObjectId = featureLineId;
                                }
                            }
                        }
                    }
                    else
                    {
                        _logger.LogOperation("SimplifiedEdgeReconstructionService.ReconstructEdgeFromSimplified",
                            "Object is not a Curve",
                            new Dictionary<string, object>
                            {
                                ["Handle"] = simplifiedEdge.Handle,
                                ["ObjectType"] = dbObject?.GetType().Name ?? "null"
                            });
                        // The transaction is completed before this early return as well, matching
                        // the success path at the end of the using block.
                        trans.Complete();
                        return null;
                    }

                    trans.Complete();
                }

                return edgeWrapper;
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                // AutoCAD runtime exceptions, such as those from resolving or opening the object,
                // are not logged and simply produce null.
                return null;
            }
            catch (Exception ex)
            {
                _logger.LogError("SimplifiedEdgeReconstructionService.ReconstructEdgeFromSimplified",
                    "Unexpected error reconstructing edge from simplified edge",
                    ex,
                    new Dictionary<string, object> { ["Handle"] = simplifiedEdge.Handle });
                // Any non-AutoCAD exception is logged with the handle and then rethrown, so the
                // caller sees it.
                throw;
            }
        }

        /// <summary>
        /// Creates the appropriate EdgeWrapperBase from a Curve object.
        /// </summary>
        private EdgeWrapperBase CreateEdgeWrapperFromCurve(Curve curve, string jsonLayerName = null)
        {
            // Checks run in this order: Line, Arc, Circle, 2D Polyline, then Polyline3d; any other
            // Curve subtype returns null.
            if (curve is Line line)
            {
                return new LineEdgeWrapper(line, false, jsonLayerName);
            }
            else if (curve is Arc arc)
            {
                return new ArcEdgeWrapper(arc, false, jsonLayerName);
            }
            else if (curve is Circle circle)
            {
                return new CircleEdgeWrapper(circle, false, jsonLayerName);
            }
            else if (curve is Polyline polyline)
            {
                // Use CurveProcessor to determine the wrapper for the polyline
                var curveProcessor = new Processors.CurveProcessor();
                // A new empty dictionary is passed on each call and then discarded, so whatever
                // CurveProcessor adds to it is not kept; only the out wrapper is returned, and it
                // may be null.
                curveProcessor.ProcessPolyline(polyline, out var edgeWrapper, new Dictionary<string, List<GeometryWrapperBase>>(), false, jsonLayerName);
                return edgeWrapper;
            }
            else if (curve is Polyline3d polyline3d)
            {
                // Use CurveProcessor for 3D polylines
                var curveProcessor = new Processors.CurveProcessor();
                curveProcessor.ProcessPolyline3dStandalone(polyline3d, out var edgeWrapper, new Dictionary<string, List<GeometryWrapperBase>>(), false, jsonLayerName);
                return edgeWrapper;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Converts SimplifiedEdgeAttributes to EdgeAttributes.
        /// </summary>
        private EdgeAttributes ConvertSimplifiedAttributesToEdgeAttributes(SimplifiedEdgeAttributes simplifiedAttributes, EdgeWrapperBase edgeWrapper)
        {
            try
            {
                // The full conversion uses both the simplified values and the wrapper they belong
                // to.
                return new EdgeAttributes(simplifiedAttributes, edgeWrapper);
            }
            catch (Exception ex)
            {
                _logger.LogError("SimplifiedEdgeReconstructionService.ConvertSimplifiedAttributesToEdgeAttributes",
                    "Error converting simplified attributes to edge attributes",
                    ex);
                // Return basic attributes if conversion fails
                return new EdgeAttributes(edgeWrapper);
            }
        }
    }
}
