using System;
using System.Collections.Generic;
using LORDETEC.Civil3D.Common.Cancellation.Checks;
using LORDETEC.Civil3D.Common.Handlers;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Wrappers;
using Utils.CurveUtils;

namespace LORDETEC.Civil3D.Common.Core.PreFileCheck;

/// <summary>
/// Collect + construct read seam of the split chain PreFileCheck copies verbatim
/// (PreFileCheckSplitGeometryService.SplitSharedCurvesAndConstructSubEdges). The creating methods
/// are deliberately not seamed: a recording seam on the copy would validate the copy against
/// itself.
/// </summary>
internal static class PreFileCheckSplitPipeline
{
    /// <summary>
    /// Sub-edges are built in memory only; nothing is written to the drawing database.
    /// </summary>
    private const bool AddToDb = false;

    /// <summary>
    /// Runs collect + construct. Empty when cancelled during collect, mirroring the copy, which
    /// collapses a cancelled collect and a cancelled construct to one sub-edge-less pass.
    /// </summary>
    public static IReadOnlyList<GeometryWrapperBase> BuildSubEdges(
        BlockLotElements elements,
        WorkflowProfiler profiler = null)
    {
        var collect = new PreFileCheckCollectSplitDataHandler(elements);

        // Counters are reset first so the description marked after collect covers this run only.
        Splitter.ResetInstrumentation();
        Splitter.LiveMarkSink = profiler == null
            ? null
            : (System.Action<string>)profiler.Mark;
        try
        {
            using (StartOperation(profiler, "SplitCollect"))
            {
                collect.ExecuteAction();
            }
        }
        finally
        {
            // The sink is cleared in finally so a throwing collect never leaves the profiler
            // attached to the static Splitter.
            Splitter.LiveMarkSink = null;
        }
        profiler?.Mark(Splitter.DescribeInstrumentation());
        // A cancelled collect returns an empty list, the same result as a pass with no shared
        // curves.
        if (ChecksCancellation.IsCancellationRequested())
            return new List<GeometryWrapperBase>();

        var construct = new PreFileCheckConstructSubEdgesHandler(elements)
        {
            SplitInfos = collect.SplitInfos
        };
        using (StartOperation(profiler, "SplitConstruct"))
        {
            construct.ExecuteAction();
        }

        // A null result is turned into an empty list, so callers never see null.
        return construct.SubEdges ?? new List<GeometryWrapperBase>();
    }

    private static IDisposable StartOperation(WorkflowProfiler profiler, string name)
    {
        return profiler != null
            ? profiler.StartOperation(name)
            : (IDisposable)NullScope.Instance;
    }

    /// <summary>
    /// Stands in for a profiler scope so the using blocks work without a profiler.
    /// </summary>
    private sealed class NullScope : IDisposable
    {
        public static readonly NullScope Instance = new();
        public void Dispose() { }
    }
}
