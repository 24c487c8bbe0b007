/*
 * Restores review issues, and the edge labels tied to them, when a flag or label comes back in the
 * drawing, mainly through undo or redo. A label-restored event enters OnLabelRestored, which
 * checks state and event data, throttles per flag, and finds the issue by edge, flag and type,
 * then by flag alone. It then asks the issue state manager to restore it, trying other issue types
 * and finally the issue's stored key. An undo path posts ReconcileUndoRestoredFlagsAsync to the UI
 * dispatcher, which applies each pending flag from the flag manager inside one autofix publish
 * batch. Both paths, when a restore succeeds, end in ApplyRestoredIssueToEdgeAndTrack. The shared
 * flags _isUpdatingFromEvent, _disposed and _isCleaningUp decide whether an event runs now, is
 * deferred or is dropped.
 */
using Autodesk.AutoCAD.Geometry;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Handlers;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Services;
using LORDETEC.Civil3D.Common.Services.Xref;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Wrappers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ObjectId = Autodesk.AutoCAD.DatabaseServices.ObjectId;

namespace LORDETEC.Civil3D.Common.MVVM.ViewModels
{
    public partial class GradingFeatureLinesReviewViewModel : ViewModelBase
    {
        /// <summary>
        /// Makes a restored issue visible again in three steps: re-registers its flag if the flag
        /// manager lost it, sets the edge attribute to Invalid with the issue's description, and
        /// stamps the flag id with the current time in _recentFlagRestorations. The last two steps
        /// sit in separate try blocks, so an error while updating the attribute is logged and
        /// tracking still runs. Nothing is thrown back to the caller from either block.
        /// </summary>
        private void ApplyRestoredIssueToEdgeAndTrack(
            IssueStateManager.IssueState specificIssue,
            string flagId,
            string edgeId,
            string issueType)
        {
            // A null issue ends the method at once, so no flag is registered, no attribute changes
            // and no restoration time is recorded.
            if (specificIssue == null)
            {
                _logger.LogOperation(
                    "SimplifiedGradingReviewViewModel.ApplyRestoredIssueToEdgeAndTrack",
                    "specificIssue is null; skipping restored issue application.",
                    new Dictionary<string, object>
                    {
                        ["FlagId"] = flagId,
                        ["EdgeId"] = edgeId,
                        ["IssueType"] = issueType,
                        ["SpecificIssueIsNull"] = true
                    });
                return;
            }

            // Ensure flag stays registered with this edge (undo/redo). Do not unconditionally
            // call RegisterExistingFlag every time: that used to reset "Clear" back to "Invalid"
            // on unrelated label/zoom paths.
            if (_flagManager.GetFlag(specificIssue.IssueNumber) == null)
            {
                // Finds the edge whose handle matches the DTO handle string; the first match in
                // _gradingLotLines wins.
                var associatedEdge = _gradingLotLines.Cast<EdgeWrapperBase>()
                    .FirstOrDefault(edge => EdgeWrapperBase.DtoHandleMatchesEdge(edgeId, edge));
                // With no matching edge the flag is registered at Point3d.Origin, with a null edge
                // handle and a null end point, instead of being skipped.
                var flagLocation = associatedEdge?.StartPoint?.GetAutocadPoint3d() ?? Point3d.Origin;
                // The handle is taken from the edge's ObjectId, so it stays null together with the
                // edge when no edge matched.
                var edgeDbHandle = associatedEdge?.ObjectId.Handle.ToString();
                var edgeEndPt = associatedEdge?.EndPoint?.GetAutocadPoint3d();
                // Runs only when GetFlag returns null for this issue number, so an already
                // registered flag keeps whatever state it holds.
                _flagManager.RegisterExistingFlag(
                    specificIssue.IssueNumber,
                    flagId,
                    flagLocation,
                    edgeDbHandle,
                    edgeEndPt);
            }

            // Always update edge attribute to match restored issue so label remains synced with issue state
            try
            {
                // The edge is looked up again because the earlier lookup exists only inside the
                // registration branch. This block needs the edge whether or not that branch ran.
                var associatedEdge = _gradingLotLines.Cast<EdgeWrapperBase>()
                    .FirstOrDefault(edge => EdgeWrapperBase.DtoHandleMatchesEdge(edgeId, edge));
                if (associatedEdge != null)
                {
                    // A null, empty or whitespace description falls back to the fixed text; for
                    // example Description "   " gives the comment "Restored via undo".
                    var comment = string.IsNullOrWhiteSpace(specificIssue.Description) ? "Restored via undo" : specificIssue.Description;
                    _logger.LogOperation(
                        "SimplifiedGradingReviewViewModel.ApplyRestoredIssueToEdgeAndTrack",
                        "Updating edge attribute to Invalid for restored flag (undo)",
                        new Dictionary<string, object>
                        {
                            ["IssueId"] = specificIssue.IssueNumber,
                            ["FlagId"] = flagId,
                            ["EdgeId"] = edgeId,
                            ["AssociatedEdgeFound"] = true
                        });
                    // Carries the restored issue's identity into UpdateAttributeStatus; LineId
                    // holds the edge handle string passed in, not the edge's ObjectId.
                    var parameters = new GradingElementPreparationStatus 
                    { 
                        IssueId = specificIssue.IssueNumber, 
                        LineId = edgeId, // This is the edge handle (already ordered correctly)
                        FlagId = flagId,
                        LotLineIssueType = issueType
                    };
                    // EdgeId parameter should be the edge handle (edgeId), not the edge ObjectId
                    UpdateAttributeStatus(parameters, associatedEdge, ActionResultType.Invalid, comment, false);
                }
                else
                {
                    // With no edge found the attribute update is skipped, but the method still
                    // goes on to record the restoration time below.
                    _logger.LogOperation(
                        "SimplifiedGradingReviewViewModel.ApplyRestoredIssueToEdgeAndTrack",
                        "Associated edge not found for attribute update",
                        new Dictionary<string, object>
                        {
                            ["IssueId"] = specificIssue.IssueNumber,
                            ["FlagId"] = flagId,
                            ["EdgeId"] = edgeId,
                            ["AssociatedEdgeFound"] = false
                        });
                }
            }
            catch (Exception ex)
            {
                // Failures from the edge lookup or UpdateAttributeStatus are logged and swallowed,
                // and execution falls through to the tracking block.
                _logger.LogError(
                    "SimplifiedGradingReviewViewModel.ApplyRestoredIssueToEdgeAndTrack",
                    "Error updating edge attribute for restored flag",
                    ex,
                    new Dictionary<string, object>
                    {
                        ["IssueId"] = specificIssue.IssueNumber,
                        ["FlagId"] = flagId ?? "null",
                        ["EdgeId"] = edgeId ?? "null"
                    });
            }

            // Track restoration to prevent immediate re-removal
            try
            {
                // Log before tracking
                _logger.LogOperation(
                    "SimplifiedGradingReviewViewModel.ApplyRestoredIssueToEdgeAndTrack",
                    "Attempting to track flag restoration",
                    new Dictionary<string, object>
                    {
                        ["FlagId"] = flagId ?? "null",
                        ["DictionaryIsNull"] = _recentFlagRestorations == null,
                        ["CurrentTime"] = DateTime.Now
                    });
                
                // A null dictionary is logged and ends the method; the return happens inside the
                // try, so the catch below is not involved.
                if (_recentFlagRestorations == null)
                {
                    _logger.LogError(
                        "SimplifiedGradingReviewViewModel.ApplyRestoredIssueToEdgeAndTrack",
                        "CRITICAL: _recentFlagRestorations dictionary is null",
                        null,
                        new Dictionary<string, object>
                        {
                            ["FlagId"] = flagId ?? "null",
                            ["IssueId"] = specificIssue.IssueNumber
                        });
                    return;
                }
                
                // Validate flagId
                if (string.IsNullOrEmpty(flagId))
                {
                    // An empty or null flag id can't serve as a dictionary key, so tracking is
                    // skipped with an error log.
                    _logger.LogError(
                        "SimplifiedGradingReviewViewModel.ApplyRestoredIssueToEdgeAndTrack",
                        "CRITICAL: FlagId is null or empty for tracking",
                        null,
                        new Dictionary<string, object>
                        {
                            ["FlagId"] = flagId ?? "null",
                            ["IssueId"] = specificIssue.IssueNumber
                        });
                    return;
                }
                
                // Locking on the dictionary instance serializes this write with any other code
                // that locks the same object.
                lock (_recentFlagRestorations)
                {
                    // The indexer overwrites any earlier entry, so restoring the same flag twice
                    // leaves one entry holding the later local time.
                    _recentFlagRestorations[flagId] = DateTime.Now;
                    _logger.LogOperation(
                        "SimplifiedGradingReviewViewModel.ApplyRestoredIssueToEdgeAndTrack",
                        "Successfully tracked flag restoration",
                        new Dictionary<string, object>
                        {
                            ["FlagId"] = flagId,
                            ["TrackedEntries"] = _recentFlagRestorations.Count
                        });
                }
            }
            catch (Exception ex)
            {
                // Any exception while tracking is logged with the issue number, and the method
                // returns normally.
                _logger.LogError(
                    "SimplifiedGradingReviewViewModel.ApplyRestoredIssueToEdgeAndTrack",
                    "Error tracking flag restoration",
                    ex,
                    new Dictionary<string, object>
                    {
                        ["FlagId"] = flagId ?? "null",
                        ["IssueId"] = specificIssue.IssueNumber
                    });
            }
        }


