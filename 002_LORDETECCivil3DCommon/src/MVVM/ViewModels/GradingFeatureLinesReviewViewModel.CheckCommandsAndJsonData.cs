using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using LORDETEC.Civil3D.Common;
using LORDETEC.Civil3D.Common.Commands;
using LORDETEC.Civil3D.Common.Converters;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.MVVM.Views;
using LORDETEC.Civil3D.Common.Services;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Wrappers;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using ApplicationThreadExecutor = LORDETEC.Civil3D.Common.Helpers.ApplicationThreadExecutor;
using String = System.String;
using MessageBox = System.Windows.MessageBox;
using AutoCADWindow = Autodesk.AutoCAD.Windows.Window;
using System.Runtime.CompilerServices;

namespace LORDETEC.Civil3D.Common.MVVM.ViewModels
{
    /// <summary>
    /// ViewModel for the simplified grading feature lines review interface.
    /// Manages the state of lot and right of way grading data with AutoCAD integration.
    /// This class serves as the central controller for the grading review process, handling:
    /// - Display and management of grading issues (lines, curves, connections)
    /// - Integration with AutoCAD geometry and entity selection/highlighting
    /// - Fix operations for various grading problems
    /// - Navigation between different visualization modes (verify, present issue, present details)
    /// - WebView2 communication with the JavaScript UI
    /// </summary>
    public partial class GradingFeatureLinesReviewViewModel : ViewModelBase
    {
        #region Command Execution Methods
        
        /// <summary>
        /// Computes the next command name for "Proceed To" button functionality
        /// </summary>
        /// <returns>The command name that should be executed next</returns>
        private string ComputeNextCommandName()
        {
            
            // Logic for LineWork processes
            // Verify LineWork2D - continuation of 2D Linework Check
            if (_currentProcessType == ProcessType.LineWork2D)
            {
                // If verifying LineWork2D, the "continuation" is the 3D linework command
                return ProcessTypeHelper.GetLineWorkCommandName(ProcessType.LineWork3D);
            }
            
            // Line work has its own chain (2D, then 3D, then grading), separate from the numbered
            // check order used below.
            if (_currentProcessType == ProcessType.LineWork3D)
            {
                // If verifying LineWork3D, the "continuation" is GradingCommand (LOTZONEGRADING)
                return "LOTZONEGRADING ";
            }
            
            // Logic for Check processes (existing logic)
            var checkProcessOrder = ProcessTypeHelper.GetCheckProcessTypesInExecutionOrder();
            // Check types are sorted by their execution order, so the first one whose order is
            // above the current one is the next step in the sequence.
            var orderedCheckProcesses = ProcessTypeHelper.GetCheckProcessTypesInOrder(checkProcessOrder);
            var currentOrder = ProcessTypeHelper.GetCheckExecutionOrder(_currentProcessType);
            
            // Find the next check in sequence
            var nextProcessType = orderedCheckProcesses
                .FirstOrDefault(pt => ProcessTypeHelper.GetCheckExecutionOrder(pt) > currentOrder);
                
            // This branch also catches a lookup with no later check: FirstOrDefault then yields
            // the enum's default value, so only a result that is exactly ProcessType.Grading
            // switches to the grading command text instead of a check command name.
            return nextProcessType != ProcessType.Grading
                ? ProcessTypeHelper.GetCheckCommandName(nextProcessType)
                : "LOTZONEGRADING ";
        }
        
