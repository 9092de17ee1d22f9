using System.Diagnostics;
using System.Reflection;
using InRef.Services.Bridges;
using InRef.Systems.Diagnostics.Smoke;

namespace InRef.Systems.Bridges.Diagnostics;

/// <summary>
/// Runs the Blender bridge lifecycle checks against a scratch bridge folder and reports them as a
/// BlenderBridgeLifecycleRegressionResult: archive retention, active jobs and linked folders kept,
/// a cancelled send leaving nothing behind, hostile receipts refused, and the add-on bundle's size
/// and count bounds. The process-tree checks need Blender and the bundled add-on; without them
/// they are reported as skipped.
/// </summary>
public static class BlenderBridgeSmokeHarness
{
    public const string CommandLineSwitch = "--blender-bridge-smoke";

    public static bool TryRunFromArgs(string[] args, out int exitCode)
        => DiagnosticSmokeRun.TryRun(args, CommandLineSwitch, Run, out exitCode);

    private static object Run(string outputDirectory)
    {
        string root = Path.Combine(outputDirectory, "bridge-" + Guid.NewGuid().ToString("N"));
        var skipped = new List<string>();
        try
        {
            var now = DateTime.UtcNow;
            var policy = new BlenderBridgeQueueRetentionPolicy(TimeSpan.FromHours(1), TimeSpan.FromDays(1), TimeSpan.FromDays(14), 3, 250);
            string processed = Path.Combine(root, "processed");
            Directory.CreateDirectory(processed);
            for (int index = 0; index < 5; index++)
            {
                string manifest = Path.Combine(processed, $"job-{index}.json");
                File.WriteAllText(manifest, new string('x', 100));
                File.SetLastWriteTimeUtc(manifest, now.AddMinutes(-index));
            }
            // An active job keeps its payload however old it is.
            string activePayload = Path.Combine(root, "library", "active-job");
            Directory.CreateDirectory(activePayload);
            File.WriteAllText(Path.Combine(activePayload, "001.png"), "payload");
            Directory.CreateDirectory(Path.Combine(root, "queue"));
            File.WriteAllText(Path.Combine(root, "queue", "active-job.json"), "{}");
            Directory.SetLastWriteTimeUtc(activePayload, now.AddDays(-30));

            var pruned = BlenderBridgeQueueLifecycle.Prune(root, now, policy);
            string[] kept = Directory.GetFiles(processed, "*.json");
            long keptBytes = kept.Sum(static path => new FileInfo(path).Length);
            bool activeJobPreserved = pruned.PreservedActiveJobs == 1 && File.Exists(Path.Combine(activePayload, "001.png"));
            // Three manifests fit the count limit but only two fit the 250-byte limit.
            bool archiveLimitsEnforced = kept.Length == 2 && pruned.DeletedArchiveManifests == 3;

            bool reparseSentinelPreserved = false, fingerprintReparseSentinelPreserved = false;
            string outside = Path.Combine(outputDirectory, "outside-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(outside);
            string sentinel = Path.Combine(outside, "sentinel.txt");
            File.WriteAllText(sentinel, "must survive");
            string linkedRoot = Path.Combine(outputDirectory, "linked-" + Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateSymbolicLink(linkedRoot, outside);
                Directory.CreateDirectory(Path.Combine(outside, "processed"));
                File.WriteAllText(Path.Combine(outside, "processed", "old.json"), "{}");
                File.SetLastWriteTimeUtc(Path.Combine(outside, "processed", "old.json"), now.AddDays(-60));
                BlenderBridgeQueueLifecycle.Prune(linkedRoot, now, policy);
                reparseSentinelPreserved = File.Exists(sentinel) && File.Exists(Path.Combine(outside, "processed", "old.json"));

                string linkedBundle = Path.Combine(outputDirectory, "linked-bundle-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(linkedBundle);
                File.WriteAllText(Path.Combine(linkedBundle, "__init__.py"), "# add-on");
                Directory.CreateSymbolicLink(Path.Combine(linkedBundle, "escape"), outside);
                fingerprintReparseSentinelPreserved = Fingerprint(linkedBundle) is null && File.Exists(sentinel);
                Directory.Delete(Path.Combine(linkedBundle, "escape"));
                Directory.Delete(linkedBundle, recursive: true);
            }
            catch (Exception exception) when (exception is UnauthorizedAccessException or IOException)
            {
                skipped.Add("linked-folder checks: this account cannot create symbolic links (" + exception.Message + ")");
            }
            finally
            {
                try { if (Directory.Exists(linkedRoot)) Directory.Delete(linkedRoot); } catch { }
                try { Directory.Delete(outside, recursive: true); } catch { }
            }

            // A send cancelled part-way leaves no staging folder, payload or queue document.
            string sendRoot = Path.Combine(root, "send");
            using (var cancelled = new CancellationTokenSource())
            {
                cancelled.Cancel();
                var payload = new BlenderBridgeImagePayload("Image", ".png", [1, 2, 3], 0, 0, 10, 10, 0, 1, 0);
                try { new BlenderBridgeQueueWriter(sendRoot).EnqueueAsync("Board", [payload], cancelled.Token).GetAwaiter().GetResult(); }
                catch (OperationCanceledException) { }
            }
            bool lateWritesPrevented = !Directory.Exists(Path.Combine(sendRoot, "library"))
                || Directory.GetFileSystemEntries(Path.Combine(sendRoot, "library")).Length == 0;
            lateWritesPrevented &= !Directory.Exists(Path.Combine(sendRoot, "queue"))
                || Directory.GetFileSystemEntries(Path.Combine(sendRoot, "queue")).Length == 0;

            // A receipt naming another add-on folder and another program is never taken as current.
            string receiptRoot = Path.Combine(root, "receipt");
            Directory.CreateDirectory(receiptRoot);
            File.WriteAllText(Path.Combine(receiptRoot, "addon-receipt.json"),
                $$"""{"success":true,"manifestVersion":{{BlenderAddonInstaller.ManifestVersion}},"addonVersion":"{{BlenderBridgeService.AddonVersion}}","addonFingerprint":"{{BlenderAddonInstaller.BundledAddonFingerprint}}","addonPath":"{{root.Replace("\\", "\\\\")}}","blenderExecutable":"C:\\Windows\\System32\\cmd.exe"}""");
            bool hostileReceiptRejected = !BlenderAddonInstaller.IsCurrentReceipt(receiptRoot, @"C:\Windows\System32\cmd.exe", out _);
            File.WriteAllText(Path.Combine(receiptRoot, "addon-receipt.json"), "{ not json");
            hostileReceiptRejected &= !BlenderAddonInstaller.IsCurrentReceipt(receiptRoot, null, out var unreadable) && unreadable is null;

            // The add-on bundle bounds: 8 MiB for one file or in total, and 64 files.
            string bundle = Path.Combine(root, "bundle");
            Directory.CreateDirectory(bundle);
            File.WriteAllText(Path.Combine(bundle, "__init__.py"), "# add-on");
            bool validBundleHashed = Fingerprint(bundle) is { Length: 64 };
            File.WriteAllBytes(Path.Combine(bundle, "large.bin"), new byte[8 * 1024 * 1024 + 1]);
            bool oversizedBundleRejected = validBundleHashed && Fingerprint(bundle) is null;
            File.Delete(Path.Combine(bundle, "large.bin"));
            for (int index = 0; index < 3; index++) File.WriteAllBytes(Path.Combine(bundle, $"part{index}.bin"), new byte[3 * 1024 * 1024]);
            bool aggregateLimitEnforced = Fingerprint(bundle) is null;
            for (int index = 0; index < 3; index++) File.Delete(Path.Combine(bundle, $"part{index}.bin"));
            for (int index = 0; index < 64; index++) File.WriteAllText(Path.Combine(bundle, $"module{index}.py"), "pass");
            bool fileCountLimitEnforced = Fingerprint(bundle) is null;

            var (cancelledProcessTreeStopped, timeoutProcessTreeStopped) = InstallStopsBlender(root, skipped);

            var result = new BlenderBridgeLifecycleRegressionResult(
                kept.Length, keptBytes, activeJobPreserved, reparseSentinelPreserved, cancelledProcessTreeStopped, timeoutProcessTreeStopped,
                lateWritesPrevented, hostileReceiptRejected, oversizedBundleRejected, fileCountLimitEnforced,
                aggregateLimitEnforced, fingerprintReparseSentinelPreserved);
            foreach (string skip in skipped) Console.WriteLine("SKIP: " + skip);
            var failures = new List<string>();
            void Check(bool passed, string name, bool skippable = false) { if (!passed && !skippable) failures.Add(name); }
            Check(archiveLimitsEnforced, "archive retention by count and size");
            Check(activeJobPreserved, "active job preserved");
            Check(reparseSentinelPreserved, "linked bridge folder left alone", skipped.Any(static s => s.StartsWith("linked", StringComparison.Ordinal)));
            Check(fingerprintReparseSentinelPreserved, "linked add-on entry refused", skipped.Any(static s => s.StartsWith("linked", StringComparison.Ordinal)));
            Check(lateWritesPrevented, "cancelled send left nothing behind");
            Check(hostileReceiptRejected, "hostile receipt refused");
            Check(oversizedBundleRejected, "oversized add-on file refused");
            Check(aggregateLimitEnforced, "add-on total size bound");
            Check(fileCountLimitEnforced, "add-on file count bound");
            bool noBlender = skipped.Any(static s => s.StartsWith("process-tree", StringComparison.Ordinal));
            Check(cancelledProcessTreeStopped, "cancelled install stopped Blender", noBlender);
            Check(timeoutProcessTreeStopped, "timed-out install stopped Blender", noBlender);
            DiagnosticSmokeRun.Require(failures.Count == 0, "Blender bridge lifecycle checks failed: " + string.Join("; ", failures));
            return new { result, skipped };
        }
        finally
        {
            try { Directory.Delete(root, recursive: true); } catch { }
        }
    }

    /// <summary>
    /// With Blender and the bundled add-on present, an install that is cancelled, or that runs
    /// past its deadline, must stop the Blender it started.
    /// </summary>
    private static (bool Cancelled, bool TimedOut) InstallStopsBlender(string root, List<string> skipped)
    {
        string? blender = BlenderAddonInstaller.FindBlenderExecutable(null);
        if (blender is null || BlenderAddonInstaller.BundledAddonFingerprint.Length == 0)
        {
            skipped.Add("process-tree stop: Blender or the bundled add-on is not installed");
            return (false, false);
        }
        static bool Stopped(int processId)
        {
            try
            {
                using var process = Process.GetProcessById(processId);
                return process.WaitForExit(5000);
            }
            catch (ArgumentException) { return true; }
        }

        int cancelledId = 0;
        bool threw = false;
        using (var cancellation = new CancellationTokenSource())
        {
            var cancelOnStart = new BlenderAddonInstallExecutionOptions { ProcessStarted = id => { cancelledId = id; cancellation.Cancel(); } };
            try { BlenderAddonInstaller.InstallAsync(Path.Combine(root, "install"), blender, cancellation.Token, cancelOnStart).GetAwaiter().GetResult(); }
            catch (OperationCanceledException) { threw = true; }
        }

        int timedOutId = 0;
        var shortDeadline = new BlenderAddonInstallExecutionOptions { Timeout = TimeSpan.FromMilliseconds(200), ProcessStarted = id => timedOutId = id };
        var timedOut = BlenderAddonInstaller.InstallAsync(Path.Combine(root, "install"), blender, CancellationToken.None, shortDeadline).GetAwaiter().GetResult();
        return (threw && cancelledId != 0 && Stopped(cancelledId), !timedOut.Succeeded && timedOutId != 0 && Stopped(timedOutId));
    }

    /// <summary>The installer's private bundle hash, or null when the folder is refused.</summary>
    private static string? Fingerprint(string folder)
    {
        MethodInfo method = typeof(BlenderAddonInstaller).GetMethod("ComputeFingerprint", BindingFlags.NonPublic | BindingFlags.Static)
            ?? throw new MissingMethodException(nameof(BlenderAddonInstaller), "ComputeFingerprint");
        return (string?)method.Invoke(null, [folder]);
    }
}
