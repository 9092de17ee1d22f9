using System.Net;
using InRef.Models;
using InRef.Services;
using InRef.ViewModels;

namespace InRef.Systems.Diagnostics.Smoke;

/// <summary>
/// Checks which poster addresses a video item may fetch: only public http(s) addresses, never a
/// local, private or credential-carrying one, with the provider's own thumbnail as the fallback,
/// and only poster images inside the decode bounds.
/// </summary>
internal static class VideoPosterFetchRegressionChecks
{
    public const string CommandLineSwitch = "--video-poster-fetch-smoke";

    public static bool TryRunFromArgs(string[] args, out int exitCode)
        => DiagnosticSmokeRun.TryRun(args, CommandLineSwitch, _ => { Run(); return null; }, out exitCode);

    public static void Run()
    {
        const string videoId = "dQw4w9WgXcQ";
        Require(VideoProviderRegistry.TryGetPosterRemoteUrl(Video(VideoProviderKind.YouTube, videoId, "https://cdn.example.com/poster.jpg"))
                == "https://cdn.example.com/poster.jpg",
            "A public explicit poster address was not used.");
        foreach (string hostile in new[]
                 {
                     "http://127.0.0.1/poster.jpg", "http://localhost/poster.jpg", "http://192.168.1.10/poster.jpg",
                     "http://[::1]/poster.jpg", "http://nas.local/poster.jpg", "https://user:secret@cdn.example.com/poster.jpg",
                     "file:///C:/Windows/win.ini", "ftp://cdn.example.com/poster.jpg"
                 })
        {
            Require(VideoProviderRegistry.TryGetPosterRemoteUrl(Video(VideoProviderKind.YouTube, videoId, hostile))
                    == $"https://i.ytimg.com/vi/{videoId}/hqdefault.jpg",
                $"The poster address '{hostile}' was not replaced by the provider thumbnail.");
            Require(VideoProviderRegistry.TryGetPosterRemoteUrl(Video(VideoProviderKind.Unknown, string.Empty, hostile)) is null,
                $"The poster address '{hostile}' was fetchable without a provider.");
        }
        Require(VideoProviderRegistry.TryGetPosterRemoteUrl(Video(VideoProviderKind.YouTube, "../../x", null)) is null,
            "An invalid video id produced a poster address.");
        Require(VideoProviderRegistry.TryGetPosterRemoteUrl(new ImageItemViewModel(string.Empty, new FileStamp(0, 0), 64, 64, false, false, false)
                { VideoPosterPath = "https://cdn.example.com/poster.jpg" }) is null,
            "An item that is not a video produced a poster address.");

        Require(!PublicHttpFetchPolicy.AreAllResolvedAddressesPublic([IPAddress.Parse("93.184.216.34"), IPAddress.Parse("10.0.0.5")])
                && !PublicHttpFetchPolicy.AreAllResolvedAddressesPublic([])
                && PublicHttpFetchPolicy.AreAllResolvedAddressesPublic([IPAddress.Parse("93.184.216.34")]),
            "A poster host resolving to a private address, or to nothing, was allowed.");

        Require(VideoThumbnailService.IsPosterGeometryWithinBounds(1280, 720)
                && !VideoThumbnailService.IsPosterGeometryWithinBounds(VideoThumbnailService.MaximumRemotePosterDimension + 1, 16)
                && !VideoThumbnailService.IsPosterGeometryWithinBounds(8192, 8192)
                && !VideoThumbnailService.IsPosterGeometryWithinBounds(0, 720),
            "Poster decode bounds accepted an empty or oversized image.");
    }

    private static ImageItemViewModel Video(VideoProviderKind provider, string videoId, string? posterPath)
        => new(string.Empty, new FileStamp(0, 0), 640, 360, false, false, false)
        {
            Kind = ImageItemViewModel.BoardObjectKind.Video,
            VideoProvider = provider,
            VideoId = videoId,
            VideoPosterPath = posterPath ?? string.Empty
        };

    private static void Require(bool condition, string message) => DiagnosticSmokeRun.Require(condition, message);
}
