using System.Text.Json;
using System.Text.Json.Serialization;

namespace InRef.Services;

/// <summary>
/// The user's app-wide custom colour swatches, in the order they were saved, kept in
/// color-swatches.json beside the preferences. Each save keeps the previous file as .bak, which is
/// read when the main file is damaged.
/// </summary>
public static class UserColorSwatchStore
{
    private const int SchemaVersion = 1;
    private static readonly object Gate = new();
    private static string? _pathOverride;
    private static List<uint>? _colors;

    /// <summary>Null when the last load or save went well; otherwise what the user should know.</summary>
    public static string? LastPersistenceError { get; private set; }

    private static string StoragePath
        => _pathOverride ?? Path.Combine(UserPreferencesService.PreferencesRoot, "color-swatches.json");

    public static IReadOnlyList<uint> Snapshot()
    {
        lock (Gate) return Colors.ToArray();
    }

    public static bool Contains(uint argb)
    {
        lock (Gate) return Colors.Contains(argb);
    }

    /// <summary>Appends the colour and saves; false when it is already a swatch.</summary>
    public static bool Add(uint argb)
    {
        lock (Gate)
        {
            if (Colors.Contains(argb)) return false;
            Colors.Add(argb);
            Save();
            return true;
        }
    }

    /// <summary>Removes the colour and saves; false when it was not a swatch.</summary>
    public static bool Remove(uint argb)
    {
        lock (Gate)
        {
            if (!Colors.Remove(argb)) return false;
            Save();
            return true;
        }
    }

    /// <summary>Reads and writes the given file until disposed, then returns to the previous one.</summary>
    public static IDisposable UseStorageFileForDiagnostics(string path)
    {
        lock (Gate)
        {
            var previousPath = _pathOverride;
            var previousColors = _colors;
            _pathOverride = Path.GetFullPath(path);
            _colors = null;
            return new Redirect(previousPath, previousColors);
        }
    }

    private static List<uint> Colors => _colors ??= Load();

    private static List<uint> Load()
    {
        var path = StoragePath;
        LastPersistenceError = null;
        if (!File.Exists(path)) return [];
        try
        {
            return Read(path);
        }
        catch (Exception ex)
        {
            AppLog.Warn("Swatches", "The swatch file could not be read: " + path, ex);
            try
            {
                var recovered = Read(path + ".bak");
                LastPersistenceError = "Your saved swatches were damaged and were recovered from backup.";
                return recovered;
            }
            catch (Exception backupError)
            {
                AppLog.Warn("Swatches", "The swatch backup could not be read either.", backupError);
                LastPersistenceError = "Your saved swatches could not be read: " + ex.Message;
                return [];
            }
        }
    }

    private static List<uint> Read(string path)
    {
        var document = JsonSerializer.Deserialize<SwatchFile>(File.ReadAllText(path))
            ?? throw new InvalidDataException("The swatch file is empty.");
        if (document.SchemaVersion != SchemaVersion)
            throw new InvalidDataException($"Unsupported swatch schema version {document.SchemaVersion}.");
        return document.ColorsArgb?.Distinct().ToList() ?? [];
    }

    private static void Save()
    {
        var path = StoragePath;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var temp = path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(new SwatchFile { SchemaVersion = SchemaVersion, ColorsArgb = Colors.ToList() }));
            if (File.Exists(path)) File.Replace(temp, path, path + ".bak");
            else File.Move(temp, path);
            LastPersistenceError = null;
        }
        catch (Exception ex)
        {
            LastPersistenceError = "Your swatches could not be saved: " + ex.Message;
            AppLog.Warn("Swatches", LastPersistenceError, ex);
        }
    }

    private sealed class SwatchFile
    {
        [JsonPropertyName("schemaVersion")]
        public int SchemaVersion { get; set; }

        [JsonPropertyName("colorsArgb")]
        public List<uint>? ColorsArgb { get; set; }
    }

    private sealed class Redirect(string? previousPath, List<uint>? previousColors) : IDisposable
    {
        private bool _disposed;

        public void Dispose()
        {
            lock (Gate)
            {
                if (_disposed) return;
                _disposed = true;
                _pathOverride = previousPath;
                _colors = previousColors;
            }
        }
    }
}
