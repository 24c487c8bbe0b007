using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using LORDETEC.Civil3D.Common.Core.PreFileCheck;
using LORDETEC.Civil3D.Common.MVVM.Models;
using LORDETEC.Civil3D.Common.MVVM.ViewModels;
using LORDETEC.Civil3D.Common.MVVM.Views;
using LORDETEC.Civil3D.Common.Services;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Cancellation.Checks;
using LORDETEC.Civil3D.Contracts;
using Commands.Production;
using LORDETEC.Civil3D.Common.Commands.Production;

namespace LORDETEC.Civil3D.Common
{
    /// <summary>
    /// Execute operations on the Grading Feature Lines 3D Work
    /// </summary>
    public class GradingFeatureLines3DWorkCommand : BaseCommand
    {
        /// <summary>
        /// The trailing space is part of the value. The string without it is the CommandMethod
        /// name, and the string is passed to SetFormParameter and ChecksCancellation.BeginRun as the
        /// form key, so a change must be made in all three.
        /// </summary>
        public const string Parameter = "3DLINEWORK ";
        /// <summary>
        /// This is the bare command name the CommandMethod attribute registers. The space-suffixed
        /// twin below is a separate constant, so both must be kept in step if either is renamed.
        /// </summary>
        public const string SkipPrerequisitesCommandName = "LORDETEC_3DLINEWORK_ANYWAY";
        public const string SkipPrerequisitesParameter = "LORDETEC_3DLINEWORK_ANYWAY ";
        /// <summary>
        /// This re-entry command runs the work with no wizard. It shares Run() with the interactive
        /// path and is told apart only by _entry.
        /// </summary>
        public const string RunWorkCommandName = "LORDETEC_RUN_3DLINEWORK";
        public const string RunWorkParameter = "LORDETEC_RUN_3DLINEWORK ";
        public const string Title = "3D Checks";
        public const string Content = "Create and extend 3D feature lines for grading.";
        public const string ExpandedContent = "Extend feature lines and compute elevations across RW, CURB, EOP, or EOS geometry to prep for grading.";
        public const string SmallIcon = "Icons/feature-line-small.ico";
        public const string LargeIcon = "Icons/feature-line-large.ico";

        /// <summary>
        /// Entry mode for this command instance. Set before ExecuteCommand()
        /// so Run() can read it.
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
        /// The order of this list is the order in which settings are handed to the base class. Each
        /// entry passes its layer pattern twice, and the two copies must stay identical.
        /// </summary>
        protected override List<SettingModel> InitializeSettings()
        {
            // The unclassified JSON path defaults to the user's Desktop and is captured here, when
            // the settings are built.
            _unclassifiedJsonPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

            return new List<SettingModel>
            {
                new SettingModel(LayerManager.LOTLINE_JSON_NAME, LayerManager.LOT_LINES_LAYER_PATTERN, LayerManager.LOT_LINES_LAYER_PATTERN),
                new SettingModel(LayerManager.CURB_JSON_NAME, LayerManager.CURB_LINES_LAYER_PATTERN, LayerManager.CURB_LINES_LAYER_PATTERN),
                new SettingModel(LayerManager.EDGE_OF_PAVEMENT_JSON_NAME, LayerManager.EOP_LINES_LAYER_PATTERN, LayerManager.EOP_LINES_LAYER_PATTERN),
                new SettingModel(LayerManager.EDGE_OF_SWALE_JSON_NAME, LayerManager.EOS_LINES_LAYER_PATTERN, LayerManager.EOS_LINES_LAYER_PATTERN),
                new SettingModel(LayerManager.RIGHT_OF_WAY_JSON_NAME, LayerManager.RW_LINES_LAYER_PATTERN, LayerManager.RW_LINES_LAYER_PATTERN),
                new SettingModel(LayerManager.ROAD_COMBO_JSON_NAME, LayerManager.ROADS_COMBO_LAYER_PATTERN, LayerManager.ROADS_COMBO_LAYER_PATTERN),
                new SettingModel(LayerManager.ROAD_CENTER_LINE_JSON_NAME, LayerManager.ROAD_CENTER_LINE_LAYER_PATTERN, LayerManager.ROAD_CENTER_LINE_LAYER_PATTERN),
                new SettingModel(LayerManager.SIDEWALK_JSON_NAME, LayerManager.SIDEWALK_LAYER_PATTERN, LayerManager.SIDEWALK_LAYER_PATTERN),
                new SettingModel(LayerManager.PROPERTY_LINE_JSON_NAME, LayerManager.PROPERTY_LINE_LAYER_PATTERN, LayerManager.PROPERTY_LINE_LAYER_PATTERN),
                new SettingModel(LayerManager.POND_TOP_OF_BANK_JSON_NAME, LayerManager.POND_TOP_OF_BANK_LAYER_PATTERN, LayerManager.POND_TOP_OF_BANK_LAYER_PATTERN),
                new SettingModel(LayerManager.BASIN_JSON_NAME, LayerManager.BASIN_LAYER_PATTERN, LayerManager.BASIN_LAYER_PATTERN),
                new SettingModel(LayerManager.LIMIT_OF_GRADE_JSON_NAME, LayerManager.LIMIT_OF_GRADE_LAYER_PATTERN, LayerManager.LIMIT_OF_GRADE_LAYER_PATTERN),
                new SettingModel(LayerManager.LIMIT_OF_EXCLUSION_JSON_NAME, LayerManager.LIMIT_OF_EXCLUSION_LAYER_PATTERN, LayerManager.LIMIT_OF_EXCLUSION_LAYER_PATTERN),
                new SettingModel(LayerManager.WETLAND_BUFFER_LINE_JSON_NAME, LayerManager.WETLAND_BUFFER_LINE_LAYER_PATTERN, LayerManager.WETLAND_BUFFER_LINE_LAYER_PATTERN),
                new SettingModel(LayerManager.InvalidFeatureLineLayerName, LayerManager.InvalidFeatureLineLayerName, LayerManager.InvalidFeatureLineLayerName),
                new SettingModel(LayerManager.InvalidExtendLayerName, LayerManager.InvalidExtendLayerName, LayerManager.InvalidExtendLayerName),
                new SettingModel(LayerManager.InvalidSplitLayerName, LayerManager.InvalidSplitLayerName, LayerManager.InvalidSplitLayerName),
                new SettingModel(LayerManager.InvalidAdjacentLayerName, LayerManager.InvalidAdjacentLayerName, LayerManager.InvalidAdjacentLayerName),
                new SettingModel(LayerManager.InvalidOverlapLayerName, LayerManager.InvalidOverlapLayerName, LayerManager.InvalidOverlapLayerName),
                new SettingModel("persistentFileId", "", ""),
                new SettingModel("unclassified", _unclassifiedJsonPath, _unclassifiedJsonPath) // manage this as unclassified json path
            };
        }
        /// <summary>
        /// Execute Grading Feature lines 3D Work command (interactive path — shows wizard with all pre-filled)
        /// </summary>
        [CommandMethod("3DLINEWORK")]
        public void ExecuteGradingFeatureLinesCommand()
        {
            Execute(WizardCommandEntry.Interactive);
        }

