/*
 * Records the grading-limit feature-line points under an export name before an export runs. After
 * the export it re-reads the same lines, pairs their points by handle and index, tests each point
 * against the lot-set and zone TIN surfaces, and writes an HTML report. CaptureBeforeExport must
 * run before VerifyAfterExport for the same name. The baseline dictionary is the only state shared
 * between the two calls, and VerifyAfterExport removes the entry. Rows flow from
 * BuildComparisonRows through AssignSurfaceOwnership, which fills in their surface fields, into
 * BuildSummaryChips, BuildHtml and the SVG helpers.
 */
using Autodesk.AutoCAD.ApplicationServices;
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
using System.Text;

namespace LORDETEC.Civil3D.Common.Commands
{
    /// <summary>
    /// Captures the grading limit feature-line points before an export and verifies after the
    /// export that each surface covers the grading limit with unchanged coordinates.
    /// </summary>
    internal sealed class ExportVisualCheckAdapter : IExportVisualCheckService
    {
        //**************************************** fields **************************************

        private readonly Dictionary<string, List<GradingLimitSnapshot>> _baselines =
            new Dictionary<string, List<GradingLimitSnapshot>>();

        // Points are compared as double-based Point3d values, so tiny conversion noise is
        // accepted while "no geometry change" remains meaningful.
        private const double PointTolerance = 1.0E-6;
        /// <summary>
        /// Largest X and largest Y offset, in drawing units, allowed between a point and the vertex
        /// a surface returns at its X/Y. Each axis is tested on its own, not as a radial distance.
        /// </summary>
        private const double SurfaceHitTolerance = 0.01;
        /// <summary>
        /// Also used as the gray palette key and excluded from the surface count. ComparisonRow's
        /// default SurfaceLabel repeats this text, so the two must stay identical.
        /// </summary>
        private const string UncoveredLabel = "Not covered by any surface";

        // ---- text-report SVG schematic -------------------------------------------------------
        private const int SchematicWidth = 1040;
        /// <summary>
        /// Clamp range for the SVG viewBox height, which otherwise follows the aspect ratio of the
        /// points' extent.
        /// </summary>
        private const int SchematicMinHeight = 360;
        private const int SchematicMaxHeight = 900;
        /// <summary>
        /// Margin in viewBox units kept around the plotted points; ToPixel offsets from the left
        /// and bottom edges by it.
        /// </summary>
        private const int SchematicPadding = 44;
        /// <summary>Above this many points, passing points are drawn as small dots — failures
        /// always get the larger cross marker — and numbers are only shown for failures.
        /// </summary>
        private const int MaxNumberedPoints = 150;
        /// <summary>At or below this many points, numbers are drawn next to every marker.
        /// </summary>
        private const int DenseThreshold = 150;

        /// <summary>
        /// Zone labels take these colors in order of first appearance and wrap after six, so a
        /// seventh zone reuses the first color.
        /// </summary>
        private static readonly string[] ZonePalette =
        {
            "#8e44ad", "#e67e22", "#16a085", "#2980b9", "#d35400", "#7f8c8d"
        };

        //**************************************** methods *************************************

        public void CaptureBeforeExport(string exportName, BlockLots blockLots)
        {
            // The option is read on every call. If it is off at capture but on at verify, the
            // baseline is missing and the report shows zero rows.
            if (!ExportVisualCheckOptions.Enabled) return;

            // A null name is stored under the empty key, matching the normalization in
            // VerifyAfterExport. Capturing twice for one name overwrites the earlier baseline.
            _baselines[exportName ?? string.Empty] =
                ReadGradingLimitLines(blockLots?.LimitOfGradeHandles);
        }

