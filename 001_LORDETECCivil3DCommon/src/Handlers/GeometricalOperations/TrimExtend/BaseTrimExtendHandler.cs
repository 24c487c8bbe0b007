using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Resolvers;

namespace LORDETEC.Civil3D.Common.Handlers.GeometricalOperations.TrimExtend
{
    /// <summary>
    /// Handles logic for trimming and extending curves
    /// </summary>
    public abstract class BaseTrimExtendHandler
    {
        /// <summary>
        /// Shared static logger used by every derived handler.
        /// </summary>
        protected static readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;

        /// <summary>
        /// Gets the active document.
        /// </summary>
        protected Document Document => Application.DocumentManager.MdiActiveDocument;

        protected Editor Editor => Document.Editor;

        protected Database Database => Document.Database;

        /// <summary>
        /// Finds the first intersection point between two curves.
        /// </summary>
        /// <param name="currentCurve">The current curve being processed.</param>
        /// <param name="testingCurve">The curve to test for intersections.</param>
        /// <param name="intersectionCount">The number of intersections found.</param>
        /// <returns>The first intersection point or null if none found.</returns>
        protected Point3d? FindIntersection(Curve currentCurve, Curve testingCurve, out int intersectionCount)
        {
            // The collection is disposed on exit; the returned Point3d is a value copy and stays
            // valid.
            using (var intersections = new Point3dCollection())
            {
                // OnBothOperands keeps only points lying on both curves as drawn; extensions are
                // not considered.
                currentCurve.IntersectWith(testingCurve, Intersect.OnBothOperands, intersections, IntPtr.Zero, IntPtr.Zero);
                intersectionCount = intersections.Count;

                // Which of several intersections comes first follows the library's order, not
                // distance along either curve.
                return intersections.Count > 0 ? intersections[0] : null;
            }
        }

        /// <summary>
        /// Gets the parameter of the curve at the specified point.
        /// </summary>
        /// <param name="curve">The curve.</param>
        /// <param name="point">The point to get the parameter for.</param>
        /// <returns>The parameter value on the curve.</returns>
        protected double GetParameterAtPoint(Curve curve, Point3d point)
        {
            // Snapping first lets points slightly off the curve still produce a parameter.
            var curvePoint = curve.GetClosestPointTo(point, false);
            return curve.GetParameterAtPoint(curvePoint);
        }

        /// <summary>
        /// Validates that curves are valid for processing.
        /// </summary>
        /// <param name="currentCurve">The current curve.</param>
        /// <param name="testingCurve">The testing curve.</param>
        /// <param name="operationName">Name of the operation for logging.</param>
        /// <returns>Error result if validation fails, null if valid.</returns>
        protected HangingIssueResolver.TrimExtendResult ValidateCurves(Curve currentCurve, Curve testingCurve, string operationName)
        {
            // Returns null when both curves are present; callers treat a non-null result as the
            // failure to return.
            if (currentCurve == null || testingCurve == null)
            {
                _logger.LogError($"{operationName}.ValidateCurves", "=== CURVE OBJECTS INVALID ===", null,
                    new() { ["CurrentCurveNull"] = currentCurve == null, ["TestingCurveNull"] = testingCurve == null });

                return new HangingIssueResolver.TrimExtendResult
                {
                    Success = false,
                    Status = PromptStatus.Error,
                    ErrorMessage = "Both curves must be valid Curve objects."
                };
            }

            return null;
        }

        /// <summary>
        /// Marks a curve as graphically modified.
        /// </summary>
        /// <param name="curve"></param>
        /// <param name="operationName"></param>
        protected void MarkCurveGraphicsModified(Curve curve, string operationName)
        {
            // A null curve is ignored without logging.
            if (curve == null)
            {
                return;
            }

            // Only disposed, invalid-state and AutoCAD runtime exceptions are caught and logged;
            // any other exception propagates.
            try
            {
                curve.RecordGraphicsModified(true);
            }
            catch (ObjectDisposedException ex)
            {
                _logger.LogError(
                    operationName,
                    "Could not mark curve graphics modified because the curve was disposed.",
                    ex);
            }
            catch (InvalidOperationException ex)
            {
                _logger.LogError(
                    operationName,
                    "Could not mark curve graphics modified due to invalid CAD state.",
                    ex);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                _logger.LogError(
                    operationName,
                    "Could not mark curve graphics modified.",
                    ex);
            }
        }
    }
}
