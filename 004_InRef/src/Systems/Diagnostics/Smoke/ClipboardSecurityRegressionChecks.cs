/*
 * Exercises ClipboardExternalInputPolicy directly, without a window: drop-path syntax, the
 * drive-type gate, public http(s) address checks and normalisation of the app's native clipboard
 * payload. Run gives each policy method one accepted input and several refused ones, and throws
 * through DiagnosticSmokeRun.Require at the first wrong answer. TryRunFromArgs wraps it so the
 * runner prints PASS or FAIL and writes a report with null details. Item builds an otherwise valid
 * payload item, so each refusal case changes only one thing.
 */
using System.Net;
using InRef.Services;
using InRef.ViewModels;

namespace InRef.Systems.Diagnostics.Smoke;

/// <summary>
/// Checks the clipboard and drop input gate: only plain local drive paths are taken from a drop,
/// only public http(s) addresses are fetched, a pasted InRef payload from outside loses its source
/// paths, and payloads past their bounds are refused whole.
/// </summary>
internal static class ClipboardSecurityRegressionChecks
{
    public const string CommandLineSwitch = "--clipboard-security-smoke";

    public static bool TryRunFromArgs(string[] args, out int exitCode)
        => DiagnosticSmokeRun.TryRun(args, CommandLineSwitch, _ => { Run(); return null; }, out exitCode);

    public static void Run()
    {
        // Mixed separators are accepted. The result only has to keep the C:\ drive root.
        Require(ClipboardExternalInputPolicy.TryNormalizeLocalFileDropPathSyntax(@"C:\Boards/reference.png", out string normalized)
                && normalized.StartsWith(@"C:\", StringComparison.OrdinalIgnoreCase),
            "A plain local drive path was refused.");
        // Each entry breaks one rule: UNC in either slash form, a stream colon, a parent segment,
        // a doubled separator, a wildcard, a leading space, a relative path, the \\?\ prefix, and
        // a bare drive.
        foreach (string hostile in new[]
                 {
                     @"\\server\share\image.png", "//server/share/image.png", @"C:\Boards\image.png:hidden", @"C:\Boards\..\image.png",
                     @"C:\Boards\\image.png", @"C:\Boards\*.png", @" C:\Boards\image.png", @"Boards\image.png", @"\\?\C:\image.png", "C:"
                 })
        {
            // A refusal must also leave the out value empty, not a partly normalised path.
            Require(!ClipboardExternalInputPolicy.TryNormalizeLocalFileDropPathSyntax(hostile, out string rejected) && rejected.Length == 0,
                $"The dropped path '{hostile}' was accepted.");
        }
        // Network (4) and unknown (0) drives are refused; fixed and removable drives are not.
        Require(ClipboardExternalInputPolicy.IsAllowedLocalDriveType(3) && ClipboardExternalInputPolicy.IsAllowedLocalDriveType(2)
                && !ClipboardExternalInputPolicy.IsAllowedLocalDriveType(4) && !ClipboardExternalInputPolicy.IsAllowedLocalDriveType(0),
            "The drive-type gate let a network drive through.");

        Require(ClipboardExternalInputPolicy.TryValidatePublicHttpUri("https://images.example.com/a.png", out _),
            "A public image address was refused.");
        // In order: loopback with a port, a private 10.x address, a single-label host, a .lan
        // host, user-info credentials, and a non-http scheme.
        foreach (string hostile in new[] { "http://127.0.0.1:8080/", "http://10.1.2.3/a.png", "http://intranet/a.png", "http://router.lan/", "https://a:b@example.com/", "javascript:alert(1)" })
            Require(!ClipboardExternalInputPolicy.TryValidatePublicHttpUri(hostile, out _), $"The pasted address '{hostile}' was accepted.");
        Require(!ClipboardExternalInputPolicy.IsPublicAddress(IPAddress.Parse("169.254.1.1")) && !ClipboardExternalInputPolicy.IsPublicAddress(IPAddress.IPv6Loopback),
            "A link-local or loopback address counted as public.");

        // With allowInternalPaths false, the item is kept, but its own Path must become empty and
        // ModelPreviewPath null.
        var external = Item(@"C:\Users\someone\secret.png");
        Require(ClipboardExternalInputPolicy.TryNormalizeNativeClipboardPayload([external], null, allowInternalPaths: false, out var items, out var links)
                && items.Count == 1 && links.Count == 0 && external.Path.Length == 0 && external.ModelPreviewPath is null,
            "A payload from outside kept its source paths.");
        // With allowInternalPaths true, the same kind of item keeps its path exactly.
        var internalItem = Item(@"C:\Boards\own.png");
        Require(ClipboardExternalInputPolicy.TryNormalizeNativeClipboardPayload([internalItem], null, allowInternalPaths: true, out _, out _)
                && internalItem.Path == @"C:\Boards\own.png",
            "A payload from this app lost its source path.");
        // Both zero items and MaximumClipboardItems + 1 are refused, so the count bound is tested
        // at each end.
        Require(!ClipboardExternalInputPolicy.TryNormalizeNativeClipboardPayload([], null, false, out _, out _)
                && !ClipboardExternalInputPolicy.TryNormalizeNativeClipboardPayload(
                    Enumerable.Range(0, ClipboardExternalInputPolicy.MaximumClipboardItems + 1).Select(_ => Item(string.Empty)).ToList(), null, false, out _, out _),
            "An empty or oversized item list was accepted.");
        // A single NaN coordinate in one link refuses the whole payload, even though its only item
        // is valid.
        Require(!ClipboardExternalInputPolicy.TryNormalizeNativeClipboardPayload([Item(string.Empty)], [new MainViewModel.ClipboardLink { FromWorldX = double.NaN }], false, out _, out _),
            "A link with a non-finite coordinate was accepted.");
        var badKind = Item(string.Empty);
        // Item sets Kind to 1; 99 changes only the kind, so the refusal comes from the kind alone.
        badKind.Kind = 99;
        Require(!ClipboardExternalInputPolicy.TryNormalizeNativeClipboardPayload([badKind], null, false, out _, out _),
            "An item of an unknown kind was accepted.");
    }

    /// <summary>
    /// These values pass the policy. A non-empty path also gets a ".preview.png" sibling, so the
    /// stripping check has both fields to clear; an empty path leaves the preview null.
    /// </summary>
    private static MainViewModel.ClipboardItem Item(string path) => new()
    {
        Kind = 1,
        W = 64,
        H = 64,
        Scale = 1,
        Opacity = 1,
        Path = path,
        ModelPreviewPath = path.Length == 0 ? null : path + ".preview.png"
    };

    private static void Require(bool condition, string message) => DiagnosticSmokeRun.Require(condition, message);
}
