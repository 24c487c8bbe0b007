using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using LORDETEC.Civil3D.Common.Core;
using LORDETEC.Civil3D.Common.Core.PreFileCheck;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.MVVM.ViewModels;

namespace LORDETEC.Civil3D.Common.Commands.Production
{
    /// <summary>
    /// Helper class for validating grading command prerequisites
    /// </summary>
    public static class GradingCommandValidationHelper
    {
        private static readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;

        // Re-throw truly fatal exceptions so they are never swallowed (OOM, stack overflow, thread abort).
        private static void RethrowIfFatal(System.Exception ex)
        {
            if (ex is System.OutOfMemoryException || ex is System.StackOverflowException || ex is System.Threading.ThreadAbortException)
            {
                // ExceptionDispatchInfo keeps the original stack trace when rethrowing. The only
                // caller's filter admits just InvalidOperationException, IOException and
                // Win32Exception, so this check never matches there.
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex).Throw();
            }
        }


        /// <summary>
        /// Launches the appropriate hold-up modal based on the validation result.
        /// Initializes the modal with PreFileCheckDecision so ViewModel resolves title and ValidationResult from a single source of truth.
        /// Uses ModalManager to dispatch to the ViewModel matching the hold-up path.
        /// </summary>
        public static void LaunchHoldUpModal(Document doc, GradingCommandValidationResult result)
        {
            // A null result or a result with no modal does nothing, so valid results and the
            // exception-path results of the 3D and grading checks show no dialog.
            Managers.Modal? holdUpModal = result?.HoldUpModal;
            if (holdUpModal is null) return;

            try
            {
                // Each hold-up view model takes the PreFileCheckDecision, which only
                // EvaluatePreFileCheckGate fills in. Results from the Validate*Prerequisites
                // methods leave it unset, so those view models receive null when launched from
                // them.
                ViewModelBase viewModel = holdUpModal.Path switch
                {
                    var p when p == ModalManager.HoldUp2D.Path => new HoldUp2DViewModel(result!.PreFileCheckDecision),
                    var p when p == ModalManager.Pre2DHoldUp.Path => new Pre2DHoldUpViewModel(result!.PreFileCheckDecision),
                    var p when p == ModalManager.HoldUp2D3D.Path => new HoldUp2D3DViewModel(result!.PreFileCheckDecision),
                    _ => throw new InvalidOperationException($"Unrecognized hold-up modal path: {holdUpModal.Path}")
                };
                ModalManager.InitializeModal(viewModel, holdUpModal.Path);
            }
            catch (System.Exception ex) when (ex is System.InvalidOperationException || ex is System.IO.IOException || ex is System.ComponentModel.Win32Exception)
            {
                RethrowIfFatal(ex);
                // A failed dialog falls back to a debug message and does not rethrow, so the
                // caller carries on as if the modal had been shown.
                _logger.LogError("GradingCommandValidationHelper.LaunchHoldUpModal", $"Error launching hold-up modal: {holdUpModal.Path}", ex);
                // Fallback to editor message if modal fails
                GradingFeatureLinesLogger.Debug($"\n{holdUpModal.Name}: Please resolve issues before proceeding.\n");
            }
        }

        /// <summary>
        /// Validates that PreFileCheck has completed with valid file data before any command executes.
        /// Delegates to EvaluatePreFileCheckGate for gate evaluation.
        /// Enforcement controlled by PreFileCheckGateCore.EnforceOnGatedCommands.
        /// </summary>
        /// <param name="doc">The document to check validation in</param>
        /// <param name="command">The command being gated (determines which modal to show on failure)</param>
        /// <returns>ValidationResult with success status and error message if validation failed</returns>
        public static GradingCommandValidationResult ValidatePreFileCheckPrerequisite(Document doc, GatedCommand command)
        {
            // When enforcement is off, the gate is not evaluated at all, so no decision, title or
            // modal comes back.
            if (!PreFileCheckGateCore.EnforceOnGatedCommands)
            {
                // Observation mode: always allow command to proceed
                return new GradingCommandValidationResult { IsValid = true };
            }

            return EvaluatePreFileCheckGate(doc, command);
        }


