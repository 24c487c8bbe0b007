/*
 * Hosts WPF controls as named tabs of one AutoCAD PaletteSet, each wrapped in an ElementHost, and
 * tears those tabs down again with their view models. A PaletteSetCore instance keeps the tab
 * names, indices and active tab; CreateCore wires its request events to callbacks that act on the
 * PaletteSet, while this class owns the name-to-host dictionary and does all disposal. Most entry
 * points take the shared lock before touching the palette or the dictionary. The PaletteSet is
 * built on first use through the core's initialization request, can be shown after a delay, and is
 * torn down when RemoveAllTabs runs. A deferred StateChanged handler clears every tab and raises
 * OnPaletteClosed when the user hides the palette.
 */
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.MVVM.Components;
using LORDETEC.Civil3D.Common.MVVM.ViewModels;
using LORDETEC.Civil3D.Common.MVVM.Views;
using Microsoft.Web.WebView2.Wpf;
using System.Collections.Generic;
using System.Drawing;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using Commands.Production;
using System;
using static Commands.Production.GradingStateManager;
using Application = System.Windows.Application;
using dwg = Autodesk.AutoCAD.ApplicationServices.Application;
using Form = System.Windows.Forms.Form;
using File = System.IO.File;
using static Core.WebSocketTask;
using Core;
using System.Threading;
using System.Threading.Tasks;
using Visibility = System.Windows.Visibility;
using Autodesk.AutoCAD.DatabaseServices;

namespace LORDETEC.Civil3D.Common
{
    internal static class PaletteSetServices
    {
        #region Fields

        /// <summary>
        /// Fixed identity passed with the title to the PaletteSet constructor in InitializePalette,
        /// so every recreation after RemoveAllTabs uses the same identifier.
        /// </summary>
        private static readonly Guid _paletteGuid = new Guid("9D57E0F8-22ED-4519-B74B-934A3ED220E8");

        private static readonly string _paletteTitle = $"lordetec";

        /// <summary>
        /// Null until InitializePalette runs and set back to null by RemoveAllTabs, which is why
        /// every callback and helper checks it before use.
        /// </summary>
        private static PaletteSet _palette;
        /// <summary>
        /// Visibility seen at the last deferred StateChanged check; reset to false on each
        /// initialization so a hide is only treated as a close after a visible state was observed.
        /// </summary>
        private static bool _wasVisible = false;
        /// <summary>
        /// Tab name to host, filled by ShowProgressPalette and emptied by the removal paths;
        /// lookups use the dictionary's default case-sensitive comparer, unlike
        /// TabExistsInPaletteInternal.
        /// </summary>
        private static readonly Dictionary<string, ElementHost> _tabHosts = new Dictionary<string, ElementHost>();

        /// <summary>
        /// Guards the palette and _tabHosts; C# lock is re-entrant on one thread, so nested calls
        /// such as TabExistsInPaletteInternal under an outer lock do not block.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// 0 or 1; set with CompareExchange so at most one synthetic double-click cycle runs at a
        /// time.
        /// </summary>
        private static int _doubleClickPending = 0;
        /// <summary>
        /// Cursor position of the last synthetic double click, so a second one is not sent at the
        /// same spot.
        /// </summary>
        private static System.Drawing.Point _lastDoubleClickPosition = System.Drawing.Point.Empty;
        /// <summary>
        /// Pending delayed show from ShowProgressPalette; a later call stops and disposes it before
        /// doing anything else.
        /// </summary>
        private static System.Windows.Forms.Timer _unhideTimer;

        // Tab bookkeeping lives in PaletteSetCore; the callbacks below translate its
        // requests onto the AutoCAD PaletteSet.
        private static readonly PaletteSetCore _core = CreateCore();

        // Fires when the AutoCAD PaletteSet (hosting all tabs) has been hidden by the user.
        internal static event Action OnPaletteClosed;