        // Bidirectional sync event handlers
        private void OnLabelRestored(object sender, LabelRestoredEventArgs e)
        {
            // BRUTE FORCE: Check cleanup flag FIRST - if cleaning up, ignore ALL events immediately
            if (_isCleaningUp)
            {
                // The cleanup check comes before the null check on e, which is why this log and
                // the disposed log use null-conditional access on the event args.
                _logger.LogOperation(
                    "SimplifiedGradingReviewViewModel.OnLabelRestored",
                    "Event received during cleanup - ignoring (brute force flag)",
                    new Dictionary<string, object>
                    {
                        ["LabelId"] = e?.LabelId.Handle.ToString() ?? "null",
                        ["EdgeId"] = e?.EdgeId.Handle.ToString() ?? "null",
                        ["IsCleaningUp"] = _isCleaningUp
                    });
                return;
            }
            
            // CRITICAL: Validate state - ViewModel might be disposed (backup check)
            if (_disposed)
            {
                // After disposal the event is only logged; nothing in the review state is read or
                // changed.
                _logger.LogOperation(
                    "SimplifiedGradingReviewViewModel.OnLabelRestored",
                    "Event received after disposal - ignoring",
                    new Dictionary<string, object>
                    {
                        ["LabelId"] = e?.LabelId.Handle.ToString() ?? "null",
                        ["EdgeId"] = e?.EdgeId.Handle.ToString() ?? "null",
                        ["Disposed"] = _disposed
                    });
                return;
            }
            
            // CRITICAL: Validate event args - never proceed with invalid data
            if (e == null)
            {
                // Null event args are logged with no context dictionary, since there are no ids to
                // record.
                _logger.LogError(
                    "SimplifiedGradingReviewViewModel.OnLabelRestored",
                    "CRITICAL: Event args are null - this should never happen",
                    null,
                    null);
                return;
            }
            
            // The label's handle becomes the flag id below, so a null or invalid label id stops
            // the handler before any lookup.
            if (e.LabelId == ObjectId.Null || !e.LabelId.IsValid)
            {
                _logger.LogError(
                    "SimplifiedGradingReviewViewModel.OnLabelRestored",
                    "CRITICAL: LabelId is null or invalid",
                    null,
                    new Dictionary<string, object>
                    {
                        ["LabelIdIsNull"] = e.LabelId == ObjectId.Null,
                        ["LabelIdIsValid"] = e.LabelId.IsValid,
                        ["EdgeId"] = e.EdgeId.IsNull ? "null" : e.EdgeId.Handle.ToString(),
                        ["AttributeType"] = e.AttributeType.ToString()
                    });
                return;
            }
            
            // The edge's handle becomes the line id for every state manager call, so an invalid
            // edge id ends the handler in the same way.
            if (e.EdgeId == ObjectId.Null || !e.EdgeId.IsValid)
            {
                _logger.LogError(
                    "SimplifiedGradingReviewViewModel.OnLabelRestored",
                    "CRITICAL: EdgeId is null or invalid",
                    null,
                    new Dictionary<string, object>
                    {
                        ["LabelId"] = e.LabelId.Handle.Value,
                        ["EdgeIdIsNull"] = e.EdgeId == ObjectId.Null,
                        ["EdgeIdIsValid"] = e.EdgeId.IsValid,
                        ["AttributeType"] = e.AttributeType.ToString()
                    });
                return;
            }

            // The guard is set below and cleared in the finally block, so this branch is hit when
            // the event arrives while another label event is still being handled. The event is
            // deferred, not dropped.
            if (_isUpdatingFromEvent)
            {
                // This could happen during initialization or during fallback restoration.
                // Defer self-healing: restoring immediately here can trigger SetValue and overwrite
                // an Accepted/Rejected label that fallback logic is about to preserve.
                ScheduleDeferredLabelRestored(e);
                return;
            }

            // Both ids are handle strings, and they are the keys that the issue state manager
            // lookups and RestoreIssue calls use.
            string flag = e.LabelId.Handle.ToString();
            string edgeId = e.EdgeId.Handle.ToString();

            // This check runs before the guard is set. A throttled event leaves
            // _isUpdatingFromEvent untouched and does nothing else.
            if (ShouldThrottleEvent(_lastLabelRestoredEvents, flag, nameof(OnLabelRestored)))
            {
                return;
            }

            // From here on the finally block clears the guard on every exit, including the early
            // returns for a null manager, empty ids and a failed RestoreIssue call.
            _isUpdatingFromEvent = true;

            try
            {
                // Capture event data
                string issueType = DetermineIssueTypeFromProcessType(e.AttributeType);

                _logger.LogOperation(
                    "SimplifiedGradingReviewViewModel.OnLabelRestored",
                    "Label restored - restoring specific associated issue",
                    new Dictionary<string, object>
                    {
                        ["LabelId"] = flag,
                        ["EdgeId"] = edgeId,
                        ["AttributeType"] = e.AttributeType.ToString(),
                        ["IssueType"] = issueType
                    });

                // Find existing issue - CRITICAL: Always try to find, don't check _issueStateManager.Issues.ContainsKey first
                // because the issue might exist with different key format or might have been removed from cache
                _logger.LogOperation(
                    "SimplifiedGradingReviewViewModel.OnLabelRestored",
                    "Attempting to find existing issue",
                    new Dictionary<string, object>
                    {
                        ["EdgeId"] = edgeId ?? "null",
                        ["FlagId"] = flag ?? "null",
                        ["IssueType"] = issueType ?? "null",
                        ["IssueStateManagerIsNull"] = _issueStateManager == null
                    });
                
                if (_issueStateManager == null)
                {
                    // The manager is checked here, after the guard is set; returning from inside
                    // the try still runs the finally that clears it.
                    _logger.LogError(
                        "SimplifiedGradingReviewViewModel.OnLabelRestored",
                        "CRITICAL: Issue state manager is null",
                        null,
                        new Dictionary<string, object>
                        {
                            ["FlagId"] = flag ?? "null",
                            ["EdgeId"] = edgeId ?? "null"
                        });
                    return;
                }
                
                // The primary lookup needs edge, flag and type to match.
                IssueStateManager.IssueState? specificIssue = _issueStateManager.GetIssue(edgeId, flag, issueType);
                
                _logger.LogOperation(
                    "SimplifiedGradingReviewViewModel.OnLabelRestored",
                    "Primary issue lookup result",
                    new Dictionary<string, object>
                    {
                        ["EdgeId"] = edgeId,
                        ["FlagId"] = flag,
                        ["IssueType"] = issueType,
                        ["FoundIssue"] = specificIssue != null,
                        ["IssueId"] = specificIssue?.IssueNumber ?? "null"
                    });

                // Fallback: if not found with the issue type from process type, try to find by flagId only
                // This handles cases where the issue type might not match exactly (e.g., undo/redo scenarios)
                if (specificIssue == null)
                {
                    _logger.LogOperation(
                        "SimplifiedGradingReviewViewModel.OnLabelRestored",
                        "Primary lookup failed, trying fallback by flag ID only",
                        new Dictionary<string, object> { ["FlagId"] = flag });
                    
                    // The second lookup ignores edge and type and matches on the flag id alone.
                    specificIssue = _issueStateManager.GetIssueByFlagId(flag);
                    
                    _logger.LogOperation(
                        "SimplifiedGradingReviewViewModel.OnLabelRestored",
                        "Fallback issue lookup result",
                        new Dictionary<string, object>
                        {
                            ["FlagId"] = flag,
                            ["FoundIssue"] = specificIssue != null,
                            ["IssueId"] = specificIssue?.IssueNumber ?? "null"
                        });
                }

                if (specificIssue != null)
                {
                    // From here on specificIssue is the issue whose number and description reach
                    // ApplyRestoredIssueToEdgeAndTrack, whichever lookup found it.
                    _logger.LogOperation(
                        "SimplifiedGradingReviewViewModel.OnLabelRestored",
                        "Found specific issue to restore",
                        new Dictionary<string, object>
                        {
                            ["IssueId"] = specificIssue.IssueNumber,
                            ["IssueStatus"] = specificIssue.Status.ToString(),
                            ["FlagId"] = flag,
                            ["IssueType"] = issueType
                        });

                    // Restore specific issue + always sync edge attribute to Invalid
                    _logger.LogOperation(
                        "SimplifiedGradingReviewViewModel.OnLabelRestored",
                        "Attempting to restore specific issue",
                        new Dictionary<string, object>
                        {
                            ["EdgeId"] = edgeId ?? "null",
                            ["FlagId"] = flag ?? "null",
                            ["IssueType"] = issueType ?? "null",
                            ["IssueNumber"] = specificIssue?.IssueNumber ?? "null",
                            ["IssueStatus"] = specificIssue?.Status.ToString() ?? "null"
                        });
                    
                    // Validate parameters before calling RestoreIssue
                    if (string.IsNullOrEmpty(edgeId))
                    {
                        // Each of these three checks returns before RestoreIssue is called, so the
                        // issue stays unrestored and only an error is logged.
                        _logger.LogError(
                            "SimplifiedGradingReviewViewModel.OnLabelRestored",
                            "CRITICAL: EdgeId is null or empty for restore operation",
                            null,
                            new Dictionary<string, object>
                            {
                                ["FlagId"] = flag ?? "null",
                                ["IssueType"] = issueType ?? "null"
                            });
                        return;
                    }
                    
                    if (string.IsNullOrEmpty(flag))
                    {
                        _logger.LogError(
                            "SimplifiedGradingReviewViewModel.OnLabelRestored",
                            "CRITICAL: FlagId is null or empty for restore operation",
                            null,
                            new Dictionary<string, object>
                            {
                                ["EdgeId"] = edgeId ?? "null",
                                ["IssueType"] = issueType ?? "null"
                            });
                        return;
                    }
                    
                    if (string.IsNullOrEmpty(issueType))
                    {
                        // An empty issue type ends the handler here, so the alternative-type
                        // retries further down are never reached for it.
                        _logger.LogError(
                            "SimplifiedGradingReviewViewModel.OnLabelRestored",
                            "CRITICAL: IssueType is null or empty for restore operation",
                            null,
                            new Dictionary<string, object>
                            {
                                ["EdgeId"] = edgeId ?? "null",
                                ["FlagId"] = flag ?? "null"
                            });
                        return;
                    }
                    
                    // Holds the outcome across the three restore attempts: the derived type, the
                    // alternative types, then the issue's stored key.
                    bool restored = false;
                    try
                    {
                        _logger.LogOperation(
                            "SimplifiedGradingReviewViewModel.OnLabelRestored",
                            "Calling RestoreIssue with parameters",
                            new Dictionary<string, object>
                            {
                                ["EdgeId"] = edgeId ?? "null",
                                ["FlagId"] = flag ?? "null",
                                ["IssueType"] = issueType ?? "null",
                                ["IssueStateManagerIsNull"] = _issueStateManager == null
                            });
                        
                        // First attempt uses the label's edge id, flag id and derived issue type.
                        restored = _issueStateManager.RestoreIssue(edgeId, flag, issueType);
                        
                        // If restoration failed, try alternative issue types that might match the deleted flag
                        // This handles cases where the issue type might be different (e.g., undo/redo scenarios)
                        if (!restored)
                        {
                            _logger.LogOperation(
                                "SimplifiedGradingReviewViewModel.OnLabelRestored",
                                "Primary restore failed, trying alternative issue types",
                                new Dictionary<string, object>
                                {
                                    ["OriginalIssueType"] = issueType ?? "null",
                                    ["EdgeId"] = edgeId ?? "null",
                                    ["FlagId"] = flag ?? "null"
                                });
                            
                            // Try common issue types that can have flags
                            var alternativeTypes = new[] { "Overlap", "Node", "Extension", "Split", "Elevation", "Feature", "Site" };
                            // Tries the fixed list in order, skips the type already tried, and
                            // stops at the first success. For example, if "Node" failed above, the
                            // order is Overlap, Extension, Split and so on; a type outside the
                            // list means all seven are tried.
                            foreach (var altType in alternativeTypes)
                            {
                                if (altType != issueType) // Don't retry the same type
                                {
                                    // Only the issue type changes between attempts; edge and flag
                                    // ids stay those of the label.
                                    restored = _issueStateManager.RestoreIssue(edgeId, flag, altType);
                                    if (restored)
                                    {
                                        _logger.LogOperation(
                                            "SimplifiedGradingReviewViewModel.OnLabelRestored",
                                            "Successfully restored with alternative issue type",
                                            new Dictionary<string, object>
                                            {
                                                ["OriginalIssueType"] = issueType ?? "null",
                                                ["AlternativeIssueType"] = altType,
                                                ["EdgeId"] = edgeId ?? "null",
                                                ["FlagId"] = flag ?? "null"
                                            });
                                        break;
                                    }
                                }
                            }
                            
                            // Last resort: try to find any issue with this flagId (regardless of type)
                            if (!restored)
                            {
                                _logger.LogOperation(
                                    "SimplifiedGradingReviewViewModel.OnLabelRestored",
                                    "All issue type attempts failed, trying to find issue by flagId only",
                                    new Dictionary<string, object>
                                    {
                                        ["FlagId"] = flag ?? "null"
                                    });
                                
                                // The flag lookup can return an issue stored under a different
                                // line id or type than the label reports. Restoring with its own
                                // key can succeed where the label-derived ids did not.
                                var anyIssue = _issueStateManager.GetIssueByFlagId(flag);
                                if (anyIssue != null)
                                {
                                    // Use the same parameters that were used when the issue was originally stored
                                    restored = _issueStateManager.RestoreIssue(anyIssue.Key.LineId, anyIssue.Key.FlagId, anyIssue.Key.IssueType);
                                    if (restored)
                                    {
                                        _logger.LogOperation(
                                            "SimplifiedGradingReviewViewModel.OnLabelRestored",
                                            "Successfully restored using stored issue parameters",
                                            new Dictionary<string, object>
                                            {
                                                ["StoredLineId"] = anyIssue.Key.LineId,
                                                ["StoredFlagId"] = anyIssue.Key.FlagId,
                                                ["StoredIssueType"] = anyIssue.Key.IssueType,
                                                ["RequestedEdgeId"] = edgeId ?? "null",
                                                ["RequestedFlagId"] = flag ?? "null",
                                                ["RequestedIssueType"] = issueType ?? "null"
                                            });
                                    }
                                }
                            }
                        }
                        
                        // Logged after every attempt tier, whether or not any of them succeeded.
                        _logger.LogOperation(
                            "SimplifiedGradingReviewViewModel.OnLabelRestored",
                            "RestoreIssue final result",
                            new Dictionary<string, object>
                            {
                                ["Restored"] = restored,
                                ["EdgeId"] = edgeId ?? "null",
                                ["FlagId"] = flag ?? "null",
                                ["IssueType"] = issueType ?? "null"
                            });
                    }
                    catch (Exception restoreEx)
                    {
                        // An exception from any RestoreIssue or lookup call ends the handler
                        // without touching the edge attribute, and the finally still clears the
                        // guard.
                        _logger.LogError(
                            "SimplifiedGradingReviewViewModel.OnLabelRestored",
                            "CRITICAL: Exception during RestoreIssue call",
                            restoreEx,
                            new Dictionary<string, object>
                            {
                                ["EdgeId"] = edgeId,
                                ["FlagId"] = flag,
                                ["IssueType"] = issueType,
                                ["ExceptionType"] = restoreEx.GetType().Name,
                                ["ExceptionMessage"] = restoreEx.Message
                            });
                        return;
                    }
                    
                    if (restored)
                    {
                        // Success is logged with the issue number of the issue found at the start
                        // of the handler.
                        _logger.LogOperation(
                            "SimplifiedGradingReviewViewModel.OnLabelRestored",
                            "Successfully restored specific issue for flag",
                            new Dictionary<string, object>
                            {
                                ["IssueId"] = specificIssue.IssueNumber,
                                ["FlagId"] = flag,
                                ["IssueType"] = issueType
                            });

                        // Ensure edge attribute is synced to Invalid and flag is tracked (no duplicated logic)
                        ApplyRestoredIssueToEdgeAndTrack(specificIssue, flag, edgeId, issueType);
                    }
                    else
                    {
                        // When no attempt succeeds the edge attribute and flag tracking are left
                        // unchanged.
                        _logger.LogError(
                            "SimplifiedGradingReviewViewModel.OnLabelRestored",
                            "Failed to restore specific issue for flag",
                            null,
                            new Dictionary<string, object>
                            {
                                ["FlagId"] = flag,
                                ["IssueType"] = issueType,
                                ["EdgeId"] = edgeId
                            });
                    }
                }
                else
                {
                    // With no issue found by either lookup nothing is restored; the event only
                    // leaves this log entry.
                    _logger.LogOperation(
                        "SimplifiedGradingReviewViewModel.OnLabelRestored",
                        "No existing issue found for restored flag - may need to reprocess",
                        new Dictionary<string, object>
                        {
                            ["FlagId"] = flag,
                            ["IssueType"] = issueType,
                            ["EdgeId"] = edgeId
                        });
                }
            }
            finally
            {
                // Once cleared, deferred restores queued while the guard was set go on to
                // OnLabelRestored when they next run.
                _isUpdatingFromEvent = false;
            }
        }
        
