using InRef.Services.Package;

namespace InRef.ViewModels;

public sealed partial class RasterDocumentViewModel
{
    /// <summary>
    /// True when the document was opened from a layered Photoshop original, which the package
    /// keeps beside the flattened composite.
    /// </summary>
    internal bool HasExternalOriginalDraw
        => InRefPackageMediaSource.GetLogicalExtension(SourcePath ?? string.Empty).ToLowerInvariant() is ".psd" or ".psb";

    /// <summary>The bytes of the original source (a file or a package reference); empty when unreadable.</summary>
    internal byte[] OriginalImageBytes
    {
        get
        {
            if (string.IsNullOrWhiteSpace(SourcePath)) return Array.Empty<byte>();
            try
            {
                if (File.Exists(SourcePath)) return File.ReadAllBytes(SourcePath);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                return Array.Empty<byte>();
            }

            return InRefPackageMediaSource.TryReadBytes(SourcePath, out var bytes, out _) ? bytes : Array.Empty<byte>();
        }
    }
}
