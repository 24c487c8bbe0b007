using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using LORDETEC.Civil3D.Common.Contracts;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Types;
using Exception = System.Exception;

namespace LORDETEC.Civil3D.Common.Core.PreFileCheck.Rules
{
    /// <summary>
    /// Hard rule: every right-of-way curve must be covered by the corridor surface — sampled at
    /// <see cref="SampleSpacing"/>, with each uncovered run refined and reported once at its midpoint. Overhangs
    /// shorter than the spacing can fall between samples and go unreported.
    /// </summary>
    public sealed class RightOfWaySurfaceCoverageRule : IPreFileCheckRule
    {
        private static readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;
        private const double SampleSpacing = 5.0;
        private const int MaxSamplesPerCurve = 2000;
        private const int RefineIterations = 12;
        private const double SurfaceEdgeTolerance = 0.01;
        private const int MaxDefects = 500;
        private const string InfoRuleId = "right-of-way-surface-coverage-info";

        public string RuleId => "right-of-way-surface-coverage";

        public PreFileCheckSeverity Severity => PreFileCheckSeverity.Hard;

        public IEnumerable<PreFileCheckDefect> Detect(PreFileCheckContext context)
        {
            var defects = new List<PreFileCheckDefect>();
            if (context?.Elements == null)
            {
                return defects;
            }

            // One entity can appear several times in the elements list; each live ObjectId is probed once.
            var rightOfWays = context.Elements.RightOfAways?.Item1?
                .OfType<EdgeWrapperBase>()
                .Where(edge => edge.ObjectId.IsValid && !edge.ObjectId.IsNull && !edge.ObjectId.IsErased)
                .GroupBy(edge => edge.ObjectId)
                .Select(group => group.First())
                .ToList() ?? new List<EdgeWrapperBase>();

            if (rightOfWays.Count == 0)
            {
                return defects;
            }

            // No combined surface means no corridor to sample — surface the skip rather than declaring coverage.
            ObjectId? surfaceId = context.CombinedSurfaceId;
            if (!surfaceId.HasValue || !surfaceId.Value.IsValid || surfaceId.Value.IsNull || surfaceId.Value.IsErased)
            {
                defects.Add(NotVerified());
                return defects;
            }

            // The rule reads within the caller's top transaction and never opens its own; with
            // none open it returns no defects and no warning defect.
            Transaction transaction = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;
            if (transaction == null)
            {
                _logger.LogWarning("PreFileCheck.Diag | RightOfWaySurfaceCoverageRule skipped — no open transaction");
                return defects;
            }

            TinSurface surface;
            try
            {
                surface = transaction.GetObject(surfaceId.Value, OpenMode.ForRead) as TinSurface;
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                surface = null;
            }

            if (surface == null)
            {
                defects.Add(NotVerified());
                return defects;
            }

            bool truncated = false;
            int probed = 0, skipped = 0;
            foreach (EdgeWrapperBase rightOfWay in rightOfWays)
            {
                Curve curve = transaction.GetObject(rightOfWay.ObjectId, OpenMode.ForRead) as Curve;
                if (curve == null)
                {
                    skipped++;
                    continue;
                }

                if (!PreFileCheckCurveSampling.TryLength(curve, out double length))
                {
                    skipped++;
                    continue;
                }

                // Counts every isUncovered call, refinement included, so probes in the summary
                // exceeds the plain sample count.
                var curveProbes = 0;
                Func<double, bool> isUncovered = distance =>
                {
                    curveProbes++;
                    if (!PreFileCheckCurveSampling.TryPointAt(curve, distance, length, out Point3d point))
                    {
                        // A distance that cannot be mapped to a point is treated as covered, so it
                        // never starts or extends a gap.
                        return false;
                    }

                    // A point inside an exclusion zone is never a gap; elsewhere it is one when the surface has no elevation there.
                    return !context.ExclusionZones.Contains(point.X, point.Y) && !IsOnSurface(surface, point.X, point.Y);
                };

                // Samples are spaced 5.0 apart but capped at 2000, so a curve longer than about
                // 10,000 units is sampled more sparsely than the spacing.
                List<double> samples = PreFileCheckCurveSampling.SampleDistances(curve, length, null, SampleSpacing, MaxSamplesPerCurve);
                // Each run boundary is bisected 12 times, so a boundary lying between samples 5.0
                // apart is located to within about 5.0 / 4096, roughly 0.0012.
                List<CurveSpan> uncoveredSpans = CurveSpanMath.ResolveRuns(samples, isUncovered, RefineIterations);
                if (curve.Closed)
                {
                    // On a closed curve an uncovered run spanning d=0 is two spans to the sampler.
                    uncoveredSpans = CurveSpanMath.JoinAcrossSeam(uncoveredSpans, length, SurfaceEdgeTolerance);
                }

                probed += curveProbes;
                foreach (CurveSpan span in uncoveredSpans)
                {
                    if (defects.Count >= MaxDefects)
                    {
                        truncated = true;
                        break;
                    }

                    // The midpoint uses the wrapped distance so a span joined across the seam is
                    // reported on the curve rather than past its end.
                    if (!PreFileCheckCurveSampling.TryPointAt(curve, PreFileCheckCurveSampling.MidDistance(span, length), length, out Point3d mid))
                    {
                        continue;
                    }

                    defects.Add(new PreFileCheckDefect
                    {
                        RuleId = RuleId,
                        Severity = Severity,
                        Handle = rightOfWay.HandleId,
                        X = mid.X,
                        Y = mid.Y,
                        Message = PreFileCheckDefectMessages.RightOfWayOutsideSurface(CurveSpanMath.WrappedLength(span, length)),
                        ErrorType = GradingErrorType.RightOfWayOutsideSurface,
                        LayerName = LayerManager.RIGHT_OF_WAY_JSON_NAME
                    });
                }

                // The inner break only leaves this curve's spans; this exits the curve loop as
                // well.
                if (truncated)
                {
                    break;
                }
            }

            _logger.LogWarning($"PreFileCheck.Diag | RightOfWaySurfaceCoverageRule rightOfWays={rightOfWays.Count} probes={probed} skipped={skipped} defects={defects.Count} truncated={truncated}");

            return defects;
        }

