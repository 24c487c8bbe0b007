/*
 * COM-visible, late-bound (IDispatch) record for one grading issue or command result shown to a
 * front end, holding the affected line, an optional other line, a distance, and resolution and
 * command-success flags.
 */
using LORDETEC.Civil3D.Common.Types;
using System;
using System.Runtime.InteropServices;

namespace LORDETEC.Civil3D.Contracts;

[Guid("C35FFF44-D26F-4CE8-B9D0-88B3355A6536")]
[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
[ComVisible(true)]
public interface IGradingElementPreparationStatus
{
    string LineId { get; set; }
    
    string LotLineIssueType { get; set; }
    
    string IssueId { get; set; }
    
    string Description { get; set; }
    
    string Content { get; set; }

    bool Resolved { get; set; }
    
    string FlagId { get; set; }

    string OtherLineId { get; set; }

    string CommandStatus { get; set; }

    bool CommandSuccess { get; set; }

    string CommandErrorMessage { get; set; }

    double Distance { get; set; }
    
    /// <summary>
    /// Nullable, so a status can carry no error type at all.
    /// </summary>
    GradingErrorType? GradingErrorType { get; set; }

}
