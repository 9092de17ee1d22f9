/*
 * Per-provider video adapter that parses a raw string into a descriptor and reports its
 * capabilities. It also builds poster and navigation URLs for a board item.
 */
using InRef.ViewModels;

namespace InRef.Services;

internal interface IVideoSourceAdapter
{
    VideoProviderKind Provider { get; }
    VideoProviderCapabilities Capabilities { get; }
    bool TryParse(string raw, out VideoSourceDescriptor descriptor);
    string? TryGetPosterRemoteUrl(ImageItemViewModel item);
    string BuildNavigationUrl(ImageItemViewModel item, bool autoplayRequested);
}
