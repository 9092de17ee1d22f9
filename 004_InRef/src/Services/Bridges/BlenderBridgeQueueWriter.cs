using System.Text.Json;

namespace InRef.Services.Bridges;

/// <summary>
/// Hands images to the Blender add-on through the bridge folder. A job's images are written to
/// library/&lt;job&gt;.staging-&lt;id&gt;, the folder is renamed to library/&lt;job&gt; once complete,
/// and only then is queue/&lt;job&gt;.json written, so the add-on never sees a job with missing
/// images. The add-on moves handled job documents to processed/ or failed/, and
/// BlenderBridgeQueueLifecycle prunes what is left behind.
/// </summary>
internal sealed class BlenderBridgeQueueWriter
{
    internal const int JobFormatVersion = 1;
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    private readonly string _root;

    internal BlenderBridgeQueueWriter(string root)
    {
        _root = !string.IsNullOrWhiteSpace(root) ? root : throw new ArgumentException("A bridge folder is required.", nameof(root));
    }

    internal async Task<BlenderBridgeSendResult> EnqueueAsync(
        string boardName,
        IReadOnlyList<BlenderBridgeImagePayload> payloads,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(payloads);
        if (payloads.Count == 0) return new(false, 0, "Select one or more images first.", "");
        // Each send first clears what earlier jobs left behind, so the folder does not grow.
        BlenderBridgeQueueLifecycle.Prune(_root);

        string jobId = $"{DateTime.UtcNow:yyyyMMdd'T'HHmmss}-{Guid.NewGuid():N}";
        string libraryRoot = Path.Combine(_root, "library");
        string queueRoot = Path.Combine(_root, "queue");
        string staging = Path.Combine(libraryRoot, $"{jobId}.staging-{Guid.NewGuid():N}");
        string payloadDirectory = Path.Combine(libraryRoot, jobId);
        string temporaryDocument = Path.Combine(queueRoot, jobId + ".json.tmp");
        bool queued = false;
        try
        {
            Directory.CreateDirectory(staging);
            Directory.CreateDirectory(queueRoot);
            var images = new List<object>(payloads.Count);
            for (int index = 0; index < payloads.Count; index++)
            {
                BlenderBridgeImagePayload payload = payloads[index];
                // Files are named by position; the image's own name travels in the job document.
                string fileName = $"{index + 1:D3}{payload.Extension.ToLowerInvariant()}";
                await File.WriteAllBytesAsync(Path.Combine(staging, fileName), payload.ImageBytes, cancellationToken).ConfigureAwait(false);
                images.Add(new
                {
                    file = fileName,
                    name = payload.Name,
                    centerX = payload.CenterX,
                    centerY = payload.CenterY,
                    width = payload.Width,
                    height = payload.Height,
                    rotationRadians = payload.RotationRadians,
                    opacity = payload.Opacity,
                    order = payload.Order
                });
            }

            cancellationToken.ThrowIfCancellationRequested();
            Directory.Move(staging, payloadDirectory);
            string document = JsonSerializer.Serialize(new
            {
                formatVersion = JobFormatVersion,
                jobId,
                board = boardName ?? string.Empty,
                createdUtc = DateTime.UtcNow,
                images
            }, JsonOptions);
            await File.WriteAllTextAsync(temporaryDocument, document, cancellationToken).ConfigureAwait(false);
            // The move makes the job visible to the add-on in one step.
            File.Move(temporaryDocument, Path.Combine(queueRoot, jobId + ".json"));
            queued = true;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return new(false, 0, "Could not queue the images for Blender: " + exception.Message, "");
        }
        finally
        {
            // A failed or cancelled send leaves no partial job behind.
            if (!queued)
            {
                try { File.Delete(temporaryDocument); } catch { }
                BlenderBridgeQueueLifecycle.TryDeleteOwnedDirectory(staging, libraryRoot);
                BlenderBridgeQueueLifecycle.TryDeleteOwnedDirectory(payloadDirectory, libraryRoot);
            }
        }

        int count = payloads.Count;
        return new(true, count, $"Sent {count} image{(count == 1 ? "" : "s")} to Blender.", jobId);
    }
}
