/*
 * Runs a command-line benchmark that opens the main editor window offscreen, drops a generated
 * dense torus mesh and a bundled material through the board drop router, and records how long each
 * step takes and how long the UI dispatcher went without servicing a 5 ms timer. TryRunFromArgs
 * picks the output folder and turns the outcome into an exit code. Run drives a fixed sequence of
 * scenarios, each wrapped by Measure, which pumps the dispatcher until the step's task finishes.
 * Later steps depend on earlier ones: the material drop targets the mesh item created first, and
 * the framing check reuses the normalized model. Results go to report.json, and the report's pass
 * flag becomes Run's return value.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using InRef.Models.AssetLibrary;
using InRef.Services;
using InRef.Services.AssetLibrary;
using InRef.ViewModels;

namespace InRef.Services;

internal static class ModelMaterialPerformanceHarness
{
    /// <summary>
    /// Returns false when the flag is absent so normal startup can continue. Otherwise it returns
    /// true and sets exitCode to 0 when the report passed, to 2 when a budget failed, or to 1 when
    /// any exception escaped Run; in that last case the exception text is also written to
    /// failure.txt.
    /// </summary>
    internal static bool TryRunFromArgs(string[] args, out int exitCode)
    {
        exitCode = 0;
        int index = Array.IndexOf(args, "--model-material-perf");
        if (index < 0) return false;

        // The argument after the flag names the output folder. If the flag is last, a folder named
        // model-material-performance under the current directory is used.
        string output = Path.GetFullPath(index + 1 < args.Length ? args[index + 1] : "model-material-performance");
        Directory.CreateDirectory(output);
        try { exitCode = Run(output) ? 0 : 2; }
        catch (Exception exception) { File.WriteAllText(Path.Combine(output, "failure.txt"), exception.ToString()); Console.Error.WriteLine(exception); exitCode = 1; }
        return true;
    }

    private static bool Run(string output)
    {
        // Points preferences at a profile folder inside the output directory, and the using
        // declaration disposes it when Run returns or throws.
        using var profile = UserPreferencesService.UseIsolatedProfileForDiagnostics(Path.Combine(output, "profile"));
        string modelPath = Path.Combine(output, "dense-torus-100352-triangles.obj");
        // The mesh file is rewritten on every run, so every run imports identical content.
        WriteTorus(modelPath);
        var measurements = new List<Measurement>();

        // Offscreen means hidden and activated=false, never WindowState.Minimized.
        var previousShutdown = Application.Current.ShutdownMode;
        // While the probe window is open and then closed, shutdown waits for an explicit call, so
        // closing the window cannot end the application; the finally block restores the previous
        // mode.
        Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        var window = new ProbeWindow
        {
            Width = 1180,
            Height = 780,
            Left = -20000,
            Top = -20000,
            ShowActivated = false,
            ShowInTaskbar = false,
            Title = "InRef mesh and material performance probe"
        };
        var vm = (MainViewModel)window.DataContext;
        // Uses the same two router calls as a real drag: hover evaluation must accept the payload
        // before the insert is attempted, and either refusal throws, which fails the run.
        async Task Drop(LocalAssetLibraryInsertRequest request, Point point)
        {
            var data = VaultDragPayloadRegistry.Create(request, request.SourcePath);
            Require(VaultBoardDropRouter.EvaluateDrop(data, vm, point, null).CanDrop, "Production hover rejected fixture.");
            Require(await VaultBoardDropRouter.TryInsertAsync(data, vm, point), "Production drop did not handle fixture.");
        }
        try
        {
            window.Show();
            // Pumping for 700 ms lets the window finish loading before the first measurement
            // starts its timer.
            Pump(Task.Delay(700));
            var import = new LocalAssetLibraryInsertRequest
            {
                Operation = LocalAssetLibraryInsertOperation.AddMediaFile,
                ContentKind = LocalAssetLibraryContentKind.Model,
                SourcePath = modelPath,
                DisplayName = "Dense torus"
            };
            {
                // Counts are checked relative to this starting value, so any items the board
                // already holds do not affect the checks.
                int before = vm.Board.Items.Count;
                Measure("dense-mesh-cold-drop", () => Drop(import, new Point(200, 200)), measurements);
                Require(vm.Board.Items.Count == before + 1, "The dense mesh drop did not add one item.");
                // The drop leaves the new item selected, and this reference is kept as the target
                // for the material-on-mesh drop and the inspection steps.
                var denseItem = vm.Board.SelectedItem ?? throw new InvalidOperationException("No selected mesh after drop.");
                Require(denseItem.CanInspectModel && File.Exists(denseItem.ModelPreviewPath), "Dense mesh lacks a usable preview.");
                Measure("dense-mesh-repeat-drop", () => Drop(import, new Point(900, 200)), measurements);
                Require(vm.Board.Items.Count == before + 2, "The repeated mesh drop did not add one item.");

                LocalAssetMaterial? material = null;
                // The catalog load runs on the thread pool, so the dispatcher gaps for this step
                // cover only the awaiting continuation, not the load itself.
                Measure("bundled-material-cold-validate", async () => material = await Task.Run(() => BundledMaterialCatalog.TryLoad("asset-fantasy-oak-planks", null)), measurements);
                Require(material is not null, "The bundled oak material is missing.");
                BundledMaterialCatalog.TryGetLatestRevision("asset-fantasy-oak-planks", out int materialRevision);
                var materialRequest = new LocalAssetLibraryInsertRequest
                {
                    Operation = LocalAssetLibraryInsertOperation.ApplyMaterial,
                    ContentKind = LocalAssetLibraryContentKind.Material,
                    AssetId = "asset-fantasy-oak-planks",
                    AssetRevision = materialRevision,
                    ProviderId = "inref-web-store",
                    SourcePath = material!.SourceManifestPath,
                    PreviewPath = BundledMaterialCatalog.TryGetBoardAssetPreviewPath("asset-fantasy-oak-planks"),
                    DisplayName = material.Title,
                    Material = material
                };
                // Dropping on empty board space must add a standalone material item, so each of
                // these two drops raises the count by one.
                Measure("material-ball-cold-drop", () => Drop(materialRequest, new Point(1600, 200)), measurements);
                Require(vm.Board.Items.Count == before + 3 && vm.Board.SelectedItem?.ModelMaterial.IsMaterialAssetSpecimen == true, "Material drop did not create the board-ready material specimen.");
                Measure("material-ball-repeat-drop", () => Drop(materialRequest, new Point(2300, 200)), measurements);
                Require(vm.Board.Items.Count == before + 4, "Repeated material ball drop did not create one item.");

                var beforeMaterial = vm.GetModelImportDiagnostics();
                // Aiming at the centre of the mesh's world bounds makes the drop land on that
                // item; for an item at X 200 with width 300 the point is X 350. The 5000 ms
                // observation window keeps sampling dispatcher gaps for follow-up work after the
                // drop completes.
                Measure("material-on-dense-mesh-drop", () => Drop(materialRequest, new Point(denseItem.X + denseItem.WorldBounds.Width * 0.5, denseItem.Y + denseItem.WorldBounds.Height * 0.5)), measurements, 5000);
                // Difference of the view model's heavy UI-thread operation counter across this
                // drop; the report passes only when it is zero.
                long heavyWorkDuringMaterialDrop = vm.GetModelImportDiagnostics().HeavyUiThreadOperations - beforeMaterial.HeavyUiThreadOperations;
                // The count must still be before + 4, proving the material was applied to the mesh
                // rather than added as a new item.
                Require(vm.Board.Items.Count == before + 4 && denseItem.ModelMaterial.SourceAssetId == materialRequest.AssetId, "Material application created an extra item or did not update the target mesh.");

                // Captured right after the drop, so the report shows whether applying the material
                // opened the inspector by itself; passing requires that it did not.
                bool inspectionOpenBefore = vm.IsModelInspectorOpenFor(denseItem);
                Pump(Task.Delay(1000));
                // Stopping any inspection and then pausing lets the explicit inspection below
                // start from a closed inspector.
                vm.StopActiveModelInspection(false);
                Pump(Task.Delay(300));
                Measure("dense-explicit-live-inspection", async () =>
                {
                    Require(vm.RequestInspectModel(denseItem), "Explicit inspection did not accept the dense mesh.");
                    // Polls every 10 ms for a live frame and gives up after 25 seconds with a
                    // TimeoutException, which fails the whole run.
                    var timeout = Stopwatch.StartNew();
                    while (!denseItem.IsModelLiveFrameReady)
                    {
                        if (timeout.Elapsed.TotalSeconds > 25) throw new TimeoutException("The explicit dense model inspection did not present a live frame.");
                        await Task.Delay(10);
                    }
                }, measurements);
                Measure("dense-live-orbit-180-frames", async () =>
                {
                    // The 180 steps sweep yaw from 0 to 358 degrees while pitch swings between
                    // about -60 and 60 degrees (angle 16 gives 60 × sin 1.6 ≈ 60). The 10 ms delay
                    // yields the UI thread between steps.
                    for (int angle = 0; angle < 180; angle++)
                    {
                        denseItem.ModelYawDegrees = angle * 2;
                        denseItem.ModelPitchDegrees = 60 * Math.Sin(angle * .1);
                        await Task.Delay(10);
                    }
                }, measurements);
                vm.StopActiveModelInspection(false);
                Pump(Task.Delay(300));

                // A separate preview service loads the same OBJ outside the board, providing the
                // normalized model used for scene creation and framing.
                var service = new Model3DPreviewService();
                Model3DGroup? normalized = null;
                Measure("dense-normalized-load", async () => normalized = await service.LoadNormalizedModelAsync(modelPath, default), measurements);
                Model3DPbrScene? scene = null;
                // Scene creation is synchronous, so it is wrapped in a completed task for Measure.
                // Only its timing is kept, and the scene is disposed right after.
                Measure("dense-pbr-create-scene", () => { scene = Model3DPbrMaterialPipeline.CreateScene(normalized!, material!.Settings, 28, -18, 1, true, 0, false, false, null); return Task.CompletedTask; }, measurements);
                scene?.Dispose();

                var framing = MeasureFraming(normalized!);
                ValidateWelcomeHover(output);

                // Every measurement whose name contains "drop", including the material-on-mesh
                // drop, must keep its largest dispatcher gap at or under 50 ms; the orbit step has
                // the same limit.
                bool dropBudget = measurements.Where(row => row.Name.Contains("drop", StringComparison.Ordinal)).All(row => row.MaximumDispatcherGapMs <= 50);
                bool liveBudget = measurements.Single(row => row.Name == "dense-live-orbit-180-frames").MaximumDispatcherGapMs <= 50;
                // A missing override bitmap counts as a failure, the same as one that is not
                // frozen.
                bool frozenOverride = denseItem.ModelPreviewBitmapOverride?.IsFrozen == true;
                var report = new
                {
                    passed = dropBudget && liveBudget && heavyWorkDuringMaterialDrop == 0 && !inspectionOpenBefore && frozenOverride && framing.P95Ms <= 2 && framing.MaximumRelativeError <= 1e-10,
                    exactFramingMatched = true,
                    welcomeHoverValidated = true,
                    inspectionOpenBeforeMaterialDrop = inspectionOpenBefore,
                    denseReviewPreviewUsesFrozenConsumerBitmap = frozenOverride,
                    dropLimitMilliseconds = 50,
                    framingP95LimitMilliseconds = 2,
                    dropBudgetPassed = dropBudget,
                    liveOrbitBudgetPassed = liveBudget,
                    heavyWorkDuringMaterialDrop,
                    excludedSyntheticCreateSceneP95Reason = "dense-pbr-create-scene deliberately invokes the synchronous unprepared API; it does not represent the asynchronous production inspection route and is excluded from acceptance.",
                    productionRoute = "Production VaultBoardDropRouter.TryInsertAsync in an offscreen full editor shell; synthetic trusted IDataObject, no physical OLE drag or monitor FPS assertion.",
                    fixture = new { triangles = 100352, vertices = 50176, path = modelPath, boardItemsAfter = vm.Board.Items.Count },
                    measurements,
                    framing
                };
                // The anonymous object's property names are used as the JSON keys exactly as
                // written.
                File.WriteAllText(Path.Combine(output, "report.json"), System.Text.Json.JsonSerializer.Serialize(report, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
                Console.WriteLine($"Mesh/material performance: correctness passed; drop budget {dropBudget}; framing p95 {framing.P95Ms:F3} ms.");
                return report.passed;
            }
        }
        finally
        {
            // Closing runs before the shutdown mode is restored, so it cannot end the application;
            // suppressed prompts let Close proceed without a dialog.
            using (BoardCloseGuard.SuppressConfirmedPrompts()) window.Close();
            Application.Current.ShutdownMode = previousShutdown;
        }
    }

    /// <summary>
    /// Times one step and samples a 5 ms Send-priority timer while it runs. Each gap between ticks
    /// shows how long the UI thread was busy, so a 50 ms gap means the thread was blocked for about
    /// that long. Dispatcher hooks record up to 100 operations lasting 20 ms or more, and the 12
    /// slowest go into the result. This method must run on the UI thread, because it uses the
    /// current dispatcher.
    /// </summary>
    private static void Measure(string name, Func<Task> action, ICollection<Measurement> output, int observationMs = 120)
    {
        var gaps = new List<double>();
        var operations = new Dictionary<DispatcherOperation, long>();
        var slowOperations = new List<DispatcherMeasurement>();
        var dispatcher = Dispatcher.CurrentDispatcher;
        // Reads the operation's private delegate field to name each slow callback. If the field is
        // not found, the callback is reported as "." with target "static".
        var methodField = typeof(DispatcherOperation).GetField("_method", BindingFlags.Instance | BindingFlags.NonPublic);
        long last = Stopwatch.GetTimestamp();
        var timer = new DispatcherTimer(DispatcherPriority.Send) { Interval = TimeSpan.FromMilliseconds(5) };
        timer.Tick += (_, _) => { long now = Stopwatch.GetTimestamp(); gaps.Add(Stopwatch.GetElapsedTime(last, now).TotalMilliseconds); last = now; };
        timer.Start();
        Pump(Task.Delay(30)); // Let timer/load startup settle before measuring the new transaction.
        // Gaps from the settling pump are discarded and the baseline is reset, so the first sample
        // starts with the step.
        gaps.Clear();
        last = Stopwatch.GetTimestamp();
        void OnOperationStarted(object? sender, DispatcherHookEventArgs args) => operations[args.Operation] = Stopwatch.GetTimestamp();
        void OnOperationCompleted(object? sender, DispatcherHookEventArgs args)
        {
            // Operations that started before the hooks were attached have no entry and are
            // skipped.
            if (!operations.Remove(args.Operation, out long started)) return;
            double elapsed = Stopwatch.GetElapsedTime(started).TotalMilliseconds;
            if (elapsed < 20 || slowOperations.Count >= 100) return;
            var method = methodField?.GetValue(args.Operation) as Delegate;
            slowOperations.Add(new DispatcherMeasurement(
                elapsed,
                args.Operation.Priority.ToString(),
                $"{method?.Method.DeclaringType?.FullName}.{method?.Method.Name}",
                method?.Target?.GetType().FullName ?? "static"));
        }
        dispatcher.Hooks.OperationStarted += OnOperationStarted;
        dispatcher.Hooks.OperationCompleted += OnOperationCompleted;
        var sw = Stopwatch.StartNew();
        double kickoffMilliseconds = 0;
        try
        {
            var task = action();
            // Time until action returns, which covers the synchronous part of the step up to its
            // first incomplete await.
            kickoffMilliseconds = sw.Elapsed.TotalMilliseconds;
            Pump(task);
            // ElapsedMs stops when the task completes. The observation pump after it still adds
            // gap samples but no elapsed time.
            sw.Stop();
            Pump(Task.Delay(observationMs));
        }
        finally
        {
            timer.Stop();
            dispatcher.Hooks.OperationStarted -= OnOperationStarted;
            dispatcher.Hooks.OperationCompleted -= OnOperationCompleted;
        }
        // Sorting lets Percentile index directly and makes the last element the largest gap.
        gaps.Sort();
        output.Add(new Measurement(name, sw.Elapsed.TotalMilliseconds, Percentile(gaps, .95), gaps.Count == 0 ? 0 : gaps[^1], gaps.Count, kickoffMilliseconds, slowOperations.OrderByDescending(row => row.ElapsedMs).Take(12).ToArray()));
    }

    /// <summary>
    /// Flattens every mesh vertex into root space, then compares Model3DFraming.MaximumZoom with a
    /// brute-force projection of all vertices over 180 views. Only the optimized call is timed. A
    /// mismatch above 1e-10 throws, so returning at all means the error bound held.
    /// </summary>
    private static FramingMeasurement MeasureFraming(Model3DGroup model)
    {
        var points = new List<Point3D>();
        void Collect(Model3D source, Matrix3D parent)
        {
            var transform = source.Transform?.Value ?? Matrix3D.Identity;
            // Appending the parent after the node's own transform carries points outward toward
            // the root's space.
            transform.Append(parent);
            if (source is GeometryModel3D geometry && geometry.Geometry is MeshGeometry3D mesh)
                foreach (var point in mesh.Positions) points.Add(transform.Transform(point));
            if (source is Model3DGroup group) foreach (var child in group.Children) Collect(child, transform);
        }
        Collect(model, Matrix3D.Identity);
        var durations = new List<double>();
        double maxRelative = 0;
        for (int index = 0; index < 180; index++)
        {
            double yaw = index * 2;
            double pitch = 70 * Math.Sin(index * .1);
            // Index mod 3 cycles the viewport through tall 180×640, wide 640×180 and square
            // 640×640.
            double width = index % 3 == 0 ? 180 : 640;
            double height = index % 3 == 1 ? 180 : 640;
            long start = Stopwatch.GetTimestamp();
            double actual = Model3DFraming.MaximumZoom(model, yaw, pitch, width, height);
            durations.Add(Stopwatch.GetElapsedTime(start).TotalMilliseconds);
            double expected = BruteForceMaximumZoom(points, yaw, pitch, width, height);
            // The 0.001 floor on the denominator keeps a near-zero expected zoom from inflating
            // the error; expected 0.5 and actual 0.5000001 give 2e-7.
            maxRelative = Math.Max(maxRelative, Math.Abs(actual - expected) / Math.Max(.001, expected));
        }
        durations.Sort();
        Require(maxRelative <= 1e-10, "Optimized framing differs from every-vertex projected bounds.");
        return new FramingMeasurement(points.Count, durations.Count, Percentile(durations, .95), durations[^1], maxRelative);
    }

    /// <summary>
    /// Rotates each point by pitch about X, clamped to ±89 degrees, and then by yaw about Y. It
    /// then finds the depth at which the point fits inside a half-field of tan(21°) × 0.9 ≈ 0.3455,
    /// and returns 3 divided by the largest such depth, clamped to 0.001–3. In a square view, the
    /// point (0.3455, 0, 0) needs depth 1, which gives zoom 3.
    /// </summary>
    private static double BruteForceMaximumZoom(List<Point3D> points, double yaw, double pitch, double width, double height)
    {
        var transform = Matrix3D.Identity;
        transform.Rotate(new Quaternion(new Vector3D(1, 0, 0), Math.Clamp(pitch, -89, 89)));
        transform.Rotate(new Quaternion(new Vector3D(0, 1, 0), yaw));
        double half = Math.Tan(Math.PI * 21 / 180) * .9;
        // The shorter side narrows its half-extent by the aspect ratio: a 180×640 view gives
        // halfWidth = half × 0.28125 and leaves halfHeight at half.
        double halfWidth = half * Math.Min(1, width / height);
        double halfHeight = half * Math.Min(1, height / width);
        // Starting at 0.01 means an empty point list yields 3 / 0.01 = 300, which is clamped to 3.
        double depth = .01;
        foreach (var source in points)
        {
            var point = transform.Transform(source);
            depth = Math.Max(depth, point.Z + Math.Max(Math.Abs(point.X) / Math.Max(1e-6, halfWidth), Math.Abs(point.Y) / Math.Max(1e-6, halfHeight)));
        }
        return Math.Clamp(3 / Math.Max(.01, depth), .001, 3);
    }

    /// <summary>
    /// Writes an OBJ torus with radius 1 and tube radius 0.31. It has 256 × 196 = 50176 vertices,
    /// each with a normal and a texture coordinate, and two triangles per grid cell for 100352
    /// faces. The output depends only on the constants.
    /// </summary>
    private static void WriteTorus(string path)
    {
        using var writer = new StreamWriter(path);
        writer.WriteLine("# Deterministic InRef performance torus, 100352 triangles");
        const int major = 256, minor = 196;
        for (int i = 0; i < major; i++) for (int j = 0; j < minor; j++)
        {
            double u = Math.Tau * i / major, v = Math.Tau * j / minor;
            double radius = 1 + .31 * Math.Cos(v);
            // Round-trip formatting under invariant culture keeps every double exact and uses a
            // dot as the separator, so the file is identical on any machine culture.
            writer.WriteLine(FormattableString.Invariant($"v {radius * Math.Cos(u):R} {.31 * Math.Sin(v):R} {radius * Math.Sin(u):R}"));
            writer.WriteLine(FormattableString.Invariant($"vn {Math.Cos(v) * Math.Cos(u):R} {Math.Sin(v):R} {Math.Cos(v) * Math.Sin(u):R}"));
            writer.WriteLine(FormattableString.Invariant($"vt {i / (double)major:R} {j / (double)minor:R}"));
        }
        // Places all faces in one smoothing group.
        writer.WriteLine("s 1");
        for (int i = 0; i < major; i++) for (int j = 0; j < minor; j++)
        {
            // OBJ indices start at 1, and the modulo wraps the last ring and tube column back to
            // the first so the surface closes. For example, i = 255 and j = 195 give a = 50176, b
            // = 196, c = 1 and d = 49981.
            int a = i * minor + j + 1, b = ((i + 1) % major) * minor + j + 1, c = ((i + 1) % major) * minor + ((j + 1) % minor) + 1, d = i * minor + ((j + 1) % minor) + 1;
            // One index serves position, texture and normal, because the three lists were written
            // in lockstep, one entry per grid point.
            writer.WriteLine($"f {a}/{a}/{a} {b}/{b}/{b} {c}/{c}/{c}");
            writer.WriteLine($"f {a}/{a}/{a} {c}/{c}/{c} {d}/{d}/{d}");
        }
    }

    /// <summary>
    /// MainWindow subclass built with base(true). Returning no automation peer keeps UI automation
    /// from building a peer tree for it.
    /// </summary>
    private sealed class ProbeWindow : MainWindow
    {
        internal ProbeWindow() : base(true) { }
        protected override AutomationPeer? OnCreateAutomationPeer() => null;
    }

    /// <summary>
    /// Uses paths that are never created. The hover preview must accept a single local model path
    /// without touching the disk, while the real drop check must reject it because the file is
    /// missing. The preview must refuse each listed path form, a payload of 257 entries, and a
    /// board file mixed with media.
    /// </summary>
    private static void ValidateWelcomeHover(string output)
    {
        string absent = Path.Combine(output, "absent-hover-fixture.obj");
        var data = new DataObject(DataFormats.FileDrop, new[] { absent });
        Require(EmptyWorkspaceDropPolicy.HasSupportedDropPreview(data), "A valid local model path did not produce an I/O-free hover hint.");
        Require(!EmptyWorkspaceDropPolicy.CanCreateBoardFromDrop(data), "Actual drop validation accepted a missing hover specimen.");
        foreach (string unsafePath in new[] { @"\\server\model.obj", @"C:\safe\..\model.obj", @"C:\model.obj:stream", @"C:\CON.obj" })
            Require(!EmptyWorkspaceDropPolicy.HasSupportedDropPreview(new DataObject(DataFormats.FileDrop, new[] { unsafePath })), "Hover accepted an unsafe path: " + unsafePath);
        Require(!EmptyWorkspaceDropPolicy.HasSupportedDropPreview(new DataObject(DataFormats.FileDrop, Enumerable.Repeat(absent, 257).ToArray())), "Hover accepted an oversized file-drop payload.");
        Require(!EmptyWorkspaceDropPolicy.HasSupportedDropPreview(new DataObject(DataFormats.FileDrop, new[] { absent, Path.Combine(output, "absent-board.inref") })), "Hover accepted a mixed board and media payload.");
    }

    /// <summary>
    /// Runs a nested dispatcher loop until the task finishes, so work the task posts back to the UI
    /// thread can progress while the harness blocks there. A thread-pool continuation posts a
    /// Send-priority callback that ends the frame. GetResult then rethrows any failure of the task,
    /// and an already completed task skips the loop.
    /// </summary>
    private static void Pump(Task task)
    {
        if (!task.IsCompleted)
        {
            var frame = new DispatcherFrame();
            task.ContinueWith(_ => Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() => frame.Continue = false)), TaskScheduler.Default);
            Dispatcher.PushFrame(frame);
        }
        task.GetAwaiter().GetResult();
    }
    /// <summary>
    /// Expects an ascending list and uses the nearest-rank index ceil(n × q) − 1. For 180 values at
    /// 0.95 this is index 170; an empty list yields 0.
    /// </summary>
    private static double Percentile(List<double> values, double quantile) => values.Count == 0 ? 0 : values[Math.Clamp((int)Math.Ceiling(values.Count * quantile) - 1, 0, values.Count - 1)];
    /// <summary>
    /// The thrown InvalidOperationException reaches TryRunFromArgs, which turns it into exit code
    /// 1.
    /// </summary>
    private static void Require(bool condition, string message) { if (!condition) throw new InvalidOperationException(message); }
    private sealed record DispatcherMeasurement(double ElapsedMs, string Priority, string Callback, string TargetType);
    /// <summary>
    /// The gap fields include samples from the observation window after the step finished, while
    /// ElapsedMs does not.
    /// </summary>
    private sealed record Measurement(string Name, double ElapsedMs, double DispatcherP95GapMs, double MaximumDispatcherGapMs, int DispatcherSamples, double SynchronousKickoffMs, DispatcherMeasurement[] SlowDispatcherOperations);
    private sealed record FramingMeasurement(int EvaluatedVertices, int Angles, double P95Ms, double MaximumMs, double MaximumRelativeError);
}
