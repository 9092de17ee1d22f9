/*
 * Builds the interactive previews for asset library entries: an audio player with play/pause,
 * stop, a seek slider and a time readout, and a brush tester that paints strokes with a preset's
 * tip and settings. The audio preview drives an IAudioPlaybackBackend through three flags
 * (opening, opened, wants-play) and reacts to its Opened, Ended and Failed events, while a timer
 * refreshes the position. The brush preview loads a tip mask from a local file or a remote URL. It
 * then hosts an AssetLibraryBrushSurface and a settings editor whose changes reach the surface
 * through SetPreset. Both panels are IDisposable so owners can stop playback, cancel loading and
 * release the backend or surface.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using InRef.Models.AssetLibrary;
using InRef.Services;
using InRef.Services.AssetLibrary;
using InRef.ViewModels;

namespace InRef.Controls;

/// <summary>
/// Audio player panel. Playback state lives in three flags: _opening while the backend loads the
/// file, _opened once the backend reported audio, and _wantsPlay for the user's play/pause intent,
/// which can be set before opening finishes.
/// </summary>
internal sealed class AssetLibraryAudioPreview : StackPanel, IDisposable
{
    private readonly string _path;
    private readonly IAudioPlaybackBackend _backend;
    private readonly System.Windows.Threading.DispatcherTimer _timer;
    private readonly Button _play;
    private readonly Button _stop;
    private readonly Slider _seek;
    private readonly TextBlock _time;
    private readonly TextBlock _error;
    private bool _opened;
    private bool _opening;
    private bool _wantsPlay;
    /// <summary>
    /// Set while code writes the slider, so the ValueChanged handler does not treat the update as a
    /// user seek.
    /// </summary>
    private bool _updatingSeek;
    private bool _disposed;
    /// <summary>
    /// Length in seconds, or 0 when unknown; 0 disables seeking and shows --:-- in the readout.
    /// </summary>
    private double _duration;

    public AssetLibraryAudioPreview(LocalAssetLibraryEntry entry)
        : this(entry, new WpfAudioPlaybackBackend())
    {
    }

    /// <summary>
    /// The backend is injectable; its events are subscribed here and detached only in Dispose.
    /// </summary>
    internal AssetLibraryAudioPreview(LocalAssetLibraryEntry entry, IAudioPlaybackBackend backend)
    {
        _path = FindPreviewPath(entry);
        _backend = backend;
        _backend.Opened += OnOpened;
        _backend.Ended += OnEnded;
        _backend.Failed += OnFailed;
        // Background priority keeps the 150 ms position refreshes below input and rendering work.
        _timer = new System.Windows.Threading.DispatcherTimer(
            System.Windows.Threading.DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(150),
        };
        _timer.Tick += OnTick;

        var buttons = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
        _play = AssetLibraryDetailContent.Action("Play", "AssetLibrary.Audio.PlayPause");
        _play.Margin = new Thickness(0, 0, 8, 0);
        // Play stays disabled when no supported, existing file was found.
        _play.IsEnabled = _path.Length > 0;
        _play.Click += (_, _) => TogglePlayback();
        buttons.Children.Add(_play);
        _stop = AssetLibraryDetailContent.Action("Stop", "AssetLibrary.Audio.Stop");
        _stop.IsEnabled = false;
        _stop.Click += (_, _) => StopPlayback();
        buttons.Children.Add(_stop);
        _time = AssetLibraryDetailContent.Message("0:00 / --:--");
        _time.Margin = new Thickness(12, 5, 0, 0);
        buttons.Children.Add(_time);
        Children.Add(buttons);

        _seek = new Slider { Minimum = 0, Maximum = 1, IsEnabled = false };
        AutomationProperties.SetAutomationId(_seek, "AssetLibrary.Audio.Seek");
        AutomationProperties.SetName(_seek, "Audio preview position");
        _seek.ValueChanged += (_, _) =>
        {
            // Ignores programmatic updates and any seek before a positive duration is known; the
            // slider holds a 0–1 fraction, so 0.5 on a 120 s file seeks to 60 s.
            if (_updatingSeek || !_opened || _duration <= 0 || _disposed) return;
            try
            {
                _backend.PositionSeconds = _seek.Value * _duration;
                UpdatePosition();
            }
            catch (Exception exception)
            {
                Fail(exception.Message);
            }
        };
        Children.Add(_seek);

        _error = AssetLibraryDetailContent.Message(_path.Length == 0
            ? "No audio preview is available for this asset."
            : string.Empty);
        _error.Margin = new Thickness(0, 8, 0, 0);
        _error.Visibility = _path.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        Children.Add(_error);
    }

    /// <summary>
    /// Prefers the preview file and falls back to the asset file itself; the first candidate that
    /// has a supported audio type and exists on disk wins, otherwise the empty string marks that
    /// there is no preview.
    /// </summary>
    private static string FindPreviewPath(LocalAssetLibraryEntry entry)
    {
        foreach (var candidate in new[] { entry.PreviewFilePath, entry.FilePath })
            if (AudioFileSupport.IsSupportedPath(candidate) && File.Exists(candidate))
                return candidate;
        return string.Empty;
    }

    private void TogglePlayback()
    {
        // Ignored while hidden, so playback is not started from a control the user cannot see.
        if (_disposed || !IsVisible || _path.Length == 0) return;
        try
        {
            // Pausing keeps the backend open, so the next toggle resumes from the same position.
            if (_wantsPlay)
            {
                _wantsPlay = false;
                _backend.Pause();
                _timer.Stop();
            }
            else
            {
                _wantsPlay = true;
                _error.Visibility = Visibility.Collapsed;
                if (_opened)
                {
                    _backend.Play();
                    _timer.Start();
                }
                else if (!_opening)
                {
                    // Opening is asynchronous: playback starts in OnOpened if _wantsPlay is still
                    // set then, and another click while opening does not open the file again.
                    _opening = true;
                    _backend.Open(_path);
                }
            }
            UpdateButtons();
        }
        catch (Exception exception) { Fail(exception.Message); }
    }

    private void OnOpened(object? sender, AudioBackendOpenedEventArgs args)
    {
        // Drops late Opened events, such as one arriving after StopPlayback or Fail cleared
        // _opening.
        if (_disposed || !_opening) return;
        _opening = false;
        if (!args.HasAudio)
        {
            Fail("This file does not contain a playable audio stream.");
            return;
        }
        _opened = true;
        // Only a positive, finite duration is kept; anything else becomes 0, which leaves seeking
        // disabled.
        _duration = args.DurationSeconds is > 0 and var value && double.IsFinite(value)
            ? value : 0;
        _seek.IsEnabled = _duration > 0;
        try
        {
            // Honours a pause, or the control being hidden, while the file was loading.
            if (_wantsPlay && IsVisible)
            {
                _backend.Play();
                _timer.Start();
            }
            else _wantsPlay = false;
            UpdatePosition();
            UpdateButtons();
        }
        catch (Exception exception) { Fail(exception.Message); }
    }

    /// <summary>
    /// End of media resets to the stopped state and closes the backend, so the next Play reopens
    /// the file.
    /// </summary>
    private void OnEnded(object? sender, EventArgs args) => StopPlayback();
    private void OnFailed(object? sender, AudioBackendFailedEventArgs args)
    {
        if (!_disposed) Fail(args.Error?.Message ?? "Windows could not play this preview.");
    }

    private void OnTick(object? sender, EventArgs args)
    {
        try { UpdatePosition(); }
        catch (Exception exception) { Fail(exception.Message); }
    }

    private void UpdatePosition()
    {
        if (_disposed) return;
        // Negative positions count as 0. With 30 s played of 120 s, the slider becomes 0.25 and
        // the text reads 0:30 / 2:00.
        var position = Math.Max(0, _backend.PositionSeconds);
        _updatingSeek = true;
        _seek.Value = _duration > 0 ? Math.Clamp(position / _duration, 0, 1) : 0;
        _updatingSeek = false;
        _time.Text = FormatTime(position) + " / " + (_duration > 0 ? FormatTime(_duration) : "--:--");
    }

    private static string FormatTime(double seconds)
    {
        // Input is clamped to 0–359,999 seconds, and the hour format is used from one hour up, so
        // 75 gives 1:15 and 3725 gives 1:02:05.
        var time = TimeSpan.FromSeconds(Math.Min(359_999, Math.Max(0, seconds)));
        return time.ToString(seconds >= 3600 ? @"h\:mm\:ss" : @"m\:ss");
    }

    private void UpdateButtons()
    {
        _play.Content = _wantsPlay ? "Pause" : "Play";
        AutomationProperties.SetName(_play, _wantsPlay ? "Pause audio preview" : "Play audio preview");
        // Stop is usable whenever the backend holds a file or is loading one.
        _stop.IsEnabled = _opened || _opening;
    }

    /// <summary>
    /// Returns to a closed state, so the next Play reopens the file from the start. Backend errors
    /// during stop and close are swallowed so the UI reset always runs, and the known duration is
    /// kept for the readout.
    /// </summary>
    private void StopPlayback()
    {
        if (_disposed) return;
        _timer.Stop();
        _wantsPlay = false;
        _opened = false;
        _opening = false;
        try { _backend.Stop(); _backend.Close(); }
        catch { }
        _updatingSeek = true;
        _seek.Value = 0;
        _updatingSeek = false;
        _seek.IsEnabled = false;
        _time.Text = "0:00 / " + (_duration > 0 ? FormatTime(_duration) : "--:--");
        UpdateButtons();
    }

    /// <summary>
    /// Every failure path ends here, so an error always leaves the player stopped with the message
    /// visible.
    /// </summary>
    private void Fail(string message)
    {
        StopPlayback();
        _error.Text = message;
        _error.Visibility = Visibility.Visible;
    }

    public void Dispose()
    {
        // StopPlayback runs before _disposed is set because it returns early once disposed.
        if (_disposed) return;
        StopPlayback();
        _disposed = true;
        _timer.Tick -= OnTick;
        _backend.Opened -= OnOpened;
        _backend.Ended -= OnEnded;
        _backend.Failed -= OnFailed;
        _backend.Dispose();
    }
}

/// <summary>
/// Brush tester panel that shows a message when there is no preset or its tip cannot be loaded;
/// otherwise it builds a paint surface, a settings editor and save, reset and colour buttons.
/// </summary>
internal sealed class AssetLibraryBrushPreview : StackPanel, IDisposable
{
    private AssetLibraryBrushSurface? _surface;
    private bool _disposed;
    private readonly string _settingsKey;
    /// <summary>
    /// Cancelled in Dispose to abandon a pending remote tip download.
    /// </summary>
    private readonly System.Threading.CancellationTokenSource _loading = new();

    public AssetLibraryBrushPreview(
        LocalAssetBrushPreset? preset,
        LocalAssetBrushPreset? initial = null,
        Action? settingsSaved = null,
        string? settingsKey = null)
    {
        // May be null; Build then derives a key from the preset.
        _settingsKey = settingsKey!;
        if (preset == null)
        {
            Children.Add(AssetLibraryDetailContent.Message(
                "A paint preview will be available when this brush is installed."));
            return;
        }
        if (!string.IsNullOrWhiteSpace(preset.RemoteTipUrl))
        {
            Children.Add(AssetLibraryDetailContent.Message("Loading brush preview…"));
            // Fire-and-forget: the placeholder stays until LoadRemoteAsync swaps in the full
            // preview or an error text.
            _ = LoadRemoteAsync(preset, initial, settingsSaved);
            return;
        }
        if (!RasterBrushTipMask.TryLoad(preset.TipSourcePath, out var mask, out var failure))
        {
            Children.Add(AssetLibraryDetailContent.Message(failure));
            return;
        }
        Build(preset, mask!, initial, settingsSaved);
    }

    private async System.Threading.Tasks.Task LoadRemoteAsync(
        LocalAssetBrushPreset preset,
        LocalAssetBrushPreset? initial,
        Action? settingsSaved)
    {
        try
        {
            var mask = await LocalAssetBrushPreviewTip.LoadAsync(preset.RemoteTipUrl!, _loading.Token);
            // The control may have been disposed while awaiting; it is then left untouched.
            if (_disposed) return;
            Children.Clear();
            Build(preset, mask, initial, settingsSaved);
        }
        catch (OperationCanceledException) when (_disposed) { }
        catch (Exception exception)
        {
            // Cancellation after disposal ends silently; any other error, including a cancellation
            // while not disposed, replaces the placeholder with the message.
            if (_disposed) return;
            Children.Clear();
            Children.Add(AssetLibraryDetailContent.Message(
                $"Brush preview unavailable: {exception.Message}"));
        }
    }

    private void Build(
        LocalAssetBrushPreset preset,
        RasterBrushTipMask mask,
        LocalAssetBrushPreset? initial,
        Action? settingsSaved)
    {
        var toolbar = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        var clear = AssetLibraryDetailContent.Action("Clear", "AssetLibrary.Brush.Clear");
        DockPanel.SetDock(clear, Dock.Right);
        clear.Click += (_, _) => _surface!.Clear();
        toolbar.Children.Add(clear);
        var brushName = AssetLibraryDetailContent.Message("Try this brush");
        brushName.VerticalAlignment = VerticalAlignment.Center;
        toolbar.Children.Add(brushName);
        Children.Add(toolbar);

        // Without a supplied key, the preset's own key with an empty suffix identifies its saved
        // settings.
        var settingsKey = string.IsNullOrEmpty(_settingsKey)
            ? LocalAssetBrushSettings.Key(preset, "") : _settingsKey;
        // An explicit initial preset wins over settings restored from preferences.
        var initialSettings = initial ?? LocalAssetBrushSettings.Restore(preset, settingsKey);
        _surface = new AssetLibraryBrushSurface(initialSettings, mask);
        var surfaceFrame = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            Child = _surface,
            ClipToBounds = true,
        };
        surfaceFrame.SetResourceReference(Border.BorderBrushProperty, "Brush.BorderSoft");
        Children.Add(surfaceFrame);

        var summary = AssetLibraryDetailContent.Message(preset.Summary);
        summary.FontSize = 12;
        summary.Margin = new Thickness(0, 8, 0, 0);
        Children.Add(summary);
        var editorHost = new ContentControl { Margin = new Thickness(0, 8, 0, 0) };
        // settings is a captured local: reset reassigns it, and BuildEditor then binds a fresh
        // editor to the new object. Each editor change applies the settings to the preset and
        // hands the result to the surface.
        var settings = LocalAssetBrushSettings.Capture(initialSettings);
        void BuildEditor() => editorHost.Content = new BrushSettingsEditor(settings, () =>
            _surface.SetPreset(LocalAssetBrushSettings.Apply(preset, settings)));
        BuildEditor();
        Children.Add(editorHost);
        var tools = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        var keep = AssetLibraryDetailContent.Action("Save for this brush", "AssetLibrary.Brush.Save");
        var reset = AssetLibraryDetailContent.Action("Reset defaults", "AssetLibrary.Brush.Reset");
        var black = AssetLibraryDetailContent.Action("Black", "AssetLibrary.Brush.Black");
        var white = AssetLibraryDetailContent.Action("White", "AssetLibrary.Brush.White");
        tools.Children.Add(keep); tools.Children.Add(reset); tools.Children.Add(black); tools.Children.Add(white);
        keep.Click += (_, _) =>
        {
            LocalAssetBrushSettings.Remember(settingsKey, settings);
            UserPreferencesService.Save();
            // Shows the persistence error text if saving failed, otherwise a confirmation.
            summary.Text = UserPreferencesService.LastPersistenceError ?? "Personal settings saved for this brush.";
            settingsSaved?.Invoke();
        };
        reset.Click += (_, _) =>
        {
            // Removing the stored entry and saving makes later previews fall back to the authored
            // values.
            UserPreferencesService.Current.BrushSettings?.Remove(settingsKey);
            UserPreferencesService.Save();
            settings = LocalAssetBrushSettings.Capture(preset);
            _surface.SetPreset(preset);
            BuildEditor();
            settingsSaved?.Invoke();
            summary.Text = "Authored defaults restored.";
        };
        // Only the colour changes; other edits held in settings are kept.
        black.Click += (_, _) => { settings.ColorArgb = 0xFF000000; _surface.SetPreset(LocalAssetBrushSettings.Apply(preset, settings)); };
        white.Click += (_, _) => { settings.ColorArgb = 0xFFFFFFFF; _surface.SetPreset(LocalAssetBrushSettings.Apply(preset, settings)); };
        Children.Add(tools);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _loading.Cancel();
        _loading.Dispose();
        _surface?.Dispose();
    }
}

/// <summary>
/// Paint surface that creates a raster document on the first press and draws the document's
/// composite over a background chosen to contrast with the brush colour.
/// </summary>
internal sealed class AssetLibraryBrushSurface : FrameworkElement, IDisposable
{
    private LocalAssetBrushPreset _preset;
    private readonly RasterBrushTipMask _mask;
    private RasterDocumentViewModel? _document;
    private Point _lastPoint;
    private bool _painting;
    private bool _disposed;
    private SolidColorBrush _background = Brushes.White;
    /// <summary>
    /// Replaced by SetPreset in the constructor and renewed for each stroke.
    /// </summary>
    private RasterBrushDynamics _dynamics = new(0, 0, 0, false, false, true);

    public AssetLibraryBrushSurface(LocalAssetBrushPreset preset, RasterBrushTipMask mask)
    {
        _preset = preset;
        _mask = mask;
        Height = 200;
        Focusable = true;
        ClipToBounds = true;
        Cursor = Cursors.Cross;
        SetPreset(preset);
        AutomationProperties.SetAutomationId(this, "AssetLibrary.Brush.Surface");
        AutomationProperties.SetName(this, $"Paint to preview {preset.Name}");
        AutomationProperties.SetHelpText(this, "Drag to paint with this brush. Clear resets only this preview.");
        // Unloading releases capture so a stroke cannot stay active on a detached control.
        Unloaded += (_, _) => EndStroke();
    }

    /// <summary>
    /// Ends any active stroke first, so a preset change never applies partway through a stroke.
    /// </summary>
    internal void SetPreset(LocalAssetBrushPreset preset)
    {
        EndStroke();
        _preset = preset;
        _dynamics = new RasterBrushDynamics(
            preset.Scatter,
            preset.AngleJitterDegrees,
            preset.SizeJitter,
            preset.FollowStroke,
            preset.PressureSize,
            preset.PressureOpacity).CreateStroke();
        // Rec. 709 luma weights on the RGB bytes, with alpha ignored. White (255) gets the dark
        // background and black (0) the light one, so strokes stay visible.
        var luminance = ((preset.ColorArgb >> 16) & 0xff) * 0.2126
            + ((preset.ColorArgb >> 8) & 0xff) * 0.7152
            + (preset.ColorArgb & 0xff) * 0.0722;
        _background = new SolidColorBrush(luminance > 128
            ? Color.FromRgb(23, 27, 33)
            : Color.FromRgb(242, 243, 245));
        // A frozen brush can be shared and is cheaper to render.
        _background.Freeze();
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        var bounds = new Rect(RenderSize);
        drawingContext.DrawRectangle(_background, null, bounds);
        // The document bitmap is stretched to the control, so painted pixels scale if the control
        // is resized after the document was created.
        if (_document != null) drawingContext.DrawImage(_document.CompositeBitmap, bounds);
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs args)
    {
        base.OnMouseLeftButtonDown(args);
        if (_disposed || !IsVisible) return;
        Focus();
        EnsureDocument();
        // Painting proceeds only if capture succeeded, so moves and the release outside the
        // control still reach this element.
        _painting = CaptureMouse();
        if (_painting)
        {
            _dynamics = _dynamics.CreateStroke();
            _lastPoint = ToPixel(args.GetPosition(this));
            // includeStart stamps a dab at the press point, so a click without moving still leaves
            // a mark.
            Paint(_lastPoint, _lastPoint, Pressure(args), true);
        }
        args.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs args)
    {
        base.OnMouseMove(args);
        if (!_painting || args.LeftButton != MouseButtonState.Pressed) return;
        var raw = ToPixel(args.GetPosition(this));
        // A stabilizer lags the drawn point toward the pointer rather than
        // delaying the entire trail until pointer-up.
        var smoothing = double.IsFinite(_preset.Smoothing)
            ? Math.Clamp(_preset.Smoothing, 0, 1) : 0;
        // Smoothing 0 gives response 1 (no lag), 0.5 gives 0.61, and 1 gives 0.22; at 0.5, a
        // pointer 100 px from the last point moves the drawn point 61 px.
        var response = Math.Clamp(1 - smoothing * 0.78, .12, 1);
        var smoothed = _lastPoint + (raw - _lastPoint) * response;
        Paint(_lastPoint, smoothed, Pressure(args), false);
        _lastPoint = smoothed;
        args.Handled = true;
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs args)
    {
        base.OnMouseLeftButtonUp(args);
        if (!_painting) return;
        // The final segment goes to the raw release point, closing any gap left by smoothing.
        Paint(_lastPoint, ToPixel(args.GetPosition(this)), Pressure(args), false);
        EndStroke();
        args.Handled = true;
    }

    protected override void OnLostMouseCapture(MouseEventArgs args)
    {
        base.OnLostMouseCapture(args);
        // Losing capture ends the stroke without painting a final segment.
        _painting = false;
    }

    private void EnsureDocument()
    {
        if (_document != null) return;
        // Pixel width follows the current layout width, clamped to 1–1024; the height is fixed at
        // 200 to match the control's Height.
        var width = Math.Clamp((int)Math.Ceiling(Math.Max(1, ActualWidth)), 1, 1024);
        _document = new RasterDocumentViewModel(width, 200, Array.Empty<RasterLayerViewModel>());
    }

    /// <summary>
    /// Maps control coordinates to document pixels through 0–1 fractions: with a 400-wide control
    /// and a 400-pixel document, x = 200 maps to 200. Points outside are clamped to the edge, and
    /// before a document exists the result lies in a 1×1 space.
    /// </summary>
    private Point ToPixel(Point point) => new(
        Math.Clamp(point.X / Math.Max(1, ActualWidth), 0, 1) * (_document?.PixelWidth ?? 1),
        Math.Clamp(point.Y / Math.Max(1, ActualHeight), 0, 1) * (_document?.PixelHeight ?? 1));

    private static double Pressure(MouseEventArgs args)
    {
        var points = args.StylusDevice?.GetStylusPoints(null);
        // Mouse input has no stylus points and paints at full pressure.
        if (points is not { Count: > 0 }) return 1;
        return Math.Clamp((double)points[^1].PressureFactor, 0.01, 1);
    }

    private void Paint(Point from, Point to, double pressure, bool includeStart)
    {
        if (_document == null || _disposed) return;
        // Alpha byte = round(255 × opacity × pressure when PressureOpacity is on); opacity 0.5 at
        // full pressure gives 128 (0x80). The preset colour's own alpha byte is replaced.
        var alpha = double.IsFinite(_preset.Opacity) ? Math.Clamp(_preset.Opacity, 0, 1) : 1;
        var color = (uint)Math.Round(255 * alpha
                  * (_preset.PressureOpacity ? pressure : 1)) << 24
                  | (_preset.ColorArgb & 0x00FFFFFF);
        // Width scales with pressure clamped to 0.1–1 only when PressureSize is on, while
        // referenceWidth passes the unscaled width.
        _document.PaintSegment(
            from, to,
            _preset.WidthPx * (_preset.PressureSize ? Math.Clamp(pressure, .1, 1) : 1),
            color,
            eraser: false,
            hardness: _preset.Hardness,
            flow: _preset.Flow,
            tipMask: _mask,
            spacing: _preset.Spacing,
            angleDegrees: _preset.AngleDegrees,
            customTip: null,
            scale: 1,
            includeStart: includeStart,
            dynamics: _dynamics,
            referenceWidth: _preset.WidthPx);
        InvalidateVisual();
    }

    private void EndStroke()
    {
        _painting = false;
        if (IsMouseCaptured) ReleaseMouseCapture();
    }

    internal void Clear()
    {
        EndStroke();
        // Dropping the document erases all strokes; the next press recreates it at the current
        // width.
        _document = null;
        InvalidateVisual();
    }

    /// <summary>
    /// A disposed surface ignores further presses and paints.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Clear();
    }
}
