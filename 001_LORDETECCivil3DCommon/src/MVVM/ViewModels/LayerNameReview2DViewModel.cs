/*
 * A layer-name review view model that only does 2D line work, driven by one of two owners: a
 * grading feature lines work object or a grading check command. Which owner a constructor sets
 * decides which branch runs. Process2DWorkflow refreshes the selected layers and then lets that
 * owner collect them. ExecuteCommand and ExecuteCommandAsync run three awaited AsyncTask steps in
 * a fixed order: load the site model, run the owner's work or check, then run the post-work
 * review. Any exception stops the later steps and is logged rather than rethrown.
 */
using LORDETEC.Civil3D.Common.Commands.Base;
using LORDETEC.Civil3D.Common.Core;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.MVVM.Models;
using LORDETEC.Civil3D.Common.MVVM.Views;
using LORDETEC.Civil3D.Common.MVVM.ViewModels.Base;
using System.Collections.Generic;
using LORDETEC.Civil3D.Contracts;
using System.Threading.Tasks;
using System;
using LORDETEC.Civil3D.Common.Managers;
using Autodesk.AutoCAD.DatabaseServices;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Apps;


namespace LORDETEC.Civil3D.Common.MVVM.ViewModels
{
    public class LayerNameReview2DViewModel : BaseLayerNameReviewViewModel
    {
        /// <summary>
        /// Fixed at true, which matches Process3DWorkflow being left empty.
        /// </summary>
        protected override bool _isLineWork2D => true;
        /// <summary>
        /// Leaves both owners null, so both execute methods do nothing and Process2DWorkflow only
        /// updates the layers.
        /// </summary>
        public LayerNameReview2DViewModel() : base()
        {
        }

        public LayerNameReview2DViewModel(
            List<LayerModel> layers,
            List<LayerModel> surfaces,
            List<LayerModel> corridorFeatureLineLayers,
            List<LayerModel> existingBlockReferencesLayers,
            List<SiteModel> sites)
            : base(layers, surfaces, corridorFeatureLineLayers, existingBlockReferencesLayers, sites)
        {
        }

        /// <summary>
        /// Sets only the feature-lines owner, so every branch below takes the feature-lines path
        /// for this instance.
        /// </summary>
        public LayerNameReview2DViewModel(
            GradingFeaturesLinesWorkBase gradingFeatureLinesWorkBase,
            List<LayerModel> layers,
            List<LayerModel> surfaces,
            List<LayerModel> corridorFeatureLineLayers,
            List<LayerModel> existingBlockReferencesLayers,
            List<SiteModel> sites)
            : base(layers, surfaces, corridorFeatureLineLayers, existingBlockReferencesLayers, sites)
        {
            _gradingFeatureLinesWorkBase = gradingFeatureLinesWorkBase;
        }

        /// <summary>
        /// Sets only the check-command owner, so the feature-lines branches are skipped and the
        /// check path runs.
        /// </summary>
        public LayerNameReview2DViewModel(
            BaseGradingCheckCommand baseGradingCheckCommand,
            List<LayerModel> layers,
            List<LayerModel> surfaces,
            List<LayerModel> corridorFeatureLineLayers,
            List<LayerModel> existingBlockReferencesLayers,
            List<SiteModel> sites)
            : base(layers, surfaces, corridorFeatureLineLayers, existingBlockReferencesLayers, sites)
        {
            _baseGradingCheckCommand = baseGradingCheckCommand;
        }

        protected override void Process2DWorkflow()
        {
            // Runs before the owner's collect call, so the owner reads the selections only after
            // they have been updated.
            UpdateAllSelectedLayers();

            // If both owners were somehow set, the feature-lines owner wins, because it is tested
            // first.
            if (_gradingFeatureLinesWorkBase != null)
            {
                _gradingFeatureLinesWorkBase.CollectSelectedLayersFromViewModal();
            }
            else if (_baseGradingCheckCommand != null)
            {
                _baseGradingCheckCommand.CollectSelectedLayersFromViewModal();
            }
            
        }

        protected override void Process3DWorkflow()
        {
            // No 3D workflow for LayerNameReview2DViewModel - using `isLineWork2D = true`
        }

