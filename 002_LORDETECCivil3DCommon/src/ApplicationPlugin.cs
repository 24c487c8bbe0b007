using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.Windows;
using LORDETEC.Civil3D.Common.Environments;
using LORDETEC.Civil3D.Common.Auth;
using LORDETEC.Civil3D.Common.Configuration;
using LORDETEC.Civil3D.Common.ExceptionHandlers;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Handlers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Services;
using Newtonsoft.Json;
using Sentry;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Interop;
using Core;
using Commands.Production;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Telemetry;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = System.Exception;

[assembly: ExtensionApplication(typeof(LORDETEC.Civil3D.Common.ApplicationPlugin))]

namespace LORDETEC.Civil3D.Common
{
    /// <summary>
    /// Core plugin class that handles document lifecycle and UI initialization
    /// </summary>
    public class ApplicationPlugin : IExtensionApplication
    {
        private static readonly object UndoCommandBreadcrumbLock = new object();
        private static readonly Dictionary<int, string> ActiveUndoCommandOperations = new Dictionary<int, string>();

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        private const int SW_MAXIMIZE = 3;

        public ApplicationPlugin()
        {
            _ribbonItemInitializedHandler = OnRibbonItemInitialized;
        }

        private readonly object _ribbonEnsureLock = new object();
        private readonly string _tabTitle = "LORDETEC Tools";
        private readonly string _preFileCheckPanelTitle = "Pre File Check";
        private readonly string _geometryPreparationPanelTitle = "Core Tools";
        private readonly string _gradingSettingsPanelTitle = "Grading Settings";
        private readonly string _gradingToolsPanelTitle = "Grading Tools";
        private readonly string _accountPanelTitle = "Account/Support";
        private AddinRibbonServices _addinRibbon;
        private readonly EventHandler<RibbonItemEventArgs> _ribbonItemInitializedHandler;
        private bool _e2eAutostartCommandScheduled;
        private bool _preFileCheckRibbonVisible;
        private int _preFileCheckFlagEvaluationScheduled;
        private bool _internalToolsRibbonVisible;
        private int _internalToolsEvaluationInFlight;

        internal static string JsonFilePath
        {
            get
            {
                var doc = DocumentManager.ActiveDocument;
                return doc is null ? null : PersistentFileIdService.GetUnclassifiedProjectJsonPath(doc);
            }
        }

        /// <summary>
        /// Configures the process render mode before WPF resources (BaseToolTipViewModel, etc.)
        /// are created. AutoCAD Construction BIM pre-initializes the WPF dispatcher under its own
        /// EmulatedGraphicsEnvironment; calling RenderOptions.ProcessRenderMode after that throws
        /// InvalidOperationException and leaves WPF tooltip resources unloadable.
        /// </summary>
        private static void ConfigureRenderingForHost()
        {
            try
            {
                if (!EmulatedGraphicsEnvironment.ShouldForceSoftwareRendering)
                {
                    return;
                }

                // Must run before any System.Windows.Application / Freezable / ResourceDictionary is
                // constructed on a given process. ShouldForceSoftwareRendering is false on the host
                // (CFB + Construction), so our resources load under whatever mode the host dispatcher
                // sets at its own startup — do not touch RenderOptions here.
                // WPF is touched in a local function, so where WPF can't load only this call fails.
                SetSoftwareRendering();
            }
            catch (InvalidOperationException)
            {
                // Central Construction BIM / EmulatedGraphicsEnvironment already created the
                // dispatcher. RenderOptions is immutable and cannot be changed after that point.
            }

            static void SetSoftwareRendering() =>
                System.Windows.Media.RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
        }

