using LORDETEC.Civil3D.Common.Frontend;

namespace LORDETEC.Civil3D.Common.Managers;

public class Modal
{
    public bool IsOpen { get; set; } = true;
    public string Path { get; set; } // not sure these should be settable outside of ModalManager
    public string Name { get; set; }
    public ModalDimensions Dimensions { get; set; }
    public string Url { get; internal set; }
    /// <summary>
    /// Set only inside the assembly; the URL and view model are assigned by the manager that opens
    /// the modal.
    /// </summary>
    public ViewModelBase ViewModel { get; internal set; }
}
