using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using Newtonsoft.Json;

namespace LORDETEC.Civil3D.Common.Commands
{
    /// <summary>
    /// The surveyor-facing QA report of an export: what the payload asked for
    /// (<see cref="QaExpectationBuilder"/>) compared with what the drawing holds
    /// (<see cref="ExportQaEngine"/> over <see cref="CivilExportQaDrawing"/>), written as JSON
    /// ("ExportQa_{export}_{yyyyMMdd_HHmmss}.json") beside the visual-check report, in a folder
    /// named after the drawing under Downloads, with a one-line summary on the command line. Runs
    /// only when <see cref="ExportQaReportOptions.Enabled"/> is set; a failure to write is logged
    /// and never fails the export.
    /// </summary>
    internal sealed class CivilExportQaReportService : IExportQaReportService
    {
        public void WriteReport(ExportQaRequest request)
        {
            if (!ExportQaReportOptions.Enabled || request == null) return;
            try
            {
                var expectations = QaExpectationBuilder.Build(request.BlockLots, request.LotLabelOptions, request.SetbacksDrawn, request.WallsDrawn);
                var results = ExportQaEngine.Evaluate(expectations, new CivilExportQaDrawing(request));
                string drawing = Path.GetFileNameWithoutExtension(DocumentManager.ActiveDocument?.Name);
                var summary = new ExportQaSummary(drawing, request.ExportName, DateTime.Now, results, ExportQaIdentity.From(request.BlockLots));

                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", SafeName(drawing ?? "UnknownDrawing"));
                Directory.CreateDirectory(folder);
                string file = Path.Combine(folder, $"ExportQa_{SafeName(request.ExportName)}_{summary.GeneratedAt:yyyyMMdd_HHmmss}.json");
                File.WriteAllText(file, JsonConvert.SerializeObject(ToJson(summary), Formatting.Indented));

                int failed = results.Count(r => !r.Passed);
                DocumentManager.WriteMessageToCommandLine(
                    $"\n[ExportQa] {results.Count - failed} of {results.Count} checks passed, {failed} failed. Report: {file}\n");
            }
            catch (Exception ex)
            {
                GradingFeatureLinesLogger.Debug($"\n[ExportQa] The QA report could not be written: {ex.Message}\n");
            }
        }

        private static object ToJson(ExportQaSummary summary) => new
        {
            drawing = summary.DrawingName,
            export = summary.ExportName,
            generatedAt = summary.GeneratedAt,
            lotSet = summary.Identity?.GroupName,
            presetByLot = summary.Identity?.PresetByLot,
            passed = summary.Results.Count(r => r.Passed),
            failed = summary.Results.Count(r => !r.Passed),
            results = summary.Results.Select(r => new
            {
                check = r.Expected.Check.ToString(),
                lot = r.Expected.LotId,
                source = r.Expected.Source,
                expected = new { x = r.Expected.Point.X, y = r.Expected.Point.Y, z = r.Expected.Point.Z },
                status = r.Status.ToString(),
                origin = r.Origin.ToString(),
                actual = r.Actual.HasValue ? new { x = r.Actual.Value.X, y = r.Actual.Value.Y, z = r.Actual.Value.Z } : null,
                planOffset = r.PlanOffset,
                elevationOffset = r.ElevationOffset,
                note = r.Note
            }).ToList()
        };

        private static string SafeName(string name)
        {
            string value = string.IsNullOrWhiteSpace(name) ? "export" : name;
            foreach (char c in Path.GetInvalidFileNameChars()) value = value.Replace(c, '_');
            return value;
        }
    }
}
