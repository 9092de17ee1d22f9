/*
 * Runs an in-process collaboration smoke suite when the command line carries its switch, then
 * writes a JSON pass or fail report and sets a process exit code. TryRunFromArgs first hands the
 * arguments to the asset-cache checks, then calls Run: synchronous checks for licensing, material
 * path stripping, change tracking, presence and follow, and checkpoint and outbox persistence run
 * first, followed by two scenarios against a locally started collaboration host process. The async
 * scenarios go through RunDispatcherTask, which pumps a nested WPF dispatcher frame so that
 * session callbacks marshalled to that same dispatcher can run while the caller blocks. Checks
 * fail by throwing: Require raises InvalidOperationException and WaitUntilAsync raises
 * TimeoutException, so the first failure stops the rest and lands in the failure report. Scratch
 * directories sit under one temp subfolder, and TryDeleteSmokeDirectory refuses to delete anything
 * outside it.
 */
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using InRef.Collaboration.Infrastructure;
using InRef.Collaboration.Protocol;
using InRef.Models;
using InRef.Models.Auth;
using InRef.Models.Licensing;
using InRef.Services;
using InRef.Services.Auth;
using InRef.Services.Licensing;
using InRef.Systems.Diagnostics.Smoke;
using InRef.ViewModels;
using System.Windows.Threading;

namespace InRef.Collaboration.Diagnostics;

/// <summary>
/// Deterministic desktop checks that do not require a WebView graphics stack.
/// </summary>
public static class CollaborationDesktopSmokeHarness
{
    /// <summary>
    /// Matched case-insensitively against every argument. When the argument after it does not start
    /// with "--", that argument names the diagnostics directory.
    /// </summary>
    public const string CommandLineSwitch = "--collaboration-smoke";

    /// <summary>
    /// Returns true whenever a smoke mode claimed the arguments, including when the checks failed,
    /// so the caller should exit with exitCode (0 on pass, 1 on failure). False means the switch is
    /// absent and normal startup should continue.
    /// </summary>
    public static bool TryRunFromArgs(string[] args, out int exitCode)
    {
        // The asset-cache regression checks get the arguments first. When they claim them, their
        // exit code is returned unchanged and the collaboration switch is never examined.
        if (CollaborationAssetCacheRegressionChecks.TryRunFromArgs(args, out exitCode))
            return true;

        exitCode = 0;
        // A null argument array is treated as empty, because Array.FindIndex throws
        // ArgumentNullException on null.
        var commandLine = args ?? Array.Empty<string>();
        var switchIndex = Array.FindIndex(
            commandLine,
            value => string.Equals(
                value,
                CommandLineSwitch,
                StringComparison.OrdinalIgnoreCase));
        if (switchIndex < 0)
            return false;

        // Example: { "--collaboration-smoke", "out" } resolves "out" against the current
        // directory. { "--collaboration-smoke", "--other" }, or the switch as the last argument,
        // falls back to the generated "collaboration-smoke" diagnostics path.
        var diagnosticsDirectory = switchIndex + 1 < commandLine.Length &&
                                   !commandLine[switchIndex + 1].StartsWith("--", StringComparison.Ordinal)
            ? Path.GetFullPath(commandLine[switchIndex + 1])
            : GeneratedArtifactPaths.Diagnostics("collaboration-smoke");
        var reportPath = Path.Combine(
            diagnosticsDirectory,
            "collaboration-smoke-report.json");
        try
        {
            // The directory must exist before any report is written. The passed report is written
            // only after Run and the UI work have both returned without throwing.
            Directory.CreateDirectory(diagnosticsDirectory);
            Run();
            // Captured by the lambda and assigned inside the dispatcher task. RunDispatcherTask
            // does not return until that task finishes, so the value is set before WriteReport
            // reads it.
            object? uiWork = null;
            RunDispatcherTask(async () =>
            {
                uiWork = await RemoteCollaborationRegressionChecks.VerifyUiWorkAsync();
            });
            // The check labels are a fixed list. They are not built from the checks that actually
            // ran, and they appear only once every stage has completed.
            WriteReport(
                reportPath,
                new
                {
                    passed = true,
                    uiWork,
                    checks = new[]
                    {
                        "Pro entitlement gate",
                        "entity-only gesture patch",
                        "tombstone versioned recreation",
                        "durable metadata outbox and strict invite links",
                        "streamed content-addressed asset descriptors",
                        "bounded LRU collaboration asset cache and concurrent materialization lifecycle",
                        "board/session-held collaboration cache pin lifecycle",
                        "participant cursor and camera follow lifecycle",
                        "real hosted two-client hydration, edit, and presence roundtrip",
                        "server-derived desktop viewer role and local mutation rollback",
                        "non-blocking ordered initial-board upload and terminal failure",
                        "portable restart checkpoint and detached three-way reconciliation",
                        "model material metadata without local texture-path disclosure"
                    }
                });
            // The success line goes to standard output, and the failure line below goes to
            // standard error, so a caller can tell the two apart without reading the report.
            Console.WriteLine($"COLLABORATION DESKTOP SMOKE PASSED: {diagnosticsDirectory}");
        }
        catch (Exception exception)
        {
            // Writing the failure report is best effort. Any exception here, such as a directory
            // that cannot be created, is swallowed so the original failure still reaches standard
            // error and exit code 1.
            try
            {
                Directory.CreateDirectory(diagnosticsDirectory);
                // exception.ToString() includes the stack trace and inner exceptions, which the
                // report keeps under "error".
                WriteReport(reportPath, new { passed = false, error = exception.ToString() });
            }
            catch
            {
            }

            Console.Error.WriteLine($"COLLABORATION DESKTOP SMOKE FAILED: {exception}");
            exitCode = 1;
        }

        // True even after a failure, because the switch was present and this run replaced normal
        // startup.
        return true;
    }

    /// <summary>
    /// The order is fixed: synchronous checks run first, then the two hosted scenarios, each pumped
    /// to completion before the next starts. Any exception ends the whole sequence.
    /// </summary>
    private static void Run()
    {
        VerifyLicenceGate();
        VerifyModelMaterialPathBoundary();
        VerifyEntityOperations();
        CollaborationInfrastructureRegressionChecks.Run();
        VerifyPresenceAndFollow();
        VerifyCheckpointPersistenceAndReconciliation();
        // Each hosted scenario starts its own host process in its own temp directory, so the two
        // share no server state.
        RunDispatcherTask(() => VerifyHostedRoundtripAsync());
        RunDispatcherTask(() => VerifyInitialSeedFailureAsync());
    }

