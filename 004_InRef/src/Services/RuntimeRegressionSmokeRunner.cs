/*
 * Runs the application's runtime regression smoke checks from command-line flags and reports each
 * one as a PASS, FAIL or SKIP line. TryRunFromArgs and TryRunNoteLayoutFromArgs look for
 * case-insensitive flags. When one matches, they run a check set, print its entries and summary to
 * the console, and set a process exit code of 1 on any failure. Run executes the full list in
 * order through Check, which turns each thrown exception into a FAIL entry in a Report, then
 * mirrors the entries to AppLog and stores the report in LastReport. The private Run* methods
 * build bitmaps, temporary folders, caches or view models, call one subsystem, and throw when an
 * expectation fails. Fixtures that touch disk create a per-process, per-GUID folder under the temp
 * path and delete it in a finally block, ignoring cleanup errors.
 */
using System.Collections.Generic;
using System.Linq;
using InRef.Controls;
using InRef.Geom;
using InRef.Models.Auth;
using InRef.Models.Assets;
using InRef.Models.Licensing;
using InRef.Models;
using InRef.Services;
using InRef.Services.Auth;
using InRef.Services.Package;
using InRef.Systems.Diagnostics.Smoke;
using InRef.ViewModels;
using InRef.Windows;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using IOPath = System.IO.Path;

namespace InRef.Services
{
    /// <summary>
    /// Static runner with no instance state apart from LastReport. Every check runs on the calling
    /// thread, including those that build WPF controls or pump that thread's Dispatcher.
    /// </summary>
    public static class RuntimeRegressionSmokeRunner
    {
        /// <summary>
        /// Holds the report of the most recent Run call. It stays null until Run completes and is
        /// not updated by the flag branches that build their own Report instances.
        /// </summary>
        public static Report? LastReport { get; private set; }

        /// <summary>
        /// Scans args for the smoke flags in the order written and returns true once the first
        /// matching branch has run. exitCode is 0 for a run without failures and 1 when the branch
        /// recorded a failure or threw. It returns false, with exitCode left at 0, when none of the
        /// flags is present. Matching is ordinal and case-insensitive and ignores position, so a
        /// flag anywhere in args is enough.
        /// </summary>
        public static bool TryRunFromArgs(string[] args, out int exitCode)
        {
            // Assigned up front because every return path, including the no-match path, must set
            // the out parameter.
            exitCode = 0;

            // The navigation-cache flag runs a focused subset of the checks that Run also
            // contains, plus BoardLayout, which Run does not list.
            if (Array.Exists(
                args,
                arg => string.Equals(arg, "--board-navigation-cache-smoke", StringComparison.OrdinalIgnoreCase)))
            {
                // Each branch installs the development auth stubs before any check runs, so checks
                // that read AuthServiceRegistry find services to call.
                AuthServiceRegistry.ConfigureDevelopmentStubsForDiagnostics();
                // A fresh Report is built here, so this branch leaves LastReport untouched.
                var report = new Report();
                Check(report, "BoardNavigationRenderCache", BoardNavigationRenderCacheRegressionChecks.Run);
                Check(report, "BoardScenePresentation", BoardScenePresentationRegressionChecks.Run);
                Check(report, "BoardSelectionPopOut", BoardSelectionPopOutRegressionChecks.Run);
                Check(report, "BoardLayout", BoardLayoutRegressionChecks.Run);
                Check(report, "BoardNavigationBackground", BoardNavigationBackgroundRegressionChecks.Run);
                Check(report, "InspectorNavigation", InspectorNavigationRegressionChecks.Run);
                Check(report, "EditorAutomationPeers", EditorAutomationPeerRegressionChecks.Run);

                // Entries go to standard output in the order they were recorded, followed by the
                // one-line summary of pass, fail and skip counts.
                foreach (string entry in report.Entries)
                    Console.WriteLine(entry);
                Console.WriteLine(report.Summary);
                // A single FAIL entry is enough to make the exit code 1. SKIP entries do not
                // count.
                exitCode = report.HasFailures ? 1 : 0;
                return true;
            }

            // The mirroring and naming checks build and return their own Report, so this branch
            // only prints it and derives the exit code.
            if (Array.Exists(
                args,
                arg => string.Equals(arg, "--board-mirroring-smoke", StringComparison.OrdinalIgnoreCase)))
            {
                AuthServiceRegistry.ConfigureDevelopmentStubsForDiagnostics();
                Report report = BoardMirroringRegressionChecks.Run();
                foreach (string entry in report.Entries)
                    Console.WriteLine(entry);
                Console.WriteLine(report.Summary);
                exitCode = report.HasFailures ? 1 : 0;
                return true;
            }

            // Uses the same print-and-exit pattern as the mirroring branch, running the full
            // naming check set rather than the VerifyCoreNaming subset that Run includes.
            if (Array.Exists(
                args,
                arg => string.Equals(arg, "--board-item-naming-smoke", StringComparison.OrdinalIgnoreCase)))
            {
                AuthServiceRegistry.ConfigureDevelopmentStubsForDiagnostics();
                Report report = BoardItemNamingRegressionChecks.Run();
                foreach (string entry in report.Entries)
                    Console.WriteLine(entry);
                Console.WriteLine(report.Summary);
                exitCode = report.HasFailures ? 1 : 0;
                return true;
            }

            // Live sequential-drop check for real high-resolution originals. Kept separate from the
            // default smoke so an ordinary source checkout remains self-contained.
            if (Array.Exists(
                args,
                arg => string.Equals(arg, "--highres-sequential-drop-smoke", StringComparison.OrdinalIgnoreCase)))
            {
                // This branch has no Report, because RunHighResolutionSequentialDropSmoke signals
                // failure only by throwing. Success prints a single PASS line, and any exception
                // prints its full ToString text, stack trace included, to standard error.
                try
                {
                    AuthServiceRegistry.ConfigureDevelopmentStubsForDiagnostics();
                    RunHighResolutionSequentialDropSmoke(args);
                    Console.WriteLine("PASS: HighResolutionSequentialDropSmoke");
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("FAIL: HighResolutionSequentialDropSmoke · " + ex);
                    exitCode = 1;
                }
                return true;
            }

            // The general runtime smoke flag is tested last, so any earlier flag in the same args
            // takes precedence over it.
            if (!Array.Exists(args, arg => string.Equals(arg, "--runtime-regression-smoke", StringComparison.OrdinalIgnoreCase)))
                return false;

            AuthServiceRegistry.ConfigureDevelopmentStubsForDiagnostics();
            // Run also logs each entry to AppLog and sets LastReport. The console output below
            // comes in addition to that.
            Report runReport = Run();
            foreach (string entry in runReport.Entries)
                Console.WriteLine(entry);
            Console.WriteLine(runReport.Summary);
            exitCode = runReport.HasFailures ? 1 : 0;
            return true;
        }

        /// <summary>
        /// Separate entry point for the note layout flag alone. Unlike TryRunFromArgs it installs
        /// no auth stubs, since RunNoteAutoFitLayoutChecks calls no auth service. It returns false
        /// when the flag is absent, and true after running, with exitCode 1 if the check threw.
        /// </summary>
        public static bool TryRunNoteLayoutFromArgs(string[] args, out int exitCode)
        {
            exitCode = 0;
            if (!Array.Exists(args, arg => string.Equals(arg, "--note-layout-smoke", StringComparison.OrdinalIgnoreCase)))
                return false;

            try
            {
                RunNoteAutoFitLayoutChecks();
                Console.WriteLine("PASS: NoteAutoFitLayout");
            }
            catch (Exception ex)
            {
                // Prints the whole exception rather than only its message, unlike Check, which
                // keeps only ex.Message.
                Console.Error.WriteLine($"FAIL: NoteAutoFitLayout - {ex}");
                exitCode = 1;
            }

            return true;
        }

        /// <summary>
        /// Runs every registered check in the listed order and returns the filled Report. A failing
        /// check does not stop the list: Check catches the exception and the next check runs.
        /// </summary>
        public static Report Run()
        {
            var report = new Report();

            Check(report, "OutlinerFolderRegressionChecks", () => OutlinerFolderRegressionChecks.RunSelfTestsOnce());
            Check(report, "OutlinerSearchRegressionChecks", OutlinerSearchRegressionChecks.Run);
            Check(report, "ViewBookmarkRegressionChecks", ViewBookmarkRegressionChecks.Run);
            Check(report, "GroupSegmentationSelfTests", () => GroupSegmentationSelfTests.RunOnce());
            Check(report, "BoardContextMenuResolver", BoardContextMenuRegressionChecks.Run);
            Check(report, "BoardInputPolicy", BoardInputPolicyRegressionChecks.Run);
            Check(report, "EditorAutomationPeers", EditorAutomationPeerRegressionChecks.Run);
            Check(report, "EditorStatusBar", EditorStatusBarRegressionChecks.Run);
            Check(report, "UserColorSwatches", UserColorSwatchRegressionChecks.Run);
            // Fixtures private to this class are mixed with checks defined elsewhere. Both kinds
            // are plain Action delegates that pass by returning and fail by throwing.
            Check(report, "InlineTextEditorGeometry", RunInlineTextEditorGeometryChecks);
            Check(report, "NoteAutoFitLayout", RunNoteAutoFitLayoutChecks);
            Check(report, "BoardItemNaming", BoardItemNamingRegressionChecks.VerifyCoreNaming);
            Check(report, "PenHighlighterSmartSizing", RunPenHighlighterSmartSizingChecks);
            // These three checks read AuthServiceRegistry. If the registry holds no service, for
            // example because the development stubs were not installed, they throw and are
            // recorded as FAIL entries.
            Check(report, "AuthStubRoundTrip", RunAuthRoundTrip);
            Check(report, "LicensingSnapshotRoundTrip", RunLicensingRoundTrip);
            Check(report, "FeatureGateSnapshot", RunFeatureGateSnapshot);
            Check(report, "ReleaseSafety", ReleaseSafetyRegressionChecks.Run);
            Check(report, "GeneratedArtifactPaths", GeneratedArtifactPathsRegressionChecks.Run);
            // The asynchronous checks are blocked on with GetAwaiter().GetResult(), so an
            // exception from the task surfaces as itself rather than wrapped in
            // AggregateException, and Check records its own message.
            Check(report, "NetworkTestAssetStore", () => NetworkTestAssetStoreRegressionChecks.RunAsync().GetAwaiter().GetResult());
            Check(report, "InRefWebAssetStore", () => InRefWebAssetStoreRegressionChecks.RunAsync().GetAwaiter().GetResult());
            Check(report, "AdaptivePreviewCache", RunAdaptivePreviewCache);
            Check(report, "ImageViewportDecodeBudget", ImageViewportDecodeBudgetRegressionChecks.Run);
            Check(report, "StreamingHotPath", StreamingHotPathRegressionChecks.Run);
            Check(report, "OverviewAdmission", BoardCanvas.RunOverviewAdmissionRegressionChecks);
            Check(report, "BoardPresentationGate", BoardPerformanceHarness.RunPresentationGateRegressionChecks);
            Check(report, "NavigationFrameBudget", NavigationFrameBudgetRegressionChecks.Run);
            Check(report, "BoardNavigationRenderCache", BoardNavigationRenderCacheRegressionChecks.Run);
            Check(report, "BoardScenePresentation", BoardScenePresentationRegressionChecks.Run);
            Check(report, "BoardSelectionPopOut", BoardSelectionPopOutRegressionChecks.Run);
            Check(report, "BoardNavigationBackground", BoardNavigationBackgroundRegressionChecks.Run);
            Check(report, "InspectorNavigation", InspectorNavigationRegressionChecks.Run);
            Check(report, "LargeJpegDownsamplePolicy", RunLargeJpegDownsamplePolicyChecks);
            Check(report, "EmbeddedJpegThumbnailFastPath", RunEmbeddedJpegThumbnailFastPathChecks);
            Check(report, "OrientedNativeDecodeSizing", RunOrientedNativeDecodeSizingChecks);
            Check(report, "HighResolutionPyramidPlanning", RunHighResolutionPyramidPlanningChecks);
            Check(report, "CanonicalPreviewRetention", RunCanonicalPreviewRetentionChecks);
            Check(report, "DeferredImagePackageStreaming", RunDeferredImagePackageStreamingChecks);
            Check(report, "DiskCachePathSafety", DiskCacheManagerRegressionChecks.Run);
            Check(report, "DiskCacheActivePyramidLease", DiskCacheManagerRegressionChecks.RunActivePyramidLeaseEviction);
            Check(report, "RotatedImageTileCulling", RunRotatedImageTileCullingChecks);
            Check(report, "TilePyramidSourceIdentity", RunTilePyramidSourceIdentityChecks);
            Check(report, "ImageStreamingMissingBootstrapRecovery", RunMissingBootstrapRecoveryChecks);
            Check(report, "SessionImportLifecycle", SessionImportDirectoryLifecycleRegressionChecks.Run);
            Check(report, "EncryptedMediaSessionLifecycle", EncryptedMediaSessionDirectoryPolicyRegressionChecks.Run);
            Check(report, "FailurePreviewRecognition", RunFailurePreviewRecognition);
            Check(report, "MonitorSceneCells", RunMonitorSceneCellChecks);
            Check(report, "RetainedPanBackdrop", RunRetainedPanBackdropChecks);
            Check(report, "SelectedPanSnapshot", LocalIdleRegressionChecks.RunPanSnapshot);
            Check(report, "TransformHistoryFastPath", RunTransformHistoryFastPathChecks);
            Check(report, "HistoryFailureAtomicity", HistoryFailureAtomicityRegressionChecks.Run);
            Check(report, "EntryWindowResponsiveSizing", RunEntryWindowResponsiveSizingChecks);
            // The required package write audit type is checked by name through EnsureTypePresent,
            // so its absence is a FAIL. The two optional security types below produce SKIP entries
            // instead.
            Check(report, "PackageWriteAuditAvailability", EnsureTypePresent("InRef.Services.Package.InRefPackageWriteAuditService"));
            Check(report, "PackageMaintenancePolicy", PackageMaintenancePolicyRegressionChecks.Run);
            Check(report, "PackageCacheLifecycle", PackageCacheLifecycleRegressionChecks.Run);
            // CheckOptionalType records straight into the report without going through Check,
            // because a missing optional type is not treated as an error.
            CheckOptionalType(report, "BoardSecurityFoundation", "InRef.ViewModels.BoardSecurityState");
            CheckOptionalType(report, "BoardSecurityDocument", "InRef.Models.BoardSecuritySettingsDocument");

            // Each entry is mirrored to AppLog at a level chosen by its prefix: FAIL as error,
            // SKIP as trace, and anything else as info. The prefixes are the ones written by
            // Report.AddPass, AddFail and AddSkip, so changing them there would send entries to
            // the wrong level here.
            foreach (string entry in report.Entries)
            {
                if (entry.StartsWith("FAIL:", StringComparison.Ordinal))
                    AppLog.Error("Regression", entry);
                else if (entry.StartsWith("SKIP:", StringComparison.Ordinal))
                    AppLog.Trace("Regression", entry);
                else
                    AppLog.Info("Regression", entry);
            }

            AppLog.Info("Regression", report.Summary);
            // Published only after logging, so LastReport holds a finished report.
            LastReport = report;
            return report;
        }

