/*
 * Starts a real collaboration server on a loopback address with a fresh temporary directory, and
 * gives tests helpers to join it, build upsert messages and hash bytes. StartAsync builds the app
 * from the fixed board and invite constants and starts it on port 0, so a free port is chosen.
 * Only after that does it construct the host, whose constructor reads back the bound URL used by
 * JoinAsync and the HttpClient. CreateAssetRoot writes a one-brush asset folder that a
 * NetworkTestAssetStore can serve through StartAsync. ConsoleCapture redirects Console.Out so
 * tests can wait for printed lines.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using InRef.Collaboration.Protocol;
using Microsoft.AspNetCore.Builder;
using NorveDor.Collaboration.Server;

namespace InRef.Tests.Server;

/// <summary>A loopback CollaborationServerHost on a temporary data directory.</summary>
internal sealed class ServerTestHost : IAsyncDisposable
{
    /// <summary>
    /// StartAsync hands these values to the server. JoinAsync callers pick Editor, Owner or Viewer
    /// to choose the role they join with.
    /// </summary>
    public const string Board = "test-board";
    public const string Editor = "test-editor-invite-0001";
    public const string Owner = "test-owner-invite-00001";
    public const string Viewer = "test-viewer-invite-0001";
    public const string Claim = "test-pro-claim-secret-001";
    public const string AdminToken = "test-admin-bearer-token-0000000000000001";

    private ServerTestHost(WebApplication app, string root)
    {
        App = app;
        Root = root;
        // This runs only after app.StartAsync, because with port 0 the real port exists only once
        // the server has bound.
        Url = new Uri(CollaborationServerHost.GetBoundUrl(app));
        Http = new HttpClient { BaseAddress = Url };
    }

    public WebApplication App { get; }
    public string Root { get; }
    public Uri Url { get; }
    public HttpClient Http { get; }

    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, so every call gets its own directory.
    /// FullName returns the absolute path.
    /// </summary>
    public static string NewRoot() =>
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "inref-server-test-" + Guid.NewGuid().ToString("N"))).FullName;

    public static async Task<ServerTestHost> StartAsync(
        string? adminToken = null, DesktopReleaseOptions? release = null, NetworkTestAssetStore? assets = null)
    {
        var root = NewRoot();
        var app = CollaborationServerHost.Build(new CollaborationServerOptions
        {
            DataPath = Path.Combine(root, "data"),
            ListenUrl = "http://127.0.0.1:0",
            BoardId = Board,
            InviteToken = Editor,
            OwnerToken = Owner,
            ViewerInviteToken = Viewer,
            ProClaim = Claim,
            AdminToken = adminToken ?? string.Empty,
            DesktopRelease = release,
            AssetStore = assets,
        });
        await app.StartAsync();
        return new ServerTestHost(app, root);
    }

    /// <summary>
    /// Every join sends the same Claim and board alongside the chosen invite token.
    /// </summary>
    public Task<CollaborationSelfTestClient> JoinAsync(string invite, string clientId) =>
        CollaborationSelfTestClient.JoinAsync(Url, Board, invite, Claim, clientId);

    public static ClientSubmitOperationMessage Upsert(string operationId, string itemId, long expectedVersion, object? payload = null) => new()
    {
        OperationId = operationId,
        EntityKind = CollaborationEntityKinds.Item,
        EntityId = itemId,
        Action = CollaborationOperationActions.Upsert,
        ExpectedEntityVersion = expectedVersion,
        Payload = JsonSerializer.SerializeToElement(payload ?? new { x = 1.0 }),
    };

    /// <summary>
    /// Lowercase hex, the same form the tests compare against download digests and declared payload
    /// digests.
    /// </summary>
    public static string Sha256(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    /// <summary>An asset root holding one brush as NetworkTestAssetStore expects it.</summary>
    public static string CreateAssetRoot()
    {
        var root = NewRoot();
        byte[] png = [137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 0];
        File.WriteAllBytes(Path.Combine(root, "soft.png"), png);
        using (var zip = ZipFile.Open(Path.Combine(root, "soft.zip"), ZipArchiveMode.Create))
        {
            // Three entries under a soft/ folder: the brush file, its tip and its thumbnail.
            foreach (var (name, content) in new[] { ("soft/soft.inrefbrush", "{}"u8.ToArray()), ("soft/tip.png", png), ("soft/thumbnail.png", png) })
            {
                using var stream = zip.CreateEntry(name).Open();
                stream.Write(content);
            }
        }
        var package = File.ReadAllBytes(Path.Combine(root, "soft.zip"));
        // The catalog's sha256 and sizeBytes come from the zip just written, so the served package
        // matches its catalog entry.
        File.WriteAllText(Path.Combine(root, "catalog.json"), JsonSerializer.Serialize(new
        {
            schemaVersion = 1,
            assets = new[] { new { id = "soft", title = "Soft", description = "", creator = "Test", kind = "brush", tags = new[] { "soft" },
                revision = 1, previewFile = "soft.png", packageFile = "soft.zip", fileName = "soft.zip", sha256 = Sha256(package), sizeBytes = package.Length } },
        }));
        return root;
    }

    public async ValueTask DisposeAsync()
    {
        Http.Dispose();
        await App.StopAsync();
        await App.DisposeAsync();
        // Deletion errors are swallowed so cleanup never fails a test that already passed.
        try { Directory.Delete(Root, true); } catch { }
    }
}

/// <summary>Captures Console.Out for tests that run Program.Main; such tests share one collection.</summary>
internal sealed class ConsoleCapture : IDisposable
{
    /// <summary>
    /// Captured before redirecting, so Dispose can put the original writer back.
    /// </summary>
    private readonly TextWriter _previous = Console.Out;
    private readonly StringBuilder _text = new();
    private readonly TextWriter _writer;

    public ConsoleCapture()
    {
        // Writes through this wrapper are serialized, and Text locks the same object, so reading
        // the builder does not overlap a write.
        _writer = TextWriter.Synchronized(new StringWriter(_text));
        Console.SetOut(_writer);
    }

    public string Text { get { lock (_writer) return _text.ToString(); } }

    /// <summary>The rest of the first line that starts with the prefix, waiting up to 30 s for it.</summary>
    public async Task<string> LineAsync(string prefix)
    {
        // 300 polls of 100 ms give the 30 s limit.
        for (var wait = 0; wait < 300; wait++)
        {
            // Splitting only on '\n' can leave a trailing '\r', which the Trim below removes along
            // with spaces.
            var line = Text.Split('\n').FirstOrDefault(item => item.StartsWith(prefix, StringComparison.Ordinal));
            if (line is not null) return line[prefix.Length..].Trim();
            await Task.Delay(100);
        }
        throw new TimeoutException(prefix + " was not printed.");
    }

    /// <summary>
    /// Only the previous writer is restored. The captured text stays readable through Text.
    /// </summary>
    public void Dispose() => Console.SetOut(_previous);
}
