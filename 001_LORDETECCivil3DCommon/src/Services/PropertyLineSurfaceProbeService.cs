/*
 * Runs a staged diagnostic on one curve and one TIN surface inside a single transaction, so that a
 * grading elevation failure can be traced to the surface, to feature line creation, to elevation
 * assignment or to the sampler. Every phase appends to one shared StringBuilder report, which is
 * written to the grading debug logger once, either at the end or on the first early stop. Plan XY
 * points taken from the curve are used twice: they are queried directly on the surface first and
 * then through the sampler last, so the same P-index lines can be compared. The phases after
 * creation need the edge wrapper to carry a feature line ObjectId, which is set by creation or by
 * registering an existing feature line. Most phases catch their own expected exception types, so a
 * failure is reported in place and does not end the whole probe.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.Civil;
using Autodesk.Civil.DatabaseServices;

using Entity = Autodesk.AutoCAD.DatabaseServices.Entity;

using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Processors;
using LORDETEC.Civil3D.Common.Wrappers;

namespace LORDETEC.Civil3D.Common.Services
{
    /// <summary>
    /// DIAG ONLY — probe for property line grading failures.
    /// Separating: FL create vs sampler vs TIN FindElevation.
    /// </summary>
    public static class PropertyLineSurfaceProbeService
    {
        /// <summary>
        /// Layer name handed to every edge wrapper the probe builds: FeatureLineWrapper, both
        /// CurveProcessor calls and PolyEdgeWrapper.
        /// </summary>
        private const string ProbeJsonLayer = "property_line_surface_probe";

        /// <summary>
        /// Returns true only when every phase has run and the full report has been logged. It
        /// returns false on null arguments, a missing transaction, an unopenable curve, a non-TIN
        /// surface, no sample points, no edge wrapper, no feature line, or a caught exception.
        /// </summary>
        public static bool Run(Document doc, ObjectId curveId, ObjectId surfaceId, Editor editor)
        {
            // Null arguments return before any transaction is opened or any report is logged.
            if (doc == null || editor == null)
                return false;

            StringBuilder report = new StringBuilder();
            report.AppendLine("\n=== Property Line Surface Probe ===");

            // The phases use the document's top transaction, which is expected to be the one this
            // context has just started; all reads and the write in phase 3 happen inside it.
            using (TransactionContext ctx = TransactionContext.StartTransaction(doc, "Run"))
            {
                Transaction tr = doc.TransactionManager.TopTransaction;
                if (tr == null)
                {
                    GradingFeatureLinesLogger.Debug("\n[PROBE] Failed to start transaction.\n");
                    // Complete is called before every exit, early or not, so the context is always
                    // finished the same way.
                    ctx.Complete();
                    return false;
                }

                try
                {
                    // Both objects are opened with "as" casts, so a wrong object type becomes null
                    // instead of throwing. The curve is checked before the surface.
                    Entity ent = tr.GetObject(curveId, OpenMode.ForRead) as Entity;
                    TinSurface tin = tr.GetObject(surfaceId, OpenMode.ForRead) as TinSurface;

                    if (ent == null)
                    {
                        GradingFeatureLinesLogger.Debug("\n[PROBE] Selected curve entity could not be opened.\n");
                        ctx.Complete();
                        return false;
                    }

                    if (tin == null)
                    {
                        GradingFeatureLinesLogger.Debug("\n[PROBE] Selected object is not a TIN surface.\n");
                        ctx.Complete();
                        return false;
                    }

                    // A single SurfaceWrapper is shared by phases 3 and 4, so both assign
                    // elevations from the same surface object.
                    SurfaceWrapper surfaceWrapper = new SurfaceWrapper(tin);

                    AppendCurveSummary(report, ent, tr);
                    AppendSurfaceSummary(report, tin);

                    // The same point list is reused in phase 5, and list index i is the P{i} label
                    // in both phases.
                    List<Point2dWrapper> planPoints = CollectPlanSamplePoints(ent, tr);
                    if (planPoints.Count == 0)
                    {
                        report.AppendLine("No sample points extracted from curve.");
                        GradingFeatureLinesLogger.Debug(report.ToString());
                        ctx.Complete();
                        return false;
                    }

                    // Phase 1 runs before any feature line exists, so its results reflect only the
                    // surface and the plan positions.
                    RunSurfaceOnlyPhase(report, tin, planPoints);

                    // Null here means the entity is neither a FeatureLine nor a Curve, or the
                    // curve processor produced no wrapper.
                    EdgeWrapperBase edgeWrapper = CreateProbeEdgeWrapper(ent, tr);
                    if (edgeWrapper == null)
                    {
                        report.AppendLine("Could not build edge wrapper for entity type: " + ent.GetType().Name);
                        GradingFeatureLinesLogger.Debug(report.ToString());
                        ctx.Complete();
                        return false;
                    }

                    // Only non-feature-line sources go through creation. A FeatureLine source was
                    // already registered in CreateProbeEdgeWrapper, and registering it again
                    // writes the same id and reference.
                    if (!(ent is FeatureLine))
                    {
                        RunCreateFeatureLinePhase(report, ref edgeWrapper, tr);
                    }
                    else
                    {
                        report.AppendLine("\n--- Phase 2: Create Civil Feature Line ---");
                        report.AppendLine("  Skipped (source is already a FeatureLine).");
                        RegisterExistingFeatureLine(edgeWrapper, (FeatureLine)ent);
                    }

                    // Phases 3 to 5 read FeatureLineObjectId.Value without checking it, so the
                    // probe has to stop here if creation left it unset.
                    if (!edgeWrapper.FeatureLineObjectId.HasValue)
                    {
                        report.AppendLine("\n[PROBE] Stopped: no grading feature line available for elevation tests.");
                        GradingFeatureLinesLogger.Debug(report.ToString());
                        ctx.Complete();
                        return false;
                    }

                    // The order matters: phase 3 writes Zs into the feature line, phase 4 reruns
                    // the populator on that same feature line, and phase 5 samples whatever state
                    // those two left behind.
                    RunCivilAssignPhase(report, edgeWrapper, surfaceWrapper, tr);
                    RunPopulatorPhase(report, edgeWrapper, surfaceWrapper, tr);
                    RunSamplerPhase(report, edgeWrapper, planPoints, tr);

                    report.AppendLine("\n=== Probe complete ===");
                    GradingFeatureLinesLogger.Debug(report.ToString());

                    ctx.Complete();
                    return true;
                }
                catch (Autodesk.AutoCAD.Runtime.Exception ex)
                {
                    report.AppendLine("\n[PROBE] Fatal: " + ex.GetType().Name + ": " + ex.Message);
                    GradingFeatureLinesLogger.Debug(report.ToString());
                }
                catch (COMException ex)
                {
                    report.AppendLine("\n[PROBE] Fatal: " + ex.GetType().Name + ": " + ex.Message);
                    GradingFeatureLinesLogger.Debug(report.ToString());
                }
                catch (System.InvalidOperationException ex)
                {
                    report.AppendLine("\n[PROBE] Fatal: " + ex.GetType().Name + ": " + ex.Message);
                    GradingFeatureLinesLogger.Debug(report.ToString());
                }
                catch (System.ArgumentException ex)
                {
                    report.AppendLine("\n[PROBE] Fatal: " + ex.GetType().Name + ": " + ex.Message);
                    GradingFeatureLinesLogger.Debug(report.ToString());
                }
                catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
                {
                    report.AppendLine("\n[PROBE] Fatal: " + ex.GetType().Name + ": " + ex.Message);
                    GradingFeatureLinesLogger.Debug(report.ToString());
                }

                ctx.Complete();
            }

            return false;
        }

        private static void AppendCurveSummary(StringBuilder report, Entity ent, Transaction tr)
        {
            // Writes the entity type, handle and layer. Lightweight polylines also get their
            // vertex count, their Closed flag and the CurveProcessor ring-wrapper decision, so
            // that closure and ring handling can be compared side by side.
            report.AppendLine("\n--- Curve ---");
            report.AppendLine("  Type: " + ent.GetType().Name);
            report.AppendLine(string.Format("  Handle: {0}", ent.ObjectId.Handle));
            report.AppendLine("  Layer: " + ent.Layer);

            if (ent is Polyline lw)
            {
                report.AppendLine(string.Format(
                    "  Vertices: {0}, Closed flag: {1}, Ring wrapper: {2}",
                    lw.NumberOfVertices,
                    lw.Closed,
                    CurveProcessor.ComputeUseClosedPolyEdgeWrapperForLwPolyline(lw)));
            }
            else if (ent is FeatureLine fl)
            {
                Autodesk.AutoCAD.Geometry.Point3dCollection pts =
                    fl.GetPoints(FeatureLinePointType.AllPoints);
                // A null point collection is reported as 0 points.
                report.AppendLine(string.Format("  Feature line points: {0}", pts?.Count ?? 0));
            }
        }

        private static void AppendSurfaceSummary(StringBuilder report, TinSurface tin)
        {
            report.AppendLine("\n--- Surface ---");
            report.AppendLine("  Name: " + (tin.Name ?? "(unnamed)"));
            report.AppendLine(string.Format("  Handle: {0}", tin.ObjectId.Handle));
            // Failures while reading the triangle collection are written into the report instead
            // of aborting. ArgumentException is not caught here and reaches the handlers in Run.
            try
            {
                report.AppendLine(string.Format("  Triangles: {0}", tin.Triangles.Count));
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                report.AppendLine("  Triangles: (unavailable: " + ex.Message + ")");
            }
            catch (COMException ex)
            {
                report.AppendLine("  Triangles: (unavailable: " + ex.Message + ")");
            }
            catch (System.InvalidOperationException ex)
            {
                report.AppendLine("  Triangles: (unavailable: " + ex.Message + ")");
            }
        }

        /// <summary>
        /// Representative plan points — all FL nodes / polyline vertices.
        /// </summary>
        private static List<Point2dWrapper> CollectPlanSamplePoints(Entity ent, Transaction tr)
        {
            // Only XY is kept, and each later phase supplies its own Z. Branch order is
            // FeatureLine, then lightweight Polyline, then any other Curve, which includes
            // Polyline3d. Any other entity yields an empty list, and Run treats that as a stop.
            List<Point2dWrapper> points = new List<Point2dWrapper>();

            if (ent is FeatureLine fl)
            {
                Autodesk.AutoCAD.Geometry.Point3dCollection all =
                    fl.GetPoints(FeatureLinePointType.AllPoints);
                if (all != null)
                {
                    foreach (Autodesk.AutoCAD.Geometry.Point3d p in all)
                    {
                        points.Add(new Point2dWrapper(p.X, p.Y));
                    }
                }

                return points;
            }

            if (ent is Polyline lw)
            {
                for (int i = 0; i < lw.NumberOfVertices; i++)
                {
                    Autodesk.AutoCAD.Geometry.Point3d p = lw.GetPoint3dAt(i);
                    points.Add(new Point2dWrapper(p.X, p.Y));
                }

                return points;
            }

            // Start and end points are added first and interior points after them, so the list is
            // not in path order, and a closed curve gives a duplicated start/end point.
            if (ent is Curve curve)
            {
                points.Add(new Point2dWrapper(curve.StartPoint.X, curve.StartPoint.Y));
                points.Add(new Point2dWrapper(curve.EndPoint.X, curve.EndPoint.Y));

                // If the length or a point lookup throws, the points added so far are kept and the
                // partial list is returned.
                try
                {
                    // The distance at EndParam is the total curve length.
                    double len = curve.GetDistanceAtParameter(curve.EndParam);
                    if (len > 0)
                    {
                        // Uses one interior point per 10 units of length, at least 2 and at most
                        // 20 segments. For example, length 55 gives n=5 and points at 11, 22, 33
                        // and 44; length 15 gives n=2 and one midpoint at 7.5; length 500 is
                        // capped at n=20, giving 19 interior points.
                        int n = Math.Min(20, Math.Max(2, (int)(len / 10.0)));
                        for (int i = 1; i < n; i++)
                        {
                            double d = len * i / n;
                            Autodesk.AutoCAD.Geometry.Point3d p = curve.GetPointAtDist(d);
                            points.Add(new Point2dWrapper(p.X, p.Y));
                        }
                    }
                }
                catch (Autodesk.AutoCAD.Runtime.Exception)
                {
                }
                catch (System.InvalidOperationException)
                {
                }
            }

            return points;
        }

        private static void RunSurfaceOnlyPhase(StringBuilder report, TinSurface tin, List<Point2dWrapper> planPoints)
        {
            // Each point is queried on its own. Both a NaN result and a caught exception count as
            // a failure, so ok plus fail always equals the point count. Exception types not listed
            // here propagate to Run.
            report.AppendLine("\n--- Phase 1: Surface only (TinSurface.FindElevationAtXY) ---");

            int ok = 0;
            int fail = 0;

            for (int i = 0; i < planPoints.Count; i++)
            {
                Point2dWrapper pt = planPoints[i];
                string line;

                try
                {
                    double z = tin.FindElevationAtXY(pt.X, pt.Y);
                    if (double.IsNaN(z))
                    {
                        fail++;
                        line = string.Format("  P{0}: FAIL (NaN)", i);
                    }
                    else
                    {
                        ok++;
                        line = string.Format("  P{0}: OK Z={1:F4} at ({2:F2},{3:F2})", i, z, pt.X, pt.Y);
                    }
                }
                catch (Autodesk.AutoCAD.Runtime.Exception commEx)
                {
                    fail++;
                    line = string.Format("  P{0}: FAIL {1} at ({2:F2},{3:F2})", i, commEx.Message, pt.X, pt.Y);
                }
                catch (COMException commEx)
                {
                    fail++;
                    line = string.Format("  P{0}: FAIL {1} at ({2:F2},{3:F2})", i, commEx.Message, pt.X, pt.Y);
                }
                catch (System.InvalidOperationException ex)
                {
                    fail++;
                    line = string.Format("  P{0}: FAIL {1} at ({2:F2},{3:F2})", i, ex.Message, pt.X, pt.Y);
                }
                catch (System.ArgumentException ex)
                {
                    fail++;
                    line = string.Format("  P{0}: FAIL {1} at ({2:F2},{3:F2})", i, ex.Message, pt.X, pt.Y);
                }

                report.AppendLine(line);
            }

            report.AppendLine(string.Format("  Summary: {0}/{1} OK, {2} failed.", ok, planPoints.Count, fail));

            // All points failing points to the surface itself, some failing points to the boundary
            // or holes, and no failures adds no hint.
            if (fail > 0 && ok == 0)
            {
                report.AppendLine("  >> Likely a SURFACE problem (points outside TIN, wrong surface, or empty surface).");
            }
            else if (fail > 0)
            {
                report.AppendLine("  >> Mixed results: check vertices outside surface boundary or holes in TIN.");
            }
        }

        private static EdgeWrapperBase CreateProbeEdgeWrapper(Entity ent, Transaction tr)
        {
            // FeatureLine is tested first, and Polyline and Polyline3d are tested before the
            // general Curve branch. Because both are Curves, testing them later would send them to
            // a plain PolyEdgeWrapper instead of the curve processor.
            if (ent is FeatureLine fl)
            {
                FeatureLineWrapper wrapper = new FeatureLineWrapper(fl, ProbeJsonLayer);
                RegisterExistingFeatureLine(wrapper, fl);
                return wrapper;
            }

            if (ent is Polyline lw)
            {
                CurveProcessor processor = new CurveProcessor();
                // The dictionary is a local collector that the processor signature requires, and
                // it is discarded after the call.
                Dictionary<string, List<GeometryWrapperBase>> dict =
                    new Dictionary<string, List<GeometryWrapperBase>>();
                processor.ProcessPolyline(lw, out EdgeWrapperBase wrapper, dict, true, ProbeJsonLayer);
                return wrapper;
            }

            if (ent is Polyline3d p3d)
            {
                CurveProcessor processor = new CurveProcessor();
                Dictionary<string, List<GeometryWrapperBase>> dict =
                    new Dictionary<string, List<GeometryWrapperBase>>();
                processor.ProcessPolyline3dStandalone(
                    p3d,
                    out EdgeWrapperBase wrapper,
                    dict,
                    true,
                    ProbeJsonLayer);
                return wrapper;
            }

            if (ent is Curve curve)
            {
                return new PolyEdgeWrapper(curve, true, ProbeJsonLayer);
            }

            return null;
        }

        private static void RegisterExistingFeatureLine(EdgeWrapperBase edgeWrapper, FeatureLine featureLine)
        {
            // The id and the reference are set together. Run and the later phases decide whether a
            // feature line exists by checking the id alone.
            edgeWrapper.FeatureLineObjectId = featureLine.ObjectId;
            edgeWrapper.FeatureLineReference = featureLine;
        }

        /// <summary>
        /// The wrapper is passed by ref because CreateFeatureLine may replace it, and Run continues
        /// with whatever instance comes back.
        /// </summary>
        private static void RunCreateFeatureLinePhase(StringBuilder report, ref EdgeWrapperBase edgeWrapper, Transaction tr)
        {
            report.AppendLine("\n--- Phase 2: Create Civil Feature Line (FeatureLineUtils) ---");

            // The first site name is used when any sites exist. Otherwise the site is null and the
            // last argument is false.
            SiteManager siteManager = new SiteManager();
            Autodesk.Civil.DatabaseServices.Site testSite = null;
            if (siteManager.SiteNames != null && siteManager.SiteNames.Count > 0)
            {
                testSite = siteManager.GetSite(siteManager.SiteNames[0]);
            }

            try
            {
                FeatureLineUtils.CreateFeatureLine(
                    ref edgeWrapper,
                    testSite,
                    siteManager,
                    testSite != null);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                report.AppendLine("  FAIL: " + ex.GetType().Name + ": " + ex.Message);
                // Every handler returns with the id still unset, so Run stops after this phase.
                return;
            }
            catch (COMException ex)
            {
                report.AppendLine("  FAIL: " + ex.GetType().Name + ": " + ex.Message);
                return;
            }
            catch (System.InvalidOperationException ex)
            {
                report.AppendLine("  FAIL: " + ex.GetType().Name + ": " + ex.Message);
                return;
            }
            catch (System.ArgumentException ex)
            {
                report.AppendLine("  FAIL: " + ex.GetType().Name + ": " + ex.Message);
                return;
            }

            if (edgeWrapper.FeatureLineObjectId.HasValue)
            {
                report.AppendLine(string.Format(
                    "  OK — feature line handle {0}",
                    edgeWrapper.FeatureLineObjectId.Value.Handle));

                // On success the created feature line's nodes are loaded into the wrapper, which
                // gives the sampler in phase 5 feature line nodes to work against.
                FeatureLine flCheck = tr.GetObject(edgeWrapper.FeatureLineObjectId.Value, OpenMode.ForRead) as FeatureLine;
                if (flCheck != null)
                {
                    edgeWrapper.AddNodesToEdgeFromExistingFeatureLine(flCheck);
                }
            }
            else
            {
                // On failure the wrapper's FeatureLineResult is reported, and its error text is
                // preferred over its value.
                Dtos.OperationResult fl = edgeWrapper.Attributes?.FeatureLineResult;
                report.AppendLine(string.Format(
                    "  FAIL — {0}: {1}",
                    fl?.ActionResultType,
                    fl?.Error ?? fl?.Value));
                report.AppendLine("  >> Likely FEATURE LINE CREATION (geometry/site), not surface sampling.");
            }
        }

        private static void RunCivilAssignPhase(
            StringBuilder report,
            EdgeWrapperBase edgeWrapper,
            SurfaceWrapper surfaceWrapper,
            Transaction tr)
        {
            report.AppendLine("\n--- Phase 3: Civil API only (AssignElevationsFromSurface) ---");

            // The feature line is opened for write because assigning elevations changes its
            // points. Value is safe to read here only because Run has already checked HasValue.
            FeatureLine fl = tr.GetObject(edgeWrapper.FeatureLineObjectId.Value, OpenMode.ForWrite) as FeatureLine;
            if (fl == null)
            {
                report.AppendLine("  FAIL — could not open feature line for write.");
                return;
            }

            try
            {
                SurfaceUtils.AssignFeatureLineAtElevation(surfaceWrapper.ObjectId, fl, false);
                // The Z summary is written only when the assignment did not throw.
                SummarizeFeatureLineZs(report, fl, "  ");
            }
            catch (COMException ex)
            {
                report.AppendLine("  FAIL: " + ex.GetType().Name + ": " + ex.Message);
                report.AppendLine("  >> Elevation assignment failed at Civil API — often surface ID, FL state, or host interop.");
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                report.AppendLine("  FAIL: " + ex.GetType().Name + ": " + ex.Message);
                report.AppendLine("  >> Elevation assignment failed at Civil API — often surface ID, FL state, or host interop.");
            }
            catch (System.InvalidOperationException ex)
            {
                report.AppendLine("  FAIL: " + ex.GetType().Name + ": " + ex.Message);
                report.AppendLine("  >> Elevation assignment failed at Civil API — often surface ID, FL state, or host interop.");
            }
            catch (System.ArgumentException ex)
            {
                report.AppendLine("  FAIL: " + ex.GetType().Name + ": " + ex.Message);
                report.AppendLine("  >> Elevation assignment failed at Civil API — often surface ID, FL state, or host interop.");
            }
        }

        private static void RunPopulatorPhase(
            StringBuilder report,
            EdgeWrapperBase edgeWrapper,
            SurfaceWrapper surfaceWrapper,
            Transaction tr)
        {
            report.AppendLine("\n--- Phase 4: Production algorithm (PiPointsPopulator.AssignElevationFromSurface) ---");

            try
            {
                // This runs on the same feature line that phase 3 already changed, so the Z
                // summary below shows the populator's output on top of that state.
                global::Utils.FeatureLine.PiPointsPopulator.AssignElevationFromSurface(
                    edgeWrapper,
                    surfaceWrapper,
                    true,
                    true);

                // The populator's outcome is read back from the wrapper's ElevationResult rather
                // than from a return value. When the result is null, the reported fields are
                // empty.
                Dtos.OperationResult elevResult = edgeWrapper.Attributes?.ElevationResult;
                report.AppendLine(string.Format(
                    "  ElevationResult: {0} — {1}",
                    elevResult?.ActionResultType,
                    elevResult?.Error ?? elevResult?.Value));

                if (edgeWrapper.FeatureLineObjectId.HasValue)
                {
                    FeatureLine fl = tr.GetObject(edgeWrapper.FeatureLineObjectId.Value, OpenMode.ForRead) as FeatureLine;
                    if (fl != null)
                    {
                        SummarizeFeatureLineZs(report, fl, "  After populator: ");
                    }
                }

                // An Invalid result next to good Zs in phases 1 or 3 means the surface could
                // answer but the algorithm rejected the result.
                if (elevResult != null && elevResult.ActionResultType == LORDETEC.Civil3D.Common.Types.ActionResultType.Invalid)
                {
                    report.AppendLine("  >> Populator marked invalid — compare with Phase 1/3 to see if surface had Z but algorithm rejected.");
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                report.AppendLine("  FAIL: " + ex.GetType().Name + ": " + ex.Message);
                report.AppendLine("  >> Failure in production populator path (not raw surface sampling).");
            }
            catch (COMException ex)
            {
                report.AppendLine("  FAIL: " + ex.GetType().Name + ": " + ex.Message);
                report.AppendLine("  >> Failure in production populator path (not raw surface sampling).");
            }
            catch (System.InvalidOperationException ex)
            {
                report.AppendLine("  FAIL: " + ex.GetType().Name + ": " + ex.Message);
                report.AppendLine("  >> Failure in production populator path (not raw surface sampling).");
            }
            catch (System.ArgumentException ex)
            {
                report.AppendLine("  FAIL: " + ex.GetType().Name + ": " + ex.Message);
                report.AppendLine("  >> Failure in production populator path (not raw surface sampling).");
            }
        }

        private static void RunSamplerPhase(
            StringBuilder report,
            EdgeWrapperBase edgeWrapper,
            List<Point2dWrapper> planPoints,
            Transaction tr)
        {
            // There is no try/catch in this phase, so any exception from the sampler goes to the
            // handlers in Run and is logged as Fatal along with the report so far.
            report.AppendLine("\n--- Phase 5: Sync sampler (PropertyLineElevationSampler) ---");

            int ok = 0;
            int fail = 0;

            for (int i = 0; i < planPoints.Count; i++)
            {
                // Each plan point is sampled through the edge wrapper and the transaction, and a
                // false return counts as a failure with the point's XY reported.
                if (PropertyLineElevationSampler.TrySampleElevationAtXY(
                    edgeWrapper,
                    planPoints[i],
                    tr,
                    out double z))
                {
                    ok++;
                    report.AppendLine(string.Format("  P{0}: OK Z={1:F4}", i, z));
                }
                else
                {
                    fail++;
                    report.AppendLine(string.Format(
                        "  P{0}: FAIL at ({1:F2},{2:F2})",
                        i,
                        planPoints[i].X,
                        planPoints[i].Y));
                }
            }

            report.AppendLine(string.Format("  Summary: {0}/{1} OK, {2} failed.", ok, planPoints.Count, fail));

            // The diagnosis reads the opposite way from phase 1: some failures point to a plan
            // offset between the feature line and the vertices, and all failing points to the
            // feature line nodes or the wrapper.
            if (fail > 0 && ok > 0)
            {
                report.AppendLine("  >> Sampler/geometry offset — FL may not pass within plan tolerance at some vertices.");
            }
            else if (fail > 0)
            {
                report.AppendLine("  >> Sampler failed everywhere — check FL nodes vs plan points (algorithm/wrapper).");
            }
        }

        /// <summary>
        /// Reports the point count, the Z range and how many Zs are within 1e-6 of zero. For
        /// example, Zs of 0, 12.5 and 0.0000004 give a range of [0.0000, 12.5000] and a near-zero
        /// count of 2.
        /// </summary>
        private static void SummarizeFeatureLineZs(StringBuilder report, FeatureLine featureLine, string prefix)
        {
            Autodesk.AutoCAD.Geometry.Point3dCollection pts =
                featureLine.GetPoints(FeatureLinePointType.AllPoints);

            if (pts == null || pts.Count == 0)
            {
                report.AppendLine(prefix + "No feature line points.");
                return;
            }

            // The min and max start at opposite extremes, so the first point sets both. The
            // non-empty check above keeps these starting values out of the report.
            double minZ = double.MaxValue;
            double maxZ = double.MinValue;
            int zeroCount = 0;

            foreach (Autodesk.AutoCAD.Geometry.Point3d p in pts)
            {
                if (p.Z < minZ) minZ = p.Z;
                if (p.Z > maxZ) maxZ = p.Z;
                if (Math.Abs(p.Z) <= 1e-6) zeroCount++;
            }

            report.AppendLine(string.Format(
                "{0}FL points: {1}, Z range [{2:F4}, {3:F4}], near-zero Z: {4}",
                prefix,
                pts.Count,
                minZ,
                maxZ,
                zeroCount));
        }
    }
}
