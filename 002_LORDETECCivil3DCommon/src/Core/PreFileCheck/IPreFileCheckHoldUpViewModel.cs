namespace LORDETEC.Civil3D.Common.Core.PreFileCheck
{
    /// <summary>
    /// What a defect-detail pane needs from its host in order to show the HoldUp summary: the decision backing the pane.
    /// </summary>
    public interface IPreFileCheckHoldUpViewModel
    {
        /// <summary>The gate decision the pane is summarising; the pane's overall status line reads off this.</summary>
        PreFileCheckGateDecision PreFileCheckDecision { get; }
    }
}
