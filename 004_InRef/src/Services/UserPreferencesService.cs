using System.Reflection;
using System.Text.Json;
using InRef.Models;

namespace InRef.Services;

/// <summary>
/// Owns the user's preferences: one shared <see cref="UserPreferences"/> instance, loaded from and
/// saved to %APPDATA%\InRef\preferences.json (the launcher reads the same file).
/// </summary>
public static class UserPreferencesService
{
    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private static string _root = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "InRef");
    private static UserPreferences? _current;

    public static string PreferencesRoot
    {
        get { lock (Gate) return _root; }
    }

    public static string PreferencesFilePath => Path.Combine(PreferencesRoot, "preferences.json");

    /// <summary>Null after a successful load or save; otherwise what went wrong.</summary>
    public static string? LastPersistenceError { get; private set; }

    /// <summary>The shared preferences, loaded from disk on first use.</summary>
    public static UserPreferences Current
    {
        get
        {
            lock (Gate) return _current ??= Load();
        }
    }

    /// <summary>(Re)loads the preferences from disk, replacing the shared instance.</summary>
    public static void Initialize()
    {
        lock (Gate) _current = Load();
    }

    /// <summary>Writes the shared preferences; failures are recorded in LastPersistenceError, never thrown.</summary>
    public static void Save()
    {
        lock (Gate)
        {
            var path = Path.Combine(_root, "preferences.json");
            try
            {
                Directory.CreateDirectory(_root);
                var temp = path + ".tmp";
                File.WriteAllText(temp, SerializeForPersistence(_current ??= Load()));
                File.Move(temp, path, overwrite: true);
                LastPersistenceError = null;
            }
            catch (Exception ex)
            {
                LastPersistenceError = "Preferences could not be saved: " + ex.Message;
                AppLog.Warn("Preferences", LastPersistenceError, ex);
            }
        }
    }

    public static string SerializeForPersistence(UserPreferences preferences)
        => JsonSerializer.Serialize(preferences, JsonOptions);

    /// <summary>
    /// Keeps the current preferences, in memory and on disk, as they are now: disposing puts them
    /// back into the same instance and restores the file.
    /// </summary>
    public static IDisposable PreserveCurrentForDiagnostics()
    {
        lock (Gate)
        {
            var instance = _current ??= Load();
            var snapshot = SerializeForPersistence(instance);
            var path = Path.Combine(_root, "preferences.json");
            var fileBytes = File.Exists(path) ? File.ReadAllBytes(path) : null;
            return new Scope(() =>
            {
                lock (Gate)
                {
                    CopyInto(JsonSerializer.Deserialize<UserPreferences>(snapshot, JsonOptions)!, instance);
                    _current = instance;
                    try
                    {
                        if (fileBytes is not null) File.WriteAllBytes(path, fileBytes);
                        else if (File.Exists(path)) File.Delete(path);
                    }
                    catch (Exception ex)
                    {
                        AppLog.Warn("Preferences", "Preserved preferences file could not be restored.", ex);
                    }
                }
            });
        }
    }

    /// <summary>
    /// Points preferences at a throwaway profile folder until disposed, then returns to the previous
    /// folder and instance.
    /// </summary>
    public static IDisposable UseIsolatedProfileForDiagnostics(string profileRoot)
    {
        lock (Gate)
        {
            var previousRoot = _root;
            var previousCurrent = _current;
            _root = Path.GetFullPath(profileRoot);
            Directory.CreateDirectory(_root);
            _current = Load();
            return new Scope(() =>
            {
                lock (Gate)
                {
                    _root = previousRoot;
                    _current = previousCurrent;
                }
            });
        }
    }

    private static UserPreferences Load()
    {
        var path = Path.Combine(_root, "preferences.json");
        try
        {
            LastPersistenceError = null;
            if (!File.Exists(path)) return new UserPreferences();
            return JsonSerializer.Deserialize<UserPreferences>(File.ReadAllText(path), JsonOptions) ?? new UserPreferences();
        }
        catch (Exception ex)
        {
            LastPersistenceError = "Preferences could not be read; defaults are used: " + ex.Message;
            AppLog.Warn("Preferences", LastPersistenceError, ex);
            return new UserPreferences();
        }
    }

    private static void CopyInto(UserPreferences source, UserPreferences target)
    {
        foreach (var property in typeof(UserPreferences).GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            // [JsonIgnore] members (the bridge token and its legacy reader) are not in the snapshot.
            if (property.CanRead && property.CanWrite && property.GetIndexParameters().Length == 0
                && property.GetCustomAttribute<System.Text.Json.Serialization.JsonIgnoreAttribute>() is null)
                property.SetValue(target, property.GetValue(source));
        }
    }

    private sealed class Scope(Action onDispose) : IDisposable
    {
        private Action? _onDispose = onDispose;

        public void Dispose() => Interlocked.Exchange(ref _onDispose, null)?.Invoke();
    }
}
