/*
 * Video hosting: none, an embedded web view, or direct media playback.
 */
namespace InRef.Services;

public enum VideoPlaybackHostKind : byte
{
    None,
    WebViewEmbed,
    DirectMedia
}