        /// <summary>
        /// AutoCAD automatically calls this when the plugin is loaded
        /// </summary>
        void IExtensionApplication.Initialize()
        {
            Civil3dE2EEventSink.Record("plugin-initialize-entered");
            // Render mode must be set before any WPF resource is created, so this comes first in
            // initialization.
            ConfigureRenderingForHost();
            try
            {
                // Initialize critical components first
                Initialize();
                new App().Register();
                global::Core.LiveInspectionBridge.Current.Start();
                Civil3dE2EEventSink.Record("plugin-initialize-core-complete");

                PluginTelemetry.CaptureWithContext(
                    "plugin_initialized",
                    contextProvider: () => PluginTelemetryContextFactory.Create(),
                    additionalProperties: new Dictionary<string, object>
                    {
                        ["flow"] = "plugin_startup",
                        ["location"] = "application_initialize"
                    });

                // Use the new DocumentManager for safer event handling
                var documentCollection = Application.DocumentManager;

                CadCommandGate.Initialize();
                documentCollection.DocumentCreated += OnDocCreated;
                documentCollection.DocumentToBeDestroyed += OnDocToBeDestroyed;
                // Mark closing/shutdown on DocumentToBeDestroyed but only clear from idle.
                // EoNew can share a command cycle after the last document is gone on Change Language /
                // restart. DocumentManager.DocumentCount still reports 1 inside DocumentToBeDestroyed.
                // Workspace-only clear leaves DocumentCreated rebuilds blocked; full clear in
                // DocumentToBeDestroyed was too early (initial open). Clear idle is the safe hybrid.
                documentCollection.DocumentActivated += OnDocActivated;

                // Clears any close or shutdown state left from a previous session before the
                // current document is activated in the gate.
                DocumentManager.ExitDocumentCloseOrShutdown();
                CadCommandGate.ActivateDocument(DocumentManager.ActiveDocument);
                ReviewRolloverGuard.RestoreAfterCrashedSession();

                // Provides context for handling communications with Processing and Review button in the palette
                global::Core.WebSocketServer.PayloadDropped = (taskName, ex) =>
                {
                    // The inner exception type and message are appended because the outer message
                    // alone often hides the cause of a dropped payload.
                    var inner = ex.InnerException;
                    var detail = inner is null ? string.Empty : " <- " + inner.GetType().Name + ": " + inner.Message;
                    GradingFeatureLinesLogger.Instance.LogError("WebSocketServer.SendProgress", "Progress payload dropped (" + taskName + "): " + ex.Message + detail, ex);
                };

                TryScheduleE2EAutostartCommand(DocumentManager.ActiveDocument);
            }
            catch (Exception ex)
            {
                WebView2InitLogger.Instance.LogMessage("[PLUGIN] Error initializing plugin", ex);
            }

            // A separate try block lets UI setup, update check and Sentry still run when the
            // document event wiring above throws.
            try
            {
                // These UI components can be initialized after critical paths
                LoadWpfResources();
                Civil3dE2EEventSink.Record("plugin-wpf-resources-loaded");

                // Initialize ribbon tab and buttons
                InitializeRibbon();
                Civil3dE2EEventSink.Record("plugin-ribbon-initialized");

                PluginTelemetry.CaptureWithContext(
                    "plugin_ribbon_initialized",
                    contextProvider: () => PluginTelemetryContextFactory.Create(),
                    additionalProperties: new Dictionary<string, object>
                    {
                        ["flow"] = "plugin_startup",
                        ["location"] = "ribbon"
                    });

                // Maximize the AutoCAD window
                MaximizeAutoCADWindow();

                // WebView2 is now initialized lazily when a palette is opened
                // This significantly improves startup performance

                // Perform silent update check on startup (after a delay)
                var telemetryContextForStartupUpdateTelemetry = PluginTelemetryContextFactory.Create();
                // The update check starts 5 s after startup so it does not compete with ribbon and
                // document initialization.
                Task.Delay(5000).ContinueWith(antecedent =>
                {
                    try
                    {
                        PluginTelemetry.CaptureWithContext(
                            "plugin_update_check_started",
                            contextProvider: () => new Dictionary<string, object>(telemetryContextForStartupUpdateTelemetry),
                            additionalProperties: new Dictionary<string, object>
                            {
                                ["flow"] = "plugin_updates",
                                ["location"] = "startup",
                                ["trigger"] = "startup"
                            });

                        var logger = UpdateLogger.Instance;
                        logger.LogMessage("Performing silent update check on application startup");

                        // The check runs on its own task, so its exceptions are handled inside it
                        // and never reach the outer continuation's catch.
                        _ = Task.Run(async () =>
                        {
                            try
                            {
                                var (updateAvailable, latestVersion) = await UpdateManager.Instance.CheckForUpdatesAsync(silent: true);

                                PluginTelemetry.CaptureWithContext(
                                    updateAvailable
                                        ? "plugin_update_check_available"
                                        : "plugin_update_check_completed",
                                    contextProvider: () => new Dictionary<string, object>(telemetryContextForStartupUpdateTelemetry),
                                    additionalProperties: new Dictionary<string, object>
                                    {
                                        ["flow"] = "plugin_updates",
                                        ["location"] = "startup",
                                        ["trigger"] = "startup",
                                        ["update_available"] = updateAvailable,
                                        ["latest_version"] = latestVersion ?? string.Empty
                                    });
                            }
                            catch (Exception ex)
                            {
                                PluginTelemetry.CaptureWithContext(
                                    "plugin_update_check_failed",
                                    contextProvider: () => new Dictionary<string, object>(telemetryContextForStartupUpdateTelemetry),
                                    additionalProperties: new Dictionary<string, object>
                                    {
                                        ["flow"] = "plugin_updates",
                                        ["location"] = "startup",
                                        ["trigger"] = "startup",
                                        ["error_stage"] = "startup",
                                        ["error_code"] = ex.GetType().Name,
                                        ["error_message"] = ex.Message
                                    });

                                logger.LogException("Error during automatic update check on startup", ex);
                            }
                        });
                    }
                    catch (Exception ex)
                    {
                        WebView2InitLogger.Instance.LogMessage("[PLUGIN] Error checking for updates on startup", ex);
                    }
                });

                // Initialize Sentry telemetry (only if properly configured)
                InitializeSentry();

                Civil3dE2EEventSink.Record("plugin-initialize-complete");

                DesktopCompanionLauncher.EnsureStarted();
            }
            catch (Exception ex)
            {
                Civil3dE2EEventSink.Record("plugin-initialize-failed", properties: new Dictionary<string, object>
                {
                    ["error"] = ex.Message,
                    ["errorType"] = ex.GetType().FullName
                });
                WebView2InitLogger.Instance.LogMessage("[PLUGIN] Error initializing plugin", ex);
            }
        }

        /// <summary>
        /// Loads WPF resources including styles and controls
        /// </summary>
        private void LoadWpfResources()
        {
            try
            {
                // WPF is touched in a local function, so where WPF can't load the catch below
                // reports it.
                MergeWindowStyles();
            }
            catch (Exception ex)
            {
                WebView2InitLogger.Instance.LogMessage("[PLUGIN] Error loading WPF resources", ex);
            }

            static void MergeWindowStyles()
            {
                // Load the compiled XAML resources for WPF components
                var windowStylesDictionary = new ResourceDictionary
                {
                    Source = new Uri("/LORDETEC.Civil3D.Common;component/MVVM/Styles/WindowStyles.xaml", UriKind.Relative)
                };

                // Without a WPF Application object there is nowhere to merge the styles, so they
                // are silently not loaded.
                if (System.Windows.Application.Current is not null)
                {
                    System.Windows.Application.Current.Resources.MergedDictionaries.Add(windowStylesDictionary);
                    WebView2InitLogger.Instance.LogMessage("[PLUGIN] Successfully loaded WPF resources");
                }
            }
        }

        /// <summary>
        /// Initializes the ribbon UI and buttons
        /// </summary>
        private void InitializeRibbon()
        {
            // The handler is attached before checking Ribbon, so a ribbon created later still gets
            // the tab through ItemInitialized.
            ComponentManager.ItemInitialized += _ribbonItemInitializedHandler;

            if (ComponentManager.Ribbon != null)
            {
                EnsureLordetecRibbonTab(hydrateAccountRibbonIfTabAlreadyPresent: true);
                return;
            }

            // With no ribbon yet, only account hydration is scheduled; the tab itself is built
            // when ItemInitialized fires.
            ScheduleAccountRibbonFromStoredAuth();
        }

        /// <summary>
        /// Fire-and-forget ribbon hydration after InitializeAsync has loaded tokens from disk (not from default UI visibility).
        /// </summary>
        private void ScheduleAccountRibbonFromStoredAuth()
        {
            try
            {
                _ = PluginAuthBridgeService.Current.InitializeRibbonAsync();
            }
            catch (InvalidOperationException ex)
            {
                WebView2InitLogger.Instance.LogMessage(
                    "[AUTH] Failed to schedule account ribbon hydration on startup",
                    ex);
            }
            catch (ArgumentNullException ex)
            {
                WebView2InitLogger.Instance.LogMessage(
                    "[AUTH] Failed to schedule account ribbon hydration on startup",
                    ex);
            }
        }

