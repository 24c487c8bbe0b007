using System.Runtime.InteropServices;

namespace LORDETEC.Civil3D.Contracts;

/// <summary>
/// Interface of successful operation status to communicate with front end
/// </summary>
[Guid("01D0C1DD-04F1-4A49-A61E-A57DB46C9FED")]
[InterfaceType(ComInterfaceType.InterfaceIsDual)]
[ComVisible(true)]
public interface ILotLineSuccessfulOperation
{
    /// <summary>
    /// This is a dual interface, so it is reachable both by vtable and by name; changing member
    /// order or names changes the COM layout.
    /// </summary>
    string LineId { get; set; }
    
    string FlagId { get; set; }
    
    string Description { get; set; }
    
    bool Resolved { get; set; }
    
    /// <summary>
    /// IssueId links a successful operation back to its GradingElementPreparationStatus issue.
    /// </summary>
    string IssueId { get; set; }
        
} //ILotLineSuccessfulOperation
