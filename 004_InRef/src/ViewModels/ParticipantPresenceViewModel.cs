using System;
using InRef.Foundation;

namespace InRef.ViewModels;

/// <summary>
/// Observable UI projection of one collaborative participant. Transport and command adapters may
/// replace its world-space state independently; no window, renderer, or control reference is owned.
/// Unknown presence stays explicitly absent rather than becoming a fabricated zero coordinate.
/// </summary>
public sealed class ParticipantPresenceViewModel : ObservableObject
{
    /// <summary>
    /// Fallback colour for a zero input, both at construction (first palette entry) and through the
    /// ColorArgb setter.
    /// </summary>
    private const uint DefaultColorArgb = 0xFF5EA4FF;
    private const int MaximumDisplayNameLength = 48;

    private string _displayName;
    private uint _colorArgb;
    private bool _isLocal;
    private bool _isBeingFollowed;
    private CollaborationPoint? _pointerWorld;
    private DateTime _pointerUpdatedUtc;
    private BoardCameraPresence? _camera;
    private DateTime _cameraUpdatedUtc;
    private DateTime _lastSeenUtc;
    private bool _isConnected = true;

    public ParticipantPresenceViewModel(
        string participantId,
        string? displayName = null,
        uint colorArgb = 0,
        bool isLocal = false)
    {
        // The ID is trimmed and must be non-empty; it is immutable afterwards and keys merges in
        // CopyPresenceFrom.
        ParticipantId = NormalizeRequiredId(participantId);
        _displayName = NormalizeDisplayName(displayName);
        // A zero colour picks a palette entry hashed from the trimmed ID, so one participant keeps
        // the same colour wherever it is constructed.
        _colorArgb = NormalizeColor(colorArgb, ParticipantId);
        _isLocal = isLocal;
        _lastSeenUtc = DateTime.UtcNow;
    }

    /// <summary>Immutable identity shared with local/remote operation authorship.</summary>
    public string ParticipantId { get; }

    public string DisplayName
    {
        get => _displayName;
        set
        {
            // Dependent labels are raised only when the normalized name actually changed, so
            // setting the same name or an equivalent padded name is silent.
            if (!SetField(ref _displayName, NormalizeDisplayName(value)))
                return;

            Raise(nameof(DisplayLabel));
            Raise(nameof(ToolTipText));
            Raise(nameof(FollowAutomationName));
        }
    }

    /// <summary>Compact self/remote label without losing the underlying stable participant name.</summary>
    public string DisplayLabel => IsLocal
        ? DisplayName + " (you)"
        : DisplayName;

    /// <summary>sRGB colour (0xAARRGGBB), independent of WPF brush types.</summary>
    public uint ColorArgb
    {
        get => _colorArgb;
        // Unlike the constructor, the setter does not force full alpha and maps zero to the fixed
        // default rather than the hashed palette colour.
        set => SetField(ref _colorArgb, value == 0 ? DefaultColorArgb : value);
    }

    public bool IsLocal
    {
        get => _isLocal;
        set
        {
            if (!SetField(ref _isLocal, value))
                return;

            Raise(nameof(DisplayLabel));
            Raise(nameof(IsFollowable));
            Raise(nameof(IsPointerVisible));
            Raise(nameof(ToolTipText));
            Raise(nameof(FollowAutomationName));
        }
    }

    /// <summary>Whether the transport believes this participant's link is currently alive.</summary>
    public bool IsConnected
    {
        get => _isConnected;
        set
        {
            if (!SetField(ref _isConnected, value))
                return;

            Raise(nameof(IsFollowable));
            Raise(nameof(HasPointer));
            Raise(nameof(IsPointerVisible));
            Raise(nameof(HasCamera));
            Raise(nameof(ToolTipText));
        }
    }

    /// <summary>True when this participant's connected view may be followed.</summary>
    public bool IsFollowable => IsConnected && !IsLocal;

    /// <summary>True while the local device is following this participant.</summary>
    public bool IsBeingFollowed
    {
        get => _isBeingFollowed;
        // Follow state is internal so only the owning assembly can toggle it; it feeds only the
        // tooltip text.
        internal set
        {
            if (!SetField(ref _isBeingFollowed, value))
                return;

            Raise(nameof(ToolTipText));
        }
    }

    /// <summary>World-space pointer, or null when the participant has no known pointer.</summary>
    public CollaborationPoint? PointerWorld => _pointerWorld;

