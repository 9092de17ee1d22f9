using System.Windows;
using InRef.Services;

namespace InRef.Systems.Diagnostics.Smoke;

/// <summary>
/// Checks how a Pinterest pin dragged or pasted from the browser is taken in: only a pin page on a
/// Pinterest host counts as a pin, a dropped pin link counts as an image even without image data,
/// and a pin's HTML yields its largest image before the pin page.
/// </summary>
internal static class PinterestImageImportRegressionChecks
{
    public const string CommandLineSwitch = "--pinterest-image-import-smoke";

    public static bool TryRunFromArgs(string[] args, out int exitCode)
        => DiagnosticSmokeRun.TryRun(args, CommandLineSwitch, _ => { Run(); return null; }, out exitCode);

    public static void Run()
    {
        const string pin = "https://www.pinterest.com/pin/123456789012345678/";
        Require(PinterestPinImageResolver.IsPinUrl(pin), "A Pinterest pin page was not recognised.");
        // Each of these must be rejected: an image file host, a board page, a host that only
        // begins with the Pinterest name, a Pinterest host buried in the path, a loopback address,
        // text that is no URL, and an empty string.
        foreach (string other in new[]
                 {
                     "https://i.pinimg.com/736x/aa/bb/cc/image.jpg", "https://www.pinterest.com/someone/boards/",
                     "https://pinterest.com.evil.example/pin/123/", "https://evil.example/www.pinterest.com/pin/123/",
                     "http://127.0.0.1/pin/123/", "not a url", ""
                 })
        {
            Require(!PinterestPinImageResolver.IsPinUrl(other), $"'{other}' was taken for a Pinterest pin.");
        }
        Require(!PinterestPinImageResolver.IsPinUrl(null), "A missing link was taken for a Pinterest pin.");

        var pinDrop = new DataObject();
        // An empty FileDrop list sits next to the text, so the link must still be read when the
        // drop names no files.
        pinDrop.SetData(DataFormats.FileDrop, Array.Empty<string>());
        // The trailing NUL must be dropped, because the result is compared ordinally with the bare
        // link.
        pinDrop.SetData(DataFormats.UnicodeText, pin + "\0");
        Require(string.Equals(BrowserImageClipboardParser.ReadUrlCandidate(pinDrop), pin, StringComparison.Ordinal),
            "The pin link was not read from the browser drop.");
        Require(EmptyWorkspaceDropPolicy.HasSupportedDropData(pinDrop), "A dropped pin link was not accepted as an image drop.");

        var pageDrop = new DataObject();
        pageDrop.SetData(DataFormats.FileDrop, Array.Empty<string>());
        pageDrop.SetData(DataFormats.UnicodeText, "https://www.example.com/article");
        // A plain page link is refused, so the drop above is accepted because it is a pin, not
        // because it is any link.
        Require(!EmptyWorkspaceDropPolicy.HasSupportedDropData(pageDrop), "A dropped page link without an image was accepted.");

        // The srcset offers 474w and 1200w. The 1200w original must come first, and the enclosing
        // pin link must not appear among the candidates.
        var groups = BrowserImageClipboardParser.ExtractImageSourceGroups(
            $"<a href='{pin}'><img src='https://i.pinimg.com/236x/a.jpg' srcset='https://i.pinimg.com/474x/a.jpg 474w, https://i.pinimg.com/originals/a.jpg 1200w'></a>");
        Require(groups.Count == 1 && groups[0][0] == "https://i.pinimg.com/originals/a.jpg"
                && groups[0].All(url => !PinterestPinImageResolver.IsPinUrl(url)),
            "The pin's largest image was not chosen first, or the pin page became an image candidate.");
    }

    private static void Require(bool condition, string message) => DiagnosticSmokeRun.Require(condition, message);
}
