/*
 * A details-panel entry for picking a brush preset from the owner's raster brush library. The same
 * class serves both the image editor and board strokes, and its constructor arguments set the
 * entry id, automation ids and wording. The brush list, selection, status, loading flag and
 * refresh command are all forwarded to MainViewModel, so the entry keeps no brush state of its
 * own.
 */
using InRef.Models.AssetLibrary;
using InRef.UI;

namespace InRef.ViewModels;

public sealed class ToolDetailsBrushLibraryEntryViewModel : ToolDetailsEntryViewModel
{
    private readonly MainViewModel _owner;

    /// <summary>
    /// entryPrefix and automationRoot prefix the entry id and every automation id; the defaults
    /// give "raster.brush-library" and "Details.Raster.BrushLibrary.Preset".
    /// </summary>
    internal ToolDetailsBrushLibraryEntryViewModel(
        MainViewModel owner,
        string entryPrefix = "raster",
        string automationRoot = "Details.Raster",
        bool isBoardBrush = false)
        : base($"{entryPrefix}.brush-library", "Preset",
               isBoardBrush
                   ? "Choose a built-in or installed Vault brush for board strokes."
                   : "Choose a built-in or installed Vault brush for this image editor.",
               Icons.ToolBrush, $"{automationRoot}.BrushLibrary")
    {
        _owner = owner;
        PresetAutomationId = $"{automationRoot}.BrushLibrary.Preset";
        OpenAutomationId = $"{automationRoot}.BrushLibrary.Open";
        StatusAutomationId = $"{automationRoot}.BrushLibrary.Status";
        InstalledBrushAutomationName = isBoardBrush ? "Installed board brush" : "Installed image brush";
    }

    public string PresetAutomationId { get; }
    public string OpenAutomationId { get; }
    public string StatusAutomationId { get; }
    public string InstalledBrushAutomationName { get; }

    public System.Collections.ObjectModel.ObservableCollection<LocalAssetLibraryEntry> Brushes
        => _owner.RasterBrushLibraryEntries;

    public LocalAssetLibraryEntry? SelectedBrush
    {
        get => _owner.SelectedRasterBrushLibraryEntry;
        set
        {
            // Assigning the same entry does nothing, which avoids writing to the owner and raising
            // notifications again.
            if (ReferenceEquals(_owner.SelectedRasterBrushLibraryEntry, value)) return;
            _owner.SelectedRasterBrushLibraryEntry = value;
            Raise(nameof(SelectedBrush));
            Raise(nameof(DisplayText));
            Raise(nameof(HasSelection));
        }
    }

    public string Status => _owner.RasterBrushLibraryStatus;
    /// <summary>
    /// With nothing selected, the owner's active brush name is shown.
    /// </summary>
    public string DisplayText => SelectedBrush?.Title ?? _owner.ActiveRasterBrushName;
    public bool HasSelection => SelectedBrush is not null;
    public bool IsLoading => _owner.IsRasterBrushLibraryLoading;
    public Foundation.RelayCommand RefreshCommand => _owner.RefreshRasterBrushLibraryCommand;
    public System.Threading.Tasks.Task RefreshAsync() => _owner.RefreshRasterBrushLibraryAsync();

    /// <summary>
    /// After the base refresh, every owner-backed value is re-raised so that bindings read it
    /// again.
    /// </summary>
    internal override void Refresh()
    {
        base.Refresh();
        Raise(nameof(SelectedBrush));
        Raise(nameof(DisplayText));
        Raise(nameof(HasSelection));
        Raise(nameof(Status));
        Raise(nameof(IsLoading));
    }
}
