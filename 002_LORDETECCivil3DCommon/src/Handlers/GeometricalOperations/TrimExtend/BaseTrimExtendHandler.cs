using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Resolvers;
using static LORDETEC.Civil3D.Common.Resolvers.HangingIssueResolver;

namespace LORDETEC.Civil3D.Common.Handlers.GeometricalOperations.TrimExtend
{
    /// <summary>
    /// Base class for Trim and Extend handlers with shared functionality
    /// </summary>
    public abstract class BaseTrimExtendHandler
    {
        protected static readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;

        /// <summary>
        /// Resolved on every access, so a handler follows whichever drawing is active at the time
        /// of the call rather than the one active when it was created.
        /// </summary>
        protected Document Document => Application.DocumentManager.MdiActiveDocument;
        protected Editor Editor => Document.Editor;
        protected Autodesk.AutoCAD.DatabaseServices.Database Database => Document.Database;

        /// <summary>
        /// Find intersection point between two curves
        /// </summary>
        /// <param name="currentCurve">Current curve to find intersection on</param>
        /// <param name="testingCurve">Testing curve to find intersection with</param>
        /// <param name="intersectionCount">Output: number of intersections found</param>
        /// <returns>First intersection point, or null if no intersections</returns>
        protected Point3d? FindIntersection(Curve currentCurve, Curve testingCurve, out int intersectionCount)
        {
            using (var intersections = new Point3dCollection())
            {
                // OnBothOperands keeps only crossings that lie on both curves as drawn, so a
                // crossing reachable only by extending either curve is not counted.
                currentCurve.IntersectWith(testingCurve, Intersect.OnBothOperands,
                    intersections, IntPtr.Zero, IntPtr.Zero);

                // The full count is reported even though only the first point is returned, so
                // callers can tell a single crossing from several.
                intersectionCount = intersections.Count;
                // Returns null when the curves do not cross, so callers must check HasValue before
                // using the point.
                return intersections.Count > 0 ? intersections[0] : (Point3d?)null;
            }
        }

        /// <summary>
        /// Get parameter at the point on the curve closest to the given point
        /// </summary>
        /// <param name="curve">Curve to get parameter from</param>
        /// <param name="point">Point to get parameter at</param>
        /// <returns>Parameter value at the point</returns>
        protected double GetParameterAtPoint(Curve curve, Point3d point)
        {
            // Snapping to the curve first keeps the parameter lookup from receiving a point that
            // lies off the curve; false means the curve is not extended to reach it.
            var closestPoint = curve.GetClosestPointTo(point, false);
            return curve.GetParameterAtPoint(closestPoint);
        }

        /// <summary>
        /// Validates that curves are not null
        /// </summary>
        /// <param name="currentCurve">Current curve to validate</param>
        /// <param name="testingCurve">Testing curve to validate</param>
        /// <param name="operationName">Name of operation for logging purposes</param>
        /// <returns>Validation result - null if validation passes, error result if validation fails</returns>
        protected TrimExtendResult ValidateCurves(Curve currentCurve, Curve testingCurve, string operationName)
        {
            // A null result signals success, so callers must treat any non-null result as a
            // failure to return at once.
            if (currentCurve == null || testingCurve == null)
            {
                _logger.LogError($"{operationName}.ValidateCurves", "=== CURVE OBJECTS INVALID ===",
                    null, new Dictionary<string, object>
                    {
                        { "CurrentCurveNull", currentCurve == null },
                        { "TestingCurveNull", testingCurve == null }
                    });

                return new TrimExtendResult
                {
                    Success = false,
                    Status = PromptStatus.Error,
                    ErrorMessage = "Both curves must be valid Curve objects."
                };
            }

            return null;
        }
        protected void MarkCurveGraphicsModified(Curve curve, string operationName)
        {
            // A null curve is silently ignored here, with nothing logged.
            if (curve == null) return;

            // Redraw failures are logged and swallowed, so a finished trim or extend is not
            // reported as failed just because it could not be redrawn.
            try
            {
                curve.RecordGraphicsModified(true);
            }
            catch (ObjectDisposedException ex)
            {
                _logger.LogError(operationName,
                    "Could not mark curve graphics modified because the curve was disposed.", ex, null);
            }
            catch (InvalidOperationException ex)
            {
                _logger.LogError(operationName,
                    "Could not mark curve graphics modified due to invalid CAD state.", ex, null);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                _logger.LogError(operationName,
                    "Could not mark curve graphics modified.", ex, null);
            }
        }
    }
}
