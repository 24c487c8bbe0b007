/*
 * Base for the plugin's ribbon commands. A [CommandMethod] entry in a subclass calls
 * ExecuteCommand, which runs a shared startup sequence and then the subclass's Run on the active
 * document. That sequence records progress events and sends window-opened telemetry. It then
 * stores the form title for the current file in GradingStateManager, creates the DocumentManager
 * and ModalManager, and registers two WebSocket listeners that switch palette tabs or the active
 * drawing when messages arrive. Subclasses supply ribbon text, icons and the command parameter
 * through abstract properties, and may override the default settings and telemetry values. Any
 * exception in the sequence is recorded, shown in a message box and sent to Sentry.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System;
using LORDETEC.Civil3D.Common.MVVM.Views;
using Autodesk.Windows;
using LORDETEC.Civil3D.Common.Services;
using Newtonsoft.Json.Linq;
using LORDETEC.Civil3D.Common.Managers;
using Core;
using Commands.Production;
using LORDETEC.Civil3D.Common.Telemetry;
using LORDETEC.Civil3D.Common.Loggers;

namespace LORDETEC.Civil3D.Common;

public abstract class BaseCommand
{
    /// <summary>
    /// Filled in the constructor from InitializeSettings, so it is null for a subclass whose
    /// override returns null.
    /// </summary>
    public List<SettingModel> _settings;

    private string _fileName;
    /// <summary>
    /// Re-read on every access, so it follows whichever drawing is active at that moment rather
    /// than the one active when the command object was created.
    /// </summary>
    public static Document _doc => DocumentManager.ActiveDocument;
    protected string _unclassifiedJsonPath;
    protected string _historicalDataJsonPath;

    protected string FileName
    {
        // Computed once and then cached in _fileName, so later reads return the same value even if
        // the active drawing changes. An empty result is not cached, so the lookup runs again on
        // the next read. If the persistent ID lookup throws, the document name without its
        // extension is used instead, e.g. "Site.dwg" gives "Site", or "unknown" when there is no
        // active document.
        get
        {
            // If we have not stored the file name, then get the current active file name.
            if (string.IsNullOrEmpty(_fileName))
            {
                // Get the persistent file name
                try
                {
                    _fileName = PersistentFileIdService.GetOrCreatePersistentFileId(_doc);
                }
                catch (System.Exception ex)
                {
                    WebView2InitLogger.Instance.LogMessage($"Error getting persistent file ID: {ex.Message}", LogLevel.Warning);
                    // Fallback to using the document name
                    _fileName = Path.GetFileNameWithoutExtension(_doc?.Name ?? "unknown");
                }
            }

            return _fileName;
        }
    }

    /// <summary>
    /// InitializeSettings is virtual and runs here in the base constructor, before any subclass
    /// constructor body, so an override must not rely on fields that a subclass constructor sets.
    /// </summary>
    public BaseCommand()
    {
        _settings = InitializeSettings();
    }


    public abstract string CommandTitle { get; }
    public abstract string CommandContent { get; }
    public abstract string CommandExpandedContent { get; }
    public abstract string CommandLargeIcon { get; }
    public abstract string CommandSmallIcon { get; }
    public abstract string CommandParameter { get; }
    public virtual bool IsWizardStep { get; } = false;
    public virtual RibbonItemSize RibbonSize => RibbonItemSize.Large;
    protected virtual bool ShouldTrackCommandWindow => true;
    protected virtual string TelemetryFlow => "plugin_window";
    /// <summary>
    /// Trim drops the trailing space of parameters such as "BUGREPORT ", giving "BUGREPORT";
    /// TelemetryCommandName also lowercases it, giving "bugreport".
    /// </summary>
    protected virtual string TelemetryLocation => CommandParameter?.Trim() ?? "unknown_command";
    protected virtual string TelemetryCommandName => CommandParameter?.Trim()?.ToLowerInvariant() ?? "unknown_command";

    /// <summary>
    /// A field initializer, so it is set before the constructor body runs; it joins the roaming
    /// AppData folder with the bundle folder name from DocumentManager.
    /// </summary>
    protected string _documentFolderPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        DocumentManager.BundleFolder
    );

    protected abstract void Run(Document doc);

    /// <summary>
    /// Nine default entries, each with a label, an empty second argument and a value such as "1%"
    /// or "3"; Max Slope Difference and Y Constraints have no value. Subclasses override this to
    /// change or drop the list.
    /// </summary>
    protected virtual List<SettingModel> InitializeSettings()
    {
        return new List<SettingModel>
        {
            new SettingModel("Min Slope Difference in %", string.Empty, "1%"),
            new SettingModel("Max Slope Difference in %", string.Empty, string.Empty),
            new SettingModel("Max Driveway Slope in %", string.Empty, "5%"),
            new SettingModel("Front Setback Distance in feet", string.Empty, "3"),
            new SettingModel("Side Setback Distance in feet", string.Empty, "2.5"),
            new SettingModel("Rear Setback Distance in feet", string.Empty, "2.5"),
            new SettingModel("Side Setback Max Slope in %", string.Empty, "15%"),
            new SettingModel("Rear Setback Max Slope in %", string.Empty, "1%"),
            new SettingModel("Y Constraints A/B", string.Empty, "")

        };
    }

    /// <summary>
    /// Nothing in this method is awaited, so the whole body, including Run, completes on the
    /// calling thread before the task is returned. The managers and listeners are set up before
    /// Run, so they are already in place when Run opens its UI.
    /// </summary>
    protected async Task ExecuteCommandAsync()
    {
        try
        {
            Civil3dE2EEventSink.Record(
                "base-command-execute-started",
                _doc,
                new Dictionary<string, object>
                {
                    ["command"] = CommandParameter?.Trim() ?? string.Empty,
                    ["title"] = CommandTitle ?? string.Empty,
                    ["isWizardStep"] = IsWizardStep,
                });

            GradingStateManager.EntirePanelClosed = false;
            TrackCommandWindowOpened();

            string fileName = WindowFocusHelper.GetC3DFileName();
            // Wizard steps use the drawing's file name itself as the title, while other commands
            // use CommandTitle. The entry for the current file is overwritten on each run.
            string title = IsWizardStep ? fileName : CommandTitle;
            GradingStateManager.FormTitlesByFile[fileName] = title;

            // Documentation says to new up this class to ensure it's available/setup/ready
            new DocumentManager(_doc);
            new ModalManager();

            Civil3dE2EEventSink.Record(
                "base-command-ui-initialized",
                _doc,
                new Dictionary<string, object>
                {
                    ["command"] = CommandParameter?.Trim() ?? string.Empty,
                    ["title"] = CommandTitle ?? string.Empty,
                });

            WebSocketListenerHelper.StartTaskListener(
                WebSocketTask.ActivatePaletteTab.Name,
                null,
                (msg) => { WebSocketServerManager.ReceivedMessage = msg; },
                (d) =>
                {
                    // When the palette is visible, the tab for the currently active drawing is
                    // activated; when it is hidden or absent, all tabs are removed.
                    if (PaletteSetServices.Palette?.Visible == true)
                    {
                        string activatedFileName = WindowFocusHelper.GetC3DFileName();
                        PaletteSetServices.ActivateTab(activatedFileName);
                    }
                    else
                    {
                        PaletteSetServices.RemoveAllTabsTemp();
                    }
                },
                _doc);

            // Listen for the activate document task, then switch to the specified document
            WebSocketListenerHelper.StartTaskListener(
                WebSocketTask.ActivateDocument.Name,
                null,
                (msg) => { WebSocketServerManager.ReceivedMessage = msg; },
                (doc) => {
                    try
                    {
                        // Reads the message that the first callback stored in
                        // WebSocketServerManager.ReceivedMessage. Only the first open document
                        // whose file name matches, ignoring case, is activated; a missing or empty
                        // name does nothing. Parse and activation errors are swallowed, so a
                        // malformed message does not reach the outer catch.
                        var message = JObject.Parse(WebSocketServerManager.ReceivedMessage);
                        string openDocName = message[WebSocketTask.OpenDocName.Name]?.ToString();
                        if (!string.IsNullOrEmpty(openDocName))
                        {
                            foreach (Document d in Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager)
                            {
                                if (string.Equals(Path.GetFileName(d.Name), openDocName, StringComparison.OrdinalIgnoreCase))
                                {
                                    Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument = d;
                                    break;
                                }
                            }
                        }
                    }
                    catch (System.Exception) { }
                },
                _doc);

            // For subclasses whose Run shows a modal dialog, the run-dispatched event is recorded
            // only after that dialog closes.
            Run(_doc);
            Civil3dE2EEventSink.Record(
                "base-command-run-dispatched",
                _doc,
                new Dictionary<string, object>
                {
                    ["command"] = CommandParameter?.Trim() ?? string.Empty,
                    ["title"] = CommandTitle ?? string.Empty,
                });
        }
        catch (System.Exception e)
        {
            // Failures anywhere above, including inside Run, are recorded with the exception type,
            // shown to the user and reported to Sentry. They are not rethrown.
            Civil3dE2EEventSink.Record(
                "base-command-execute-failed",
                _doc,
                new Dictionary<string, object>
                {
                    ["command"] = CommandParameter?.Trim() ?? string.Empty,
                    ["title"] = CommandTitle ?? string.Empty,
                    ["error"] = e.Message,
                    ["errorType"] = e.GetType().FullName,
                });
            System.Windows.MessageBox.Show(e.Message);
            Sentry.SentrySdk.CaptureException(e);
        }
    }

    private void TrackCommandWindowOpened()
    {
        // Subclasses can suppress the plugin_window_opened event by overriding
        // ShouldTrackCommandWindow to return false.
        if (!ShouldTrackCommandWindow)
        {
            return;
        }

        // The telemetry context is passed as a delegate rather than as a value built here.
        PluginTelemetry.CaptureWithContext("plugin_window_opened", () => PluginTelemetryContextFactory.Create(_doc), new()
        {
            { "flow", TelemetryFlow },
            { "location", TelemetryLocation },
            { "command_name", TelemetryCommandName },
            { "command_title", CommandTitle ?? string.Empty },
        });
    }

    protected void ExecuteCommand()
    {
        try
        {
            // The returned task is discarded. ExecuteCommandAsync catches its own exceptions and
            // has no awaits, so its work is finished by the time this line returns.
            _ = ExecuteCommandAsync();
        }
        catch (System.Exception e)
        {
            System.Windows.MessageBox.Show(e.Message);
            Sentry.SentrySdk.CaptureException(e);
        }
    }
}