        /// <summary>
        /// Executes a command using the command name string
        /// </summary>
        /// <param name="commandName">The command name to execute</param>
        private void ExecuteCheckCommand(string commandName)
        {
            try
            {
                var document = DocumentManager.ActiveDocument;
                if (document == null)
                {
                    _logger.LogError("GradingFeatureLinesReviewViewModel.ExecuteCheckCommand", 
                        "No active document available");
                    return;
                }
                
                // Command names are matched in upper case, so callers may pass any casing; a name
                // not in CommandInstances is only logged and nothing runs.
                if (CommandInstances.TryGetValue(commandName.ToUpper(), out var commandInstance))
                {
                    // Use the Parameter property of the command instance
                    var commandParameter = commandInstance.CommandParameter;
                    
                    // An empty parameter string means the command has no command-line text to
                    // send, so nothing is executed.
                    if (!string.IsNullOrEmpty(commandParameter))
                    {
                        _logger.LogOperation("GradingFeatureLinesReviewViewModel.ExecuteCheckCommand",
                            "Executing command via SendStringToExecute using Parameter property",
                            new Dictionary<string, object>
                            {
                                { "CommandName", commandName },
                                { "CommandType", commandInstance.GetType().Name },
                                { "CommandParameter", commandParameter }
                            });
                        
                        // The command is handed to AutoCAD's command line as text rather than
                        // invoked directly. AutoCAD runs it once the current command and this UI
                        // call have returned, so it must not be assumed finished when this method
                        // returns.
                        document.SendStringToExecute(
                            commandParameter, 
                            activate: true, 
                            wrapUpInactiveDoc: false, 
                            echoCommand: false);
                    }
                    else
                    {
                        _logger.LogError("GradingFeatureLinesReviewViewModel.ExecuteCheckCommand",
                            $"Command instance {commandInstance.GetType().Name} has no Parameter property");
                    }
                }
                else
                {
                    _logger.LogError("GradingFeatureLinesReviewViewModel.ExecuteCheckCommand",
                        $"Unknown command name: {commandName}");
                }
            }
            catch (System.Exception ex)
            {
                // Failures are logged and swallowed so a failed launch never takes down the review
                // window.
                _logger.LogError("GradingFeatureLinesReviewViewModel.ExecuteCheckCommand",
                    $"Error executing command {commandName}", ex);
            }
        }


        /// <summary>
        /// Gets the next check button label for "Proceed To [Next Check]" functionality
        /// </summary>
        /// <returns>The formatted button label for the next check process</returns>
        private string GetNextCheckButtonLabel()
        {
            // Get next command instance and use Name property directly
            if (!string.IsNullOrEmpty(_nextCommandName) && CommandInstances.TryGetValue(_nextCommandName.ToUpper(), out var commandInstance))
            {
                // Extract title from the command's display name
                var displayName = GetDisplayNameForCommand(commandInstance);
                return $"Proceed To {displayName}";
            }
            
            // With no known next command, the label falls back to the stored button label, or to
            // "Process" when that is null.
            return _buttonLabel ?? "Process";
        }

        /// <summary>
        /// Gets the display name for a command instance using ProcessTypeHelper
        /// </summary>
        /// <param name="commandInstance">The command instance</param>
        /// <returns>The display name for the command</returns>
        private string GetDisplayNameForCommand(BaseCommand commandInstance)
        {
            // Each command type maps to the display name of its process type. Check commands use
            // the check names and line-work and grading commands use the line-work names; any
            // other type shows "UNKNOWN".
            return commandInstance switch
            {
                CheckOverlapsCommand => ProcessTypeHelper.GetCheckDisplayName(ProcessType.Overlaps),
                CheckNodesCommand => ProcessTypeHelper.GetCheckDisplayName(ProcessType.Nodes),
                CheckFeatureLinesCommand => ProcessTypeHelper.GetCheckDisplayName(ProcessType.FeatureLines),
                CheckExtensionsElevationsCommand => ProcessTypeHelper.GetCheckDisplayName(ProcessType.Extensions),
                GradingFeatureLines2DWorkCommand => ProcessTypeHelper.GetLineWorkDisplayName(ProcessType.LineWork2D),
                GradingFeatureLines3DWorkCommand => ProcessTypeHelper.GetLineWorkDisplayName(ProcessType.LineWork3D),
                LotBlockGradingCommand => ProcessTypeHelper.GetLineWorkDisplayName(ProcessType.Grading),
                _ => "UNKNOWN"
            };
        }

        #endregion
        
        #region Dynamic Title Methods
        
        /// <summary>
        /// Gets the dynamic title based on the current process type for the presentation card text area
        /// </summary>
        /// <returns>The formatted title for presentation mode</returns>
        private string GetDynamicTitle()
        {
            // Write to this specific command log file
            GradingFeatureLinesLogger.Instance.LogMessage($"GetDynamicTitle - CurrentProcessType: {_currentProcessType}", LogLevel.Info);
            
            // Map process type to user-friendly name and include "Check Issue Review"
            
            if (_currentProcessType != ProcessType.All)
            {
                // For example, a process whose display name is "Nodes" gives the title "Nodes
                // Check Issue Review".
                var processTypeName = GetProcessTypeDisplayName(_currentProcessType);
                var dynamicTitle = $"{processTypeName} Check Issue Review";
                GradingFeatureLinesLogger.Instance.LogMessage($"GetDynamicTitle - ProcessTypeName: {processTypeName}, DynamicTitle: {dynamicTitle}", LogLevel.Info);
                return dynamicTitle;
            }
            else
            {
                // Default fallback for unknown process types
                return "Linework Check Issue Review";
            }
        }
        