    /// <summary>
    /// Verifies three rules. An outgoing material keeps its name and parallax settings but carries
    /// no texture path or packed asset ID. An incoming material is restored into a new object that
    /// keeps this machine's maps. An update from an older peer does not reset newer local parallax
    /// or viewport settings.
    /// </summary>
    private static void VerifyModelMaterialPathBoundary()
    {
        // Every path and asset ID contains "private", and the UNC normal map also contains
        // "server". Any leaked value therefore shows up as a plain substring in the serialized
        // JSON.
        var local = new ModelMaterialSettings
        {
            Name = "Shared material name",
            BaseColorPath = "C:\\private\\base.png",
            NormalPath = "\\\\server\\private\\normal.png",
            HeightPath = "C:\\private\\height.png",
            RoughnessPath = "C:\\private\\roughness.png",
            MetallicPath = "C:\\private\\metallic.png",
            EmissivePath = "C:\\private\\emissive.png",
            OpacityPath = "C:\\private\\opacity.png",
            AmbientOcclusionPath = "C:\\private\\ao.png",
            BaseColorAssetId = "private-packed-base-id",
            NormalAssetId = "private-packed-normal-id",
            HeightAssetId = "private-packed-height-id",
            RoughnessAssetId = "private-packed-roughness-id",
            MetallicAssetId = "private-packed-metallic-id",
            EmissiveAssetId = "private-packed-emissive-id",
            OpacityAssetId = "private-packed-opacity-id",
            AmbientOcclusionAssetId = "private-packed-ao-id",
            ParallaxOcclusionEnabled = false,
            ParallaxDepth = 0.16,
            ParallaxSteps = 40
        };
        var serialized = MainViewModel.CreateCollaborationSafeModelMaterial(local);
        // Serialized with the protocol options used for wire payloads, so the substring checks
        // inspect the text that would actually be sent.
        var json = JsonSerializer.Serialize(serialized, CollaborationProtocolJson.Options);
        // The map flags are checked on both objects. local must report maps, or the test would
        // pass trivially, while the outgoing copy must report none.
        Require(
            serialized is not null &&
            serialized.Name == local.Name &&
            !serialized.HasAnyMap &&
            !serialized.HasAnyPackedMap &&
            !serialized.ParallaxOcclusionEnabled &&
            Math.Abs(serialized.ParallaxDepth - 0.16) < 0.0001 &&
            serialized.ParallaxSteps == 40 &&
            local.HasAnyMap &&
            local.HasAnyPackedMap &&
            !json.Contains("private", StringComparison.OrdinalIgnoreCase) &&
            !json.Contains("server", StringComparison.OrdinalIgnoreCase),
            "Collaboration material serialization retained a local texture path or packed asset ID.");

        var currentLocal = new ModelMaterialSettings
        {
            Name = "Local material",
            BaseColorPath = "D:\\local-only\\base.png",
            NormalPath = "D:\\local-only\\normal.png",
            BaseColorAssetId = "local-packed-base-id",
            ParallaxOcclusionEnabled = true,
            ParallaxDepth = 0.22,
            ParallaxSteps = 60
        };
        // Incoming shared values (name, parallax) come from local, and paths and the asset ID come
        // from currentLocal. ReferenceEquals rules out returning currentLocal itself, mutated in
        // place.
        var restored = MainViewModel.CreateCollaborationRestoredModelMaterial(local, currentLocal);
        Require(
            restored is not null &&
            !ReferenceEquals(restored, currentLocal) &&
            restored.Name == local.Name &&
            restored.BaseColorPath == currentLocal.BaseColorPath &&
            restored.NormalPath == currentLocal.NormalPath &&
            restored.BaseColorAssetId == currentLocal.BaseColorAssetId &&
            restored.ParallaxOcclusionEnabled == local.ParallaxOcclusionEnabled &&
            Math.Abs(restored.ParallaxDepth - local.ParallaxDepth) < 0.0001 &&
            restored.ParallaxSteps == local.ParallaxSteps,
            "A safe incoming collaboration update detached or aliased this machine's local material maps.");

        var oldPeerMaterial = new ModelMaterialSettings { Name = "Old peer material" };
        // oldPeerMaterial sets only Name. With these eight trailing false arguments, the result
        // must keep currentLocal's parallax values (enabled, 0.22, 60) rather than
        // oldPeerMaterial's defaults.
        var preservedViewing = MainViewModel.CreateCollaborationRestoredModelMaterial(
            oldPeerMaterial,
            currentLocal,
            false,
            false,
            false,
            false,
            false,
            false,
            false,
            false);
        Require(
            preservedViewing is not null &&
            preservedViewing.Name == oldPeerMaterial.Name &&
            preservedViewing.ParallaxOcclusionEnabled == currentLocal.ParallaxOcclusionEnabled &&
            Math.Abs(preservedViewing.ParallaxDepth - currentLocal.ParallaxDepth) < 0.0001 &&
            preservedViewing.ParallaxSteps == currentLocal.ParallaxSteps,
            "A material update from an older peer reset newer POM settings.");

        // The item carries non-default viewport flags: three-point lighting off, orbit light on,
        // keep-in-frame off.
        var viewItem = new ImageItemViewModel(
            string.Empty,
            new FileStamp(0, 0),
            560,
            368,
            false,
            false,
            false)
        {
            Kind = ImageItemViewModel.BoardObjectKind.Model,
            ModelThreePointLightingEnabled = false,
            ModelOrbitLightEnabled = true,
            ModelKeepInFrameEnabled = false
        };
        // Only Kind is set on the DTO, mimicking an item update from a peer that omits the
        // viewport fields.
        var viewDto = new BoardDocument.BoardItemDto { Kind = (int)ImageItemViewModel.BoardObjectKind.Model };
        // Afterwards the DTO must hold the item's three flag values rather than whatever the DTO
        // started with.
        MainViewModel.PreserveMissingCollaborationModelViewSettings(viewDto, viewItem);
        Require(
            viewDto.ModelThreePointLightingEnabled == false &&
            viewDto.ModelOrbitLightEnabled == true &&
            viewDto.ModelKeepInFrameEnabled == false,
            "An item update from an older peer reset newer viewport settings.");
    }

    /// <summary>
    /// The default Free entitlements must disable the multiplayer feature, and the development stub
    /// service must enable it for this authenticated session. Single throws when the feature key is
    /// missing or duplicated, which also fails the smoke.
    /// </summary>
    private static void VerifyLicenceGate()
    {
        Require(
            !LicensingFeatureGateService.CreateDefaultFreeEntitlements()
                .Features.Single(feature =>
                    feature.FeatureKey == "collaboration.multiplayer")
                .Enabled,
            "Free must not include multiplayer.");

        var licensing = new DevelopmentStubLicensingService();
        var pro = licensing.GetEntitlements(new AuthSessionState
        {
            IsAuthenticated = true,
            SessionToken = "smoke-session",
            UserId = "smoke-user",
            AccountId = "smoke-account",
            Email = "Admin@admin.com"
        });
        // The "?. ... == true" form makes null entitlements fail through Require instead of
        // raising NullReferenceException.
        Require(
            pro?.Features.Single(feature =>
                feature.FeatureKey == "collaboration.multiplayer")
                .Enabled == true,
            "Pro must include multiplayer.");
    }

