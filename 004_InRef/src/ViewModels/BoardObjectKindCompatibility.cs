using System;

namespace InRef.ViewModels;

public static class BoardObjectKindCompatibility
{
    /// <summary>
    /// Upgrades old runtime object graphs without changing serialized .inref files.
    /// </summary>
    public static ImageItemViewModel.BoardObjectKind NormalizeRuntimeKind(ImageItemViewModel.BoardObjectKind kind) =>
        kind == ImageItemViewModel.BoardObjectKind.Frame
            ? ImageItemViewModel.BoardObjectKind.Group
            : kind;

    /// <summary>
    /// Preserves user-authored group names while normalizing the prototype's
    /// generated runtime names on both local loads and collaboration snapshots.
    /// </summary>
    public static string NormalizeRuntimeName(
        ImageItemViewModel.BoardObjectKind serializedKind,
        string? name)
    {
        var current = name ?? string.Empty;
        // Only a Frame with an empty name or the name "Frame" in any casing is renamed; other
        // names on a Frame are kept.
        return serializedKind == ImageItemViewModel.BoardObjectKind.Frame
            && (string.IsNullOrWhiteSpace(current)
                || string.Equals(current.Trim(), "Frame", StringComparison.OrdinalIgnoreCase))
            ? "Group"
            : current;
    }
}
