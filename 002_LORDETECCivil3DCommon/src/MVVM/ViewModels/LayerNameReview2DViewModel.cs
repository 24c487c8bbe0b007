/*
 * Specializes the shared layer-name review view model for 2D line work, with _isLineWork2D fixed
 * to true and only the 2D processing hook doing work. Every constructor passes the five model
 * lists to the base, and two of them also keep a caller object in base fields: either a
 * GradingFeaturesLinesWorkBase or a BaseGradingCheckCommand. That stored caller decides every
 * later branch. Process2DWorkflow refreshes the selected layers and asks the caller to collect
 * them, and the execute methods run site model setup, a caller-specific step and a post-work
 * review, in that order. The feature-lines worker is checked first, so if both fields were set,
 * only its branch would run.
 */
using LORDETEC.Civil3D.Common.Commands.Base;
using LORDETEC.Civil3D.Common.Core;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.MVVM.Models;
using LORDETEC.Civil3D.Contracts;

namespace LORDETEC.Civil3D.Common.MVVM.ViewModels
{
    public class LayerNameReview2DViewModel : Base.BaseLayerNameReviewViewModel
    {
        /// <summary>
        /// Reports true for every instance of this type.
        /// </summary>
        protected override bool _isLineWork2D => true;

        /// <summary>
        /// No caller is stored here, so unless a caller field gets set elsewhere, Process2DWorkflow
        /// only refreshes the selected layers and the execute methods skip every step.
        /// </summary>
        public LayerNameReview2DViewModel() { }

        /// <summary>
        /// Passes the layer, surface, corridor, block-reference and site lists to the base and
        /// keeps no caller object.
        /// </summary>
        public LayerNameReview2DViewModel(List<LayerModel> layers, List<LayerModel> surfaces, 
            List<LayerModel> corridorFeatureLineLayers, List<LayerModel> existingBlockReferencesLayers,
            List<SiteModel> sites) : base(layers, surfaces, corridorFeatureLineLayers, existingBlockReferencesLayers, sites) { }

        /// <summary>
        /// Keeps the feature-lines worker so that later processing and execution take its branch.
        /// </summary>
        public LayerNameReview2DViewModel(GradingFeaturesLinesWorkBase gradingFeatureLinesWorkBase,
            List<LayerModel> layers, List<LayerModel> surfaces, 
            List<LayerModel> corridorFeatureLineLayers, List<LayerModel> existingBlockReferencesLayers,
            List<SiteModel> sites) : base(layers, surfaces, corridorFeatureLineLayers, existingBlockReferencesLayers, sites)
        {
            _gradingFeatureLinesWorkBase = gradingFeatureLinesWorkBase;
        }

        /// <summary>
        /// Keeps the grading-check command, which is used only when no feature-lines worker is set.
        /// </summary>
        public LayerNameReview2DViewModel(BaseGradingCheckCommand baseGradingCheckCommand,
            List<LayerModel> layers, List<LayerModel> surfaces,
            List<LayerModel> corridorFeatureLineLayers, List<LayerModel> existingBlockReferencesLayers,
            List<SiteModel> sites) : base(layers, surfaces, corridorFeatureLineLayers, existingBlockReferencesLayers, sites)
        {
            _baseGradingCheckCommand = baseGradingCheckCommand;
        }

        protected override void Process2DWorkflow()
        {
            // Runs before either caller collects, so what they gather reflects the latest
            // selection in the view.
            UpdateAllSelectedLayers();

            if (_gradingFeatureLinesWorkBase != null)
            {
                _gradingFeatureLinesWorkBase.CollectSelectedLayersFromViewModal();
            }
            else if (_baseGradingCheckCommand != null)
            {
                _baseGradingCheckCommand.CollectSelectedLayersFromViewModal();
            }
        }

        /// <summary>
        /// Left empty because a 2D review has no 3D processing step.
        /// </summary>
        protected override void Process3DWorkflow()
        {
            // No-op for 2D view
        }

        /// <summary>
        /// Picks one of the two three-step workflows from whichever caller is stored, and returns
        /// at once when neither is set. It returns void, so the caller cannot await completion;
        /// failures are caught and logged inside the private workflows.
        /// </summary>
        public async void ExecuteCommand()
        {
            if (_gradingFeatureLinesWorkBase != null)
            {
                await ExecuteGradingFeatureLinesWorkflow();
            }
            else if (_baseGradingCheckCommand != null)
            {
                await ExecuteGradingCheckWorkflow();
            }
        }

