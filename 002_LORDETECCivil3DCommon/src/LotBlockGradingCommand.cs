/*
 * Registers LOTZONEGRADING and a hidden re-entry command that share one path. Execute stops both
 * with a hold-up modal when the pre-file check for GatedCommand.Grading fails; otherwise it
 * records the title and the entry mode and calls ExecuteCommand. Run reads that mode, checks the
 * grading prerequisites unless the entry skips them, and opens the lot and zone grading page in
 * the progress palette. A telemetry scope spans Run: it is failed on a validation failure or on an
 * exception from showing the page, and completed after the page is shown.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using LORDETEC.Civil3D.Common.Core.PreFileCheck;
using LORDETEC.Civil3D.Common.MVVM.ViewModels;
using LORDETEC.Civil3D.Common.MVVM.Views;
using LORDETEC.Civil3D.Common.Services;
using LORDETEC.Civil3D.Common.Managers;
using Commands.Production;
using LORDETEC.Civil3D.Common.Commands.Production;

namespace LORDETEC.Civil3D.Common
{
    /// <summary>
    /// Execute operations on the Lot Grading
    /// </summary>
    public class LotBlockGradingCommand : BaseCommand
    {
        public const string Parameter = "LOTZONEGRADING ";
        /// <summary>
        /// Name used by the CommandMethod attribute on ExecuteSkippingPrerequisites, which is
        /// registered with NoHistory and NoUndoMarker; SkipPrerequisitesParameter is the same text
        /// with the trailing space the other Parameter constants carry.
        /// </summary>
        public const string SkipPrerequisitesCommandName = "LORDETEC_LOTZONEGRADING_ANYWAY";
        public const string SkipPrerequisitesParameter = "LORDETEC_LOTZONEGRADING_ANYWAY ";
        public const string Title = "Lot & Zones Grading";
        public const string Content = "Run grading workflows for lots and zones";
        public const string ExpandedContent = "Launch grading workflows to apply presets across lots and zones";
        public const string SmallIcon = "Icons/lot-zones-grading-small.ico";
        public const string LargeIcon = "Icons/lot-zones-grading-large.ico";

        /// <summary>
        /// Entry mode written by Execute just before ExecuteCommand and copied into a local at the
        /// start of Run; each later Execute call overwrites it.
        /// </summary>
        private WizardCommandEntry _entry;

        #region Properties

        public override string CommandTitle => Title;

        public override string CommandContent => Content;

        public override string CommandLargeIcon => LargeIcon;

        public override string CommandSmallIcon => SmallIcon;

        public override string CommandExpandedContent => ExpandedContent;

        public override string CommandParameter => Parameter;

        /// <summary>
        /// Marks this command as a wizard step.
        /// </summary>
        public override bool IsWizardStep => true;

        #endregion

        /// <summary>
        /// Execute Lot Block Grading command (interactive path)
        /// </summary>
        [CommandMethod("LOTZONEGRADING")]
        public void ExecuteLotBlockGradingCommand()
        {
            Execute(WizardCommandEntry.Interactive);
        }

        /// <summary>
        /// Internal re-entry command that skips the grading prerequisites check.
        /// </summary>
        [CommandMethod(SkipPrerequisitesCommandName, CommandFlags.NoHistory | CommandFlags.NoUndoMarker)]
        public void ExecuteSkippingPrerequisites()
        {
            Execute(WizardCommandEntry.SkipPrerequisites);
        }

        /// <summary>
        /// Shared pre-validation + ExecuteCommand dispatch.
        /// </summary>
        private void Execute(WizardCommandEntry entry)
        {
            Document doc = DocumentManager.ActiveDocument;

            var fileCheckResult = GradingCommandValidationHelper.ValidatePreFileCheckPrerequisite(doc, GatedCommand.Grading);
            if (!fileCheckResult.IsValid)
            {
                // When the pre-file check fails, the command ends here, so neither the form title
                // nor the entry mode is updated.
                GradingCommandValidationHelper.LaunchHoldUpModal(doc, fileCheckResult);
                return;
            }

            GradingStateManager.FormTitle = Title;
            _entry = entry;
            ExecuteCommand();
        }

        /// <summary>
        /// Run Lot & Zones Grading operations
        /// </summary>
        /// <param name="doc"></param>
        protected override void Run(Document doc)
        {
            GradingStateManager.SetFormParameter(doc, Parameter);
            // Pre-create the persistent file ID before telemetry starts.
            PersistentFileIdService.GetOrCreatePersistentFileId(doc);

            // Declared with using var, the scope is disposed when Run exits. Before that, the
            // validation-failure return calls Fail, the successful palette display calls Complete,
            // and an exception from the palette block calls Fail before being rethrown. The
            // context factory is passed as a delegate rather than as a built value.
            using var telemetryScope = new Telemetry.PluginWorkflowTelemetryScope("lot_zone_grading", doc?.Name, () => PluginTelemetryContextFactory.Create(doc));
            WizardCommandEntry entry = _entry;

            // Only the interactive entry runs ValidateGradingPrerequisites; the re-entry command
            // goes straight to opening the page.
            if (entry != WizardCommandEntry.SkipPrerequisites)
            {
                GradingCommandValidationResult validation = GradingCommandValidationHelper.ValidateGradingPrerequisites(doc);
                if (!validation.IsValid)
                {
                    // Double line breaks in the error text become single spaces so the message
                    // stays on one line; for example "A\n\nB" is written as "A B".
                    Loggers.GradingFeatureLinesLogger.Debug($"\n{validation.ErrorMessage.Replace("\n\n", " ")}\n");

                    if (validation.HoldUpModal != null)
                    {
                        GradingCommandValidationHelper.LaunchHoldUpModal(doc, validation);
                    }
                    else
                    {
                        doc?.Editor?.WriteMessage($"\n{validation.ErrorMessage.Replace("\n\n", " ")}\n");
                    }
                    // Recorded for both the modal branch and the command-line branch, before
                    // returning without opening the grading page.
                    telemetryScope.Fail("validation_failed", "Grading prerequisites validation failed.", "lot_zone_grading");
                    return;
                }
            }
            else
            {
                Loggers.GradingFeatureLinesLogger.Debug("\nSkipping validation - proceeding with grading anyway.\n");
            }

            try
            {
                Web2ViewControl web2ViewControl = new(new LotBlockGradingViewModel(FileName), ModalManager.LotBlockGrading.Path);

                string fileKey = WindowFocusHelper.GetC3DFileName();
                // A per-drawing title keyed by the Civil 3D file name takes precedence; a missing
                // or empty entry falls back to the title set in Execute.
                if (GradingStateManager.FormTitlesByFile.TryGetValue(fileKey, out string? fileTitle)
                    && !string.IsNullOrEmpty(fileTitle))
                {
                    PaletteSetServices.ShowProgressPalette(fileTitle, web2ViewControl, true, 100, true, true);
                }
                else
                {
                    PaletteSetServices.ShowProgressPalette(GradingStateManager.FormTitle, web2ViewControl, true, 100, true, true);
                }
                // Reached only if ShowProgressPalette returns without throwing.
                telemetryScope.Complete();
            }
            catch (System.Exception ex)
            {
                telemetryScope.Fail(ex, "lot_zone_grading");
                throw;
            }
        }
    }
}
