/*
 * Compares grading-limit feature lines before and after an export and writes the result as an HTML
 * report. CaptureBeforeExport stores a snapshot of each line's elevation points under the export
 * name. VerifyAfterExport takes that snapshot out, re-reads the same handles and pairs points by
 * handle and index. It then gives each point to the first surface whose vertex lookup succeeds and
 * turns the rows into pass/fail chips for the report. Both calls share _baselines, so a capture
 * must precede a verify with the same name, and both do nothing while
 * ExportVisualCheckOptions.Enabled is false.
 */
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil;
using Autodesk.Civil.DatabaseServices;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Loggers;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using static LORDETEC.Civil3D.Common.ModelContracts;
using BlockLots = LORDETEC.Civil3D.Common.Dtos.BlockLots;

namespace LORDETEC.Civil3D.Common.Commands
{
    /// <summary>
    /// One instance carries state between the two public calls: the baseline captured before an
    /// export is held in this object until the matching verify consumes it.
    /// </summary>
    internal sealed class ExportVisualCheckAdapter : IExportVisualCheckService
    {
        /// <summary>
        /// Serves both as the XYZ tolerance for calling two points equal and as the minimum span in
        /// the schematic, so a flat or vertical run never divides by zero.
        /// </summary>
        private const double PointTolerance = 0.000001;
        /// <summary>
        /// Per-axis XY distance allowed between a grading-limit point and the vertex the surface
        /// returns for it; a point at (100.000, 200.000) with a vertex at (100.005, 199.998) counts
        /// as included.
        /// </summary>
        private const double SurfaceHitTolerance = 0.01;
        /// <summary>
        /// This text is the default SurfaceLabel of every row and the label given to rows no
        /// surface could answer for; the palette colors it grey and the surface count in the report
        /// excludes it.
        /// </summary>
        private const string UncoveredLabel = "Not covered by any surface";
        /// <summary>
        /// Schematic sizes are in SVG viewBox units; the width is fixed and only the height adapts
        /// to the drawing's proportions.
        /// </summary>
        private const int SchematicWidth = 1040;
        private const int SchematicMinHeight = 360;
        private const int SchematicMaxHeight = 900;
        private const int SchematicPadding = 44;
        /// <summary>
        /// Both thresholds are 150, so point numbers are shown exactly when the map is not dense;
        /// changing one without the other decouples labeling from marker size.
        /// </summary>
        private const int MaxNumberedPoints = 150;
        private const int DenseThreshold = 150;
        /// <summary>
        /// Colors for zone surfaces, handed out in order of first appearance; a seventh zone reuses
        /// the first color.
        /// </summary>
        private static readonly string[] ZonePalette = new[] { "#8e44ad", "#e67e22", "#16a085", "#2980b9", "#d35400", "#7f8c8d" };

        /// <summary>
        /// Keyed by export name with null mapped to the empty string; a second capture under the
        /// same name overwrites the first, and each entry is removed when verified.
        /// </summary>
        private readonly Dictionary<string, List<GradingLimitSnapshot>> _baselines = new Dictionary<string, List<GradingLimitSnapshot>>();

        public void CaptureBeforeExport(string exportName, BlockLots blockLots)
        {
            if (!ExportVisualCheckOptions.Enabled)
                return;

            // A null blockLots or null handle list yields an empty snapshot rather than an
            // exception.
            _baselines[exportName ?? string.Empty] =
                ReadGradingLimitLines(blockLots?.LimitOfGradeHandles);
        }