        /// <summary>
        /// Gets the display name for a process type using cleaner backend data
        /// </summary>
        /// <param name="processType">The process type</param>
        /// <returns>The user-friendly display name</returns>
        private string GetProcessTypeDisplayName(ProcessType processType)
        {
            // Handle LineWork processes (2D and 3D)
            if (processType == ProcessType.LineWork2D || processType == ProcessType.LineWork3D)
            {
                // Only 2D and 3D line work use the line-work names; every other type, Grading
                // included, is asked for its check display name.
                return ProcessTypeHelper.GetLineWorkDisplayName(processType);
            }
            
            // Handle Check processes
            return ProcessTypeHelper.GetCheckDisplayName(processType);
        }
        
        #endregion
        
        #region Core Methods
        
        /// <summary>
        /// Waits for any pending review state publication to finish before the window closes.
        /// </summary>
        private async Task AwaitPendingStatePublishOnCancelAsync()
        {
            // The debounce is stopped first so no new timed publish can start while the close is
            // waiting.
            StopPendingStatePublishDebounce();
            // A null task means nothing is in flight, so the wait completes at once.
            await (_statePublishTask ?? Task.CompletedTask).ConfigureAwait(false);

            // Work queued but not yet published is taken here. Only a batch that still needs a
            // file write is run; the window is closing, so its UI refresh and UI operation are
            // dropped.
            var pendingBatch = _statePublisher.TakePendingForBatch();
            if (pendingBatch.PersistJson)
            {
                pendingBatch.RefreshUi = false;
                pendingBatch.UiOperation = null;
                ScheduleStatePublishInBackground(pendingBatch, "WindowClosePendingStatePublish");
                // This second wait lets the final file write finish before the window closes.
                await (_statePublishTask ?? Task.CompletedTask).ConfigureAwait(false);
            }

            _logger.LogOperation("SimplifiedGradingReviewViewModel.OnCancel",
                "Pending review state publication completed before close",
                new Dictionary<string, object>
                {
                    { "ActiveIssues", _issueStateManager?.GetActiveIssues()?.Count ?? 0 },
                    { "ResolvedIssues", _issueStateManager?.GetResolvedIssues()?.Count ?? 0 }
                });
        }

        /// <summary>
        /// Synchronous queue entry point. Queues work onto the worker thread; does NOT block the UI.
        /// </summary>
        private void UpdateJsonData()
        {
            // The task is queued and not awaited, so the caller returns before the file is
            // written.
            QueueBackgroundTask(UpdateJsonDataAsync("Background"), "UpdateJsonData");
        }

