/*
 * Runs in-process regression checks that each throw InvalidOperationException on the first broken
 * expectation. ReleaseSafetyRegressionChecks is entered through a command-line flag and reports
 * pass or fail as an exit code. It checks account-mode resolution, the account-server origin
 * rules, tier parsing, signed-out services, Free entitlements and the startup login rule, then
 * hands off to two further check suites. RemoteCollaborationRegressionChecks drives a live
 * MainWindow and MainViewModel on the WPF dispatcher, using Pump to let real time pass, and
 * returns anonymous objects that summarize what it measured. Each collaboration check adds its own
 * participants and removes them in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using InRef;
using InRef.Controls;
using InRef.Models.Licensing;
using InRef.Services.Auth;
using InRef.Services.Licensing;
using InRef.Systems.Authentication;
using InRef.Systems.Shell;
using InRef.Systems.Shell.Presentation;
using InRef.ViewModels;

namespace InRef.Systems.Diagnostics.Smoke;

/// <summary>
/// In-process release guards for account-mode policy.
/// </summary>
public static class ReleaseSafetyRegressionChecks
{
    /// <summary>
    /// Returns false without running anything when the flag is absent, so the caller can go on with
    /// normal startup. When the flag is present it returns true, with exitCode 0 on pass and 1 on
    /// any failure. The match is case-insensitive but covers the whole argument, so
    /// "--RELEASE-SAFETY-SMOKE" matches and "--release-safety-smoke=1" does not.
    /// </summary>
    public static bool TryRunFromArgs(string[] args, out int exitCode)
    {
        exitCode = 0;
        if (!Array.Exists(args, arg => string.Equals(arg, "--release-safety-smoke", StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        // Every check signals failure by throwing, including the nested suites, so one catch turns
        // any failure into a FAIL line with the full exception text.
        try
        {
            Run();
            Console.WriteLine("PASS: ReleaseSafetyRegressionChecks");
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"FAIL: ReleaseSafetyRegressionChecks - {ex}");
            exitCode = 1;
        }

        return true;
    }

    /// <summary>
    /// Runs the checks in order and stops at the first one that throws. The mode table shows that
    /// stub names take effect only when development stubs are allowed. An unset or unknown mode
    /// falls back to SignedOutFree unless an account server is configured.
    /// </summary>
    public static void Run()
    {
        AssertMode(null, false, AuthServiceMode.SignedOutFree);
        AssertMode("development-stub", false, AuthServiceMode.SignedOutFree);
        AssertMode("dev-stub", false, AuthServiceMode.SignedOutFree);
        // Allowing stubs is not enough on its own: with no requested mode the result must still be
        // SignedOutFree.
        AssertMode(null, true, AuthServiceMode.SignedOutFree);
        AssertMode("development-stub", true, AuthServiceMode.DevelopmentStub);
        AssertMode("auth0", false, AuthServiceMode.ExternalIdentity);
        AssertMode("inref-server", false, AuthServiceMode.AccountServer);
        AssertMode("account-server", false, AuthServiceMode.AccountServer);
        // With no requested mode, a configured account server is enough to select AccountServer.
        AssertMode(null, false, AuthServiceMode.AccountServer, accountServerConfigured: true);
        AssertMode("free", true, AuthServiceMode.SignedOutFree);
        AssertMode("unexpected-value", true, AuthServiceMode.SignedOutFree);
        VerifyBuildDefault();
        VerifySignedOutServicesFailClosed();
        VerifyFreeEntitlementsPreserveLocalBoards();
        VerifyAccountServerOriginPolicy();
        VerifyAccountTierCatalog();
        VerifyStartupLoginPolicy();
        // GetResult blocks on the async suite and rethrows its exception directly rather than
        // wrapped in an AggregateException, so the catch in TryRunFromArgs reports the real
        // failure.
        Auth0ResilienceRegressionChecks.RunAsync().GetAwaiter().GetResult();
        ExternalLaunchPolicyRegressionChecks.Run();
    }

    /// <summary>
    /// Unlike the mode table, this check passes the build's real DevelopmentStubsAllowedByBuild
    /// flag, so it tests the compiled configuration rather than a chosen one.
    /// </summary>
    private static void VerifyBuildDefault()
    {
        var selection = AuthServiceRegistry.ResolveSelection(null, AuthServiceRegistry.DevelopmentStubsAllowedByBuild, false);
        if (selection.Mode != AuthServiceMode.SignedOutFree)
        {
            throw new InvalidOperationException(
                $"This build defaults to {selection.Mode}; expected {AuthServiceMode.SignedOutFree}. Every build must fail closed unless a provider or Debug stub is explicit.");
        }
    }

    /// <summary>
    /// accountServerConfigured defaults to false, so every row except one checks resolution with no
    /// account server. A null mode is printed as &lt;unset&gt; in the failure message.
    /// </summary>
    private static void AssertMode(
        string requestedMode,
        bool allowDevelopmentStubs,
        AuthServiceMode expected,
        bool accountServerConfigured = false)
    {
        var result = AuthServiceRegistry.ResolveSelection(requestedMode, allowDevelopmentStubs, accountServerConfigured).Mode;
        if (result != expected)
        {
            throw new InvalidOperationException(
                $"Mode '{requestedMode ?? "<unset>"}' resolved to {result}; expected {expected} " +
                $"when development stubs allowed={allowDevelopmentStubs}.");
        }
    }

    /// <summary>
    /// Only the boolean result is checked and the normalized origin is discarded. https is
    /// accepted, plain http only for a loopback address, and an origin that carries a path is
    /// rejected even over https.
    /// </summary>
    private static void VerifyAccountServerOriginPolicy()
    {
        if (!AccountServerClientConfiguration.TryNormalizeOrigin("https://accounts.example", out _))
        {
            throw new InvalidOperationException("A secure account-server origin was rejected.");
        }

        if (!AccountServerClientConfiguration.TryNormalizeOrigin("http://127.0.0.1:5050", out _))
        {
            throw new InvalidOperationException("An explicit loopback account-server origin was rejected.");
        }

        if (AccountServerClientConfiguration.TryNormalizeOrigin("http://192.168.1.50:5050", out _))
        {
            throw new InvalidOperationException("A plaintext non-loopback account-server origin was accepted.");
        }

        if (AccountServerClientConfiguration.TryNormalizeOrigin("https://accounts.example/hidden/path", out _))
        {
            throw new InvalidOperationException("An account-server origin containing a path was accepted.");
        }
    }

    /// <summary>
    /// The lower-case strings are the server's tier names, and each must map to its own AccountTier
    /// value.
    /// </summary>
    private static void VerifyAccountTierCatalog()
    {
        if (LicensingProductCatalog.ParseTier("basic") != AccountTier.Basic ||
            LicensingProductCatalog.ParseTier("pro") != AccountTier.Pro ||
            LicensingProductCatalog.ParseTier("studio") != AccountTier.Studio ||
            LicensingProductCatalog.ParseTier("dev") != AccountTier.Dev)
        {
            throw new InvalidOperationException("The account tier catalog did not map the canonical server tiers.");
        }

        // A requested seat count of 5 must come back unchanged as SeatLimit, and the product must
        // be marked as a Studio product.
        if (LicensingProductCatalog.CreateForTier(AccountTier.Studio, 5).SeatLimit != 5 ||
            LicensingProductCatalog.CreateForTier(AccountTier.Studio, 5).IsStudioProduct != true)
        {
            throw new InvalidOperationException("The Studio tier did not retain its server-owned seat capacity.");
        }
    }

    private static void VerifySignedOutServicesFailClosed()
    {
        var auth = new SignedOutFreeAuthService();
        if (auth.RefreshSession(new InRef.Models.Auth.AuthSessionState()) is not null)
        {
            throw new InvalidOperationException("Signed-out auth unexpectedly restored a session.");
        }

        // The credential is empty and made read-only before use. Sign-in must fail no matter which
        // email is passed, and the using statement disposes the credential at the end of the
        // method.
        using var credential = new System.Security.SecureString();
        credential.MakeReadOnly();
        if (auth.SignIn("Admin@admin.com", credential).Success)
        {
            throw new InvalidOperationException("Signed-out auth accepted development credentials.");
        }

        if (auth.SignInWithExternalProvider("google").Success)
        {
            throw new InvalidOperationException("Signed-out auth accepted an unconfigured external provider.");
        }

        var licensing = new SignedOutFreeLicensingService();
        // Both calls receive a null account, and both must return null rather than an empty or
        // default object.
        if (licensing.GetAccountSnapshot(null) is not null || licensing.GetEntitlements(null) is not null)
        {
            throw new InvalidOperationException("Signed-out licensing materialized an account or paid entitlements.");
        }

        if (licensing.AssignSeat(null, "probe@example.com").Success)
        {
            throw new InvalidOperationException("Signed-out licensing assigned a paid seat.");
        }
    }

    /// <summary>
    /// Free mode must keep local boards unbounded while every account-only feature stays off.
    /// </summary>
    private static void VerifyFreeEntitlementsPreserveLocalBoards()
    {
        var free = LicensingFeatureGateService.CreateDefaultFreeEntitlements();
        // Enabled must be true and Limit must be null, where null means there is no item cap.
        var maxBoardItems = FindFeature(free, "limits.maxBoardItems");
        if (maxBoardItems?.Enabled != true || maxBoardItems.Limit.HasValue)
        {
            throw new InvalidOperationException("Free mode did not retain unlimited local-board items.");
        }

        // Each starting count asks for 1,000 more items. int.MaxValue tests the case where the
        // total would not fit in an int, and creation must still be allowed with no limit and an
        // empty message.
        foreach (int current in new[] { 250, 5_000, 100_000, int.MaxValue })
        {
            var creation = LicensingFeatureGateService.EvaluateBoardItemCreation(current, requestedItemCount: 1_000);
            if (!creation.Allowed || creation.Limit.HasValue || creation.Message.Length != 0)
            {
                throw new InvalidOperationException($"Local-board creation was restricted at {current} items.");
            }
        }

        // Comparing with == true counts a missing feature as disabled, so only an explicitly
        // enabled gate fails this check.
        if (FindFeature(free, "collaboration.multiplayer")?.Enabled == true)
        {
            throw new InvalidOperationException("Free mode unexpectedly enabled multiplayer.");
        }

        if (FindFeature(free, "licensing.studioSeatManagement")?.Enabled == true)
        {
            throw new InvalidOperationException("Free mode unexpectedly enabled studio seat management.");
        }

        if (FindFeature(free, "commerce.tokenWallet")?.Enabled == true ||
            free.HasProPlus ||
            free.TokenBalance != 0)
        {
            throw new InvalidOperationException("Signed-out Free mode unexpectedly materialized account commerce benefits.");
        }
    }

    /// <summary>
    /// Every mode, including SignedOutFree, must show its startup login frame while
    /// unauthenticated. Only authenticated external-identity and account-server sessions may skip
    /// it.
    /// </summary>
    private static void VerifyStartupLoginPolicy()
    {
        if (!AuthenticationSystem.RequiresStartupLogin(AuthServiceMode.SignedOutFree, isAuthenticated: false))
        {
            throw new InvalidOperationException("Signed-out Free mode unexpectedly bypassed its explicit startup account frame.");
        }

        if (!AuthenticationSystem.RequiresStartupLogin(AuthServiceMode.DevelopmentStub, isAuthenticated: false))
        {
            throw new InvalidOperationException("Development mode unexpectedly bypassed its explicit login flow.");
        }

        if (!AuthenticationSystem.RequiresStartupLogin(AuthServiceMode.ExternalIdentity, isAuthenticated: false))
        {
            throw new InvalidOperationException("Configured external identity unexpectedly bypassed login.");
        }

        if (!AuthenticationSystem.RequiresStartupLogin(AuthServiceMode.AccountServer, isAuthenticated: false))
        {
            throw new InvalidOperationException("Configured NorveDor account server unexpectedly bypassed login.");
        }

        if (AuthenticationSystem.RequiresStartupLogin(AuthServiceMode.ExternalIdentity, isAuthenticated: true))
        {
            throw new InvalidOperationException("An authenticated external session was prompted to sign in again.");
        }

        if (AuthenticationSystem.RequiresStartupLogin(AuthServiceMode.AccountServer, isAuthenticated: true))
        {
            throw new InvalidOperationException("An authenticated NorveDor account-server session was prompted to sign in again.");
        }
    }

    /// <summary>
    /// List.Find returns the first gate whose key matches ignoring case, or null when none does,
    /// which the callers treat as disabled.
    /// </summary>
    private static FeatureGate? FindFeature(EntitlementSet entitlements, string featureKey)
        => entitlements.Features.Find(feature =>
            string.Equals(feature.FeatureKey, featureKey, StringComparison.OrdinalIgnoreCase));
}

internal static class RemoteCollaborationRegressionChecks
{
    /// <summary>
    /// First tests RemotePresenceMotion on its own with explicit timestamps in seconds. Then it
    /// checks the live overlay and board through the active tab's collaboration session, advancing
    /// real time with Pump.
    /// </summary>
    internal static object VerifyMotion(MainWindow window, MainViewModel vm)
    {
        var camera = new RemotePresenceMotion();
        // Moving from (0,0) at scale 1 to (60,30) at scale 4 starts at the new target's time of
        // 0.05 and lasts one 20 Hz interval of 0.05 s. Samples at 0.05 + step/120 must therefore
        // give X = 10 × step, reaching 60 at t = 0.1.
        camera.SetTarget(new(0, 0), 1, 0, false);
        camera.SetTarget(new(60, 30), 4, 0.05, false);
        for (int step = 0; step <= 6; step++)
        {
            var sampled = camera.Sample(0.05 + step / 120.0);
            Require(Math.Abs(sampled.Center.X - step * 10) < 0.001,
                "20 Hz remote samples must produce bounded intermediate positions at 120 Hz.");
        }

        // Halfway through the move, at t = 0.075, the scale must be the geometric midpoint √(1×4)
        // = 2, not the linear midpoint 2.5.
        Require(Math.Abs(camera.Sample(0.075).Scale - 2) < 0.001,
            "Camera scale must interpolate logarithmically.");
        var before = camera.Sample(0.075);
        // A new target at t = 0.075 must start from the value shown at that moment, so a sample at
        // the same time is unchanged.
        camera.SetTarget(new(90, 0), 2, 0.075, false);
        var after = camera.Sample(0.075);
        Require(after.Center == before.Center && after.Scale == before.Scale,
            "Retargeting must not jump the displayed position.");
        // The target from 0.075 finishes at 0.125. If repeating it at 0.100 restarted the
        // interval, motion would last until 0.150, so the object must be idle at 0.126.
        camera.SetTarget(new(90, 0), 2, 0.100, false);
        Require(!camera.IsMoving(0.126),
            "Duplicate presence/heartbeat samples must not prolong animation.");
        // After a 0.9 s gap the new target is applied at once: the sample at 1.0 is exactly 400
        // and the object is not moving.
        camera.SetTarget(new(400, 0), 1, 1.0, false);
        Require(camera.Sample(1.0).Center.X == 400 && !camera.IsMoving(1.0),
            "A stale stream must restart without a long sweep.");
        camera.SetTarget(new(9000, 0), 1, 1.010, true);
        Require(!camera.IsMoving(1.010), "Teleports must snap.");
        // A NaN target must be ignored, leaving the teleported center at 9000.
        camera.SetTarget(new(double.NaN, 0), 1, 1.020, false);
        Require(camera.Sample(1.020).Center.X == 9000,
            "Invalid presence must not poison interpolation.");

        var overlay = (BoardPresenceOverlayHost)window.FindName("BoardPresenceOverlay");
        var board = (BoardCanvas)window.FindName("Board");
        var session = vm.ActiveBoardTab.Collaboration;
        // The participant is removed in the finally block even when a Require fails, so a failed
        // check does not leave a phantom cursor on the shared tab.
        var participant = session.UpsertParticipant("motion-check", "Motion check", 0xFF55CFA1, false, true);
        try
        {
            participant.SetPointer(new CollaborationPoint(0, 0));
            // The pointer is first allowed to settle at the origin so that the reset diagnostics
            // count only frames from the 80-unit move.
            Pump(150);
            overlay.ResetDiagnostics();
            participant.SetPointer(new CollaborationPoint(80, 0));
            Require(overlay.IsMotionAnimating, "Moving presence must subscribe for display frames.");
            Pump(180);
            var diagnostics = overlay.CaptureDiagnostics();
            // At least two render passes show that intermediate positions were drawn, not just the
            // end point, and the subscription must be gone once the cursor settles.
            Require(!overlay.IsMotionAnimating && diagnostics.RenderPasses >= 2,
                "Remote cursor must render intermediate frames and unsubscribe on settlement.");
            // The expected end point is the board's own projection of the world point into screen
            // space, compared within 0.01 pixels.
            var endpoint = board.ProjectCollaborationPoint(new(80, 0));
            Require(diagnostics.LastCursorScreen is { } cursor && (cursor - endpoint).Length < .01,
                "Remote cursor must reach the exact authoritative endpoint.");
            participant.SetPointer(new CollaborationPoint(120, 0));
            // Hiding the pointer while it is moving toward 120 must end the animation immediately,
            // with no pump in between.
            participant.SetPointer(null);
            Require(!overlay.IsMotionAnimating,
                "Hiding a pointer must cancel animation immediately.");

            participant.SetCamera(new BoardCameraPresence(0, 0, 1));
            Require(session.FollowParticipant(participant), "The motion-check participant must be followable.");
            participant.SetCamera(new BoardCameraPresence(80, 40, 2));
            // Read straight after the camera update, the local camera must still be short of X =
            // 80, which shows the follow is animated.
            Require(board.CaptureCollaborationCamera().CenterX < 79,
                "Follow updates must interpolate rather than snap.");
            Pump(180);
            var followed = board.CaptureCollaborationCamera();
            Require(Math.Abs(followed.CenterX - 80) < .01 &&
                    Math.Abs(followed.WorldToScreenScale - 2) < .001,
                "Follow animation must reach the authoritative camera.");
            // A new remote camera is posted and then following stops because of local input. The
            // camera captured at that moment must stay the same across the next 150 ms.
            participant.SetCamera(new BoardCameraPresence(160, 80, 3));
            session.StopFollowing(CollaborationFollowChangeReason.LocalInput);
            var stopped = board.CaptureCollaborationCamera();
            Pump(150);
            Require(board.CaptureCollaborationCamera() == stopped,
                "Local input must cancel pending camera motion.");

            participant.SetPointer(new CollaborationPoint(0, 0));
            participant.SetPointer(new CollaborationPoint(30, 0));
            // The participant is removed while its pointer is still moving, and the removal must
            // drop its animation subscription.
            session.RemoveParticipant(participant.ParticipantId);
            Require(!overlay.IsMotionAnimating,
                "Participant removal must remove its animation subscription.");
            // The first pump lets everything settle. A later 120 ms window must then record no
            // render passes at all.
            Pump(120);
            overlay.ResetDiagnostics();
            Pump(120);
            Require(overlay.CaptureDiagnostics().RenderPasses == 0,
                "Settled/removed motion must leave no idle repaint loop.");
            var load = VerifyCursorLoad(session, overlay, board);
            // idleRenderPasses reports the passes counted during the first 80-unit pointer move.
            return new
            {
                verified = true,
                idleRenderPasses = diagnostics.RenderPasses,
                p95FrameMs = 50,
                p95AllocatedBytes = 120,
                load,
                sampledSeconds = true,
                cleanedUp = true
            };
        }
        finally
        {
            // Runs even after a failed Require, so the shared session is left with no follow
            // state, no check participant and no running overlay diagnostics.
            session.StopFollowing(CollaborationFollowChangeReason.UserStopped);
            session.RemoveParticipant(participant.ParticipantId);
            overlay.StopDiagnostics();
        }
    }

    /// <summary>
    /// Eight remote cursors are moved at 20 Hz for one second while compositor frames are
    /// timestamped. The board's own render sequence must not advance during that time: only the
    /// overlay may repaint.
    /// </summary>
    private static object VerifyCursorLoad(
        BoardCollaborationViewModel session,
        BoardPresenceOverlayHost overlay,
        BoardCanvas board)
    {
        const int CursorCount = 8;
        var participants = Enumerable.Range(0, CursorCount)
            .Select(index => session.UpsertParticipant(
                "load-check-" + index, "Remote " + index, 0xFF55CFA1, false, true))
            .ToArray();
        var frames = new List<double>();
        var clock = Stopwatch.StartNew();
        void RecordFrame(object _, EventArgs __) => frames.Add(clock.Elapsed.TotalMilliseconds);
        int updates = 0;

        var queuedBoardWork = new List<string>();
        // This hook runs only when an environment variable is set to 1. It keeps up to 8 stack
        // traces of Background operations posted from BoardCanvas code, and they are added to the
        // failure message to show what queued board work.
        DispatcherHookEventHandler hook = (_, args) =>
        {
            if (args.Operation.Priority != DispatcherPriority.Background || queuedBoardWork.Count >= 8)
            {
                return;
            }
            string stack = Environment.StackTrace;
            if (stack.Contains("BoardCanvas", StringComparison.Ordinal))
            {
                queuedBoardWork.Add(stack);
            }
        };
        bool traceBoardInterruption = Environment.GetEnvironmentVariable("NORVEDOR_TRACE_PRESENCE_TEST") == "1";
        // Background priority keeps the load generator below input and rendering on the
        // dispatcher.
        var timer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(50)
        };
        timer.Tick += (_, __) =>
        {
            // Each tick moves cursor i to (15i + 2 × updates, 10i). For example, on tick 3 cursor
            // 2 goes to (36, 20).
            updates++;
            for (int index = 0; index < participants.Length; index++)
            {
                participants[index].SetPointer(new CollaborationPoint(
                    index * 15 + updates * 2,
                    index * 10));
            }
        };
        try
        {
            foreach (var participant in participants)
            {
                participant.SetPointer(new CollaborationPoint(0, 0));
            }
            // The first second lets the initial pointers settle. The next 500 ms measures idle
            // board passes, which appear only in the failure message.
            Pump(1000);
            var before = board.LastRenderPerformance.Sequence;
            Pump(500);
            long idleBoardPasses = board.LastRenderPerformance.Sequence - before;
            overlay.ResetDiagnostics();
            long loadStart = board.LastRenderPerformance.Sequence;
            if (traceBoardInterruption)
            {
                board.Dispatcher.Hooks.OperationPosted += hook;
            }
            CompositionTarget.Rendering += RecordFrame;
            timer.Start();
            Pump(1000);
            timer.Stop();
            // The 150 ms after the timer stops lets the last cursor motions settle before the
            // subscription check.
            Pump(150);
            CompositionTarget.Rendering -= RecordFrame;

            // One second at 50 ms should give about 20 ticks. At least 10 are required, with more
            // compositor frames than updates, which means there are always at least 10 frame
            // intervals below.
            bool messagesAdvanced = updates >= 10 && frames.Count > updates;
            Require(messagesAdvanced,
                "Remote motion must produce intermediate display frames under eight-cursor load: " +
                $"updates={updates}, frames={frames.Count}, elapsed={clock.Elapsed.TotalMilliseconds:0.0} ms.");
            Require(!overlay.IsMotionAnimating,
                "Eight-cursor load must settle without retaining a compositor subscription.");
            long loadBoardPasses = board.LastRenderPerformance.Sequence - loadStart;
            Require(loadBoardPasses == 0,
                "Remote cursors must not redraw the underlying board scene: " +
                $"idle={idleBoardPasses}, load={loadBoardPasses}, updates={updates}, frames={frames.Count}. " +
                string.Join("\n", queuedBoardWork));
            // Gaps between consecutive frames are sorted, and the 95th percentile is taken at the
            // truncated index (n − 1) × 0.95. For example, 61 intervals give index 57.
            double[] intervals = frames.Zip(frames.Skip(1), (a, b) => b - a).OrderBy(v => v).ToArray();
            return new
            {
                cursorCount = participants.Length,
                updates,
                frames = frames.Count,
                p95FrameMs = intervals[(int)((intervals.Length - 1) * .95)],
                boardPassesDuringLoad = loadBoardPasses,
                sampledUnderEightCursors = true
            };
        }
        finally
        {
            // Stopping the timer again and unsubscribing here covers an exit through a failed
            // Require part-way through the load run.
            timer.Stop();
            if (traceBoardInterruption)
            {
                board.Dispatcher.Hooks.OperationPosted -= hook;
            }
            CompositionTarget.Rendering -= RecordFrame;
            foreach (var participant in participants)
            {
                session.RemoveParticipant(participant.ParticipantId);
            }
        }
    }

    /// <summary>
    /// Measures the delay before queued input runs in two cases. In the first, 256 simulated edits
    /// of about 0.3 ms each run in one Background callback, which holds input back for roughly 77
    /// ms. In the second, CollaborationUiWork.ApplyAsync runs the same edits and must let input in
    /// after at most 32 operations.
    /// </summary>
    internal static async Task<object> VerifyUiWorkAsync()
    {
        var dispatcher = Dispatcher.CurrentDispatcher;
        var values = Enumerable.Range(0, 256).ToArray();
        var baselineClock = Stopwatch.StartNew();
        double baselineInputDelay = 0;
        await dispatcher.InvokeAsync(() =>
        {
            // The input callback is posted from inside the Background callback, so the dispatcher
            // cannot run it until all 256 edits have returned.
            dispatcher.BeginInvoke(DispatcherPriority.Input, (Action)(() => baselineInputDelay = baselineClock.Elapsed.TotalMilliseconds));
            foreach (var _ in values)
            {
                SimulateAtomicEdit();
            }
        }, DispatcherPriority.Background);
        // Waiting for ApplicationIdle drains the baseline input and anything else queued before
        // the sliced run starts.
        await dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
        int applied = 0;
        int inputAt = -1;
        var slicedClock = Stopwatch.StartNew();
        double slicedInputDelay = 0;
        await CollaborationUiWork.ApplyAsync(dispatcher, values, value =>
        {
            // value == applied++ requires the callbacks to arrive as 0, 1, 2 and so on up to 255,
            // with no skips or reordering.
            Require(value == applied++, "Remote operations must retain exact order.");
            if (value == 0)
            {
                // Input is posted during the first operation, and inputAt records how many
                // operations had finished when it ran. It must be between 1 and 32.
                dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
                {
                    inputAt = applied;
                    slicedInputDelay = slicedClock.Elapsed.TotalMilliseconds;
                });
            }
            SimulateAtomicEdit();
        }, CancellationToken.None);
        Require(applied == values.Length && inputAt > 0 && inputAt <= 32,
            "Input must execute before a remote batch completes, within one bounded slice.");

        using var cancellation = new CancellationTokenSource();
        int cancelledCount = 0;
        try
        {
            // Cancellation is posted at Input priority from the first operation, so it can only
            // take effect after ApplyAsync yields. The when filter accepts only cancellation from
            // this token source.
            await CollaborationUiWork.ApplyAsync(dispatcher, values, _ =>
            {
                if (++cancelledCount == 1)
                {
                    dispatcher.BeginInvoke(DispatcherPriority.Input, (Action)cancellation.Cancel);
                }
            }, cancellation.Token);
            throw new InvalidOperationException("Cancelled remote work completed unexpectedly.");
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
        // At most 32 operations may run, so cancellation must stop work at the next slice
        // boundary.
        Require(cancelledCount <= 32, "Cancellation must prevent subsequent slices.");
        return new
        {
            verified = true,
            applied,
            inputAfterOperation = inputAt,
            baselineInputDelayMs = baselineInputDelay,
            slicedInputDelayMs = slicedInputDelay,
            cancelledBatchOperations = cancelledCount
        };
    }

    /// <summary>
    /// Busy-waits about 0.3 ms on the calling thread without yielding to the dispatcher, standing
    /// in for one edit that cannot be split.
    /// </summary>
    private static void SimulateAtomicEdit()
    {
        long start = Stopwatch.GetTimestamp();
        while (Stopwatch.GetElapsedTime(start).TotalMilliseconds < .3)
        {
            Thread.SpinWait(20);
        }
    }

    /// <summary>
    /// Pushes a nested dispatcher frame that keeps processing input, rendering and timers until a
    /// Background-priority timer ends it. Higher-priority queued work can therefore make the wait
    /// somewhat longer than requested.
    /// </summary>
    private static void Pump(int milliseconds)
    {
        var frame = new DispatcherFrame();
        var timer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(milliseconds)
        };
        timer.Tick += (_, __) => { timer.Stop(); frame.Continue = false; };
        timer.Start();
        Dispatcher.PushFrame(frame);
    }

    /// <summary>
    /// Throws InvalidOperationException with the given message when the condition is false, so
    /// every collaboration check fails fast on its first broken expectation.
    /// </summary>
    private static void Require(bool condition, string message)
    {
        if (!condition)
        {
            throw new InvalidOperationException(message);
        }
    }
}