        public void VerifyAfterExport(string exportName, BlockLots blockLots, CadEntityHandle mainSurfaceId, bool expectMainSurface)
        {
            if (!ExportVisualCheckOptions.Enabled)
                return;

            // The key must be normalized exactly as in CaptureBeforeExport or the baseline will
            // not be found.
            var key = exportName ?? string.Empty;
            // With no baseline the comparison has no rows, so the "unchanged" chip fails instead
            // of passing vacuously.
            if (!_baselines.TryGetValue(key, out var before))
                before = new List<GradingLimitSnapshot>();
            // Removing the entry stops a later verify without a fresh capture from comparing
            // against stale points.
            _baselines.Remove(key);

            var after = ReadGradingLimitLines(blockLots?.LimitOfGradeHandles);
            var surfaces = new List<(string Label, ObjectId Id)>();
            // The main surface is listed first so it gets first claim on every point; a handle
            // whose Tag is not an ObjectId becomes ObjectId.Null and is skipped during ownership.
            // The label must match the literal checked in BuildSurfacePalette.
            if (expectMainSurface) surfaces.Add(("Lot-set surface", mainSurfaceId.Tag is ObjectId objectId ? objectId : ObjectId.Null));
            // Zone surfaces are numbered from 1 in list order, and these labels are how chips and
            // colors find their rows later.
            if (ZoneStateManager.ZoneSurfaces.TryGetValue(key, out var zoneIds))
                for (int i = 0; i < zoneIds.Count; i++) surfaces.Add(($"Zone surface {i + 1}", zoneIds[i].Tag is ObjectId id_ ? id_ : ObjectId.Null));

            // The steps depend on each other: rows must exist before surfaces can claim them, and
            // chips read the ownership results.
            var lineIssues = new List<string>();
            var rows = BuildComparisonRows(before, after, lineIssues);
            AssignSurfaceOwnership(rows, surfaces);
            var chips = BuildSummaryChips(rows, lineIssues, surfaces);
            SaveReport(exportName, chips, lineIssues, rows);
        }

        /// <summary>
        /// Handles that do not resolve, or yield the null fallback from WithObject, are skipped
        /// silently, so a deleted line simply has no after snapshot and is reported as no longer
        /// resident.
        /// </summary>
        private static List<GradingLimitSnapshot> ReadGradingLimitLines(List<string> handles)
        {
            var snapshots = new List<GradingLimitSnapshot>();
            foreach (var handleText in handles ?? new List<string>())
            {
                if (!ObjectHelpers.TryGetObjectIdFromHandle(handleText, out ObjectId id)) continue;
                var snapshot = ObjectHelpers.WithObject(id, OpenMode.ForRead, (FeatureLine fl) =>
                {
                    // The point collection is disposed when the lambda exits; only elevation
                    // points are read, so the comparison covers those alone.
                    using var points = fl.GetPoints(FeatureLinePointType.ElevationPoint);
                    var values = new List<Point3d>();
                    // A null collection is treated as having zero points.
                    for (int i = 0; i < (points?.Count ?? 0); i++) values.Add(points[i]);
                    // A line counts as closed when its first and last points coincide within
                    // tolerance; one or zero points is never closed.
                    bool closed = values.Count > 1 && values[0].IsEqualTo(values[values.Count - 1], new Tolerance(PointTolerance, PointTolerance));
                    return new GradingLimitSnapshot(handleText, fl.Layer, closed, values);
                }, null);
                if (snapshot != null) snapshots.Add(snapshot);
            }
            return snapshots;
        }

