/*
 * Checks the triangle count of each road surface listed in the context and reports oversized or
 * unreadable ones. With no surface ids it returns one not-verified Warning, and with no open top
 * transaction on the active document it only logs and returns nothing. Each valid id is opened for
 * read, counted, and classified by SurfaceSizeMath against the two thresholds. A failure to open
 * or count becomes a Warning rather than stopping the loop. Oversized surfaces are anchored at the
 * centre of their bounding box.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.DatabaseServices;
using LORDETEC.Civil3D.Common.Contracts;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Types;

namespace LORDETEC.Civil3D.Common.Core.PreFileCheck.Rules;

/// <summary>
/// Surface size (triangle count) of the selected road surfaces. A surface at or above the
/// warning threshold gets a Warning, at or above the hard threshold a Hard defect. No selected
/// surface, or a surface that cannot be opened or counted, gets a "not verified" Warning.
/// </summary>
public sealed class SurfaceSizeRule : IPreFileCheckRule
{
    private static readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;

    /// <summary>
    /// Both thresholds go to SurfaceSizeMath.Classify, and the range between them is the Warning
    /// band.
    /// </summary>
    private const long WarningTriangleThreshold = 250_000L;
    private const long HardTriangleThreshold = 1_000_000L;

    public string RuleId => "surface-size";

    /// <summary>
    /// Each defect sets its own severity, so many defects from this rule are Warnings despite this
    /// value.
    /// </summary>
    public PreFileCheckSeverity Severity => PreFileCheckSeverity.Hard;

    public IEnumerable<PreFileCheckDefect> Detect(PreFileCheckContext context)
    {
        var defects = new List<PreFileCheckDefect>();

        // A null context yields no defects, unlike an empty surface list, which yields the
        // not-verified Warning.
        if (context == null)
            return defects;

        if (context.SurfaceIds == null || context.SurfaceIds.Count == 0)
        {
            defects.Add(new PreFileCheckDefect
            {
                RuleId = RuleId,
                Severity = PreFileCheckSeverity.Warning,
                Handle = null,
                X = 0.0,
                Y = 0.0,
                Message = PreFileCheckDefectMessages.SurfaceSizeNotVerified(),
                ErrorType = GradingErrorType.SurfaceSizeNotVerified
            });

            return defects;
        }

        // Surfaces are read through the document's top transaction; skip when none is open.
        Transaction? topTxn = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;

        if (topTxn == null)
        {
            _logger.LogWarning(
                "PreFileCheck.Diag | SurfaceSizeRule skipped — no open transaction",
                string.Empty,
                null);
            return defects;
        }

        foreach (var surfaceId in context.SurfaceIds)
        {
            // Invalid, null or erased ids are skipped silently, with no defect.
            if (!surfaceId.IsValid || surfaceId.IsNull || surfaceId.IsErased)
                continue;

            TinSurface? surface;

            // Any exception while opening is treated like a null result and reported as
            // unreadable, keyed by the surface handle since no name is available yet.
            try
            {
                surface = SurfaceUtils.GetTinSurfaceForRead(topTxn, surfaceId);
            }
            catch (Exception)
            {
                surface = null;
            }

            if (surface == null)
            {
                defects.Add(new PreFileCheckDefect
                {
                    RuleId = RuleId,
                    Severity = PreFileCheckSeverity.Warning,
                    Handle = surfaceId.Handle.ToString(),
                    X = 0.0,
                    Y = 0.0,
                    Message = PreFileCheckDefectMessages.SurfaceUnreadable(surfaceId.Handle.ToString()),
                    ErrorType = GradingErrorType.SurfaceSizeNotVerified
                });

                continue;
            }

            long triangleCount;

            // Only these three exception types map to -1; any other exception from the count
            // propagates out of Detect.
            try
            {
                triangleCount = surface.Triangles.Count;
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                triangleCount = -1L;
            }
            catch (COMException)
            {
                triangleCount = -1L;
            }
            catch (InvalidOperationException)
            {
                triangleCount = -1L;
            }

            string surfaceName = SafeName(surface);

            // -1 marks a count that could not be read; this branch reports it by name, which is
            // empty when the name itself could not be read.
            if (triangleCount < 0)
            {
                defects.Add(new PreFileCheckDefect
                {
                    RuleId = RuleId,
                    Severity = PreFileCheckSeverity.Warning,
                    Handle = surfaceId.Handle.ToString(),
                    X = 0.0,
                    Y = 0.0,
                    Message = PreFileCheckDefectMessages.SurfaceUnreadable(surfaceName),
                    ErrorType = GradingErrorType.SurfaceSizeNotVerified
                });

                continue;
            }

            var verdict = SurfaceSizeMath.Classify(
                triangleCount,
                WarningTriangleThreshold,
                HardTriangleThreshold);

            // Ok covers counts below the warning threshold, so those surfaces produce no defect.
            if (verdict == SurfaceSizeMath.Verdict.Ok)
                continue;

            var (x, y) = SafeCentroid(surface);

            defects.Add(new PreFileCheckDefect
            {
                RuleId = RuleId,
                Severity = verdict == SurfaceSizeMath.Verdict.Hard
                    ? PreFileCheckSeverity.Hard
                    : PreFileCheckSeverity.Warning,
                Handle = surfaceId.Handle.ToString(),
                X = x,
                Y = y,
                Message = verdict == SurfaceSizeMath.Verdict.Hard
                    ? PreFileCheckDefectMessages.SurfaceSizeExceeded(surfaceName, triangleCount)
                    : PreFileCheckDefectMessages.SurfaceSizeWarning(surfaceName, triangleCount),
                ErrorType = GradingErrorType.OversizedSurface
            });
        }

        return defects;
    }

    /// <summary>
    /// Any exception, or a null name, yields an empty string, which the messages show as Surface
    /// alone.
    /// </summary>
    private static string SafeName(TinSurface surface)
    {
        try
        {
            return surface.Name ?? string.Empty;
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    /// <summary>Plan-view center of the surface bounding box, for the defect's X/Y.</summary>
    private static (double x, double y) SafeCentroid(TinSurface surface)
    {
        try
        {
            // Averages the minimum and maximum corners in X and Y, e.g. extents from (0,0) to
            // (100,40) give (50,20); any exception puts the defect at the origin.
            Extents3d extents = surface.GeometricExtents;
            return ((extents.MinPoint.X + extents.MaxPoint.X) / 2.0, (extents.MinPoint.Y + extents.MaxPoint.Y) / 2.0);
        }
        catch (Exception)
        {
            return (0.0, 0.0);
        }
    }
}

/// <summary>
/// The pure threshold verdict for the <c>surface-size</c> rule, split out so the boundary
/// decision is testable without opening a surface.
/// </summary>
public static class SurfaceSizeMath
{
    /// <summary>
    /// Detect turns Hard into a Hard defect and Warning into a Warning defect, and Ok into no
    /// defect.
    /// </summary>
    public enum Verdict
    {
        Ok,
        Warning,
        Hard
    }

    /// <summary>
    /// <paramref name="triangleCount"/> &lt; 0 means "could not be read" and is always
    /// <see cref="Verdict.Ok"/> here — the caller turns that into its own defect.
    /// </summary>
    public static Verdict Classify(long triangleCount, long warningThreshold, long hardThreshold)
    {
        if (triangleCount < 0)
            return Verdict.Ok;
        // The hard check runs first, so a count at or above both thresholds is Hard; with this
        // rule's thresholds 1,000,000 gives Hard, 250,000 Warning and 249,999 Ok.
        if (triangleCount >= hardThreshold)
            return Verdict.Hard;
        if (triangleCount >= warningThreshold)
            return Verdict.Warning;
        return Verdict.Ok;
    }
}
