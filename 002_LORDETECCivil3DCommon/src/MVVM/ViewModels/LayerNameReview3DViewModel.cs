using LORDETEC.Civil3D.Common.Commands.Base;
using LORDETEC.Civil3D.Common.Core;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.MVVM.ViewModels.Base;
using LORDETEC.Civil3D.Common.MVVM.Models;
using System;
using System.Collections.Generic;
using LORDETEC.Civil3D.Contracts;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;

namespace LORDETEC.Civil3D.Common.MVVM.ViewModels
{
    /// <summary>
    /// LayerNameReview3DViewModel is a concrete implementation of the BaseLayerNameReviewViewModel
    /// that is specifically designed for the 3D Line Work Analysis workflow. This ViewModel manages
    /// layer selections for 3D line work operations and provides appropriate workflow execution for 3D operations.
    /// </summary>
    public class LayerNameReview3DViewModel : BaseLayerNameReviewViewModel
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the LayerNameReview3DViewModel class.
        /// </summary>
        public LayerNameReview3DViewModel() : base()
        {
        }

        /// <summary>
        /// Initializes a new instance of the LayerNameReview3DViewModel class with specified layers.
        /// </summary>
        /// <param name="layers">The layer collection to use for this ViewModel.</param>
        public LayerNameReview3DViewModel(List<LayerModel> layers, List<LayerModel> surfaces, List<LayerModel> corridorFeatureLineLayers, List<LayerModel> existingBlockReferencesLayers, List<SiteModel> sites) : base(layers, surfaces, corridorFeatureLineLayers, existingBlockReferencesLayers, sites)
        {
        }

        /// <summary>
        /// Initializes a new instance of the LayerNameReview3DViewModel class with specified layers and grading feature lines base.
        /// </summary>
        /// <param name="gradingFeatureLinesWorkBase">The grading feature lines base operation to associate with this ViewModel.</param>
        /// <param name="layers">The layer collection to use for this ViewModel.</param>
        public LayerNameReview3DViewModel(GradingFeaturesLinesWorkBase gradingFeatureLinesWorkBase, List<LayerModel> layers, List<LayerModel> surfaces, List<LayerModel> corridorFeatureLineLayers, List<LayerModel> existingBlockReferencesLayers, List<SiteModel> sites) : base(layers, surfaces, corridorFeatureLineLayers, existingBlockReferencesLayers, sites)
        {
            // Only one of the two work fields is set per constructor; the other stays null, and
            // that null is what selects the workflow later.
            _gradingFeatureLinesWorkBase = gradingFeatureLinesWorkBase;
        }

        /// <summary>
        /// Initializes a new instance of the LayerNameReview3DViewModel class with specified layers and grading check command
        /// </summary>
        /// <param name="baseGradingCheckCommand">The grading features lines check command base operation to associate with this ViewModel</param>
        /// <param name="layers">The layer collection to use for this ViewModel</param>
        public LayerNameReview3DViewModel(BaseGradingCheckCommand baseGradingCheckCommand, List<LayerModel> layers, List<LayerModel> surfaces, List<LayerModel> corridorFeatureLineLayers, List<LayerModel> existingBlockReferencesLayers, List<SiteModel> sites) : base(layers, surfaces, corridorFeatureLineLayers, existingBlockReferencesLayers, sites)
        {
            _baseGradingCheckCommand = baseGradingCheckCommand;
        }

        #endregion

        #region Abstract Method Implementations

        /// <summary>
        /// Indicates that this ViewModel is NOT for 2D line work (it's for 3D).
        /// </summary>
        protected override bool _isLineWork2D => false;

        /// <summary>
        /// Executes the 2D workflow - not applicable for 3D ViewModel.
        /// </summary>
        protected override void Process2DWorkflow()
        {
            // 3D ViewModels do not execute 2D workflows.
        }

        /// <summary>
        /// Prepares the 3D Line Work Analysis workflow by processing layer selections
        /// and passing them to the associated work instance.
        /// </summary>
        protected override void Process3DWorkflow()
        {
            // Run the base layer selection processing logic
            Process3DLayerSelections();

            // Update all selected layers
            UpdateAllSelectedLayers();
            // Call CollectSelectedLayersFromViewModal on the appropriate work instance
            if (_gradingFeatureLinesWorkBase != null)
            {
                // Called only after layer selections are processed and updated, so the work
                // instance reads the final selection state.
                _gradingFeatureLinesWorkBase.CollectSelectedLayersFromViewModal();
            }
            else if (_baseGradingCheckCommand != null)
            {
                _baseGradingCheckCommand.CollectSelectedLayersFromViewModal();
            }
        }

        #endregion

        /// <summary>
        /// Fire-and-forget entry point: async void means callers cannot await it, and an exception
        /// escaping here would go to the synchronization context, so each workflow below catches
        /// its own errors.
        /// </summary>
        public async void ExecuteCommand()
        {
            // The work base takes precedence; if both fields were set, only the line-work workflow
            // runs and the check command is ignored.
            if (_gradingFeatureLinesWorkBase != null)
            {
                await ExecuteGradingFeatureLinesWorkflow();
            }
            else if (_baseGradingCheckCommand != null)
            {
                await ExecuteGradingCheckWorkflow();
            }
        }

