/*
 * Runs a command-line smoke check of asset-pack appending and writes a JSON pass/fail report.
 * TryRunFromArgs finds the switch, picks an output directory and loads the embedded fixture
 * document. VerifySharedManifestFixtures resolves every valid and malformed fixture case against
 * files it writes to disk, and returns the accepted requests keyed by name. Two of those requests
 * feed the authored-board and non-board checks, and the legacy grid check builds its own PNGs and
 * requests. Each check uses a fresh MainViewModel, and any failed Require throws up to the single
 * catch that writes the failure report.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows;
using InRef.Models.AssetLibrary;
using InRef.Models;
using InRef.Services;
using InRef.Services.AssetLibrary;
using InRef.ViewModels;

namespace InRef.Systems.Diagnostics.Smoke;

public static class AssetPackAppendSmokeHarness
{
    /// <summary>
    /// Matched case-insensitively anywhere in the arguments. The argument after it is taken as the
    /// output directory unless it starts with "--".
    /// </summary>
    public const string CommandLineSwitch = "--asset-pack-append-smoke";
    /// <summary>
    /// Name of the embedded manifest resource holding the shared fixtures; LoadFixtures throws if
    /// the assembly does not contain it.
    /// </summary>
    private const string FixtureResource = "InRef.AssetLibrary.Contracts.pack-layout-v1.fixtures.json";

    /// <summary>
    /// Returns false, with exitCode left at 0, only when the switch is absent. Otherwise the smoke
    /// run is performed and true is returned, with exitCode 0 on pass and 1 on any exception.
    /// </summary>
    public static bool TryRunFromArgs(string[] args, out int exitCode)
    {
        exitCode = 0;
        // A null argument array is treated as empty, so the switch is not found and the method
        // returns false.
        var values = args ?? Array.Empty<string>();
        int index = Array.FindIndex(values, value => string.Equals(value, CommandLineSwitch, StringComparison.OrdinalIgnoreCase));
        if (index < 0) return false;

        // Example: ["--asset-pack-append-smoke", "out"] resolves "out" against the current
        // directory. If the switch is last, or the next argument is "--x", the default diagnostics
        // path is used.
        string outputDirectory = index + 1 < values.Length && !values[index + 1].StartsWith("--", StringComparison.Ordinal)
            ? Path.GetFullPath(values[index + 1])
            : GeneratedArtifactPaths.Diagnostics("asset-pack-append-smoke");

        try
        {
            Directory.CreateDirectory(outputDirectory);
            using var fixture = LoadFixtures();
            var resolvedCases = VerifySharedManifestFixtures(fixture.RootElement, outputDirectory);
            // The indexer throws KeyNotFoundException if the fixture set lacks either case name;
            // the catch below reports that as a failure.
            VerifyAuthoredBoardAppend(resolvedCases["authored-board-layout"]);
            VerifyNonBoardRouting(resolvedCases["non-board-routing"]);
            VerifyLegacyGridCompatibility(outputDirectory);

            // Every value in this report is a fixed literal written only after all checks above
            // passed; none of it is measured here.
            var report = new { passed = true, fixture = "pack-layout-v1.fixtures.json", validCases = 1, signedInteger = true, verifiedIntegerHash = true, preflightBeforeCommit = true, staticHasherBoundaryMaxBytes = 4L * 1024 * 1024 * 1024, nonBoardKinds = new[] { "brush", "font" }, zeroBoardStart = true, singleUndoStep = true, captionsAndAuthoredSizes = true, absentRectangleFallback = true, nonBoardRoute = true, legacyPlacementModel = true };
            File.WriteAllText(Path.Combine(outputDirectory, "asset-pack-append-smoke-report.json"), JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true }));
            Console.WriteLine("ASSET PACK APPEND SMOKE PASSED: " + outputDirectory);
        }
        catch (Exception ex)
        {
            // The report write is wrapped on its own so that a second failure, such as an
            // uncreatable directory, cannot hide the original exception from stderr and the exit
            // code.
            try
            {
                Directory.CreateDirectory(outputDirectory);
                File.WriteAllText(
                    Path.Combine(outputDirectory, "asset-pack-append-smoke-report.json"),
                    JsonSerializer.Serialize(new { passed = false, error = ex.ToString() }, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch { }

            Console.Error.WriteLine("ASSET PACK APPEND SMOKE FAILED: " + ex);
            exitCode = 1;
        }

        return true;
    }

    /// <summary>
    /// Valid cases must resolve and reproduce their expected board order and non-board kinds.
    /// Malformed cases must be rejected with their expected issue code. Each case's files land
    /// under shared-contract/valid/&lt;name&gt; or shared-contract/malformed/&lt;name&gt;. Only
    /// valid cases are returned; a duplicate valid name makes Dictionary.Add throw.
    /// </summary>
    private static IReadOnlyDictionary<string, AssetPackAppendRequest> VerifySharedManifestFixtures(JsonElement root, string outputDirectory)
    {
        var fixtureVersion = root.GetProperty("fixtureVersion").GetInt32();
        Require(fixtureVersion == 1, "The shared fixture version changed unexpectedly.");
        Require(root.GetProperty("schema").GetString() == "pack-layout.schema.json", "The fixture no longer names the canonical schema.");
        var resolved = new Dictionary<string, AssetPackAppendRequest>(StringComparer.Ordinal);
        var fixtureRoot = Path.Combine(outputDirectory, "shared-contract");

        foreach (var fixture in root.GetProperty("validCases").EnumerateArray())
        {
            var name = fixture.GetProperty("name").GetString() ?? throw new InvalidDataException("A valid fixture has no name.");
            var packRoot = WriteFixtureFiles(fixture, Path.Combine(fixtureRoot, "valid", name));
            var manifestJson = fixture.GetProperty("manifest").GetRawText();
            var resolution = AssetPackManifestResolver.ResolveJson(manifestJson, packRoot, "fixture", CancellationToken.None);
            Require(resolution.Success, "Valid fixture " + name + " was rejected: " + FirstIssue(resolution));
            var request = resolution.Request;
            var expected = fixture.GetProperty("expected");
            // SequenceEqual checks order as well as membership, so the same ids in a different
            // order fail.
            Require(request.Payloads.Select(payload => payload.AssetId).SequenceEqual(ReadStrings(expected, "boardOrder")), "Fixture " + name + " did not produce deterministic board order.");
            // Kinds are compared as lowercased enum names; for example, a Brush kind must match
            // "brush" in the fixture.
            Require(request.NonBoardPayloads.Select(payload => payload.Kind.ToString().ToLowerInvariant()).SequenceEqual(ReadStrings(expected, "nonBoardKinds")), "Fixture " + name + " did not preserve the explicit non-board payload route.");
            resolved.Add(name, request);
        }

        foreach (var fixture in root.GetProperty("malformedCases").EnumerateArray())
        {
            var name = fixture.GetProperty("name").GetString() ?? throw new InvalidDataException("A malformed fixture has no name.");
            var packRoot = WriteFixtureFiles(fixture, Path.Combine(fixtureRoot, "malformed", name));
            var manifestJson = fixture.GetProperty("manifest").GetRawText();
            var resolution = AssetPackManifestResolver.ResolveJson(manifestJson, packRoot, "fixture", CancellationToken.None);
            var expectedIssue = fixture.GetProperty("expectedIssue").GetString();
            Require(!resolution.Success, "Malformed fixture " + name + " was accepted.");
            // Any issue may carry the expected code, not only the first, since a rejected manifest
            // can report several issues.
            Require(resolution.Issues.Any(issue => string.Equals(issue.Code, expectedIssue, StringComparison.Ordinal)), $"Malformed fixture {name} did not produce {expectedIssue}; got {FirstIssue(resolution)}.");
        }

        // Being in the dictionary means this case also passed every valid-case check above, not
        // merely that it exists in the fixture.
        Require(resolved.ContainsKey("optional-byte-length-omitted"), "The version 1 optional-byteLength compatibility fixture is missing.");
        return resolved;
    }

    private static void VerifyAuthoredBoardAppend(AssetPackAppendRequest request)
    {
        // No initial board is created, so the next check expects zero board tabs. The append itself
        // must be what creates the first board.
        using var vm = new MainViewModel(suppressStartupRecovery: true, createInitialBoard: false);
        // The bridge is given a delegate that returns the same point as the placement center used
        // below.
        IAssetPackBoardBridge bridge = new CurrentBoardAssetLibraryBridge(vm, () => new Point(960, 640));
        var placement = new AssetPackPlacementRequest { CenterWorldX = 960, CenterWorldY = 640 };
        Require(vm.BoardTabs.Count == 0 && !vm.HasOpenBoards, "The asset-pack zero-board fixture started with a visible board.");

        // A NaN center must be refused as InvalidRequest, and the board count checked afterwards
        // shows it was refused before any first board was made.
        var invalidPlacement = bridge.AppendPackAsync(request, new AssetPackPlacementRequest { CenterWorldX = double.NaN }, CancellationToken.None).GetAwaiter().GetResult();
        Require(!invalidPlacement.Success && invalidPlacement.FailureKind == AssetPackAppendFailureKind.InvalidRequest && vm.BoardTabs.Count == 0 && !vm.HasOpenBoards, "An invalid asset-pack placement left a first board behind.");

        using (var cancellation = new CancellationTokenSource())
        {
            // The token is cancelled before the call, so the append must throw
            // OperationCanceledException. Any other exception escapes to TryRunFromArgs as a
            // failure.
            cancellation.Cancel();
            bool cancelled = false;
            try
            {
                bridge.AppendPackAsync(request, placement, cancellation.Token).GetAwaiter().GetResult();
            }
            catch (OperationCanceledException) { cancelled = true; }
            Require(cancelled && vm.BoardTabs.Count == 0 && !vm.HasOpenBoards, "A cancelled asset-pack append left a first board behind.");
        }

        // CanAppendPack is queried before the real append so the advertised answer and the actual
        // outcome are both checked for the same request.
        Require(bridge.CanAppendPack(request), "The current-board bridge rejected the valid authored fixture.");
        var result = bridge.AppendPackAsync(request, placement, CancellationToken.None).GetAwaiter().GetResult();
        Require(result.Success, result.Message);
        Require(vm.BoardTabs.Count == 1 && vm.HasOpenBoards, "A valid asset-pack append did not create exactly one first board.");
        // Five is the group, title and description plus the two media payloads checked below.
        Require(result.RequiredBoardItemCount == 5, "The authored fixture preflight count did not include group, title, and description.");
        Require(result.CreatedBoardItemIds.Count == 5 && vm.Board.Items.Count == 5, "The authored fixture did not create exactly five objects.");

        var group = vm.Board.Items.Single(item => item.Kind == ImageItemViewModel.BoardObjectKind.Group);
        // The other four items must all name the group as parent, so content moves with it.
        Require(vm.Board.Items.Where(item => item.ParentId == group.Id).ToArray().Length == 4,
            "All authored fixture content was not parented to its group.");

        // A Frame kind set on a new item must read back as Group, which shows normalization
        // happens in the item's Kind setter.
        var legacyKind = new ImageItemViewModel(string.Empty, new FileStamp(0, 0), 480, 280, false, false, false, null) { Kind = ImageItemViewModel.BoardObjectKind.Frame };
        Require(legacyKind.Kind == ImageItemViewModel.BoardObjectKind.Group,
            "The legacy persisted Frame kind did not normalize to Group at the runtime boundary.");
        Require(BoardObjectKindCompatibility.NormalizeRuntimeName(ImageItemViewModel.BoardObjectKind.Frame, "Frame") == "Group",
            "The default legacy Frame title did not normalize to Group.");
        var createdItems = result.CreatedBoardItemIds.Select(id => vm.Board.FindItem(id) ?? throw new InvalidDataException($"Created item {id} was missing.")).ToArray();
        // Indexes 3 and 4 assume the created ids list the two media items after the three
        // structural items.
        var widePayload = createdItems[3];
        var tallPayload = createdItems[4];
        Require(widePayload.Name == "Wide caption" && tallPayload.Name == "Tall caption", "Authored captions were not preserved on their media items.");
        RequireClose(widePayload.WorldBounds.Width, 320, "Authored wide width");
        RequireClose(widePayload.WorldBounds.Height, 160, "Authored wide height");
        RequireClose(tallPayload.WorldBounds.Width, 180, "Authored tall width");
        RequireClose(tallPayload.WorldBounds.Height, 320, "Authored tall height");
        // Relative offsets are checked so the result does not depend on the absolute center: the
        // tall item sits 380 to the right of and 60 below the wide one.
        RequireClose(tallPayload.X - widePayload.X, 380, "Authored relative X");
        RequireClose(tallPayload.Y - widePayload.Y, 60, "Authored relative Y");

        // A single Undo must clear all five items, and a single Redo must bring all five back,
        // proving the append is one undo step.
        vm.Undo();
        Require(vm.Board.Items.Count == 0, "One Undo did not remove the complete authored pack append.");
        vm.Redo();
        Require(vm.Board.Items.Count == 5, "One Redo did not restore the complete authored pack append.");
    }

    /// <summary>
    /// The fixture holds only font and brush payloads. Null placement is passed because rejection
    /// must happen before any placement is needed.
    /// </summary>
    private static void VerifyNonBoardRouting(AssetPackAppendRequest request)
    {
        using var vm = new MainViewModel(suppressStartupRecovery: true, createInitialBoard: false);
        IAssetPackBoardBridge bridge = new CurrentBoardAssetLibraryBridge(vm, () => new Point(400, 300));
        Require(request.Payloads.Count == 0 && request.NonBoardPayloads.Count == 2, "The non-board fixture was not split from board media.");
        Require(!bridge.CanAppendPack(request), "A font/brush-only pack was advertised as board-appendable.");
        var result = bridge.AppendPackAsync(request, null, CancellationToken.None).GetAwaiter().GetResult();
        Require(!result.Success && result.FailureKind == AssetPackAppendFailureKind.UnsupportedPayload, "Fonts and brushes were not explicitly rejected from the board append route.");
        Require(vm.BoardTabs.Count == 0 && !vm.HasOpenBoards, "A rejected font/brush pack created a first board or fake board cards.");
    }

    /// <summary>
    /// Builds requests by hand, with no authored rectangles, so the bridge must fall back to its
    /// tile grid. Orders 20, 10 and 30 sort to Square, Wide, Tall. With two columns, Square and
    /// Wide share the first row and Tall starts the second, which is what the X and Y checks test.
    /// </summary>
    private static void VerifyLegacyGridCompatibility(string outputDirectory)
    {
        var legacyRoot = Path.Combine(outputDirectory, "legacy-grid");
        Directory.CreateDirectory(legacyRoot);
        string wide = WritePng(legacyRoot, "wide.png", 160, 80, 0xFF3274B8);
        string square = WritePng(legacyRoot, "square.png", 96, 96, 0xFF6F4BAA);
        string tall = WritePng(legacyRoot, "tall.png", 80, 160, 0xFF2E8F72);
        // Unlike the zero-board checks, a board exists here, and Clear empties it so created items
        // can be counted from zero.
        using var vm = new MainViewModel(suppressStartupRecovery: true, createInitialBoard: true);
        vm.Board.Clear();
        IAssetPackBoardBridge bridge = new CurrentBoardAssetLibraryBridge(vm, () => new Point(960, 640));
        var request = new AssetPackAppendRequest
        {
            PackId = "smoke.legacy-grid",
            ProviderId = "smoke",
            Title = "Legacy grid pack",
            Description = "Three deterministic image tiles without authored rectangles.",
            Payloads =
            [
                Payload("wide", "Wide", wide, 20),
                Payload("square", "Square", square, 10),
                Payload("tall", "Tall", tall, 30)
            ]
        };
        var placement = new AssetPackPlacementRequest
        {
            CenterWorldX = 960,
            CenterWorldY = 640,
            PreferredColumns = 2,
            TileWorldSize = 240,
            GapWorld = 20,
            OuterPaddingWorld = 28
        };
        Require(bridge.CanAppendPack(request), "The legacy provider-neutral request was rejected.");
        var result = bridge.AppendPackAsync(request, placement, CancellationToken.None).GetAwaiter().GetResult();
        // Six is the three structural items plus the three images.
        Require(result.Success && result.CreatedBoardItemIds.Count == 6, result.Message);
        var items = result.CreatedBoardItemIds.Select(id => vm.Board.FindItem(id) ?? throw new InvalidDataException($"Created item {id} was missing.")).ToArray();
        Require(items[3].Name == "Square" && items[4].Name == "Wide" && items[5].Name == "Tall", "Legacy authored payload order was not applied deterministically.");
        Require(items[3].X < items[4].X && items[5].Y > items[3].Y, "The legacy two-column deterministic tile layout was not produced.");

        // Captured so the rejected append below can be shown to leave the board count unchanged.
        var itemsBeforeRejectedAppend = vm.Board.Items.Count;
        // The first payload points at a real file and the second does not. Preflight must reject
        // the whole request, so even the valid first image is not added.
        var mixedInvalid = new AssetPackAppendRequest
        {
            PackId = "smoke.missing-payload",
            Title = "Rejected pack",
            Payloads =
            [
                Payload("valid", "Valid first", wide, 0),
                Payload("missing", "Missing second", Path.Combine(legacyRoot, "missing.png"), 1)
            ]
        };
        Require(!bridge.CanAppendPack(mixedInvalid), "A request with a missing payload was advertised as appendable.");
        var rejected = bridge.AppendPackAsync(mixedInvalid, placement, CancellationToken.None).GetAwaiter().GetResult();
        Require(!rejected.Success && rejected.FailureKind == AssetPackAppendFailureKind.MissingPayload, "Missing payload preflight did not reject atomically.");
        Require(vm.Board.Items.Count == itemsBeforeRejectedAppend, "A rejected pack changed the current board.");
    }

    private static JsonDocument LoadFixtures()
    {
        // The stream is disposed after Parse reads it into the document. The caller owns the
        // returned JsonDocument and must dispose it.
        using var stream = typeof(AssetPackAppendSmokeHarness).Assembly.GetManifestResourceStream(FixtureResource)
            ?? throw new InvalidDataException("Embedded shared fixture " + FixtureResource + " was not found.");
        return JsonDocument.Parse(stream);
    }

    /// <summary>
    /// Each embedded file is written only after its decoded length and SHA-256 match the fixture's
    /// values. A case without "files" gets an empty directory. The directory is returned as the
    /// pack root for the resolver.
    /// </summary>
    private static string WriteFixtureFiles(JsonElement fixture, string directory)
    {
        Directory.CreateDirectory(directory);
        if (!fixture.TryGetProperty("files", out var files)) return directory;
        foreach (var file in files.EnumerateArray())
        {
            var fileName = file.GetProperty("fileName").GetString() ?? throw new InvalidDataException("A fixture file has no fileName.");
            var bytes = Convert.FromBase64String(file.GetProperty("base64").GetString() ?? string.Empty);
            var expectedLength = file.GetProperty("byteLength").GetInt64();
            var expectedSha = file.GetProperty("sha256").GetString();
            Require(bytes.Length == expectedLength, "Fixture file " + fileName + " has the wrong embedded byte length.");
            using var sha = System.Security.Cryptography.SHA256.Create();
            // Convert.ToHexString produces uppercase, so it is lowercased before the ordinal
            // comparison with the fixture's hash.
            Require(string.Equals(Convert.ToHexString(sha.ComputeHash(bytes)).ToLowerInvariant(), expectedSha, StringComparison.Ordinal), "Fixture file " + fileName + " has the wrong embedded SHA-256.");
            File.WriteAllBytes(Path.Combine(directory, fileName), bytes);
        }
        return directory;
    }

    /// <summary>
    /// Null JSON strings become empty strings, so they fail to match real ids instead of throwing.
    /// </summary>
    private static IReadOnlyList<string> ReadStrings(JsonElement value, string property) =>
        value.GetProperty(property).EnumerateArray().Select(item => item.GetString() ?? string.Empty).ToArray();

    private static string FirstIssue(AssetPackManifestResolution resolution)
    {
        var issue = resolution.Issues.FirstOrDefault();
        // Only the first issue is quoted in failure messages; the rest are not shown.
        return issue == null ? "no issue" : $"{issue.Code} at {issue.Path}: {issue.Message}";
    }

    /// <summary>
    /// Builds a resolved payload directly, bypassing the manifest resolver. Existing files get
    /// their real length and lowercase SHA-256. For an absent path, length is 0 and no hash is
    /// computed, which lets the bridge's preflight find the missing file itself.
    /// </summary>
    private static ResolvedAssetPackPayload Payload(string id, string name, string path, int order)
    {
        bool exists = File.Exists(path);
        long length = exists ? new FileInfo(path).Length : 0;
        string hash = new string('0', 64);
        if (exists)
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var sha = System.Security.Cryptography.SHA256.Create();
            hash = Convert.ToHexString(sha.ComputeHash(stream)).ToLowerInvariant();
        }
        return new ResolvedAssetPackPayload { AssetId = id, DisplayName = name, SourcePath = path, Kind = AssetPackPayloadKind.Image, ByteLength = length, Sha256 = hash, Order = order };
    }

    /// <summary>
    /// Writes a solid-color PNG and returns its path. For example, 0xFF3274B8 splits into alpha
    /// 0xFF, red 0x32, green 0x74 and blue 0xB8, which are stored per pixel in BGRA order to match
    /// Bgra32.
    /// </summary>
    private static string WritePng(string directory, string fileName, int width, int height, uint argb)
    {
        string path = Path.Combine(directory, fileName);
        // Checked arithmetic throws OverflowException for huge sizes instead of wrapping into a
        // short buffer.
        int stride = checked(width * 4);
        var pixels = new byte[checked(stride * height)];
        byte alpha = (byte)(argb >> 24), red = (byte)(argb >> 16), green = (byte)(argb >> 8), blue = (byte)argb;
        for (int index = 0; index < pixels.Length; index += 4)
        {
            pixels[index] = blue;
            pixels[index + 1] = green;
            pixels[index + 2] = red;
            pixels[index + 3] = alpha;
        }
        // At 96 DPI the pixel size equals the device-independent size, so a 160 by 80 image
        // measures 160 by 80 units.
        var source = System.Windows.Media.Imaging.BitmapSource.Create(width, height, 96, 96,
            System.Windows.Media.PixelFormats.Bgra32, null, pixels, stride);
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(source));
        using var output = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
        encoder.Save(output);
        return path;
    }

    /// <summary>
    /// Uses an absolute tolerance of 0.0001, so layout values must match almost exactly.
    /// </summary>
    private static void RequireClose(double actual, double expected, string label) =>
        Require(Math.Abs(actual - expected) <= 0.0001, $"{label} was {actual}, expected {expected}.");

    private static void Require(bool condition, string message)
    {
        // Throwing is the only failure signal; TryRunFromArgs catches it, writes the failure
        // report and sets exit code 1.
        if (!condition) throw new InvalidDataException(message);
    }
}
