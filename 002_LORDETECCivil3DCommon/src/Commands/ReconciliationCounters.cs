/*
 * Gathers integer counts set by the caller during one reconciliation run, plus the slowest feature
 * line seen. ToSummary flattens them into a string-keyed dictionary holding boxed numbers and one
 * handle string.
 */
using System.Collections.Generic;

namespace LORDETEC.Civil3D.Common.Commands;

/// <summary>
/// Per-run counters for feature-line reconciliation, including which
/// FeatureLine was slowest, exposed as a summary dictionary.
/// </summary>
internal sealed class ReconciliationCounters
{
    internal int SourceFeatureLineCount { get; set; }

    /// <summary>
    /// Raised only by RecordFeatureLineDuration, by one per call whatever the duration.
    /// </summary>
    internal int ProcessedFeatureLineCount { get; private set; }

    internal int JsonNodeCount { get; set; }

    internal int ExistingPointCount { get; set; }

    internal int InsertedPointCount { get; set; }

    internal int DeletedPointCount { get; set; }

    internal int SkippedPointCount { get; set; }

    internal int BorrowedVertexSkipCount { get; set; }

    internal int FailedPointCount { get; set; }

    internal string SlowestFeatureLineHandle { get; private set; }

    internal long SlowestFeatureLineMs { get; private set; }

    internal void RecordFeatureLineDuration(string handle, long elapsedMs)
    {
        ProcessedFeatureLineCount++;
        // The comparison is strict, so a tie keeps the earlier handle. While every duration is 0
        // the handle stays null, because the maximum starts at 0.
        if (elapsedMs <= SlowestFeatureLineMs)
        {
            return;
        }

        SlowestFeatureLineMs = elapsedMs;
        SlowestFeatureLineHandle = handle;
    }

    internal Dictionary<string, object> ToSummary(int messageCharacters, long deserializationMs)
    {
        // Message size and deserialization time come from the caller rather than from stored
        // state, and the camelCase keys are fixed here.
        return new Dictionary<string, object>
        {
            { "sourceFeatureLineCount", SourceFeatureLineCount },
            { "processedFeatureLineCount", ProcessedFeatureLineCount },
            { "jsonNodeCount", JsonNodeCount },
            { "existingPointCount", ExistingPointCount },
            { "insertedPointCount", InsertedPointCount },
            { "deletedPointCount", DeletedPointCount },
            { "skippedPointCount", SkippedPointCount },
            { "slowestFeatureLineHandle", SlowestFeatureLineHandle },
            { "slowestFeatureLineMs", SlowestFeatureLineMs },
            { "messageCharacters", messageCharacters },
            { "deserializationMs", deserializationMs }
        };
    }
}
