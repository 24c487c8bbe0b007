/*
 * Builds and maintains the add-in's ribbon tab: it creates a tab with a fixed Id, adds panels and
 * command buttons, and later relabels, hides or re-icons those buttons by matching their
 * CommandParameter. Every button it creates or updates goes into a lock-guarded registry with its
 * icon file names, so a theme change can reload the icons for the new theme. Updates and theme
 * reloads go through RunOnRibbonThread, which needs CaptureRibbonDispatcher to have stored the
 * ribbon's dispatcher first; until then those actions are logged and dropped. CreateTab and
 * DeleteRibbon clear the registry, so it only tracks buttons since the last tab rebuild.
 */
using Autodesk.AutoCAD.Ribbon;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using Autodesk.Windows;
using System.IO;
using System.Windows.Controls;
using LORDETEC.Civil3D.Common;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Theme;
using System;

namespace LORDETEC.Civil3D.Common
{
    /// <summary>
    /// Launch services for the add-in.
    /// </summary>
    internal class AddinRibbonServices
    {
        /// <summary>
        /// Fixed Id of the custom tab; CustomTabExistsOnCurrentRibbon, DeleteRibbon and
        /// UpdateRibbonPanelVisibility find the tab by comparing ordinally against it.
        /// </summary>
        internal const string TabId = "CA3D4BBE-905C-468D-8C5C-7EAE96F097B8";
        /// <summary>
        /// Pair of icon file names, relative to the Images folder beside the assembly, kept per
        /// button so its icons can be reloaded for another theme.
        /// </summary>
        private class RibbonIconSet
        {
            public RibbonIconSet(string smallIcon, string largeIcon)
            {
                SmallIcon = smallIcon;
                LargeIcon = largeIcon;
            }

            public string SmallIcon { get; }
            public string LargeIcon { get; }
        }

        //Path of the assembly file for Addin
        private static readonly string _addinPath = typeof(AddinRibbonServices).Assembly.Location;
        //Path of the folder where button images are located
        private static readonly string _buttonIconsFolder = System.IO.Path.GetDirectoryName(_addinPath) + "\\Images\\";
        /// <summary>
        /// Command name shown in every button's extended tooltip.
        /// </summary>
        const string _command = "NETLOAD";
        /// <summary>
        /// Guards every read and change of _registeredButtons.
        /// </summary>
        private static readonly object _registryLock = new();
        /// <summary>
        /// Buttons created or updated here, keyed by instance, with the icon names needed to
        /// re-theme them; assigning again replaces a button's icon set rather than adding a second
        /// entry.
        /// </summary>
        private static readonly Dictionary<RibbonButton, RibbonIconSet> _registeredButtons = new();
        /// <summary>
        /// Dispatcher of the ribbon's owner thread, null until CaptureRibbonDispatcher succeeds; it
        /// is written and read with Volatile so a value stored on that thread is seen by callers on
        /// other threads.
        /// </summary>
        private static System.Windows.Threading.Dispatcher _ribbonDispatcher;

        /// <summary>
        /// Subscribes once, on first use of the class, so every later theme change re-icons the
        /// registered buttons.
        /// </summary>
        static AddinRibbonServices()
        {
            ThemeService.ThemeChanged += OnThemeChanged;
        }

        /// <summary>
        /// Must be called on the dispatcher's own thread: a null dispatcher or a call from any
        /// other thread is logged and leaves the stored dispatcher unchanged, while a later valid
        /// call replaces it.
        /// </summary>
        internal static void CaptureRibbonDispatcher(System.Windows.Threading.Dispatcher dispatcher)
        {
            if (dispatcher == null || !dispatcher.CheckAccess())
            {
                WebView2InitLogger.Instance.LogMessage("[RIBBON] Ignored dispatcher capture outside the ribbon owner thread", null);
                return;
            }

            System.Threading.Volatile.Write(ref _ribbonDispatcher, dispatcher);
        }

