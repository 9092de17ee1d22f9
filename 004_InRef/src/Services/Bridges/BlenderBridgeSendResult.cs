namespace InRef.Services.Bridges;

/// <summary>
/// The outcome of a Blender send. Message is shown whether or not it succeeded; JobId is empty
/// when nothing was queued.
/// </summary>
internal sealed record BlenderBridgeSendResult(
    bool Succeeded,
    int ImageCount,
    string Message,
    string JobId);
