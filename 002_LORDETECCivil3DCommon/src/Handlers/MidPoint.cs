using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LORDETEC.Civil3D.Common.Managers;

namespace LORDETEC.Civil3D.Common.Handlers;

using System;

public static class MidPoint
{
	/// <summary>
	/// Returns the exact point at a given distance along <paramref name="c"/>.
	/// The distance is measured from the curve’s start and clamped to [0, length].
	/// </summary>
	public static (Point3d point, double param) PointAtDistance(Curve c, double distance, double tol = 1e-9, int maxIter = 64)
	{
		if (c is null) throw new ArgumentNullException(nameof(c));

		// The length is the distance at EndParam, which assumes distance is measured from
		// StartParam.
		double curveLen = c.GetDistanceAtParameter(c.EndParam);
		if (curveLen <= tol)
			throw new InvalidOperationException("Curve has zero length.");

		// Clamp distance into the valid range.
		double targetDist = Math.Max(0.0, Math.Min(distance, curveLen));

		double paramLo = c.StartParam;
		double paramHi = c.EndParam;

		// Fast trivial cases ── slightly positive vs. exact start/end distances.
		if (targetDist <= tol)
			return (c.GetPointAtParameter(paramLo), paramLo);
		if (Math.Abs(curveLen - targetDist) <= tol)
			return (c.GetPointAtParameter(paramHi), paramHi);

		// ---- Numerical inversion (bisection) ---------------
		double lo = paramLo;
		double hi = paramHi;

		// Initial guess: start with the midpoint of the parameter range
		double param = 0.5 * (lo + hi);

		// Bisection loop ────────────────────────────────────────────────
		for (int iter = 0; iter < maxIter; iter++)
		{
			double guess = 0.5 * (lo + hi);
			double dist = c.GetDistanceAtParameter(guess);

			if (Math.Abs(dist - targetDist) <= tol)
			{
				param = guess;
				break;
			}

			if (dist < targetDist)
				lo = guess;
			else
				hi = guess;

			// If maxIter is reached without getting within tol, the last midpoint tried is
			// returned and no exception is thrown.
			param = guess;            // Closest so far
		}
		// ---------------------------------------------------------------

		return (c.GetPointAtParameter(param), param);
	}

	/// <summary>
	/// Returns the point that lies exactly in the middle of the curve
	/// (measured by arc-length, not by parameter).
	/// </summary>
	public static Point3d GetMidpointByLength(Curve c)
	{
		if (c is null) throw new ArgumentNullException(nameof(c));

		double len = c.GetDistanceAtParameter(c.EndParam);
		// This uses the document's equal-point tolerance, not a tol argument as PointAtDistance
		// does.
		if (len <= DocumentManager.GlobalEqualPointTolerance)
			throw new InvalidOperationException("Curve has zero length.");

		// Distance at which we want the point
		double half = len * 0.5;

		// Get the point on the curve at that distance
		Point3d pt = c.GetPointAtDist(half);

		// Sometimes the point might be extremely close to but not exactly on the
		// curve (floating-point drift).  You can snap it back if needed:
		return c.GetClosestPointTo(pt, false);
	}

	/// <summary>
	/// Returns the exact point at the midpoint of the curve's length.
	/// The distance is measured from the curve's start and clamped to [0, length].
	/// </summary>
	public static (Point3d point, double param) MidPointByLength(Curve c, double tol = 1e-9, int maxIter = 64)
	{
		// The length is read here once and read again inside PointAtDistance. A zero-length curve
		// throws there.
		var result = PointAtDistance(c, c.GetDistanceAtParameter(c.EndParam) * 0.5, tol, maxIter);
		// Only the point is snapped onto the curve; the parameter returned is the unsnapped
		// bisection result.
		return (c.GetClosestPointTo(result.point, false), result.param);
	}

