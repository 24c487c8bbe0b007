/*
 * Builds a grading preparation review from lists of wrapped geometry grouped by block and, if the
 * view model's CanExecute is true once its report is built, shows that review in a web view inside
 * a progress palette. Either constructor sets the source, a feature-line work object or a check
 * command, which supplies the project name and the process type. The review call first registers
 * two WebSocket listeners, then logs each decision, builds the report and opens the palette under
 * the form title mapped to the document that was active at the start. Both listeners write each
 * incoming message to a shared static field, and the document handler reads it back to switch the
 * active drawing.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Commands.Production;
using Core;
using LORDETEC.Civil3D.Common;
using LORDETEC.Civil3D.Common.Commands.Base;
using LORDETEC.Civil3D.Common.Core;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.MVVM.ViewModels;
using LORDETEC.Civil3D.Common.MVVM.Views;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Wrappers;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LORDETEC.Civil3D.Core
{
    /// <summary>
    /// Manager responsible for orchestrating the preparation review workflow for grading operations.
    /// Handles the lifecycle of the Grading Preparation Review modal.
    /// </summary>
    public class GradingFeatureLinesPreparationReviewManager
    {
        private readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;
        private Web2ViewControl _webview2View;
        /// <summary>
        /// Each constructor sets only one of these two sources, and the review call tries the work
        /// object first.
        /// </summary>
        private readonly GradingFeaturesLinesWorkBase _gradingFeatureLinesBase;
        /// <summary>
        /// A null or empty dictionary means no view model is built and no palette is shown.
        /// </summary>
        private readonly Dictionary<string, List<GeometryWrapperBase>> _blockLotElements;
        private readonly BaseGradingCheckCommand _gradingBaseCheckCommand;
        private GradingFeatureLinesReviewViewModel _gradingPreparationViewModal;

        /// <summary>
        /// Initializes a new instance of PreparationReviewManager.
        /// </summary>
        /// <param name="blockLotElements">Dictionary of block names to their associated feature lines for review.</param>
        public GradingFeatureLinesPreparationReviewManager(GradingFeaturesLinesWorkBase gradingFeatureLinesBase, Dictionary<string, List<GeometryWrapperBase>> blockLotElements = null)   
        {
            _gradingFeatureLinesBase = gradingFeatureLinesBase;
            _blockLotElements = blockLotElements;            
        }

        /// <summary>
        /// With this constructor the work object stays null, so the review reports a 2D flag of
        /// false and takes the check-command branch.
        /// </summary>
        public GradingFeatureLinesPreparationReviewManager(BaseGradingCheckCommand baseGradingCheckCommand, Dictionary<string, List<GeometryWrapperBase>> blockLotElements = null)
        {
            _gradingBaseCheckCommand = baseGradingCheckCommand;
            _blockLotElements = blockLotElements;
        }

        /// <summary>
        /// Initializes and displays the preparation review view model if issues are detected.
        /// Launches the grading preparation review modal and displays it as a progress palette when there are validation issues.
        /// </summary>
        public void InitializeReviewViewModel()
        {
            // Read once so the palette title is looked up for the drawing that was active when the
            // review started, even if another drawing becomes active before the palette opens.
            string activeDocName = WindowFocusHelper.GetC3DFileName();

            // On ActivatePaletteTab, the handler stores the message and then brings forward the
            // palette tab for whichever drawing is current when the message arrives.
            WebSocketListenerHelper.StartTaskListener(
                WebSocketTask.ActivatePaletteTab.Name,
                null,
                msg =>
                {
                    WebSocketServerManager.ReceivedMessage = msg;
                },
                _ =>
                {
                    // Always resolve the correct form for this review's own doc —
                    // never fall back to GradingStateManager.FormTitle which always
                    // points to the last-loaded form regardless of which doc is active.
                    if (!string.IsNullOrEmpty(activeDocName) &&
                        GradingStateManager.FormTitlesByFile.TryGetValue(
                            WindowFocusHelper.GetC3DFileName(), out var formTitle))
                    {
                        // The lookup key is the file name at activation time, and the captured
                        // name only decides whether a lookup is attempted.
                        PaletteSetServices.ActivateTab(formTitle);
                    }                    
                },
                DocumentManager.ActiveDocument);

            // On ActivateDocument, the handler parses the stored message as JSON, reads the
            // property named by OpenDocName, and makes the first open drawing with a matching file
            // name the active one.
            WebSocketListenerHelper.StartTaskListener(
                WebSocketTask.ActivateDocument.Name,
                null,
                msg =>
                {
                    WebSocketServerManager.ReceivedMessage = msg;
                },
                doc =>
                {
                    // A malformed or absent message is swallowed here, and the active drawing is
                    // left unchanged.
                    try
                    {
                        var json = JObject.Parse(WebSocketServerManager.ReceivedMessage);
                        var docName = json[WebSocketTask.OpenDocName.Name]?.ToString();
                        if (!string.IsNullOrEmpty(docName))
                        {
                            foreach (Document d in Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager)
                            {
                                // Only the file name part is compared, ignoring case: for example
                                // a drawing at "C:\proj\Site.dwg" matches "site.dwg".
                                if (string.Equals(Path.GetFileName(d.Name), docName,
                                        StringComparison.OrdinalIgnoreCase))
                                {
                                    Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument = d;
                                    break;
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        //ignore
                    }
                },
                DocumentManager.ActiveDocument);

            _logger.LogOperation("GradingFeatureLinesPreparationReviewManager.InitializeReviewViewModel", 
                "Starting review modal initialization",
                new Dictionary<string, object> 
                { 
                    { "BlockLotElementsNull", _blockLotElements == null },
                    { "BlockLotElementsCount", _blockLotElements?.Count ?? 0 },
                    { "BlockLotElementsAny", _blockLotElements?.Any() ?? false }
                });

            if (_blockLotElements != null && _blockLotElements.Any())
            {
                // True only when the work object is a GradingFeatureLines2DWork; a null work
                // object gives false.
                bool is2dProcess = _gradingFeatureLinesBase is GradingFeatureLines2DWork;

                _logger.LogOperation("GradingFeatureLinesPreparationReviewManager.InitializeReviewViewModel", 
                    "Creating GradingFeatureLinesReviewViewModel",
                    new Dictionary<string, object> 
                    { 
                        { "Is2D", is2dProcess },
                        { "ButtonLabel", is2dProcess ? "Proceed To 3D LineWork" : "Proceed To Grade" }
                    });

                if(_gradingFeatureLinesBase != null)
                {
                    // Any work object that is not 2D, including other subclasses, is reviewed as
                    // LineWork3D.
                    _gradingPreparationViewModal = new GradingFeatureLinesReviewViewModel(
                        _blockLotElements,
                        is2dProcess ? ProcessType.LineWork2D : ProcessType.LineWork3D,
                        _gradingFeatureLinesBase.ProjectName,
                        labelManager: _gradingFeatureLinesBase.LabelManager);
                }
                else if (_gradingBaseCheckCommand != null)
                {
                    // Takes the first listed process type, or the enum's default value when the
                    // list is empty.
                    var processType = _gradingBaseCheckCommand.ProcessTypes
                        .FirstOrDefault();

                    _gradingPreparationViewModal = new GradingFeatureLinesReviewViewModel(
                        _blockLotElements,
                        processType,
                        _gradingBaseCheckCommand.ProjectName,
                        labelManager: null);
                }

                _logger.LogOperation("GradingFeatureLinesPreparationReviewManager.InitializeReviewViewModel", 
                    "Building grading feature lines report");

                // One of the two sources must be non-null to reach this call, because otherwise no
                // view model was assigned above.
                _gradingPreparationViewModal.BuildGradingFeatureLinesReport();

                _logger.LogOperation("GradingFeatureLinesPreparationReviewManager.InitializeReviewViewModel", 
                    "Checking CanExecute status",
                    new Dictionary<string, object> 
                    { 
                        { "CanExecute", _gradingPreparationViewModal.CanExecute }
                    });

                // CanExecute is read only after the report is built; when it is false, the method
                // returns before any web view or palette is created.
                if (!_gradingPreparationViewModal.CanExecute)
                {
                    _logger.LogOperation("GradingFeatureLinesPreparationReviewManager.InitializeReviewViewModel", 
                        "Modal not launched - CanExecute returned false (no issues found)");
                    return;
                }

                _logger.LogOperation("GradingFeatureLinesPreparationReviewManager.InitializeReviewViewModel", 
                    "Launching modal - issues found");

                var modalManager = new ModalManager();

                // The web view is bound to the review view model and loads the page path of the
                // grading preparation review modal.
                _webview2View = new Web2ViewControl(
                    _gradingPreparationViewModal,
                    ModalManager.GradingPreparationReview.Path);

                // The title comes from the drawing captured at the start; the global form title is
                // used when that drawing has no mapping or maps to an empty title.
                if (GradingStateManager.FormTitlesByFile.TryGetValue(activeDocName, out var title)
                    && !string.IsNullOrEmpty(title))
                {
                    PaletteSetServices.ShowProgressPalette(
                        title, _webview2View, false, 100, true, true);
                }
                else
                {
                    PaletteSetServices.ShowProgressPalette(
                        GradingStateManager.FormTitle, _webview2View, false, 100, true, true);
                }                    
            }            
            else
            {
                _logger.LogOperation("GradingFeatureLinesPreparationReviewManager.InitializeReviewViewModel", 
                    "Modal not launched - no block lot elements");
            }
        }
    }
}