    /// <summary>
    /// Verifies that the change tracker turns one interactive gesture into one small field patch,
    /// and that delete and re-add carry consistent entity versions.
    /// </summary>
    private static void VerifyEntityOperations()
    {
        // The item serializer uses the protocol options, and the patch check below expects the
        // field names "x" and "y". The link, note and board serializers use default options
        // because only their existence matters here.
        static JsonElement SerializeItem(ImageItemViewModel item) =>
            JsonSerializer.SerializeToElement(
                new { item.Id, item.X, item.Y, item.TextContent },
                CollaborationProtocolJson.Options);
        static JsonElement SerializeLink(BoardLinkViewModel link) =>
            JsonSerializer.SerializeToElement(new { link.Id }, (JsonSerializerOptions?)null);
        static JsonElement SerializeNote(BoardFeedbackNoteViewModel note) =>
            JsonSerializer.SerializeToElement(new { note.Id }, (JsonSerializerOptions?)null);
        static JsonElement SerializeBoard() =>
            JsonSerializer.SerializeToElement(new { loaded = false }, (JsonSerializerOptions?)null);

        var board = new BoardViewModel(loadOutlinerUiPreferences: false);
        // 250 items are loaded in bulk before the tracker exists, so they form its baseline. The
        // board size is what makes the payload-length check below meaningful.
        using (var bulk = board.BeginBulkLoad())
        {
            for (var index = 0; index < 250; index++)
            {
                board.Add(new ImageItemViewModel(
                    string.Empty,
                    new FileStamp(0, 0),
                    160,
                    90,
                    false,
                    false,
                    false)
                {
                    Kind = ImageItemViewModel.BoardObjectKind.Text,
                    TextContent = $"Item {index}",
                    X = index,
                    Y = index * 2
                }, autoAssignName: false, markDirty: true);
            }
        }

        // Created after the load and disposed at the end of the method by the using declaration.
        using var tracker = new CollaborationBoardChangeTracker(
            board,
            SerializeItem,
            SerializeLink,
            SerializeNote,
            SerializeBoard);
        var batches = new List<IReadOnlyList<CollaborationLocalEntityMutation>>();
        tracker.MutationsCommitted += (_, mutations) => batches.Add(mutations);
        // One item from the middle of the board is moved.
        var moved = board.Items[123];
        // Three writes happen inside one batch: X moves +10 and then +5, Y moves +20. The tracker
        // must commit them as one patch whose fields are just x and y, sorted by name below.
        using (board.BeginInteractivePositionBatch())
        {
            moved.X += 10;
            moved.Y += 20;
            moved.X += 5;
        }
        // Forces pending changes to commit now, so MutationsCommitted has fired before the
        // assertions read batches.
        tracker.FlushNow();
        Require(
            batches.Count == 1 &&
            batches[0].Count == 1,
            "One gesture must emit one entity mutation.");
        var patch = batches[0][0];
        Require(
            patch.EntityId == moved.Id.ToString("N") &&
            patch.Action == "patch",
            "The moved item must emit a field patch.");
        var patchedFields = patch.Payload.EnumerateObject()
            .Select(property => property.Name)
            .OrderBy(name => name)
            .ToArray();
        Require(
            patchedFields.SequenceEqual(["x", "y"]),
            "A move patch must contain only x and y.");
        // The patch is limited to 512 characters. A payload that included the 250-item board would
        // far exceed that.
        Require(
            CollaborationProtocolJson.Serialize(patch.Payload).Length < 512,
            "A move must stay independent of total board size.");

        batches.Clear();
        board.Remove(moved, markDirty: true);
        tracker.FlushNow();
        // SelectMany flattens every committed batch, and Single then demands exactly one mutation
        // in total.
        var delete = batches.SelectMany(batch => batch).Single();
        // The versions form a chain: the delete is conditioned on version 1, and the re-add of the
        // same item must expect version 2, the version after the delete tombstone.
        Require(
            delete.Action == "delete" &&
            delete.ExpectedEntityVersion == 1,
            "Deletion must target the current entity version.");

        batches.Clear();
        // Re-adds the same view model instance, so the Id is unchanged and the tracker sees the
        // tombstoned entity come back.
        board.Add(moved, autoAssignName: true, markDirty: true);
        tracker.FlushNow();
        var recreate = batches.SelectMany(batch => batch).Single();
        Require(
            recreate.Action == "upsert" &&
            recreate.ExpectedEntityVersion == 2,
            "Recreation must advance from the delete tombstone.");
    }

    /// <summary>
    /// Checks that a heartbeat clone changes only the sequence, and that following a participant
    /// publishes its camera at once and ends on local pointer movement.
    /// </summary>
    private static void VerifyPresenceAndFollow()
    {
        var ping = new ClientPresenceMessage
        {
            Sequence = 9,
            HasCursor = false,
            CursorWorldX = 12.5,
            CursorWorldY = -4.25,
            CameraCenterX = 810,
            CameraCenterY = 620,
            Zoom = 1.75
        };
        // HasCursor is false while the coordinates are still set. The clone must copy those
        // coordinates and the camera unchanged, and carry the new sequence 10.
        var heartbeat = CollaborationTabSession.ClonePresenceForHeartbeat(ping, 10);
        Require(
            heartbeat.Sequence == 10 &&
            heartbeat.HasCursor == ping.HasCursor &&
            heartbeat.CursorWorldX == ping.CursorWorldX &&
            heartbeat.CursorWorldY == ping.CursorWorldY &&
            heartbeat.CameraCenterX == ping.CameraCenterX &&
            heartbeat.CameraCenterY == ping.CameraCenterY &&
            heartbeat.Zoom == ping.Zoom,
            "Presence heartbeat must advance sequence without changing pointer or camera state.");

        using var collaboration = new BoardCollaborationViewModel
        {
            IsConnected = true,
        };
        // Adds one remote participant whose pointer and camera are set below, so that following it
        // has a camera to publish.
        var remote = collaboration.UpsertParticipant(
            "remote-1",
            "Remote tester",
            0xFF45C7D6,
            false,
            true);
        remote.SetPointer(new CollaborationPoint(120, 240));
        remote.SetCamera(new BoardCameraPresence(500, 600, 1.75));
        var cameraEvents = 0;
        // Counts published cameras and checks that each keeps the 1.75 zoom as its world-to-screen
        // scale.
        collaboration.FollowedCameraChanged += (_, args) =>
        {
            cameraEvents++;
            Require(
                args.Camera.WorldToScreenScale == 1.75,
                "Follow must retain the remote zoom.");
        };

        Require(collaboration.FollowParticipant(remote), "A remote participant must be followable.");
        // Following must raise FollowedCameraChanged exactly once, immediately, with the camera
        // already stored, before any new camera update arrives.
        Require(collaboration.IsFollowing && cameraEvents == 1, "Follow must publish the current camera immediately.");
        // StopFollowing must return true because it actually ended an active follow. IsFollowing
        // is then checked to be cleared.
        Require(
            collaboration.StopFollowing(CollaborationFollowChangeReason.LocalPointerMoved),
            "Local pointer movement must stop spectator mode.");
        Require(!collaboration.IsFollowing, "Spectator mode must be cleared.");
    }