        /// <summary>
        /// Only lines present before the export produce rows; lines that appear only afterwards are
        /// ignored. Layer, closure and point-count changes go to lineIssues, and a count change,
        /// say 12 to 13 points, stops that line from producing rows at all.
        /// </summary>
        private static List<ComparisonRow> BuildComparisonRows(List<GradingLimitSnapshot> before, List<GradingLimitSnapshot> after, List<string> lineIssues)
        {
            var rows = new List<ComparisonRow>();
            foreach (var beforeLine in before)
            {
                // Lines are matched by exact handle text.
                var afterLine = after.FirstOrDefault(x => x.Handle == beforeLine.Handle);
                if (afterLine == null)
                {
                    lineIssues.Add($"Handle {beforeLine.Handle}: no longer resident after export.");
                    continue;
                }
                // Layer names are compared ignoring case, so a change only in letter case is not
                // reported.
                if (!string.Equals(afterLine.Layer, beforeLine.Layer, StringComparison.OrdinalIgnoreCase))
                    lineIssues.Add($"Handle {beforeLine.Handle}: layer changed \"{beforeLine.Layer}\" -> \"{afterLine.Layer}\".");
                if (afterLine.Closed != beforeLine.Closed) lineIssues.Add($"Handle {beforeLine.Handle}: open/closed condition changed.");
                if (afterLine.Points.Count != beforeLine.Points.Count)
                {
                    lineIssues.Add($"Handle {beforeLine.Handle}: point count changed {beforeLine.Points.Count} -> {afterLine.Points.Count}.");
                    continue;
                }
                // Points are paired by position, so reordered vertices count as changed even when
                // the same set of locations remains.
                for (int i = 0; i < afterLine.Points.Count; i++)
                    rows.Add(new ComparisonRow(beforeLine.Handle, i, beforeLine.Points[i], afterLine.Points[i],
                        afterLine.Points[i].IsEqualTo(beforeLine.Points[i], new Tolerance(PointTolerance, PointTolerance))));
            }
            return rows;
        }

        /// <summary>
        /// A row belongs to the first surface whose lookup does not throw, even when the returned
        /// vertex is far away; it is then marked not included and is not offered to later surfaces.
        /// Only rows whose lookup throws move on.
        /// </summary>
        private static void AssignSurfaceOwnership(List<ComparisonRow> rows, List<(string Label, ObjectId Id)> surfaces)
        {
            // Works on a copy so removing claimed rows never alters the caller's list.
            var remaining = rows.ToList();
            foreach (var (label, id) in surfaces)
            {
                if (remaining.Count == 0) break;
                // A null surface id is skipped and all remaining rows stay available to the next
                // surface.
                if (id.IsNull) continue;
                var stillRemaining = new List<ComparisonRow>();
                ObjectHelpers.WithObject(id, OpenMode.ForRead, (TinSurface surface) =>
                {
                    foreach (var row in remaining)
                    {
                        try
                        {
                            // Any exception from the vertex lookup leaves the row unclaimed for
                            // the next surface. A vertex at (100.5, 200) for a point at (100, 200)
                            // fails the 0.01 check but still claims the row.
                            var location = surface.FindVertexAtXY(row.After.X, row.After.Y).Location;
                            row.SurfaceLabel = label;
                            row.IncludedInSurface = Math.Abs(location.X - row.After.X) <= SurfaceHitTolerance && Math.Abs(location.Y - row.After.Y) <= SurfaceHitTolerance;
                        }
                        catch { stillRemaining.Add(row); }
                    }
                    return true;
                }, false);
                remaining = stillRemaining;
            }
            // Rows that no surface could answer for are reported as uncovered and not included.
            foreach (var row in remaining) { row.SurfaceLabel = UncoveredLabel; row.IncludedInSurface = false; }
        }

        /// <summary>
        /// The first chip needs no line issues, at least one row and every row unchanged. A surface
        /// gets its own chip only when it owns at least one row; for example, Zone surface 1 owning
        /// two rows with one not included yields a failing chip.
        /// </summary>
        private static List<(string Label, bool Pass)> BuildSummaryChips(List<ComparisonRow> rows, List<string> lineIssues, List<(string Label, ObjectId Id)> surfaces)
        {
            var chips = new List<(string Label, bool Pass)>
            {
                ("Grading limit unchanged by export", lineIssues.Count == 0 && rows.Count > 0 && rows.All(r => r.Unchanged))
            };
            foreach (var (label, _) in surfaces)
            {
                var ownedRows = rows.Where(r => r.SurfaceLabel == label).ToList();
                if (ownedRows.Count > 0) chips.Add(($"{label} includes grading limit", ownedRows.All(r => r.IncludedInSurface)));
            }
            return chips;
        }