        private static PreFileCheckDefect NotVerified() => new PreFileCheckDefect
        {
            RuleId = InfoRuleId,
            Severity = PreFileCheckSeverity.Warning,
            Handle = null,
            X = 0,
            Y = 0,
            Message = PreFileCheckDefectMessages.RightOfWayCoverageNotVerified(),
            ErrorType = GradingErrorType.RightOfWayCoverageNotVerified,
            LayerName = LayerManager.RIGHT_OF_WAY_JSON_NAME
        };

        /// <summary>
        /// A point counts as covered when the TIN reports a finite elevation at it or within the surface edge tolerance,
        /// so samples on the corridor boundary read as covered rather than as a tolerance-level false gap.
        /// </summary>
        private static bool IsOnSurface(TinSurface surface, double x, double y)
        {
            if (HasElevation(surface, x, y))
            {
                return true;
            }

            // Four axis-aligned nudges of 0.01 are tried only after the exact point misses, so an
            // interior point costs one surface query.
            return HasElevation(surface, x + SurfaceEdgeTolerance, y)
                || HasElevation(surface, x - SurfaceEdgeTolerance, y)
                || HasElevation(surface, x, y + SurfaceEdgeTolerance)
                || HasElevation(surface, x, y - SurfaceEdgeTolerance);
        }

        private static bool HasElevation(TinSurface surface, double x, double y)
        {
            try
            {
                double elevation = surface.FindElevationAtXY(x, y);
                // NaN and infinite elevations both count as no coverage, and so does any exception
                // the surface throws.
                return !double.IsNaN(elevation) && !double.IsInfinity(elevation);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// A portion of a sampled curve: uncovered samples at each end refined toward the coverage boundary. Distances are
    /// unwrapped along the direction of travel, so a span can run past the parameter length (see
    /// <see cref="CurveSpanMath.WrappedLength"/>).
    /// </summary>
    public struct CurveSpan
    {
        public double StartDistance;
        public double EndDistance;

        /// <summary>
        /// For a run carried past the seam EndDistance exceeds the curve length, so Length can be
        /// larger than the in-curve distance between the two ends without wrapping.
        /// </summary>
        public double Length => EndDistance - StartDistance;

        public double MidDistance => (StartDistance + EndDistance) / 2.0;
    }
}
