/*
 * Keeps an in-memory register of issues, keyed by line, flag and issue type, and gives each new
 * one a sequential number. Callers add or refresh an issue, then resolve, delete or restore it
 * with the same three strings. When the exact key misses, those methods fall back to matching on
 * fewer fields and re-file the record under the caller's key. Each status change goes through
 * FireStateChanged, so IssueStateChanged subscribers see it after it is applied. Queries turn the
 * live records into output objects or diagnostic dictionaries, and the dictionary and counter hold
 * all mutable state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Dtos;

namespace LORDETEC.Civil3D.Common.MVVM.ViewModels
{
    public class IssueStore
    {
        /// <summary>
        /// New and refreshed records become Active, ResolveIssue sets Resolved, DeleteIssue sets
        /// Deleted, and RestoreIssue moves Resolved or Deleted records back to Active.
        /// </summary>
        public enum IssueStatus
        {
            Active,
            Resolved,
            Deleted,
            Restored
        }

        /// <summary>
        /// Value-type dictionary key; two keys are equal only when all three strings match exactly,
        /// with case-sensitive ordinal comparison.
        /// </summary>
        public struct IssueKey
        {
            public string LineId { get; }
            public string FlagId { get; }
            public string IssueType { get; }

            /// <summary>
            /// Null arguments become empty strings, so new IssueKey(null, "F", "T") equals new
            /// IssueKey("", "F", "T") and files under the same entry.
            /// </summary>
            public IssueKey(string lineId, string flagId, string issueType)
            {
                LineId = lineId ?? string.Empty;
                FlagId = flagId ?? string.Empty;
                IssueType = issueType ?? string.Empty;
            }

            public override bool Equals(object obj)
            {
                if (obj is IssueKey other)
                {
                    return LineId == other.LineId && FlagId == other.FlagId && IssueType == other.IssueType;
                }
                return false;
            }

            /// <summary>
            /// Combines the three string hashes as ((17*23 + h1)*23 + h2)*23 + h3, and unchecked
            /// lets the multiplication wrap instead of throwing; the null checks cover
            /// default(IssueKey), whose strings stay null because the constructor never runs.
            /// </summary>
            public override int GetHashCode()
            {
                unchecked
                {
                    int hash = 17;
                    hash = hash * 23 + (LineId?.GetHashCode() ?? 0);
                    hash = hash * 23 + (FlagId?.GetHashCode() ?? 0);
                    hash = hash * 23 + (IssueType?.GetHashCode() ?? 0);
                    return hash;
                }
            }

            /// <summary>
            /// Produces text such as "A|B|C" for logs and display.
            /// </summary>
            public override string ToString() => $"{LineId}|{FlagId}|{IssueType}";
        }

        public class IssueRecord
        {
            public IssueKey Key { get; set; }
            public string IssueNumber { get; set; }
            public IssueStatus Status { get; set; }
            public string Description { get; set; }
            public string Content { get; set; }
            /// <summary>
            /// Captured once in local time when the record is built; the update, resolve, delete
            /// and restore paths leave it unchanged, so cleanup and the metrics measure age from
            /// creation.
            /// </summary>
            public DateTime CreatedAt { get; set; } = DateTime.Now;
        }

        /// <summary>
        /// Raised synchronously on the calling thread after the record has already been changed; an
        /// exception thrown by a handler reaches the caller of the mutating method with the new
        /// state still in place.
        /// </summary>
        public event EventHandler<IssueStateChangedEventArgs> IssueStateChanged;

        public class IssueStateChangedEventArgs : EventArgs
        {
            public IssueKey Key { get; set; }
            public IssueStatus OldStatus { get; set; }
            public IssueStatus NewStatus { get; set; }
            public string ChangeReason { get; set; }
        }

        private readonly GradingFeatureLinesLogger _logger =GradingFeatureLinesLogger.Instance;
        /// <summary>
        /// Each record is stored under a key equal to its own Key; the fallback paths below keep
        /// this by removing the old entry and adding the record again under its new key.
        /// </summary>
        private readonly Dictionary<IssueKey, IssueRecord> _issues = new Dictionary<IssueKey, IssueRecord>();
        /// <summary>
        /// Numbers go up by one for each new record and are never reused until ClearAllIssues
        /// resets the counter to 1; CleanupOldResolvedIssues does not reset it.
        /// </summary>
        private int _nextIssueNumber = 1;

        public string AddOrUpdateIssue(string lineId, string flagId, string issueType, string description, string content)
        {
            var key = new IssueKey(lineId, flagId, issueType);
            
            // A record that already exists keeps its number and creation time, but always returns
            // to Active, even if it was Resolved or Deleted before; the event then reports that
            // earlier status as OldStatus.
            if (_issues.TryGetValue(key, out var existing))
            {
                var oldStatus = existing.Status;
                existing.Status = IssueStatus.Active;
                existing.Description = description;
                existing.Content = content;
                
                FireStateChanged(key, oldStatus, existing.Status, "Updated");
                return existing.IssueNumber;
            }
            
            var record = new IssueRecord
            {
                Key = key,
                IssueNumber = _nextIssueNumber.ToString(),
                Status = IssueStatus.Active,
                Description = description,
                Content = content
            };
            
            _issues[key] = record;
            _nextIssueNumber++;
            
            // A new record reports Active as both old and new status, so subscribers tell creation
            // from update by the "Created" and "Updated" reasons.
            FireStateChanged(key, IssueStatus.Active, IssueStatus.Active, "Created");
            return record.IssueNumber;
        }

        public bool ResolveIssue(string lineId, string flagId, string issueType, string resolutionMethod = null)
        {
            var key = new IssueKey(lineId, flagId, issueType);
            
            // If the exact key misses, the method tries LineId plus IssueType first, then FlagId
            // plus IssueType, and each search takes the first match in dictionary enumeration
            // order.
            if (!_issues.TryGetValue(key, out var record))
            {
                // Try to find by fallback matching since the flag may have different LineId/key format
                record = _issues.Values.FirstOrDefault(r => 
                    r.Key.LineId == lineId && r.Key.IssueType == issueType);
                
                if (record == null)
                {
                    // Also try by FlagId alone if LineId matching fails
                    record = _issues.Values.FirstOrDefault(r => 
                        r.Key.FlagId == flagId && r.Key.IssueType == issueType);
                }
                
                if (record == null)
                    return false;
                
                // Move the record to the new key (should be the FlagId-based key)
                key = record.Key; // Update key to the found record's key
                // Because the exact key was not found, the re-keyed entry cannot overwrite another
                // record; the record is removed from its old key and added under the caller's key.
                record.Key = new IssueKey(lineId, flagId, issueType); // Set to new format
                _issues.Remove(key);
                _issues[record.Key] = record;
            }
            
            var oldStatus = record.Status;
            record.Status = IssueStatus.Resolved;
            // The event carries the record's previous key, which the fallback branch saved in key;
            // the reason is the caller's resolution method, or "Resolved" when none is given.
            FireStateChanged(key, oldStatus, record.Status, resolutionMethod ?? "Resolved");
            return true;
        }

        public bool DeleteIssue(string lineId, string flagId, string issueType)
        {
            var key = new IssueKey(lineId, flagId, issueType);
            
            // Unlike ResolveIssue, the fallback here matches only on FlagId plus IssueType, so a
            // record whose LineId matches but whose FlagId differs is not found.
            if (!_issues.TryGetValue(key, out var record))
            {
                // Try to find by fallback matching since the flag may have different LineId/key format
                // First try by FlagId and IssueType combination
                record = _issues.Values.FirstOrDefault(r => 
                    r.Key.FlagId == flagId && r.Key.IssueType == issueType);
                
                if (record == null)
                    return false;
                
                // Move the record to the new key (should be the FlagId-based key)
                key = record.Key; // Update key to the found record's key
                
                // Update the record's key to the new format for consistency
                // The record already has the correct FlagId and IssueType, we just need to ensure
                // the LineId matches what the flag system is looking for
                record.Key = new IssueKey(lineId, flagId, issueType);
                _issues.Remove(key);
                _issues[record.Key] = record;
            }
            
            var oldStatus = record.Status;
            record.Status = IssueStatus.Deleted;
            // As in ResolveIssue, the event reports the key the record had before any re-keying.
            FireStateChanged(key, oldStatus, record.Status, "Flag deleted");
            return true;
        }

        public bool RestoreIssue(string lineId, string flagId, string issueType)
        {
            var key = new IssueKey(lineId, flagId, issueType);
            
            // The fallback matches on FlagId plus IssueType and logs the old and new LineId before
            // re-filing the record under the caller's key.
            if (!_issues.TryGetValue(key, out var record))
            {
                // When undo restores a polyline operation, the LineId may have changed.
                // Try fallback matching by FlagId + IssueType to find the issue.
                record = _issues.Values.FirstOrDefault(r => 
                    r.Key.FlagId == flagId && r.Key.IssueType == issueType);
                    
                if (record != null)
                {
                    // Found the issue with a different LineId - update the key to match the new LineId
                    _logger.LogOperation("IssueStore.RestoreIssue", "Found issue by FlagId fallback - updating LineId",
                        new Dictionary<string, object>
                        {
                            ["OriginalLineId"] = record.Key.LineId,
                            ["NewLineId"] = lineId,
                            ["FlagId"] = flagId,
                            ["IssueType"] = issueType
                        });
                    
                    // Remove the old key and create a new one with the updated LineId
                    key = record.Key;
                    record.Key = new IssueKey(lineId, flagId, issueType);
                    
                    // Remove the related issue entry with the old key and add with the new key
                    _issues.Remove(key);
                    _issues[record.Key] = record;
                }
                else
                {
                    _logger.LogOperation("IssueStore.RestoreIssue", "No matching issue found for restoration",
                        new Dictionary<string, object>
                        {
                            ["LineId"] = lineId,
                            ["FlagId"] = flagId,
                            ["IssueType"] = issueType
                        });
                    return false;
                }
            }
            
            // Only restore issues that were previously resolved or deleted
            if (record.Status != IssueStatus.Resolved && record.Status != IssueStatus.Deleted)
            {
                // An Active record, and any record with another status, is left as it is and the
                // method returns false; the re-keying above has already happened at this point.
                _logger.LogOperation("IssueStore.RestoreIssue", "Issue is not in a restorable state",
                    new Dictionary<string, object>
                    {
                        ["IssueNumber"] = record.IssueNumber,
                        ["CurrentStatus"] = record.Status.ToString(),
                        ["FlagId"] = flagId,
                        ["IssueType"] = issueType
                    });
                return false;
            }
            
            var oldStatus = record.Status;
            record.Status = IssueStatus.Active;
            
            _logger.LogOperation("IssueStore.RestoreIssue", "Successfully restored specific issue",
                new Dictionary<string, object>
                {
                    ["IssueNumber"] = record.IssueNumber,
                    ["OldStatus"] = oldStatus.ToString(),
                    ["NewStatus"] = record.Status.ToString(),
                    ["FlagId"] = flagId,
                    ["IssueType"] = issueType
                });
            
            // Unlike resolve and delete, this event reports the record's current key, which is the
            // caller's key after any fallback re-keying.
            FireStateChanged(record.Key, oldStatus, record.Status, "Specific issue restored via undo");
            return true;
        }
        
        /// <summary>
        /// Gets all issues that are currently active
        /// </summary>
        public List<GradingElementPreparationStatus> GetActiveIssues()
        {
            // Numbers are compared as integers, so "9" sorts before "10", whereas a plain string
            // sort would put "10" first; text that does not parse sorts last as int.MaxValue.
            return _issues.Values
                .Where(r => r.Status == IssueStatus.Active)
                .OrderBy(r => int.TryParse(r.IssueNumber, out var n) ? n : int.MaxValue)
                .Select(ToGradingElementPreparationStatus)
                .ToList();
        }

        public List<LotLineSuccessfulOperation> GetResolvedIssues()
        {
            return _issues.Values
                .Where(r => r.Status == IssueStatus.Resolved)
                .OrderBy(r => int.TryParse(r.IssueNumber, out var n) ? n : int.MaxValue)
                .Select(ToLotLineSuccessfulOperation)
                .ToList();
        }

        /// <summary>
        /// Exact three-field lookup with no fallback; returns null when no record has this key.
        /// </summary>
        public IssueRecord GetIssue(string lineId, string flagId, string issueType)
        {
            var key = new IssueKey(lineId, flagId, issueType);
            _issues.TryGetValue(key, out var record);
            return record;
        }

        /// <summary>
        /// Gets an issue by FlagId, regardless of LineId (for fallback scenarios)
        /// </summary>
        public IssueRecord GetIssueByFlagId(string flagId)
        {
            // Matches on FlagId alone, across every status and issue type, and returns the first
            // record in enumeration order or null.
            return _issues.Values.FirstOrDefault(r => r.Key.FlagId == flagId);
        }

        /// <summary>
        /// Gets all issues associated with a specific edge
        /// </summary>
        public List<IssueRecord> GetAllIssuesForEdge(string edgeId)
        {
            // Returns records of every status whose LineId equals edgeId, as a new list.
            return _issues.Values.Where(r => r.Key.LineId == edgeId).ToList();
        }

        public void ClearAllIssues()
        {
            // Raises no IssueStateChanged events, and numbering starts again at 1.
            _issues.Clear();
            _nextIssueNumber = 1;
        }

        /// <summary>
        /// Resolved is Status != Active; GetActiveIssues passes only Active records here, so the
        /// flag is false on that path.
        /// </summary>
        private GradingElementPreparationStatus ToGradingElementPreparationStatus(IssueRecord r)
            => new()
            {
                LineId = r.Key.LineId,
                FlagId = r.Key.FlagId,
                LotLineIssueType = r.Key.IssueType,  // The semantic issue code
                IssueId = r.IssueNumber,
                Resolved = r.Status != IssueStatus.Active,
                Description = r.Description,
                Content = r.Content
            };

        /// <summary>
        /// Resolved is always true because only Resolved records reach this mapping from
        /// GetResolvedIssues.
        /// </summary>
        private LotLineSuccessfulOperation ToLotLineSuccessfulOperation(IssueRecord r)
            => new()
            {
                LineId = r.Key.LineId,
                FlagId = r.Key.FlagId,
                IssueId = r.IssueNumber,
                Description = r.Description,
                Resolved = true
            };

        /// <summary>
        /// Removes old resolved issues to prevent memory growth over time
        /// </summary>
        public void CleanupOldResolvedIssues(TimeSpan maxAge)
        {
            var cutoffTime = DateTime.Now.Subtract(maxAge);
            var keysToRemove = new List<IssueKey>();

            // Keys are gathered first and removed in a second loop, because removing from a
            // Dictionary while enumerating it invalidates the enumerator.
            foreach (var kvp in _issues)
            {
                // Only Resolved records older than the cutoff are removed; for example, with a
                // maxAge of 2 hours, a record created 3 hours ago goes even if it was resolved a
                // minute ago, while Deleted records are never removed here.
                if (kvp.Value.Status == IssueStatus.Resolved && kvp.Value.CreatedAt < cutoffTime)
                {
                    keysToRemove.Add(kvp.Key);
                }
            }

            foreach (var key in keysToRemove)
            {
                _issues.Remove(key);
            }
            
            if (keysToRemove.Count > 0)
            {
                _logger.LogOperation("IssueStore.CleanupOldResolvedIssues", 
                    $"Cleaned up {keysToRemove.Count} old resolved issues",
                    new Dictionary<string, object>
                    {
                        ["CutoffTime"] = cutoffTime,
                        ["RemainingIssues"] = _issues.Count
                    });
            }
        }

        /// <summary>
        /// Gets diagnostic information about the IssueStore memory usage and performance characteristics
        /// </summary>
        public Dictionary<string, object> GetDiagnostics()
        {
            // Statuses with no records are absent from the result rather than listed with a count
            // of zero.
            var statusCounts = _issues.Values.GroupBy(r => r.Status)
                .ToDictionary(g => g.Key.ToString(), g => g.Count());

            var issueTypeDistribution = _issues.Values.GroupBy(r => r.Key.IssueType)
                .ToDictionary(g => g.Key, g => g.Count());

            var recentIssues = _issues.Values.Where(r => r.CreatedAt > DateTime.Now.AddHours(-1)).Count();

            // Fixed 200 bytes per record, so 50 records report 10000.
            var memoryEstimate = _issues.Count * 200; // Rough estimate per issue

            // The Any checks are needed because Min and Max throw InvalidOperationException on an
            // empty sequence; an empty store reports "None" instead.
            return new Dictionary<string, object>
            {
                ["TotalIssues"] = _issues.Count,
                ["NextIssueNumber"] = _nextIssueNumber,
                ["StatusCounts"] = statusCounts,
                ["IssueTypeDistribution"] = issueTypeDistribution,
                ["RecentIssues"] = recentIssues,
                ["EstimatedMemoryUsageBytes"] = memoryEstimate,
                ["OldestIssue"] = _issues.Any() ? _issues.Values.Min(r => r.CreatedAt).ToString() : "None",
                ["NewestIssue"] = _issues.Any() ? _issues.Values.Max(r => r.CreatedAt).ToString() : "None"
            };
        }

        /// <summary>
        /// Gets performance metrics for the IssueStore operations
        /// </summary>
        public Dictionary<string, object> GetPerformanceMetrics()
        {
            var now = DateTime.Now;
            var last5Minutes = now.AddMinutes(-5);
            var lastHour = now.AddHours(-1);

            // Only creation times are counted, so updates, resolutions and restores of older
            // records add nothing to these figures.
            var recentActivity = _issues.Values.Count(r => r.CreatedAt > last5Minutes);
            var hourlyActivity = _issues.Values.Count(r => r.CreatedAt > lastHour);

            // Estimate operation frequency
            var averageOperationsPerMinute = hourlyActivity / 60.0;
            // For example, 4 records created in the last 5 minutes give 0.8 per minute, and 30 in
            // the last hour give 0.5.
            var currentOperationsPerMinute = recentActivity / 5.0;

            // The thresholds are strict, so exactly 1000 records reports "Medium" and exactly 500
            // reports "Low".
            return new Dictionary<string, object>
            {
                ["IssuesLast5Minutes"] = recentActivity,
                ["IssuesLastHour"] = hourlyActivity,
                ["AverageIssuesPerMinute"] = Math.Round(averageOperationsPerMinute, 2),
                ["CurrentIssueVelocity"] = Math.Round(currentOperationsPerMinute, 2),
                ["MemoryPressure"] = _issues.Count > 1000 ? "High" : _issues.Count > 500 ? "Medium" : "Low"
            };
        }

        /// <summary>
        /// Gets all issues without status filtering - for statistics and comprehensive access
        /// </summary>
        public List<IssueRecord> GetAllIssues()
        {
            // The list is new, but it holds the same record instances the store uses; changing a
            // record's Key from outside leaves it filed under its old dictionary key.
            return _issues.Values.ToList();
        }

        private void FireStateChanged(IssueKey key, IssueStatus oldStatus, IssueStatus newStatus, string reason)
        {
            // With no subscribers, the null-conditional invoke does nothing.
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