        /// <summary>
        /// Runs once through the static field initializer. The add and replace requests are left as
        /// no-ops because ShowProgressPalette adds hosts to the PaletteSet and swaps their children
        /// itself.
        /// </summary>
        private static PaletteSetCore CreateCore()
        {
            var core = new PaletteSetCore();

            core.OnPaletteInitializationRequired += InitializePalette;
            core.OnTabAddRequired += _ => { };
            core.OnTabReplaceRequired += _ => { };
            core.OnTabRemoveRequired += RemovePaletteTabAt;
            // Indices outside 0..Count-1 are ignored, as is any request made while no palette
            // exists.
            core.OnTabActivateRequired += idx =>
            {
                if (_palette == null) return;
                if (idx < 0 || idx >= _palette.Count) return;

                // Marshal the activation onto the UI thread when called from another thread.
                try
                {
                    var dispatcher = System.Windows.Application.Current?.Dispatcher;
                    if (dispatcher != null && !dispatcher.CheckAccess())
                    {
                        // Invoke is synchronous; the checks are repeated inside because the
                        // palette can be disposed or lose tabs before the UI thread runs the
                        // delegate.
                        dispatcher.Invoke(() =>
                        {
                            if (_palette == null) return;
                            if (idx < 0 || idx >= _palette.Count) return;
                            _palette.Activate(idx);
                        });
                        return;
                    }
                    _palette.Activate(idx);
                }
                catch (InvalidOperationException ex)
                {
                    // Only InvalidOperationException is caught and logged; other exceptions
                    // propagate to whoever raised the activation request.
                    WriteMessage($"\n[PaletteSetServices] Activate({idx}) skipped — palette in invalid state: {ex.Message}");
                }
            };
            core.OnPaletteVisibilityRequired += visible =>
            {
                if (_palette != null) _palette.Visible = visible;
            };
            core.OnSendActiveTabWebSocket += SendActiveTabWebSocket;
            core.OnWizardCleanupRequired += RunWizardCleanup;
            core.OnWriteMessage += WriteMessage;
            // Removes index 0 until the count reaches 0, so indices never shift past the end
            // during the loop.
            core.OnRemoveAllTabsRequired += () =>
            {
                if (_palette == null) return;
                while (_palette.Count > 0) _palette.Remove(0);
            };

            return core;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Names come from the core's list, not from the PaletteSet, so they can differ from what
        /// TabExistsInPalette reports.
        /// </summary>
        internal static IReadOnlyList<string> AddedTabs => _core.AddedTabs;

        internal static PaletteSet Palette => _palette;

        #endregion

        #region Public Tab Methods

        /// <summary>
        /// Adds a WPF control as a tab in the palette, or replaces if exists.
        /// </summary>
        internal static void ShowProgressPalette(string tabName, System.Windows.Controls.Control wpfControl, bool isWide = false, int delayMs = 100,
            bool showImmediately = true, bool activateTab = true)
        {
            // Any exception in the whole sequence is logged and swallowed; the caller gets no
            // signal that the tab was not shown.
            try
            {
                lock (_lock)
                {
                    // Must run before any _palette access below, because InitializePalette is
                    // wired to the core's initialization request and sets _palette.
                    _core.EnsurePaletteInitialized();

                    // Cancel any pending delayed hide from a previous palette close
                    if (_unhideTimer != null)
                    {
                        _unhideTimer.Stop();
                        _unhideTimer.Dispose();
                        _unhideTimer = null;
                    }

                    // Show palette synchronously on AutoCAD thread, before creating WPF content
                    _palette.Visible = showImmediately;

                    // The tab name is stamped on the control and its view model before hosting, on
                    // both the replace and the add path.
                    if (wpfControl is Web2ViewControl web2ViewControl)
                    {
                        web2ViewControl.TabName = tabName;
                        if (web2ViewControl.ViewModel != null)
                            web2ViewControl.ViewModel.TabName = tabName;
                    }

                    // For a Replace the PaletteSet tab and its index stay as they are and only the
                    // host's child is swapped, after the old child is disposed.
                    if (_core.PrepareTab(tabName, showImmediately, activateTab).Kind == TabOperationKind.Replace)
                    {
                        if (_tabHosts.TryGetValue(tabName, out var existingHost))
                        {
                            // Dispose the old WPF control before swapping
                            if (existingHost.Child is IDisposable disposableChild)
                                disposableChild.Dispose();
                            existingHost.Child = wpfControl;
                        }
                    }
                    else
                    {
                        // A new host fills the whole tab and gets its focus handler before it is
                        // added.
                        var host = new ElementHost { Child = wpfControl, Dock = DockStyle.Fill };
                        WireHostEvents(host, tabName);

                        // Add appends, so the new tab's index is Count - 1; with two tabs already
                        // present the new tab is committed to the core as index 2.
                        _palette.Add(tabName, host);
                        _core.CommitNewTab(tabName, _palette.Count - 1);
                        _tabHosts[tabName] = host;
                    }

                    // Goes through the core, which raises OnTabActivateRequired with the tab's
                    // index.
                    if (activateTab)
                        _core.ActivateTab(tabName);

                    // When palette is hidden: show palette after delay so user doesn't see intermediate animations
                    if (!showImmediately)
                    {
                        // Windows Forms timers tick on the UI message loop; with the default
                        // delayMs of 100 the palette appears about 100 ms later.
                        _unhideTimer = new System.Windows.Forms.Timer { Interval = delayMs };
                        // The tick runs once: it shows the palette if it still exists, then stops,
                        // disposes and clears the timer.
                        _unhideTimer.Tick += (s, e) =>
                        {
                            if (_palette != null)
                                _palette.Visible = true;
                            var timer = (System.Windows.Forms.Timer)s;
                            timer.Stop();
                            timer.Dispose();
                            _unhideTimer = null;
                        };
                        _unhideTimer.Start();
                    }
                }
            }
            catch (System.Exception ex)
            {
                WriteMessage($"\n[PaletteSetServices] ShowProgressPalette error: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns the name of the current active tab as tracked by the core.
        /// </summary>
        internal static string GetCurrentTabName()
        {
            return _core.CurrentActiveTab;
        }

        /// <summary>
        /// Tries to locate the live WebView2 control for a given palette tab.
        /// Returns false if the tab does not exist, the host has no children, or the child
        /// content does not expose a ViewModel with a WebViewControl.
        /// </summary>
        internal static bool TryGetWebViewForTab(string tabName, out WebView2 webView)
        {
            // The out value is null on every false return.
            webView = null;

            if (string.IsNullOrEmpty(tabName)) return false;

            lock (_lock)
            {
                // A missing entry, a null host or a host without a child all return false.
                if (!_tabHosts.TryGetValue(tabName, out var host) || host == null || host.Child == null)
                    return false;

                // Only a Web2ViewControl whose view model exposes a non-null WebViewControl
                // qualifies; other child types return false.
                if (host.Child is Web2ViewControl web2View &&
                    web2View.ViewModel != null &&
                    web2View.ViewModel.WebViewControl != null)
                {
                    webView = web2View.ViewModel.WebViewControl;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns true if a tab with the given name is currently added to the palette.
        /// </summary>
        internal static bool TabExists(string tabName)
        {
            return _core.TabExists(tabName);
        }

        internal static bool TabExistsInPalette(string tabName)
        {
            // Checks the PaletteSet's own tab names case-insensitively, whereas TabExists asks the
            // core's list.
            return TabExistsInPaletteInternal(tabName);
        }

        /// <summary>
        /// Activates a tab by name. Safe if tab doesn't exist (no-op).
        /// </summary>
        internal static void ActivateTab(string tabName)
        {
            // Name lookup and the missing-name case are handled by the core; this call takes no
            // lock.
            _core.ActivateTab(tabName);
        }

        /// <summary>
        /// Removes and disposes a single tab by name.
        /// </summary>
        internal static void RemoveAndDisposeTabByName(string tabName)
        {
            // Wraps the helper that requires the caller to hold _lock.
            lock (_lock)
            {
                RemoveAndDisposeTabByNameUnsafe(tabName);
            }
        }

        internal static bool RemoveTabsForFile(string fileName)
        {
            // Null or empty names return false without taking the lock.
            if (string.IsNullOrEmpty(fileName)) return false;

            lock (_lock)
            {
                if (_palette == null || _core.AddedTabs.Count == 0) return false;

                // The core picks the tabs belonging to the file; the loop disposes the matching
                // hosts and drops their dictionary entries.
                IReadOnlyList<string> removedTabs = _core.RemoveTabsForFile(fileName);

                foreach (var removedTab in removedTabs)
                {
                    if (_tabHosts.TryGetValue(removedTab, out var removedHost))
                    {
                        DisposeTabHostChildUnsafe(removedHost);
                        removedHost.Dispose();
                        _tabHosts.Remove(removedTab);
                    }
                }

                // Titles whose value contains the file name, ignoring case, are removed; keys are
                // gathered first so the collection is not changed while it is being enumerated.
                var titleKeysToRemove = new List<string>();
                foreach (var kvp in GradingStateManager.FormTitlesByFile)
                {
                    if (kvp.Value.IndexOf(fileName, StringComparison.OrdinalIgnoreCase) >= 0)
                        titleKeysToRemove.Add(kvp.Key);
                }
                foreach (var key in titleKeysToRemove)
                    GradingStateManager.FormTitlesByFile.Remove(key);

                // True only when the core removed at least one tab; title cleanup runs even when
                // it returns false.
                return removedTabs.Count > 0;
            }
        }

        /// <summary>
        /// Removes all added tabs and clears them, without disposing the palette itself.
        /// </summary>
        internal static void RemoveAllTabsTemp()
        {
            // Unlike RemoveAllTabs, this keeps the PaletteSet object alive for reuse; the
            // StateChanged handler calls it after the user hides the palette.
            lock (_lock)
            {
                // Returns early when no palette exists or the core tracks no tabs, leaving
                // visibility untouched.
                if (_palette == null || _core.AddedTabs.Count == 0) return;

                _palette.Visible = false;

                _core.RemoveAllTabs();
                // Hosts are disposed from a snapshot before the dictionary is cleared.
                DisposeAllTabHostsUnsafe();
                _tabHosts.Clear();

                // Clears the last selected ProgressProcess instance, as RemoveAllTabs does.
                ProgressProcess.Instance = null;
            }
        }

        /// <summary>
        /// Full teardown: tabs, hosts and the PaletteSet itself; the next ShowProgressPalette
        /// builds a new palette through EnsurePaletteInitialized.
        /// </summary>
        internal static void RemoveAllTabs()
        {
            lock (_lock)
            {
                if (_palette == null) return;

                // Hide the palette first to prevent layout crashes during tab removal.
                _palette.Visible = false;

                _core.RemoveAllTabs();
                DisposeAllTabHostsUnsafe();
                _tabHosts.Clear();

                // Dispose the PaletteSet itself so it is recreated fresh on next use.
                _palette.Dispose();
                _palette = null;
                // Keeps the core's state in line with _palette now being null.
                _core.MarkPaletteDisposed();

                // Drop hold on last selected ProgressProcess instance
                ProgressProcess.Instance = null;
            }
        }

        /// <summary>
        /// Runs synchronously under the lock and returns an already completed task; errors are
        /// logged, not surfaced.
        /// </summary>
        internal static Task CloseActiveTab()
        {
            lock (_lock)
            {
                try
                {
                    // The tab whose host holds keyboard focus, or null; the core decides the
                    // target from this hint.
                    string focusedTab = ResolveFocusedTab();
                    string targetTab = _core.ResolveActiveTab(focusedTab);

                    // When no target resolves nothing is removed, but HandlePostRemoval still
                    // runs.
                    if (!string.IsNullOrEmpty(targetTab))
                        RemoveAndDisposeTabByNameUnsafe(targetTab);

                    HandlePostRemoval();
                }
                catch (System.Exception ex)
                {
                    WriteMessage($"\n[PaletteSetServices] CloseActiveTab error: {ex.Message}\n{ex.StackTrace}");
                }
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Closes the specified tab by name. Used for Cancel operations to close
        /// the exact tab that was being worked on, not just the currently active tab.
        /// </summary>
        internal static Task CloseActiveTab(string tabName)
        {
            lock (_lock)
            {
                try
                {
                    // Unknown or empty names return before HandlePostRemoval, so the palette's
                    // visibility is left unchanged.
                    if (string.IsNullOrEmpty(tabName) || !_core.TabExists(tabName)) return Task.CompletedTask;

                    RemoveAndDisposeTabByNameUnsafe(tabName);

                    HandlePostRemoval();
                }
                catch (System.Exception ex)
                {
                    WriteMessage($"\n[PaletteSetServices] CloseActiveTab(tabName) error: {ex.Message}\n{ex.StackTrace}");
                }
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Also wired to the core's OnSendActiveTabWebSocket request; empty names send nothing.
        /// </summary>
        internal static void SendActiveTabWebSocket(string tabName)
        {
            if (string.IsNullOrEmpty(tabName)) return;

            var payload = new Dictionary<string, object>
            {
                { OpenDocName.Name, tabName },
                { "status", "Done" }
            };

            // The payload carries the tab name under OpenDocName.Name and status "Done"; nothing
            // is sent when no server exists.
            WebSocketServerManager.Server?.SendProgress(ActivateDocument.Name, extraData: payload);
        }

        // Wire the per-host GotFocus handler.
        private static void WireHostEvents(ElementHost host, string tabName)
        {
            // Handler runs under _lock and swallows every exception.
            host.GotFocus += (s, e) =>
            {
                lock (_lock)
                {
                    try
                    {
                        // The core is told about every focus change, even when the double-click
                        // cycle below is skipped.
                        _core.NotifyTabGotFocus(tabName);

                        // Sets the flag from 0 to 1; if it was already 1 a cycle is running and
                        // this focus event starts none.
                        if (Interlocked.CompareExchange(ref _doubleClickPending, 1, 0) != 0) return;

                        // BeginInvoke queues onto the host's UI thread, and Task.Run then moves
                        // the delays onto the thread pool so the UI thread is not held.
                        host.BeginInvoke((Action)(() =>
                        {
                            _ = Task.Run(async () =>
                            {
                                await Task.Delay(130);
                                // After 130 ms a double click is sent only if the host is visible,
                                // the left button is up and the cursor has moved since the last
                                // synthetic click.
                                if (host.Visible && !WindowFocusHelper.IsLeftButtonDown() && Cursor.Position != _lastDoubleClickPosition)
                                {
                                    WindowFocusHelper.DoLeftDoubleClickAt(Cursor.Position);
                                    _lastDoubleClickPosition = Cursor.Position;
                                }
                                // The flag stays set for another 130 ms, so focus events that
                                // follow the synthetic click do not start a new cycle.
                                await Task.Delay(130);
                                Interlocked.Exchange(ref _doubleClickPending, 0);
                            });
                        }));
                    }
                    catch { }
                }
            };
        }

        #endregion

        #region Private Helpers

        /// <summary>
        /// The caller must hold _lock. The core's list is checked rather than the PaletteSet's
        /// count, and the core entry goes first, then the host.
        /// </summary>
        private static void RemoveAndDisposeTabByNameUnsafe(string tabName)
        {
            if (_palette == null) return;

            // Check TabExists against the internal list, not Palette.Count.
            if (!_core.TabExists(tabName)) return;

            try
            {
                _core.RemoveTab(tabName);

                if (_tabHosts.TryGetValue(tabName, out var host))
                {
                    // Wizard teardown when a wizard tab is closed.
                    if (host.Child is Web2ViewControl webHost &&
                        webHost.ViewModel != null &&
                        webHost.ViewModel.ViewModel is WizardViewModel)
                    {
                        // Closing a tab whose inner view model is a WizardViewModel also runs the
                        // shared wizard cleanup.
                        RunWizardCleanup();
                    }

                    // Child first, then the host, then the dictionary entry; an exception logs and
                    // leaves the entry in place.
                    DisposeTabHostChildUnsafe(host);
                    host.Dispose();
                    _tabHosts.Remove(tabName);
                }
            }
            catch (System.Exception ex)
            {
                WriteMessage($"\n[PaletteSetServices] Error disposing tab '{tabName}': {ex.Message}");
            }
        }

        private static void DisposeAllTabHostsUnsafe()
        {
            // Snapshot values so dictionary edits during dispose paths cannot invalidate iteration.
            var hosts = new List<ElementHost>(_tabHosts.Values);

            // Each host has its own try, so one failing dispose does not stop the rest.
            foreach (var host in hosts)
            {
                try
                {
                    DisposeTabHostChildUnsafe(host);
                    host.Dispose();
                }
                catch (System.Exception ex)
                {
                    WriteMessage($"\n[PaletteSetServices] Error disposing tab host: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Order: detach the child from the host, dispose the embedded review view model, then the
        /// Web2View view model, then the child; each step logs its own error and continues.
        /// </summary>
        private static void DisposeTabHostChildUnsafe(ElementHost host)
        {
            if (host == null) return;

            var child = host.Child;
            // Captured before the host's Child is cleared on the next line.
            var web2View = host.Child as Web2ViewControl;
            host.Child = null;

            // Embedded wizard review VM is disposed before the generic ViewModel.Dispose.
            if (web2View?.ViewModel?.ViewModel is GradingFeatureLinesReviewViewModel { IsDisposed: false } reviewVm &&
                !ReferenceEquals(Wizard2DReviewViewModel, reviewVm))
            {
                // Already-disposed review view models are skipped, and so is the instance held as
                // Wizard2DReviewViewModel, which this path never disposes.
                try
                {
                    reviewVm.Dispose();
                }
                catch (System.Exception ex)
                {
                    WriteMessage($"\n[PaletteSetServices] Embedded review dispose error: {ex.Message}");
                }
            }

            // Already-disposed view models are skipped.
            if (web2View?.ViewModel is { IsDisposed: false } vm)
            {
                try
                {
                    vm.Dispose();
                }
                catch (System.Exception ex)
                {
                    WriteMessage($"\n[PaletteSetServices] WebView2ViewModel dispose error: {ex.Message}");
                }
            }

            // Disposed last, after its view models.
            if (child is IDisposable disposableChild)
            {
                try
                {
                    disposableChild.Dispose();
                }
                catch (System.Exception ex)
                {
                    WriteMessage($"\n[PaletteSetServices] Child dispose error: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Out-of-range indices and a null palette are ignored; this is the core's tab-removal
        /// callback.
        /// </summary>
        private static void RemovePaletteTabAt(int index)
        {
            if (_palette != null && index >= 0 && index < _palette.Count)
                _palette.Remove(index);
        }

        /// <summary>
        /// Handles post-removal palette state: lets the core compute the next state,
        /// and hides the palette if no tabs remain.
        /// </summary>
        private static void HandlePostRemoval()
        {
            // The core updates its own state first; the palette is hidden only when its tab list
            // is then empty.
            _core.ComputePostRemoval();

            if (_palette != null && _core.AddedTabs.Count == 0)
                _palette.Visible = false;
        }

        /// <summary>
        /// First host in dictionary enumeration order that contains focus, or null when none does.
        /// </summary>
        private static string ResolveFocusedTab()
        {
            foreach (var kvp in _tabHosts)
            {
                if (kvp.Value.ContainsFocus)
                    return kvp.Key;
            }
            return null;
        }

        private static bool TabExistsInPaletteInternal(string tabName)
        {
            // A null palette or empty name returns false before the lock is taken.
            if (_palette == null || string.IsNullOrEmpty(tabName)) return false;

            lock (_lock)
            {
                // Compares each PaletteSet tab Name with the given name, ignoring case.
                for (int i = 0; i < _palette.Count; i++)
                {
                    if (string.Equals(_palette[i].Name, tabName, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }

            return false;
        }

        #endregion

        #region Palette Initialization

        private static void InitializePalette()
        {
            // Runs only from the core's initialization request; the new palette starts hidden.
            _palette = new PaletteSet(_paletteTitle, _paletteGuid);
            _palette.Visible = false;
            _palette.Style = PaletteSetStyles.ShowPropertiesMenu
                           | PaletteSetStyles.ShowCloseButton
                           | PaletteSetStyles.Snappable;
            _palette.DockEnabled = DockSides.Left | DockSides.Right | DockSides.Top | DockSides.Bottom;
            _palette.KeepFocus = false;

            // The handler is attached and _wasVisible reset on each new PaletteSet.
            _palette.StateChanged += OnPaletteStateChanged;
            _wasVisible = false;

            // Size the palette from the primary screen and dock it to the right.
            var screenW = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width;
            var screenH = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Height;
            // Width is 40% of the primary screen, truncated: 1920 pixels gives 768; height is the
            // full screen height.
            var defaultWidth = (int)(screenW * 0.40);

            // Made visible with docking turned off for the SetSize call, docking is then restored
            // and set to the right, and the palette is hidden again; ShowProgressPalette sets the
            // final visibility.
            _palette.Visible = true;
            _palette.DockEnabled = DockSides.None;
            _palette.SetSize(new System.Drawing.Size(defaultWidth, screenH));
            _palette.DockEnabled = DockSides.Left | DockSides.Right | DockSides.Top | DockSides.Bottom;
            _palette.Dock = DockSides.Right;
            _palette.Visible = false;
        }

        /// <summary>
        /// Does nothing when no wizard review view model is held. The cleanup is not awaited; the
        /// continuation runs only when the task faults and logs the base exception's message.
        /// </summary>
        private static void RunWizardCleanup()
        {
            var vm = GradingStateManager.Wizard2DReviewViewModel;
            if (vm == null) return;

            vm.RunWindowCloseCleanupAsync(disposeIfWizard: false)
              .ContinueWith(task =>
              {
                  WriteMessage($"\n[PaletteSetServices] Wizard cleanup error: {task.Exception?.GetBaseException()?.Message}");
              }, CancellationToken.None,
              TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
              TaskScheduler.Default);
        }

        /// <summary>
        /// Logger failures are swallowed so logging can never throw into the catch blocks that call
        /// it.
        /// </summary>
        private static void WriteMessage(string message)
        {
            try { GradingFeatureLinesLogger.Debug(message); }
            catch { }
        }

        /// <summary>
        /// Palette close/hide handler. When the user hides the palette, all tabs are removed
        /// and OnPaletteClosed is raised.
        /// </summary>
        private static void OnPaletteStateChanged(object sender, PaletteSetStateEventArgs e)
        {
            // The outer try only covers creating and starting the timer; the tick has its own
            // handler.
            try
            {
                // Defer until after AutoCAD finishes its own processing (close animation,
                // state transition).
                var deferTimer = new System.Windows.Forms.Timer { Interval = 200 };
                // The timer is stopped and disposed first, so each StateChanged event leads to one
                // deferred check 200 ms later.
                deferTimer.Tick += (s, te) =>
                {
                    var timer = (System.Windows.Forms.Timer)s;
                    timer.Stop();
                    timer.Dispose();

                    try
                    {
                        // RemoveAllTabs may have disposed the palette during the delay.
                        if (_palette == null)
                        {
                            return;
                        }

                        var currentVisible = _palette.Visible;

                        // A close counts only when the palette was seen visible, is now hidden and
                        // the event state is Hide; tabs are cleared while the PaletteSet is kept.
                        if (_wasVisible && !currentVisible && e.NewState == StateEventIndex.Hide)
                        {
                            GradingStateManager.EntirePanelClosed = true;

                            RemoveAllTabsTemp();
                            OnPaletteClosed?.Invoke();
                        }

                        // Updated on every tick, so a later hide is measured against this
                        // visibility.
                        _wasVisible = currentVisible;
                    }
                    catch (System.Exception ex)
                    {
                        WriteMessage($"\n[PaletteSetServices] Deferred StateChanged error: {ex.Message}");
                    }
                };
                deferTimer.Start();
            }
            catch (System.Exception ex)
            {
                WriteMessage($"\n[PaletteSetServices] StateChanged error: {ex.Message}");
            }
        }
        #endregion
    }

    /// <summary>
    /// Immutable result of the core's PrepareTab; this class reads only Kind.
    /// </summary>
    public sealed class TabOperation
    {
        public TabOperationKind Kind { get; }
        public string TabName { get; }
        public int ExistingIndex { get; }
        public bool ShowImmediately { get; }
        public bool ActivateTab { get; }

        public TabOperation(TabOperationKind kind, string tabName, int existingIndex,
            bool showImmediately, bool activateTab)
        {
            Kind = kind;
            TabName = tabName;
            ExistingIndex = existingIndex;
            ShowImmediately = showImmediately;
            ActivateTab = activateTab;
        }
    }

    /// <summary>
    /// Immutable pair describing what follows a tab removal.
    /// </summary>
    public sealed class PostRemovalAction
    {
        public PostRemovalKind Kind { get; }
        public string NextTabName { get; }

        public PostRemovalAction(PostRemovalKind kind, string nextTabName)
        {
            Kind = kind;
            NextTabName = nextTabName;
        }
    }

    /// <summary>
    /// Exact, case-sensitive matches: "Valid" gives green, "Invalid" and "Error" give red, any
    /// other string and any non-string give gray; a new brush is created per call.
    /// </summary>
    public class StatusToColorConverter : global::System.Windows.Data.IValueConverter
    {
        public object Convert(object value, global::System.Type targetType, object parameter, global::System.Globalization.CultureInfo culture)
        {
            if (value is string status)
            {
                switch (status)
                {
                    case "Valid": return new global::System.Windows.Media.SolidColorBrush(global::System.Windows.Media.Colors.Green);
                    case "Invalid":
                    case "Error": return new global::System.Windows.Media.SolidColorBrush(global::System.Windows.Media.Colors.Red);
                    default: return new global::System.Windows.Media.SolidColorBrush(global::System.Windows.Media.Colors.Gray);
                }
            }
            return new global::System.Windows.Media.SolidColorBrush(global::System.Windows.Media.Colors.Gray);
        }

        public object ConvertBack(object value, global::System.Type targetType, object parameter, global::System.Globalization.CultureInfo culture)
        {
            // Converting back is not supported, so the converter only fits one-way bindings.
            throw new System.NotImplementedException();
        }
    }
}