        public void VerifyAfterExport(
            string exportName,
            BlockLots blockLots,
            CadEntityHandle mainSurfaceId,
            bool expectMainSurface)
        {
            if (!ExportVisualCheckOptions.Enabled) return;

            string name = exportName ?? string.Empty;
            // A missing baseline counts as no lines, which gives no rows, so the first summary
            // chip fails because it requires at least one row.
            if (!_baselines.TryGetValue(name, out List<GradingLimitSnapshot> before))
                before = new List<GradingLimitSnapshot>();
            // Removing the entry lets each capture serve one verification only.
            _baselines.Remove(name);

            // Lines are matched to the baseline by handle text, so handles added to blockLots
            // after the capture show up only here and are ignored.
            List<GradingLimitSnapshot> after =
                ReadGradingLimitLines(blockLots?.LimitOfGradeHandles);
            var surfaces = new List<(string Label, ObjectId Id)>();
            // Order matters: ownership goes to the first surface in this list that answers for a
            // point, so the lot-set surface comes before the zones. A Tag that is not an ObjectId
            // becomes ObjectId.Null, which ownership skips, so that surface owns no rows and gets
            // no chip.
            if (expectMainSurface)
                surfaces.Add(("Lot-set surface", mainSurfaceId.Tag is ObjectId id ? id : ObjectId.Null));
            // Zone surfaces are looked up under the same normalized name and labeled 1-based in
            // list order.
            if (ZoneStateManager.ZoneSurfaces.TryGetValue(name, out List<SurfaceHandle> zones))
            {
                for (int i = 0; i < zones.Count; i++)
                    surfaces.Add(($"Zone surface {i + 1}", zones[i].Tag is ObjectId id ? id : ObjectId.Null));
            }

            var lineIssues = new List<string>();
            // Whole-line problems (missing line, layer, open/closed state, point count) go into
            // lineIssues; per-point results go into rows.
            var rows = BuildComparisonRows(before, after, lineIssues);
            // Fills SurfaceLabel and IncludedInSurface on the rows in place, and the chips and
            // report read them next.
            AssignSurfaceOwnership(rows, surfaces);

            var summaryChips = BuildSummaryChips(rows, lineIssues, surfaces);
            // The raw exportName, possibly null, is passed on; SafeFileName and WebEscape both
            // accept null.
            SaveReport(exportName, summaryChips, lineIssues, rows);
        }

        /// <summary>
        /// Writes the export verification report as an .html page, named
        /// "ExportVisualCheck_{export}_{yyyyMMdd_HHmmss}.html" in a subfolder named after the
        /// drawing under the Downloads folder.
        /// Any IO failure is swallowed and logged so a reporting problem can never mask an export
        /// result.
        /// </summary>
        private static void SaveReport(
            string exportName,
            List<(string Label, bool Passed)> chips,
            List<string> lineIssues,
            List<ComparisonRow> rows)
        {
            // Reading the active document name also sits inside the try, so any exception here
            // only produces a log line.
            try
            {
                // With no active document the name is null, and SafeFileName turns it into
                // "UnknownDrawing".
                string dwgName = SafeFileName(Path.GetFileNameWithoutExtension(
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager
                        .MdiActiveDocument?.Name));

                string folder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    "Downloads",
                    dwgName);
                // CreateDirectory also succeeds when the folder exists, so reports for one drawing
                // share a folder.
                Directory.CreateDirectory(folder);

                // The timestamp has one-second resolution. Two reports for the same export within
                // one second get the same name, and the later write replaces the earlier file.
                string fileName = "ExportVisualCheck_"
                                  + SafeFileName(exportName)
                                  + $"_{DateTime.Now:yyyyMMdd_HHmmss}.html";

                // UTF-8 without BOM.
                File.WriteAllText(
                    Path.Combine(folder, fileName),
                    BuildHtml(exportName, dwgName, chips, lineIssues, rows));
            }
            catch (Exception ex)
            {
                WebView2InitLogger.Instance.LogMessage(
                    "\n[ExportVisualCheck] Failed to save report: " + ex.Message, null);
            }
        }

