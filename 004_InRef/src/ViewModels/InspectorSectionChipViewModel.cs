/*
 * Describes one inspector section chip with an id, title, description and highlight flag, each set
 * through SetField; the string setters turn null into an empty string, and the fields start empty,
 * so the strings are never null.
 */
using InRef.Foundation;

namespace InRef.ViewModels;

public sealed class InspectorSectionChipViewModel : ObservableObject
{
    private string _id = string.Empty;
    private string _title = string.Empty;
    private string _description = string.Empty;
    private bool _isHighlighted;

    public string Id { get => _id; set => SetField(ref _id, value ?? string.Empty); }
    public string Title { get => _title; set => SetField(ref _title, value ?? string.Empty); }
    public string Description { get => _description; set => SetField(ref _description, value ?? string.Empty); }
    public bool IsHighlighted { get => _isHighlighted; set => SetField(ref _isHighlighted, value); }
}
