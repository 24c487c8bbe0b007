/*
 * Keeps an in-memory registry of grading issues keyed by line id, flag id and issue type, handing
 * out sequential issue numbers and tracking each issue's lifecycle status, command outcome and
 * export fields. AddOrUpdateIssue either creates a record with the next number or reactivates and
 * refreshes an existing one, so the same triple always keeps its number. ResolveIssue, DeleteIssue
 * and RestoreIssue only change status and timestamps; none of them removes an entry. Each
 * successful change made by AddOrUpdateIssue, ResolveIssue, DeleteIssue, RestoreIssue or
 * UpdateCommandStatus raises IssueStateChanged afterwards, while ClearAllIssues and
 * ImportExistingIssues raise nothing. GetActiveIssues and GetResolvedIssues turn the registry into
 * lists sorted by numeric issue number, and ImportExistingIssues seeds it from such lists and
 * moves the counter past the highest imported number.
 */
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Dtos;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LORDETEC.Civil3D.Common.MVVM.ViewModels
{
    /// <summary>
    /// Centralized state management for grading issues with proper identity tracking.
    /// Maintains consistent issue numbering and state transitions across all operations.
    /// </summary>
    public class IssueStateManager
    {
        /// <summary>
        /// Shared logger singleton; every state change and every failed restore is written through
        /// it, with the key shown in its IssueKey.ToString form.
        /// </summary>
        private readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;
        /// <summary>
        /// Holds every issue added since the last clear, whatever its status. Import replaces
        /// entries and only ClearAllIssues removes them, so a deleted issue keeps its number and
        /// can be restored.
        /// </summary>
        private readonly Dictionary<IssueKey, IssueState> _issueStates = new();
        /// <summary>
        /// Starts at 1 and grows by one for each newly created issue. It returns to 1 on clear and
        /// is pushed past the largest numeric id on import, so numbers are not handed out twice
        /// while the registry lives.
        /// </summary>
        private int _nextIssueNumber = 1;
        
        // Event system for state changes
        public event EventHandler<IssueStateChangedEventArgs> IssueStateChanged;
        
        /// <summary>
        /// Lifecycle status of an issue.
        /// </summary>
        public enum IssueStatus
        {
            /// <summary>
            /// GetActiveIssues lists only this status; AddOrUpdateIssue and RestoreIssue both set
            /// it.
            /// </summary>
            Active = 0,
            /// <summary>
            /// Issues with this status appear only in GetResolvedIssues.
            /// </summary>
            Resolved = 1,
            /// <summary>
            /// Soft-deleted: the entry and its number stay in the registry, but it is left out of
            /// both the active list and the resolved list.
            /// </summary>
            Deleted = 2,
            Restored = 3
        }
        
        /// <summary>
        /// Represents the unique identity of an issue across all operations.
        /// </summary>
        public struct IssueKey
        {
            public string LineId { get; }
            public string FlagId { get; }
            public string IssueType { get; }
            
            /// <summary>
            /// Null parts are stored as empty strings, so a key built from null and one built from
            /// "" are equal and reach the same dictionary entry.
            /// </summary>
            public IssueKey(string lineId, string flagId, string issueType)
            {
                LineId = lineId ?? string.Empty;
                FlagId = flagId ?? string.Empty;
                IssueType = issueType ?? string.Empty;
            }
            
            public override bool Equals(object obj)
            {
                if (obj is not IssueKey other) return false;
                // String == is ordinal and case-sensitive, so "Line1" and "line1" are different
                // issues.
                return LineId == other.LineId && FlagId == other.FlagId && IssueType == other.IssueType;
            }
            
            public override int GetHashCode()
            {
                unchecked
                {
                    // Mixes the three parts with multiply-by-23-and-add inside unchecked, so
                    // overflow wraps instead of throwing; equal keys hash alike because each part
                    // uses the string's own hash.
                    int hash = 17;
                    hash = hash * 23 + (LineId?.GetHashCode() ?? 0);
                    hash = hash * 23 + (FlagId?.GetHashCode() ?? 0);
                    hash = hash * 23 + (IssueType?.GetHashCode() ?? 0);
                    return hash;
                }
            }
            
            public override string ToString()
            {
                // Within this class the pipe-joined form is only written to log entries; a part
                // that itself contains a pipe can make two different keys print alike.
                return $"{LineId}|{FlagId}|{IssueType}";
            }
        }
        
        /// <summary>
        /// Represents the complete state of an issue.
        /// </summary>
        public class IssueState
        {
            public IssueKey Key { get; set; }
            /// <summary>
            /// Kept as a string: it comes from the counter, or verbatim from an imported IssueId
            /// that need not be numeric.
            /// </summary>
            public string IssueNumber { get; set; }
            public IssueStatus Status { get; set; }
            public string Description { get; set; }
            public string Content { get; set; }
            /// <summary>
            /// Local time from DateTime.Now; for imported issues this is the time of import.
            /// </summary>
            public DateTime CreatedAt { get; set; }
            public DateTime? ResolvedAt { get; set; }
            public DateTime? DeletedAt { get; set; }
            public DateTime? RestoredAt { get; set; }
            
            // Resolution context
            public string ResolutionMethod { get; set; }
            
            // Additional data
            public Dictionary<string, object> Metadata { get; set; } = new();
            
            // Command execution tracking
            public string CommandStatus { get; set; } = "None";
            /// <summary>
            /// Stays "None" and false until metadata, UpdateCommandStatus or an import sets these
            /// fields.
            /// </summary>
            public bool CommandSuccess { get; set; } = false;
            public string CommandErrorMessage { get; set; }
            
            // Line enhancement fields for data export
            /// <summary>Distance between flag and target line (for Crossed Adjacent issues)</summary>
            public double Distance { get; set; } = 0.0;
            
            /// <summary>Specific grading error type for Grading Errors issues</summary>
            public GradingErrorType? GradingErrorType { get; set; }
            
            /// <summary>Adjacent line ID for Crossed Adjacent issues</summary>
            public string OtherLineId { get; set; }
            
            /// <summary>
            /// Converts this IssueState to a GradingElementPreparationStatus (Issues list),
            /// including the line enhancement fields for data export.
            /// </summary>
            public GradingElementPreparationStatus ToGradingElementPreparationStatus()
            {
                // Copies field by field. Resolved is true only for Resolved status, so a Deleted
                // issue converts with Resolved false, the same as an Active one.
                var result = new GradingElementPreparationStatus
                {
                    LineId = Key.LineId,
                    FlagId = Key.FlagId,
                    LotLineIssueType = Key.IssueType,
                    IssueId = IssueNumber,
                    Resolved = Status == IssueStatus.Resolved,
                    Content = Content,
                    Description = Description,
                    CommandStatus = CommandStatus,
                    CommandSuccess = CommandSuccess,
                    CommandErrorMessage = CommandErrorMessage,
                    Distance = Distance,
                    GradingErrorType = GradingErrorType,
                    OtherLineId = OtherLineId
                };
                
                // Logger confirmation of data propagation
                if (Distance > 0)
                {
                    // Logs only for a positive distance; zero, which is the default, and negative
                    // values convert without logging.
                    GradingFeatureLinesLogger.Instance.LogOperation(
                        "IssueState.ToGradingElementPreparationStatus",
                        "Converting issue with distance",
                        new Dictionary<string, object>
                        {
                            ["IssueId"] = IssueNumber,
                            ["Distance"] = Distance,
                            ["ConvertedDistance"] = result.Distance
                        });
                }
                
                if (GradingErrorType.HasValue)
                {
                    GradingFeatureLinesLogger.Instance.LogOperation(
                        "IssueState.ToGradingElementPreparationStatus",
                        "Converting issue with GradingErrorType",
                        new Dictionary<string, object>
                        {
                            ["IssueId"] = IssueNumber,
                            ["GradingErrorType"] = GradingErrorType.Value,
                            ["ConvertedGradingErrorType"] = result.GradingErrorType
                        });
                }
                
                return result;
            }
            
            /// <summary>
            /// Converts this IssueState to a LotLineSuccessfulOperation (SuccessfulOperations list).
            /// </summary>
            public LotLineSuccessfulOperation ToLotLineSuccessfulOperation()
            {
                // Resolved is always true here whatever the Status. The description falls back to
                // "Resolved" when no resolution method was recorded, as for issues imported
                // already resolved.
                return new LotLineSuccessfulOperation
                {
                    LineId = Key.LineId,
                    FlagId = Key.FlagId,
                    IssueId = IssueNumber,
                    Description = ResolutionMethod ?? "Resolved",
                    Resolved = true
                };
            }
        }
        
        /// <summary>
        /// Event arguments for issue state changes.
        /// </summary>
        public class IssueStateChangedEventArgs : EventArgs
        {
            public IssueKey Key { get; set; }
            /// <summary>
            /// For a newly created issue both statuses are Active, and for command updates both
            /// equal the current status, so handlers must read ChangeReason to tell these events
            /// apart from real transitions.
            /// </summary>
            public IssueStatus OldStatus { get; set; }
            public IssueStatus NewStatus { get; set; }
            public string ChangeReason { get; set; }
            public Dictionary<string, object> Context { get; set; } = new();
        }
        
        /// <summary>
        /// Add or update an issue. Returns consistent issue number for the same LineId+FlagId+IssueType.
        /// </summary>
        public string AddOrUpdateIssue(string lineId, string flagId, string issueType, string description, string content, 
            Dictionary<string, object> metadata = null, string otherLineId = null)
        {
            // The same triple always maps to the same entry, which is how repeated detection of
            // one flag keeps returning the same issue number.
            var key = new IssueKey(lineId, flagId, issueType);
            
            if (_issueStates.TryGetValue(key, out var existingState))
            {
                // Captured before the overwrite so the log and the event can show the transition,
                // for example Deleted to Active when a deleted flag is detected again.
                var oldStatus = existingState.Status;
                
                // Update existing issue
                existingState.Status = IssueStatus.Active;
                // Description and Content are overwritten every time, so passing null clears them.
                existingState.Description = description;
                existingState.Content = content;
                existingState.RestoredAt = DateTime.Now; // Reset to prevent age-based filtering
                // Update OtherLineId if provided (can be updated during reprocessing)
                if (!string.IsNullOrEmpty(otherLineId))
                {
                    // Only a non-empty value replaces the stored OtherLineId; null or "" keeps the
                    // old one, so this method cannot clear it.
                    existingState.OtherLineId = otherLineId;
                }
                if (metadata != null)
                {
                    foreach (var kvp in metadata)
                    {
                        // Merges key by key: supplied keys overwrite, and keys not supplied in
                        // this call keep their earlier values.
                        existingState.Metadata[kvp.Key] = kvp.Value;
                    }
                    
                    // Update Distance property if provided
                    if (metadata.TryGetValue("Distance", out var distanceValue) && distanceValue is double distance)
                    {
                        // Typed fields are copied only when the boxed value has exactly the
                        // expected type. For example, Distance passed as int 5 fails the double
                        // pattern and the stored Distance stays unchanged, though the raw 5 still
                        // lands in Metadata.
                        existingState.Distance = distance;
                        _logger.LogOperation("IssueStateManager.AddOrUpdateIssue", "Updated existing issue distance", 
                            new Dictionary<string, object>
                            {
                                ["IssueKey"] = key.ToString(),
                                ["Distance"] = distance
                            });
                    }
                    
                    // Update CommandStatus property if provided
                    if (metadata.TryGetValue("CommandStatus", out var commandStatusValue) && commandStatusValue is string commandStatus)
                    {
                        existingState.CommandStatus = commandStatus;
                    }
                    
                    // Update CommandSuccess property if provided
                    if (metadata.TryGetValue("CommandSuccess", out var commandSuccessValue) && commandSuccessValue is bool commandSuccess)
                    {
                        existingState.CommandSuccess = commandSuccess;
                    }
                    
                    // Update CommandErrorMessage property if provided
                    if (metadata.TryGetValue("CommandErrorMessage", out var commandErrorMessageValue) && commandErrorMessageValue is string commandErrorMessage)
                    {
                        existingState.CommandErrorMessage = commandErrorMessage;
                    }
                    
                    // Update GradingErrorType property if provided
                    if (metadata.TryGetValue("GradingErrorType", out var gradingErrorTypeValue) && gradingErrorTypeValue is GradingErrorType gradingErrorType)
                    {
                        // The value must be boxed as the GradingErrorType enum itself; a string or
                        // int standing for it is ignored.
                        existingState.GradingErrorType = gradingErrorType;
                    }
                }
                
                _logger.LogOperation("IssueStateManager.AddOrUpdateIssue", "Updated existing issue", 
                    new Dictionary<string, object>
                    {
                        ["IssueKey"] = key.ToString(),
                        ["IssueNumber"] = existingState.IssueNumber,
                        ["OldStatus"] = oldStatus.ToString(),
                        ["NewStatus"] = existingState.Status.ToString()
                    });
                
                // Fire state change event
                FireStateChanged(key, oldStatus, existingState.Status, "Updated existing issue");
                
                // The existing number is returned unchanged and the counter is not advanced, so an
                // update never uses up a number.
                return existingState.IssueNumber;
            }
            
            // Create new issue
            var newState = new IssueState
            {
                Key = key,
                IssueNumber = _nextIssueNumber.ToString(),
                Status = IssueStatus.Active,
                Description = description,
                Content = content,
                CreatedAt = DateTime.Now,
                Metadata = metadata ?? new Dictionary<string, object>(),
                // Set OtherLineId for crossed issues
                OtherLineId = otherLineId
            };
            
            // Set Distance property if provided
            if (metadata != null)
            {
                // A new issue reads the same metadata keys under the same exact-type rules as the
                // update branch. Its Metadata is the caller's own dictionary instance, so later
                // merges for this key write into that instance.
                if (metadata.TryGetValue("Distance", out var distanceValue) && distanceValue is double distance)
                {
                    newState.Distance = distance;
                    _logger.LogOperation("IssueStateManager.AddOrUpdateIssue", "Set new issue distance", 
                        new Dictionary<string, object>
                        {
                            ["IssueKey"] = key.ToString(),
                            ["Distance"] = distance
                        });
                }
                
                // Set CommandStatus property if provided
                if (metadata.TryGetValue("CommandStatus", out var commandStatusValue) && commandStatusValue is string commandStatus)
                {
                    newState.CommandStatus = commandStatus;
                }
                
                // Set CommandSuccess property if provided
                if (metadata.TryGetValue("CommandSuccess", out var commandSuccessValue) && commandSuccessValue is bool commandSuccess)
                {
                    newState.CommandSuccess = commandSuccess;
                }
                
                // Set CommandErrorMessage property if provided
                if (metadata.TryGetValue("CommandErrorMessage", out var commandErrorMessageValue) && commandErrorMessageValue is string commandErrorMessage)
                {
                    newState.CommandErrorMessage = commandErrorMessage;
                }
                
                // Set GradingErrorType property if provided
                if (metadata.TryGetValue("GradingErrorType", out var gradingErrorTypeValue) && gradingErrorTypeValue is GradingErrorType gradingErrorType)
                {
                    newState.GradingErrorType = gradingErrorType;
                }
            }
            
            // The key is known to be absent here because TryGetValue failed above, so this adds a
            // new entry.
            _issueStates[key] = newState;
            // Advanced only after the number is taken: with the counter at 4, this issue gets "4"
            // and the next new issue gets "5".
            _nextIssueNumber++;
            
            _logger.LogOperation("IssueStateManager.AddOrUpdateIssue", "Created new issue", 
                new Dictionary<string, object>
                {
                    ["IssueKey"] = key.ToString(),
                    ["IssueNumber"] = newState.IssueNumber
                });
            
            // Fire state change event for new issue
            FireStateChanged(key, IssueStatus.Active, IssueStatus.Active, "Created new issue");
            
            return newState.IssueNumber;
        }
        
        /// <summary>
        /// Mark an issue as resolved.
        /// </summary>
        public bool ResolveIssue(string lineId, string flagId, string issueType, string resolutionMethod = null)
        {
            // Works on any stored status, including Deleted. An unknown triple returns false with
            // no log entry and no event.
            var key = new IssueKey(lineId, flagId, issueType);
            
            if (_issueStates.TryGetValue(key, out var state))
            {
                var oldStatus = state.Status;
                state.Status = IssueStatus.Resolved;
                state.ResolvedAt = DateTime.Now;
                // A missing method is recorded as "Manual", so every issue resolved here carries a
                // non-null ResolutionMethod.
                state.ResolutionMethod = resolutionMethod ?? "Manual";
                
                _logger.LogOperation("IssueStateManager.ResolveIssue", "Resolved issue", 
                    new Dictionary<string, object>
                    {
                        ["IssueKey"] = key.ToString(),
                        ["IssueNumber"] = state.IssueNumber,
                        ["ResolutionMethod"] = state.ResolutionMethod
                    });
                
                // Fire state change event
                FireStateChanged(key, oldStatus, state.Status, $"Resolved via {state.ResolutionMethod}");
                
                return true;
            }
            
            return false;
        }
        
        /// <summary>
        /// Resolve an active issue by finding it via FlagId.
        /// This method is more robust than ResolveIssue() when LineId might have changed during line enhancement.
        /// </summary>
        public bool ResolveActiveIssueByFlagId(string flagId, string resolutionMethod = null)
        {
            // Matches on FlagId alone, so it still finds the issue after the stored LineId no
            // longer matches the caller's. When several issues share the FlagId, only the first
            // one the dictionary enumerates is checked.
            var existingIssue = GetIssueByFlagId(flagId);
            // A null lookup result also fails this test, because null?.Status does not equal
            // Active.
            if (existingIssue?.Status != IssueStatus.Active) return false;
            
            // Goes through the stored key so the normal resolve path, its logging and its event
            // are reused.
            return ResolveIssue(
                lineId: existingIssue.Key.LineId,
                flagId: existingIssue.Key.FlagId,
                issueType: existingIssue.Key.IssueType,
                resolutionMethod: resolutionMethod
            );
        }
        
        /// <summary>
        /// Mark an issue as deleted (soft delete).
        /// </summary>
        public bool DeleteIssue(string lineId, string flagId, string issueType)
        {
            // The entry stays with its number, so RestoreIssue or a later AddOrUpdateIssue on the
            // same triple brings it back as the same issue.
            var key = new IssueKey(lineId, flagId, issueType);
            
            if (_issueStates.TryGetValue(key, out var state))
            {
                var oldStatus = state.Status;
                // Sets Deleted from any status, including Resolved; ResolvedAt is left in place.
                state.Status = IssueStatus.Deleted;
                state.DeletedAt = DateTime.Now;
                
                _logger.LogOperation("IssueStateManager.DeleteIssue", "Deleted issue", 
                    new Dictionary<string, object>
                    {
                        ["IssueKey"] = key.ToString(),
                        ["IssueNumber"] = state.IssueNumber
                    });
                
                // Fire state change event
                FireStateChanged(key, oldStatus, state.Status, "Flag deleted");
                
                return true;
            }
            
            // Unknown triples return false without logging, unlike RestoreIssue, which logs a
            // detailed miss.
            return false;
        }
        
        /// <summary>
        /// Restore a deleted issue.
        /// The original issue number is preserved so numbers do not shift after delete-restore cycles.
        /// </summary>
        public bool RestoreIssue(string lineId, string flagId, string issueType)
        {
            var key = new IssueKey(lineId, flagId, issueType);
            
            // Diagnostic information about the current dictionary contents
            _logger.LogOperation("IssueStateManager.RestoreIssue", 
                "Attempting to restore issue - checking dictionary contents", 
                new Dictionary<string, object>
                {
                    ["RequestedKey"] = key.ToString(),
                    ["LineId"] = lineId ?? "null",
                    ["FlagId"] = flagId ?? "null", 
                    ["IssueType"] = issueType ?? "null",
                    ["TotalIssues"] = _issueStates.Count,
                    ["AvailableKeys"] = _issueStates.Keys.Select(k => k.ToString()).ToList(),
                    ["AvailableFlagIds"] = _issueStates.Keys.Select(k => k.FlagId).ToList(),
                    ["AvailableLineIds"] = _issueStates.Keys.Select(k => k.LineId).ToList(),
                    ["AvailableIssueTypes"] = _issueStates.Keys.Select(k => k.IssueType).ToList()
                });
            
            // Applies to any stored status, not just Deleted, so a Resolved issue passed here
            // becomes Active again.
            if (_issueStates.TryGetValue(key, out var state))
            {
                var oldStatus = state.Status;
                state.Status = IssueStatus.Active;
                // RestoredAt is updated, while DeletedAt keeps its earlier value.
                state.RestoredAt = DateTime.Now;
                
                // IssueNumber is left unchanged to preserve the original number
                
                _logger.LogOperation("IssueStateManager.RestoreIssue", "Restored issue with original number preserved", 
                    new Dictionary<string, object>
                    {
                        ["IssueKey"] = key.ToString(),
                        ["IssueNumber"] = state.IssueNumber,
                        ["OriginalNumberPreserved"] = true
                    });
                
                // Fire state change event
                FireStateChanged(key, oldStatus, state.Status, "Restored via undo - original number preserved");
                
                return true;
            }
            
            // Detailed failure analysis
            var similarByFlagId = FindIssuesByPartialMatch(flagId: flagId);
            // Each of these lookups filters on a single key part. A null argument acts as a
            // wildcard there, unlike the exact lookup above, so a null flagId makes
            // SimilarByFlagId list every issue.
            var similarByLineId = FindIssuesByPartialMatch(lineId: lineId);
            var similarByIssueType = FindIssuesByPartialMatch(issueType: issueType);
            
            // The exception argument is null because the failure is a missing key, not a thrown
            // error.
            _logger.LogError("IssueStateManager.RestoreIssue", 
                "Issue not found in dictionary - cannot restore",
                null,
                new Dictionary<string, object>
                {
                    ["RequestedKey"] = key.ToString(),
                    ["LineId"] = lineId ?? "null",
                    ["FlagId"] = flagId ?? "null",
                    ["IssueType"] = issueType ?? "null",
                    ["SimilarByFlagId"] = similarByFlagId.Select(s => s.Key.ToString()).ToList(),
                    ["SimilarByLineId"] = similarByLineId.Select(s => s.Key.ToString()).ToList(),
                    ["SimilarByIssueType"] = similarByIssueType.Select(s => s.Key.ToString()).ToList()
                });
            
            return false;
        }
        
        /// <summary>
        /// Get all active issues for display.
        /// </summary>
        public List<GradingElementPreparationStatus> GetActiveIssues()
        {
            // Sorts by the parsed number, so "2" comes before "10". Ids that do not parse sort
            // last through int.MaxValue, and because OrderBy is stable they keep dictionary
            // enumeration order among themselves.
            return _issueStates.Values
                .Where(s => s.Status == IssueStatus.Active)
                .OrderBy(s => int.TryParse(s.IssueNumber, out var num) ? num : int.MaxValue)
                .Select(s => s.ToGradingElementPreparationStatus())
                .ToList();
        }
        
        /// <summary>
        /// Update command execution status for a specific issue.
        /// </summary>
        public bool UpdateCommandStatus(string lineId, string flagId, string issueType, string commandStatus, bool commandSuccess = false, string commandErrorMessage = null)
        {
            // The issue need not be Active; any stored status can record a command result.
            var key = new IssueKey(lineId, flagId, issueType);
            
            if (_issueStates.TryGetValue(key, out var state))
            {
                var oldStatus = state.CommandStatus;
                state.CommandStatus = commandStatus;
                // All three fields are replaced together, so a call using the defaults resets
                // CommandSuccess to false and clears the error message.
                state.CommandSuccess = commandSuccess;
                state.CommandErrorMessage = commandErrorMessage;
                
                _logger.LogOperation("IssueStateManager.UpdateCommandStatus", "Updated command status", 
                    new Dictionary<string, object>
                    {
                        ["IssueKey"] = key.ToString(),
                        ["IssueNumber"] = state.IssueNumber,
                        ["OldStatus"] = oldStatus,
                        ["NewStatus"] = commandStatus,
                        ["CommandSuccess"] = commandSuccess,
                        ["CommandErrorMessage"] = commandErrorMessage
                    });
                
                // Fire state change event
                FireStateChanged(key, state.Status, state.Status, $"Command status updated to {commandStatus}");
                
                // The event repeats the unchanged issue status on both sides, and the new command
                // status appears only in its ChangeReason.
                return true;
            }
            
            return false;
        }
        
        /// <summary>
        /// Get all resolved issues for display.
        /// </summary>
        public List<LotLineSuccessfulOperation> GetResolvedIssues()
        {
            // Uses the same numeric ordering as GetActiveIssues, with non-numeric ids last.
            return _issueStates.Values
                .Where(s => s.Status == IssueStatus.Resolved)
                .OrderBy(s => int.TryParse(s.IssueNumber, out var num) ? num : int.MaxValue)
                .Select(s => s.ToLotLineSuccessfulOperation())
                .ToList();
        }
        
        /// <summary>
        /// Get a specific issue state.
        /// </summary>
        public IssueState GetIssue(string lineId, string flagId, string issueType)
        {
            var key = new IssueKey(lineId, flagId, issueType);
            // Uses the same null-to-empty key rules as the other keyed methods. It returns the
            // live state object, so changes made through it alter the registry without raising
            // events.
            return _issueStates.TryGetValue(key, out var state) ? state : null;
        }
        
        /// <summary>
        /// Get an issue state by FlagId only (for robust undo operations).
        /// Returns the first issue found with matching FlagId regardless of LineId or IssueType.
        /// </summary>
        public IssueState GetIssueByFlagId(string flagId)
        {
            // Scans in dictionary enumeration order. Unlike the keyed methods, a null flagId
            // matches nothing, because stored FlagIds are never null.
            return _issueStates.Values.FirstOrDefault(s => s.Key.FlagId == flagId);
        }
        
        /// <summary>
        /// Get an issue state by its IssueNumber only to avoid issues with FlagId/LineId/IssueType format changes.
        /// </summary>
        public IssueState GetIssueByIssueNumber(string issueNumber)
        {
            if (string.IsNullOrEmpty(issueNumber)) return null;
            // Linear scan. Counter-issued numbers are unique, but imported IssueIds may repeat,
            // and then the first match is returned.
            return _issueStates.Values.FirstOrDefault(s => s.IssueNumber == issueNumber);
        }
        
        /// <summary>
        /// Diagnostic method to find issues with partial matching (for debugging).
        /// </summary>
        public List<IssueState> FindIssuesByPartialMatch(string lineId = null, string flagId = null, string issueType = null)
        {
            // Each null argument is a wildcard, while "" matches only keys whose part was empty or
            // null when the key was built; with all three null, every issue is returned.
            return _issueStates.Values.Where(s => 
                (lineId == null || s.Key.LineId == lineId) && 
                (flagId == null || s.Key.FlagId == flagId) && 
                (issueType == null || s.Key.IssueType == issueType)
            ).ToList();
        }
        
        /// <summary>
        /// Get all issues (active, resolved, deleted) for a specific edge/line.
        /// </summary>
        public List<IssueState> GetAllIssuesForEdge(string edgeId)
        {
            // Exact LineId match across all statuses. A null edgeId matches nothing because keys
            // hold "" in place of null.
            return _issueStates.Values.Where(s => s.Key.LineId == edgeId).ToList();
        }
        
        /// <summary>
        /// Clear all states (for major reprocessing).
        /// </summary>
        public void ClearAllIssues()
        {
            _issueStates.Clear();
            // Reset together with the dictionary so numbering restarts at "1". No
            // IssueStateChanged event is raised for the removed issues.
            _nextIssueNumber = 1;
            
            _logger.LogOperation("IssueStateManager.ClearAllIssues", "Cleared all issues for reprocessing");
        }
        
        /// <summary>
        /// Get diagnostic information.
        /// </summary>
        public Dictionary<string, object> GetDiagnostics()
        {
            // Only statuses actually present become keys: three Active issues and one Deleted
            // issue give Active 3 and Deleted 1.
            var statusCounts = _issueStates.Values
                .GroupBy(s => s.Status)
                .ToDictionary(g => g.Key.ToString(), g => g.Count());
            
            // LastActivity is the latest CreatedAt only; resolving, deleting, restoring or
            // updating an issue does not move it.
            return new Dictionary<string, object>
            {
                ["TotalIssues"] = _issueStates.Count,
                ["NextIssueNumber"] = _nextIssueNumber,
                ["StatusCounts"] = statusCounts,
                ["LastActivity"] = _issueStates.Values.Any() 
                    ? _issueStates.Values.Max(s => s.CreatedAt).ToString() 
                    : "None"
            };
        }
        
        /// <summary>
        /// Import existing issues and operations into the state manager (for migration).
        /// </summary>
        public void ImportExistingIssues(List<GradingElementPreparationStatus> existingIssues, 
            List<LotLineSuccessfulOperation> existingOperations)
        {
            // Import issues
            foreach (var issue in existingIssues ?? new List<GradingElementPreparationStatus>())
            {
                // An entry missing any of the three key parts is skipped without being logged.
                if (!string.IsNullOrEmpty(issue.LineId) && !string.IsNullOrEmpty(issue.FlagId) && !string.IsNullOrEmpty(issue.LotLineIssueType))
                {
                    // Built from the same three fields the live methods use, so later calls for
                    // this triple keep the imported number.
                    var key = new IssueKey(issue.LineId, issue.FlagId, issue.LotLineIssueType);
                    // The state is rebuilt rather than merged. An existing entry with the same
                    // key, or an earlier duplicate in the list, is replaced and loses its Metadata
                    // and timestamps, and no event is raised.
                    var state = new IssueState
                    {
                        Key = key,
                        IssueNumber = issue.IssueId ?? _nextIssueNumber.ToString(),
                        Status = issue.Resolved ? IssueStatus.Resolved : IssueStatus.Active,
                        Description = issue.Description,
                        Content = issue.Content,
                        CreatedAt = DateTime.Now,
                        ResolvedAt = issue.Resolved ? DateTime.Now : null,
                        // Preserve existing command status or default to "None"
                        CommandStatus = issue.CommandStatus ?? "None",
                        CommandSuccess = issue.CommandSuccess,
                        CommandErrorMessage = issue.CommandErrorMessage,
                        // Preserve distance and other line enhancement fields
                        Distance = issue.Distance,
                        GradingErrorType = issue.GradingErrorType,
                        OtherLineId = issue.OtherLineId
                    };
                    
                    _issueStates[key] = state;
                    
                    // Update next issue number if needed
                    if (int.TryParse(state.IssueNumber, out var num) && num >= _nextIssueNumber)
                    {
                        // Keeps the counter above every numeric id seen. Starting at 1, ids "3",
                        // "7" and a missing id, in that order, move it to 4 and then 8; the
                        // missing id then takes "8" and the counter becomes 9. Non-numeric ids
                        // such as "A1" are kept but do not move the counter.
                        _nextIssueNumber = num + 1;
                    }
                }
            }
            
            // Operations are not imported; they are only counted in the log.
            
            _logger.LogOperation("IssueStateManager.ImportExistingIssues", "Imported existing issues", 
                new Dictionary<string, object>
                {
                    ["ImportedIssues"] = existingIssues?.Count ?? 0,
                    ["SkippedLegacyOperations"] = existingOperations?.Count ?? 0,
                    ["TotalStates"] = _issueStates.Count,
                    ["NextIssueNumber"] = _nextIssueNumber
                });
        }
        
        /// <summary>
        /// Fire state change event to notify subscribers.
        /// </summary>
        private void FireStateChanged(IssueKey key, IssueStatus oldStatus, IssueStatus newStatus, string reason)
        {
            // Handlers run synchronously on the caller's thread after the state has already
            // changed, so an exception from a handler escapes the calling method even though the
            // change stays in place. With no subscribers the null-conditional call does nothing.
            IssueStateChanged?.Invoke(this, new IssueStateChangedEventArgs
            {
                Key = key,
                OldStatus = oldStatus,
                NewStatus = newStatus,
                ChangeReason = reason
            });
        }
    }
}