        /// <summary>
        /// Defers label restoration by several idle cycles so AttributeEventHandler can read a newer
        /// StatusCode (e.g. Accepted) before we overwrite Invalid, and so undo restores run after
        /// AutoCAD finishes the current surface/grading command.
        /// </summary>
        private void ScheduleDeferredLabelRestored(LabelRestoredEventArgs e, int deferrals = 0)
        {
            // A null event has nothing to restore and is not scheduled.
            if (e == null)
                return;

            // While _isUpdatingFromEvent stays set the restore is deferred again, up to 64 times;
            // then it is given up and logged.
            const int maxDeferrals = 64;
            if (deferrals >= maxDeferrals)
            {
                // Reached only after 64 reschedules; the event is then dropped with the label
                // handle and retry count logged.
                _logger.LogError("SimplifiedGradingReviewViewModel.ScheduleDeferredLabelRestored",
                    "Giving up deferred label restore after max waits for concurrent event", null,
                    new Dictionary<string, object> { { "LabelId", e.LabelId.Handle.ToString() }, { "Retries", deferrals } });
                return;
            }

            // After disposal or during cleanup OnLabelRestored ignores the event, so it is not
            // deferred again.
            void Restore()
            {
                // Re-checks the guard at run time. Deferral 63 re-entering with 64 hits the
                // give-up branch above instead of queuing again.
                if (_isUpdatingFromEvent && !_disposed && !_isCleaningUp)
                    ScheduleDeferredLabelRestored(e, deferrals + 1);
                else
                    OnLabelRestored(this, e);
            }

            // Counts the 16 ms polls spent waiting for the left mouse button to be released; it is
            // checked against 30 in the loop below.
            var idleRetries = new[] { 0 };
            // Without a running WPF application there is no dispatcher, and the restore falls to
            // the inline path at the end.
            if (System.Windows.Application.Current?.Dispatcher != null)
            {
                // BeginInvoke returns at once; the async lambda runs later at Background priority,
                // and the dispatcher does not wait for its awaits to finish.
                System.Windows.Application.Current.Dispatcher.BeginInvoke(
                    new Action(async () =>
                {
                    // One 16 ms wait happens before the mouse check, so even with the button up
                    // the restore runs after a short delay.
                    await TaskCancellationHelper.DelayAsync(TimeSpan.FromMilliseconds(16));
                    // While the left button is held this waits up to 30 more 16 ms steps, about
                    // 480 ms, then goes on even if the button is still down.
                    while (System.Windows.Input.Mouse.LeftButton == System.Windows.Input.MouseButtonState.Pressed && idleRetries[0]++ < 30)
                    {
                        await TaskCancellationHelper.DelayAsync(TimeSpan.FromMilliseconds(16));
                    }

                    try
                    {
                        // The handler is re-entered at Background priority, after the delay, so
                        // _isUpdatingFromEvent has normally been cleared by then. If that flag is
                        // still set, the restore is deferred again instead of running.
                        await System.Windows.Application.Current.Dispatcher.InvokeAsync(
                            Restore,
                            System.Windows.Threading.DispatcherPriority.Background,
                            TaskCancellationHelper.GetCancellationToken());
                    }
                    catch (TaskCanceledException)
                    {
                        // View/window closing; do not touch database.
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancelled while waiting; skip restore.
                    }
                }),
                    System.Windows.Threading.DispatcherPriority.Background,
                    System.Array.Empty<object>());
                // Only scheduling happens on this path; the restore itself runs later on the
                // dispatcher.
                return;
            }

            // Because Restore calls back into this method, the inline path can nest up to 64 calls
            // deep on one stack before the give-up branch ends it.
            _logger.LogOperation(
                "SimplifiedGradingReviewViewModel.ScheduleDeferredLabelRestored",
                "No WPF dispatcher available - processing label restore inline (may race)",
                new Dictionary<string, object> { ["LabelId"] = e.LabelId.Handle.ToString() });
            // Without a WPF dispatcher the handler is called again straight away, still on the
            // same call stack. If _isUpdatingFromEvent is still set, each deferral comes back here
            // at once, so this path gives no delay and gives up after the last one.
            Restore();
        }

