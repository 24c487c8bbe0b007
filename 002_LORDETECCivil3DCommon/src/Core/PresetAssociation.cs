/*
 * Opens the preset association modal with a new view model and the path held by
 * ModalManager.LotBlockGrading.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using LORDETEC.Civil3D.Common.MVVM.ViewModels;
using ModalManager = LORDETEC.Civil3D.Common.Managers.ModalManager;

namespace LORDETEC.Civil3D.Common.Core
{
    /// <summary>
    /// Brings the WPF modal and allows configuring preset association.
    /// </summary>
    internal class PresetAssociation
        : Contracts.IExecuteCommand
    {
        private Document _document;

        public PresetAssociation(Document document)
        {
            _document = document;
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
            PresetAssociationViewModel modalViewModel = new();

            // Unlike GlobalSettings, there is no path override. The modal is initialized inside a
            // document transaction that is disposed without a commit once InitializeModal returns.
            using (_document.TransactionManager.StartTransaction())
            {
                ModalManager.InitializeModal(modalViewModel, ModalManager.LotBlockGrading.Path);
            }
        }
    }
}