        /// <summary>
        /// Shows the PreFileCheck summary hold-up modal if summary needs to be shown.
        /// Auto-launches when Incomplete status is detected.
        /// </summary>
        /// <param name="doc">The document to check validation in</param>
        public static void ShowPreFileCheckSummaryHoldUp(Document doc)
        {
            // Evaluated as LineWork2D, so a failure here always maps to the Pre2DHoldUp modal.
            var evaluation = EvaluatePreFileCheckGate(doc, GatedCommand.LineWork2D);
            if (evaluation.IsValid)
            {
                return; // No summary needed
            }

            // Show the appropriate modal
            LaunchHoldUpModal(doc, evaluation);
        }

        /// <summary>
        /// Evaluates PreFileCheck and returns full evaluation result without showing modals.
        /// Used by commands that need to evaluate multiple validation aspects (e.g., 3DFG attributes check).
        /// </summary>
        /// <param name="doc">The document to check validation in</param>
        /// <param name="command">The command being validated (determines which modal to show)</param>
        /// <returns>ValidationResult with appropriate modal set if gate fails, a valid result if gate passes</returns>
        public static GradingCommandValidationResult EvaluatePreFileCheckGate(Document doc, GatedCommand command)
        {
            // The modal is chosen from the command before the gate runs; every command other than
            // LineWork2D and LineWork3D falls to HoldUp2D3D.
            Modal correctModal = command switch
            {
                GatedCommand.LineWork2D => ModalManager.Pre2DHoldUp,
                GatedCommand.LineWork3D => ModalManager.HoldUp2D,
                _ => ModalManager.HoldUp2D3D
            };

            // Delegate to centralized gate evaluation
            PreFileCheckGateDecision decision = PreFileCheckGate.Evaluate(doc, command);

            // An allowed decision is discarded; only a failing result carries
            // PreFileCheckDecision, title and message.
            if (decision.IsAllowed)
            {
                return new GradingCommandValidationResult { IsValid = true };
            }

            // Gate failed - return evaluation with appropriate modal (do not show it yet)
            return new GradingCommandValidationResult
            {
                IsValid = false,
                ErrorTitle = decision.Title,
                ErrorMessage = decision.Message,
                HoldUpModal = correctModal,
                PreFileCheckDecision = decision
            };
        }

        /// <summary>
        /// Validates 2D work prerequisites and returns structured validation result
        /// </summary>
        /// <param name="doc">The document to check validation in</param>
        /// <returns>ValidationResult with validation details</returns>
        public static GradingCommandValidationResult Validate2DWorkPrerequisites(Document doc)
        {
            try
            {
                // Check if 2D work has been completed (JSON exists)
                GradingFeatureLineFilesOperations gradingFeatureLineFiles = new GradingFeatureLineFilesOperations(doc);
                GradingFeatureLineData previousData = gradingFeatureLineFiles.ReadFromJson();

                // ReadFromJson returning null means 2D work has not run yet, and that is allowed
                // for 2D: the only blocking case is existing edges with invalid 2D attributes.
                bool hasJson = previousData != null;
                bool hasInvalid2DAttributes = false;

                // Check for invalid 2D attributes if JSON exists
                if (hasJson)
                {
                    var attributes = ExtractAttributesFromJson(previousData);
                    hasInvalid2DAttributes = attributes.Any(attr => !AttributeValidationHelper.Are2DAttributesValid(attr));
                }

                // Allow 2D work ONLY if: No JSON OR all 2D attributes are valid
                if (hasInvalid2DAttributes)
                {
                    // Block - invalid 2D attributes exist
                    return new GradingCommandValidationResult
                    {
                        IsValid = false,
                        JsonExists = hasJson,
                        HasInvalid2DAttributes = true,
                        HasInvalid3DAttributes = false,
                        ErrorMessage = "2D line work cannot run.\n\nPlease resolve all existing 2D issues first.",
                        ErrorTitle = "2D Processing Not Available",
                        HoldUpModal = ModalManager.Pre2DHoldUp
                    };
                }

                // Valid - either no JSON or all 2D attributes are valid
                return new GradingCommandValidationResult
                {
                    IsValid = true,
                    JsonExists = hasJson,
                    HasInvalid2DAttributes = false,
                    HasInvalid3DAttributes = false
                };
            }
            catch (Exception ex) when (!(ex is System.OutOfMemoryException) && !(ex is System.StackOverflowException) && !(ex is System.Threading.ThreadAbortException))
            {
                // Any non-fatal read or parse failure lets 2D work proceed, unlike the 3D and
                // grading checks, which block on the same error.
                _logger.LogError("GradingCommandValidationHelper.Validate2DWorkPrerequisites", "Error during 2D validation", ex);
                // If we can't read the JSON, allow the command to proceed (might be a fresh start)
                return new GradingCommandValidationResult
                {
                    IsValid = true,
                    JsonExists = false,
                    HasInvalid2DAttributes = false,
                    HasInvalid3DAttributes = false
                };
            }
        }



