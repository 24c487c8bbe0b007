/*
 * Holds a default and a selected directory path, and either may be null.
 */
namespace LORDETEC.Civil3D.Common.MVVM.Models
{
    internal class DirectoryModel
    {
        public string? DefaultDirectory { get; set; }
        public string? SelectedDirectory { get; set; }
    }
}