    /// <summary>
    /// Uses a unique temp directory, deleted in finally. The method round-trips a checkpoint
    /// through a saved project file, runs four three-way offline reconciliation cases, and checks
    /// that the outbox store persists and replaces its queue across new store instances.
    /// </summary>
    private static void VerifyCheckpointPersistenceAndReconciliation()
    {
        var root = Path.Combine(
            Path.GetTempPath(),
            "InRefCollaborationDesktopSmoke",
            Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(root);
            var itemId = Guid.NewGuid().ToString("N");
            // The base item has no "x" field. Its image descriptor claims 5 * 1024^3 =
            // 5,368,709,120 bytes, but only the metadata is stored, so the saved file must stay
            // small. The 64-character hash only fills the hash field.
            var baseItem = JsonSerializer.SerializeToElement(new
            {
                id = itemId,
                order = 10,
                punch = 20,
                text = "base",
                image = new
                {
                    reference = "large-reference",
                    sha256 = new string('a', 64),
                    fileName = "large-reference.psd",
                    mediaType = "image/vnd.adobe.photoshop",
                    extension = ".psd",
                    length = 5L * 1024 * 1024 * 1024
                }
            }, CollaborationProtocolJson.Options);
            // The base state is one live item at version 4. The last constructor argument marks a
            // tombstone, as the deleted state further down shows.
            var entities = new[]
            {
                new CollaborationTrackedEntityState(
                    "item",
                    itemId,
                    4,
                    baseItem,
                    false)
            };
            // This scope is reused for the outbox keys below, so the Enqueue and Load calls
            // address the same queue.
            var scope = CollaborationAuthorizationIdentity.ForDiagnostics("restart-account").ForRole("editor");
            // The connect URI carries a token query at revision 42. The reopened checkpoint's
            // HostedOrigin is compared with the bare scheme and host, which checks that the path
            // and token are not kept.
            var checkpoint = CollaborationClientCheckpoint.Create(
                new Uri("https://boards.inref.test/v1/connect?token=not-persisted"),
                "checkpoint-board",
                scope,
                42,
                entities);
            var projectPath = Path.Combine(root, "restart-checkpoint.inref");
            // The document holds only a fresh local ID and the checkpoint, so the file size check
            // below measures the checkpoint alone.
            InRefProjectFormat.Save(
                projectPath,
                new BoardDocument
                {
                    LocalDocumentId = Guid.NewGuid(),
                    CollaborationCheckpoint = checkpoint.ToDocument()
                });
            var loadedProject = InRefProjectFormat.Load(projectPath);
            // When TryLoad fails, its error text is put into the failure message.
            Require(
                CollaborationClientCheckpoint.TryLoad(
                    loadedProject.CollaborationCheckpoint,
                    out var reopened,
                    out var checkpointError),
                $"A saved collaboration checkpoint did not survive package restart: {checkpointError}");
            // The "!" is justified because the Require above throws unless TryLoad returned true.
            Require(
                reopened!.LastAppliedRevision == 42 &&
                reopened.BoardId == "checkpoint-board" &&
                reopened.HostedOrigin == "https://boards.inref.test" &&
                reopened.SnapshotHash == checkpoint.SnapshotHash &&
                reopened.Entities.Single().Version == 4,
                "The reopened collaboration checkpoint changed identity, revision, hash, or entity version.");
            // The limit is 128 * 1024 = 131,072 bytes.
            Require(
                new FileInfo(projectPath).Length < 128 * 1024,
                "A metadata-only 5 GB asset reference unexpectedly inflated the portable board package.");

            // ReplaceFields adds "x": 30 to the copy because baseItem has no x. The server edit
            // instead changes text and sits at version 5.
            var detachedMove = ReplaceFields(baseItem, ("x", 30));
            var serverEdit = ReplaceFields(baseItem, ("text", "remote"));
            // Three-way reconciliation: the base is at version 4, the detached side changed only
            // x, and the server (version 5) changed only text. With disjoint fields, the result
            // must be one patch carrying just x and expecting the server's version 5.
            var safe = CollaborationOfflineReconciler.Reconcile(
                entities,
                new[] { new CollaborationTrackedEntityState(
                    "item",
                    itemId,
                    4,
                    detachedMove,
                    false) },
                new[] { new CollaborationTrackedEntityState(
                    "item",
                    itemId,
                    5,
                    serverEdit,
                    false) });
            Require(
                safe.Conflicts.Count == 0 &&
                safe.Operations.Count == 1 &&
                safe.Operations[0].Action == "patch" &&
                safe.Operations[0].ExpectedEntityVersion == 5 &&
                safe.Operations[0].Payload.EnumerateObject().Select(property => property.Name)
                    .SequenceEqual(["x"]) &&
                CollaborationProtocolJson.Serialize(safe.Operations[0].Payload).Length < 256,
                "Disjoint detached/server fields did not reconcile as one small entity patch.");

            // Both sides changed x from the base, 30 detached against 40 on the server. This must
            // yield no operations and one conflict naming the field x.
            var conflict = CollaborationOfflineReconciler.Reconcile(
                entities,
                new[] { new CollaborationTrackedEntityState(
                    "item",
                    itemId,
                    4,
                    ReplaceFields(baseItem, ("x", 30)),
                    false) },
                new[] { new CollaborationTrackedEntityState(
                    "item",
                    itemId,
                    5,
                    ReplaceFields(baseItem, ("x", 40)),
                    false) });
            Require(
                conflict.Operations.Count == 0 &&
                conflict.Conflicts.Count == 1 &&
                conflict.Conflicts[0].Fields.SequenceEqual(["x"]),
                "A same-field detached/server edit was not reported as an explicit conflict.");

            // The entity is absent from the detached set but present in both base and server at
            // version 4. This must become a delete conditioned on version 4.
            var absent = CollaborationOfflineReconciler.Reconcile(
                entities,
                Array.Empty<CollaborationTrackedEntityState>(),
                entities);
            Require(
                absent.Conflicts.Count == 0 &&
                absent.Operations.Single().Action == "delete" &&
                absent.Operations.Single().ExpectedEntityVersion == 4,
                "A detached delete did not retain the server entity-version precondition.");

            // The server holds a tombstone at version 6, and the base is the same tombstone copied
            // at version 5 by the record "with" expression. A live detached copy at version 5 must
            // produce an upsert that expects version 6.
            var deleted = new CollaborationTrackedEntityState(
                "item",
                itemId,
                6,
                baseItem,
                true);
            var recreated = CollaborationOfflineReconciler.Reconcile(
                new[] { deleted with { Version = 5 } },
                new[] { new CollaborationTrackedEntityState(
                    "item",
                    itemId,
                    5,
                    detachedMove,
                    false) },
                new[] { deleted });
            Require(
                recreated.Conflicts.Count == 0 &&
                recreated.Operations.Single().Action == "upsert" &&
                recreated.Operations.Single().ExpectedEntityVersion == 6,
                "A detached tombstone recreation did not advance from the current server tombstone.");

            // Payload.Clone() gives an element that does not depend on the reconciler's
            // JsonDocument, so the queued message can outlive it.
            var queued = new ClientSubmitOperationMessage
            {
                OperationId = Guid.NewGuid().ToString("N"),
                BaseRevision = 42,
                EntityKind = "item",
                EntityId = itemId,
                Action = "patch",
                ExpectedEntityVersion = 4,
                Payload = safe.Operations[0].Payload.Clone()
            };
            var outboxDirectory = Path.Combine(root, "outbox");
            // A separate store instance enqueues and another instance loads from the same
            // directory, which simulates a process restart. Entries are keyed by board ID, client
            // ID and scope.
            new CollaborationOutboxStore(outboxDirectory).Enqueue(
                "checkpoint-board",
                "restart-client",
                scope,
                queued);
            var restartedOutbox = new CollaborationOutboxStore(outboxDirectory);
            var persistedEntries = restartedOutbox.Load("checkpoint-board", "restart-client", scope);
            Require(
                persistedEntries.Count == 1 &&
                persistedEntries[0].Operation.OperationId == queued.OperationId &&
                persistedEntries[0].Operation.Payload.GetProperty("x").GetInt32() == 30,
                "The durable offline operation did not survive an outbox-store restart.");

            // A rebased copy gets a new operation ID, base revision 43 and expected version 5,
            // with the same x = 30 payload.
            var rebased = new ClientSubmitOperationMessage
            {
                OperationId = Guid.NewGuid().ToString("N"),
                BaseRevision = 43,
                EntityKind = queued.EntityKind,
                EntityId = queued.EntityId,
                Action = queued.Action,
                ExpectedEntityVersion = 5,
                Payload = queued.Payload.Clone()
            };
            // ReplaceAll swaps the whole queue. After reopening, only the rebased entry may
            // remain, and its sequence must start again at 1.
            new CollaborationOutboxStore(outboxDirectory).ReplaceAll(
                "checkpoint-board",
                "restart-client",
                scope,
                new[] { rebased });
            var rebasedRead = new CollaborationOutboxStore(outboxDirectory);
            var rebasedEntries = rebasedRead.Load("checkpoint-board", "restart-client", scope);
            Require(
                rebasedEntries.Count == 1 &&
                rebasedEntries[0].Sequence == 1 &&
                rebasedEntries[0].Operation.OperationId == rebased.OperationId &&
                rebasedEntries[0].Operation.ExpectedEntityVersion == 5 &&
                rebasedEntries.All(entry => entry.Operation.OperationId != queued.OperationId),
                "The crash-safe outbox generation did not restart from the complete rebased queue.");
        }
        finally
        {
            // Cleanup only removes paths under the smoke temp root, and it swallows errors so a
            // cleanup failure cannot replace the check's own outcome.
            TryDeleteSmokeDirectory(root);
        }
    }

    /// <summary>
    /// Returns a modified copy and leaves source untouched. The raw JSON is parsed into a mutable
    /// object, each named field is set or added, and the result is re-serialized. If a name repeats
    /// in fields, the last value wins because the indexer overwrites.
    /// </summary>
    private static JsonElement ReplaceFields(
        JsonElement source,
        params (string Name, object? Value)[] fields)
    {
        // AsObject throws InvalidOperationException when the source JSON is not an object.
        var clone = JsonNode.Parse(source.GetRawText())!.AsObject();
        foreach (var field in fields)
        {
            // Each value is serialized with the protocol options, so a value such as 30 becomes a
            // JSON number node.
            clone[field.Name] = JsonSerializer.SerializeToNode(
                field.Value,
                CollaborationProtocolJson.Options);
        }

        return JsonSerializer.SerializeToElement(clone, CollaborationProtocolJson.Options);
    }

