/*
 * Keeps user-named material settings as one indented JSON array in a materials.json file under the
 * local application data folder, which the constructor creates. Loading drops entries with blank
 * names, sorts by name ignoring case, and turns any read failure into a logged warning and an
 * empty list. Saving trims the name (using "Material" when blank), replaces the entry whose name
 * matches ignoring case or appends a new one, then rewrites the whole file sorted. Entries are
 * stored as clones, so later edits to the caller's object do not reach the saved list.
 */
using System.IO;
using System.Text.Json;
using InRef.Models;

namespace InRef.Services;

/// <summary>
/// Persists named model material settings in a local JSON library.
/// </summary>
public sealed class ModelMaterialLibraryService
{
    private readonly string _libraryPath;
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    public ModelMaterialLibraryService()
    {
        string folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "InRef",
            "ModelMaterials");
        // Creating the folder up front means reads and writes never hit a missing directory.
        Directory.CreateDirectory(folder);
        _libraryPath = Path.Combine(folder, "materials.json");
    }

    public IReadOnlyList<ModelMaterialSettings> Load()
    {
        try
        {
            return ReadLibrary();
        }
        catch (Exception exception)
        {
            AppLog.Warn(
                "ModelMaterial",
                "Could not read the saved material library.",
                exception);
            return [];
        }
    }

    private IReadOnlyList<ModelMaterialSettings> ReadLibrary()
    {
        if (!File.Exists(_libraryPath))
        {
            return [];
        }

        // A file holding JSON null deserializes to null and yields an empty list.
        return JsonSerializer.Deserialize<List<ModelMaterialSettings>>(
                File.ReadAllText(_libraryPath),
                JsonOptions)?
            .Where(material => !string.IsNullOrWhiteSpace(material.Name))
            .OrderBy(material => material.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray()
            ?? [];
    }

    public void Save(ModelMaterialSettings material)
    {
        ArgumentNullException.ThrowIfNull(material);
        if (string.IsNullOrWhiteSpace(material.Name))
        {
            material.Name = "Material";
        }

        // Trimming after defaulting means " Stone " and "stone" resolve to the same entry.
        material.Name = material.Name.Trim();
        IReadOnlyList<ModelMaterialSettings> saved;
        try
        {
            saved = ReadLibrary();
        }
        catch (JsonException)
        {
            // A malformed library holds nothing that can be kept, so it is replaced.
            saved = [];
        }

        var materials = saved.Select(entry => entry.Clone()).ToList();
        // Matching ignores case, so saving "stone" replaces an existing "Stone", and the stored
        // name becomes "stone".
        int index = materials.FindIndex(entry =>
            string.Equals(entry.Name, material.Name, StringComparison.OrdinalIgnoreCase));

        if (index >= 0)
        {
            materials[index] = material.Clone();
        }
        else
        {
            materials.Add(material.Clone());
        }

        // The whole file is rewritten; a library that cannot be read (say, locked) stops the save.
        File.WriteAllText(
            _libraryPath,
            JsonSerializer.Serialize(
                materials.OrderBy(entry => entry.Name, StringComparer.OrdinalIgnoreCase),
                JsonOptions));
    }
}