        /// <summary>
        /// Runs one check and records PASS when it returns, or FAIL with the exception message when
        /// it throws. Every exception type is caught, so one failing check never aborts the run.
        /// Only the message is kept; the stack trace is not recorded.
        /// </summary>
        private static void Check(Report report, string name, Action test)
        {
            try
            {
                test();
                report.AddPass(name);
            }
            catch (Exception ex)
            {
                report.AddFail(name, ex.Message);
            }
        }

        /// <summary>
        /// Looks the type up by full name in the assembly that contains App. With throwOnError
        /// false, a missing type returns null instead of throwing. A present type passes with its
        /// name as the note.
        /// </summary>
        private static void CheckOptionalType(Report report, string name, string typeName)
        {
            Type? type = typeof(App).Assembly.GetType(typeName, throwOnError: false);
            if (type != null)
                report.AddPass(name, typeName);
            else
                report.AddSkip(name, "optional branch feature not present");
        }

        /// <summary>
        /// Returns a deferred action instead of checking at once. The lookup then runs inside
        /// Check's try block, and a missing type becomes a FAIL entry naming the required type.
        /// </summary>
        private static Action EnsureTypePresent(string typeName)
        {
            return () =>
            {
                Type? type = typeof(App).Assembly.GetType(typeName, throwOnError: false);
                if (type == null)
                    throw new InvalidOperationException("Required type missing: " + typeName);
            };
        }

        /// <summary>
        /// Exercises preview-tier lookups on a 64 MiB UnifiedBitmapCache. With a 64 x 64 preview
        /// cached, TryGetPreviewAtLeast called with 128 and 512 must miss, because that tier is
        /// smaller than the 128 asked for. TryGetBestPreview must still hand back the same 64-pixel
        /// tier as a fallback. A second image 300 pixels wide, cached under another id, must be
        /// returned when the upper argument is exactly 300.
        /// </summary>
        private static void RunAdaptivePreviewCache()
        {
            var cache = new UnifiedBitmapCache(64L * 1024L * 1024L);
            // At 4 bytes per Bgra32 pixel, 64 x 64 pixels take 16,384 bytes with a row stride of
            // 64 * 4 = 256 bytes. Only the size matters to the cache, not the pixel values.
            var pixels = new byte[64 * 64 * 4];
            BitmapSource preview = BitmapSource.Create(64, 64, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, pixels, 64 * 4);
            // Frozen so the bitmap is read-only and can be read from any thread once it sits in
            // the cache.
            preview.Freeze();
            var previewKey = new UnifiedBitmapCache.Key(UnifiedBitmapCache.Kind.Preview, "preview-cache-smoke", 64, 0, 0);
            cache.Add(previewKey, preview);
            if (cache.TryGetPreviewAtLeast("preview-cache-smoke", 128, 512, out _))
                throw new InvalidOperationException("A smaller preview incorrectly suppressed a higher-detail decode.");
            if (!cache.TryGetBestPreview("preview-cache-smoke", 128, 512, out BitmapSource? fallback) || fallback.PixelWidth != 64)
                throw new InvalidOperationException("The preview fallback tier was not reused.");

            // A non-power-of-two terminal preview tier must remain reusable for its own width.
            var terminalPixels = new byte[300 * 1 * 4];
            // A 300 x 1 strip keeps the fixture tiny while giving a width that is not a power of
            // two.
            BitmapSource terminalPreview = BitmapSource.Create(
                300,
                1,
                96,
                96,
                System.Windows.Media.PixelFormats.Bgra32,
                null,
                terminalPixels,
                300 * 4);
            terminalPreview.Freeze();
            cache.Add(
                new UnifiedBitmapCache.Key(UnifiedBitmapCache.Kind.Preview, "preview-cache-terminal-smoke", 300, 0, 0),
                terminalPreview);
            if (!cache.TryGetPreviewAtLeast(
                    "preview-cache-terminal-smoke",
                    128,
                    300,
                    out BitmapSource? terminalFallback) || terminalFallback.PixelWidth != 300)
                throw new InvalidOperationException("A cached non-power-of-two terminal preview tier was not reused.");
        }

        /// <summary>
        /// Pins WicDecode.ShouldPreferBoundedNativeDownsample with four cases. A 16,320 x 12,240
        /// JPEG (about 199.8 million pixels) decoded to 64 must take the bounded native route. A
        /// 5,712 x 4,284 JPEG (about 24.5 million pixels) at the same target must not. Neither a
        /// PNG of the large size nor the large JPEG requested at its full 16,320 width may take it.
        /// </summary>
        private static void RunLargeJpegDownsamplePolicyChecks()
        {
            const string camera = "camera.jpg";
            if (!WicDecode.ShouldPreferBoundedNativeDownsample(camera, 16320, 12240, 64))
                throw new InvalidOperationException("A 200 MP JPEG thumbnail did not select bounded native downsampling.");

            if (WicDecode.ShouldPreferBoundedNativeDownsample("ordinary.jpg", 5712, 4284, 64))
                throw new InvalidOperationException("An ordinary 24.5 MP JPEG unnecessarily bypassed WIC.");

            if (WicDecode.ShouldPreferBoundedNativeDownsample("camera.png", 16320, 12240, 64)
                || WicDecode.ShouldPreferBoundedNativeDownsample(camera, 16320, 12240, 16320))
                throw new InvalidOperationException("The bounded JPEG route admitted a non-JPEG or full-size decode.");
        }