        /// <summary>
        /// Validates 3D work prerequisites (GS/3DGS/3DFG) and returns structured validation result
        /// </summary>
        /// <param name="doc">The document to check validation in</param>
        /// <returns>ValidationResult with validation details</returns>
        public static GradingCommandValidationResult Validate3DWorkPrerequisites(Document doc)
        {
            try
            {
                // Check if 2D work has been completed (JSON exists and all 2D attributes are valid)
                GradingFeatureLineFilesOperations gradingFeatureLineFiles = new GradingFeatureLineFilesOperations(doc);
                GradingFeatureLineData previousData = gradingFeatureLineFiles.ReadFromJson();

                // 3D work requires saved JSON: with no data the result blocks with HoldUp2D before
                // the attributes are inspected.
                bool hasJson = previousData != null;
                bool hasInvalid2DAttributes = false;

                if (hasJson)
                {
                    // Extract attributes from JSON
                    var attributes = ExtractAttributesFromJson(previousData);

                    // Check if any 2D attributes are invalid
                    hasInvalid2DAttributes = attributes.Any(attr => !AttributeValidationHelper.Are2DAttributesValid(attr));
                }
                else
                {
                    // Block - 2D work must be completed before 3D
                    return new GradingCommandValidationResult
                    {
                        IsValid = false,
                        JsonExists = false,
                        HasInvalid2DAttributes = false,
                        HasInvalid3DAttributes = false,
                        ErrorMessage = "2D line work must be completed before 3D processing.\n\nPlease run 2D line work first.",
                        ErrorTitle = "3D Processing Not Available",
                        HoldUpModal = ModalManager.HoldUp2D
                    };
                }

                // Allow 3D work ONLY if: JSON exists AND all 2D attributes are valid
                if (hasInvalid2DAttributes)
                {
                    // Block - invalid 2D attributes exist
                    return new GradingCommandValidationResult
                    {
                        IsValid = false,
                        JsonExists = hasJson,
                        HasInvalid2DAttributes = true,
                        HasInvalid3DAttributes = false,
                        ErrorMessage = "2D line work must be completed before 3D processing.\n\nPlease resolve all 2D issues first.",
                        ErrorTitle = "3D Processing Not Available",
                        HoldUpModal = ModalManager.HoldUp2D
                    };
                }

                // Valid - JSON exists and all 2D attributes are valid
                return new GradingCommandValidationResult
                {
                    IsValid = true,
                    JsonExists = hasJson,
                    HasInvalid2DAttributes = false,
                    HasInvalid3DAttributes = false
                };
            }
            catch (Exception ex) when (!(ex is System.OutOfMemoryException) && !(ex is System.StackOverflowException) && !(ex is System.Threading.ThreadAbortException))
            {
                // This error result has no HoldUpModal, so LaunchHoldUpModal shows nothing for it
                // and the caller must report the message itself.
                _logger.LogError("GradingCommandValidationHelper.Validate3DWorkPrerequisites", "Error during 3D validation", ex);
                // If we can't read the JSON, block the command (fail fast for safety)
                return new GradingCommandValidationResult
                {
                    IsValid = false,
                    JsonExists = false,
                    HasInvalid2DAttributes = false,
                    HasInvalid3DAttributes = false,
                    ErrorMessage = "An error occurred during 3D validation. Please review the log for details.",
                    ErrorTitle = "3D Validation Error"
                };
            }
        }

