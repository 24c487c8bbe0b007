/*
 * Runs a staged diagnostic that checks whether a selected curve or feature line can pick up
 * elevations from a TIN surface, and writes the whole result as one text report to the debug log.
 * Run opens a single transaction and validates the inputs. It then collects plan-view sample
 * points and passes them through five phases: raw surface queries, feature line creation or reuse,
 * the Civil elevation-assignment call, the production populator, and the property-line sampler.
 * The sample point list and the edge wrapper are the shared state between phases. Phases 3 to 5
 * run in order on the same feature line, so each one sees the elevations left by the one before
 * it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.Civil;
using Autodesk.Civil.DatabaseServices;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Processors;
using LORDETEC.Civil3D.Common.Wrappers;
using ADB = Autodesk.AutoCAD.DatabaseServices;
using AG = Autodesk.AutoCAD.Geometry;
using Utils.FeatureLine;

namespace LORDETEC.Civil3D.Common.Services
{
    /// <summary>
    /// Staged sampler/alignment diagnostics for prop polygon curves vs TIN elevation.
    /// Does not modify the TIN; phase 2 may create a feature line from the curve.
    /// </summary>
    public static class PropertyLineSurfaceProbeService
    {
        /// <summary>
        /// Passed as the layer-name argument to every edge wrapper the probe builds, whichever
        /// branch of CreateProbeEdgeWrapper is taken.
        /// </summary>
        private const string ProbeJsonLayer = "property_line_surface_probe";

        /// <summary>
        /// Returns true only when all five phases have been reached. It returns false on null
        /// inputs, a missing transaction, an entity or surface that cannot be opened, no sample
        /// points, no edge wrapper, no feature line id, or an exception caught below.
        /// </summary>
        public static bool Run(Autodesk.AutoCAD.ApplicationServices.Document doc, ObjectId curveId, ObjectId surfaceId, Editor editor)
        {
            if (doc == null || editor == null)
            {
                return false;
            }

            // Each phase appends to this report. The report goes to the debug log once, just
            // before each exit inside the transaction; the null-input exit logs nothing.
            var report = new StringBuilder();
            report.AppendLine("\n=== Property Line Surface Probe ===");

            // ctx.Complete() is called before every return inside this block, including the
            // failure paths and the path after a caught exception.
            using (TransactionContext ctx = TransactionContext.StartTransaction(doc, "Run"))
            {
                // The transaction is read from the document's TopTransaction rather than from ctx,
                // so this relies on StartTransaction having started one on this document.
                ADB.Transaction tr = doc.TransactionManager.TopTransaction;
                if (tr == null)
                {
                    GradingFeatureLinesLogger.Debug("\n[PROBE] Failed to start transaction.\n");
                    ctx.Complete();
                    return false;
                }

                try
                {
                    // Both objects are opened with "as", so an object of the wrong type comes back
                    // as null and the null checks below handle it. An invalid id makes GetObject
                    // throw, and the catch clauses at the end of Run handle that instead.
                    ADB.Entity ent = tr.GetObject(curveId, OpenMode.ForRead) as ADB.Entity;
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

                    // Built before any phase runs; phases 3 and 4 use it to identify the surface.
                    var surfaceWrapper = new SurfaceWrapper(tin);
                    AppendCurveSummary(report, ent, tr);
                    AppendSurfaceSummary(report, tin);

                    // The same list is used by phase 1 and phase 5, so the P{i} labels in both
                    // sections refer to the same XY locations.
                    List<Point2dWrapper> planPoints = CollectPlanSamplePoints(ent, tr);
                    if (planPoints.Count == 0)
                    {
                        report.AppendLine("No sample points extracted from curve.");
                        GradingFeatureLinesLogger.Debug(report.ToString());
                        ctx.Complete();
                        return false;
                    }

                    // Phase 1 only reports; failed surface queries never stop the run.
                    RunSurfaceOnlyPhase(report, tin, planPoints);

                    // Null when the entity is not a curve or a feature line, or when the polyline
                    // processor produced no wrapper.
                    EdgeWrapperBase edgeWrapper = CreateProbeEdgeWrapper(ent, tr);
                    if (edgeWrapper == null)
                    {
                        report.AppendLine("Could not build edge wrapper for entity type: " + ent.GetType().Name);
                        GradingFeatureLinesLogger.Debug(report.ToString());
                        ctx.Complete();
                        return false;
                    }

                    // Only sources that are not feature lines go through creation, and edgeWrapper
                    // is passed by ref because the creation code may replace it. An existing
                    // feature line is attached directly instead.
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

                    // Phases 3 to 5 need a feature line. Phase 3 reads the id with .Value, so
                    // running the later phases without this check would throw.
                    ObjectId? flId = edgeWrapper.FeatureLineObjectId;
                    if (!flId.HasValue)
                    {
                        report.AppendLine(
                            "\n[PROBE] Stopped: no grading feature line available for elevation tests.");
                        GradingFeatureLinesLogger.Debug(report.ToString());
                        ctx.Complete();
                        return false;
                    }

                    // The order matters: phase 3 writes surface elevations with the Civil call,
                    // phase 4 runs the populator on that same feature line, and phase 5 samples
                    // the result.
                    RunCivilAssignPhase(
                        report, edgeWrapper, surfaceWrapper, tr);
                    RunPopulatorPhase(
                        report, edgeWrapper, surfaceWrapper, tr);
                    RunSamplerPhase(
                        report, edgeWrapper, planPoints, tr);

                    report.AppendLine("\n=== Probe complete ===");
                    GradingFeatureLinesLogger.Debug(report.ToString());
                    ctx.Complete();
                    return true;
                }
                catch (Autodesk.AutoCAD.Runtime.Exception ex)
                {
                    report.AppendLine($"\n[PROBE] Fatal: {ex.GetType().Name}: {ex.Message}");
                    GradingFeatureLinesLogger.Debug(report.ToString());
                }
                catch (COMException cex)
                {
                    report.AppendLine($"\n[PROBE] Fatal: {cex.GetType().Name}: {cex.Message}");
                    GradingFeatureLinesLogger.Debug(report.ToString());
                }
                catch (InvalidOperationException ioEx)
                {
                    report.AppendLine(
                        $"\n[PROBE] Fatal: {ioEx.GetType().Name}: {ioEx.Message}");
                    GradingFeatureLinesLogger.Debug(report.ToString());
                }
                catch (ArgumentException argEx)
                {
                    report.AppendLine(
                        $"\n[PROBE] Fatal: {argEx.GetType().Name}: {argEx.Message}");
                    GradingFeatureLinesLogger.Debug(report.ToString());
                }
                catch (System.Exception ex) when (
                    !Helpers.ExceptionHelper.IsCriticalException(ex))
                {
                    report.AppendLine($"\n[PROBE] Fatal: {ex.GetType().Name}: {ex.Message}");
                    GradingFeatureLinesLogger.Debug(report.ToString());
                }

                // Reached only after one of the catch clauses above.
                ctx.Complete();
            }

            return false;
        }

        /// <summary>
        /// Polylines also report the closed flag and the ring-wrapper decision CurveProcessor would
        /// make; feature lines report a point count; other entities report only type, handle and
        /// layer.
        /// </summary>
        private static void AppendCurveSummary(StringBuilder report, ADB.Entity ent, ADB.Transaction tr)
        {
            report.AppendLine("\n--- Curve ---");
            report.AppendLine($"  Type: {ent.GetType().Name}");
            report.AppendLine($"  Handle: {ent.ObjectId.Handle}");
            report.AppendLine($"  Layer: {ent.Layer}");

            if (ent is Polyline lw)
            {
                report.AppendLine(
                    $"  Vertices: {lw.NumberOfVertices}, Closed flag: {lw.Closed}, Ring wrapper: {CurveProcessor.ComputeUseClosedPolyEdgeWrapperForLwPolyline(lw)}");
            }
            else if (ent is FeatureLine fl)
            {
                // GetPoints may return null, which is reported as zero points.
                AG.Point3dCollection pts = fl.GetPoints(FeatureLinePointType.AllPoints);
                report.AppendLine($"  Feature line points: {pts?.Count ?? 0}");
            }
        }

        /// <summary>
        /// Reading Triangles is guarded so that a surface whose triangles cannot be read is
        /// reported as unavailable and the probe continues. Exception types not listed here go to
        /// Run's handlers.
        /// </summary>
        private static void AppendSurfaceSummary(StringBuilder report, TinSurface tin)
        {
            report.AppendLine("\n--- Surface ---");
            report.AppendLine($"  Name: {tin.Name ?? "(unnamed)"}");
            report.AppendLine($"  Handle: {tin.ObjectId.Handle}");
            try
            {
                report.AppendLine($"  Triangles: {tin.Triangles.Count}");
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                report.AppendLine($"  Triangles: (unavailable: {ex.Message})");
            }
            catch (COMException cex)
            {
                report.AppendLine($"  Triangles: (unavailable: {cex.Message})");
            }
            catch (InvalidOperationException ioEx)
            {
                report.AppendLine($"  Triangles: (unavailable: {ioEx.Message})");
            }
        }

        /// <summary>
        /// Plan-view vertices for phase 1 and the sampler test (2D only).
        /// </summary>
        private static List<Point2dWrapper> CollectPlanSamplePoints(ADB.Entity ent, ADB.Transaction tr)
        {
            // Z values are dropped everywhere in this method. An entity that is not a feature line
            // or curve returns an empty list, which makes Run stop.
            var pts = new List<Point2dWrapper>();

            if (ent is FeatureLine fl)
            {
                AG.Point3dCollection raw = fl.GetPoints(FeatureLinePointType.AllPoints);
                if (raw != null)
                {
                    foreach (AG.Point3d p in raw)
                    {
                        pts.Add(new Point2dWrapper(p.X, p.Y));
                    }
                }

                return pts;
            }

            if (ent is Polyline lw)
            {
                // Only stored vertices are taken, so arc segments of a lightweight polyline add no
                // points between their ends.
                for (int i = 0; i < lw.NumberOfVertices; i++)
                {
                    AG.Point3d p3 = lw.GetPoint3dAt(i);
                    pts.Add(new Point2dWrapper(p3.X, p3.Y));
                }

                return pts;
            }

            // Generic curves give start, then end, then evenly spaced interior points, so the list
            // is not in order along the curve. A closed curve yields the same start and end point
            // twice.
            if (ent is Curve curve)
            {
                pts.Add(new Point2dWrapper(curve.StartPoint.X, curve.StartPoint.Y));
                pts.Add(new Point2dWrapper(curve.EndPoint.X, curve.EndPoint.Y));
                try
                {
                    double len = curve.GetDistanceAtParameter(curve.EndParam);
                    if (len > 0)
                    {
                        // One interior division per 10 units of length, clamped to between 2 and
                        // 20. For a length of 95, 95/10 = 9 segments and 8 interior points about
                        // 10.56 apart, 10 points in all. A length of 5 gives 2 segments and one
                        // midpoint; a length of 500 hits the cap of 20 segments and gives 19
                        // interior points.
                        int segments = System.Math.Min(20, System.Math.Max(2, (int)(len / 10.0)));
                        for (int i = 1; i < segments; i++)
                        {
                            double d = len * i / segments;
                            AG.Point3d p = curve.GetPointAtDist(d);
                            pts.Add(new Point2dWrapper(p.X, p.Y));
                        }
                    }
                }
                catch (Autodesk.AutoCAD.Runtime.Exception)
                {
                    // Coverage arc: endpoints only
                }
                catch (InvalidOperationException)
                {
                    // Coverage arc: endpoints only
                }
            }

            return pts;
        }

        /// <summary>
        /// Queries the TIN directly at each plan point with no feature line involved, so failures
        /// here point to the surface or to the point positions rather than to later code.
        /// </summary>
        private static void RunSurfaceOnlyPhase(
            StringBuilder report, TinSurface tin, List<Point2dWrapper> planPoints)
        {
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
                    // A NaN elevation is counted as a failure in the same way as an exception.
                    // Exception types not caught below go to Run's handlers.
                    if (double.IsNaN(z))
                    {
                        fail++;
                        line = $"  P{i}: FAIL (NaN)";
                    }
                    else
                    {
                        ok++;
                        line = $"  P{i}: OK Z={z:F4} at ({pt.X:F2},{pt.Y:F2})";
                    }
                }
                catch (Autodesk.AutoCAD.Runtime.Exception ex)
                {
                    fail++;
                    line =
                        $"  P{i}: FAIL {ex.Message} at ({pt.X:F2},{pt.Y:F2})";
                }
                catch (COMException cex)
                {
                    fail++;
                    line =
                        $"  P{i}: FAIL {cex.Message} at ({pt.X:F2},{pt.Y:F2})";
                }
                catch (InvalidOperationException ioEx)
                {
                    fail++;
                    line =
                        $"  P{i}: FAIL {ioEx.Message} at ({pt.X:F2},{pt.Y:F2})";
                }
                catch (ArgumentException argEx)
                {
                    fail++;
                    line =
                        $"  P{i}: FAIL {argEx.Message} at ({pt.X:F2},{pt.Y:F2})";
                }

                report.AppendLine(line);
            }

            // For example, 10 points with 3 failures print "7/10 OK, 3 failed." plus the
            // mixed-results hint. All failures give the surface hint, and no failures give no
            // hint.
            report.AppendLine(
                $"  Summary: {ok}/{planPoints.Count} OK, {fail} failed.");
            if (fail > 0 && ok == 0)
            {
                report.AppendLine(
                    "  >> Likely a SURFACE problem (points outside TIN, wrong surface, or empty surface).");
            }
            else if (fail > 0)
            {
                report.AppendLine(
                    "  >> Mixed results: check vertices outside surface boundary or holes in TIN.");
            }
        }

        /// <summary>
        /// The order of the type checks matters because lightweight Polyline and Polyline3d both
        /// derive from Curve and would otherwise fall into the generic PolyEdgeWrapper branch.
        /// </summary>
        private static EdgeWrapperBase CreateProbeEdgeWrapper(
            ADB.Entity ent, ADB.Transaction tr)
        {
            if (ent is FeatureLine fl)
            {
                // An existing feature line is wrapped and attached immediately, so
                // FeatureLineObjectId is already set when Run checks it.
                var fw = new FeatureLineWrapper(fl, ProbeJsonLayer, 0);
                RegisterExistingFeatureLine(fw, fl);
                return fw;
            }

            if (ent is Polyline lw)
            {
                var proc = new CurveProcessor();
                // Collects geometry that ProcessPolyline produces. The probe keeps only the edge
                // wrapper from the out parameter and discards this dictionary.
                var geom =
                    new System.Collections.Generic.Dictionary<
                        string,
                        System.Collections.Generic.List<GeometryWrapperBase>>();
                proc.ProcessPolyline(lw, out EdgeWrapperBase ew, geom,
                    flatten: true, jsonLayerName: ProbeJsonLayer);
                return ew;
            }

            if (ent is Polyline3d pl)
            {
                var proc = new CurveProcessor();
                var geom =
                    new System.Collections.Generic.Dictionary<
                        string,
                        System.Collections.Generic.List<GeometryWrapperBase>>();
                proc.ProcessPolyline3dStandalone(
                    pl, out EdgeWrapperBase ew, geom,
                    flatten: true, jsonLayerName: ProbeJsonLayer);
                return ew;
            }

            if (ent is Curve curve)
            {
                return new PolyEdgeWrapper(curve, true, ProbeJsonLayer);
            }

            return null;
        }

        /// <summary>
        /// Attaches an existing feature line by id and reference without creating anything; later
        /// phases find it through FeatureLineObjectId.
        /// </summary>
        private static void RegisterExistingFeatureLine(
            EdgeWrapperBase edgeWrapper, FeatureLine featureLine)
        {
            edgeWrapper.FeatureLineObjectId = featureLine.ObjectId;
            edgeWrapper.FeatureLineReference = featureLine;
        }

        /// <summary>
        /// When the drawing has sites, the first name in SiteNames is used and replaceOriginal is
        /// passed as true. With no sites, the site is null and replaceOriginal is false.
        /// </summary>
        private static void RunCreateFeatureLinePhase(
            StringBuilder report, ref EdgeWrapperBase edgeWrapper,
            ADB.Transaction tr)
        {
            report.AppendLine(
                "\n--- Phase 2: Create Civil Feature Line (FeatureLineUtils) ---");
            var siteManager = new SiteManager();
            Site site = null;
            if (siteManager.SiteNames != null && siteManager.SiteNames.Count > 0)
            {
                site = siteManager.GetSite(siteManager.SiteNames[0]);
            }

            try
            {
                FeatureLineUtils.CreateFeatureLine(
                    ref edgeWrapper, site, siteManager,
                    replaceOriginal: site != null);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                report.AppendLine(
                    $"  FAIL: {ex.GetType().Name}: {ex.Message}");
                return;
            }
            catch (COMException cex)
            {
                report.AppendLine(
                    $"  FAIL: {cex.GetType().Name}: {cex.Message}");
                return;
            }
            catch (InvalidOperationException ioEx)
            {
                report.AppendLine(
                    $"  FAIL: {ioEx.GetType().Name}: {ioEx.Message}");
                return;
            }
            catch (ArgumentException argEx)
            {
                report.AppendLine(
                    $"  FAIL: {argEx.GetType().Name}: {argEx.Message}");
                return;
            }

            if (edgeWrapper.FeatureLineObjectId.HasValue)
            {
                report.AppendLine(
                    $"  OK — feature line handle {edgeWrapper.FeatureLineObjectId.Value.Handle}");
                // Loads the created feature line's nodes into the wrapper so that the populator
                // and sampler phases work from the new feature line's geometry.
                if (tr.GetObject(
                        edgeWrapper.FeatureLineObjectId.Value,
                        OpenMode.ForRead) is FeatureLine created)
                {
                    edgeWrapper.AddNodesToEdgeFromExistingFeatureLine(created);
                }
            }
            else
            {
                // The null-conditional reads print blank values when the wrapper has no attributes
                // or no creation result.
                OperationResult fr = edgeWrapper.Attributes?.FeatureLineResult;
                report.AppendLine(
                    $"  FAIL — {fr?.ActionResultType}: {fr?.Error ?? fr?.Value}");
                report.AppendLine(
                    "  >> Likely FEATURE LINE CREATION (geometry/site), not surface sampling.");
            }
        }

        /// <summary>
        /// The feature line is opened for write because the Civil call changes its point
        /// elevations. The .Value read is guarded by the HasValue check in Run.
        /// </summary>
        private static void RunCivilAssignPhase(
            StringBuilder report, EdgeWrapperBase edgeWrapper,
            SurfaceWrapper surfaceWrapper,
            ADB.Transaction tr)
        {
            report.AppendLine(
                "\n--- Phase 3: Civil API only (AssignElevationsFromSurface) ---");
            var featureLine =
                tr.GetObject(
                    edgeWrapper.FeatureLineObjectId.Value,
                    OpenMode.ForWrite) as FeatureLine;
            if (featureLine == null)
            {
                report.AppendLine("  FAIL — could not open feature line for write.");
                return;
            }

            try
            {
                // The Civil API call alone, without the production algorithm; checkBInc false
                // skips the BInc check.
                SurfaceUtils.AssignFeatureLineAtElevation(
                    surfaceWrapper.ObjectId, featureLine,
                    checkBInc: false);
                // Prints the Z range right after assignment, so a run of near-zero elevations here
                // can be compared with the phase 1 surface values.
                SummarizeFeatureLineZs(report, featureLine, "  ");
            }
            catch (COMException cex)
            {
                report.AppendLine(
                    $"  FAIL: {cex.GetType().Name}: {cex.Message}");
                report.AppendLine(
                    "  >> Elevation assignment failed at Civil API — often surface ID, FL state, or host interop.");
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                report.AppendLine(
                    $"  FAIL: {ex.GetType().Name}: {ex.Message}");
                report.AppendLine(
                    "  >> Elevation assignment failed at Civil API — often surface ID, FL state, or host interop.");
            }
            catch (InvalidOperationException ioEx)
            {
                report.AppendLine(
                    $"  FAIL: {ioEx.GetType().Name}: {ioEx.Message}");
                report.AppendLine(
                    "  >> Elevation assignment failed at Civil API — often surface ID, FL state, or host interop.");
            }
            catch (ArgumentException argEx)
            {
                report.AppendLine(
                    $"  FAIL: {argEx.GetType().Name}: {argEx.Message}");
                report.AppendLine(
                    "  >> Elevation assignment failed at Civil API — often surface ID, FL state, or host interop.");
            }
        }

        /// <summary>
        /// Works on the same feature line phase 3 has already written, within the probe's
        /// transaction. The Z summary afterwards therefore shows the populator's output on top of
        /// the Civil assignment.
        /// </summary>
        private static void RunPopulatorPhase(
            StringBuilder report, EdgeWrapperBase edgeWrapper,
            SurfaceWrapper surfaceWrapper, ADB.Transaction tr)
        {
            report.AppendLine(
                "\n--- Phase 4: Production algorithm (PiPointsPopulator.AssignElevationFromSurface) ---");
            try
            {
                // Runs in the probe's open transaction with elevations taken from the surface.
                // Failures come back in ElevationResult rather than as exceptions, so that result
                // is printed even when nothing is thrown.
                PiPointsPopulator.AssignElevationFromSurface(
                    edgeWrapper, surfaceWrapper,
                    useExistingTransaction: true, assignElevationsFromSurface: true);
                OperationResult er = edgeWrapper.Attributes?.ElevationResult;
                report.AppendLine(
                    $"  ElevationResult: {er?.ActionResultType} — {er?.Error ?? er?.Value}");
                // The id is checked again after the populator call, which receives the edge
                // wrapper, before the feature line is reopened for the Z summary.
                if (edgeWrapper.FeatureLineObjectId.HasValue)
                {
                    var featureLine =
                        tr.GetObject(
                            edgeWrapper.FeatureLineObjectId.Value,
                            OpenMode.ForRead) as FeatureLine;
                    if (featureLine != null)
                    {
                        SummarizeFeatureLineZs(
                            report, featureLine, "  After populator: ");
                    }
                }

                if (er != null && er.ActionResultType ==
                    Common.Types.ActionResultType.Invalid)
                {
                    report.AppendLine(
                        "  >> Populator marked invalid — compare with Phase 1/3 to see if surface had Z but algorithm rejected.");
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                report.AppendLine(
                    $"  FAIL: {ex.GetType().Name}: {ex.Message}");
                report.AppendLine(
                    "  >> Failure in production populator path (not raw surface sampling).");
            }
            catch (COMException cex)
            {
                report.AppendLine(
                    $"  FAIL: {cex.GetType().Name}: {cex.Message}");
                report.AppendLine(
                    "  >> Failure in production populator path (not raw surface sampling).");
            }
            catch (InvalidOperationException ioEx)
            {
                report.AppendLine(
                    $"  FAIL: {ioEx.GetType().Name}: {ioEx.Message}");
                report.AppendLine(
                    "  >> Failure in production populator path (not raw surface sampling).");
            }
            catch (ArgumentException argEx)
            {
                report.AppendLine(
                    $"  FAIL: {argEx.GetType().Name}: {argEx.Message}");
                report.AppendLine(
                    "  >> Failure in production populator path (not raw surface sampling).");
            }
        }

        /// <summary>
        /// Samples through the edge wrapper at the same plan points as phase 1, so a point that is
        /// OK in phase 1 but fails here points to the sampler or to the feature line geometry.
        /// Exceptions from the sampler are not caught here and end the probe through Run's
        /// handlers.
        /// </summary>
        private static void RunSamplerPhase(
            StringBuilder report, EdgeWrapperBase edgeWrapper,
            List<Point2dWrapper> planPoints,
            ADB.Transaction tr)
        {
            report.AppendLine(
                "\n--- Phase 5: Sync sampler (PropertyLineElevationSampler) ---");
            int ok = 0;
            int fail = 0;
            for (int i = 0; i < planPoints.Count; i++)
            {
                Point2dWrapper pt = planPoints[i];
                bool hit = PropertyLineElevationSampler.TrySampleElevationAtXY(
                    edgeWrapper, pt, tr, out double z);
                if (hit)
                {
                    ok++;
                    report.AppendLine(
                        $"  P{i}: OK Z={z:F4}");
                }
                else
                {
                    fail++;
                    report.AppendLine(
                        $"  P{i}: FAIL at ({pt.X:F2},{pt.Y:F2})");
                }
            }

            report.AppendLine(
                $"  Summary: {ok}/{planPoints.Count} OK, {fail} failed.");
            // Some hits give the offset hint and no hits give the everywhere hint; all hits,
            // including an empty point list, add no hint. For example, 10 points with 0 hits print
            // "0/10 OK, 10 failed." and the everywhere hint.
            if (fail > 0 && ok > 0)
            {
                report.AppendLine(
                    "  >> Sampler/geometry offset — FL may not pass within plan tolerance at some vertices.");
            }
            else if (fail > 0)
            {
                report.AppendLine(
                    "  >> Sampler failed everywhere — check FL nodes vs plan points (algorithm/wrapper).");
            }
        }

        /// <summary>
        /// Reports the point count, the Z range and how many points sit within 1e-6 of zero. For
        /// example, points with Z 0, 12.5 and 13.1 give range [0.0000, 13.1000] and one near-zero
        /// point; a Z of 0.00001 would not count.
        /// </summary>
        private static void SummarizeFeatureLineZs(
            StringBuilder report, FeatureLine featureLine, string prefix)
        {
            AG.Point3dCollection pts =
                featureLine.GetPoints(FeatureLinePointType.AllPoints);
            if (pts == null || pts.Count == 0)
            {
                report.AppendLine($"{prefix}No feature line points.");
                return;
            }

            // Starting at the opposite extremes means the first point sets both bounds; the empty
            // case has already returned, so the sentinels never reach the report.
            double minZ = double.MaxValue;
            double maxZ = double.MinValue;
            int zeroCount = 0;
            foreach (AG.Point3d p in pts)
            {
                if (p.Z < minZ)
                {
                    minZ = p.Z;
                }

                if (p.Z > maxZ)
                {
                    maxZ = p.Z;
                }

                if (System.Math.Abs(p.Z) <= 1e-6)
                {
                    zeroCount++;
                }
            }

            report.AppendLine(
                $"{prefix}FL points: {pts.Count}, Z range [{minZ:F4}, {maxZ:F4}], near-zero Z: {zeroCount}");
        }
    }
}