    /// <summary>
    /// End-to-end scenario against a real host process. The host seeds the board while its first
    /// asset preparation is held, a local edit must queue behind the seed, and a joiner hydrates
    /// and receives presence. A viewer must not mutate the board. A restart after detached disjoint
    /// edits must reconcile, and a restart after a same-field edit must stop with a conflict.
    /// </summary>
    private static async Task VerifyHostedRoundtripAsync()
    {
        var runId = Guid.NewGuid().ToString("N");
        var root = Path.Combine(
            Path.GetTempPath(),
            "InRefCollaborationDesktopSmoke",
            runId);
        var boardId = "desktop-smoke-" + runId;
        var inviteToken = "desktop-smoke-invite-" + runId;
        var viewerInviteToken = "desktop-smoke-viewer-" + runId;
        var hostClientId = "desktop-smoke-host-" + runId;
        // This is the dispatcher that RunDispatcherTask is pumping. The sessions are given it as
        // their dispatcher.
        var dispatcher = Dispatcher.CurrentDispatcher;
        var firstBoard = new BoardViewModel(loadOutlinerUiPreferences: false);
        var secondBoard = new BoardViewModel(loadOutlinerUiPreferences: false);
        var firstTab = new BoardTabViewModel(firstBoard, "Host smoke board");
        var secondTab = new BoardTabViewModel(secondBoard, "Joining smoke board");
        CollaborationHostProcess? host = null;
        CollaborationTabSession? firstSession = null;
        CollaborationTabSession? secondSession = null;
        CollaborationTabSession? viewerSession = null;
        CollaborationBoardChangeTracker? firstTracker = null;
        CollaborationBoardChangeTracker? viewerTracker = null;
        // Two gates hold the first asset preparation until the test releases it.
        // RunContinuationsAsynchronously keeps TrySetResult from running awaiting continuations
        // inline on the caller's stack.
        var seedPreparationEntered = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var releaseSeedPreparation = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Records every preparation call and is read and written only under its own lock.
        var preparationCalls = new List<PreparedSmokeOperation>();
        // Updated by the checkpointChanged callback of the host session, and later of the
        // restarted host session. Conditions below poll it.
        CollaborationClientCheckpointState? hostCheckpoint = null;
        try
        {
            Directory.CreateDirectory(root);
            var sourceItem = new ImageItemViewModel(
                string.Empty,
                new FileStamp(0, 0),
                160,
                90,
                false,
                false,
                false)
            {
                Kind = ImageItemViewModel.BoardObjectKind.Text,
                TextContent = "Shared smoke note",
                X = 12,
                Y = 34
            };
            firstBoard.Add(sourceItem, autoAssignName: false, markDirty: true);

            // One 30-second token covers the host start and every wait in this scenario.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            // Started with the editor invite token and also a viewer invite token, which the
            // viewer session uses later. Server data goes under root.
            host = await CollaborationHostProcess.StartAsync(
                boardId,
                inviteToken,
                "inref-local-pro-development-claim-v1",
                Path.Combine(root, "server"),
                timeout.Token,
                viewerInviteToken);
            // Keeps the bound port but points the client at the IPv4 loopback address.
            var localEndpoint = new UriBuilder(host.BoundEndpoint) { Host = "127.0.0.1" }.Uri;
            var invitation = new CollaborationInviteLink(localEndpoint, boardId, inviteToken);
            // One outbox store is shared by every session in this scenario. Entries are kept apart
            // by board, client ID and scope.
            var outbox = new CollaborationOutboxStore(Path.Combine(root, "outbox"));
            firstSession = CreateRoundtripSession(
                firstTab,
                invitation,
                outbox,
                "inref-local-pro-development-claim-v1",
                "Host smoke client",
                hostClientId,
                dispatcher,
                Path.Combine(root, "assets-host"),
                seedFreshHost: true,
                prepareOutgoingAsset: async (kind, id, action, payload, cancellationToken) =>
                {
                    lock (preparationCalls)
                        preparationCalls.Add(new PreparedSmokeOperation(kind, id, action, payload.Clone()));
                    if (seedPreparationEntered.TrySetResult(true))
                        await releaseSeedPreparation.Task.WaitAsync(cancellationToken);
                    return new CollaborationPreparedAssetPayload(payload.Clone(), null);
                },
                onTrackerCreated: tracker => firstTracker = tracker,
                checkpointChanged: checkpoint => hostCheckpoint = checkpoint);
            secondSession = CreateRoundtripSession(
                secondTab,
                invitation,
                outbox,
                "inref-local-pro-development-claim-v1",
                "Joining smoke client",
                "desktop-smoke-join-" + runId,
                dispatcher,
                Path.Combine(root, "assets-join"),
                seedFreshHost: false);

            // StartAsync must return once hydration is done, while the seed upload is still
            // blocked. The status text shows that the upload is still in progress.
            await firstSession.StartAsync(timeout.Token);
            Require(
                firstSession.IsHydrated &&
                firstTab.Collaboration.IsConnected &&
                firstTab.Collaboration.ConnectionStatusText == "Uploading initial board...",
                "Host hydration must finish while initial board preparation continues.");
            // Waits at most 2 seconds for the seed preparation to enter the gate.
            await seedPreparationEntered.Task.WaitAsync(TimeSpan.FromSeconds(2), timeout.Token);
            Require(
                !releaseSeedPreparation.Task.IsCompleted,
                "The deterministic seed preparation gate was released too early.");
            var moveQueued = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The tracker exists once the session is created. This handler signals when a patch
            // for sourceItem is committed.
            firstTracker!.MutationsCommitted += (_, mutations) =>
            {
                if (mutations.Any(mutation =>
                    mutation.EntityKind == "item" &&
                    mutation.EntityId == sourceItem.Id.ToString("N") &&
                    mutation.Action == "patch"))
                {
                    moveQueued.TrySetResult(true);
                }
            };
            // One gesture ends at x 125, y 240. It must commit as a single patch.
            using (firstBoard.BeginInteractivePositionBatch())
            {
                sourceItem.X = 120;
                sourceItem.Y = 240;
                sourceItem.X = 125;
            }
            firstTracker.FlushNow();
            await moveQueued.Task.WaitAsync(TimeSpan.FromSeconds(2), timeout.Token);
            // The patch is queued but not yet prepared. With the seed blocked, only the first
            // preparation may have run, which proves the edit did not overtake it.
            lock (preparationCalls)
                Require(
                    preparationCalls.Count == 1,
                    "A local edit overtook the blocked initial-board seed preparation.");
            releaseSeedPreparation.TrySetResult(true);
            // Revision 3 means the board upsert, the item upsert and the queued patch were all
            // applied. The status then returns to "Connected".
            await WaitUntilAsync(
                () => firstSession.CurrentRevision == 3 &&
                      firstTab.Collaboration.ConnectionStatusText == "Connected",
                "The host did not replay its two seed operations before the queued local edit.",
                timeout.Token);
            PreparedSmokeOperation[] capturedPreparations;
            lock (preparationCalls)
                capturedPreparations = preparationCalls.ToArray();
            // The preparation order must be board upsert, then item upsert at its original x of
            // 12, then the patch at x 125.
            Require(
                capturedPreparations.Length == 3 &&
                capturedPreparations[0].EntityKind == "board" &&
                capturedPreparations[0].Action == "upsert" &&
                capturedPreparations[1].EntityKind == "item" &&
                capturedPreparations[1].Action == "upsert" &&
                capturedPreparations[1].Payload.GetProperty("x").GetDouble() == 12 &&
                capturedPreparations[2].EntityKind == "item" &&
                capturedPreparations[2].Action == "patch" &&
                capturedPreparations[2].Payload.GetProperty("x").GetDouble() == 125,
                "Initial metadata and its queued edit were not prepared in seed-then-edit order.");

            // The joiner does not seed. It must hydrate the item with the text and the post-edit
            // position of 125, 240.
            await secondSession.StartAsync(timeout.Token);
            Require(
                secondSession.IsHydrated,
                "The joining desktop replica did not finish hydration.");
            // SingleOrDefault with "?." lets a missing item fail through Require rather than throw
            // NullReferenceException.
            var hydratedItem = secondBoard.Items.SingleOrDefault(item => item.Id == sourceItem.Id);
            Require(
                hydratedItem?.TextContent == sourceItem.TextContent &&
                hydratedItem.X == 125 &&
                hydratedItem.Y == 240,
                "The joining desktop replica did not hydrate the seeded item and its ordered edit.");
            await WaitUntilAsync(
                () => firstSession.CurrentRevision == secondSession.CurrentRevision,
                "The two replicas did not settle on the same initial revision.",
                timeout.Token);

            // Presence sent by the host must appear on the joiner as a non-local participant with
            // equal pointer and camera values.
            var pointer = new CollaborationPoint(410.5, -92.25);
            var camera = new BoardCameraPresence(800, 600, 1.75);
            firstSession.UpdateLocalPresence(pointer, camera);
            await WaitUntilAsync(
                () => secondTab.Collaboration.Participants.Any(participant =>
                    !participant.IsLocal &&
                    participant.PointerWorld == pointer &&
                    participant.Camera == camera),
                "The host cursor and camera did not reach the joining desktop client.",
                timeout.Token);
            // The host must publish a checkpoint at revision 3. The viewer and restart steps below
            // depend on it.
            await WaitUntilAsync(
                () => hostCheckpoint?.LastAppliedRevision == 3,
                "The acknowledged host state did not publish a restart checkpoint.",
                timeout.Token);
            // The viewer starts from a stale local copy with X 999 and finds an editor-scoped
            // patch already queued for its client ID. The server grants it only the viewer role.
            var viewerClientId = "desktop-smoke-viewer-" + runId;
            var viewerBoard = new BoardViewModel(loadOutlinerUiPreferences: false);
            viewerBoard.Add(new ImageItemViewModel(
                string.Empty,
                new FileStamp(0, 0),
                160,
                90,
                false,
                false,
                false)
            {
                Id = sourceItem.Id,
                Kind = ImageItemViewModel.BoardObjectKind.Text,
                TextContent = sourceItem.TextContent,
                X = 999,
                Y = 240
            }, autoAssignName: false, markDirty: true);
            var viewerTab = new BoardTabViewModel(viewerBoard, "Viewer smoke board");
            var viewerInvitation = new CollaborationInviteLink(
                localEndpoint,
                boardId,
                viewerInviteToken);
            var viewerEditorScope = CollaborationAuthorizationIdentity
                .ForDirectInvite(viewerInvitation)
                .ForRole("editor");
            // The item version in the host checkpoint becomes the queued patch's expected version.
            var firstServerItemVersion = hostCheckpoint!.Entities.Single(entity =>
                entity.EntityKind == "item" &&
                entity.EntityId == sourceItem.Id.ToString("N")).Version;
            // Queued under an editor scope while the invite is a viewer invite. The later count
            // check expects this entry to stay in the outbox, neither replayed nor removed.
            outbox.Enqueue(boardId, viewerClientId, viewerEditorScope, new ClientSubmitOperationMessage
            {
                OperationId = Guid.NewGuid().ToString("N"),
                BaseRevision = hostCheckpoint.LastAppliedRevision,
                EntityKind = "item",
                EntityId = sourceItem.Id.ToString("N"),
                Action = "patch",
                ExpectedEntityVersion = firstServerItemVersion,
                Payload = JsonSerializer.SerializeToElement(new { x = 999d }, CollaborationProtocolJson.Options)
            });
            var viewerPreparationCount = 0;
            viewerSession = CreateRoundtripSession(
                viewerTab,
                viewerInvitation,
                outbox,
                "inref-local-pro-development-claim-v1",
                "Viewer smoke client",
                viewerClientId,
                dispatcher,
                Path.Combine(root, "assets-viewer"),
                seedFreshHost: false,
                prepareOutgoingAsset: (_, _, _, payload, _) =>
                {
                    viewerPreparationCount++;
                    return Task.FromResult(new CollaborationPreparedAssetPayload(payload.Clone(), null));
                },
                onTrackerCreated: tracker => viewerTracker = tracker,
                initialCheckpoint: hostCheckpoint,
                expectedRole: "viewer");
            // The view-only session must replace the stale X 999 with the server value of 125.
            await viewerSession.StartAsync(timeout.Token);
            await WaitUntilAsync(
                () => viewerSession.IsHydrated &&
                      viewerTab.Collaboration.IsViewOnly &&
                      viewerBoard.Items.Single(item => item.Id == sourceItem.Id).X == 125,
                "The desktop viewer did not discard its stale optimistic projection and hydrate server truth.",
                timeout.Token);
            // A local edit followed by a flush must be rolled back to 125. The session must also
            // have prepared nothing and expose no undo or redo.
            var viewerItem = viewerBoard.Items.Single(item => item.Id == sourceItem.Id);
            viewerItem.X = 777;
            viewerTracker!.FlushNow();
            await WaitUntilAsync(
                () => viewerItem.X == 125,
                "A desktop viewer edit was not rolled back to the authoritative state.",
                timeout.Token);
            Require(
                !viewerSession.CanMutateBoard &&
                viewerPreparationCount == 0 &&
                outbox.Load(boardId, viewerClientId, viewerEditorScope).Count == 1 &&
                !viewerSession.CanUndo &&
                !viewerSession.CanRedo,
                "A desktop viewer prepared, queued, replayed, or exposed history for a board mutation.");
            // Disposed and set to null here so the finally block skips it. This tab's
            // collaboration is disposed directly because finally only disposes the first two tabs.
            await viewerSession.DisposeAsync();
            viewerSession = null;
            viewerTab.Collaboration.Dispose();

            // Reproduce the desktop WebView restart shape: the first client
            // leaves with every operation acknowledged, while another client
            // advances the server without it.
            await firstSession.DisposeAsync();
            firstSession = null;
            // These edits happen with no session attached to firstBoard. Only x = 310 is also
            // queued in the outbox, while y = 315 exists only on the detached board.
            sourceItem.X = 310;
            sourceItem.Y = 315;
            var firstServerPosition = hostCheckpoint!.Entities.Single(entity =>
                entity.EntityKind == "item" &&
                entity.EntityId == sourceItem.Id.ToString("N"));
            // Built from the scope ID and member role stored in the checkpoint, so the queued
            // entry is filed under the identity the checkpoint records.
            var restartScope = new CollaborationPersistenceScope(
                hostCheckpoint.AuthorizationScopeId,
                hostCheckpoint.MemberRole);
            outbox.Enqueue(boardId, hostClientId, restartScope, new ClientSubmitOperationMessage
            {
                OperationId = Guid.NewGuid().ToString("N"),
                BaseRevision = hostCheckpoint.LastAppliedRevision,
                EntityKind = "item",
                EntityId = sourceItem.Id.ToString("N"),
                Action = "patch",
                ExpectedEntityVersion = firstServerPosition.Version,
                Payload = JsonSerializer.SerializeToElement(
                    new { x = 310d },
                    CollaborationProtocolJson.Options)
            });
            // The joiner's session is still live, so this text change goes to the server, which
            // must acknowledge it as revision 4.
            secondBoard.Items
                .Single(item => item.Id == sourceItem.Id)
                .TextContent = "Remote while detached";
            await WaitUntilAsync(
                () => secondSession.CurrentRevision == 4,
                "The remote client edit was not acknowledged while the host was detached.",
                timeout.Token);

            // The host restarts from the revision 3 checkpoint with a fresh asset cache directory
            // and no seeding. It must reach revision 6: x and y on the joiner, and the remote text
            // on the host board.
            firstSession = CreateRoundtripSession(
                firstTab,
                invitation,
                outbox,
                "inref-local-pro-development-claim-v1",
                "Restarted host smoke client",
                hostClientId,
                dispatcher,
                Path.Combine(root, "assets-host-restarted"),
                seedFreshHost: false,
                initialCheckpoint: hostCheckpoint,
                checkpointChanged: checkpoint => hostCheckpoint = checkpoint);
            await firstSession.StartAsync(timeout.Token);
            await WaitUntilAsync(
                () => firstSession.CurrentRevision == 6 &&
                      secondBoard.Items.Single(item => item.Id == sourceItem.Id).X == 310 &&
                      secondBoard.Items.Single(item => item.Id == sourceItem.Id).Y == 315 &&
                      firstBoard.Items.Single(item => item.Id == sourceItem.Id).TextContent ==
                          "Remote while detached" &&
                      hostCheckpoint?.LastAppliedRevision == 6,
                "Durable and detached disjoint edits did not reconcile after restart.",
                timeout.Token);
            // Disjoint edits must not record an offline reconciliation failure.
            Require(
                firstSession.OfflineReconciliationFailure is null,
                "A safe disjoint restart unexpectedly reported an offline conflict.");

            // Captured at revision 6 before disposal. The conflicting restart below starts from
            // it.
            var conflictCheckpoint = hostCheckpoint!;
            await firstSession.DisposeAsync();
            firstSession = null;

            // Stale one-to-one JSON overlap must never win. The detached
            // board remains intact and awaits explicit user resolution.
            firstBoard.Items.Single(item => item.Id == sourceItem.Id).X = 400;
            // The remote edit to the same field moves the server to revision 7, while the detached
            // board holds X 400.
            secondBoard.Items.Single(item => item.Id == sourceItem.Id).X = 500;
            await WaitUntilAsync(
                () => secondSession.CurrentRevision == 7,
                "The remote same-field edit was not acknowledged before conflict restart.",
                timeout.Token);
            firstSession = CreateRoundtripSession(
                firstTab,
                invitation,
                outbox,
                "inref-local-pro-development-claim-v1",
                "Conflicting restart smoke client",
                hostClientId,
                dispatcher,
                Path.Combine(root, "assets-host-conflict"),
                seedFreshHost: false,
                initialCheckpoint: conflictCheckpoint);
            var conflictRaised = false;
            // Only InvalidOperationException counts as the expected conflict. Any other exception
            // propagates and fails the scenario.
            try
            {
                await firstSession.StartAsync(timeout.Token);
            }
            catch (InvalidOperationException)
            {
                conflictRaised = true;
            }
            // The failure text must mention "same fields". Both boards must keep their own X
            // values and the server must remain at revision 7.
            Require(
                conflictRaised &&
                firstSession.OfflineReconciliationFailure?.Contains(
                    "same fields",
                    StringComparison.OrdinalIgnoreCase) == true &&
                firstBoard.Items.Single(item => item.Id == sourceItem.Id).X == 400 &&
                secondBoard.Items.Single(item => item.Id == sourceItem.Id).X == 500 &&
                secondSession.CurrentRevision == 7,
                "A same-field restart conflict did not preserve the detached board and server state explicitly.");
        }
        finally
        {
            // Teardown disposes the viewer, joining and host sessions, then the host process, then
            // the tab collaborations, then the directory. Sessions already disposed were set to
            // null and are skipped.
            if (viewerSession is not null)
                await viewerSession.DisposeAsync();
            if (secondSession is not null)
                await secondSession.DisposeAsync();
            if (firstSession is not null)
                await firstSession.DisposeAsync();
            if (host is not null)
                await host.DisposeAsync();
            firstTab.Collaboration.Dispose();
            secondTab.Collaboration.Dispose();
            TryDeleteSmokeDirectory(root);
        }
    }

