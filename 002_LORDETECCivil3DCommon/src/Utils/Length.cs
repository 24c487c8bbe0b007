/*
 * Computes a curve's length as the distance at its end parameter minus the distance at its start
 * parameter, and logs each outcome through the shared grading feature line logger. A null curve or
 * any exception during the computation yields 0.0 instead of propagating, so callers cannot tell a
 * failed measurement from a zero-length curve.
 */
using Autodesk.AutoCAD.DatabaseServices;
using LORDETEC.Civil3D.Common;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using System;
using System.Collections.Generic;

namespace Utils
{
    public static class Length
    {
        /// <summary>
        /// One logger instance, taken from the logger's singleton, is shared by all calls.
        /// </summary>
        private static readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;

        /// <summary>
        /// Calculates the length of a curve with comprehensive logging.
        /// </summary>
        /// <param name="curve">The Curve to calculate length for.</param>
        /// <returns>The length of the curve, or 0.0 if the curve is null.</returns>
        public static double GetCurveLength(Curve curve)
        {
            if (curve == null)
            {
                _logger.LogOperation("TrimExtendHelper.GetCurveLength",
                    "Curve is null - returning 0.0");
                return 0.0;
            }

            try
            {
                double startParam = curve.StartParam;
                double endParam = curve.EndParam;

                // Calculate the actual 3D path length along the curve
                double startDist = curve.GetDistanceAtParameter(startParam);
                double endDist = curve.GetDistanceAtParameter(endParam);
                // Subtracting the start distance keeps the result relative to the curve's own
                // start rather than to distance zero.
                double length = endDist - startDist;

                // The success entry records the type, handle, both parameters and the length for
                // each call.
                _logger.LogOperation("TrimExtendHelper.GetCurveLength", 
                    "Successfully calculated curve length",
                    new Dictionary<string, object>
                    {
                        { "CurveType", curve.GetType().Name },
                        { "CurveHandle", curve.ObjectId.Handle.ToString() },
                        { "StartParam", startParam },
                        { "EndParam", endParam },
                        { "Length", length }
                    });

                return length;
            }
            catch (Exception ex)
            {
                // The null-conditional reads only guard the log entry itself; curve cannot be null
                // here because of the earlier check.
                _logger.LogError("TrimExtendHelper.GetCurveLength",
                    "Error calculating curve length",
                    ex,
                    new Dictionary<string, object>
                    {
                        { "CurveType", curve?.GetType().Name ?? "null" },
                        { "CurveHandle", curve?.ObjectId.Handle.ToString() ?? "null" }
                    });
                return 0.0;
            }
        }
    }
}
