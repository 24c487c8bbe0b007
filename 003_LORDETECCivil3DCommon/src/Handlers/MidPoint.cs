/*
 * Finds points on AutoCAD curves by arc length rather than by parameter: at a given distance, at
 * half the length, and at the middle of a stretch that another curve overlaps. PointAtDistance
 * bisects the parameter range and MidPointByLength builds on it, while the other midpoint methods
 * call GetPointAtDist directly. The Try variants turn any exception into false, leaving their
 * outputs at Origin and zero.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Linq;
using LORDETEC.Civil3D.Common.Types;
using Curve = Autodesk.AutoCAD.DatabaseServices.Curve;
using LORDETEC.Civil3D.Common.Managers;

namespace LORDETEC.Civil3D.Common.Handlers;

public static class MidPoint
{
	/// <summary>
	/// Returns the 3D point at a requested length, measured from the start along the curve.
	/// Also returns the curve parameter (useful for API symmetries).
	/// </summary>
	public static (Point3d point, double param) PointAtDistance(Curve c, double distance, double tol = 1e-9, int maxIter = 64)
	{
		if (c is null) throw new ArgumentNullException(nameof(c));

		double L = c.GetDistanceAtParameter(c.EndParam);          // total length
		if (L <= tol) throw new InvalidOperationException("Curve has zero length.");

		// Clamp request to [0, L]
		double target = Math.Max(0.0, Math.Min(distance, L));

		// Endpoint shortcuts
		double p0 = c.StartParam;
		double p1 = c.EndParam;
		// Requests outside [0, L] are clamped first, so a distance of −5 returns the start point
		// and a distance past L returns the end point without any bisection.
		if (target <= tol) return (c.GetPointAtParameter(p0), p0);
		if (Math.Abs(L - target) <= tol) return (c.GetPointAtParameter(p1), p1);

		// Bisection on parameter to find s(p) == target
		double a = p0, b = p1;
		// This value is returned as-is only when maxIter is zero or negative, giving the parameter
		// midpoint; otherwise each iteration overwrites it.
		double mid = 0.5 * (a + b);

		// Bisection assumes distance grows with parameter. With parameters 0 to 4 on a 100-unit
		// curve of uniform speed and a target of 30, m = 2 gives 50 so b = 2, m = 1 gives 25 so a
		// = 1, and the bracket closes on 1.2.
		for (int iter = 0; iter < maxIter; iter++)
		{
			double m = 0.5 * (a + b);
			double s = c.GetDistanceAtParameter(m);
			if (Math.Abs(s - target) <= tol)
			{
				mid = m; break;
			}

			if (s < target) a = m;   // root is in right half
			else b = m;   // root is in left half

			// If the loop runs out before the tolerance is met, the last midpoint tried is
			// returned rather than an error.
			mid = m; // keep latest
		}

		var ptAtMid = c.GetPointAtParameter(mid);
		return (ptAtMid, mid);
	}

	/// <summary>Returns midpoint measured by *arc length*, not parameter space.</summary>
	public static Point3d GetMidpointByLength(Curve c)
	{
		if (c is null) throw new ArgumentNullException(nameof(c));

		double total = c.GetDistanceAtParameter(c.EndParam);
		// Zero length here is judged against the document-wide point tolerance, not the tol used
		// by PointAtDistance.
		if (total <= DocumentManager.GlobalEqualPointTolerance)
			throw new InvalidOperationException("Curve has zero length.");

		// Holds a distance, half the total length, which is what GetPointAtDist takes.
		double param = total / 2;

		var halfwayPoint = c.GetPointAtDist(param);
		// The point is projected back onto the curve without extending it.
		return c.GetClosestPointTo(halfwayPoint, false);
	}

	/// <summary>
	/// Returns the 3D point at arc-length half, measured from the start along the curve.
	/// </summary>
	public static (Point3d point, double param) MidPointByLength(Curve c, double tol = 1e-9, int maxIter = 64)
	{
		var findPoint = PointAtDistance(c, c.GetDistanceAtParameter(c.EndParam) / 2, tol, maxIter);

		// The point is snapped onto the curve, but the parameter is the one bisection found, not
		// recomputed from the snapped point.
		return (c.GetClosestPointTo(findPoint.point, false), findPoint.param);
	}
	public static bool TryPointAtDistance(Curve c, double distance, out Point3d point, out double param, double tol = 1e-9, int maxIter = 64)
	{
		point = Point3d.Origin;
		param = 0.0;
		try
		{
			(point, param) = PointAtDistance(c, distance, tol, maxIter);

			return true;
		}
		catch { return false; }
	}

	public static bool TryGetMidpointByLength(Entity e, out Point3d pt)
	{
		pt = Point3d.Origin;
		// Non-curve entities return false before any geometry is read.
		if (e is not Curve c) return false;

		try
		{
			double total = c.GetDistanceAtParameter(c.EndParam);
			if (total <= DocumentManager.GlobalEqualPointTolerance)
				return false;

			double midLen = total / 2;

			var halfwayPoint = c.GetPointAtDist(midLen);
			pt = c.GetClosestPointTo(halfwayPoint, false);

			return true;
		}
		catch
		{
			return false;
		}
	}

	public static Point3d GetOverlapMidpointOnOriginalCurve(Curve originalCurve, Curve overlapCurve, double tolerance = 1e-9)
	{
		if (originalCurve is null) throw new ArgumentNullException(nameof(originalCurve));
		if (overlapCurve is null) throw new ArgumentNullException(nameof(overlapCurve));

		var overlapStart = overlapCurve.StartPoint;
		var overlapEnd = overlapCurve.EndPoint;

		var overlapStartOnCurve = originalCurve.GetClosestPointTo(overlapStart, false);
		var overlapEndOnCurve = originalCurve.GetClosestPointTo(overlapEnd, false);

		var overlapStartParam = originalCurve.GetParameterAtPoint(overlapStartOnCurve);
		var overlapEndParam = originalCurve.GetParameterAtPoint(overlapEndOnCurve);
		if (overlapStartParam > overlapEndParam)
		{
			var tmp = overlapStartParam;
			overlapStartParam = overlapEndParam;
			overlapEndParam = tmp;
		}

		// Both projected endpoints become distances along the original curve and are averaged;
		// endpoints at 20 and 60 give a midpoint at distance 40, whichever way the overlap runs.
		var midParam = originalCurve.GetParameterAtDistance((originalCurve.GetDistanceAtParameter(overlapStartParam) + originalCurve.GetDistanceAtParameter(overlapEndParam)) * 0.5);
		var midPoint = originalCurve.GetPointAtParameter(midParam);

		return originalCurve.GetClosestPointTo(midPoint, false);
	}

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