    /// <summary>
    /// Checks that a failure in the initial seed preparation occurs after hydration has returned,
    /// and becomes a terminal disconnected status that carries the error text.
    /// </summary>
    private static async Task VerifyInitialSeedFailureAsync()
    {
        var runId = Guid.NewGuid().ToString("N");
        var root = Path.Combine(
            Path.GetTempPath(),
            "InRefCollaborationDesktopSmoke",
            runId);
        var board = new BoardViewModel(loadOutlinerUiPreferences: false);
        var tab = new BoardTabViewModel(board, "Failing seed smoke board");
        var entered = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var release = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        CollaborationHostProcess? host = null;
        CollaborationTabSession? session = null;
        try
        {
            Directory.CreateDirectory(root);
            board.Add(new ImageItemViewModel(
                string.Empty,
                new FileStamp(0, 0),
                80,
                40,
                false,
                false,
                false)
            {
                Kind = ImageItemViewModel.BoardObjectKind.Text,
                TextContent = "Failure smoke note"
            }, autoAssignName: false, markDirty: true);
            // The whole failure scenario has a 15-second token.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var boardId = "desktop-seed-failure-" + runId;
            var token = "desktop-seed-failure-invite-" + runId;
            host = await CollaborationHostProcess.StartAsync(
                boardId,
                token,
                "inref-local-pro-development-claim-v1",
                Path.Combine(root, "server"),
                timeout.Token);
            var endpoint = new UriBuilder(host.BoundEndpoint) { Host = "127.0.0.1" }.Uri;
            session = CreateRoundtripSession(
                tab,
                new CollaborationInviteLink(endpoint, boardId, token),
                new CollaborationOutboxStore(Path.Combine(root, "outbox")),
                "inref-local-pro-development-claim-v1",
                "Failing seed smoke client",
                "desktop-seed-failure-" + runId,
                Dispatcher.CurrentDispatcher,
                Path.Combine(root, "assets"),
                seedFreshHost: true,
                prepareOutgoingAsset: async (_, _, _, _, cancellationToken) =>
                {
                    entered.TrySetResult(true);
                    await release.Task.WaitAsync(cancellationToken);
                    throw new InvalidDataException(
                        "deliberate initial seed preparation failure");
                });

            // Hydration must complete, with the upload still in progress, while preparation is
            // held at the gate.
            await session.StartAsync(timeout.Token);
            await entered.Task.WaitAsync(TimeSpan.FromSeconds(2), timeout.Token);
            Require(
                session.IsHydrated &&
                tab.Collaboration.ConnectionStatusText == "Uploading initial board...",
                "Seed failure smoke did not return from hydration before preparation completed.");
            release.TrySetResult(true);
            // After release, the session must record the failure text, disconnect, and show a
            // status starting with "Initial board upload failed:".
            await WaitUntilAsync(
                () =>
                    (session.InitialSeedFailure?.Contains(
                        "deliberate initial seed preparation failure",
                        StringComparison.Ordinal) ?? false) &&
                    !tab.Collaboration.IsConnected &&
                    tab.Collaboration.ConnectionStatusText.StartsWith(
                        "Initial board upload failed:",
                        StringComparison.Ordinal),
                "An asynchronous initial-board preparation failure was not surfaced as terminal status.",
                timeout.Token);
        }
        finally
        {
            // Releases a preparation that is still waiting if the test failed before release. It
            // does nothing if the gate was already set.
            release.TrySetCanceled();
            if (session is not null)
                await session.DisposeAsync();
            if (host is not null)
                await host.DisposeAsync();
            tab.Collaboration.Dispose();
            TryDeleteSmokeDirectory(root);
        }
    }

