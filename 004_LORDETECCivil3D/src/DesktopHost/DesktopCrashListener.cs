/*
 * Watches the WER dump folder, the CER report tree and the AutoCAD crash-log folder, and combines
 * the crash artifacts it finds there into one DesktopCrashRecord per incident. It either hands the
 * record to the onCrashDetected callback or records it as processed without prompting. Watcher
 * events and watcher errors are debounced through a one-shot timer into EvaluateCrashArtifacts. A
 * 30-second poll timer and a delayed startup poll also scan for artifacts the watchers missed.
 * Each evaluation and publish runs on the thread pool behind a single-permit SemaphoreSlim, so
 * only one of them runs at a time. _stateLock guards the incident state and every write of the
 * JSON state file, and Dispose stores the stop time that the next run's backlog pass uses as its
 * lower bound.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LORDETEC.Civil3D.Common.Configuration;
using LORDETEC.Civil3D.Common.Loggers;

namespace LORDETEC.Civil3D.DesktopHost
{
    /// <summary>
    /// Shared by watcher threads, timer callbacks and pool tasks; the _disposed flag is read at
    /// each entry point, so work that starts after Dispose returns early.
    /// </summary>
    internal sealed class DesktopCrashListener : IDisposable
    {
        /// <summary>
        /// Half-width of the time range used to pair a WER dump, a CER session and AutoCAD logs
        /// around one anchor time. The poll also uses it to look back before host start.
        /// </summary>
        private static readonly TimeSpan CorrelationWindow = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Quiet period after the last watcher event before evaluation runs. Each new event
        /// restarts it, so a burst of writes triggers one evaluation.
        /// </summary>
        private static readonly TimeSpan DebounceDelay = TimeSpan.FromSeconds(5);
        /// <summary>
        /// Crashes older than this are never prompted. At Start they are marked processed silently,
        /// and the backlog pass ignores them.
        /// </summary>
        private static readonly TimeSpan BacklogPromptMaxAge = TimeSpan.FromHours(2);
        private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Used only in the timeout log message. The live loop's real bound is 80 attempts with 250
        /// ms waits, which adds up to the same 20 seconds.
        /// </summary>
        private static readonly TimeSpan LiveEvaluationMaxWait = TimeSpan.FromSeconds(20);
        /// <summary>
        /// Passed to the settle tracker, which decides whether a record's artifacts have stopped
        /// changing.
        /// </summary>
        private static readonly TimeSpan FileSettleDelay = TimeSpan.FromMilliseconds(750);

        /// <summary>
        /// Receives each record chosen for a new prompt. The prompt stays open in _incidentState
        /// until ConfirmCrashReportSubmitted or RevertCrashPrompt settles it.
        /// </summary>
        private readonly Action<DesktopCrashRecord> _onCrashDetected;
        private readonly string _crashDirectoryPath;
        private readonly string _cerRootDirectoryPath;
        private readonly string _stateFilePath;
        /// <summary>
        /// Guards _incidentState, _lastHostStopUtc and every SaveState call. Each
        /// IsIncidentAlreadyProcessed and MarkIncidentProcessed call site holds it.
        /// </summary>
        private readonly object _stateLock = new object();
        /// <summary>
        /// In-memory record of processed fingerprints, artifact keys, incidents and open prompts,
        /// seeded from the state file.
        /// </summary>
        private readonly DesktopCrashIncidentState _incidentState;
        private readonly CrashArtifactSettleTracker _settleTracker;
        private FileSystemWatcher _werWatcher;
        private FileSystemWatcher _cerWatcher;
        private FileSystemWatcher _autoCadLogWatcher;
        private Timer _debounceTimer;
        private Timer _pollTimer;
        /// <summary>
        /// Guards replacing and disposing _debounceTimer, so that ScheduleLiveEvaluation and
        /// Dispose cannot both swap the timer.
        /// </summary>
        private readonly object _debounceLock = new object();
        /// <summary>
        /// Cancelled in Dispose, which ends pending gate waits and the Task.Delay calls in the
        /// evaluation loops.
        /// </summary>
        private readonly CancellationTokenSource _lifetimeCancellation = new CancellationTokenSource();
        /// <summary>
        /// Single permit: live evaluations, backlog passes and polled publishes run one after
        /// another, never in parallel.
        /// </summary>
        private readonly SemaphoreSlim _evaluationGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Set in Start. The poll looks back from this time minus CorrelationWindow.
        /// </summary>
        private DateTime _hostStartedUtc;
        /// <summary>
        /// DateTime.MinValue means no stop was ever recorded. In that case the backlog boundary
        /// falls back to now minus BacklogPromptMaxAge.
        /// </summary>
        private DateTime _lastHostStopUtc;
        /// <summary>
        /// Holds 1 while a backlog pass is requested and 0 in live mode. It is an int so that
        /// Interlocked and Volatile can be used across threads. Any live watcher event or poll hit
        /// resets it to 0.
        /// </summary>
        private int _isBacklogEvaluation;
        private int _disposed;

        /// <summary>
        /// Raised with the record already in flight when a new evaluation matches a prompt that is
        /// still open. Handler exceptions are logged and swallowed.
        /// </summary>
        internal event Action<DesktopCrashRecord> CrashRecordEnriched;

        private bool IsDisposed => Volatile.Read(ref _disposed) != 0;
        private bool IsBacklogEvaluation => Volatile.Read(ref _isBacklogEvaluation) != 0;

        /// <summary>
        /// Only reads paths and loads persisted state. No watcher or timer is active until Start is
        /// called.
        /// </summary>
        internal DesktopCrashListener(Action<DesktopCrashRecord> onCrashDetected)
        {
            _onCrashDetected = onCrashDetected ?? throw new ArgumentNullException(nameof(onCrashDetected));
            _crashDirectoryPath = DesktopCrashDumpConfigurator.GetCrashDumpDirectory();
            _cerRootDirectoryPath = DesktopCrashDumpConfigurator.GetCerRootDirectory();
            _stateFilePath = DesktopHostPaths.GetCrashListenerStatePath();
            // LoadState never throws. A missing or unreadable file yields an empty state, so
            // everything found afterwards counts as unseen.
            var loadedState = LoadState();
            _incidentState = new DesktopCrashIncidentState(
                loadedState.Fingerprints,
                loadedState.ArtifactKeys,
                loadedState.ProcessedIncidents);
            _settleTracker = new CrashArtifactSettleTracker(FileSettleDelay);
            _lastHostStopUtc = loadedState.LastHostStopUtc;
        }

        internal void Start()
        {
            if (IsDisposed)
            {
                return;
            }

            // Must be set before the poll timer starts, because PollForMissedCrashArtifacts
            // derives its lookback window from it.
            _hostStartedUtc = DateTime.UtcNow;
            Directory.CreateDirectory(_crashDirectoryPath);
            Directory.CreateDirectory(_cerRootDirectoryPath);
            WebView2InitLogger.Instance.LogMessage(
                "[DesktopHost][Crash] Listener starting" +
                    $" wer={_crashDirectoryPath}" +
                    $" cer={_cerRootDirectoryPath}" +
                    $" acLogs={DesktopCrashDumpConfigurator.GetAutoCadCrashLogDirectory()}" +
                    $" lastHostStopUtc={(_lastHostStopUtc == DateTime.MinValue ? "<none>" : _lastHostStopUtc.ToString("o"))}",
                ex: null);
            DesktopCrashDumpConfigurator.PruneExcessWerDumps();
            DesktopHostPaths.PruneOldCrashBundleDirectories();
            SetupWatchers();
            StartPollTimer();
            // Runs before the backlog evaluation fires, which is at least DebounceDelay later.
            // Incidents older than two hours are therefore already marked processed when that pass
            // looks for candidates.
            SilentlyMarkHistoricalIncidents();
            ScheduleBacklogEvaluation();
            // Fire-and-forget. Cancellation during the 15-second wait is swallowed below, and the
            // disposed check stops a poll after Dispose.
            _ = PollAfterStartupAsync();
        }

        private async Task PollAfterStartupAsync()
        {
            try
            {
                // Gives the first poll 15 seconds instead of the timer's 30.
                await Task.Delay(TimeSpan.FromSeconds(15), _lifetimeCancellation.Token).ConfigureAwait(false);
                if (!IsDisposed)
                {
                    PollForMissedCrashArtifacts();
                }
            }
            catch (TaskCanceledException)
            {
            }
        }

        /// <summary>
        /// Persists crash artifacts older than the backlog age limit as already-seen without prompting.
        /// Newer artifacts are left for the backlog pass.
        /// </summary>
        private void SilentlyMarkHistoricalIncidents()
        {
            // Example: at 14:00 the boundary is 12:00. An artifact anchored at 11:30 is marked
            // silently, while one anchored at 13:00 is left for the backlog pass.
            var backlogBoundaryUtc = DateTime.UtcNow.Subtract(BacklogPromptMaxAge);
            var markedAny = false;

            lock (_stateLock)
            {
                // DateTime.MinValue disables the age filter, so every WER dump and CER session on
                // disk is checked. The whole scan runs while holding _stateLock.
                var candidatePaths = CollectRecentAnchorPaths(DateTime.MinValue);
                foreach (var artifactPath in candidatePaths)
                {
                    var anchorUtc = ResolveAnchorUtc(artifactPath);
                    if (anchorUtc >= backlogBoundaryUtc)
                    {
                        continue;
                    }

                    var record = BuildCrashRecord(artifactPath);
                    if (record == null || IsIncidentAlreadyProcessed(record))
                    {
                        continue;
                    }

                    MarkIncidentProcessed(record);
                    markedAny = true;
                }

                if (markedAny)
                {
                    // Saved once for the batch. IsIncidentAlreadyProcessed may already have saved
                    // if the state changed while it was checked.
                    SaveState();
                }
            }
        }

        private void SetupWatchers()
        {
            // Only top-level acad*.dmp files. Size and LastWrite changes fire Changed while a dump
            // is still being written.
            _werWatcher = new FileSystemWatcher(_crashDirectoryPath, "acad*.dmp")
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite
            };
            _werWatcher.Created += OnLiveArtifactChanged;
            _werWatcher.Changed += OnLiveArtifactChanged;
            _werWatcher.Error += OnWatcherError;
            _werWatcher.EnableRaisingEvents = true;

            // Watches the entire CER tree, directories included, because sessions appear as nested
            // folders. Noise paths are filtered in OnLiveArtifactChanged.
            _cerWatcher = new FileSystemWatcher(_cerRootDirectoryPath)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite
            };
            _cerWatcher.Created += OnLiveArtifactChanged;
            _cerWatcher.Changed += OnLiveArtifactChanged;
            _cerWatcher.Error += OnWatcherError;
            _cerWatcher.EnableRaisingEvents = true;

            var autoCadLogDirectory = DesktopCrashDumpConfigurator.GetAutoCadCrashLogDirectory();
            _autoCadLogWatcher = new FileSystemWatcher(autoCadLogDirectory, "ac$*.tmp")
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite
            };
            _autoCadLogWatcher.Created += OnLiveArtifactChanged;
            _autoCadLogWatcher.Changed += OnLiveArtifactChanged;
            _autoCadLogWatcher.Error += OnWatcherError;
            _autoCadLogWatcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// After a watcher overflow or failure, events may have been lost. Scheduling an evaluation
        /// with a null path anchors correlation at the current time.
        /// </summary>
        private void OnWatcherError(object sender, ErrorEventArgs e)
        {
            if (IsDisposed)
            {
                return;
            }

            WebView2InitLogger.Instance.LogMessage(
                "[DesktopHost][Crash] FileSystemWatcher error; scheduling poll recovery",
                e.GetException());
            // The backlog flag is not changed, so a pending backlog pass stays in backlog mode.
            ScheduleLiveEvaluation(artifactPath: null);
        }

        private void StartPollTimer()
        {
            // First run after one interval, then every 30 seconds. The callback runs on a
            // thread-pool thread and may overlap with debounced evaluations, which is why
            // publishing goes through QueuePublishCrashRecord.
            _pollTimer = new Timer(_ => PollForMissedCrashArtifacts(), null, PollInterval, PollInterval);
        }

        private void PollForMissedCrashArtifacts()
        {
            if (IsDisposed)
            {
                return;
            }

            try
            {
                // Looks back to CorrelationWindow before host start, for example to 09:55 for a
                // host started at 10:00. Candidates are ordered newest anchor first.
                var candidatePaths = CollectRecentAnchorPaths(_hostStartedUtc.Subtract(CorrelationWindow))
                    .OrderByDescending(ResolveAnchorUtc);

                foreach (var artifactPath in candidatePaths)
                {
                    var record = BuildCrashRecord(artifactPath);
                    if (record == null)
                    {
                        continue;
                    }

                    lock (_stateLock)
                    {
                        // A continue inside the lock leaves the lock before the next candidate is
                        // built.
                        if (IsIncidentAlreadyProcessed(record))
                        {
                            continue;
                        }
                    }

                    if (!IsCrashRecordReadyForPrompt(record))
                    {
                        continue;
                    }

                    WebView2InitLogger.Instance.LogMessage(
                        $"[DesktopHost][Crash] Poll found unprocessed incident identity={record.IdentityHash} cer={record.CerSessionPath ?? "<none>"} wer={record.DumpPath ?? "<none>"}");
                    // A poll hit is treated as live, so TryPublishCrashRecordAsync skips the
                    // backlog age rules for it.
                    Interlocked.Exchange(ref _isBacklogEvaluation, 0);
                    QueuePublishCrashRecord(record);
                    // At most one incident is queued per poll tick. Later candidates wait for the
                    // next tick.
                    return;
                }
            }
            catch (Exception ex)
            {
                WebView2InitLogger.Instance.LogMessage("[DesktopHost][Crash] Poll scan failed", ex);
            }
        }

        private void OnLiveArtifactChanged(object sender, FileSystemEventArgs e)
        {
            if (IsDisposed || e == null)
            {
                return;
            }

            // Paths the configurator marks as ignored, such as CER noise, never clear backlog mode
            // or restart the debounce timer.
            if (DesktopCrashDumpConfigurator.IsIgnoredCerWatcherPath(e.FullPath))
            {
                return;
            }

            // Switches to live mode. A pending backlog pass that has not fired yet is replaced by
            // this event's evaluation.
            Interlocked.Exchange(ref _isBacklogEvaluation, 0);
            WebView2InitLogger.Instance.LogMessage(
                $"[DesktopHost][Crash] Artifact event {e.ChangeType} {e.FullPath ?? "<unknown>"}");
            // e.FullPath is captured by the debounce timer. Only the last event within a quiet
            // period is evaluated, with its own path.
            ScheduleLiveEvaluation(e.FullPath);
        }

        private void ScheduleBacklogEvaluation()
        {
            if (IsDisposed)
            {
                return;
            }

            // The flag is set before scheduling, so the timer callback sees backlog mode unless a
            // live event clears it first.
            Interlocked.Exchange(ref _isBacklogEvaluation, 1);
            ScheduleLiveEvaluation(artifactPath: null);
        }

        private void ScheduleLiveEvaluation(string artifactPath)
        {
            if (IsDisposed)
            {
                return;
            }

            lock (_debounceLock)
            {
                // Checked again inside the lock, because Dispose takes the same lock to clear the
                // timer. Without this check a timer could be created after Dispose.
                if (IsDisposed)
                {
                    return;
                }

                // Disposing the previous timer cancels its pending due time. Example: events at 0
                // s, 2 s and 4 s give a single evaluation at about 9 s for the 4 s path.
                _debounceTimer?.Dispose();
                _debounceTimer = new Timer(
                    _ => EvaluateCrashArtifacts(artifactPath),
                    null,
                    DebounceDelay,
                    Timeout.InfiniteTimeSpan);
            }
        }

        /// <summary>
        /// Timer callback. It moves the work onto a task so that the timer thread does not block on
        /// the gate or on the evaluation's delays.
        /// </summary>
        private void EvaluateCrashArtifacts(string artifactPath)
        {
            if (IsDisposed)
            {
                return;
            }

            _ = Task.Run(async () =>
            {
                try
                {
                    // If cancellation fires while waiting, no permit is taken, and the
                    // OperationCanceledException skips the Release in the finally.
                    await _evaluationGate.WaitAsync(_lifetimeCancellation.Token).ConfigureAwait(false);
                    try
                    {
                        if (IsDisposed)
                        {
                            return;
                        }

                        await EvaluateCrashArtifactsAsync(artifactPath).ConfigureAwait(false);
                    }
                    finally
                    {
                        _evaluationGate.Release();
                    }
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    WebView2InitLogger.Instance.LogMessage("[DesktopHost] Failed to process crash artifacts", ex);
                }
            });
        }

        /// <summary>
        /// Used by the poll. The record was built outside the gate, so TryPublishCrashRecordAsync
        /// checks readiness and processed state again once the gate is held.
        /// </summary>
        private void QueuePublishCrashRecord(DesktopCrashRecord record)
        {
            if (IsDisposed || record == null)
            {
                return;
            }

            _ = Task.Run(async () =>
            {
                try
                {
                    await _evaluationGate.WaitAsync(_lifetimeCancellation.Token).ConfigureAwait(false);
                    try
                    {
                        if (IsDisposed)
                        {
                            return;
                        }

                        await TryPublishCrashRecordAsync(record).ConfigureAwait(false);
                    }
                    finally
                    {
                        _evaluationGate.Release();
                    }
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    WebView2InitLogger.Instance.LogMessage(
                        "[DesktopHost][Crash] Failed to publish polled crash record",
                        ex);
                }
            });
        }

        private async Task EvaluateCrashArtifactsAsync(string artifactPath)
        {
            if (IsDisposed)
            {
                return;
            }

            // A backlog pass publishes candidates one by one, newest first, since the last stop.
            if (IsBacklogEvaluation)
            {
                while (IsBacklogEvaluation && !IsDisposed)
                {
                    var backlogRecord = BuildBacklogRecord();
                    if (backlogRecord == null)
                    {
                        return;
                    }

                    // The gate is already held here, so this call does not queue behind other
                    // evaluations.
                    await TryPublishCrashRecordAsync(backlogRecord).ConfigureAwait(false);

                    lock (_stateLock)
                    {
                        // The pass moves to the next candidate only when the record now counts as
                        // processed, as happens after suppression marks it. Otherwise the pass
                        // ends, for example after a prompt or a deferral.
                        if (!IsIncidentAlreadyProcessed(backlogRecord))
                        {
                            return;
                        }
                    }
                }

                return;
            }

            // Live mode rebuilds the record on each attempt, because artifacts may still be
            // appearing or growing. A delay follows each miss, and the wait time is spent only on
            // misses.
            for (var attempt = 0; attempt < 80; attempt++)
            {
                var record = BuildCrashRecord(artifactPath);
                if (record == null)
                {
                    // Throws OperationCanceledException on Dispose. EvaluateCrashArtifacts catches
                    // and ignores it.
                    await Task.Delay(250, _lifetimeCancellation.Token).ConfigureAwait(false);
                    continue;
                }

                if (!IsCrashRecordReadyForPrompt(record))
                {
                    await Task.Delay(250, _lifetimeCancellation.Token).ConfigureAwait(false);
                    continue;
                }

                await TryPublishCrashRecordAsync(record).ConfigureAwait(false);
                return;
            }

            // Reached only after all 80 attempts failed to produce a ready record.
            WebView2InitLogger.Instance.LogMessage(
                $"[DesktopHost][Crash] Live evaluation timed out after {LiveEvaluationMaxWait.TotalSeconds}s artifact={artifactPath ?? "<none>"}");
        }

        private async Task TryPublishCrashRecordAsync(DesktopCrashRecord record)
        {
            if (IsDisposed || record == null)
            {
                return;
            }

            // Checked again because files may have changed since the caller's check. A deferral
            // reschedules with a null path and keeps the current backlog flag.
            if (!IsCrashRecordReadyForPrompt(record))
            {
                WebView2InitLogger.Instance.LogMessage(
                    $"[DesktopHost][Crash] Deferring prompt until artifacts finish writing identity={record.IdentityHash}");
                ScheduleLiveEvaluation(artifactPath: null);
                return;
            }

            var shouldPrompt = false;
            DesktopCrashRecord existing = null;

            lock (_stateLock)
            {
                if (IsIncidentAlreadyProcessed(record))
                {
                    return;
                }

                // Decided under the lock, so the processed check, the prompt decision and
                // TryBeginPrompt are seen together by other threads.
                shouldPrompt = ShouldPromptForIncident(record);

                if (shouldPrompt)
                {
                    // A false result with no existing record means no prompt is started and
                    // nothing is marked. A non-null existing record takes the enrichment path
                    // below, whatever the result.
                    if (!_incidentState.TryBeginPrompt(record, out existing) && existing == null)
                    {
                        return;
                    }
                }
                else
                {
                    // A suppressed incident is remembered at once, so neither the poll nor a later
                    // backlog pass offers it again.
                    MarkIncidentProcessed(record);
                    SaveState();
                }
            }

            if (!shouldPrompt)
            {
                // Read again only to label the log line. If the crash was active near the time,
                // suppression came from the backlog age rules; otherwise from inactivity.
                var snapshot = record.ReadActivitySnapshot();
                WebView2InitLogger.Instance.LogMessage(
                    $"[DesktopHost][Crash] Suppressed incident identity={record.IdentityHash} source={record.SourceKind} occurredUtc={record.OccurredUtc:o} reason={(snapshot.WasActiveNearCrash ? "backlog-window" : "lordetec-inactive")}");
                return;
            }

            if (existing != null)
            {
                if (IsDisposed)
                {
                    // The prompt begun under the lock is undone when the listener shut down in the
                    // meantime.
                    RevertCrashPrompt(record);
                    return;
                }

                WebView2InitLogger.Instance.LogMessage(
                    $"[DesktopHost][Crash] Enriched in-flight prompt identity={existing.IdentityHash} cer={existing.CerSessionPath ?? "<none>"} acLogs={existing.AutoCadCrashLogPaths?.Count ?? 0}");
                try
                {
                    // Passes the record returned by TryBeginPrompt, not the record that was just
                    // built.
                    CrashRecordEnriched?.Invoke(existing);
                }
                catch (Exception ex)
                {
                    WebView2InitLogger.Instance.LogMessage(
                        "[DesktopHost][Crash] Enrichment callback failed",
                        ex);
                }

                return;
            }

            WebView2InitLogger.Instance.LogMessage(
                $"[DesktopHost][Crash] Prompting bug report identity={record.IdentityHash} source={record.SourceKind} wer={record.DumpPath ?? "<none>"} cer={record.CerSessionPath ?? "<none>"} acLogs={record.AutoCadCrashLogPaths?.Count ?? 0}");

            try
            {
                // Yield off the current thread before invoking the crash callback.
                await Task.Yield();
                if (IsDisposed)
                {
                    RevertCrashPrompt(record);
                    return;
                }

                // The gate is still held while the callback runs, so other evaluations and polled
                // publishes wait until it returns.
                _onCrashDetected(record);
            }
            catch
            {
                // A failing callback undoes the begun prompt so the incident can be prompted again
                // later. The exception is then logged by the task wrapper.
                RevertCrashPrompt(record);
                throw;
            }
        }

        /// <summary>
        /// Called from outside once a report was sent. The incident state records it through
        /// Confirm and persists it while _stateLock is held.
        /// </summary>
        internal void ConfirmCrashReportSubmitted(DesktopCrashRecord record)
        {
            if (record == null)
            {
                return;
            }

            lock (_stateLock)
            {
                _incidentState.Confirm(record);
                SaveState();
            }

            // Pruning runs outside the lock because it only touches files on disk, not the
            // incident state.
            DesktopCrashDumpConfigurator.PruneExcessWerDumps();
            DesktopHostPaths.PruneOldCrashBundleDirectories();
        }

        /// <summary>
        /// Also used internally when shutdown or a callback failure interrupts a prompt.
        /// </summary>
        internal void RevertCrashPrompt(DesktopCrashRecord record)
        {
            if (record == null)
            {
                return;
            }

            lock (_stateLock)
            {
                _incidentState.Revert(record);
                SaveState();
            }
        }

        private bool IsCrashRecordReadyForPrompt(DesktopCrashRecord record)
        {
            if (!HasPromptableArtifacts(record))
            {
                return false;
            }

            // Even with all files present, a record is ready only after the tracker judges its
            // artifacts stable against the current time.
            return _settleTracker.IsStable(record, DateTime.UtcNow);
        }

        /// <summary>
        /// Static so that other code can check a record without a listener. A missing CER path or
        /// dump path is not a failure; only a listed path must be usable.
        /// </summary>
        internal static bool HasPromptableArtifacts(DesktopCrashRecord record)
        {
            if (record == null)
            {
                return false;
            }

            if (!record.HasCrashAnchor())
            {
                return false;
            }

            if (!string.IsNullOrWhiteSpace(record.CerSessionPath) &&
                !DesktopCrashDumpConfigurator.IsCerSessionReadyForPrompt(record.CerSessionPath))
            {
                return false;
            }

            if (!string.IsNullOrWhiteSpace(record.DumpPath))
            {
                var dumpInfo = new FileInfo(record.DumpPath);
                // An empty dump is treated as still being written.
                if (!dumpInfo.Exists || dumpInfo.Length <= 0)
                {
                    return false;
                }
            }

            return true;
        }

        private bool ShouldPromptForIncident(DesktopCrashRecord record)
        {
            // An incident with no recorded plugin activity near the crash is never prompted, live
            // or backlog.
            var activity = record.ReadActivitySnapshot();
            if (!activity.WasActiveNearCrash)
            {
                return false;
            }

            if (!IsBacklogEvaluation)
            {
                return true;
            }

            // Backlog incidents must have occurred after the last stop and within the last two
            // hours. Example: stop at 10:00 and now 13:00 give an effective floor of 11:00. A
            // crash at 10:30 is suppressed, and one at 11:30 is prompted.
            var backlogBoundaryUtc = _lastHostStopUtc > DateTime.MinValue
                ? _lastHostStopUtc
                : DateTime.UtcNow.Subtract(BacklogPromptMaxAge);

            if (record.OccurredUtc < backlogBoundaryUtc)
            {
                return false;
            }

            return record.OccurredUtc >= DateTime.UtcNow.Subtract(BacklogPromptMaxAge);
        }

        /// <summary>
        /// The caller must hold _stateLock. The check can change the incident state (stateChanged),
        /// which is then saved immediately.
        /// </summary>
        private bool IsIncidentAlreadyProcessed(DesktopCrashRecord record)
        {
            var processed = _incidentState.IsProcessed(record, out var stateChanged);
            if (stateChanged)
            {
                SaveState();
            }

            return processed;
        }

        /// <summary>
        /// The caller must hold _stateLock and decides when to call SaveState.
        /// </summary>
        private void MarkIncidentProcessed(DesktopCrashRecord record)
        {
            _incidentState.MarkProcessed(record);
        }

        /// <summary>
        /// Returns the newest unprocessed candidate after the same boundary that
        /// ShouldPromptForIncident uses. Readiness is left to TryPublishCrashRecordAsync, which
        /// defers when files are not yet stable.
        /// </summary>
        private DesktopCrashRecord BuildBacklogRecord()
        {
            var backlogBoundaryUtc = _lastHostStopUtc > DateTime.MinValue
                ? _lastHostStopUtc
                : DateTime.UtcNow.Subtract(BacklogPromptMaxAge);

            var candidatePaths = CollectRecentAnchorPaths(backlogBoundaryUtc)
                .OrderByDescending(ResolveAnchorUtc);

            foreach (var artifactPath in candidatePaths)
            {
                var record = BuildCrashRecord(artifactPath);
                if (record == null)
                {
                    continue;
                }

                lock (_stateLock)
                {
                    if (IsIncidentAlreadyProcessed(record))
                    {
                        continue;
                    }
                }

                return record;
            }

            return null;
        }

        /// <summary>
        /// Returns only WER dumps and CER sessions. AutoCAD logs are never candidates here and are
        /// attached only through correlation in BuildCrashRecordAtAnchor.
        /// </summary>
        private static IEnumerable<string> CollectRecentAnchorPaths(DateTime notBeforeUtc)
        {
            var paths = new List<string>();

            var werDirectory = DesktopCrashDumpConfigurator.GetCrashDumpDirectory();
            if (Directory.Exists(werDirectory))
            {
                // Dumps that are empty or last written before notBeforeUtc are skipped.
                paths.AddRange(Directory.GetFiles(werDirectory, "acad*.dmp", SearchOption.TopDirectoryOnly)
                    .Select(dumpPath => new FileInfo(dumpPath))
                    .Where(info => info.Exists && info.Length > 0 && info.LastWriteTimeUtc >= notBeforeUtc)
                    .Select(info => info.FullName));
            }

            var cerRoot = DesktopCrashDumpConfigurator.GetCerRootDirectory();
            if (Directory.Exists(cerRoot))
            {
                // Scans exactly two levels below the CER root (root, then a subfolder, then a
                // session). Deeper or shallower folders are not candidates.
                foreach (var minor in Directory.GetDirectories(cerRoot))
                {
                    foreach (var sessionPath in Directory.GetDirectories(minor))
                    {
                        if (!DesktopCrashDumpConfigurator.IsCerSessionDirectory(sessionPath))
                        {
                            continue;
                        }

                        var sessionInfo = new DirectoryInfo(sessionPath);
                        if (sessionInfo.LastWriteTimeUtc >= notBeforeUtc)
                        {
                            paths.Add(sessionInfo.FullName);
                        }
                    }
                }
            }

            return paths;
        }

        /// <summary>
        /// Returns null when the path resolves to no anchor time, for example an ignored CER path
        /// or an unrecognised file.
        /// </summary>
        private static DesktopCrashRecord BuildCrashRecord(string artifactPath)
        {
            var anchorUtc = ResolveAnchorUtc(artifactPath);
            if (anchorUtc == DateTime.MinValue)
            {
                return null;
            }

            return BuildCrashRecordAtAnchor(anchorUtc, artifactPath);
        }

        private static DesktopCrashRecord BuildCrashRecordAtAnchor(DateTime anchorUtc, string artifactPath)
        {
            var directCerSessionPath = DesktopCrashDumpConfigurator.TryResolveCerSessionDirectory(artifactPath);
            // The dump is the artifact itself when the path is a WER dump; otherwise it is the
            // dump nearest the anchor within CorrelationWindow.
            var werDumpPath = ResolveWerDumpPath(artifactPath) ?? DesktopCrashDumpConfigurator.FindWerDumpNear(anchorUtc, CorrelationWindow);
            var directCerPath = DesktopCrashDumpConfigurator.TryResolveCerSessionDirectory(artifactPath);
            // The session comes directly from the path when the path lies inside one; otherwise it
            // is the nearest session within the window. directCerPath is kept for the conflict
            // rule below.
            var cerSessionPath = directCerPath ?? DesktopCrashDumpConfigurator.FindCerSessionNear(anchorUtc, CorrelationWindow);
            var autoCadCrashLogPaths = ResolveAutoCadCrashLogPaths(artifactPath, anchorUtc);
            long werSizeBytes = 0;
            var werLastWriteUtc = DateTime.MinValue;
            var werCreationUtc = DateTime.MaxValue;

            if (!string.IsNullOrWhiteSpace(werDumpPath))
            {
                var werInfo = new FileInfo(werDumpPath);
                // A missing or empty dump is dropped, as if none had been found.
                if (!werInfo.Exists || werInfo.Length <= 0)
                {
                    werDumpPath = null;
                }
                else
                {
                    werSizeBytes = werInfo.Length;
                    werLastWriteUtc = werInfo.LastWriteTimeUtc;
                    // The occurred time comes from ResolveWerOccurredUtc, with the file creation
                    // time supplied as input.
                    werCreationUtc = DesktopCrashRecord.ResolveWerOccurredUtc(werDumpPath, werInfo.CreationTimeUtc);
                }
            }

            // At least one of a WER dump or a CER session is required. AutoCAD logs alone never
            // produce a record.
            if (string.IsNullOrWhiteSpace(werDumpPath) && string.IsNullOrWhiteSpace(cerSessionPath))
            {
                return null;
            }

            long cerSizeBytes = 0;
            var cerLastWriteUtc = DateTime.MinValue;
            var cerCreationUtc = DateTime.MaxValue;

            if (!string.IsNullOrWhiteSpace(cerSessionPath))
            {
                var cerInfo = new DirectoryInfo(cerSessionPath);
                if (!cerInfo.Exists)
                {
                    // A session path that no longer exists rejects the whole record, even when a
                    // dump was found.
                    return null;
                }

                cerSizeBytes = cerInfo
                    .GetFiles("*", SearchOption.TopDirectoryOnly)
                    .Sum(file => file.Length);
                cerLastWriteUtc = cerInfo.LastWriteTimeUtc;
                cerCreationUtc = cerInfo.CreationTimeUtc;
                // Creation time is the earliest of the folder and its top-level files. Example: a
                // folder created at 10:02:05 with a file created at 10:02:01 gives 10:02:01.
                foreach (var file in cerInfo.GetFiles("*", SearchOption.TopDirectoryOnly))
                {
                    if (file.CreationTimeUtc < cerCreationUtc)
                    {
                        cerCreationUtc = file.CreationTimeUtc;
                    }
                }
            }

            // Process id from the dump path. It is used to check whether the dump and the session
            // belong to the same crash.
            var resolvedProcessId = DesktopCrashRecord.ResolveProcessId(werDumpPath);
            if (!string.IsNullOrWhiteSpace(werDumpPath) &&
                !string.IsNullOrWhiteSpace(cerSessionPath) &&
                !DesktopCrashRecord.CanCombineCrashArtifacts(
                    resolvedProcessId,
                    PluginActivityTracker.ReadSnapshot(werCreationUtc, resolvedProcessId, allowUnknownProcessId: false),
                    PluginActivityTracker.ReadSnapshot(cerCreationUtc, 0, allowUnknownProcessId: true)))
            {
                // When the pair cannot belong together, the CER side is kept if the session came
                // directly from artifactPath, and the dump is cleared. Otherwise the session is
                // cleared and the dump kept.
                if (!string.IsNullOrWhiteSpace(directCerPath))
                {
                    werDumpPath = null;
                    werSizeBytes = 0;
                    werLastWriteUtc = DateTime.MinValue;
                    werCreationUtc = DateTime.MaxValue;
                    resolvedProcessId = 0;
                }
                else
                {
                    cerSessionPath = null;
                    cerSizeBytes = 0;
                    cerLastWriteUtc = DateTime.MinValue;
                    cerCreationUtc = DateTime.MaxValue;
                }
            }

            long autoCadLogSizeBytes = 0;
            var autoCadLogLastWriteUtc = DateTime.MinValue;
            foreach (var logPath in autoCadCrashLogPaths.Select(path => new FileInfo(path)))
            {
                if (!logPath.Exists || logPath.Length <= 0)
                {
                    continue;
                }

                autoCadLogSizeBytes += logPath.Length;
                if (logPath.LastWriteTimeUtc > autoCadLogLastWriteUtc)
                {
                    autoCadLogLastWriteUtc = logPath.LastWriteTimeUtc;
                }
            }

            var lastWriteUtc = MaxUtc(werLastWriteUtc, cerLastWriteUtc, autoCadLogLastWriteUtc);
            // The earliest creation time among the artifacts that remain. MaxValue means none
            // exists, and then the anchor time is used.
            var occurredUtc = MinUtc(werCreationUtc, cerCreationUtc);
            if (occurredUtc == DateTime.MaxValue)
            {
                occurredUtc = anchorUtc;
            }

            var sizeBytes = werSizeBytes + cerSizeBytes + autoCadLogSizeBytes;
            var sourceKind = DesktopCrashSourceKind.None;
            if (!string.IsNullOrWhiteSpace(werDumpPath))
            {
                sourceKind |= DesktopCrashSourceKind.WerDump;
            }

            if (!string.IsNullOrWhiteSpace(cerSessionPath))
            {
                sourceKind |= DesktopCrashSourceKind.CerSession;
            }

            if (autoCadCrashLogPaths.Count > 0)
            {
                sourceKind |= DesktopCrashSourceKind.AutoCadCrashLog;
            }

            // Size and write ticks are part of the fingerprint, so a file that is still growing
            // gives a different IdentityHash on each rebuild.
            var fingerprint = BuildFingerprint(werDumpPath, werSizeBytes, werLastWriteUtc, cerSessionPath, cerLastWriteUtc, autoCadCrashLogPaths);
            // 21474836480 bytes is 20 × 1024³. A record without a dump is never uploadable.
            var isUploadable = !string.IsNullOrWhiteSpace(werDumpPath) &&
                (werSizeBytes <= 21474836480L);

            return new DesktopCrashRecord
            {
                SourceKind = sourceKind,
                DumpPath = werDumpPath,
                CerSessionPath = cerSessionPath,
                AutoCadCrashLogPaths = autoCadCrashLogPaths.ToArray(),
                SizeBytes = sizeBytes,
                DumpSizeBytes = werSizeBytes,
                DumpLastWriteUtc = werLastWriteUtc,
                OccurredUtc = occurredUtc,
                LastWriteUtc = lastWriteUtc,
                Fingerprint = fingerprint,
                IdentityHash = ComputeHash(fingerprint),
                IsUploadable = isUploadable,
                ProcessId = resolvedProcessId
            };
        }

        private static DateTime MinUtc(params DateTime[] values)
        {
            // MinValue entries count as absent and are skipped. Example: (MaxValue, 10:02) gives
            // 10:02, and an empty input gives MaxValue.
            return values.Where(value => value != DateTime.MinValue).DefaultIfEmpty(DateTime.MaxValue).Min();
        }

        private static DateTime ResolveAnchorUtc(string artifactPath)
        {
            // A null path, as used for backlog and recovery evaluations, anchors at the current
            // time.
            if (string.IsNullOrWhiteSpace(artifactPath))
            {
                return DateTime.UtcNow;
            }

            // Existing files are classified first, so a file inside a CER session anchors on the
            // session folder's write time, not on its own.
            if (File.Exists(artifactPath))
            {
                var cerSessionPath = DesktopCrashDumpConfigurator.TryResolveCerSessionDirectory(artifactPath);
                if (!string.IsNullOrWhiteSpace(cerSessionPath))
                {
                    return new DirectoryInfo(cerSessionPath).LastWriteTimeUtc;
                }

                if (DesktopCrashDumpConfigurator.IsAutoCadCrashLogFile(artifactPath))
                {
                    return new FileInfo(artifactPath).LastWriteTimeUtc;
                }

                if (DesktopCrashDumpConfigurator.IsIgnoredCerWatcherPath(artifactPath))
                {
                    return DateTime.MinValue;
                }
            }

            // Also reached for directories and vanished paths. CER session folders from
            // CollectRecentAnchorPaths resolve in the check after this one.
            if (ResolveWerDumpPath(artifactPath) != null)
            {
                return new FileInfo(artifactPath).LastWriteTimeUtc;
            }

            var cerSession = DesktopCrashDumpConfigurator.TryResolveCerSessionDirectory(artifactPath);
            if (!string.IsNullOrWhiteSpace(cerSession))
            {
                return new DirectoryInfo(cerSession).LastWriteTimeUtc;
            }

            if (DesktopCrashDumpConfigurator.IsAutoCadCrashLogFile(artifactPath))
            {
                return new FileInfo(artifactPath).LastWriteTimeUtc;
            }

            return DateTime.MinValue;
        }

        private static IReadOnlyList<string> ResolveAutoCadCrashLogPaths(string artifactPath, DateTime anchorUtc)
        {
            if (DesktopCrashDumpConfigurator.IsAutoCadCrashLogFile(artifactPath))
            {
                return new[] { artifactPath };
            }

            return DesktopCrashDumpConfigurator.FindAutoCadCrashLogsNear(anchorUtc, CorrelationWindow);
        }

        private static string ResolveWerDumpPath(string artifactPath)
        {
            return DesktopCrashDumpConfigurator.IsWerDumpFilePath(artifactPath) ? artifactPath : null;
        }

        /// <summary>
        /// Field order matters: BuildArtifactKeysFromLegacyFingerprints reads the dump path at
        /// index 0 and the CER path at index 3.
        /// </summary>
        private static string BuildFingerprint(
            string werDumpPath,
            long werSizeBytes,
            DateTime werLastWriteUtc,
            string cerSessionPath,
            DateTime cerLastWriteUtc,
            IReadOnlyList<string> autoCadCrashLogPaths)
        {
            var autoCadCrashLogToken = string.Join(
                ";",
                (autoCadCrashLogPaths ?? Array.Empty<string>())
                    .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                    .Select(path =>
                    {
                        var info = new FileInfo(path);
                        return $"{path}|{info.Length}|{info.LastWriteTimeUtc.Ticks}";
                    }));

            return string.Join(
                "|",
                werDumpPath ?? string.Empty,
                werSizeBytes,
                werLastWriteUtc.Ticks,
                cerSessionPath ?? string.Empty,
                cerLastWriteUtc.Ticks,
                autoCadCrashLogToken);
        }

        private static DateTime MaxUtc(params DateTime[] values)
        {
            // Starting at MinValue means all-absent inputs give MinValue, the same marker the
            // absent fields use.
            var max = DateTime.MinValue;
            for (var i = 0; i < values.Length; i++)
            {
                if (values[i] > max)
                {
                    max = values[i];
                }
            }

            return max;
        }

        private CrashListenerState LoadState()
        {
            try
            {
                if (!File.Exists(_stateFilePath))
                {
                    return new CrashListenerState();
                }

                var json = File.ReadAllText(_stateFilePath).Trim();
                // The older state format was a plain JSON array of fingerprints. It is converted
                // by deriving artifact keys from each fingerprint, and no incidents or stop time
                // are carried over.
                if (json.StartsWith("[", StringComparison.Ordinal))
                {
                    var legacyFingerprints = JsonConvert.DeserializeObject<List<string>>(json) ?? new List<string>();
                    return new CrashListenerState
                    {
                        Fingerprints = legacyFingerprints,
                        ArtifactKeys = BuildArtifactKeysFromLegacyFingerprints(legacyFingerprints)
                    };
                }

                var state = JsonConvert.DeserializeObject<CrashListenerState>(json) ?? new CrashListenerState();
                // Null lists from partial JSON are replaced, so the incident state never receives
                // null collections.
                state.Fingerprints = state.Fingerprints ?? new List<string>();
                state.ArtifactKeys = state.ArtifactKeys ?? new List<string>();
                state.ProcessedIncidents = state.ProcessedIncidents ?? new List<DesktopCrashProcessedIncident>();
                return state;
            }
            catch
            {
                // Any read or parse failure starts with empty state instead of failing
                // construction.
                return new CrashListenerState();
            }
        }

        private static List<string> BuildArtifactKeysFromLegacyFingerprints(IEnumerable<string> fingerprints)
        {
            var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var fingerprint in fingerprints)
            {
                if (string.IsNullOrWhiteSpace(fingerprint))
                {
                    continue;
                }

                // Example: "D|1024|T|S|..." gives "wer:d" when D ends with .dmp, and "cer:s" when
                // S contains Autodesk\CER\. Both keys are lowercased and de-duplicated
                // case-insensitively.
                var parts = fingerprint.Split('|');
                if (parts.Length >= 1 && parts[0].EndsWith(".dmp", StringComparison.OrdinalIgnoreCase))
                {
                    keys.Add($"wer:{parts[0].ToLowerInvariant()}");
                }

                if (parts.Length >= 4 && parts[3].IndexOf("Autodesk\\CER\\", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    keys.Add($"cer:{parts[3].ToLowerInvariant()}");
                }
            }

            return keys.OrderBy(value => value).ToList();
        }

        /// <summary>
        /// The caller must hold _stateLock. The state is written to a uniquely named temp file
        /// first, and the state file is then swapped in with one Replace or Move.
        /// </summary>
        private void SaveState()
        {
            try
            {
                var directoryPath = Path.GetDirectoryName(_stateFilePath);
                if (!string.IsNullOrWhiteSpace(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                }

                var state = new CrashListenerState
                {
                    Fingerprints = _incidentState.GetProcessedFingerprints(),
                    ArtifactKeys = _incidentState.GetProcessedAnchorKeys(),
                    ProcessedIncidents = _incidentState.GetProcessedIncidents(),
                    LastHostStopUtc = _lastHostStopUtc
                };

                var tempPath = _stateFilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    File.WriteAllText(
                        tempPath,
                        JsonConvert.SerializeObject(state, Formatting.Indented));

                    if (File.Exists(_stateFilePath))
                    {
                        File.Replace(tempPath, _stateFilePath, null);
                    }
                    else
                    {
                        File.Move(tempPath, _stateFilePath);
                    }
                }
                finally
                {
                    // Removes the temp file when writing or swapping failed. After a successful
                    // swap it no longer exists.
                    if (File.Exists(tempPath))
                    {
                        File.Delete(tempPath);
                    }
                }
            }
            catch (Exception ex)
            {
                // Persisting fails quietly. The in-memory state stays current for this run.
                WebView2InitLogger.Instance.LogMessage("[DesktopHost][Crash] Failed to persist crash listener state", ex);
            }
        }

        /// <summary>
        /// Gives the SHA-256 of the UTF-8 text as 64 uppercase hex characters without separators.
        /// </summary>
        private static string ComputeHash(string value)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                var bytes = Encoding.UTF8.GetBytes(value);
                var hash = sha.ComputeHash(bytes);
                return BitConverter.ToString(hash).Replace("-", string.Empty);
            }
        }

        /// <summary>
        /// The JSON shape of the state file. LastHostStopUtc stays MinValue when it is absent from
        /// the file.
        /// </summary>
        private sealed class CrashListenerState
        {
            public List<string> Fingerprints { get; set; } = new List<string>();

            public List<string> ArtifactKeys { get; set; } = new List<string>();

            public List<DesktopCrashProcessedIncident> ProcessedIncidents { get; set; } =
                new List<DesktopCrashProcessedIncident>();

            public DateTime LastHostStopUtc { get; set; }
        }

        public void Dispose()
        {
            // Only the first call proceeds. Later calls, and every IsDisposed check, see the flag
            // set here.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }

            // Cancelled first, so queued gate waits and evaluation delays end before the timers
            // and watchers are torn down.
            _lifetimeCancellation.Cancel();

            lock (_debounceLock)
            {
                _debounceTimer?.Dispose();
                _debounceTimer = null;
            }

            _pollTimer?.Dispose();
            _pollTimer = null;

            lock (_stateLock)
            {
                // Stored so that the next run's backlog pass only considers crashes after this
                // shutdown.
                _lastHostStopUtc = DateTime.UtcNow;
                SaveState();
            }

            if (_werWatcher != null)
            {
                // Raising is switched off before Dispose, so the handlers stop receiving events;
                // any handler still running returns on IsDisposed.
                _werWatcher.EnableRaisingEvents = false;
                _werWatcher.Dispose();
                _werWatcher = null;
            }

            if (_cerWatcher != null)
            {
                _cerWatcher.EnableRaisingEvents = false;
                _cerWatcher.Dispose();
                _cerWatcher = null;
            }

            if (_autoCadLogWatcher != null)
            {
                _autoCadLogWatcher.EnableRaisingEvents = false;
                _autoCadLogWatcher.Dispose();
                _autoCadLogWatcher = null;
            }
        }
    }
}
