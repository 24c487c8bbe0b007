using System;
using System.Collections.Generic;

namespace LORDETEC.Civil3D.Common
{
    /// <summary>
    /// The palette's tab bookkeeping without the palette: the tab names in palette order, the active
    /// tab, and whether the palette exists. Every change to the real palette is asked for through an
    /// event, which PaletteSetServices turns into PaletteSet calls.
    /// </summary>
    internal sealed class PaletteSetCore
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

        public IReadOnlyList<string> AddedTabs => _tabs.AsReadOnly();

        public string CurrentActiveTab { get; private set; }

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

        public bool TabExists(string tabName) => IndexOf(tabName) >= 0;

        /// <summary>
        /// A tab of the same name is replaced in its slot; any other name is a new tab, which the
        /// caller commits with its palette index once added.
        /// </summary>
        public TabOperation PrepareTab(string tabName, bool showImmediately, bool activateTab)
        {
            int index = IndexOf(tabName);
            var operation = new TabOperation(index >= 0 ? TabOperationKind.Replace : TabOperationKind.Add,
                tabName, index, showImmediately, activateTab);
            if (operation.Kind == TabOperationKind.Replace)
                OnTabReplaceRequired?.Invoke(operation);
            else
                OnTabAddRequired?.Invoke(operation);
            return operation;
        }

        public void CommitNewTab(string tabName, int paletteIndex)
        {
            if (TabExists(tabName)) return;
            if (paletteIndex < 0 || paletteIndex > _tabs.Count) paletteIndex = _tabs.Count;
            _tabs.Insert(paletteIndex, tabName);
        }

        public void ActivateTab(string tabName)
        {
            int index = IndexOf(tabName);
            if (index < 0)
            {
                OnWriteMessage?.Invoke($"\n[PaletteSetCore] No tab '{tabName}' to activate");
                return;
            }

            CurrentActiveTab = _tabs[index];
            OnTabActivateRequired?.Invoke(index);
        }

        /// <summary>
        /// A tab the user focuses becomes the active one; a change of tab is announced so the
        /// drawing of that tab can be brought forward.
        /// </summary>
        public void NotifyTabGotFocus(string tabName)
        {
            int index = IndexOf(tabName);
            if (index < 0) return;
            bool changed = !string.Equals(CurrentActiveTab, _tabs[index], StringComparison.OrdinalIgnoreCase);
            CurrentActiveTab = _tabs[index];
            if (changed)
                OnSendActiveTabWebSocket?.Invoke(CurrentActiveTab);
        }

        /// <summary>The focused tab when it is one of ours, else the active one.</summary>
        public string ResolveActiveTab(string focusedTab)
        {
            if (!string.IsNullOrEmpty(focusedTab) && TabExists(focusedTab))
                return _tabs[IndexOf(focusedTab)];
            return TabExists(CurrentActiveTab) ? CurrentActiveTab : null;
        }

        public void RemoveTab(string tabName)
        {
            int index = IndexOf(tabName);
            if (index < 0) return;
            _tabs.RemoveAt(index);
            if (string.Equals(CurrentActiveTab, tabName, StringComparison.OrdinalIgnoreCase))
                CurrentActiveTab = null;
            OnTabRemoveRequired?.Invoke(index);
        }

        /// <summary>
        /// Removes every tab whose name holds the file name (case-insensitive), last first so the
        /// palette indexes of the others stay valid; returns the names removed.
        /// </summary>
        public IReadOnlyList<string> RemoveTabsForFile(string fileName)
        {
            var removed = new List<string>();
            if (string.IsNullOrEmpty(fileName)) return removed;
            for (int i = _tabs.Count - 1; i >= 0; i--)
            {
                if (_tabs[i].IndexOf(fileName, StringComparison.OrdinalIgnoreCase) < 0) continue;
                removed.Insert(0, _tabs[i]);
                RemoveTab(_tabs[i]);
            }

            if (removed.Count > 0)
                ComputePostRemoval();
            return removed;
        }

        public void RemoveAllTabs()
        {
            _tabs.Clear();
            CurrentActiveTab = null;
            OnRemoveAllTabsRequired?.Invoke();
        }

        /// <summary>
        /// After a removal: with no tab left the palette is hidden; otherwise the active tab stays,
        /// or the last tab becomes active.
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

        private int IndexOf(string tabName)
        {
            if (string.IsNullOrEmpty(tabName)) return -1;
            return _tabs.FindIndex(t => string.Equals(t, tabName, StringComparison.OrdinalIgnoreCase));
        }
    }
}