        private void SchedulePreFileCheckFeatureFlagEvaluation()
        {
            // Only the first caller schedules the flag evaluation; the flag is never reset, so the
            // evaluation runs once per plugin lifetime however many times the tab is rebuilt.
            if (Interlocked.Exchange(ref _preFileCheckFlagEvaluationScheduled, 1) != 0)
                return;

            _ = Task.Run(async () =>
            {
                bool? flagEnabled = null;
                try
                {
                    flagEnabled = await PluginTelemetry
                        .EvaluateBooleanFlagAsync("civil3d-pre-file-check-beta")
                        .ConfigureAwait(false);

                    // A null result falls back to showing the Pre File Check panel; when
                    // evaluation throws, the earlier value (false by default) is kept.
                    if (flagEnabled.HasValue)
                    {
                        _preFileCheckRibbonVisible = flagEnabled.Value;
                    }
                    else
                    {
                        _preFileCheckRibbonVisible = true;
                    }
                }
                catch (Exception ex)
                {
                    WebView2InitLogger.Instance.LogMessage(
                        "[RIBBON] Error evaluating pre-file check feature flag",
                        ex);
                }

                // Visibility is applied even after an exception so the ribbon always reflects the
                // current field value.
                AddinRibbonServices.UpdateCommandRibbonButtonVisibility("LORDETEC_PRE_FILE_CHECK ", _preFileCheckRibbonVisible);
                AddinRibbonServices.UpdateRibbonPanelVisibility(_preFileCheckPanelTitle, _preFileCheckRibbonVisible);
                Civil3dE2EEventSink.Record(
                    "pre-file-check-ribbon-visibility",
                    properties: new Dictionary<string, object>
                    {
                        ["flagKey"] = "civil3d-pre-file-check-beta",
                        ["flagEnabled"] = flagEnabled.HasValue ? (object)flagEnabled.Value : null,
                        ["ribbonVisible"] = _preFileCheckRibbonVisible,
                        ["source"] = flagEnabled.HasValue ? "posthog" : "fallback"
                    });
            });
        }

        private void ApplyInternalToolsRibbonVisibility()
        {
            AddinRibbonServices.UpdateCommandRibbonButtonVisibility("TESTINGFILES ", _internalToolsRibbonVisible);
            AddinRibbonServices.UpdateCommandRibbonButtonVisibility("TESTREPORT ", _internalToolsRibbonVisible);
        }

        private void ScheduleInternalToolsAccessEvaluation()
        {
            // Unlike the pre-file-check flag, this guard is released in the finally block, so each
            // later ribbon ensure can evaluate again while no evaluation is running.
            if (Interlocked.Exchange(ref _internalToolsEvaluationInFlight, 1) != 0)
                return;

            _ = Task.Run(async () =>
            {
                // Defaults to false so the internal tools stay hidden unless the access check
                // positively returns true.
                var allowed = false;
                try
                {
                    allowed = await InternalToolsAccessService.Current
                        .IsInternalToolsUserAsync()
                        .ConfigureAwait(false);
                }
                catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
                {
                    // Keep LORDETEC TESTINGFILES/TESTREPORT ribbon buttons hidden when the internal-tools-users
                    // flag cannot prove this customer is an internal/dev/QA user.
                    WebView2InitLogger.Instance.LogMessage(
                        "[RIBBON] Error evaluating internal tools access; keeping internal tools hidden",
                        ex);
                }
                finally
                {
                    Interlocked.Exchange(ref _internalToolsEvaluationInFlight, 0);
                }

                _internalToolsRibbonVisible = allowed;
                ApplyInternalToolsRibbonVisibility();
                Civil3dE2EEventSink.Record(
                    "internal-tools-ribbon-visibility",
                    properties: new Dictionary<string, object>
                    {
                        ["ribbonVisible"] = _internalToolsRibbonVisible
                    });
            });
        }

        /// <summary>
        /// Initializes Sentry telemetry (only if properly configured)
        /// </summary>
        private static void InitializeSentry()
        {
            try
            {
                // Read Sentry configuration from config files (works for both QA and Production)
                string sentryDsn = null;

                // Get environment using the EnvironmentManager instead of string matching
                var environmentManager = EnvironmentManager.Instance;

                // Use environment type directly rather than content-based checks
                if (environmentManager.EnvironmentType == EnvironmentType.Development &&
                    environmentManager.IsDevelopment)
                {
                    PluginTelemetry.CaptureWithContext(
                        "plugin_sentry_skipped",
                        contextProvider: () => PluginTelemetryContextFactory.Create(),
                        additionalProperties: new Dictionary<string, object>
                        {
                            ["flow"] = "plugin_startup",
                            ["location"] = "sentry",
                            ["reason"] = "development_environment"
                        });
                    WebView2InitLogger.Instance.LogMessage("[PLUGIN] Sentry initialization skipped for local development");
                    return;
                }

                // Check QA config file
                var qaConfigPath = Path.Combine(
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Autodesk", "ApplicationPlugins", "AutograderTools.bundle"),
                    "appsettings.json");

                if (File.Exists(qaConfigPath))
                {
                    try
                    {
                        var qaConfigJson = File.ReadAllText(qaConfigPath);
                        dynamic qaConfig = Newtonsoft.Json.JsonConvert.DeserializeObject(qaConfigJson);
                        // A missing file, missing section or unreadable JSON all leave the DSN
                        // empty, which skips Sentry instead of failing startup.
                        if (qaConfig?.SentryConfig != null && qaConfig.SentryConfig.Dsn != null)
                        {
                            sentryDsn = qaConfig.SentryConfig.Dsn.ToString();
                            WebView2InitLogger.Instance.LogMessage("[PLUGIN] Loaded Sentry DSN from configuration");
                        }
                    }
                    catch (Exception ex)
                    {
                        WebView2InitLogger.Instance.LogMessage($"[PLUGIN] Error reading Sentry configuration: {ex.Message}");
                    }
                }

                if (!string.IsNullOrEmpty(sentryDsn))
                {
                    // Configure Sentry with the DSN from configuration
                    SentrySdk.Init(o =>
                    {
                        o.Dsn = sentryDsn;
                        o.Debug = true; // Enable debug logging
                        o.TracesSampleRate = 1.0; // Adjust as needed
                    });

                    SentrySdk.ConfigureScope(scope =>
                    {
                        scope.SetTag("plugin_correlation_id", PluginTelemetryCorrelation.ProcessId);
                    });

                    SentryExceptionHandler.Initialize();
                    PluginTelemetry.CaptureWithContext(
                        "plugin_sentry_initialized",
                        contextProvider: () => PluginTelemetryContextFactory.Create(),
                        additionalProperties: new Dictionary<string, object>
                        {
                            ["flow"] = "plugin_startup",
                            ["location"] = "sentry"
                        });
                    WebView2InitLogger.Instance.LogMessage("[PLUGIN] Sentry initialized successfully");
                }
                else
                {
                    // No DSN found, skip Sentry initialization to avoid log noise
                    PluginTelemetry.CaptureWithContext(
                        "plugin_sentry_skipped",
                        contextProvider: () => PluginTelemetryContextFactory.Create(),
                        additionalProperties: new Dictionary<string, object>
                        {
                            ["flow"] = "plugin_startup",
                            ["location"] = "sentry",
                            ["reason"] = "missing_dsn"
                        });
                    WebView2InitLogger.Instance.LogMessage("[PLUGIN] Sentry initialization skipped - no DSN provided");
                }
            }
            catch (Exception ex)
            {
                PluginTelemetry.CaptureWithContext(
                    "plugin_sentry_failed",
                    contextProvider: () => PluginTelemetryContextFactory.Create(),
                    additionalProperties: new Dictionary<string, object>
                    {
                        ["flow"] = "plugin_startup",
                        ["location"] = "sentry",
                        ["error_stage"] = "initialization",
                        ["error_code"] = ex.GetType().Name,
                        ["error_message"] = ex.Message
                    });
                WebView2InitLogger.Instance.LogMessage("[PLUGIN] Error initializing Sentry", ex);
                // Continue without Sentry - don't let telemetry issues crash the plugin
            }
        }