        /// <summary>
        /// Apply flags queued by undo/redo (<see cref="FlagManager"/>) and update the matching <see cref="GradingElementPreparationStatus"/> like first-time place.
        /// </summary>
        private async Task ReconcileUndoRestoredFlagsAsync(string commandName)
        {
            // Disposal, cleanup or a missing issue state manager ends reconciliation before the
            // undo journal or the flag manager is touched.
            if (_disposed || _isCleaningUp || _issueStateManager == null)
                return;

            // The undo journal is refreshed for the active document before pending restores are
            // read, even when none turn out to be pending.
            XrefAutofixUndoJournal.Refresh(DocumentManager.ActiveDocument);

            // The flag manager hands over the flags queued by undo or redo; each is matched to an
            // issue below.
            IReadOnlyList<FlagUndoRestoredEventArgs> restored = _flagManager.TakePendingRestores();
            // With nothing pending, no autofix publish batch is opened.
            if (restored.Count == 0)
                return;

            _logger.LogOperation(
                "SimplifiedGradingReviewViewModel.ReconcileUndoRestoredFlags",
                "Applying flags restored by undo",
                new Dictionary<string, object>
                {
                    ["CommandName"] = commandName ?? string.Empty,
                    ["RestoredFlagCount"] = restored.Count,
                });

            // Groups every restored flag into one publish batch. The finally awaits the batch end
            // even if an apply call lets an exception through.
            BeginAutofixPublishBatch("UndoFlagRestore");
            try
            {
                // Flags are applied one at a time in the order the flag manager returned them;
                // each call handles its own non-critical errors.
                foreach (var rf in restored)
                    ApplyUndoRestoredFlag(rf);
            }
            finally
            {
                await EndAutofixPublishBatchAsync("UndoFlagRestore");
            }
        }