        /// <summary>
        /// Replaces any character invalid in a Windows file name with an underscore; falls back
        /// to "UnknownDrawing" for a null, empty or blank value.
        /// </summary>
        private static string SafeFileName(string value)
        {
            // A blank export name also falls back here, giving for example
            // "ExportVisualCheck_UnknownDrawing_…".
            string clean = string.IsNullOrWhiteSpace(value) ? "UnknownDrawing" : value;
            // Characters are replaced one for one, so the length never changes; on Windows "A/B:C"
            // becomes "A_B_C".
            foreach (char c in Path.GetInvalidFileNameChars()) clean = clean.Replace(c, '_');
            return clean;
        }

        private static string BuildHtml(
            string exportName,
            string dwgName,
            List<(string Label, bool Passed)> chips,
            List<string> lineIssues,
            List<ComparisonRow> rows)
        {
            // The first chip is always present, so a verification with no rows still reports
            // overall failure.
            bool overallPassed = chips.All(c => c.Passed);
            // Example: three chips with one failure show "2/3 checks passed".
            int passedCount = chips.Count(c => c.Passed);

            var b = new StringBuilder();
            b.Append("<!DOCTYPE html><html><head><meta charset='utf-8'><title>Export Visual Check</title><style>");
            b.Append(@"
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

            b.Append("</style></head><body><div class='page'>");
            b.Append($"<div class='header'><h1>Export Visual Check</h1>");
            // DateTime.Now is read again here, so the header time can differ slightly from the
            // file-name timestamp.
            b.Append($"<div class='meta'>Drawing: {WebEscape(dwgName)} &nbsp;|&nbsp; Export: {WebEscape(exportName)} &nbsp;|&nbsp; {DateTime.Now:g}</div>");
            b.Append("<div class='stat-row'>");
            b.Append($"<div class='stat-chip {(overallPassed ? "pass" : "fail")}'><b>{passedCount}/{chips.Count}</b> checks passed</div>");
            foreach ((string label, bool passed) in chips)
            {
                string cls = passed ? "pass" : "fail";
                string icon = passed ? "&#10003;" : "&#10007;";
                b.Append($"<div class='stat-chip {cls}'>{icon} {WebEscape(label)}</div>");
            }
            b.Append("</div></div>");

            // Labels keep first-seen row order, which fixes both the legend order and which
            // palette color each zone gets.
            var surfaceLabels = rows.Select(r => r.SurfaceLabel)
                .Where(l => l != null).Distinct().ToList();
            // Assigned once here and shared by the schematic SVG and the legend.
            var palette = BuildSurfacePalette(surfaceLabels);

            // The comparison card reuses the overall result, so a failing surface chip also marks
            // this card failed.
            bool linePassed = overallPassed;
            string lineCls = linePassed ? "pass" : "fail";
            string lineIcon = linePassed ? "&#10003;" : "&#10007;";
            b.Append($"<div class='card {lineCls}'><div class='title'><span class='badge {lineCls}'>{lineIcon}</span>Grading limit comparison (before vs. after export)</div>");
            // The uncovered label is left out of the surface count, and surfaces that own no point
            // never appear among the labels.
            b.Append($"<div class='detail'>{rows.Count} point(s) across {rows.Select(r => r.Handle).Distinct().Count()} grading-limit line(s), checked against {surfaceLabels.Count(l => l != UncoveredLabel)} surface(s).</div>");

            if (lineIssues.Count > 0)
            {
                b.Append("<ul class='issues'>");
                // Only ten issues are listed; for example, 14 issues show ten items plus "... and
                // 4 more."
                foreach (string issue in lineIssues.Take(10))
                    b.Append($"<li>{WebEscape(issue)}</li>");
                if (lineIssues.Count > 10) b.Append($"<li>... and {lineIssues.Count - 10} more.</li>");
                b.Append("</ul>");
            }

            // With no rows, the schematic, legend and table are all omitted; BuildSchematicSvg
            // also returns nothing for a single row.
            if (rows.Count > 0)
            {
                b.Append(BuildSchematicSvg(rows, palette));
                b.Append("<div class='legend'>");
                foreach (string label in surfaceLabels)
                {
                    // Every label came from the palette, so the gray fallback only guards a
                    // missing key.
                    string c = palette.TryGetValue(label, out string p) ? p : "#95a5a6";
                    b.Append($"<span><i style='background:{c}'></i>{WebEscape(label)}</span>");
                }
                b.Append("<span>&#10003; unchanged &amp; in its surface</span>");
                b.Append("<span>&#10007; changed or missing from its surface</span>");
                b.Append("</div>");

                b.Append("<div class='points'><table class='points-table'><thead><tr>");
                b.Append("<th>#</th><th>Surface</th>");
                b.Append("<th class='grp' colspan='3'>Before export (X, Y, Z)</th>");
                b.Append("<th class='grp' colspan='3'>After export (X, Y, Z)</th>");
                b.Append("<th>Unchanged</th><th>In surface</th></tr></thead><tbody>");
                // The number i + 1 matches the number drawn beside the marker, because both come
                // from the row's position in rows.
                for (int i = 0; i < rows.Count; i++)
                {
                    ComparisonRow r = rows[i];
                    string uCls = r.Unchanged ? "ok" : "bad";
                    string sCls = r.IncludedInSurface ? "ok" : "bad";
                    string uIcon = r.Unchanged ? "&#10003;" : "&#10007;";
                    string sIcon = r.IncludedInSurface ? "&#10003;" : "&#10007;";
                    // Coordinate cells are tinted by the unchanged test alone; the surface result
                    // shows only in the last column.
                    string posCls = r.Unchanged ? "bg-ok" : "bg-bad";
                    b.Append($"<tr><td>{i + 1}</td><td>{WebEscape(r.SurfaceLabel)}</td>");
                    // These interpolations use the current culture, so the decimal separator
                    // follows the user's locale, unlike the invariant SVG coordinates.
                    b.Append($"<td class='sep {posCls}'>{r.Before.X:0.###}</td><td class='{posCls}'>{r.Before.Y:0.###}</td><td class='{posCls}'>{r.Before.Z:0.###}</td>");
                    b.Append($"<td class='sep {posCls}'>{r.After.X:0.###}</td><td class='{posCls}'>{r.After.Y:0.###}</td><td class='{posCls}'>{r.After.Z:0.###}</td>");
                    b.Append($"<td class='sep {uCls}'>{uIcon}</td>");
                    b.Append($"<td class='{sCls}'>{sIcon}</td></tr>");
                }
                b.Append("</tbody></table></div>");
            }
            b.Append("</div>");

            b.Append("</div></body></html>");
            return b.ToString();
        }

        private static string WebEscape(string value)
        {
            // The ampersand is replaced first so the entities added by the later replacements are
            // not escaped a second time. Quotes are left as they are, and every caller puts the
            // result in element text.
            return (value ?? string.Empty)
                .Replace("&", "&amp;")
                .Replace("<", "&lt;")
                .Replace(">", "&gt;");
        }

        /// <summary>Assigns each distinct surface label a color: the lot-set surface gets blue,
        /// zone surfaces cycle a small distinct palette, and "Not covered by any surface" gets a
        /// neutral gray.</summary>
        private static Dictionary<string, string> BuildSurfacePalette(List<string> labels)
        {
            var palette = new Dictionary<string, string>();
            int zoneIndex = 0;
            foreach (string label in labels)
            {
                // Fixed labels get fixed colors; only zone labels advance zoneIndex. For example,
                // [Lot-set, Zone surface 1, uncovered, Zone surface 2] gives the two zones the
                // first and second palette entries.
                if (label == UncoveredLabel) palette[label] = "#95a5a6";
                else if (label == "Lot-set surface") palette[label] = "#3b82f6";
                else palette[label] = ZonePalette[zoneIndex++ % ZonePalette.Length];
            }
            return palette;
        }

        /// <summary>Renders the grading-limit points as a schematic, in plan (X -&gt; right,
        /// Y -&gt; up) view — fitted to their common extent, so it is not to scale, but it shows
        /// the shape of the check instead of a wall of coordinate rows.</summary>
        private static string BuildSchematicSvg(List<ComparisonRow> rows, Dictionary<string, string> palette)
        {
            // A single point has no extent to fit; the table still lists it.
            if (rows.Count < 2) return string.Empty;

            // Only exported positions are plotted, so a moved point appears where it is now.
            double minX = rows.Min(r => r.After.X), maxX = rows.Max(r => r.After.X);
            double minY = rows.Min(r => r.After.Y), maxY = rows.Max(r => r.After.Y);
            // Flooring each range at PointTolerance avoids division by zero when all points share
            // an X or a Y value.
            double rangeX = Math.Max(maxX - minX, PointTolerance);
            double rangeY = Math.Max(maxY - minY, PointTolerance);

            const double width = SchematicWidth;
            // Example: points spanning 100 by 50 units give scale (1040 - 88) / 100 = 9.52 and
            // height 50 * 9.52 + 88 = 564, which is inside the 360–900 clamp.
            double scale = (width - SchematicPadding * 2) / rangeX;
            // 88 = SchematicPadding * 2 — vertical room reserved above and below the plotted area.
            double height = Math.Max(SchematicMinHeight, Math.Min(SchematicMaxHeight, rangeY * scale + 88));
            // For 100 by 200 units, 200 * 9.52 + 88 = 1992 clamps to 900, so scale drops to 812 /
            // 200 = 4.06 and the plot uses only 406 of the width. When the minimum height raises
            // the value instead, the points sit near the bottom because ToPixel measures from
            // there.
            if (rangeY * scale + 88 > height) scale = (height - 88) / rangeY;

            // Both thresholds are 150, so the two flags switch together. With 150 points every
            // point is numbered with full markers; with 151, passing points become dots and only
            // failures are numbered.
            bool denseMode = rows.Count > MaxNumberedPoints;
            // Every point is numbered up to the dense threshold; above it only failures are.
            bool showNumbers = rows.Count <= DenseThreshold;

            var svg = new StringBuilder();
            svg.Append("<div class='schematic'>");
            // Invariant formatting keeps a period as the decimal separator in the viewBox whatever
            // the locale; height is rounded to whole units.
            svg.Append(FormattableString.Invariant(
                $"<svg viewBox='0 0 {width} {height:0}' xmlns='http://www.w3.org/2000/svg'>"));

            // One polyline per source line, in row order, before any marker so every dot, cross
            // and number sits on top of the whole grading limit.
            foreach (var grp in rows.GroupBy(r => r.Handle))
            {
                // GroupBy keeps row order within each group, so each polyline follows its line's
                // vertex order. A closed line repeats its first point at the end, so its polyline
                // closes too.
                svg.Append("<polyline fill='none' stroke='#b0bec5' stroke-width='2' points='");
                foreach (ComparisonRow r in grp)
                {
                    (double px, double py) = ToPixel(r, minX, minY, scale, height);
                    svg.Append(FormattableString.Invariant($"{px:0.##},{py:0.##} "));
                }
                svg.Append("' />");
            }

            // Passing points first, then failures drawn last so a bold cross marker
            // always sits on top of any dot at the same spot.
            var indexed = rows.Select((r, i) => (r, i)).ToList();
            // idx is the row's position in the full list, so the drawn number matches the table
            // row whatever the drawing order.
            foreach ((ComparisonRow r, int idx) in indexed.Where(x => x.r.Unchanged && x.r.IncludedInSurface))
            {
                (double px, double py) = ToPixel(r, minX, minY, scale, height);
                DrawMarker(svg, (px, py), r, palette, idx, denseMode, showNumbers, isFailure: false);
            }
            // This filter is the exact complement of the one above, so each row is drawn exactly
            // once.
            foreach ((ComparisonRow r, int idx) in indexed.Where(x => !x.r.Unchanged || !x.r.IncludedInSurface))
            {
                (double px, double py) = ToPixel(r, minX, minY, scale, height);
                DrawMarker(svg, (px, py), r, palette, idx, denseMode, showNumbers, isFailure: true);
            }

            svg.Append("</svg>");
            svg.Append(denseMode
                ? $"<div class='cap'>{rows.Count} points -- passing points shown as small dots; failures are enlarged with a cross so they stand out.</div>"
                : "<div class='cap'>Schematic plan view of the grading limit, not to scale. Color = owning surface.</div>");
            svg.Append("</div>");
            return svg.ToString();
        }

        /// <summary>Draws one grading-limit marker: a small plain dot in <paramref name="denseMode"/>
        /// for passing points, otherwise a white-stroked surface-colored circle with a checkmark,
        /// or a bold cross for failures in every mode, and a number next to it when numbers are
        /// shown or the point failed.</summary>
        private static void DrawMarker(
            StringBuilder svg,
            (double x, double y) point,
            ComparisonRow row,
            Dictionary<string, string> palette,
            int index,
            bool denseMode,
            bool showNumbers,
            bool isFailure)
        {
            (double x, double y) = point;
            // A label missing from the palette falls back to the same gray used for uncovered
            // points.
            string color = palette.TryGetValue(row.SurfaceLabel ?? string.Empty, out string mapped)
                ? mapped
                : "#95a5a6";
            // A failure gets a larger solid dot as its base shape even in dense mode, so it always
            // reads as a symbol instead of disappearing among the small passing-point dots.
            int r = isFailure ? (denseMode ? 9 : 8) : (denseMode ? 3 : 8);
            string xs = x.ToString("0.##", CultureInfo.InvariantCulture);
            string ys = y.ToString("0.##", CultureInfo.InvariantCulture);
            // Dense passing dots get a 0.5 stroke and every other marker gets 1.5.
            svg.Append($"<circle cx='{xs}' cy='{ys}' r='{r}' fill='{color}' stroke='#fff' stroke-width='{(denseMode && !isFailure ? "0.5" : "1.5")}' />");

            // Dense passing points end after the dot, with no glyph and no number.
            if (denseMode && !isFailure) return;

            if (!isFailure)
            {
                // Checkmark glyph drawn on top of the colored circle.
                string d = FormattableString.Invariant(
                    $"M {x - 4:0.##} {y:0.##} L {x - 1:0.##} {y + 3:0.##} L {x + 4:0.##} {y - 3.5:0.##}");
                svg.Append($"<path d='{d}' fill='none' stroke='#fff' stroke-width='1.8' stroke-linecap='round' stroke-linejoin='round' />");
            }
            else
            {
                // Bold cross drawn on top of the failure's colored circle. The glyph itself is
                // the warning — no text annotation is attached to it.
                string d = FormattableString.Invariant(
                    $"M {x - 3:0.##} {y - 3:0.##} L {x + 3:0.##} {y + 3:0.##} M {x - 3:0.##} {y + 3:0.##} L {x + 3:0.##} {y - 3:0.##}");
                svg.Append($"<path d='{d}' stroke='#fff' stroke-width='1.8' stroke-linecap='round' />");
            }

            // Failures are numbered in every mode; passing points only when showNumbers is set.
            if (showNumbers || isFailure)
                svg.Append($"<text x='{xs}' y='{ys}' dx='11' dy='-10' font-size='15' fill='#3e4a59'>{index + 1}</text>");
        }

        /// <summary>
        /// Flips Y because SVG Y grows downward, so the smallest Y lands at height minus padding.
        /// With scale 9.52 and height 564, a point at (minX + 10, minY + 20) maps to (139.2,
        /// 329.6).
        /// </summary>
        private static (double x, double y) ToPixel(
            ComparisonRow r, double minX, double minY, double scale, double height) =>
            (SchematicPadding + (r.After.X - minX) * scale,
             height - SchematicPadding - (r.After.Y - minY) * scale);

        private static List<(string Label, bool Passed)> BuildSummaryChips(
            List<ComparisonRow> rows,
            List<string> lineIssues,
            List<(string Label, ObjectId Id)> surfaces)
        {
            // Requires at least one row, no line issues and every point unchanged, so a layer
            // change alone fails this chip even when all coordinates match.
            var chips = new List<(string Label, bool Passed)>
            {
                ("Grading limit unchanged by export", lineIssues.Count == 0 && rows.Count > 0 && rows.All(r => r.Unchanged))
            };

            // Chips follow the surfaces order. A surface owning no point gets no chip, and the
            // uncovered label never gets one because it is not in surfaces.
            foreach (var (label, _) in surfaces)
            {
                List<ComparisonRow> own = rows.Where(r => r.SurfaceLabel == label).ToList();
                if (own.Count == 0) continue;
                // Passes only if every point assigned to this surface has a vertex within
                // SurfaceHitTolerance.
                chips.Add(($"{label} includes grading limit", own.All(r => r.IncludedInSurface)));
            }

            return chips;
        }

        private static List<GradingLimitSnapshot> ReadGradingLimitLines(List<string> handles)
        {
            var snapshots = new List<GradingLimitSnapshot>();
            // Handles that do not resolve are skipped, so a line deleted by the export is absent
            // here and BuildComparisonRows reports it as no longer resident.
            foreach (string handleText in handles ?? new List<string>())
            {
                if (!ObjectHelpers.TryGetObjectIdFromHandle(handleText, out ObjectId id)) continue;
                GradingLimitSnapshot snapshot = ObjectHelpers.WithObject<FeatureLine, GradingLimitSnapshot>(
                    id,
                    OpenMode.ForRead,
                    fl =>
                    {
                        // Only points of the ElevationPoint type are read; points of other types
                        // are neither compared nor plotted.
                        using (Point3dCollection pts = fl.GetPoints(FeatureLinePointType.ElevationPoint))
                        {
                            var points = new List<Point3d>();
                            // A null collection counts as empty.
                            for (int i = 0; i < (pts?.Count ?? 0); i++) points.Add(pts[i]);
                            // A line counts as closed when its first and last points coincide
                            // within PointTolerance; a single-point line is open.
                            bool closed = points.Count > 1
                                          && points[0].IsEqualTo(points[points.Count - 1],
                                              new Tolerance(PointTolerance, PointTolerance));
                            return new GradingLimitSnapshot(handleText, fl.Layer, closed, points);
                        }
                    }, null);
                // Lines that yielded no snapshot are left out of the list.
                if (snapshot != null) snapshots.Add(snapshot);
            }
            return snapshots;
        }

        private static List<ComparisonRow> BuildComparisonRows(
            List<GradingLimitSnapshot> before,
            List<GradingLimitSnapshot> after,
            List<string> lineIssues)
        {
            var rows = new List<ComparisonRow>();
            // Iteration follows the baseline, so rows stay grouped by line in capture order.
            foreach (GradingLimitSnapshot oldLine in before)
            {
                // Handles are compared as exact, case-sensitive text; a repeated handle matches
                // its first snapshot.
                GradingLimitSnapshot newLine = after.FirstOrDefault(x => x.Handle == oldLine.Handle);
                if (newLine == null)
                {
                    lineIssues.Add($"Handle {oldLine.Handle}: no longer resident after export.");
                    continue;
                }
                // Layer names compare case-insensitively, so a change only in letter case is not
                // reported.
                if (!string.Equals(newLine.Layer, oldLine.Layer, StringComparison.OrdinalIgnoreCase))
                    lineIssues.Add($"Handle {oldLine.Handle}: layer changed \"{oldLine.Layer}\" -> \"{newLine.Layer}\".");
                if (newLine.Closed != oldLine.Closed)
                    lineIssues.Add($"Handle {oldLine.Handle}: open/closed condition changed.");
                // Points are paired by index, so a count mismatch leaves nothing to pair and the
                // line contributes no rows at all.
                if (newLine.Points.Count != oldLine.Points.Count)
                {
                    lineIssues.Add($"Handle {oldLine.Handle}: point count changed {oldLine.Points.Count} -> {newLine.Points.Count}.");
                    continue;
                }
                for (int i = 0; i < newLine.Points.Count; i++)
                {
                    // A shift of more than 1e-6 in distance counts as changed; for example, Z
                    // going from 10.0 to 10.00001 fails.
                    bool unchanged = newLine.Points[i].IsEqualTo(
                        oldLine.Points[i], new Tolerance(PointTolerance, PointTolerance));
                    rows.Add(new ComparisonRow(
                        oldLine.Handle, i, oldLine.Points[i], newLine.Points[i], unchanged));
                }
            }
            return rows;
        }

        /// <summary>
        /// Assigns each grading-limit point to the first surface that returns a vertex at its
        /// exported X/Y coordinate; the point counts as included only when that vertex lies within
        /// <see cref="SurfaceHitTolerance"/> of it. Points no surface answers for are uncovered.
        /// </summary>
        private static void AssignSurfaceOwnership(
            List<ComparisonRow> rows,
            List<(string Label, ObjectId Id)> surfaces)
        {
            // The copy leaves the caller's list intact; each pass narrows it to the rows the
            // current surface could not answer for.
            var remaining = rows.ToList();
            foreach ((string label, ObjectId id) in surfaces)
            {
                // A null id passes every remaining row on to the next surface.
                if (remaining.Count == 0 || id.IsNull) continue;
                var stillRemaining = new List<ComparisonRow>();
                ObjectHelpers.WithObject<TinSurface, bool>(id, OpenMode.ForRead, surface =>
                {
                    foreach (ComparisonRow row in remaining)
                    {
                        try
                        {
                            // A row takes the label as soon as the surface returns any vertex; the
                            // tolerance test only decides inclusion, so an owned point can still
                            // be marked not included.
                            Point3d found = surface.FindVertexAtXY(row.After.X, row.After.Y).Location;
                            row.SurfaceLabel = label;
                            row.IncludedInSurface =
                                Math.Abs(found.X - row.After.X) <= SurfaceHitTolerance
                                && Math.Abs(found.Y - row.After.Y) <= SurfaceHitTolerance;
                        }
                        catch
                        {
                            // An exception from FindVertexAtXY passes the row on to the next
                            // surface.
                            stillRemaining.Add(row);
                        }
                    }
                    return true;
                }, false);
                remaining = stillRemaining;
            }
            // Rows no surface answered for get the uncovered label and fail inclusion.
            foreach (ComparisonRow row in remaining)
            {
                row.SurfaceLabel = UncoveredLabel;
                row.IncludedInSurface = false;
            }
        }

        /// <summary>
        /// Holds one feature line as read. Points keep the order GetPoints returned, and the
        /// index-based pairing relies on that.
        /// </summary>
        private sealed class GradingLimitSnapshot
        {
            public GradingLimitSnapshot(
                string handle,
                string layer,
                bool closed,
                List<Point3d> points)
            {
                Handle = handle;
                Layer = layer;
                Closed = closed;
                Points = points;
            }

            public string Handle { get; }
            public string Layer { get; }
            public bool Closed { get; }
            public List<Point3d> Points { get; }
        }

        /// <summary>
        /// One paired point, identified by Handle and Index. SurfaceLabel and IncludedInSurface
        /// start as uncovered and false and are set by AssignSurfaceOwnership.
        /// </summary>
        private sealed class ComparisonRow
        {
            public ComparisonRow(
                string handle,
                int index,
                Point3d before,
                Point3d after,
                bool unchanged)
            {
                Handle = handle;
                Index = index;
                Before = before;
                After = after;
                Unchanged = unchanged;
            }

            public string Handle { get; }
            public int Index { get; }
            public Point3d Before { get; }
            public Point3d After { get; }
            public bool Unchanged { get; }
            /// <summary>
            /// The initializer text equals UncoveredLabel, so a row never reached by ownership
            /// groups with the uncovered points.
            /// </summary>
            public string SurfaceLabel { get; set; } = "Not covered by any surface";
            public bool IncludedInSurface { get; set; }
        }
    }
}
