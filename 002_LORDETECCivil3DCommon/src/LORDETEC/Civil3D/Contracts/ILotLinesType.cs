/*
 * COM-visible, IDispatch-based model of a lot-line report for a front end, carrying issue and
 * success lists, button and title text, and autofix progress fields.
 */
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Dtos;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace LORDETEC.Civil3D.Contracts;

[Guid("9BA43EA8-E523-47CA-809B-31D7A8443D53")]
[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
[ComVisible(true)]
public interface ILotLinesType
{
    List<GradingElementPreparationStatus>? Issues { get; set; }
    List<LotLineSuccessfulOperation>? SuccessfulOperations { get; set; }
    string? ButtonLabel { get; set; }
    string? Title { get; set; }
    bool AutofixBusy { get; set; }
    string? AutofixRequestId { get; set; }
    string? AutofixPhase { get; set; }
    string? AutofixIssueId { get; set; }
    string? NextIssueId { get; set; }
    /// <summary>
    /// The only numeric field, and 64-bit, so it leaves wide headroom before overflow.
    /// </summary>
    long HostMessageSequence { get; set; }
    string? ReportProcessType { get; set; }
    string? ReportCreatedAtUtc { get; set; }

} //ILotLinesType
