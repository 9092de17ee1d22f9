/*
 * Exercises the Blender bridge queue inside a throwaway folder. The writer stages images under
 * library/<jobId> and publishes a queue/<jobId>.json manifest, and the lifecycle pruner decides
 * what in that tree may be deleted. Each test instance gets its own GUID-named root, which Dispose
 * removes, so tests share no state. One test follows a single job from enqueue, through being
 * moved into processed/, to pruning. The others check cleanup after a failed enqueue and the
 * retention rules for staging folders, orphaned payloads and archived manifests.
 */
using System.Text.Json;
using InRef.Services.Bridges;
using Xunit;

namespace InRef.Tests.Bridges;

public sealed class BlenderBridgeQueueTests : IDisposable
{
    /// <summary>
    /// A new GUID per instance keeps tests that run in parallel from colliding. The folder is
    /// created by the calls under test, not here, which is why Dispose checks that it exists before
    /// deleting it.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "inref-blender-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_root)) Directory.Delete(_root, true);
    }

    /// <summary>
    /// Builds an image with three content bytes and fixed numbers. Only the name and extension vary
    /// between calls, and the extension's case matters because the writer stores it lowercased.
    /// </summary>
    private static BlenderBridgeImagePayload Image(string name, string extension) =>
        new(name, extension, [1, 2, 3], 120, 50, 40, 20, 0.5, 1, 3);

    [Fact]
    public async Task Enqueued_job_keeps_its_images_until_the_addon_archives_it()
    {
        BlenderBridgeSendResult sent = await new BlenderBridgeQueueWriter(_root)
            .EnqueueAsync("Board", [Image("a", ".png"), Image("b", ".JPG")]);

        Assert.True(sent.Succeeded, sent.Message);
        Assert.Equal(2, sent.ImageCount);
        string document = Path.Combine(_root, "queue", sent.JobId + ".json");
        using (JsonDocument job = JsonDocument.Parse(File.ReadAllText(document)))
        {
            JsonElement images = job.RootElement.GetProperty("images");
            // Stored file names come from position, not from the given name. Images are numbered
            // from 001 in order and their extensions are lowercased, so ("a", ".png") and ("b",
            // ".JPG") become 001.png and 002.jpg.
            Assert.Equal(["001.png", "002.jpg"], images.EnumerateArray().Select(image => image.GetProperty("file").GetString()));
            Assert.All(images.EnumerateArray(), image =>
                Assert.True(File.Exists(Path.Combine(_root, "library", sent.JobId, image.GetProperty("file").GetString()!))));
        }
        // After a successful enqueue, no temporary manifest file may remain beside the published
        // one.
        Assert.Empty(Directory.GetFiles(Path.Combine(_root, "queue"), "*.tmp"));

        // Queued: the payload stays whatever its age.
        Assert.Equal(1, BlenderBridgeQueueLifecycle.Prune(_root, DateTime.UtcNow.AddDays(30)).PreservedActiveJobs);

        // Moving the manifest into processed/ is how an archived job looks to the pruner, and from
        // then on its payload folder is no longer kept.
        Directory.CreateDirectory(Path.Combine(_root, "processed"));
        File.Move(document, Path.Combine(_root, "processed", sent.JobId + ".json"));
        BlenderBridgeQueuePruneResult pruned = BlenderBridgeQueueLifecycle.Prune(_root);
        // With the default policy and the current time, the payload folder is deleted and the
        // single archived manifest is kept, giving (1, 0).
        Assert.Equal((1, 0), (pruned.DeletedPayloadDirectories, pruned.DeletedArchiveManifests));
        Assert.False(Directory.Exists(Path.Combine(_root, "library", sent.JobId)));
    }

    [Fact]
    public async Task A_failed_enqueue_leaves_no_partial_job()
    {
        Directory.CreateDirectory(_root);
        // A plain file named queue, where the writer needs a folder, makes the enqueue fail after
        // library/ already exists. The next assertion checks that library/ is left with nothing
        // from the failed job.
        File.WriteAllText(Path.Combine(_root, "queue"), "not a folder");

        BlenderBridgeSendResult sent = await new BlenderBridgeQueueWriter(_root).EnqueueAsync("Board", [Image("a", ".png")]);

        Assert.False(sent.Succeeded);
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(_root, "library")));
        // An empty image list is refused instead of producing an empty job.
        Assert.False((await new BlenderBridgeQueueWriter(_root).EnqueueAsync("Board", [])).Succeeded);
    }

    [Fact]
    public void Prune_removes_stale_staging_and_orphans_and_trims_archives_newest_first()
    {
        DateTime now = DateTime.UtcNow;
        string library = Path.Combine(_root, "library");
        // Creates a folder under library/ and backdates its write time, so the pruner sees it as
        // exactly that old relative to now.
        string Folder(string name, TimeSpan age)
        {
            string path = Directory.CreateDirectory(Path.Combine(library, name)).FullName;
            Directory.SetLastWriteTimeUtc(path, now - age);
            return path;
        }
        // Names containing .staging- are staging folders, and plain names are payload folders with
        // no queued job. Of each pair, only the older one (two hours, two days) is expected to be
        // removed.
        Folder("job1.staging-x", TimeSpan.FromHours(2));
        string freshStaging = Folder("job2.staging-y", TimeSpan.FromMinutes(5));
        Folder("orphan", TimeSpan.FromDays(2));
        string freshOrphan = Folder("fresh", TimeSpan.FromHours(1));
        string processed = Directory.CreateDirectory(Path.Combine(_root, "processed")).FullName;
        // Four manifests one minute apart, with m0 the newest. With MaximumArchiveManifests = 2
        // the newest two, m0 and m1, survive and m2 and m3 are deleted.
        for (int index = 0; index < 4; index++)
        {
            string manifest = Path.Combine(processed, $"m{index}.json");
            File.WriteAllText(manifest, "{}");
            File.SetLastWriteTimeUtc(manifest, now.AddMinutes(-index));
        }

        BlenderBridgeQueuePruneResult result = BlenderBridgeQueueLifecycle.Prune(
            _root, now, BlenderBridgeQueueRetentionPolicy.Default with { MaximumArchiveManifests = 2 });

        // The result record compares by value, so this one assertion checks every count at once:
        // one stale staging folder, one orphan, two trimmed manifests and no preserved jobs.
        Assert.Equal(new BlenderBridgeQueuePruneResult(1, 1, 2, 0), result);
        Assert.True(Directory.Exists(freshStaging) && Directory.Exists(freshOrphan));
        Assert.Equal(["m0.json", "m1.json"], Directory.GetFiles(processed).Select(Path.GetFileName).Order());
        // A negative lifetime in the policy is rejected with ArgumentOutOfRangeException.
        Assert.Throws<ArgumentOutOfRangeException>(() => BlenderBridgeQueueLifecycle.Prune(
            _root, now, BlenderBridgeQueueRetentionPolicy.Default with { OrphanLifetime = TimeSpan.FromSeconds(-1) }));
    }
}