        private static void SaveReport(string exportName, List<(string Label, bool Pass)> chips, List<string> lineIssues, List<ComparisonRow> rows)
        {
            // Any failure is logged and swallowed, so a report that cannot be written never
            // interrupts the export.
            try
            {
                // With no active document the name is null, and SafeFileName turns it into
                // "UnknownDrawing".
                string dwgName = Path.GetFileNameWithoutExtension(Application.DocumentManager.MdiActiveDocument?.Name);
                string safeDwgName = SafeFileName(dwgName);
                // Each drawing gets its own folder so reports from a long session stay easy to find.
                string drawingFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", safeDwgName);
                Directory.CreateDirectory(drawingFolder);
                // The timestamp has one-second resolution, so two reports for the same export
                // within one second share a path and the later one overwrites.
                string path = Path.Combine(drawingFolder, $"ExportVisualCheck_{SafeFileName(exportName)}_{DateTime.Now:yyyyMMdd_HHmmss}.html");
                File.WriteAllText(path, BuildHtml(exportName, safeDwgName, chips, lineIssues, rows));
            }
            catch (Exception ex) { WebView2InitLogger.Instance.LogMessage($"\n[ExportVisualCheck] Failed to save report: {ex.Message}"); }
        }

        /// <summary>
        /// Blank input becomes "UnknownDrawing"; every character invalid in a file name is replaced
        /// with an underscore.
        /// </summary>
        private static string SafeFileName(string value)
        {
            string result = string.IsNullOrWhiteSpace(value) ? "UnknownDrawing" : value;
            foreach (char c in Path.GetInvalidFileNameChars()) result = result.Replace(c, '_');
            return result;
        }

