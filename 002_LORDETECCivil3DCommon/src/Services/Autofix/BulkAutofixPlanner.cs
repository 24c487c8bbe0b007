using System.Collections.Generic;
using System.Linq;

namespace LORDETEC.Civil3D.Common.Services.Autofix;

public sealed class BulkAutofixCandidate
{
    public string? IssueId { get; set; }
    public string? LineId { get; set; }
    public string? FlagId { get; set; }
    public string? LotLineIssueType { get; set; }
    public string? Description { get; set; }
    public Types.GradingErrorType GradingErrorType { get; set; }
    public double? FlaggedHangDistance { get; set; }
    public bool IsBlockOrXrefGeometry { get; set; }

    /// <summary>
    /// A missing or non-numeric id sorts after every numbered issue in the plan's orderings.
    /// </summary>
    public int IssueNumber => int.TryParse(IssueId, out int value) ? value : int.MaxValue;
}

/// <summary>
/// The classification <see cref="BulkAutofixPlanner.Build"/> makes for one candidate flag: what kind of work it is,
/// the command it will be fixed with, and why it was not queued.
/// </summary>
public sealed class BulkAutofixWorkItem
{
    public BulkAutofixCandidate Candidate { get; set; } = null!;

    public BulkAutofixKind Kind { get; set; }

    /// <summary>
    /// The command's name for a <see cref="BulkAutofixKind.TrimExtend"/>; null for every other kind.
    /// </summary>
    public string? Command { get; set; }

    /// <summary>One of the <see cref="BulkAutofixPlanner"/> skip constants; null unless <see cref="Kind"/> is Skip.</summary>
    public string? SkipReason { get; set; }
}

/// <summary>
/// The bounds and chunk sizes a bulk autofix plan is built with.
/// </summary>
public sealed class BulkAutofixPlanOptions
{
    public const int DefaultChunkSize = 25;
    public const int DefaultBlockGeometryChunkSize = 10;

    public double MinHangLength { get; set; }
    /// <summary>
    /// With the default bounds of 0 and double.MaxValue, only a negative hang length is out of
    /// range.
    /// </summary>
    public double MaxHangLength { get; set; } = double.MaxValue;
    public int ChunkSize { get; set; } = DefaultChunkSize;
    public int BlockGeometryChunkSize { get; set; } = DefaultBlockGeometryChunkSize;
}

/// <summary>
/// The ordered work one bulk autofix run performs, grouped by kind.
/// </summary>
public sealed class BulkAutofixPlan
{
    public IReadOnlyList<BulkAutofixWorkItem> Dismissals { get; set; } = null!;
    public IReadOnlyList<BulkAutofixWorkItem> Overlaps { get; set; } = null!;
    public IReadOnlyList<IReadOnlyList<BulkAutofixWorkItem>> TrimExtendChunks { get; set; } = null!;
    public IReadOnlyList<BulkAutofixWorkItem> Skipped { get; set; } = null!;

    public int TrimExtendCount => TrimExtendChunks?.Sum(chunk => chunk.Count) ?? 0;

    public int TotalCount => (Dismissals?.Count ?? 0) + (Overlaps?.Count ?? 0) + TrimExtendCount + (Skipped?.Count ?? 0);

    /// <summary>
    /// Dismissals are the only group left out; skipped items count as fixable.
    /// </summary>
    public int FixableCount => (Overlaps?.Count ?? 0) + TrimExtendCount + (Skipped?.Count ?? 0);
}

/// <summary>
/// Classification and ordering policy for the bulk autofix engine, kept free of the AutoCAD, WPF and fixture-cache
/// types the engine itself needs so it can be unit tested on its own.
/// </summary>
public static class BulkAutofixPlanner
{
    public const string CommandTrim = "_TRIM";
    public const string CommandExtend = "_EXTEND";
    public const string SkipHangLengthOutOfRange = "hang_length_out_of_range";
    public const string SkipUnsupportedCommand = "unsupported_command";

    public static bool IsFixableErrorType(Types.GradingErrorType errorType)
    {
        // None counts as fixable; any other error type is dismissed before its issue type is even
        // looked at.
        return errorType == Types.GradingErrorType.None
               || errorType == Types.GradingErrorType.NodeUnderhang
               || errorType == Types.GradingErrorType.OverlapFullyEnclosed;
    }

    /// <summary>
    /// The command a lot-line issue is fixed with, or null when the issue is one autofix does not know how to fix.
    /// </summary>
    /// <remarks>
    /// Only Node and Overhang issues get a command: <c>_EXTEND</c> when the description names a shorthand or an
    /// underhang, otherwise <c>_TRIM</c> when it names an overhang.
    /// </remarks>
    public static string? DetermineCommand(string? lotLineIssueType, string? description)
    {
        // Exact, case-sensitive matches only; a differently cased issue type gets no command.
        if (lotLineIssueType != "Node" && lotLineIssueType != "Overhang")
        {
            return null;
        }

        if (string.IsNullOrEmpty(description))
        {
            return null;
        }

        string lower = description.ToLowerInvariant();
        // Checked before "overhang", so a description naming both an underhang and an overhang
        // gets _EXTEND.
        if (lower.Contains("shorthand") || lower.Contains("underhang"))
        {
            return CommandExtend;
        }

        if (lower.Contains("overhang"))
        {
            return CommandTrim;
        }

        return null;
    }