        private void OnRibbonItemInitialized(object? sender, RibbonItemEventArgs e)
        {
            EnsureLordetecRibbonTab();
        }

        /// <summary>
        /// Runs from every ribbon ItemInitialized event as well as at startup, so it must be
        /// idempotent. The lock keeps concurrent callers from both building the tab.
        /// </summary>
        private void EnsureLordetecRibbonTab(bool hydrateAccountRibbonIfTabAlreadyPresent = false)
        {
            var ribbon = ComponentManager.Ribbon;
            if (ribbon is null)
            {
                return;
            }

            // The dispatcher is captured before any visibility update so background tasks can
            // marshal ribbon changes onto the ribbon's thread.
            AddinRibbonServices.CaptureRibbonDispatcher(ribbon.Dispatcher);

            lock (_ribbonEnsureLock)
            {
                // When the tab already exists, only visibility is reapplied and the async checks
                // are rescheduled; the panels are not rebuilt.
                if (AddinRibbonServices.CustomTabExistsOnCurrentRibbon())
                {
                    AddinRibbonServices.UpdateRibbonPanelVisibility(_preFileCheckPanelTitle, _preFileCheckRibbonVisible);
                    AddinRibbonServices.UpdateCommandRibbonButtonVisibility("LORDETEC_PRE_FILE_CHECK ", _preFileCheckRibbonVisible);
                    SchedulePreFileCheckFeatureFlagEvaluation();
                    ApplyInternalToolsRibbonVisibility();
                    ScheduleInternalToolsAccessEvaluation();
                    // Account hydration runs here only on the startup path. Routine
                    // ItemInitialized events would otherwise reschedule it repeatedly.
                    if (hydrateAccountRibbonIfTabAlreadyPresent)
                    {
                        ScheduleAccountRibbonFromStoredAuth();
                    }

                    return;
                }

                try
                {
                    _addinRibbon = new AddinRibbonServices();
                    var tempRibbonTab = _addinRibbon.CreateTab(_tabTitle);

                    var lordetecCommands = new LordetecCommands();

                    var preFileCheckPanel = _addinRibbon.CreateRibbonPanelSource(tempRibbonTab, _preFileCheckPanelTitle);
                    lordetecCommands.PreFileCheckCommands
                        .Select(command => _addinRibbon.CreateCommandRibbonButton(command.CommandTitle, command.CommandParameter, command.CommandContent, command.CommandExpandedContent, command.CommandSmallIcon, command.CommandLargeIcon, command.RibbonSize))
                        .ToList()
                        .ForEach(tempCommandButton =>
                        {
                            preFileCheckPanel.Items.Add(tempCommandButton);
                        });

                    var coreToolsPanel = _addinRibbon.CreateRibbonPanelSource(tempRibbonTab, _geometryPreparationPanelTitle);
                    lordetecCommands.CoreToolsCommands
                        .Select(command => _addinRibbon.CreateCommandRibbonButton(command.CommandTitle, command.CommandParameter, command.CommandContent, command.CommandExpandedContent, command.CommandSmallIcon, command.CommandLargeIcon, command.RibbonSize))
                        .ToList()
                        .ForEach(tempCommandButton =>
                        {
                            coreToolsPanel.Items.Add(tempCommandButton);
                        });

                    var gradingSettingsPanel = _addinRibbon.CreateRibbonPanelSource(tempRibbonTab, _gradingSettingsPanelTitle);
                    var gradingSettingsStackPanel = new RibbonRowPanel
                    {
                        IsTopJustified = true
                    };

                    foreach (var command in lordetecCommands.GradingSettingsCommands)
                    {
                        var tempCommandButton = _addinRibbon.CreateCommandRibbonButton(command.CommandTitle, command.CommandParameter, command.CommandContent, command.CommandExpandedContent, command.CommandSmallIcon, command.CommandLargeIcon, RibbonItemSize.Standard);
                        SetHorizontal(tempCommandButton);
                        tempCommandButton.Size = RibbonItemSize.Standard;
                        tempCommandButton.ShowImage = true;
                        tempCommandButton.ShowText = true;
                        gradingSettingsStackPanel.Items.Add(tempCommandButton);
                    }

                    // With three or more buttons, a row break after the first two gives two
                    // buttons on the first row and the rest below. With two or fewer, everything
                    // stays on one row.
                    if (gradingSettingsStackPanel.Items.Count > 2)
                    {
                        gradingSettingsStackPanel.Items.Insert(2, new RibbonRowBreak());
                    }

                    gradingSettingsPanel.Items.Add(gradingSettingsStackPanel);

                    var accountPanel = _addinRibbon.CreateRibbonPanelSource(tempRibbonTab, _accountPanelTitle);
                    var accountStackPanel = new RibbonRowPanel
                    {
                        IsTopJustified = true
                    };

                    foreach (var command in lordetecCommands.AccountCommands)
                    {
                        var tempCommandButton = _addinRibbon.CreateCommandRibbonButton(command.CommandTitle, command.CommandParameter, command.CommandContent, command.CommandExpandedContent, command.CommandSmallIcon, command.CommandLargeIcon, RibbonItemSize.Standard);
                        SetHorizontal(tempCommandButton);
                        tempCommandButton.Size = RibbonItemSize.Standard;
                        tempCommandButton.ShowImage = true;
                        tempCommandButton.ShowText = true;
                        accountStackPanel.Items.Add(tempCommandButton);
                    }

                    if (accountStackPanel.Items.Count > 2)
                    {
                        accountStackPanel.Items.Insert(2, new RibbonRowBreak());
                    }

                    accountPanel.Items.Add(accountStackPanel);

                    // Newly built buttons start from the cached visibility values until the async
                    // evaluations below overwrite them.
                    AddinRibbonServices.UpdateCommandRibbonButtonVisibility("LORDETEC_PRE_FILE_CHECK ", _preFileCheckRibbonVisible);
                    AddinRibbonServices.UpdateRibbonPanelVisibility(_preFileCheckPanelTitle, _preFileCheckRibbonVisible);
                    SchedulePreFileCheckFeatureFlagEvaluation();
                    ApplyInternalToolsRibbonVisibility();
                    ScheduleInternalToolsAccessEvaluation();
                    ScheduleAccountRibbonFromStoredAuth();
                }
                catch (Exception ex)
                {
                    WebView2InitLogger.Instance.LogMessage("[PLUGIN] Error ensuring LORDETEC ribbon tab", ex);
                }
            }

            // The WPF orientation is set in a local function, so where WPF can't load the catch
            // above reports it.
            static void SetHorizontal(RibbonButton button) => button.Orientation = Orientation.Horizontal;
        }

