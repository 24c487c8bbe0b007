using System;
using System.IO;
using System.Security.AccessControl;
using System.Windows.Forms;
using System.Windows.Input;
using LORDETEC.Civil3D.Common.MVVM.Models;

namespace LORDETEC.Civil3D.Common.MVVM.ViewModels
{
    /// <summary>
    /// ViewModel for the Directory Browser, responsible for managing the directory selection.
    /// </summary>
    public class DirectoryBrowserViewModel : ViewModelBase
    {
        private DirectoryModel _directoryModel;
        private bool _canExecute = true;

        /// <summary>
        /// Constructor for DirectoryBrowserViewModel. Initializes the command and other properties.
        /// </summary>
        public DirectoryBrowserViewModel()
        {
            // The model is seeded with the default directory, but SelectedDirectory still falls
            // back to it until a folder is chosen.
            _directoryModel = new DirectoryModel { DefaultDirectory = DefaultDirectory };
            BrowseCommand = new RelayCommand(BrowseDirectory, param => _canExecute);
        }

        /// <summary>
        /// Gets the default directory for file storage.
        /// </summary>
        public string DefaultDirectory =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");

        /// <summary>
        /// Gets or sets the selected directory, defaulting to the default directory.
        /// </summary>
        public string SelectedDirectory
        {
            // Until a folder is set, callers always get a non-null path under the user's profile.
            get { return _directoryModel.SelectedDirectory ?? DefaultDirectory; }
            set
            {
                if (_directoryModel.SelectedDirectory != value)
                {
                    _directoryModel.SelectedDirectory = value;
                    OnPropertyChanged(nameof(SelectedDirectory));
                }
            }
        }

        /// <summary>
        /// Command for browsing the directory selection.
        /// </summary>
        public ICommand BrowseCommand { get; }

        /// <summary>
        /// Opens a folder browser dialog to allow the user to select a directory.
        /// </summary>
        /// <param name="obj">A parameter passed to the command (not used here).</param>
        private void BrowseDirectory(object obj)
        {
            using (var folderBrowserDialog = new FolderBrowserDialog())
            {
                // The dialog opens on the current choice, so the first browse starts in the
                // default folder.
                folderBrowserDialog.SelectedPath = SelectedDirectory;
                if (folderBrowserDialog.ShowDialog() == DialogResult.OK)
                {
                    // The choice is kept only when the dialog returns OK; cancelling keeps the
                    // previous folder.
                    SelectedDirectory = folderBrowserDialog.SelectedPath;
                }
            }
        }

        /// <summary>
        /// Sets the file system permissions for a specified directory.
        /// </summary>
        /// <param name="path">The path of the directory.</param>
        public static void SetDirectoryPermissions(string path)
        {
            // Creates the folder if it does not exist, then gives the current Windows user full
            // control over it and everything under it. The result is always shown in a message box
            // and nothing is rethrown, so callers cannot tell success from failure.
            try
            {
                // Ensure the directory exists
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }

                // Get the DirectoryInfo object for the specified path
                DirectoryInfo dirInfo = new DirectoryInfo(path);

                // Get the current directory security settings
                DirectorySecurity dirSecurity = dirInfo.GetAccessControl();

                // Add an access rule to give full control to the user
                dirSecurity.AddAccessRule(new FileSystemAccessRule(
                    System.Security.Principal.WindowsIdentity.GetCurrent().Name, // User name
                    FileSystemRights.FullControl, // Full control permission
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, // Apply to all subfolders and files
                    PropagationFlags.None, // No specific flags
                    AccessControlType.Allow)); // Allow permission

                // Apply the updated security settings to the directory
                dirInfo.SetAccessControl(dirSecurity);

                // Inform the user that permissions were successfully set
                MessageBox.Show($"Permissions successfully set for {path}");
            }
            catch (UnauthorizedAccessException ex)
            {
                // Handle access denied errors
                MessageBox.Show("Access denied: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception ex)
            {
                // Handle any other errors that occur
                MessageBox.Show("An error occurred: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
