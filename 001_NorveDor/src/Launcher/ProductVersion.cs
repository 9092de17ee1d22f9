/*
 * Represents a version as three numbers plus a prerelease label, with parsing, ordering and
 * display. TryParse accepts one to four dot-separated numeric parts, drops build metadata after
 * '+', and requires any fourth part to be zero. CompareTo orders by the numbers, then places a
 * release above any prerelease and compares labels one identifier at a time. Current prefers the
 * version from the resolved install layout and otherwise falls back to the entry assembly's
 * attributes.
 */
using System.Globalization;
using System.Reflection;

namespace InRef.Launcher;

internal readonly record struct ProductVersion(
    int Major,
    int Minor,
    int Patch,
    string Prerelease) : IComparable<ProductVersion>
{
    public static ProductVersion Current
    {
        get
        {
            // Assembly metadata is consulted only when no installation can be resolved from the
            // base directory.
            if (LauncherInstallLayout.TryResolveCurrent(
                    AppContext.BaseDirectory,
                    out var installation))
            {
                return installation.Version;
            }

            var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            var informationalVersion = assembly
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                ?.InformationalVersion;

            // An informational version such as 1.2.3+abc parses to 1.2.3. Without one, the
            // assembly version trimmed to three fields is used, and any parse failure yields
            // 0.0.0.
            return TryParse(
                string.IsNullOrWhiteSpace(informationalVersion)
                    ? assembly.GetName().Version?.ToString(3)
                    : informationalVersion,
                out var parsed)
                ? parsed
                : new ProductVersion(0, 0, 0, string.Empty);
        }
    }

    public static bool TryParse(string? value, out ProductVersion version)
    {
        version = default;

        var normalized = value?.Trim() ?? string.Empty;
        // Metadata is cut first, so a '-' after '+' never starts a prerelease.
        var metadataSeparator = normalized.IndexOf('+');
        if (metadataSeparator >= 0)
        {
            normalized = normalized[..metadataSeparator];
        }

        // Only the first '-' splits, so 1.0.0-rc-1 gets the prerelease rc-1.
        var prereleaseSeparator = normalized.IndexOf('-');
        var prerelease = prereleaseSeparator >= 0
            ? normalized[(prereleaseSeparator + 1)..]
            : string.Empty;
        var numericPart = prereleaseSeparator >= 0
            ? normalized[..prereleaseSeparator]
            : normalized;
        var components = numericPart.Split('.');
        // Rejects more than four parts, empty parts, leading zeros such as 01 (a lone 0 passes)
        // and values too large for int. NumberStyles.None also forbids signs and whitespace.
        if (components is not ([_] or [_, _] or [_, _, _] or [_, _, _, _]) ||
            components.Any(component => component.Length == 0 ||
                                       component.Length > 1 &&
                                       component[0] == '0' ||
                                       !int.TryParse(
                                           component,
                                           NumberStyles.None,
                                           CultureInfo.InvariantCulture,
                                           out _)))
        {
            return false;
        }

        // Labels must be at most 128 ASCII letters, digits, hyphens or dots, with no empty
        // dot-separated identifier. A bare trailing '-', as in 1.0.0-, is rejected.
        if (prerelease.Length > 128 ||
            prerelease.Any(character => !char.IsAsciiLetterOrDigit(character) &&
                                       character is not '-' and not '.') ||
            prereleaseSeparator >= 0 &&
            prerelease.Split('.').Any(identifier => identifier.Length == 0) ||
            prereleaseSeparator >= 0 && prerelease.Length == 0)
        {
            return false;
        }

        var numbers = components
            .Select(component => int.Parse(
                component,
                NumberStyles.None,
                CultureInfo.InvariantCulture))
            .Concat(Enumerable.Repeat(0, 3))
            .Take(3)
            .ToArray();

        if (components.Length == 4 &&
            int.Parse(
                components[3],
                NumberStyles.None,
                CultureInfo.InvariantCulture) != 0)
        {
            return false;
        }

        version = new ProductVersion(
            numbers[0],
            numbers[1],
            numbers[2],
            prerelease);
        return true;
    }

    public int CompareTo(ProductVersion other)
    {
        var comparison = Major.CompareTo(other.Major);
        if (comparison == 0)
        {
            comparison = Minor.CompareTo(other.Minor);
        }
        if (comparison == 0)
        {
            comparison = Patch.CompareTo(other.Patch);
        }
        if (comparison != 0)
        {
            return comparison;
        }

        // A release sorts after any prerelease with the same numbers, so 1.0.0 is greater than
        // 1.0.0-beta.
        if (Prerelease.Length == 0 || other.Prerelease.Length == 0)
        {
            return Prerelease.Length == other.Prerelease.Length
                ? 0
                : Prerelease.Length == 0 ? 1 : -1;
        }

        var leftIdentifiers = Prerelease.Split('.');
        var rightIdentifiers = other.Prerelease.Split('.');
        // When one label runs out of identifiers first, it is the lower one, so alpha is less than
        // alpha.1.
        for (var index = 0; index < Math.Max(
                 leftIdentifiers.Length,
                 rightIdentifiers.Length); index++)
        {
            if (index >= leftIdentifiers.Length)
            {
                return -1;
            }
            if (index >= rightIdentifiers.Length)
            {
                return 1;
            }

            var leftIsNumeric = int.TryParse(
                leftIdentifiers[index],
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var leftNumber);
            var rightIsNumeric = int.TryParse(
                rightIdentifiers[index],
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var rightNumber);
            // Numeric identifiers compare by value and sort below alphanumeric ones, and the rest
            // compare ordinally. For example, beta.2 is less than beta.11, and alpha is less than
            // beta.
            var identifierComparison = leftIsNumeric && rightIsNumeric
                ? leftNumber.CompareTo(rightNumber)
                : leftIsNumeric != rightIsNumeric
                    ? leftIsNumeric ? -1 : 1
                    : string.Compare(
                        leftIdentifiers[index],
                        rightIdentifiers[index],
                        StringComparison.Ordinal);

            if (identifierComparison != 0)
            {
                return identifierComparison;
            }
        }

        return 0;
    }

    public override string ToString() => Prerelease.Length == 0
        ? $"{Major}.{Minor}.{Patch}"
        : $"{Major}.{Minor}.{Patch}-{Prerelease}";

    /// <summary>
    /// Maps the releases 1.0.0 through 1.0.4 onto 0.0.0 through 0.0.4 and leaves other versions
    /// unchanged. Under alpha ordering, 1.0.2 therefore compares below 0.1.0.
    /// </summary>
    public ProductVersion ForAlphaReleaseOrdering() =>
        Major == 1 && Minor == 0 && Patch is >= 0 and <= 4 &&
        Prerelease.Length == 0
            ? new ProductVersion(0, 0, Patch, string.Empty)
            : this;
}
