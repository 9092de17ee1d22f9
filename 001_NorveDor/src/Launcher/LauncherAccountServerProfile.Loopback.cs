using System.IO;
using System.Text.Json;

namespace InRef.Launcher;

internal static partial class LauncherAccountServerProfile
{
    /// <summary>
    /// Reads the account server's origin from a schema 1 settings file of at most 64 KiB. Only an
    /// http or https origin on a loopback address, with no user info, path, query or fragment, is
    /// returned; anything else, including an unreadable file, gives false.
    /// </summary>
    internal static bool TryReadLoopbackOrigin(string path, out Uri? origin)
    {
        origin = null;
        try
        {
            if (!File.Exists(path) || new FileInfo(path).Length is <= 0 or > MaximumConfigurationBytes)
            {
                return false;
            }

            using var document = JsonDocument.Parse(File.ReadAllBytes(path));
            var root = document.RootElement;
            if (!TryReadSchemaVersion(root, out var schemaVersion)
                || schemaVersion != 1
                || !TryReadOrigin(root, out var value)
                || !Uri.TryCreate(value!.Trim(), UriKind.Absolute, out var parsed)
                || parsed.Scheme is not ("http" or "https")
                || !parsed.IsLoopback
                || !string.IsNullOrEmpty(parsed.UserInfo)
                || parsed.AbsolutePath != "/"
                || !string.IsNullOrEmpty(parsed.Query)
                || !string.IsNullOrEmpty(parsed.Fragment))
            {
                return false;
            }

            origin = new Uri(parsed.GetLeftPart(UriPartial.Authority) + "/");
            return true;
        }
        catch
        {
            return false;
        }
    }
}