        /// <summary>
        /// Validates grading-specific prerequisites (GF/Grading commands) and returns structured validation result
        /// </summary>
        /// <param name="doc">The document to check validation in</param>
        /// <returns>ValidationResult with validation details</returns>
        public static GradingCommandValidationResult ValidateGradingPrerequisites(Document doc)
        {
            try
            {
                // Check if both 2D and 3D work have been completed
                GradingFeatureLineFilesOperations gradingFeatureLineFiles = new GradingFeatureLineFilesOperations(doc);
                GradingFeatureLineData previousData = gradingFeatureLineFiles.ReadFromJson();

                bool hasJson = previousData != null;
                bool hasInvalid2DAttributes = false;
                // Elevations are checked only after the 2D attributes pass, so an invalid 2D edge
                // reports the 2D message even when elevations exist.
                bool hasElevations = false;

                if (hasJson)
                {
                    // Extract all attributes from JSON
                    List<SimplifiedEdgeAttributes> allAttributes = ExtractAttributesFromJson(previousData);

                    // Check if all 2D attributes are valid
                    hasInvalid2DAttributes = allAttributes.Any(attr => !AttributeValidationHelper.Are2DAttributesValid(attr));

                    // Check if any elevations have been added
                    hasElevations = HasAnyElevations(allAttributes);

                    _logger.LogOperation("GradingCommandValidationHelper.ValidateGradingPrerequisites", "Grading prerequisites validation", new Dictionary<string, object>
                    {
                        { "JsonExists", hasJson },
                        { "HasInvalid2DAttributes", hasInvalid2DAttributes },
                        { "HasElevations", hasElevations },
                        { "TotalAttributes", allAttributes.Count }
                    });
                }
                else
                {
                    // Block - 2D and 3D work must be completed before grading
                    return new GradingCommandValidationResult
                    {
                        IsValid = false,
                        JsonExists = false,
                        HasInvalid2DAttributes = false,
                        HasInvalid3DAttributes = false,
                        ErrorMessage = "2D and 3D line work must be completed before grading.\n\nPlease run 2D and 3D line work first.",
                        ErrorTitle = "Grading Not Available",
                        HoldUpModal = ModalManager.HoldUp2D3D
                    };
                }

                // Allow grading ONLY if: JSON exists AND all 2D attributes are valid
                if (hasInvalid2DAttributes)
                {
                    // Block - invalid 2D attributes exist
                    return new GradingCommandValidationResult
                    {
                        IsValid = false,
                        JsonExists = hasJson,
                        HasInvalid2DAttributes = true,
                        HasInvalid3DAttributes = false,
                        ErrorMessage = "2D line work must be completed before grading.\n\nPlease resolve all 2D issues first.",
                        ErrorTitle = "Grading Not Available",
                        HoldUpModal = ModalManager.HoldUp2D3D
                    };
                }

                // Allow grading ONLY if elevations have been added (3D work completed)
                if (!hasElevations)
                {
                    // hasInvalid2DAttributes is always false at this point because the check above
                    // has already returned.
                    _logger.LogOperation("GradingCommandValidationHelper.ValidateGradingPrerequisites", "No elevations found - showing 3D holdup modal", new Dictionary<string, object>
                    {
                        { "JsonExists", hasJson },
                        { "HasInvalid2DAttributes", hasInvalid2DAttributes }
                    });
                    return new GradingCommandValidationResult
                    {
                        IsValid = false,
                        JsonExists = hasJson,
                        HasInvalid2DAttributes = false,
                        HasInvalid3DAttributes = false,
                        ErrorMessage = "3D line work must be completed before grading.\n\nPlease run 3D feature line generation to add elevations first.",
                        ErrorTitle = "Grading Not Available",
                        HoldUpModal = ModalManager.HoldUp2D3D
                    };
                }

                // Valid - JSON exists, all 2D attributes are valid, and elevations have been added
                return new GradingCommandValidationResult
                {
                    IsValid = true,
                    JsonExists = hasJson,
                    HasInvalid2DAttributes = false,
                    HasInvalid3DAttributes = false
                };
            }
            catch (Exception ex) when (!(ex is System.OutOfMemoryException) && !(ex is System.StackOverflowException) && !(ex is System.Threading.ThreadAbortException))
            {
                // As with 3D validation, a read failure blocks grading and returns no HoldUpModal.
                _logger.LogError("GradingCommandValidationHelper.ValidateGradingPrerequisites", "Error during grading validation", ex);
                // If we can't read the JSON, block the command (fail fast for safety)
                return new GradingCommandValidationResult
                {
                    IsValid = false,
                    JsonExists = false,
                    HasInvalid2DAttributes = false,
                    HasInvalid3DAttributes = false,
                    ErrorMessage = "An error occurred during grading validation. Please review the log for details.",
                    ErrorTitle = "Grading Validation Error"
                };
            }
        }