    /// <summary>Whether a known connected participant pointer is available.</summary>
    public bool HasPointer => IsConnected
                              && _pointerWorld.HasValue
                              && _pointerWorld.Value.IsFinite;

    /// <summary>Remote pointer may be rendered on the board.</summary>
    public bool IsPointerVisible => HasPointer && !IsLocal;

    /// <summary>UTC timestamp of the pointer sample, or default when pointer is unknown.</summary>
    public DateTime PointerUpdatedUtc => _pointerUpdatedUtc;

    /// <summary>Last authoritative viewpoint, or null when camera following is unavailable.</summary>
    public BoardCameraPresence? Camera => _camera;

    /// <summary>Whether a followable cross-view camera projection is available.</summary>
    public bool HasCamera => IsConnected && _camera.HasValue && _camera.Value.IsValid;

    /// <summary>UTC timestamp of the camera sample, or default when camera is unknown.</summary>
    public DateTime CameraUpdatedUtc => _cameraUpdatedUtc;

    /// <summary>UTC timestamp of the last presence heartbeat or state report.</summary>
    public DateTime LastSeenUtc => _lastSeenUtc;

    /// <summary>Screen-reader phrase used for compact participant controls.</summary>
    public string FollowAutomationName => IsLocal
        ? DisplayName + ", this client"
        : "Follow " + DisplayName;

    /// <summary>
    /// Stable test handle independent of display-name edits or future avatar glyph changes.
    /// </summary>
    public string ParticipantAutomationId => "Collaboration.Participant." + ParticipantId;

    /// <summary>
    /// Local wins over following: a local participant never shows the follow phrasing even if
    /// IsBeingFollowed is set.
    /// </summary>
    public string ToolTipText => IsLocal
        ? DisplayName + " · this client"
        : IsBeingFollowed
            ? "Following " + DisplayName + " · move the mouse to stop"
            : "Follow " + DisplayName + "'s view";

    /// <summary>
    /// Updates last-known pointer. A null or non-finite value means pointer unknown.
    /// Presence freshness/timeout policy remains owned by the collaboration service/controller.
    /// </summary>
    public void SetPointer(CollaborationPoint? pointer, DateTime? updatedUtc = null)
    {
        // Non-finite coordinates are treated as unknown so a bad sample clears the pointer instead
        // of rendering at an invalid position.
        CollaborationPoint? normalized = pointer.HasValue && pointer.Value.IsFinite
            ? pointer
            : null;

        DateTime normalizedUpdatedUtc = NormalizeTimestamp(updatedUtc);
        // Equality is checked before assignment so PointerWorld is raised only on a real move; the
        // timestamp and derived flags are raised on every sample.
        bool pointerChanged = !Equals(_pointerWorld, normalized);

        _pointerWorld = normalized;
        // The pointer timestamp stays default while the pointer is unknown; IsPointerFresh relies
        // on that to report stale.
        _pointerUpdatedUtc = normalized.HasValue ? normalizedUpdatedUtc : default;
        // Any report, even one that clears the pointer, counts as a presence heartbeat.
        _lastSeenUtc = normalizedUpdatedUtc;

        if (pointerChanged)
            Raise(nameof(PointerWorld));

        Raise(nameof(PointerUpdatedUtc));
        Raise(nameof(LastSeenUtc));
        Raise(nameof(HasPointer));
        Raise(nameof(IsPointerVisible));
    }

    /// <summary>Updates the last-known viewpoint; null or invalid values clear camera following.</summary>
    public void SetCamera(BoardCameraPresence? camera, DateTime? updatedUtc = null)
    {
        // A null or invalid camera clears the stored viewpoint, which turns HasCamera false.
        BoardCameraPresence? normalized = camera?.IsValid == true ? camera : null;
        DateTime normalizedUpdatedUtc = NormalizeTimestamp(updatedUtc);
        bool changed = !Equals(_camera, normalized);

        _camera = normalized;
        _cameraUpdatedUtc = normalized.HasValue ? normalizedUpdatedUtc : default;
        _lastSeenUtc = normalizedUpdatedUtc;

        if (changed)
            Raise(nameof(Camera));

        Raise(nameof(CameraUpdatedUtc));
        Raise(nameof(LastSeenUtc));
        Raise(nameof(HasCamera));
    }