    public static BulkAutofixPlan Build(IEnumerable<BulkAutofixCandidate> candidates, BulkAutofixPlanOptions options)
    {
        if (options == null)
        {
            throw new System.ArgumentNullException(nameof(options));
        }

        List<BulkAutofixWorkItem> dismissals = new();
        List<BulkAutofixWorkItem> overlaps = new();
        List<BulkAutofixWorkItem> trimExtendCandidates = new();
        List<BulkAutofixWorkItem> skipped = new();

        // A null sequence is treated as empty and null candidates are dropped, so an empty plan
        // comes back instead of an exception.
        foreach (BulkAutofixCandidate candidate in (candidates ?? Enumerable.Empty<BulkAutofixCandidate>()).Where(c => c != null))
        {
            if (!IsFixableErrorType(candidate.GradingErrorType))
            {
                dismissals.Add(new BulkAutofixWorkItem { Candidate = candidate, Kind = BulkAutofixKind.Dismiss });
                continue;
            }

            // Overlaps bypass the hang-length bounds and need no command.
            if (candidate.LotLineIssueType == "Overlap")
            {
                overlaps.Add(new BulkAutofixWorkItem { Candidate = candidate, Kind = BulkAutofixKind.Overlap });
                continue;
            }

            // A candidate with no flagged hang distance is never skipped for length; it goes on to
            // command matching.
            if (candidate.FlaggedHangDistance is double hangLength && (hangLength < options.MinHangLength || hangLength > options.MaxHangLength))
            {
                skipped.Add(new BulkAutofixWorkItem { Candidate = candidate, Kind = BulkAutofixKind.Skip, SkipReason = SkipHangLengthOutOfRange });
                continue;
            }

            string? command = DetermineCommand(candidate.LotLineIssueType, candidate.Description);
            if (command == null)
            {
                skipped.Add(new BulkAutofixWorkItem { Candidate = candidate, Kind = BulkAutofixKind.Skip, SkipReason = SkipUnsupportedCommand });
                continue;
            }

            trimExtendCandidates.Add(new BulkAutofixWorkItem { Candidate = candidate, Kind = BulkAutofixKind.TrimExtend, Command = command });
        }

        // Regular geometry comes first and block/xref geometry last; within each, by line and then by issue number.
        List<BulkAutofixWorkItem> orderedTrimExtend = trimExtendCandidates
            .OrderBy(item => item.Candidate.IsBlockOrXrefGeometry ? 1 : 0)
            .ThenBy(item => item.Candidate.LineId ?? string.Empty, System.StringComparer.Ordinal)
            .ThenBy(item => item.Candidate.IssueNumber)
            .ToList();

        return new BulkAutofixPlan
        {
            Dismissals = dismissals.OrderBy(item => item.Candidate.IssueNumber).ToList(),
            Overlaps = overlaps.OrderBy(item => item.Candidate.IssueNumber).ToList(),
            TrimExtendChunks = Chunk(orderedTrimExtend, options.ChunkSize, options.BlockGeometryChunkSize),
            Skipped = skipped.OrderBy(item => item.Candidate.IssueNumber).ToList()
        };
    }

    /// <summary>
    /// Splits <paramref name="items"/> into ordered chunks that never mix regular with block/xref work: regular chunks
    /// of at most <paramref name="chunkSize"/> first, then block/xref chunks of at most
    /// <paramref name="blockGeometryChunkSize"/>.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<BulkAutofixWorkItem>> Chunk(IReadOnlyList<BulkAutofixWorkItem> items, int chunkSize, int blockGeometryChunkSize)
    {
        List<IReadOnlyList<BulkAutofixWorkItem>> chunks = new();
        if (items == null || items.Count == 0)
        {
            return chunks;
        }

        // A size of zero or less becomes 1, so each loop below always advances.
        int regularSize = System.Math.Max(1, chunkSize);
        int blockSize = System.Math.Max(1, blockGeometryChunkSize);

        // The filter keeps the caller's order within each group, so the ordering from Build
        // carries into the chunks.
        List<BulkAutofixWorkItem> regular = items.Where(item => !item.Candidate.IsBlockOrXrefGeometry).ToList();
        List<BulkAutofixWorkItem> blockGeometry = items.Where(item => item.Candidate.IsBlockOrXrefGeometry).ToList();

        for (int offset = 0; offset < regular.Count; offset += regularSize)
        {
            chunks.Add(regular.GetRange(offset, System.Math.Min(regularSize, regular.Count - offset)));
        }

        for (int offset = 0; offset < blockGeometry.Count; offset += blockSize)
        {
            chunks.Add(blockGeometry.GetRange(offset, System.Math.Min(blockSize, blockGeometry.Count - offset)));
        }

        return chunks;
    }
}
