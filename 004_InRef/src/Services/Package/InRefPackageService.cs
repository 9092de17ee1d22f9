namespace InRef.Services.Package;

/// <summary>Package checks the open path runs off the UI thread.</summary>
internal static class InRefPackageService
{
    /// <summary>True when the file holds a packed .inref package (detected by content, not by name).</summary>
    public static Task<bool> IsPackageAsync(string path) => Task.Run(() =>
        !string.IsNullOrWhiteSpace(path) && File.Exists(path) && InRefPackageReader.IsPackedPackage(path));
}
