using System;

namespace LORDETEC.Civil3D.Common.Services.Autofix;

/// <summary>
/// Everything one Node/Overhang/Underhang resolution attempt observed afterwards, in one snapshot, so the verdict
/// rule below can be unit-tested without AutoCAD or the fixture cache in the loop.
/// </summary>
public sealed class TrimExtendVerdictInput
{
    /// <summary>Whether the command itself succeeded; a failed command is unresolved.</summary>
    public bool CommandSuccessful { get; set; }

    /// <summary>
    /// Whether the two edges meet end to start, or null when that coincidence was never measured for this item.
    /// </summary>
    public bool? EndsMatched { get; set; }

    /// <summary>
    /// Whether the pre-repair naked node was captured, so its distance to the nearest endpoint can be judged.
    /// </summary>
    public bool NakedNodeKnown { get; set; }

    /// <summary>
    /// The flagged issue's own hang length, used for both the vacate radius and the meaningful-move bar.
    /// </summary>
    public double OriginalHangDistance { get; set; }

    /// <summary>
    /// The distance from the pre-repair naked node to the nearest endpoint of either edge after the command
    /// (NaN when it was not measured).
    /// </summary>
    public double NearestEndpointToNakedNode { get; set; } = double.NaN;

    /// <summary>
    /// How far the start endpoint moved during the command (NaN when it was not measured).
    /// </summary>
    public double StartEndpointMove { get; set; } = double.NaN;

    /// <summary>How far the end endpoint moved during the command; see <see cref="StartEndpointMove"/>.</summary>
    public double EndEndpointMove { get; set; } = double.NaN;
    public double EqualPointTolerance { get; set; }
    public double VerySmallNodeIssueLength { get; set; }
}

/// <summary>The verdict one rule produces, plus the exact values it compared.</summary>
public sealed class TrimExtendVerdict
{
    /// <summary>True only when the rule found the command did what the flagged issue needed.</summary>
    public bool Resolved { get; set; }

    /// <summary>
    /// One of the <see cref="TrimExtendResolutionVerdict"/> reason constants - never free text.
    /// </summary>
    public string Reason { get; set; } = null!;

    /// <summary>True when the command succeeded and the edges' ends were found matched.</summary>
    public bool EndsMatched { get; set; }
    /// <summary>
    /// True only when the command succeeded and EndsMatched had a value.
    /// </summary>
    public bool CoincidenceKnown { get; set; }

    /// <summary>True when the nearest endpoint is at least <see cref="NakedNodeVacateThreshold"/> away from the naked node.</summary>
    public bool NakedNodeVacated { get; set; }
    /// <summary>
    /// True when either endpoint moved at least MeaningfulMoveThreshold.
    /// </summary>
    public bool MeaningfulEndpointMove { get; set; }
    public double NakedNodeVacateThreshold { get; set; }
    public double MeaningfulMoveThreshold { get; set; }
}

/// <summary>
/// The verdict rule for one trim or extend attempt, kept free of AutoCAD and the fixture cache so it can be unit
/// tested without either.
/// </summary>
public static class TrimExtendResolutionVerdict
{
    public const string ReasonCommandFailed = "CommandFailed";
    public const string ReasonResolvedTailVacatedNakedNode = "Resolved_TailVacatedNakedNode";
    public const string ReasonNotResolvedTailAtNakedNode = "NotResolved_TailAtNakedNode";
    public const string ReasonResolvedEndsMatchedMeaningfulMove = "Resolved_EndsMatchedMeaningfulMove";
    public const string ReasonNotResolvedEndsNotMatched = "NotResolved_EndsNotMatched";
    public const string ReasonNotResolvedNoMeaningfulMove = "NotResolved_NoMeaningfulMove";
    public const string ReasonResolvedMeaningfulMoveOnly = "Resolved_MeaningfulMoveOnly";
    public const string ReasonNotResolvedNoEvidence = "NotResolved_NoEvidence";

    /// <summary>Half the flagged issue's own hang length.</summary>
    public static double NakedNodeVacateThreshold(double originalHangDistance)
        => 0.5 * originalHangDistance;

    /// <summary>
    /// The bar a trim or extend must clear to count as a meaningful geometric change: half the hang length, or the
    /// drawing's small-node length when the hang length is not above the equal-point tolerance.
    /// </summary>
    public static double MeaningfulMoveThreshold(double originalHangDistance, double equalPointTolerance, double verySmallNodeIssueLength)
        => originalHangDistance > equalPointTolerance ? 0.5 * originalHangDistance : verySmallNodeIssueLength;

    /// <summary>
    /// Applies the verdict rule. When the naked node was captured, whether it was vacated is the decisive evidence
    /// and coincidence is not consulted. Otherwise, when coincidence was measured, the ends must match and an
    /// endpoint must have moved meaningfully; when neither is known, a meaningful move alone stands in as evidence.
    /// </summary>
    public static TrimExtendVerdict Decide(TrimExtendVerdictInput input)
    {
        if (input == null)
        {
            throw new ArgumentNullException(nameof(input));
        }

        // A failed command never reports matched ends, whatever EndsMatched says.
        bool endsMatchedForVerdict = input.CommandSuccessful && input.EndsMatched == true;
        bool coincidenceKnown = input.CommandSuccessful && input.EndsMatched.HasValue;

        double naked_node_vacate_threshold = NakedNodeVacateThreshold(input.OriginalHangDistance);
        // A hang no longer than the equal-point tolerance can never count as vacated, and a NaN
        // distance compares false, so neither resolves.
        bool naked_node_vacated = input.NakedNodeKnown && input.OriginalHangDistance > input.EqualPointTolerance && input.NearestEndpointToNakedNode >= naked_node_vacate_threshold;

        double meaningfulMoveThreshold = MeaningfulMoveThreshold(input.OriginalHangDistance, input.EqualPointTolerance, input.VerySmallNodeIssueLength);
        // NaN moves compare false, so unmeasured endpoints never count as a meaningful move.
        bool meaningfulMove = input.StartEndpointMove >= meaningfulMoveThreshold || input.EndEndpointMove >= meaningfulMoveThreshold;

        bool resolved;
        string reason;
        if (!input.CommandSuccessful)
        {
            resolved = false;
            reason = ReasonCommandFailed;
        }
        else if (input.NakedNodeKnown)
        {
            resolved = naked_node_vacated;
            reason = naked_node_vacated ? ReasonResolvedTailVacatedNakedNode : ReasonNotResolvedTailAtNakedNode;
        }
        else if (coincidenceKnown)
        {
            resolved = endsMatchedForVerdict && meaningfulMove;
            reason = resolved
                ? ReasonResolvedEndsMatchedMeaningfulMove
                : endsMatchedForVerdict ? ReasonNotResolvedNoMeaningfulMove : ReasonNotResolvedEndsNotMatched;
        }
        else
        {
            resolved = meaningfulMove;
            reason = meaningfulMove ? ReasonResolvedMeaningfulMoveOnly : ReasonNotResolvedNoEvidence;
        }

        return new TrimExtendVerdict
        {
            Resolved = resolved,
            Reason = reason,
            EndsMatched = endsMatchedForVerdict,
            CoincidenceKnown = coincidenceKnown,
            NakedNodeVacated = naked_node_vacated,
            MeaningfulEndpointMove = meaningfulMove,
            NakedNodeVacateThreshold = naked_node_vacate_threshold,
            MeaningfulMoveThreshold = meaningfulMoveThreshold
        };
    }
}
