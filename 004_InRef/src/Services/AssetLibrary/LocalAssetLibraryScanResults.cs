using InRef.Models.AssetLibrary;

namespace InRef.Services.AssetLibrary;

/// <summary>
/// What one scan of a library root found: the entries, how many files were visited, whether the
/// visit limit stopped the scan, and a status line for the user.
/// </summary>
public sealed class LocalAssetLibraryScanResult
{
    public IReadOnlyList<LocalAssetLibraryEntry> Entries { get; init; } = Array.Empty<LocalAssetLibraryEntry>();

    public int VisitedFileCount { get; init; }

    public bool WasTruncated { get; init; }

    public string Message { get; init; } = string.Empty;
}

/// <summary>
/// The outcome of copying one file or bundle into the managed library.
/// </summary>
public sealed class LocalAssetLibraryImportResult
{
    public bool Success { get; init; }

    public string SourcePath { get; init; } = string.Empty;

    public string DestinationPath { get; init; } = string.Empty;

    public long BytesCopied { get; init; }

    public long TotalBytes { get; init; }

    public string Error { get; init; } = string.Empty;
}

/// <summary>
/// Reported while an import copies bytes into the managed library.
/// </summary>
public sealed class LocalAssetLibraryImportProgress
{
    public string SourcePath { get; init; } = string.Empty;

    public long BytesCopied { get; init; }

    public long TotalBytes { get; init; }

    /// <summary>Copied share in percent; an empty file counts as complete.</summary>
    public double Percentage => TotalBytes <= 0 ? 100 : Math.Clamp(BytesCopied * 100.0 / TotalBytes, 0, 100);
}
