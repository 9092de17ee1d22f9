using System.Text.Json;
using InRef.Models;

namespace InRef.Services;

/// <summary>
/// Reads and writes the project organizer's state: the shared index (every open project and the
/// pinned boards) and, beside each project, its own .inrefproject manifest. The index lives in the
/// app data folder unless a path is given or INREF_PROJECT_INDEX_PATH names one.
/// </summary>
internal sealed class BoardProjectIndexStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public BoardProjectIndexStore(string? indexPath = null)
    {
        var path = indexPath;
        if (string.IsNullOrWhiteSpace(path))
            path = Environment.GetEnvironmentVariable("INREF_PROJECT_INDEX_PATH");
        if (string.IsNullOrWhiteSpace(path))
            path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "InRef", "board-projects.json");
        IndexPath = Path.GetFullPath(path);
    }

    public string IndexPath { get; }

    /// <summary>A missing index reads as an empty one.</summary>
    public BoardProjectIndexDocument Load()
    {
        if (!File.Exists(IndexPath))
            return new BoardProjectIndexDocument();
        var document = JsonSerializer.Deserialize<BoardProjectIndexDocument>(File.ReadAllText(IndexPath)) ?? new BoardProjectIndexDocument();
        document.Projects ??= [];
        document.PinnedBoards ??= [];
        return document;
    }

    /// <summary>Writes the index, then each project's manifest.</summary>
    public void Save(BoardProjectIndexDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        document.Version = BoardProjectIndexDocument.CurrentVersion;
        WriteJson(IndexPath, document);
        foreach (var project in document.Projects ?? [])
        {
            if (!string.IsNullOrWhiteSpace(project?.ProjectFilePath))
                WriteJson(project.ProjectFilePath, new BoardProjectManifestDocument { Project = project });
        }
    }

    public BoardProjectRecord LoadProject(string projectFilePath)
    {
        var fullPath = Path.GetFullPath(projectFilePath);
        var manifest = JsonSerializer.Deserialize<BoardProjectManifestDocument>(File.ReadAllText(fullPath))
                       ?? throw new InvalidDataException("The project file is empty.");
        var project = manifest.Project ?? throw new InvalidDataException("The project file holds no project.");
        project.ProjectFilePath = fullPath;
        project.Folders ??= [];
        project.Boards ??= [];
        return project;
    }

    /// <summary>A free "{title}.inref" path beside the project file ("{title} 2.inref" and so on when taken).</summary>
    public string CreateManagedBoardPath(string projectFilePath, string title)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(projectFilePath)) ?? Environment.CurrentDirectory;
        var invalid = Path.GetInvalidFileNameChars();
        var name = new string((title ?? string.Empty).Trim().Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray());
        if (string.IsNullOrWhiteSpace(name))
            name = "Board";
        var path = Path.Combine(directory, name + InRefProjectFormat.Extension);
        for (var number = 2; File.Exists(path); number++)
            path = Path.Combine(directory, $"{name} {number}{InRefProjectFormat.Extension}");
        return path;
    }

    private static void WriteJson<T>(string path, T value)
    {
        var fullPath = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        var temporary = fullPath + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(value, JsonOptions));
        File.Move(temporary, fullPath, overwrite: true);
    }
}
