namespace InRef.Theming;

/// <summary>
/// Describes one editable theme token; DefaultValue is kept as text whatever its Kind.
/// </summary>
public sealed record ThemeTokenDefinition(
    string Key,
    string DisplayName,
    string Group,
    string Description,
    ThemeTokenKind Kind,
    string DefaultValue);
