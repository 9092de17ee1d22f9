/*
 * Holds the app's four built-in themes as ThemeDefinition objects, built once when the class is
 * first used. Each theme has an id, a name, a light or dark appearance and a description. It also
 * has a palette of ARGB colour strings mapped onto the Brush.* keys, and optional design-token
 * overrides. TryGet looks a theme up by id.
 */
using InRef.Models;

namespace InRef.Services;

/// <summary>
/// The themes that ship with the app, as theme definitions: the brush colours each one sets, and
/// the design-token values that differ from EditorDesignTokens' defaults.
/// </summary>
public static class AppThemeCatalog
{
    public const string DefaultThemeId = BuiltInThemeIds.Default;

    /// <summary>The Brush.* resources every theme supplies, in palette order below.</summary>
    public static readonly IReadOnlyList<string> BrushKeys =
    [
        "Brush.WindowBg", "Brush.PanelBg", "Brush.PanelBg2", "Brush.PanelBg3", "Brush.ControlBg", "Brush.BoardBg",
        "Brush.Border", "Brush.BorderSoft", "Brush.Text", "Brush.TextMuted", "Brush.Icon", "Brush.IconMuted",
        "Brush.IconAccent", "Brush.Accent", "Brush.SelectionBg", "Brush.SelectionBorder", "Brush.ListItemHoverBg",
        "Brush.ToolTipBg", "Brush.ToolTipBorder", "Brush.ToolTipText", "Brush.ToolTipAccent",
        "Brush.Board.PopupBg", "Brush.Board.PopupBorder", "Brush.Board.PopupText", "Brush.Code.Text"
    ];

    /// <summary>
    /// This must stay declared after BrushKeys, because static initializers run in textual order
    /// and Create reads BrushKeys, which would still be null if this came first. Each palette lists
    /// 25 colours, one per BrushKeys entry in the same order. For example, the first Light entry
    /// becomes Brush.WindowBg and the last becomes Brush.Code.Text.
    /// </summary>
    public static IReadOnlyList<ThemeDefinition> BuiltInThemes { get; } =
    [
        Create(BuiltInThemeIds.Light, "Light", "light", "Bright panels with dark text.",
        [
            "#FFF3F4F6", "#FFFFFFFF", "#FFF0F1F4", "#FFE4E7EB", "#FFFFFFFF", "#FFE9EBEE",
            "#FFC9CED6", "#FFDDE1E6", "#FF1F2328", "#FF5F6873", "#FF2F3640", "#FF8A929C",
            "#FF2F6FEB", "#FF2F6FEB", "#332F6FEB", "#FF2F6FEB", "#FFE8EEF9",
            "#FFFFFFFF", "#FFC9CED6", "#FF1F2328", "#FF2F6FEB",
            "#F6FFFFFF", "#E0C9CED6", "#FF1F2328", "#FF24292F"
        ]),
        Create(BuiltInThemeIds.Dark, "Dark", "dark", "Dark blue-grey panels with light text.",
        [
            "#FF1B1D21", "#FF23262B", "#FF2A2E34", "#FF32373E", "#FF2C3036", "#FF17191C",
            "#FF3D434B", "#FF30353C", "#FFE8EAED", "#FF9AA3AD", "#FFD9DDE2", "#FF9DA7B6",
            "#FF5B9BFF", "#FF4C8DFF", "#334C8DFF", "#FF77AEEF", "#FF30353D",
            "#FF2A2E34", "#FF454B54", "#FFE8EAED", "#FF5B9BFF",
            "#F6202020", "#E0585858", "#FFEEEEEE", "#FFD4D4D4"
        ]),
        Create(BuiltInThemeIds.Charcoal, "Charcoal", "dark", "Neutral charcoal panels with light text.",
        [
            "#FF202020", "#FF282828", "#FF2F2F2F", "#FF383838", "#FF323232", "#FF1A1A1A",
            "#FF454545", "#FF363636", "#FFEBEBEB", "#FFA0A0A0", "#FFDDDDDD", "#FF9A9A9A",
            "#FF3FA2F7", "#FF3FA2F7", "#333FA2F7", "#FF33AAFF", "#FF343434",
            "#FF2C2C2C", "#FF4A4A4A", "#FFEBEBEB", "#FF3FA2F7",
            "#F6202020", "#E0585858", "#FFEEEEEE", "#FFD4D4D4"
        ]),
        Create(BuiltInThemeIds.Fantasy, "Fantasy", "dark", "Warm parchment tones with painted action-bar ornaments.",
        [
            "#FF1E1914", "#FF2A221B", "#FF332920", "#FF3D3126", "#FF362C22", "#FF19140F",
            "#FF6B5434", "#FF4A3B29", "#FFF1E4C8", "#FFB9A684", "#FFE9D6AE", "#FFA8946F",
            "#FFE3B45A", "#FFD9A441", "#33D9A441", "#FFE3B45A", "#FF3A2F23",
            "#FF2E251C", "#FF7A6040", "#FFF1E4C8", "#FFE3B45A",
            "#F6241D16", "#E06B5434", "#FFF1E4C8", "#FFE6D7B8"
        ],
        new Dictionary<string, string>
        {
            ["Token.Opacity.ActionBar.Artwork"] = "1",
            ["Token.Size.ActionBar.EndcapWidth"] = "18",
            ["Token.Size.ActionBar.EndcapHeight"] = "46",
            ["Token.Spacing.ActionBar.FrameMargin"] = "18,0"
        })
    ];

    /// <summary>
    /// Ids are compared ordinally and ignoring case, so an id in any casing finds its theme. The
    /// first match in list order is returned, and an id that matches no theme yields null.
    /// </summary>
    public static ThemeDefinition? TryGet(string? id)
        => BuiltInThemes.FirstOrDefault(theme => string.Equals(theme.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The palette must have at least BrushKeys.Count entries, because a shorter one makes the loop
    /// below throw IndexOutOfRangeException. Entries past that count are ignored.
    /// </summary>
    private static ThemeDefinition Create(
        string id, string name, string appearance, string description, string[] palette,
        Dictionary<string, string>? tokens = null)
    {
        var theme = new ThemeDefinition { Id = id, Name = name, Appearance = appearance, Description = description };
        // Colors is filled through the indexer, so each brush key gets exactly the palette string
        // at the same position.
        for (int i = 0; i < BrushKeys.Count; i++) theme.Colors[BrushKeys[i]] = palette[i];
        // A null tokens argument is treated as an empty collection. Only a theme that passes
        // overrides, here Fantasy, writes anything into Tokens; the others leave Tokens as
        // ThemeDefinition creates it.
        foreach (var (key, value) in tokens ?? []) theme.Tokens[key] = value;
        return theme;
    }
}
