/*
 * Backs the feature-line validation dialog hosted in WebView2. At construction it reads layer,
 * surface and block-reference layer names from LayerManager and records whether layers and
 * surfaces exist in a FeatureLinesValidity object, whose requirements-change event is wired to the
 * layer manager. Whether the tool may run depends on the workflow and an Executed flag: 2D needs
 * layers, 3D needs layers and surfaces, and both need Executed to be false. SetLineWorkType
 * switches the workflow, and OnLoaded publishes the validity object plus snapshot values to
 * script. Incoming web messages are only logged.
 */
using LORDETEC.Civil3D.Common;
using LORDETEC.Civil3D.Common.Core;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.MVVM.Models;
using Microsoft.Web.WebView2.Wpf;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace LORDETEC.Civil3D.MVVM.ViewModels
{
    public class ValidateFeatureLineToolViewModel : ViewModelBase
    {
        private List<LayerModel> _layers;
        private List<LayerModel> _surfaceLayers;
        private List<LayerModel> _existingBlockReferenceLayers;
        private readonly SiteManager _siteManager;
        private bool _canExecute;
        /// <summary>
        /// All four flags start false and are overwritten by UpdateValidityProperties during
        /// construction.
        /// </summary>
        private FeatureLinesValidity _featureLinesValidityObject;
        private bool _executed;

        /// <summary>
        /// HasLayers, HasSurfaces and HasBlockReferences call Any() on these lists, so assigning
        /// null through a setter makes those properties throw.
        /// </summary>
        public List<LayerModel> Layers { get => _layers; set => _layers = value; }
        public List<LayerModel> SurfaceLayers { get => _surfaceLayers; set => _surfaceLayers = value; }
        public List<LayerModel> ExistingBlockReferenceLayers { get => _existingBlockReferenceLayers; set => _existingBlockReferenceLayers = value; }

        // Work type tracking
        private bool _is2DWorkflow = true;
        /// <summary>
        /// Holds the raw string passed to SetLineWorkType, not a normalized form; it is read only
        /// when OnLoaded hands it to script.
        /// </summary>
        private string _lineWorkType = "2D"; // Default to 2D

        // Constructor with SiteManager (for 3D workflow)
        public ValidateFeatureLineToolViewModel(SiteManager siteManager, GradingFeatureLinesLayerManager gradingFeatureLinesLayerManager)
        {
            // All loading happens synchronously here, using the default 2D workflow, because
            // SetLineWorkType can only be called afterwards. gradingFeatureLinesLayerManager is
            // dereferenced for the event subscription, so it must be non-null.
            GradingFeatureLinesLogger.Instance.LogOperation("ValidateFeatureLineToolViewModel_Init",
                "Initializing ValidateFeatureLineToolViewModel with 2D/3D separation", new Dictionary<string, object>
                {
                    { "HasSiteManager", siteManager != null }
                });

            _siteManager = siteManager;
            _featureLinesValidityObject = new FeatureLinesValidity(false, false, false, false);

            GradingFeatureLinesLogger.Instance.LogOperation("SubscribeToFeatureLinesRequirementsChange",
                "Subscribing to FeatureLinesRequirementsChange event", null);
            _featureLinesValidityObject.FeatureLinesRequirementsChange += gradingFeatureLinesLayerManager.On_FeatureLinesRequirementsChangeAsync;

            GradingFeatureLinesLogger.Instance.LogOperation("StartLoadingFeatureLinesRequirements",
                "Starting to load feature lines requirements for 2D/3D validation", null);
            TryGetFeatureLineRequirements();
        }

        // Constructor without SiteManager (for 2D workflow)
        public ValidateFeatureLineToolViewModel(GradingFeatureLinesLayerManager gradingFeatureLinesLayerManager)
        {
            GradingFeatureLinesLogger.Instance.LogOperation("ValidateFeatureLineToolViewModel_Init",
                "Initializing ValidateFeatureLineToolViewModel with 2D separation", new Dictionary<string, object>
                {
                    { "HasSiteManager", false }
                });

            // Apart from the null site manager and the logged text, this constructor performs the
            // same steps as the other one.
            _siteManager = null; // No site manager for 2D workflow
            _featureLinesValidityObject = new FeatureLinesValidity(false, false, false, false);

            GradingFeatureLinesLogger.Instance.LogOperation("SubscribeToFeatureLinesRequirementsChange",
                "Subscribing to FeatureLinesRequirementsChange event", null);
            _featureLinesValidityObject.FeatureLinesRequirementsChange += gradingFeatureLinesLayerManager.On_FeatureLinesRequirementsChangeAsync;

            GradingFeatureLinesLogger.Instance.LogOperation("StartLoadingFeatureLinesRequirements",
                "Starting to load feature lines requirements for 2D/3D validation", null);
            TryGetFeatureLineRequirements();
        }

        public bool CanExecute
        {
            get
            {
                // Each read recomputes the value from IsValidFeatureLineTool, so a value assigned
                // through the setter only lasts until the next read.
                _canExecute = IsValidFeatureLineTool();
                return _canExecute;
            }
            set
            {
                _canExecute = value;
            }
        }

        /// <summary>
        /// These rely on LoadLayers having allocated all three lists, which it does before any
        /// early return.
        /// </summary>
        public bool HasBlockReferences => _existingBlockReferenceLayers.Any();
        public bool HasLayers => _layers.Any();
        /// <summary>
        /// Is2DValid and Is3DValid reuse these checks but, unlike IsValidFeatureLineTool, ignore
        /// Executed.
        /// </summary>
        public bool HasSurfaces => _surfaceLayers.Any();

        /// <summary>
        /// Checks if any required layers were loaded.
        /// </summary>
        public bool HasRequiredLayers => HasLayers;

        /// <summary>
        /// Validates if 2D creation can proceed.
        /// </summary>
        public bool Is2DValid => HasRequiredLayers;

        /// <summary>
        /// Validates if 3D creation can proceed.
        /// </summary>
        public bool Is3DValid => HasRequiredLayers && HasSurfaces;

        /// <summary>
        /// The same instance is passed to script in OnLoaded, so script sees the flags set on this
        /// object.
        /// </summary>
        public FeatureLinesValidity FeatureLinesValidityObject { get => _featureLinesValidityObject; private set => _featureLinesValidityObject = value; }

        // Work type properties
        public bool Is2DWorkflow
        {
            get => _is2DWorkflow;
            // Changing the workflow does not re-run UpdateValidityProperties or update values
            // already published to script; it only affects checks computed afterwards, such as
            // CanExecute.
            set
            {
                _is2DWorkflow = value;
                GradingFeatureLinesLogger.Instance.LogOperation("WorkflowTypeChanged",
                    $"Workflow type changed to {(value ? "2D" : "3D")}", new Dictionary<string, object>
                    {
                        { "Is2D", value }
                    });
            }
        }
        
        public bool Executed
        {
            get => _executed;
            set
            {
                // Only stores and logs the value; CanExecute reflects it on its next read.
                _executed = value;
                GradingFeatureLinesLogger.Instance.LogOperation("ExecutionStateChanged",
                    $"Execution state changed to {(value ? "Executed" : "Not Executed")}", new Dictionary<string, object>
                    {
                        { "Executed", value }
                    });
            }
        }

        private void LoadLayers()
        {
            GradingFeatureLinesLogger.Instance.LogOperation("LoadLayers",
                "Starting to load layers for 2D/3D feature line validation", null);
                
            // The lists are allocated before the null check below, so an early return leaves them
            // empty but non-null.
            _existingBlockReferenceLayers = new List<LayerModel>();
            _surfaceLayers = new List<LayerModel>();
            _existingBlockReferenceLayers = new List<LayerModel>();
            _layers = new List<LayerModel>();

            var layerNames = LayerManager.FilterNoSurfaceLayerNames();
            var blockReferenceLayersDict = LayerManager.GetBlockReferenceLayers();
            var blockReferenceObjectLayers = new List<string>();
            var blockReferenceLayers = new List<string>();

            GradingFeatureLinesLogger.Instance.LogOperation("RetrieveLayerNames",
                "Retrieved layer names from LayerManager for 2D/3D validation", new Dictionary<string, object>
                {
                    { "LayerNamesCount", layerNames != null ? layerNames.Count() : 0 },
                    { "BlockReferenceLayersCount", blockReferenceLayersDict?.Count ?? 0 }
                });

            // LINQ evaluates lazily, so the Contains test sees names added in earlier iterations
            // and each block object layer is kept once, in first-seen order. For example, {A: [X,
            // Y], B: [Y, Z]} yields X, Y, Z.
            foreach (var layerName in blockReferenceLayersDict.Values.SelectMany(layerName => layerName, (layerName, layer) => new { layerName, layer }).Where(a => !blockReferenceObjectLayers.Contains(a.layer)).Select(a => a.layer))
            {
                blockReferenceObjectLayers.Add(layerName);
            }

            // Collects the dictionary keys, which become the existing block reference layers.
            foreach (var layerName in blockReferenceLayersDict.Keys.Where(layerName => !blockReferenceLayers.Contains(layerName)))
            {
                blockReferenceLayers.Add(layerName);
            }            

            var surfaceLayerNames = LayerManager.GetSurfaceNames();
            
            GradingFeatureLinesLogger.Instance.LogOperation("RetrieveSurfaceLayers",
                "Retrieved surface layer names for 3D validation", new Dictionary<string, object>
                {
                    { "SurfaceLayerNamesCount", surfaceLayerNames != null ? surfaceLayerNames.Count() : 0 }
                });
                
            // On this return every list stays empty, including the block reference names already
            // gathered above. HasLayers and HasSurfaces are then false, so both workflows fail
            // validation.
            if (layerNames == null || surfaceLayerNames == null)
            {
                GradingFeatureLinesLogger.Instance.LogOperation("MissingLayerData",
                    "Missing required layer data, cannot proceed with layer loading", new Dictionary<string, object>
                    {
                        { "LayerNamesNull", layerNames == null },
                        { "SurfaceLayerNamesNull", surfaceLayerNames == null }
                    });
                return;
            }

            // String ordering uses the default comparer, which is culture-sensitive.
            var orderedLayers = from l in layerNames
                                orderby l
                                select l;

            var orderedSurfaceLayers = from l in surfaceLayerNames
                                       orderby l
                                       select l;
                                       
            _layers.AddRange(orderedLayers.Select(l => new LayerModel(string.Empty, l)));
            // Block object layers are appended after the sorted names without being sorted or
            // checked against layerNames, so a name present in both appears twice.
            _layers.AddRange(blockReferenceObjectLayers.Select(l => new LayerModel(string.Empty, l)));
            _surfaceLayers.AddRange(orderedSurfaceLayers.Select(l => new LayerModel(string.Empty, l)));
            // Uses the key for both constructor arguments, whereas the other lists pass
            // string.Empty first.
            _existingBlockReferenceLayers.AddRange(blockReferenceLayers.Select(l => new LayerModel(l, l)));
            
            // Evaluating RequirementsMet calls IsValidFeatureLineTool, which writes its own log
            // entries.
            GradingFeatureLinesLogger.Instance.LogOperation("LayersLoaded",
                "Completed loading all layers for 2D/3D feature line validation", new Dictionary<string, object>
                {
                    { "LayersCount", _layers.Count },
                    { "SurfaceLayersCount", _surfaceLayers.Count },
                    { "ExistingBlockReferenceLayersCount", _existingBlockReferenceLayers.Count },
                    { "Is2DWorkflow", Is2DWorkflow },
                    { "HasRequiredLayers", HasRequiredLayers },
                    { "HasSurfaces", HasSurfaces },
                    { "Executed", Executed },
                    { "RequirementsMet", IsValidFeatureLineTool() }
                });
        }
        
        /// <summary>
        /// Checks if the feature line tool can run for the current workflow using basic layer requirements.
        /// </summary>
        private bool IsValidFeatureLineTool()
        {
            GradingFeatureLinesLogger.Instance.LogOperation("ValidateFeatureLineTool",
                "Checking if feature line tool is valid for 2D/3D elements using basic layer requirements", new Dictionary<string, object>
                {
                    { "Is2DWorkflow", Is2DWorkflow },
                    { "HasRequiredLayers", HasRequiredLayers },
                    { "HasSurfaces", HasSurfaces },
                    { "Executed", Executed }
                });
                
            bool result;
            // Example: with 5 layers, 0 surfaces and Executed false, the 2D branch returns true
            // and the 3D branch returns false. Once Executed is true, both return false.
            if (Is2DWorkflow)
            {
                // For 2D work, check if dialog can be executed using basic layer requirements
                result = HasRequiredLayers && !Executed;
                GradingFeatureLinesLogger.Instance.LogOperation("FeatureLineToolValidation2D",
                    $"2D validation result: {(result ? "Valid" : "Invalid")}", new Dictionary<string, object>
                    {
                        { "HasRequiredLayers", HasRequiredLayers },
                        { "Executed", Executed },
                        { "RequirementsMet", result }
                    });
            }
            else
            {
                // For 3D work, check if dialog can be executed
                // Must have at least one valid layer set AND have surfaces
                result = HasRequiredLayers && HasSurfaces && !Executed;
                GradingFeatureLinesLogger.Instance.LogOperation("FeatureLineToolValidation3D",
                    $"3D validation result: {(result ? "Valid" : "Invalid")}", new Dictionary<string, object>
                    {
                        { "HasRequiredLayers", HasRequiredLayers },
                        { "HasSurfaces", HasSurfaces },
                        { "Executed", Executed },
                        { "RequirementsMet", result }
                    });
            }
            
            return result;
        }
        
        private void TryGetFeatureLineRequirements()
        {
            GradingFeatureLinesLogger.Instance.LogOperation("TryGetFeatureLineRequirements",
                "Starting to get feature line requirements for 2D/3D validation", null);
            
            GradingFeatureLinesLogger.Instance.LogOperation("StartLayerLoading",
                "Starting to load layers for 2D/3D validation", null);
            // Must run before UpdateValidityProperties, which reads the Has* properties built from
            // these lists.
            LoadLayers();
            
            GradingFeatureLinesLogger.Instance.LogOperation("StartValidityPropertiesUpdate",
                "Starting to update validity properties for 2D/3D validation", null);
            UpdateValidityProperties();
            
            GradingFeatureLinesLogger.Instance.LogOperation("FeatureLineRequirementsLoaded",
                "Completed loading all feature line requirements for 2D/3D validation", new Dictionary<string, object>
                {
                    { "Is2DWorkflow", Is2DWorkflow },
                    { "HasRequiredLayers", HasRequiredLayers },
                    { "HasSurfaces", HasSurfaces },
                    { "Executed", Executed },
                    { "RequirementsMet", IsValidFeatureLineTool() }
                });
        }
        
        /// <summary>
        /// Updates the FeatureLinesValidity object properties based on loaded layers.
        /// </summary>
        private void UpdateValidityProperties()
        {
            GradingFeatureLinesLogger.Instance.LogOperation("UpdateValidityProperties",
                "Updating feature lines validity object properties for 2D/3D validation", new Dictionary<string, object>
                {
                    { "CurrentHasLayers", _featureLinesValidityObject.HasLayers },
                    { "CurrentHasSurfaces", _featureLinesValidityObject.HasSurfaces },
                    { "CurrentHasSites", _featureLinesValidityObject.HasSites },
                    { "CurrentHasCorridors", _featureLinesValidityObject.HasCorridors },
                    { "Is2DWorkflow", Is2DWorkflow },
                    { "Executed", Executed }
                });
                
            // Update validity properties based on loaded layers
            _featureLinesValidityObject.HasLayers = HasLayers;
            // Copies the current list state once; later changes to the lists or the workflow do
            // not update these flags.
            _featureLinesValidityObject.HasSurfaces = HasSurfaces;
            // Sites and corridors are always reported as absent, whatever the drawing contains.
            _featureLinesValidityObject.HasSites = false; // No sites in our implementation
            _featureLinesValidityObject.HasCorridors = false; // No corridors in our implementation
            
            GradingFeatureLinesLogger.Instance.LogOperation("ValidityPropertiesUpdated",
                "Completed updating feature lines validity properties for 2D/3D validation", new Dictionary<string, object>
                {
                    { "NewHasLayers", _featureLinesValidityObject.HasLayers },
                    { "NewHasSurfaces", _featureLinesValidityObject.HasSurfaces },
                    { "NewHasSites", _featureLinesValidityObject.HasSites },
                    { "NewHasCorridors", _featureLinesValidityObject.HasCorridors },
                    { "Is2DWorkflow", Is2DWorkflow },
                    { "HasRequiredLayers", HasRequiredLayers },
                    { "HasSurfaces", HasSurfaces },
                    { "Executed", Executed },
                    { "RequirementsMet", IsValidFeatureLineTool() }
                });
        }

        // Method to set line work type
        public void SetLineWorkType(string lineWorkType)
        {
            _lineWorkType = lineWorkType;
            // The comparison ignores case, so "2d" selects 2D, while "3D" or any other string
            // selects 3D. A null argument throws a NullReferenceException from the Equals call,
            // after _lineWorkType is already set to null.
            Is2DWorkflow = lineWorkType.Equals("2D", System.StringComparison.OrdinalIgnoreCase);
            GradingFeatureLinesLogger.Instance.LogOperation("SetLineWorkType",
                $"Line work type set to {lineWorkType}", new Dictionary<string, object>
                {
                    { "LineWorkType", lineWorkType },
                    { "Is2DWorkflow", Is2DWorkflow }
                });
        }

        public override void OnLoaded(WebView2 webView)
        {
            GradingFeatureLinesLogger.Instance.LogOperation("OnLoadedWebView",
                "Loading WebView for ValidateFeatureLineToolViewModel", null);
                
            // The base handler runs before host objects are added, and webView.CoreWebView2 must
            // be initialized by then.
            base.OnLoaded(webView);
            
            GradingFeatureLinesLogger.Instance.LogOperation("AddHostObjectToScript",
                "Adding featureLinesValidity, lineWorkType, workflow, and basic layer requirement objects to CoreWebView2", new Dictionary<string, object>
                {
                    { "ObjectName", "featureLinesValidity" },
                    { "LineWorkType", _lineWorkType },
                    { "Is2DWorkflow", Is2DWorkflow },
                    { "Executed", Executed },
                    { "HasLayers", _featureLinesValidityObject.HasLayers },
                    { "HasSurfaces", _featureLinesValidityObject.HasSurfaces },
                    { "HasSites", _featureLinesValidityObject.HasSites },
                    { "HasCorridors", _featureLinesValidityObject.HasCorridors },
                    { "HasRequiredLayers", HasRequiredLayers }
                });
                
            webView.CoreWebView2.AddHostObjectToScript("featureLinesValidity", _featureLinesValidityObject);
            // The string and bool values are captured at this moment, so later calls to
            // SetLineWorkType, MarkAsExecuted or ResetExecutionState are not reflected in these
            // host objects.
            webView.CoreWebView2.AddHostObjectToScript("lineWorkType", _lineWorkType);
            webView.CoreWebView2.AddHostObjectToScript("is2DWorkflow", Is2DWorkflow);
            webView.CoreWebView2.AddHostObjectToScript("executed", Executed);
            webView.CoreWebView2.AddHostObjectToScript("hasRequiredLayers", HasRequiredLayers);
            webView.CoreWebView2.AddHostObjectToScript("hasSurfaces", HasSurfaces);
        }

        public override void OnSave(object obj, ViewModelBase viewModel = null, WebView2 webview = null)
        {
            GradingFeatureLinesLogger.Instance.LogOperation("OnSave",
                "Saving ValidateFeatureLineToolViewModel data", new Dictionary<string, object>
                {
                    { "HasViewModel", viewModel != null },
                    { "HasWebView", webview != null }
                });
                
            // Adds nothing beyond logging; saving is handled by the base class.
            base.OnSave(obj, viewModel, webview);
        }

        public override void ProcessWebMessageFromHost(string message)
        {
            // Only the message length is recorded, with 0 for null; the content is not acted on.
            GradingFeatureLinesLogger.Instance.LogOperation("WebMessageReceived",
                "Received web message in ValidateFeatureLineToolViewModel", new Dictionary<string, object>
                {
                    { "MessageCharacters", message?.Length ?? 0 }
                });
        }
        
        /// <summary>
        /// Marks the validation as executed to prevent subsequent runs within the same command instance.
        /// </summary>
        public void MarkAsExecuted()
        {
            // Reading CanExecute in the log recomputes validity, which is now false for both
            // workflows.
            Executed = true;
            GradingFeatureLinesLogger.Instance.LogOperation("MarkAsExecuted",
                "Validation marked as executed", new Dictionary<string, object>
                {
                    { "Executed", Executed },
                    { "CanExecute", CanExecute }
                });
        }
        
        /// <summary>
        /// Resets the execution state for new command instances.
        /// </summary>
        public void ResetExecutionState()
        {
            // After this, CanExecute depends only on the loaded layers, surfaces and the current
            // workflow.
            Executed = false;
            GradingFeatureLinesLogger.Instance.LogOperation("ResetExecutionState",
                "Validation execution state reset", new Dictionary<string, object>
                {
                    { "Executed", Executed },
                    { "CanExecute", CanExecute }
                });
        }
    }
}
