using LORDETEC.Civil3D.Common;
using LORDETEC.Civil3D.Common.MVVM.ViewModels;
using LORDETEC.Civil3D.Common.MVVM.Views;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Cancellation.Checks;
using LORDETEC.Civil3D.Common.Commands.Production;
using LORDETEC.Civil3D.Common.Core.PreFileCheck;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Services;
using LORDETEC.Civil3D.Contracts;
using global::Core;
using global::Commands.Production;
using global::Utils;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using SWF = System.Windows.Forms;

namespace LORDETEC.Civil3D.Common
{
    /// <summary>
    /// Grading Features command: 2D line work for the lot-raising process — validate/repair 2D lot geometry and produce the feature lines for grading.
    /// All "2DLINEWORK " invocations run this phase.
    /// </summary>
    public class GradingFeatureLines2DWorkCommand : BaseCommand
    {
        // Primary command - always shows the wizard (this is the public interface)
        public const string Parameter = "2DLINEWORK ";

        // Internal command to skip prerequisite checks (for "do anyway" button)
        public const string SkipPrerequisitesCommandName = "LORDETEC_2DLINEWORK_ANYWAY";
        /// <summary>
        /// The trailing space ends the command when the string is sent to the command line; the
        /// attribute uses the name without it.
        /// </summary>
        public const string SkipPrerequisitesParameter = "LORDETEC_2DLINEWORK_ANYWAY ";

        // Internal command for running the workflow after wizard completion
        public const string RunWorkCommandName = "LORDETEC_RUN_2DLINEWORK";
        public const string RunWorkParameter = "LORDETEC_RUN_2DLINEWORK ";

        public const string Title = "2D Checks";
        public const string Content = "Validate and repair 2D lot geometry before grading.";

        // More verbose information will show when not in condensed mode
        public const string ExpandedContent = "Check node errors, validate feature lines, split geometry, and create feature lines to ready lots for grading.";

        public const string SmallIcon = "Icons/lot-doctor-small.ico";

        public const string LargeIcon = "Icons/lot-doctor-large.ico";

        // Track which command was invoked to control wizard/validation behavior
        private WizardCommandEntry _entry;

        public override string CommandTitle => Title;
        public override string CommandContent => Content;
        public override string CommandLargeIcon => LargeIcon;
        public override string CommandSmallIcon => SmallIcon;
        public override string CommandExpandedContent => ExpandedContent;
        public override string CommandParameter => Parameter;
        public override bool IsWizardStep => true; // This is a pre-grading command

        protected override List<SettingModel> InitializeSettings()
        {
            // The unclassified output folder defaults to the user's desktop.
            _unclassifiedJsonPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

            List<SettingModel> s =
            [
                new SettingModel(LayerManager.LOTLINE_JSON_NAME, LayerManager.LOT_LINES_LAYER_PATTERN, LayerManager.LOT_LINES_LAYER_PATTERN),
                new SettingModel(LayerManager.CURB_JSON_NAME, LayerManager.CURB_LINES_LAYER_PATTERN, LayerManager.CURB_LINES_LAYER_PATTERN),
                new SettingModel(LayerManager.EDGE_OF_PAVEMENT_JSON_NAME, LayerManager.EOP_LINES_LAYER_PATTERN, LayerManager.EOP_LINES_LAYER_PATTERN),
                new SettingModel(LayerManager.EDGE_OF_SWALE_JSON_NAME, LayerManager.EOS_LINES_LAYER_PATTERN, LayerManager.EOS_LINES_LAYER_PATTERN),
                new SettingModel(LayerManager.RIGHT_OF_WAY_JSON_NAME, LayerManager.RW_LINES_LAYER_PATTERN, LayerManager.RW_LINES_LAYER_PATTERN),
                new SettingModel(LayerManager.ROAD_COMBO_JSON_NAME, LayerManager.ROADS_COMBO_LAYER_PATTERN, LayerManager.ROADS_COMBO_LAYER_PATTERN),
                new SettingModel(LayerManager.ROAD_CENTER_LINE_JSON_NAME, LayerManager.ROAD_CENTER_LINE_LAYER_PATTERN, LayerManager.ROAD_CENTER_LINE_LAYER_PATTERN),
                new SettingModel(LayerManager.InvalidFeatureLineLayerName, LayerManager.InvalidFeatureLineLayerName, LayerManager.InvalidFeatureLineLayerName),
                new SettingModel(LayerManager.InvalidExtendLayerName, LayerManager.InvalidExtendLayerName, LayerManager.InvalidExtendLayerName),
                new SettingModel(LayerManager.InvalidSplitLayerName, LayerManager.InvalidSplitLayerName, LayerManager.InvalidSplitLayerName),
                new SettingModel(LayerManager.InvalidAdjacentLayerName, LayerManager.InvalidAdjacentLayerName, LayerManager.InvalidAdjacentLayerName),
                new SettingModel(LayerManager.InvalidOverlapLayerName, LayerManager.InvalidOverlapLayerName, LayerManager.InvalidOverlapLayerName),
                new SettingModel("persistentFileId", "", ""),
                new SettingModel("unclassified", _unclassifiedJsonPath, _unclassifiedJsonPath)
            ];

            return s;
        }