        private static string BuildHtml(string exportName, string dwgName, List<(string Label, bool Pass)> chips, List<string> lineIssues, List<ComparisonRow> rows)
        {
            // The overall verdict requires every chip to pass, including the per-surface chips.
            bool overallPass = chips.All(c => c.Pass);
            int passedCount = chips.Count(c => c.Pass);
            var sb = new System.Text.StringBuilder();

            // -- page head + styles --------------------------------------------------------
            sb.Append("<!DOCTYPE html><html><head><meta charset='utf-8'><title>Export Visual Check</title><style>");
            sb.Append(@"
*{box-sizing:border-box;}
body{font-family:'Segoe UI',system-ui,Arial,sans-serif;background:#eef1f5;margin:0;padding:0;color:#20293a;}
.page{max-width:1280px;margin:0 auto;padding:32px 32px 56px;}
.header{background:linear-gradient(135deg,#2f3b52,#1c2536);border-radius:14px;padding:24px 28px;color:#fff;
    box-shadow:0 6px 18px rgba(28,37,54,.25);margin-bottom:24px;}
.header h1{margin:0 0 6px;font-size:24px;font-weight:600;letter-spacing:.2px;}
.header .meta{color:#c3cbdb;font-size:13px;}
.stat-row{display:flex;gap:12px;margin-top:16px;flex-wrap:wrap;}
.stat-chip{background:rgba(255,255,255,.08);border:1px solid rgba(255,255,255,.14);border-radius:10px;
    padding:8px 14px;font-size:13px;color:#e7ebf3;}
.stat-chip b{font-size:15px;}
.stat-chip.pass{background:rgba(46,204,113,.16);border-color:rgba(46,204,113,.35);}
.stat-chip.fail{background:rgba(231,76,60,.18);border-color:rgba(231,76,60,.4);}
.card{background:#fff;border-radius:14px;box-shadow:0 2px 10px rgba(31,41,51,.08);padding:20px 24px;
    border:1px solid #eef0f3;border-top:4px solid #ccc;}
.card.pass{border-top-color:#2ecc71;}
.card.fail{border-top-color:#e74c3c;}
.card .title{display:flex;align-items:center;gap:10px;font-weight:600;font-size:16px;margin-bottom:8px;color:#182130;}
.badge{width:28px;height:28px;border-radius:50%;display:flex;align-items:center;justify-content:center;
    font-size:15px;color:#fff;flex:none;}
.badge.pass{background:#2ecc71;}
.badge.fail{background:#e74c3c;}
.detail{color:#5c6b7d;font-size:13px;margin-bottom:6px;line-height:1.4;}
ul.issues{margin:8px 0 0;padding-left:18px;color:#c0392b;font-size:12px;line-height:1.6;}
.points{max-height:320px;overflow-y:auto;margin-top:12px;border:1px solid #eef0f3;border-radius:8px;}
table.points-table{width:100%;border-collapse:collapse;font-size:11px;white-space:nowrap;}
table.points-table th{position:sticky;top:0;background:#f4f6f9;text-align:left;padding:6px 10px;color:#5c6b7d;z-index:1;}
table.points-table th.grp{text-align:center;background:#eef1f6;}
table.points-table td{padding:4px 10px;border-top:1px solid #f2f4f7;}
table.points-table tr:nth-child(even) td{background:#fafbfc;}
table.points-table td.ok{color:#1b8a3d;}
table.points-table td.bad{color:#c0392b;font-weight:600;}
table.points-table td.sep{border-left:2px solid #eceff1;}
table.points-table td.bg-ok{background:#e3f9e5;}
table.points-table td.bg-bad{background:#fde8e8;}
table.points-table tr:nth-child(even) td.bg-ok{background:#daf5dd;}
table.points-table tr:nth-child(even) td.bg-bad{background:#fbdbdb;}
.schematic{background:#fbfcfe;border:1px solid #eef0f3;border-radius:10px;margin-top:12px;padding:10px;max-width:1100px;
    margin-left:auto;margin-right:auto;}
.schematic svg{display:block;width:100%;height:auto;}
.schematic .cap{font-size:12px;color:#9aa5b1;text-align:center;padding:6px 0 0;}
.legend{display:flex;gap:18px;justify-content:center;font-size:12px;color:#5c6b7d;padding-top:8px;flex-wrap:wrap;}
.legend span{display:inline-flex;align-items:center;gap:6px;}
.legend i{width:14px;height:14px;border-radius:50%;display:inline-block;}
");
            sb.Append("</style></head><body><div class='page'>");

            // -- header banner -------------------------------------------------------------
            sb.Append("<div class='header'><h1>Export Visual Check</h1>");
            sb.Append($"<div class='meta'>Drawing: {WebEscape(dwgName)} &nbsp;|&nbsp; Export: {WebEscape(exportName)} &nbsp;|&nbsp; {DateTime.Now:g}</div>");
            sb.Append("<div class='stat-row'>");
            sb.Append($"<div class='stat-chip {(overallPass ? "pass" : "fail")}'><b>{passedCount}/{chips.Count}</b> checks passed</div>");
            foreach (var (label, pass) in chips)
            {
                string cls = pass ? "pass" : "fail";
                string glyph = pass ? "&#10003;" : "&#10007;";
                sb.Append($"<div class='stat-chip {cls}'>{glyph} {WebEscape(label)}</div>");
            }
            sb.Append("</div></div>");

            // -- comparison panel ----------------------------------------------------------
            var surfaceLabels = rows.Select(r => r.SurfaceLabel).Where(l => l != null).Distinct().ToList();
            var palette = BuildSurfacePalette(surfaceLabels);

            // The comparison card's badge follows the overall verdict, not only the first chip.
            bool limitPass = overallPass;
            string limitCls = limitPass ? "pass" : "fail";
            string limitGlyph = limitPass ? "&#10003;" : "&#10007;";
            sb.Append($"<div class='card {limitCls}'><div class='title'><span class='badge {limitCls}'>{limitGlyph}</span>Grading limit comparison (before vs. after export)</div>");
            // Counts distinct handles among the rows, so lines that lost or gained points are not
            // included in the line count.
            sb.Append($"<div class='detail'>{rows.Count} point(s) across {rows.Select(r => r.Handle).Distinct().Count()} grading-limit line(s), checked against {surfaceLabels.Count(l => l != UncoveredLabel)} surface(s).</div>");

            if (lineIssues.Count > 0)
            {
                sb.Append("<ul class='issues'>");
                foreach (var issue in lineIssues.Take(10)) sb.Append($"<li>{WebEscape(issue)}</li>"); // keep the report bounded
                // Reports how many issues were cut off by the ten-item limit.
                if (lineIssues.Count > 10) sb.Append($"<li>... and {lineIssues.Count - 10} more.</li>");
                sb.Append("</ul>");
            }

            // Schematic, legend and table appear only when rows exist; the schematic itself also
            // needs at least two points.
            if (rows.Count > 0)
            {
                // Schematic first: a real-proportions map of the grading limit colored by owning surface.
                sb.Append(BuildSchematicSvg(rows, palette));

                sb.Append("<div class='legend'>");
                foreach (var label in surfaceLabels)
                {
                    // Labels missing from the palette fall back to the same grey as uncovered
                    // points.
                    string swatch = palette.TryGetValue(label, out var c) ? c : "#95a5a6";
                    sb.Append($"<span><i style='background:{swatch}'></i>{WebEscape(label)}</span>");
                }
                sb.Append("<span>&#10003; unchanged &amp; in its surface</span>");
                sb.Append("<span>&#10007; changed or missing from its surface</span>");
                sb.Append("</div>");

                // Per-point detail table, kept after the schematic.
                sb.Append("<div class='points'><table class='points-table'><thead><tr>");
                sb.Append("<th>#</th><th>Surface</th>");
                sb.Append("<th class='grp' colspan='3'>Before export (X, Y, Z)</th>");
                sb.Append("<th class='grp' colspan='3'>After export (X, Y, Z)</th>");
                sb.Append("<th>Unchanged</th><th>In surface</th></tr></thead><tbody>");
                for (int i = 0; i < rows.Count; i++)
                {
                    var r = rows[i];
                    string rowCls = r.Unchanged ? "ok" : "bad";
                    string surfaceCls = r.IncludedInSurface ? "ok" : "bad";
                    string glyph = r.Unchanged ? "&#10003;" : "&#10007;";
                    string surfaceGlyph = r.IncludedInSurface ? "&#10003;" : "&#10007;";
                    string bgCls = r.Unchanged ? "bg-ok" : "bg-bad";
                    // Numbers come from list position, the same index the schematic labels use, so
                    // table rows and map markers line up.
                    sb.Append($"<tr><td>{i + 1}</td><td>{WebEscape(r.SurfaceLabel)}</td>");
                    // Table values use the current culture for display; only the SVG coordinates
                    // need invariant formatting.
                    sb.Append($"<td class='sep {bgCls}'>{r.Before.X:0.###}</td><td class='{bgCls}'>{r.Before.Y:0.###}</td><td class='{bgCls}'>{r.Before.Z:0.###}</td>");
                    sb.Append($"<td class='sep {bgCls}'>{r.After.X:0.###}</td><td class='{bgCls}'>{r.After.Y:0.###}</td><td class='{bgCls}'>{r.After.Z:0.###}</td>");
                    sb.Append($"<td class='sep {rowCls}'>{glyph}</td>");
                    sb.Append($"<td class='{surfaceCls}'>{surfaceGlyph}</td></tr>");
                }
                sb.Append("</tbody></table></div>");
            }
            sb.Append("</div>");

            sb.Append("</div></body></html>");
            return sb.ToString();
        }

        /// <summary>
        /// Escapes the three characters that would break HTML text content; null becomes an empty
        /// string.
        /// </summary>
        private static string WebEscape(string value) => (value ?? string.Empty).Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");

        /// <summary>
        /// Colors follow the labels' order of first appearance, not zone numbers: if only Zone
        /// surface 2 and 3 own rows, they take the first and second palette colors.
        /// </summary>
        private static Dictionary<string, string> BuildSurfacePalette(List<string> labels)
        {
            var map = new Dictionary<string, string>();
            int zonePaletteIndex = 0;
            foreach (var label in labels)
            {
                if (label == UncoveredLabel) map[label] = "#95a5a6";
                else if (label == "Lot-set surface") map[label] = "#3b82f6";
                else { map[label] = ZonePalette[zonePaletteIndex % ZonePalette.Length]; zonePaletteIndex++; }
            }
            return map;
        }

        /// <summary>
        /// Fits the after-export points into a fixed-width viewBox. With spans of 100 by 50, scale
        /// = 952/100 = 9.52 and height = 50 * 9.52 + 88 = 564. With spans of 100 by 200 the height
        /// would be 1992, so it is clamped to 900, scale drops to 812/200 = 4.06 and the drawing
        /// uses 406 units of the width.
        /// </summary>
        private static string BuildSchematicSvg(List<ComparisonRow> rows, Dictionary<string, string> palette)
        {
            // A single point cannot define a span to scale, so nothing is drawn.
            if (rows.Count < 2) return string.Empty;

            double minX = rows.Min(r => r.After.X), maxX = rows.Max(r => r.After.X);
            double minY = rows.Min(r => r.After.Y), maxY = rows.Max(r => r.After.Y);
            double spanX = Math.Max(maxX - minX, PointTolerance), spanY = Math.Max(maxY - minY, PointTolerance);
            const int padding = SchematicPadding;
            double scale = (SchematicWidth - padding * 2) / spanX;
            double height = Math.Max(SchematicMinHeight, Math.Min(SchematicMaxHeight, spanY * scale + padding * 2));
            // Rescaling only when the clamp cut the height keeps the whole Y range inside the
            // padding.
            if (spanY * scale + padding * 2 > height) scale = (height - padding * 2) / spanY;
            bool dense = rows.Count > DenseThreshold;
            bool showNumbers = rows.Count <= MaxNumberedPoints;

            var svg = new System.Text.StringBuilder();
            svg.Append("<div class='schematic'><svg viewBox='0 0 ").Append(SchematicWidth).Append(' ').Append(height.ToString("0", CultureInfo.InvariantCulture)).Append("' xmlns='http://www.w3.org/2000/svg'>");
            // Draws one grey polyline per line in row order; a closed line already repeats its
            // first point, so its outline closes.
            foreach (var line in rows.GroupBy(r => r.Handle))
            {
                svg.Append("<polyline fill='none' stroke='#b0bec5' stroke-width='2' points='");
                foreach (var r in line) { var p = AfterPoint(r, minX, minY, scale, height, padding); svg.Append(p.x.ToString("0.##", CultureInfo.InvariantCulture)).Append(',').Append(p.y.ToString("0.##", CultureInfo.InvariantCulture)).Append(' '); }
                svg.Append("' />");
            }
            // Keeps each row's position in the full list so marker numbers match the table.
            var visibleRows = rows.Select((row, index) => (row, index)).ToList();
            // Passing markers are drawn first and failures last, so failures sit on top where
            // markers overlap.
            foreach (var item in visibleRows.Where(x => x.row.Unchanged && x.row.IncludedInSurface))
                DrawMarker(svg, AfterPoint(item.row, minX, minY, scale, height, padding), item.row, palette, item.index, dense, showNumbers, false);
            foreach (var item in visibleRows.Where(x => !x.row.Unchanged || !x.row.IncludedInSurface))
                DrawMarker(svg, AfterPoint(item.row, minX, minY, scale, height, padding), item.row, palette, item.index, dense, showNumbers, true);
            svg.Append("</svg>");
            svg.Append(dense
                ? $"<div class='cap'>{rows.Count} points -- passing points shown as small dots; failures are enlarged with a cross so they stand out.</div>"
                : "<div class='cap'>Schematic plan view of the grading limit, not to scale. Color = owning surface.</div>");
            svg.Append("</div>");
            return svg.ToString();
        }

        private static void DrawMarker(System.Text.StringBuilder svg, (double x, double y) point, ComparisonRow row, Dictionary<string, string> palette, int index, bool dense, bool showNumbers, bool isFailure)
        {
            var (x, y) = point;
            string surfaceColor = palette.TryGetValue(row.SurfaceLabel ?? string.Empty, out var c) ? c : "#95a5a6";
            // Passing points shrink to radius 3 on dense maps while failures grow to 9, making
            // failures stand out among many dots.
            int markerRadius = isFailure ? (dense ? 9 : 8) : (dense ? 3 : 8);
            string cx = x.ToString("0.##", CultureInfo.InvariantCulture);
            string cy = y.ToString("0.##", CultureInfo.InvariantCulture);

            svg.Append($"<circle cx='{cx}' cy='{cy}' r='{markerRadius}' fill='{surfaceColor}' stroke='#fff' stroke-width='{(dense && !isFailure ? "0.5" : "1.5")}' />");

            if (dense && !isFailure)
                return; // dense map: passing points render as small dots only, no check glyph.

            if (!isFailure)
            {
                // A check mark drawn around the marker center; invariant formatting keeps decimal
                // points valid inside the SVG path.
                string d = FormattableString.Invariant($"M {x - 4:0.##} {y:0.##} L {x - 1:0.##} {y + 3:0.##} L {x + 4:0.##} {y - 3.5:0.##}");
                svg.Append($"<path d='{d}' fill='none' stroke='#fff' stroke-width='1.8' stroke-linecap='round' stroke-linejoin='round' />");
            }
            else
            {
                // Two crossing diagonals six units long form the failure cross.
                string d = FormattableString.Invariant($"M {x - 3:0.##} {y - 3:0.##} L {x + 3:0.##} {y + 3:0.##} M {x - 3:0.##} {y + 3:0.##} L {x + 3:0.##} {y - 3:0.##}");
                svg.Append($"<path d='{d}' stroke='#fff' stroke-width='1.8' stroke-linecap='round' />");
            }

            // Failures are always numbered, even on dense maps where passing points are not.
            if (showNumbers || isFailure)
                svg.Append($"<text x='{cx}' y='{cy}' dx='11' dy='-10' font-size='15' fill='#3e4a59'>{index + 1}</text>");
        }

        /// <summary>
        /// SVG y grows downward, so Y is flipped: a point at minY maps to height minus padding, the
        /// bottom of the usable area.
        /// </summary>
        private static (double x, double y) AfterPoint(ComparisonRow row, double minX, double minY, double scale, double height, int padding)
            => (padding + ((row.After.X - minX) * scale), height - padding - ((row.After.Y - minY) * scale));

        /// <summary>
        /// Holds the handle, layer, closure and elevation points of one feature line read at a
        /// single moment.
        /// </summary>
        private sealed class GradingLimitSnapshot
        {
            public GradingLimitSnapshot(string handle, string layer, bool closed, List<Point3d> points) { Handle = handle; Layer = layer; Closed = closed; Points = points; }
            public string Handle { get; }
            public string Layer { get; }
            public bool Closed { get; }
            public List<Point3d> Points { get; }
        }

        /// <summary>
        /// One before/after point pair; SurfaceLabel and IncludedInSurface start as uncovered and
        /// false and are filled in by AssignSurfaceOwnership.
        /// </summary>
        private sealed class ComparisonRow
        {
            public ComparisonRow(string handle, int index, Point3d before, Point3d after, bool unchanged) { Handle = handle; Index = index; Before = before; After = after; Unchanged = unchanged; }
            public string Handle { get; }
            public int Index { get; }
            public Point3d Before { get; }
            public Point3d After { get; }
            public bool Unchanged { get; }
            public string SurfaceLabel { get; set; } = UncoveredLabel;
            public bool IncludedInSurface { get; set; }
        }
    }
}