        /// <summary>
        /// Internal re-entry command that skips the 3D Work prerequisites check.
        /// Always shows the wizard with pre-filled layer selections before running.
        /// </summary>
        [CommandMethod(SkipPrerequisitesCommandName, CommandFlags.NoHistory | CommandFlags.NoUndoMarker)]
        public void ExecuteSkippingPrerequisites()
        {
            Execute(WizardCommandEntry.SkipPrerequisites);
        }

        /// <summary>
        /// Internal re-entry command. Skips the wizard and the 3D Work prerequisites check
        /// and runs the grading work directly with the last persisted layer configuration.
        /// </summary>
        [CommandMethod(RunWorkCommandName, CommandFlags.NoHistory | CommandFlags.NoUndoMarker)]
        public void ExecuteRunWork()
        {
            Execute(WizardCommandEntry.RunWork);
        }

        /// <summary>
        /// Shared pre-validation + ExecuteCommand dispatch.
        /// </summary>
        private void Execute(WizardCommandEntry entry)
        {
            // The pre-file check runs before ExecuteCommand for all three entry modes, so even
            // RunWork and SkipPrerequisites stop here if it fails.
            Document doc = DocumentManager.ActiveDocument;

            var fileCheckResult = GradingCommandValidationHelper.ValidatePreFileCheckPrerequisite(doc, GatedCommand.LineWork3D);
            if (!fileCheckResult.IsValid)
            {
                GradingCommandValidationHelper.LaunchHoldUpModal(doc, fileCheckResult);
                return;
            }

            GradingStateManager.FormTitle = Title;
            // _entry has to be set before ExecuteCommand() because Run() reads it. It is an
            // instance field, so it holds the mode of the most recent Execute call on this
            // instance.
            _entry = entry;
            ExecuteCommand();
        }

