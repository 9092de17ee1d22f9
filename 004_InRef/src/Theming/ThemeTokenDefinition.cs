/*
 * Immutable description of one theme token: its lookup key, display name, category, description,
 * kind and default value held as a string.
 */
namespace InRef.Theming;

public sealed class ThemeTokenDefinition(
    string key,
    string displayName,
    string category,
    string description,
    ThemeTokenKind kind,
    string defaultValue)
{
    public string Key { get; } = key;
    public string DisplayName { get; } = displayName;
    public string Category { get; } = category;
    public string Description { get; } = description;
    public ThemeTokenKind Kind { get; } = kind;
    public string DefaultValue { get; } = defaultValue;
}
