using System;

namespace InRef.Services;

/// <summary>
/// Recognises the opaque references a board item uses when its media lives
/// inside the .inrefpkg package rather than as a host file path.
///
/// Those references are package asset ids – they mean nothing on another
/// machine, only inside the .inrefpkg that embeds them. They must therefore
/// be kept exactly as stored and never be resolved against the host
/// filesystem, or a clean absolute host path gets baked in and the board is
/// mistaken for an "external reference" board the next time it is opened.
/// </summary>
internal static class BoardMediaReference
{
    /// <summary>
    /// The package prefix BoardMediaPackage uses for embedded assets. The bare
    /// Unix "/inrefpkg/" segment is deliberately NOT matched: that would also
    /// catch a perfectly legitimate host folder named inrefpkg – exactly the
    /// over-broad guard the CodeQL path-injection rules flag. An asset inside a
    /// package always carries this prefix, and no real host file does.
    /// </summary>
    private const string PackagePrefix = "inrefpkg|";

    /// <summary>
    /// The match ignores case, and blank input is never embedded.
    /// </summary>
    public static bool IsEmbedded(string? source)
        => !string.IsNullOrWhiteSpace(source)
            && source.StartsWith(PackagePrefix, StringComparison.OrdinalIgnoreCase);
}