        private async Task ExecuteGradingFeatureLinesWorkflow()
        {
            try
            {
                // Steps run strictly in sequence: the site model is fetched before the line work,
                // and the post-work review only starts after the line work has completed.
                var siteModelTask = new AsyncTask(RunGetSiteModel);
                // Await the operation to complete
                await siteModelTask.OnStartOperationWithUIAsync();

                var lineWorkTask = new AsyncTask(RunGradingFeatureLines3DLineWork);
                // Await the operation to complete
                await lineWorkTask.OnStartOperationWithUIAsync();

                var reviewTask = new AsyncTask(RunGradingFeatureLinesPostWorkReview);
                // Await the operation to complete
                await reviewTask.OnStartOperationWithUIAsync();
            }
            catch (Exception ex)
            {
                // Any failure in one step stops the remaining steps; the error is only logged, not
                // rethrown, so the caller sees normal completion.
                string mes = "Failed to Run Grading Feature Lines 3D Operations Checker";
                GradingFeatureLinesLogger.Debug("RunGradingFeatureLines3DOperations", mes, ex);
                return;
            }
        }

        private async Task ExecuteGradingCheckWorkflow()
        {
            try
            {
                var siteModelTask = new AsyncTask(RunGetSiteModel);
                // Await the operation to complete
                await siteModelTask.OnStartOperationWithUIAsync();

                // Same order as the line-work workflow, but the middle step runs the grading check
                // instead of the line-work operations.
                var checkTask = new AsyncTask(RunGradingFeatureLines3DCheck);
                // Await the operation to complete
                await checkTask.OnStartOperationWithUIAsync();

                var reviewTask = new AsyncTask(RunGradingFeatureLinesPostWorkReview);
                // Await the operation to complete
                await reviewTask.OnStartOperationWithUIAsync();
            }
            catch (Exception ex)
            {
                string mes = "Failed to Run Grading Feature Lines 3D Operations Checker";
                GradingFeatureLinesLogger.Debug("RunGradingFeatureLines3DOperations", mes, ex);
                return;
            }
        }

        /// <summary>
        /// Activates the grading check
        /// </summary>
        private void RunGradingFeatureLines3DCheck()
        {
            // Null-conditional: if no check command was supplied, this step does nothing instead
            // of throwing.
            _baseGradingCheckCommand?.Check();
        }

        /// <summary>
        /// Activates the  work base
        /// </summary>
        private void RunGradingFeatureLines3DLineWork()
        {
            _gradingFeatureLinesWorkBase?.RunGradingFeatureLinesOperations();
        }

        /// <summary>
        /// Process 3D layer selections specifically for 3D Line Work Analysis workflow.
        /// </summary>
        private void Process3DLayerSelections()
        {
            // Use the existing base ProcessLayerSelections method which handles the core logic
            ProcessLayerSelections();
        }

        /// <summary>
        /// Executes the command for the 3D 
        /// </summary>
        /// <returns>A task representing the asynchronous operation.</returns>
        public override async Task ExecuteCommandAsync()
        {
            try
            {
               
                // Mirrors ExecuteCommand but is awaitable; the middle steps here call
                // RunGradingFeatureLinesWork and RunGradingFeatureLinesCheck rather than the
                // 3D-specific private methods.
                if (_gradingFeatureLinesWorkBase != null)
                {
                    // Create tasks for each operation
                    var siteModelTask = new AsyncTask(RunGetSiteModel);
                    // Await the operation to complete
                    await siteModelTask.OnStartOperationWithUIAsync();

                    var workTask = new AsyncTask(RunGradingFeatureLinesWork);
                    // Await the operation to complete
                    await workTask.OnStartOperationWithUIAsync();

                    var reviewTask = new AsyncTask(RunGradingFeatureLinesPostWorkReview);
                    // Await the operation to complete
                    await reviewTask.OnStartOperationWithUIAsync();
                }
                else if (_baseGradingCheckCommand != null)
                {
                    // Create tasks for each operation
                    var siteModelTask = new AsyncTask(RunGetSiteModel);
                    // Await the operation to complete
                    await siteModelTask.OnStartOperationWithUIAsync();

                    var checkTask = new AsyncTask(RunGradingFeatureLinesCheck);
                    // Await the operation to complete
                    await checkTask.OnStartOperationWithUIAsync();

                    var reviewTask = new AsyncTask(RunGradingFeatureLinesPostWorkReview);
                    // Await the operation to complete
                    await reviewTask.OnStartOperationWithUIAsync();
                }
            }
            catch (Exception ex)
            {
                // The message comes from GetWorkflowDescription so subclasses can change it
                // without touching this handler.
                string mes = GetWorkflowDescription();
                GradingFeatureLinesLogger.Debug("RunGradingFeatureLines3DOperations", mes, ex);
            }
        }

        /// <summary>
        /// Gets the workflow description for error handling.
        /// This method is specific to the 3D workflow.
        /// </summary>
        /// <returns>Description of the current workflow.</returns>
        protected override string GetWorkflowDescription()
        {
            return "Failed to Run Grading Feature Lines 3D Operations Checker";
        }
    }
}