        /// <summary>
        /// Live end-to-end run against real camera-sized JPEGs. It adds three tiled originals,
        /// checks that board snapshots carry no original bytes, waits for background package
        /// preparation, and validates a real pyramid bootstrap. It then saves the package on a
        /// worker thread while a fourth image is added on the UI thread. Any failed expectation
        /// throws; timings are printed only when everything has passed.
        /// </summary>
        private static void RunHighResolutionSequentialDropSmoke(string[] args)
        {
            // --source-dir takes the following argument as the folder. Without it a fixed local
            // folder is used, and a folder that does not exist fails the run immediately.
            string sourceDirectory = GetArgumentValue(args, "--source-dir") ?? @"D:\Ref_Photos";
            if (!Directory.Exists(sourceDirectory))
                throw new DirectoryNotFoundException("High-resolution source directory was not found: " + sourceDirectory);

            // Only top-level .jpg files of at least 20 MiB (20,971,520 bytes) qualify. They are
            // sorted by name, ignoring case, so repeated runs pick the same four files.
            string[] sources = new DirectoryInfo(sourceDirectory)
                .EnumerateFiles("*.jpg", SearchOption.TopDirectoryOnly)
                .Where(file => file.Exists && file.Length >= 20L * 1024L * 1024L)
                .OrderBy(file => file.Name, StringComparer.OrdinalIgnoreCase)
                .Take(4)
                .Select(file => file.FullName)
                .ToArray();
            if (sources.Length < 4)
                throw new InvalidOperationException("Four JPEG sources of at least 20 MiB are required for the high-resolution smoke run.");

            // A per-process, per-GUID folder under the temp path keeps concurrent or repeated runs
            // from sharing a package or cache.
            string fixtureRoot = System.IO.Path.Combine(
                System.IO.Path.GetTempPath(),
                "InRef-HighResolutionSequentialDrop",
                Environment.ProcessId + "-" + Guid.NewGuid().ToString("N"));
            string packagePath = System.IO.Path.Combine(fixtureRoot, "sequential-highres.inref");
            Directory.CreateDirectory(fixtureRoot);

            // The auto-save preference is global. Its value is saved here, switched off for the
            // run, and restored in finally even when a check throws.
            bool previousAutoSave = UserPreferencesService.Current.AutoSaveEnabled;
            MainViewModel? viewModel = null;
            try
            {
                UserPreferencesService.Current.AutoSaveEnabled = false;
                // Starts a view model with startup recovery suppressed and an initial board. The
                // count check after the loop requires that board to end up holding exactly the
                // three added items.
                viewModel = new MainViewModel(suppressStartupRecovery: true, createInitialBoard: true);

                var immediateImportItems = new List<ImageItemViewModel>();
                var immediateImportInitializationMs = new List<double>();
                // Items are placed 20,000 world units apart on the x axis: 0, 20,000 and 40,000
                // here, and 60,000 for the fourth.
                for (int index = 0; index < 3; index++)
                {
                    var timing = Stopwatch.StartNew();
                    ImageItemViewModel item = viewModel.AddImage(sources[index], new System.Windows.Point(index * 20000d, 0d), null);
                    timing.Stop();
                    immediateImportInitializationMs.Add(timing.Elapsed.TotalMilliseconds);
                    immediateImportItems.Add(item);

                    // Admission requires a long side of at least 16,000 pixels, a short side of at
                    // least 10,000, and a tiled item, so a smaller file fails here instead of
                    // running through the ordinary path.
                    if (Math.Max(item.PixelWidth, item.PixelHeight) < 16000
                        || Math.Min(item.PixelWidth, item.PixelHeight) < 10000
                        || !item.UseTiles)
                    {
                        throw new InvalidOperationException(
                            $"'{System.IO.Path.GetFileName(sources[index])}' was not admitted as an " +
                            $"ultra-high-resolution tiled image ({item.PixelWidth} x {item.PixelHeight}).");
                    }

                    // Requests preview-only content with a forced width of 64 for a viewport built
                    // from the item's bounds. The counter check after the loop requires that none
                    // of these requests leaves an expensive preview bitmap pending.
                    item.RequestContent(
                        viewModel.Streamer,
                        viewModel.VideoThumbnails,
                        new ViewportState(item.WorldBounds, 0.05),
                        viewModel.Board.Settings,
                        priority: 1,
                        forcedPreviewWidth: 64,
                        previewOnly: true);
                }

                // Requiring three distinct ids catches an add that reuses or replaces an earlier
                // item.
                if (viewModel.Board.Items.Count != 3
                    || immediateImportItems.Select(item => item.Id).Distinct().Count() != 3)
                    throw new InvalidOperationException("Sequential image additions did not create three distinct board items.");

                if (viewModel.Streamer.PendingExpensivePreviewBitmapCount != 0)
                    throw new InvalidOperationException(
                        "A 200 MP original was queued as a board thumbnail while its compact preview was being prepared.");

                // This first snapshot is taken before background preparation can finish. It
                // exercises the state where images are not yet packed and must be kept as absolute
                // recovery paths.
                var immediateCapture = Stopwatch.StartNew();
                BoardDocument immediateSnapshot = CaptureReadyOnlyPackageDocument(viewModel, packagePath);
                immediateCapture.Stop();
                AssertReadyOnlySnapshotIsMemoryBounded(immediateSnapshot, expectedItemCount: 3);

                // Polls, pumping the dispatcher every 10 ms, until each item's packed stamp equals
                // its source stamp and its packed content hash is 64 characters long. Thirty
                // seconds without that is a timeout.
                var readinessWait = Stopwatch.StartNew();
                while (immediateImportItems.Any(item =>
                    item.PackedSourceStamp != item.SourceStamp || item.PackedContentHash.Length != 64))
                {
                    if (readinessWait.Elapsed > TimeSpan.FromSeconds(30))
                        throw new TimeoutException("High-resolution background package preparation did not finish within 30 seconds.");
                    PumpDispatcher(TimeSpan.FromMilliseconds(10));
                }
                readinessWait.Stop();

                // After preparation, each item's preferred preview source must be a materialized
                // preview file that exists and is not the original's path.
                foreach (ImageItemViewModel item in immediateImportItems)
                {
                    string? previewPath = item.PackedPreviewMaterializedPath;
                    if (string.IsNullOrWhiteSpace(previewPath)
                        || !File.Exists(previewPath)
                        || string.Equals(previewPath, item.Path, StringComparison.OrdinalIgnoreCase)
                        || !string.Equals(item.GetPreferredPreviewSource(), previewPath, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidOperationException(
                            "'" + System.IO.Path.GetFileName(item.Path) +
                            "' did not switch its live board source to the prepared compact preview.");
                    }

                    // Decoding the prepared preview at width 64 must give a real bitmap whose
                    // width is positive and no larger than the board's PreviewDecodeWidth setting.
                    BitmapSource? decodedPreview = WicDecode.DecodeToWidthAsync(previewPath, 64, CancellationToken.None)
                        .GetAwaiter()
                        .GetResult();
                    if (WicDecode.IsFailurePlaceholder(decodedPreview)
                        || decodedPreview.PixelWidth <= 0
                        || decodedPreview.PixelWidth > viewModel.Board.Settings.PreviewDecodeWidth)
                    {
                        throw new InvalidDataException(
                            "'" + System.IO.Path.GetFileName(item.Path) + "' materialized an invalid compact preview.");
                    }
                }

                // Picks the first source whose pixel size is taller than wide, falling back to the
                // first source. ReadPixelSize is called file by file until a match is found.
                string highResolutionSource = sources.FirstOrDefault(path =>
                {
                    var size = WicDecode.ReadPixelSize(path);
                    return size.Height > size.Width;
                }) ?? sources[0];
                var pyramidTiming = Stopwatch.StartNew();
                AssertRealHighResolutionPyramid(highResolutionSource, fixtureRoot);
                pyramidTiming.Stop();

                // The second snapshot runs after preparation, when images are expected as packed
                // assets that point at files rather than carrying bytes.
                var readyCapture = Stopwatch.StartNew();
                BoardDocument readyDocument = CaptureReadyOnlyPackageDocument(viewModel, packagePath);
                readyCapture.Stop();
                AssertReadyOnlySnapshotIsMemoryBounded(readyDocument, expectedItemCount: 3);

                // Exactly three image assets, none holding transient encoded bytes, means each
                // prepared original is streamed from its file during the write.
                PackedAssetRecord[] imageAssets = readyDocument.PackedAssets
                    .Where(asset => asset.Kind == PackedAssetKind.Image)
                    .ToArray();
                if (imageAssets.Length != 3 || imageAssets.Any(asset => asset.TransientEncodedBytes != null))
                    throw new InvalidOperationException("Prepared high-resolution originals were not represented as three deferred file streams.");

                var writeTiming = Stopwatch.StartNew();
                // The save runs on a thread-pool thread so the UI thread can add the fourth image
                // and pump the dispatcher meanwhile. The document was captured before the fourth
                // add, so it describes three images.
                Task writeTask = Task.Run(() => InRefProjectFormat.Save(
                    packagePath,
                    readyDocument,
                    new InRefPackageWriteOptions
                    {
                        SaveKind = InRefPackageSaveKind.Full,
                        PreserveExistingBlobs = true
                    }));

                // Add the fourth original on the UI thread while the package writer is active.
                var fourthImport = Stopwatch.StartNew();
                ImageItemViewModel fourthItem = viewModel.AddImage(sources[3], new System.Windows.Point(60000d, 0d), null);
                fourthImport.Stop();
                // The fourth item must pass the same size and tiling rules as the first three
                // while the writer is still running.
                if (viewModel.Board.Items.Count != 4
                    || Math.Max(fourthItem.PixelWidth, fourthItem.PixelHeight) < 16000
                    || !fourthItem.UseTiles)
                {
                    throw new InvalidOperationException("The fourth ultra-high-resolution image was not accepted while the package writer was active.");
                }

                // Measures UI responsiveness during the write. Each pass pumps the dispatcher for
                // one 10 ms timer tick and keeps the longest elapsed time between passes, so a
                // value well above 10 ms shows how long the pump was held up.
                var heartbeat = Stopwatch.StartNew();
                TimeSpan lastHeartbeat = heartbeat.Elapsed;
                double maximumHeartbeatGapMs = 0;
                while (!writeTask.IsCompleted)
                {
                    PumpDispatcher(TimeSpan.FromMilliseconds(10));
                    TimeSpan currentHeartbeat = heartbeat.Elapsed;
                    maximumHeartbeatGapMs = Math.Max(
                        maximumHeartbeatGapMs,
                        (currentHeartbeat - lastHeartbeat).TotalMilliseconds);
                    lastHeartbeat = currentHeartbeat;
                }
                // Rethrows any exception from the background save once the loop has seen the task
                // complete.
                writeTask.GetAwaiter().GetResult();
                writeTiming.Stop();

                // Full validation with blob hashes verified. Any error fails the run with the
                // validator's summary text in the message.
                InRefPackageValidationReport validation = InRefPackageValidator.Validate(packagePath, verifyBlobHashes: true);
                if (validation.HasErrors)
                    throw new InvalidDataException("The streamed high-resolution package failed blob-hash validation: " + validation.BuildSummaryText(40));

                // Timing output is printed only after every check above has passed.
                Console.WriteLine("High-resolution sources:");
                foreach (string source in sources)
                    Console.WriteLine("  " + source);
                Console.WriteLine("Add latency ms (first three): " + string.Join(", ", immediateImportInitializationMs.Select(value => value.ToString("F1"))));
                Console.WriteLine($"Immediate ready-only snapshot: {immediateCapture.Elapsed.TotalMilliseconds:F1} ms");
                Console.WriteLine($"Background preparation (three images): {readinessWait.Elapsed.TotalSeconds:F2} s");
                Console.WriteLine($"Real high-resolution pyramid bootstrap: {pyramidTiming.Elapsed.TotalSeconds:F2} s ({System.IO.Path.GetFileName(highResolutionSource)})");
                Console.WriteLine($"Prepared ready-only snapshot: {readyCapture.Elapsed.TotalMilliseconds:F1} ms");
                Console.WriteLine($"Fourth add during writer: {fourthImport.Elapsed.TotalMilliseconds:F1} ms");
                Console.WriteLine($"Package stream/write: {writeTiming.Elapsed.TotalSeconds:F2} s");
                Console.WriteLine($"Maximum dispatcher heartbeat gap during writer: {maximumHeartbeatGapMs:F1} ms");
                Console.WriteLine($"Validated package size: {new FileInfo(packagePath).Length:N0} bytes");
            }
            finally
            {
                // Cleanup runs whether the run passed or failed. Disposal errors are swallowed so
                // they cannot hide the exception already in flight. The preference is restored,
                // the package is invalidated in InRefPackageMediaSource before its folder is
                // deleted, and a failed delete is ignored.
                try
                {
                    viewModel?.Dispose();
                }
                catch
                {
                }

                UserPreferencesService.Current.AutoSaveEnabled = previousAutoSave;
                InRefPackageMediaSource.InvalidatePackage(packagePath);
                try
                {
                    if (Directory.Exists(fixtureRoot))
                        Directory.Delete(fixtureRoot, recursive: true);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Builds a real tile pyramid for one source in a fixture cache and checks its first level.
        /// An ImageStreamingManager with one worker is bound to the current dispatcher,
        /// EnsurePyramidAsync is started without awaiting, and the dispatcher is pumped until no
        /// pyramid job is pending or 30 seconds pass. The published manifest must match the
        /// orientation-aware source size and must have been raised on the UI dispatcher. Its first
        /// level must be D16, available in the store and ready in the manager.
        /// </summary>
        private static void AssertRealHighResolutionPyramid(string sourcePath, string fixtureRoot)
        {
            string previewSeedRoot = System.IO.Path.Combine(fixtureRoot, "real-pyramid-cache");
            var sourceInfo = new FileInfo(sourcePath);
            // The stamp of last-write ticks and length ties the pyramid to this exact file state.
            var fileStamp = new FileStamp(sourceInfo.LastWriteTimeUtc.Ticks, sourceInfo.Length);
            var size = WicDecode.ReadPixelSize(sourcePath);

            // A budget of long.MaxValue keeps disk-cache eviction out of this check.
            using var diskCache = new DiskCacheManager(
                previewSeedRoot, long.MaxValue);
            var store = new TilePyramidStore(previewSeedRoot, diskCache);
            var uiDispatcher = Dispatcher.CurrentDispatcher;
            var seedItem = new ImageItemViewModel(
                sourcePath,
                fileStamp,
                size.Width,
                size.Height,
                useTiles: true);
            bool manifestPublishedOnUi = false;
            // Records whether the thread that raised the Manifest change had dispatcher access. A
            // later publication overwrites an earlier result.
            seedItem.PropertyChanged += (_, args) =>
            {
                if (args.PropertyName == nameof(ImageItemViewModel.Manifest)
                    && seedItem.Manifest != null)
                    manifestPublishedOnUi = uiDispatcher.CheckAccess();
            };

            using var streamer = new ImageStreamingManager(
                new UnifiedBitmapCache(budgetBytes: 128L * 1024L * 1024L),
                store,
                diskCache,
                workerCount: 1,
                uiDispatcher);

            // The tile size 256 passed here is the one the tile geometry checks below assume.
            streamer.EnsurePyramidAsync(seedItem, sourcePath, 256, 1024, 8192);
            var wait = Stopwatch.StartNew();
            while (streamer.PendingPyramidCount > 0 && wait.Elapsed < TimeSpan.FromSeconds(30))
                PumpDispatcher(TimeSpan.FromMilliseconds(10));
            if (streamer.PendingPyramidCount > 0)
                throw new TimeoutException("The real high-resolution pyramid bootstrap did not finish within 30 seconds.");

            TilePyramidManifest manifest = seedItem.Manifest
                ?? throw new InvalidDataException("The real high-resolution pyramid job completed without publishing a manifest.");
            if (!manifestPublishedOnUi)
                throw new InvalidDataException("The real high-resolution pyramid manifest was not published on the UI dispatcher.");
            if (manifest.OriginalWidth != size.Width || manifest.OriginalHeight != size.Height)
                throw new InvalidDataException(
                    $"The real pyramid published {manifest.OriginalWidth} x {manifest.OriginalHeight}; " +
                    $"the orientation-aware source is {size.Width} x {size.Height}.");

            // The first level is treated as the bootstrap level and must be D16.
            TilePyramidManifest.Level bootstrap = manifest.Levels.FirstOrDefault()
                ?? throw new InvalidDataException("The real high-resolution pyramid had no bootstrap level.");
            if (bootstrap.Downscale != 16
                || !store.IsLevelAvailable(seedItem.PyramidId, bootstrap, 256)
                || !streamer.IsLevelReady(seedItem.PyramidId, bootstrap.Downscale))
                throw new InvalidDataException("The real high-resolution D16 bootstrap pack was not valid.");

            string pyramidId = seedItem.PyramidId;
            // Loads the top-left and bottom-right tiles of the bootstrap level, covering both a
            // full tile and the edge tile.
            BitmapSource? firstTile = store
                .LoadTileAsync(pyramidId, bootstrap.Downscale, 0, 0, CancellationToken.None)
                .GetAwaiter()
                .GetResult();
            BitmapSource? lastTile = store
                .LoadTileAsync(pyramidId, bootstrap.Downscale, bootstrap.TilesX - 1, bootstrap.TilesY - 1, CancellationToken.None)
                .GetAwaiter()
                .GetResult();
            // The last column and row hold whatever is left after the full 256-pixel tiles. For a
            // 12,240 x 16,320 source, D16 is 765 x 1,020 with 3 x 4 tiles, so the last tile is 765
            // - 512 = 253 by 1,020 - 768 = 252. The first tile is min(256, level size) on each
            // side.
            int expectedLastWidth = bootstrap.Width - ((bootstrap.TilesX - 1) * 256);
            int expectedLastHeight = bootstrap.Height - ((bootstrap.TilesY - 1) * 256);
            if (firstTile == null
                || lastTile == null
                || WicDecode.IsFailurePlaceholder(firstTile)
                || WicDecode.IsFailurePlaceholder(lastTile)
                || firstTile.PixelWidth != Math.Min(256, bootstrap.Width)
                || firstTile.PixelHeight != Math.Min(256, bootstrap.Height)
                || lastTile.PixelWidth != expectedLastWidth
                || lastTile.PixelHeight != expectedLastHeight)
                throw new InvalidDataException("The real high-resolution bootstrap tiles did not decode at their planned geometry.");
        }

        /// <summary>
        /// Returns the argument that follows the first case-insensitive match of name. It returns
        /// null when the name is absent, or when it is the final argument with nothing after it,
        /// because the bound index + 1 &lt; Count stops before the last element.
        /// </summary>
        private static string? GetArgumentValue(IReadOnlyList<string> args, string name)
        {
            for (int index = 0; index + 1 < args.Count; index++)
            {
                if (string.Equals(args[index], name, StringComparison.OrdinalIgnoreCase))
                    return args[index + 1];
            }
            return null;
        }

        /// <summary>
        /// Single picks the one non-public overload whose first parameter is a BoardViewModel and
        /// that has a readyOnlyExternalImages parameter, and throws if there are none or several.
        /// Arguments are matched by parameter name, so renaming those parameters in MainViewModel
        /// changes what is passed here.
        /// </summary>
        private static BoardDocument CaptureReadyOnlyPackageDocument(MainViewModel viewModel, string packagePath)
        {
            // Invokes MainViewModel.BuildDocumentForPath with the explicit package path and
            // ready-only external images, without writing a package.
            MethodInfo builder = typeof(MainViewModel).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic)
                .Single(candidate => candidate.Name == "BuildDocumentForPath"
                    && candidate.GetParameters().FirstOrDefault()?.ParameterType == typeof(BoardViewModel)
                    && candidate.GetParameters().Any(parameter => parameter.Name == "readyOnlyExternalImages"));
            // board and path get the live board and the fixture path, and forceAbsolutePaths and
            // readyOnlyExternalImages are set to true. Any other parameter receives its declared
            // default value.
            object?[] arguments = builder.GetParameters()
                .Select(parameter => parameter.Name switch
                {
                    "board" => (object?)viewModel.Board,
                    "path" => packagePath,
                    "forceAbsolutePaths" or "readyOnlyExternalImages" => true,
                    _ => parameter.DefaultValue
                })
                .ToArray();

            // A null or non-BoardDocument result becomes an InvalidDataException instead of
            // flowing on as null.
            return builder.Invoke(viewModel, arguments) as BoardDocument
                ?? throw new InvalidDataException("Ready-only package capture returned no document.");
        }

        /// <summary>
        /// A ready-only capture must hold the expected item count. No image asset may carry a
        /// non-empty original byte array, and each item without packed media must keep a fully
        /// qualified path for recovery. A null path is tested as an empty string, which does not
        /// count as qualified, so it fails.
        /// </summary>
        private static void AssertReadyOnlySnapshotIsMemoryBounded(BoardDocument document, int expectedItemCount)
        {
            if (document.Items.Count != expectedItemCount)
                throw new InvalidDataException($"Ready-only package capture retained {document.Items.Count} item(s), expected {expectedItemCount}.");

            if (document.PackedAssets.Any(asset =>
                asset.Kind == PackedAssetKind.Image
                && asset.TransientEncodedBytes is { Length: > 0 }))
                throw new InvalidDataException("Ready-only package capture retained an original image byte array.");

            foreach (BoardDocument.BoardItemDto item in document.Items)
            {
                if (item.PackedMedia == null && !IOPath.IsPathFullyQualified(item.Path ?? string.Empty))
                    throw new InvalidDataException("An unprepared image was not preserved as an absolute recovery path.");
            }
        }

        /// <summary>
        /// Runs the current thread's dispatcher in a nested frame for about one interval. A
        /// Background-priority timer fires once, stops, unsubscribes itself and ends the frame.
        /// Work queued at higher priority runs during the wait, which lets dispatcher-posted
        /// publications complete while callers poll. The caller is blocked until the tick.
        /// </summary>
        private static void PumpDispatcher(TimeSpan interval)
        {
            var frame = new DispatcherFrame();
            var timer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = interval
            };
            EventHandler? tick = null;
            // The handler detaches itself from Tick, so the timer keeps no reference to it once
            // the frame ends.
            tick = (_, _) =>
            {
                timer.Stop();
                timer.Tick -= tick;
                frame.Continue = false;
            };
            timer.Tick += tick;
            timer.Start();
            Dispatcher.PushFrame(frame);
        }

        /// <summary>
        /// Covers the deferred-original package path with a small 640 x 480 JPEG. It prepares and
        /// refreshes the packed preview, builds asset records without opening the source, saves the
        /// package and reads the blob back, and checks that a source changed between snapshot and
        /// write is rejected.
        /// </summary>
        private static void RunDeferredImagePackageStreamingChecks()
        {
            string fixtureRoot = IOPath.Combine(
                IOPath.GetTempPath(),
                "InRef-DeferredImagePackageStreaming",
                Environment.ProcessId + "-" + Guid.NewGuid().ToString("N"));
            string sourcePath = IOPath.Combine(fixtureRoot, "source.jpg");
            string packagePath = IOPath.Combine(fixtureRoot, "deferred.inref");
            string racedPackagePath = IOPath.Combine(fixtureRoot, "raced.inref");
            Directory.CreateDirectory(fixtureRoot);
            try
            {
                BitmapSource sourceBitmap = CreateSolidBgr24Bitmap(640, 480, 40, 116, 200);
                var encoder = new JpegBitmapEncoder { QualityLevel = 92 };
                encoder.Frames.Add(BitmapFrame.Create(sourceBitmap));
                // FileMode.CreateNew fails if the file already exists, which the fresh GUID folder
                // rules out.
                using (var output = new FileStream(sourcePath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    encoder.Save(output);

                FileStamp stamp = FileStamp.FromPath(sourcePath);
                var item = new ImageItemViewModel(sourcePath, stamp, 640, 480, false);
                var importService = new InRefImageImportService();
                // The first preparation passes no existing asset ids and a previews folder, so it
                // has to create ids and write the compact preview file. The same value, 128, is
                // passed to every preparation and record build in this fixture.
                InRefPackedImageInitialization initialization = importService.PreparePackedImageInitialization(
                    sourcePath, null, null, 128, CancellationToken.None, IOPath.Combine(fixtureRoot, "previews"));
                InRefImageImportService.ApplyPackedImageInitialization(item, initialization);
                string? livePreviewPath = item.PackedPreviewMaterializedPath;
                if (string.IsNullOrWhiteSpace(livePreviewPath) || !File.Exists(livePreviewPath))
                    throw new InvalidOperationException("Prepared image initialization did not materialize its live compact preview.");

                // The refresh passes the item's existing asset ids and no previews folder. The
                // live preview path from the first call must survive this second apply.
                InRefPackedImageInitialization refresh = importService.PreparePackedImageInitialization(
                    sourcePath, item.PackedAssetId, item.PackedPreviewAssetId, 128, CancellationToken.None, null);
                InRefImageImportService.ApplyPackedImageInitialization(item, refresh);
                if (!string.Equals(item.PackedPreviewMaterializedPath, livePreviewPath, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("A same-source metadata refresh discarded the live compact preview path.");

                List<PackedAssetRecord> records;
                // Holding the source open with FileShare.None makes any attempt by
                // BuildAssetRecords to open the file fail, so the records must come from the
                // item's path and stamp alone.
                using (new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.None))
                    records = importService.BuildAssetRecords(item, 128, true);

                PackedAssetRecord imageRecord = records.Single(record => record.Kind == PackedAssetKind.Image);
                // The image record must carry no bytes. Instead it keeps the source path,
                // last-write ticks and file size as hints for the writer to stream from.
                if (imageRecord.TransientEncodedBytes != null
                    || !string.Equals(imageRecord.SourcePathHint, sourcePath, StringComparison.OrdinalIgnoreCase)
                    || imageRecord.SourceLastWriteTicksHint != stamp.LastWriteTicks
                    || imageRecord.SourceFileSizeHint != stamp.FileSize)
                    throw new InvalidOperationException("The package snapshot retained or lost the deferred original source identity.");

                BoardDocument document = CreateDeferredImageDocument(item, records, packagePath);
                InRefProjectFormat.Save(
                    packagePath,
                    document,
                    new InRefPackageWriteOptions
                    {
                        SaveKind = InRefPackageSaveKind.Full,
                        PreserveExistingBlobs = true
                    });

                // Reloads the saved package and reads the image blob back. Equal length and equal
                // SHA-256 digests, compared with FixedTimeEquals, show a byte-for-byte round trip.
                PackedAssetRecord savedRecord = InRefProjectFormat.Load(packagePath).PackedAssets
                    .Single(record => record.Kind == PackedAssetKind.Image);
                byte[] packedBytes = InRefBlobStore.ReadBlob(packagePath, savedRecord);
                byte[] sourceBytes = File.ReadAllBytes(sourcePath);
                if (packedBytes.Length != sourceBytes.Length
                    || !CryptographicOperations.FixedTimeEquals(SHA256.HashData(packedBytes), SHA256.HashData(sourceBytes)))
                    throw new InvalidOperationException("The streamed original did not round-trip byte-for-byte.");

                // Records are built before the source changes. Appending one zero byte then
                // changes the file size, so the size hint no longer matches the file.
                List<PackedAssetRecord> racedRecords = importService.BuildAssetRecords(item, 128, true);
                using (var append = new FileStream(sourcePath, FileMode.Append, FileAccess.Write, FileShare.None))
                    append.WriteByte(0);

                bool rejected = false;
                // Only IOException or InvalidDataException counts as rejection. Any other
                // exception escapes to Check and is recorded as a failure.
                try
                {
                    InRefProjectFormat.Save(
                        racedPackagePath,
                        CreateDeferredImageDocument(item, racedRecords, racedPackagePath),
                        new InRefPackageWriteOptions
                        {
                            SaveKind = InRefPackageSaveKind.Full,
                            PreserveExistingBlobs = true
                        });
                }
                catch (Exception ex) when (ex is IOException || ex is InvalidDataException)
                {
                    rejected = true;
                }

                if (!rejected)
                    throw new InvalidOperationException("A source changed after snapshot was not rejected by the streaming writer.");
            }
            finally
            {
                InRefPackageMediaSource.InvalidatePackage(packagePath);
                InRefPackageMediaSource.InvalidatePackage(racedPackagePath);
                try
                {
                    if (Directory.Exists(fixtureRoot))
                        Directory.Delete(fixtureRoot, recursive: true);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Builds a one-item document that references the prepared asset ids, with the item's Kind
        /// set to 1. The preview id is filled in only when the record list contains a Preview
        /// record, so a preview is referenced only when one is written alongside it.
        /// </summary>
        private static BoardDocument CreateDeferredImageDocument(ImageItemViewModel item, List<PackedAssetRecord> records, string packagePath)
        {
            return new BoardDocument
            {
                FilePath = packagePath,
                PackedAssets = records,
                Items = new List<BoardDocument.BoardItemDto>
                {
                    new BoardDocument.BoardItemDto
                    {
                        Id = item.Id,
                        Kind = 1,
                        PackedMedia = new PackedBoardMediaRef
                        {
                            PackedAssetId = item.PackedAssetId,
                            PreviewAssetId = records.Any(record => record.Kind == PackedAssetKind.Preview)
                                ? item.PackedPreviewAssetId
                                : null
                        }
                    }
                }
            };
        }

        /// <summary>
        /// Builds a JPEG whose primary image is solid red at 320 x 240 and whose embedded thumbnail
        /// is solid blue at 80 x 60, then checks which one WicDecode.DecodeToWidthAsync uses. At
        /// width 64, no wider than the thumbnail, the result must be 64 x 48 and blue. At 96, wider
        /// than the thumbnail, it must be 96 x 72 and red, falling back to the primary image.
        /// </summary>
        private static void RunEmbeddedJpegThumbnailFastPathChecks()
        {
            string fixtureRoot = IOPath.Combine(
                IOPath.GetTempPath(),
                "InRef-EmbeddedJpegThumbnail",
                Environment.ProcessId + "-" + Guid.NewGuid().ToString("N"));
            string jpegPath = IOPath.Combine(fixtureRoot, "embedded-thumbnail.jpg");
            Directory.CreateDirectory(fixtureRoot);
            try
            {
                BitmapSource primary = CreateSolidBgr24Bitmap(320, 240, 8, 8, 240);
                BitmapSource thumbnail = CreateSolidBgr24Bitmap(80, 60, 240, 8, 8);
                var encoder = new JpegBitmapEncoder { QualityLevel = 95 };
                // BitmapFrame.Create with a thumbnail argument makes the encoder store the second
                // bitmap as the frame's embedded thumbnail.
                encoder.Frames.Add(BitmapFrame.Create(primary, thumbnail, null, null));
                using (var output = new FileStream(jpegPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    encoder.Save(output);

                // Reading the file back first confirms the encoder kept the 80 x 60 thumbnail. A
                // later colour mismatch then points at the decoder rather than at the fixture.
                using (var input = new FileStream(jpegPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    BitmapSource? embedded = BitmapDecoder.Create(
                        input,
                        BitmapCreateOptions.PreservePixelFormat,
                        BitmapCacheOption.OnLoad).Frames[0].Thumbnail;
                    if (embedded == null || embedded.PixelWidth != 80 || embedded.PixelHeight != 60)
                        throw new InvalidOperationException("The JPEG fixture did not retain its 80 x 60 embedded thumbnail.");
                }

                BitmapSource small = WicDecode.DecodeToWidthAsync(jpegPath, 64, CancellationToken.None).GetAwaiter().GetResult();
                var smallPixel = ReadBgraCenterPixel(small);
                // Each colour test needs a margin of more than 80 between channels. The fixture
                // colours (240 against 8) leave room for JPEG loss.
                if (small.PixelWidth != 64 || small.PixelHeight != 48 || smallPixel.Blue <= smallPixel.Red + 80)
                    throw new InvalidOperationException(
                        $"The 64px decode did not use the blue embedded thumbnail (size {small.PixelWidth} x {small.PixelHeight}, B={smallPixel.Blue}, R={smallPixel.Red}).");

                BitmapSource larger = WicDecode.DecodeToWidthAsync(jpegPath, 96, CancellationToken.None).GetAwaiter().GetResult();
                var largerPixel = ReadBgraCenterPixel(larger);
                if (larger.PixelWidth != 96 || larger.PixelHeight != 72 || largerPixel.Red <= largerPixel.Blue + 80)
                    throw new InvalidOperationException(
                        $"The 96px decode did not fall back to the red primary image (size {larger.PixelWidth} x {larger.PixelHeight}, B={largerPixel.Blue}, R={largerPixel.Red}).");
            }
            finally
            {
                try
                {
                    if (Directory.Exists(fixtureRoot))
                        Directory.Delete(fixtureRoot, recursive: true);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Builds a frozen solid-colour Bgr24 bitmap. Each pixel is three bytes in blue, green, red
        /// order, and the stride is exactly width * 3 with no row padding, so the fill loop can
        /// step through the whole buffer in threes. checked makes an oversized width or height
        /// throw OverflowException instead of wrapping.
        /// </summary>
        private static BitmapSource CreateSolidBgr24Bitmap(int width, int height, byte blue, byte green, byte red)
        {
            int stride = checked(width * 3);
            var pixels = new byte[checked(stride * height)];
            for (int index = 0; index < pixels.Length; index += 3)
            {
                pixels[index] = blue;
                pixels[index + 1] = green;
                pixels[index + 2] = red;
            }

            BitmapSource bitmap = BitmapSource.Create(width, height, 96, 96, System.Windows.Media.PixelFormats.Bgr24, null, pixels, stride);
            bitmap.Freeze();
            return bitmap;
        }

        /// <summary>
        /// Returns the centre pixel as blue, green, red and alpha. Bgra32 and Pbgra32 are read as
        /// they are, and any other format is converted to Bgra32 first. The centre uses integer
        /// division, so a 64 x 48 bitmap is sampled at (32, 24).
        /// </summary>
        private static (byte Blue, byte Green, byte Red, byte Alpha) ReadBgraCenterPixel(BitmapSource bitmap)
        {
            BitmapSource source = bitmap.Format == System.Windows.Media.PixelFormats.Bgra32
                || bitmap.Format == System.Windows.Media.PixelFormats.Pbgra32
                ? bitmap
                : new FormatConvertedBitmap(bitmap, System.Windows.Media.PixelFormats.Bgra32, null, 0);
            // Freezing before CopyPixels fixes the converted bitmap's content. For an input that
            // is already frozen it has no effect.
            source.Freeze();
            var pixel = new byte[4];
            source.CopyPixels(new Int32Rect(source.PixelWidth / 2, source.PixelHeight / 2, 1, 1), pixel, 4, 0);
            return (pixel[0], pixel[1], pixel[2], pixel[3]);
        }

        /// <summary>
        /// Pins BoundedNativeImageCodec.GetPreOrientationTargetSize for a 16,320 x 12,240 stored
        /// image reduced by four. With the rotation flag set, the requested 3,060 is the displayed
        /// width, which is the stored height 12,240 / 4, so the decode in stored orientation is
        /// 4,080 x 3,060. Without rotation, 4,080 is already the stored width 16,320 / 4, and the
        /// result is the same 4,080 x 3,060.
        /// </summary>
        private static void RunOrientedNativeDecodeSizingChecks()
        {
            var rotated = BoundedNativeImageCodec.GetPreOrientationTargetSize(16320, 12240, true, 3060);
            if (rotated.Item1 != 4080 || rotated.Item2 != 3060)
                throw new InvalidOperationException(
                    $"An EXIF-rotated 16,320 x 12,240 image planned a {rotated.Item1} x {rotated.Item2} pre-orientation decode instead of 4,080 x 3,060.");

            var upright = BoundedNativeImageCodec.GetPreOrientationTargetSize(16320, 12240, false, 4080);
            if (upright.Item1 != 4080 || upright.Item2 != 3060)
                throw new InvalidOperationException(
                    $"A non-rotated 16,320 x 12,240 image planned a {upright.Item1} x {upright.Item2} decode instead of 4,080 x 3,060.");
        }

        /// <summary>
        /// Pins TilePyramidStore.PlanLevels for a 12,240 x 16,320 image with the arguments 256,
        /// 4096 and 8192. Levels come coarsest first, each halving the downscale: D16 is 12,240 /
        /// 16 = 765 by 16,320 / 16 = 1,020, and D2 is 6,120 x 8,160. The expected list ends at D2,
        /// whose long side of 8,160 is below the last argument of 8,192, whereas D1 would be 16,320
        /// high.
        /// </summary>
        private static void RunHighResolutionPyramidPlanningChecks()
        {
            IReadOnlyList<TilePyramidManifest.Level> levels = TilePyramidStore.PlanLevels(12240, 16320, 256, 4096, 8192);
            int[] expectedDownscales = { 16, 8, 4, 2 };
            int[] expectedWidths = { 765, 1530, 3060, 6120 };
            int[] expectedHeights = { 1020, 2040, 4080, 8160 };
            if (levels.Count != expectedDownscales.Length)
                throw new InvalidOperationException($"The 200 MP pyramid planned {levels.Count} levels instead of D16, D8, D4, D2.");

            for (int index = 0; index < expectedDownscales.Length; index++)
            {
                TilePyramidManifest.Level level = levels[index];
                if (level.Downscale != expectedDownscales[index]
                    || level.Width != expectedWidths[index]
                    || level.Height != expectedHeights[index])
                {
                    throw new InvalidOperationException(
                        $"High-resolution level {index} was D{level.Downscale} {level.Width} x {level.Height}; " +
                        $"expected D{expectedDownscales[index]} {expectedWidths[index]} x {expectedHeights[index]}.");
                }
            }

            for (int index = 0; index < levels.Count; index++)
            {
                if (levels[index].Downscale == 1)
                    throw new InvalidOperationException("The whole-bitmap pyramid admitted the 200 MP D1 level beyond its decode budget.");
            }
        }

        /// <summary>
        /// Fills a 64 MiB cache with tiles to force eviction and checks that the canonical preview
        /// survives. Each 512 x 512 Bgra32 tile is 1 MiB, so 64 tiles alone reach the budget, and
        /// with the 16 KiB preview already present the total goes past it. The first tile key must
        /// be gone, proving eviction ran, while the 64 x 64 preview must still be returned.
        /// </summary>
        private static void RunCanonicalPreviewRetentionChecks()
        {
            var cache = new UnifiedBitmapCache(64L * 1024L * 1024L);
            var previewPixels = new byte[64 * 64 * 4];
            BitmapSource preview = BitmapSource.Create(64, 64, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, previewPixels, 64 * 4);
            preview.Freeze();
            var previewKey = new UnifiedBitmapCache.Key(UnifiedBitmapCache.Kind.Preview, "canonical-preview-pressure-smoke", 64, 0, 0);
            cache.Add(previewKey, preview);

            var tilePixels = new byte[512 * 512 * 4];
            BitmapSource tile = BitmapSource.Create(512, 512, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, tilePixels, 512 * 4);
            tile.Freeze();
            var firstTileKey = new UnifiedBitmapCache.Key(UnifiedBitmapCache.Kind.Tile, "tile-pressure-smoke", 1, 0, 0);
            // The same frozen tile is added under 64 keys whose x index runs from 0 to 63. Index 0
            // is the key checked for eviction.
            for (int index = 0; index < 64; index++)
                cache.Add(new UnifiedBitmapCache.Key(UnifiedBitmapCache.Kind.Tile, "tile-pressure-smoke", 1, index, 0), tile);

            if (cache.TryGet(firstTileKey, out _))
                throw new InvalidOperationException("Tile pressure did not exercise the main bitmap-cache eviction path.");
            if (!cache.TryGet(previewKey, out BitmapSource? retained) || retained.PixelWidth != 64 || retained.PixelHeight != 64)
                throw new InvalidOperationException("Tile/LOD pressure evicted the canonical preview fallback.");
        }

        /// <summary>
        /// Checks how a viewport maps back into the unrotated image for a 400 x 100 item at (100,
        /// 200) rotated 90 degrees about its centre (300, 250). The rotated bounds span x 250 to
        /// 350 and y 50 to 450, so the 20 x 20 viewport at (260, 60) lies inside them but outside
        /// the unrotated bounds. Rotating its corners back about the centre maps (260, 60) to (110,
        /// 290) and (280, 80) to (130, 270), giving the expected 20 x 20 region at (110, 270).
        /// </summary>
        private static void RunRotatedImageTileCullingChecks()
        {
            var item = new ImageItemViewModel("rotated-tile-culling-smoke.jpg", new FileStamp(0, 0), 400, 100, true)
            {
                X = 100,
                Y = 200,
                Scale = 1,
                Rotation = 90
            };
            var viewport = new System.Windows.Rect(260, 60, 20, 20);
            // Guards the fixture itself. If item geometry rules change so the viewport no longer
            // sits only in the rotated area, the check fails here with a fixture message instead
            // of testing the wrong case.
            if (!item.RotatedWorldAabb.Contains(viewport) || item.WorldBounds.IntersectsWith(viewport))
                throw new InvalidOperationException("The rotated tile-culling fixture no longer isolates a viewport outside the unrotated image bounds.");

            System.Windows.Rect visible = item.GetVisibleUnrotatedImageWorldRect(viewport);
            if (visible.IsEmpty || visible.Width <= 0 || visible.Height <= 0)
                throw new InvalidOperationException("A visible part of the 90-degree image produced no conservative unrotated-local tile region.");

            var expected = new System.Windows.Rect(110, 270, 20, 20);
            // Each edge is compared within 0.0001 to absorb floating-point error from the
            // rotation.
            if (Math.Abs(visible.X - expected.X) > 0.0001
                || Math.Abs(visible.Y - expected.Y) > 0.0001
                || Math.Abs(visible.Width - expected.Width) > 0.0001
                || Math.Abs(visible.Height - expected.Height) > 0.0001)
                throw new InvalidOperationException($"The rotated viewport mapped to {visible}; expected conservative unrotated-local region {expected}.");
        }

        /// <summary>
        /// Checks that a tile level is refused when the source file no longer matches the pyramid
        /// identity. The id is computed from the original last-write ticks and length, and then the
        /// file's last-write time is moved forward four seconds. EnsureLevelAsync still receives
        /// the original ticks and length and must throw an IOException whose message contains
        /// "source changed". Neither the level data file nor its index file may exist afterwards.
        /// </summary>
        private static void RunTilePyramidSourceIdentityChecks()
        {
            string fixtureRoot = IOPath.Combine(
                IOPath.GetTempPath(),
                "InRef-TilePyramidSourceIdentity",
                Environment.ProcessId + "-" + Guid.NewGuid().ToString("N"));
            string cacheRoot = IOPath.Combine(fixtureRoot, "cache");
            string sourcePath = IOPath.Combine(fixtureRoot, "source.png");
            Directory.CreateDirectory(fixtureRoot);
            byte[] png = CreateStreamingSmokePng(64, 48);
            File.WriteAllBytes(sourcePath, png);
            var originalInfo = new FileInfo(sourcePath);
            long originalTicks = originalInfo.LastWriteTimeUtc.Ticks;
            long originalLength = originalInfo.Length;
            string pyramidId = TilePyramidStore.ComputePyramidId(sourcePath, originalTicks, originalLength, 16, 64, 64);
            File.SetLastWriteTimeUtc(sourcePath, originalInfo.LastWriteTimeUtc.AddSeconds(4));
            try
            {
                var changedInfo = new FileInfo(sourcePath);
                // Confirms the timestamp change actually took effect on this filesystem before
                // testing the store.
                if (changedInfo.Length == originalLength && changedInfo.LastWriteTimeUtc.Ticks == originalTicks)
                    throw new InvalidOperationException("The source-identity fixture did not change its filesystem identity.");

                using var diskCache = new DiskCacheManager(cacheRoot, long.MaxValue);
                var store = new TilePyramidStore(cacheRoot, diskCache);
                bool rejected = false;
                try
                {
                    store.EnsureLevelAsync(pyramidId, sourcePath, originalTicks, originalLength, 16, 1, 64, 48, CancellationToken.None)
                        .GetAwaiter()
                        .GetResult();
                }
                catch (IOException ex)
                {
                    // IOExceptions with other messages are rethrown, so unrelated disk errors fail
                    // the check instead of counting as a rejection.
                    rejected = ex.Message.Contains("source changed", StringComparison.OrdinalIgnoreCase);
                    if (!rejected)
                        throw;
                }

                if (!rejected)
                    throw new InvalidOperationException("A changed filesystem source was admitted to a stale pyramid identity.");
                if (File.Exists(store.GetLevelDataPath(pyramidId, 1)) || File.Exists(store.GetLevelIndexPath(pyramidId, 1)))
                    throw new InvalidOperationException("Rejecting the changed source still published a stale tile level.");
            }
            finally
            {
                try
                {
                    if (Directory.Exists(fixtureRoot))
                        Directory.Delete(fixtureRoot, recursive: true);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Starts from an item that already holds a manifest matching the planned levels, but with
        /// an empty cache, so the bootstrap pack that manifest describes does not exist.
        /// EnsurePyramidAsync must stop holding that manifest by the time it returns, rebuild the
        /// coarse pack, and publish exactly one new manifest on the UI thread, together with
        /// PixelWidth and PixelHeight notifications.
        /// </summary>
        private static void RunMissingBootstrapRecoveryChecks()
        {
            string fixtureRoot = IOPath.Combine(
                IOPath.GetTempPath(),
                "InRef-MissingBootstrapRecovery",
                Environment.ProcessId + "-" + Guid.NewGuid().ToString("N"));
            string cacheRoot = IOPath.Combine(fixtureRoot, "cache");
            string sourcePath = IOPath.Combine(fixtureRoot, "source.png");
            Directory.CreateDirectory(fixtureRoot);
            File.WriteAllBytes(sourcePath, CreateStreamingSmokePng(64, 48));
            var sourceInfo = new FileInfo(sourcePath);
            var stamp = new FileStamp(sourceInfo.LastWriteTimeUtc.Ticks, sourceInfo.Length);
            string pyramidId = TilePyramidStore.ComputePyramidId(sourcePath, stamp.LastWriteTicks, stamp.FileSize, 16, 64, 64);
            // Planned for a 64 x 48 source with tile size 16 and 64 for the other two arguments.
            // The same values feed NormalizeBootstrapDetail and the pyramid id, so every field of
            // the seeded manifest agrees with them.
            IReadOnlyList<TilePyramidManifest.Level> plannedLevels = TilePyramidStore.PlanLevels(64, 48, 16, 64, 64);
            var compatibleManifest = new TilePyramidManifest
            {
                SchemaVersion = 2,
                SourcePath = sourcePath,
                SourceLastWriteTicks = stamp.LastWriteTicks,
                FileSize = stamp.FileSize,
                OriginalWidth = 64,
                OriginalHeight = 48,
                TileSize = 16,
                BootstrapMaxDetail = TilePyramidStore.NormalizeBootstrapDetail(16, 64),
                MaximumDetail = 64,
                Levels = new List<TilePyramidManifest.Level>(plannedLevels)
            };
            var item = new ImageItemViewModel(sourcePath, stamp, 64, 48, true)
            {
                PyramidId = pyramidId
            };
            item.SetPyramidManifest(compatibleManifest);

            Dispatcher uiDispatcher = Dispatcher.CurrentDispatcher;
            int uiThreadId = Environment.CurrentManagedThreadId;
            int manifestPublicationCount = 0;
            int manifestPublicationThreadId = 0;
            bool allPyramidNotificationsOnUi = true;
            bool sawPixelWidthNotification = false;
            bool sawPixelHeightNotification = false;
            // Watches only Manifest, PixelWidth and PixelHeight changes, each of which must be
            // raised with dispatcher access. A Manifest change counts as a publication only when
            // it sets a manifest other than the seeded one, so clearing it to null does not count.
            item.PropertyChanged += (_, args) =>
            {
                if (args.PropertyName is not (nameof(ImageItemViewModel.Manifest)
                    or nameof(ImageItemViewModel.PixelWidth)
                    or nameof(ImageItemViewModel.PixelHeight)))
                    return;

                allPyramidNotificationsOnUi &= uiDispatcher.CheckAccess();
                sawPixelWidthNotification |= args.PropertyName == nameof(ImageItemViewModel.PixelWidth);
                sawPixelHeightNotification |= args.PropertyName == nameof(ImageItemViewModel.PixelHeight);
                if (args.PropertyName == nameof(ImageItemViewModel.Manifest)
                    && item.Manifest != null
                    && !ReferenceEquals(item.Manifest, compatibleManifest))
                {
                    manifestPublicationCount++;
                    manifestPublicationThreadId = Environment.CurrentManagedThreadId;
                }
            };

            try
            {
                using var diskCache = new DiskCacheManager(cacheRoot, long.MaxValue);
                var store = new TilePyramidStore(cacheRoot, diskCache);
                // A fresh cache must start without the bootstrap pack; otherwise the recovery path
                // would not be exercised.
                if (store.IsLevelAvailable(pyramidId, compatibleManifest.Levels[0], 16))
                    throw new InvalidOperationException("The missing-bootstrap fixture unexpectedly started with a tile pack.");

                using var completed = new ManualResetEventSlim(false);
                using var streamer = new ImageStreamingManager(
                    new UnifiedBitmapCache(64L * 1024L * 1024L),
                    store,
                    diskCache,
                    1,
                    uiDispatcher);
                // Invalidated may fire more than once. The event is set only when it fires with no
                // pyramid job still pending.
                streamer.Invalidated += () =>
                {
                    if (streamer.PendingPyramidCount == 0)
                        completed.Set();
                };

                streamer.EnsurePyramidAsync(item, sourcePath, 16, 64, 64);
                if (ReferenceEquals(item.Manifest, compatibleManifest))
                    throw new InvalidOperationException("A compatible item manifest suppressed bootstrap recovery even though its pack was missing.");

                var wait = Stopwatch.StartNew();
                // Waits up to 10 seconds, pumping the dispatcher so the manager's UI-thread
                // publications can run while the worker finishes.
                while (!completed.IsSet && wait.Elapsed < TimeSpan.FromSeconds(10))
                    PumpDispatcher(TimeSpan.FromMilliseconds(10));
                if (!completed.IsSet)
                    throw new TimeoutException("Timed out waiting for the missing bootstrap pack to rebuild.");

                // The first level of the republished manifest is the bootstrap level, whose pack
                // must now exist and be marked ready.
                TilePyramidManifest.Level bootstrap = (item.Manifest
                    ?? throw new InvalidOperationException("Bootstrap recovery completed without restoring the item manifest.")).Levels[0];
                if (!store.IsLevelAvailable(pyramidId, bootstrap, 16))
                    throw new InvalidOperationException("Bootstrap recovery did not publish a valid coarse tile pack.");
                if (!streamer.IsLevelReady(pyramidId, bootstrap.Downscale))
                    throw new InvalidOperationException("The rebuilt bootstrap pack was not admitted to manager readiness.");
                // Exactly one publication is required, from the thread that was current when the
                // check started, which is the thread owning uiDispatcher.
                if (!allPyramidNotificationsOnUi
                    || manifestPublicationCount != 1
                    || manifestPublicationThreadId != uiThreadId
                    || !sawPixelWidthNotification
                    || !sawPixelHeightNotification)
                {
                    throw new InvalidOperationException(
                        "Pyramid publication escaped the UI dispatcher " +
                        $"(manifest publications {manifestPublicationCount}, publication thread {manifestPublicationThreadId}, " +
                        $"UI thread {uiThreadId}, width {sawPixelWidthNotification}, height {sawPixelHeightNotification}).");
                }
            }
            finally
            {
                try
                {
                    if (Directory.Exists(fixtureRoot))
                        Directory.Delete(fixtureRoot, recursive: true);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Encodes a solid opaque PNG of the given size. Every pixel has blue 50, green 120, red
        /// 180 and alpha 255, and checked guards the byte count against overflow.
        /// </summary>
        private static byte[] CreateStreamingSmokePng(int width, int height)
        {
            var pixels = new byte[checked(width * height * 4)];
            for (int index = 0; index < pixels.Length; index += 4)
            {
                pixels[index] = 50;
                pixels[index + 1] = 120;
                pixels[index + 2] = 180;
                pixels[index + 3] = 255;
            }

            BitmapSource bitmap = BitmapSource.Create(width, height, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, pixels, checked(width * 4));
            bitmap.Freeze();
            return WicDecode.EncodePng(bitmap);
        }

        /// <summary>
        /// Checks that HistoryTransformFastPath applies a snapshot that differs only in transforms
        /// by editing existing board items in place. A group and its child are loaded into a board,
        /// and two snapshots that differ only in X and Y are hashed with the transform-invariant
        /// hash. TryApply must succeed, keep the same item objects, and copy the target geometry
        /// exactly. A third snapshot that also renames the child must be refused.
        /// </summary>
        private static void RunTransformHistoryFastPathChecks()
        {
            Guid documentId = Guid.NewGuid();
            Guid groupId = Guid.NewGuid();
            Guid childId = Guid.NewGuid();

            // Local snapshot factory. Ids, sizes and the document id are fixed, so two snapshots
            // differ only in the positions and child name passed in.
            BoardDocument CreateSnapshot(double groupX, double groupY, double childX, double childY, string childName = "Child")
            {
                return new BoardDocument
                {
                    LocalDocumentId = documentId,
                    Items = new List<BoardDocument.BoardItemDto>
                    {
                        new BoardDocument.BoardItemDto
                        {
                            Id = groupId,
                            Kind = 6,
                            W = 240,
                            H = 160,
                            X = groupX,
                            Y = groupY,
                            Scale = 1,
                            Rotation = 0,
                            Name = "Group"
                        },
                        new BoardDocument.BoardItemDto
                        {
                            Id = childId,
                            ParentId = groupId,
                            Kind = 11,
                            W = 120,
                            H = 80,
                            X = childX,
                            Y = childY,
                            Scale = 0.8,
                            Rotation = 3,
                            Name = childName
                        }
                    }
                };
            }

            var board = new BoardViewModel(false);
            var group = new ImageItemViewModel(string.Empty, new FileStamp(0, 0), 240, 160, false)
            {
                Id = groupId,
                Kind = ImageItemViewModel.BoardObjectKind.Group,
                X = 100,
                Y = 80,
                Scale = 1.4,
                Rotation = 12
            };
            var child = new ImageItemViewModel(string.Empty, new FileStamp(0, 0), 120, 80, false)
            {
                Id = childId,
                ParentId = groupId,
                Kind = ImageItemViewModel.BoardObjectKind.Shape,
                X = 160,
                Y = 130,
                Scale = 1.2,
                Rotation = -8
            };
            // Items are added inside a bulk-load scope, which is disposed before the fast path
            // runs.
            using (board.BeginBulkLoad(false, true))
            {
                board.Add(group, false, false);
                board.Add(child, false, false);
            }

            // The live group has Scale 1.4 and Rotation 12, while this snapshot records 1 and 0.
            // The assertions after TryApply check only the group's X and Y, and the child's full
            // geometry, against the target.
            BoardDocument current = CreateSnapshot(100, 80, 160, 130, "Child");
            BoardDocument target = CreateSnapshot(10, 20, 55, 70, "Child");
            // TryApply receives each snapshot together with its precomputed transform-invariant
            // hash.
            string currentHash = HistoryTransformFastPath.ComputeTransformInvariantDocumentHash(current);
            string targetHash = HistoryTransformFastPath.ComputeTransformInvariantDocumentHash(target);
            if (!HistoryTransformFastPath.TryApply(board, current, currentHash, target, targetHash))
                throw new InvalidOperationException("Transform-only snapshots did not use the in-place history route.");
            // Reference equality shows the items were updated in place rather than rebuilt.
            if (!ReferenceEquals(board.Items[0], group) || !ReferenceEquals(board.Items[1], child))
                throw new InvalidOperationException("Transform undo replaced existing board objects.");
            if (group.X != 10 || group.Y != 20 || child.X != 55 || child.Y != 70 || child.Scale != 0.8 || child.Rotation != 3)
                throw new InvalidOperationException("Transform undo did not restore exact parent and child geometry.");

            BoardDocument renamed = CreateSnapshot(10, 20, 55, 70, "Renamed");
            // Only the child's name differs from the target here, so refusal shows that a
            // non-transform change is kept off the in-place route.
            if (HistoryTransformFastPath.TryApply(
                    board,
                    target,
                    targetHash,
                    renamed,
                    HistoryTransformFastPath.ComputeTransformInvariantDocumentHash(renamed)))
                throw new InvalidOperationException("A structural edit was incorrectly admitted to the transform-only route.");
        }

        /// <summary>
        /// Lays out a 640 x 480 BoardCanvas, calls its non-public ShowRetainedNavigationBackdrop
        /// through reflection, and inspects the resulting visual children. Child 0 must be a
        /// DrawingVisual whose recorded drawing covers at least 639 x 479, allowing one unit of
        /// rounding. Child 1 must also be a DrawingVisual.
        /// </summary>
        private static void RunRetainedPanBackdropChecks()
        {
            var canvas = new BoardCanvas { Width = 640, Height = 480 };
            // Measure and Arrange give the canvas its 640 x 480 size without a hosting window, so
            // the backdrop is drawn over a non-zero area.
            canvas.Measure(new System.Windows.Size(640, 480));
            canvas.Arrange(new System.Windows.Rect(0, 0, 640, 480));
            // A missing method throws MissingMethodException, which Check reports as a failure
            // naming the type and member.
            MethodInfo showBackdrop = typeof(BoardCanvas).GetMethod(
                    "ShowRetainedNavigationBackdrop",
                    BindingFlags.Instance | BindingFlags.NonPublic)
                ?? throw new MissingMethodException(typeof(BoardCanvas).FullName, "ShowRetainedNavigationBackdrop");
            showBackdrop.Invoke(canvas, null);

            if (System.Windows.Media.VisualTreeHelper.GetChildrenCount(canvas) < 2)
                throw new InvalidOperationException("The retained pan scene did not expose its backdrop and moving-scene visuals.");

            var backdrop = System.Windows.Media.VisualTreeHelper.GetChild(canvas, 0) as System.Windows.Media.DrawingVisual;
            if (backdrop == null || backdrop.Drawing == null)
                throw new InvalidOperationException("The retained pan backdrop did not record an opaque board drawing.");
            if (System.Windows.Media.VisualTreeHelper.GetChild(canvas, 1) is not System.Windows.Media.DrawingVisual)
                throw new InvalidOperationException("The retained pan moving scene was not exposed through the visual collaborator seam.");

            System.Windows.Rect bounds = backdrop.Drawing.Bounds;
            if (bounds.Width < 639 || bounds.Height < 479)
                throw new InvalidOperationException($"The retained pan backdrop covered only {bounds.Width:0.#} x {bounds.Height:0.#} pixels.");
        }

        /// <summary>
        /// Builds a 16 x 16 Bgra32 bitmap in the failure placeholder's pattern, a magenta field
        /// crossed by two black diagonals, and checks that WicDecode.IsFailurePlaceholder
        /// recognises it. It then recolours one diagonal pixel and checks that the altered bitmap
        /// is not recognised.
        /// </summary>
        private static void RunFailurePreviewRecognition()
        {
            var pixels = new byte[16 * 16 * 4];

            // Each row is 16 pixels * 4 bytes = 64 bytes, so pixel (x, y) starts at y * 64 + x *
            // 4. For example, (3, 2) starts at byte 140.
            void SetBlack(int x, int y)
            {
                int offset = y * 64 + x * 4;
                pixels[offset] = 0;
                pixels[offset + 1] = 0;
                pixels[offset + 2] = 0;
                pixels[offset + 3] = 255;
            }

            // Blue, red and alpha are set to 255 while green keeps its initial 0, giving opaque
            // magenta in B, G, R, A order.
            for (int index = 0; index < pixels.Length; index += 4)
            {
                pixels[index] = 255;
                pixels[index + 2] = 255;
                pixels[index + 3] = 255;
            }

            // Marks both diagonals, (i, i) and (15 - i, i) for i from 0 to 15, so each row gets
            // two black pixels and the lines form an X.
            for (int index = 0; index < 16; index++)
            {
                SetBlack(index, index);
                SetBlack(15 - index, index);
            }

            BitmapSource failure = BitmapSource.Create(16, 16, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, pixels, 64);
            failure.Freeze();
            if (!WicDecode.IsFailurePlaceholder(failure))
                throw new InvalidOperationException("A persisted magenta failure preview was not recognized.");

            // Pixel (0, 0) lies on the first diagonal. Turning it magenta breaks the X by one
            // pixel, which must be enough for the bitmap to be treated as normal.
            pixels[0] = 255;
            pixels[1] = 0;
            pixels[2] = 255;
            pixels[3] = 255;
            BitmapSource normal = BitmapSource.Create(16, 16, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, pixels, 64);
            normal.Freeze();
            if (WicDecode.IsFailurePlaceholder(normal))
                throw new InvalidOperationException("A normal bitmap was misidentified as a failure preview.");
        }

        /// <summary>
        /// Pins SceneCellLayout.GetRange. A 2,048 x 1,024 rectangle at the origin must be exactly
        /// one cell, and the same size at (-2,048, -1,024) must be cell (-1, -1). A 2 x 2 rectangle
        /// straddling (2,048, 1,024) must cover four cells from (0, 0) to (1, 1). With the coarse
        /// flag set, a 32,768 x 16,384 rectangle, 16 times the fine size on each axis, must be one
        /// coarse cell.
        /// </summary>
        private static void RunMonitorSceneCellChecks()
        {
            SceneCellLayout.CellRange monitor = SceneCellLayout.GetRange(new System.Windows.Rect(0, 0, 2048, 1024), false);
            // A rectangle ending exactly on the next cell boundary must stay in cell (0, 0), so
            // its right and bottom edges count as exclusive.
            if (monitor.X0 != 0 || monitor.Y0 != 0 || monitor.X1 != 0 || monitor.Y1 != 0 || monitor.CellCount != 1)
                throw new InvalidOperationException("A monitor-sized rectangle did not map to exactly one scene cell.");

            SceneCellLayout.CellRange negative = SceneCellLayout.GetRange(new System.Windows.Rect(-2048, -1024, 2048, 1024), false);
            if (negative.X0 != -1 || negative.Y0 != -1 || negative.X1 != -1 || negative.Y1 != -1)
                throw new InvalidOperationException("Negative world coordinates did not map symmetrically.");

            SceneCellLayout.CellRange crossing = SceneCellLayout.GetRange(new System.Windows.Rect(2047, 1023, 2, 2), false);
            if (crossing.CellCount != 4 || crossing.X0 != 0 || crossing.Y0 != 0 || crossing.X1 != 1 || crossing.Y1 != 1)
                throw new InvalidOperationException("An edge-crossing item did not cover all intersected scene cells.");

            if (SceneCellLayout.GetRange(new System.Windows.Rect(0, 0, 32768, 16384), true).CellCount != 1)
                throw new InvalidOperationException("A coarse-cell-sized rectangle did not map to one coarse cell.");
        }

        /// <summary>
        /// Pins EntryWindowLayout.CalculateFittedSize with a 16-unit margin on each side, which is
        /// why each limit is the work area minus 32. A 440 x 540 login surface on a 320 x 480 area
        /// must fit within 288 x 448 and keep its 440:540 ratio. A 920 x 452 splash at scale 1.3 is
        /// 1,196 x 587.6 and fits in 2,560 x 1,440, so it keeps 1.3. At scale 2 the same splash
        /// would be 1,840 x 904 and must shrink to within 768 x 568.
        /// </summary>
        private static void RunEntryWindowResponsiveSizingChecks()
        {
            EntryWindowLayout.FittedSize compact = EntryWindowLayout.CalculateFittedSize(440, 540, 320, 480, 1, 16);
            // The extra 0.01 absorbs floating-point rounding at the limit.
            if (compact.Width > 288.01 || compact.Height > 448.01)
                throw new InvalidOperationException("The login surface exceeded a compact monitor work area.");
            if (Math.Abs(compact.Width / compact.Height - 440d / 540d) > 0.001)
                throw new InvalidOperationException("The compact login surface did not preserve its design ratio.");

            if (Math.Abs(EntryWindowLayout.CalculateFittedSize(920, 452, 2560, 1440, 1.3, 16).Scale - 1.3) > 0.001)
                throw new InvalidOperationException("The splash did not honor an enlarged UI scale when space was available.");

            EntryWindowLayout.FittedSize enlarged = EntryWindowLayout.CalculateFittedSize(920, 452, 800, 600, 2, 16);
            if (enlarged.Width > 768.01 || enlarged.Height > 568.01)
                throw new InvalidOperationException("The enlarged splash did not constrain itself to the monitor work area.");
        }

        /// <summary>
        /// Pins MainViewModel.ResolveSmartHighlighterWidthWorld and the stroke-aware bounds. The
        /// world width is the screen width divided by zoom: 18 gives 180 at 0.1, 18 at 1 and 4.5 at
        /// 4. Zoom 0 falls back to the unscaled 18, and 0.005 would give 3,600 but is clamped to
        /// 512. A stroke's visual bounds must then grow by its painted width, while other item
        /// kinds keep their geometry bounds.
        /// </summary>
        private static void RunPenHighlighterSmartSizingChecks()
        {
            void RequireWidth(double expected, double actual, string scenario)
            {
                if (Math.Abs(expected - actual) > 0.0001)
                    throw new InvalidOperationException($"Smart marker width for {scenario} was {actual:0.####}; expected {expected:0.####}.");
            }

            RequireWidth(180, MainViewModel.ResolveSmartHighlighterWidthWorld(18, 0.1), "10% zoom");
            RequireWidth(18, MainViewModel.ResolveSmartHighlighterWidthWorld(18, 1), "100% zoom");
            RequireWidth(4.5, MainViewModel.ResolveSmartHighlighterWidthWorld(18, 4), "400% zoom");
            RequireWidth(18, MainViewModel.ResolveSmartHighlighterWidthWorld(18, 0), "invalid zoom fallback");
            RequireWidth(512, MainViewModel.ResolveSmartHighlighterWidthWorld(18, 0.005), "extreme zoom clamp");

            var stroke = new ImageItemViewModel(string.Empty, default(FileStamp), 100, 20, false)
            {
                Kind = ImageItemViewModel.BoardObjectKind.Stroke,
                X = 10,
                Y = 20,
                Scale = 2,
                StrokeWidthPx = 18
            };
            // With StrokeWidthPx 18 and Scale 2 the painted band is 36 world units wide, 18 on
            // each side of the centreline, so the visual box is 36 larger in each dimension.
            System.Windows.Rect geometryBounds = stroke.RotatedWorldAabb;
            System.Windows.Rect visualBounds = BoardCanvas.GetStrokeAwareVisualWorldAabb(stroke, true);
            RequireWidth(geometryBounds.Width + 36, visualBounds.Width, "stroke visual AABB width");
            RequireWidth(geometryBounds.Height + 36, visualBounds.Height, "stroke visual AABB height");

            // A 1 x 1 probe placed just past the right edge of the geometry bounds falls inside
            // the 18-unit band, so only the visual box may intersect it.
            var band = new System.Windows.Rect(geometryBounds.Right + 1, geometryBounds.Top + 1, 1, 1);
            if (geometryBounds.IntersectsWith(band) || !visualBounds.IntersectsWith(band))
                throw new InvalidOperationException("Stroke visual AABB did not retain the painted band beyond its centerline geometry bounds.");

            var image = new ImageItemViewModel(string.Empty, default(FileStamp), 100, 20, false)
            {
                Kind = ImageItemViewModel.BoardObjectKind.Image,
                X = 10,
                Y = 20,
                Scale = 2
            };
            // A large stroke width on an image must not widen its bounds; the result has to equal
            // RotatedWorldAabb exactly.
            image.StrokeWidthPx = 512;
            if (BoardCanvas.GetStrokeAwareVisualWorldAabb(image, true) != image.RotatedWorldAabb)
                throw new InvalidOperationException("Stroke-aware visual bounds changed a non-stroke item.");
        }

        /// <summary>
        /// Pins InlineTextEditorGeometry.CalculatePopupGeometry. Unrotated, the popup is the item
        /// bounds and the editor fills it from (0, 0). At 37 degrees the editor keeps the 320 x 80
        /// text size, the popup becomes the rotated rectangle's bounding box plus 4, and the editor
        /// must stay centred in the popup.
        /// </summary>
        private static void RunInlineTextEditorGeometryChecks()
        {
            var bounds = new System.Windows.Rect(100, 200, 320, 80);
            InlineEditorPopupGeometry upright = InlineTextEditorGeometry.CalculatePopupGeometry(bounds, 0);
            if (upright.PopupRect != bounds || upright.EditorRect != new System.Windows.Rect(0, 0, bounds.Width, bounds.Height))
                throw new InvalidOperationException("The unrotated inline editor no longer preserves its renderer-aligned rectangle.");

            InlineEditorPopupGeometry rotated = InlineTextEditorGeometry.CalculatePopupGeometry(bounds, 37);
            if (Math.Abs(rotated.EditorRect.Width - bounds.Width) > 0.0001
                || Math.Abs(rotated.EditorRect.Height - bounds.Height) > 0.0001)
                throw new InvalidOperationException("Rotating the inline editor changed its text layout dimensions.");

            // For 320 x 80 at 37 degrees, cos is about 0.7986 and sin about 0.6018. The width is
            // 320 * 0.7986 + 80 * 0.6018 + 4, about 307.7, and the height is 320 * 0.6018 + 80 *
            // 0.7986 + 4, about 260.5.
            double radians = 37d * Math.PI / 180d;
            double expectedWidth = Math.Abs(bounds.Width * Math.Cos(radians)) + Math.Abs(bounds.Height * Math.Sin(radians)) + 4;
            double expectedHeight = Math.Abs(bounds.Width * Math.Sin(radians)) + Math.Abs(bounds.Height * Math.Cos(radians)) + 4;
            if (Math.Abs(rotated.PopupRect.Width - expectedWidth) > 0.0001
                || Math.Abs(rotated.PopupRect.Height - expectedHeight) > 0.0001)
                throw new InvalidOperationException("The rotated inline editor popup does not contain the transformed text rectangle plus clipping bleed.");

            // The popup centre is taken in the popup's own coordinates, the same frame the editor
            // rectangle uses, so equal centres mean the rotation pivots on the item centre.
            var popupCenter = new System.Windows.Point(rotated.PopupRect.Width * 0.5, rotated.PopupRect.Height * 0.5);
            var editorCenter = new System.Windows.Point(
                rotated.EditorRect.X + rotated.EditorRect.Width * 0.5,
                rotated.EditorRect.Y + rotated.EditorRect.Height * 0.5);
            if ((popupCenter - editorCenter).Length > 0.0001)
                throw new InvalidOperationException("The rotated inline editor pivot drifted away from the board item's center.");
        }

        /// <summary>
        /// Checks note text rules and auto-fit layout. The first part pins how NoteTitleText
        /// relates to Name, NoteText and the legacy TextContent. The middle part pins the shared
        /// content box, font-size fitting and vertical origin. The last part checks that note
        /// fields survive a JSON round trip of BoardDocument.
        /// </summary>
        private static void RunNoteAutoFitLayoutChecks()
        {
            var note = new ImageItemViewModel(string.Empty, new FileStamp(0, 0), 320, 220, false)
            {
                Kind = ImageItemViewModel.BoardObjectKind.Note,
                Name = "Visible legacy title",
                TextContent = "Removed legacy subheading"
            };
            // With no NoteText yet, the visible title comes from Name, and TextContent is ignored.
            if (note.NoteTitleText != "Visible legacy title")
                throw new InvalidOperationException("A legacy note subheading replaced its canonical title.");

            // Setting NoteTitleText writes NoteText only; Name and TextContent stay unchanged.
            note.NoteTitleText = "Edited title";
            if (note.Name != "Visible legacy title" || note.NoteText != "Edited title" || note.TextContent != "Removed legacy subheading")
                throw new InvalidOperationException("Editing visible note text changed its object name or legacy subheading data.");

            // Once NoteText is set, clearing Name no longer affects the visible text.
            note.Name = string.Empty;
            if (note.NoteTitleText != "Edited title")
                throw new InvalidOperationException("Renaming a note changed its independent visible text.");

            // With NoteText null and Name empty, the title falls back to the fixed text "Note"
            // rather than to TextContent.
            note.NoteText = null;
            if (note.NoteTitleText != "Note")
                throw new InvalidOperationException("A legacy subheading was promoted when the note had no authored title.");

            // An empty string set through NoteTitleText is kept as empty, unlike null, so it does
            // not fall back.
            note.NoteTitleText = string.Empty;
            if (note.NoteTitleText != string.Empty)
                throw new InvalidOperationException("An intentionally empty note fell back to its object name.");

            // DisplayName keeps only the first line of a multi-line Name.
            note.Name = "First title line\nSecond title line";
            if (note.DisplayName != "First title line")
                throw new InvalidOperationException("A multiline note title expanded beyond one compact outliner row.");

            // For a 320 x 220 note the content box is 282.1 wide and 192 high, values the renderer
            // and inline editor are expected to share.
            double availableWidth = NoteTextLayout.GetAvailableTextWidth(320, 220);
            double availableHeight = NoteTextLayout.GetAvailableTextHeight(220);
            if (Math.Abs(availableWidth - 282.1) > 0.001 || Math.Abs(availableHeight - 192) > 0.001)
                throw new InvalidOperationException("The note renderer and inline editor no longer share the same content box.");

            var typeface = new System.Windows.Media.Typeface("Segoe UI Semibold");
            const string longText = "Call the supplier before Friday and confirm the revised delivery window, quantities, and collection details.";
            // ResolveFontSize is called with 64 as the largest size and 1 as the last argument,
            // the same value later passed to CreateFormattedText. A short phrase must keep nearly
            // the full 64, within half a point.
            double shortSize = NoteTextLayout.ResolveFontSize("Call supplier", typeface, availableWidth, availableHeight, 64, 1);
            double longSize = NoteTextLayout.ResolveFontSize(longText, typeface, availableWidth, availableHeight, 64, 1);
            if (shortSize < 63.5)
                throw new InvalidOperationException($"A short note unexpectedly shrank to {shortSize:0.##} pt.");
            if (longSize >= shortSize || longSize < 8)
                throw new InvalidOperationException($"Auto-fit did not reduce a longer note safely ({shortSize:0.##} -> {longSize:0.##} pt).");

            // The long text is laid out at the resolved size, wrapping at the available width. Its
            // height and width must both fit the box within a quarter unit.
            System.Windows.Media.FormattedText longLayout = NoteTextLayout.CreateFormattedText(
                longText, typeface, longSize, System.Windows.Media.Brushes.White, 1, availableWidth);
            if (longLayout.Height > availableHeight + 0.25 || longLayout.Width > availableWidth + 0.25)
                throw new InvalidOperationException("The resolved long-note font size still overflowed its note content box.");

            // Thirty "i" characters form one word with no break point, so fitting must shrink the
            // font until the widest unbreakable run, reported as MinWidth, fits the available
            // width.
            string unbroken = new string('i', 30);
            double unbrokenSize = NoteTextLayout.ResolveFontSize(unbroken, typeface, availableWidth, availableHeight, 64, 1);
            System.Windows.Media.FormattedText unbrokenLayout = NoteTextLayout.CreateFormattedText(
                unbroken, typeface, unbrokenSize, System.Windows.Media.Brushes.White, 1, availableWidth);
            if (unbrokenSize >= 64 || unbrokenLayout.MinWidth > availableWidth + 0.25)
                throw new InvalidOperationException("Auto-fit failed to shrink an unbroken note title such as a URL or part number.");

            // ResolveVerticalOrigin is called with inset 14, available height 192 and text height
            // 48. Top gives 14, centre gives 14 + (192 - 48) / 2 = 86, and bottom gives 14 + 192 -
            // 48 = 158.
            if (Math.Abs(NoteTextLayout.ResolveVerticalOrigin(VerticalAlignment.Top, 14, 192, 48) - 14) > 0.001)
                throw new InvalidOperationException("Top-aligned note text moved away from the top inset.");
            if (Math.Abs(NoteTextLayout.ResolveVerticalOrigin(VerticalAlignment.Center, 14, 192, 48) - 86) > 0.001)
                throw new InvalidOperationException("Centre-aligned note text did not use the vertical midpoint.");
            if (Math.Abs(NoteTextLayout.ResolveVerticalOrigin(VerticalAlignment.Bottom, 14, 192, 48) - 158) > 0.001)
                throw new InvalidOperationException("Bottom-aligned note text did not use the lower inset.");

            // The DTO mixes the newer NoteText field with the legacy Text field and the layout
            // settings. Serialization with default System.Text.Json options must keep each of
            // them.
            var source = new BoardDocument
            {
                Items = new List<BoardDocument.BoardItemDto>
                {
                    new BoardDocument.BoardItemDto
                    {
                        Kind = 7,
                        Name = "Note_001",
                        NoteText = "Round-trip note",
                        Text = "Preserved legacy subheading",
                        TextSize = 64,
                        TextAlign = 2,
                        NoteAutoFitText = true,
                        NoteVerticalAlign = 1
                    }
                }
            };
            BoardDocument? roundTrip = JsonSerializer.Deserialize<BoardDocument>(JsonSerializer.Serialize(source));
            // A null document or an item count other than one leaves restored null, which fails
            // the check.
            BoardDocument.BoardItemDto? restored = roundTrip?.Items.Count == 1 ? roundTrip.Items[0] : null;
            if (restored == null
                || restored.NoteAutoFitText != true
                || restored.Name != "Note_001"
                || restored.NoteText != "Round-trip note"
                || restored.Text != "Preserved legacy subheading"
                || restored.NoteVerticalAlign != 1
                || restored.TextAlign != 2)
                throw new InvalidOperationException("Independent note text, object name, legacy content, or layout settings did not survive document serialization.");
        }

        /// <summary>
        /// Signs in to the registered auth service and requires an authenticated session with a
        /// non-blank user id. It then refreshes the session and signs the refreshed session out.
        /// The SecureString is disposed by its using declaration when the method exits.
        /// </summary>
        private static void RunAuthRoundTrip()
        {
            IAuthService authService = AuthServiceRegistry.AuthService
                ?? throw new InvalidOperationException("Auth service registry is not initialized.");
            using System.Security.SecureString password = CreateSecureString("");
            AuthSignInResult signIn = authService.SignIn("Admin@admin.com", password);
            // The null-conditional test treats a missing session like an unauthenticated one. The
            // service's error message is used when it supplies one.
            if (!signIn.Success || signIn.Session?.IsAuthenticated != true)
                throw new InvalidOperationException(signIn.ErrorMessage ?? "Stub admin sign-in failed.");
            if (string.IsNullOrWhiteSpace(signIn.Session.UserId))
                throw new InvalidOperationException("Authenticated session did not include a stable user id.");

            AuthSessionState? refreshed = authService.RefreshSession(signIn.Session);
            if (refreshed?.IsAuthenticated != true)
                throw new InvalidOperationException("Session refresh returned an unauthenticated session.");

            authService.SignOut(refreshed);
        }

        /// <summary>
        /// Signs in, reads the account snapshot and entitlements, and requires an account id, a
        /// seat limit of at least 1 and an enabled collaboration.multiplayer feature. It then
        /// assigns a seat to a one-off address, finds that seat on the returned account, and
        /// unassigns it. The finally block signs the session out whether or not a step failed.
        /// </summary>
        private static void RunLicensingRoundTrip()
        {
            IAuthService authService = AuthServiceRegistry.AuthService
                ?? throw new InvalidOperationException("Auth service registry is not initialized.");
            ILicensingService licensingService = AuthServiceRegistry.LicensingService
                ?? throw new InvalidOperationException("Licensing service registry is not initialized.");
            using System.Security.SecureString password = CreateSecureString("");
            AuthSignInResult signIn = authService.SignIn("Admin@admin.com", password);
            if (!signIn.Success || signIn.Session?.IsAuthenticated != true)
                throw new InvalidOperationException(signIn.ErrorMessage ?? "Stub admin sign-in failed.");

            try
            {
                var account = licensingService.GetAccountSnapshot(signIn.Session)
                    ?? throw new InvalidOperationException("Licensing account snapshot was null.");
                EntitlementSet? entitlements = licensingService.GetEntitlements(signIn.Session);
                if (entitlements == null)
                    throw new InvalidOperationException("Entitlements snapshot was null.");
                if (string.IsNullOrWhiteSpace(account.AccountId))
                    throw new InvalidOperationException("Account snapshot did not include an account id.");
                if (entitlements.SeatLimit < 1)
                    throw new InvalidOperationException("Entitlements did not report a valid seat limit.");
                if (entitlements.Features.Find(feature =>
                        string.Equals(feature.FeatureKey, "collaboration.multiplayer", StringComparison.OrdinalIgnoreCase))?.Enabled != true)
                    throw new InvalidOperationException("Pro Studio entitlements did not enable multiplayer.");

                // A new GUID in each address keeps repeated runs from colliding with a seat left
                // over from an earlier run.
                string probeEmail = $"regression+{Guid.NewGuid():N}@example.com";
                LicenceSeatAssignmentResult assignment = licensingService.AssignSeat(signIn.Session, probeEmail);
                if (!assignment.Success)
                    throw new InvalidOperationException(assignment.ErrorMessage ?? "Seat assignment probe failed.");

                // The seat is found by its assigned address, compared ignoring case, on the
                // account returned by AssignSeat rather than on a freshly fetched snapshot.
                LicenceSeat? seat = assignment.Account?.Seats?.Find(candidate =>
                    string.Equals(candidate.AssignedEmail, probeEmail, StringComparison.OrdinalIgnoreCase));
                if (seat == null)
                    throw new InvalidOperationException("Seat assignment probe did not materialize on the returned account snapshot.");

                LicenceSeatAssignmentResult unassignment = licensingService.UnassignSeat(signIn.Session, seat.SeatId);
                if (!unassignment.Success)
                    throw new InvalidOperationException(unassignment.ErrorMessage ?? "Seat unassign probe failed.");
            }
            finally
            {
                authService.SignOut(signIn.Session);
            }
        }

        /// <summary>
        /// Copies value into a read-only SecureString, treating null as empty. The caller owns the
        /// result and disposes it.
        /// </summary>
        private static System.Security.SecureString CreateSecureString(string value)
        {
            var secure = new System.Security.SecureString();
            foreach (char character in value ?? string.Empty)
                secure.AppendChar(character);
            secure.MakeReadOnly();
            return secure;
        }

        /// <summary>
        /// Reads LicensingFeatureGateService statics directly. Effective entitlements must report
        /// at least one seat, and creating the first board item, called with 0 and 1, must be
        /// allowed. Multiplayer must be off, unlike on the signed-in account checked in
        /// RunLicensingRoundTrip.
        /// </summary>
        private static void RunFeatureGateSnapshot()
        {
            if (InRef.Services.Licensing.LicensingFeatureGateService.GetEffectiveEntitlements().SeatLimit < 1)
                throw new InvalidOperationException("Effective entitlements did not return a valid seat limit.");
            if (!InRef.Services.Licensing.LicensingFeatureGateService.EvaluateBoardItemCreation(0, 1).Allowed)
                throw new InvalidOperationException("Expected the first board item to be allowed by the current entitlement snapshot.");
            if (InRef.Services.Licensing.LicensingFeatureGateService.CanUseMultiplayer())
                throw new InvalidOperationException("Default Free entitlements unexpectedly enabled multiplayer.");
        }

        /// <summary>
        /// Accumulates check outcomes as formatted lines, plus one counter per outcome. Each Add
        /// method bumps exactly one counter and appends one entry, so PassedCount + FailedCount +
        /// SkippedCount always equals Entries.Count.
        /// </summary>
        public sealed class Report
        {
            private readonly List<string> _entries = new();

            public int PassedCount { get; private set; }
            public int FailedCount { get; private set; }
            public int SkippedCount { get; private set; }

            /// <summary>
            /// Exposes the live list as read-only, so a caller holding it also sees entries added
            /// later.
            /// </summary>
            public IReadOnlyList<string> Entries => _entries;
            public bool HasFailures => FailedCount > 0;
            /// <summary>
            /// Holds only the counts; entry details are in Entries.
            /// </summary>
            public string Summary => $"Runtime smoke · passed {PassedCount} · failed {FailedCount} · skipped {SkippedCount}";

            /// <summary>
            /// The optional note follows a " · " separator. A null, empty or whitespace note gives
            /// the bare "PASS: name" form.
            /// </summary>
            internal void AddPass(string name, string? note = null)
            {
                PassedCount++;
                _entries.Add(string.IsNullOrWhiteSpace(note) ? "PASS: " + name : "PASS: " + name + " · " + note);
            }

            /// <summary>
            /// The message always follows the separator, even when it is empty.
            /// </summary>
            internal void AddFail(string name, string message)
            {
                FailedCount++;
                _entries.Add("FAIL: " + name + " · " + message);
            }

            /// <summary>
            /// Mirrors AddPass with the SKIP prefix, which Run maps to trace-level logging.
            /// </summary>
            internal void AddSkip(string name, string? note = null)
            {
                SkippedCount++;
                _entries.Add(string.IsNullOrWhiteSpace(note) ? "SKIP: " + name : "SKIP: " + name + " · " + note);
            }
        }
    }
}
