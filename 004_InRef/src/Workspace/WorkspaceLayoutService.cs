using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using InRef.Services;
using InRef.Shell;

namespace InRef.Workspace;

/// <summary>
/// Stores workspace layouts as JSON files under the preferences root: one file per saved layout,
/// plus the last-session recovery and last-known-good snapshots. Presets are built in code. A file
/// that cannot be read is moved aside into a quarantine folder so it is not tried again.
/// </summary>
public static class WorkspaceLayoutService
{
    private const string DefaultLayoutId = "Default";
    private const string RecoveryLayoutId = "LastSessionRecovery";
    private const string LastKnownGoodLayoutId = "LastKnownGood";

    /// <summary>
    /// Preset id and title. Review opens the console beside the board.
    /// </summary>
    private static readonly (string Id, string Title)[] Presets =
    [
        (DefaultLayoutId, "Default"),
        ("Review", "Review")
    ];

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        // Unset window coordinates are NaN, which plain JSON numbers cannot hold.
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals
    };

    private static string LayoutsDirectory => Path.Combine(UserPreferencesService.PreferencesRoot, "Workspace", "Layouts");

    private static string QuarantineDirectory => Path.Combine(LayoutsDirectory, "Quarantine");

    public static IReadOnlyList<WorkspaceLayoutDescriptor> GetAvailableLayouts()
    {
        List<WorkspaceLayoutDescriptor> layouts = Presets
            .Select(preset => new WorkspaceLayoutDescriptor { Id = preset.Id, Title = preset.Title, IsPreset = true })
            .ToList();
        if (!Directory.Exists(LayoutsDirectory))
        {
            return layouts;
        }

        foreach (string file in Directory.EnumerateFiles(LayoutsDirectory, "*.json"))
        {
            WorkspaceLayoutSnapshot? saved = TryRead(file, out _);
            if (saved is null || IsReserved(saved.LayoutId))
            {
                continue;
            }

            WorkspaceLayoutDescriptor? existing = layouts.FirstOrDefault(x => string.Equals(x.Id, saved.LayoutId, StringComparison.OrdinalIgnoreCase));
            if (existing is not null)
            {
                // A saved copy of a preset keeps the preset's entry and records when it was saved.
                existing.SavedUtc = saved.SavedUtc;
                continue;
            }

            layouts.Add(new WorkspaceLayoutDescriptor
            {
                Id = saved.LayoutId,
                Title = string.IsNullOrWhiteSpace(saved.DisplayName) ? saved.LayoutId : saved.DisplayName,
                SavedUtc = saved.SavedUtc
            });
        }

        return layouts;
    }

    public static bool HasRecoveryLayout() => File.Exists(GetLayoutPath(RecoveryLayoutId));

    public static bool HasLastKnownGoodLayout() => File.Exists(GetLayoutPath(LastKnownGoodLayoutId));

    public static int GetQuarantinedLayoutCount()
        => Directory.Exists(QuarantineDirectory) ? Directory.EnumerateFiles(QuarantineDirectory, "*.json").Count() : 0;

    public static WorkspaceLayoutSnapshot LoadActiveLayoutOrDefault()
        => LoadLayout(UserPreferencesService.Current.ActiveWorkspaceLayoutId);

    /// <summary>
    /// The saved layout when it can be read, otherwise the preset of that id (the Default layout
    /// for an unknown id).
    /// </summary>
    public static WorkspaceLayoutSnapshot LoadLayout(string? layoutId)
        => TryLoadLayoutForRestore(layoutId, out WorkspaceLayoutSnapshot? snapshot, out string normalizedId, out _, out _) && snapshot is not null
            ? snapshot
            : CreatePresetLayout(normalizedId);

    /// <summary>
    /// A missing file is not a failure: a preset id then yields its preset, any other id yields
    /// false with no reason. A file that exists but cannot be read yields false with the reason.
    /// </summary>
    public static bool TryLoadLayoutForRestore(
        string? layoutId,
        out WorkspaceLayoutSnapshot? snapshot,
        out string normalizedId,
        out string? filePath,
        out string? failureReason)
    {
        normalizedId = NormalizeId(layoutId);
        filePath = GetLayoutPath(normalizedId);
        failureReason = null;
        if (!File.Exists(filePath))
        {
            snapshot = IsPreset(normalizedId) ? CreatePresetLayout(normalizedId) : null;
            return snapshot is not null;
        }

        snapshot = TryRead(filePath, out failureReason);
        if (snapshot is null)
        {
            return false;
        }

        snapshot.LayoutId = normalizedId;
        return true;
    }

    /// <summary>
    /// Moves the layout's file into the quarantine folder beside a note of the reason, and returns
    /// the new path, or null when there was no file to move.
    /// </summary>
    public static string? QuarantineLayoutFile(string? layoutId, string failureReason)
    {
        string source = GetLayoutPath(NormalizeId(layoutId));
        if (!File.Exists(source))
        {
            return null;
        }

        Directory.CreateDirectory(QuarantineDirectory);
        string target = Path.Combine(
            QuarantineDirectory,
            Path.GetFileNameWithoutExtension(source) + "." + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + ".json");
        File.Move(source, target);
        File.WriteAllText(Path.ChangeExtension(target, ".txt"), failureReason ?? string.Empty);
        return target;
    }

    /// <summary>
    /// A fresh layout built from the registered workspace items. Review differs from Default only
    /// by an open console.
    /// </summary>
    public static WorkspaceLayoutSnapshot CreatePresetLayout(string? layoutId)
    {
        string id = NormalizeId(layoutId);
        WorkspaceRegistrySnapshot items = WorkspaceRegistry.CreateSnapshot();
        if (items.Count == 0)
        {
            items = WorkspaceCompositionService.CreateBootstrapSnapshot();
        }

        WorkspaceRuntimeManager runtime = new();
        runtime.LoadFromSnapshot(items);
        bool consoleOpen = string.Equals(id, "Review", StringComparison.OrdinalIgnoreCase);
        runtime.SetPanelOpen("Panel.Console", consoleOpen);
        runtime.SetPanelOpen("Panel.Vault", false);
        WorkspaceLayoutSnapshot layout = runtime.CaptureLayout(id, new WorkspaceWindowPlacement(), new WorkspaceShellLayoutState
        {
            SidebarOpen = true,
            OutlinerExpanded = true,
            ConsoleOpen = consoleOpen,
            ActiveItemId = runtime.ActiveItemId,
            ActivePanelId = runtime.ActivePanelId,
            ActiveDocumentId = runtime.ActiveDocumentId
        });
        layout.DisplayName = Presets.FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase)).Title ?? id;
        return layout;
    }

    public static void SaveLayout(WorkspaceLayoutSnapshot snapshot)
    {
        snapshot.LayoutId = NormalizeId(snapshot.LayoutId);
        snapshot.SavedUtc = DateTimeOffset.UtcNow;
        Write(snapshot.LayoutId, snapshot);
    }

    /// <summary>
    /// Saves a copy under the new id and display name; the caller's snapshot is left unchanged.
    /// </summary>
    public static WorkspaceLayoutSnapshot SaveLayoutAs(WorkspaceLayoutSnapshot snapshot, string layoutId, string displayName)
    {
        WorkspaceLayoutSnapshot copy = Clone(snapshot);
        copy.LayoutId = NormalizeId(layoutId);
        copy.DisplayName = string.IsNullOrWhiteSpace(displayName) ? copy.LayoutId : displayName.Trim();
        SaveLayout(copy);
        return copy;
    }

    public static void SaveRecoveryLayout(WorkspaceLayoutSnapshot snapshot) => SaveReserved(snapshot, RecoveryLayoutId);

    public static void SaveLastKnownGoodLayout(WorkspaceLayoutSnapshot snapshot) => SaveReserved(snapshot, LastKnownGoodLayoutId);

    public static WorkspaceLayoutSnapshot? TryLoadRecoveryLayout() => TryRead(GetLayoutPath(RecoveryLayoutId), out _);

    public static WorkspaceLayoutSnapshot? TryLoadLastKnownGoodLayout() => TryRead(GetLayoutPath(LastKnownGoodLayoutId), out _);

    /// <summary>
    /// Presets and the reserved recovery snapshots cannot be deleted.
    /// </summary>
    public static bool DeleteLayout(string? layoutId)
    {
        string id = NormalizeId(layoutId);
        string path = GetLayoutPath(id);
        if (IsPreset(id) || IsReserved(id) || !File.Exists(path))
        {
            return false;
        }

        File.Delete(path);
        return true;
    }

    /// <summary>
    /// The normal bounds and state are recorded even while maximized or fullscreen, so the window
    /// comes back where it was before.
    /// </summary>
    public static WorkspaceWindowPlacement CaptureWindowPlacement(Window window)
    {
        bool fullscreen = EditorWindowChrome.IsFullscreen(window);
        EditorWindowChromeState? chrome = fullscreen ? EditorWindowChrome.GetState(window) : null;
        Rect bounds = chrome is not null
            ? chrome.RestoreBounds
            : window.WindowState == WindowState.Normal
                ? new Rect(window.Left, window.Top, window.ActualWidth > 0 ? window.ActualWidth : window.Width, window.ActualHeight > 0 ? window.ActualHeight : window.Height)
                : window.RestoreBounds;
        WindowState state = chrome?.RestoreState ?? window.WindowState;
        return new WorkspaceWindowPlacement
        {
            Left = bounds.IsEmpty ? double.NaN : bounds.Left,
            Top = bounds.IsEmpty ? double.NaN : bounds.Top,
            Width = bounds.IsEmpty ? double.NaN : bounds.Width,
            Height = bounds.IsEmpty ? double.NaN : bounds.Height,
            WindowState = (state == WindowState.Minimized ? WindowState.Normal : state).ToString(),
            IsFullscreen = fullscreen
        };
    }

    private static void SaveReserved(WorkspaceLayoutSnapshot snapshot, string reservedId)
    {
        WorkspaceLayoutSnapshot copy = Clone(snapshot);
        copy.LayoutId = reservedId;
        copy.SavedUtc = DateTimeOffset.UtcNow;
        Write(reservedId, copy);
    }

    private static void Write(string layoutId, WorkspaceLayoutSnapshot snapshot)
    {
        string path = GetLayoutPath(layoutId);
        Directory.CreateDirectory(LayoutsDirectory);
        // Written beside the target and then moved over it, so a failed write never leaves half a
        // layout behind.
        string temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(snapshot, JsonOptions));
        File.Move(temp, path, overwrite: true);
    }

    private static WorkspaceLayoutSnapshot? TryRead(string path, out string? failureReason)
    {
        failureReason = null;
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            WorkspaceLayoutSnapshot? snapshot = JsonSerializer.Deserialize<WorkspaceLayoutSnapshot>(File.ReadAllText(path), JsonOptions);
            if (snapshot is null)
            {
                failureReason = "The layout file is empty.";
            }

            return snapshot;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            failureReason = ex.Message;
            return null;
        }
    }

    private static WorkspaceLayoutSnapshot Clone(WorkspaceLayoutSnapshot snapshot)
        => JsonSerializer.Deserialize<WorkspaceLayoutSnapshot>(JsonSerializer.Serialize(snapshot, JsonOptions), JsonOptions)!;

    private static string NormalizeId(string? layoutId)
        => string.IsNullOrWhiteSpace(layoutId) ? DefaultLayoutId : layoutId.Trim();

    private static bool IsPreset(string id)
        => Presets.Any(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));

    private static bool IsReserved(string id)
        => string.Equals(id, RecoveryLayoutId, StringComparison.OrdinalIgnoreCase)
            || string.Equals(id, LastKnownGoodLayoutId, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Characters a file name cannot hold become underscores, so any id maps to one file.
    /// </summary>
    private static string GetLayoutPath(string layoutId)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        string fileName = new(layoutId.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray());
        return Path.Combine(LayoutsDirectory, fileName + ".json");
    }
}
