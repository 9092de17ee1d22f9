namespace InRef.Theming;

/// <summary>
/// Describes one editable theme token; DefaultValue is kept as text whatever its Kind.
/// </summary>
public sealed record ThemeTokenDefinition(
    string Key,
    string DisplayName,
    string category,
    string description,
    ThemeTokenKind kind,
    string defaultValue)
{
    public string Category { get; } = category;

    public string Description { get; } = description;

    public ThemeTokenKind Kind { get; } = kind;

    public string DefaultValue { get; } = defaultValue;
}
