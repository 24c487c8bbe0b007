/*
 * Decides whether a gated command may run on a drawing by comparing the drawing's stored pre file
 * check record with its live state. Evaluate reads the record, the database handle seed and, for
 * non-grading commands, the layers of the pending wizard design. It passes them to the pure
 * Decide, which returns the first matching status in this order: never run, blocked, stale, layers
 * not covered, allowed. A null document or any exception gives the Indeterminate decision, so a
 * failure never lets a command through.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Services;

namespace LORDETEC.Civil3D.Common.Core.PreFileCheck;

public static class PreFileCheckGate
{
    /// <summary>
    /// Reads the stored pre file check record of the drawing and decides whether the command may
    /// proceed. Any failure fails closed.
    /// </summary>
    public static PreFileCheckGateDecision Evaluate(Document doc, GatedCommand command)
    {
        try
        {
            // A missing document cannot be verified, so it is treated like an unreadable record
            // rather than raising.
            if (doc == null)
            {
                return PreFileCheckGateCore.Indeterminate();
            }

            var record = new GradingFeatureLineFilesOperations(doc).ReadPreFileCheckMetadata();
            // A null database yields a null string, and Decide then skips the staleness comparison
            // instead of reporting the drawing as changed.
            var currentHandseed = doc.Database?.Handseed.ToString();
            var pendingLayers = ResolvePendingLayers(doc, command);
            return PreFileCheckGateCore.Decide(record, currentHandseed, pendingLayers);
        }
        catch (Exception exception)
        {
            // The exception is logged only at debug level, and the message text is the only detail
            // kept.
            GradingFeatureLinesLogger.Debug("\nPreFileCheckGate.Evaluate failed — failing closed: " + exception.Message);
            return PreFileCheckGateCore.Indeterminate();
        }
    }

    /// <summary>
    /// Grading gets an empty list, so Decide never runs its layer-scope check for it. Other
    /// commands take every layer named in the pending wizard payload.
    /// </summary>
    private static IReadOnlyCollection<string> ResolvePendingLayers(Document doc, GatedCommand command)
    {
        if (command == GatedCommand.Grading)
        {
            return Array.Empty<string>();
        }

        var configuration = WizardStateService.GetPendingWizard2DPayload(doc);
        if (configuration?.Layers == null)
        {
            return Array.Empty<string>();
        }

        // Flattens all layer lists, treating a null list as empty and dropping blanks. For
        // example, {"a": ["EG", "eg", " "], "b": null} becomes ["EG"], because the first spelling
        // wins under case-insensitive Distinct.
        return configuration.Layers.Values
            .SelectMany(v => v ?? new List<string>())
            .Where(v => !string.IsNullOrWhiteSpace(v))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}

/// <summary>
/// Only a Blocked decision fills the defect count and breakdown. Stale and ScopeExpanded carry the
/// run time only, and Allowed carries the status alone.
/// </summary>
public sealed class PreFileCheckGateDecision
{
    public PreFileCheckGateStatus Status { get; set; }

    public string? Title { get; set; }

    public string? Message { get; set; }

    public int HardDefectCount { get; set; }

    public Dictionary<string, int> HardDefectsByRule { get; set; } = new();

    public DateTime? RanAtUtc { get; set; }

    public bool IsAllowed => Status == PreFileCheckGateStatus.Allowed;
}

public static class PreFileCheckGateCore
{
    /// <summary>
    /// Whether the gate's decision is enforced on gated commands.
    /// </summary>
    public static bool EnforceOnGatedCommands { get; set; } = false;

    /// <summary>
    /// Pure decision — no Civil 3D API. Given the stored record, the live drawing's handseed, and
    /// the layers the current wizard design targets, decide whether the command may
    /// proceed. Layer comparison is case-insensitive; blanks are ignored.
    /// </summary>
    public static PreFileCheckGateDecision Decide(
        PreFileCheckResultSummary? record,
        string? currentHandseed,
        IReadOnlyCollection<string>? pendingLayers)
    {
        // A record without a content hash counts as never run even if its Passed flag is set.
        if (record == null || string.IsNullOrWhiteSpace(record.ContentHash))
        {
            return new PreFileCheckGateDecision
            {
                Status = PreFileCheckGateStatus.NeverRun,
                Title = "Pre File Check Required",
                Message = "This drawing has not passed the LORDETEC pre file check. Run the pre file check and resolve every blocking issue before running 2D, 3D or grading."
            };
        }

        // A failed record is reported before any staleness test, so a changed drawing with a
        // failing record still shows Blocked with its defect breakdown.
        if (!record.Passed)
        {
            return new PreFileCheckGateDecision
            {
                Status = PreFileCheckGateStatus.Blocked,
                Title = "Blocking Issues Found",
                Message = BuildBlockedMessage(record),
                HardDefectCount = record.HardDefectCount,
                HardDefectsByRule = record.HardDefectsByRule ?? new Dictionary<string, int>(),
                RanAtUtc = record.RanAtUtc
            };
        }

        // Stale only when both handle seeds are present and differ. If either is empty, the check
        // is skipped and evaluation moves on to the layer check.
        if (!string.IsNullOrEmpty(record.HandseedAtCheck)
            && !string.IsNullOrEmpty(currentHandseed)
            && !string.Equals(record.HandseedAtCheck, currentHandseed, StringComparison.OrdinalIgnoreCase))
        {
            return new PreFileCheckGateDecision
            {
                Status = PreFileCheckGateStatus.Stale,
                Title = "Drawing Changed",
                Message = $"This drawing has changed since the last pre file check ({FormatRanAt(record.RanAtUtc)}). Re-run the pre file check so the changes are validated.",
                RanAtUtc = record.RanAtUtc
            };
        }

        // A record with null CheckedLayers skips this test entirely. For example, checked ["EG",
        // "Pad"] against pending ["eg", "Road"] leaves uncovered ["Road"], which gives
        // ScopeExpanded.
        if (pendingLayers != null && pendingLayers.Count > 0 && record.CheckedLayers != null)
        {
            var checkedSet = new HashSet<string>(record.CheckedLayers, StringComparer.OrdinalIgnoreCase);
            var uncovered = pendingLayers
                .Where(l => !string.IsNullOrWhiteSpace(l) && !checkedSet.Contains(l))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (uncovered.Count > 0)
            {
                return new PreFileCheckGateDecision
                {
                    Status = PreFileCheckGateStatus.ScopeExpanded,
                    Title = "Layers Not Checked",
                    Message = $"Layer(s) {string.Join(", ", uncovered)} were not covered by the last pre file check. Re-run the pre file check with these layers selected.",
                    RanAtUtc = record.RanAtUtc
                };
            }
        }

        return new PreFileCheckGateDecision { Status = PreFileCheckGateStatus.Allowed };
    }

    /// <summary>Fail-closed decision for the unreadable / unverifiable branch. Caller logs.</summary>
    public static PreFileCheckGateDecision Indeterminate()
    {
        // Carries no defect counts or run time, only the title and message.
        return new PreFileCheckGateDecision
        {
            Status = PreFileCheckGateStatus.Indeterminate,
            Title = "Pre File Check Could Not Be Verified",
            Message = "LORDETEC could not verify this drawing's pre-file-check status. Run the pre file check to continue."
        };
    }

    private static string BuildBlockedMessage(PreFileCheckResultSummary record)
    {
        // Rules are listed by descending count. For example, {"overlap": 3, "open": 5} gives "•
        // open × 5" then "• overlap × 3". The header count is HardDefectCount, not a sum of these
        // values.
        var lines = (record.HardDefectsByRule ?? new())
            .OrderByDescending(kvp => kvp.Value)
            .Select(kvp => $"• {kvp.Key} × {kvp.Value}");
        var breakdown = string.Join("\n", lines);
        return $"The last pre file check found {record.HardDefectCount} blocking issue(s):\n{breakdown}\n\nResolve them in the drawing, then re-run the pre file check.";
    }

    private static string FormatRanAt(DateTime? ranAtUtc)
    {
        if (ranAtUtc == null)
        {
            return "unknown time";
        }

        // Converted from UTC to local time and formatted with the current culture's short date and
        // short time pattern.
        return ranAtUtc.Value.ToLocalTime().ToString("g");
    }
}