        /// <summary>
        /// The three steps are awaited in sequence, so each starts only after the previous task
        /// finishes. An exception that reaches one of these awaits skips the remaining steps and is
        /// logged at debug level, not rethrown.
        /// </summary>
        private async Task ExecuteGradingFeatureLinesWorkflow()
        {
            try
            {
                // 1. Run Site Model Setup
                var getSiteModelTask = new AsyncTask(RunGetSiteModel);
                await getSiteModelTask.OnStartOperationWithUIAsync();

                // 2. Run 2D Line Work
                var gradingFeatureLines2DLineWorkTask = new AsyncTask(RunGradingFeatureLines2DLineWork);
                await gradingFeatureLines2DLineWorkTask.OnStartOperationWithUIAsync();

                // 3. Post Work Review
                var gradingFeatureLinesPostWorkReviewTask = new AsyncTask(RunGradingFeatureLinesPostWorkReview);
                await gradingFeatureLinesPostWorkReviewTask.OnStartOperationWithUIAsync();
            }
            catch (Exception ex)
            {
                var message = "Failed to Run Grading Feature Lines Operations Checker";
                GradingFeatureLinesLogger.Debug("RunGradingFeatureLinesOperations", message, ex);
            }
        }

        /// <summary>
        /// Same shape as the feature-lines workflow; only the middle step differs, running the
        /// grading check instead of the 2D line work.
        /// </summary>
        private async Task ExecuteGradingCheckWorkflow()
        {
            try
            {
                // 1. Run Site Model Setup
                var getSiteModelTask = new AsyncTask(RunGetSiteModel);
                await getSiteModelTask.OnStartOperationWithUIAsync();

                // 2. Run Grading Feature Lines Check
                var gradingFeatureLinesCheckTask = new AsyncTask(RunGradingFeatureLinesCheck);
                await gradingFeatureLinesCheckTask.OnStartOperationWithUIAsync();

                // 3. Post Work Review
                var gradingFeatureLinesPostWorkReviewTask = new AsyncTask(RunGradingFeatureLinesPostWorkReview);
                await gradingFeatureLinesPostWorkReviewTask.OnStartOperationWithUIAsync();
            }
            catch (Exception ex)
            {
                var message = "Failed to Run Grading Feature Lines Operations Checker";
                GradingFeatureLinesLogger.Debug("RunGradingFeatureLinesOperations", message, ex);
            }
        }

        /// <summary>
        /// The null-conditional call makes this do nothing when no feature-lines worker is stored.
        /// </summary>
        private void RunGradingFeatureLines2DLineWork()
        {
            _gradingFeatureLinesWorkBase?.RunGradingFeatureLinesOperations();
        }

        // ========== TEMPLATE METHOD OVERRIDES ==========

        /// <summary>
        /// Override for 2D workflow
        /// </summary>
        public override async Task ExecuteCommandAsync()
        {
            try
            {
                // Follows the same order as the private workflows, but for the feature-lines
                // worker the middle step is the inherited RunGradingFeatureLinesWork rather than
                // RunGradingFeatureLines2DLineWork.
                if (_gradingFeatureLinesWorkBase != null)
                {
                    // 1. Run Site Model Setup
                    var getSiteModelTask = new AsyncTask(RunGetSiteModel);
                    await getSiteModelTask.OnStartOperationWithUIAsync();

                    // 2. Run 2D Line Work
                    var gradingFeatureLinesWorkTask = new AsyncTask(RunGradingFeatureLinesWork);
                    await gradingFeatureLinesWorkTask.OnStartOperationWithUIAsync();

                    // 3. Post Work Review
                    var gradingFeatureLinesPostWorkReviewTask = new AsyncTask(RunGradingFeatureLinesPostWorkReview);
                    await gradingFeatureLinesPostWorkReviewTask.OnStartOperationWithUIAsync();
                }
                // Handle BaseGradingCheckCommand
                else if (_baseGradingCheckCommand != null)
                {
                    // 1. Run Site Model Setup
                    var getSiteModelTask = new AsyncTask(RunGetSiteModel);
                    await getSiteModelTask.OnStartOperationWithUIAsync();

                    // 2. Run Grading Feature Lines Check
                    var gradingFeatureLinesCheckTask = new AsyncTask(RunGradingFeatureLinesCheck);
                    await gradingFeatureLinesCheckTask.OnStartOperationWithUIAsync();

                    // 3. Post Work Review
                    var gradingFeatureLinesPostWorkReviewTask = new AsyncTask(RunGradingFeatureLinesPostWorkReview);
                    await gradingFeatureLinesPostWorkReviewTask.OnStartOperationWithUIAsync();

                }
            }
            catch (Exception e)
            {
                // The "RunGradingFeatureLines2DOperations" tag and the GetWorkflowDescription text
                // keep these failures apart from the "RunGradingFeatureLinesOperations" entries
                // logged by ExecuteCommand's workflows.
                GradingFeatureLinesLogger.Debug("RunGradingFeatureLines2DOperations", GetWorkflowDescription(), e);
            }
        }
        /// <summary>
        /// Supplies the message text that the catch in ExecuteCommandAsync logs.
        /// </summary>
        protected override string GetWorkflowDescription()
        {
            return "Failed to Run Grading Feature Lines 2D Operations Checker";
        }

    }
}
