using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace InRef.UI;

/// <summary>
/// Draws an Icons mask (white pixels whose alpha carries the shape) filled with the Tint brush, or
/// with the inherited text foreground when no Tint is set. An icon that opts into fantasy artwork
/// draws the image FantasyArtworkResolver gives for its Source instead, untinted.
/// </summary>
public class TintedIcon : FrameworkElement
{
    public static readonly DependencyProperty SourceProperty = DependencyProperty.Register(
        nameof(Source), typeof(ImageSource), typeof(TintedIcon),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty TintProperty = DependencyProperty.Register(
        nameof(Tint), typeof(Brush), typeof(TintedIcon),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty FantasyArtworkEnabledProperty = DependencyProperty.RegisterAttached(
        "FantasyArtworkEnabled", typeof(bool), typeof(TintedIcon),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Maps an icon mask to its painted artwork, or null when it has none.
    /// </summary>
    public static Func<ImageSource, ImageSource?>? FantasyArtworkResolver { get; set; }

    public ImageSource? Source
    {
        get => (ImageSource?)GetValue(SourceProperty);
        set => SetValue(SourceProperty, value);
    }

    public Brush? Tint
    {
        get => (Brush?)GetValue(TintProperty);
        set => SetValue(TintProperty, value);
    }

    internal bool IsFantasyArtworkActiveForDiagnostics => ResolveFantasyArtwork() is not null;

    public static bool GetFantasyArtworkEnabled(DependencyObject element) => (bool)element.GetValue(FantasyArtworkEnabledProperty);

    public static void SetFantasyArtworkEnabled(DependencyObject element, bool value) => element.SetValue(FantasyArtworkEnabledProperty, value);

    protected override void OnRender(DrawingContext drawingContext)
    {
        if (Source is not { } source)
        {
            return;
        }

        var bounds = new Rect(RenderSize);
        if (ResolveFantasyArtwork() is { } artwork)
        {
            drawingContext.DrawImage(artwork, bounds);
            return;
        }

        drawingContext.PushOpacityMask(new ImageBrush(source) { Stretch = Stretch.Uniform });
        drawingContext.DrawRectangle(ResolveEffectiveTint(), null, bounds);
        drawingContext.Pop();
    }

    private Brush ResolveEffectiveTint() => Tint ?? (Brush)GetValue(TextElement.ForegroundProperty);

    private ImageSource? ResolveFantasyArtwork()
        => GetFantasyArtworkEnabled(this) && Source is { } source ? FantasyArtworkResolver?.Invoke(source) : null;
}
