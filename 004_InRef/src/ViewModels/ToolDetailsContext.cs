/*
 * Keeps the Details panel in step with the owner: the constructor subscribes to the owner's
 * PropertyChanged and calls Refresh once, so the panel is filled before any binding reads it. Each
 * relevant owner change runs Refresh, which either builds a new descriptor when the resolved tool
 * differs or asks each existing section to re-raise its summary and entries. Sections pass that
 * refresh on to their entries. Dispose unsubscribes, disposes the options bar and drops the
 * descriptor; after that, Refresh does nothing.
 */
using System.ComponentModel;
using System.Windows.Media;
using InRef.Foundation;

namespace InRef.ViewModels;

/// <summary>
/// The Details panel of the active tool: the descriptor ToolDetailsCatalog builds for the tool
/// the owner has armed, with its sections of live entries. Switching tools builds the panel
/// anew; a change of a setting the panel shows only refreshes the entries. Also owns the bottom
/// tool options bar.
/// </summary>
public sealed class ToolDetailsContext : ObservableObject, IDisposable
{
    private readonly MainViewModel _owner;
    private ToolDetailsDescriptor? _descriptor;
    private IReadOnlyList<ToolDetailsSectionViewModel> _sections = [];
    private bool _disposed;

    public ToolDetailsContext(MainViewModel owner)
    {
        _owner = owner ?? throw new ArgumentNullException(nameof(owner));
        OptionsBar = new ToolOptionsBarContext(owner);
        _owner.PropertyChanged += OnOwnerPropertyChanged;
        Refresh();
    }

    public ToolOptionsBarContext OptionsBar { get; }

    /// <summary>
    /// With no descriptor this reads None, and Refresh compares against it, so a resolved None
    /// while nothing is built takes the refresh-only branch over an empty section list.
    /// </summary>
    public ToolDetailsId ToolId => _descriptor?.Id ?? ToolDetailsId.None;
    public string Title => _descriptor?.Title() ?? string.Empty;
    public string Description => _descriptor?.Description() ?? string.Empty;
    public string Badge => _descriptor?.Badge() ?? string.Empty;
    public ImageSource? IconData => _descriptor?.IconData();
    public string AutomationId => _descriptor?.AutomationId ?? "Details.None";
    public IReadOnlyList<ToolDetailsSectionViewModel> Sections => _sections;
    public bool HasTool => _descriptor is not null;

    public void Refresh()
    {
        // Guards against an owner event that arrives after Dispose has unsubscribed.
        if (_disposed)
            return;

        var id = ToolDetailsCatalog.ResolveActiveTool(_owner);
        // The descriptor is rebuilt only on a tool switch; the same tool keeps its section and
        // entry objects, so a section's IsExpanded state survives ordinary refreshes.
        if (id != ToolId)
        {
            _descriptor = ToolDetailsCatalog.Create(id, _owner);
            // A null descriptor from Create leaves an empty list rather than null, so Sections
            // never needs a null check.
            _sections = _descriptor?.Sections ?? [];
            Raise(nameof(ToolId));
            Raise(nameof(AutomationId));
            Raise(nameof(Sections));
            Raise(nameof(HasTool));
        }
        else
        {
            foreach (var section in _sections)
                section.Refresh();
        }

        // Raised on both paths because the descriptor produces these through method calls that may
        // read owner state on every access.
        Raise(nameof(Title));
        Raise(nameof(Description));
        Raise(nameof(Badge));
        Raise(nameof(IconData));
    }

    private void OnOwnerPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null or empty property name means every property changed, so it always refreshes;
        // other names pass only when the catalog lists them.
        if (string.IsNullOrEmpty(e.PropertyName) || ToolDetailsCatalog.RelevantOwnerProperties.Contains(e.PropertyName))
            Refresh();
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        // Set before the teardown steps, so a second Dispose call returns at once.
        _disposed = true;
        _owner.PropertyChanged -= OnOwnerPropertyChanged;
        OptionsBar.Dispose();
        _descriptor = null;
        _sections = [];
    }
}

/// <summary>A titled, collapsible group of entries with a live one-line summary.</summary>
public sealed class ToolDetailsSectionViewModel : ObservableObject
{
    private readonly Func<string> _summary;
    private bool _isExpanded;

    public ToolDetailsSectionViewModel(
        string id,
        string title,
        Func<string> summary,
        bool expanded,
        IReadOnlyList<ToolDetailsEntryViewModel> entries)
    {
        Id = id;
        Title = title;
        _summary = summary;
        _isExpanded = expanded;
        Entries = entries;
    }

    public string Id { get; }
    public string Title { get; }
    /// <summary>
    /// The delegate runs on every read, so bindings pick up a new summary only when Refresh raises
    /// it.
    /// </summary>
    public string Summary => _summary();
    public IReadOnlyList<ToolDetailsEntryViewModel> Entries { get; }

    public bool IsExpanded
    {
        get => _isExpanded;
        set => SetField(ref _isExpanded, value);
    }

    internal void Refresh()
    {
        Raise(nameof(Summary));
        foreach (var entry in Entries)
            entry.Refresh();
    }
}
