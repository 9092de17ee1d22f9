/*
 * Holds one saved camera view (center and zoom) with a name and rename state, and raises change
 * notifications for bound UI. All input is normalized as it comes in. Names lose control
 * characters, fall back when blank and are capped at 80 characters. A camera that fails IsValid
 * becomes center (0, 0) at scale 1, and a valid one has its zoom clamped. SetCamera and SetName
 * report whether anything changed, so the owning list can decide whether to mark the board edited.
 * BeginRename copies Name into RenameText, and EndRename only clears the flag.
 */
using System;
using System.Linq;
using InRef.Foundation;
using InRef.Models;

namespace InRef.ViewModels;

/// <summary>
/// One saved camera location on the currently open board. This type deliberately knows nothing
/// about WPF.
/// </summary>
public sealed class BoardViewBookmarkViewModel : ObservableObject
{
    public const int MaximumNameLength = 80;
    public const double MinimumZoomScale = 0.005d;
    public const double MaximumZoomScale = 32.0d;

    private string _name;
    private BoardCameraPresence _camera;
    private bool _isActive;
    private bool _isRenaming;
    private string _renameText;

    internal BoardViewBookmarkViewModel(Guid id, string name, BoardCameraPresence camera)
    {
        // An empty id is replaced with a fresh one, so each bookmark gets a non-empty key for
        // lookups by id.
        Id = id == Guid.Empty ? Guid.NewGuid() : id;
        _name = NormalizeName(name, "Bookmark");
        _renameText = _name;
        _camera = NormalizeCamera(camera);
    }

    public Guid Id { get; }

    public string Name => _name;

    public double CenterX => _camera.CenterX;

    public double CenterY => _camera.CenterY;

    public double ZoomScale => _camera.WorldToScreenScale;

    /// <summary>
    /// Below 10% one decimal place is kept so that small zooms stay distinguishable; the percent
    /// format follows the current culture.
    /// </summary>
    public string ZoomText => ZoomScale >= 0.1d
        ? ZoomScale.ToString("P0")
        : ZoomScale.ToString("P1");

    public string ToolTip => $"{Name} · {ZoomText} zoom · Click to jump";

    public bool IsActive
    {
        get => _isActive;
        internal set => SetField(ref _isActive, value);
    }

    public bool IsRenaming
    {
        get => _isRenaming;
        private set => SetField(ref _isRenaming, value);
    }

    public string RenameText
    {
        get => _renameText;
        set => SetField(ref _renameText, value ?? string.Empty);
    }

    internal BoardCameraPresence Camera => _camera;

    internal bool SetCamera(BoardCameraPresence camera)
    {
        BoardCameraPresence normalized = NormalizeCamera(camera);
        // An equal camera returns false without raising anything, which lets the caller skip
        // activating the bookmark and marking the board edited.
        if (_camera.Equals(normalized))
        {
            return false;
        }

        _camera = normalized;
        // Each of these properties is computed from _camera rather than backed by its own field,
        // so each one must be raised by hand.
        Raise(nameof(CenterX));
        Raise(nameof(CenterY));
        Raise(nameof(ZoomScale));
        Raise(nameof(ZoomText));
        Raise(nameof(ToolTip));
        return true;
    }

    internal bool SetName(string name)
    {
        // The fallback is the current name, so blank or control-only input keeps the existing name
        // instead of reverting to "Bookmark".
        string normalized = NormalizeName(name, _name);
        if (!SetField(ref _name, normalized, nameof(Name)))
        {
            return false;
        }

        // The rename buffer is synced to the normalized committed name, so a later rename starts
        // from the stored value.
        _renameText = normalized;
        Raise(nameof(RenameText));
        Raise(nameof(ToolTip));
        return true;
    }

    internal void BeginRename()
    {
        RenameText = Name;
        IsRenaming = true;
    }

    internal void EndRename() => IsRenaming = false;

    internal static bool TryNormalizeCamera(
        BoardCameraPresence camera,
        out BoardCameraPresence normalized)
    {
        normalized = default;
        if (!camera.IsValid)
        {
            return false;
        }

        // Only zoom is clamped: a scale of 100 becomes 32 and 0.001 becomes 0.005, while the
        // center coordinates pass through unchanged.
        normalized = new BoardCameraPresence(
            camera.CenterX,
            camera.CenterY,
            Math.Clamp(camera.WorldToScreenScale, MinimumZoomScale, MaximumZoomScale));
        return true;
    }

    internal static string NormalizeName(string name, string fallback)
    {
        // Control characters are removed before trimming, so "  A\tB " becomes "AB".
        string normalized = new string((name ?? string.Empty)
            .Where(character => !char.IsControl(character))
            .ToArray()).Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            normalized = string.IsNullOrWhiteSpace(fallback) ? "Bookmark" : fallback.Trim();
        }

        // Truncation runs after the fallback step and trims any trailing spaces the cut exposes,
        // so the result can be shorter than 80 characters.
        return normalized.Length <= MaximumNameLength
            ? normalized
            : normalized[..MaximumNameLength].TrimEnd();
    }

    /// <summary>
    /// An invalid camera yields origin at scale 1 instead of throwing, so construction always
    /// produces a usable view.
    /// </summary>
    private static BoardCameraPresence NormalizeCamera(BoardCameraPresence camera) =>
        TryNormalizeCamera(camera, out BoardCameraPresence normalized)
            ? normalized
            : new BoardCameraPresence(0, 0, 1);
}