        private void ApplyUndoRestoredFlag(FlagUndoRestoredEventArgs restoredFlag)
        {
            try
            {
                // Looks up by flag id first and by issue number only when that fails.
                var issue = _issueStateManager.GetIssueByFlagId(restoredFlag.FlagId)
                            ?? _issueStateManager.GetIssueByIssueNumber(restoredFlag.IssueId);
                if (issue == null)
                {
                    // A breadcrumb records the missing issue state with empty strings in place of
                    // null ids, then the flag is skipped.
                    CadCommandGate.RecordCrashBreadcrumb(
                        "review-undo-issue-restore",
                        null,
                        nameof(ApplyUndoRestoredFlag),
                        "no_issue_state",
                        new Dictionary<string, object>
                        {
                            ["flagId"] = restoredFlag.FlagId ?? string.Empty,
                            ["issueId"] = restoredFlag.IssueId ?? string.Empty,
                        });
                    _logger.LogOperation(
                        "SimplifiedGradingReviewViewModel.ApplyUndoRestoredFlag",
                        "No issue state for restored flag",
                        new Dictionary<string, object>
                        {
                            ["FlagId"] = restoredFlag.FlagId,
                            ["IssueId"] = restoredFlag.IssueId,
                        });
                    return;
                }

                // The restore uses the stored issue's own key, not the ids carried by the event,
                // so it matches how the issue was saved.
                var lineId = issue.Key.LineId;
                var fid = issue.Key.FlagId;
                var itype = issue.Key.IssueType;
                var ok = _issueStateManager.RestoreIssue(lineId, fid, itype);
                // The breadcrumb records the outcome of the stored-type attempt only, before any
                // alternative type is tried.
                CadCommandGate.RecordCrashBreadcrumb(
                    "review-undo-issue-restore",
                    null,
                    nameof(ApplyUndoRestoredFlag),
                    ok ? "restored" : "not_restored",
                    new Dictionary<string, object>
                    {
                        ["flagId"] = fid ?? string.Empty,
                        ["lineId"] = lineId ?? string.Empty,
                        ["issueType"] = itype ?? string.Empty,
                    });
                if (!ok)
                {
                    // Same fallback as label restore: try alternate issue types if the stored type differs.
                    var alternativeTypes = new[] { "Overlap", "Node", "Extension", "Split", "Elevation", "Feature", "Site" };
                    // FirstOrDefault calls RestoreIssue lazily for each candidate and stops at the
                    // first true. For example, if stored type "Split" failed, the attempts run
                    // Overlap, Node, Extension, Elevation, Feature, Site until one succeeds; null
                    // means none did.
                    var restoredAlternate = alternativeTypes
                        .Where(alt => alt != itype)
                        .FirstOrDefault(alt => _issueStateManager.RestoreIssue(lineId, fid, alt));
                    if (restoredAlternate != null)
                    {
                        ok = true;
                        // itype is updated, so the edge attribute receives the type that actually
                        // restored the issue.
                        itype = restoredAlternate;
                    }
                }

                if (!ok)
                {
                    // The log reports the issue's stored type, not the last alternative tried.
                    _logger.LogOperation(
                        "SimplifiedGradingReviewViewModel.ApplyUndoRestoredFlag",
                        "RestoreIssue failed for flag restored by undo",
                        new Dictionary<string, object>
                        {
                            ["LineId"] = lineId,
                            ["FlagId"] = fid,
                            ["IssueType"] = issue.Key.IssueType,
                        });
                    return;
                }

                // Reached only after a successful restore; passes the stored flag id and line id,
                // so the flag and edge matched are those of the issue key.
                ApplyRestoredIssueToEdgeAndTrack(issue, fid, lineId, itype);
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                // Only non-critical exceptions are caught here; critical ones pass out to
                // ReconcileUndoRestoredFlagsAsync, whose finally still ends the publish batch.
                _logger.LogError(
                    "SimplifiedGradingReviewViewModel.ApplyUndoRestoredFlag",
                    "Error applying flag restored by undo",
                    ex,
                    new Dictionary<string, object> { ["FlagId"] = restoredFlag.FlagId });
            }
        }

