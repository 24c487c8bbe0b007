/*
 * Lets a user pick a folder through a Windows Forms folder dialog and exposes the choice for
 * binding. When nothing has been chosen, it falls back to the Downloads folder under the user
 * profile. The constructor seeds the model's default with that path and wires the browse command.
 * The dialog opens at the current selection and writes back only on OK, which raises the change
 * notification. A separate static helper creates a folder if it is missing and grants the current
 * Windows user full control over it.
 */
using LORDETEC.Civil3D.Common.MVVM.Models;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows.Forms;
using System.Windows.Input;

namespace LORDETEC.Civil3D.Common.MVVM.ViewModels
{
    public class DirectoryBrowserViewModel : ViewModelBase
    {
        private DirectoryModel _directoryModel;
        /// <summary>
        /// Nothing in this class changes this flag, so the browse command's can-execute check
        /// returns true.
        /// </summary>
        private bool _canExecute = true;

        public DirectoryBrowserViewModel()
        {
            _directoryModel = new DirectoryModel();
            _directoryModel.DefaultDirectory = DefaultDirectory;
            BrowseCommand = new RelayCommand(BrowseDirectory, param => _canExecute);
        }

        /// <summary>
        /// Computed on every read, so a profile folder of &lt;profile&gt; yields
        /// &lt;profile&gt;\Downloads each time.
        /// </summary>
        public string DefaultDirectory => Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), "Downloads");

        public string SelectedDirectory
        {
            // A null model value reads as the default, so bindings never get null from here. The
            // setter compares against the raw model value, so assigning the default path while the
            // model is still null stores it and notifies.
            get => _directoryModel.SelectedDirectory ?? DefaultDirectory;
            set
            {
                if (_directoryModel.SelectedDirectory != value)
                {
                    _directoryModel.SelectedDirectory = value;
                    OnPropertyChanged(nameof(SelectedDirectory));
                }
            }
        }

        public ICommand BrowseCommand { get; }

        private void BrowseDirectory(object obj)
        {
            using (var dialog = new FolderBrowserDialog())
            {
                // With nothing chosen yet, the dialog opens at the Downloads default.
                dialog.SelectedPath = SelectedDirectory;

                // Cancelling leaves the current selection untouched.
                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    SelectedDirectory = dialog.SelectedPath;
                }
            }
        }

        /// <summary>
        /// Independent of any view model instance. The outcome is reported through message boxes,
        /// not by a return value or a thrown exception.
        /// </summary>
        public static void SetDirectoryPermissions(string path)
        {
            try
            {
                // Check if the directory exists
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }

                // Get the directory info
                DirectoryInfo dirInfo = new DirectoryInfo(path);

                // Set the access control rules
                DirectorySecurity dirSecurity = dirInfo.GetAccessControl();
                // The rule names the current user's account and inherits to subfolders and files;
                // PropagationFlags.None keeps it on the folder itself as well.
                dirSecurity.AddAccessRule(new FileSystemAccessRule(
                    WindowsIdentity.GetCurrent().Name,  // Current user
                    FileSystemRights.FullControl,  // Full control
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, // Inheritance
                    PropagationFlags.None,  // Propagation
                    AccessControlType.Allow));  // Allow

                // Apply the new access rules
                dirInfo.SetAccessControl(dirSecurity);

                System.Windows.Forms.MessageBox.Show($"Permissions successfully set for {path}");
            }
            catch (System.UnauthorizedAccessException ex)
            {
                // Caught before the general handler so access problems get their own message.
                System.Windows.Forms.MessageBox.Show($"Access denied: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (System.Exception ex)
            {
                System.Windows.Forms.MessageBox.Show($"An error occurred: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
