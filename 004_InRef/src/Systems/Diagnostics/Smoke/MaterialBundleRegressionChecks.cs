/*
 * Builds a throwaway brick bundle of five 8×8 PNG maps under a fresh GUID folder, then runs four
 * checks in a fixed order, adding each name to the returned list as it passes: map-path
 * containment, loading with a declared baseColor hash, import into a separate library root, and
 * hash enforcement after the map is rewritten. The tampering step runs last because it breaks the
 * source bundle that the load and import steps rely on. The whole fixture folder is deleted in a
 * finally block whatever the outcome.
 */
using System.Security.Cryptography;
using System.Text.Json;
using InRef.Services.AssetLibrary;

namespace InRef.Systems.Diagnostics.Smoke;

/// <summary>
/// Checks .inrefmaterial bundles as the store and the vault take them in: map paths stay inside
/// the bundle, a declared map hash is enforced (also for a bundle loaded before), and an import
/// copies the manifest with its maps into the material root. Returns the name of each check passed.
/// </summary>
internal static class MaterialBundleRegressionChecks
{
    /// <summary>
    /// The names are both the PNG file stems under maps/ and the manifest's map keys; the load
    /// check expects one companion path per entry, so adding a name changes that expected count.
    /// </summary>
    private static readonly string[] MapNames = ["baseColor", "roughness", "ao", "normal", "height"];

    internal static async Task<IReadOnlyList<string>> RunAsync(string outputDirectory)
    {
        var passed = new List<string>();
        // A GUID in N format (32 hex digits, no hyphens) keeps separate runs from sharing a
        // fixture folder.
        string root = Path.Combine(Path.GetFullPath(outputDirectory), Guid.NewGuid().ToString("N"));
        try
        {
            string bundle = Path.Combine(root, "source", "brick");
            string manifest = Path.Combine(bundle, "brick" + LocalAssetMaterialFile.Extension);
            foreach (string name in MapNames) DiagnosticSmokeRun.WriteFixturePng(Path.Combine(bundle, "maps", name + ".png"), 8, 8);
            string baseColor = Path.Combine(bundle, "maps", "baseColor.png");

            Require(string.Equals(LocalAssetMaterialFile.ResolveCompanionPath(manifest, "maps/baseColor.png"), baseColor, StringComparison.OrdinalIgnoreCase),
                "A contained map path did not resolve into the bundle.");
            // Each candidate breaks containment a different way: a parent step, a doubled
            // separator, a drive-relative prefix, a trailing dot, an absolute path to the very
            // same file, and a wrong extension. Each must raise InvalidDataException, and any
            // other exception type escapes the check.
            foreach (string hostile in new[] { "../baseColor.png", "maps//baseColor.png", "C:baseColor.png", "maps/baseColor.png.", Path.GetFullPath(baseColor), "maps/baseColor.jpg" })
                RequireInvalid(() => LocalAssetMaterialFile.ResolveCompanionPath(manifest, hostile), $"The map path '{hostile}' was accepted.");
            passed.Add("companion-path-containment");

            // Only baseColor gets a declared hash, taken from the bytes just written and written
            // as the uppercase hex that Convert.ToHexString produces.
            WriteManifest(manifest, Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(baseColor))));
            var material = LocalAssetMaterialFile.Load(manifest);
            Require(material.Resolution == 8 && material.CompanionPaths.Count == MapNames.Length,
                "The bundle did not load with its five maps at their measured resolution.");
            passed.Add("bundle-load");

            string materials = Path.Combine(root, "library");
            // The import targets a separate library folder under the same root, so its copies are
            // distinct from the source and are removed by the same cleanup.
            var imported = await LocalAssetLibraryScanner.ImportMaterialBundleAsync(manifest, null, CancellationToken.None, materials).ConfigureAwait(false);
            Require(imported.Success && File.Exists(imported.DestinationPath)
                    && MapNames.All(name => File.Exists(Path.Combine(Path.GetDirectoryName(imported.DestinationPath)!, "maps", name + ".png"))),
                "The import did not copy the manifest and its maps into the material root.");
            Require(LocalAssetMaterialFile.Load(imported.DestinationPath).Resolution == 8, "The imported bundle does not load.");
            passed.Add("bundle-import");

            // The map is edited after the first load, so a cached result must be checked again.
            DiagnosticSmokeRun.WriteFixturePng(baseColor, 8, 8, red: 40);
            RequireInvalid(() => LocalAssetMaterialFile.Load(manifest), "A map that no longer matches its declared hash was accepted.");
            passed.Add("declared-hash-enforced");
            return passed;
        }
        finally
        {
            // Cleanup errors are swallowed so an IO failure here cannot replace the exception of a
            // failing check.
            try { Directory.Delete(root, recursive: true); } catch { }
        }
    }

    private static void WriteManifest(string path, string baseColorSha256)
    {
        // The cast to object gives both branches of the conditional one type, since the two
        // anonymous types differ; baseColor serializes as {path, sha256} and every other map as
        // {path} only.
        var maps = MapNames.ToDictionary(
            name => name,
            name => name == "baseColor"
                ? (object)new { path = "maps/" + name + ".png", sha256 = baseColorSha256 }
                : new { path = "maps/" + name + ".png" });
        File.WriteAllText(path, JsonSerializer.Serialize(new { schemaVersion = LocalAssetMaterialFile.CurrentSchemaVersion, title = "Brick", maps }));
    }

    /// <summary>
    /// Passes only when the action throws InvalidDataException; if the action returns normally,
    /// this throws InvalidOperationException with the given message.
    /// </summary>
    private static void RequireInvalid(Action action, string message)
    {
        try { action(); }
        catch (InvalidDataException) { return; }
        throw new InvalidOperationException(message);
    }

    private static void Require(bool condition, string message) => DiagnosticSmokeRun.Require(condition, message);
}