        /// <summary>
        /// Schedules flag restore + round-trip so undo/redo is not synchronous inside <see cref="FlagManager"/>/<see cref="AttributeEventHandler"/>
        /// delete callbacks or inside another autofix command's undo mark.
        /// </summary>
        private void ScheduleUndoFlagRestoreReconcile(string commandName)
        {
            // The autofocus hold is set before the checks below, so it stays set even when nothing
            // gets scheduled.
            _holdAutofocusAfterUndoRedo = true;
            // The view model's own UI dispatcher is preferred; the application dispatcher is used
            // only when that field is null.
            System.Windows.Threading.Dispatcher dispatcher = _owningUiDispatcher;
            dispatcher ??= System.Windows.Application.Current?.Dispatcher;
            // A disposed view model or a dispatcher that is shutting down or has shut down means
            // the reconcile is never queued.
            if (_disposed || dispatcher == null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
                return;

            // Queued at Background priority, so reconciliation runs later, outside the callback
            // that asked for it; the returned operation is discarded and not awaited.
            _ = dispatcher.BeginInvoke(new Action(async () =>
            {
                try
                {
                    // Awaiting inside the lambda lets this try catch exceptions raised after the
                    // first await of the reconcile.
                    await ReconcileUndoRestoredFlagsAsync(commandName);
                }
                catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
                {
                    // Non-critical errors are logged with the command name; critical exceptions
                    // are not caught here and leave the lambda.
                    _logger.LogError(
                        "SimplifiedGradingReviewViewModel.ReconcileUndoRestoredFlags",
                        "Error applying flags restored by undo",
                        ex,
                        new Dictionary<string, object> { ["CommandName"] = commandName ?? string.Empty });
                }
            }), System.Windows.Threading.DispatcherPriority.Background, System.Array.Empty<object>());
        }
    }
}