	/// <summary>
	/// Attempts to get the point at a given distance along <paramref name="c"/>.
	/// Returns true if successful, false if an exception is thrown.
	/// </summary>
	public static bool TryPointAtDistance(Curve c, double distance, out Point3d point, out double param, double tol = 1e-9, int maxIter = 64)
	{
		point = Point3d.Origin;
		param = 0.0;

		try
		{
			var result = PointAtDistance(c, distance, tol, maxIter);
			point = result.point;
			param = result.param;
			return true;
		}
		catch
		{
			return false;
		}
	}

	/// <summary>
	/// Attempts to get the midpoint of a curve by length.
	/// Returns true if successful, false if an exception is thrown or the entity is invalid.
	/// </summary>
	public static bool TryGetMidpointByLength(Autodesk.AutoCAD.DatabaseServices.Entity? e, out Point3d pt)
	{
		pt = default;

		if (e is Curve c)
		{
			try
			{
				var len = c.GetDistanceAtParameter(c.EndParam);
				if (len <= DocumentManager.GlobalEqualPointTolerance)
					return false;
				var mid = c.GetPointAtDist(len * 0.5);
				pt = c.GetClosestPointTo(mid, false);
				return true;
			}
			catch
			{
				return false;
			}
		}

		return false;
	}

	/// <summary>
	/// Given two curves that overlap, calculates the midpoint of the overlapping section on the original curve.
	/// This method finds the overlapping segment by projecting the overlap curve's endpoints onto the original curve.
	/// </summary>
	/// <param name="originalCurve">The original curve that was split.</param>
	/// <param name="overlapCurve">The overlapping curve segment (should be a subset of the original curve).</param>
	/// <param name="tolerance">Parameter tolerance for numerical calculations</param>
	/// <returns>The midpoint of the overlap section on the original curve.</returns>
	public static Point3d GetOverlapMidpointOnOriginalCurve(Curve originalCurve, Curve overlapCurve, double tolerance = 1e-9)
	{
		if (originalCurve is null) throw new ArgumentNullException(nameof(originalCurve));
		if (overlapCurve is null) throw new ArgumentNullException(nameof(overlapCurve));

		// Get the start and end points of the overlap curve
		var overlapStart = overlapCurve.StartPoint;
		var overlapEnd = overlapCurve.EndPoint;

		// Find the closest points on the original curve to these overlap endpoints
		var startOnOriginal = originalCurve.GetClosestPointTo(overlapStart, false);
		var endOnOriginal = originalCurve.GetClosestPointTo(overlapEnd, false);

		// Get the parameters for these points on the original curve
		var startParam = originalCurve.GetParameterAtPoint(startOnOriginal);
		var endParam = originalCurve.GetParameterAtPoint(endOnOriginal);

		// Ensure we have the correct order (start param should be less than end param)
		if (startParam > endParam)
		{
			(startParam, endParam) = (endParam, startParam);
		}

		// Calculate the parameter at the midpoint of the overlap section
		var midParam = originalCurve.GetParameterAtDistance((originalCurve.GetDistanceAtParameter(startParam) + originalCurve.GetDistanceAtParameter(endParam)) * 0.5);

		// Get the actual point on the original curve at this parameter
		var midPointOnOriginal = originalCurve.GetPointAtParameter(midParam);

		// Ensure the point is exactly on the curve
		return originalCurve.GetClosestPointTo(midPointOnOriginal, false);
	}

	/// <summary>
	/// Attempts to get the midpoint of an overlapping section on the original curve.
	/// Returns true if successful, false if an exception is thrown.
	/// </summary>
	/// <param name="originalCurve">The original curve that was split.</param>
	/// <param name="overlapCurve">The overlapping curve segment.</param>
	/// <param name="pt">The calculated overlap midpoint.</param>
	/// <param name="tolerance">Parameter tolerance for numerical calculations</param>
	/// <returns>True if the calculation was successful, false otherwise.</returns>
	public static bool TryGetOverlapMidpointOnOriginalCurve(Curve originalCurve, Curve overlapCurve, out Point3d pt, double tolerance = 1e-9)
	{
		pt = Point3d.Origin;

		try
		{
			pt = GetOverlapMidpointOnOriginalCurve(originalCurve, overlapCurve, tolerance);
			return true;
		}
		catch
		{
			return false;
		}
	}
}
