/*
 * Defines COM-visible data objects that carry a grading review report: its issues, the operations
 * that succeeded, the button label and title, the autofix progress fields and the report metadata.
 * Each class has a fixed GUID as its COM identity. With ClassInterfaceType.None, COM clients reach
 * the members only through the implemented contract interfaces, so any member added here must also
 * be added to its interface to be visible to them.
 */
using LORDETEC.Civil3D.Contracts;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using LORDETEC.Civil3D.Common.Dtos;

namespace LORDETEC.Civil3D.Dtos
{
    [Guid("C73560FE-DDB9-443B-97B7-E4A80C1DEB6C")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class LotLinesType : ILotLinesType
    {       
          
        public List<GradingElementPreparationStatus> Issues { get; set; }
        public List<LotLineSuccessfulOperation> SuccessfulOperations { get; set; }
        public string ButtonLabel { get; set; }
        public string Title { get; set; }
        public bool AutofixBusy { get; set; }
        public string AutofixRequestId { get; set; }
        public string AutofixPhase { get; set; }
        public string AutofixIssueId { get; set; }
        public string NextIssueId { get; set; }
        public long HostMessageSequence { get; set; }
        public string ReportProcessType { get; set; }
        public string ReportCreatedAtUtc { get; set; }
    }


    [Guid("41CBD3E0-F4F2-4BAC-AD2F-613E14789AEA")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class LotLineSuccessfulOperation : ILotLineSuccessfulOperation
    {
        public string LineId { get; set; }
        public string FlagId { get; set; }
        public string Description { get; set; }
        public bool Resolved { get; set; }
        public string IssueId { get; set; }
    }
}
