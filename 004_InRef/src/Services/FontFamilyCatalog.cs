using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Media;

namespace InRef.Services;

/// <summary>
/// The font families installed on this machine, and the one place text turns a stored family
/// name (plus an optional imported font file) into a FontFamily. A family that is neither in its
/// file nor installed falls back to Segoe UI.
/// </summary>
public static class FontFamilyCatalog
{
    private const string DefaultFamilyName = "Segoe UI";
    private static readonly ConcurrentDictionary<string, FontFamily> Resolved = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Lazy<(IReadOnlyList<string> Names, HashSet<string> Set)> Installed = new(LoadInstalled);

    /// <summary>Installed family names, without blanks or repeats, sorted ignoring case.</summary>
    public static IReadOnlyList<string> InstalledFamilyNames => Installed.Value.Names;

    public static bool IsInstalled(string? familyName)
        => !string.IsNullOrWhiteSpace(familyName) && Installed.Value.Set.Contains(familyName.Trim());

    /// <summary>The trimmed name, or Segoe UI for a blank one.</summary>
    public static string NormalizeFamilyName(string? familyName)
        => string.IsNullOrWhiteSpace(familyName) ? DefaultFamilyName : familyName.Trim();

    /// <summary>
    /// The family from its font file when the file exists (imported and packed fonts are
    /// materialized to a file whose path is given), else the installed family, else Segoe UI.
    /// </summary>
    public static FontFamily Resolve(string? familyName, string? sourcePath = null, string? assetId = null)
    {
        var name = NormalizeFamilyName(familyName);
        var path = string.IsNullOrWhiteSpace(sourcePath) ? null : sourcePath.Trim();
        if (path is not null && File.Exists(path))
        {
            return Resolved.GetOrAdd(path + "|" + name, _ =>
            {
                var directory = Path.GetDirectoryName(Path.GetFullPath(path))!;
                return new FontFamily(new Uri(directory + Path.DirectorySeparatorChar), "./" + Path.GetFileName(path) + "#" + name);
            });
        }

        return Resolved.GetOrAdd(IsInstalled(name) ? name : DefaultFamilyName, key => new FontFamily(key));
    }

    public static Typeface ResolveTypeface(string? familyName, string? sourcePath, string? assetId)
        => new(Resolve(familyName, sourcePath, assetId), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);

    private static (IReadOnlyList<string>, HashSet<string>) LoadInstalled()
    {
        var names = new List<string>();
        try
        {
            names.AddRange(Fonts.SystemFontFamilies
                .Select(family => family.Source)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase));
        }
        catch (Exception ex)
        {
            AppLog.Warn("Fonts", "Installed font families could not be listed.", ex);
        }

        return (names, new HashSet<string>(names, StringComparer.OrdinalIgnoreCase));
    }
}
