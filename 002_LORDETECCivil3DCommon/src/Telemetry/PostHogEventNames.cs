namespace LORDETEC.Civil3D.Common.Telemetry
{
    /// <summary>
    /// Centralized PostHog event names used by plugin commands and UI.
    /// </summary>
    public static class PostHogEventNames
    {
        /// <summary>A message arrived over the shared web-to-plugin bridge.</summary>
        public const string PluginWebMessageReceived = "plugin_web_message_received";
        /// <summary>A plugin command was dispatched.</summary>
        public const string PluginCommandStarted = "plugin_command_started";
        /// <summary>A plugin command finished successfully.</summary>
        public const string PluginCommandCompleted = "plugin_command_completed";
        /// <summary>A plugin command failed.</summary>
        public const string PluginCommandFailed = "plugin_command_failed";
        /// <summary>A plugin command was cancelled by the user.</summary>
        public const string PluginCommandCancelled = "plugin_command_cancelled";
        /// <summary>A progress update was emitted by a plugin operation.</summary>
        public const string PluginProgressUpdated = "plugin_progress_updated";
        /// <summary>The web progress UI signalled it is ready to receive updates.</summary>
        public const string PluginProgressReadyReceived = "plugin_progress_ready_received";
        /// <summary>The progress UI fell back to a non-interactive update path.</summary>
        public const string PluginProgressFallbackTriggered = "plugin_progress_fallback_triggered";
        /// <summary>The plugin finished initialization.</summary>
        public const string PluginInitialized = "plugin_initialized";
        /// <summary>The plugin ribbon was added to the host application.</summary>
        public const string PluginRibbonInitialized = "plugin_ribbon_initialized";
        /// <summary>An update check was started.</summary>
        public const string PluginUpdateCheckStarted = "plugin_update_check_started";
        /// <summary>An update check completed with no actionable result.</summary>
        public const string PluginUpdateCheckCompleted = "plugin_update_check_completed";
        /// <summary>An update check found an update available.</summary>
        public const string PluginUpdateCheckAvailable = "plugin_update_check_available";
        /// <summary>An update check failed.</summary>
        public const string PluginUpdateCheckFailed = "plugin_update_check_failed";
        /// <summary>The Sentry crash reporter was initialized.</summary>
        public const string PluginSentryInitialized = "plugin_sentry_initialized";
        /// <summary>Sentry initialization was skipped (for example, in development).</summary>
        public const string PluginSentrySkipped = "plugin_sentry_skipped";
        /// <summary>Sentry initialization failed.</summary>
        public const string PluginSentryFailed = "plugin_sentry_failed";
        /// <summary>A plugin floating window was opened.</summary>
        public const string PluginWindowOpened = "plugin_window_opened";
        /// <summary>A CAD export operation started.</summary>
        public const string CadExportStarted = "cad_export_started";
        /// <summary>A CAD export operation completed successfully.</summary>
        public const string CadExportSucceeded = "cad_export_succeeded";
        /// <summary>A CAD export operation failed.</summary>
        public const string CadExportFailed = "cad_export_failed";
        /// <summary>A CAD export operation was cancelled by the user.</summary>
        public const string CadExportCancelled = "cad_export_cancelled";
    }
}