    /// <summary>
    /// Same shape as the session's outgoing-asset preparation callback, so tests can record, hold
    /// or fail a preparation.
    /// </summary>
    private delegate Task<CollaborationPreparedAssetPayload> PrepareSmokeAsset(
        string entityKind,
        string entityId,
        string action,
        JsonElement payload,
        CancellationToken cancellationToken);

    /// <summary>
    /// A snapshot of one preparation call. Its payload is cloned by the caller so it outlives the
    /// original document.
    /// </summary>
    private sealed record PreparedSmokeOperation(
        string EntityKind,
        string EntityId,
        string Action,
        JsonElement Payload);

    /// <summary>
    /// Builds a change tracker over the tab's board with the roundtrip serializers, hands it to
    /// onTrackerCreated, and creates a session. The session applies and deletes entities through
    /// the helpers below. When no preparation delegate is given, payloads pass through cloned.
    /// </summary>
    private static CollaborationTabSession CreateRoundtripSession(
        BoardTabViewModel tab,
        CollaborationInviteLink invitation,
        CollaborationOutboxStore outbox,
        string proClaim,
        string displayName,
        string clientInstanceId,
        Dispatcher dispatcher,
        string assetCacheRoot,
        bool seedFreshHost,
        PrepareSmokeAsset? prepareOutgoingAsset = null,
        Action<CollaborationBoardChangeTracker>? onTrackerCreated = null,
        CollaborationClientCheckpointState? initialCheckpoint = null,
        Action<CollaborationClientCheckpointState>? checkpointChanged = null,
        string? expectedRole = null)
    {
        var tracker = new CollaborationBoardChangeTracker(
            tab.Board,
            SerializeRoundtripItem,
            link => JsonSerializer.SerializeToElement(new { link.Id }, CollaborationProtocolJson.Options),
            note => JsonSerializer.SerializeToElement(new { note.Id }, CollaborationProtocolJson.Options),
            () => JsonSerializer.SerializeToElement(new { loaded = false }, CollaborationProtocolJson.Options));
        // Called before the session is built, so the caller's reference is set before StartAsync
        // can commit mutations.
        onTrackerCreated?.Invoke(tracker);
        // The authorization identity comes from the invite itself. The empty (_, _) callback
        // discards that notification, and checkpoint and role options pass through unchanged.
        return new CollaborationTabSession(
            tab,
            tracker,
            outbox,
            invitation,
            CollaborationAuthorizationIdentity.ForDirectInvite(invitation),
            proClaim,
            displayName,
            clientInstanceId,
            dispatcher,
            (entityKind, entityId, state) => ApplyRoundtripEntity(
                tab.Board,
                entityKind,
                entityId,
                state),
            (entityKind, entityId) => DeleteRoundtripEntity(tab.Board, entityKind, entityId),
            prepareOutgoingAsset is null
                ? (_, _, _, payload, _) => Task.FromResult(new CollaborationPreparedAssetPayload(payload.Clone(), null))
                : (entityKind, entityId, action, payload, cancellationToken) =>
                    prepareOutgoingAsset(entityKind, entityId, action, payload, cancellationToken),
            (_, _) => { },
            assetCacheRoot,
            seedFreshHost,
            checkpoint: initialCheckpoint,
            checkpointChanged: checkpointChanged,
            expectedRole: expectedRole);
    }