        /// <summary>
        /// Async entry point for background/manual JSON updates.
        /// UpdateJsonDataCoreAsync dispatches all CAD work to the UI thread internally.
        /// </summary>
        private async Task UpdateJsonDataAsync(string reason)
        {
            // This path only writes the file; it never refreshes the UI.
            await PublishStateAsync(
                    reason,
                    persistJson: true,
                    refreshUi: false,
                    uiOperation: null)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// A handoff flush skips the publisher queue and writes at once under the same semaphore,
        /// throwing on failure so the caller knows the file is not up to date.
        /// </summary>
        private async Task FlushJsonDataForHandoffAsync(string reason)
        {
            await UpdateJsonDataCoreAsync(reason, _activeAutofixTraceSessionId, throwOnFailure: true)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Async core JSON update. Acquires a semaphore to prevent concurrent file writes.
        /// All CAD database reads are dispatched to the UI thread via ApplicationThreadExecutor.
        /// </summary>
        private async Task UpdateJsonDataCoreAsync(
            string reason,
            string traceSessionId = null,
            bool throwOnFailure = false)
        {
            // The semaphore allows one file update at a time, so two writers never read and
            // rewrite the same data file at once. The continuation can resume on any thread, which
            // is why the CAD work is sent back to the UI thread below.
            await _jsonUpdateSemaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                // All CAD database reads must happen on the UI thread
                await ApplicationThreadExecutor.ExecuteAsync(() =>
                    UpdateJsonDataOnApplicationThread(reason, traceSessionId, throwOnFailure)).ConfigureAwait(false);
            }
            finally
            {
                // Release sits in finally so a failed update never leaves later updates waiting
                // forever.
                _jsonUpdateSemaphore.Release();
            }
        }

        private void UpdateJsonDataOnApplicationThread(
            string reason,
            string traceSessionId,
            bool throwOnFailure)
        {
            // This guard catches a caller that skipped UpdateJsonDataCoreAsync and reached here
            // from a worker thread.
            if (!ApplicationThreadExecutor.HasUiThreadAccess)
            {
                throw new InvalidOperationException("CAD-backed JSON updates must run on AutoCAD's UI thread.");
            }

            // Without an explicit session id, the active autofix trace session is used, if there
            // is one.
            traceSessionId ??= _activeAutofixTraceSessionId;
            Stopwatch jsonUpdateStopwatch = null;

            try
            {
                // Check if drawing is still open to prevent access violation during drawing close
                if (DocumentManager.ActiveDocument?.Database == null)
                {
                    // With no database there is nothing to save. Normal callers return quietly;
                    // only a handoff flush treats this as an error.
                    if (throwOnFailure)
                    {
                        throw new InvalidOperationException("No active document/database available for JSON handoff update.");
                    }

                    return;
                }

                var document = DocumentManager.ActiveDocument;
                // The active document is read a second time, so it can have changed since the
                // database check above; this guard covers that case.
                if (document == null)
                {
                    _logger.LogWarning("SimplifiedGradingReviewViewModel.UpdateJsonDataCoreAsync",
                        "Active document became null between database check and JSON update - aborting",
                        new Dictionary<string, object> { { "Reason", reason ?? string.Empty } });

                    if (throwOnFailure)
                    {
                        throw new InvalidOperationException("Active document became unavailable during JSON handoff update.");
                    }

                    return;
                }

                // Timing and trace events are recorded only when a trace session is active.
                if (!string.IsNullOrWhiteSpace(traceSessionId))
                {
                    jsonUpdateStopwatch = Stopwatch.StartNew();
                    RecordAutofixTraceEvent(
                        traceSessionId,
                        "json_update_start",
                        "json_update",
                        status: "started",
                        metadata: new Dictionary<string, object>
                        {
                            { "reason", reason ?? string.Empty }
                        },
                        includeUiState: true);
                }

                var jsonFolderPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "LORDETEC",
                    "Civil3D",
                    "Data"
                );

                // The file is keyed by an id kept with the drawing, not by the drawing's name, so
                // renaming the drawing still finds its data file.
                var persistentFileId = PersistentFileIdService.GetOrCreatePersistentFileId(document);
                var jsonFileName = $"{persistentFileId}_unclassified.json";
                var jsonFilePath = Path.Combine(jsonFolderPath, jsonFileName);

                try
                {
                    // Separate lot lines and right of ways from the grading lot lines
                    var lotLines = new List<GeometryWrapperBase>();
                    var rightOfWays = new List<GeometryWrapperBase>();

                    foreach (var fls in _gradingLotLines)
                    {
                        // Only edge wrappers whose JSON layer name is exactly the lot line or
                        // right-of-way name are saved. Any other item in _gradingLotLines is left
                        // out of both lists.
                        if (fls is EdgeWrapperBase edgeWrapper)
                        {
                            // Categorize by JsonLayerName (more reliable than parsing result strings)
                            if (edgeWrapper.JsonLayerName.Equals(LayerManager.LOTLINE_JSON_NAME))
                            {
                                lotLines.Add(edgeWrapper);
                            }
                            else if (edgeWrapper.JsonLayerName.Equals(LayerManager.RIGHT_OF_WAY_JSON_NAME))
                            {
                                rightOfWays.Add(edgeWrapper);
                            }
                        }
                    }

                    // Update _blockLotElements data with correct keys
                    if (_blockLotElements.ContainsKey(LayerManager.LOTLINE_JSON_NAME))
                    {
                        // A key is replaced only if it already exists; a missing lot line or
                        // right-of-way key is not added, so those lines are not written.
                        _blockLotElements[LayerManager.LOTLINE_JSON_NAME] = lotLines;
                    }
                    if (_blockLotElements.ContainsKey(LayerManager.RIGHT_OF_WAY_JSON_NAME))
                    {
                        _blockLotElements[LayerManager.RIGHT_OF_WAY_JSON_NAME] = rightOfWays;
                    }

                    _logger.LogOperation("SimplifiedGradingReviewViewModel.UpdateJsonData",
                        $"Separated lot lines and right of ways for JSON update",
                        new Dictionary<string, object>
                        {
                            { "TotalItems", _gradingLotLines.Count },
                            { "LotLines", lotLines.Count },
                            { "RightOfWays", rightOfWays.Count }
                        });

                    // Ensure directory exists
                    Directory.CreateDirectory(jsonFolderPath);

                    // Read existing JSON data to preserve metadata
                    GradingFeatureLineData existingData = null;
                    // The creation date starts as now and is replaced only by a readable date from
                    // the existing file. A missing or unreadable file therefore restarts the
                    // creation date.
                    DateTime originalCreatedDate = DateTime.Now;

                    if (File.Exists(jsonFilePath))
                    {
                        try
                        {
                            var existingJson = File.ReadAllText(jsonFilePath);
                            var jsonSettings = new JsonSerializerSettings
                            {
                                Converters = { new ProcessResultConverter() },
                                NullValueHandling = NullValueHandling.Ignore
                            };

                            // The same converter and null handling should be used here as for
                            // writing, or process results saved earlier may not read back.
                            existingData = JsonConvert.DeserializeObject<GradingFeatureLineData>(existingJson, jsonSettings);
                            originalCreatedDate = existingData?.CreatedDate ?? DateTime.Now;

                            _logger.LogJsonOperation("Read Existing JSON", "Successfully read existing grading feature line data",
                                jsonFilePath, true, null, new Dictionary<string, object>
                                {
                                    { "FileSize", existingJson.Length },
                                    { "CreatedDate", originalCreatedDate }
                                });
                        }
                        catch (System.Exception ex)
                        {
                            // A read failure is logged but does not stop the save; the file is
                            // rewritten with fresh metadata.
                            _logger.LogJsonOperation("Read Existing JSON", "Failed to read existing grading feature line data",
                                jsonFilePath, false, ex.Message);
                            _logger.LogError("UpdateJsonData.ReadExisting", "Error reading existing JSON file", ex);
                        }
                    }

                    // Create updated data object
                    var gradingFeatureLineData = new GradingFeatureLineData
                    {
                        DwgFileName = !string.IsNullOrEmpty(_projectName) ? _projectName :
                                     Path.GetFileNameWithoutExtension(document.Name), // Use projectName === original file name
                        CreatedDate = originalCreatedDate
                    };

                    // Preserve existing metadata and update with current values
                    if (existingData?.Metadata != null)
                    {
                        // Copy all existing metadata keys EXCEPT deprecated ones
                        // Deprecated keys are kept in JSON for backward compatibility but not displayed in UI
                        var deprecatedKeys = new HashSet<string>(
                            MetadataKeys.DeprecatedMetadataKeys,
                            StringComparer.OrdinalIgnoreCase
                        );

                        foreach (var kvp in existingData.Metadata)
                        {
                            // Key matching ignores case. Deprecated keys are not copied into
                            // gradingFeatureLineData; every other existing key is copied
                            // unchanged.
                            if (!deprecatedKeys.Contains(kvp.Key))
                            {
                                gradingFeatureLineData.SetMetadataKey(kvp.Key, kvp.Value);
                            }
                        }

                        _logger.LogOperation("SimplifiedGradingReviewViewModel.UpdateJsonData",
                            "Preserved existing metadata from previous JSON data",
                            new Dictionary<string, object>
                            {
                                { "MetadataKeysCount", existingData.Metadata.Count },
                                { "PreservedSurfaceHandleId", existingData.Metadata.ContainsKey("SelectedSurfaceHandleIds") ? existingData.Metadata["SelectedSurfaceHandleIds"] : "Not found" }
                            });
                    }


                    // Update the modified date
                    gradingFeatureLineData.UpdateModifiedDate();
                    
                    // The file name is passed without its folder because the folder is given as a
                    // separate argument.
                    new JsonServices<GradingFeatureLineData>(
                        document.Editor,
                        Path.GetFileName(jsonFilePath),
                        jsonFolderPath,
                        _blockLotElements,
                        gradingFeatureLineData,
                        JsonServiceProcessType.Serialize)
                        .Execute();

                    _logger.LogJsonOperation("Update JSON Data", "Successfully updated grading feature line data file",
                        jsonFilePath, true, null, new Dictionary<string, object>
                        {
                            { "FilePath", jsonFilePath },
                            { "LotLineCount", _gradingLotLines?.Count ?? 0 },
                            { "CreatedDate", gradingFeatureLineData.CreatedDate },
                            { "ModifiedDate", gradingFeatureLineData.UpdatedDate }
                        });

                    _logger.LogOperation("SimplifiedGradingReviewViewModel.UpdateJsonData", "Updated JSON data file",
                        new Dictionary<string, object>
                        {
                            { "FilePath", jsonFilePath },
                            { "LotLineCount", _gradingLotLines?.Count ?? 0 }
                        });

                    GradingFeatureLinesLogger.Debug($"\nUpdated JSON data file: {jsonFilePath}\n");
                    return;
                }
                catch (System.Exception ex)
                {
                    _logger.LogJsonOperation("Update JSON Data", "Failed to update grading feature line data file",
                        jsonFilePath, false, ex.Message, new Dictionary<string, object>
                        {
                            { "LotLineCount", _gradingLotLines?.Count ?? 0 }
                        });

                    _logger.LogError("SimplifiedGradingReviewViewModel.UpdateJsonData", "Error updating JSON data file", ex,
                        new Dictionary<string, object>
                        {
                            { "ErrorMessage", ex.Message }
                        });

                    GradingFeatureLinesLogger.Debug($"\nError updating JSON data file: {ex.Message}\n");
                    if (throwOnFailure)
                    {
                        // A bare throw keeps the original stack trace for the handoff caller.
                        throw;
                    }

                    return;
                }
            }
            finally
            {
                // The completion event is recorded from finally, so its timing covers early
                // returns and failures too.
                if (jsonUpdateStopwatch != null)
                {
                    jsonUpdateStopwatch.Stop();
                    RecordAutofixTraceEvent(
                        traceSessionId,
                        "json_update_complete",
                        "json_update",
                        durationMs: jsonUpdateStopwatch.ElapsedMilliseconds,
                        status: "completed",
                        metadata: new Dictionary<string, object>
                        {
                            { "reason", reason ?? string.Empty }
                        });
                }
            }
        }
        /// <summary>
        /// Handles the AutoFocus setting changed event from WebView
        /// Note: AutoFocus is a user preference, not a file-persisted setting.
        /// It is intentionally NOT saved to the JSON file.
        /// </summary>
        /// <param name="eventDataValue">New AutoFocus setting value</param>
        private void OnSetAutoFocus(bool eventDataValue)
        {
            // This check runs first, so a skipped call neither records a trace event nor changes
            // the setting.
            if (ShouldSkipDeferredFocusWork())
            {
                return;
            }

            var focusFlowId = BeginFocusFlow(nameof(OnSetAutoFocus));
            LogFocusFlow(
                focusFlowId,
                "AutoFocus.Set",
                "AutoFocus setting changed from WebView",
                BuildFocusFlowSnapshot(tabNumber: null, stage: "SetAutoFocus"));
            RecordAutofixUiTraceEvent(
                null,
                "review_autofocus_toggled",
                "review_interaction",
                status: eventDataValue ? "enabled" : "disabled",
                metadata: new Dictionary<string, object>
                {
                    { "current_focused_issue_id", _currentFocusedIssueId ?? string.Empty }
                },
                includeUiState: true);
            // The flag is set before the early return below, so turning AutoFocus off takes effect
            // with no further work.
            _autoFocusEnabled = eventDataValue;

            _logger.LogOperation("SimplifiedGradingReviewViewModel.OnSetAutoFocus", "AutoFocus setting changed",
                new Dictionary<string, object>
                {
                    { "FocusFlowId", focusFlowId },
                    { "AutoFocusEnabled", eventDataValue },
                    { "CurrentFocusedIssueId", _currentFocusedIssueId ?? "none" },
                    { "ActiveIssuesCount", _issueStateManager.GetActiveIssues().Count }
                });

            if (!eventDataValue)
            {
                return;
            }

            // The focus side effects wait until AutoCAD is idle so they do not run inside the
            // WebView message handler.
            EventHandler idleHandler = null;
            idleHandler = (sender, e) =>
            {
                // The handler removes itself first, so it runs only once even if a later idle
                // event fires.
                Application.Idle -= idleHandler;
                // State may change before AutoCAD goes idle, so the skip check is repeated here.
                if (ShouldSkipDeferredFocusWork())
                {
                    return;
                }

                ApplyAutoFocusEnabledSideEffects(nameof(OnSetAutoFocus));
            };
            Application.Idle += idleHandler;
        }
        #endregion
    }
} 
