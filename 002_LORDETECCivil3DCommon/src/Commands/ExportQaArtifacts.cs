using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Types;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LORDETEC.Civil3D.Common.Commands
{
    #region Types

    /// <summary>One expectation: what the payload asked the drawing to hold.</summary>
    internal sealed class QaExpectation
    {
        /// <summary>
        /// <paramref name="point"/> is the expected location; its <c>Z</c> is the expected
        /// elevation when <paramref name="checksElevation"/> is set. The optional values
        /// narrow how a finding is matched: the payload line offset, the drawn line prefix,
        /// the payload layer, the outside-lot-set threshold and the limit-of-grade handle.
        /// </summary>
        internal QaExpectation(
            QaCheck check,
            string lotId,
            string source,
            PlanPoint point,
            bool checksElevation,
            string text = null,
            double? payloadLineOffset = null,
            string drawnLinePrefix = null,
            string payloadLayer = null,
            double? outsideLotSet = null,
            string limitOfGradeHandle = null)
        {
            Check = check;
            LotId = lotId;
            Source = source;
            Point = point;
            ChecksElevation = checksElevation;
            Text = text;
            PayloadLineOffset = payloadLineOffset;
            DrawnLinePrefix = drawnLinePrefix;
            PayloadLayer = payloadLayer;
            OutsideLotSet = outsideLotSet;
            LimitOfGradeHandle = limitOfGradeHandle;
        }

        #region Properties
        internal QaCheck Check { get; }
        internal string LotId { get; }
        internal string Source { get; }
        internal PlanPoint Point { get; }
        internal bool ChecksElevation { get; }
        /// <summary>For lot metadata: the expected text. <c>null</c> means absent.</summary>
        internal string Text { get; }
        internal double? PayloadLineOffset { get; }
        internal string DrawnLinePrefix { get; }
        internal string PayloadLayer { get; }
        internal double? OutsideLotSet { get; }
        internal string LimitOfGradeHandle { get; }
        #endregion
    }

    /// <summary>One verdict. <see cref="Expected"/> is what the payload asked for, <see cref="Actual"/> what the drawing holds.</summary>
    internal sealed class QaResult
    {
        internal QaResult(
            QaExpectation expected,
            QaStatus status,
            PlanPoint? actual = null,
            double? planOffset = null,
            double? elevationOffset = null,
            string note = null,
            QaOrigin origin = QaOrigin.Plugin)
        {
            Expected = expected;
            Status = status;
            Actual = actual;
            PlanOffset = planOffset;
            ElevationOffset = elevationOffset;
            Note = note;
            Origin = origin;
        }

        #region Properties
        internal QaExpectation Expected { get; }
        internal QaStatus Status { get; }
        internal PlanPoint? Actual { get; }
        internal double? PlanOffset { get; }
        internal double? ElevationOffset { get; }
        internal string Note { get; }
        internal QaOrigin Origin { get; }
        internal bool Passed => Status == QaStatus.Ok;
        #endregion
    }
    #endregion

    #region Drawing objects delivered to AutoCAD

    /// <summary>
    /// One annotation label for the drawing: a location and its text.
    /// </summary>
    internal sealed class QaLabel
    {
        internal QaLabel(PlanPoint location, string contents)
        {
            Location = location;
            Contents = contents;
        }

        internal PlanPoint Location { get; }
        internal string Contents { get; }
    }

    /// <summary>The drawing-visible artifact: the drawing and export names, when it was generated, the results, and the <see cref="Identity"/> of what produced them.</summary>
    internal sealed class ExportQaSummary
    {
        internal ExportQaSummary(
            string drawingName,
            string exportName,
            DateTime generatedAt,
            IReadOnlyList<QaResult> results,
            ExportQaIdentity identity)
        {
            DrawingName = drawingName;
            ExportName = exportName;
            GeneratedAt = generatedAt;
            Results = results;
            Identity = identity;
        }

        internal string DrawingName { get; }
        internal string ExportName { get; }
        internal DateTime GeneratedAt { get; }
        internal IReadOnlyList<QaResult> Results { get; }
        internal ExportQaIdentity Identity { get; }
    }

    /// <summary>
    /// The lot set an export came from and the preset name used by each lot,
    /// distilled from the payload itself.
    /// </summary>
    internal sealed class ExportQaIdentity
    {
        #region Construction
        internal ExportQaIdentity(
            string groupName,
            IReadOnlyDictionary<string, string> presetByLot)
        {
            GroupName = groupName;
            PresetByLot = presetByLot;
        }

        /// <summary>
        /// This dictionary is never exposed for writing, so the shared instance can be reused.
        /// </summary>
        internal static readonly ExportQaIdentity Empty =
            new ExportQaIdentity(null, new Dictionary<string, string>());

        /// <summary>
        /// Resolves each lot's preset against the lot set's own preset parameters; a lot
        /// without a preset id takes the first preset listed.
        /// </summary>
        internal static ExportQaIdentity From(Common.Dtos.BlockLots blockLots)
        {
            // Blank ids are dropped. When ids repeat, the first entry wins, matched by ordinal
            // comparison.
            var presets = (blockLots?.PresetParameters ?? new List<PresetReference>())
                .Where(p => p != null && !string.IsNullOrWhiteSpace(p.Id))
                .GroupBy(p => p.Id, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
            // Unlike the lookup above, this takes the first non-null preset even if its id is
            // blank.
            var sole = blockLots?.PresetParameters?.FirstOrDefault(p => p != null);

            var byLot = new Dictionary<string, string>();
            foreach (var lot in blockLots?.Lots ?? new List<Common.Dtos.Lot>())
            {
                if (lot == null) continue;
                // If the id matches no preset, the lot keeps its raw PresetId as its name.
                var preset = string.IsNullOrWhiteSpace(lot.PresetId) ? sole
                    : presets.TryGetValue(lot.PresetId, out var found) ? found
                    : null;
                var name = preset != null ? NameOf(preset) : lot.PresetId;
                // Lots that resolve to a blank name are left out. A null lot id becomes an empty
                // key.
                if (!string.IsNullOrWhiteSpace(name)) byLot[$"{lot.Id}"] = name;
            }

            // A non-blank lot set name is trimmed and preferred. Otherwise the raw id is used, and
            // blank gives null.
            var group = !string.IsNullOrWhiteSpace(blockLots?.LotSetName)
                ? blockLots.LotSetName.Trim()
                : string.IsNullOrWhiteSpace(blockLots?.LotSetId)
                    ? null
                    : blockLots.LotSetId;
            return new ExportQaIdentity(group, byLot);
        }

        private static string NameOf(PresetReference preset)
        {
            return !string.IsNullOrWhiteSpace(preset.Name) ? preset.Name.Trim() : preset.Id;
        }
        #endregion

        #region Properties
        internal string GroupName { get; }
        internal IReadOnlyDictionary<string, string> PresetByLot { get; }

        /// <summary>Preset names with the count of lots on each, most used first.</summary>
        internal IReadOnlyList<(string Name, int Lots)> Presets => PresetByLot.Values
            .GroupBy(name => name)
            .Select(g => (Name: g.Key, Lots: g.Count()))
            .OrderByDescending(p => p.Lots)
            .ThenBy(p => p.Name, StringComparer.Ordinal)
            .ToList();
        #endregion
    }
    #endregion
}