        /// <summary>
        /// Run Grading Feature lines 3D Work operations
        /// </summary>
        /// <param name="doc"></param>
        protected override void Run(Document doc)
        {
            GradingStateManager.SetFormParameter(doc, Parameter);
            // The entry is copied into a local before any AsyncTask starts, so the lambdas capture
            // this run's mode and not a later write to _entry.
            WizardCommandEntry entry = _entry;
            if (entry == WizardCommandEntry.RunWork)
            {
                // Bypass-prerequisites path: skip the wizard and run the work directly
                // using whatever LayerConfiguration was last persisted. Each run is
                // wrapped in a cooperative-cancellation scope.
                GradingFeatureLines3DWork work = new(doc, _settings);
                // The instance is published on the shared state manager before the async work
                // starts, so other code can reach the running work.
                GradingStateManager.GradingFeatureLines3DWorkInstance = work;
                new AsyncTask(() =>
                {
                    // The transaction sits inside the cancellation scope. Completing it only when
                    // no cancellation was requested leaves a cancelled run's changes uncommitted.
                    using (ChecksCancellation.BeginRun(doc, Parameter))
                    {
                        using var context = TransactionContext.StartTransaction(doc!, "Run3D");
                        // A pending wizard payload overrides the persisted layer configuration.
                        // When there is none, the work runs with whatever was last saved.
                        LayerConfiguration? wizardPayload = WizardStateService.GetPendingWizard2DPayload(doc);
                        if (wizardPayload is not null) work.ApplyWizardPayload(wizardPayload);
                        // This call reads and clears the pending name in one step. The OnCancelled
                        // callback below puts it back, so a cancelled run does not lose it.
                        string? pendingProjectName = WizardStateService.GetAndClearPendingProjectName(doc);
                        // Restore the pending project name if this run gets cancelled.
                        if (!string.IsNullOrEmpty(pendingProjectName))
                        {
                            ChecksCancellation.OnCancelled(() =>
                                WizardStateService.SetPendingProjectName(doc, pendingProjectName));
                        }
                        // The pending name is applied only when the work has no project name yet.
                        // An existing name is never overwritten.
                        if (!string.IsNullOrEmpty(pendingProjectName) && string.IsNullOrEmpty(work.ProjectName))
                        {
                            work.ProjectName = pendingProjectName;
                            work.SetProjectNameInFileOperations();
                        }
                        work.OpenWizardInsteadOfLayerNameReview = true;
                        work.CheckForLayersRequirements();
                        // Operations run only if the layer requirements check passes. Even so, the
                        // transaction still completes when there was no cancellation.
                        if (work.CanExecuteAfterValidation) work.RunGradingFeatureLinesOperations();
                        if (!ChecksCancellation.IsCancellationRequested()) context.Complete();
                    }
                }).OnStartOperationWithUIAsync();
                // Progress is sent with null values right after the async task is started, not
                // when the work finishes.
                global::Core.WebSocketServerManager.Server?.SendProgress(GetType().Name, null, null);

                return;
            }

            // This is the Interactive and SkipPrerequisites path. The layer check runs before the
            // prerequisites check, so a failed layer check returns without showing any message.
            new AsyncTask(() =>
            {
                GradingFeatureLines3DWork work = new(doc, _settings)
                {
                    OpenWizardInsteadOfLayerNameReview = true
                };
                work.CheckForLayersRequirements();
                if (!work.CanExecuteAfterValidation)
                {
                    return;
                }

                // On SkipPrerequisites path already validated at run-command level; skip duplicate check
                if (entry != WizardCommandEntry.SkipPrerequisites)
                {
                    // Validate that all 3D Work prerequisites are met — open hold-up modal if not
                    GradingCommandValidationResult validation = GradingCommandValidationHelper.Validate3DWorkPrerequisites(doc);
                    // When the result carries a hold-up modal, the modal replaces the command-line
                    // message. Otherwise the error is written to the editor with blank-line pairs
                    // collapsed to spaces.
                    if (!validation.IsValid)
                    {
                        Loggers.GradingFeatureLinesLogger.Debug($"\n{validation.ErrorMessage.Replace("\n\n", " ")}\n");

                        if (validation.HoldUpModal != null)
                        {
                            GradingCommandValidationHelper.LaunchHoldUpModal(doc, validation);
                            return;
                        }

                        doc?.Editor?.WriteMessage($"\n{validation.ErrorMessage.Replace("\n\n", " ")}\n");
                        return;
                    }
                }
                else
                {
                    Loggers.GradingFeatureLinesLogger.Debug("\nSkipping validation - opening wizard.\n");
                }

                WizardViewModel wizardViewModel = new();

                // If the user has previously completed the wizard for this drawing,
                // open it in returning mode.
                string wizardUrl = "wizard/3d-checks/site-configuration";
                // A drawing that has completed the wizard once gets "?returning=true" appended to
                // the route.
                if (WizardStateService.HasCompletedWizardOnce(doc))
                {
                    wizardUrl += "?returning=true";
                }

                Web2ViewControl wizardView = new(wizardViewModel, wizardUrl);

                string fileKey = WindowFocusHelper.GetC3DFileName();
                // A non-empty title stored for the current file takes priority over the global
                // FormTitle.
                if (GradingStateManager.FormTitlesByFile.TryGetValue(fileKey, out string? fileTitle)
                    && !string.IsNullOrEmpty(fileTitle))
                {
                    PaletteSetServices.ShowProgressPalette(fileTitle, wizardView, true, 100, true, true);
                }
                else
                {
                    PaletteSetServices.ShowProgressPalette(GradingStateManager.FormTitle, wizardView, true, 100, true, true);
                }
            }).OnStartOperationWithUIAsync();
        }
    }
}