        /// <summary>
        /// Primary command - shows wizard and then runs the workflow
        /// This is what users should use
        /// </summary>
        [CommandMethod("2DLINEWORK")]
        public void ExecuteGradingFeatureLinesCommand()
        {
            Execute(WizardCommandEntry.Interactive);
        }

        /// <summary>
        /// Internal command - skips prerequisite checks but still shows wizard
        /// Used by the "do anyway" button in the hold-up modal
        /// </summary>
        [CommandMethod(SkipPrerequisitesCommandName, CommandFlags.NoHistory | CommandFlags.NoUndoMarker)]
        public void ExecuteSkippingPrerequisites()
        {
            Execute(WizardCommandEntry.SkipPrerequisites);
        }

        /// <summary>
        /// Internal command - runs the workflow without showing wizard
        /// Used after wizard completion to continue processing
        /// </summary>
        [CommandMethod(RunWorkCommandName, CommandFlags.NoHistory | CommandFlags.NoUndoMarker)]
        public void ExecuteRunWork()
        {
            Execute(WizardCommandEntry.RunWork);
        }

        /// <summary>
        /// Common execute method that handles all three command paths
        /// </summary>
        private void Execute(WizardCommandEntry entry)
        {
            // The prerequisite gate runs for every entry point, including RunWork, before any
            // state is stored.
            Document doc = DocumentManager.ActiveDocument;

            // Validate the pre-file-check prerequisite for this command
            var validationResult = GradingCommandValidationHelper.ValidatePreFileCheckPrerequisite(doc, GatedCommand.LineWork2D);

            if (!validationResult.IsValid)
            {
                // Launch the hold-up modal with appropriate guidance (set in validation result)
                GradingCommandValidationHelper.LaunchHoldUpModal(doc, validationResult);
                return;
            }

            // Set the form title statically (no error checking needed)
            GradingStateManager.FormTitle = Title;

            // Store the entry point for Run()
            _entry = entry;

            // Execute the command using ExecuteCommand() - this creates Document, transaction, and calls Run(doc)
            ExecuteCommand();
        }

