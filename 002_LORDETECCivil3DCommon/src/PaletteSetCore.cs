using System;
using System.Collections.Generic;

namespace LORDETEC.Civil3D.Common
{
    /// <summary>
    /// Tab bookkeeping of the shared palette, apart from the host's PaletteSet: the tab names in
    /// palette order and the active tab. What the palette itself must do is asked for through the
    /// events, which PaletteSetServices wires onto the PaletteSet.
    /// </summary>
    public sealed class PaletteSetCore
    {
        private readonly List<string> _tabs = new List<string>();
        private bool _paletteInitialized;

        public event Action OnPaletteInitializationRequired;
        public event Action<TabOperation> OnTabAddRequired;
        public event Action<TabOperation> OnTabReplaceRequired;
        public event Action<int> OnTabRemoveRequired;
        public event Action<int> OnTabActivateRequired;
        public event Action<bool> OnPaletteVisibilityRequired;
        public event Action<string> OnSendActiveTabWebSocket;
        public event Action OnWizardCleanupRequired;
        public event Action<string> OnWriteMessage;
        public event Action OnRemoveAllTabsRequired;

        /// <summary>Tab names in the order of the palette's tabs, so a name's index is its tab's index.</summary>
        public IReadOnlyList<string> AddedTabs => _tabs;

        public string CurrentActiveTab { get; private set; }

        public bool TabExists(string tabName) => !string.IsNullOrEmpty(tabName) && _tabs.Contains(tabName);

        /// <summary>Asks for the palette on first use and again after it was disposed.</summary>
        public void EnsurePaletteInitialized()
        {
            if (_paletteInitialized) return;
            OnPaletteInitializationRequired?.Invoke();
            _paletteInitialized = true;
        }

        public void MarkPaletteDisposed()
        {
            _paletteInitialized = false;
        }

        /// <summary>
        /// A tab of that name already there is replaced in its place; otherwise a new one is added
        /// and joins the list once <see cref="CommitNewTab"/> gives its index.
        /// </summary>
        public TabOperation PrepareTab(string tabName, bool showImmediately, bool activateTab)
        {
            int existingIndex = _tabs.IndexOf(tabName);
            var operation = new TabOperation(existingIndex >= 0 ? TabOperationKind.Replace : TabOperationKind.Add,
                tabName, existingIndex, showImmediately, activateTab);
            if (operation.Kind == TabOperationKind.Replace)
                OnTabReplaceRequired?.Invoke(operation);
            else
                OnTabAddRequired?.Invoke(operation);
            return operation;
        }

        public void CommitNewTab(string tabName, int index)
        {
            if (TabExists(tabName)) return;
            _tabs.Insert(Math.Max(0, Math.Min(index, _tabs.Count)), tabName);
        }

        public void ActivateTab(string tabName)
        {
            int index = _tabs.IndexOf(tabName);
            if (index < 0)
            {
                OnWriteMessage?.Invoke($"\n[PaletteSetCore] ActivateTab: no tab '{tabName}'.");
                return;
            }
            CurrentActiveTab = tabName;
            OnTabActivateRequired?.Invoke(index);
            OnSendActiveTabWebSocket?.Invoke(tabName);
        }

        /// <summary>The user focused a tab: it becomes the active one, and the listeners are told.</summary>
        public void NotifyTabGotFocus(string tabName)
        {
            if (!TabExists(tabName) || tabName == CurrentActiveTab) return;
            CurrentActiveTab = tabName;
            OnSendActiveTabWebSocket?.Invoke(tabName);
        }

        /// <summary>The focused tab when there is one, else the active one; null when neither is open.</summary>
        public string ResolveActiveTab(string focusedTab)
        {
            if (TabExists(focusedTab)) return focusedTab;
            return TabExists(CurrentActiveTab) ? CurrentActiveTab : null;
        }

        public void RemoveTab(string tabName)
        {
            int index = _tabs.IndexOf(tabName);
            if (index < 0) return;
            OnTabRemoveRequired?.Invoke(index);
            _tabs.RemoveAt(index);
            if (CurrentActiveTab == tabName)
                CurrentActiveTab = null;
        }

        /// <summary>Removes the tabs whose name holds the drawing's file name (any case) and returns their names.</summary>
        public IReadOnlyList<string> RemoveTabsForFile(string fileName)
        {
            var removed = new List<string>();
            if (string.IsNullOrEmpty(fileName)) return removed;
            foreach (var tabName in _tabs.ToArray())
            {
                if (tabName.IndexOf(fileName, StringComparison.OrdinalIgnoreCase) < 0) continue;
                RemoveTab(tabName);
                removed.Add(tabName);
            }
            return removed;
        }

        public void RemoveAllTabs()
        {
            OnWizardCleanupRequired?.Invoke();
            OnRemoveAllTabsRequired?.Invoke();
            _tabs.Clear();
            CurrentActiveTab = null;
        }

        /// <summary>
        /// After a removal: with no tab left the palette is hidden; otherwise the active tab stays,
        /// or the last tab becomes active when the active one went.
        /// </summary>
        public PostRemovalAction ComputePostRemoval()
        {
            if (_tabs.Count == 0)
            {
                CurrentActiveTab = null;
                OnPaletteVisibilityRequired?.Invoke(false);
                return new PostRemovalAction(PostRemovalKind.HidePalette, null);
            }
            string next = TabExists(CurrentActiveTab) ? CurrentActiveTab : _tabs[_tabs.Count - 1];
            ActivateTab(next);
            return new PostRemovalAction(PostRemovalKind.ActivateTab, next);
        }
    }
}
