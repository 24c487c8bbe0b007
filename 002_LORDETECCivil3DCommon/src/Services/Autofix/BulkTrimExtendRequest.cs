using System;
using System.Collections.Generic;
using LORDETEC.Civil3D.Common.Dtos;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace LORDETEC.Civil3D.Common.Services.Autofix;

/// <summary>
/// Everything needed to run one trim or extend command for one queued flag, captured up front.
/// </summary>
public sealed class BulkTrimExtendRequest
{
    public GradingElementPreparationStatus Issue { get; set; } = null!;
    public string Command { get; set; } = null!;
    public List<ObjectId> CurveIds { get; set; } = null!;
    public EdgeWrapperBase AssociatedEdge { get; set; }
    public Point3d? HangNodeReferenceWcs { get; set; }
    public double OriginalHangDistance { get; set; }
    /// <summary>
    /// Expected to be the issue description already lower-cased, matching how DetermineCommand
    /// tests it.
    /// </summary>
    public string DescriptionLower { get; set; }

    /// <summary>
    /// Set when the request could not be prepared; the item is skipped rather than run.
    /// </summary>
    public string SkipReason { get; set; }
}

/// <summary>
/// The per-item record one bulk trim/extend run hands back.
/// </summary>
public sealed class BulkTrimExtendItemResult
{
    public const string OutcomeResolved = "resolved";
    public const string OutcomeNotResolved = "not_resolved";
    public const string OutcomeSkipped = "skipped";
    public const string OutcomeFaulted = "faulted";
    public const string OutcomeChunkAborted = "chunk_aborted";

    public GradingElementPreparationStatus Issue { get; set; } = null!;
    public EdgeWrapperBase AssociatedEdge { get; set; }
    public string Command { get; set; } = null!;
    public bool Resolved { get; set; }

    /// <summary>One of the <c>Outcome*</c> constants above.</summary>
    public string Outcome { get; set; } = null!;

    /// <summary>Reason string for a skipped, faulted, or unverified result.</summary>
    public string Reason { get; set; } = null!;

    public bool CommandSucceeded { get; set; }

    /// <summary>Null when coincidence of the two matched edges' ends was never measured.</summary>
    public bool? EndsMatched { get; set; }
    public Exception Exception { get; set; } = null!;
    public long DurationMs { get; set; }
}