        /// <summary>
        /// AutoCAD automatically calls this when the plugin is unloaded
        /// </summary>
        void IExtensionApplication.Terminate()
        {
            // The shutdown state is entered first so document and command handlers running during
            // teardown can see that the application is closing.
            DocumentManager.EnterApplicationShutdown();
            CadCommandGate.Shutdown();
            try
            {
                ComponentManager.ItemInitialized -= _ribbonItemInitializedHandler;
            }
            catch (Exception ex)
            {
                WebView2InitLogger.Instance.LogMessage("[PLUGIN] Error detaching ribbon ItemInitialized handler", ex);
            }

            // Unsubscribe from all document events when the plugin is unloaded
            try
            {
                var documentCollection = Application.DocumentManager;
                documentCollection.DocumentCreated -= OnDocCreated;
                documentCollection.DocumentToBeDestroyed -= OnDocToBeDestroyed;
                documentCollection.DocumentActivated -= OnDocActivated;
            }
            catch (Exception ex)
            {
                WebView2InitLogger.Instance.LogMessage("[PLUGIN] Error detaching document events", ex);
            }

            // Dispose of static resources in a safe order to prevent application hanging
            try
            {
                var logger = WebView2InitLogger.Instance;
                logger.LogMessage("Application shutting down - begin cleanup");
                global::Core.LiveInspectionBridge.Current.Dispose();

                // 1. Activate emergency shutdown mode first - blocks all event handling
                try
                {
                    logger.LogMessage("Activating emergency event cleanup shutdown at application level");
                    EdgeEventMonitor.EnterApplicationShutdownMode();
                    LabelObjectEventMonitor.ClearAllTracking();
                }
                catch (Exception ex)
                {
                    logger.LogMessage("[PLUGIN] Error activating emergency shutdown mode", ex);
                }

                // 2. Dispose WebView instances before other operations - this ensures clean UI shutdown
                try
                {
                    logger.LogMessage("Disposing all WebView instances");
                    WebViewManager.DisposeAllWebViews();
                    logger.LogMessage("WebView disposal completed");
                }
                catch (Exception ex)
                {
                    logger.LogMessage("[PLUGIN] Error disposing WebView instances", ex);
                }

                // 3. Dispose update logger
                try
                {
                    var updateLogger = UpdateLogger.Instance;
                    updateLogger.LogMessage("Application shutting down");
                    updateLogger.Dispose();
                }
                catch (Exception ex)
                {
                    logger.LogMessage("[PLUGIN] Error disposing update logger", ex);
                }

                try
                {
                    AutofixTraceService.FlushAll();
                    AutofixTraceService.DisposeAll();
                }
                catch (Exception ex)
                {
                    logger.LogMessage("[PLUGIN] Error disposing autofix trace service", ex);
                }
            }
            catch (Exception ex)
            {
                // Last-resort error logging
                try { WebView2InitLogger.Instance.LogMessage("[PLUGIN] Critical error during shutdown cleanup", ex); } catch { }
            }

            // The ribbon is deleted only if this instance built it and the ribbon still exists.
            if (ComponentManager.Ribbon != null && _addinRibbon != null)
            {
                _addinRibbon.DeleteRibbon();
            }

            // Final log entry - but do it in a non-blocking way with try/catch
            try
            {
                WebView2InitLogger.Instance.LogMessage("Application shutdown complete");
            }
            catch { } // Swallow any final exception - nothing we can do at this point
            // Pending E2E events are flushed last so the shutdown records above are included.
            Civil3dE2EEventSink.FlushPending();
        }

        /// <summary>
        /// Maximizes the AutoCAD main window
        /// </summary>
        private void MaximizeAutoCADWindow()
        {
            try
            {
                // Get AutoCAD main window handle and maximize it
                ShowWindow(Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle, SW_MAXIMIZE);
            }
            catch (Exception ex)
            {
                WebView2InitLogger.Instance.LogMessage("[PLUGIN] Error maximizing window:", ex);
            }
        }

        private void OnDocCreated(object? sender, DocumentCollectionEventArgs e)
        {
            // A new document ends any close or shutdown state left over from a previous close
            // before its events are wired.
            DocumentManager.ExitDocumentCloseOrShutdown();

            // Re-initialize document event handlers for the new document
            // This ensures command events are properly attached for any new documents
            SafeDocumentAction(e, doc =>
            {
                CadCommandGate.RegisterDocument(doc);

                // Reinitialize document events for the new document
                Initialize(doc);

                WebView2InitLogger.Instance.LogMessage("[PLUGIN] Initialized events for new document");
                TryScheduleE2EAutostartCommand(doc);
            }, "OnDocCreated");

            // Clear project ID for the new/changed document so stale values from the previous document
            // don't cause SKIP (RECREATE_LINE has requiresFileSelection: false and must always run)
            PersistentFileIdService.CurrentProjectId = null;
        }

