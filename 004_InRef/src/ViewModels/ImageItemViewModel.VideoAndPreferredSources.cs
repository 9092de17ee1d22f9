/*
 * Holds the video, crop, label and media-source logic of a board item view model. Each property
 * setter raises its dependent property names only inside the branch where SetField reports a
 * change, so derived labels such as VideoStatusLabel and DisplayName refresh in bindings. Media
 * sources resolve in a fixed order: package-backed asset, then a materialized local copy, then a
 * plain path. ConfigurePackedImage and ConfigurePackedVideo fill the packed fields that the
 * GetPreferred methods read. SetCollaborationMaterializedSource checks a file on disk before
 * pointing the kind-specific materialized path at it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;
using System.Windows;
using InRef.Foundation;
using InRef.Models;
using InRef.Services;
using InRef.Services.Package;

namespace InRef.ViewModels;

public sealed partial class ImageItemViewModel : ObservableObject
{
  /// <summary>
  /// Normalizes a crop rectangle in unit coordinates so that 0 &lt;= u0 &lt; u1 &lt;= 1 and 0 &lt;=
  /// v0 &lt; v1 &lt;= 1, with each span at least 0.01. Only the properties whose value actually
  /// changes raise notifications.
  /// </summary>
  public void SetCropNormalized(double u0, double v0, double u1, double v1)
  {
    // A single non-finite coordinate discards the whole input and resets the crop to the full
    // image, not just that coordinate.
    if (!double.IsFinite(u0) || !double.IsFinite(v0) || !double.IsFinite(u1) || !double.IsFinite(v1))
    {
      u0 = 0;
      v0 = 0;
      u1 = 1;
      v1 = 1;
    }
    u0 = Math.Clamp(u0, 0, 1);
    v0 = Math.Clamp(v0, 0, 1);
    u1 = Math.Clamp(u1, 0, 1);
    v1 = Math.Clamp(v1, 0, 1);
    // Clamping happens before the swap, so reversed input such as u0 = 0.8, u1 = 0.2 becomes u0 =
    // 0.2, u1 = 0.8.
    if (u1 < u0)
    {
      (u0, u1) = (u1, u0);
    }
    if (v1 < v0)
    {
      (v0, v1) = (v1, v0);
    }
    // A span that is too thin is widened to 0.01 around its midpoint. For example, u0 = u1 = 0.5
    // gives 0.495 to 0.505. At the edge, u0 = u1 = 1 gives a midpoint of 0.995, which clamps to
    // 0.99, so the result is 0.99 to 1.0 and stays inside the unit range.
    if (u1 - u0 < 0.01)
    {
      u0 = Math.Clamp((u0 + u1) * 0.5 - 0.005, 0, 0.99);
      u1 = u0 + 0.01;
    }
    if (v1 - v0 < 0.01)
    {
      v0 = Math.Clamp((v0 + v1) * 0.5 - 0.005, 0, 0.99);
      v1 = v0 + 0.01;
    }
    // Aggregate notifications fire once, after all four edges are compared, rather than once per
    // edge.
    var cropChanged = false;
    if (!NearlyEq(_cropU0, u0)) { _cropU0 = u0; cropChanged = true; Raise(nameof(CropU0)); }
    if (!NearlyEq(_cropV0, v0)) { _cropV0 = v0; cropChanged = true; Raise(nameof(CropV0)); }
    if (!NearlyEq(_cropU1, u1)) { _cropU1 = u1; cropChanged = true; Raise(nameof(CropU1)); }
    if (!NearlyEq(_cropV1, v1)) { _cropV1 = v1; cropChanged = true; Raise(nameof(CropV1)); }
    if (cropChanged)
    {
      Raise(nameof(CropRectNormalized));
      Raise(nameof(HasCrop));
    }
  }

  public VideoSourceKind VideoSourceKind
  {
    get => _videoSourceKind;
    set
    {
      // The source kind feeds the LocalFile branch of CanPlayVideo, so playability has to be
      // re-evaluated when it changes.
      if (SetField(ref _videoSourceKind, value))
      {
        Raise(nameof(CanPlayVideo));
        Raise(nameof(VideoPrimaryUrl));
        Raise(nameof(HasVideoEmbedUrl));
      }
    }
  }

  public VideoProviderKind VideoProvider
  {
    get => _videoProvider;
    set
    {
      if (SetField(ref _videoProvider, value))
      {
        Raise(nameof(VideoProviderLabel));
        Raise(nameof(VideoDisplayLabel));
        Raise(nameof(VideoStatusLabel));
        Raise(nameof(DisplayName));
        Raise(nameof(ImageLabel));
      }
    }
  }

  public VideoPlaybackHostKind VideoPlaybackHostKind
  {
    get => _videoPlaybackHostKind;
    set
    {
      if (SetField(ref _videoPlaybackHostKind, value))
      {
        Raise(nameof(CanPlayVideo));
        Raise(nameof(VideoPlaybackHostLabel));
        Raise(nameof(VideoStatusLabel));
      }
    }
  }

  public string VideoUrl
  {
    get => _videoUrl;
    set
    {
      // Null is stored as empty so the derived labels and VideoPrimaryUrl can rely on
      // IsNullOrWhiteSpace and never return null.
      value ??= string.Empty;
      if (SetField(ref _videoUrl, value))
      {
        Raise(nameof(CanPlayVideo));
        Raise(nameof(VideoDisplayLabel));
        Raise(nameof(VideoPrimaryUrl));
        Raise(nameof(HasVideoUrl));
        Raise(nameof(DisplayName));
        Raise(nameof(ImageLabel));
      }
    }
  }

  public string VideoEmbedUrl
  {
    get => _videoEmbedUrl;
    set
    {
      value ??= string.Empty;
      if (SetField(ref _videoEmbedUrl, value))
      {
        Raise(nameof(CanPlayVideo));
      }
    }
  }

  public string VideoId
  {
    get => _videoId;
    set
    {
      value ??= string.Empty;
      if (SetField(ref _videoId, value))
      {
        Raise(nameof(VideoDisplayLabel));
        Raise(nameof(DisplayName));
        Raise(nameof(ImageLabel));
      }
    }
  }

  public string VideoPosterPath
  {
    get => _videoPosterPath;
    set
    {
      value ??= string.Empty;
      if (SetField(ref _videoPosterPath, value))
      {
        Raise(nameof(HasVideoPoster));
        Raise(nameof(VideoPosterStateLabel));
        Raise(nameof(VideoStatusLabel));
      }
    }
  }

  public string VideoTitle
  {
    get => _videoTitle;
    set
    {
      value ??= string.Empty;
      if (SetField(ref _videoTitle, value))
      {
        Raise(nameof(VideoDisplayLabel));
        Raise(nameof(DisplayName));
        Raise(nameof(ImageLabel));
      }
    }
  }

  public double? VideoDurationSeconds
  {
    get => _videoDurationSeconds;
    set
    {
      if (SetField(ref _videoDurationSeconds, value))
      {
        Raise(nameof(VideoDurationLabel));
      }
    }
  }

  public bool VideoAllowAutoplay
  {
    get => _videoAllowAutoplay;
    set
    {
      if (SetField(ref _videoAllowAutoplay, value))
      {
        Raise(nameof(VideoPlaybackFlagsLabel));
        Raise(nameof(VideoStatusLabel));
      }
    }
  }

  public bool VideoMuted
  {
    get => _videoMuted;
    set
    {
      if (SetField(ref _videoMuted, value))
      {
        Raise(nameof(VideoPlaybackFlagsLabel));
      }
    }
  }

  public bool VideoLoop
  {
    get => _videoLoop;
    set
    {
      if (SetField(ref _videoLoop, value))
      {
        Raise(nameof(VideoPlaybackFlagsLabel));
      }
    }
  }

  public double? VideoLastPlaybackPositionSeconds
  {
    get => _videoLastPlaybackPositionSeconds;
    // No derived property reads this value, so the setter raises nothing beyond its own change.
    set => SetField(ref _videoLastPlaybackPositionSeconds, value);
  }

  /// <summary>
  /// Adds a marker at the given time and keeps VideoTimestamps sorted ascending. If a marker
  /// already exists within 0.25 seconds, that marker is returned and no new one is added.
  /// </summary>
  public VideoTimestampMarker AddVideoTimestamp(double seconds, string? label = null)
  {
    var duration = VideoDurationSeconds ?? 0;
    // Negative or non-finite times become 0. When a positive duration is known, the time is capped
    // at it: with a duration of 60, a request for 75 becomes 60.
    var normalized = double.IsFinite(seconds) ? Math.Max(0, seconds) : 0;
    if (duration > 0)
    {
      normalized = Math.Min(normalized, duration);
    }

    // This dedupe check runs after clamping, so two out-of-range requests that both clamp to the
    // duration resolve to the same marker.
    var existing = VideoTimestamps.FirstOrDefault(candidate => Math.Abs(candidate.Seconds - normalized) < 0.25);
    if (existing != null)
    {
      return existing;
    }

    var marker = new VideoTimestampMarker
    {
      Seconds = normalized,
      Label = (label ?? string.Empty).Trim()
    };
    // The insert position counts the leading markers at or before the new time, which assumes the
    // list is already sorted. For markers at 10, 20 and 30, a new marker at 25 gives a count of 2
    // and is inserted before 30.
    var insertIndex = VideoTimestamps.TakeWhile(candidate => candidate.Seconds <= marker.Seconds).Count();
    VideoTimestamps.Insert(insertIndex, marker);
    Raise(nameof(VideoTimestamps));
    return marker;
  }

  public bool RemoveVideoTimestamp(VideoTimestampMarker marker)
  {
    // Returns false for null or for a marker that is not in the list. A notification is raised
    // only when something is actually removed.
    if (marker == null || !VideoTimestamps.Remove(marker))
    {
      return false;
    }
    Raise(nameof(VideoTimestamps));
    return true;
  }

  /// <summary>
  /// Replaces every marker. Entries that are null, non-finite or negative are dropped, the rest are
  /// sorted by time, and the list is capped at MaxTableRows. No 0.25-second dedupe is applied here,
  /// unlike in AddVideoTimestamp.
  /// </summary>
  public void LoadVideoTimestamps(IEnumerable<VideoTimestampMarker> markers)
  {
    VideoTimestamps.Clear();
    foreach (var marker in (markers ?? Array.Empty<VideoTimestampMarker>())
      .Where(marker => marker != null && double.IsFinite(marker.Seconds) && marker.Seconds >= 0)
      .OrderBy(marker => marker.Seconds)
      .Take(MaxTableRows))
    {
      // Each marker is rebuilt as a new instance, so the caller's objects are not stored. A marker
      // with an empty Id gets a fresh Guid.
      VideoTimestamps.Add(new VideoTimestampMarker
      {
        Id = marker.Id == Guid.Empty ? Guid.NewGuid() : marker.Id,
        Seconds = marker.Seconds,
        Label = (marker.Label ?? string.Empty).Trim()
      });
    }
    Raise(nameof(VideoTimestamps));
  }

  public bool IsVideoPlayerOpen
  {
    get => _isVideoPlayerOpen;
    set
    {
      if (SetField(ref _isVideoPlayerOpen, value))
      {
        Raise(nameof(VideoStatusLabel));
      }
    }
  }

  public bool IsInlineVideoPlaying
  {
    get => _isInlineVideoPlaying;
    // The setter is internal, so code outside the assembly can read the inline playback state but
    // cannot change it.
    internal set
    {
      if (SetField(ref _isInlineVideoPlaying, value))
      {
        Raise(nameof(VideoStatusLabel));
      }
    }
  }

  public bool HasPackedMedia => !string.IsNullOrWhiteSpace(PackedAssetId);

  public bool HasVideoPoster => !string.IsNullOrWhiteSpace(GetPreferredVideoPosterSource());

  /// <summary>
  /// Returns "Ready" when any poster source resolves. Otherwise a playable YouTube item shows
  /// "Pending", any other playable item shows "Placeholder", and an unplayable item shows
  /// "Unavailable".
  /// </summary>
  public string VideoPosterStateLabel =>
    HasVideoPoster
      ? "Ready"
      : CanPlayVideo
        ? VideoProvider == VideoProviderKind.YouTube ? "Pending" : "Placeholder"
        : "Unavailable";

  public bool HasVideoUrl => !string.IsNullOrWhiteSpace(VideoUrl);

  public bool HasVideoEmbedUrl => !string.IsNullOrWhiteSpace(VideoEmbedUrl);

  /// <summary>
  /// Requires a Video item with a configured host plus at least one playable target. That target
  /// can be the embed URL, the plain URL or the materialized packed file. A packed local direct
  /// video also qualifies when it has a package path and an asset id but has not yet been
  /// materialized.
  /// </summary>
  public bool CanPlayVideo =>
    Kind == BoardObjectKind.Video &&
    VideoPlaybackHostKind != VideoPlaybackHostKind.None &&
    (VideoUrlParser.LooksLikePlayableVideoTarget(VideoEmbedUrl) ||
     VideoUrlParser.LooksLikePlayableVideoTarget(VideoUrl) ||
     VideoUrlParser.LooksLikePlayableVideoTarget(PackedVideoMaterializedPath) ||
     (VideoProvider == VideoProviderKind.DirectVideo &&
      VideoSourceKind == VideoSourceKind.LocalFile &&
      !string.IsNullOrWhiteSpace(PackedPackagePath) &&
      !string.IsNullOrWhiteSpace(PackedAssetId)));

  public string VideoProviderLabel => VideoProvider switch
  {
    VideoProviderKind.YouTube => "YouTube",
    VideoProviderKind.DirectVideo => "Direct Video",
    _ => "Video"
  };

  public string VideoPlaybackHostLabel => VideoPlaybackHostKind switch
  {
    VideoPlaybackHostKind.WebViewEmbed => "Web Embed",
    VideoPlaybackHostKind.DirectMedia => "Direct Media",
    _ => "None"
  };

  public string VideoSourceLabel => VideoSourceKind switch
  {
    VideoSourceKind.WebEmbed => "Web Embed",
    VideoSourceKind.DirectUrl => "Direct URL",
    VideoSourceKind.LocalFile => "Local File",
    _ => "Unknown"
  };

  /// <summary>
  /// Picks the materialized packed file first, then the user URL, then the embed URL.
  /// </summary>
  public string VideoPrimaryUrl =>
    !string.IsNullOrWhiteSpace(PackedVideoMaterializedPath)
      ? PackedVideoMaterializedPath
      : !string.IsNullOrWhiteSpace(VideoUrl)
        ? VideoUrl
        : VideoEmbedUrl ?? string.Empty;

  /// <summary>
  /// Returns empty when the duration is missing or not positive. Hours appear only when needed:
  /// 3725 seconds gives "1:02:05" and 95 seconds gives "1:35".
  /// </summary>
  public string VideoDurationLabel
  {
    get
    {
      if (!VideoDurationSeconds.HasValue || VideoDurationSeconds.Value <= 0)
      {
        return string.Empty;
      }

      var span = TimeSpan.FromSeconds(VideoDurationSeconds.Value);
      return span.TotalHours >= 1
        ? span.ToString(@"h\:mm\:ss")
        : span.ToString(@"m\:ss");
    }
  }

  public string VideoPlaybackFlagsLabel
  {
    get
    {
      // The enabled flags are joined with a bullet separator, for example "Autoplay • Muted". With
      // no flags set, the label is "Standard".
      var parts = new List<string>(3);
      if (VideoAllowAutoplay)
      {
        parts.Add("Autoplay");
      }
      if (VideoMuted)
      {
        parts.Add("Muted");
      }
      if (VideoLoop)
      {
        parts.Add("Loop");
      }
      return parts.Count == 0 ? "Standard" : string.Join(" • ", parts);
    }
  }

  public string VideoStatusLabel
  {
    get
    {
      // The checks run in priority order and the first match wins, so a missing host is reported
      // even when the URL is also unplayable.
      if (VideoPlaybackHostKind == VideoPlaybackHostKind.None)
      {
        return "Host not configured";
      }

      if (!CanPlayVideo)
      {
        return "Link needs attention";
      }

      if (IsVideoPlayerOpen)
      {
        return "Live player open";
      }

      if (IsInlineVideoPlaying)
      {
        return "Playing automatically";
      }

      // Autoplay shows as active only for the DirectMedia host. A WebViewEmbed item with autoplay
      // enabled still reports "Poster only".
      return VideoAllowAutoplay && VideoPlaybackHostKind == VideoPlaybackHostKind.DirectMedia
        ? "Autoplay while visible"
        : "Poster only";
    }
  }

  public string VideoDisplayLabel
  {
    get
    {
      // Falls back from user name to title, to a provider-prefixed id such as "YouTube: abc", to
      // the raw URL, and finally to "Video".
      if (!string.IsNullOrWhiteSpace(Name))
      {
        return Name;
      }
      if (!string.IsNullOrWhiteSpace(VideoTitle))
      {
        return VideoTitle;
      }
      if (!string.IsNullOrWhiteSpace(VideoId))
      {
        return $"{VideoProviderLabel}: {VideoId}";
      }
      return string.IsNullOrWhiteSpace(VideoUrl) ? "Video" : VideoUrl;
    }
  }

  /// <summary>
  /// Excluded from System.Text.Json serialization, so this value is never persisted with the item.
  /// </summary>
  [JsonIgnore]
  public FileStamp? PackedSourceStamp { get; set; }

  [JsonIgnore]
  public long? CollaborationAssetLength { get; set; }

  public string Path { get; private set; } = string.Empty;

  /// <summary>
  /// Note items take the first non-blank line of Name. Other kinds use Name when it is set, and
  /// otherwise fall back to a kind-specific label. For text-bearing kinds that label is the first
  /// line of TextContent, trimmed; the trim also removes a trailing '\r' left by splitting CRLF
  /// text on '\n'. Kinds not listed, including Image, fall through to the source file name.
  /// </summary>
  public string DisplayName =>
    Kind == BoardObjectKind.Note
      ? GetNoteOutlinerLabel(Name)
      : !string.IsNullOrWhiteSpace(Name)
      ? Name
      : Kind switch
      {
        BoardObjectKind.Text =>
          string.IsNullOrWhiteSpace(TextContent)
            ? "Text"
            : (TextContent.Split('\n').FirstOrDefault() ?? "Text").Trim(),
        BoardObjectKind.FlowBox =>
          string.IsNullOrWhiteSpace(TextContent)
            ? "Shape"
            : (TextContent.Split('\n').FirstOrDefault() ?? "Shape").Trim(),
        BoardObjectKind.Icon =>
          EmojiCatalog.FindById(IconCatalogId)?.Name
          ?? (string.IsNullOrWhiteSpace(TextContent) ? "Icon" : TextContent + " Icon"),
        BoardObjectKind.Shape =>
          !string.IsNullOrWhiteSpace(TextContent)
            ? (TextContent.Split('\n').FirstOrDefault() ?? "Shape").Trim()
            : ShapePreset switch
            {
              ShapePresetKind.Circle => "Circle",
              ShapePresetKind.Triangle => "Triangle",
              ShapePresetKind.Star => "Star",
              ShapePresetKind.Diamond => "Diamond",
              ShapePresetKind.Hexagon => "Hexagon",
              ShapePresetKind.Pill => "Pill",
              ShapePresetKind.Parallelogram => "Parallelogram",
              ShapePresetKind.Document => "Document",
              ShapePresetKind.Pentagon => "Pentagon",
              ShapePresetKind.Octagon => "Octagon",
              ShapePresetKind.Custom => "Custom Shape",
              ShapePresetKind.RoundedRectangle => "Rounded Rectangle",
              _ => "Rectangle"
            },
        BoardObjectKind.Video => VideoDisplayLabel,
        BoardObjectKind.Model => ModelDisplayLabel,
        BoardObjectKind.Audio => AudioDisplayLabel,
        BoardObjectKind.Table => "Table",
        BoardObjectKind.Interactive => GetInteractiveStyleDisplayName(InteractiveStyle),
        BoardObjectKind.Gauge => "Gauge",
        BoardObjectKind.Note => "Note",
        BoardObjectKind.Empty => "Empty",
        BoardObjectKind.Frame => "Group",
        BoardObjectKind.Group => "Group",
        BoardObjectKind.Stroke => "Stroke",
        BoardObjectKind.Folder => "Folder",
        _ => GetPreferredDisplaySourceName()
      };

  /// <summary>
  /// Normalizes CRLF and lone CR to LF, then returns the first line that is non-empty after
  /// trimming. For example, "\r\n  Plan \r\nDetails" yields "Plan". All-blank input yields "Note".
  /// </summary>
  private static string GetNoteOutlinerLabel(string? title)
  {
    if (string.IsNullOrWhiteSpace(title))
    {
      return "Note";
    }

    var firstLine = title
      .Replace("\r\n", "\n", StringComparison.Ordinal)
      .Replace('\r', '\n')
      .Split('\n')
      .Select(static line => line.Trim())
      .FirstOrDefault(static line => line.Length > 0);
    return firstLine ?? "Note";
  }

  public string ImageLabel
  {
    // An unnamed image shows its source file name, with or without the extension depending on the
    // user preference. Media kinds use their own display labels, and every other kind reuses
    // DisplayName.
    get =>
      Kind switch
      {
        BoardObjectKind.Image =>
          string.IsNullOrWhiteSpace(Name)
            ? GetDefaultImageLabel(
                GetPreferredDisplaySourceName(),
                UserPreferencesService.Current.ImageLabelShowExtensions)
            : Name,
        BoardObjectKind.Video => VideoDisplayLabel,
        BoardObjectKind.Model => ModelDisplayLabel,
        BoardObjectKind.Audio => AudioDisplayLabel,
        _ => DisplayName
      };
    set
    {
      // Writes are ignored for every kind except Image, so editing this label on other kinds has
      // no effect.
      if (Kind == BoardObjectKind.Image)
      {
        Name = value ?? string.Empty;
      }
    }
  }

  /// <summary>
  /// For example, with the path "C:\pics\cat.png" this returns "cat.png" when extensions are shown
  /// and "cat" otherwise.
  /// </summary>
  public static string GetDefaultImageLabel(string? path, bool showExtensions)
  {
    if (string.IsNullOrWhiteSpace(path))
    {
      return "Image";
    }

    try
    {
      return showExtensions ? System.IO.Path.GetFileName(path) : System.IO.Path.GetFileNameWithoutExtension(path);
    }
    catch
    {
      return "Image";
    }
  }

  private string GetPreferredDisplaySourceName()
  {
    if (!string.IsNullOrWhiteSpace(PackedOriginalName))
    {
      return PackedOriginalName;
    }

    // Package media source strings are not shown as names, so a package-backed item without an
    // original name displays "Image".
    return !string.IsNullOrWhiteSpace(Path) && !InRefPackageMediaSource.IsPackageMediaSource(Path)
      ? Path
      : "Image";
  }

  /// <summary>
  /// Resolves the full-resolution source in this order: the package asset URI, then the
  /// collaboration copy on disk, then Path. Returns empty when none of these is set.
  /// </summary>
  public string GetPreferredImageSource()
  {
    var packageSource = InRefPackageMediaSource.Create(PackedPackagePath, PackedAssetId, PackedExtension, PackedOriginalName);
    if (!string.IsNullOrWhiteSpace(packageSource))
    {
      return packageSource;
    }

    if (!string.IsNullOrWhiteSpace(CollaborationMaterializedPath))
    {
      return CollaborationMaterializedPath;
    }

    if (!string.IsNullOrWhiteSpace(Path))
    {
      return Path;
    }

    return string.Empty;
  }

  /// <summary>
  /// Accepts a file only if it exists and its length matches exactly. It then records the full path
  /// as the collaboration copy and the source hint, and routes the path to the Video, Model or
  /// Audio materialized path by Kind. Image items get only CollaborationMaterializedPath.
  /// </summary>
  public void SetCollaborationMaterializedSource(string sourcePath, long expectedLength)
  {
    if (string.IsNullOrWhiteSpace(sourcePath))
    {
      throw new ArgumentException("A collaboration materialized source is required.", nameof(sourcePath));
    }

    // GetFullPath resolves a relative path against the process working directory, so later lookups
    // do not depend on that directory changing.
    var fullPath = System.IO.Path.GetFullPath(sourcePath);
    var fileInfo = new FileInfo(fullPath);
    if (!fileInfo.Exists || fileInfo.Length != expectedLength)
    {
      throw new InvalidDataException("The collaboration materialized source is missing or has the wrong length.");
    }

    CollaborationMaterializedPath = fullPath;
    CollaborationAssetLength = expectedLength;
    PackedSourcePathHint = fullPath;
    switch (Kind)
    {
      case BoardObjectKind.Video:
        PackedVideoMaterializedPath = fullPath;
        break;
      case BoardObjectKind.Model:
        PackedModelMaterializedPath = fullPath;
        break;
      case BoardObjectKind.Audio:
        PackedAudioMaterializedPath = fullPath;
        break;
    }
    // IsMissing is cleared before the notification so that bindings read the updated value.
    IsMissing = false;
    NotifyCollaborationMaterializedSourceChanged();
  }

  /// <summary>
  /// Raises every label and capability that depends on materialized media, because
  /// SetCollaborationMaterializedSource may have changed the path of any media kind.
  /// </summary>
  internal void NotifyCollaborationMaterializedSourceChanged()
  {
    Raise(nameof(IsMissing));
    Raise(nameof(DisplayName));
    Raise(nameof(ImageLabel));
    Raise(nameof(CanPlayAudio));
    Raise(nameof(CanInspectModel));
    Raise(nameof(AudioStatusLabel));
    Raise(nameof(ModelStatusLabel));
  }

  public string GetPreferredPreviewSource()
  {
    // A GIF uses the full image source instead of the PNG preview. For a linked folder item, this
    // happens only when the file at Path still exists.
    if (IsGifBackedImage() && (!IsLinkedFolderItem || File.Exists(Path)))
    {
      return GetPreferredImageSource();
    }

    var packageSource = InRefPackageMediaSource.Create(
      PackedPackagePath,
      PackedPreviewAssetId,
      ".png",
      PackedOriginalName);
    if (!string.IsNullOrWhiteSpace(packageSource))
    {
      return packageSource;
    }

    if (!string.IsNullOrWhiteSpace(PackedPreviewMaterializedPath))
    {
      return PackedPreviewMaterializedPath;
    }

    // While preview preparation is pending, this returns empty rather than falling back to the
    // full image, so callers get no source until the preview is ready.
    if (_packedPreviewPreparationPending)
    {
      return string.Empty;
    }

    return GetPreferredImageSource();
  }

  /// <summary>
  /// An existing file at ModelPreviewPath wins. Otherwise the package preview is used, then the
  /// materialized preview, and finally ModelPreviewPath even if that file is missing.
  /// </summary>
  public string GetPreferredModelPreviewSource()
  {
    if (!string.IsNullOrWhiteSpace(ModelPreviewPath) && File.Exists(ModelPreviewPath))
    {
      return ModelPreviewPath;
    }

    var packageSource = InRefPackageMediaSource.Create(
      PackedPackagePath,
      PackedPreviewAssetId,
      ".png",
      PackedOriginalName);
    if (!string.IsNullOrWhiteSpace(packageSource))
    {
      return packageSource;
    }

    return !string.IsNullOrWhiteSpace(PackedPreviewMaterializedPath)
      ? PackedPreviewMaterializedPath
      : ModelPreviewPath ?? string.Empty;
  }

  private bool IsGifBackedImage()
  {
    if (Kind != BoardObjectKind.Image)
    {
      return false;
    }

    // The extension comes from the packed extension first, then from the packed original name,
    // then from Path. A match on ".gif" is case-insensitive.
    var extension = !string.IsNullOrWhiteSpace(PackedExtension)
      ? PackedExtension
      : !string.IsNullOrWhiteSpace(PackedOriginalName)
        ? System.IO.Path.GetExtension(PackedOriginalName)
        : System.IO.Path.GetExtension(Path);
    return string.Equals(extension, ".gif", StringComparison.OrdinalIgnoreCase);
  }

  /// <summary>
  /// Resolves the poster in this order: the package poster asset, then the materialized poster,
  /// then the user-set VideoPosterPath.
  /// </summary>
  public string GetPreferredVideoPosterSource()
  {
    var packageSource = InRefPackageMediaSource.Create(
      PackedPackagePath,
      PackedPosterAssetId,
      ".png",
      PackedOriginalName);
    if (!string.IsNullOrWhiteSpace(packageSource))
    {
      return packageSource;
    }

    if (!string.IsNullOrWhiteSpace(PackedPosterMaterializedPath))
    {
      return PackedPosterMaterializedPath;
    }

    return VideoPosterPath ?? string.Empty;
  }

  /// <summary>
  /// Returns the authoritative bitmap source used by Overview and reports whether it is
  /// a compact package-backed asset rather than substituting the original packed image.
  /// </summary>
  public ResolvedOverviewPreviewSource ResolveOverviewPreviewSource(
    VideoThumbnailService videoThumbnails)
  {
    // For video, a poster already resolved by the thumbnail service takes precedence over the
    // item's own poster sources.
    var source = Kind switch
    {
      BoardObjectKind.Image => GetPreferredPreviewSource(),
      BoardObjectKind.Video => videoThumbnails.TryGetResolvedPosterPath(this) ??
        GetPreferredVideoPosterSource(),
      BoardObjectKind.Model => GetPreferredModelPreviewSource(),
      _ => string.Empty
    };
    // A package-backed preview is expected only when a package path exists and the kind carries a
    // preview or poster asset id. GIF images are excluded because their source is the full image.
    var requiresPackageAsset = !string.IsNullOrWhiteSpace(PackedPackagePath) && Kind switch
    {
      BoardObjectKind.Image => !IsGifBackedImage() &&
        !string.IsNullOrWhiteSpace(PackedPreviewAssetId),
      BoardObjectKind.Video => !string.IsNullOrWhiteSpace(PackedPosterAssetId),
      BoardObjectKind.Model => !string.IsNullOrWhiteSpace(PackedPreviewAssetId),
      _ => false
    };
    var materializedPreview = Kind switch
    {
      BoardObjectKind.Image when !IsGifBackedImage() => PackedPreviewMaterializedPath,
      BoardObjectKind.Video => PackedPosterMaterializedPath,
      BoardObjectKind.Model => PackedPreviewMaterializedPath,
      _ => string.Empty
    };
    // The result counts as a package asset when it is an expected package media source, or when it
    // matches the materialized preview path, ignoring case.
    var isPackageAsset = !string.IsNullOrWhiteSpace(source) &&
      ((requiresPackageAsset && InRefPackageMediaSource.IsPackageMediaSource(source)) ||
       (!string.IsNullOrWhiteSpace(materializedPreview) &&
        string.Equals(
          source,
          materializedPreview,
          StringComparison.OrdinalIgnoreCase)));
    return new ResolvedOverviewPreviewSource(source, isPackageAsset);
  }

  public FileStamp SourceStamp
  {
    get => _sourceStamp;
    private set => _sourceStamp = value;
  }

  public bool IsMissing { get; internal set; }

  public bool IsUnsupported { get; private set; }

  public int PixelWidth { get; private set; }

  public int PixelHeight { get; private set; }

  public void ConfigurePackedImage(
    string packedAssetId,
    string packedPreviewAssetId,
    string originalName,
    string mimeType,
    string extension,
    string contentHash,
    string? sourcePathHint = null,
    string? previewMaterializedPath = null)
  {
    PackedAssetId = packedAssetId ?? string.Empty;
    PackedPreviewAssetId = packedPreviewAssetId ?? string.Empty;
    PackedOriginalName = originalName ?? string.Empty;
    PackedMimeType = mimeType ?? string.Empty;
    PackedExtension = extension ?? string.Empty;
    PackedContentHash = contentHash ?? string.Empty;
    PackedSourcePathHint = sourcePathHint ?? string.Empty;
    // A stamp is captured only when the hint file exists at configuration time. Otherwise
    // PackedSourceStamp is null.
    PackedSourceStamp = string.IsNullOrWhiteSpace(sourcePathHint) || !File.Exists(sourcePathHint)
      ? null
      : FileStamp.FromPath(sourcePathHint);
    PackedPreviewMaterializedPath = previewMaterializedPath ?? string.Empty;
  }

  public void ConfigurePackedVideo(
    string packedAssetId,
    string packedPosterAssetId,
    string originalName,
    string mimeType,
    string extension,
    string contentHash,
    string? sourcePathHint = null,
    string? videoMaterializedPath = null,
    string? posterMaterializedPath = null)
  {
    // Null arguments are stored as empty strings, as in ConfigurePackedImage, so the source
    // resolvers can test every field with IsNullOrWhiteSpace.
    PackedAssetId = packedAssetId ?? string.Empty;
    PackedPosterAssetId = packedPosterAssetId ?? string.Empty;
    PackedOriginalName = originalName ?? string.Empty;
    PackedMimeType = mimeType ?? string.Empty;
    PackedExtension = extension ?? string.Empty;
    PackedContentHash = contentHash ?? string.Empty;
    PackedSourcePathHint = sourcePathHint ?? string.Empty;
    PackedVideoMaterializedPath = videoMaterializedPath ?? string.Empty;
    PackedPosterMaterializedPath = posterMaterializedPath ?? string.Empty;
  }

  public void SetPackedPreviewBytes(byte[]? bytes)
  {
    // Stores the array reference as given. GetPackedPreviewBytes returns that same reference, so
    // changes to the array are shared between caller and item.
    _packedPreviewBytes = bytes;
  }

  internal void SetPackedPreviewPreparationPending(bool pending)
  {
    // GetPreferredPreviewSource reads this flag to decide whether to withhold the full-image
    // fallback.
    _packedPreviewPreparationPending = pending;
  }

  public byte[]? GetPackedPreviewBytes()
  {
    return _packedPreviewBytes;
  }
}