        /// <summary>
        /// Run method called by BaseCommand.ExecuteCommand().
        /// Behavior depends on the entry point:
        /// - RunWork: Actually execute the workflow (called after wizard is submitted)
        /// - SkipPrerequisites/Interactive: Just launch the wizard
        /// </summary>
        protected override void Run(Document doc)
        {
            // Store the FormTitle in CustomWindowTitlesByFilename using filename as key (only if not already stored)
            GradingStateManager.SetFormParameter(doc, Parameter);

            // Copied into a local so the deferred task keeps this entry even if another invocation
            // changes the field.
            WizardCommandEntry entry = _entry;

            switch (entry)
            {
                case WizardCommandEntry.RunWork:
                    // ========== RUN MODE ==========
                    // Called after wizard completion - actually execute the workflow (no validation - wizard/dialog submission is enough)

                    // Create instance with command-line settings
                    var runWork = new GradingFeatureLines2DWork(doc, _settings);
                    GradingStateManager.GradingFeatureLines2DWorkInstance = runWork;

                    // The work runs inside a cancellation scope; the transaction is committed only
                    // when no cancellation was requested, so a cancelled run is left uncommitted.
                    var lordetec_run_2dlinework = new AsyncTask(() =>
                    {
                        using (var _ = ChecksCancellation.BeginRun(doc, GradingFeatureLines2DWorkCommand.Parameter))
                        {
                        using TransactionContext transactionContext = TransactionContext.StartTransaction(doc, "Run2D");

                        // Apply wizard payload captured when the wizard completed (survives MVVM disposal)
                        var wizardPayload = WizardStateService.GetPendingWizard2DPayload(doc);

                        if (wizardPayload != null)
                        {
                            runWork.ApplyWizardPayload(wizardPayload);
                        }

                            // Check for pending project name from WebView2 wizard and set it
                            string pendingProjectName = WizardStateService.GetAndClearPendingProjectName(doc);
                            // The pending name is consumed here, so it is queued to be restored if
                            // the run is cancelled and the wizard can offer it again.
                            if (!string.IsNullOrEmpty(pendingProjectName))
                            {
                                ChecksCancellation.OnCancelled(() =>
                                    WizardStateService.SetPendingProjectName(doc, pendingProjectName));
                            }

                        // A name already carried by the payload wins over the pending one.
                        if (!string.IsNullOrEmpty(pendingProjectName) && string.IsNullOrEmpty(runWork.ProjectName))
                        {
                            runWork.ProjectName = pendingProjectName;
                            runWork.SetProjectNameInFileOperations();
                        }
                        
                        // For interactive flows that restart their worker from scratch (e.g. two layers
                        // combined to become one), open the wizard again instead of the layer review form.
                        runWork.OpenWizardInsteadOfLayerNameReview = true;

                        // Check layer requirements before executing
                        runWork.CheckForLayersRequirements();

                        // Layer requirement checks can stop the run; the transaction still commits
                        // when nothing was cancelled.
                        if (runWork.CanExecuteAfterValidation)
                        {
                        runWork.RunGradingFeatureLinesOperations();
                        }

                        if (!ChecksCancellation.IsCancellationRequested())
                            transactionContext.Complete();
                        }
                    });

                    lordetec_run_2dlinework.OnStartOperationWithUIAsync();

                    // Sent after the task is started, with no step or data.
                    WebSocketServerManager.Server?.SendProgress(GetType().Name, null, null);

                    break;

                case WizardCommandEntry.SkipPrerequisites:
                case WizardCommandEntry.Interactive:
                // Anything other than RunWork only opens the wizard; finishing the wizard starts
                // the RunWork command.
                default:
                    // ========== INTERACTIVE MODE ==========
                    // Just launch the wizard window - don't actually execute the workflow
                    // Wizard completion will trigger "run" mode which calls RunGradingFeatureLinesOperations()

                    var launchWizard = new AsyncTask(() =>
                    {
                        // Create instance to check if we can execute after validation
                        var checkCanExecute = new GradingFeatureLines2DWork(doc, _settings)
                        {
                            OpenWizardInsteadOfLayerNameReview = true
                        };

                        // Check if we can execute (dialogue/wizard will be shown)
                        checkCanExecute.CheckForLayersRequirements();

                        if (!checkCanExecute.CanExecuteAfterValidation)
                        {
                            // Execution cancelled
                            return;
                        }

                        // Check prerequisites unless skipping
                        if (entry != WizardCommandEntry.SkipPrerequisites)
                        {
                            // The "do anyway" entry skips only these 2D prerequisites; the
                            // pre-file check in Execute still applies.
                            var validationResult = GradingCommandValidationHelper.Validate2DWorkPrerequisites(doc);

                            if (!validationResult.IsValid)
                            {
                                GradingFeatureLinesLogger.Debug("\n" + validationResult.ErrorMessage.Replace("\n\n", " ") + "\n");

                                if (validationResult.HoldUpModal != null)
                                {
                                    GradingCommandValidationHelper.LaunchHoldUpModal(doc, validationResult);
                                }
                                else
                                {
                                    MessageBox.Show(validationResult.ErrorMessage, validationResult.ErrorTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                                }
                                return;
                            }
                        }
                        else
                        {
                            GradingFeatureLinesLogger.Debug("\nSkipping validation - opening wizard.\n");
                        }

                        // Launch state-based wizard
                        var wizardViewModel = new WizardViewModel();
                        string url = "wizard/2d-checks/set-your-project_name";

                        // Check if user has already completed this wizard once - skip project name step
                        if (WizardStateService.HasCompletedWizardOnce(doc))
                        {
                            // Returning users get a flag in the wizard URL so it can skip the
                            // project name step.
                            url += "?returning=true";
                        }

                        var web2View = new Web2ViewControl(wizardViewModel, url);

                        // Use the stored title for the current file if available
                        string currentFileName = WindowFocusHelper.GetC3DFileName();

                        // A title stored for the current file is preferred; otherwise the shared
                        // form title set in Execute is used.
                        if (GradingStateManager.FormTitlesByFile.TryGetValue(currentFileName, out string? storedTitle) &&
                            !string.IsNullOrEmpty(storedTitle))
                        {
                            PaletteSetServices.ShowProgressPalette(storedTitle, web2View, true, 100, true, true);
                        }
                        else
                        {
                            // Fallback to GradingStateManager.FormTitle if no stored title for current file
                            PaletteSetServices.ShowProgressPalette(GradingStateManager.FormTitle, web2View, true, 100, true, true);
                        }
                    });

                    launchWizard.OnStartOperationWithUIAsync();

                    break;
            }
        }
    }
}