        /// <summary>
        /// Order matters here: per-document state is invalidated and the close gate entered before
        /// palette tabs are removed, so handlers that run during removal see the closing state.
        /// </summary>
        private void OnDocToBeDestroyed(object? sender, DocumentCollectionEventArgs e)
        {
            ClearUndoCommandOperation(e?.Document);
            CadCommandGate.InvalidateDocument(e?.Document);
            global::Core.LiveInspectionBridge.Current.InvalidateSession();
            DocumentManager.EnterDocumentCloseOrShutdown();
            ScheduleDocumentCloseGateClearOnIdle();

            // Clear the current project ID to prevent it from persisting into new documents
            PersistentFileIdService.CurrentProjectId = null;

            // Clear personalization tab for ALL closing documents
            // (LastDocumentClosed doesn't fire for all close scenarios)
            // Use unified service methods for centralized tab management
            var currentFile = WindowFocusHelper.GetC3DFileName();
            PaletteSetServices.RemoveTabsForFile(currentFile);

            // Keep existing WebSocket cleanup ONLY for last document
            if (Application.DocumentManager.Count == 1)
            {
                SafeDocumentAction(e, doc =>
                {
                    SafeExecute(() => CleanupDocumentState(doc.Name), "CleanupDocumentState on LastDocClosed");
                    // Do not remove all tabs here: that removes all files from the shared network
                }, "OnLastDocClosed");
            }
        }

        /// <summary>
        /// The close gate is cleared on the next Idle rather than right away, so a DocumentCreated
        /// in the same command cycle still sees the closing state. The handler removes itself, so
        /// it runs once per scheduling.
        /// </summary>
        private void ScheduleDocumentCloseGateClearOnIdle()
        {
            EventHandler? idleHandler = null;
            idleHandler = (_, _) =>
            {
                try
                {
                    Application.Idle -= idleHandler;
                    DocumentManager.ExitDocumentCloseOrShutdown();
                    Civil3dE2EEventSink.Record("document-close-gate-cleared");
                }
                catch (Exception ex)
                {
                    WebView2InitLogger.Instance.LogMessage("[PLUGIN] Error clearing document close gate on idle", ex);
                }
            };

            try
            {
                Application.Idle += idleHandler;
            }
            catch (Exception ex)
            {
                WebView2InitLogger.Instance.LogMessage("[PLUGIN] Error scheduling document close gate clear", ex);
            }
        }

        private void OnDocActivated(object? sender, DocumentCollectionEventArgs e)
        {
            CadCommandGate.ActivateDocument(e?.Document);
            global::Core.LiveInspectionBridge.Current.InvalidateSession();
            DocumentManager.ExitDocumentCloseOrShutdown();

            // Clear the stale project ID from the previous document so it doesn't carry over.
            // The new document will perform its own fresh project ID lookup when needed.
            PersistentFileIdService.CurrentProjectId = null;
            Civil3dE2EEventSink.Record("document-activated", e?.Document);
            TryScheduleE2EAutostartCommand(e?.Document);

            // Reactivate and rebuild palette for newly activated document
            // This ensures UI integrity with the document's proper settings
            var server = global::Core.WebSocketServerManager.Server;
            server?.SendProgress(global::Core.WebSocketTask.ActivatePaletteTab.Name, null, null);

            // Check if dropdown already exists for this C3D file to prevent duplicates
            // Don't call RemoveAllTabs here - it triggers save across all files with tab data
            var currentFile = WindowFocusHelper.GetC3DFileName();

            // The palette is rebuilt only when it is shown and has no tab for this file, so tabs
            // are never duplicated on reactivation.
            if (PaletteShownWithoutTab(currentFile))
            {
                // The trailing space terminates the command string sent to the command line.
                var args = GradingStateManager.GetFormParameter(DocumentManager.ActiveDocument) + " ";

                CadCommandGate.Dispatch(
                    DocumentManager.ActiveDocument,
                    args,
                    "DocumentActivated");
            }

            // The palette (WPF hosted in Windows Forms) is read in a local function, so where WPF
            // can't load only this check fails, after the document is activated above.
            [MethodImpl(MethodImplOptions.NoInlining)]
            static bool PaletteShownWithoutTab(string file) =>
                PaletteSetServices.Palette is not null && !PaletteSetServices.TabExistsInPalette(file) && PaletteSetServices.Palette.Visible;
        }

