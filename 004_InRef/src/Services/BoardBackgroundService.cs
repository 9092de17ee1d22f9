/*
 * Turns the board-background preference into a frozen WPF brush and a motion profile, and caches
 * the result under one lock. The cache key is the preference mode, id and custom path plus the
 * theme's default id. GetPresentation rebuilds the cache lazily whenever any part of that key
 * differs. Select and ImportCustom first write and save the preferences, then rebuild the cache
 * and raise BackgroundChanged. Built-in tiles repeat at a fixed tile size, while custom images are
 * scaled to cover the board. The gradient toggle only saves its flag and raises the event, because
 * the overlay is never part of the cache.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using InRef.Models;

namespace InRef.Services;

public static class BoardBackgroundService
{
    private static readonly BoardBackgroundMotionProfile PaperMotion = new(0.12, 0.14, 0.82, 1.22);
    private static readonly BoardBackgroundMotionProfile SpaceMotion = new(0.08, 0.09, 0.86, 1.16);
    /// <summary>
    /// Side length, in device-independent units, of the absolute viewport for tiled brushes, so
    /// each built-in image repeats every 640 units whatever its pixel size.
    /// </summary>
    private const double BuiltInTileSize = 640d;

    /// <summary>
    /// Guards every cache field below; the four string fields hold the inputs of the last resolve,
    /// and GetPresentation compares against them to decide whether to rebuild.
    /// </summary>
    private static readonly object CacheGate = new();
    private static string _cachedPreferenceMode = string.Empty;
    private static string _cachedPreferenceId = string.Empty;
    private static string _cachedPreferenceCustomPath = string.Empty;
    private static string _cachedThemeDefaultId = string.Empty;
    private static Brush? _cachedBrush;
    private static BoardBackgroundMotionProfile _cachedMotion;
    private static bool _cacheInitialized;
    /// <summary>
    /// Counts only disk loads made inside SetCache; a bitmap handed in by ImportCustom does not
    /// increase it.
    /// </summary>
    private static long _brushLoadCount;

    /// <summary>
    /// Ids are matched case-insensitively everywhere; file names are resolved under
    /// Assets/BoardBackgrounds next to the application.
    /// </summary>
    private static readonly (string Id, string Name, string File, BoardBackgroundMotionProfile Motion)[] BuiltIns =
    {
        ("deep-starfield", "Deep Starfield", "deep-starfield.png", SpaceMotion),
        ("violet-nebula", "Violet Nebula", "violet-nebula.png", SpaceMotion),
        ("blue-nebula", "Blue Nebula", "blue-nebula.png", SpaceMotion),
        ("aurora-cloud", "Aurora Cloud", "aurora-cloud.png", SpaceMotion),
        ("lunar-dust", "Lunar Dust", "lunar-dust.png", SpaceMotion),
        ("deep-space-cloud", "Deep Space Cloud", "deep-space-cloud.png", SpaceMotion),
        ("warm-parchment", "Warm Parchment", "warm-parchment.png", PaperMotion),
        ("ancient-parchment", "Ancient Parchment", "ancient-parchment.png", PaperMotion),
        ("dark-parchment", "Dark Parchment", "dark-parchment.png", PaperMotion),
        ("handmade-ivory-paper", "Handmade Ivory Paper", "handmade-ivory-paper.png", PaperMotion)
    };

    public static event EventHandler? BackgroundChanged;
    /// <summary>
    /// Built once and frozen, so GetGradientOverlay hands out the same shared instance or null.
    /// </summary>
    private static readonly Brush GradientOverlay = CreateGradientOverlay();

    internal static Brush? GetGradientOverlay() =>
        UserPreferencesService.Current.BoardBackgroundGradientEnabled ? GradientOverlay : null;

    public static void SetGradientEnabled(bool enabled)
    {
        // Returning early on no change avoids a needless save and event.
        if (UserPreferencesService.Current.BoardBackgroundGradientEnabled == enabled)
            return;
        UserPreferencesService.Current.BoardBackgroundGradientEnabled = enabled;
        UserPreferencesService.Save();
        BackgroundChanged?.Invoke(null, EventArgs.Empty);
    }

    private static Brush CreateGradientOverlay()
    {
        var brush = new LinearGradientBrush
        {
            StartPoint = new Point(0.5, 0),
            EndPoint = new Point(0.5, 1)
        };
        // A faint white at the top fades to transparent at the middle and to a faint black at the
        // bottom, all at alpha 0x08 or less.
        brush.GradientStops.Add(new GradientStop(Color.FromArgb(0x08, 255, 255, 255), 0));
        brush.GradientStops.Add(new GradientStop(Color.FromArgb(0x00, 255, 255, 255), 0.5));
        brush.GradientStops.Add(new GradientStop(Color.FromArgb(0x08, 0, 0, 0), 1));
        brush.Freeze();
        return brush;
    }

    public static IReadOnlyList<BoardBackgroundChoice> GetChoices()
    {
        // The theme entry always comes first and carries no image path.
        var list = new List<BoardBackgroundChoice>
        {
            new("theme", "Theme Default", null, true, false)
        };
        list.AddRange(BuiltIns.Select(tile => new BoardBackgroundChoice(
            tile.Id, tile.Name, ResolveBuiltInPath(tile.File), IsCustom: false)));
        var custom = UserPreferencesService.Current.BoardBackgroundCustomPath;
        // The custom entry is listed only while its file exists; File.Exists returns false for a
        // null or empty path.
        if (File.Exists(custom))
            list.Add(new BoardBackgroundChoice("custom", "Custom Image", custom, IsCustom: true));
        return list;
    }

    public static string CurrentChoiceId
    {
        get
        {
            var preferences = UserPreferencesService.Current;
            // Custom mode with a missing file and BuiltIn mode with an unknown id both report
            // "theme". A matched built-in id is returned with its stored casing.
            if (string.Equals(preferences.BoardBackgroundMode, "Custom", StringComparison.OrdinalIgnoreCase) &&
                File.Exists(preferences.BoardBackgroundCustomPath))
                return "custom";
            if (string.Equals(preferences.BoardBackgroundMode, "BuiltIn", StringComparison.OrdinalIgnoreCase) &&
                BuiltIns.Any(tile => string.Equals(tile.Id, preferences.BoardBackgroundId, StringComparison.OrdinalIgnoreCase)))
                return preferences.BoardBackgroundId;
            return "theme";
        }
    }

    public static void Select(string? choiceId)
    {
        var preferences = UserPreferencesService.Current;
        // Choosing custom needs an existing file. Any other id that matches no built-in, null
        // included, resets to Theme. For example, "DEEP-STARFIELD" is stored exactly as given and
        // still resolves later because matching ignores case.
        if (string.Equals(choiceId, "custom", StringComparison.OrdinalIgnoreCase) && File.Exists(preferences.BoardBackgroundCustomPath))
        {
            preferences.BoardBackgroundMode = "Custom";
            preferences.BoardBackgroundId = string.Empty;
        }
        else if (BuiltIns.Any(tile => string.Equals(tile.Id, choiceId, StringComparison.OrdinalIgnoreCase)))
        {
            preferences.BoardBackgroundMode = "BuiltIn";
            preferences.BoardBackgroundId = choiceId ?? string.Empty;
        }
        else
        {
            preferences.BoardBackgroundMode = "Theme";
            preferences.BoardBackgroundId = string.Empty;
        }

        // Saving before the refresh means the cache keys are taken from the preferences just
        // written.
        UserPreferencesService.Save();
        RefreshCacheAndNotify();
    }

    public static string ImportCustom(string sourcePath)
    {
        if (!File.Exists(sourcePath))
            throw new FileNotFoundException("The selected background image was not found.", sourcePath);

        // Lowercasing makes the check case-insensitive, so "Photo.JPG" passes and is stored as
        // custom.jpg.
        var extension = Path.GetExtension(sourcePath).ToLowerInvariant();
        if (extension is not ".png" and not ".jpg" and not ".jpeg" and not ".bmp")
            throw new InvalidDataException("Choose a PNG, JPG, or BMP image.");

        // Decoding here rejects an unreadable image before anything is copied, and the decoded
        // bitmap is reused for the cache.
        var bitmap = LoadBitmap(sourcePath);
        if (bitmap.PixelWidth < 1 || bitmap.PixelHeight < 1)
            throw new InvalidDataException("The selected image has invalid dimensions.");

        var directory = Path.Combine(UserPreferencesService.PreferencesRoot, "BoardBackgrounds");
        Directory.CreateDirectory(directory);
        var destinationPath = Path.Combine(directory, "custom" + extension);
        // Copying to a unique staging name and then moving it means a partly copied file only ever
        // exists under the staging name.
        var staging = Path.Combine(directory, $"custom.{Guid.NewGuid():N}.tmp{extension}");
        File.Copy(sourcePath, staging, overwrite: true);
        File.Move(staging, destinationPath, overwrite: true);

        // The old path is kept so that, for example, custom.png replaced by custom.jpg is deleted
        // after the save. Only files inside the managed folder are deleted, and delete errors are
        // ignored.
        var oldCustomPath = UserPreferencesService.Current.BoardBackgroundCustomPath;
        UserPreferencesService.Current.BoardBackgroundCustomPath = destinationPath;
        UserPreferencesService.Current.BoardBackgroundMode = "Custom";
        UserPreferencesService.Current.BoardBackgroundId = string.Empty;
        UserPreferencesService.Save();
        if (!string.IsNullOrWhiteSpace(oldCustomPath) &&
            !string.Equals(oldCustomPath, destinationPath, StringComparison.OrdinalIgnoreCase) &&
            IsManagedCustomPath(oldCustomPath))
        {
            try { File.Delete(oldCustomPath); }
            catch { }
        }

        // Passing the decoded bitmap lets SetCache skip a second read from disk.
        RefreshCacheAndNotify(bitmap);
        return destinationPath;
    }

    public static Brush? GetBrush(Brush? themeFallback)
    {
        return GetPresentation(themeFallback).Brush;
    }

    internal static BoardBackgroundPresentation GetPresentation(Brush? themeFallback)
    {
        var preferences = UserPreferencesService.Current;
        // Null values become strings here, so the key comparisons and ResolveSelection never see
        // null.
        var mode = preferences.BoardBackgroundMode ?? "Theme";
        var id = preferences.BoardBackgroundId ?? string.Empty;
        var customPath = preferences.BoardBackgroundCustomPath ?? string.Empty;
        // The theme default belongs to the key, so switching themes rebuilds the brush even though
        // the preferences are unchanged.
        var themeDefaultId = ThemeManager.CurrentDefaultBoardBackgroundId;
        lock (CacheGate)
        {
            // The key comparison ignores case, so a custom path that changes only in case does not
            // trigger a reload.
            if (!_cacheInitialized ||
                !string.Equals(_cachedPreferenceMode, mode, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(_cachedPreferenceId, id, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(_cachedPreferenceCustomPath, customPath, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(_cachedThemeDefaultId, themeDefaultId, StringComparison.OrdinalIgnoreCase))
            {
                var selection = ResolveSelection(mode, id, customPath, themeDefaultId);
                SetCache(selection, mode, id, customPath, themeDefaultId, preparedBitmap: null);
            }

            // The fallback is applied on each call and never cached, so callers can pass different
            // theme brushes.
            return new BoardBackgroundPresentation(_cachedBrush ?? themeFallback, _cachedMotion);
        }
    }

    internal static long BrushLoadCountForDiagnostics
    {
        get
        {
            lock (CacheGate) return _brushLoadCount;
        }
    }

    /// <summary>
    /// This rebuilds unconditionally, unlike GetPresentation. That picks up a file overwritten at
    /// the same path, which an unchanged key would otherwise hide. The event is raised after the
    /// lock is released.
    /// </summary>
    private static void RefreshCacheAndNotify(BitmapImage? preparedBitmap = null)
    {
        var preferences = UserPreferencesService.Current;
        var mode = preferences.BoardBackgroundMode ?? "Theme";
        var id = preferences.BoardBackgroundId ?? string.Empty;
        var customPath = preferences.BoardBackgroundCustomPath ?? string.Empty;
        var themeDefaultId = ThemeManager.CurrentDefaultBoardBackgroundId;
        lock (CacheGate)
        {
            var selection = ResolveSelection(mode, id, customPath, themeDefaultId);
            SetCache(selection, mode, id, customPath, themeDefaultId, preparedBitmap);
        }

        BackgroundChanged?.Invoke(null, EventArgs.Empty);
    }

    private static void SetCache(
        BackgroundSelection selection,
        string preferenceMode,
        string preferenceId,
        string preferenceCustomPath,
        string themeDefaultId,
        BitmapImage? preparedBitmap)
    {
        _cachedPreferenceMode = preferenceMode;
        _cachedPreferenceId = preferenceId;
        _cachedPreferenceCustomPath = preferenceCustomPath;
        _cachedThemeDefaultId = themeDefaultId;
        _cacheInitialized = true;
        // Clearing first means a missing file or a failed load leaves a null brush and default
        // motion, so callers get their fallback. The keys are already stored, so a failure is not
        // retried until an input changes.
        _cachedBrush = null;
        _cachedMotion = default;
        if (string.IsNullOrWhiteSpace(selection.ImagePath))
            return;

        try
        {
            if (preparedBitmap == null)
            {
                if (!File.Exists(selection.ImagePath)) return;
                preparedBitmap = LoadBitmap(selection.ImagePath);
                _brushLoadCount++;
            }

            _cachedBrush = CreateBrush(preparedBitmap, selection.Tiled);
            _cachedMotion = selection.Motion;
        }
        catch (Exception ex)
        {
            // Load errors are logged and swallowed; the cleared cache stands.
            AppLog.Error("BoardBackground", $"Could not load board background '{selection.ImagePath}'.", ex);
        }
    }

    private static BackgroundSelection ResolveSelection(string mode, string id, string customPath, string themeDefaultId)
    {
        // BuiltIn with an unknown id, or Custom with a blank path, falls past both branches. Only
        // Theme mode consults the theme default, so those cases end with no image.
        if (string.Equals(mode, "BuiltIn", StringComparison.OrdinalIgnoreCase))
        {
            foreach (var tile in BuiltIns)
            {
                if (string.Equals(tile.Id, id, StringComparison.OrdinalIgnoreCase))
                    return new BackgroundSelection(ResolveBuiltInPath(tile.File), Tiled: true, tile.Motion);
            }
        }
        else if (string.Equals(mode, "Custom", StringComparison.OrdinalIgnoreCase))
        {
            // The trimmed path is used for loading, while the cache key keeps the untrimmed value.
            var customPathValue = customPath.Trim();
            if (!string.IsNullOrWhiteSpace(customPathValue))
                return new BackgroundSelection(customPathValue, Tiled: false, default);
        }

        if (string.Equals(mode, "Theme", StringComparison.OrdinalIgnoreCase))
        {
            foreach (var tile in BuiltIns)
            {
                if (string.Equals(tile.Id, themeDefaultId, StringComparison.OrdinalIgnoreCase))
                    return new BackgroundSelection(ResolveBuiltInPath(tile.File), Tiled: true, tile.Motion);
            }
        }

        return new BackgroundSelection(null, Tiled: false, default);
    }

    private static ImageBrush CreateBrush(BitmapSource bitmap, bool tiled)
    {
        var brush = new ImageBrush(bitmap)
        {
            Stretch = tiled ? Stretch.None : Stretch.UniformToFill,
            AlignmentX = AlignmentX.Center,
            AlignmentY = AlignmentY.Center,
            TileMode = tiled ? TileMode.Tile : TileMode.None
        };
        if (tiled)
        {
            brush.ViewportUnits = BrushMappingMode.Absolute;
            brush.Viewport = new Rect(0, 0, BuiltInTileSize, BuiltInTileSize);
        }
        brush.Freeze();
        return brush;
    }

    private static string ResolveBuiltInPath(string fileName)
    {
        return Path.Combine(AppContext.BaseDirectory, "Assets", "BoardBackgrounds", fileName);
    }

    private static BitmapImage LoadBitmap(string path)
    {
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad reads the whole file during EndInit, so the file is not kept open and
        // ImportCustom can overwrite or delete it. IgnoreImageCache forces a fresh read of a URI
        // already loaded once. Freezing makes the bitmap usable from any thread.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
        image.UriSource = new Uri(path, UriKind.Absolute);
        image.EndInit();
        image.Freeze();
        return image;
    }

    private static bool IsManagedCustomPath(string? path)
    {
        try
        {
            // The trailing separator stops a sibling folder such as "BoardBackgroundsOld" from
            // matching as a prefix. Any path error counts as unmanaged, so nothing is deleted.
            var root = Path.GetFullPath(Path.Combine(UserPreferencesService.PreferencesRoot, "BoardBackgrounds"))
                .TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path!).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>
    /// A null ImagePath means no image, and Tiled chooses between the repeating brush and the
    /// cover-stretched brush.
    /// </summary>
    private readonly record struct BackgroundSelection(string? ImagePath, bool Tiled, BoardBackgroundMotionProfile Motion);
}
