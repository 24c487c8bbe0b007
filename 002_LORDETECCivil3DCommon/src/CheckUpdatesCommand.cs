/*
 * Checks for plugin updates, shows the result on the DRTWRKUPDATES ribbon button, and opens a
 * small update window on demand. Creating the command starts a background check tagged
 * "bootstrap", which sends no telemetry. The command itself runs a "manual" check that sends
 * start, result and failure events, then calls Run on the thread that started it. A successful
 * check defers the ribbon update to the next Idle event and there rewrites the static
 * CurrentLabel. Run uses that label as the window title to find and refocus an open window instead
 * of opening a second one.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Windows;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.MVVM.Components;
using System.Windows;
using System.Windows.Controls;
using LORDETEC.Civil3D.Common.MVVM.Helpers;
using LORDETEC.Civil3D.Common.Services;
using LORDETEC.Civil3D.Common.Telemetry;

namespace LORDETEC.Civil3D.Common;

public class CheckUpdatesCommand : BaseCommand
{
    public const string Parameter = "DRTWRKUPDATES ";
    public const string Title = "Check for Updates";
    public const string Content = "Check for Updates";
    public const string ExpandedContent = "Check for and install updates to the LORDETEC Autograder Toolkit";
    public const string SmallIcon = "Icons/update-small.ico";
    public const string LargeIcon = "Icons/update-large.ico";
    /// <summary>
    /// Used as the update window's title and as the key for finding that window. It ends in "- "
    /// until a check completes it with the result of GetC3DVersion, or with "vUnknown" on failure.
    /// </summary>
    public static string CurrentLabel { get; private set; } = "LORDETEC: Check for Updates - ";
    /// <summary>
    /// Holds the most recent window that Run created; each new window replaces the reference
    /// without closing the old one.
    /// </summary>
    public static Window UpdateWindow { get; set; }

    public override RibbonItemSize RibbonSize => RibbonItemSize.Standard;
    public override string CommandTitle => "Check for Updates";
    public override string CommandContent => "Check for Updates";
    public override string CommandLargeIcon => LargeIcon;
    public override string CommandSmallIcon => SmallIcon;
    public override string CommandExpandedContent => ExpandedContent;
    public override string CommandParameter => Parameter;

    public CheckUpdatesCommand()
    {
        // Fire-and-forget: the constructor returns before the check finishes, and any exception
        // from it is swallowed.
        Task.Run(async () =>
        {
            try
            {
                await InitializeUpdateButtonAsync("bootstrap");
            }
            catch
            {
            }
        });
    }

    /// <summary>
    /// Any trigger other than "bootstrap", compared ignoring case, emits telemetry. With no
    /// UpdateManager instance, the label becomes vUnknown and the ribbon is left unchanged.
    /// </summary>
    internal static async Task InitializeUpdateButtonAsync(string trigger = "manual")
    {
        try
        {
            // #1 Starting silent check
            if (!string.Equals(trigger, "bootstrap", StringComparison.OrdinalIgnoreCase))
            {
                PluginTelemetry.CaptureWithContext("plugin_update_check_started", () => PluginTelemetryContextFactory.Create(null), new()
                {
                    { "flow", "plugin_updates" },
                    { "location", "check_updates_command" },
                    { "trigger", trigger },
                });
            }
            UpdateLogger.Instance.LogMessage("Silent update check initiated");
            var update = UpdateManager.Instance;
            if (update is null)
            {
                CurrentLabel = "LORDETEC: Check for Updates - vUnknown";
                return;
            }
            // The returned pair says whether an update exists and which version is the latest; the
            // name of the result event depends on the first value.
            var (updateAvailable, latestVersion) = await update.CheckForUpdatesAsync(true);
            if (!string.Equals(trigger, "bootstrap", StringComparison.OrdinalIgnoreCase))
            {
                PluginTelemetry.CaptureWithContext(updateAvailable ? "plugin_update_check_available" : "plugin_update_check_completed", () => PluginTelemetryContextFactory.Create(null), new()
                {
                    { "flow", "plugin_updates" },
                    { "location", "check_updates_command" },
                    { "trigger", trigger },
                    { "update_available", updateAvailable },
                    { "latest_version", latestVersion ?? string.Empty },
                });
            }

            // Prepare UI label/icons
            string label = updateAvailable ? "Update Available v" + latestVersion : "Check for Updates";
            // With an update and latestVersion "1.4.0", the button label becomes "Update Available
            // v1.4.0", its content is empty and the updateAvailable icons are used. Otherwise the
            // default text and icons are restored.
            string content = updateAvailable ? "" : "Check for Updates";
            string expanded = ExpandedContent;
            string smallIcon = updateAvailable ? "Icons/updateAvailable-small.ico" : SmallIcon;
            string largeIcon = updateAvailable ? "Icons/updateAvailable-large.ico" : LargeIcon;

            // Defer UI changes to idle to avoid modal launch conflicts
            EventHandler handler = null;
            // The handler removes itself after its first run, so the ribbon and label are updated
            // once, on the first Idle after the check. Declaring handler before assigning it lets
            // the lambda refer to itself. A window opened before that Idle still uses the older
            // label.
            handler = (s, e) =>
            {
                CurrentLabel = "LORDETEC: Check for Updates - " + WindowFocusHelper.GetC3DVersion();
                AddinRibbonServices.UpdateRibbonButtonInfo(Parameter, label, content, expanded, smallIcon, largeIcon);
                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= handler;
            };
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += handler;
        }
        catch (System.Exception ex)
        {
            // #3 Network, parsing, or API failure
            if (!string.Equals(trigger, "bootstrap", StringComparison.OrdinalIgnoreCase))
            {
                PluginTelemetry.CaptureWithContext("plugin_update_check_failed", () => PluginTelemetryContextFactory.Create(null), new()
                {
                    { "flow", "plugin_updates" },
                    { "location", "check_updates_command" },
                    { "trigger", trigger },
                    { "error_stage", "check_updates_command" },
                    { "error_code", ex.GetType().Name },
                    { "error_message", ex.Message },
                });
            }
            UpdateLogger.Instance.LogException("Error checking for updates", ex);
            // The ribbon button is left as it was; only the window title text changes.
            CurrentLabel = "LORDETEC: Check for Updates - vUnknown";
        }
    }

    [CommandMethod("DRTWRKUPDATES")]
    public async void ExecuteCheckUpdatesCommand()
    {
        try
        {
            // Captured before the await, so Run is invoked on the thread that received the command
            // even if the check resumes on another thread.
            var uiDispatcher = Dispatcher.CurrentDispatcher;
            await InitializeUpdateButtonAsync("manual");
            uiDispatcher.Invoke(() => Run(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument));
        }
        catch (System.Exception ex)
        {
            // This also catches the exception that Run rethrows, so such errors are logged twice
            // and never leave this async void method.
            UpdateLogger.Instance.LogException("Error executing check updates command", ex);
        }
    }

    protected override void Run(Document doc)
    {
        try
        {
            UpdateLogger.Instance.LogMessage("Check for updates command executed from ribbon");
            // Runs on the dispatcher of the current thread, which the command keeps as the CAD UI
            // thread.
            Dispatcher.CurrentDispatcher.Invoke(() =>
            {
                // If a window with the current label exists, switch to it
                if (WindowFocusHelper.FindWindowByTitle(CurrentLabel))
                {
                    WindowFocusHelper.FocusWindowByTitle(CurrentLabel);
                    return;
                }

                // SizeToContent.Height lets the height follow the UpdateNotification content,
                // while the width stays at 480.
                var window = new Window
                {
                    Title = CurrentLabel,
                    Width = 480,
                    Height = 340,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    ResizeMode = ResizeMode.NoResize,
                    SizeToContent = SizeToContent.Height,
                    Background = new SolidColorBrush(Color.FromRgb(45, 45, 48)),
                    Foreground = Brushes.White,
                    BorderBrush = new SolidColorBrush(Color.FromRgb(0, 122, 204)),
                    BorderThickness = new Thickness(1),
                };
                UpdateWindow = window;
                WindowBehaviors.SetIsDraggable(UpdateWindow, true);
                UpdateWindow.Content = new UpdateNotification();
                // Show is non-modal, so Run returns while the window stays open.
                UpdateWindow.Show();
            });
        }
        catch (System.Exception ex)
        {
            UpdateLogger.Instance.LogException("Error executing check for updates command", ex);
            GradingFeatureLinesLogger.Debug($"Failed to check for updates: {ex}");
            doc?.Editor?.WriteMessage($"\nFailed to check for updates: {ex.Message}\n");
            // Rethrown after being written to the update log, the feature-lines log and the
            // command line.
            throw;
        }
    }
}