        /// <summary>
        /// Looks up the custom tab on the live ribbon; a missing or disposed palette set, a missing
        /// control, or any exception during the lookup all yield false.
        /// </summary>
        internal static bool CustomTabExistsOnCurrentRibbon()
        {
            try
            {
                var ribbonPaletteSet = Autodesk.AutoCAD.Ribbon.RibbonServices.RibbonPaletteSet;
                if (ribbonPaletteSet == null || ribbonPaletteSet.IsDisposed)
                {
                    return false;
                }

                var ribbonControl = ribbonPaletteSet.RibbonControl;
                if (ribbonControl == null)
                {
                    return false;
                }

                for (int i = 0; i < ribbonControl.Tabs.Count; i++)
                {
                    if (string.Equals(ribbonControl.Tabs[i].Id, TabId, StringComparison.Ordinal))
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Removes the first tab whose Id equals TabId and then clears the button registry. When
        /// the palette set is null or disposed, ribbonControl is null, the lifted comparison i &lt;
        /// null is false and the loop does nothing; if no tab matches, the registry is left as it
        /// is.
        /// </summary>
        public void DeleteRibbon()
        {
            var ribbonControl = Autodesk.AutoCAD.Ribbon.RibbonServices.RibbonPaletteSet is { IsDisposed: false } ribbonPaletteSet
                ? ribbonPaletteSet.RibbonControl
                : null;

            for (int i = 0; i < ribbonControl?.Tabs.Count; i++)
            {
                if (string.Equals(ribbonControl.Tabs[i].Id, TabId, StringComparison.Ordinal))
                {
                    // Returning right after Remove avoids reading the shifted Tabs collection with
                    // the old index.
                    ribbonControl?.Tabs.Remove(ribbonControl.Tabs[i]);
                    ClearRegisteredButtons();
                    return;
                }
            }
        }

        // Adding a tab with Id = TabId
        public RibbonTab CreateTab(string tabTitle)
        {
            // Clears the registry before building, so buttons from an earlier tab are no longer
            // re-themed or updated through it.
            ClearRegisteredButtons();
            RibbonControl ribbonControl = Autodesk.AutoCAD.Ribbon.RibbonServices.RibbonPaletteSet.RibbonControl;
            RibbonTab rbnTab = new RibbonTab();
            rbnTab.Title = tabTitle;
            rbnTab.Id = TabId;
            ribbonControl.Tabs.Add(rbnTab);
            // Activated after Add so the new tab is the one shown.
            rbnTab.IsActive = true;
            return rbnTab;
        }

        // Creating a panel
        public RibbonPanelSource CreateRibbonPanelSource(RibbonTab rbnTab, string panelTitle)
        {
            // Object that holds a group of buttons
            RibbonPanelSource rbnPanelSource = new RibbonPanelSource();
            rbnPanelSource.Title = panelTitle;

            // Panel that manages the panel source
            RibbonPanel rbnPanel = new RibbonPanel();
            rbnPanel.Source = rbnPanelSource;
            rbnTab.Panels.Add(rbnPanel);

            // The panel is already on the tab; callers add buttons to the returned source, and
            // they appear in this panel.
            return rbnPanelSource;
        }

        // Adding a command button with or without image and with/without text
        public RibbonButton CreateCommandRibbonButton(string title, string commandParameter, string content,
            string expandedContent, string smallImage, string largeImage, RibbonItemSize size)
        {
            // Button
            RibbonButton rbnBtn = new RibbonButton();
            rbnBtn.ShowImage = true;
            //changing the orientation of button
            rbnBtn.Orientation = System.Windows.Controls.Orientation.Vertical;

            //setting the size of button
            rbnBtn.Size = size;

            //Setting button name, text and image
            rbnBtn.Text = title;
            // CommandParameter is the key the update and visibility methods match on after
            // trimming, so every button sharing the same trimmed value is changed together.
            rbnBtn.CommandParameter = commandParameter;
            rbnBtn.ShowText = true;
            rbnBtn.CommandHandler = new CommandHandler();
            // Icons are loaded for the theme current at creation; if ImageServices.LoadIcon
            // returns null for a size, that image stays unset.
            ApplyThemeToButton(rbnBtn, new RibbonIconSet(smallImage, largeImage), ThemeService.CurrentTheme);
            //Setting extended tool tip with command
            RibbonToolTip tooltip = new RibbonToolTip() { Command = _command, Title = title, Content = content, ExpandedContent = expandedContent };
            rbnBtn.ToolTip = tooltip;
            // Registered last so a later theme change reloads these icons from their file names.
            RegisterRibbonButton(rbnBtn, smallImage, largeImage);
            return rbnBtn;
        }

        /// <summary>
        /// Changes the label, tooltip texts and icons of every button whose trimmed
        /// CommandParameter equals the given one. The walk covers all tabs on
        /// ComponentManager.Ribbon, not only the custom tab, and then the registry; a button
        /// reached both ways is updated twice with the same values. When called off the ribbon
        /// thread, the work runs later.
        /// </summary>
        internal static void UpdateRibbonButtonInfo(string commandParameter, string newLabel, string newContent, string newExpandedContent, string newSmallIcon, string newLargeIcon)
        {
            RunOnRibbonThread(() =>
            {
                var ribbonControl = ComponentManager.Ribbon;
                if (ribbonControl != null)
                {
                    foreach (var tab in ribbonControl.Tabs)
                    {
                        var panels = tab.Panels;
                        // Null Panels collections and panels without a source or items are
                        // skipped.
                        foreach (var panel in panels
                                     ?.Where(p => p?.Source?.Items != null)
                                 ?? Enumerable.Empty<RibbonPanel>())
                        {
                            UpdateButtonsRecursive(
                                panel.Source.Items,
                                commandParameter,
                                newLabel,
                                newContent,
                                newExpandedContent,
                                newSmallIcon,
                                newLargeIcon);
                        }
                    }
                }

                // The registry pass reaches registered buttons that the ribbon walk did not find.
                UpdateRegisteredButtons(commandParameter, newLabel, newContent, newExpandedContent, newSmallIcon, newLargeIcon);
            });
        }

        /// <summary>
        /// Uses the same matching as UpdateRibbonButtonInfo but only toggles IsVisible on matching
        /// buttons, both in the ribbon and in the registry.
        /// </summary>
        internal static void UpdateCommandRibbonButtonVisibility(string commandParameter, bool isVisible)
        {
            RunOnRibbonThread(() =>
            {
                var ribbonControl = ComponentManager.Ribbon;
                if (ribbonControl != null)
                {
                    foreach (var tab in ribbonControl.Tabs)
                    {
                        var panels = tab.Panels;
                        foreach (var panel in panels
                                     ?.Where(p => p?.Source?.Items != null)
                                 ?? Enumerable.Empty<RibbonPanel>())
                        {
                            UpdateButtonVisibilityRecursive(panel.Source.Items, commandParameter, isVisible);
                        }
                    }
                }

                UpdateRegisteredButtonVisibility(commandParameter, isVisible);
            });
        }

        /// <summary>
        /// Unlike the button methods, this looks only at tabs with Id TabId and matches panels by
        /// their source Title, ordinal and untrimmed; the registry is not involved. Every matching
        /// panel is changed, so panels with the same title change together.
        /// </summary>
        internal static void UpdateRibbonPanelVisibility(string panelTitle, bool isVisible)
        {
            RunOnRibbonThread(() =>
            {
                var ribbon = ComponentManager.Ribbon;
                if (ribbon == null) return;

                var tabs = ribbon.Tabs
                    .Where(t => string.Equals(t.Id, TabId, StringComparison.Ordinal));

                foreach (var tab in tabs)
                {
                    var panels = tab.Panels;

                    foreach (var panel in panels ?? Enumerable.Empty<RibbonPanel>())
                    {
                        if (panel?.Source != null &&
                            string.Equals(panel.Source.Title, panelTitle, StringComparison.Ordinal))
                        {
                            panel.IsVisible = isVisible;
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Runs ribbon work on the captured dispatcher's thread: inline when already on it,
        /// otherwise queued with BeginInvoke, so the caller returns before the work runs. With no
        /// dispatcher, or one that is shutting down, the action is logged and dropped.
        /// </summary>
        private static void RunOnRibbonThread(Action action)
        {
            if (action == null)
            {
                return;
            }

            var dispatcher = System.Threading.Volatile.Read(ref _ribbonDispatcher);
            if (dispatcher == null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
            {
                WebView2InitLogger.Instance.LogMessage("[RIBBON] Skipped ribbon action because its owner dispatcher is unavailable", null);
                return;
            }

            Action guardedAction = () =>
            {
                // Checked again because a queued action may run after shutdown has begun.
                if (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
                {
                    return;
                }

                // Non-fatal exceptions from the ribbon work are logged instead of reaching the
                // dispatcher; fatal ones propagate.
                try
                {
                    action();
                }
                catch (Exception ex) when (IsNonFatalRibbonException(ex))
                {
                    WebView2InitLogger.Instance.LogMessage("[RIBBON] Failed to run ribbon action", ex);
                }
            };

            if (dispatcher.CheckAccess())
            {
                guardedAction();
                return;
            }

            try
            {
                dispatcher.BeginInvoke(guardedAction);
            }
            catch (Exception ex) when (IsNonFatalRibbonException(ex))
            {
                WebView2InitLogger.Instance.LogMessage("[RIBBON] Failed to schedule ribbon action", ex);
            }
        }

        /// <summary>
        /// Treats everything except out-of-memory, stack overflow, access violation and
        /// insufficient execution stack as recoverable; a null exception returns false.
        /// </summary>
        private static bool IsNonFatalRibbonException(Exception ex)
        {
            if (ex == null)
            {
                return false;
            }

            return !(ex is OutOfMemoryException)
                && !(ex is StackOverflowException)
                && !(ex is AccessViolationException)
                && !(ex is InsufficientExecutionStackException);
        }

        /// <summary>
        /// Returns how many buttons matched in this collection plus, recursively, in nested
        /// RibbonRowPanel items; only row panels are descended into. Example: a panel holding one
        /// matching button and a row panel with two matching buttons returns 1 + 2 = 3.
        /// </summary>
        private static int UpdateButtonsRecursive(
            RibbonItemCollection items,
            string commandParameter,
            string newLabel,
            string newContent,
            string newExpandedContent,
            string newSmallIcon,
            string newLargeIcon
        )
        {
            int count = 0;
            foreach (var item in items)
            {
                // 1) If it's a RibbonButton and its CommandParameter matches...
                if (item is RibbonButton rbntn)
                {
                    var commandParameterText = (rbntn.CommandParameter as string)?.Trim();
                    // Both sides are trimmed, so a button parameter " MYCMD " matches "MYCMD"; a
                    // CommandParameter that is not a string gives null and never matches a
                    // non-null key.
                    if (commandParameterText == commandParameter.Trim())
                    {
                        ApplyUpdatedButtonInfo(rbntn,
                            newLabel,
                            newContent,
                            newExpandedContent,
                            newSmallIcon,
                            newLargeIcon);
                        count++;
                    }
                }

                // 2) If it's a RibbonRowPanel, that row might hold more items,
                //    so we do a recursive call on that row's items
                if (item is RibbonRowPanel rowPanel)
                {
                    count += UpdateButtonsRecursive(
                        rowPanel.Items,
                        commandParameter,
                        newLabel,
                        newContent,
                        newExpandedContent,
                        newSmallIcon,
                        newLargeIcon
                    );
                }
            }
            return count;
        }

        /// <summary>
        /// Same walk as UpdateButtonsRecursive but only sets IsVisible; here a null key is allowed
        /// and matches buttons whose parameter is null or not a string.
        /// </summary>
        private static int UpdateButtonVisibilityRecursive(
            RibbonItemCollection items,
            string commandParameter,
            bool isVisible
        )
        {
            int count = 0;
            foreach (var item in items)
            {
                if (item is RibbonButton rbntn)
                {
                    var commandParameterText = (rbntn.CommandParameter as string)?.Trim();
                    if (string.Equals(commandParameterText, commandParameter?.Trim(), StringComparison.Ordinal))
                    {
                        rbntn.IsVisible = isVisible;
                        count++;
                    }
                }

                if (item is RibbonRowPanel rowPanel)
                {
                    count += UpdateButtonVisibilityRecursive(
                        rowPanel.Items,
                        commandParameter,
                        isVisible);
                }
            }

            return count;
        }

        /// <summary>
        /// Copies the keys under the lock and works on the copy, so the lock is not held while
        /// buttons are updated and re-registration during the loop does not touch the list being
        /// walked.
        /// </summary>
        private static int UpdateRegisteredButtons(string commandParameter, string newLabel, string newContent, string newExpandedContent, string newSmallIcon, string newLargeIcon)
        {
            var count = 0;
            List<RibbonButton> buttonsSnapshot;
            lock (_registryLock)
            {
                buttonsSnapshot = _registeredButtons.Keys.ToList();
            }

            foreach (var button in buttonsSnapshot)
            {
                if (button == null)
                {
                    continue;
                }

                var commandParameterText = (button.CommandParameter as string)?.Trim();
                if (string.Equals(commandParameterText, commandParameter?.Trim(), StringComparison.Ordinal))
                {
                    ApplyUpdatedButtonInfo(button, newLabel, newContent, newExpandedContent, newSmallIcon, newLargeIcon);
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Same snapshot-then-match approach as UpdateRegisteredButtons, setting only IsVisible.
        /// </summary>
        private static int UpdateRegisteredButtonVisibility(string commandParameter, bool isVisible)
        {
            var count = 0;
            List<RibbonButton> buttonsSnapshot;
            lock (_registryLock)
            {
                buttonsSnapshot = _registeredButtons.Keys.ToList();
            }

            foreach (var button in buttonsSnapshot)
            {
                if (button == null)
                {
                    continue;
                }

                var commandParameterText = (button.CommandParameter as string)?.Trim();
                if (string.Equals(commandParameterText, commandParameter?.Trim(), StringComparison.Ordinal))
                {
                    button.IsVisible = isVisible;
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Overwrites the text and, only when the tooltip is a RibbonToolTip, its title, content
        /// and expanded content. It switches orientation to Horizontal, whereas creation uses
        /// Vertical, reloads icons for the current theme and re-registers the button with the new
        /// icon names so theme changes use them. Any matched button, even one not made by
        /// CreateCommandRibbonButton, joins the registry this way.
        /// </summary>
        private static void ApplyUpdatedButtonInfo(
            RibbonButton button,
            string newLabel,
            string newContent,
            string newExpandedContent,
            string newSmallIcon,
            string newLargeIcon)
        {
            button.Text = newLabel;

            if (button.ToolTip is RibbonToolTip tt)
            {
                tt.Title = newLabel;
                tt.Content = newContent;
                tt.ExpandedContent = newExpandedContent;
            }

            button.ShowImage = true;
            button.Orientation = System.Windows.Controls.Orientation.Horizontal;

            var icons = new RibbonIconSet(newSmallIcon, newLargeIcon);
            ApplyThemeToButton(button, icons, ThemeService.CurrentTheme);
            RegisterRibbonButton(button, newSmallIcon, newLargeIcon);
        }

        /// <summary>
        /// Icon names are resolved against the Images folder next to the assembly; a size for which
        /// LoadIcon returns null keeps its previous image.
        /// </summary>
        private static void ApplyThemeToButton(RibbonButton button, RibbonIconSet icons, CivilThemeVariant theme)
        {
            var smallIconPath = System.IO.Path.Combine(_buttonIconsFolder, icons.SmallIcon);
            var largeIconPath = System.IO.Path.Combine(_buttonIconsFolder, icons.LargeIcon);

            var smallIcon = ImageServices.LoadIcon(smallIconPath, theme, ImageServices.RibbonSmallIconPixels);
            if (smallIcon != null)
            {
                button.Image = smallIcon;
            }

            var largeIcon = ImageServices.LoadIcon(largeIconPath, theme, ImageServices.RibbonLargeIconPixels);
            if (largeIcon != null)
            {
                button.LargeImage = largeIcon;
            }
        }

        /// <summary>
        /// Indexer assignment adds or replaces, so a button stays registered once, with its latest
        /// icon names.
        /// </summary>
        private static void RegisterRibbonButton(RibbonButton button, string smallIcon, string largeIcon)
        {
            lock (_registryLock)
            {
                _registeredButtons[button] = new RibbonIconSet(smallIcon, largeIcon);
            }
        }

        private static void ClearRegisteredButtons()
        {
            lock (_registryLock)
            {
                _registeredButtons.Clear();
            }
        }

        /// <summary>
        /// Reloads every registered button's icons for e.Theme on the ribbon thread; the lock is
        /// held for the whole loop, so registrations from other threads wait until it finishes.
        /// </summary>
        private static void OnThemeChanged(object sender, ThemeChangedEventArgs e)
        {
            RunOnRibbonThread(() =>
            {
                lock (_registryLock)
                {
                    foreach (var entry in _registeredButtons.ToList())
                    {
                        ApplyThemeToButton(entry.Key, entry.Value, e.Theme);
                    }
                }
            });
        }
    }
}
