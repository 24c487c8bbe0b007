/*
 * Opens the global settings modal with a new view model, using either a path given by the caller
 * or the path that ModalManager.Settings holds.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using ModalManager = LORDETEC.Civil3D.Common.Managers.ModalManager;

namespace LORDETEC.Civil3D.Common.Core
{
    /// <summary>
    /// Brings the WPF modal and allows configuring global settings.
    /// </summary>
    internal class GlobalSettings
        : Contracts.IExecuteCommand
    {
        private Document _document;
        private readonly string _path; // To allow custom path.

        public GlobalSettings(Document document, string path = null)
        {
            _document = document;
            _path = path;
        }

        /// <summary>
        /// Implementation of IExecuteCommand.Execute()
        /// </summary>
        public void Execute()
        {
            InitializeModal();
        }

        private void InitializeModal()
        {
            GlobalSettingsViewModel modalViewModel = new();

            // The modal is initialized while a transaction on this document is open. The
            // transaction is disposed without a commit once InitializeModal returns.
            using (_document.TransactionManager.StartTransaction())
            {
                // A null, empty or whitespace-only path such as "   " falls back to
                // ModalManager.Settings.Path. Any other text is passed on unchanged.
                var final = string.IsNullOrWhiteSpace(this._path)
                    ? ModalManager.Settings.Path
                    : this._path;
                ModalManager.InitializeModal(modalViewModel, final);
            }
        }
    }
}