        /// <summary>
        /// Checks if any edges have elevation data (non-zero elevations or valid elevation arrays)
        /// </summary>
        /// <param name="attributes">List of attributes to check</param>
        /// <returns>True if any edges have elevation data, false otherwise</returns>
        private static bool HasAnyElevations(List<SimplifiedEdgeAttributes> attributes)
        {
            // Null and empty lists are treated alike as "no elevations", which makes
            // ValidateGradingPrerequisites show the 3D hold-up.
            if (attributes == null || !attributes.Any())
            {
                _logger.LogOperation("GradingCommandValidationHelper.HasAnyElevations", "No attributes to check for elevations");
                return false;
            }

            int edgesWithElevations = 0;
            int edgesWithoutElevations = 0;

            foreach (var attr in attributes)
            {
                // An edge counts only when its ElevationResult is not None and its Value is a
                // non-empty List<EdgeElevation>. A Valid parent is enough on its own; otherwise at
                // least one elevation must have a name other than "None", a distance beyond 1e-6
                // in magnitude, or its own result not None.
                if (attr?.ElevationResult != null)
                {
                    // Only check if ElevationResult has been processed (not None)
                    if (attr.ElevationResult.ActionResultType != ActionResultType.None)
                    {
                        // Check if Value is a List<EdgeElevation> with valid elevations
                        if (attr.ElevationResult.Value is List<EdgeElevation> elevationList && elevationList.Any())
                        {
                            // Check if we have any actual elevation data (not all zeros/None)
                            // A valid elevation means: Name is not "None" OR Distance is not 0 OR the elevation was processed (not None result)
                            bool hasElevationData = elevationList.Any(elev => 
                                elev != null && 
                                (elev.Name != "None" || Math.Abs(elev.Distance) > 0.000001 || 
                                 elev.ActionResultType != ActionResultType.None));

                            // Trust the parent's ActionResultType - if it's Valid, we've found elevations
                            // Individual elevations may have default values while still being valid (e.g., "None" with distance 0)
                            if (attr.ElevationResult.ActionResultType == ActionResultType.Valid && elevationList.Any())
                            {
                                // Parent is Valid, which means elevations were successfully processed
                                // Individual elevation values may be defaults, but that's expected for valid results
                                edgesWithElevations++;
                                _logger.LogOperation("GradingCommandValidationHelper.HasAnyElevations", "Found processed elevations in edge - returning true", new Dictionary<string, object>
                                {
                                    { "ObjectIdHandle", attr.ObjectIdHandle ?? "null" },
                                    { "ElevationResultType", attr.ElevationResult.ActionResultType.ToString() },
                                    { "ElevationCount", elevationList.Count },
                                    { "HasNonDefaultElevation", hasElevationData },
                                    { "EdgesWithElevations", edgesWithElevations },
                                    { "EdgesWithoutElevations", edgesWithoutElevations },
                                    { "TotalEdges", attributes.Count }
                                });
                                // Returns on the first edge found, so the counters logged here
                                // reflect only the edges scanned so far, not the whole list.
                                return true;
                            }
                            else if (hasElevationData)
                            {
                                // Parent is not Valid, but we have non-default elevation data - still count it
                                edgesWithElevations++;
                                _logger.LogOperation("GradingCommandValidationHelper.HasAnyElevations", "Found elevations with non-default values - returning true", new Dictionary<string, object>
                                {
                                    { "ObjectIdHandle", attr.ObjectIdHandle ?? "null" },
                                    { "ElevationResultType", attr.ElevationResult.ActionResultType.ToString() },
                                    { "ElevationCount", elevationList.Count },
                                    { "EdgesWithElevations", edgesWithElevations },
                                    { "EdgesWithoutElevations", edgesWithoutElevations },
                                    { "TotalEdges", attributes.Count }
                                });
                                return true;
                            }
                            else
                            {
                                // Parent is not Valid and all elevations are default values
                                _logger.LogOperation("GradingCommandValidationHelper.HasAnyElevations", "Elevations found but none are valid (all are defaults and parent is not Valid)", new Dictionary<string, object>
                                {
                                    { "ObjectIdHandle", attr.ObjectIdHandle ?? "null" },
                                    { "ElevationCount", elevationList.Count },
                                    { "ParentActionResultType", attr.ElevationResult.ActionResultType.ToString() },
                                    { "ElevationDetails", string.Join("; ", elevationList.Select(e => $"Name:{e?.Name ?? "null"}, Distance:{e?.Distance ?? 0}, Type:{e?.ActionResultType.ToString() ?? "null"}")) }
                                });
                                edgesWithoutElevations++;
                            }
                        }
                        else
                        {
                            _logger.LogOperation("GradingCommandValidationHelper.HasAnyElevations", "ElevationResult.Value is not a List<EdgeElevation> or is empty", new Dictionary<string, object>
                            {
                                { "ObjectIdHandle", attr.ObjectIdHandle ?? "null" },
                                { "ValueType", attr.ElevationResult?.Value?.GetType()?.Name ?? "null" },
                                { "IsList", attr.ElevationResult?.Value is List<EdgeElevation> },
                                { "HasValue", attr.ElevationResult?.Value != null },
                                { "ParentActionResultType", attr.ElevationResult?.ActionResultType.ToString() ?? "null" }
                            });
                            edgesWithoutElevations++;
                        }
                    }
                    else
                    {
                        edgesWithoutElevations++;
                        _logger.LogOperation("GradingCommandValidationHelper.HasAnyElevations", "Edge has ElevationResult but it hasn't been processed (ActionResultType=None)", new Dictionary<string, object>
                        {
                            { "ObjectIdHandle", attr.ObjectIdHandle ?? "null" },
                            { "ElevationResultType", attr.ElevationResult.ActionResultType.ToString() }
                        });
                    }
                }
                else
                {
                    edgesWithoutElevations++;
                }
            }

            // Reached only when no edge qualified, so edgesWithElevations is always zero here and
            // the two counters sum to attributes.Count.
            _logger.LogOperation("GradingCommandValidationHelper.HasAnyElevations", "No elevations found in any edge", new Dictionary<string, object>
            {
                { "TotalAttributesChecked", attributes.Count },
                { "EdgesWithElevations", edgesWithElevations },
                { "EdgesWithoutElevations", edgesWithoutElevations }
            });
            return false;
        }