    /// <summary>Marks presence as recently seen without changing its last-known pointer.</summary>
    public void MarkSeen(DateTime? seenUtc = null)
    {
        DateTime normalizedSeenUtc = NormalizeTimestamp(seenUtc);
        // Equal timestamps are ignored to avoid raising LastSeenUtc for duplicate heartbeats.
        if (_lastSeenUtc == normalizedSeenUtc)
            return;

        _lastSeenUtc = normalizedSeenUtc;
        Raise(nameof(LastSeenUtc));
    }

    /// <summary>
    /// Evaluates the optional stale threshold. Non-finite, missing, or far-future pointers are not fresh.
    /// The comparison uses UTC; non-UTC DateTime values are normalized on entry.
    /// </summary>
    public bool IsPointerFresh(TimeSpan maximumAge, DateTime? nowUtc = null)
    {
        if (!HasPointer || _pointerUpdatedUtc == default)
            return false;

        TimeSpan age = NormalizeTimestamp(nowUtc) - _pointerUpdatedUtc;
        // Up to 5 seconds of clock skew into the future is tolerated; a sample stamped further
        // ahead is not fresh. Example: a sample 3 s ahead gives age -3 s and is fresh.
        return age <= maximumAge && age >= -TimeSpan.FromSeconds(5);
    }

    /// <summary>
    /// Copies transport-maintained display/presence state into an existing participant object while
    /// preserving object identity referenced by collection views and the outliner selection.
    /// </summary>
    internal void CopyPresenceFrom(ParticipantPresenceViewModel source)
    {
        if (source is null) throw new ArgumentNullException(nameof(source));
        if (!string.Equals(ParticipantId, source.ParticipantId, StringComparison.Ordinal))
            throw new InvalidOperationException("Cannot merge presence for different participants.");

        // Setters and Set methods are used rather than fields so every dependent property raises
        // change notifications on the kept instance.
        DisplayName = source.DisplayName;
        ColorArgb = source.ColorArgb;
        IsLocal = source.IsLocal;
        IsConnected = source.IsConnected;
        // A default timestamp means unknown in the source; passing null stamps the current time
        // instead of copying the default value.
        SetPointer(source.PointerWorld,
            source.PointerUpdatedUtc == default ? null : source.PointerUpdatedUtc);
        SetCamera(source.Camera,
            source.CameraUpdatedUtc == default ? null : source.CameraUpdatedUtc);
        // Runs last because SetPointer and SetCamera overwrite LastSeenUtc with their own sample
        // times.
        MarkSeen(source.LastSeenUtc == default ? null : source.LastSeenUtc);
    }

    private static string NormalizeRequiredId(string? participantId)
    {
        string normalized = (participantId ?? string.Empty).Trim();
        if (normalized.Length == 0)
            throw new ArgumentException("A participant ID is required.", nameof(participantId));

        return normalized;
    }

    private static string NormalizeDisplayName(string? displayName)
    {
        string normalized = (displayName ?? string.Empty).Trim();
        if (normalized.Length == 0)
            normalized = "Guest";

        // Names longer than 48 characters are cut to the first 48 after trimming; a blank name
        // becomes "Guest".
        return normalized.Length <= MaximumDisplayNameLength
            ? normalized
            : normalized[..MaximumDisplayNameLength];
    }

    private static DateTime NormalizeTimestamp(DateTime? timestamp)
    {
        DateTime normalized = timestamp ?? DateTime.UtcNow;
        // Local or unspecified kinds are converted so all stored timestamps compare as UTC.
        return normalized.Kind == DateTimeKind.Utc ? normalized : normalized.ToUniversalTime();
    }

    private static uint NormalizeColor(uint colorArgb, string participantId)
    {
        if (colorArgb != 0)
            return colorArgb | 0xFF000000u;

        // Small palette; stable across sessions for one participant identifier.
        ReadOnlySpan<uint> palette =
        [
            DefaultColorArgb,
            0xFFFF7A90,
            0xFF55CFA1,
            0xFFFFB454,
            0xFFA98BFF,
            0xFF45C7D6,
            0xFFFF8E5D,
            0xFFE66FC2
        ];
        // FNV-1a 32-bit over UTF-16 code units; uint multiplication wraps, which the hash relies
        // on.
        uint hash = 2166136261;
        foreach (char character in participantId)
        {
            hash ^= character;
            hash *= 16777619;
        }
        return palette[(int)(hash % (uint)palette.Length)];
    }
}
