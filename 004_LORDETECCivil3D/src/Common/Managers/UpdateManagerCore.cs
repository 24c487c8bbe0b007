/*
 * Downloads, verifies and schedules installation of application updates, with HTTP, UI, process
 * launching, logging and process probing supplied through injected interfaces. A check reads a
 * per-channel JSON manifest, records its identity and decides by semantic-version comparison
 * whether an update exists. A download is written to a per-attempt partial file, checked against
 * the manifest SHA-256 and its Authenticode signer, then renamed to a checksum-based installer
 * name. Installing writes a lease file to the update directory, asks the launcher to run the
 * installer once host processes exit, then quits the application. All shared state sits behind one
 * lock, methods whose names end in Unsafe are called only with that lock held, and a generation
 * counter makes work that a newer check has overtaken discard its result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
namespace LORDETEC.Civil3D.Common.Managers
{
    /// <summary>
    /// Pure logic for checking/downloading/installing updates.
    /// AutoCAD-specific parts are injected via interfaces.
    /// </summary>
    public class UpdateManagerCore
    {
        /// <summary>
        /// Injected collaborators. Every one is required except the process probe, which falls back
        /// to DefaultRunningProcessProbe when none is given.
        /// </summary>
        private readonly IHttpDownloader _downloader;
        private readonly IUpdateUI _ui;
        private readonly IProcessLauncher _launcher;
        private readonly IUpdateLogger _logger;
        private readonly IRunningProcessProbe _runningProcessProbe;

        /// <summary>
        /// Root of the manifest URLs. Each check fetches _baseUrl + "/" + channel + "/latest.json".
        /// </summary>
        private readonly string _baseUrl;
        /// <summary>
        /// Holds installers, partial downloads, prepared-update.json and the scheduled lease and
        /// lock files. Installer paths read back from disk are accepted only when they lie under
        /// this directory.
        /// </summary>
        private readonly string _updateDirectory;
        /// <summary>
        /// Manifest and identity from the most recent successful check. Downloads and preparations
        /// compare their own identity with _latestUpdateIdentity to see whether a newer check has
        /// replaced it.
        /// </summary>
        private UpdateInfo _latestUpdateInfo;
        private UpdateIdentity _latestUpdateIdentity;
        /// <summary>
        /// Task of a check that is still running. Callers who arrive before it completes share it.
        /// </summary>
        private Task<UpdateCheckResult> _inFlightUpdateCheck;
        /// <summary>
        /// Set while the interactive download flow runs, so a second call returns at once.
        /// </summary>
        private bool _isDownloadingUpdate;
        /// <summary>
        /// Number of background preparations in progress, changed with Interlocked outside the
        /// lock. DownloadStarted fires when it goes from 0 to 1, and OnDownloadEndedOrCancelled
        /// fires when it returns to 0.
        /// </summary>
        private int _backgroundPreparationCount;
        /// <summary>
        /// Raised by a changed manifest, a no-update result, a new preparation or a reset, each of
        /// which makes earlier work stale. A download keeps the value it saw at its start and
        /// publishes only if that value is unchanged. For example, a preparation that saw 4 is
        /// discarded if a check raised the counter to 5 meanwhile.
        /// </summary>
        private long _preparationGeneration;
        /// <summary>
        /// In-memory mirror of the lease file, refreshed by ReconcileScheduledUpdateLeaseUnsafe.
        /// While it is set, no new download or preparation starts and IsUpdatePreparedUnsafe
        /// reports false.
        /// </summary>
        private bool _isInstallerScheduled;
        /// <summary>
        /// Scheduled path, identity and lease id mirror the lease file. The lease id lets each flow
        /// remove only the lease it created itself.
        /// </summary>
        private string _scheduledInstallerPath;
        private UpdateIdentity _scheduledUpdateIdentity;
        private string _scheduledLeaseId;
        /// <summary>
        /// A verified installer kept for a later install. The three prepared fields are set and
        /// cleared together and are also persisted to prepared-update.json.
        /// </summary>
        private string _preparedInstallerPath;
        private UpdateInfo _preparedUpdateInfo;
        private UpdateIdentity _preparedUpdateIdentity;
        /// <summary>
        /// The interactive flow raises the end event in its finally even when it returns before
        /// DownloadStarted was raised. Background preparations raise the start event only for the
        /// first of overlapping runs and the end event only for the last.
        /// </summary>
        public event Action DownloadStarted;
        public event Action OnDownloadEndedOrCancelled;
        /// <summary>
        /// Guards every mutable field and both path sets. Only _backgroundPreparationCount is
        /// changed outside it, using Interlocked.
        /// </summary>
        private readonly object _updateStateSync = new object();
        /// <summary>
        /// Process names passed to the launcher for the install-on-next-close choice. The scheduler
        /// waits for these processes to exit before running the installer.
        /// </summary>
        private static readonly string[] Civil3dProcessNames = { "acad", "civil3d" };
        /// <summary>
        /// A lease older than this counts as expired, unless the scheduler still holds the lock
        /// file.
        /// </summary>
        private static readonly TimeSpan ScheduledUpdateLeaseMaxAge = TimeSpan.FromHours(6);
        /// <summary>
        /// Files written more recently than this are never pruned, because the in-memory path sets
        /// below only know this instance's own downloads and installers.
        /// </summary>
        private static readonly TimeSpan ForeignInstallerGracePeriod = TimeSpan.FromMinutes(15);
        /// <summary>
        /// Partial files that are being written right now, which pruning skips. The set ignores
        /// case to match Windows path comparison.
        /// </summary>
        private readonly HashSet<string> _activePartialDownloadPaths = new HashSet<string>(
            StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Installers this instance has published. Pruning skips them until they are deleted or
        /// reset.
        /// </summary>
        private readonly HashSet<string> _activeInstallerPaths = new HashSet<string>(
            StringComparer.OrdinalIgnoreCase);

        public UpdateManagerCore(
            IHttpDownloader downloader,
            IUpdateUI ui,
            IProcessLauncher launcher,
            IUpdateLogger logger,
            string baseUrl,
            string updateDirectory = null,
            IRunningProcessProbe runningProcessProbe = null)
        {
            // A null collaborator or base URL throws before any file is touched.
            _downloader = downloader ?? throw new ArgumentNullException(nameof(downloader));
            _ui = ui ?? throw new ArgumentNullException(nameof(ui));
            _launcher = launcher ?? throw new ArgumentNullException(nameof(launcher));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _runningProcessProbe = runningProcessProbe ?? new DefaultRunningProcessProbe();
            _baseUrl = baseUrl ?? throw new ArgumentNullException(nameof(baseUrl));
            // Without a directory, a fresh temp folder with a new GUID name is used, so state left
            // by another instance (lease, prepared state, installers) is never seen. Passing a
            // fixed directory is what lets that state carry over between runs.
            _updateDirectory = string.IsNullOrWhiteSpace(updateDirectory)
                ? Path.Combine(Path.GetTempPath(), "CFBUpdates", Guid.NewGuid().ToString("N"))
                : Path.GetFullPath(updateDirectory);

            // Loads any lease left by an earlier run, so IsInstallerScheduled is correct from the
            // start. The lock is taken here because the reconcile method expects it to be held.
            lock (_updateStateSync)
            {
                ReconcileScheduledUpdateLeaseUnsafe();
            }
        }

        /// <summary>Latest manifest observed by CheckForUpdatesAsync.</summary>
        internal UpdateInfo LatestUpdateInfo
        {
            get
            {
                lock (_updateStateSync)
                {
                    return _latestUpdateInfo;
                }
            }
        }

        internal bool IsInstallerScheduled
        {
            get
            {
                lock (_updateStateSync)
                {
                    // Reconciles before answering, so reading this property can delete an expired,
                    // abandoned or malformed lease file and clear prepared state.
                    ReconcileScheduledUpdateLeaseUnsafe();
                    return _isInstallerScheduled;
                }
            }
        }

        internal bool IsUpdateScheduledFor(UpdateIdentity expectedUpdate)
        {
            lock (_updateStateSync)
            {
                ReconcileScheduledUpdateLeaseUnsafe();
                // True only when a live lease exists and its identity equals the argument. A null
                // argument gives false.
                return _isInstallerScheduled
                    && expectedUpdate != null
                    && _scheduledUpdateIdentity != null
                    && _scheduledUpdateIdentity.Equals(expectedUpdate);
            }
        }

        /// <summary>
        /// Set when a lease is persisted, and reset to Cancel when scheduling fails. The getter
        /// takes no lock.
        /// </summary>
        internal UpdateInstallChoice LastScheduledInstallChoice { get; private set; }

        /// <summary>True when a verified installer was downloaded and is ready to apply on close.</summary>
        internal bool IsUpdatePrepared
        {
            get
            {
                lock (_updateStateSync)
                {
                    ReconcileScheduledUpdateLeaseUnsafe();
                    // Reports false while an installer is scheduled, even if the prepared fields
                    // are still set.
                    return IsUpdatePreparedUnsafe();
                }
            }
        }

        internal UpdateIdentity LatestUpdateIdentity
        {
            get
            {
                lock (_updateStateSync)
                {
                    return _latestUpdateIdentity;
                }
            }
        }

        internal bool IsUpdatePreparedFor(UpdateIdentity expectedUpdate)
        {
            lock (_updateStateSync)
            {
                ReconcileScheduledUpdateLeaseUnsafe();
                // True only when the prepared installer still exists on disk and its identity
                // equals the argument.
                return IsUpdatePreparedForUnsafe(expectedUpdate);
            }
        }

        internal string PreparedInstallerPath
        {
            get
            {
                lock (_updateStateSync)
                {
                    ReconcileScheduledUpdateLeaseUnsafe();
                    // This can return a path whose file has since been deleted.
                    // IsUpdatePreparedFor also checks that the file exists.
                    return _preparedInstallerPath;
                }
            }
        }

        /// <summary>
        /// Deduplicates checks: while one is running, every caller gets the same task, even with a
        /// different channel, version or silent flag. The task is created under the lock, so two
        /// racing callers cannot start two checks, and the next call after completion starts a new
        /// one.
        /// </summary>
        public Task<UpdateCheckResult> CheckForUpdatesAsync(string channel, string currentVersion, bool silent = false)
        {
            lock (_updateStateSync)
            {
                if (_inFlightUpdateCheck != null && !_inFlightUpdateCheck.IsCompleted)
                    return _inFlightUpdateCheck;

                _inFlightUpdateCheck = RunUpdateCheckAsync(channel, currentVersion, silent);
                return _inFlightUpdateCheck;
            }
        }

        /// <summary>
        /// Fetches and records the manifest, invalidates stale preparation, restores a prepared
        /// installer from disk when the update is still wanted, and prunes the cache. No exception
        /// escapes: a failure becomes a result with a null version, and the user is told only when
        /// the check is not silent.
        /// </summary>
        private async Task<UpdateCheckResult> RunUpdateCheckAsync(
            string channel,
            string currentVersion,
            bool silent)
        {
            var checkStopwatch = Stopwatch.StartNew();
            try
            {
                _logger.LogMessage("Checking for updates...");

                // For example, channel "stable" fetches _baseUrl + "/stable/latest.json".
                string manifestUrl = $"{_baseUrl}/{channel}/latest.json";
                string json = await _downloader.GetStringAsync(manifestUrl);
                var updateInfo = JsonConvert.DeserializeObject<UpdateInfo>(json);
                // Empty text or a JSON null deserializes to null and is treated as a failed check.
                if (updateInfo == null)
                    throw new InvalidOperationException("The update manifest was empty.");
                var identity = UpdateIdentity.From(channel, updateInfo);
                // Compared before the lock is taken, since parsing and logging need no shared
                // state.
                bool updateAvailable = IsUpdateAvailable(currentVersion, updateInfo.Version);

                lock (_updateStateSync)
                {
                    ReconcileScheduledUpdateLeaseUnsafe();
                    // On the first check there is no previous identity, so the identity counts as
                    // changed.
                    bool hadPreviousIdentity = _latestUpdateIdentity != null;
                    bool manifestIdentityChanged = !hadPreviousIdentity
                        || !identity.Equals(_latestUpdateIdentity);

                    _latestUpdateInfo = updateInfo;
                    _latestUpdateIdentity = identity;

                    // A changed manifest or a no-update result bumps the generation, which makes
                    // any running preparation stale. Prepared state is cleared too, except on the
                    // very first check with an update available, where the state file on disk may
                    // still belong to this identity and is left for TryRestorePreparedUpdate.
                    if (manifestIdentityChanged || !updateAvailable)
                    {
                        _preparationGeneration++;

                        if (hadPreviousIdentity || !updateAvailable)
                            ClearPreparedUpdateUnsafe();
                    }
                }

                if (updateAvailable)
                {
                    // Takes the lock itself. It reloads prepared-update.json only if the file
                    // matches this identity and still passes full validation.
                    TryRestorePreparedUpdate(identity);

                    lock (_updateStateSync)
                    {
                        // Pruning runs after the restore, so a restored installer path protects
                        // its file from deletion.
                        PruneUpdateCacheUnsafe();
                    }

                    _logger.LogMessage($"Update available: {updateInfo.Version} (current: {currentVersion})");
                    return new UpdateCheckResult(true, updateInfo.Version);
                }

                lock (_updateStateSync)
                {
                    PruneUpdateCacheUnsafe();
                }

                _logger.LogMessage("Up to date. Current: v" + currentVersion + ", Latest: " + updateInfo.Version);

                // A silent check that finds no update only logs.
                if (!silent)
                {
                    _ui.ShowNoUpdatesAvailable(currentVersion);
                }
                return new UpdateCheckResult(false, updateInfo.Version);
            }
            catch (Exception ex)
            {
                _logger.LogException("Update check failed", ex);
                if (!silent)
                {
                    _ui.ShowError("Could not check for updates.\n" + ex.GetType().Name + ": " + ex.Message);
                }
                // A null latest version tells a failed check apart from an up-to-date one.
                return new UpdateCheckResult(false, null);
            }
            finally
            {
                // The duration is logged whether the check succeeded, failed or returned early.
                checkStopwatch.Stop();
                _logger.LogMessage(
                    $"Update check complete: durationMs={checkStopwatch.ElapsedMilliseconds}");
            }
        }

        /// <summary>
        /// Downloads, verifies, and schedules installation when the process exits.
        /// Shows Install Now / Install on Next Close / Cancel.
        /// </summary>
        [Obsolete("Use DownloadAndPrepareUpdateAsync followed by InstallPreparedUpdateAsync.")]
        public async Task DownloadAndInstallUpdateAsync()
        {
            UpdateInfo updateInfo;
            // These locals steer the finally block. partialPublished keeps a partial file that has
            // already been renamed, ownsDownload limits clearing _isDownloadingUpdate to the call
            // that set it, and scheduleSucceeded decides whether a later failure keeps the lease.
            bool installerScheduledThisRun = false;
            string attemptId = Guid.NewGuid().ToString("N");
            string partialInstallerPath = null;
            bool partialPublished = false;
            bool ownsDownload = false;
            bool scheduleSucceeded = false;
            string scheduledLeaseId = null;
            UpdateIdentity updateIdentity;
            long preparationGeneration;

            try
            {
                lock (_updateStateSync)
                {
                    ReconcileScheduledUpdateLeaseUnsafe();
                    // Only one interactive download runs at a time, and none once an installer is
                    // scheduled. Such a call returns without raising either event, because
                    // ownsDownload is still false.
                    if (_isDownloadingUpdate || _isInstallerScheduled)
                        return;

                    _isDownloadingUpdate = true;
                    ownsDownload = true;
                    // Manifest, identity and generation are read together, so the later staleness
                    // check compares against what this attempt started from.
                    updateInfo = _latestUpdateInfo;
                    updateIdentity = _latestUpdateIdentity;
                    preparationGeneration = _preparationGeneration;
                }

                // No check has completed yet. The finally block still clears the flag and raises
                // OnDownloadEndedOrCancelled.
                if (updateInfo == null || updateIdentity == null)
                    return;

                UpdateInstallChoice installChoice = await _ui.AskInstallChoiceAsync(
                    updateInfo.Version, updateInfo.ReleaseNotes);

                // Cancel changes nothing on disk. The finally still clears the download flag and
                // raises the end event.
                if (installChoice == UpdateInstallChoice.Cancel)
                {
                    _logger.LogMessage($"Update installation deferred by user: attemptId={attemptId}");
                    return;
                }

                DownloadStarted?.Invoke();
                _logger.LogMessage(
                    $"Downloading update: attemptId={attemptId}, url={updateInfo.DownloadUrl}");
                var downloadStopwatch = Stopwatch.StartNew();

                Directory.CreateDirectory(_updateDirectory);

                // The download goes to a per-attempt partial name beside the final checksum-based
                // path. A failed or concurrent attempt therefore never leaves a half-written file
                // under the name that validation and scheduling use.
                string installerPath = GetInstallerPath(updateIdentity);
                partialInstallerPath = GetPartialInstallerPath(updateIdentity, attemptId);
                // Registered before writing starts, so a concurrent prune cannot delete the file
                // mid-download.
                RegisterPartialDownload(partialInstallerPath);

                _ui.ShowDownloadProgress(updateInfo.Version, 0, null);
                await _downloader.DownloadFileAsync(updateInfo.DownloadUrl, partialInstallerPath, (downloadedBytes, totalBytes) =>
                {
                    _ui.ShowDownloadProgress(updateInfo.Version, downloadedBytes, totalBytes);
                });
                downloadStopwatch.Stop();

                // The size for the log is read from disk, not taken from the progress callback.
                long downloadedBytes = new FileInfo(partialInstallerPath).Length;
                _logger.LogMessage(
                    $"Download complete: attemptId={attemptId}, path={partialInstallerPath}, bytes={downloadedBytes}, durationMs={downloadStopwatch.ElapsedMilliseconds}");

                _ui.ShowUpdateStatus("Verifying download…");
                var validationStopwatch = Stopwatch.StartNew();
                // The partial file is validated before it is renamed, so a file that fails the
                // checksum or signature check never reaches the installer name. The failure throws
                // into the catch below, and the finally deletes the partial.
                ValidateDownloadedInstaller(
                    partialInstallerPath,
                    updateInfo,
                    updateIdentity);
                validationStopwatch.Stop();

                _logger.LogMessage(
                    $"Installer validation complete: attemptId={attemptId}, durationMs={validationStopwatch.ElapsedMilliseconds}");

                _ui.ShowUpdateStatus(
                    installChoice == UpdateInstallChoice.InstallOnNextClose
                        ? "Scheduling update for when Civil 3D closes…"
                        : "Preparing installation…");

                _ui.FocusMainWindow();

                lock (_updateStateSync)
                {
                    // If a newer check changed the identity or generation, or a lease appeared,
                    // during the download, this result is dropped. The return still runs the
                    // finally, which deletes the partial.
                    if (!IsPreparationCurrentUnsafe(preparationGeneration, updateIdentity))
                    {
                        _logger.LogMessage(
                            $"Discarding superseded interactive update: attemptId={attemptId}, identity={updateIdentity}");
                        return;
                    }

                    // Renaming inside the lock keeps publishing and lease creation from
                    // interleaving with pruning or the other flows.
                    PublishDownloadedInstallerUnsafe(partialInstallerPath, installerPath);
                    partialPublished = true;

                    if (!installerScheduledThisRun)
                    {
                        try
                        {
                            // The lease is written before the scheduler is launched. Because it is
                            // created exclusively, an existing lease file makes this throw into
                            // the catch below.
                            scheduledLeaseId = PersistScheduledUpdateLeaseUnsafe(
                                updateIdentity,
                                installerPath);
                            installerScheduledThisRun = true;
                            LastScheduledInstallChoice = installChoice;
                            int schedulerProcessId;
                            int waitForProcessId = 0;
                            // Install-on-next-close waits for the named host processes and passes
                            // 0 as the wait id. Install-now waits only for this process id, and
                            // the application quits further down.
                            if (installChoice == UpdateInstallChoice.InstallOnNextClose)
                            {
                                schedulerProcessId = _launcher.ScheduleLaunchAfterProcessesExit(
                                    installerPath,
                                    updateIdentity,
                                    Civil3dProcessNames,
                                    scheduledLeaseId);
                            }
                            else
                            {
                                waitForProcessId = _launcher.CurrentProcessId;
                                schedulerProcessId = _launcher.SchedulePostExitLaunch(
                                    installerPath,
                                    updateIdentity,
                                    waitForProcessId,
                                    scheduledLeaseId);
                            }

                            // Stamps the scheduler's process id into the lease, so a later
                            // reconcile can tell a live scheduler from an abandoned lease. A
                            // non-positive id skips the stamp.
                            RecordSchedulerProcessUnsafe(
                                scheduledLeaseId,
                                schedulerProcessId,
                                waitForProcessId);
                            scheduleSucceeded = true;
                            // Once scheduled, the prepared-state file is removed so a later
                            // restore does not offer the same installer again. The installer file
                            // stays for the scheduler.
                            DeletePreparedUpdateStateUnsafe();
                            installerScheduledThisRun = true;
                            _logger.LogMessage($"Installer scheduled: attemptId={attemptId}, choice={installChoice}");
                        }
                        catch (Exception schedulingEx)
                        {
                            // Removes only the lease this attempt wrote, then opens the installer
                            // folder so the user can run the installer by hand.
                            ClearScheduledUpdateLeaseUnsafe(scheduledLeaseId);
                            scheduledLeaseId = null;
                            installerScheduledThisRun = false;
                            LastScheduledInstallChoice = UpdateInstallChoice.Cancel;
                            _logger.LogMessage("Installer scheduling failed: attemptId=" + attemptId + ", error=" + schedulingEx.Message);

                            try
                            {
                                Process.Start(new ProcessStartInfo
                                {
                                    FileName = Path.GetDirectoryName(installerPath),
                                    UseShellExecute = true
                                });
                            }
                            catch (Exception folderEx)
                            {
                                _logger.LogMessage("Failed to open installer folder: " + folderEx.Message);
                            }

                            _ui.ShowError(
                                "The automatic updater could not be launched due to a system policy restriction.\n\n" +
                                "The installer folder has been opened - please run the installer manually, then restart Civil 3D.\n\n" +
                                "Folder: " + Path.GetDirectoryName(installerPath));
                            // Returns from inside the lock. The finally still runs, and because
                            // the installer was already published it stays on disk.
                            return;
                        }
                    }
                }

                // The application keeps running; the scheduler launches the installer once the
                // host processes exit.
                if (installChoice == UpdateInstallChoice.InstallOnNextClose)
                {
                    _ui.ShowInstallScheduled(updateInfo.Version);
                    return;
                }

                _logger.LogMessage("Shutting down for update: attemptId=" + attemptId);
                // Logs are flushed before quitting, since the process may end before buffered
                // messages are written.
                _logger.FlushLogBuffer();
                _launcher.QuitApplication();
            }
            catch (Exception ex)
            {
                _logger.LogException("Update install failed: attemptId=" + attemptId, ex);
                _ui.ShowError(
                    "Update failed at download/install step.\n" +
                    ex.GetType().Name + ": " + ex.Message);

                // A failure after scheduling, such as while quitting, leaves the lease in place so
                // the scheduler still runs the installer.
                if (scheduleSucceeded)
                {
                    _logger.LogMessage(
                        "Update process shutdown failed after scheduling; preserving installer lease: attemptId=" +
                        attemptId);
                }
            }
            finally
            {
                // The partial file is deleted on every path except a successful publish, after
                // which it no longer exists under that name.
                if (!partialPublished)
                    DeletePartialDownload(partialInstallerPath);

                UnregisterPartialDownload(partialInstallerPath);

                if (ownsDownload)
                {
                    lock (_updateStateSync)
                    {
                        _isDownloadingUpdate = false;
                    }

                    OnDownloadEndedOrCancelled?.Invoke();
                }
            }
        }

        /// <summary>
        /// Downloads and verifies the installer for the given identity in the background and
        /// records it as prepared, without scheduling anything; InstallPreparedUpdateAsync
        /// schedules it later. The checks under the lock answer without downloading when there is
        /// no identity, a lease exists, a newer check superseded the identity, or the update is
        /// already prepared. Failures after the download starts are logged and rethrown.
        /// </summary>
        public async Task<UpdateInstallOutcome> DownloadAndPrepareUpdateAsync(UpdateIdentity expectedUpdate)
        {
            UpdateInfo updateInfo;
            long preparationGeneration;

            lock (_updateStateSync)
            {
                ReconcileScheduledUpdateLeaseUnsafe();
                if (expectedUpdate == null || _latestUpdateIdentity == null)
                    return UpdateInstallOutcome.NoUpdateIdentity;

                if (_isInstallerScheduled)
                    return UpdateInstallOutcome.AlreadyScheduled;

                if (!expectedUpdate.Equals(_latestUpdateIdentity))
                    return UpdateInstallOutcome.Superseded;

                if (IsUpdatePreparedForUnsafe(expectedUpdate))
                    return UpdateInstallOutcome.Succeeded;

                // Starting a preparation bumps the generation, so an older preparation that is
                // still running finds itself superseded when it tries to publish.
                _preparationGeneration++;
                preparationGeneration = _preparationGeneration;

                // Prepared state at this point belongs to another identity, because the
                // same-identity case returned above, so it is discarded.
                if (IsUpdatePreparedUnsafe())
                    ClearPreparedUpdateUnsafe();

                updateInfo = _latestUpdateInfo;
                if (updateInfo == null)
                    return UpdateInstallOutcome.NoUpdateIdentity;
            }

            string attemptId = Guid.NewGuid().ToString("N");
            string partialInstallerPath = null;
            bool partialPublished = false;

            try
            {
                // A counter rather than a flag, so overlapping preparations raise DownloadStarted
                // only for the first and the end event only for the last.
                if (Interlocked.Increment(ref _backgroundPreparationCount) == 1)
                    DownloadStarted?.Invoke();

                _logger.LogMessage(
                    $"Preparing update in background: attemptId={attemptId}, identity={expectedUpdate}");

                Directory.CreateDirectory(_updateDirectory);
                string installerPath = GetInstallerPath(expectedUpdate);
                partialInstallerPath = GetPartialInstallerPath(expectedUpdate, attemptId);
                RegisterPartialDownload(partialInstallerPath);

                _ui.ShowDownloadProgress(updateInfo.Version, 0, null);
                // Downloads from the identity's URL. ValidateDownloadedInstaller later requires
                // that URL to equal updateInfo.DownloadUrl.
                await _downloader.DownloadFileAsync(
                    expectedUpdate.DownloadUrl,
                    partialInstallerPath,
                    (downloadedBytes, totalBytes) =>
                        _ui.ShowDownloadProgress(updateInfo.Version, downloadedBytes, totalBytes));

                _ui.ShowUpdateStatus("Verifying download…");
                // Checked before validation, so hashing and the signature check are skipped for a
                // download that is already stale.
                lock (_updateStateSync)
                {
                    if (!IsPreparationCurrentUnsafe(preparationGeneration, expectedUpdate))
                    {
                        _logger.LogMessage(
                            $"Discarding superseded background update: attemptId={attemptId}, identity={expectedUpdate}");
                        return UpdateInstallOutcome.Superseded;
                    }
                }

                ValidateDownloadedInstaller(partialInstallerPath, updateInfo, expectedUpdate);

                // Checked again after validation, since a new check may have run while the file
                // was being hashed. Publishing and recording happen in the same lock block, so
                // nothing can interleave between them.
                lock (_updateStateSync)
                {
                    if (!IsPreparationCurrentUnsafe(preparationGeneration, expectedUpdate))
                    {
                        _logger.LogMessage(
                            $"Discarding superseded background update after validation: attemptId={attemptId}, identity={expectedUpdate}");
                        return UpdateInstallOutcome.Superseded;
                    }

                    PublishDownloadedInstallerUnsafe(partialInstallerPath, installerPath);
                    partialPublished = true;
                    // The state file is written before the in-memory fields are set, so a failing
                    // write leaves those fields unset.
                    PersistPreparedUpdateUnsafe(expectedUpdate, updateInfo, installerPath);
                    _preparedInstallerPath = installerPath;
                    _preparedUpdateInfo = updateInfo;
                    _preparedUpdateIdentity = expectedUpdate;
                }
                _logger.LogMessage(
                    $"Background update ready: attemptId={attemptId}, path={installerPath}, bytes={new FileInfo(installerPath).Length}");

                return UpdateInstallOutcome.Succeeded;
            }
            catch (Exception ex)
            {
                lock (_updateStateSync)
                {
                    // Cleared only if this attempt is still current, so an older attempt's failure
                    // cannot wipe a newer preparation's result.
                    if (IsPreparationCurrentUnsafe(preparationGeneration, expectedUpdate))
                        ClearPreparedUpdateUnsafe();
                }

                _logger.LogException("Background update preparation failed: attemptId=" + attemptId, ex);
                throw;
            }
            finally
            {
                // Superseded, failed and cancelled attempts leave no partial file. A published
                // attempt's partial was already renamed.
                if (!partialPublished)
                    DeletePartialDownload(partialInstallerPath);

                UnregisterPartialDownload(partialInstallerPath);

                if (Interlocked.Decrement(ref _backgroundPreparationCount) == 0)
                    OnDownloadEndedOrCancelled?.Invoke();
            }
        }

        /// <summary>
        /// Schedules the prepared installer to run after this process exits, then quits the
        /// application. The method runs synchronously and wraps its results in completed tasks, so
        /// exceptions reach the caller directly rather than through the returned task.
        /// </summary>
        public Task<UpdateInstallOutcome> InstallPreparedUpdateAsync(UpdateIdentity expectedUpdate)
        {
            string installerPath;
            UpdateInfo updateInfo;
            long preparationGeneration;

            lock (_updateStateSync)
            {
                ReconcileScheduledUpdateLeaseUnsafe();
                if (_isInstallerScheduled)
                    return Task.FromResult(UpdateInstallOutcome.AlreadyScheduled);

                // Explains why nothing is ready: no identity, the prepared file is gone from disk,
                // or nothing is prepared for this identity.
                if (!IsUpdatePreparedForUnsafe(expectedUpdate))
                    return Task.FromResult(DescribeMissingPreparationUnsafe(expectedUpdate));

                // Values are read under the lock because the first validation below runs without
                // it.
                preparationGeneration = _preparationGeneration;
                installerPath = _preparedInstallerPath;
                updateInfo = _preparedUpdateInfo;
            }

            string attemptId = Guid.NewGuid().ToString("N");
            bool scheduleSucceeded = false;
            string scheduledLeaseId = null;

            try
            {
                _ui.ShowUpdateStatus("Preparing installation…");
                // The first full validation runs outside the lock, so hashing a large installer
                // does not block other callers.
                ValidateDownloadedInstaller(installerPath, updateInfo, expectedUpdate);

                lock (_updateStateSync)
                {
                    if (_isInstallerScheduled)
                        return Task.FromResult(UpdateInstallOutcome.AlreadyScheduled);

                    if (!IsPreparationCurrentUnsafe(preparationGeneration, expectedUpdate))
                        return Task.FromResult(UpdateInstallOutcome.Superseded);

                    // The prepared installer must still be at the path that was just validated. A
                    // preparation that ran in between gives the caller a not-prepared answer
                    // instead.
                    if (!IsUpdatePreparedForUnsafe(expectedUpdate) ||
                        !string.Equals(
                            installerPath,
                            _preparedInstallerPath,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        return Task.FromResult(
                            DescribeMissingPreparationUnsafe(expectedUpdate));
                    }

                    // Validated again under the lock, just before the lease is written. Between
                    // this check and scheduling, no other flow of this instance can replace or
                    // clear the file.
                    ValidateDownloadedInstaller(installerPath, updateInfo, expectedUpdate);

                    scheduledLeaseId = PersistScheduledUpdateLeaseUnsafe(expectedUpdate, installerPath);
                    LastScheduledInstallChoice = UpdateInstallChoice.InstallNow;
                    // The scheduler waits for this process id to exit before it launches the
                    // installer.
                    int appProcessId = _launcher.CurrentProcessId;
                    int schedulerProcessId = _launcher.SchedulePostExitLaunch(
                        installerPath,
                        expectedUpdate,
                        appProcessId,
                        scheduledLeaseId);
                    RecordSchedulerProcessUnsafe(
                        scheduledLeaseId,
                        schedulerProcessId,
                        appProcessId);
                    scheduleSucceeded = true;
                    DeletePreparedUpdateStateUnsafe();
                }

                _logger.LogMessage(
                    $"Prepared installer scheduled: attemptId={attemptId}, version={updateInfo.Version}, path={installerPath}");

                _logger.FlushLogBuffer();
                // Called after the lock is released. If quitting throws, the catch keeps the lease
                // because scheduleSucceeded is already true.
                _launcher.QuitApplication();
                return Task.FromResult(UpdateInstallOutcome.Succeeded);
            }
            catch (Exception ex)
            {
                lock (_updateStateSync)
                {
                    if (!scheduleSucceeded)
                    {
                        // Runs only when scheduling did not complete. With a null lease id this
                        // resets just the in-memory fields and leaves the file alone.
                        ClearScheduledUpdateLeaseUnsafe(scheduledLeaseId);
                        LastScheduledInstallChoice = UpdateInstallChoice.Cancel;
                    }
                }

                _logger.LogException("Prepared installer scheduling failed: attemptId=" + attemptId, ex);
                throw;
            }
        }

        /// <summary>
        /// True only when both strings parse and latest is strictly greater; unparseable input or
        /// any exception gives false. For example, current "v1.2.9" and latest "1.3.0-rc.1" give
        /// true. Latest "1.3.0-rc.1" against current "1.3.0" gives false, because a pre-release
        /// ranks below its stable version.
        /// </summary>
        public bool IsUpdateAvailable(string currentVersion, string latestVersion)
        {
            try
            {
                if (!SemanticVersion.TryParse(currentVersion, out var current) ||
                    !SemanticVersion.TryParse(latestVersion, out var latest))
                {
                    _logger.LogMessage(
                        $"Version comparison failed: current='{currentVersion}', latest='{latestVersion}'");
                    return false;
                }

                bool updateAvailable = latest.CompareTo(current) > 0;
                _logger.LogMessage($"Version check: current={current}, latest={latest}, update={updateAvailable}");
                return updateAvailable;
            }
            catch (Exception ex)
            {
                _logger.LogException("Version comparison failed", ex);
                return false;
            }
        }

        /// <summary>
        /// Action identifier passed to WinVerifyTrust to select the policy that
        /// VerifyAuthenticodeSignature uses.
        /// </summary>
        private static readonly Guid WinTrustActionGenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        [DllImport("wintrust.dll", EntryPoint = "WinVerifyTrust", ExactSpelling = true, SetLastError = true)]
        private static extern uint WinVerifyTrust(
            IntPtr windowHandle,
            [MarshalAs(UnmanagedType.LPStruct)] Guid actionIdentifier,
            IntPtr trustData);

        /// <summary>
        /// Native layouts for WinVerifyTrust. Field order and sequential layout must match the
        /// Windows structures, and StructSize is taken from Marshal.SizeOf so it fits the running
        /// process's pointer width.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustFileInfo
        {
            internal uint StructSize;
            internal IntPtr FilePath;
            internal IntPtr FileHandle;
            internal IntPtr KnownSubject;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustData
        {
            internal uint StructSize;
            internal IntPtr PolicyCallbackData;
            internal IntPtr SipClientData;
            internal WinTrustUiChoice UiChoice;
            internal WinTrustRevocationChecks RevocationChecks;
            internal WinTrustUnionChoice UnionChoice;
            internal IntPtr FileInfo;
            internal WinTrustStateAction StateAction;
            internal IntPtr StateData;
            internal IntPtr UrlReference;
            internal WinTrustProviderFlags ProviderFlags;
            internal uint UiContext;
        }

        /// <summary>
        /// Declares only the values this code passes: no UI, no revocation checking, a file subject
        /// and no retained verifier state.
        /// </summary>
        private enum WinTrustUiChoice : uint { None = 2 }
        private enum WinTrustRevocationChecks : uint { None = 0 }
        private enum WinTrustUnionChoice : uint { File = 1 }
        private enum WinTrustStateAction : uint { Ignore = 0 }
        [Flags]
        private enum WinTrustProviderFlags : uint { None = 0 }

        /// <summary>
        /// Runs every check an installer must pass before it is published, restored or scheduled,
        /// throwing on the first failure. The checks are: metadata present, file exists, identity
        /// matches the metadata by version and URL, manifest checksum well formed, file hash equal
        /// to it, then the signature and signer. Cheap checks come first, so a wrong file is
        /// rejected before any hashing or native call.
        /// </summary>
        private void ValidateDownloadedInstaller(
            string installerPath,
            UpdateInfo updateInfo,
            UpdateIdentity expectedUpdate)
        {
            if (updateInfo == null)
                throw new InvalidOperationException("Update metadata is unavailable.");

            if (!File.Exists(installerPath))
                throw new FileNotFoundException("Downloaded installer file was not created.", installerPath);

            if (expectedUpdate == null ||
                !string.Equals(expectedUpdate.Version, updateInfo.Version, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(expectedUpdate.DownloadUrl, updateInfo.DownloadUrl, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("The prepared update identity no longer matches its metadata.");
            }

            if (!IsValidSha256(expectedUpdate.Sha256))
            {
                throw new InvalidOperationException(
                    "The update manifest did not contain a valid installer SHA-256 checksum.");
            }

            // ComputeSha256 returns uppercase hex and the manifest may use either case, hence the
            // case-insensitive comparison.
            string actualSha256 = ComputeSha256(installerPath);
            if (!string.Equals(actualSha256, expectedUpdate.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Downloaded installer checksum did not match the update manifest.");

            ValidateAuthenticodeSignature(installerPath, expectedUpdate);
        }

        /// <summary>
        /// Brings the in-memory lease fields in line with the lease file, which the scheduler also
        /// reads. A lease file that is invalid, lacks its installer, has expired or has been
        /// abandoned is deleted and the fields are reset; a valid one is loaded. When the lease
        /// this instance had marked as scheduled is gone, prepared state is cleared as well.
        /// </summary>
        private void ReconcileScheduledUpdateLeaseUnsafe()
        {
            bool wasScheduled = _isInstallerScheduled;
            string leasePath = GetScheduledUpdateLeasePath();
            if (!File.Exists(leasePath))
            {
                if (wasScheduled)
                {
                    ResetScheduledUpdateLeaseUnsafe();
                    ClearPreparedUpdateUnsafe();
                }
                return;
            }

            try
            {
                string json = File.ReadAllText(leasePath);
                var state = JsonConvert.DeserializeObject<ScheduledUpdateLease>(json);
                // The installer path must lie in the update directory and equal the checksum-based
                // name for the lease's identity, so a lease can only name the file its identity
                // maps to. A default ScheduledAtUtc means the timestamp was missing from the JSON.
                if (state == null ||
                    state.Identity == null ||
                    string.IsNullOrWhiteSpace(state.InstallerPath) ||
                    !IsPathUnderUpdateDirectory(state.InstallerPath) ||
                    !string.Equals(
                        Path.GetFullPath(state.InstallerPath),
                        Path.GetFullPath(GetInstallerPath(state.Identity)),
                        StringComparison.OrdinalIgnoreCase) ||
                    string.IsNullOrWhiteSpace(state.LeaseId) ||
                    state.ScheduledAtUtc == default(DateTime))
                {
                    DeleteFileIfExists(leasePath);
                    ResetScheduledUpdateLeaseUnsafe();
                    if (wasScheduled)
                        ClearPreparedUpdateUnsafe();
                    return;
                }

                // A lease whose installer is gone is dropped.
                if (!File.Exists(state.InstallerPath))
                {
                    DeleteFileIfExists(leasePath);
                    ResetScheduledUpdateLeaseUnsafe();
                    if (wasScheduled)
                        ClearPreparedUpdateUnsafe();
                    return;
                }

                // Unlike the abandoned case below, an expired lease also deletes the installer it
                // names.
                if (IsScheduledLeaseExpiredUnsafe(state))
                {
                    DeleteFileIfExists(state.InstallerPath);
                    DeleteFileIfExists(leasePath);
                    ResetScheduledUpdateLeaseUnsafe();
                    if (wasScheduled)
                        ClearPreparedUpdateUnsafe();
                    _logger.LogMessage("Expired abandoned scheduled update lease: leaseId=" +
                        state.LeaseId + ", path=" + state.InstallerPath);
                    return;
                }

                // The recorded scheduler is no longer running and the lock file is free, so no
                // process will run the installer. The lease is removed, but the installer stays
                // for pruning or reuse.
                if (IsScheduledLeaseAbandonedUnsafe(state))
                {
                    DeleteFileIfExists(leasePath);
                    ResetScheduledUpdateLeaseUnsafe();
                    if (wasScheduled)
                        ClearPreparedUpdateUnsafe();
                    _logger.LogMessage(
                        "Discarded abandoned scheduled update lease: " +
                        $"leaseId={state.LeaseId}, schedulerPid={state.SchedulerProcessId}, path={state.InstallerPath}");
                    return;
                }

                // A valid lease marks the installer as scheduled even if this instance never wrote
                // it, for example after a restart with the same directory.
                _isInstallerScheduled = true;
                _scheduledInstallerPath = state.InstallerPath;
                _scheduledUpdateIdentity = state.Identity;
                _scheduledLeaseId = state.LeaseId;
                _logger.LogMessage("Restored scheduled update lease: leaseId=" + state.LeaseId +
                    ", path=" + state.InstallerPath);
            }
            catch (IOException ioEx)
            {
                // An IO error, such as a sharing violation while the scheduler writes the file,
                // leaves the fields unchanged; the next reconcile tries again.
                _logger.LogMessage("Scheduled update lease is temporarily unavailable: " + ioEx.Message);
            }
            catch (Exception ex)
            {
                // Any other error, such as malformed JSON, is treated as a corrupt lease, and the
                // file is removed.
                DeleteFileIfExists(leasePath);
                ResetScheduledUpdateLeaseUnsafe();
                if (wasScheduled)
                    ClearPreparedUpdateUnsafe();
                _logger.LogException("Scheduled update lease restore failed", ex);
            }
        }

        /// <summary>
        /// Expires a lease by age. A timestamp in the future never expires. For example, a lease
        /// scheduled 7 hours ago is past the 6-hour limit and expires unless the lock file is held,
        /// while one scheduled 5 hours ago does not expire.
        /// </summary>
        private bool IsScheduledLeaseExpiredUnsafe(ScheduledUpdateLease state)
        {
            DateTime scheduledAtUtc = state.ScheduledAtUtc.ToUniversalTime();
            if (scheduledAtUtc > DateTime.UtcNow)
                return false;

            if (DateTime.UtcNow - scheduledAtUtc < ScheduledUpdateLeaseMaxAge)
                return false;

            // Fail closed: still-live scheduler/helper ownership wins over age-only expiry.
            return !IsScheduledLeaseOwnedUnsafe();
        }

        private bool IsScheduledLeaseAbandonedUnsafe(ScheduledUpdateLease state)
        {
            // A lease with no recorded scheduler id is never judged abandoned; it can only expire
            // by age.
            if (state.SchedulerProcessId <= 0)
                return false;

            if (_runningProcessProbe.IsProcessRunning(state.SchedulerProcessId))
                return false;

            return !IsScheduledLeaseOwnedUnsafe();
        }

        /// <summary>
        /// Tests ownership by opening the lock file with no sharing allowed. Success means no other
        /// process holds it, so the handle closes at once and false is returned; an IO or access
        /// error means it is held. The open creates the lock file if it is missing.
        /// </summary>
        private bool IsScheduledLeaseOwnedUnsafe()
        {
            string ownershipPath = GetScheduledUpdateLockPath();

            try
            {
                using (var ownershipHandle = new FileStream(
                    ownershipPath,
                    FileMode.OpenOrCreate,
                    FileAccess.ReadWrite,
                    FileShare.None))
                {
                    return false;
                }
            }
            catch (IOException)
            {
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                return true;
            }
        }

        /// <summary>
        /// Writes a new lease with a fresh id and the current UTC time, sets the in-memory fields
        /// and returns the id for later stamping or clearing. FileMode.CreateNew throws if any
        /// lease file already exists, so two leases cannot coexist. Flush(true) pushes the bytes to
        /// disk before the scheduler is launched to read them.
        /// </summary>
        private string PersistScheduledUpdateLeaseUnsafe(
            UpdateIdentity identity,
            string installerPath)
        {
            Directory.CreateDirectory(_updateDirectory);
            string leasePath = GetScheduledUpdateLeasePath();
            string leaseId = Guid.NewGuid().ToString("N");
            var state = new ScheduledUpdateLease
            {
                LeaseId = leaseId,
                InstallerPath = installerPath,
                Identity = identity,
                ScheduledAtUtc = DateTime.UtcNow
            };

            bool leaseFileCreated = false;
            try
            {
                string json = JsonConvert.SerializeObject(state, Formatting.Indented);
                using (var stream = new FileStream(
                    leasePath,
                    FileMode.CreateNew,
                    FileAccess.Write,
                    FileShare.None))
                {
                    leaseFileCreated = true;
                    byte[] content = Encoding.UTF8.GetBytes(json);
                    stream.Write(content, 0, content.Length);
                    stream.Flush(true);
                }

                _isInstallerScheduled = true;
                _scheduledInstallerPath = installerPath;
                _scheduledUpdateIdentity = identity;
                _scheduledLeaseId = leaseId;
                return leaseId;
            }
            catch
            {
                // A partly written lease is removed. If the file could not be created, for example
                // because a lease already exists, the existing file is left untouched.
                if (leaseFileCreated)
                    DeleteFileIfExists(leasePath);

                throw;
            }
        }

        /// <summary>
        /// Rewrites the lease with the scheduler's process id and the process it waits for, but
        /// only if the file still holds the same lease id. Failures are logged and ignored, which
        /// leaves a lease without a scheduler id that can only expire by age.
        /// </summary>
        private void RecordSchedulerProcessUnsafe(
            string leaseId,
            int schedulerProcessId,
            int waitForProcessId)
        {
            if (string.IsNullOrWhiteSpace(leaseId) || schedulerProcessId <= 0)
                return;

            string leasePath = GetScheduledUpdateLeasePath();

            try
            {
                string json = File.ReadAllText(leasePath);
                var state = JsonConvert.DeserializeObject<ScheduledUpdateLease>(json);
                if (state == null ||
                    !string.Equals(state.LeaseId, leaseId, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                state.SchedulerProcessId = schedulerProcessId;
                state.WaitForProcessId = waitForProcessId;
                File.WriteAllText(leasePath, JsonConvert.SerializeObject(state, Formatting.Indented));
            }
            catch (Exception ex)
            {
                _logger.LogException("Scheduled update lease scheduler stamp failed", ex);
            }
        }

        private UpdateInstallOutcome DescribeMissingPreparationUnsafe(UpdateIdentity expectedUpdate)
        {
            if (expectedUpdate == null)
                return UpdateInstallOutcome.NoUpdateIdentity;

            // ArtifactMissing is returned only when this identity was prepared but its file has
            // vanished; every other case is NotPrepared.
            if (_preparedUpdateIdentity != null &&
                _preparedUpdateIdentity.Equals(expectedUpdate) &&
                !string.IsNullOrWhiteSpace(_preparedInstallerPath) &&
                !File.Exists(_preparedInstallerPath))
            {
                return UpdateInstallOutcome.ArtifactMissing;
            }

            return UpdateInstallOutcome.NotPrepared;
        }

        /// <summary>
        /// Removes all scheduled and prepared state, and every installer and partial file in the
        /// update directory, regardless of age or of the active sets that pruning respects. The
        /// scheduler is terminated first because its id is read from the lease file deleted right
        /// after. The generation bump makes any running preparation discard its result.
        /// </summary>
        public void ResetUpdateState()
        {
            lock (_updateStateSync)
            {
                TerminateStuckSchedulerUnsafe();

                DeleteFileIfExists(GetScheduledUpdateLockPath());
                DeleteFileIfExists(GetScheduledUpdateLeasePath());
                ResetScheduledUpdateLeaseUnsafe();
                ClearPreparedUpdateUnsafe();
                _preparationGeneration++;

                if (Directory.Exists(_updateDirectory))
                {
                    foreach (string file in Directory.GetFiles(_updateDirectory))
                    {
                        bool isPartial = Path.GetFileName(file)
                            .IndexOf(".partial-", StringComparison.OrdinalIgnoreCase) >= 0;
                        bool isInstaller = string.Equals(
                            Path.GetExtension(file), ".exe", StringComparison.OrdinalIgnoreCase);

                        if (isPartial || isInstaller)
                        {
                            if (IsPathUnderUpdateDirectory(file))
                            {
                                DeleteFileIfExists(file);
                                _activeInstallerPaths.Remove(file);
                            }
                        }
                    }
                }

                _logger.LogMessage("Update state reset by user request.");
            }
        }

        /// <summary>
        /// Kills the scheduler recorded in the lease if it is still running. Any error is logged
        /// and the reset continues.
        /// </summary>
        private void TerminateStuckSchedulerUnsafe()
        {
            string leasePath = GetScheduledUpdateLeasePath();
            if (!File.Exists(leasePath))
                return;

            try
            {
                string json = File.ReadAllText(leasePath);
                var state = JsonConvert.DeserializeObject<ScheduledUpdateLease>(json);
                if (state == null || state.SchedulerProcessId <= 0)
                    return;

                if (!_runningProcessProbe.IsProcessRunning(state.SchedulerProcessId))
                    return;

                _runningProcessProbe.TerminateProcess(state.SchedulerProcessId);
                _logger.LogMessage(
                    "Terminated stuck update scheduler on reset: " +
                    $"schedulerPid={state.SchedulerProcessId}, leaseId={state.LeaseId}");
            }
            catch (Exception ex)
            {
                _logger.LogException("Failed to terminate scheduler during update reset", ex);
            }
        }

        /// <summary>
        /// Removes a lease only when it is the one the caller created. A null or blank id resets
        /// the in-memory fields without touching the file, and a different id leaves both alone, so
        /// one attempt's failure cannot remove another's lease.
        /// </summary>
        private void ClearScheduledUpdateLeaseUnsafe(string expectedLeaseId)
        {
            if (string.IsNullOrWhiteSpace(expectedLeaseId))
            {
                ResetScheduledUpdateLeaseUnsafe();
                return;
            }

            if (!string.Equals(expectedLeaseId, _scheduledLeaseId, StringComparison.OrdinalIgnoreCase))
                return;

            DeleteFileIfExists(GetScheduledUpdateLeasePath());
            ResetScheduledUpdateLeaseUnsafe();
        }

        /// <summary>
        /// Resets memory only; callers decide whether the file is deleted too.
        /// </summary>
        private void ResetScheduledUpdateLeaseUnsafe()
        {
            _isInstallerScheduled = false;
            _scheduledInstallerPath = null;
            _scheduledUpdateIdentity = null;
            _scheduledLeaseId = null;
        }

        /// <summary>
        /// Reloads a prepared installer from prepared-update.json, but only when nothing is
        /// scheduled and nothing is already prepared for this identity. The stored file goes
        /// through full checksum and signature validation before the in-memory fields are set. Any
        /// failure deletes the state file, while the installer file is left for pruning.
        /// </summary>
        private void TryRestorePreparedUpdate(UpdateIdentity expectedUpdate)
        {
            if (expectedUpdate == null)
                return;

            lock (_updateStateSync)
            {
                ReconcileScheduledUpdateLeaseUnsafe();
                if (_isInstallerScheduled)
                    return;

                if (IsUpdatePreparedForUnsafe(expectedUpdate))
                    return;

                if (IsUpdatePreparedUnsafe())
                    ClearPreparedUpdateUnsafe();

                string statePath = GetPreparedUpdateStatePath();
                if (!File.Exists(statePath))
                    return;

                try
                {
                    string json = File.ReadAllText(statePath);
                    var state = JsonConvert.DeserializeObject<PreparedUpdateState>(json);
                    if (state?.UpdateInfo == null ||
                        state.Identity == null ||
                        string.IsNullOrWhiteSpace(state.InstallerPath) ||
                        !IsPathUnderUpdateDirectory(state.InstallerPath))
                    {
                        ClearPreparedUpdateUnsafe();
                        return;
                    }

                    // A state file for another update only clears memory. The state file stays on
                    // disk unless its installer is already gone, so pruning keeps protecting that
                    // installer.
                    if (!state.Identity.Equals(expectedUpdate) ||
                        !IsSameUpdate(state.Identity, state.UpdateInfo, expectedUpdate))
                    {
                        ClearPreparedUpdateStateInMemoryUnsafe();
                        if (!File.Exists(state.InstallerPath))
                            DeletePreparedUpdateStateUnsafe();

                        return;
                    }

                    ValidateDownloadedInstaller(state.InstallerPath, state.UpdateInfo, expectedUpdate);

                    _preparedInstallerPath = state.InstallerPath;
                    _preparedUpdateInfo = state.UpdateInfo;
                    _preparedUpdateIdentity = expectedUpdate;
                    _logger.LogMessage("Restored prepared update: version=" + state.UpdateInfo.Version +
                        ", path=" + state.InstallerPath);
                }
                catch (Exception ex)
                {
                    ClearPreparedUpdateUnsafe();
                    _logger.LogException("Prepared update restore failed", ex);
                }
            }
        }

        /// <summary>
        /// Writes the state to a uniquely named temp file, then swaps it in with File.Replace or
        /// File.Move, so readers see the old or the new state file and never a half-written one.
        /// The finally deletes the temp file if the swap did not consume it.
        /// </summary>
        private void PersistPreparedUpdateUnsafe(
            UpdateIdentity identity,
            UpdateInfo updateInfo,
            string installerPath)
        {
            Directory.CreateDirectory(_updateDirectory);
            string statePath = GetPreparedUpdateStatePath();
            string tempPath = statePath + ".tmp-" + Guid.NewGuid().ToString("N");

            try
            {
                var state = new PreparedUpdateState
                {
                    InstallerPath = installerPath,
                    Identity = identity,
                    UpdateInfo = updateInfo
                };

                File.WriteAllText(tempPath, JsonConvert.SerializeObject(state, Formatting.Indented));
                if (File.Exists(statePath))
                {
                    File.Replace(tempPath, statePath, null);
                }
                else
                {
                    File.Move(tempPath, statePath);
                }
            }
            finally
            {
                if (File.Exists(tempPath))
                    File.Delete(tempPath);
            }
        }

        private void ClearPreparedUpdateStateInMemoryUnsafe()
        {
            _preparedInstallerPath = null;
            _preparedUpdateInfo = null;
            _preparedUpdateIdentity = null;
        }

        /// <summary>
        /// Clears the prepared fields and the state file, and deletes the prepared installer unless
        /// it is the installer a lease has scheduled. For example, with prepared and scheduled
        /// paths both X, the file is kept for the scheduler; with no scheduled path, it is deleted.
        /// When both paths are null the comparison is true, and no file is deleted.
        /// </summary>
        private void ClearPreparedUpdateUnsafe()
        {
            string priorPreparedPath = _preparedInstallerPath;
            bool priorOwnedByScheduler = string.Equals(
                priorPreparedPath,
                _scheduledInstallerPath,
                StringComparison.OrdinalIgnoreCase);

            _preparedInstallerPath = null;
            _preparedUpdateInfo = null;
            _preparedUpdateIdentity = null;

            if (!priorOwnedByScheduler)
            {
                DeleteFileIfExists(priorPreparedPath);
                if (!string.IsNullOrWhiteSpace(priorPreparedPath))
                    _activeInstallerPaths.Remove(priorPreparedPath);
            }

            DeletePreparedUpdateStateUnsafe();
        }

        /// <summary>
        /// Failures are only logged, so callers that clear state never throw from here.
        /// </summary>
        private void DeletePreparedUpdateStateUnsafe()
        {
            string statePath = GetPreparedUpdateStatePath();
            try
            {
                if (File.Exists(statePath))
                    File.Delete(statePath);
            }
            catch (Exception ex)
            {
                _logger.LogException("Prepared update state cleanup failed", ex);
            }
        }

        /// <summary>
        /// Also checks the disk, so a prepared installer deleted by something else makes this
        /// false.
        /// </summary>
        private bool IsUpdatePreparedUnsafe()
        {
            return !_isInstallerScheduled &&
                !string.IsNullOrWhiteSpace(_preparedInstallerPath) &&
                File.Exists(_preparedInstallerPath) &&
                _preparedUpdateInfo != null &&
                _preparedUpdateIdentity != null;
        }

        private bool IsUpdatePreparedForUnsafe(UpdateIdentity expectedUpdate)
        {
            return expectedUpdate != null &&
                IsUpdatePreparedUnsafe() &&
                _preparedUpdateIdentity.Equals(expectedUpdate);
        }

        /// <summary>
        /// True while the generation and the latest identity are unchanged from when the work began
        /// and no lease exists. It reconciles first, so a lease written by another process also
        /// counts.
        /// </summary>
        private bool IsPreparationCurrentUnsafe(long preparationGeneration, UpdateIdentity expectedUpdate)
        {
            ReconcileScheduledUpdateLeaseUnsafe();
            return preparationGeneration == _preparationGeneration &&
                expectedUpdate != null &&
                _latestUpdateIdentity != null &&
                expectedUpdate.Equals(_latestUpdateIdentity) &&
                !_isInstallerScheduled;
        }

        private string GetPreparedUpdateStatePath()
        {
            return Path.Combine(_updateDirectory, "prepared-update.json");
        }

        /// <summary>The lease and lock files beside the installer, read and held by the scheduler too.</summary>
        internal const string ScheduledUpdateLeaseFileName = "scheduled-update.json";
        internal const string ScheduledUpdateLockFileName = "scheduled-update.lock";

        private string GetScheduledUpdateLeasePath()
        {
            return Path.Combine(_updateDirectory, ScheduledUpdateLeaseFileName);
        }

        private string GetScheduledUpdateLockPath()
        {
            return Path.Combine(_updateDirectory, ScheduledUpdateLockFileName);
        }

        /// <summary>
        /// For example, an installer path ending "v1.2.0.exe" with attempt id "9f3c" gives
        /// "v1.2.0.exe.partial-9f3c". Path.GetExtension of that name is ".partial-9f3c", so partial
        /// files are recognized by their ".partial-" substring and never counted as installers.
        /// </summary>
        private string GetPartialInstallerPath(UpdateIdentity identity, string attemptId)
        {
            return GetInstallerPath(identity) + ".partial-" + SanitizeFileNameSegment(attemptId);
        }

        /// <summary>
        /// Takes the lock itself, unlike the Unsafe methods, because the download flows call it
        /// outside the lock.
        /// </summary>
        private void RegisterPartialDownload(string partialPath)
        {
            if (string.IsNullOrWhiteSpace(partialPath))
                return;

            lock (_updateStateSync)
            {
                _activePartialDownloadPaths.Add(partialPath);
            }
        }

        private void UnregisterPartialDownload(string partialPath)
        {
            if (string.IsNullOrWhiteSpace(partialPath))
                return;

            lock (_updateStateSync)
            {
                _activePartialDownloadPaths.Remove(partialPath);
            }
        }

        private static void DeletePartialDownload(string partialPath)
        {
            if (string.IsNullOrWhiteSpace(partialPath))
                return;

            DeleteFileIfExists(partialPath);
        }

        /// <summary>
        /// A blank path is ignored. IO and access errors are swallowed, leaving the file for a
        /// later prune or reset.
        /// </summary>
        private static void DeleteFileIfExists(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return;

            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        /// <summary>
        /// Renames the validated partial to the checksum-based name, replacing an existing copy of
        /// the same update, and records the path so pruning skips it. Both paths are required; a
        /// blank one throws before any file is touched.
        /// </summary>
        private void PublishDownloadedInstallerUnsafe(string partialPath, string installerPath)
        {
            if (string.IsNullOrWhiteSpace(partialPath) || string.IsNullOrWhiteSpace(installerPath))
                throw new ArgumentException("Both partial and canonical installer paths are required.");

            if (File.Exists(installerPath))
            {
                File.Replace(partialPath, installerPath, null);
            }
            else
            {
                File.Move(partialPath, installerPath);
            }

            _activeInstallerPaths.Add(installerPath);
        }

        /// <summary>
        /// Deletes leftover partial downloads and installers from the update directory. A partial
        /// file goes unless it is being downloaded or was written in the last 15 minutes. An
        /// installer goes unless it is prepared in memory or on disk, published by this instance,
        /// scheduled, or recent. JSON state, lease and lock files are never touched; an
        /// older-version installer written an hour ago that nothing names is deleted.
        /// </summary>
        private void PruneUpdateCacheUnsafe()
        {
            ReconcileScheduledUpdateLeaseUnsafe();

            if (!Directory.Exists(_updateDirectory))
                return;

            string preparedPath = _preparedInstallerPath;
            string persistedPreparedPath = ReadPersistedPreparedInstallerPathUnsafe();

            DateTime foreignCutoffUtc = DateTime.UtcNow - ForeignInstallerGracePeriod;

            foreach (string filePath in Directory.GetFiles(_updateDirectory))
            {
                bool isPartial = Path.GetFileName(filePath)
                    .IndexOf(".partial-", StringComparison.OrdinalIgnoreCase) >= 0;
                bool isInstaller = string.Equals(
                    Path.GetExtension(filePath), ".exe", StringComparison.OrdinalIgnoreCase);

                bool protectedPrepared = !string.IsNullOrWhiteSpace(preparedPath) &&
                    string.Equals(filePath, preparedPath, StringComparison.OrdinalIgnoreCase);
                bool activeDownload = _activePartialDownloadPaths.Contains(filePath);
                bool activeInstallerHandle = _activeInstallerPaths.Contains(filePath);
                bool scheduledInstaller = _isInstallerScheduled &&
                    string.Equals(filePath, _scheduledInstallerPath, StringComparison.OrdinalIgnoreCase);
                bool persistedPrepared = !string.IsNullOrWhiteSpace(persistedPreparedPath) &&
                    string.Equals(filePath, persistedPreparedPath, StringComparison.OrdinalIgnoreCase);
                // Any file written within the grace period is kept, even a partial that is no
                // longer downloading.
                bool foreignRecent = IsFileNewerThan(filePath, foreignCutoffUtc);

                bool shouldPrune =
                    (isPartial && !activeDownload && !foreignRecent) ||
                    (isInstaller && !protectedPrepared && !activeInstallerHandle &&
                        !scheduledInstaller && !persistedPrepared && !foreignRecent);

                if (shouldPrune)
                {
                    DeleteFileIfExists(filePath);
                    _activeInstallerPaths.Remove(filePath);
                }
            }
        }

        /// <summary>
        /// Returns the installer path recorded on disk, so a prepared installer not yet restored
        /// into memory is still protected from pruning. Read errors are logged and give null.
        /// </summary>
        private string ReadPersistedPreparedInstallerPathUnsafe()
        {
            string statePath = GetPreparedUpdateStatePath();
            try
            {
                if (!File.Exists(statePath))
                    return null;

                string json = File.ReadAllText(statePath);
                var state = JsonConvert.DeserializeObject<PreparedUpdateState>(json);
                return state != null && IsPathUnderUpdateDirectory(state.InstallerPath ?? string.Empty)
                    ? state.InstallerPath
                    : null;
            }
            catch (Exception ex)
            {
                _logger.LogException("Prepared update state read failed during cache prune", ex);
                return null;
            }
        }

        /// <summary>
        /// An unreadable timestamp counts as recent, so a file whose age cannot be read is kept.
        /// </summary>
        private static bool IsFileNewerThan(string path, DateTime cutoffUtc)
        {
            try
            {
                return File.GetLastWriteTimeUtc(path) > cutoffUtc;
            }
            catch (Exception)
            {
                return true;
            }
        }

        private string GetInstallerPath(UpdateIdentity identity)
        {
            // Throws rather than build a name from a missing or malformed checksum, so each
            // installer name is tied to one 64-digit hash.
            if (identity == null || !IsValidSha256(identity.Sha256))
            {
                throw new InvalidOperationException(
                    "The update manifest did not contain a valid installer SHA-256 checksum.");
            }

            // The file name is derived from the checksum and the version. For example, SHA-256
            // "ab…" with version "1.2.0+b7" gives "AB…_LORDETECToolsInstaller_v1.2.0_b7.exe".
            string cacheKey = identity.Sha256.ToUpperInvariant();
            return Path.Combine(
                _updateDirectory,
                cacheKey + "_LORDETECToolsInstaller_v" + SanitizeFileNameSegment(identity.Version) + ".exe");
        }

        /// <summary>
        /// Keeps letters, digits, dots and hyphens and turns everything else, path separators
        /// included, into underscores, so the segment cannot leave the update directory. A blank
        /// value becomes "update".
        /// </summary>
        private static string SanitizeFileNameSegment(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "update";

            var sanitized = new StringBuilder(value.Length);
            foreach (char character in value)
            {
                sanitized.Append(
                    char.IsLetterOrDigit(character) || character == '.' || character == '-'
                        ? character
                        : '_');
            }

            return sanitized.ToString();
        }

        private bool IsPathUnderUpdateDirectory(string filePath)
        {
            try
            {
                string root = Path.GetFullPath(_updateDirectory)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string fullFilePath = Path.GetFullPath(filePath);
                return fullFilePath.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        private static bool IsSameUpdate(
            UpdateIdentity identity,
            UpdateInfo updateInfo,
            UpdateIdentity expectedIdentity)
        {
            // The stored identity must equal the expected one and agree with the stored manifest
            // on version, URL, checksum, signature requirement and signer thumbprint. A state file
            // whose two halves disagree is therefore not restored.
            return identity.Equals(expectedIdentity) &&
                string.Equals(identity.Version, updateInfo.Version, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(identity.DownloadUrl, updateInfo.DownloadUrl, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(identity.Sha256, updateInfo.Sha256, StringComparison.OrdinalIgnoreCase) &&
                identity.RequireSignature == updateInfo.RequireSignature &&
                string.Equals(
                    identity.AuthenticodeSignerThumbprint,
                    updateInfo.AuthenticodeSignerThumbprint,
                    StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Accepts exactly 64 hex digits in either case, which is the hex length of a SHA-256
        /// digest.
        /// </summary>
        private static bool IsValidSha256(string sha256)
        {
            if (string.IsNullOrWhiteSpace(sha256) || sha256.Length != 64)
                return false;

            foreach (char character in sha256)
            {
                bool isHex = (character >= '0' && character <= '9') ||
                    (character >= 'a' && character <= 'f') ||
                    (character >= 'A' && character <= 'F');
                if (!isHex)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Version ordering used by IsUpdateAvailable: a numeric core parsed by System.Version,
        /// plus optional dot-separated pre-release identifiers. Build metadata after '+' is
        /// ignored.
        /// </summary>
        private sealed class SemanticVersion : IComparable<SemanticVersion>
        {
            private readonly Version _version;
            private readonly string[] _preReleaseIdentifiers;

            private SemanticVersion(Version version, string[] preReleaseIdentifiers)
            {
                _version = version;
                _preReleaseIdentifiers = preReleaseIdentifiers;
            }

            /// <summary>
            /// For example, "v2.0.0-rc.1+b5" loses the v and "+b5", then splits at the first '-'
            /// into core "2.0.0" and identifiers "rc" and "1". Version.TryParse needs two to four
            /// numeric parts, so "2" alone fails. An empty pre-release part such as "2.0-" fails,
            /// and so does an empty identifier such as "2.0-rc..1".
            /// </summary>
            public static bool TryParse(string value, out SemanticVersion version)
            {
                version = null;
                if (string.IsNullOrWhiteSpace(value))
                    return false;

                string normalized = value.Trim();
                if (normalized.StartsWith("v", StringComparison.OrdinalIgnoreCase))
                    normalized = normalized.Substring(1);

                int buildMetadataIndex = normalized.IndexOf('+');
                if (buildMetadataIndex >= 0)
                    normalized = normalized.Substring(0, buildMetadataIndex);

                string coreSegment = normalized;
                string[] identifiers = new string[0];
                int preReleaseIndex = normalized.IndexOf('-');
                if (preReleaseIndex >= 0)
                {
                    coreSegment = normalized.Substring(0, preReleaseIndex);
                    string preReleaseSegment = normalized.Substring(preReleaseIndex + 1);
                    if (string.IsNullOrWhiteSpace(preReleaseSegment))
                        return false;

                    identifiers = preReleaseSegment.Split('.');
                    for (int index = 0; index < identifiers.Length; index++)
                    {
                        if (!IsValidIdentifier(identifiers[index]))
                            return false;
                    }
                }

                if (!Version.TryParse(coreSegment, out Version parsedVersion))
                    return false;

                version = new SemanticVersion(parsedVersion, identifiers);
                return true;
            }

            /// <summary>
            /// Cores compare first. With equal cores a stable version ranks above any pre-release;
            /// otherwise identifiers compare pair by pair, and if all shared ones match, the longer
            /// list wins. For example, 1.2.0-rc.2 &lt; 1.2.0-rc.10 &lt; 1.2.0, and 1.2.0-rc &lt;
            /// 1.2.0-rc.1.
            /// </summary>
            public int CompareTo(SemanticVersion other)
            {
                int coreComparison = _version.CompareTo(other._version);
                if (coreComparison != 0)
                    return coreComparison;

                bool thisStable = _preReleaseIdentifiers.Length == 0;
                bool otherStable = other._preReleaseIdentifiers.Length == 0;
                if (thisStable != otherStable)
                    return thisStable ? 1 : -1;

                int comparisonCount = Math.Min(_preReleaseIdentifiers.Length, other._preReleaseIdentifiers.Length);
                for (int index = 0; index < comparisonCount; index++)
                {
                    int identifierComparison = CompareIdentifier(
                        _preReleaseIdentifiers[index],
                        other._preReleaseIdentifiers[index]);
                    if (identifierComparison != 0)
                        return identifierComparison;
                }

                return _preReleaseIdentifiers.Length.CompareTo(other._preReleaseIdentifiers.Length);
            }

            public override string ToString()
            {
                string suffix = _preReleaseIdentifiers.Length == 0
                    ? string.Empty
                    : "-" + string.Join(".", _preReleaseIdentifiers);
                // The parsed form used in logs, without the v prefix or build metadata.
                return _version?.ToString() + suffix;
            }

            /// <summary>
            /// Allows letters, digits and hyphens only. char.IsLetterOrDigit also admits non-ASCII
            /// letters and digits.
            /// </summary>
            private static bool IsValidIdentifier(string identifier)
            {
                if (string.IsNullOrEmpty(identifier))
                    return false;

                foreach (char character in identifier)
                {
                    if (!char.IsLetterOrDigit(character) && character != '-')
                        return false;
                }

                return true;
            }

            /// <summary>
            /// Numeric identifiers compare by value and rank below alphanumeric ones; all others
            /// compare ordinally. Values stay strings: leading zeros are stripped and length is
            /// compared first, so no integer overflow can occur. For example, "007" vs "10" becomes
            /// "7" vs "10", which is shorter and therefore smaller.
            /// </summary>
            private static int CompareIdentifier(string left, string right)
            {
                bool leftNumeric = IsNumeric(left);
                bool rightNumeric = IsNumeric(right);

                if (leftNumeric && rightNumeric)
                {
                    string leftValue = left.TrimStart('0');
                    string rightValue = right.TrimStart('0');
                    if (leftValue.Length == 0) leftValue = "0";
                    if (rightValue.Length == 0) rightValue = "0";

                    int lengthComparison = leftValue.Length.CompareTo(rightValue.Length);
                    return lengthComparison == 0
                        ? string.Compare(leftValue, rightValue, StringComparison.Ordinal)
                        : lengthComparison;
                }

                if (leftNumeric != rightNumeric)
                    return leftNumeric ? -1 : 1;

                return string.Compare(left, right, StringComparison.Ordinal);
            }

            private static bool IsNumeric(string value)
            {
                foreach (char character in value)
                {
                    if (!char.IsDigit(character))
                        return false;
                }

                // An empty string is not numeric.
                return value.Length > 0;
            }
        }

        /// <summary>
        /// Shape of prepared-update.json, read back by TryRestorePreparedUpdate and by the cache
        /// prune.
        /// </summary>
        private sealed class PreparedUpdateState
        {
            public string InstallerPath { get; set; }
            public UpdateIdentity Identity { get; set; }
            public UpdateInfo UpdateInfo { get; set; }
        }

        /// <summary>
        /// Shape of the lease file. SchedulerProcessId and WaitForProcessId stay 0 until
        /// RecordSchedulerProcessUnsafe stamps them, and while the scheduler id is 0, abandonment
        /// cannot be judged.
        /// </summary>
        private sealed class ScheduledUpdateLease
        {
            public string LeaseId { get; set; }
            public string InstallerPath { get; set; }
            public UpdateIdentity Identity { get; set; }
            public DateTime ScheduledAtUtc { get; set; }
            public int SchedulerProcessId { get; set; }
            public int WaitForProcessId { get; set; }
        }

        /// <summary>
        /// Applies three checks, each throwing on failure. WinVerifyTrust must accept the file's
        /// signature. If the manifest gives a thumbprint, it must equal the signing certificate's.
        /// Finally, the SHA-256 of the certificate's public key info must appear in
        /// CompiledUpdateTrustPolicy.TrustedPublisherSpkiSha256, a check that depends on the key
        /// rather than on the certificate's thumbprint.
        /// </summary>
        private static void ValidateAuthenticodeSignature(string installerPath, UpdateIdentity updateIdentity)
        {
            uint verificationResult = VerifyAuthenticodeSignature(installerPath);
            // Any nonzero status from WinVerifyTrust is a failure; only 0 means the signature
            // verified.
            if (verificationResult != 0)
            {
                throw new InvalidOperationException(
                    "The downloaded installer did not pass Authenticode signature verification. " +
                    "The update was not installed.");
            }

            X509Certificate2 installerCertificate;
            try
            {
                // Reads the signer certificate embedded in the signed file. A file without one
                // throws, and the error is wrapped with a clearer message.
                using (X509Certificate signedCertificate = X509Certificate.CreateFromSignedFile(
                    installerPath))
                {
                    installerCertificate = new X509Certificate2(signedCertificate);
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    "The signed installer did not expose a readable Authenticode certificate.",
                    ex);
            }

            using (installerCertificate)
            {
                string expectedThumbprint = NormalizeThumbprint(updateIdentity.AuthenticodeSignerThumbprint);
                // A blank manifest thumbprint skips this comparison; the public-key check below
                // always runs.
                if (!string.IsNullOrWhiteSpace(expectedThumbprint) &&
                    !string.Equals(
                        NormalizeThumbprint(installerCertificate.Thumbprint),
                        expectedThumbprint,
                        StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(
                        "The installer signer did not match the update manifest.");
                }

                string installerSpkiSha256 = ComputeSubjectPublicKeyInfoSha256(installerCertificate);
                bool trustedSigner = CompiledUpdateTrustPolicy.TrustedPublisherSpkiSha256.Contains(
                    installerSpkiSha256,
                    StringComparer.OrdinalIgnoreCase);
                if (!trustedSigner)
                {
                    throw new InvalidOperationException(
                        "The installer signer is not trusted by this client build.");
                }
            }
        }

        /// <summary>
        /// Removes spaces and colons and uppercases, so "ab:cd ef" and "ABCDEF" compare equal. Null
        /// becomes an empty string.
        /// </summary>
        private static string NormalizeThumbprint(string thumbprint)
        {
            return (thumbprint ?? string.Empty)
                .Replace(" ", string.Empty)
                .Replace(":", string.Empty)
                .Trim()
                .ToUpperInvariant();
        }

        /// <summary>
        /// Copies the file path and both trust structures into unmanaged memory, calls
        /// WinVerifyTrust with no UI and no revocation check, and returns its status. All three
        /// buffers are freed in the finally whatever happens. StateAction Ignore keeps no verifier
        /// state, so no second close call is needed.
        /// </summary>
        private static uint VerifyAuthenticodeSignature(string installerPath)
        {
            IntPtr filePathPointer = IntPtr.Zero;
            IntPtr fileInfoPointer = IntPtr.Zero;
            IntPtr trustDataPointer = IntPtr.Zero;

            try
            {
                filePathPointer = Marshal.StringToCoTaskMemUni(installerPath);
                var fileInfo = new WinTrustFileInfo
                {
                    StructSize = (uint)Marshal.SizeOf(typeof(WinTrustFileInfo)),
                    FilePath = filePathPointer
                };

                fileInfoPointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WinTrustFileInfo)));
                Marshal.StructureToPtr(fileInfo, fileInfoPointer, false);

                var trustData = new WinTrustData
                {
                    StructSize = (uint)Marshal.SizeOf(typeof(WinTrustData)),
                    UiChoice = WinTrustUiChoice.None,
                    RevocationChecks = WinTrustRevocationChecks.None,
                    UnionChoice = WinTrustUnionChoice.File,
                    FileInfo = fileInfoPointer,
                    StateAction = WinTrustStateAction.Ignore,
                    ProviderFlags = WinTrustProviderFlags.None
                };

                trustDataPointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WinTrustData)));
                Marshal.StructureToPtr(trustData, trustDataPointer, false);

                return WinVerifyTrust(IntPtr.Zero, WinTrustActionGenericVerifyV2, trustDataPointer);
            }
            finally
            {
                if (trustDataPointer != IntPtr.Zero)
                    Marshal.FreeHGlobal(trustDataPointer);
                if (fileInfoPointer != IntPtr.Zero)
                    Marshal.FreeHGlobal(fileInfoPointer);
                if (filePathPointer != IntPtr.Zero)
                    Marshal.FreeCoTaskMem(filePathPointer);
            }
        }

        /// <summary>
        /// Rebuilds the certificate's DER SubjectPublicKeyInfo and hashes it, returning uppercase
        /// hex. The structure is a SEQUENCE (tag 0x30) holding the algorithm SEQUENCE (key OID and
        /// parameters) and a BIT STRING (tag 0x03), whose content is a zero unused-bits byte
        /// followed by the key bytes.
        /// </summary>
        private static string ComputeSubjectPublicKeyInfoSha256(X509Certificate2 certificate)
        {
            byte[] algorithmParameters = certificate.PublicKey.EncodedParameters.RawData;
            // Missing parameters are written as a DER NULL (0x05 0x00), so the algorithm
            // identifier always has a parameters element.
            if (algorithmParameters == null || algorithmParameters.Length == 0)
                algorithmParameters = new byte[] { 0x05, 0x00 };

            byte[] algorithmIdentifierContent = Concat(
                EncodeDerOid(certificate.PublicKey.Oid.Value),
                algorithmParameters);
            byte[] algorithmIdentifier = EncodeDerElement(0x30, algorithmIdentifierContent);

            byte[] publicKeyBitString = EncodeDerElement(
                0x03,
                Concat(new byte[] { 0x00 }, certificate.PublicKey.EncodedKeyValue.RawData));

            byte[] subjectPublicKeyInfo = EncodeDerElement(
                0x30,
                Concat(algorithmIdentifier, publicKeyBitString));

            using (var sha256 = SHA256.Create())
            {
                string sha256Hex = BitConverter.ToString(sha256.ComputeHash(subjectPublicKeyInfo))
                    .Replace("-", string.Empty)
                    .ToUpperInvariant();
                return sha256Hex;
            }
        }

        /// <summary>
        /// Encodes a dotted OID as DER. The first two arcs share one byte, first*40+second. Each
        /// later arc is written in base 128, most significant group first, with the high bit set on
        /// every byte but the last. For example, "1.2.300" gives 0x2A, then 300 as 0x82 0x2C, and
        /// the whole is wrapped as 06 03 2A 82 2C.
        /// </summary>
        private static byte[] EncodeDerOid(string oid)
        {
            string[] components = oid.Split('.');
            if (components.Length < 2)
                throw new InvalidOperationException("Certificate public-key OID is invalid.");

            var value = new List<byte>
            {
                (byte)(int.Parse(components[0]) * 40 + int.Parse(components[1]))
            };

            for (int index = 2; index < components.Length; index++)
            {
                // Arcs are parsed as uint, so a value beyond that range throws from uint.Parse.
                uint componentValue = uint.Parse(components[index]);
                var encodedComponent = new List<byte>
                {
                    checked((byte)(componentValue & 0x7F))
                };
                componentValue >>= 7;
                while (componentValue > 0)
                {
                    encodedComponent.Add(checked((byte)((componentValue & 0x7F) | 0x80)));
                    componentValue >>= 7;
                }

                // The 7-bit groups were collected lowest first, so they are appended in reverse.
                for (int encodedIndex = encodedComponent.Count - 1; encodedIndex >= 0; encodedIndex--)
                    value.Add(encodedComponent[encodedIndex]);
            }

            return EncodeDerElement(0x06, value.ToArray());
        }

        /// <summary>
        /// Writes the tag, then the length, then the content.
        /// </summary>
        private static byte[] EncodeDerElement(byte tag, byte[] value)
        {
            return Concat(new byte[] { tag }, EncodeDerLength(value.Length), value);
        }

        /// <summary>
        /// Lengths below 128 take one byte. Longer ones take 0x80 plus the count of the big-endian
        /// bytes that follow. For example, 300 becomes 0x82 0x01 0x2C: the uint bytes are put in
        /// big-endian order, leading zeros are skipped, and two bytes remain.
        /// </summary>
        private static byte[] EncodeDerLength(int length)
        {
            if (length < 128)
                return new byte[] { checked((byte)length) };

            byte[] lengthBytes = BitConverter.GetBytes(checked((uint)length));
            if (BitConverter.IsLittleEndian)
                Array.Reverse(lengthBytes);
            int firstSignificant = 0;
            while (firstSignificant < lengthBytes.Length - 1 && lengthBytes[firstSignificant] == 0)
                firstSignificant++;

            byte[] significantBytes = lengthBytes.Skip(firstSignificant).ToArray();
            return Concat(new byte[] { checked((byte)(0x80 | significantBytes.Length)) }, significantBytes);
        }

        /// <summary>
        /// Null or empty parts are skipped and add nothing to the size.
        /// </summary>
        private static byte[] Concat(params byte[][] parts)
        {
            byte[] buffer = new byte[parts.Sum(part => part?.Length ?? 0)];
            int offset = 0;
            foreach (byte[] part in parts)
            {
                if (part == null || part.Length == 0)
                    continue;

                Array.Copy(part, 0, buffer, offset, part.Length);
                offset += part.Length;
            }

            return buffer;
        }

        /// <summary>
        /// Hashes the file as a stream, so a large installer is not loaded into memory, and returns
        /// 64 uppercase hex digits without separators.
        /// </summary>
        private static string ComputeSha256(string filePath)
        {
            using (var stream = File.OpenRead(filePath))
            using (var sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(stream);
                return BitConverter.ToString(hash).Replace("-", string.Empty);
            }
        }

    }
}
