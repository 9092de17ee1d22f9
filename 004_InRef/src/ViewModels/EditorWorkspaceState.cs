/*
 * Mirrors a WorkspaceRuntimeManager into bindable state: every call that changes the workspace is
 * forwarded to the private runtime, and only when the runtime reports a change are its panels,
 * documents and floating windows copied into observable collections and its scalar values copied
 * into notifying properties. LoadFromSnapshot has to run first, because it fills the item
 * descriptor collections and loads the runtime, and CanFloatItem and the counts read from those.
 * The count properties are computed rather than stored, so each method raises by name the counts
 * its change can affect. Layout lists and registered extensions are set separately and never touch
 * the runtime.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using InRef.Foundation;
using InRef.Workspace;

namespace InRef.ViewModels
{
    public sealed class EditorWorkspaceState : ObservableObject
    {
        /// <summary>
        /// Single owner of the live docking model; the public collections and properties below are
        /// copies of its state and are overwritten on every refresh, so edits made directly to them
        /// are lost at the next sync.
        /// </summary>
        private readonly WorkspaceRuntimeManager _runtime = new();

        private string _activeLayoutId = "Default";
        private bool _supportsDocking = true;
        private bool _supportsFloatingWindows = true;
        private bool _isRegistryHydrated;
        private string? _activeItemId;
        private string? _activePanelId;
        private string? _activeDocumentId;
        private string _dockingSummary = "Dock nodes: 0 | stacks: 0 | root: dock_root";
        private string _dockPreviewText = "Dock idle";
        private bool _isDockDragActive;
        private string _dockRootNodeId = "dock_root";
        private int _dockNodeCount;
        private int _dockStackCount;

        public ObservableCollection<WorkspaceItemDescriptor> Items { get; } = [];
        public ObservableCollection<WorkspaceItemDescriptor> Panels { get; } = [];
        public ObservableCollection<WorkspaceItemDescriptor> Documents { get; } = [];
        public ObservableCollection<WorkspaceItemDescriptor> ShellSurfaces { get; } = [];
        public ObservableCollection<WorkspacePanelState> PanelStates { get; } = [];
        public ObservableCollection<WorkspaceDocumentState> DocumentStates { get; } = [];
        public ObservableCollection<WorkspaceFloatingWindowState> FloatingWindows { get; } = [];
        public ObservableCollection<WorkspaceLayoutDescriptor> AvailableLayouts { get; } = [];
        public ObservableCollection<WorkspacePanelExtensionDescriptor> RegisteredPanelExtensions { get; } = [];
        public ObservableCollection<WorkspaceCommandExtensionDescriptor> RegisteredCommandExtensions { get; } = [];

        public string ActiveLayoutId
        {
            get => _activeLayoutId;
            // Blank or null input falls back to "Default" and other input is trimmed, so "  Wide "
            // is stored as "Wide".
            set => SetField(ref _activeLayoutId, string.IsNullOrWhiteSpace(value) ? "Default" : value.Trim());
        }

        public string ActiveProfileId
        {
            // Alias of ActiveLayoutId with no field of its own; writes go through the same
            // normalising setter.
            get => ActiveLayoutId;
            set => ActiveLayoutId = value;
        }

        public bool SupportsDocking
        {
            get => _supportsDocking;
            set => SetField(ref _supportsDocking, value);
        }

        public bool SupportsFloatingWindows
        {
            get => _supportsFloatingWindows;
            set => SetField(ref _supportsFloatingWindows, value);
        }

        public bool IsRegistryHydrated
        {
            get => _isRegistryHydrated;
            private set => SetField(ref _isRegistryHydrated, value);
        }

        public string? ActiveItemId
        {
            get => _activeItemId;
            private set => SetField(ref _activeItemId, value);
        }

        public string? ActivePanelId
        {
            get => _activePanelId;
            private set => SetField(ref _activePanelId, value);
        }

        public string? ActiveDocumentId
        {
            get => _activeDocumentId;
            private set => SetField(ref _activeDocumentId, value);
        }

        public string DockingSummary
        {
            get => _dockingSummary;
            // A blank runtime summary is shown as "Dock idle", which is different from the initial
            // summary text in _dockingSummary.
            private set => SetField(ref _dockingSummary, string.IsNullOrWhiteSpace(value) ? "Dock idle" : value.Trim());
        }

        public string DockPreviewText
        {
            get => _dockPreviewText;
            private set => SetField(ref _dockPreviewText, string.IsNullOrWhiteSpace(value) ? "Dock idle" : value.Trim());
        }

        public bool IsDockDragActive
        {
            get => _isDockDragActive;
            private set => SetField(ref _isDockDragActive, value);
        }

        public string DockRootNodeId
        {
            get => _dockRootNodeId;
            // Blank values fall back to "dock_root", the same value the field starts with.
            private set => SetField(ref _dockRootNodeId, string.IsNullOrWhiteSpace(value) ? "dock_root" : value.Trim());
        }

        public int DockNodeCount
        {
            get => _dockNodeCount;
            private set => SetField(ref _dockNodeCount, value);
        }

        public int DockStackCount
        {
            get => _dockStackCount;
            private set => SetField(ref _dockStackCount, value);
        }

        public void LoadFromSnapshot(WorkspaceRegistrySnapshot snapshot)
        {
            // The descriptor collections must be filled before the runtime is loaded and
            // refreshed, because CanFloatItem and the item counts read these lists and not the
            // runtime.
            Replace(Items, snapshot.Items);
            Replace(Panels, snapshot.Panels);
            Replace(Documents, snapshot.Documents);
            Replace(ShellSurfaces, snapshot.ShellSurfaces);
            _runtime.LoadFromSnapshot(snapshot);
            RefreshRuntimeCollections();
            SyncRuntimeState();
            // Set only after the runtime and every mirrored collection are populated.
            IsRegistryHydrated = true;

            // The counts are expression-bodied and have no change notification of their own, so
            // every count is raised here after all collections are replaced.
            Raise(nameof(ItemCount));
            Raise(nameof(PanelCount));
            Raise(nameof(DocumentCount));
            Raise(nameof(OpenPanelCount));
            Raise(nameof(OpenDocumentCount));
            Raise(nameof(FloatingWindowCount));
            Raise(nameof(LayoutCount));
            Raise(nameof(RegisteredPanelExtensionCount));
            Raise(nameof(RegisteredCommandExtensionCount));
            Raise(nameof(RegisteredToolPanelExtensionCount));
        }

        public int ItemCount => Items.Count;
        public int PanelCount => Panels.Count;
        public int DocumentCount => Documents.Count;
        /// <summary>
        /// Counts only the entries flagged IsOpen, so panels that are closed but still registered
        /// are not included.
        /// </summary>
        public int OpenPanelCount => PanelStates.Count(x => x.IsOpen);
        public int OpenDocumentCount => DocumentStates.Count(x => x.IsOpen);
        public int FloatingWindowCount => FloatingWindows.Count;
        public int LayoutCount => AvailableLayouts.Count;
        public int RegisteredPanelExtensionCount => RegisteredPanelExtensions.Count;
        public int RegisteredCommandExtensionCount => RegisteredCommandExtensions.Count;
        /// <summary>
        /// A subset of RegisteredPanelExtensionCount, which is why both are raised together
        /// whenever the extension list changes.
        /// </summary>
        public int RegisteredToolPanelExtensionCount => RegisteredPanelExtensions.Count(x => x.IsToolPanel);

        public void SetAvailableLayouts(IEnumerable<WorkspaceLayoutDescriptor> layouts)
        {
            Replace(AvailableLayouts, layouts);
            Raise(nameof(LayoutCount));
        }

        public void LoadRegisteredExtensions(
            IEnumerable<WorkspacePanelExtensionDescriptor> panels,
            IEnumerable<WorkspaceCommandExtensionDescriptor> commands)
        {
            Replace(RegisteredPanelExtensions, panels);
            Replace(RegisteredCommandExtensions, commands);
            Raise(nameof(RegisteredPanelExtensionCount));
            Raise(nameof(RegisteredCommandExtensionCount));
            Raise(nameof(RegisteredToolPanelExtensionCount));
        }

        public WorkspacePanelExtensionDescriptor? FindRegisteredPanelExtension(string itemId)
        {
            if (string.IsNullOrWhiteSpace(itemId))
            {
                return null;
            }

            // Trimmed, case-insensitive match that returns the first entry, so if two extensions
            // share an ItemId the earlier one in the list wins; blank input returns null without
            // searching.
            return RegisteredPanelExtensions.FirstOrDefault(x =>
                string.Equals(x.ItemId, itemId.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        public WorkspaceCommandExtensionDescriptor? FindRegisteredCommandExtension(string commandId)
        {
            if (string.IsNullOrWhiteSpace(commandId))
            {
                return null;
            }

            return RegisteredCommandExtensions.FirstOrDefault(x =>
                string.Equals(x.Id, commandId.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        public WorkspaceLayoutSnapshot CaptureLayout(
            string layoutId,
            WorkspaceWindowPlacement windowPlacement,
            WorkspaceShellLayoutState shellState)
        {
            // Capturing has a side effect: a non-blank id becomes the active layout id before the
            // runtime snapshot is taken, while a blank id captures under the current one.
            ActiveLayoutId = string.IsNullOrWhiteSpace(layoutId) ? ActiveLayoutId : layoutId.Trim();
            return _runtime.CaptureLayout(ActiveLayoutId, windowPlacement, shellState);
        }

        public bool ApplyLayout(WorkspaceLayoutSnapshot layout)
        {
            if (layout is null)
            {
                return false;
            }

            // If the runtime rejects the layout, nothing here changes and the active layout id
            // stays as it was.
            if (!_runtime.ApplyLayout(layout))
            {
                return false;
            }

            // A layout with a blank id becomes "Default" rather than keeping the previous id.
            ActiveLayoutId = string.IsNullOrWhiteSpace(layout.LayoutId) ? "Default" : layout.LayoutId.Trim();
            RefreshRuntimeCollections();
            SyncRuntimeState();
            Raise(nameof(OpenPanelCount));
            Raise(nameof(OpenDocumentCount));
            Raise(nameof(FloatingWindowCount));
            return true;
        }

        public bool ActivateItem(string id)
        {
            // Activation changes only which item, panel or document is active, so the collections
            // are not rebuilt.
            var changed = _runtime.Activate(id);
            if (changed)
            {
                SyncRuntimeState();
            }

            return changed;
        }

        public bool SetPanelOpen(string id, bool isOpen)
        {
            var changed = _runtime.SetPanelOpen(id, isOpen);
            if (changed)
            {
                // Opening or closing a panel can also change the floating windows, so both
                // collections and both counts are refreshed.
                RefreshRuntimeCollections();
                SyncRuntimeState();
                Raise(nameof(OpenPanelCount));
                Raise(nameof(FloatingWindowCount));
            }

            return changed;
        }

        /// <summary>
        /// Starts the drag sequence: UpdateDockPreview is then called as the pointer moves, and the
        /// sequence ends with CommitDockPreview or CancelDockPreview.
        /// </summary>
        public bool BeginDockDrag(string itemId)
        {
            var changed = _runtime.BeginDockDrag(itemId);
            if (changed)
            {
                SyncRuntimeState();
            }

            return changed;
        }

        public bool UpdateDockPreview(string targetItemOrNodeId, WorkspaceDockPlacement placement)
        {
            var changed = _runtime.UpdateDockPreview(targetItemOrNodeId, placement);
            if (changed)
            {
                SyncRuntimeState();
            }

            return changed;
        }

        public bool CommitDockPreview()
        {
            var changed = _runtime.CommitDockPreview();
            if (changed)
            {
                // Only a committed drop changes the dock tree and collections; preview updates
                // touch only the scalar preview and summary state.
                RefreshRuntimeCollections();
                SyncRuntimeState();
            }

            return changed;
        }

        public void CancelDockPreview()
        {
            // Returns nothing, so the scalar state is re-synced unconditionally, even when there
            // was no drag to cancel.
            _runtime.CancelDockPreview();
            SyncRuntimeState();
        }

        public bool FloatItem(string id)
        {
            var changed = _runtime.FloatItem(id);
            if (changed)
            {
                RefreshRuntimeCollections();
                SyncRuntimeState();
                Raise(nameof(FloatingWindowCount));
            }

            return changed;
        }

        public bool DockItem(string id, string? targetSurfaceHint = null)
        {
            var changed = _runtime.DockItem(id, targetSurfaceHint);
            if (changed)
            {
                RefreshRuntimeCollections();
                SyncRuntimeState();
                Raise(nameof(FloatingWindowCount));
            }

            return changed;
        }

        public bool DockFloatingWindow(string windowId, string? targetSurfaceHint = null)
        {
            var changed = _runtime.DockFloatingWindow(windowId, targetSurfaceHint);
            if (changed)
            {
                RefreshRuntimeCollections();
                SyncRuntimeState();
                Raise(nameof(FloatingWindowCount));
            }

            return changed;
        }

        public bool UpdateFloatingWindowPlacement(string windowId, double left, double top, double width, double height)
        {
            var updated = _runtime.UpdateFloatingWindowPlacement(windowId, left, top, width, height);
            if (!updated)
            {
                return false;
            }

            // On success the matching window object is updated in place rather than rebuilding
            // FloatingWindows, so bindings keep the same instance; if no local entry matches, the
            // method still returns true because the runtime accepted the change.
            var existing = FindFloatingWindow(windowId);
            if (existing is not null)
            {
                existing.Left = left;
                existing.Top = top;
                existing.Width = width;
                existing.Height = height;
            }

            return true;
        }

        public WorkspaceFloatingWindowState? FindFloatingWindow(string windowId)
            => FloatingWindows.FirstOrDefault(x => string.Equals(x.WindowId, windowId, StringComparison.OrdinalIgnoreCase));

        public bool IsItemFloating(string itemId)
        {
            if (string.IsNullOrWhiteSpace(itemId))
            {
                return false;
            }

            // True if any floating window lists the trimmed id among its ItemIds, compared
            // case-insensitively.
            return FloatingWindows.Any(x => x.ItemIds.Contains(itemId.Trim(), StringComparer.OrdinalIgnoreCase));
        }

        public bool CanFloatItem(string itemId)
        {
            // Rejected outright when floating is turned off, the id is blank, or the item already
            // sits in a floating window.
            if (!SupportsFloatingWindows || string.IsNullOrWhiteSpace(itemId) || IsItemFloating(itemId))
            {
                return false;
            }

            // Also requires a known item whose capabilities include Floatable; an id that is not
            // in Items returns false.
            return Items
                .Any(item => string.Equals(item.Id, itemId.Trim(), StringComparison.OrdinalIgnoreCase)
                    && item.Capabilities.HasFlag(WorkspaceItemCapabilities.Floatable));
        }

        public WorkspacePanelState? FindPanelState(string id)
            => _runtime.TryGetPanel(id, out var panel) ? panel : null;

        public WorkspaceDocumentState? FindDocumentState(string id)
            => _runtime.TryGetDocument(id, out var document) ? document : null;

        /// <summary>
        /// Copies the runtime's nine scalar values; the private setters apply the same blank-string
        /// fallbacks as the public getters expose.
        /// </summary>
        private void SyncRuntimeState()
        {
            ActiveItemId = _runtime.ActiveItemId;
            ActivePanelId = _runtime.ActivePanelId;
            ActiveDocumentId = _runtime.ActiveDocumentId;
            DockingSummary = _runtime.DockingSummary;
            DockPreviewText = _runtime.DockingPreviewText;
            IsDockDragActive = _runtime.IsDockDragActive;
            DockRootNodeId = _runtime.DockRootNodeId;
            DockNodeCount = _runtime.DockNodeCount;
            DockStackCount = _runtime.DockStackCount;
        }

        /// <summary>
        /// Called after any change that can add, remove or move panels, documents or floating
        /// windows; the counts that depend on these lists must still be raised by the caller.
        /// </summary>
        private void RefreshRuntimeCollections()
        {
            Replace(PanelStates, _runtime.Panels);
            Replace(DocumentStates, _runtime.Documents);
            Replace(FloatingWindows, _runtime.FloatingWindows);
        }

        private static void Replace(ObservableCollection<WorkspaceItemDescriptor> target, IEnumerable<WorkspaceItemDescriptor> source)
        {
            // Clearing and then re-adding makes bound views see a reset followed by one add per
            // element, in source order; source is enumerated only after the target is cleared.
            target.Clear();
            foreach (var item in source)
            {
                target.Add(item);
            }
        }

        private static void Replace<T>(ObservableCollection<T> target, IEnumerable<T> source)
        {
            target.Clear();
            foreach (var item in source)
            {
                target.Add(item);
            }
        }
    }
}