        /// <summary>
        /// An async void entry point that callers cannot await. Both helpers catch and log their
        /// own exceptions, so none escape through here.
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

        private async Task ExecuteGradingFeatureLinesWorkflow()
        {
            try
            {

                // Each step is awaited before the next one is created, so the site model is loaded
                // before the line work runs, and the review runs last.
                AsyncTask getSiteModelTask = new AsyncTask(RunGetSiteModel);
                await getSiteModelTask.OnStartOperationWithUIAsync();

                AsyncTask gradingFeatureLinesTask = new AsyncTask(RunGradingFeatureLines2DLineWork);
                await gradingFeatureLinesTask.OnStartOperationWithUIAsync();

                AsyncTask postWorkReviewTask = new AsyncTask(RunGradingFeatureLinesPostWorkReview);
                await postWorkReviewTask.OnStartOperationWithUIAsync();

            }
            catch (Exception e)
            {
                // A throw in any of the three steps skips the steps after it. The error is only
                // logged at debug level.
                var errMsg = "Failed to Run Grading Feature Lines Operations Checker";
                GradingFeatureLinesLogger.Debug("RunGradingFeatureLinesOperations", errMsg, e);
            }

        }

        private async Task ExecuteGradingCheckWorkflow()
        {
            try
            {
                AsyncTask getSiteModelTask = new AsyncTask(RunGetSiteModel);
                await getSiteModelTask.OnStartOperationWithUIAsync();

                AsyncTask gradingCheckTask = new AsyncTask(RunGradingFeatureLinesCheck);
                await gradingCheckTask.OnStartOperationWithUIAsync();

                AsyncTask postWorkReviewTask = new AsyncTask(RunGradingFeatureLinesPostWorkReview);
                await postWorkReviewTask.OnStartOperationWithUIAsync();
            }
            catch (Exception e)
            {
                var errMsg = "Failed to Run Grading Feature Lines Operations Checker";
                GradingFeatureLinesLogger.Debug("RunGradingFeatureLinesOperations", errMsg, e);
            }

        }

        /// <summary>
        /// The null-conditional call makes this a no-op when no feature-lines owner was given.
        /// </summary>
        private void RunGradingFeatureLines2DLineWork()
        {
            _gradingFeatureLinesWorkBase?.RunGradingFeatureLinesOperations();
        }

        /// <summary>
        /// Unlike ExecuteCommand, the feature-lines branch here runs RunGradingFeatureLinesWork
        /// rather than RunGradingFeatureLines2DLineWork. Failures are logged with the text from
        /// GetWorkflowDescription.
        /// </summary>
        public override async Task ExecuteCommandAsync()
        {
            try
            {
                if (_gradingFeatureLinesWorkBase != null)
                {
                    AsyncTask getSiteModelTask = new AsyncTask(RunGetSiteModel);
                    await getSiteModelTask.OnStartOperationWithUIAsync();

                    AsyncTask workTask = new AsyncTask(RunGradingFeatureLinesWork);
                    await workTask.OnStartOperationWithUIAsync();

                    AsyncTask postWorkReviewTask = new AsyncTask(RunGradingFeatureLinesPostWorkReview);
                    await postWorkReviewTask.OnStartOperationWithUIAsync();
                }
                else if (_baseGradingCheckCommand != null)
                {
                    AsyncTask getSiteModelTask = new AsyncTask(RunGetSiteModel);
                    await getSiteModelTask.OnStartOperationWithUIAsync();

                    AsyncTask checkTask = new AsyncTask(RunGradingFeatureLinesCheck);
                    await checkTask.OnStartOperationWithUIAsync();

                    AsyncTask postWorkReviewTask = new AsyncTask(RunGradingFeatureLinesPostWorkReview);
                    await postWorkReviewTask.OnStartOperationWithUIAsync();
                }
            }
            catch (Exception ex)
            {
                GradingFeatureLinesLogger.Debug("RunGradingFeatureLines2DOperations", GetWorkflowDescription(), ex);
            }
        }

        /// <summary>
        /// Supplies the log message that ExecuteCommandAsync's catch block uses.
        /// </summary>
        protected override string GetWorkflowDescription()
        {
            return "Failed to Run Grading Feature Lines 2D Operations Checker";
        }

    }
}
