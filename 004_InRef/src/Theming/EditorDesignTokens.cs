/*
 * Holds the catalogue of editor design tokens and turns raw token text into typed WPF resource
 * values. Each definition has a key, a label, a category, a description, a kind and default text.
 * Lookups go through a case-insensitive map, and a key not in the catalogue gets a synthesized
 * "Custom" String definition whose label is built from the key. TryCreateResourceValue parses text
 * according to the token's kind and returns both the typed value and a canonical string.
 * ResourceValueToDisplayString formats a typed value with the same rules, so parsing and
 * displaying give the same text for a given value. The only state is the static tables.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Text.RegularExpressions;

namespace InRef.Theming;

public static class EditorDesignTokens
{
    /// <summary>
    /// The order of this list is the order RequiredKeys reports. TryCreateResourceValue substitutes
    /// a definition's defaultValue for blank input, so each default must parse under its own kind.
    /// Thickness defaults use WPF's 1, 2 or 4 comma-separated form: "8,5" means left/right 8 and
    /// top/bottom 5.
    /// </summary>
    public static readonly IReadOnlyList<ThemeTokenDefinition> Definitions =
    [
        new(
            "Token.CornerRadius.Control",
            "Control corner radius",
            category: "Corners",
            description: "Corner radius for buttons, inputs, and compact interactive surfaces.",
            kind: ThemeTokenKind.CornerRadius,
            defaultValue: "5"),
        new(
            "Token.CornerRadius.Panel",
            "Panel corner radius",
            category: "Corners",
            description: "Corner radius for main panel surfaces.",
            kind: ThemeTokenKind.CornerRadius,
            defaultValue: "8"),
        new(
            "Token.CornerRadius.Popup",
            "Popup corner radius",
            category: "Corners",
            description: "Corner radius for menus, tooltips, and popup surfaces.",
            kind: ThemeTokenKind.CornerRadius,
            defaultValue: "8"),
        new(
            "Token.CornerRadius.ActionBar",
            "Action bar corner radius",
            category: "Action bars",
            description: "Corner radius for the shared floating action bar and its framed slots.",
            kind: ThemeTokenKind.CornerRadius,
            defaultValue: "8"),
        new(
            "Token.Thickness.Border.Control",
            "Control border thickness",
            category: "Borders",
            description: "Border thickness for buttons and editable controls.",
            kind: ThemeTokenKind.Thickness,
            defaultValue: "1"),
        new(
            "Token.Thickness.Border.Panel",
            "Panel border thickness",
            category: "Borders",
            description: "Border thickness for panel containers and dock surfaces.",
            kind: ThemeTokenKind.Thickness,
            defaultValue: "1"),
        new(
            "Token.Thickness.ActionBar.Frame",
            "Action bar frame thickness",
            category: "Action bars",
            description: "Thickness of the shared action bar frame and slot borders.",
            kind: ThemeTokenKind.Thickness,
            defaultValue: "1"),
        new(
            "Token.Spacing.ControlPadding",
            "Control padding",
            category: "Spacing",
            description: "Default interior padding for compact interactive controls.",
            kind: ThemeTokenKind.Thickness,
            defaultValue: "10,4,10,4"),
        new(
            "Token.Spacing.TooltipPadding",
            "Tooltip padding",
            category: "Spacing",
            description: "Interior padding for tooltip and small overlay surfaces.",
            kind: ThemeTokenKind.Thickness,
            defaultValue: "8,6,8,6"),
        new(
            "Token.Spacing.WindowPadding",
            "Window padding",
            category: "Spacing",
            description: "Default outer padding for editor settings and utility windows.",
            kind: ThemeTokenKind.Thickness,
            defaultValue: "12"),
        new(
            "Token.Spacing.ActionBar.Padding",
            "Action bar padding",
            category: "Action bars",
            description: "Interior padding between the ornamental frame and action bar content.",
            kind: ThemeTokenKind.Thickness,
            defaultValue: "8,5"),
        new(
            "Token.Spacing.ActionBar.FrameMargin",
            "Action bar frame margin",
            category: "Action bars",
            description: "Space reserved around the action bar for optional ornamental endcaps.",
            kind: ThemeTokenKind.Thickness,
            defaultValue: "0"),
        new(
            "Token.Size.ToolbarHeight",
            "Toolbar height",
            category: "Sizing",
            description: "Target height for the top command area and future workspace toolbars.",
            kind: ThemeTokenKind.Double,
            defaultValue: "38"),
        new(
            "Token.Size.ControlHeight",
            "Control height",
            category: "Sizing",
            description: "Minimum height for compact editor buttons and input fields.",
            kind: ThemeTokenKind.Double,
            defaultValue: "26"),
        new(
            "Token.Size.TabHeight",
            "Tab height",
            category: "Sizing",
            description: "Target height for document and panel tabs.",
            kind: ThemeTokenKind.Double,
            defaultValue: "32"),
        new(
            "Token.Size.PanelHeaderHeight",
            "Panel header height",
            category: "Sizing",
            description: "Target height for panel headers and titled utility surfaces.",
            kind: ThemeTokenKind.Double,
            defaultValue: "28"),
        new(
            "Token.Size.Icon.Small",
            "Small icon size",
            category: "Sizing",
            description: "Default small icon size for dense UI.",
            kind: ThemeTokenKind.Double,
            defaultValue: "14"),
        new(
            "Token.Size.Icon.Medium",
            "Medium icon size",
            category: "Sizing",
            description: "Default medium icon size for standard controls.",
            kind: ThemeTokenKind.Double,
            defaultValue: "16"),
        new(
            "Token.Size.ActionBar.ControlHeight",
            "Action bar control height",
            category: "Action bars",
            description: "Height of compact controls inside the shared action bar.",
            kind: ThemeTokenKind.Double,
            defaultValue: "32"),
        new(
            "Token.Size.ActionBar.MinHeight",
            "Action bar minimum height",
            category: "Action bars",
            description: "Minimum height of the complete shared action bar.",
            kind: ThemeTokenKind.Double,
            defaultValue: "46"),
        new(
            "Token.Size.ActionBar.IconFrame",
            "Action bar icon size",
            category: "Action bars",
            description: "Shared square glyph size in the side and bottom action bars.",
            kind: ThemeTokenKind.Double,
            defaultValue: "27.5"),
        new(
            "Token.Size.ActionBar.EndcapWidth",
            "Action bar endcap width",
            category: "Action bars",
            description: "Width of each optional ornamental action-bar endcap.",
            kind: ThemeTokenKind.Double,
            defaultValue: "0"),
        new(
            "Token.Size.ActionBar.EndcapHeight",
            "Action bar endcap height",
            category: "Action bars",
            description: "Height of each optional ornamental action-bar endcap.",
            kind: ThemeTokenKind.Double,
            defaultValue: "0"),
        new(
            "Token.Opacity.ActionBar.Artwork",
            "Action bar artwork opacity",
            category: "Action bars",
            description: "Visibility of painted tool icons and ornamental endcaps.",
            kind: ThemeTokenKind.Double,
            defaultValue: "0"),
        new(
            "Token.Motion.TooltipInitialShowDelayMs",
            "Tooltip show delay",
            category: "Motion",
            description: "Delay before a tooltip opens, in milliseconds.",
            kind: ThemeTokenKind.Int32,
            defaultValue: "100"),
        new(
            "Token.Motion.TooltipShowDurationMs",
            "Tooltip show duration",
            category: "Motion",
            description: "Tooltip visibility duration, in milliseconds.",
            kind: ThemeTokenKind.Int32,
            defaultValue: "60000")
    ];

    /// <summary>
    /// Lookups ignore case, so "token.size.tabheight" finds the TabHeight entry. ToDictionary
    /// throws during type initialization if two keys differ only by case.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, ThemeTokenDefinition> DefinitionMap =
        Definitions.ToDictionary(d => d.Key, d => d, System.StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Keys in declaration order and in their declared casing.
    /// </summary>
    public static readonly IReadOnlyList<string> RequiredKeys =
        Definitions.Select(d => d.Key).ToList();

    public static ThemeTokenDefinition GetMeta(string key)
    {
        // A null or blank key skips the lookup and falls through to the synthesized definition.
        if (!string.IsNullOrWhiteSpace(key) && DefinitionMap.TryGetValue(key, out var definition))
        {
            return definition;
        }

        // An unknown key gets String kind with an empty default, so TryCreateResourceValue stores
        // any text for it verbatim. For example, "Token.Size.Gutter2Width" gets the label "Size
        // Gutter 2 Width", and a null key becomes an empty key labelled "Unnamed".
        return new ThemeTokenDefinition(
            key ?? string.Empty,
            HumanizeKey(key),
            category: "Custom",
            description: "Custom design token.",
            kind: ThemeTokenKind.String,
            defaultValue: string.Empty);
    }

    /// <summary>
    /// All three out values are set before any branch, so every return path leaves them defined.
    /// Blank or null input is replaced by the definition's default, which is not trimmed.
    /// normalizedValue holds the attempted text until a branch succeeds, so on failure it reports
    /// what was tried.
    /// </summary>
    public static bool TryCreateResourceValue(
        ThemeTokenDefinition definition,
        string? rawValue,
        out object? resourceValue,
        out string normalizedValue,
        out string error)
    {
        resourceValue = null;
        error = string.Empty;
        var trimmed = string.IsNullOrWhiteSpace(rawValue) ? definition.DefaultValue : rawValue.Trim();
        normalizedValue = trimmed;

        try
        {
            switch (definition.Kind)
            {
                case ThemeTokenKind.Double:
                {
                    // Invariant culture with sign, decimal point, thousands separators and
                    // exponent allowed. For example, "1,234.5678" parses to 1234.5678 and
                    // normalizes to "1234.568", and "27.50" becomes "27.5".
                    if (!double.TryParse(
                            trimmed,
                            NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands | NumberStyles.AllowExponent,
                            CultureInfo.InvariantCulture,
                            out var d))
                    {
                        error = $"'{trimmed}' is not a valid number.";
                        return false;
                    }

                    resourceValue = d;
                    // "0.###" keeps at most three decimals and drops trailing zeros; this must
                    // match ResourceValueToDisplayString.
                    normalizedValue = d.ToString("0.###", CultureInfo.InvariantCulture);
                    return true;
                }

                case ThemeTokenKind.Int32:
                {
                    // NumberStyles.Integer allows only surrounding whitespace and a leading sign,
                    // so "1,000" and "2.0" both fail here.
                    if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i))
                    {
                        error = $"'{trimmed}' is not a valid integer.";
                        return false;
                    }

                    resourceValue = i;
                    normalizedValue = i.ToString(CultureInfo.InvariantCulture);
                    return true;
                }

                case ThemeTokenKind.Thickness:
                {
                    // ThicknessConverter accepts 1, 2 or 4 comma-separated values. Malformed text
                    // can throw; the catch below turns that into false with the exception message.
                    // The pattern check covers a null or non-Thickness result.
                    var converter = new ThicknessConverter();
                    if (converter.ConvertFromInvariantString(trimmed) is not Thickness thickness)
                    {
                        error = $"'{trimmed}' is not a valid Thickness value.";
                        return false;
                    }

                    resourceValue = thickness;
                    // Normalizes to the shortest equivalent form, so "10,4,10,4" is stored as
                    // "10,4".
                    normalizedValue = ToInvariantString(thickness);
                    return true;
                }

                case ThemeTokenKind.CornerRadius:
                {
                    // CornerRadiusConverter reads 1 value or 4 values in the order TopLeft,
                    // TopRight, BottomRight, BottomLeft.
                    var converter = new CornerRadiusConverter();
                    if (converter.ConvertFromInvariantString(trimmed) is not CornerRadius cornerRadius)
                    {
                        error = $"'{trimmed}' is not a valid CornerRadius value.";
                        return false;
                    }

                    resourceValue = cornerRadius;
                    normalizedValue = ToInvariantString(cornerRadius);
                    return true;
                }

                // String and any other kind use the trimmed text itself as the resource value,
                // with no validation.
                default:
                    resourceValue = trimmed;
                    normalizedValue = trimmed;
                    return true;
            }
        }
        catch (Exception ex)
        {
            // Converter exceptions become a false result carrying the exception's message, and
            // resourceValue stays null.
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// With no typed value, the raw fallback text is shown. A value of the expected type is
    /// formatted exactly as TryCreateResourceValue normalizes it. A numeric token holding another
    /// type goes through Convert.ToString, so an int 5 in a Double token shows "5". A Thickness or
    /// CornerRadius token holding another type shows the fallback text.
    /// </summary>
    public static string ResourceValueToDisplayString(ThemeTokenDefinition definition, object? resourceValue, string? fallbackRawValue)
    {
        if (resourceValue is null)
        {
            return fallbackRawValue ?? string.Empty;
        }

        return definition.Kind switch
        {
            ThemeTokenKind.Double => resourceValue is double d ? d.ToString("0.###", CultureInfo.InvariantCulture) : Convert.ToString(resourceValue, CultureInfo.InvariantCulture) ?? fallbackRawValue,
            ThemeTokenKind.Int32 => resourceValue is int i ? i.ToString(CultureInfo.InvariantCulture) : Convert.ToString(resourceValue, CultureInfo.InvariantCulture) ?? fallbackRawValue,
            ThemeTokenKind.Thickness => resourceValue is Thickness thickness ? ToInvariantString(thickness) : fallbackRawValue,
            ThemeTokenKind.CornerRadius => resourceValue is CornerRadius cornerRadius ? ToInvariantString(cornerRadius) : fallbackRawValue,
            _ => resourceValue.ToString() ?? fallbackRawValue
        };
    }

    /// <summary>
    /// Builds a readable label from a key. For example, "Token.Motion.TooltipShowDurationMs"
    /// becomes "Motion Tooltip Show Duration ms": the prefix is stripped, dots become spaces, case
    /// and digit boundaries are split, then "Ms" is lowered.
    /// </summary>
    private static string HumanizeKey(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return "Unnamed";
        }

        var value = key.Trim();
        if (value.StartsWith("Token.", StringComparison.OrdinalIgnoreCase))
        {
            value = value["Token.".Length..];
        }

        value = value.Replace(".", " ");
        // Puts a space where a lowercase letter meets an uppercase letter or digit ("r2" becomes
        // "r 2").
        value = Regex.Replace(value, "([a-z])([A-Z0-9])", "$1 $2");
        // Puts a space where a digit meets a letter ("2W" becomes "2 W"), a boundary the previous
        // pattern does not cover.
        value = Regex.Replace(value, "([0-9])([A-Za-z])", "$1 $2");
        // Case-sensitive and applied to every "Ms" anywhere in the label, not only a trailing one.
        value = value.Replace("Ms", "ms");
        return value.Trim();
    }

    /// <summary>
    /// Emits the shortest form ThicknessConverter reads back to the same value. Equal sides give
    /// one number. Equal left/right and top/bottom give "horizontal,vertical", as in (8,5,8,5) to
    /// "8,5". Otherwise all four values are written in Left, Top, Right, Bottom order.
    /// </summary>
    private static string ToInvariantString(Thickness value)
    {
        if (value.Left == value.Top && value.Left == value.Right && value.Left == value.Bottom)
        {
            return value.Left.ToString("0.###", CultureInfo.InvariantCulture);
        }

        if (value.Left == value.Right && value.Top == value.Bottom)
        {
            return FormattableString.Invariant($"{value.Left:0.###},{value.Top:0.###}");
        }

        return FormattableString.Invariant($"{value.Left:0.###},{value.Top:0.###},{value.Right:0.###},{value.Bottom:0.###}");
    }

    /// <summary>
    /// Equal corners give one number. Otherwise all four corners are written in the order
    /// CornerRadiusConverter reads. There is no two-value shortcut, because the converter accepts
    /// only 1 or 4 values.
    /// </summary>
    private static string ToInvariantString(CornerRadius value)
    {
        if (value.TopLeft == value.TopRight && value.TopLeft == value.BottomRight && value.TopLeft == value.BottomLeft)
        {
            return value.TopLeft.ToString("0.###", CultureInfo.InvariantCulture);
        }

        return FormattableString.Invariant($"{value.TopLeft:0.###},{value.TopRight:0.###},{value.BottomRight:0.###},{value.BottomLeft:0.###}");
    }
}
