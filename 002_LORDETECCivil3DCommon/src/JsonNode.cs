/*
 * Holds one node of a tree of named values for a WPF view: each node carries a name, a value,
 * status text, display flags and child nodes in an observable collection. Every flag and text
 * property stores the new value and then raises OnPropertyChanged with its own name, so bound
 * views refresh. The identifiers and collections are plain auto-properties that raise nothing when
 * changed.
 */
using System.Collections.ObjectModel;
using System.Windows;
using LORDETEC.Civil3D.Common;

public class JsonNode : ViewModelBase
{
    private bool _isExpanded;
    public bool IsExpanded
    {
        get { return _isExpanded; }
        // The setter does not compare with the old value, so assigning the same value again still
        // raises a change notification.
        set
        {
            _isExpanded = value;
            OnPropertyChanged(nameof(IsExpanded));
        }
    }

    private bool _hasCheckBox;
    public bool HasCheckBox
    {
        get { return _hasCheckBox; }
        set
        {
            _hasCheckBox = value;
            OnPropertyChanged(nameof(HasCheckBox));
        }
    }

    private bool _isSelected;
    public bool IsSelected
    {
        get { return _isSelected; }
        set
        {
            _isSelected = value;
            OnPropertyChanged(nameof(IsSelected));
        }
    }

    private bool _showDropdown;
    public bool ShowDropdown
    {
        get { return _showDropdown; }
        set
        {
            _showDropdown = value;
            OnPropertyChanged(nameof(ShowDropdown));
        }
    }

    /// <summary>
    /// Holds a WPF Visibility rather than a bool, so it can be bound to an element's Visibility
    /// directly.
    /// </summary>
    private Visibility _hasStatusColorEllipse;
    public Visibility HasStatusColorEllipse
    {
        get { return _hasStatusColorEllipse; }
        set
        {
            _hasStatusColorEllipse = value;
            OnPropertyChanged(nameof(HasStatusColorEllipse));
        }
    }

    private string _status;
    public string Status
    {
        get { return _status; }
        set
        {
            _status = value;
            OnPropertyChanged(nameof(Status));
        }
    }

    private string _name;
    public string Name
    {
        get { return _name; }
        set
        {
            _name = value;
            OnPropertyChanged(nameof(Name));
        }
    }

    private object _value;
    public object Value
    {
        get { return _value; }
        set
        {
            _value = value;
            OnPropertyChanged(nameof(Value));
        }
    }

    /// <summary>
    /// HandleId and ObjectId are plain strings set from outside; changing them raises no
    /// notification.
    /// </summary>
    public string HandleId { get; set; }

    public string ObjectId { get; set; }

    /// <summary>
    /// Children is created empty by the constructor; adding or removing items notifies through the
    /// collection itself, but replacing the whole collection raises no property change.
    /// </summary>
    public ObservableCollection<JsonNode> Children { get; set; }

    /// <summary>
    /// StatusOptions is not set by the constructor and stays null until assigned.
    /// </summary>
    public ObservableCollection<string> StatusOptions { get; set; }

    /// <summary>
    /// The defaults give a plain node: status "None", no checkbox, no dropdown and the colour
    /// indicator collapsed. Values go through the property setters, so each assignment already
    /// raises OnPropertyChanged while the node is being built.
    /// </summary>
    public JsonNode(string name, object value = null, bool hasCheckBox = false, string status = "None", bool showDropdown = false, Visibility hasStatusColorEllipse = Visibility.Collapsed)
    {
        Name = name;
        Value = value;
        HasCheckBox = hasCheckBox;
        Status = status;
        ShowDropdown = showDropdown;
        HasStatusColorEllipse = hasStatusColorEllipse; // Setzen der Farbanzeige
        // IsActive is declared after the constructor but is an ordinary property; setting it to
        // false here makes the default explicit and raises its notification.
        IsActive = false;
        Children = new ObservableCollection<JsonNode>();
    }

    private bool _isActive;
    public bool IsActive
    {
        get { return _isActive; }
        set
        {
            _isActive = value;
            OnPropertyChanged(nameof(IsActive));
        }
    }
}