        /// <summary>
        /// Helper method to extract SimplifiedEdgeAttributes from GradingFeatureLineData JSON
        /// </summary>
        /// <param name="previousData">The JSON data containing all edge information</param>
        /// <returns>List of SimplifiedEdgeAttributes for all edges in the JSON</returns>
        public static List<SimplifiedEdgeAttributes> ExtractAttributesFromJson(GradingFeatureLineData previousData)
        {
            // A missing document or element map yields an empty list, not null. Callers then see
            // no invalid 2D attributes, so a JSON file without lot lines passes the 2D checks;
            // grading still blocks because HasAnyElevations returns false for an empty list.
            if (previousData?.LotBlockElements == null)
            {
                return new List<SimplifiedEdgeAttributes>();
            }

            // Extract LotLines (stored as lot_line)
            // Find the lot_line layer name
            var lotLineLayerName = LayerManager.GetAllLayerJsonNames()
                .FirstOrDefault(name => name.ToLower().Contains("lot") && name.ToLower().Contains("line")) ?? "lot_line";

            List<SimplifiedEdgeWrapperBase> lotLines;
            if (previousData.LotBlockElements.ContainsKey(lotLineLayerName) && 
                previousData.LotBlockElements.TryGetValue(lotLineLayerName, out lotLines))
            {
                // Attributes are returned as stored, so entries may be null; the callers' Any
                // checks pass each one to Are2DAttributesValid, and HasAnyElevations tolerates
                // nulls with attr?.
                return lotLines.Select(ll => ll.Attributes).ToList();
            }

            return new List<SimplifiedEdgeAttributes>();
        }
    }
}
