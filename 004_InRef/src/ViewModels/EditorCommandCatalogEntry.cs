/*
 * Holds one command's catalog data as bindable properties. Each string setter trims its input and
 * turns null into an empty string before handing it to SetField, so readers never get null or
 * surrounding whitespace. CanRun is stored as given.
 */
using InRef.Foundation;

namespace InRef.ViewModels;

/// <summary>
/// Catalog row describing an editor command.
/// </summary>
public sealed class EditorCommandCatalogEntry : ObservableObject
{
    /// <summary>
    /// Starts true, so a freshly built entry counts as runnable until something sets it false.
    /// </summary>
    private bool _canRun = true;

    private string _actionId = string.Empty;
    private string _title = string.Empty;
    private string _group = string.Empty;
    private string _description = string.Empty;
    private string _shortcut = string.Empty;
    private string _menuPath = string.Empty;
    public string ActionId { get => _actionId; set => SetField(ref _actionId, value?.Trim() ?? string.Empty); }
    public string Title { get => _title; set => SetField(ref _title, value?.Trim() ?? string.Empty); }
    public string Group { get => _group; set => SetField(ref _group, value?.Trim() ?? string.Empty); }
    public string Description { get => _description; set => SetField(ref _description, value?.Trim() ?? string.Empty); }
    public string Shortcut { get => _shortcut; set => SetField(ref _shortcut, value?.Trim() ?? string.Empty); }
    public string MenuPath { get => _menuPath; set => SetField(ref _menuPath, value?.Trim() ?? string.Empty); }
    public bool CanRun { get => _canRun; set => SetField(ref _canRun, value); }
}