    /// <summary>
    /// Emits the item ID, position and text, plus a fixed "text" kind, which is enough for
    /// ApplyRoundtripEntity on another replica to rebuild the item.
    /// </summary>
    private static JsonElement SerializeRoundtripItem(ImageItemViewModel item) =>
        JsonSerializer.SerializeToElement(new
        {
            item.Id,
            item.X,
            item.Y,
            item.TextContent,
            kind = "text"
        }, CollaborationProtocolJson.Options);

    /// <summary>
    /// Board state is ignored, and any kind other than item fails the run. The ID must be a
    /// 32-digit "N" GUID. A missing item is created with that ID, then x, y and text are read.
    /// GetProperty throws KeyNotFoundException when a field is absent, and a null text becomes
    /// empty.
    /// </summary>
    private static void ApplyRoundtripEntity(
        BoardViewModel board,
        string entityKind,
        string entityId,
        JsonElement state)
    {
        if (entityKind == "board")
            return;
        Require(entityKind == "item",
            $"The roundtrip received unsupported entity kind '{entityKind}'.");
        Require(
            Guid.TryParseExact(
                entityId,
                "N",
                out var itemId),
            "The roundtrip received an invalid item id.");
        var item = board.Items.SingleOrDefault(candidate => candidate.Id == itemId);
        if (item is null)
        {
            item = new ImageItemViewModel(
                string.Empty,
                new FileStamp(0, 0),
                160,
                90,
                false,
                false,
                false)
            {
                Id = itemId,
                Kind = ImageItemViewModel.BoardObjectKind.Text
            };
            board.Add(item, autoAssignName: false, markDirty: true);
        }

        item.X = state.GetProperty("x").GetDouble();
        item.Y = state.GetProperty("y").GetDouble();
        item.TextContent = state.GetProperty("text").GetString() ?? string.Empty;
    }

    /// <summary>
    /// Unlike the apply path, unknown kinds, malformed IDs and items not on the board are ignored
    /// silently instead of failing the run.
    /// </summary>
    private static void DeleteRoundtripEntity(
        BoardViewModel board,
        string entityKind,
        string entityId)
    {
        if (entityKind == "board")
            return;

        if (entityKind != "item" ||
            !Guid.TryParseExact(
                entityId,
                "N",
                out var itemId))
        {
            return;
        }

        var item = board.Items.SingleOrDefault(candidate => candidate.Id == itemId);
        if (item is not null)
            board.Remove(item, markDirty: true);
    }

    /// <summary>
    /// Checks the condition before the first delay, so a condition that is already true returns at
    /// once. It polls every 20 ms and gives up after 8 seconds with a TimeoutException, even if the
    /// token allows longer. Cancellation surfaces as OperationCanceledException.
    /// </summary>
    private static async Task WaitUntilAsync(
        Func<bool> condition,
        string failureMessage,
        CancellationToken cancellationToken)
    {
        var timer = Stopwatch.StartNew();
        while (!condition())
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (timer.Elapsed >= TimeSpan.FromSeconds(8))
                throw new TimeoutException(failureMessage);
            await Task.Delay(20, cancellationToken);
        }
    }

    /// <summary>
    /// Posts the operation at Send priority to the current dispatcher and pushes a nested frame
    /// that pumps messages until the operation's finally clears Continue. Without the frame,
    /// continuations that resume on this dispatcher could never run while the caller blocks.
    /// </summary>
    private static void RunDispatcherTask(Func<Task> operation)
    {
        var dispatcher = Dispatcher.CurrentDispatcher;
        var frame = new DispatcherFrame();
        ExceptionDispatchInfo? failure = null;
        // The async lambda becomes an async void Action. The catch inside keeps its exceptions
        // from reaching the dispatcher, and they are stored for rethrow instead.
        dispatcher.BeginInvoke(new Action(async () =>
        {
            try
            {
                await operation();
            }
            catch (Exception exception)
            {
                failure = ExceptionDispatchInfo.Capture(exception);
            }
            finally
            {
                frame.Continue = false;
            }
        }), DispatcherPriority.Send);
        Dispatcher.PushFrame(frame);
        // ExceptionDispatchInfo rethrows the original exception with its stack trace after the
        // frame ends.
        failure?.Throw();
    }

    private static void TryDeleteSmokeDirectory(string path)
    {
        try
        {
            var fullPath = Path.GetFullPath(path);
            // The trailing separator keeps a sibling such as "InRefCollaborationDesktopSmokeX"
            // from matching the prefix check. Only paths inside the smoke folder are deleted.
            var tempRoot = Path.GetFullPath(
                Path.Combine(Path.GetTempPath(), "InRefCollaborationDesktopSmoke")) +
                           Path.DirectorySeparatorChar;
            // The comparison is case-insensitive. A path outside the root is skipped silently, and
            // any delete error is swallowed.
            if (fullPath.StartsWith(tempRoot, StringComparison.OrdinalIgnoreCase))
                Directory.Delete(fullPath, recursive: true);
        }
        catch
        {
        }
    }

    private static void WriteReport(string path, object report)
    {
        // Overwrites any existing report with indented JSON using default property names.
        File.WriteAllText(
            path,
            JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Every check goes through this helper. It throws InvalidOperationException with the given
    /// message, which ends the run and becomes the report's error text.
    /// </summary>
    private static void Require(bool condition, string message)
    {
        if (!condition)
            throw new InvalidOperationException(message);
    }
}
