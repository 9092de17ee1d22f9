/*
 * Holds the changeable runtime state of workspace items, seeded from a descriptor: a shared base
 * for panels and documents plus one subclass for each. Identity, kind and capabilities stay tied
 * to the descriptor. Title, surface, open, visible, active and presentation values change through
 * property setters that store through SetField. Each subclass sets its starting presentation mode
 * and host in its constructor.
 */
using InRef.Foundation;

namespace InRef.Workspace;

public abstract class WorkspaceItemState : ObservableObject
{
    private readonly string _id;
    private string _title;
    private string _surfaceId;
    private string _factoryKey;
    private bool _isOpen = true;
    private bool _isVisible = true;
    private bool _isActive;
    private WorkspacePresentationMode _presentationMode;

    /// <summary>
    /// Fields are filled straight from the descriptor here, so these starting values skip the
    /// trimming and blank handling that the property setters apply.
    /// </summary>
    protected WorkspaceItemState(WorkspaceItemDescriptor descriptor)
    {
        Descriptor = descriptor;
        _id = descriptor.Id;
        _title = descriptor.Title;
        _surfaceId = descriptor.SurfaceId;
        _factoryKey = descriptor.FactoryKey;
    }

    public WorkspaceItemDescriptor Descriptor { get; }
    public string Id => _id;
    /// <summary>
    /// A blank or whitespace title is not stored but falls back to the descriptor's title, so
    /// assigning an empty string resets it. Other values are trimmed, e.g. "  Notes " becomes
    /// "Notes".
    /// </summary>
    public string Title { get => _title; set => SetField(ref _title, string.IsNullOrWhiteSpace(value) ? Descriptor.Title : value.Trim()); }
    public WorkspaceItemKind Kind => Descriptor.Kind;
    public WorkspaceItemCapabilities Capabilities => Descriptor.Capabilities;
    /// <summary>
    /// Unlike Title, a blank surface id or factory key becomes null instead of reverting to the
    /// descriptor value.
    /// </summary>
    public string SurfaceId { get => _surfaceId; set => SetField(ref _surfaceId, string.IsNullOrWhiteSpace(value) ? null : value.Trim()); }
    public string FactoryKey { get => _factoryKey; set => SetField(ref _factoryKey, string.IsNullOrWhiteSpace(value) ? null : value.Trim()); }
    public bool IsOpen { get => _isOpen; set => SetField(ref _isOpen, value); }
    public bool IsVisible { get => _isVisible; set => SetField(ref _isVisible, value); }
    public bool IsActive { get => _isActive; set => SetField(ref _isActive, value); }
    public WorkspacePresentationMode PresentationMode { get => _presentationMode; set => SetField(ref _presentationMode, value); }
    /// <summary>
    /// Each capability flag is read live from the descriptor's bits, so it cannot drift from the
    /// descriptor.
    /// </summary>
    public bool CanClose => Capabilities.HasFlag(WorkspaceItemCapabilities.Closable);
    public bool CanFloat => Capabilities.HasFlag(WorkspaceItemCapabilities.Floatable);
    public bool CanDock => Capabilities.HasFlag(WorkspaceItemCapabilities.Dockable);
    public bool IsSingleton => Capabilities.HasFlag(WorkspaceItemCapabilities.Singleton);
    public bool IsPrimary => Capabilities.HasFlag(WorkspaceItemCapabilities.Primary);
}

public sealed class WorkspacePanelState : WorkspaceItemState
{
    private string _hostSurfaceId;

    public WorkspacePanelState(WorkspaceItemDescriptor descriptor)
        : base(descriptor)
    {
        PresentationMode = WorkspacePresentationMode.Docked;
        // This goes through the setter, so a blank descriptor surface leaves the host null.
        HostSurfaceId = descriptor.SurfaceId;
    }

    public string HostSurfaceId { get => _hostSurfaceId; set => SetField(ref _hostSurfaceId, string.IsNullOrWhiteSpace(value) ? null : value.Trim()); }
}

public sealed class WorkspaceDocumentState : WorkspaceItemState
{
    private string _tabHostId;
    private int _sortIndex;
    private bool _isDirty;

    public WorkspaceDocumentState(WorkspaceItemDescriptor descriptor)
        : base(descriptor)
    {
        PresentationMode = WorkspacePresentationMode.TabbedDocument;
        // Every new document starts in the shared document tab host. SortIndex stays 0 until a
        // caller assigns one.
        TabHostId = "Shell.DocumentTabs";
    }

    public string TabHostId { get => _tabHostId; set => SetField(ref _tabHostId, string.IsNullOrWhiteSpace(value) ? null : value.Trim()); }
    public int SortIndex { get => _sortIndex; set => SetField(ref _sortIndex, value); }
    public bool IsDirty { get => _isDirty; set => SetField(ref _isDirty, value); }
}
