/*
 * Reason for an external launch: a text hyperlink or a video.
 */
namespace InRef.Services;

internal enum ExternalLaunchPurpose : byte
{
    TextHyperlink,
    Video
}