        /// <summary>
        /// E2E autostart is enabled only by the CFB_E2E_AUTOSTART_COMMAND environment variable and
        /// fires at most once per process, on the first matching document.
        /// </summary>
        private void TryScheduleE2EAutostartCommand(Autodesk.AutoCAD.ApplicationServices.Document doc)
        {
            var command = Environment.GetEnvironmentVariable("CFB_E2E_AUTOSTART_COMMAND");
            if (_e2eAutostartCommandScheduled || doc is null || string.IsNullOrWhiteSpace(command))
                return;

            var targetDwg = Environment.GetEnvironmentVariable("CFB_E2E_DWG");
            // When CFB_E2E_DWG is set, only a document whose full path matches it, ignoring case,
            // can trigger the command.
            if (!string.IsNullOrWhiteSpace(targetDwg) &&
                !string.Equals(
                    Path.GetFullPath(doc.Name),
                    Path.GetFullPath(targetDwg),
                    StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            _e2eAutostartCommandScheduled = true;
            // The trailing space acts as Enter when the string is sent to the command line;
            // trimming first avoids a double terminator.
            command = command.TrimEnd() + " ";
            const int defaultDelayMs = 15000;
            var delayMs = defaultDelayMs;
            var configuredDelay = Environment.GetEnvironmentVariable("CFB_E2E_AUTOSTART_COMMAND_DELAY_MS");
            if (!string.IsNullOrWhiteSpace(configuredDelay) && int.TryParse(configuredDelay, out var parsedDelay))
            {
                // Negative or parsed values clamp to 0. Non-numeric values keep the 15000 ms
                // default.
                delayMs = Math.Max(0, parsedDelay);
            }

            var dueAtUtc = DateTime.UtcNow.AddMilliseconds(delayMs);
            // After the due time the command waits up to 2 more minutes for the document to become
            // active and idle. For example, a 15000 ms delay gives up at about 2 min 15 s.
            var deadlineUtc = dueAtUtc.AddMinutes(2);
            Civil3dE2EEventSink.Record("e2e-autostart-command-scheduled", doc, new Dictionary<string, object>
            {
                ["command"] = command,
                ["delayMs"] = delayMs
            });

            EventHandler? idleHandler = null;
            idleHandler = (_, _) =>
            {
                if (DateTime.UtcNow < dueAtUtc)
                    return;

                try
                {
                    var targetDocument = doc ?? DocumentManager.ActiveDocument;
                    var activeDocument = Application.DocumentManager.MdiActiveDocument;
                    var commandActive = Convert.ToInt32(Application.GetSystemVariable("CMDACTIVE"));
                    var commandInProgress = targetDocument?.CommandInProgress ?? string.Empty;
                    var expectedDocumentActive = targetDocument is not null && activeDocument is not null
                        && string.Equals(targetDocument.Name, activeDocument.Name, StringComparison.OrdinalIgnoreCase);
                    // Dispatch only when no command is running (CMDACTIVE 0 and no
                    // CommandInProgress), so the sent string does not feed into another command's
                    // prompts.
                    var readyToDispatch = commandActive == 0 && string.IsNullOrWhiteSpace(commandInProgress);
                    if (!expectedDocumentActive || !readyToDispatch)
                    {
                        if (DateTime.UtcNow < deadlineUtc)
                            return;

                        // The handler unhooks itself on every terminal path: timeout, send or
                        // failure. This means Idle stops polling.
                        Application.Idle -= idleHandler;
                        Civil3dE2EEventSink.Record("e2e-autostart-command-failed", targetDocument, new Dictionary<string, object>
                        {
                            ["command"] = command,
                            ["error"] = "Timed out waiting for the target document to become active and quiescent.",
                            ["commandActive"] = commandActive,
                            ["commandInProgress"] = commandInProgress,
                            ["expectedDocumentActive"] = expectedDocumentActive
                        });
                        return;
                    }

                    Application.Idle -= idleHandler;
                    targetDocument?.SendStringToExecute(command, true, false, false);
                    Civil3dE2EEventSink.Record("e2e-autostart-command-sent", targetDocument, new Dictionary<string, object>
                    {
                        ["command"] = command,
                        ["commandActive"] = commandActive,
                        ["commandInProgress"] = commandInProgress
                    });
                }
                catch (Exception ex) when (ex is Autodesk.AutoCAD.Runtime.Exception || ex is InvalidOperationException)
                {
                    Application.Idle -= idleHandler;
                    Civil3dE2EEventSink.Record("e2e-autostart-command-failed", doc, new Dictionary<string, object>
                    {
                        ["command"] = command,
                        ["error"] = ex.Message,
                        ["errorType"] = ex.GetType().FullName
                    });
                    WebView2InitLogger.Instance.LogMessage("[PLUGIN] Error sending E2E autostart command", ex);
                }
            };

            try
            {
                Application.Idle += idleHandler;
            }
            catch (Exception ex) when (ex is COMException || ex is Autodesk.AutoCAD.Runtime.Exception || ex is InvalidOperationException)
            {
                Civil3dE2EEventSink.Record("e2e-autostart-command-failed", doc, new Dictionary<string, object>
                {
                    ["command"] = command,
                    ["error"] = ex.Message,
                    ["errorType"] = ex.GetType().FullName
                });
                WebView2InitLogger.Instance.LogMessage("[PLUGIN] Error scheduling E2E autostart command", ex);
            }
        }

        /// <summary>
        /// Handles Save As command by closing palette and resetting tabs
        /// </summary>
        private void OnDocumentSavedAs()
        {
            // Only process if grading is in progress
            if (GradingStateManager.EntirePanelClosed || !(PaletteSetServices.Palette?.Visible ?? false))
                return;

            // Close palette and clear tabs for fresh start in new file context
            if (PaletteSetServices.RemoveTabsForFile(WindowFocusHelper.GetC3DFileName()))
            {
                var args = GradingStateManager.GetFormParameter(DocumentManager.ActiveDocument) + " ";

                CadCommandGate.Dispatch(
                    DocumentManager.ActiveDocument,
                    args,
                    "DocumentSavedAs");
            }
            else
            {
                // Close socket server and clear all palette related tabs if it's last document
                if (Application.DocumentManager.Count == 1)
                {
                    WebSocketListenerHelper.StopListener(null);
                    PaletteSetServices.RemoveAllTabs();
                }
            }

            // Clear project ID so new project ID will be retrieved for the Save As file
            PersistentFileIdService.CurrentProjectId = null;
        }

        private void SafeExecute(System.Action action, string context)
        {
            try
            {
                action();
            }
            catch (System.Exception ex)
            {
                WebView2InitLogger.Instance.LogMessage($"[PLUGIN] Error in {context}", ex);
            }
        }

        /// <summary>
        /// A null args object or a null document skips the action without error.
        /// </summary>
        private void SafeDocumentAction(DocumentCollectionEventArgs e, System.Action<Document> action, string context)
        {
            try
            {
                if (e?.Document != null)
                    action(e.Document);
            }
            catch (System.Exception ex)
            {
                WebView2InitLogger.Instance.LogMessage($"[PLUGIN] Error in {context}", ex);
            }
        }

        private void CleanupDocumentState(string docName)
        {
            SafeExecute(() =>
            {
                // Clear project ID
                PersistentFileIdService.CurrentProjectId = null;

                // Stop WebSocket connections
                WebSocketListenerHelper.StopListener(null);
                PluginTelemetrySessionContextService.ClearFrontendSessionId(docName);
                PluginTelemetrySessionContextService.ClearActorIdentity(docName);
                PluginTelemetrySessionContextService.ClearActiveCommand(docName);

                // Close palette and clear tabs - queue on main thread but don't block
                var dispatcher = System.Windows.Application.Current?.Dispatcher
                                 ?? System.Windows.Threading.Dispatcher.CurrentDispatcher;
                // The fallback dispatcher cannot be null, so in practice this return is reached
                // only through the null check.
                if (dispatcher == null)
                {
                    return;
                }

                dispatcher.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.Background,
                    new System.Action(() =>
                    {
                        SafeExecute(() =>
                        {
                            // The close gate is held around RemoveAllTabs and always released in
                            // finally so palette-triggered handlers see a closing state during
                            // removal.
                            DocumentManager.EnterDocumentCloseOrShutdown();
                            try
                            {
                                PaletteSetServices.RemoveAllTabs();
                                WebView2InitLogger.Instance.LogMessage($"[PLUGIN] Palettes cleared: {docName}");
                            }
                            finally
                            {
                                DocumentManager.ExitDocumentCloseOrShutdown();
                            }
                        }, "Removing palettes");
                    }));
            }, "CleanupDocumentState");
        }

        public void Initialize(Autodesk.AutoCAD.ApplicationServices.Document doc = null)
        {
            if (doc is null)
            {
                doc = DocumentManager.ActiveDocument;
                if (doc is null)
                    return;
            }
            try
            {
                // Reading Database forces early failure on a document that is not usable, so the
                // catch below skips the event wiring.
                _ = doc.Database;
                // Removing each handler before adding it keeps a document from getting duplicate
                // handlers when Initialize runs again for it, both at startup and from
                // DocumentCreated.
                doc.CommandWillStart -= OnCommandWillStart;
                doc.CommandWillStart += OnCommandWillStart;
                doc.CommandEnded -= OnCommandEnded;
                doc.CommandEnded += OnCommandEnded;
                doc.CommandCancelled -= OnCommandCancelled;
                doc.CommandCancelled += OnCommandCancelled;
                doc.CommandFailed -= OnCommandFailed;
                doc.CommandFailed += OnCommandFailed;
                Civil3dE2EEventSink.Record("document-events-initialized", doc);
            }
            catch (Exception ex)
            {
                WebView2InitLogger.Instance.LogMessage("[PLUGIN] Error initializing document events", ex);
            }
        }

        private void OnCommandWillStart(object? sender, CommandEventArgs e)
        {
            try
            {
                RecordUndoCommandBreadcrumb("started", sender, e);
                Civil3dE2EEventSink.Record("command-will-start", sender as Document,
                    new Dictionary<string, object> { ["command"] = e?.GlobalCommandName ?? string.Empty });

                // Only handle SAVEAS - LastDocumentClosed handles document closing, updateJson handles dropdown updates
                if (string.Equals(e?.GlobalCommandName, "SAVEAS", System.StringComparison.OrdinalIgnoreCase))
                {
                    OnDocumentSavedAs();
                }
            }
            catch (Exception ex)
            {
                WebView2InitLogger.Instance.LogMessage("[PLUGIN] Error in OnCommandWillStart", ex);
            }
        }

        private void OnCommandEnded(object? sender, CommandEventArgs e)
        {
            try
            {
                RecordUndoCommandBreadcrumb("ended", sender, e);
                Civil3dE2EEventSink.Record("command-ended", sender as Document,
                    new Dictionary<string, object> { ["command"] = e?.GlobalCommandName ?? string.Empty });
            }
            catch (Exception ex)
            {
                WebView2InitLogger.Instance.LogMessage("[PLUGIN] Error in OnCommandEnded", ex);
            }
            finally
            {
                // The gate is notified in finally so a failure while logging cannot leave it
                // waiting for a command that already ended.
                CadCommandGate.NotifyCommandTerminal();
            }
        }

        private void OnCommandCancelled(object? sender, CommandEventArgs e)
        {
            try
            {
                RecordUndoCommandBreadcrumb("cancelled", sender, e);
                Civil3dE2EEventSink.Record("command-cancelled", sender as Document,
                    new Dictionary<string, object> { ["command"] = e?.GlobalCommandName ?? string.Empty });
            }
            catch (Exception ex)
            {
                WebView2InitLogger.Instance.LogMessage("[PLUGIN] Error in OnCommandCancelled", ex);
            }
            finally
            {
                CadCommandGate.NotifyCommandTerminal();
            }
        }

        private void OnCommandFailed(object? sender, CommandEventArgs e)
        {
            try
            {
                RecordUndoCommandBreadcrumb("failed", sender, e);
                Civil3dE2EEventSink.Record("command-failed", sender as Document,
                    new Dictionary<string, object> { ["command"] = e?.GlobalCommandName ?? string.Empty });
            }
            catch (Exception ex)
            {
                WebView2InitLogger.Instance.LogMessage("[PLUGIN] Error in OnCommandFailed", ex);
            }
            finally
            {
                CadCommandGate.NotifyCommandTerminal();
            }
        }

        private static void RecordUndoCommandBreadcrumb(string phase, object? sender, CommandEventArgs? e)
        {
            var commandName = e?.GlobalCommandName ?? string.Empty;
            if (!DocumentManager.IsUndoOrRedoCommand(commandName))
                return;

            if (sender is not Document doc)
                return;

            // Documents are keyed by object identity, not by name, so a renamed or Save-As
            // document keeps its entry; the same document always maps to the same key while it is
            // alive.
            var documentIdentity = RuntimeHelpers.GetHashCode(doc);
            string? operationId;
            var isStarted = string.Equals(phase, "started", StringComparison.Ordinal);
            lock (UndoCommandBreadcrumbLock)
            {
                // A "started" phase always opens a fresh operation id and overwrites any earlier
                // unfinished one for the same document, so a missed terminal event cannot leak
                // into the next undo.
                if (isStarted)
                {
                    operationId = Guid.NewGuid().ToString("N");
                    ActiveUndoCommandOperations[documentIdentity] = operationId;
                }
                else if (ActiveUndoCommandOperations.TryGetValue(documentIdentity, out operationId))
                {
                    ActiveUndoCommandOperations.Remove(documentIdentity);
                }
                else
                {
                    operationId = null;
                }
            }

            var properties = new Dictionary<string, object>
            {
                ["command"] = commandName,
                ["phase"] = phase,
                ["documentIdentity"] = documentIdentity
            };
            if (!string.IsNullOrWhiteSpace(operationId))
            {
                properties["operationId"] = operationId!;
            }
            else
            {
                properties["orphanedTerminal"] = true;
            }

            if (DocumentManager.TryCaptureUndoDiagnosticState(sender as Document, out var state))
            {
                properties["commandInProgress"] = state.CommandInProgress;
                properties["undoRecording"] = state.UndoRecording;
                // Reaching this branch means the diagnostic capture succeeded, so the transaction
                // manager is recorded as not disposed.
                properties["transactionManagerDisposed"] = false;
                properties["activeTransactionCount"] = state.ActiveTransactionCount;
                properties["openedObjectCount"] = state.OpenedObjectCount;
                properties["hasTopTransaction"] = state.HasTopTransaction;
                properties["topTransactionDisposed"] = state.TopTransactionDisposed;
            }
            else
            {
                properties["hostStateUnavailable"] = true;
            }

            try
            {
                // Recording sits outside the lock so slow breadcrumb I/O never blocks other
                // documents' command events.
                Civil3dE2EEventSink.RecordCrashBreadcrumb(
                    string.IsNullOrWhiteSpace(operationId) ? "cad-undo-command-orphaned-terminal" : $"cad-undo-command-{phase}",
                    properties,
                    state?.DocumentName);
            }
            catch (Exception ex)
            {
                WebView2InitLogger.Instance.LogMessage("[PLUGIN] Failed to record CAD undo command breadcrumb", ex);
            }
        }

        /// <summary>
        /// Called from DocumentToBeDestroyed so an unfinished undo on a closing document does not
        /// stay in the static map.
        /// </summary>
        private static void ClearUndoCommandOperation(Document? document)
        {
            if (document is null)
                return;

            var documentIdentity = RuntimeHelpers.GetHashCode(document);
            lock (UndoCommandBreadcrumbLock)
            {
                ActiveUndoCommandOperations.Remove(documentIdentity);
            }
        }
    }
}
