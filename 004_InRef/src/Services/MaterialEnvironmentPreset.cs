using System.IO;

namespace InRef.Services;

/// <summary>A local HDR environment shown in the material preview.</summary>
internal sealed record MaterialEnvironmentPreset(string Id, string Name)
{
    /// <summary>
    /// The "none" preset has no image; every other preset is looked for under
    /// Assets/Environments/&lt;Id&gt;/preview.png next to the app.
    /// </summary>
    public string? PreviewPath => Id == "none"
        ? null
        : Path.Combine(AppContext.BaseDirectory, "Assets", "Environments",
            Id, "preview.png");
}
